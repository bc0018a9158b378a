/*
 * Colours enchant scroll icons in inventory grids with the colour of their theme. Of reads a
 * scroll's custom data and resolves the theme colour, and a Harmony postfix on the grid's refresh
 * applies it to the slot icon that holds the item.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.RunicCraft;

namespace PassiveTree.UI
{
    public static class EnchantScrollTint
    {
        public static Color? Of(ItemDrop.ItemData it)
        {
            if (it?.m_dropPrefab == null || it.m_dropPrefab.name != "PT_EnchantScroll"
                || it.m_customData == null) return null;
            // Only scrolls whose pt.scroll value starts with "theme:" get a tint; any other value
            // leaves the icon alone.
            if (!it.m_customData.TryGetValue("pt.scroll", out var raw) || raw == null || !raw.StartsWith("theme:"))
                return null;
            var parts = raw.Split(':');
            // The theme id is the second colon-separated part, so "theme:abc" and "theme:abc:x"
            // both look up "abc".
            var theme = parts.Length > 1 ? Enchants.ThemeById(parts[1]) : null;
            return theme == null ? (Color?)null : theme.Color;
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static class Grid
        {
            /// <summary>
            /// Runs after the other UpdateGui postfixes so this tint is the colour that stays.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(InventoryGrid __instance)
            {
                var inv = __instance.m_inventory;
                if (inv == null || __instance.m_elements == null) return;
                var w = inv.GetWidth();
                foreach (var it in inv.GetAllItems())
                {
                    var c = Of(it);
                    if (c == null) continue;
                    // Elements are laid out row by row: in a grid 8 wide, position (3, 2) maps to
                    // element 19.
                    var idx = it.m_gridPos.y * w + it.m_gridPos.x;
                    if (idx < 0 || idx >= __instance.m_elements.Count) continue;
                    var el = __instance.m_elements[idx];
                    if (el?.m_icon == null) continue;
                    var tinted = c.Value;
                    // Keeps the icon's existing alpha so any fade the grid applied survives the
                    // tint.
                    tinted.a = el.m_icon.color.a;
                    el.m_icon.color = tinted;
                }
            }
        }
    }
}
