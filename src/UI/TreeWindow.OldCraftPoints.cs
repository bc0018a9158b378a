/*
 * Builds and refreshes the craft-points panel of the tree window. The panel holds a point counter
 * with a progress bar, a fog-style carousel row, a path-mode button with two reveal sliders, and a
 * stack of debug toggles, all placed at fixed offsets under one 360 px wide wrapper.
 * BuildCraftPoints creates the widgets and keeps them in fields. UpdateCraftDebug,
 * CraftStyleChanged and ApplyCraftTint later read those fields, checking each for null, to refresh
 * labels, visibility and the fog material. The same tooltip used for nodes is filled here for
 * craft areas, alongside profession following, task rerolls, button label sizing and a cached eye
 * icon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using Jotunn.Managers;
using SoftReferenceableAssets;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UiIM = UnityEngine.UI.Image;
using CPM = CraftProgressionModel;
using CT = CraftTree;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost
    {
        private void BuildCraftPoints()
        {
            GameObject panelWrapper = UiKit.Go("CraftPoints", root.transform);
            // The wrapper is anchored and pivoted at its top-left corner, sits 24 px right of and
            // 24 px below the root's top-left, and is 360 by 64 px; every later row is placed
            // relative to it.
            craftPoints = UiKit.Rect(panelWrapper, new Vector2(0, 1), new Vector2(24, -24), new Vector2(360, 64),
                new Vector2(0, 1));
            // The sliced surface is stretched to fill the wrapper and receives raycasts, so
            // pointer input over the panel lands on the panel itself.
            Image s = UiKit.Image(panelWrapper.transform, "Surface", RefinedUI.Utility, Color.white, Image.Type.Sliced);
            UiKit.Stretch(s.gameObject, 0, 0, 0, 0);
            s.raycastTarget = true; s.preserveAspect = false;
            TextMeshProUGUI t = UiKit.Text(panelWrapper.transform, "Text", "", 20f, RefinedUI.Gold, TextAlignmentOptions.MidlineLeft, true);
            UiKit.Rect(t.gameObject, new Vector2(0, .5f), new Vector2(22, 4), new Vector2(330, 40), new Vector2(0, .5f));
            t.raycastTarget = false;
            // The text is kept in a field so point updates can rewrite it after the build.
            craftPointsText = t;

            // Progress bar below the text.
            UiIM knifeBarTrack = UiKit.Image(panelWrapper.transform, "XpTrack", null, new Color(0f, 0f, 0f, .45f));
            UiKit.Rect(knifeBarTrack.gameObject, new Vector2(0, 0), new Vector2(22, 10), new Vector2(316, 6), new Vector2(0, 0));
            // Both x anchors are 0 and both offsets are zero, so the fill starts with no width
            // inside its track.
            craftXpFill = UiKit.Image(knifeBarTrack.transform, "Fill", null, new Color(.96f, .8f, .42f, .9f));
            craftXpFill.rectTransform.anchorMin = Vector2.zero; craftXpFill.rectTransform.anchorMax = new Vector2(0, 1);
            craftXpFill.rectTransform.offsetMin = craftXpFill.rectTransform.offsetMax = Vector2.zero;
            // This runs only after craftPointsText and craftXpFill exist, so the counter and bar
            // are filled at build time.
            UpdateCraftPoints();

            // This row is active only in dev mode. It hangs from the wrapper's bottom edge,
            // pivoted at its top and 10 px lower.
            GameObject styleRow = UiKit.Go("FogStyle", panelWrapper.transform); styleRow.SetActive(CraftFog.Dev);
            UiKit.Rect(styleRow, new Vector2(0, 0), new Vector2(0, -10), new Vector2(360, 46), new Vector2(0, 1));
            Image sp = UiKit.Image(styleRow.transform, "Surface", RefinedUI.Utility, Color.white, Image.Type.Sliced);
            UiKit.Stretch(sp.gameObject, 0, 0, 0, 0);
            sp.raycastTarget = true; sp.preserveAspect = false;
            // The left arrow steps the fog style back one and the right arrow steps it forward
            // one. Each then calls CraftStyleChanged so the sketch, badges and label follow the
            // new style.
            UiKit.Button(styleRow.transform, "‹", new Vector2(0, .5f), new Vector2(26, 0), new Vector2(52, 36), () =>
            {
                CraftFog.StepStyle(-1);
                CraftStyleChanged();
            }, 22); UiKit.Button(styleRow.transform, "›", new Vector2(1, .5f), new Vector2(-26, 0), new Vector2(52, 36), () =>
            {
                CraftFog.StepStyle(1);
                CraftStyleChanged();
            }, 22);
            craftStyleLabel = UiKit.Text(styleRow.transform, "Label", "", 18, RefinedUI.Gold, TextAlignmentOptions.Center, true);
            UiKit.Rect(craftStyleLabel.gameObject, new Vector2(.5f, .5f), Vector2.zero, new Vector2(250, 36));
            // The label needs raycastTarget on for its added Button to get clicks; clicking the
            // label steps forward, like the right arrow.
            craftStyleLabel.raycastTarget = true; UnityEngine.UI.Button relabel = craftStyleLabel.gameObject.AddComponent<UnityEngine.UI.Button>(); relabel.targetGraphic = craftStyleLabel; relabel.onClick.AddListener(() =>
            {
                CraftFog.StepStyle(1);
                CraftStyleChanged();
            });
            // The first call fills the label text, because the label was created empty.
            CraftStyleChanged();

            // Geometry and one click zone share a fixed 360 px layout.
            UnityEngine.UI.Button modeButton = UiKit.Button(panelWrapper.transform, "PathMode", new Vector2(0, 0), new Vector2(180, -80), new Vector2(360, 38), () => SetCraftPathMode(1 - CraftPathMode), 17);
            craftModeLabel = modeButton.GetComponentInChildren<TextMeshProUGUI>();
            // The two sliders sit at -104 and -142. Each writes its scale into CraftFog and then
            // tells the fog view to rescale; the null-conditional skips that while no fog view
            // exists.
            craftSliders = new[] { Slider(panelWrapper.transform, -104, L.Id("ui.crafttree.reveal-nodes", "Around nodes"), () => CraftFog.GladeScale,
                v => { CraftFog.GladeScale = v; craftFog?.ScalesChanged(); }), Slider(panelWrapper.transform, -142, L.Id("ui.crafttree.reveal-links", "Along links"), () => CraftFog.LinkScale,
                v => { CraftFog.LinkScale = v; craftFog?.ScalesChanged(); }) };
            // The current mode is reapplied once the mode label and sliders exist.
            SetCraftPathMode(CraftPathMode);

            // Dev controls: one fixed-size vertical stack of equally wide buttons.
            craftDebug = UiKit.Go("CraftDebug", panelWrapper.transform);
            // The stack is 172 px tall and starts 180 px below the wrapper's bottom. Its four 38
            // px buttons are centered at -19, -63, -107 and -151, which is one every 44 px.
            UiKit.Rect(craftDebug, new Vector2(0, 0), new Vector2(0, -180), new Vector2(360, 172), new Vector2(0, 1));
            UnityEngine.UI.Button infBtn = UiKit.Button(craftDebug.transform, "Infinite", new Vector2(.5f, 1), new Vector2(0, -19), new Vector2(360, 38), () =>
            {
                // Toggling infinite points refreshes the debug labels, the counter and the craft
                // state, so every view reflects the new rule.
                CraftProgress.DebugInfinite = !CraftProgress.DebugInfinite;
                UpdateCraftDebug(); UpdateCraftPoints(); RefreshCraftState();
            }, 17); craftInfLabel = infBtn.GetComponentInChildren<TextMeshProUGUI>();
            UnityEngine.UI.Button dedBtn = UiKit.Button(craftDebug.transform, "AllDeeds", new Vector2(.5f, 1), new Vector2(0, -63), new Vector2(360, 38), () =>
            {
                // Toggling the deeds override also clears chunkEarned, dropping earned state
                // recorded under the previous setting.
                DebugAllDeeds = !DebugAllDeeds; chunkEarned.Clear(); UpdateCraftDebug();
            }, 17); craftDeedsLabel = dedBtn.GetComponentInChildren<TextMeshProUGUI>();
            UiKit.Button(craftDebug.transform, L.Id("ui.crafttree.debug-close-all", "Close all areas"), new Vector2(.5f, 1), new Vector2(0, -107), new Vector2(360, 38), CloseAllAreas, 17);
            // Tint on/off, for judging the base fog against the mod's wash.
            UnityEngine.UI.Button tintBtn = UiKit.Button(craftDebug.transform, "AreaTint", new Vector2(.5f, 1), new Vector2(0, -151), new Vector2(360, 38), () =>
            {
                CraftNoTint = !CraftNoTint; ApplyCraftTint(); UpdateCraftDebug();
            }, 17); craftTintLabel = tintBtn.GetComponentInChildren<TextMeshProUGUI>();
            // The final UpdateCraftDebug sets which rows are visible and writes their on/off
            // labels. The whole panel then starts hidden.
            UpdateCraftDebug(); panelWrapper.SetActive(false);
        }

        /// <summary>
        /// Switches the area and sector tints on the fog material off or back on. Turning them off
        /// saves the current values in craftTintArea and craftTintSector and then zeroes them.
        /// Turning them on restores the saved values only when craftTintArea is at least 0, then
        /// resets both to -1 to mean nothing is saved. Example: 0.6 and 0.3 are saved and set to 0,
        /// and later restored to 0.6 and 0.3.
        /// </summary>
        private void ApplyCraftTint()
        {
            RawImage img = craftFog != null ? craftFog.GetComponent<RawImage>() : null;
            Material fMat = img != null ? img.material : null;
            if (fMat == null || !fMat.HasProperty("_AreaTint")) return;
            if (CraftNoTint)
            {
                // When both tints are already zero this returns early, so a second "off" call
                // cannot overwrite the saved values with zeros.
                if (fMat.GetFloat("_AreaTint") == 0 && fMat.GetFloat("_SectorTint") == 0) return;
                craftTintArea = fMat.GetFloat("_AreaTint"); craftTintSector = fMat.GetFloat("_SectorTint");
                fMat.SetFloat("_AreaTint", 0); fMat.SetFloat("_SectorTint", 0);
            }
            else if (craftTintArea >= 0)
            {
                fMat.SetFloat("_AreaTint", craftTintArea); fMat.SetFloat("_SectorTint", craftTintSector);
                craftTintArea = craftTintSector = -1;
            }
        }

        /// <summary>
        /// Debug widgets show only when Plugin.DebugAllowed is set and either the CraftPanel
        /// setting is true or CraftFog.Dev is on.
        /// </summary>
        private static bool CraftDebugShown => (LevelButtons.CraftPanel?.Value == true || CraftFog.Dev) && Plugin.DebugAllowed;
        /// <summary>
        /// Closes every chunk the fog view reports as open, passing each chunk's current badge,
        /// then clears earned state and refreshes the counter and craft state. Nothing happens
        /// without a fog view.
        /// </summary>
        private void CloseAllAreas()
        {
            if (craftFog == null) return;
            for (int i = 0; i < CT.Chunks.Count; i++) if (craftFog.IsOpen(i)) CraftSetChunk(i, false, craftFog.BadgeAt(i));
            chunkEarned.Clear();
            UpdateCraftPoints(); RefreshCraftState();
        }
        private void UpdateCraftDebug()
        {
            if (craftDebug != null && craftDebug.activeSelf != CraftDebugShown) craftDebug.SetActive(CraftDebugShown);
            // The mode label's parent is the PathMode button, so this shows or hides the whole
            // button.
            if (craftModeLabel != null) craftModeLabel.transform.parent.gameObject.SetActive(CraftDebugShown);
            // The sliders appear only in debug view and only while path mode is 0, the mode that
            // uses the manual reveal scales.
            if (craftSliders != null) foreach (GameObject r in craftSliders) if (r != null) r.SetActive(CraftDebugShown && CraftPathMode == 0);
            string on = L.Id("ui.crafttree.debug-on", "on"), off = L.Id("ui.crafttree.debug-off", "off");
            if (craftInfLabel != null) craftInfLabel.text = L.Id("ui.crafttree.debug-infinite", "Infinite points") + ": " + (CraftProgress.DebugInfinite ? on : off);
            if (craftDeedsLabel != null) craftDeedsLabel.text = L.Id("ui.crafttree.debug-deeds", "All area conditions met") + ": " + (DebugAllDeeds ? on : off);
            if (craftTintLabel != null) craftTintLabel.text = L.Id("ui.crafttree.debug-tint", "Area colors") + ": " + (CraftNoTint ? off : on);
        }

        // One labeled slider track; returns the row, hidden in automatic mode.
        private GameObject Slider(Transform parent, float y, string label, System.Func<float> get, System.Action<float> set)
        {
            // The row hangs below the wrapper's bottom edge at offset y, pivoted at its top.
            GameObject row = UiKit.Go("Slider", parent); UiKit.Rect(row, new Vector2(0, 0), new Vector2(0, y), new Vector2(360, 34), new Vector2(0, 1));
            UiIM plaque = UiKit.Image(row.transform, "Surface", RefinedUI.Utility, Color.white, Image.Type.Sliced);
            UiKit.Stretch(plaque.gameObject, 0, 0, 0, 0); plaque.raycastTarget = false; plaque.preserveAspect = false;
            TextMeshProUGUI lab = UiKit.Text(row.transform, "Label", "", 15, RefinedUI.Gold, TextAlignmentOptions.MidlineLeft, false); UiKit.Rect(lab.gameObject, new Vector2(0, .5f), new Vector2(14, 0), new Vector2(150, 30), new Vector2(0, .5f)); lab.raycastTarget = false;
            // The track is the only graphic in the row that receives raycasts, so CraftSliderDrag
            // gets the pointer input.
            UiIM track = UiKit.Image(row.transform, "Track", UiKit.White, new Color(.10f, .12f, .14f, 1)); UiKit.Rect(track.gameObject, new Vector2(0, .5f), new Vector2(172, 0), new Vector2(170, 8), new Vector2(0, .5f)); track.raycastTarget = true;
            UiIM fill = UiKit.Image(track.transform, "Fill", UiKit.White, new Color(.78f, .62f, .34f, 1)); RectTransform fr = fill.rectTransform;
            fr.anchorMin = Vector2.zero; fr.pivot = new Vector2(0, .5f); fr.offsetMin = fr.offsetMax = Vector2.zero; fill.raycastTarget = false;
            UiIM knob = UiKit.Image(track.transform, "Knob", UiKit.Circle, new Color(.95f, .85f, .60f, 1)); knob.raycastTarget = false;
            track.gameObject.AddComponent<CraftSliderDrag>().OnValue = v => { set(v); Apply(); };
            Apply(); return row;

            // Apply scales the left-pivoted fill along x by the value, with a floor of 0.02 so a
            // sliver stays visible at 0. It slides the knob linearly from x 2 to x 104, so a value
            // of 0.5 puts the knob at 53. It also runs after every drag through OnValue.
            void Apply() { lab.text = label; float v = get(); fr.localScale = new Vector3(Mathf.Max(v, .02f), 1, 1); knob.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(2, 104, v), 0); }
        }

        internal void CraftStyleChanged()
        {
            // With a sketch present, the craft state is refreshed and the sketch's mesh marked
            // dirty so it is rebuilt in the new style; then every badge is restyled.
            if (craftSketch != null) { RefreshCraftState(); craftSketch.SetVerticesDirty(); }
            foreach (TreeWindow.CraftBadgeView b in craftBadges) ShowBadgeStyle(b);
            if (craftStyleLabel == null) return;
            // The counter shows the style's 1-based place in the carousel, so index 2 of 5
            // displays "3/5". A style missing from the carousel gets no counter.
            int ci = Array.IndexOf(CraftFog.Carousel, CraftFog.CurrentStyle);
            craftStyleLabel.text = L.Id("ui.crafttree.fog", "Fog") + ": " + CraftFog.StyleName(CraftFog.CurrentStyle) +
                (ci >= 0 ? $"  <color=#9A8F7A>{ci + 1}/{CraftFog.Carousel.Length}</color>" : "");
        }

        private void BuildCraftTip()
        {
            // Drop references to widgets that a rebuild destroyed.
            craftProgressTicks.RemoveAll(t => t == null);
            craftProgressLabels.RemoveAll(t => t == null);
            craftBadgeLines.RemoveAll(t => t == null);
            // The tooltip gets its own canvas sorted one above the window's canvas so it draws on
            // top. It also gets a raycaster so its controls can take clicks.
            Canvas tipCanvas = tooltip.GetComponent<Canvas>() ?? tooltip.gameObject.AddComponent<Canvas>();
            tipCanvas.overrideSorting = true; tipCanvas.sortingOrder = canvas.sortingOrder + 1;
            if (tooltip.GetComponent<GraphicRaycaster>() == null) tooltip.gameObject.AddComponent<GraphicRaycaster>();
            // The craft tip fields point at the shared tooltip widgets rather than at separate
            // copies.
            craftTip = tooltip; craftTipTitle = tipTitle; craftTipSub = tipBody;
        }

        // Splits a two-part craft hint at its single "and".
        private static string[] SplitHint(string hint, int parts)
        {
            // A null hint comes back as a single empty string, and a single-part request returns
            // the hint unsplit.
            if (parts <= 1 || string.IsNullOrEmpty(hint)) return new[] { hint ?? "" };
            // ", and " is tried before " and " so a comma is not left on the first half. A match
            // counts only when it is past index 0 and does not occur a second time. Example:
            // "Smelt copper, and forge a knife" gives "Smelt copper" and "Forge a knife";
            // otherwise the hint comes back with an empty second part.
            foreach (string sub in new[] { ", and ", " and " })
            {
                int i = hint.IndexOf(sub, System.StringComparison.Ordinal);
                if (i > 0 && hint.IndexOf(sub, i + sub.Length, System.StringComparison.Ordinal) < 0)
                    return new[] { hint.Substring(0, i), Upper(hint.Substring(i + sub.Length)) };
            }
            return new[] { hint, "" };
        }
        private static string Upper(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);

        internal void CraftTipShow(CraftTree.CNode n, CraftTree.Chunk c, Vector2 screen)
        {
            // Without a chunk, this falls back to the ordinary node tooltip for the node's id.
            if (c == null) { var bn = n != null ? CraftNodeOf(n.Id) : null; if (bn != null) ShowTooltip(bn); return; }
            if (tooltip == null) return;
            // A sticky tip, or a pinned tip while Alt is held, keeps its content unless it is
            // already showing this same chunk.
            if ((tipSticky || (tipPinned && AltHeld)) && !(craftSharedTip && craftTipChunk == c)) return;
            Canvas tipCanvas = tooltip.GetComponent<Canvas>(); if (tipCanvas != null) { tipCanvas.overrideSorting = true; tipCanvas.sortingOrder = canvas.sortingOrder + 1; }
            // Node-tooltip state left from a previous node is cleared so it cannot leak into the
            // area view.
            craftSharedTip = true; craftTipChunk = c; tipNode = null;
            tipStats = bound?.Stats; markerAt.Clear(); rowsOf.Clear(); blocksOf.Clear(); extraKeys = extraVals = "";
            tipKind.text = ""; if (tipRunes != null) tipRunes.gameObject.SetActive(false);
            if (dmgPanel != null) dmgPanel.gameObject.SetActive(false);
            StringBuilder any = new StringBuilder();
            tipFoot.text = "";
            if (c != null)
            {
                string prof = ChunkProf(c);
                // The title prefers the known profession name and falls back to the chunk's own
                // name.
                tipTitle.text = prof != null && ProfNames.TryGetValue(prof, out string proName) ? L.Id("craft.prof." + prof, proName) : L.Id("craft.chunk." + c.Id + ".name", c.Name);
                if (FutureProfession(c))
                {
                    any.Append(L.Id("ui.crafttree.profession-not-available", "This profession is not available in the game yet."));
                }
                else
                {
                    int ci = craftFog != null ? craftFog.ChunkIndex(c) : -1;
                    // Foot text order: revealed if opened, "click to clear" if the chunk is ready,
                    // otherwise hidden in fog.
                    tipFoot.text = Craft?.IsOpened(c.Id) == true ? L.Id("ui.craft.area-open", "Area revealed.") : ci >= 0 && ChunkReady(ci) ? L.Id("ui.crafttree.click-to-reveal", "Done! Click to clear the fog") : L.Id("ui.crafttree.hidden-in-fog", "Hidden in fog. To reveal:");
                    // With area data, the title, lore, eureka count and foot text below replace
                    // the fallbacks set above.
                    if (Craft != null && CPM.TryArea(c.Id, out CPM.Area area))
                    {
                        // Header names the profession so the panel reads as a profession.
                        tipTitle.text = L.Id("craft.prof." + area.Profession, ProfNames.TryGetValue(area.Profession, out string pn) ? pn : area.Profession);
                        bool open = Craft.IsOpened(c.Id);
                        if (!string.IsNullOrEmpty(c.Hint)) any.Append("<i><color=").Append(CDim).Append('>').Append(L.Id("craft.area." + c.Id + ".lore", c.Hint)).Append("</color></i>");
                        if (Eureka.Cap > 0)
                        {
                            if (any.Length > 0) any.Append('\n');
                            any.Append(string.Format(L.Id("ui.craft.badge.eureka", "Eureka! discoveries: <b>{0} / {1}</b>"), Craft.EurekaOf(area.Profession), Eureka.Cap));
                        }
                        // Foot restates the badge's action, so the area reads as
                        // something to work toward, not a credit sentence.
                        tipFoot.text = DebugAllDeeds && !open ? L.Id("ui.craft.badge.debug", "Test access · click the badge to reveal") : open ? L.Id("ui.craft.badge.access", "Area revealed · spend craft points to learn its nodes") :
                            pendingAreas.Contains(c.Id) ? string.Format(L.Id("ui.craft.badge.area-marked", "Marked to open for {0} craft points - Apply to confirm, click again to unmark"), 3) :
                            string.Format(L.Id("ui.craft.badge.area-plan", "Click the badge to plan opening this area for {0} craft points; Apply opens it"), 3);
                    }
                    else
                    {
                        any.Append(L.Id("ui.crafttree.no-condition", "No condition set yet"));
                    }
                }
            }
            // Trailing whitespace is trimmed before wiki markup is applied, so no empty line is
            // left at the end of the body.
            tipBody.text = Wiki.Mark(any.ToString().TrimEnd());
            tooltip.gameObject.SetActive(true); tooltip.transform.SetAsLastSibling();
            LayoutTooltip();
            // Only an unpinned, non-sticky tip is moved, so a pinned tip stays where the player
            // left it.
            if (!tipPinned && !tipSticky) PositionTooltip();
            TintTip();
        }

        // Track/untrack the open profession; the Hud list rebuilds from this
        // and sorts followed first. Relayout the open view so order is live.
        private void ToggleCraftFollow()
        {
            if (Craft == null || craftTipChunk == null) return;
            string prof = ChunkProf(craftTipChunk);
            if (string.IsNullOrEmpty(prof) || FutureProfession(craftTipChunk)) return;
            EventSystem.current?.SetSelectedGameObject(null);
            // Remove returns false when the profession is not followed, and Add then follows it,
            // so one call toggles the state.
            if (!Craft.Quests.Followed.Remove(prof)) Craft.Quests.Followed.Add(prof);
            Craft.Save();
            CraftQuestTracker.Invalidate();
            LayoutTooltip();
        }

        // Replace one task card for a price; tells the player when they can't
        // pay or when no other task fits.
        private void RerollCraftTask(int slot)
        {
            EventSystem.current?.SetSelectedGameObject(null);
            if (Craft == null || craftTipChunk == null || slot < 0 || slot >= craftSlotKeys.Count) return;
            if (FutureProfession(craftTipChunk)) return;
            // The price is read before the reroll, so the message quotes the cost at the time of
            // the attempt.
            int price = CraftWorkRuntime.RerollPrice(Craft);
            CraftWorkRuntime.RerollResult result = CraftWorkRuntime.Reroll(Craft, craftSlotKeys[slot]);
            if (result == CraftWorkRuntime.RerollResult.Poor)
            {
                // Any exception from showing the message is swallowed, and the reroll simply ends.
                try { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, string.Format(L.Id("ui.craft.reroll-poor", "A new task costs {0} {1}"), price, Localization.instance.Localize(Progress.EyeName()))); } catch { }
                return;
            }
            if (result == CraftWorkRuntime.RerollResult.NoTask)
            {
                try { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Id("ui.craft.reroll-none", "No other task fits right now")); } catch { }
                return;
            }
            // Only on success do the sound play, the tracker reset and the tooltip relayout.
            Sfx.Pick(); CraftQuestTracker.Invalidate(); LayoutTooltip();
        }

        /// <summary>
        /// The label is first measured at size 13 without auto-sizing. The width is the preferred
        /// size raised to minimum and capped at available; auto-size between 11 and 13 is enabled
        /// only when the text would overflow. Example: an 80 px text with insets 12 and 16 prefers
        /// 108; with minimum 90 and available 100 the width is 100, and auto-size turns on. The
        /// caller sizes the button from the returned width.
        /// </summary>
        private float CraftButtonLabel(UnityEngine.UI.Button button, string value, float leftInset, float minimum, float available, float rightInset = 16f)
        {
            TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>();
            label.text = value;
            label.fontSize = 13;
            label.enableAutoSizing = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            float preferred = label.GetPreferredValues(value).x + leftInset + rightInset;
            float width = Mathf.Min(available, Mathf.Max(minimum, preferred));
            label.enableAutoSizing = preferred > width;
            label.fontSizeMin = 11;
            label.fontSizeMax = 13;
            UiKit.Stretch(label.gameObject, leftInset, rightInset, 5, 5);
            button.GetComponent<PaintedButtonFeedback>()?.RefreshLabelRest();
            return width;
        }

        /// <summary>
        /// The icon is cached in a static field. If the prefab or item is missing, null is stored
        /// and the lookup runs again on the next call.
        /// </summary>
        private static Sprite EyeSprite() { if (eyeSprite != null) return eyeSprite; ItemDrop it = ObjectDB.instance?.GetItemPrefab("GreydwarfEye")?.GetComponent<ItemDrop>(); Sprite s = it != null ? it.m_itemData.GetIcon() : null; eyeSprite = s; return s; }
    }
}
