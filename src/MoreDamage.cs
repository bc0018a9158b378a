/*
 * Combines "more" damage stats as independent multipliers: each nonzero value v contributes max(0,
 * 1 + v), and the results are multiplied together. Of walks Table, applying the general row
 * through a subject filter and each weapon row only when the weapon's skill matches.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    // "More" damage stats are independent factors, multiplied together.
    public static class MoreDamage
    {
        /// <summary>
        /// A null set or a zero value gives 1; a value of -1.5 clamps to 0 rather than going
        /// negative.
        /// </summary>
        public static float Mul(Stat more, StatSet s) { var v = s == null ? 0f : s.Get(more); return v != 0f ? Mathf.Max(0f, 1f + v) : 1f; }

        // The weapon's attack skill picks the subject.
        private static Subjects WeaponSubjects(Skills.SkillType weapon)
        {
            // Skills that map to no subject yield Subjects.None for the general row.
            Subject subject = Subjects.OfKind(WeaponAffixes.KindForSkill(weapon));
            return subject != Subject.None ? Subjects.Of(subject) : Subjects.None;
        }

        public static float Of(Skills.SkillType weapon, StatSet s) { return Of(weapon, s, null); }
        /// <summary>
        /// If given, kinds replaces the weapon-derived subjects, but only for the general row. For
        /// example, a DamagePct share of 0.2 and a Dmg_Bows share of 0.5 with Bows give 1.2 * 1.5 =
        /// 1.8.
        /// </summary>
        public static float Of(Skills.SkillType weapon, StatSet s, Subjects? kinds)
        {
            if (s == null) { return 1f; }
            float mul = 1f;
            foreach (var row in Table)
            {
                // Rows for other weapons are skipped; a skill with no row gets only the general
                // factor.
                if (row.weapon != null && row.weapon != weapon) { continue; }
                float v = row.weapon == null
                    ? s.MoreShare(row.stat, kinds ?? WeaponSubjects(weapon))
                    : s.MoreShare(row.stat);
                if (v != 0f) { mul *= Mathf.Max(0f, 1f + v); }
            }
            return mul;
        }

        /// <summary>
        /// Dmg_Staves appears twice so that it applies to both ElementalMagic and BloodMagic.
        /// </summary>
        private static readonly (Stat stat, Skills.SkillType? weapon)[] Table =
        {
            (Stat.DamagePct, null), // general
            (Stat.Dmg_Bows, Skills.SkillType.Bows), (Stat.Dmg_Crossbows, Skills.SkillType.Crossbows),
            (Stat.Dmg_Swords, Skills.SkillType.Swords), (Stat.Dmg_Knives, Skills.SkillType.Knives),
            (Stat.Dmg_Clubs, Skills.SkillType.Clubs), (Stat.Dmg_Axes, Skills.SkillType.Axes),
            (Stat.Dmg_Spears, Skills.SkillType.Spears), (Stat.Dmg_Polearms, Skills.SkillType.Polearms),
            (Stat.Dmg_Unarmed, Skills.SkillType.Unarmed),
            (Stat.Dmg_Pickaxes, Skills.SkillType.Pickaxes),
            (Stat.Dmg_ElementalMagic, Skills.SkillType.ElementalMagic), (Stat.Dmg_BloodMagic, Skills.SkillType.BloodMagic),
            (Stat.Dmg_Staves, Skills.SkillType.ElementalMagic), (Stat.Dmg_Staves, Skills.SkillType.BloodMagic)
        };

        /// <summary>
        /// Holds the listed stats plus every stat in Table; the duplicate Dmg_Staves collapses to
        /// one entry in the set.
        /// </summary>
        public static readonly HashSet<Stat> Hand =
            new HashSet<Stat>(Enumerable.Concat<Stat>(
                new[] { Stat.ArmorPct, Stat.MaxHealthPct, Stat.MaxStaminaPct, Stat.MoveSpeedPct, Stat.AttackSpeedPct,
                        Stat.HealthRegenPct, Stat.AreaPct, Stat.NonProjDamagePct, Stat.DrawSpeedPct,
                        Stat.BowDrawSpeedPct, Stat.ReloadSpeedPct, Stat.AilmentBuildPct },
                Table.Select(r => r.stat)));
    }
}
