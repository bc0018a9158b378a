/*
 * Builds the tooltip lines for one runic-craft item from its drop prefab's name, so every place
 * that shows such an item can share them. It checks in turn whether the prefab is an alloy, an
 * ore, a glyph or a scroll, and returns as soon as one matches, so each item gets only one kind of
 * line. An item with no drop prefab, or one of none of these kinds, gets an empty list.
 */
using System;
using System.Collections.Generic;

namespace PassiveTree.RunicCraft
{
    /// <summary>What the tooltips say about the runic-craft things, the same for the
    /// inventory, the chest, the crafting page and the ground, so everything is in one place
    /// and the pieces cannot drift apart.</summary>
    public static class ItemLines
    {
        public static List<string> Of(ItemDrop.ItemData it)
        {
            var lines = new List<string>();
            var pf = it?.m_dropPrefab?.name;
            // A null item, a missing drop prefab or a prefab with no name all give an empty list.
            if (pf == null) return lines;
            var a = Defs.Alloy(pf);
            if (a != null)
            {
                // The theme is matched by object identity with the alloy. If no theme owns this
                // alloy, the alloy's own name is shown instead of a theme name.
                var th = Enchants.Themes.Find(t => ReferenceEquals(t.Alloy, a));
                lines.Add(string.Format(L.Id("runic.line.alloy", "Forging: {0} properties far more likely"),
                    th != null ? Enchants.ThemeName(th).ToLowerInvariant() : a.Name));
                lines.Add(string.Format(L.Id("runic.line.cost", "Action cost: +{0} potential, +{1} azurite dust"), a.Cost, a.Dust));
                return lines;
            }
            var o = Defs.ByOre(pf);
            if (o != null)
            {
                lines.Add(string.Format(L.Id("runic.line.ore", "Smelts into {0}"), L.Id("item." + o.Id + ".name", o.Name)));
                return lines;
            }
            var g = Defs.Glyph(pf);
            if (g != null)
            {
                lines.Add(Craft.Effect(g));
                // The divine dust part is shown only when the glyph costs more than zero of it.
                // Otherwise the same cost line as the alloys is used.
                lines.Add(g.Divine > 0 ? string.Format(L.Id("runic.line.cost-divine", "Action cost: +{0} potential, +{1} azurite dust, +{2} divine dust"), g.Cost, g.Dust, g.Divine) : string.Format(L.Id("runic.line.cost", "Action cost: +{0} potential, +{1} azurite dust"), g.Cost, g.Dust));
                return lines;
            }
            if (EnchantLoot.IsScroll(pf))
            {
                // The scroll item is the same for all enchantments, so the enchantment comes from
                // this copy's own data. When that key is missing, an empty id is passed along.
                var id = it.m_customData != null && it.m_customData.TryGetValue("pt.scroll", out var v) ? v : "";
                lines.Add(EnchantLoot.Name(id));
                lines.Add(EnchantLoot.Effect(id));
                var pl = Player.m_localPlayer;
                // When there is no local player, the learned or not-learned line is left off, and
                // only the name and effect are shown.
                if (pl != null)
                    lines.Add(EnchantLoot.Known(pl, id)
                        ? "<color=#a49c8c>" + L.Id("enchant.line.known", "Already learned by this character") + "</color>"
                        : "<color=#9fe8a8>" + L.Id("enchant.line.new", "Not learned yet") + "</color>");
            }
            return lines;
        }
    }
}
