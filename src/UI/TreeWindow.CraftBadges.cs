/*
 * Builds and animates the Crafting view's area badges and the controls in the tree's corner.
 * PaperBadge and Lock assemble the badge art and store the parts in a CraftBadgeView.
 * RefreshCraftBadges sets the ring fills from area state, and ShowBadgeStyle picks the medallion
 * or paper art and the padlock or checkmark. FadeCraftBadges runs every frame to fade, dim and
 * pulse the badges and to switch their input on or off. BuildCraftPoints creates the readout,
 * fog-style picker, path toggle, reveal sliders and debug panel, which UpdateCraftDebug and
 * ApplyCraftTint keep in step with the debug flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using RawImage = UnityEngine.UI.RawImage;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
    {
        // The padlock badge (Crafting view, not yet discovered): its own dark plate with a thick gold ring and a
        // gold padlock on it, so the badge reads "locked" at a glance however busy the scene behind it is.
        private static void Lock(UnityEngine.Transform parent)
        {
            // The plate is anchored at the bottom centre of the parent and hangs 6 units below it
            // at 40x40. None of the padlock parts take raycasts, so pointer events reach what lies
            // underneath.
            var plate = UiKit.Image(parent, "LockPlate", UiKit.Circle, new Color(0.05f, 0.06f, 0.07f, 1f));
            UiKit.Rect(plate.gameObject, new Vector2(0.5f, 0f), new Vector2(0f, -6f), new Vector2(40f, 40f));
            plate.raycastTarget = false;
            // The rim is a child of the plate and stretched over it, so the ring always matches
            // the plate's size.
            var rim = UiKit.Image(plate.transform, "Rim", UiKit.Ring, RefinedUI.Gold);
            UiKit.Stretch(rim.gameObject);
            rim.raycastTarget = false;
            // The padlock: a ring for the shackle above a solid body with a keyhole, in a warm brass tone.
            var gold = new Color(0.86f, HeadBgH, 0.66f);
            // The shackle sits 4 units above the plate's centre and the body 5 below it, so the
            // ring shape reads as the shackle rising from the body.
            var shackle = UiKit.Image(plate.transform, "Shackle", UiKit.Ring, gold);
            UiKit.Rect(shackle.gameObject, new Vector2(0.5f, 0.5f), new Vector2(0f, 4f), new Vector2(15f, BadgeStep));
            shackle.raycastTarget = false;
            var body = UiKit.Image(plate.transform, "Body", UiKit.White, gold);
            UiKit.Rect(body.gameObject, new Vector2(0.5f, 0.5f), new Vector2(0f, -5f), new Vector2(ZoomSpeed, 12f));
            body.raycastTarget = false;
            // The keyhole is parented to the body, not the plate, so it moves with the body if the
            // body is repositioned.
            var hole = UiKit.Image(body.transform, "Keyhole", UiKit.Circle, new Color(0.12f, HeadBgY, 0.08f));
            UiKit.Rect(hole.gameObject, new Vector2(0.5f, 0.5f), new Vector2(0f, 1f), new Vector2(4f, 4f));
            hole.raycastTarget = false;
        }
        // What share of this area's progress shows on its badge: full when the area is wanted, else none.
        private float ClusterShare(string chunk)
        {
            // Only 0 or 1 comes back, so a badge that is not opened shows either an empty or a
            // full ring, never a partial one.
            return AreaWanted(chunk) ? 1f : 0f;
        }

        private void RefreshCraftBadges()
        {
            foreach (var b in craftBadges)
            {
                // Nested choice: no Craft, or no area for the id, gives 0; a reserved area gives 0
                // even if opened; an opened area gives 1; anything else defers to ClusterShare.
                // For example, an opened, unreserved area gets a full ring.
                float a = Craft != null && CraftProgressionModel.TryArea(b.Chunk.Id, out var ar)
                    ? ar.Reserved ? 0f
                    : Craft.IsOpened(b.Chunk.Id) ? 1f : ClusterShare(b.Chunk.Id)
                    : 0f;
                b.Arc.fillAmount = a;
                // Only badges built through PaperBadge have a PaperFill. It is disabled at 0 so an
                // empty ring draws nothing, matching how PaperBadge creates it.
                if (b.PaperFill != null)
                {
                    b.PaperFill.fillAmount = a;
                    b.PaperFill.enabled = a > 0f;
                }
                // The style is re-evaluated after the fills so the padlock and checkmark follow
                // the current readiness.
                ShowBadgeStyle(b);
            }
            // The shared tip shows chunk points needs that change under the cursor as you earn them.
            if (craftSharedTip && craftTipChunk != null && tooltip != null && tooltip.gameObject.activeSelf)
                CraftTipShow(null, craftTipChunk, Input.mousePosition);
        }

        // Paper badge parts, loaded once and cached by name.
        private static Sprite PaperSprite(string name)
        {
            // The cache also keeps a null result, so a sprite that fails to load is only looked up
            // once.
            if (!paperSprites.TryGetValue(name, out Sprite s))
            {
                paperSprites[name] = s = UiKit.LoadSprite("PassiveTree.craftbadge." + name + ".png");
                // Whitening runs only on the first load, because every later call is served from
                // the cache.
                if (s != null && name == "progress-ring")
                {
                    // The ring is tinted by the image colour, so its art is whitened, keeping only the alpha.
                    var tex = s.texture;
                    // The texture's own pixels are rewritten in place, and Apply(false) uploads
                    // them without rebuilding mipmaps.
                    var px = tex.GetPixels32();
                    for (int i = 0; i < px.Length; i++) { px[i].r = 255; px[i].g = 255; px[i].b = 255; }
                    tex.SetPixels32(px); tex.Apply(false);
                }
            }
            return s;
        }
        /// <summary>
        /// An explicit chunk profession wins. Otherwise the most common non-empty node profession
        /// is used, and null comes back when no node has one. Ties go to whichever profession
        /// reached the tied count first, because only a strictly higher count replaces the best.
        /// For example, nodes A, B, B, A give B.
        /// </summary>
        private static string ChunkProf(CraftTree.Chunk c)
        {
            if (!string.IsNullOrEmpty(c.Prof)) return c.Prof;
            var counts = new Dictionary<string, int>();
            string best = null;
            int bestn = 0;
            foreach (var id in c.Nodes)
            {
                string p = CraftTree.Nodes[id].Prof;
                if (string.IsNullOrEmpty(p)) continue;
                int n = (counts.TryGetValue(p, out int v) ? v : 0) + 1;
                counts[p] = n;
                if (n > bestn) { bestn = n; best = p; }
            }
            return best;
        }
        /// <summary>
        /// Layers are added in draw order: track, fill, icon, frame, hit area, padlock, check.
        /// Later siblings draw on top. The finished parts are stored on the view so
        /// RefreshCraftBadges, ShowBadgeStyle and FadeCraftBadges can drive them.
        /// </summary>
        private void PaperBadge(Transform parent, CraftTree.Chunk c, Sprite atlasIcon, CraftBadgeView view)
        {
            float designD = PaperBadgeD;
            var root = UiKit.Go("Paper", parent);
            UiKit.Rect(root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(designD, designD));
            var ringSprite = PaperSprite("progress-ring");
            // Local helper that adds a centred square image of side px at offset pos under the
            // badge root and returns it.
            Image out_(string nm, Sprite s, float px, Vector2 pos, Color col)
                => ((System.Func<Image>)(() =>
                {
                    var img = UiKit.Image(root.transform, nm, s, col);
                    UiKit.Rect(img.gameObject, new Vector2(0.5f, 0.5f), pos, new Vector2(px, px));
                    return img;
                }))();
            // The ring's fill starts at the top and runs clockwise.
            out_("Track", ringSprite, 0.82f * designD, Vector2.zero, new Color(110f / 255f, 82f / 255f, 52f / 255f, 0.18f));
            var fill = out_("Fill", ringSprite, 0.82f * designD, Vector2.zero, new Color(150f / 255f, 62f / 255f, 37f / 255f, 0.85f));
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Radial360;
            fill.fillOrigin = 2;
            fill.fillClockwise = true;
            // The fill starts empty and disabled, and RefreshCraftBadges enables it once its
            // amount is above zero.
            fill.fillAmount = 0;
            fill.enabled = false;
            // The per-profession icon, or the atlas icon where the profession has none.
            string prof = ChunkProf(c);
            // The profession is mapped to a file stem and loaded as "icon-" plus that stem. The
            // profession icon is drawn at 0.57 of the badge and the atlas fallback smaller at
            // 0.46. With neither, the badge has no icon layer.
            Sprite profIcon = prof != null && PaperIcons.TryGetValue(prof, out var stem) ? PaperSprite("icon-" + stem) : null;
            if (profIcon != null) out_("Icon", profIcon, 0.57f * designD, Vector2.zero, Color.white);
            else if (atlasIcon != null) out_("Icon", atlasIcon, 0.46f * designD, Vector2.zero, Color.white);
            out_("Frame", PaperSprite("frame"), designD, Vector2.zero, Color.white);
            // The hit circle is fully transparent but still a raycast target, so it catches the
            // pointer over a wider disc without drawing anything.
            var hit = out_("Hit", UiKit.Circle, HelpScale * designD, Vector2.zero, new Color(1, 1, 1, 0));
            hit.raycastTarget = true; // the tooltip target: everything opaque around the glyph
            // The padlock and the check share one spot 0.535 badge-widths below the centre.
            // ShowBadgeStyle never shows both, because the check needs ready and the padlock needs
            // not ready.
            var lk = out_("Lock", PaperSprite("lock"), 0.13f * designD, new Vector2(0f, -0.535f * designD), Color.white);
            var ch = UiKit.Text(root.transform, "Check", "✔", 0.16f * designD, new Color(0.47f, 0.30f, 0.12f, 1f), TMPro.TextAlignmentOptions.Center, true);
            UiKit.Rect(ch.gameObject, new Vector2(0.5f, 0.5f), new Vector2(0f, -0.535f * designD), new Vector2(0.20f * designD, 0.20f * designD));
            ch.raycastTarget = false;
            // The check starts hidden until ShowBadgeStyle finds the area ready.
            ch.gameObject.SetActive(false);
            view.Paper = root;
            view.PaperFill = fill;
            view.PaperLock = lk.gameObject;
            view.PaperCheck = ch.gameObject;
            // Root is the paper root, which FadeCraftBadges scales for the ready pulse.
            view.Root = root.GetComponent<RectTransform>();
        }

        /// Badge fog: an open area's badge fades away, a search dims the rest. Called every frame.
        private void FadeCraftBadges()
        {
            if (CraftNoTint) ApplyCraftTint(); // keep a mid-run toggle applied (its own gate passes while it's open)
            float step = Time.unscaledDeltaTime; // fades run while the tree is paused (stats menu)
            foreach (var b in craftBadges)
            {
                // Badges without a CanvasGroup are skipped entirely, so they get no fade, pulse or
                // input switching.
                if (b.Group == null) continue;
                bool open = craftFog.IsOpen(b.Index);
                // Searching dims away from every match.
                float a = open ? 0f : Searching && !craftSearchAreas.Contains(b.Index) ? 0.3f : 1f;
                // Alpha moves by 1/1.2 per second, so a full fade from 1 to 0 takes 1.2 s and
                // dimming from 1 to 0.3 takes 0.84 s. The update is skipped once within 0.001 of
                // the target.
                if (Mathf.Abs(b.Group.alpha - a) > 0.001f)
                    b.Group.alpha = Mathf.MoveTowards(b.Group.alpha, a, step / 1.2f);

                if (b.Root != null)
                {
                    // Gentle breathing for locked areas whose conditions are met.
                    float pulse = !open && ChunkReady(b.Index)
                        ? 1f + 0.06f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * ArrowMaxScale))
                        : 1f;
                    // The scale swings between 1.00 and 1.06, with its speed set by ArrowMaxScale.
                    // Open or not-ready badges get exactly 1, so a badge that stops being ready
                    // snaps back to normal size.
                    b.Root.localScale = Vector3.one * pulse;
                }
                bool interactive = !open;
                // Input settings are written only when they change, not every frame.
                if (b.Group.blocksRaycasts != interactive)
                {
                    b.Group.blocksRaycasts = interactive;
                    b.Group.interactable = interactive; // an open badge's buttons drawn hot sat on top of the paths
                    // If the badge under the cursor just opened, the hover is cleared and the tip
                    // hidden, so the tooltip does not stay up over a badge that no longer takes
                    // input.
                    if (!interactive && craftBadgeHover == b.Index) { craftBadgeHover = -1; CraftTipHide(); }
                }
            }
        }

        private void ShowBadgeStyle(CraftBadgeView b)
        {
            // Fog style 3 replaces the whole decorated medallion with the board paper badge.
            bool paper = CraftFog.CurrentStyle == 3 && b.Paper != null;
            // Visibility is compared before SetActive so frequent refreshes do not touch unchanged
            // objects. The medallion is shown exactly when the paper art is not.
            if (b.Paper != null && b.Paper.activeSelf != paper) b.Paper.SetActive(paper);
            if (b.Medal != null && b.Medal.activeSelf == paper) b.Medal.SetActive(!paper);
            bool ready = ChunkReady(b.Index);
            // The plain padlock symbol (not the character token): a closed area wants its conditions met, nothing more.
            bool show = (craftFog == null || !craftFog.IsOpen(b.Index)) && !ready;
            // A missing fog counts as every area closed. The check follows readiness alone, so it
            // also shows on an area that is already open.
            if (b.PaperLock != null && b.PaperLock.activeSelf != show) b.PaperLock.SetActive(show);
            if (b.PaperCheck != null && b.PaperCheck.activeSelf != ready) b.PaperCheck.SetActive(ready);
        }

        // Progress sits in the tree's OWN corner, always drawn on the tree, never re-parented (so the view you leave is the
        // view you get back): the readout with a thin progress bar under it.
        private void BuildCraftPoints()
        {
            var pgo = UiKit.Go("CraftPoints", root.transform);
            // The panel is anchored and pivoted at the tree's top-left corner, inset 24 units.
            craftPoints = UiKit.Rect(pgo, new Vector2(0f, 1f), new Vector2(24f, -24f), new Vector2(360f, PlatePortrait),
                new Vector2(0f, 1f));
            // The plaque is nine-sliced, so it stretches to the panel cleanly.
            var pPlate = UiKit.Image(pgo.transform, "Surface", RefinedUI.Utility, Color.white, Image.Type.Sliced);
            UiKit.Stretch(pPlate.gameObject, 0f, 0f, 0f, 0f);
            pPlate.raycastTarget = true;
            pPlate.preserveAspect = false;
            var pText = UiKit.Text(pgo.transform, "Text", "", 20f, RefinedUI.Gold,
                TMPro.TextAlignmentOptions.MidlineLeft, true);
            UiKit.Rect(pText.gameObject, new Vector2(0f, 0.5f), new Vector2(22f, 4f), new Vector2(330f, 40f), new Vector2(0f, 0.5f));
            pText.raycastTarget = false;
            craftPointsText = pText;
            // The points' thin XP dial under the numbers, tinted the points colour (levels keep their own gold).
            var ptrack = UiKit.Image(pgo.transform, "XpTrack", null, new Color(0f, 0f, 0f, PlaqueMinScale), Image.Type.Simple);
            // The dial's track is a 316x6 bar near the plaque's bottom edge.
            UiKit.Rect(ptrack.gameObject, new Vector2(0f, 0f), new Vector2(22f, 10f), new Vector2(316f, 6f), new Vector2(0f, 0f));
            craftXpFill = UiKit.Image(ptrack.transform, "Fill", null, new Color(0.96f, HeadBgH, 0.42f, 0.9f), Image.Type.Simple);
            // The fill starts at zero width, because its right anchor sits at x 0 while its
            // offsets are zero.
            craftXpFill.rectTransform.anchorMin = Vector2.zero;
            craftXpFill.rectTransform.anchorMax = new Vector2(0f, 1f);
            craftXpFill.rectTransform.offsetMin = craftXpFill.rectTransform.offsetMax = Vector2.zero;
            // Called only after the readout text and the dial exist, so the first values appear as
            // soon as the panel is built.
            UpdateCraftPoints();
            var fpGo = UiKit.Go("FogStyle", pgo.transform); // the fog style selector under the points
            fpGo.SetActive(CraftFog.Dev); // dev-only: the fog styles are still a WIP
            UiKit.Rect(fpGo, new Vector2(0f, 0f), new Vector2(0f, -10f), new Vector2(360f, 46f), new Vector2(0f, 1f));
            var fpPlate = UiKit.Image(fpGo.transform, "Surface", RefinedUI.Utility, Color.white, Image.Type.Sliced);
            UiKit.Stretch(fpPlate.gameObject, 0f, 0f, 0f, 0f);
            fpPlate.raycastTarget = true;
            fpPlate.preserveAspect = false;
            UiKit.Button(fpGo.transform, "‹", new Vector2(0f, 0.5f), new Vector2(26f, 0f), new Vector2(52f, 36f),
                () => { CraftFog.StepStyle(-1); CraftStyleChanged(); }, 22f);
            UiKit.Button(fpGo.transform, "›", new Vector2(1f, 0.5f), new Vector2(-26f, 0f), new Vector2(52f, 36f),
                () => { CraftFog.StepStyle(+1); CraftStyleChanged(); }, 22f);
            craftStyleLabel = UiKit.Text(fpGo.transform, "Label", "", ZoomSpeed, RefinedUI.Gold,
                TMPro.TextAlignmentOptions.Center, true);
            UiKit.Rect(craftStyleLabel.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(PlaqueDesignW, 36f));
            craftStyleLabel.raycastTarget = true;
            // Clicking the name itself advances, like the arrows.
            var shuffle = craftStyleLabel.gameObject.AddComponent<Button>();
            shuffle.targetGraphic = craftStyleLabel;
            shuffle.onClick.AddListener(() => { CraftFog.StepStyle(+1); CraftStyleChanged(); });
            // Sets the label text for the starting style.
            CraftStyleChanged();

            // Path display for the whole local progression (not just the selected discipline), toggled between the
            // two modes.
            var pmGo = UiKit.Button(pgo.transform, "PathMode", new Vector2(0f, 0f), new Vector2(PaperBadgeD, -80f), new Vector2(360f, 38f),
                () => SetCraftPathMode(1 - CraftPathMode), BadgeStep);
            craftModeLabel = pmGo.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            // Reveal scale sliders belong to the Treasury paths only; the dashed similarity strands are fixed.
            craftSliders = new GameObject[]
            {
                Slider(pgo.transform, -104f, L.Id("ui.crafttree.reveal-nodes", "Around nodes"),
                    () => CraftFog.GladeScale, (v) => { CraftFog.GladeScale = v; craftFog?.ScalesChanged(); }),
                Slider(pgo.transform, -142f, L.Id("ui.crafttree.reveal-links", "Along links"),
                    () => CraftFog.LinkScale, (v) => { CraftFog.LinkScale = v; craftFog?.ScalesChanged(); }),
            };
            // Applied after the sliders exist.
            SetCraftPathMode(CraftPathMode);
            // The debug panel: infinite points, all area conditions met, closing every area, and the area colours.
            craftDebug = UiKit.Go("CraftDebug", pgo.transform);
            UiKit.Rect(craftDebug, new Vector2(0f, 0f), new Vector2(0f, -180f), new Vector2(360f, 172f), new Vector2(0f, 1f));
            var infGo = UiKit.Button(craftDebug.transform, "Infinite", new Vector2(0.5f, 1f), new Vector2(0f, -19f), new Vector2(360f, 38f),
                () => { CraftProgress.DebugInfinite = !CraftProgress.DebugInfinite; UpdateCraftDebug(); UpdateCraftPoints(); RefreshCraftState(); }, BadgeStep);
            craftInfLabel = infGo.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            var deedsGo = UiKit.Button(craftDebug.transform, "AllDeeds", new Vector2(0.5f, 1f), new Vector2(0f, -63f), new Vector2(360f, 38f),
                () => { DebugAllDeeds = !DebugAllDeeds; chunkEarned.Clear(); UpdateCraftDebug(); }, BadgeStep);
            craftDeedsLabel = deedsGo.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            UiKit.Button(craftDebug.transform, L.Id("ui.crafttree.debug-close-all", "Close all areas"), new Vector2(0.5f, 1f), new Vector2(0f, -107f), new Vector2(360f, 38f),
                CloseAllAreas, BadgeStep);
            // The area colour treatment: whether the areas are shown in their own colours or as plain parchment.
            var tintGo = UiKit.Button(craftDebug.transform, "AreaTint", new Vector2(0.5f, 1f), new Vector2(0f, -151f), new Vector2(360f, 38f),
                () => { CraftNoTint = !CraftNoTint; ApplyCraftTint(); UpdateCraftDebug(); }, BadgeStep);
            craftTintLabel = tintGo.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            // Sets the panel's visibility and toggle labels once at build time.
            UpdateCraftDebug();
            pgo.SetActive(false); // shown by the Crafting view only
        }

        // Off = a shader off (free) with the tint state remembered; back on = restored untouched.
        private void ApplyCraftTint()
        {
            // The tint lives on the fog's RawImage material. Without that material, or without an
            // _AreaTint property on its shader, nothing happens.
            var ri = craftFog != null ? craftFog.GetComponent<RawImage>() : null;
            var mat = ri != null ? ri.material : null;
            if (mat == null || !mat.HasProperty("_AreaTint")) return;
            if (CraftNoTint)
            {
                // Values are saved and zeroed only while a tint is still nonzero. Otherwise the
                // per-frame call from FadeCraftBadges would overwrite the saved values with zeros.
                if (mat.GetFloat("_AreaTint") != 0f || mat.GetFloat("_SectorTint") != 0f)
                {
                    craftTintArea = mat.GetFloat("_AreaTint");
                    craftTintSector = mat.GetFloat("_SectorTint");
                    mat.SetFloat("_AreaTint", 0f);
                    mat.SetFloat("_SectorTint", 0f);
                }
            }
            else if (craftTintArea >= 0f)
            {
                mat.SetFloat("_AreaTint", craftTintArea);
                mat.SetFloat("_SectorTint", craftTintSector);
                craftTintArea = craftTintSector = -1f;
            }
        }

        // The dev panel, the same gate the per-slot button uses, but this is one global switch, so
        // it sits in Crafting's corner rather than under a stats sheet.
        private static bool CraftDebugShown
        {
            // The panel shows when the CraftPanel setting is on or CraftFog.Dev is set, and always
            // requires Plugin.DebugAllowed. A missing setting counts as off.
            get { return ((LevelButtons.CraftPanel?.Value ?? false) || CraftFog.Dev) && Plugin.DebugAllowed; }
        }

        /// Closes every earned area. Points and spending are untouched, so this is also how
        /// to inspect the tree's shape from cold.
        private void CloseAllAreas()
        {
            // Nothing happens before the fog exists.
            if (craftFog == null) return;
            for (int i = 0; i < CraftTree.Chunks.Count; i++)
                if (craftFog.IsOpen(i)) CraftSetChunk(i, false, craftFog.BadgeAt(i));
            chunkEarned.Clear(); // nothing reads toward areas that are no longer open
            UpdateCraftPoints();
            RefreshCraftState();
        }

        /// Refreshes the correction panel: only shown while `craft` (level buttons) is allowed, and its three
        /// toggles' labels track what is currently on.
        private void UpdateCraftDebug()
        {
            // The panel is toggled only when its state differs from the gate.
            if (craftDebug != null && craftDebug.activeSelf != CraftDebugShown) craftDebug.SetActive(CraftDebugShown);
            // Crafting-only toggles follow the same panel and never leak beside the paused stats sheet.
            if (craftModeLabel != null) craftModeLabel.transform.parent.gameObject.SetActive(CraftDebugShown);
            if (craftSliders != null)
                foreach (var o in craftSliders)
                    if (o != null) o.SetActive(CraftDebugShown && CraftPathMode == (int)CraftPath.Treasury);
            var on = L.Id("ui.crafttree.debug-on", "on");
            var off = L.Id("ui.crafttree.debug-off", "off");
            if (craftInfLabel != null) craftInfLabel.text = L.Id("ui.crafttree.debug-infinite", "Infinite points") + ": " + (CraftProgress.DebugInfinite ? on : off);
            if (craftDeedsLabel != null) craftDeedsLabel.text = L.Id("ui.crafttree.debug-deeds", "All area conditions met") + ": " + (DebugAllDeeds ? on : off);
            // This label is inverted against its flag: CraftNoTint true reads "off".
            if (craftTintLabel != null) craftTintLabel.text = L.Id("ui.crafttree.debug-tint", "Area colors") + ": " + (CraftNoTint ? off : on);
        }

        /// A draggable 0..1 bar: pressing or dragging on the track sets the value.
        private GameObject Slider(Transform parent, float y, string label, System.Func<float> get, System.Action<float> set)
        {
            var row = UiKit.Go("Slider", parent);
            // Each row is 360x34, hung below the panel's bottom edge at offset y.
            UiKit.Rect(row, new Vector2(0f, 0f), new Vector2(0f, y), new Vector2(360f, 34f), new Vector2(0f, 1f));
            var rowPlate = UiKit.Image(row.transform, "Surface", RefinedUI.Utility, Color.white, Image.Type.Sliced);
            UiKit.Stretch(rowPlate.gameObject, 0f, 0f, 0f, 0f); rowPlate.raycastTarget = false; rowPlate.preserveAspect = false;
            var text = UiKit.Text(row.transform, "Label", "", 15f, RefinedUI.Gold, TMPro.TextAlignmentOptions.MidlineLeft, false);
            UiKit.Rect(text.gameObject, new Vector2(0f, 0.5f), new Vector2(14f, 0f), new Vector2(150f, 30f), new Vector2(0f, 0.5f));
            text.raycastTarget = false;
            var track = UiKit.Image(row.transform, "Track", UiKit.White, new Color(HeadBgY, 0.12f, 0.14f));
            // The track is 170 wide and starts 172 units in. The knob and fill positions below
            // depend on that width.
            UiKit.Rect(track.gameObject, new Vector2(0f, 0.5f), new Vector2(172f, 0f), new Vector2(170f, 8f), new Vector2(0f, 0.5f));
            track.raycastTarget = true;
            // The fill is anchored at the left edge, and Refresh sets its right anchor to the
            // value, so its width is the value times the track.
            var fill = UiKit.Image(track.transform, "Fill", UiKit.White, new Color(0.78f, AttrScale, GlowZoom));
            var fr = fill.rectTransform;
            fr.anchorMin = Vector2.zero;
            fr.pivot = new Vector2(0f, 0.5f);
            fr.offsetMin = fr.offsetMax = Vector2.zero;
            fill.raycastTarget = false;
            var knob = UiKit.Image(track.transform, "Knob", UiKit.Circle, new Color(0.95f, 0.85f, 0.6f));
            knob.raycastTarget = false;
            // Each drag sets the value and then redraws from get, so the bar shows the value as
            // stored rather than the raw pointer position.
            track.gameObject.AddComponent<CraftSliderDrag>().OnValue = (x) => { set(x); Refresh(); };

            void Refresh()
            {
                float v = get();
                fr.anchorMax = new Vector2(v, 1f);
                // The knob's x is the value times the 170-unit track width, so 0.5 puts it at 85.
                knob.rectTransform.anchoredPosition = new Vector2(v * 170f, 0f);
                // The value as a percentage, on the same cap as the tooltip's.
                int pct = Mathf.RoundToInt(v * CraftFog.GladeScaleMax * 100f);
                text.text = $"{label}  <color=#F0D97C>{pct}%</color>";
            }
            Refresh();
            return row;
        }

        // The fog style changed: the sketch overlay and the state are both stale now,
        // and every badge may have switched between the backdrop medallion and the token.
        internal void CraftStyleChanged()
        {
            // State and vertices are refreshed only once the sketch overlay exists.
            if (craftSketch != null)
            {
                RefreshCraftState();
                craftSketch.SetVerticesDirty();
            }
            // Every badge may switch between the medallion and the paper art.
            foreach (var b in craftBadges) ShowBadgeStyle(b);
            if (craftStyleLabel == null) return;
            // Styles outside the carousel get no counter. An index of 2 in a five-style carousel
            // shows "3/5".
            int i = System.Array.IndexOf(CraftFog.Carousel, CraftFog.CurrentStyle);
            craftStyleLabel.text = L.Id("ui.crafttree.fog", "Fog") + ": " + CraftFog.StyleName(CraftFog.CurrentStyle)
                + (i >= 0 ? $"  <color=#9A8F7A>{i + 1}/{CraftFog.Carousel.Length}</color>" : ""); // position in the cycle
        }
        // The shared chunk-tooltip node: the tree's own tooltip card, reused for the crafting areas.
        private void BuildCraftTip()
        {
            // Entries whose objects were destroyed compare equal to null in Unity and are dropped
            // here.
            craftProgressTicks.RemoveAll(t => t == null);
            craftProgressLabels.RemoveAll(t => t == null);
            craftBadgeLines.RemoveAll(t => t == null);
            // The card has to stage above the paper badge art parts, which the tree drew AFTER this tip's node (later
            // sibling = the text showed through): a canvas of its own outranks them.
            var tipCanvas = tooltip.GetComponent<Canvas>() ?? tooltip.gameObject.AddComponent<Canvas>();
            tipCanvas.overrideSorting = true;
            // One above the main canvas, so the card sorts over every badge part.
            tipCanvas.sortingOrder = canvas.sortingOrder + 1;
            // A nested canvas that sorts on its own needs its own GraphicRaycaster to receive
            // pointer events.
            if (tooltip.GetComponent<GraphicRaycaster>() == null) tooltip.gameObject.AddComponent<GraphicRaycaster>();
            // The crafting tip reuses the tree's own tooltip, title and body objects. No new card
            // is made.
            craftTip = tooltip;
            craftTipTitle = tipTitle;
            craftTipSub = tipBody;
        }

        // "A, and B" splits into two lines; a single step (or any other shape) stays whole on one line.
        private static string[] SplitHint(string hint, int parts)
        {
            // With parts of 1 or less, or an empty hint, a single element comes back, and a null
            // hint becomes "".
            if (parts <= 1 || string.IsNullOrEmpty(hint)) return new[] { hint ?? "" };
            // ", and " is tried first, so the comma is not left on the end of the first line.
            foreach (var sep in new[] { ", and ", " and " })
            {
                int i = hint.IndexOf(sep, StringComparison.Ordinal);
                // The split happens only when the separator appears exactly once and not at the
                // start. "Smelt iron, and craft a sword" gives "Smelt iron" and "Craft a sword".
                if (i > 0 && hint.IndexOf(sep, i + sep.Length, StringComparison.Ordinal) < 0)
                    return new[] { hint.Substring(0, i), Upper(hint.Substring(i + sep.Length)) };
            }
            // With no usable separator the result still has two elements, the whole hint and an
            // empty second line.
            return new[] { hint, "" };
        }

        /// <summary>
        /// Only the first character is raised, using the current culture, and null or empty input
        /// comes back unchanged.
        /// </summary>
        private static string Upper(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);
    }
}
