/*
 * Adds a divider step to the tooltip sheet and declares layout, row-bound and item-sort types.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;
using HarmonyX = HarmonyLib.Harmony;
using Jotunn.Managers;

namespace PassiveTree.UI;

public static partial class ItemTooltip
{
    private sealed partial class Sheet
    {
        /// <summary>
        /// Does nothing until Done has run once, so no rule is drawn above the first section.
        /// </summary>
        public void CompactOpen()
        {
            if (!has) return;
            Y += F * 0.12f;
            Box(0f, Y, W, 1f, RuleC);
            Y += 1f + F * 0.15f;
        }

        public void Done() { has = true; }
    }

    public enum Layout { Vanilla, PoV, PoV2 }
    internal struct RowBox { public object Source; public float Top, Height; }

    private enum Sort { Weapon, Shield, Armor, Food, Resource, Other }
}
