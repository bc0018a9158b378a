/*
 * Formats numbers for display. In short form the value is cut to tenths of a thousand, million or
 * billion; otherwise it is written whole with a group separator. The words and separators are
 * looked up again only when the game language changes, so each call stays cheap. Words() runs
 * before the mode is checked, so the separator is current in both modes.
 */
using System;
using System.Globalization;
using System.Text;

namespace PassiveTree.UI;

/// <summary>
/// Large numbers in short form: "1.2k" instead of 1,234.
/// The switch has the final word; when it's off - the plain grouped figure.
/// </summary>
public static class ShortNumber
{
    static string thousand = "k", million = "M", billion = "B", mark = ".", lang;

    /// <summary>The words follow the game language.</summary>
    static void Words()
    {
        string cur = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "";
        // lang starts null, so the first call always loads the words, even when no language is
        // known yet.
        if (cur == lang) return;
        lang = cur;
        thousand = L.Id("ui.num.thousand", "k");
        million = L.Id("ui.num.million", "M");
        billion = L.Id("ui.num.billion", "B");
        mark = L.Id("ui.num.decimal", ".");
        string group = L.Id("ui.num.group", "1,000");
        // The separator is whatever sits between the leading 1 and the trailing 000: "1,000" gives
        // ",", "1 000" gives a space, and a text that doesn't fit that shape falls back to a
        // comma.
        grp = group.Length > 4 && group[0] == '1' && group.EndsWith("000")
            ? group.Substring(1, group.Length - 4) : ",";
    }
    static string grp = ",";

    public static bool On => Plugin.ShortNumbers == null || Plugin.ShortNumbers.Value;

    public static string Of(double v)
    {
        Words();
        return On ? Of(v, thousand, million, billion, mark) : Whole(v, grp);   // off, a long figure - plain and grouped
    }

    /// <summary>An exact figure with the game group; at zero and below - not a word but exactly 0.</summary>
    public static string Whole(double v, string sep)
    {
        if (double.IsNaN(v) || v <= 0) return "0";
        // Fraction matches Of()'s float-noise tolerance, so e.g. 1999.999954223633 (the float readback of 2000) shows the same "2,000" in either mode.
        string s = ((long)Math.Ceiling(v - 1e-6)).ToString(CultureInfo.InvariantCulture);
        StringBuilder sb = new StringBuilder(s.Length + 8);
        for (int i = 0; i < s.Length; i++)
        {
            // Separators go where the digits left to write are a multiple of three: for "1235" one
            // goes before the 2, giving "1,235".
            if (i > 0 && (s.Length - i) % 3 == 0) sb.Append(sep);
            sb.Append(s[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// 1234 -> "1.2k". Zero, below and NaN are exactly "0". Under a thousand the whole number, always rounded UP.
    /// From a thousand on the value is rounded down to a tenth of its word, and a whole number is left bare.
    /// </summary>
    public static string Of(double v, string k, string m, string b, string dec)
    {
        if (double.IsNaN(v) || v <= 0) return "0";
        if (v < 1000)
        {
            // The 1e-6 keeps float noise such as 12.0000001 from rounding up to 13.
            long up = (long)Math.Ceiling(v - 1e-6);
            if (up < 1000) return up.ToString(CultureInfo.InvariantCulture);          // whole
            v = up;                                                                   // all the way up: 999.2 is 1000 too
        }

        double div; string suf;
        if (v >= 1e9) { div = 1e9; suf = b; }
        else if (v >= 1e6) { div = 1e6; suf = m; }
        else { div = 1000d; suf = k; }

        // Round down to the tenth: the small tolerance absorbs float noise just under a tenth.
        long tenths = (long)Math.Floor(v / div * 10.0 + 1e-9);
        // Example: 1999999 gives 19 tenths of a million, so whole 1 and frac 9, "1.9M"; 1000 gives
        // 10 tenths and frac 0, so a bare "1k".
        long whole = tenths / 10;
        long frac = tenths % 10;
        return whole.ToString(CultureInfo.InvariantCulture) + (frac > 0 ? dec + frac.ToString(CultureInfo.InvariantCulture) : "") + suf;
    }
}
