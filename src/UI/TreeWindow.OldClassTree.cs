/*
 * Runs the tree window's per-frame loop and the class-tree layer that sits inside it. Update keeps
 * a stalled-build watchdog and node wake-ups going even while the window is closed. While it is
 * open, it drives the ticks, culling and pulses, then routes keys: search, an Escape cascade that
 * closes one layer per press, zoom keys and tooltip pinning. Zone circles are tracked on a
 * throttled beat; they hide node rings, recut the drawn areas, repaint the tiles they touch and
 * release waiting node rebuilds once their spot is decided. The class layer is rebuilt only when
 * its key or version changes, but repainted every refresh against the player's choices and any
 * compared build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using
    TMP = TMPro;
namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost
    {
        // the inventory-key test, but through the game's own input map - the
        // key may have been rebound; GetKeyDown alone would then miss it
        static bool InventoryKeyDown()
        {
            // The mapped button is checked first; the binding walk below only matters when that
            // misses a key that went down.
            if (ZInput.GetButtonDown("Inventory"))
                return true;
            // Cheap exit on frames where no key went down at all, or before the input map exists.
            if (!Input.anyKeyDown || ZInput.instance == null)
                return false;
            // A missing button definition yields a null action through the conditional access, and
            // the test then answers false.
            var action = ZInput.instance.GetButtonDef("Inventory")?.ButtonAction;
            if (action == null)
                return false;
            foreach (var b in action.bindings)
            {
                // effectivePath includes any rebinding, so the walk follows the key the player
                // actually set; only keyboard bindings are considered.
                string path = b.effectivePath;
                if (string.IsNullOrEmpty(path)
                    || !path.StartsWith("<Keyboard>/", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Keeps what follows the first slash, e.g. "<Keyboard>/tab" gives "tab", which
                // parses case-insensitively to KeyCode.Tab.
                string key = path.Substring(path.IndexOf('/') + 1);
                // A bare digit must become "Alpha1" and so on, because Enum.TryParse reads a
                // numeric string as the enum's underlying value rather than as the top-row key.
                if (key.Length == 1 && char.IsDigit(key[0]))
                    key = "Alpha" + key;
                // Binding names with no KeyCode of the same name fail to parse and are simply
                // passed over.
                if (Enum.TryParse(key, true, out KeyCode kc) && Input.GetKeyDown(kc))
                    return true;
            }
            return false;
        }

        void Update()
        {
            // A build that has not pulsed for 5 unscaled seconds is treated as stalled and
            // abandoned by its generation, so the window can be built again.
            if (Building && Time.unscaledTime - buildPulse > 5f)
            {
                Plugin.Log?.LogWarning("Сборка дерева оборвалась; окно будет собрано заново.");
                Abandon(buildGen);
            }

            // Runs before the open check, so pending node wake-ups advance even while the window
            // is hidden.
            TickWakeNodes();

            if (!IsOpen)
                return;
            // Without a local player the window closes itself before any tick below reads player
            // state.
            if (Player.m_localPlayer == null)
            {
                Close();
                return;
            }

            TickInventoryKey();
            FlushRevealLinks();
            ClassTrees.Tick();
            RefreshDevLine();
            TickTabCalls();

            // Craft prebuilding waits until the main tree is fully built and craft mode is off; a
            // view made for a different owner is dropped first so it is prebuilt afresh.
            if (!craftMode && !Building && built)
            {
                if (CraftOwnerChanged)
                    DropCraftView();
                PrebuildCraft();
            }

            TickXpPenalty();

            // The dirty flag is consumed once per change; culling is skipped in craft mode, but
            // level of detail is still applied.
            if (cullDirty)
            {
                cullDirty = false;
                if (!craftMode)
                    Cull();
                ApplyLod();
            }

            if (visibleDirty && !craftMode)
                RebuildVisibleLists();

            // Node pulses are throttled to 30 per second (1/30 s) and stop while searching, in
            // respec or at LOD 2 and above.
            if (!craftMode && !Searching && !respec && lod < 2 && Time.unscaledTime >= nextPulse)
            {
                nextPulse = Time.unscaledTime + 0.033333335f;
                float t = Time.unscaledTime;
                for (int i = 0; i < pulsing.Count; i++)
                    pulsing[i].Pulse(t);
            }

            PlaceArrows();
            if (craftMode)
                PlaceCraftArrows();
            PlacePlaque();
            LayoutHeader();
            TickAttrTip();
            TickSearch();
            TickZoom();
            TickFly();
            TickJewels();
            UpdateBackgroundCover();
            TickHoverAnimations();
            TickBeams();
            TickZones();
            TickJewelZones();
            TickAreaWave();
            TickConfirmation();
            TickTiles();
            TickPaint();

            // esc already handled this frame (sub-window closed an earlier branch)
            if (escFrame == Time.frameCount)
                return;
            if (ModHeld && Input.GetKeyDown(KeyCode.F)
                        && !WikiWindow.IsOpen)
            {
                // the wiki has focus while it's open; its own search grabs the key
                FocusSearch(true);
                return;
            }

            // While the search field has focus, only Escape is handled and the frame ends there,
            // so no hotkey fires from typed text; an IME composition in progress keeps Escape for
            // the IME.
            if (searchFocused)
            {
                if (Input.GetKeyDown(KeyCode.Escape)
                    && string.IsNullOrEmpty(Input.compositionString))
                    SearchEscape();
                return;
            }
            // a separate window with its own field: don't hijack its typing
            if (SettingsWindow.Typing || BuildsWindow.Typing || WikiWindow.Typing)
            {
                // esc also reverts the binding capture; don't read it as window-close
                if (Input.GetKeyDown(KeyCode.Escape))
                    escFrame = Time.frameCount;
                return;
            }

            // Each Escape press peels exactly one layer, in this order: jewel on cursor,
            // inventory, sticky tooltip, wiki, settings, builds, pending changes, respec, and only
            // then the tree itself; every branch returns.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Marked before any branch, so other handlers later in this frame see Escape as
                // used.
                escFrame = Time.frameCount;
                // a socketed jewel rides the cursor; survive closing the tree and ride it back
                if (CursorHasJewel)
                {
                    // Closing here comes ahead of the inventory branch, so the cursor jewel is
                    // handled by Close instead of the inventory being hidden first.
                    Close();
                    return;
                }

                // nested: close the topmost window first, keep the tree open
                if (InventoryGui.IsVisible())
                {
                    InventoryGui.instance.Hide();
                    return;
                }

                if (tipSticky)
                {
                    HideTooltip();
                    return;
                }

                if (WikiWindow.IsOpen)
                {
                    WikiWindow.Hide();
                    return;
                }

                if (SettingsWindow.IsOpen)
                {
                    SettingsWindow.Hide();
                    return;
                }

                if (BuildsWindow.IsOpen)
                {
                    BuildsWindow.Escape();
                    return;
                }

                if (PendingChanges > 0)
                {
                    // Unconfirmed allocations are cancelled before respec is left or the window
                    // closes, so one press never discards both.
                    CancelPending();
                    return;
                }

                if (respec)
                {
                    ToggleRespec();
                    return;
                }

                Close();
                return;
            }

            // With the wiki open, the zoom keys and tooltip handling below are left to it.
            if (WikiWindow.IsOpen)
                return;
            if (Input.GetKeyDown(KeyCode.Home))
                FitToScreen();
            if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus))
                ZoomBy(ZoomStep);
            if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus))
                ZoomBy(HeadBgH);
            // Holding Alt pins a visible tooltip, and the pin stays after Alt is released; any
            // change in Alt also relayouts the tip, which shows more while Alt is held.
            if (tooltip.gameObject.activeSelf)
            {
                if (AltHeld && !tipPinned)
                {
                    tipPinned = true;
                    TintTip();
                }

                if (AltHeld != altShown)
                {
                    altShown = AltHeld;
                    LayoutTooltip();
                }

                SyncTipRaycast();
                // A pinned tip stays where it is; an unpinned one follows the cursor along with
                // the damage panel.
                if (tipPinned)
                {
                    // A pinned, non-sticky tip closes once Alt is up and the mouse is neither over
                    // the tip nor over the node it describes.
                    if (
                        !tipSticky && !AltHeld
                        && !RectTransformUtility.RectangleContainsScreenPoint(
                            tooltip,
                            Input.mousePosition
                        )
                    )
                    {
                        bool onNode = tipNode != null && hoverNodeId == tipNode.Id;
                        if (!onNode)
                            HideTooltip();
                    }
                }
                else
                {
                    PositionTooltip();
                    PlaceDmgPanel();
                }
            }
        }

        // the strongest reach at a canvas point - a cut holds once ANY zone covers it
        float WaveAt(Vector2 p)
        {
            // Returns the largest reach among zones whose circle contains p, or 0 when none does;
            // squared distances avoid a square root, and the edge counts as inside, e.g. radius
            // 100 and p at (60,80) gives 10000 <= 10000.
            float w = 0f;
            foreach (PortalZoneSet.Zone z in zoneSet.Zones)
            {
                Vector2 d = p - z.At;
                if (d.sqrMagnitude <= z.Radius * z.Radius)
                    w = Mathf.Max(w, z.Reach(p));
            }

            foreach (JewelZoneView jz in jewelZones)
            {
                Vector2 d = p - jz.C;
                if (d.sqrMagnitude <= jz.R * jz.R)
                    w = Mathf.Max(w, PortalZone.Reach(jz.C, jz.R, jz.Fade, p, jz.Want));
            }

            return w;
        }

        // still in question - a running zone has not decided this spot yet
        // (about to be there / about to go) that touches it
        bool WaveHolds(Vector2 p)
        {
            // Settled zones cannot hold a spot, so they are skipped outright.
            foreach (PortalZoneSet.Zone z in zoneSet.Zones)
            {
                if (z.Settled)
                    continue;
                Vector2 d = p - z.At;
                if (d.sqrMagnitude > z.Radius * z.Radius)
                    continue;
                // An appearing zone is undecided while its reach here is still under half; a
                // vanishing one while it is still over half.
                bool undecided = z.Want ? z.Reach(p) < 0.5f : z.Reach(p) > 0.5f;
                if (undecided)
                    return true;
            }

            foreach (JewelZoneView jz in jewelZones)
            {
                // A jewel zone is still running until its fade reaches 1 when appearing, or 0 when
                // going away.
                bool running = jz.Want ? jz.Fade < 1f : jz.Fade > 0f;
                if (!running)
                    continue;
                Vector2 d = p - jz.C;
                if (d.sqrMagnitude > jz.R * jz.R)
                    continue;
                float v = PortalZone.Reach(jz.C, jz.R, jz.Fade, p, jz.Want);
                if (jz.Want ? v < 0.5f : v > 0.5f)
                    return true;
            }

            return false;
        }

        // any running zone that has not decided yet; decided ones drop out
        bool AnyWaving()
        {
            // True while any portal zone is unsettled or any jewel zone is still fading; it drives
            // the recut beat in TickAreaWave.
            foreach (PortalZoneSet.Zone z in zoneSet.Zones)
            {
                if (!z.Settled)
                    return true;
            }

            foreach (JewelZoneView jz in jewelZones)
            {
                bool running = jz.Want ? jz.Fade < 1f : jz.Fade > 0f;
                if (running)
                    return true;
            }

            return false;
        }

        public bool ZoneFramed(string id)
        {
            // Answers from the set SyncRings keeps, so it reflects the last sync, not a fresh
            // reach test.
            return ringOff.Contains(id);
        }

        // a framed node loses its ring while a zone reaches it past half
        void SyncRings()
        {
            // The ids whose rings are off now are merged with all framed candidates, so a node
            // that has left the framed sets is still visited and gets its ring back.
            HashSet<string> ids = new HashSet<string>(ringOff);
            ids.UnionWith(portalFramed);
            ids.UnionWith(jewelFramed);
            foreach (string id in ids)
            {
                // The ring goes off only for a framed node that the tree knows and whose position
                // any zone reaches at 0.5 or more.
                bool off = (portalFramed.Contains(id) || jewelFramed.Contains(id))
                    && Tree.Nodes.TryGetValue(id, out Node n)
                    && WaveAt(n.Pos) >= 0.5f;
                // Unchanged ids are skipped, so ApplyDetail only runs on nodes whose ring state
                // actually flipped.
                if (off == ringOff.Contains(id))
                    continue;
                if (off)
                    ringOff.Add(id);
                else
                    ringOff.Remove(id);
                if (views.TryGetValue(id, out NodeView v) && v != null)
                    v.ApplyDetail();
            }
        }

        // zones out of the cut
        void UpdateCutCircles()
        {
            // Rebuilds the shared cut lists from scratch on every call; a rim of 1 or less draws
            // nothing.
            PortalZone.Circles.Clear();
            PortalZone.Rings.Clear();
            foreach (PortalZoneSet.Zone z in zoneSet.Zones)
            {
                float rim = z.Rim;
                if (rim <= 1f)
                    continue;
                // A zone with an inner radius becomes a ring, and only while its rim exceeds that
                // radius; otherwise it is a full circle.
                if (z.Inner > 0f)
                {
                    if (rim > z.Inner)
                        PortalZone.Rings.Add((z.At, rim, z.Inner));
                }
                else
                    PortalZone.Circles.Add((z.At, rim));
            }

            // Flattened signature for comparison: circles as they are, each ring as its rim plus
            // its inner radius negated, so a ring never matches a circle of the same rim.
            List<(Vector2 c, float r)> now = new List<(Vector2 c, float r)>(PortalZone.Circles);
            foreach ((Vector2, float r, float) ri in PortalZone.Rings)
            {
                now.Add((ri.Item1, ri.Item2));
                now.Add((ri.Item1, -ri.Item3));
            }

            // Same count, same centres and radii within half a unit means no recut, e.g. rim 120.3
            // against 120.6 differs by 0.3 and is skipped.
            bool same = cutWas.Count == now.Count;
            for (int i = 0; same && i < cutWas.Count; i++)
                same = cutWas[i].c == now[i].c && Mathf.Abs(cutWas[i].r - now[i].r) < 0.5f;
            if (same)
                return;

            // the spots it grew or shrank on changed the picture
            List<(Vector2 c, float r)> changed = new List<(Vector2 c, float r)>();
            foreach ((Vector2 c, float r) in cutWas)
                changed.Add((c, Mathf.Abs(r)));
            foreach ((Vector2 c, float r) in now)
                changed.Add((c, Mathf.Abs(r)));
            // The stored signature is replaced before recutting, so the next call compares against
            // this state.
            cutWas.Clear();
            cutWas.AddRange(now);
            PortalZone.Recut();

            for (int i = 0; i < tileList.Count; i++)
            {
                Rect box = tileList[i].Bounds;
                bool touched = false;
                // A tile is touched when the circle's bounding square overlaps its bounds, which
                // may dirty some tiles the circle itself does not reach.
                foreach (var (c, rim) in changed)
                {
                    if (
                        c.x + rim >= box.xMin
                        && c.x - rim <= box.xMax
                        && c.y + rim >= box.yMin
                        && c.y - rim <= box.yMax
                    )
                    {
                        touched = true;
                        break;
                    }
                }

                if (touched)
                {
                    // Halo and Body may be absent on a tile, hence the conditional calls.
                    tileList[i].Halo?.SetVerticesDirty();
                    tileList[i].Body?.SetVerticesDirty();
                }
            }
        }

        void TickAreaWave()
        {
            // Nothing is done mid-build or before bound is set.
            if (Building || bound == null)
                return;
            bool running = AnyWaving();

            // a running circle reshapes the cut; recut at most 30 times a second,
            // each recut repaints the tiles it touches
            if (running || waving)
            {
                SyncRings();
                float now = Time.unscaledTime;
                if (!running || now >= cutBeat)
                {
                    // Recuts are spaced at least 1/30 s apart while zones are running.
                    cutBeat = now + 1f / 30f;
                    UpdateCutCircles();
                }
            }

            waving = running;
            if (waveRebuild.Count == 0)
                return;

            // what the zone has now settled sets it free for good; the rest wait on
            // those still in question under it
            HashSet<string> freed = new HashSet<string>();
            foreach (string id in waveRebuild)
            {
                if (!Tree.Nodes.TryGetValue(id, out Node n)
                    || !WaveHolds(n.Pos))
                    freed.Add(id);
            }

            if (freed.Count == 0)
                return;
            // Freed ids leave the waiting set before the rebuild, so each is rebuilt once.
            waveRebuild.ExceptWith(freed);
            RebuildNodes(freed);
        }

        void ForgetAreaWave()
        {
            // Clears all wave bookkeeping, including the stored cut signature, so the next
            // UpdateCutCircles treats whatever zones exist as changed.
            ringOff.Clear();
            waveRebuild.Clear();
            cutWas.Clear();
            waving = false;
        }

        public static void ClassTreeChanged()
        {
            TreeWindow t = Instance;
            if (t != null)
            {
                // Clearing the shown key forces RefreshClassTree to rebuild even when the same
                // class is still shown.
                t.classShown = null;
                t.RefreshClassTree();
            }
        }

        ClassTrees.Def ShownClassTree()
        {
            // No class tree in craft mode or before the content exists.
            if (craftMode || content == null)
                return null;
            // the class being previewed on another class's page shows its own tree
            string key = Subclasses.Preview ?? Subclasses.Active?.Key;
            // Without a key, or when that class is not playable, nothing is shown.
            if (key == null || !ClassTrees.Playable(key))
                return null;
            return ClassTrees.Of(key);
        }

        void RefreshClassTree()
        {
            ClassTrees.Def d = ShownClassTree();
            string key = d?.Key;
            // the reveal flag moves without a gate change; repaint picks it up then
            if (key != classShown || ClassTrees.Version != classVersion || (key == null && classLayer != null))
            {
                if (classLayer != null)
                {
                    Destroy(classLayer.gameObject);
                    classLayer = null;
                }

                classViews.Clear();
                classLinks.Clear();
                classCounter = null;
                classShown = key;
                classVersion = ClassTrees.Version;
                if (d != null)
                    BuildClassTree(d);
                // The plaque is placed again after the layer changes.
                PlacePlaque();
            }

            // the mount art sits dimmed under a shown class tree
            if (classArt != null && d != null)
                classArt.color = new Color(0.55f, 0.55f, 0.58f, 0.55f);

            // Painting runs on every refresh, not only after a rebuild, so choices and the
            // compared build stay current.
            if (d != null)
                PaintClassTree(d);
        }

        internal void CenterForTest(float z)
        {
            flying = false;
            zooming = false;
            // Cancels flight and zoom animation, clamps the zoom and recentres; the dirty flag
            // makes the next Update cull at the new view.
            zoom = zoomTarget = Mathf.Clamp(z, MinZoom, MaxZoom);
            content.localScale = Vector3.one * zoom;
            content.anchoredPosition = Vector2.zero;
            ClampPan();
            cullDirty = true;
        }

        internal void ShowPointsInfoForTest(bool on)
        {
            if (on)
            {
                ShowPointsInfo();
                return;
            }

            if (pointsInfo != null)
                pointsInfo.gameObject.SetActive(false);
        }

        internal (int shows, int covered, bool inside, bool infoInside, bool infoCovered, string report)
            PlaqueReportForTest()
        {
            // One corner buffer serves every Of call; GetWorldCorners fills bottom-left first and
            // top-right third, which gives the rect's origin and size.
            Vector3[] c = new Vector3[4];
            Rect screen = new Rect(0f, 0f, Screen.width, Screen.height);
            Rect Of(RectTransform rt)
            {
                rt.GetWorldCorners(c);
                return new Rect(c[0].x, c[0].y, c[2].x - c[0].x, c[2].y - c[0].y);
            }

            bool Inside(Rect r)
            {
                return r.xMin >= screen.xMin && r.yMin >= screen.yMin
                    && r.xMax <= screen.xMax && r.yMax <= screen.yMax;
            }

            Rect pl = Of(plaque);
            Rect cp = Of(classPlaque);
            int covered = 0;
            // Counts class nodes overlapping either plaque.
            foreach (ClassNodeView cv in classViews.Values)
            {
                Rect r = Of((RectTransform)cv.transform);
                if (r.Overlaps(pl) || r.Overlaps(cp))
                    covered++;
            }

            bool shown = pointsInfo != null && pointsInfo.gameObject.activeSelf;
            // no panel revealed means not visible, which also means not covering
            Rect pi = shown ? Of(pointsInfo) : new Rect();
            return (
                classViews.Count,
                covered,
                Inside(pl) && Inside(cp),
                shown && Inside(pi),
                shown && (pi.Overlaps(pl) || pi.Overlaps(cp)),
                $"plaque {pl.x:0},{pl.y:0} {pl.width:0}x{pl.height:0}, class plaque "
                    + $"{cp.x:0},{cp.y:0} {cp.width:0}x{cp.height:0}, screen {Screen.width}x{Screen.height}"
            );
        }

        void BuildClassTree(ClassTrees.Def d)
        {
            GameObject layer = UiKit.Go("PT_ClassTree_" + d.Key, content);
            // The layer is a fixed square centred in the content; nodes and links are placed by
            // their tree positions relative to its centre.
            classLayer = UiKit.Rect(
                layer,
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                new Vector2(917.84204f, 917.84204f)
            );
            // over the mount art, below the passive tree, so that also draws over it
            int artI = classArt != null ? classArt.transform.GetSiblingIndex() : 0;
            // Placed just above the mount art, with the index clamped to the last child so it
            // stays valid when the art is the last child or missing.
            layer.transform.SetSiblingIndex(Mathf.Min(artI + 1, content.childCount - 1));

            // the roads first, so the nodes sit above the ends of them
            foreach (KeyValuePair<string, string> lk in d.Links)
            {
                // Links whose ends are not both in the tree are skipped.
                if (
                    !d.ById.TryGetValue(lk.Key, out ClassTrees.ClassNode a)
                    || !d.ById.TryGetValue(lk.Value, out ClassTrees.ClassNode b)
                )
                    continue;
                Image line = UiKit.Image(
                    classLayer,
                    "Link",
                    UiKit.White,
                    TreeStyle.GoldDim,
                    Image.Type.Simple
                );
                line.raycastTarget = false;
                RectTransform rt = line.rectTransform;
                // Each link is a thin rect centred between its ends, as long as their distance and
                // rotated by atan2 in degrees (57.29578 = 180/pi), e.g. ends (0,0) and (30,40)
                // give centre (15,20), length 50 and 53.13 degrees.
                Vector2 d2 = b.Node.Pos - a.Node.Pos;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = (a.Node.Pos + b.Node.Pos) * 0.5f;
                rt.sizeDelta = new Vector2(d2.magnitude, 4f);
                rt.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d2.y, d2.x) * 57.29578f);
                // The local ids are kept with the line so PaintClassTree can colour it without
                // another lookup.
                classLinks.Add((line, a.Local, b.Local));
            }

            foreach (ClassTrees.ClassNode cn in d.Nodes)
            {
                Node n = cn.Node;
                // the start stands out - one size up from the regular and the notables
                float s = cn.Start ? TreeStyle.Size(NodeSize.Notable) * ArrowMinScale : TreeStyle.Size(n.Size) * ZoomStep;
                GameObject go = UiKit.Go("ClassNode_" + cn.Local, classLayer);
                UiKit.Rect(go, new Vector2(0.5f, 0.5f), n.Pos, new Vector2(s, s));
                ClassNodeView cv = go.AddComponent<ClassNodeView>();
                cv.Window = this;
                cv.Def = d;
                cv.Class = cn;
                cv.Glow = UiKit.Image(
                    go.transform,
                    "Glow",
                    UiKit.SoftGlow,
                    Color.clear,
                    Image.Type.Simple
                );
                // Negative insets grow the glow past the node by s * FlashRest on every side.
                UiKit.Stretch(
                    cv.Glow.gameObject,
                    -s * FlashRest,
                    -s * FlashRest,
                    -s * FlashRest,
                    -s * FlashRest
                );
                cv.Glow.raycastTarget = false;
                // The start node uses its dedicated art when that art is available; otherwise it
                // is drawn like any other node.
                if (cn.Start && UiKit.ClassStartArt != null)
                {
                    var (bg, icon) = UiKit.ClassStart(go.transform);
                    cv.Bg = bg;
                    cv.Bg.raycastTarget = true;
                    cv.Icon = icon;
                    classViews[cn.Local] = cv;
                }
                else
                {
                    // Only the background takes raycasts; icon, frame and glow pass clicks through
                    // to it.
                    cv.Bg = UiKit.Image(
                        go.transform,
                        "Bg",
                        UiKit.Circle,
                        new Color(0.09f, HeadBgY, HeadBgY, 0.96f),
                        Image.Type.Simple
                    );
                    // The background is inset by 8% of the node size and the icon below by 16%, so
                    // the frame drawn at full size rims both.
                    UiKit.Stretch(
                        cv.Bg.gameObject,
                        s * 0.08f,
                        s * 0.08f,
                        s * 0.08f,
                        s * 0.08f
                    );
                    cv.Bg.raycastTarget = true;
                    Sprite icon = UiKit.NodeIcon(n);
                    if (icon != null)
                    {
                        cv.Icon = UiKit.Image(
                            go.transform,
                            "Icon",
                            icon,
                            Color.white,
                            Image.Type.Simple
                        );
                        UiKit.Stretch(
                            cv.Icon.gameObject,
                            s * 0.16f,
                            s * 0.16f,
                            s * 0.16f,
                            s * 0.16f
                        );
                        cv.Icon.raycastTarget = false;
                        cv.Icon.preserveAspect = true;
                    }

                    Sprite rim = UiKit.NodeFrame(n.Size, 0);
                    if (rim != null)
                    {
                        cv.Frame = UiKit.Image(
                            go.transform,
                            "Frame",
                            rim,
                            Color.white,
                            Image.Type.Simple
                        );
                        UiKit.Stretch(cv.Frame.gameObject, 0f, 0f, 0f, 0f);
                        cv.Frame.raycastTarget = false;
                    }

                    classViews[cn.Local] = cv;
                }
            }

            // The counter starts empty; PaintClassTree fills in its text.
            classCounter = UiKit.Text(
                classLayer,
                "Counter",
                "",
                20f,
                TreeStyle.Gold,
                TMP.TextAlignmentOptions.Center,
                true
            );
            UiKit.Rect(
                classCounter.gameObject,
                new Vector2(0.5f, 0.5f),
                new Vector2(0f, 394.6721f),
                new Vector2(734.2736f, 34f)
            );
            classCounter.raycastTarget = false;
        }

        void PaintClassTree(ClassTrees.Def d)
        {
            // A road end is a node of the compared build or a start node; it is used to colour
            // links.
            bool Road(string x) => IsClassPhantom(d, x) || IsStart(d, x);
            Player plr = Player.m_localPlayer;
            // The player's choices are read once and reused for every node check, link and the
            // points counter.
            HashSet<string> mine = ClassTrees.Choices(plr, d);
            bool diff = ClassDiffShown(d);
            foreach (KeyValuePair<string, ClassNodeView> kv in classViews)
            {
                ClassNodeView v = kv.Value;
                ClassTrees.ClassNode cn = v.Class;
                ClassTrees.Can can = ClassTrees.Check(plr, d, cn, mine);
                bool taken = can == ClassTrees.Can.Taken;
                bool ok = can == ClassTrees.Can.Yes;
                bool start = cn.Start;

                // the shown build's class tree, beside your own: the nodes it takes
                // that you don't glow green, the ones it gives back glow red
                bool add = !taken && !start && IsClassPhantom(d, cn.Local);
                bool drop = taken && diff && !IsClassPhantom(d, cn.Local);
                // nodes the shown build leaves untaken stay dark
                bool pending = diff && !taken && !start && !add;
                // Frame variant 2 is for taken or added nodes, 0 otherwise; if no sprite comes
                // back, the current one is kept.
                if (v.Frame != null && !start)
                    v.Frame.sprite = UiKit.NodeFrame(cn.Node.Size, (taken || add) ? 2 : 0) ?? v.Frame.sprite;
                if (v.Bg != null && !start)
                    v.Bg.color = add
                        ? TreeStyle.DiffAddFill
                        : new Color(0.09f, HeadBgY, HeadBgY, 0.96f);
                // Icon colour precedence is add, then drop, then pending, then taken or start,
                // then available, then the locked grey.
                if (v.Icon != null)
                    v.Icon.color = add
                        ? new Color(0.74f, 0.96f, 0.78f, 0.95f)
                        : drop
                            ? new Color(0.98f, HeadBgW, HelpScale, 0.95f)
                            : pending
                                ? new Color(0.32f, 0.32f, 0.32f, HeadBgH)
                                : taken || start
                                    ? Color.white
                                    : ok ? new Color(0.85f, 0.85f, 0.85f, 1f)
                                        : new Color(PlaqueMinScale, PlaqueMinScale, PlaqueMinScale, 0.9f);
                if (v.Glow != null)
                    v.Glow.color = add
                        ? TreeStyle.DiffAddGlow
                        : drop
                            ? TreeStyle.DiffDropGlow
                            : pending
                                ? Color.clear
                                : taken
                                    ? new Color(1.0f, 0.78f, 0.4f, 0.55f)
                                    : ok
                                        ? new Color(AttrScale, 0.88f, 1.0f, FlashRest)
                                        : Color.clear;
            }

            foreach ((Image line, string a, string b) in classLinks)
            {
                // a road among your own nodes shows gold; one the shown build would
                // add glows in its own color
                bool shownL = (mine.Contains(a) || IsStart(d, a)) && (mine.Contains(b) || IsStart(d, b));
                bool add = !shownL && Road(a) && Road(b);
                line.color = add
                    ? TreeStyle.DiffAddRing
                    : shownL
                        ? TreeStyle.GoldLine
                        : TreeStyle.GoldDim;
                // Width marks the state: 6 for lit, 5 for a compared road, 4 otherwise.
                line.rectTransform.sizeDelta = new Vector2(
                    line.rectTransform.sizeDelta.x,
                    shownL ? 6f : add ? 5f : 4f
                );
            }

            if (classCounter != null)
            {
                string shown = Subclasses.Find(d.Key)?.Shown ?? d.Name;
                int cap = ClassTrees.Budget(Player.m_localPlayer, d);
                // Shows points left out of the budget, e.g. a budget of 8 with 3 spent reads 5/8.
                classCounter.text = shown + "   ·   "
                    + string.Format(L.Id("ui.class-tree.points", "ascendancy points {0}/{1}"), cap - ClassTrees.Spent(d, mine), cap);
            }
        }

        static bool IsStart(ClassTrees.Def d, string local)
        {
            // A linear scan over the tree's nodes for each call.
            return System.Linq.Enumerable.Any(d.Nodes, n => n.Local == local && n.Start);
        }

        public bool ClassDiffShown(ClassTrees.Def d)
        {
            // The comparison shows only outside craft mode, with a compared build whose class is
            // this tree's.
            return !craftMode && phantomDiff && d != null
                && phantomBuild != null && phantomBuild.Class == d.Key;
        }

        public bool IsClassPhantom(ClassTrees.Def d, string local)
        {
            // Always false when no comparison shows, so callers need not check ClassDiffShown
            // first.
            return ClassDiffShown(d) && phantomBuild.ClassNodes.Contains(local);
        }

        // the altar's answer for the untaken path, as the compare listing paints it -
        // also what a test reads, without clicking there
        string PhantomSeat(bool paint)
        {
            // With no compared build the answer is an empty string.
            var b = phantomBuild;
            if (b == null)
                return "";
            var segs = new List<string>();

            string path = TreePaths.Find(b.Path)?.Shown ?? "";
            // The path segment gives the path's name when it is yours; otherwise it is dimmed with
            // the reason. A seat not listed adds no segment.
            switch (BuildCode.PathFit(b))
            {
                case BuildCode.Seat.Yours:
                    segs.Add(path);
                    break;
                case BuildCode.Seat.Free:
                    segs.Add(Dim(path, L.Id("ui.tree.seat-path-free", "no path yet")));
                    break;
                case BuildCode.Seat.Other:
                    segs.Add(Dim(path, L.Id("ui.tree.seat-path-other", "not your path")));
                    break;
            }

            string cls = Subclasses.Find(b.Class)?.Shown ?? "";
            switch (BuildCode.ClassFit(b))
            {
                case BuildCode.Seat.Yours:
                {
                    segs.Add(cls);
                    var d = ClassTrees.Of(b.Class);
                    var mine = ClassTrees.Choices(
                        Player.m_localPlayer,
                        d
                    );
                    // Counts what the build takes that you lack, starts excluded, and what you
                    // hold that it lacks, e.g. build {A,B,C} against yours {A,D} gives to take 2,
                    // to drop 1.
                    int n = b.ClassNodes.Count(l => !mine.Contains(l) && !IsStart(d, l));
                    int gone = mine.Count(l => !b.ClassNodes.Contains(l));
                    if (n > 0)
                        segs.Add(Paint(TreeStyle.DiffAddRing, string.Format(L.Id("ui.tree.to-take", "to take {0}"), n)));
                    if (gone > 0)
                        segs.Add(Paint(TreeStyle.DiffDropRing, string.Format(L.Id("ui.tree.to-drop", "to drop {0}"), gone)));
                    // Only when nothing differs does the segment read as matching.
                    if (n == 0 && gone == 0)
                        segs.Add(Paint(RefinedUI.Gold, L.Id("ui.tree.matches", "matches")));
                    break;
                }
                case BuildCode.Seat.Free:
                    segs.Add(Dim(cls, L.Id("ui.tree.seat-class-free", "taken at the altar")));
                    break;
                case BuildCode.Seat.Other:
                    segs.Add(Dim(cls, L.Id("ui.tree.seat-class-other", "not your ascendancy")));
                    break;
                case BuildCode.Seat.WrongPath:
                    segs.Add(Dim(cls, L.Id("ui.tree.seat-class-wrong-path", "another path's")));
                    break;
                case BuildCode.Seat.Closed:
                    segs.Add(Dim(cls, L.Id("ui.tree.seat-class-closed", "closed")));
                    break;
                case BuildCode.Seat.Gone:
                    segs.Add(Paint(
                        new Color32(0xe2, 0xba, 0x6e, 0xff),
                        L.Id("ui.tree.seat-class-gone", "ascendancy not in this version")));
                    break;
            }

            // Painted output uses a wider separator and colour tags; the plain form is what a test
            // reads.
            return string.Join(paint ? "   ·   " : "  ·  ", segs);

            string Paint(Color color, string text)
            {
                // Colour tags are added only when painting; otherwise the text is returned bare.
                return paint
                    ? "<color=#" + ColorUtility.ToHtmlStringRGBA(color) + ">" + text + "</color>"
                    : text;
            }

            string Dim(string what, string why)
            {
                // An empty name leaves only the reason, without a dangling separator.
                return Paint(TreeStyle.GoldDim, string.IsNullOrEmpty(what) ? why : what + " - " + why);
            }
        }
    }
}
