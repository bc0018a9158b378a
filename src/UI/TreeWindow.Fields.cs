/*
 * Declares the state of a Unity UI component that also implements IWikiHost and IClassTreeHost;
 * the file holds fields only, with no methods. Almost every collection is readonly, so each field
 * keeps one instance for the component's whole lifetime and only its contents change.
 * craftSearchAreas is the one collection that can be replaced wholesale. Staleness is tracked two
 * ways: boolean flags that start true, and markers seeded with -1, int.MinValue, NaN, -999 or a
 * negative-size rect.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI;

public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
{
    /// <summary>
    /// Behaviour is the Unity component type that carries an enabled flag, so entries here are
    /// individual components that can be switched on or off, not whole GameObjects.
    /// </summary>
    readonly List<Behaviour> paused = new();
    /// <summary>
    /// GraphicRaycaster is the Unity UI component that maps pointer positions to hits on graphics
    /// under its canvas, so this list holds the objects that decide which UI receives clicks.
    /// </summary>
    readonly List<GraphicRaycaster> rays = new();
    readonly List<MonoBehaviour> tickers = new();
    /// <summary>
    /// Both counters start at -1 rather than 0.
    /// </summary>
    int partsGen = -1;
    int partsCount = -1;
    int attrTipLeaving = -1;
    /// <summary>
    /// Each entry keeps one row's image and its two text labels together, so they can be reached by
    /// a single index.
    /// </summary>
    readonly List<(Image top, TextMeshProUGUI label, TextMeshProUGUI value)> bonusRows = new();
    readonly List<(Image bg, Image icon, TextMeshProUGUI name, TextMeshProUGUI val, Stat st)> attrCells = new();
    readonly List<Image> tipEdges = new();
    float penaltyShare = 1f;
    readonly List<(Image icon, Image ring, Subclasses.Def def)> badges = new();
    readonly List<(TextMeshProUGUI icon, TextMeshProUGUI glyph, TextMeshProUGUI name, TextMeshProUGUI sum)> helpRows = new();
    readonly List<Image> tipMarkers = new();
    readonly List<(Image img, TextMeshProUGUI head, TextMeshProUGUI body)> tipBlocks = new();
    readonly List<(Image img, TextMeshProUGUI title, TextMeshProUGUI text, Button btn)> tipRows = new();
    string shelfOf = "";
    string extraKeys = "";
    string extraVals = "";
    readonly List<(string id, string tab, RowPick pick)> rowsOf = new();
    /// <summary>
    /// Dictionary keys are unique, so there is at most one NodeView per string id, and
    /// Dictionary.Add with an existing id throws.
    /// </summary>
    readonly Dictionary<string, NodeView> views = new();
    readonly List<(RectTransform rt, Vector2 pos, string id)> arrows = new();
    readonly List<LinkView> links = new();
    /// <summary>
    /// Zoom starts at 0.2.
    /// </summary>
    float zoom = .2f;
    /// <summary>
    /// Tiles are keyed by a long; a Dictionary promises no iteration order, while tileList on the
    /// next line keeps the order its items were added.
    /// </summary>
    readonly Dictionary<long, Tile> tiles = new();
    readonly List<Tile> tileList = new();
    readonly List<NodeView> pulsing = new();
    readonly List<NodeView> hoverAnimations = new();
    /// <summary>
    /// Both flags start true, so they read as needing work before anything has set them.
    /// </summary>
    bool cullDirty = true;
    bool visibleDirty = true;
    /// <summary>
    /// The rect has width and height of -1, so it never equals a rect of zero or positive size.
    /// </summary>
    Rect lastCull = new(0, 0, -1, -1);
    /// <summary>
    /// -999 lies far below any time value counted up from zero.
    /// </summary>
    float flashedAt = -999f;
    readonly List<string> shownPortals = new();
    readonly List<MaskableGraphic> crimsonParts = new();
    readonly PortalZoneSet zoneSet = new();
    readonly List<Tile> toWake = new();
    readonly List<GameObject> asleep = new();
    /// <summary>
    /// Both stopwatches are created stopped with zero elapsed time and measure nothing until Start
    /// or Restart is called.
    /// </summary>
    readonly System.Diagnostics.Stopwatch nodeWakeClock = new();
    readonly System.Diagnostics.Stopwatch wakeClock = new();
    bool firstOpen = true;
    string query = "";
    /// <summary>
    /// A HashSet ignores a second add of the same id, so each id appears in it at most once.
    /// </summary>
    readonly HashSet<string> hits = new();
    readonly OrderedNodeSelection pendingAdd = new();
    readonly Dictionary<string, int> pendingChoice = new();
    readonly HashSet<string> refundSel = new();
    readonly HashSet<string> refundOpt = new();
    /// <summary>
    /// Each line declares four separate int fields, all starting at -1.
    /// </summary>
    int rootedPFrame = -1; int rootedPAdd = -1; int rootedPRefund = -1, rootedPHeld = -1;
    int gatesFrame = -1; int gatesPending = -1; int gatesRefund = -1, gatesHeld = -1;
    readonly AllocationSequence confirmationSequence = new();
    readonly Dictionary<string, List<LinkView>> confirmationLinks = new();
    readonly HashSet<string> confirmationUnrevealed = new();
    readonly List<(Image Img, GameObject Obj, string Key)> bossStrip = new();
    readonly List<(Image Img, GameObject Obj, string Key)> dungeonStrip = new();
    readonly List<Image> helpIcons = new();
    float lastHeaderWidth = -1f;
    float lastHeaderScale = -1f, lastHeaderHeight = -1f;
    readonly List<Image> rowSelectors = new();
    readonly System.Diagnostics.Stopwatch buildClock = new();
    readonly List<(string term, string id)> mainIndex = new();
    readonly List<(string term, string id)> craftIndex = new();
    readonly List<string> scanTerms = new();
    readonly List<string> newSearchHits = new();
    /// <summary>
    /// A StringBuilder held in a readonly field lives as long as the component, so its Clear method
    /// empties it while keeping the same instance.
    /// </summary>
    readonly System.Text.StringBuilder hay = new();
    readonly HashSet<string> focusHits = new();
    readonly System.Text.StringBuilder arrowKey = new();
    bool paintStale = true;
    readonly List<int> markerAt = new();
    readonly List<(string head, string body)> blocksOf = new();
    int hoveredOption = -1;
    readonly List<DmgRowUi> dmgRows = new();
    readonly Dictionary<string, float> previewBoosts = new();
    int previewBoostsFrame = -1;
    float inventoryKeyAt = -1f;
    int themeSeen = -1;
    readonly HashSet<string> ringOff = new();
    readonly HashSet<string> waveRebuild = new();
    readonly List<(Vector2 pos, float r)> cutWas = new();
    readonly Dictionary<string, ClassNodeView> classViews = new();
    readonly List<(Image img, string a, string b)> classLinks = new();
    readonly List<(Vector2[] pts, string cls, string entry)> classLinkPaths = new();
    int classVersion = -1;
    readonly List<GameObject> craftHidden = new();
    readonly List<GameObject> craftHiddenUi = new();
    readonly List<CraftBadgeView> craftBadges = new();
    bool craftCullPending = true;
    int craftBadgeHover = -1;
    int craftPointerPiece = -1;
    /// <summary>
    /// Starts at (-1, -1, -1).
    /// </summary>
    Vector3 craftLastMouse = new(-1f, -1f, -1f);
    readonly HashSet<string> craftTaken = new();
    readonly Dictionary<string, List<CraftFog.Shape>> craftCorridors = new();
    readonly Dictionary<string, CraftNodeView> craftViews = new();
    readonly Dictionary<string, List<string>> craftAdj = new();
    readonly HashSet<string> craftAnchors = new();
    readonly Dictionary<string, int> craftChunkIndex = new();
    int craftViewGen = -1;
    readonly Dictionary<string, Vector2[]> craftCurveCache = new();
    readonly Dictionary<int, HashSet<string>> craftAreaEntranceCache = new();
    /// <summary>
    /// Each key maps to a byte, so the stored value is limited to 0 through 255.
    /// </summary>
    readonly Dictionary<string, byte> craftFogVisibility = new();
    readonly Dictionary<CraftClusters.Cluster, List<CraftFog.Shape>> craftClusterFog = new();
    readonly HashSet<string> pendingAreas = new();
    readonly Dictionary<string, CraftLinkPart> craftLinkParts = new();
    readonly HashSet<string> craftSectorIds = new();
    readonly Dictionary<string, int> craftSectorBuckets = new();
    readonly List<LinkView> craftRoads = new();
    readonly Dictionary<string, CraftSketch> craftSketchParts = new();
    readonly Dictionary<string, int> craftChunkSig = new();
    readonly List<LinkView> colRoad = new();
    readonly List<string> colRoadKey = new();
    readonly List<CraftSketch.Mark> colMarks = new();
    readonly List<string> colMarkKey = new();
    readonly List<CraftSketch.Link> colLinks = new();
    readonly List<string> colLinkKey = new();
    readonly List<CraftSketch.Entry> colEntries = new();
    readonly List<string> colEntryKey = new();
    /// <summary>
    /// int.MinValue, the lowest possible int, is the starting value here.
    /// </summary>
    int craftLastPoints = int.MinValue;
    readonly List<(RectTransform rt, Vector2 pos, string id)> craftArrows = new();
    int craftLeftFrame = -1;
    int craftLeftTaken = -1;
    /// <summary>
    /// Each int key maps to a float fraction paired with a hold flag, stored as a value tuple, so
    /// updating either part means writing the whole tuple back.
    /// </summary>
    readonly Dictionary<int, (float frac, bool hold)> chunkEarned = new();
    readonly List<CraftStroke> craftStrokes = new();
    readonly Dictionary<int, string> craftShapeLink = new();
    readonly Dictionary<string, int> craftDepth = new();
    int craftSearchShown = -1;
    readonly Dictionary<string, string> craftAreaHay = new();
    /// <summary>
    /// Unlike its neighbours, this field is not readonly, so the whole list can be swapped for a
    /// new instance, not just refilled.
    /// </summary>
    List<int> craftSearchAreas = new();
    int craftDownBtn = -1;
    readonly Dictionary<string, Transform> craftNodeParts = new();
    float craftTintArea = -1f;
    float craftTintSector = -1f;
    readonly List<Button> craftRerollButtons = new();
    readonly List<Image> craftSlotTracks = new();
    readonly List<Image> craftSlotFills = new();
    readonly List<string> craftSlotKeys = new();
    readonly List<Image> craftProgressTicks = new();
    readonly List<TextMeshProUGUI> craftProgressLabels = new();
    readonly List<TextMeshProUGUI> craftBadgeLines = new();
    readonly List<(TextMeshProUGUI g, TextMeshProUGUI name, TextMeshProUGUI fit, TextMeshProUGUI hint)> craftHelpRows = new();
    readonly List<TaskRow> craftTaskRows = new();
    readonly List<(Image tab, string scene)> customTabs = new();
    readonly Dictionary<string, CustomNodeView> customViews = new();
    readonly List<(Image img, string a, string b)> customLinks = new();
    readonly List<GameObject> customHidden = new();
    /// <summary>
    /// Keys are GameObject instances; an entry stays in the dictionary after its GameObject is
    /// destroyed until it is removed.
    /// </summary>
    readonly Dictionary<GameObject, Lifted> lifted = new();
    readonly Dictionary<string, Hand> choirHands = new();
    readonly List<JewelZoneView> jewelZones = new();
    readonly Dictionary<string, Image> jewelMarks = new();
    readonly Dictionary<string, Wisp> jewelMarkWisps = new();
    readonly HashSet<string> portalFramed = new();
    readonly HashSet<string> jewelFramed = new();
    readonly Dictionary<string, int> switchOpt = new();
    readonly Dictionary<string, ClassNodeView> pathClassViews = new();
    readonly List<(TreePaths.Def def, RectTransform rt, Image box, TextMeshProUGUI lbl)> pathBadges = new();
    readonly Dictionary<string, (Image box, Image glow)> badgeLayers = new();
    readonly List<(int row, RavenAct act, string have)> ravenRows = new();
    /// <summary>
    /// Both components are NaN, so any ordered or equality comparison against them is false;
    /// Unity's Vector2 equality compares a squared distance against a small epsilon, and a NaN
    /// distance fails that test.
    /// </summary>
    Vector2 nestGhostAt = new(float.NaN, float.NaN);
    readonly Dictionary<string, Image[]> nestGhostSockets = new();
    readonly Dictionary<string, Image[]> ghostSleep = new();
    readonly Dictionary<string, Image[]> nestSleep = new();
    int nestSleepAt = -1;
    readonly List<Bird> nestBirds = new();
    readonly Dictionary<string, Image> roadMarks = new();
    int roadMarksAt = -1;
    /// <summary>
    /// All three counters in this group start at -1.
    /// </summary>
    int roadMarksHeld = -1;
}
