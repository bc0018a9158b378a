/*
 * Derives search terms and a display category for a passive tree node from its mods, including
 * those inside its options. Terms collects stat tag names and subject names, skipping
 * case-insensitive duplicates, and can add a second-language form of each. It also appends summary
 * phrases for attribute mods. Category swaps the node's own category for a narrower label only
 * when every plain mod points the same way.
 */
namespace PassiveTree;

using System.Collections.Generic;

public static class NodeMetadata
{
    // plain mods, then every option's mods
    public static IEnumerable<Mod> Rows(Node n)
    {
        foreach (Mod m in n.Mods) yield return m;
        if (n.Options != null)
            foreach (NodeOption o in n.Options)
                foreach (Mod m in o.Mods) yield return m;
    }

    // subjects alongside stats so option-only nodes stay findable
    public static List<string> Terms(Node n, bool bilingual)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        System.Action<string> add = s =>
        {
            if (!string.IsNullOrEmpty(s) && seen.Add(s)) result.Add(s);
        };
        System.Action<Stat> stat = s =>
        {
            foreach (string tag in StatText.Tags(s))
            {
                add(StatText.TagName(tag));
                if (bilingual) add(StatText.TagSource(tag));
            }
        };
        System.Action<Subject> sub = s =>
        {
            if (s == Subject.None) return;
            add(SubjectText.Say(s));
            if (bilingual) add(SubjectText.Name(s));
        };
        bool travel = n.Size == NodeSize.Travel;
        bool attrBonus = false, scales = false;
        foreach (Mod m in Rows(n))
        {
            bool attr = IsAttr(m.Key);
            // On travel nodes, attribute stats add no term and never set the attribute-bonus
            // phrase.
            if (!(travel && attr)) stat(m.Key);
            attrBonus |= attr && !travel;
            // The source stat is listed only for a mod that scales per point of another stat.
            if (m.Per > 0f && m.From == AffixSource.Stat)
            {
                stat(m.Source);
                scales |= IsAttr(m.Source);
            }
            if (m.Overs != null) foreach (Subject x in m.Overs) sub(x);
            if (m.Gates != null) foreach (Gate g in m.Gates) sub(g.Over);
        }
        if (attrBonus) { add("attribute bonus"); if (bilingual) add("бонус к атрибутам"); }
        if (scales) { add("scales with attributes"); if (bilingual) add("от атрибутов"); }
        return result;
    }

    static bool IsAttr(Stat s) => s == Stat.AttrMight || s == Stat.AttrFinesse
        || s == Stat.AttrSpirit;

    public static string Category(Node n)
    {
        if (n.Options != null && n.Options.Count > 0) return n.Category;
        // Both flags start true only when there are mods, so a node with no mods matches neither
        // label.
        bool alt = n.Mods.Count > 0, cost = n.Mods.Count > 0;
        foreach (Mod m in n.Mods)
        {
            // Every mod must target exactly the alternative-attack subject for that label to
            // apply.
            alt &= m.Overs != null && m.Overs.Length == 1 && m.Overs[0] == Subject.AltAttack;
            cost &= m.Key == Stat.CostPct && !m.AnyOver;
            if (m.Gates != null) foreach (Gate g in m.Gates) cost &= g.Over == Subject.None;
        }
        if (alt) return "alternative attacks";
        if (cost) return "resource costs";
        string cat = null;
        foreach (Mod m in n.Mods)
        {
            // Any mod with a wildcard target, gates or scaling keeps the node's own category.
            if (m.AnyOver || (m.Gates != null && m.Gates.Length > 0) || m.Per > 0f)
                return n.Category;
            string k;
            switch (m.Key)
            {
                case Stat.MaxHealthFlat: case Stat.MaxHealthPct:
                case Stat.HealthRegenPct: case Stat.HealthRegenFlat: k = "health"; break;
                case Stat.ArmorFlat: case Stat.ArmorPct: k = "armour"; break;
                case Stat.MaxStaminaFlat: case Stat.MaxStaminaPct: k = "stamina"; break;
                case Stat.MaxEitrFlat: case Stat.MaxEitrPct: k = "eitr"; break;
                case Stat.AttrMight: case Stat.AttrFinesse: case Stat.AttrSpirit:
                    k = "Attributes"; break;
                default: return n.Category;
            }
            // Mods of different groups fall back to the node's category. For example,
            // MaxHealthFlat plus HealthRegenPct yields "health", but MaxHealthFlat plus ArmorPct
            // does not.
            if (cat != null && cat != k) return n.Category;
            cat = k;
        }
        return cat ?? n.Category;
    }
}
