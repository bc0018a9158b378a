using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// Bee goods: extra sap out of a hive when the local player takes from it, a faster-filling hive credited
// to the player who built it, and extra resin from the local player's own hits on trees.

/// Hive and tree gifts driven by the honey rows of the skill tree.
public static class BeeGoods
{
    /// <summary>
    /// A counter, not a flag, so nested or repeated tree hits within one call chain unwind
    /// correctly.
    /// </summary>
    private static int myHit;

    /// Prefab names counted as bee goods.
    public static readonly HashSet<string> Items = new() { "Honey", "Sap", "Resin", "Tar" };

    /// The hive's level as its ZDO keeps it; 0 when it has no valid view.
    private static readonly Func<SapCollector, int> level = c =>
        c != null && c.GetComponent<ZNetView>() is { } v && v.IsValid() ? v.GetZDO()?.GetInt(ZDOVars.s_level) ?? 0 : 0;

    public static bool Is(GameObject prefab) => prefab != null && Items.Contains(prefab.name);
    public static bool Is(string prefab) => prefab != null && Items.Contains(prefab);

    public static float Chance(StatSet s) => s?.Get(Stat.ExtraChance, Subjects.Of(Subject.Honey).Slotted()) ?? 0f;

    private static StatSet S => Progress.Current?.Stats;
    private static float HiveSpeed => Progress.Current?.Stats?.Get(Stat.HiveSpeedPct) ?? 0f;

    public static int Level(SapCollector c) => level(c);

    /// TEST ONLY — counts as the local player's tree hit while a test delivers a hit. Always paired in a finally.
    internal static void TestTreeHit(bool on) { myHit += on ? 1 : -1; if (myHit < 0) myHit = 0; }

    /// Extra sap out of a hive: when the local player takes from it, one roll per hive level, each extra
    /// unit of the hive's spawn item handed straight to the player.
    [HarmonyPatch(typeof(SapCollector), nameof(SapCollector.Interact))]
    private static class SapCollector_Interact
    {
        private static void Prefix(SapCollector __instance, Humanoid character, bool repeat, out int __state)
        {
            // Only the local player's first press counts; a held repeat or another character gives
            // 0, which the postfix treats as no roll.
            __state = !repeat && character != null && ReferenceEquals(character, Player.m_localPlayer) ? level(__instance) : 0;
        }

        private static void Postfix(SapCollector __instance, bool __result, int __state)
        {
            // __result false means nothing was taken, so no bonus is rolled for a failed interact.
            if (!__result || __state <= 0) return;
            var me = Player.m_localPlayer;
            float chance = Chance(S);
            if (me == null || chance <= 0f || __instance.m_spawnItem == null) return;

            int extra = 0;
            // One roll per hive level: a level-4 hive at 25% chance gives four rolls, about one
            // extra unit on average.
            for (int i = 0; i < __state; i++) extra += ChainRolls.Roll(chance);
            for (int i = 0; i < extra; i++) Gathering.GiveOne(me, __instance.m_spawnItem.gameObject, true);
            if (extra > 0) Link.Count("beegoods.sap.extra", extra);
        }
    }

    /// The hive listens for its credit, the local builder stamps it, standing near it refreshes the credit,
    /// the credited bonus speeds its filling, and the hover text names the beekeeper.
    [HarmonyPatch(typeof(SapCollector), "Awake")]
    private static class SapCollector_Awake { private static void Postfix(SapCollector __instance) { Credit.Listen(__instance.GetComponent<ZNetView>()); } }

    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    private static class Piece_SetCreator_Sap
    {
        private static void Postfix(Piece __instance, long uid)
        {
            var me = Player.m_localPlayer;
            // SetCreator also runs for pieces others built; stamping those would credit the wrong
            // player's bonus.
            if (me == null || uid != me.GetPlayerID()) return;                                 // only MY build is mine to mark
            var hive = __instance.GetComponent<SapCollector>();
            if (hive == null) return;
            Credit.Stamp(hive.GetComponent<ZNetView>(), me, ("hive", HiveSpeed));
        }
    }

    [HarmonyPatch(typeof(SapCollector), nameof(SapCollector.UpdateTick))]
    private static class SapCollector_UpdateTick
    {
        private static void Prefix(SapCollector __instance, out Borrowed __state)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            var me = Player.m_localPlayer;
            // Only a local player within 10 m refreshes the credit with their current hive speed.
            if (me != null && Vector3.Distance(me.transform.position, __instance.transform.position) <= 10f)
                Credit.Refresh(view, ("hive", HiveSpeed));
            // The field is changed only for the duration of UpdateTick and handed back in the
            // finalizer, so the speed-up never builds up across ticks.
            __state = Borrowed.Faster(ref __instance.m_secPerUnit, Credit.Bonus(view, "hive"));
        }
        /// <summary>
        /// A finalizer runs even when UpdateTick throws, so m_secPerUnit is always restored.
        /// </summary>
        private static void Finalizer(SapCollector __instance, Borrowed __state) => __state.Give(ref __instance.m_secPerUnit);
    }

    [HarmonyPatch(typeof(SapCollector), nameof(SapCollector.GetHoverText))]
    private static class SapCollector_Hover
    {
        private static void Postfix(SapCollector __instance, ref string __result)
        {
            __result += Credit.Describe(__instance.GetComponent<ZNetView>(), "credit.beekeeper", "Beekeeper",
                ("credit.filling-speed", "Filling speed", "hive", true));
        }
    }

    /// Counts the local player's hits on trees and logs while their RPC_Damage runs, so the resin rule
    /// below fires only for that player's own chops.
    [HarmonyPatch]
    private static class TreeHit
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var (type, method) in new[] { (typeof(TreeBase), "RPC_Damage"), (typeof(TreeLog), "RPC_Damage") })
            {
                var m = AccessTools.Method(type, method);
                if (m != null) yield return m;
            }
        }

        private static void Prefix(HitData hit, out bool __state)
        {
            // Decided once in the prefix and carried in __state, so the finalizer undoes only what
            // this call added.
            __state = hit != null && Player.m_localPlayer != null && hit.GetAttacker() == Player.m_localPlayer;
            if (__state) myHit++;
        }

        /// <summary>
        /// The exception is returned unchanged; the finalizer only balances the counter and does
        /// not swallow errors.
        /// </summary>
        private static Exception Finalizer(Exception __exception, bool __state) { if (__state) myHit--; return __exception; }
    }

    /// Resin from a tree: while the local player's hit is running, each resin in the drop list gets one
    /// extra roll, and every success adds another resin to the list.
    [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new Type[] { })]
    private static class TreeResin
    {
        // High priority sees the drop list before lower-priority postfixes change it.
        [HarmonyPriority(Priority.High)]
        private static void Postfix(List<GameObject> __result)
        {
            if (myHit <= 0 || __result == null) return;
            float chance = Chance(S);
            if (chance <= 0f) return;

            // n is taken before adding, so the new resin is never rolled on again within the same
            // call.
            int n = __result.Count, extra = 0;
            GameObject resin = null;
            for (int i = 0; i < n; i++)
            {
                var prefab = __result[i];
                if (prefab == null || prefab.name != "Resin") continue;
                // The prefab reference itself is added, matching how the list holds the other
                // drops.
                resin = prefab;                                                      // themselves, not a copy
                extra += ChainRolls.Roll(chance);
            }
            for (int i = 0; i < extra; i++) __result.Add(resin);
            if (extra > 0) Link.Count("beegoods.resin.extra", extra);
        }
    }
}
