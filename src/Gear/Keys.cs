/*
 * Turns BepInEx keyboard shortcuts into display text and tests whether one was pressed this frame.
 * Name is the base for both display forms: Short joins with a bare "+" and shortens modifiers to
 * Alt/Shift/Ctrl, while Format joins with " + " and uses Name for every key. Pressed reads Unity's
 * Input and lets a left modifier be satisfied by its right twin.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace PassiveTree.Gear;

// Printable names and multi-key shortcuts.
internal static class Keys
{
    // The modifiers take the game's own localized key names; the number row
    // prints as its digit, every other key as its KeyCode name.
    static string Name(KeyCode key)
    {
        // Only the six modifier keys get a lookup key; every other key drops through to the digit
        // or KeyCode branches below.
        string claim = key switch
        {
            KeyCode.LeftShift => "leftShift",
            KeyCode.RightShift => "rightShift",
            KeyCode.LeftAlt => "leftAlt",
            KeyCode.RightAlt => "rightAlt",
            KeyCode.LeftControl => "leftCtrl",
            KeyCode.RightControl => "rightCtrl",
            _ => null,
        };
        // The text is localized only when both the game's key map and Localization.instance exist;
        // without the instance the raw mapped word is returned.
        if (claim != null && ZInput.s_keyLocalizationMap != null && ZInput.s_keyLocalizationMap.TryGetValue(claim, out string word))
            return Localization.instance == null ? word : Localization.instance.Localize(word);
        // The number row relies on Alpha0..Alpha9 being consecutive, so Alpha7 minus Alpha0 prints
        // "7".
        if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
            return ((int)key - (int)KeyCode.Alpha0).ToString();
        return key.ToString();
    }

    public static string Short(KeyboardShortcut shortcut) =>
        string.Join("+", shortcut.Modifiers.Select(ShortName).Concat(new[] { Name(shortcut.MainKey) }));

    static string ShortName(KeyCode key) => key switch
    {
        KeyCode.LeftAlt or KeyCode.RightAlt => "Alt",
        KeyCode.LeftShift or KeyCode.RightShift => "Shift",
        KeyCode.LeftControl or KeyCode.RightControl => "Ctrl",
        _ => Name(key),
    };

    public static bool Pressed(KeyboardShortcut shortcut)
    {
        if (shortcut.MainKey == KeyCode.None || !Input.GetKeyDown(shortcut.MainKey))
            return false;
        foreach (KeyCode modifier in shortcut.Modifiers)
        {
            bool down = Input.GetKey(modifier);
            // Only a left-hand modifier accepts its right twin, so LeftAlt is met by either Alt
            // key, while a configured RightAlt must be RightAlt itself.
            if (!down && modifier == KeyCode.LeftAlt) down = Input.GetKey(KeyCode.RightAlt);
            if (!down && modifier == KeyCode.LeftShift) down = Input.GetKey(KeyCode.RightShift);
            if (!down && modifier == KeyCode.LeftControl) down = Input.GetKey(KeyCode.RightControl);
            if (!down) return false;
        }
        return true;
    }

    public static string Format(KeyboardShortcut shortcut) =>
        string.Join(" + ", shortcut.Modifiers.Select(Name).Concat(new[] { Name(shortcut.MainKey) }));
}
