using HarmonyLib;

namespace PassiveTree.Gear;

// Equipping arrows from the inventory first moves them into an arrow cell: a cell already holding them keeps them, else a cell with a non-full stack of the same arrow, else the first empty cell.
internal static class ArrowCells
{
  [HarmonyPatch(typeof(Humanoid), "EquipItem")]
  private static class Equip
  {
    private static void Prefix(Humanoid __instance, ref ItemDrop.ItemData item)
    {
      Player player;
      // Only arrows the local player carries in the inventory are redirected.
      if (!Module.On || item == null || (player = __instance as Player) == null || player != Player.m_localPlayer || !State.Accepts(Slot.Arrow0, item) || !player.GetInventory().ContainsItem(item))
        return;
      int num = State.ArrowCount(player);
      for (int index = 0; index < num; ++index)
      {
        // Already in a cell: equip proceeds unchanged.
        if (Cells.At(player, Slot.Arrow0 + index) == item)
          return;
      }
      Slot? nullable = new Slot?();
      for (int index = 0; index < num && !nullable.HasValue; ++index)
      {
        Slot key = Slot.Arrow0 + index;
        ItemDrop.ItemData itemData = Cells.At(player, key);
        if (itemData != null && itemData.m_shared.m_name == item.m_shared.m_name && itemData.m_stack < itemData.m_shared.m_maxStackSize)
          nullable = new Slot?(key);
      }
      for (int index = 0; index < num && !nullable.HasValue; ++index)
      {
        Slot key = Slot.Arrow0 + index;
        if (Cells.At(player, key) == null)
          nullable = new Slot?(key);
      }
      // If no cell fits or the move fails, the vanilla equip runs on the original item.
      if (!nullable.HasValue || !Cells.MoveIn(player, nullable.Value, item))
        return;
      ItemDrop.ItemData itemData1 = Cells.At(player, nullable.Value);
      // The merged stack may be a different object, so equip targets what now sits in the cell.
      if (itemData1 != null)
        item = itemData1;
      // Bumped only after a successful move.
      ++State.Revision;
    }
  }
}
