/*
 * Each HUD update, the player's HUD status effects are mirrored into UI boards. The tree's own
 * statuses go to a strip of squares above the stamina or eitr bar. Statuses the game defines go to
 * a second strip above it, or to a board beside the minimap drawn as rows or squares. Tick runs as
 * a postfix to Hud.Update: it marks each status key live for the pass, finds or builds its slot
 * through SlotFor and paints it. Settle then fades slots in and out and destroys finished ones,
 * and PlaceSlots positions what remains. IsGame relies on ReadGameStatuses having recorded the
 * game's statuses once from the ObjectDB, and all boards and flags are static state that lives
 * across frames.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Selnotix.Api;

namespace PassiveTree.UI
{
    /// <summary>
    /// The player's status effects in a row of squares above the stock bars: the icon, time
    /// left, the status's value and its tooltip, with the border tinted green or red. The
    /// game's own statuses go either to a second strip above it or beside the minimap, as a
    /// list or as squares.
    /// </summary>
    public static class BuffStrip
    {
        /// <summary>
        /// Size is the side of one square and Gap the space between two, so one step along a strip
        /// or a minimap grid is Size + Gap = 42px.
        /// </summary>
        private const float Size = 34f, Gap = 8f;
        // The value is larger here (a plain 34px square is not tiny), but it shares the
        // gap with the border so the band above the bar does not grow.
        private const float Above = 14f;
        /// <summary>
        /// Squares per strip row: a 13th status starts a second row, stacked above the first.
        /// </summary>
        private const int PerRow = 12;

        // The list layout beside the minimap: one effect per line, sized between 170 and
        // 230px to the minimap's width.
        private const float RowH = 22f, RowGap = 3f, ListMin = 170f, ListMax = 230f, MapGap = 8f, ValueW = 56f;

        // Entrance / recede times, unscaled because the HUD is drawn over a paused game.
        private const float InTime = 0.18f, OutTime = 0.3f, Warn = 3f;

        // Whether the game's own statuses have been read from the ObjectDB yet.
        private static bool gameRead;

        // The key of the slot that shows the Guardian power's cooldown.
        private const string GuardianKey = "PT_GuardianPowerRecharge";
        /// <summary>
        /// Holds the same string as GuardianKey, so code outside this class that uses it names the
        /// same slot.
        /// </summary>
        internal const string GuardianSquare = "PT_GuardianPowerRecharge";

        // True only while Hud.Update is repainting; false while the status list is being
        // rebuilt from the real status effects.
        internal static bool Drawing;
        /// <summary>
        /// The board that held the game's statuses on the previous pass, null before the first one.
        /// Tick compares it with the current home to find a board that must be emptied.
        /// </summary>
        private static Board previousVanillaHome;

        // How a board lays out its slots.
        private enum Layout { StripSquares, MapSquares, MapList }

        /// <summary>
        /// One on-screen group: its root, its layout, its slots and the keys live this pass. Slots
        /// stay in insertion order, and PlaceSlots uses that order for positions.
        /// </summary>
        private sealed class Board
        {
            public string Name;
            public Layout Kind;
            public RectTransform Root;
            /// <summary>
            /// Only the minimap list draws rows. Make, Paint, Settle and PlaceSlots all branch on
            /// this.
            /// </summary>
            public bool Rows => Kind == Layout.MapList;
            /// <summary>
            /// Set by PlaceMap from the minimap's measured width, or 260 on the fallback path. Only
            /// the minimap layouts read it.
            /// </summary>
            public float Width;
            public readonly List<Slot> Slots = new List<Slot>();
            /// <summary>
            /// Rebuilt every pass. A failed Add means a second status with the same key, which is
            /// skipped, and Settle retires every slot whose key is missing here.
            /// </summary>
            public readonly HashSet<string> Live = new HashSet<string>();
        }

        /// <summary>
        /// The widgets and state of one entry. Square slots use Dim, Fill and Frame, row slots use
        /// Hit, Fill, Bar, BarTrack, Name and NameShade, and both use Stacks and Shade for the
        /// value text.
        /// </summary>
        private sealed class Slot
        {
            public string Key;
            public Board Owner;
            public RectTransform Root;
            public CanvasGroup Group;
            public Image Dim, Fill, Frame, Hit, Bar, BarTrack;
            public TextMeshProUGUI Stacks, Shade, Name, NameShade;
            public UITooltip Tip;
            /// <summary>
            /// Born is the unscaled time the slot was made, which drives its fade-in, and NextTip
            /// is the earliest time its tooltip may be rebuilt. Gone stays -1 while the slot is
            /// live and otherwise holds the time its exit began.
            /// </summary>
            public float Born, NextTip, Gone = -1f;
            public bool Harmful;
            public StatusEffect Status;
            /// <summary>
            /// Text and Title cache the last strings written, so SetText and SetName can skip
            /// unchanged values. Title stays null until the first SetName call.
            /// </summary>
            public string Text = "", Title;
        }

        /// <summary>
        /// Green and red borders and timer bands, the dim copy under a draining icon, the Guardian
        /// recharge tint, and the icon colour used while a status flashes.
        /// </summary>
        private static readonly Color Good = new Color(0.45f, 0.90f, 0.45f, 0.95f);
        private static readonly Color Bad = new Color(0.95f, 0.30f, 0.25f, 0.95f);
        private static readonly Color Spent = new Color(0.28f, 0.28f, 0.28f, 0.8f);
        private static readonly Color Recharge = new Color(0.62f, 0.66f, 0.72f, 0.9f);
        private static readonly Color Flash = new Color(1f, 0.55f, 0.50f, 1f);

        /// <summary>
        /// Row inks: a normal name, a harmful name, the value, the faint timer track and the 1px
        /// drop shadow behind all text.
        /// </summary>
        private static readonly Color NameInk = new Color(0.94f, 0.90f, 0.82f, 1f);
        private static readonly Color BadInk = new Color(1f, 0.58f, 0.5f, 1f);
        private static readonly Color ValueInk = new Color(0.78f, 0.74f, 0.66f, 0.95f);
        private static readonly Color Track = new Color(1f, 1f, 1f, 0.1f);
        private static readonly Color ShadeInk = new Color(0f, 0f, 0f, 0.85f);

        // The states that hurt, by the names they are filed under across the game. Used only
        // before a status has been seen, to paint its border.
        private static readonly HashSet<int> HarmfulGame = Hashes("Wet", "Cold", "Freezing", "Burning", "Poison", "Frost", "Lightning", "Spirit", "Smoked", "Tared", "Slimed", "Puke", "Encumbered", "Harpooned", "Immobilized", "ImmobilizedLong", "ImmobilizedAshlands");

        // The statuses the game itself defines, by name hash, and the keys their slots are
        // filed under.
        private static readonly HashSet<int> gameStatuses = new HashSet<int>();
        /// <summary>
        /// Caches each "se:" key string by hash, so a game status's key is not rebuilt every frame.
        /// </summary>
        private static readonly Dictionary<int, string> gameKeys = new Dictionary<int, string>();

        /// <summary>
        /// Hashes each name with GetStableHashCode, so the set holds the ints that Harmful compares
        /// with a status's NameHash().
        /// </summary>
        private static HashSet<int> Hashes(params string[] names)
        {
            var set = new HashSet<int>();
            foreach (var name in names) set.Add(name.GetStableHashCode());
            return set;
        }

        /// <summary>
        /// Whether the game itself classes this state as harmful, the way the nameplate
        /// asks it – "Wet", "Lightning" and the rest. Our own trees say which they are.
        /// </summary>
        public static bool Harmful(StatusEffect se)
        {
            // Tree statuses declare their own harm. Every other status is harmful only if its name
            // hash is listed, and null is never harmful.
            if (se is TimedStatus.SE_TreeTimed mine) return mine.Harmful;
            return se != null && HarmfulGame.Contains(se.NameHash());
        }

        // Records every status the game defines: its own list, and every status an item
        // grants when it is equipped, worn as part of a set or consumed. Read once, as soon
        // as the ObjectDB has statuses.
        internal static void ReadGameStatuses(ObjectDB db)
        {
            // Returns without reading while the ObjectDB has no statuses yet, so the call can
            // repeat until they load. gameRead is set before reading, so anything added to the DB
            // after this call is not recorded.
            if (gameRead || db?.m_StatusEffects == null || db.m_StatusEffects.Count == 0) return;
            gameRead = true;
            if (db.m_StatusEffects != null)
                foreach (var se in db.m_StatusEffects) AddGameStatus(se);
            if (db.m_items != null)
                foreach (var go in db.m_items)
                {
                    // Prefabs without an ItemDrop or shared item data are skipped. AddGameStatus
                    // ignores null fields, so an item that grants nothing adds nothing.
                    var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                    var item = drop != null ? drop.m_itemData?.m_shared : null;
                    if (item == null) continue;
                    AddGameStatus(item.m_equipStatusEffect);
                    AddGameStatus(item.m_setStatusEffect);
                    AddGameStatus(item.m_consumeStatusEffect);
                }
        }

        internal static void AddGameStatus(StatusEffect se)
        {
            // The set makes duplicate names harmless: two items granting the same status record it
            // once.
            if (se != null) gameStatuses.Add(se.NameHash());
        }

        /// <summary>
        /// True only for a non-tree status whose type lives in the game's assembly and whose name
        /// hash was recorded. Before ReadGameStatuses has run, every status returns false, so Tick
        /// routes game statuses to the tree strip.
        /// </summary>
        public static bool IsGame(StatusEffect se)
        {
            // Our own, and anything outside the game's own assemblies: what vanilla shows,
            // not what some other patch folds into a status field.
            if (se == null || se is TimedStatus.SE_TreeTimed) return false;
            if (se.GetType().Assembly != typeof(StatusEffect).Assembly) return false;
            return gameStatuses.Contains(se.NameHash());
        }

        private static string GameKey(int hash)
        {
            // For a hash of 12345 the first call stores "se:12345", and later calls return that
            // same string.
            if (!gameKeys.TryGetValue(hash, out var key)) gameKeys[hash] = key = "se:" + hash;
            return key;
        }

        private static Sprite frameSprite;

        /// <summary>
        /// A soft-edged ring around a 42px square, drawn once as a texture with a transparent
        /// middle: this is the white layer, and the slot colours it green or red.
        /// </summary>
        private static Sprite FrameSprite()
        {
            // The ring is drawn only once and then reused by every frame of every square.
            if (frameSprite != null) return frameSprite;
            const int size = 64;
            // A 64px RGBA texture without mipmaps, clamped so edge pixels do not wrap when the
            // sprite is stretched.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Distance outside a 42px square.
                    float dx = Mathf.Max(Mathf.Abs(x + 0.5f - size / 2f) - 21f, 0f);
                    float dy = Mathf.Max(Mathf.Abs(y + 0.5f - size / 2f) - 21f, 0f);
                    // d is 0 anywhere inside the inner square and grows with distance from its
                    // edge.
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Two ramps multiplied together. The first falls from 1 at d = 9.5 to 0 at d =
                    // 10.5, the second rises from 0 at d = 7.3 to 1 at d = 8.3. The result is
                    // fully opaque between 8.3 and 9.5 and transparent at d = 0, which gives the
                    // clear middle.
                    float a = Mathf.Clamp01(10f - d + 0.5f) * Mathf.Clamp01(d - 7.8f + 0.5f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            tex.SetPixels32(pixels);
            tex.Apply();
            // The sprite is centred, at 100 pixels per unit, and cached for later calls.
            return frameSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// The stock tooltip window.
        /// </summary>
        private static GameObject TooltipPrefab() => TooltipPrefabs.Find();

        /// <summary>
        /// Builds one slot under the board's root, as a row or a square. Strip squares are anchored
        /// at the board's bottom centre and map squares at its top-right, which are the origins
        /// PlaceSlots measures from. The tooltip goes on whichever image takes raycasts: Hit on
        /// rows, Fill on squares.
        /// </summary>
        private static Slot Make(Board b, string key)
        {
            var go = new GameObject(b.Rows ? "PT_BuffRow" : "PT_Buff", typeof(RectTransform), typeof(CanvasGroup));
            var rt = (RectTransform)go.transform;
            rt.SetParent(b.Root, false);

            var s = new Slot { Key = key, Owner = b, Root = rt, Group = go.GetComponent<CanvasGroup>(), Born = Time.unscaledTime };
            // The group must block raycasts for hovering to reach the tooltip, but it is never
            // interactable.
            s.Group.blocksRaycasts = true;
            s.Group.interactable = false;

            if (b.Rows) MakeRow(s, rt);
            else MakeSquare(s, rt, b.Kind == Layout.StripSquares ? new Vector2(0.5f, 0f) : Vector2.one);

            s.Tip = ((s.Hit != null) ? s.Hit : s.Fill).gameObject.AddComponent<UITooltip>();
            s.Tip.m_tooltipPrefab = TooltipPrefab();
            return s;
        }

        /// <summary>One status as a square: a dark copy of the icon, the icon over it filled by
        /// the share of time left, the tinted frame around it, and the number, shadowed, in the
        /// bottom-right corner.</summary>
        private static void MakeSquare(Slot s, RectTransform rt, Vector2 anchor)
        {
            // A fixed 34px square, centred on its anchor point.
            rt.sizeDelta = new Vector2(Size, Size);
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(0.5f, 0.5f);

            s.Dim = UiKit.Image(rt, "Dim", null, Spent);
            UiKit.Stretch(s.Dim.gameObject);
            s.Dim.raycastTarget = false;
            s.Dim.preserveAspect = true;

            s.Fill = UiKit.Image(rt, "Fill", null, Color.white);
            UiKit.Stretch(s.Fill.gameObject);
            s.Fill.preserveAspect = true;
            // The icon is the hover target.
            s.Fill.raycastTarget = true;
            // Filled vertically from the bottom. Paint sets fillAmount to the share of time left,
            // so the bright icon drains from the top and reveals the dim copy beneath.
            s.Fill.type = Image.Type.Filled;
            s.Fill.fillMethod = Image.FillMethod.Vertical;
            s.Fill.fillOrigin = 0;

            // The frame, stretched just past the icon; the slot colours it green or red.
            s.Frame = UiKit.Image(rt, "Frame", FrameSprite(), Good, Image.Type.Simple);
            var fr = s.Frame.rectTransform;
            fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one;
            // The frame overhangs each edge by 3px, making it 40px square around the 34px icon.
            fr.offsetMin = new Vector2(-3f, -3f); fr.offsetMax = new Vector2(3f, 3f);
            s.Frame.raycastTarget = false;

            // The shadow copy is made first so it draws under the number, shifted 1px right and
            // 1px down.
            s.Shade = Label(rt, "Shade", new Color(0f, 0f, 0f, 0.9f), new Vector2(1f, -1f));
            s.Stacks = Label(rt, "Stacks", Color.white, Vector2.zero);
        }

        /// <summary>One status as a row: a square icon on the left, the name beside it and the
        /// value at the right edge, both shadowed, and a timer band along the bottom that runs
        /// down as the status runs out. The entry is one big widget, so hovering anywhere on it
        /// answers with the status's name and tooltip.</summary>
        private static void MakeRow(Slot s, RectTransform rt)
        {
            // Pivoted at its top-right corner, so the layout can grow it to the width its
            // own text asks for while its right edge stays on the list's.
            rt.anchorMax = rt.pivot = Vector2.one;
            // Both anchors sit at the list root's top-right, so the row keeps a fixed size that
            // PlaceSlots sets.
            rt.anchorMin = Vector2.one;
            // Starts at the minimum list width. PlaceSlots resizes the row to the list's clamped
            // width.
            rt.sizeDelta = new Vector2(ListMin, RowH);

            // A transparent full-row image whose only job is to catch the hover for the tooltip.
            s.Hit = UiKit.Image(rt, "Hit", UiKit.White, Color.clear);
            UiKit.Stretch(s.Hit.gameObject);
            s.Hit.raycastTarget = true;

            s.Fill = UiKit.Image(rt, "Icon", null, Color.white);
            s.Fill.preserveAspect = true;
            s.Fill.raycastTarget = false;
            // A RowH-sized square at the left edge, centred vertically.
            UiKit.Rect(s.Fill.gameObject, new Vector2(0f, 0.5f), Vector2.zero, new Vector2(RowH, RowH), new Vector2(0f, 0.5f));

            // Two hairlines and nothing else: the track along the bottom edge and the timer
            // drawn as a coloured left portion on it. No box, no colour behind the text.
            s.BarTrack = Hairline(rt, "Track", Track, 28f);
            s.Bar = Hairline(rt, "Left", Good, 28f);
            s.Bar.type = Image.Type.Filled;
            s.Bar.fillMethod = Image.FillMethod.Horizontal;
            s.Bar.fillOrigin = 0;

            // The line starts past the icon and stops before the value's own column, so the text
            // never runs under either; hovering it still answers, as the row does.
            s.NameShade = RowText(rt, "NameShade", ShadeInk, TextAlignmentOptions.Left, 14f, 28f, -60f, new Vector2(1f, -1f));
            s.Name = RowText(rt, "Name", NameInk, TextAlignmentOptions.Left, 14f, 28f, -60f, Vector2.zero);
            s.Name.overflowMode = s.NameShade.overflowMode = TextOverflowModes.Ellipsis;
            // A negative left edge makes RowText measure from the row's right edge, so the value
            // takes the last 56px.
            s.Shade = RowText(rt, "ValueShade", ShadeInk, TextAlignmentOptions.Right, 13f, -56f, 0f, new Vector2(1f, -1f));
            s.Stacks = RowText(rt, "Value", ValueInk, TextAlignmentOptions.Right, 13f, -56f, 0f, Vector2.zero);
        }

        // A hairline along the bottom edge of a row, starting `left` pixels in.
        private static Image Hairline(RectTransform rt, string name, Color colour, float left)
        {
            // A 1.5px-high band along the bottom of the row, running from `left` to the right
            // edge.
            var img = UiKit.Image(rt, name, UiKit.White, colour);
            img.raycastTarget = false;
            img.preserveAspect = false;
            var p = img.rectTransform;
            p.anchorMin = Vector2.zero; p.anchorMax = new Vector2(1f, 0f); p.pivot = Vector2.zero;
            p.offsetMin = new Vector2(left, 0f); p.offsetMax = new Vector2(0f, 1.5f);
            return img;
        }

        /// <summary>
        /// Places a text inside a row. A negative `left` switches the left anchor to the right
        /// edge: left -56 with right 0 spans the 56px at the right. Otherwise the text spans from
        /// `left` to `right` relative to the row's own edges. The bottom offset of 2 keeps text
        /// above the hairlines, and `shift` moves both corners alike for the shadow copy.
        /// </summary>
        private static TextMeshProUGUI RowText(RectTransform rt, string name, Color colour, TextAlignmentOptions align, float size, float left, float right, Vector2 shift)
        {
            var t = UiKit.Text(rt, name, "", size, colour, align);
            t.raycastTarget = false;
            t.enableWordWrapping = false;
            t.enableAutoSizing = false;
            var p = t.rectTransform;
            p.anchorMin = new Vector2(left < 0f ? 1f : 0f, 0f); p.anchorMax = Vector2.one; p.pivot = new Vector2(0.5f, 0.5f);
            p.offsetMin = new Vector2(left, 2f) + shift; p.offsetMax = new Vector2(right, 0) + shift;
            return t;
        }

        private static TextMeshProUGUI Label(RectTransform rt, string name, Color colour, Vector2 shift)
        {
            // Numbers sit in the square's bottom-right corner, in bold.
            var t = UiKit.Text(rt, name, "", 12f, colour, TextAlignmentOptions.BottomRight);
            UiKit.Stretch(t.gameObject);
            t.raycastTarget = false;
            t.fontStyle = FontStyles.Bold;
            t.enableWordWrapping = false;
            // Shrinks to fit between 8 and 12pt and keeps to the square's bottom edge, so a
            // longer number does not spill out of the square.
            t.enableAutoSizing = true;
            t.fontSizeMin = 8f;
            t.fontSizeMax = 12f;
            // The text box overhangs 2px left and below and 1px right, then moves by the shadow's
            // shift.
            t.rectTransform.offsetMin = new Vector2(-2, -2) + shift;
            t.rectTransform.offsetMax = new Vector2(1, 0) + shift;
            return t;
        }

        // Our strip's own board, above the stock bars; the game's statuses get the strip
        // above it or the minimap board.
        private static readonly Board bar = new Board { Name = "PT_BuffStrip", Kind = Layout.StripSquares };
        private static readonly Board vanillaBar = new Board { Name = "PT_VanillaStatusStrip", Kind = Layout.StripSquares };
        private static readonly Board map = new Board { Name = "PT_MapStatuses", Kind = Layout.MapList };
        /// <summary>
        /// Reused every frame, so the status query does not allocate a new list.
        /// </summary>
        private static readonly List<StatusEffect> hudList = new List<StatusEffect>();
        /// <summary>
        /// Buffers filled by GetWorldCorners, reused by Tick and PlaceMap.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];
        private static readonly Vector3[] other = new Vector3[4];
        /// <summary>
        /// -1 until the strip has been built.
        /// </summary>
        internal static int StripIndex => strip != null ? strip.GetSiblingIndex() : -1;

        // The anchor's own top-level ancestor – the canvas child whose order governs
        // everything drawn under it. Stepping at the anchor level instead reaches across
        // canvases (some mods wrap game parents), and a "board just above the anchor's
        // parent" is then a coincidence of addition order.
        internal static Transform TopOf(Transform t, Transform root)
        {
            while (t != null && t.parent != root) t = t.parent;
            return t;
        }

        // Places a board just behind the anchor's top-level ancestor, leaving the anchor's
        // own stacking context as it found it.
        private static void KeepBehind(Hud hud, RectTransform board, Transform anchor)
        {
            Transform root = hud.m_rootObject.transform;
            var top = TopOf(anchor, root);
            if (top == null || top == board) return;
            // In both cases the board ends up immediately after `top`. With top at 5 and the board
            // at 2, the target is 5: removing the board shifts top to 4, so the board lands right
            // after it. With the board at 8, the target is 6. A later sibling draws over an
            // earlier one.
            int target = top.GetSiblingIndex() + (board.GetSiblingIndex() >= top.GetSiblingIndex() ? 1 : 0);
            // The sibling index is only set when it differs, so a board already in place is not
            // reordered every frame.
            if (board.GetSiblingIndex() != target) board.SetSiblingIndex(target);
        }

        // The slot for a key that is still live, if any – a leaving slot with the same key
        // does not count as one, so a status that comes back mid-exit starts a fresh slot.
        private static Slot LiveSlot(Board b, string key)
        {
            // A linear scan. Boards hold few slots, and leaving slots with the same key are passed
            // over.
            for (int i = 0; i < b.Slots.Count; i++)
                if (b.Slots[i].Key == key && b.Slots[i].Gone < 0f) return b.Slots[i];
            return null;
        }

        /// <summary>
        /// A root parented straight under the HUD root. The pivot decides which point of the board
        /// its position refers to: bottom centre for strips, top-right for the minimap.
        /// </summary>
        private static RectTransform MakeRoot(Hud hud, Board b, Vector2 pivot)
        {
            var go = new GameObject(b.Name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(hud.m_rootObject.transform, false);
            rt.pivot = pivot;
            return rt;
        }

        private static void Clear(Board b)
        {
            // Destroys each slot's object and empties the list. Callers use this when the map
            // layout changes or the game statuses move to another board.
            foreach (var s in b.Slots) if (s.Root != null) UnityEngine.Object.Destroy(s.Root.gameObject);
            b.Slots.Clear();
        }

        /// <summary>
        /// Falls back to the minimap list when the setting is missing.
        /// </summary>
        private static VanillaStatusView View => Plugin.VanillaStatuses?.Value ?? VanillaStatusView.MinimapList;

        // Where the game's own status popups are re-drawn. The minimap list waits for the
        // minimap's rect, so until the first place lands the bars stay put rather than
        // jumping from one anchor to the other.
        private static Board VanillaHome(bool mapReady)
        {
            // Until the minimap has been placed, the game's statuses always use the second strip,
            // whatever the setting says.
            return !mapReady || View == VanillaStatusView.Strip ? vanillaBar : map;
        }

        /// <summary>
        /// Runs once per HUD update. It rebuilds the Live sets from the player's HUD statuses and
        /// the Guardian cooldown, updates each slot, runs Settle on every board, and only then
        /// shows, orders and positions the boards. The order matters: Settle must see complete Live
        /// sets, and positioning needs sizes from PlaceSlots.
        /// </summary>
        private static void Tick(Hud hud)
        {
            // Stays false through the whole rebuild and turns true only once the boards are being
            // drawn.
            Drawing = false;
            var player = Player.m_localPlayer;
            // Switching the feature off hides the boards but keeps their slots.
            if (!Plugin.StatusStrip.Value) { Hide(); return; }

            var eitr = hud.m_eitrBarRoot;
            bool eitrShown = eitr != null;
            // The eitr bar's root is used when the HUD has one, otherwise the stamina bar's.
            var anchor = eitrShown ? eitr : hud.m_staminaBar2Root; // what the bar tops on
            if (player == null || anchor == null || hud.m_rootObject == null) { Hide(); return; }

            // `strip` equals null both before the first build and after its object is destroyed,
            // through Unity's overloaded ==. The board is then rebuilt with an empty slot list,
            // and fonts are looked up before any text is made.
            if (strip == null)
            {
                UiKit.FindFonts();
                bar.Slots.Clear();
                strip = bar.Root = MakeRoot(hud, bar, new Vector2(0.5f, 0f));
            }

            // The same rebuild applies to the other two roots.
            if (map.Root == null) { map.Slots.Clear(); map.Root = MakeRoot(hud, map, Vector2.one); }
            if (vanillaBar.Root == null) { vanillaBar.Slots.Clear(); vanillaBar.Root = MakeRoot(hud, vanillaBar, new Vector2(0.5f, 0f)); }
            var want = View == VanillaStatusView.MinimapSquares ? Layout.MapSquares : Layout.MapList;
            // When the setting changes the map layout, the old slots are destroyed so they are
            // rebuilt in the new shape. The Strip setting maps to MapList here, but the map is not
            // used in that case.
            if (map.Kind != want) { Clear(map); map.Kind = want; }

            // The game's own view runs wherever its held statuses live – put back the
            // one nothing owns now, so switching the setting does not leave a copy.
            bool mapReady = PlaceMap(hud);
            var vHome = VanillaHome(mapReady);
            if (previousVanillaHome != null && previousVanillaHome != vHome) Clear(previousVanillaHome);
            previousVanillaHome = vHome;

            float now = Time.unscaledTime;
            // Every key must be re-marked this pass, or Settle starts its exit.
            bar.Live.Clear(); map.Live.Clear(); vanillaBar.Live.Clear();

            hudList.Clear();
            // The statuses the stock HUD shows.
            player.GetSEMan().GetHUDStatusEffects(hudList);
            foreach (var se in hudList)
            {
                var mine = se as TimedStatus.SE_TreeTimed;
                if (mine != null && mine.Key == null) continue; // a placement marker, not a state
                // Game statuses are keyed by name hash, so two game statuses with the same hash
                // share one slot.
                string key = mine != null ? mine.Key : GameKey(se.NameHash());
                // A status without a time limit, or a tree state marked persistent; a
                // persistent tree state shows only when it is situational or the setting
                // asks for persistent ones.
                bool persistent = se.m_ttl <= 0f || mine != null && mine.Persistent;
                // A persistent tree state that is not situational is skipped unless the setting
                // asks for persistent states. For example, a tree state with a ttl of 0 shows only
                // if it is Situational or the setting is on.
                if (mine != null & persistent && !mine.Situational
                    && !(Plugin.ShowPersistentStatuses?.Value ?? false)) continue;
                // Tree statuses go to the tree strip, except the XP-penalty key, which joins the
                // game's statuses at their current home.
                var board = !IsGame(se) && (mine != null ? mine.Key : null) != "PassiveTree_XpPenalty" ? bar : vHome;
                if (!board.Live.Add(key)) continue; // same key readied earlier this pass

                var slot = SlotFor(board, key);
                // Icon, harm and status are refreshed every frame, so a slot follows a status
                // whose icon or class changes.
                slot.Status = se;
                slot.Harmful = Harmful(se);
                slot.Fill.sprite = se.m_icon;
                if (slot.Dim != null) slot.Dim.sprite = se.m_icon;

                // NextTip starts at 0, so a new slot gets its tooltip and name on its first pass.
                if (slot.Tip != null && now >= slot.NextTip)
                {
                    // The tooltip is rebuilt at most four times a second, not every frame.
                    slot.NextTip = now + 0.25f;
                    if (slot.Tip.m_tooltipPrefab == null) slot.Tip.m_tooltipPrefab = TooltipPrefab();
                    slot.Tip.Set(se.m_name, Tooltip(se, player));
                    SetName(slot, se.m_name);
                }

                // A gauge registered for the tree key overrides the ttl-based share.
                var gauge = mine != null ? TimedStatus.GaugeOf(key) : null;
                bool timedByTtl = !persistent && se.m_ttl > 0f;
                // For example, a status with a 60 s ttl and 15 s left gives 0.25. A status with
                // neither a gauge nor a ttl shows full.
                float share = gauge != null ? Mathf.Clamp01(gauge()) : timedByTtl ? Mathf.Clamp01(se.GetRemaningTime() / se.m_ttl) : 1f;
                // Tree states show their Counter if set, otherwise nothing when timed or the
                // game's icon text when not. SE_Cozy shows the comfort level, and other statuses
                // show their icon text.
                SetText(slot, mine != null ? mine.Counter ?? (se.m_ttl > 0f ? "" : se.GetIconText()) : se is SE_Cozy ? player.GetComfortLevel().ToString() : se.GetIconText());
                var tint = slot.Harmful ? Bad : Good;
                float remaining = timedByTtl ? se.GetRemaningTime() : float.MaxValue;
                // Under 3 s left, the tint's alpha pulses between 55% and 100% of its value,
                // peaking about every 0.63 s. Untimed statuses use float.MaxValue, so they never
                // pulse.
                if (remaining < Warn) tint.a *= 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(now * 5f));
                // Flashing uses scaled game time, so it stops while the game is paused. The icon
                // alternates between white and Flash about every 0.31 s.
                Paint(slot, share, gauge != null || timedByTtl, tint, se.m_flashIcon && Mathf.Sin(Time.time * 10f) > 0f ? Flash : Color.white);
            }

            // Runs before Settle, so the Guardian key is already in its board's Live set.
            GuardianRecharge(player, now, vHome);

            // Each board is settled once its Live set is complete.
            Settle(bar, now); Settle(map, now); Settle(vanillaBar, now);

            Drawing = true;
            // The map board is shown only when it has slots, has been placed and the HUD is
            // visible.
            bool makeOn = map.Slots.Count > 0 && mapReady && hud.IsVisible();
            map.Root.gameObject.SetActive(makeOn);
            // The map board is ordered against the stock status list's top ancestor when that list
            // exists, otherwise against the bar anchor's.
            if (makeOn) { PlaceSlots(map); KeepBehind(hud, map.Root, hud.m_statusEffectListRoot != null ? (Transform)hud.m_statusEffectListRoot : anchor); }

            bool stripOn = bar.Slots.Count > 0, vanillaOn = vanillaBar.Slots.Count > 0;
            strip.gameObject.SetActive(stripOn);
            vanillaBar.Root.gameObject.SetActive(vanillaOn);
            // With both strips empty, the positioning below is skipped.
            if (!stripOn && !vanillaOn) return;
            if (stripOn) { PlaceSlots(bar); KeepBehind(hud, strip, anchor); }
            // The second strip is ordered against our strip when that is shown, so the two keep a
            // fixed order.
            if (vanillaOn) { PlaceSlots(vanillaBar); KeepBehind(hud, vanillaBar.Root, stripOn ? (Transform)strip : anchor); }

            // The boards go just above the middle of the anchor's top edge.
            anchor.GetWorldCorners(corners);
            // Corners 1 and 2 are the top-left and top-right, so this is the middle of the
            // anchor's top edge.
            Vector3 bottom = (corners[1] + corners[2]) * 0.5f;
            // With eitr shown, the stamina bar's top is used instead when it sits higher than
            // the eitr bar's, or more than three bar heights below it.
            if (eitrShown && hud.m_staminaBar2Root != null)
            {
                hud.m_staminaBar2Root.GetWorldCorners(other);
                Vector3 otherBottom = (other[1] + other[2]) * 0.5f;
                // Clamped to 1, so a collapsed bar still gives a usable threshold.
                float barHeight = Mathf.Max(1f, other[1].y - other[0].y);
                // For example, with the eitr top at y 100: a stamina top at 120 sits higher and
                // wins. A stamina top at 60 with a bar height of 10 is 40 below, which is more
                // than 30, so it wins too.
                if (otherBottom.y > bottom.y || bottom.y - otherBottom.y > barHeight * 3f) bottom = otherBottom;
            }
            // When another HUD layout has claimed the "buffs" piece, it places our strip.
            bool buffsClaimed = HudPieces.Claimed("buffs");
            if (!buffsClaimed)
            {
                // The world position puts the strip's bottom-centre pivot on the anchor's top
                // edge, and the local offset then lifts it 14 units.
                strip.position = bottom;
                strip.anchoredPosition += new Vector2(0, Above);
            }

            // The game's statuses sit above our strip, or where our strip is not.
            if (vanillaOn)
            {
                vanillaBar.Root.position = bottom;
                // Above our strip when it sits here. With one row, sizeDelta.y is 34, so the
                // game's strip rises 14 + 42 = 56 units. When another layout has claimed the
                // strip, it takes the strip's own place instead.
                float own = stripOn && !buffsClaimed ? bar.Root.sizeDelta.y + 8f : 0f;
                vanillaBar.Root.anchoredPosition += new Vector2(0, Above + own);
            }
        }

        /// <summary>
        /// Only deactivates the roots. Slots, caches and timings stay as they were.
        /// </summary>
        private static void Hide()
        {
            if (strip != null) strip.gameObject.SetActive(false);
            if (map.Root != null) map.Root.gameObject.SetActive(false);
            if (vanillaBar.Root != null) vanillaBar.Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// The same object as bar.Root, kept separately for StripIndex and Tick.
        /// </summary>
        private static RectTransform strip;

        // Colours one slot: the icon, and either the row's timer band and name ink or the
        // square's fill and frame.
        private static void Paint(Slot slot, float share, bool timed, Color tint, Color icon)
        {
            // Icon colour is white, or the flash colour while a status flashes.
            slot.Fill.color = icon;
            if (slot.Owner.Rows)
            {
                slot.Bar.fillAmount = share;
                slot.Bar.color = tint;
                // Untimed rows hide both the band and its track.
                slot.Bar.enabled = slot.BarTrack.enabled = timed;
                var ink = slot.Harmful ? BadInk : NameInk;
                if (slot.Name.color != ink) slot.Name.color = ink; // hex conversion, every frame otherwise
                return;
            }
            // A square drains its icon and tints its frame.
            slot.Fill.fillAmount = share;
            slot.Frame.color = tint;
        }

        // Move what no longer holds into its exit, destroy what has finished leaving, and
        // fade and scale the rest in or out.
        private static void Settle(Board b, float now)
        {
            // A live slot whose key was not marked this pass starts leaving now. Slots already
            // leaving are left alone.
            foreach (var s in b.Slots)
                if (s.Gone < 0f && !b.Live.Contains(s.Key))
                {
                    s.Gone = now; s.Status = null; // no hover can revive a tooltip that is leaving
                    // The timer empties at once, so a leaving entry never shows stale time.
                    if (b.Rows) s.Bar.fillAmount = 0f; else s.Fill.fillAmount = 0f;
                }

            // Walks backwards, so RemoveAt does not skip the next slot.
            for (int i = b.Slots.Count - 1; i >= 0; i--)
            {
                var s = b.Slots[i];
                if (s.Gone >= 0f && now - s.Gone > OutTime)
                {
                    UnityEngine.Object.Destroy(s.Root.gameObject);
                    b.Slots.RemoveAt(i);
                    continue;
                }
                // `into` rises from 0 to 1 over 0.18 s and is eased out quadratically. At 0.09 s,
                // `into` is 0.5 and `eased` is 0.75.
                float into = Mathf.Clamp01((now - s.Born) / InTime);
                // `out_` falls from 1 to 0 over 0.3 s after the exit began. It stays 1 for live
                // slots.
                float out_ = s.Gone >= 0f ? 1f - Mathf.Clamp01((now - s.Gone) / OutTime) : 1f;
                float eased = 1f - (1f - into) * (1f - into);
                s.Group.alpha = eased * out_;
                float from = b.Rows ? 0.9f : 0.55f;
                // Entering squares grow from 0.55 and rows from 0.9, while leaving slots shrink
                // from 1 to 0.85. For example, a square 0.09 s old has a scale of lerp(0.55, 1,
                // 0.75) = 0.8875.
                s.Root.localScale = Vector3.one * (s.Gone >= 0f ? Mathf.Lerp(0.85f, 1f, out_) : Mathf.Lerp(from, 1f, eased));
            }
        }

        // Places the minimap board at the minimap's corner, where that corner lands sanely on
        // the HUD's canvas; otherwise at the stock status list. False when neither is there.
        private static bool PlaceMap(Hud hud)
        {
            if (!hud.IsVisible()) return true; // nothing watching the map right now; leave it be
            var root = hud.m_rootObject.transform as RectTransform;
            if (root == null) return false;
            var canvas = root.GetComponentInParent<Canvas>();
            // Overlay canvases take a null camera in RectTransformUtility calls.
            var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;

            var m = Minimap.instance;
            var mapRoot = m != null && m.m_smallRoot != null ? m.m_smallRoot.transform as RectTransform : null;
            var mapCanvas = m != null ? m.GetComponentInParent<Canvas>() : null;
            if (mapRoot != null && mapCanvas != null)
            {
                var mcam = mapCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? mapCanvas.worldCamera : null;
                mapRoot.GetWorldCorners(corners);
                bool shown = m.m_mode != Minimap.MapMode.None;
                var mr = RectTransformUtility.WorldToScreenPoint(mcam, shown ? corners[3] : corners[2]);
                // While the minimap is shown, its bottom corners are used, so the board sits below
                // it. When hidden, the top corners are used.
                var ml = RectTransformUtility.WorldToScreenPoint(mcam, shown ? corners[0] : corners[1]);
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(root, mr, cam, out var right)
                    && RectTransformUtility.ScreenPointToLocalPointInRectangle(root, ml, cam, out var left)
                    && right.x - left.x > 40f)
                {
                    // The board's top-right pivot sits on the map's right corner, 8 units lower.
                    map.Root.localPosition = new Vector3(right.x, right.y - MapGap, 0f);
                    map.Width = right.x - left.x;
                    return true;
                }
            }

            var listRoot = hud.m_statusEffectListRoot;
            if (listRoot == null) return false;
            // The fallback uses the stock list's world position. A width of 260 clamps to 230 for
            // rows, and in squares it fits 6 per row.
            map.Root.position = listRoot.position;
            map.Width = 260f;
            return true;
        }

        // One entry's slot, asked by key: still on its board, or built fresh if its previous one
        // has finished leaving (a status that comes back before then starts over, rather than
        // resurrecting a half-faded copy).
        private static Slot SlotFor(Board b, string key)
        {
            var slot = LiveSlot(b, key);
            if (slot == null)
            {
                // The root may have been hidden, so it is activated before a new slot appears on
                // it.
                b.Root.gameObject.SetActive(true);
                slot = Make(b, key);
                b.Slots.Add(slot);
            }
            return slot;
        }

        // The markup reaches the text mesh as one SetText, so it is only reached for when
        // the number actually changed.
        private static void SetText(Slot slot, string text)
        {
            // Null is treated as empty, so a missing value clears both labels.
            text = text ?? "";
            if (text == slot.Text) return;
            // The shadow always carries the same text as the value.
            slot.Stacks.text = slot.Shade.text = slot.Text = text;
        }

        // The row's name is the status's own, localized, and set only when it changes.
        private static void SetName(Slot slot, string token)
        {
            // Square slots have no name text, so only rows are affected.
            if (slot.Name == null) return;
            token = token ?? "";
            // Localized only when Localization exists. Otherwise the raw token is shown.
            string text = Localization.instance != null ? Localization.instance.Localize(token) : token;
            if (text == slot.Title) return;
            slot.Name.text = slot.NameShade.text = slot.Title = text;
        }

        // The status's own tooltip, with the comfort level added for SE_Rested and SE_Cozy.
        private static string Tooltip(StatusEffect se, Player p)
        {
            string tip = se.GetTooltipString() ?? "";
            // The newline is added only after a non-empty tooltip. For example, an empty tip
            // becomes just the comfort line.
            if (se is SE_Rested || se is SE_Cozy) tip += (tip.Length > 0 ? "\n" : "") + "$se_rested_comfort: " + p.GetComfortLevel();
            return tip;
        }

        // The Guardian power's cooldown, shown as a recharging slot while the power itself
        // is not active.
        private static void GuardianRecharge(Player p, float now, Board b)
        {
            p.GetGuardianPowerHUD(out var restat, out float guardianCd);
            // Nothing is shown without a power or icon, without a running cooldown, or while the
            // power's own status is active.
            if (restat == null || restat.m_icon == null || guardianCd <= 0f || p.GetSEMan().HaveStatusEffect(restat.NameHash())) return;

            // Marked live directly, because this slot comes from no status in the HUD list.
            b.Live.Add(GuardianKey);
            var slot = SlotFor(b, GuardianKey);
            slot.Status = restat;
            slot.Harmful = false;
            slot.Fill.sprite = restat.m_icon;
            if (slot.Dim != null) slot.Dim.sprite = restat.m_icon;
            // For example, a cooldown of 1200 s with 300 s left fills 0.75 of the icon. A cooldown
            // of 0 shows empty.
            Paint(slot, restat.m_cooldown > 0f ? Mathf.Clamp01(1f - guardianCd / restat.m_cooldown) : 0f, true, Recharge, Color.white);
            SetText(slot, StatusEffect.GetTimeString(guardianCd));
            if (slot.Tip != null && now >= slot.NextTip)
            {
                // Both the tooltip and the row name refresh at most four times a second.
                slot.NextTip = now + 0.25f; // same throttle as the statuses above
                if (slot.Tip.m_tooltipPrefab == null) slot.Tip.m_tooltipPrefab = TooltipPrefab();
                slot.Tip.Set(restat.m_name, L.Id("gem.prop.cooldown", "Cooldown") + " " + StatusEffect.GetTimeString(guardianCd) + "\n" + restat.GetTooltipString());
                SetName(slot, restat.m_name);
            }
        }

        // Strip squares fill rows of twelve, each row centred on the board and stacked
        // upward; map squares run leftward and down from the board's top-right corner; rows
        // stack downward at the list's width.
        private static void PlaceSlots(Board b)
        {
            int count = b.Slots.Count;
            if (b.Kind == Layout.StripSquares)
            {
                // A ceiling division: 14 slots give 2 rows.
                int rows = (count + PerRow - 1) / PerRow;
                for (int i = 0; i < count; i++)
                {
                    int row = i / PerRow, col = i % PerRow;
                    int inRow = Mathf.Min(PerRow, count - row * PerRow);
                    // Each row is centred on x 0 and stacked upward. With 14 slots, row 0 runs
                    // from -231 to 231 at y 17, and row 1 holds two squares at x -21 and 21, y 59.
                    float x = (col - (inRow - 1) * 0.5f) * (Size + Gap);
                    float y = row * (Size + Gap) + Size / 2f;
                    b.Slots[i].Root.anchoredPosition = new Vector2(x, y);
                }
                // The board is sized to its widest row and all its rows: 14 slots give 12 × 42 - 8
                // = 496 by 2 × 42 - 8 = 76.
                b.Root.sizeDelta = new Vector2(Mathf.Min(count, PerRow) * (Size + Gap) - Gap, rows * (Size + Gap) - Gap);
                return;
            }

            if (b.Kind == Layout.MapSquares)
            {
                // The count is how many squares fit the measured width, at least one. A width of
                // 200 gives floor(208 / 42) = 4.
                int perRow = Mathf.Max(1, Mathf.FloorToInt((b.Width + Gap) / (Size + Gap)));
                int rows = (count + perRow - 1) / perRow;
                for (int i = 0; i < count; i++)
                {
                    int row = i / perRow, col = i % perRow;
                    // Squares are placed leftward and downward from the top-right, inset 3px so
                    // the frame's overhang stays inside the board.
                    float x = -(col * (Size + Gap) + Size / 2f + 3f);
                    float y = -(row * (Size + Gap) + Size / 2f + 3f);
                    b.Slots[i].Root.anchoredPosition = new Vector2(x, y);
                }
                // The extra 6 units cover the frame overhang on both sides.
                b.Root.sizeDelta = new Vector2(Mathf.Min(count, perRow) * (Size + Gap) - Gap + 6f, rows * (Size + Gap) - Gap + 6f);
                return;
            }

            // Rows use the map width clamped to 170–230.
            float rowWidth = Mathf.Clamp(b.Width, ListMin, ListMax);
            for (int i = 0; i < count; i++)
            {
                var rt = b.Slots[i].Root;
                // A row is resized only when it is off by more than half a unit.
                if (Mathf.Abs(rt.sizeDelta.x - rowWidth) > 0.5f) rt.sizeDelta = new Vector2(rowWidth, RowH);
                // Rows stack downward, one every 25 units.
                rt.anchoredPosition = new Vector2(0f, -i * (RowH + RowGap));
            }
            // The height is count × 25 - 3, clamped to 0 when the board is empty.
            b.Root.sizeDelta = new Vector2(rowWidth, Mathf.Max(0f, count * (RowH + RowGap) - RowGap));
        }

        /// <summary>What the boards are showing, for the settings page's live preview: the
        /// live slots of each board, in board order.</summary>
        internal static IEnumerable<(string key, Sprite icon, string text, bool harmful, Vector2 pos)> Squares()
        {
            // Only the tree strip. The game's strip has its own accessor below.
            return SquareEntries(bar);
        }

        internal static IEnumerable<(string key, Sprite icon, string text, bool harmful, Vector2 pos)> VanillaSquares()
        {
            return SquareEntries(vanillaBar);
        }

        /// <summary>
        /// Leaving slots are skipped, so a preview shows only what is live.
        /// </summary>
        private static IEnumerable<(string, Sprite, string, bool, Vector2)> SquareEntries(Board board)
        {
            foreach (var s in board.Slots)
                if (s.Gone < 0f) yield return (s.Key, s.Fill.sprite, s.Text, s.Harmful, s.Root.anchoredPosition);
        }

        /// <summary>
        /// The minimap board's live entries, with their name (empty until set) and whether they are
        /// drawn as rows.
        /// </summary>
        internal static IEnumerable<(string key, Sprite icon, string text, string name, bool line)> MapEntries()
        {
            foreach (var s in map.Slots)
                if (s.Gone < 0f) yield return (s.Key, s.Fill.sprite, s.Text, s.Title ?? "", map.Rows);
        }

        /// <summary>
        /// The same key rule Tick uses. A tree state with a null key gives null.
        /// </summary>
        internal static string KeyOf(StatusEffect se) => se is TimedStatus.SE_TreeTimed mine ? mine.Key : GameKey(se.NameHash());

        // Redraws the boards after the stock HUD has updated.
        [HarmonyPatch(typeof(Hud), "Update")]
        private static class Hud_Update
        {
            /// <summary>
            /// Any exception from Tick is caught and handed to LogOnce.Say, so it does not
            /// propagate out of Hud.Update.
            /// </summary>
            private static void Postfix(Hud __instance)
            {
                try { Tick(__instance); }
                catch (Exception e) { LogOnce.Say("[BuffStrip]", e.ToString(), true); }
            }
        }

    }
}
