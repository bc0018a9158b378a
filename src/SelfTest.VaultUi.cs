/*
 * Drives the rune vault's window through the real inventory GUI and checks each step. It spawns a
 * vault two units to the player's right and opens it, then checks that every cell is on screen and
 * is the topmost EventSystem raycast target. Next it deposits twelve spark runes, checks that the
 * balance and the stored ZDO string survive a close and reopen, and withdraws with a left click.
 * It then drags a sword into the working slot and applies one rune with a right click on the
 * currency cell followed by a left click on the working slot. Each result goes through Gb.
 * ErrStart at the beginning pairs with ErrStop in the summary, and the vault is cleared and
 * destroyed at the end.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using PassiveTree.UI;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator RunVaultUI(Player p)
        {
            ErrStart();
            bad = 0;
            Clear(p);
            Rows();
            SetupWizard.CloseForTest();
            InventoryGui inv = InventoryGui.instance;
            GameObject obj = Object.Instantiate(
                ZNetScene.instance.GetPrefab("PT_RuneVault"),
                p.transform.position + p.transform.right * 2f,
                Quaternion.identity);
            yield return W(0.3f);

            Container chest = obj.GetComponent<Container>();
            // Waiting one second after Show lets the window build its cells before they are
            // searched.
            inv.Show(chest, 1);
            yield return W(1f);

            Gb(RuneChestWindow.Visible, "t1826 currency window actually visible");
            RuneChestWindow.Cell[] cells = Object.FindObjectsByType<RuneChestWindow.Cell>(FindObjectsSortMode.None);
            bool visible = true, interactable = true;
            List<RaycastResult> raycasts = new List<RaycastResult>();
            foreach (RuneChestWindow.Cell cell in cells)
            {
                RectTransform rt = cell.transform as RectTransform;
                Canvas rootCanvas = cell.GetComponentInParent<Canvas>().rootCanvas;
                // For an overlay canvas the camera is null, and WorldToScreenPoint then takes
                // world positions as screen pixels.
                Camera cam = rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : rootCanvas.worldCamera;
                Vector3[] corners = new Vector3[4];
                rt.GetWorldCorners(corners);
                foreach (Vector3 corner in corners)
                {
                    Vector2 sp = RectTransformUtility.WorldToScreenPoint(cam, corner);
                    // visible accumulates over every corner of every cell, so a single corner off
                    // screen fails the check.
                    visible &= sp.x >= 0f && sp.x <= Screen.width && sp.y >= 0f && sp.y <= Screen.height;
                }

                // Raycast at the cell's centre through the EventSystem:
                // the topmost hit must be the cell itself.
                Vector2 center = RectTransformUtility.WorldToScreenPoint(
                    cam, rt.TransformPoint(rt.rect.center));
                raycasts.Clear();
                EventSystem.current.RaycastAll(
                    new PointerEventData(EventSystem.current) { position = center }, raycasts);
                // direct holds only when the topmost hit is this cell or one of its children.
                // Otherwise the blocking object's name is logged.
                bool direct = raycasts.Count > 0 && raycasts[0].gameObject.GetComponentInParent<RuneChestWindow.Cell>() == cell;
                interactable &= direct;
                if (!direct) Line("  blocked cell " + cell.name + " by " +
                    (raycasts.Count > 0 ? raycasts[0].gameObject.name : "no raycast"));
            }
            // The expected 19 cells are the 18 currency cells plus the working slot.
            Gb(cells.Length == 19 && visible && interactable,
                "t1826 all 18 currency cells + working slot fit and receive EventSystem raycasts");
            Gb(chest.GetInventory().GetWidth() == 1 && chest.GetInventory().GetHeight() == 1,
                "t1826 actual saved working inventory remains 1x1");

            ItemDrop.ItemData spark = GiveRaw(p, "PT_RuneOfSpark");
            int stack = spark.m_shared.m_maxStackSize;
            // The stack is set to 12 so that the deposit of 12 takes the whole item.
            spark.m_stack = 12;
            Gb(RuneChest.Deposit(chest, p.GetInventory(), spark, 12), "t1826 deposit 12");
            // This snapshot of the stored string is compared after the reopen below, to show that
            // closing the window does not rewrite the saved state.
            string beforeCloseZdo = chest.m_nview.GetZDO().GetString("pt.runevault.v1", "");

            inv.Hide(); yield return W(0.2f); inv.Show(chest, 1); yield return W(0.5f);
            Gb(RuneChest.Count(chest, "PT_RuneOfSpark") == 12L &&
               chest.m_nview.GetZDO().GetString("pt.runevault.v1", "") == beforeCloseZdo,
               "t1826 balance survives closing/reopening");

            cells = Object.FindObjectsByType<RuneChestWindow.Cell>(FindObjectsSortMode.None);
            RuneChestWindow.Cell sparkCell = cells.FirstOrDefault(x => x.Id == "PT_RuneOfSpark");
            sparkCell?.OnPointerClick(new PointerEventData(EventSystem.current)
            {button = PointerEventData.InputButton.Left});
            // The amount withdrawn is capped at one normal stack. With a max stack of 10, 10 leave
            // the vault and 2 stay.
            int withdrawn = Mathf.Min(12, stack);
            Gb(RuneChest.Count(chest, "PT_RuneOfSpark") == 12L - withdrawn &&
                p.GetInventory().CountItems(spark.m_shared.m_name, -1, true) == withdrawn,
               "t1826 LMB cell withdraws one normal stack without loss (max=" + stack + ")");
            ItemDrop.ItemData etherAlso = p.GetInventory().GetAllItems().FirstOrDefault(
                x => x.m_dropPrefab.name == "PT_RuneOfSpark");
            // Putting the withdrawn runes back restores the balance to 12, which the later check
            // of 11 depends on. etherAlso is dereferenced without a null check.
            RuneChest.Deposit(chest, p.GetInventory(), etherAlso, etherAlso.m_stack);

            ItemDrop.ItemData sword = GiveRaw(p, "SwordBronze");
            inv.SetupDragItem(sword, p.GetInventory(), 1);
            // SetupDragItem followed by OnSelectedItem on container grid cell (0,0) reproduces a
            // drag-and-drop into the working slot.
            inv.OnSelectedItem(inv.m_containerGrid, null, new Vector2i(0, 0), InventoryGrid.Modifier.Select);
            yield return W(0.2f);
            ItemDrop.ItemData working = chest.GetInventory().GetItemAt(0, 0);
            Gb(working != null && working.m_dropPrefab == sword.m_dropPrefab &&
                !p.GetInventory().ContainsItem(sword), "t1826 real drag places working sword");

            // The right click selects the spark rune as currency. The left click on the cell with
            // a null Id, the working slot, then applies it, so rarity should become Magic and the
            // balance 11.
            sparkCell?.OnPointerClick(new PointerEventData(EventSystem.current)
            {button = PointerEventData.InputButton.Right});
            cells.FirstOrDefault(x => x.Id == null)?.OnPointerClick(new PointerEventData(EventSystem.current)
            {button = PointerEventData.InputButton.Left});
            yield return W(0.2f);
            Gb(Rarity.Of(working) == ItemRarity.Magic &&
                RuneChest.Count(chest, "PT_RuneOfSpark") == 11L,
                "t1826 RMB currency + working-slot LMB applies exactly one rune (balance=" +
                RuneChest.Count(chest, "PT_RuneOfSpark") + ", rarity=" + Rarity.Of(working) + ")");
            yield return Shot("runevault-talmevik");

            // Pending rune selection, vault contents and the ZDO key are cleared before the object
            // is destroyed.
            Identify.CancelRune();
            inv.Hide();
            chest.GetInventory().RemoveAll();
            chest.m_nview.GetZDO().Set("pt.runevault.v1", "");
            ZNetScene.instance.Destroy(obj);
            Clear(p); Rows();
            Line("  vaultnext534: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
