/*
 * Maps stats and subjects to short damage tag strings and turns the tags of a set of modifiers
 * into one list of display names. Two tables hold the raw tags, and Name turns each tag into its
 * display text through L.Id. The Mod overload walks each modifier's stat and then its subjects,
 * gathering names in the order they are met and keeping each name once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    // Damage tags per stat and per subject, and their localised names for the modifiers a talent lists.
    public static class DamageTags
    {
        /// <summary>
        /// Tags shared by several entries are constants here and matched by Name; tags used in one
        /// place, such as "bleed" or "stun", are written inline.
        /// </summary>
        const string Phys = "physical";
        const string Elem = "elemental";
        const string Fire = "fire";
        const string Cold = "cold";
        const string Light = "lightning";
        const string Poison = "poison";
        const string Spirit = "spirit";
        const string Ailment = "ailment";
        const string Conv = "conversion";
        const string Thorns = "thorns";
        const string Proj = "projectile";
        const string Area = "area";
        const string Bomb = "bomb";
        const string Trap = "trap";
        const string Spell = "spell";
        const string Pet = "pet";
        const string Minion = "minion";
        const string Melee = "melee";

        /// <summary>
        /// Stats with no entry here have no tags. ThornsElemental and ThornsPoison carry thorns and
        /// conversion plus the tag of their element.
        /// </summary>
        static readonly Dictionary<Stat, string[]> StatTags = new Dictionary<Stat, string[]>
        {
            { Stat.ThornsElemental, new string[] { Thorns, Conv, Elem } },
            { Stat.ThornsPoison, new string[] { Thorns, Conv, Poison } },
            { Stat.ThornsBurstPct, new string[] { Thorns, Area } },
            { Stat.BleedBurstPct, new string[] { Ailment, "bleed", Phys, Area } },
            { Stat.AilmentDurationPct, new string[] { Ailment } },
            { Stat.DamageOverTimeSpeedPct, new string[] { Ailment } },
            { Stat.AilmentDamagePct, new string[] { Ailment } },
            { Stat.AilmentBuildPct, new string[] { Ailment } },
            { Stat.Dmg_Staves, new string[] { Spell } },
            { Stat.BlastRadiusPct, new string[] { Bomb, Area } },
            { Stat.AreaPct, new string[] { Area } },
            { Stat.Dmg_Traps, new string[] { Trap, Area } },
            { Stat.TamedDamagePct, new string[] { Pet } },
            { Stat.MinionDamagePct, new string[] { Minion } },
        };

        /// <summary>
        /// Several subjects share tags: shooting and throwing both count as projectile, and staves
        /// as spell. Most ailment subjects list ailment, their own tag, and the damage tag they
        /// deal; corrosion has no damage tag.
        /// </summary>
        static readonly Dictionary<Subject, string[]> SubjectTags = new Dictionary<Subject, string[]>
        {
            { Subject.Melee, new string[] { Melee } },
            { Subject.Spell, new string[] { Spell } },
            { Subject.Staves, new string[] { Spell } },
            { Subject.Projectile, new string[] { Proj } },
            { Subject.Strike, new string[] { Spell, "strike" } },
            { Subject.Shooting, new string[] { Proj } },
            { Subject.Throwing, new string[] { Proj } },
            { Subject.Bombs, new string[] { Bomb, Area } },
            { Subject.Traps, new string[] { Trap, Area } },
            { Subject.Bleeding, new string[] { Ailment, "bleed", Phys } },
            { Subject.Burning, new string[] { Ailment, "burn", Fire } },
            { Subject.Poisoning, new string[] { Ailment, "poisoning", Poison } },
            { Subject.Chill, new string[] { Ailment, "chill", Cold } },
            { Subject.Shock, new string[] { Ailment, "shock", Light } },
            { Subject.Corrosion, new string[] { Ailment, "armour break" } },
            { Subject.Thorns, new string[] { Thorns } },
            { Subject.Fire, new string[] { Fire } },
            { Subject.Frost, new string[] { Cold } },
            { Subject.Lightning, new string[] { Light } },
            { Subject.Poison, new string[] { Poison } },
            { Subject.Physical, new string[] { Phys } },
            { Subject.Slashing, new string[] { Phys } },
            { Subject.Piercing, new string[] { Phys } },
            { Subject.Blunt, new string[] { Phys } },
            { Subject.Impale, new string[] { Ailment, "impale", Phys } },
            { Subject.Staggering, new string[] { "stun", Phys } },
            { Subject.Ailment, new string[] { Ailment } },
        };

        /// <summary>
        /// Returns the table's own array for a listed stat and a new empty array otherwise, so
        /// callers never get null.
        /// </summary>
        public static string[] Of(Stat s)
        {
            string[] tags;
            if (!StatTags.TryGetValue(s, out tags)) return new string[0];
            return tags;
        }

        /// <summary>
        /// Same lookup as for stats, over the subject table.
        /// </summary>
        public static string[] Of(Subject s)
        {
            string[] tags;
            if (!SubjectTags.TryGetValue(s, out tags)) return new string[0];
            return tags;
        }

        /// <summary>
        /// Each known tag, including the inline ones such as "bleed" or "stun", goes to L.Id with a
        /// key of its own. Unknown tags come back unchanged.
        /// </summary>
        static string Name(string t)
        {
            switch (t)
            {
                case Phys: return L.Id("tag.physical", Phys);
                case Elem: return L.Id("tag.elemental", Elem);
                case Fire: return L.Id("tag.fire", Fire);
                case Cold: return L.Id("tag.cold", Cold);
                case Light: return L.Id("tag.lightning", Light);
                case Poison: return L.Id("tag.poison", Poison);
                case Spirit: return L.Id("tag.spirit", Spirit);
                case Ailment: return L.Id("tag.ailment", Ailment);
                case Conv: return L.Id("tag.conversion", Conv);
                case Thorns: return L.Id("tag.thorns", Thorns);
                case Proj: return L.Id("tag.projectile", Proj);
                case Area: return L.Id("tag.area", Area);
                case Bomb: return L.Id("tag.bomb", Bomb);
                case Trap: return L.Id("tag.trap", Trap);
                case Spell: return L.Id("tag.spell", Spell);
                case Pet: return L.Id("tag.pet", Pet);
                case Minion: return L.Id("tag.minion", Minion);
                case Melee: return L.Id("tag.melee", Melee);
                case "bleed": return L.Id("tag.bleed", "bleed");
                case "burn": return L.Id("tag.burn", "burn");
                case "poisoning": return L.Id("tag.poisoning", Poison);
                case "chill": return L.Id("tag.chill", "chill");
                case "shock": return L.Id("tag.shock", "shock");
                case "armour break": return L.Id("tag.armour-break", "armour break");
                case "impale": return L.Id("tag.impale", "impale");
                case "strike": return L.Id("tag.strike", "strike");
                case "stun": return L.Id("tag.stun", "stun");
                default: return t;
            }
        }

        // Every tag of the modifiers, localised, each once, in the order first met.
        public static List<string> Of(IEnumerable<Mod> mods)
        {
            // A list keeps names in the order first met. Duplicates are found by comparing the
            // names Name returns, not the raw tags.
            List<string> seen = new List<string>();
            void Put(string[] tags)
            {
                foreach (string tag in tags)
                {
                    string name = Name(tag);
                    if (!seen.Contains(name)) seen.Add(name);
                }
            }
            // A null list yields an empty result rather than an error.
            if (mods == null) return seen;
            foreach (Mod mod in mods)
            {
                // Each modifier adds its stat's tags, then the tags of every subject in Overs, if
                // any. Example: a ThornsPoison mod gives thorns, conversion and poison. An Overs
                // entry of Poisoning then adds ailment and the name for "poisoning"; its poison
                // tag is already present.
                Put(Of(mod.Key));
                if (mod.Overs != null)
                    foreach (Subject subject in mod.Overs) Put(Of(subject));
            }
            return seen;
        }
    }
}
