/*
 * Builds the wordless text for a stat, for places where no number should show. Neutral accepts a
 * matched pattern phrase only when it contains no number, has no display-time preprocessing and
 * covers every subject on the mod. Fallback takes the stat's own format with its number
 * placeholder removed and puts any subject adjectives it lacks in front. Info, ScaleTip and Phrase
 * are plain data holders for the rest of the partial class.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>How stats read in mod text.</summary>
    public static partial class StatText
    {
        /// <summary>The neutral pattern phrase for a stat, kept only when it is a full reading
        /// with no number and nothing we preprocess at display time.</summary>
        private static string Neutral(Stat s, Mod m)
        {
            var pat = LegacyModules.Match(s, m.Overs);
            // Patterns that carry SureEn or FlatEn text are rejected, because those are the parts
            // preprocessed at display time.
            if (pat == null || pat.SureEn != null || pat.FlatEn != null) { return null; }
            // Placeholder tokens would show up as literal braces in a plain stat row.
            string body = LegacyModules.Template(pat);
            if (body.Contains("{0}") || body.Contains("{c}")) { return null; }

            // Each chip not owned by the subject must be recorded as one it implies; otherwise
            // the tooltip would say something broader than what the stat requires.
            foreach (var o in m.Overs)
            {
                // A subject in the pattern's own Chips is covered directly. Any other subject must
                // appear in Implies, and a null Implies list rejects every extra subject.
                if (System.Array.IndexOf(pat.Chips, o) >= 0) { continue; }
                if (pat.Implies == null || System.Array.IndexOf(pat.Implies, o) < 0) { return null; }
            }

            // The phrase is wrapped under the pattern's Wiki key when it has one, and under Own
            // otherwise.
            return pat.Wiki == null ? Wiki.Wrap(pat.Own, body) : Wiki.Wrap(pat.Wiki, body);
        }

        /// <summary>The stat's own format without its number, preceded by the adjective of
        /// each subject the format does not already name.</summary>
        private static string Fallback(Stat s, Mod m)
        {
            // Example: a format "{0} block chance" becomes "block chance" once the placeholder is
            // removed and the ends are trimmed.
            string fmt = L.Id("stat." + s.ToString() + ".fmt", FormatInfo(s).Item1).Replace("{0}", "").Trim();
            var words = new List<string>();
            if (m.Overs != null)
            {
                foreach (var o in m.Overs)
                {
                    string adj = SubjectText.Adjective(o);
                    // The case-insensitive check stops an adjective from being repeated when the
                    // format already names it. Empty adjectives add nothing.
                    if (adj.Length > 0 && fmt.IndexOf(adj, System.StringComparison.OrdinalIgnoreCase) < 0) { words.Add(adj); }
                }
            }
            words.Add(fmt);
            // Adjectives come first, in Overs order, then the format, joined by single spaces.
            // With null Overs the result is the format alone.
            return string.Join(" ", words);
        }

        private class Info
        {
            public string Fmt;
            public string Less;
            public bool Pct;
            public bool Flag;
            public bool Invert;
            public Info(string f, bool p, bool fl = false, bool inv = false) { Fmt = f; Pct = p; Flag = fl; Invert = inv; }
        }

        /// <summary>An on-demand breakdown: the final value plus each scaling term that drove it.</summary>
        public sealed class ScaleTip
        {
            public string Title;          // e.g. "Block chance"
            public string Value;          // e.g. "+8%" - the final number the player sees.
            public string Base;           // e.g. "+3%"
            public readonly List<KeyValuePair<string, string>> From = new List<KeyValuePair<string, string>>();   // name to "+x%"

            public void Add(string name, float v, bool pct)
            {
                // Contributions that are zero within float tolerance are left out of the
                // breakdown.
                if (Mathf.Approximately(v, 0f)) { return; }
                // The sign is written apart from the magnitude. For example, v = -2 with pct gives
                // "−" followed by Num(2, true).
                From.Add(new KeyValuePair<string, string>(name, (v >= 0 ? "+" : "−") + StatText.Num(Mathf.Abs(v), pct)));
            }
        }

        /// <summary>One stat rendered individually.</summary>
        private sealed class Phrase
        {
            public Stat Stat;
            public Subject[] Chips;
            public Form Form;
            public string Cond;
            public int Sign;
            public bool Shared;
            public string En;
            public AffixSource Src;
        }
    }
}
