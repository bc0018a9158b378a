using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree;


namespace PassiveTree
{
    /// <summary>The miner's mastery perks: boss-tier ore from stone drops
    /// (Hidden Vein), ore drops smelted into bars (Smelted Lode), and hits
    /// passed on to nearby rocks (Cascade).</summary>
    public static class CraftMiner
    {
        /// <summary>
        /// Counts nested Shattered calls; above 30 a cascade stops spreading.
        /// </summary>
        private static int depth; // guard against cascades re-triggering themselves
        private static StatSet S => Progress.Current?.Stats;
        private static bool Has(Stat s) => S?.Has(s) ?? false;

        /// <summary>On a drop table that rolls Stone, may add one ore of a
        /// boss the character has defeated.</summary>
        internal static void HiddenVein(DropTable table, Vector3 where)
        {
            var p = Player.m_localPlayer;
            // Runs only for the local player holding Hidden Vein; other clients' drops are left
            // alone.
            if (p == null || table?.m_drops == null || !Has(Stat.HiddenVein)) return;
            if (!table.m_drops.Exists(d => d.m_item != null && Utils.GetPrefabName(d.m_item) == "Stone")) return;
            // The chance is tested before the pool is built; a chance of 0 never adds ore.
            if (UnityEngine.Random.value >= Tunables.Of("hiddenvein.chance")) return;
            if (ZoneSystem.instance == null) return;
            var pool = new List<string>();
            foreach (var (key, ores) in BossOres)
                if (Dungeons.BossSlain(p, key)) pool.AddRange(ores);
            // With no boss defeated the pool is empty and nothing is added.
            if (pool.Count == 0) return;
            // Ores appear in the pool once per defeated boss, so each eligible ore is equally
            // likely.
            var prefab = ZNetScene.instance?.GetPrefab(pool[UnityEngine.Random.Range(0, pool.Count)]);
            if (prefab != null) Gathering.BonusDrop(p, prefab, null, 1, where, false);
            if (prefab != null)
                LogOnce.Say("[Hidden Vein]", $"жила дала {prefab.name}; боссы персонажа: " +
                    string.Join(", ", Array.FindAll(BossOres, b => Dungeons.BossSlain(p, b.key)).Select(b => b.key)));
        }

        // Boss key and the ores its defeat adds to the Hidden Vein pool.
        private static readonly (string key, string[] ores)[] BossOres =
        {
            ("defeated_gdking", new[] { "CopperOre", "TinOre" }),
            ("defeated_bonemass", new[] { "IronScrap" }),
            ("defeated_dragon", new[] { "SilverOre" }),
            ("defeated_goblinking", new[] { "BlackMetalScrap" }),
            ("defeated_fader", new[] { "FlametalOreNew" }),
        };

        #region Smelted Lode

        // True while the local player's hit on a rock is being handled, so
        // only the drops of that hit can be smelted.
        [ThreadStatic] private static bool mining;

        // Bar prefabs by ore drop name.
        private static readonly Dictionary<string, string> Bars = new Dictionary<string, string>
        {
            { "CopperOre", "Copper" }, { "CopperScrap", "Copper" }, { "TinOre", "Tin" },
            { "IronScrap", "Iron" }, { "IronOre", "Iron" }, { "SilverOre", "Silver" },
            { "BlackMetalScrap", "BlackMetal" }, { "FlametalOre", "Flametal" },
            { "FlametalOreNew", "FlametalNew" },
        };

        /// <summary>
        /// Both sides of the conditional must hold: the hit is the local player's and that player
        /// has Smelted Lode.
        /// </summary>
        private static bool Mine(HitData hit) => hit != null
            && hit.GetAttacker() == Player.m_localPlayer && Player.m_localPlayer != null? Has(Stat.SmeltedLode) : false;

        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.DamageArea))]
        private static class Rock5_Area
        {
            /// <summary>
            /// Set before the game's own handling so the drop list built during this hit can see
            /// it.
            /// </summary>
            private static void Prefix(HitData hit) => mining = Mine(hit);
            /// <summary>
            /// A finalizer runs even when the method throws, so the flag can never stay set and
            /// smelt unrelated drops.
            /// </summary>
            private static void Finalizer() => mining = false;
        }

        [HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit))]
        private static class Rock_Hit
        {
            private static void Prefix(HitData hit) => mining = Mine(hit);
            private static void Finalizer() => mining = false;
        }

        // While a hit is being handled, each ore drop may be swapped for its bar.
        [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new Type[] { })]
        private static class Drops
        {
            private static void Postfix(List<GameObject> __result)
            {
                // Outside a mining hit the list passes through unchanged.
                if (!mining || __result == null || ZNetScene.instance == null) return;
                float chance = Tunables.Of("smeltedlode.chance");
                // Each ore stack is rolled separately, so with a chance of 0.5 and two ore drops,
                // zero, one or both may turn into bars.
                for (int i = 0; i < __result.Count; i++)
                {
                    var go = __result[i];
                    if (go == null || !Bars.TryGetValue(Utils.GetPrefabName(go), out var bar)
                        || UnityEngine.Random.value >= chance) continue;
                    var prefab = ZNetScene.instance.GetPrefab(bar);
                    // An ore whose bar prefab is missing stays ore.
                    if (prefab != null) __result[i] = prefab;
                }
            }
        }

        #endregion

        #region laterals

        private static readonly List<MineRock5> veins = new List<MineRock5>();
        private static readonly List<MineRock> rocks = new List<MineRock>();

        // Cascade: a shattered rock may pass a copy of the hit on to one
        // random rock or non-azurite vein within range.
        internal static void Shattered(UnityEngine.Object rock, HitData hit)
        {
            // The depth cap bounds the chain when an echoed hit shatters another rock and calls
            // back in here.
            if (!Has(Stat.Cascade) || hit == null || depth > 30) return;
            if (UnityEngine.Random.value >= Tunables.Of("cascade.chance")) return;
            // Non-component rocks fall back to the hit point as the search centre.
            Vector3 where = (rock is Component c) ? c.transform.position : hit.m_point;
            float range = Tunables.Of("cascade.range");
            var targets = new List<UnityEngine.Object>();
            // The rock being shattered, azurite veins, invalid network views and spent rocks are
            // never targets.
            foreach (var v in Registry.Near(Registry.Veins, veins, where, range))
                if (v != rock && !RuneVein.IsAzurite(v) && v.m_nview != null && v.m_nview.IsValid()
                    && !MapSight.Spent(v))
                    targets.Add(v);
            foreach (var r in Registry.Near(Registry.Rocks, rocks, where, range))
                if (r != rock && r.m_nview != null && r.m_nview.IsValid()
                    && !MapSight.Spent(r))
                    targets.Add(r);
            if (targets.Count == 0) return;
            var target = targets[UnityEngine.Random.Range(0, targets.Count)];
            // The echo is a clone, so moving its point does not change the hit the caller still
            // holds.
            var echo = hit.Clone();
            echo.m_point = ((Component)target).transform.position;
            // Raised before the shatter and lowered in finally, so an exception cannot leave depth
            // raised and stop later cascades.
            depth++;
            try
            {
                if (target is MineRock5 m5)
                {
                    WeakSpots.Shatter(m5, echo, m5.m_nview, "RPC_Damage");
                }
                else if (target is MineRock r)
                {
                    WeakSpots.Shatter(r, echo, r.m_nview, "Hit");
                }
            }
            finally { depth--; }
        }
        #endregion
    }
}
