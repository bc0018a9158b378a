/*
 * Extends TMP_InputField so the tree search box handles its own editing shortcuts, keeps an undo
 * history and a kill buffer, and holds focus through stray clicks. A Harmony prefix on KeyPressed
 * calls Handle, which snapshots the text and selection and resolves the key through SearchKeys.
 * Handle then either applies the edit itself or lets TMP process the key. The postfix calls After,
 * which caps the length and records the before and after pair in SearchHistory under an undo
 * group. LateUpdate and Update together reclaim focus and restore the saved caret, while FocusAll,
 * Blur and ClearQuery are the controls used from outside.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace PassiveTree.UI;

/// <summary>
/// Search field with its own key handling, undo history and kill/yank buffer.
/// KeyPressed is patched so the field resolves its editing keys itself.
/// LateUpdate keeps focus through a click on empty canvas but yields when
/// another control has taken the selection; the caret and selection from the
/// last focused frame are restored after refocusing. OnDisable clears desired
/// focus.
/// </summary>
public sealed class TreeSearchInput : TMP_InputField
{
    /// <summary>
    /// Invoked with true for Cancel and false for Finish, after keepFocus has been cleared.
    /// </summary>
    public System.Action<bool> FinishEditing;
    /// <summary>
    /// Raised on every Escape press before anything else is checked, even during IME composition
    /// and even when Escape also resolves to Cancel.
    /// </summary>
    public System.Action EscapeKey;

    /// <summary>
    /// Set when FocusAll has to wait for activation; LateUpdate does the select-all once isFocused
    /// turns true.
    /// </summary>
    private bool selectOnActivation;
    /// <summary>
    /// Tells LateUpdate whether to reclaim focus when the field is not focused and nothing else is
    /// selected.
    /// </summary>
    private bool keepFocus;
    private readonly SearchHistory history = new();
    /// <summary>
    /// Yank buffer. It is only replaced by non-empty kill text, so it keeps the last real kill;
    /// while it is still empty, a yank just deletes the selection.
    /// </summary>
    private string killed = "";
    /// <summary>
    /// keepAnchor and keepCaret are saved on every focused LateUpdate. restoreCaret asks Update to
    /// put them back after a refocus.
    /// </summary>
    private int keepAnchor;
    private int keepCaret;
    private bool restoreCaret;

    private SearchSelection Snapshot() => new(text, selectionStringAnchorPosition, selectionStringFocusPosition);

    /// <summary>
    /// Breaks the undo group so the select-all does not merge with earlier typing. When already
    /// focused it selects at once; otherwise it selects the field and defers the select-all to
    /// LateUpdate.
    /// </summary>
    public void FocusAll()
    {
        keepFocus = true;
        history.BreakGroup();
        if (isFocused)
        {
            selectOnActivation = false;
            Apply(SearchText.Edit(Snapshot(), SearchEdit.SelectAll, false, false));
            return;
        }
        selectOnActivation = true;
        EventSystem.current?.SetSelectedGameObject(gameObject);
        ActivateInputField();
    }

    public void Blur()
    {
        // Cleared first, so the next LateUpdate does not pull focus straight back.
        keepFocus = false;
        selectOnActivation = false;
        history.BreakGroup();
        DeactivateInputField(true);
        // Only clears the EventSystem selection if it still points at this field, leaving another
        // control's selection alone.
        if (EventSystem.current?.currentSelectedGameObject == gameObject)
            EventSystem.current.SetSelectedGameObject(null);
    }

    public void ClearQuery()
    {
        SearchSelection before = Snapshot();
        Apply(new SearchSelection("", 0, 0));
        // Recorded with group 0 and followed by a break, so undo restores the whole cleared query
        // in one step.
        history.Record(before, Snapshot(), Time.unscaledTime, group: 0);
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
        // A click inside the field keeps focus; a click that selects another control lets it go.
        if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
            keepFocus = RectTransformUtility.RectangleContainsScreenPoint(
                transform as RectTransform, Input.mousePosition, null)
                || (keepFocus && (EventSystem.current == null || EventSystem.current.currentSelectedGameObject == null));
        // While focused, the caret is saved every frame unless a restore is pending, so a later
        // refocus can restore where the user left off.
        if (isFocused)
        {
            keepFocus = true;
            if (!restoreCaret)
            {
                keepAnchor = selectionStringAnchorPosition;
                keepCaret = selectionStringFocusPosition;
            }
        }
        else
        {
            // Refocus only while no other control holds the selection.
            GameObject selected = EventSystem.current != null
                ? EventSystem.current.currentSelectedGameObject : null;
            // Application.isFocused keeps the field from reactivating while the game window is in
            // the background.
            if (keepFocus && Application.isFocused && (selected == null || selected == gameObject))
            {
                EventSystem.current?.SetSelectedGameObject(gameObject);
                ActivateInputField();
                restoreCaret = true;
            }
        }
    }

    protected override void OnDisable()
    {
        keepFocus = false;
        base.OnDisable();
    }

    private void Update()
    {
        // Once refocus has taken, put back the caret and selection saved
        // while the field was last focused.
        if (!restoreCaret || !isFocused) return;
        restoreCaret = false;
        // Clamped because the text may have changed since the positions were saved; for example, a
        // saved caret of 9 on a 5-character text becomes 5.
        int length = text.Length;
        selectionStringAnchorPosition = Mathf.Clamp(keepAnchor, 0, length);
        selectionStringFocusPosition = Mathf.Clamp(keepCaret, 0, length);
        UpdateLabel();
    }

    public override void OnPointerDown(PointerEventData eventData)
    {
        // A click moves the caret, so the next typing starts a new undo step instead of extending
        // the previous one.
        history.BreakGroup();
        base.OnPointerDown(eventData);
    }

    private void Apply(SearchSelection state)
    {
        // Text is set without notification, and onValueChanged fires only if the text actually
        // changed, so moving only the selection raises no event.
        bool changed = text != state.Text;
        SetTextWithoutNotify(state.Text);
        selectionStringAnchorPosition = state.Anchor;
        selectionStringFocusPosition = state.Focus;
        UpdateLabel();
        if (changed) onValueChanged.Invoke(text);
    }

    /// <summary>
    /// Returns true when the key is fully handled here, which makes the prefix skip TMP's own
    /// KeyPressed. Returns false to let TMP process the key, with After still recording the result.
    /// Before is captured before any change, so undo can return to it.
    /// </summary>
    private bool Handle(Event evt, out KeyState state)
    {
        state = new KeyState { Before = Snapshot() };
        if (evt.keyCode == KeyCode.Escape) EscapeKey?.Invoke();
        // While an IME composition is active the key goes to TMP untouched.
        if (!string.IsNullOrEmpty(Input.compositionString)) return false;
        bool mac = Application.platform == RuntimePlatform.OSXEditor
            || Application.platform == RuntimePlatform.OSXPlayer;
        SearchEdit edit = SearchKeys.Resolve(evt.keyCode, evt.shift, evt.control, evt.alt, evt.command, mac);
        if (edit == SearchEdit.Undo || edit == SearchEdit.Redo)
        {
            // HistoryAction stops After from recording the undo or redo itself as a new edit.
            state.HistoryAction = true;
            Apply(edit == SearchEdit.Undo ? history.Undo(state.Before) : history.Redo(state.Before));
            return true;
        }
        if (edit == SearchEdit.Copy || edit == SearchEdit.Cut)
        {
            // Copy or Cut with no selection leaves the clipboard and text unchanged.
            if (state.Before.Selected)
            {
                GUIUtility.systemCopyBuffer = state.Before.SelectedText;
                if (edit == SearchEdit.Cut) Apply(state.Before.Replace(""));
            }
            history.BreakGroup();
            return true;
        }
        if (edit == SearchEdit.Paste)
        {
            Apply(state.Before.Replace(GUIUtility.systemCopyBuffer));
            history.BreakGroup();
            return true;
        }
        if (edit == SearchEdit.Yank)
        {
            Apply(state.Before.Replace(killed));
            history.BreakGroup();
            return true;
        }
        if (edit == SearchEdit.Finish || edit == SearchEdit.Cancel)
        {
            keepFocus = false;
            // Cancel is marked HistoryAction, so After records nothing for it.
            state.HistoryAction = edit == SearchEdit.Cancel;
            history.BreakGroup();
            FinishEditing?.Invoke(edit == SearchEdit.Cancel);
            return true;
        }
        if (edit != SearchEdit.None)
        {
            // On macOS, Ctrl+K, Ctrl+U and Ctrl+W save the selection, or the text
            // they are about to delete, for a later yank.
            if (mac && evt.control && !evt.alt && !evt.command
                && (evt.keyCode == KeyCode.K || evt.keyCode == KeyCode.U || evt.keyCode == KeyCode.W))
            {
                // The kill target depends on the edit: end of text, start of text, or else the
                // previous word boundary. Example: in "hello world" with the caret at 6, Ctrl+K
                // gives kill 11 and saves "world".
                int kill = edit == SearchEdit.DeleteEnd ? state.Before.Text.Length
                    : edit == SearchEdit.DeleteStart ? 0
                    : SearchText.WordLeft(state.Before.Text, state.Before.Focus);
                string killedText = state.Before.Selected
                    ? state.Before.SelectedText
                    : new SearchSelection(state.Before.Text, state.Before.Focus, kill).SelectedText;
                if (killedText.Length > 0) killed = killedText;
            }
            // Plain Backspace gets group 2 and plain Delete group 3, so runs of the same key can
            // form one undo step; every other edit gets 0 and closes the group.
            state.Group = edit is SearchEdit.Backspace or SearchEdit.Delete
                && !evt.shift && !evt.control && !evt.command && !evt.alt
                    ? (edit == SearchEdit.Backspace ? 2 : 3) : 0;
            Apply(SearchText.Edit(state.Before, edit, evt.shift, mac));
            if (state.Group == 0) history.BreakGroup();
            return true;
        }
        // Typed printable, non-space characters get group 1. Whitespace or control characters get
        // 0, which breaks the group so each typed word is its own undo step.
        state.Group = !evt.control && !evt.command
            && !char.IsControl(evt.character) && !char.IsWhiteSpace(evt.character) ? 1 : 0;
        if (state.Group == 0) history.BreakGroup();
        // Control or Command without Alt is swallowed, so unresolved shortcuts never reach TMP;
        // other keys, including Alt combinations, go to TMP.
        return !evt.alt && (evt.command || evt.control);
    }

    private void After(KeyState state)
    {
        // State is null only when the prefix skipped Handle. The 256-character cap waits until any
        // IME composition ends.
        if (state != null && string.IsNullOrEmpty(Input.compositionString) && text.Length > 256)
            Apply(new SearchSelection(SearchText.Normalize(text, 256), selectionStringAnchorPosition, selectionStringFocusPosition));
        if (state != null && !state.HistoryAction)
            history.Record(state.Before, Snapshot(), Time.unscaledTime, state.Group);
    }

    /// <summary>
    /// Carried from the prefix to the postfix through Harmony's __state parameter.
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
        private static bool Prefix(TMP_InputField __instance, Event evt, ref TMP_InputField.EditState __result, out KeyState __state)
        {
            __state = null;
            // Returning true lets TMP run KeyPressed; returning false with EditState.Continue
            // skips it and keeps editing active.
            if (__instance is not TreeSearchInput field || !field.isFocused || !field.Handle(evt, out __state)) return true;
            __result = TMP_InputField.EditState.Continue;
            return false;
        }

        private static void Postfix(TMP_InputField __instance, KeyState __state)
        {
            (__instance as TreeSearchInput)?.After(__state);
        }
    }
}
