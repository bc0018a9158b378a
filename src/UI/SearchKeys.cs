/*
 * Maps a key plus modifiers to a SearchEdit by checking chord groups in a fixed order, where the
 * first match wins. The order is: the shortcut modifier (Command on macOS, Control elsewhere)
 * without Alt; then Option alone on macOS; then Control on macOS as Emacs-style chords; then
 * Shift+Insert and Shift+Delete off macOS; then Escape, Enter, Tab, Home and End with any
 * remaining modifiers; and last, bare arrows, Backspace and Delete. Shift is mostly not part of
 * matching and is only read for Undo/Redo and the Shift chords; a key that matches nothing gives
 * None.
 */
using UnityEngine;

namespace PassiveTree.UI;

/// <summary>Maps a keystroke (plus its modifiers and platform) to a caret operation.</summary>
public static class SearchKeys
{
    /// <param name="mac">True on macOS: Command takes the place of Control for the
    /// shortcut chords, and Control gives the Emacs-style line chords.</param>
    public static SearchEdit Resolve(KeyCode key, bool shift, bool control,
        bool alt, bool command, bool mac)
    {
        // Shift is not excluded here, so Ctrl+Shift+Left still yields WordLeft. On macOS,
        // Control+A does not match this group and falls through to the Emacs group, where it means
        // Start.
        if ((mac ? command : control) && !alt)
        {
            switch (key)
            {
                case KeyCode.A: return SearchEdit.SelectAll;
                case KeyCode.C: return SearchEdit.Copy;
                case KeyCode.X: return SearchEdit.Cut;
                case KeyCode.V: return SearchEdit.Paste;
                case KeyCode.F: return SearchEdit.SelectAll;
                case KeyCode.Z: return shift ? SearchEdit.Redo : SearchEdit.Undo;
                // Off macOS, Ctrl+Y is Redo. On macOS, Command+Y breaks out of this switch and
                // matches nothing later, so it gives None.
                case KeyCode.Y: if (!mac) return SearchEdit.Redo; break;
                case KeyCode.LeftArrow: return mac ? SearchEdit.Start : SearchEdit.WordLeft;
                case KeyCode.RightArrow: return mac ? SearchEdit.End : SearchEdit.WordRight;
                case KeyCode.UpArrow: return SearchEdit.Start;
                case KeyCode.DownArrow: return SearchEdit.End;
                case KeyCode.Backspace: return mac ? SearchEdit.DeleteStart : SearchEdit.DeleteWordLeft;
                case KeyCode.Delete: return mac ? SearchEdit.DeleteEnd : SearchEdit.DeleteWordRight;
                // Ctrl+Insert copies; the Shift+Insert and Shift+Delete partners are resolved
                // further down.
                case KeyCode.Insert: if (!mac) return SearchEdit.Copy; break;
            }
        }
        // Option must be alone apart from Shift, so Option+Shift+Left also resolves to WordLeft.
        if (mac && alt && !command && !control)
            switch (key)
            {
                case KeyCode.LeftArrow: return SearchEdit.WordLeft;
                case KeyCode.RightArrow: return SearchEdit.WordRight;
                case KeyCode.Backspace: return SearchEdit.DeleteWordLeft;
                case KeyCode.Delete: return SearchEdit.DeleteWordRight;
                case KeyCode.UpArrow: return SearchEdit.Start;
                case KeyCode.DownArrow: return SearchEdit.End;
            }
        // Emacs-style chords on macOS Control
        if (mac && control && !alt && !command)
            switch (key)
            {
                case KeyCode.A: return SearchEdit.Start;
                case KeyCode.E: return SearchEdit.End;
                case KeyCode.B: return SearchEdit.Left;
                case KeyCode.F: return SearchEdit.Right;
                case KeyCode.H: return SearchEdit.Backspace;
                case KeyCode.D: return SearchEdit.Delete;
                case KeyCode.K: return SearchEdit.DeleteEnd;
                case KeyCode.U: return SearchEdit.DeleteStart;
                case KeyCode.W: return SearchEdit.DeleteWordLeft;
                case KeyCode.Y: return SearchEdit.Yank;
                case KeyCode.T: return SearchEdit.Transpose;
                case KeyCode.P: return SearchEdit.Start;
                case KeyCode.N: return SearchEdit.End;
            }
        // This check comes before the plain-key switch, so Shift+Delete cuts rather than deletes.
        if (!mac && shift && !control && !alt)
        {
            if (key == KeyCode.Insert) return SearchEdit.Paste;
            if (key == KeyCode.Delete) return SearchEdit.Cut;
        }
        // These keys match whatever modifiers earlier groups did not claim; for example Ctrl+Home
        // off macOS falls through the first switch and resolves to Start here.
        if (key == KeyCode.Escape) return SearchEdit.Cancel;
        if (key == KeyCode.Return || key == KeyCode.KeypadEnter || key == KeyCode.Tab) return SearchEdit.Finish;
        if (key == KeyCode.Home) return SearchEdit.Start;
        if (key == KeyCode.End) return SearchEdit.End;
        // Shift is allowed in this last group, so Shift+Left resolves to Left.
        if (!control && !command && !alt)
            switch (key)
            {
                case KeyCode.LeftArrow: return SearchEdit.Left;
                case KeyCode.RightArrow: return SearchEdit.Right;
                case KeyCode.Backspace: return SearchEdit.Backspace;
                case KeyCode.Delete: return SearchEdit.Delete;
            }
        return SearchEdit.None;
    }
}
