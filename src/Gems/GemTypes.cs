/*
 * Describes gems and the support effects that change them. SupportMods gathers generic stat rows
 * plus named numeric effects; Add merges another SupportMods by summing increases, multiplying
 * "More" factors, taking the larger share values and OR-ing SelfOnly. GemDef holds a gem's
 * identity, tags and context requirements. Its chaining helpers register named parameters, marking
 * each as percent, drawback, count or benefit, and P reads a parameter's tuned value by key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Splatform;
using Jotunn.Managers;

namespace PassiveTree.Gems
{
    public sealed class SupportMods
    {
        private StatSet stats;
        public readonly List<Mod> Rows = new List<Mod>();
        /// <summary>
        /// Built from Rows on first read and rebuilt only after Add brings rows, so rows should be
        /// in place before it is read.
        /// </summary>
        public StatSet Stats { get { if (stats == null) { stats = new StatSet(); stats.AddAll(Rows); } return stats; } }
        public float BuildupMore = 1f;
        public float DamageMore = 1f;
        public float CostMore = 1f;
        public float CooldownMore = 1f;
        public float AreaInc;
        public float DurationInc;
        public float MinionLifeInc;
        public float MinionDamageMore = 1f;
        public float KnockbackInc;
        public float ShockMore = 1f;
        public float EffectInc;
        public float CurseEffectInc;
        public float CurseDurationMore = 1f;
        public float HeartLifeShare;
        public float HeartSelfShare;
        public float BurstShare;
        public bool SelfOnly;
        /// <summary>
        /// Zero when there are no rows.
        /// </summary>
        public int Rolled(Stat flat, Stat chance) { return Rows.Count != 0 ? ProjectileMods.Rolled(Stats, flat, chance, WeaponKind.None) : 0; }
        public void Add(SupportMods o)
        {
            // Clearing stats forces a rebuild that includes the new rows.
            if (o.Rows.Count > 0) { Rows.AddRange(o.Rows); stats = null; }
            AreaInc += o.AreaInc; DurationInc += o.DurationInc;
            // More factors multiply, e.g. 1.2 and 1.5 give 1.8, while increases add, e.g. 0.2 and
            // 0.3 give 0.5.
            BuildupMore *= o.BuildupMore; DamageMore *= o.DamageMore;
            CostMore *= o.CostMore; CooldownMore *= o.CooldownMore;
            MinionLifeInc += o.MinionLifeInc; MinionDamageMore *= o.MinionDamageMore;
            KnockbackInc += o.KnockbackInc; ShockMore *= o.ShockMore;
            EffectInc += o.EffectInc; CurseEffectInc += o.CurseEffectInc;
            CurseDurationMore *= o.CurseDurationMore;
            HeartLifeShare += o.HeartLifeShare;
            // The two share values keep the larger of the pair rather than summing.
            HeartSelfShare = Mathf.Max(HeartSelfShare, o.HeartSelfShare);
            BurstShare = Mathf.Max(BurstShare, o.BurstShare);
            SelfOnly |= o.SelfOnly;
        }
    }

    public sealed class GemDef
    {
        public string Id;
        public string Name;
        public string Text;
        public string Glyph;
        public string Flavor;

        public Role Role;
        public Tag Tags;

        public Ctx Needs;
        public Ctx Provides;
        public Ctx NeedsAny;

        public TriggerEvent Event;
        public Tag Accepts;

        public string Curse;
        public bool Gifts;
        public bool Malice;

        public string BossKey;
        public string BossName;

        public bool NotInDrops;

        /// <summary>
        /// Hyphens become underscores, e.g. "effect-retort" gives "PT_Gem_effect_retort".
        /// </summary>
        public string PrefabId { get { return "PT_Gem_" + Id.Replace("-", "_"); } }

        public readonly List<KeyValuePair<string, float>> Params = new List<KeyValuePair<string, float>>();
        public readonly Dictionary<string, bool> PctParam = new Dictionary<string, bool>();
        public readonly HashSet<string> Drawbacks = new HashSet<string>();
        public readonly Dictionary<string, Stat> Counts = new Dictionary<string, Stat>();
        public readonly HashSet<string> Grows = new HashSet<string>();

        /// <summary>
        /// Reads the tunable "gem.&lt;Id&gt;.&lt;name&gt;", not the value stored in Params.
        /// </summary>
        public float P(string name) { return Tunables.Of("gem." + Id + "." + name); }
        public GemDef Num(string name, float v, bool pct = false)
        {
            // Repeating a name appends a second pair to Params but overwrites its PctParam flag.
            Params.Add(new KeyValuePair<string, float>(name, v));
            PctParam[name] = pct;
            return this;
        }

        public GemDef Drawback(string name, float v, bool pct = false) { Drawbacks.Add(name); return Num(name, v, pct); }
        /// <summary>
        /// Records the chance stat for the count and returns this for chaining, like the other
        /// helpers.
        /// </summary>
        public GemDef Count(string name, float v, Stat chance) { Counts[name] = chance; return Num(name, v, false); }
        public GemDef Benefit(string name, float v, bool pct = false) { Grows.Add(name); return Num(name, v, pct); }

        public bool IsCurse { get { return Curse != null; } }
        public bool IsAura { get { return Role == Role.Aura; } }

    }
}
