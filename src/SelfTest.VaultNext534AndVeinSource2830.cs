/*
 * Runs two in-game test coroutines that take the local player, build a scene, act on it, and
 * report one OK or problem line each, plus the errors gathered between ErrStart and ErrStop. Each
 * failed Check or Expect adds to the local bad count, which is passed by reference. The vault step
 * opens a spawned vault's window, checks cell layout and raycasts, then deposits, reopens,
 * withdraws and applies a rune, in that order, because each check relies on the balance left by
 * the one before. The vein step compares ore health before and after a spike hit, a direct chisel
 * strike and a live swing.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Spawns the vault prefab two units to the player's right and works only through the container
    /// and window opened on it; the vault is destroyed and its saved key emptied at the end, so
    /// runs do not carry over.
    /// </summary>
    private static IEnumerator VaultNext534Step(Player p)
    {
        ErrStart();
        var bad = 0;
        Clear(p);
        Rows();
        UI.SetupWizard.CloseForTest();
        var inv = InventoryGui.instance;
        var vault = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneVault"), p.transform.position + p.transform.right * 2f, Quaternion.identity);
        yield return W(ArenaBumpsMax);
        var container = vault.GetComponent<Container>();
        inv.Show(container, 1);
        yield return W(1f);
        Check(UI.RuneChestWindow.Visible, "t1826 currency window actually visible", ref bad);
        var cells = UnityEngine.Object.FindObjectsByType<UI.RuneChestWindow.Cell>(FindObjectsSortMode.None);
        var allVisible = true; var raycast = true;
        var results = new System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>();
        foreach (var cellView in cells)
        {
            var rt = cellView.transform as RectTransform;
            var canvas = cellView.GetComponentInParent<Canvas>().rootCanvas;
            // WorldToScreenPoint takes a null camera for overlay canvases and the canvas world
            // camera for the others.
            var cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            var corners = new Vector3[4]; rt.GetWorldCorners(corners);
            foreach (var corner in corners)
            {
                var screen = RectTransformUtility.WorldToScreenPoint(cam, corner);
                // All four corners of every cell must fall inside the screen, edges included; a
                // single corner outside turns the whole fit check false.
                allVisible &= screen.x >= 0 && screen.x <= Screen.width && screen.y >= 0 && screen.y <= Screen.height;
            }
            var screenCenter = RectTransformUtility.WorldToScreenPoint(cam, rt.TransformPoint(rt.rect.center));
            results.Clear();
            UnityEngine.EventSystems.EventSystem.current.RaycastAll(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { position = screenCenter }, results);
            // Only the topmost raycast hit counts: the cell passes when that hit is the cell or
            // one of its children, so anything drawn above its centre fails it.
            var resultUnderCell = results.Count > 0 && results[0].gameObject.GetComponentInParent<UI.RuneChestWindow.Cell>() == cellView;
            raycast &= resultUnderCell;
            if (!resultUnderCell) Line($"  blocked cell {cellView.name} by {(results.Count > 0 ? results[0].gameObject.name : "no raycast")}");
        }
        Check(cells.Length == 19 && allVisible && raycast, "t1826 all 18 currency cells + working slot fit and receive EventSystem raycasts", ref bad);
        Check(container.GetInventory().GetWidth() == 1 && container.GetInventory().GetHeight() == 1, "t1826 actual saved working inventory remains 1x1", ref bad);
        var haven = GiveRaw(p, "PT_RuneOfSpark");
        // Read before depositing because the withdraw check below expects at most one full stack
        // back.
        var stackSize = haven.m_shared.m_maxStackSize;
        haven.m_stack = 12;
        Check(RuneChest.Deposit(container, p.GetInventory(), haven, 12, false), "t1826 deposit 12", ref bad);
        // Snapshot of the saved balance string; the reopen check requires it to be unchanged, not
        // just the count.
        var savedBefore = container.m_nview.GetZDO().GetString("pt.runevault.v1", "");
        inv.Hide();
        yield return W(0.2f);
        inv.Show(container, 1);
        yield return W(0.5f);
        Check(RuneChest.Count(container, "PT_RuneOfSpark") == 12 && container.m_nview.GetZDO().GetString("pt.runevault.v1", "") == savedBefore, "t1826 balance survives closing/reopening", ref bad);
        cells = UnityEngine.Object.FindObjectsByType<UI.RuneChestWindow.Cell>(FindObjectsSortMode.None);
        var spark = cells.FirstOrDefault(x => x.Id == "PT_RuneOfSpark"); spark?.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left });
        // Expected split: with a max stack of 50, Min(12, 50) = 12 leaves 0 in the vault and 12 on
        // the player; with a max of 10 it leaves 2 and 10.
        Check(RuneChest.Count(container, "PT_RuneOfSpark") == 12 - Mathf.Min(12, stackSize) && p.GetInventory().CountItems(haven.m_shared.m_name) == Mathf.Min(12, stackSize), $"t1826 LMB cell withdraws one normal stack without loss (max={stackSize})", ref bad);
        var sparkInv = p.GetInventory().GetAllItems().FirstOrDefault(x => x.m_dropPrefab.name == "PT_RuneOfSpark");
        // Puts the withdrawn stack back so the balance returns to 12, which the rune check below
        // counts down from.
        RuneChest.Deposit(container, p.GetInventory(), sparkInv, sparkInv.m_stack, false);
        var bronze = GiveRaw(p, "SwordBronze");
        // Drags the sword and drops it on container grid cell (0,0), the single 1x1 working slot
        // checked above.
        inv.SetupDragItem(bronze, p.GetInventory(), 1);
        inv.OnSelectedItem(inv.m_containerGrid, null, new Vector2i(0, 0), InventoryGrid.Modifier.None);
        yield return W(0.2f);
        var stored = container.GetInventory().GetItemAt(0, 0);
        Check(stored != null && stored.m_dropPrefab == bronze.m_dropPrefab && !p.GetInventory().ContainsItem(bronze), "t1826 real drag places working sword", ref bad);
        // A right click on the currency cell selects the rune; the left click on the cell whose Id
        // is null, the working slot, applies it to the stored sword.
        spark?.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Right });
        cells.FirstOrDefault(x => x.Id == null)?.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left });
        yield return W(0.2f);
        // Passing needs the sword to turn Magic and the balance to drop from 12 to exactly 11.
        Check(Rarity.Of(stored) == ItemRarity.Magic && RuneChest.Count(container, "PT_RuneOfSpark") == 11, $"t1826 RMB currency + working-slot LMB applies exactly one rune (balance={RuneChest.Count(container, "PT_RuneOfSpark")}, rarity={Rarity.Of(stored)})", ref bad);
        yield return Shot("runevault-talmevik", 0.2f);
        // Cancels any rune still selected before the window closes, then empties the slot and the
        // saved balance.
        Identify.CancelRune();
        inv.Hide();
        container.GetInventory().RemoveAll();
        container.m_nview.GetZDO().Set("pt.runevault.v1", "");
        ZNetScene.instance.Destroy(vault);
        Clear(p);
        Rows();
        Line($"  vaultnext534: {(bad == 0 ? "OK" : bad + " problem(s)")}");
        Line($"  errors: {ErrStop()}");
    }

    /// <summary>
    /// Wields the chisel in god mode, then checks that a spike hit leaves an azurite vein's health
    /// unchanged while the chisel's own strike and a live swing lower it, and repeats the hit and
    /// strike checks on a copper deposit with Quarrying added.
    /// </summary>
    private static IEnumerator VeinSource2830Step(Player p)
    {
        ErrStart();
        var bad = 0;
        Clear(p);
        Rows();
        p.SetGodMode(true);
        var fwd = Fw(p);
        var chiselItem = Give(p, "PT_MagicChisel");
        yield return Wield(p, chiselItem, 4f);
        yield return W(ArenaBumpsMax);
        Expect(RuneVein.ChiselOf(p.GetCurrentWeapon()) != null, $"bronze rune chisel in hand: {p.GetCurrentWeapon()?.m_shared?.m_name ?? "nothing"}", ref bad);
        RuneVein.Spawn(p, "PT_AzuriteVein", false, 0);
        var vein = RuneVein.Last;
        yield return W(ArenaFlat);
        var rv = vein != null ? vein.GetComponent<MineRock5>() : null;
        if (rv == null) { Expect(false, "no azurite vein", ref bad); }
        else
        {
            var start = Hp(rv);
            rv.Damage(NAttack(rv, p));
            yield return W(0.6f);
            var afterHit = Hp(rv);
            // A 0.01 tolerance absorbs rounding; any larger drop counts as damage from the spike
            // hit.
            Expect(afterHit >= start - 0.01f, $"azurite vein, spike hit with the chisel in hand: {start:0.#} -> {afterHit:0.#} (expected untouched)", ref bad);
            HeldStrike.Hand(rv, PickDamage(rv, p), p);
            yield return W(0.6f);
            var afterStrike = Hp(rv);
            Expect(afterStrike < afterHit - 0.01f, $"azurite vein, the chisel's own strike: {afterHit:0.#} -> {afterStrike:0.#} (expected dug)", ref bad);
            var center = rv.transform.position;
            var toVein = center - p.transform.position;
            toVein.y = 0f;
            var lost = 0f;
            // Tries swings from 1.4, 2 and 2.6 units away and stops after the first swing that
            // removed health; for example, a swing at 1.4 that misses moves on to 2.
            foreach (var dist in new[] { 1.4f, 2f, 2.6f })
            {
                if (lost > 0f) break;
                var stand = center - toVein.normalized * dist;
                // The stand point is set to the solid ground height when one is found, otherwise
                // it keeps the vein's height.
                if (ZoneSystem.instance.GetSolidHeight(stand, out var sh)) stand.y = sh;
                Move(p, stand);
                p.transform.rotation = Quaternion.LookRotation(toVein.normalized);
                // The look direction points at the vein and slightly down, by 0.2, toward the
                // rock.
                p.SetLookDir(toVein.normalized + Vector3.down * 0.2f, 0f);
                yield return W(0.5f);
                // Stamina is refilled before each swing; a swing that does not start skips
                // straight to the next distance.
                p.AddStamina(999f);
                var before = Hp(rv);
                if (!p.StartAttack(null, false)) continue;
                yield return W(1.4f);
                lost = before - Hp(rv);
            }
            Expect(lost > 0.01f, $"azurite vein, a live chisel swing: health lost {lost:0.#} (expected dug)", ref bad);
            ZNetScene.instance.Destroy(vein);
        }

        // Adds Quarrying 1 for the copper part and places the deposit five units ahead on solid
        // ground.
        Rows(new Mod(Stat.Quarrying, 1f, false));
        var depPrefab = ZNetScene.instance.GetPrefab("rock4_copper_frac");
        var depPos = p.transform.position + fwd * 5f;
        if (ZoneSystem.instance.GetSolidHeight(depPos, out var gh)) depPos.y = gh;
        var dep = depPrefab != null ? UnityEngine.Object.Instantiate(depPrefab, depPos, Quaternion.identity) : null;
        yield return W(1.0f);
        // The rock component is looked up on children too, since it may not sit on the spawned
        // root.
        var mara = dep != null ? dep.GetComponentInChildren<MineRock5>() : null;
        if (mara == null) { Expect(false, "no copper deposit", ref bad); }
        else
        {
            var start = Hp(mara);
            mara.Damage(NAttack(mara, p));
            yield return W(0.6f);
            var afterHit = Hp(mara);
            Expect(afterHit >= start - 0.01f, $"copper deposit + Chisel Quarrying, spike hit with the chisel in hand: {start:0.#} -> {afterHit:0.#} (expected untouched)", ref bad);
            HeldStrike.Hand(mara, PickDamage(mara, p), p);
            yield return W(0.6f);
            var afterStrike = Hp(mara);
            Expect(afterStrike < afterHit - 0.01f, $"copper deposit + Chisel Quarrying, the chisel's own strike: {afterHit:0.#} -> {afterStrike:0.#} (expected dug)", ref bad);
        }

        // Cleanup undoes the stat rows, the player state and god mode, so later steps start plain.
        if (dep != null) ZNetScene.instance.Destroy(dep);
        Rows();
        Clear(p);
        p.SetGodMode(false);
        Line($"  vein2830: {(bad == 0 ? "OK" : bad + " problem(s)")}");
        Line($"  errors: {ErrStop()}");
    }
}
