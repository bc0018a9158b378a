/*
 * Lets the player lift a gem off the board, carry it on the cursor through a one-slot inventory,
 * and place it on another cell or have it settled. Lift puts the gem's item into Hand and marks
 * the lift pending. Hang starts the engine drag only once no mouse button is held, and Tick keeps
 * retrying it after every InventoryGui.Update. Once the drag is no longer the engine's, Settle
 * decides what happens to the gem and clears the hand. Patches keep the drag alive while a
 * container updates or closes, turn move-clicks on gems into quick placement, and empty the hand
 * when the scene is destroyed.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// The gem picked up, and put back down somewhere the rules allow.
    ///
    /// A gem lifted from the board rides a reserved one-slot inventory and
    /// the inventory's drag on the cursor, until it is placed on a cell or
    /// settled back when the drag ends.
    public static class GemHand
    {
        /// <summary>
        /// A 1×1 inventory that holds at most the lifted gem; GemGrants exempts it from the bag
        /// check.
        /// </summary>
        public static readonly Inventory Hand = new Inventory("PT_GemHand", null, 1, 1);
        /// <summary>
        /// The item built for the lifted gem, always compared by reference.
        /// </summary>
        private static ItemDrop.ItemData item;
        /// <summary>
        /// The cell the gem was lifted from; it is null whenever nothing is held.
        /// </summary>
        public static string Lifted { get; private set; }

        public static int Lifts, Settles;
        /// <summary>
        /// True from Lift until Hang hands the item to the engine's drag.
        /// </summary>
        private static bool pending;
        /// <summary>
        /// True only while InventoryGui.UpdateContainer or CloseContainer runs.
        /// </summary>
        private static bool inContainer;
        public static int QuickMoves;

        /// Lifted off the board. Returns the reason if it won't go, or null
        /// once it is in the hand.
        public static string Lift(string cell)
        {
            var p = Player.m_localPlayer;
            var ui = InventoryGui.instance;
            var g = GemPlayer.State.At(cell);
            if (p == null || ui == null || g == null) return "empty";
            // Lifting is refused in combat unless GemPlayer.CombatLockOff is set.
            if (Spores.InCombat(p) && !GemPlayer.CombatLockOff)
            {
                return Say(p, L.Id("gem.refuse.combat", "Gems leave the board only out of combat"));
            }
            if (GemStarter.Pinned(g))
            {
                return Say(p, GemStarter.PinnedWhy);
            }
            // Any earlier hold is cleared without being settled before the new item is made.
            Drop();
            item = GemItems.ItemOf(g);
            if (item == null) return "no prefab";
            // If the hand refuses the item, the reference is dropped and "hand" is returned.
            if (!Hand.AddItem(item)) { item = null; return "hand"; }
            Lifted = cell;
            Lifts++;
            pending = true;
            // Hang may start the drag at once; otherwise Tick retries it each frame.
            Hang();
            PassiveTree.UI.JewelSfx.Lift();
            GemPlayer.Invalidate();
            return null;
        }

        /// Placed on a cell of the open board while one is held.
        public static string PlaceAt(string cell)
        {
            string from = Lifted;
            if (from == null) return "nothing";
            // Placing on the cell it came from is a success with no move; otherwise Move's reason
            // is returned.
            string why = from == cell ? null : GemPlayer.Move(from, cell);
            Drop();
            var ui = InventoryGui.instance;
            // The cursor is cleared only if its drag comes from the hand.
            if (ui != null && ui.m_dragItem != null && ReferenceEquals(ui.m_dragInventory, Hand))
                ui.SetupDragItem(null, null, 1);
            GemPlayer.Invalidate();
            return why;
        }

        private static void Drop()
        {
            // Only the lifted item is removed, and anything else in Hand is left for Settle or
            // Leave.
            foreach (var it in Hand.GetAllItems().ToArray())
                if (ReferenceEquals(it, item)) Hand.RemoveItem(it);
            item = null; Lifted = null; pending = false;
        }

        public static bool IsHand(ItemDrop.ItemData it) => it != null && ReferenceEquals(it, item);

        /// Starts the drag of the lifted gem once no mouse button is held.
        private static void Hang()
        {
            if (!pending || item == null) return;
            // While the left or right button is down, the drag is not started and pending stays
            // set.
            if (Input.GetMouseButton(0) || Input.GetMouseButton(1) || ZInput.GetMouseButton(1)) return;
            var ui = InventoryGui.instance;
            if (ui == null) return;
            pending = false;
            ui.SetupDragItem(item, Hand, 1);
        }

        /// Each UI frame: a pending lift waits for its drag, a drag the
        /// engine carries is left alone, and anything else settles the hand.
        private static void Tick()
        {
            // Nothing is held and the hand is empty, so there is nothing to do.
            if (Lifted == null && Hand.NrOfItems() == 0) return;
            var ui = InventoryGui.instance;
            if (pending)
            {
                // A pending lift with the inventory hidden is cancelled and falls through to
                // Settle.
                if (InventoryGui.IsVisible()) { Hang(); return; }
                pending = false;
            }
            // The engine carries it.
            if (ui != null && InventoryGui.IsVisible()
                && ui.m_dragItem != null && ReferenceEquals(ui.m_dragItem, item)
                && ReferenceEquals(ui.m_dragInventory, Hand)) return;
            Settle();
        }

        private static void Settle()
        {
            var p = Player.m_localPlayer;
            string from = Lifted;
            Settles++;
            // Held is true when the lifted item is no longer in the hand inventory.
            bool held = item != null && !Hand.ContainsItem(item);
            // Anything else that ended up in the hand goes to the player's
            // inventory, or to the ground when there is no room.
            foreach (var it in Hand.GetAllItems().ToArray())
            {
                if (ReferenceEquals(it, item)) continue;
                Hand.RemoveItem(it);
                if (p == null) continue;
                var ui = InventoryGui.instance;
                bool drag = ui != null && ReferenceEquals(ui.m_dragItem, it);
                if (p.GetInventory().AddItem(it))
                {
                    if (drag) ui.SetupDragItem(it, p.GetInventory(), it.m_stack);
                }
                else
                {
                    if (drag) ui.SetupDragItem(null, null, 1);
                    ItemDrop.DropItem(it, it.m_stack, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
                }
            }
            // Reads the gem instance still recorded at the origin cell.
            var def = from != null ? GemPlayer.State.At(from) : null;
            if (def != null && def.Def.IsGranted)
            {
                // The passive's gem has nowhere else to go: it is removed.
                if (p != null && !p.IsDead())
                {
                    GemPlayer.Remove(from);
                }
            }
            else if (from != null && p != null && !p.IsDead())
            {
                // The origin cell is released when the item left the hand; otherwise the gem is
                // removed.
                if (held)
                {
                    // Put back where it was taken from.
                    GemPlayer.Released(from);
                }
                else if (GemPlayer.Remove(from) != null)
                {
                    // After the removal, whatever the origin cell holds is turned into an item and
                    // dropped one unit ahead of the player and one up, but only when Released
                    // returns true.
                    var g = GemPlayer.State.At(from);
                    var dropped = g != null ? GemItems.ItemOf(g) : null;
                    if (dropped != null && GemPlayer.Released(from))
                        ItemDrop.DropItem(dropped, 1, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
                }
            }
            // The hand and cursor are cleared only after the gem's fate is decided, because Settle
            // reads Lifted and item first.
            Drop();
            var ui2 = InventoryGui.instance;
            if (ui2 != null && ReferenceEquals(ui2.m_dragInventory, Hand))
                ui2.SetupDragItem(null, null, 1);
            GemPlayer.Invalidate();
        }

        /// Said to the player as well as returned.
        private static string Say(Player p, string why)
        {
            if (p != null) p.Message(MessageHud.MessageType.Center, why);
            return why;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
        private static class EveryFrame
        {
            /// <summary>
            /// Runs after every InventoryGui.Update; a fault is reported and the hold dropped so it
            /// does not repeat each frame.
            /// </summary>
            private static void Postfix()
            {
                // Runs every frame: a fault is reported and the hand dropped.
                try { GemHand.Tick(); }
                catch (System.Exception e) { Guard.Report("gems: hand", e); GemHand.Drop(); }
            }
        }

        /// While a container updates, the held gem is kept on the cursor.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
        private static class ContainerUpdate
        {
            /// <summary>
            /// The finalizer runs even when the method throws, so the flag cannot stay set.
            /// </summary>
            private static void Prefix() => inContainer = true;
            private static void Finalizer() => inContainer = false;
        }

        /// The same while a container closes.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CloseContainer))]
        private static class ContainerClose
        {
            private static void Prefix() => inContainer = true;
            private static void Finalizer() => inContainer = false;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
        private static class CtrlToBoard
        {
            /// Move-click placement of a gem from the player's inventory onto
            /// the shown board.
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
            {
                try
                {
                    Player p = Player.m_localPlayer;
                    var b = GemBoardPanel.Current;
                    // Only a Move-modified click on an item while the board panel is shown is
                    // intercepted; anything else goes to the original handler.
                    if (mod != InventoryGrid.Modifier.Move || item == null || p == null || b == null || !b.Shown)
                        return true;
                    // It is also left alone while something is dragged, a container is open, or
                    // the click is not on the player's own inventory grid.
                    if (__instance.m_dragItem != null || __instance.m_currentContainer != null
                        || grid == null || grid.GetInventory() != p.GetInventory()) return true;
                    if (!GemItems.IsGem(item)) return true;
                    // A null from QuickPlace means success and is counted. Either way the original
                    // click handling is skipped.
                    if (GemPlayer.QuickPlace(item) == null) GemHand.QuickMoves++;
                    return false;
                }
                catch (System.Exception e) { Guard.Report("gems: ctrl-click", e); return true; }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupDragItem))]
        private static class KeepOnCursor
        {
            private static bool Prefix(InventoryGui __instance, ItemDrop.ItemData item)
            {
                // Blocks only a clear call (null item) aimed at the hand's own drag while a
                // container updates or closes, so the gem stays on the cursor.
                return !(GemHand.inContainer && item == null && ReferenceEquals(__instance.m_dragInventory, GemHand.Hand) && GemHand.IsHand(__instance.m_dragItem));
            }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
        private static class Leave
        {
            private static void Prefix()
            {
                // Drop removes only the lifted item, so everything else in the hand is emptied
                // afterwards.
                GemHand.Drop();
                foreach (var it in GemHand.Hand.GetAllItems().ToArray())
                    GemHand.Hand.RemoveItem(it);
            }
        }
    }
}
