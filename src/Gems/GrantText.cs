/*
 * Builds the "grants skill" line for a gem and decorates it. The gem's icon goes in front of its
 * link tag and "Level N " goes right after the tag. The line is dimmed through GemSystem.MarkOff
 * when the granting row does not work.
 */
using System;
using System.Text.RegularExpressions;
using UI = PassiveTree.UI;

namespace PassiveTree.Gems
{
    public static class GrantText
    {
        public static string Decorate(Stat s, string line, int level = 0)
        {
            if (line == null) return null;
            var d = GemGrants.Of(s);
            return d == null ? line : Decorate(d, line, level);
        }

        static string Decorate(GemDef d, string line, int level)
        {
            var own = DecorateOwn(d, line, level);
            // The icon and level are added first and the dimming comes last, so they are dimmed
            // too.
            return GemGrants.RowWorks(d) ? own : GemSystem.MarkOff(own);
        }

        static string DecorateOwn(GemDef d, string line, int level)
        {
            var m = GemLink.Match(line);
            // A line with no gem link is returned as it is.
            if (!m.Success) return line;

            // A positive level wins; zero or less falls back to the level granted now.
            int lv = level > 0 ? level : GemLevels.GrantedNow(d);
            string icon = Env.OfflineTool ? "" : UI.InlineIcons.Tag("gem_" + d.Id, d.Icon ?? GemArt.Cut(d));
            string lvWord = d.Rankless ? "" : string.Format(L.Id("gem.grant.level", "Level {0}"), lv) + " ";
            // Example: "Grants skill: <link="gem:x">Name</link>" at level 3 becomes "Grants skill:
            // [icon]<link="gem:x">Level 3 Name</link>", so the level word sits inside the link
            // text.
            return line.Substring(0, m.Index) + icon + m.Value + lvWord + line.Substring(m.Index + m.Length);
        }

        /// <summary>
        /// Matches only the opening tag, with an id made of lowercase letters, digits and hyphens.
        /// </summary>
        static readonly Regex GemLink = new Regex("<link=\"gem:([a-z0-9\\-]+)\">", RegexOptions.CultureInvariant);

        internal static string Line(GemDef d, int level)
        {
            // Registers the gem's wiki entry first, so the link in this line can be resolved.
            Wiki.Ensure("gem:" + d.Id, GemCatalog.Name(d), GemCatalog.Describe(d, level, false));
            string line = string.Format(L.Id("gem.grant.item", "<link=\"grants-skill\">Grants skill</link>: {0}"), "<link=\"gem:" + d.Id + "\">" + GemCatalog.Name(d) + "</link>");
            return Decorate(d, line, level);
        }

        public static string Line(Stat s, int level) =>
            Decorate(s, StatText.FlagText(s), level);
    }
}
