/*
 * Probes and helpers for smelter tests. Three hooks watch the smelter in smWatch: they count its
 * spawn calls and stack sizes, collect dropped items of smProduct, and track the lowest seconds
 * per product. SmeltClean clears the test area. SmeltCount totals the product in loose drops
 * within 15 m, in containers within 20 m, and in the player's inventory.
 */
using System;
using System.Linq;
using HarmonyLib;
using PassiveTree.Defence;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
  // Counts the watched smelter's spawn calls and the stack they carry.
  private static void SmeltSpawnProbe(Smelter __instance, int stack)
  {
    if (__instance != null && __instance == smWatch) { smSpawnCalls++; smSpawnStack += stack; }
  }

  // Collects every dropped item of the watched product.
  private static void SmeltMadeProbe(ItemDrop item)
  {
    if (item != null && smProduct != null && Utils.GetPrefabName(item.gameObject) == smProduct)
      smMade.Add(item);
  }

  // Remembers the lowest seconds per product the watched smelter ran at.
  private static void SmeltSecProbe(Smelter __instance)
  {
    // smMinSec only ever goes down, so it must start high before the run.
    if (__instance != null && __instance == smWatch
        && __instance.m_secPerProduct < smMinSec) smMinSec = __instance.m_secPerProduct;
  }

  // Clears the vacuum box, the stations and dropped items around a point. Only the owner may
  // destroy a ZDO: take ownership, then remove.
  private static void SmeltClean(Vector3 at, float r)
  {
    // Falls back to a fixed name when the vacuum box prefab is not loaded.
    var vacuum = VacuumChest.Prefab != null ? VacuumChest.Prefab.name : "PT_VacuumBox";
    foreach (var view in UnityEngine.Object.FindObjectsByType<ZNetView>(
      FindObjectsSortMode.None))
    {
      if (view == null || !view.IsValid()) continue;
      if (Vector3.Distance(view.transform.position, at) > r) continue;
      var name = view.name;
      // Matching is by name prefix, so spawned clones whose names start with the prefab name are
      // caught.
      if (name.StartsWith(vacuum) || SmeltStations.Any(s => name.StartsWith(s))
          || view.GetComponent<ItemDrop>() != null)
      {
        view.ClaimOwnership();
        ZNetScene.instance.Destroy(view.gameObject);
      }
    }
  }

  // The product's count in the given inventory, or in the container's when none is given.
  private static int SmeltShared(string product, Container c, Inventory inv)
  {
    // CountItems counts by the shared item name, so the prefab name is resolved to it first; any
    // missing link gives 0.
    var shared = ObjectDB.instance?.GetItemPrefab(product)?.GetComponent<ItemDrop>()
      ?.m_itemData?.m_shared?.m_name;
    // A given inventory takes precedence over the container's own.
    var bag = inv ?? c?.GetInventory();
    return shared != null && bag != null ? bag.CountItems(shared) : 0;
  }

  private static (int scene, int chests, int mine) SmeltCount(Player p, string product, Vector3 at)
  {
    var scene = 0;
    foreach (var it in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
    {
      if (it == null || it.m_nview == null || !it.m_nview.IsValid()) continue;
      if (Utils.GetPrefabName(it.gameObject) != product) continue;
      if (Vector3.Distance(it.transform.position, at) >= 15f) continue;
      scene += it.m_itemData.m_stack;
    }

    var chests = 0;
    foreach (var c in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
    {
      if (c == null || Vector3.Distance(c.transform.position, at) >= 20f) continue;
      chests += SmeltShared(product, c, null);
    }

    return (scene, chests, SmeltShared(product, null, p.GetInventory()));
  }
}
