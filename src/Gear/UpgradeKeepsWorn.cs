/*
 * Keeps a worn item equipped through a crafting upgrade. The prefix records the grid position and
 * prefab of the upgrade target if the local player is wearing it. The postfix equips whatever item
 * of that prefab now sits in that square, unless it is already equipped. Harmony carries the Worn
 * value from prefix to postfix through __state.
 */
using HarmonyLib;

namespace PassiveTree.Gear {
  [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
  internal static class UpgradeKeepsWorn {

    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> upgrade =
        AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

    private struct Worn {
      public bool    Was;
      public Vector2i Pos;
      public string  Prefab;
    }

    private static void Prefix(InventoryGui __instance, Player player, out Worn __state) {
      // Default leaves Was false, so the postfix does nothing unless every check below passes.
      __state = default;

      ItemDrop.ItemData up = upgrade(__instance); // read before Valheim nulls it

      if (!Module.On || player == null || player != Player.m_localPlayer || up == null ||
          !player.IsItemEquiped(up)) return;

      __state = new Worn { Was = true, Pos = up.m_gridPos, Prefab = State.Prefab(up) };
    }

    private static void Postfix(Player player, Worn __state) {
      if (!__state.Was || player == null) return;

      // The upgraded piece is looked for in the grid square the worn one held, and must be of
      // the same prefab and not already equipped.

      ItemDrop.ItemData back = player.GetInventory().GetItemAt(__state.Pos.x, __state.Pos.y);

      if (back == null || State.Prefab(back) != __state.Prefab || player.IsItemEquiped(back)) return;

      player.EquipItem(back, false);
      Module.Log($"Upgraded {__state.Prefab} is worn again");
    }
  }
}
