/*
 * Crafting, building and repairing from nearby chests: the boxes in reach and what they hold.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class Conveniences
    {
        private static readonly List<Container> near = new List<Container>();

        /// <summary>The chests within <paramref name="reach"/> of <paramref name="centre"/> the local player may draw from, nearest first, into <paramref name="found"/>.</summary>
        public static void Around(Vector3 centre, float reach, List<Container> found)
        {
            found.Clear();
            if (Game.instance == null || Game.instance.GetPlayerProfile() == null) return;
            long pid = Game.instance.GetPlayerProfile().GetPlayerID();
            foreach (Container c in Registry.Near(Registry.Chests, near, centre, reach))
            {
                if (c.m_nview == null || !c.m_nview.IsValid() || c.GetInventory() == null) continue;
                if (c.GetComponent<TombStone>() != null || c.GetComponentInParent<Player>() != null) continue;
                Piece piece = c.GetComponentInParent<Piece>();
                if (piece == null || !piece.IsPlacedByPlayer() || !c.CheckAccess(pid)) continue;
                if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) continue;
                // A box someone else has open is left alone; the one this player has open counts.
                if (c.IsInUse() && c != InventoryGui.instance?.m_currentContainer) continue;
                found.Add(c);
            }
            found.Sort((a, b) => (a.transform.position - centre).sqrMagnitude.CompareTo((b.transform.position - centre).sqrMagnitude));
        }

        private static List<Container> Chests(Player p, bool build)
        {
            var found = new List<Container>();
            CraftingStation st = ChestRadius.StationOf(p);
            Around(ChestRadius.Centre(st, p), ChestRadius.ReachForContext(st, build), found);
            return found;
        }

        private static int InChests(List<Container> chests, string name)
        {
            int n = 0;
            foreach (Container c in chests) n += c.GetInventory().CountItems(name);
            return n;
        }

        /// <summary>How many of <paramref name="name"/> a build of <paramref name="piece"/> can pay: the pack, and the chests in building reach when the piece may draw on them.</summary>
        public static int CountForBuild(Player p, Piece piece, string name)
        {
            int n = p.GetInventory().CountItems(name);
            return CraftAttributes.ChestsFor(piece) ? n + InChests(Chests(p, true), name) : n;
        }

        /// <summary>What a repair can pay of <paramref name="name"/>: the pack, and the chests in reach when repairing may draw on them.</summary>
        public static int RepairStock(Player p, string name)
        {
            int n = p.GetInventory().CountItems(name);
            return CraftAttributes.ChestsForRepair ? n + InChests(Chests(p, false), name) : n;
        }

        /// <summary>Takes up to <paramref name="n"/> of <paramref name="name"/> for a repair, the pack first and the chests in reach for the rest; returns how many were taken.</summary>
        public static int RepairTake(Player p, string name, int n)
        {
            int taken = Take(p.GetInventory(), name, n);
            if (taken < n && CraftAttributes.ChestsForRepair)
                foreach (Container c in Chests(p, false))
                {
                    if (taken >= n) break;
                    taken += Take(c.GetInventory(), name, n - taken);
                }
            return taken;
        }

        private static int Take(Inventory inv, string name, int n)
        {
            int take = Mathf.Min(n, inv.CountItems(name));
            if (take > 0) inv.RemoveItem(name, take);
            return take;
        }
    }
}
