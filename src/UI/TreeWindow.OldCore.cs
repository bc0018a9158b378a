/*
 * Holds the tree window's state and its core show/hide and portal-effect code. Show switches the
 * canvas and every raycaster under the window. When hiding, it has PauseInside switch off this
 * assembly's per-frame behaviours under the root and record them, so the next Show(true) can
 * switch exactly those back on. Ticks answers, through cached reflection, whether a behaviour type
 * runs every frame. FlashPortals opens a timed window that TickBeams reads when it rebuilds beam
 * lines and flares from the portals that are not concealed. ZoneField, ZoneTop and ZoneMarks fill
 * their layers with full-size zone graphics tied to the shared zone set, Twin adds the coloured
 * copies, and BindZoneStates hooks up the set's node and link callbacks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost
    {
        public static TreeWindow Instance;
        /// <summary>
        /// All three must hold: an instance, a built root, and the shown flag that Show sets. A
        /// root that exists but is hidden counts as closed.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance.root != null && Instance.shown;

        // True while the tree is on screen.
        bool shown;

        /// <summary>
        /// Top object of the window. Until it exists, Show and PauseInside return at once and the
        /// Root accessors return null.
        /// </summary>
        GameObject root;
        RectTransform rootRect;
        RectTransform content;
        RectTransform tooltip;
        RectTransform viewportRect;
        RectTransform sidePanel;
        /// <summary>
        /// TickBeams treats this node as the hovered portal when nothing is hovered and the tooltip
        /// is on a portal-sized node.
        /// </summary>
        Node tipNode;
        /// <summary>
        /// Id of the node under the pointer. TickBeams reads it first, and BeamLinesForTest swaps
        /// it for the length of one pass.
        /// </summary>
        string hoverNodeId;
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
        /// <summary>
        /// Assigned by Beams(). It is null before that, which TickBeams and FlashPortals both
        /// check.
        /// </summary>
        PortalBeams beams;
        Transform zoneLayer;
        Transform zoneMarkLayer;
        Transform zoneTopLayer;
        const float GlowZoom = 0.34f;
        const float FlatZoom = 0.19f;
        int lod;
        const int TilesWokenPerFrame = 2;
        const double TileWakeMs = 3d;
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
        const double BuildMsBackground = 4d;
        const double BuildMsWatching = 30d;
        int buildDone;
        int buildTotal;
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
        const double IndexMsPerFrame = 3d;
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
        /// <summary>
        /// Hex colours for TextMeshPro rich-text color tags. OptionMark wraps the disabled label in
        /// CDisabled.
        /// </summary>
        const string CGood = "#a5c783";
        const string CBad = "#C4614F";
        const string CDim = "#a6a18a";
        const string CGold = "#efd18b";
        const string CBody = "#dcd3b8";
        const string CDisabled = "#c9a46a";
        StatSet tipStats;
        float tipBoost;
        const string CModified = "#8FD3FF";
        Node tipBoostAt;
        internal const string CAffixText = "#8888FF";
        internal const string CNum = "#8888FF";
        /// <summary>
        /// Two em-space characters (U+2003).
        /// </summary>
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
        CanvasGroup tipGroup;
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
        bool waving;
        float cutBeat;
        RectTransform classLayer;
        TextMeshProUGUI classCounter;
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
        string jewelZoneKey;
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

        // Whether a behaviour type of this assembly declares Update or
        // LateUpdate anywhere below MonoBehaviour. Cached per type.
        static bool Ticks(Type t)
        {
            // The result is stored on the first query for a type, so later queries for the same
            // type skip reflection.
            if (ticking.TryGetValue(t, out var known)) return known;
            // DeclaredOnly limits each lookup to methods the class itself declares, which is why
            // the loop walks base types by hand. Public and non-public methods both count, because
            // Unity also calls private Update and LateUpdate.
            const BindingFlags Own = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            bool ticks = false;
            // The walk stops at MonoBehaviour or at the first base class from another assembly, so
            // Update methods inherited from outside this assembly are ignored. Example: for B : A
            // : MonoBehaviour, where only A declares LateUpdate, B is found ticking on the second
            // step.
            for (var c = t; c != null && c != typeof(MonoBehaviour) && c.Assembly == typeof(TreeWindow).Assembly; c = c.BaseType)
            {
                // Only parameterless overloads match, which is the signature Unity calls each
                // frame.
                if (c.GetMethod("Update", Own, null, Type.EmptyTypes, null) != null ||
                    c.GetMethod("LateUpdate", Own, null, Type.EmptyTypes, null) != null)
                {
                    ticks = true;
                    break;
                }
            }
            // Stores the answer in the cache and returns it in one expression.
            return ticking[t] = ticks;
        }

        void Show(bool on)
        {
            // Before the root is built there is nothing to switch, and shown keeps its old value.
            if (root == null) return;
            // Show only ever activates the root and never deactivates it. Hiding goes through the
            // canvas, the raycasters and PauseInside, so the hierarchy stays active.
            if (on && !root.activeSelf) root.SetActive(true);
            shown = on;
            // Keep the version text on top after every rebuild.
            if (on && versionText != null) versionText.transform.SetAsLastSibling();
            if (canvas != null) canvas.enabled = on;
            // Hiding the canvas alone leaves its raycasters catching the
            // pointer, so they are switched along with it.
            var rc = GetComponent<GraphicRaycaster>();
            if (rc != null) rc.enabled = on;
            // The true argument includes inactive children, so raycasters under panels that are
            // currently inactive are switched as well.
            foreach (var r in GetComponentsInChildren<GraphicRaycaster>(true)) r.enabled = on;
            if (on)
            {
                // Re-enables only the behaviours PauseInside recorded. Entries destroyed in the
                // meantime compare equal to null under Unity's equality and are skipped.
                foreach (var b in paused) if (b != null) b.enabled = true;
                // Emptied so the next hide starts a fresh list.
                paused.Clear();
                return;
            }

            // Must come after shown is set to false above, because PauseInside returns early while
            // shown is true.
            PauseInside();
            var es = EventSystem.current;
            // Clears the event system's selection only when it lies inside this window, so the
            // event system is not left pointing into a hidden window. A selection elsewhere is
            // left alone.
            if (es != null && es.currentSelectedGameObject != null &&
                es.currentSelectedGameObject.transform.IsChildOf(transform))
            {
                es.SetSelectedGameObject(null);
            }
        }

        // While hidden, switch off this assembly's behaviours under the tree
        // that run Update or LateUpdate (graphics excepted). They are
        // switched back on the moment the tree is shown again.
        void PauseInside()
        {
            // Makes a call while the window is visible, or before it is built, do nothing.
            if (shown || root == null) return;
            // Includes inactive children, so behaviours on panels that are currently inactive are
            // checked too.
            foreach (var c in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Skips behaviours that were already disabled, so Show(true) does not turn on one
                // that was off before the window was hidden.
                if (c == null || !c.enabled || c is Graphic) continue;
                // Components from the engine or other assemblies are never touched. Only this
                // assembly's types for which Ticks returns true are paused and recorded.
                if (c.GetType().Assembly != typeof(TreeWindow).Assembly || !Ticks(c.GetType())) continue;
                c.enabled = false;
                paused.Add(c);
            }
        }

        /// <summary>
        /// Unity's overloaded null check also treats a destroyed root as null here.
        /// </summary>
        public Transform Root => root == null ? null : root.transform;

        // Esc belongs to the window while it is open, and for a frame after
        // it closed, so the game's pause menu does not open on the same press.
        public static bool EscapeOwned => IsOpen || Time.frameCount - escFrame <= 1;

        internal Transform RootTransform => root == null ? null : root.transform;

        internal GameObject RootObject => root;

        /// <summary>
        /// The as-cast gives null when the stored transform is not a RectTransform.
        /// </summary>
        internal RectTransform BugsButton => bugsBtn as RectTransform;

        static bool AltHeld => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

        internal static string OptionMark(RowPick pick)
        {
            // Broken and Disabled each return a suffix that begins with two spaces, and the
            // Disabled one is tinted with CDisabled. Any other pick returns an empty string, so
            // callers can append the result unconditionally.
            if (pick == RowPick.Broken) return "  " + L.Id("ui.tree.broken", "(broken)");
            if (pick == RowPick.Disabled) return "  <color=" + CDisabled + ">" + L.Id("ui.tree.disabled", "(disabled)") + "</color>";
            return "";
        }

        // Packs tile coordinates into one dictionary key.
        static long TileKey(int x, int y) { return ((long)x << 32) ^ (uint)y; }

        /// <summary>
        /// Creates a centred 20000-square child of content, adds the PortalBeams drawer to it and
        /// stores the drawer in beams for TickBeams and FlashPortals.
        /// </summary>
        RectTransform Beams() {
            var go = UiKit.Go("PortalBeams", content);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(20000, 20000);
            beams = go.AddComponent<PortalBeams>();
            return rt;
        }

        // How long one portal flash lasts.
        const float FlashSeconds = 1.8f;

        /// <summary>
        /// Stays true for FlashSeconds after the last accepted FlashPortals call. Unscaled time
        /// keeps it running while the game's time scale is zero.
        /// </summary>
        public bool Flashing => Time.unscaledTime < flashUntil;
        // Presses closer together than this do not restart the flash.
        internal const float FlashRest = 0.35f;
        float flashUntil;

        public void FlashPortals(bool sound = false)
        {
            // With no portals nothing flashes, and the debounce clock is left unchanged.
            if (Tree.Portals.Count == 0) return;
            // Debounce example with FlashRest at 0.35: a press at 10.0s flashes, one at 10.2s is
            // ignored, and one at 10.4s restarts the flash until 12.2s.
            if (Time.unscaledTime - flashedAt < FlashRest) return;
            flashedAt = Time.unscaledTime;
            flashUntil = Time.unscaledTime + FlashSeconds;
            // The timer above is set even when beams is null, so Flashing already reports the
            // flash.
            if (beams != null) beams.FlashAt = Time.unscaledTime;
            // The sound plays only for presses that got past the debounce.
            if (sound) Sfx.PortalBurst();
        }

        // Count of visible portal beams, for the hover test. Runs the real
        // pass, so the number comes from the same code that draws.
        internal int BeamLinesForTest(string hoverPortal) {
            // Swaps in the given hover and restores the old one in finally, so the window's hover
            // state survives even if TickBeams throws. A result of -1 means the beams object does
            // not exist.
            string was = hoverNodeId;
            try { hoverNodeId = hoverPortal; TickBeams(); return beams != null ? beams.Lines.Count : -1; }
            finally { hoverNodeId = was; }
        }

        // Rebuilds the portal beams: every pair while flashing, otherwise only
        // the pairs touching the hovered portal, or the portal whose tooltip is
        // up. Concealed portals are left out.
        void TickBeams() {
            if (beams == null) return;
            bool flash = Flashing;
            // The hovered node comes first. With nothing hovered, a tooltip open on a portal-sized
            // node stands in.
            string hover = hoverNodeId ?? (tipNode != null && tipNode.Size == NodeSize.Portal ? tipNode.Id : null);
            // A hover on a node that is not a portal counts as no hover.
            if (hover != null && !Tree.IsPortal(hover)) hover = null;
            if (!flash && hover == null) { beams.Shown = false; beams.Flares.Clear(); return; }

            // Concealed portals are filtered out before pairing. A hover on a concealed portal is
            // then dropped by the check below, which can end the pass early.
            shownPortals.Clear();
            foreach (var id in Tree.Portals)
                if (Tree.Nodes.TryGetValue(id, out var n) && !JewelReveal.Concealed(n)) shownPortals.Add(id);
            if (hover != null && !shownPortals.Contains(hover)) hover = null;
            if (!flash && hover == null) { beams.Shown = false; beams.Flares.Clear(); return; }

            beams.Lines.Clear();
            beams.Flares.Clear();
            // Visits each unordered pair once because j starts after i. While flashing, n shown
            // portals give n(n-1)/2 beams, so 4 portals give 6. With only a hover, just the n-1
            // pairs that contain the hovered portal are kept.
            for (int i = 0; i < shownPortals.Count; i++)
                for (int j = i + 1; j < shownPortals.Count; j++) {
                    string a = shownPortals[i], b = shownPortals[j];
                    if (!flash && a != hover && b != hover) continue;
                    // Lit only when gvi is true for both ends.
                    if (Tree.Nodes.TryGetValue(a, out var na) && Tree.Nodes.TryGetValue(b, out var nb))
                        beams.Lines.Add(new PortalBeams.Beam { From = na.Pos, To = nb.Pos, Lit = gvi(a) && gvi(b) });
                }
            // Flares are added only while flashing, one for every shown portal, sized like a
            // portal node.
            if (flash)
                foreach (var id in shownPortals)
                    if (Tree.Nodes.TryGetValue(id, out var n))
                        beams.Flares.Add(new PortalBeams.Flare { At = n.Pos, Size = TreeStyle.Size(NodeSize.Portal), Lit = gvi(id) });
            // A hover with only one visible portal forms no pair, so Shown ends false.
            beams.Shown = beams.Lines.Count > 0 || beams.Flares.Count > 0;
        }

        // Adds the crimson, emerald and amber copies of a zone piece, each
        // tied to the shared zone set, and returns the last one.
        T Twin<T>(string name, Transform layer) where T : MaskableGraphic {
            T chosen = null;
            // The order is crimson, emerald, amber, so the part returned is always the amber copy.
            foreach (int c in new[] { 0, 1, 2 }) {
                bool crimson = c == 0, emerald = c == 1, amber = c == 2;
                // Example: Twin("Rim") creates RimCrimson, RimEmerald and RimAmber.
                var part = ZonePart<T>(name + (amber ? "Amber" : emerald ? "Emerald" : "Crimson"), layer);
                // A type outside these six cases gets no zone set and no colour flags, but it is
                // still recorded below.
                switch (part) {
                    case PortalZoneField f: f.Set = zoneSet; f.Crimson = crimson; f.Emerald = emerald; f.Amber = amber; break;
                    case PortalZoneRim m: m.Set = zoneSet; m.Crimson = crimson; m.Emerald = emerald; m.Amber = amber; break;
                    case PortalZoneRunes m: m.Set = zoneSet; m.Crimson = crimson; m.Emerald = emerald; m.Amber = amber; break;
                    case PortalZoneMarks m: m.Set = zoneSet; m.Crimson = crimson; m.Emerald = emerald; m.Amber = amber; break;
                    case PortalZoneFlow m: m.Set = zoneSet; m.Crimson = crimson; m.Emerald = emerald; m.Amber = amber; break;
                    case PortalZoneRuneFlow m: m.Set = zoneSet; m.Crimson = crimson; m.Emerald = emerald; m.Amber = amber; break;
                }
                // Every copy is added to crimsonParts whatever its colour, so that list holds all
                // coloured parts.
                crimsonParts.Add(part);
                chosen = part;
            }
            return chosen;
        }

        void BindZoneStates() {
            // Node states come straight from gvj. Link states go through LinkOwner and then gvk.
            zoneSet.NodeState = gvj;
            // The as-cast turns a link object that is not a List<LinkEndpoint> into null before
            // LinkOwner receives it.
            zoneSet.LinkState = link => gvk(LinkOwner(link as System.Collections.Generic.List<LinkEndpoint>));
        }

        /// <summary>
        /// Each zone piece is a 20000-square child anchored and pivoted at its parent's centre,
        /// with the same geometry as the beam overlay.
        /// </summary>
        T ZonePart<T>(string name, Transform parent) where T : Graphic {
            var go = UiKit.Go(name, parent);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(20000, 20000);
            return go.AddComponent<T>();
        }

        // The field, flames, rim and runes of the portal zones, each with
        // its coloured copies.
        Transform ZoneField() {
            // The base Field, Rim and Runes are kept in fields. Their coloured copies are
            // reachable only through crimsonParts, because Twin's return value is discarded here.
            var layer = Layered("PortalZone");
            zoneField = ZonePart<PortalZoneField>("Field", layer);
            zoneField.Set = zoneSet;
            Twin<PortalZoneField>("Field", layer);
            // The flames have no field and no coloured copies. Their only reference is the
            // crimsonParts entry.
            var flames = ZonePart<PortalZoneFlames>("EmeraldFlames", layer);
            flames.Set = zoneSet;
            crimsonParts.Add(flames);
            zoneRim = ZonePart<PortalZoneRim>("Rim", layer);
            zoneRim.Set = zoneSet;
            Twin<PortalZoneRim>("Rim", layer);
            zoneRunes = ZonePart<PortalZoneRunes>("Runes", layer);
            zoneRunes.Set = zoneSet;
            Twin<PortalZoneRunes>("Runes", layer);
            return layer;
        }

        // The marks and sparks of the portal zones.
        Transform ZoneTop() {
            var layer = Layered("PortalZoneTop");
            zoneMarks = ZonePart<PortalZoneMarks>("Marks", layer);
            zoneMarks.Set = zoneSet;
            Twin<PortalZoneMarks>("Marks", layer);
            // Unlike the other pieces, the sparks get no zone set and no coloured copies here.
            zoneSparks = ZonePart<PortalZoneSparks>("Sparks", layer);
            return layer;
        }

        // The flow and rune flow of the portal zones.
        Transform ZoneMarks() {
            // The method is named after its layer, PortalZoneMarks, which holds the flow pieces.
            // The Marks pieces themselves are built by ZoneTop into PortalZoneTop.
            var layer = Layered("PortalZoneMarks");
            zoneFlow = ZonePart<PortalZoneFlow>("Flow", layer);
            zoneFlow.Set = zoneSet;
            Twin<PortalZoneFlow>("Flow", layer);
            // Runes is used again as a child name here. It sits in a different layer from the
            // Runes built by ZoneField.
            zoneRuneFlow = ZonePart<PortalZoneRuneFlow>("Runes", layer);
            zoneRuneFlow.Set = zoneSet;
            Twin<PortalZoneRuneFlow>("Runes", layer);
            return layer;
        }

        /// <summary>
        /// The uncoloured base pieces, assigned by ZoneField, ZoneTop and ZoneMarks.
        /// </summary>
        PortalZoneField zoneField;
        PortalZoneRunes zoneRunes;
        PortalZoneRim zoneRim;
        PortalZoneMarks zoneMarks;
        PortalZoneFlow zoneFlow;
        PortalZoneRuneFlow zoneRuneFlow;
        PortalZoneSparks zoneSparks;
        string zoneKey;
        float zoneBeat;
    }
}
