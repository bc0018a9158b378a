/*
 * After the hotkey bar refreshes its icons, each slot gets the item it shows, the rarity cue and
 * sockets for that item, and then the equipped mark stacked over the cue.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // Repaints the rarity cue, sockets and equipped mark on each hotkey bar slot whenever the
    // bar updates its icons.
    [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
    internal static class HotbarRaritySlots
    {
        static void Postfix(HotkeyBar __instance, Player player)
        {
            if (__instance?.m_elements == null || player == null) return;
            Inventory inv = player.GetInventory();
            if (inv == null) return;
            for (int i = 0; i < __instance.m_elements.Count; i++)
            {
                HotkeyBar.ElementData e = __instance.m_elements[i];
                if (e?.m_go == null) continue;
                // Takes the Image on the slot's "bkg" child, falling back to the slot's own Image.
                Image bg = e.m_go.transform.Find("bkg")?.GetComponent<Image>() ??
                    e.m_go.GetComponent<Image>();
                ItemDrop.ItemData item = HotbarItems.At(__instance, i, inv);
                // With no item found, a null rarity is passed so Sync hides any cue left from the
                // slot's previous item.
                RaritySlotFx.Sync(e.m_go, bg, e.m_icon != null ? e.m_icon.transform : null,
                    item != null ? InventorySlotSkin.ExplicitLevel(item) : (ItemRarity?)null);
                Loot.ItemSockets.Sync(e.m_icon != null ? e.m_icon.transform : null, item, null);
                // The equipped mark, placed above the cue's outline.
                Image eq = e.m_equiped != null ? e.m_equiped.GetComponent<Image>() : null;
                // Dress runs after Sync because it reads the cue's Frame, which is null while the
                // outline is hidden.
                if (eq != null)
                    EquippedCorners.Dress(eq, e.m_icon != null ? e.m_icon.transform : null, e.m_go);
            }
        }
    }
}
