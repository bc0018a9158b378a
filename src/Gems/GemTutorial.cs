/*
 * Runs the guided lesson that teaches the local player to place a gem granted by an item and then
 * bind a placed gem to a skill button. Tick is meant to be called repeatedly with the character
 * sheet. Each call works out the current step from the board, the lifted or dragged gem and the
 * open picker, and shows a single tutor spot for it. Progress lives in the player's custom data
 * under DoneKey, BindDoneKey and BindSeenKey, so it lasts across sessions. Learnt,
 * LearntItemSteps, OnBagClosed and the Reset methods are called from outside to end or restart the
 * lessons.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree.Gems
{
    /// <summary>
    /// The lesson for a gem an item grants: the tutor points at the board opener, then at the gem's home cell and an empty
    /// cell of the board, and afterwards leads to binding a placed gem to a skill button.
    /// </summary>
    internal static class GemTutorial
    {
        /// <summary>
        /// The presence of this key in the player's custom data marks the gem lesson as done; its
        /// value is not read.
        /// </summary>
        public const string DoneKey = "pt.tut.staff-gem";
        private static bool shownThisSession;
        /// <summary>
        /// The owner name for every Tutor.Show and Tutor.Hide call here, so hiding only removes
        /// this lesson's spot.
        /// </summary>
        private const string Who = "gem-granted";
        /// <summary>set once the button lesson is finished</summary>
        public const string BindDoneKey = "pt.tut.buttons";
        /// <summary>
        /// Holds the count of inventory closes during the button lesson as an invariant-culture
        /// number.
        /// </summary>
        public const string BindSeenKey = "pt.tut.buttons.seen";
        private const int BindTimes = 3;
        /// <summary>
        /// The instance id of the gem the button lesson is on, kept so that later ticks stay on the
        /// same gem while it stays bindable.
        /// </summary>
        private static string bindIid;
        private static ItemDrop.ItemData lessonItem;       // the item whose granted gem the lesson points at

        /// <summary>which step the tutor is at: 0 none, 1 open the board, 2 take the gem, 3 place it, 4 choose a button,
        /// 5 pick the gem</summary>
        public static int Step { get; private set; }

        public static bool Done(Player p) { return p != null && p.m_customData != null && p.m_customData.ContainsKey(DoneKey); }
        /// <summary>
        /// Hiding always resets Step to 0, and Learnt reads Step, so it must be read before
        /// anything here hides.
        /// </summary>
        public static void Hide() { Tutor.Hide(Who); Step = 0; }

        private static void Show(RectTransform[] targets, RectTransform anchor, string words, bool above, bool hex,
            RectTransform point = null)
        {
            Tutor.Show(Who, new Tutor.Spot { Targets = targets, Anchor = anchor, Words = words,
                Above = above, Shape = hex ? Tutor.Shape.Hex : Tutor.Shape.Frame, Point = point });
        }

        public static void Tick(Player p, PassiveTree.Gear.Sheet sheet)
        {
            // Any exception is reported and the lesson is hidden, so an error never leaves a stale
            // tutor spot on screen.
            try { Run(p, sheet); }
            catch (System.Exception e) { Guard.Report("gem-tutorial", e); Hide(); }
        }

        private static void Run(Player p, PassiveTree.Gear.Sheet sheet)
        {
            // When the gem system is off, or the sheet or player is missing or is not local, the
            // lesson hides.
            if (!GemSystem.On || p == null || sheet == null || p != Player.m_localPlayer) { Hide(); return; }
            var st = GemPlayer.State;
            ItemGrants.Source? src = null;
            string shard = null, tier = null;
            if (!Done(p))
            {   // a granted gem already placed on the board finishes the lesson; otherwise the first one still at home is taught
                // The first granted gem found away from its home cell ends the gem lesson, and its
                // cell becomes the preferred target of the button lesson. Otherwise the first
                // granted gem still at home is taught.
                foreach (var s in ItemGrants.Sources(p))
                {
                    string at = null;
                    foreach (var cell in st.Cells)
                    {
                        if (cell.Value != null && cell.Value.Iid == s.Iid) { at = cell.Key; break; }
                    }
                    // A source whose gem sits in no cell is skipped.
                    if (at != null)
                    {
                        if (!GemBoard.IsHome(at)) { Finish(p); tier = at; lessonItem = s.Item; break; }
                        if (src == null) { src = s; shard = at; }
                    }
                }
            }
            // With no gem to teach or the lesson already done, control passes to the button lesson
            // on every tick.
            if (src == null || Done(p))
            {
                BindLesson(p, sheet, tier); return;   // the gem lesson is over: the buttons follow
            }
            lessonItem = src.Value.Item;
            if (sheet.Gui == null) { Hide(); return; }
            var name = "<color=#ffd36a>" + GemCatalog.Name(src.Value.Def) + "</color>";
            var iit = src.Value.Item;
            // The weapon name falls back to an empty string when there is no item or no
            // localization instance.
            var wpn = "<color=#ffd36a>" + ((object)iit != null && (object)Localization.instance != null ? Localization.instance.Localize(iit.m_shared.m_name) : "") + "</color>";
            shownThisSession = true;
            var view = sheet.Board;
            // Step 1: the board is closed. The text names both Character and Skills unless the
            // sheet is already on the character layer. In the format strings, {0} is the gem, {1}
            // Character, {2} Skills and {3} the weapon.
            if (view == null || !view.Shown)
            {
                Step = 1;
                var open1 = "<color=#ffd36a>" + L.Id("charsheet.layer", "Character") + "</color>";
                var openB = "<color=#ffd36a>" + L.Id("gem.tab", "Skills") + "</color>";
                var two = sheet.OnCharacterLayer
                    ? string.Format(L.Id("gem.tut.open-skills2", "{3} grants the skill {0}. Open {2}: its gem waits on the skill board"), name, open1, openB, wpn)
                    : string.Format(L.Id("gem.tut.open-character2", "{3} grants the skill {0}. Open {1}, then {2}: its gem waits on the skill board"), name, open1, openB, wpn);
                Show(new[] { sheet.BoardOpener }, sheet.BoardOpener, two, true, false);
                return;
            }
            // Step 3 applies as soon as the gem has left its home cell, whether lifted by a click
            // or dragged.
            if (GemHand.Lifted == shard || HexView.Dragging == shard)
            {
                Step = 3;   // picked up off its home cell: drop it into a free one
                var empties = view.EmptyOpenCells().ToList();
                // With no empty open cell, the whole board is pointed at and the player is told to
                // free a cell first.
                if (empties.Count == 0)
                {
                    Show(new[] { view.BoardBox }, view.BoardBox, L.Id("gem.tut.full2", "The board has no empty cell: take a gem out of it first (Ctrl + left-click it)"), true, false);
                    return;
                }
                Show(empties.ToArray(), view.BoardBox, L.Id("gem.tut.put", "Put the gem into an empty cell of the board"), true, true, view.BoardBox);
                return;
            }
            // Step 2: the gem still sits at home, so the tutor points at its home cell; a missing
            // rectangle hides the lesson.
            Step = 2;
            var home = view.HomeRect(shard);
            if (home == null) { Hide(); return; }
            Show(new[] { home }, home, string.Format(L.Id("gem.tut.take", "To use the skill {0}, put its gem into the board. Click the gem or drag it"), name), false, true);
        }

        // --- the button lesson: once a gem is placed, the tutor leads to binding it to a skill button ---

        /// <summary>the skill button lesson is finished</summary>
        public static bool BindDone(Player p) { return p != null && p.m_customData != null && p.m_customData.ContainsKey(BindDoneKey); }

        /// <summary>where the button lesson goes on: the gem it was on when still placed, then the given cell, then the first
        /// cell holding a bindable gem; null when none</summary>
        private static string BindTarget(BoardState st, string prefer)
        {
            // A cell qualifies only when it is not a home cell, holds a gem whose definition
            // SkillButtons can bind, and that gem is not fed by its neighbours on the board.
            bool Ok(string cell)
            {
                var h = cell == null || GemBoard.IsHome(cell) ? null : st.At(cell);
                return h?.Def != null && SkillButtons.Bindable(h.Def)
                    && !GemBoard.Fed(st, GemBoard.CellOf(cell), h.Def);
            }
            // The gem already being taught is looked up again by instance id first, so the lesson
            // follows it if it moves to another cell.
            if (bindIid != null) { var c = SkillButtons.CellOf(st, bindIid); if (Ok(c)) { return c; } }
            if (Ok(prefer)) { return prefer; }
            // The last fallback is the first qualifying cell in board order.
            foreach (var c in GemBoard.Cells) { if (Ok(c.Id)) { return c.Id; } }
            return null;
        }

        private static void BindLesson(Player p, PassiveTree.Gear.Sheet sheet, string prefer)
        {
            if (BindDone(p) || p.m_customData == null) { Hide(); return; }
            var st = GemPlayer.State;
            // Any placed gem that already has a button place ends the button lesson at once.
            if (SkillButtons.Bound > 0)   // a placed gem already on a button: the lesson is over
            {
                foreach (var cell in st.Cells)
                {
                    if (cell.Value?.Def != null && SkillButtons.PlacesOf(cell.Value.Iid).Count > 0) { FinishBind(p); return; }
                }
            }
            var at = BindTarget(st, prefer);
            // With no bindable placed gem the lesson forgets its gem and hides until one appears.
            if (at == null) { bindIid = null; Hide(); return; }
            var gem = st.At(at);
            bindIid = gem.Iid;
            var name = "<color=#ffd36a>" + GemCatalog.Name(gem.Def) + "</color>";
            var view = sheet.Board;
            // the picker is already open: point at the gem's row in it
            var row = view != null && view.Shown ? SkillButtonsView.Picker.RowOf(gem.Iid) : null;
            // Step 5: the picker is open and shows the gem, so the tutor points at its row.
            if (row != null)
            {
                Step = 5;
                Show(new[] { row }, row, string.Format(L.Id("gem.tut.button-pick", "Choose {0}: this button will use it"), name),
                    false, false);
                return;
            }
            // Step 4 covers both the closed board and the choose-a-button prompt.
            Step = 4;
            if (view == null || !view.Shown)
            {
                var o = "<color=#ffd36a>" + L.Id("charsheet.layer", "Character") + "</color>";
                var b = "<color=#ffd36a>" + L.Id("gem.tab", "Skills") + "</color>";
                Show(new[] { sheet.BoardOpener }, sheet.BoardOpener, sheet.OnCharacterLayer
                        ? string.Format(L.Id("gem.tut.button-open", "{0} works only from a skill button. Open {2} to put it on one"), name, o, b)
                        : string.Format(L.Id("gem.tut.button-open2", "{0} works only from a skill button. Open {1}, then {2} to put it on one"), name, o, b),
                    true, false);
                return;
            }
            // the buttons of the lesson's row, free ones first
            int set = LessonSet(p, gem.Def);
            // Buttons without a rectangle are skipped. The stable ordering puts free buttons
            // before taken ones, and the first becomes the anchor.
            var points = view.Row(set).Where(x => x.Rect != null)
                .OrderBy(x => SkillButtons.AtSet(set, x.Index) != null ? 1 : 0).Select(x => x.Rect).ToArray();
            if (points.Length == 0) { Hide(); return; }
            // The set index is shown counted from 1: set 0 is named slot 1.
            Show(points, points[0],
                string.Format(L.Id("gem.tut.button-click2", "{0} works only from a skill button. Each row is the weapon of a hotbar slot 1-3: left-click a button in the row of slot {1} and choose {0} in the list"), name, set + 1),
                true, false);
        }

        /// <summary>the open set, or else the first of the three sets whose item the gem fits; 0 when none</summary>
        internal static int LessonSet(Player p, GemDef d)
        {
            // An open set of 0 or more wins. Otherwise sets 0 to 2 are tried in order for an item
            // the gem fits, and 0 is the fallback.
            int open = SkillButtons.ActiveSet(p);
            if (open >= 0) { return open; }
            for (int s = 0; s < 3; s++)
            {
                var it = SkillButtons.ItemOfSet(p, s);
                if (it != null && d != null && SkillButtons.Fits(d, p, it)) { return s; }
            }
            return 0;
        }

        /// <summary>a gem was bound to a button: both lessons are finished, and when the button lesson was running the player
        /// is told where the gem sits and which weapon presses it</summary>
        internal static void Learnt(Player p, GemDef d = null, int set = 0, int button = -1)
        {
            if (p == null || p.m_customData == null) { return; }
            // Read before FinishBind, because FinishBind sets BindDoneKey and Hide sets Step to 0;
            // the message below only follows a running button lesson.
            bool socketed = Step >= 4 && !BindDone(p);
            p.m_customData[DoneKey] = "1";
            FinishBind(p);
            shownThisSession = false;
            if (!socketed || d == null || button < 0) { return; }
            var gem = GemCatalog.Name(d);
            var at = SkillButtons.PlaceName(set, button);
            // The weapon is named only when the lesson's item grants this very gem; otherwise the
            // message asks for a fitting weapon.
            var item = lessonItem != null && ItemGrants.GemsOf(lessonItem).Contains(d) && Localization.instance != null
                ? Localization.instance.Localize(lessonItem.m_shared.m_name) : null;
            p.Message(MessageHud.MessageType.Center, item != null
                ? string.Format(L.Id("gem.tut.button-done-item", "{0} is on «{1}»: press it with {2} in hand. A red mark on the button: the weapon in hand does not fit the skill"), gem, at, item)
                : string.Format(L.Id("gem.tut.button-done", "{0} is on «{1}»: press it with a fitting weapon in hand. A red mark on the button: the weapon in hand does not fit the skill"), gem, at));
            lessonItem = null;
        }

        /// <summary>marks the gem lesson as done</summary>
        internal static void LearntItemSteps(Player p)
        {
            if (p != null && p.m_customData != null) { p.m_customData[DoneKey] = "1"; }
        }

        private static void FinishBind(Player p)
        {
            if (p.m_customData == null) { return; }
            p.m_customData[BindDoneKey] = "1";
            // The close counter is cleared once the lesson ends, so an earlier count does not
            // carry into a restart.
            p.m_customData.Remove(BindSeenKey);
            bindIid = null;
            Hide();
        }

        /// <summary>the inventory was closed during the button lesson: each close is counted, and the third ends the lesson</summary>
        internal static void OnBagClosed()
        {
            var p = Player.m_localPlayer;
            if (Step >= 4 && p != null && p.m_customData != null && !BindDone(p))
            {
                var gui = InventoryGui.instance;
                // Only counts when the inventory animator is missing or no longer visible.
                // Example: a stored 2 becomes 3, which reaches BindTimes and ends the lesson; a
                // stored 1 becomes 2 and is saved.
                if (gui == null || gui.m_animator == null || !gui.m_animator.GetBool("visible"))
                {
                    int n = p.m_customData.TryGetValue(BindSeenKey, out var raw) && int.TryParse(raw, out var v) ? v : 0;
                    if (++n >= BindTimes) { FinishBind(p); }
                    else { p.m_customData[BindSeenKey] = n.ToString(CultureInfo.InvariantCulture); }
                }
            }
            // The tutor spot is hidden on every close, whether or not it was counted.
            Hide();
        }

        private static void Finish(Player p)
        {
            if (p.m_customData == null) { return; }
            p.m_customData[DoneKey] = "1";
            Hide();
            shownThisSession = false;
        }

        /// <summary>clears the stored lesson state so both lessons run again</summary>
        internal static void Reset(Player p) { if (p != null) { p.m_customData?.Remove(DoneKey); } ResetBind(p); shownThisSession = false; }
        /// <summary>
        /// Also forgets the taught gem and the lesson item, so the next run picks its targets
        /// afresh.
        /// </summary>
        internal static void ResetBind(Player p) { if (p != null) { p.m_customData?.Remove(BindDoneKey); } if (p != null) { p.m_customData?.Remove(BindSeenKey); } bindIid = null; lessonItem = null; }
    }
}
