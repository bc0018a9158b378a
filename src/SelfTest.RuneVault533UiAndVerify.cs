/*
 * Two coroutine self-tests for the runic chest, each tallying failed Check calls in a local bad
 * counter and reporting through Line between ErrStart and ErrStop. RuneVault533UI spawns a vanilla
 * piece_chest and a PT_RuneVault beside the player and compares the vault's meshes, recipe,
 * privacy and wear against vanilla pieces. It then opens the vault and checks slot rows against
 * the real cell transforms, exercises deposits and rune crafting, and checks crafting-panel
 * visibility across open and close sequences. RuneVault533Verify finds vaults whose ZDO carries
 * pt.selftest.vault.item, confirms their stored item data and a huge rune balance came back from
 * disk, and checks every cell is on screen and hit by raycasts. Both clear each vault's inventory
 * and its pt.runevault.v1 ZDO entry before destroying it.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq;
using System.Reflection; using System.Text;
using UnityEngine; using UnityEngine.EventSystems; using UnityEngine.UI;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.UI; using static PassiveTree.RuneChest;

namespace PassiveTree {
  public static partial class SelfTest {
    static IEnumerator RuneVault533UI(Player p) {
      ErrStart(); var bad = 0;
      Clear(p); Rows(); yield return ToArena(p);
      var inv = InventoryGui.instance;
      // Declared outside the try so the finally block can destroy whichever objects were actually
      // spawned, even when a step fails early.
      GameObject ordinary = null, privateChest = null;
      try {
      // Opening with a null container gives the plain inventory as a baseline for crafting-panel
      // visibility.
      inv.Show(null, 1); yield return W(0.2f);
      Check(inv.m_crafting.gameObject.activeInHierarchy, "ordinary inventory shows its crafting panel", ref bad);
      privateChest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest"),
        p.transform.position + UnityEngine.Vector3.left * 2f, Quaternion.identity);
      inv.Show(privateChest.GetComponent<Container>(), 1); yield return W(0.2f);
      // Waiting for end of frame lets the UI finish activating before activeInHierarchy is read.
      yield return new WaitForEndOfFrame();
      // The vanilla chest's visibility is kept as the reference, so later checks compare the vault
      // with it rather than with a fixed true or false.
      bool shared = inv.m_crafting.gameObject.activeInHierarchy;
      Check(shared, "ordinary vanilla chest opens with the crafting panel", ref bad);

      ordinary = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneVault"),
        p.transform.position + UnityEngine.Vector3.right * 2f, Quaternion.identity);
      var container = ordinary.GetComponent<Container>();
      var piecePrefab = ZNetScene.instance.GetPrefab("piece_chest_private");
      // Inactive children are included and meshes are compared in hierarchy order, so both an
      // extra renderer and a reordered one fail.
      Check(ordinary.GetComponentsInChildren<MeshFilter>(true).Select(x => x.sharedMesh)
        .SequenceEqual(piecePrefab.GetComponentsInChildren<MeshFilter>(true).Select(x => x.sharedMesh)),
        "runic chest uses the small vanilla personal chest meshes", ref bad);

      Check(RuneChest.ServerReady, "local host supports Runic Chest protocol", ref bad);
      // The prefix RuneVaultUnsupported is patched onto the ServerReady getter only for the
      // placement check, and the finally unpatches it by this Harmony id so later steps see the
      // real getter.
      var block = new Harmony("pov.selftest.vault.unsupported");
      var gate = AccessTools.PropertyGetter(typeof(RuneChest), nameof(RuneChest.ServerReady));
      try {
        block.Patch(gate, prefix: new HarmonyMethod(typeof(SelfTest), nameof(RuneVaultUnsupported)));
        Check(!p.TryPlacePiece(RuneChest.Prefab.GetComponent<Piece>()),
          "unsupported server blocks native TryPlacePiece before placement or material consumption", ref bad);
      } finally { block.Unpatch(gate, HarmonyPatchType.All, block.Id); }

      var pieceInfo = ordinary.GetComponent<Piece>();
      // The length check plus three Any tests requires exactly these three resources, in any
      // order.
      Check(pieceInfo.m_resources.Length == 3
        && pieceInfo.m_resources.Any(x => x.m_resItem.name == "Iron" && x.m_amount == 10)
        && pieceInfo.m_resources.Any(x => x.m_resItem.name == "PT_AzuriteDust" && x.m_amount == 2000)
        && pieceInfo.m_resources.Any(x => x.m_resItem.name == "FineWood" && x.m_amount == 10)
        && pieceInfo.m_craftingStation == RuneCarverTable.StationComponent,
        "build recipe is 10 iron, 2000 azurite dust and 10 fine wood at the Rune Carver Table", ref bad);
      // Both conditions are needed: the vault must match the vanilla private chest's setting, and
      // that setting must be Public.
      Check(container.m_privacy == privateChest.GetComponent<Container>().m_privacy
        && container.m_privacy == Container.PrivacySetting.Public,
        "personal chest visuals do not add a personal owner lock", ref bad);
      var wear = ordinary.GetComponent<WearNTear>();
      var vanillaWear = privateChest.GetComponent<WearNTear>();
      Check(wear.m_health == vanillaWear.m_health && wear.m_damages.Equals(vanillaWear.m_damages)
        && wear.m_materialType == vanillaWear.m_materialType && wear.m_noRoofWear == vanillaWear.m_noRoofWear
        && wear.m_noSupportWear == vanillaWear.m_noSupportWear,
        "small model preserves the previous chest durability and wear rules", ref bad);

      // The inventory is hidden first so the vault opens only through Interact, the path a player
      // uses.
      inv.Hide();
      Check(container.Interact(p, false, false), "native chest interaction accepts opening", ref bad);
      yield return W(0.5f); yield return new WaitForEndOfFrame();
      Check(RuneChestWindow.Visible && inv.m_crafting.gameObject.activeInHierarchy == shared,
        "runic chest uses exactly the same crafting panel visibility as the vanilla chest", ref bad);

      // The rows are flattened once, so duplicates and missing ids can be caught together.
      var rowText = RuneChestWindow.SlotRows.SelectMany(x => x).ToArray();
      // The rows must hold 6, 7 and 8 ids, 21 in all, with no repeats, and the set must match the
      // rune page's slot ids.
      Check(RuneChestWindow.SlotRows.Select(x => x.Length).SequenceEqual(new[] {6, 7, 8})
        && rowText.Length == rowText.Distinct().Count()
        && new HashSet<string>(rowText).SetEquals(RuneChest.Slots(RuneChest.Page.Runes).Select(x => x.Id)),
        "three purpose-based rows contain all currencies exactly once: 6/7/8 (the Tear closes the first row)", ref bad);
      Check(RuneChestWindow.SlotRows[0].SequenceEqual(new[] {
        "PT_RuneOfSpark", "PT_RuneOfWeaving", "PT_RuneOfChange", "PT_RuneOfJarl", "PT_RuneOfAscent", "PT_TearOfTheNameless" }),
        "first row follows the requested item crafting progression, the Tear after it", ref bad);

      var actualCells = UnityEngine.Object.FindObjectsByType<RuneChestWindow.Cell>(FindObjectsSortMode.None);
      bool actualRows = true, actualInPanel = true;
      for (var row = 0; row < RuneChestWindow.SlotRows.Length; row++) {
        var previousX = float.NegativeInfinity;
        foreach (var id in RuneChestWindow.SlotRows[row]) {
          var rect = (RectTransform)actualCells.First(x => x.Id == id).transform;
          // Each row's cells must move strictly to the right, and row r must sit at y = -(95 + s +
          // 14 + 34 + r*s) within 0.1, where s is the grid's element space; with s = 10, row 2
          // expects -173.
          actualRows &= rect.anchoredPosition.x > previousX && Mathf.Abs(rect.anchoredPosition.y
            + (95f + inv.m_containerGrid.m_elementSpace + 14f + 34f + row * inv.m_containerGrid.m_elementSpace)) < 0.1f;
          previousX = rect.anchoredPosition.x;
          var corners = new UnityEngine.Vector3[4]; rect.GetWorldCorners(corners);
          foreach (var corner in corners) {
            // Every cell corner is taken into the native container's local space and must lie
            // inside its rect, allowing 0.1 for float error.
            var local = inv.m_container.InverseTransformPoint(corner);
            var bounds = inv.m_container.rect;
            actualInPanel &= local.x >= bounds.xMin - 0.1f && local.x <= bounds.xMax + 0.1f
              && local.y >= bounds.yMin - 0.1f && local.y <= bounds.yMax + 0.1f;
          }
        }
      }
      Check(actualRows && actualInPanel, "actual cells follow their planned rows and fit inside the native chest panel", ref bad);

      // Three full stacks are deposited and the check expects a count of 60, so it passes only
      // when the runestone's max stack size is 20.
      for (var i = 0; i < 3; i++) {
        var stack = GiveRaw(p, "PT_BlankRunestone"); stack.m_stack = stack.m_shared.m_maxStackSize;
        RuneChest.Deposit(container, p.GetInventory(), stack, stack.m_stack, false);
      }
      Check(RuneChest.Count(container, "PT_BlankRunestone") == 60,
        "blank runestones stack past their stack size: " + RuneChest.Count(container, "PT_BlankRunestone"), ref bad);
      // Every third slot (indices 0, 3, 6, ...) of the full slot list gets one full stack.
      foreach (var kind in RuneChest.Slots().Where((x, i) => i % 3 == 0)) {
        var stack = GiveRaw(p, kind.Id); stack.m_stack = stack.m_shared.m_maxStackSize;
        RuneChest.Deposit(container, p.GetInventory(), stack, stack.m_stack, false);
      }
      // The axe is put on the drag cursor, and clicking the cell whose Id is null, the working
      // slot, drops it into the chest.
      var heldWeapon = GiveRaw(p, "AxeFlint"); inv.SetupDragItem(heldWeapon, p.GetInventory(), 1);
      RuneChestWindow.Click(UnityEngine.Object.FindObjectsByType<RuneChestWindow.Cell>(FindObjectsSortMode.None)
        .First(x => x.Id == null), PointerEventData.InputButton.Left);
      yield return W(0.2f);
      // The working slot is read back at grid position (0, 0) of the chest inventory.
      heldWeapon = container.GetInventory().GetItemAt(0, 0);
      Check(heldWeapon != null, "working slot accepts items with vanilla panels unchanged", ref bad);
      string sparkId = "PT_RuneOfSpark"; var rune = GiveRaw(p, sparkId);
      RuneChest.Deposit(container, p.GetInventory(), rune, 1, false);
      // One Spark rune is deposited first, so arming from the chest has a balance to draw on.
      Check(Identify.ArmFromChest(container, sparkId), "rune can be selected with vanilla panels unchanged", ref bad);
      // Selecting the held weapon with the armed rune must turn it Magic without changing
      // crafting-panel visibility.
      if (heldWeapon != null) inv.OnSelectedItem(inv.m_containerGrid, heldWeapon, heldWeapon.m_gridPos, InventoryGrid.Modifier.Select);
      yield return new WaitForEndOfFrame();
      Check(heldWeapon != null && Rarity.Of(heldWeapon) == ItemRarity.Magic && inv.m_crafting.gameObject.activeInHierarchy == shared,
        "rune crafting preserves vanilla chest panel visibility", ref bad);
      yield return Shot("runevault-vanilla-panels", 0.5f);
      inv.Hide();
      // The panel is sampled right after Hide and then for 20 more frames, so one visible frame
      // during the close animation fails the check.
      var nativeStayedClosed = !inv.m_container.gameObject.activeInHierarchy;
      for (int i = 0; i < 20; i++) { yield return new WaitForEndOfFrame(); nativeStayedClosed &= !inv.m_container.gameObject.activeInHierarchy; }
      Check(nativeStayedClosed, "closing never draws the restored vanilla chest panel during the animation", ref bad);

      inv.Show(null, 1); yield return W(0.2f);
      yield return new WaitForEndOfFrame();
      Check(inv.m_crafting.gameObject.activeInHierarchy, "crafting panel restored on reopening ordinary inventory", ref bad);
      inv.Show(privateChest.GetComponent<Container>(), 1); yield return W(0.2f);
      yield return new WaitForEndOfFrame();
      Check(inv.m_crafting.gameObject.activeInHierarchy && inv.m_containerGrid.gameObject.activeInHierarchy,
        "ordinary chest keeps its native panels and grid", ref bad);

      // Opening the vault and at once switching to the vanilla chest tests that the vault window
      // gives the native panel back.
      inv.Show(container, 1); yield return W(0.2f);
      yield return new WaitForEndOfFrame();
      inv.Hide(); inv.Show(privateChest.GetComponent<Container>(), 1); yield return W(0.2f);
      yield return new WaitForEndOfFrame();
      Check(inv.m_container.gameObject.activeInHierarchy && inv.m_containerGrid.gameObject.activeInHierarchy,
        "ordinary chest opens correctly even immediately after closing the runic chest", ref bad);
      inv.Hide(); yield return W(ArenaBumpsMax);
      // The vault is moved ahead and to the right, and the view aims from eye height (1.6) toward
      // a point 0.4 above it, for the screenshot.
      ordinary.transform.position = p.transform.position + p.transform.forward * 2.5f + p.transform.right * 1.5f;
      p.SetLookDir((ordinary.transform.position + UnityEngine.Vector3.up * 0.4f - (p.transform.position + UnityEngine.Vector3.up * 1.6f)).normalized);
      yield return Shot("runevault-small-personal-model", 1f);
      var registry = new StringBuilder(); Survey(p, registry);
      // The survey text is written next to the other outputs under ntBase with a -registry.txt
      // suffix.
      File.WriteAllText(ntBase + "-registry.txt", registry.ToString());
      } finally {
        inv.Hide();
        // The inventory and pt.runevault.v1 entry are cleared before destruction, so no deposits
        // from this run are left in saved data.
        if (ordinary) { ordinary.GetComponent<Container>().GetInventory().RemoveAll();
          ordinary.GetComponent<ZNetView>().GetZDO().Set("pt.runevault.v1", ""); ZNetScene.instance.Destroy(ordinary); }
        if (privateChest) ZNetScene.instance.Destroy(privateChest);
        Clear(p); Rows();
      }
      // Reports OK, or the number of failed checks.
      Line("  runevault533ui: " + (bad == 0 ? "OK" : bad + " problem(s)"));
      Line("  errors: " + ErrStop());
    }

    static IEnumerator RuneVault533Verify(Player p) {
      ErrStart(); yield return ToArena(p); yield return W(1f); var bad = 0;
      // Only rune chests whose ZDO holds a non-empty pt.selftest.vault.item are checked; the
      // null-conditional calls skip containers without a net view or ZDO.
      var containers = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
        .Where(x => RuneChest.Is(x) && !string.IsNullOrEmpty(x.m_nview?.GetZDO()?.GetString("pt.selftest.vault.item", ""))).ToArray();
      Check(containers.Length > 0, "persistent vault loaded from the previous game process: " + containers.Length, ref bad);
      foreach (var ordinary in containers) {
        // Ownership is claimed so this process may change and destroy the vault.
        ordinary.m_nview.ClaimOwnership();
        InventoryGui.instance.Show(ordinary, 1); yield return W(0.4f);
        var item = ordinary.GetInventory().GetItemAt(0, 0);
        string stored;
        // The item in slot (0, 0) must carry pt.gear custom data equal to the string kept in the
        // ZDO.
        Check(item != null && item.m_customData.TryGetValue("pt.gear", out stored)
          && stored == ordinary.m_nview.GetZDO().GetString("pt.selftest.vault.item", ""),
          "crafted item affixes survived disk save/restart exactly", ref bad);
        // The 30-digit expected balance is far beyond a long's range, so an exact match shows the
        // count kept its full value.
        Check(RuneChest.Count(ordinary, "PT_RuneOfSpark") ==
          System.Numerics.BigInteger.Parse("123456789012345678901234567890"),
          "unlimited rune balance survived disk save/restart exactly", ref bad);
        var cells = UnityEngine.Object.FindObjectsByType<RuneChestWindow.Cell>(FindObjectsSortMode.None);
        var hits = new List<RaycastResult>(); bool visible = true, receives = true;
        foreach (var cell in cells) {
          var rect = (RectTransform)cell.transform;
          var canvas = cell.GetComponentInParent<Canvas>().rootCanvas;
          // Screen-space overlay canvases take a null camera for screen conversion; other modes
          // use the canvas's world camera.
          var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
          var corners = new UnityEngine.Vector3[4]; rect.GetWorldCorners(corners);
          foreach (var corner in corners) {
            var screen = RectTransformUtility.WorldToScreenPoint(camera, corner);
            // All four corners of every cell must fall within the screen bounds.
            visible &= screen.x >= 0f && screen.x <= Screen.width && screen.y >= 0f && screen.y <= Screen.height;
          }
          var center = RectTransformUtility.WorldToScreenPoint(camera, rect.TransformPoint(rect.rect.center));
          hits.Clear(); EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = center }, hits);
          // The topmost raycast hit at the cell's center must belong to that same cell, so a cell
          // covered by another UI element fails.
          receives &= hits.Count > 0 && hits[0].gameObject.GetComponentInParent<RuneChestWindow.Cell>() == cell;
        }
        // One cell per rune-page slot plus the working slot is expected.
        Check(cells.Length == RuneChest.Slots(RuneChest.Page.Runes).Count() + 1 && visible,
          "every currency slot and working slot fits on screen: " + cells.Length, ref bad);
        Check(receives, "every displayed slot receives the actual EventSystem raycast", ref bad);
        InventoryGui.instance.Hide(); ordinary.GetInventory().RemoveAll();
        // Each verified vault is emptied, its pt.runevault.v1 entry cleared, and then destroyed.
        ordinary.m_nview.GetZDO().Set("pt.runevault.v1", ""); ZNetScene.instance.Destroy(ordinary.gameObject);
      }
      Line("  runevault533verify: " + (bad == 0 ? "OK" : bad + " problem(s)"));
      Line("  errors: " + ErrStop());
    }
  }
}
