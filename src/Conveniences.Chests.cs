/*
 * Crafting, building and repairing from nearby chests: the boxes in reach and what they hold.
 */
using System.Collections.Generic;
using HarmonyLib;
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
                // Paying through a present owner is not offered here, so only boxes we own or may claim count.
                if (!CountRule(c.m_nview.IsOwner(), MayClaim(c), c == InventoryGui.instance?.m_currentContainer, false)) continue;
                found.Add(c);
            }
            found.Sort((a, b) => (a.transform.position - centre).sqrMagnitude.CompareTo((b.transform.position - centre).sqrMagnitude));
        }

        /// <summary>Whether a box counts: one we own, one we may claim (unless it is our own open box of
        /// someone else's), or one whose owner is here to be paid through.</summary>
        public static bool CountRule(bool own, bool mayClaim, bool openByUs, bool ownerHere) =>
            own || ownerHere || mayClaim && !openByUs;

        /// <summary>A box may be claimed when nobody has it open and its owner is not here.</summary>
        public static bool MayClaim(Container c)
        {
            ZDO zdo = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            return zdo != null && zdo.GetInt(ZDOVars.s_inUse, 0) == 0 && !OwnerHere(c);
        }

        /// <summary>Whether the box belongs to another player who is here (his machine owns it).</summary>
        public static bool OwnerHere(Container c)
        {
            ZDO zdo = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            long owner = zdo != null ? zdo.GetOwner() : 0L;
            if (owner == 0L || c.m_nview.IsOwner()) return false;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.m_nview != null && p.m_nview.IsValid() && p.m_nview.GetZDO().GetOwner() == owner) return true;
            return false;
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
                    // A box we may claim becomes ours before anything is taken, so its record is written by us.
                    if (!c.m_nview.IsOwner()) c.m_nview.ClaimOwnership();
                    taken += Take(c.GetInventory(), name, n - taken);
                }
            return taken;
        }

        /// <summary>The owner's end of a payment from his box: takes up to <paramref name="n"/> of <paramref name="name"/> (of that quality, -1 any) and writes the box's record; returns how many were taken.</summary>
        public static int TestOwnerPayRpc(Container c, string name, int n, int quality)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsOwner()) return 0;
            Inventory inv = c.GetInventory();
            int take = Mathf.Min(n, inv.CountItems(name, quality));
            if (take > 0) inv.RemoveItem(name, take, quality);
            c.Save();
            return take;
        }

        private static int Take(Inventory inv, string name, int n)
        {
            int take = Mathf.Min(n, inv.CountItems(name));
            if (take > 0) inv.RemoveItem(name, take);
            return take;
        }
    }
}
