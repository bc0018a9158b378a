/*
 * Turns authored data into unique item definitions and rolls their property rows. Read checks
 * every line through ReadLine and keeps each definition under its id and revision in a history
 * table. The highest revision of each id becomes the live one, and Read also fills three shared
 * lists of jewel corrupted-implicit lines. Roll and RollLine draw values and subjects, taking
 * subjects from RefPool, while RerollValues, RerollMirrorGifts and Stale work later on rows
 * already rolled, which LineFor matches back to their lines. The revision stamp and FindFor tie a
 * stored item to the rule set it was made under.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PassiveTree.Loot
{
    /// <summary>Unique items: fixed item types whose full property list is authored data.
    /// Each line names a mechanic; a line may roll a range of values, draw from a weighted pool,
    /// or draw its subject from a pool named by ref (keystones, notables, class notables, themes,
    /// rifts or other path keys).</summary>
    public static class UniqueItems
    {
        /// <summary>
        /// Custom-data key under which Stamp writes the revision an item was made under; FindFor
        /// and OldRevision read it back and treat a missing or unparsable value as revision 1.
        /// </summary>
        public const string RevisionKey = "pt.unique.rules";

        /// <summary>
        /// One weighted choice of a pool line; Ref holds the encoded "stat|form|subjects" text,
        /// with an optional "|source:per" tail, built in ReadLine and copied onto rolled rows as
        /// is.
        /// </summary>
        public sealed class PoolEntry
        {
            public string Ref;
            public float Min, Max;
            public float Weight = 100f;
        }


        public sealed class Line
        {
            public string Affix;          // prefab name of the matching mechanic
            public int Count = 1;         // mods of this type when it rolls
            public float Weight = 100f;   // draw weight among alternatives / pool entries
            public bool Distinct = true;  // a rolled line pulls without replacement
            public bool HasRange;         // the rolled value is drawn from [Min, Max]
            public float Min, Max;
            public string Ref;            // the subject pool, when the line draws its subject:
                                          //   keystone | notable | class-notable | theme | path-other | rift
            public readonly List<PoolEntry> Pool = new List<PoolEntry>();   // or a weighted set of entries
            public readonly List<Line> OneOf = new List<Line>();  // alternatives: exactly one is drawn, by weight
            public int LateLevel;         // from this level on, LateCount applies (0: never)
            public int LateCount;         // ... as the count, when it is more than 'Count'
            /// <summary>
            /// With LateLevel 30, Count 1 and LateCount 2, level 35 gives 2 and level 20 gives 1; a
            /// LateCount below Count never lowers it.
            /// </summary>
            public int CountAt(int level) => LateLevel > 0 && level >= LateLevel ? Mathf.Max(Count, LateCount) : Count;
        }


        public sealed class Def
        {
            public string Id;
            public int Revision = 1;      // bumped when the authored mods change: an item found under an
                                          // older one keeps its old mods (shown with a warning to refresh)
            public readonly List<Line> Lines = new List<Line>();
            public readonly List<Line> CorruptImplicits = new List<Line>();   // this unique's pattern of the corrupted implicit

            public Def() {}
        }

        /// <summary>
        /// Every definition read, keyed "id@revision", including ones no longer live, so an item
        /// stamped with an older revision can still find the lines it was rolled under.
        /// </summary>
        private static readonly Dictionary<string, UniqueItems.Def> history = new Dictionary<string, UniqueItems.Def>();

        /// <summary>the rule set in force for this item: a stamped revision resolves to its own
        /// lines when that revision is still known, otherwise to the live definition.</summary>
        public static UniqueItems.Def FindFor(ItemDrop.ItemData item)
        {
            var def = Find(item?.m_dropPrefab?.name);
            if (def == null) return null;
            // An unstamped item counts as revision 1; when no definition with that id and revision
            // was read, the live one is returned instead.
            var revision = 1;
            if (item.m_customData != null && item.m_customData.TryGetValue(RevisionKey, out var r) && int.TryParse(r, out var n)) revision = n;
            return history.TryGetValue(def.Id + "@" + revision, out var old) ? old : def;
        }

        /// <summary>the item no longer matches the rule in force: its stamped revision differs from the live one</summary>
        public static bool OldRevision(ItemDrop.ItemData item)
        {
            var def = Find(item?.m_dropPrefab?.name);
            if (def == null) return false;
            var revision = 1;
            if (item.m_customData != null && item.m_customData.TryGetValue(RevisionKey, out var r) && int.TryParse(r, out var n)) revision = n;
            // An item with no stamp compares as revision 1, so it reads as old once the live
            // definition has revision 2 or more.
            return revision != def.Revision;
        }

        /// <summary>stamp the unique with the revision of the rule in force</summary>
        public static void Stamp(ItemDrop.ItemData item)
        {
            var def = Find(item?.m_dropPrefab?.name);
            // Only prefabs with a definition are stamped, and the revision goes into the item's
            // existing custom data with invariant digits.
            if (def != null) item.m_customData[RevisionKey] = def.Revision.ToString(CultureInfo.InvariantCulture);
        }

        internal static IEnumerable<UniqueItems.Def> All { get { LootCatalog.Ensure(); return defs.Values; } }


        public static UniqueItems.Def Find(string prefab) { LootCatalog.Ensure(); return prefab != null && defs.TryGetValue(prefab, out var d) ? d : null; }

        internal static bool Known(string prefab) => prefab != null && defs.ContainsKey(prefab);

        /// <summary>
        /// Returns a copy of the keys, so callers can change the list without touching the table.
        /// </summary>
        public static List<string> Ids() { LootCatalog.Ensure(); return new List<string>(defs.Keys); }

        private static readonly Dictionary<string, UniqueItems.Def> defs = new Dictionary<string, UniqueItems.Def>();
        /// <summary>
        /// Read fills this from uniqueJewelCorruptImplicits; the older jewelCorruptImplicits key
        /// feeds AnyJewelCorruptImplicits, and radiusJewelCorruptImplicits feeds the radius list.
        /// </summary>
        public static readonly List<UniqueItems.Line> JewelCorruptImplicits = new List<UniqueItems.Line>();        // unique jewel
        public static readonly List<UniqueItems.Line> AnyJewelCorruptImplicits = new List<UniqueItems.Line>();    // corrupted jewel
        public static readonly List<UniqueItems.Line> RadiusJewelCorruptImplicits = new List<UniqueItems.Line>(); // radius jewel

        /// <summary>
        /// Reads a number only when the stored value is a finite double; a missing key, another
        /// value type, NaN or infinity yields the default.
        /// </summary>
        private static float Num(Dictionary<string, object> o, string key, float def)
            => o != null && o.TryGetValue(key, out var v) && v is double d && !double.IsNaN(d) && !double.IsInfinity(d) ? (float)d : def;

        /// <summary>
        /// Rebuilds every table from scratch, so reading again replaces rather than merges; each
        /// rejected item or line adds a message to problems and is skipped, while the rest of the
        /// data still loads.
        /// </summary>
        public static void Read(Dictionary<string, object> root, List<string> problems)
        {
            defs.Clear();
            history.Clear();
            JewelCorruptImplicits.Clear();
            AnyJewelCorruptImplicits.Clear();
            RadiusJewelCorruptImplicits.Clear();
            // keys: the old single pool, then the other jewel kinds
            foreach (var o in MiniJson.List(root, "jewelCorruptImplicits") ?? new List<object>())
            {
                var line = ReadLine(MiniJson.Obj(o), "jewels (corrupted implicit)", problems);
                if (line != null) AnyJewelCorruptImplicits.Add(line); // the old single pool runs on corrupted jewels too
            }
            foreach (var o in MiniJson.List(root, "radiusJewelCorruptImplicits") ?? new List<object>())
            {
                var line = ReadLine(MiniJson.Obj(o), "radius jewels (corrupted implicit)", problems);
                if (line != null) RadiusJewelCorruptImplicits.Add(line);
            }
            foreach (var o in MiniJson.List(root, "uniqueJewelCorruptImplicits") ?? new List<object>())
            {
                var line = ReadLine(MiniJson.Obj(o), "unique jewels (corrupted implicit)", problems);
                if (line != null) JewelCorruptImplicits.Add(line);
            }
            // Legacy entries come first, so for a repeated id and revision the later uniqueItems
            // entry wins both the history slot and the live slot.
            var all = new List<object>(MiniJson.List(root, "legacyUniqueItems") ?? new List<object>());
            all.AddRange(MiniJson.List(root, "uniqueItems") ?? new List<object>());
            foreach (var o in all)
            {
                var item = MiniJson.Obj(o);
                var id = MiniJson.Str(item, "id");
                if (id.Length == 0) { problems.Add("unique item without id"); continue; }
                // The revision is rounded and held to at least 1: a missing rev gives 1, a rev of
                // 2.6 gives 3, and 0 or a negative value gives 1.
                var def = new UniqueItems.Def { Id = id, Revision = Mathf.Max(1, Mathf.RoundToInt(Num(item, "rev", 1f))) };
                foreach (var lo in MiniJson.List(item, "lines") ?? new List<object>())
                {
                    var line = ReadLine(MiniJson.Obj(lo), id, problems);
                    if (line != null) def.Lines.Add(line);
                }
                foreach (var lo in MiniJson.List(item, "corruptImplicits") ?? new List<object>())
                {
                    var line = ReadLine(MiniJson.Obj(lo), id + " (corrupted implicit)", problems);
                    if (line != null) def.CorruptImplicits.Add(line);
                }
                // An item is kept when it has either normal lines or corrupted implicits; with
                // neither it is dropped and never reaches history.
                if (def.Lines.Count == 0 && def.CorruptImplicits.Count == 0) { problems.Add("unique " + id + ": no lines"); continue; }
                history[id + "@" + def.Revision] = def; // kept for good, whatever happens to the live one below
                // The live entry is the highest revision seen, and an equal revision replaces the
                // earlier one; with revisions 2 then 1, the live one stays 2 while both land in
                // history.
                if (!defs.TryGetValue(id, out var live) || live.Revision <= def.Revision) defs[id] = def;
            }
        }

        /// <summary>
        /// Parses one authored line, recursing into oneOf alternatives with the same location
        /// label; when the line cannot be used, it adds a problem and returns null, and the caller
        /// drops the line.
        /// </summary>
        private static UniqueItems.Line ReadLine(Dictionary<string, object> o, string where, List<string> problems)
        {
            if (o == null) return null;
            var affix = LootAffixes.Canon(MiniJson.Str(o, "affix")); // canonical form of the mechanic name
            // Count is held to 1..10 and LateCount to 0..10, weights and LateLevel to zero or
            // more; distinct defaults to true when the key is absent.
            var line = new UniqueItems.Line
            {
                Affix = affix,
                Count = Mathf.Clamp(Mathf.RoundToInt(Num(o, "count", 1f)), 1, 10),
                Weight = Mathf.Max(0f, Num(o, "weight", 100f)),
                Ref = MiniJson.Str(o, "ref"),
                Distinct = !MiniJson.Has(o, "distinct") || MiniJson.Bool(o, "distinct"),
                LateLevel = Mathf.Max(0, Mathf.RoundToInt(Num(o, "lateLevel", 0f))),
                LateCount = Mathf.Clamp(Mathf.RoundToInt(Num(o, "lateCount", 0f)), 0, 10),
            };
            foreach (var loo in MiniJson.List(o, "oneOf") ?? new List<object>())
            {
                var alt = ReadLine(MiniJson.Obj(loo), where, problems);
                if (alt != null) line.OneOf.Add(alt);
            }
            // A line with at least one surviving alternative is returned without a mechanic check
            // of its own, since only its alternatives are rolled; if every alternative was
            // rejected, it is checked below like a plain line.
            if (line.OneOf.Count > 0) return line;

            var def = LootAffixes.Find(line.Affix);
            if (def == null) { problems.Add("unique " + where + ": no mechanic " + line.Affix); return null; }
            // Either bound turns the range on, and max defaults to min: {"min":5} always rolls 5,
            // and {"max":5} rolls between 0 and 5.
            if (MiniJson.Has(o, "min") || MiniJson.Has(o, "max"))
            {
                line.HasRange = true;
                line.Min = Num(o, "min", 0f);
                line.Max = Num(o, "max", line.Min);
                if (line.Max < line.Min) { problems.Add("unique " + where + " / " + line.Affix + ": range reversed"); return null; }
            }
            foreach (var po in MiniJson.List(o, "pool") ?? new List<object>())
            {
                var e = MiniJson.Obj(po);
                if (e == null) continue;
                // A bad pool entry (unknown stat, form or source, or a reversed range) is skipped
                // with a problem, leaving the rest of the pool and the line in place; an unknown
                // subject qualifier is only reported and left out.
                if (!Attrs.ParseStat(MiniJson.Str(e, "stat"), out var stat)) { problems.Add("unique " + where + ": unknown stat " + MiniJson.Str(e, "stat")); continue; }
                var formText = MiniJson.Str(e, "form");
                var form = Form.Native;
                if (formText.Length > 0 && !Enum.TryParse(formText, true, out form)) { problems.Add("unique " + where + ": unknown form " + formText); continue; }
                var subjects = new List<string>();
                foreach (var x in MiniJson.List(e, "subjects") ?? new List<object>())
                {
                    var q = x as string;
                    // Qualifiers are kept as written once they parse, case-sensitively, as Subject
                    // names.
                    if (q != null && Enum.TryParse<Subject>(q, out _)) subjects.Add(q);
                    else problems.Add("unique " + where + ": unknown qualifier " + (x != null ? x.ToString() : null));
                }
                var min = Num(e, "min", 0f);
                var max = Num(e, "max", min);
                if (max < min) { problems.Add("unique " + where + " / " + stat + ": range reversed"); continue; }
                var source = "";
                var source0 = MiniJson.Str(e, "source");
                if (source0.Length > 0)
                {
                    // The per divisor is held to at least 1 and written in round-trip form, so
                    // "per": 2.5 ends the tail with ":2.5".
                    var per = Mathf.Max(1f, Num(e, "per", 1f));
                    var p = per.ToString("R", CultureInfo.InvariantCulture);
                    // A source is tried first as a stat, then as "Increased" (9 characters)
                    // followed by a stat, then as an AffixSource name other than None or Stat;
                    // these give the tails "|S:per", "|IncreasedS:per" and "|@Source:per".
                    if (Attrs.ParseStat(source0, out var sourceStat)) source = "|" + sourceStat + ":" + p;
                    else if (source0.StartsWith("Increased") && Attrs.ParseStat(source0.Substring(9), out var sourceIncreasedStat)) source = "|Increased" + sourceIncreasedStat + ":" + p;
                    else if (Enum.TryParse<AffixSource>(source0, false, out var s) && s != AffixSource.None && s != AffixSource.Stat) source = "|@" + s + ":" + p;
                    else { problems.Add("unique " + where + ": unknown source " + source0); continue; }
                }
                // A stat S with the default form Native, subjects A and B and no source encodes as
                // "S|Native|A,B"; with no subjects the text ends in "Native|".
                line.Pool.Add(new PoolEntry { Ref = stat + "|" + form + "|" + string.Join(",", subjects) + source, Min = min, Max = max, Weight = Mathf.Max(0f, Num(e, "weight", 100f)) });
            }
            if (def.SmallNodes) // a small node has no strong stat to give
            {
                // For mechanics flagged SmallNodes, entries that JewelStrongMods calls strong are
                // dropped; if that empties the pool, a ModRef mechanic then rejects the whole line
                // just below.
                var cut = line.Pool.RemoveAll(e => JewelStrongMods.IsStrongRef(e.Ref));
                if (cut > 0) problems.Add("unique " + where + " / " + line.Affix + ": strong stat (projectiles, strikes, slots, limits, rules) is not given to small nodes - pool line removed");
            }
            if (def.ModRef && line.Pool.Count == 0) { problems.Add("unique " + where + " / " + line.Affix + ": a property line needs a pool"); return null; }
            // The subject pool must be a name RefPool knows, and mechanics flagged NodeRef,
            // ThemeRef or PathRef also demand that a ref be given.
            if (line.Ref.Length > 0 && Array.IndexOf(Refs, line.Ref) < 0)
            {
                problems.Add("unique " + where + ": unknown reference " + line.Ref);
                return null;
            }
            if (def.NodeRef || def.ThemeRef || def.PathRef)
            {
                if (line.Ref.Length == 0)
                {
                    problems.Add("unique " + where + " / " + line.Affix + ": a tree reference is required");
                    return null;
                }
            }
            return line;
        }

        /// <summary>Rolled rows in authored order (each against its mechanic's range).</summary>
        public static List<LootAffixes.Rolled> Roll(UniqueItems.Def d, int level = 0)
        {
            // Each line, or one alternative drawn by weight from its oneOf, adds its rows in
            // authored order; if any ref line finds its subject pool empty, the whole roll returns
            // null rather than a partial list.
            var rows = new List<LootAffixes.Rolled>();
            foreach (var line in d.Lines)
            {
                var chosen = line.OneOf.Count > 0 ? Weighted(line.OneOf, l => l.Weight) : line;
                if (chosen != null && !RollLine(chosen, rows, level)) return null; // drawn subs broken: nothing
            }
            return rows;
        }


        /// <summary>
        /// Draws up to count distinct lines by weight, removing each pick so it cannot repeat. When
        /// given, forced chooses the first draw by matching an affix exactly or the start of
        /// "affix|first pool ref", and falls back to a weighted draw if nothing matches.
        /// </summary>
        public static List<LootAffixes.Rolled> RollCorruptImplicits(List<UniqueItems.Line> options, int count, string forced = null)
        {
            var rows = new List<LootAffixes.Rolled>();
            var pool = new List<UniqueItems.Line>(options ?? new List<UniqueItems.Line>());
            for (var i = 0; i < count && pool.Count > 0; i++)
            {
                var chosen = forced != null && i == 0
                    ? pool.Find(x => x.Affix == forced || (x.Pool.Count > 0 && (x.Affix + "|" + x.Pool[0].Ref).StartsWith(forced))) ?? Weighted(pool, x => x.Weight)
                    : Weighted(pool, x => x.Weight);
                if (chosen == null) break;
                pool.Remove(chosen);
                // Rolled at level 0, so late counts never apply here; a failed ref draw simply
                // adds no rows for that line.
                RollLine(chosen, rows, 0);
            }
            return rows;
        }

        /// <summary>
        /// Cumulative draw: with weights 100, 50, 50 the total is 200, and a roll of 120 drops to
        /// 20 after the first item and to -30 after the second, which is returned; negative weights
        /// count as 0.
        /// </summary>
        private static T Weighted<T>(List<T> list, Func<T, float> weight, System.Random rng = null) where T : class
        {
            var total = 0f;
            foreach (var i in list) total += Mathf.Max(0f, weight(i));
            // When every weight is zero the first item is returned, and an empty list gives null.
            if (total <= 0f) return list.Count > 0 ? list[0] : null;
            // Uses Unity's shared random unless an rng is passed, so draws from RerollMirrorGifts
            // follow the caller's generator.
            var roll = rng == null ? UnityEngine.Random.Range(0f, total) : (float)rng.NextDouble() * total;
            foreach (var i in list)
            {
                roll -= Mathf.Max(0f, weight(i));
                if (roll < 0f) return i;
            }
            // Reached only when float rounding leaves the roll at or above zero after the last
            // item, as when the roll equals the total.
            return list[list.Count - 1];
        }


        /// <summary>
        /// Appends count rows for one line and returns false only when its ref pool is empty. Each
        /// row takes its value from the first that applies: a weighted pool entry, a drawn subject,
        /// the line's own range, then the mechanic's tiers; a row with none of these is still
        /// added, with no value set here.
        /// </summary>
        private static bool RollLine(UniqueItems.Line l, List<LootAffixes.Rolled> rows, int level)
        {
            var def = LootAffixes.Find(l.Affix);
            List<string> drawn = null;
            if (l.Ref.Length > 0)
            {
                // RefPool returns a fresh list, so the removals below touch only this roll's copy.
                drawn = RefPool(l.Ref);
                if (drawn.Count == 0) return false; // nothing to say this time: the whole roll fails
            }

            var pool = new List<PoolEntry>(l.Pool);
            var count = l.CountAt(level);
            // The mirror-gift mechanic always draws without replacement, whatever the line says.
            var distinct = l.Distinct || def.Id == LootAffixes.MirrorGift.Id;
            for (var i = 0; i < count; i++)
            {
                var row = new LootAffixes.Rolled { Id = def.Id };
                if (l.Pool.Count > 0)
                {
                    // An exhausted pool ends the line early: Count 3 over a two-entry distinct
                    // pool gives two rows.
                    if (pool.Count == 0) break;
                    var entry = Weighted(pool, e => e.Weight);
                    // Entries are removed only when more than one row is drawn; a single-row line
                    // leaves the copy as it is.
                    if (distinct && count > 1) pool.Remove(entry);
                    row.Ref = entry.Ref;
                    // Mirror gifts keep four decimals through RollMirrorGift; other values go
                    // through Round, which scales by the entry's max.
                    row.Value = row.Id == LootAffixes.MirrorGift.Id ? RollMirrorGift(entry, UnityEngine.Random.value) : Round(UnityEngine.Random.Range(entry.Min, entry.Max), entry.Max);
                }
                else if (drawn != null)
                {
                    if (drawn.Count == 0) break;
                    var j = UnityEngine.Random.Range(0, drawn.Count);
                    row.Ref = drawn[j];
                    if (distinct) drawn.RemoveAt(j);
                }
                else if (l.HasRange)
                {
                    // Whole mechanics floor a draw from Min to Max + 0.999, so 2..4 yields 2, 3 or
                    // 4; other values keep two decimals, and a max such as 0.125 can round up to
                    // 0.13, which the next line pulls back to 0.125.
                    row.Value = def.Whole ? Mathf.Floor(UnityEngine.Random.Range(l.Min, l.Max + 0.999f)) : Mathf.Round(UnityEngine.Random.Range(l.Min, l.Max) * 100f) / 100f;
                    if (row.Value > l.Max) row.Value = l.Max;
                }
                else if (def.Tiers != null && def.Tiers.Length > 0) row.Value = LootAffixes.RollValue(def);
                rows.Add(row);
            }
            return true;
        }

        /// <summary>
        /// Rerolls an item's rows in place with rng and returns whether anything changed. When
        /// Stale finds the rows no longer fit the definition, a full Roll replaces them, sorted by
        /// each mechanic's Place; if that roll fails or comes back empty, the per-row reroll below
        /// runs instead.
        /// </summary>
        public static bool RerollValues(UniqueItems.Def d, List<LootAffixes.Rolled> rows, System.Random rng, int level = 0)
        {
            float R(float min, float max) { return min + (float)rng.NextDouble() * (max - min); }
            // Reflection halves from GemEffects are never rerolled here.
            if (GemEffects.IsReflectionHalf(d.Id)) return false;
            var any = false;
            if (Stale(d, rows))
            {
                var rolled = Roll(d, level);
                if (rolled != null && rolled.Count > 0)
                {
                    rolled.Sort((a, b) => a.Def.Place.CompareTo(b.Def.Place));
                    rows.Clear();
                    rows.AddRange(rolled);
                    return true;
                }
            }
            // Rows keep their mechanic and position; pool rows keep their entry and redraw only
            // the value, and rows whose line or mechanic can no longer be found are left as they
            // are.
            foreach (var row in rows)
            {
                var line = LineFor(d, row);
                if (line == null) continue;
                var def = LootAffixes.Find(line.Affix);
                if (def == null) continue;
                if (line.Pool.Count > 0)
                {
                    var entry = line.Pool.Find(x => x.Ref == row.Ref);
                    // An entry whose Min equals its Max has nothing to reroll and does not count
                    // as a change.
                    if (entry != null && entry.Max > entry.Min)
                    {
                        row.Value = row.Id == LootAffixes.MirrorGift.Id ? RollMirrorGift(entry, (float)rng.NextDouble()) : Round(R(entry.Min, entry.Max), entry.Max);
                        any = true;
                    }
                }
                else if (!string.IsNullOrEmpty(line.Ref))
                {
                    // A subject row switches to a subject held neither by itself nor by any other
                    // row of the same mechanic, so two drawn subjects never collide; if none is
                    // left, the row keeps its old one.
                    var others = RefPool(line.Ref);
                    others.Remove(row.Ref);
                    foreach (var o in rows) if (o != row && o.Id == row.Id) others.Remove(o.Ref);
                    if (others.Count != 0) { row.Ref = others[rng.Next(others.Count)]; any = true; }
                }
                else if (line.HasRange)
                {
                    if (!(line.Max > line.Min)) continue;
                    // Uses the same integer and two-decimal rules as RollLine, but draws from rng.
                    row.Value = def.Whole ? Mathf.Floor(R(line.Min, line.Max + 0.999f)) : Mathf.Round(R(line.Min, line.Max) * 100f) / 100f;
                    if (row.Value > line.Max) row.Value = line.Max;
                    any = true;
                }
                else if (def.Tiers != null && def.Tiers.Length > 0)
                {
                    // Tier values come from LootAffixes.RollValue rather than from rng.
                    row.Value = LootAffixes.RollValue(def);
                    any = true;
                }
            }

            return any;
        }

        /// <summary>
        /// Gives every mirror-gift row a fresh pool entry that none of the rows held before, drawn
        /// by weight without replacement. It returns false and changes nothing unless the rows are
        /// exactly the line's Count rows of that mechanic and enough unused entries with positive
        /// weight remain; Count 2 needs two entries outside the previous two refs.
        /// </summary>
        internal static bool RerollMirrorGifts(UniqueItems.Def definition, List<LootAffixes.Rolled> rows, System.Random rng)
        {
            var line = definition.Lines.Find(l => l.Affix == LootAffixes.MirrorGift.Id);
            if (line == null || rows.Count != line.Count || rows.Exists(r => r.Id != line.Affix)) return false;
            var previous = new HashSet<string>(rows.ConvertAll(r => r.Ref));
            var pool = line.Pool.FindAll(e => e.Weight > 0f && !previous.Contains(e.Ref));
            if (pool.Count < rows.Count) return false;
            foreach (var row in rows)
            {
                var entry = Weighted(pool, e => e.Weight, rng);
                pool.Remove(entry);
                row.Ref = entry.Ref;
                row.Value = RollMirrorGift(entry, (float)rng.NextDouble());
            }
            return true;
        }


        /// <summary>
        /// Rows are stale when their count falls outside what the live lines can produce, or when a
        /// row no longer maps to a line or a known mechanic. For each line, the minimum is the
        /// smallest alternative Count, capped at a distinct pool's entries, with ref alternatives
        /// counting 0, and the maximum is the
        /// largest Count or LateCount. A Count 2 line plus a oneOf holding a ref line and a Count 3
        /// line allows 2 to 5 rows.
        /// </summary>
        public static bool Stale(UniqueItems.Def def, List<LootAffixes.Rolled> rows)
        {
            int min = 0, max = 0;
            foreach (var line in def.Lines)
            {
                var alternatives = line.OneOf.Count > 0 ? line.OneOf : new List<Line> { line };
                var lineMin = int.MaxValue;
                var lineMax = 0;
                foreach (var alternative in alternatives)
                {
                    lineMin = Mathf.Min(lineMin, string.IsNullOrEmpty(alternative.Ref) ? (alternative.Distinct && alternative.Pool.Count > 0 ? Mathf.Min(alternative.Count, alternative.Pool.Count) : alternative.Count) : 0);
                    lineMax = Mathf.Max(lineMax, Mathf.Max(alternative.Count, alternative.LateCount));
                }
                min += lineMin == int.MaxValue ? 0 : lineMin;
                max += lineMax;
            }
            if (rows.Count < min || rows.Count > max) return true;
            foreach (var row in rows)
                if (LineFor(def, row) == null || LootAffixes.Find(row.Id) == null) return true;
            return false;
        }

        /// <summary>
        /// Returns the first alternative of the same mechanic that could have produced the row: a
        /// pool line matches only when the row's ref is one of its entries, while other lines match
        /// on the mechanic alone.
        /// </summary>
        private static Line LineFor(Def d, LootAffixes.Rolled r)
        {
            foreach (var line in d.Lines)
                foreach (var alt in line.OneOf.Count > 0 ? line.OneOf : new List<Line> { line })
                    if (alt.Affix == r.Id && (alt.Pool.Count == 0 || alt.Pool.Exists(e => e.Ref == r.Ref))) return alt;
            return null;
        }


        /// <summary>
        /// Gives the bounds a row was rolled within: its pool entry's, else the line's authored
        /// range, else the bounds of the mechanic's tier that contains the value, with 0.001 slack;
        /// false when none applies.
        /// </summary>
        public static bool TryRange(Def d, LootAffixes.Rolled r, out float min, out float max)
        {
            min = max = 0f;
            var line = d != null ? LineFor(d, r) : null;
            if (line == null) return false;
            if (line.Pool.Count > 0)
            {
                var entry = line.Pool.Find(x => x.Ref == r.Ref);
                if (entry == null) return false;
                min = entry.Min;
                max = entry.Max;
                return true;
            }
            if (line.HasRange)
            {
                min = line.Min;
                max = line.Max;
                return true;
            }
            var tiers = r.Def?.Tiers;
            if (tiers != null)
            {
                foreach (var tier in tiers)
                    if (r.Value >= tier.Min - 0.001f && r.Value <= tier.Max + 0.001f)
                    { min = tier.Min; max = tier.Max; return true; }
            }
            return false;
        }

        /// <summary>
        /// Interpolates across the entry's range, rounds to four decimals and clamps back inside
        /// it: 0 to 0.05 at roll 0.3 gives 0.015.
        /// </summary>
        private static float RollMirrorGift(PoolEntry entry, float roll)
            => UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Round(UnityEngine.Mathf.Lerp(entry.Min, entry.Max, roll) * 10000f) / 10000f, entry.Min, entry.Max);

        /// <summary>
        /// A max of 1.5 or more gives whole numbers, and smaller maxima keep more decimals: two
        /// below 1.5, three below 0.1, four below 0.01; max 0.05 turns 0.03456 into 0.035.
        /// </summary>
        private static float Round(float v, float max) => max >= 1.5f ? Mathf.Round(v) : Mathf.Round(v * (max < 0.01f ? 10000f : max < 0.1f ? 1000f : 100f)) / (max < 0.01f ? 10000f : max < 0.1f ? 1000f : 100f);


        /// <summary>
        /// Notables that can be drawn as subjects: not broken, with at least one value from
        /// JewelReveal.ValuesOf, and not reveal nodes themselves.
        /// </summary>
        public static List<string> NotablePool()
        {
            var pool = new List<string>();
            foreach (var n in Tree.Nodes.Values)
                if (n.Size == NodeSize.Notable && !n.Broken && JewelReveal.ValuesOf(n).Count > 0 && !JewelReveal.IsRevealNode(n))
                    pool.Add(n.Id);
            return pool;
        }


        /// <summary>
        /// The only subject pool names ReadLine accepts; each one maps to a case in RefPool.
        /// </summary>
        private static readonly string[] Refs = { "keystone", "notable", "theme", "path-other", "rift", "class-notable" };

        /// <summary>
        /// Builds a new list on every call, so callers may remove from it freely; an unknown kind
        /// gives an empty list.
        /// </summary>
        private static List<string> RefPool(string kind)
        {
            var pool = new List<string>();
            switch (kind)
            {
                case "keystone": pool.AddRange(LootAffixes.WorkingKeystones()); break;
                case "notable": pool.AddRange(NotablePool()); break;
                case "class-notable":
                    // Class notables must be non-start nodes with a resolved notable node that is
                    // not broken and carries mods.
                    foreach (var cls in ClassTrees.All)
                        foreach (var cn in cls.Nodes)
                            if (!cn.Start && cn.Node != null && cn.Node.Size == NodeSize.Notable && !cn.Node.Broken && cn.Node.Mods != null && cn.Node.Mods.Count > 0)
                                pool.Add(cn.Node.Id);
                    break;
                case "theme": pool.AddRange(FallenRunes.Themes()); break;
                case "rift": pool.AddRange(Rifts.Targets()); break;
                case "path-other":
                    // Other paths leave out the chosen one, falling back to every path when no
                    // other exists, so a single defined path can still be drawn.
                    foreach (var def in TreePaths.All) if (def != TreePaths.Chosen) pool.Add(def.Key);
                    if (pool.Count == 0) foreach (var def in TreePaths.All) pool.Add(def.Key);
                    break;
            }
            return pool;
        }
    }
}
