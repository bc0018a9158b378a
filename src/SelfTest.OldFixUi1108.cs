/*
 * A coroutine that checks three things in the arena: who owns a spawned anvil's network record,
 * how Tab toggles the bag while the tree window stays open, and where the class plaques sit on the
 * tree. One UiChecks instance carries the player, the inventory GUI, the anvil's container, its
 * ZDO, the session ID and a failure count through the whole run. The steps run in order and wait
 * between them so each UI change can settle. The player's custom data and the subclass settings
 * are saved before they are changed and restored at the end. ErrStart and ErrStop bracket the run
 * so the errors it caused are reported with the summary.
 */
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using PassiveTree.RunicCraft;
using PassiveTree.UI;

namespace PassiveTree;

public static partial class SelfTest
{
    private sealed partial class UiChecks
    {
        /// <summary>
        /// State shared between RunItemChecks1 and the UiChecks methods it yields to; it stays set
        /// for the whole run.
        /// </summary>
        public Player p;
        public InventoryGui gui;
        public int bad;
        public Container c;
        public ZDO zdo;
        public long me;
    }

    // Anvil ownership (2105), Tab between the bag and the tree (2137) and
    // the class plaques on the tree (2108).
    private static IEnumerator RunItemChecks1(Player p)
    {
        var ui = new UiChecks();
        ui.p = p;
        ErrStart();
        // Starts at zero so the closing summary reports only this run's failures.
        ui.bad = 0;
        Clear(ui.p);
        yield return ToArena(ui.p);

        ui.gui = InventoryGui.instance;
        // Logs the input update mode, background behaviour, window focus and keyboard state beside
        // the results, which helps read a simulated key press that had no effect.
        Line($"  input: updateMode {InputSystem.settings.updateMode}, background {InputSystem.settings.backgroundBehavior}, focused {Application.isFocused}, keyboard {(Keyboard.current != null ? "enabled " + Keyboard.current.enabled : AgNone)}");
        // The anvil is placed 2.5 m behind the player, and the one-second wait gives it time to
        // set up before its container is read.
        var anvil = UnityEngine.Object.Instantiate(Anvil.Prefab, ui.p.transform.position - ui.p.transform.forward * 2.5f, Quaternion.identity);
        yield return W(1f);

        ui.c = anvil.GetComponent<Container>();
        // The ZDO and this session's ID are stored on ui for the two ownership checks that follow.
        ui.zdo = ui.c.m_nview.GetZDO();
        ui.me = ZDOMan.GetSessionID();
        yield return ui.OwnerCheck(false, "t2105 not the owner");
        yield return ui.OwnerCheck(true, "t2105 owner");
        // Ownership goes back to this session after the checks and before the anvil is destroyed.
        ui.zdo.SetOwner(ui.me);
        yield return null;
        ZNetScene.instance.Destroy(anvil);
        yield return W(0.3f);

        TreeWindow.Ensure();
        var win = TreeWindow.Instance;
        win.Open();
        yield return W(3f);
        ui.Check(TreeWindow.IsOpen, $"t2137 tree open, timeScale {Time.timeScale}");
        // Each Tab is sent as a press and then a release on the Inventory binding, and each step
        // is awaited in that order.
        yield return FixUiKeyDown("Inventory", Key.Tab);
        yield return FixUiKeyUp("Inventory");
        yield return W(ArenaFlat);
        ui.Check(InventoryGui.IsVisible() && TreeWindow.IsOpen, $"t2137 Tab: bag open {InventoryGui.IsVisible()}, tree still open {TreeWindow.IsOpen}");
        var treeCanvas = win.GetComponentInChildren<Canvas>();
        // Fallbacks keep a missing canvas from throwing: without a tree canvas the tree counts as
        // 1000, and without a bag root canvas the bag counts as -1, so -1 > 1000 fails the check.
        var treeOrder = treeCanvas != null ? treeCanvas.rootCanvas.sortingOrder : 1000;
        var bagOrder = RootCanvasOf(ui.gui.m_player)?.sortingOrder ?? -1;
        ui.Check(bagOrder > treeOrder, $"t2137 bag order {bagOrder} above the tree {treeOrder}");
        yield return Shot("t2137-bag-over-tree", 0.3f);

        yield return FixUiKeyDown("Inventory", Key.Tab);
        yield return FixUiKeyUp("Inventory");
        yield return W(0.6f);
        ui.Check(!InventoryGui.IsVisible() && TreeWindow.IsOpen, $"t2137 second Tab closes the bag: bag {InventoryGui.IsVisible()}, tree {TreeWindow.IsOpen}");
        // With focus in the search field, the third Tab still has to open the bag and must also
        // end typing.
        win.FocusSearch(true);
        yield return W(0.3f);
        ui.Check(TreeWindow.TypingInSearch, "t2137 search field focused for the next press");
        yield return FixUiKeyDown("Inventory", Key.Tab);
        yield return FixUiKeyUp("Inventory");
        yield return W(0.8f);
        ui.Check(InventoryGui.IsVisible() && !TreeWindow.TypingInSearch, $"t2137 Tab from the search field: bag {InventoryGui.IsVisible()}, still typing {TreeWindow.TypingInSearch}");
        ui.gui.Hide();
        yield return W(0.5f);

        var saved = new Dictionary<string, string>(ui.p.m_customData);
        var anyPath = Subclasses.AnyPath;
        var heir = Subclasses.Find("jotun_heir");
        // With a path set and no class active, the plaques are expected to stay on the tree rather
        // than be docked.
        ui.p.m_customData["pt.path"] = "dreng";
        ui.Check(TreeWindow.IsOpen && !win.PlaquesDocked, $"t2108 no class: plaques on the tree (docked {win.PlaquesDocked})");
        win.CenterForTest(1f);
        yield return W(1f);
        yield return Shot("t2108-no-class", 0.3f);

        ui.Check(Subclasses.Activate(ui.p, heir), "t2108 class taken");
        TreeWindow.ClassTreeChanged();
        yield return W(ArenaFlat);
        ui.Check(win.PlaquesDocked, $"t2108 class tree shown: plaques docked {win.PlaquesDocked}");
        // At zoom levels 1, 1.6 and 0.7, each pass needs at least one class node, none covered by
        // a plaque, and the plaques on screen.
        foreach (var zoom in new[] { 1f, 1.6f, 0.7f })
        {
            win.CenterForTest(zoom);
            yield return W(0.8f);
            var report = win.PlaqueReportForTest();
            ui.Check(report.Item2 == 0 && report.Item3 && report.Item1 > 0, $"t2108 zoom {zoom}: {report.Item1} class nodes, {report.Item2} under a plaque, plaques on screen {report.Item3}, {report.Item6}");
            yield return Shot("t2108-class-zoom-" + zoom.ToString("0.0"), 0.3f);
        }

        // The points help panel must appear on screen without covering the plaque, and it is
        // hidden again afterwards.
        win.ShowPointsInfoForTest(true);
        yield return W(0.5f);
        var help = win.PlaqueReportForTest();
        ui.Check(help.Item4 && !help.Item5, $"t2108 points help: on screen {help.Item4}, covers the plaque {help.Item5}");
        yield return Shot("t2108-points-help", 0.3f);
        win.ShowPointsInfoForTest(false);
        yield return W(0.2f);

        // Clearing the preview and the active-class key, then calling ClassTreeChanged, returns
        // the window to the no-class state, so the plaques should undock.
        Subclasses.Preview = null;
        ui.p.m_customData.Remove("pt.sub.active");
        TreeWindow.ClassTreeChanged();
        yield return W(1f);
        ui.Check(!win.PlaquesDocked, $"t2108 class gone: plaques back on the tree (docked {win.PlaquesDocked})");

        ui.p.m_customData.Clear();
        foreach (var kv in saved) ui.p.m_customData[kv.Key] = kv.Value;
        Subclasses.AnyPath = anyPath;
        Subclasses.Preview = null;
        TreeWindow.ClassTreeChanged();
        // Toggle is called only when the window is open, so this closes it and never reopens it.
        if (TreeWindow.IsOpen) win.Toggle();
        yield return W(0.5f);

        Clear(ui.p);
        Line("  fixui1108: " + (ui.bad == 0 ? "OK" : ui.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
} // SelfTest
