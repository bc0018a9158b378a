/*
 * Declares the state that the passive tree window's partial files share. Each window owns its own
 * dictionaries and lists of node, link, tile and crafting-map views, its lists of tooltip and
 * panel widgets, its flags and counters (many starting at -1), its search buffers, and its queued
 * allocation and refund selections. Static colour palettes and key-to-label tables are shared by
 * every TreeWindow. Two helpers at the end classify a node against the bound data. NodeState
 * returns a code from 0 to 4, and IsHeldOrPending gives the yes-or-no form of the same checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// Passives screen: the zoomable view of the class tree.
    public partial class TreeWindow : MonoBehaviour, IWikiHost
    {
        private readonly List<Behaviour> paused = new List<Behaviour>();
        /// <summary>
        /// Starts at -1, a value that no list index takes.
        /// </summary>
        private int attrTipLeaving = -1;
        /// <summary>
        /// Each tuple item is read by position (Item1, Item2, Item3), so the order image, text,
        /// text must stay the same wherever rows are added or read.
        /// </summary>
        private readonly List<(Image, TextMeshProUGUI, TextMeshProUGUI)> bonusRows = new List<(Image, TextMeshProUGUI, TextMeshProUGUI)>();
        /// <summary>
        /// Besides its two images and two texts, each cell carries a Stat value, so the cell's
        /// graphics and the stat it belongs to travel together in one entry.
        /// </summary>
        private readonly List<(Image, Image, TextMeshProUGUI, TextMeshProUGUI, Stat)> attrCells = new List<(Image, Image, TextMeshProUGUI, TextMeshProUGUI, Stat)>();
        private readonly List<Image> tipEdges = new List<Image>();
        /// <summary>
        /// Starts at 1, not 0.
        /// </summary>
        private float penaltyShare = 1f;
        private readonly List<(Image, Image, Subclasses.Def)> badges = new List<(Image, Image, Subclasses.Def)>();
        private readonly List<(TextMeshProUGUI, TextMeshProUGUI, TextMeshProUGUI, TextMeshProUGUI)> helpRows = new List<(TextMeshProUGUI, TextMeshProUGUI, TextMeshProUGUI, TextMeshProUGUI)>();
        private readonly List<Image> tipMarkers = new List<Image>();
        private readonly List<(Image, TextMeshProUGUI, TextMeshProUGUI)> tipBlocks = new List<(Image, TextMeshProUGUI, TextMeshProUGUI)>();
        private readonly List<(Image, TextMeshProUGUI, TextMeshProUGUI, Button)> tipRows = new List<(Image, TextMeshProUGUI, TextMeshProUGUI, Button)>();
        /// <summary>
        /// The three string fields start empty rather than null, so string methods can be called on
        /// them before anything is assigned.
        /// </summary>
        private string shelfOf = "";
        private string extraKeys = "";
        private string extraVals = "";
        private readonly List<(string, string, RowPick)> rowsOf = new List<(string, string, RowPick)>();
        /// <summary>
        /// A string-keyed Dictionary with the default comparer compares keys ordinally and
        /// case-sensitively, so ids must match exactly in case.
        /// </summary>
        private readonly Dictionary<string, NodeView> views = new Dictionary<string, NodeView>();
        private readonly List<(RectTransform, Vector2, string)> arrows = new List<(RectTransform, Vector2, string)>();
        private readonly List<LinkView> links = new List<LinkView>();
        /// <summary>
        /// The view opens at this zoom value of 0.2 until something changes it.
        /// </summary>
        private float zoom = 0.2f;
        /// <summary>
        /// The same Tile type is held both in this long-keyed map and in the list below, so adding
        /// or removing a tile means updating both.
        /// </summary>
        private readonly Dictionary<long, Tile> tiles = new Dictionary<long, Tile>();
        private readonly List<Tile> tileList = new List<Tile>();
        private readonly List<NodeView> pulsing = new List<NodeView>();
        private readonly List<NodeView> hoverAnimations = new List<NodeView>();
        /// <summary>
        /// These two flags start true, unlike most flags here, so the first check of either finds
        /// it already set.
        /// </summary>
        private bool cullDirty = true;
        private bool visibleDirty = true;
        /// <summary>
        /// A width and height of -1 cannot belong to any real on-screen rectangle, and Rect
        /// equality compares each component, so this starting value differs from every real
        /// rectangle.
        /// </summary>
        private Rect lastCull = new Rect(0f, 0f, -1f, -1f);
        /// <summary>
        /// Starts far below any non-negative time value.
        /// </summary>
        private float flashedAt = -999f;
        private readonly List<string> shownPortals = new List<string>();
        private readonly List<MaskableGraphic> crimsonParts = new List<MaskableGraphic>();
        private readonly PortalZoneSet zoneSet = new PortalZoneSet();
        private readonly List<Tile> toWake = new List<Tile>();
        private readonly List<GameObject> asleep = new List<GameObject>();
        /// <summary>
        /// A Stopwatch made with new starts stopped at zero elapsed time and measures nothing until
        /// it is started.
        /// </summary>
        private readonly Stopwatch nodeWakeClock = new Stopwatch();
        private readonly Stopwatch wakeClock = new Stopwatch();
        private bool firstOpen = true;
        private string query = "";
        private readonly HashSet<string> hits = new HashSet<string>();
        private readonly OrderedNodeSelection pendingAdd = new OrderedNodeSelection();
        private readonly Dictionary<string, int> pendingChoice = new Dictionary<string, int>();
        private readonly HashSet<string> refundSel = new HashSet<string>();
        private readonly HashSet<string> refundOpt = new HashSet<string>();
        /// <summary>
        /// rootedPFrame and its Add, Refund and Held counters form one group, and the four gates
        /// fields below form a second group of the same shape. All eight start at -1.
        /// </summary>
        private int rootedPFrame = -1;
        private int rootedPAdd = -1;
        private int rootedPRefund = -1;
        private int rootedPHeld = -1;
        private int gatesFrame = -1;
        private int gatesPending = -1;
        private int gatesRefund = -1;
        private int gatesHeld = -1;
        private readonly AllocationSequence confirmationSequence = new AllocationSequence();
        private readonly Dictionary<string, List<LinkView>> confirmationLinks = new Dictionary<string, List<LinkView>>();
        private readonly HashSet<string> confirmationUnrevealed = new HashSet<string>();
        private readonly List<(Image, GameObject, string)> bossStrip = new List<(Image, GameObject, string)>();
        private readonly List<(Image, GameObject, string)> dungeonStrip = new List<(Image, GameObject, string)>();
        private readonly List<Image> helpIcons = new List<Image>();
        /// <summary>
        /// These three start at -1, a width, scale and height that no real layout produces, so they
        /// differ from the first measured values.
        /// </summary>
        private float lastHeaderWidth = -1f;
        private float lastHeaderScale = -1f;
        private float lastHeaderHeight = -1f;
        private readonly List<Image> rowSelectors = new List<Image>();
        private readonly Stopwatch buildClock = new Stopwatch();
        private readonly List<(string, string)> mainIndex = new List<(string, string)>();
        private readonly List<(string, string)> craftIndex = new List<(string, string)>();
        private readonly List<string> scanTerms = new List<string>();
        private readonly List<string> newSearchHits = new List<string>();
        /// <summary>
        /// The field is readonly, so every use shares this one builder and sees whatever text the
        /// previous use left, unless it clears it first.
        /// </summary>
        private readonly StringBuilder hay = new StringBuilder();
        private readonly HashSet<string> focusHits = new HashSet<string>();
        /// <summary>
        /// Like hay, this is one shared builder whose contents persist between uses.
        /// </summary>
        private readonly StringBuilder arrowKey = new StringBuilder();
        private readonly List<int> markerAt = new List<int>();
        private readonly List<(string, string)> blocksOf = new List<(string, string)>();
        private int hoveredOption = -1;
        private readonly List<DmgRowUi> dmgRows = new List<DmgRowUi>();
        private readonly Dictionary<string, float> previewBoosts = new Dictionary<string, float>();
        private int previewBoostsFrame = -1;
        private float inventoryKeyAt = -1f;
        private readonly HashSet<string> ringOff = new HashSet<string>();
        private readonly HashSet<string> waveRebuild = new HashSet<string>();
        private readonly List<(Vector2, float)> cutWas = new List<(Vector2, float)>();
        private readonly Dictionary<string, ClassNodeView> classViews = new Dictionary<string, ClassNodeView>();
        private readonly List<(Image, string, string)> classLinks = new List<(Image, string, string)>();
        private int classVersion = -1;
        private readonly List<GameObject> craftHidden = new List<GameObject>();
        private readonly List<GameObject> craftHiddenUi = new List<GameObject>();
        private readonly List<CraftBadgeView> craftBadges = new List<CraftBadgeView>();
        private bool craftCullPending = true;
        private int craftBadgeHover = -1;
        private int craftPointerPiece = -1;
        /// <summary>
        /// All three components start at -1, which marks the value as not yet set from a real mouse
        /// position.
        /// </summary>
        private Vector3 craftLastMouse = new Vector3(-1f, -1f, -1f);
        private readonly HashSet<string> craftTaken = new HashSet<string>();
        private readonly Dictionary<string, List<CraftFog.Shape>> craftCorridors = new Dictionary<string, List<CraftFog.Shape>>();
        private readonly Dictionary<string, CraftNodeView> craftViews = new Dictionary<string, CraftNodeView>();
        private readonly Dictionary<string, List<string>> craftAdj = new Dictionary<string, List<string>>();
        private readonly HashSet<string> craftAnchors = new HashSet<string>();
        private readonly Dictionary<string, int> craftChunkIndex = new Dictionary<string, int>();
        private int craftViewGen = -1;
        private readonly Dictionary<string, Vector2[]> craftCurveCache = new Dictionary<string, Vector2[]>();
        private readonly Dictionary<int, HashSet<string>> craftAreaEntranceCache = new Dictionary<int, HashSet<string>>();
        private readonly Dictionary<string, byte> craftFogVisibility = new Dictionary<string, byte>();
        private readonly Dictionary<CraftClusters.Cluster, List<CraftFog.Shape>> craftClusterFog = new Dictionary<CraftClusters.Cluster, List<CraftFog.Shape>>();
        private readonly HashSet<string> pendingAreas = new HashSet<string>();
        private readonly Dictionary<string, CraftLinkPart> craftLinkParts = new Dictionary<string, CraftLinkPart>();
        private readonly HashSet<string> craftSectorIds = new HashSet<string>();
        private readonly Dictionary<string, int> craftSectorBuckets = new Dictionary<string, int>();
        private readonly List<LinkView> craftRoads = new List<LinkView>();
        private readonly Dictionary<string, CraftSketch> craftSketchParts = new Dictionary<string, CraftSketch>();
        private readonly Dictionary<string, int> craftChunkSig = new Dictionary<string, int>();
        private readonly List<LinkView> colRoad = new List<LinkView>();
        private readonly List<string> colRoadKey = new List<string>();
        private readonly List<CraftSketch.Mark> colMarks = new List<CraftSketch.Mark>();
        private readonly List<string> colMarkKey = new List<string>();
        private readonly List<CraftSketch.Link> colLinks = new List<CraftSketch.Link>();
        private readonly List<string> colLinkKey = new List<string>();
        private readonly List<CraftSketch.Entry> colEntries = new List<CraftSketch.Entry>();
        private readonly List<string> colEntryKey = new List<string>();
        /// <summary>
        /// int.MinValue is smaller than any count this field could be compared against.
        /// </summary>
        private int craftLastPoints = int.MinValue;
        private readonly List<(RectTransform, Vector2, string)> craftArrows = new List<(RectTransform, Vector2, string)>();
        private int craftLeftFrame = -1;
        private int craftLeftTaken = -1;
        private readonly Dictionary<int, (float, bool)> chunkEarned = new Dictionary<int, (float, bool)>();
        private readonly List<CraftStroke> craftStrokes = new List<CraftStroke>();
        private readonly Dictionary<int, string> craftShapeLink = new Dictionary<int, string>();
        private readonly Dictionary<string, int> craftDepth = new Dictionary<string, int>();
        private int craftSearchShown = -1;
        private readonly Dictionary<string, string> craftAreaHay = new Dictionary<string, string>();
        /// <summary>
        /// Unlike the lists around it, this field is not readonly, so it can be pointed at a
        /// different list rather than only changed in place.
        /// </summary>
        private List<int> craftSearchAreas = new List<int>();
        private int craftDownBtn = -1;
        private readonly Dictionary<string, Transform> craftNodeParts = new Dictionary<string, Transform>();
        private float craftTintArea = -1f;
        private float craftTintSector = -1f;
        private readonly List<Button> craftRerollButtons = new List<Button>();
        private readonly List<Image> craftSlotTracks = new List<Image>();
        private readonly List<Image> craftSlotFills = new List<Image>();
        private readonly List<string> craftSlotKeys = new List<string>();
        private readonly List<Image> craftProgressTicks = new List<Image>();
        private readonly List<TextMeshProUGUI> craftProgressLabels = new List<TextMeshProUGUI>();
        private readonly List<TextMeshProUGUI> craftBadgeLines = new List<TextMeshProUGUI>();
        private readonly List<(TextMeshProUGUI, TextMeshProUGUI, TextMeshProUGUI, TextMeshProUGUI)> craftHelpRows = new List<(TextMeshProUGUI, TextMeshProUGUI, TextMeshProUGUI, TextMeshProUGUI)>();
        private readonly List<TaskRow> craftTaskRows = new List<TaskRow>();
        private readonly List<(Image, string)> customTabs = new List<(Image, string)>();
        private readonly Dictionary<string, CustomNodeView> customViews = new Dictionary<string, CustomNodeView>();
        private readonly List<(Image, string, string)> customLinks = new List<(Image, string, string)>();
        private readonly List<GameObject> customHidden = new List<GameObject>();
        /// <summary>
        /// Keys are GameObject references, and a key stays in the dictionary after its object is
        /// destroyed until it is removed explicitly.
        /// </summary>
        private readonly Dictionary<GameObject, Lifted> lifted = new Dictionary<GameObject, Lifted>();
        private readonly Dictionary<string, Hand> choirHands = new Dictionary<string, Hand>();
        private readonly List<JewelZoneView> jewelZones = new List<JewelZoneView>();
        private readonly Dictionary<string, Image> jewelMarks = new Dictionary<string, Image>();
        private readonly Dictionary<string, Wisp> jewelMarkWisps = new Dictionary<string, Wisp>();
        private readonly HashSet<string> portalFramed = new HashSet<string>();
        private readonly HashSet<string> jewelFramed = new HashSet<string>();
        private readonly Dictionary<string, int> switchOpt = new Dictionary<string, int>();
        private readonly List<(TreePaths.Def, RectTransform, Image, TextMeshProUGUI)> pathBadges = new List<(TreePaths.Def, RectTransform, Image, TextMeshProUGUI)>();
        private readonly Dictionary<string, (Image, Image)> badgeLayers = new Dictionary<string, (Image, Image)>();

        /// <summary>
        /// This and every static field below are shared by all TreeWindow instances and keep their
        /// values across windows.
        /// </summary>
        private static readonly Dictionary<Type, bool> ticking = new Dictionary<Type, bool>();
        /// <summary>
        /// Starts at -10, below any non-negative frame number.
        /// </summary>
        private static int escFrame = -10;
        /// <summary>
        /// Color is a struct, so these four fields copy the TreeStyle values once, when this type
        /// is initialized.
        /// </summary>
        private static readonly Color BgDeep = TreeStyle.BgDeep;
        private static readonly Color PanelBg = TreeStyle.PanelBg;
        private static readonly Color GoldLine = TreeStyle.GoldLine;
        private static readonly Color GoldDim = TreeStyle.GoldDim;
        /// <summary>
        /// The three-argument Color constructor sets alpha to 1.
        /// </summary>
        private static readonly Color CraftNodeTint = new Color(0.714f, 0.524f, 0.238f);
        /// <summary>
        /// Ordinal comparers make these lookups exact, case-sensitive and independent of culture.
        /// </summary>
        private static readonly HashSet<string> phantom = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> phantomOption = new Dictionary<string, string>(StringComparer.Ordinal);
        private static string phantomName = "";
        /// <summary>
        /// The setter is private, so only TreeWindow can assign this value, while any code can read
        /// it.
        /// </summary>
        public static string PhantomCode { get; private set; } = "";
        private static bool phantomDiff = true;
        /// <summary>
        /// This array holds a single object name.
        /// </summary>
        private static readonly string[] foreignHud = new[] { "EpicHudPanelCanvas" };
        private static readonly List<GameObject> hiddenHud = new List<GameObject>();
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
        /// Eleven pairs, each a key and an icon name. The last three icon names carry a "pin:"
        /// prefix that the others lack.
        /// </summary>
        private static readonly (string, string)[] BossIcons =
        {
            ("defeated_eikthyr", "boss-eikthyr"),
            ("defeated_gdking", "boss-elder"),
            ("defeated_bonemass", "boss-bonemass"),
            ("defeated_dragon", "boss-moder"),
            ("defeated_goblinking", "boss-yagluth"),
            ("defeated_queen", "boss-queen"),
            ("defeated_fader", "boss-fader"),
            ("defeated_frozenking", "boss-frozen-king"),
            ("defeated_mistmother", "pin:mist-mother-pin"),
            ("defeated_rungard", "pin:rungard-pin"),
            ("defeated_morgrim", "pin:morgrim-pin"),
        };
        /// <summary>
        /// Eight icon names, in a fixed order.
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
        private static readonly Color ZebraC = new Color(1f, 1f, 1f, 0.028f);
        /// <summary>
        /// Seven sections, each an id, a display title and a list of lowercase tag words. Some
        /// words overlap in form, such as "farm" and "farming" in gathering.
        /// </summary>
        private static readonly (string, string, string[])[] BonusSectionTags =
        {
            ("body", "Body", new[] { "health", "stamina", "eitr", "carry", "comfort", "food" }),
            ("offence", "Offence", new[] { "damage", "melee", "ranged", "magic", "crit", "proj", "bomb", "combo", "sprint", "stun", "unarmed", "secondary", "physical", "knockback", "area", "onslaught" }),
            ("defence", "Defence", new[] { "defense", "armor", "block", "parry", "shield", "dodge", "thorns" }),
            ("elements", "Elements & Ailments", new[] { "ailment", "bleed", "fire" }),
            ("movement", "Movement", new[] { "move", "air", "stealth", "sail", "explore", "night" }),
            ("crafting", "Crafting", new[] { "craft", "build", "salvage", "potion", "mead", "oil", "gear" }),
            ("gathering", "Gathering", new[] { "gather", "farm", "farming", "cultivation", "crops", "beds", "sprouts", "beekeeping", "honey", "bee", "apiary", "hive", "resources", "chop", "mine", "fish", "hunt", "taming" }),
        };
        /// <summary>
        /// Converting Color32 to Color divides each byte by 255, so 9 becomes about 0.035 and 255
        /// becomes 1.
        /// </summary>
        private static readonly Color TipSheet = new Color32(9, 15, 18, 255);
        /// <summary>
        /// All four components are 24, so the border is equal on every side. RowBorder below uses
        /// 12 the same way.
        /// </summary>
        private static readonly Vector4 TipBorder = new Vector4(24f, 24f, 24f, 24f);
        private static readonly Color TipTitleC = RefinedUI.Gold;
        private static readonly Color TipTextC = RefinedUI.Ink;
        private static readonly Color TipDimC = RefinedUI.Muted;
        private static readonly Color TipKindC = Hex("#93b7d2");
        private static readonly Color TipRuleC = Hex("#655A3E");
        private static readonly Color TipEffTitleC = Hex("#e4c77e");
        private static readonly Color TipEffTextC = Hex("#c8c7b4");
        private static readonly Vector4 RowBorder = new Vector4(12f, 12f, 12f, 12f);
        private static readonly Color RowTitleC = Hex("#dcd3b8");
        private static readonly Color RowTitleOnC = Hex("#ead391");
        private static readonly Color RowTextC = RefinedUI.Good;
        private static readonly Color RowTextFreeC = Hex("#dcd3b8");
        private static readonly Color RowElsewhereC = Hex("#9aa3a6");
        private static readonly Color StartGlow = new Color(1f, 0.84f, 0.42f);
        /// <summary>
        /// Each match runs from a '&lt;' to the first '&gt;' after it, so in
        /// "&lt;b&gt;Fire&lt;/b&gt;" the regex matches "&lt;b&gt;" and "&lt;/b&gt;" but not the
        /// word between them.
        /// </summary>
        private static readonly Regex tagRx = new Regex("<[^>]*>");
        private static readonly Color TipHeld = new Color(1f, 0.84f, 0.45f);
        private static readonly Color TipFree = Color.white;
        private static readonly List<RaycastResult> craftHits = new List<RaycastResult>();
        /// <summary>
        /// These internal statics can be set from any type in the assembly and affect every window
        /// at once.
        /// </summary>
        internal static int CraftPathMode = 0;
        /// <summary>
        /// Display names do not always echo their keys: "armorer" shows as "Tanner", "delver" as
        /// "Relic seeker" and "road3" as "Headhunter". The collection initializer calls Add, so a
        /// duplicate key would throw when the type initializes.
        /// </summary>
        internal static readonly Dictionary<string, string> ProfNames = new Dictionary<string, string>
        {
            { "miner", "Miner" }, { "smith", "Smith" }, { "runecarver", "Runecarver" }, { "woodcutter", "Woodcutter" },
            { "builder", "Builder" }, { "shipwright", "Shipwright" }, { "hunter", "Hunter" }, { "armorer", "Tanner" },
            { "herder", "Herder" }, { "farmer", "Farmer" }, { "cook", "Cook" }, { "fisher", "Fisher" },
            { "forager", "Forager" }, { "beekeeper", "Beekeeper" }, { "brewer", "Mead brewer" },
            { "pathfinder", "Pathfinder" }, { "delver", "Relic seeker" }, { "road3", "Headhunter" },
        };
        /// <summary>
        /// This table has twenty keys against eighteen in ProfNames. The extra "sailor" and
        /// "tanner" keys map to the same icons as "shipwright" and "armorer".
        /// </summary>
        private static readonly Dictionary<string, string> PaperIcons = new Dictionary<string, string>
        {
            { "miner", "miner" }, { "smith", "smith" }, { "runecarver", "runogran" }, { "woodcutter", "woodcutter" },
            { "builder", "builder" }, { "shipwright", "sailor" }, { "sailor", "sailor" }, { "hunter", "hunter" },
            { "armorer", "tanner" }, { "tanner", "tanner" }, { "herder", "herder" }, { "farmer", "farmer" },
            { "cook", "cook" }, { "fisher", "fisher" }, { "forager", "forager" }, { "beekeeper", "beekeeper" },
            { "brewer", "brewer" }, { "pathfinder", "pathfinder" }, { "delver", "relic-seeker" }, { "road3", "headhunter" },
        };
        /// <summary>
        /// This dictionary is static and starts empty, so anything stored in it outlives any single
        /// window.
        /// </summary>
        private static readonly Dictionary<string, Sprite> paperSprites = new Dictionary<string, Sprite>();
        internal static bool CraftNoTint = true;
        private static readonly Color LinkLilac = new Color(0.718f, 0.627f, 0.898f);
        private static readonly Color TakenInk = new Color(1f, 0.82f, 0.42f);
        private static readonly List<(float, float)> clipped = new List<(float, float)>();

        /// <summary>Whether the node is already held or queued to be taken.</summary>
        private bool IsHeldOrPending(string id)
        {
            // The && short-circuits, so when bound is null the result is false without calling
            // IsPending. The result is true exactly when NodeState gives 2, 3 or 4.
            return bound != null && (bound.IsAllocated(id) || IsPending(id));
        }

        /// <summary>0 locked, 1 can be queued, 2 held, 3 queued, 4 held and marked for refund.</summary>
        private int NodeState(string id)
        {
            // With no bound data, every node reports locked.
            if (bound == null) return 0;
            // Held status is checked before queued status, so a node that is both held and queued
            // reports 2 or 4, never 3. Membership in refundSel counts only for held nodes: a held
            // id in refundSel gives 4, a held id outside it gives 2.
            if (bound.IsAllocated(id)) return refundSel.Contains(id) ? 4 : 2;
            // A queued node that is not held gives 3.
            if (IsPending(id)) return 3;
            // An id missing from Tree.Nodes gives 0 without calling CanQueue. A known node that is
            // neither held nor queued gives 1 only if CanQueue accepts it.
            return Tree.Nodes.TryGetValue(id, out var node) && CanQueue(node) ? 1 : 0;
        }
    }
}
