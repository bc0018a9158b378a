/*
 * Runs two coroutine self-test steps against a live player. Each counts failed checks in a local
 * counter through Check and ends with a summary line and the error count gathered between ErrStart
 * and ErrStop. The first rolls a magic sword through the loot add-on's reflected API, forces its
 * tooltip sheet open under temporary Harmony prefixes and measures the fitted width, then opens
 * and closes a placed chest twelve times. The second dies three times under different world-key
 * settings and reads each new grave, then rebuilds the equipment rows and removes a training dummy
 * through the player's own remove call. Patches, world keys and spawned objects are put back in
 * finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
  public static partial class SelfTest
  {
    // Epic Loot tooltip surgery: the real EpicLoot API and the PoV
    // bridge are both loaded, a magic item is generated through that API, the
    // actual item tooltip is enlarged to within 0.5 px of the PoV width, and its
    // enchantments remain visible. A chest is then opened and closed repeatedly.
    //
    // It shows the item's own sheet (`UITooltip`, `m_tooltip`) directly, on
    // purpose. The hover path only shows the sheet while the pointer is inside
    // the slot, and where the slot lies on screen depends on the live
    // resolution, so a fixed pointer position cannot be relied on.
    private static IEnumerator Epic533Step(Player p)
    {
      // Error capture starts before setup so anything logged from here on counts toward the errors
      // line printed at the end.
      ErrStart();
      int bad = 0;
      // Clearing the player and passing no mods to Rows gives the step a blank start; the same
      // pair runs again when it finishes.
      Clear(p);
      Rows(Array.Empty<Mod>());
      p.SetGodMode(true);
      yield return ToArena(p);
      Type api = AccessTools.TypeByName("EpicLoot.API");
      Check(api != null && PassiveTree.UI.EpicLootBridge.Present,
        "t1766 real EpicLoot API and PoV bridge are loaded", ref bad);
      // Only a missing API type ends the step early, because every later call is made by
      // reflection on it; the early exit reports one problem and still closes error capture.
      if (api == null)
      {
        Line("  epic533: 1 problem(s)");
        Line($"  errors: {ErrStop()}");
        yield break;
      }
      ItemDrop.ItemData item = GiveRaw(p, "SwordSilver");
      // The roll takes the arguments 5, the item and 0f, and the returned JSON is applied back
      // onto the same item; IsMagicItem is asked only when that apply returned true.
      string magicJson = (string)AccessTools.Method(api, "RollMagicItemJson")
        .Invoke(null, new object[] { 5, item, 0f });
      bool magicApplied = (bool)AccessTools.Method(api, "ApplyMagicItemJson")
        .Invoke(null, new object[] { item, magicJson });
      bool isMagic = magicApplied &&
        (bool)AccessTools.Method(api, "IsMagicItem").Invoke(null, new object[] { item });
      Check(isMagic, "t1766 actual Ancient item generated through supported EpicLoot API", ref bad);
      InventoryGui gui = InventoryGui.instance;
      gui.Show(null);
      yield return W(0.8f);
      // Picks the first enabled, visible player-grid slot that has a tooltip and is not a drag
      // item, a drop button or the container grid; First throws if no slot qualifies.
      InventoryElement el = gui.m_playerGrid.m_elements
        .First(e => e != null && e.m_enabled && e.m_go != null && e.m_go.activeInHierarchy &&
          e.m_tooltip != null && (UnityEngine.Object)e.m_go.GetComponent<DragItem>() == null &&
          (UnityEngine.Object)e.m_go.GetComponent<DropButton>() == null && e.m_go.name != gui.m_containerGrid.name);
      UITooltip tipComp = el.m_tooltip;
      GameObject go = tipComp.gameObject;
      // A step-local Harmony id lets UnpatchSelf in the finally remove exactly the prefixes added
      // here.
      Harmony he533 = new Harmony("pov.selftest.epic533");
      MethodInfo hp = AccessTools.Method(typeof(UITooltip), "LateUpdate");
      he533.Patch(hp, prefix: new HarmonyMethod(typeof(SelfTest), nameof(HoldTip)));
      try
      {
        // Seed the exact payload IventoryGui later uses. This intentionally does not
        // synthesize pointer entry into the vanilla slot; see the note above Epic533Step.
        ItemTooltip.Bind(tipComp, item);
        // CreateItemTooltip is private, so it is invoked by reflection on the player grid;
        // together with Set using the item's own name and tooltip text, the sheet gets the content
        // a hover would give it.
        AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip")
          .Invoke(gui.m_playerGrid, new object[] { item, tipComp });
        tipComp.Set(item.m_shared.m_name, item.GetTooltip(), null, default);
        tipComp.OnHoverStart(go);

        // This prefix is added only after the sheet has been shown, so HideTooltip calls pass
        // through KeepEpicTestTooltip only from here until the finally.
        MethodInfo before = AccessTools.Method(typeof(UITooltip), nameof(UITooltip.HideTooltip));
        he533.Patch(before, prefix: new HarmonyMethod(typeof(SelfTest), nameof(KeepEpicTestTooltip)));

        // When the static sheet exists it is forced active and placed at 55% of the screen width
        // and 80% of its height, e.g. (1056, 864) on 1920x1080, wherever the slot lies.
        if ((bool)(UnityEngine.Object)UITooltip.m_tooltip)
        {
          UITooltip.m_tooltip.SetActive(true);
          UITooltip.m_tooltip.transform.position =
            new Vector3(Screen.width * 0.55f, Screen.height * 0.8f, 0f);
        }
        yield return W(0.8f);

        GameObject sheet = UITooltip.m_tooltip;
        // Passing true also searches inactive children for Bkg; with no sheet, body stays null and
        // the check fails.
        RectTransform body = sheet
          ? sheet.GetComponentsInChildren<RectTransform>(true).FirstOrDefault(t => t.name == "Bkg")
          : null;
        Type wrapper = AccessTools.TypeByName("EpicLoot.TooltipBox");
        Component box = sheet && wrapper != null ? sheet.GetComponentInChildren(wrapper, true) : null;
        // With no wrapper component the width reads 0 and fails. The 399.5 threshold is the
        // natural 400 less the 0.5 px tolerance, so 399.6 passes and 399.4 fails.
        float width = box ? ((RectTransform)box.transform).rect.width : 0f;
        Check(body != null && box != null && width >= 399.5f,
          $"t1766 real EpicLoot fitted window width={width:0.0}, PoV body={body?.rect.width:0.0}, natural={400f:0.0}", ref bad);
        Check(ItemTooltip.AffixProbe(item).Count > 0,
          "t1766 real EpicLoot enchantments remain visible in item sheet", ref bad);
        yield return Shot("epicloot-ancient-tooltip", 0.5f);
      }
      finally
      {
        // Unpatching first means the HideTooltip call just after it runs without the test prefix.
        he533.UnpatchSelf();
        UITooltip.HideTooltip();
        gui.Hide();
      }
      // t1705 -- a chest must be openable and closable over and over. `Container.Interact`
      // sets `m_currentContainer`, and nothing ever cleared it on close, so the first
      // failed open left the inventory half-unlisted for the rest of the session.
      GiveRaw(p, "Wood");
      GameObject chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"),
        p.transform.position + p.transform.forward * 2f, Quaternion.identity);
      yield return W(0.5f);
      try
      {
        // The player is recorded as creator of the chest before any Interact call.
        chest.GetComponent<Piece>().SetCreator(p.GetPlayerID(),
          Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        int opened = 0;
        // Each of the 12 rounds calls Interact, waits, counts an open if the inventory is visible,
        // then hides it; a single failed open leaves 11 and fails the check.
        for (int i = 0; i < 12; i++)
        {
          chest.GetComponent<Container>().Interact(p, false, false);
          yield return W(0.2f);
          if (InventoryGui.IsVisible()) opened++;
          gui.Hide();
          yield return W(0.2f);
        }
        // Reopening with no container checks that m_currentContainer was cleared and that the
        // inventory still shows after the cycles.
        gui.Show(null);
        yield return W(0.4f);
        Check(opened == 12 && gui.m_currentContainer == null && InventoryGui.IsVisible(),
          $"t1705 native chest open/close cycles={opened}/12; inventory usable with no stale container", ref bad);
        yield return Shot("inventory-after-chest-cycles", ArenaBumpsMax);
        gui.Hide();
      }
      finally
      {
        // The chest is removed through ZNetScene whether or not the cycles completed.
        ZNetScene.instance.Destroy(chest);
      }
      Clear(p);
      Rows(Array.Empty<Mod>());
      Line($"  epic533: {(bad == 0 ? "OK" : bad + " problem(s)")}");
      Line($"  errors: {ErrStop()}");
    }

    // t1439 -- one death each with "keep equipment", with "delete unequipped items"
    // and with neither key set; the grave each death leaves is read back, and the
    // world keys are restored afterwards.
    private static IEnumerator Equip1020Step(Player p)
    {
      ErrStart();
      int bad = 0;
      Inventory inv = p.GetInventory();
      ZoneSystem zs = ZoneSystem.instance;
      // Both world keys are read before any change so the finally can restore them exactly,
      // whichever death case fails.
      bool keepsDefault = zs.GetGlobalKey((GlobalKeys)19);
      bool hardcoreDefault = zs.GetGlobalKey((GlobalKeys)21);
      // Falls back to PT_Ring_Fire when PT_Ring_Physical is not in the object database; every
      // later lookup uses ringId.
      string ringId = ObjectDB.instance.GetItemPrefab("PT_Ring_Physical") != null
        ? "PT_Ring_Physical" : "PT_Ring_Fire";
      try
      {
        Inventory grave = null;

        // ---- keep equipment: the ring stays on the body, not in the grave ----
        SetKey((GlobalKeys)21, false);
        SetKey((GlobalKeys)19, true);
        yield return Outfit(p, ringId);
        bool inCell = Cell(p, PassiveTree.Gear.Slot.Ring0) == ringId;
        // Snapshotting the existing tombstones lets NewGrave single out the grave this death
        // creates.
        List<TombStone> before = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList();
        yield return DieAndRespawn(p);
        TombStone tomb = NewTombStone(before);
        // A missing grave gives a null inventory, which reads as the ring not being in the grave.
        grave = tomb ? tomb.GetComponent<Container>().GetInventory() : null;
        bool onBody = inv.GetAllItems().Any(i => PassiveTree.Gear.State.Prefab(i) == ringId);
        bool inGrave = grave != null && grave.GetAllItems().Any(i => PassiveTree.Gear.State.Prefab(i) == ringId);
        bool helmetStays = inv.GetAllItems().Any(i => PassiveTree.Gear.State.Prefab(i) == "HelmetBronze");
        Check(inCell && onBody && !inGrave && helmetStays,
          $"t1439 keep equipment: ring in its cell {inCell}, stays on the body {onBody}, in the grave {inGrave}, helmet stays {helmetStays} (expected True, True, False, True)", ref bad);
        // Each grave is destroyed after it is read, so the three deaths do not leave graves piling
        // up.
        if (tomb) ZNetScene.instance.Destroy(tomb.gameObject);

        // ---- "Delete unequipped items too" is the OTHER fork, not a special case ----
        SetKey((GlobalKeys)19, false);
        SetKey((GlobalKeys)21, true);
        // Outfit runs again before each death so every case starts from the same gear.
        yield return Outfit(p, ringId);
        before = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList();
        yield return DieAndRespawn(p);
        tomb = NewTombStone(before);
        grave = tomb ? tomb.GetComponent<Container>().GetInventory() : null;
        inGrave = grave != null && grave.GetAllItems().Any(i => PassiveTree.Gear.State.Prefab(i) == ringId);
        Check(inGrave, $"t1439 delete unequipped: ring in the grave {inGrave} (expected True; before it was deleted with the backpack)", ref bad);
        if (tomb) ZNetScene.instance.Destroy(tomb.gameObject);

        // ---- the default is unchanged: a grave holds the helmet, the belt, the ring and the arrows ----
        SetKey((GlobalKeys)21, false);
        yield return Outfit(p, ringId);
        before = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList();
        yield return DieAndRespawn(p);
        tomb = NewTombStone(before);
        grave = tomb ? tomb.GetComponent<Container>().GetInventory() : null;
        if (grave == null) { Check(false, "t1439 default: no grave made", ref bad); }
        else
        {
          var held = new[] { "HelmetBronze", "BeltStrength", ringId, "ArrowWood" };
          // fullGrave needs all four prefabs in the grave; one missing item makes it false.
          bool fullGrave = held.All(id => grave.GetAllItems().Any(i => PassiveTree.Gear.State.Prefab(i) == id));
          // The fromGrave flag is set only around MoveAll and reset in a finally, so it cannot
          // stay on if the move throws.
          Traverse fromGrave = Traverse.Create(AccessTools.TypeByName("PassiveTree.Gear.Death")).Field("fromGrave");
          fromGrave.SetValue(true);
          try { inv.MoveAll(grave); }
          finally { fromGrave.SetValue(false); }
          yield return W(1.5f);
          var wornHelmet = PassiveTree.Gear.EquipRows.At(p, PassiveTree.Gear.Slot.Helmet);
          Check(fullGrave && Cell(p, PassiveTree.Gear.Slot.Ring0) == ringId &&
                Cell(p, PassiveTree.Gear.Slot.Arrow0) == "ArrowWood" &&
                Cell(p, PassiveTree.Gear.Slot.Helmet) == "HelmetBronze" &&
                wornHelmet != null && p.IsItemEquiped(wornHelmet) &&
                held.All(id => p.GetInventory().GetAllItems().Any(i => PassiveTree.Gear.State.Prefab(i) == id)),
            $"t1439 default: grave held helmet/belt/ring/arrows {fullGrave}; back: ring cell {Cell(p, PassiveTree.Gear.Slot.Ring0)}, arrow cell {Cell(p, PassiveTree.Gear.Slot.Arrow0)}, helmet {Cell(p, PassiveTree.Gear.Slot.Helmet)} worn {wornHelmet != null && p.IsItemEquiped(wornHelmet)}, belt cell {Cell(p, PassiveTree.Gear.Slot.Belt)}, on the ground {held.Sum(id => Gone(p, id))} (expected all back, 0)", ref bad);
          if (tomb) ZNetScene.instance.Destroy(tomb.gameObject);
        }
      }
      finally
      {
        // Restores the keys read at the start, even when a case above threw.
        SetKey((GlobalKeys)19, keepsDefault);
        SetKey((GlobalKeys)21, hardcoreDefault);
      }
      yield return Outfit(p, ringId);

      // ---- the rows attach only once a real body has spawned ----
      int before3 = inv.GetAllItems().Count;
      string stash = p.m_customData.TryGetValue("invrows", out string rowsText) ? rowsText : "";
      // The row count comes from the invrows custom-data entry; "6" gives 6, while a missing or
      // unparsable entry falls back to 4.
      int rows = int.TryParse(stash, out int rowsNow) ? rowsNow : 4;
      // Detaching and then resizing the inventory rebuilds it with no rows attached; the
      // one-second wait gives the rows time to attach again before Owns is checked.
      PassiveTree.Gear.EquipRows.Detach();
      p.SetInventorySize(rows);
      yield return W(1f);
      ItemDrop.ItemData helmet = PassiveTree.Gear.EquipRows.At(p, PassiveTree.Gear.Slot.Helmet);
      // Gone counts each prefab lying on the ground; any dropped helmet, arrows or ring fails the
      // check.
      int onGround = Gone(p, "HelmetBronze") + Gone(p, "ArrowWood") + Gone(p, ringId);
      Check(PassiveTree.Gear.EquipRows.Owns(inv) && inv.GetAllItems().Count == before3 &&
            onGround == 0 &&
            helmet != null && p.IsItemEquiped(helmet) &&
            Cell(p, PassiveTree.Gear.Slot.Arrow0) == "ArrowWood",
        $"t1440 rows not attached at spawn: attached now {PassiveTree.Gear.EquipRows.Owns(inv)}, items {before3} -> {inv.GetAllItems().Count}, on the ground {onGround}, helmet worn in its cell {helmet != null && p.IsItemEquiped(helmet)}, arrows {Cell(p, PassiveTree.Gear.Slot.Arrow0)} (expected True, same, 0, True, ArrowWood)", ref bad);
      Clear(p);
      Rows(Array.Empty<Mod>());

      // ---- hammer-remove of an owned training dummy must succeed ----
      var dummyPrefab = ZNetScene.instance.GetPrefab("piece_TrainingDummy");
      if (dummyPrefab == null)
      {
        Line("  t1444: SKIP, no piece_TrainingDummy in this game");
      }
      else
      {
        Vector3 fw = Fw(p);
        // The dummy goes three units along Fw(p), is dropped to the solid ground height when one
        // is found, and is turned to face back toward the player.
        Vector3 dummyPos = p.transform.position + fw * 3f;
        if (zs.GetSolidHeight(dummyPos, out float ground, 1000)) dummyPos.y = ground;
        GameObject go = UnityEngine.Object.Instantiate(dummyPrefab, dummyPos, Quaternion.LookRotation(-fw));
        yield return W(0.8f);
        Piece piece = go.GetComponent<Piece>();
        Character training = go.GetComponentInChildren<Character>();
        // Both the m_canBeRemoved field and the CanBeRemoved method must allow removal.
        bool removable = piece != null && piece.m_canBeRemoved && piece.CanBeRemoved();

        // Removal raycasts with the player's `m_removeRayMask` from the camera,
        // so drive the real entry point under the same aim.
        Traverse pt = Traverse.Create(p);
        // The old m_noPlacementCost value is saved and written back in the finally, so the forced
        // true lasts only for this removal.
        bool noPlacementCost = pt.Field("m_noPlacementCost").GetValue<bool>();
        pt.Field("m_noPlacementCost").SetValue(true);
        bool removed = false;
        try
        {
          Transform cam = GameCamera.instance.transform;
          Vector3 target = training != null ? training.GetCenterPoint() : go.transform.position + Vector3.up;
          // The camera moves to the player's eye and aims at the dummy's center point, or one unit
          // above its root when no Character is found.
          cam.position = p.m_eye.position;
          cam.rotation = Quaternion.LookRotation(target - cam.position);
          int mask = pt.Field("m_removeRayMask").GetValue<int>();
          // This raycast only feeds the logged line below; it does not decide the result.
          bool hits = Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, mask);
          Line($"  t1444 camera ray hits {(hits ? hit.collider.name + " (layer " + LayerMask.LayerToName(hit.collider.gameObject.layer) + "), piece " + (hit.collider.GetComponentInParent<Piece>() == piece) : "nothing")}");
          Line($"  t1444 gates: canBeRemoved {piece?.m_canBeRemoved}, no-build zone {Location.IsInsideNoBuildLocation(go.transform.position)}, private area ok {PrivateArea.CheckAccess(go.transform.position, 0f, false, false)}, CanBeRemoved {piece?.CanBeRemoved()}");
          // No-build locations refuse every remove, owner included, for reasons
          // unrelated to the player-set piece -- switch that check off just for
          // this press and put it back.
          Harmony he1444 = new Harmony("pov.selftest.t1444");
          he1444.Patch(AccessTools.Method(typeof(Location), nameof(Location.IsInsideNoBuildLocation)), prefix: new HarmonyMethod(typeof(SelfTest), nameof(NoBuildOff)));
          try
          {
            // RemovePiece is private and takes no arguments; its bool result becomes the removed
            // flag.
            removed = (bool)AccessTools.Method(typeof(Player), "RemovePiece").Invoke(p, null);
          }
          finally
          {
            he1444.UnpatchSelf();
          }
        }
        finally
        {
          pt.Field("m_noPlacementCost").SetValue(noPlacementCost);
        }
        yield return W(1.5f);
        // Counts as gone when the object is destroyed, has no Character, or that Character is
        // dead.
        bool dummyGone = go == null || training == null || training.IsDead();
        Check(removable && removed && dummyGone, $"t1444 hammer remove on the training dummy: removable {removable}, RemovePiece did it {removed}, dummy gone {dummyGone} (expected True, True, True)", ref bad);
        // Removes any dummy still standing, so later steps start without it.
        if (go != null) ZNetScene.instance.Destroy(go);
      }
      Clear(p);
      Rows(Array.Empty<Mod>());
      Line($"  equip1020: {(bad == 0 ? "OK" : bad + " problem(s)")}");
      Line($"  errors: {ErrStop()}");

      // Local helper that maps a bool onto setting or removing a world key on the captured
      // ZoneSystem.
      void SetKey(GlobalKeys key, bool on)
      {
        if (on) zs.SetGlobalKey(key);
        else zs.RemoveGlobalKey(key);
      }
    }

    // The prefab name in the player's equipment cell, or "" when the cell is empty.
    private static string Cell(Player p, PassiveTree.Gear.Slot slot)
    {
      ItemDrop.ItemData it = PassiveTree.Gear.EquipRows.At(p, slot);
      return it != null ? PassiveTree.Gear.State.Prefab(it) : "";
    }

    // How many drops of the prefab lie on the ground.
    private static int Gone(Player p, string prefab) =>
      UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
        .Count(d => d.m_itemData != null && PassiveTree.Gear.State.Prefab(d.m_itemData) == prefab);
  }
}
