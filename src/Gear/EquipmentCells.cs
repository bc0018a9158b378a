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

