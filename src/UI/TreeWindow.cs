/*
 * Shows and hides the passive skill tree window, and pauses its per-frame behaviours while it is
 * hidden. Hiding disables the canvas and every GraphicRaycaster under the window, switches off
 * enabled tickers and records them in paused; showing turns the raycasters back on and re-enables
 * exactly those recorded behaviours. ScanParts keeps a cache of the raycasters and tickers. It
 * walks the hierarchy again only when the build generation, the transform count, the root object
 * or a destroyed entry shows the cache is out of date. The window also builds the portal-beam
 * layer, starts a timed one-shot beam flash, and produces the trailing mark for disabled or broken
 * options.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PassiveTree;
namespace PassiveTree.UI
{
        public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
        {
        /// <summary>
        /// The single live window, read by IsOpen; IsOpen also needs root to exist and shown to be
        /// true.
        /// </summary>
        public static TreeWindow Instance;
        /// <summary>
        /// Set by Show. PauseInside acts only while this is false, and IsOpen reports it.
        /// </summary>
        bool shown;
        /// <summary>
        /// The root object at the last full scan, compared by reference in ScanParts, so a rebuilt
        /// root forces a new walk even if the counts match.
        /// </summary>
        GameObject partsRoot;
        // Tests: full walks of the shown tree.
        internal int TestPartsScans;

        /// <summary>
        /// Null until the window is built; Show and PauseInside do nothing while it is null, and
        /// Root, RootTransform and IsOpen report null or false.
        /// </summary>
        GameObject root;
        RectTransform rootRect;
        RectTransform content;
        RectTransform tooltip;
        RectTransform viewportRect;
        RectTransform sidePanel;
        Node tipNode;
        string hoverNodeId;
        /// <summary>
        /// Disabling this canvas is what hides the window; Show never deactivates root, it only
        /// activates it when showing.
        /// </summary>
        Canvas canvas;
        TextMeshProUGUI levelText;
        TextMeshProUGUI xpText;
        TextMeshProUGUI tipTitle;
        TextMeshProUGUI tipKind;
        TextMeshProUGUI tipBody;
        TextMeshProUGUI tipFoot;
        TextMeshProUGUI loading;
        TextMeshProUGUI devLine;
        TextMeshProUGUI versionText;
        TextMeshProUGUI tipCorrupt;
        Button devCheck;
        Transform bugsBtn;
        float devLineAt;
        Image loadVeil;
        CanvasGroup contentFade;
        RawImage tipGrain;
        Image tipDivL;
        Image tipDivR;
        Image tipDiamond;
        Image tipFootLine;
        Image loadTrack;
        Image loadFill;
        RuneLine tipRunes;
        RectTransform attrFull;
        RectTransform attrTip;
        TextMeshProUGUI attrTipTitle;
        TextMeshProUGUI attrTipText;
        TextMeshProUGUI attrTipDmg;
        TextMeshProUGUI attrTipArms;
        TextMeshProUGUI attrTipPer;
        Image attrTipIcon;
        Image attrToggle;
        bool attrOpen;
        RectTransform bonusContent;
        ScrollRect bonusScroll;
        RectTransform wikiTip;
        TextMeshProUGUI wikiTitle;
        TextMeshProUGUI wikiText;
        bool tipPinned;
        bool tipSticky;
        RectTransform plaque;
        RectTransform pointsInfo;
        Image plaqueInfo;
        TextMeshProUGUI helpPenalty;
        float penaltyAt;
        TextMeshProUGUI plaqueBig;
        TextMeshProUGUI plaqueOf;
        TextMeshProUGUI helpFree;
        RectTransform badgeTip;
        TextMeshProUGUI badgeTitle;
        TextMeshProUGUI badgeKind;
        TextMeshProUGUI badgeText;
        bool altShown;
        TextMeshProUGUI tipKeys;
        TextMeshProUGUI tipVals;
        Image tipExtraRule;
        const float TileSize = 700f;
        Transform linkLayer;
        Transform nodeLayer;
        Transform masteryBackLayer;
        Transform beamLayer;
        Transform zoneLayer;
        Transform zoneMarkLayer;
        Transform zoneTopLayer;
        PortalZoneField zoneField;
        PortalZoneRunes zoneRunes;
        PortalZoneRim zoneRim;
        PortalZoneMarks zoneMarks;
        PortalZoneFlow zoneFlow;
        PortalZoneRuneFlow zoneRuneFlow;
        PortalZoneSparks zoneSparks;
        long? zoneKey;
        float zoneBeat;
        internal static bool TestNoBoxCull;
        internal int TestZoneRebuilds;
        const float GlowZoom = 0.34f;
        const float FlatZoom = 0.19f;
        int lod;
        const int TilesWokenPerFrame = 2;
        const double TileWakeMs = 3.0;
        internal int TestWoken;
        internal double TestWakeMaxMs;
        Progress bound;
        bool built;
        TextMeshProUGUI searchText;
        TextMeshProUGUI searchCount;
        TextMeshProUGUI gateCount;
        Image searchBox;
        TreeSearchInput searchInput;
        Image searchClear;
        RectTransform searchViewport;
        bool searchDirty;
        bool searchFocused;
        bool respec;
        TextMeshProUGUI confirmText;
        TextMeshProUGUI payTitle;
        TextMeshProUGUI payCoinText;
        TextMeshProUGUI payEyeText;
        Image payPlate;
        TextMeshProUGUI confirmCost;
        Button confirmApply;
        Button confirmCancel;
        GameObject respecPanel;
        GameObject confirmBar;
        Button respecBtn;
        Button resetAllBtn;
        HashSet<string> rootedPending;
        int gatesValue;
        static int phantomMissing;
        static BuildCode.Build phantomBuild;
        bool applyingBatch;
        AllocationCelebration confirmationVfx;
        AllocationSound confirmationSound;
        bool revealLinksDirty;
        RectTransform generationBox;
        int buildFails;
        float lastFail;
        const int BuildTries = 3;
        const float BuildDelay = 3f;
        float settledAt;
        const float PlaqueY = -309.16785f;
        const float PlaqueScale = 0.6f;
        const float HelpScale = 0.72f;
        const float PlaqueDesignW = 250f;
        const float PlaqueDesignH = 76f;
        RectTransform classPlaque;
        RectTransform classInfo;
        TextMeshProUGUI className;
        TextMeshProUGUI classInfoText;
        const float DockX = -183f;
        const float DockTop = -84f;
        const float DockGap = 4f;
        bool plaquesDocked;
        int plaqueSibling;
        int classPlaqueSibling;
        const float BadgeR = 386.4598f;
        const float BadgeSize = 72.46121f;
        const float BadgeStep = 17f;
        const float BadgeArc = 170f;
        const float AttrScale = 0.62f;
        const float AttrTipW = 430f;
        const float BarW = 2048f;
        const float BarH = 246f;
        const float SearchX = 1461f;
        const float AttrShift = 568f;
        Image xpFillBar;
        RectTransform topTitleGroup;
        RectTransform topAttrGroup;
        RectTransform topSearchGroup;
        RectTransform topXpGroup;
        RectTransform topInfoGroup;
        RectTransform phantomBar;
        TextMeshProUGUI phantomText;
        TextMeshProUGUI phantomSub;
        TextMeshProUGUI phantomSeat;
        Image phantomEye;
        TreeControlsHelp controlsHelp;
        const float TipW = 480f;
        const float HeadH = 56f;
        const float HeadBgW = 0.76f;
        const float HeadBgH = 0.8f;
        const float HeadBgY = 0.1f;
        Image tipHead;
        Image tipHeadBg;
        const float WikiTipW = 320f;
        RawImage bgTexture;
        RectTransform bgTextureRect;
        Rect lastBgRect;
        Image classArt;
        Image classFrame;
        const double BuildMsBackground = 4.0;
        const double BuildMsWatching = 30.0;
        int buildDone;
        int buildTotal;
        /// <summary>
        /// Part of the ScanParts stamp: any value different from partsGen makes the cached
        /// raycaster and ticker lists stale.
        /// </summary>
        int buildGen;
        float buildPulse;
        const bool BuildInOnePass = false;
        const int BuildFrames = 100;
        int stepsInFrame;
        static Sprite socketBack;
        List<(string, string)> index;
        int scanAt;
        bool scanning;
        List<Node> indexTodo;
        const int IndexPerFrame = 300;
        const double IndexMsPerFrame = 3.0;
        int mainIndexRechips;
        int mainIconRechips;
        const int TilesPerFrame = 2;
        bool jewelFocus;
        const float CurW = 760f;
        const float CurH = 210f;
        const float CurDivide = 0.5f;
        Image payCoinButton;
        Image payEyeButton;
        Image payCoinMark;
        Image payEyeMark;
        GameObject payStrip;
        Image payStripCoin;
        Image payStripEye;
        TextMeshProUGUI payStripCoinText;
        TextMeshProUGUI payStripEyeText;
        string arrowsFor;
        const float PlaqueRefZoom = 0.6f;
        const float PlaqueMinScale = 0.45f;
        const float PlaqueMaxScale = 5f;
        const float ArrowMinScale = 0.75f;
        const float ArrowMaxScale = 3.2f;
        long paintKey;
        internal int TestFullPasses;
        const string CGood = "#a5c783";
        const string CBad = "#C4614F";
        const string CDim = "#a6a18a";
        const string CGold = "#efd18b";
        const string CBody = "#dcd3b8";
        /// <summary>
        /// OptionMark writes this same colour literally for the disabled mark.
        /// </summary>
        const string CDisabled = "#c9a46a";
        StatSet tipStats;
        float tipBoost;
        const string CModified = "#8FD3FF";
        Node tipBoostAt;
        bool rowRechipped;
        bool rowRescaled;
        bool rowRestated;
        internal const string CAffixText = "#8888FF";
        internal const string CNum = "#8888FF";
        const string MarkerIndent = "\u2003\u2003";
        Action<bool> tipPin;
        UITooltip socketTip;
        RectTransform socketAnchor;
        RectTransform dmgPanel;
        TextMeshProUGUI dmgHead;
        const float DmgW = 540f;
        const int DmgStats = 8;
        TextMeshProUGUI trailText;
        Node trailSocket;
        float reachCache;
        const float MaxZoom = 2.2f;
        const float ZoomStep = 1.25f;
        const float TreeOverflow = 1.5f;
        static bool loggedScroll;
        const float ZoomSpeed = 18f;
        float zoomTarget;
        bool zooming;
        Vector2 zoomPivot;
        Vector2 zoomAt;
        float nextPulse;
        Image bgBase;
        RawImage ambNebula;
        AmbienceMotes ambStars;
        AmbienceMotes ambMotes;
        AmbienceMotes ambEmbers;
        bool waving;
        float cutBeat;
        RectTransform classLayer;
        TextMeshProUGUI classCounter;
        ClassLinkMesh classLinkMesh;
        string classLinkSig;
        string classShown;
        bool craftMode;
        RectTransform craftRoot;
        CraftFog craftFog;
        Image craftTabMain;
        Image craftTabCraft;
        RectTransform craftTip;
        TextMeshProUGUI craftTipTitle;
        TextMeshProUGUI craftTipSub;
        RectTransform craftPoints;
        TextMeshProUGUI craftStyleLabel;
        Vector2 craftMainPan;
        float craftMainZoom;
        Vector2 craftSavedPan;
        float craftSavedZoom;
        bool craftResume;
        Vector2 craftCullPan;
        float craftCullZoom;
        CraftTree.CNode craftSketchTip;
        PointerEventData craftPointer;
        float craftFrameSum;
        float craftFrameWorst;
        float craftFrameSince;
        int craftFrames;
        int craftZoomFrames;
        bool craftBuilding;
        TextMeshProUGUI craftWait;
        const float TabW = 170f;
        const float TabH = 42f;
        const float TabGap = 8f;
        float tabCallAt;
        long craftOwner;
        CraftSketch craftSketch;
        const float CorridorRadius = 80f;
        static Sprite craftCenter;
        Image craftWaitFill;
        const bool CraftInOnePass = true;
        bool craftStateDirty;
        CraftPlannedGlow craftPlannedGlow;
        string plannedGlowKey;
        bool craftEntryLog;
        Transform craftArrowLayer;
        string craftArrowsFor;
        Transform craftHaloLayer;
        int craftLeftValue;
        internal float craftDeedCheck;
        TextMeshProUGUI craftPointsText;
        Image craftXpFill;
        internal static bool DebugAllDeeds;
        static long debugFor;
        const float StrokeTime = 0.5f;
        GameObject[] craftSliders;
        TextMeshProUGUI craftModeLabel;
        List<Node> craftSearchList;
        string craftCutName;
        Vector3 craftDownAt;
        bool craftDownFree;
        const float PaperBadgeD = 180f;
        GameObject craftDebug;
        TextMeshProUGUI craftInfLabel;
        TextMeshProUGUI craftDeedsLabel;
        TextMeshProUGUI craftTintLabel;
        bool craftSharedTip;
        CraftTree.Chunk craftTipChunk;
        Button craftFollowButton;
        Image craftFollowCheck;
        float craftFollowWidth;
        float craftRerollWidth;
        const float CraftButtonHeight = 32f;
        const float CraftRowButtonHeight = 26f;
        static Sprite eyeSprite;
        Image craftProgressTrack;
        Image craftProgressFill;
        Image craftQuestTrack;
        Image craftQuestFill;
        Image craftQuestRule;
        bool craftFogWasAnimating;
        RectTransform craftPlaque;
        RectTransform craftPointsInfo;
        TextMeshProUGUI craftPlaqueBig;
        TextMeshProUGUI craftPlaqueOf;
        TextMeshProUGUI craftHelpFree;
        RectTransform craftTasks;
        Image craftTasksBg;
        TextMeshProUGUI craftTasksHead;
        TextMeshProUGUI craftTasksRule;
        TextMeshProUGUI craftTrackLabel;
        Button craftTrack;
        Image craftTrackTick;
        const float TasksW = 440f;
        const float TasksPad = 22f;
        const float TaskBox = 22f;
        RectTransform treeSwitchBox;
        RectTransform customRoot;
        TextMeshProUGUI customHeader;
        string customShown;
        Vector2 customMainPan;
        float customMainZoom;
        Jewels.Gem carried;
        Image carriedImage;
        float swallowRightUntil;
        bool invOver;
        Animator invAnimator;
        AnimatorUpdateMode invAnimMode;
        bool invAnimTaken;
        string carriedOrigin;
        ItemDrop.ItemData pendingDrag;
        Inventory pendingDragFrom;
        Transform jewelFieldLayer;
        Transform jewelLinkLayer;
        Transform jewelMarkLayer;
        JewelLinkGlow jewelLinkGlow;
        long? jewelZoneKey;
        float jewelGlowZoom;
        static Sprite frameSprite;
        static Sprite wispSprite;
        static Texture2D fogTex;
        static Texture2D dotTex;
        static Texture2D choirFog;
        static Texture2D choirAtlas;
        static Sprite[] choirCells;
        const float WispSilhouette = 0.5f;
        const int WispsPerZone = 16;
        const int WispLimit = 48;
        const int RunnerLimit = 12;
        const int CalmWisps = 4;
        float jewelFogNext;
        bool jewelWaved;
        MainTreeModel mainModel;
        CraftTreeModel craftModel;
        const float ClassPanelW = 480f;
        const float ClassTreeD = 430f;
        RectTransform pathClassRow;
        RectTransform pathClassPlate;
        RectTransform pathClassCard;
        RectTransform pathClassPanel;
        RectTransform pathClassBody;
        TextMeshProUGUI pathClassCardText;
        TextMeshProUGUI pathClassPanelTitle;
        TextMeshProUGUI pathClassPanelText;
        TextMeshProUGUI pathClassCollapseLabel;
        TreePaths.Def pathClassRowFor;
        string pathClassCardFor;
        string pathClassPanelFor;
        bool pathClassCollapsed;
        PathClassHost pathClassHost;
        const float PlatePortrait = 64f;
        const float PlateSlot = 92f;
        RectTransform pathPicker;
        TextMeshProUGUI pathHint;
        Button pathButton;
        TextMeshProUGUI pathButtonLabel;
        const float PathBadge = 104f;
        const float PathGap = 26f;
        TreePaths.Def hovered;
        bool flying;
        Vector2 flyTo;
        float flyZoom;
        ClassTrees.Def nestDef;
        ClassTrees.ClassNode nestNode;
        bool nestTake;
        bool nestSet;
        Vector2 nestPendAt;
        Image nestGhost;
        static Sprite sleepFeather;
        Vector2 nestSleepCentre;
        static Sprite ravenSprite;
        static Sprite nestSprite;
        RectTransform ravenLayer;
        Image nestRing;
        float nestFade;
        Vector2 nestShownAt;
        Flock flock;
        const int NestRavens = 5;
        const int FlockRavens = 7;
        const float RavenPx = 26f;
        RectTransform uiModBox;
        internal string TestUiModNoticeText;
        internal Button TestUiModClose;

        /// <summary>
        /// Order matters here: root is activated before the scan so it can see the children, and
        /// the shown flag is set before PauseInside, which returns early while shown is true.
        /// Nothing happens at all before the window is built.
        /// </summary>
        void Show(bool on)
        {
                if (root == null)
                {
                        return;
                }

                if (on && !root.activeSelf)
                {
                        root.SetActive(true);
                }
                shown = on;
                // Moving the version text to the last sibling makes it draw over everything else
                // in its parent each time the window opens.
                if (on && versionText != null)
                {
                        versionText.transform.SetAsLastSibling();
                }
                if (canvas != null)
                {
                        canvas.enabled = on;
                }
                // The raycaster on this object is set directly, and again through rays below,
                // since GetComponentsInChildren includes the object's own components.
                GraphicRaycaster direct = GetComponent<GraphicRaycaster>();
                if (direct != null)
                {
                        direct.enabled = on;
                }
                // Refreshes the cached lists so that raycasters added since the last show or hide
                // are toggled too.
                ScanParts();
                foreach (GraphicRaycaster caster in rays)
                {
                        if (caster != null)
                        {
                                caster.enabled = on;
                        }
                }
                // Only behaviours that PauseInside switched off are re-enabled; ones that were
                // already disabled when hiding stay off. Clearing the list stops a later show from
                // enabling them again.
                if (on)
                {
                        foreach (Behaviour b in paused)
                        {
                                if (b != null)
                                {
                                        b.enabled = true;
                                }
                        }
                        paused.Clear();
                        return;
                }
                // Clears the UI selection when it sits inside this window, so a hidden button or
                // field does not keep keyboard focus.
                PauseInside();
                EventSystem es = EventSystem.current;
                if (es != null && es.currentSelectedGameObject != null
                    && es.currentSelectedGameObject.transform.IsChildOf(transform))
                {
                        es.SetSelectedGameObject(null);
                }
        }
        // While hidden, the tree's own ticking parts are switched off and remembered, so
        // Show can switch them back on.
        void PauseInside()
        {
                // Skips work while the window is shown or not yet built. Tickers that are already
                // disabled are skipped, so calling this twice while hidden never records one
                // twice.
                if (shown || root == null)
                {
                        return;
                }
                ScanParts();
                foreach (MonoBehaviour b in tickers)
                {
                        if (b == null || !b.enabled)
                        {
                                continue;
                        }
                        b.enabled = false;
                        paused.Add(b);
                }
        }
        /// <summary>
        /// Rebuilds the raycaster and ticker lists only when the cache is stale. It is fresh when
        /// buildGen is unchanged, the hierarchy's transform count is unchanged, the same root
        /// object is in place, and no cached entry has been destroyed. Example: destroying one node
        /// object removes its transform, so the count drops from, say, 5000 to 4999 and a full walk
        /// follows.
        /// </summary>
        void ScanParts()
        {
                int now = transform.hierarchyCount;
                // The object casts compare references and skip Unity's overloaded equality, so a
                // destroyed but still-referenced root counts as the same object, and the stamp
                // alone does not treat it as changed.
                bool fresh = partsGen == buildGen && partsCount == now && (object)partsRoot == (object)root;
                if (fresh)
                {
                        foreach (GraphicRaycaster caster in rays)
                        {
                                // Unity reports a destroyed component as equal to null, so one
                                // destroyed raycaster or ticker is enough to force a fresh walk.
                                if (caster == null)
                                {
                                        fresh = false;
                                        break;
                                }
                        }
                        if (fresh)
                        {
                                foreach (MonoBehaviour b in tickers)
                                {
                                        if (b == null)
                                        {
                                                fresh = false;
                                                break;
                                        }
                                }
                        }
                }
                if (fresh)
                {
                        return;
                }
                // The stamp is recorded before the walk, so the next call stays cached even when
                // root is null and only raycasters were collected.
                TestPartsScans++;
                partsGen = buildGen;
                partsCount = now;
                partsRoot = root;

                rays.Clear();
                tickers.Clear();
                // The true argument includes inactive objects, so raycasters under hidden panels
                // are toggled as well.
                GetComponentsInChildren(true, rays);
                if (root == null)
                {
                        return;
                }
                // Fills the reused scanBuf list instead of allocating a new array on each walk.
                root.GetComponentsInChildren(true, scanBuf);
                foreach (MonoBehaviour b in scanBuf)
                {
                        // UI Graphic components are never paused, and neither are types from other
                        // assemblies; only this assembly's own behaviours can be tickers.
                        if (b == null || b is Graphic)
                        {
                                continue;
                        }
                        if (b.GetType().Assembly != typeof(TreeWindow).Assembly)
                        {
                                continue;
                        }
                        if (Ticks(b.GetType()))
                        {
                                tickers.Add(b);
                        }
                }
                // Empties the buffer so it holds no references between scans.
                scanBuf.Clear();
        }
        // Tests: the cache against a fresh walk. The stamp does not follow SetActive
        // (hierarchyCount does not change with active flags), so this check keeps the
        // cache true past a toggle.
        internal string TestPartsMismatch()
        {
                ScanParts();
                HashSet<GraphicRaycaster> truth = new HashSet<GraphicRaycaster>(
                        GetComponentsInChildren<GraphicRaycaster>(true));
                HashSet<MonoBehaviour> tickNow = new HashSet<MonoBehaviour>();
                if (root != null)
                {
                        foreach (MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>(true))
                        {
                                if (mb == null || mb is Graphic)
                                {
                                        continue;
                                }
                                if (mb.GetType().Assembly != typeof(TreeWindow).Assembly)
                                {
                                        continue;
                                }
                                if (Ticks(mb.GetType()))
                                {
                                        tickNow.Add(mb);
                                }
                        }
                }
                HashSet<GraphicRaycaster> castKept = new HashSet<GraphicRaycaster>(
                        System.Linq.Enumerable.Where(rays, r => r != null));
                HashSet<MonoBehaviour> tickKept = new HashSet<MonoBehaviour>(
                        System.Linq.Enumerable.Where(tickers, b => b != null));
                if (!truth.SetEquals(castKept))
                {
                        return "raycasters: walk " + truth.Count + ", kept " + castKept.Count;
                }
                if (!tickNow.SetEquals(tickKept))
                {
                        return "tickers: walk " + tickNow.Count + ", kept " + tickKept.Count;
                }
                return null;
        }
        /// <summary>
        /// Counts destroyed entries too, because it reads the raw lists.
        /// </summary>
        internal int TestPartsCount => rays.Count + tickers.Count;

        /// <summary>
        /// False before the window is built and while it is hidden.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance.root != null && Instance.shown;
        // A type ticks when it, or one of this assembly's base types under it, declares
        // Update or LateUpdate.
        static bool Ticks(Type t)
        {
                if (ticking.TryGetValue(t, out bool v))
                {
                        return v;
                }
                bool b = false;
                const BindingFlags H = BindingFlags.Instance | BindingFlags.Public
                                       | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type c = t; c != null && c != typeof(MonoBehaviour) && c.Assembly == typeof(TreeWindow).Assembly; c = c.BaseType)
                {
                        if (c.GetMethod("Update", H, null, Type.EmptyTypes, null) != null
                            || c.GetMethod("LateUpdate", H, null, Type.EmptyTypes, null) != null)
                        {
                                b = true;
                                break;
                        }
                }
                ticking[t] = b;
                return b;
        }

        /// <summary>The transform of the window's root object, or null before it is built.</summary>
        public Transform Root => root != null ? root.transform : null;

        /// <summary>True while the tree is open, and on the frame Esc closed it and the next.</summary>
        public static bool EscapeOwned => IsOpen || Time.frameCount - escFrame <= 1;

        /// <summary>The root object's transform, or null before it is built.</summary>
        internal Transform RootTransform => root != null ? root.transform : null;
        internal GameObject RootObject => root;
        /// <summary>
        /// Null when bugsBtn is not a RectTransform.
        /// </summary>
        internal RectTransform BugsButton => bugsBtn as RectTransform;

        static bool AltHeld => ItemTooltip.AltHeld;

        /// <summary>The trailing mark a row carries when what it offers is disabled or broken.</summary>
        internal static string OptionMark(RowPick pick)
        {
                if (pick == RowPick.Disabled)
                {
                        return "  <color=#c9a46a>" + L.Id("ui.tree.disabled", "(disabled)") + "</color>";
                }
                if (pick != RowPick.Broken)
                {
                        return "";
                }

                return "  " + L.Id("ui.tree.broken", "(broken)");
        }

        // A sparse map can have thousands of far-apart nodes; (x << 32) ^ y, not x * 100 + y.
        static long TileKey(int x, int y)
        {
                return ((long)x << 32) ^ (uint)y;
        }

        /// <summary>
        /// Creates the PortalBeams object under content, centred on content's middle with a
        /// 20000-square rect, and stores its component in beams for FlashPortals and TickBeams.
        /// </summary>
        RectTransform Beams()
        {
                GameObject go = UiKit.Go("PortalBeams", content);
                RectTransform rt = go.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = Vector2.zero;
                rt.sizeDelta = new Vector2(20000f, 20000f);
                beams = go.AddComponent<PortalBeams>();
                return rt;
        }

        /// <summary>
        /// Null until Beams runs; FlashPortals and BeamLinesForTest check for that.
        /// </summary>
        PortalBeams beams;
        const float FlashSeconds = 1.8f;
        const float FlashRest = 0.35f;
        /// <summary>
        /// Unscaled time at which Flashing turns false again, so the flash still ends when the
        /// game's time scale is zero.
        /// </summary>
        float flashUntil;

        /// <summary>True while the one-shot portal flash is running.</summary>
        public bool Flashing => Time.unscaledTime < flashUntil;

        /// <summary>Flashes the portal beams once, with an optional sound; a repeat within
        /// FlashRest is ignored.</summary>
        public void FlashPortals(bool sound = false)
        {
                if (Tree.Portals.Count == 0)
                {
                        return;
                }
                // Safety only (dense toggling); everyday show/hide is past FlashRest.
                if (Time.unscaledTime - flashedAt < FlashRest)
                {
                        return;
                }

                // Both stamps are set even when beams is still null, so the rest period and
                // Flashing still apply before the beam layer exists.
                flashedAt = Time.unscaledTime;
                flashUntil = Time.unscaledTime + FlashSeconds;
                if (beams != null)
                {
                        beams.FlashAt = Time.unscaledTime;
                }
                if (sound)
                {
                        Sfx.PortalBurst();
                }
        }

        /// <summary>
        /// Runs one TickBeams pass as if the given portal were hovered, and returns the beam line
        /// count, or -1 without a beam layer. The finally block restores the real hover id even if
        /// TickBeams throws.
        /// </summary>
        internal int BeamLinesForTest(string hoverPortal)
        {
                string keep = hoverNodeId;
                hoverNodeId = hoverPortal;
                try
                {
                        TickBeams();
                        return beams != null ? beams.Lines.Count : -1;
                }
                finally
                {
                        hoverNodeId = keep;
                }
        }

}
}
