/*
 * Shows a modal dialog at an altar with up to two pact offers, each with its gift, its price and a
 * button that seals it. The first Open builds the single window and keeps it across scene loads.
 * Every Open binds the altar, shows the window, rebuilds the cards through Fill and plays an
 * effect at the player. Three Harmony patches make the game's menu look visible, keep Escape from
 * opening the in-game menu and leave the cursor free while the window is shown. Update closes the
 * window on Escape, the pad's B, distance or a taken pact; Choose forwards the picked index to the
 * altar and closes.
 */
using System;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Gems;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// Choosing a Pact at the Blight's altar — up to two offers, each with its gift and its
    /// price. Native Menu and GameCamera patches hand back the cursor and keep Escape to this
    /// dialogue: one Escape closes the dialogue, not the menu under it.
    /// </summary>
    public class BlightPactWindow : MonoBehaviour
    {
        /// <summary>
        /// Created by the first Open and never destroyed; only its Window child is shown and
        /// hidden.
        /// </summary>
        private static BlightPactWindow inst;

        // Handed to Choosing so it knows while this dialogue is open.
        private static readonly Func<bool> openNow = () => IsOpen;
        // Frame of the last Close() — native Menu gets two grace frames under that frame so a pending
        // Escape-down cannot reopen IngameMenu on the press that closed this window.
        private static int closedFrame = -10;

        [HarmonyPatch(typeof(Menu), "IsVisible")]
        private static class MenuVisible
        {
            /// <summary>
            /// While the window is shown, every caller of Menu.IsVisible gets true.
            /// </summary>
            private static void Postfix(ref bool __result) { if (IsOpen) __result = true; }
        }

        /// <summary>While open, and for two frames after closing, the menu's hidden-frame count is
        /// reset so Escape cannot open the menu underneath this dialogue.</summary>
        [HarmonyPatch(typeof(Menu), "Update")]
        private static class EscStops
        {
            private static void Prefix(Menu __instance)
            {
                // Passes through once the window has been closed for more than two frames.
                // Example: closed on frame 100, the reset still runs on frames 101 and 102, not on
                // 103.
                if (!IsOpen && Time.frameCount - closedFrame > 2) return;
                // Leaves the menu alone when its own root is already shown.
                if (__instance.m_root != null && __instance.m_root.gameObject.activeSelf) return;
                __instance.m_hiddenFrames = 0;
            }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class Cursor
        {
            private static bool Prefix()
            {
                // true lets the camera's own mouse capture run as usual.
                if (!IsOpen) return true;
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
                // false skips the original, so the camera cannot lock or hide the cursor over the
                // dialog.
                return false;
            }
        }

        private Canvas canvas;
        private RectTransform win, body;
        private TMP_Text title;
        private InventoryGui gui;
        private TMP_FontAsset font;

        private BlightShrines.Shrine shrine;
        private float next;

        private const float W = 860f, H = 560f;

        public static bool IsOpen
        {
            // Open means the Window child is active, not only that the instance exists.
            get { return inst != null && inst.win != null && inst.win.gameObject.activeSelf; }
        }

        /// <summary>The single instance, if built.</summary>
        internal static BlightPactWindow Instance { get { return inst; } }

        /// <summary>Number of Pact cards built by the last <see cref="Fill"/>.</summary>
        internal int Cards { get; private set; }

        public static void Open(BlightShrines.Shrine s)
        {
            // Registers the same static delegate on every Open, so Choosing always asks this one
            // property.
            Choosing.Window(openNow);

            if (inst == null)
            {
                GameObject g = new GameObject("PT_BlightPactWindow");
                UnityEngine.Object.DontDestroyOnLoad(g);
                inst = g.AddComponent<BlightPactWindow>();
                // Build runs once, before the first Fill, which needs title and body.
                inst.Build();
            }

            // The shrine must be set before Fill, which reads its offers.
            inst.shrine = s;
            inst.win.gameObject.SetActive(true);
            inst.Fill();

            // The offering effect, played at the player.
            GameObject pact = WaveFx.Resolve("sfx_offering");
            // The effect plays only when both the prefab and the local player exist.
            if (pact != null && Player.m_localPlayer != null)
                UnityEngine.Object.Instantiate(pact, Player.m_localPlayer.transform.position, Quaternion.identity);
        }

        public static void Close()
        {
            // Recorded only when the window was actually open, so a redundant Close does not
            // restart the Escape grace window.
            if (IsOpen) closedFrame = Time.frameCount;
            if (inst != null && inst.win != null) inst.win.gameObject.SetActive(false);
        }

        // ---------------------------------------------------------------- build ----

        private void Build()
        {
            gui  = InventoryGui.instance;
            // font stays null when the inventory or its description text is missing; Label then
            // passes null to FontOf.
            font = gui != null && gui.m_recipeDecription != null ? gui.m_recipeDecription.font : null;

            canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode   = RenderMode.ScreenSpaceOverlay;
            // Sorted far above the blight bar (45), so the dialog draws over the HUD.
            canvas.sortingOrder = 640;
            CanvasScaler cs = gameObject.AddComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            cs.referenceResolution = new Vector2(1920f, 1080f);
            // Matches height only: the window scales with screen height, whatever the width.
            cs.matchWidthOrHeight = 1f;
            gameObject.AddComponent<GraphicRaycaster>();

            // Wooden window plane. Chrome is built directly on Window, no nested Canvas
            // (a nested overrideSorting canvas is drawn behind its parent).
            win = GemBoardLook.Child("Window", transform);
            // Centred pivot and anchors put the 860×560 window in the middle of the screen.
            win.pivot = win.anchorMin = win.anchorMax = new Vector2(0.5f, 0.5f);
            win.sizeDelta = new Vector2(W, H);

            GemBoardLook.Wood(gui, win);
            Graphic block = win.gameObject.AddComponent<Image>();
            block.color = Color.clear;
            block.raycastTarget = true;   // the plane swallows clicks above the world

            // header braid: two line accents + the altar's own name between
            RectTransform header = Rect("Header", win, 0f, 10f, W, 40f);
            GemBoardLook.Braid(gui, Rect("BraidL", header, 30f, 14f, 210f, 14f), "BraidLineHorisontalMediumHalfL");
            GemBoardLook.Braid(gui, Rect("BraidR", header, 620f, 14f, 210f, 14f), "BraidLineHorisontalMediumHalfR");
            title = Label(header, "", 250f, 0f, 360f, 40f, 22f, TextAlignmentOptions.Center, GemBoardLook.Text.Header);

            // Inset 24 on each side and 58 from the top; its height of 484 leaves 18 below.
            body = Rect("Body", win, 24f, 58f, W - 48f, H - 76f);

            win.gameObject.SetActive(false);
        }

        private void Update()
        {
            // A hidden window does no checks, so Update only works between Open and Close.
            if (!IsOpen) return;

            Player me = Player.m_localPlayer;
            // Escape, the pad's B, a lost altar or walking away ends the dialogue.
            if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB") ||
                shrine == null || shrine.Zdo == null || me == null ||
                Vector3.Distance(me.transform.position, shrine.transform.position) > 8f)
            { Close(); return; }

            // Someone may have taken the altar's pact meanwhile: the dialogue gives way.
            if (Time.unscaledTime <= next) return;
            // The pact check runs at most every 0.3 seconds of unscaled time, not every frame.
            next = Time.unscaledTime + 0.3f;
            // Once Taken holds any text, the pact is sealed and the dialog closes.
            if (shrine.Taken != "") Close();
        }

        // ------------------------------------------------------------- helpers -----

        private static RectTransform Rect(string name, Transform parent,
                                          float x, float y, float w, float h)
        {
            RectTransform rt = GemBoardLook.Child(name, parent);
            // Top-left anchor and pivot: x runs right and y runs down from the parent's top edge,
            // because y is negated.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        /// <summary>A text label styled by <see cref="GemBoardLook"/> for the given kind.</summary>
        private TMP_Text Label(Transform parent, string text, float x, float y, float w, float h,
                               float size, TextAlignmentOptions align, GemBoardLook.Text kind)
        {
            TextMeshProUGUI t = UiKit.TextOn(Rect("Label", parent, x, y, w, h).gameObject,
                                             GemBoardLook.FontOf(gui, kind, font));
            GemBoardLook.Style(t, gui, kind);
            t.fontSize = size;
            t.text = text;
            t.alignment = align;
            t.richText = true;
            t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.Normal;
            // Text that overflows its box ends in an ellipsis instead of spilling out.
            t.overflowMode = TextOverflowModes.Ellipsis;
            return t;
        }

        /// <summary>A button cloned from the inventory's Craft button, with the given text;
        /// falls back to a plain UiKit button when that is missing.</summary>
        private void NativeButton(Transform parent, string text,
                                  float x, float y, float w, float h, Action action)
        {
            // UiKit.Button is placed by its centre, so the top-left x and y are shifted by half
            // the size. Example: x 40 and w 300 give a centre x of 190.
            if (gui == null || gui.m_craftButton == null)
            { UiKit.Button(parent, text, new Vector2(0f, 1f), new Vector2(x + w / 2f, -y - h / 2f),
                           new Vector2(w, h), () => action(), 15f, false); return; }
            PassiveTree.Gear.NativeVisual vis = new PassiveTree.Gear.NativeVisual(
                gui.m_craftButton.transform as RectTransform, parent);
            RectTransform rt = vis.Root;
            rt.name = "Button";
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            // Resets the scale, so the clone does not keep the scale of the source button's
            // parent.
            rt.localScale = Vector3.one;
            rt.gameObject.SetActive(true);

            vis.Button(gui.m_craftButton).onClick.AddListener(() => action());
            TMP_Text tmp = rt.GetComponentInChildren<TMP_Text>(true);
            // The text is set only when the clone has a TMP label.
            if (tmp)
            { tmp.text = text; tmp.enabled = true; tmp.fontSize = 14f; }
        }

        // ------------------------------------------------------- content --------

        private void Fill()
        {
            // Destroy takes effect at the end of the frame, so the old cards stay under body until
            // then.
            foreach (Transform child in body) Destroy(child.gameObject);

            title.text = L.Id("blight.shrine.name", "Altar of the Pact");

            string[] offers = shrine != null ? shrine.Offers : new string[0];
            const float cw = 380f, gap = 24f;
            // Centres the two cards in the body: (860 - 48 - 784) / 2 = 14, so the cards start at
            // x 14 and 418.
            float first = (W - 48f - (cw * 2f + gap)) / 2f;

            Cards = 0;
            // Shows at most two offers, even if the altar holds more.
            for (int i = 0; i < offers.Length && i < 2; i++)
            {
                BlightPacts.Pact p = BlightPacts.Get(offers[i]);
                if (p == null) continue;   // an id the code no longer knows: the card is not there
                Cards++;

                // Placed by the offer index i, not by Cards, so a skipped first offer leaves the
                // second card in the right-hand slot.
                RectTransform card = Rect("Card", body, first + i * (cw + gap), 6f, cw, 330f);
                GemBoardLook.Sunken(gui, card);
                Label(card, BlightPacts.Name(p), 16f, 10f, cw - 32f, 54f, 20f,
                      TextAlignmentOptions.Center, GemBoardLook.Text.Name);
                Label(card, "<color=#b7cd8b>" + BlightPacts.Gift(p) + "</color>", 18f, 72f, cw - 36f, 94f, 17f,
                      TextAlignmentOptions.TopLeft, GemBoardLook.Text.Body);
                Label(card, "<color=#e0a060>" + BlightPacts.Cost(p) + "</color>", 18f, 172f, cw - 36f, 88f, 17f,
                      TextAlignmentOptions.TopLeft, GemBoardLook.Text.Body);
                int idx = i;   // captured per card
                NativeButton(card, L.Id("blight.pact.choose", "Seal this pact"), 40f, 274f, cw - 80f, 40f,
                             () => Choose(idx));
            }

            Label(body,
                L.Id("blight.pact.rule", "Choose one Pact with the Blight. Its gift and its price act on this Blight Mist only, for everyone inside it, until the mist is gone. Each Altar of the Pact seals one pact. While you choose, creatures leave you alone."),
                30f, 350f, W - 108f, 70f, 15f, TextAlignmentOptions.Center, GemBoardLook.Text.Body);
            // Right-aligned in the body: x 672 to 802 of its 812 width.
            NativeButton(body, L.Id("enc.halls.close", "Close"), W - 188f, 440f, 130f, 34f, Close);
        }

        internal void Choose(int idx)
        {
            // Without an altar the dialog just closes; with one, the index is forwarded first and
            // the dialog still closes.
            if (shrine != null) shrine.Choose(idx);
            Close();
        }
    }
}
