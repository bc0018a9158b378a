/*
 * Keeps items in their equipment cells across death. Before the tombstone is built, each item in a
 * cell is tagged with its cell name, and its identity and print are recorded. When Bound Gear or a
 * world key allows it, chosen items are pulled out of the inventory list during grave creation and
 * during RemoveUnequipped while dying, then put back in finalizers. Taking everything from a
 * tombstone, or respawning, moves tagged items back to their cells, re-equips worn pieces and
 * drops queued equips for them. At respawn, the recorded identity and print are also used, and
 * then the records are cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using PassiveTree;
using UnityEngine;

namespace PassiveTree.Gear;

// What the equipment cells hold when the game takes the body.
//
//   * Every item in a cell is tagged with its cell before the grave is made, so it finds that cell again when it
//     comes back: picked up from the grave, or still carried at respawn.
//   * With Bound Gear (or the world's keep rule) the utility, ring, worn and tool cells stay with the player instead
//     of going to the grave.
//   * When the game deletes what is not equipped, the cells' items are spared as well.
static internal class Death
{
  /// <summary>
  /// Counts from the latest run: Tomb's prefix resets LastKept and LastSpared, and Rewear sets
  /// LastReworn.
  /// </summary>
  internal static int LastKept;
  internal static int LastSpared;
  internal static int LastReworn;
  /// <summary>
  /// True only between a Tomb prefix that passed its checks and Tomb's finalizer, so Spare acts
  /// only on RemoveUnequipped calls made while the grave is being built.
  /// </summary>
  static bool dying;
  /// <summary>
  /// Custom-data key whose value is a Slot name; Print skips it so an item's print matches whether
  /// or not the tag survived.
  /// </summary>
  internal const string CellTag = "selnotix.equipment.v1.cell";
  /// <summary>
  /// Set only while RPC_TakeAllResponse runs on a container that has a TombStone, so BackFromGrave
  /// can tell a grave pickup from other MoveAll calls.
  /// </summary>
  static bool fromGrave;

  static readonly Slot[] utility = { Slot.Utility, Slot.UtilityWisp, Slot.UtilityWishbone, Slot.Tome, Slot.Earring };
  static readonly Slot[] wornCells = { Slot.Helmet, Slot.Chest, Slot.Legs, Slot.Cape, Slot.Trinket, Slot.Belt };
  static readonly List<ItemDrop.ItemData> kept = new List<ItemDrop.ItemData>();
  static readonly List<ItemDrop.ItemData> spared = new List<ItemDrop.ItemData>();
  /// <summary>
  /// Lookup by object reference, which matches only when the same item object is still carried at
  /// respawn.
  /// </summary>
  static readonly Dictionary<ItemDrop.ItemData, Slot> cellAtDeath = new Dictionary<ItemDrop.ItemData, Slot>();
  /// <summary>
  /// A list rather than a map, because two identical items share one print; CellOf consumes each
  /// entry once.
  /// </summary>
  static readonly List<KeyValuePair<string, Slot>> printAtDeath = new List<KeyValuePair<string, Slot>>();
  static readonly FieldInfo actionQueue = AccessTools.Field(typeof(Player), "m_actionQueue");

  // The utility cells, the rings and the worn cells whose piece is not equipped.
  static IEnumerable<ItemDrop.ItemData> WornForUs(Player p)
  {
    // Rings count only if they are ring items, and worn cells only if the piece is unequipped and
    // accepted by that cell.
    foreach (Slot slot in utility)
    {
      ItemDrop.ItemData it = EquipRows.At(p, slot);
      if (it != null) yield return it;
    }
    for (Slot ring = Slot.Ring0; ring <= Slot.Ring9; ring++)
    {
      ItemDrop.ItemData it = EquipRows.At(p, ring);
      if (it != null && State.IsRingItem(it)) yield return it;
    }
    foreach (Slot slot in wornCells)
    {
      ItemDrop.ItemData it = EquipRows.At(p, slot);
      if (it != null && !it.m_equipped && State.Accepts(slot, it)) yield return it;
    }
  }

  /// <summary>
  /// False when there is no current progress or no stats.
  /// </summary>
  internal static bool Tether => Progress.Current?.Stats?.Has(Stat.BoundGear) ?? false;

  /// <summary>
  /// Only for the local player, and only when EquipRows owns that inventory.
  /// </summary>
  static bool Active(Player p) =>
    Module.On && p != null && p == Player.m_localPlayer && EquipRows.Owns(p.GetInventory());

  static bool Key(GlobalKeys k) => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(k);

  // Prefab, quality, variant and custom data (without the cell tag): what an item still is after the grave.
  static string Print(ItemDrop.ItemData it)
  {
    // Example: prefab Coins, quality 1, variant 0, data {b=1, a=2, plus the cell tag} gives
    // "Coins|1|0|a=2|b=1". Ordinal key order makes the print independent of dictionary order.
    StringBuilder print = new StringBuilder(State.Prefab(it)).Append('|').Append(it.m_quality).Append('|').Append(it.m_variant);
    if (it.m_customData != null)
      foreach (KeyValuePair<string, string> kv in it.m_customData.OrderBy(k => k.Key, StringComparer.Ordinal))
        if (kv.Key != CellTag)
          print.Append('|').Append(kv.Key).Append('=').Append(kv.Value);
    return print.ToString();
  }

  static void Tag(Player p)
  {
    Inventory inv = p.GetInventory();
    // Records hold only the latest death.
    cellAtDeath.Clear();
    printAtDeath.Clear();
    foreach (ItemDrop.ItemData it in inv.GetAllItems())
    {
      Slot? cell = EquipRows.SlotAt(inv, it.m_gridPos);
      // Items outside the equipment cells get no tag and no record.
      if (!cell.HasValue) continue;
      if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
      it.m_customData[CellTag] = cell.Value.ToString();
      cellAtDeath[it] = cell.Value;
      printAtDeath.Add(new KeyValuePair<string, Slot>(Print(it), cell.Value));
    }
  }

  static bool CellOf(ItemDrop.ItemData it, bool afterDeath, out Slot slot)
  {
    // Placeholder only; callers must ignore slot when false is returned.
    slot = Slot.Helmet;
    if (it.m_customData != null && it.m_customData.TryGetValue(CellTag, out string tag))
    {
      // The tag is removed once read, even if it fails to parse, so it is never read twice.
      it.m_customData.Remove(CellTag);
      if (Enum.TryParse(tag, out slot)) return true;
    }
    if (!afterDeath) return false;
    if (cellAtDeath.TryGetValue(it, out slot)) return true;
    // The print fallback applies only to rings and tools.
    if (!State.IsRingItem(it) && !State.IsAnyTool(it)) return false;

    string print = Print(it);
    // Takes the first match and removes it. Example: identical rings recorded in Ring0 and then
    // Ring3 get Ring0 for the first found and Ring3 for the next.
    int at = printAtDeath.FindIndex(kv => kv.Key == print);
    if (at < 0) return false;
    slot = printAtDeath[at].Value;
    printAtDeath.RemoveAt(at);
    return true;
  }

  /// <summary>
  /// The grave-pickup form, which trusts only the tags.
  /// </summary>
  internal static int Restore(Player p) => Restore(p, false);

  static int Restore(Player p, bool afterDeath)
  {
    Inventory inv = p.GetInventory();
    int moved = 0;
    foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
    {
      if (!CellOf(it, afterDeath, out Slot cell)) continue;
      Vector2i pos = EquipRows.Pos(inv, cell);
      // An item already in its cell is not counted as moved.
      if (it.m_gridPos == pos) continue;
      // The wallet cell takes only the Coins prefab; every other cell asks State.Accepts.
      bool fits = State.IsWallet(cell) ? State.Prefab(it) == "Coins" : State.Accepts(cell, it);
      ItemDrop.ItemData there = inv.GetItemAt(pos.x, pos.y);
      // An unfit or occupied cell leaves the item where it is, with nothing swapped, and only
      // logs.
      if (!fits || there != null)
        Module.Log("Restore: " + State.Prefab(it) + " not back in " + cell.ToString()
                 + " (fits " + fits.ToString() + ", taken by " + State.Prefab(there) + ")");
      else
      {
        it.m_gridPos = pos;
        moved++;
      }
    }
    if (moved > 0)
    {
      // The inventory is marked changed only when something moved.
      inv.Changed(false, false);
      Module.Log("Grave picked up: " + moved.ToString() + " items back in their own cells.");
    }
    return moved;
  }

  // Equips the game queued for things that are back in their cells already.
  internal static void DropStaleEquips(Player p)
  {
    // Returns if the field is missing, is not a list, or the queue is empty.
    if (!(actionQueue?.GetValue(p) is List<Player.MinorActionData> queue) || queue.Count == 0) return;
    int dropped = queue.RemoveAll(a =>
      a != null && a.m_type == Player.MinorActionData.ActionType.Equip && a.m_item != null
      && (State.IsRingItem(a.m_item) || EquipRows.SlotAt(p.GetInventory(), a.m_item.m_gridPos).HasValue)
      && EquipRows.SlotAt(p.GetInventory(), a.m_item.m_gridPos).HasValue);
    if (dropped > 0)
      Module.Log("Death: dropped " + dropped.ToString() + " queued equip(s) of things already back in their cells.");
  }

  internal static int Rewear(Player p)
  {
    int worn = 0;
    foreach (Slot cell in wornCells)
    {
      ItemDrop.ItemData it = EquipRows.At(p, cell);
      // Short-circuiting means EquipItem is tried last, only for an unequipped, accepted piece
      // whose slot State reports empty; worn counts only successful equips.
      if (it != null && !p.IsItemEquiped(it) && State.Accepts(cell, it) && State.Item(p, cell) == null
          && p.EquipItem(it, false))
        worn++;
    }
    LastReworn = worn;
    if (worn > 0)
    {
      // Revision advances only when something was worn again.
      State.Revision++;
      Module.Log("Grave picked up: " + worn.ToString() + " items worn again in their cells.");
    }
    return worn;
  }

  [HarmonyPatch(typeof(Player), "CreateTombStone")]
  static class Tomb
  {
    [HarmonyPriority(Priority.High)]
    static void Prefix(Player __instance)
    {
      // Reset on every death, even when the checks below return early, so nothing from an earlier
      // death leaks in.
      kept.Clear();
      spared.Clear();
      dying = false;
      LastKept = LastSpared = 0;
      // If this returns, dying stays false and nothing is tagged.
      if (!Active(__instance) || Key((GlobalKeys)23)) return;

      dying = true;
      Tag(__instance);
      bool tether = Tether;
      // Tagging has already happened; only keeping the items depends on Bound Gear or this key.
      if (!(tether || Key((GlobalKeys)19))) return;

      Inventory inv = __instance.GetInventory();

      foreach (ItemDrop.ItemData it in WornForUs(__instance))
        if (!CraftPathfinder.Backpack(it)) kept.Add(it);

      // -------- Tools stay too, with Bound Gear --------
      if (tether)
        for (Slot macro = Slot.Tool0; macro <= Slot.Tool7; macro++)
        {
          ItemDrop.ItemData tool = EquipRows.At(__instance, macro);
          // The Contains check stops an item from being listed twice.
          if (tool != null && !kept.Contains(tool)) kept.Add(tool);
        }

      // Removed straight from the backing list without Changed, so the grave does not receive
      // them; Finalizer re-adds them.
      foreach (ItemDrop.ItemData it in kept) inv.m_inventory.Remove(it);
      LastKept = kept.Count;
    }

    /// <summary>
    /// Runs even if CreateTombStone throws, so kept items always return and dying is reset.
    /// </summary>
    static void Finalizer(Player __instance)
    {
      dying = false;
      if (kept.Count == 0) return;
      Inventory inv = __instance.GetInventory();
      foreach (ItemDrop.ItemData it in kept)
        if (!inv.m_inventory.Contains(it)) inv.m_inventory.Add(it);
      inv.Changed(false, false);
      Module.Log("Death: " + kept.Count.ToString() + " items of the utility/ring/tool cells stay with the player.");
      kept.Clear();
    }
  }

  [HarmonyPatch(typeof(Inventory), "RemoveUnequipped")]
  static class Spare
  {
    static void Prefix(Inventory __instance)
    {
      spared.Clear();
      Player p = Player.m_localPlayer;
      // Acts only while dying, on the local player's own inventory, and when key 20 is unset.
      if (!dying || p == null || __instance != p.GetInventory() || Key((GlobalKeys)20)) return;
      foreach (ItemDrop.ItemData it in WornForUs(p)) spared.Add(it);
      foreach (ItemDrop.ItemData it in spared) __instance.m_inventory.Remove(it);
      LastSpared = spared.Count;
    }

    static void Finalizer(Inventory __instance)
    {
      // Puts the items back after RemoveUnequipped, skipping any already present.
      if (spared.Count == 0) return;
      foreach (ItemDrop.ItemData it in spared)
        if (!__instance.m_inventory.Contains(it)) __instance.m_inventory.Add(it);
      spared.Clear();
    }
  }

  [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")]
  static class TakeAll
  {
    static void Prefix(Container __instance) =>
      fromGrave = __instance != null && __instance.GetComponent<TombStone>() != null;

    /// <summary>
    /// Clears the flag even if the response throws.
    /// </summary>
    static void Finalizer() => fromGrave = false;
  }

  [HarmonyPatch(typeof(Inventory), "MoveAll")]
  static class BackFromGrave
  {
    static void Postfix(Inventory __instance)
    {
      Player p = Player.m_localPlayer;
      if (!fromGrave || !Active(p) || __instance != p.GetInventory()) return;
      // Order matters: positions first, then Rewear reads the cells, then queued equips of items
      // now in cells are removed.
      Restore(p);
      Rewear(p);
      DropStaleEquips(p);
    }
  }

  [HarmonyPatch(typeof(Player), "OnSpawned")]
  static class Respawned
  {
    static void Postfix(Player __instance)
    {
      if (!Active(__instance)) return;
      // afterDeath lets untagged items match by identity or print; both records are cleared right
      // after, so they serve one respawn only.
      int restored = Restore(__instance, true);
      int reworn = Rewear(__instance);
      cellAtDeath.Clear();
      printAtDeath.Clear();

      // Rings come back as carried items, not as the worn utility piece.
      for (Slot ring = Slot.Ring0; ring <= Slot.Ring9; ring++)
      {
        ItemDrop.ItemData it = EquipRows.At(__instance, ring);
        if (it == null || !State.IsRingItem(it)) continue;
        // A ring left as the utility item is unset, and every ring is marked unequipped.
        if (__instance.m_utilityItem == it) __instance.m_utilityItem = null;
        it.m_equipped = false;
      }

      // Clears any tag still present on any item.
      foreach (ItemDrop.ItemData it in __instance.GetInventory().GetAllItems())
        it.m_customData?.Remove(CellTag);

      DropStaleEquips(__instance);
      if (restored + reworn > 0)
        Module.Log("Respawn: " + restored.ToString() + " kept items back in their cells, " + reworn.ToString() + " worn again.");
    }
  }
}
