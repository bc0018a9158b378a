using System;
using System.Globalization;
using UnityEngine;

namespace PassiveTree.Gems;

/// <summary>One cell of the hexagonal skill-gem board, in axial coordinates, and whether it starts open.</summary>
public sealed class Cell
{
    public readonly string Id;
    public readonly int Q, R;
    public readonly bool StartOpen;
    public Cell(string id, int q, int r, bool open) { Id = id; Q = q; R = r; StartOpen = open; }
    /// <summary>
    /// The ring is the hex distance from the centre, using the implied third axial coordinate.
    /// Example: (2, -1) gives (2 + 1 + 1) / 2 = 2.
    /// </summary>
    public int Ring => (Math.Abs(Q) + Math.Abs(R) + Math.Abs(-Q - R)) / 2;
}

/// <summary>One owned gem: which gem it is, and which copy of it. The iid tells two copies of the same gem apart.</summary>
public sealed class GemInstance
{
    public GemDef Def;
    public string Iid;

    /// <summary>How refined it is: from 1 to 5, 1 being the baseline.</summary>
    public int Rank = 1;

    /// <summary>The gem's revision, 1 by default.</summary>
    public int Rev = 1;

    /// <summary>The encoding save and session carry: id, instance, rank and rev, separated by '~'.</summary>
    public string Raw => Def.Id + "~" + Iid + "~"
        + Rank.ToString(CultureInfo.InvariantCulture) + "~" + Rev.ToString(CultureInfo.InvariantCulture);

    /// <summary>Parses the encoding above. A gem id the catalog does not name is refused.</summary>
    public static GemInstance Parse(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        string[] f = raw.Split('~');
        GemDef d = GemCatalog.Find(f[0]);
        if (d == null) return null;
        // A missing or empty instance field gets a new id, so every parsed gem has an iid.
        GemInstance g = new() { Def = d, Iid = f.Length > 1 && f[1].Length > 0 ? f[1] : NewIid() };
        // Rank and rev are optional; a missing or unreadable field keeps the default.
        if (f.Length > 2 && int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int r))
            g.Rank = Mathf.Clamp(r, 1, 5);
        if (f.Length > 3 && int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int rv))
            g.Rev = rv;
        return g;
    }

    /// <summary>An instance's id: long enough no two will collide, short enough to read in a log.</summary>
    public static string NewIid() => Guid.NewGuid().ToString("N").Substring(0, 16);
}
