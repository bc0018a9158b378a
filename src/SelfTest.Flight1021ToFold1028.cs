/*
 * Runs two in-game self-test steps as coroutines against the local player. The first step sets up
 * raven building flight and checks that it stays below a floor piece, keeps the camera on the
 * raven, warns outside workbench reach and keeps the placement preview correct. The second step
 * checks that the equipment window folds, stays folded after reopening, unfolds back to its old
 * layout, and sorts its canvas correctly against the skill tree. Both steps bracket their work
 * with ErrStart and ErrStop and count failures in a local bad counter passed by ref to Check or
 * Expect. Both wait with W or single frames, log with Line and take screenshots with Shot, then
 * undo the setup they changed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Raven flight: the raven under a floor piece, the camera following it,
        // the model's scale, the workbench reach and the placement preview
        // from a distant raven.
        static IEnumerator Flight1021Step(Player p)
        {
            ErrStart();
            int bad = 0;
            Clear(p);
            p.SetGodMode(true);
            // AccessTools.Field returns null when Plugin has no field of that name, so
            // presenceGone is true only once the sway setting no longer exists. The size test is
            // an open window of 0.69 to 0.71, which accepts 0.7 despite float rounding.
            var presenceGone = AccessTools.Field(typeof(Plugin), "HuginSway") == null;
            Check(presenceGone && Tunables.Of("hugin.size") > 0.69f && Tunables.Of("hugin.size") < 0.71f,
                $"t1490 sway setting gone {presenceGone}, hugin.size {Tunables.Of("hugin.size"):0.##} (expected True, 0.7), hugin.mallet {Tunables.Of("hugin.mallet"):0.##}",
                ref bad);
            // The stat row granted here stays in force through the whole step; Rows() with no
            // arguments is called near the end, after the flight stops.
            Rows(new Mod(Stat.HuginsFlight, 1f));
            yield return W(0.4f);

            var weapon = Give(p, "Hammer");
            if (weapon != null) p.EquipItem(weapon);
            yield return W(0.8f);
            var fwdFlat = Fw(p);
            var pieceFab = ZNetScene.instance.GetPrefab("wood_floor");
            var ground = p.transform.position + fwdFlat * 4f;
            // The ground point is snapped to terrain height when the zone reports one, otherwise
            // it keeps the player's own height; the floor piece is placed 3.2 m above it, the same
            // height used as the ceiling in the check below.
            if (ZoneSystem.instance.GetSolidHeight(ground, out float groundH)) ground.y = groundH;
            var roofPiece = pieceFab != null
                ? Object.Instantiate(pieceFab, ground + Vector3.up * 3.2f, Quaternion.identity)
                : null;
            yield return W(0.6f);
            // Start is invoked through reflection with a null target, so it must be a static
            // method taking the player.
            AccessTools.Method(typeof(HuginFlight), "Start").Invoke(null, new object[] { p });
            yield return W(0.5f);
            // The raven starts 1.5 m above the ground, under the floor piece, so the sampling loop
            // can show whether it drifts up through the piece.
            HuginFlight.PutRavenForTest(ground + Vector3.up * 1.5f);
            yield return W(0.4f);

            // For 2.5 seconds: does the raven stay under the floor piece and
            // does the camera follow without jumping.
            float minRaven = float.MaxValue, maxRaven = float.MinValue, maxCamFromLast = 0f, maxRavenFromCamera = 0f;
            // Starting from the current camera position makes the first sample's jump measure
            // movement since the raven was placed; without a camera the camera statistics are
            // simply never updated.
            var camSeen = GameCamera.instance != null ? GameCamera.instance.transform.position : Vector3.zero;
            int frame = 0;
            // Time advances by Time.deltaTime only after each yielded frame, so the loop covers
            // about 2.5 s whatever the frame rate, and frame counts the samples.
            for (float t = 0; t < 2.5f; t += Time.deltaTime, frame++)
            {
                Vector3 r = HuginFlight.RavenForTest;
                minRaven = Mathf.Min(minRaven, r.y);
                maxRaven = Mathf.Max(maxRaven, r.y);
                if (GameCamera.instance != null)
                {
                    Vector3 cam = GameCamera.instance.transform.position;
                    float jump = (cam - camSeen).magnitude;
                    float fromRaven = (cam - r).magnitude;
                    maxCamFromLast = Mathf.Max(maxCamFromLast, jump);
                    maxRavenFromCamera = Mathf.Max(maxRavenFromCamera, fromRaven);
                    camSeen = cam;
                    // Logs every 30th frame plus any frame whose jump exceeds 0.5 m, the same
                    // limit the check uses, so a failing frame always appears in the log.
                    if (jump > 0.5f || frame % 30 == 0)
                        Line($"    frame {frame}: raven y {r.y - ground.y:0.00}, camera off the raven {fromRaven:0.00} m, moved {jump:0.00} m");
                }
                yield return null;
            }
            Line($"    camera stays at the raven: biggest offset {maxRavenFromCamera:0.00} m (the eye sits 0.14 m ahead)");
            const float ceiling = 3.2f;
            // Only the highest raven sample is tested against the floor piece's height; the lowest
            // sample and the raven-to-camera offset are reported but never fail the step.
            Check(HuginFlight.Active && maxRaven < ground.y + ceiling && maxCamFromLast < 0.5f,
                $"t1490 raven under a floor piece {(roofPiece != null ? "placed" : "MISSING")} at {ceiling:0.0} m: raven height {minRaven - ground.y:0.00}..{maxRaven - ground.y:0.00} m (expected below the roof), biggest camera jump in a frame {maxCamFromLast:0.00} m (expected < 0.5), flying {HuginFlight.Active}",
                ref bad);

            // The model: compare its scale with the game's Hugin, found in the
            // tutorial's raven prefab.
            var haveOwn = GameObject.Find("PT_HuginFlight");
            // The reference raven comes from the tutorial's raven prefab; if that is missing,
            // gameH falls back to 1.
            var src = Tutorial.instance != null ? Tutorial.instance.m_ravenPrefab : null;
            Raven own = null;
            // The first Raven found is kept, then replaced by any whose name contains Hugin, so
            // the last Hugin-named raven wins and the first raven is the fallback.
            if (src != null)
                foreach (var rv in src.GetComponentsInChildren<Raven>(true))
                    if (own == null || rv.name.Contains("Hugin")) own = rv;
            // With no own model mineH is 0, and the ratio prints 0 when gameH is not positive;
            // this comparison is only logged, never checked.
            float gameH = own != null && own.m_visual != null ? own.m_visual.transform.localScale.x : 1f;
            float mineH = haveOwn != null ? haveOwn.transform.localScale.x : 0f;
            Line($"  t1490 raven model {(haveOwn != null ? "found" : "not drawn (own raven hidden through his eyes)")}: scale {mineH:0.###}, game's Hugin {gameH:0.###}, ratio {(gameH > 0 ? mineH / gameH : 0):0.##}");

            // A workbench 2 m behind the player; its build range decides how
            // far out the raven is put to be out of reach.
            var bench = ZNetScene.instance.GetPrefab("piece_workbench");
            var near = bench != null
                ? Object.Instantiate(bench, p.transform.position - fwdFlat * 2f, Quaternion.identity)
                : null;
            yield return W(1f);
            var station = near != null ? near.GetComponent<CraftingStation>() : null;
            // Falls back to a 20 m build range when the workbench or its station is missing.
            float buildRange = station != null ? station.GetStationBuildRange() : 20f;
            // The raven goes 6 m past the build range but one metre short of hugin.range. For
            // example, a range of 20 and hugin.range of 30 give min(26, 29) = 26 m ahead and 2 m
            // up, about 28 m from the bench behind the player.
            HuginFlight.PutRavenForTest(p.transform.position
                + fwdFlat * Mathf.Min(buildRange + 6f, Tunables.Of("hugin.range") - 1f)
                + Vector3.up * 2f);
            yield return W(1f);
            // Read after a one second wait so the flight code has had frames to update the
            // out-of-reach flag.
            bool warned = HuginFlight.LastOutOfReach;

            // The placement preview from the distant raven, with building
            // costs switched back on.
            bool hadNoCost = p.m_noPlacementCost;
            bool hadNoBuildCost = ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);
            p.m_noPlacementCost = false;
            ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoBuildCost);
            p.SetSelectedPiece(pieceFab.GetComponent<Piece>());
            RcLook(p, Vector3.forward + Vector3.down);
            yield return W(1f);
            int heldFrames = 0, seenFrames = 0;
            Vector3 eyeBefore = p.m_eye.position;
            // WaitForEndOfFrame samples after LateUpdate and rendering. The ghost must be active
            // in every sampled frame, not just most of them.
            for (float ft = 0; ft < 1f; ft += Time.deltaTime)
            {
                yield return new WaitForEndOfFrame();
                seenFrames++;
                if (p.m_placementGhost != null && p.m_placementGhost.activeSelf)
                    heldFrames++;
            }
            // Also requires the raven to be more than 8 m from the player, so the test really
            // looks from afar.
            Check((HuginFlight.RavenForTest - p.transform.position).magnitude > 8f && heldFrames == seenFrames && seenFrames > 0,
                $"t1751 distant raven keeps placement ghost visible after LateUpdate: {heldFrames}/{seenFrames} frames",
                ref bad);
            // The body eye is compared before and after the second-long sampling; staying within
            // 0.5 m means the raven's temporary eye was handed back.
            Check(Vector3.Distance(eyeBefore, p.m_eye.position) < 0.5f,
                "t1751 temporary raven eye restores body eye position",
                ref bad);
            Check(p.m_placementStatus != Player.PlacementStatus.Valid,
                "t1751 unavailable distant placement remains invalid/red",
                ref bad);
            yield return Shot("t1751-distant-preview", 0.2f);
            p.m_noPlacementCost = hadNoCost;
            if (hadNoBuildCost) ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBuildCost);

            // Back inside the workbench's range the warning goes quiet.
            HuginFlight.PutRavenForTest(p.transform.position + Vector3.up * 2f);
            yield return W(1f);
            bool quiet = !HuginFlight.LastOutOfReach;
            // Passes only when the far position warned and the near position went quiet.
            Check(warned & quiet,
                $"t1490 workbench reach (build range {buildRange:0.#} m): raven outside -> warned {warned}; back inside -> quiet {quiet} (expected True, True)",
                ref bad);
            yield return Shot("flight1021-under-roof", 0.2f);
            // Flight is stopped before the spawned pieces are destroyed; the stat rows and
            // inventory are cleared last.
            HuginFlight.Stop(p);
            if (roofPiece != null) ZNetScene.instance.Destroy(roofPiece);
            if (near != null) ZNetScene.instance.Destroy(near);
            Rows();
            Clear(p);
            Line("  flight1021: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }


        static IEnumerator Fold1028Step(Player p)
        {
            ErrStart();
            int bad = 0;
            // Enables the equipment module when it is off and gives it a second to build. Only
            // Compact is restored at the end, so the module stays enabled.
            if (!Gear.Module.Enabled.Value)
            {
                Gear.Module.Enabled.Value = true;
                yield return W(1f);
            }

            // Start unfolded, with some gear on, and open the inventory.
            bool wasCompact = Gear.Module.Compact;
            Gear.Module.Compact = false;
            Clear(p);
            foreach (var name in new[] { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeDeerHide" })
            {
                var item = Give(p, name);
                if (item != null) p.EquipItem(item);
            }
            Give(p, "CookedMeat");
            Give(p, "Hammer");
            Give(p, "AxeBronze");
            var inventory = InventoryGui.instance;
            inventory.Show(null, 1);
            yield return W(1.5f);

            var sheet = Gear.Module.CurrentSheet;
            Expect(sheet != null && sheet.Alive, $"equipment window open: {sheet != null && sheet.Alive}", ref bad);
            // Without a sheet the step logs its errors and stops. A sheet that exists but is not
            // Alive still runs on and only counts the failed expectation.
            if (sheet == null)
            {
                inventory.Hide();
                Gear.Module.Compact = wasCompact;
                Line("  errors: " + ErrStop());
                yield break;
            }
            // These unfolded screen rectangles are the baseline that the unfold-again check
            // compares with SameRect.
            var unfolded = ScreenRect(sheet.Panel);
            var unfoldedHelmet = ScreenRect(sheet.CellRect(Gear.Slot.Helmet));
            var unfoldedTrinket = ScreenRect(sheet.CellRect(Gear.Slot.Trinket));
            var button = sheet.FoldButton;
            Expect(button != null && button.gameObject.activeInHierarchy,
                $"fold tab drawn: {button != null && button.gameObject.activeInHierarchy}, arrow «{sheet.FoldArrow}» (expected ‹)", ref bad);
            Expect(!sheet.DollAsleep && sheet.AppearanceTabShown,
                $"unfolded: doll awake {!sheet.DollAsleep}, appearance tab {sheet.AppearanceTabShown}", ref bad);
            Line($"  unfolded panel {R(unfolded)}, helmet {R(unfoldedHelmet)}, trinket {R(unfoldedTrinket)}");
            yield return Shot("fold-1-unfolded", 0.4f);

            // One press on the tab folds the window.
            button?.onClick.Invoke();
            yield return W(1f);
            var folded = ScreenRect(sheet.Panel);
            var cells = sheet.ShownCells().ToList();
            int overlaps = 0;
            var shown = new List<string>();
            // Every pair of shown cells is tested. A pair counts only when both overlap extents
            // exceed 2 px, so cells at x 0 to 50 and 49 to 99 give ox = 1 and are accepted as
            // neighbours. At most six pairs are named in the message.
            for (int i = 0; i < cells.Count; i++)
                for (int j = i + 1; j < cells.Count; j++)
                {
                    var a = ScreenRect(cells[i].Value);
                    var b = ScreenRect(cells[j].Value);
                    float ox = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
                    float oy = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
                    if (ox > 2f && oy > 2f)
                    {
                        overlaps++;
                        if (shown.Count < 6)
                            shown.Add($"{cells[i].Key}/{cells[j].Key}");
                    }
                }
            int outside = 0;
            var lost = new List<string>();
            foreach (var kv in cells)
            {
                var r = ScreenRect(kv.Value);
                // Horizontally each cell must stay within the folded panel, with 3 px slack on
                // either side. Vertically it is held only to the screen height, not to the panel.
                if (r.xMin < folded.xMin - 3f || r.xMax > folded.xMax + 3f || r.yMin < 0 || r.yMax > Screen.height)
                {
                    outside++;
                    if (lost.Count < 6) lost.Add($"{kv.Key} {R(r)}");
                }
            }
            Expect(Gear.Module.Compact && sheet.FoldArrow == "›",
                $"tab click folds: compact {Gear.Module.Compact}, arrow «{sheet.FoldArrow}» (expected ›)", ref bad);
            // Folding has to cut the panel to under 65 percent of its unfolded width.
            Expect(folded.width < unfolded.width * 0.65f,
                $"folded panel narrower: {folded.width:0} px vs {unfolded.width:0} px unfolded {R(folded)}", ref bad);
            Expect(sheet.DollAsleep && !sheet.AppearanceTabShown,
                $"folded: doll asleep {sheet.DollAsleep}, appearance tab hidden {!sheet.AppearanceTabShown}", ref bad);
            Expect(!sheet.DollDrawn,
                $"folded: doll picture not drawn: {!sheet.DollDrawn}", ref bad);
            Expect(overlaps == 0,
                $"folded: {cells.Count} cells drawn, overlapping pairs {overlaps} {string.Join(AgComma, shown)} (expected 0)", ref bad);
            Expect(outside == 0,
                $"folded: cells outside the panel or the screen {outside} {string.Join(AgComma, lost)} (expected 0)", ref bad);
            // A tab with xMin below 0 has been pushed off the left screen edge.
            Expect(button != null && button.gameObject.activeInHierarchy
                && ScreenRect(button.transform as RectTransform).xMin >= 0,
                $"fold tab still on screen at {(button != null ? R(ScreenRect(button.transform as RectTransform)) : AgNone)}", ref bad);
            // These slot positions are only logged for inspection; no check depends on them.
            foreach (var s in new[] { Gear.Slot.Helmet, Gear.Slot.Belt, Gear.Slot.Trinket, Gear.Slot.Food0,
                                      Gear.Slot.Potion0, Gear.Slot.Tool0, Gear.Slot.Tool4 })
                Line($"    {s}: shown {sheet.CellShown(s)} at {R(ScreenRect(sheet.CellRect(s)))}");
            yield return Shot("fold-2-folded", 0.4f);

            // Survives a close and reopen.
            inventory.Hide();
            yield return W(1f);
            inventory.Show(null, 1);
            yield return W(1.5f);
            // The sheet is read again after reopening instead of reusing the earlier reference.
            // The folded width must come back within 3 px.
            sheet = Gear.Module.CurrentSheet;
            Expect(sheet != null && Gear.Module.Compact && sheet.DollAsleep && Mathf.Abs(ScreenRect(sheet.Panel).width - folded.width) < 3f,
                $"reopened inventory stays folded: compact {Gear.Module.Compact}, doll asleep {sheet?.DollAsleep}, width {(sheet != null ? ScreenRect(sheet.Panel).width : 0f):0} (expected {folded.width:0})", ref bad);
            if (sheet == null)
            {
                inventory.Hide();
                Gear.Module.Compact = wasCompact;
                Line("  errors: " + ErrStop());
                yield break;
            }
            yield return Shot("fold-3-reopened", 0.4f);

            // Back to the same places as before, same sizes, the same pose.
            sheet.FoldButton?.onClick.Invoke();
            yield return W(1.5f);
            var unfolded2 = ScreenRect(sheet.Panel);
            var helmet = ScreenRect(sheet.CellRect(Gear.Slot.Helmet));
            var trinket = ScreenRect(sheet.CellRect(Gear.Slot.Trinket));
            Expect(!Gear.Module.Compact && SameRect(unfolded2, unfolded)
                && SameRect(helmet, unfoldedHelmet) && SameRect(trinket, unfoldedTrinket),
                $"unfolded again: panel {R(unfolded2)} (was {R(unfolded)}), helmet {R(helmet)}, trinket {R(trinket)} - same places", ref bad);
            Expect(!sheet.DollAsleep && sheet.AppearanceTabShown && sheet.FoldArrow == "‹",
                $"unfolded again: doll awake {!sheet.DollAsleep}, appearance tab {sheet.AppearanceTabShown}, arrow «{sheet.FoldArrow}»", ref bad);
            Expect(sheet.DollDrawn,
                $"unfolded again: doll picture drawn: {sheet.DollDrawn}", ref bad);
            yield return Shot("fold-4-unfolded-again", 0.4f);

            /* Open the bag with the tree open and compare the canvases: the
               bag sits over the tree, the equipment window and the crafting
               panel under it, and the doll under the tree sleeps. */
            inventory.Hide();
            yield return W(0.8f);
            // The tree window is created if needed and toggled, then IsOpen is checked below once
            // the bag is shown over it.
            TreeWindow.Ensure();
            TreeWindow.Instance.ToggleTree(false);
            yield return W(2f);
            inventory.Show(null, 1);
            yield return W(2f);
            var treeCanvas = TreeWindow.Instance != null ? TreeWindow.Instance.GetComponentInChildren<Canvas>() : null;
            // With no tree canvas the tree order is taken as 1000 for the comparisons.
            int treeOrder = treeCanvas != null ? treeCanvas.rootCanvas.sortingOrder : 1000;
            int bagOrder = CanvasOf(inventory.m_player)?.sortingOrder ?? -1;
            sheet = Gear.Module.CurrentSheet;
            // A missing sheet or sheet canvas gives -1, which the windowOrder >= 0 test rejects.
            int windowOrder = sheet != null ? CanvasOf(sheet.Panel)?.sortingOrder ?? -1 : -1;
            int craftOrder = CanvasOf(inventory.m_crafting)?.sortingOrder ?? -1;
            Expect(TreeWindow.IsOpen && bagOrder > treeOrder,
                $"bag over the tree: tree open {TreeWindow.IsOpen}, bag order {bagOrder} > tree {treeOrder}", ref bad);
            Expect(windowOrder >= 0 && windowOrder < treeOrder && craftOrder < treeOrder,
                $"equipment window order {windowOrder}, crafting {craftOrder} - under the tree {treeOrder}", ref bad);
            Expect(sheet != null && sheet.DollAsleep,
                $"perf: the doll under the tree sleeps (nothing renders it): asleep {sheet?.DollAsleep}", ref bad);
            yield return Shot("fold-5-tree-bag", 0.6f);
            inventory.Hide();
            yield return W(0.8f);

            /* Close the tree and reopen the bag: bag and equipment window are
               on one canvas again. */
            if (TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
            yield return W(0.8f);
            inventory.Show(null, 1);
            yield return W(1.5f);
            bagOrder = CanvasOf(inventory.m_player)?.sortingOrder ?? -1;
            sheet = Gear.Module.CurrentSheet;
            // A missing sheet canvas yields -2 rather than -1, so it can never match a missing bag
            // canvas and pass by accident.
            Expect(sheet != null && sheet.Alive && bagOrder == (CanvasOf(sheet.Panel)?.sortingOrder ?? -2),
                $"tree closed: bag and equipment window on one canvas again ({bagOrder})", ref bad);
            yield return Shot("fold-6-after-tree", 0.4f);
            inventory.Hide();

            // Puts back the fold state the player had before the step.
            Gear.Module.Compact = wasCompact;
            Line("  fold1028: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
