/*
 * Bridges to a drawer mod that is found by reflection at runtime. Ready resolves the mod's static
 * AllDrawers method once. Near narrows the drawers to those in reach that the player may access.
 * Count and Take then read stock and remove items by shared item name, using each drawer's ZDO and
 * its ForceRemove RPC. A patch on the drawer's UseItem clears item custom data that holds only
 * bookkeeping keys.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
    public static class KgDrawersCompat {
        /// <summary>
        /// Set on the first call, so a missing API or a failed lookup is never retried.
        /// </summary>
        private static bool tried;
        private static MethodInfo all;

        /// <summary>
        /// The method is kept only when the API type comes from the expected assembly and returns
        /// exactly List&lt;ZNetView&gt;. Anything else leaves all null, and every public method
        /// then does nothing.
        /// </summary>
        private static bool Ready() {
            if (!tried) {
                tried = true;
                try {
                    var api = AccessTools.TypeByName("API.ClientSideV2");
                    if (api != null && api.Assembly.GetName().Name == "kg_ItemDrawers") {
                        all = AccessTools.Method(api, "AllDrawers");
                    }
                    if (all != null && all.ReturnType != typeof(List<ZNetView>)) {
                        all = null;
                    }
                } catch (Exception e) {
                    LogOnce.Say("[KgDrawers]", "API ящиков: " + e.Message, warning: true);
                    all = null;
                }
            }
            return all != null;
        }

        /// <summary>
        /// Clears and refills the caller's list, returning it empty when the API is missing or
        /// fails. With reach 5, reach2 is 25, so a drawer 4 away (16) is kept if private-area
        /// access allows it.
        /// </summary>
        public static List<ZNetView> Near(Vector3 centre, float reach, List<ZNetView> into) {
            into.Clear();
            if (!Ready()) {
                return into;
            }
            List<ZNetView> crates;
            try {
                crates = all.Invoke(null, null) as List<ZNetView>;
            } catch (Exception e) {
                LogOnce.Say("[KgDrawers]", "список ящиков: " + e.Message, warning: true);
                return into;
            }
            if (crates == null) {
                return into;
            }
            float reach2 = reach * reach;
            foreach (var nv in crates) {
                if (nv == null || !nv.IsValid()) {
                    continue;
                }
                var at = nv.transform.position;
                if ((at - centre).sqrMagnitude <= reach2 && PrivateArea.CheckAccess(at, 0f, false, false)) {
                    into.Add(nv);
                }
            }
            return into;
        }

        /// <summary>Prefab, quality and count of a drawer, straight from its ZDO.</summary>
        private static string NameOf(ZDO z, out int quality, out int amount) {
            // A drawer without a Quality entry counts as quality 1. Empty drawers, blank prefabs
            // and unknown prefabs yield null, so Count and Take skip them.
            quality = z.GetInt("Quality", 1);
            amount = z.GetInt("Amount", 0);
            string prefab = z.GetString("Prefab", "");
            if (amount <= 0 || string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) {
                return null;
            }
            var item = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            return item?.m_itemData?.m_shared?.m_name;
        }

        /// <summary>How much of this material the drawers hold, of one quality or of any.</summary>
        public static int Count(List<ZNetView> drawers, string name, int quality = -1) {
            // A quality of zero or less matches any quality, so drawers holding 5 at quality 1 and
            // 3 at quality 2 count 8.
            if (drawers == null || drawers.Count == 0 || string.IsNullOrEmpty(name)) {
                return 0;
            }
            int total = 0;
            foreach (var nv in drawers) {
                if (nv == null || !nv.IsValid()) {
                    continue;
                }
                int stored;
                if (NameOf(nv.GetZDO(), out int q, out stored) == name && (quality <= 0 || q == quality)) {
                    total += stored;
                }
            }
            return total;
        }

        /// <remarks>
        /// Removes through the drawer's own RPC and counts what its ZDO lost.
        /// </remarks>
        public static int Take(List<ZNetView> drawers, string name, int amount, int quality = -1) {
            // Returns how many items were actually removed, which can be less than asked. Drawers
            // are drained in list order until the request is met.
            if (drawers == null || amount <= 0) {
                return 0;
            }
            int left = amount;
            foreach (var nv in drawers) {
                if (left <= 0) {
                    break;
                }
                if (nv == null || !nv.IsValid()) {
                    continue;
                }
                int q, hold;
                if (NameOf(nv.GetZDO(), out q, out hold) != name || (quality > 0 && q != quality)) {
                    continue;
                }
                // A drawer that still isn't locally owned after claiming is skipped.
                if (!nv.IsOwner()) {
                    nv.ClaimOwnership();
                }
                if (!nv.IsOwner()) {
                    continue;
                }
                int wanted = Mathf.Min(left, hold);
                try {
                    nv.InvokeRPC("ForceRemove", wanted);
                } catch (Exception e) {
                    LogOnce.Say("[KgDrawers]", "снятие из ящика: " + e.Message, warning: true);
                    continue;
                }
                // Only what actually left: the ZDO may clamp to what was there.
                left -= hold - nv.GetZDO().GetInt("Amount", 0);
            }
            return amount - left;
        }

        /// <summary>
        /// Before a drawer stores an item, custom data holding nothing but the drawers'
        /// own bookkeeping keys is cleared.
        /// </summary>
        [HarmonyPatch]
        private static class Store {
            /// <summary>
            /// Resolves UseItem(Humanoid, ItemData) on the drawer component. When it is absent,
            /// Prepare returns false and Harmony skips the patch.
            /// </summary>
            private static MethodBase Door() {
                var drawer = AccessTools.TypeByName("kg_ItemDrawers.DrawerComponent");
                return drawer == null ? null : AccessTools.Method(drawer, "UseItem",
                    new[] { typeof(Humanoid), typeof(ItemDrop.ItemData) });
            }

            private static bool Prepare() => Door() != null;

            private static MethodBase TargetMethod() => Door();

            [HarmonyPriority(HarmonyLib.Priority.First)]
            private static void Prefix(ItemDrop.ItemData __1) {
                // __1 is UseItem's second argument, the item being stored.
                var data = __1?.m_customData;
                if (data == null || data.Count == 0) {
                    return;
                }
                // A single key that is not bookkeeping leaves the data untouched. Only data made
                // entirely of bookkeeping keys is cleared.
                foreach (var key in data.Keys) {
                    if (!ItemDrawersCompat.Bookkeeping(key)) {
                        return;
                    }
                }
                data.Clear();
            }
        }
    }
}
