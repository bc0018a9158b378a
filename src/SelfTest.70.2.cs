using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.UI;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace PassiveTree
{
    // Self-test steps run from chat: each step drives the game's own functions
    // and checks what the game then shows against what the tree says.
    public static partial class SelfTest
    {

        static IEnumerator T1199Step(Player p)
        {
            // Fireplaces: fuel goes in through the fireplace's own Interact, the fire burns and
            // standing beside it gives the campfire status
            ErrStart();
            foreach (string fireId in new[] { "fire_pit", "hearth", "piece_brazierfloor01" })
            {
                GameObject src = ZNetScene.instance.GetPrefab(fireId);
                if (src == null) { Line($"  t1199 {fireId}: no prefab"); continue; }
                Vector3 at = p.transform.position + p.transform.forward * 2.5f;
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                GameObject go = UnityEngine.Object.Instantiate(src, at, Quaternion.identity);
                Piece piece = go.GetComponent<Piece>();
                if (piece != null) piece.SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                yield return W(0.8f);
                var fire = go.GetComponentInChildren<Fireplace>();
                if (fire == null) { Line($"  t1199 {fireId}: no Fireplace"); UnityEngine.Object.Destroy(go); continue; }
                string fuelId = fire.m_fuelItem != null ? fire.m_fuelItem.gameObject.name : "?";
                // Fuel in the bag (up to 10), then interact with the fireplace
                ItemDrop.ItemData give = Give(p, fuelId);
                // The stack is set to 10, or the item's maximum stack if that is smaller.
                if (give != null) give.m_stack = Mathf.Min(10, give.m_shared.m_maxStackSize);
                int before = p.GetInventory().CountItems(fire.m_fuelItem.m_itemData.m_shared.m_name);
                // Fuel is read from the ZDO both before and after, so the check sees the synced
                // value.
                float fuel0 = fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                bool took = fire.Interact(p, false, false);
                yield return W(ArenaFlat);
                float fuel1 = fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                int after = p.GetInventory().CountItems(fire.m_fuelItem.m_itemData.m_shared.m_name);
                bool burning = fire.IsBurning();
                // Stand beside the fire
                p.transform.position = at + Vector3.right * 1.5f;
                yield return W(2.5f);
                bool warm = p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCampFire);
                bool ok = took && fuel1 > fuel0 && after < before && burning && warm;
                Line($"  t1199 {fireId}: fuel item {fuelId}, interact {took}, fuel {fuel0:0.#} -> {fuel1:0.#}, in bag {before} -> {after}, burning {burning}, warm status {warm} " +
                     $"(expected True, up, down, True, True){(ok ? "" : "  ! FAIL")}");
                ZNetScene.instance.Destroy(go);
                yield return W(0.5f);
            }
            Line("  errors: " + ErrStop());
        }

        static IEnumerator T1212Step(Player p)
        {
            ErrStart();
            int bad = 0;
            // Opens the settings window, selects every page to find the tallest one, then sends
            // one wheel notch over a row and over a control of that page and checks how far the
            // page moved.
            TreeWindow.Ensure();
            if (!TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
            yield return W(0.6f);
            SettingsWindow.Toggle(TreeWindow.Instance.Root);
            yield return W(0.5f);
            SettingsWindow sw = SettingsWindow.Instance;
            ScrollRect scroll = sw != null ? HarmonyLib.Traverse.Create(sw).Field("scroll").GetValue<ScrollRect>() : null;
            if (scroll == null || scroll.content == null) { Line("  ! t1212: settings window or its scroll not found"); Line("  errors: " + ErrStop()); yield break; }
            var tsw = HarmonyLib.Traverse.Create(sw);
            System.Collections.IList pages = tsw.Field("pages").GetValue() as System.Collections.IList;
            object best = null; float bestH = 0f; string bestName = "?";
            if (pages != null) foreach (object page in pages)
            {
                tsw.Method("Select", new[] { page.GetType() }, new[] { page }).GetValue();
                // A frame passes after each Select so the page's layout is settled before its
                // height is read.
                Canvas.ForceUpdateCanvases(); yield return null;
                RectTransform content = HarmonyLib.Traverse.Create(page).Field("Content").GetValue<RectTransform>();
                float h = content != null ? content.rect.height : 0f;
                if (h > bestH) { bestH = h; best = page; bestName = content != null ? content.name : "?"; }
            }
            // The tallest page is selected again, because selecting every page left the last one
            // showing.
            if (best != null) { tsw.Method("Select", new[] { best.GetType() }, new[] { best }).GetValue(); Canvas.ForceUpdateCanvases(); yield return null; }
            Line($"  t1212 pages {pages?.Count ?? 0}, tallest '{bestName}' {bestH:0} px vs viewport {scroll.viewport.rect.height:0} px");
            // When the page fits in the viewport (within 1 px), nothing can scroll, so the check
            // is skipped and the window is closed.
            if (scroll.content.rect.height <= scroll.viewport.rect.height + 1f) { Line("  ! t1212: no settings page is taller than the window here, nothing to scroll - check skipped"); SettingsWindow.Hide(); Line("  errors: " + ErrStop()); yield break; }
            bool mac = Application.platform == RuntimePlatform.OSXPlayer;
            // On a Mac one notch is sent as 0.25 wheel units; elsewhere it is 1.
            float notch = mac ? 0.25f : 1f;
            Line($"  t1212 platform {(mac ? "Mac" : "Windows/Linux")}, sensitivity {scroll.scrollSensitivity:0} px per wheel unit, inertia {scroll.inertia}, page height {scroll.content.rect.height:0} px, viewport {scroll.viewport.rect.height:0} px");
            // One notch should move about two rows.  Tried over a row and over the first control
            // found on the page (a slider, else a drop-down, a toggle or a button).
            GameObject row = scroll.content.childCount > 0 ? scroll.content.GetChild(Mathf.Min(1, scroll.content.childCount - 1)).gameObject : scroll.content.gameObject;
            GameObject ctrl = null;
            Slider sl = scroll.content.GetComponentInChildren<Slider>(true); if (sl != null) ctrl = sl.gameObject;
            if (ctrl == null) { TMP_Dropdown d = scroll.content.GetComponentInChildren<TMP_Dropdown>(true); if (d != null) ctrl = d.gameObject; }
            if (ctrl == null) { Toggle t = scroll.content.GetComponentInChildren<Toggle>(true); if (t != null) ctrl = t.gameObject; }
            if (ctrl == null) { Button bu = scroll.content.GetComponentInChildren<Button>(true); if (bu != null) ctrl = bu.gameObject; }
            (string label, GameObject target)[] targets = { ("row", row), ("control " + (ctrl != null ? ctrl.name : "none"), ctrl) };
            foreach ((string label, GameObject target) in targets)
            {
                if (target == null) { Line($"  t1212 {label}: not on this page, skipped"); continue; }
                // Before each try the page is set back to the top, so both moves are measured from
                // the same start.
                scroll.verticalNormalizedPosition = 1f; Canvas.ForceUpdateCanvases(); yield return null;
                float y0 = scroll.content.anchoredPosition.y;
                // A negative scroll delta scrolls down. ExecuteHierarchy passes the event up from
                // the target to the first parent that handles scrolling.
                PointerEventData ped = new PointerEventData(EventSystem.current) { scrollDelta = new Vector2(0f, -notch) };
                ExecuteEvents.ExecuteHierarchy(target, ped, ExecuteEvents.scrollHandler);
                Canvas.ForceUpdateCanvases(); yield return null;
                // A row is taken as 54 px, so two rows are 108 px. The accepted range is 1.2 to 4
                // rows, which is 64.8 to 216 px.
                float moved = scroll.content.anchoredPosition.y - y0, rows = moved / 54f;
                bool two = moved >= 1.2f * 54f && moved <= 4f * 54f;
                if (!two) bad++;
                Line($"  t1212 one wheel notch over the {label}: page moved {moved:0} px = {rows:0.0} rows (expected about 2 rows, 1.2-4){(two ? "" : "  ! FAIL")}");
            }
            SettingsWindow.Hide();
            Line("  t1212 settings wheel: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        static string D(HitData h)
        {
            // A missing hit prints "no hit" instead of its damage figures.
            if (h == null) return "no hit";
            return $"blunt {h.m_damage.m_blunt:0.#}, slash {h.m_damage.m_slash:0.#}, pierce {h.m_damage.m_pierce:0.#}, fire {h.m_damage.m_fire:0.#}, stagger x{h.m_staggerMultiplier:0.##}";
        }
    }
}
