/*
 * Pays extra ore when the local player mines. Prefixes on the three rock hit methods set
 * thread-static flags that say a mining hit is under way and whether the rock is in the mist, and
 * finalizers clear them. While the flags are set, the drop-list postfix turns tin into scarlet tin
 * in the mist, or adds at most one rarer ore per base drop. Separately, a damage postfix on
 * Destructible compares health before and after a hit and, when it fell, rolls the miner's extra
 * chance for vein or ore-table nodes.
 */
namespace PassiveTree.RunicCraft;

using System.Collections.Generic;
using System.Linq;
using Loot;
using HarmonyLib;
using UnityEngine;

// Extra ore from mining. The miner's extra chance can pay a rarer ore on top of the
// base drop, and inside the mist tin pays scarlet tin.
public static class OreBonus
{
    public const string Scarlet = "PT_OreScarletTin";

    /// <summary>
    /// Thread-static, so flags set for a hit on one thread never leak into drop lists built on
    /// another; they hold only between Begin and End.
    /// </summary>
    [System.ThreadStatic]
    private static bool mining, mist;
    [System.ThreadStatic]
    private static float boost;

    private static void Begin(UnityEngine.Component rock, HitData hit)
    {
        // Veins and azurite are left out here: veins are paid by the damage postfix, and azurite
        // gets no extra ore from this class.
        mining = rock != null && !Veins.Is(rock.gameObject) && !RuneVein.IsAzurite(rock);
        if (!mining) return;
        mist = CorruptMap.InsideAny(rock.transform.position);
        boost = 0f;
    }

    private static void End() { mining = false; mist = false; boost = 0f; }

    /// <summary>
    /// Reads the stat for the chip from the current progress, brought up to zero when there is no
    /// progress or the value is negative.
    /// </summary>
    private static float Get(Stat st, Subject chip)
    {
        var p = Progress.Current;
        return Mathf.Max(0f, p?.Stats?.Get(st, Subjects.Of(chip).Slotted()) ?? 0f);
    }

    public static float MinerChance() => Get(Stat.ExtraChance, Subject.UnusualOre);

    public static void OnOreHit(DropTable table, HitData hit, Vector3 at)
    {
        var p = Player.m_localPlayer;
        if (table?.m_drops == null || p == null || hit == null || hit.GetAttacker() != p || ObjectDB.instance == null)
            return;
        // In the mist a tin table already pays scarlet tin, so no extra drop is rolled.
        if (CorruptMap.InsideAny(at) && table.m_drops.Exists(d => d.m_item != null && Utils.GetPrefabName(d.m_item) == "TinOre"))
            return;
        var c = MinerChance();
        if (c <= 0f || Random.value >= c) return;
        (string Drop, float Weight)[] row = null;
        // TryGetValue resets row to null on every miss, so row is set after the loop only when it
        // broke on the first drop that has rarer ores.
        foreach (var d in table.m_drops)
            if (d.m_item != null && ActiveTable.TryGetValue(Utils.GetPrefabName(d.m_item), out row)) break;
        if (row == null || row.Length == 0) return;
        var total = 0f;
        foreach (var x in row) total += x.Weight;
        // Weighted pick: with tin weights .02, .005 and .0025 and none retired, the total is
        // .0275; a roll of .021 is still positive after .02 and reaches -.004 after .005, so wind
        // tin is chosen.
        var roll = Random.value * total;
        // The last entry is the fallback when float drift leaves roll just above zero after every
        // subtraction.
        var pick = row[row.Length - 1].Drop;
        foreach (var x in row) { roll -= x.Weight; if (roll <= 0f) { pick = x.Drop; break; } }
        var prefab = ObjectDB.instance.GetItemPrefab(pick);
        if (prefab == null) return;
        // Drops where the blow landed, or at the node when the hit carries no point.
        Gathering.BonusDrop(p, prefab, null, 1, hit.m_point.sqrMagnitude > 0.01f ? hit.m_point : at);
    }

    // A vein hit rolls extra ore from the miner, ore and loot chances together; heavy and
    // wind tin veins pay scarlet tin in the mist.
    private static void OnVeinHit(Destructible d, HitData hit)
    {
        var p = Player.m_localPlayer;
        var id = Veins.Of(Utils.GetPrefabName(d.gameObject));
        if (id == null || Defs.RetiredMaterial(id.Ore) || p == null || hit == null || hit.GetAttacker() != p || ObjectDB.instance == null) return;
        var pick = id.Ore;
        if ((id.Id == "PT_VeinHeavyTin" || id.Id == "PT_VeinWindTin") && CorruptMap.InsideAny(d.transform.position))
            pick = Scarlet;
        // The miner, ore and loot chances are summed and handed to ChainRolls.Roll, and nothing
        // drops unless it yields a count above zero.
        var n = ChainRolls.Roll(MinerChance() + Get(Stat.ExtraChance, Subject.Ore) + Get(Stat.ExtraChance, Subject.Loot));
        if (n <= 0) return;
        var prefab = ObjectDB.instance.GetItemPrefab(pick);
        if (prefab != null) Gathering.BonusDrop(p, prefab, null, n, hit.m_point.sqrMagnitude > 0.01f ? hit.m_point : d.transform.position);
    }

    // The rarer ores each base ore can pay, with their base chances.
    private static readonly Dictionary<string, (string Drop, float Weight)[]> Table =
        new Dictionary<string, (string, float)[]>
    {
        // Table must stay declared above ActiveTable: static initializers run in text order, and
        // ActiveTable is built from Table.
        ["TinOre"] =      new[] { ("PT_OreHeavyTin", .02f), ("PT_OreWindTin", .005f), (Scarlet, .0025f) },
        ["CopperOre"] =   new[] { ("PT_OreThunderCopper", .02f), ("PT_OreRunebearingCopper", .01f), ("PT_OreArrowCopper", .005f) },
        ["IronScrap"] =   new[] { ("PT_OreBogScrap", .02f), ("PT_OreFrostIron", .005f), ("PT_OreHotIron", .0025f) },
        ["SilverOre"] =   new[] { ("PT_OreBarrowSilver", .02f), ("PT_OreWhisperSilver", .004f) },
        ["FlametalOreNew"] = new[] { ("PT_OreHotIron", .03f) },
        ["FlametalOre"] =    new[] { ("PT_OreHotIron", .03f) }
    };

    // The same table with the retired local tokens cut out, so a chance never pays one.
    private static readonly Dictionary<string, (string Drop, float Weight)[]> ActiveTable =
        Table.ToDictionary(kv => kv.Key, kv => kv.Value.Where(row => !Defs.RetiredMaterial(row.Drop)).ToArray());

    // Each rarer ore's chance raised by the increase, scaled back when the chances total
    // more than one.
    public static (string Drop, float Weight)[] Chances(string baseOre, float increased)
    {
        // Returns null for an ore with no rarer ores, which the drop postfix takes as nothing to
        // roll.
        if (!ActiveTable.TryGetValue(baseOre, out var row)) return null;
        var outer = new (string Drop, float Weight)[row.Length];
        var total = 0f;
        for (var i = 0; i < row.Length; i++)
        {
            outer[i] = (row[i].Drop, row[i].Weight * (1f + increased));
            total += outer[i].Weight;
        }
        // Example: tin with an increase of 1 doubles to .04, .01 and .005, total .055, so nothing
        // is scaled; only past a total of one are the weights divided to sum to one, so every roll
        // below one then pays a rarer ore.
        if (total > 1f) for (var i = 0; i < outer.Length; i++) outer[i].Weight /= total;
        return outer;
    }

    [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.DamageArea))]
    private static class Rock5
    {
        /// <summary>
        /// First priority, so the flags are set before other prefixes on the method run; the
        /// finalizer runs even when the original throws, so the flags never outlive the hit.
        /// </summary>
        [HarmonyPriority(Priority.First)] private static void Prefix(MineRock5 __instance, HitData hit) => Begin(__instance, hit);
        private static void Finalizer() => End();
    }

    [HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit))]
    private static class Rock
    {
        [HarmonyPriority(Priority.First)] private static void Prefix(MineRock __instance, HitData hit) => Begin(__instance, hit);
        private static void Finalizer() => End();
    }

    [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage))]
    private static class Whole
    {
        /// <summary>
        /// Destructible nodes get the flags too; this is separate from the health-based bonus
        /// below, which patches the same method.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Destructible __instance, HitData hit) => Begin(__instance, hit);
        private static void Finalizer() => End();
    }

    // Pays the extra ore once a hit has actually taken health off the node.
    [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage))]
    private static class DestructibleHit
    {
        /// <summary>
        /// Stores the health before the hit, or -1 when the node has no valid network view, which
        /// makes the postfix skip it.
        /// </summary>
        private static void Prefix(Destructible __instance, out float __state)
            => __state = __instance != null && __instance.m_nview != null && __instance.m_nview.IsValid()
                ? __instance.m_nview.GetZDO().GetFloat(ZDOVars.s_health, __instance.m_health) : -1f;
        private static void Postfix(Destructible __instance, HitData hit, float __state)
        {
            if (__instance == null || __state < 0f || hit == null || !hit.CheckToolTier(__instance.m_minToolTier)) return;
            var zn = __instance.m_nview;
            // If the view went invalid during the hit, the health comparison is skipped and the
            // hit counts as having done damage.
            var after = zn != null && zn.IsValid() ? zn.GetZDO().GetFloat(ZDOVars.s_health, __instance.m_health) : 0f;
            if (zn != null && zn.IsValid() && after >= __state) return;
            if (Veins.Is(__instance.gameObject)) { OnVeinHit(__instance, hit); return; }
            if (RuneVein.IsAzurite(__instance)) return;
            var table = WeakSpots.OreTable(__instance);
            if (table != null) OnOreHit(table, hit, __instance.transform.position);
        }
    }

    [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new System.Type[] { })]
    private static class Drops
    {
        [HarmonyPriority(Priority.First)]
        private static void Postfix(List<GameObject> __result)
        {
            if (!mining || __result == null || ZNetScene.instance == null || ObjectDB.instance == null) return;
            // The count is taken once, so drops added in this loop are not rolled again.
            for (int i = __result.Count, k = 0; k < i; k++)
            {
                var g = __result[k];
                if (g == null) continue;
                var drop = Utils.GetPrefabName(g);
                // Inside the mist tin pays scarlet tin instead.
                if (mist && drop == "TinOre")
                {
                    var higher = ObjectDB.instance.GetItemPrefab(Scarlet);
                    if (higher != null) __result[k] = higher;
                    continue;
                }
                var row = Chances(drop, boost);
                if (row == null) continue;
                // One roll walks the cumulative chances: for tin at increase zero, .015 pays heavy
                // tin, .023 leaves .003 under .005 and pays wind tin, and .5 passes every entry
                // and pays nothing.
                var roll = Random.value;
                foreach (var x in row)
                {
                    if (roll >= x.Weight) { roll -= x.Weight; continue; }
                    var p = ObjectDB.instance.GetItemPrefab(x.Drop);
                    if (p != null) __result.Add(p);
                    break;
                }
            }
        }
    }
}
