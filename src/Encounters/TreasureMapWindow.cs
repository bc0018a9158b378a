/*
 * Shows a full-screen view of one treasure map item. Show builds a single persistent canvas on
 * first use, closes the inventory, stores the item and calls Fill, which reads the map's state
 * from TreasureMaps and picks the paper texture, status line and north mark. While the window is
 * open, Harmony patches report it as a visible menu, keep the cursor free and adjust Menu's
 * hidden-frame counter. Update keeps refilling maps that are pending or still drying, and closes
 * the window on Escape, gamepad B, or a missing or dead local player. LookOf makes the same
 * choices as Fill without touching the window.
 */
using HarmonyLib;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Encounters;

public class TreasureMapWindow : MonoBehaviour
{
    /// <summary>
    /// The single window, made by Show on first use and kept across scene loads; it is null again
    /// only if Build throws.
    /// </summary>
    private static TreasureMapWindow inst;
    /// <summary>
    /// Frame of the last Hide. It starts at -10 so that frame 0 is not taken as just closed (0 -
    /// (-10) = 10, which is more than 2).
    /// </summary>
    static int closedFrame = -10;
    /// <summary>
    /// Width and height of the paper, in units of the 1920x1080 reference resolution set in Build.
    /// </summary>
    const float Side = 640f;

    GameObject root;
    RawImage paper;
    TextMeshProUGUI title, sub, status, north, hint;
    RectTransform paperRect;
    ItemDrop.ItemData item;
    /// <summary>
    /// Frame in which Show ran. Update ignores the close keys in that frame and the next one.
    /// </summary>
    int openedFrame;
    /// <summary>
    /// Set by each Fill: a record exists, the map is Ready or Taken, but its marks are not ready
    /// yet.
    /// </summary>
    bool inkWet;
    float nextPoll;

    public static bool IsOpen => inst != null && inst.root != null && inst.root.activeSelf;
    /// <summary>
    /// The last reading Fill saw. Hide does not clear it.
    /// </summary>
    public static TreasureMaps.Reading Shown { get; private set; }
    /// <summary>
    /// This is an empty string while the status line is hidden or the window was never built.
    /// </summary>
    public static string Status => inst != null && inst.status != null && inst.status.gameObject.activeSelf
        ? inst.status.text : "";

    public static Texture Paper => inst != null && inst.paper != null ? inst.paper.texture : null;

    [HarmonyPatch(typeof(Menu), "IsVisible")] static class AsMenu
    {
        /// <summary>
        /// While the map is open, anything that asks Menu.IsVisible gets true, so the map counts as
        /// an open menu.
        /// </summary>
        static void Postfix(ref bool __result) { if (IsOpen) __result = true; }
    }

    [HarmonyPatch(typeof(Menu), "Update")] static class SwallowEscape
    {
        static void Prefix(Menu __instance)
        {
            // Covers the frame Hide ran in and the two after it. With closedFrame 100, frames 100
            // to 102 count as just closed and frame 103 does not.
            bool justClosed = Time.frameCount - closedFrame <= 2;
            if (!IsOpen && !justClosed) return;
            // Runs before Menu.Update. It zeroes the counter only while Menu's own root is
            // inactive, so an open pause menu is left alone.
            if (__instance.m_root != null && !__instance.m_root.gameObject.activeSelf) __instance.m_hiddenFrames = 0;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    static class Cursor
    {
        static bool Prefix()
        {
            // Returning false skips the game's own mouse capture while the map is open; once
            // closed, the original runs again.
            if (!IsOpen) return true;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            return false;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")] static class Leave
    {
        static void Prefix()
        {
            // The window outlives scenes, so it is only hidden here. The item and closedFrame keep
            // their values.
            if (inst != null && inst.root != null) inst.root.SetActive(false);
        }
    }

    public static void Show(ItemDrop.ItemData it)
    {
        // A null item is ignored before anything is built.
        if (it == null) return;
        if (inst == null)
        {
            var go = new GameObject("PoV_TreasureMapWindow");
            Object.DontDestroyOnLoad(go);
            inst = go.AddComponent<TreasureMapWindow>();
            // If Build throws, the half-built object is destroyed and inst is reset, so the next
            // Show starts over.
            try { inst.Build(); }
            catch (System.Exception e)
            {
                Plugin.Log?.LogError("[Карты] окно не собралось: " + e);
                Object.Destroy(go);
                inst = null;
                return;
            }
        }
        if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        inst.item = it;
        // Recorded so that Update's close-key check skips this frame and the next.
        inst.openedFrame = Time.frameCount;
        inst.root.SetActive(true);
        // Fill runs after the root is active, so the first frame already shows the map.
        inst.Fill();
        Sfx("sfx_gui_inventory_open");
    }

    public static void Hide()
    {
        // A Hide while closed does nothing: no sound, and closedFrame keeps its value.
        if (!IsOpen) return;
        inst.root.SetActive(false);
        inst.item = null;
        // Read by SwallowEscape to cover the frames right after closing.
        closedFrame = Time.frameCount;
        Sfx("sfx_gui_inventory_close");
    }

    /// <summary>How a map's paper looks, for a pinned copy of it: what the window's Fill shows.</summary>
    public struct Look
    {
        public Texture Paper;
        public string Say;
        public bool North, Waiting;
        public TreasureMaps.Reading State;
    }

    /// <summary>
    /// The paper, status line and north mark of a map, as Fill would show them. Waiting is true
    /// while the ink is drying or the reading is pending (a pending reading is asked for).
    /// </summary>
    public static Look LookOf(ItemDrop.ItemData it)
    {
        TreasureMaps.Reading s = TreasureMaps.StateOf(it, out TreasureMaps.Record record);
        var l = new Look { State = s, Paper = TreasureMapPaper.Blank() };
        // Drying ink wins over the state: the paper stays blank, Waiting is set and the switch is
        // skipped.
        bool wet = record != null
            && (s == TreasureMaps.Reading.Ready || s == TreasureMaps.Reading.Taken)
            && !TreasureMapMarks.Ready(record);
        if (wet)
        {
            l.Say = L.Id("enc.tmap.pending", "The ink is still drying...");
            l.Waiting = true;
        }
        else switch (s)
        {
            case TreasureMaps.Reading.Ready:
                l.Paper = TreasureMapPaper.Texture(record, false);
                break;
            case TreasureMaps.Reading.Taken:
                // A Taken map with no record keeps the blank paper and only shows the dug-up text.
                if (record != null) l.Paper = TreasureMapPaper.Texture(record, true);
                else l.Say = L.Id("enc.tmap.taken", "Its treasure has been dug up");
                break;
            case TreasureMaps.Reading.OtherWorld:
                l.Say = L.Id("enc.tmap.other-world", "This treasure lies in another world");
                break;
            case TreasureMaps.Reading.Lost:
                l.Say = L.Id("enc.tmap.lost", "The ink has run: this map leads nowhere");
                break;
            // Covers Pending and any other reading. Each call asks TreasureMaps for the reading
            // again.
            default:
                l.Say = L.Id("enc.tmap.pending", "The ink is still drying...");
                l.Waiting = true;
                TreasureMaps.Ask(it);
                break;
        }
        // The north mark is set only where a drawn texture replaced the blank paper, matching
        // Fill's rule.
        l.North = !wet && (s == TreasureMaps.Reading.Ready || (s == TreasureMaps.Reading.Taken && record != null));
        return l;
    }

    static void Sfx(string id)
    {
        var me = Player.m_localPlayer;
        var pre = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(id) : null;
        // Nothing plays when there is no local player, no scene, or no prefab with that id.
        if (me != null && pre != null) Object.Instantiate(pre, me.transform.position, Quaternion.identity);
    }

    void Build()
    {
        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Overlay canvases with a lower sortingOrder are drawn beneath this one.
        canvas.sortingOrder = 640;
        var scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // A value of 1 scales by screen height alone, so the paper keeps its size relative to the
        // screen's height.
        scaler.matchWidthOrHeight = 1f;
        gameObject.AddComponent<GraphicRaycaster>();

        root = UiKit.Go("Root", transform);
        UiKit.Stretch(root);
        // The dim layer covers the whole screen and takes raycasts, so clicks do not reach the UI
        // behind it.
        var dim = UiKit.Image(root.transform, "Dim", UiKit.White, new Color(0, 0, 0, .62f));
        UiKit.Stretch(dim.gameObject);
        dim.raycastTarget = true;

        var paperGo = UiKit.Go("Paper", root.transform);
        paperRect = UiKit.Rect(paperGo, new Vector2(.5f, .5f), new Vector2(0, -18), new Vector2(Side, Side));
        // Чуть криво, иначе ровная бумага - коробка уведомления.
        paperGo.transform.localRotation = Quaternion.Euler(0, 0, -1.2f);
        var shadow = UiKit.Image(paperGo.transform, "Shadow", UiKit.White, new Color(0, 0, 0, .35f));
        shadow.raycastTarget = false;
        UiKit.Rect(shadow.gameObject, new Vector2(.5f, .5f), new Vector2(7f, -9f), new Vector2(Side - 26, Side - 26));
        paper = UiKit.Go("Scrap", paperGo.transform).AddComponent<RawImage>();
        paper.raycastTarget = true;
        UiKit.Stretch(paper.gameObject);

        var ink = new Color32(74, 52, 34, 255);
        north = UiKit.Text(paperGo.transform, "North", L.Id("enc.tmap.north", "N"), 22, ink,
            TextAlignmentOptions.Center, true);
        north.raycastTarget = false;
        // Dividing TreasureMapPaper.NorthAt by 384 turns it into an anchor on the paper rect. The
        // label then sits about 60.67 units above that anchor.
        var pn = TreasureMapPaper.NorthAt / 384f;
        UiKit.Rect(north.gameObject, new Vector2(pn.x, pn.y), new Vector2(0, 60.666664f), new Vector2(40, 30));

        status = UiKit.Text(paperGo.transform, "Status", "", 30, ink, TextAlignmentOptions.Center, true);
        status.raycastTarget = false;
        UiKit.Rect(status.gameObject, new Vector2(.5f, .5f), Vector2.zero, new Vector2(500, 200));
        status.enableWordWrapping = true;

        title = UiKit.Text(root.transform, "Title", "", 30, RefinedUI.Ink,
            TextAlignmentOptions.Center, true);
        title.raycastTarget = false;
        UiKit.Rect(title.gameObject, new Vector2(.5f, .5f), new Vector2(0, 354), new Vector2(1100, 40));
        sub = UiKit.Text(root.transform, "Level", "", 18, RefinedUI.Muted, TextAlignmentOptions.Center, false);
        sub.raycastTarget = false;
        UiKit.Rect(sub.gameObject, new Vector2(.5f, .5f), new Vector2(0, 326), new Vector2(900, 26));
        hint = UiKit.Text(root.transform, "Hint", "", 16, RefinedUI.Muted, TextAlignmentOptions.Center, false);
        hint.raycastTarget = false;
        UiKit.Rect(hint.gameObject, new Vector2(.5f, .5f), new Vector2(0, -360), new Vector2(900, 26));

        var close = UiKit.Image(root.transform, "Close", RefinedUI.Art("close-round", null, 100),
            Color.white);
        close.raycastTarget = true;
        UiKit.Rect(close.gameObject, new Vector2(.5f, .5f), new Vector2(328, 314), new Vector2(36, 36));
        // The close button goes through the same Hide as the keys, so closedFrame and the sound
        // are set the same way.
        close.gameObject.AddComponent<Button>().onClick.AddListener(Hide);

        // The window is built hidden; only Show makes it visible.
        root.SetActive(false);
    }

    void Fill()
    {
        // Fill also runs from Update's polling, so it does nothing once Hide has cleared the item.
        if (item == null) return;
        TreasureMaps.Reading s = TreasureMaps.StateOf(item, out TreasureMaps.Record record);
        Shown = s;
        title.text = TreasureMaps.NameOf(item);
        // The level line is empty for a map of another world.
        sub.text = s == TreasureMaps.Reading.OtherWorld
            ? ""
            : string.Format(L.Id("enc.tmap.level", "Reward level {0}"), TreasureMaps.LevelOf(item));
        // The hint is chosen when Fill runs. Polling refreshes it, but a map that is already
        // settled keeps the text from its opening.
        hint.text = ZInput.IsGamepadActive() ? L.Id("enc.tmap.close-pad", "B: close")
            : L.Id("enc.tmap.close-keys", "Esc: close");

        string line = null;
        inkWet = record != null
            && (s == TreasureMaps.Reading.Ready || s == TreasureMaps.Reading.Taken)
            && !TreasureMapMarks.Ready(record);
        if (inkWet)
        {
            paper.texture = TreasureMapPaper.Blank();
            line = L.Id("enc.tmap.pending", "The ink is still drying...");
        }
        else switch (s)
        {
            case TreasureMaps.Reading.Ready:
                paper.texture = TreasureMapPaper.Texture(record, false);
                break;
            case TreasureMaps.Reading.Taken:
                paper.texture = record != null ? TreasureMapPaper.Texture(record, true) : TreasureMapPaper.Blank();
                if (record == null) line = L.Id("enc.tmap.taken", "Its treasure has been dug up");
                break;
            case TreasureMaps.Reading.OtherWorld:
                paper.texture = TreasureMapPaper.Blank();
                line = L.Id("enc.tmap.other-world", "This treasure lies in another world");
                break;
            case TreasureMaps.Reading.Lost:
                paper.texture = TreasureMapPaper.Blank();
                line = L.Id("enc.tmap.lost", "The ink has run: this map leads nowhere");
                break;
            default:
                paper.texture = TreasureMapPaper.Blank();
                line = L.Id("enc.tmap.pending", "The ink is still drying...");
                TreasureMaps.Ask(item);
                break;
        }

        // With no line, the status object is hidden and the Status property returns an empty
        // string.
        status.gameObject.SetActive(line != null);
        status.text = line ?? "";
        north.gameObject.SetActive(!inkWet
            && (s == TreasureMaps.Reading.Ready || (s == TreasureMaps.Reading.Taken && record != null)));
    }

    void Update()
    {
        if (!IsOpen) return;
        // The window closes itself when there is no local player or the player is dead.
        if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) { Hide(); return; }

        // Unscaled time keeps polling going while game time is paused. Drying ink refills every
        // 0.15 s and a pending map every 0.5 s; at unscaledTime 10.0 with wet ink, the next refill
        // comes after 10.15. Each refill of a pending map calls TreasureMaps.Ask again.
        if ((Shown == TreasureMaps.Reading.Pending || inkWet) && Time.unscaledTime > nextPoll)
        {
            nextPoll = Time.unscaledTime + (inkWet ? 0.15f : 0.5f);
            Fill();
        }

        // If Show ran in frame 50, the keys are ignored in frames 50 and 51 and checked from frame
        // 52 on.
        if (Time.frameCount <= openedFrame + 1) return;
        if (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB")) Hide();
    }
}
