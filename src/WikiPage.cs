/*
 * Stores the glossary's articles and turns mentions of terms in rich text into link tags. It also
 * runs a word search over the articles and colours the words it finds. Articles are added to the
 * shared Terms list, which Find, Mark, Article, Full and the search index all read. Mark and Bind
 * insert links, while Article and Full remove a term's links to itself. Search folds text to
 * lower-case letters without accents, keeps a map back to the original offsets, ranks the matches
 * and cuts a sentence preview around the earliest hit. Results are cached in termOfSource,
 * foldedChars and the per-language docs index; ForgetSearchIndex empties docs so the next search
 * rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PassiveTree
{
    public static partial class Wiki
    {
        /// <summary>
        /// Appends the general guide articles to Terms; each T call receives a key, a title and the
        /// article text.
        /// </summary>
        private static void AddGuideTerms()
        {
            // The incoming-damage text links to its own key, but Article and Full strip such
            // self-links before showing it.
            Terms.AddRange(new[]
            {
                T("outgoing-damage", "Outgoing damage calculation",
                  "How the damage of one hit is built: base damage, flat damage, conversion and gained-as-extra damage, increased damage, more multipliers, then the critical hit, the target layer and the target's resistances."),
                T("increased-more", "Increased and more",
                  "All increased percentages of a number add into one sum; more multipliers each multiply the result. An increase is worth less the more you already have, a more multiplier always keeps its full value."),
                T("damage-over-time", "Damage over time",
                  "Bleeding, burning and poison deal damage per second for a limited time. Their strength comes from the hit that applied them, with their own increased bonuses and damage over time multipliers on top."),
                T("incoming-damage", "Incoming damage",
                  "Damage before any reduction, avoidance, block or absorption. A hit can have <link=\"incoming-damage\">incoming damage</link> even if it costs no health."),
                T("level-scaling", "Level scaling",
                  "Every biome has a level, and so does every creature. Experience fades as you outlevel a biome, while enemy difficulty, stars and modifiers follow the biome and the world's difficulty preset."),
                T("crafting-basics", "Crafting basics",
                  "Workbench crafting makes an item and sets its quality; salvage, runes and the runic anvil then change it. Each item's rarity limits its random affixes.")
            });
        }

        /// <summary>
        /// Adds the melee attack gem articles; each text keeps its {gem...} placeholders exactly as
        /// written.
        /// </summary>
        private static void AddMeleeBTerms()
        {
            // The strings after the text are further spellings of the name, English and Russian
            // inflected forms included.
            Terms.Add(T("quake", "Quake", "An attack gem for clubs: a ground slam whose <link=\"aftershock\">aftershock</link> always erupts {gem.tech-quake.delay} s later, {gem.tech-quake.size} times as wide, for {gem.tech-quake.aftershock} of the weapon's damage (the slam itself deals {gem.tech-quake.slam}). Aftershock chance rows overflow into a second aftershock, never more than two. A ring on the ground shows where it comes; allies see it dimmer.", "quake", "quakes", "землетрясение", "землетрясения", "землетрясением"));
            Terms.Add(T("rending-line", "Rending Line", "An attack gem for clubs and pickaxes: the attack sends a ridge of rock {gem.tech-rending-line.length} m along the ground, striking everything on the line once for {gem.tech-rending-line.ridge} of the weapon's damage; where it ends it bursts for {gem.tech-rending-line.burst} within {gem.tech-rending-line.radius} m. A club slams at its feet to start it, a pickaxe keeps its own swing. The ridge stops at a wall or a cliff; range rows lengthen it.", "rending line", "разлом", "разлома", "разломом"));
            Terms.Add(T("bonebreaker", "Bonebreaker", "An attack gem for clubs: the club's own swings build up more <link=\"stagger\">stagger</link>, and the blow that staggers an enemy (or lands on one already staggered) shatters him - everything within {gem.tech-bonebreaker.radius} m of him takes {gem.tech-bonebreaker.burst} of the weapon's damage, the bearer included for {gem.tech-bonebreaker.self} of that burst. That share is a hit the bearer takes: it triggers his effects on being hit, rage included, and his <link=\"shield\">rune shield</link> absorbs it.", "bonebreaker", "костолом", "костолома", "костоломом"));
            Terms.Add(T("polevault", "Polevault", "An attack gem for polearms: it vaults the bearer to the aimed point within {gem.tech-polevault.range} m and lands with the polearm's whole-circle sweep for {gem.tech-polevault.share} of its damage. A ring flashes on the ground at the touch-down. Range rows lengthen the vault; staggered enemies take more from the landing.", "polevault", "прыжок с древком", "прыжка с древком", "прыжком с древком"));
            Terms.Add(T("thunder-thrust", "Thunder Thrust", "An attack gem for polearms: the thrusts stay the weapon's own, and the last thrust of the combo bursts from the tip in an instant cone {gem.tech-thunder-thrust.length} m long and {gem.tech-thunder-thrust.angle} degrees wide along the ground, striking everything in it at once for {gem.tech-thunder-thrust.burst} of the weapon's damage, in the colour of its largest kind of damage. Not a projectile: nothing flies.", "thunder thrust", "громовой выпад", "громового выпада", "громовым выпадом"));
            Terms.Add(T("gale", "Gale", "An attack gem for polearms and fists: a gust in a cone {gem.tech-gale.length} m long and {gem.tech-gale.angle} degrees wide. Every enemy in it takes {gem.tech-gale.share} of the weapon's damage, is pushed {gem.tech-gale.push} times harder than the weapon pushes and builds up {gem.tech-gale.stagger} more stagger; allies in the gust stop burning. The only skill with white wind streaks and no damage colour.", "gale", "порыв", "порыва", "порывом"));
            Terms.Add(T("javelin-burst", "Javelin Burst", "An attack gem for spears: it throws an <link=\"ethereal\">ethereal</link> copy of the spear, the real one staying in hand. The copy flies at {gem.tech-javelin-burst.speed} m/s nearly straight over {gem.tech-javelin-burst.range} m, then falls, sticks into the first enemy or surface for {gem.tech-javelin-burst.stick} of the spear's damage, pulses, and {gem.tech-javelin-burst.fuse} s later bursts for {gem.tech-javelin-burst.burst} of the spear's damage within {gem.tech-javelin-burst.radius} m, drawn in the colour of the spear's largest kind of damage. Projectile pierce rows let it pass through that many enemies before it sticks.", "javelin burst", "взрывной дротик", "взрывного дротика", "взрывным дротиком"));
            Terms.Add(T("rapid-thrusts", "Rapid Thrusts", "An attack gem for spears: while held, a series of {gem.tech-rapid-thrusts.count} quick thrusts at ×{gem.tech-rapid-thrusts.speed} speed, each for {gem.tech-rapid-thrusts.share} of the spear's damage and {gem.tech-rapid-thrusts.cost} of its stamina. The last thrust plays at ×{gem.tech-rapid-thrusts.last-speed}, deals {gem.tech-rapid-thrusts.final}, bursts within {gem.tech-rapid-thrusts.burst} m of the target and <link=\"impale\">impales</link> him for sure. Combo limit rows over the skill add thrusts; the blows are <link=\"channeling\">channelled</link>. Letting go ends the series.", "rapid thrusts", "серия уколов", "серии уколов", "серией уколов"));
            // No spellings follow this text, so only the key and title name this term here.
            Terms.Add(T("heavy-strike", "Mighty Blow", "A skill gem with no weapon of its own: the attack of whatever is in your hands - any weapon, or bare fists - becomes a mighty blow for {gem.tech-heavy-strike.share} of the weapon's damage with ×{gem.tech-heavy-strike.stagger} <link=\"stagger\">stagger</link>, at ×{gem.tech-heavy-strike.speed} speed and for {gem.tech-heavy-strike.cost} of the attack's stamina. It is the first skill gem of every character: the first-gems lesson cuts it, puts it on the board and on a <link=\"skill-buttons\">skill button</link>."));
            Terms.Add(T("disengage", "Disengage", "An attack gem for spears: it shoves every enemy in a cone {gem.tech-disengage.length} m long and {gem.tech-disengage.angle} degrees wide for {gem.tech-disengage.share} of the spear's damage, pushing {gem.tech-disengage.push} times harder, and hops the bearer {gem.tech-disengage.hop} m back. It costs the thrust's stamina ×{gem.tech-disengage.cost} and rests {gem.tech-disengage.rest} s between hops; range rows lengthen the hop.", "disengage", "отскок", "отскока", "отскоком"));
        }

        /// <summary>
        /// Returns the key of the first term whose form srcRx finds in source, or null. The answer
        /// is cached per source string, and null answers are cached too.
        /// </summary>
        public static string TermOfSource(string source)
        {
            // Null or empty sources return null and are never cached.
            if (string.IsNullOrEmpty(source))
                return null;
            if (termOfSource.TryGetValue(source, out string seen))
                return seen;
            // Makes sure srcRx and srcByForm are ready before the first lookup.
            PrepareSource();
            string term = null;
            Match m = srcRx.Match(source);
            // Only the first match is tried and it is lowercased, so srcByForm is keyed by
            // lower-case forms; a first match with no entry gives null even if later words would
            // match.
            if (m.Success && srcByForm.TryGetValue(m.Value.ToLowerInvariant(), out Term hit))
                term = hit.Key;
            // A repeated call with the same source skips the regex entirely.
            termOfSource[source] = term;
            return term;
        }

        /// <summary>
        /// Looks up the term key registered for a subject in subjectTerm; subjects with no entry
        /// give null.
        /// </summary>
        public static string KeyOf(Subject s)
        {
            if (!subjectTerm.TryGetValue(s, out string key))
                return null;
            return key;
        }

        /// <summary>
        /// Links the word only when Find resolves the key, so unknown keys leave the text plain.
        /// The tag keeps the key as passed, even an alias that Find maps to another term.
        /// </summary>
        public static string Wrap(string key, string word)
        {
            if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(word) && Find(key) != null)
                return "<link=\"" + key + "\">" + word + "</link>";
            return word;
        }

        /// <summary>
        /// Links only part of the subject's label when it can. The label is returned unchanged when
        /// the subject has no key or its term is missing.
        /// </summary>
        public static string Wrap(Subject s, string word)
        {
            string key = KeyOf(s);
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(word) || Find(key) == null)
                return word;
            // A non-empty adjective shorter than the word is searched as a whole word, ignoring
            // case. For example, with adjective "frost", "Frost damage" becomes
            // "<link=…>Frost</link> damage".
            string adjective = SubjectText.Adjective(s);
            if (adjective.Length > 0 && adjective.Length < word.Length)
            {
                // The lookarounds reject a letter or digit on either side, so the adjective inside
                // a longer word does not count.
                Match found = Regex.Match(word,
                    @"(?<![\p{L}\p{N}])" + Regex.Escape(adjective) + @"(?![\p{L}\p{N}])",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (found.Success)
                    return word.Substring(0, found.Index) + Wrap(key, found.Value) + word.Substring(found.Index + found.Length);
            }
            // Otherwise any prefix matched by leadRx stays outside the link and only the rest is
            // wrapped. When there is no prefix, or the prefix covers the whole word, the whole
            // word is wrapped.
            Match lead = leadRx.Match(word);
            if (!lead.Success || lead.Length >= word.Length)
                return Wrap(key, word);
            return word.Substring(0, lead.Length) + Wrap(key, word.Substring(lead.Length));
        }

        /// <summary>
        /// Puts links into one line of text, using the line's source as a fallback.
        /// </summary>
        public static string Bind(string line, string source)
        {
            if (string.IsNullOrEmpty(line))
                return line;
            string marked = Mark(line);
            // Returns the marked text if it holds any link, whether the link was already in the
            // line or was added by Mark. The source's term is used only when nothing inside the
            // line was linked.
            if (marked.IndexOf("<link", StringComparison.Ordinal) >= 0)
                return marked;
            // The fallback wraps the whole line, not a single word, in the source term's link.
            string key = TermOfSource(source);
            if (key != null)
                return Wrap(key, line);
            return marked;
        }

        /// <summary>
        /// Resolves a key to its term, mapping aliases first; the search is linear, and the first
        /// term with an equal key wins.
        /// </summary>
        public static Term Find(string key)
        {
            // The three attribute keys are mapped through StatText to another term key before the
            // search.
            if (key == "might" || key == "finesse" || key == "spirit")
            {
                Stat attribute = key == "might" ? Stat.Might : key == "finesse" ? Stat.Finesse : Stat.Spirit;
                key = StatText.AttrTerm(StatText.Seen(attribute));
            }
            // "bare-hands" is looked up as "unarmed"; any other key is compared exactly.
            return Terms.Find(t => t.Key == (key == "bare-hands" ? "unarmed" : key));
        }

        /// <summary>
        /// Gives an empty string for null. Keys in reviewedKeys keep their text as written, while
        /// every other text is passed through Mark to gain automatic links.
        /// </summary>
        public static string Article(Term term)
        {
            if (term == null)
                return "";
            // Self-links are removed last, so Mark cannot add back a link to the term being read.
            return NoSelfLink(reviewedKeys.Contains(term.Key) ? term.Read : Mark(term.Read), term.Key);
        }

        /// <summary>
        /// Replaces each link to the given key with its inner text, leaving links to other keys in
        /// place. For example, &lt;link="gale"&gt;gale&lt;/link&gt; becomes gale when the key is
        /// gale.
        /// </summary>
        private static string NoSelfLink(string text, string key)
        {
            // The lazy group plus Singleline keep each replacement within one link, even when that
            // link's text spans lines.
            return Regex.Replace(text, "<link=\"" + Regex.Escape(key) + "\">(.*?)</link>", "$1", RegexOptions.Singleline);
        }

        /// <summary>
        /// Adds a term only when Find finds none; an existing term is overwritten only if its key
        /// carries one of the prefixes below.
        /// </summary>
        public static void Ensure(string key, string title, string text)
        {
            Term existing = Find(key);
            if (existing != null)
            {
                // Existing terms keyed with prof:, perk:, node: or opt: get the new title and
                // text. Existing terms with other keys keep theirs, and so do keys that Find
                // resolves through an alias.
                if (key.StartsWith("prof:", StringComparison.Ordinal) || key.StartsWith("perk:", StringComparison.Ordinal) ||
                    key.StartsWith("node:", StringComparison.Ordinal) || key.StartsWith("opt:", StringComparison.Ordinal))
                {
                    existing.Title = title;
                    existing.Text = text;
                }
                return;
            }
            // New terms are created with an empty Forms array rather than null.
            Terms.Add(new Term { Key = key, Title = title, Text = text, Forms = new string[0] });
        }

        /// <summary>
        /// Adds links to every known term form found in plain text, leaving tags as they are and
        /// never linking text that is already inside a link.
        /// </summary>
        public static string Mark(string rich)
        {
            if (string.IsNullOrEmpty(rich))
                return rich;
            // Prepare has to run before tagRx, rx and byForm are used.
            Prepare();
            StringBuilder sb = new StringBuilder(rich.Length + 64);
            int at = 0;
            int depth = 0;
            // Each tag splits the text: the plain run before it is linked or copied, and then the
            // tag itself is copied unchanged.
            foreach (Match tag in tagRx.Matches(rich))
            {
                Append(sb, rich.Substring(at, tag.Index - at), depth > 0);
                string lower = tag.Value.ToLowerInvariant();
                // depth counts open links, so in "a <link=x>gale</link> quake" only "a " and "
                // quake" are scanned.
                if (lower.StartsWith("<link"))
                    depth++;
                else if (lower == "</link>")
                    depth--;
                sb.Append(tag.Value);
                at = tag.Index + tag.Length;
            }
            // The text after the last tag, or the whole string when there are no tags, gets the
            // same treatment.
            Append(sb, rich.Substring(at), depth > 0);
            return sb.ToString();
        }

        /// <summary>
        /// Copies plain text, wrapping each rx match whose lower-case form is in byForm in a link
        /// to that form's term. Matches with no entry stay as they are.
        /// </summary>
        private static void Append(StringBuilder sb, string plain, bool skip)
        {
            // Text inside an existing link, and empty text, is copied unchanged.
            if (skip || plain.Length == 0)
            {
                sb.Append(plain);
                return;
            }
            sb.Append(rx.Replace(plain, m =>
                byForm.TryGetValue(m.Value.ToLowerInvariant(), out Term t)
                    ? "<link=\"" + t.Key + "\">" + m.Value + "</link>"
                    : m.Value));
        }

        /// <summary>
        /// Builds a leaf section holding term keys. Because the name is a function, it is evaluated
        /// each time it is read rather than fixed here.
        /// </summary>
        private static Section Sub(string key, Func<string> name, params string[] keys)
        {
            return new Section { Key = key, Name = name, Keys = keys };
        }

        /// <summary>
        /// Builds a top-level section whose children are the given sub-sections.
        /// </summary>
        private static Section Group(string key, Func<string> name, params Section[] subs)
        {
            Section group = new Section { Key = key, Name = name };
            group.Subs.AddRange(subs);
            return group;
        }

        /// <summary>
        /// Lists the terms that no catalog sub-section names, sorted by their shown name.
        /// </summary>
        public static IEnumerable<Term> Unlisted()
        {
            HashSet<string> listed = new HashSet<string>();
            // Only keys held by the sub-sections, two levels down, count as listed.
            foreach (Section group in Catalog)
                foreach (Section sub in group.Subs)
                    foreach (string key in sub.Keys)
                        listed.Add(key);
            // Keys containing a colon are left out, so only plain keys can appear here.
            return Terms.Where(t => t.Key.IndexOf(':') < 0 && !listed.Contains(t.Key))
                        .OrderBy(t => t.Shown, StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Label that PathOf returns for keys outside the catalog.
        /// </summary>
        public static string OtherGroup => L.Id("wiki.group.other", "Other terms");

        /// <summary>
        /// Returns the first group and sub-section holding the key, joined as "Group  /  Sub" with
        /// two spaces on each side of the slash.
        /// </summary>
        public static string PathOf(string key)
        {
            foreach (Section group in Catalog)
                foreach (Section sub in group.Subs)
                    if (Array.IndexOf(sub.Keys, key) >= 0)
                        return group.Shown + "  /  " + sub.Shown;
            return OtherGroup;
        }

        /// <summary>
        /// The article followed by the term's long text after a blank line. Self-links are removed
        /// from the long text, but Mark is not run on it. Null gives an empty string.
        /// </summary>
        public static string Full(Term term)
        {
            if (term == null)
                return "";
            string article = Article(term);
            string more = term.Long;
            if (!string.IsNullOrEmpty(more))
                return article + "\n\n" + NoSelfLink(more, term.Key);
            return article;
        }

        /// <summary>
        /// Folds one character for searching by removing accents and lowering case. The result may
        /// be several characters, or empty for a lone combining mark, and it is cached in
        /// foldedChars.
        /// </summary>
        private static string FoldChar(char c)
        {
            if (foldedChars.TryGetValue(c, out string known))
                return known;
            // Surrogate halves are kept as they are, because Normalize throws on a lone surrogate.
            string decomposed = char.IsSurrogate(c) ? c.ToString() : c.ToString().Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(decomposed.Length);
            foreach (char part in decomposed)
            {
                UnicodeCategory category = char.GetUnicodeCategory(part);
                // Canonical decomposition splits é into e plus a combining accent, and dropping
                // the marks leaves e.
                if (category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.EnclosingMark)
                    continue;
                char lower = char.ToLowerInvariant(part);
                char folded;
                // Dotless and dotted i, ё, đ and ß are mapped by hand to i, е, d and s; as a
                // result, "straße" folds to "strase".
                if (lower == '\u0131' || lower == '\u0130')
                    folded = 'i';
                else if (lower == '\u0451')
                    folded = '\u0435';
                else if (lower == 'đ')
                    folded = 'd';
                else if (lower == 'ß')
                    folded = 's';
                else
                    folded = lower;
                sb.Append(folded);
            }
            string result = sb.ToString();
            foldedChars[c] = result;
            return result;
        }

        /// <summary>
        /// The folded text alone, used for queries, titles and names, where no offset map is
        /// needed.
        /// </summary>
        public static string FoldSearch(string text)
        {
            return Fold(text, out _);
        }

        private static string Fold(string text, out int[] map)
        {
            text = text ?? "";
            StringBuilder sb = new StringBuilder(text.Length);
            List<int> positions = new List<int>(text.Length + 1);
            for (int i = 0; i < text.Length; i++)
            {
                string folded = FoldChar(text[i]);
                for (int k = 0; k < folded.Length; k++)
                    positions.Add(i);
                sb.Append(folded);
            }
            // The extra final entry maps an end offset equal to the folded length back to
            // text.Length, so a hit that ends the text can still be mapped back.
            positions.Add(text.Length);
            map = positions.ToArray();
            return sb.ToString();
        }

        /// <summary>
        /// Removes headingRx matches first and markupRx matches second, leaving text for the index
        /// and previews; null or empty input gives an empty string.
        /// </summary>
        private static string PlainOf(string rich)
        {
            if (!string.IsNullOrEmpty(rich))
                return markupRx.Replace(headingRx.Replace(rich, ""), "");
            return "";
        }

        /// <summary>
        /// An empty docs list makes the next BuildSearch rebuild the index, even if the language
        /// has not changed.
        /// </summary>
        public static void ForgetSearchIndex()
        {
            docs.Clear();
        }

        /// <summary>
        /// Builds one search document per plain-keyed term. Nothing is rebuilt while the language
        /// is unchanged and the index holds documents.
        /// </summary>
        private static void BuildSearch()
        {
            string lang = L.CurrentLanguage();
            if (lang == searchLang && docs.Count > 0)
                return;
            searchLang = lang;
            docs.Clear();
            foreach (Term term in Terms)
            {
                // Keys with a colon are not searchable, matching their absence from Unlisted.
                if (term.Key.IndexOf(':') >= 0)
                    continue;
                // The names text holds every form and every Said string, each after one space, so
                // substring tests find any of them.
                StringBuilder names = new StringBuilder();
                foreach (string form in term.Forms ?? new string[0])
                    names.Append(' ').Append(form);
                string[] said = term.Said;
                if (said != null)
                    foreach (string s in said)
                        names.Append(' ').Append(s);
                // Both the read text and the long text are indexed, separated by a blank line, so
                // the preview's sentence search does not run across from one to the other.
                string plain = PlainOf(term.Read);
                string more = PlainOf(term.Long);
                if (more.Length > 0)
                    plain = plain.Length > 0 ? plain + "\n\n" + more : more;
                // Plain is kept next to Folded and Map so hits found in folded text can be cut
                // from the readable text.
                string folded = Fold(plain, out int[] map);
                docs.Add(new SearchDoc
                {
                    Term = term,
                    Title = FoldSearch(term.Shown),
                    Names = FoldSearch(names.ToString()),
                    Plain = plain,
                    Folded = folded,
                    Map = map
                });
            }
        }

        /// <summary>
        /// Appends each ordinal occurrence of word in folded as a (start, end) pair. Occurrences
        /// that start a word win: once one is found, the mid-word pairs this call added are
        /// dropped, and later mid-word pairs are skipped.
        /// </summary>
        private static void Hits(string folded, string word, List<KeyValuePair<int, int>> into)
        {
            // Only pairs added in this call are ever removed, so callers can gather the hits for
            // several words in one list.
            int start = into.Count;
            bool wholeSeen = false;
            for (int i = folded.IndexOf(word, StringComparison.Ordinal); i >= 0; i = folded.IndexOf(word, i + 1, StringComparison.Ordinal))
            {
                // Only the start is checked, so "rag" counts as a word-start hit inside "rage".
                bool whole = i == 0 || !char.IsLetterOrDigit(folded[i - 1]);
                if (whole && !wholeSeen)
                {
                    wholeSeen = true;
                    // For "rage" in "storage, rage", the mid-word hit at 3 is added and then
                    // removed when the hit at 9 is found, which leaves only (9,13).
                    into.RemoveRange(start, into.Count - start);
                }
                if (whole || !wholeSeen)
                    into.Add(new KeyValuePair<int, int>(i, i + word.Length));
            }
        }

        /// <summary>
        /// Returns up to limit terms that contain every query word, each with its words and a
        /// preview, best matches first.
        /// </summary>
        public static List<SearchHit> Search(string query, int limit = 60)
        {
            // The query is folded the same way as the index, so "Été" and "ete" search the same; a
            // blank query returns an empty list without building the index.
            string[] words = FoldSearch(query).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return new List<SearchHit>();
            BuildSearch();
            // The words are joined again with single spaces, so extra spaces in the query do not
            // stop an exact title match.
            string phrase = string.Join(" ", words);
            List<(SearchDoc doc, int rank, int count)> ranked = new List<(SearchDoc doc, int rank, int count)>();
            List<KeyValuePair<int, int>> hits = new List<KeyValuePair<int, int>>();
            foreach (SearchDoc d in docs)
            {
                bool all = true;
                bool atWordStart = true;
                int count = 0;
                foreach (string w in words)
                {
                    hits.Clear();
                    Hits(d.Folded, w, hits);
                    // A word also counts if it appears anywhere in the title or names, even when
                    // the article text lacks it.
                    bool named = d.Title.IndexOf(w, StringComparison.Ordinal) >= 0 || d.Names.IndexOf(w, StringComparison.Ordinal) >= 0;
                    if (hits.Count == 0 && !named)
                    {
                        all = false;
                        break;
                    }
                    count += hits.Count;
                    // Hits keeps mid-word hits only when no word-start hit exists, so a mid-word
                    // first hit means the word never starts a word in the text.
                    if (hits.Count > 0 && hits[0].Key > 0 && char.IsLetterOrDigit(d.Folded[hits[0].Key - 1]))
                        atWordStart = false;
                }
                if (!all)
                    continue;
                // Rank 0 means the title equals the phrase, 1 that it starts with it, 2 that every
                // word is in the title, and 3 that every word is in the title or names. Text-only
                // matches rank 4 when every word starts a word, and 5 otherwise.
                int rank = d.Title == phrase ? 0
                    : d.Title.StartsWith(phrase, StringComparison.Ordinal) ? 1
                    : words.All(x => d.Title.IndexOf(x, StringComparison.Ordinal) >= 0) ? 2
                    : words.All(x => d.Title.IndexOf(x, StringComparison.Ordinal) >= 0 || d.Names.IndexOf(x, StringComparison.Ordinal) >= 0) ? 3
                    : atWordStart ? 4 : 5;
                // The hit count matters only for text-only matches; at ranks 0 to 3 it is set to
                // zero, so ties there are sorted by name.
                ranked.Add((d, rank, rank >= 4 ? count : 0));
            }
            // Sorted by rank, then by more hits, then by shown name ignoring case, before taking
            // the limit.
            return ranked.OrderBy(r => r.rank)
                         .ThenByDescending(r => r.count)
                         .ThenBy(r => r.doc.Term.Shown, StringComparer.CurrentCultureIgnoreCase)
                         .Take(limit)
                         .Select(r => new SearchHit { Term = r.doc.Term, Words = words, Preview = PreviewOf(r.doc, words) })
                         .ToList();
        }

        /// <summary>
        /// Builds a preview around the earliest hit of any query word, mapped back to offsets in
        /// the readable text.
        /// </summary>
        private static string PreviewOf(SearchDoc d, string[] words)
        {
            List<KeyValuePair<int, int>> hits = new List<KeyValuePair<int, int>>();
            foreach (string w in words)
                Hits(d.Folded, w, hits);
            // A term that matched only by title or names has no text hits, so its preview starts
            // at the first sentence.
            if (hits.Count == 0)
                return Sentence(d.Plain, 0, 0);
            // The strict comparison keeps the first pair found when two hits start at the same
            // place.
            int first = 0;
            for (int i = 1; i < hits.Count; i++)
                if (hits[i].Key < hits[first].Key)
                    first = i;
            return Sentence(d.Plain, d.Map[hits[first].Key], d.Map[hits[first].Value]);
        }

        /// <summary>
        /// True for ., !, ? or … followed by whitespace or the end, so the point in "3.5" does not
        /// end a sentence.
        /// </summary>
        private static bool SentenceStop(string s, int i)
        {
            return (s[i] == '.' || s[i] == '!' || s[i] == '?' || s[i] == '…') && (i + 1 >= s.Length || char.IsWhiteSpace(s[i + 1]));
        }

        /// <summary>
        /// Expands the span from..to to the sentence around it; a sentence ends at a newline or a
        /// stop. If it is longer than PreviewMax, it is trimmed to word edges and marked with
        /// ellipses.
        /// </summary>
        private static string Sentence(string plain, int from, int to)
        {
            if (string.IsNullOrEmpty(plain))
                return "";
            int start = from;
            // In "Fire burns. It spreads fast." with from at "spreads", start moves back until the
            // character before it is the stop after "burns".
            while (start > 0 && plain[start - 1] != '\n' && !SentenceStop(plain, start - 1))
                start--;
            // Leading spaces are skipped, but start never passes from.
            while (start < from && char.IsWhiteSpace(plain[start]))
                start++;
            int end = to;
            // The end always moves past to, then stops just after the first stop or before a
            // newline, so the example gives "It spreads fast.".
            while (end < plain.Length && plain[end] != '\n' && (end <= to || !SentenceStop(plain, end - 1)))
                end++;
            string before = "";
            string after = "";
            if (end - start > PreviewMax)
            {
                int cut = start;
                // The front is cut only when the match starts more than PreviewLead into the
                // sentence. The cut then moves forward to the next word start, never beyond from.
                if (from - start > PreviewLead)
                {
                    cut = from - PreviewLead;
                    while (cut < from && !char.IsWhiteSpace(plain[cut]))
                        cut++;
                    while (cut < from && char.IsWhiteSpace(plain[cut]))
                        cut++;
                    before = "…";
                }
                // The end never falls before to, so the whole match always stays in the preview.
                int stop = Math.Min(end, Math.Max(to, cut + PreviewMax));
                if (stop < end)
                {
                    int space = stop;
                    // The end moves back to a word boundary, but not into the match; if no
                    // boundary exists there, the hard cut is kept.
                    while (space > to && !char.IsWhiteSpace(plain[space - 1]))
                        space--;
                    if (space > to)
                        stop = space;
                    after = "…";
                }
                start = cut;
                end = stop;
            }
            // Trimmed, with each run of whitespace collapsed to one space, so newlines inside the
            // span become spaces.
            return before + Regex.Replace(plain.Substring(start, end - start).Trim(), @"\s+", " ") + after;
        }

        /// <summary>
        /// Colours every found query word in rich text while leaving its markup tags in place. Only
        /// hits at or after the rich-text offset from are coloured. Spans and First are offsets in
        /// the tag-free text.
        /// </summary>
        public static Marked MarkWords(string rich, string[] words, int from = 0)
        {
            // Returned when nothing is marked: the text unchanged, no spans and First set to -1.
            Marked none = new Marked { Front = rich ?? "", Spans = new List<KeyValuePair<int, int>>(), First = -1 };
            if (string.IsNullOrEmpty(rich) || words == null || words.Length == 0)
                return none;
            MatchCollection tags = markupRx.Matches(rich);
            StringBuilder flat = new StringBuilder(rich.Length);
            // Counts how many tag-free characters come before from, turning the rich offset into a
            // tag-free one.
            int skip = 0;
            // Copies one run of text between tags and adds the part of that run lying before from.
            // For example, with "<b>ab</b>cd" and from 10, the count comes to 3.
            void Take(int pos, int stop)
            {
                flat.Append(rich, pos, stop - pos);
                skip += Math.Max(0, Math.Min(stop, from) - pos);
            }
            int at = 0;
            foreach (Match tag in tags)
            {
                Take(at, tag.Index);
                at = tag.Index + tag.Length;
            }
            Take(at, rich.Length);
            // The tag-free text is folded the same way as the search, and map leads each folded
            // hit back to a tag-free offset.
            string folded = Fold(flat.ToString(), out int[] map);
            List<KeyValuePair<int, int>> found = new List<KeyValuePair<int, int>>();
            foreach (string w in words)
                Hits(folded, w, found);
            List<KeyValuePair<int, int>> spans = new List<KeyValuePair<int, int>>();
            foreach (KeyValuePair<int, int> hit in found.OrderBy(x => x.Key))
            {
                int spanStart = map[hit.Key];
                int spanEnd = map[hit.Value];
                // Hits that begin before from are dropped.
                if (spanStart < skip)
                    continue;
                // Sorted hits that overlap or touch the last span extend it, so each span is
                // coloured by one tag pair.
                if (spans.Count > 0 && spanStart <= spans[spans.Count - 1].Value)
                {
                    if (spanEnd > spans[spans.Count - 1].Value)
                        spans[spans.Count - 1] = new KeyValuePair<int, int>(spans[spans.Count - 1].Key, spanEnd);
                    continue;
                }
                spans.Add(new KeyValuePair<int, int>(spanStart, spanEnd));
            }
            if (spans.Count == 0)
                return none;
            string open = "<color=#1B1305>";
            string close = "</color>";
            StringBuilder front = new StringBuilder(rich.Length + spans.Count * 24);
            int span = 0;
            int flatAt = 0;
            // Copies a run of rich text while flatAt keeps pace with it in tag-free offsets.
            // Pieces inside a span are wrapped in colour tags, so a span that crosses a tag is
            // closed before the tag and opened again after it.
            void Run(int pos, int stop)
            {
                int flatStop = flatAt + (stop - pos);
                while (pos < stop)
                {
                    // Skips spans that end at or before the current position.
                    while (span < spans.Count && spans[span].Value <= flatAt)
                        span++;
                    bool inside = span < spans.Count && spans[span].Key <= flatAt;
                    // The next cut is the end of the current span, the start of the next span, or
                    // the end of the run, whichever comes first.
                    int next = span >= spans.Count ? flatStop : Math.Min(flatStop, inside ? spans[span].Value : spans[span].Key);
                    int length = next - flatAt;
                    if (inside)
                        front.Append(open);
                    front.Append(rich, pos, length);
                    if (inside)
                        front.Append(close);
                    pos += length;
                    flatAt = next;
                }
            }
            // If markupRx matches <b> and </b>, with one span (2,5), "ab<b>cdef</b>" comes out as
            // "ab<b><color=…>cde</color>f</b>".
            at = 0;
            foreach (Match tag in tags)
            {
                Run(at, tag.Index);
                front.Append(tag.Value);
                at = tag.Index + tag.Length;
            }
            Run(at, rich.Length);
            return new Marked { Front = front.ToString(), Spans = spans, First = spans[0].Key };
        }
    }
}
