/*
 * Draws one tree node and handles input on the map behind it. NodeView.Refresh asks its TreeWindow
 * whether the node is held, queued, awaiting confirmation, planned or a search hit, and sorts it
 * into one of three states. It then paints frames, icons and colours in a fixed order where later
 * rules override earlier ones, and ends with ApplyDetail, which switches parts on or off for the
 * window's detail level. Start markers leave that path early for their own halo, which Pulse can
 * animate while Breathes holds. PanZoom forwards drags, wheel turns and background clicks to the
 * same window.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace PassiveTree.UI
{
    // One node of the tree: colours by state, search and plan marks, hover lift and clicks.
    public class NodeView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        /// <summary>
        /// The node this view paints; Refresh and the pointer handlers read its Id, Size and
        /// options, so it must be set before either runs.
        /// </summary>
        public Node Node;
        public Image Bg;     // frame graphic
        public Image Ring;   // selection ring (on keystones Bg doubles as this)
        public Image Icon;
        public Image Dot;    // center core (small/notable)
        public Image Glow;
        public Image Mark;   // start marker, null on ordinary nodes
        /// <summary>
        /// Both are used only through Vis in ApplyDetail and the socket alpha loop, so a null here
        /// simply skips them.
        /// </summary>
        public Image Shadow, AvailableBadge;    // drop shadow and own available halo, null on old packages
        public Image MasteryMark;               // specialisation watermark, null on old packages
        public Image MasteryBack;               // flat plate behind mastery, null on old packages
        public bool Framed;               // artwork frames, not plain circles
        public Image SocketBack;          // flat plate behind a socket
        public Image JewelFree;           // jewel's own frame, null on old packages
        /// <summary>
        /// Only checked against null: a non-null value sends the mastery plate through the
        /// held-state rule instead of the MasteryLit rule.
        /// </summary>
        public string CraftHalo;
        public TextMeshProUGUI Label;
        public TreeWindow Window;
        /// <summary>
        /// Filled on the first mastery-notable refresh from the current Icon sprite, so the plain
        /// icon can come back when no chosen effect has a seal.
        /// </summary>
        public Sprite BaseIcon;             // the notable's own icon, for colour-led faces
        public PortalSpin Spin;             // turns the vortex in its swirl colour

        /// <summary>
        /// Fill for hollow plates in the Available and Locked states.
        /// </summary>
        static readonly Color DarkFill = TreeStyle.DarkFill;

        // Whose frame does a jewel socket carry: its own (free) or the slot's (in a tree).
        bool OwnFramed => Node.Size == NodeSize.Socket && JewelFree != null && JewelFree.enabled;

        /// <summary>
        /// Every colour rule below starts from one of these three values; queue, plan, mark and
        /// search overlays are then layered on top.
        /// </summary>
        enum State { Locked, Available, Taken }

        /// <summary>
        /// Set by Refresh (and for start markers by the gate rules); ApplyDetail and Breathes read
        /// the value it left.
        /// </summary>
        State state;
        /// <summary>
        /// Set by pointer enter and exit, and cleared whenever the view is disabled; TickHover
        /// reads it to pick the target scale.
        /// </summary>
        bool hover;

        // Border colour of a node's attribute.
        public static Color AttrColour(Node n, int choice)
        {
            // Maps the attribute index to a border colour: 1 is reddish, 0 is greenish, and any
            // other value, negative ones included, falls to blue.
            switch (UiKit.AttributeOf(n, choice))
            {
                case 1: return new Color(0.85f, 0.34f, 0.30f);
                case 0: return new Color(0.51f, 0.78f, 0.42f);
                default: return new Color(0.42f, 0.62f, 0.92f);
            }
        }

        /// <summary>
        /// Recomputes every colour and sprite from the window's current status, so it must be
        /// called again after any change to held, queued, planned or search state.
        /// </summary>
        public void Refresh(Progress p)
        {
            var model = Window.Model;
            bool taken = model.IsHeld(Node.Id) || Window.LooksHeld(Node.Id);   // class start shows at once
            bool queued = Window.IsPending(Node.Id);
            bool confirm = Window.IsConfirmWaiting(Node.Id);
            // Priority: a held node awaiting confirmation counts as Available, not Taken; a queued
            // node is always Taken; otherwise confirmation or CanQueue gives Available, and
            // anything else is Locked.
            state = (taken && !confirm) || queued ? State.Taken
                  : confirm || Window.CanQueue(Node) ? State.Available
                  : State.Locked;
            Color nc = Window.NodeTint(Node);    // the node's colour: rarity, or attribute
            // Holds the negation of Node.IsSmall; it is used only in the Taken glow, where true
            // picks alpha 0.18 over 0.12.
            bool small = !Node.IsSmall;
            bool marked = Window.IsMarked(Node.Id);
            bool phantom = Window.IsPhantom(Node.Id);
            // A planned addition: a node on the plan that is neither held, queued nor marked.
            bool heldPhantom = phantom && !taken && !queued && !marked;
            bool surplus = Window.IsSurplus(Node.Id) && !queued && !marked;
            // While jewel focus is on, every node that is not a hit is dimmed; otherwise the
            // search policy decides from the hit, held, queued and marked flags.
            bool dim = Window.JewelFocus ? !Window.IsHit(Node.Id)
                     : SearchVisualPolicy.DimNode(Window.Searching, Window.IsHit(Node.Id),
                                                   taken, queued, marked);
            // Diff dimming is waived for queued, marked, planned-addition and surplus nodes so
            // those overlays stay readable.
            dim = dim || (Window.DimForDiff(Node.Id) && !queued && !marked && !heldPhantom && !surplus);
            // Start markers keep their own, simpler treatment.
            if (Mark != null)
            {
                // With free gates outside craft mode, a start is Taken once its gate was started;
                // otherwise it is Available only while the gate count is under p.GateLimit and
                // this node is the gate of the shown path.
                if (!Window.CraftMode && Tree.FreeGates) state = Window.GateStartedAfterPending(Node.Id)
                    ? State.Taken
                    : Window.GatesAfterPending() < p.GateLimit && TreePaths.GateOf(TreePaths.Shown) == Node.Id
                        ? State.Available : State.Locked;
                // Confirmation always wins, so a start awaiting it stays clickable whatever the
                // gate rules said.
                if (confirm) state = State.Available;
                // Returns before the general colouring, so a start marker never gets frames,
                // overlays, the search outline or ApplyDetail.
                RefreshStart(queued, marked, dim, heldPhantom);
                return;
            }
            // Artwork frames swap their sprite with the state.
            if (Framed)
            {
                // Frame index: 2 for Taken or a planned addition, 1 for Available, 0 for Locked.
                int plate = state == State.Taken || heldPhantom ? 2 : state == State.Available ? 1 : 0;
                // Mastery notables fall back to the plain frame for their size when no special
                // frame is returned.
                Ring.sprite = Node.IsMasteryNotable
                    ? (UiKit.MasteryNotableFrame(plate) ?? UiKit.NodeFrame(Node.Size, plate))
                    : UiKit.NodeFrame(Node.Size, plate);
            }
            // Specialisation plate: lit once held.
            if (CraftHalo != null)
            {
                // With CraftHalo set, mastery notables light by MasteryLit, and all other nodes
                // light when Taken or when they look held.
                MasteryBacks.Paint(MasteryBack, Node, Node.IsMasteryNotable
                    ? Window.MasteryLit(Node.Id) || heldPhantom
                    : state == State.Taken || Window.LooksHeld(Node.Id) || heldPhantom);
            }
            else if (MasteryMark != null || MasteryBack != null)
            {
                bool lit = Window.MasteryLit(Node.Id) || heldPhantom;
                if (MasteryMark != null) MasteryMark.sprite = UiKit.NodeFrame(NodeSize.Mastery, lit ? 2 : 0);
                MasteryBacks.Paint(MasteryBack, Node, lit);
                // A taken notable shows the seal of its chosen effect.
                if (Icon != null && !Window.CraftMode && Node.IsMasteryNotable)
                {
                    // Captured only once, before the first seal replaces it.
                    if (BaseIcon == null) BaseIcon = Icon.sprite;
                    int from = Window.LitChoice(Node.Id);
                    // The chosen index must fall inside Options; a negative or out-of-range choice
                    // gives no seal, and the node falls back to BaseIcon.
                    Sprite seal = from >= 0 && Node.Options != null && from < Node.Options.Count
                        ? UiKit.IconByKey(Node.Options[from].Icon) : null;
                    seal = seal ?? BaseIcon;
                    // The sprite is written only when it changes, which avoids needless graphic
                    // updates on every refresh.
                    if (seal != null && Icon.sprite != seal) Icon.sprite = seal;
                }
            }

            // Craft mode: the crafted node's own icon.
            if (Window.CraftMode && Icon != null)
            {
                // Because the branches below are chained with else, craft mode skips the socket
                // and travel icon updates whenever the node has an icon.
                var sprite = Window.CraftIcon(Node);
                if (sprite != null && Icon.sprite != sprite) Icon.sprite = sprite;
            }

            // Jewel sockets: empty seal, or the seated jewel's own icon and frame.
            else if (Node.Size == NodeSize.Socket && Icon != null)
            {
                // Only a held socket shows a seated jewel; otherwise SocketIconOf is given null.
                var seated = taken ? Jewels.Shown(Node.Id) : null;
                var sprite = Jewels.SocketIconOf(seated);
                // The jewel draws its own frame only when it asks to and an icon sprite exists;
                // then the icon moves into JewelFree and the socket's own parts are hidden.
                bool free = seated != null && seated.OwnFrame && sprite != null;
                if (Icon.sprite != (free ? null : sprite)) Icon.sprite = free ? null : sprite;
                Icon.enabled = !free && sprite != null;
                // The seated jewel carries its own frame: the socket's frame and
                // plate step aside.
                if (JewelFree != null)
                {
                    JewelFree.sprite = free ? sprite : null;
                    JewelFree.enabled = free;
                    // Re-applied on every refresh, so JewelFree stays above the socket plate even
                    // after siblings are added.
                    JewelFree.transform.SetAsLastSibling();   // above the plate, not under it
                }
                if (SocketBack != null) SocketBack.enabled = !free;
                if (Ring != null) Ring.enabled = !free;
                // Hidden through renderer alpha rather than enabled, so the colours set further
                // down are kept but not seen.
                foreach (var g in new Graphic[] { Bg, Shadow, Glow })
                    if (g != null) g.canvasRenderer.SetAlpha(free ? 0f : 1f);
            }
            // Travel nodes wear their shown choice's icon.
            else if (Node.Size == NodeSize.Travel && Icon != null)
            {
                // The displayed choice is the held choice, else the pending one, else -1; a queued
                // node without a pending choice uses DefaultChoice.
                int shown = taken ? model.ChoiceOf(Node.Id)
                    : queued ? Window.PendingChoiceOf(Node.Id) : -1;
                if (queued && !taken && shown < 0) shown = Node.DefaultChoice;
                Icon.sprite = UiKit.AttributeIcon(Node, shown);
            }
            // Painted icons are tinted white or light grey in the state rules below, so their own
            // colours survive; other icons take the node colour.
            bool gold = UiKit.IsPainted(Icon != null ? Icon.sprite : null);

            switch (state)
            {
                case State.Available:
                    Bg.color = DarkFill;   // hollow: no coloured plate behind it
                    Ring.color = Framed ? Color.white : nc;
                    // Blends the node colour 60/40 with white; for the reddish attribute colour
                    // (0.85, 0.34, 0.30) this gives (0.91, 0.604, 0.58).
                    if (Icon) Icon.color = gold ? Color.white
                        : new Color(nc.r * 0.6f + 0.4f, nc.g * 0.6f + 0.4f, nc.b * 0.6f + 0.4f, 0.95f);
                    if (Dot) Dot.color = new Color(nc.r, nc.g, nc.b, 0.9f);
                    Glow.color = new Color((Framed ? TreeStyle.NodeGlowAvail : nc).r, (Framed ? TreeStyle.NodeGlowAvail : nc).g, (Framed ? TreeStyle.NodeGlowAvail : nc).b, 0.04f);
                    // An optional style colour; when present, it replaces the ring (on plain
                    // nodes), the glow and the dot.
                    if (TreeStyle.AvailableMark is Color am)
                    {
                        if (!Framed) Ring.color = am;
                        Glow.color = new Color(am.r, am.g, am.b, 0.22f);
                        if (Dot) Dot.color = am;
                    }
                    break;
                case State.Taken:
                    // The plate takes 42% of the node colour, so held nodes read as filled while
                    // the other states stay dark.
                    Bg.color = new Color(nc.r * 0.42f, nc.g * 0.42f, nc.b * 0.42f);
                    Ring.color = Framed ? Color.white : UiKit.Gold;
                    // The debug tint is overridden again below when TakenMark is set and the node
                    // is not framed.
                    if (!Window.CraftMode && p.DebugNodes.Contains(Node.Id)) Ring.color = TreeStyle.DebugTint;
                    if (Icon) Icon.color = gold ? Color.white : new Color(1f, 0.97f, 0.88f);
                    if (Dot) Dot.color = new Color(1f, 0.95f, 0.80f);
                    Glow.color = new Color((Framed ? TreeStyle.NodeGlowTaken : nc).r, (Framed ? TreeStyle.NodeGlowTaken : nc).g, (Framed ? TreeStyle.NodeGlowTaken : nc).b, small ? 0.18f : 0.12f);
                    if (TreeStyle.TakenMark is Color tm)
                    {
                        if (!Framed) Ring.color = tm;
                        // 1.4 times the default glow alphas: 0.18 × 1.4 = 0.252 and 0.12 × 1.4 =
                        // 0.168.
                        Glow.color = new Color(tm.r, tm.g, tm.b, small ? 0.252f : 0.168f);
                    }
                    break;
                default: // locked
                    Bg.color = DarkFill;
                    Ring.color = Framed ? new Color(0.70f, 0.76f, 0.80f, 1f) : TreeStyle.LockedRing;
                    if (Icon) Icon.color = gold ? new Color(0.68f, 0.68f, 0.68f, 1f)
                        : new Color(0.62f, 0.61f, 0.58f, 0.6f);
                    if (Dot) Dot.color = new Color(0.40f, 0.39f, 0.37f);
                    Glow.color = Color.clear;
                    break;
            }
            if (Label) Label.color = state == State.Locked ? new Color(0.6f, 0.58f, 0.52f)
                                                           : new Color(0.95f, 0.92f, 0.82f);

            // The overlays from here on run in order, so a later one wins: queued, then planned
            // addition, surplus, marked, broken, and portal for the plate.
            if (queued)   // queued: a warm ring
            {
                Bg.color = new Color(nc.r * 0.3f, nc.g * 0.3f, nc.b * 0.3f, 0.9f);
                Ring.color = new Color(1f, 0.91f, 0.68f, 1f);
                Glow.color = new Color(1f, 0.86f, 0.50f, 0.3f);
            }

            // Planned addition: a node the plan holds but you do not (yet) have.
            if (heldPhantom)
            {
                // heldPhantom already excludes queued and marked nodes, so this block never fights
                // those two.
                Bg.color = TreeStyle.DiffAddFill;
                Ring.color = TreeStyle.DiffAddRing;
                Glow.color = TreeStyle.DiffAddGlow;
                if (Icon) Icon.color = gold ? new Color(0.88f, 1f, 0.90f, 1f) : new Color(0.74f, 0.96f, 0.78f, 0.95f);
                if (Dot) Dot.color = TreeStyle.DiffAddRing;
                if (Label) Label.color = new Color(0.80f, 0.97f, 0.83f);
            }
            if (surplus)   // planned removal: a held node the plan drops
            {
                Ring.color = TreeStyle.DiffDropRing;
                Glow.color = TreeStyle.DiffDropGlow;
                if (Icon) Icon.color = gold ? new Color(1f, 0.88f, 0.86f, 1f) : new Color(0.98f, 0.76f, 0.72f, 0.95f);
                if (Dot) Dot.color = TreeStyle.DiffDropRing;
                if (Label) Label.color = new Color(0.98f, 0.82f, 0.79f);
            }
            if (marked)
            {
                Ring.color = UiKit.Danger;
                Glow.color = new Color(0.9f, 0.35f, 0.25f, 0.55f);
                if (Icon) Icon.color = new Color(1f, 0.75f, 0.7f);
            }
            // Comes after the queue, plan and mark colours, so a broken node keeps its dull red
            // even when marked.
            if (Node.Broken)
            {
                // Broken node: dull red, no glow.
                Bg.color = new Color(0.16f, 0.11f, 0.10f, 0.95f);
                Ring.color = new Color(0.78f, 0.34f, 0.24f, 1f);
                Glow.color = Color.clear;
                if (Icon) Icon.color = new Color(0.62f, 0.45f, 0.42f, 0.8f);
                if (Dot) Dot.color = new Color(0.62f, 0.45f, 0.42f, 0.8f);
            }
            if (Node.Size == NodeSize.Portal)
            {
                bool availablePortal = state == State.Available;
                // Portals replace the plate colour outright with a tint chosen by mark, queue,
                // plan or lock, in that priority.
                Bg.color = marked ? new Color(1f, 0.75f, 0.70f) : queued ? new Color(1f, 0.95f, 0.80f)
                    : heldPhantom ? new Color(0.76f, 0.88f, 1f)
                    : state == State.Locked ? new Color(0.72f, 0.72f, 0.74f) : Color.white;
                // Swirl: awake once held and still otherwise.
                if (Spin != null) Spin.Awoken = state == State.Taken;
                // Marked and queued portals keep the glow that those overlays set above.
                if (Glow != null && !marked && !queued)
                {
                    if (heldPhantom) Glow.color = TreeStyle.PhantomGlow;
                    else
                    {
                        Color pg = TreeStyle.NodeGlowTaken;
                        Glow.color = new Color(pg.r, pg.g, pg.b,
                            state == State.Taken ? 0.18f : availablePortal ? 0.09900001f : 0.06f);
                    }
                }
            }

            // Dimming runs last and scales the colours already chosen, so every earlier overlay
            // stays visible in darker form.
            if (dim)
            {
                // When Bg and Ring are the same Image, it is darkened once at 0.45 and the ring
                // step is skipped, so it is not darkened twice.
                bool plain = Bg == Ring;
                Bg.color = Dark(Bg.color, plain ? 0.45f : 0.30f);
                if (!plain) Ring.color = Dark(Ring.color, 0.22f);
                Glow.color = Color.clear;
                if (Icon) Icon.color = Dark(Icon.color, 0.26f);
                if (Dot) Dot.color = Dark(Dot.color, 0.26f);
                // The label is reset to the locked colour and halved, whatever colour an earlier
                // overlay set.
                if (Label) Label.color = Dark(new Color(0.6f, 0.58f, 0.52f), 0.5f);
                ShowHitLine(false);
            }
            else if (Window.Searching && Window.IsHit(Node.Id)
                     && !queued && !marked && !Window.IsConfirming(Node.Id))
            {
                // Search match: white ring, teal glow and the outline.
                if (state != State.Taken) Ring.color = Color.white;
                // Low detail raises the teal glow from 0.18 to 0.32 alpha.
                Glow.color = new Color(0.53f, 0.74f, 0.78f, Window.LowDetail ? 0.32f : 0.18f);
                ShowHitLine(true);
            }
            else ShowHitLine(false);
            // Runs after colouring so visibility follows the state set above.
            ApplyDetail();
        }

        /// <summary>
        /// Scales RGB and keeps alpha: white with k = 0.3 becomes (0.3, 0.3, 0.3, 1).
        /// </summary>
        static Color Dark(Color c, float k) { return new Color(c.r * k, c.g * k, c.b * k, c.a); }

        // A search match gets an outline of the node's own frame, drawn above the icon.
        Image hitLine;
        /// <summary>
        /// Attached together with hitLine and given it as its Line.
        /// </summary>
        SearchContourBreath hitBreath;

        /// <summary>
        /// Builds the outline lazily on first use and afterwards only toggles its GameObject.
        /// </summary>
        void ShowHitLine(bool on)
        {
            if (!on)
            {
                if (hitLine != null) hitLine.gameObject.SetActive(false);
                return;
            }
            if (hitLine == null)
            {
                // If no outline sprite comes back, nothing is created and the next call tries
                // again.
                var sprite = UiKit.ShapeOutline(Ring != null ? Ring.sprite : null, 8);
                if (sprite == null) return;   // nothing to outline
                var go = UiKit.Go("SearchContour", transform);
                hitLine = go.AddComponent<Image>();
                hitLine.sprite = sprite;
                hitLine.raycastTarget = false;
                hitLine.preserveAspect = false;
                var rt = hitLine.rectTransform;
                // Copies Ring's anchors, pivot and offsets so the outline covers exactly the same
                // rectangle as the frame.
                var outer = Ring.rectTransform;
                rt.anchorMin = outer.anchorMin;
                rt.anchorMax = outer.anchorMax;
                rt.pivot = outer.pivot;
                rt.offsetMin = outer.offsetMin;
                rt.offsetMax = outer.offsetMax;
                hitLine.transform.SetAsLastSibling();   // above the icon
                hitBreath = go.AddComponent<SearchContourBreath>();
                hitBreath.Line = hitLine;
            }
            hitLine.gameObject.SetActive(true);
        }

        // What the detail level takes away. A signalled node keeps its glow.
        public void ApplyDetail()
        {
            // Start markers are skipped because RefreshStart alone handles their look.
            if (Mark != null) return;   // start markers: no detail decorations
            bool matched = Window.Searching && Window.IsHit(Node.Id);
            int lod = Window.Lod;
            // A signalled node (search hit, queued, marked or taken) keeps its glow and face at
            // every detail level.
            bool signal = matched || Window.IsPending(Node.Id) || Window.IsMarked(Node.Id)
                          || state == State.Taken;
            // At Lod 0 every glow shows; above it, only signalled nodes keep theirs.
            Vis(Glow, lod == 0 | signal);
            Vis(Shadow, lod < 2);
            Vis(AvailableBadge, lod < 2 && state == State.Available
                && !Window.IsPending(Node.Id) && !Window.IsMarked(Node.Id)
                && (!Window.Searching || matched));
            bool faceHidden = lod >= 2 && !signal;   // at the limit, inert faces go too
            // A socket with no icon sprite keeps its icon hidden, matching the socket branch of
            // Refresh.
            Vis(Icon, !faceHidden && (Node.Size != NodeSize.Socket || Icon == null || Icon.sprite != null));
            // Hidden while a seated jewel draws its own frame or the window frames the zone; this
            // is skipped when Ring is also Bg, so the plate never disappears.
            if (Ring != null && Ring != Bg) Vis(Ring, !OwnFramed && !Window.ZoneFramed(Node.Id));
        }

        /// <summary>
        /// Writes enabled only on a change, so repeated refreshes leave untouched graphics alone.
        /// </summary>
        static void Vis(Graphic g, bool on) { if (g != null && g.enabled != on) g.enabled = on; }

        // Start: a steady or pulsing halo for the state, queue and mark.
        void RefreshStart(bool queued, bool marked, bool dimmed, bool ghost = false)
        {
            Color gold = new Color(1f, 0.84f, 0.42f);
            switch (state)
            {
                case State.Available: Glow.color = new Color(gold.r, gold.g, gold.b, 0.22f); break;
                case State.Taken: Glow.color = new Color(gold.r, gold.g, gold.b, 1f); break;
                default: Glow.color = Color.clear; break;
            }
            // A planned start that is not held shows the plan's addition colour at 0.55 alpha.
            if (ghost && state != State.Taken)
                Glow.color = new Color(TreeStyle.DiffAddRing.r, TreeStyle.DiffAddRing.g, TreeStyle.DiffAddRing.b, 0.55f);
            // The pulse is sampled only when Refresh runs: sin of +1 gives alpha 0.9 and −1 gives
            // 0.3.
            if (queued) Glow.color = new Color(gold.r, gold.g, gold.b, 0.6f + 0.3f * Mathf.Sin(Time.unscaledTime * 4f));
            if (marked) Glow.color = new Color(0.95f, 0.35f, 0.25f, 0.9f);
            // Dimming fades the marker to 35% and cuts the glow alpha to 30% of whatever was
            // chosen above.
            Mark.color = dimmed ? new Color(1f, 1f, 1f, 0.35f) : Color.white;
            if (dimmed)
                Glow.color = new Color(Glow.color.r, Glow.color.g, Glow.color.b, Glow.color.a * 0.3f);
        }

        // Available start markers breathe while not hovered.
        public bool Breathes => Mark != null && state == State.Available && !hover;

        /// <summary>
        /// Acts only on start markers; for other nodes the call does nothing.
        /// </summary>
        public void Pulse(float t)
        {
            if (Mark != null)
            {
                // Breathing cue, not a blink.
                Glow.color = new Color(1f, 0.84f, 0.42f, 0.15f + 0.15f * Mathf.Sin(t * 3f));
                return;
            }
        }

        // A node can hide without losing the pointer: release hover residue here.
        void OnDisable()
        {
            hover = false;
            transform.localScale = Vector3.one;
            // Guarded so that a view disabled with Window or Node unset skips the hover notice.
            if (Window != null && Node != null) Window.HoverNode(Node.Id, false);
        }

        // Hover scaling, driven by the window's own Update; returns whether it is still moving.
        public bool TickHover(float delta)
        {
            // An inactive view snaps back to scale 1 and reports it has stopped, so it needs no
            // further ticks.
            if (!isActiveAndEnabled)
            {
                hover = false;
                transform.localScale = Vector3.one;
                return false;
            }
            float target = hover ? 1.06f : 1f;
            // Frame-rate-independent easing with delta capped at 0.1 s: at 0.016 s the step covers
            // about 30% of the gap, taking 1 toward 1.06 to about 1.018.
            float now = Mathf.Lerp(transform.localScale.x, target, 1f - Mathf.Exp(-22f * Mathf.Min(delta, 0.1f)));
            bool live = Mathf.Abs(now - target) > 0.001f;
            // Within 0.001 of the target it snaps exactly and returns false, ending the animation.
            transform.localScale = Vector3.one * (live ? now : target);
            return live;
        }

        public void OnPointerEnter(PointerEventData e)
        {
            hover = true; Window.MarkVisibleDirty(); Window.HoverNode(Node.Id, true);
            // Moving the node to last sibling draws the enlarged node above its neighbours.
            Window.AnimateHover(this); transform.SetAsLastSibling();
            Window.ShowTooltip(Node);
        }

        public void OnPointerExit(PointerEventData e)
        {
            hover = false; Window.MarkVisibleDirty(); Window.HoverNode(Node.Id, false);
            Window.AnimateHover(this);
            Window.ReleaseTooltip();
        }

        public void OnPointerClick(PointerEventData e)
        {
            // Left and right clicks are passed as flags; any other button sends both as false.
            Window.NodeClicked(Node, e.button == PointerEventData.InputButton.Left, e.button == PointerEventData.InputButton.Right);
        }
    }

    // Wheels zoom, drags pan.
    public class PanZoom : MonoBehaviour, IDragHandler, IScrollHandler, IPointerClickHandler
    {
        /// <summary>
        /// Must be set before input arrives; every handler calls it directly.
        /// </summary>
        public TreeWindow window;
        public void OnDrag(PointerEventData e) { window.Pan(e.delta); }
        /// <summary>
        /// Only the vertical wheel component is used for zoom.
        /// </summary>
        public void OnScroll(PointerEventData e) { window.Zoom(e.scrollDelta.y); }
        // A click on the map leaves the search field and hides the tooltip.
        public void OnPointerClick(PointerEventData e)
        {
            window.FocusSearch(false);
            window.HideTooltip();
        }
    }
}
