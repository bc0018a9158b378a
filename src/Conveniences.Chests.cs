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

        /// <summary>What a craft of <paramref name="recipe"/> can pay of <paramref name="name"/>: the pack, and the chests in reach when the recipe may draw on them.</summary>
        public static int CraftStock(Player p, Recipe recipe, string name)
        {
            int n = p.GetInventory().CountItems(name);
            return CraftAttributes.ChestsFor(recipe) ? n + InChests(Chests(p, false), name) : n;
        }

        /// <summary>Pays what the pack lacks of <paramref name="requirements"/> from the chests in reach (building or station reach); the game then takes the rest from the pack as usual.</summary>
        private static void PayShortfall(Player p, Piece.Requirement[] requirements, int qualityLevel, int multiplier, bool build)
        {
            List<Container> chests = null;
            foreach (Piece.Requirement r in requirements)
            {
                if (r?.m_resItem == null) continue;
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                int need = r.GetAmount(qualityLevel) * Mathf.Max(1, multiplier) - p.GetInventory().CountItems(name);
                if (need <= 0) continue;
                chests ??= Chests(p, build);
                foreach (Container c in chests)
                {
                    if (need <= 0) break;
                    if (!c.m_nview.IsOwner()) c.m_nview.ClaimOwnership();
                    need -= Take(c.GetInventory(), name, need);
                }
            }
        }

        /// <summary>A build that CountForBuild let through on chest stock pays its shortfall from those
        /// chests; the game then takes the rest from the pack as usual.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        private static class BuildFromChests
        {
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int multiplier)
            {
                if (__instance != Player.m_localPlayer || !Effects.InPlacement || requirements == null) return;
                Piece piece = __instance.GetSelectedPiece();
                if (piece == null || !CraftAttributes.ChestsFor(piece)) return;
                PayShortfall(__instance, requirements, qualityLevel, multiplier, true);
            }
        }

        /// <summary>A recipe at the station counts the chests in reach when it may draw on them. A recipe
        /// that asks for only one of its ingredients is left to the pack: the game takes that one outside
        /// ConsumeResources, where no chest pays.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
        private static class CraftCountsChests
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance, Recipe piece, bool discover, int qualityLevel, int amount, ref bool __result)
            {
                if (__result || discover || __instance != Player.m_localPlayer || piece == null
                    || piece.m_requireOnlyOneIngredient || !CraftAttributes.ChestsFor(piece)) return;
                foreach (Piece.Requirement r in piece.m_resources)
                {
                    if (r?.m_resItem == null) continue;
                    if (CraftStock(__instance, piece, r.m_resItem.m_itemData.m_shared.m_name) < r.GetAmount(qualityLevel) * Mathf.Max(1, amount)) return;
                }
                __result = true;
            }
        }

        /// <summary>A craft that CraftCountsChests let through pays its shortfall from the chests in reach.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        private static class CraftFromChests
        {
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int multiplier)
            {
                Recipe recipe = InventoryGui.instance?.m_craftRecipe;
                if (__instance != Player.m_localPlayer || !Crafting.crafting || requirements == null || recipe == null
                    || recipe.m_requireOnlyOneIngredient || !CraftAttributes.ChestsFor(recipe)) return;
                Crafting.SpendingFromChests = true;
                PayShortfall(__instance, requirements, qualityLevel, multiplier, false);
                Crafting.SpendingFromChests = false;
            }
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
