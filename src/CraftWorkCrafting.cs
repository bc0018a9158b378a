/*
 * Credits bench crafting only when the local player has paid for it. The DoCrafting Prefix
 * captures the recipe, amount and upgrade flag. ConsumeResources sets craftPaid, or for a free
 * craft the arrival of the item in the local inventory does. The Postfix then calls
 * CraftWorkHooks.Crafted and clears the recipe, so payments or item additions outside a craft mark
 * nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree;

static class CraftWorkCrafting
{
    static Player Me => Player.m_localPlayer;

    // --- Smith: bench work only after a paid local crafting operation.
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    static class InventoryGui_DoCrafting
    {
        static void Prefix(InventoryGui __instance)
        {
            craftRecipe = __instance.m_craftRecipe;
            craftPaid = false;
            CraftWorkHooks.BeforeCraft(__instance.m_craftUpgradeItem);
            // Multi-crafting uses the chosen amount, at least 1; a single craft counts as 1.
            craftAmount = __instance.m_multiCrafting ? Mathf.Max(1, __instance.m_multiCraftAmount) : 1;
            craftUpgrade = __instance.m_craftUpgradeItem != null;
        }
        static void Postfix()
        {
            var recipe = craftRecipe;
            // Cleared before the check, so the recipe never outlives this craft even when it was
            // unpaid.
            craftRecipe = null;
            if (recipe != null && craftPaid) CraftWorkHooks.Crafted(recipe, craftAmount, craftUpgrade);
        }
    }

    static Recipe craftRecipe;
    static int craftAmount;
    static bool craftPaid;
    static bool craftUpgrade;

    [HarmonyPatch(typeof(Player), "ConsumeResources")]
    static class Player_ConsumeResources_Craft
    {
        static void Postfix(Player __instance) { if (craftRecipe != null && __instance == Me) craftPaid = true; }
    }

    // Crafting without cost (no-cost cheat, the no-craft-cost world key, or a one-ingredient recipe) consumes no
    // resources, so it counts once the crafted item lands in the local inventory.
    [HarmonyPatch]
    static class Inventory_AddItem_Craft
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Picks the AddItem overloads declared on Inventory that return ItemData and take at
            // least eight parameters starting with a string, the form that creates an item by
            // name.
            foreach (var method in typeof(Inventory).GetMethods())
                if (method.Name == "AddItem" && method.DeclaringType == typeof(Inventory) && method.ReturnType == typeof(ItemDrop.ItemData) && method.GetParameters() is { Length: >= 8 } parameters && parameters[0].ParameterType == typeof(string))
                    yield return method;
        }
        static void Postfix(Inventory __instance, ItemDrop.ItemData __result)
        {
            // A free craft counts only when the item reached the local player's inventory and one
            // of the cost-free conditions holds.
            if (craftRecipe != null && __result != null && Me != null && __instance == Me.GetInventory()
                && (Me.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(global::GlobalKeys.NoCraftCost) || craftRecipe.m_requireOnlyOneIngredient)) craftPaid = true;
        }
    }
}
