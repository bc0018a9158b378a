/*
 * Turns the loot catalogue's affixes into enchantable rows and enforces the rules for putting one
 * on an item or taking it off. Rows builds each row with five ranked tier slots plus a T0 slot,
 * and rebuilds whenever the catalogue reloads. What a character has learned (theme levels, boss
 * stages and T0s) is kept as one comma-separated string in the player's custom data; Open reads it
 * and the Learn methods raise it. Why checks an item, row and slot against item kind, unlocks, the
 * one-enchantment rule, free places and groups. Apply and Remove run those checks, test the dust,
 * change the envelope, charge, and only then write the item and its mark. The Tab list groups
 * items by kind, and OnTab decides which rows fit a kind using sample bases cached from ObjectDB.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using PassiveTree.Loot;
using UnityEngine;
using PassiveTree.Encounters.Mirror;

namespace PassiveTree.RunicCraft
{
    public static class Enchants
    {
        public sealed class Theme
        {
            public string Id;
            public string Name;
            public AlloyDef Alloy;
            public Color Color;
            /// <summary>
            /// When set, ThemeFor gives this theme to any affix it accepts before any alloy is
            /// tried; only gathering sets it, claiming affixes whose Families include "gathering".
            /// </summary>
            public Func<LootCatalog.AffixDef, bool> Own;
        }
        /// <summary>
        /// One enchantable affix: slots 0 to 4 hold its tiers from weakest to strongest and slot
        /// Zero holds T0. A null slot means that tier cannot be chosen. Boss rows set Boss and
        /// leave Theme null.
        /// </summary>
        public sealed class Row
        {
            public LootCatalog.AffixDef Def;
            public string Id => Def.Id;
            public LootCatalog.Place Place => Def.Place;
            public Theme Theme;
            public string Boss;
            public readonly LootCatalog.TierDef[] Tiers = new LootCatalog.TierDef[6];
            /// <summary>
            /// Owners[i] is the affix whose tier sits in slot i, and it is the one Why checks and
            /// Apply writes. It equals Def except for a T0 taken from another affix named in the t0
            /// table.
            /// </summary>
            public readonly LootCatalog.AffixDef[] Owners = new LootCatalog.AffixDef[6];
        }

        /// <summary>
        /// Key in an item's custom data holding the applied affix id and slot as "id|#slot"; Of
        /// reads only the part before the bar.
        /// </summary>
        public const string Mark = "pt.enchant";
        /// <summary>
        /// Key in the player's custom data holding every learned theme level, boss stage and T0 as
        /// key:value pairs.
        /// </summary>
        public const string KnownKey = "pt.enchants";
        // 0..4 are tier numbers, 5 is T0: from the weakest to the strongest
        // With T1-T5, index 0 is T1: keeping "from the strongest" would give wrong names.
        public static readonly string[] Labels = { "T1", "T2", "T3", "T4", "T5", "T0" };
        /// <summary>
        /// Cost keys for catalogues with TierScheme below 9, which number tiers the other way
        /// round: slot 0 is read as T5.
        /// </summary>
        private static readonly string[] OldLabels = { "T5", "T4", "T3", "T2", "T1", "T0" };
        /// <summary>
        /// Slot index of T0 in Row.Tiers, Labels and DefaultCost, and also the count of ranked
        /// slots before it.
        /// </summary>
        public const int Zero = 5;

        /// <summary>
        /// Order matters: the static constructor pairs alloys with themes by index, ThemeFor
        /// returns the first match, and the last theme never gets an alloy, so it is the fallback.
        /// </summary>
        public static readonly List<Theme> Themes = new()
        {
            new Theme{Id="fire",      Name="Fire",       Color=new Color(1f,0.50f,0.28f)},
            new Theme{Id="frost",     Name="Frost",      Color=new Color(0.62f,0.86f,1f)},
            new Theme{Id="lightning", Name="Lightning",  Color=new Color(1f,0.86f,0.40f)},
            new Theme{Id="poison",    Name="Poison",     Color=new Color(0.55f,0.85f,0.45f)},
            new Theme{Id="spirit",    Name="Spirit",     Color=new Color(0.95f,0.90f,0.75f)},
            new Theme{Id="war",       Name="War",        Color=new Color(0.92f,0.42f,0.36f)},
            new Theme{Id="archery",   Name="Archery",    Color=new Color(0.50f,0.90f,1f)},
            new Theme{Id="sorcery",   Name="Sorcery",    Color=new Color(0.78f,0.60f,1f)},
            new Theme{Id="warding",   Name="Warding",    Color=new Color(0.75f,0.78f,0.85f)},
            new Theme{Id="vitality",  Name="Vitality",   Color=new Color(0.95f,0.55f,0.45f)},
            new Theme{Id="travel",    Name="Travel",     Color=new Color(0.95f,0.90f,0.65f)},
            new Theme{Id="gathering", Name="Gathering",  Color=new Color(0.62f,0.80f,0.42f),
                      Own=d=>Array.IndexOf(d.Families,"gathering")>=0},
            new Theme{Id="craft",     Name="Craft",      Color=new Color(0.80f,0.75f,0.60f)},
        };
        /// <summary>
        /// family is matched against an affix's Families, boss is the key used in Row.Boss and in
        /// the saved data, label is for display, and essence is passed to BossEssences.Lowest.
        /// </summary>
        public static readonly (string family, string boss, string label, string essence)[] Bosses =
        {
            ("eikthyr",   "Eikthyr",         "Eikthyr",              "PT_EssenceOfEikthyr"),
            ("elder",     "gd_king",         "The Elder",            "PT_EssenceOfTheElder"),
            ("bonemass",  "Bonemass",        "Bonemass",             "PT_EssenceOfBonemass"),
            ("moder",     "Dragon",          "Moder",                "PT_EssenceOfModer"),
            ("yagluth",   "GoblinKing",      "Yagluth",              "PT_EssenceOfYagluth"),
            ("queen",     "SeekerQueen",     "The Queen",            "PT_EssenceOfTheQueen"),
            ("fader",     "Fader",           "Fader",                "PT_EssenceOfFader"),
            ("kall",      "FrozenKing_p3",   "Kall",                 "PT_EssenceOfKall"),
            ("rungard",   "PT_Rungard",      "Rungard",              "PT_EssenceOfRungard"),
            ("morgrim",   "PT_Morgrim",      "Morgrim",              "PT_EssenceOfMorgrim"),
            ("mistmother","PT_MistMother",   "The Mist Mother",      "PT_EssenceOfTheMistMother"),
            ("reflection","PoV_MirrorBoss",  "The Reflection",       "PT_EssenceOfTheReflection"),
        };
        /// <summary>
        /// Tier ids a boss affix is looked up by: Build puts the tier with id T1 in slot 0, through
        /// T5 in slot 4.
        /// </summary>
        private static readonly string[] BossTierIds = { "T1", "T2", "T3", "T4", "T5" };
        /// <summary>
        /// Slot Zero is always "T0". Other slots use the tier's own id, then the fixed label when
        /// the row or slot is empty, e.g. an empty slot 2 gives "T3".
        /// </summary>
        public static string TierName(Row r, int i) => i==Zero ? "T0" : r?.Tiers[i]?.Id ?? Labels[i];
        /// <summary>
        /// Out-of-range levels are clamped: 0 gives "T1" and 7 gives "T5".
        /// </summary>
        public static string ThemeTierName(int level) => "T"+Mathf.Clamp(level,1,5);
        /// <summary>
        /// top is a BossTop result, so -1 is clamped to "T1".
        /// </summary>
        public static string BossTierName(int top) => BossTierIds[Mathf.Clamp(top,0,BossTierIds.Length-1)];
        public static string LowestTierName => BossTierIds[0];

        /// <summary>
        /// Cached rows and the LootCatalog.Loads value they were built from; -1 forces the first
        /// build.
        /// </summary>
        private static List<Row> rows;
        private static int builtFor = -1;
        /// <summary>
        /// Value every auto-text mod is described with in Line before the real number is swapped
        /// in.
        /// </summary>
        const float Stand = 73f;
        /// <summary>
        /// Matches 73 only when no digit, dot or comma touches it, so "173" or "7.3" in a described
        /// mod are left alone.
        /// </summary>
        static readonly Regex StandIn = new(@"(?<![\d.,])73(?![\d.,])");
        // Default cost per slot: dust, divine dust
        private static readonly int[,] DefaultCost = { {20,0}, {40,0}, {70,0}, {110,10}, {160,25}, {250,60} };

        static Enchants()
        {
            // Gives theme i alloy i for as many alloys as exist, never reaching the last theme.
            // Themes past the alloy count keep a null Alloy and can only be chosen through Own or
            // the fallback.
            for (int i=0;i<Defs.Alloys.Count && i<Themes.Count-1;i++) Themes[i].Alloy = Defs.Alloys[i];
        }
        /// <summary>
        /// Returns null for an unknown id.
        /// </summary>
        public static Theme ThemeById(string id) => Themes.Find(t=>t.Id==id);
        public static string ThemeName(Theme t) => L.Id("enchant.theme."+t.Id, t.Name);
        /// <summary>
        /// Highest tier slot a boss stage opens: Faded opens slot 0 only and Undying opens slots 0
        /// to 3. None and any other stage give -1, which opens nothing.
        /// </summary>
        public static int BossTop(BossEssences.Stage s) => s switch
        {
            BossEssences.Stage.Faded=>0, BossEssences.Stage.Smouldering=>1,
            BossEssences.Stage.Raging=>2, BossEssences.Stage.Undying=>3, _=>-1
        };
        // The minimum stage a boss family can reach: a boss it had already defeated
        // ties into the community by default (but only for that boss in that world).
        public static BossEssences.Stage LowestStage(string boss)
        {
            // The first Bosses entry with this boss key decides; a boss not in the list gets
            // Faded.
            foreach (var b in Bosses) if (b.boss==boss) return BossEssences.Lowest(b.essence);
            return BossEssences.Stage.Faded;
        }
        // The stage a family actually has: its own progress or the minimum,
        // whichever is higher. Unknown characters grant nothing.
        public static BossEssences.Stage StageOf(string boss, int level)
        {
            // Takes the higher of the two, e.g. own Faded against a minimum of Raging gives
            // Raging.
            var own = BossEssences.StageAt(level);
            var min = LowestStage(boss);
            return own>=min ? own : min;
        }

        // Every non-unique suffix or prefix that has a numeric value. Excluded: unknowns
        // that grant nothing, affixes with multiple conditions (Demonheart), the exact
        // mirror of the affixes already applied and the anti-cheat affixes given by attunement.
        public static List<Row> Rows
        {
            get
            {
                // Makes sure the catalogue is loaded before comparing its load count with the one
                // the rows were built from.
                LootCatalog.Ensure();
                if (rows==null || builtFor!=LootCatalog.Loads) Build();
                return rows;
            }
        }
        /// <summary>
        /// Linear search; returns null when no row has this id.
        /// </summary>
        public static Row RowOf(string id) => Rows.Find(r=>r.Id==id);

        private static HashSet<string> Exclude(string field)
        {
            // Reads a list of affix ids from the enchant section. A missing list gives an empty
            // set and non-string entries are dropped.
            var s = new HashSet<string>();
            foreach (object o in MiniJson.List(LootCatalog.EnchantRaw,field) ?? new List<object>())
                if (o is string id) s.Add(id);
            return s;
        }
        private static HashSet<Stat> ExcludedStats()
        {
            // Keeps the excludeStats names that Attrs.ParseStat accepts; unparsable names are
            // ignored.
            var s = new HashSet<Stat>();
            foreach (object o in MiniJson.List(LootCatalog.EnchantRaw,"excludeStats") ?? new List<object>())
                if (o is string name && Attrs.ParseStat(name,out Stat st)) s.Add(st);
            return s;
        }
        // Our own names for the extremes, as "T0": a name taken from the game's lists
        // is announced as the one it resembles.
        private static Dictionary<string,string> ZeroOf()
        {
            // Maps an affix id to the id of the affix whose Special tier serves as its T0;
            // non-string values are skipped.
            var m = new Dictionary<string,string>();
            var t0 = MiniJson.Obj(LootCatalog.EnchantRaw,"t0");
            if (t0!=null) foreach (var kv in t0) if (kv.Value is string name) m[kv.Key] = name;
            return m;
        }
        private static void Build()
        {
            // Each build starts from an empty list and rereads the exclusion sets and the t0 map
            // from the catalogue.
            builtFor = LootCatalog.Loads;
            rows = new();
            var exclude = Exclude("exclude");
            var excludeZero = Exclude("excludeT0");
            var exStats = ExcludedStats();
            var zero = ZeroOf();
            // Affixes that only lend their T0 to another row never get a row of their own.
            var zeroNames = new HashSet<string>(zero.Values);
            foreach (var d in LootCatalog.Affixes)
            {
                if (d==null || d.MultipleConditions || exclude.Contains(d.Id)) continue;
                if (zeroNames.Contains(d.Id) || d.Target==LootCatalog.Target.Activation) continue;
                if (d.Mods.Exists(m=>exStats.Contains(m.Stat))) continue;

                // The boss family it belongs to: its tiers are unlocked by the boss essence, not the theme
                string boss = null;
                // If an affix lists several boss families, the last matching entry in Bosses wins.
                foreach (var b in Bosses) if (Array.IndexOf(d.Families,b.family)>=0) boss = b.boss;

                // Without a boss family: only affixes with their own text or marked for enchanting,
                // from generation or from the enchant list
                bool enchantId = d.Id.StartsWith("enchant.",StringComparison.Ordinal);
                // A non-boss affix needs its own text or the Enchant flag, and must also come from
                // generation or have an id starting with "enchant.".
                if (boss==null && !((!d.AutoText || d.Enchant) && (d.Generation || enchantId))) continue;

                // Special and reserved tiers are dropped and the rest are sorted by absolute Max,
                // weakest first, so a negative tier ranks by its size.
                var tiers = d.Tiers.Where(t=>!t.Special && !TierNames.Reserved(t.Id))
                    .OrderBy(t=>Mathf.Abs(t.Max)).ToList();
                if (tiers.Count==0) continue;
                var row = new Row{Def=d,Boss=boss};
                // A boss affix has exactly the 5 tiers of its essence: low T0 is the highest of them
                // and the game's lists quietly move as other affixes are added.
                int have = tiers.Count;
                // Non-boss rows fill by position. With five or more tiers, the five weakest go to
                // slots 0 to 4. With fewer, they fill the top slots: three tiers land in slots 2,
                // 3 and 4, and slots 0 and 1 stay empty.
                if (boss!=null) for (int i=0;i<Zero;i++)
                {
                    // Boss rows look tiers up by id, so a missing id leaves that slot empty
                    // whatever other tiers the affix has.
                    row.Tiers[i] = tiers.Find(t=>t.Id==BossTierIds[i]);
                    if (row.Tiers[i]!=null) row.Owners[i] = d; // own values, even off a retired list
                }
                else if (have>=Zero) for (int i=0;i<Zero;i++) { row.Tiers[i] = tiers[i]; row.Owners[i] = d; }
                // The authored table may carry fewer steps than the slots: what there is
                // sits at the end of the row with the higher steps.
                else for (int j=0;j<have;j++) { row.Tiers[Zero-1-j] = tiers[have-1-j]; row.Owners[Zero-1-j] = d; }
                // The T0 of a suffix is in the table and excludeT0 sends it to another row.
                // A suffix authored after the lists has no entry there and is named in zero.json;
                // otherwise the T0 of the other suffixes borrows the table's Special tier.
                var z = !excludeZero.Contains(d.Id)
                    ? d.Tiers.Find(t=>t.Special) : null;
                // A t0 entry overrides the affix's own Special tier. If the named affix is not
                // found or has no Special tier, the row ends with no T0 at all.
                if (!excludeZero.Contains(d.Id) && zero.TryGetValue(d.Id,out string zid))
                {
                    // Tries LootCatalog.Find first, then a plain search of the affix list by id.
                    var zd = LootCatalog.Find(zid) ?? LootCatalog.Affixes.Find(x=>x.Id==zid);
                    z = zd?.Tiers.Find(t=>t.Special);
                    if (z!=null) row.Owners[Zero] = zd;
                }
                else if (z!=null) row.Owners[Zero] = d;
                // Slot Zero is set even when null, which is how Open, LearnZero and LearnAll tell
                // that a row has no T0.
                row.Tiers[Zero] = z;
                // A boss row has no theme: its colour comes from the own-values tree
                row.Theme = boss==null ? ThemeFor(d) : null;
                rows.Add(row);
            }
        }

        /// <summary>
        /// Null-safe entry to the same theme choice Build uses for rows.
        /// </summary>
        public static Theme ThemeOf(LootCatalog.AffixDef d) => d==null ? null : ThemeFor(d);
        // "Own" first: an affix claimed by a theme keeps that theme; otherwise the first
        // matching alloy decides.
        private static Theme ThemeFor(LootCatalog.AffixDef d)
        {
            // Always returns a theme: an affix that no Own predicate or alloy claims falls to the
            // last one.
            foreach (var t in Themes) if (t.Own!=null && t.Own(d)) return t;
            foreach (var t in Themes) if (t.Alloy!=null && t.Alloy.Matches(d)) return t;
            return Themes[Themes.Count-1]; // unlike affixes
        }

        // The mod line after substituting the roll: the affix's own "Shown" for authored affixes
        // (own path), otherwise the mod narration parametrised at Stand (alloy path).
        public static string Line(LootCatalog.AffixDef def, string number, bool negative=false)
        {
            // A null definition gives an empty line.
            if (def==null) return "";
            // This affix id always uses its own localised text, whatever its AutoText flag.
            if (def.Id=="tree.drawspeedpct.w") return string.Format(L.Id("enchant.line.bow-draw","{0}% increased bow draw speed"),number);
            if (!def.AutoText)
            {
                string text;
                // The number fills {0} in Shown; text with a malformed format is returned
                // unformatted, without the number.
                try { text = string.Format(def.Shown,number); } catch (FormatException) { text = def.Shown; }
                return text;
            }
            // The envelope is built only to describe the mods and is never written to an item.
            var env = new GearEnvelope.Affix{Def=def.Id,Rev=def.Rev,Place=def.Place,Target=def.Target};
            foreach (var m in def.Mods)
            {
                // Each mod is described as if rolled at Stand, scaled by the mod's Scale and
                // negated when negative is set.
                var mod = new GearEnvelope.RawMod{Stat=(int)m.Stat,Form=(int)m.Form,
                    Rolled=Stand,Value=(negative?-Stand:Stand)*m.Scale};
                if (m.Overs!=null) { mod.Overs=new int[m.Overs.Length];
                    for (int c=0;c<m.Overs.Length;c++) mod.Overs[c]=(int)m.Overs[c]; }
                env.Mods.Add(mod);
            }
            var parts = new List<string>();
            // Only the first match in each mod's description is replaced, e.g. with number "12" a
            // text "+73 armour" becomes "+12 armour"; the mod texts are then joined with commas.
            for (int i=0;i<env.Mods.Count;i++) parts.Add(StandIn.Replace(StatText.DescribeMod(env.ModAt(i)),number,1));
            return string.Join(", ",parts.ToArray());
        }

        /// <summary>
        /// Checks only Def against the item's tags; Why also checks the slot's owner.
        /// </summary>
        public static bool Fits(Row r, ItemDrop.ItemData it)
            => r!=null && it!=null && r.Def.FitsTags(ItemTags.Of(it));

        // ---- Persistence ----
        private static Dictionary<string,string> Known(Player p)
        {
            var d = new Dictionary<string,string>();
            string v;
            // Splits the saved string on commas and each entry at its first colon. Entries with no
            // colon, or starting with one, are dropped, and a repeated key keeps its last value. A
            // missing player or key gives an empty map.
            if (p?.m_customData==null || !p.m_customData.TryGetValue(KnownKey,out v) || string.IsNullOrEmpty(v)) return d;
            foreach (var e in v.Split(','))
            {
                int c = e.IndexOf(':');
                if (c>0) d[e.Substring(0,c)] = e.Substring(c+1);
            }
            return d;
        }
        private static void Save(Player p, Dictionary<string,string> m)
        {
            if (p==null) return;
            if (p.m_customData==null) p.m_customData = new();
            // Replaces the whole saved string, so callers load the map with Known, change an entry
            // and save the full map back.
            p.m_customData[KnownKey] = string.Join(",",m.Select(kv=>kv.Key+":"+kv.Value));
        }
        public static int Level(Player p, Theme t)
        {
            string v;
            int n;
            // Theme levels are stored under the theme id. A null theme or an unparsable value
            // reads as 0, and other values are clamped to 0..5.
            return t!=null && Known(p).TryGetValue(t.Id,out v) && int.TryParse(v,out n) ? Mathf.Clamp(n,0,5) : 0;
        }
        public static bool KnowsBoss(Player p, string boss)
            => BossStage(p,boss)!=BossEssences.Stage.None;
        // What the character can put on the family: its own essence, but never less than the
        // family's lowest stage.
        public static BossEssences.Stage BossStage(Player p, string boss)
        {
            string v;
            // No saved entry means the essence was never learned, whatever the family minimum.
            if (boss==null || !Known(p).TryGetValue("boss."+boss,out v)) return BossEssences.Stage.None;
            int n; int.TryParse(v,out n);
            var min = LowestStage(boss);
            // A stored value from 1 to 4 is cast to the stage. Anything else, including an
            // unparsable value read as 0, falls back to the minimum, and the result never drops
            // below it.
            var own = n>=1 && n<=4 ? (BossEssences.Stage)n : min;
            return own>=min ? own : min;
        }
        /// <summary>
        /// T0 is a flag: only the key's presence matters, and its value is never read.
        /// </summary>
        public static bool KnowsZero(Player p, Row r) => r!=null && Known(p).ContainsKey("t0."+r.Id);

        public static bool Open(Player p, Row r, int i)
        {
            // Bad indices and empty slots are rejected first, so a tier that cannot open may
            // simply not exist on this row.
            if (r==null || i<0 || i>5 || r.Tiers[i]==null) return false;
            if (i==Zero) return KnowsZero(p,r);
            // Boss rows open by stage, e.g. Raging gives BossTop 2 and opens slots 0 to 2.
            if (r.Boss!=null) return i<=BossTop(BossStage(p,r.Boss));
            // Theme rows open by level: level 3 opens slots 0, 1 and 2.
            return Level(p,r.Theme) >= i+1;
        }
        public static bool AnyOpen(Player p, Row r)
        {
            // Checks all six slots, T0 included.
            for (int i=0;i<=5;i++) if (Open(p,r,i)) return true;
            return false;
        }

        // A theme scroll always teaches its whole colour.
        // A boss essence is learned once and it is the goal line.
        public static bool LearnTheme(Player p, Theme t, int level)
        {
            var m = Known(p);
            int have = Level(p,t);
            // Learning never lowers a level: asking for the level already held, or less, returns
            // false and saves nothing.
            if (t==null || level<=have) return false;
            // Levels above 5 are stored as 5.
            m[t.Id] = Mathf.Clamp(level,1,5).ToString();
            Save(p,m); return true;
        }
        public static bool LearnBoss(Player p, string boss, BossEssences.Stage stage = BossEssences.Stage.None)
        {
            if (boss==null) return false;
            var min = LowestStage(boss);
            // A stage below the family minimum, including the default None, is raised to that
            // minimum.
            if (stage<min) stage = min;
            // Returns false when the saved stage already meets the target, so a boss stage is
            // never lowered.
            if (BossStage(p,boss)>=stage) return false;
            var m = Known(p);
            m["boss."+boss] = ((int)stage).ToString();
            Save(p,m); return true;
        }
        public static bool LearnZero(Player p, Row r)
        {
            var m = Known(p);
            // Returns false for rows without a T0 and for a T0 that is already known.
            if (r?.Tiers[Zero]==null || m.ContainsKey("t0."+r.Id)) return false;
            m["t0."+r.Id] = "1";
            Save(p,m); return true;
        }
        public static bool HasBossRows(string boss)
            => Rows.Exists(r=>r.Boss==boss);

        internal static void LearnAll(Player p)
        {
            // Raises every theme to level 5, every boss with at least one row to Undying, and
            // learns every existing T0. Each Learn call loads and saves the whole map again.
            foreach (var t in Themes) LearnTheme(p,t,5);
            foreach (var b in Bosses)
                if (HasBossRows(b.boss)) LearnBoss(p,b.boss,BossEssences.Stage.Undying);
            foreach (var r in Rows) if (r.Tiers[Zero]!=null) LearnZero(p,r);
        }
        internal static void Forget(Player p)
        {
            // Drops all learned themes, boss stages and T0s at once.
            if (p?.m_customData!=null) p.m_customData.Remove(KnownKey);
        }

        // ---- The book (EnchantCosts): remove cost per tier + overrides ----
        private static int Num(Dictionary<string,object> o, string key, int fallback)
        {
            object v;
            // Reads the number with invariant culture, rounds to nearest and clamps at 0, e.g.
            // 12.6 becomes 13 and -5 becomes 0. A missing, null or unconvertible value gives the
            // fallback.
            if (o==null || !o.TryGetValue(key,out v) || v==null) return fallback;
            try { return Mathf.Max(0,Mathf.RoundToInt(Convert.ToSingle(v,CultureInfo.InvariantCulture))); }
            catch { return fallback; }
        }
        public static void CostOf(int i, out int dust, out int divine)
        {
            // Overrides live under costs, keyed by tier label: with TierScheme 9 or more, slot 0
            // is looked up as T1, otherwise as T5. Missing entries fall back to DefaultCost, e.g.
            // slot 3 costs 110 dust and 10 divine dust.
            var tier = MiniJson.Obj(MiniJson.Obj(LootCatalog.EnchantRaw,"costs"),
                LootCatalog.TierScheme>=9 ? Labels[i] : OldLabels[i]);
            dust = Num(tier,"dust",DefaultCost[i,0]);
            divine = Num(tier,"divine",DefaultCost[i,1]);
        }
        /// <summary>
        /// Removal costs dust only: 10 unless the remove entry sets another amount.
        /// </summary>
        public static int RemoveCost => Num(MiniJson.Obj(LootCatalog.EnchantRaw,"remove"),"dust",10);

        // ---- The item ----
        public static (string def,string tier)? Of(ItemDrop.ItemData it)
        {
            string raw;
            // An item without the mark, or with an empty one, has no enchantment.
            if (it?.m_customData==null || !it.m_customData.TryGetValue(Mark,out raw) || string.IsNullOrEmpty(raw))
                return null;
            int c = raw.IndexOf('|');
            // Only the affix id before the bar is used; a value with no bar is taken whole.
            string def = c>0 ? raw.Substring(0,c) : raw;
            // The tier comes from the envelope, not from the mark, and a mark whose affix is gone
            // from the envelope reads as no enchantment.
            var a = GearEnvelope.Of(it)?.Affixes.Find(x=>x.Def==def);
            return a==null ? ((string,string)?)null : (def,a.Tier);
        }
        // The item's own suffix in the slot of "mine", when this is the one applied
        // to an item of mine (runes, reflection...). An enchantment merely worn on it doesn't count.
        public static bool Is(ItemDrop.ItemData it, GearEnvelope.Affix a)
        {
            var now = Of(it);
            // Also false when ItemSeal.Is reports the affix for this item.
            return now != null && a != null && now.Value.def==a.Def && !ItemSeal.Is(it,a);
        }
        /// <summary>
        /// Removes only the mark; the affix on the envelope is left as it is.
        /// </summary>
        public static void Clear(ItemDrop.ItemData it) { if (it!=null) it.m_customData?.Remove(Mark); }

        // ---- The rules ----
        private static string Base(ItemDrop.ItemData it)
        {
            // Runs the checks that depend on the item alone, in order. The first reason found is
            // returned as localised text; null lets the item be enchanted or cleared.
            if (it==null) return L.Id("enchant.why.no-item","Place an item to enchant");
            if (it.m_dropPrefab!=null && LootAffixes.HasUnique(it.m_dropPrefab.name))
                return L.Id("enchant.why.unique","Unique items cannot be enchanted");
            if (!Rarity.CanHave(it) || Jewels.IsSpecial(it) || Rarity.Of(it)>=ItemRarity.Unique
                || MirrorTotem.IsFull(it))
                return L.Id("enchant.why.not-gear","This item cannot be enchanted");
            if (Identify.Unidentified(it)) return L.Id("ui.identify.needed","This item must be identified before it can be used");
            if (ItemLock.Properties(it)) return ItemLock.Why(it);
            if (LootSystem.Disabled) return L.Id("loot.why.disabled","The loot system is disabled on this server");
            return null;
        }
        /// <summary>
        /// Returns the first reason the enchantment cannot be applied, or null; Apply runs it
        /// before anything is spent.
        /// </summary>
        public static string Why(Player p, ItemDrop.ItemData it, Row r, int i)
        {
            string no = Base(it);
            if (no!=null) return no;
            if (r==null || i<0 || i>5 || r.Tiers[i]==null) return L.Id("enchant.why.pick","Choose an enchantment and its tier");
            // Both the row's affix and the slot's owner must fit, since a borrowed T0 may have
            // different tags.
            if (!Fits(r,it) || !r.Owners[i].FitsTags(ItemTags.Of(it)))
                return L.Id("enchant.why.fits","This enchantment does not fit this item");
            // When the item belongs to a tab, the row must also be accepted on that tab for this
            // item.
            var tab = TabOf(it);
            if (tab!=null && !OnTab(r,tab,it))
                return L.Id("enchant.why.fits","This enchantment does not fit this item");
            if (!Open(p,r,i)) return L.Id("enchant.why.locked","This tier is not unlocked yet: find its scroll");
            // One enchantment per item, the astral line included
            if (Of(it)!=null) return L.Id("enchant.why.one","The item already has an enchantment; remove it first");
            var env = GearEnvelope.Of(it);
            // Capacity is taken as at least Magic, matching Apply, which raises lower items to
            // Magic.
            var base_ = Rarity.Of(it); if (base_<ItemRarity.Magic) base_ = ItemRarity.Magic;
            // BossEssences.Conflicts is asked about the slot's owner, and its message is returned
            // as given.
            if (BossEssences.Conflicts(env,r.Owners[i]))
                return BossEssences.Occupied;
            var place = r.Owners[i].Place;
            // Places are counted for the owner's place, prefix or suffix.
            if (LootRoller.FourAffixesFull(env,ItemTags.Of(it)) ||
                (env?.Count(place) ?? 0) >= LootRoller.Capacity(base_,place,ItemTags.Of(it)))
                return place==LootCatalog.Place.Suffix
                    ? L.Id("enchant.why.no-suffix","No free suffix place on this item")
                    : L.Id("enchant.why.no-prefix","No free prefix place on this item");
            // The same group or the same canon (Of Fire with Burning)
            var d = r.Owners[i];
            if (env!=null) foreach (var a in env.Affixes)
            {
                var other = a.Definition;
                // Blocks the same affix id, or any affix sharing a non-empty group with it.
                if (a.Def==d.Id || (other!=null && !string.IsNullOrEmpty(d.Group) && other.Group==d.Group))
                    return L.Id("enchant.why.group","The item already has a property of this kind");
            }
            return null;
        }

        public static string Pay(int dust, int divine)
        {
            // Only checks the dust near the table for the local player; nothing is taken here.
            var p = Player.m_localPlayer;
            if (StationStock.Have(p,"PT_AzuriteDust",StationStock.Near.Table)<dust)
                return string.Format(L.Id("runic.why.dust","Not enough azurite dust: {0} needed"),dust);
            if (StationStock.Have(p,"PT_DivineAzuriteDust",StationStock.Near.Table)<divine)
                return string.Format(L.Id("runic.why.divine","Not enough divine dust: {0} needed"),divine);
            return null;
        }

        public static bool Apply(Player p, ItemDrop.ItemData it, Row r, int i, System.Random rng, out string why)
        {
            why = Why(p,it,r,i);
            if (why!=null) return false;
            // Cost is looked up by slot index, so T0 uses the last DefaultCost row unless the
            // costs table sets it.
            int dust,divine; CostOf(i,out dust,out divine);
            why = Pay(dust,divine);
            if (why!=null) return false;
            // LootRoller.Enchant returns the new envelope, or null with its reason in why; the
            // item is not written yet.
            var env = LootRoller.Enchant(it,r.Owners[i],r.Tiers[i],rng,out why);
            if (env==null) return false;
            var inv = p.GetInventory();
            // Dust is taken after the roll succeeds and before any write, so a null result from
            // StationStock.Pay leaves the item unchanged.
            if (StationStock.Pay(p,new[]{("PT_AzuriteDust",dust),("PT_DivineAzuriteDust",divine)},StationStock.Near.Table)==null)
            { why = L.Id("runic.why.failed","The action failed; nothing was spent"); return false; }
            // Lifts a lower-rarity item to Magic before writing, as Why assumed for capacity.
            if (Rarity.Of(it)<ItemRarity.Magic) Rarity.Set(it,ItemRarity.Magic);
            env.Write(it);
            if (it.m_customData==null) it.m_customData = new Dictionary<string,string>();
            // The mark stores the owner's id (the T0 source, for a borrowed T0) and the slot
            // index.
            it.m_customData[Mark] = r.Owners[i].Id+"|#"+i;
            ItemAffixes.Invalidate(it);
            inv.Changed();
            return true;
        }

        public static bool Remove(Player p, ItemDrop.ItemData it, out string why)
        {
            why = Base(it);
            if (why!=null) return false;
            // The enchanted affix is found through the mark.
            var had = Of(it);
            if (had==null) { why = L.Id("enchant.why.none","The item has no enchantment"); return false; }
            int dust = RemoveCost;
            why = Pay(dust,0);
            if (why!=null) return false;
            // The affix is removed from an envelope decoded from the item's encoding; the item
            // keeps its old envelope until payment goes through.
            var env = GearEnvelope.Decode(GearEnvelope.Of(it).Encode());
            // If the mark names an affix the envelope no longer has, the mark is cleared and
            // nothing is charged.
            if (env.Affixes.RemoveAll(a=>a.Def==had.Value.def)==0)
            { Clear(it); why = L.Id("enchant.why.none","The item has no enchantment"); return false; }
            var inv = p.GetInventory();
            if (StationStock.Pay(p,new[]{("PT_AzuriteDust",dust)},StationStock.Near.Table)==null)
            { why = L.Id("runic.why.failed","The action failed; nothing was spent"); return false; }
            env.Write(it);
            // The mark is cleared after the envelope is written, so Of returns null from then on.
            Clear(it);
            ItemAffixes.Invalidate(it);
            inv.Changed();
            return true;
        }

        // ---- Armour base by kind ----
        // One row of bases per kind of source item: weapons, shields and the wearable slots.
        // `Sample` is a base of the group: it defines which affixes fit the whole row.
        public sealed class Tab
        {
            public string Id;
            public string Name;
            /// <summary>
            /// Prefab name of a base whose tags stand for the whole tab; null for jewellery.
            /// </summary>
            public string Sample;
            /// <summary>
            /// Decides membership from an item's tags.
            /// </summary>
            public Func<ItemTags, bool> Has;
        }
        /// <summary>
        /// TabOf returns the first tab whose Has matches, so order matters: staffs match on magical
        /// or can_cast before pickaxes are tried, and tools leave pickaxes out explicitly.
        /// </summary>
        public static readonly List<Tab> Tabs = new()
        {
            new Tab{Id="axe",Name="Axes",Sample="AxeBronze",Has=t=>t.Has("kind.Axes")},
            new Tab{Id="sword",Name="Swords",Sample="SwordBronze",Has=t=>t.Has("kind.Swords")},
            new Tab{Id="club",Name="Clubs",Sample="MaceBronze",Has=t=>t.Has("kind.Clubs")},
            new Tab{Id="knife",Name="Knives",Sample="KnifeCopper",Has=t=>t.Has("kind.Knives")},
            new Tab{Id="spear",Name="Spears",Sample="SpearBronze",Has=t=>t.Has("kind.Spears")},
            new Tab{Id="polearm",Name="Polearms",Sample="AtgeirBronze",Has=t=>t.Has("kind.Polearms")},
            new Tab{Id="bow",Name="Bows",Sample="BowFineWood",Has=t=>t.Has("kind.Bows")},
            new Tab{Id="crossbow",Name="Crossbows",Sample="CrossbowArbalest",Has=t=>t.Has("kind.Crossbows")},
            new Tab{Id="staff",Name="Staffs",Sample="StaffFireball",Has=t=>t.Has("magical")||t.Has("can_cast")},
            new Tab{Id="pickaxe",Name="Pickaxes",Sample="PickaxeBronze",Has=t=>t.Has("kind.Pickaxes")},
            new Tab{Id="shield",Name="Shields",Sample="ShieldBronzeBuckler",Has=t=>t.Has("shield")},
            new Tab{Id="helmet",Name="Helmets",Sample="HelmetBronze",Has=t=>t.Has("slot.helmet")},
            new Tab{Id="chest",Name="Chests",Sample="ArmorBronzeChest",Has=t=>t.Has("slot.chest")},
            new Tab{Id="legs",Name="Legs",Sample="ArmorBronzeLegs",Has=t=>t.Has("slot.legs")},
            new Tab{Id="cape",Name="Capes",Sample="CapeDeerHide",Has=t=>t.Has("slot.cape")},
            // No base: belt and ring share one row of bases. It carries both kinds of jewellery:
            // each enchantment fits its own, and a sample would only ever show one of them.
            new Tab{Id="jewellery",Name="Jewellery",Sample=null,Has=t=>t.Has("belt")||t.Has("ring")||t.Has("jewellery")},
            new Tab{Id="quiver",Name="Quivers",Sample="PoV_QuiverLeather",Has=t=>t.Has("quiver")},
            new Tab{Id="tool",Name="Tools",Sample="Hammer",Has=t=>t.Has("tool")&&!t.Has("kind.Pickaxes")},
        };
        public static string TabName(Tab t) => L.Id("enchant.tab."+t.Id,t.Name);
        public static Tab TabOf(ItemDrop.ItemData it)
        {
            if (it==null) return null;
            var tags = ItemTags.Of(it);
            return Tabs.Find(t=>t.Has(tags));
        }
        // The affixes for this kind of item. With a base of the group, the valid ones do not
        // depend on the individual base: any base of the same kind preserves the rules.
        // Without one (jewellery), the valid ones are those of any belt or ring base.
        static readonly Dictionary<string,ItemTags> sampleTags = new();
        // The valid affixes can depend on the armour base the sample is worn with.
        static readonly Dictionary<(string,DefenceBase),ItemTags> sampleOnBase = new();
        /// <summary>
        /// Armour kinds per tab id, stored with the ObjectDB item count they were collected at.
        /// </summary>
        static readonly Dictionary<string,(int version,List<DefenceBase> kinds)> tabBases = new();
        public static bool OnTab(Row r, Tab t, ItemDrop.ItemData target = null)
        {
            if (r==null || t==null) return false;
            // A base of the group decides: the one being enchanted, or any one of them.
            // Armour and shields are excluded here: they are tested against their base below.
            if (target!=null && t.Has(ItemTags.Of(target)) && !ItemTags.Of(target).Has("armour")
                && !ItemTags.Of(target).Has("shield")) return Fits(r,target);
            if (t.Sample==null)
            {
                // Jewellery has no sample: the row fits when any belt or ring base accepts it.
                foreach (var d in JewelleryBases()) if (r.Def.FitsTags(ItemTags.Of(d))) return true;
                return false;
            }
            // Sample tags come from a clone of the prefab's item data and are cached by name. If
            // ObjectDB lacks the sample, the row does not fit and nothing is cached.
            if (!sampleTags.TryGetValue(t.Sample,out var tags))
            {
                var drop = ObjectDB.instance?.GetItemPrefab(t.Sample)?.GetComponent<ItemDrop>();
                if (drop==null) return false;
                var data = drop.m_itemData.Clone(); data.m_dropPrefab = drop.gameObject;
                tags = ItemTags.Of(data); sampleTags[t.Sample] = tags;
            }
            // On a shield tab the target decides when it belongs to the tab; otherwise any of up
            // to three shield kinds will do.
            if (tags.Has("shield"))
            {
                if (target!=null && t.Has(ItemTags.Of(target)))
                    return r.Def.FitsTags(ItemTags.Of(target));
                foreach (var d in ShieldKinds()) if (r.Def.FitsTags(ItemTags.Of(d))) return true;
                return false;
            }
            // Weapon and tool samples decide by their own tags alone.
            if (!tags.Has("armour")) return r.Def.FitsTags(tags);
            // a suffix that belongs on armour is tested with the target's own base if it is there
            if (target!=null && t.Has(ItemTags.Of(target)))
                return r.Def.FitsTags(OnBase(t,tags,EquipmentDefences.Kind(target)));
            // otherwise any one of the row's armours is enough, as in the weapons
            if (r.Def.FitsTags(tags)) return true;
            // Any armour kind found for the tab that makes the affix fit is enough.
            foreach (var kind in BasesOf(t)) if (r.Def.FitsTags(OnBase(t,tags,kind))) return true;
            return false;
        }
        static ItemTags OnBase(Tab t, ItemTags tags, DefenceBase kind)
        {
            // Sample tags combined with each defence kind are cached per sample and kind.
            if (!sampleOnBase.TryGetValue((t.Sample,kind),out var out_))
                sampleOnBase[(t.Sample,kind)] = out_ = tags.WithDefence(kind);
            return out_;
        }
        // The armour bases of the row, one per kind: the first of them decides the tier, but any
        // one of them preserves it - what differs is the target axis, which follows the base.
        static List<DefenceBase> BasesOf(Tab t)
        {
            // The ObjectDB item count serves as the cache version, so a change in it rebuilds the
            // list. A missing ObjectDB gives version 0 and an empty list.
            int version = ObjectDB.instance!=null ? ObjectDB.instance.m_items.Count : 0;
            if (tabBases.TryGetValue(t.Id,out var got) && got.version==version) return got.kinds;
            var kinds = new List<DefenceBase>();
            if (version>0) foreach (var prefab in ObjectDB.instance.m_items)
            {
                // Uniques are skipped: the enchant denies those.
                var drop = prefab!=null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop==null || !EquipmentDefences.Wear(drop.m_itemData)
                    || LootAffixes.HasUnique(prefab.name)) continue;
                var cand = drop.m_itemData.Clone(); cand.m_dropPrefab = prefab;
                // Only wearable, non-unique prefabs that can have rarity and fall in this tab
                // count; each defence kind is kept once, in first-seen order.
                if (!Rarity.CanHave(cand) || TabOf(cand)!=t) continue;
                var kind = EquipmentDefences.Kind(cand);
                if (!kinds.Contains(kind)) kinds.Add(kind);
            }
            tabBases[t.Id] = (version,kinds);
            return kinds;
        }
        // The shield bases of the row, one per shield kind, three at most.
        // Uniques are skipped: the enchant denies those.
        static List<ItemDrop.ItemData> shields, jewellery;
        static List<ItemDrop.ItemData> ShieldKinds()
        {
            // The list is reused once it holds three shields; a shorter list is rebuilt on every
            // call.
            if (shields!=null && shields.Count>=3) return shields;
            shields = new();
            if (ObjectDB.instance==null) return shields;
            var found = new HashSet<ShieldKind>();
            foreach (var prefab in ObjectDB.instance.m_items)
            {
                var drop = prefab!=null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop==null || !EquipmentDefences.IsShield(drop.m_itemData)
                    || LootAffixes.HasUnique(prefab.name)) continue;
                var data = drop.m_itemData.Clone(); data.m_dropPrefab = prefab;
                // Keeps one base per shield kind, the first found in ObjectDB order.
                if (Rarity.CanHave(data) && found.Add(EquipmentDefences.ShieldKindOf(data)))
                { shields.Add(data); if (shields.Count>=3) break; }
            }
            return shields;
        }
        // The catchers of the jewellery row: belts and rings by their tags, six at most.
        // Uniques are skipped: the enchant denies those.
        private static List<ItemDrop.ItemData> JewelleryBases()
        {
            // Kept after it is first built: up to six non-unique prefabs tagged belt or ring, in
            // ObjectDB order.
            if (jewellery!=null) return jewellery;
            jewellery = new();
            if (ObjectDB.instance==null) return jewellery;
            foreach (var prefab in ObjectDB.instance.m_items)
            {
                var drop = prefab!=null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop==null) continue;
                var data = drop.m_itemData.Clone(); data.m_dropPrefab = prefab;
                var tags = ItemTags.Of(data);
                if ((tags.Has("belt") || tags.Has("ring")) && !LootAffixes.HasUnique(prefab.name))
                    jewellery.Add(data);
                // The count is checked after every prefab, so the scan stops as soon as the sixth
                // base is added.
                if (jewellery.Count>=6) break;
            }
            return jewellery;
        }
    }
}
