/*
 * Finds storage drawers from an optional drawers mod by reflection, so the tree can count and
 * remove items held in them. Ready looks up the mod's drawer-list method once, keeping it only if
 * it comes from the expected assembly and returns a list of ZNetView; later calls all go through
 * that cached method. Near filters that list by distance and ward access into a list the caller
 * supplies. Count and Take then read that list, matching items by shared name, and by quality when
 * one is given, from each drawer's ZDO. A Harmony patch on the drawer's UseItem strips custom data
 * that is only bookkeeping from an item before it is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Reads and draws from the drawers of the kg_ItemDrawers mod when it is loaded: the mod
    // measures storage the way it measures inventory (Count) and may pull from it (Take).
    public static class KgDrawersCompat
    {
        /// <summary>
        /// The lookup runs at most once, even when it fails; all stays null when the drawers mod is
        /// absent.
        /// </summary>
        static bool tried;
        static MethodInfo all;

        static bool Ready()
        {
            if (!tried)
            {
                tried = true;
                try
                {
                    Type api = AccessTools.TypeByName("API.ClientSideV2");
                    // Checking the assembly name keeps an unrelated type with the same full name
                    // from being used.
                    if (api != null && api.Assembly.GetName().Name == "kg_ItemDrawers")
                        all = AccessTools.Method(api, "AllDrawers");
                    // Any other return type discards the method, so the cast in Near gets the list
                    // type it expects.
                    if (all != null && all.ReturnType != typeof(List<ZNetView>)) all = null;
                }
                catch (Exception e) { LogOnce.Say("[KgDrawers]", "drawers API: " + e.Message, warning: true); all = null; }
            }
            return all != null;
        }

        // The drawers within reach that the player's ward access allows.
        public static List<ZNetView> Near(Vector3 centre, float reach, List<ZNetView> into)
        {
            // Cleared first, so callers can reuse one list and get it empty whenever the API is
            // missing or fails.
            into.Clear();
            if (!Ready()) return into;
            List<ZNetView> drawers;
            try { drawers = all.Invoke(null, null) as List<ZNetView>; }
            catch (Exception e) { LogOnce.Say("[KgDrawers]", "drawer list: " + e.Message, warning: true); return into; }
            if (drawers == null) return into;
            // Compares squared distances, so a reach of 10 is tested against 100 with no square
            // root per drawer.
            float r2 = reach * reach;
            foreach (ZNetView d in drawers)
            {
                if (d == null || !d.IsValid()) continue;
                var at = d.transform.position;
                if ((at - centre).sqrMagnitude > r2) continue;
                // Drawers the player has no ward access to are left out.
                if (!PrivateArea.CheckAccess(at, 0f, false, false)) continue;
                into.Add(d);
            }
            return into;
        }

        /// <summary>
        /// Turns a drawer's stored prefab into the item's shared name, the key that Count and Take
        /// compare against. An empty drawer, a missing prefab or no ObjectDB gives null, which
        /// never matches a non-empty name; quality defaults to 1 and amount to 0 when unset.
        /// </summary>
        static string NameOf(ZDO z, out int quality, out int amount)
        {
            quality = z.GetInt("Quality", 1);
            amount = z.GetInt("Amount", 0);
            string prefab = z.GetString("Prefab", "");
            if (amount <= 0 || string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return null;
            ItemDrop item = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            return item?.m_itemData?.m_shared?.m_name;
        }

        public static int Count(List<ZNetView> drawers, string name, int quality = -1)
        {
            if (drawers == null || drawers.Count == 0 || string.IsNullOrEmpty(name)) return 0;
            int stored = 0;
            foreach (ZNetView d in drawers)
            {
                if (d == null || !d.IsValid()) continue;
                int q, n;
                if (NameOf(d.GetZDO(), out q, out n) != name) continue;
                // A quality of 0 or below accepts any quality; with a quality of 2, only drawers
                // holding quality-2 items count.
                if (quality > 0 && q != quality) continue;
                stored += n;
            }
            return stored;
        }

        public static int Take(List<ZNetView> drawers, string name, int amount, int quality = -1)
        {
            if (drawers == null || amount <= 0) return 0;
            int left = amount;
            foreach (ZNetView d in drawers)
            {
                if (left <= 0) break;
                if (d == null || !d.IsValid()) continue;
                int q, n;
                if (NameOf(d.GetZDO(), out q, out n) != name) continue;
                if (quality > 0 && q != quality) continue;
                // Claims ownership before removing anything; a drawer still not owned afterwards
                // is skipped, not changed.
                if (!d.IsOwner()) d.ClaimOwnership();
                if (!d.IsOwner()) continue;
                // Never asks for more than the drawer holds or than is still wanted.
                int ask = Mathf.Min(left, n);
                try { d.InvokeRPC("ForceRemove", ask); }
                catch (Exception e) { LogOnce.Say("[KgDrawers]", "take from drawer: " + e.Message, warning: true); continue; }
                // The amount taken is measured from the drawer's Amount after the call rather than
                // from ask: with 12 held and 5 asked, an Amount of 7 counts 5.
                left -= n - d.GetZDO().GetInt("Amount", 0);
            }
            // The total actually removed, from 0 up to the amount requested.
            return amount - left;
        }

        // Before an item is stored in a drawer, custom data that is only bookkeeping is cleared
        // from it, so it stacks with the drawer's contents.
        [HarmonyPatch]
        static class Store
        {
            /// <summary>
            /// Resolves the drawer component's UseItem(Humanoid, ItemData) by name, giving null
            /// when the type isn't loaded.
            /// </summary>
            static MethodBase Door()
            {
                Type c = AccessTools.TypeByName("kg_ItemDrawers.DrawerComponent");
                return c == null ? null : AccessTools.Method(c, nameof(Humanoid.UseItem),
                    new[] { typeof(Humanoid), typeof(ItemDrop.ItemData) });
            }

            /// <summary>
            /// Harmony skips the whole patch when Prepare returns false, so it applies only while
            /// the drawers mod is present.
            /// </summary>
            static bool Prepare() => Door() != null;

            static MethodBase TargetMethod() => Door();

            [HarmonyPriority(Priority.First)]
            static void Prefix(ItemDrop.ItemData __1)
            {
                var tags = __1 == null ? null : __1.m_customData;
                // Clears only when every key is bookkeeping; an item carrying any other custom
                // data keeps all of it, bookkeeping keys included.
                if (tags == null || tags.Count == 0 || !tags.Keys.All(ItemDrawersCompat.Bookkeeping)) return;
                tags.Clear();
            }
        }
    }
}
