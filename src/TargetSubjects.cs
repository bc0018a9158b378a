/*
 * Builds the set of target-group subjects that describe a struck character: its current
 * conditions, its distance from the hit's origin, its rarity and its faction. It also carries that
 * set over the network. Of builds the set and List expands it into a list. Pack writes a count
 * followed by each subject's integer value in the order of the targets array, Unpack reads that
 * back, and MarkHit records a hit event for each subject in the set.
 */
using System.Collections.Generic;

namespace PassiveTree
{
    public static class TargetSubjects
    {
        /// <summary>
        /// Every Subject value whose group is Target, in enum declaration order; Pack, Unpack and
        /// MarkHit go through this array, and Unpack accepts only values it contains.
        /// </summary>
        private static readonly Subject[] targets = System.Array.FindAll((Subject[])System.Enum.GetValues(typeof(Subject)), s => SubjectGroups.Of(s) == SubjectGroup.Target);

        /// <summary>The subjects a new swing is typed with on this target: this target's kind, condition, the range it stood
        /// at, and what it is.</summary>
        public static List<Subject> List(Character target, HitData hit)
        {
            Subjects now = Of(target, hit);
            List<Subject> list = new List<Subject>();
            foreach (Subject subject in System.Enum.GetValues(typeof(Subject)))
            {
                // None is excluded even if its group were Target.
                if (subject != Subject.None && SubjectGroups.Of(subject) == SubjectGroup.Target && now.Fits(subject)) { list.Add(subject); }
            }
            return list;
        }

        public static Subjects Of(Character target, HitData hit = null)
        {
            // A null target gives an empty set.
            if (target == null) { return default; }
            Subjects result = default;

            // Condition of the target right now
            if (target.IsBoss()) { result.Add(Subject.VsBoss); }
            if (DamageNet.IsBleeding(target)) { result.Add(Subject.VsBleeding); }
            if (Levels.IsLow(target.GetHealth(), target.GetMaxHealth())) { result.Add(Subject.VsLowLife); }
            if (Levels.IsFull(target.GetHealth(), target.GetMaxHealth())) { result.Add(Subject.VsFullLife); }
            if (target.IsStaggering()) { result.Add(Subject.VsStaggered); }
            if (target.m_baseAI != null && !target.m_baseAI.IsAlerted()) { result.Add(Subject.VsSneak); }
            // A squared speed above 0.04 means the target is moving faster than 0.2 m/s.
            if (target.GetVelocity().sqrMagnitude > 0.04f) { result.Add(Subject.VsMoving); }
            if (DamageNet.Has(target, SEMan.s_statusEffectBurning)) { result.Add(Subject.VsBurning); }
            if (DamageNet.Has(target, SEMan.s_statusEffectPoison)) { result.Add(Subject.VsPoisoned); }
            if (DamageNet.Has(target, SEMan.s_statusEffectFrost)) { result.Add(Subject.VsFrozen); }
            if (DamageNet.Has(target, SEMan.s_statusEffectLightning)) { result.Add(Subject.VsShocked); }
            if (DamageNet.Has(target, SEMan.s_statusEffectWet)) { result.Add(Subject.VsWet); }
            if (DamageNet.Has(target, Immobilize.Hash)) { result.Add(Subject.VsImmobilized); }
            if (Gems.Curses.Any(target)) { result.Add(Subject.VsCursed); }
            if (DamageNet.ElementalAilments(target) > 0) { result.Add(Subject.VsElementalAilment); }
            // Armour counts as broken once corrosion is effectively complete, with 0.999 allowing
            // for float rounding.
            if (Corrosion.On(target) >= 0.999f) { result.Add(Subject.VsArmourBroken); }
            if (hit != null)
            {
                // Squared distances are compared with squared ranges. With near 3 and far 15, a
                // target 2 m away gets VsNear, one 20 m away gets VsFar, and one 10 m away gets
                // neither.
                float distance = (target.transform.position - CriticalHits.OriginOf(hit)).sqrMagnitude;
                float near = System.Math.Max(0f, Tunables.Of("target.near.range"));
                // Negative tunables are raised to 0, and far is raised to at least near.
                float far = System.Math.Max(near, Tunables.Of("target.far.range"));
                if (distance <= near * near) { result.Add(Subject.VsNear); }
                if (distance >= far * far) { result.Add(Subject.VsFar); }
            }

            // Kind: by rarity; legendary counts as unique, and a boss as rare or unique
            switch (CreatureRarity.Of(target))
            {
                case ItemRarity.Magic:
                    result.Add(Subject.VsMagic);
                    break;
                case ItemRarity.Rare:
                    result.Add(Subject.VsRare);
                    result.Add(Subject.VsRareOrUnique);
                    break;
                case ItemRarity.Unique:
                case ItemRarity.Legendary:
                    result.Add(Subject.VsUnique);
                    result.Add(Subject.VsRareOrUnique);
                    break;
            }
            // A boss counts as rare-or-unique whatever its rarity.
            if (target.IsBoss()) { result.Add(Subject.VsRareOrUnique); }

            // By what it belongs to: creatures are grouped by faction
            switch (target.m_faction)
            {
                case Character.Faction.ForestMonsters:
                    result.Add(Subject.VsForest);
                    break;
                case Character.Faction.AnimalsVeg:
                    result.Add(Subject.VsAnimals);
                    break;
                case Character.Faction.Undead:
                    result.Add(Subject.VsUndead);
                    break;
                case Character.Faction.Dverger:
                    result.Add(Subject.VsDvergr);
                    break;
                case Character.Faction.PlainsMonsters:
                    result.Add(Subject.VsPlains);
                    break;
                case Character.Faction.MountainMonsters:
                    result.Add(Subject.VsMountain);
                    break;
                case Character.Faction.SeaMonsters:
                    result.Add(Subject.VsSea);
                    break;
                case Character.Faction.MistlandsMonsters:
                    result.Add(Subject.VsMistlands);
                    break;
            }
            return result;
        }

        public static ZPackage Pack(Subjects subjects)
        {
            ZPackage package = new ZPackage();
            // The count is written first so Unpack knows how many integers follow.
            int count = 0;
            foreach (Subject subject in targets)
            {
                if (subjects.Fits(subject)) { count++; }
            }
            package.Write(count);
            foreach (Subject subject in targets)
            {
                if (subjects.Fits(subject)) { package.Write((int)subject); }
            }
            return package;
        }

        public static Subjects Unpack(ZPackage package)
        {
            Subjects result = new Subjects();
            if (package == null) { return result; }
            // A null package gives an empty set.
            int count = package.ReadInt();
            // A negative count, or one larger than the number of target subjects, is treated as
            // invalid and gives an empty set without reading further.
            if (count < 0 || count > targets.Length) { return result; }
            for (int i = 0; i < count; i++)
            {
                Subject subject = (Subject)package.ReadInt();
                // Values outside the target subjects are read but dropped.
                if (System.Array.IndexOf(targets, subject) >= 0) { result.Add(subject); }
            }
            return result;
        }

        /// <summary>Marks a hit with every target subject the struck swing is typed with.</summary>
        public static void MarkHit(Subjects subjects)
        {
            foreach (Subject subject in targets)
            {
                if (subjects.Fits(subject)) { Events.Mark(Trigger.Hit, subject); }
            }
        }
    }
}
