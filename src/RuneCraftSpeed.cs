/*
 * Gives rune items their own crafting duration: a Harmony prefix on InventoryGui.UpdateRecipe
 * checks whether the active recipe makes a listed item and, if so, replaces dt with
 * CraftSalvage.StepFor's result. The item id set is built once and cached.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

internal static class RuneCraftSpeed {
    // ~0.09 s effective per item.
    internal const float Seconds = 0.09f;

    private static HashSet<string> ids;

    private static HashSet<string> Ids() {
        // Runes.All is read only on the first call.
        if (ids is not null) return ids;
        var set = new HashSet<string> { "PT_BlankRunestone", "PT_RuneOfResurrection" };
        foreach (var k in Runes.All)
            if (Runecarver.IsRune(k)) set.Add(k.Id);
        return ids = set;
    }

    internal static bool Applies(Recipe r) =>
        r != null && r.m_item != null && Ids().Contains(r.m_item.gameObject.name);

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
    private static class Timer {
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(InventoryGui __instance, Player player, ref float dt) {
            // Skips when no craft is in progress, when upgrading, or for other recipes.
            if (__instance.m_craftTimer < 0f
             || __instance.m_craftUpgradeItem is not null
             || !Applies(__instance.m_craftRecipe)) return;
            // Multi-crafting 5 items passes 0.09 × 5 = 0.45 s.
            dt = CraftSalvage.StepFor(__instance, player, dt,
                __instance.m_multiCrafting ? Seconds * __instance.m_multiCraftAmount : Seconds);
        }
    }
}
