using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>Map affixes: grades, the runes that craft them and the stats they give.</summary>
    public static class HallMapAffixes
    {
        /// <summary>Grade the affix count sets: clean, enchanted map, heavy affix set.</summary>
        public enum Grade { Normal, Magic, Rare }

        /// <summary>Magic map: at most two affixes.</summary>
        public const int MagicMax = 2;

        /// <summary>The runes that act on a map.</summary>
        public static readonly string[] Runes =
        {
            "PT_RuneOfSpark", "PT_RuneOfWeaving", "PT_RuneOfChange", "PT_RuneOfJarl",
            "PT_RuneOfAscent", "PT_GreatRuneOfOblivion", "PT_GreatRuneOfFate",
        };

        /// <summary>Only affix runes roll a map.</summary>
        public static bool Acts(string rune) => rune != null && Array.IndexOf(Runes, rune) >= 0;

        /// <summary>The current grade of a map.</summary>
        public static Grade GradeOf(HallMap m) => m.Affixes.Count == 0 ? Grade.Normal : m.Affixes.Count <= MagicMax ? Grade.Magic : Grade.Rare;

        /// <summary>The display name of a grade.</summary>
        public static string GradeName(Grade g) => g switch
        {
            Grade.Magic => L.Id("enc.hmap.grade.magic", "Magic map"),
            Grade.Normal => L.Id("enc.hmap.grade.normal", "Normal map"),
            _ => L.Id("enc.hmap.grade.rare", "Rare map"),
        };

        /// <summary>
        /// A Needs value that is not a RoomType name, such as "top-boss", gives null here and is
        /// checked as a plain string further down.
        /// </summary>
        private static RoomType? Needs(MapAffixDef d)
            => string.IsNullOrEmpty(d.Needs) || !Enum.TryParse(d.Needs, out RoomType t) ? (RoomType?)null : t;

        /// <summary>An affix fits a map only if the map is high enough, has the rooms the affix
        /// needs, and holds no affix of the same or an excluded family.</summary>
        public static bool Fits(HallMap m, MapAffixDef d)
        {
            // An affix with weight 0 or less never fits, so it can never be drawn.
            if (d == null || m.Level < d.MinLevel || d.Weight <= 0)
            {
                return false;
            }
            var need = Needs(d);
            if (need != null && !m.Cells.Any(x => HallMapDefs.Get(x.Room)?.Type == need))
            {
                return false;
            }
            if (d.Needs == "top-boss" && !m.HasBoss)
            {
                return false;
            }
            // without a boss of its own the map needs a boss room
            if (d.Needs == "boss-room" && !m.HasBoss && !m.Cells.Any(x => HallMapDefs.Get(x.Room)?.Type == RoomType.BossRoom))
            {
                return false;
            }
            foreach (var a in m.Affixes)
            {
                var def = MapAffixes.Get(a.Id);
                // An affix is refused when one already on the map shares its family or when either
                // affix excludes the other's family. This keeps each family at most once per map.
                if (def != null && (def.Family == d.Family || def.Excludes.Contains(d.Family) || d.Excludes.Contains(def.Family)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>What may still be added to a map, each once.</summary>
        public static List<MapAffixDef> Pool(HallMap m) => MapAffixes.All.Where(d => Fits(m, d)).ToList();

        /// <summary>Tier <paramref name="t"/> (0-based) shows at this map's level: by the affix's
        /// own minimum levels where it sets them, else from <see cref="BestTier"/> on.</summary>
        public static bool TierOpen(MapAffixDef d, int t, int level)
            => d.TierMinLevel != null ? t < d.TierMinLevel.Length && level >= d.TierMinLevel[t] : t >= BestTier(level);

        /// <summary>0-based best tier the level opens.</summary>
        public static int BestTier(int level)
        {
            // the best tier opens at the Ash Lands' level, then one lower for each of
            // Plains, Swamp and Black Forest
            var y = new[] { BiomeLevels.Of(Heightmap.Biome.AshLands), BiomeLevels.Of(Heightmap.Biome.Plains), BiomeLevels.Of(Heightmap.Biome.Swamp), BiomeLevels.Of(Heightmap.Biome.BlackForest) };
            // The thresholds are checked from highest to lowest: a level at or above the Ash
            // Lands' level gives tier 0, and a level below Black Forest's gives tier 4.
            for (int i = 0; i < y.Length; i++)
            {
                if (level >= y[i])
                {
                    return i;
                }
            }
            return 4;
        }

        /// <summary>Why a rune cannot act on a map, or <c>null</c> when it can.</summary>
        public static string WhyNot(string rune, HallMap m, MapPhase phase)
        {
            if (m == null)
            {
                return L.Id("enc.hmap.why.no-map", "There is no map in the cell");
            }
            // Runes act only in the map phase and only while the map's state is 0.
            if ((phase != MapPhase.Map) || m.State != 0)
            {
                return L.Id("enc.hmap.why.sealed", "The halls are open: the map cannot be enchanted now");
            }
            if (!Acts(rune))
            {
                return L.Id("enc.hmap.why.rune", "This rune does not act on a map of the halls");
            }
            var n = m.Affixes.Count;
            var g = GradeOf(m);
            switch (rune)
            {
                case "PT_RuneOfSpark":
                    if (g != Grade.Normal) return L.Id("enc.hmap.why.spark", "The Rune of Spark wakes a normal map (no modifiers)");
                    break;
                case "PT_RuneOfWeaving":
                    // Weaving needs a magic map below MagicMax affixes, which with MagicMax 2
                    // means exactly one.
                    if (g != Grade.Magic || n >= MagicMax) return L.Id("enc.hmap.why.weaving", "The Rune of Weaving adds a modifier to a magic map with one modifier");
                    break;
                case "PT_RuneOfChange":
                    if (g != Grade.Magic) return L.Id("enc.hmap.why.change", "The Rune of Change reforges a magic map");
                    break;
                case "PT_RuneOfJarl":
                    if (g != Grade.Magic) return L.Id("enc.hmap.why.jarl", "The Great Rune of the Jarl makes a magic map rare");
                    break;
                case "PT_RuneOfAscent":
                    if (g != Grade.Rare) return L.Id("enc.hmap.why.ascent", "The Great Rune of Ascent adds a modifier to a rare map");
                    // Six is the cap on affixes; Add and Stats also stop at six.
                    if (n >= 6) return Full();
                    break;
                case "PT_GreatRuneOfOblivion":
                    if (n == 0) return L.Id("enc.hmap.why.no-affix", "The map has no modifier to remove");
                    break;
                case "PT_GreatRuneOfFate":
                    if (n == 0) return L.Id("enc.hmap.why.no-affix-fate", "The map has no modifier to reweave");
                    break;
            }
            // Only the runes that add an affix need an empty slot in the pool; removing and
            // rerolling runes do not.
            if (Adds(rune) && Pool(m).Count == 0)
            {
                return L.Id("enc.hmap.why.pool", "No modifier fits this map any more");
            }
            return null;
        }

        private static string Full() => string.Format(L.Id("enc.hmap.why.full", "A map holds at most {0} modifiers"), 6);

        private static bool Adds(string rune) => rune is "PT_RuneOfSpark" or "PT_RuneOfWeaving" or "PT_RuneOfJarl" or "PT_RuneOfAscent";

        /// <summary>Apply a rune to the map; when it does not act, the reason is in <paramref name="why"/>.</summary>
        public static bool Apply(string rune, HallMap m, int seed, out string why)
        {
            // The checks always run again here, so Apply cannot skip what WhyNot refuses.
            why = WhyNot(rune, m, MapPhase.Map);
            if (why != null)
            {
                return false;
            }
            // The same seed always gives the same result on the same map.
            var rng = new System.Random(seed);
            switch (rune)
            {
                case "PT_RuneOfJarl":
                    var before = m.Affixes.ToList();
                    while (m.Affixes.Count <= MagicMax)
                    {
                        if (!Add(m, rng))
                        {
                            m.Affixes.Clear();
                            m.Affixes.AddRange(before);
                            why = L.Id("enc.hmap.why.pool", "No modifier fits this map any more");
                            return false;
                        }
                    }
                    return true;
                case "PT_RuneOfSpark":
                case "PT_RuneOfWeaving":
                case "PT_RuneOfAscent":
                    if (!Add(m, rng))
                    {
                        why = L.Id("enc.hmap.why.pool", "No modifier fits this map any more");
                        return false;
                    }
                    return true;
                case "PT_RuneOfChange":
                    var drop = m.Affixes.ToList();
                    m.Affixes.Clear();
                    // The count is 1 or 2, so the map stays magic unless no affix fits.
                    var count = 1 + rng.Next(MagicMax); // magic keeps its grade
                    for (int i = 0; i < count; i++)
                    {
                        Add(m, rng);
                    }
                    if (m.Affixes.Count == 0) // nothing would take them: the map stays
                    {
                        // When nothing can be rolled, the old affixes are put back so the rune
                        // leaves the map as it was.
                        m.Affixes.AddRange(drop);
                        why = L.Id("enc.hmap.why.pool", "No modifier fits this map any more");
                        return false;
                    }
                    return true;
                case "PT_GreatRuneOfOblivion":
                    m.Affixes.RemoveAt(rng.Next(m.Affixes.Count));
                    return true;
                case "PT_GreatRuneOfFate":
                    for (int i = 0; i < m.Affixes.Count; i++)
                    {
                        var a = m.Affixes[i];
                        a.Roll = (float)Math.Round(rng.NextDouble(), 3);
                        m.Affixes[i] = a;
                    }
                    return true;
            }
            why = L.Id("enc.hmap.why.rune", "This rune does not act on a map of the halls");
            return false;
        }

        /// <summary>One affix onto the map, the tier drawn among those the level opens.</summary>
        internal static bool Add(HallMap m, System.Random rng)
        {
            if (m.Affixes.Count >= 6)
            {
                return false;
            }
            var opts = Pool(m);
            if (opts.Count == 0)
            {
                return false;
            }
            // Each weight is floored at 0.0001 so no option has a zero share. The last option is
            // the fallback when float rounding leaves r above 0.
            var total = opts.Sum(d => Mathf.Max(0.0001f, d.Weight));
            var r = (float)rng.NextDouble() * total;
            var def = opts[opts.Count - 1];
            foreach (var d in opts)
            {
                r -= Mathf.Max(0.0001f, d.Weight);
                if (r <= 0)
                {
                    def = d;
                    break;
                }
            }
            // Without a bonus list there are 5 tiers; a one-tier affix has only tier 0.
            var count = def.OneTier ? 1 : Mathf.Max(1, def.Bonus?.Length ?? 5);
            float wt = 0;
            for (int i = 0; i < count; i++)
            {
                if (TierOpen(def, i, m.Level))
                {
                    wt += TierW(def, i);
                }
            }
            // When no tier is open, the weakest tier (the last one) is used.
            int tier = count - 1;
            if (wt > 0)
            {
                r = (float)rng.NextDouble() * wt;
                for (int i = 0; i < count; i++)
                {
                    if (TierOpen(def, i, m.Level))
                    {
                        r -= TierW(def, i);
                        if (r <= 0)
                        {
                            tier = i;
                            break;
                        }
                    }
                }
            }
            // The stored tier is 1-based, while the code above counts from 0.
            m.Affixes.Add(new MapAffix { Id = def.Id, Tier = tier + 1, Roll = (float)Math.Round(rng.NextDouble(), 3) });
            return true;
        }

        // the weight of a tier: tier + 1 by default, else the affix's own list
        private static float TierW(MapAffixDef d, int t)
            => d.TierWeight == null || t >= d.TierWeight.Length ? t + 1f : Mathf.Max(0f, d.TierWeight[t]);

        /// <summary>Values of an affix on its tier and roll, between that tier's value and the
        /// next one's, rounded per the affix. Bonus and danger both.</summary>
        public static (float, float) Values(MapAffix a)
        {
            var d = MapAffixes.Get(a.Id);
            if (d == null)
            {
                return (0f, 0f);
            }
            // A tier outside 1..5 is clamped, and a tier past the end of the list reads its last
            // entry.
            var t = Mathf.Clamp(a.Tier - 1, 0, 4);
            float Lerp(float[] v)
            {
                if (v == null || v.Length == 0)
                {
                    return 0f;
                }
                var hi = v[Mathf.Min(t, v.Length - 1)];
                // A roll of 1 gives the tier's own value, and a roll of 0 gives the next weaker
                // tier's value. Example: values {10, 8}, tier 1, roll 0.5 gives 9.
                var lo = v[Mathf.Min(t + 1, v.Length - 1)];
                if (t + 1 >= v.Length)
                {
                    lo = hi * 0.8f; // the last tier: its low end is 80% of its value
                }
                return lo + (hi - lo) * Mathf.Clamp01(a.Roll);
            }
            var b = Lerp(d.Bonus);
            var w = Lerp(d.Danger);
            b = Round(d.BonusRound, b, d.Bonus, a.Tier);
            w = Round(d.DangerRound, w, d.Danger, a.Tier);
            return (Mathf.Round(b * 10f) / 10f, Mathf.Round(w * 10f) / 10f);
        }

        /// <summary>
        /// "whole" rounds to an integer and "tier" ignores the roll and uses the tier's listed
        /// value. After this the result is still rounded to one decimal.
        /// </summary>
        private static float Round(string how, float v, float[] tiers, int tier)
            => how == "whole" ? Mathf.Round(v) : how == "tier" && tiers?.Length > 0 ? tiers[Mathf.Clamp(tier - 1, 0, tiers.Length - 1)] : v;

        /// <summary>
        /// Whole numbers print with no decimals and others with at most one, always with a period
        /// as the decimal mark.
        /// </summary>
        private static string N(float f) => f.ToString(f == Mathf.Round(f) ? "0" : "0.#", CultureInfo.InvariantCulture);

        /// <summary>An affix's name: its localized string, its own name or id the fallback.</summary>
        public static string Name(MapAffixDef d) => d == null ? "" : L.Id(d.NameKey, string.IsNullOrEmpty(d.Name) ? d.Id : d.Name);

        /// <summary>One affix as shown: name, tier, the bonus text and the danger text, with the
        /// figures as rolled (<c>{0}</c> its own value, <c>{1}</c> the other). With
        /// <paramref name="colours"/> off, all on one plain line.</summary>
        public static string Line(MapAffix a, bool colours = true)
        {
            var d = MapAffixes.Get(a.Id);
            if (d == null)
            {
                return a.Id;
            }
            var (bonus, danger) = Values(a);
            var t = string.IsNullOrEmpty(d.Text) ? d.Id : string.Format(L.Id(d.NameKey + ".bonus", d.Text), N(bonus), N(danger));
            var w = string.IsNullOrEmpty(d.DangerText) ? "" : string.Format(L.Id(d.NameKey + ".danger", d.DangerText), N(danger), N(bonus));
            var tier = "T" + Mathf.Clamp(a.Tier, 1, 5);
            if (!colours)
            {
                return Name(d) + " (" + tier + "): " + t + (w.Length > 0 ? "; " + w : "");
            }
            return "<color=#e5c581>" + Name(d) + "</color> <color=#9A9A9A>" + tier + "</color>\n  <color=#b7cd8b>" + t + "</color>"
                + (w.Length > 0 ? "\n  <color=#e0a060>" + w + "</color>" : "");
        }

        /// <summary>
        /// The cache is keyed weakly on the map, so a map's stats are dropped along with the map
        /// and nothing is held past its life.
        /// </summary>
        private static readonly ConditionalWeakTable<HallMap, Built> built = new ConditionalWeakTable<HallMap, Built>();

        private sealed class Built
        {
            public string Sig;
            public int Loads;
            public StatSet Stats;
        }

        /// <summary>The signature of a map's affixes: id, tier and roll of each that counts.</summary>
        private static string Sig(HallMap m)
        {
            var sb = new StringBuilder();
            foreach (var a in m.Affixes.Take(6))
            {
                sb.Append(a.Id).Append(':').Append(a.Tier).Append(':')
                    .Append(a.Roll.ToString("R", CultureInfo.InvariantCulture)).Append(';');
            }
            return sb.ToString();
        }

        /// <summary>The stats the map's affixes give. Rebuilt only when an affix has changed or
        /// the loot catalog has been reloaded.</summary>
        public static StatSet Stats(HallMap m)
        {
            if (m == null)
            {
                return new StatSet();
            }
            var b = built.GetOrCreateValue(m);
            var sig = Sig(m);
            // A reload of the loot catalog can change the templates, so the load count is part of
            // the cache key.
            if (b.Stats != null && b.Sig == sig && b.Loads == LootCatalog.Loads)
            {
                return b.Stats;
            }
            var mods = new List<Mod>();
            foreach (var a in m.Affixes.Take(6)) // at most six affixes count
            {
                var d = MapAffixes.Get(a.Id);
                if (d == null)
                {
                    continue;
                }
                var (bonus, danger) = Values(a);
                foreach (var tm in d.Mods)
                {
                    mods.Add(Module(tm, bonus));
                }
                foreach (var tm in d.DangerMods)
                {
                    mods.Add(Module(tm, danger));
                }
            }
            var s = new StatSet();
            s.AddAll(mods);
            b.Sig = sig;
            b.Loads = LootCatalog.Loads;
            return b.Stats = s;
        }

        /// <summary>One affix's module with its value.</summary>
        private static Mod Module(LootCatalog.ModTemplate t, float number)
            => new Mod(t.Stat, number * t.Scale, t.Form == Form.More) { Form = t.Form, Overs = t.Overs };

        /// <summary>A number the map's affixes sum to, on <c>(stat, chips)</c>: <paramref name="scale"/>
        /// is its unit (1 a count, 0.01 a percentage), the chips the lookup needs.</summary>
        public static float Number(HallMap m, Stat stat, float scale, params Subject[] chips)
        {
            var set = Stats(m);
            // Only the first two chips are used: as the required pair, or paired with None when
            // there is one chip.
            var subjects = chips.Length == 0 ? Subjects.None
                : chips.Length == 1 ? Subjects.Of(chips).Require(chips[0], Subject.None)
                : Subjects.Of(chips).Require(chips[0], chips[1]);
            // Example: with scale 0.01, a stored 0.25 reads as 25.
            return set.Get(stat, subjects) / scale;
        }

        /// <summary>The "more" share the affixes give a stat on <c>(stat, chips)</c>, as a percent;
        /// 0 where they give none.</summary>
        public static float MoreNumber(HallMap m, Stat stat, params Subject[] chips)
        {
            var set = Stats(m);
            // Unlike Number, this has no branch for zero chips, so it expects at least one.
            var subjects = chips.Length == 1 ? Subjects.Of(chips).Require(chips[0], Subject.None)
                : Subjects.Of(chips).Require(chips[0], chips[1]);
            return set.MoreShare(Attrs.Normalize(stat, Form.More).Item1, subjects) * 100;
        }

        /// <summary>Stars on any step of the run.</summary>
        public static int StarsAll(HallMap m) => m == null ? 0 : Mathf.RoundToInt(Number(m, Stat.MapStars, 1f));

        /// <summary>Stars won at the boss.</summary>
        public static int BossStars(HallMap m) => m == null ? 0 : Mathf.RoundToInt(Number(m, Stat.MapStars, 1f, Subject.FinalBoss));

        /// <summary>Item quantity on the halls' kills.</summary>
        public static float KillQty(HallMap m) => m == null ? 0f : Number(m, Stat.ItemQuantityPct, 0.01f, Subject.HallsKill);

        /// <summary>Item rarity on the halls' kills.</summary>
        public static float KillRarity(HallMap m) => m == null ? 0f : Number(m, Stat.ItemRarityPct, 0.01f, Subject.HallsKill);

        /// <summary>Extra bosses the map's affixes add.</summary>
        public static int ExtraBosses(HallMap m) => m == null ? 0 : Mathf.RoundToInt(Number(m, Stat.MapExtra, 1f, Subject.ExtraBoss));

        /// <summary>The content rows the map's affixes give its creatures: the element-mod chances.</summary>
        internal static ContentRules.Sums Content(HallMap m) => m == null ? new ContentRules.Sums() : ElementHost.FromStats(Stats(m));

        /// <summary>The map's unique bosses are sure, for each boss that is one kind.</summary>
        public static bool UniqueSure(HallMap m) => m != null && Number(m, Stat.MapUniqueSure, 1f) > 0;
    }
}
