/*
 * Replaces the game's crafting panel with a room-planning book while a gate id is set. A Harmony
 * postfix on InventoryGui.Update calls Refresh on every frame. Refresh rebuilds the widget tree
 * only when the host panel or the board size changes, and repaints about every quarter second or
 * as soon as HallMapClient.Changes moves or `seen` is reset to -1. Pointer events on Cell
 * components, the backdrop and the gamepad all lead into Click and the Ask methods. These send
 * operations through HallMapClient, and their callbacks set `seen` to -1 so the server's answer
 * gets drawn. All state is static: one window, one gate, and pools of cells, way pieces and plan
 * squares that are reused between paints. Hiding the inventory, Close and Detach all end in
 * Restore, which gives the panel back and clears the gate but keeps the server-side session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PassiveTree.Encounters.Halls;
using PassiveTree.Gems;
using PassiveTree.UI;

namespace PassiveTree.Encounters.HallMaps;

/// <summary>The Book of the Halls, shown in the crafting panel: the board of rooms (the entrance at the bottom, the final
/// boss at the top), then the packed map with its modifiers and the launch. Changes go to the server through
/// <see cref="HallMapClient"/>. Right-click takes a room, left-click or drop puts it down.</summary>
public static class HallMapWindow
{
    /// <summary>
    /// The gate id whose session is shown. Refresh, the Hide patch and both recipe prefixes test
    /// it, so a non-null value means the book owns the crafting panel even while its window is
    /// inactive.
    /// </summary>
    private static string gate;                                      // null: not showing
    /// <summary>Whether the book is showing.</summary>
    public static bool IsOpen => gate != null && window != null && window.gameObject.activeInHierarchy;
    /// <summary>Any window of the book, showing or not: Escape sends every one of them back.</summary>
    internal static bool Claimed => gate != null;
    /// <summary>The gate whose map is shown; null when none is.</summary>
    public static string OpenGate => IsOpen ? gate : null;
    /// <summary>The level the open window draws right now; -1 when none is open. F9 selftest only: it proves the
    /// window shows its own map and not the last board on view.</summary>
    public static int ShownLevel => IsOpen && Session != null ? Session.Board.Level : -1;
    /// <summary>The session of the gate on view; null when none is known yet.</summary>
    public static BuildSession Session => gate != null && HallMapClient.Sessions.TryGetValue(gate, out var s) ? s : null;
    /// <summary>
    /// These colours are properties, so each read builds a fresh Color from its bytes; Gold and
    /// Muted tint the pack and launch labels.
    /// </summary>
    private static Color Good => new Color32(183, 205, 139, 255);
    private static Color Bad => new Color32(240, 130, 105, 255);
    private static Color Gold => new Color32(229, 197, 129, 255);
    private static Color Muted => new Color32(161, 156, 136, 255);
    /// <summary>
    /// The root of everything Build makes, parented under gui.m_crafting. Build destroys the old
    /// root before making a new one.
    /// </summary>
    private static RectTransform window;                             // the board, in the crafting panel
    /// <summary>
    /// boardArea holds the cells and linkLayer lies inside it for the way pieces. mapArea is the
    /// map screen and planArea is the small plan in its corner. Draw shows either boardArea or
    /// mapArea, never both.
    /// </summary>
    private static RectTransform boardArea, linkLayer, mapArea, planArea;
    /// <summary>
    /// One Cell per board position, added row by row in Build with its C and R set. CellAt searches
    /// this list linearly.
    /// </summary>
    private static readonly List<Cell> cells = new();                 // built once: update in place, no elements to leak
    private static readonly List<Image> links = new();               // way pieces between joined rooms: reused, not rebuilt
    private static readonly List<Image> plan = new();                // the map screen's plan: reused, not rebuilt
    private static TMP_Text info, summary, detailTitle, detailBody, hint, mapText, status;
    private static Button pack, newBoard, launch, fresh;
    private static TMP_Text packLabel, newLabel, launchLabel;
    private static Cell mapCell;
    /// <summary>
    /// Build records the board size and the host's width plus height it built for; Refresh compares
    /// them against the current values to decide on a rebuild.
    /// </summary>
    private static int builtW, builtH;
    private static float builtFor;
    /// <summary>
    /// The HallMapClient.Changes value of the last paint. Setting it to -1 forces the next Refresh
    /// to repaint, and most handlers below do exactly that.
    /// </summary>
    private static int seen = -1;
    /// <summary>
    /// Unscaled time before which Refresh skips painting unless Changes moved; each paint sets it
    /// 0.25 s ahead.
    /// </summary>
    private static float next;
    /// <summary>
    /// Board coordinates of the pointed and the selected cell, with (-1, -1) for none. In the
    /// detail strip the hovered cell wins over the selection.
    /// </summary>
    private static (int c, int r) hover = (-1, -1);
    private static (int c, int r) sel = (-1, -1);
    /// <summary>
    /// The last message from Say. It is shown in the summary or status line until toastUntil, in
    /// red when toastBad is set.
    /// </summary>
    private static string toast;
    private static float toastUntil;
    private static bool toastBad;
    /// <summary>
    /// Side of one board cell in whole pixels, set by Build and read by DrawLinks to place the way
    /// pieces.
    /// </summary>
    private static float cs;
    /// <summary>Takes the game's gamepad key off a copied button; its hint goes unless it already showed the given key.</summary>
    internal static void PadKey(Button b, string key)
    {
        // Only copies of the game's buttons carry a UIGamePad; any other button is left as it is.
        var g = b != null ? b.GetComponent<UIGamePad>() : null;
        if (g == null) return;
        // The key of the copied button is logged once, on the first call only, counted by
        // padLogged.
        if (padLogged++ == 0) Plugin.Log?.LogInfo($"[Чертоги/карты] клавиша контроллера кнопки «Создать»: {g.m_zinputKey}");
        // The hint stays only when the original key matches the wanted one. For example, if the
        // copy already used "JoyButtonX", passing "JoyButtonX" keeps its hint.
        if (g.m_zinputKey != key && g.m_hint != null) { UnityEngine.Object.Destroy(g.m_hint); g.m_hint = null; }
        // The key is cleared either way, and Pad reads the controller buttons for this window
        // itself.
        g.m_zinputKey = "";
    }
    private static int padLogged;
    /// <summary>
    /// Filled by RunicAnvilWindow.Cover with the panel children it hides, and handed back to
    /// Uncover in Restore.
    /// </summary>
    private static readonly Dictionary<GameObject, bool> covered = new();
    /// <summary>
    /// Names of the crafting panel's own children that stay hidden while the book is up, spelled as
    /// the game spells them.
    /// </summary>
    private static readonly string[] Covered =
        { "TabsButtons", "RecipeList", "Decription", "RepairButton", "RepairSimple", "selected_frame", "Level",
          "CraftButton", "RequirementList", "craftingBkg" };
    /// <summary>
    /// Set while one of this book's yes/no popups is up. It keeps AskPack and AskNewBoard from
    /// stacking a second popup and tells Pad that A and B answer this window.
    /// </summary>
    private static bool asking;                                      // a popup of this window is up: yes / no to it
    /// <summary>
    /// The stored answers of the current popup, so the gamepad can answer the same way as the
    /// popup's buttons.
    /// </summary>
    private static Action popupYes, popupNo;

    public static void Open(string gateId)
    {
        // No gate, no local player or no inventory GUI means nothing opens and the previous state
        // stays.
        if (string.IsNullOrEmpty(gateId) || Player.m_localPlayer == null || InventoryGui.instance == null) return;
        HallMapShopWindow.Detach();                                  // one book at a time in the crafting panel
        gate = gateId;
        // Forces the first Refresh after opening to paint, whatever Changes holds.
        seen = -1;
        // A selection left over from another gate is dropped.
        sel = (-1, -1);
        // The inventory is shown when it is hidden or still animating closed, because Refresh
        // tears the book down whenever the inventory is not visible.
        if (!InventoryGui.IsVisible() || !InventoryGui.instance.m_animator.GetBool("visible")) InventoryGui.instance.Show(null);
        // Asks the server for this gate's session with an empty payload and version -1. Until the
        // answer fills HallMapClient.Sessions, Session is null and Draw shows the opening text.
        // The callback resets `seen` so the answer is drawn at once, and a refusal with a reason
        // becomes a red toast.
        HallMapClient.Send(gate, HallMapServer.Op.Open, "", -1, 0, 0, "", 0,
            (ok, why, s) => { seen = -1; if (!ok && !string.IsNullOrEmpty(why)) Say(why, true); });
        Fx("sfx_gui_repairitem_forge");
    }

    public static void Close()
    {
        // With the inventory visible, hiding it runs the Hide postfix, which calls Restore;
        // otherwise Restore is called directly. Restore runs once either way.
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        else Restore();
    }

    /// <summary>Another window of the same book took over the crafting panel.</summary>
    internal static void Detach() { if (gate != null) Restore(); }

    /// <summary>The book is closing: the game's crafting window comes back, the board goes away, the session stays.</summary>
    private static void Restore()
    {
        // Gives back the panel children hidden by Cover.
        RunicAnvilWindow.Uncover(covered);
        if (window != null) window.gameObject.SetActive(false);
        // From here on Refresh returns at once and the recipe and craft prefixes let the game's
        // own code run again. The session in HallMapClient.Sessions is untouched.
        gate = null;
        hover = (-1, -1);
    }

    // ---- In the crafting window -----------------------------------------------

    private static void Refresh(InventoryGui gui)
    {
        // Nothing to do without a gate; this runs inside every InventoryGui.Update.
        if (gate == null) return;
        // The book lives only while the inventory is shown, not animating closed, and not showing
        // a container. Opening a chest, for example, clears the gate, and the book needs Open
        // again.
        if (!InventoryGui.IsVisible() || !gui.m_animator.GetBool("visible") || gui.m_currentContainer != null)
        {
            Restore();
            return;
        }
        var host = gui.m_crafting;
        if (host == null) return;
        var s = Session;                                             // the board: W by H cells
        // Before the session arrives the window is built for an 8 by 8 board, so the opening text
        // has a place to show.
        var W = s?.Board.W ?? 8;
        var H = s?.Board.H ?? 8;
        // A rebuild happens on the first run, when the host changed, when the session's board size
        // differs from the built one, or when the host's width plus height changed. For example,
        // an 8 by 8 placeholder becomes 10 by 8 once the server sends a 10-wide board.
        if (window == null || window.parent != host || builtW != W || builtH != H || !Mathf.Approximately(builtFor, host.rect.width + host.rect.height))
            Build(gui, host, W, H);
        window.gameObject.SetActive(true);
        // The window is moved to the end of the host's children so it draws over the panel's own
        // content.
        window.SetAsLastSibling();
        // Cover runs on every frame, not only on opening.
        RunicAnvilWindow.Cover(host, covered, Covered);
        if (gui.m_craftingStationName != null) gui.m_craftingStationName.text = L.Id("enc.hmap.book", "Book of the Halls");
        // The gamepad is read before the throttle below, so button presses count on every frame
        // and not just on paint frames.
        Pad(gui, s);
        // A paint is skipped only when nothing changed and the quarter second is not over. So a
        // change paints at once, and without changes the board still repaints about four times a
        // second, which lets a held room's preview and an expired toast show.
        if (HallMapClient.Changes == seen && Time.unscaledTime < next) return;
        seen = HallMapClient.Changes;
        next = Time.unscaledTime + 0.25f;
        Draw(s);
    }

    private static void Build(InventoryGui gui, RectTransform host, int W, int H)
    {
        // The old tree goes, and the pools below are cleared because their objects died with it.
        if (window != null) UnityEngine.Object.Destroy(window.gameObject);
        cells.Clear();
        links.Clear();
        plan.Clear();
        builtW = W;
        builtH = H;
        builtFor = host.rect.width + host.rect.height;
        window = UiKit.Go("PT_HallMapBook", host).GetComponent<RectTransform>();
        // The default top margin is used when the station name label is missing.
        var top = 74f;                                               // under the station's name: the board starts here
        if (gui.m_craftingStationName != null)
        {
            // This cs is a local corner array that hides the field of the same name only inside
            // this block; the assignment further down sets the field.
            var cs = new Vector3[4];
            var hs = new Vector3[4];
            ((RectTransform)gui.m_craftingStationName.transform).GetWorldCorners(cs);
            host.GetWorldCorners(hs);
            var i = host.lossyScale.y > 0 ? host.lossyScale.y : 1;
            // The distance from the host's top-left corner down to the bottom-left corner of the
            // name label, in world units, divided by the host's vertical scale to get local
            // pixels, plus a 4-pixel gap, clamped to 40–140.
            top = Mathf.Clamp((hs[1].y - cs[0].y) / i + 4f, 40f, 140f);
        }
        UiKit.Stretch(window.gameObject, 14, 14, top, 14);
        // Right-click outside the controls: the held room goes back to the bag, as the rack lets go of a held gem.
        var back = UiKit.Image(window, "Backdrop", null, Color.clear);
        UiKit.Stretch(back.gameObject);
        back.raycastTarget = true;
        back.gameObject.AddComponent<Backdrop>();
        var w = host.rect.width - 28f;
        // Height left under the top margin with a 14-pixel bottom margin.
        var avail = host.rect.height - top - 14f;                    // font and the bag's tiles, like the rack window
        var bagS = 92f;
        var barH = 44f;
        // This local toast is the 40-pixel height of the summary band and hides the message field
        // within Build.
        var toast = 40f;
        // Board height is whatever remains after the 26-pixel info line, the summary band, the
        // 92-pixel detail strip, the 44-pixel button bar and a 12-pixel gap. For example, avail
        // 600 leaves 600 − 26 − 92 − 44 − 40 − 12 = 386.
        var boardH = avail - 26f - bagS - barH - toast - 12f;        // everything below the board: its own band and a gap
        // The cell side must fit both ways. With w 500 on an 8 by 8 board, 492/8 = 61.5 and 386/8
        // = 48.25, so cs is 48 and the board is 384 by 384.
        cs = Mathf.Floor(Mathf.Min((w - 8f) / W, boardH / H));       // whole pixels: no seams between cells
        var bw = cs * W;
        var bh = cs * H;
        info = Label(window, "", 0, 0, w, 22, 14, TextAlignmentOptions.Center, GemBoardLook.Text.Accent);     // mods · level
        // The board is centred horizontally, just under the info line.
        boardArea = Rect("Board", window, (w - bw) / 2f, 26, bw, bh);
        // A sunken frame 4 pixels larger on each side, sent to the back of the window.
        GemBoardLook.Sunken(gui, Rect("Board box", window, (w - bw) / 2f - 4, 22, bw + 8, bh + 8)).transform.SetAsFirstSibling();
        // The backdrop is sent to the back after the frame, so it ends up below the frame as well.
        back.transform.SetAsFirstSibling();                          // behind board, labels and buttons
        linkLayer = Rect("Links", boardArea, 0, 0, bw, bh);
        for (var r = 0; r < H; r++)
        for (var c = 0; c < W; c++)
        {
            // Row 0 is drawn at the bottom: its centre is (H − 1) · cs + cs/2 down from the top.
            // Each cell is 86% of cs wide, which leaves a gap between cells.
            var cell = MakeCell(gui, boardArea, c * cs + cs / 2f, (H - 1 - r) * cs + cs / 2f, cs * 0.86f);
            cell.C = c;
            cell.R = r;
            cells.Add(cell);
        }
        ((Transform)linkLayer).SetAsLastSibling();                   // way pieces over the cell frames, under their icons
        // Rooms count, the way and the answers, under the board.
        var y = 26f + bh + 8f;
        summary = Label(window, "", 4, y, w - 8, toast, 13, TextAlignmentOptions.Top, GemBoardLook.Text.Body);
        y += toast + 2f;
        var strip = Rect("Details", window, 0, y, w, bagS);          // the cell under the pointer, like the bag's own strip
        GemBoardLook.Sunken(gui, strip);
        detailTitle = Label(strip, "", 10, 6, w - 20, 22, 16, TextAlignmentOptions.Left, GemBoardLook.Text.Name);
        detailBody = Label(strip, "", 10, 28, w - 20, bagS - 32, 13, TextAlignmentOptions.TopLeft, GemBoardLook.Text.Body);
        y += bagS + 6f;
        var wbtn = Mathf.Min(220f, w * 0.5f);                        // two wide buttons, the anvil's own width
        // The pack button sits left of centre and the new-board button right of it, both centred
        // vertically on this row.
        pack = RunicAnvilWindow.VanillaButton(gui, window, new Vector2(-wbtn * 0.5f - 6f, -y - 19f), new Vector2(wbtn, 38f), AskPack);
        packLabel = pack.GetComponentInChildren<TMP_Text>();
        PadKey(pack, "JoyButtonX");
        newBoard = RunicAnvilWindow.VanillaButton(gui, window, new Vector2(wbtn * 0.5f + 6f, -y - 19f), new Vector2(Mathf.Min(170f, w * 0.36f), 32f), AskNewBoard);
        newLabel = newBoard.GetComponentInChildren<TMP_Text>();
        PadKey(newBoard, "JoyRStick");
        // Map screen: terrain, affix lines, the launch. Same window, switched on the product.
        mapArea = Rect("Map", window, 0, 26f, w, avail - 26f);
        // The map item's cell is 2.2 board cells wide, capped at 140 pixels, and centred near the
        // top.
        var ms = Mathf.Min(cs * 2.2f, 140f);
        mapCell = MakeCell(gui, mapArea, w / 2f, ms / 2f + 8f, ms);
        mapCell.Map = true;
        // A square in the top-right corner whose side is 28% of the width, capped at 140.
        planArea = Rect("Plan", mapArea, w - 8 - Mathf.Min(140f, w * 0.28f), 8, Mathf.Min(140f, w * 0.28f), Mathf.Min(140f, w * 0.28f));
        // The modifier text takes the height between the map cell and the hint, launch and status
        // rows below it.
        mapText = Label(mapArea, "", 8, ms + 20, w - 16, avail - ms - 26f - 150f, 13,
            TextAlignmentOptions.Top, GemBoardLook.Text.Body);
        hint = Label(mapArea, L.Id("enc.hmap.rune-hint",
            "Use runes to enchant the halls with modifiers and increase rewards"),
            8, avail - 26f - 130f, w - 16, 40, 14, TextAlignmentOptions.Center, GemBoardLook.Text.Accent);
        // Launch and fresh sit in the same spot; Draw shows launch except in the Spent phase and
        // fresh only in it.
        launch = RunicAnvilWindow.VanillaButton(gui, mapArea, new Vector2(0, -(avail - 26f - 72f)),
            new Vector2(Mathf.Min(260f, w * 0.6f), barH), AskLaunch);
        launchLabel = launch.GetComponentInChildren<TMP_Text>();
        PadKey(launch, "JoyButtonX");
        status = Label(mapArea, "", 8, avail - 26f - barH, w - 16, 36f, 13, TextAlignmentOptions.Center, GemBoardLook.Text.Body);   // why it will not launch
        fresh = RunicAnvilWindow.VanillaButton(gui, mapArea, new Vector2(0, -(avail - 26f - 72f)),
            new Vector2(Mathf.Min(260f, w * 0.6f), barH), AskNewBoard);
        fresh.GetComponentInChildren<TMP_Text>().text = L.Id("enc.hmap.new-board-spent", "A new board");
        PadKey(fresh, "JoyButtonX");
        // The new tree starts hidden; Refresh turns it on right after Build returns.
        window.gameObject.SetActive(false);
        // The new widgets are empty, so the next Refresh must paint them.
        seen = -1;
    }

    internal static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h)
    {
        var r = GemBoardLook.Child(name, parent);
        // Pivot and anchors at the top-left corner, so x and y here are pixel offsets from the
        // parent's top-left, with y growing downward.
        r.pivot = r.anchorMin = r.anchorMax = new Vector2(0, 1);
        r.anchoredPosition = new Vector2(x, -y);
        r.sizeDelta = new Vector2(w, h);
        return r;
    }

    internal static TMP_Text Label(Transform parent, string text, float x, float y, float w, float h, float size, TextAlignmentOptions align, GemBoardLook.Text kind)
    {
        var inv = InventoryGui.instance;
        var t = UiKit.TextOn(Rect("Label", parent, x, y, w, h).gameObject,
            GemBoardLook.FontOf(inv, kind, inv && inv.m_recipeDecription ? inv.m_recipeDecription.font : null));
        GemBoardLook.Style(t, inv, kind);
        t.fontSize = size;
        t.text = text;
        t.alignment = align;
        t.richText = true;
        // Labels take no raycasts, so clicks pass through them to cells and the backdrop.
        t.raycastTarget = false;
        t.textWrappingMode = TextWrappingModes.Normal;
        // Text that does not fit its box is cut with an ellipsis instead of spilling out.
        t.overflowMode = TextOverflowModes.Ellipsis;
        return t;
    }

    // ---- Cells ----------------------------------------------------------------

    /// <summary>One cell: the game's slot with this book's frame, hover, drop and tooltip.</summary>
    internal static Cell MakeCell(InventoryGui gui, Transform parent, float cx, float cy, float side)
    {
        // A clone of the game's inventory slot prefab gives the cell the game's look, icon, amount
        // text and tooltip.
        var go = UnityEngine.Object.Instantiate(gui.m_containerGrid.m_elementPrefab, parent, false);
        go.name = "Cell";
        go.SetActive(true);
        // The prefab's native slot size. The cell keeps that size and is scaled to the wanted
        // side; for example, with a native size of 70 and a side of 42 the scale is 0.6.
        var vanilla = gui.m_containerGrid.m_elementSpace;
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(vanilla, vanilla);
        rt.anchoredPosition = new Vector2(cx, -cy);
        go.transform.localScale = Vector3.one * (side / vanilla);
        var el = go.GetComponent<InventoryElement>();
        el.Initialize(0, 0);
        // The game's click listeners are removed so the button does nothing by itself; clicks
        // reach only the Cell component added below.
        el.m_button.onClick.RemoveAllListeners();
        el.m_button.interactable = true;                             // left-click put a room down: the click arrives
        if (el.m_selected != null) el.m_selected.SetActive(false);
        var binding = go.transform.Find("binding");
        if (binding != null) binding.gameObject.SetActive(false);
        // Equipped, queued, no-teleport, food and quality badges are turned off, along with the
        // durability bar and the drop highlight.
        foreach (var g in new Graphic[] { el.m_equiped, el.m_queued, el.m_noteleport, el.m_food, el.m_quality })
            if (g != null) g.gameObject.SetActive(false);
        if (el.m_durability != null) el.m_durability.gameObject.SetActive(false);
        if (el.m_dropFocus != null) el.m_dropFocus.color = Color.clear;
        // The frame is stretched 3 pixels past the slot and put first among the children, so it
        // lies behind the icon. Its colour is the cell's light in DrawBoard.
        var frame = UiKit.Image(go.transform, "PT_SlotFrame", UiKit.White, Color.clear);
        UiKit.Stretch(frame.gameObject, -3, -3, -3, -3);             // outside the icon: the button's own frame
        frame.raycastTarget = false;
        frame.preserveAspect = false;
        frame.transform.SetAsFirstSibling();
        var cell = go.AddComponent<Cell>();
        cell.Element = el;
        cell.Icon = el.m_icon;
        cell.Tip = el.m_tooltip;
        cell.Frame = frame;
        cell.Number = el.m_amount;
        // The scale the cell is meant to have, so a pop effect can return to it.
        cell.Base = go.transform.localScale;
        // The tooltip prefab is swapped when TooltipPrefabs finds one; otherwise the clone keeps
        // its own.
        if (cell.Tip != null) cell.Tip.m_tooltipPrefab = TooltipPrefabs.Find() ?? cell.Tip.m_tooltipPrefab;
        if (cell.Number != null)
        {
            cell.Number.text = "";
            cell.Number.richText = true;
        }
        return cell;
    }

    // ---- Painting --------------------------------------------------------------

    private static void Draw(BuildSession s)
    {
        // Board widgets show in the Board phase and while no session is known; every other phase
        // shows the map screen.
        var planning = s == null || s.Phase == MapPhase.Board;
        boardArea.gameObject.SetActive(planning);
        // The frame is found by the name Build gave it, under the window.
        boardArea.parent.Find("Board box")?.gameObject.SetActive(planning);
        summary.gameObject.SetActive(planning);
        detailTitle.transform.parent.gameObject.SetActive(planning);
        pack.gameObject.SetActive(planning);
        newBoard.gameObject.SetActive(planning);
        mapArea.gameObject.SetActive(!planning);
        // With no session yet only the opening text is shown, both buttons are disabled and every
        // cell is hidden.
        if (s == null)
        {
            info.text = L.Id("enc.hmap.opening", "Opening the book...");
            summary.text = "";
            detailTitle.text = "";
            detailBody.text = "";
            pack.interactable = false;
            newBoard.interactable = false;
            foreach (var c in cells) c.gameObject.SetActive(false);
            return;
        }
        // The info line reads s.Shown in every phase.
        var map = s.Shown;
        info.text = string.Format(L.Id("enc.level", "Level {0}"), map.Level) + $"  ·  {HallMapItems.BiomeName(map.Biome)}  ·  " +
                    L.Id("enc.hmap.tip.boss", "Final boss") + ": " + HallMapItems.FinalBossName(map);
        if (planning) DrawBoard(s); else DrawMap(s);
        newLabel.text = L.Id("enc.hmap.new-board", "New board");
        // Fresh shows only once the map is spent, in place of the launch button.
        fresh.gameObject.SetActive(s.Phase == MapPhase.Spent);       // one finished board leaves to a new one
    }

    private static Cell CellAt(int c, int r)
    {
        // Returns null for coordinates outside the built grid; Pad clamps its selection so it
        // stays inside.
        foreach (var cell in cells) if (cell.C == c && cell.R == r) return cell;
        return null;
    }

    /// <summary>
    /// The entrance borrows a door piece's icon; it is null while the scene or the prefab is
    /// missing.
    /// </summary>
    private static Sprite EntryIcon() => ZNetScene.instance?.GetPrefab("wood_door")?.GetComponent<Piece>()?.m_icon;

    /// <summary>The trophy icon of a theme's boss.</summary>
    private static Sprite BossIcon(Theme b)
    {
        var item = ObjectDB.instance?.GetItemPrefab(SealOf(b))?.GetComponent<ItemDrop>();
        return item == null ? null : item.m_itemData.GetIcon();
    }

    /// <summary>
    /// Maps a theme to a trophy prefab name. Ash and North share one, and any other theme falls
    /// through to the last entry.
    /// </summary>
    private static string SealOf(Theme b) => b switch
    {
        Theme.Meadows => "TrophyEikthyr",
        Theme.Forest => "TrophyTheElder",
        Theme.Swamp => "TrophyBonemass",
        Theme.Mountain => "TrophyDragonQueen",
        Theme.Plains => "TrophyGoblinKing",
        Theme.Mist => "TrophySeekerQueen",
        Theme.Ash or Theme.North => "TrophyFader",
        _ => "TrophyWolf",
    };

    /// <summary>The board: each cell's icon, light and tip, the way pieces between joined rooms and the summary below.
    /// The cell under the pointer, or the selected one, sits in the window's own strip below the board.</summary>
    /// <remarks>Cells and lines are reused: painting moves and colours them, it never builds and never leaks.</remarks>
    private static void DrawBoard(BuildSession s)
    {
        var board = s.Board;
        // The item on the cursor, if any; DefOf turns it into a room definition, or null when
        // nothing is held or the item is not a room.
        var held = InventoryGui.instance?.m_dragItem;                // a room held over a cell shows whether it lands
        var roomBeing = HallMapItems.DefOf(held);
        // Validated once per paint. Its per-cell problems, Ok, Why and PathRooms feed the cell
        // lights, the tips and the summary below.
        var check = HallMapBoard.Validate(board);
        // Cells on the shortest way, used to mark and light path rooms. When no way exists the set
        // is empty.
        var path = new HashSet<(int c, int r)>(HallMapBoard.ShortestPath(board, null) ?? new List<(int c, int r)>());
        foreach (var cell in cells)
        {
            cell.gameObject.SetActive(true);
            var kind = HallMapBoard.KindOf(board, cell.C, cell.R);
            Sprite sprite = null;
            var light = Color.clear;
            var alpha = 1f;
            string name;
            string tip;
            switch (kind)
            {
                // Closed and reserved cells are drawn at 7% opacity, so they read as absent.
                case HallMapBoard.CellKind.Closed: alpha = 0.07f;
                    name = L.Id("enc.hmap.cell.closed", "Closed cell"); tip = L.Id("enc.hmap.why.closed", "This cell is closed on this board"); break;
                case HallMapBoard.CellKind.Reserved: alpha = 0.07f;
                    name = L.Id("enc.hmap.cell.closed", "Closed cell"); tip = L.Id("enc.hmap.why.reserved", "Reserved for the final boss's arena"); break;
                case HallMapBoard.CellKind.Entry:
                    sprite = EntryIcon();
                    light = new Color(0.55f, 0.85f, 0.55f, 0.9f);
                    name = L.Id("enc.hmap.cell.entry", "The entrance");
                    tip = L.Id("enc.hmap.cell.entry-text", "The way in from the safe lobby. The plan starts here");
                    break;
                case HallMapBoard.CellKind.Boss:
                    // The boss cell holds whatever room is at the top; the room's own item
                    // supplies the icon.
                    var boss = HallMapDefs.Get(board.TopRoom);
                    name = L.Id("enc.hmap.tip.boss", "Final boss") + ": " + HallMapItems.FinalBossName(board);
                    if (boss != null)
                    {
                        sprite = ObjectDB.instance?.GetItemPrefab(boss.Id)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
                        light = new Color(0.95f, 0.45f, 0.3f, 0.95f);
                        tip = string.Format(L.Id("enc.hmap.cell.boss-set",
                            "{0}: the boss of its biome at full size, in a tall arena of {1}, +2 stars. It opens only to the room under it; after the fight the ascension altar wakes"),
                            HallMapItems.Name(boss), HallMapItems.BiomeName(boss.Biome))
                            + "\n<color=#9A9A9A>" + L.Id("enc.hmap.cell.take", "Right-click (controller A with nothing in hand): back to the bag. Drop another room on it to replace it") + "</color>";
                        // Validation problems at this cell are appended in red under the tip.
                        foreach (var p in check.At(cell.C, cell.R)) tip += $"\n<color=#f08269>{p.Text}</color>";
                    }
                    else
                    {
                        alpha = 0.55f;
                        light = new Color(0.95f, 0.45f, 0.3f, 0.45f);
                        // The empty-boss text depends on whether this server requires a final
                        // boss.
                        tip = HallMapKnobs.TopRequired
                            ? L.Id("enc.hmap.cell.boss-required", "The final boss: put any boss room here - its biome's boss and arena. The map cannot be packed without it")
                            : L.Id("enc.hmap.cell.boss-empty", "The final boss - optional on this server. Put any boss room here: its biome's boss and arena. Empty: no final fight, no ascension; the halls are won when every fight room is cleared");
                    }
                    // A room held over the cell: light green when it would land here, red with the reason when not.
                    if (roomBeing != null)
                    {
                        // While a room is held, the boss cell's light and tip give way to the
                        // placement preview, set after the lines above.
                        var why = HallMapBoard.WhyNotPlace(board, cell.C, cell.R, roomBeing);
                        light = why == null ? new Color(0.55f, 0.95f, 0.55f, 0.8f) : new Color(1f, 0.35f, 0.3f, 0.7f);
                        if (why != null) tip = why + "\n" + tip;
                    }
                    break;
                case HallMapBoard.CellKind.Room:
                    var room = HallMapDefs.Get(board.RoomAt(cell.C, cell.R));
                    sprite = room != null ? ObjectDB.instance?.GetItemPrefab(room.Id)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon() : null;
                    name = room != null ? HallMapItems.Name(room) : "?";
                    // The shape follows from which sides of the cell are joined.
                    var shape = HallMapBoard.ShapeOf(board, cell.C, cell.R, out var _);
                    var sb = new StringBuilder(ShapeName(shape));
                    if (path.Contains((cell.C, cell.R))) sb.Append(" · ").Append(L.Id("enc.hmap.cell.on-path", "on the way to the boss"));
                    foreach (var p in check.At(cell.C, cell.R)) sb.Append($"\n<color=#f08269>{p.Text}</color>");
                    if (room != null) sb.Append(HallMapItems.RoomTip(room, board.Level, false));
                    sb.Append("\n<color=#9A9A9A>").Append(L.Id("enc.hmap.cell.take", "Right-click (controller X): back to the bag. Drop another room on it to replace it")).Append("</color>");
                    tip = sb.ToString();
                    // Light priority: a problem at the cell gives red, then a unique room gets its
                    // own colour, then a room on the way gets gold, and anything else gets a faint
                    // white.
                    light = check.At(cell.C, cell.R).Any() ? new Color(1f, 0.35f, 0.3f, 0.95f)
                        : room != null && room.Unique ? HallMapItems.UniqueColour
                        : path.Contains((cell.C, cell.R)) ? new Color(1f, 0.82f, 0.45f, 0.8f)
                        : new Color(1f, 1f, 1f, 0.25f);
                    // Unique rooms also get an orange name.
                    if (room != null && room.Unique) name = "<color=#FF762B>" + name + "</color>";
                    break;
                default:
                    name = L.Id("enc.hmap.cell.open", "Open cell");
                    // A reason is computed only while a room is held.
                    var why2 = roomBeing != null ? HallMapBoard.WhyNotPlace(board, cell.C, cell.R, roomBeing) : null;
                    // The tip is the refusal reason or the usage text when a room is held, a
                    // not-a-room note when another item is held, and the usage text otherwise.
                    tip = roomBeing != null ? why2 ?? L.Id("enc.hmap.cell.open-text", "Pick up a room in the bag and click here. Neighbouring rooms join by themselves")
                        : held != null ? L.Id("enc.hmap.why.not-room", "This is not a room of the halls")
                        : L.Id("enc.hmap.cell.open-text", "Pick up a room in the bag and click here. Neighbouring rooms join by themselves");
                    if (roomBeing != null) light = why2 == null ? new Color(0.55f, 0.95f, 0.55f, 0.55f) : new Color(1f, 0.35f, 0.3f, 0.55f);
                    break;
            }
            // The selected cell is pushed halfway toward white. A cell with no light starts from a
            // 60% white, so the selection shows on open cells too.
            if (sel == (cell.C, cell.R)) light = Color.Lerp(light.a > 0 ? light : new Color(1f, 1f, 1f, 0.6f), Color.white, 0.5f);
            cell.Icon.sprite = sprite;
            cell.Icon.enabled = sprite != null;
            cell.Icon.color = Color.white;
            (cell.GetComponent<CanvasGroup>() ?? cell.gameObject.AddComponent<CanvasGroup>()).alpha = alpha;
            cell.Frame.color = light;
            if (cell.Tip != null)                                    // the shared panel, with this cell's planning note
            {
                // The item binding is removed, so the shared tooltip shows this plain topic and
                // text.
                PassiveTree.UI.ItemTooltip.Unbind(cell.Tip);
                cell.Tip.m_topic = name;
                cell.Tip.m_text = tip;
            }
            // The strip follows the hovered cell, or the selected one when nothing is hovered.
            // Each matching cell overwrites the strip in turn.
            if (hover == (cell.C, cell.R) || hover.c < 0 && sel == (cell.C, cell.R))
            {
                detailTitle.text = name;
                detailBody.text = tip;
            }
        }
        // With neither hover nor selection, the strip shows the board's help text.
        if (hover.c < 0 && sel.c < 0)
        {
            detailTitle.text = L.Id("enc.hmap.board", "The board");
            detailBody.text = L.Id("enc.hmap.board-help",
                "Lay a way of rooms from the entrance (bottom) to the final boss (top). Neighbouring rooms join by themselves: " +
                "their passages follow from the plan. Side rooms give more loot; the shortest way decides the length.");
        }
        DrawLinks(board);
        var n = board.Cells.Count;
        var sum = new StringBuilder();
        // With no way to the boss the count shows a dash, because Validate reports a negative
        // PathRooms in that case.
        if (board.HasBoss) sum.Append(string.Format(L.Id("enc.hmap.sum.path", "Way to the boss: {0} (at least {1})"),
            check.PathRooms < 0 ? "—" : check.PathRooms.ToString(CultureInfo.InvariantCulture),
            HallMapKnobs.MinPathOf(board)));
        else sum.Append(HallMapKnobs.TopRequired ? "<color=#f08269>" + L.Id("enc.hmap.sum.top-missing", "Final boss: the top cell is empty") + "</color>"
            : L.Id("enc.hmap.sum.no-boss", "No final boss (optional)"));
        sum.Append("  ·  ").Append(string.Format(L.Id("enc.hmap.sum.rooms", "Rooms {0} of {1}"), n, HallMapKnobs.MaxRooms));
        // Rooms the client still owes back to the bag are counted and shown in amber when there
        // are any.
        var owed = HallMapClient.Waiting(s);                         // real rooms waiting for the owner's bag
        if (owed > 0) sum.Append("  ·  <color=#e0a060>").Append(string.Format(L.Id("enc.hmap.sum.owed", "{0} rooms wait for room in the bag"), owed)).Append("</color>");
        sum.Append('\n');
        // The second line shows a live toast for its 3 seconds, then the ready note or the first
        // validation reason.
        if (Time.unscaledTime < toastUntil) sum.Append(toastBad ? "<color=#f08269>" : "<color=#b7cd8b>").Append(toast).Append("</color>");
        else if (check.Ok) sum.Append("<color=#b7cd8b>").Append(L.Id("enc.hmap.sum.ready", "Ready: the rooms will become the map")).Append("</color>");
        else sum.Append("<color=#f08269>").Append(check.Why).Append("</color>");
        summary.text = sum.ToString();
        packLabel.text = L.Id("enc.hmap.pack", "Pack the map");
        // Pack stays clickable even on an invalid board, so the click can tell the reason; only
        // the label colour signals readiness.
        pack.interactable = true;
        packLabel.color = check.Ok ? Gold : Muted;
        newBoard.interactable = true;
    }

    /// <summary>One way piece for each joined side (north and east of every cell), reused and moved on each repaint;
    /// the ways into the final boss are drawn red.</summary>
    private static void DrawLinks(HallMap board)
    {
        // Counts the pooled pieces used so far; the pool only grows.
        var used = 0;
        for (var r = 0; r < board.H; r++)
        for (var c = 0; c < board.W; c++)
        {
            // Only the north and east sides are checked for each cell, so each shared edge is
            // drawn once.
            foreach (var side in new[] { Side.N, Side.E })
            {
                if (!board.Connected(c, r, side)) continue;
                if (used >= links.Count)
                {
                    var made = UiKit.Image(linkLayer, "Link", UiKit.White, Color.white);
                    made.preserveAspect = false;
                    links.Add(made);
                }
                var piece = links[used++];
                piece.gameObject.SetActive(true);
                var rt = piece.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
                rt.pivot = new Vector2(0.5f, 0.5f);
                // The cell centre, with rows flipped as in Build.
                var x = c * cs + cs / 2f;
                var y = (board.H - 1 - r) * cs + cs / 2f;
                // A north piece moves half a cell up and is tall and narrow; an east piece moves
                // half a cell right and is wide. With cs 48, cell (2, 0) on an 8-high board has
                // its centre at (120, 360), and its north piece sits at y 336.
                if (side == Side.N) { y -= cs / 2f; rt.sizeDelta = new Vector2(cs * 0.22f, cs * 0.3f); }
                else { x += cs / 2f; rt.sizeDelta = new Vector2(cs * 0.3f, cs * 0.22f); }
                rt.anchoredPosition = new Vector2(x, -y);
                // A north piece tests the cell above it and an east piece tests its own cell; the
                // test picks the red colour.
                piece.color = board.IsBoss(c, r + (side == Side.N ? 1 : 0))
                    ? new Color(0.95f, 0.5f, 0.35f, 0.95f)
                    : new Color(0.9f, 0.75f, 0.45f, 0.9f);
            }
        }
        // Pieces beyond the ones used this paint are hidden, not destroyed.
        for (var i = used; i < links.Count; i++) links[i].gameObject.SetActive(false);
    }

    /// <summary>
    /// Any shape not listed here, including no joins at all, reads as not joined yet.
    /// </summary>
    public static string ShapeName(CellShape s) => s switch
    {
        CellShape.End => L.Id("enc.hmap.shape.end", "Dead end"),
        CellShape.Line => L.Id("enc.hmap.shape.line", "Corridor"),
        CellShape.Corner => L.Id("enc.hmap.shape.corner", "Corner"),
        CellShape.Tee => L.Id("enc.hmap.shape.tee", "T-junction"),
        CellShape.Cross => L.Id("enc.hmap.shape.cross", "Crossroads"),
        _ => L.Id("enc.hmap.shape.none", "Not joined yet"),
    };

    /// <summary>The map screen: the packed map's item, its modifier lines, its plan and the launch.</summary>
    private static void DrawMap(BuildSession s)
    {
        var map = s.Map;
        // Without a packed map the map screen keeps whatever it last showed.
        if (map == null) return;
        var look = HallMapItems.MapLook(map);
        mapCell.Icon.sprite = look?.GetIcon();
        mapCell.Icon.enabled = mapCell.Icon.sprite != null;
        // A spent map's icon is greyed out.
        mapCell.Icon.color = s.Phase == MapPhase.Spent ? new Color(0.5f, 0.5f, 0.5f, 0.8f) : Color.white;
        if (mapCell.Tip != null && look != null)
        {
            // Binds the map item so the tooltip panel shows it; the topic and text are then set
            // from the same item.
            PassiveTree.UI.ItemTooltip.Bind(mapCell.Tip, look);
            mapCell.Tip.m_topic = HallMapItems.MapName;
            mapCell.Tip.m_text = look.GetTooltip(-1);
        }
        // The frame colour follows the map's grade: gold for rare, blue for magic, faint white
        // otherwise.
        mapCell.Frame.color = HallMapAffixes.GradeOf(map) == HallMapAffixes.Grade.Rare ? new Color(1f, 0.85f, 0.35f, 0.3f)
            : HallMapAffixes.GradeOf(map) == HallMapAffixes.Grade.Magic ? new Color(0.45f, 0.65f, 1f, 0.3f)
            : new Color(1f, 1f, 1f, 0.08f);
        var sb = new StringBuilder();
        sb.Append("<color=#e5c581>").Append(HallMapItems.MapName).Append("</color>  <color=#9A9A9A>")
            .Append(HallMapAffixes.GradeName(HallMapAffixes.GradeOf(map))).Append("</color>\n");
        sb.Append(string.Format(L.Id("enc.hmap.tip.rooms", "{0} rooms, the way to the boss {1}"), map.Cells.Count, HallMapBoard.PathRooms(map))).Append('\n');
        // The modifier count is shown out of a fixed 6.
        sb.Append(string.Format(L.Id("enc.hmap.tip.affixes", "Modifiers {0} of {1}"), map.Affixes.Count, 6));
        foreach (var a in map.Affixes) sb.Append('\n').Append(HallMapAffixes.Line(a, true));
        mapText.text = sb.ToString();
        DrawPlan(map);
        var working = s.Phase == MapPhase.Map;
        hint.gameObject.SetActive(s.Phase == MapPhase.Map);
        launch.gameObject.SetActive(s.Phase != MapPhase.Spent);
        // Launch is clickable in the Map phase and also while launching, so a launch can be asked
        // again; it stays visible but greyed while running.
        launch.interactable = working || s.Phase == MapPhase.Launching;
        launchLabel.text = s.Phase == MapPhase.Launching ? L.Id("enc.hmap.launching", "Raising the halls...")
            : s.Phase == MapPhase.Running ? L.Id("enc.hmap.running", "The halls are open") : L.Id("enc.hmap.launch", "Launch the dungeon");
        launchLabel.color = working ? Gold : Muted;
        string text;
        // Status text priority: a live toast, then the running notice, then the spent notice, then
        // the missing-launch notice, and otherwise empty.
        if (Time.unscaledTime < toastUntil) text = (toastBad ? "<color=#f08269>" : "<color=#b7cd8b>") + toast + "</color>";
        else if (s.Phase == MapPhase.Running) text = L.Id("enc.hmap.running-text",
            "Go through the portal in the lobby. The map cannot be changed while its halls are open");
        else if (s.Phase == MapPhase.Spent) text = L.Id("enc.hmap.spent-text", "The map is spent. Lay a new board for the next halls");
        else if (HallMapApi.ServerLaunch == null) text = "<color=#9A9A9A>" + L.Id("enc.hmap.why.no-launch", "Launching the halls is not available yet") + "</color>";
        else text = "";
        var owed = HallMapClient.Waiting(s);
        if (owed > 0) text += "\n<color=#e0a060>" + string.Format(L.Id("enc.hmap.sum.owed", "{0} rooms wait for room in the bag"), owed) + "</color>";
        // The ascension-points line goes on top, except once the map is spent. With an empty text
        // it stands alone.
        if (s.Phase != MapPhase.Spent) text = text.Length > 0 ? PointsMark(Player.m_localPlayer, map) + "\n" + text : PointsMark(Player.m_localPlayer, map);
        status.text = text;
    }

    /// <summary>Whether the guardian of this map gives points, and whether this hero has had the tier's own already.</summary>
    internal static string PointsMark(Player p, HallMap m)
    {
        // A null map counts as level 0.
        var tier = HallsDefs.TierOf(m?.Level ?? 0);
        // A tier of zero or less gives no points.
        if (tier <= 0) return "<color=#9A9A9A>" + L.Id("enc.hmap.msg.altar-training", "A map of this level grants no ascension points") + "</color>";
        // A hero who already has this tier's points is told so.
        if (p != null && HallsPoints.Has(p, tier))
            return "<color=#9A9A9A>" + L.Id("enc.halls.kept", "Oath kept: no more points from this tier") + "</color>";
        // Otherwise the final guardian is shown as worth a fixed 2 points.
        return "<color=#b7cd8b>" + string.Format(L.Id("enc.hmap.points-here", "The final guardian of a map here: +{0} ascension points"), 2) + "</color>";
    }

    /// <summary>The map on a small board of its own: the packed map's cells in their colours.</summary>
    private static void DrawPlan(HallMap m)
    {
        // The plan square is divided by the larger board dimension, so the whole map fits. For
        // example, 140 pixels over a 10 by 8 map gives 14-pixel squares.
        var side = planArea.sizeDelta.x / Mathf.Max(m.W, m.H);
        int used = 0;
        for (var r = 0; r < m.H; r++)
        for (var c = 0; c < m.W; c++)
        {
            var kind = HallMapBoard.KindOf(m, c, r);
            // Closed cells are skipped and use no pooled square.
            if (kind == HallMapBoard.CellKind.Closed) continue;
            Image piece;
            if (used >= plan.Count)
            {
                piece = UiKit.Image(planArea, "Plan cell", UiKit.White, Color.white);
                piece.preserveAspect = false;
                plan.Add(piece);
            }
            else piece = plan[used];
            used++;
            piece.gameObject.SetActive(true);
            var rt = piece.rectTransform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            // Each square is inset 1 pixel on every side, with rows flipped so row 0 is at the
            // bottom.
            rt.anchoredPosition = new Vector2(c * side + 1, -((m.H - 1 - r) * side + 1));
            rt.sizeDelta = new Vector2(side - 2, side - 2);
            var roomId = m.RoomAt(c, r);
            var room = roomId != null ? HallMapDefs.Get(roomId) : null;
            // Colours: the boss is red-orange and the entrance green. A room with no definition is
            // dark, a normal room is tan, and a unique room gets its own colour.
            piece.color = kind == HallMapBoard.CellKind.Boss ? new Color(0.95f, 0.45f, 0.3f, 0.95f)
                : kind == HallMapBoard.CellKind.Entry ? new Color(0.55f, 0.85f, 0.55f, 0.95f)
                : room is not { Unique: true } ? (room == null ? new Color(0.25f, 0.22f, 0.19f, 0.6f) : new Color(0.85f, 0.72f, 0.45f, 0.95f))
                : HallMapItems.UniqueColour;
        }
        for (var i = used; i < plan.Count; i++) plan[i].gameObject.SetActive(false);
    }

    // ---- The window's actions ----------------------------------------------------

    /// <summary>Called by a cell's click or drop, and by the gamepad.</summary>
    internal static void Click(Cell cell, PointerEventData.InputButton button)
    {
        var s = Session;
        var gui = InventoryGui.instance;
        var me = Player.m_localPlayer;
        if (s == null || gui == null || me == null) return;
        // The map cell goes its own way and does not move the board selection.
        if (cell.Map) { MapClick(s, gui, me); return; }
        // The selection moves even after packing, so any cell can still be inspected.
        sel = (cell.C, cell.R);                                      // the name and the terms of this cell stay up below
        seen = -1;
        // After the Board phase, clicks only select.
        if (s.Phase != MapPhase.Board) return;                       // the plan is settled: a cell can be looked at, not changed
        var board = s.Board;
        var held = gui.m_dragItem;
        // A right-click with a room held puts it back; a right-click with an empty hand lifts the
        // room off this cell, if there is one.
        if (button == PointerEventData.InputButton.Right)
        {
            if (held != null)
            {
                gui.SetupDragItem(null, null, 1);                    // back where it came from: wherever that is
                return;
            }
            if (board.RoomAt(cell.C, cell.R) != null) TakeOff(s, cell.C, cell.R);
            return;
        }
        // A left-click with an empty hand does nothing.
        if (held == null) return;                                    // a left click without a room: there is nothing here to see
        var room = HallMapItems.DefOf(held);
        if (room == null)
        {
            Say(L.Id("enc.hmap.why.not-room", "This is not a room of the halls"), true);
            return;
        }
        // The placement is checked here first, so a refusal is shown at once without a request.
        var why = HallMapBoard.WhyNotPlace(board, cell.C, cell.R, room);
        if (why != null)
        {
            Say(why, true);
            return;
        }
        // A drag with no source inventory is treated as coming from the player's own bag;
        // PlaceFrom refuses any other inventory.
        PlaceFrom(s, gui.m_dragInventory ?? Player.m_localPlayer.GetInventory(), held, cell.C, cell.R);
    }

    /// <summary>Spends one room from the own bag onto the cell; a held stack stays in hand with one less.</summary>
    internal static bool PlaceFrom(BuildSession s, Inventory inv, ItemDrop.ItemData item, int c, int r)
    {
        var gui = InventoryGui.instance;
        var me = Player.m_localPlayer;
        // Only the local player's own inventory may feed the board; a chest or another container
        // is refused.
        if (me == null || inv != me.GetInventory())
        {
            Say(L.Id("enc.hmap.why.bag", "Rooms go on the board from your own bag"), true);
            return false;
        }
        // When the item is the one on the cursor, the dragged amount is remembered so the hand can
        // keep the rest.
        var held = gui != null && gui.m_dragItem == item;
        var amount = held ? gui.m_dragAmount : 1;
        var gate = s.Gate;
        // While the player has unapplied changes, the request goes out with version -1 instead of
        // the session's version.
        var version = HallMapClient.Unapplied(me) > 0 ? -1 : s.Version;
        // When Spend refuses, nothing is sent and the hand is left as it was.
        if (!HallMapClient.Spend(inv, item, gate, HallMapServer.Op.Place, version, c, r, (ok, why) =>
        {
            if (ok) { Fx("sfx_build_hammer_stone"); PassiveTree.UI.JewelSfx.Place(); }
            else Say(why ?? "", true);
            seen = -1;
        }))
            return false;
        // The hand keeps one fewer, limited by what the stack holds after Spend. For example,
        // dragging 3 leaves 2 in hand; when the stack is gone or the drag was a single item, the
        // hand empties.
        if (held)
        {
            if (inv.ContainsItem(item) && item.m_stack > 0 && amount > 1) gui.SetupDragItem(item, inv, Mathf.Min(amount - 1, item.m_stack));
            else gui.SetupDragItem(null, null, 1);
        }
        seen = -1;
        return true;
    }

    /// <summary>Asks the server to take a room off the board and back into the bag.</summary>
    internal static void TakeOff(BuildSession s, int c, int r)
    {
        // Sent with the session's version. The callback plays a lift sound on success, shows the
        // reason on failure, and forces a repaint either way.
        HallMapClient.Act(s.Gate, HallMapServer.Op.Take, s.Version, c, r, (ok, why) =>
        {
            if (ok) PassiveTree.UI.JewelSfx.Lift();
            else Say(why, true);
            seen = -1;
        });
    }

    /// <summary>The map cell: an armed rune is applied (shift keeps it armed while the bag still has it); anything else
    /// says why the map cannot be moved.</summary>
    private static void MapClick(BuildSession s, InventoryGui gui, Player me)
    {
        // A rune armed by Identify, if any; the click is then the rune's use and not a map action.
        var rune = Identify.ArmedItem;
        if (rune != null)
        {
            // Marks the click as used, then refuses runes armed from a chest.
            Identify.MarkHandled();
            if (Identify.ArmedFromChest) { Say(L.Id("enc.hmap.why.rune-bag", "Take the rune into your bag first"), true); return; }
            ApplyRune(s, me.GetInventory(), rune);
            // The rune stays armed only while Shift is held and the bag still holds it with a
            // positive stack; otherwise arming ends.
            if (!(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) ||
                !me.GetInventory().ContainsItem(rune) || rune.m_stack <= 0) Identify.CancelRune();
            return;
        }
        // Any other held item gets the how-to message; an empty hand gets a plain, non-red notice.
        if (gui.m_dragItem != null) { Say(L.Id("enc.hmap.why.rune-how", "Runes: right-click a rune in the bag, then click the map"), true); return; }
        Say(L.Id("enc.hmap.why.pinned", "The map stays in its cell: it cannot be taken, moved or given"), false);
    }

    /// <summary>Spends one rune on the map; the server changes its modifiers and the answer redraws it.</summary>
    internal static bool ApplyRune(BuildSession s, Inventory inv, ItemDrop.ItemData rune)
    {
        // The client checks the rune's prefab name against the map and the phase, and tells the
        // reason without sending.
        var why = HallMapAffixes.WhyNot(rune?.m_dropPrefab?.name, s.Map, s.Phase);
        if (why != null) { Say(why, true); return false; }
        // Returns false when Spend refused, otherwise true. The answer plays a pop and a sound and
        // refreshes an open tooltip.
        return HallMapClient.Spend(inv, rune, s.Gate, HallMapServer.Op.Rune, s.Version, 0, 0, (ok, w) =>
        {
            if (ok) { PassiveTree.UI.JewelSfx.Craft(); RuneFlashCell(); }
            else { Say(w ?? "", true); PassiveTree.UI.JewelSfx.Lift(); }
            seen = -1;
            PassiveTree.UI.ItemTooltip.RefreshCurrent();
        });
    }

    /// <summary>A light pop over the map cell.</summary>
    private static void RuneFlashCell()
    {
        // Each call adds a new PopFx, which removes itself when done.
        if (mapCell != null) mapCell.gameObject.AddComponent<PopFx>();
    }

    private static void AskPack()
    {
        var s = Session;
        // Packing is offered only in the Board phase and not while a popup of this book is up.
        if (s == null || s.Phase != MapPhase.Board || asking) return;
        // An invalid board gets its first reason as a toast and no popup.
        var check = HallMapBoard.Validate(s.Board);
        if (!check.Ok) { Say(check.Why, true); return; }
        var map = s.Board;
        var sb = new StringBuilder();
        sb.Append(string.Format(L.Id("enc.level", "Level {0}"), map.Level)).Append(" · ")
            .Append(HallMapItems.BiomeName(map.Biome)).Append('\n');
        sb.Append(L.Id("enc.hmap.tip.boss", "Final boss")).Append(": ").Append(HallMapItems.FinalBossName(map)).Append('\n');
        sb.Append(string.Format(L.Id("enc.hmap.tip.rooms", "{0} rooms, the way to the boss {1}"), map.Cells.Count, check.PathRooms)).Append("\n\n");
        sb.Append(L.Id("enc.hmap.pack-spends", "These rooms are spent and become the map:")).Append('\n');
        // Each room id is listed once with its count. For example, rooms a, b, a become "a ×2"
        // then "b ×1", with names from their definitions where known.
        foreach (var line in map.Cells.Select(x => x.Room).OrderBy(x => x).GroupBy(x => x))
        {
            var d = HallMapDefs.Get(line.Key);
            sb.Append(d != null ? HallMapItems.Name(d) : line.Key).Append(" ×").Append(line.Count()).Append('\n');
        }
        sb.Append('\n').Append(L.Id("enc.hmap.pack-final", "After packing the plan cannot change and the rooms do not come back. Runes change only the modifiers."));
        // Without the game's popup system the board is packed at once.
        if (!UnifiedPopup.instance) { Pack(); return; }
        asking = true;
        // The answers are stored so both the popup buttons and Pad call the same delegates.
        popupYes = () => { Pop(); Pack(); };
        popupNo = Pop;
        UnifiedPopup.Push(new YesNoPopup(L.Id("enc.hmap.pack-title", "Pack the map?"), sb.ToString(), () => popupYes(), () => popupNo()));
    }

    /// <summary>
    /// Clears the asking flag, and closes the popup only when one is showing.
    /// </summary>
    private static void Pop() { asking = false; if (UnifiedPopup.IsVisible()) UnifiedPopup.Pop(); }

    internal static void Pack()
    {
        var s = Session;
        if (s == null) return;
        Say(L.Id("enc.hmap.sealing", "Sealing the map..."), false);
        // The request carries a fresh token: "p" plus the first ten hex digits of a new GUID, 11
        // characters in all. It also carries the session's version.
        HallMapClient.Send(s.Gate, HallMapServer.Op.Pack, "p" + Guid.NewGuid().ToString("N").Substring(0, 10), s.Version, 0, 0, "", 0, (ok, why, ns) =>
        {
            if (ok) { Fx("sfx_gui_craftitem_workbench_end"); PassiveTree.UI.JewelSfx.Ascend(); }
            else Say(why, true);
            seen = -1;
        });
    }

    private static void AskNewBoard()
    {
        var s = Session;
        if (s == null || asking) return;
        // A spent map or an empty board needs no confirmation, because no rooms come back.
        if (s.Phase == MapPhase.Spent || s.Board.Cells.Count == 0)
        {
            NewBoard();
            return;
        }
        if (!UnifiedPopup.instance) { NewBoard(); return; }
        asking = true;
        // The popup's own buttons use inline delegates; the stored pair below serves the gamepad.
        UnifiedPopup.Push(new YesNoPopup(L.Id("enc.hmap.new-board-title", "A new board?"),
            string.Format(L.Id("enc.hmap.new-board-text", "The {0} rooms on this board come back to the bag and a new board is laid."), s.Board.Cells.Count),
            () => { Pop(); NewBoard(); }, Pop));
        popupYes = () => { Pop(); NewBoard(); };
        popupNo = Pop;
    }

    internal static void NewBoard()
    {
        var s = Session;
        if (s == null) return;
        HallMapClient.Act(s.Gate, HallMapServer.Op.NewBoard, s.Version, 0, 0, (ok, why) =>
        {
            if (!ok) Say(why, true);
            seen = -1;
        });
    }

    internal static void AskLaunch()
    {
        var s = Session;
        // Launch requests go out only in the Map or Launching phase.
        if (s == null || s.Phase != MapPhase.Map && s.Phase != MapPhase.Launching) return;
        Say(L.Id("enc.hmap.launching", "Raising the halls..."), false);
        HallMapClient.Send(s.Gate, HallMapServer.Op.Launch, "", s.Version, 0, 0, "", 0, (ok, why, ns) =>
        {
            if (ok) { Say(L.Id("enc.hmap.launched", "The halls are open: the portal waits in the lobby"), false); Fx("sfx_dungeon_enter"); }
            else Say(why, true);
            seen = -1;
        });
    }

    // ---- The game's gamepad ------------------------------------------------------

    private static bool PadActive()
    {
        var gui = InventoryGui.instance;
        // Without an active gamepad, Pad does nothing.
        if (gui == null || !ZInput.IsGamepadActive()) return false;
        var g = gui.ActiveGroup;
        // True only when the inventory's active UI group is the crafting panel this book covers.
        return g >= 0 && g < gui.m_uiGroups.Length && gui.m_uiGroups[g].transform == gui.m_crafting;
    }

    /// <summary>The d-pad moves the selection over the cells, A and X act as the half of the window asks; under the
    /// book's own popup A and B answer it.</summary>
    private static void Pad(InventoryGui gui, BuildSession s)
    {
        if (s == null || !PadActive()) return;
        // While a popup is up, A and B answer it only when this book asked; either way the board
        // gets no input this frame.
        if (UnifiedPopup.IsVisible())
        {
            if (asking && ZInput.GetButtonDown("JoyButtonA")) popupYes?.Invoke();
            else if (asking && ZInput.GetButtonDown("JoyButtonB")) popupNo?.Invoke();
            return;
        }
        if (s.Phase == MapPhase.Board)
        {
            // The first gamepad use selects the cell in the entry column one row up.
            if (sel.c < 0) { sel = (s.Board.EntryC, 1); seen = -1; }
            int dx = 0, dy = 0;
            if (ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft")) dx = -1;
            if (ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight")) dx = 1;
            if (ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp")) dy = 1;
            if (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown")) dy = -1;
            if (dx != 0 || dy != 0)
            {
                // The selection is clamped to the board. For example, pressing left at column 0
                // stays at column 0.
                sel = (Mathf.Clamp(sel.c + dx, 0, s.Board.W - 1), Mathf.Clamp(sel.r + dy, 0, s.Board.H - 1));
                // Hover is cleared so the detail strip follows the gamepad selection.
                hover = (-1, -1);
                seen = -1;
            }
            var cell = CellAt(sel.c, sel.r);
            if (cell != null && ZInput.GetButtonDown("JoyButtonA"))
                Click(cell, gui.m_dragItem == null && s.Board.RoomAt(cell.C, cell.R) != null ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left);
            if (ZInput.GetButtonDown("JoyButtonX")) AskPack();
        }
        else
        {
            // On the map screen, A clicks the map cell, and X starts a new board once the map is
            // spent or asks to launch otherwise.
            if (ZInput.GetButtonDown("JoyButtonA")) Click(mapCell, PointerEventData.InputButton.Left);
            if (ZInput.GetButtonDown("JoyButtonX"))
            {
                if (s.Phase == MapPhase.Spent) AskNewBoard();
                else AskLaunch();
            }
        }
    }

    // ---- Toast ------------------------------------------------------------------

    private static void Say(string text, bool bad)
    {
        // An empty text shows nothing, which covers failure callbacks without a reason.
        if (string.IsNullOrEmpty(text)) return;
        toast = text;
        toastBad = bad;
        // The toast lives 3 seconds of unscaled time, and the repaint flag makes it appear at
        // once.
        toastUntil = Time.unscaledTime + 3f;
        seen = -1;
        // Red toasts are also kept in HallMapClient.LastWhy for the F9 self test.
        if (bad) HallMapClient.LastWhy = text;                       // F9 reads the last complaint back
    }

    /// <summary>Plays one of the game's effect prefabs at the local player.</summary>
    internal static void Fx(string name)
    {
        var me = Player.m_localPlayer;
        var prefab = ZNetScene.instance?.GetPrefab(name);
        if (me == null || prefab == null) return;
        // The effect is spawned at the player's position, and any exception from spawning is
        // swallowed.
        try { UnityEngine.Object.Instantiate(prefab, me.transform.position, Quaternion.identity); }
        catch { }
    }

    // ---- Game patches ------------------------------------------------------------

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
    private static class Tick
    {
        /// <summary>
        /// A low Harmony priority runs this postfix after higher-priority postfixes on the same
        /// method. Errors are logged through LogOnce instead of breaking the game's Update.
        /// </summary>
        [HarmonyPriority(-12)]
        private static void Postfix(InventoryGui __instance)
        {
            try { Refresh(__instance); }
            catch (Exception e) { LogOnce.Say("[Чертоги/карты]", $"окно: {e.Message} {e.StackTrace}", true); }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    private static class Hide
    {
        private static void Postfix()
        {
            // Hiding the inventory closes the book.
            if (gate != null) Restore();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeGamepadInput))]
    private static class NoRecipePad
    {
        /// <summary>
        /// While the book owns the panel, the game's recipe gamepad handling is skipped.
        /// </summary>
        private static bool Prefix() => gate == null;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
    private static class NoCraft
    {
        /// <summary>
        /// The game's craft action is likewise skipped while a gate is set.
        /// </summary>
        private static bool Prefix() => gate == null;
    }

    /// <summary>A small pop of a cell, then the component goes away.</summary>
    private sealed class PopFx : MonoBehaviour
    {
        private float t;
        private Vector3 b;
        /// <summary>
        /// The base comes from the cell's intended scale, so two pops running at once do not
        /// compound the size.
        /// </summary>
        private void Start() => b = GetComponent<Cell>()?.Base ?? transform.localScale;
        private void Update()
        {
            // t reaches 1 after 0.4 s. The scale follows a half sine that peaks at 1.15 times the
            // base when t is 0.5.
            t += Time.unscaledDeltaTime * 2.5f;
            transform.localScale = b * (1f + 0.15f * Mathf.Sin(Mathf.Min(1f, t) * Mathf.PI));
            // At the end the exact base scale is restored and the component removes itself.
            if (t >= 1f) { transform.localScale = b; Destroy(this); }
        }
    }

    /// <summary>A right-click in the window that met no control takes the room off the cursor.</summary>
    private sealed class Backdrop : MonoBehaviour, IPointerClickHandler
    {
        public void OnPointerClick(PointerEventData e)
        {
            var gui = InventoryGui.instance;
            // Only a right-click with something on the cursor does anything; it clears the drag as
            // a cell right-click would.
            if (e.button == PointerEventData.InputButton.Right && gui != null && gui.m_dragItem != null) gui.SetupDragItem(null, null, 1);
        }
    }

    /// <summary>One cell of the board or the map: its clicks, drops and the pointer go to the window.</summary>
    public sealed class Cell : MonoBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler, IDropHandler
    {
        /// <summary>
        /// Stays at -1 for the map cell.
        /// </summary>
        internal int C = -1, R = -1;                                 // board cell
        internal bool Map;                                           // the product cell on the map screen
        internal Image Icon, Frame;
        internal InventoryElement Element;
        internal UITooltip Tip;
        internal TMP_Text Number;
        internal Vector3 Base;
        /// <summary>
        /// The map cell reacts to a left press and board cells to the completed click, so one
        /// gesture never reaches Click twice through these two handlers.
        /// </summary>
        public void OnPointerDown(PointerEventData e)                // the map cell answers the press
        {
            if (Map && e.button == PointerEventData.InputButton.Left) Click(this, e.button);
        }
        public void OnPointerClick(PointerEventData e)               // board cells answer the click
        {
            if (!Map) Click(this, e.button);
        }
        /// <summary>
        /// A drop counts as a left-click, which places the held room.
        /// </summary>
        public void OnDrop(PointerEventData e) => Click(this, PointerEventData.InputButton.Left);
        public void OnPointerEnter(PointerEventData e)
        {
            // The map cell does not take part in board hover.
            if (Map) return;
            hover = (C, R);
            seen = -1;
        }
        public void OnPointerExit(PointerEventData e)
        {
            // Leaving a cell clears hover only when it is still that cell, so entering the next
            // cell before leaving the previous one keeps the new hover.
            if (Map || hover != (C, R)) return;
            hover = (-1, -1);
            seen = -1;
        }
    }

    // ---- Test hooks (F9 self test) ----------------------------------------------------

    internal static Cell TestMapCell => mapCell;
    internal static Cell TestCell(int c, int r) => CellAt(c, r);
    internal static string TestSummary => summary != null ? summary.text : "";
    internal static string TestStatus => status != null ? status.text : "";
    internal static string TestHint => hint != null && hint.gameObject.activeInHierarchy ? hint.text : "";
    internal static bool TestBoardShown => boardArea != null && boardArea.gameObject.activeInHierarchy;
    internal static bool TestMapShown => mapArea != null && mapArea.gameObject.activeInHierarchy;
    /// <summary>
    /// Clearing both seen and next makes the next Refresh repaint regardless of Changes or time.
    /// </summary>
    internal static void TestRedraw() { seen = -1; next = 0f; }
}
