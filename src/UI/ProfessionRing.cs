/*
 * Draws a profession widget of rings and a toggle button on the tree window's content, and keeps
 * it in step with the player's progress. Build makes a "Professions" container carrying a
 * per-frame animator and then the toggle, while Clear only drops the static references. Refresh
 * reads progress and records each ring's deed fill and a state code per socket. Animate, run each
 * frame by that animator, turns the stored codes into colours, halos and the toggle's pulse.
 * Pointer handlers look rings up by index and route unseal, pin, drop and tooltip requests to
 * Professions and TreeWindow.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static PassiveTree.UI.UiKit;

namespace PassiveTree.UI
{
    public static class ProfessionRing
    {
        /// <summary>
        /// Refresh and Animate walk this list, and the handlers index it by profession; Build and
        /// Clear empty it.
        /// </summary>
        static readonly List<Ring> rings = new List<Ring>();
        /// <summary>
        /// HotInk and WarmInk are the two ends of the segment colour; Animate keeps it 14% to 40%
        /// of the way from WarmInk toward HotInk.
        /// </summary>
        static readonly Color HotInk = new Color(1f, 0.94f, 0.63f);
        static readonly Color WarmInk = new Color(1f, 0.55f, 0.09f);

        /// <summary>
        /// Its lists run parallel by socket index; Hover is -1 when no seat is under the pointer.
        /// </summary>
        class Ring
        {
            public Professions.Def Def;
            public readonly List<Image> Segs = new List<Image>();
            public readonly List<Image> Sockets = new List<Image>();
            public readonly List<Image> Halos = new List<Image>();
            public readonly List<Image> Seals = new List<Image>();
            /// <summary>
            /// Refresh stores a code for each socket: 0 empty, 1 covered by points but not opened,
            /// 2 opened, 3 node taken.
            /// </summary>
            public readonly List<int> States = new List<int>();
            public int Hover = -1;
        }

        /// <summary>
        /// Sits on the nest, so it runs only while the nest is active; any exception inside Animate
        /// is swallowed.
        /// </summary>
        sealed class Breath : MonoBehaviour
        {
            void Update()
            {
                try { Animate(); }
                catch { /* the nest outlives the window a frame or two */ }
            }
        }

        /// <summary>
        /// Size multipliers for socket sprites; of the names Refresh picks, only "socket-available"
        /// is listed, so an available seat is 48.36 × 1.24 ≈ 59.97 across.
        /// </summary>
        static float Scale(string sprite) => sprite switch
        {
            "socket-available" => 1.24f,
            "socket-available-emission" => 1.28f,
            "socket-lit-emission" => 1.03f,
            _ => 1.00f,
        };

        /// <summary>
        /// The first row of seats sits 150 units below the frame's half height.
        /// </summary>
        static float TopRow => -(TreeR.FrameHalf + 124f + 26f);
        /// <summary>
        /// The share of a full circle that one deed segment can fill: 0.125 is 45 degrees, scaled
        /// by the tier share.
        /// </summary>
        const float Span = 0.125f;
        const float ToggleSize = 78f;

        /// <summary>
        /// Places seats in rows of four, each row centred. For total 6 and index 5: row 1, column
        /// 1, inRow = min(4, 2) = 2, x = (1 − 0.5) × 282 = 141, y = TopRow − 282.
        /// </summary>
        static Vector2 Seat(int index, int total)
        {
            int per = 4;
            int row = index / per;
            int col = index % per;
            int inRow = Mathf.Min(per, total - row * per);
            float width = (col - (inRow - 1) * 0.5f) * Pitch;
            float height = TopRow - row * Pitch;
            return new Vector2(width, height);
        }

        /// <summary>
        /// Face shows the nest while this is false and turns the chevron 180 degrees while it is
        /// true.
        /// </summary>
        static bool folded;
        static GameObject nest;
        static Image toggleBg;
        static RectTransform chevron;
        /// <summary>
        /// While this is above zero and professions are shown, Animate pulses the toggle.
        /// </summary>
        public static int Calling;

        public const float Radius = 84.94f;

        const float FrameSize = 248f;
        const float SeatShare = 0.685f;
        const float HoleShare = 0.61f;
        const float SocketSize = 48.359997f;
        const float GrooveLift = 4.1171875f;

        public const int SeatCount = 8;
        const int PerRow = 4;
        const float Pitch = 282f;

        /// <summary>
        /// Reads tier m + 1 of the trade's deeds, so the first entry is skipped. With no local
        /// player or no such tier the fill is 0; otherwise a tier share of 0.5 gives 0.0625 of the
        /// circle.
        /// </summary>
        static float Segment(Professions.Trade trade, int m)
        {
            Player player = Player.m_localPlayer;
            Deeds.Rule? tier = player != null
                ? Deeds.Of(trade.Id).ElementAtOrDefault(m + 1)
                : null;
            return tier == null ? 0f : Span * Deeds.TierShare(player, tier);
        }

        public static void Refresh()
        {
            Progress prog = Progress.Current;
            foreach (Ring ring in rings)
            {
                Professions.Def def = ring.Def;
                // Right-trade values feed the first row and first three segments, and Left-trade
                // values feed the rest.
                int points0 = Professions.Points(prog, def.Right.Id), points1 = Professions.Points(prog, def.Left.Id);
                int opened0 = Professions.Opened(prog, def.Right.Id), opened1 = Professions.Opened(prog, def.Left.Id);
                var taken0 = Professions.Taken(prog, def.Right.Id);
                var taken1 = Professions.Taken(prog, def.Left.Id);

                // Every facet shows the progress of its own trade.
                const int per = 3;
                for (int m = 0; m < ring.Segs.Count; m++)
                {
                    Professions.Trade scheme = m < per ? def.Right : def.Left;
                    // Segments 0 to 2 belong to Right and 3 onward to Left, and m % 3 is the deed
                    // index inside that trade.
                    ring.Segs[m].fillAmount = Segment(scheme, m % per);
                }

                for (int i = 0; i < ring.Sockets.Count; i++)
                {
                    bool upright = i < PerRow;
                    // The column is the seat's place within its own row, 0 to 3.
                    int column = i < PerRow ? i : i - PerRow;
                    var mine = upright ? taken0 : taken1;
                    bool lit = mine.ContainsKey(def.NodeAt(i).Id);
                    int points = upright ? points0 : points1;
                    int opened = upright ? opened0 : opened1;
                    // Taken wins, then opened, then points. With opened 1 and points 3, column 0
                    // is 2, columns 1 and 2 are 1, column 3 is 0, and any taken node is 3.
                    int state = lit ? 3 : column < opened ? 2 : column < points ? 1 : 0;
                    while (ring.States.Count <= i) ring.States.Add(-1);
                    ring.States[i] = state;
                    string art = state == 3 ? "socket-lit" : state >= 1 ? "socket-available" : "socket-empty";
                    ring.Sockets[i].sprite = ProfKit(art);
                    // The size is set again every time because the sprite, and so its scale, may
                    // change.
                    ring.Sockets[i].rectTransform.sizeDelta = Vector2.one * (SocketSize * Scale(art));
                    // Animate overwrites this white tint on the next frame.
                    ring.Sockets[i].color = Color.white;
                    if (i < ring.Seals.Count)
                    {
                        // A trade is waiting while it has nothing opened and nothing taken; seals
                        // then show only on seats in state 0 or 1, bright for 1 and greyed for 0.
                        bool waiting = opened == 0 && mine.Count == 0;
                        bool seal = state <= 1 && waiting;
                        GameObject small = ring.Seals[i].gameObject;
                        if (small.activeSelf != seal) small.SetActive(seal);
                        ring.Seals[i].color = state == 1 ? Color.white : new Color(0.45f, 0.44f, 0.42f, 0.75f);
                    }
                }
            }
        }

        /// <summary>
        /// Uses unscaled time, so the widget keeps moving while game time is paused or slowed.
        /// </summary>
        internal static void Animate()
        {
            float time = Time.unscaledTime;

            // Placed sockets glow steadily, open ones pulse with a moving shine,
            // empty ones hold still.
            foreach (Ring ring in rings)
            {
                for (int i = 0; i < ring.Sockets.Count && i < ring.States.Count; i++)
                {
                    int state = ring.States[i];
                    float energy;
                    // Energy ranges: empty 0.78, states 1 and 2 from 0.8 to 1.4, taken 1.0 to
                    // 1.06, and hovering adds 0.18.
                    if (state <= 0) energy = 0.78f;
                    else if (state <= 2)
                    {
                        // Each socket's phase is offset by 0.7 rad, so the pulse ripples along the
                        // row.
                        float pulse = 0.5f + 0.5f * Mathf.Sin(time * 2.6f + i * 0.7f);
                        // Keeping only the positive half of the sine and raising it to the 12th
                        // power gives a brief flash about every 1.82 s (1 / 0.55).
                        float shine = Mathf.Pow(Mathf.Clamp01(Mathf.Sin((time * 0.55f + i * 0.13f) * Mathf.PI * 2f)), 12f);
                        energy = 0.8f + 0.34f * pulse + 0.26f * shine;
                    }
                    else energy = 1f + 0.06f * (0.5f + 0.5f * Mathf.Sin(time * 1.4f + i * 0.5f));
                    if (ring.Hover == i) energy += 0.18f;
                    if (i < ring.Halos.Count)
                    {
                        // Halos are visible only on states 1 and 2, with alpha between 0.45 and
                        // 1.0; all other states hide them.
                        float haze = state == 1 || state == 2
                            ? 0.45f + 0.55f * (0.5f + 0.5f * Mathf.Sin(time * 2.6f + i * 0.7f))
                            : 0f;
                        if (ring.Hover == i && haze > 0f) haze = Mathf.Min(1f, haze + 0.25f);
                        Color hc = ring.Halos[i].color;
                        ring.Halos[i].color = new Color(hc.r, hc.g, hc.b, haze);
                    }
                    float v = Mathf.Clamp(energy, 0f, 1.6f);
                    // Energy above 1 saturates to white; v = 0.8 gives (0.8, 0.792, 0.776), a
                    // slightly warm grey.
                    ring.Sockets[i].color = new Color(Mathf.Min(1f, v), Mathf.Min(1f, v * 0.99f), Mathf.Min(1f, v * 0.97f), 1f);
                }

                // Every facet of the ring shares one warm, slowly pulsing colour.
                float wave = 0.5f + 0.5f * Mathf.Sin(time * 2f);
                // The wave runs from 0 to 1, so the lerp factor runs from 0.14 to 0.40.
                Color ink = Color.Lerp(WarmInk, HotInk, 0.14f + 0.26f * wave);
                foreach (Image seg in ring.Segs) if (seg != null) seg.color = ink;
            }

            // The toggle pulses gold and swells while a deed calls for attention;
            // when off it stays at its normal tint and size.
            if (toggleBg != null)
            {
                // call swings from 0 to 1 at 3 rad/s, tinting toward gold and scaling the toggle
                // up to 1.12.
                float call = Calling > 0 && !Off ? 0.5f + 0.5f * Mathf.Sin(time * 3f) : 0f;
                toggleBg.color = Color.Lerp(Color.white, new Color(1f, 0.82f, 0.38f), call);
                (toggleBg.rectTransform).localScale = Vector3.one * (1f + 0.12f * call);
            }
        }

        /// <summary>
        /// Builds a 78-unit button 392 below the content's centre. Hover swaps its skin, a left
        /// click calls Fold, and Face syncs the nest and chevron at once.
        /// </summary>
        static void Toggle(Transform content)
        {
            GameObject wrap = Go("ProfessionToggle", content);
            UiKit.Rect(wrap, new Vector2(0.5f, 0.5f), new Vector2(0f, -392f), new Vector2(ToggleSize, ToggleSize));
            toggleBg = Image(wrap.transform, "Bg", ProfToggle("normal"), Color.white);
            Stretch(toggleBg.gameObject);
            toggleBg.raycastTarget = true;
            // Face rotates this chevron.
            chevron = UiKit.Rect(Image(wrap.transform, "Chevron", ProfToggle("chevron-up"), Color.white).gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(40.56f, 40.56f));
            var hover = toggleBg.gameObject.AddComponent<Hover>();
            hover.Enter = () => Skin(Off ? "disabled" : "hover");
            hover.Exit = () => Skin(Off ? "disabled" : "normal");
            hover.Click = Fold;
            Skin(Off ? "disabled" : "normal");
            Face();
        }

        /// <summary>
        /// If the sprite for the state cannot be found, the current one stays.
        /// </summary>
        static void Skin(string state)
        {
            if (toggleBg == null) return;
            Sprite art = ProfToggle(state);
            if (art != null) toggleBg.sprite = art;
        }

        static void Fold()
        {
            // Off keeps the toggle inert.
            if (Off) return;
            // folded is left as it is here, so the nest and chevron keep their current look.
            Skin("hover");
            // The toggle opens the whole Professions window.
            ProfessionWindow.Toggle();
        }

        /// <summary>
        /// Follows the plugin's ShowProfessions setting at the moment it is read.
        /// </summary>
        static bool Off => !Plugin.ShowProfessions.Value;

        static void Face()
        {
            // SetActive is called only when the nest's active state differs from the wanted one.
            if (nest != null && nest.activeSelf == folded) nest.SetActive(!folded);
            if (chevron != null) chevron.localRotation = Quaternion.Euler(0f, 0f, folded ? 180f : 0f);
        }

        // One seat opens itself. A seat that cannot be unsealed opens nothing.
        static void Unseal(int prof, int node)
        {
            if (!(prof < rings.Count)) return;
            Ring ring = rings[prof];
            // Only a seat in state 1 can be unsealed; if Professions.Unseal returns false, nothing
            // plays or refreshes.
            if (!(node < ring.States.Count) || ring.States[node] != 1) return;
            Professions.Trade scheme = ring.Def.TradeAt(node);
            if (!Professions.Unseal(Progress.Current, scheme.Id)) return;
            Sfx.RuneFlip();
            // The refresh runs before the tooltip so the seat already shows its new state.
            Refresh();
            TreeWindow.Instance?.ShowTooltip(Professions.Face(scheme, ring.Def.NodeAt(node)));
        }

        // Hovering lights one seat.
        static void Lit(int prof, int node) { if (prof >= 0 && prof < rings.Count) rings[prof].Hover = node; }

        /// <summary>
        /// Opened or taken seats (state 2 or more) pin their tooltip; other seats only show it.
        /// </summary>
        static void Pin(int prof, int node)
        {
            if (!(prof < rings.Count)) return;
            Ring ring = rings[prof];
            Professions.Def def = ring.Def;
            Node entry = Professions.Face(def.TradeAt(node), def.NodeAt(node));
            bool standing = node < ring.States.Count && ring.States[node] >= 2;
            if (standing) { TreeWindow.Instance?.PinTooltip(entry); return; }
            TreeWindow.Instance?.ShowTooltip(entry);
        }

        static void Drop(int prof, int node)
        {
            if (!(prof < rings.Count)) return;
            Professions.Def def = rings[prof].Def;
            Progress prog = Progress.Current;
            if (prog == null) return;
            Professions.Trade scheme = def.TradeAt(node);
            string id = def.NodeAt(node).Id;
            // Only a node already in this trade's taken map is dropped; afterwards the widget
            // refreshes and the tooltip hides.
            if (!Professions.Taken(prog, scheme.Id).ContainsKey(id)) return;
            Professions.Drop(prog, scheme.Id, id, -1);
            Refresh();
            TreeWindow.Instance?.HideTooltip();
        }

        // A seat with nothing on it still deserves a word: what the rune there
        // would read, from the same table the window's cell and tooltip use.
        static void ShowNodeTip(int prof, int node)
        {
            if (!(prof < rings.Count)) return;
            Professions.Def def = rings[prof].Def;
            TreeWindow.Instance?.ShowTooltip(Professions.Face(def.TradeAt(node), def.NodeAt(node)));
        }

        // Widget and window give the same reading of a deed's progress.
        static void ShowDeedTip(int prof, int seg)
        {
            if (!(prof < rings.Count)) return;
            Professions.Trade scheme = seg < 3 ? rings[prof].Def.Right : rings[prof].Def.Left;
            // The deed index is the segment's position within its own trade, mirroring how Refresh
            // splits segments three to a trade.
            int m = seg % 3;
            TreeWindow.Instance?.ShowTooltip(Professions.DeedFace(scheme, m, Professions.Points(Progress.Current, scheme.Id)));
        }

        /// <summary>
        /// Defers to TreeWindow's HideTooltipIfFree rather than hiding outright.
        /// </summary>
        static void HideTip() => TreeWindow.Instance?.HideTooltipIfFree();

        /// <summary>
        /// Builds one half of a round emblem 151.28 across. The half is masked to half that width
        /// and pivots on its inner edge, and the full-size face is anchored on that same edge, so
        /// only the matching half of it shows.
        /// </summary>
        static void Half(Transform parent, string name, Professions.Trade trade, bool right)
        {
            const float cover = 151.28f;
            GameObject half = Go(name, parent);
            UiKit.Rect(half, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(cover * 0.5f, cover), new Vector2(right ? 0f : 1f, 0.5f));
            half.AddComponent<RectMask2D>();
            Sprite emblem = trade != null && trade.Art != null ? Art(trade.Art) : null;
            // The trade art shows through the mask; without it a dark round plate stands in.
            RectTransform p = Image(half.transform, "Face", emblem ?? Disc, emblem != null ? Color.white : new Color(0.09f, 0.1f, 0.11f, 0.94f)).rectTransform;
            p.anchorMin = p.anchorMax = new Vector2(right ? 0f : 1f, 0.5f);
            p.pivot = new Vector2(0.5f, 0.5f);
            p.anchoredPosition = Vector2.zero;
            p.sizeDelta = new Vector2(cover, cover);
        }

        // A fill slice: the ring's groove, filled radially from the top and turned
        // about its own centre.
        static Image Fill(Transform parent, string name, float turn)
        {
            // Sized to the 248-unit frame and raised by GrooveLift; turn rotates where the fill
            // starts from the top, and it starts empty until Refresh sets it.
            Image fill = Image(parent, name, ProfGroove, Color.white, UnityEngine.UI.Image.Type.Filled);
            UiKit.Rect(fill.gameObject, new Vector2(0.5f, 0.5f), new Vector2(0f, GrooveLift), new Vector2(FrameSize, FrameSize));
            fill.fillMethod = UnityEngine.UI.Image.FillMethod.Radial360;
            fill.fillOrigin = (int)UnityEngine.UI.Image.Origin360.Top;
            fill.fillClockwise = true;
            fill.rectTransform.localRotation = Quaternion.Euler(0f, 0f, turn);
            fill.fillAmount = 0f;
            return fill;
        }

        /// <summary>
        /// Only references are dropped; no objects are destroyed, and folded and Calling keep their
        /// values.
        /// </summary>
        public static void Clear()
        {
            rings.Clear();
            nest = null; toggleBg = null; chevron = null;
        }

        // Brings the ring and its toggle back above everything drawn after them.
        public static void Lift()
        {
            if (nest != null) nest.transform.SetAsLastSibling();
            // The toggle's parent is the wrapper made in Toggle, so the whole button moves to the
            // top.
            if (toggleBg != null) toggleBg.transform.parent.SetAsLastSibling();
        }

        static Sprite Art(string name) => Profession(name);
        static Sprite Kit(string name) => ProfKit(name);

        /// <summary>
        /// Resets the rings, then makes a zero-size nest at the content's centre, placed last so it
        /// draws on top. With null content the earlier nest and toggle references are left
        /// untouched.
        /// </summary>
        public static void Build(Transform content)
        {
            rings.Clear();
            if (content == null) return;
            nest = Go("Professions", content);
            UiKit.Rect(nest, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            nest.transform.SetAsLastSibling();
            nest.AddComponent<Breath>();
            Toggle(content);
        }

        // Pointer feedback: enter, exit, left click and right click.
        class Hover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
        {
            /// <summary>
            /// Alt is called on a right click; unset actions are skipped because each is invoked
            /// with ?.Invoke.
            /// </summary>
            public System.Action Enter, Exit, Click, Alt;
            public void OnPointerEnter(PointerEventData e) => Enter?.Invoke();
            public void OnPointerExit(PointerEventData e) => Exit?.Invoke();
            public void OnPointerClick(PointerEventData e)
            {
                // Clicks with any other button, such as the middle one, are ignored.
                if (e.button == PointerEventData.InputButton.Left) Click?.Invoke();
                else if (e.button == PointerEventData.InputButton.Right) Alt?.Invoke();
            }
        }
    }
}
