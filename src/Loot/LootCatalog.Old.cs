/*
 * Builds the loot catalog from JSON and keeps it in static lists and dictionaries that the rest of
 * the loot code reads. The catalog holds affixes with tiers, a rarity curve, affix counts, drop
 * sources, currency, map affixes, glyphs, unique entries, loot tables and base weapon rolls.
 * Ensure runs Load once, and Load takes the config-folder file if it can read it, otherwise the
 * embedded resource, then hands the text to Parse. Parse clears every collection and refills it,
 * and each rejected row is recorded in Problems instead of throwing. AffixDef then decides, by
 * tags, level and weapon needs, whether an affix can roll on an item, and RarityAt blends rarity
 * weights by level.
 */
using System; using System.Collections.Generic; using System.Globalization;
using System.IO; using System.Linq; using System.Text;
using BepInEx;
using Selnotix.Api;
using UnityEngine;
using PassiveTree.RunicCraft;

namespace PassiveTree.Loot {
  /// <summary>Каталог аффиксов, читается из loot-catalog.json: файл в папке конфигов имеет
  /// приоритет над зашитым. Строка, дерева не того вида или без тиров выключается вся.</summary>
  public static class LootCatalog {
    /// <summary>
    /// Incremented by Parse only after the root object parsed and map affixes were read, so it
    /// counts successful parses, including ones called directly without Load.
    /// </summary>
    public static int Loads; // номер загрузки
    /// <summary>
    /// Set at the very start of Load, before any reading, so Ensure never starts a second load even
    /// if this one produced an empty catalog, and AddAffix accepts rows from then on.
    /// </summary>
    static bool loaded;

    /// <summary>
    /// The "enchant" object is kept unparsed for other code to read. It is null when the catalog
    /// has no such key or the root failed to parse.
    /// </summary>
    internal static Dictionary<string, object> EnchantRaw;

    /// <summary>
    /// Parses one mod template. A non-null bad means the row must be rejected, and the partly
    /// filled template returned with it is discarded by every caller here. An optional "tree"
    /// object is parsed by TreeRemote.ParseMod, and its canonical text from Flat becomes ShapeKey
    /// for the duplicate-recipe check in Parse.
    /// </summary>
    static ModTemplate ReadMod(object x, bool local, out string bad) {
      bad = null;
      var m = MiniJson.Obj(x);
      // When "scale" is missing or not a finite number, the scale defaults to 0.01.
      var modTemplate = new ModTemplate { Scale = Num(m, "scale", 0.01f) };
      var tree = MiniJson.Obj(m, "tree");
      if (tree != null) {
        if (!TreeRemote.ParseMod(tree, out var imp)) { bad = "строка дерева не разобрана"; return modTemplate; }
        modTemplate.HasShape = true; modTemplate.Shape = imp; modTemplate.ShapeKey = Flat(tree);
      }
      // Stat and form are required even when a tree shape was parsed, so a tree-based mod still
      // needs both fields.
      if (!TryEnum<Stat>(MiniJson.Str(m, "stat"), out modTemplate.Stat)) { bad = "неизвестный Stat " + MiniJson.Str(m, "stat"); return modTemplate; }
      if (!TryEnum<Form>(MiniJson.Str(m, "form"), out modTemplate.Form)) { bad = "форма " + MiniJson.Str(m, "form"); return modTemplate; }
      var overs = new List<Subject>();
      // Every subject name must parse to a known Subject. One unknown name rejects the whole mod,
      // not just that entry.
      foreach (var o in Strs(m, "subjects")) {
        Subject s;
        if (TryEnum<Subject>(o, out s)) overs.Add(s);
        else { bad = "неизвестный чип " + o; return modTemplate; }
      }
      // For a local mod, a subjects list ["Fire"] becomes [Item, Fire]. A local mod with no listed
      // subjects therefore still gets [Item].
      if (local) overs.Insert(0, Subject.Item); // чип предмета
      // A non-local mod with no subjects gets null rather than an empty array. Code reading Overs
      // must handle null, as Inert and AffixDef.Uses do.
      modTemplate.Overs = overs.Count > 0 ? overs.ToArray() : null;
      return modTemplate;
    }

    /// <summary>
    /// Set from "version", or 0 when it is absent. It is only reported in the load log here.
    /// </summary>
    public static int Version { get; private set; }
    /// <summary>
    /// Defaults to 5. Values below 8 make ReadAffix pass tier ids through TierNames.FromOld, so
    /// this must be set before the affixes are read.
    /// </summary>
    public static int TierScheme { get; private set; }

    /// <summary>
    /// True only for AilmentDamagePct when Shock is among the subjects and the effective form is
    /// Flat. A Native form is first resolved through Attrs.NativeForm. Example: stat
    /// AilmentDamagePct, form Native, subjects [Shock], and NativeForm returns Flat, so the result
    /// is true. ReadAffix turns generation off when every mod of an affix is inert.
    /// </summary>
    public static bool Inert(Stat stat, Form form, Subject[] overs) {
      if (stat != Stat.AilmentDamagePct || overs == null || Array.IndexOf(overs, Subject.Shock) < 0) return false;
      return (form == Form.Native ? Attrs.NativeForm(stat) : form) == Form.Flat;
    }
    public static bool Inert(Mod m) { return Inert(m.Key, m.Form, m.Overs); }

    /// <summary>
    /// Builds the historical lookup key, so id "x" with revision 2 becomes "x|2".
    /// </summary>
    static string RevisionKey(string id, int revision) { return id + "|" + revision; }

    /// <summary>Текущая строка по id; при желании - та же ступень в нужной версии.</summary>
    public static AffixDef Find(string id, int revision) {
      // Returns the current row only if its Rev equals the requested revision, otherwise the
      // stored legacy row, otherwise null.
      Ensure();
      if (id == null) return null;
      // A revision of 0 or less is treated as 1. Example: Find("x", 0), with the current row at
      // Rev 2, looks up "x|1" in historical.
      var wanted = Mathf.Max(1, revision);
      if (ById.TryGetValue(id, out var current) && current.Rev == wanted) return current;
      return historical.TryGetValue(RevisionKey(id, wanted), out var old) ? old : null;
    }
    /// <summary>
    /// Ignores revisions entirely and returns the current row, or null for a null or unknown id.
    /// </summary>
    public static AffixDef Find(string id) { Ensure(); return id != null && ById.TryGetValue(id, out var d) ? d : null; }
    /// <summary>
    /// Loads lazily on first access. After that it does nothing, even if the catalog came out
    /// empty.
    /// </summary>
    public static void Ensure() { if (!loaded) Load(); }

    /// <summary>Хост добавляет во время загрузки, но до первого генератора лута.</summary>
    internal static void AddAffix(AffixDef d) {
      // Ignored before loading starts and for an id that already exists, so the first row with an
      // id wins. Added rows skip ReadAffix validation and the duplicate-recipe check. A later
      // Parse clears them along with everything else.
      if (!loaded || ById.ContainsKey(d.Id)) return;
      Affixes.Add(d); ById[d.Id] = d;
    }

    public static void Load() {
      loaded = true;
      // Runs before the catalog text is read, while loaded is already true, so AddAffix calls made
      // here are accepted.
      Attributes.InjectAffixes();
      string text = null; string src = "embedded";
      // файл в папке конфигов имеет приоритет: править набор данных без пересборки мода
      try {
        var p = Path.Combine(Paths.ConfigPath, "PathOfSelnotix", "loot-catalog.json");
        if (File.Exists(p)) { text = File.ReadAllText(p); src = p; }
      } catch (Exception e) { Plugin.Log?.LogWarning("[Лут] внешний каталог не прочитан: " + e.Message); }
      // The resource is looked up by its manifest name. If it is absent, text stays null and Parse
      // records the empty-catalog problem instead of throwing.
      if (text == null) using (var s = typeof(LootCatalog).Assembly.GetManifestResourceStream("PassiveTree.loot.catalog.json"))
        if (s != null) using (var r = new StreamReader(s)) text = r.ReadToEnd();
      Parse(text);
      Plugin.Log?.LogInfo("[Лут] каталог v" + Version + " (" + src + "): аффиксов " + Affixes.Count
        + ", валют " + Currency.Count + ", источников " + Sources.Count + ", проблем " + Problems.Count);
      // Each problem gets its own warning line, after the one summary line with the counts.
      foreach (var pr in Problems) Plugin.Log?.LogWarning("[Лут] " + pr);
      Pov.Mark("affixes");
    }

    /// <summary>Числа страхуются от NaN, бесконечности и неправильного типа ДО того, как пойдут
    /// в веса и тиры: один битый файл в папке конфигов не должен обрушить дроп на весь мир.</summary>
    static float Num(Dictionary<string, object> o, string key, float def) {
      // Only a double that is neither NaN nor infinite passes. Anything else, such as a string
      // "5", a bool or null, yields the default, so a malformed field degrades to the default
      // rather than failing the row.
      if (o != null && o.TryGetValue(key, out var v) && v is double d && !double.IsNaN(d) && !double.IsInfinity(d)) return (float)d;
      return def;
    }
    /// <summary>
    /// Rounds the float result to the nearest integer, so 42.6 becomes 43.
    /// </summary>
    static int Int(Dictionary<string, object> o, string key, int def) { return Mathf.RoundToInt(Num(o, key, def)); }
    /// <summary>
    /// A missing list gives an empty array, never null. Non-string items and empty strings are
    /// dropped without a problem entry.
    /// </summary>
    static string[] Strs(Dictionary<string, object> o, string key) {
      var l = MiniJson.List(o, key); if (l == null) return new string[0];
      var r = new List<string>(); foreach (var x in l) if (x is string s && s.Length > 0) r.Add(s);
      return r.ToArray();
    }
    static bool TryEnum<T>(string s, out T v) where T : struct {
      v = default;
      // Matching is case-insensitive, so "fire" and "Fire" both parse. An empty or null name fails
      // at once.
      if (string.IsNullOrEmpty(s) || !Enum.TryParse(s, true, out v)) return false;
      return Enum.IsDefined(typeof(T), v); // Enum.TryParse принимает и "1", и строку не из списка
    }

    /// <summary>
    /// Reads the catalog in a fixed order that later checks rely on. TierScheme is read before the
    /// affixes, and currency before the tables, whose family check searches Currency. The
    /// duplicate-recipe pass runs last, over the final affix list.
    /// </summary>
    public static void Parse(string text) {
      // Every collection is cleared first, so a re-parse replaces the catalog instead of merging
      // into it. When the root fails to parse, the collections stay empty and Problems holds the
      // single entry below.
      Affixes.Clear(); ById.Clear(); historical.Clear(); RarityByLevel.Clear(); MagicCount.Clear(); RareCount.Clear();
      Sources.Clear(); Currency.Clear(); GlyphChances.Clear(); Glyphs.Clear(); Problems.Clear(); Uniques.Clear();
      Tables.Clear(); Exclude.Clear(); ExcludeIngredients.Clear(); ItemBaseRolls.Clear(); MapAffixes.Clear();
      var root = MiniJson.Obj(MiniJson.Parse(text));
      if (root == null) { Problems.Add("каталог пуст или не разобран - лут не генерируется"); return; }
      Version = Int(root, "version", 0);
      TierScheme = Int(root, "tierScheme", 5);

      var rolls = MiniJson.Obj(root, "itemBaseRolls");
      if (rolls != null) foreach (var kv in rolls) {
        var r = MiniJson.Obj(kv.Value);
        // Negative multipliers are clamped to 0. damagePerLevelMultiplier falls back to
        // damageMultiplier, so a row that sets only damageMultiplier 1.5 gets 1.5 for both.
        // critChance stays -1 when absent. A later key with the same name overwrites an earlier
        // one.
        ItemBaseRolls[kv.Key] = new BaseRollDef {
          Damage = Mathf.Max(0f, Num(r, "damageMultiplier", 1f)),
          DamagePerLevel = Mathf.Max(0f, Num(r, "damagePerLevelMultiplier", Num(r, "damageMultiplier", 1f))),
          AscensionDamage = Mathf.Max(0f, Num(r, "ascensionDamageMultiplier", 1f)),
          OneHandedAscension = MiniJson.Bool(r, "oneHandedAscensionReference"),
          CritChance = Num(r, "critChance", -1f),
          BreakCoefficient = Mathf.Max(0f, Num(r, "armourBreakCoefficient", 1f)),
          BleedSeconds = Mathf.Max(0f, Num(r, "bleedSeconds", 0f)) };
      }
      foreach (var s in Strs(root, "lootExclude")) Exclude.Add(s);
      foreach (var s in Strs(root, "lootExcludeIngredients")) ExcludeIngredients.Add(s);

      var limits = MiniJson.Obj(root, "limits");
      // Without a "limits" object, both limits default to 3.
      MaxPrefixes = Int(limits, "prefixes", 3); MaxSuffixes = Int(limits, "suffixes", 3);
      var stars = MiniJson.Obj(root, "stars");
      QuantityPerStar = Num(stars, "quantityPerStar", 0.1f); RarityPerStar = Num(stars, "rarityPerStar", 0.2f);
      RareGuaranteeMinLevel = Int(root, "rareGuaranteeMinLevel", 43);
      UniqueChance = Mathf.Clamp01(Num(root, "uniqueChance", 0.0005f));
      UniqueWeightFloor = Mathf.Max(0f, Num(root, "uniqueWeightFloor", 10f));

      // Each point is checked on its own. A bad point is skipped with a problem entry while the
      // other points are kept.
      foreach (var x in MiniJson.List(root, "rarityByLevel") ?? new List<object>()) {
        var o = MiniJson.Obj(x);
        if (o == null) continue;
        var pt = new RarityPoint { Level = Int(o, "level", 0), Common = Num(o, "common", 0f), Magic = Num(o, "magic", 0f), Rare = Num(o, "rare", 0f) };
        // A point is rejected if any weight is negative or all three sum to 0, since it could not
        // pick a rarity.
        if (pt.Common < 0f || pt.Magic < 0f || pt.Rare < 0f || pt.Common + pt.Magic + pt.Rare <= 0f) Problems.Add("rarityByLevel " + pt.Level + ": веса не годятся");
        else RarityByLevel.Add(pt);
      }
      // Sorted so that RarityAt can take the first and last points as the level range and scan
      // neighbouring pairs in ascending order.
      RarityByLevel.Sort((first, second) => first.Level.CompareTo(second.Level));

      var counts = MiniJson.Obj(root, "affixCount");
      // Magic items allow up to 2 affixes only when both prefixes and suffixes are allowed,
      // otherwise 1. Rare items allow up to the sum of both limits, 6 with the defaults. The
      // fallbacks are 1 and 3.
      ReadCounts(MiniJson.List(counts, "magic"), MagicCount, 1, MaxPrefixes > 0 && MaxSuffixes > 0 ? 2 : 1);
      ReadCounts(MiniJson.List(counts, "rare"), RareCount, 3, MaxPrefixes + MaxSuffixes);

      foreach (var x in MiniJson.List(root, "sources") ?? new List<object>()) {
        var o = MiniJson.Obj(x);
        var id = MiniJson.Str(o, "id");
        // Rows without an id are skipped without a problem entry.
        if (id.Length == 0) continue;
        // Gear and currency default to weights 35 and 65, and negatives become 0. A repeated id
        // overwrites the earlier source.
        var src = new SourceDef { Id = id, Lambda = Mathf.Max(0f, Num(o, "lambda", 0f)), Gear = Mathf.Max(0f, Num(o, "gear", 35f)),
          Currency = Mathf.Max(0f, Num(o, "currency", 65f)), Jewel = Mathf.Max(0f, Num(o, "jewel", 0f)) };
        // An unknown or missing rarity name leaves the field at the enum's default value.
        if (TryEnum(MiniJson.Str(o, "minRarityEarly"), out ItemRarity early)) src.MinRarityEarly = early;
        if (TryEnum(MiniJson.Str(o, "minRarityLate"), out ItemRarity late)) src.MinRarityLate = late;
        // A malformed extra entry is reported without rejecting the source. Chance is clamped to
        // 0..1 and boost to 0 or more.
        foreach (var e in MiniJson.List(o, "extra") ?? new List<object>()) {
          var eo = MiniJson.Obj(e);
          var family = MiniJson.Str(eo, "family");
          if (family.Length == 0) Problems.Add("источник " + id + ": extra без family");
          else src.Extra.Add(new ExtraDef { Family = family, Chance = Mathf.Clamp01(Num(eo, "chance", 0f)), Boost = Mathf.Max(0f, Num(eo, "boost", 0f)) });
        }
        Sources[id] = src;
      }

      foreach (var x in MiniJson.List(root, "currency") ?? new List<object>()) {
        var o = MiniJson.Obj(x);
        var id = MiniJson.Str(o, "id");
        if (id.Length == 0) continue;
        var family = MiniJson.Str(o, "family");
        // A currency id must match a rune in Runes.All, or its family must be one of ItemFamilies.
        // Otherwise the row is dropped.
        if (Runes.All.Find(k => k.Id == id) == null && !ItemFamilies.Contains(family)) { Problems.Add("валюта " + id + ": нет такого предмета"); continue; }
        Currency.Add(new CurrencyDef { Id = id, Family = family, Tier = Mathf.Max(1, Int(o, "tier", 1)), Weight = Mathf.Max(0f, Num(o, "weight", 100f)),
          Sources = Strs(o, "sources"), Kinds = Strs(o, "kinds"), WorldKey = MiniJson.Str(o, "worldKey"),
          FromLevel = Mathf.Max(0, Int(o, "fromLevel", 0)), MinLevel = Int(o, "minLevel", 0),
          MaxLevel = MiniJson.Has(o, "maxLevel") ? Int(o, "maxLevel", int.MaxValue) : int.MaxValue,
          StackMin = Mathf.Max(1, Int(o, "stackMin", 1)), StackMax = Mathf.Max(1, Int(o, "stackMax", 1)),
          Corrupted = MiniJson.Has(o, "corrupted") && MiniJson.Bool(o, "corrupted") });
      }

      foreach (var x in MiniJson.List(root, "mapAffixes") ?? new List<object>()) {
        var o = MiniJson.Obj(x);
        var id = MiniJson.Str(o, "id");
        if (id.Length == 0) continue;
        var row = new MapAffixRow { Id = id, Family = MiniJson.Str(o, "family"), Name = MiniJson.Str(o, "name"), Text = MiniJson.Str(o, "text"),
          DangerText = MiniJson.Str(o, "dangerText"), Needs = MiniJson.Str(o, "needs"), Rev = Mathf.Max(1, Int(o, "rev", 1)),
          Weight = Mathf.Max(0f, Num(o, "weight", 1f)), OneTier = MiniJson.Has(o, "oneTier") && MiniJson.Bool(o, "oneTier"),
          Excludes = Strs(o, "excludes"), BonusRound = MiniJson.Str(o, "bonusRound"), DangerRound = MiniJson.Str(o, "dangerRound") };
        // bad is shared by both mod lists. The first bad mod stops reading and the dangerMods loop
        // is skipped, so one error in either list drops the whole map affix.
        string bad = null;
        foreach (var mx in MiniJson.List(o, "mods") ?? new List<object>()) {
          var mod = ReadMod(mx, false, out bad);
          if (bad != null) break;
          row.Mods.Add(mod);
        }
        if (bad == null) foreach (var mx in MiniJson.List(o, "dangerMods") ?? new List<object>()) {
          var mod = ReadMod(mx, false, out bad);
          if (bad != null) break;
          row.DangerMods.Add(mod);
        }
        if (bad != null) { Problems.Add("аффикс карты " + id + ": " + bad); continue; }
        // Tier weights below 0 become 0 and tier minimum levels below 0 become 0. A tier without
        // an id is kept with whatever MiniJson.Str returns.
        foreach (var tx in MiniJson.List(o, "tiers") ?? new List<object>()) {
          var to = MiniJson.Obj(tx);
          row.Tiers.Add(new MapAffixTier { Id = MiniJson.Str(to, "id"), Bonus = Num(to, "bonus", 0f), Danger = Num(to, "danger", 0f),
            Weight = Mathf.Max(0f, Num(to, "weight", 1f)), MinLevel = Mathf.Max(0, Int(to, "minLevel", 0)) });
        }
        // A map affix with no tiers is reported and left out, since there would be nothing to
        // roll.
        if (row.Tiers.Count == 0) Problems.Add("аффикс карты " + id + ": нет ступеней");
        else MapAffixes.Add(row);
      }

      EnchantRaw = MiniJson.Obj(root, "enchant");
      Loads++;

      foreach (var x in MiniJson.List(root, "glyphSources") ?? new List<object>()) {
        var o = MiniJson.Obj(x);
        var id = MiniJson.Str(o, "id");
        // Chances are clamped to 0..1, and a repeated id overwrites the earlier chance.
        if (id.Length != 0) GlyphChances[id] = Mathf.Clamp01(Num(o, "chance", 0f));
      }
      foreach (var x in MiniJson.List(root, "glyphs") ?? new List<object>()) {
        var o = MiniJson.Obj(x);
        var id = MiniJson.Str(o, "id");
        if (id.Length == 0) continue;
        // A glyph row needs an item known to Defs.Glyph and a biome name that parses to
        // Heightmap.Biome, otherwise it is skipped.
        if (Defs.Glyph(id) == null) { Problems.Add("глиф " + id + ": нет такого предмета"); continue; }
        if (!TryEnum(MiniJson.Str(o, "firstBiome"), out Heightmap.Biome biome)) { Problems.Add("глиф " + id + ": неизвестный биом"); continue; }
        Glyphs[id] = (Mathf.Max(0f, Num(o, "weight", 100f)), biome);
      }

      foreach (var x in MiniJson.List(root, "uniques") ?? new List<object>()) {
        // The location text passed to ReadEntry only labels the problem message.
        var entry = ReadEntry(MiniJson.Obj(x), "уникальный");
        if (entry != null) Uniques.Add(entry);
      }

      foreach (var x in MiniJson.List(root, "tables") ?? new List<object>()) {
        var o = MiniJson.Obj(x);
        var id = MiniJson.Str(o, "id");
        if (id.Length == 0) { Problems.Add("таблица без id"); continue; }
        // A repeated table id is rejected, so the first table with that id is kept.
        if (Tables.Exists(other => other.Id == id)) { Problems.Add("таблица " + id + ": повтор id"); continue; }
        var t = new TableDef { Id = id, Creatures = Strs(o, "creatures"), Chests = Strs(o, "chests"), Events = Strs(o, "events"),
          Attempts = Mathf.Max(0f, Num(o, "attempts", 1f)), Chance = Mathf.Clamp01(Num(o, "chance", 1f)),
          QuantityAttempts = MiniJson.Str(o, "quantityPolicy") != "none", RarityChance = MiniJson.Str(o, "rarityPolicy") != "none" };
        foreach (var ex in MiniJson.List(o, "entries") ?? new List<object>()) {
          var entry = ReadEntry(MiniJson.Obj(ex), "таблица " + id);
          if (entry != null) t.Entries.Add(entry);
        }
        var kind = MiniJson.Str(o, "treasureKind");
        // A table with a treasure kind is reached only through that kind. Its creature, chest and
        // event lists are emptied and an empty entry list is accepted. An unknown kind drops the
        // table, while a missing currency family is only reported.
        if (kind.Length > 0) {
          if (Array.IndexOf(LootDrops.TreasureKinds, kind) < 0) { Problems.Add("таблица " + id + ": неизвестный вид карты " + kind); continue; }
          t.TreasureKind = kind;
          t.KindWeight = Mathf.Max(0f, Num(o, "kindWeight", 0f));
          t.BossMultiplier = Mathf.Max(0f, Num(o, "bossMultiplier", 1f));
          t.Family = MiniJson.Str(o, "family");
          t.KindMinLevel = Mathf.Max(0, Int(o, "kindMinLevel", 0));
          if (t.Family.Length > 0 && !Currency.Exists(c => c.Family == t.Family)) Problems.Add("таблица " + id + ": нет семейства валюты " + t.Family);
          t.Creatures = new string[0]; t.Chests = new string[0]; t.Events = new string[0];
          Tables.Add(t);
        } else if (t.Creatures.Length == 0 && t.Chests.Length == 0 && t.Events.Length == 0 || t.Entries.Count == 0) {
          Problems.Add("таблица " + id + ": нет существ, сундуков, событий или записей");
        } else Tables.Add(t);
      }

      // Rows that fail ReadAffix were already reported there. A repeated id is reported and the
      // first row is kept.
      foreach (var x in MiniJson.List(root, "affixes") ?? new List<object>()) {
        var a = ReadAffix(MiniJson.Obj(x));
        if (a == null) continue;
        if (ById.ContainsKey(a.Id)) Problems.Add("аффикс " + a.Id + ": повтор id");
        else { Affixes.Add(a); ById[a.Id] = a; }
      }
      // Legacy rows go only into historical under their id and Rev. A repeated id and Rev
      // overwrites the earlier row, and the current list is not consulted.
      foreach (var x in MiniJson.List(root, "legacyAffixes") ?? new List<object>()) {
        var a = ReadAffix(MiniJson.Obj(x));
        if (a != null) historical[RevisionKey(a.Id, a.Rev)] = a;
      }

      // Unique items and unique gear are read from the same root and add their own entries to
      // Problems.
      UniqueItems.Read(root, Problems);
      UniqueGear.Read(root, Problems);

      // Flags affixes whose rolling recipe is identical. The key joins the target, each mod's
      // stat, form, subjects and ShapeKey, the three tag lists, and a boss family. Example:
      // "Local:Life/Flat/Item/:weapon::" for a single local mod with no shape. Duplicates are only
      // reported, and both affixes stay in the catalog.
      var seen = new Dictionary<string, string>();
      foreach (var a in Affixes) {
        string boss = "";
        // When several boss families match, the last match in Enchants.Bosses wins.
        foreach (var b in Enchants.Bosses) if (Array.IndexOf(a.Families, b.Item1) >= 0) boss = b.Item1;
        var key = a.Target + ":" + string.Join("|", a.Mods.ConvertAll(m => m.Stat + "/" + m.Form + "/" + string.Join<Subject>(",", m.Overs ?? new Subject[0]) + "/" + m.ShapeKey).ToArray())
          + ":" + string.Join(",", a.AllowAll) + ":" + string.Join(",", a.AllowAny) + ":" + string.Join(",", a.DenyAny) + ":" + boss;
        if (seen.TryGetValue(key, out var other)) Problems.Add("аффикс " + a.Id + ": тот же рецепт, что у " + other);
        else seen[key] = a.Id;
      }
    }

    /// <summary>
    /// Reads one weighted drop entry. The weight defaults to 100 and becomes 0 if negative, stack
    /// bounds are at least 1, and an absent maxLevel means no upper bound. Returns null, after
    /// recording a problem, when the id is missing.
    /// </summary>
    static EntryDef ReadEntry(Dictionary<string, object> o, string where) {
      var id = MiniJson.Str(o, "id");
      if (id.Length == 0) { Problems.Add(where + ": запись без id"); return null; }
      return new EntryDef { Id = id, Weight = Mathf.Max(0f, Num(o, "weight", 100f)), MinLevel = Int(o, "minLevel", 0),
        MaxLevel = MiniJson.Has(o, "maxLevel") ? Int(o, "maxLevel", int.MaxValue) : int.MaxValue,
        StackMin = Mathf.Max(1, Int(o, "stackMin", 1)), StackMax = Mathf.Max(1, Int(o, "stackMax", 1)), Sources = Strs(o, "sources") };
    }

    /// <summary>
    /// Keeps only entries with a count from 1 to max and a positive weight. If none survive, the
    /// single fallback count gets weight 1. Example: a magic list [{count:3, weight:5}] with max 2
    /// is rejected, so magic items always get 1 affix.
    /// </summary>
    static void ReadCounts(List<object> list, List<CountWeight> into, int fallback, int max) {
      foreach (var x in list ?? new List<object>()) {
        var o = MiniJson.Obj(x);
        int count = Int(o, "count", 0);
        float weight = Num(o, "weight", 0f);
        if (count < 1 || count > max || weight <= 0f) Problems.Add("affixCount: " + count + " / " + weight + " вне пределов");
        else into.Add(new CountWeight { Count = count, Weight = weight });
      }
      if (into.Count == 0) into.Add(new CountWeight { Count = fallback, Weight = 1f });
    }

    /// <summary>
    /// Builds and validates one affix row. Each failed check overwrites bad, so the message names
    /// the last failure found. Any failure returns null and the whole row is dropped.
    /// </summary>
    static AffixDef ReadAffix(Dictionary<string, object> o) {
      var id = MiniJson.Str(o, "id");
      if (id.Length == 0) { Problems.Add("аффикс без id"); return null; }
      // generation and scaled default to true when absent, while autoText and enchant default to
      // false. An absent maxLevel means no upper bound.
      var a = new AffixDef { Id = id, Rev = Mathf.Max(1, Int(o, "rev", 1)), Text = MiniJson.Str(o, "text"), Group = MiniJson.Str(o, "group"),
        Families = Strs(o, "families"), AllowAll = Strs(o, "allowAll"), AllowAny = Strs(o, "allowAny"), DenyAny = Strs(o, "denyAny"),
        MinLevel = Int(o, "minLevel", 0), MaxLevel = MiniJson.Has(o, "maxLevel") ? Int(o, "maxLevel", int.MaxValue) : int.MaxValue,
        Weight = Num(o, "weight", 100f), Generation = !MiniJson.Has(o, "generation") || MiniJson.Bool(o, "generation"),
        AutoText = MiniJson.Has(o, "autoText") && MiniJson.Bool(o, "autoText"), Enchant = MiniJson.Has(o, "enchant") && MiniJson.Bool(o, "enchant"),
        Scaled = !MiniJson.Has(o, "scaled") || MiniJson.Bool(o, "scaled") };
      // Without a group, an affix forms its own group named after its id.
      if (a.Group.Length == 0) a.Group = a.Id;
      string bad = null;
      if (!TryEnum<Place>(MiniJson.Str(o, "place"), out a.Place)) bad = "place";
      if (!TryEnum<Target>(MiniJson.Str(o, "target"), out a.Target)) bad = "target";
      if (a.Weight < 0f) bad = "weight < 0";
      if (!a.AutoText && string.IsNullOrEmpty(a.Text)) bad = "нет текста";
      // Every tag in the three lists must be known to ItemTags, since an unknown tag could never
      // match an item.
      foreach (var tag in Concat(a.AllowAll, a.AllowAny, a.DenyAny))
        if (!ItemTags.Known(tag)) { bad = "неизвестный тег " + tag; break; }
      foreach (var x in MiniJson.List(o, "mods") ?? new List<object>()) {
        // Local-target affixes pass local=true, so ReadMod prepends Subject.Item to each of their
        // mods.
        var mod = ReadMod(x, a.Target == Target.Local, out var modBad);
        if (modBad != null) { bad = modBad; break; }
        a.Mods.Add(mod);
      }
      if (bad == null && a.Mods.Count == 0) bad = "нет mods";
      // A DodgeChance mod keeps the row loaded, so Find still works, but stops it from being
      // generated.
      if (bad == null && a.Mods.Exists(m => m.Stat == Stat.DodgeChance)) a.Generation = false;
      // When a mod has a tree shape with non-empty subjects, those subjects are used for the inert
      // test instead of the template's own.
      if (bad == null && a.Mods.Count > 0
          && a.Mods.TrueForAll(m => Inert(m.Stat, m.Form, m.HasShape && m.Shape.Overs != null && m.Shape.Overs.Length != 0 ? m.Shape.Overs : m.Overs)))
        a.Generation = false;
      // The tier loop is skipped once the row is already bad, so a failing tier does not hide an
      // earlier error.
      foreach (var x in MiniJson.List(o, "tiers") ?? new List<object>()) {
        if (bad != null) break;
        var to = MiniJson.Obj(x);
        // Tier ids are taken as written from scheme 8 on. Older schemes pass them through
        // TierNames.FromOld.
        var t = new TierDef { Id = TierScheme >= 8 ? MiniJson.Str(to, "id") : TierNames.FromOld(MiniJson.Str(to, "id")),
          Min = Num(to, "min", float.NaN), Max = Num(to, "max", float.NaN), Step = Num(to, "step", 1f), MinLevel = Int(to, "minLevel", 0),
          MaxLevel = MiniJson.Has(to, "maxLevel") ? Int(to, "maxLevel", int.MaxValue) : int.MaxValue,
          Weight = Num(to, "weight", 100f), Special = MiniJson.Has(to, "special") && MiniJson.Bool(to, "special") };
        // A tier needs finite min and max with min ≤ max. NaN is the default precisely so that a
        // missing bound fails this check.
        if (t.Id.Length == 0) bad = "тир без id";
        else if (float.IsNaN(t.Min) || float.IsNaN(t.Max) || t.Max < t.Min) bad = "тир " + t.Id + ": диапазон";
        else if (t.Step <= 0f || Mathf.Abs((t.Max - t.Min) / t.Step - Mathf.Round((t.Max - t.Min) / t.Step)) > 0.001f) bad = "тир " + t.Id + ": диапазон не кратен шагу";
        else if (t.Weight < 0f) bad = "тир " + t.Id + ": вес";
        else if (a.Tier(t.Id) != null) bad = "тир " + t.Id + ": повтор";
        else a.Tiers.Add(t);
      }
      if (bad == null && a.Tiers.Count == 0) bad = "нет тиров";
      if (bad != null) { Problems.Add("аффикс " + id + " выключен: " + bad); return null; }
      return a;
    }

    /// <summary>
    /// Writes a JSON value as canonical text for recipe comparison. Object keys are sorted
    /// ordinally, so key order in the file does not matter, while list order does. Example:
    /// {"b":1,"a":[2]} becomes "{a=[2,];b=1;}". Scalars use invariant culture, and null becomes "".
    /// </summary>
    static string Flat(object v) {
      if (v is Dictionary<string, object> d) {
        var keys = new List<string>(d.Keys); keys.Sort(StringComparer.Ordinal);
        var sb = new StringBuilder("{");
        foreach (var k in keys) sb.Append(k).Append('=').Append(Flat(d[k])).Append(';');
        return sb.Append('}').ToString();
      }
      if (v is List<object> l) {
        var sb = new StringBuilder("[");
        foreach (var x in l) sb.Append(Flat(x)).Append(',');
        return sb.Append(']').ToString();
      }
      return v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
    }

    /// <summary>
    /// Yields the tags of each array in turn without copying them into one list.
    /// </summary>
    static IEnumerable<string> Concat(params string[][] lists) {
      foreach (var l in lists) foreach (var s in l) yield return s;
    }

    /// <summary>
    /// Interpolates common, magic and rare weights by level between the sorted points. With no
    /// points it returns 1/0/0. Levels outside the range take the nearest end point. Example:
    /// points at level 10 (80,20,0) and 30 (40,40,20) give, at level 20, f = 0.5 and so (60,30,10).
    /// </summary>
    public static void RarityAt(int level, out float common, out float magic, out float rare) {
      Ensure();
      common = 1f; magic = 0f; rare = 0f;
      if (RarityByLevel.Count == 0) return;
      var first = RarityByLevel[0]; var last = RarityByLevel[RarityByLevel.Count - 1];
      if (level <= first.Level) { common = first.Common; magic = first.Magic; rare = first.Rare; return; }
      if (level >= last.Level) { common = last.Common; magic = last.Magic; rare = last.Rare; return; }
      for (int i = 0; i + 1 < RarityByLevel.Count; i++) {
        var lo = RarityByLevel[i]; var hi = RarityByLevel[i + 1];
        if (level < lo.Level || level > hi.Level) continue;
        // Two points at the same level would divide by zero, so f falls back to 0 and the lower
        // point is used.
        float f = hi.Level == lo.Level ? 0f : (float)(level - lo.Level) / (hi.Level - lo.Level);
        common = Mathf.Lerp(lo.Common, hi.Common, f); magic = Mathf.Lerp(lo.Magic, hi.Magic, f); rare = Mathf.Lerp(lo.Rare, hi.Rare, f);
        return;
      }
    }

    public static readonly List<EntryDef> Uniques = new List<EntryDef>();
    public static readonly List<TableDef> Tables = new List<TableDef>();
    public static readonly List<MapAffixRow> MapAffixes = new List<MapAffixRow>();
    /// <summary>Какой предмет отдаёт валюта.</summary>
    public static readonly Dictionary<string, Func<LootDrops.Context, System.Random, ItemDrop.ItemData>> CurrencyMakers
      = new Dictionary<string, Func<LootDrops.Context, System.Random, ItemDrop.ItemData>>();

    /// <summary>Семейства, которые отдают предмет игры, а не руну.</summary>
    public static readonly HashSet<string> ItemFamilies = new HashSet<string> { "halls-rooms", "maps", "skill-gems" };

    public static readonly HashSet<string> OwnRuleFamilies = new HashSet<string> { "halls-rooms", "maps" };
    public static readonly List<AffixDef> Affixes = new List<AffixDef>();
    /// <summary>
    /// Holds the same AffixDef objects as Affixes, keyed by id. Parse and AddAffix always update
    /// the two together.
    /// </summary>
    public static readonly Dictionary<string, AffixDef> ById = new Dictionary<string, AffixDef>();
    public static readonly List<RarityPoint> RarityByLevel = new List<RarityPoint>();
    public static readonly List<CountWeight> MagicCount = new List<CountWeight>(), RareCount = new List<CountWeight>();
    public static readonly Dictionary<string, SourceDef> Sources = new Dictionary<string, SourceDef>();
    public static readonly List<CurrencyDef> Currency = new List<CurrencyDef>();
    public static readonly Dictionary<string, float> GlyphChances = new Dictionary<string, float>();
    public static readonly Dictionary<string, (float weight, Heightmap.Biome biome)> Glyphs = new Dictionary<string, (float, Heightmap.Biome)>();
    public static readonly Dictionary<string, BaseRollDef> ItemBaseRolls = new Dictionary<string, BaseRollDef>();
    public static readonly HashSet<string> Exclude = new HashSet<string>(), ExcludeIngredients = new HashSet<string>();
    /// <summary>
    /// These start at the same defaults Parse uses and are overwritten on every parse that gets
    /// past the root check.
    /// </summary>
    public static float QuantityPerStar = 0.1f, RarityPerStar = 0.2f, UniqueChance = 0.0005f, UniqueWeightFloor = 10f;
    public static int RareGuaranteeMinLevel = 43, MaxPrefixes = 3, MaxSuffixes = 3;
    /// <summary>
    /// Human-readable reasons for rejected or suspicious rows. It is cleared on each Parse and
    /// logged one per line by Load.
    /// </summary>
    public static readonly List<string> Problems = new List<string>();

    // Предыдущие строки не живут рядом с текущими в одном списке: поиск, внедрение и выбор остаются без ветвлений.
    static readonly Dictionary<string, AffixDef> historical = new Dictionary<string, AffixDef>();

    public enum Place { Prefix, Suffix }
    /// <summary>
    /// Local affixes have Subject.Item prepended to each mod's subjects by ReadMod.
    /// </summary>
    public enum Target { Local, Character, Activation }

    /// <summary>Шаблон строки без тира.</summary>
    public sealed class ModTemplate {
      /// <summary>
      /// Form defaults to Inc and Scale to 0.01 when a template is built directly rather than read
      /// from JSON.
      /// </summary>
      public Stat Stat; public Subject[] Overs; public Form Form = Form.Inc; public float Scale = 0.01f;
      public bool HasShape; public Mod Shape;  // строка, скопированная из дерева; иначе Stat/Overs/Form выше
      public string ShapeKey = "";             // для проверки одинаковых рецептов
    }

    public sealed class TierDef {
      public string Id; public float Min, Max;
      /// <summary>
      /// A special tier, or one whose id TierNames reserves, never rolls. Otherwise the item level
      /// must lie within MinLevel..MaxLevel, both inclusive.
      /// </summary>
      public bool Allows(int itemLevel) { return !Special && !TierNames.Reserved(Id) && itemLevel >= MinLevel && itemLevel <= MaxLevel; }
      public float Step = 1f;
      public int MinLevel, MaxLevel = int.MaxValue;
      public float Weight = 100;
      public bool Special;
    }

    public sealed class AffixDef {
      public string Id;
      /// <summary>Версия формулировки строки.</summary>
      public int Rev = 1;
      public string Text;
      public Place Place;
      public string[] Families = new string[0];
      public string[] AllowAll = new string[0], AllowAny = new string[0], DenyAny = new string[0];
      public string Group;
      public int MinLevel;
      public int MaxLevel = int.MaxValue;
      public float Weight = 100;
      public List<ModTemplate> Mods = new List<ModTemplate>();
      public List<TierDef> Tiers = new List<TierDef>();
      public bool Generation = true;
      public Target Target;
      public bool Scaled = true;
      public bool AutoText;
      public bool Enchant;

      public string Shown { get { return L.Id("loot.affix." + Id, Text); } }

      /// <summary>
      /// For an item tagged "summon", an affix passes if it has no allow tags, if it allows
      /// "summon" explicitly, or if it requires "ring", the item is a ring and the affix is not in
      /// the "damage" family. Items without "summon" always pass.
      /// </summary>
      public bool SummonOk(ItemTags tags) {
        if (!tags.Has("summon")) return true;
        if (AllowAll.Length == 0 && AllowAny.Length == 0) return true;
        if (Array.IndexOf(AllowAll, "summon") >= 0 || Array.IndexOf(AllowAny, "summon") >= 0) return true;
        return tags.Has("ring") && Array.IndexOf(AllowAll, "ring") >= 0 && Array.IndexOf(Families, "damage") < 0;
      }

      /// <summary>
      /// Applies only when the item is a weapon and the affix requires "weapon". Then each mod must
      /// make sense for the weapon: ward items accept only hit-free stats, caster stats need a
      /// casting weapon, and the stat's implied subject, the listed subjects, any tree-shape
      /// subjects, gates and source must all be supported by the item's tags.
      /// </summary>
      public bool UsableOn(ItemTags tags) {
        if (!tags.Has("weapon") || Array.IndexOf(AllowAll, "weapon") < 0) return true;
        foreach (var m in Mods) {
          if (m == null) continue;
          if (tags.Has("ward") && !HitFree(m.Stat)) return false;
          if (IsCasterStat(m.Stat) && !Casts(tags)) return false;
          if (!WeaponUses(StatChip(m.Stat), tags) || !Uses(m.Overs, tags)) return false;
          if (m.HasShape) {
            var g = m.Shape;
            if (!Uses(g.Overs, tags)) return false;
            if (g.Gates != null) foreach (var w in g.Gates) if (!WeaponUses(w.Over, tags) || !WeaponDoes(w.After, tags)) return false;
            if (!WeaponUses(SourceChip(g.From), tags)) return false;
          }
        }
        return true;
      }

      /// <summary>
      /// Null subjects pass, and so does any subject with no entry in WeaponNeeds.
      /// </summary>
      static bool Uses(Subject[] overs, ItemTags tags) {
        if (overs != null) foreach (var o in overs) if (!WeaponUses(o, tags)) return false;
        return true;
      }

      /// <summary>
      /// Stats that do not depend on hitting, so they are the only ones allowed on items tagged
      /// "ward".
      /// </summary>
      static bool HitFree(Stat s) { return
        s == Stat.CostPct || s == Stat.EitrCostPct ||
        s == Stat.CastSpeedPct ||
        s == Stat.MinionDamagePct || s == Stat.TamedDamagePct; }
      static bool IsCasterStat(Stat s) { return
        s == Stat.CreateGround ||
        s == Stat.AbsorbGround ||
        s == Stat.AbsorptionRatePct;
      }
      static bool Casts(ItemTags t) { return t.Has("spell") || t.Has("kind.ElementalMagic") || t.Has("kind.BloodMagic") || t.Has("kind.Scepters"); }

      /// <summary>
      /// Maps each subject to the tag groups a weapon needs for it: any one group is enough, but
      /// every tag within the group is needed. After the fixed entries, each WeaponKind without an
      /// entry gets "kind.&lt;name&gt;", so an explicit entry always wins.
      /// </summary>
      static Dictionary<Subject, string[][]> BuildNeeds() {
        var element = anjn("spell", "kind.ElementalMagic", "kind.BloodMagic", "kind.Scepters");
        var projectile = anjn("ranged", "spell", "throwing", "kind.Spears", "kind.Knives", "kind.Bombs");
        var map = new Dictionary<Subject, string[][]> {
          { Subject.Slashing, anjn("damage.slash") }, { Subject.Piercing, anjn("damage.pierce") },
          { Subject.Blunt, anjn("damage.blunt") }, { Subject.Draw, anjn("kind.Bows") },
          { Subject.Arrow, anjn("kind.Bows") }, { Subject.Bolt, anjn("kind.Crossbows") },
          { Subject.Ballista, anjn("kind.Crossbows") }, { Subject.FirstLoadedShot, anjn("can_reload") },
          { Subject.LastLoadedShot, anjn("can_reload") }, { Subject.AltAttack, anjn("can_alt_attack") },
          { Subject.Projectile, projectile },
          { Subject.Ranged, anjn("ranged", "throwing", "kind.Spears", "kind.Knives", "kind.Bombs") },
          { Subject.Throwing, anjn("throwing", "kind.Spears", "kind.Knives", "kind.Bombs") },
          { Subject.Shooting, anjn("shooting") }, { Subject.Magical, anjn("magical") },
          { Subject.Melee, anjn("melee") }, { Subject.Strike, anjn("melee") },
          { Subject.Spell, element }, { Subject.Cast, element }, { Subject.GroundEffect, element }, { Subject.Infusion, element }, { Subject.InfusedCast, element },
          { Subject.OneHanded, anjn("one_handed") }, { Subject.TwoHanded, anjn("two_handed") }, { Subject.Paired, anjn("paired") },
          { Subject.TwoHandedMelee, anjn("two_handed+melee") },
          { Subject.Minion, anjn("summon") }, { Subject.Skeleton, anjn("summon") },
          { Subject.Staves, anjn("kind.ElementalMagic", "kind.BloodMagic") },
          { Subject.Fists, anjn("kind.Unarmed", "kind.BareHands") },
        };
        foreach (WeaponKind k in Enum.GetValues(typeof(WeaponKind))) {
          var w = Subjects.OfKind(k);
          if (w != Subject.None && !map.ContainsKey(w)) map[w] = anjn("kind." + k);
        }
        return map;
      }

      /// <summary>
      /// Built once when the type is first used. Catalog reloads do not rebuild it.
      /// </summary>
      static readonly Dictionary<Subject, string[][]> WeaponNeeds = BuildNeeds();

      static bool WeaponUses(Subject o, ItemTags t) {
        if (o == Subject.None || !WeaponNeeds.TryGetValue(o, out var ors)) return true;
        // Example: Subject.TwoHandedMelee needs both "two_handed" and "melee" on the item, while
        // Subject.Staves is satisfied by either magic kind tag.
        foreach (var and in ors) { bool all = true; foreach (var tag in and) if (!t.Has(tag)) { all = false; break; } if (all) return true; }
        return false;
      }
      /// <summary>
      /// Only parry, block and reload-start gates depend on weapon tags. Every other trigger
      /// passes.
      /// </summary>
      static bool WeaponDoes(Trigger e, ItemTags t) {
        switch (e) {
          case Trigger.Parry: return t.Has("can_parry");
          case Trigger.Block: return t.Has("can_block");
          case Trigger.ReloadStart: return t.Has("can_reload");
          default: return true;
        }
      }
      static Subject StatChip(Stat s) {
        Subject w;
        return StatChips.TryGetValue(s, out w) ? w : Subject.None;
      }
      static Subject SourceChip(AffixSource s) {
        switch (s) {
          case AffixSource.AdditionalProjectilesFromNode: return Subject.Projectile;
          case AffixSource.DistinctAmmunitionFiredRecently:
          case AffixSource.BoltsFiredRecently: return Subject.Bolt;
        }
        return Subject.None;
      }
      /// <summary>
      /// Stats that imply a subject on their own. A projectile-speed mod, for instance, needs a
      /// projectile-capable weapon even when it lists no subjects.
      /// </summary>
      static readonly Dictionary<Stat, Subject> StatChips = new Dictionary<Stat, Subject> {
        { Stat.AdditionalProjectileChance, Subject.Projectile }, { Stat.ExtraProjectiles, Subject.Projectile }, { Stat.ProjectileSpeedPct, Subject.Projectile },
        { Stat.ProjectileChain, Subject.Projectile }, { Stat.ProjectileChainChance, Subject.Projectile }, { Stat.ProjectileChainCreated, Subject.Projectile },
        { Stat.ProjectileBounce, Subject.Projectile }, { Stat.ProjectileBounceChance, Subject.Projectile },
        { Stat.ProjectilePierce, Subject.Projectile }, { Stat.ProjectilePierceChance, Subject.Projectile }, { Stat.ProjectileReturn, Subject.Projectile }, { Stat.ProjectileWallChain, Subject.Projectile }, { Stat.AccuracyPct, Subject.Projectile },
        { Stat.ExtraArrows, Subject.Arrow }, { Stat.ArrowRecoverChance, Subject.Arrow }, { Stat.ArrowRangePct, Subject.Shooting },
        { Stat.DrawSpeedPct, Subject.Draw }, { Stat.BowDrawSpeedPct, Subject.Draw }, { Stat.DrawHover, Subject.Draw }, { Stat.DrawStoredAim, Subject.Draw },
        { Stat.ExtraBolts, Subject.Bolt }, { Stat.LoadedBolts, Subject.Bolt },
        { Stat.ReloadSpeedPct, Subject.Crossbows }, { Stat.FireRatePct, Subject.Crossbows }, { Stat.AmmoCapacityFlat, Subject.Crossbows },
        { Stat.ReloadWhileMoving, Subject.Crossbows },
        { Stat.MinionDamagePct, Subject.Minion }, { Stat.MinionInstability, Subject.Minion }, { Stat.MinionLastStand, Subject.Minion }, { Stat.MinionSharedGuard, Subject.Minion },
        { Stat.SpellLifestealPct, Subject.Spell }, { Stat.CastSpeedPct, Subject.Cast },
        { Stat.BlastRadiusPct, Subject.Bombs }, { Stat.DoubleBlastChance, Subject.Bombs },
        { Stat.BareHandDamageFlat, Subject.Fists }, { Stat.BareHandDamagePct, Subject.Fists },
        { Stat.MeleeAttackSpeedPct, Subject.Melee }, { Stat.NonProjDamagePct, Subject.Melee },
        { Stat.ThrownReturnOnImpact, Subject.Throwing }, { Stat.ThrownReturnOnKill, Subject.Throwing },
      };
      /// <summary>"a+b" читается так: оба обязательны; несколько тегов - любой из них.</summary>
      internal static string[][] anjn(params string[] tags) {
        // Splits each argument on '+'. Example: anjn("ranged", "two_handed+melee") gives
        // [["ranged"], ["two_handed","melee"]], read as ranged OR (two_handed AND melee).
        var r = new string[tags.Length][];
        for (int i = 0; i < tags.Length; i++) r[i] = tags[i].Split('+');
        return r;
      }
      /// <summary>
      /// The same tag checks as Fits, but without the generation, level and tier tests.
      /// </summary>
      public bool FitsTags(ItemTags tags) { return SummonOk(tags) && UsableOn(tags) && FitsTags(tags, AllowAll, AllowAny, DenyAny); }
      static bool FitsTags(ItemTags tags, string[] all, string[] any, string[] none) {
        foreach (var t in all) if (!tags.Has(t)) return false;
        // An empty allowAny list sets no requirement. Otherwise at least one of its tags must be
        // on the item.
        if (any.Length > 0) { bool hit = false; foreach (var t in any) if (tags.Has(t)) { hit = true; break; } if (!hit) return false; }
        foreach (var t in none) if (tags.Has(t)) return false;
        return true;
      }

      /// <summary>Подходит ли аффикс предмету.</summary>
      public bool Fits(ItemTags tags, int itemLevel) {
        // Affixes with generation turned off never fit. The level bounds are inclusive, and the
        // item also needs at least one tier that Allows its level, or nothing could roll.
        if (!Generation || itemLevel < MinLevel || itemLevel > MaxLevel) return false;
        if (!SummonOk(tags) || !UsableOn(tags)) return false;
        if (!FitsTags(tags, AllowAll, AllowAny, DenyAny)) return false;
        foreach (var t in Tiers) if (t.Allows(itemLevel)) return true;
        return false;
      }

      /// <summary>
      /// Returns the first tier with that id, or null. ReadAffix uses it to reject repeated tier
      /// ids.
      /// </summary>
      public TierDef Tier(string id) { foreach (var t in Tiers) if (t.Id == id) return t; return null; }
    }

    public sealed class RarityPoint { public int Level; public float Common, Magic, Rare; }
    public sealed class CountWeight { public int Count; public float Weight; }

    /// <summary>
    /// Drop settings for one source id. Gear, Currency and Jewel are relative weights read from the
    /// catalog, with negatives clamped to 0.
    /// </summary>
    public sealed class SourceDef {
      public string Id;
      public float Lambda;

      public float Gear = 35, Currency = 65, Jewel;
      public ItemRarity MinRarityEarly, MinRarityLate;
      public List<ExtraDef> Extra = new List<ExtraDef>();
    }

    public sealed class ExtraDef { public string Family; public float Chance, Boost; }

    public sealed class EntryDef {
      public string Id;
      public float Weight = 100;
      public int MinLevel, MaxLevel = int.MaxValue;
      public int StackMin = 1, StackMax = 1;
      public string[] Sources = new string[0];
      /// <summary>global | biome:&lt;имя&gt; | creature:&lt;префаб существа&gt; | monolith | corrupted. Пустой список - любой источник.</summary>
      public bool From(string biome, string creature, bool monolith = false, bool corrupted = false) {
        // An empty source list matches any drop.
        if (Sources.Length == 0) return true;
        // Matching is exact: "biome:X" matches only when the biome argument is exactly "X", and
        // "monolith" and "corrupted" count only when the matching flag is true.
        foreach (var s in Sources) if (s == "global" || s == "biome:" + biome || s == "creature:" + creature || (monolith && s == "monolith") || (corrupted && s == "corrupted")) return true;
        return false;
      }
    }

    public sealed class TableDef {
      public string Id;
      public string[] Creatures = new string[0], Chests = new string[0], Events = new string[0];
      public string TreasureKind; public float KindWeight;
      public float BossMultiplier = 1f;
      public string Family = "";
      public int KindMinLevel;

      public float Attempts = 1, Chance = 1;
      public bool QuantityAttempts = true, RarityChance = true;
      public List<EntryDef> Entries = new List<EntryDef>();
    }

    public sealed class CurrencyDef {
      public string Id, Family;
      public string WorldKey = "";
      public int Tier = 1, MinLevel, MaxLevel = int.MaxValue;
      public float Weight = 100;
      public bool Corrupted;
      public int StackMin = 1, StackMax = 1, FromLevel;
      public string[] Sources = new string[0];
      public string[] Kinds = new string[0];
      /// <summary>
      /// Works like EntryDef.From, with an added "dungeon" source that only counts when the dungeon
      /// flag is true.
      /// </summary>
      public bool From(string biome, string creature, bool monolith, bool corrupted, bool dungeon) {
        if (Sources.Length == 0) return true;
        foreach (var s in Sources) if (s == "global" || s == "biome:" + biome || s == "creature:" + creature
            || (monolith && s == "monolith") || (corrupted && s == "corrupted") || (dungeon && s == "dungeon")) return true;
        return false;
      }
    }

    public sealed class MapAffixTier {
      public float Bonus, Danger;
      public int MinLevel;
      public string Id;
      public float Weight = 1f;
    }

    /// <summary>
    /// Map affix rows are only kept when all their mods parsed and they have at least one tier.
    /// </summary>
    public sealed class MapAffixRow {
      public string Id, Family;
      public bool OneTier;
      public string Name = "", Text = "", DangerText = "", Needs = "";
      public int Rev = 1;
      public float Weight = 1f;
      public string[] Excludes = new string[0];
      public List<MapAffixTier> Tiers = new List<MapAffixTier>();
      public List<ModTemplate> Mods = new List<ModTemplate>(), DangerMods = new List<ModTemplate>();
      public string BonusRound = "", DangerRound = "";
    }

    /// <summary>
    /// Per-item base roll settings. Parse clamps the multipliers and bleed time to 0 or more, while
    /// CritChance keeps -1 when it is absent.
    /// </summary>
    public sealed class BaseRollDef {
      public float Damage = 1f, DamagePerLevel = 1f, AscensionDamage = 1f;
      public bool OneHandedAscension;
      public float CritChance = -1f; // <0: не задано
      public float BreakCoefficient = 1f, BleedSeconds;
    }
  }
}
