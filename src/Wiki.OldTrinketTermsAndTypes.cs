/*
 * Holds the trinket glossary entries and the small types the wiki uses: sections with lazily named
 * headings, glossary terms, search records and hits, and an arithmetic evaluator. A term's title,
 * search forms, long text and main text are looked up through L by ids built from its key, with
 * the English fields as fallbacks. Term.Read fills numeric placeholders from Tunables for a few
 * specific keys, and Term.Long and some Read results pass through Live. CalcParser evaluates
 * arithmetic by recursive descent and resolves named values through LiveNumber.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PassiveTree
{
    public static partial class Wiki
    {
        public sealed class Section
        {
            public string Key;
            public Func<string> Name;
            /// <summary>
            /// Name is called each time Shown is read, so the heading follows whatever Name
            /// currently returns; without Name the raw Key is shown.
            /// </summary>
            public string Shown => Name == null ? Key : Name();
            /// <summary>
            /// Starts as an empty array rather than null, so Keys can be enumerated without a null
            /// check unless it is reassigned.
            /// </summary>
            public string[] Keys = new string[0];
            public readonly List<Section> Subs = new List<Section>();
        }

        /// <summary>
        /// Each entry passes a key, an English title, English text and search forms, some of them
        /// Russian, to T; the key later builds localisation ids such as wiki.trinkets.title.
        /// </summary>
        private static void AddTrinketTerms()
        {
            Terms.Add(T("trinkets", "Trinkets", "Trinkets activate together when adrenaline reaches the sum of their individual requirements. Trinket potency scales their native numeric benefits and activation affixes. The bearer-only penalty does not weaken allied aura delivery.", new[] { "trinket", "trinkets", "тринкет", "тринкеты", "обереги" }));
            Terms.Add(T("trinket-auras", "Trinket auras", "Activated trinket effects and activation affixes affect nearby allies for their duration. Repeated aura delivery does not repeat instant effects. Auras do not reserve eitr.", new[] { "trinket auras", "ауры тринкетов" }));
            Terms.Add(T("linked-adrenaline", "Allied adrenaline", "Original adrenaline-generating actions of linked allies also grant adrenaline to the bearer. Allies keep their own gain. Transferred gains cannot be forwarded again; their multiplier is separate from other link effects.", new[] { "allied adrenaline", "адреналин союзников" }));
        }

        public class Term
        {
            public string Key;
            public string Title;
            public string Text;
            public string[] Forms;
            /// <summary>
            /// Title is the fallback when the localisation id has no entry.
            /// </summary>
            public string Shown => L.Id("wiki." + Key + ".title", Title);
            public string[] Said
            {
                get
                {
                    // An empty result, or one equal to the id itself, counts as no localised forms
                    // and gives null; otherwise the string is split on commas and each part is
                    // trimmed, so "a, b" becomes ["a", "b"].
                    var s = L.Id("wiki." + Key + ".forms", "");
                    if (string.IsNullOrEmpty(s) || s == "wiki." + Key + ".forms") return null;
                    var parts = s.Split(',');
                    for (int i = 0; i < parts.Length; i++) parts[i] = parts[i].Trim();
                    return parts;
                }
            }
            public string Long
            {
                get
                {
                    var id = "wiki." + Key + ".long";
                    // Falls back to the English text when the current language has no entry or an
                    // empty one; null when neither has text, otherwise the text goes through Live.
                    if (!L.TryId(id, out string s) || string.IsNullOrEmpty(s)) s = L.English(id);
                    return string.IsNullOrEmpty(s) ? null : Live(s);
                }
            }
            public string Read
            {
                get
                {
                    // Text is the fallback, and format items are filled with the invariant culture
                    // so decimals always use a dot.
                    var s = L.Id("wiki." + Key + ".text", Text);
                    var inv = CultureInfo.InvariantCulture;
                    // For recent the only placeholder gets the fixed value 3.
                    if (Key == "recent") return string.Format(inv, s, 3f);
                    if (Key == "companion-states") return string.Format(inv, s, Tunables.Of("companion.near.range"));
                    if (Key == "consecutive-hits") return string.Format(inv, s, Tunables.Of("consecutive.hits"));
                    // Reduction is stored as a fraction and shown as a percent, so 0.25 becomes
                    // 25; the four values fill placeholders 0 to 3 in that order.
                    if (Key == "fortification")
                        return string.Format(inv, s, Tunables.Of("fortification.reduction") * 100f, Tunables.Of("fortification.duration"),
                            Tunables.Of("fortification.limit"), Tunables.Of("fortification.cooldown"));
                    // Only target-distance and keys without a special case reach Live; the
                    // branches above return their formatted text unchanged.
                    return Live(Key == "target-distance"
                        ? string.Format(inv, s, Tunables.Of("target.near.range"), Tunables.Of("target.far.range"))
                        : s);
                }
            }
        }

        public struct Marked
        {
            public string Front;
            public List<KeyValuePair<int, int>> Spans;
            public int First;
            /// <summary>
            /// Count is 0 when Spans is null, so a result with no marks needs no list.
            /// </summary>
            public int Count => Spans?.Count ?? 0;
        }

        private sealed class SearchDoc
        {
            public Term Term;
            public string Title, Names, Plain, Folded;
            public int[] Map;
        }

        /// <summary>
        /// A single cursor i moves through the string: Sum handles + and -, Product handles * and
        /// /, and Atom handles parentheses, numbers and names, which gives the usual precedence
        /// with left-to-right grouping.
        /// </summary>
        private sealed class CalcParser
        {
            private readonly string s;
            private int i;

            public CalcParser(string text) { s = text; }
            /// <summary>
            /// True only once trailing spaces are skipped and the cursor is at the end, so leftover
            /// text after Sum can be detected.
            /// </summary>
            public bool Done { get { Skip(); return i >= s.Length; } }

            private void Skip() { while (i < s.Length && s[i] == ' ') i++; }
            /// <summary>
            /// Consumes c only when it is the next non-space character; otherwise the cursor stays
            /// just past the skipped spaces.
            /// </summary>
            private bool Eat(char c) { Skip(); if (i < s.Length && s[i] == c) { i++; return true; } return false; }

            /// <summary>
            /// Example: "2+3*4" gives Product 2, then + and Product 3*4 = 12, so 14; "8-2-1" loops
            /// left to right to 5.
            /// </summary>
            public float Sum()
            {
                float v = Product();
                for (;;)
                {
                    if (Eat('+')) v += Product();
                    else if (Eat('-')) v -= Product();
                    else return v;
                }
            }

            private float Product()
            {
                float v = Atom();
                for (;;)
                {
                    if (Eat('*')) v *= Atom();
                    else if (Eat('/')) v /= Atom();
                    else return v;
                }
            }

            private float Atom()
            {
                Skip();
                if (Eat('('))
                {
                    float v = Sum();
                    if (!Eat(')')) throw new FormatException();
                    return v;
                }
                // Reaching the end where an operand is expected, as in "2+", throws
                // FormatException.
                if (i >= s.Length) throw new FormatException();
                int start = i;
                // A leading minus is read as part of the number, so "2*-3" gives -6; in "2-3" the
                // minus has already been consumed by Sum.
                if (char.IsDigit(s[i]) || s[i] == '.' || s[i] == '-')
                {
                    if (s[i] == '-') i++;
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    return float.Parse(s.Substring(start, i - start), CultureInfo.InvariantCulture);
                }
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '.' || s[i] == '-')) i++;
                // Any other text is read as a name made of letters, digits, dots and hyphens and
                // is resolved by LiveNumber; an empty name, such as an unexpected symbol, or a
                // name LiveNumber rejects throws FormatException.
                if (start == i || !LiveNumber(s.Substring(start, i - start), out float live, out _))
                    throw new FormatException();
                return live;
            }
        }

        public sealed class SearchHit
        {
            public Term Term;
            public string[] Words;
            public string Preview;
        }
    }
}
