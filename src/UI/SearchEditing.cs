/*
 * Models editing of a single-line search field. SearchSelection is an immutable text with an
 * anchor and a focus. SearchText cleans inserted text (line breaks and tabs become single spaces,
 * control characters are dropped, and length is capped at 256 UTF-16 units on a text-element
 * boundary), steps the caret by text element or word, and Edit maps a SearchEdit to a new
 * selection. SearchHistory stores before/after selection pairs for undo and redo and merges quick
 * consecutive edits that share a group id. FoldForSearch builds comparison keys, and
 * SearchVisualPolicy decides what to dim while a search is showing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace PassiveTree.UI;

public enum SearchEdit
{
    None, SelectAll, Start, End, Left, Right, WordLeft, WordRight, Backspace, Delete,
    DeleteWordLeft, DeleteWordRight, DeleteStart, DeleteEnd, Yank, Transpose,
    Cancel, Finish, Undo, Redo, Copy, Cut, Paste
}

/// <summary>A UTF-16 caret and selection over a normalized grapheme text.</summary>
public readonly struct SearchSelection
{
    public readonly string Text;
    public readonly int Anchor;
    public readonly int Focus;
    public SearchSelection(string text, int anchor, int focus)
    {
        Text = text ?? "";
        // Clamping keeps every constructed selection, including those from Move and Replace,
        // within [0, Text.Length]; an anchor of -3 becomes 0. It does not snap to a text-element
        // boundary.
        Anchor = Math.Max(0, Math.Min(Text.Length, anchor));
        Focus = Math.Max(0, Math.Min(Text.Length, focus));
    }
    public int Start { get { return Math.Min(Anchor, Focus); } }
    public int End { get { return Math.Max(Anchor, Focus); } }
    public bool Selected { get { return Anchor != Focus; } }
    public string SelectedText { get { return Text.Substring(Start, End - Start); } }
    /// <summary>
    /// With select the anchor stays put, so the selection grows; without it, both ends collapse
    /// onto position.
    /// </summary>
    public SearchSelection Move(int position, bool select) { return new SearchSelection(Text, select ? Anchor : position, position); }
    public SearchSelection Replace(string insert)
    {
        // The room left is Limit minus the text kept outside the selection. With 250 characters
        // and 4 selected, 246 are kept, so a 20-character paste is cut to at most 10.
        insert = SearchText.Normalize(insert, SearchText.Limit - (Text.Length - (End - Start)));
        return new SearchSelection(Text.Substring(0, Start) + insert + Text.Substring(End), Start + insert.Length, Start + insert.Length);
    }
    /// <summary>
    /// With a selection, position is ignored and the selection is removed; otherwise the span from
    /// Focus to position is removed in either direction, because Start and End take the min and
    /// max.
    /// </summary>
    public SearchSelection DeleteTo(int position) { return Selected ? Replace("") : new SearchSelection(Text, Focus, position).Replace(""); }
}

/// <summary>Line-safe insertion, folding, grapheme movement and text edits.</summary>
public static class SearchText
{
    public const int Limit = 256;
    public static string Normalize(string text, int limit = Limit)
    {
        limit = Math.Max(0, limit);
        StringBuilder b = new StringBuilder();
        foreach (char c in text ?? "")
        {
            // A CR, LF or tab adds one space only when the text so far is non-empty and does not
            // end in a space, so "a\r\nb" becomes "a b" and a leading newline adds nothing.
            if (c == '\r' || c == '\n' || c == '\t') { if (b.Length > 0 && b[b.Length - 1] != ' ') b.Append(' '); }
            else if (!char.IsControl(c)) b.Append(c);
            // The scan stops a little past the limit, so a long paste is not copied in full; the
            // surplus is trimmed below.
            if (b.Length > limit + 2) break;
        }
        string result = b.ToString();
        if (result.Length <= limit) return result;
        int cut = 0;
        foreach (int start in StringInfo.ParseCombiningCharacters(result))
        {
            if (start > limit) break; cut = start;
        }
        return result.Substring(0, cut);
    }
    public static string FoldForSearch(string text)
    {
        // NFKC compatibility normalization, then invariant lower case, then 'ё' to 'е', so both
        // spellings match; 'Ё' is lowered to 'ё' before that mapping.
        string normalized = (text ?? "").Normalize(NormalizationForm.FormKC);
        StringBuilder output = new StringBuilder(normalized.Length);
        foreach (char value in normalized)
        {
            char c = char.ToLowerInvariant(value);
            output.Append(c == 'ё' ? 'е' : c);
        }
        return output.ToString();
    }

    /// <summary>
    /// Returns the start of the last text element that begins before position, or 0 if none does; a
    /// position inside an element starting at 3 also goes to 3.
    /// </summary>
    public static int Previous(string text, int position)
    {
        int previous = 0;
        foreach (int start in StringInfo.ParseCombiningCharacters(text))
        {
            if (start >= position) break;
            previous = start;
        }
        return previous;
    }
    /// <summary>
    /// Returns the first element start after position, or the text end. Each call re-parses the
    /// whole string.
    /// </summary>
    public static int Next(string text, int position)
    {
        foreach (int start in StringInfo.ParseCombiningCharacters(text))
            if (start > position) return start;
        return text.Length;
    }

    private static bool Word(char c) { return char.IsLetterOrDigit(c) || c == '_'; }
    /// <summary>
    /// Skips separators leftward, then the word: in "foo  bar" a caret at 5 moves to 0.
    /// </summary>
    public static int WordLeft(string text, int position)
    {
        while (position > 0 && !Word(text[Previous(text, position)])) position = Previous(text, position);
        while (position > 0 && Word(text[Previous(text, position)])) position = Previous(text, position);
        return position;
    }
    /// <summary>
    /// On macOS the caret lands at the end of the next word; otherwise it lands at the start of the
    /// following word. In "foo bar" from 0, macOS gives 3 and other platforms give 4.
    /// </summary>
    public static int WordRight(string text, int position, bool mac)
    {
        if (mac)
        {
            while (position < text.Length && !Word(text[position])) position = Next(text, position);
            while (position < text.Length && Word(text[position])) position = Next(text, position);
            return position;
        }
        while (position < text.Length && Word(text[position])) position = Next(text, position);
        while (position < text.Length && !Word(text[position])) position = Next(text, position);
        return position;
    }

    public static SearchSelection Edit(SearchSelection s, SearchEdit action, bool shift, bool mac)
    {
        switch (action)
        {
            case SearchEdit.SelectAll: return new SearchSelection(s.Text, 0, s.Text.Length);
            case SearchEdit.Start: return s.Move(0, shift);
            case SearchEdit.End: return s.Move(s.Text.Length, shift);
            // Without Shift, an existing selection collapses to its left or right edge instead of
            // moving one element.
            case SearchEdit.Left: return s.Move(s.Selected && !shift ? s.Start : Previous(s.Text, s.Focus), shift);
            case SearchEdit.Right: return s.Move(s.Selected && !shift ? s.End : Next(s.Text, s.Focus), shift);
            case SearchEdit.WordLeft: return s.Move(WordLeft(s.Text, s.Focus), shift);
            case SearchEdit.WordRight: return s.Move(WordRight(s.Text, s.Focus, mac), shift);
            case SearchEdit.Backspace: return s.DeleteTo(Previous(s.Text, s.Focus));
            case SearchEdit.Delete: return s.DeleteTo(Next(s.Text, s.Focus));
            case SearchEdit.DeleteWordLeft: return s.DeleteTo(WordLeft(s.Text, s.Focus));
            case SearchEdit.DeleteWordRight: return s.DeleteTo(WordRight(s.Text, s.Focus, mac));
            case SearchEdit.DeleteStart: return s.DeleteTo(0);
            case SearchEdit.DeleteEnd: return s.DeleteTo(s.Text.Length);
            case SearchEdit.Transpose:
                // With a selection or a nothing-before-the-caret focus there is
                // no adjacent grapheme pair: a no-op, never a corruption.
                if (s.Selected || s.Focus == 0 || s.Text.Length < 2) return s;
                // a caret at the end transposes the last pair, as at a line edit
                int second = s.Focus == s.Text.Length ? Previous(s.Text, s.Focus) : s.Focus;
                // This is reached when the whole text is one element made of two or more UTF-16
                // units, so no pair exists.
                if (second == 0) return s;
                int first = Previous(s.Text, second), after = Next(s.Text, second);
                return new SearchSelection(s.Text.Substring(0, first) + s.Text.Substring(second, after - second) +
                    s.Text.Substring(first, second - first) + s.Text.Substring(after), after, after);
            // Yank, Cancel, Finish, Undo, Redo, Copy, Cut and Paste have no case here and come
            // back unchanged.
            default: return s;
        }
    }
}

/// <summary>A bounded undo and redo log for authored edits.</summary>
public sealed class SearchHistory
{
    private struct Change { public SearchSelection Before, After; }
    private readonly List<Change> undo = new List<Change>(), redo = new List<Change>();
    private double lastTime;
    private int lastGroup;
    public void BreakGroup() { lastGroup = 0; }
    public void Record(SearchSelection before, SearchSelection after, double time, int group)
    {
        // Edits that leave the text unchanged, such as caret moves, are not recorded.
        if (before.Text == after.Text) return;
        // Merging needs a non-zero group equal to the last one, less than 0.75 s since the last
        // record, no selection before the edit, and a before-state equal to the last entry's
        // after-state. Quickly typing "abc" in one group therefore undoes as one step.
        if (group != 0 && group == lastGroup && time - lastTime < 0.75 && undo.Count > 0 &&
            !before.Selected && undo[undo.Count - 1].After.Text == before.Text &&
            undo[undo.Count - 1].After.Focus == before.Focus && undo[undo.Count - 1].After.Anchor == before.Anchor)
        {
            Change merged = undo[undo.Count - 1]; merged.After = after; undo[undo.Count - 1] = merged;
        }
        else
        {
            // The log holds at most 128 entries; the oldest is dropped first.
            if (undo.Count == 128) undo.RemoveAt(0);
            undo.Add(new Change { Before = before, After = after });
        }
        // Any new edit clears redo. lastTime moves on even after a merge, so typing with gaps
        // under 0.75 s keeps extending one entry.
        redo.Clear(); lastTime = time; lastGroup = group;
    }
    public SearchSelection Undo(SearchSelection current)
    {
        // Undo and Redo break the group so that the next edit starts a fresh entry instead of
        // merging into a restored state.
        BreakGroup();
        if (undo.Count == 0) return current;
        Change c = undo[undo.Count - 1]; undo.RemoveAt(undo.Count - 1); redo.Add(c);
        return c.Before;
    }
    public SearchSelection Redo(SearchSelection current)
    {
        BreakGroup();
        if (redo.Count == 0) return current;
        Change c = redo[redo.Count - 1]; redo.RemoveAt(redo.Count - 1); undo.Add(c);
        return c.After;
    }
}

/// <summary>Search wins only while it owns the live UI.</summary>
public static class SearchVisualPolicy
{
    public static bool DimNode(bool searching, bool hit, bool allocated, bool queued, bool refund)
    {
        // A node is dimmed only while searching, and only if it is not a hit, allocated, queued or
        // marked refund.
        return searching && !hit && !allocated && !queued && !refund;
    }
    public static bool DimLink(bool searching, bool aHit, bool bHit, bool aHeld, bool bHeld, bool aRefundPath, bool bRefundPath)
    {
        // A link stays lit if both ends are hits, both are held, or either end lies on a refund
        // path; one hit end alone does not keep it lit.
        return searching && !(aHit && bHit) && !(aHeld && bHeld) && !aRefundPath && !bRefundPath;
    }
}
