/*
 * Runs one shared cutting window on its own overlay canvas. Open builds it once, and each opening
 * Fill rebuilds its body for the matching uncut item in the inventory. Fill makes a Cut cell for
 * every gem the blank can open, adds per-target sections for the uncut support, and then
 * ApplyFilter lays out the cells that pass the current category and search words. ApplyFilter also
 * rebuilds the entries list that gamepad selection walks. Choosing a cell arms the Cut button, and
 * cutting or raising goes through GemCut. Update and the Harmony patches keep the bag's own keys,
 * pads, tooltips and walking quiet while the window is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.Gems
{
    /// <summary>A window for cutting an uncut gem blank into a gem of its kind, or for raising a
    /// gem by one rank.</summary>
    public sealed class GemCutWindow : MonoBehaviour
    {
        /// <summary>
        /// Cats takes these from Enum.GetValues, so this order is the order of the category rows,
        /// with Suitable first.
        /// </summary>
        internal enum Cat { Suitable, All, Attack, Spell, Movement, Support, Trigger, Aura, Curse }

        /// <summary>
        /// Close only hides root and never destroys it, so the instance lives on between openings
        /// and this checks root's active state.
        /// </summary>
        public static bool IsOpen => inst != null && inst.root != null && inst.root.activeSelf;

        /// <summary>The uncut prefab the window is open for.</summary>
        public static string OpenFor => IsOpen ? inst.uncut : null;

        /// <summary>
        /// Each test reads the gem definition on its own, so a gem can fall in several categories
        /// at once. Suitable alone depends on the open window's suitable ids, so it is false for
        /// every gem while the window is closed.
        /// </summary>
        internal static bool In(GemDef g, Cat c) => c switch
        {
            Cat.Suitable => IsOpen && inst.suitable.Contains(g.Id),
            Cat.All => true,
            Cat.Attack => g.Role == Role.Technique, Cat.Spell => g.IsSpell,
            Cat.Movement => (GemCatalog.ShownTags(g) & Tag.Movement) != 0,
            Cat.Support => g.Role == Role.Support, Cat.Trigger => g.Role == Role.Trigger, Cat.Aura => g.IsAura,
            Cat.Curse => g.IsCurse,
            _ => false
        };

        /// <summary>
        /// Attack, Movement, Support, Trigger and Aura reuse the catalogue's role and tag words.
        /// Suitable, All, Spell and Curse are looked up by their own ids, and the default arm
        /// covers Curse.
        /// </summary>
        internal static string CatName(Cat c) => c switch
        {
            Cat.Suitable => L.Id("gem.cut.suitable", "Suitable"), Cat.All => L.Id("gem.cut.all", "All"),
            Cat.Attack => GemCatalog.RoleName(Role.Technique), Cat.Spell => L.Id("gem.role.spell", "Spell"),
            Cat.Movement => GemCatalog.TagWord(Tag.Movement), Cat.Support => GemCatalog.RoleName(Role.Support),
            Cat.Trigger => GemCatalog.RoleName(Role.Trigger), Cat.Aura => GemCatalog.RoleName(Role.Aura),
            _ => L.Id("gem.role.curse", "Curse")
        };
        /// <summary>
        /// Computed once, because Fill and ApplyFilter walk every category on each opening.
        /// </summary>
        static readonly Cat[] Cats = (Cat[])Enum.GetValues(typeof(Cat));

        // Is the player typing into the search? While he is, the game's own handling of a key or
        // a button must not hear it.
        public static bool Typing => IsOpen && inst.search != null && inst.search.isActiveAndEnabled && inst.search.isFocused;

        /// <summary>
        /// Matches anything between angle brackets, so colour and size markup is stripped before it
        /// reaches the search text.
        /// </summary>
        static readonly Regex tagRx = new Regex("<[^>]*>");
        /// <summary>Everything text about <paramref name="g"/>, with rich text tags removed and
        /// folded for search.</summary>
        static string HayOf(GemDef g, int level)
        {
            // The search text holds the localised and the raw name, the role label, and the shown
            // tags both localised and in English, so a query in either language finds the gem.
            var a = new global::System.Text.StringBuilder();
            a.Append(GemCatalog.Name(g)).Append('\n')
             .Append(g.Name).Append('\n')
             .Append(GemCatalog.RoleLabel(g)).Append('\n')
             .Append(GemCatalog.TagWords(GemCatalog.ShownTags(g))).Append('\n')
             .Append(GemCatalog.TagWordsEnglish(GemCatalog.ShownTags(g))).Append('\n');
            // The description is built at the same level the cell's tooltip previews, so numbers
            // found by search match what hovering shows.
            try { a.Append(tagRx.Replace(GemCatalog.Describe(g, level, false), "")).Append('\n'); }
            // A description that fails to build must not cost the gem every other search word.
            catch (System.Exception) { }
            // The gem's own prose.
            a.Append(tagRx.Replace(g.Text ?? "", "")).Append('\n');
            // Every weapon the gem's items take.
            try { a.Append(GemWeapons.SearchWords(g)); }
            catch (System.Exception) { }
            // Folding once here lets Matches use a plain ordinal IndexOf against query words that
            // Words folded the same way.
            return Wiki.FoldSearch(a.ToString());
        }

        /// <summary>The query as its searchable words: accents folded.</summary>
        internal static string[] Words(string raw) =>
            Wiki.FoldSearch(raw ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>True when every word of the query is in the gem's words; none shows everything.</summary>
        static bool Matches(string hay, string[] words) { foreach (var w in words) if (hay.IndexOf(w, StringComparison.Ordinal) < 0) return false; return true; }

        /// <summary>
        /// The single window, created by Open and carried across scenes by DontDestroyOnLoad; it is
        /// set back to null only when Build throws.
        /// </summary>
        static GemCutWindow inst;

        /// <summary>
        /// A second toggle for the same blank closes the window; a different blank goes through
        /// Open and refills the body for the new item.
        /// </summary>
        public static void Toggle(string uncutPrefab)
        {
            if (IsOpen && inst.uncut == uncutPrefab) { Close(); return; }
            Open(uncutPrefab);
        }

        /// <summary>
        /// Returns quietly without a prefab name or a local player, and only messages the player
        /// when the gem system is off. The object is built once, and every call refills it through
        /// Fill.
        /// </summary>
        public static void Open(string uncutPrefab)
        {
            if (string.IsNullOrEmpty(uncutPrefab) || Player.m_localPlayer == null) return;
            if (!GemSystem.On) { Player.m_localPlayer.Message(MessageHud.MessageType.Center, GemSystem.OffWords); return; }
            if (inst == null)
            {
                var go = new GameObject("PT_GemCutWindow");
                DontDestroyOnLoad(go);
                inst = go.AddComponent<GemCutWindow>();
                // A failed build destroys the half-made object and clears inst, so the next Open
                // starts building from nothing and never fills a broken window.
                try { inst.Build(); }
                catch (Exception e)
                {
                    Plugin.Log?.LogError("Gems: cutting window was not built: " + e);
                    Destroy(go); inst = null; return;
                }
            }
            // Fill can still close the window at once when no matching item is in the inventory.
            inst.Fill(uncutPrefab);
        }

        /// <summary>
        /// Clearing uncut, blank and sel makes OpenFor, Blank and the selection report nothing
        /// until the next Fill. The fields cat, query and stateFor are kept, so reopening the same
        /// blank restores the last category and search.
        /// </summary>
        public static void Close()
        {
            if (!IsOpen) return;
            UITooltip.HideTooltip();
            if (inst.search != null) inst.search.Blur();
            var es = EventSystem.current;
            // Clears the event system's selection only when it points inside this window, so a
            // selection elsewhere on the bag's page is left alone.
            if (es != null && es.currentSelectedGameObject != null && es.currentSelectedGameObject.transform.IsChildOf(inst.transform))
                es.SetSelectedGameObject(null);
            inst.root.SetActive(false);
            inst.uncut = null;
            inst.blank = null;
            inst.sel = -1;
        }

        /// <summary>
        /// Runs once per instance and makes only the canvas, scaler, raycaster and empty window
        /// frame; everything inside cutBody is made by Fill on every opening.
        /// </summary>
        void Build()
        {
            canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A starting value only; Fill moves the canvas above the bag's own canvas each time
            // the window opens.
            canvas.sortingOrder = 630;
            var s = gameObject.AddComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920, 1080);
            s.matchWidthOrHeight = 1f;                     // height first
            gameObject.AddComponent<GraphicRaycaster>();

            root = UiKit.Go("Root", transform);
            UiKit.Stretch(root, 0, 0, 0, 0);
            win = UiKit.Go("Window", root.transform).GetComponent<RectTransform>();
            // Centred and sized W by H, 816 by 640 reference pixels; every inner position below
            // assumes this size.
            UiKit.Rect(win.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(W, H));
            // A clear hit area for the window.
            Graphic hit = win.gameObject.AddComponent<Image>();
            hit.color = new Color(0, 0, 0, 0); hit.raycastTarget = true;
            // The bag's own background, with the cutting window's body inside it.
            GemBoardLook.Wood(Gui, win);
            cutBody = GemBoardLook.Child("Body", win);
            GemBoardLook.Stretch(cutBody, 0);
            // Starts hidden, so IsOpen stays false until Fill shows it.
            root.SetActive(false);
        }

        static InventoryGui Gui => InventoryGui.instance;

        /// <summary>
        /// Rebuilds the whole body every time: it destroys the old children and clears every list
        /// before making anything, because cells, rows, entries and sections hold references to
        /// those children.
        /// </summary>
        void Fill(string uncutPrefab)
        {
            var p = Player.m_localPlayer;
            // Of several stacks of this uncut prefab, the highest-quality one becomes the blank,
            // and its rank from GemItems.RankOf sets the preview rank and the raise options.
            var uncutItem = p?.GetInventory()?.GetAllItems()
                .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == uncutPrefab)
                .OrderByDescending(i => i.m_quality).FirstOrDefault();
            // With no such item the window closes, which does nothing if it was not open, rather
            // than showing an empty list.
            if (uncutItem == null) { Close(); return; }
            UITooltip.HideTooltip();
            if (search != null) search.Blur();
            // Destroy takes effect at the end of the frame, so the old children linger until then;
            // clearing the lists at once means nothing refers to them.
            foreach (Transform c in cutBody) Destroy(c.gameObject);
            entries.Clear();
            cutButtons.Clear();
            cuts.Clear();
            raises.Clear();
            catRows.Clear();
            sections.Clear();
            suitable.Clear();
            chosen = null;
            cutButton = null;
            sel = -1;
            search = null;
            searchClear = null;
            nothing = null;
            lockedShown = false;

            // Reopening the same blank keeps its category and query. For example, closing on Spell
            // with the query fire and reopening the same blank shows Spell filtered by fire again.
            // A different blank resets them to Suitable and an empty query.
            var stays = stateFor == uncutPrefab;
            if (!stays)
            {
                cat = Cat.Suitable;
                query = "";
                words = new string[0];
                stateFor = uncutPrefab;
            }

            uncut = uncutPrefab;
            blank = uncutItem;
            // Update reads no input on this frame or the next, so the click or button that opened
            // the window is not read again as a close or a choice.
            openedFrame = Time.frameCount;
            // Above the bag's canvas, whatever its own sorting.
            var InvCanvas = Gui != null ? Gui.GetComponentInParent<Canvas>() : null;
            // The bag's root canvas order, raised to at least 600, plus 30. A bag at 600 or with
            // no canvas gives 630, and a bag at 700 gives 730.
            canvas.sortingOrder = Mathf.Max(InvCanvas != null ? InvCanvas.rootCanvas.sortingOrder : 600, 600) + 30;
            root.SetActive(true);

            // And small screens: shrink the window to fit.
            var rs = ((RectTransform)transform).rect.size;
            // Fits the window into the canvas with an 8-point margin on each side and never
            // enlarges it. On a 1200 by 600 canvas, min(1, 1184/816, 584/640) is about 0.91.
            // Before the canvas has a size, the scale stays 1.
            var fit = rs.x > 1 && rs.y > 1 ? Mathf.Min(1f, Mathf.Min((rs.x - 16f) / W, (rs.y - 16f) / H)) : 1f;
            win.localScale = new Vector3(fit, fit, 1f);

            var gui = Gui;
            var blankTier = GemItems.RankOf(uncutItem);
            Label(cutBody, string.Format(L.Id("gem.cut.title", "Cut: {0} (rank {1})"), Localization.instance.Localize(uncutItem.m_shared.m_name), blankTier), 16, 14, W - 32, HeaderH, 24, TextAlignmentOptions.Center, GemBoardLook.Text.Header);
            var icon = Rect("Blank", cutBody, 18, 10, 40, 40);
            var ic = icon.gameObject.AddComponent<Image>();
            ic.sprite = uncutItem.GetIcon();
            ic.preserveAspect = true;
            ic.raycastTarget = true;
            // Kept in blankTip so TestBlankTip can read the uncut's tooltip.
            blankTip = ItemTooltip.ForItem(icon.gameObject, uncutItem);
            var line = Rect("Separator", cutBody, 12, 50, W - 24, 14);
            GemBoardLook.Separator(gui, line);

            // Each change to the text reaches OnTyped, which decides whether the list must be laid
            // out again.
            search = (TreeSearchInput)SettingsWindow.MakeSearchField(cutBody, new Vector2(12, -62), new Vector2(W - 24, 30),
                    L.Id("gem.cut.search", "Search gems: name, tag, text"), OnTyped, out searchClear,
                    go => go.AddComponent<TreeSearchInput>());
            search.name = "PT_GemCutSearch";
            // Keeps the typed text when the field is deactivated, so query and field stay in step.
            search.resetOnDeActivation = false;
            // A cancel records escFrame and clears any text before unfocusing. The BagUpdate patch
            // then lets that Escape pass for this frame and the next without closing the window; a
            // confirmed edit only unfocuses.
            search.FinishEditing = cancel => { if (cancel) { escFrame = Time.frameCount; if (search.text.Length > 0) search.ClearQuery(); } search.Blur(); };
            search.EscapeKey = () => escFrame = Time.frameCount;
            if (gui != null) { CraftCategories.GameLook(gui, search); }
            // The last query of this blank, when the window opens again for it.
            search.SetTextWithoutNotify(query);
            // The clear button shows only while there is text to clear.
            if (searchClear != null) searchClear.gameObject.SetActive(query.Length > 0);

            // The list box at the right of the categories, with its scroller.
            const float boxTop = BodyY, bottom = H - boxTop - 118f, panelX = CatW + 20f, boxW = W - panelX - 12f;
            // The box starts at BodyY, 100, and is 640 - 100 - 118 = 422 tall, leaving 118 below
            // it for the raise row and buttons. It starts at CatW + 20 = 196 and is 816 - 196 - 12
            // = 608 wide.
            var box = Rect("List box", cutBody, panelX, boxTop, boxW, bottom);
            Graphic sounk = GemBoardLook.Sunken(gui, box);
            sounk.raycastTarget = true;
            // Inset 6 on each side, with 20 more off the right for the scrollbar: 608 - 26 = 582
            // wide, 410 tall.
            var vp = Rect("Viewport", box, 6, 6, boxW - 26, bottom - 12);
            vp.gameObject.AddComponent<RectMask2D>();
            // A clear target, so the wheel scrolls over the whole viewport.
            Graphic vA = vp.gameObject.AddComponent<Image>();
            vA.color = new Color(0, 0, 0, 0);
            // Anchors stretch the content across the viewport's width, and ApplyFilter sets its
            // height from the laid-out rows.
            content = Rect("Content", vp, 0, 0, vp.sizeDelta.x, 10);
            content.anchorMax = new Vector2(1, 1);
            content.sizeDelta = new Vector2(0, 10);
            scroll = box.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = vp;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped and without inertia, the list stops at its ends, which Reveal's offset
            // arithmetic relies on.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30;
            scroll.inertia = false;
            // ScrollRect draws no bar of its own.
            Scrollbar lanes = GemBoardLook.ScrollbarFor(gui, box);
            // When the game gives no scrollbar, the list still scrolls by wheel, only without a
            // bar.
            if (lanes)
            {
                var s = (RectTransform)lanes.transform;
                s.anchorMin = new Vector2(1, 0); s.anchorMax = new Vector2(1, 1);
                s.pivot = new Vector2(1, 0.5f);
                s.anchoredPosition = new Vector2(-6, 0); s.sizeDelta = new Vector2(10, -12);
                s.localScale = Vector3.one;
                scroll.verticalScrollbar = lanes;
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            }
            // ApplyFilter shows this only when no gem cell passes the filter; raise buttons do not
            // count.
            nothing = Label(vp, L.Id("gem.cut.none", "No gems match"), 0, 16, boxW - 26, 30, 16, TextAlignmentOptions.Center, GemBoardLook.Text.Body);
            nothing.gameObject.SetActive(false);

            // Only gems that are not hidden and that this uncut opens, lowest level first; this
            // order is the cell order in every category.
            var shown = GemCatalog.All.Where(g => !g.Hidden && GemItems.Opens(uncut, g)).OrderBy(g => g.Level).ToList();
            // Five columns with Gap between them fill the viewport exactly: (582 - 24) / 5 =
            // 111.6, and the last cell ends at 4 × 117.6 + 111.6 = 582.
            cellW = (vp.sizeDelta.x - 24) / Cols;

            var suitHeld = GemSuit.Hotbar(p);
            var suitBoard = GemSuit.Board().Select(x => x.Item2).ToList();
            // During a lesson only the lesson's gem is suitable.
            var lessonCut = GemStarter.LessonCut(uncut);
            // Supports never enter suitable from this loop. Outside a lesson the rest are tested
            // by GemSuit.Fits against the hotbar and the board; during a lesson only the lesson
            // gem's id is added.
            foreach (var g in shown)
            {
                if (g.Role == Role.Support) continue;
                if (lessonCut != null ? g.Id == lessonCut : GemSuit.Fits(p, g, suitHeld, suitBoard))
                    suitable.Add(g.Id);
            }
            // Every shown gem gets an own-list cell with section -1, whatever its suitability; In
            // decides later which categories show it.
            foreach (var g in shown) Tile(g, blankTier, -1);
            // An uncut support lists, for each gem it may support, the supports that fit it.
            if (uncut == "PT_GemUncutSupport")
                foreach (var (cell, support, fits) in GemSuit.Sections(shown))
                {
                    // During a lesson a section keeps only the lesson gem, and a section left with
                    // no gems gets no header.
                    var fitsHere = lessonCut != null ? fits.Where(sp => sp.Id == lessonCut).ToList() : fits;
                    if (fitsHere.Count == 0) continue;
                    // The index the new Section will take; every cell under it stores this, so
                    // ApplyFilter can find the header to show.
                    int sec = sections.Count;
                    var header = Rect("Section", content, 0, 0, vp.sizeDelta.x, HeaderH);
                    var picon = Rect("Icon", header, 2, 2, 30, 30).gameObject.AddComponent<Image>();
                    picon.sprite = GemArt.Cut(support);
                    picon.preserveAspect = true; picon.raycastTarget = false;
                    Label(header, string.Format(L.Id("gem.cut.section", "For {0}"), "<color=" + GemCatalog.Hex(GemCatalog.Colour(support)) + ">" + GemCatalog.Name(support) + "</color>"), 38, 4, vp.sizeDelta.x - 40, 26, 16, TextAlignmentOptions.Left, GemBoardLook.Text.Accent).richText = true;
                    sections.Add(new Section { Target = support, Cell = cell, Header = header.gameObject });
                    // It stays in the other lists too, as a cell of its own.
                    foreach (var sp in fitsHere) { suitable.Add(sp.Id); Tile(sp, blankTier, sec); }
                }

            // Must come after the cells and the suitable set exist, since which rows appear
            // depends on both.
            var catList = Rect("Categories", cutBody, 12, boxTop, CatW, bottom);
            GemBoardLook.Sunken(gui, catList);
            int ci = 0;
            // A row is made for All and for each category that has at least one own-list cell, so
            // empty categories get no row.
            foreach (var c in Cats)
                if (c == Cat.All || cuts.Any(x => x.Section < 0 && In(x.Def, c)))
                { catRows.Add(CategoryRow(catList, c, 4f + ci * 32f)); ci++; }
            // A kept category with no row this time falls back to All.
            if (!catRows.Any(r => r.C == cat)) cat = Cat.All;
            // A newly opened blank starts on Suitable when it has that list.
            if (!stays && catRows.Any(r => r.C == Cat.Suitable)) cat = Cat.Suitable;

            // Raise: the next rank of a gem the blank can raise.
            var raisable = GemCut.RaisableFor(uncut, blankTier);
            // The raise row sits 14 below the list box: 100 + 422 + 14 = 536, with its buttons 20
            // lower.
            var raiseY = boxTop + bottom + 14;
            Label(cutBody, raisable.Count > 0 ? L.Id("gem.cut.raise", "Or raise a gem by one rank:") : L.Id("gem.cut.raise-none", "No gem of this kind below this rank to raise."), 16, raiseY - 4, W - 32, 22, 15, TextAlignmentOptions.Left, GemBoardLook.Text.Accent);
            // Four buttons share the width, (816 - 24) / 4 = 198 each, drawn 6 narrower to leave a
            // gap; Take(4) shows at most four raisable gems.
            int col = 0; float cw = (W - 12 * 2) / 4;
            foreach (var r in raisable.Take(4))
            {
                var rr = r;
                var name = GemCatalog.Name(r.Def) + " " + r.Rank + "→" + (r.Rank + 1);
                var go = Button(cutBody, name, 12 + col * cw, raiseY + 20, cw - 6, 30, () =>
                { if (GemCut.Raise(blank, rr) == null) Close(); });
                // The tooltip shows the raise's own item when it has one, otherwise an item made
                // from the gem state at its cell.
                var it = r.Item ?? GemItems.ItemOf(GemPlayer.State.At(r.Cell));
                // Raise entries have InList false, so Select never scrolls for them, and
                // ApplyFilter appends them after the cells in every category.
                raises.Add(new Entry { Go = go, Mark = Mark(go), Act = () => { if (GemCut.Raise(blank, rr) == null) Close(); }, Tip = ItemTooltip.ForItem(go, it) });
                col++;
            }

            Button(cutBody, L.Id("gem.cut.close", "Close"), 692, 594, 108, 32, Close);
            // Kept in cutButton for RefreshCut and CutButtonRect; the ApplyFilter call at the end
            // of Fill makes it non-interactive until a gem is chosen.
            cutButton = Button(cutBody, L.Id("gem.cut.cut", "Cut"), 308, 590, 200, 38, CutChosen);
            var blbl = cutButton.GetComponentInChildren<TMP_Text>(true);
            if (blbl) blbl.fontSize = 18;
            // The hint is picked by the input device active when the window fills, and it is not
            // updated if the device changes while the window is open.
            Label(cutBody, ZInput.IsGamepadActive() ? L.Id("gem.cut.pad2", "A: choose, again: cut    B: close") : L.Id("gem.cut.keys2", "Click a gem, then Cut. Esc or right-click: close"), 16, 598, 284, 30, 12, TextAlignmentOptions.Left, GemBoardLook.Text.Body).color = new Color(0.75f, 0.72f, 0.66f);

            // The first layout, which builds entries, the row counts and the Cut button's state
            // for the category and words set above.
            ApplyFilter();
        }

        /// <summary>
        /// Makes one cell for g at the blank's rank; section is -1 for the blank's own list,
        /// otherwise a section index. When GemCut.WhyNot gives a reason, the cell is dimmed and
        /// shows it, and choosing only repeats the reason as a message.
        /// </summary>
        void Tile(GemDef g, int rank, int section)
        {
            var why = GemCut.WhyNot(g);
            Cut cut = null;
            // The click lambda captures cut while it is still null, but reads it only on a click,
            // after the Cut object below has been assigned.
            var cell = Button(content, "", 0, 0, cellW, cellH, () => Choose(cut));
            Image art = new GameObject("Icon", typeof(RectTransform)).AddComponent<Image>();
            art.transform.SetParent(cell.transform, false);
            RectTransform ar = art.rectTransform;
            ar.anchorMin = ar.anchorMax = ar.pivot = new Vector2(0.5f, 1f);
            ar.anchoredPosition = new Vector2(0, -8);
            ar.sizeDelta = new Vector2(58, 58);
            art.sprite = GemArt.Cut(g);
            art.preserveAspect = true;
            art.raycastTarget = false;
            var own = cell.GetComponentInChildren<TMP_Text>(true);
            // The button's own label is hidden, and the rich-text label below takes its place.
            if (own) own.gameObject.SetActive(false);
            var label = Label(cell.transform, "<color=" + GemCatalog.Hex(GemCatalog.Colour(g)) + ">" + GemCatalog.Name(g) + "</color>"
                    + (why != null ? "\n<size=9><color=#ff8a6a>" + why + "</color></size>" : ""),
                    4, 66, cellW - 8, cellH - 68, 13, TextAlignmentOptions.Top, GemBoardLook.Text.Body);
            label.richText = true;
            label.textWrappingMode = TextWrappingModes.Normal;
            label.overflowMode = TextOverflowModes.Ellipsis;
            // The negative line spacing pulls the small reason line up under the name, so both fit
            // in cellH - 68 = 44.
            label.lineSpacing = -12;
            label.raycastTarget = false;
            var level = GemItems.LevelOfTier(g, rank);
            // The tooltip previews a made-up instance at the tile's level, so hovering shows the
            // gem as it would be cut from this blank.
            var tip = ItemTooltip.ForItem(cell, GemItems.ItemOf(new GemInstance { Def = g, Iid = "preview", Rank = level, Rev = 3 }));
            if (why != null) cell.AddComponent<CanvasGroup>().alpha = 0.55f;
            // Only own-list cells are stored by gem id, so a section copy of the same gem never
            // replaces the entry TestCutButton finds.
            if (section < 0) cutButtons[g.Id] = cell;
            // The outline stays hidden until Choose shows it on the chosen cell.
            Image highlight = Outline(cell, new Color(1f, 0.84f, 0.35f, 1f), 3f);
            cut = new Cut
            {
                Def = g, Hay = HayOf(g, level), Section = section, Chosen = highlight,
                E = new Entry { Go = cell, Mark = Mark(cell), Act = null, Why = why, InList = true, Tip = tip }
            };
            // The gamepad action chooses on the first press and cuts on a press at the already
            // chosen cell; the object cast makes this a reference comparison.
            cut.E.Act = () => { if ((object)chosen == cut) CutChosen(); else Choose(cut); };
            cuts.Add(cut);
        }

        // The gem picked for cutting, or null for none.
        GemCutWindow.Cut chosen;

        /// <summary>
        /// A null cut is ignored. Choosing shows the outline on this cell only, hiding it on all
        /// others, a section copy of the same gem included, then updates the Cut button.
        /// </summary>
        void Choose(Cut c)
        {
            if (c == null) return;
            // A gem that cannot be cut says why.
            if (c.E.Why != null)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, c.E.Why);
                return;
            }
            chosen = c;
            foreach (var o in cuts) if (o.Chosen) o.Chosen.gameObject.SetActive(o == c);
            RefreshCut();
        }

        /// <summary>
        /// The button is interactable only while something is chosen and its cell is active in the
        /// hierarchy, so a filtered-out choice cannot be cut.
        /// </summary>
        void RefreshCut()
        {
            if (cutButton == null) return;
            var b = cutButton.GetComponent<Button>();
            if (b) b.interactable = chosen != null && chosen.E.Go.activeInHierarchy;
        }

        /// <summary>
        /// Checks again at click time, because the test helpers can invoke the button whether or
        /// not it is interactable. A null result from GemCut.Cut closes the window.
        /// </summary>
        void CutChosen()
        {
            if (chosen == null || !chosen.E.Go.activeInHierarchy || blank == null) return;
            if (GemCut.Cut(blank, chosen.Def) == null) Close();
        }

        // One category button each: the game's recipe element when there is one, with its
        // durability, quality, tooltips and listeners taken off; a plain button otherwise.
        CatRow CategoryRow(RectTransform parent, Cat c, float y)
        {
            // The game's recipe element is used when the bag offers one; otherwise a plain button
            // from Button below.
            var gui = Gui;
            var row = new CatRow { C = c };
            if (gui != null && gui.m_recipeElementPrefab != null)
            {
                // The copy is placed 4 from the left and y from the top, 168 by 30, so rows stack
                // 32 apart from the y values Fill passes.
                var go = Instantiate(gui.m_recipeElementPrefab, parent, false);
                go.name = "PT_GemCutCategory";
                go.SetActive(true);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1);
                rt.anchoredPosition = new Vector2(4, -y);
                rt.sizeDelta = new Vector2(168, 30);
                rt.localScale = Vector3.one;
                var icon = go.transform.Find("icon")?.GetComponent<Image>();
                // The row's icon is the art of the first cell in that category; All, or a category
                // with no cell, shows the blank's own icon.
                var first = c == Cat.All ? null : cuts.FirstOrDefault(x => In(x.Def, c));
                if (icon != null)
                {
                    icon.sprite = first != null ? GemArt.Cut(first.Def) : blank?.GetIcon();
                    icon.color = Color.white;
                    icon.preserveAspect = true;
                }
                foreach (var part in new[] { "Durability", "QualityLevel" })
                {
                    var t = go.transform.Find(part);
                    if (t != null) t.gameObject.SetActive(false);
                }
                row.Label = go.transform.Find("name")?.GetComponent<TMP_Text>();
                row.Selected = go.transform.Find("selected")?.gameObject;
                // Removing the copied tooltips keeps the recipe element's hover text off the
                // category row.
                foreach (var tip in go.GetComponentsInChildren<UITooltip>(true)) Destroy(tip);
                var b = go.GetComponent<Button>();
                if (b != null)
                {
                    // The copied listeners are dropped so a click only picks the category, and
                    // navigation None keeps Unity's selection off the rows.
                    b.onClick.RemoveAllListeners();
                    b.onClick.AddListener(() => Pick(c));
                    b.navigation = new Navigation { mode = Navigation.Mode.None };
                }
                row.Go = go;
            }
            else
            {
                // In the fallback, a faint amber mark stands in for the recipe element's selected
                // highlight.
                row.Go = Button(parent, "", 4, y, 168, 30, () => Pick(c));
                row.Label = row.Go.GetComponentInChildren<TMP_Text>(true);
                var mark = Mark(row.Go);
                mark.color = new Color(1f, 0.8f, 0.35f, 0.18f);
                row.Selected = mark.gameObject;
            }
            if (row.Label != null)
            {
                row.Label.textWrappingMode = TextWrappingModes.NoWrap;
                row.Label.overflowMode = TextOverflowModes.Ellipsis;
                row.Label.richText = true;
            }
            return row;
        }

        /// <summary>
        /// Leaving Suitable is refused with a message while Locked holds; otherwise the category
        /// changes and the list is laid out again.
        /// </summary>
        void Pick(Cat c)
        {
            if (c != Cat.Suitable && Locked)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Id("gem.cut.locked-suitable", "Finish the lesson first: choose among the suitable gems"));
                return;
            }
            cat = c;
            ApplyFilter();
        }

        // Until the lesson is learned, the page shows the suitable gems: the other tabs do nothing.
        bool Locked => catRows.Any(r => r.C == Cat.Suitable) && GemStarter.HoldsSuitable(uncut)
                && cuts.Any(x => suitable.Contains(x.Def.Id) && GemCut.WhyNot(x.Def) == null);

        /// <summary>
        /// Update calls this every frame. While locked it forces the category back to Suitable, and
        /// it only restyles the rows when the lock state changes, dimming every other row to 0.35.
        /// </summary>
        void ShowLock()
        {
            bool locked = Locked;
            if (locked && cat != Cat.Suitable) { cat = Cat.Suitable; ApplyFilter(); }
            if (locked == lockedShown) return;
            lockedShown = locked;
            foreach (var r in catRows) if (r.Go) (r.Go.GetComponent<CanvasGroup>() ?? r.Go.AddComponent<CanvasGroup>()).alpha = locked && r.C != Cat.Suitable ? 0.35f : 1;
        }

        /// <summary>
        /// query keeps the raw text for reopening. The layout runs only when the folded words
        /// change, so typing an extra space, which gives the same words, does not rebuild the list.
        /// </summary>
        void OnTyped(string raw)
        {
            query = raw ?? "";
            if (searchClear != null) searchClear.gameObject.SetActive(query.Length > 0);
            var nw = Words(query);
            if (nw.SequenceEqual(words)) return;
            words = nw;
            ApplyFilter();
        }

        /// <summary>Shows the cells of the chosen category that match every search word; on
        /// Suitable, an uncut support shows its gems under the gem they support.</summary>
        void ApplyFilter()
        {
            if (content == null) return;
            // The old selection's mark is switched off before entries is cleared, since the mark
            // is only reachable through entries.
            if (sel >= 0 && sel < entries.Count && entries[sel].Mark) entries[sel].Mark.gameObject.SetActive(false);
            sel = -1;
            entries.Clear();
            // Search matches in every category, used only for the row counts.
            var shown = cuts.Where(x => words.Length == 0 || Matches(x.Hay, words)).ToList();
            foreach (var r in catRows)
            {
                // Counts distinct ids, so a gem under several sections counts once. Suitable with
                // sections counts section cells; every other row, and Suitable without sections,
                // counts own-list cells in that category. For example, a query matching two
                // own-list spells gives Spell a count of 2.
                r.Count = shown.Where(x => x.Section < 0 || r.C == Cat.Suitable).Where(x => r.C == Cat.Suitable ? sections.Count > 0 ? x.Section >= 0 : In(x.Def, r.C) : In(x.Def, r.C)).Select(x => x.Def.Id).Distinct().Count();
                if (r.Label) { r.Label.text = CatName(r.C) + "  <size=80%><color=#a6a18a>" + r.Count + "</color></size>"; r.Label.color = r.Count > 0 ? Color.white : new Color(0.6f, 0.6f, 0.6f, 1); }
                if (r.Selected != null) r.Selected.SetActive(r.C == cat);
            }
            // On Suitable with sections, only section cells are shown, grouped under their
            // headers; otherwise only own-list cells are shown.
            bool byStone = cat == Cat.Suitable && sections.Count > 0;
            int i = 0; float y = 0;
            foreach (var sec in sections) sec.Header.SetActive(false);
            int lastSec = -2;
            // Before a new section header, closes a half-filled row so the section starts on a
            // fresh row. With Cols 5 and 7 cells in the last section, i is 2, so y moves down one
            // row and i returns to 0.
            Action group = () => { if (i % Cols != 0) { y += cellH + Gap; i = 0; } };
            foreach (var c in cuts)
            {
                bool ok = (byStone ? c.Section >= 0 : c.Section < 0 && In(c.Def, cat))
                        && (words.Length == 0 || Matches(c.Hay, words));
                // Hidden cells are deactivated, and RefreshCut, CutChosen and TestShown read that
                // state.
                if (c.E.Go.activeSelf != ok) c.E.Go.SetActive(ok);
                if (!ok) continue;
                if (byStone && c.Section != lastSec)
                {
                    group();
                    var header = sections[c.Section].Header;
                    header.SetActive(true);
                    ((RectTransform)header.transform).anchoredPosition = new Vector2(0, -y);
                    y += HeaderH;
                    lastSec = c.Section;
                }
                ((RectTransform)c.E.Go.transform).anchoredPosition = new Vector2((i % Cols) * (cellW + Gap), -y);
                entries.Add(c.E);
                if (++i % Cols == 0) { y += cellH + Gap; i = 0; }
            }
            // The number of gem cells, taken before the raise buttons are appended, decides
            // whether the empty message shows.
            int cut = entries.Count;
            // Counts a last row that is only partly filled.
            if (i % Cols != 0) y += cellH + Gap;
            // The raise options are always in the list, whatever the filter.
            entries.AddRange(raises);
            if (nothing != null) nothing.gameObject.SetActive(cut == 0);
            // At least 1 tall even when empty; the scroll then returns to the top.
            content.sizeDelta = new Vector2(0, Mathf.Max(1, y));
            scroll.verticalNormalizedPosition = 1;
            // A chosen cell the filter hid is unchosen, so Cut cannot act on a gem the player no
            // longer sees.
            if (chosen != null && !chosen.E.Go.activeSelf)
            {
                if (chosen.Chosen) chosen.Chosen.gameObject.SetActive(false);
                chosen = null;
            }
            RefreshCut();
            // On gamepad, the first entry that can act is selected; when none can, FindIndex gives
            // -1 and Max makes it 0.
            if (ZInput.IsGamepadActive() && entries.Count > 0)
                Select(Mathf.Max(0, entries.FindIndex(e => e.Why == null)));
        }

        /// <summary>Category with the bumpers, like the bag page's crafting categories.</summary>
        void StepCategory(int d)
        {
            if (catRows.Count == 0) return;
            // An unknown current category counts as index 0. Adding the count before the modulo
            // wraps -1 from the first row to the last: with 5 rows, (0 - 1 + 5) % 5 = 4. Pick may
            // still refuse while locked.
            var i = Mathf.Max(0, catRows.FindIndex(r => r.C == cat));
            Pick(catRows[(i + d + catRows.Count) % catRows.Count].C);
        }

        /// <summary>
        /// Builds a hidden frame one point outside the cell: a 10% fill of colour c and four edges
        /// w thick along the top, bottom, left and right, none of which catch clicks.
        /// </summary>
        static Image Outline(GameObject b, Color c, float w)
        {
            Image root = new GameObject("Chosen", typeof(RectTransform)).AddComponent<Image>();
            root.transform.SetParent(b.transform, false);
            RectTransform rt = root.rectTransform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(-1, -1); rt.offsetMax = new Vector2(1, 1);
            root.sprite = UiKit.White; root.color = new Color(c.r, c.g, c.b, 0.10f); root.raycastTarget = false;
            void Edge(Vector2 min, Vector2 max, Vector2 omin, Vector2 omax)
            {
                Image e = new GameObject("Edge", typeof(RectTransform)).AddComponent<Image>();
                e.transform.SetParent(root.transform, false);
                RectTransform r = e.rectTransform;
                r.anchorMin = min; r.anchorMax = max; r.offsetMin = omin; r.offsetMax = omax;
                e.sprite = UiKit.White; e.color = c; e.raycastTarget = false;
            }
            Edge(new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -w), Vector2.zero);
            Edge(new Vector2(0, 0), new Vector2(1, 0), Vector2.zero, new Vector2(0, w));
            Edge(new Vector2(0, 0), new Vector2(0, 1), Vector2.zero, new Vector2(w, 0));
            Edge(new Vector2(1, 0), new Vector2(1, 1), new Vector2(-w, 0), Vector2.zero);
            root.gameObject.SetActive(false);
            return root;
        }

        /// <summary>
        /// A hidden overlay two points larger than the button on every side, used for gamepad
        /// selection and for the fallback category rows' selected state.
        /// </summary>
        static Image Mark(GameObject b)
        {
            Image hl = new GameObject("Selected", typeof(RectTransform)).AddComponent<Image>();
            hl.transform.SetParent(b.transform, false);
            RectTransform rt = hl.rectTransform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(-2, -2); rt.offsetMax = new Vector2(2, 2);
            hl.sprite = UiKit.White;
            // Amber.
            hl.color = new Color(1f, 0.8f, 0.35f, 0.28f);
            hl.raycastTarget = false;
            hl.gameObject.SetActive(false);
            return hl;
        }

        /// <summary>
        /// Clamps i into entries, moves the mark from the old selection to the new one, scrolls
        /// only for list cells, and points the entry's tooltip gamepad focus at the mark.
        /// </summary>
        void Select(int i)
        {
            if (entries.Count == 0) return;
            i = Mathf.Clamp(i, 0, entries.Count - 1);
            if (sel >= 0 && sel < entries.Count && entries[sel].Mark) entries[sel].Mark.gameObject.SetActive(false);
            sel = i;
            var e = entries[sel];
            if (e.Mark) e.Mark.gameObject.SetActive(true);
            if (e.InList) Reveal((RectTransform)e.Go.transform);
            if (e.Tip != null && e.Mark) e.Tip.m_gamepadFocusObject = e.Mark.gameObject;
        }

        /// <summary>Scroll just far enough that the item is on screen.</summary>
        void Reveal(RectTransform item)
        {
            // pos is the offset from the top, and normalized 1 means top, so pos = (1 - n) × (len
            // - view). Example: with len 700, view 410 and n 1, pos is 0. An item spanning 400 to
            // 512 ends below 410, so pos becomes 102 and n becomes 1 - 102/290, about 0.65.
            if (scroll == null || content == null) return;
            float view = scroll.viewport.rect.height;
            float len = content.rect.height;
            if (len <= view) return;
            float top = -item.anchoredPosition.y;
            float bottom = top + item.rect.height;
            float pos = (1 - scroll.verticalNormalizedPosition) * (len - view);
            if (top < pos) pos = top; else if (bottom > pos + view) pos = bottom - view;
            scroll.verticalNormalizedPosition = 1 - Mathf.Clamp01(pos / (len - view));
        }

        /// <summary>
        /// Each frame while open, this closes the window when the player is gone or dead, the bag
        /// is hidden, the blank has left the inventory, or the system is off.
        /// </summary>
        void Update()
        {
            if (!IsOpen) return;
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || !InventoryGui.IsVisible() || blank == null || !p.GetInventory().ContainsItem(blank) || !GemSystem.On)
            { Close(); return; }
            // Runs before the opening-frame guard, so the lock applies from the first frame.
            ShowLock();
            // Skips input on the opening frame and the next, so the opening press is not read
            // again.
            if (Time.frameCount <= openedFrame + 1) return;

            // A right-click inside the window closes it; the null camera suits this window's
            // screen-space overlay canvas.
            if (Input.GetMouseButtonDown(1) && RectTransformUtility.RectangleContainsScreenPoint(win, Input.mousePosition, null))
                { Close(); return; }

            if (!ZInput.IsGamepadActive()) return;
            // The bumpers step through the categories and end this frame's input handling.
            if (ZInput.GetButtonDown("JoyTabLeft")) { StepCategory(-1); return; }
            if (ZInput.GetButtonDown("JoyTabRight")) { StepCategory(1); return; }
            if (entries.Count == 0) return;
            // The number of list cells; the raise entries follow at indexes cuts and after.
            int cuts = entries.Count(e => e.InList);
            // Up from a raise goes to the last row's cell at its place among the raises, or to the
            // last cell when that row is shorter; up from a cell goes one row up and stays in the
            // top row. With 12 cells, the second raise, entry 13, gives 10 + 1 = 11.
            if (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown")) Select(Down(cuts));
            else if (ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp"))
                Select(sel < 0 ? 0 : sel >= cuts ? Mathf.Max(0, Mathf.Min(cuts - 1, (cuts - 1) / Cols * Cols + (sel - cuts) % Cols)) : Mathf.Max(sel % Cols, sel - Cols));
            else if (ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight")) Select(sel + 1);
            else if (ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft")) Select(sel - 1);
            // Acts only when something is selected.
            if (ZInput.GetButtonDown("JoyButtonA") || ZInput.GetButtonDown("JoyButtonX"))
            {
                if (sel >= 0 && sel < entries.Count)
                {
                    // Both buttons' states are reset before acting, so other readers of these
                    // buttons this frame do not see the press.
                    ZInput.ResetButtonStatus("JoyButtonA"); ZInput.ResetButtonStatus("JoyButtonX");
                    var e = entries[sel];
                    if (e.Why == null) e.Act();
                    else p.Message(MessageHud.MessageType.Center, e.Why);
                }
            }
        }

        /// <summary>
        /// From a cell, moves one row down. From the row above a short last row it goes to the last
        /// cell, and from the last row it goes to the first raise or stays put when there are none.
        /// From a raise it stays. With 12 cells, 3 goes to 8, 8 to 11, and 11 to 12.
        /// </summary>
        int Down(int cuts)
        {
            if (sel < 0) return 0;
            if (sel >= cuts) return sel;
            int next = sel + Cols;
            if (next < cuts) return next;
            if (sel / Cols < (cuts - 1) / Cols) return cuts - 1;
            return cuts >= entries.Count ? sel : cuts;
        }

        // Layout helpers.
        static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h) =>
            GemBoardPanel.Rect(name, parent, x, y, w, h);

        /// <summary>
        /// Text that never catches clicks, wraps and ends in an ellipsis; the font comes from
        /// GemBoardLook, with UiKit's as the fallback.
        /// </summary>
        static TMP_Text Label(Transform parent, string text, float x, float y, float w, float h, float size, TextAlignmentOptions align, GemBoardLook.Text kind)
        {
            var inv = Gui;
            var tmp = UiKit.TextOn(Rect("Label", parent, x, y, w, h).gameObject,
                    GemBoardLook.FontOf(inv, kind, UiKit.Font(kind == GemBoardLook.Text.Header)));
            GemBoardLook.Style(tmp, inv, kind); tmp.fontSize = size; tmp.text = text; tmp.alignment = align;
            tmp.raycastTarget = false; tmp.textWrappingMode = TextWrappingModes.Normal; tmp.overflowMode = TextOverflowModes.Ellipsis;
            return tmp;
        }

        /// <summary>
        /// Copies the game's craft button through NativeVisual when the bag has one; otherwise it
        /// draws a plain brown button with no navigation. Either way it is placed from the top-left
        /// at x, -y, sized w by h, and a click calls action.
        /// </summary>
        static GameObject Button(Transform parent, string text, float x, float y, float w, float h, Action action)
        {
            var inv = Gui;
            GameObject go;
            Button b;
            if (inv != null && inv.m_craftButton != null)
            {
                var v = new NativeVisual(inv.m_craftButton.transform as RectTransform, parent);
                go = v.Root.gameObject;
                go.SetActive(true);
                b = v.Button(inv.m_craftButton);
            }
            else
            {
                go = Rect("Button", parent, x, y, w, h).gameObject;
                var img = go.AddComponent<Image>();
                img.sprite = UiKit.White;
                img.color = new Color(0.28f, 0.22f, 0.16f, 0.95f);
                img.raycastTarget = true;
                b = go.AddComponent<Button>();
                b.targetGraphic = img;
                b.navigation = new Navigation { mode = Navigation.Mode.None };
                var lbl = UiKit.TextOn(UiKit.Go("Text", go.transform), UiKit.Font(false));
                UiKit.Stretch(lbl.gameObject, 4, 4, 2, 2);
                lbl.alignment = TextAlignmentOptions.Center;
                lbl.color = GemBoardLook.NameC;
                lbl.raycastTarget = false;
            }
            go.name = "Button";
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -y); rt.sizeDelta = new Vector2(w, h);
            rt.localScale = Vector3.one;
            b.onClick.AddListener(() => action());
            var t = go.GetComponentInChildren<TMP_Text>(true);
            if (t) { t.text = text; t.enabled = true; t.fontSize = 13f; }
            return go;
        }

        /// <summary>
        /// The window's own canvas; Fill sets its sorting order and SortingOrder and WindowCanvas
        /// read it.
        /// </summary>
        Canvas canvas;
        GameObject root;
        RectTransform win;
        RectTransform cutBody;
        string uncut;                                          // the uncut prefab this window is for
        GameObject cutButton;
        string stateFor;                                       // the uncut whose category and query are kept
        /// <summary>
        /// The navigable entries in order, visible cells first and then the raise buttons; sel
        /// indexes into it, with -1 meaning none.
        /// </summary>
        readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Own-list cells by gem id, for TestCutButton and TestCutTip.
        /// </summary>
        readonly Dictionary<string, GameObject> cutButtons = new Dictionary<string, GameObject>();
        int sel = -1;
        /// <summary>
        /// Go is the clickable object, Mark its selection overlay, Act what A or X does, Why the
        /// reason it cannot act, and InList marks a scrolling cell.
        /// </summary>
        sealed class Entry { public GameObject Go; public Image Mark; public Action Act; public string Why; public bool InList; public UITooltip Tip; }
        /// <summary>
        /// One header above the support gems that fit Target; Header is what ApplyFilter shows and
        /// places.
        /// </summary>
        sealed class Section { public GemDef Target; public string Cell; public GameObject Header; }
        readonly List<Section> sections = new List<Section>();

        /// <summary>
        /// The window size in reference pixels; positions and widths in Fill are derived from
        /// these.
        /// </summary>
        const float W = 816, H = 640;
        const float CatW = 176, SearchY = 62, BodyY = 100, HeaderH = 34, Gap = 6;
        /// <summary>
        /// 112 holds the 58-point art, 8 from the top, and two lines of label below it.
        /// </summary>
        float cellH = 112f;
        readonly HashSet<string> suitable = new HashSet<string>(StringComparer.Ordinal);   // ids of gems that fit the player's build
        ItemDrop.ItemData blank;                               // the uncut item this window is for
        int openedFrame;                                       // the frame it opened
        ScrollRect scroll;
        RectTransform content;
        UITooltip blankTip;            // the uncut's own tooltip
        readonly List<Cut> cuts = new List<Cut>();
        readonly List<Entry> raises = new List<Entry>();      // raise buttons, listed in every category
        readonly List<CatRow> catRows = new List<CatRow>();
        TreeSearchInput search;
        Image searchClear;
        TMP_Text nothing;
        Cat cat = Cat.All;
        string query = "";
        string[] words = new string[0];
        float cellW;
        /// <summary>
        /// Starts well below any frame, so Escape handling is not skipped before the first cancel.
        /// </summary>
        int escFrame = -10;
        /// <summary>
        /// Column count used by layout, cell width and gamepad up and down.
        /// </summary>
        const int Cols = 5;
        /// <summary>
        /// The lock state last drawn, so ShowLock restyles the rows only on a change.
        /// </summary>
        bool lockedShown;
        sealed class CatRow { public Cat C; public GameObject Go; public TMP_Text Label; public GameObject Selected; public int Count; }
        sealed class Cut { public GemDef Def; public Entry E; public string Hay; public Image Chosen; public int Section = -1; }   // -1: the uncut's own list, else a section's

        /// <summary>A window of its own; the game's key handling is set aside while it is open.</summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
        static class BagUpdate
        {
            // Escape or B closes this window, not the bag; while typing, the bag stays open.
            static bool Prefix(InventoryGui __instance)
            {
                // Leaves the bag alone while the window is closed.
                if (!IsOpen) return true;
                // While typing, or on the frame of a cancelled edit and the next, the bag's Update
                // still runs with m_shownFrames zeroed and this window stays open.
                if (Typing || Time.frameCount - inst.escFrame <= 1) { __instance.m_shownFrames = 0; return true; }
                // Escape or B closes this window and skips the bag's Update for that frame, so the
                // bag itself stays open.
                if (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB"))
                {
                    // B is reset so nothing else this frame sees the press.
                    ZInput.ResetButtonStatus("JoyButtonB");
                    Close();
                    return false;
                }
                return true;
            }
        }

        // What else must not act behind it: every control on the bag's page except this window's
        // own ones.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateGamepad))]
        static class BagPad
        { static bool Prefix() => !IsOpen; }

        /// <summary>
        /// Skips the inventory grid's gamepad handling while the window is open.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGamepad))]
        static class GridPad
        { static bool Prefix() => !IsOpen; }

        /// <summary>
        /// While the window is open, gamepad buttons outside it report not pressed; those inside it
        /// run normally.
        /// </summary>
        [HarmonyPatch(typeof(UIGamePad), nameof(UIGamePad.ButtonPressed))]
        static class OtherPadButtons
        {
            /// <summary>
            /// A null instance runs the original method unchanged.
            /// </summary>
            static bool Prefix(UIGamePad __instance, ref bool __result)
            {
                if (!IsOpen || __instance == null || __instance.transform.IsChildOf(inst.transform)) return true;
                __result = false; return false;
            }
        }

        /// <summary>
        /// Tooltips outside the window skip LateUpdate while it is open, and those inside run as
        /// usual.
        /// </summary>
        [HarmonyPatch(typeof(UITooltip), "LateUpdate")]
        static class OtherTooltips
        {
            /// <summary>
            /// Ordered before other prefixes of the same method.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static bool Prefix(UITooltip __instance) =>
                !IsOpen || __instance == null || __instance.transform.IsChildOf(inst.transform);
        }

        /// <summary>Keys typed into the search must not walk the player.</summary>
        [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
        static class NoWalkWhileTyping
        {
            /// <summary>
            /// Clears the controller's input result while the search field has focus.
            /// </summary>
            static void Postfix(ref bool __result) { if (Typing) __result = false; }
        }

        /// <summary>
        /// Hiding the bag always closes this window as well.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        static class BagHide
        { static void Postfix() => Close(); }

        /// <summary>Leaving the world closes the window.</summary>
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
        static class Leave
        {
            /// <summary>
            /// Runs before the scene object is torn down; Close does nothing when the window is not
            /// open.
            /// </summary>
            static void Prefix() => Close();
        }

        /// <summary>
        /// The canvas order while open, and 0 while closed.
        /// </summary>
        internal static int SortingOrder => IsOpen ? inst.canvas.sortingOrder : 0;
        /// <summary>The window's own canvas.</summary>
        internal static Canvas WindowCanvas => inst != null ? inst.canvas : null;
        /// <summary>
        /// The uncut item while open, and null while closed.
        /// </summary>
        internal static ItemDrop.ItemData Blank => IsOpen ? inst.blank : null;
        /// <summary>
        /// True while open and showing the Suitable category.
        /// </summary>
        internal static bool OnSuitable => IsOpen && inst.cat == Cat.Suitable;
        /// <summary>
        /// The chosen gem's id, or null when nothing is chosen or the window is closed.
        /// </summary>
        internal static string ChosenId => IsOpen && inst.chosen != null ? inst.chosen.Def.Id : null;
        /// <summary>
        /// The list box's rect while open, or null.
        /// </summary>
        internal static RectTransform ListBox => IsOpen && inst.scroll != null ? (RectTransform)inst.scroll.transform : null;
        /// <summary>
        /// The Cut button's rect while open, or null.
        /// </summary>
        internal static RectTransform CutButtonRect => IsOpen && inst.cutButton != null ? (RectTransform)inst.cutButton.transform : null;
        /// <summary>
        /// Switches to Suitable only when that row exists, and through Pick, so the lock rule still
        /// applies.
        /// </summary>
        internal static void ShowSuitable()
        {
            if (IsOpen && inst.catRows.Any(r => r.C == Cat.Suitable) && inst.cat != Cat.Suitable)
                inst.Pick(Cat.Suitable);
        }
        /// <summary>
        /// Includes the gems added under sections as well as the own-list suitable gems.
        /// </summary>
        internal static int SuitableCount => IsOpen ? inst.suitable.Count : 0;
        /// <summary>
        /// b is tested as a Unity object, so a destroyed cell gives null.
        /// </summary>
        internal static GameObject TestCutButton(string gem) =>
                inst != null && inst.cutButtons.TryGetValue(gem, out var b) && b ? b : null;
        /// <summary>
        /// Prefers an active cell of that gem, otherwise any cell. Choose ignores null, and
        /// invoking onClick runs CutChosen even when the button is not interactable.
        /// </summary>
        internal static void TestChooseAndCut(string gem)
        {
            if (!IsOpen) return;
            var c = inst.cuts.FirstOrDefault(x => x.Def.Id == gem && x.E.Go.activeInHierarchy) ?? inst.cuts.FirstOrDefault(x => x.Def.Id == gem);
            inst.Choose(c);
            inst.cutButton?.GetComponent<Button>()?.onClick.Invoke();
        }
        /// <summary>
        /// Only an active cell can be chosen; with none, Choose gets null and ignores it.
        /// </summary>
        internal static void TestChoose(string gem)
        { if (IsOpen) inst.Choose(inst.cuts.FirstOrDefault(x => x.Def.Id == gem && x.E.Go.activeInHierarchy)); }
        /// <summary>Each section's target gem and the gems listed under it.</summary>
        internal static List<(string target, List<string> fits)> TestSections => IsOpen
                ? inst.sections.Select((sec, k) => (sec.Target.Id, inst.cuts.Where(c => c.Section == k).Select(c => c.Def.Id).ToList()))
                      .ToList() : new();
        /// <summary>Where the window's centre and the screen's centre are, in screen points.</summary>
        internal static (Vector2 window, Vector2 screen) TestPlace()
        {
            // With an overlay canvas, world corners are screen points; corners 0 and 2 are
            // opposite corners, so their mean is the window's centre.
            if (!IsOpen) return (Vector2.zero, Vector2.zero);
            var corners = new Vector3[4];
            inst.win.GetWorldCorners(corners);
            return ((corners[0] + corners[2]) / 2f, new Vector2(Screen.width / 2f, Screen.height / 2f));
        }
        /// <summary>The window stands on its own canvas, not inside the bag's.</summary>
        internal static bool TestOwnCanvas => inst != null && inst.transform.parent == null
                && Gui != null && !inst.transform.IsChildOf(Gui.transform);
        /// <summary>
        /// The selected entry's index, or -1.
        /// </summary>
        internal static int TestSelected => IsOpen ? inst.sel : -1;
        /// <summary>
        /// Goes through Select, so the index is clamped and the mark moves as it does on the
        /// gamepad.
        /// </summary>
        internal static void TestSelect(int i) { if (IsOpen) inst.Select(i); }
        /// <summary>
        /// Counts the gem cells and raise buttons that can be navigated.
        /// </summary>
        internal static int TestEntries => IsOpen ? inst.entries.Count : 0;
        /// <summary>
        /// The cell's own tooltip, or null when no own-list cell exists for that gem.
        /// </summary>
        internal static UITooltip TestCutTip(string gem)
        { var b = TestCutButton(gem); return b != null ? b.GetComponent<UITooltip>() : null; }
        /// <summary>
        /// The uncut's own tooltip while open.
        /// </summary>
        internal static UITooltip TestBlankTip => IsOpen ? inst.blankTip : null;
        /// <summary>
        /// Each category row with its shown name and the count ApplyFilter last set.
        /// </summary>
        internal static List<(Cat cat, string name, int count)> TestCategories => IsOpen
                ? inst.catRows.Select(r => (r.C, CatName(r.C), r.Count)).ToList() : new();
        /// <summary>
        /// Goes through Pick, so the lock can refuse the change.
        /// </summary>
        internal static void TestPick(Cat c) { if (IsOpen) inst.Pick(c); }
        /// <summary>
        /// All while the window is closed.
        /// </summary>
        internal static Cat TestCat => IsOpen ? inst.cat : Cat.All;
        /// <summary>
        /// Sets text rather than using SetTextWithoutNotify, so the field reports the change as if
        /// it had been typed.
        /// </summary>
        internal static void TestType(string q) { if (IsOpen && inst.search != null) inst.search.text = q ?? ""; }
        /// <summary>
        /// Distinct, because a gem can show as an own-list cell and under several sections.
        /// </summary>
        internal static List<GemDef> TestShown => IsOpen
                ? inst.cuts.Where(x => x.E.Go.activeSelf).Select(x => x.Def).Distinct().ToList() : new();
        /// <summary>
        /// True while the empty message is showing.
        /// </summary>
        internal static bool TestNothingShown => IsOpen && inst.nothing != null && inst.nothing.gameObject.activeSelf;
        /// <summary>
        /// The selected entry's tooltip, or null when nothing is selected.
        /// </summary>
        internal static UITooltip TestSelectedTip =>
                IsOpen && inst.sel >= 0 && inst.sel < inst.entries.Count ? inst.entries[inst.sel].Tip : null;
    }
}
