using System;
using System.Collections.Generic;

namespace PassiveTree;

/// <summary>Collects errors by place: each place and exception type is logged once, and every
/// occurrence is counted.</summary>
public static class Guard
{
    private static readonly HashSet<string> told = new HashSet<string>();
    private static readonly Dictionary<string, int> counts = new Dictionary<string, int>();
    private static readonly Dictionary<string, HashSet<string>> kinds = new Dictionary<string, HashSet<string>>();

    /// <summary>Counts an error at a place and logs it the first time its type is seen there.</summary>
    public static void Report(string where, Exception e)
    {
        if (e == null) return;
        // Every occurrence is counted, even when nothing is logged.
        counts.TryGetValue(where, out int seen);
        counts[where] = seen + 1;

        string kind = e.GetType().Name;
        if (!kinds.TryGetValue(where, out HashSet<string> knew)) kinds[where] = knew = new HashSet<string>();
        // Only the first exception of each type at a place is logged; later messages of that type
        // there are only counted.
        if (!knew.Add(kind)) return;

        string message = where + ": " + kind + " " + e.Message;
        // Identical text from several places is logged once.
        if (!told.Add(message)) return;
        Plugin.Log?.LogError("Path of Selnotix, " + message + "\n" + e.StackTrace);
    }

    /// <summary>The places with the most errors, at most <paramref name="take"/>.</summary>
    public static List<KeyValuePair<string, int>> Worst(int take)
    {
        var ranked = new List<KeyValuePair<string, int>>(counts);
        // Sorted by count, highest first; order among equal counts is not fixed.
        ranked.Sort((a, b) => b.Value.CompareTo(a.Value));
        // A take of zero returns an empty list; a negative take makes RemoveRange throw.
        if (ranked.Count > take) ranked.RemoveRange(take, ranked.Count - take);
        return ranked;
    }

    /// <summary>The five worst places on one line.</summary>
    public static string Line()
    {
        List<KeyValuePair<string, int>> worst = Worst(5);
        if (worst.Count == 0) return "ничего не срывалось";
        var parts = new List<string>();
        foreach (KeyValuePair<string, int> entry in worst)
            parts.Add($"{entry.Key} x{entry.Value}");
        return string.Join(", ", parts.ToArray());
    }
}
