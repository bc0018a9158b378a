/*
 * Filters blocked items out of loot produced on the local player's behalf. Patches on the hit and
 * pick RPCs set a thread-static switch before the original runs and restore its prior value in a
 * finalizer, so nested paths and throwing methods leave it as they found it. The drop-spawn and
 * drop-list patches act only while the switch is set. Creature kills bypass the switch: the kill's
 * drop list is filtered when the dead character's last hit credits the local player. Every path
 * also requires LootFilter.NoDrop.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // LOOT FILTER. With "No Drop" on, blocked items are kept out of:
    //   (1) pickable drops spawned while a local player's hit or pick runs;
    //   (2) drops of trees, logs, destructibles and rocks the local player
    //       hits;
    //   (3) drop lists generated while such a path runs, and the drop list
    //       of a creature the local player killed.
    public static class DropBlocker
    {
        // Set while a drop path runs on behalf of the local player.
        [ThreadStatic]
        static bool mine;
        /// <summary>
        /// True when KillCredit names the local player for this hit. It is false for a null hit or
        /// when no local player exists.
        /// </summary>
        static bool Me(HitData hit)
        {
            return hit != null && Player.m_localPlayer != null && KillCredit.Of(hit) == Player.m_localPlayer;
        }

        // Lets a test harness set the switch directly.
        internal static void TestMine(bool on) { mine = on; }

        // Hits on destructibles, trees, logs and rocks.
        [HarmonyPatch]
        static class ByHit
        {
            /// <summary>
            /// A method that isn't found is skipped, so the remaining targets are still patched.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (var t in new[] {
                    (typeof(Destructible), "RPC_Damage"),
                    (typeof(TreeBase), "RPC_Damage"), (typeof(TreeLog), "RPC_Damage"),
                    (typeof(MineRock), "RPC_Hit"), (typeof(MineRock5), "RPC_Damage") })
                {
                    var m = AccessTools.Method(t.Item1, t.Item2);
                    if (m != null) yield return m;
                }
            }
            static void Prefix(HitData hit, out bool __state)
            {
                // The earlier value is saved so that a path nested inside another gives the outer
                // switch back when it ends.
                __state = DropBlocker.mine;
                DropBlocker.mine = LootFilter.NoDrop && DropBlocker.Me(hit);
            }
            // Finalizer, so the switch is restored even when the method throws.
            static Exception Finalizer(Exception __exception, bool __state)
            {
                DropBlocker.mine = __state;
                return __exception;
            }
        }

        // Picks by this client.
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick))]
        static class ByPick
        {
            /// <summary>
            /// The picker is identified by the RPC sender, so only a pick sent from this client's
            /// own session sets the switch.
            /// </summary>
            static void Prefix(long sender, out bool __state)
            {
                __state = DropBlocker.mine;
                DropBlocker.mine = LootFilter.NoDrop && ZDOMan.instance != null && sender == ZDOMan.GetSessionID();
            }
            static Exception Finalizer(Exception __exception, bool __state)
            {
                DropBlocker.mine = __state;
                return __exception;
            }
        }

        // Skips a pickable's drop of a blocked prefab, only while the switch
        // is set; every other drop passes.
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Drop))]
        static class PickDrop
        {
            static bool Prefix(GameObject prefab)
            {
                // Returning false skips the original Drop, so nothing spawns for that prefab. A
                // null prefab always passes.
                return !DropBlocker.mine || prefab == null || !LootFilter.Blocked(prefab.name);
            }
        }

        // Drop tables read while the switch is set: prefab flavor.
        [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new Type[] { })]
        static class Table
        {
            static void Postfix(List<GameObject> __result)
            {
                if (!DropBlocker.mine || __result == null) return;
                // Null entries are kept; only named prefabs that the filter blocks are removed.
                __result.RemoveAll(g => g != null && LootFilter.Blocked(g.name));
            }
        }

        // Drop tables read while the switch is set: item flavor.
        [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropListItems))]
        static class TableItems
        {
            static void Postfix(List<ItemDrop.ItemData> __result)
            {
                if (!DropBlocker.mine || __result == null) return;
                // Items are matched by their drop prefab's name, and items without a drop prefab
                // are kept.
                __result.RemoveAll(i => i?.m_dropPrefab != null && LootFilter.Blocked(i.m_dropPrefab.name));
            }
        }

        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        static class Kill
        {
            // Last, so changes other patches make to the list are filtered too.
            [HarmonyPriority(Priority.Last)]
            static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                // This path doesn't use the switch; it checks NoDrop and the dead character's last
                // hit itself.
                if (__result == null || !LootFilter.NoDrop) return;
                var c = __instance != null ? __instance.m_character : null;
                // Example: a creature whose last hit came from another player keeps its whole
                // list.
                if (c == null || !DropBlocker.Me(c.m_lastHit)) return;
                __result.RemoveAll(kv => kv.Key != null && LootFilter.Blocked(kv.Key.name));
            }
        }
    }
}
