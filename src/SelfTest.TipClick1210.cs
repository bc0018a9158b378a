/*
 * Runs one coroutine step that unlocks every board cell, inserts a few gems, opens the inventory
 * and the skills board, then hovers tooltips and fires synthetic pointer events and raycasts to
 * see what each tooltip covers and which object a click reaches. Each check goes through Ac, whose
 * failures are counted in acBad and reported in the closing line together with ErrStop's output.
 * For the whole step the game's pointer-position read carries the TcPointer postfix, and tcPointer
 * and tcOn are set before every hover. A finally block removes that patch, hides the tooltip and
 * picker, and restores the saved board whether the step finishes, breaks out early or throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using BepInEx;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.Gear;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Jotunn.Managers;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // ===================================================== tipclick1210
        // Tooltips on the gem board and the skill buttons must not flicker, cover their own cell or
        //   swallow clicks and drags; a marked plate over a cell passes clicks unless Alt is held
        private static IEnumerator TipClick1210Step(Player p)
        {
            ErrStart();
            // Reset here so the summary line counts only this step's failures.
            acBad = 0;
            // The player's board is saved as its raw string before anything changes; the finally
            // block parses it back, or sets a fresh board when it was null.
            string raw = GemPlayer.Raw;
            InventoryGui inv = InventoryGui.instance;
            // A Harmony instance with its own id lets UnpatchSelf in the finally block remove just
            // this patch.
            var tcHarmony = new Harmony("pov.selftest.tipclick1210");
            tcHarmony.Patch(AccessTools.Method(typeof(ZInput), "Internal_GetPointerPosition"),
                            postfix: new HarmonyMethod(typeof(SelfTest), nameof(TcPointer)));
            try
            {
                Clear(p);
                // Every cell is unlocked so every hex can take a gem; Invalidate and SchemeChanged
                // push the new state out before the board is opened.
                BoardState full = BoardState.Fresh();
                foreach (Cell c in GemBoard.Cells) full.Unlocked.Add(c.Id);
                GemPlayer.TestSet(full);
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                GemPlayer.CombatLockOff = true;
                yield return W(ArenaBumpsMax);

                Inventory inventory = p.GetInventory();
                List<string> put = new List<string>();
                // For each of four gem ids, a rank-1 instance with a new Iid becomes an item, is
                // added to the inventory and is inserted into the first open empty cell; a missing
                // definition, a refused AddItem or no free cell skips that gem without failing.
                foreach (string tip0 in new[] { "tech-red-crescent", "tech-cleave", "parry-heal", "tech-call-of-the-anvil" })
                {
                    GemDef def0 = GemCatalog.Find(tip0);
                    if (def0 == null) continue;
                    ItemDrop.ItemData item0 = GemItems.ItemOf(new GemInstance { Def = def0, Iid = GemInstance.NewIid(), Rank = 1 });
                    if (item0 == null || !inventory.AddItem(item0)) continue;
                    BoardState st0 = GemPlayer.State;
                    Cell free0 = GemBoard.Cells.FirstOrDefault(x => st0.IsOpen(x.Id) && st0.At(x.Id) == null);
                    if (free0 == null) continue;
                    // Only a null from Insert counts as placed, so put holds the filled cells in
                    // insert order, and later checks read its first entry as the gem to drag.
                    if (GemPlayer.Insert(item0, free0.Id) == null) put.Add(free0.Id);
                }
                inv.Show(null, 1);
                yield return W(0.6f);

                Module.ShowSkills();
                yield return W(ArenaFlat);
                GemBoardPanel board = GemBoardPanel.Current;
                // At least three of the four gems must have landed; without a board the step ends
                // here, and the finally block still restores the board.
                Ac(board != null && put.Count >= 3,
                    "the skills board is open, gems on " + string.Join(",", put));
                if (board == null) yield break;
                // The refresh and wait let the cells show their gems before any rect is measured.
                board.TestRefresh();
                yield return W(ArenaBumpsMax);

                // Every visible gem cell, then every active skill button
                var acWork = new List<(string id, RectTransform rt, UITooltip tipKey)>();
                // Only hexes active in the hierarchy become targets; the tooltip stored with each
                // may be null, which the hover loop reports.
                foreach (Cell c in GemBoard.Cells)
                {
                    RectTransform rt = board.HexRect(c.Id);
                    UITooltip t = board.TestHexTip(c.Id);
                    if (rt != null && rt.gameObject.activeInHierarchy) acWork.Add((c.Id, rt, t));
                }
                SkillButtonsView.ButtonCell[] acButs = UnityEngine.Object.FindObjectsOfType<SkillButtonsView.ButtonCell>();
                // Button ids are "btn" + set + "." + index, so later filters tell buttons from
                // cells by the "btn" prefix alone.
                foreach (SkillButtonsView.ButtonCell button in acButs)
                    if (button.isActiveAndEnabled)
                        acWork.Add(("btn" + button.Set + "." + button.Index, button.Rect, button.GetComponent<UITooltip>()));
                Line($"  targets: {acWork.Count} ({acWork.Count(t => t.id.StartsWith("btn"))} skill buttons)");

                // The filled cells, two empty ones and three skill buttons
                List<string> tipOrder = put.Concat(GemBoard.Cells.Select(c => c.Id).Where(id => !put.Contains(id)).Take(2))
                    .ToList();
                // The order is the cells in put, then the first two other cell ids in board order,
                // then up to three buttons; four placed gems give at most nine names.
                tipOrder.AddRange(acWork.Where(t => t.id.StartsWith("btn")).Select(t => t.id).Take(3));
                foreach (string acName in tipOrder)
                {
                    // An absent name yields the default tuple with a null rt, which is logged and
                    // skipped without counting as a failure.
                    var acLast0 = acWork.FirstOrDefault(t => t.id == acName);
                    if (acLast0.rt == null || acLast0.tipKey == null) { Line("  ! no tooltip on " + acName); continue; }
                    // Hiding the previous tooltip and waiting a frame makes each hover start with
                    // no tooltip up.
                    UITooltip.HideTooltip();
                    yield return null;

                    Rect acRect0 = TooltipBeside.ScreenRect(acLast0.rt);
                    tcPointer = acRect0.center;
                    tcOn = true;
                    acLast0.tipKey.OnHoverStart(acLast0.rt.gameObject);
                    yield return W(0.7f);
                    // After 0.7 s the shared tooltip must be active and owned by this target's
                    // UITooltip, or one failure is counted and the target is skipped.
                    GameObject acTip0 = UITooltip.m_tooltip;
                    if (acTip0 == null || !acTip0.activeSelf || UITooltip.m_current != acLast0.tipKey)
                    {
                        Ac(false, acName + ": the tooltip is not shown");
                        continue;
                    }
                    // Twenty frames: count every frame the tooltip is not up
                    int acFrames0 = 0;
                    // Any of the next 20 frames where the tooltip is missing, hidden or owned by
                    // another target adds one; any nonzero count fails the target.
                    for (int acFrame0 = 0; acFrame0 < 20; acFrame0++)
                    {
                        yield return null;
                        if (!(UITooltip.m_tooltip != null && UITooltip.m_tooltip.activeSelf && UITooltip.m_current == acLast0.tipKey)) acFrames0++;
                    }
                    GameObject acTip1 = UITooltip.m_tooltip;
                    if (acTip1 == null) { Ac(false, acName + ": the tooltip went away"); continue; }
                    // The tooltip's first child is taken as its plate, and every cover check uses
                    // that child's screen rect.
                    RectTransform acPlate0 = acTip1.transform.GetChild(0) as RectTransform;
                    Rect acPlateRect0 = TooltipBeside.ScreenRect(acPlate0);
                    // Measured: other targets the tooltip covers, and whether a ray at each covered target
                    // and at the hovered one still reaches that target
                    List<string> acCover = new List<string>();
                    int acWrong = 0, acPointer = 0;
                    // A target whose centre lies inside the plate adds to acWrong; it and the
                    // hovered target then get a ray at their centre, and a hit outside that target
                    // adds to acPointer and is logged as id->hit. One covered cell whose ray lands
                    // on the plate gives acWrong 1 and acPointer 1.
                    foreach (var acPeek in acWork)
                    {
                        Vector2 acPt0 = TooltipBeside.ScreenRect(acPeek.rt).center;
                        bool acOver0 = acPlateRect0.Contains(acPt0);
                        if (acPeek.id != acName && acOver0) acWrong++;
                        if (acPeek.id != acName && !acOver0) continue;
                        GameObject acUnder0 = RayGo(acPt0);
                        if (acUnder0 == null || !acUnder0.transform.IsChildOf(acPeek.rt)) { acPointer++; acCover.Add(acPeek.id + "->" + Go(acUnder0)); }
                    }
                    // acOwn0 fails on any overlap with the hovered rect, even a partial one;
                    // acHere0 fails when the plate sits under the pointer.
                    bool acOwn0 = acPlateRect0.Overlaps(TooltipBeside.ScreenRect(acLast0.rt));
                    bool acHere0 = acPlateRect0.Contains(tcPointer);
                    // The tooltip is laid over another target with a raycast-catching canvas of its own:
                    // the ray must still reach the target ("BLOCKED" otherwise)
                    var acTarget = acWork.FirstOrDefault(t => t.id != acName && !t.id.StartsWith("btn"));
                    if (acTarget.rt == null) acTarget = acWork.First(t => t.id != acName);
                    Rect acTRect0 = TooltipBeside.ScreenRect(acTarget.rt);
                    Vector2 acPt = acTRect0.center;
                    // A transparent Image filling the plate, on its own override-sorted canvas at
                    // order 30000 with a GraphicRaycaster, gives the tooltip a ray catcher of its
                    // own above the board.
                    var acScratch = new GameObject("PT_TestInnerCanvas", typeof(RectTransform));
                    acScratch.transform.SetParent(acPlate0, false);
                    Canvas acTipCanvas = acScratch.AddComponent<Canvas>();
                    acTipCanvas.overrideSorting = true;
                    acTipCanvas.sortingOrder = 30000;
                    acScratch.AddComponent<GraphicRaycaster>();
                    RectTransform acFill = (RectTransform)acScratch.transform;
                    acFill.anchorMin = Vector2.zero; acFill.anchorMax = Vector2.one;
                    acFill.offsetMin = acFill.offsetMax = Vector2.zero;
                    Graphic acProbe = acScratch.AddComponent<Image>();
                    acProbe.color = new Color(0, 0, 0, 0.01f);
                    acProbe.raycastTarget = true;
                    // The tooltip moves by the offset from plate centre to target centre, so the
                    // plate lies centred on the target; acOnTip confirms it really covers that
                    // point.
                    TooltipBeside.MoveOnScreen(acTip1.transform, acPlate0, acPt - TooltipBeside.ScreenRect(acPlate0).center);
                    Rect acPlateRect1 = TooltipBeside.ScreenRect(acPlate0);
                    bool acOnTip = acPlateRect1.Contains(acPt);
                    GameObject acAbove = RayGo(acPt);
                    // The check passes only if the ray still ends inside the target despite the
                    // probe canvas; otherwise the log says BLOCKED.
                    bool acOnIt = acAbove != null && acAbove.transform.IsChildOf(acTarget.rt);
                    // Destroyed at once so the probe cannot affect the next target's rays.
                    UnityEngine.Object.DestroyImmediate(acScratch);
                    // One pass per target needs all seven conditions: no flicker frame, no overlap
                    // with its own cell, not under the pointer, nothing else covered, no missed
                    // ray, and the overlay ray reaching the target.
                    Ac(
                        acFrames0 == 0 && !acOwn0 && !acHere0 && acWrong == 0 && acPointer == 0 && acOnTip && acOnIt, string.Format(
                        "{0}: flicker frames {1}/20; over its own cell {2}, under the pointer {3}, other targets covered {4}, clicks missed {5}",
                        new object[] { acName, acFrames0, acOwn0, acHere0, acWrong, acPointer })
                        + (acCover.Count > 0 ? " (" + string.Join(AgComma, acCover) + ")" : "")
                        + "; laid over " + acTarget.id + " with an own canvas: ray -> " + Go(acAbove) + " ("
                        + (acOnIt ? "the target" : "BLOCKED") + ")" + (acOnTip ? "" : ", not over it")
                        + string.Format("; tooltip {0:0}x{1:0} at {2:0},{3:0}, pointer {4:0},{5:0}",
                        acPlateRect0.width, acPlateRect0.height, acPlateRect0.xMin, acPlateRect0.yMin, tcPointer.x, tcPointer.y));
                }

                // A drag of a gem to a free cell while its own tooltip is moved over the drop point
                {
                    BoardState acSt0 = GemPlayer.State;
                    string acFrom = put.FirstOrDefault();
                    // The drop cell is the first open empty cell after the gems went in, so it
                    // differs from every cell in put.
                    string acTo = GemBoard.Cells.Select(c => c.Id).FirstOrDefault(id => acSt0.IsOpen(id) && acSt0.At(id) == null);
                    var acPick = acFrom == null ? default((string id, RectTransform rt, UITooltip tipKey)) : acWork.FirstOrDefault(t => t.id == acFrom);
                    HexView acHex = acPick.rt != null ? acPick.rt.GetComponent<HexView>() : null;
                    if (acFrom == null || acTo == null || acPick.tipKey == null || acHex == null)
                    {
                        Ac(false, "drag under a tooltip: no gem or free cell (" + acFrom + AgComma + acTo + ")");
                    }
                    else
                    {
                        // The instance id is recorded so the result can confirm the same gem
                        // arrived, not just any gem.
                        string acInst = acSt0.At(acFrom).Iid;
                        UITooltip.HideTooltip();
                        yield return null;

                        Rect acPickRect = TooltipBeside.ScreenRect(acPick.rt);
                        tcPointer = acPickRect.center;
                        tcOn = true;
                        acPick.tipKey.OnHoverStart(acPick.rt.gameObject);
                        yield return W(0.7f);

                        GameObject acDragTip = UITooltip.m_tooltip;
                        RectTransform acDragPlate = acDragTip != null ? acDragTip.transform.GetChild(0) as RectTransform : null;
                        Vector2 acToPt = TooltipBeside.ScreenRect(board.HexRect(acTo)).center;
                        var acEv = new PointerEventData(EventSystem.current)
                        {
                            button = PointerEventData.InputButton.Left,
                            position = (Vector2)tcPointer,
                            pressPosition = (Vector2)tcPointer
                        };
                        // Begin-drag goes to the source hex first, then the tooltip plate is moved
                        // over the drop point, so the drop ray has to get past an open tooltip.
                        ExecuteEvents.Execute(acHex.gameObject, acEv, ExecuteEvents.beginDragHandler);
                        if (acDragPlate != null)
                            TooltipBeside.MoveOnScreen(acDragTip.transform, acDragPlate, acToPt - TooltipBeside.ScreenRect(acDragPlate).center);
                        bool acOverTarget = acDragTip != null && acDragTip.activeSelf && acDragPlate != null
                            && TooltipBeside.ScreenRect(acDragPlate).Contains(acToPt);
                        // The top hit of RaycastAll at the drop point becomes
                        // pointerCurrentRaycast and the drop object; ExecuteHierarchy lets a drop
                        // handler on a parent of that hit receive it.
                        acEv.position = acToPt;
                        var acHits = new List<RaycastResult>();
                        EventSystem.current.RaycastAll(acEv, acHits);
                        acEv.pointerCurrentRaycast = acHits.Count > 0 ? acHits[0] : default(RaycastResult);
                        GameObject acDropOn = acEv.pointerCurrentRaycast.gameObject;
                        ExecuteEvents.Execute(acHex.gameObject, acEv, ExecuteEvents.dragHandler);
                        if (acDropOn != null) ExecuteEvents.ExecuteHierarchy(acDropOn, acEv, ExecuteEvents.dropHandler);
                        // End-drag comes after drop, matching the order of a real drag.
                        ExecuteEvents.Execute(acHex.gameObject, acEv, ExecuteEvents.endDragHandler);
                        yield return W(ArenaBumpsMax);

                        GemInstance acNow = GemPlayer.State.At(acTo);
                        // Passes when the plate was over the drop point, the drop cell holds the
                        // gem with the recorded Iid, and the source cell is empty.
                        Ac(acOverTarget && acNow != null && acNow.Iid == acInst && GemPlayer.State.At(acFrom) == null, string.Format(
                            "drag {0} -> {1} under its open tooltip (over the target {2}): drop ray -> {3}, the gem is on {4}: {5}, {6} is empty: {7}",
                            new object[] { acFrom, acTo, acOverTarget, Go(acDropOn), acTo, acNow != null && acNow.Iid == acInst, acFrom, GemPlayer.State.At(acFrom) == null }));
                    }
                }

                // A skill button under its open tooltip takes the LMB click (which opens the picker) and the RMB click
                SkillButtonsView.ButtonCell acBut = UnityEngine.Object.FindObjectsOfType<SkillButtonsView.ButtonCell>()
                    .FirstOrDefault(b => b.isActiveAndEnabled && b.GetComponent<UITooltip>() != null);
                if (acBut == null) { Ac(false, "skill button clicks: no skill button"); }
                else
                {
                    UITooltip acTip = acBut.GetComponent<UITooltip>();
                    Vector2 acAt = TooltipBeside.ScreenRect(acBut.Rect).center;
                    UITooltip.HideTooltip();
                    yield return null;

                    tcPointer = acAt;
                    tcOn = true;
                    acTip.OnHoverStart(acBut.gameObject);
                    yield return W(0.7f);
                    // Whether the tooltip was up is recorded before any press changes it.
                    bool acOpen = UITooltip.m_tooltip != null && UITooltip.m_tooltip.activeSelf;
                    // The left press must reach the button object itself and open the picker for
                    // that button; the picker is closed before the right press so that press is
                    // not taken by the picker.
                    GameObject acHitL = PressOf(PointerEventData.InputButton.Left, ref acAt);
                    yield return W(0.2f);
                    bool acPicker = SkillButtonsView.Picker.Of(acBut);
                    SkillButtonsView.Picker.Close();
                    yield return null;

                    GameObject acHitR = PressOf(PointerEventData.InputButton.Right, ref acAt);
                    yield return W(0.2f);
                    // The right press must also reach the button; Shown is only logged, not
                    // checked.
                    Ac(
                        acOpen && acHitL == acBut.gameObject && acPicker && acHitR == acBut.gameObject, string.Format(
                        "skill button {0}.{1} with its tooltip open (shown {2}): LMB reaches {3}, list opened {4}; RMB reaches {5}, its look now {6}",
                        new object[] { acBut.Set, acBut.Index, acOpen, Go(acHitL), acPicker, Go(acHitR), acBut.Shown }));
                }

                // A marked plate over a cell: passes clicks while held, catches them with Alt down
                RectTransform acCellRt = board.HexRect(GemBoard.Cells[0].Id);
                Vector2 acCellAt = TooltipBeside.ScreenRect(acCellRt).center;
                // A transparent 400x400 plate is put at the cell's position under the root canvas
                // and made last sibling, so it draws and takes rays above the board.
                Transform acRootC = acCellRt.GetComponentInParent<Canvas>().rootCanvas.transform;
                GameObject acPlGo = new GameObject("PT_TestTipPlate", typeof(RectTransform));
                acPlGo.transform.SetParent(acRootC, false);
                RectTransform acPlRt = (RectTransform)acPlGo.transform;
                acPlRt.position = acCellRt.position;
                acPlRt.sizeDelta = new Vector2(400, 400);
                acPlRt.SetAsLastSibling();
                Graphic acPlGfx = acPlGo.AddComponent<Image>();
                acPlGfx.color = new Color(0, 0, 0, 0.01f);
                acPlGfx.raycastTarget = true;
                bool acHeld = true;
                // Marked with a held callback, the plate is probed four times, each after one
                // frame: held without Alt, held with Alt forced, let go, and with the mark cleared
                // to nulls.
                TipSurface.Mark(acPlGo.transform, () => acHeld, null);
                yield return null;

                GameObject acSeen, acWithAlt, acLetGo, acNever;
                try
                {
                    acSeen = RayGo(acCellAt);
                    ItemTooltip.ForceAlt = true;
                    yield return null;

                    acWithAlt = RayGo(acCellAt);
                    acHeld = false;
                    yield return null;

                    acLetGo = RayGo(acCellAt);
                    TipSurface.Mark(acPlGo.transform, null, null);
                    yield return null;

                    acNever = RayGo(acCellAt);
                }
                finally
                {
                    // Reset in finally so a throw in the sequence cannot leave Alt forced.
                    ItemTooltip.ForceAlt = false;
                }
                bool OnCell(GameObject g) => g != null && g.transform.IsChildOf(acCellRt);
                UnityEngine.Object.Destroy(acPlGo);
                // Only the held-with-Alt ray may stop at the plate; the other three must reach the
                // cell.
                Ac(
                    OnCell(acSeen) && acWithAlt == acPlGo && OnCell(acLetGo) && OnCell(acNever), "a marked plate over a cell: held without Alt -> " + Go(acSeen) + ", held with Alt -> "
                    + Go(acWithAlt) + ", let go -> " + Go(acLetGo) + ", never held, Alt down -> " + Go(acNever));
                // The normal end hides the tooltip and inventory; the finally block repeats the
                // shared cleanup for every other exit.
                UITooltip.HideTooltip();
                tcOn = false;
                inv.Hide();
                yield return W(ArenaBumpsMax);
            }
            finally
            {
                tcOn = false;
                tcHarmony.UnpatchSelf();
                UITooltip.HideTooltip();
                SkillButtonsView.Picker.Close();
                // Restores the board saved at the start, or a fresh one if nothing was saved.
                if (raw != null) GemPlayer.TestSet(BoardState.Parse(raw));
                else GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                GemPlayer.CombatLockOff = false;
                // Prints OK when no check failed, else the failure count, followed by ErrStop's
                // output.
                Line("  tipclick1210: " + (acBad == 0 ? "OK" : acBad.ToString() + " FAIL(s)") + "; errors: " + ErrStop());
            }
        }

        // The topmost UI object the event system finds under a screen point, or null.
        private static GameObject RayGo(Vector2 at)
        {
            var es = EventSystem.current;
            if (es == null) return null;
            var hits = new List<RaycastResult>();
            es.RaycastAll(new PointerEventData(es) { position = at }, hits);
            return hits.Count > 0 ? hits[0].gameObject : null;
        }

        // Presses a mouse button at a screen point as the event system would: down, up and click go to
        // the object under it, and the object that took the click (or else the press) comes back.
        private static GameObject PressOf(PointerEventData.InputButton button, ref Vector2 at)
        {
            var es = EventSystem.current;
            var under = RayGo(at);
            if (es == null || under == null) return null;
            var data = new PointerEventData(es) { position = at, button = button };
            var down = ExecuteEvents.ExecuteHierarchy(under, data, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.ExecuteHierarchy(under, data, ExecuteEvents.pointerUpHandler);
            var click = ExecuteEvents.ExecuteHierarchy(under, data, ExecuteEvents.pointerClickHandler);
            return click ?? down;
        }

        private static string Go(GameObject g) => g == null ? AgNone : g.name;
    }
}
