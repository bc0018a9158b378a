/*
 * Builds a test loadout for the gem system and reports each step as one line of text. Run gives
 * three kinds of uncut blanks, two chisels and one cut gem through Give, then makes two more cut
 * gems, puts each in the bag and tries to place it on the board. Blank and Cut build the items,
 * and Give or DevKits.Put adds them to the bag. The terminal patch registers two commands; "gems"
 * gives a family of items first and then runs Run.
 */
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using PassiveTree.Gear;

namespace PassiveTree.Gems
{
    // Test kit: gemcut puts every blank and some cut gems into the bag, places gems on the
    // board and opens the bag on the Skills tab.
    public static class GemCutKit
    {
        /// <summary>
        /// Blank clamps this to 1..5, so a value outside that range is pulled into it.
        /// </summary>
        const int BlankRank = 3; // a quality three blank

        public static string Run(Player p, string[] args)
        {
            if (p == null || ObjectDB.instance == null) return "no character";
            List<string> done = new List<string>();

            // Every blank, a chisel and a gem to raise.
            foreach (string id in new[] { "PT_GemUncutTrigger", "PT_GemUncutEffect", "PT_GemUncutSupport" })
                done.Add(Give(p, Blank(id, BlankRank, 2)));
            done.Add(Give(p, Blank("PT_GemPatternChisel", 1, 2)));
            // Rank one stays below BlankRank, and RaisableFor and Raise only accept a gem ranked
            // below the blank.
            done.Add(Give(p, Cut("effect-fire", 1)));

            // The two gems for the board: each is put on it when it fits.
            foreach (string id in new[] { "activate-hit", "effect-fire" })
            {
                ItemDrop.ItemData it = Cut(id, 1);
                if (it == null) { done.Add("no gem " + id); continue; }
                // When Put fails, the loop records it and moves on without trying to place the
                // gem.
                if (!DevKits.Put(p, it)) { done.Add(id + ": no room in the bag"); continue; }
                // QuickPlace returns null on success or a reason; a reason leaves the gem in the
                // bag and goes into the report.
                string why = GemPlayer.QuickPlace(it);
                done.Add(GemCatalog.Name(GemCatalog.Find(id)) + (why == null ? " put on the board" : " stays in the bag: " + why));
            }

            // Open the bag on the Skills tab: that is the board window now.
            InventoryGui ig = InventoryGui.instance;
            // ShowSkills is called only when the Gear module is on; otherwise only the bag is
            // shown.
            if (ig != null) { ig.Show(null, 1); if (Gear.Module.On) Gear.Module.ShowSkills(); }
            done.Add("Right-click an uncut gem in the bag: the cutting window opens in the middle of the screen (the controller: X on it). The effect blank also raises Fire Burst 1 -> 2. Right-click the Awakening Chisel, then a locked cell, to open it." + (Gear.Module.On ? "" : " The equipment window is off: the board tab is not shown, the cutting window works without it."));
            return string.Join("\n", done.ToArray());
        }

        static ItemDrop.ItemData Blank(string prefab, int rank, int count)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            if (d == null) return null;
            // A clone keeps the stack and quality set below off the prefab's own item data.
            ItemDrop.ItemData it = d.m_itemData.Clone();
            // Cut and the right-click patch read the blank's m_dropPrefab.name, so the clone needs
            // it set.
            it.m_dropPrefab = go;
            it.m_stack = count;
            it.m_quality = Mathf.Clamp(rank, 1, 5);
            // A fresh dictionary leaves the blank with no custom data.
            it.m_customData = new Dictionary<string, string>();
            return it;
        }

        static ItemDrop.ItemData Cut(string id, int rank)
        {
            GemDef d = GemCatalog.Find(id);
            // Returns null when the id is not in the catalog; Give and the board loop both report
            // that case.
            return d == null ? null : GemItems.ItemOf(new GemInstance { Def = d, Iid = GemInstance.NewIid(), Rank = rank, Rev = 1 });
        }

        static string Give(Player p, ItemDrop.ItemData it)
        {
            if (it == null) return "an item is missing";
            // A failed Put adds "(on the ground)" to the line. Example: two rank-three blanks give
            // "<name> x2 (rank 3)".
            return Localization.instance.Localize(it.m_shared.m_name) + " x" + it.m_stack
                + (GemItems.IsUncut(it) || GemItems.IsGem(it) ? " (rank " + it.m_quality + ")" : "") + (DevKits.Put(p, it) ? "" : " (on the ground)");
        }

        // Register the commands when the terminal starts.
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        static class Register
        {
            static void Postfix()
            {
                DevKits.Register("gemcut", "uncut gems of every kind, Awakening Chisels, a gem to raise and two on the board; the bag opens on the Skills tab", GemCutKit.Run);
                DevKits.Register("gems", "[count] - every skill gem and the uncut ones, then all of gemcut", delegate (Player p, string[] a)
                {
                    // Example: "gems 5000" gives 999, while "gems abc" or no argument gives 0,
                    // which is passed to GiveFamily as is.
                    int n = a != null && a.Length > 0 && int.TryParse(a[0], out int v) ? Mathf.Clamp(v, 1, 999) : 0;
                    // Run never reads its arguments, so an empty array is enough.
                    return "gems: " + DevKits.GiveFamily(p, "gems", n) + "\n" + GemCutKit.Run(p, new string[0]);
                });
            }
        }
    }
}
