/*
 * Holds the tree window's small builders and view types. The builders make panel sections, payment
 * pills, glyphs, bonus rows, search text and mod buckets, and most take their working state
 * through a ref struct. The view classes send hover and clicks back to the window, and the holder
 * classes keep widgets for tiles, crafting nodes, badges and jewel zones. Two Harmony patches hook
 * the game: one keeps the socket tooltip on the pointer and places the damage panel, the other
 * clears crafting debug flags when a different local player spawns. CraftKeeper runs crafting mode
 * each frame, and JewelZoneGraphic supplies the shared mask, palette and noise for the jewel zone
 * graphics.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using Selnotix.Api;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost
    {
        /// <summary>
        /// Creates a child of root with the given anchor, pivot and size at zero offset. When
        /// surface is true, a stretched sliced backdrop fills the section and takes raycasts, so
        /// clicks on its empty parts stop at the section instead of reaching what lies below.
        /// </summary>
        private RectTransform Section(string name, Vector2 anchor, Vector2 pivot, Vector2 size, bool surface = true)
        {
            var rt = UiKit.Rect(UiKit.Go(name, root.transform), anchor, Vector2.zero, size, pivot);
            if (surface)
            {
                var s = UiKit.Image(rt, "Surface", RefinedUI.Utility, Color.white, Image.Type.Sliced);
                s.preserveAspect = false;
                s.raycastTarget = true;
                UiKit.Stretch(s.gameObject, 0, 0, 0, 0);
            }
            return rt;
        }

        /// <summary>
        /// Searches a.buckets in order for an exact title match and returns that list. On a miss it
        /// appends a new empty list under the title and returns it, so later calls with the same
        /// title fill the same list, and buckets keep the order in which titles first appeared.
        /// </summary>
        private List<Mod> Bucket(string title, ref erg a)
        {
            foreach (var b in a.buckets) if (b.title == title) return b.mods;
            var l = new List<Mod>();
            a.buckets.Add((title, l));
            return l;
        }

        /// <summary>
        /// Adds one bonus row for the held weapon's shot modifier. The label says reload for
        /// crossbows and draw for everything else.
        /// </summary>
        private void ShotRow(ref float yy, bool z, ref erg a)
        {
            var t = string.Format(a.held.m_shared.m_skillType == Skills.SkillType.Crossbows
                    ? L.Id("ui.tree.reload-with", "Reload with {0}") : L.Id("ui.tree.draw-with", "Draw with {0}"),
                Localization.instance.Localize(a.held.m_shared.m_name));
            // The sign comes from a.shot and the size is shown as a percent with at most one
            // decimal. For example, -0.125 gives "−12.5%" in the bad colour, and 0 counts as
            // positive and shows "+0%". a.row++ moves the row index on for the next row, and
            // shotShown tells the caller that this row was written.
            BonusRow(a.row++, "   " + t, (a.shot >= 0 ? "+" : "−") + (Mathf.Abs(a.shot) * 100f).ToString("0.#") + "%",
                a.shot >= 0 ? RefinedUI.Good : Hex(CBad), ref yy, a.width, z);
            a.shotShown = true;
        }

        /// <summary>
        /// Builds a 108 by 30 button in the pay strip, anchored left and placed x units from the
        /// strip's left edge, for either coins or eyes. It returns the background and hands back
        /// the empty cost label through label, so the caller can fill in the price later.
        /// </summary>
        private Image PayPill(bool coins, float x, out TextMeshProUGUI label)
        {
            Progress.RespecPay pay = coins ? Progress.RespecPay.Coins : Progress.RespecPay.Eyes;
            var bg = UiKit.Image(payStrip.transform, coins ? "StripCoins" : "StripEyes", RefinedUI.Row("normal"), Color.white, Image.Type.Sliced);
            bg.preserveAspect = false;
            bg.raycastTarget = true;
            UiKit.Rect(bg.gameObject, new Vector2(0, 0.5f), new Vector2(x, 0), new Vector2(108, 30), new Vector2(0, 0.5f));
            var icon = UiKit.Image(bg.transform, "Icon", UiKit.Icon(coins ? "item:Coins" : "item:GreydwarfEye"));
            icon.raycastTarget = false;
            UiKit.Rect(icon.gameObject, new Vector2(0, 0.5f), new Vector2(16, 0), new Vector2(20, 20));
            label = UiKit.Text(bg.transform, "Cost", "", 13, RowTitleC, TextAlignmentOptions.Left);
            // Leaves 30 units free on the left so the text clears the icon. Auto-sizing between 10
            // and 13 with no wrapping makes long costs shrink instead of breaking onto a second
            // line.
            UiKit.Stretch(label.gameObject, 30, 6, 2, 2);
            label.enableAutoSizing = true;
            label.fontSizeMin = 10;
            label.fontSizeMax = 13;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            var btn = bg.gameObject.AddComponent<Button>();
            btn.targetGraphic = bg;
            btn.transition = Selectable.Transition.ColorTint;
            var c = btn.colors;
            c.highlightedColor = new Color(1f, 0.96f, 0.86f);
            c.pressedColor = new Color(0.7f, 0.7f, 0.65f);
            c.fadeDuration = 0.1f;
            btn.colors = c;
            // The pick sound plays only when the payment choice actually changes. Both refreshes
            // still run when the pill that is already selected is clicked again.
            btn.onClick.AddListener(() => {
                if (Progress.PayWith != pay) Sfx.Pick();
                Progress.PayWith = pay;
                RefreshPayChoice();
                Refresh();
            });
            return bg;
        }

        /// <summary>
        /// Adds the English text to the search haystack and, when the localized text differs, the
        /// translation as well, each on its own line, so a search matches either language. Null or
        /// empty English adds nothing, and a translation equal to the English is not added twice.
        /// </summary>
        private static void AddHay(string key, string en, ref eqj a)
        {
            if (string.IsNullOrEmpty(en)) return;
            a.hay.Append(en).Append('\n');
            var t = L.Id(key, en);
            if (t != en) a.hay.Append(t).Append('\n');
        }

        /// <summary>
        /// Places a square image of the given size at the given offset from a.root's centre.
        /// Raycasts are off so the glyph never takes clicks, and preserveAspect keeps non-square
        /// sprites from stretching.
        /// </summary>
        private static Image Glyph(string name, Sprite sp, float size, Vector2 at, Color col, ref eql a)
        {
            var img = UiKit.Image(a.root.transform, name, sp, col, Image.Type.Simple);
            UiKit.Rect(img.gameObject, new Vector2(0.5f, 0.5f), at, new Vector2(size, size));
            img.raycastTarget = false;
            img.preserveAspect = true;
            return img;
        }

        /// <summary>
        /// Groups part of the tree under separate canvases for links and for nodes, together with
        /// the views it owns and its bounds.
        /// </summary>
        private class Tile
        {
            public GameObject Links_;
            public GameObject Nodes_;
            public LinkMesh Body, Halo;
            public Rect Bounds;
            public bool Dirty;
            public bool On = true;
            public int Lod = -1;
            public Canvas LinksCanvas, NodesCanvas;
            public GraphicRaycaster NodesRay;
            public readonly List<NodeView> Nodes = new List<NodeView>();
            public readonly List<LinkView> Links = new List<LinkView>();

            /// <summary>
            /// Shows or hides the tile by switching its canvases and raycaster instead of the
            /// GameObjects. Null members are skipped, so a tile that is only partly built can still
            /// be toggled. Turning off NodesRay stops hidden nodes from receiving pointer events.
            /// </summary>
            public void Show(bool on)
            {
                On = on;
                if (LinksCanvas != null) LinksCanvas.enabled = on;
                if (NodesCanvas != null) NodesCanvas.enabled = on;
                if (NodesRay != null) NodesRay.enabled = on;
            }
        }
        /// <summary>
        /// Sends pointer enter, exit and click to callbacks that can be assigned. Clicks fire for
        /// the left button only, and callbacks that are not set are ignored.
        /// </summary>
        private class HoverShow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
        {
            public Action Enter, Exit, Click;
            public void OnPointerEnter(PointerEventData e) { Enter?.Invoke(); }
            public void OnPointerExit(PointerEventData e) { Exit?.Invoke(); }
            public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) Click?.Invoke(); }
        }
        [HarmonyPatch(typeof(UITooltip), "LateUpdate")]
        private static class SocketTipFollow
        {
            /// <summary>
            /// Runs before every UITooltip LateUpdate. For the window's socket tooltip only, and
            /// only when an anchor exists, it moves the anchor to the pointer so the tooltip
            /// follows the cursor.
            /// </summary>
            static void Prefix(UITooltip __instance)
            {
                var w = Instance;
                if (w == null || w.socketTip == null || __instance != w.socketTip || w.socketAnchor == null) return;
                w.socketAnchor.position = ZInput.pointerPosition;
            }
            /// <summary>
            /// Runs after the tooltip has updated. While a socket is being trailed, it places the
            /// damage panel against the tooltip's final position for that frame.
            /// </summary>
            static void Postfix(UITooltip __instance)
            {
                var w = Instance;
                if (w != null && w.trailSocket != null && __instance == w.socketTip) w.PlaceDmgPanel();
            }
        }

        private sealed class DmgRowUi
        {
            public Image icon;
            public TextMeshProUGUI name;
            public TextMeshProUGUI[] k, v;
        }

        /// <summary>
        /// Runs one class node on the tree. Hovering scales it to 1.12 and shows the class tooltip,
        /// and leaving restores the scale and asks the window to hide the tooltip if nothing holds
        /// it.
        /// </summary>
        public class ClassNodeView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
        {
            public TreeWindow Window;
            public ClassTrees.Def Def;
            public ClassTrees.ClassNode Class;
            public Image Bg, Icon, Frame, Glow;

            public void OnPointerEnter(PointerEventData _)
            {
                transform.localScale = Vector3.one * 1.12f;
                Window.ShowClassTooltip(this);
            }

            public void OnPointerExit(PointerEventData _)
            {
                transform.localScale = Vector3.one;
                Window.HideTooltipIfFree();
            }

            public void OnPointerClick(PointerEventData e)
            {
                // Clicks that end a drag are ignored so that panning the tree does not press
                // nodes. A left click passes false, a right click passes true, and other buttons
                // do nothing.
                if (e.dragging) return;
                if (e.button == PointerEventData.InputButton.Left) Window.ClassNodeClicked(this, false);
                else if (e.button == PointerEventData.InputButton.Right) Window.ClassNodeClicked(this, true);
            }
        }

        private sealed class CraftLinkPart
        {
            public LinkMesh Halo, Body;
            public readonly List<LinkView> Links = new List<LinkView>();
        }
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class CraftDebugPerCharacter
        {
            /// <summary>
            /// Acts only for the local player. When the spawned player's ID differs from debugFor,
            /// the ID is stored and both debug flags are switched off, so debug state does not
            /// carry over to another character; respawning the same character keeps it.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                var id = __instance.GetPlayerID();
                if (id == debugFor) return;
                debugFor = id;
                DebugAllDeeds = false;
                CraftProgress.DebugInfinite = false;
            }
        }

        private class CraftStroke
        {
            public string Key;
            public Vector2 K, V;
            public Vector2 From;
            public Vector2[] Pts;
            public float Start, From01, To01;
        }

        private class CraftSliderDrag : MonoBehaviour, IPointerDownHandler, IDragHandler
        {
            public Action<float> OnValue;
            /// <summary>
            /// Turns the pointer into a fraction across the rect's width, clamped to 0..1. For
            /// example, with xMin -50, width 100 and local x 0, the value is 0.5. Nothing fires
            /// when the screen point cannot be converted.
            /// </summary>
            void At(PointerEventData e)
            {
                var rt = (RectTransform)transform;
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, e.position, e.pressEventCamera, out var p))
                    OnValue?.Invoke(Mathf.Clamp01((p.x - rt.rect.xMin) / rt.rect.width));
            }
            /// <summary>
            /// Fires on press as well as on drag, so a single click already sets the value.
            /// </summary>
            public void OnPointerDown(PointerEventData e) { At(e); }
            public void OnDrag(PointerEventData e) { At(e); }
        }

        private class CraftKeeper : MonoBehaviour
        {
            public TreeWindow Window;
            float next, nextAvailability;

            /// <summary>
            /// Hooks willRenderCanvases to mark the start of canvas work while in craft mode, and
            /// starts a coroutine that marks the end after every frame. CraftPerf can then time the
            /// span between the two marks.
            /// </summary>
            void OnEnable()
            {
                Canvas.willRenderCanvases += OnCanvas;
                StartCoroutine(EndOfFrame());
            }
            /// <summary>
            /// Unhooks the static canvas event, so a disabled keeper stops receiving callbacks.
            /// </summary>
            void OnDisable() { Canvas.willRenderCanvases -= OnCanvas; }
            void OnCanvas() { if (Window != null && Window.craftMode) CraftPerf.CanvasStart(); }
            IEnumerator EndOfFrame()
            {
                var wait = new WaitForEndOfFrame();
                while (true) { yield return wait; CraftPerf.CanvasEnd(); }
            }

            void LateUpdate()
            {
                if (Window == null || !Window.craftMode) return;
                // When the view is stale and no build is running, it reloads and starts an async
                // build. craftBuilding is set before the coroutine starts, so later frames do not
                // start a second build from this branch. The return skips the rest of the frame's
                // work.
                if (Window.CraftViewStale && !Window.craftBuilding)
                {
                    Window.ReloadCraft();
                    Window.craftBuilding = true;
                    Window.StartCoroutine(Window.BuildCraftViewAsync());
                    return;
                }
                // When the owner has changed, the current view is dropped first and then rebuilt
                // in the same way. This check does not look at craftBuilding.
                if (Window.CraftOwnerChanged)
                {
                    Window.DropCraftView();
                    Window.craftBuilding = true;
                    Window.StartCoroutine(Window.BuildCraftViewAsync());
                    return;
                }
                Window.HideMainLayers();
                Window.CullCraft();
                Window.TickPlannedGlow();
                // Availability is refreshed at most every 0.25 seconds. All the timers here use
                // unscaled time, so they keep running when game time is slowed or paused.
                if (Time.unscaledTime >= nextAvailability)
                {
                    nextAvailability = Time.unscaledTime + 0.25f;
                    Window.RefreshCraftAvailability();
                }
                using (CraftPerf.Time("pointer")) Window.TrackCraftPointer();
                // Click tracking, strokes, badge fades and deed checks need both the fog and the
                // root, and they wait while a build is running.
                if (Window.craftFog != null && Window.craftRoot != null && !Window.craftBuilding)
                {
                    Window.TrackCraftClicks();
                    Window.TickCraftStrokes();
                    Window.FadeCraftBadges();
                    // Earned chunks, points and the plaque are checked every 2 seconds instead of
                    // every frame.
                    if (Time.unscaledTime >= Window.craftDeedCheck)
                    {
                        Window.craftDeedCheck = Time.unscaledTime + 2f;
                        Window.OpenEarnedChunks(false);
                        Window.UpdateCraftPoints();
                        Window.RefreshCraftPlaque();
                    }
                }
                // Pixels per unit equals zoom times the canvas scale factor. For example, zoom 0.5
                // at scale 2 gives 1, and with no canvas the factor 1 is used.
                if (Window.craftFog != null) Window.craftFog.PxPerUnit = Window.zoom * (Window.canvas != null ? Window.canvas.scaleFactor : 1f);
                Window.FlushCraftState();
                Window.CraftFrameStats();
                CraftPerf.Frame(Time.unscaledDeltaTime, Time.unscaledTime);
                // Badges and arrows are rebuilt once a second.
                if (Time.unscaledTime >= next)
                {
                    next = Time.unscaledTime + 1f;
                    Window.RefreshCraftBadges();
                    Window.RefreshCraftArrows();
                }
            }
        }

        /// <summary>
        /// Serves both crafting nodes and chunk badges: a chunk that is not null means this object
        /// is a badge.
        /// </summary>
        private class CraftHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
        {
            TreeWindow window;
            CraftTree.CNode node;
            CraftTree.Chunk chunk;
            public void Set(TreeWindow w, CraftTree.CNode n, CraftTree.Chunk c) { window = w; node = n; chunk = c; }
            public void OnPointerEnter(PointerEventData e)
            {
                window?.CraftTipShow(node, chunk, e.position);
                transform.localScale = Vector3.one * 1.06f;
                // Stores the hovered chunk's index so its badge can be highlighted, and the exit
                // handler clears it back to -1.
                if (chunk != null && window?.craftFog != null) window.craftBadgeHover = window.craftFog.ChunkIndex(chunk);
            }
            public void OnPointerExit(PointerEventData e)
            {
                // On exit, a node releases the general tooltip while a badge hides the craft tip.
                if (chunk == null) window?.ReleaseTooltip(); else window?.CraftTipHide();
                transform.localScale = Vector3.one;
                if (chunk != null && window != null) window.craftBadgeHover = -1;
            }
            public void OnPointerClick(PointerEventData e)
            {
                // Ignores clicks that end a drag and clicks made while the pointer is over the
                // tooltip.
                if (window == null || e.dragging || window.CraftPointerOverTooltip()) return;
                var left = e.button == PointerEventData.InputButton.Left;
                var right = e.button == PointerEventData.InputButton.Right;
                if (chunk != null)
                {
                    int i = window.craftFog != null ? window.craftFog.ChunkIndex(chunk) : -1;
                    // A plain left click first tries to dispel the chunk. If that succeeds, the
                    // sticky and pinned tooltip state is cleared and the tooltip is hidden;
                    // otherwise the chunk's tooltip is pinned. Shift only changes this path when
                    // CraftFog.Dev is on.
                    if (left && !(CraftFog.Dev && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))))
                    {
                        if (i >= 0 && window.DispelChunk(i, window.craftFog.BadgeAt(i))) { window.tipSticky = false; window.tipPinned = false; window.HideTooltip(); return; }
                        window.CraftPinChunk(chunk);
                        return;
                    }
                    // Every remaining badge action needs a valid chunk index and dev mode. Shift
                    // with the left button toggles the chunk, and the other buttons fall through
                    // to CraftSetChunk after being logged.
                    if (i < 0 || !CraftFog.Dev) return;
                    if (left && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))) { window.CraftToggleChunk(chunk); return; }
                    if (left || right)
                    {
                        if (right) CraftFog.DevLog("[CraftTree] ПКМ по значку области " + chunk.Id + " - закрыть");
                        window.CraftSetChunk(i, left, window.craftFog.BadgeAt(i));
                    }
                }
                else if (node != null) window.NodeClicked(TreeWindow.CraftNodeOf(node.Id), left, right);
            }
        }

        private class CraftNodeView
        {
            public CraftTree.CNode Node;
            public GameObject Go;
            public NodeView View;
            public bool Shown;
            public bool Initialized;
            public int Key = -1;
            /// <summary>
            /// Returns the glow from the attached NodeView, or null when no view is attached yet.
            /// </summary>
            public Image Glow => View != null ? View.Glow : null;
        }
        private class CraftBadgeView
        {
            public CraftTree.Chunk Chunk;
            public Image Arc, PaperFill;
            public GameObject Medal, Paper, PaperLock, PaperCheck;
            public int Index;
            public CanvasGroup Group;
            public RectTransform Root;
        }

        private class TaskRow
        {
            public Button Follow;
            public Image Check;
            public TextMeshProUGUI Text, Count;
            public Button Reroll;
            public string Key;
        }

        /// <summary>
        /// Runs one custom-tree node with the same hover scale, tooltip and drag-ignoring click
        /// rules as ClassNodeView.
        /// </summary>
        public class CustomNodeView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
        {
            public TreeWindow Window;
            public CustomTree Tree;
            public CustomNode Data;
            public NodeSize Size;
            public Image Bg, Icon, Frame, Glow;

            public void OnPointerEnter(PointerEventData _)
            {
                transform.localScale = Vector3.one * 1.12f;
                Window.ShowCustomTooltip(this);
            }
            public void OnPointerExit(PointerEventData _)
            {
                transform.localScale = Vector3.one;
                Window.HideTooltipIfFree();
            }
            public void OnPointerClick(PointerEventData e)
            {
                if (e.dragging) return;
                if (e.button == PointerEventData.InputButton.Left) Window.CustomNodeClicked(this, false);
                else if (e.button == PointerEventData.InputButton.Right) Window.CustomNodeClicked(this, true);
            }
        }

        private sealed class Lifted
        {
            public Canvas Canvas;
            public bool Override;
            public int Order;
        }

        private class JewelZoneView
        {
            public string Socket;
            public Vector2 C;
            public float R;
            public float Inner;
            public string Skin;
            public GameObject Root;
            public JewelFog Base, Clouds;
            public JewelDots Dots;
            public JewelRing Ring;
            public float Fade;
            public bool Want;
            public readonly List<Print> Prints = new List<Print>();
            public readonly List<Runner> Runners = new List<Runner>();
        }

        public abstract class JewelZoneGraphic : MaskableGraphic
        {
            public float Zoom = 0.2f;
            public Vector2 C;
            public float R;
            public float Inner;
            public float Time;
            public float Fade;
            public bool Grow = true;
            public int Seed;
            public bool Calm;
            public bool Choir;
            public bool Red;
            /// <summary>
            /// Turns off raycasts, so zone overlays never block clicks on the nodes underneath.
            /// </summary>
            protected override void Awake()
            {
                base.Awake();
                raycastTarget = false;
            }

            protected static readonly Color FogLow = new Color(0.38f, 0.31f, 0.51f);
            protected static readonly Color FogHigh = new Color(0.67f, 0.56f, 0.80f);
            protected static readonly Color ChoirLow = new Color(0.16f, 0.21f, 0.13f);
            protected static readonly Color ChoirHigh = new Color(0.45f, 0.58f, 0.42f);
            protected static readonly Color RedLow = new Color(0.40f, 0.14f, 0.13f);
            protected static readonly Color RedHigh = new Color(0.82f, 0.38f, 0.33f);
            /// <summary>
            /// Choir takes priority over Red, and the fog colours are used when neither is set. Low
            /// and High change together.
            /// </summary>
            protected Color Low => Choir ? ChoirLow : Red ? RedLow : FogLow;
            protected Color High => Choir ? ChoirHigh : Red ? RedHigh : FogHigh;
            /// <summary>
            /// Returns a mask in 0..1 based on distance from C. outer is 1 inside 0.84 of the edge
            /// and 0 beyond 1.10 of it; with edge 100, f 97 gives 0.5. When Inner is positive, a
            /// hole is cut that fades in over 0.13R on each side of Inner. For example, R 100 and
            /// Inner 40 ramp from 0 at 27 to 1 at 53, and the two factors are multiplied.
            /// </summary>
            protected float Mask(Vector2 pos)
            {
                float f = (pos - C).magnitude;
                float edge = PortalZone.Rim(R, Fade, Grow);
                float outer = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.84f * edge, 1.10f * edge, f));
                if (Inner <= 0f) return outer;
                float pad = 0.13f * R;
                return outer * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(Inner - pad, Inner + pad, f));
            }
            protected float Body => PortalZone.Body(Fade);
            /// <summary>
            /// Adds three layers of Perlin noise, each at double the frequency of the last, shifted
            /// by fixed offsets so the layers do not line up. The weights add up to 1, so the
            /// result stays in about the same range as a single PerlinNoise call.
            /// </summary>
            protected static float Fbm(float x, float y)
            {
                return 0.57f * Mathf.PerlinNoise(x, y)
                     + 0.28f * Mathf.PerlinNoise(2f * x + 5.2f, 2f * y + 1.3f)
                     + 0.15f * Mathf.PerlinNoise(4f * x + 9.7f, 4f * y + 3.1f);
            }
        }

        public partial class JewelFog : JewelZoneGraphic
        {
            public bool Clouds;
            public Texture Tex;
            List<Patch> patches;
            static Texture2D mist;
            /// <summary>
            /// The layer without clouds uses the choir fog texture or the mist field, falling back
            /// to the base texture. The cloud layer creates Tex once and caches it; if creation
            /// returns null it falls back and tries again on the next get.
            /// </summary>
            public override Texture mainTexture
            {
                get
                {
                    if (!Clouds)
                    {
                        var m = Choir ? ChoirFog() : MistField();
                        return m != null ? m : base.mainTexture;
                    }
                    if (Tex == null) Tex = FogTexture();
                    return Tex != null ? Tex : (Texture)base.mainTexture;
                }
            }

            /// <summary>
            /// Replaces the patch list with a layout seeded from Seed, so the same seed always
            /// gives the same layout.
            /// </summary>
            void Lay()
            {
                patches = new List<Patch>();
                var r = new System.Random(Seed);
                // With a hole, patches sit in the middle half of the band between Inner and R. For
                // example, Inner 40 and R 100 give a band of 60, distances from 55 to 85 and sizes
                // from 66 to 96. Each angle is jittered by up to 0.6 of a twelfth of a turn.
                if (Inner > 0)
                {
                    float band = (R - Inner);
                    for (int i = 0; i < RunnerLimit; i++)
                    {
                        float b = (i + (float)r.NextDouble() * 0.6f) / 12f * 6.2832f;
                        float d = Inner + (0.25f + 0.5f * (float)r.NextDouble()) * band;
                        patches.Add(new Patch { At = new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * d,
                                                Size = (1.1f + 0.5f * (float)r.NextDouble()) * band,
                                                Alpha = HeadBgY + 0.06f * (float)r.NextDouble(), Phase = (float)r.NextDouble() * 100f });
                    }
                    return;
                }
                // Without a hole, a central patch of 0.6R comes first. Eight patches follow at
                // evenly spaced angles jittered by up to 0.6 of a slot, at 0.30 to 0.72 R from the
                // centre and sized 0.38 to 0.58 R, each with a random phase from 0 to 100.
                patches.Add(new Patch { At = Vector2.zero, Size = 0.6f * R, Alpha = 0.12f, Phase = 0f });
                for (int i = 0; i < 8; i++)
                {
                    float bearing = (i + (float)r.NextDouble() * 0.6f) / 8f * 6.2832f;
                    float d = (0.30f + 0.42f * (float)r.NextDouble()) * R;
                    patches.Add(new Patch {
                        At = new Vector2(Mathf.Cos(bearing), Mathf.Sin(bearing)) * d,
                        Size = (0.38f + 0.2f * (float)r.NextDouble()) * R,
                        Alpha = TreeWindow.HeadBgY + 0.06f * (float)r.NextDouble(),
                        Phase = (float)r.NextDouble() * 100f });
                }
            }
        }

        private class Wisp
        {
            public Image Img;
            public Vector2 Home;
            public Vector2 Amp;
            public float Period, Phase, Alpha;
            public float Px;
        }

        private class Print
        {
            public Image Img;
            public float Period, Phase, Peak;
        }

        private class Hand
        {
            public Image Img;
            public float Born, Phase, Peak;
        }

        private class Runner
        {
            public Image Img;
            public Vector2[] Pts;
            public float Len, At, Speed, Alpha;
            public float Px;
        }
    }
}
