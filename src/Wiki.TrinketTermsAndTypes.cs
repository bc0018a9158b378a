/*
 * Holds encyclopedia data and helpers: a term registry whose titles, alias forms, long texts and
 * body texts come from localisation lookups keyed "wiki.<Key>.…", with a few bodies filled with
 * tunable numbers before Live runs on them. It also has a small arithmetic parser over numeric
 * literals and named live values, a section tree, and search records and results that carry
 * highlight spans. AddTrinketTerms appends three entries to the shared Terms list, so the trinket
 * entries exist only after it has run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class Wiki
    {
        private static void AddTrinketTerms()
        {
            Terms.Add(T("trinkets", "Trinkets", "Trinkets activate together when adrenaline reaches the sum of their individual requirements. Trinket potency scales their native numeric benefits and activation affixes. The bearer-only penalty does not weaken allied aura delivery. Additional projectiles and ethereal projectiles do not generate adrenaline. Specialised trinket bases can roll affixes for their profile.", new[] { "trinket", "trinkets", "тринкет", "тринкеты", "обереги" }));
            Terms.Add(T("trinket-auras", "Trinket auras", "With «Trinkets become auras», activated trinket effects and activation affixes also affect allies within {trinket.aura-radius} m for their duration. Repeated aura delivery does not repeat instant effects. Auras do not reserve eitr.", new[] { "trinket auras", "ауры тринкетов" }));
            Terms.Add(T("linked-adrenaline", "Allied adrenaline", "Original adrenaline-generating actions of linked allies also grant adrenaline to the bearer. Allies keep their own gain. Transferred gains cannot be forwarded again; their multiplier is separate from other link effects.", new[] { "allied adrenaline", "адреналин союзников" }));
        }

        public class Term
        {
            public string Key;
            public string Title;
            public string Text;
            public string[] Forms;
            /// <summary>
            /// The hard-coded Title is passed along as the default for the lookup.
            /// </summary>
            public string Shown { get => L.Id("wiki." + Key + ".title", Title); }
            /// <summary>
            /// Forms arrive as one comma-separated string. An empty result, or one equal to the id
            /// itself, yields null rather than a one-item array, and each part is trimmed, so "a,
            /// b" gives {"a","b"}.
            /// </summary>
            public string[] Said { get { var f = L.Id("wiki." + Key + ".forms", ""); if (string.IsNullOrEmpty(f) || f == "wiki." + Key + ".forms") return null; var parts = f.Split(','); for (int i = 0; i < parts.Length; i++) parts[i] = parts[i].Trim(); return parts; }}
            /// <summary>
            /// Unlike Title and Text there is no inline default. When the first lookup fails or is
            /// empty, a second lookup of the same id is tried, and null means the term has no long
            /// text.
            /// </summary>
            public string Long { get { var id = "wiki." + Key + ".long"; if (!L.TryId(id, out var x) || string.IsNullOrEmpty(x)) x = L.English(id); return string.IsNullOrEmpty(x) ? null : Live(x); }}
            public string Read { get
            {
                var x = L.Id("wiki." + Key + ".text", Text);
                // Only these keys carry numbers, given in array order, and the fortification
                // reduction is multiplied by 100 first. Any other key leaves hold null, so its
                // text goes to Live without Numbered.
                object[] hold = Key == "recent" ? new object[] { 3f }
                    : Key == "companion-states" ? new object[] { Tunables.Of("companion.near.range") }
                    : Key == "consecutive-hits" ? new object[] { Tunables.Of("consecutive.hits") }
                    : Key == "fortification" ? new object[] { Tunables.Of("fortification.reduction") * 100f, Tunables.Of("fortification.duration"),
                        Tunables.Of("fortification.limit"), Tunables.Of("fortification.cooldown") }
                    : Key == "target-distance" ? new object[] { Tunables.Of("target.near.range"), Tunables.Of("target.far.range") }
                    : null;
                return Live(hold == null ? x : Numbered(x, hold));
            }}
        }

        /// <summary>
        /// Recursive-descent evaluator: Sum handles + and -, Product handles * and /, and Atom
        /// handles brackets, literals and names, so * binds tighter and each level folds left to
        /// right. For "2 + 3 * 4", Sum takes 2 from Product, eats '+', and the next Product returns
        /// 3*4 = 12, giving 14.
        /// </summary>
        private sealed class CalcParser
        {
            private readonly string s;
            private int i;
            public CalcParser(string text) { s = text; }
            /// <summary>
            /// Sum stops without error at the first character it cannot use, so callers check Done
            /// afterwards to catch trailing text such as the ")" left over in "1)".
            /// </summary>
            public bool Done { get { Skip(); return i >= s.Length; } }
            /// <summary>
            /// Only the plain space is skipped; a tab ends a term.
            /// </summary>
            private void Skip() { while (i < s.Length && s[i] == ' ') i++; }
            private bool Eat(char c) { Skip(); if (i < s.Length && s[i] == c) { i++; return true; } return false; }
            public float Sum()
            {
                var v = Product();
                while (true)
                {
                    if (Eat('+')) v += Product();
                    else if (Eat('-')) v -= Product();
                    else return v;
                }
            }
            private float Product()
            {
                var v = Atom();
                while (true)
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
                    var v = Sum();
                    if (!Eat(')')) throw new FormatException();
                    return v;
                }
                if (i >= s.Length) throw new FormatException();
                int start = i;
                // A leading '-' is read as part of the literal, so "-3" is one number. "5-3" still
                // subtracts, because the digit loop stops at the '-' and Sum eats it.
                if (char.IsDigit(s[i]) || s[i] == '.' || s[i] == '-')
                {
                    if (s[i] == '-') i++;
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    return float.Parse(s.Substring(start, i - start), CultureInfo.InvariantCulture);
                }
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '.' || s[i] == '-')) i++;
                // An empty name, such as a stray '%', or a name LiveNumber cannot resolve, throws
                // a FormatException, the same failure as a missing ')'.
                if (start == i || !LiveNumber(s.Substring(start, i - start), out var live, out _)) throw new FormatException();
                return live;
            }
        }

        /// <summary>
        /// Node of the section tree: Name, when set, supplies the display text lazily, otherwise
        /// Key is shown. Keys starts empty rather than null, and Subs holds the child sections.
        /// </summary>
        public sealed class Section
        {
            public string Key;
            public Func<string> Name;
            public string Shown { get => Name == null ? Key : Name(); }
            public string[] Keys = Array.Empty<string>();
            public readonly List<Section> Subs = new List<Section>();
        }

        private sealed class SearchDoc
        {
            public Term Term;
            public string Title, Names, Plain, Folded;
            public int[] Map;
        }

        public sealed class SearchHit
        {
            public Term Term;
            public string[] Words;
            public string Preview;
        }

        public struct Marked
        {
            public string Front;
            public List<KeyValuePair<int, int>> Spans;
            public int First;
            /// <summary>
            /// Zero when Spans is null, so a default Marked needs no list.
            /// </summary>
            public int Count => Spans?.Count ?? 0;
        }
    }
}
