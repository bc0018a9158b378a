/*
 * Lets the local player hold a shield in each hand while SecondShield is on and the DualShield
 * stat is above zero. When a shield is equipped while another is held, a prefix clears the held
 * slot so the game's EquipItem can place the new shield. The postfix then moves the new shield to
 * the right hand where needed and puts the kept one back. GetCurrentBlocker falls back to a
 * right-hand shield, and Refresh or spawning removes that shield once two are no longer allowed.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Equipment
    {
        public static bool SecondShield = true;
        static ItemDrop.ItemData rightShield;

        static bool IsLocal(Humanoid h) => h != null && h == Player.m_localPlayer;

        public static void Refresh()
        {
            Grips.Refresh();
            DropSecondShield();
        }

        static void DropSecondShield()
        {
            // Nothing is removed while two shields are still allowed.
            if (TwoShields) return;
            var p = Player.m_localPlayer;
            rightShield = null;
            if (p == null || !IsShield(p.m_rightItem)) return;
            var shield = p.m_rightItem;
            // The right-hand shield is unequipped and is equipped again only if the left hand is
            // empty. Otherwise it is simply removed.
            p.UnequipItem(shield, true);
            if (p.m_leftItem == null) p.EquipItem(shield, true);
        }

        static bool IsShield(ItemDrop.ItemData it) =>
            it != null && it.m_shared != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;

        static bool TwoShields => SecondShield && (Progress.Current?.Stats?.Get(Stat.DualShield) ?? 0f) > 0f;

        internal static bool AllowsTwoShields => TwoShields;

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static class Player_OnSpawned_Shield
        {
            static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer) DropSecondShield();
            }
        }

        internal sealed class KeptShield
        {
            public ItemDrop.ItemData Item;
            public bool WasLeft;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        static class Humanoid_EquipItem_Shield
        {
            static void Prefix(Humanoid __instance, ItemDrop.ItemData item, ref KeptShield __state)
            {
                __state = null;
                if (!IsLocal(__instance) || !TwoShields || !IsShield(item)) return;
                var left = __instance.m_leftItem;
                var right = __instance.m_rightItem;
                // A shield that is already in either hand needs no slot juggling.
                if (left == item || right == item) return;
                // When the left shield is kept, the new shield lands in the left slot, and the
                // postfix moves it to the right and restores the old one.
                if (IsShield(left) && (right == null || IsShield(right)))
                {
                    __state = new KeptShield { Item = left, WasLeft = true };
                    __instance.m_leftItem = null;
                }
                else if (!IsShield(left) && IsShield(right))
                {
                    // Only the right hand holds a shield, so that shield is set aside while the
                    // game equips the new one, then put back.
                    __state = new KeptShield { Item = right, WasLeft = false };
                    __instance.m_rightItem = null;
                }
            }

            static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result, KeptShield __state)
            {
                if (__state == null) return;
                if (__state.WasLeft)
                {
                    // The move happens only if the game actually placed the new shield in the left
                    // hand. It is then tracked as rightShield.
                    if (__result && __instance.m_leftItem == item)
                    {
                        __instance.m_rightItem = item;
                        item.m_equipped = true;
                        rightShield = item;
                    }
                    __instance.m_leftItem = __state.Item;
                }
                else
                {
                    __instance.m_rightItem = __state.Item;
                }
                // The restored shield is marked as equipped again, and SetupEquipment is called on
                // the final slot layout.
                __state.Item.m_equipped = true;
                __instance.SetupEquipment();
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetCurrentBlocker))]
        static class Humanoid_GetCurrentBlocker
        {
            static void Postfix(Humanoid __instance, ref ItemDrop.ItemData __result)
            {
                // The fallback applies only when the left hand holds no shield, so a left shield
                // keeps priority as blocker.
                if (!IsLocal(__instance) || !TwoShields || IsShield(__instance.m_leftItem)) return;
                if (IsShield(__instance.m_rightItem)) __result = __instance.m_rightItem;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        static class Humanoid_UnequipItem
        {
            static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (!IsLocal(__instance) || item == null) return;
                // Tracking is dropped as soon as the right-hand shield is unequipped.
                if (item == rightShield) rightShield = null;
            }
        }
    }
}
