/*
 * Removes blocked loot from sources the local player caused while LootFilter.NoDrop is on.
 * Prefixes on damage and pick RPCs set a thread-static flag when the hit or pick is the local
 * player's, and finalizers put back the earlier value. The Pickable.Drop prefix and the drop-table
 * postfixes filter only while that flag is set. Creature kills are checked separately through the
 * kill credit of the last hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class DropBlocker
{
    /// <summary>
    /// Each thread keeps its own flag.
    /// </summary>
    [ThreadStatic] static bool mine;

    static bool Me(HitData hit) => hit != null && Player.m_localPlayer &&
                                   KillCredit.Of(hit) == Player.m_localPlayer;

    internal static void TestMine(bool on) => mine = on;

    [HarmonyPatch]
    static class ByHit
    {
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in new[]
            {
                (typeof(Destructible), "RPC_Damage"),
                (typeof(TreeBase), "RPC_Damage"),
                (typeof(TreeLog), "RPC_Damage"),
                (typeof(MineRock), "RPC_Hit"),
                (typeof(MineRock5), "RPC_Damage"),
            })
            {
                var method = AccessTools.Method(m.Item1, m.Item2);
                // AccessTools gives null for methods that do not exist; those are skipped instead
                // of being patched.
                if (method != null) yield return method;
            }
        }

        static void Prefix(HitData hit, out bool __state)
        {
            // The previous value is kept so nested calls unwind correctly.
            __state   = mine;
            mine      = LootFilter.NoDrop && Me(hit);
        }

        static Exception Finalizer(Exception __exception, bool __state)
        {
            // Finalizers run even when the method throws; returning the exception unchanged lets
            // it propagate.
            mine = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick))]
    static class ByPick
    {
        static void Prefix(long sender, out bool __state)
        {
            __state = mine;
            // A pick counts as the local player's when the sender matches this client's session
            // id.
            mine    = LootFilter.NoDrop && ZDOMan.instance != null &&
                      sender == ZDOMan.GetSessionID();
        }

        static Exception Finalizer(Exception __exception, bool __state)
        {
            mine = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Drop))]
    static class PickDrop
    {
        /// <summary>
        /// The drop is skipped only when the flag is set and the prefab name is blocked.
        /// </summary>
        static bool Prefix(GameObject prefab) =>
            !mine || prefab == null || !LootFilter.Blocked(prefab.name);
    }

    [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new System.Type[] { })]
    static class Table
    {
        static void Postfix(List<GameObject> __result)
        {
            if (mine && __result != null)
                __result.RemoveAll(g => g != null && LootFilter.Blocked(g.name));
        }
    }

    [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropListItems))]
    static class TableItems
    {
        static void Postfix(List<ItemDrop.ItemData> __result)
        {
            if (mine && __result != null)
                __result.RemoveAll(i => i?.m_dropPrefab != null &&
                                         LootFilter.Blocked(i.m_dropPrefab.name));
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    static class Kill
    {
        /// <summary>
        /// Running last means loot added by other postfixes is filtered too.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(CharacterDrop __instance,
                            List<KeyValuePair<GameObject, int>> __result)
        {
            if (__result == null || !LootFilter.NoDrop) return;

            var character = __instance != null ? __instance.m_character : null;
            // Kills are attributed through the character's last hit, not through the flag.
            if (character == null || !Me(character.m_lastHit)) return;

            __result.RemoveAll(kv => kv.Key != null && LootFilter.Blocked(kv.Key.name));
        }
    }
}
