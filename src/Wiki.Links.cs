using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PassiveTree
{
    public static partial class Wiki
    {
        /// <summary>
        /// Appends six fixed guide entries to Terms, each with an empty forms array. Their keys
        /// contain no colon, so Unlisted and the search index both take them in.
        /// </summary>
        static void AddGuideTerms()
        {
            Terms.AddRange(new[]
            {
                T("outgoing-damage", "Outgoing damage calculation",
                    "How the damage of one hit is built: base damage, flat damage, conversion and gained-as-extra damage, increased damage, more multipliers, then the critical hit, the target layer and the target's resistances.",
                    System.Array.Empty<string>()),
                T("increased-more", "Increased and more",
                    "All increased percentages of a number add into one sum; more multipliers each multiply the result. An increase is worth less the more you already have, a more multiplier always keeps its full value.",
                    System.Array.Empty<string>()),
                T("damage-over-time", "Damage over time",
                    "Bleeding, burning and poison deal damage per second for a limited time. Their strength comes from the hit that applied them, with their own increased bonuses and damage over time multipliers on top.",
                    System.Array.Empty<string>()),
                T("incoming-damage", "Incoming damage calculation",
                    "The order in which a hit on you is reduced: dodge and evasion, enemy scaling, damage taken, explosion and passive resistances, block, gear resistances, armour, endurance, rune shield, then health.",
                    System.Array.Empty<string>()),
                T("level-scaling", "Level scaling",
                    "Every biome has a level, and so does every creature. Experience fades as you outlevel a biome, while enemy difficulty, stars and modifiers follow the biome and the world's difficulty preset.",
                    System.Array.Empty<string>()),
                T("crafting-basics", "Crafting basics",
                    "Workbench crafting makes an item and sets its quality; salvage, runes and the runic anvil then change it. Each item's rarity limits its random affixes.",
                    System.Array.Empty<string>()),
            });
        }

        /// The term a named value explains.
        public static string TermOfSource(string source)
        {
            // Outcomes are cached by source text even when no key is found.
            if (string.IsNullOrEmpty(source)) return null;
            string cached;
            if (termOfSource.TryGetValue(source, out cached)) return cached;
            // Runs only on a cache miss, before srcRx and srcByForm are read.
            PrepareSource();
            string key = null;
            // Only the first srcRx match is tried, lowercased invariantly. If that match is not a
            // known form, key stays null even when a later match would have been, and that null is
            // cached like any other outcome.
            Match m = srcRx.Match(source);
            Term term;
            if (m.Success && srcByForm.TryGetValue(m.Value.ToLowerInvariant(), out term))
                key = term.Key;
            termOfSource[source] = key;
            return key;
        }

        /// <summary>
        /// Null when the subject has no term mapped.
        /// </summary>
        public static string KeyOf(Subject s) { string key; return subjectTerm.TryGetValue(s, out key) ? key : null; }
        /// <summary>
        /// Returns the word unchanged when the key or word is empty or the key is not registered,
        /// so a link never points at a missing entry. For example, with "fire" registered,
        /// Wrap("fire", "Fire") gives &lt;link="fire"&gt;Fire&lt;/link&gt;.
        /// </summary>
        public static string Wrap(string key, string word) { return string.IsNullOrEmpty(key) || string.IsNullOrEmpty(word) || Find(key) == null ? word : "<link=\"" + key + "\">" + word + "</link>"; }
        public static string Wrap(Subject s, string word)
        {
            string key = KeyOf(s);
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(word) || Find(key) == null) return word;
            // When the subject's adjective occurs inside a longer label as a whole word (no letter
            // or digit on either side, case ignored), only that stretch is linked. For example,
            // adjective "fire" in "Fire damage" gives <link=…>Fire</link> damage. An adjective as
            // long as the word skips this path.
            string adjective = SubjectText.Adjective(s);
            if (adjective.Length > 0 && adjective.Length < word.Length)
            {
                Match stem = Regex.Match(word, "(?<![\\p{L}\\p{N}])" + Regex.Escape(adjective) + "(?![\\p{L}\\p{N}])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (stem.Success) return word.Substring(0, stem.Index) + Wrap(key, stem.Value) + word.Substring(stem.Index + stem.Length);
            }
            // Otherwise the first leadRx match's length is kept outside the link from the start of
            // the word. If leadRx fails or covers the whole word, the whole word is linked.
            Match lead = leadRx.Match(word);
            return !lead.Success || lead.Length >= word.Length ? Wrap(key, word) : word.Substring(0, lead.Length) + Wrap(key, word.Substring(lead.Length));
        }
        /// <summary>
        /// Prefers the form links Mark finds, or links already in the line. Only a line with no
        /// link at all falls back to linking the whole line to the term its source names.
        /// </summary>
        public static string Bind(string line, string source) {
            if (string.IsNullOrEmpty(line)) return line;
            string marked = Mark(line);
            if (marked.IndexOf("<link", StringComparison.Ordinal) >= 0) return marked;
            string key = TermOfSource(source);
            return key != null ? Wrap(key, line) : marked;
        }

        /// Reviewed encyclopedia text never has longest-name links mixed into it.
        public static string Article(Term term)
        {
            // A null term yields an empty article.
            if (term == null) return "";
            // Unreviewed text gets form links added by Mark. Either way, links back to the term
            // itself are then stripped, so an article never links to itself.
            return NoSelfLink(reviewedKeys.Contains(term.Key) ? term.Read : Mark(term.Read), term.Key);
        }
        /// <summary>
        /// Replaces each link for exactly this key with its inner text; links to other keys stay.
        /// The key is escaped so its characters match literally. The lazy group with Singleline
        /// ends at the first &lt;/link&gt;, even across newlines. With key "fire",
        /// &lt;link="fire"&gt;Fire&lt;/link&gt; becomes Fire.
        /// </summary>
        private static string NoSelfLink(string text, string key)
        {
            return Regex.Replace(text,
                "<link=\"" + Regex.Escape(key) + "\">(.*?)</link>", "$1",
                RegexOptions.Singleline);
        }

        /// An entry that any number of items may point at: one per profession, per
        /// reward perk, per guide calculation step. Looked up by its key, so it is
        /// registered once and reused, and linked text finds it like any other term.
        public static void Ensure(string key, string title, string text)
        {
            // Registration is by key, so calling again with the same key never adds a duplicate.
            Term t = Find(key);
            if (t != null)
            {
                // Generated entries follow the running game, a static keyed entry may have been
                // registered by an earlier character or by another caller.
                if (key.StartsWith("prof:", StringComparison.Ordinal)
                    || key.StartsWith("perk:", StringComparison.Ordinal)
                    || key.StartsWith("node:", StringComparison.Ordinal)
                    || key.StartsWith("opt:", StringComparison.Ordinal)) { t.Title = title; t.Text = text; }
                // Keys without one of those prefixes keep their first title and text; later calls
                // change nothing.
                return;
            }
            // Forms starts as an empty array. Prefixed keys contain a colon, which BuildSearch and
            // Unlisted both skip.
            Terms.Add(new Term { Key = key, Title = title, Text = text, Forms = new string[0] });
        }

        /// <summary>
        /// Splits the rich text at tagRx matches: every tag is copied verbatim, and each plain
        /// stretch between tags gets form links. A depth counter keeps text already inside a link
        /// untouched. In a &lt;link="x"&gt;b&lt;/link&gt; c, "a " and " c" are marked while "b" is
        /// copied as is.
        /// </summary>
        public static string Mark(string rich)
        {
            if (string.IsNullOrEmpty(rich)) return rich;
            // Must run before tagRx, rx and byForm are used.
            Prepare();
            StringBuilder sb = new StringBuilder(rich.Length + 64);
            int at = 0, linked = 0;
            foreach (Match m in tagRx.Matches(rich))
            {
                Append(sb, rich.Substring(at, m.Index - at), linked > 0);
                string t = m.Value.ToLowerInvariant();
                // Lowercasing first lets tags in any case change the depth; nested links raise it
                // further.
                if (t.StartsWith("<link")) linked++; else if (t == "</link>") linked--;
                sb.Append(m.Value);
                at = m.Index + m.Length;
            }
            // The tail after the last tag, or the whole string if it has no tags.
            Append(sb, rich.Substring(at), linked > 0);
            return sb.ToString();
        }
        private static void Append(StringBuilder sb, string plain, bool skip)
        {
            // Inside a link, or with nothing to scan, the text is appended unchanged.
            if (skip || plain.Length == 0) { sb.Append(plain); return; }
            // Each rx match becomes a link only if its invariant-lowercased text is a known form;
            // other matches pass through as they were.
            sb.Append(rx.Replace(plain, m =>
            {
                Term t;
                return byForm.TryGetValue(m.Value.ToLowerInvariant(), out t)
                    ? "<link=\"" + t.Key + "\">" + m.Value + "</link>" : m.Value;
            }));
        }

        // ───────────── the chapter list ─────────────

        private static Section Sub(string key, Func<string> name, params string[] keys)
        { return new Section { Key = key, Name = name, Keys = keys }; }
        /// <summary>
        /// Sub builds a leaf holding term keys, Group a chapter holding leaves. Unlisted and PathOf
        /// read Catalog exactly two levels deep, so keys on a Group itself are never looked at.
        /// </summary>
        private static Section Group(string key, Func<string> name, params Section[] subs)
        {
            Section g = new Section { Key = key, Name = name };
            g.Subs.AddRange(subs);
            return g;
        }

        /// Terms that no section of the catalog lists.
        public static IEnumerable<Term> Unlisted()
        {
            // Collects every key listed by any leaf. Terms are then kept only if they have no
            // colon and are not listed, sorted by shown name with current-culture case-insensitive
            // comparison.
            HashSet<string> listed = new HashSet<string>();
            foreach (Section a in Catalog) foreach (Section b in a.Subs) foreach (string k in b.Keys) listed.Add(k);
            return Terms.Where(t => t.Key.IndexOf(':') < 0 && !listed.Contains(t.Key)).OrderBy(t => t.Shown, StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// The label PathOf returns for a key no section lists.
        /// </summary>
        public static string OtherGroup { get { return L.Id("wiki.group.other", "Other terms"); } }

        /// <summary>
        /// Catalog order decides: the first leaf holding the key wins, giving "Chapter  /  Section"
        /// with two spaces on each side of the slash.
        /// </summary>
        public static string PathOf(string key)
        {
            foreach (Section a in Catalog)
                foreach (Section b in a.Subs)
                    if (Array.IndexOf(b.Keys, key) >= 0) return a.Shown + "  /  " + b.Shown;
            return OtherGroup;
        }

        /// <summary>
        /// The article, then the long text after a blank line. The long text only has self-links
        /// removed and never passes through Mark.
        /// </summary>
        public static string Full(Term term)
        {
            if (term == null) return "";
            string text = Article(term), long_ = term.Long;
            return string.IsNullOrEmpty(long_) ? text : text + "\n\n" + NoSelfLink(long_, term.Key);
        }

        // ───────────── finding things ─────────────

        private static string FoldChar(char c)
        {
            // Results are cached per character, so each distinct character is normalized only
            // once.
            string cached;
            if (foldedChars.TryGetValue(c, out cached)) return cached;
            // Surrogate halves must not be normalized on their own, every supplementary
            // character — Gothic, Elbasan, emoji — would otherwise finish as U+FFFD.
            string decomposed = char.IsSurrogate(c) ? c.ToString() : c.ToString().Normalize(NormalizationForm.FormD);
            // Decomposes to FormD, drops combining marks, lowercases, then maps a few letters by
            // hand. For example, 'é' becomes "e" + U+0301, the mark is dropped, and "e" is left. A
            // lone combining mark folds to an empty string, which adds nothing to a map.
            StringBuilder sb = new StringBuilder(decomposed.Length);
            foreach (char ch in decomposed)
            {
                System.Globalization.UnicodeCategory cat = char.GetUnicodeCategory(ch);
                if (cat == System.Globalization.UnicodeCategory.NonSpacingMark
                 || cat == System.Globalization.UnicodeCategory.EnclosingMark) continue;
                char lower = char.ToLowerInvariant(ch);
                sb.Append(lower == 'ı' || lower == 'İ' ? 'i'
                        : lower == 'ё' ? 'е'
                        : lower == 'đ' ? 'd' : lower == 'ß' ? 's' : lower);
            }
            // Stored before returning, so the cache and the result are the same string.
            foldedChars[c] = cached = sb.ToString();
            return cached;
        }
        /// Case folded and combining-mark free. One source position may emit several
        /// folded characters, so the two strings are not index aligned.
        public static string FoldSearch(string text)
        { int[] unused; return Fold(text, out unused); }
        /// <summary>
        /// map[k] is the source index of folded character k. One extra entry, text.Length, lets an
        /// exclusive end be mapped too. For example, "Ås" folds to "as" with map [0, 1, 2].
        /// </summary>
        private static string Fold(string text, out int[] map)
        {
            text = text ?? ""; StringBuilder sb = new StringBuilder(text.Length); List<int> at = new List<int>(text.Length + 1);
            for (int i = 0; i < text.Length; i++) { string f = FoldChar(text[i]); for (int n = 0; n < f.Length; n++) at.Add(i); sb.Append(f); }
            at.Add(text.Length); map = at.ToArray(); return sb.ToString();
        }
        /// <summary>
        /// Heading matches are removed first, then all other markup.
        /// </summary>
        private static string PlainOf(string rich)
        { return string.IsNullOrEmpty(rich) ? "" : markupRx.Replace(headingRx.Replace(rich, ""), ""); }

        /// <summary>
        /// Clearing docs forces BuildSearch to rebuild on the next search, even in the same
        /// language.
        /// </summary>
        public static void ForgetSearchIndex() { docs.Clear(); }
        /// <summary>
        /// Rebuilds only when the language changed or the index is empty. Shown, Read and Long may
        /// depend on the language.
        /// </summary>
        private static void BuildSearch()
        {
            string lang = L.CurrentLanguage();
            if (lang == searchLang && docs.Count > 0) return;
            searchLang = lang; docs.Clear();
            foreach (Term t in Terms)
            {
                // Keys with a colon are left out of search, as they are out of the unlisted list.
                if (t.Key.IndexOf(':') >= 0) continue;
                StringBuilder names = new StringBuilder();
                // Forms and spoken names are joined with leading spaces into one searchable names
                // string.
                foreach (string f in t.Forms ?? new string[0]) names.Append(' ').Append(f);
                if (t.Said != null) foreach (string s in t.Said) names.Append(' ').Append(s);
                string plain = PlainOf(t.Read);
                string long_ = PlainOf(t.Long);
                // Long text follows the read text after a blank line, the same layout Full uses.
                if (long_.Length > 0) plain = plain.Length > 0 ? plain + "\n\n" + long_ : long_;
                // Folded holds the text that hits are found in, and Map turns hit positions back
                // into Plain positions for previews.
                int[] at; string folded = Fold(plain, out at);
                docs.Add(new SearchDoc { Term = t, Title = FoldSearch(t.Shown), Names = FoldSearch(names.ToString()),
                    Plain = plain, Folded = folded, Map = at });
            }
        }
        /// <summary>
        /// Adds (start, exclusive end) pairs in folded coordinates for every occurrence,
        /// overlapping ones included since the scan restarts at at + 1. A boundary is judged only
        /// by the preceding character. For "campfire fire" and word "fire", the mid-word hit at 4
        /// is added, then dropped when the whole-word hit at 9 appears, leaving [(9, 13)].
        /// </summary>
        private static void Hits(string folded, string word, List<KeyValuePair<int, int>> into)
        {
            int begin = into.Count; bool whole = false;
            for (int at = folded.IndexOf(word, StringComparison.Ordinal); at >= 0; at = folded.IndexOf(word, at + 1, StringComparison.Ordinal))
            {
                // A whole-word hit beats every mid-word one, however often the latter occur.
                bool boundary = at == 0 || !char.IsLetterOrDigit(folded[at - 1]);
                // Only pairs added by this call are removed; earlier words' hits in the list stay.
                if (boundary && !whole) { whole = true; into.RemoveRange(begin, into.Count - begin); }
                if (boundary || !whole) into.Add(new KeyValuePair<int, int>(at, at + word.Length));
            }
        }
        /// <summary>
        /// Every query word must appear in the body, title or names for a term to match. Terms are
        /// sorted by league, then by body hit count (leagues 4 and 5 only), then by shown name, and
        /// at most limit are returned.
        /// </summary>
        public static List<SearchHit> Search(string query, int limit = 60)
        {
            string[] words = FoldSearch(query).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // A blank query returns nothing without building the index.
            if (words.Length == 0) return new List<SearchHit>();
            BuildSearch();
            string whole = string.Join(" ", words);
            var ranked = new List<(SearchDoc, int, int)>();
            var scratch = new List<KeyValuePair<int, int>>();
            foreach (SearchDoc d in docs)
            {
                bool caught = true; bool bounded = true; int rank = 0;
                foreach (string w in words)
                {
                    scratch.Clear(); Hits(d.Folded, w, scratch);
                    bool named = d.Title.IndexOf(w, StringComparison.Ordinal) >= 0 || d.Names.IndexOf(w, StringComparison.Ordinal) >= 0;
                    if (scratch.Count == 0 && !named) { caught = false; break; }
                    rank += scratch.Count;
                    // Hits lists whole-word hits first once any exist, so a mid-word first hit
                    // means this word has no whole-word hit in the body.
                    if (scratch.Count > 0 && scratch[0].Key > 0 && char.IsLetterOrDigit(d.Folded[scratch[0].Key - 1])) bounded = false;
                }
                if (!caught) continue;
                // 0 title equals the query, 1 title starts with it, 2 title holds every word, 3
                // title or names hold every word, 4 body hits all at word starts, 5 the rest.
                // Query "burning" against title "burning" lands in league 0.
                int league =
                    d.Title == whole ? 0
                  : d.Title.StartsWith(whole, StringComparison.Ordinal) ? 1
                  : words.All(w => d.Title.IndexOf(w, StringComparison.Ordinal) >= 0) ? 2
                  : words.All(w => d.Title.IndexOf(w, StringComparison.Ordinal) >= 0 || d.Names.IndexOf(w, StringComparison.Ordinal) >= 0) ? 3
                  : bounded ? 4 : 5;
                // In leagues 0 to 3 rank is zeroed so ties sort by name only.
                ranked.Add((d, league, league >= 4 ? rank : 0));
            }
            return ranked
                .OrderBy(f => f.Item2).ThenByDescending(f => f.Item3).ThenBy(f => f.Item1.Term.Shown, StringComparer.CurrentCultureIgnoreCase)
                .Take(limit).Select(f => new SearchHit { Term = f.Item1.Term, Words = words, Preview = PreviewOf(f.Item1, words) }).ToList();
        }
        /// <summary>
        /// Uses the earliest hit of any query word, mapped from folded to plain positions. A term
        /// found only by its title or names has no body hit and previews its opening sentence.
        /// </summary>
        private static string PreviewOf(SearchDoc d, string[] words)
        {
            List<KeyValuePair<int, int>> hits = new List<KeyValuePair<int, int>>();
            foreach (string w in words) Hits(d.Folded, w, hits);
            if (hits.Count == 0) return Sentence(d.Plain, 0, 0);
            int earliest = 0;
            for (int i = 1; i < hits.Count; i++) if (hits[i].Key < hits[earliest].Key) earliest = i;
            return Sentence(d.Plain, d.Map[hits[earliest].Key], d.Map[hits[earliest].Value]);
        }
        private static bool SentenceStop(string s, int i)
        {
            // A stop needs whitespace or the end after it, so "3.5" does not end a sentence.
            return (s[i] == '.' || s[i] == '!' || s[i] == '?' || s[i] == '…') && (i + 1 >= s.Length || char.IsWhiteSpace(s[i + 1]));
        }
        /// The passage around a hit: the sentence it sits in, or a bounded window of it
        /// when that sentence is long.
        private static string Sentence(string plain, int from, int to)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            // Walks back to just after a newline or sentence stop, then skips leading whitespace
            // without passing the hit.
            int a = from;
            while (a > 0 && plain[a - 1] != '\n' && !SentenceStop(plain, a - 1)) a--;
            while (a < from && char.IsWhiteSpace(plain[a])) a++;
            // Walks forward at least past the hit's end, then stops after the first sentence stop
            // or at a newline; the stop character stays in the passage.
            int b = to;
            while (b < plain.Length && plain[b] != '\n' && (b <= to || !SentenceStop(plain, b - 1))) b++;
            string lead = "", final = "";
            // When the sentence is longer than PreviewMax, the window starts PreviewLead before
            // the hit, moved forward to the next word start and marked with a leading ellipsis. It
            // ends near PreviewMax past that start but never before the hit's end.
            if (b - a > PreviewMax)
            {
                int start = a;
                if (from - a > PreviewLead) { start = from - PreviewLead; while (start < from && !char.IsWhiteSpace(plain[start])) start++; while (start < from && char.IsWhiteSpace(plain[start])) start++; lead = "…"; }
                int end = Math.Min(b, Math.Max(to, start + PreviewMax));
                // The cut backs off to whitespace so no word is split, but never into the hit; an
                // ellipsis marks the cut.
                if (end < b) { int cut = end; while (cut > to && !char.IsWhiteSpace(plain[cut - 1])) cut--; if (cut > to) end = cut; final = "…"; }
                a = start; b = end;
            }
            // Runs of whitespace, newlines included, collapse to single spaces.
            return lead + Regex.Replace(plain.Substring(a, b - a).Trim(), "\\s+", " ") + final;
        }

        /// The rich text with every stretch that hits <paramref name="words"/> coloured,
        /// leaving out hits that begin before <paramref name="from"/>.
        public static Marked MarkWords(string rich, string[] words, int from = 0)
        {
            // Returned unchanged, with no spans and First -1, for empty input, no words, or no
            // hits at or after from.
            Marked clear = new Marked { Front = rich ?? "", Spans = new List<KeyValuePair<int, int>>(), First = -1 };
            if (string.IsNullOrEmpty(rich) || words == null || words.Length == 0) return clear;
            // The words are looked for in the text with the markup lifted out; the tags go back
            // in unchanged around the coloured stretches.
            MatchCollection tags = markupRx.Matches(rich);
            // from is an offset in the rich text, and skip converts it to flat text. For
            // "<b>ab</b>cd" with from 5, "ab" lies before offset 5, so skip is 2 and hits starting
            // in "ab" are dropped.
            StringBuilder flat = new StringBuilder(rich.Length); int skip = 0;
            void Take(int a, int w) { flat.Append(rich, a, w - a); skip += Math.Max(0, Math.Min(w, from) - a); }
            int d = 0; foreach (Match t in tags) { Take(d, t.Index); d = t.Index + t.Length; } Take(d, rich.Length);
            // map turns folded positions into flat ones, so hits, spans and First are all
            // flat-text offsets.
            string folded = Fold(flat.ToString(), out int[] map);
            var hits = new List<KeyValuePair<int, int>>();
            foreach (string w in words) Hits(folded, w, hits);
            var spans = new List<KeyValuePair<int, int>>();   // a long phrase lapping another yields one run
            foreach (var h in hits.OrderBy(h => h.Key))
            {
                int s = map[h.Key], e = map[h.Value];
                if (s < skip) continue;
                // A hit starting at or before the last span's end joins it. For example, (0, 4)
                // and (3, 8) merge into (0, 8), and (0, 4) and (4, 6) merge into (0, 6).
                if (spans.Count > 0 && s <= spans[spans.Count - 1].Value)
                {
                    if (e > spans[spans.Count - 1].Value) spans[spans.Count - 1] = new KeyValuePair<int, int>(spans[spans.Count - 1].Key, e);
                    continue;
                }
                spans.Add(new KeyValuePair<int, int>(s, e));
            }
            if (spans.Count == 0) return clear;
            const string open = "<color=#1B1305>", close = "</color>";
            StringBuilder inserted = new StringBuilder(rich.Length + spans.Count * 24);
            // span and flatAt are shared by every Run call, so Run must be called in rich-text
            // order, as the pass below does.
            int span = 0, flatAt = 0;
            void Run(int a, int w)   // the rich text from a up to w, colouring any words inside it
            {
                // Text between tags maps one to one onto flat text, so flatAt advances exactly as
                // far as a.
                int stop = flatAt + (w - a);
                while (a < w)
                {
                    while (span < spans.Count && spans[span].Value <= flatAt) span++;
                    bool inside = span < spans.Count && spans[span].Key <= flatAt;
                    // The piece ends at the stop, at the current span's end when inside one, or
                    // else at the next span's start.
                    int end = span >= spans.Count ? stop : Math.Min(stop, inside ? spans[span].Value : spans[span].Key);
                    int take = end - flatAt;
                    if (inside) inserted.Append(open);
                    inserted.Append(rich, a, take);
                    // Each coloured piece is closed before the next tag, and a span crossing a tag
                    // reopens after it, so tags stay balanced.
                    if (inside) inserted.Append(close);
                    a += take;
                    flatAt = end;
                }
            }
            // A second pass over the same tags, copying each one back between the coloured runs.
            d = 0;
            foreach (Match t in tags) { Run(d, t.Index); inserted.Append(t.Value); d = t.Index + t.Length; }
            Run(d, rich.Length);
            return new Marked { Front = inserted.ToString(), Spans = spans, First = spans[0].Key };
        }
    }
}
