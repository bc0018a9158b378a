/*
 * Turns an uncut gem (a blank) into a cut gem of the blank's rank, or spends a blank to raise a
 * gem already in the bag or on the board. It also opens the cutting window when a blank is
 * right-clicked in the bag. WhyNot decides whether a gem is on offer from its availability flags,
 * the character level and a boss key, and Cut checks it before touching the bag. RaisableFor lists
 * what a blank could raise; Raise rechecks that entry against the bag and the board, since either
 * can change while the window is open. Every refusal returns before the blank is removed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// <summary>
    /// Cutting a blank into a gem, and raising an existing one. The two run at the cutting
    /// window; the bag's right-click is only how the window opens. A gem that is not on offer
    /// to the character is refused, and a refusal never destroys the blank.
    /// </summary>
    public static class GemCut
    {
        /// <summary>How many gems were cut and raised this session.</summary>
        public static int Cuts, Raises;

        /// <summary>
        /// Why the gem is not on offer to this character, or <c>null</c> if it is.
        /// </summary>
        public static string WhyNot(GemDef g)
        {
            // The checks run in this order, so a hidden gem reports as unavailable even when the
            // level is also too low.
            if (g.NotInDrops || g.Hidden)
                return L.Id("gem.cut.calibrating", "Not yet available");
            if (g.Level > CharacterLevel)
                return string.Format(L.Id("gem.cut.level", "From character level {0}"), g.Level);
            if (g.BossKey != null && !Defeated(g.BossKey))
                return string.Format(L.Id("gem.cut.boss", "After {0} is defeated"), GemText.BossWord(g));
            return null;
        }

        /// <summary>The character's level, or 1 when there is none.</summary>
        public static int CharacterLevel
        {
            get { return Progress.Current?.Level ?? 1; }
        }

        /// <summary>Whether the boss key is held by the world or by the local player.</summary>
        public static bool Defeated(string key)
        {
            // A null or empty key counts as defeated, so a gem without a boss never waits.
            if (string.IsNullOrEmpty(key)) return true;
            // A world key counts for everyone in the world. A unique key counts only for this
            // player.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key)) return true;
            var p = Player.m_localPlayer;
            return p != null && p.HaveUniqueKey(key);
        }

        /// <summary>
        /// Cuts <paramref name="blank"/> into <paramref name="g"/>: the blank is consumed, a gem
        /// of the blank's rank put in the bag. Returns why it was refused, or <c>null</c>.
        /// </summary>
        public static string Cut(ItemDrop.ItemData blank, GemDef g)
        {
            var p = Player.m_localPlayer;
            var inv = p?.GetInventory();
            // The blank must still be in this player's bag. A blank moved or dropped since the
            // window opened is refused.
            if (p == null || inv == null || blank == null || !inv.ContainsItem(blank))
                return Say(p, L.Id("gem.cut.no-blank", "The blank is not in the bag"));
            if (!GemItems.Opens(blank.m_dropPrefab.name, g))
                return Say(p, L.Id("gem.cut.wrong", "This blank does not cut into that"));
            var why = WhyNot(g);
            if (why != null) return Say(p, why);

            // The gem's level comes from the blank's rank through LevelOfTier, not from the rank
            // itself.
            var gi = new GemInstance { Def = g, Iid = GemInstance.NewIid(), Rank = GemItems.LevelOfTier(g, GemItems.RankOf(blank)), Rev = 3 };
            var item = GemItems.ItemOf(gi);
            if (item == null) return Say(p, "no prefab");

            // Removing the last blank of a stack frees its slot, so only a larger stack needs a
            // free slot checked beforehand.
            bool one = blank.m_stack == 1;
            if (!one && !inv.CanAddItem(item, 1)) return Say(p, L.Id("gem.refuse.bag-full", "No room in the bag"));

            // Called while the blank is still in the bag, before it is removed.
            GemStarter.OnCut(blank, gi);
            inv.RemoveItem(blank, 1);
            // If the add still fails, the gem is not lost: its raw instance text is queued for the
            // player.
            if (!inv.AddItem(item))
            {
                // The gem that did not fit in the bag is queued for the player.
                GemPlayer.Queue(p, "gem:" + GemItems.InstanceOf(item).Raw);
            }
            Cuts++;
            PassiveTree.UI.JewelSfx.Place();
            p.Message(MessageHud.MessageType.TopLeft, string.Format(L.Id("gem.cut.done", "Cut: {0}"), GemCatalog.Name(g)));
            return null;
        }

        /// <summary>
        /// Ranked gems the blank's cut opens that a blank of <paramref name="rank"/> can raise,
        /// each with the bag item of it or the board cell it is on.
        /// </summary>
        public static List<Raisable> RaisableFor(string uncut, int rank)
        {
            var r = new List<Raisable>();
            var p = Player.m_localPlayer;
            if (p == null) return r;
            foreach (var it in p.GetInventory().GetAllItems())
            {
                var g = GemItems.DefOf(it);
                if (g == null || g.Rankless || !GemItems.Opens(uncut, g)) continue;
                // RaiseTo gives the level the gem would reach with this blank, or zero or less
                // when the blank cannot raise it; in that case the gem is left out of the list.
                var to = GemItems.RaiseTo(g, GemItems.RankOf(it), rank);
                if (to > 0) r.Add(new Raisable { Def = g, Rank = GemItems.RankOf(it), Item = it });
            }
            // Gems on the board; granted ones are never raised.
            foreach (var kv in GemPlayer.State.Cells)
            {
                // Rankless gems have no level to raise.
                if (kv.Value.Def.Rankless || kv.Value.Def.IsGranted || !GemItems.Opens(uncut, kv.Value.Def)) continue;
                if (GemItems.RaiseTo(kv.Value.Def, kv.Value.Rank, rank) <= 0) continue;
                r.Add(new Raisable { Def = kv.Value.Def, Rank = kv.Value.Rank, Cell = kv.Key });
            }
            return r;
        }

        /// <summary>One gem the blank can raise, where it is — the bag, or a board cell.</summary>
        public sealed class Raisable
        {
            public GemDef Def;
            public int Rank;
            /// <summary>The bag item of it, or <c>null</c>.</summary>
            public ItemDrop.ItemData Item;
            /// <summary>The board cell of it, or <c>null</c>.</summary>
            public string Cell;
        }

        /// <summary>
        /// Raises one gem with a blank of the right rank; the blank is consumed. Returns why
        /// it was refused, or <c>null</c>.
        /// </summary>
        public static string Raise(ItemDrop.ItemData blank, Raisable r)
        {
            var p = Player.m_localPlayer;
            var inv = p?.GetInventory();
            if (p == null || inv == null || blank == null || !inv.ContainsItem(blank))
                return Say(p, L.Id("gem.cut.no-blank", "The blank is not in the bag"));
            var rank = GemItems.RankOf(blank);
            // Recomputed from the blank actually used, which may differ from the rank the list was
            // built for.
            var to = GemItems.RaiseTo(r.Def, r.Rank, rank);
            if (to <= 0) return Say(p, L.Id("gem.cut.rank-high", "The blank's rank is not higher"));

            if (r.Item != null)
            {
                // The gem is checked before the blank is removed, so a gem that has moved costs
                // nothing.
                if (!inv.ContainsItem(r.Item)) return Say(p, L.Id("gem.refuse.not-in-bag", "The gem is not in the bag"));
                inv.RemoveItem(blank, 1);
                // A bag gem's level is its item quality, and Changed makes the inventory pick up
                // the direct write.
                r.Item.m_quality = to;
                inv.Changed(false, false);
            }
            else
            {
                // The board can have changed since the window was filled: a gem no longer in
                // its cell is not raised.
                if (GemPlayer.State.At(r.Cell) == null) return "gone";
                // The blank goes only once the cell is found occupied. The "gone" refusal above is
                // returned without a message on screen.
                inv.RemoveItem(blank, 1);
                GemPlayer.RaiseOnBoard(r.Cell, to);
            }
            Raises++;
            PassiveTree.UI.JewelSfx.Place();
            return null;
        }

        /// <summary>
        /// Shows the reason in the middle of the screen when there is a player, and hands it back
        /// so that a refusal can be a single return statement.
        /// </summary>
        private static string Say(Player p, string why)
        {
            if (p != null) p.Message(MessageHud.MessageType.Center, why);
            return why;
        }

        /// <summary>
        /// The bag's gem items, where a right-click on one is handled before the bag moves it:
        /// an uncut gem opens its cutting window, a cut gem is put in its place on the board.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
        private static class RightClick
        {
            /// <summary>
            /// Returning false skips the game's own right-click handling, and returning true lets
            /// it run; High priority puts this ahead of lower-priority prefixes.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
            {
                var p = Player.m_localPlayer;
                // Only gem items in the player's own bag are taken over; other grids keep the
                // game's behaviour.
                if (p == null || item == null || grid == null || grid.GetInventory() != p.GetInventory() || !GemItems.Any(item))
                    return true;
                try
                {
                    // The Awakening Chisel is not used by a click in the bag.
                    if (GemItems.IsChisel(item))
                        return false;
                    var prefab = item.m_dropPrefab.name;
                    if (GemItems.IsUncut(item))
                    {
                        // The blank's prefab name tells the window which gems this cut can open.
                        GemCutWindow.Toggle(prefab);
                        return false;
                    }
                    if (GemItems.IsGem(item))
                    {
                        GemPlayer.QuickPlace(item);
                        return false;
                    }
                }
                catch (System.Exception e) { Guard.Report("gems: right click", e); }
                // Any other gem item, and any failure reported above, falls through to the game's
                // handling.
                return true;
            }
        }
    }
}
