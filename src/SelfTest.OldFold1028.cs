/*
 * Two step-by-step self-test runs are written as hand-built IEnumerator state machines; each
 * MoveNext runs one step, stores the next state and a value in Current, and returns true until the
 * last step returns false. bnj folds and unfolds the compact equipment sheet inside the inventory,
 * checks where the cells and the fold tab are drawn, and checks how the canvas sorting orders of
 * the bag, sheet and crafting panel relate to the stats tree window. bnk sets up a food recipe
 * with a spawned crafting station, crafts it through InventoryGui.DoCrafting with temporary
 * Harmony probes, and checks the stamped bonuses on normal and extra portions before and after
 * pickup. Both runs bracket their work with ErrStart and ErrStop, and pass each check to their
 * context's bad counter through fst or qgv. bnm is given here with its fields, constructor and
 * Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using static PassiveTree.UI.Styles;
using static PassiveTree.UI.CharWindow;
namespace PassiveTree
{
public static partial class SelfTest
{
    private sealed partial class bnj : IEnumerator<object>, IDisposable, IEnumerator
    {
        /// <summary>
        /// Fields used across steps: xgh is the state, xgi the value exposed as Current, xgj the
        /// context whose bad count forms the final verdict, xgk the saved Compact flag, xgl the
        /// InventoryGui, xgm the current sheet, xgn/xgo/xgp the unfolded panel, helmet and trinket
        /// rects, xgq the fold button and xgr the folded panel rect. Each case first sets xgh to
        /// -1, so re-entering after a step has started lands in default and returns false.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            int state = xgh;
            int overlaps;
            System.Collections.Generic.List <string> overlapPairs;
            int outside;
            System.Collections.Generic.List <string> outsideCells;
            UnityEngine.Rect panel, helmet, trinket;
            UnityEngine.Canvas treeCanvas;
            int treeOrder, bagOrder, sheetOrder, craftOrder;
            switch (state)
            {
                default:
                    return false;
                case 0:
                    xgh = -1;
                    ErrStart();
                    xgj.bad = 0;
                    // When the gear module is off it is switched on and one step is yielded first;
                    // state 1 then breaks out to the same setup that state 0 reaches directly when
                    // the module is already on.
                    if (!Gear.Module.Enabled.Value)
                    {
                        Gear.Module.Enabled.Value = true;
                        xgi = W(1f);
                        xgh = 1;
                        return true;
                    }
                    break;
                case 1:
                    xgh = -1;
                    break;
                case 2:
                    xgh = -1;
                    // ---- the unfolded sheet ----
                    xgm = Gear.Module.CurrentSheet;
                    fst(xgm != null && xgm.Alive, "equipment window open: " + ((xgm != null && xgm.Alive).ToString()), ref xgj);
                    // Without a sheet, none of the later steps can run, so the inventory is
                    // hidden, the saved Compact flag is put back and the run ends here.
                    if (xgm == null)
                    {
                        xgl.Hide();
                        Gear.Module.Compact = xgk;
                        Line("  errors: " + ErrStop());
                        return false;
                    }

                    // These three rects are the baseline that state 9 compares against after
                    // unfolding again.
                    xgn = fsu(xgm.Panel);
                    xgo = fsu(xgm.CellRect(Gear.Slot.Helmet));
                    xgp = fsu(xgm.CellRect(Gear.Slot.Trinket));
                    xgq = xgm.FoldButton;
                    fst(xgq != null && xgq.gameObject.activeInHierarchy, string.Format("fold tab drawn: {0}, arrow «{1}» (expected ‹)", xgq != null && xgq.gameObject.activeInHierarchy, xgm.FoldArrow), ref xgj);
                    fst(!xgm.DollAsleep && xgm.AppearanceTabShown, string.Format("unfolded: doll awake {0}, appearance tab {1}",
                        !xgm.DollAsleep, xgm.AppearanceTabShown), ref xgj);
                    Line("  unfolded panel " + R(xgn) + ", helmet " + R(xgo) + ", trinket " + R(xgp));
                    xgi = Shot("fold-1-unfolded", 0.4f);
                    xgh = 3;
                    return true;
                case 3:
                    xgh = -1;
                    // ---- fold by the tab click ----
                    xgq?.onClick.Invoke();
                    xgi = W(1f);
                    xgh = 4;
                    return true;
                case 4:
                    xgh = -1;
                    // The folded panel rect is kept in xgr; state 7 compares the reopened width
                    // with it and the bounds check below uses its horizontal edges.
                    xgr = fsu(xgm.Panel);
                    System.Collections.Generic.List <System.Collections.Generic.KeyValuePair<Gear.Slot, UnityEngine.RectTransform>> shown = xgm.ShownCells().ToList();
                    overlaps = 0;
                    overlapPairs = new System.Collections.Generic.List<string>();
                    // Each unordered pair of shown cells is tested once (v starts after u). A pair
                    // counts only when the overlap exceeds 2 px on both axes: with ra spanning x
                    // 0–50 and rb spanning x 49–100, ox is 50 − 49 = 1, so shared borders or
                    // rounding are not reported.
                    for (int u = 0; u < shown.Count; u++)
                    for (int v = u + 1; v < shown.Count; v++)
                    {
                        UnityEngine.Rect ra = fsu(shown[u].Value);
                        UnityEngine.Rect rb = fsu(shown[v].Value);
                        float ox = Mathf.Min(ra.xMax, rb.xMax) - Mathf.Max(ra.xMin, rb.xMin);
                        float oy = Mathf.Min(ra.yMax, rb.yMax) - Mathf.Max(ra.yMin, rb.yMin);
                        if (ox > 2f && oy > 2f)
                        {
                            overlaps++;
                            // Only the first six offending pairs are named in the message, while
                            // overlaps still counts all of them.
                            if (overlapPairs.Count < 6)
                                overlapPairs.Add(shown[u].Key.ToString() + "/" + shown[v].Key);
                        }
                    }
                    outside = 0;
                    outsideCells = new System.Collections.Generic.List<string>();
            foreach (System.Collections.Generic.KeyValuePair<Gear.Slot, UnityEngine.RectTransform> cell in shown)
                    {
                        UnityEngine.Rect r = fsu(cell.Value);
                        // Horizontally a cell may stick out up to 3 px past the folded panel's
                        // edges; vertically it is only checked against the screen, from 0 to
                        // Screen.height.
                        if (r.xMin < xgr.xMin - 3f || r.xMax > xgr.xMax + 3f || r.yMin < 0f || r.yMax > Screen.height)
                        {
                            outside++;
                            if (outsideCells.Count < 6) outsideCells.Add(cell.Key + " " + R(r));
                        }
                    }
                    fst(Gear.Module.Compact && xgm.FoldArrow == "›", string.Format("tab click folds: compact {0}, arrow «{1}» (expected ›)",
                        Gear.Module.Compact, xgm.FoldArrow), ref xgj);
                    // The folded panel must be under 65% of the unfolded width, e.g. an unfolded
                    // width of 600 px means the folded one has to be below 390 px.
                    fst(xgr.width < xgn.width * 0.65f, string.Format("folded panel narrower: {0:0} px vs {1:0} px unfolded {2}",
                        xgr.width, xgn.width, R(xgr)), ref xgj);
                    fst(xgm.DollAsleep && !xgm.AppearanceTabShown, string.Format("folded: doll asleep {0}, appearance tab hidden {1}",
                        xgm.DollAsleep, !xgm.AppearanceTabShown), ref xgj);
                    fst(!xgm.DollDrawn, string.Format("folded: doll picture not drawn: {0}", !xgm.DollDrawn), ref xgj);
                    fst(overlaps == 0, string.Format("folded: {0} cells drawn, overlapping pairs {1} {2} (expected 0)",
                        shown.Count, overlaps, string.Join(AgComma, overlapPairs)), ref xgj);
                    fst(outside == 0, string.Format("folded: cells outside the panel or the screen {0} {1} (expected 0)",
                        outside, string.Join(AgComma, outsideCells)), ref xgj);
                    // The tab's left edge must stay at x ≥ 0 once folded; when there is no tab the
                    // message shows AgNone instead of a rect.
                    fst(xgq != null && xgq.gameObject.activeInHierarchy && fsu((RectTransform)xgq.transform).xMin >= 0f,
                        "fold tab still on screen at " + (xgq != null ? R(fsu((RectTransform)xgq.transform)) : AgNone), ref xgj);
                    // These slots are only logged, shown flag and rect, and are not checked.
                    foreach (Gear.Slot sl in new [] {Gear.Slot.Helmet, Gear.Slot.Belt, Gear.Slot.Trinket,
                        Gear.Slot.Food0, Gear.Slot.Potion0, Gear.Slot.Tool0, Gear.Slot.Tool4})
                        Line(string.Format("    {0}: shown {1} at {2}", sl, xgm.CellShown(sl), R(fsu(xgm.CellRect(sl)))));
                    xgi = Shot("fold-2-folded", 0.4f);
                    xgh = 5;
                    return true;
                case 5:
                    xgh = -1;
                    // ---- the inventory closes and reopens: the compact layout stays ----
                    xgl.Hide();
                    xgi = W(1f);
                    xgh = 6;
                    return true;
                case 6:
                    xgh = -1;
                    xgl.Show(null, 1);
                    xgi = W(1.5f);
                    xgh = 7;
                    return true;
                case 7:
                    xgh = -1;
                    // The sheet is fetched again because reopening may hand back a different
                    // instance than the one held before.
                    xgm = Gear.Module.CurrentSheet;
                    // The reopened panel must still be compact with the doll asleep, and its width
                    // within 3 px of the folded width saved in xgr.
                    fst(xgm != null && Gear.Module.Compact && xgm.DollAsleep && Mathf.Abs(fsu(xgm.Panel).width - xgr.width) < 3f,
                        string.Format("reopened inventory stays folded: compact {0}, doll asleep {1}, width {2:0} (expected {3:0})",
                            Gear.Module.Compact, xgm?.DollAsleep, xgm != null ? fsu(xgm.Panel).width : (float?)null, xgr.width), ref xgj);
                    if (xgm == null)
                    {
                        xgl.Hide();
                        Gear.Module.Compact = xgk;
                        Line("  errors: " + ErrStop());
                        return false;
                    }
                    xgi = Shot("fold-3-reopened", 0.4f);
                    xgh = 8;
                    return true;
                case 8:
                    xgh = -1;
                    // ---- unfold: the panel comes back like before the first fold ----
                    xgm.FoldButton?.onClick.Invoke();
                    xgi = W(1.5f);
                    xgh = 9;
                    return true;
                case 9:
                    xgh = -1;
                    panel = fsu(xgm.Panel);
                    helmet = fsu(xgm.CellRect(Gear.Slot.Helmet));
                    trinket = fsu(xgm.CellRect(Gear.Slot.Trinket));
                    // fsv compares each rect against the one saved in state 2, so panel, helmet
                    // and trinket must return to the places they had before the first fold.
                    fst(!Gear.Module.Compact && fsv(panel, xgn) && fsv(helmet, xgo) && fsv(trinket, xgp), "unfolded again: panel " + R(panel) + " (was " + R(xgn) + "), helmet " + R(helmet) + ", trinket " + R(trinket) + " - same places", ref xgj);
                    fst(!xgm.DollAsleep && xgm.AppearanceTabShown && xgm.FoldArrow == "‹", string.Format("unfolded again: doll awake {0}, appearance tab {1}, arrow «{2}»",
                        !xgm.DollAsleep, xgm.AppearanceTabShown, xgm.FoldArrow), ref xgj);
                    fst(xgm.DollDrawn, string.Format("unfolded again: doll picture drawn: {0}", xgm.DollDrawn), ref xgj);
                    xgi = Shot("fold-4-unfolded-again", 0.4f);
                    xgh = 10;
                    return true;
                case 10:
                    xgh = -1;
                    // ---- the stats tree opens with the inventory shut: its window stays
                    //      above the others, and the bag opening later comes forward again ----
                    xgl.Hide();
                    xgi = W(0.8f);
                    xgh = 11;
                    return true;
                case 11:
                    xgh = -1;
                    // The tree window is created if needed and opened while the inventory is
                    // hidden, so the bag is shown afterwards on top of an already open tree.
                    PassiveTree.UI.TreeWindow.Ensure();
                    PassiveTree.UI.TreeWindow.Instance.ToggleTree(false);
                    xgi = W(2f);
                    xgh = 12;
                    return true;
                case 12:
                    xgh = -1;
                    xgl.Show(null, 1);
                    xgi = W(2f);
                    xgh = 13;
                    return true;
                case 13:
                    xgh = -1;
                    treeCanvas = PassiveTree.UI.TreeWindow.Instance != null ? PassiveTree.UI.TreeWindow.Instance.GetComponentInChildren<Canvas>() : null;
                    // If no tree canvas is found, 1000 stands in for the tree order; bag, sheet
                    // and crafting orders fall back to -1 when fsw yields nothing.
                    treeOrder = treeCanvas != null ? treeCanvas.rootCanvas.sortingOrder : 1000;
                    bagOrder = fsw(xgl.m_player)?.sortingOrder ?? -1;
                    xgm = Gear.Module.CurrentSheet;
                    sheetOrder = xgm == null ? -1 : fsw(xgm.Panel)?.sortingOrder ?? -1;
                    craftOrder = fsw(xgl.m_crafting)?.sortingOrder ?? -1;
                    // The bag's canvas must sort above the tree, while the sheet (which must
                    // exist, order ≥ 0) and the crafting panel must sort below it; a missing
                    // crafting canvas at -1 passes.
                    fst(PassiveTree.UI.TreeWindow.IsOpen && bagOrder > treeOrder, string.Format("bag over the tree: tree open {0}, bag order {1} > tree {2}",
                        PassiveTree.UI.TreeWindow.IsOpen, bagOrder, treeOrder), ref xgj);
                    fst(sheetOrder >= 0 && sheetOrder < treeOrder && craftOrder < treeOrder, string.Format("equipment window order {0}, crafting {1} - under the tree {2}",
                        sheetOrder, craftOrder, treeOrder), ref xgj);
                    xgi = Shot("fold-5-tree-bag", 0.6f);
                    xgh = 14;
                    return true;
                case 14:
                    xgh = -1;
                    // ---- tree closes, the bag returns; its raised order must not be kept ----
                    xgl.Hide();
                    xgi = W(0.8f);
                    xgh = 15;
                    return true;
                case 15:
                    xgh = -1;
                    // Toggle is only called when the tree is still open, since toggling a closed
                    // tree would open it.
                    if (PassiveTree.UI.TreeWindow.IsOpen)
                        PassiveTree.UI.TreeWindow.Instance.Toggle();
                    xgi = W(0.8f);
                    xgh = 16;
                    return true;
                case 16:
                    xgh = -1;
                    xgl.Show(null, 1);
                    xgi = W(1.5f);
                    xgh = 17;
                    return true;
                case 17:
                    xgh = -1;
                    bagOrder = fsw(xgl.m_player)?.sortingOrder ?? -1;
                    xgm = Gear.Module.CurrentSheet;
                    // After the tree has closed, the bag and the sheet panel must report the same
                    // sorting order, i.e. the order raised above the tree is not kept.
                    fst(xgm != null && xgm.Alive && bagOrder == fsw(xgm.Panel)?.sortingOrder, string.Format("tree closed: bag and equipment window on one canvas again ({0})", bagOrder), ref xgj);
                    xgi = Shot("fold-6-after-tree", 0.4f);
                    xgh = 18;
                    return true;
                case 18:
                    xgh = -1;
                    // ---- back to the saved state ----
                    xgl.Hide();
                    // Compact is restored from xgk so the test leaves the player's fold setting as
                    // it found it.
                    Gear.Module.Compact = xgk;
                    Line("  fold1028: " + (xgj.bad == 0 ? "OK" : xgj.bad + " problem(s)"));
                    Line("  errors: " + ErrStop());
                    return false;
            }

            // Setup shared by states 0 and 1: the Compact flag is saved and forced off so the run
            // starts unfolded, the player is cleared and given four equipped armor pieces plus
            // food and two tools, and the inventory is shown.
            xgk = Gear.Module.Compact;
            Gear.Module.Compact = false;
            Clear(p);
            foreach (string pt in new [] {"HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeDeerHide"})
            {
                ItemDrop.ItemData it = Give(p, pt);
                // Give may return null, in which case nothing is equipped for that piece.
                if (it != null) p.EquipItem(it, true);
            }
            Give(p, "CookedMeat");
            Give(p, "Hammer");
            Give(p, "AxeBronze");
            xgl = InventoryGui.instance;
            xgl.Show(null, 1);
            xgi = W(1.5f);
            xgh = 2;
            return true;
        }
        /// <summary>
        /// Both Current getters return xgi, the value set by the last step.
        /// </summary>
        object IEnumerator<object>.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return xgi;
            }
        }

        /// <summary>
        /// Restarting is not supported; a fresh instance has to be made to run again.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        void IEnumerator.Reset() { throw new NotSupportedException(); }
        object IEnumerator.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return xgi;
            }
        }
    }

    /// <summary>
    /// Food-crafting run in four states (0 to 3) that keeps its own state, Current value and the
    /// objects it creates or changes, so the last step can undo them.
    /// </summary>
    private sealed class bnk : IEnumerator<object>, IDisposable, IEnumerator
    {
        /// <summary>
        /// -1 while a step runs or after the last one, -2 after Dispose; any value other than 0 to
        /// 3 makes MoveNext return false.
        /// </summary>
        private int state;
        private object current;
        public Player p;
        private xx ctx;
        /// <summary>
        /// Saved recipe station level and auto-pickup flag, put back in state 3.
        /// </summary>
        private int savedStationLevel;
        private UnityEngine.GameObject stationObject;
        private InventoryGui gui;
        private bool savedAutoPickup;
        private ItemDrop[] extras;
        /// <summary>
        /// The starting state is given by the caller; 0 begins the run.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public bnk(int state)
        {
            this.state = state;
        }

        /// <summary>
        /// Dropping the references and setting state to -2 makes every later MoveNext take the
        /// default branch and return false.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        void IDisposable.Dispose()
        {
            ctx = null;
            stationObject = null;
            gui = null;
            extras = null;
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            int num = state;
            switch (num)
            {
                default:
                    return false;
                case 0:
                    state = -1;
                    ctx = new xx();
                    ErrStart();
                    ctx.bad = 0;
                    Clear(p);
                    // These stat rows give a 0.66 increase to food crafting, 0.81 to food
                    // duration, a flat no-decay flag and an extra-item chance for meals; the
                    // checks in states 2 and 3 look for stamps matching the first three.
                    Rows(new[]
                    {
                        new Mod(Stat.FoodCraftPct, 0.66f) { Form = Form.Inc },
                        new Mod(Stat.FoodCraftDurationPct, 0.81f) { Form = Form.Inc },
                        new Mod(Stat.FoodCraftNoDecay, 1f) { Form = Form.Flat },
                        new Mod(Stat.ExtraChance, 1f) { Overs = new[] { Subject.Meal } }
                    });
                    // First throws if no recipe produces an item named OnionSoup, ending the run
                    // with an exception.
                    ctx.recipe = ObjectDB.instance.m_recipes.First((Recipe r) => r != null && r.m_item != null && r.m_item.name == "OnionSoup");
                    savedStationLevel = ctx.recipe.m_minStationLevel;
                    // The minimum station level is lowered to 1 for the run and restored in the
                    // last step.
                    ctx.recipe.m_minStationLevel = 1;
                    // A copy of the recipe's station is spawned 3 units to the player's right and
                    // destroyed in state 3.
                    stationObject = UnityEngine.Object.Instantiate(ctx.recipe.m_craftingStation.gameObject, p.transform.position + p.transform.right * 3f, Quaternion.identity);
                    current = W(0.4f);
                    state = 1;
                    return true;
                case 1:
                {
                    state = -1;
                    CraftingStation station = stationObject.GetComponentInChildren<CraftingStation>();
                    // The roof and fire requirements are turned off so the spawned station can
                    // craft wherever it lands.
                    station.m_craftRequireRoof = false;
                    station.m_craftRequireFire = false;
                    foreach (Piece.Requirement r in ctx.recipe.m_resources)
                    {
                        if (r != null && r.m_resItem != null)
                        {
                            // Ten times each requirement's amount for quality 1 is added, at least
                            // 10 of each, so the single craft cannot fail on materials.
                            p.GetInventory().AddItem(r.m_resItem.name, Mathf.Max(1, r.GetAmount(1)) * 10, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                        }
                    }
                    // AddKnownRecipe is called through reflection with AccessTools, so the recipe
                    // counts as known before crafting.
                    AccessTools.Method(typeof(Player), "AddKnownRecipe").Invoke(p, new object[]
                    {
                        ctx.recipe
                    });
                    p.SetCraftingStation(station);
                    gui = InventoryGui.instance;
                    // The gui is hidden and its craft fields set by hand so DoCrafting uses this
                    // recipe, no upgrade item, variant 0 and a single craft.
                    gui.Hide();
                    gui.m_craftRecipe = ctx.recipe;
                    gui.m_craftUpgradeItem = null;
                    gui.m_craftVariant = 0;
                    gui.m_multiCrafting = false;
                    savedAutoPickup = Player.m_enableAutoPickup;
                    // Auto-pickup is off so extra portions dropped on the ground stay there to be
                    // found in state 2.
                    Player.m_enableAutoPickup = false;
                    // The set of drops existing before the craft is kept in the context.
                    ctx.before = new System.Collections.Generic.HashSet<ItemDrop>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
                    Line(string.Format("  food trace before: recipe={0}, selected={1}, food={2}, extra={3}, foodPower={4}, buffs={5}",
                        gui.m_craftRecipe?.name,
                        gui.m_selectedRecipe.Recipe?.name,
                        ctx.recipe.m_item.m_itemData.m_shared.m_food,
                        Progress.Current.Stats.Get(Stat.ExtraChance, Subjects.Of(new[] { Subject.Meal }).Slotted()),
                        Progress.Current.Stats.Get(Stat.FoodCraftPct),
                        Progress.DevAffixes.Count));
                    // The postfixes on DoCrafting are only logged, by declaring type name.
                    MethodInfo method = AccessTools.Method(typeof(InventoryGui), "DoCrafting");
                    HarmonyLib.Patches patchInfo = Harmony.GetPatchInfo(method);
                    Line("  food crafting postfixes: " + string.Join(";", patchInfo.Postfixes.Select((Patch v) => v.PatchMethod.DeclaringType.FullName)));
                    Harmony harmony = new Harmony("pov.selftest.food534");
                    MethodInfo method2 = AccessTools.Method(AccessTools.Inner(typeof(Crafting), "InventoryGui_DoCrafting_Brew"), "Postfix");
                    // Both probes go into the prefix slot of Harmony.Patch: FoodRewardProbe runs
                    // before the brew postfix and FoodDropProbe before Gathering.BonusDrop.
                    harmony.Patch(method2, new HarmonyMethod(typeof(SelfTest), "FoodRewardProbe", null), null, null, null);
                    MethodInfo method3 = AccessTools.Method(typeof(Gathering), "BonusDrop");
                    harmony.Patch(method3, new HarmonyMethod(typeof(SelfTest), "FoodDropProbe", null), null, null, null);
                    // DoCrafting is invoked by reflection with the player while the probes are in
                    // place.
                    AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[]
                    {
                        p
                    });
                    // UnpatchSelf removes only the patches made under this Harmony id, so the
                    // probes end right after the one craft and other patches stay.
                    harmony.UnpatchSelf();
                    Line(string.Format("  food trace after: recipe={0}, extra={1}", gui.m_craftRecipe?.name, Progress.Current.Stats.Get(Stat.ExtraChance, Subjects.Of(new[] { Subject.Meal }).Slotted())));
                    current = W(3f);
                    state = 2;
                    return true;
                }
                case 2:
                    state = -1;
                    // The extra drops are picked from every ItemDrop in the scene with the context
                    // filter qgw.
                    extras = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(ctx.qgw).ToArray();
                    foreach (ItemDrop item in extras)
                    {
                        // Load is called on each extra drop before its data is read, so the checks
                        // below see the item data as loaded back.
                        item.Load();
                    }
                    // Inventory items passing qgx are joined with the data of the extra drops, so
                    // normal and extra portions are checked together.
                    ItemDrop.ItemData[] buffs = p.GetInventory().GetAllItems().Where(ctx.qgx).Concat(extras.Select((ItemDrop d) => d.m_itemData)).ToArray();
                    foreach (var entry in buffs) Line("  food portion " + entry.m_stack + " data=" + string.Join(";", entry.m_customData.Select(v => v.Key + "=" + v.Value)));
                    // Passes only with at least one extra drop, a total stack of at least twice
                    // the recipe amount (amount 1 needs 2 or more), and every portion having a
                    // drop prefab, a pt.food stamp within 0.001 of 0.66, pt.fooddur above 0.8 and
                    // pt.foodfresh above 0.
                    ctx.qgv(extras.Length >= 1 && buffs.Sum((ItemDrop.ItemData i) => i.m_stack) >= ctx.recipe.m_amount * 2 && buffs.All((ItemDrop.ItemData i) => i.m_dropPrefab != null && Mathf.Abs(Crafting.Stamped(i, "pt.food") - 0.66f) < 0.001f && Crafting.Stamped(i, "pt.fooddur") > 0.8f && Crafting.Stamped(i, "pt.foodfresh") > 0f), "t1832 native OnionSoup craft: normal and bonus portions retain all bonuses after ZDO reload, extras=" + extras.Length + ", total=" + buffs.Sum((ItemDrop.ItemData i) => i.m_stack));
                    // Each extra drop is picked up by hand, since auto-pickup is still off.
                    foreach (ItemDrop drop in extras)
                    {
                        drop.Pickup(p);
                    }
                    current = W(0.6f);
                    state = 3;
                    return true;
                case 3:
                    state = -1;
                    // After pickup, the inventory items passing qgy are checked again.
                    var picked = Enumerable.ToArray(Enumerable.Where(p.GetInventory().GetAllItems(), ctx.qgy));
                    // Here the food stamp only has to exceed 0.65 rather than match 0.66 within
                    // 0.001; the total and the other two stamps are checked as in state 2.
                    ctx.qgv(picked.Sum((ItemDrop.ItemData i) => i.m_stack) >= ctx.recipe.m_amount * 2 && picked.All((ItemDrop.ItemData i) => Crafting.Stamped(i, "pt.food") > 0.65f && Crafting.Stamped(i, "pt.fooddur") > 0.8f && Crafting.Stamped(i, "pt.foodfresh") > 0f), "t1832 native pickup retains every cook bonus");
                    Player.m_enableAutoPickup = savedAutoPickup;
                    // Drops that were picked up can already be gone, so the null check skips them
                    // and only leftovers are destroyed through ZNetScene.
                    ItemDrop[] array = extras;
                    foreach (ItemDrop item2 in array)
                    {
                        if (item2 != null)
                        {
                            ZNetScene.instance.Destroy(item2.gameObject);
                        }
                    }
                    gui.m_craftRecipe = null;
                    // Cleanup undoes the setup: the station level goes back, the station is
                    // detached from the player and destroyed, the inventory is cleared, and an
                    // empty row set removes the stat mods.
                    ctx.recipe.m_minStationLevel = savedStationLevel;
                    p.SetCraftingStation(null);
                    ZNetScene.instance.Destroy(stationObject);
                    Clear(p);
                    Rows(Array.Empty<Mod>());
                    Line("  food534: " + ((ctx.bad == 0) ? "OK" : (ctx.bad + " problem(s)")));
                    Line("  errors: " + ErrStop());
                    return false;
            }
        }
        /// <summary>
        /// Both Current getters return the value set by the last step.
        /// </summary>
        object IEnumerator<object>.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return current;
            }
        }

        [System.Diagnostics.DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        object IEnumerator.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return current;
            }
        }
    }

    private sealed partial class bnm : IEnumerator<object>, IDisposable, IEnumerator
    {
        /// <summary>
        /// xhh holds the enumerator's state, set by the constructor and set to -2 by Dispose.
        /// </summary>
        private int xhh;
        private object xhi;
        public Player p;
        private arf xhj;
        private arj xhk;
        private ark xhl;
        private arl xhm;
        private arm xhn;
        private arn xho;
        private aro xhp;
        private string xhq;
        private bool xhr;
        private string xhs;
        private Mod xht;
        private Mod xhu;
        private Mod xhv;
        private Mod xhw;
        private Mod xhx;
        private float xhy;
        private float xhz;
        private Subject[] xia;
        private float xib;
        private float xic;
        private float xid;
        private float xie;
        private float xif;
        private ItemDrop.ItemData xig;
        private float xih;
        private float xii;
        private int xij;
        private float xik;
        private ItemDrop.ItemData xil;
        private float xim;
        private int xin;
        private Vector3 xio;
        private bool xip;
        private Character xiq;
        private int xir;
        private System.Collections.Generic.List<ForgeHost.Slot> xis;
        private ItemDrop.ItemData xit;
        private DefenceValues xiu;
        private ItemDrop.ItemData[] xiv;
        private ForgeHost.Slot xiw;
        private ForgeHost.Slot xix;
        private string xiy;
        private float[] xiz;
        private float[] xja;
        private Character xjb;
        private int xjc;
        private int xjd;

        /// <summary>
        /// The starting state is given by the caller.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public bnm(int state)
        {
            xhh = state;
        }

        /// <summary>
        /// Every reference field and Mod value is reset to null or its default so nothing stays
        /// reachable after disposal, and the state is set to -2.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        void IDisposable.Dispose()
        {
            xhj = null;
            xhk = default(arj);
            xhl = default(ark);
            xhm = null;
            xhn = null;
            xho = null;
            xhp = null;
            xhq = null;
            xhs = null;
            xht = default(Mod);
            xhu = default(Mod);
            xhv = default(Mod);
            xhw = default(Mod);
            xhx = default(Mod);
            xia = null;
            xig = null;
            xil = null;
            xiq = null;
            xis = null;
            xit = null;
            xiv = null;
            xiw = null;
            xix = null;
            xiy = null;
            xiz = null;
            xja = null;
            xjb = null;
            xhh = -2;
        }
    }
}
}
