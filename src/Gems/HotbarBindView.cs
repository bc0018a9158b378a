/*
 * Lets the player arm a bindable gem and drop it on a hotbar column. Arm and Disarm manage the
 * shared arming state: avatar_iid, meta and a floating avatar. Press and Take move gems between
 * that state and HotbarBinds. Each Mini card sits on a HUD or inventory slot and shows its
 * column's Look, while its Catch child turns clicks, drags and drops into those calls.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.Gems;

internal static partial class HotbarBindView
{
    public static int Arms;
    public static int Binds;
    public static int Takes;
    public static int Unbinds;

    public static bool Armed => StAvatar.Live(avatar);
    public static string ArmingIid => avatar_iid;
    public static GemDef ArmingDef => meta;
    /// <summary>
    /// True only during the frame in which Arm last ran, since Arm stamps armed_frame.
    /// </summary>
    public static bool JustCancelled => armed_frame == Time.frameCount;

    public static void Arm(GemInstance g)
    {
        // A null or unbindable gem disarms, rather than leaving the previous gem armed.
        if (g == null || g.Def == null || !HotbarBinds.Bindable(g.Def))
        {
            Disarm();
            return;
        }

        avatar_iid = g.Instance;
        meta = g.Def;
        armed_frame = Time.frameCount;
        full = null;
        // The avatar is built on first use and then reused; Detour and React run on every Arm.
        if (avatar == null)
            avatar = CreateAvatar();

        if (avatar != null)
        {
            BindMode.Detour(avatar);
            BindMode.React(avatar.transform as RectTransform);
        }
    }

    public static void Disarm()
    {
        avatar_iid = "";
        meta = null;
        if (avatar != null)
        {
            avatar.Hide();
            avatar.Rarity(null, g: false);
            BindMode.React(avatar.transform as RectTransform);
        }
    }

    public static void Press(int col)
    {
        Binds++;
        var g = _sim.LookAt(avatar_iid);
        // A lookup with neither an id nor a node disarms, and Set runs in both cases with that
        // result. Cards refresh only if still armed.
        if (g.Iid == "" && g.Node == "")
            Disarm();
        HotbarBinds.Set(col, g);
        if (Armed)
            Refresh();
    }

    public static bool CanTake => _sim != null && HotbarBinds.At(0).HasValue;

    public static void Take(int col)
    {
        Takes++;
        var b = HotbarBinds.At(col);
        // With nothing armed, Take arms the gem bound to col. While armed, it disarms only when
        // live rejects that gem. An empty column does nothing.
        if (b.HasValue)
        {
            var gem = _sim.LookAt(b.Value.Iid);
            if (!Armed)
                Arm(gem);
            else if (!live(gem))
                Disarm();
        }
    }

    internal sealed partial class Mini : MonoBehaviour
    {
        public int Col;
        public bool OnHud;

        public HotbarBinds.Look Shown => last.Live;
        public bool ArrowShown => arrow.gameObject.activeSelf;
        public bool BadgeShown => badge.gameObject.activeSelf;
        public UITooltip Tip => tip;
        public RectTransform Rect => (RectTransform)transform;
        public Image Icon => icon;

        public static Mini On(RectTransform host, int col, bool hud)
        {
            // The card lives on host itself, with its own Canvas sorted at BindMode.MiniOrder and
            // a GraphicRaycaster, so it draws and takes hits above the slot. The arrow and badge
            // text start hidden.
            var m = host.gameObject.AddComponent<Mini>();
            m.Col = col;
            m.OnHud = hud;
            var c = m.gameObject.AddComponent<Canvas>();
            c.overrideSorting = true;
            c.sortingOrder = BindMode.MiniOrder;
            m.gameObject.AddComponent<GraphicRaycaster>();
            var bg = new GameObject("bg", typeof(RectTransform));
            bg.transform.SetParent(m.transform, false);
            Square(bg);
            m.icon = bg.AddComponent<Image>();
            m.icon.enabled = false;
            var hot = new GameObject("hit", typeof(RectTransform));
            hot.transform.SetParent(m.transform, false);
            var hr = (RectTransform)hot.transform;
            Square(hr);
            var ch = hot.AddComponent<Catch>();
            ch.Of = m;
            m.dash = Border(hr, m.dash, BindMode.Olive);
            m.dash.enabled = false;
            m.solid = Border(hr, m.solid, BindMode.Olive);
            m.solid.gameObject.SetActive(m.OnHud);
            m.solid.enabled = false;
            m.arrow = Child(hot);
            var team = PassiveTreePlugin.GemBindLeft != null && PassiveTreePlugin.GemBindLeft.Value;
            // The glyph is fixed here from Floors, using the previous column or 8 for column 0.
            // E.g. column 0 passes r 8 and gets the first glyph; column 3 passes r 2 and gets the
            // second.
            m.arrow.text = HotbarBinds.Floors(col > 0 ? col - 1 : 8, col, team) ? "⊗" : "~";
            m.arrow.fontSize = GemUi.T(m.arrow.fontSize);
            m.arrow.alignment = TextAnchor.MiddleCenter;
            m.arrow.color = new Color(0.85f, 0.63f, 0.03f);
            m.arrow.gameObject.SetActive(false);
            var bd = new GameObject("badge", typeof(RectTransform));
            bd.transform.SetParent(m.transform, false);
            var fix = (RectTransform)bd.transform;
            fix.anchorMin = fix.anchorMax = new Vector2(1, 1);
            fix.sizeDelta = new Vector2(24, 24);
            fix.anchoredPosition = new Vector2(0, 0);
            var bdBg = bd.AddComponent<Image>();
            bdBg.color = new Color(0.98f, 0.74f, 0.13f);
            bdBg.raycastTarget = false;
            m.badge = Child(fix);
            m.badge.rectTransform.offsetMax = new Vector2(-2, -1);
            m.badge.text = "\ud83d\udd12";
            m.badge.alignment = TextAnchor.MiddleCenter;
            m.badge.color = Color.black;
            m.badge.gameObject.SetActive(false);
            m.tip = hot.AddComponent<UITooltip>();
            m.tip.m_textHuge = false;
            return m;
        }

        public void Fit(RectTransform host)
        {
            var me = (RectTransform)transform;
            // Centres the card on host as a SIZE square and resets its scale. Moving it last among
            // siblings makes it draw over the slot's other children.
            me.SetParent(host.transform, worldPositionStays: false);
            me.anchorMin = new Vector2(0.5f, 0.5f);
            me.anchorMax = new Vector2(0.5f, 0.5f);
            me.pivot = new Vector2(0.5f, 0.5f);
            me.sizeDelta = new Vector2(SIZE, SIZE);
            me.anchoredPosition = new Vector2(0, 0);
            me.localScale = Vector3.one;
            me.SetAsLastSibling();
        }

        public void Show(HotbarBinds.Look l, HotbarBinds.Bind b, bool armedNow, bool padFocus)
        {
            // last is set first so Shown reports the new look. The second SetActive call wins: the
            // solid border is active on the HUD, when stocked, or while armed or focused, but it
            // is drawn only when stocked and on. The dashed border takes b.Def's rarity colour
            // only while armed or focused.
            last = new ShownState { Live = l, Gem = b, Was = armedNow, Row = padFocus };
            var stocked = l != HotbarBinds.Look.Empty;
            solid.color = stocked ? BindMode.Olive : BindMode.Ash;
            solid.gameObject.SetActive(OnHud || stocked);
            solid.enabled = stocked ? on : false;
            var ed = armedNow || padFocus;
            var r = ed ? BindMode.Rare(b.Def) : new Color(0f, 0f, 0f, 0f);
            dash.color = r;
            dash.enabled = ed;
            solid.gameObject.SetActive(OnHud || stocked || ed);
            var path = "";
            if (l != HotbarBinds.Look.Empty)
            {
                // A Gone column shows the armed gem's portrait (meta) when set, else b.Def's
                // portrait; NoFit and Live use b.Gem.
                var d = l == HotbarBinds.Look.Gone ? (meta != null ? meta : GemCore.Def(b.Def)) : b.Gem;
                if (d != null)
                    path = PortraitOf(d);
            }

            // Empty and Live show the on or off frame according to armed or focus state. NoFit and
            // Gone show the portrait through SlotArt, flagged for NoFit.
            if (l == HotbarBinds.Look.Live || l == HotbarBinds.Look.Empty)
                icon.sprite = Raster.Load($"{BindMode.Dir}/{(ed ? "on" : "off")}.png");
            else
                SlotArt(icon, path, l == HotbarBinds.Look.NoFit);
            icon.enabled = true;
            arrow.gameObject.SetActive(on);
            // The badge and the nofit tooltip show only for NoFit, and the badge only while on is
            // false.
            badge.gameObject.SetActive(!on && l == HotbarBinds.Look.NoFit);
            tip.m_topic = l == HotbarBinds.Look.NoFit ? "$pt_hud_gem_bind_nofit" : "";
            tip.m_text = tip.m_topic == "" ? "" : Loc.Say("$pt_hud_gem_bind_nofit_body");
        }

        private Image icon;
        private Image dash;
        private Image solid;
        private Text arrow;
        private Text badge;
        private UITooltip tip;
        // The state this card last showed.
        private ShownState last;
    }

    private sealed partial class Catch : MonoBehaviour, IPointerDownHandler, IPointerClickHandler, IBeginDragHandler
        , IDragHandler, IEndDragHandler, IDropHandler
    {
        public Mini Of;
        private Vector2 press;
        private bool held;
        private bool dragged;

        public void OnPointerDown(PointerEventData e)
        {
            // Presses without a camera raycaster are ignored, as are mouse presses that Rare maps
            // to ID.None. Otherwise any pending Invoke is cancelled and Over is scheduled after
            // Hold seconds, unless Ref.Of is set, in which case Inspect runs at once.
            if (e.bestCameraRaycaster == null)
                return;
            if (ZInput.IsMouseActive() && Rare(e) == ID.None)
                return;
            press = e.position;
            held = true;
            dragged = false;
            CancelInvoke();
            if (Ref.Of == null)
                Invoke("Over", Hold);
            else
                Inspect();
        }

        public void OnDrop(PointerEventData e)
        {
            if (Armed && Of.OnHud)
            {
                Press(Of.Col);
                e.Use();
            }
        }

        public void OnPointerClick(PointerEventData e)
        {
            if (e.bestCameraRaycaster == null)
                return;
            // Mouse clicks are mapped by Rare and others by Mouse.Gamepad. A click right after a
            // drag is swallowed once by clearing dragged.
            var at = ZInput.IsMouseActive() ? Rare(e) : Mouse.Gamepad();
            if (at == ID.None)
                return;
            if (dragged)
            {
                dragged = false;
                return;
            }

            // Under a live Attune with a gem, Fly gets Empty instead of the card's look. If Route
            // lets the click through, a column that Int rejects disarms, and a HUD card binds the
            // armed gem to its column.
            var mid = Attune.Live() && gem != null;
            Fly(mid ? HotbarBinds.Look.Empty : Of.Shown);
            if (!Route(at, e.button == PointerEventData.InputButton.Right, e))
                return;
            if (!Int(Of.Col))
                Disarm();
            else if (Of.OnHud)
                Press(Of.Col);
            e.Use();
        }

        public void OnBeginDrag(PointerEventData e)
        {
            // Under Attune, the gem is brightened as Dragging on HUD cards and as Depart
            // elsewhere. A HUD card brightens its bound gem unless it shows NoFit. An inventory
            // card showing Live opens its instance with HudDrag. Every other case calls Decline.
            Gone();
            if (Attune.Live())
            {
                Brighten(gem, Of.OnHud ? Dragging : Depart, this);
            }
            else if (Of.OnHud)
            {
                var b = HotbarBinds.At(Of.Col);
                if (b.HasValue && Of.Shown != HotbarBinds.Look.NoFit)
                    Brighten(b.Value.Gem, Dragging, this);
                else
                    Decline();
            }
            else if (Of.Shown == HotbarBinds.Look.Live)
            {
                var b = HotbarBinds.At(Of.Col);
                if (b.HasValue)
                    Opened(b.Value.Iid, HudDrag, this);
                else
                    Decline();
            }
            else
                Decline();
        }

        public void OnDrag(PointerEventData e)
        {
            if (Armed)
                Pin(e.position);
        }

        public void OnEndDrag(PointerEventData e)
        {
            // Setting dragged makes OnPointerClick ignore the click that ends this drag.
            dragged = true;
            if (Armed)
                Free();
        }
    }
}
