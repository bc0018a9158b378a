/*
 * Reads the loot catalog JSON once and turns it into static tables that the rest of the loot code
 * reads. The text comes from a file in the config folder when one exists, and otherwise from a
 * resource embedded in the assembly. Parse empties every table first, then fills them section by
 * section, and records each rejected row as a line in Problems instead of throwing. Affix rows
 * pass through ReadAffix and ReadMod, which check enums, tags, tiers and shape blocks; the
 * finished pool is then hashed into Stamp and checked for duplicate recipes. Lookups such as Find,
 * Retired and RarityAt call Ensure first, so the first query triggers the load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using PassiveTree.RunicCraft;
using UnityEngine;
using Selnotix.Api;

namespace PassiveTree.Loot
{
    /// <summary>loot-catalog.json - the shipped json, or a copy in the config folder that replaces it.</summary>
    public static class LootCatalog
    {
        /// <summary>
        /// The catalog's "enchant" object, kept as MiniJson returned it and replaced on every
        /// Parse; it is not checked here.
        /// </summary>
        internal static Dictionary<string, object> EnchantRaw;
        /// <summary>
        /// Counts the Parse runs that got past the root check. An empty or unparsable catalog
        /// returns before the increment and is not counted.
        /// </summary>
        public static int Loads;
        /// <summary>
        /// Set at the very start of Load, before parsing. A call to Ensure made while loading
        /// therefore does not start a second load. A load that yields no affixes still counts as
        /// loaded, and Ensure will not retry it.
        /// </summary>
        static bool loaded;
        /// <summary>
        /// Tables whose event list holds an id starting with this text (ordinal match) mark their
        /// unique entries as looking-glass items.
        /// </summary>
        public const string MirrorEventPrefix = "mirror-";

        /// <summary>
        /// One stat line of an affix or map affix as read from the catalog. ReadMod overwrites
        /// Form; a mod with a missing or unknown form is rejected, never left at Inc. Overs is
        /// null, not empty, when there are no subjects, so readers must check for null.
        /// </summary>
        public sealed class ModTemplate
        {
            public Stat Stat;
            public Subject[] Overs;
            public bool HasShape;
            public Mod Shape;
            public Form Form = Form.Inc;
            public float Scale = 0.01f;
            /// <summary>Flat string of the shape block - part of the comparison key for affix recipes.</summary>
            public string ShapeKey = "";
        }
        /// <summary>
        /// Builds a ModTemplate from one mod object and reports the first problem through bad. On
        /// failure the template is returned half filled, and callers must discard it whenever bad
        /// is not null. Checks run in the order tree, stat, form, subjects, and each failure
        /// returns at once. A "tree" block that parses sets the shape and its flattened key; one
        /// that fails stops the read. The stat must parse and also be a defined Stat value. The
        /// form must be named, since an empty form fails TryEnum.
        /// </summary>
        static ModTemplate ReadMod(object x, bool local, out string bad)
        {
            bad = null;
            var o = MiniJson.Obj(x);
            var t = new ModTemplate { Scale = Num(o, "scale", 0.01f) };
            var tree = MiniJson.Obj(o, "tree");
            if (tree != null)
            {
                if (TreeRemote.ParseMod(tree, out var shape)) { t.HasShape = true; t.Shape = shape; t.ShapeKey = Flat(tree); }
                else { bad = "tree line not parsed"; return t; }
            }
            if (!Attrs.ParseStat(MiniJson.Str(o, "stat"), true, out t.Stat) || !Enum.IsDefined(typeof(Stat), t.Stat))
            { bad = "unknown Stat " + MiniJson.Str(o, "stat"); return t; }
            if (!TryEnum(MiniJson.Str(o, "form"), out t.Form)) { bad = "form " + MiniJson.Str(o, "form"); return t; }
            var subs = new List<Subject>();
            foreach (var s in Strs(o, "subjects"))
                if (TryEnum(s, out Subject c)) subs.Add(c); else { bad = "unknown chip " + s; return t; }
            // Item is placed first in the list, so a local mod written with no subjects still gets
            // Overs = [Item] instead of null.
            if (local) subs.Insert(0, Subject.Item);  // Item.* operates on the item itself
            t.Overs = subs.Count > 0 ? subs.ToArray() : null;
            return t;
        }

        public static int Version { get; private set; }
        public static int TierScheme { get; private set; }

        /// <summary>
        /// True only for AilmentDamagePct whose subjects include Shock and whose effective form is
        /// Flat. When form holds the Form enum's default value, the stat's native form from
        /// Attrs.NativeForm is used in its place. ReadAffix uses this to keep affixes whose mods
        /// are all inert out of random generation.
        /// </summary>
        public static bool Inert(Stat stat, Form form, Subject[] overs)
        {
            if (stat != Stat.AilmentDamagePct || overs == null || Array.IndexOf(overs, Subject.Shock) < 0) return false;
            return (form == default(Form) ? Attrs.NativeForm(stat) : form) == Form.Flat;
        }

        public static bool Inert(Mod m) => Inert(m.Key, m.Form, m.Overs);

        /// <summary>
        /// Null or empty ids are never retired and do not trigger a load. Ids come from the
        /// catalog's retiredAffixes.ids list, and they stay listed even when the affix is still in
        /// the pool.
        /// </summary>
        public static bool Retired(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            Ensure();
            return retired.Contains(id);
        }

        /// <summary>
        /// Key for historical revisions: id "x" at revision 2 becomes "x|2". Storing and lookup
        /// must build the key the same way.
        /// </summary>
        static string RevisionKey(string id, int revision) => id + "|" + revision;

        /// <summary>
        /// Returns the current affix when its Rev matches the request; otherwise the legacy row
        /// stored under the same id and revision; otherwise null. Revisions below 1 count as 1,
        /// matching how ReadAffix clamps rev, so Find("x", 0) asks for revision 1. A current affix
        /// with a different Rev is not returned, even though its id exists.
        /// </summary>
        public static AffixDef Find(string id, int revision)
        {
            Ensure();
            if (id == null) return null;
            var rev = Mathf.Max(1, revision);
            if (ById.TryGetValue(id, out var current) && current.Rev == rev) return current;
            return historical.TryGetValue(RevisionKey(id, rev), out var old) ? old : null;
        }

        /// <summary>
        /// Current definition only, whatever its revision. Legacy rows are never returned here.
        /// </summary>
        public static AffixDef Find(string id)
        {
            Ensure();
            return id != null && ById.TryGetValue(id, out var a) ? a : null;
        }

        public static bool Loaded => loaded;

        /// <summary>
        /// Loads only on first use. Later reloads happen only through an explicit Load or Parse
        /// call.
        /// </summary>
        public static void Ensure()
        {
            if (!loaded) Load();
        }

        /// <summary>
        /// Adds an affix built in code to the live pool. Calls made before the first load are
        /// ignored, and an id already present keeps its first definition. The added affix joins no
        /// boss essence pool. If it is added after Parse has finished, it is also absent from Stamp
        /// and from the recipe check.
        /// </summary>
        internal static void AddAffix(AffixDef d)
        {
            if (!loaded || ById.ContainsKey(d.Id)) return;
            Affixes.Add(d);
            ById[d.Id] = d;
        }

        /// <summary>
        /// Reads the catalog text, parses it, and logs a summary line followed by every recorded
        /// problem. A config file wins over the embedded copy. If the file is absent or cannot be
        /// read, the embedded resource is used, and a read error is logged as a warning. Parse runs
        /// whatever text was obtained, and its own root check decides whether anything loads.
        /// </summary>
        public static void Load()
        {
            loaded = true;
            Selnotix.Api.Attributes.InjectAffixes();
            string text = null;
            var from = "embedded";
            try
            {
                // The override sits in a PathOfSelnotix folder under BepInEx's config path. When
                // present it replaces the embedded catalog as a whole, not section by section.
                var path = Path.Combine(Paths.ConfigPath, "PathOfSelnotix", "loot-catalog.json");
                if (File.Exists(path)) { text = File.ReadAllText(path); from = path; }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Loot] external catalog not read: " + e.Message);
            }
            if (text == null)
            {
                // The resource name is fixed. A missing resource leaves text null.
                using (var stream = typeof(LootCatalog).Assembly.GetManifestResourceStream("PassiveTree.loot.catalog.json"))
                {
                    if (stream != null)
                        using (var reader = new StreamReader(stream)) text = reader.ReadToEnd();
                }
            }
            Parse(text);
            Plugin.Log?.LogInfo($"[Loot] catalog v{Version} ({from}): affixes {Affixes.Count}, currencies {Currency.Count}, sources {Sources.Count}, problems {Problems.Count}");
            foreach (var p in Problems) Plugin.Log?.LogWarning("[Loot] " + p);
            Selnotix.Api.Pov.Mark("affixes");
        }

        /// <summary>
        /// Only values stored as double count as numbers. A missing key, a null object, a string
        /// such as "5", NaN and infinity all give def. The result is narrowed to float.
        /// </summary>
        static float Num(Dictionary<string, object> o, string key, float def)
        {
            if (o != null && o.TryGetValue(key, out var v) && v is double d && !double.IsNaN(d) && !double.IsInfinity(d)) return (float)d;
            return def;
        }

        /// <summary>
        /// Rounds with Mathf.RoundToInt, which sends halves to the even neighbour: 2.5 becomes 2
        /// and 3.5 becomes 4.
        /// </summary>
        static int Int(Dictionary<string, object> o, string key, int def) => Mathf.RoundToInt(Num(o, key, def));

        /// <summary>
        /// Always returns an array, empty when the key is missing or not a list. Items that are not
        /// strings, and empty strings, are dropped without a problem, so ["a", 3, ""] gives ["a"].
        /// </summary>
        static string[] Strs(Dictionary<string, object> o, string key)
        {
            var list = MiniJson.List(o, key);
            if (list == null) return new string[0];
            var r = new List<string>();
            foreach (var x in list) if (x is string s && s.Length > 0) r.Add(s);
            return r.ToArray();
        }

        /// <summary>
        /// Parses without regard to case, then rejects values that are not defined members.
        /// Enum.TryParse accepts numeric text and comma lists, so "99" or two names joined by a
        /// comma can parse to a number with no member; that fails here. v is written even on
        /// failure, so callers must ignore it then.
        /// </summary>
        static bool TryEnum<T>(string s, out T v) where T : struct
        {
            v = default(T);
            if (string.IsNullOrEmpty(s) || !Enum.TryParse(s, true, out v)) return false;
            return Enum.IsDefined(typeof(T), v);
        }

        /// <summary>
        /// Rebuilds the whole catalog from text. Every table is cleared first, so a second call
        /// replaces the catalog rather than merging into it. Sections are read in a fixed order
        /// that later checks depend on. Currency comes before tables, because a table's family must
        /// name a currency family. Affixes come before retired ids, pool exclusions and the recipe
        /// check. Tables and uniques come before FixLookingGlass.
        /// </summary>
        public static void Parse(string text)
        {
            // Boss essence pools are filled from the affixes section below, so they are emptied
            // along with the affix tables.
            BossEssences.Pools.Clear();
            Affixes.Clear();
            ById.Clear();
            historical.Clear();
            retired.Clear();
            RarityByLevel.Clear();
            MagicCount.Clear();
            RareCount.Clear();
            Sources.Clear();
            Currency.Clear();
            GlyphChances.Clear();
            Glyphs.Clear();
            Problems.Clear();
            Uniques.Clear();
            Tables.Clear();
            Exclude.Clear();
            ExcludeIngredients.Clear();
            ItemBaseRolls.Clear();
            MapAffixes.Clear();

            var root = MiniJson.Obj(MiniJson.Parse(text));
            // On a catalog that yields no object, every table stays empty. Version, TierScheme,
            // the limits and Stamp keep the values from the previous parse, and none of the later
            // readers or FixLookingGlass run.
            if (root == null) { Problems.Add("catalog empty or not parsed - no loot generated"); return; }
            Version = Int(root, "version", 0);
            // TierScheme defaults to 5 and is passed to TierNames when tier ids are read, so it
            // must be set before the map affix and affix sections.
            TierScheme = Int(root, "tierScheme", 5);

            // Base rolls are keyed by property name, and each multiplier is floored at 0.
            // DamagePerLevel falls back to damageMultiplier, not to 1: {"damageMultiplier":1.2}
            // gives Damage 1.2 and DamagePerLevel 1.2. CritChance is not clamped and stays -1 when
            // absent.
            var baseRolls = MiniJson.Obj(root, "itemBaseRolls");
            if (baseRolls != null)
                foreach (var kv in baseRolls)
                {
                    var b = MiniJson.Obj(kv.Value);
                    ItemBaseRolls[kv.Key] = new BaseRollDef
                    {
                        Damage = Mathf.Max(0f, Num(b, "damageMultiplier", 1f)),
                        DamagePerLevel = Mathf.Max(0f, Num(b, "damagePerLevelMultiplier", Num(b, "damageMultiplier", 1f))),
                        AscensionDamage = Mathf.Max(0f, Num(b, "ascensionDamageMultiplier", 1f)),
                        OneHandedAscension = MiniJson.Bool(b, "oneHandedAscensionReference"),
                        CritChance = Num(b, "critChance", -1f),
                        BreakCoefficient = Mathf.Max(0f, Num(b, "armourBreakCoefficient", 1f)),
                        BleedSeconds = Mathf.Max(0f, Num(b, "bleedSeconds", 0f)),
                    };
                }
            // Prefab names are stored as sets, so repeated names collapse into one.
            foreach (var s in Strs(root, "lootExclude")) Exclude.Add(s);
            foreach (var s in Strs(root, "lootExcludeIngredients")) ExcludeIngredients.Add(s);

            var limits = MiniJson.Obj(root, "limits");
            // Both limits default to three. They also cap the affix counts read below.
            MaxPrefixes = Int(limits, "prefixes", 3);
            MaxSuffixes = Int(limits, "suffixes", 3);
            var stars = MiniJson.Obj(root, "stars");
            QuantityPerStar = Num(stars, "quantityPerStar", 0.1f);
            RarityPerStar = Num(stars, "rarityPerStar", 0.2f);
            RareGuaranteeMinLevel = Int(root, "rareGuaranteeMinLevel", 43);
            // UniqueChance is clamped to 0..1 and the weight floor to at least 0. The two star
            // factors are taken as given.
            UniqueChance = Mathf.Clamp01(Num(root, "uniqueChance", 0.0005f));
            UniqueWeightFloor = Mathf.Max(0f, Num(root, "uniqueWeightFloor", 10f));

            // Each point needs non-negative weights with a positive sum. (0, 0, 0) is reported and
            // left out; (5, 0, 0) is kept. Items that are not objects are skipped without a
            // problem.
            foreach (var x in MiniJson.List(root, "rarityByLevel") ?? new List<object>())
            {
                var r = MiniJson.Obj(x);
                if (r == null) continue;
                var point = new RarityPoint { Level = Int(r, "level", 0), Common = Num(r, "common", 0f), Magic = Num(r, "magic", 0f), Rare = Num(r, "rare", 0f) };
                if (point.Common < 0f || point.Magic < 0f || point.Rare < 0f || point.Common + point.Magic + point.Rare <= 0f)
                    Problems.Add("rarityByLevel " + point.Level + ": weights not valid");
                else RarityByLevel.Add(point);
            }
            // RarityAt reads the first and last points as the ends and walks neighbouring pairs,
            // so the list must stay sorted by level.
            RarityByLevel.Sort((p, q) => p.Level.CompareTo(q.Level));

            var counts = MiniJson.Obj(root, "affixCount");
            // A magic item is allowed two affixes only when both limits are above zero; with
            // MaxSuffixes 0 the magic cap is 1. Rare items may hold up to MaxPrefixes +
            // MaxSuffixes affixes, which is 6 with limits of 3 and 3.
            ReadCounts(MiniJson.List(counts, "magic"), MagicCount, 1, MaxPrefixes > 0 && MaxSuffixes > 0 ? 2 : 1);
            ReadCounts(MiniJson.List(counts, "rare"), RareCount, 3, MaxPrefixes + MaxSuffixes);

            // Rows without an id are skipped without a problem. A later row with the same id
            // replaces the earlier one. Gear and currency weights default to 35 and 65, and all
            // weights and lambda are floored at 0.
            foreach (var x in MiniJson.List(root, "sources") ?? new List<object>())
            {
                var w = MiniJson.Obj(x);
                var sourceId = MiniJson.Str(w, "id");
                if (sourceId.Length == 0) continue;
                var source = new SourceDef
                {
                    Id = sourceId,
                    Lambda = Mathf.Max(0f, Num(w, "lambda", 0f)),
                    Gear = Mathf.Max(0f, Num(w, "gear", 35f)),
                    Currency = Mathf.Max(0f, Num(w, "currency", 65f)),
                    Jewel = Mathf.Max(0f, Num(w, "jewel", 0f)),
                };
                // When a minimum rarity is missing or unknown it stays at the enum default, and no
                // problem is recorded.
                if (TryEnum(MiniJson.Str(w, "minRarityEarly"), out ItemRarity early)) source.MinRarityEarly = early;
                if (TryEnum(MiniJson.Str(w, "minRarityLate"), out ItemRarity late)) source.MinRarityLate = late;
                foreach (var e in MiniJson.List(w, "extra") ?? new List<object>())
                {
                    var extra = MiniJson.Obj(e);
                    var family = MiniJson.Str(extra, "family");
                    // An extra without a family is reported and skipped, but the source itself is
                    // still kept. Chance is clamped to 0..1 and boost floored at 0.
                    if (family.Length == 0) Problems.Add("source " + sourceId + ": extra without family");
                    else source.Extra.Add(new ExtraDef { Family = family, Chance = Mathf.Clamp01(Num(extra, "chance", 0f)), Boost = Mathf.Max(0f, Num(extra, "boost", 0f)) });
                }
                Sources[sourceId] = source;
            }

            foreach (var x in MiniJson.List(root, "currency") ?? new List<object>())
            {
                var c = MiniJson.Obj(x);
                var id = MiniJson.Str(c, "id");
                if (id.Length == 0) continue;
                var family = MiniJson.Str(c, "family");
                // A row is kept when its id is a rune id or its family is in ItemFamilies. Any
                // other family therefore needs a rune id. A row failing both tests is reported.
                if (!Runes.All.Exists(k => k.Id == id) && !ItemFamilies.Contains(family))
                {
                    Problems.Add("currency " + id + ": no such item");
                    continue;
                }
                Currency.Add(new CurrencyDef
                {
                    Id = id,
                    Family = family,
                    Tier = Mathf.Max(1, Int(c, "tier", 1)),
                    Weight = Mathf.Max(0f, Num(c, "weight", 100f)),
                    Sources = Strs(c, "sources"),
                    Kinds = Strs(c, "kinds"),
                    WorldKey = MiniJson.Str(c, "worldKey"),
                    FromLevel = Mathf.Max(0, Int(c, "fromLevel", 0)),
                    MinLevel = Int(c, "minLevel", 0),
                    MaxLevel = MiniJson.Has(c, "maxLevel") ? Int(c, "maxLevel", int.MaxValue) : int.MaxValue,
                    StackMin = Mathf.Max(1, Int(c, "stackMin", 1)),
                    StackMax = Mathf.Max(1, Int(c, "stackMax", 1)),
                    Corrupted = MiniJson.Has(c, "corrupted") && MiniJson.Bool(c, "corrupted"),
                });
            }

            // Mods and danger mods are read without the local Item subject. The first bad mod
            // rejects the whole row, and danger mods are not read once a normal mod has failed.
            // Rows with no tiers are reported and left out. Tiers are not checked beyond the
            // floors on weight and level.
            foreach (var x in MiniJson.List(root, "mapAffixes") ?? new List<object>())
            {
                var m = MiniJson.Obj(x);
                var rowId = MiniJson.Str(m, "id");
                if (rowId.Length == 0) continue;
                var row = new MapAffixRow
                {
                    Id = rowId,
                    Family = MiniJson.Str(m, "family"),
                    Name = MiniJson.Str(m, "name"),
                    Text = MiniJson.Str(m, "text"),
                    DangerText = MiniJson.Str(m, "dangerText"),
                    Needs = MiniJson.Str(m, "needs"),
                    Rev = Mathf.Max(1, Int(m, "rev", 1)),
                    Weight = Mathf.Max(0f, Num(m, "weight", 1f)),
                    OneTier = MiniJson.Has(m, "oneTier") && MiniJson.Bool(m, "oneTier"),
                    Excludes = Strs(m, "excludes"),
                    BonusRound = MiniJson.Str(m, "bonusRound"),
                    DangerRound = MiniJson.Str(m, "dangerRound"),
                };
                // Shared by both mod loops, so that after a failure the danger loop is skipped and
                // the row is reported with the first failure.
                string bad = null;
                foreach (var y in MiniJson.List(m, "mods") ?? new List<object>())
                {
                    var mod = ReadMod(y, false, out bad);
                    if (bad != null) break;
                    row.Mods.Add(mod);
                }
                if (bad == null)
                    foreach (var y in MiniJson.List(m, "dangerMods") ?? new List<object>())
                    {
                        var mod = ReadMod(y, false, out bad);
                        if (bad != null) break;
                        row.DangerMods.Add(mod);
                    }
                if (bad != null) { Problems.Add("map affix " + rowId + ": " + bad); continue; }
                foreach (var y in MiniJson.List(m, "tiers") ?? new List<object>())
                {
                    var tier = MiniJson.Obj(y);
                    // Map tier ids go through TierNames.FromSchemeMap with the current TierScheme,
                    // while affix tiers use FromScheme.
                    row.Tiers.Add(new MapAffixTier
                    {
                        Id = TierNames.FromSchemeMap(MiniJson.Str(tier, "id"), TierScheme),
                        Bonus = Num(tier, "bonus", 0f),
                        Danger = Num(tier, "danger", 0f),
                        Weight = Mathf.Max(0f, Num(tier, "weight", 1f)),
                        MinLevel = Mathf.Max(0, Int(tier, "minLevel", 0)),
                    });
                }
                if (row.Tiers.Count == 0) Problems.Add("map affix " + rowId + ": no tiers");
                else MapAffixes.Add(row);
            }

            EnchantRaw = MiniJson.Obj(root, "enchant");
            Loads++;
            // Runs after currency, sources and map affixes are filled, but before glyphs, uniques,
            // tables and affixes are read. Any affix added through AddAffix from here on is
            // already in ById when the affixes section is read. A catalog affix with the same id
            // is then reported as a duplicate and dropped.
            LootExt.Inject();

            // Chance per source id, clamped to 0..1. A repeated id keeps the last chance, and rows
            // without an id are skipped without a problem.
            foreach (var x in MiniJson.List(root, "glyphSources") ?? new List<object>())
            {
                var g = MiniJson.Obj(x);
                var glyphSource = MiniJson.Str(g, "id");
                if (glyphSource.Length != 0) GlyphChances[glyphSource] = Mathf.Clamp01(Num(g, "chance", 0f));
            }
            foreach (var x in MiniJson.List(root, "glyphs") ?? new List<object>())
            {
                var g = MiniJson.Obj(x);
                var glyph = MiniJson.Str(g, "id");
                if (glyph.Length == 0) continue;
                // A glyph must exist in RunicCraft.Defs and name a Heightmap.Biome, matched
                // without regard to case. The stored pair is its weight (default 100, floored at
                // 0) and that first biome.
                if (PassiveTree.RunicCraft.Defs.Glyph(glyph) == null) { Problems.Add("glyph " + glyph + ": no such item"); continue; }
                if (!TryEnum(MiniJson.Str(g, "firstBiome"), out Heightmap.Biome biome)) { Problems.Add("glyph " + glyph + ": unknown biome"); continue; }
                Glyphs[glyph] = (Mathf.Max(0f, Num(g, "weight", 100f)), biome);
            }

            foreach (var x in MiniJson.List(root, "uniques") ?? new List<object>())
            {
                // An entry without an id is reported under "unique". An entry whose id
                // PreviewBuild.Unique rejects is dropped without a problem.
                var entry = ReadEntry(MiniJson.Obj(x), "unique");
                if (entry != null && PreviewBuild.Unique(entry.Id)) Uniques.Add(entry);
            }

            foreach (var x in MiniJson.List(root, "tables") ?? new List<object>())
            {
                var o = MiniJson.Obj(x);
                var id = MiniJson.Str(o, "id");
                if (id.Length == 0) { Problems.Add("table without id"); continue; }
                // The duplicate check looks only at tables already accepted, so a table rejected
                // earlier does not block a later one with the same id.
                if (Tables.Exists(other => other.Id == id)) { Problems.Add("table " + id + ": duplicate id"); continue; }
                var table = new TableDef
                {
                    Id = id,
                    Creatures = Strs(o, "creatures"),
                    Chests = Strs(o, "chests"),
                    Events = Strs(o, "events"),
                    Attempts = Mathf.Max(0f, Num(o, "attempts", 1f)),
                    Chance = Mathf.Clamp01(Num(o, "chance", 1f)),
                    QuantityAttempts = MiniJson.Str(o, "quantityPolicy") != "none",
                    RarityChance = MiniJson.Str(o, "rarityPolicy") != "none",
                    FirstKill = MiniJson.Has(o, "firstKill") && MiniJson.Bool(o, "firstKill"),
                };
                foreach (var y in MiniJson.List(o, "entries") ?? new List<object>())
                {
                    var entry = ReadEntry(MiniJson.Obj(y), "table " + id);
                    if (entry != null) table.Entries.Add(entry);
                }
                // A treasure-kind table must use a kind listed in LootDrops.TreasureKinds. Its
                // creature, chest and event lists are emptied, so it never matches those triggers.
                // It is kept even without entries, and an unknown currency family is only
                // reported, not rejected.
                var kind = MiniJson.Str(o, "treasureKind");
                if (kind.Length > 0)
                {
                    if (Array.IndexOf(LootDrops.TreasureKinds, kind) < 0)
                    {
                        Problems.Add("table " + id + ": unknown map kind " + kind);
                        // An unknown kind rejects the table: the continue skips every Add below.
                        continue;
                    }
                    table.TreasureKind = kind;
                    table.KindWeight = Mathf.Max(0f, Num(o, "kindWeight", 0f));
                    table.BossMultiplier = Mathf.Max(0f, Num(o, "bossMultiplier", 1f));
                    table.Family = MiniJson.Str(o, "family");
                    table.KindMinLevel = Mathf.Max(0, Int(o, "kindMinLevel", 0));
                    if (table.Family.Length > 0 && !Currency.Exists(c => c.Family == table.Family))
                        Problems.Add("table " + id + ": no currency family " + table.Family);
                    table.Creatures = new string[0];
                    table.Chests = new string[0];
                    table.Events = new string[0];
                    Tables.Add(table);
                }
                else if (table.Creatures.Length == 0 && table.Chests.Length == 0 && table.Events.Length == 0 || table.Entries.Count == 0)
                    Problems.Add("table " + id + ": no creatures, chests, events or entries");
                else Tables.Add(table);
            }

            // Disabled affixes are already reported inside ReadAffix. A duplicate id keeps the
            // first affix and reports the later one.
            foreach (var x in MiniJson.List(root, "affixes") ?? new List<object>())
            {
                var affix = ReadAffix(MiniJson.Obj(x));
                if (affix == null) continue;
                if (ById.ContainsKey(affix.Id)) { Problems.Add("affix " + affix.Id + ": duplicate id"); continue; }
                Affixes.Add(affix);
                ById[affix.Id] = affix;
                // Affixes that name a boss essence are grouped into one list per essence, in
                // catalog order.
                if (!string.IsNullOrEmpty(affix.BossEssence))
                {
                    if (!BossEssences.Pools.TryGetValue(affix.BossEssence, out var pool))
                        BossEssences.Pools[affix.BossEssence] = pool = new List<AffixDef>();
                    pool.Add(affix);
                }
            }

            // Stamp fingerprints the affix pool, with one line per affix in pool order. Each line
            // holds the id and Rev, each mod's Stat and Form as numbers with Scale in round-trip
            // form, and each tier's id, Min, Max and Step. Text, weights, levels and tags are not
            // included, so changing only those keeps the stamp. Reordering affixes or renumbering
            // the enums changes it.
            var stamp = new System.Text.StringBuilder();
            foreach (var affix in Affixes)
            {
                stamp.Append(affix.Id).Append('|').Append(affix.Rev);
                foreach (var mod in affix.Mods)
                    stamp.Append('|').Append((int)mod.Stat).Append(',').Append((int)mod.Form).Append(',').Append(mod.Scale.ToString("R", CultureInfo.InvariantCulture));
                foreach (var tier in affix.Tiers)
                    stamp.Append('|').Append(tier.Id).Append(',').Append(tier.Min.ToString("R", CultureInfo.InvariantCulture)).Append(',').Append(tier.Max.ToString("R", CultureInfo.InvariantCulture)).Append(',').Append(tier.Step.ToString("R", CultureInfo.InvariantCulture));
                stamp.Append('\n');
            }
            // The 32-bit hash is cast to uint and written as eight lowercase hex digits after "c";
            // a hash of -1 becomes "cffffffff".
            Stamp = "c" + ((uint)stamp.ToString().GetStableHashCode()).ToString("x8");

            foreach (var id in Strs(MiniJson.Obj(root, "retiredAffixes"), "ids"))
            {
                retired.Add(id);
                // A retired id still in the pool is reported but kept there. Retired(id) is still
                // true for it.
                if (ById.ContainsKey(id)) Problems.Add("retired affix " + id + " is still in the pool");
            }
            // Legacy rows pass the same ReadAffix checks, so a broken one is reported as disabled.
            // Valid rows are stored only under id|rev for Find(id, revision) and never join the
            // pool or ById. Two rows with the same id and rev keep the last.
            foreach (var x in MiniJson.List(root, "legacyAffixes") ?? new List<object>())
            {
                var affix = ReadAffix(MiniJson.Obj(x));
                if (affix != null) historical[RevisionKey(affix.Id, affix.Rev)] = affix;
            }

            // Maps an item tag to a list of affix ids. The tag must be known to ItemTags and the
            // value must be a list. Each id that is not a string or not in the pool is reported;
            // each valid affix gets the tag in RandomPoolExclusions.
            var exclusions = MiniJson.Obj(root, "randomPoolExclusions");
            if (exclusions != null)
                foreach (var kv in exclusions)
                {
                    var list = ItemTags.Known(kv.Key) ? kv.Value as List<object> : null;
                    if (list == null) { Problems.Add("Invalid random affix pool for tag: " + kv.Key); continue; }
                    foreach (var y in list)
                    {
                        if (y is string affixId && ById.TryGetValue(affixId, out var affix)) affix.RandomPoolExclusions.Add(kv.Key);
                        else Problems.Add("Unknown affix in random pool for " + kv.Key + ": " + y?.ToString());
                    }
                }

            // Same shape as the exclusions, but keyed by base id, and the key is not checked. Each
            // valid affix records the base in RandomBaseExceptions, which lets that base skip the
            // tag exclusions in FitsRandomTags.
            var baseExceptions = MiniJson.Obj(root, "randomPoolBaseExceptions");
            if (baseExceptions != null)
                foreach (var kv in baseExceptions)
                {
                    var list = kv.Value as List<object>;
                    if (list == null) { Problems.Add("Invalid affix list for base: " + kv.Key); continue; }
                    foreach (var y in list)
                    {
                        if (y is string affixId && ById.TryGetValue(affixId, out var affix)) affix.RandomBaseExceptions.Add(kv.Key);
                        else Problems.Add("Unknown affix for base " + kv.Key + ": " + y?.ToString());
                    }
                }

            // These readers run once the affix pool is complete, and they add to the same Problems
            // list.
            StarKillRewards.Read(root);
            UniqueItems.Read(root, Problems);
            UniqueGear.Read(root, Problems);

            // Flags pool affixes that would behave the same. The key joins Target, each mod's
            // Stat, Form, subjects and shape key, the three tag lists, a boss family and
            // BossEssence. Scale and tiers are not in the key, so two affixes that differ only in
            // their numbers count as the same recipe. The later one is reported, and both stay in
            // the pool.
            var recipes = new Dictionary<string, string>();
            foreach (var affix in Affixes)
            {
                var boss = "";
                // When several boss families from Enchants.Bosses appear in the affix's families,
                // the last one in Bosses order wins.
                foreach (var e in PassiveTree.RunicCraft.Enchants.Bosses)
                    if (Array.IndexOf(affix.Families, e.Item1) >= 0) boss = e.Item1;
                var recipe = affix.Target + ":"
                    + string.Join("|", affix.Mods.ConvertAll(mt => mt.Stat + "/" + mt.Form + "/" + string.Join<Subject>(",", mt.Overs ?? new Subject[0]) + "/" + mt.ShapeKey).ToArray())
                    + ":" + string.Join(",", affix.AllowAll) + ":" + string.Join(",", affix.AllowAny) + ":" + string.Join(",", affix.DenyAny)
                    + ":" + boss + ":" + affix.BossEssence;
                if (recipes.TryGetValue(recipe, out var same)) Problems.Add("affix " + affix.Id + ": same recipe as " + same);
                else recipes[recipe] = affix.Id;
            }
            // Runs last, once the tables and every unique source above are filled.
            FixLookingGlass();
        }

        /// <summary>
        /// True when prefab is a unique of any kind and appears as an entry in a table whose events
        /// include an id starting with MirrorEventPrefix. Treasure-kind tables have their events
        /// emptied in Parse, so they never qualify.
        /// </summary>
        public static bool LookingGlassItem(string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || !UniquePrefab(prefab)) return false;
            foreach (var table in Tables)
            {
                if (!Array.Exists(table.Events, ev => ev.StartsWith(MirrorEventPrefix, StringComparison.Ordinal))) continue;
                foreach (var entry in table.Entries) if (entry.Id == prefab) return true;
            }
            return false;
        }

        /// <summary>
        /// A prefab counts as unique when UniqueGear, UniqueItems or the catalog's uniques know it,
        /// or when it is a jewel whose rarity is Unique. A jewel with no rarity is compared as the
        /// enum default.
        /// </summary>
        static bool UniquePrefab(string prefab)
        {
            if (UniqueGear.Known(prefab) || UniqueItems.Known(prefab) || Uniques.Exists(u => u.Id == prefab)) return true;
            var jewel = Jewels.Find(prefab);
            return jewel != null && jewel.Rarity.GetValueOrDefault() == ItemRarity.Unique;
        }

        /// <summary>
        /// First removes the "looking-glass" influence from everything, so items that no longer
        /// qualify after a reload lose it. It is then fixed on each qualifying entry; an id found
        /// in several tables is simply fixed again.
        /// </summary>
        static void FixLookingGlass()
        {
            Influences.Unfix("looking-glass");
            foreach (var table in Tables)
                foreach (var entry in table.Entries)
                    if (LookingGlassItem(entry.Id)) Influences.Fix(entry.Id, "looking-glass");
        }

        /// <summary>
        /// Returns null and records a problem under the given label when the id is missing. Weight
        /// defaults to 100 and is floored at 0, and both stack sizes are at least 1. minLevel is
        /// not clamped, and maxLevel is open when absent.
        /// </summary>
        static EntryDef ReadEntry(Dictionary<string, object> o, string where)
        {
            var id = MiniJson.Str(o, "id");
            if (id.Length == 0) { Problems.Add(where + ": entry without id"); return null; }
            return new EntryDef
            {
                Id = id,
                Weight = Mathf.Max(0f, Num(o, "weight", 100f)),
                MinLevel = Int(o, "minLevel", 0),
                MaxLevel = MiniJson.Has(o, "maxLevel") ? Int(o, "maxLevel", int.MaxValue) : int.MaxValue,
                StackMin = Mathf.Max(1, Int(o, "stackMin", 1)),
                StackMax = Mathf.Max(1, Int(o, "stackMax", 1)),
                Sources = Strs(o, "sources"),
            };
        }

        /// <summary>
        /// Keeps each pair whose count is in 1..max and whose weight is positive, and reports the
        /// others. If nothing valid remains, even when the list is missing, one entry with the
        /// fallback count and weight 1 is added, so the list is never empty. A missing rare list
        /// therefore yields a single count-3 entry.
        /// </summary>
        static void ReadCounts(List<object> list, List<CountWeight> into, int fallback, int max)
        {
            foreach (var x in list ?? new List<object>())
            {
                var o = MiniJson.Obj(x);
                var count = Int(o, "count", 0);
                var weight = Num(o, "weight", 0f);
                if (count < 1 || count > max || weight <= 0f) Problems.Add("affixCount: " + count + " / " + weight + " out of range");
                else into.Add(new CountWeight { Count = count, Weight = weight });
            }
            if (into.Count == 0) into.Add(new CountWeight { Count = fallback, Weight = 1f });
        }

        /// <summary>
        /// Builds an AffixDef. When any check fails it returns null and records an "affix …
        /// disabled" problem. The early checks do not stop one another, so if several of place,
        /// target, profile, weight, text and tags are wrong, the reason reported is the last of
        /// them. Mods and tiers are read only while no failure is known. Optional flags are false
        /// when absent, except Generation and Scaled, which are true.
        /// </summary>
        static AffixDef ReadAffix(Dictionary<string, object> o)
        {
            var id = MiniJson.Str(o, "id");
            if (id.Length == 0) { Problems.Add("affix without id"); return null; }
            var a = new AffixDef
            {
                Id = id,
                Rev = Mathf.Max(1, Int(o, "rev", 1)),
                Text = MiniJson.Str(o, "text"),
                Group = MiniJson.Str(o, "group"),
                BossEssence = MiniJson.Str(o, "bossEssence"),
                RandomProfile = MiniJson.Str(o, "randomProfile"),
                TrinketPulse = MiniJson.Bool(o, "trinketPulse"),
                EndgameTrinket = MiniJson.Bool(o, "endgameTrinket"),
                WorkTool = MiniJson.Bool(o, "workTool"),
                Families = Strs(o, "families"),
                AllowAll = Strs(o, "allowAll"),
                AllowAny = Strs(o, "allowAny"),
                DenyAny = Strs(o, "denyAny"),
                MinLevel = Int(o, "minLevel", 0),
                MaxLevel = MiniJson.Has(o, "maxLevel") ? Int(o, "maxLevel", int.MaxValue) : int.MaxValue,
                Weight = Num(o, "weight", 100f),
                Generation = !MiniJson.Has(o, "generation") || MiniJson.Bool(o, "generation"),
                AutoText = MiniJson.Has(o, "autoText") && MiniJson.Bool(o, "autoText"),
                Enchant = MiniJson.Has(o, "enchant") && MiniJson.Bool(o, "enchant"),
                Scaled = !MiniJson.Has(o, "scaled") || MiniJson.Bool(o, "scaled"),
                OneRoll = MiniJson.Has(o, "oneRoll") && MiniJson.Bool(o, "oneRoll"),
            };
            // Without a group, the affix forms a group of its own under its id.
            if (a.Group.Length == 0) a.Group = a.Id;
            string bad = null;
            if (!TryEnum(MiniJson.Str(o, "place"), out a.Place)) bad = "place";
            if (!TryEnum(MiniJson.Str(o, "target"), out a.Target)) bad = "target";
            if (!string.IsNullOrEmpty(a.RandomProfile) && !ItemTags.Known(a.RandomProfile)) bad = "unknown random profile " + a.RandomProfile;
            if (a.Weight < 0f) bad = "weight < 0";
            if (!a.AutoText && string.IsNullOrEmpty(a.Text)) bad = "no text";
            foreach (var tag in Concat(a.AllowAll, a.AllowAny, a.DenyAny))
                if (!ItemTags.Known(tag)) { bad = "unknown tag " + tag; break; }
            foreach (var x in MiniJson.List(o, "mods") ?? new List<object>())
            {
                // Target Local puts the Item subject on every mod of the affix.
                var mod = ReadMod(x, a.Target == Target.Local, out var modBad);
                if (modBad != null) { bad = modBad; break; }
                a.Mods.Add(mod);
            }
            if (bad == null && a.Mods.Count == 0) bad = "no mods";
            // Dodge chance mods keep the affix out of random generation. It still loads and can be
            // found by id.
            if (bad == null && a.Mods.Exists(m => m.Stat == Stat.DodgeChance)) a.Generation = false;
            // When every mod is inert, the affix is also kept out of generation. A mod with a
            // shape block is judged by the shape's subjects when it has any, and otherwise by its
            // own.
            if (bad == null && a.Mods.Count > 0
                && a.Mods.TrueForAll(m => Inert(m.Stat, m.Form, m.HasShape && m.Shape.Overs != null && m.Shape.Overs.Length != 0 ? m.Shape.Overs : m.Overs)))
                a.Generation = false;
            foreach (var x in MiniJson.List(o, "tiers") ?? new List<object>())
            {
                // Checked inside the loop, so an earlier failure skips reading tiers altogether.
                if (bad != null) break;
                var t = MiniJson.Obj(x);
                var tier = new TierDef
                {
                    Id = TierNames.FromScheme(MiniJson.Str(t, "id"), TierScheme),
                    Min = Num(t, "min", float.NaN),
                    Max = Num(t, "max", float.NaN),
                    Step = Num(t, "step", 1f),
                    MinLevel = Int(t, "minLevel", 0),
                    MaxLevel = MiniJson.Has(t, "maxLevel") ? Int(t, "maxLevel", int.MaxValue) : int.MaxValue,
                    Weight = Num(t, "weight", 100f),
                    Special = MiniJson.Has(t, "special") && MiniJson.Bool(t, "special"),
                };
                // Checks run in order: id; both bounds present with Max not below Min (missing
                // bounds default to NaN); a positive step that divides the range within 0.001;
                // non-negative weight; a unique id. Min 10, Max 20, Step 3 gives 3.333, which is
                // 0.333 from 3, so it is rejected. Step 2.5 gives exactly 4 and passes. With the
                // default step 1, Min 1.5 and Max 3 fail.
                if (tier.Id.Length == 0) bad = "tier without id";
                else if (float.IsNaN(tier.Min) || float.IsNaN(tier.Max) || tier.Max < tier.Min) bad = "tier " + tier.Id + ": range";
                else if (tier.Step <= 0f || Mathf.Abs((tier.Max - tier.Min) / tier.Step - Mathf.Round((tier.Max - tier.Min) / tier.Step)) > 0.001f)
                    bad = "tier " + tier.Id + ": range not a multiple of the step";
                else if (tier.Weight < 0f) bad = "tier " + tier.Id + ": weight";
                else if (a.Tier(tier.Id) != null) bad = "tier " + tier.Id + ": duplicate";
                else a.Tiers.Add(tier);
            }
            if (bad == null && a.Tiers.Count == 0) bad = "no tiers";
            if (bad != null) { Problems.Add("affix " + id + " disabled: " + bad); return null; }
            // Conditions are counted only after all mods are in, because MultipleConditions
            // depends on all of them.
            a.CheckConditions();
            return a;
        }

        /// <summary>Stringifies a shape block for the comparison key - keys sorted, so the
        /// same tree described by two definitions is the same.</summary>
        static string Flat(object v)
        {
            // Dictionaries print as {key=value;} with keys in ordinal order. Lists print as
            // [item,] in their own order, and both keep trailing separators. Other values go
            // through the invariant culture, and null becomes empty. An object with b = 1 and a =
            // a list of 2 and "x" becomes {a=[2,x,];b=1;}.
            if (v is Dictionary<string, object> d)
            {
                var ks = new List<string>(d.Keys);
                ks.Sort(StringComparer.Ordinal);
                var s = new System.Text.StringBuilder("{");
                foreach (var k in ks) s.Append(k).Append('=').Append(Flat(d[k])).Append(';');
                return s.Append('}').ToString();
            }
            if (v is List<object> l)
            {
                var s = new System.Text.StringBuilder("[");
                foreach (var e in l) s.Append(Flat(e)).Append(',');
                return s.Append(']').ToString();
            }
            return v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// Yields the strings of each array in turn, lazily, without copying them into one array.
        /// </summary>
        static IEnumerable<string> Concat(params string[][] lists)
        {
            foreach (var list in lists)
                foreach (var s in list) yield return s;
        }

        /// <summary>
        /// Returns the common, magic and rare weights for an item level by linear interpolation
        /// between the two surrounding points. Below the first point or above the last, the end
        /// point's weights are used. With no points everything is common: (1, 0, 0). The weights
        /// are not normalised. Points at level 10 (80, 20, 0) and level 30 (40, 40, 20) give f =
        /// 0.5 at level 20, so (60, 30, 10).
        /// </summary>
        public static void RarityAt(int level, out float common, out float magic, out float rare)
        {
            Ensure();
            common = 1f;
            magic = 0f;
            rare = 0f;
            if (RarityByLevel.Count == 0) return;
            var first = RarityByLevel[0];
            var last = RarityByLevel[RarityByLevel.Count - 1];
            if (level <= first.Level) { common = first.Common; magic = first.Magic; rare = first.Rare; return; }
            if (level >= last.Level) { common = last.Common; magic = last.Magic; rare = last.Rare; return; }
            for (var i = 0; i + 1 < RarityByLevel.Count; i++)
            {
                var lo = RarityByLevel[i];
                var hi = RarityByLevel[i + 1];
                if (level < lo.Level || level > hi.Level) continue;
                // Two points at the same level would make the divisor zero, so the lower point's
                // weights are used instead.
                var f = hi.Level == lo.Level ? 0f : (float)(level - lo.Level) / (hi.Level - lo.Level);
                common = Mathf.Lerp(lo.Common, hi.Common, f);
                magic = Mathf.Lerp(lo.Magic, hi.Magic, f);
                rare = Mathf.Lerp(lo.Rare, hi.Rare, f);
                return;
            }
        }

        /// <summary>
        /// The readonly collections below are owned by Parse, which clears and refills them. They
        /// stay the same objects across reloads, so references held elsewhere see each new catalog.
        /// </summary>
        public static readonly List<EntryDef> Uniques = new List<EntryDef>();
        public static readonly List<TableDef> Tables = new List<TableDef>();
        public static readonly List<MapAffixRow> MapAffixes = new List<MapAffixRow>();
        public static readonly Dictionary<string, Func<LootDrops.Context, System.Random, ItemDrop.ItemData>> CurrencyMakers = new Dictionary<string, Func<LootDrops.Context, System.Random, ItemDrop.ItemData>>();
        /// <summary>
        /// Currency families accepted without a matching rune id.
        /// </summary>
        public static readonly HashSet<string> ItemFamilies = new HashSet<string> { "halls-rooms", "maps", "skill-gems" };
        public static readonly HashSet<string> OwnRuleFamilies = new HashSet<string> { "halls-rooms", "maps" };
        public static readonly HashSet<string> EncounterFamilies = new HashSet<string> { "maps" };
        public static readonly List<AffixDef> Affixes = new List<AffixDef>();
        /// <summary>
        /// Holds the same affixes as Affixes, keyed by id. Parse and AddAffix always fill both
        /// together.
        /// </summary>
        public static readonly Dictionary<string, AffixDef> ById = new Dictionary<string, AffixDef>();
        public static readonly List<RarityPoint> RarityByLevel = new List<RarityPoint>();
        public static readonly List<CountWeight> MagicCount = new List<CountWeight>();
        public static readonly List<CountWeight> RareCount = new List<CountWeight>();
        public static readonly Dictionary<string, SourceDef> Sources = new Dictionary<string, SourceDef>();
        public static readonly List<CurrencyDef> Currency = new List<CurrencyDef>();
        public static readonly Dictionary<string, float> GlyphChances = new Dictionary<string, float>();
        /// <summary>
        /// Value is the glyph's weight and its first biome.
        /// </summary>
        public static readonly Dictionary<string, (float, Heightmap.Biome)> Glyphs = new Dictionary<string, (float, Heightmap.Biome)>();
        public static readonly Dictionary<string, BaseRollDef> ItemBaseRolls = new Dictionary<string, BaseRollDef>();
        public static readonly HashSet<string> Exclude = new HashSet<string>();
        public static readonly HashSet<string> ExcludeIngredients = new HashSet<string>();
        /// <summary>
        /// These values are overwritten on every Parse that reads a root object. The initialisers
        /// matter only before the first load and match the reader's defaults.
        /// </summary>
        public static float QuantityPerStar = 0.1f;
        public static float RarityPerStar = 0.2f;
        public static float UniqueChance = 0.0005f;
        public static float UniqueWeightFloor = 10f;
        public static int RareGuaranteeMinLevel = 43;
        public static int MaxPrefixes = 3;
        public static int MaxSuffixes = 3;
        /// <summary>
        /// Empty until a catalog with a root object has been parsed.
        /// </summary>
        public static string Stamp { get; private set; } = "";
        public static readonly List<string> Problems = new List<string>();
        /// <summary>
        /// Legacy affix revisions keyed by RevisionKey. They are never part of the random pool.
        /// </summary>
        static readonly Dictionary<string, AffixDef> historical = new Dictionary<string, AffixDef>();
        static readonly HashSet<string> retired = new HashSet<string>();

        public sealed class TierDef
        {
            public string Id;
            public float Min;
            public float Max;
            public float Step = 1f;
            public int MinLevel;
            public int MaxLevel = int.MaxValue;
            public float Weight = 100f;

            public bool Special;
            /// <summary>
            /// Special tiers never pass, so they cannot be picked by level. Both bounds are
            /// inclusive: MinLevel 20 and MaxLevel 40 allow levels 20 through 40.
            /// </summary>
            public bool Allows(int itemLevel) => !Special && itemLevel >= MinLevel && !(itemLevel > MaxLevel);
        }
        public sealed class AffixDef
        {
            public string Id;
            public int Rev = 1;
            public string Text;
            public Place Place;
            public string Group;
            public int MinLevel;
            public int MaxLevel = int.MaxValue;
            public float Weight = 100f;
            public Target Target;
            public bool AutoText;
            public string[] Families = new string[0];
            public string[] AllowAll = new string[0];
            public string[] AllowAny = new string[0];
            public string[] DenyAny = new string[0];

            /// <summary>Item tags that keep this affix out of random rolls.</summary>
            internal readonly List<string> RandomPoolExclusions = new List<string>();
            /// <summary>Base ids exempt from <see cref="RandomPoolExclusions"/> (randomPoolBaseExceptions).</summary>
            internal readonly HashSet<string> RandomBaseExceptions = new HashSet<string>();

            /// <summary>
            /// True for trinket-pulse affixes and for any affix that names a boss essence.
            /// </summary>
            public bool DoublesOnTrinket => TrinketPulse || !string.IsNullOrEmpty(BossEssence);

            public bool TrinketPulse;
            public bool EndgameTrinket;
            public string BossEssence;
            /// <summary>Tag the item must carry for a random roll. Empty = no rule.</summary>
            public string RandomProfile;
            public bool WorkTool;
            /// <summary>True while the affix depends on more than one condition; such an affix
            /// sits out of <see cref="FitsTags"/>.</summary>
            internal bool MultipleConditions;

            public bool Enchant;
            public string Shown => L.Id("loot.affix." + Id, Text);

            /// <summary>
            /// Collects distinct condition keys. These are a BackstabPct mod, a CritDamagePct mod,
            /// every subject whose name starts with Vs (in a mod or its shape), and each shape gate
            /// written as When/After/Over/Threshold. A set is used, so the same key in two mods
            /// counts once. Two different keys set MultipleConditions, for example a Vs subject on
            /// one mod and a BackstabPct mod on another.
            /// </summary>
            internal void CheckConditions()
            {
                var conditions = new HashSet<string>();
                void Targets(Subject[] subjects)
                {
                    if (subjects == null) return;
                    foreach (var s in subjects)
                    {
                        var name = s.ToString();
                        if (name.StartsWith("Vs", StringComparison.Ordinal)) conditions.Add(name);
                    }
                }
                foreach (var m in Mods)
                {
                    if (m.Stat == Stat.BackstabPct) conditions.Add("Backstab");
                    if (m.Stat == Stat.CritDamagePct) conditions.Add("CriticalHit");
                    Targets(m.Overs);
                    if (!m.HasShape) continue;
                    Targets(m.Shape.Overs);
                    if (m.Shape.Gates != null)
                        foreach (var g in m.Shape.Gates)
                            conditions.Add(g.When + "/" + g.After + "/" + g.Over + "/" + g.Threshold);
                }
                MultipleConditions = conditions.Count > 1;
            }

            /// <summary>
            /// Only summon items are judged; any item without the summon tag passes. On a summon
            /// item the affix passes in four cases: a boss essence affix that allows jewellery, on
            /// a ring; an affix with no allow tags; an affix that allows summon; or a ring when the
            /// affix requires ring and is not in the damage family. Everything else is refused.
            /// </summary>
            public bool SummonOk(ItemTags tags)
            {
                if (!tags.Has("summon")) return true;
                if (tags.Has("ring") && !string.IsNullOrEmpty(BossEssence)
                    && (Array.IndexOf(AllowAll, "jewellery") >= 0 || Array.IndexOf(AllowAny, "jewellery") >= 0)) return true;
                if (AllowAll.Length == 0 && AllowAny.Length == 0) return true;
                if (Array.IndexOf(AllowAll, "summon") >= 0 || Array.IndexOf(AllowAny, "summon") >= 0) return true;
                return tags.Has("ring") && Array.IndexOf(AllowAll, "ring") >= 0 && Array.IndexOf(Families, "damage") < 0;
            }

            /// <summary>
            /// Applies only when the item is a weapon and the affix requires the weapon tag;
            /// otherwise the result is true. Each mod must then make sense for the weapon. On a
            /// ward without physical damage, only hit-free stats or physical spell rows pass.
            /// Caster stats need a casting item. The stat's own subject, all listed subjects, and a
            /// shape's subjects, gates and source must match the weapon's tags. The first mismatch
            /// returns false.
            /// </summary>
            public bool UsableOn(ItemTags tags)
            {
                if (!tags.Has("weapon") || Array.IndexOf(AllowAll, "weapon") < 0) return true;
                foreach (var m in Mods)
                {
                    if (m == null) continue;
                    if (tags.Has("ward") && !tags.Has("damage.physical") && !HitFree(m.Stat) && !CasterProfiles.PhysicalSpellRow(Id, tags)) return false;
                    if (IsCasterStat(m.Stat) && !Casts(tags)) return false;
                    if (!WeaponUses(StatChip(m.Stat), tags) || !Uses(m.Overs, tags)) return false;
                    if (m.HasShape)
                    {
                        var s = m.Shape;
                        if (!Uses(s.Overs, tags)) return false;
                        if (s.Gates != null) foreach (var g in s.Gates)
                            if (!WeaponUses(g.Over, tags) || !WeaponDoes(g.After, tags)) return false;
                        if (!WeaponUses(SourceChip(s.From), tags)) return false;
                    }
                }
                return true;
            }

            static bool Uses(Subject[] overs, ItemTags tags)
            {
                if (overs != null) foreach (var o in overs) if (!WeaponUses(o, tags)) return false;
                return true;
            }

            static bool HitFree(Stat s) => s == Stat.CostPct || s == Stat.EitrCostPct || s == Stat.CastSpeedPct || s == Stat.GemLevel || s == Stat.MinionDamagePct || s == Stat.TamedDamagePct;
            static bool IsCasterStat(Stat s) => s == Stat.CreateGround || s == Stat.AbsorbGround || s == Stat.AbsorptionRatePct;

            /// <summary>
            /// Any one of spell or the three magic kinds counts as a casting item.
            /// </summary>
            static bool Casts(ItemTags t) => t.Has("spell") || t.Has("kind.ElementalMagic") || t.Has("kind.BloodMagic") || t.Has("kind.Scepters");

            /// <summary>Weapon tags each chip points at: any one of the options, each option
            /// needing all of its tags.</summary>
            static Dictionary<Subject, string[][]> BuildNeeds()
            {
                var spell = TagOptions("spell", "kind.ElementalMagic", "kind.BloodMagic", "kind.Scepters");
                var thrown = TagOptions("ranged", "spell", "throwing", "kind.Spears", "kind.Knives", "kind.Bombs");
                var d = new Dictionary<Subject, string[][]>
                {
                    { Subject.Slashing, TagOptions("damage.slash") }, { Subject.Piercing, TagOptions("damage.pierce") },
                    { Subject.Blunt, TagOptions("damage.blunt") },

                    { Subject.Draw, TagOptions("kind.Bows") }, { Subject.Arrow, TagOptions("kind.Bows") },
                    { Subject.Bolt, TagOptions("kind.Crossbows") }, { Subject.Ballista, TagOptions("kind.Crossbows") },
                    { Subject.FirstLoadedShot, TagOptions("can_reload") }, { Subject.LastLoadedShot, TagOptions("can_reload") },
                    { Subject.AltAttack, TagOptions("can_alt_attack") },
                    { Subject.Projectile, thrown },
                    { Subject.Ranged, TagOptions("ranged", "throwing", "kind.Spears", "kind.Knives", "kind.Bombs") },
                    { Subject.Throwing, TagOptions("throwing", "kind.Spears", "kind.Knives", "kind.Bombs") },
                    { Subject.Shooting, TagOptions("shooting") }, { Subject.Magical, TagOptions("magical") },
                    { Subject.Melee, TagOptions("melee") }, { Subject.Strike, TagOptions("melee") },
                    { Subject.Spell, spell }, { Subject.Cast, spell }, { Subject.GroundEffect, spell },
                    { Subject.Infusion, spell }, { Subject.InfusedCast, spell },

                    { Subject.OneHanded, TagOptions("one_handed") }, { Subject.TwoHanded, TagOptions("two_handed") },
                    { Subject.Paired, TagOptions("paired") }, { Subject.TwoHandedMelee, TagOptions("two_handed+melee") },
                    { Subject.Minion, TagOptions("summon") }, { Subject.Skeleton, TagOptions("summon") },
                    { Subject.Staves, TagOptions("kind.ElementalMagic", "kind.BloodMagic") },
                    { Subject.Fists, TagOptions("kind.Unarmed", "kind.BareHands") },
                };
                // Every weapon kind whose subject is not already mapped above is added with a
                // single need, kind.<name>. The explicit entries above win.
                foreach (WeaponKind k in Enum.GetValues(typeof(WeaponKind)))
                {
                    var s = Subjects.OfKind(k);
                    if (s != Subject.None && !d.ContainsKey(s)) d[s] = TagOptions("kind." + k);
                }
                return d;
            }
            /// <summary>
            /// Each argument is one option, and '+' joins tags that must all be present.
            /// TagOptions("two_handed+melee", "summon") gives [["two_handed","melee"], ["summon"]].
            /// </summary>
            internal static string[][] TagOptions(params string[] tags)
            {
                var r = new string[tags.Length][];
                for (var i = 0; i < tags.Length; i++) r[i] = tags[i].Split('+');
                return r;
            }
            /// <summary>The subject's operand must coincide with the item's kind of weapon.</summary>
            static bool WeaponUses(Subject o, ItemTags t)
            {
                // None, and subjects with no entry, put no demand on the weapon. Otherwise one
                // option must have all of its tags; Ranged, for example, passes on an item tagged
                // kind.Knives even without the ranged tag.
                if (o == Subject.None || !WeaponNeeds.TryGetValue(o, out var options)) return true;
                foreach (var all in options)
                {
                    var ok = true;
                    foreach (var need in all) { if (!t.Has(need)) { ok = false; break; } }
                    if (ok) return true;
                }
                return false;
            }

            /// <summary>The trigger must be able to fire with the item's own animation.</summary>
            static bool WeaponDoes(Trigger e, ItemTags t)
            {
                // Only parry, block and reload-start triggers need the matching capability tag.
                // Every other trigger passes.
                switch (e)
                {
                    case Trigger.Parry: return t.Has("can_parry");
                    case Trigger.Block: return t.Has("can_block");
                    case Trigger.ReloadStart: return t.Has("can_reload");
                    default: return true;
                }
            }

            /// <summary>
            /// Stats missing from StatChips map to None, which WeaponUses accepts.
            /// </summary>
            static Subject StatChip(Stat s) => StatChips.TryGetValue(s, out var c) ? c : Subject.None;

            /// <summary>
            /// Only these node sources tie a shape to a weapon subject. All others give None and
            /// pass.
            /// </summary>
            static Subject SourceChip(AffixSource s)
            {
                switch (s) {
                    case AffixSource.AdditionalProjectilesFromNode:
                        return Subject.Projectile;
                    case AffixSource.DistinctAmmunitionFiredRecently: case AffixSource.BoltsFiredRecently:
                        return Subject.Bolt;
                }
                return Subject.None;
            }
            /// <summary>
            /// Built once, on first use of AffixDef's static members.
            /// </summary>
            static readonly Dictionary<Subject, string[][]> WeaponNeeds = BuildNeeds();

            /// <summary>
            /// Stats that only work with a certain kind of attack or weapon. ExtraBolts, for
            /// example, maps to Bolt, which needs kind.Crossbows, so it cannot roll on a bow.
            /// </summary>
            static readonly Dictionary<Stat, Subject> StatChips = new Dictionary<Stat, Subject>
            {
                { Stat.AdditionalProjectileChance, Subject.Projectile }, { Stat.ExtraProjectiles, Subject.Projectile },
                { Stat.ProjectileSpeedPct, Subject.Projectile },
                { Stat.ProjectileChain, Subject.Projectile }, { Stat.ProjectileChainChance, Subject.Projectile },
                { Stat.ProjectileChainCreated, Subject.Projectile },
                { Stat.ProjectileBounce, Subject.Projectile }, { Stat.ProjectileBounceChance, Subject.Projectile },
                { Stat.ProjectilePierce, Subject.Projectile }, { Stat.ProjectilePierceChance, Subject.Projectile },
                { Stat.ProjectileReturn, Subject.Projectile },
                { Stat.ProjectileWallChain, Subject.Projectile },
                { Stat.AccuracyPct, Subject.Projectile },
                { Stat.ExtraArrows, Subject.Arrow }, { Stat.ArrowRecoverChance, Subject.Arrow },
                { Stat.ArrowRangePct, Subject.Shooting },
                { Stat.DrawSpeedPct, Subject.Draw }, { Stat.BowDrawSpeedPct, Subject.Draw }, { Stat.DrawHover, Subject.Draw }, { Stat.DrawStoredAim, Subject.Draw },
                { Stat.ExtraBolts, Subject.Bolt }, { Stat.LoadedBolts, Subject.Bolt },
                { Stat.ReloadSpeedPct, Subject.Crossbows }, { Stat.FireRatePct, Subject.Crossbows },
                { Stat.AmmoCapacityFlat, Subject.Crossbows },
                { Stat.ReloadWhileMoving, Subject.Crossbows },
                { Stat.MinionDamagePct, Subject.Minion }, { Stat.MinionInstability, Subject.Minion },
                { Stat.MinionLastStand, Subject.Minion }, { Stat.MinionSharedGuard, Subject.Minion },
                { Stat.SpellLifestealPct, Subject.Spell }, { Stat.CastSpeedPct, Subject.Cast },
                { Stat.BlastRadiusPct, Subject.Bombs }, { Stat.DoubleBlastChance, Subject.Bombs },
                { Stat.BareHandDamageFlat, Subject.Fists }, { Stat.BareHandDamagePct, Subject.Fists },
                { Stat.MeleeAttackSpeedPct, Subject.Melee }, { Stat.NonProjDamagePct, Subject.Melee },
                { Stat.ThrownReturnOnImpact, Subject.Throwing }, { Stat.ThrownReturnOnKill, Subject.Throwing },
            };

            /// <summary>
            /// Checks that involve no randomness and no level. Refused first are affixes with
            /// several conditions, utility items, and profession items unless the affix is a work
            /// tool. Then caster profiles, summon rules and weapon rules apply. Finally the item
            /// needs every AllowAll tag, at least one AllowAny tag when any are listed, and no
            /// DenyAny tag. With AllowAll [a], AllowAny [b, c] and DenyAny [d], an item tagged a
            /// and c fits, but one also tagged d does not.
            /// </summary>
            public bool FitsTags(ItemTags tags)
            {
                if (MultipleConditions || tags.Has("utility") || tags.Has("profession") && !WorkTool) return false;
                if (!CasterProfiles.Fits(Id, tags) || !SummonOk(tags) || !UsableOn(tags)) return false;
                foreach (var t in AllowAll) if (!tags.Has(t)) return false;
                if (AllowAny.Length != 0)
                {
                    var any = false;
                    foreach (var t in AllowAny) if (tags.Has(t)) { any = true; break; }
                    if (!any) return false;
                }
                foreach (var t in DenyAny) if (tags.Has(t)) return false;
                return true;
            }

            /// <summary>Whether this affix may appear on the item in a random roll.</summary>
            public bool FitsRandomTags(ItemTags tags)
            {
                // Jewels only take affixes whose id starts with "jewel.", and magic shields only
                // affixes that MagicShield lists. A base in RandomBaseExceptions skips the tag
                // exclusions but must still meet every other rule, ending with FitsTags.
                if (tags.Has("jewel") && !Id.StartsWith("jewel.", StringComparison.Ordinal)) return false;
                if (tags.Has("shield.magic") && !MagicShield.InPool(Id)) return false;
                if (!string.IsNullOrEmpty(RandomProfile) && !tags.Has(RandomProfile)) return false;
                if (!CasterProfiles.FitsRandomDamage(this, tags)) return false;
                if (!RandomBaseExceptions.Contains(tags.BaseId))
                    foreach (var x in RandomPoolExclusions) if (tags.Has(x)) return false;
                return FitsTags(tags);
            }

            /// <summary>
            /// The full random-roll test. Generation must be on, the level must be inside the
            /// affix's inclusive range, the random tag rules must pass, and at least one tier with
            /// positive weight must allow this level. An affix whose only tier is Special therefore
            /// never fits.
            /// </summary>
            public bool Fits(ItemTags tags, int itemLevel)
            {
                if (!Generation || itemLevel < MinLevel || itemLevel > MaxLevel || !FitsRandomTags(tags)) return false;
                foreach (var s in Tiers) if (s.Weight > 0 && s.Allows(itemLevel)) return true;
                return false;
            }

            /// <summary>
            /// Linear search that returns the first tier with this id. Ids are unique because
            /// ReadAffix rejects duplicates.
            /// </summary>
            public TierDef Tier(string id) { foreach (var tierDef in Tiers) if (tierDef.Id == id) return tierDef; return null; }
            public List<ModTemplate> Mods = new List<ModTemplate>();
            public List<TierDef> Tiers = new List<TierDef>();

            /// <summary>False keeps the row out of random generation.</summary>
            public bool Generation = true;
            public bool Scaled = true;
            public bool OneRoll = false;
        }
        public sealed class RarityPoint
        {
            public int Level;
            public float Common;
            public float Magic;
            public float Rare;
        }
        public sealed class CountWeight
        {
            public int Count;
            public float Weight;
        }
        /// <summary>
        /// Read without regard to case from an affix's "place". A name not listed here disables the
        /// affix.
        /// </summary>
        public enum Place
        {
            Prefix = 0,
            Suffix = 1,
            Reflected = 2,
            Craftable = 3,
        }
        /// <summary>
        /// Read from an affix's "target". Local makes every mod of the affix start its subjects
        /// with Item.
        /// </summary>
        public enum Target
        {
            Local = 0,
            Character = 1,
            Activation = 2,
            Fixed = 3,
        }
        public sealed class ExtraDef
        {
            public string Family;
            public float Chance;
            public float Boost;
        }
        /// <summary>
        /// Defaults match the reader: gear weight 35 and currency weight 65.
        /// </summary>
        public sealed class SourceDef
        {
            public string Id;
            public float Lambda;
            public float Gear = 35, Currency = 65;
            public float Jewel;
            public List<ExtraDef> Extra = new List<ExtraDef>();
            public ItemRarity MinRarityEarly, MinRarityLate;
        }
        public sealed class EntryDef
        {
            public string Id;
            public float Weight = 100;
            public int MinLevel;
            public int MaxLevel = int.MaxValue;
            public int StackMin = 1, StackMax = 1;
            /// <summary>Condition keys: "biome:X", "creature:X", "monolith", "corrupted" or "global". Empty = global.</summary>
            public string[] Sources = new string[0];
            public const string TypePrefix = "type:";
            /// <summary>
            /// "type:sword" gives "sword". Ids without the prefix, and null ids, give null.
            /// </summary>
            public string Type => Id != null && Id.StartsWith(TypePrefix, StringComparison.Ordinal) ? Id.Substring(TypePrefix.Length) : null;

            /// <summary>
            /// An empty list matches everywhere. Otherwise one key must match: "global", the exact
            /// biome or creature key with its prefix, or "monolith" and "corrupted" when the
            /// matching flag is set. Sources [biome:Swamp] match From("Swamp", …) but not
            /// From("swamp", …), because the comparison is exact.
            /// </summary>
            public bool From(string biome, string creature, bool monolith = false, bool corrupted = false)
            {
                if (Sources.Length == 0) return true;
                foreach (var s in Sources) if (s == "global" || s == "biome:" + biome || s == "creature:" + creature
                    || monolith && s == "monolith" || corrupted && s == "corrupted") return true;
                return false;
            }
        }
        public sealed class TableDef
        {
            public string Id;
            public string TreasureKind;
            public float KindWeight;
            public int KindMinLevel;
            public bool FirstKill;
            public string[] Creatures = new string[0];
            public string[] Chests = new string[0];
            public string[] Events = new string[0];
            public float Attempts = 1f;
            public float Chance = 1f;
            public bool QuantityAttempts = true;
            public bool RarityChance = true;
            public List<EntryDef> Entries = new List<EntryDef>();
            public float BossMultiplier = 1f;
            public string Family = "";
        }

        public sealed class CurrencyDef
        {
            public string Id, Family;
            public int Tier = 1, MaxLevel = int.MaxValue, MinLevel, FromLevel;
            public float Weight = 100;
            public string[] Sources = new string[0];
            public string[] Kinds = new string[0];
            public string WorldKey = "";
            public int StackMin = 1, StackMax = 1;
            /// <summary>
            /// Same rule as EntryDef.From, with "dungeon" also accepted when dungeon is set.
            /// </summary>
            public bool From(string biome, string creature, bool monolith, bool corrupted, bool dungeon)
            {
                if (Sources.Length == 0) return true;
                foreach (var s in Sources) if (s == "global" || s == "biome:" + biome || s == "creature:" + creature
                    || monolith && s == "monolith" || corrupted && s == "corrupted" || dungeon && s == "dungeon") return true;
                return false;
            }

            /// <summary>
            /// True only when the catalog sets corrupted to true.
            /// </summary>
            public bool Corrupted;
        }

        public sealed class MapAffixTier
        {
            public string Id;
            public float Bonus, Danger;
            public float Weight = 1f;
            public int MinLevel;
        }
        /// <summary>
        /// A row reaches MapAffixes only when all its mods parsed and it has at least one tier.
        /// </summary>
        public sealed class MapAffixRow
        {
            public string Id;
            public string Family;
            public bool OneTier;
            public string Name = "", Text = "", DangerText = "", Needs = "";
            public int Rev = 1;
            public float Weight = 1f;
            public string[] Excludes = new string[0];
            public List<MapAffixTier> Tiers = new List<MapAffixTier>();
            public List<ModTemplate> Mods = new List<ModTemplate>();
            public List<ModTemplate> DangerMods = new List<ModTemplate>();

            public string BonusRound = "", DangerRound = "";
        }

        /// <summary>
        /// After Parse the multipliers are never negative. CritChance keeps -1 when the catalog
        /// gives none.
        /// </summary>
        public sealed class BaseRollDef
        {
            public float Damage = 1f, DamagePerLevel = 1f, AscensionDamage = 1f;
            public bool OneHandedAscension;
            public float CritChance = -1;
            public float BreakCoefficient = 1, BleedSeconds;
        }
    }
}
