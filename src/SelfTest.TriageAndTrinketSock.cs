/*
 * Runs in-game checks as coroutines that yield waits between steps and log one line per result,
 * with a trailing "! FAIL" marker on anything unexpected. The salvage check spawns a workbench
 * beside the player, places three clubs (worn, hotbar, bag) and opens the bag so the crafting
 * panel builds the salvage rows it inspects. The tree check waits for the tree window and measures
 * frames while nodes wake, then fits and zooms. Each check tallies failures in a local counter and
 * ends with a summary and the collected errors line. The last routine only prints trinket
 * properties.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;


namespace PassiveTree;

public static partial class SelfTest
{
    static IEnumerator TriageSalvage(Player player)
    {
        ErrStart();
        // Every failed expectation below adds one, so the summary line reports a count rather than
        // the first failure.
        var triageFailed = 0;
        // 1247: the salvage list at a working workbench. A worn club and a hotbar club are in
        // use and must not be offered; a club in the bag must be.
        var inv = InventoryGui.instance;
        var inv1 = player.GetInventory();
        var wb = ZNetScene.instance.GetPrefab("piece_workbench");
        if (inv == null || wb == null)
        {
            Line("  t1247: no InventoryGui or workbench  ! FAIL"); Line("  errors: " + ErrStop());
        }
        else
        {
            // Placed two units along Fw(player) from the player's position, and given 0.8 s to
            // settle before its CraftingStation is read.
            var bench = Object.Instantiate(wb, player.transform.position + Fw(player) * 2f,
                Quaternion.identity);
            yield return W(0.8f);
            var st = bench.GetComponentInChildren<CraftingStation>();
            CloseAll();
            var worn = GiveRaw(player, "Club");
            var hot = GiveRaw(player, "Club");
            var loose = GiveRaw(player, "Club");
            // All three clubs are needed for the comparison, so if any is missing the bench is
            // destroyed and the check ends.
            if (worn == null || hot == null || loose == null)
            {
                Line("  t1247: could not give clubs  ! FAIL");
                Object.Destroy(bench);
                Line("  errors: " + ErrStop());
            }
            else
            {
                yield return Wield(player, worn, 4f);
                // Moves the clubs to two different grid cells, presumably a hotbar slot and a bag
                // slot, and the next line logs the positions they got.
                Where(hot, 5, 0);
                Where(loose, 3, 2);
                Line($"  t1247 clubs: worn {player.IsItemEquiped(worn)} @{worn.m_gridPos}, hotbar @{hot.m_gridPos}, bag @{loose.m_gridPos}");
                CloseAll();
                inv.Show(null);            // the player's own bag at the bench
                yield return W(0.4f);
                CloseAll();
                // Salvage test mode stays on until it is switched off again near the end, so the
                // rows read below come from it.
                CraftSalvage.TestSalvaging(true);
                inv.UpdateCraftingPanel();
                yield return W(ArenaBumpsMax);
                var rows = CraftSalvage.TestRows(inv);
                // True only for a single row holding the bag club itself. With rows [bag] it
                // passes; with [bag, hotbar] the count is 2 and it fails.
                var gotLoose = rows.Count == 1 && ReferenceEquals(rows[0].Item1, loose);
                // An empty list fails here as well, so an empty salvage list counts two problems
                // together with the line above.
                var allInUse = rows.Count > 0 && rows.All(r => r.Item2);
                if (!gotLoose) { triageFailed++; }
                if (!allInUse) { triageFailed++; }
                var names = string.Join(AgComma, rows.Select(RowName).ToArray());
                Line($"  t1247 salvage list at the workbench: [{names}] (expected [bag+tip]: the worn club and the hotbar club are not offered)" + (gotLoose && allInUse ? "" : "  ! FAIL"));
                Line($"  t1247 rule: worn in use {CraftSalvage.InUse(player, worn)}, hotbar in use {CraftSalvage.InUse(player, hot)}, bag in use {CraftSalvage.InUse(player, loose)} (expected True, True, False)");
                // Checks the rule directly as well as the list, so a fault in the rule and a fault
                // in the row building show up as separate problems.
                if (!CraftSalvage.InUse(player, worn) || !CraftSalvage.InUse(player, hot) || CraftSalvage.InUse(player, loose)) { triageFailed++; }
                var cb = inv.m_availableRecipes.Count > 0 ? inv.m_availableRecipes[0].InterfaceElement : null;
                var ui = cb != null ? cb.GetComponent<UITooltip>() : null;
                if (ui != null)
                {
                    // Hides any open tooltip first, so that m_current after the hover can only
                    // come from this row.
                    UITooltip.HideTooltip();
                    var failed = AgNone;
                    // An exception from the hover is recorded by its type name instead of stopping
                    // the coroutine, and it counts as a failure.
                    try { ui.OnHoverStart(cb); }
                    catch (System.Exception x) { failed = x.GetType().Name; }
                    var win = UITooltip.m_tooltip != null && ReferenceEquals(UITooltip.m_current, ui);
                    if (!win || failed != AgNone) { triageFailed++; }
                    Line($"  t1247 hover on the bag club's row: window {win}, topic '{ui.m_topic}', exception {failed} (expected window True, topic {loose.m_shared.m_name}){(win && failed == AgNone ? "" : "  ! FAIL")}");
                    UITooltip.HideTooltip();
                }
                else
                {
                    triageFailed++;
                    Line("  t1247 no row tooltip to hover  ! FAIL");
                }
                // Test mode is turned off before the panel is hidden and the clubs and bench are
                // removed, so later checks do not run with it.
                CraftSalvage.TestSalvaging(false);
                inv.Hide();
                Clear(player);
                Object.Destroy(bench);
                Line("  t1247 salvage list: " + (triageFailed == 0 ? "OK" : triageFailed + " problem(s)"));
                Line("  errors: " + ErrStop());
            }
        }
    }

    // 1245: the tree's tiles sleep and wake in the background; each wake must stay cheap
    // and no frame may run long while the tree is fitted and zoomed.
    static IEnumerator TriageTreeTiles(Player player)
    {
        ErrStart();
        var triageFailed = 0;
        TreeWindow.Ensure();
        var t = TreeWindow.Instance;
        var t0 = Time.realtimeSinceStartup;
        // Polls every half second for up to 90 s, taking the instance again each time because it
        // may not exist yet.
        while ((t == null || !t.Ready) && Time.realtimeSinceStartup - t0 < 90f)
        {
            yield return W(0.5f);
            t = TreeWindow.Instance;
        }
        if (t == null || !t.Ready)
        {
            Line("  t1245: tree not built in 90 s  ! FAIL");
            Line("  errors: " + ErrStop());
            yield break;
        }
        // Records how many nodes were asleep before waking, since the frame limit applies only if
        // there was something to wake.
        var sleptAtStart = t.TestAsleep;
        // Watch the worst frame while the tiles wake in the background.
        var wakeWorst = 0f;
        var w0 = Time.realtimeSinceStartup;
        while (t.TestAsleep > 0 && Time.realtimeSinceStartup - w0 < 60f)
        {
            // Uses unscaled delta time so a changed time scale does not hide a long frame.
            wakeWorst = Mathf.Max(wakeWorst, Time.unscaledDeltaTime);
            yield return null;
        }
        // If no node was asleep at the start, the frame time is ignored. With 40 asleep and a
        // worst frame of 0.3 s, it fails even when all 40 are awake.
        var awake = t.TestAsleep == 0 && (sleptAtStart == 0 || wakeWorst < 0.25f);
        if (!awake) { triageFailed++; }
        Line($"  t1245 background wake: {sleptAtStart} nodes asleep at the start, {t.TestAsleep} left after {Time.realtimeSinceStartup - w0:0.0} s, worst frame {wakeWorst * 1000f:0} ms (expected all awake, frames < 250 ms){(awake ? "" : "  ! FAIL")}");
        if (!TreeWindow.IsOpen) { t.ToggleTree(false); }
        yield return W(0.5f);
        // Resets the wake counters so the checks after the fit and zoom measure only those steps.
        t.TestWoken = 0;
        t.TestWakeMaxMs = 0;
        System.Single worst = 0f;
        t.TestFit();
        yield return FrameTimed(Watch(1.5f), f => worst = Mathf.Max(worst, f));
        var whole = t.TestTiles();
        Line($"  t1245 whole tree: tiles {whole.Item1}, on screen {whole.Item2}, waiting {whole.Item3}, tile objects switched off {whole.Item4}");
        t.TestZoom(4f); yield return FrameTimed(Watch(1.5f), f => worst = Mathf.Max(worst, f));
        t.TestZoom(0.25f); yield return FrameTimed(Watch(1.5f), f => worst = Mathf.Max(worst, f));
        {
            var zoomedOut = t.TestTiles();
            // The tuple reads as tiles, on screen, waiting and switched off, as the log lines name
            // them. It passes only when some tiles are on screen and none are waiting or switched
            // off.
            var back = zoomedOut.Item4 == 0 && zoomedOut.Item3 == 0 && zoomedOut.Item2 > 0;
            if (!back) { triageFailed++; }
            Line($"  t1245 after zoom in and out: tiles {zoomedOut.Item1}, on {zoomedOut.Item2}, waiting {zoomedOut.Item3}, objects switched off {zoomedOut.Item4} (expected none switched off, none waiting){(back ? "" : "  ! FAIL")}");
        }
        // Needs at least one wake during the fit and zoom, so a run that woke nothing fails
        // instead of passing with a maximum of zero.
        var good = t.TestWoken > 0 && t.TestWakeMaxMs < 5d;
        if (!good) { triageFailed++; }
        Line($"  t1245 tiles woken {t.TestWoken}, slowest wake {t.TestWakeMaxMs:0.00} ms (expected some woken, each < 5 ms; the report had 100-500 ms frames){(good ? "" : "  ! FAIL")}");
        var frameOk = worst < 0.25f;
        if (!frameOk) { triageFailed++; }
        Line($"  t1245 worst frame while fitting and zooming: {worst * 1000f:0} ms (expected < 250){(frameOk ? "" : "  ! FAIL")}");
        yield return Shot("triagea-tree", 0.2f);
        if (TreeWindow.IsOpen) { t.Toggle(); }
        Line("  t1245 tree tiles: " + (triageFailed == 0 ? "OK" : triageFailed + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    // Runs the inner routine step by step and reports the unscaled frame time each time it resumes.
    static IEnumerator FrameTimed(IEnumerator inner, System.Action<float> seen)
    {
        while (inner.MoveNext())
        {
            yield return inner.Current;
            seen(Time.unscaledDeltaTime);
        }
    }

    static IEnumerator TrinketSockStep(Player player)
    {
        var allowed = new List<string>();
        foreach (GameObject item in ObjectDB.instance.m_items)
        {
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            var sh = drop?.m_itemData?.m_shared;
            if (sh != null && sh.m_itemType == ItemDrop.ItemData.ItemType.Trinket)
            {
                // The checks below get a clone with m_dropPrefab set to the database prefab.
                var clone = drop.m_itemData.Clone();
                clone.m_dropPrefab = item;
                allowed.Add(string.Format("{0}: stack {1}, rarity {2}, sockets {3}, punch {4}, tags [{5}]", item.name, sh.m_maxStackSize, Rarity.CanHave(clone), ItemSockets.CanHave(clone), RuneActions.CanTarget("PT_RunicPunch", clone), string.Join(",", ItemTags.Of(clone).All.ToArray())));
                // Stops after six trinkets, so only the first six in database order are listed.
                if (allowed.Count >= 6) { break; }
            }
        }
        foreach (var r in allowed) { Line("  " + r); }
        Line("  t1047: " + Wiki.Mark("12% increased strike damage, 8% increased slam area, phantom strike chance"));
        var k = Jewels.Find("PT_Jewel_TrailOfTheFirstAntler");
        // When the jewel is not found, k is null and the line ends in an empty value.
        Line("  t1042 trail limit: " + k?.LimitOf);
        yield break;
    }
}
