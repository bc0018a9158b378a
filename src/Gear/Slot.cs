/*
 * Enumerates gear slots in one flat list, Helmet = 0 through BoltMagazine = 62.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Selnotix.Api;

namespace PassiveTree.Gear
{
	public enum Slot
	{
		/// <summary>
		/// Each numbered run is contiguous, so a slot can be reached by offset: Ring0 is 48, and
		/// Ring0 + 3 is Ring3, which is 51.
		/// </summary>
		Helmet, Chest, Legs, Cape, RightHand, LeftHand, Belt, Quiver, Trinket, Utility, Food0, Food1, Food2, Arrow0, Arrow1, Arrow2, Tool0, Tool1, Tool2, Tool3, Tool4, Tool5, Tool6, Tool7, Wallet0, Wallet1, Wallet2, Wallet3, Wallet4, Wallet5, Wallet6, Wallet7, Potion0, Potion1, Potion2, Key0, Key1, Key2, Key3, Key4, Key5, Key6, Key7, UtilityWisp, UtilityWishbone, Trinket2, Trinket3, TrinketHand, Ring0, Ring1, Ring2, Ring3, Ring4, Ring5, Ring6, Ring7, Ring8, Ring9, Tome, Earring, BeltLantern, SiegeCrossbow, BoltMagazine
	}
}
