namespace PassiveTree;

using System.Collections.Generic;
using System.Text;

// node names are portable bundle keys whose English value is the stable identity
public static class NodeNames
{
    // lowercase ASCII slug; localized Cyrillic folds to empty and falls through
    public static string Slug(string name)
    {
        StringBuilder b = new StringBuilder(name?.Length ?? 0);
        bool gap = false;
        string n = (name ?? "").ToLowerInvariant();
        for (int i = 0; i < n.Length; i++)
        {
            char c = n[i];
            // Each run of other characters becomes one dash, and leading ones are dropped: "Iron
            // Will!" gives "iron-will".
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) { b.Append(c); gap = false; }
            else if (!gap && b.Length > 0) { b.Append('-'); gap = true; }
        }
        while (b.Length > 0 && b[b.Length - 1] == '-') b.Length--;
        return b.ToString();
    }

    public static string Key(string name) => "name." + Slug(name);

    // trimmed, case-insensitive name comparison
    static bool Same(string a, string b) =>
        string.Equals(a?.Trim(), b?.Trim(), System.StringComparison.OrdinalIgnoreCase);

    // claimed names translate through their attribute leaf
    public static string FromChips(string name, List<Mod> mods)
    {
        // Only single-mod nodes can claim an attribute title.
        if (string.IsNullOrEmpty(name) || mods == null || mods.Count != 1) return null;
        Stat k = Attrs.Canon(mods[0].Key);
        AttrNames.Names a = AttrNames.Of(k);
        if (a == null) return null;
        if (Same(name, a.Name)) return L.Id("attr." + k + ".name", a.Name);
        // A name matching the genitive form still shows the plain name, not the genitive.
        if (Same(name, a.Gen)) return L.Id("attr." + k + ".name", a.Name);
        if (Same(name, "Increased " + a.Gen))
            return string.Format(L.Id("name.fmt.increased", "Increased {0}"),
                L.Id("attr." + k + ".gen", a.Gen));
        return null;
    }

    // a node's display title: raw mode and empty names use idKey; "own<digit>"
    // placeholders show as in development; attribute names translate through
    // FromChips; then the slug key, falling back to idKey with the source name.
    // the slug guard skips keys for names that fold to nothing.
    public static string Title(string name, List<Mod> mods, string idKey)
    {
        if (L.Raw || string.IsNullOrEmpty(name)) return L.Id(idKey, name);
        // Matches "own" followed by a digit, such as "own1"; "own" alone or "owner" are not
        // treated as placeholders.
        if (name.Length > 3 && name.StartsWith("own") && char.IsDigit(name[3]))
            return L.Id("ui.tree.node-in-development", "In development");
        string claimed = FromChips(name, mods);
        if (claimed != null) return claimed;
        string val;
        // Names that fold to an empty slug would all share the key "name.", so they skip the
        // lookup.
        if (Slug(name).Length > 0 && L.TryId(Key(name), out val)) return val;
        return L.Id(idKey, name);
    }
}
