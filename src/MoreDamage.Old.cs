using System.Collections.Generic;
using System.Linq;

namespace PassiveTree
{
    // The multipliers for More Damage stats: globally and per weapon skill. Factors multiply.
    public static class MoreDamage
    {
        public static float Mul(Stat more, StatSet s)  // 1 when the stat is absent
        {
            // A null set reads as no stat, giving a factor of 1.
            float m = s == null ? 0f : s.Get(more);
            // The stat is a fraction: 0.25 gives 1.25, while −1.5 would give −0.5 and is held at
            // 0.
            return m == 0f ? 1f : UnityEngine.Mathf.Max(0f, 1f + m);  // never below zero
        }

        // Global More Damage, then the weapon's own — the staves row counts for both magic skills.
        static readonly (Stat more, Skills.SkillType? weapon)[] Table =
        {
            (Stat.DamagePct, null),
            (Stat.Dmg_Bows, Skills.SkillType.Bows), (Stat.Dmg_Crossbows, Skills.SkillType.Crossbows),
            (Stat.Dmg_Swords, Skills.SkillType.Swords), (Stat.Dmg_Knives, Skills.SkillType.Knives), (Stat.Dmg_Clubs, Skills.SkillType.Clubs),
            (Stat.Dmg_Axes, Skills.SkillType.Axes), (Stat.Dmg_Spears, Skills.SkillType.Spears), (Stat.Dmg_Polearms, Skills.SkillType.Polearms),
            (Stat.Dmg_Unarmed, Skills.SkillType.Unarmed), (Stat.Dmg_Pickaxes, Skills.SkillType.Pickaxes),
            (Stat.Dmg_ElementalMagic, Skills.SkillType.ElementalMagic), (Stat.Dmg_BloodMagic, Skills.SkillType.BloodMagic),
            (Stat.Dmg_Staves, Skills.SkillType.ElementalMagic), (Stat.Dmg_Staves, Skills.SkillType.BloodMagic)
        };

        // Stats placeable by hand: these, and every stat of the table.
        public static readonly HashSet<Stat> Hand = new HashSet<Stat>(new[]
            {
            Stat.ArmorPct, Stat.MaxHealthPct, Stat.MaxStaminaPct, Stat.MoveSpeedPct,
            Stat.AttackSpeedPct, Stat.HealthRegenPct, Stat.AreaPct, Stat.NonProjDamagePct,
            Stat.DrawSpeedPct, Stat.BowDrawSpeedPct, Stat.ReloadSpeedPct, Stat.AilmentBuildPct
        }.Concat(Table.Select(r => r.more)));

        // The subjects the weapon's skill stands for; none when its kind has no subject.
        static Subjects WeaponSubjects(Skills.SkillType weapon)
        {
            // The weapon's kind comes from its skill; its subject is what the global row is scoped
            // to.
            var subject = Subjects.OfKind(WeaponAffixes.KindForSkill(weapon));
            return subject == Subject.Nothing ? Subjects.None : Subjects.Of(subject);
        }

        public static float Of(Skills.SkillType weapon, StatSet s)  // the factor the equipped weapon's skill earns — 1 when none applies
        {
            if (s == null) return 1f;
            float mul = 1f;
            // Rows multiply: a global 0.2 with a swords 0.5 gives 1.2 × 1.5 = 1.8 for swords.
            foreach (var (more, tag) in Table)
            {
                // a weapon row counts only for its own skill; the global row is read for the weapon's subjects
                if (tag.HasValue && tag.Value != weapon) continue;
                float m = tag.HasValue ? s.MoreShare(more) : s.MoreShare(more, WeaponSubjects(weapon));
                // A zero share leaves the product alone, and a factor is never below zero, so a
                // strong malus yields 0, not a negative.
                if (m != 0f) mul *= UnityEngine.Mathf.Max(0f, 1f + m);
            }
            return mul;
        }
    }
}
