/*
 * Drives the passive tree window frame by frame. Update bails out unless the window is open and a
 * local player exists, then ticks zoom easing, the inventory key, class theming, ambience, area
 * waves and tiles in a fixed order, and only after that handles keys. Every zoom change writes
 * both the content scale and the anchored position, clamps the pan and sets cullDirty, which
 * Update consumes on its next pass. Theme changes are caught by comparing ClassTheme.Version
 * against themeSeen, so ambience layers, node frames and themed link meshes repaint once per
 * change. The area wave keeps ringOff, waveRebuild and the cutWas snapshot in step, and
 * ForgetAreaWave clears them together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

using Node = PassiveTree.Node;

namespace PassiveTree.UI
{
    /// <summary>
    /// The fullscreen "Path of Valheim" window with a navigable tree.
    ///
    /// ESC/focus rule: while the window is open, the text field owns ESC. ESC with the
    /// field focused only blurs it and the window stays up; a second ESC closes the window.
    /// </summary>
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
    {
        void TickZoom()
        {
            if (!zooming) return;
            // Exponential ease from the current zoom onto the target, keeping the pivot under the same screen point.
            float t = 1f - Mathf.Exp(-18f * Mathf.Min(0.1f, Time.unscaledDeltaTime));
            // The per-frame factor t covers a fixed share of the remaining gap whatever the frame
            // rate: at 60 fps, dt is about 0.0167 and t = 1 - exp(-0.3), about 0.26. Capping dt at
            // 0.1 keeps a long hitch to t of about 0.83, so the ease never jumps straight onto the
            // target.
            float z = Mathf.Lerp(zoom, zoomTarget, t);
            // Within 0.2% of the target the ease snaps and stops; for a target of 1.0 that is a
            // gap under 0.002. Without this, Lerp would only approach the target and zooming would
            // never clear.
            if (Mathf.Abs(z - zoomTarget) < zoomTarget * 0.002f) { z = zoomTarget; zooming = false; }
            zoom = z;
            content.localScale = Vector3.one * zoom;
            // Keeps content point zoomPivot under screen point zoomAt. With pivot (100,0), at
            // (50,0) and zoom 2 the position is (-150,0), and -150 + 100*2 = 50.
            content.anchoredPosition = zoomAt - zoomPivot * zoom;
            // ClampPan may still shift the position, so culling is flagged only after the final
            // position is set.
            ClampPan();
            cullDirty = true;
        }

        // Re-frame the whole tree so every node is on screen.
        public void FitToScreen()
        {
            // extent becomes the farthest node's distance from the origin, with 1 as the floor
            // when the tree is empty.
            float extent = 1f;
            foreach (Node n in Tree.Nodes.Values) extent = Mathf.Max(extent, n.Pos.magnitude);
            Vector2 size = rootRect.rect.size;
            float pad = 120f;
            // The usable width (less 120) or height (less 220), whichever is smaller, halved, is
            // divided by the padded radius. For a 1920x1080 root and an extent of 1000 that gives
            // min(1800, 860) * 0.5 / 1240, about 0.347, before clamping.
            zoom = Mathf.Clamp(Mathf.Min(size.x - pad, size.y - 220f) * 0.5f / (extent + 240f), MinZoom, MaxZoom);
            // Setting zoomTarget and clearing zooming stops an ease in progress from pulling the
            // zoom back off the fitted value.
            zoomTarget = zoom; zooming = false;
            content.localScale = Vector3.one * zoom;
            content.anchoredPosition = Vector2.zero;
            ClampPan();
            cullDirty = true;
        }

        // The inventory key toggles the inventory page while the tree is open.
        void TickInventoryKey()
        {
            // Text fields keep the key while typing.
            if (InventoryGui.instance == null || SettingsWindow.Typing || BuildsWindow.Typing || WikiWindow.Typing || !InventoryKeyDown()) return;
            // Presses closer than 0.15s apart are ignored.
            if (Time.unscaledTime - inventoryKeyAt < 0.15f) return;
            // The time is stamped before the toggle, so a second press within 0.15 s is dropped
            // whichever way the page went.
            inventoryKeyAt = Time.unscaledTime;
            // Search loses focus first, so the field is not left focused while the inventory page
            // opens or closes.
            if (searchFocused) FocusSearch(false);
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            else InventoryGui.instance.Show(null);
        }

        // Reads the inventory key from its current binding, so a rebind still works.
        static bool InventoryKeyDown()
        {
            // The game's own button check is tried first. The binding scan below runs only on
            // frames where some key went down.
            if (ZInput.GetButtonDown("Inventory")) return true;
            if (!Input.anyKeyDown || ZInput.instance == null) return false;
            // A missing button definition yields a null action, and the method reports no press.
            InputAction action = ZInput.instance.GetButtonDef("Inventory")?.ButtonAction;
            if (action == null) return false;
            foreach (var b in action.bindings)
            {
                string path = b.effectivePath;           // e.g. "<Keyboard>/tab"
                // Only keyboard bindings are mapped; gamepad and mouse bindings are skipped.
                if (string.IsNullOrEmpty(path) || !path.StartsWith("<Keyboard>/", StringComparison.OrdinalIgnoreCase)) continue;
                string key = path.Substring(path.IndexOf('/') + 1);
                // An Input System key name becomes a legacy KeyCode name. "tab" parses
                // case-insensitively to KeyCode.Tab, and a bare digit such as "1" becomes
                // "Alpha1", since KeyCode names the top-row digits Alpha0 to Alpha9.
                if (key.Length == 1 && char.IsDigit(key[0])) key = "Alpha" + key;
                // Names with no matching KeyCode fail TryParse, and that binding is ignored.
                if (Enum.TryParse(key, true, out KeyCode kc) && Input.GetKeyDown(kc)) return true;
            }
            return false;
        }

        // Ambience sky: a nebula and a star bed stretched over the window root, both off until a theme enables them.
        void BuildAmbienceSky()
        {
            // The nebula sits on root rather than content, so it never scales with the tree.
            // TickAmbience moves its uvRect instead.
            GameObject n = UiKit.Go("AmbienceNebula", root.transform);
            UiKit.Stretch(n, 0f, 0f, 0f, 0f);
            ambNebula = n.AddComponent<RawImage>();
            // Neither backdrop layer takes raycasts, so pointer events reach the tree beneath.
            ambNebula.raycastTarget = false;
            // Both layers stay disabled until ApplyAmbience finds an active theme.
            ambNebula.enabled = false;

            GameObject st = UiKit.Go("AmbienceStars", root.transform);
            UiKit.Stretch(st, 0f, 0f, 0f, 0f);
            ambStars = st.AddComponent<AmbienceMotes>();
            ambStars.kind = AmbienceMotes.Kind.Stars;
            ambStars.tex = ClassAmbience.Sparkle;
            ambStars.raycastTarget = false;
            ambStars.parallax = 0.06f;          // the bed, barely moving
            ambStars.enabled = false;
        }

        // Runes and pollen ride the content, so they pan and zoom with the tree.
        void BuildAmbienceMotes(bool under)
        {
            // Each layer is a child of content centred on the origin, 6 × FrameHalf wide, so it
            // spans ±3 FrameHalf. Motes are spread over a radius of FrameHalf.
            AmbienceMotes Layer(string name)
            {
                GameObject g = UiKit.Go(name, content);
                var rt = (RectTransform)g.transform;
                rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = Vector2.zero;
                rt.sizeDelta = Vector2.one * TreeR.FrameHalf * 6f;
                AmbienceMotes a = g.AddComponent<AmbienceMotes>();
                a.raycastTarget = false;
                a.radius = TreeR.FrameHalf;
                a.enabled = false;
                return a;
            }
            // The under-layer carries runes. The over-layer carries pollen and gets its own wider
            // radius.
            if (under) { ambMotes = Layer("AmbienceRunes"); ambMotes.kind = AmbienceMotes.Kind.Runes; }
            else
            {
                ambEmbers = Layer("AmbiencePollen"); ambEmbers.kind = AmbienceMotes.Kind.Pollen;
                ambEmbers.tex = ClassAmbience.Sparkle; ambEmbers.radius = 458.92102f; // flood the whole plot
            }
            // Resetting themeSeen to -1 makes the next TickClassTheme see a version mismatch,
            // unless ClassTheme.Version is itself -1, and push the current theme into the new
            // layer.
            themeSeen = -1;
        }

        // Push the current class theme into the ambience layers: sky, star bed and motes follow the class's
        // lit and dim colours and its own art kinds.
        void ApplyAmbience()
        {
            // Ambience shows only while a class theme is active and the config option is on; a
            // null config entry counts as on.
            bool shown = ClassTheme.Active && (Plugin.ClassAmbience == null || Plugin.ClassAmbience.Value);
            Color lit = ClassTheme.LitColor, dim = ClassTheme.DimColor;

            if (ambNebula != null)
            {
                ambNebula.enabled = shown;
                if (shown)
                {
                    ambNebula.texture = ClassAmbience.Nebula(lit, dim);
                    // 0.24 is the base nebula alpha; TickAmbience scales it by zoom every frame.
                    ambNebula.color = new Color(1f, 1f, 1f, 0.24f);
                }
            }
            // The star bed uses the class's sky art and follows the content, so it pans with a drag.
            if (ambStars != null)
            {
                // A Stars sky draws with the Sparkle texture; any other sky kind uses its own
                // texture.
                AmbienceMotes.Kind skyKind = ClassAmbience.SkyOf(ClassTheme.Key);
                ambStars.kind = skyKind;
                ambStars.tex = skyKind == AmbienceMotes.Kind.Stars
                    ? ClassAmbience.Sparkle : ClassAmbience.TextureOf(skyKind);
                ambStars.enabled = shown;
                ambStars.lit = lit; ambStars.dim = dim;
                // With follow set to content, the star bed tracks pans of the tree.
                ambStars.follow = content;
                // The material and vertices are marked dirty so the new texture and colours are
                // used on the next redraw.
                ambStars.SetMaterialDirty();
            }
            AmbienceMotes.Kind kind = ClassAmbience.KindOf(ClassTheme.Key);
            if (ambMotes != null) { ambMotes.kind = kind; ambMotes.tex = ClassAmbience.TextureOf(kind);
                // The rune layer stays off when the class's kind is Pollen. The pollen layer above
                // takes the class's inner kind regardless.
                ambMotes.enabled = shown && kind != AmbienceMotes.Kind.Pollen;
                ambMotes.lit = lit; ambMotes.dim = dim; ambMotes.SetMaterialDirty(); }
            if (ambEmbers != null) { AmbienceMotes.Kind inner = ClassAmbience.InnerOf(ClassTheme.Key);
                ambEmbers.kind = inner; ambEmbers.tex = ClassAmbience.TextureOf(inner);
                ambEmbers.enabled = shown; ambEmbers.lit = lit; ambEmbers.dim = dim; ambEmbers.SetMaterialDirty(); }
        }

        // Per-frame ambience: the sky fades in with zoom, and its UV window drifts with the pan and slowly over time.
        void TickAmbience()
        {
            // Class link animation ticks before the early return, so it runs even with the nebula
            // off.
            if (classShown != null) ClassLinks.Tick(ClassLinks.Of(classShown), Time.unscaledTime);
            if (ambNebula == null || !ambNebula.enabled || content == null) return;
            // k runs from 0 at MinZoom to 1 at FlashRest. InverseLerp clamps, so alpha stays
            // within 0.2 to 1; halfway gives 0.6 and a nebula alpha of 0.144.
            float k = Mathf.InverseLerp(MinZoom, FlashRest, zoom);
            float alpha = Mathf.Lerp(0.2f, 1f, k);
            ambNebula.color = new Color(1f, 1f, 1f, 0.24f * alpha);
            if (ambStars != null) ambStars.color = new Color(1f, 1f, 1f, alpha);
            Rect r = rootRect.rect;
            // One texture repeat spans `square` pixels: 1.6 × root height, scaled by the fourth
            // root of zoom/0.2, and never below 64. At a height of 1080 that is 1728 at zoom 0.2
            // and 3456 at zoom 3.2.
            float square = Mathf.Max(64f, r.height * 1.6f * Mathf.Pow(zoom / 0.2f, 0.25f));
            // Panning moves the sky at 0.18 of the content's speed, and time adds a steady drift
            // even when the view is still.
            Vector2 drift = content.anchoredPosition * 0.18f
                + new Vector2(Time.unscaledTime * 3f, Time.unscaledTime * 1.2f);   // slow fabric drift at rest
            // The offset is the negated drift in repeats, and the size is the root's extent in
            // repeats, so the texture tiles across the window.
            ambNebula.uvRect = new Rect(-drift.x / square, -drift.y / square, r.width / square, r.height / square);
        }

        void TickClassTheme()
        {
            // Poll refreshes the theme, and the version check lets the repaint below run once per
            // theme change, not every frame.
            ClassTheme.Poll();
            if (themeSeen == ClassTheme.Version) return;
            themeSeen = ClassTheme.Version;
            if (bgBase != null) bgBase.color = ClassTheme.DeepTint(BgDeep);
            ApplyAmbience();
            RefreshClassArt();
            // bgTexture keeps its current alpha; only the tint follows the theme.
            if (bgTexture != null) bgTexture.color = ClassTheme.TextureTint(bgTexture.color.a);
            // Node views and themed link meshes re-read the current theme.
            foreach (var v in views.Values) if (v != null) v.ApplyThemeFrame();
            // Inactive children are included, so hidden themed link meshes are also marked for
            // redraw.
            if (root != null)
                foreach (var lm in root.GetComponentsInChildren<LinkMesh>(true))
                    if (lm.Themed) { lm.SetMaterialDirty(); lm.SetVerticesDirty(); }
        }

        void Update()
        {
            // Watchdog: a build that has not pulsed for 5 seconds is abandoned by its generation
            // number.
            if (Building && Time.unscaledTime - buildPulse > 5f)
            { Plugin.Log?.LogWarning("Tree build aborted; the window will be built again."); Abandon(buildGen); }
            // Node waking runs before the IsOpen check, so it keeps going while the window is
            // closed.
            TickWakeNodes();
            if (!IsOpen) return;
            // Losing the local player closes the window before any other tick touches game state.
            if (Player.m_localPlayer == null) { Close(); return; }
            TickInventoryKey();
            FlushRevealLinks();
            ClassTrees.Tick();
            RefreshDevLine();
            TickTabCalls();

            // Craft data is prebuilt only once the main tree is built and craft mode is off. A
            // changed owner drops the old craft view first.
            if (!craftMode && !Building && built)
            {
                if (CraftOwnerChanged) DropCraftView();
                PrebuildCraft();
            }
            TickXpPenalty(false);

            // cullDirty is consumed once per frame, so many pan and zoom changes in one frame cost
            // a single cull. A flag set by TickZoom below is handled on the next frame.
            if (cullDirty)
            {
                cullDirty = false;
                if (!craftMode) Cull(false);
                ApplyLod(false);
            }
            if (visibleDirty && !craftMode) RebuildVisibleLists();
            // The glow pulse is throttled to 30 Hz and pauses during craft mode, search, respec,
            // or at lod 2 and above.
            if (!craftMode && !Searching && !respec && lod < 2 && Time.unscaledTime >= nextPulse)
            {
                nextPulse = Time.unscaledTime + 1f / 30f;
                float now = Time.unscaledTime;
                for (int i = 0; i < pulsing.Count; ++i) pulsing[i].Pulse(now); // purchased glow breathes — only the few on view
            }
            PlaceArrows();
            if (craftMode) PlaceCraftArrows();
            PlacePlaque();
            LayoutHeader();
            TickAttrTip();
            TickSearch();
            TickZoom();
            TickFly();
            TickJewels();
            UpdateBackgroundCover();
            TickClassTheme();
            TickAmbience();
            TickHoverAnimations();
            TickBeams();
            TickZones();
            TickJewelZones();
            TickRaven();
            TickAreaWave();
            TickConfirmation();
            TickTiles();
            TickPaint();

            // escFrame equal to the current frame means Escape was already consumed this frame, so
            // no hotkey or second Escape action runs.
            if (escFrame == Time.frameCount) return;

            // Ctrl+F always (re)focuses search. ESC with the field focused blurs it; a second ESC closes.
            if (ModHeld && Input.GetKeyDown(KeyCode.F) && !WikiWindow.IsOpen) { FocusSearch(true); return; }
            if (searchFocused)
            {
                // While an IME composition is in progress, Escape belongs to the composition and
                // leaves the search field focused.
                if (Input.GetKeyDown(KeyCode.Escape) && string.IsNullOrEmpty(Input.compositionString))
                    SearchEscape();
                // While search is focused, every later hotkey is skipped, so typed characters
                // never pan or zoom the view.
                return;
            }
            if (SettingsWindow.Typing || BuildsWindow.Typing || WikiWindow.Typing)
            {
                // When another window's field is typing, Escape is only marked consumed, so
                // neither this window nor its layers close.
                if (Input.GetKeyDown(KeyCode.Escape)) escFrame = Time.frameCount;
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape removes one layer per press, in this order. With the inventory open and a
                // sticky tooltip, the first press hides the inventory, the second the tooltip, and
                // a later press closes the window.
                escFrame = Time.frameCount;
                // A jewel held on the cursor closes the window outright, ahead of every other
                // layer.
                if (CursorHasJewel) { Close(); return; }
                if (InventoryGui.IsVisible()) { InventoryGui.instance.Hide(); return; }
                if (tipSticky) { HideTooltip(); return; }
                if (WikiWindow.IsOpen) { WikiWindow.Hide(); return; }
                if (SettingsWindow.IsOpen) { SettingsWindow.Hide(); return; }
                if (BuildsWindow.IsOpen) { BuildsWindow.Escape(); return; }
                if (PendingChanges > 0) { CancelPending(); return; }   // discard the accumulated session edits in one step
                if (respec) { ToggleRespec(); return; }
                Close();
                return;
            }
            // The view hotkeys stay off while the wiki is open.
            if (WikiWindow.IsOpen) return;


            // Home fits the whole tree. Plus and minus zoom by ZoomStep and by its reciprocal.
            if (Input.GetKeyDown(KeyCode.Home)) FitToScreen();
            if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus)) ZoomBy(ZoomStep);
            if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus)) ZoomBy(1f / ZoomStep);

            // Tooltip management: it follows the mouse until Alt pins it.
            if (tooltip.gameObject.activeSelf)
            {
                // Alt pins the tooltip once; releasing Alt does not unpin it.
                if (AltHeld && !tipPinned) { tipPinned = true; TintTip(); }
                // The layout is redone only when the Alt state changes, not every frame.
                if (AltHeld != altShown) { altShown = AltHeld; LayoutTooltip(); }
                // An unpinned tooltip and its damage panel track the mouse each frame.
                if (!tipPinned)
                {
                    PositionTooltip();
                    PlaceDmgPanel();
                }
                else if (!tipSticky && !AltHeld
                    && !RectTransformUtility.RectangleContainsScreenPoint(tooltip, Input.mousePosition, null)
                    && (tipNode == null || hoverNodeId != tipNode.Id))
                {
                    HideTooltip(); // mouse left both the node and the gray tip area
                }
            }
        }

        // Strongest zone reach over a map point — circles and jewel rings waving together, one front.
        float WaveAt(Vector2 p)
        {
            // The result is the strongest reach among the zones whose circle contains p, or 0
            // outside all of them. Containment uses squared distances.
            float v = 0f;
            foreach (var z in zoneSet.Zones)
                if ((p - z.At).sqrMagnitude <= z.Radius * z.Radius) v = Mathf.Max(v, z.Reach(p));
            foreach (var j in jewelZones)
                if ((p - j.C).sqrMagnitude <= j.R * j.R) v = Mathf.Max(v, PortalZone.Reach(j.C, j.R, j.Fade, p, j.Want));
            return v;
        }

        // Whether an unsettled front has not yet crossed a map point.
        bool WaveHolds(Vector2 p)
        {
            // A point is held while an unsettled zone covers it and its reach is still on the far
            // side of 0.5: below for an opening zone (Want), above for a closing one.
            foreach (var z in zoneSet.Zones)
                if (!z.Settled && (p - z.At).sqrMagnitude <= z.Radius * z.Radius
                    && (z.Want ? z.Reach(p) < 0.5f : z.Reach(p) > 0.5f)) return true;
            // A jewel zone is unsettled until its Fade reaches 1 when opening or 0 when closing.
            foreach (var j in jewelZones)
                if (!(j.Want ? j.Fade >= 1f : j.Fade <= 0f) && (p - j.C).sqrMagnitude <= j.R * j.R
                    && (j.Want ? PortalZone.Reach(j.C, j.R, j.Fade, p, j.Want) < 0.5f
                    : PortalZone.Reach(j.C, j.R, j.Fade, p, j.Want) > 0.5f)) return true;
            return false;
        }

        bool AnyWaving()
        {
            foreach (var z in zoneSet.Zones) if (!z.Settled) return true;
            foreach (var j in jewelZones) if (j.Want ? j.Fade < 1f : j.Fade > 0f) return true;
            return false;
        }

        // An already-framed ring wears no second area rim.
        public bool ZoneFramed(string id) => ringOff.Contains(id);

        // Each node's settled rim follows where the front has actually reached.
        void SyncRings()
        {
            // The candidates are the ids whose rim is already suppressed plus every framed id. Ids
            // that left both framed sets therefore get their rim back.
            var changed = new HashSet<string>(ringOff);
            changed.UnionWith(portalFramed);
            changed.UnionWith(jewelFramed);
            foreach (var id in changed)
            {
                // A rim is suppressed only for a framed node that still exists and where the
                // wave's reach at its position is at least 0.5.
                bool want = (portalFramed.Contains(id) || jewelFramed.Contains(id))
                    && Tree.Nodes.TryGetValue(id, out var nd) && WaveAt(nd.Pos) >= 0.5f;
                // Only ids whose state changes get ApplyDetail, so settled nodes cost nothing.
                if (want == ringOff.Contains(id)) continue;
                if (want) ringOff.Add(id); else ringOff.Remove(id);
                if (views.TryGetValue(id, out var nv) && nv != null) nv.ApplyDetail();
            }
        }

        // Live rims become the cut circles and rings for the tile shader; only tiles near a moved wall redraw.
        void UpdateCutCircles()
        {
            // The shared circle and ring lists are rebuilt from scratch on every call.
            PortalZone.Circles.Clear();
            PortalZone.Rings.Clear();
            foreach (var z in zoneSet.Zones)
            {
                float rim = z.Rim;
                // Rims of 1 or less add no cut. A zone with an inner radius adds a ring only once
                // its rim passes that inner radius.
                if (rim <= 1f) continue;
                if (z.Inner > 0f) { if (rim > z.Inner) PortalZone.Rings.Add((z.At, rim, z.Inner)); }
                else PortalZone.Circles.Add((z.At, rim));
            }
            // Snapshot: the circles, then each ring as its outer radius and its negated inner radius.
            var snap = new List<(Vector2 at, float r)>(PortalZone.Circles);
            // A negated inner radius marks a ring's hole in the snapshot. A ring at (0,0) with rim
            // 300 and inner 120 adds (0,0,300) and (0,0,-120).
            foreach (var (at, r, inner) in PortalZone.Rings) { snap.Add((at, r)); snap.Add((at, -inner)); }
            // Entries are compared in order, with exact positions and radii within 0.5, so growth
            // under half a unit does not trigger a recut.
            bool same = cutWas.Count == snap.Count;
            for (int i = 0; same && i < cutWas.Count; ++i)
                same = cutWas[i].Item1 == snap[i].at && Mathf.Abs(cutWas[i].Item2 - snap[i].r) < 0.5f;
            if (same) return;
            // Tiles near either the old or the new walls must redraw, so both sets are marked,
            // with absolute radii.
            var marks = new List<(Vector2 at, float r)>();
            foreach (var (at, abs) in cutWas) marks.Add((at, Mathf.Abs(abs))); // where it WAS…
            foreach (var (at, r) in snap) marks.Add((at, Mathf.Abs(r)));       // …and where it is NOW
            cutWas.Clear();
            cutWas.AddRange(snap);
            PortalZone.Recut();
            // A tile redraws when the square around any mark overlaps its bounds. A mark at (0,0)
            // with r 100 touches a tile spanning x 90 to 200 but not one spanning x 110 to 200.
            for (int i = 0; i < tileList.Count; ++i)
            {
                Rect b = tileList[i].Bounds;
                bool near = false;
                foreach (var (at, r) in marks)
                    if (at.x + r >= b.xMin && at.x - r <= b.xMax && at.y + r >= b.yMin && at.y - r <= b.yMax)
                    { near = true; break; }
                if (!near) continue;
                tileList[i].Halo?.SetVerticesDirty();
                tileList[i].Body?.SetVerticesDirty();
            }
        }

        // The front: rims sync and the cut walls recompute at most ~30 times a second; nodes the front has
        // crossed are rebuilt.
        void TickAreaWave()
        {
            // Nothing happens during a build or before the tree is bound.
            if (Building || bound == null) return;
            bool now = AnyWaving();
            // One extra pass runs after the last zone settles, so the final rims and cuts are
            // applied.
            if (now || waving)
            {
                SyncRings();
                float gate = Time.unscaledTime;
                // Updates are throttled to 30 Hz, but the final settling pass (now false) always
                // recomputes the cuts.
                if (!now || gate >= cutBeat) { cutBeat = gate + 1f / 30f; UpdateCutCircles(); }
            }
            waving = now;
            if (waveRebuild.Count == 0) return;
            var settled = new HashSet<string>();
            foreach (var id in waveRebuild)
                if (!Tree.Nodes.TryGetValue(id, out var nd) || !WaveHolds(nd.Pos)) settled.Add(id);
            if (settled.Count == 0) return;
            // Ids are removed from the pending set before the rebuild, so each is rebuilt once.
            waveRebuild.ExceptWith(settled);
            RebuildNodes(settled);
        }

        // Drops the wave's remembered rims, pending rebuilds and cut snapshot.
        void ForgetAreaWave()
        {
            // The rims, pending rebuilds and cut snapshot are cleared together, so no later wave
            // tick compares against stale walls.
            ringOff.Clear();
            waveRebuild.Clear();
            cutWas.Clear();
            waving = false;
        }

        // A class tree's standing changed: rebuild the shown class tree.
        public static void ClassTreeChanged() { var t = Instance; if (t != null) { t.classShown = null; t.RefreshClassTree(); } }

        // Which tree the plaque should show: the one being previewed, else the tree of the active spec.
        ClassTrees.Def ShownClassTree()
        {
            // No class tree is shown in craft mode or before content exists. A previewed subclass
            // takes priority over the active one.
            if (craftMode || content == null) return null;
            string key = Subclasses.Preview ?? Subclasses.Active?.Key;
            if (key == null || !ClassTrees.Playable(key)) return null;
            return ClassTrees.Of(key);
        }

        // Glow colour: an own colour is normalised to full brightness, the fallback is used as it is.
        static Color ClassGlow(Color? own, Color fallback, float a)
        {
            Color c = own ?? fallback;
            // The 0.01 floor avoids dividing by zero for black. An own colour of (0.2, 0.4, 0.1)
            // has m = 0.4 and becomes (0.5, 1, 0.25).
            float m = Mathf.Max(0.01f, Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
            if (own.HasValue) return new Color(c.r / m, c.g / m, c.b / m, a);
            return new Color(c.r, c.g, c.b, a);
        }

        void RefreshClassTree()
        {
            ClassTrees.Def want = ShownClassTree();
            string key = want?.Key;
            // The layer is rebuilt when the shown key or ClassTrees.Version changes, or when no
            // tree is wanted but a layer is still up.
            if (key != classShown || ClassTrees.Version != classVersion || key == null && classLayer != null)
            {
                if (classLayer != null) { Destroy(classLayer.gameObject); classLayer = null; }
                // The cached views, links and counter all belonged to the destroyed layer and must
                // not be reused.
                classViews.Clear(); classLinks.Clear(); classCounter = null; classLinkMesh = null;
                classLinkPaths.Clear(); classLinkSig = null;
                classShown = key;
                classVersion = ClassTrees.Version;
                if (want != null) BuildClassTree(want);
                // The plaque is re-placed after a rebuild, because the shown tree may have
                // changed.
                PlacePlaque();
            }
            // The class art is dimmed and the tree repainted on every call, not only on rebuilds.
            if (classArt != null && want != null) classArt.color = new Color(0.55f, 0.55f, 0.58f, 0.55f);
            if (want != null) PaintClassTree(want);
        }

        // Pan/zoom state for test diagnostics only.
        internal void CenterForTest(float z)
        {
            // Fly and zoom eases are stopped first, so they cannot move the view after it is
            // centred.
            flying = false; zooming = false;
            zoom = zoomTarget = Mathf.Clamp(z, MinZoom, MaxZoom);
            content.localScale = Vector3.one * zoom;
            content.anchoredPosition = Vector2.zero;
            ClampPan();
            cullDirty = true;
        }

        // Test-only toggle for the points info panel.
        internal void ShowPointsInfoForTest(bool on)
        {
            // Hiding only deactivates the panel, and only when it exists.
            if (on) ShowPointsInfo(); else if (pointsInfo != null) pointsInfo.gameObject.SetActive(false);
        }

        // Plaque audit for QA: counts and screen-rect overlaps.
        internal (int nodes, int overlapping, bool plaquesOnScreen, bool infoOnScreen, bool infoOverlaps, string text)
            PlaqueReportForTest()
        {
            var c = new Vector3[4];
            Rect screen = new Rect(0, 0, Screen.width, Screen.height);
            // World corners 0 and 2 are the bottom-left and top-right, so the Rect spans the whole
            // transform.
            Rect Of(RectTransform rt) { rt.GetWorldCorners(c); return new Rect(c[0].x, c[0].y, c[2].x - c[0].x, c[2].y - c[0].y); }
            bool Inside(Rect r) => r.xMin >= screen.xMin && r.yMin >= screen.yMin && r.xMax <= screen.xMax && r.yMax <= screen.yMax;

            Rect ph = Of(plaque), cp = Of(classPlaque);
            int bad = 0;
            // Counts class node views that overlap either plaque.
            foreach (var v in classViews.Values) { Rect r = Of((RectTransform)v.transform); if (r.Overlaps(ph) || r.Overlaps(cp)) bad++; }
            bool infoShown = pointsInfo != null && pointsInfo.gameObject.activeSelf;
            // When the info panel is hidden, a default rect is used and both info flags report
            // false.
            Rect ir = infoShown ? Of(pointsInfo) : default;
            return (classViews.Count, bad, Inside(ph) && Inside(cp), infoShown && Inside(ir), infoShown && (ir.Overlaps(ph) || ir.Overlaps(cp)),
                $"plaque {ph.x:0},{ph.y:0} {ph.width:0}x{ph.height:0}, class plaque {cp.x:0},{cp.y:0} {cp.width:0}x{cp.height:0}, screen {Screen.width}x{Screen.height}");
        }

        void BuildClassTree(ClassTrees.Def d)
        {
            classLayer = DrawClassTree(content, "PT_ClassTree_" + d.Key, d, this,
                1f, classViews, classLinks, classLinkPaths, out classLinkMesh);
            // at is the index just after the art, or 0 without art. With the art at index 3, the
            // layer goes to index 5, or to the last child if content has fewer children.
            int at = classArt != null ? (classArt.transform.GetSiblingIndex() + 1) : 0;
            classLayer.SetSiblingIndex(Mathf.Min(at + 1, content.childCount - 1));  // over the art, under node views
            // The counter is parented to classLayer, so destroying the layer on a rebuild also
            // removes it.
            classCounter = UiKit.Text(classLayer, "Counter", "", 20f, TreeStyle.Gold, TextAlignmentOptions.Center, true);
            UiKit.Rect(classCounter.gameObject, new Vector2(0.5f, 0.5f), new Vector2(0f, 394.6721f), new Vector2(734.2736f, 34f), null);
            classCounter.raycastTarget = false;
        }

        /// <summary>
        /// Class node pointer events from the host interface are routed to this window's tooltip
        /// and click handlers.
        /// </summary>
        void IClassTreeHost.ClassNodeEnter(ClassNodeView v) => ShowClassTooltip(v);
        void IClassTreeHost.ClassNodeExit(ClassNodeView v) => HideTooltipIfFree();
        void IClassTreeHost.ClassNodeClick(ClassNodeView v, bool right) => ClassNodeClicked(v, right);
    }
}
