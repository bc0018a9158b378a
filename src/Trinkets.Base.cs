/*
 * Holds, for each base trinket, the stat rows, an optional duration and an optional profile, keyed
 * by the item's drop prefab name. Of resolves an item to its entry, falling back to an empty entry
 * for the mod's unique trinkets. Covers, Profile, Rows and Seconds all read through Of. Covers for
 * a status effect instead checks a set of full-adrenaline effect hashes that Learn builds from
 * ObjectDB and rebuilds when the ObjectDB instance changes. Empty resets a status effect's own
 * numbers to neutral values by reflection.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    // The base trinkets: the stat rows each grants when its
    // adrenaline discharges, in place of the numbers on the
    // trinket's own status effect, which Empty clears.
    public static class TrinketBase
    {
        /// <summary>
        /// Rows is a factory, so each call builds new Mod objects and callers can change what they
        /// get without touching the table.
        /// </summary>
        private sealed class Def
        {
            public System.Func<Mod[]> Rows;
            public float Seconds;      // 0 = whatever the effect's m_ttl is
            /// <summary>
            /// Null for entries that set no profile.
            /// </summary>
            public string Profile;
        }

        private static Mod Flat(Stat s, float v)
        {
            return new Mod(s, v, false);
        }

        /// <summary>
        /// Converts percent to a fraction, so 80 becomes 0.8 and -80 becomes -0.8. An empty subject
        /// list is stored as null rather than an empty array.
        /// </summary>
        private static Mod Inc(Stat s, float pct, params Subject[] over)
        {
            return new Mod(s, pct / 100f, false) {
                Form = Form.Inc, Overs = over.Length != 0 ? over : null };
        }

        /// <summary>
        /// Same scaling and subject handling as Inc, but leaves Form as Mod sets it.
        /// </summary>
        private static Mod Share(Stat s, float pct, params Subject[] over)
        {
            return new Mod(s, pct / 100f, false) {
                Overs = over.Length != 0 ? over : null };
        }

        /// <summary>
        /// Keys must match drop prefab names exactly, and Learn looks up prefabs by these same
        /// keys.
        /// </summary>
        private static readonly Dictionary<string, Def> defs = new Dictionary<string, Def>
        {
            { "TrinketBronzeHealth", new Def {
                Rows = () => new[] { Inc(Stat.HealthRegenPct, 80f) } } },
            { "TrinketBronzeStamina", new Def {
                Rows = () => new[] { Inc(Stat.StaminaRegenPct, 25f) } } },
            { "TrinketChitinSwim", new Def {
                Rows = () => new[] {
                    Inc(Stat.SwimSpeedPct, 50f),
                    Inc(Stat.CostPct, -80f, Subject.Swim) } } },
            { "TrinketIronHealth", new Def {
                Rows = () => new[] {
                    Flat(Stat.MaxHealthFlat, 80f),
                    Inc(Stat.ArmorPct, 45f) } } },
            { "TrinketIronStamina", new Def {
                Rows = () => new[] { Inc(Stat.MoveSpeedPct, 15f) } } },
            { "TrinketSilverDamage", new Def {
                Profile = "trinket.ranged",
                Rows = () => new[] {
                    Inc(Stat.DamagePct, 45f, Subject.Piercing) } } },
            { "TrinketSilverResist", new Def {
                Profile = "trinket.frost",
                Rows = () => new[] {
                    Share(Stat.ResistancePct, 10f) } } },
            { "TrinketBlackDamageHealth", new Def {
                Profile = "trinket.physical",
                Rows = () => new[] {
                    Flat(Stat.MaxHealthFlat, 100f),
                    Inc(Stat.DamagePct, 30f, Subject.Blunt) } } },
            { "TrinketBlackStamina", new Def {
                Rows = () => new[] {
                    Inc(Stat.CostPct, -30f, Subject.Block),
                    Inc(Stat.ParryBonusPct, 20f),
                    Inc(Stat.EvasionRatingPct, 30f) } } },
            { "TrinketScaleStaminaDamage", new Def {
                Rows = () => new[] {
                    Flat(Stat.MaxStaminaFlat, 50f),
                    Inc(Stat.DamagePct, 30f, Subject.Slashing) } } },
            { "TrinketCarapaceEitr", new Def {
                Profile = "trinket.poison",
                Rows = () => new[] {
                    Inc(Stat.EitrRegenPct, 30f),
                    Inc(Stat.Thorns, 20f) } } },
            { "TrinketBloodGoldHealth", new Def {
                Profile = "trinket.spirit",
                Rows = () => new[] {
                    Flat(Stat.ShieldFlat, 100f),
                    Inc(Stat.ShieldRegenPct, 20f) } } },
            { "TrinketBloodGoldStamina", new Def {
                Profile = "trinket.lightning",
                Rows = () => new[] {
                    Flat(Stat.ShieldFlat, 50f),
                    Flat(Stat.MaxEitrFlat, 50f) } } },
            { "TrinketFlametalEitr", new Def {
                Rows = () => new[] {
                    Flat(Stat.MaxEitrFlat, 100f),
                    Inc(Stat.EitrRegenPct, 30f),
                    Inc(Stat.StaminaRegenPct, 30f),
                    Inc(Stat.HealthRegenPct, 30f) } } },
            { "TrinketFlametalStaminaHealth", new Def {
                Profile = "trinket.fire",
                Seconds = 30f,
                Rows = () => new[] {
                    Flat(Stat.MaxHealthFlat, 80f),
                    Flat(Stat.MaxStaminaFlat, 80f),
                    Flat(Stat.ShieldFlat, 80f) } } },
        };

        /// <summary>
        /// A shared entry for unique trinkets, with no rows and no profile. Its Seconds is 0, so
        /// Seconds falls back to the effect's m_ttl.
        /// </summary>
        private static readonly TrinketBase.Def UniqueOwn = new TrinketBase.Def {
            Rows = () => new Mod[0] };

        public static bool Covers(ItemDrop.ItemData item)
        {
            return Of(item) != null;
        }

        internal static string Profile(ItemDrop.ItemData item)
        {
            return Of(item)?.Profile;
        }

        /// <summary>
        /// The table is checked first, so a unique trinket sharing a base prefab name gets the base
        /// rows. A null item or a missing prefab gives null.
        /// </summary>
        private static Def Of(ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab == null) return null;
            Def def;
            if (defs.TryGetValue(item.m_dropPrefab.name, out def)) return def;
            // The mod's own unique trinkets are covered without rows.
            Loot.UniqueGear.Def g = Loot.UniqueGear.Find(item.m_dropPrefab.name);
            return g != null && g.Kind == "trinket" ? UniqueOwn : null;
        }

        public static Mod[] Rows(ItemDrop.ItemData item)
        {
            Def d = Of(item);
            // Uncovered items get an empty array, so callers need no null check.
            return d != null ? d.Rows() : new Mod[0];
        }

        public static float Seconds(ItemDrop.ItemData item, StatusEffect se)
        {
            Def d = Of(item);
            // TrinketFlametalStaminaHealth gives 30. TrinketBronzeHealth with an effect m_ttl of
            // 60 gives 60. No entry and no effect gives 0.
            return d != null && d.Seconds > 0f ? d.Seconds
                : se != null ? se.m_ttl : 0f;
        }

        private static void Learn()
        {
            ObjectDB db = ObjectDB.instance;
            // Rebuilds only when ObjectDB is a different instance; the same instance makes this a
            // no-op.
            if (db == null || db == seen) return;
            seen = db;
            emptied.Clear();
            // Only table keys are scanned, so unique trinkets' effects are never in the set and
            // Covers(StatusEffect) is false for them.
            foreach (string name in defs.Keys) {
                StatusEffect se = db.GetItemPrefab(name)?.GetComponent<ItemDrop>()
                    ?.m_itemData?.m_shared?.m_fullAdrenalineSE;
                // A missing prefab, item data or full-adrenaline effect is skipped.
                if (se != null) emptied.Add(se.NameHash());
            }
        }

        public static bool Covers(StatusEffect se)
        {
            if (se == null) return false;
            Learn();
            return emptied.Contains(se.NameHash());
        }

        private static readonly HashSet<int> emptied = new HashSet<int>();

        /// <summary>
        /// The ObjectDB that emptied was built from.
        /// </summary>
        private static ObjectDB seen;

        /// <summary>
        /// Fields that are neutral at zero.
        /// </summary>
        private static readonly string[] zero = {
            "m_healthUpFront", "m_healthPerTick", "m_healthOverTime",
            "m_staminaUpFront", "m_staminaOverTime", "m_eitrUpFront",
            "m_eitrOverTime", "m_adrenalineUpFront", "m_addMaxCarryWeight",
            "m_speedModifier", "m_swimSpeedModifier", "m_addArmor",
            "m_armorMultiplier", "m_noiseModifier", "m_stealthModifier",
            "m_staggerModifier", "m_fallDamageModifier",
            "m_runStaminaDrainModifier", "m_runStaminaUseModifier",
            "m_jumpStaminaUseModifier", "m_attackStaminaUseModifier",
            "m_blockStaminaUseModifier", "m_blockStaminaUseFlatValue",
            "m_dodgeStaminaUseModifier", "m_swimStaminaUseModifier",
            "m_homeItemStaminaUseModifier", "m_sneakStaminaUseModifier",
            "m_timedBlockBonus", "m_adrenalineModifier",
            "m_skillLevelModifier", "m_skillLevelModifier2",
            "m_maxMaxFallSpeed"
        };

        /// <summary>
        /// Multipliers that are neutral at one.
        /// </summary>
        private static readonly string[] one = {
            "m_healthRegenMultiplier", "m_staminaRegenMultiplier",
            "m_eitrRegenMultiplier", "m_damageModifier"
        };

        /// <summary>
        /// Fields are looked up by name on the runtime type, so this works on any StatusEffect
        /// subtype. A name that is absent or not a float is skipped. The instance passed in is
        /// changed in place.
        /// </summary>
        public static void Empty(StatusEffect target)
        {
            if (target == null) return;

            foreach (string name in zero) {
                FieldInfo f = AccessTools.Field(target.GetType(), name);
                if (f != null && f.FieldType == typeof(float)) f.SetValue(target, 0f);
            }

            foreach (string name in one) {
                FieldInfo f = AccessTools.Field(target.GetType(), name);
                if (f != null && f.FieldType == typeof(float)) f.SetValue(target, 1f);
            }

            // SE_Stats members that are not plain floats are cleared directly.
            if (target is SE_Stats se) {
                se.m_jumpModifier = Vector3.zero;
                se.m_percentigeDamageModifiers = default;
                se.m_skillLevel = 0;
                se.m_skillLevel2 = 0;
                se.m_mods = new List<HitData.DamageModPair>();
            }
        }
    }
}
