using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace PassiveTree
{
    /// <summary>
    /// Translations of the mod's own strings. The files sit next to the DLL in Localization/ (english.txt,
    /// russian.txt, ...), or are embedded in the DLL. A translator's own file in the config folder is read on top.
    /// The lines are "source TAB translation"; '#' starts a comment.
    /// </summary>
    public static class L
    {
        private static readonly Dictionary<string, string> map = new Dictionary<string, string>();

        /// <summary>The keys that came from the translator's own file. These take precedence over the tree's strings.</summary>
        private static readonly HashSet<string> mine = new HashSet<string>();

        /// <summary>Strings that came with the tree, per language.</summary>
        private static readonly Dictionary<string, Dictionary<string, string>> fromTree =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The language the map currently holds. Empty means nothing is loaded yet, so the first
        /// EnsureLoaded always loads, and Reload clears it to force a new load.
        /// </summary>
        private static string loaded = "";

        /// <summary>Override language. Lowercase, empty = the game's own.</summary>
        public static string Force = "";

        /// <summary>When set, no translation is applied at all.</summary>
        public static bool Raw;
        /// <summary>Goes up each time the loaded strings change, so what caches translated text can tell.</summary>
        public static int Version;

        /// <summary>Prefix of an id key in the translation files.</summary>
        public const char IdMark = '@';

        public const string Folder = "Localization";

        /// <summary>
        /// Resolved once on first use and then kept, so a folder that appears later is not picked
        /// up.
        /// </summary>
        private static string dirFound;
        public static string Dir
        {
            get
            {
                if (dirFound == null) dirFound = FindDir();
                return dirFound;
            }
        }

        /// <summary>
        /// Where the translation files live. Looks in the loaded DLL's own folder, then one level up, then the
        /// plugins folder - and only accepts a folder whose english.txt carries our marker.
        /// </summary>
        private static string FindDir()
        {
            // Both lookups may throw outside the game. A failure leaves the string empty and that
            // source is skipped.
            string own = "", plugins = "";
            try { own = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ""; } catch { }
            try { plugins = BepInEx.Paths.PluginPath ?? ""; } catch { }
            var candidates = new List<string>();
            if (own.Length > 0)
            {
                candidates.Add(Path.Combine(own, Folder));
                candidates.Add(own);
                string up = Path.GetDirectoryName(own);
                if (!string.IsNullOrEmpty(up))
                {
                    candidates.Add(Path.Combine(up, Folder));
                    candidates.Add(Path.Combine(up, "PathOfSelnotix", Folder));
                }
            }
            if (plugins.Length > 0)
            {
                candidates.Add(Path.Combine(plugins, "PathOfSelnotix", Folder));
                candidates.Add(Path.Combine(plugins, Folder));
            }
            // The first candidate that holds our marked english.txt wins, so the order of the list
            // is the order of preference.
            foreach (string d in candidates)
                if (Ours(d))
                {
                    // Only a folder other than the usual one beside the DLL is logged.
                    if (own.Length > 0 && d != Path.Combine(own, Folder)) Plugin.Log?.LogInfo("Localization: translations found in " + d);
                    return d;
                }
            // Nothing matched. The usual path is still returned, so later file reads simply find
            // nothing and fall back to the embedded copy.
            return own.Length > 0 ? Path.Combine(own, Folder) : Folder;
        }
        private static bool Ours(string dir)
        {
            try
            {
                string f = Path.Combine(dir, "english.txt");
                if (!File.Exists(f)) return false;
                // The first line may start with a byte-order mark, which is stripped before the
                // marker is compared.
                using (var r = new StreamReader(f, Encoding.UTF8))
                    return (r.ReadLine() ?? "").TrimStart('\uFEFF').StartsWith("# Path of Selnotix", StringComparison.Ordinal);
            }
            catch { return false; }
        }

        /// <summary>
        /// The shipped translation: the file next to the DLL if it is there, otherwise the same file embedded in the DLL.
        /// </summary>
        private static string[] Shipped(string lang, out string from)
        {
            from = null;
            // A file beside the DLL wins over the embedded copy, so a shipped file can be edited
            // without rebuilding.
            try
            {
                string f = Path.Combine(Dir, lang + ".txt");
                if (File.Exists(f))
                {
                    from = f;
                    return File.ReadAllLines(f, Encoding.UTF8);
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("Не удалось прочитать перевод " + lang + ": " + e.Message); }
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("PassiveTree.loc." + lang + ".txt"))
                {
                    // No resource for this language. Null lets the caller fall back to English.
                    if (s == null) return null;
                    var lines = new List<string>();
                    using (var r = new StreamReader(s, Encoding.UTF8))
                        for (string l; (l = r.ReadLine()) != null;) lines.Add(l);
                    from = "DLL (" + lang + ")";
                    return lines.ToArray();
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("Не удалось прочитать вшитый перевод " + lang + ": " + e.Message); return null; }
        }
        /// <summary>
        /// Checks the same two places as Shipped, but without reading either one.
        /// </summary>
        private static bool HasShipped(string lang)
        {
            try
            {
                if (File.Exists(Path.Combine(Dir, lang + ".txt"))) return true;
                return Assembly.GetExecutingAssembly().GetManifestResourceInfo("PassiveTree.loc." + lang + ".txt") != null;
            }
            catch { return false; }
        }

        public static string UserDir
        {
            get
            {
                try
                {
                    string cfg = BepInEx.Paths.ConfigPath;
                    // Kept in the config folder rather than beside the DLL, so a mod update does
                    // not replace the translator's files.
                    return string.IsNullOrEmpty(cfg) ? "" : Path.Combine(cfg, "prirazo.pathofselnotix.translations");
                }
                catch { return ""; }
            }
        }
        public static string UserFile(string lang)
        {
            string d = UserDir;
            return d.Length == 0 ? "" : Path.Combine(d, lang + ".txt");
        }
        public static string CurrentLanguage()
        {
            // The forced language always wins. It is lowercased here, so setters need not do it.
            if (!string.IsNullOrEmpty(Force)) return Force.ToLowerInvariant();
            try
            {
                string lang = Localization.instance == null ? null : Localization.instance.GetSelectedLanguage();
                // No game localization yet (for example, early in start-up) or an empty answer
                // means English.
                return string.IsNullOrEmpty(lang) ? "english" : lang.ToLowerInvariant();
            }
            catch { return "english"; }
        }

        // Culture for number labels: the game's own language, not the Windows locale. Cached: they run every frame.
        private static CultureInfo numbersCulture = CultureInfo.InvariantCulture;
        private static string numbersLang = "";
        public static CultureInfo Numbers
        {
            get
            {
                string lang = CurrentLanguage();
                // The culture is rebuilt only when the language changes. Every other call returns
                // the cached value.
                if (lang != numbersLang) { numbersCulture = NumbersOf(lang); numbersLang = lang; }
                return numbersCulture;
            }
        }
        private static CultureInfo NumbersOf(string lang)
        {
            // A language not listed keeps the invariant culture.
            string culture;
            switch (lang)
            {
                case "russian":              culture = "ru-RU"; break;
                case "french":               culture = "fr-FR"; break;
                case "spanish":              culture = "es-ES"; break;
                case "portuguese_european":  culture = "pt-PT"; break;
                case "portuguese_brazilian": culture = "pt-BR"; break;
                case "german":               culture = "de-DE"; break;
                case "turkish":              culture = "tr-TR"; break;
                case "vietnamese":           culture = "vi-VN"; break;
                default:                     return CultureInfo.InvariantCulture;
            }
            // A culture the runtime does not have falls back to the invariant one instead of
            // throwing.
            try { return CultureInfo.GetCultureInfo(culture); } catch { return CultureInfo.InvariantCulture; }
        }

        public static void EnsureLoaded()
        {
            string lang = CurrentLanguage();
            // Called often. It does nothing until the language differs from the one already
            // loaded.
            if (lang == loaded) return;
            loaded = lang;
            Version++;
            map.Clear();
            mine.Clear();
            shownEnglish = null;

            // The shipped file for the language (or English), then the translator's own file from the config folder on top.
            if (lang == "russian" && !HasShipped("russian"))
            {
                // With no shipped Russian file, only the translator's own rows are loaded. The map
                // then misses those keys, so T returns the English source unchanged.
                int own = Read(UserFile(lang), own: true);
                Plugin.Log?.LogInfo("Localization: source " + "Russian" + (own > 0 ? $"; {own} своих строк" : ""));
                return;
            }
            string from;
            // A language with no shipped file loads English, so the map is never empty while an
            // English copy exists.
            string[] source = Shipped(lang, out from) ?? Shipped("english", out from);
            int n = source == null ? 0 : ReadLines(source, from, own: false);
            if (source == null) Plugin.Log?.LogWarning("Translation file not found: " + Path.Combine(Dir, lang + ".txt"));
            // Read after the shipped rows so that its keys overwrite them in the map and are also
            // marked in mine.
            int user = Read(UserFile(lang), own: true);
            Plugin.Log?.LogInfo($"Localization {lang}: {n} strings from {from ?? "nowhere"}" + (user > 0 ? $"; {user} своих из {UserFile(lang)}" : ""));
        }

        /// <summary>Puts the translator's own file on top of what is already loaded.</summary>
        public static void EnsureUserOverlay(string lang)
        {
            // Does not clear the map or reset loaded. Repeated calls re-mark the same keys and
            // change nothing else.
            if (Read(UserFile(lang), own: true) > 0) Version++;
        }

        /// <summary>Takes the strings that came with the tree, per language. Empty languages are skipped.</summary>
        public static void FromTree(Dictionary<string, Dictionary<string, string>> rows)
        {
            // Each call replaces all tree strings. A null argument just clears them.
            fromTree.Clear();
            Version++;
            if (rows == null) return;
            foreach (var kv in rows)
                if (kv.Value != null && kv.Value.Count > 0)
                    fromTree[kv.Key] = new Dictionary<string, string>(kv.Value, StringComparer.Ordinal);
            if (fromTree.Count > 0)
                Plugin.Log?.LogInfo("Localization: с деревом приехали подписи - " + string.Join(", ", new List<string>(fromTree.Keys).ConvertAll(l => l + ": " + fromTree[l].Count)));
        }

        private static int Read(string path, bool own = false)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return 0;
            try { return ReadLines(File.ReadAllLines(path, Encoding.UTF8), path, own); }
            catch (Exception e) { Plugin.Log?.LogWarning("Не удалось прочитать перевод " + path + ": " + e.Message); return 0; }
        }

        /// <summary>Reads one file's "source TAB translation" lines into the map. '#' and empty lines are comments.
        /// "\n" in the translation becomes a line break. `own` marks the keys as the translator's own.</summary>
        private static int ReadLines(IEnumerable<string> lines, string path, bool own)
        {
            int n = 0;
            try
            {
                foreach (string line in lines)
                {
                    string l = line.TrimEnd();
                    if (l.Length == 0 || l[0] == '#') continue;
                    int tab = l.IndexOf('\t');
                    // A tab at index 0 would give an empty key, so such lines are skipped like
                    // lines with no tab.
                    if (tab <= 0) continue;
                    string key = l.Substring(0, tab);
                    // A literal backslash-n in the file becomes a real newline. For example "A\nB"
                    // shows as two lines.
                    string val = l.Substring(tab + 1).Replace("\\n", "\n");
                    // An empty translation means "keep the source", so it adds no key and does not
                    // override an earlier row.
                    if (val.Length == 0) continue;
                    map[key] = val; n++;
                    if (own) mine.Add(key);
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("Не удалось прочитать перевод " + path + ": " + e.Message); }
            return n;
        }

        private static Dictionary<string, string> englishRows;
        /// <summary>The shipped English for an id, or null.</summary>
        public static string English(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Built once from the shipped English and never reloaded, so edits to english.txt need
            // a restart to show here.
            if (englishRows == null)
            {
                englishRows = new Dictionary<string, string>();
                string[] rows = Shipped("english", out _);
                if (rows != null)
                    foreach (string row in rows)
                    {
                        string l = row.TrimEnd();
                        int tab = l.IndexOf('\t');
                        if (l.Length != 0 && l[0] != '#' && tab > 0)
                            englishRows[l.Substring(0, tab)] = l.Substring(tab + 1).Replace("\\n", "\n");
                    }
            }
            return englishRows.TryGetValue(IdMark + id, out string v) ? v : null;
        }

        /// <summary>The English original of a string we have shown, found by its translation in the current language.</summary>
        private static Dictionary<string, string> shownEnglish;
        private static string shownEnglishLang;
        internal static string EnglishOfShown(string shown)
        {
            if (string.IsNullOrEmpty(shown)) return null;
            EnsureLoaded();
            string lang = CurrentLanguage();
            if (shownEnglish == null || shownEnglishLang != lang)
            {
                shownEnglish = new Dictionary<string, string>();
                shownEnglishLang = lang;
                foreach (var p in map)
                {
                    // Only "@id" rows take part. Rows keyed by source text already hold their
                    // English as the key.
                    if (p.Key.Length < 2 || p.Key[0] != IdMark || string.IsNullOrEmpty(p.Value)) continue;
                    string orig = English(p.Key.Substring(1));
                    // Skipping identical pairs keeps a word that is the same in both languages out
                    // of the reverse map.
                    if (orig == null || orig == p.Value) continue; // same word in both
                    // If two ids share one translation, the later one in map order wins.
                    shownEnglish[p.Value] = orig;
                }
            }
            return shownEnglish.TryGetValue(shown, out string v) ? v : null;
        }

        public static void Reload()
        {
            // Clearing loaded makes EnsureLoaded reread everything even when the language has not
            // changed.
            loaded = "";
            EnsureLoaded();
        }

        /// <summary>
        /// Tests only: puts one string into the map (value null removes it) and returns what was there.
        /// </summary>
        internal static string TestOverride(string id, string value)
        {
            string k = IdMark + id;
            map.TryGetValue(k, out string old);
            Version++;
            // Also updates mine, so the test value outranks tree strings the same way a
            // translator's row would.
            if (value == null) { map.Remove(k); mine.Remove(k); }
            else { map[k] = value; mine.Add(k); }
            return old;
        }


        /// <summary>
        /// Creates, in the config folder, the translation file for `lang` if there is not one there already.
        /// An existing file is never overwritten. The new file starts from the shipped strings.
        /// </summary>
        public static string Seed(string lang)
        {
            Directory.CreateDirectory(UserDir);
            string path = UserFile(lang);
            // An existing file returns early, so a translator's edits survive every call.
            if (File.Exists(path)) return path;

            string[] shipped = Shipped(lang, out _) ?? Shipped("english", out _);
            var lines = new List<string> { "# Свой перевод Path of Selnotix. Обновление мода эту папку не трогает.", "# Слева - исходная строка мода, справа (через табуляцию) - твой перевод.", "# Пустая правая колонка означает «оставить как есть». Строки, начинающиеся с #, пропускаются.", "# Перечитать, не выходя из игры: pt_loc reload", "" };
            if (shipped != null) lines.AddRange(shipped);
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllLines(path, lines, new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// A label by the id of the string. The translator's own row for the id wins, then the tree's,
        /// then the translator's own or the tree's row for the fallback text, then the shipped row for the id,
        /// and finally the fallback through T.
        /// </summary>
        public static string Id(string id, string fallback)
        {
            // Raw returns the fallback unchanged, not even passed through T.
            if (Raw) return fallback;
            if (string.IsNullOrEmpty(id)) return T(fallback);
            string k = IdMark + id;
            if (mine.Contains(k) && map.TryGetValue(k, out string v)) return v;

            Dictionary<string, string> tl = null;
            // The tree is consulted only for the current language. tl stays null when tree is
            // false.
            bool tree = fromTree.Count > 0 && fromTree.TryGetValue(CurrentLanguage(), out tl) && tl != null;
            if (tree && tl.TryGetValue(k, out string tv)) return tv;

            // A translator's row for the fallback text still beats a shipped "@id" row, since it
            // was written by hand.
            if (!string.IsNullOrEmpty(fallback))
            {
                if (mine.Contains(fallback) && map.TryGetValue(fallback, out string my)) return my;
                if (tree && tl.TryGetValue(fallback, out string tf)) return tf;
            }

            // A shipped "@id" row ranks below every tree or translator's match.
            if (map.TryGetValue(k, out string w)) return w;
            return T(fallback);
        }

        /// <summary>
        /// Like Id, but tells the caller whether there is a translation for the id at all.
        /// </summary>
        public static bool TryId(string id, out string text)
        {
            text = null;
            if (Raw || string.IsNullOrEmpty(id)) return false;
            string k = IdMark + id;
            // Same order as Id, but with no lookups by fallback text.
            if (mine.Contains(k) && map.TryGetValue(k, out text)) return true;
            if (fromTree.Count > 0 && fromTree.TryGetValue(CurrentLanguage(), out var tl) && tl != null &&
                tl.TryGetValue(k, out text)) return true;
            return map.TryGetValue(k, out text);
        }

        /// <summary>
        /// Translation at display time, looked up by the English source string.
        /// </summary>
        public static string T(string source)
        {
            if (Raw || string.IsNullOrEmpty(source)) return source;
            if (mine.Contains(source) && map.TryGetValue(source, out string my)) return my;
            if (fromTree.Count > 0 && fromTree.TryGetValue(CurrentLanguage(), out var tl) &&
                tl.TryGetValue(source, out string theirs)) return theirs;
            // With no translation anywhere, the source itself is shown.
            return map.TryGetValue(source, out string v) ? v : source;
        }

    }
}
