/*
 * Lets the local player hold a shield in each hand while the dual-shield stat is positive and
 * SecondShield is on. When that permission lapses, on Refresh or respawn, the right-hand shield is
 * dropped. While it holds, the EquipItem patch lifts the already-worn shield out of its hand
 * around vanilla's equip, then puts it back. The blocker patch then lets the right shield block
 * when the left hand holds none.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Lets the local player wear a shield in each hand while the dual-shield
/// stat is positive and <see cref="SecondShield"/> is on.
/// </summary>
public static class Equipment
{
	/// <summary>
	/// Shield moved into the right hand by the equip patch; cleared when it is unequipped or
	/// permission lapses.
	/// </summary>
	private static ItemDrop.ItemData rightShield;

	internal static bool AllowsTwoShields => TwoShields;

	/// <summary>
	/// Re-applies the grips, then drops a second shield that is no longer allowed.
	/// </summary>
	public static void Refresh()
	{
		Grips.Refresh();
		DropSecondShield();
	}

	/// <summary>
	/// Without two-shield permission, takes a shield out of the right hand,
	/// moving it to the left hand when that is empty.
	/// </summary>
	private static void DropSecondShield()
	{
		if (TwoShields) return;
		var p = Player.m_localPlayer;
		rightShield = null;
		// Only a right-hand shield is taken off; a left-hand shield stays.
		if (p == null || !IsShield(p.m_rightItem)) return;   // only the right shield drops
		var item = p.m_rightItem;
		p.UnequipItem(item, true);
		// The removed shield is re-equipped only when the left hand is free, otherwise it goes
		// back to the inventory.
		if (p.m_leftItem == null) p.EquipItem(item, true);
	}

	// ----- second shield, both hands -----

	private static bool IsLocal(Humanoid h) => h != null && h == Player.m_localPlayer;

	private static bool IsShield(ItemDrop.ItemData it) =>
		it != null && it.m_shared != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;

	/// <summary>
	/// Two shields are allowed when <see cref="SecondShield"/> is on and the
	/// dual-shield stat is present and positive.
	/// </summary>
	private static bool TwoShields
	{
		get
		{
			if (!SecondShield) return false;
			var dual = Progress.Current?.Stats?.Get(Stat.DualShield);
			// A null stat set or missing stat reads as 0, which denies two shields.
			return dual.GetValueOrDefault() > 0f;   // budget present and positive
		}
	}

	public static bool SecondShield = true;

	/// <summary>A respawn drops a second shield that is no longer allowed.</summary>
	[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
	private static class Player_OnSpawned_Shield
	{
		private static void Postfix(Player __instance)
		{
			if (__instance == Player.m_localPlayer) DropSecondShield();
		}
	}

	/// <summary>
	/// Carried from the equip prefix to its postfix through Harmony's __state: the shield lifted
	/// out and which hand it came from.
	/// </summary>
	internal sealed class KeptShield
	{
		public ItemDrop.ItemData Item;
		public bool WasLeft;
	}

	/// <summary>
	/// Equipping a shield while another shield rides one hand keeps that shield:
	/// it is lifted out of its hand around vanilla's equip and put back after.
	/// </summary>
	[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
	private static class Humanoid_EquipItem_Shield
	{
		private static void Prefix(Humanoid __instance, ItemDrop.ItemData item, ref KeptShield __state)
		{
			__state = null;
			// __state stays null in every skipped case, so the postfix does nothing.
			if (!IsLocal(__instance) || !TwoShields || !IsShield(item)) return;

			var left = __instance.m_leftItem;
			var right = __instance.m_rightItem;
			// Re-equipping a shield already held needs no juggling.
			if (ReferenceEquals(left, item) || ReferenceEquals(right, item)) return;

			// A left shield is kept when the right hand is empty or holds a shield. A right shield
			// is kept only when the left hand holds no shield.
			if (IsShield(left) && (right == null || IsShield(right)))
			{
				__state = new KeptShield { Item = left, WasLeft = true };
				__instance.m_leftItem = null;
			}
			else if (!IsShield(left) && IsShield(right))
			{
				__state = new KeptShield { Item = right, WasLeft = false };
				__instance.m_rightItem = null;
			}
		}

		private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result, KeptShield __state)
		{
			if (__state == null) return;

			if (__state.WasLeft)
			{
				// Only a successful equip that landed in the left hand gets moved; the kept shield
				// returns left either way.
				if (__result && ReferenceEquals(__instance.m_leftItem, item))
				{
					// Vanilla wielded the new shield in the LEFT hand: move it
					// to the right.
					__instance.m_rightItem = item;
					item.m_equipped = true;
					rightShield = item;
				}

				// The kept shield goes back to the left hand.
				__instance.m_leftItem = __state.Item;
			}
			else
			{
				__instance.m_rightItem = __state.Item;
			}

			// The kept shield is marked equipped again, and SetupEquipment refreshes the visuals
			// for both hands.
			__state.Item.m_equipped = true;
			__instance.SetupEquipment();
		}
	}

	/// <summary>
	/// Answers with the right-hand shield when the left hand holds none.
	/// </summary>
	[HarmonyPatch(typeof(Humanoid), "GetCurrentBlocker")]
	private static class Humanoid_GetCurrentBlocker
	{
		private static void Postfix(Humanoid __instance, ref ItemDrop.ItemData __result)
		{
			// A left-hand shield keeps vanilla's choice; only then is the right-hand shield
			// offered.
			if (!IsLocal(__instance) || !TwoShields || IsShield(__instance.m_leftItem)) return;
			if (IsShield(__instance.m_rightItem)) __result = __instance.m_rightItem;
		}
	}

	/// <summary>
	/// Forgets the tracked right-hand shield once it is unequipped.
	/// </summary>
	[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
	private static class Humanoid_UnequipItem
	{
		private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
		{
			if (!IsLocal(__instance) || item == null) return;
			// Matched by reference, so only that exact item clears the tracking.
			if (ReferenceEquals(item, rightShield))
				rightShield = null;
		}
	}
}
