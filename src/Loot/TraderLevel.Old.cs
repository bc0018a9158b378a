/*
 * A prefix on the store's buy action stores the trader's biome level in a static field. A postfix
 * on the eight-argument Inventory.AddItem overload reads that field and rolls loot onto the new
 * item, and a finalizer clears it. The level is nonzero only between the buy prefix and the end of
 * that same buy call, so items added any other way are not rolled.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Loot;

// Items bought from a trader roll as loot of the level of the biome the trader stands in, at least level 1.
internal static class TraderLevel
{
  private static readonly AccessTools.FieldRef<StoreGui, Trader> trader = AccessTools.FieldRefAccess<StoreGui, Trader>("m_trader");

  /// <summary>
  /// Zero means no purchase is in progress; each buy sets it afresh and the finalizer resets it
  /// even if the buy throws.
  /// </summary>
  private static int buying;

  [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
  private static class Buy
  {
    private static void Prefix(StoreGui __instance)
    {
      TraderLevel.buying = 0;
      Trader trader = TraderLevel.trader(__instance);
      if ((UnityEngine.Object) trader == (UnityEngine.Object) null)
        return;
      TraderLevel.buying = Mathf.Max(1, BiomeLevels.Of(Heightmap.FindBiome(((Component) trader).transform.position)));
    }

    private static void Finalizer() => TraderLevel.buying = 0;
  }

  [HarmonyPatch]
  private static class Added
  {
    private static System.Reflection.MethodBase Door
    {
      get
      {
        return GameMethods.Exact(typeof (Inventory), "AddItem", new Type[8]
        {
          typeof (string),
          typeof (int),
          typeof (int),
          typeof (int),
          typeof (long),
          typeof (string),
          typeof (bool),
          typeof (bool)
        }, typeof (ItemDrop.ItemData));
      }
    }

    /// <summary>
    /// If the overload is not found, returning false here makes Harmony skip this patch instead of
    /// failing to apply it.
    /// </summary>
    private static bool Prepare() => Added.Door != null;

    private static System.Reflection.MethodBase TargetMethod() => Added.Door;

    private static void Postfix(ItemDrop.ItemData __result)
    {
      if (TraderLevel.buying <= 0 || __result == null || LootSystem.Disabled || !Rarity.CanHave(__result) || GearEnvelope.Has(__result))
        return;
      if (LootRoller.Generate(__result, TraderLevel.buying, ItemRarity.Common, 0.0f, new System.Random(), "trader", out string _))
        Plugin.Log?.LogInfo((object) ("[Loot] bought " + __result.m_shared.m_name + ": item level " + ((int) TraderLevel.buying).ToString()));
    }
  }
}
