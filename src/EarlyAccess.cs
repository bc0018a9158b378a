/*
 * Keeps a registry of named feature gates and reports whether each one is open and, if not, why.
 * Declare registers gates in the order they are first declared. Open and Why defer to Link for the
 * actual state, and Why adds a check of Link's reported version against MinLink. Changed lets
 * callers subscribe to Link's change notifications through this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PassiveTree;

/// <summary>
/// Feature gates for client/server installs: one named gate, one enable label,
/// no vocabulary to learn.
/// </summary>
public static class EarlyAccess
{
    /// <summary>Minimum PoV Link that understands early access / key toggles.</summary>
    public const string MinLink = "0.5.0";

    public sealed class Gate
    {
        public string Key;
        public string Title;
    }

    /// <summary>
    /// Lookup is by exact, case-sensitive key, while order keeps first-declaration order for All.
    /// </summary>
    private static readonly Dictionary<string, Gate> gates = new(StringComparer.Ordinal);
    private static readonly List<Gate> order = new();

    public static Gate Declare(string key, string title)
    {
        if (string.IsNullOrEmpty(key)) throw new ArgumentException("early access key is empty");
        // Declaring an existing key again keeps its place in order and only updates the title; an
        // empty title falls back to the key.
        if (!gates.TryGetValue(key, out var g))
        {
            g = new Gate { Key = key };
            gates[key] = g;
            order.Add(g);
        }
        g.Title = string.IsNullOrEmpty(title) ? key : title;
        return g;
    }

    public static IReadOnlyList<Gate> All => order;

    public static Gate Find(string key)
        => key != null && gates.TryGetValue(key, out var g) ? g : null;

    /// <summary>Gate open as reported by the link.</summary>
    public static bool Open(string key) => Link.Allowed(key);

    /// <summary>
    /// Null when open. Otherwise one sentence: the link is too old, the link's own
    /// explanation, or that the feature comes in a future version.
    /// </summary>
    public static string Why(string key)
    {
        if (Open(key)) return null;
        string name = Find(key)?.Title ?? key;
        // The outdated-version message takes precedence over the link's own explanation, and an
        // absent link skips this check.
        if (Link.Present && OlderThan(Link.Version, MinLink))
            return string.Format(L.Id("ui.early.link-outdated",
                "Your PoV Link {0} is too old for this Path of Selnotix: install PoV Link {1} or newer (Hexium or our Discord)."),
                Link.Version, MinLink);
        // The future-version sentence is used only when Link.Explain returns null.
        return Link.Explain(key, name)
               ?? string.Format(L.Id("ui.early.future-version",
                   "{0} will be available in a future version. Learn more in our Discord."), name);
    }

    private static bool OlderThan(string have, string need)
    {
        // An unknown installed version is not treated as older.
        if (string.IsNullOrEmpty(have)) return false;
        var a = have.Split('.');
        var b = need.Split('.');
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            // Missing parts count as 0, so 0.5 equals 0.5.0. Installed parts read only their
            // leading digits, so 0.4.9b against 0.5.0 stops at 4 < 5 and counts as older.
            int x = i < a.Length ? Leading(a[i]) : 0;
            int y = i < b.Length && int.TryParse(b[i], out int z) ? z : 0;
            if (x != y) return x < y;
        }
        return false;
    }

    private static int Leading(string s)
    {
        // A part with no leading digits, or one too large for int, gives 0.
        var digits = new string(s.TakeWhile(char.IsDigit).ToArray());
        int ok = int.TryParse(digits, out int v) ? v : 0;
        return ok;
    }

    /// <summary>Forwarded from <see cref="Link"/>.</summary>
    public static event Action Changed
    {
        // Handlers are attached to Link itself, so removing one must also go through this event or
        // through Link.
        add => Link.Changed += value;
        remove => Link.Changed -= value;
    }
}
