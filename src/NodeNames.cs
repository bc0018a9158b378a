/*
 * Works out a node's display title through a chain of localisation lookups: raw ids, then an
 * unnamed node's own text or its first mod's attribute name, then an in-development marker for
 * names of the form own plus a digit, then attribute-named nodes through FromChips, then a phrase
 * keyed by the name's slug, and finally the id key with the name as fallback. Title passes the
 * chosen text through StatText.SeenLabel. Slug and Key build the phrase keys that authored names
 * are looked up by.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PassiveTree;

/// <summary>Per-passive localisation: what a node is CALLED, told apart from what it DOES.</summary>
public static class NodeNames
{
    /// <summary>A slug of the name: lower-case ASCII letters and digits, anything else collapsing to one hyphen, with no hyphen at either end.</summary>
    public static string Slug(string name)
    {
        StringBuilder sb = new(name?.Length ?? 0);
        bool hyphen = false;
        // Example: "  Iron Skin!" gives "iron-skin": leading spaces add nothing while the builder
        // is empty, the space becomes one hyphen, and the trailing hyphen from "!" is trimmed
        // below. Non-ASCII letters also count as separators.
        foreach (char c in (name ?? "").ToLowerInvariant())
        {
            if (c is >= 'a' and <= 'z' || c is >= '0' and <= '9') { _ = sb.Append(c); hyphen = false; }
            else if (!hyphen && sb.Length > 0) { _ = sb.Append('-'); hyphen = true; }
        }
        while (sb.Length > 0 && sb[^1] == '-') { sb.Length--; }
        return sb.ToString();
    }

    /// <summary>The phrase key for a name: 'name.' + the slug.</summary>
    public static string Key(string name) => "name." + Slug(name);

    /// <summary>Case-insensitive equality, ignoring surrounding whitespace.</summary>
    private static bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>A node's title as shown: its localized name, passed through SeenLabel.</summary>
    public static string Title(string name, List<Mod> mods, string idKey) => StatText.SeenLabel(TitleText(name, mods, idKey));

    private static string TitleText(string name, List<Mod> mods, string idKey)
    {
        // In raw mode every node shows its id key text, before any of the name rules.
        if (L.Raw) { return L.Id(idKey, name); }
        if (string.IsNullOrEmpty(name))
        {
            if (L.TryId(idKey, out string own) && !string.IsNullOrEmpty(own)) { return own; }
            // An unnamed node without its own text is named from its first mod only, and only when
            // that stat has attribute names.
            AttrNames.Names a = mods != null && mods.Count > 0 ? AttrNames.Of(mods[0].Key) : null;
            return a == null ? L.Id(idKey, name) : L.Id("attr." + Attrs.Canon(mods[0].Key) + ".name", a.Name);
        }
        // For names like "own" plus a digit, localized id text is passed through
        // StatText.AttrForms, and without it the in-development phrase is shown.
        if (name.Length > 3 && name.StartsWith("own") && char.IsDigit(name[3]))
        {
            return !L.TryId(idKey, out string suffix) ? L.Id("ui.tree.node-in-development", "In development") : StatText.AttrForms(suffix);
        }
        string note = FromChips(name, mods);
        if (note != null) { return note; }
        // Authored names are looked up under name.<slug>; otherwise the id key's text is used.
        if (Slug(name).Length > 0 && L.TryId(Key(name), out string phrase)) { return phrase; }
        return L.Id(idKey, name);
    }

    /// <summary>For a single-attribute node named after its attribute, or "Increased" plus the attribute, the localized form of that name. Null otherwise.</summary>
    public static string FromChips(string name, List<Mod> mods)
    {
        // Only a node with a name and exactly one mod qualifies.
        if (string.IsNullOrEmpty(name) || mods == null || mods.Count != 1) { return null; }
        Stat key = Attrs.Canon(mods[0].Key);
        AttrNames.Names names = AttrNames.Of(key);
        if (names == null) { return null; }
        // Names are compared ignoring case and surrounding whitespace, against either the
        // attribute's name or its Gen form.
        if (Same(name, names.Name) || Same(name, names.Gen))
        {
            return L.Id("attr." + key + ".name", names.Name);
        }
        else if (Same(name, "Increased " + names.Gen))
        {
            // Both the format and the attribute's gen form are localized, each falling back to the
            // English text given here.
            return string.Format(L.Id("name.fmt.increased", "Increased {0}"), L.Id("attr." + key + ".gen", names.Gen));
        }
        return null;
    }

}
