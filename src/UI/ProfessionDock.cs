using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // A centered dock along the bottom of the HUD.  Each skill sits on its
    // own badge, faced with the profession's own art.  The compact dock
    // shows four at a time, paging with the wheel or the arrows; the tab
    // opens it into a grid of seven per line.
    //
    // A marker on the tab calls out when a skill has points to spare, and
    // each badge carries the count of its own.
    public static class ProfessionDock
    {
        private static RectTransform dock;
        private static RectTransform layer;   // the faces, rendered when visible
        private static Image compactPanel;
        private static Image expandedPanel;
        private static Image tab;
        private static Image chevUp;
        private static Image chevDown;
        private static Image arrowL;
        private static Image arrowR;
        private static RectTransform tabRt;
        private static RectTransform callRt;
        private static Image callGlow;
        private static Image callStone;
        private static TextMeshProUGUI callMark;
        private static TextMeshProUGUI range;
        private sealed class Badge
        {
            public Professions.Trade Trade;
            public int Index;
            public RectTransform Root;
            public RectTransform Body;
            public CanvasGroup Group;
            public Image Halo;
            public Image Mark;
            public Image Hit;
            public TextMeshProUGUI Free;   // free points, over the badge
            public TextMeshProUGUI Name;
            public int Waiting;
            public Image Icon;             // the badged face, when there is one
            public Image Fill;
            public float Hover;
            public Canvas Canvas;
        }
        private static readonly List<Badge> badges = new List<Badge>();

        // Transforms kept stacked above the dock by ToFront.
        public static readonly List<Transform> Above = new List<Transform>();

        // Every skill the dock can carry, in the order the player reads
        // them.  Anything Professions does not know, or that has no art,
        // is skipped.
        private static readonly string[] Order =
        {
            "miner", "woodcutter", "hunter", "farmer", "pathfinder", "cook",
            "brewer", "forager", "sailor", "fisher", "builder", "smith",
            "beekeeper", "herder",
        };

        private sealed class Click : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
        {
            public Action Do, Enter, Exit;

            public void OnPointerClick(PointerEventData e)
            {
                if (e.button == PointerEventData.InputButton.Left) Do?.Invoke();
            }

            public void OnPointerEnter(PointerEventData e) { Enter?.Invoke(); }
            public void OnPointerExit(PointerEventData e) { Exit?.Invoke(); }
        }

        // Scrolling over the dock pages the badges.
        private sealed class Wheel : MonoBehaviour, IScrollHandler
        {
            public void OnScroll(PointerEventData e) { Wheeled(e.scrollDelta.y); }
        }

        private sealed class Pulse : MonoBehaviour
        {
            void Update()
            {
                // Exceptions are swallowed so that one failing frame does not break the
                // MonoBehaviour's update loop. The dock simply skips that frame.
                try { Animate(); }
                catch { }
            }
        }

        // The dimmed face of a skill that has no points yet.
        static readonly Color Locked = new Color(0.3f, 0.3f, 0.32f);

        const float BadgeSize = 100f;
        const float Art = 94f;            // the face inside the badge
        const float Glow = 124f;          // the halo around it

        static readonly Vector2 CompactSize = new Vector2(620, 208);
        static readonly Vector2 ExpandedSize = new Vector2(940, 354);

        const float Scale = 0.85f;

        const float Lift = 10f;
        const float Step = 132f;
        const float FirstX = -200f;
        const float RowY = 114f;
        const int Visible = 4;
        const int PerRow = 7;

        const float ExpandTime = 0.8f;
        const float Cascade = 0.02f;      // per badge
        const float BadgeTime = 0.3f;
        const float BadgesStart = 0.3f;   // after the panel is formed
        const float PanelShare = 0.5f;    // the panel's half of that

        public static void Build(Transform root)
        {
            // The list is cleared first so that a repeat Build does not leave stale badges behind.
            badges.Clear();
            var go = UiKit.Go("ProfessionDock", root);
            dock = UiKit.Rect(go, new Vector2(0.5f, 0), new Vector2(0, Lift),
                CompactSize, new Vector2(0.5f, 0));
            dock.localScale = Vector3.one * Scale;
            go.AddComponent<Pulse>();

            // Wheel scrolling comes from the one hit layer under everything,
            // so an empty corner still pages.
            go.AddComponent<Wheel>();
            var hit = UiKit.Image(go.transform, "Hit", UiKit.White,
                new Color(0, 0, 0, 0), Image.Type.Simple);
            UiKit.Stretch(hit.gameObject);
            hit.raycastTarget = true;

            // Two panels, crossfaded as the dock grows.
            compactPanel = Panel(go.transform, "PanelCompact", "dock-compact",
                new Vector2(620, 174));
            expandedPanel = Panel(go.transform, "PanelExpanded", "dock-expanded",
                new Vector2(940, 320));

            // The faces live on their own layer above the panels.
            var toplayer = UiKit.Go("ProfessionDockBadges", root);
            layer = UiKit.Rect(toplayer, new Vector2(0.5f, 0), new Vector2(0, Lift),
                CompactSize, new Vector2(0.5f, 0));
            layer.localScale = Vector3.one * Scale;

            // One wheel for the layer too, so scrolling over the badges pages.
            toplayer.AddComponent<Wheel>();

            // Badge Index comes from the position in this filtered list, not in Order, so skipped
            // skills leave no gaps in the row or grid.
            var trades = Order.Select(Professions.FindTrade)
                .Where(t => t != null && t.Art != null).ToList();
            for (var i = 0; i < trades.Count; i++)
                badges.Add(Make(layer.transform, trades[i], i));

            // Arrows at the closed dock's ends.
            arrowL = Arrow(toplayer.transform, "Prev", "arrow-left", -286, () => Nudge(-1));
            arrowR = Arrow(toplayer.transform, "Next", "arrow-right", 286, () => Nudge(1));

            // Which badges of the whole set are showing.
            range = UiKit.Text(toplayer.transform, "Range", "", 14, new Color32(214, 190, 138, 255),
                TextAlignmentOptions.Center);
            UiKit.Rect(range.gameObject, new Vector2(0.5f, 0), new Vector2(0, Lift), new Vector2(120, 20));
            range.raycastTarget = false;

            // The tab: chevrons up when closed, down when open.
            var tabgo = UiKit.Go("Tab", toplayer.transform);
            tabRt = UiKit.Rect(tabgo, new Vector2(0.5f, 0),
                new Vector2(0, CompactSize.y - 20), new Vector2(120, 44));
            tab = UiKit.Image(tabgo.transform, "Plate", UiKit.Carousel("dock-tab"),
                Color.white);
            UiKit.Rect(tab.gameObject, new Vector2(0.5f, 1), Vector2.zero,
                new Vector2(120, 40), new Vector2(0.5f, 1));
            tab.raycastTarget = false;

            chevUp = Chevron(tabgo.transform, "chevrons-up");
            chevDown = Chevron(tabgo.transform, "chevrons-down");

            // The alarm on the tab, hidden whenever nothing has points to
            // spare.
            var callgo = UiKit.Go("Call", tabgo.transform);
            callRt = UiKit.Rect(callgo, new Vector2(1, 1), new Vector2(-6, -4),
                new Vector2(30, 30));
            callGlow = UiKit.Image(callgo.transform, "Glow", UiKit.Carousel("badge-selected-glow"),
                new Color(1, 1, 1, 0));
            UiKit.Rect(callGlow.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(64, 64));
            callGlow.raycastTarget = false;
            callStone = UiKit.Image(callgo.transform, "Diamond", UiKit.Carousel("notification-diamond"),
                Color.white);
            UiKit.Stretch(callStone.gameObject);
            callStone.raycastTarget = false;
            callMark = UiKit.Text(callgo.transform, "Mark", "!", 20, new Color32(255, 246, 214, 255),
                TextAlignmentOptions.Center, true);
            UiKit.Stretch(callMark.gameObject);
            callMark.fontStyle = FontStyles.Bold;
            callMark.raycastTarget = false;
            callgo.SetActive(false);

            // The tab toggles the dock, and warms on hover.
            var th = UiKit.Image(tabgo.transform, "Hit", UiKit.White, new Color(0, 0, 0, 0), Image.Type.Simple);
            UiKit.Stretch(th.gameObject);
            th.raycastTarget = true;
            var thClick = th.gameObject.AddComponent<Click>();
            thClick.Do = Toggle;
            thClick.Enter = () => { tab.color = new Color(1.12f, 1.08f, 1f); };
            thClick.Exit = () => { tab.color = Color.white; };

            // Ordering and one snapped layout run before Refresh, so the first frame already shows
            // the settled positions.
            ToFront();
            Layout(true);
            Refresh();
        }

        static Image Panel(Transform parent, string name, string sprite, Vector2 size)
        {
            var im = UiKit.Image(parent, name, UiKit.Carousel(sprite), Color.white);
            UiKit.Rect(im.gameObject, new Vector2(0.5f, 0), Vector2.zero, size, new Vector2(0.5f, 0));
            im.raycastTarget = false;
            im.preserveAspect = false;
            return im;
        }

        static Image Chevron(Transform parent, string sprite)
        {
            var im = UiKit.Image(parent, sprite, UiKit.Carousel(sprite), Color.white);
            UiKit.Rect(im.gameObject, new Vector2(0.5f, 1), new Vector2(0, -8), new Vector2(24, 21), new Vector2(0.5f, 1));
            im.raycastTarget = false;
            return im;
        }

        // A pressable arrow beside the closed dock.
        static Image Arrow(Transform parent, string name, string sprite, float x, Action act)
        {
            var go = UiKit.Go(name, parent);
            UiKit.Rect(go, new Vector2(0.5f, 0), new Vector2(x, 96), new Vector2(44, 64));
            var hit = UiKit.Image(go.transform, "Hit", UiKit.White, new Color(0, 0, 0, 0), Image.Type.Simple);
            UiKit.Stretch(hit.gameObject);

            var ic = UiKit.Image(go.transform, "Icon", UiKit.Carousel(sprite), Color.white);
            UiKit.Rect(ic.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(14, 20));
            ic.raycastTarget = false;
            hit.gameObject.AddComponent<Click>().Do = act;
            return hit;
        }

        // One skill badge.
        static Badge Make(Transform parent, Professions.Trade trade, int index)
        {
            var b = new Badge { Trade = trade, Index = index };
            var go = UiKit.Go("Badge_" + trade.Id, parent);
            b.Root = UiKit.Rect(go, new Vector2(0.5f, 0), Vector2.zero, new Vector2(BadgeSize, BadgeSize));
            b.Group = go.AddComponent<CanvasGroup>();

            // The body scales about its centre.
            var body = UiKit.Go("Body", go.transform);
            b.Body = UiKit.Stretch(body);

            // The halo behind everything the badge carries.
            b.Halo = UiKit.Image(body.transform, "Halo", UiKit.Carousel("badge-selected-glow"),
                new Color(1, 1, 1, 0));
            UiKit.Rect(b.Halo.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.one * Glow);
            b.Halo.raycastTarget = false;

            var plate = UiKit.ProfBadge(trade.Art);
            b.Icon = UiKit.Image(body.transform, "Art", plate, Color.white);
            UiKit.Rect(b.Icon.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero,
                Vector2.one * Art);
            b.Icon.preserveAspect = true;
            b.Icon.raycastTarget = false;

            // The filled face over it, grown by how far the skill's next
            // point has come.
            b.Fill = UiKit.Image(body.transform, "ArtFill", plate, Color.white, Image.Type.Filled);
            UiKit.Rect(b.Fill.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero,
                Vector2.one * Art);
            b.Fill.preserveAspect = true;
            b.Fill.raycastTarget = false;
            b.Fill.fillMethod = Image.FillMethod.Vertical;
            // From the bottom up, like every other growing bar.
            b.Fill.fillOrigin = (int)Image.OriginVertical.Bottom;
            b.Fill.fillAmount = 0;
            b.Fill.gameObject.SetActive(false);

            // The rim over the art.
            var ring = UiKit.Image(body.transform, "Rim", UiKit.Carousel("badge-rim"),
                Color.white);
            UiKit.Stretch(ring.gameObject);
            ring.raycastTarget = false;

            // A diamond with the free points inside it.
            var mark = UiKit.Go("Mark", body.transform);
            UiKit.Rect(mark, new Vector2(0, 1), new Vector2(Art, -8),
                new Vector2(36, 36));
            b.Mark = UiKit.Image(mark.transform, "Diamond", UiKit.Carousel("notification-diamond"),
                Color.white);
            UiKit.Stretch(b.Mark.gameObject);
            b.Mark.raycastTarget = false;
            b.Free = UiKit.Text(mark.transform, "Free", "", 20, new Color32(255, 246, 214, 255),
                TextAlignmentOptions.Center, true);
            UiKit.Stretch(b.Free.gameObject);
            b.Free.fontStyle = FontStyles.Bold;
            b.Free.raycastTarget = false;

            b.Name = UiKit.Text(go.transform, "Name", trade.Shown, 16,
                new Color32(214, 190, 138, 255), TextAlignmentOptions.Top);
            UiKit.Rect(b.Name.gameObject, new Vector2(0.5f, 0), new Vector2(0, -4),
                new Vector2(128, 40), new Vector2(0.5f, 1));
            b.Name.raycastTarget = false;
            b.Name.enableAutoSizing = true;
            b.Name.fontSizeMin = 14;
            b.Name.fontSizeMax = 16;
            b.Name.textWrappingMode = TextWrappingModes.Normal;
            b.Name.overflowMode = TextOverflowModes.Ellipsis;
            b.Name.maxVisibleLines = 2;

            // Click pins the skill's window, hover peeks at it.
            b.Hit = UiKit.Image(go.transform, "Hit", UiKit.Circle,
                new Color(1, 1, 1, 0));
            UiKit.Stretch(b.Hit.gameObject);
            b.Hit.raycastTarget = true;
            var click = b.Hit.gameObject.AddComponent<Click>();
            click.Do = () => ProfessionWindow.Pop(b.Trade, b.Root, true);
            // A hover only peeks when no window is pinned open, so it never takes over a pinned
            // window.
            click.Enter = () => { b.Hover = 1; if (!ProfessionWindow.Pinned || !ProfessionWindow.IsOpen) ProfessionWindow.Pop(b.Trade, b.Root, false); };
            click.Exit = () => { b.Hover = 0; ProfessionWindow.Unpeek(b.Trade); };
            return b;
        }

        // Stands the skill's own face on the given parent at the given size.
        public static void Face(Transform parent, Professions.Trade trade, float size)
        {
            Image _;
            Face(parent, trade, size, out _, out _);
        }

        // As above, and hands the filled twin back so the caller can grow
        // it with its skill.
        public static void Face(Transform parent, Professions.Trade trade, float size, out Image icon, out Image fill)
        {
            // Both outs are null unless the badge art exists. Callers must check for null before
            // growing the fill.
            icon = fill = null;

            var plate = UiKit.ProfBadge(trade.Art);
            if (plate != null)
            {
                var im = UiKit.Image(parent, "Badge", plate, Color.white);
                UiKit.Rect(im.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.one * (size * 0.84f));
                im.preserveAspect = true;
                im.raycastTarget = false;

                var fillby = UiKit.Image(parent, "BadgeFill", plate, Color.white, Image.Type.Filled);
                UiKit.Rect(fillby.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.one * (size * 0.84f));
                fillby.preserveAspect = true;
                fillby.raycastTarget = false;
                fillby.fillMethod = Image.FillMethod.Vertical;
                fillby.fillOrigin = (int)Image.OriginVertical.Bottom;
                fillby.fillAmount = 0;
                fillby.gameObject.SetActive(false);

                icon = im;
                fill = fillby;

                // The ring, last, so it frames the icon and its fill alike.
                var front = UiKit.Image(parent, "Frame", UiKit.Ladder("badge-ring"),
                    Color.white);
                UiKit.Stretch(front.gameObject);
                front.raycastTarget = false;
                return;
            }

            // With no badge plate, the face is a circle-masked portrait, or a dark disc with an
            // initial if even the portrait is missing.
            var mask = UiKit.Image(parent, "Mask", UiKit.Circle, Color.white);
            UiKit.Rect(mask.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.one * (size * 0.8f));
            mask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            mask.raycastTarget = false;

            var art = UiKit.Profession(trade.Art);
            var letter = UiKit.Image(mask.transform, "Face", art ?? UiKit.Disc,
                art != null ? Color.white : new Color(0.09f, 0.10f, 0.11f));
            UiKit.Stretch(letter.gameObject);
            letter.raycastTarget = false;
            if (art == null) Placeholder(mask.transform, trade, size * 0.3f);

            var rim = UiKit.Image(parent, "Frame", UiKit.Ladder("badge-frame"),
                Color.white);
            UiKit.Stretch(rim.gameObject);
            rim.raycastTarget = false;
        }

        // A brass initial where there is no art to show.
        public static void Placeholder(Transform parent, Professions.Trade trade, float size)
        {
            var shown = trade.Shown;
            // An empty name shows "?" so the placeholder is never blank.
            var h = UiKit.Text(parent, "Letter", shown.Length > 0 ? shown.Substring(0, 1) : "?",
                size, new Color32(201, 176, 120, 255), TextAlignmentOptions.Center, true);
            UiKit.Stretch(h.gameObject);
            h.raycastTarget = false;
            h.fontStyle = FontStyles.Bold;
        }

        // Offered the player's click first while the dock shows, so the
        // badges, tab and arrows take it before anything behind them.
        public static void ClickAt(Vector2 screen)
        {
            bool Over(RectTransform r)
            {
                return r != null && r.gameObject.activeInHierarchy
                    && RectTransformUtility.RectangleContainsScreenPoint(r, screen, null);
            }

            // Nothing is taken while the dock is hidden, so the click falls through to whatever is
            // behind it.
            if (dock == null || !dock.gameObject.activeInHierarchy) return;

            foreach (var b in badges)
            {
                // A badge is hit-tested on its whole Root rectangle, not on its circular Hit
                // image, and the first match in list order wins.
                if (b.Group.blocksRaycasts && Over(b.Root))
                { ProfessionWindow.Pop(b.Trade, b.Root, true); return; }
            }

            if (Over(tabRt))
            {
                Toggle();
                return;
            }
            if (arrowL.raycastTarget && Over(arrowL.rectTransform)) { Nudge(-1); return; }
            if (arrowR.raycastTarget && Over(arrowR.rectTransform)) { Nudge(1); }
        }

        // The badge in front sorts above the rest on its own canvas; the
        // others go back down.
        static void Raise(Badge b, bool on)
        {
            if (b.Canvas == null)
            {
                // The nested Canvas needs its own GraphicRaycaster, or the badge would stop taking
                // pointer events once it sorts on its own.
                b.Canvas = b.Root.gameObject.AddComponent<Canvas>();
                b.Root.gameObject.AddComponent<GraphicRaycaster>();
            }
            // overrideSorting is only written when it changes, because Raise runs for every badge
            // on every frame.
            if (b.Canvas.overrideSorting == on) return;
            b.Canvas.overrideSorting = on;
            // The sort order is one above the root canvas. If no parent canvas is found it falls
            // back to 1001.
            if (on) b.Canvas.sortingOrder = dock.GetComponentInParent<Canvas>()?.rootCanvas?.sortingOrder + 1 ?? 1001;
        }

        // Brings the dock, its layer, the skill window and everything
        // registered in Above to the front, in that order.
        public static void ToFront()
        {
            if (dock == null) return;
            dock.SetAsLastSibling();
            if (layer != null) layer.SetAsLastSibling();
            var skill = ProfessionWindow.Shell;
            if (skill != null) skill.SetAsLastSibling();
            // Entries whose objects were destroyed show as null to Unity and are pruned here.
            // Inactive entries stay in the list but are not raised.
            Above.RemoveAll(t => t == null);
            foreach (var t in Above)
                if (t.gameObject.activeSelf) t.SetAsLastSibling();
        }

        // Shows or hides the dock and updates each badge's tint and free
        // points.
        public static void Refresh()
        {
            // If the config entry is not bound yet, the dock shows by default.
            bool visible = Plugin.ShowProfessions == null || Plugin.ShowProfessions.Value;
            var prog = Progress.Current;
            if (dock != null && dock.gameObject.activeSelf != visible)
                dock.gameObject.SetActive(visible);
            if (layer != null && layer.gameObject.activeSelf != visible)
                layer.gameObject.SetActive(visible);
            var pl = Player.m_localPlayer;
            foreach (var b in badges)
            {
                Tint(b, prog, pl);
                // A negative free count from Professions is treated as zero, and with no progress
                // loaded every badge reads zero.
                b.Waiting = prog == null ? 0 : Math.Max(0, Professions.Free(prog, b.Trade.Id));
                b.Mark.transform.parent.gameObject.SetActive(b.Waiting > 0);
                // Counts above nine show as "9+" so the text fits in the 36-unit diamond.
                b.Free.text = b.Waiting > 9 ? "9+" : b.Waiting.ToString();
            }
        }

        // Full colour once a skill has points; otherwise dimmed, with the
        // fill showing how far its next point has come.
        static void Tint(Badge b, Progress p, Player pl)
        {
            if (b.Icon == null) return;
            // With no progress, every skill is treated as having no points and is dimmed.
            bool has = p != null && Professions.Points(p, b.Trade.Id) > 0;
            b.Icon.color = has ? Color.white : Locked;

            float share = 0;
            if (!has && pl != null)
            {
                // Only the first rule listed for a skill feeds the fill. A skill with no rule, or
                // with no local player, shows no fill.
                var rule = Deeds.Of(b.Trade.Id).FirstOrDefault();
                if (rule != null) share = Mathf.Clamp01(Deeds.TierShare(pl, rule));
            }
            // The fill is hidden once points exist or when progress is zero, so it only ever shows
            // over a dimmed face.
            b.Fill.gameObject.SetActive(!has && share > 0);
            b.Fill.fillAmount = share;
        }

        // Scroll paging of the compact row.
        static float scroll;
        static float scrollTarget;
        static float scrollVel;
        static float lastWheel;
        static float settled;
        static float nextProgress;

        /// <summary>
        /// This is the highest index that can lead the compact row. With four badges or fewer it is
        /// 0, and paging does nothing.
        /// </summary>
        static int MaxFirst => Mathf.Max(0, badges.Count - Visible);

        public static void Wheeled(float raw)
        {
            if (expanded || Mathf.Approximately(raw, 0)) return;
            // Whole notches whichever unit the platform reports.
            float notches = Mathf.Abs(raw) >= 40 ? raw / 120 : Mathf.Abs(raw) >= 0.4f ? raw : raw * 4;
            // The target may rest between whole badges while the wheel is moving. It is clamped to
            // 0..MaxFirst, so with 14 badges it never passes 10.
            scrollTarget = Mathf.Clamp(scrollTarget - notches, 0, MaxFirst);
            lastWheel = Time.unscaledTime;
        }

        // An arrow shifts one badge.
        static void Nudge(int dir)
        {
            if (expanded) return;
            // Rounding first means a press made mid-settle lands on a whole badge. For example, a
            // target of 2.6 with dir +1 gives 4, clamped to MaxFirst.
            scrollTarget = Mathf.Clamp(Mathf.Round(scrollTarget) + dir, 0, MaxFirst);
            settled = scrollTarget;   // a click declines any settle in flight
            // A lastWheel of zero puts the settle check in Layout past its 0.16s wait at once.
            // Settled already matches the target, so nothing snaps.
            lastWheel = 0;
        }

        // Opening or closing the dock closes the skill window; on close, a
        // selected skill outside the visible row is scrolled into view.
        static void Toggle()
        {
            if (ProfessionWindow.IsOpen) ProfessionWindow.Close();
            expanded = !expanded;
            if (!expanded)
            {
                var sel = ProfessionWindow.Showing;
                var b = sel == null ? null : badges.FirstOrDefault(x => x.Trade == sel);
                if (b != null && (b.Index < scrollTarget
                    || b.Index > scrollTarget + Visible - 1))
                    settled = scrollTarget = Mathf.Clamp(Mathf.Round(b.Index - 1.5f), 0, MaxFirst);
            }

            Sfx.Pick();
        }

        static bool expanded;
        static float open;          // 0 compact … 1 expanded

        // smoothstep, so the opening eases in and settles smoothly.
        static float Ease(float x) { x = Mathf.Clamp01(x); return x * x * (3 - 2 * x); }
        static float EaseOut(float x) { x = Mathf.Clamp01(x); return 1 - (1 - x) * (1 - x) * (1 - x); }

        // The two panels crossfaded into one morphing rect, the badges
        // gliding between the row and the grid, the tab flipping its
        // chevrons, and the arrows fading — all off one open fraction.
        static void Layout(bool snap)
        {
            if (dock == null) return;
            // The frame step is capped at 0.05s, so a hitch cannot jump the open fraction or the
            // scroll across most of their travel in one frame.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            if (snap)
            {
                open = expanded ? 1 : 0;
                scroll = scrollTarget;
                settled = scrollTarget;
            }
            else
            {
                open = Mathf.MoveTowards(open, expanded ? 1 : 0, dt / ExpandTime);
                // Once the wheel rests, the scroll settles on a whole badge.
                if (Time.unscaledTime - lastWheel > 0.16f
                    && !Mathf.Approximately(scrollTarget, settled))
                {
                    float rem = scrollTarget - settled;
                    scrollTarget = Mathf.Clamp(Mathf.Abs(rem) < 0.04f ? settled
                        : rem > 0 ? Mathf.Ceil(scrollTarget - 0.001f) : Mathf.Floor(scrollTarget + 0.001f),
                        0, MaxFirst);
                    settled = scrollTarget;
                }
                scroll = Mathf.SmoothDamp(scroll, scrollTarget, ref scrollVel, 0.14f, Mathf.Infinity, dt);
                // This snaps the last fraction and clears the velocity, so scroll matches
                // scrollTarget exactly. It stops a small drift from reaching RoundToInt in the
                // range text.
                if (Mathf.Abs(scroll - scrollTarget) < 0.001f) { scroll = scrollTarget; scrollVel = 0; }
            }
            // The panel takes only the first half of the open fraction and is fully grown at open
            // 0.5. The badges wait for BadgesStart (0.3s, which is the panel's 0.4s less a little)
            // before they move.
            float t = Ease(open / PanelShare);
            dock.sizeDelta = Vector2.Lerp(CompactSize, ExpandedSize, t);
            // The badge layer is a separate root object, so it must copy the dock's size and
            // position every frame or the two will drift apart.
            if (layer != null) { layer.sizeDelta = dock.sizeDelta; layer.anchoredPosition = dock.anchoredPosition; }

            // Each plate scales with the morphing rect, so the crossfade is
            // art growing into art rather than stretched wood.
            float sx = ExpandedSize.x / CompactSize.x;
            compactPanel.rectTransform.localScale = Vector3.one * Mathf.Lerp(1, sx, t);
            expandedPanel.rectTransform.localScale = Vector3.one * Mathf.Lerp(1 / sx, 1, t);
            // The fades overlap on purpose. The compact plate is gone by t = 0.625, and the
            // expanded plate starts at t = 0.375 and is full at t = 1.
            compactPanel.color = new Color(1, 1, 1, 1 - Ease(t * 1.6f));
            expandedPanel.color = new Color(1, 1, 1, Ease(t * 1.6f - 0.6f));

            // The tab moves to the dock's top edge and flips its hint.
            tabRt.anchoredPosition = new Vector2(0, dock.sizeDelta.y - 22);
            chevUp.color = new Color(1, 1, 1, 1 - t);
            chevDown.color = new Color(1, 1, 1, t);

            // The arrows stand only while the dock is closed and there is
            // somewhere to page to.
            bool firstEnd = scrollTarget <= 0.01f, lastEnd = scrollTarget >= MaxFirst - 0.01f;
            SetArrow(arrowL, !firstEnd, 1 - t);
            SetArrow(arrowR, !lastEnd, 1 - t);
            // The label reads from the rounded live scroll: with 14 badges and scroll 10 it shows
            // "11–14 / 14". With no badges it reads "1–0 / 0".
            int first = Mathf.RoundToInt(scroll);
            range.text = $"{first + 1}–{Mathf.Min(badges.Count, first + Visible)} / {badges.Count}";
            range.color = new Color(range.color.r, range.color.g, range.color.b, 1 - t);

            foreach (var b in badges)
            {
                // The stagger runs left to right on opening and in reverse
                // on closing.
                float stagger = Cascade * (expanded ? b.Index : badges.Count - 1 - b.Index);
                float bt = expanded
                    ? EaseOut((open * ExpandTime - BadgesStart - stagger) / BadgeTime)
                    : 1 - EaseOut(((1 - open) * ExpandTime - stagger) / BadgeTime);

                // The compact row, with off-row badges tucked just past its ends.
                float rel = b.Index - scroll;
                // The clamp parks off-row badges just past the ends. rel = -0.8 puts one at x =
                // -305.6, and rel = 3.8 puts one at x = 301.6, so they slide in from the edge
                // rather than from far away.
                var packed = new Vector2(FirstX + Step * Mathf.Clamp(rel, -0.8f, 3.8f), RowY);

                // The open grid, seven per line from the top down.
                int page = b.Index / PerRow, inPage = b.Index % PerRow;
                // The grid is 130 apart across and 140 down. -387 is close to minus three columns
                // of 130, which centres seven badges; index 9 sits at page 1, column 2, which is
                // (-127, 106).
                var grid = new Vector2(130f * inPage - 387f, 246f - 140f * page);

                // Badges outside the visible row fade out.
                float outside = Mathf.Max(0, -rel, rel - 3);
                float inBand = Mathf.Clamp01(1 - outside * 1.4f);

                // A hop on the way between row and grid.
                var pos = Vector2.Lerp(packed, grid, bt) + Vector2.up * Mathf.Sin(bt * Mathf.PI) * 18;

                // In the grid (bt = 1) every badge is fully visible whatever the scroll.
                float visible = Mathf.Lerp(inBand, 1, bt);
                b.Root.anchoredPosition = pos;
                b.Group.alpha = visible;
                // Only while readable.
                b.Group.blocksRaycasts = visible > 0.5f;

                float clear = Mathf.Lerp(4f, Lift, bt);
                b.Name.rectTransform.anchoredPosition = new Vector2(0, -clear);
            }
        }

        static void SetArrow(Image hit, bool enabled, float shown)
        {
            hit.transform.parent.Find("Icon").GetComponent<Image>().color =
                new Color(1, 1, 1, (enabled ? .95f : .3f) * shown);
            hit.raycastTarget = enabled && shown > .5f;
        }

        // Once per frame: layout, the alarm's pulse, the points meter, and
        // each badge's hover and selection.
        static void Animate()
        {
            Layout(false);
            float now = Time.unscaledTime;
            float dt = Mathf.Min(Time.unscaledDeltaTime, .05f);

            if (callRt != null)
            {
                bool any = badges.Any(b => b.Waiting > 0);
                // The alarm fades in step with the panel and is gone by the time the dock is half
                // open.
                float show = any ? 1 - Ease(open / PanelShare) : 0;   // the alarm stands down as the dock opens
                // The object is turned off below 0.01 instead of staying at zero alpha, so nothing
                // renders and the pulse stops.
                if (callRt.gameObject.activeSelf != show > 0.01f)
                    callRt.gameObject.SetActive(show > 0.01f);
                if (show > 0.01f)
                {
                    float pulse = 0.5f + 0.5f * Mathf.Sin(now * Mathf.PI * 2 / 1.1f);
                    callRt.localScale = Vector3.one * (1 + 0.18f * pulse);
                    callGlow.color = new Color(1, 1, 1, (0.35f + 0.65f * pulse) * show);
                    callStone.color = new Color(1, 1, 1, show);
                    callMark.color = Color.Lerp(
                        new Color(1, Scale, .5f, show), new Color(1, 1, 1, show), pulse);

                    // The tab catches the same beat.
                    chevUp.color = Color.Lerp(new Color(1, 1, 1, chevUp.color.a), new Color(1.25f, 1.1f, ExpandTime, chevUp.color.a), pulse * show);
                }
            }

            // Every face rechecked twice a second, so one that gains points
            // while the dock is up brightens soon after.
            if (now >= nextProgress)
            {
                // Tint reads progress and deed rules, so it runs only every 0.5s rather than every
                // frame.
                nextProgress = now + .5f;
                var prog = Progress.Current;
                var pl = Player.m_localPlayer;
                foreach (var b in badges) Tint(b, prog, pl);
            }

            var shown = ProfessionWindow.Showing;
            foreach (var b in badges)
            {
                bool sel = shown == b.Trade;
                Raise(b, sel);
                // Scrolled out of view closes the skill's window.
                if (sel && b.Group.alpha < 0.3f) ProfessionWindow.Close();

                float target = 1 + 0.06f * b.Hover + (sel ? 0.04f : 0);
                // This is frame-rate-independent easing with a 0.06s time constant, and dt is
                // capped as in Layout.
                b.Body.localScale = Vector3.one * Mathf.Lerp(b.Body.localScale.x, target, 1 - Mathf.Exp(-dt / 0.06f));
                b.Name.color = sel || b.Hover > 0 ? new Color32(255, 232, 176, 255) : new Color32(214, 190, 138, 255);
                if (sel)
                {
                    b.Halo.color = new Color(1, 1, 1, ProfessionWindow.Pinned ? 1 : ExpandTime);
                    // The selected badge's diamond is reset to scale 1, so it does not keep the
                    // size left by the point pulse.
                    b.Mark.transform.parent.localScale = Vector3.one;
                }
                else if (b.Waiting <= 0)
                    b.Halo.color = new Color(1, 1, 1, 0.35f * b.Hover);
                else
                {
                    // A skill with points to spend breathes on a slower
                    // 2.4s beat than the alarm.
                    float pulse = 0.5f + 0.5f * Mathf.Sin(now * Mathf.PI * 2 / 2.4f);
                    b.Halo.color = new Color(1, 1, 1, Mathf.Lerp(0.45f, 0.7f, pulse));
                    b.Mark.transform.parent.localScale = Vector3.one * (1 + 0.06f * pulse);
                }
            }
        }
    }
}
