/*
 * Runs one round of in-game checks as a single coroutine that drives each scenario in turn: axe
 * hits on trees, raven reach near workbenches, inscribed portal links, inventory overlay sorting,
 * and packed-ship staging. Each scenario spawns real prefabs and yields so they can initialise
 * before anything is measured. Results go through the local Check, which prints an ok or FAIL line
 * and counts failures in bad. Clear and empty Rows reset the player and active modifiers between
 * scenarios. ErrStart and ErrStop bracket the round, so errors logged during it are reported on
 * the last line.
 */
namespace PassiveTree;

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = System.Random;

public static partial class SelfTest {
  static IEnumerator Round533Step(Player p) {
    ErrStart();
    var bad = 0;
    Clear(p);
    Rows(Array.Empty<Mod>());
    p.SetGodMode(true);
    // Every later spawn is placed relative to the player, so the player must reach the arena
    // first.
    yield return ToArena(p);
    string[] structures = { "Birch1", "Oak1" };
    foreach (var name in structures) {
      var prefab = ZNetScene.instance.GetPrefab(name);
      // The tree spawns 7 units ahead, and the projectile is created 1 unit above that point.
      var at = p.transform.position + p.transform.forward * 7f;
      var structure = Object.Instantiate(prefab, at, Quaternion.identity);
      yield return W(0.5f);
      var tree = structure.GetComponent<TreeBase>();
      var axe = GiveRaw(p, "AxeBronze");
      // The flint spear's secondary-attack projectile only carries the hit. The tool tier and
      // skill come from the bronze axe, so the test measures the axe.
      var spear = ObjectDB.instance.GetItemPrefab("SpearFlint").GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack.m_attackProjectile;
      var projObject = Object.Instantiate(spear, at + Vector3.up, Quaternion.identity);
      var proj = projObject.GetComponent<Projectile>();
      var hit = new HitData { m_toolTier = (short)axe.m_shared.m_toolTier, m_skill = axe.m_shared.m_skillType };
      hit.m_damage.m_chop = 2f;
      hit.SetAttacker(p);
      proj.Setup(p, Vector3.forward, 0f, hit, axe, null);
      // Clears the item that would otherwise be left behind on impact.
      proj.m_spawnItem = null;
      proj.m_respawnItemOnHit = false;
      var col = structure.GetComponentsInChildren<Collider>().First(c => !c.isTrigger);
      // Health comes from the ZDO, with the component's m_health as the fallback, so a freshly
      // spawned tree with no stored health still compares against its default.
      var oldHealth = tree.m_nview.GetZDO().GetFloat(ZDOVars.s_health, tree.m_health);
      // Calls OnHit directly instead of letting the projectile fly, so the hit always lands on the
      // tree's first non-trigger collider.
      proj.OnHit(col, at + Vector3.up, false, -Vector3.forward);
      yield return W(0.6f);
      var newHealth = tree.m_nview.GetZDO().GetFloat(ZDOVars.s_health, tree.m_health);
      Check(newHealth < oldHealth, $"t1803 actual bronze axe projectile hits {name}: tier {hit.m_toolTier}, health {oldHealth:0.0}->{newHealth:0.0}");
      // The hit may already have destroyed the projectile, and Unity's null check skips it then.
      if (proj != null) ZNetScene.instance.Destroy(proj.gameObject);
      ZNetScene.instance.Destroy(structure);
      Clear(p);
    }
    Rows(new[] { new Mod(Stat.HuginsFlight, 1f) });
    var hammer = GiveRaw(p, "Hammer");
    p.EquipItem(hammer);
    yield return W(0.6f);
    var arcadiaTable = ZNetScene.instance.GetPrefab("piece_workbench");
    var insideOrigin = p.transform.position;
    // One bench sits 2 units right of the player's spot; the other is 45 units right.
    var insideInstance = Object.Instantiate(arcadiaTable, insideOrigin + Vector3.right * 2f, Quaternion.identity);
    var foreignInstance = Object.Instantiate(arcadiaTable, insideOrigin + Vector3.right * 45f, Quaternion.identity);
    yield return W(0.5f);
    try {
      // Start is reached through reflection and invoked with a null target, as a static method.
      AccessTools.Method(typeof(HuginFlight), "Start").Invoke(null, new object[] { p });
      var benchPoint = foreignInstance.transform.position + Vector3.up * 2f;
      RavenAt(benchPoint);
      Check(!HuginFlight.LastOutOfReach, "t1804 raven inside a different workbench is not out of reach");
      // 45 units forward is away from both benches, so this point should count as out of reach.
      var outsidePoint = insideOrigin + Vector3.forward * 45f + Vector3.up * 2f;
      RavenAt(outsidePoint);
      bool foreignOut = HuginFlight.LastOutOfReach;
      float beforeSuppressed = (float)AccessTools.Field(typeof(HuginFlight), "nextReachMsg").GetValue(null);
      // Zeroing the cooldown means a repeated warning would set it again; the check passes only if
      // it stays at 0.
      AccessTools.Field(typeof(HuginFlight), "nextReachMsg").SetValue(null, 0f);
      RavenAt(insideOrigin + Vector3.forward * 45f + Vector3.up * 2f);
      Check(foreignOut && (float)AccessTools.Field(typeof(HuginFlight), "nextReachMsg").GetValue(null) == 0f,
          "t1804 remaining outside does not repeat warning");
    } finally {
      // Runs even if a check throws, so the raven and both benches never outlive the scenario.
      HuginFlight.Stop(p);
      ZNetScene.instance.Destroy(insideInstance);
      ZNetScene.instance.Destroy(foreignInstance);
      Clear(p); Rows(System.Array.Empty<Mod>());
    }
    // t1807: an inscription whose destination portal was demolished must be rejected at once.
    // Use the real portal prefabs instead of seeding ZDO custom data directly.
    {
      var arcadia = ZNetScene.instance.GetPrefab("portal_wood");
      var goldlight = ZNetScene.instance.GetPrefab("PT_GoldlightGate");
      // The portal stands 10 units forward and the gate 6 units right, both clear of the player.
      var arcadiaOrigin = insideOrigin + Vector3.forward * 10f;
      var arcadiaInstance = Object.Instantiate(arcadia, arcadiaOrigin, Quaternion.identity);
      var gateInstance = Object.Instantiate(goldlight, insideOrigin + Vector3.right * 6f, Quaternion.identity);
      yield return W(0.6f);
      var gate = gateInstance.GetComponent<ZNetView>().GetZDO();
      var destination = arcadiaInstance.GetComponent<ZNetView>().GetZDO();
      GoldlightGate.Inscribe(gate.m_uid, destination.m_uid);
      yield return W(0.4f);
      Check(GoldlightGate.CheckedDestination(gate, false).Valid, "t1807 live inscription destination accepted");
      ZNetScene.instance.Destroy(arcadiaInstance);
      // This short wait is far below the 30-second refresh, so a pass shows the link was dropped
      // on demolition, not by the refresh.
      yield return W(0.2f);
      Check(!GoldlightGate.CheckedDestination(gate, false).Valid && !GoldlightGate.LinkOf(gate).Valid,
          "t1807 demolished destination rejected immediately before 30-second refresh");
      ZNetScene.instance.Destroy(gateInstance);
      Clear(p);
      Rows(System.Array.Empty<Mod>());
    }
    // t1806: the shared UI manager must put split/drag overlays above a raised inventory panel.
    {
      var shard = GiveRaw(p, "Wood"); shard.m_stack = 10;
      var ui = InventoryGui.instance; ui.Show(null);
      yield return W(0.5f);
      // An existing Canvas is reused, otherwise one is added. The prior sorting values are kept so
      // the finally block can restore them.
      var canvas = ui.m_player.gameObject.GetComponent<Canvas>() ?? ui.m_player.gameObject.AddComponent<Canvas>();
      bool oldOverride = canvas.overrideSorting; int oldOrder = canvas.sortingOrder;
      canvas.overrideSorting = true;
      // Raises the inventory panel to 1750; both overlays must sort strictly above this.
      canvas.sortingOrder = 1750;
      try {
        ui.ShowSplitDialog(shard, p.GetInventory());
        yield return W(ArenaBumpsMax);
        // Refresh runs after the dialog is shown, because the overlay canvases it adjusts must
        // already exist.
        InventoryOverlayLayers.Refresh(ui);
        var split = ui.m_splitDialog.GetComponent<Canvas>();
        Check(split != null && split.overrideSorting && split.sortingOrder > canvas.sortingOrder,
            "t1806 split dialog above raised inventory panel");
        yield return Shot("round533-split-above-inventory");
        ui.HideSplitDialog();
        ui.SetupDragItem(shard, p.GetInventory(), 2);
        yield return W(ArenaBumpsMax);
        InventoryOverlayLayers.Refresh(ui);
        var drag = ui.m_dragGo.GetComponent<Canvas>();
        Check(drag != null && drag.overrideSorting && drag.sortingOrder > canvas.sortingOrder,
            "t1806 dragged item above raised inventory panel");
      } finally {
        // A null item clears the drag item, so no dragged copy is left after the test.
        ui.SetupDragItem(null, null, 1);
        ui.HideSplitDialog();
        ui.Hide();
        canvas.overrideSorting = oldOverride; canvas.sortingOrder = oldOrder;
        Clear(p); Rows(System.Array.Empty<Mod>());
      }
    }
    // t1716: the genuine BestAutoSort service may stage only the owned packed ship itself. It must not
    // relabel ordinary Karve/ship materials as packed, and removing the crate restores the ordinary gate.
    {
      Clear(p);
      Rows(new[] { new Mod(Stat.ShipRemoveAnywhere, 1f) });
      // The service is looked up by name, so this compiles without the add-on. When it is absent,
      // the check fails and the rest is skipped.
      var service = AccessTools.TypeByName("BestAutoSort.Runtime.NearbyResourceService");
      Check(service != null, "t1716 real BestAutoSort resource service loaded");
      if (service != null) {
        var method = AccessTools.Method(service, "HasStagedMatsForPiece", new[] { typeof(Player), typeof(Piece) });
        var ship = ZNetScene.instance.GetPrefab("Karve");
        var shipPiece = ship.GetComponent<Piece>();
        // Keeps the array reference so the later check can prove the recipe was never replaced.
        var originalNeeds = shipPiece.m_resources;
        bool Staged() => (bool)method.Invoke(null, new object[] { p, shipPiece });
        Check(!Staged(), "t1716 ordinary ship still requires construction materials");
        var crate = GiveRaw(p, "PT_PackedShip_Karve");
        // Tags the crate with the ship prefab name it stands for.
        crate.m_customData["pt.pack.ship"] = "Karve";
        p.EquipItem(crate);
        yield return W(0.5f);
        Check(ShipCrate.Packed(p, shipPiece) && Staged(),
            "t1716 packed ship passes actual BestAutoSort staging gate without materials");
        AccessTools.Method(service, "StageMissingForPiece").Invoke(null, new object[] { p, shipPiece, false });
        // A reference comparison, so any new array assigned to m_resources fails it even if the
        // contents match.
        Check(originalNeeds == shipPiece.m_resources && shipPiece.m_resources.Length > 0,
            "t1716 original ship recipe untouched by packed-ship compatibility");
        // The crate is unequipped before removal so it leaves no equipped slot pointing at it.
        p.UnequipItem(crate); p.GetInventory().RemoveItem(crate);
        Check(!Staged(), "t1716 removing crate restores ordinary material gate");
      }
      Clear(p); Rows(System.Array.Empty<Mod>());
    }
    Line("  round533: " + (bad == 0 ? "OK" : bad + " problem(s)"));
    Line("  errors: " + ErrStop());

    // Captures bad from the enclosing coroutine; the summary line counts every failed Check.
    void Check(bool ok, string what) {
      Line((ok ? "    ok   " : "    FAIL ") + what);
      if (!ok) bad++;
    }

    void RavenAt(Vector3 point) {
      HuginFlight.PutRavenForTest(point);
    }
  }
}
