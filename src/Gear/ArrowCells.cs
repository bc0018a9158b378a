/*
 * Before Humanoid.EquipItem runs for the local player, an ammunition item from the inventory is
 * moved into an arrow slot. The equip argument is then swapped for the stack now in that slot, so
 * the engine equips that stack.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gear
{
	/// <summary>Equipping ammunition moves the stack into an ammo slot.</summary>
	internal static class ArrowCells
	{
		[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
		private static class Equip
		{
			private static void Prefix(Humanoid __instance, ref ItemDrop.ItemData item)
			{
				// Local player only.
				if (!Module.On || item == null || !(__instance is Player p) || p != Player.m_localPlayer) return;
				// Only items the arrow slots accept and that are already in the player's inventory
				// qualify.
				if (!State.Accepts(Slot.Arrow0, item) || !p.GetInventory().ContainsItem(item)) return;
				int max = State.ArrowCount(p);
				// Already holstered: leave it be.
				for (int i = 0; i < max; i++) if (Cells.At(p, Slot.Arrow0 + i) == item) return;
				// A slot holding the same item with room wins over an empty one.
				Slot? dest = null;
				// The first pass looks for a same-named stack below its max size; the dest == null
				// condition stops at the first match.
				for (int i = 0; i < max && dest == null; i++)
				{
					Slot s = Slot.Arrow0 + i;
					ItemDrop.ItemData occ = Cells.At(p, s);
					if (occ != null && occ.m_shared.m_name == item.m_shared.m_name
						&& occ.m_stack < occ.m_shared.m_maxStackSize) dest = s;
				}
				// Only when nothing matched does the second pass take the first empty slot.
				for (int i = 0; i < max && dest == null; i++) if (Cells.At(p, Slot.Arrow0 + i) == null) dest = Slot.Arrow0 + i;
				// When every slot holds other items, or the move fails, the equip goes on exactly
				// as the game does it.
				if (dest == null || !Cells.MoveIn(p, dest.Value, item, -1)) return;
				ItemDrop.ItemData held = Cells.At(p, dest.Value);
				if (held != null) item = held; // engine equips the holstered stack
				// Revision is bumped only after a successful move.
				State.Revision++; // holster changed
			}
		}
	}
}
