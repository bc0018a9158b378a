using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree.Gems
{
    // Cutting one uncut gem into one skill gem, or raising a skill gem one rank with it.
    public static class GemCut
    {
        /// <summary>
        /// Counters only ever go up, and only after a cut or raise has fully succeeded.
        /// </summary>
        public static int Cuts;   // cuts done
        public static int Raises; // raisings done

        // Why this skill cannot be cut on this character, or null when it can.
        public static string WhyNot(GemDef g)
        {
            // Checked before the boss key, so a skill kept out of drops shows this reason even
            // when its boss is already down.
            if (g.NotInDrops) return L.Id("gem.cut.calibrating", "Not yet available");
            if (g.BossKey != null && !Defeated(g.BossKey))
                return string.Format(L.Id("gem.cut.boss", "After {0} is defeated"), GemText.BossWord(g));
            return null;
        }

        /// <summary>
        /// An empty or null key counts as defeated. Either a world-wide global key or the local
        /// player's own unique key is enough.
        /// </summary>
        public static bool Defeated(string key)
        {
            if (string.IsNullOrEmpty(key)) return true;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key)) return true;
            Player p = Player.m_localPlayer;
            return p != null && p.HaveUniqueKey(key);
        }

        // ---- raise a gem one rank ---------------------------------------------

        public sealed class Raisable
        {
            public GemDef Def;
            public int Rank;
            public ItemDrop.ItemData Item;  // the gem in the bag
            public string Cell;             // or the cell it sits in
        }

        // Raise a skill gem one rank, using up one blank of a higher rank.
        public static string Raise(ItemDrop.ItemData blank, Raisable r)
        {
            Player p = Player.m_localPlayer;
            Inventory inv = p?.GetInventory();
            // Every check runs before anything leaves the bag, so a refusal leaves the inventory
            // untouched.
            if (p == null || inv == null || blank == null || !inv.ContainsItem(blank))
                return Say(p, L.Id("gem.cut.no-blank", "The blank is not in the bag"));
            int from = GemItems.RankOf(blank);
            // The gem must sit strictly below the blank's rank and below 5. For example, a rank 3
            // blank takes a rank 2 gem to 3, while a rank 3 gem is refused.
            if (r.Rank >= from || r.Rank >= 5)
                return Say(p, L.Id("gem.cut.rank-high", "The blank's rank is not higher"));
            if (r.Item != null)
            {
                // The gem is checked before the blank is removed, so the blank is never used up on
                // a missing gem.
                if (!inv.ContainsItem(r.Item)) return Say(p, L.Id("gem.refuse.not-in-bag", "The gem is not in the bag"));
                inv.RemoveItem(blank, 1);
                r.Item.m_quality = r.Rank + 1;
                inv.Changed();
            }
            else
            {
                // A cell emptied since the list was built returns this code with no on-screen
                // message.
                if (GemPlayer.State.At(r.Cell) == null) return "gone";
                inv.RemoveItem(blank, 1);
                GemPlayer.RaiseOnBoard(r.Cell);
            }
            Raises++;
            JewelSfx.Place();
            return null;
        }

        // Every raisable gem in the bag and on the board: one the blank opens and below
        // the blank's rank.
        public static List<Raisable> RaisableFor(string uncut, int rank)
        {
            List<Raisable> list = new List<Raisable>();
            Player p = Player.m_localPlayer;
            if (p == null) return list;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                GemDef d = GemItems.DefOf(it);
                if (d == null || !GemItems.Opens(uncut, d)) continue;
                // This applies the same below-the-blank rule as Raise, but without the cap at 5,
                // which Raise enforces itself.
                if (GemItems.RankOf(it) >= rank) continue;
                list.Add(new Raisable { Def = d, Rank = GemItems.RankOf(it), Item = it });
            }
            foreach (KeyValuePair<string, GemInstance> kv in GemPlayer.State.Cells)
            {
                if (!GemItems.Opens(uncut, kv.Value.Def) || kv.Value.Rank >= rank) continue;
                list.Add(new Raisable { Def = kv.Value.Def, Rank = kv.Value.Rank, Cell = kv.Key });
            }
            return list;
        }

        /// <summary>
        /// Returns the same text it shows, so callers can hand it back as the refusal reason even
        /// when there is no player to show it to.
        /// </summary>
        static string Say(Player p, string why)
        {
            if (p != null) p.Message(MessageHud.MessageType.Center, why);
            return why;
        }

        // Cut one blank into the skill. The blank leaves the stack; the new gem goes back to
        // the bag.
        public static string Cut(ItemDrop.ItemData blank, GemDef g)
        {
            Player p = Player.m_localPlayer;
            Inventory inv = p?.GetInventory();
            if (p == null || inv == null || blank == null || !inv.ContainsItem(blank))
                return Say(p, L.Id("gem.cut.no-blank", "The blank is not in the bag"));
            // The blank's prefab name is the uncut kind that decides which skills it opens.
            if (!GemItems.Opens(blank.m_dropPrefab.name, g)) return Say(p, L.Id("gem.cut.wrong", "This blank does not cut into that"));
            string why = WhyNot(g);
            if (why != null) return Say(p, why);

            GemInstance gi = new GemInstance { Def = g, Iid = GemInstance.NewIid(), Rank = GemItems.RankOf(blank), Rev = 1 };
            ItemDrop.ItemData made = GemItems.ItemOf(gi);
            if (made == null) return Say(p, "no prefab");
            // A blank with a stack of 1 frees its own slot when removed, so room only has to be
            // checked for larger stacks.
            if (blank.m_stack != 1 && !inv.CanAddItem(made, 1)) return Say(p, L.Id("gem.refuse.bag-full", "No room in the bag"));

            inv.RemoveItem(blank, 1);
            // If adding still fails, the gem is queued by its raw instance text rather than lost.
            if (!inv.AddItem(made)) GemPlayer.Queue(p, "gem:" + GemItems.InstanceOf(made).Raw);
            Cuts++;
            JewelSfx.Place();
            p.Message(MessageHud.MessageType.TopLeft, string.Format(L.Id("gem.cut.done", "Cut: {0}"), GemCatalog.Name(g)));
            return null;
        }

        // Right-click on a gem in the player's own bag; anything else is left to the game.
        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        static class RightClick
        {
            /// <summary>
            /// The higher priority runs this prefix ahead of default-priority prefixes on the same
            /// method.
            /// </summary>
            [HarmonyPriority(600)]
            static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
            {
                Player p = Player.m_localPlayer;
                // Returning true hands the click to the game for other bags, other items or a
                // missing player.
                if (p == null || item == null || grid == null || grid.GetInventory() != p.GetInventory() || !GemItems.Any(item)) return true;
                try
                {
                    // An Awakening Chisel: the skill board opens, ready to unlock a cell.
                    if (GemItems.IsChisel(item))
                    {
                        // The click is still consumed when the board is off; only the message is
                        // shown.
                        if (!Gear.Module.On)
                        {
                            GemCut.Say(p, L.Id("gem.chisel.no-board", "The skill board is in the equipment window (Skills): switch the equipment window on in the settings"));
                            return false;
                        }
                        GemBoardPanel.ArmUnlock();
                        Gear.Module.ShowSkills();
                        return false;
                    }
                    if (GemItems.IsUncut(item))
                    {
                        // Cut or raise: the cutting window opens.
                        GemCutWindow.Toggle(item.m_dropPrefab.name);
                        return false;
                    }
                    // A skill gem in the bag: put it on the board.
                    if (GemItems.IsGem(item)) { GemPlayer.QuickPlace(item); return false; }
                }
                catch (Exception e) { Guard.Report("gems: right click", e); }
                // After an exception the game's own right-click handling runs.
                return true;
            }
        }
    }
}
