/*
 * Paints one tree node's images from the window's state and passes pointer events back to the
 * window. Refresh works out a three-way state from the model and the window's queue, confirm and
 * reach checks, then swaps frame, mastery, socket and attribute art. It then layers colours in a
 * fixed order: base state, queued, phantom, surplus, mark, broken, portal, then dim or search
 * highlight, so later layers win. Start views (Mark set) leave early through RefreshStart. The
 * stored state and frame index let ApplyDetail and ApplyThemeFrame repaint later without a full
 * refresh, while TickHover and Pulse take the window's per-frame clock.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// One tree node as a child of the viewport.
    /// Clicks are detected by identity, not coordinates.
    /// </summary>
    public class NodeView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        public Node Node;
        public Image Bg, Ring, Icon, Dot, Glow, Mark, Shadow, AvailableBadge;
        // The Masteries tab reuses this view for its frame behind the picked art; the passive tree
        // never touches it (null), so both frames simply don't exist for it.
        public Image MasteryMark, MasteryBack;
        // A node's own frame slices win; everything else gets the frame matching its size.
        public bool Framed, Themed;
        /// <summary>
        /// The frame index Refresh last used (0 locked, 1 available, 2 taken or phantom), kept so a
        /// theme change can swap the sprite without working out the state again; it is 0 until the
        /// first Refresh.
        /// </summary>
        int lastFrameState;

        /// <summary>Sprite for a state: the node's own frame, else the class frame or the plain one.</summary>
        Sprite FrameFor(int fs)
        {
            // Mastery notables and nest sockets try their own frame art first and fall back to the
            // plain frame for their size when that art is null.
            if (Node.IsMasteryNotable)
                return UiKit.MasteryNotableFrame(fs) ?? UiKit.NodeFrame(Node.Size, fs);
            if (TreeWindow.IsNestSocket(Node))
                return UiKit.NestSocketFrame(fs) ?? UiKit.NodeFrame(Node.Size, fs);
            // the class-chosen frame once a class theme is active
            return Themed && ClassTheme.Active ? UiKit.NodeFrameOf(ClassTheme.Frames, Node.Size, fs) : UiKit.NodeFrame(Node.Size, fs);
        }

        /// <summary>Repaint the frame for the active theme — the class frame only runs once the class is chosen.</summary>
        public void ApplyThemeFrame()
        {
            // Start views paint their class mark instead of a frame, so the ring sprite is left
            // alone for them.
            if (IsStart)
            {
                ThemeStart();
                return;
            }
            // Reuses the state from the last Refresh, so a theme change before any Refresh paints
            // the locked frame.
            if (Framed && Ring != null)
                Ring.sprite = FrameFor(lastFrameState);
        }
        public Image SocketBack;
        // The open armour socket's own frame
        public Image JewelFree;
        // The Craft tab's halo; null on other tabs.
        public string CraftHalo;
        public TextMeshProUGUI Label;
        public TreeWindow Window;
        // The node's own icon, kept so a pick can put it back when nothing is picked.
        public Sprite BaseIcon;
        public PortalSpin Spin;
        /// <summary>
        /// Set again by every Refresh and read later by ApplyDetail and Breathes; it stays Locked
        /// until the first Refresh.
        /// </summary>
        State state;
        enum State { Locked, Available, Taken }
        /// <summary>
        /// Set on pointer enter, cleared on exit and disable; TickHover grows toward 1.06 while it
        /// is true.
        /// </summary>
        bool hover;
        /// <summary>
        /// Built on the first search hit that needs it, then only shown or hidden.
        /// </summary>
        Image hitLine;
        SearchContourBreath hitBreath;


        /// <summary>A socket that shows its jewel's own frame.</summary>
        bool OwnFramed => Node.Size == NodeSize.Socket && JewelFree != null && JewelFree.enabled;

        /// <summary>An attribute's colour off its own stat.</summary>
        public static Color AttrColour(Node n, int choice)
        {
            // An AttributeOf result of 1 reads MaxStamina, 0 reads Stability, and any other value
            // reads HpRegenPercent.
            int a = UiKit.AttributeOf(n, choice);
            return AttrLook.Node(StatText.Seen(a == 1 ? Stat.MaxStamina : a == 0 ? Stat.Stability : Stat.HpRegenPercent));
        }

        static readonly Color DarkFill = TreeStyle.DarkFill;

        public void Refresh(Progress p)
        {
            var model = Window.Model;
            // A node counts as taken if the model holds it or the window only makes it look held.
            bool taken = model.IsHeld(Node.Id) || Window.LooksHeld(Node.Id);
            bool queued = Window.IsPending(Node.Id);
            bool confirming = Window.IsConfirmWaiting(Node.Id);
            // Queued always wins as Taken, and a held node still awaiting confirmation shows as
            // Available. Otherwise CanQueue chooses Available or Locked. Example: taken and
            // confirming gives false for the first test, then the confirming branch gives
            // Available.
            state = (taken && !confirming) || queued ? State.Taken : confirming || Window.CanQueue(Node) ? State.Available : State.Locked;
            Color tint = Window.NodeTint(Node);
            bool round = !Node.IsSmall;
            bool mark = Window.IsMarked(Node.Id);
            // The diff states stay off for nodes that are already queued or marked; phantom also
            // needs the node not to be taken.
            bool phantom = Window.IsPhantom(Node.Id) && !taken && !queued && !mark;
            bool surplus = Window.IsSurplus(Node.Id) && !queued && !mark;
            // Dimming veils whatever the search or the jewel focus didn't light.
            bool dim = Window.JewelFocus
                ? !Window.IsHit(Node.Id)
                : SearchVisualPolicy.DimNode(Window.Searching, Window.IsHit(Node.Id), taken, queued, mark);
            // Diff dimming only reaches nodes carrying none of the mark, queued, phantom or
            // surplus looks.
            if (!mark && Window.DimForDiff(Node.Id) && !queued && !phantom && !surplus) dim = true;
            // A Mark image marks a start view; it takes its own short path and skips all of the
            // painting below.
            if (Mark != null)
            {
                // Start nodes on free-gate trees: taken once their gate started, pickable while under the gate limit.
                if (!Window.CraftMode && Tree.FreeGates)
                {
                    // On free-gate trees the state comes from gate progress alone. Example:
                    // GateLimit 2 with one gate started after pending makes this start Available
                    // only if it is the shown path's gate.
                    state = Window.GateStartedAfterPending(Node.Id) ? State.Taken
                        : Window.GatesAfterPending() < p.GateLimit && TreePaths.GateOf(TreePaths.Shown) == Node.Id
                        ? State.Available : State.Locked;
                }
                // A start awaiting confirmation stays Available even after the gate rule above.
                if (confirming) state = State.Available;

                RefreshStart(queued, mark, dim, phantom);
                return;
            }

            // The ring owns the state read for framed trees — node colour is content there, not state.
            if (Framed)
            {
                // Example: Taken gives frame 2, Available gives 1, Locked gives 0; a phantom node
                // uses 2 in any state.
                int fs = state == State.Taken || phantom ? 2 : state == State.Available ? 1 : 0;
                lastFrameState = fs;
                Ring.sprite = FrameFor(fs);
            }

            // The masteries tab's own frame: dark when untaken, lit when it counts.
            if (CraftHalo != null)
                MasteryBacks.Paint(MasteryBack, Node,
                    Node.IsMasteryNotable ? Window.MasteryLit(Node.Id) || phantom : state == State.Taken || Window.LooksHeld(Node.Id) || phantom);
            else if (MasteryMark != null || MasteryBack != null)
            {
                // Phantom masteries light as well, so a previewed pick shows its frame lit.
                bool lit = Window.MasteryLit(Node.Id) || phantom;
                if (MasteryMark != null) MasteryMark.sprite = UiKit.NodeFrame(NodeSize.Mastery, lit ? 2 : 0);
                MasteryBacks.Paint(MasteryBack, Node, lit);
                // Once one of a notable's options is lit, that option's icon is the node's;
                // otherwise the base icon stays.
                if (Icon != null && !Window.CraftMode && Node.IsMasteryNotable)
                {
                    // Captured once, on the first refresh, so a later lit option can be undone
                    // back to the node's own art.
                    if (BaseIcon == null) BaseIcon = Icon.sprite;
                    int lc = Window.LitChoice(Node.Id);
                    // A negative, out-of-range or option-less choice leaves m null, which falls
                    // back to the base icon.
                    Sprite m = lc >= 0 && Node.Options != null && lc < Node.Options.Count
                        ? UiKit.IconByKey(Node.Options[lc].Icon) : null;
                    Sprite show = m ?? BaseIcon;
                    if (show != null && Icon.sprite != show) Icon.sprite = show;
                }
            }
            // The Craft tab's own art.
            if (Window.CraftMode && Icon != null)
            {
                Sprite ci = Window.CraftIcon(Node);
                if (ci != null && Icon.sprite != ci) Icon.sprite = ci;
            }
            // Armour sockets carry the jewel's own icon; a jewel with its own frame replaces the ring.
            else if (Node.Size == NodeSize.Socket && Icon != null)
            {
                // Untaken sockets look up no jewel, so they show the empty socket.
                Jewels.Kind sj = taken ? Jewels.Shown(Node.Id) : null;
                Sprite sg = Jewels.SocketIconOf(sj);
                // A jewel with its own frame moves its art into JewelFree and hides the icon,
                // back, ring, shadow and glow.
                bool own = sj?.OwnFrame == true && sg != null;
                if (Icon.sprite != (own ? null : sg)) Icon.sprite = own ? null : sg;
                Icon.enabled = !own && sg != null;
                // Moved to the end of the child list so the jewel's frame draws over the node's
                // other images.
                if (JewelFree != null) { JewelFree.sprite = own ? sg : null; JewelFree.enabled = own; JewelFree.transform.SetAsLastSibling(); }
                if (SocketBack != null) SocketBack.enabled = !own;
                // the perimeter panel steps aside the same way
                if (Ring != null) Ring.enabled = !own;
                // Hidden through the renderer's alpha rather than the colour, so the colours
                // written further down do not bring them back.
                foreach (var g in new Graphic[] { Bg, Shadow, Glow })
                    if (g != null) g.canvasRenderer.SetAlpha(own ? 0f : 1f);
            }
            // Travel nodes show the chosen attribute's icon, or the default for a fresh pick.
            else if (Node.Size == NodeSize.Travel && Icon != null)
            {
                // Held nodes read the model's choice and queued nodes read the pending choice; -1
                // means no choice.
                int choice = taken ? model.ChoiceOf(Node.Id) : queued ? Window.PendingChoiceOf(Node.Id) : -1;
                // A fresh queued pick with no choice yet shows the node's default attribute.
                if (queued && !taken && choice < 0) choice = Node.DefaultChoice;
                Icon.sprite = UiKit.AttributeIcon(Node, choice);
            }

            // Painted icons keep near-white tints; plain icons take their colour from the node
            // tint.
            bool painted = UiKit.IsPainted(Icon != null ? Icon.sprite : null);

            switch (state)
            {
                case State.Available:
                    Bg.color = DarkFill;
                    Ring.color = Framed ? Color.white : tint;
                    // Blends 60% tint with 40% white; for example tint (1, 0, 0) gives (1, 0.4,
                    // 0.4, 0.95).
                    if (Icon) Icon.color = painted ? Color.white : new Color(tint.r * 0.6f + 0.4f, tint.g * 0.6f + 0.4f, tint.b * 0.6f + 0.4f, 0.95f);
                    if (Dot) Dot.color = new Color(tint.r, tint.g, tint.b, 0.9f);
                    Glow.color = new Color((Framed ? TreeStyle.NodeGlowAvail : tint).r,
                        (Framed ? TreeStyle.NodeGlowAvail : tint).g,
                        (Framed ? TreeStyle.NodeGlowAvail : tint).b, 0.04f);
                    // An optional style colour for available nodes replaces the tint in glow and
                    // dot, and in the ring only on unframed trees.
                    if (TreeStyle.AvailableMark is Color ac)
                    {
                        if (!Framed) Ring.color = ac;
                        Glow.color = new Color(ac.r, ac.g, ac.b, 0.22f);
                        if (Dot) Dot.color = ac;
                    }
                    break;
                case State.Taken:
                    // The taken fill is the tint at 42%; for example (1, 0.5, 0) becomes (0.42,
                    // 0.21, 0).
                    Bg.color = new Color(tint.r * 0.42f, tint.g * 0.42f, tint.b * 0.42f);
                    Ring.color = Framed ? Color.white : UiKit.Gold;
                    if (!Window.CraftMode && p.DebugNodes.Contains(Node.Id)) Ring.color = TreeStyle.DebugTint;
                    if (Icon) Icon.color = painted ? Color.white : new Color(1f, 0.97f, 0.88f);
                    if (Dot) Dot.color = new Color(1f, 0.95f, 0.8f);
                    // the glow keeps the node's colour as content on framed trees
                    Glow.color = new Color((Framed ? TreeStyle.NodeGlowTaken : tint).r,
                        (Framed ? TreeStyle.NodeGlowTaken : tint).g,
                        (Framed ? TreeStyle.NodeGlowTaken : tint).b, round ? 0.18f : 0.12f);
                    if (TreeStyle.TakenMark is Color tc)
                    {
                        if (!Framed) Ring.color = tc;
                        // The alphas 0.252 and 0.168 are 1.4 times the usual taken glow of 0.18
                        // and 0.12.
                        Glow.color = new Color(tc.r, tc.g, tc.b, round ? 0.252f : 0.168f);
                    }
                    break;
                default:
                    Bg.color = DarkFill;
                    Ring.color = Framed ? new Color(0.7f, 0.76f, 0.8f, 1f) : TreeStyle.LockedRing;
                    if (Icon) Icon.color = painted ? new Color(0.68f, 0.68f, 0.68f, 1f) : new Color(0.62f, 0.61f, 0.58f, 0.6f);
                    if (Dot) Dot.color = new Color(0.4f, 0.39f, 0.37f);
                    Glow.color = Color.clear;
                    break;
            }

            if (Label) Label.color = state == State.Locked ? new Color(0.6f, 0.58f, 0.52f) : new Color(0.95f, 0.92f, 0.82f);

            // Queued node pulses; dim overrides last
            if (queued)
            {
                // Queued colours replace the state's fill, ring and glow but keep its icon and
                // dot.
                Bg.color = new Color(tint.r * 0.3f, tint.g * 0.3f, tint.b * 0.3f, 0.9f);
                Ring.color = new Color(1f, 0.91f, 0.68f, 1f);
                Glow.color = new Color(1f, 0.86f, 0.5f, 0.3f);
            }

            if (phantom)
            {
                // Phantom and surplus never combine with queued or marked, so each of these blocks
                // paints over the plain state alone.
                Bg.color = TreeStyle.DiffAddFill;
                Ring.color = TreeStyle.DiffAddRing;
                Glow.color = TreeStyle.DiffAddGlow;
                if (Icon) Icon.color = painted ? new Color(0.88f, 1f, 0.9f, 1f) : new Color(0.74f, 0.96f, 0.78f, 0.95f);
                if (Dot) Dot.color = TreeStyle.DiffAddRing;
                if (Label) Label.color = new Color(0.8f, 0.97f, 0.83f);
            }
            // Cut nodes: red ring, ghosted art — what giving the point up would let go
            if (surplus)
            {
                Ring.color = TreeStyle.DiffDropRing;
                Glow.color = TreeStyle.DiffDropGlow;
                if (Icon) Icon.color = painted ? new Color(1f, 0.88f, 0.86f, 1f) : new Color(0.98f, 0.76f, 0.72f, 0.95f);
                if (Dot) Dot.color = TreeStyle.DiffDropRing;
                if (Label) Label.color = new Color(0.98f, 0.82f, 0.79f);
            }
            if (mark)
            {
                // Marked nodes keep their fill but take the danger ring and a strong red glow.
                Ring.color = UiKit.Danger;
                Glow.color = new Color(0.9f, 0.35f, 0.25f, 0.55f);
                if (Icon) Icon.color = new Color(1f, 0.75f, 0.7f);
            }

            // Broken nodes: red everywhere
            if (Node.Broken) { Bg.color = new Color(0.16f, 0.11f, 0.1f, 0.95f); Ring.color = new Color(0.78f, 0.34f, 0.24f, 1f); Glow.color = Color.clear; if (Icon) Icon.color = new Color(0.62f, 0.45f, 0.42f, 0.8f); if (Dot) Dot.color = new Color(0.62f, 0.45f, 0.42f, 0.8f); }

            // Portals carry their state in the art's tint and spin once taken.
            if (Node.Size == NodeSize.Portal)
            {
                // Portals show their state in the fill art's tint rather than the ring; the spin
                // only runs while taken.
                bool avail = state == State.Available;
                Bg.color = mark ? new Color(1f, 0.75f, 0.7f)
                    : queued ? new Color(1f, 0.95f, 0.8f)
                    : phantom ? new Color(0.76f, 0.88f, 1f)
                    : state == State.Locked ? new Color(0.72f, 0.72f, 0.74f) : Color.white;
                if (Spin != null) Spin.Awoken = state == State.Taken;
                if (Glow != null && !mark && !queued)
                {
                    if (phantom) Glow.color = TreeStyle.PhantomGlow;
                    else
                    {
                        var gt = TreeStyle.NodeGlowTaken;
                        // Portal glow alpha is 0.18 when taken, 0.099 when available and 0.06 when
                        // locked.
                        Glow.color = new Color(gt.r, gt.g, gt.b, state == State.Taken ? 0.18f : avail ? 0.18f * 0.55f : 0.06f);
                    }
                }
            }

            if (dim)
            {
                // When one image serves as both fill and ring, it is darkened once to 45%;
                // otherwise the fill drops to 30% and the ring to 22%.
                bool ringBg = Bg == Ring;
                Bg.color = Dark(Bg.color, ringBg ? 0.45f : 0.3f);
                if (!ringBg) Ring.color = Dark(Ring.color, 0.22f);
                Glow.color = Color.clear;
                if (Icon) Icon.color = Dark(Icon.color, 0.26f);
                if (Dot) Dot.color = Dark(Dot.color, 0.26f);
                // Dim labels always start from the locked colour, so the state colour never shows
                // through.
                if (Label) Label.color = Dark(new Color(0.6f, 0.58f, 0.52f), 0.5f);
                ShowHitLine(false);
            }
            else if (Window.Searching && Window.IsHit(Node.Id) && !queued && !mark && !Window.IsConfirming(Node.Id))
            {
                // Search hits lighten untaken rings to white; queued, marked and confirming nodes
                // keep their own look.
                if (state != State.Taken) Ring.color = Color.white;
                Glow.color = new Color(0.53f, 0.74f, 0.78f, Window.LowDetail ? 0.32f : 0.18f);
                ShowHitLine(true);
            }
            else ShowHitLine(false);

            ThemeStart();
            // Runs after the state is settled, so visibility follows this refresh.
            ApplyDetail();
        }

        /// <summary>
        /// A start view whose mark image is also its ring.
        /// </summary>
        bool IsStart => Mark != null && Mark == Ring;

        /// <summary>The class mark on the start: the class's badge once chosen, the plain mark otherwise.</summary>
        void ThemeStart()
        {
            if (!IsStart || !Themed) return;
            var art = ClassTheme.StartBadge;
            Mark.sprite = art ?? UiKit.StartMark;
            // The badge keeps its own colours: the tint turns grey at its brightest channel.
            if (art != null)
            {
                var mc = Mark.color;
                // Uses the brightest channel, so (0.9, 0.5, 0.2, 1) becomes grey (0.9, 0.9, 0.9,
                // 1) and the badge's own colours show through.
                float lum = Mathf.Max(mc.r, Mathf.Max(mc.g, mc.b));
                Mark.color = new Color(lum, lum, lum, mc.a);
            }
            // A visible glow takes the class's tint.
            if (Glow != null && Glow.color.a > 0) Glow.color = ClassTheme.Tint(Glow.color);
        }

        /// <summary>Darkens a colour, keeping its alpha.</summary>
        static Color Dark(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, c.a);

        /// <summary>The search contour: an outline that hugs the ring's shape, as a child of the node, so it
        /// zooms and moves along with it.</summary>
        void ShowHitLine(bool on)
        {
            // Turning the contour off only hides it, so the object is reused on the next hit.
            if (!on) { if (hitLine != null) hitLine.gameObject.SetActive(false); return; }
            if (hitLine == null)
            {
                // The outline comes from the ring's sprite at the moment it is built; later sprite
                // swaps do not rebuild it.
                var art = UiKit.ShapeOutline(Ring != null ? Ring.sprite : null, 8);
                if (art == null) return; // the ring art failed to load — nothing to hug
                var go = UiKit.Go("SearchContour", transform);
                hitLine = go.AddComponent<Image>();
                hitLine.sprite = art;
                // The contour ignores raycasts, so clicks still reach the node underneath.
                hitLine.raycastTarget = false;
                hitLine.preserveAspect = false;
                // hug the ring exactly, whatever shape it is
                var hr = hitLine.rectTransform; var rr = Ring.rectTransform;
                hr.anchorMin = rr.anchorMin; hr.anchorMax = rr.anchorMax; hr.pivot = rr.pivot;
                hr.offsetMin = rr.offsetMin; hr.offsetMax = rr.offsetMax;
                hitLine.transform.SetAsLastSibling();
                // the contour breathes
                hitBreath = go.AddComponent<SearchContourBreath>();
                hitBreath.Line = hitLine;
            }
            hitLine.gameObject.SetActive(true);
        }

        /// <summary>Level of detail: far zoom levels drop glows, shadows, badges and icons unless the node matters.</summary>
        public void ApplyDetail()
        {
            // Start views keep every part at all zoom levels.
            if (Mark != null) return;
            bool hit = Window.Searching && Window.IsHit(Node.Id);
            int lod = Window.Lod;
            // Search hits, queued, marked and taken nodes keep their glow and icon even at far
            // zoom.
            bool keep = hit || Window.IsPending(Node.Id) || Window.IsMarked(Node.Id) || state == State.Taken;
            Vis(Glow, lod == 0 || keep);
            // Shadows show at detail levels 0 and 1; glows only at 0 unless kept.
            Vis(Shadow, lod < 2);
            // The badge marks nodes you can act on: available ones, or taken ones still needing a
            // choice. It hides when queued or marked, and during a search unless the node is a
            // hit.
            Vis(AvailableBadge, lod < 2
                && (state == State.Available || state == State.Taken && Window.NeedsChoice(Node.Id))
                && !Window.IsPending(Node.Id) && !Window.IsMarked(Node.Id)
                && (!Window.Searching || hit));
            bool culled = lod >= 2 && !keep;
            // A socket whose icon sprite is null stays hidden even up close.
            Vis(Icon, !culled && (Node.Size != NodeSize.Socket || Icon == null || Icon.sprite != null));
            // A view whose fill and ring are one image never hides its ring here.
            if (Ring != null && Ring != Bg)
                Vis(Ring, !OwnFramed && !Window.ZoneFramed(Node.Id));
        }

        static void Vis(Graphic g, bool on)
        {
            // Writes only when the value changes.
            if (g != null && g.enabled != on) g.enabled = on;
        }

        void RefreshStart(bool queued, bool marked, bool dimmed, bool ghost = false)
        {
            Color gold = new Color(1f, 0.84f, 0.42f);
            switch (state)
            {
                case State.Available: Glow.color = new Color(gold.r, gold.g, gold.b, 0.22f); break;
                case State.Taken: Glow.color = new Color(gold.r, gold.g, gold.b, 1f); break;
                default: Glow.color = Color.clear; break;
            }
            if (ghost && state != State.Taken) Glow.color = new Color(TreeStyle.DiffAddRing.r, TreeStyle.DiffAddRing.g, TreeStyle.DiffAddRing.b, 0.55f);
            // A queued start pulses its glow alpha between 0.3 and 0.9 at 4 radians per second.
            if (queued) Glow.color = new Color(gold.r, gold.g, gold.b, 0.6f + 0.3f * Mathf.Sin(Time.unscaledTime * 4f));
            if (marked) Glow.color = new Color(0.95f, 0.35f, 0.25f, 0.9f);
            Mark.color = dimmed ? new Color(1f, 1f, 1f, 0.35f) : Color.white;
            // Dimming multiplies whatever glow was chosen by 0.3; for example a taken glow of
            // alpha 1 drops to 0.3.
            if (dimmed) Glow.color = new Color(Glow.color.r, Glow.color.g, Glow.color.b, Glow.color.a * 0.3f);
            if (Themed && ClassTheme.Active)
            {
                // The class's own start badge: swap the art and tint the glow — a marked start keeps
                // its red, a ghosted untaken start keeps its green.
                var badge = ClassTheme.StartBadge;
                if (badge != null) Mark.sprite = badge;
                // A marked start keeps its red and a ghosted untaken start keeps its green; every
                // other glow takes the class tint.
                if (!marked && !(ghost && state != State.Taken)) Glow.color = ClassTheme.Tint(Glow.color);
            }
        }

        /// <summary>The idle beat of an available node.</summary>
        public bool Breathes => Mark != null && state == State.Available && !hover;

        /// <summary>The idle breath driven by the tree's clock; start nodes keep their gold pulse.</summary>
        public void Pulse(float t)
        {
            // Only start views react; the glow alpha swings between 0 and 0.3 about every 2.1
            // seconds.
            if (Mark != null)
            {
                var s = new Color(1f, 0.84f, 0.42f, 0.15f + 0.15f * Mathf.Sin(t * 3f));
                Glow.color = Themed && Mark == Ring ? ClassTheme.Tint(s) : s;
            }
        }

        void OnDisable()
        {
            hover = false;
            // Resets the grow so a reused view comes back at normal size.
            transform.localScale = Vector3.one;
            // A pooled node that disables while hovered gives its hover back.
            if (Window != null && Node != null) Window.HoverNode(Node.Id, false);
        }

        /// <summary>The per-frame hover animation; false once the grow settles at rest or the node is inactive.</summary>
        public bool TickHover(float delta)
        {
            // An inactive view snaps to rest and reports that it is finished.
            if (!isActiveAndEnabled) { hover = false; transform.localScale = Vector3.one; return false; }
            float target = hover ? 1.06f : 1f;
            // Frame-rate-independent smoothing, with delta capped at 0.1 so a long frame cannot
            // jump past the target. At 60 fps k is about 0.307, so one step from 1 toward 1.06
            // reaches about 1.018.
            float k = 1f - Mathf.Exp(-22f * Mathf.Min(delta, 0.1f));
            float s = Mathf.Lerp(transform.localScale.x, target, k);
            // Snaps to the target within 0.001 and returns false, so the caller can stop ticking
            // this view.
            bool animating = Mathf.Abs(s - target) > 0.001f;
            transform.localScale = Vector3.one * (animating ? s : target);
            return animating;
        }

        public void OnPointerEnter(PointerEventData e)
        {
            hover = true;
            Window.MarkVisibleDirty();
            Window.HoverNode(Node.Id, true);
            Window.AnimateHover(this);
            transform.SetAsLastSibling(); // raises the label/rings of the node you point at above its neighbours
            Window.ShowTooltip(Node);     // name + description always shown for any node
        }

        public void OnPointerExit(PointerEventData e)
        {
            hover = false;
            Window.MarkVisibleDirty();
            Window.HoverNode(Node.Id, false);
            Window.AnimateHover(this);
            Window.ReleaseTooltip();
        }

        public void OnPointerClick(PointerEventData e)
        {
            // Other buttons, such as middle, pass both flags as false.
            Window.NodeClicked(Node, e.button == PointerEventData.InputButton.Left, e.button == PointerEventData.InputButton.Right);
        }
    }
}
