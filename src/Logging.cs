using System;
using HarmonyLib;
using UnityEngine;
using static PassiveTree.Progress;

namespace PassiveTree
{
    /// <summary>
    /// Patches that apply the local character's stats to tree-fall damage and to ore weight.
    /// </summary>
    public static class Logging
    {
        [HarmonyPatch(typeof(ImpactEffect), "OnCollisionEnter")]
        private static class ImpactEffect_OnCollisionEnter
        {
            // The hit's damage is scaled in place and then put back in Postfix.
            private static void Prefix(ImpactEffect __instance, out HitData.DamageTypes __state)
            {
                // The original damage is captured even when nothing changes, so Postfix always has
                // a value to put back.
                __state = __instance == null ? default : __instance.m_damages;
                var s = S;
                if (__instance == null || s == null) return;
                if (__instance.GetComponent<TreeLog>() == null) return; // a tree log, not an oil barrel
                float pct = s.Get(Stat.TreeFallDamagePct), flat = s.Flat(Stat.TreeFallDamagePct);
                // Nonpositive values add nothing, so the shared damage stays untouched.
                if (pct <= 0 && flat <= 0) return;
                var d = __instance.m_damages;
                if (flat > 0) Effects.AddToMain(ref d, flat, flat);
                // The flat part is added first and then scaled. For example, base 100 with flat 20
                // and pct 0.5 gives (100+20)*1.5 = 180.
                d.Modify(1 + Mathf.Max(0, pct));
                __instance.m_damages = d;
            }

            private static void Postfix(ImpactEffect __instance, HitData.DamageTypes __state)
            {
                // Putting the damage back keeps the boost from building up over repeated
                // collisions on the same object.
                if (__instance != null) __instance.m_damages = __state;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight), new Type[] { typeof(int) })]
        private static class ItemData_GetWeight
        {
            // Lightens mined ore through OreWeightPct.
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                var s = S;
                if (s == null || __result <= 0 || !IsOre(__instance)) return;
                // Floored at 5% of the weight.
                float w = s.Get(Stat.OreWeightPct);
                // Only a negative OreWeightPct lightens ore. Zero or a positive value leaves the
                // weight as it is.
                if (w >= 0) return;
                // For example, w = -0.3 gives 70% of the weight, while w = -1.2 would give -20%,
                // so it is floored at 5%.
                __result = __result * Mathf.Max(0.05f, 1 + w);
            }
        }

        /// <summary>The local player's stat set, or null.</summary>
        private static StatSet S => Player.m_localPlayer == null ? null : Peek(Player.m_localPlayer)?.Stats;

        /// <summary>
        /// Whether an item is counted as a mined ore for OreWeightPct, recognised by the item's name.
        /// </summary>
        public static bool IsOre(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && MineItems.IsMined(MineItems.NameOf(item));
        }
    }
}
