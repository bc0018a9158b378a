/*
 * Ties creature stars (the visible level minus one) to loot, damage and taming, and maps stars to
 * rarity tiers and back through Tier and StarsOf. Loot changes apply only while OwnStars holds:
 * the creature is not a player, CreatureRarity is working and ForeignLevels finds no other
 * creature-level plugin. The GenerateDropList patch works in three steps. Its prefix switches off
 * each row's level multiplier, its postfix scales stackable rows by VanillaLootFactor, and its
 * finalizer restores the flags. Taming strips rarity through Tamed, which is reached from the tame
 * RPC and from a throttled Tameable.Update pass that retries until ownership is gained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static class CreatureStars
    {
        public static BepInEx.Configuration.ConfigEntry<bool> TameToStars;
        /// <summary>
        /// True when the config entry is unassigned or set, so taming resets rarity by default.
        /// </summary>
        public static bool StarsWhenTamed
        {
            get { return TameToStars == null || TameToStars.Value; }
        }

        /// <summary>
        /// Upper bound on stars that count toward loot; a 10-star creature yields loot as if it had
        /// 8.
        /// </summary>
        public const int LootStarCap = 8;

        /// <summary>
        /// Goes through CreatureTags, so a summoned creature never counts as an animal, even if it
        /// has a Tameable.
        /// </summary>
        public static bool Animal(Character c)
        {
            return CreatureTags.Has(c, CreatureTags.Mark.Animal);
        }

        // Если стоит чужой мод уровней существ - уровни ведёт он, наши звёзды уступают.
        private static bool? foreign;
        /// <summary>
        /// Computed once and cached in foreign, so plugins loaded later are not rechecked. A plugin
        /// counts if its lowercased GUID plus name contains one of the listed fragments, or if it
        /// matches the creature-manager fragment and CreatureManagerOwnsLevels agrees. An exception
        /// during the scan keeps whatever was found up to that point.
        /// </summary>
        public static bool ForeignLevels
        {
            get
            {
                if (foreign.HasValue) return foreign.Value;
                bool on = false;
                try
                {
                    foreach (var info in Chainloader.PluginInfos.Values)
                    {
                        // GUID and name are joined by a space; missing metadata leaves just the
                        // space, which matches no fragment.
                        string id = (info?.Metadata?.GUID + " " + info?.Metadata?.Name).ToLowerInvariant();
                        if (id.Contains("starlevelsystem") || id.Contains("creaturelevelcontrol") ||
                            id.Contains("creature level and loot"))
                        {
                            on = true;
                            break;
                        }
                        if (id.Contains("sighsorry.creaturemanager") && CreatureManagerOwnsLevels(info))
                        {
                            on = true;
                            break;
                        }
                    }
                }
                catch { }
                // Logged only on the first, uncached evaluation.
                if (on) Plugin.Log?.LogInfo("[Звёзды] стоит мод уровней существ - звёзды ведёт он, наши уступают");
                foreign = on;
                return on;
            }
        }

        /// <summary>
        /// Returns false only when the plugin's config has an "Enable Level System" entry whose
        /// value is Off or ExceptLevel, compared case-insensitively. A missing config, a missing
        /// entry or any exception counts as owning levels.
        /// </summary>
        private static bool CreatureManagerOwnsLevels(BepInEx.PluginInfo info)
        {
            try
            {
                var cfg = info?.Instance?.Config;
                if (cfg == null) return true;
                foreach (var key in cfg.Keys)
                    if (key.Key == "Enable Level System")
                    {
                        string v = cfg[key].BoxedValue?.ToString() ?? "";
                        return !v.Equals("Off", StringComparison.OrdinalIgnoreCase) &&
                               !v.Equals("ExceptLevel", StringComparison.OrdinalIgnoreCase);
                    }
            }
            catch { }
            return true;
        }

        // звёзды = видимый уровень - 1
        public static int Of(Character c)
        {
            // A null creature or level 1 gives 0 stars; the Max keeps levels below 1 from going
            // negative.
            if (c == null) return 0;
            return Mathf.Max(0, c.GetLevel() - 1);
        }

        /// <summary>
        /// 0 or fewer stars gives Common, 1–2 Magic, 3–4 Rare, 5 and up Unique; e.g. 3 stars is
        /// Rare.
        /// </summary>
        public static ItemRarity Tier(int stars) { return stars <= 0 ? ItemRarity.Common : (stars <= 2 ? ItemRarity.Magic : (stars <= 4 ? ItemRarity.Rare : ItemRarity.Unique)); }

        /// <summary>
        /// A boss counts only if it sets a defeat global key and BossPhases does not mark it as an
        /// intermediate phase.
        /// </summary>
        public static bool RealBoss(Character c)
        {
            return c != null && c.IsBoss()
                && !string.IsNullOrEmpty(c.m_defeatSetGlobalKey) && !BossPhases.Intermediate(c);
        }

        /// <summary>
        /// Inverse of Tier using the lowest star count of each tier: Rare is 3, Magic is 1, tiers
        /// at or above Unique are 5 and anything else below Unique is 0, so Tier(StarsOf(Rare)) is
        /// Rare again.
        /// </summary>
        public static int StarsOf(ItemRarity tier)
        {
            switch (tier)
            {
                case ItemRarity.Rare: return 3;
                case ItemRarity.Magic: return 1;
                default: return tier < ItemRarity.Unique ? 0 : 5;
            }
        }

        // звёзды тянут лут только до потолка LootStarCap
        public static int LootStars(int stars) { return Mathf.Clamp(stars, 0, LootStarCap); }

        // одиночные предметы не стакаются
        internal static bool Single(GameObject prefab)
        {
            // Prefabs without ItemDrop data return false here, so their drop rows still get
            // scaled.
            var shared = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            return shared != null && shared.m_maxStackSize <= 1;
        }

        // трофеи - по имени префаба или по типу предмета
        internal static bool Trophy(GameObject prefab)
        {
            // The name check comes first and needs no ItemDrop; otherwise the item type decides.
            if (prefab.name.StartsWith("Trophy")) return true;
            var shared = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            return shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
        }

        /// <summary>
        /// Gate shared by every loot helper below.
        /// </summary>
        private static bool OwnStars(Character c)
        {
            return c != null && !c.IsPlayer() && CreatureRarity.Working && !ForeignLevels;
        }

        /// <summary>
        /// Computed as 1 + LootBonus × capped stars × StarShare. For example, a LootBonus of 0.1
        /// with 3 stars on a boss gives 1.3. Returns 1 when OwnStars fails.
        /// </summary>
        internal static float BonusLootFactor(Character c)
        {
            if (!OwnStars(c)) return 1f;
            return 1f + RarityRoll.LootBonus * LootStars(Of(c)) * StarShare(c);
        }

        /// <summary>
        /// Bosses get the full star effect; other creatures are scaled by LootDifficulty.StarScale.
        /// </summary>
        private static float StarShare(Character c) { return c != null && c.IsBoss() ? 1f : LootDifficulty.StarScale; }

        /// <summary>
        /// Returns 2^(level−1) and at least 1: level 1 gives 1, level 3 gives 4, and null gives 1.
        /// </summary>
        internal static int VanillaLevelMultiplier(Character c)
        {
            if (c == null) return 1;
            return Mathf.Max(1, (int)Mathf.Pow(2f, c.GetLevel() - 1));
        }

        /// <summary>
        /// Same product as BonusLootFactor without the leading 1, i.e. only the extra fraction; 0
        /// when drops is null or OwnStars fails.
        /// </summary>
        internal static float ExtraLoot(CharacterDrop drops)
        {
            Character c = drops != null ? drops.m_character : null;
            if (!OwnStars(c)) return 0f;
            return RarityRoll.LootBonus * LootStars(Of(c)) * StarShare(c);
        }

        /// <summary>
        /// The factor the drop-list postfix applies to stackable rows in place of the disabled
        /// level multiplier.
        /// </summary>
        internal static float VanillaLootFactor(Character c)
        {
            if (!OwnStars(c)) return 1f;
            return 1f + RarityRoll.LootBonus * LootStars(Of(c)) * StarShare(c);
        }

        // Приручённое существо теряет модификаторы и редкость.
        public static void Tamed(Character c)
        {
            // The config switch is checked first, so nothing is touched when the reset is turned
            // off.
            if (!StarsWhenTamed) return;
            if (c == null || c.IsPlayer() || c.IsBoss()) return;     // игроки и боссы - не звери
            ZNetView v = c.m_nview;
            if (v == null || !v.IsValid()) return;
            RarityMods.Mod m = RarityMods.On(c);
            bool s = CreatureRarity.Of(c) != ItemRarity.Common;
            if (m == RarityMods.Mod.None && !s) return;    // обычный: ключей не заводим
            // Writing rarity and modifiers needs ZDO ownership; if the claim does not take effect
            // yet, the next Tameable.Update pass calls this again.
            if (!v.IsOwner()) v.ClaimOwnership();
            if (!v.IsOwner()) return;                      // владельца не отняли - пересмотрим
            // Modifiers are cleared and rarity set to Common before EnemyDifficulty.Ensure runs,
            // so it sees the creature already stripped.
            RarityMods.Set(c, RarityMods.Mod.None);
            CreatureRarity.Set(c, ItemRarity.Common);
            EnemyDifficulty.Ensure(c);
            Plugin.Log?.LogInfo("[Редкость] приручённое существо " + c.m_name + ": модификаторы сняты, звёзд " + Of(c));
        }

        // урон существа по уровню: боссы - своей шкалой, остальные - шкалой редкости
        [HarmonyPatch(typeof(Attack), "GetLevelDamageFactor")]
        private static class Attack_GetLevelDamageFactor
        {
            /// <summary>
            /// Replaces the vanilla level damage factor outright for non-player attackers: bosses
            /// use BossStars and others use RarityRoll, both keyed by level. Players, and setups
            /// where a foreign level plugin is present, keep the vanilla value.
            /// </summary>
            private static void Postfix(Attack __instance, ref float __result)
            {
                Humanoid h = __instance?.m_character;
                if (h != null && !h.IsPlayer() && !ForeignLevels)
                {
                    __result = h.IsBoss() ? BossStars.DamageFactor(h.GetLevel()) : RarityRoll.DamageFactor(h.GetLevel());
                }
            }
        }

        /// <summary>
        /// Per-call state that Harmony hands from Prefix to Postfix and Finalizer. It holds the
        /// factor, the stackable non-trophy prefabs to scale and the drop entries whose level
        /// multiplier was switched off.
        /// </summary>
        private sealed class LootState
        {
            public float Factor;
            public readonly HashSet<GameObject> Rows = new HashSet<GameObject>();
            public readonly List<CharacterDrop.Drop> Unscaled = new List<CharacterDrop.Drop>();
        }

        // лут по звёздам: ванильный множитель уровня выключается, стакаемые строки масштабируются
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static class CharacterDrop_GenerateDropList_Stars
        {
            private static void Prefix(CharacterDrop __instance, out LootState __state)
            {
                __state = null;
                Character c = __instance != null ? __instance.m_character : null;
                // No state is made for zero-star creatures, so their drops keep vanilla behaviour,
                // including the level multiplier.
                if (__instance == null || __instance.m_drops == null || !OwnStars(c) || Of(c) <= 0)
                {
                    return;
                }
                var state = new LootState { Factor = VanillaLootFactor(c) };
                foreach (var drop in __instance.m_drops)
                {
                    if (drop == null || drop.m_prefab == null)
                    {
                        continue;
                    }
                    // Trophies and single items are not added to Rows, so they keep their rolled
                    // amount.
                    if (!Trophy(drop.m_prefab) && !Single(drop.m_prefab))
                    {
                        state.Rows.Add(drop.m_prefab);
                    }
                    // The level multiplier is turned off on every row, scaled or not, so starred
                    // creatures never get the vanilla doubling on top of the factor.
                    if (drop.m_levelMultiplier)
                    {
                        drop.m_levelMultiplier = false;
                        state.Unscaled.Add(drop);
                    }
                }
                __state = state;
            }

            private static void Postfix(LootState __state, ref List<KeyValuePair<GameObject, int>> __result)
            {
                // A factor at or below 1 means no gain, so the rolled amounts stay as they are.
                if (__state == null || __result == null || __state.Factor <= 1f)
                {
                    return;
                }
                for (int i = 0; i < __result.Count; i++)
                {
                    var row = __result[i];
                    if (row.Key == null || !__state.Rows.Contains(row.Key))
                    {
                        continue;
                    }
                    // Each listed row is scaled by RarityLoot.ScaleAmount and capped at 100; only
                    // changed amounts are written back.
                    int amount = Mathf.Min(100, RarityLoot.ScaleAmount(row.Value, __state.Factor));
                    if (amount != row.Value)
                    {
                        __result[i] = new KeyValuePair<GameObject, int>(row.Key, amount);
                    }
                }
            }

            /// <summary>
            /// Runs even if GenerateDropList or the postfix throws, turning each disabled flag back
            /// on so the drop entries keep their configured setting for the next call. Returning
            /// the exception passes it on unchanged.
            /// </summary>
            private static Exception Finalizer(Exception __exception, LootState __state)
            {
                if (__state != null)
                {
                    foreach (var drop in __state.Unscaled)
                    {
                        drop.m_levelMultiplier = true;
                    }
                }
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_SetTamed")]
        private static class Character_RPC_SetTamed
        {
            /// <summary>
            /// Only taming triggers the reset; an RPC with tamed false does nothing.
            /// </summary>
            private static void Postfix(Character __instance, bool tamed)
            {
                if (tamed) Tamed(__instance);
            }
        }

        /// <summary>
        /// The time before which each Tameable's Update pass is skipped.
        /// </summary>
        private static readonly Dictionary<Tameable, float> looked = new Dictionary<Tameable, float>();

        [HarmonyPatch(typeof(Tameable), "Update")]
        private static class Tameable_Update
        {
            private static void Postfix(Tameable __instance)
            {
                if (__instance == null)
                {
                    return;
                }
                Character c = __instance.m_character;
                if (c == null || !c.IsTamed())
                {
                    return;
                }
                float now = Time.time;
                // проход раз в две секунды
                float until;
                // A Tameable not seen before passes at once; after that it is checked at most
                // every two seconds.
                if (looked.TryGetValue(__instance, out until) && now < until)
                {
                    return;
                }
                looked[__instance] = now + 2f;
                // уничтоженные записи вычищаются не чаще раза в 30 секунд
                if (looked.Count > 256 && now >= nextSweep)
                {
                    nextSweep = now + 30f;
                    var dead = new List<Tameable>();
                    foreach (var p in looked)
                    {
                        if (p.Key == null)
                        {
                            dead.Add(p.Key);
                        }
                    }
                    foreach (var d in dead)
                    {
                        looked.Remove(d);
                    }
                }
                // Tamed returns early for Common creatures without modifiers, so passes after the
                // first reset do little work.
                Tamed(c);
            }
        }
        /// <summary>
        /// Shared by all Tameables and starting at 0, so the first sweep can run as soon as the
        /// size threshold is crossed.
        /// </summary>
        private static float nextSweep;
    }
}
