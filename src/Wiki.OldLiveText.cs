/*
 * Turns wiki text into what the player sees at this moment, and builds the regexes that find
 * glossary terms inside text. Live rewrites braces in two passes. First, braces that start with a
 * digit (calcRx) go through Calc. Then braces that start with a lowercase letter (liveRx) are
 * answered, in this order, by bells, attribute summaries, fixed attribute figures, key bindings,
 * Fixed, Tunables and ModifierTuning; a brace nothing answers stays as written. PrepareSource and
 * Prepare each turn the shared Terms list into one case-insensitive alternation of escaped words,
 * longest first, plus a map from lowercased word to Term: srcRx and srcByForm are built once,
 * while rx and byForm are rebuilt whenever the current language changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace PassiveTree
{
    public static partial class Wiki
    {
        /// <summary>
        /// A value the game computes, rather than states, written as braces holding a dotted
        /// name in the definition. <see cref="Live"/> reads the braces as they stand that instant.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex liveRx =
            new System.Text.RegularExpressions.Regex(@"\{([a-z][A-Za-z0-9.+*/()~-]*)\}");

        /// <summary>
        /// A small computation brace: braces holding an expression in numbers, +, -, *, / and
        /// parentheses.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex calcRx =
            new System.Text.RegularExpressions.Regex(@"\{([0-9][0-9.+*/() -]*[0-9)]|[0-9])\}");

        /// <summary>
        /// The game's bindable buttons, and the actions it tells them to, for the text that
        /// shows a player which key to press.
        /// </summary>
        private static readonly Dictionary<string, string> buttons = new Dictionary<string, string>
        {
            ["use"]             = "Use",
            ["crouch"]          = "Crouch",
            ["jump"]            = "Jump",
            ["run"]             = "Run",
            ["altplace"]        = "AltPlace",
            ["remove"]          = "Remove",
            ["secondaryattack"] = "SecondaryAttack",
            ["sit"]             = "Sit",
            ["block"]           = "Block",
            ["rotatePlusSlow"]  = "RotatePlusSlow",
        };

        /// <summary>
        /// The terms that PrepareSource and Prepare read. Their order decides who keeps a word when
        /// two terms share it, so reordering entries can change which term a word points to.
        /// </summary>
        public static readonly List<Term> Terms = new List<Term>();

        /// <summary>
        /// Answers ids whose value is either a constant here, read from a plugin config entry, or
        /// taken from a biome level. Pct marks a fraction that callers show times 100 with a
        /// percent sign. For example, "resist.cap" gives 0.75 with pct set, which Live prints as
        /// "75%", and "biome.swamp" gives BiomeLevels.Of(Swamp).
        /// </summary>
        private static bool Fixed(string id, out float value, out bool pct)
        {
            // Both out values are set before the switch so every return path, including the false
            // one, leaves them defined.
            pct = false;
            value = 0f;
            switch (id)
            {
                case "resist.cap":            value = 0.75f;                             pct = true; return true;
                case "damage-taken.floor":    value = 0.4f;                              pct = true; return true;
                case "resist.hard-cap":       value = 0.9f;                              pct = true; return true;
                case "crit.base-multiplier":  value = 1.5f;                              return true;
                case "stagger.warded":        value = 0.5f;                              pct = true; return true;
                case "staggered.bonus":       value = 0.15f;                             pct = true; return true;
                // A config entry that is not yet bound reads as 0 through the null-conditional,
                // rather than throwing.
                case "glance.chance":         value = Plugin.GlancingBase?.Value ?? 0f;  pct = true; return true;
                case "glance.cut":            value = Plugin.GlancingCut?.Value ?? 0f;   pct = true; return true;
                case "shield.delay":          value = Plugin.ShieldDelay?.Value ?? 0f;                 return true;
                case "shield.rate":           value = Plugin.ShieldRate?.Value ?? 0f;    pct = true; return true;
                case "potential.max":         value = 65f;                                             return true;
                case "potential.action":      value = 0f;                                              return true;
            }
            Heightmap.Biome biome;
            // Substring(6) drops the six-character "biome." prefix, so "biome.plains" is looked up
            // as "plains".
            if (id.StartsWith("biome.", StringComparison.Ordinal) && BiomeNamed(id.Substring(6), out biome))
            {
                value = BiomeLevels.Of(biome);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The match is exact and case-sensitive: only the lowercase, space-free names below are
        /// recognised.
        /// </summary>
        private static bool BiomeNamed(string name, out Heightmap.Biome biome)
        {
            switch (name)
            {
                case "meadows":    biome = Heightmap.Biome.Meadows;    return true;
                case "blackforest":biome = Heightmap.Biome.BlackForest;return true;
                case "swamp":      biome = Heightmap.Biome.Swamp;      return true;
                case "mountain":   biome = Heightmap.Biome.Mountain;   return true;
                case "plains":     biome = Heightmap.Biome.Plains;     return true;
                case "mistlands":  biome = Heightmap.Biome.Mistlands;  return true;
                case "ashlands":   biome = Heightmap.Biome.AshLands;   return true;
                case "deepnorth":  biome = Heightmap.Biome.DeepNorth;  return true;
                case "ocean":      biome = Heightmap.Biome.Ocean;      return true;
            }
            // The out value must be assigned even on failure; callers only use biome when this
            // returns true.
            biome = 0;
            return false;
        }

        /// <summary>
        /// Fixed is tried before Tunables, so an id known to both gets the Fixed value and its
        /// percent flag.
        /// </summary>
        private static bool LiveNumber(string id, out float value, out bool pct)
        {
            if (Fixed(id, out value, out pct)) return true;

            Tunables.Knob knob = Tunables.Find(id);
            if (knob == null) return false;
            // The value comes from Tunables.Of, while the percent flag comes from the knob that
            // Find returned.
            value = Tunables.Of(id);
            pct = knob.Pct;
            return true;
        }

        /// <summary>
        /// The text with its computation braces worked out and its named braces replaced by
        /// the values they name as they stand now; a brace nothing answers stays as written.
        /// </summary>
        public static string Live(string text)
        {
            // Null, empty, and brace-free text come back unchanged without running either regex.
            if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0) return text;
            // Both regexes require the braces to wrap the whole capture, and the first character
            // differs (a digit here, a lowercase letter in liveRx), so the two passes never claim
            // the same brace. For example, a brace like {0.5*100} is handled only here.
            text = calcRx.Replace(text, m => Calc(m.Groups[1].Value, m.Value));
            return liveRx.Replace(text, delegate(System.Text.RegularExpressions.Match m)
            {
                string id = m.Groups[1].Value;
                // Invariant culture keeps "." as the decimal point whatever the player's locale
                // is.
                CultureInfo C = CultureInfo.InvariantCulture;

                // The whole id, prefix included, is passed on to Bells.Now.
                if (id.StartsWith("bell.now-", StringComparison.Ordinal)) return Bells.Now(id);
                if (id == "attr.might") return StatText.AttributeSummary(Stat.AttrMight);
                if (id == "attr.finesse") return StatText.AttributeSummary(Stat.AttrFinesse);
                if (id == "attr.spirit") return StatText.AttributeSummary(Stat.AttrSpirit);
                // Any other "attr." id maps to a fixed figure that is printed as written, not
                // times 100. The four ids in pinh come out as a bare number with a percent sign,
                // e.g. "attr.might.regen" gives "0.125%". The rest get a leading plus, e.g.
                // "attr.might.carry" gives "+0.2". An unlisted attr id is NaN and falls through to
                // the later lookups.
                if (id.StartsWith("attr."))
                {
                    float pv = id == "attr.might.regen" ? 0.125f :
                               id == "attr.might.carry" ? 0.2f :
                               id == "attr.finesse.regen" ? 0.185f :
                               id == "attr.finesse.evasion" ? 0.15f :
                               id == "attr.spirit.regen" ? 0.185f :
                               id == "attr.spirit.shield" ? 0.16f :
                               float.NaN;
                    bool pinh = id == "attr.might.regen" || id == "attr.finesse.regen"
                              || id == "attr.finesse.evasion" || id == "attr.spirit.regen";
                    if (!float.IsNaN(pv))
                        return (pinh ? "" : "+") + pv.ToString("0.###", C) + (pinh ? "%" : "");
                }

                // Substring(4) strips "key."; a null from Key keeps the brace text as it was.
                if (id.StartsWith("key."))
                    return Key(id.Substring(4)) ?? m.Value;

                // Answered ahead of Fixed and always gives "75%".
                if (id == "resist.cap") return Mathf.RoundToInt(0.75f * 100f).ToString(C) + "%";
                // The fee is treated as a fraction, so a Fee of 0.1 prints "10%".
                if (id == "portal.toll") return Mathf.RoundToInt(Conveniences.PortalOre.Fee * 100f).ToString(C) + "%";
                float fixedValue; bool fixedPct;
                // A percent value is rounded to a whole percent (0.15 gives "15%"). Otherwise up
                // to two decimals are kept, so 1.5 gives "1.5" and 65 gives "65".
                if (Fixed(id, out fixedValue, out fixedPct))
                    return fixedPct ? Mathf.RoundToInt(fixedValue * 100f).ToString(C) + "%"
                                    : fixedValue.ToString("0.##", C);

                Tunables.Knob knob = Tunables.Find(id);
                if (knob == null)
                {
                    // A drafted modifier's knob, printed in its own format when that is a percentage.
                    ModifierTuning.Knob mod = ModifierTuning.Find(id);
                    // In .NET, a "%" in a custom numeric format multiplies by 100 and appends the
                    // sign, so a Fmt of "0%" turns 0.25 into "25%". A format without "%", or no
                    // format at all, falls back to "0.##".
                    if (mod != null)
                        return mod.Fmt == null || !mod.Fmt.Contains("%") ? mod.Value.ToString("0.##", C)
                                                                         : mod.Value.ToString(mod.Fmt, C);
                    return m.Value;
                }

                float live = Tunables.Of(id);
                // A percent knob of 0.3 prints "30%"; a plain one is shown with at most two
                // decimals.
                return knob.Pct ? Mathf.RoundToInt(live * 100f).ToString(C) + "%" : live.ToString("0.##", C);
            });
        }

        // A small arithmetic evaluator; the brace stays as written when it does not parse.
        private static string Calc(string expr, string whole)
        {
            // The number is used only when p.Done is true after Sum. Otherwise, and on any
            // exception from the parser, the whole brace is returned untouched.
            try
            {
                var p = new CalcParser(expr);
                float v = p.Sum();
                return p.Done ? v.ToString("0.##", CultureInfo.InvariantCulture) : whole;
            }
            catch { return whole; }
        }

        /// <summary>
        /// The key a binding is set to, in brackets: the mod's own shortcuts as the player set
        /// them, the game's bindable commands as bound, else the game's default. Null where
        /// there is no such binding.
        /// </summary>
        private static string Key(string what)
        {
            // Returns null when the config entry is missing or has no main key. Otherwise it
            // returns the KeyCode name, e.g. "[G]".
            if (what == "massplant")
            {
                if (Plugin.MassPlantKey is null || Plugin.MassPlantKey.Value.MainKey == KeyCode.None) return null;
                return "[" + Plugin.MassPlantKey.Value.MainKey + "]";
            }
            // The four mod shortcuts each map to their own config entry. Any other name yields
            // null here and moves on to the game's buttons.
            BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut>
                bound = what == "hugin" ? Plugin.HuginKey : what == "quickmark" ? Plugin.QuickMarkKey :
                        what == "quickstack" ? Plugin.QuickStackKey : what == "sortbag" ? Plugin.SortBagKey : null;
            if (bound != null)
                return "[" + PassiveTree.UI.SettingsWindow.KeyName(bound.Value) + "]";

            string action;
            // A name that is neither a mod shortcut nor in buttons gives null, which Live turns
            // back into the brace.
            if (!buttons.TryGetValue(what, out action)) return null;

            string bound2 = null;
            // The localisation instance may be null or the lookup may throw. Both leave bound2
            // empty so the defaults below apply.
            try { bound2 = Localization.instance?.GetBoundKeyString(action, true); } catch { }
            // Each listed button has its own default key. Every other entry in buttons, which here
            // means only rotatePlusSlow, falls to "Mouse 1".
            if (string.IsNullOrEmpty(bound2))
                bound2 = what == "use" ? "E" :
                         what == "crouch" ? "Ctrl" :
                         what == "jump" ? "Space" :
                         what == "run" || what == "altplace" ? "Shift" :
                         what == "remove" || what == "secondaryattack" ? "Mouse 3" :
                         what == "sit" ? "X" :
                         what == "block" ? "Mouse 2" :
                         "Mouse 1";
            return string.Concat("[", bound2, "]");
        }

        /// <summary>
        /// With no forms passed, params gives an empty array, not null, so the foreach loops in
        /// PrepareSource and Prepare stay safe to run.
        /// </summary>
        private static Term T(string key, string title, string text, params string[] forms)
        {
            return new Term { Key = key, Title = title, Text = text, Forms = forms };
        }

        /// <summary>
        /// Keys in this set never have their Shown title added as a match word in Prepare, though
        /// their Forms still are.
        /// </summary>
        private static readonly HashSet<string> TitleNotAForm = new HashSet<string> { "wearerslament" };

        /// <summary>
        /// Built by Prepare; builtFor records the language it was built for.
        /// </summary>
        private static Regex rx;

        /// <summary>
        /// Maps each lowercased match word to its Term and is cleared at the start of every
        /// rebuild.
        /// </summary>
        private static readonly Dictionary<string, Term> byForm = new Dictionary<string, Term>();
        private static string builtFor;

        /// <summary>
        /// Matches one opening or closing tag whose name starts with a letter, such as "&lt;b&gt;"
        /// or "&lt;/color&gt;".
        /// </summary>
        private static readonly Regex tagRx = new Regex(@"</?[A-Za-z][^>]*>");

        /// <summary>
        /// Set once by PrepareSource; once it is non-null, later calls return at once, even if
        /// Terms has changed since.
        /// </summary>
        private static Regex srcRx;
        private static readonly Dictionary<string, Term> srcByForm = new Dictionary<string, Term>();

        private static readonly HashSet<string> reviewedKeys = new HashSet<string> { "wearerslament" };

        /// <summary>
        /// The keys are matched whole and case-sensitively, since the dictionary uses the default
        /// string comparer; the values are term keys.
        /// </summary>
        private static readonly Dictionary<string, string> termOfSource =
            new Dictionary<string, string>
        {
            ["No bell has reached me yet"]                                   = "hells",
            ["bestiary, ledger and names: sightings from playing"]            = "bestiary",
            ["RUIN"]                                                          = "ruin",
            ["The Poustinia"]                                                 = "poustinia",
            ["word of Odin"]                                                  = "odin",
            ["under-wools: +20% blunt resistance"]                            = "underwools",
            ["mask: +20% fire resistance"]                                    = "mask",
            ["wings: all resistances +15% (hangover -20%)"]                   = "wings",
            ["armor hold: fire -5%, frost -30%, lightning -20%, poison -15%"] = "armorhold",
            ["valkyris rökkvi"]                                               = "valkyrisrokkvi",
            ["Frost-Duggr"]                                                   = "frostduggr",
            ["fror eir II godir bauth"]                                       = "terror",
            ["saur ok eir fjall seidrad"]                                     = "icepiercer",
            ["mitt hus er Fjadhrinir"]                                        = "fjadhrinir",
            ["thunderer"]                                                     = "thunderer",
            ["himinviti Surtr"]                                               = "himinviti",
            ["espera mestr seid hugverkrakki"]                                = "galarr",
            ["gulpra hallgrani goms grimur helju muna"]                       = "gulprhallgrani",
            ["haptas bergris"]                                                = "chainsofbergris",
            ["vaettir einarddir seidrad"]                                     = "einarrd",
            ["andlangis Naegling seidstafr"]                                  = "naegling",
            ["eitrdogg eitrvids allri hruni"]                                 = "eitrvids",
            ["ok undir muna myrag andar"]                                     = "mirkwood",
            ["eitr drecka ok isa klifa runum"]                                = "klifa",
            ["villandis allvaldr seidmadrum"]                                 = "allvaldr",
            ["dance"]                                                         = "horml",
            ["fjollum fjalls skaga oll hangandi yfir hullum syr"]             = "skaginn",
            ["kali var adr of fyri taka kuoman eldsins / mallauss stod ec"]   = "kaldrmuli",
        };

        /// <summary>
        /// Maps a Subject to the key of its term.
        /// </summary>
        private static readonly Dictionary<Subject, string> subjectTerm =
            new Dictionary<Subject, string>
        {
            [Subject.Odinn]          = "odin",
            [Subject.Hofund]         = "hofund",
            [Subject.TramadrKurmur]  = "tramandr",
            [Subject.Sutungr]        = "brisings",
            [Subject.Nidhogg]        = "nidhogg",
            [Subject.Valkyrja]       = "valkyrisrokkvi",
            [Subject.Rune]           = "eddic",
        };

        /// <summary>
        /// Matches a run with no period, semicolon or colon that contains a word beginning
        /// "understand", through to the next period. There is no word boundary after the word, so
        /// "understanding" matches too.
        /// </summary>
        private static readonly Regex leadRx = new Regex(@"[^.;:]*\bunderstand[^.;:]*\.");

        public static readonly List<Section> Catalog = new List<Section>();

        private static string searchLang;
        private static readonly List<SearchDoc> docs = new List<SearchDoc>();

        /// <summary>
        /// Matches sprite tags and opening color tags only; a closing "&lt;/color&gt;" starts with
        /// "&lt;/" and is left alone.
        /// </summary>
        private static readonly Regex markupRx = new Regex(@"<(?:sprite[^>]*|color=[^>]*)>");

        /// <summary>
        /// Matches either a complete color span with a six-digit hex colour, ending lazily at the
        /// first "&lt;/color&gt;", or a sprite tag followed by the text up to the next "&lt;" plus
        /// one optional further character.
        /// </summary>
        private static readonly Regex headingRx = new Regex(
            @"<color=#[0-9A-Fa-f]{6}>.*?</color>|<sprite[^>]*>[^<]*.?");

        /// <summary>
        /// The marker's own colours, as text and as a tint.
        /// </summary>
        public const string MarkFill = "FFD23C";
        public const string MarkInk = "1B1305";
        /// <summary>
        /// These bytes repeat MarkFill and MarkInk, so changing a hex string means changing its
        /// Color32 to match.
        /// </summary>
        public static readonly Color32 MarkFillColor = new Color32(0xFF, 0xD2, 0x3C, 0xFF);
        public static readonly Color32 MarkInkColor = new Color32(0x1B, 0x13, 0x05, 0xFF);
        private const int PreviewMax = 74;
        private const int PreviewLead = 22;

        /// <summary>
        /// Folds accented and non-Latin letters to a bare Latin form, so a search meets
        /// "valkyrja" and "valkýrja" both.
        /// </summary>
        private static readonly Dictionary<char, string> foldedChars = new Dictionary<char, string>
        {
            {'á',"a"},{'à',"a"},{'â',"a"},{'ä',"a"},{'ã',"a"},{'Á',"a"},{'À',"a"},{'Â',"a"},{'Ä',"a"},{'Ã',"a"},
            {'é',"e"},{'è',"e"},{'ê',"e"},{'ë',"e"},{'É',"e"},{'È',"e"},{'Ê',"e"},{'Ë',"e"},
            {'í',"i"},{'ì',"i"},{'î',"i"},{'ï',"i"},{'Í',"i"},{'Ì',"i"},{'Î',"i"},{'Ï',"i"},
            {'ó',"o"},{'ò',"o"},{'ô',"o"},{'ö',"o"},{'õ',"o"},{'Ó',"o"},{'Ò',"o"},{'Ô',"o"},{'Ö',"o"},{'Õ',"o"},{'ø',"o"},{'Ø',"o"},
            {'ú',"u"},{'ù',"u"},{'û',"u"},{'ü',"u"},{'Ú',"u"},{'Ù',"u"},{'Û',"u"},{'Ü',"u"},
            {'ý',"y"},{'ÿ',"y"},{'Ý',"y"},{'ñ',"n"},{'Ñ',"n"},{'ç',"c"},{'Ç',"c"},
            {'æ',"ae"},{'Æ',"ae"},{'œ',"oe"},{'Œ',"oe"},{'ß',"ss"},{'þ',"th"},{'Þ',"th"},{'ð',"d"},{'Ð',"d"},
            {'å',"a"},{'Å',"a"},{'\u03B8',"theta"},{'\u0398',"theta"},{'ς',"sigma"},
            // Cyrillic uppercase (0x410–0x42F), written out for the file's encoding.
            {'\u0410',"a"},{'\u0411',"b"},{'\u0412',"v"},{'\u0413',"g"},{'\u0414',"d"},
            {'\u0415',"e"},{'\u0401',"e"},{'\u0416',"zh"},{'\u0417',"z"},{'\u0418',"i"},
            {'\u0419',"i"},{'\u041A',"k"},{'\u041B',"l"},{'\u041C',"m"},{'\u041D',"n"},
            {'\u041E',"o"},{'\u041F',"p"},{'\u0420',"r"},{'\u0421',"s"},{'\u0422',"t"},
            {'\u0423',"u"},{'\u0424',"f"},{'\u0425',"kh"},{'\u0426',"ts"},{'\u0427',"ch"},
            {'\u0428',"sh"},{'\u0429',"shch"},{'\u042A',""},{'\u042B',"y"},{'\u042C',""},
            {'\u042D',"e"},{'\u042E',"yu"},{'\u042F',"ya"}
        };

        /// <summary>
        /// Keeps the first term to claim each lowercased form or title, and skips later duplicates,
        /// so each word appears once in srcRx.
        /// </summary>
        private static void PrepareSource()
        {
            if (srcRx != null) return;
            var words = new List<string>();
            foreach (Term t in Terms)
            {
                foreach (string f in t.Forms)
                {
                    string canon = f.ToLowerInvariant();
                    // Duplicates are compared after lowercasing, so "Rune" and "rune" count as one
                    // word and the first term keeps it.
                    if (srcByForm.ContainsKey(canon)) continue;
                    words.Add(f);
                    srcByForm[canon] = t;
                }
                if (!string.IsNullOrEmpty(t.Title))
                {
                    string shown = t.Title.ToLowerInvariant();
                    if (!srcByForm.ContainsKey(shown))
                    {
                        words.Add(t.Title);
                        srcByForm[shown] = t;
                    }
                }
            }
            // Equal-length words can be left in any order, since List.Sort is not stable. That is
            // harmless here because case variants are already removed, so no two alternatives can
            // match the same span.
            words.Sort((a, b) => b.Length.CompareTo(a.Length));
            var parts = new List<string>();
            // Escaping makes dots, plus signs and parentheses inside a form match literally.
            foreach (string w in words) parts.Add(Regex.Escape(w));
            // With no words at all the group is empty, and the pattern then matches the empty
            // string wherever no letter or digit borders it.
            srcRx = new Regex(@"(?<![\p{L}\p{N}])(" + string.Join("|", parts) + @")(?![\p{L}\p{N}])",
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        }

        private static void Prepare()
        {
            string lang = L.CurrentLanguage();
            // Rebuilding when L.CurrentLanguage() differs from builtFor re-reads each term's Shown
            // title and Said words for the new language.
            if (rx != null && builtFor == lang) return;
            builtFor = lang;
            byForm.Clear();

            List<string> words = new List<string>();

            foreach (Term t in Terms)
            {
                foreach (string f in t.Forms)
                {
                    words.Add(f);
                    // Forms overwrite any earlier mapping, so a later term with the same form
                    // takes it over, and the word is listed again. Shown and Said words only fill
                    // words not yet claimed.
                    byForm[f.ToLowerInvariant()] = t;
                }
                string shown = t.Shown;
                if (!string.IsNullOrEmpty(shown) && !TitleNotAForm.Contains(t.Key)
                    && !byForm.ContainsKey(shown.ToLowerInvariant()))
                {
                    words.Add(shown);
                    byForm[shown.ToLowerInvariant()] = t;
                }
                // A null Said is read as an empty array.
                foreach (string said in (t.Said ?? new string[0]))
                    if (!string.IsNullOrEmpty(said)
                        && !byForm.ContainsKey(said.ToLowerInvariant()))
                    {
                        words.Add(said);
                        byForm[said.ToLowerInvariant()] = t;
                    }
            }

            // Longest first, so an alternation never settles for a shorter word of a longer one
            // (plt / plural, spare ribs / spare).
            words.Sort((a, b) => b.Length.CompareTo(a.Length));

            List<string> parts = new List<string>();
            foreach (string w in words) parts.Add(Regex.Escape(w));

            // (?![\p{L}\p{N}]) keeps "bone" from lighting up inside "bones", and digits
            // count as word characters so a hex colour's prefix never opens that way.
            rx = new Regex(@"(?<![\p{L}\p{N}])(" + string.Join("|", parts.ToArray()) + @")(?![\p{L}\p{N}])",
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        }
    }
}
