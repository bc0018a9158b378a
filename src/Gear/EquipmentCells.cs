using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gear;

/// <summary>
/// Optional prefab data for belt and quiver plugins.  Both equipment sockets remain off by
/// default; the PassiveTree mutations add how much they are worth.
/// </summary>
public sealed class EquipmentTraits : MonoBehaviour
{
  /// <summary>
  /// The Range attributes bound only what the editor offers; Capacity clamps again at runtime.
  /// </summary>
  [Range(0, 3)] public int FoodSlots;

  [Range(0, 3)] public int ArrowSlots;
}

/// <summary>
/// Host-side registrations for equipment plugins.  A built-in belt is simply a prefab
/// with <c>EquipmentTraits.FoodSlots</c>; belts and quivers can also be registered by
/// prefab name.
/// </summary>
public static class EquipmentApi
{
  public const string FoodCapacityKey = "selnotix.equipment.foodCapacity";

  public const string ArrowCapacityKey = "selnotix.equipment.arrowCapacity";

  internal sealed class Quiver
  {
    public int Capacity;

    public Func<Player, ItemDrop.ItemData, bool> Equip;

    public Action<Player, ItemDrop.ItemData> Unequip;

    public Func<Player, ItemDrop.ItemData, bool> IsEquipped;
  }

  static readonly Dictionary<string, int> Belts =
    new Dictionary<string, int>(StringComparer.Ordinal);

  internal static readonly Dictionary<string, Quiver> Quivers =
    new Dictionary<string, Quiver>(StringComparer.Ordinal);

  public static void RegisterBelt(string prefab, int foodSlots)
  {
    // Bad input throws instead of being clamped, so a plugin learns about it at registration.
    if (string.IsNullOrWhiteSpace(prefab) || foodSlots < 1 || foodSlots > 3)
    {
      throw new ArgumentException("Belt requires a prefab name and 1–3 slots.");
    }

    // Registering the same prefab again replaces the earlier entry.
    Belts[prefab] = foodSlots;
  }

  public static void RegisterQuiver(
    string prefab,
    int arrowSlots,
    Func<Player, ItemDrop.ItemData, bool> equip,
    Action<Player, ItemDrop.ItemData> unequip,
    Func<Player, ItemDrop.ItemData, bool> isEquipped)
  {
    if (string.IsNullOrWhiteSpace(prefab) || arrowSlots < 1 || arrowSlots > 3
      || equip == null || unequip == null || isEquipped == null)
    {
      throw new ArgumentException(
        "Quiver requires 1–3 slots and all three equipment callbacks.");
    }

    // Registering the same prefab again replaces its capacity and callbacks.
    Quivers[prefab] = new Quiver
    {
      Capacity = arrowSlots
      , Equip = equip
      , Unequip = unequip
      , IsEquipped = isEquipped
    };
  }

  internal static string Prefab(ItemDrop.ItemData item)
  {
    // Unity's bool conversion treats a destroyed prefab as null; such items get "".
    return item?.m_dropPrefab ? item.m_dropPrefab.name : "";
  }

  internal static int Capacity(ItemDrop.ItemData item, bool food)
  {
    if (item == null)
    {
      return 0;
    }

    // PassiveTree belts take priority over traits, registrations and the item's own key.
    if (food && PassiveTree.Belts.Is(item))
    {
      return Math.Max(0, Math.Min(3, PassiveTree.Belts.FoodCells(item)));
    }

    string customKey = food ? FoodCapacityKey : ArrowCapacityKey;
    EquipmentTraits traits = item.m_dropPrefab
      ? item.m_dropPrefab.GetComponent<EquipmentTraits>() : null;
    int authored = traits ? food ? traits.FoodSlots : traits.ArrowSlots : 0;
    // Order of precedence: a registration beats the prefab's EquipmentTraits, and a custom-data
    // key beats both.
    if (food && Belts.TryGetValue(Prefab(item), out int registeredBelt))
    {
      authored = registeredBelt;
    }

    if (!food && Quivers.TryGetValue(Prefab(item), out Quiver q))
    {
      authored = q.Capacity;
    }

    // The value from custom data goes to Rules.Capacity with the authored value; otherwise the
    // authored value is clamped to 0–3, so 5 gives 3 and -1 gives 0.
    return item.m_customData.TryGetValue(customKey, out string value)
      ? Rules.Capacity(value, authored)
      : Math.Max(0, Math.Min(3, authored));
  }

  internal static int PotionCapacity(ItemDrop.ItemData item) =>
    item == null ? 0 : Math.Max(0, Math.Min(3, PassiveTree.Belts.PotionCells(item)));
}
