/*
 * Loads unique-item definitions from the loot tables, rolls their property rows, re-cuts those
 * values later, and marks and blocks uniques elsewhere in the game. Read fills two maps: defs
 * holds the highest revision per id, and history holds every revision under "id@rev". FindFor uses
 * history to give a stamped item the rules it was made under. Roll walks each Def line through
 * Weighted and RollLine, and RerollValues first uses Stale and LineFor to decide whether to
 * rebuild or re-cut. UniqueLevel stores an item level in custom data, UniqueLook swaps in textures
 * from assembly resources, and UniqueNoCraft uses Harmony patches to hide and refuse recipes whose
 * product is unique.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using PassiveTree.UI;
using HarmonyLib;
using PassiveTree.Items;
using UnityEngine;

namespace PassiveTree.Loot
{
    /// Уникальные предметы: записи с фиксированными строками свойств, которые
    /// читаются из таблиц лута и выдаются предмету целиком.
    public static class UniqueItems
    {
        /// <summary>Кандидат пула строки: свой стат и свой диапазон.</summary>
        public sealed class PoolEntry
        {
            /// <summary>
            /// Built by ReadLine as "stat|form|subjects". For stat A, form Native and subjects B
            /// and C it reads "A|Native|B,C". Rows store this string, and LineFor, RerollValues and
            /// TryRange find the entry by exact equality on it.
            /// </summary>
            public string Ref;
            public float Min, Max;
            public float Weight = 100f;
        }

        /// <summary>
        /// A line is either a holder of variants, when OneOf is non-empty and its own fields are
        /// not used for rolling, or a concrete line that yields Count rows of one affix.
        /// </summary>
        public sealed class Line
        {
            public string Affix;
            public bool HasRange;
            public float Min, Max;
            public string Ref; // ключ пула дерева
            /// <summary>
            /// Clamped to 1..10 by ReadLine. This is the most rows the line can add to a roll; pool
            /// or tree exhaustion can stop it earlier.
            /// </summary>
            public int Count = 1;
            public float Weight = 100f;
            // При count>1 одно и то же значение из пула не повторяется.
            public bool Distinct = true;

            /// <summary>Пул свойства: каждое свойство строки вытягивает из него
            /// своего кандидата.</summary>
            public readonly List<PoolEntry> Pool = new List<PoolEntry>();
            /// <summary>Variants of this line. One is chosen, by weight, when
            /// the unique is rolled.</summary>
            public readonly List<Line> OneOf = new List<Line>();
        }

        /// <summary>
        /// One revision of a unique; Revision is at least 1 after Read.
        /// </summary>
        public sealed class Def
        {
            public string Id;
            public int Revision = 1;
            public readonly List<Line> Lines = new List<Line>();
        }

        /// <summary>
        /// Keyed by id, and Find looks it up by prefab name, so an id is matched against prefab
        /// names. Holds only the current, highest revision.
        /// </summary>
        private static readonly Dictionary<string, Def> defs = new Dictionary<string, Def>();

        // Все прочитанные ревизии по ключу "id@ревизия": предмет читает
        // правила той ревизии, под которой он был сделан.
        private static readonly Dictionary<string, Def> history = new Dictionary<string, Def>();

        /// <summary>Custom-data key holding the revision a unique was made under.</summary>
        public const string RevisionKey = "pt.unique.rules";

        /// <summary>Запись уникального предмета по имени прототипа; null - не
        /// уникальный. A unique's own revision first, if it is still known;
        /// otherwise the current one.</summary>
        public static Def FindFor(ItemDrop.ItemData item)
        {
            // An item with no stamp or an unparsable stamp counts as revision 1. If that revision
            // is not in history, for example because it was removed from the table, the current
            // Def is used instead.
            Def current = Find(item?.m_dropPrefab?.name);
            if (current == null) return null;
            int rev = 1;
            string raw;
            if (item.m_customData != null && item.m_customData
                    .TryGetValue(RevisionKey, out raw)
                && int.TryParse(raw, out int parsed)) rev = parsed;
            return history.TryGetValue(current.Id + "@" + rev, out Def old)
                ? old : current;
        }

        /// <summary>True when the item's revision is not the current one.</summary>
        public static bool OldRevision(ItemDrop.ItemData item)
        {
            // Parses the stamp the same way FindFor does, so an unstamped item counts as revision
            // 1 and reads as old once the table's current revision is 2 or higher.
            Def def = Find(item?.m_dropPrefab?.name);
            if (def == null) return false;
            int rev = 1;
            string raw;
            if (item.m_customData != null && item.m_customData
                    .TryGetValue(RevisionKey, out raw)
                && int.TryParse(raw, out int parsed)) rev = parsed;
            return rev != def.Revision;
        }

        /// <summary>Stamp a unique's current revision.</summary>
        public static void Stamp(ItemDrop.ItemData item)
        {
            // Writes into m_customData without creating it, so the item is expected to already
            // carry a custom-data dictionary.
            Def def = Find(item?.m_dropPrefab?.name);
            if (def != null) item.m_customData[RevisionKey] = def.Revision
                .ToString(CultureInfo.InvariantCulture);
        }

        public static Def Find(string prefab)
        {
            LootCatalog.Ensure();
            // The null check matters because Dictionary.TryGetValue throws on a null key.
            return prefab != null && defs.TryGetValue(prefab, out Def d) ? d : null;
        }

        /// <summary>Имена всех уникальных предметов.</summary>
        public static List<string> Ids()
        {
            LootCatalog.Ensure();
            // Returns a copy of the keys, so callers can change the list without touching defs.
            return new List<string>(defs.Keys);
        }

        // --- загрузка ---

        private static readonly string[] Refs =
            { "keystone", "notable", "theme", "path-other", "rift" };

        /// <summary>
        /// Accepts a value only when it is boxed as a double and finite. A missing key, a string
        /// such as "3", NaN or infinity all give the default.
        /// </summary>
        private static float Num(Dictionary<string, object> o, string key, float def)
        {
            return o != null && o.TryGetValue(key, out object v) && v is double d
                && !double.IsNaN(d) && !double.IsInfinity(d) ? (float)d : def;
        }

        /// <summary>Reads `legacyUniqueItems` and `uniqueItems`. The highest
        /// revision of an id becomes current; every revision stays readable
        /// in the history.</summary>
        public static void Read(Dictionary<string, object> root, List<string> problems)
        {
            // Both maps are cleared, so every call fully replaces the loaded set. Legacy rows are
            // read before current rows, so for the same id and revision the later uniqueItems row
            // overwrites the earlier one in history and, through the <= test, in defs.
            defs.Clear();
            history.Clear();
            var rows = new List<object>(MiniJson.List(root, "legacyUniqueItems")
                ?? new List<object>());
            rows.AddRange(MiniJson.List(root, "uniqueItems")
                ?? new List<object>());
            foreach (object v in rows)
            {
                var o = MiniJson.Obj(v);
                string id = MiniJson.Str(o, "id");
                // A row without an id is reported and skipped.
                if (id.Length == 0)
                {
                    problems.Add("уникальный предмет без id");
                    continue;
                }
                var d = new Def
                {
                    Id = id,
                    Revision = Mathf.Max(1, Mathf.RoundToInt(Num(o, "rev", 1f))),
                };
                foreach (object l in MiniJson.List(o, "lines") ?? new List<object>())
                {
                    Line line = ReadLine(MiniJson.Obj(l), id, problems);
                    if (line != null) d.Lines.Add(line);
                }
                // A unique whose lines all failed is dropped completely and is not put into
                // history either.
                if (d.Lines.Count == 0)
                {
                    problems.Add("уникальный " + id + ": нет строк");
                    continue;
                }
                // Каждая ревизия остаётся читаемой как историческая запись.
                history[id + "@" + d.Revision] = d;
                // The highest revision wins whatever the row order. With rev 3 listed before rev
                // 2, defs keeps 3 while history holds both.
                if (!defs.TryGetValue(id, out Def seen) || seen.Revision <= d.Revision)
                    defs[id] = d;
            }
        }

        /// <summary>
        /// Returns null for an unusable line after adding the reason to problems. where is the
        /// unique id and is used only in messages. Variant sub-rows are read recursively through
        /// this same method.
        /// </summary>
        private static Line ReadLine(Dictionary<string, object> o, string where,
            List<string> problems)
        {
            if (o == null) return null;
            // count 0 becomes 1 and 12 becomes 10, a negative weight becomes 0, and Distinct is
            // true unless a "distinct" key is present and false.
            var line = new Line
            {
                Affix = MiniJson.Str(o, "affix"),
                Count = Mathf.Clamp(Mathf.RoundToInt(Num(o, "count", 1f)), 1, 10),
                Weight = Mathf.Max(0f, Num(o, "weight", 100f)),
                Ref = MiniJson.Str(o, "ref"),
                Distinct = !MiniJson.Has(o, "distinct") || MiniJson.Bool(o, "distinct"),
            };
            // Alternatives: each sub-row is a whole line of its own, and one
            // of them is chosen by weight.
            foreach (object sub in MiniJson.List(o, "oneOf") ?? new List<object>())
            {
                Line alt = ReadLine(MiniJson.Obj(sub), where, problems);
                if (alt != null) line.OneOf.Add(alt);
            }
            // A line with at least one valid variant returns here, and its own affix, range, pool
            // and ref are neither checked nor used. If every variant failed, the line falls
            // through and is validated as an ordinary line.
            if (line.OneOf.Count > 0) return line;
            LootAffixes.Def prop = LootAffixes.Find(line.Affix);
            if (prop == null)
            {
                problems.Add("уникальный " + where + ": нет механики " + line.Affix);
                return null;
            }

            // Свой диапазон строки; перевёрнутый - ошибка таблицы.
            if (MiniJson.Has(o, "min") || MiniJson.Has(o, "max"))
            {
                // Either key turns the range on. A missing max equals min, so min 5 alone gives a
                // fixed 5..5; max 8 alone gives 0..8.
                line.HasRange = true;
                line.Min = Num(o, "min", 0f);
                line.Max = Num(o, "max", line.Min);
                if (line.Max < line.Min)
                {
                    problems.Add("уникальный " + where + " / " + line.Affix + ": диапазон перевёрнут");
                    return null;
                }
            }
            // Пул: кандидаты строки, каждый со своим статом, формой и диапазоном.
            foreach (object p in MiniJson.List(o, "pool") ?? new List<object>())
            {
                var e = MiniJson.Obj(p);
                if (e == null) continue;
                // The stat name is parsed case-sensitively, while the form below is parsed
                // ignoring case. An empty form means Native.
                if (!Enum.TryParse(MiniJson.Str(e, "stat"), out Stat stat))
                {
                    problems.Add("уникальный " + where + ": неизвестный стат "
                        + MiniJson.Str(e, "stat"));
                    continue;
                }
                string fs = MiniJson.Str(e, "form");
                var form = Form.Native;
                if (fs.Length > 0 && !Enum.TryParse(fs, true, out form))
                {
                    problems.Add("уникальный " + where + ": неизвестная форма " + fs);
                    continue;
                }
                // Уточнения стата; неизвестные отбрасываются с сообщением.
                var subjects = new List<string>();
                foreach (object s in MiniJson.List(e, "subjects") ?? new List<object>())
                {
                    string ss = s as string;
                    // A known subject is kept as the original string. An unknown or non-string one
                    // is reported and dropped, but the entry itself stays.
                    if (ss != null && Enum.TryParse(ss, out Subject _)) subjects.Add(ss);
                    else problems.Add("уникальный " + where + ": неизвестное уточнение "
                        + s?.ToString());
                }
                // The same default rule as the line range applies. An inverted entry drops only
                // this entry, not the whole line.
                float lo = Num(e, "min", 0f), hi = Num(e, "max", lo);
                if (hi < lo)
                {
                    problems.Add("уникальный " + where + " / " + stat + ": диапазон перевёрнут");
                    continue;
                }
                line.Pool.Add(new PoolEntry
                {
                    Ref = stat + "|" + form + "|" + string.Join(",", subjects.ToArray()),
                    Min = lo, Max = hi,
                    Weight = Mathf.Max(0f, Num(e, "weight", 100f)),
                });
            }
            // Сильные статы малым узлам не даются.
            if (prop.SmallNodes)
            {
                // RemoveAll returns the number removed, so one message covers every strong entry
                // that was taken out.
                int strong = line.Pool.RemoveAll(e => JewelStrongMods.IsStrongRef(e.Ref));
                if (strong > 0)
                    problems.Add("уникальный " + where + " / " + line.Affix
                        + ": сильный стат (снаряды, удары, ячейки, лимиты, правила) "
                        + "малым узлам не даётся - строка пула снята");
            }
            // The pool is checked after strong entries are removed, so a pool made only of strong
            // stats also fails here.
            if (prop.ModRef && line.Pool.Count == 0)
            {
                problems.Add("уникальный " + where + " / " + line.Affix + ": строке свойства нужен пул");
                return null;
            }
            // An empty ref is allowed here; whether the affix needs one is checked next.
            if (line.Ref.Length > 0 && Array.IndexOf(Refs, line.Ref) < 0)
            {
                problems.Add("уникальный " + where + ": неизвестная ссылка " + line.Ref);
                return null;
            }
            // Строке, что касается дерева, нужна ссылка на его часть.
            if ((prop.NodeRef || prop.ThemeRef || prop.PathRef) && line.Ref.Length == 0)
            {
                problems.Add("уникальный " + where + " / " + line.Affix
                    + ": нужна ссылка на дерево");
                return null;
            }
            return line;
        }

        // --- выдача ---

        /// <summary>Выдаёт свойства уника целиком. null - пул дерева, нужный
        /// одной из строк, пуст.</summary>
        public static List<LootAffixes.Rolled> Roll(Def d)
        {
            // Rows are added in line order. If any tree line finds its tree pool empty, the whole
            // roll returns null and the rows gathered so far are discarded.
            var rows = new List<LootAffixes.Rolled>();
            foreach (Line line in d.Lines)
            {
                Line pick = line.OneOf.Count > 0
                    ? Weighted(line.OneOf, x => x.Weight) : line;
                if (pick != null && !RollLine(pick, rows)) return null;
            }
            return rows;
        }

        /// <summary>
        /// Negative weights count as zero. If all weights are zero, the first item is returned; an
        /// empty list gives null. With weights 100 and 300 the sum is 400, and r=150 leaves 50
        /// after the first item and goes below zero at the second, which is returned.
        /// </summary>
        private static T Weighted<T>(List<T> list, Func<T, float> weight)
            where T : class
        {
            float sum = 0f;
            foreach (T l in list) sum += Mathf.Max(0f, weight(l));
            if (sum <= 0f) return list.Count > 0 ? list[0] : null;
            float r = UnityEngine.Random.Range(0f, sum);
            foreach (T l in list)
            {
                r -= Mathf.Max(0f, weight(l));
                if (r < 0f) return l;
            }
            // Unity's float Random.Range can return its maximum, in which case r never goes below
            // zero; the last item is returned for that case.
            return list[list.Count - 1];
        }

        /// <summary>
        /// Each row takes its value from one source, in this order: the line's pool, then a tree
        /// key from RefPool, then the line's own range, then the affix's tiers. A row that matches
        /// none of these is still added with only its Id set.
        /// </summary>
        private static bool RollLine(Line l, List<LootAffixes.Rolled> rows)
        {
            LootAffixes.Def rule = LootAffixes.Find(l.Affix);
            // RefPool builds a new list on every call, so removing drawn keys affects only this
            // roll.
            List<string> full = l.Ref.Length > 0 ? RefPool(l.Ref) : null;
            if (full != null && full.Count == 0) return false;
            // Своя копия пула строки: при Distinct вытянутые кандидаты снимаются.
            var pool = new List<PoolEntry>(l.Pool);
            for (int i = 0; i < l.Count; i++)
            {
                var r = new LootAffixes.Rolled { Id = rule.Id };
                if (pool.Count > 0)
                {
                    PoolEntry pe = Weighted(pool, x => x.Weight);
                    // Drawn entries are removed only when more than one row is drawn. With a
                    // Distinct line of Count 3 and 2 entries, the third pass finds the copy empty
                    // and breaks, giving 2 rows; Stale's lower bound of min(Count, pool size)
                    // expects this.
                    if (l.Distinct && l.Count > 1) pool.Remove(pe);
                    r.Ref = pe.Ref;
                    // Round picks the precision from the entry's Max, not from the rolled value.
                    r.Value = Round(UnityEngine.Random.Range(pe.Min, pe.Max), pe.Max);
                }
                else if (l.Pool.Count > 0) break;
                else if (full != null)
                {
                    // With Distinct, a tree line stops once every key has been drawn, so it can
                    // yield fewer rows than Count.
                    if (full.Count == 0) break;
                    int k = UnityEngine.Random.Range(0, full.Count);
                    r.Ref = full[k];
                    if (l.Distinct) full.RemoveAt(k);
                }
                else if (l.HasRange)
                {
                    // For whole values the range is stretched to Max+0.999 and floored, so each
                    // integer, Max included, can come up: 2..4 floors into 2, 3 or 4. Other values
                    // are rounded to two decimals. The clamp keeps the result at most Max.
                    r.Value = rule.Whole
                        ? Mathf.Floor(UnityEngine.Random.Range(l.Min, l.Max + 0.999f))
                        : Mathf.Round(UnityEngine.Random.Range(l.Min, l.Max) * 100f) / 100f;
                    if (r.Value > l.Max) r.Value = l.Max;
                }
                else if (rule.Tiers != null && rule.Tiers.Length > 0)
                {
                    r.Value = LootAffixes.RollValue(rule);
                }
                rows.Add(r);
            }
            return true;
        }

        /// <summary>Re-cuts a unique's values within each line's own range.
        /// A line that refers to the tree has nothing to re-cut and stays
        /// what it is. Rows that no longer agree with the table are rebuilt
        /// from a fresh roll first.</summary>
        public static bool RerollValues(Def d, List<LootAffixes.Rolled> rows,
            System.Random rng)
        {
            // Re-cuts draw from the supplied rng and are in [min, max) because NextDouble is below
            // 1. A fresh Roll and the tier RollValue use their own randomness instead.
            float Range(float min, float max)
            {
                return min + (float)rng.NextDouble() * (max - min);
            }
            // Stale rows are replaced wholesale by a new roll sorted by Place. List.Sort is not
            // stable, so rows with equal Place may come out in any order. If the new roll fails or
            // is empty, the existing rows are re-cut in place below.
            if (Stale(d, rows))
            {
                List<LootAffixes.Rolled> fresh = Roll(d);
                if (fresh != null && fresh.Count > 0)
                {
                    // Fresh rows are put in the order of their Place.
                    fresh.Sort((a, b) => a.Def.Place.CompareTo(b.Def.Place));
                    rows.Clear();
                    rows.AddRange(fresh);
                    return true;
                }
            }
            bool changed = false;
            foreach (LootAffixes.Rolled r in rows)
            {
                // A row that matches no line is left untouched.
                Line l = LineFor(d, r);
                if (l == null) continue;
                // A pooled line re-cuts from the pool entry the row came from.
                LootAffixes.Def rule = LootAffixes.Find(l.Affix);
                if (rule == null) continue;
                if (l.Pool.Count > 0)
                {
                    PoolEntry pe = l.Pool.Find(x => x.Ref == r.Ref);
                    // A fixed entry, where Max is not above Min, has nothing to re-cut and does
                    // not count as a change.
                    if (pe == null || pe.Max <= pe.Min) continue;
                    r.Value = Round(Range(pe.Min, pe.Max), pe.Max);
                    changed = true;
                    continue;
                }
                if (!string.IsNullOrEmpty(l.Ref)) continue; // a tree line
                if (l.HasRange)
                {
                    if (l.Max <= l.Min) continue;
                    // Same scheme as RollLine's own-range branch, but drawing from rng.
                    r.Value = rule.Whole
                        ? Mathf.Floor(Range(l.Min, l.Max + 0.999f))
                        : Mathf.Round(Range(l.Min, l.Max) * 100f) / 100f;
                    if (r.Value > l.Max) r.Value = l.Max;
                    changed = true;
                }
                else if (rule.Tiers != null && rule.Tiers.Length > 0)
                {
                    r.Value = LootAffixes.RollValue(rule);
                    changed = true;
                }
            }
            // True if any value was re-cut, even when the new value equals the old one.
            return changed;
        }

        /// <summary>True when the rows no longer agree with the table: too
        /// few or too many of them, or a row that matches no line.</summary>
        public static bool Stale(Def d, List<LootAffixes.Rolled> rows)
        {
            // Bounds for a line: a tree-ref variant may yield 0 rows, a Distinct pooled variant at
            // least min(Count, pool size), and any other variant Count; the upper bound is Count.
            // Across variants the lowest minimum and the highest Count are used. Variants of Count
            // 2 with a one-entry distinct pool and of Count 3 give bounds 1..3.
            int min = 0, max = 0;
            foreach (Line l in d.Lines)
            {
                // A line with variants may roll from any of them, so the
                // bounds cover every variant.
                List<Line> variants = l.OneOf.Count > 0 ? l.OneOf : new List<Line> { l };
                int lmin = int.MaxValue, lmax = 0;
                foreach (Line v in variants)
                {
                    lmin = Mathf.Min(lmin,
                        string.IsNullOrEmpty(v.Ref)
                            ? (v.Distinct && v.Pool.Count > 0 ? Mathf.Min(v.Count, v.Pool.Count) : v.Count)
                            : 0);
                    lmax = Mathf.Max(lmax, v.Count);
                }
                min += lmin == int.MaxValue ? 0 : lmin;
                max += lmax;
            }
            if (rows.Count < min || rows.Count > max) return true;
            foreach (LootAffixes.Rolled r in rows)
            {
                Line l = LineFor(d, r);
                // Also stale when the row's affix no longer exists in the affix table.
                if (l == null || LootAffixes.Find(r.Id) == null) return true;
            }
            return false;
        }

        /// <summary>The line a remembered row belongs to; null when the table
        /// has no such line any more.</summary>
        private static Line LineFor(Def d, LootAffixes.Rolled r)
        {
            // Returns the first variant, in table order, with the row's affix and, for pooled
            // lines, a pool entry with the row's Ref. Two unpooled lines with the same affix
            // always resolve to the first one.
            foreach (Line l in d.Lines)
            {
                List<Line> variants = l.OneOf.Count > 0 ? l.OneOf : new List<Line> { l };
                foreach (Line v in variants)
                {
                    if (v.Affix != r.Id) continue;
                    // A pooled line has to agree on which pool entry the row
                    // came from.
                    if (v.Pool.Count > 0 && !v.Pool.Exists(x => x.Ref == r.Ref)) continue;
                    return v;
                }
            }
            return null;
        }

        /// <summary>
        /// The range is taken from the matching pool entry, else the line's own range, else the
        /// tier containing the value. Returns false for a null Def, an unmatched row, or an
        /// unpooled tree line whose affix has no covering tier.
        /// </summary>
        public static bool TryRange(Def d, LootAffixes.Rolled r, out float min, out float max)
        {
            min = max = 0f;
            Line l = d != null ? LineFor(d, r) : null;
            if (l == null) return false;
            if (l.Pool.Count > 0)
            {
                PoolEntry pe = l.Pool.Find(x => x.Ref == r.Ref);
                if (pe == null) return false;
                min = pe.Min;
                max = pe.Max;
                return true;
            }
            if (l.HasRange)
            {
                min = l.Min;
                max = l.Max;
                return true;
            }
            // Стандартный диапазон берётся из таблицы механики по тому тиру,
            // в который попадает значение.
            LootAffixes.Tier[] tiers = r.Def?.Tiers;
            if (tiers != null)
                foreach (LootAffixes.Tier t in tiers)
                    if (r.Value >= t.Min - 0.001f && r.Value <= t.Max + 0.001f)
                    {
                        min = t.Min;
                        max = t.Max;
                        return true;
                    }
            return false;
        }

        /// <summary>
        /// A max of at least 1.5 rounds to integers, a max below 0.1 rounds to three decimals, and
        /// anything else to two. Max 20 turns 12.6 into 13, max 1 turns 0.876 into 0.88, and max
        /// 0.05 turns 0.03456 into 0.035.
        /// </summary>
        private static float Round(float v, float max)
        {
            return max >= 1.5f ? Mathf.Round(v)
                : Mathf.Round(v * (max < 0.1f ? 1000f : 100f)) / (max < 0.1f ? 1000f : 100f);
        }

        /// <summary>Все ключи, из которых строка со ссылкой на дерево
        /// вытягивает свои свойства.</summary>
        private static List<string> RefPool(string kind)
        {
            // An unknown kind gives an empty list, which makes the roll fail. ReadLine only
            // accepts the five known kinds, though.
            var p = new List<string>();
            switch (kind)
            {
                case "keystone":
                    p.AddRange(LootAffixes.WorkingKeystones());
                    break;
                case "notable":
                    // Only notables that are not broken, have revealable values and are not reveal
                    // nodes themselves are offered.
                    foreach (Node n in Tree.Nodes.Values)
                        if (n.Size == NodeSize.Notable && !n.Broken
                            && JewelReveal.ValuesOf(n).Count > 0
                            && !JewelReveal.IsRevealNode(n)) p.Add(n.Id);
                    break;
                case "theme":
                    p.AddRange(FallenRunes.Themes());
                    break;
                case "path-other":
                    // Every path but the chosen one; the full list when
                    // nothing else is left.
                    foreach (TreePaths.Def other in TreePaths.All)
                        if (other != TreePaths.Chosen) p.Add(other.Key);
                    if (p.Count == 0)
                        foreach (TreePaths.Def d in TreePaths.All) p.Add(d.Key);
                    break;
                case "rift":
                    p.AddRange(Rifts.Targets());
                    break;
            }
            return p;
        }
    }

    /// <summary>Уровень предмета, записанный в сам предмет.</summary>
    public static class UniqueLevel
    {
        public const string Key = "pt.ilvl";

        /// <summary>
        /// Returns 0 for a null item, missing data, an unparsable value or a value that is not
        /// positive.
        /// </summary>
        public static int Of(ItemDrop.ItemData it)
        {
            return it?.m_customData != null && it.m_customData.TryGetValue(Key, out string s)
                && int.TryParse(s, out int v) && v > 0 ? v : 0;
        }

        public static void Set(ItemDrop.ItemData it, int level)
        {
            // Non-positive levels are ignored, so any stored value reads back as positive through
            // Of. The dictionary is created when it is missing.
            if (it == null || level <= 0) return;
            if (it.m_customData == null)
                it.m_customData = new Dictionary<string, string>();
            it.m_customData[Key] = level.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Свой вид уника: свои текстуры из ресурсов сборки.</summary>
    public static class UniqueLook
    {
        /// <summary>
        /// A missing albedo is logged as a warning. A missing emission map is silent and simply
        /// means the material keeps its own.
        /// </summary>
        public static Texture2D Albedo(string key, Texture like) { return Map("albedo", "_d", key, like, true); }
        public static Texture2D Emission(string key, Texture like) { return Map("emission", "_e", key, like, false); }

        /// <summary>
        /// Textures are cached under "kind:key" from the resource
        /// "PassiveTree.unique.&lt;kind&gt;.&lt;key&gt;.png". A failed load is not cached, so a
        /// missing resource is looked up again on every call.
        /// </summary>
        private static Texture2D Map(string kind, string suffix, string key, Texture like, bool required)
        {
            // The t != null test also catches a cached texture that Unity has already destroyed.
            if (textures.TryGetValue(kind + ":" + key, out Texture2D t) && t != null) return t;
            using (Stream s = typeof(UniqueLook).Assembly.GetManifestResourceStream(
                "PassiveTree.unique." + kind + "." + key + ".png"))
            {
                if (s == null) { if (required) Plugin.Log?.LogWarning("[Уники] нет текстуры " + kind + " " + key); return null; }
                var ms = new MemoryStream(); s.CopyTo(ms);
                t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "PT_Unique_" + key + suffix };
                if (!PassiveTree.UI.UiKit.LoadPng(t, ms.ToArray(), false))
                { UnityEngine.Object.Destroy(t); return null; }
                // Filter, wrap and anisotropy are copied from the texture being replaced, so the
                // new map samples the same way.
                if (like != null)
                {
                    t.filterMode = like.filterMode; t.wrapMode = like.wrapMode; t.anisoLevel = like.anisoLevel;
                }
                // Apply(true, true) rebuilds mipmaps and drops the CPU copy, so the pixels cannot
                // be read back afterwards; DontDestroyOnLoad keeps the texture across scene loads.
                t.Apply(true, true);
                UnityEngine.Object.DontDestroyOnLoad(t);
            }
            return textures[kind + ":" + key] = t;
        }

        /// <summary>Заменённые материалы по имени объекта: место, исходный
        /// материал и его замена.</summary>
        public static readonly Dictionary<string, List<(string, Material, Material)>> Swapped
            = new Dictionary<string, List<(string, Material, Material)>>(StringComparer.Ordinal);

        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>(StringComparer.Ordinal);

        /// <summary>
        /// A material matches when its _MainTex name starts with stem, ignoring case. Materials
        /// without _MainTex never match.
        /// </summary>
        private static bool IsSource(Material m, string stem)
        {
            if (m == null || !m.HasProperty("_MainTex")) return false;
            Texture t = m.GetTexture("_MainTex");
            return t != null && t.name.StartsWith(stem, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Заменяет на всех рендерерах объекта и на материале брони
        /// каждый материал, чья текстура начинается с stem, копией со своей
        /// текстурой. Один донор даёт одну копию.</summary>
        public static void Retexture(GameObject go, ItemDrop.ItemData.SharedData sh,
            string key, string stem)
        {
            // The own map lives only for this call, so within one object each donor material gets
            // exactly one copy shared by all its slots. Calling again makes new copies. When the
            // albedo is missing, Own returns the donor, and the slot is still recorded with the
            // donor as its own replacement.
            var done = new List<(string, Material, Material)>();
            var own = new Dictionary<Material, Material>();
            Material Own(Material donor)
            {
                if (own.TryGetValue(donor, out Material m)) return m;
                Texture2D d = Albedo(key, donor.GetTexture("_MainTex"));
                if (d == null) return donor;
                // The copy starts with all of the donor's properties, and the object name is
                // appended to its name.
                m = new Material(donor) { name = donor.name + " (" + go.name + ")" };
                m.SetTexture("_MainTex", d);
                // _e - своя карта свечения вместо исходной.
                Texture2D e = m.HasProperty("_EmissionMap")
                    ? Emission(key, donor.GetTexture("_EmissionMap")) : null;
                if (e != null)
                {
                    m.SetTexture("_EmissionMap", e);
                    // The emission color is set to white and the _EMISSION keyword is enabled, so
                    // the new emission map is shown.
                    if (m.HasProperty("_EmissionColor"))
                        m.SetColor("_EmissionColor", Color.white);
                    m.EnableKeyword("_EMISSION");
                }
                own[donor] = m;
                return m;
            }
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns an array copy, so the edited array must be assigned
                // back. That is done only when a slot actually changed.
                var mats = r.sharedMaterials;
                bool any = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (!IsSource(mats[i], stem)) continue;
                    Material donor = mats[i];
                    mats[i] = Own(donor);
                    any |= mats[i] != donor;
                    // Each slot is recorded as "child/path#index" relative to go. A renderer on go
                    // itself gets an empty path, as in "#0".
                    done.Add((Path(go.transform, r.transform) + "#" + i,
                        donor, mats[i]));
                }
                if (any) r.sharedMaterials = mats;
            }
            if (sh.m_armorMaterial != null && IsSource(sh.m_armorMaterial, stem))
            {
                Material donor = sh.m_armorMaterial;
                sh.m_armorMaterial = Own(donor);
                done.Add(("m_armorMaterial", donor, sh.m_armorMaterial));
            }
            // Keyed by object name, so a later retexture of an object with the same name replaces
            // the earlier record.
            Swapped[go.name] = done;
            Plugin.Log?.LogInfo(string.Format("[Уники] {0}: ретекстур {1}, слотов {2}",
                go.name, key, done.Count));
        }

        private static string Path(Transform root, Transform t)
        {
            var parts = new List<string>();
            // Names are collected from t up to, but not including, root.
            for (Transform x = t; x != null && x != root; x = x.parent) parts.Insert(0, x.name);
            return string.Join("/", parts.ToArray());
        }
    }

    // --- нельзя скрафтить уникальное ---

    /// <summary>Рецепты с уникальным продуктом убираются из доступных, и
    /// крафт такого предмета отклоняется.</summary>
    public static class UniqueNoCraft
    {
        /// <summary>
        /// A prefab counts as unique if the loot tables list it, if it is a unique belt, if it is a
        /// jewel with a positive global weight, or finally if its item data has Unique rarity.
        /// </summary>
        public static bool IsUnique(ItemDrop item)
        {
            if (item == null) return false;
            string n = item.gameObject.name;
            if (LootAffixes.HasUnique(n)) return true;
            foreach (Belts.Kind k in Belts.All)
                if (k.Unique && k.Id == n) return true;
            foreach (Jewels.Kind k in Jewels.All)
                if (k.GlobalWeight > 0f && k.Id == n) return true;
            return Rarity.Of(item.m_itemData) == ItemRarity.Unique;
        }

        public static bool IsUnique(Recipe r)
        {
            return r != null && IsUnique(r.m_item);
        }

        /// <summary>Сколько в игре рецептов с уникальным продуктом.</summary>
        public static int RecipesInDb()
        {
            int n = 0;
            ObjectDB db = ObjectDB.instance;
            // Returns 0 while ObjectDB is not yet available.
            if (db == null) return n;
            foreach (Recipe r in db.m_recipes)
                if (IsUnique(r)) n++;
            return n;
        }

        [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
        private static class Available
        {
            private static void Postfix(ref List<Recipe> available)
            {
                // Runs after the game builds the list, so unique-product recipes never reach the
                // crafting UI.
                available?.RemoveAll(IsUnique);
            }
        }

        /// <summary>Заслон на DoCrafting: крафт уникального предмета
        /// отклоняется с сообщением.</summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class Craft
        {
            private static bool Prefix(InventoryGui __instance)
            {
                // A null GUI or recipe is not unique, so crafting goes ahead as usual.
                if (!IsUnique(__instance != null ? __instance.m_craftRecipe : null)) return true;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    L.Id("loot.unique.no-craft", "A unique cannot be crafted"));
                // Returning false from a Harmony prefix skips the original DoCrafting, so nothing
                // is crafted or consumed by it.
                return false;
            }
        }
    }
}
