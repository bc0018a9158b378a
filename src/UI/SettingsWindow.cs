/*
 * Builds a modal overlay that lists craft-tree mastery options by profession, each with a checkbox
 * that turns options on or off through DifficultyAdmin; it also holds the compatibility section
 * and the settings window's show and hide entry points. FillCraftMasteries creates the rows and
 * stores one repaint closure per row in mastPaint. PaintCraftMasteries then runs the header
 * closure, updates the reset button and runs every stored closure, so the visuals follow the
 * config values and the current edit rights. Changes go through SetMasteries, which repaints
 * afterwards, and expanding or collapsing a profession rebuilds every row. Toggle creates one
 * shared instance on first use, and hiding the window closes every sub-overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using PassiveTree.Compat;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// The in-game settings window.
    /// </summary>
    public partial class SettingsWindow : MonoBehaviour
    {
        #region craft masteries

        /// <summary>
        /// Profession rows are MastProfH tall, and mastY is the running top offset of the next row,
        /// measured downwards from the content's top edge as a negative number.
        /// </summary>
        private const float MastRowH = 54f, MastProfH = 50f;
        /// <summary>
        /// mastShade is the dim full-screen backdrop that parents the whole masteries window, so
        /// destroying it removes every row, button and scroll part at once.
        /// </summary>
        private RectTransform mastShade, mastContent;
        private Action mastHeadPaint;
        private Button mastResetBtn;
        private float mastY;

        /// <summary>
        /// Every checkbox, the reset button and the header read this at each repaint, so they
        /// follow a change in edit rights while the overlay is open.
        /// </summary>
        private static bool MastCanEdit()
        {
            return DifficultyAdmin.CanEdit;
        }

        public void OpenCraftMasteries()
        {
            // Closing first means a second open never stacks another overlay, and the paint list
            // starts empty.
            CloseCraftMasteries();
            var mads = UiKit.Image(win, "MastShade", UiKit.White, new Color(0, 0, 0, 0.55f));
            // The shade takes raycasts so clicks cannot reach the UI behind the modal.
            mads.preserveAspect = false; mads.raycastTarget = true;
            UiKit.Stretch(mads.gameObject, 0, 0, 0, 0);
            mastShade = mads.rectTransform;

            var mm = RefinedUI.Window(mads.transform, "CraftMasteries", ModsW, ModsH, out var mh,
                L.Id("ui.settings.craft-masteries", "Craft tree masteries"));
            var mwin = mm;   // pin it dead centre
            mwin.anchorMin = mwin.anchorMax = new Vector2(0.5f, 0.5f);
            mwin.pivot = new Vector2(0.5f, 0.5f); mwin.anchoredPosition = Vector2.zero;

            var mx = UiKit.Image(mm, "Close", RefinedUI.Art("close-round"), Color.white);
            mx.raycastTarget = true;
            // Anchored to the window's top-right corner and moved in by the padding plus 10, and
            // 26 down.
            UiKit.Rect(mx.gameObject, new Vector2(1, 1), new Vector2(-ModPad - 10, -26), new Vector2(34, 34));
            var mxb = mx.gameObject.AddComponent<Button>();
            mxb.targetGraphic = mx; mxb.onClick.AddListener(CloseCraftMasteries);

            var top = -64f;
            // Worked numbers: fw = 800 - 2*18 - 12 = 752, the row width left of the scrollbar, and
            // fh starts at 528 - 120 = 408.
            float fw = ModsW - 2 * ModPad - ScrollW, fh = ModsH - 120f;   // below the header, above the reset row

            var mhead = UiKit.Text(mm, "Head", "", 14f, RefinedUI.Muted);
            mhead.alignment = TextAlignmentOptions.Left;
            UiKit.Rect(mhead.gameObject, new Vector2(0, 1), new Vector2(ModPad, top), new Vector2(fw, 26), new Vector2(0, 1));
            // The header line takes 30 px, so the viewport starts at -94 and fh drops to 378.
            top -= 30f; fh -= 30f;

            var mvp = UiKit.Rect(UiKit.Go("MastViewport", mm), new Vector2(0, 1), new Vector2(ModPad, top),
                                 new Vector2(fw, fh), new Vector2(0, 1));
            // RectMask2D clips rows scrolled outside the viewport, and the clear raycast image
            // gives drags and wheel input a target over empty gaps between rows.
            mvp.gameObject.AddComponent<RectMask2D>();
            var mvpi = mvp.gameObject.AddComponent<Image>(); mvpi.color = Color.clear; mvpi.raycastTarget = true;

            // Anchors span the full top edge, so a sizeDelta x of 0 means the viewport's width;
            // the height fh is only a placeholder until FillCraftMasteries sets the real one.
            mastContent = UiKit.Rect(UiKit.Go("MastContent", mvp), new Vector2(0, 1), Vector2.zero, new Vector2(fw, fh), new Vector2(0, 1));
            mastContent.anchorMin = new Vector2(0, 1); mastContent.anchorMax = new Vector2(1, 1);
            mastContent.sizeDelta = new Vector2(0, fh);

            var msr = mm.gameObject.AddComponent<ScrollRect>();
            msr.viewport = mvp; msr.content = mastContent;
            // Clamped stops the list from being dragged past its first or last row.
            msr.horizontal = false; msr.vertical = true; msr.movementType = ScrollRect.MovementType.Clamped;
            UiKit.Wheel(msr, 110f);

            var mst = UiKit.Image(mm, "MastScrollTrack", UiKit.White, new Color(0.07f, 0.10f, 0.12f, 0.9f));
            mst.preserveAspect = false;
            // The track sits 4 px right of the viewport, with the same top and height.
            UiKit.Rect(mst.gameObject, new Vector2(0, 1), new Vector2(ModPad + fw + 4f, top), new Vector2(5, fh), new Vector2(0, 1));
            var msh = UiKit.Image(mst.transform, "Handle", UiKit.White, RefinedUI.Gold);
            msh.preserveAspect = false; msh.raycastTarget = true;
            UiKit.Stretch(msh.gameObject, 0, 0, 0, 0);
            var msb = mst.gameObject.AddComponent<Scrollbar>();
            msb.handleRect = msh.rectTransform; msb.targetGraphic = msh; msb.direction = Scrollbar.Direction.BottomToTop;
            msr.verticalScrollbar = msb;
            msr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // Rows are built before the header closure exists; the first paint comes last, after
            // the header, reset button and tick component are in place.
            FillCraftMasteries(fw);
            mastHeadPaint = () =>
            {
                // An empty list means the tree has not loaded; otherwise the text depends on
                // whether this player may edit.
                mhead.text = CraftMasterySwitches.All.Count == 0
                    ? L.Id("ui.settings.mast.none", "The craft tree has not loaded: no masteries to list yet.")
                    : MastCanEdit()
                        ? L.Id("ui.settings.mast.editable",
                              "A turned-off option cannot be chosen by anyone on the server, and stops working for those who chose it.")
                        : L.Id("ui.settings.mods.read-only", "These are the host's settings. Only the host or a server administrator may change them.");
            };

            // SetMasteries skips entries already on, so this only sends the ones that are off.
            var mbtn = UiKit.Button(mm, L.Id("ui.settings.mast.reset", "Turn all on"),
                                    new Vector2(1, 0), new Vector2(-ModPad, 14), new Vector2(180, 34),
                                    () => SetMasteries(CraftMasterySwitches.All, true), 15f);
            // The pivot is moved to the bottom-right corner so the position is measured from
            // there: 18 px in from the right and 14 px up.
            var mbr = mbtn.GetComponent<RectTransform>(); mbr.pivot = new Vector2(1, 0); mbr.anchoredPosition = new Vector2(-ModPad, 14);
            mastResetBtn = mbtn;

            // The tick component lives on the shade, so it is destroyed together with the overlay.
            mads.gameObject.AddComponent<MastTick>().Owner = this;
            PaintCraftMasteries();
        }

        public void ExpandCraftProfession(string prof)
        {
            // The profession is recorded as open even when the overlay is not built, and
            // CloseCraftMasteries does not clear this set, so it shows expanded at the next open.
            mastOpen.Add(prof);
            // The rebuild uses the content's current width, which matches the fw used at open
            // because the content stretches to the viewport.
            if (mastContent != null) { FillCraftMasteries(mastContent.rect.width); PaintCraftMasteries(); }
        }

        public void CloseCraftMasteries()
        {
            if (mastShade != null) Destroy(mastShade.gameObject);
            // The paint closures point at components of the destroyed shade, so they are dropped
            // along with every reference.
            mastShade = null; mastContent = null; mastPaint.Clear(); mastHeadPaint = null; mastResetBtn = null;
        }

        private void PaintCraftMasteries()
        {
            mastHeadPaint?.Invoke();
            if (mastResetBtn != null)
                mastResetBtn.interactable = MastCanEdit() && CraftMasterySwitches.All.Any(e => !e.Config.Value);
            foreach (var p in mastPaint) p();
        }

        private void SetMasteries(IEnumerable<CraftMasterySwitches.Entry> list, bool on)
        {
            // Without rights nothing is sent and nothing repaints.
            if (!MastCanEdit()) return;
            bool refused = false;
            foreach (var e in list)
                if (e.Config.Value != on && !DifficultyAdmin.Set(e.Config, on)) refused = true;
            if (refused) Alert(L.Id("ui.settings.mods.refused", "The server did not accept that change."));
            // The repaint runs even after a refusal, so accepted entries show their new state and
            // refused ones show their old one.
            PaintCraftMasteries();
        }

        /// <summary>
        /// Builds one row per profession and, while a profession is open, one row per option under it.
        /// </summary>
        private void FillCraftMasteries(float w)
        {
            if (mastContent == null) return;
            // Every old row and its closure go, because rows are placed by mastY from scratch and
            // each closure belongs to one row.
            for (int i = mastContent.childCount - 1; i >= 0; i--) Destroy(mastContent.GetChild(i).gameObject);
            mastPaint.Clear();
            // The 6 px is a top margin above the first row.
            mastY = -6f;

            foreach (var prof in CraftMasterySwitches.Professions)
            {
                var opts = CraftMasterySwitches.All.Where(e => e.Prof == prof).ToList();
                // A profession with no entries gets no row at all.
                if (opts.Count == 0) continue;
                ProfessionRow(prof, opts, w);
                if (mastOpen.Contains(prof))
                {
                    foreach (var e in opts) MasteryRow(e, w);
                    // Adds an 8 px gap under an expanded group.
                    mastY -= 8f;
                }
            }
            // Worked case: two closed professions give mastY = -6 - 50 - 50 = -106 and a height of
            // 116; opening one of them with three options adds 162 + 8, for a height of 286.
            mastContent.sizeDelta = new Vector2(0, Mathf.Max(0f, -mastY + 10f));
        }

        /// <summary>A check box: its back, its tick and its button.</summary>
        private (Image back, Image tick, Button btn) MastCheck(RectTransform rt, float x, float size)
        {
            // The box is anchored at its left-middle edge at x.
            var back = UiKit.Image(rt, "Box", UiKit.Ctl("selector-normal"), Color.white);
            back.preserveAspect = true;
            back.raycastTarget = true;
            UiKit.Rect(back.gameObject, new Vector2(0, 0.5f), new Vector2(x, 0), new Vector2(size, size), new Vector2(0, 0.5f));
            var tick = UiKit.Image(back.transform, "Tick", UiKit.Ctl("selector-checkmark"), Color.white);
            tick.preserveAspect = true;
            // The tick takes no raycasts, so clicks fall through to the box's button.
            tick.raycastTarget = false;
            UiKit.Stretch(tick.gameObject, 0, 0, 0, 0);
            var btn = back.gameObject.AddComponent<Button>();
            btn.targetGraphic = back;
            return (back, tick, btn);
        }

        private void ProfessionRow(string prof, List<CraftMasterySwitches.Entry> list, float w)
        {
            // open is fixed when the row is built; this is right because every show or hide
            // rebuilds all rows.
            bool open = mastOpen.Contains(prof);
            var row = UiKit.Rect(UiKit.Go("Prof_" + prof, mastContent), new Vector2(0, 1),
                                 new Vector2(0, mastY), new Vector2(w, MastProfH), new Vector2(0, 1));
            var band = UiKit.Image(row, "Hover", RefinedUI.Row("hover"), new Color(1, 1, 1, 0), Image.Type.Sliced);
            band.preserveAspect = false; band.raycastTarget = true;
            UiKit.Stretch(band.gameObject, 0, 0, 0, 0);
            band.gameObject.AddComponent<Hover>().On = on => band.color = new Color(1, 1, 1, on ? 0.5f : 0f);

            var (box, tick, btn) = MastCheck(row, 14f, 30f);
            // The box turns every option on unless all are already on, in which case it turns all
            // off: with 2 of 5 on, a click turns all 5 on.
            btn.onClick.AddListener(() => SetMasteries(list, !list.All(e => e.Config.Value)));

            string pn = L.Id("craft.prof." + prof, TreeWindow.ProfessionName(prof));
            var name = UiKit.Text(row, "Name", pn, 18f, RefinedUI.Gold);
            name.alignment = TextAlignmentOptions.Left;
            // The name starts after the 58 px checkbox area and leaves 300 px on the right for the
            // count and the button.
            UiKit.Rect(name.gameObject, new Vector2(0, 0.5f), new Vector2(58, 0), new Vector2(w - 58 - 300, 26), new Vector2(0, 0.5f));
            name.textWrappingMode = TextWrappingModes.NoWrap; name.overflowMode = TextOverflowModes.Ellipsis;

            var count = UiKit.Text(row, "Count", "", 15f, RefinedUI.Muted);
            count.alignment = TextAlignmentOptions.Right;
            UiKit.Rect(count.gameObject, new Vector2(1, 0.5f), new Vector2(-150, 0), new Vector2(140, 24), new Vector2(1, 0.5f));

            var openButton = UiKit.Button(row, open ? L.Id("ui.settings.mast.hide", "Hide") : L.Id("ui.settings.mast.show", "Options"),
                                     new Vector2(1, 0.5f), new Vector2(-14, 0), new Vector2(128, 32),
                                     () => { if (open) mastOpen.Remove(prof); else mastOpen.Add(prof); FillCraftMasteries(w); PaintCraftMasteries(); }, 14f);
            var op = openButton.GetComponent<RectTransform>();
            op.pivot = new Vector2(1, 0.5f); op.anchoredPosition = new Vector2(-14, 0);

            var hair = UiKit.Image(row, "Hair", UiKit.White, ModCardHair);
            hair.preserveAspect = false; hair.raycastTarget = false;
            UiKit.Rect(hair.gameObject, new Vector2(0.5f, 0), Vector2.zero, new Vector2(w - 8f, 1), new Vector2(0.5f, 0));

            // Tick states: with 5 options, 0 on hides the tick, 2 on shows it at 0.35 alpha, and 5
            // on shows it solid white.
            mastPaint.Add(() =>
            {
                int on = list.Count(e => e.Config.Value);
                bool can = MastCanEdit();
                tick.enabled = on == list.Count;
                tick.color = on == list.Count ? Color.white : new Color(1, 1, 1, on > 0 ? 0.35f : 0f);
                if (on > 0 && on < list.Count) tick.enabled = true;   // partly on: a faint tick
                // A read-only player sees a greyed, semi-transparent box whose button does
                // nothing.
                box.color = can ? Color.white : new Color(0.55f, 0.55f, 0.55f, 0.75f);
                btn.interactable = can;
                count.text = string.Format(L.Id("ui.settings.mast.count", "{0} of {1} on"), on, list.Count);
                count.color = on == list.Count ? RefinedUI.Good : RefinedUI.Muted;
            });
            mastY -= MastProfH;
        }

        private void MasteryRow(CraftMasterySwitches.Entry e, float w)
        {
            var op = e.Option;
            // The row is named by the option's Id, or by its Name when the Id is null.
            var row = UiKit.Rect(UiKit.Go("Mast_" + (op.Id ?? op.Name), mastContent), new Vector2(0, 1),
                                 new Vector2(0, mastY), new Vector2(w, 54f), new Vector2(0, 1));
            var seam = UiKit.Image(row, "Seam", UiKit.White, new Color32(102, 84, 58, 120));
            seam.preserveAspect = false; seam.raycastTarget = false;
            UiKit.Rect(seam.gameObject, new Vector2(0, 0.5f), new Vector2(30, 0), new Vector2(1, 46), new Vector2(0, 0.5f));
            var band = UiKit.Image(row, "Hover", RefinedUI.Row("hover"), new Color(1, 1, 1, 0), Image.Type.Sliced);
            band.preserveAspect = false; band.raycastTarget = true;
            UiKit.Stretch(band.gameObject, 0, 0, 0, 0);
            band.gameObject.AddComponent<Hover>().On = on => band.color = new Color(1, 1, 1, on ? 0.4f : 0f);

            var (box, tick, btn) = MastCheck(row, 44f, 26f);
            // A one-element array lets the shared SetMasteries flip just this option.
            btn.onClick.AddListener(() => SetMasteries(new[] { e }, !e.Config.Value));

            // The node's artwork, if it has any.
            var sig = CraftNodeArt.ArtOfOption(op) ?? CraftNodeArt.OptionKey(op.Name);
            // When no art is found, no icon is made and glyph stays null, which the paint closure
            // checks for.
            var art = CraftNodeArt.Get(sig);
            Image glyph = null;
            if (art != null)
            {
                glyph = UiKit.Image(row, "Icon", art, Color.white);
                glyph.preserveAspect = true; glyph.raycastTarget = false;
                UiKit.Rect(glyph.gameObject, new Vector2(0, 0.5f), new Vector2(80, 0), new Vector2(40, 40), new Vector2(0, 0.5f));
            }

            // Text begins at 130, right of the seam at 30, the box at 44 to 70 and the icon at 80
            // to 120, and 110 px is left on the right for the state word; with w = 752, tw = 512.
            float tx = 130f, tw = w - tx - 110f;
            var name = UiKit.Text(row, "Name", op.Title ?? op.Name, 16f, RefinedUI.Ink);
            name.alignment = TextAlignmentOptions.Left;
            UiKit.Rect(name.gameObject, new Vector2(0, 1), new Vector2(tx, -6), new Vector2(tw, 22), new Vector2(0, 1));
            name.textWrappingMode = TextWrappingModes.NoWrap; name.overflowMode = TextOverflowModes.Ellipsis;
            // After Wiki.Live, anything in angle brackets is stripped and newlines become spaces,
            // so "<b>Fast</b>\nwork" becomes "Fast work" on one ellipsised line.
            string about = System.Text.RegularExpressions.Regex.Replace(Wiki.Live(op.Extra ?? ""), "<[^>]+>", "").Replace("\n", " ");
            var aboutT = UiKit.Text(row, "About", about, 13f, RefinedUI.Muted);
            aboutT.alignment = TextAlignmentOptions.Left;
            UiKit.Rect(aboutT.gameObject, new Vector2(0, 1), new Vector2(tx, -28), new Vector2(tw, 20), new Vector2(0, 1));
            aboutT.textWrappingMode = TextWrappingModes.NoWrap; aboutT.overflowMode = TextOverflowModes.Ellipsis;

            var word = UiKit.Text(row, "State", "", 15f, RefinedUI.Muted);
            word.alignment = TextAlignmentOptions.Right;
            UiKit.Rect(word.gameObject, new Vector2(1, 0.5f), new Vector2(-14, 0), new Vector2(90, 24), new Vector2(1, 0.5f));

            // When the option is off, its name, description and icon fade to 0.45 alpha.
            mastPaint.Add(() =>
            {
                bool on = e.Config.Value;
                bool can = MastCanEdit();
                tick.enabled = on;
                box.color = can ? Color.white : new Color(0.55f, 0.55f, 0.55f, 0.75f);
                btn.interactable = can;
                word.text = on ? L.Id("ui.settings.on", "on") : L.Id("ui.settings.off", "off");
                word.color = on ? RefinedUI.Good : RefinedUI.Muted;
                name.color = on ? RefinedUI.Ink : new Color(RefinedUI.Ink.r, RefinedUI.Ink.g, RefinedUI.Ink.b, 0.45f);
                aboutT.color = on ? RefinedUI.Muted : new Color(RefinedUI.Muted.r, RefinedUI.Muted.g, RefinedUI.Muted.b, 0.45f);
                if (glyph != null) glyph.color = on ? Color.white : new Color(1, 1, 1, 0.45f);
            });
            mastY -= 54f;
        }

        #endregion craft masteries

        #region skill limits

        private const float SkillRowH = 54f;
        private RectTransform skillShade, skillContent;
        private Action skillHeadPaint;
        private Button skillResetBtn;
        private float skillY;
        private string skillDraft;
        private float skillDraftUntil;

        #endregion skill limits

        /// <summary>
        /// Set only after Build succeeds, so a failed build leaves it null.
        /// </summary>
        public static SettingsWindow Instance;

        private const float Width = 860, Height = 560, HeadH = 56, FootH = 16, Pad = 20f;
        private const float TabsW = 200, TabH = 46, Gap = 18;
        private const float RowH = 54, CtlW = 230;
        private const float ScrollW = 12;
        private const float ScopeH = 30f, ScopeGap = 10f;
        private const float PageW = 590f;
        private const float BodyH = 472f;
        private const float TabsH = BodyH - ScopeH - ScopeGap; // 432
        private const float SearchH = 30f, SearchGap = 10f;
        private const float ViewH = TabsH;

        private RectTransform win, viewport, tabsHost;
        private Scope scope;
        private Action accountPaint;
        private ScrollRect scroll;
        private Page open, building;
        private bool shown;
        private float nextAdminPaint;

        private RectTransform alertBox, dropList;
        private TextMeshProUGUI downNote;
        private RectTransform confirmBox;

        /// <summary>
        /// capture is non-null while a shortcut is being captured; Show(false) ends any capture
        /// still running.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut> capture;
        private static Action captured;
        private static KeyCode[] allKeys;

        private TMP_InputField searchBox;
        private Image searchClear;
        private RectTransform results;
        private TextMeshProUGUI nothingFound;

        #region compatibility

        /// <summary>
        /// One switch per installed mod that has a full compatibility mode.
        /// </summary>
        private void BuildCompat()
        {
            Section("compat", "Compatibility", Scope.World);

            GroupHeading("compat-mods", "Other mods");

            // Only mods that have a Full setting and are installed count, and CompatRows receives
            // the total.
            int comps = 0;
            foreach (var m in CompatModes.All)
            {
                if (m.Full == null || !CompatModes.Installed(m)) continue;
                WorldToggle("compat-" + m.Guid, m.Name + ": full mod", m.About, m.Full);
                comps++;
            }
            CompatRows = comps;

            // With no such mod, a note takes the place of the switches.
            if (comps == 0)
                Note(L.Id("ui.settings.compat.none",
                          "None of the mods with a compatibility setting is installed."));

            PermissionNote();
        }

        #endregion compatibility

        /// <summary>
        /// False when the window was never built or is hidden.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance.shown;
        /// <summary>
        /// True while a shortcut is being captured, or when BuildsWindow.TypingInside reports
        /// typing inside this window's hierarchy.
        /// </summary>
        public static bool Typing => IsOpen && (Capturing || BuildsWindow.TypingInside(Instance.transform));

        private const float ModsW = 800f, ModsH = 528f, ModRowH = 62f, KnobRowH = 42f;
        private const float ModPad = 18f;
        private RectTransform modsShade, modsContent;
        private Button modsResetBtn;
        private Action modsHeadPaint;
        private float modsY;

        public static void Toggle(Transform parent)
        {
            // On the first call the window is built; if Build throws, the error is logged and the
            // object removed, so the next call tries the build again.
            if (Instance == null)
            {
                var go = UiKit.Go("SettingsWindow", parent);
                var settings = go.AddComponent<SettingsWindow>();
                try
                {
                    settings.Build(go.transform);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("[Settings] window build failed: " + ex);
                    // Destroy takes effect only at the end of the frame, so deactivating first
                    // keeps the half-built window from showing or updating until then.
                    go.SetActive(false);
                    Destroy(go);
                    return;
                }

                Instance = settings;
            }

            Instance.Show(!Instance.shown);
        }

        /// <summary>Closes, used by the in-game menu hook.</summary>
        public static void Hide()
        {
            if (Instance != null) Instance.Show(false);
        }

        private void Show(bool on)
        {
            // Hiding closes the alert, dropdown, confirm box and both overlays, ends any capture
            // and clears the search, so the next show starts with none of them.
            if (!on)
            {
                CloseAlert();
                CloseDrop();
                CloseConfirm();
                CloseCraftMasteries();
                CloseSkillLimits();
                if (capture != null) EndCapture();
                ClearSearch();
            }

            // shown is set even when win is null, so IsOpen follows the request.
            shown = on;
            if (win != null) win.gameObject.SetActive(on);
            if (on)
            {
                // Showing hides the builds and wiki windows first, then runs Fit and RefreshOpen
                // on every show.
                BuildsWindow.Hide();
                WikiWindow.Hide();
                Fit();
                RefreshOpen();
            }
        }
    }
}
