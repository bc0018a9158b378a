/*
 * A developer command that fills the local player's bag with what the cutting window needs: blanks
 * of three kinds at a fixed rank, Awakening Chisels, a cut gem to raise, and two more gems placed
 * on the board through the same quick-place path a right-click uses. Each step adds one line to a
 * report, and Run returns that report to the console, ending with instructions. The bag is then
 * opened, on the Skills tab when the gear module is on. A Terminal postfix registers the kit as
 * gemcut and as the tail of gems.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// <summary>
    /// <b>gemcut</b>: the two halves of <see cref="GemCut">cutting</see> at once — uncut gems
    /// of every kind, Awakening Chisels, a cut gem, and two gems put on the board — and the
    /// bag opened on the Skills tab, so the cutting window can be tried without a drop.
    /// </summary>
    public static class GemCutKit
    {
        /// <summary>The rank of the blanks the kit hands out.</summary>
        const int BlankRank = 3;

        /// <summary>Runs the kit.</summary>
        public static string Run(Player p, string[] args)
        {
            // Without a player or the item database no item can be built, so nothing is given.
            if (p == null || ObjectDB.instance == null) return "no character";

            // Each step below adds one line here, so a missing prefab shows up as a line instead
            // of stopping the kit.
            var made = new List<string>();
            // Blanks of each kind.
            foreach (var prefab in new[]
            {
                "PT_GemUncutTrigger", "PT_GemUncutEffect", "PT_GemUncutSupport"
            })
                made.Add(Give(p, Blank(prefab, BlankRank, 2)));

            // The Awakening Chisel.
            made.Add(Give(p, Blank("PT_GemPatternChisel", 1, 2)));

            // A gem for a blank to raise.
            made.Add(Give(p, Cut("effect-fire", 1)));

            // Two gems put on the board, or left in the bag if the board refuses them.
            foreach (var id in new[] { "activate-hit", "effect-fire" })
            {
                var it = Cut(id, 1);
                if (it == null) { made.Add("no gem " + id); continue; }
                if (!DevKits.Put(p, it)) { made.Add(id + ": no room in the bag"); continue; }
                // The gem was put in the bag first because QuickPlace takes a bag item; if it is
                // refused, it stays there and the reason is reported.
                var refused = GemPlayer.QuickPlace(it);
                made.Add(GemCatalog.Name(GemCatalog.Find(id)) + (refused == null ? " put on the board" : " stays in the bag: " + refused));
            }

            var inv = InventoryGui.instance;
            if (inv != null)
            {
                inv.Show(null, 1);
                // The Skills tab is shown only with the gear module on; otherwise the bag is just
                // opened.
                if (PassiveTree.Gear.Module.On) PassiveTree.Gear.Module.ShowSkills();
            }

            made.Add("Right-click an uncut gem in the bag: the cutting window opens in the middle of the screen (the controller: X on it). The effect blank also raises Fire Burst 1 -> 2. Right-click the Awakening Chisel, then a locked cell, to open it." + (PassiveTree.Gear.Module.On ? "" : " The equipment window is off: the board tab is not shown, the cutting window works without it."));
            return string.Join("\n", made.ToArray());
        }

        /// <summary>A blank of the given cut: the rank it opens the gem at, and how many.</summary>
        static ItemDrop.ItemData Blank(string prefab, int rank, int count)
        {
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            var comp = go != null ? go.GetComponent<ItemDrop>() : null;
            if (comp == null) return null;
            var it = comp.m_itemData.Clone();
            it.m_dropPrefab = go;
            it.m_stack = count;
            // The blank's rank is its item quality, kept between 1 and 5: a rank of 7 gives 5, and
            // 0 gives 1.
            it.m_quality = Mathf.Clamp(rank, 1, 5);
            // The blank starts with its own empty custom data.
            it.m_customData = new Dictionary<string, string>();
            return it;
        }

        static ItemDrop.ItemData Cut(string id, int rank)
        {
            var g = GemCatalog.Find(id);
            // Unlike GemCut.Cut, the rank is set directly rather than derived from a blank through
            // LevelOfTier. An unknown id gives null, which Give reports as a missing item.
            return g != null ? GemItems.ItemOf(new GemInstance { Def = g, Iid = GemInstance.NewIid(), Rank = rank, Rev = 3 }) : null;
        }

        /// <summary>Into the bag through the dev kit's own path, on the ground if there is no room.</summary>
        static string Give(Player p, ItemDrop.ItemData it)
        {
            if (it == null) return "an item is missing";
            // Example line: the localized name, then x2 and (rank 3) for a blank. The rank part is
            // added only for uncut and cut gems.
            var text = Localization.instance.Localize(it.m_shared.m_name) + " x" + it.m_stack
                + (GemItems.IsUncut(it) || GemItems.IsGem(it) ? " (rank " + it.m_quality + ")" : "");
            return text + (DevKits.Put(p, it) ? "" : " (on the ground)");
        }

        /// <summary>
        /// Registers <b>gemcut</b>, and <b>gems</b>: every skill gem and the uncut ones, then
        /// all of gemcut.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static class Register
        {
            private static void Postfix()
            {
                DevKits.Register("gemcut", "uncut gems of every kind, Awakening Chisels, a gem to raise and two on the board; the bag opens on the Skills tab", GemCutKit.Run);
                DevKits.Register("gems", "[count] - every skill gem and the uncut ones, then all of gemcut", (p, a) =>
                {
                    // Count examples: 50 stays 50, 5000 becomes 999, and 0 or a negative number
                    // becomes 1. A missing or unreadable argument passes 0 to GiveFamily.
                    var count = a != null && a.Length > 0 && int.TryParse(a[0], out var n) ? Mathf.Clamp(n, 1, 999) : 0;
                    // The gemcut kit runs afterwards with no arguments, so gems always includes
                    // it.
                    return "gems: " + DevKits.GiveFamily(p, "gems", count) + "\n" + GemCutKit.Run(p, new string[0]);
                });
            }
        }
    }
}
