/*
 * The BuySelectedItem prefix stores a level, taken from the biome the trader stands in, in a
 * static. A postfix on Inventory.AddItem reads that level and rolls any item added during the buy,
 * and the finalizer clears the static afterwards. Item adds outside a purchase therefore never
 * roll here.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Loot
{
	/// <summary>
	/// Items bought from a trader are rolled at the level of the biome the trader stands in.
	/// </summary>
	internal static class TraderLevel
	{
		/// <summary>
		/// Reads StoreGui's private m_trader field without reflection on each call.
		/// </summary>
		private static readonly AccessTools.FieldRef<StoreGui, Trader> trader = AccessTools.FieldRefAccess<StoreGui, Trader>("m_trader");

		/// <summary>
		/// The level of the purchase in progress, set for the duration of BuySelectedItem.
		/// Zero between buys; the finalizer resets it even when an exception is thrown.
		/// </summary>
		private static int buying;

		[HarmonyPatch(typeof(StoreGui), nameof(StoreGui.BuySelectedItem))]
		private static class Buy
		{
			private static void Prefix(StoreGui __instance)
			{
				buying = 0;
				Trader t = trader(__instance);
				if (t == null) return;
				// Max(1, …) keeps buying positive, so a biome level of 0 still rolls at level 1.
				buying = Mathf.Max(1, BiomeLevels.Now(Heightmap.FindBiome(t.transform.position)));
			}
			private static void Finalizer() => buying = 0;
		}

		/// <summary>
		/// The inventory add that a purchase goes through, consulted while a purchase is open.
		/// </summary>
		[HarmonyPatch]
		private static class Added
		{
			/// <summary>
			/// Resolves exactly the eight-parameter AddItem overload that returns ItemData.
			/// </summary>
			private static MethodBase Door => GameMethods.Exact(typeof(Inventory), nameof(Inventory.AddItem),
				new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string),
				typeof(bool), typeof(bool) }, typeof(ItemDrop.ItemData));

			/// <summary>
			/// Prepare skips the whole patch when that overload is not found.
			/// </summary>
			private static bool Prepare() => Door != null;
			private static MethodBase TargetMethod() => Door;

			private static void Postfix(ItemDrop.ItemData __result)
			{
				// Skips adds outside a purchase, null results, disabled loot, items that cannot
				// have rarity and items that already carry a GearEnvelope.
				if (buying <= 0 || __result == null || LootSystem.Disabled
					|| !Rarity.CanHave(__result) || GearEnvelope.Has(__result)) return;
				// Rolls at the purchase level with Common rarity and a fresh Random; the log line
				// is written only when the roll succeeds.
				if (LootRoller.Generate(__result, buying, ItemRarity.Common, 0f, new System.Random(), "trader", out string line))
						Plugin.Log?.LogInfo("[Loot] bought " + __result.m_shared.m_name + ": item level " + buying);
			}
		}
	}
}
