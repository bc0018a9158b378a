/*
 * Two coroutine self-tests for the runic chest vault. RuneVaultDriver spawns a vanilla chest and a
 * vault beside the player, compares their meshes, recipe, privacy and durability, then opens the
 * vault through native interaction and checks its slot layout, bulk deposits, working slot, rune
 * arming and panel visibility while switching between chests. RuneVaultVerify expects vaults saved
 * by an earlier game process and checks that their stored item and rune balance survived, and that
 * every cell is on screen and reachable by raycast. Both record failures through Gek into an St
 * counter and report between ErrStart and ErrStop.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        /// <summary>
        /// Steps run in a fixed order, each yield letting the UI settle before the next assertion
        /// reads it.
        /// </summary>
        public static IEnumerator RuneVaultDriver(Player p)
        {
            ErrStart();
            // Failure tally shared by every Gek call below and printed in the final report line.
            var s = new St { bad = 0 };
            Clear(p); Rows();
            // The arena move must finish before any chest is spawned near the player.
            yield return ToArena(p);
            var inventory = InventoryGui.instance;
            // Declared outside the try so the finally can destroy whichever objects were created,
            // even if a later step throws or the coroutine is stopped.
            GameObject plainChest = null, vault = null;
            try
            {
                inventory.Show(null);
                yield return W(0.2f);
                // This is the baseline: the plain inventory, with no container, should show
                // crafting.
                Gek(inventory.m_crafting.gameObject.activeInHierarchy, "ordinary inventory shows its crafting panel", s);
                plainChest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest"), p.transform.position + Vector3.left * 2f, Quaternion.identity);
                inventory.Show(plainChest.GetComponent<Container>());
                yield return W(0.2f);
                // Waiting for end of frame lets activation changes made during the frame land
                // before panel state is read.
                yield return new WaitForEndOfFrame();
                // The vanilla chest's crafting-panel state is recorded rather than assumed, and
                // the vault checks below compare against it.
                var plainPanelActive = inventory.m_crafting.gameObject.activeInHierarchy;
                Gek(plainPanelActive, "ordinary vanilla chest opens with the crafting panel", s);
                vault = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneVault"), p.transform.position + Vector3.right * 2f, Quaternion.identity);
                var container = vault.GetComponent<Container>();
                var regular = ZNetScene.instance.GetPrefab("piece_chest_private");
                // Meshes are compared in child order, inactive children included, so any extra,
                // missing or reordered mesh fails.
                Gek(vault.GetComponentsInChildren<MeshFilter>(true).Select(x => x.sharedMesh).SequenceEqual(regular.GetComponentsInChildren<MeshFilter>(true).Select(x => x.sharedMesh)), "runic chest uses the small vanilla personal chest meshes", s);
                Gek(RuneChest.ServerReady, "local host supports Runic Chest protocol", s);
                // Its own Harmony id means the unpatch below removes only this prefix and leaves
                // other patches on the getter alone.
                var unsupported = new Harmony("pov.selftest.vault.unsupported");
                var server = AccessTools.PropertyGetter(typeof(RuneChest), nameof(RuneChest.ServerReady));
                try
                {
                    // With the RuneVaultUnsupported prefix attached, placement is expected to
                    // fail; the finally restores the real getter before any later step runs.
                    unsupported.Patch(server, prefix: new HarmonyMethod(typeof(SelfTest), nameof(RuneVaultUnsupported)));
                    Gek(!p.TryPlacePiece(RuneChest.Prefab.GetComponent<Piece>()), "unsupported server blocks native TryPlacePiece before placement or material consumption", s);
                }
                finally { unsupported.Unpatch(server, HarmonyPatchType.All, unsupported.Id); }
                var piece = vault.GetComponent<Piece>();
                // Exactly three resources, each matched by name and amount in any order, plus the
                // required crafting station.
                Gek(piece.m_resources.Length == 3 && piece.m_resources.Any(x => x.m_resItem.name == "Iron" && x.m_amount == 10) && piece.m_resources.Any(x => x.m_resItem.name == "PT_AzuriteDust" && x.m_amount == 2000) && piece.m_resources.Any(x => x.m_resItem.name == "FineWood" && x.m_amount == 10) && piece.m_craftingStation == RuneCarverTable.StationComponent, "build recipe is 10 iron, 2000 azurite dust and 10 fine wood at the Rune Carver Table", s);
                // Privacy must both match the vanilla chest and be Public.
                Gek(container.m_privacy == plainChest.GetComponent<Container>().m_privacy && container.m_privacy == Container.PrivacySetting.Public, "personal chest visuals do not add a personal owner lock", s);
                var wear = vault.GetComponent<WearNTear>(); var plainWear = plainChest.GetComponent<WearNTear>();
                Gek(wear.m_health == plainWear.m_health && wear.m_damages.Equals(plainWear.m_damages) && wear.m_materialType == plainWear.m_materialType && wear.m_noRoofWear == plainWear.m_noRoofWear && wear.m_noSupportWear == plainWear.m_noSupportWear, "small model preserves the previous chest durability and wear rules", s);

                // Hidden first so the vault opens from a closed state through its own Interact
                // path.
                inventory.Hide();
                Gek(container.Interact(p, false, false), "native chest interaction accepts opening", s);
                yield return W(0.5f);
                yield return new WaitForEndOfFrame();
                Gek(RuneChestWindow.Visible && inventory.m_crafting.gameObject.activeInHierarchy == plainPanelActive, "runic chest uses exactly the same crafting panel visibility as the vanilla chest", s);
                var actual = RuneChestWindow.SlotRows.SelectMany(x => x).ToArray();
                // The row lengths 5, 7 and 8 give 20 ids. The distinct count rejects duplicates,
                // and set equality with RuneChest.Slots() means no slot is missing or extra.
                Gek(RuneChestWindow.SlotRows.Select(x => x.Length).SequenceEqual(new[] { 5, 7, 8 }) && actual.Length == actual.Distinct().Count() && new HashSet<string>(actual).SetEquals(RuneChest.Slots().Select(x => x.Id)), "three purpose-based rows contain all currencies exactly once: 5/7/8", s);
                Gek(RuneChestWindow.SlotRows[0].SequenceEqual(new[] { "PT_RuneOfSpark", "PT_RuneOfWeaving", "PT_RuneOfChange", "PT_RuneOfJarl", "PT_RuneOfAscent" }), "first row follows the requested item crafting progression", s);

                // First throws if a planned id has no matching cell, so a missing cell aborts the
                // run instead of passing silently.
                var cells = UnityEngine.Object.FindObjectsByType<RuneChestWindow.Cell>(FindObjectsSortMode.None);
                bool aligned = true, contained = true;
                for (var row = 0; row < RuneChestWindow.SlotRows.Length; row++)
                {
                    // Reset for each row: x must rise strictly from left to right within a row.
                    var previousX = float.NegativeInfinity;
                    foreach (var id in RuneChestWindow.SlotRows[row])
                    {
                        var rect = (RectTransform)cells.First(x => x.Id == id).transform;
                        // The expected y is −(95 + space + 14 + row × space); with an element
                        // space of 70, row 0 sits at −179 and row 2 at −319, within ±0.1.
                        aligned &= rect.anchoredPosition.x > previousX && Mathf.Abs(rect.anchoredPosition.y + (95f + inventory.m_containerGrid.m_elementSpace + 14f + row * inventory.m_containerGrid.m_elementSpace)) < .1f;
                        previousX = rect.anchoredPosition.x;
                        // Each world corner is mapped into the container panel's local space and
                        // must lie inside its rect, with 0.1 of slack.
                        var world = new Vector3[4]; rect.GetWorldCorners(world);
                        foreach (var corner in world)
                        {
                            var local = inventory.m_container.InverseTransformPoint(corner);
                            var bounds = inventory.m_container.rect;
                            contained &= local.x >= bounds.xMin - .1f && local.x <= bounds.xMax + .1f && local.y >= bounds.yMin - .1f && local.y <= bounds.yMax + .1f;
                        }
                    }
                }
                Gek(aligned && contained, "actual cells follow their planned rows and fit inside the native chest panel", s);

                // Three full stacks are deposited. The check expects 60, which only passes if the
                // vault keeps a single count beyond one stack.
                for (var i = 0; i < 3; i++)
                {
                    var blank = GiveRaw(p, "PT_BlankRunestone"); blank.m_stack = blank.m_shared.m_maxStackSize;
                    RuneChest.Deposit(container, p.GetInventory(), blank, blank.m_stack);
                }
                Gek(RuneChest.Count(container, "PT_BlankRunestone") == 60L, "blank runestones stack past their stack size: " + RuneChest.Count(container, "PT_BlankRunestone"), s);
                // Every third slot (indices 0, 3, 6, …) gets one full stack.
                foreach (var kind in RuneChest.Slots().Where((x, i) => i % 3 == 0))
                {
                    var item = GiveRaw(p, kind.Id); item.m_stack = item.m_shared.m_maxStackSize;
                    RuneChest.Deposit(container, p.GetInventory(), item, item.m_stack);
                }
                var item2 = GiveRaw(p, "AxeFlint");
                inventory.SetupDragItem(item2, p.GetInventory(), 1);
                // The cell with a null Id is the working slot, and a left click drops the dragged
                // axe into it, so the axe is then read back from grid position 0,0.
                RuneChestWindow.Click(UnityEngine.Object.FindObjectsByType<RuneChestWindow.Cell>(FindObjectsSortMode.None).First(x => x.Id == null), PointerEventData.InputButton.Left);
                yield return W(0.2f);
                item2 = container.GetInventory().GetItemAt(0, 0);
                Gek(item2 != null, "working slot accepts items with vanilla panels unchanged", s);
                var rune = "PT_RuneOfSpark";
                // One Spark rune is deposited so that arming from the chest has stock to draw on.
                var arm = GiveRaw(p, rune); RuneChest.Deposit(container, p.GetInventory(), arm, 1);
                Gek(Identify.ArmFromChest(container, rune), "rune can be selected with vanilla panels unchanged", s);
                // Selecting the working-slot item with the Select modifier while a rune is armed;
                // the next check expects the item to have become Magic.
                if (item2 != null) inventory.OnSelectedItem(inventory.m_containerGrid, item2, item2.m_gridPos, InventoryGrid.Modifier.Select);
                yield return new WaitForEndOfFrame();
                Gek(item2 != null && Rarity.Of(item2) == ItemRarity.Magic && inventory.m_crafting.gameObject.activeInHierarchy == plainPanelActive, "rune crafting preserves vanilla chest panel visibility", s);
                yield return Shot("runevault-vanilla-panels", .5f);
                inventory.Hide();
                var closed = !inventory.m_container.gameObject.activeInHierarchy;
                // The panel must stay hidden on each of 20 frames after Hide, not just the first.
                for (var closing = 0; closing < 20; closing++) { yield return new WaitForEndOfFrame(); closed &= !inventory.m_container.gameObject.activeInHierarchy; }
                Gek(closed, "closing never draws the restored vanilla chest panel during the animation", s);

                inventory.Show(null);
                yield return W(0.2f);
                yield return new WaitForEndOfFrame();
                Gek(inventory.m_crafting.gameObject.activeInHierarchy, "crafting panel restored on reopening ordinary inventory", s);
                inventory.Show(plainChest.GetComponent<Container>());
                yield return W(0.2f);
                yield return new WaitForEndOfFrame();
                Gek(inventory.m_crafting.gameObject.activeInHierarchy && inventory.m_containerGrid.gameObject.activeInHierarchy, "ordinary chest keeps its native panels and grid", s);
                // Opening and immediately closing the vault before showing the plain chest checks
                // that no vault layout leaks into the next chest.
                inventory.Show(container);
                yield return W(0.2f);
                yield return new WaitForEndOfFrame();
                inventory.Hide();
                inventory.Show(plainChest.GetComponent<Container>());
                yield return W(0.2f);
                yield return new WaitForEndOfFrame();
                Gek(inventory.m_container.gameObject.activeInHierarchy && inventory.m_containerGrid.gameObject.activeInHierarchy, "ordinary chest opens correctly even immediately after closing the runic chest", s);
                inventory.Hide();
                yield return W(.3f);

                // The vault is placed ahead and to the right, and the view is aimed from eye
                // height (1.6) to a point 0.4 above its base for the screenshot.
                vault.transform.position = p.transform.position + p.transform.forward * 2.5f + p.transform.right * 1.5f;
                p.SetLookDir((vault.transform.position + Vector3.up * .4f - (p.transform.position + Vector3.up * 1.6f)).normalized);
                yield return Shot("runevault-small-personal-model");
                // The survey text is written beside the other outputs under ntBase.
                var regulatorState = new StringBuilder(); Survey(p, regulatorState); File.WriteAllText(ntBase + "-registry.txt", regulatorState.ToString());
            }
            finally
            {
                // Before destroying the vault, its inventory is emptied and its "pt.runevault.v1"
                // ZDO value is cleared, so nothing persists from this run.
                inventory.Hide();
                if (vault != null)
                {
                    vault.GetComponent<Container>().GetInventory().RemoveAll();
                    vault.GetComponent<ZNetView>().GetZDO().Set("pt.runevault.v1", "");
                    ZNetScene.instance.Destroy(vault);
                }
                if (plainChest != null) ZNetScene.instance.Destroy(plainChest);
                Clear(p); Rows();
            }
            // OK only when no Gek call recorded a problem.
            Line("  runevault533ui: " + (s.bad == 0 ? "OK" : s.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
        /// <summary>
        /// Finds vaults saved earlier, checks what survived the save, then empties and destroys
        /// them so the check does not repeat.
        /// </summary>
        public static IEnumerator RuneVaultVerify(Player p)
        {
            ErrStart();
            yield return ToArena(p);
            // The extra second gives loaded objects time to appear in the scene.
            yield return W(1f);
            var s = new St { bad = 0 };
            // Only vaults carrying a non-empty "pt.selftest.vault.item" ZDO string count; the
            // null-conditionals skip containers without a view or ZDO.
            var vaults = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Where(x => RuneChest.Is(x) && !string.IsNullOrEmpty(x.m_nview?.GetZDO()?.GetString("pt.selftest.vault.item", ""))).ToArray();
            Gek(vaults.Length > 0, "persistent vault loaded from the previous game process: " + vaults.Length, s);
            foreach (var vault in vaults)
            {
                // Ownership is claimed before the vault is opened and changed below.
                vault.m_nview.ClaimOwnership();
                InventoryGui.instance.Show(vault);
                yield return W(.4f);
                var stored = vault.GetInventory().GetItemAt(0, 0);
                string custom;
                // The stored item's "pt.gear" data must equal the string recorded on the vault's
                // ZDO.
                Gek(stored != null && stored.m_customData.TryGetValue("pt.gear", out custom) && custom == vault.m_nview.GetZDO().GetString("pt.selftest.vault.item", ""), "crafted item affixes survived disk save/restart exactly", s);
                // A 30-digit balance goes far beyond long range, so this proves the count is
                // stored without truncation.
                Gek(RuneChest.Count(vault, "PT_RuneOfSpark") == System.Numerics.BigInteger.Parse("123456789012345678901234567890"), "unlimited rune balance survived disk save/restart exactly", s);
                var cells = UnityEngine.Object.FindObjectsByType<RuneChestWindow.Cell>(FindObjectsSortMode.None);
                var hits = new List<RaycastResult>(); var visible = true; var clickable = true;
                foreach (var cell in cells)
                {
                    var rect = (RectTransform)cell.transform;
                    var canvas = cell.GetComponentInParent<Canvas>().rootCanvas;
                    // Screen-space overlay canvases convert with a null camera; other render modes
                    // use the canvas camera.
                    var cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                    var corners = new Vector3[4]; rect.GetWorldCorners(corners);
                    // All four corners must fall within the screen bounds.
                    foreach (var c in corners) { var point = RectTransformUtility.WorldToScreenPoint(cam, c); visible &= point.x >= 0 && point.x <= Screen.width && point.y >= 0 && point.y <= Screen.height; }
                    var center = RectTransformUtility.WorldToScreenPoint(cam, rect.TransformPoint(rect.rect.center));
                    hits.Clear(); EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = center }, hits);
                    // The topmost raycast hit must belong to this same cell, so any panel covering
                    // it fails the check.
                    clickable &= hits.Count > 0 && hits[0].gameObject.GetComponentInParent<RuneChestWindow.Cell>() == cell;
                }
                // One cell per currency slot plus the working slot.
                Gek(cells.Length == RuneChest.Slots().Count() + 1 && visible, "every currency slot and working slot fits on screen: " + cells.Length, s);
                Gek(clickable, "every displayed slot receives the actual EventSystem raycast", s);
                InventoryGui.instance.Hide(); vault.GetInventory().RemoveAll(); vault.m_nview.GetZDO().Set("pt.runevault.v1", "");
                ZNetScene.instance.Destroy(vault.gameObject);
            }
            Line("  runevault533verify: " + (s.bad == 0 ? "OK" : s.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
        /// <summary>
        /// A class, so Gek can update one shared count through the reference each call receives.
        /// </summary>
        private sealed class St { public int bad; }
    }
}
