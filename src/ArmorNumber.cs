using HarmonyLib;

namespace PassiveTree;

// The armour value on the character panel, written plainly with at most one
// decimal.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateCharacterStats))]
public static class ArmorNumber
{
    private static void Postfix(InventoryGui __instance, Player player)
    {
        if (__instance == null || __instance.m_armor == null || player == null) return;

        float armor = player.GetBodyArmor();
        // "0.#" drops a trailing zero: 12.0 shows as 12 and 12.46 as 12.5.
        __instance.m_armor.text = armor.ToString("0.#");
    }
}
