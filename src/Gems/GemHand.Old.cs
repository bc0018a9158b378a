using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree.Gems
{
    // A gem lifted from the board rides the cursor as an item of a one-slot
    // inventory. Whatever leaves that inventory is settled: back to the board,
    // into the player's inventory or onto the ground.
    public static class GemHand
    {
        /// <summary>
        /// The hand is a 1x1 inventory, so at most one item sits in it; anything dropped into it
        /// besides the lifted gem is moved out by Settle.
        /// </summary>
        public static readonly Inventory Hand = new Inventory("PT_GemHand", null, 1, 1);

        /// <summary>
        /// The lifted gem's item data, compared by reference; it is null whenever nothing is
        /// lifted.
        /// </summary>
        private static ItemDrop.ItemData item;
        public static string Lifted { get; private set; }

        // The lifted gem is handed to the cursor as a drag once the inventory is open.
        public static int Lifts, Settles;
        private static bool pending;

        /// <summary>
        /// Returns null on success, otherwise a short reason; "empty" also covers a missing player
        /// or inventory screen.
        /// </summary>
        public static string Lift(string cell)
        {
            Player p = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            GemInstance gem = GemPlayer.State.At(cell);
            if (p == null || gui == null || gem == null) return "empty";
            if (Spores.InCombat(p))
                return Say(p, L.Id("gem.refuse.combat", "Gems leave the board only out of combat"));
            // Any earlier lift is cleared first, so a second lift replaces the first instead of
            // leaving two gems in the hand.
            Drop();
            item = GemItems.ItemOf(gem);
            if (item == null) return "no prefab";
            // If the hand is full the item is forgotten and nothing counts as lifted.
            if (!Hand.AddItem(item)) { item = null; return "hand"; }
            Lifted = cell;
            Lifts++;
            // The drag may not be possible this frame; pending lets Tick retry Hang each frame
            // while the inventory is visible.
            pending = true;
            Hang();
            UI.JewelSfx.Lift();
            // Invalidate follows every change to the hand or the board, so the board is redrawn
            // after lift, place and settle.
            GemPlayer.Invalidate();
            return null;
        }

        public static string PlaceAt(string cell)
        {
            string from = Lifted;
            if (from == null) return "nothing";
            // Placing on the cell it came from moves nothing and returns null.
            string r = from == cell ? null : GemPlayer.Move(from, cell);
            Drop();
            InventoryGui gui = InventoryGui.instance;
            // The cursor is cleared only while it still shows the hand's drag, so a drag of
            // another item is left alone.
            if (gui != null && gui.m_dragItem != null && gui.m_dragInventory == Hand)
                gui.SetupDragItem(null, null, 1);
            GemPlayer.Invalidate();
            return r;
        }

        private static void Drop()
        {
            // Only the lifted item is removed; any other item stays for Settle. The array copy
            // allows removal while looping.
            foreach (ItemDrop.ItemData it in Hand.GetAllItems().ToArray())
                if (it == item) Hand.RemoveItem(it);
            item = null; Lifted = null; pending = false;
        }

        public static bool IsHand(ItemDrop.ItemData it) => it != null && it == item;

        // The drag can only be given once the inventory is there, and not while
        // the right mouse button is held.
        private static void Hang()
        {
            if (!pending || item == null) return;
            // Both the Unity input and the game's own input are checked for the right button.
            if (Input.GetMouseButton(1) || ZInput.GetMouseButton(1)) return;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;
            // Cleared before the drag is given, so the drag is set up at most once per lift.
            pending = false;
            gui.SetupDragItem(item, Hand, 1);
        }

        private static void Tick()
        {
            // Nothing to do when nothing is lifted and the hand is empty, which is the usual
            // frame.
            if (Lifted == null && Hand.NrOfItems() == 0) return;
            InventoryGui gui = InventoryGui.instance;
            if (pending)
            {
                // While waiting for the drag, an open inventory only retries the hang; once it
                // closes, the wait ends and the hand is settled.
                if (InventoryGui.IsVisible()) { Hang(); return; }
                pending = false;
            }
            // As long as the cursor still carries the lifted gem from the hand, the lift stays
            // open.
            if (gui != null && InventoryGui.IsVisible() && gui.m_dragItem != null
                && gui.m_dragItem == item && gui.m_dragInventory == Hand) return;
            Settle();
        }

        // Anything else in the hand goes to the player's inventory, or to the
        // ground when it does not fit. The lifted gem is then settled with the board.
        private static void Settle()
        {
            Player p = Player.m_localPlayer;
            string from = Lifted;
            Settles++;
            // Taken before the loop: the gem no longer being in the hand means it was dropped
            // somewhere else.
            bool released = item != null && !Hand.ContainsItem(item);
            foreach (ItemDrop.ItemData it in Hand.GetAllItems().ToArray())
            {
                if (it == item) continue;
                Hand.RemoveItem(it);
                // Without a player the stray items are only removed from the hand.
                if (p == null) continue;
                InventoryGui gui = InventoryGui.instance;
                bool held = gui != null && gui.m_dragItem == it;
                // An item that was on the cursor stays there, now dragged from the player's
                // inventory with its whole stack.
                if (((Humanoid)p).GetInventory().AddItem(it)) { if (held) gui.SetupDragItem(it, ((Humanoid)p).GetInventory(), it.m_stack); continue; }
                if (held) gui.SetupDragItem(null, null, 1);
                // Items that do not fit land one unit in front of and above the player.
                ItemDrop.DropItem(it, it.m_stack, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            }
            if (from != null && p != null && !p.IsDead())
            {
                // A gem that left the hand is released from its cell; otherwise it
                // is taken off the board and, once released, dropped at the player.
                if (released) GemPlayer.Released(from);
                else if (GemPlayer.Remove(from) != null)
                {
                    // Read after Remove, so the drop is made from whatever the board still reports
                    // for that cell.
                    GemInstance g = GemPlayer.State.At(from);
                    ItemDrop.ItemData back = g != null ? GemItems.ItemOf(g) : null;
                    if (back != null && GemPlayer.Released(from))
                        ItemDrop.DropItem(back, 1, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
                }
            }
            // Done last, after both the stray items and the gem are settled, so item and Lifted
            // are still known above.
            Drop();
            InventoryGui cursor = InventoryGui.instance;
            if (cursor != null && cursor.m_dragInventory == Hand)
                cursor.SetupDragItem(null, null, 1);
            GemPlayer.Invalidate();
        }

        private static string Say(Player p, string why)
        {
            if (p != null) p.Message(MessageHud.MessageType.Center, why);
            return why;
        }

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class EveryFrame
        {
            private static void Postfix()
            {
                try { Tick(); }
                catch (System.Exception e) { Guard.Report("gems: hand", e); Drop(); }
            }
        }

        // While a container is updated or closed, the lifted gem is kept on the cursor.
        private static bool inContainer;

        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        private static class ContainerUpdate
        {
            private static void Prefix() => inContainer = true;
            private static void Finalizer() => inContainer = false;
        }

        [HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
        private static class ContainerClose
        {
            private static void Prefix() => inContainer = true;
            private static void Finalizer() => inContainer = false;
        }

        [HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
        private static class KeepOnCursor
        {
            /// <summary>
            /// Returning false skips the call: only a clear (null item) of the hand's lifted gem
            /// during a container update or close is blocked.
            /// </summary>
            private static bool Prefix(InventoryGui __instance, ItemDrop.ItemData item)
                => !inContainer || item != null || __instance.m_dragInventory != Hand || !IsHand(__instance.m_dragItem);
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class Leave
        {
            // Leaving the world empties the hand.
            private static void Prefix()
            {
                Drop();
                // Drop removes only the lifted gem; this also empties anything else left in the
                // hand.
                foreach (ItemDrop.ItemData it in Hand.GetAllItems().ToArray()) Hand.RemoveItem(it);
            }
        }
    }
}
