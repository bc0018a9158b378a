using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PassiveTree
{
    public static partial class StatText
    {
        /// <summary>
        /// Effect flags whose text is tied to one or more named subjects. AilmentSource lists two
        /// subjects, Slashing and Corrosion, in that order. Every other entry lists exactly one.
        /// </summary>
        private static readonly Dictionary<Stat, Subject[]> FlagNamed = new Dictionary<Stat, Subject[]>
        {
            {Stat.MaxHitLoss, new[] {Subject.Construct}},
            {Stat.InheritDefences, new[] {Subject.Construct}},
            {Stat.ChargeApplicability, new[] {Subject.Spell}},
            {Stat.AilmentSource, new[] {Subject.Slashing, Subject.Corrosion}},
            {Stat.CreateGround, new[] {Subject.Spell}},
            {Stat.AbsorbGround, new[] {Subject.Staves}}
        };
        /// <summary>
        /// Short words used when an ailment stat's wording is shortened. Limit sits here next to
        /// the Pct stats, so this table is not limited to percentages.
        /// </summary>
        private static readonly Dictionary<Stat, string> ailmentShort = new Dictionary<Stat, string>
        {
            {Stat.AilmentBuildPct, "build-up"},
            {Stat.AilmentDamagePct, "damage"},
            {Stat.AilmentDurationPct, "duration"},
            {Stat.AilmentEffectPct, "effect"},
            {Stat.DamageOverTimeSpeedPct, "damage speed"},
            {Stat.Limit, "limit"}
        };
        /// <summary>
        /// Subjects that have no damage of their own. These are chill, shock, staggering and
        /// corrosion, which build up or hinder rather than deal damage over time. Ailment damage
        /// wording should not be offered for them.
        /// </summary>
        private static readonly HashSet<Subject> NoDamage = new HashSet<Subject>
        {
            Subject.Chill,
            Subject.Shock,
            Subject.Staggering,
            Subject.Corrosion
        };
        /// <summary>
        /// Three receivers of shared bonuses, each with the word for it and a template. {0} is the
        /// share and {1} is the kind of bonus. The array is sized to exactly 3, so adding a row
        /// also means changing that size or the initializer fails to compile.
        /// </summary>
        private static readonly (Subject who, string word, string format)[] TransferWho = new (Subject, string, string)[3]
        {
            (Subject.Companion, "companion", "Your companion gains {0} of your {1}"),
            (Subject.Minion, "minions", "Your minions gain {0} of your {1}"),
            (Subject.LinkedAlly, "linked", "Linked allies gain {0} of your {1}")
        };
        /// <summary>
        /// The bonus kinds that the TransferWho templates can name in {1}. The fixed size of 4 must
        /// match the number of listed items.
        /// </summary>
        private static readonly Subject[] TransferWhat = new Subject[4]
        {
            Subject.DamageBonuses,
            Subject.AttackSpeedBonuses,
            Subject.HealthBonuses,
            Subject.ReloadSpeedBonuses
        };
    }
}
