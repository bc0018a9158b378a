/*
 * Holds the shared palette, lookup tables and small building blocks the tree window draws with.
 * Colours are copied from TreeStyle and RefinedUI or built from hex strings, and icon and name
 * tables map keys to sprites and labels. Helpers build panels, payment chips, glyphs and bonus
 * rows through UiKit. Nested view classes keep per-element state for tiles, class-map circles and
 * craft nodes, badges, links and strokes, and small MonoBehaviours pass pointer events back to the
 * window or its IClassTreeHost. Two Harmony patches keep the socket tooltip on the cursor and
 * reset craft debug flags when a new character spawns, and CraftKeeper runs the craft view's
 * per-frame upkeep.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// The window itself, and the whole of the visual language. Every panel,
    /// every colour, every border on this tree lives in this file, so the mod
    /// looks like itself: dark slate, gilded gold, candlelight amber and parchment.
    /// Nothing here uses the game's stock wooden dialog. That is the point.
    /// </summary>
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
    {
        /// <summary>
        /// Static, so one table is shared by every window instance rather than held per window.
        /// </summary>
        private static readonly Dictionary<Type, bool> ticking = new Dictionary<Type, bool>();

        /// <summary>
        /// A static list reused across calls instead of allocating a new one each time; every
        /// window shares this one buffer.
        /// </summary>
        private static readonly List<MonoBehaviour> scanBuf = new List<MonoBehaviour>();

        // Escape closes the window; it must not also dismiss a Jotunn menu that
        // was open on the same keypress. OnGUI is IMGUI and cannot consume the
        // event, so the window yields Esc to an open menu instead: one that is
        // open now, or one that claimed this Escape a frame earlier, which is
        // what opened it.
        private static int escFrame = -10;

        /// <summary>
        /// Color is a struct, so these fields hold copies of the TreeStyle values, taken once when
        /// the class initialises.
        /// </summary>
        private static readonly Color BgDeep = TreeStyle.BgDeep;
        private static readonly Color PanelBg = TreeStyle.PanelBg;
        private static readonly Color GoldLine = TreeStyle.GoldLine;
        private static readonly Color GoldDim = TreeStyle.GoldDim;
        private static readonly Color CraftNodeTint = new Color(0.714f, 0.524f, 0.238f);

        /// <summary>
        /// Phantom ids compare ordinally, so ids must match exactly, case included; phantomDiff
        /// starts true and the name and code start empty.
        /// </summary>
        private static readonly HashSet<string> phantom = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> phantomOption = new Dictionary<string, string>(StringComparer.Ordinal);
        private static string phantomName = "";
        public static string PhantomCode { get; private set; } = "";
        private static bool phantomDiff = true;

        private static readonly string[] foreignHud = { "EpicHudPanelCanvas" };
        /// <summary>
        /// Static, so this list of GameObjects is shared by every window and outlives any single
        /// one.
        /// </summary>
        private static readonly List<GameObject> hiddenHud = new List<GameObject>();

        /// <summary>
        /// The points panel uses this palette; AttrPanel further down holds the same RGBA values.
        /// </summary>
        private static readonly Color PtsPanel = new Color(0.071f, 0.114f, 0.125f, 0.98f);
        private static readonly Color PtsCaption = Hex("#a4ad9e");
        private static readonly Color PtsBig = Hex("#efd18b");
        private static readonly Color PtsOf = Hex("#b0b5a4");
        private static readonly Color PtsNum = Hex("#d9ca96");
        private static readonly Color PtsFoot = Hex("#909b90");
        private static readonly Color PtsRule = Hex("#6a6545");
        private static readonly Color RowBg = Hex("#0c171a");
        private static readonly Color RowAccent = Hex("#89794c");
        private static readonly Color RowTitle = Hex("#ddc68b");
        private static readonly Color RowL2 = Hex("#c3c6b4");
        private static readonly Color RowL3 = Hex("#91a093");

        /// <summary>
        /// Built once at type initialisation: the pairs of achievement key and icon name go through
        /// OwnBosses, and whatever that call returns is the array other classes read.
        /// </summary>
        internal static readonly (string key, string icon)[] BossIcons = OwnBosses(new[]
        {
            ("defeated_eikthyr", "boss-eikthyr"),
            ("defeated_gdking", "boss-elder"),
            ("defeated_bonemass", "boss-bonemass"),
            ("defeated_dragon", "boss-moder"),
            ("defeated_goblinking", "boss-yagluth"),
            ("defeated_queen", "boss-queen"),
            ("defeated_fader", "boss-fader"),
            ("defeated_frozenking", "boss-frozen-king"),
        });

        /// <summary>
        /// Eight dungeon icon names in a fixed order, kept apart from the boss list.
        /// </summary>
        private static readonly string[] DungeonIcons =
        {
            "dungeon-burial-chambers", "dungeon-troll-cave", "dungeon-sunken-crypt", "dungeon-frost-cave",
            "dungeon-infested-mine", "dungeon-morgen-hole", "dungeon-morkhalla", "dungeon-winding-tunnels",
        };

        private static readonly Color PenaltyC = new Color(0.95f, 0.42f, 0.32f, 1f);

        private static readonly Color AttrPanel = new Color(0.071f, 0.114f, 0.125f, 0.98f);
        private static readonly Color CellBg = new Color(0.082f, 0.129f, 0.145f, 0.45f);
        private static readonly Color CellHover = new Color(0.153f, 0.204f, 0.184f, 0.9f);
        private static readonly Color CellName = Hex("#b7bca7");
        private static readonly Color CellNameHover = Hex("#e8cf89");
        private static readonly Color CellValue = Hex("#efd18b");
        private static readonly Color TipRule = Hex("#867548");
        private static readonly Color TipGood = Hex("#c9dca8");

        /// <summary>
        /// White at alpha 0.028, so laid over a panel it only slightly lightens the row beneath.
        /// </summary>
        private static readonly Color ZebraC = new Color(1, 1, 1, 0.028f);

        /// <summary>
        /// Each entry pairs a section key and display title with its list of tokens; entries keep
        /// the order written here, and a token list may hold both a word and a longer form of it,
        /// such as "farm" and "farming".
        /// </summary>
        private static readonly (string key, string title, string[] tokens)[] BonusSectionTags =
        {
            ("body", "Body", new[] { "health", "stamina", "eitr", "carry", "comfort", "food" }),
            ("offence", "Offence", new[] { "damage", "melee", "ranged", "magic", "crit", "proj", "bomb",
                "combo", "sprint", "stun", "unarmed", "secondary", "physical", "knockback", "area", "onslaught" }),
            ("defence", "Defence", new[] { "defense", "armor", "block", "parry", "shield", "dodge", "thorns" }),
            ("elements", "Elements & Ailments", new[] { "ailment", "bleed", "fire" }),
            ("movement", "Movement", new[] { "move", "air", "stealth", "sail", "explore", "night" }),
            ("crafting", "Crafting", new[] { "craft", "build", "salvage", "potion", "mead", "oil", "gear" }),
            ("gathering", "Gathering", new[] { "gather", "farm", "farming", "cultivation", "crops", "beds", "sprouts",
                "beekeeping", "honey", "bee", "apiary", "hive", "resources", "chop", "mine", "fish", "hunt", "taming" }),
        };

        /// <summary>
        /// Color32 converts implicitly to Color, so 9, 15, 18, 255 becomes roughly 0.035, 0.059,
        /// 0.071, 1.
        /// </summary>
        private static readonly Color TipSheet = new Color32(9, 15, 18, 255);
        private static readonly Vector4 TipBorder = new Vector4(24, 24, 24, 24);
        private static readonly Color TipTitleC = RefinedUI.Gold;
        private static readonly Color TipTextC = RefinedUI.Ink;
        private static readonly Color TipDimC = RefinedUI.Muted;
        private static readonly Color TipKindC = Hex("#93b7d2");
        private static readonly Color TipRuleC = Hex("#655A3E");
        private static readonly Color TipEffTitleC = Hex("#e4c77e");
        private static readonly Color TipEffTextC = Hex("#c8c7b4");
        private static readonly Vector4 RowBorder = new Vector4(12, 12, 12, 12);
        private static readonly Color RowTitleC = Hex("#dcd3b8");
        private static readonly Color RowTitleOnC = Hex("#ead391");
        private static readonly Color RowTextC = RefinedUI.Good;
        private static readonly Color RowTextFreeC = Hex("#dcd3b8");
        private static readonly Color RowElsewhereC = Hex("#9aa3a6");
        private static readonly Color StartGlow = new Color(1f, 0.84f, 0.42f);
        /// <summary>
        /// Matches one angle-bracket span at a time and stops at the first '&gt;':
        /// "&lt;b&gt;x&lt;/b&gt;" yields the two matches "&lt;b&gt;" and "&lt;/b&gt;", while a lone
        /// "&lt;" with no closing '&gt;' is not matched.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex tagRx = new System.Text.RegularExpressions.Regex("<[^>]*>");
        private static readonly Color TipHeld = new Color(1f, 0.84f, 0.45f);
        private static readonly Color TipFree = Color.white;

        /// <summary>
        /// A static buffer for raycast results, reused so no list is allocated on each query.
        /// </summary>
        private static readonly List<RaycastResult> craftHits = new List<RaycastResult>();
        internal static int CraftPathMode = 0;

        /// <summary>
        /// Keys are case-sensitive under the default comparer, and the shown name may differ from
        /// the key: "armorer" shows as "Tanner" and "road3" as "Headhunter".
        /// </summary>
        internal static readonly Dictionary<string, string> ProfNames = new Dictionary<string, string>
        {
            { "miner", "Miner" },
            { "smith", "Smith" },
            { "runecarver", "Runecarver" },
            { "woodcutter", "Woodcutter" },
            { "builder", "Builder" },
            { "shipwright", "Shipwright" },
            { "hunter", "Hunter" },
            { "armorer", "Tanner" },
            { "herder", "Herder" },
            { "farmer", "Farmer" },
            { "cook", "Cook" },
            { "fisher", "Fisher" },
            { "forager", "Forager" },
            { "beekeeper", "Beekeeper" },
            { "brewer", "Mead brewer" },
            { "pathfinder", "Pathfinder" },
            { "delver", "Relic seeker" },
            { "road3", "Headhunter" },
        };

        /// <summary>
        /// Some keys have aliases that resolve to the same icon, so "shipwright" and "sailor" both
        /// give "sailor", and "armorer" and "tanner" both give "tanner"; ProfNames has no entries
        /// for those aliases.
        /// </summary>
        private static readonly Dictionary<string, string> PaperIcons = new Dictionary<string, string>
        {
            { "miner", "miner" },
            { "smith", "smith" },
            { "runecarver", "runogran" },
            { "woodcutter", "woodcutter" },
            { "builder", "builder" },
            { "shipwright", "sailor" },
            { "sailor", "sailor" },
            { "hunter", "hunter" },
            { "armorer", "tanner" },
            { "tanner", "tanner" },
            { "herder", "herder" },
            { "farmer", "farmer" },
            { "cook", "cook" },
            { "fisher", "fisher" },
            { "forager", "forager" },
            { "beekeeper", "beekeeper" },
            { "brewer", "brewer" },
            { "pathfinder", "pathfinder" },
            { "delver", "relic-seeker" },
            { "road3", "headhunter" },
        };

        /// <summary>
        /// Static sprite table keyed by string, shared across every window instance.
        /// </summary>
        private static readonly Dictionary<string, Sprite> paperSprites = new Dictionary<string, Sprite>();
        internal static bool CraftNoTint = true;
        private static readonly Color LinkLilac = new Color(0.718f, 0.627f, 0.898f);
        private static readonly Color TakenInk = new Color(1f, 0.82f, 0.42f);
        private static readonly List<(float, float)> clipped = new List<(float, float)>();

        /// <summary>
        /// False whenever bound is null; otherwise true for a node that is already allocated or
        /// waiting in the pending set.
        /// </summary>
        private bool IsHeldOrPending(string id) => bound != null && (bound.IsAllocated(id) || IsPending(id));

        /// <summary>
        /// Returns a state code. An allocated node gives 4 when it is marked for refund and 2
        /// otherwise; a pending node gives 3; a known node that CanQueue accepts gives 1;
        /// everything else gives 0, as does a null bound. Allocation is checked first, so a node
        /// that is both allocated and pending reads 2 or 4, never 3.
        /// </summary>
        private int NodeState(string id) => bound != null
            ? (bound.IsAllocated(id)
                ? (refundSel.Contains(id) ? 4 : 2)
                : IsPending(id)
                    ? 3
                    : Tree.Nodes.TryGetValue(id, out var nd) && CanQueue(nd)
                        ? 1
                        : 0)
            : 0;

        /// <summary>
        /// Creates the rect under root with a zero offset from its anchor. With surface set, a
        /// stretched sliced image fills it, and because that image is a raycast target the panel
        /// stops clicks from reaching whatever lies behind it.
        /// </summary>
        private RectTransform Panel(string name, Vector2 anchor, Vector2 pivot, Vector2 size, bool surface = true)
        {
            var rt = UiKit.Rect(UiKit.Go(name, root.transform), anchor, Vector2.zero, size, pivot);
            if (surface)
            {
                // preserveAspect is off so the sliced sprite stretches to the panel's full size
                // rather than letting it letterbox.
                var img = UiKit.Image(rt, "Surface", RefinedUI.Utility, Color.white, Image.Type.Sliced);
                img.preserveAspect = false;
                img.raycastTarget = true;
                UiKit.Stretch(img.gameObject);
            }
            return rt;
        }

        /// <summary>
        /// Looks up a bucket by its exact title and returns the first match; an unknown title gets
        /// a new empty list added at the end, so buckets keep the order their titles first appear
        /// in.
        /// </summary>
        private List<Mod> Bucket(string title, ref AttrScope scope)
        {
            foreach (var b in scope.buckets) if (b.title == title) return b.list;
            var l = new List<Mod>();
            scope.buckets.Add((title, l));
            return l;
        }

        /// <summary>
        /// Crossbows get the reload wording and every other weapon gets the draw wording, filled
        /// with the item's localised name.
        /// </summary>
        private void ShotRow(ref float yy, bool z, ref AttrScope scope)
        {
            var m = string.Format(scope.held.m_shared.m_skillType == Skills.SkillType.Crossbows
                ? L.Id("ui.tree.reload-with", "Reload with {0}")
                : L.Id("ui.tree.draw-with", "Draw with {0}"),
                Localization.instance.Localize(scope.held.m_shared.m_name));
            // The value reads as a signed percentage with at most one decimal, and zero counts as
            // positive: a shot of 0.3 gives "+30%", a shot of -0.125 gives "−12.5%" in the bad
            // colour, and 0 gives "+0%". scope.row is read and then advanced for the next row.
            BonusRow(scope.row++, "   " + m,
                (scope.shot >= 0 ? "+" : "−") + (Mathf.Abs(scope.shot) * 100).ToString("0.#") + "%",
                scope.shot >= 0 ? RefinedUI.Good : Hex(CBad), ref yy, scope.width, z);
            // Marks the row as written so the caller can tell it has been drawn.
            scope.shotShown = true;
        }

        /// <summary>
        /// Builds one respec payment chip, 108 by 30, placed x units in from the strip's left edge
        /// and centred vertically. The label is handed out empty through the out parameter for the
        /// caller to fill.
        /// </summary>
        private Image PayChip(bool coins, float x, out TextMeshProUGUI label)
        {
            // The payment choice is fixed when the chip is built, and the click handler captures
            // it.
            var pay = coins ? Progress.RespecPay.Coins : Progress.RespecPay.Eyes;
            var chip = UiKit.Image(payStrip.transform, coins ? "StripCoins" : "StripEyes", RefinedUI.Row("normal"), Color.white, Image.Type.Sliced);
            chip.preserveAspect = false;
            chip.raycastTarget = true;
            UiKit.Rect(chip.gameObject, new Vector2(0, 0.5f), new Vector2(x, 0), new Vector2(108, 30), new Vector2(0, 0.5f));

            var ic = UiKit.Image(chip.transform, "Icon", UiKit.Icon(coins ? "item:Coins" : "item:GreydwarfEye"), Color.white, Image.Type.Simple);
            // The icon does not take raycasts, so a click on it falls through to the chip's
            // button.
            ic.raycastTarget = false;
            UiKit.Rect(ic.gameObject, new Vector2(0, 0.5f), new Vector2(16, 0), new Vector2(20, 20));

            label = UiKit.Text(chip.transform, "Cost", "", 13, RowTitleC, TextAlignmentOptions.Left);
            UiKit.Stretch(label.gameObject, 30, 6, 2, 2);
            // The cost shrinks from 13 down to 10 points before it would overflow, and it never
            // wraps onto a second line.
            label.enableAutoSizing = true;
            label.fontSizeMin = 10f;
            label.fontSizeMax = 13f;
            label.textWrappingMode = TextWrappingModes.NoWrap;

            var b = chip.gameObject.AddComponent<Button>();
            b.targetGraphic = chip;
            b.transition = Selectable.Transition.ColorTint;
            var cb = b.colors;
            cb.highlightedColor = new Color(1.0f, 0.96f, 0.86f);
            cb.pressedColor = new Color(0.7f, 0.7f, 0.65f);
            cb.fadeDuration = HeadBgY;
            b.colors = cb;
            // The pick sound plays only when the choice actually changes, but the payment choice
            // and the whole window are refreshed on every click, even a repeated one.
            b.onClick.AddListener(() => { if (Progress.PayWith != pay) Sfx.Pick(); Progress.PayWith = pay; RefreshPayChoice(); Refresh(); });
            return chip;
        }

        /// <summary>
        /// True when x is a class phantom or a start node of scope.d.
        /// </summary>
        private bool IsPhantomOrStart(string x, ref PhantomScope scope) => IsClassPhantom(scope.d, x) || IsStart(scope.d, x);

        private bool IsPhantomOrStartAlt(string x, ref PhantomScope scope) => IsClassPhantom(scope.d, x) || IsStart(scope.d, x);

        /// <summary>
        /// Empty or null English text adds nothing. Otherwise the English line goes in first, and
        /// the L.Id result follows on its own line only when it differs, so an identical result is
        /// never added twice.
        /// </summary>
        private static void AddHay(string key, string en, ref HayScope scope)
        {
            if (string.IsNullOrEmpty(en)) return;
            scope.hay.Append(en).Append('\n');
            var t = L.Id(key, en);
            if (t != en) scope.hay.Append(t).Append('\n');
        }

        /// <summary>
        /// Places a square glyph centred on the root, offset by at. It takes no raycasts, so it
        /// never blocks the pointer, and it keeps the sprite's aspect within the square.
        /// </summary>
        private static Image Glyph(string name, Sprite sp, float size, Vector2 at, Color col, ref GlyphScope scope)
        {
            var img = UiKit.Image(scope.root.transform, name, sp, col, Image.Type.Simple);
            UiKit.Rect(img.gameObject, new Vector2(0.5f, 0.5f), at, new Vector2(size, size));
            img.raycastTarget = false;
            img.preserveAspect = true;
            return img;
        }

        // ------------------------------------------------------------------ tiles

        private class Tile
        {
            /// <summary>
            /// Links and nodes sit on separate objects and canvases, so each layer can be switched
            /// on its own.
            /// </summary>
            public GameObject Links_;

            public GameObject Nodes_;
            public LinkMesh Body;
            public LinkMesh Halo;
            public readonly List<NodeView> Nodes = new List<NodeView>();
            public readonly List<LinkView> Links = new List<LinkView>();
            public Rect Bounds;
            public bool Dirty;
            public bool On = true;

            public Canvas LinksCanvas;
            public Canvas NodesCanvas;
            public GraphicRaycaster NodesRay;
            /// <summary>
            /// Starts at -1 until a level is assigned.
            /// </summary>
            public int Lod = -1;
            /// <summary>
            /// Records the new state and switches both canvases and the node raycaster together. A
            /// hidden tile is neither drawn nor hit by the pointer. The null checks let this run
            /// before the canvases exist, in which case only On changes.
            /// </summary>
            public void Show(bool on)
            {
                On = on;
                if (LinksCanvas != null) LinksCanvas.enabled = on;
                if (NodesCanvas != null) NodesCanvas.enabled = on;
                if (NodesRay != null) NodesRay.enabled = on;
            }
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>
        /// Shows a panel on hover. A left click reports too.
        /// </summary>
        private class HoverShow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
        {
            public System.Action Enter;
            public System.Action Exit;
            public System.Action Click;
            /// <summary>
            /// Every callback is optional, and an unset one is simply skipped.
            /// </summary>
            public void OnPointerEnter(PointerEventData e) => Enter?.Invoke();
            public void OnPointerExit(PointerEventData e) => Exit?.Invoke();
            /// <summary>
            /// Only a left click reports; right and middle clicks are ignored.
            /// </summary>
            public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) Click?.Invoke(); }
        }

        /// <summary>
        /// Keeps the socket tooltip on the cursor: while our socket tip is the
        /// one updating, its anchor follows the pointer.
        /// </summary>
        [HarmonyPatch(typeof(UITooltip), "LateUpdate")]
        private static class SocketTipFollow
        {
            private static void Prefix(UITooltip __instance)
            {
                // Acts only on the window's own socket tooltip, and only while an anchor exists.
                // Moving the anchor before the tooltip's LateUpdate runs means the tooltip
                // positions itself against the current pointer.
                var tw = Instance;
                if (tw == null || tw.socketTip == null || __instance != tw.socketTip || tw.socketAnchor == null) return;
                tw.socketAnchor.position = ZInput.pointerPosition;
            }

            // The tooltip's update can clamp it back onto the screen; place the
            // damage panel once its own work is done.
            private static void Postfix(UITooltip __instance)
            {
                var tw = Instance;
                // Does nothing unless a trail socket is set and this is the window's socket
                // tooltip.
                if (tw != null && tw.trailSocket != null && __instance == tw.socketTip) tw.PlaceDmgPanel();
            }
        }

        // One per possible damage line: icon, label and the values per element.
        private sealed class DmgRowUi
        {
            public Image icon;
            public TextMeshProUGUI name;
            /// <summary>
            /// k and v are parallel arrays, one slot per element in each.
            /// </summary>
            public TextMeshProUGUI[] k;
            public TextMeshProUGUI[] v;
        }

        // ------------------------------------------------------------------ class map

        /// <summary>A circle in a class map, and everything its lifecycle needs.</summary>
        public class ClassNodeView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
        {
            /// <summary>
            /// Host may be null; every callback guards it, so a circle with no host still scales on
            /// hover.
            /// </summary>
            public IClassTreeHost Host;
            public ClassTrees.Def Def;
            public ClassTrees.ClassNode Class;
            public Image Bg, Icon, Frame, Glow;

            public void OnPointerEnter(PointerEventData e)
            {
                // Enter scales to 1.12 and exit sets the scale back to exactly one, replacing any
                // other scale the circle had.
                transform.localScale = Vector3.one * 1.12f;
                Host?.ClassNodeEnter(this);
            }

            public void OnPointerExit(PointerEventData e)
            {
                transform.localScale = Vector3.one;
                Host?.ClassNodeExit(this);
            }

            public void OnPointerClick(PointerEventData e)
            {
                // A click that ends a drag is ignored, so panning the map never selects a circle.
                // Left passes false and right passes true, while other buttons do nothing.
                if (e.dragging) return;
                if (e.button == PointerEventData.InputButton.Left) Host?.ClassNodeClick(this, false);
                else if (e.button == PointerEventData.InputButton.Right) Host?.ClassNodeClick(this, true);
            }
        }

        // ------------------------------------------------------------------ craft tree

        private class CraftBadgeView
        {
            public CraftTree.Chunk Chunk;
            public Image Arc, PaperFill;

            public GameObject Medal, Paper, PaperLock, PaperCheck;
            public int Index;
            public CanvasGroup Group;
            public RectTransform Root;
        }

        // ------------------------------------------------------------------ craft tree map

        private class CraftNodeView
        {
            public CraftTree.CNode Node;
            public GameObject Go;
            public NodeView View;
            /// <summary>
            /// Null when no NodeView is attached.
            /// </summary>
            public Image Glow => View != null ? View.Glow : null;
            public int Key = -1; // a change since last build means what the card paints changed
            public bool Shown; // whether the card is painted right now
            public bool Initialized; // the card has drawn once, even with no hover
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class CraftDebugPerCharacter
        {
            /// <summary>
            /// Only the local player counts. Respawning as the same character keeps both debug
            /// flags; a different player id resets both to off and becomes the new id compared
            /// against.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                var id = __instance.GetPlayerID();
                if (id == debugFor) return;
                debugFor = id;
                DebugAllDeeds = false;
                CraftProgress.DebugInfinite = false;
            }
        }

        private sealed class CraftLinkPart
        {
            public LinkMesh Halo, Body;
            public readonly List<LinkView> Links = new List<LinkView>();
        }

        private class CraftStroke
        {
            public string Key;
            public Vector2 K, V;
            public Vector2 From;
            public Vector2[] Pts; // the live curve
            public float Start;
            public float From01, To01;
        }

        private class CraftSliderDrag : MonoBehaviour, IPointerDownHandler, IDragHandler
        {
            /// <summary>
            /// Receives the pointer position as a fraction of the slider's width, from 0 to 1.
            /// </summary>
            public System.Action<float> OnValue;

            private void At(PointerEventData e)
            {
                var r = (RectTransform)transform;
                // With no local point the callback does not fire. Otherwise, in a rect 200 wide
                // with xMin at -100, a local x of 0 gives (0 + 100) / 200 = 0.5, and points past
                // either end clamp to 0 or 1.
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(r, e.position, e.pressEventCamera, out var lp))
                    OnValue?.Invoke(Mathf.Clamp01((lp.x - r.rect.xMin) / r.rect.width));
            }

            /// <summary>
            /// Press and drag share one path, so a plain click jumps the value straight to the
            /// pointer.
            /// </summary>
            public void OnPointerDown(PointerEventData e) => At(e);

            public void OnDrag(PointerEventData e) => At(e);
        }

        private class CraftKeeper : MonoBehaviour
        {
            public TreeWindow Window;
            private float next;
            private float nextAvailability;

            /// <summary>
            /// CanvasStart fires just before canvases rebuild, and only while the window is in
            /// craft mode. CanvasEnd fires at the end of every frame through the coroutine.
            /// </summary>
            private void OnEnable()
            {
                Canvas.willRenderCanvases += OnCanvas;
                StartCoroutine(EndOfFrame());
            }

            private void OnDisable() => Canvas.willRenderCanvases -= OnCanvas;

            private void OnCanvas()
            {
                if (Window != null && Window.craftMode) CraftPerf.CanvasStart();
            }

            private System.Collections.IEnumerator EndOfFrame()
            {
                var w = new WaitForEndOfFrame();
                // Loops until the coroutine is stopped, calling CanvasEnd once per frame after
                // rendering.
                while (true) { yield return w; CraftPerf.CanvasEnd(); }
            }

            /// <summary>
            /// Does nothing outside craft mode. A stale view is reloaded and rebuilt, and a changed
            /// owner drops and rebuilds the view; either case returns at once, skipping that
            /// frame's upkeep.
            /// </summary>
            private void LateUpdate()
            {
                var w = Window;
                if (w == null || !w.craftMode) return;

                if (w.CraftViewStale && !w.craftBuilding)
                {
                    w.ReloadCraft();
                    // craftBuilding is set before the coroutine starts, so the stale branch cannot
                    // launch a second build while one is running.
                    w.craftBuilding = true;
                    w.StartCoroutine(w.BuildCraftViewAsync());
                    return;
                }

                if (w.CraftOwnerChanged)
                {
                    w.DropCraftView();
                    w.craftBuilding = true;
                    w.StartCoroutine(w.BuildCraftViewAsync());
                    return;
                }

                w.HideMainLayers();
                w.CullCraft();
                w.TickPlannedGlow();

                // next and nextAvailability start at zero, so the first craft frame refreshes
                // availability and badges at once. After that, availability refreshes every 0.25
                // seconds and badges and arrows every second.
                if (Time.unscaledTime >= nextAvailability)
                {
                    nextAvailability = Time.unscaledTime + 0.25f;
                    w.RefreshCraftAvailability();
                }

                using (CraftPerf.Time("pointer")) w.TrackCraftPointer();

                // Clicks, strokes, badge fades and deed checks need the fog and root to exist, and
                // they wait for any build to finish.
                if (w.craftFog != null && w.craftRoot != null && !w.craftBuilding)
                {
                    w.TrackCraftClicks();
                    w.TickCraftStrokes();
                    w.FadeCraftBadges();

                    // Every two seconds: opens chunks that have been earned, then updates the
                    // craft points and the plaque.
                    if (Time.unscaledTime >= w.craftDeedCheck)
                    {
                        w.craftDeedCheck = Time.unscaledTime + 2f;
                        w.OpenEarnedChunks(false);
                        w.UpdateCraftPoints();
                        w.RefreshCraftPlaque();
                    }
                }

                // Pixels per unit is zoom times the canvas scale, so zoom 2 on a canvas scaled 1.5
                // gives 3; with no canvas the factor is 1.
                if (w.craftFog != null) w.craftFog.PxPerUnit = w.zoom * (w.canvas != null ? w.canvas.scaleFactor : 1f);

                // State is flushed after all of the frame's updates, and the frame's stats and
                // timing are recorded last.
                w.FlushCraftState();
                w.CraftFrameStats();
                CraftPerf.Frame(Time.unscaledDeltaTime, Time.unscaledTime);

                if (Time.unscaledTime >= next)
                {
                    next = Time.unscaledTime + 1f;
                    w.RefreshCraftBadges();
                    w.RefreshCraftArrows();
                }
            }
        }

        // Hover floats over the picture; it does not touch layout.
        private partial class CraftHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
        {
            private TreeWindow window;
            private CraftTree.CNode node;
            private CraftTree.Chunk chunk;

            /// <summary>
            /// Until Set runs, window is null and every handler only changes the scale.
            /// </summary>
            public void Set(TreeWindow w, CraftTree.CNode n, CraftTree.Chunk c) { window = w; node = n; chunk = c; }

            public void OnPointerEnter(PointerEventData e)
            {
                // Shows the card at the pointer and enlarges the node slightly. A node inside a
                // chunk also marks that chunk's badge as hovered.
                window?.CraftTipShow(node, chunk, e.position);
                transform.localScale = Vector3.one * 1.06f;
                if (chunk != null && window?.craftFog != null) window.craftBadgeHover = window.craftFog.ChunkIndex(chunk);
            }

            public void OnPointerExit(PointerEventData e)
            {
                // A node with no chunk releases the shared tooltip, while one inside a chunk hides
                // the craft card. The hovered badge goes back to -1, which no chunk index matches.
                if (chunk == null) window?.ReleaseTooltip(); else window?.CraftTipHide();
                transform.localScale = Vector3.one;
                if (chunk != null && window != null) window.craftBadgeHover = -1;
            }

        }
    }
}
