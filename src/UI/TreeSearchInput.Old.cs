/*
 * Search field built on TMP_InputField that takes over desktop editing keys and holds keyboard
 * focus across stray clicks. A Harmony prefix on TMP's KeyPressed passes each key to Handle, which
 * either performs the command itself through Apply and tells TMP to skip it, or lets TMP insert
 * the character. The postfix then calls After, which caps the text and records an undo step from
 * the snapshot taken before the key. LateUpdate decides whether focus should be kept and
 * reactivates the field, and Update puts back the saved caret once that activation has taken
 * effect.
 */
using System;
using HarmonyLib;

using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

namespace PassiveTree.UI
{
    /// <summary>
    /// Field editing behaviour. TMP owns geometry, caret, IME and selection;
    /// this owns commands. Text is capped at 256 characters. The class-wide
    /// Harmony prefix intercepts desktop keys before TMP mutates text.
    ///
    /// TMP releases a single-line field on Enter/Tab. The finish callback lets
    /// the menu own that event.
    /// </summary>
    public sealed class TreeSearchInput : TMP_InputField
    {
        /// <summary>
        /// Undo stack fed by After and ClearQuery; each command that should start a new undo step
        /// calls BreakGroup on it.
        /// </summary>
        private readonly SearchHistory history = new SearchHistory();
        /// <summary>
        /// Text removed by the most recent macOS Control-K, -U or -W, inserted again by Yank;
        /// starts empty.
        /// </summary>
        private string killed = "";
        /// <summary>
        /// Set when FocusAll has to activate the field first; LateUpdate performs the select-all on
        /// the first frame isFocused is true.
        /// </summary>
        private bool selectOnActivation;
        /// <summary>
        /// While true, LateUpdate reactivates the field after it loses focus; cleared by Blur,
        /// Finish, Cancel and OnDisable.
        /// </summary>
        private bool keepFocus;
        /// <summary>
        /// Anchor and caret saved on each focused frame and reapplied by Update after a
        /// reactivation.
        /// </summary>
        private int keepAnchor;
        private int keepCaret;
        /// <summary>
        /// Set when LateUpdate reactivates the field; it freezes the saved positions until Update
        /// has reapplied them.
        /// </summary>
        private bool restoreCaret;

        /// <summary>
        /// Raised on Finish or Cancel, with true for Cancel.
        /// </summary>
        public Action<bool> FinishEditing;
        public Action EscapeKey;

        private SearchSelection Snapshot()
        {
            return new SearchSelection(text, selectionStringAnchorPosition, selectionStringFocusPosition);
        }

        /// <summary>Opening and later reacquisition are one deliberate Select gesture.</summary>
        public void FocusAll()
        {
            keepFocus = true;
            // Breaking the group keeps the next edit from merging into the run typed before the
            // field was reopened.
            history.BreakGroup();
            if (isFocused)
            {
                selectOnActivation = false;
                // Already focused, so activation would not run again; select everything at once.
                Apply(SearchText.Edit(Snapshot(), SearchEdit.SelectAll, false, false));
                return;
            }
            // Activation may not report isFocused in this frame, so LateUpdate completes the
            // select-all.
            selectOnActivation = true;
            EventSystem.current?.SetSelectedGameObject(gameObject);
            ActivateInputField();
        }

        /// <summary>Drop focus while keeping the text, without running Escape.</summary>
        public void Blur()
        {
            // Clearing keepFocus stops LateUpdate from reactivating the field.
            keepFocus = false;
            selectOnActivation = false;
            history.BreakGroup();
            DeactivateInputField(true);
            // Deselect only if this field still holds the selection, so a control that has already
            // taken it is left alone.
            if (EventSystem.current?.currentSelectedGameObject == gameObject)
                EventSystem.current.SetSelectedGameObject(null);
        }

        /// <summary>Clear all terms while keeping focus, emitting exactly one change.</summary>
        public void ClearQuery()
        {
            // Apply raises onValueChanged only if the text was not already empty; the before/after
            // pair is recorded with group 0 so it undoes as its own step.
            SearchSelection before = Snapshot();
            Apply(new SearchSelection("", 0, 0));
            history.Record(before, Snapshot(), Time.unscaledTime, 0);
            history.BreakGroup();
        }

        protected override void LateUpdate()
        {
            base.LateUpdate();
            if (selectOnActivation && isFocused)
            {
                selectOnActivation = false;
                Apply(SearchText.Edit(Snapshot(), SearchEdit.SelectAll, false, false));
            }
            // Any mouse click decides retention: inside the field keeps focus, a click that selects
            // another control lets it go.
            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
                keepFocus = RectTransformUtility.RectangleContainsScreenPoint(
                    transform as RectTransform, Input.mousePosition, null)
                    || (keepFocus && (EventSystem.current == null || EventSystem.current.currentSelectedGameObject == null));
            // While focused, the selection is refreshed every frame except while a restore is
            // pending, so the restored caret is the last one before focus was lost.
            if (isFocused)
            {
                // A focused field keeps focus whatever the click check above decided.
                keepFocus = true;
                if (!restoreCaret)
                {
                    keepAnchor = selectionStringAnchorPosition;
                    keepCaret = selectionStringFocusPosition;
                }
            }
            else if (keepFocus && Application.isFocused)
            {
                // Reacquire only while the application window has focus and no other control is
                // selected, so a click that selected another control wins.
                GameObject selected = EventSystem.current != null
                    ? EventSystem.current.currentSelectedGameObject : null;
                if (selected == null || selected == gameObject)
                {
                    EventSystem.current?.SetSelectedGameObject(gameObject);
                    ActivateInputField();
                    // Activation may reset the selection; restoreCaret keeps the saved positions
                    // untouched until Update reapplies them.
                    restoreCaret = true;
                }
            }
        }

        protected override void OnDisable()
        {
            // Without this, LateUpdate would take focus back as soon as the field is enabled
            // again.
            keepFocus = false;
            base.OnDisable();
        }

        private void Update()
        {
            // Update runs before LateUpdate, so the restore lands the frame after reactivation.
            // Clamping covers shorter text: a saved caret of 12 with 5 characters now becomes 5.
            if (restoreCaret && isFocused)
            {
                restoreCaret = false;
                int length = text.Length;
                selectionStringAnchorPosition = Mathf.Clamp(keepAnchor, 0, length);
                selectionStringFocusPosition = Mathf.Clamp(keepCaret, 0, length);
                UpdateLabel();
            }
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            // A click moves the caret, so the next typing starts a new undo step.
            history.BreakGroup();
            base.OnPointerDown(eventData);
        }

        private void Apply(SearchSelection state)
        {
            // Comparing before setting means onValueChanged fires only on a real text change; a
            // selection-only edit notifies nothing.
            bool changed = text != state.Text;
            SetTextWithoutNotify(state.Text);
            selectionStringAnchorPosition = state.Anchor;
            selectionStringFocusPosition = state.Focus;
            UpdateLabel();
            if (changed) onValueChanged.Invoke(text);
        }

        /// <summary>
        /// Returns true when the key is consumed and TMP must not process it. state is filled in
        /// every path, so After still records the change when TMP inserts the character itself.
        /// </summary>
        private bool Handle(Event evt, out KeyState state)
        {
            state = new KeyState { Before = Snapshot() };
            // Escape is reported before the composition check, so EscapeKey hears it even while an
            // IME composition is open.
            if (evt.keyCode == KeyCode.Escape) EscapeKey?.Invoke();
            // While an IME composition is open, TMP handles all keys.
            if (!string.IsNullOrEmpty(Input.compositionString)) return false;
            bool mac = Application.platform == RuntimePlatform.OSXPlayer
                || Application.platform == RuntimePlatform.OSXEditor;
            SearchEdit action = SearchKeys.Resolve(evt.keyCode, evt.shift, evt.control, evt.alt,
                evt.command, mac);
            if (action == SearchEdit.Undo || action == SearchEdit.Redo)
            {
                // HistoryAction stops After from recording the undo or redo result as a new edit.
                state.HistoryAction = true;
                Apply(action == SearchEdit.Undo ? history.Undo(state.Before) : history.Redo(state.Before));
                return true;
            }
            if (action == SearchEdit.Copy || action == SearchEdit.Cut)
            {
                // Copy or Cut with no selection leaves the clipboard alone but still ends the
                // typing run.
                if (state.Before.Selected)
                {
                    GUIUtility.systemCopyBuffer = state.Before.SelectedText;
                    if (action == SearchEdit.Cut)
                        Apply(state.Before.Replace(""));
                }
                history.BreakGroup();
                return true;
            }
            if (action == SearchEdit.Paste)
            {
                Apply(state.Before.Replace(GUIUtility.systemCopyBuffer));
                history.BreakGroup();
                return true;
            }
            if (action == SearchEdit.Yank)
            {
                Apply(state.Before.Replace(killed));
                history.BreakGroup();
                return true;
            }
            if (action == SearchEdit.Finish || action == SearchEdit.Cancel)
            {
                // Keeps LateUpdate from reactivating the field once TMP releases it; Cancel is
                // also excluded from recording.
                keepFocus = false;
                state.HistoryAction = action == SearchEdit.Cancel;
                history.BreakGroup();
                FinishEditing?.Invoke(action == SearchEdit.Cancel);
                return true;
            }
            if (action != SearchEdit.Text)
            {
                // macOS kill commands: save what the command removes, either the selection or the
                // span from the caret to the end, the start or the previous word, for Yank.
                if (mac && evt.control && !evt.alt && !evt.command &&
                    (evt.keyCode == KeyCode.K || evt.keyCode == KeyCode.U || evt.keyCode == KeyCode.W))
                {
                    int focus = action == SearchEdit.DeleteEnd
                        ? state.Before.Text.Length
                        : action == SearchEdit.DeleteStart
                            ? 0
                            : SearchText.WordLeft(state.Before.Text, state.Before.Focus);
                    var removed = state.Before.Selected
                        ? state.Before.SelectedText
                        : new SearchSelection(state.Before.Text, state.Before.Focus, focus).SelectedText;
                    // An empty kill keeps the earlier buffer.
                    if (removed.Length > 0) killed = removed;
                }
                // Plain Delete and Backspace get distinct nonzero groups, 3 and 2; any modifier or
                // other command gets 0 and breaks the group after applying.
                state.Group = evt.shift || evt.control || evt.command || evt.alt ? 0
                    : action == SearchEdit.Delete ? 3
                    : action == SearchEdit.Backspace ? 2 : 0;
                Apply(SearchText.Edit(state.Before, action, evt.shift, mac));
                if (state.Group == 0) history.BreakGroup();
                return true;
            }
            // TMP calls onValueChanged for every accepted insertion; coalesce only this
            // ordinary contiguous run.
            state.Group = evt.control || evt.command || char.IsControl(evt.character)
                || char.IsWhiteSpace(evt.character) ? 0 : 1;
            // Control characters, whitespace and shortcut chords end the run; other typed
            // characters carry group 1.
            if (state.Group == 0) history.BreakGroup();
            // Control or Command chords without Alt that resolved to no command are consumed, so
            // TMP does not act on them; everything else goes to TMP.
            return !evt.alt && (evt.command || evt.control);
        }

        private void After(KeyState state)
        {
            // Capping is skipped while a composition is pending; the current selection is passed
            // along unchanged.
            if (state != null && string.IsNullOrEmpty(Input.compositionString) && text.Length > 256)
                Apply(new SearchSelection(SearchText.Normalize(text, 256),
                    selectionStringAnchorPosition, selectionStringFocusPosition));
            // A null state means the prefix left the key to TMP for another field or an unfocused
            // one.
            if (state != null && !state.HistoryAction)
                history.Record(state.Before, Snapshot(), Time.unscaledTime, state.Group);
        }

        /// <summary>
        /// Per-key data carried from the prefix to the postfix through Harmony's __state.
        /// </summary>
        private sealed class KeyState
        {
            public SearchSelection Before;
            public int Group;
            public bool HistoryAction;
        }

        [HarmonyPatch(typeof(TMP_InputField), "KeyPressed")]
        private static class DesktopKeys
        {
            private static bool Prefix(TMP_InputField __instance, Event evt,
                ref EditState __result, out KeyState __state)
            {
                __state = null;
                // Other TMP fields and unfocused keys go straight to TMP with a null state.
                if (!(__instance is TreeSearchInput input) || !input.isFocused ||
                    !input.Handle(evt, out __state)) return true;
                // Returning false skips TMP's KeyPressed; Continue keeps the field in editing.
                __result = EditState.Continue;
                return false;
            }

            private static void Postfix(TMP_InputField __instance, KeyState __state)
            {
                (__instance as TreeSearchInput)?.After(__state);
            }
        }
    }
}
