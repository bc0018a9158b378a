/*
 * Derives search words and a grouping category for a passive node from its mods. Rows yields the
 * node's own mods and then every option's mods, and Terms walks them, adding stat tags, the tags
 * of a stat the row scales from and the subjects of scopes and gates, without duplicates and in
 * first-seen order. Category reads only the node's own mods and takes the first rule that fits:
 * choice nodes keep their category, then all-alternative and all-cost nodes, then plain stat nodes
 * whose keys share one group, and otherwise the authored category.
 */
using System;
using System.Collections.Generic;

namespace PassiveTree;

/// <summary>Small node metadata helpers: the words a node is searched by, and the category it is grouped under.</summary>
public static class NodeMetadata
{
    /// <summary>Whether a stat is one of the three attributes.</summary>
    private static bool IsAttr(Stat s) => s == Stat.AttrStrength || s == Stat.AttrDexterity || s == Stat.AttrIntelligence;



    /// <summary>Every row a node has: its own mods, then those of each of its options.</summary>
    public static IEnumerable<Mod> Rows(Node n)
    {
        foreach (Mod m in n.Mods) { yield return m; }
        // Options may be null; their mods follow the node's own, in list order.
        if (n.Options != null) { foreach (NodeOption o in n.Options) { foreach (Mod m in o.Mods) { yield return m; } } }
    }

    /// <summary>The words a node can be found by: the tags of each row's stat and of the stat it scales by, the subjects its scopes and gates name, and markers for attribute rows. When bilingual, each also in its other rendering.</summary>
    public static List<string> Terms(Node n, bool bilingual)
    {
        List<string> result = [];
        // Duplicates are judged ignoring case, so a later "Fire" after "fire" is dropped and the
        // first spelling is kept.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        Action<string> add = s => { if (!string.IsNullOrEmpty(s) && seen.Add(s)) { result.Add(s); } };
        Action<Stat> tag = s => { foreach (string t in StatText.Tags(s)) { add(StatText.TagName(t)); if (bilingual) { add(StatText.TagSource(t)); } } };
        // Subject.None adds no words, so empty scopes or gates contribute nothing.
        Action<Subject> reference = s => { if (s == Subject.None) { return; } add(SubjectText.Say(s)); if (bilingual) { add(SubjectText.Name(s)); } };

        bool travel = n.Size == NodeSize.Travel;
        bool saysAttr = false, scaledByAttr = false;

        foreach (Mod m in Rows(n))
        {
            bool attr = IsAttr(m.Key);
            // A travel node's attribute rows are neither tagged nor marked, though a stat they
            // scale from is still tagged on the next lines.
            if (!(travel && attr)) { tag(m.Key); }
            saysAttr |= attr && !travel;
            // Only rows scaled per a stat source add that source's tags; other Per values add
            // nothing here.
            if (m.Per > 0f && m.From == AffixSource.Stat) { tag(m.Source); scaledByAttr |= IsAttr(m.Source); }
            if (m.Overs != null) { foreach (Subject s in m.Overs) { reference(s); } }
            if (m.Gates != null) { foreach (Gate g in m.Gates) { reference(g.Over); } }
        }

        // Attribute rows of travel nodes are not tagged; other nodes that grant an attribute, or
        // scale by one, get these markers.
        if (saysAttr) { add("attribute bonus"); if (bilingual) { add("бонус к атрибутам"); } }
        if (scaledByAttr) { add("scales with attributes"); if (bilingual) { add("от атрибутов"); } }
        return result;
    }

    /// <summary>What a node counts as, for grouping the allocated panel. A choice node keeps its category. A node whose every row is an alternative attack counts as one of those, and one whose every row is an unconditional cost as that. Anything else keeps the category it was given.</summary>
    public static string Category(Node n)
    {
        if (n.Options != null && n.Options.Count > 0)
        {
            return n.Category;
        }

        // An empty mod list starts both flags false, so a node without mods never takes either
        // special category.
        bool allAlternative = n.Mods.Count > 0;
        bool allCosts = n.Mods.Count > 0;
        foreach (Mod m in n.Mods)
        {
            // A row counts as alternative only when its single scope is AltAttack; two scopes or
            // none fail.
            allAlternative &= m.Overs != null && m.Overs.Length == 1 && m.Overs[0] == Subject.AltAttack;
            allCosts &= m.Key == Stat.CostPct && !m.AnyOver;
            // Any gate naming a subject rules the node out of the cost category.
            if (m.Gates != null) { foreach (Gate g in m.Gates) { allCosts &= g.Over == Subject.None; } }
        }

        // Alternative is checked first, so it wins if a node somehow meets both.
        if (allAlternative) { return "alternative attacks"; }
        if (allCosts) { return "resource costs"; }

        // Nodes of plain stats: decide from the stat keys when they all fall in one group. Anything
        // scoped, gated or scaled keeps its authored category.
        string keyed = null;
        foreach (Mod m in n.Mods)
        {
            // One scoped, gated or scaled row is enough to keep the authored category for the
            // whole node.
            if (m.AnyOver || (m.Gates != null && m.Gates.Length > 0) || m.Per > 0f) { return n.Category; }
            // Example: MaxHealthFlat with HealthRegenPct both map to "health" and the node is
            // grouped there; adding ArmorFlat brings a second group and the authored category is
            // returned.
            string cat = m.Key switch
            {
                Stat.MaxHealthFlat or Stat.MaxHealthPct or Stat.HealthRegenPct or Stat.HealthRegenFlat => "health",
                Stat.ArmorFlat or Stat.ArmorPct => "armour",
                Stat.MaxStaminaFlat or Stat.MaxStaminaPct => "stamina",
                Stat.MaxEitrFlat or Stat.MaxEitrPct => "eitr",
                Stat.AttrStrength or Stat.AttrDexterity or Stat.AttrIntelligence => "Attributes",
                _ => null,
            };
            if (cat == null) { return n.Category; }
            if (keyed != null && keyed != cat) { return n.Category; }
            keyed = cat;
        }
        // keyed is null only when the node has no mods, which leaves the authored category.
        return keyed ?? n.Category;
    }
}
