/*
 * Resets the backstab multiplier to 1 in three places. It does so on the shared item data of each
 * item prefab after ObjectDB is built or copied, on an item just before its tooltip is built, and
 * on any incoming hit whose multiplier is above 1 and whose attacker is a Player.
 */
using HarmonyLib;

namespace PassiveTree
{
    /// Убирает ВАНИЛЬНЫЙ скрытный (backstab) удар из урона игроков.
    internal static class NoSneakBonus
    {
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class Item_Tooltip
        {
            // Priority.First puts this ahead of lower-priority prefixes, so they and the tooltip
            // code see the stripped value.
            [HarmonyPriority(Priority.First)]
            static void Prefix(ItemDrop.ItemData item)
            {
                Strip(item);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        private static class DB_Awake
        {
            static void Postfix(ObjectDB __instance) { Strip(__instance); }
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static class DB_Copy
        {
            static void Postfix(ObjectDB __instance) { Strip(__instance); }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Character_RPC_Damage
        {
            [HarmonyPriority(Priority.First)]
            static void Prefix(HitData hit)
            {
                // Hits from characters other than players keep their multiplier untouched.
                if (hit != null && hit.m_backstabBonus > 1f && hit.GetAttacker() is Player)
                {
                    hit.m_backstabBonus = 1f;
                }
            }
        }

        private static void Strip(ObjectDB db)
        {
            if (db?.m_items == null)
            {
                return;
            }

            int changed = 0;
            foreach (var go in db.m_items)
            {
                var shared = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                // The test is written as !(<= 1f), so a NaN bonus is reset as well; the ItemData
                // overload below uses > 1f and leaves NaN as it is.
                if (shared != null && !(shared.m_backstabBonus <= 1f))
                {
                    shared.m_backstabBonus = 1f;
                    changed++;
                }
            }

            // Logs the count on every call that finds an item list, including when it is 0.
            Plugin.Log?.LogInfo($"[NoSneakBonus] ванильный скрытный удар снят у образцов предметов: {changed}");
        }

        internal static void Strip(ItemDrop.ItemData item)
        {
            var shared = item?.m_shared;
            if (shared != null && shared.m_backstabBonus > 1f)
            {
                shared.m_backstabBonus = 1f;
            }
        }
    }
}
