/*
 * Keeps a registry of weapon kinds added by other mods. Add checks a Def and files it in a list
 * and two lookup maps: by id, ignoring case, and by item prefab, matched exactly. Bind ties more
 * prefabs to a kind later, and the Find and Of lookups turn ids, enum values and items back into
 * the Def. Each kind's WeaponKind and Subject values come from its place in the list, so the list
 * only grows and entries never move. Generation rises with every change, and the other helpers
 * find heirs of built-in kinds and join localized names.
 */
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using UnityEngine;
using Selnotix.Api;

namespace PassiveTree
{
    /// <summary>
    /// Kinds of weapons added by other mods. They sit from FirstKind on, Max of them at most.
    /// </summary>
    public static class CustomKinds
    {
        /// <summary>
        /// Added kinds take WeaponKind values 1000 to 1063 and Subject values 448 to 511, which are
        /// exactly the ranges the two IsCustom overloads test.
        /// </summary>
        public const int FirstKind = 1000;
        public const int FirstSubject = 448;
        public const int Max = 64;

        public sealed class Def
        {
            public string Id;

            internal Selnotix.Api.WeaponSkillGemArt SkillGemArt;

            internal readonly System.Collections.Generic.Dictionary<string, Selnotix.Api.WeaponSkillGemArt> SkillGemArtByItem
                = new System.Collections.Generic.Dictionary<string, Selnotix.Api.WeaponSkillGemArt>(System.StringComparer.Ordinal);

            /// <summary>
            /// Keys are language names with case ignored. Add requires an "english" entry with a
            /// name, and WordsOf falls back to it one part at a time.
            /// </summary>
            public readonly Dictionary<string, Words> Texts = new Dictionary<string, Words>(System.StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Prefabs listed here before Add are mapped by Add; those tied on later come through
            /// Bind.
            /// </summary>
            public readonly HashSet<string> Prefabs = new HashSet<string>(System.StringComparer.Ordinal);
            public readonly HashSet<string> Gems = new HashSet<string>(System.StringComparer.Ordinal);
            /// <summary>
            /// Both values hold only once Add has set Index: index 0 gives Kind 1000 and Subject
            /// 448, and index 5 gives Kind 1005 and Subject 453.
            /// </summary>
            public WeaponKind Kind => (WeaponKind)(FirstKind + Index);

            public Subject Subject => (Subject)(FirstSubject + Index);

            internal int Index;

            /// <summary>
            /// Add refuses an added kind here, so each of these is None or a built-in kind.
            /// </summary>
            public WeaponKind SkillsFrom;
            public WeaponKind BonusesFrom;

            public WeaponGroup Grip, Groups;

            public bool Explicit;

            public CombatCategory? Combat;

            public float? BaseCrit;

            internal bool ExtractSkillGems;
            internal bool? ExtractPrimarySkillGem;
            internal ImportedWeaponSkills.Options PrimarySkillGem;
            internal ImportedWeaponSkills.Options AlternateSkillGem;

            public string Sector; // one of Sectors
        }

        public sealed class Words
        {
            public string Name = "";
            public string Single = "";
            public string Adjective = "";
            public string With = "";
            public string Of = "";
        }

        /// <summary>
        /// A kind's position in this list is its Index, so the Of overloads can index the list
        /// directly after subtracting the base.
        /// </summary>
        static readonly List<Def> all = new List<Def>();
        static readonly Dictionary<string, Def> byId = new Dictionary<string, Def>(System.StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Def> byPrefab = new Dictionary<string, Def>(System.StringComparer.Ordinal);

        // The attributes a kind may lean on: one alone or a pair.
        public static readonly string[] Sectors = { "str", "dex", "int", "str-dex", "dex-int", "str-int" };

        /// <summary>Goes up with every change of the kinds, so the design can be rebuilt.</summary>
        public static int Generation { get; private set; }

        public static IReadOnlyList<Def> All => all;

        public static bool Any => all.Count > 0;

        /// <summary>Why not, or nothing.</summary>
        public static string Add(Def d)
        {
            // Checks run in order, and the first failure is returned with nothing changed. The
            // list, the maps and Generation are written only after every check passes.
            if (d == null || string.IsNullOrEmpty(d.Id)) return "no id";
            if (!d.Id.All(c => char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '-')) return "the id may hold only letters, digits, '.', '_' and '-'";
            // An id that parses as a built-in WeaponKind or Subject name, case ignored, is
            // refused, so a name never means both a built-in and an added kind.
            if (byId.ContainsKey(d.Id) || System.Enum.TryParse(d.Id, true, out WeaponKind _) || System.Enum.TryParse(d.Id, true, out Subject _)) return "the id is taken";
            if (all.Count >= Max) return "no room: " + Max + " kinds at most";
            if (!d.Texts.TryGetValue("english", out Words en) || string.IsNullOrEmpty(en.Name)) return "an English name is needed";
            if (d.Sector == null || System.Array.IndexOf(Sectors, d.Sector) < 0) return "the attributes are needed: one of " + string.Join(", ", Sectors);
            // Kinds take after PoV's own kinds, never after a kind another mod added.
            if (IsCustom(d.SkillsFrom) || IsCustom(d.BonusesFrom)) return "a kind takes after one of PoV's own kinds, not another mod's";
            // Every prefab is checked before anything is written, so a clash on one prefab leaves
            // no part of the kind registered.
            foreach (var prefab in d.Prefabs)
                if (byPrefab.TryGetValue(prefab, out var had)) return "the item " + prefab + " is already of kind " + had.Id;

            // With two kinds already added, the new one gets index 2, which gives Kind 1002 and
            // Subject 450.
            d.Index = all.Count;
            all.Add(d);
            byId[d.Id] = d;
            foreach (var prefab in d.Prefabs) byPrefab[prefab] = d;
            Generation++;
            GemWeapons.KindAdded();
            return null;
        }

        /// <summary>
        /// Binding a prefab to the kind it already has succeeds and still raises Generation.
        /// Binding it to a different kind is refused.
        /// </summary>
        public static string Bind(string prefab, string kind)
        {
            if (string.IsNullOrEmpty(prefab)) return "no item";
            var def = Find(kind);
            if (def == null) return "unknown weapon kind " + kind;
            if (byPrefab.TryGetValue(prefab, out var had) && had != def) return "the item " + prefab + " is already of kind " + had.Id;
            def.Prefabs.Add(prefab);
            byPrefab[prefab] = def;
            Generation++;
            return null;
        }

        /// <summary>The subject a name is meant: a kind added, or one of the built-in names.</summary>
        public static bool TryChip(string name, out Subject s)
        {
            // Added kinds are looked up first, by id with case ignored, before built-in Subject
            // names are tried.
            var def = Find(name);
            if (def != null) { s = def.Subject; return true; }

            // Never a number: a number in an effect is a value, not the chip it is written after.
            if (!string.IsNullOrEmpty(name) && !char.IsDigit(name[0]) && name[0] != '-' && System.Enum.TryParse(name, true, out s)) return true;

            s = Subject.None;
            return false;
        }

        public static Def Find(string id) => id != null && byId.TryGetValue(id, out var d) ? d : null;

        public static bool IsCustom(WeaponKind k) => (int)k >= FirstKind && (int)k < FirstKind + Max;

        public static bool IsCustom(Subject s) => (int)s >= FirstSubject && (int)s < FirstSubject + Max;

        /// <summary>
        /// 1003 maps back to slot 3. Anything below the base, or past the kinds added so far, gives
        /// null.
        /// </summary>
        public static Def Of(WeaponKind k)
        {
            int i = (int)k - FirstKind;
            return i < 0 || i >= all.Count ? null : all[i];
        }

        public static Def Of(Subject s)
        {
            int i = (int)s - FirstSubject;
            return i < 0 || i >= all.Count ? null : all[i];
        }

        /// <summary>The kind of an item: what is stamped on it, else what it is by prefab.</summary>
        public static Def Of(ItemDrop.ItemData item)
        {
            if (all.Count == 0 || item == null) return null;
            // A kind id stamped in the item's custom data wins over the prefab map. A stamp that
            // names no registered kind falls through to the drop prefab's name.
            if (item.m_customData != null && item.m_customData.TryGetValue("PathOfSelnotix.WeaponKind", out var id) && byId.TryGetValue(id, out var def)) return def;
            return (item.m_dropPrefab != null && byPrefab.TryGetValue(item.m_dropPrefab.name, out var byName)) ? byName : null;
        }

        /// <summary>The writing of a kind in the game's language, or else in English.</summary>
        public static Words WordsOf(Def d)
        {
            // This assumes d passed Add, which guarantees an English entry.
            var en = d.Texts["english"];
            // With no entry for the current language, the English Words object itself is returned.
            // Of alone gets no English fallback: a missing translation of it becomes "".
            if (!d.Texts.TryGetValue(L.CurrentLanguage(), out var own) || own == null) return en;
            // Any part untranslated comes out as the English word.
            return new Words
            {
                Name = Pick(own.Name, en.Name), Single = Pick(own.Single, en.Single), Adjective = Pick(own.Adjective, en.Adjective),
                With = Pick(own.With, en.With), Of = own.Of ?? ""
            };
        }

        /// <summary>
        /// Empty or null own text yields the English text, and null English text yields "", so the
        /// result is never null.
        /// </summary>
        static string Pick(string own, string english) => string.IsNullOrEmpty(own) ? english ?? "" : own;

        /// <summary>The kinds that bonuses written after <paramref name="chip"/> are of.</summary>
        public static List<Def> BonusHeirs(Subject chip)
        {
            var heirs = new List<Def>();
            if (all.Count == 0 || chip == Subject.None) return heirs;
            // A kind is an heir when the subject of its BonusesFrom kind equals chip, and kinds
            // with None are skipped. SkillHeirs runs the same test on SkillsFrom.
            foreach (var def in all) if (def.BonusesFrom != WeaponKind.None && Subjects.OfKind(def.BonusesFrom) == chip) heirs.Add(def);
            return heirs;
        }

        /// <summary>The kinds that get the skills of the kind <paramref name="chip"/> is of.</summary>
        public static List<Def> SkillHeirs(Subject chip)
        {
            var heirs = new List<Def>();
            if (all.Count == 0 || chip == Subject.None) return heirs;
            foreach (var def in all) if (def.SkillsFrom != WeaponKind.None && Subjects.OfKind(def.SkillsFrom) == chip) heirs.Add(def);
            return heirs;
        }

        /// <summary>Names of the kinds that get the skills of what <paramref name="chips"/> are of.</summary>
        public static List<string> SkillHeirNames(IEnumerable<Subject> chips)
        {
            var names = new List<string>();
            if (all.Count == 0 || chips == null) return names;
            // Chips are de-duplicated first, and names are kept in first-met order without
            // repeats. Two chips with shared heirs therefore list each name once.
            foreach (var chip in chips.Distinct())
                foreach (var d in SkillHeirs(chip))
                {
                    var n = WordsOf(d).Name;
                    if (n.Length > 0 && !names.Contains(n)) names.Add(n);
                }
            return names;
        }

        /// <summary>
        /// Example with "and" as the word: head "swords" and more ["axes", "clubs"] give "swords,
        /// axes and clubs". Null or empty more returns the head, with null becoming "".
        /// </summary>
        public static string AddNames(string head, List<string> more)
        {
            if (more == null || more.Count == 0) return head ?? "";
            var and = L.Id("ui.stats.and", "and");
            var all = new List<string>();
            if (!string.IsNullOrEmpty(head)) all.Add(head);
            all.AddRange(more);
            // Head and more are padded with spaces so "and" matches only as a whole word. So head
            // "swords and axes" with more ["clubs"] gives "swords and axes, clubs", while a head
            // like "sandals" does not match.
            if (all.Count == 1) return all[0];
            // A list that already ends in "and" just takes the extra names in, not a second 'and'.
            if (!string.IsNullOrEmpty(head) && (" " + head + " ").IndexOf(" " + and + " ", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return string.Join(", ", all.ToArray());
            return string.Join(", ", all.GetRange(0, all.Count - 1).ToArray()) + " " + and + " " + all[all.Count - 1];
        }

        /// <summary>
        /// Joins a head and further strings as "a, b and c". A further string that starts with
        /// the head's first word has that word taken off first.
        /// </summary>
        public static string JoinTails(string head, IEnumerable<string> more)
        {
            // Example: head "Damage with swords" with more ["Damage with axes", "Speed"] gives
            // "Damage with swords, with axes and Speed". The shared lead "Damage" is cut from the
            // second part only.
            var and = L.Id("ui.stats.and", "and");
            var parts = new List<string> { head };
            var lead = FirstWord(head);
            foreach (var m in more)
            {
                // Null or empty further strings are skipped. A head followed only by empties comes
                // back as it is.
                if (string.IsNullOrEmpty(m)) continue;
                var t = m;
                if (lead.Length > 0 && FirstWord(m) == lead && m.Length > lead.Length) t = m.Substring(lead.Length).TrimStart();
                parts.Add(t);
            }
            if (parts.Count == 1) return head;
            return string.Join(", ", parts.GetRange(0, parts.Count - 1).ToArray()) + " " + and + " " + parts[parts.Count - 1];
        }

        /// <summary>
        /// Returns the text before the first space. A string with no space, or one that starts with
        /// a space, gives "", which turns the trimming in JoinTails off.
        /// </summary>
        static string FirstWord(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var i = s.IndexOf(' ');
            return i > 0 ? s.Substring(0, i) : "";
        }
    }
}
