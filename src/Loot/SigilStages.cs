/*
 * Turns sigil rarity strings into stages, item ids and power factors, rewards kills of chosen
 * creatures with unique items, and migrates stored tier names to the current scheme. Sigil
 * handling rests on a map from sigil ids to the essence their recipe holds. The map is built on
 * first use and then kept for the whole run. StarKillRewards keeps its rules in a static list that
 * Read replaces, and keeps per-rule kill progress in the gate item's custom data as
 * "completed/progress". TierNames is pure arithmetic on names such as "T3", run through the
 * old-scheme lift and then the flip.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PassiveTree.Loot
{
    // Sigils carry a boss essence and an essence level when they are made: the
    // lowest stage is the base sigil already in the game, and every higher
    // stage is its own item id. This is the single place that knows
    // how those stage items are named and read back; the rarity tokens the
    // rest of the loot code passes around are usually 'root#Stage#lines'
    // (SigilStages.Token).
    public static class SigilStages
    {
        /// <summary>
        /// Parse splits at the first occurrence, so a root id containing this character cannot be
        /// read back as a token.
        /// </summary>
        public const char Sep = '#';
        /// <summary>
        /// Cached map from sigil id to essence id; filled by the first Map call and never rebuilt.
        /// </summary>
        static Dictionary<string, string> essence;

        /// <summary>Lines a freshly made token carries.</summary>
        public const int LinesNow = 3;

        /// <summary>
        /// Each Sigil rune with a recipe has its recipe split on ',' and every part cut at ':'; the
        /// first part naming a boss family or elemental root becomes that sigil's essence. Runes
        /// without such a part are left out.
        /// </summary>
        static Dictionary<string, string> Map()
        {
            if (essence != null) return essence;
            var m = new Dictionary<string, string>();
            foreach (var k in Runes.All)
            {
                if (k.Cat != Runes.RuneCat.Sigil || string.IsNullOrEmpty(k.Recipe))
                    continue;
                foreach (var part in k.Recipe.Split(','))
                {
                    // Split always yields at least one element, so a part without ':' is taken
                    // whole as the id.
                    var id = part.Split(':')[0].Trim();
                    if (BossEssences.Families.Any(f => f.Item1 == id) || ElementalEssences.All.Any(e => e.Root == id))
                    {
                        // The break keeps the first essence in recipe order when a recipe lists
                        // several.
                        m[k.Id] = id;
                        break;
                    }
                }
            }
            // The result is stored even when empty, so a map built before Runes.All is filled
            // stays empty for the rest of the run.
            return essence = m;
        }

        /// <summary>Every sigil root id: each sigil whose recipe holds a boss or
        /// elemental essence. Recipes are the source of truth.</summary>
        public static IEnumerable<string> Roots => Map().Keys;

        /// <summary>The essence a root is made of, or null for a plain rune / unknown root.</summary>
        public static string EssenceOf(string root) =>
            root == null || !Map().TryGetValue(root, out var e) ? null : e;

        static bool IsBoss(string essence) => BossEssences.Families.Any(f => f.Item1 == essence);
        static ElementalEssences.Element ElementOf(string essence) =>
            ElementalEssences.All.FirstOrDefault(x => x.Root == essence);

        /// <summary>The stages a root has: the boss essence's own, or all stages
        /// for elementals. Empty only for unknown roots -- callers treat
        /// "no explicit stage" as the lowest stage.</summary>
        public static IEnumerable<BossEssences.Stage> Stages(string root)
        {
            // Unknown roots and roots with no essence end here with no stages.
            var e = EssenceOf(root);
            if (e == null) return Enumerable.Empty<BossEssences.Stage>();
            if (IsBoss(e)) return BossEssences.Stages(e);
            // Elemental sigils get every stage in BossEssences.All, while boss sigils get only
            // their family's stages.
            return ElementOf(e) != null ? BossEssences.All : Enumerable.Empty<BossEssences.Stage>();
        }

        /// <summary>The lowest stage of a root, None when it has no stages.</summary>
        public static BossEssences.Stage Lowest(string root) =>
            Stages(root).DefaultIfEmpty(BossEssences.Stage.None).First();

        /// <summary>The item id of root at stage s: the root id for its lowest stage
        /// (the base never changes id), otherwise root_Stage.</summary>
        public static string IdOf(string root, BossEssences.Stage s) =>
            s == Lowest(root) ? root : root + "_" + s;

        /// <summary>The catalog id of root's essence at stage s, or null when the
        /// root has no essence.</summary>
        public static string EssenceItem(string root, BossEssences.Stage s)
        {
            // Boss essences take their id from BossEssences.IdOf and elemental ones from
            // ElementalEssences.IdOf; anything else yields null.
            var e = EssenceOf(root);
            if (e == null) return null;
            if (IsBoss(e)) return BossEssences.IdOf(e, s);
            var x = ElementOf(e);
            return x == null ? null : ElementalEssences.IdOf(x, s);
        }

        /// <summary>
        /// Normalize any sigil rarity string to (root essence, stage, legacy flag).
        /// Accepted: 'root#Stage#lines' (lines optional); a bare root, which is
        /// legacy and counts as the lowest stage; the older 'root_Stage'.
        /// False when id is not a sigil or not one the game has heard of.
        /// </summary>
        public static bool Parse(string id, out string root, out BossEssences.Stage stage, out bool legacy)
        {
            // The outs are reset first, so every false return leaves root null, stage None and
            // legacy false.
            root = null; stage = BossEssences.Stage.None; legacy = false;
            if (string.IsNullOrEmpty(id)) return false;
            var m = Map();
            // A leading separator (cut 0) skips the token branch and falls through to the bare and
            // underscore checks, which then fail.
            var cut = id.IndexOf(SigilStages.Sep);
            if (cut > 0)
            {
                // 'root#Stage#lines' (lines optional).
                root = id.Substring(0, cut);
                // Only the segment between the first and second separator is the stage:
                // "R#Raging#3" gives rest "Raging#3" and then "Raging".
                var rest = id.Substring(cut + 1);
                var h2 = rest.IndexOf(SigilStages.Sep);
                if (h2 >= 0) rest = rest.Substring(0, h2);
                // Unlike the underscore form, this branch does not check the stage against
                // Stages(root); only None is refused.
                if (!m.ContainsKey(root) || !Enum.TryParse(rest, out stage) || stage == BossEssences.Stage.None)
                { root = null; return false; }
                return true;
            }
            // A bare known root is legacy and counts as its lowest stage.
            if (m.ContainsKey(id)) { root = id; stage = Lowest(id); legacy = true; return true; }
            foreach (var r in m.Keys)
            {
                // Every known root is tried as a prefix followed by "_", and the suffix must name
                // one of that root's own stages; this older form is not flagged legacy.
                if (id.Length > r.Length + 1 && id.StartsWith(r + "_", StringComparison.Ordinal)
                    && Enum.TryParse(id.Substring(r.Length + 1), out BossEssences.Stage s)
                    && s != BossEssences.Stage.None && Stages(r).Contains(s))
                { root = r; stage = s; return true; }
            }
            return false;
        }

        /// <summary>The root of any sigil rarity string, or the string itself
        /// when it is not a sigil.</summary>
        public static string Root(string id) => Parse(id, out var r, out _, out _) ? r : id;

        /// <summary>Normalize the committed rarity to the token the loot code rolls
        /// with: root#Stage#lines -- stage and remaining lines self-contained.</summary>
        public static string Token(string item) =>
            item == null ? null :
            SigilStages.Parse(item, out var root, out var stage, out _)
                ? root + SigilStages.Sep + stage + SigilStages.Sep + SigilStages.LinesNow
                : item;

        /// <summary>The lines count a rarity string carries.</summary>
        public static int LinesOf(string entry)
        {
            // With no separator, a bare legacy root carries 0 lines, while the underscore form and
            // non-sigils count as LinesNow.
            if (string.IsNullOrEmpty(entry)) return SigilStages.LinesNow; // unknown: nerfed
            var h1 = entry.IndexOf(SigilStages.Sep);
            if (h1 < 0) return Parse(entry, out _, out _, out var legacy) && legacy ? 0 : SigilStages.LinesNow;
            var h2 = entry.IndexOf(SigilStages.Sep, h1 + 1);
            // "R#Stage" with no lines segment counts as one line, so InSocket gives it the reduced
            // value.
            if (h2 < 0) return 1; // token without lines
            // "R#Faded#2" gives 2, and a lines segment that is not a number falls back to
            // LinesNow.
            return int.TryParse(entry.Substring(h2 + 1), out var n) ? n : SigilStages.LinesNow;
        }

        /// <summary>The catalog id of a sigil token's item: the root for the lowest
        /// stage, else root_Stage. The rarity string is root#Stage#lines; this
        /// answers in item-id space.</summary>
        public static string ItemOf(string entry) =>
            entry == null || entry.IndexOf(SigilStages.Sep) <= 0 ? entry :
            Parse(entry, out var r, out var s, out _) ? IdOf(r, s) : entry;

        /// <summary>The configured power of a stage's lines.</summary>
        public static float Of(BossEssences.Stage s) =>
            Math.Max(0f, Tunables.Of("sigil.stage." + s.ToString().ToLowerInvariant()));

        /// <summary>The factor a sigil actually rolls at: full strength for legacy
        /// or unknown entries, the reduced value below two lines, the stage's
        /// own value otherwise.</summary>
        public static float InSocket(string entry)
        {
            // Bare legacy roots and strings that are not sigils roll at full strength (1) whatever
            // their line count.
            if (!Parse(entry, out _, out var stage, out var legacy) || legacy) return 1f;
            // "R#Raging#1" rolls at 0.85 from Before; "R#Raging#3" rolls at the configured Raging
            // value (0.65 by default).
            return LinesOf(entry) < 2 ? Before(stage) : Of(stage);
        }

        /// <summary>The stage's reduced-lines value.</summary>
        static float Before(BossEssences.Stage s)
        {
            // Stages not listed here, such as Undying or None, keep the full factor 1.
            switch (s)
            {
                case BossEssences.Stage.Raging: return 0.85f;
                case BossEssences.Stage.Smouldering: return 0.7f;
                case BossEssences.Stage.Faded: return 0.55f;
                default: return 1f;
            }
        }

        /// <summary>
        /// Unlike InSocket, this ignores lines and the legacy flag, so a bare root gets its lowest
        /// stage's configured value; non-sigils get 1.
        /// </summary>
        public static float OfItem(string item) =>
            Parse(item, out _, out var s, out _) ? Of(s) : 1f;

        /// <summary>The custom name Valheim gives a staged sigil's sigil item.</summary>
        public static string NameOf(string rootName, BossEssences.Stage s) => s + " " + rootName;

        /// <summary>Per-stage values; fractions are the share of each number.</summary>
        public static readonly Tunables.Knob[] Knobs =
        {
            new Tunables.Knob("sigil.stage.faded", Stat.ItemRarityPct,
                "Sigil stages: power of a Faded sigil's lines (share of the line's numbers)", 0.3f),
            new Tunables.Knob("sigil.stage.smouldering", Stat.ItemRarityPct, "Sigil stages: power of a Smouldering sigil's lines", 0.45f),
            new Tunables.Knob("sigil.stage.raging", Stat.ItemRarityPct, "Sigil stages: power of a Raging sigil's lines", 0.65f),
            new Tunables.Knob("sigil.stage.undying", Stat.ItemRarityPct, "Sigil stages: power of an Undying sigil's lines", 1f),
        };
    }

    /// <summary>
    /// Kill-count rewards: stars from matching kills add up toward a growing threshold until the
    /// guaranteed drops are used up, after which each kill rolls a fixed chance.
    /// </summary>
    internal static class StarKillRewards
    {
        /// <summary>
        /// One configured reward row; Read clamps every number before storing it.
        /// </summary>
        private sealed class Rule
        {
            /// <summary>
            /// Creature names match ordinally, so the case must agree with ctx.Creature.
            /// </summary>
            public readonly HashSet<string> Creatures = new HashSet<string>(StringComparer.Ordinal);
            public string Id, Item;
            public int Stars, Guaranteed, MinLevel;
            public float Growth, Chance;
        }
        /// <summary>
        /// Shared by Read and Award; Read empties and refills it.
        /// </summary>
        private static readonly List<Rule> rules = new List<Rule>();

        /// <summary>
        /// Rules are replaced wholesale; a missing "starKillRewards" list leaves no rules.
        /// </summary>
        internal static void Read(Dictionary<string, object> root)
        {
            rules.Clear();
            foreach (var o in MiniJson.List(root, "starKillRewards") ?? new List<object>())
            {
                var row = MiniJson.Obj(o); if (row == null) continue;
                // Stars and MinLevel are at least 1, Guaranteed and Growth at least 0, and Chance
                // is clamped to 0..1, so a missing "stars" field (read as 0) becomes 1.
                var r = new Rule
                {
                    Id = MiniJson.Str(row, "id"), Item = MiniJson.Str(row, "item"), Stars = Math.Max(1, Number(row, "stars")),
                    Guaranteed = Math.Max(0, Number(row, "guaranteedDrops")), MinLevel = Math.Max(1, Number(row, "minLevel")),
                    Growth = UnityEngine.Mathf.Max(0f, Decimal(row, "growth")), Chance = UnityEngine.Mathf.Clamp01(Decimal(row, "repeatChance"))
                };
                // Entries that are not strings, and empty strings, are dropped.
                foreach (var item in MiniJson.List(row, "creatures") ?? new List<object>())
                    if (item is string c && c.Length > 0) r.Creatures.Add(c);
                // A row needs an id, an item and at least one creature; for a repeated id the
                // first row wins.
                if (r.Id.Length > 0 && r.Item.Length > 0 && r.Creatures.Count > 0 && !rules.Exists(x => x.Id == r.Id)) rules.Add(r);
            }
        }

        private static float Decimal(Dictionary<string, object> row, string name)
        {
            // Only double values count; missing keys, other types, NaN and infinities read as 0.
            return row.TryGetValue(name, out var v) && v is double d && !double.IsNaN(d) && !double.IsInfinity(d) ? (float)d : 0f;
        }
        /// <summary>
        /// Unity's RoundToInt rounds halves to the even neighbour, so 2.5 gives 2.
        /// </summary>
        private static int Number(Dictionary<string, object> row, string name) => UnityEngine.Mathf.RoundToInt(Decimal(row, name));

        /// <summary>
        /// The start is grown by (1+growth)^completed and rounded up, with a small epsilon so float
        /// noise does not add a star: 10 stars at growth 0.1 after one drop gives
        /// 11.000000000000002, which becomes 11 and not 12. With growth 0.5 after two drops, 22.5
        /// gives 23; the result is capped at int.MaxValue.
        /// </summary>
        internal static int Threshold(int start, float growth, int completed)
            { return (int)Math.Min(int.MaxValue, Math.Ceiling(start * Math.Pow(1d + growth, completed) - 1e-5)); }

        /// <summary>
        /// Award runs each rule independently: skip it on a low level, an unlisted creature or an
        /// unknown prefab, read progress, then either count stars or roll the chance.
        /// </summary>
        internal static void Award(LootDrops.Context ctx, List<ItemDrop.ItemData> items)
        {
            var data = ctx.Gate?.m_customData;
            // Without a gate item's custom data there is nowhere to keep progress, so nothing is
            // awarded.
            if (data == null || !LootSystem.Allows(LootSystem.Group.Uniques, ctx.Source)) return;
            foreach (var rule in rules)
            {
                if (ctx.Level < rule.MinLevel || !rule.Creatures.Contains(ctx.Creature)) continue;
                var prefab = LootDrops.ItemPrefab(rule.Item);
                if (prefab == null) continue;
                var key = "pt.loot.star-kills." + rule.Id; var completed = 0; var progress = 0;
                if (data.TryGetValue(key, out var saved))
                {
                    var parts = saved.Split('/');
                    // NumberStyles.None refuses signs and whitespace; a failed parse leaves that
                    // value 0, and a value not split into exactly two parts leaves both at 0.
                    if (parts.Length == 2) { int.TryParse(parts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out completed); int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out progress); }
                }
                // The seed comes from the event id and the rule id, so each rule rolls its own
                // sequence for a given kill.
                var rng = new Random(LootDrops.SeedOf(ctx.EventId + ":" + rule.Id));
                var guaranteed = completed < rule.Guaranteed;
                if (guaranteed)
                {
                    // Kills without stars neither add progress nor save.
                    if (ctx.Stars <= 0) continue;
                    // The addition runs in long and is capped, so progress cannot wrap negative.
                    progress = (int)Math.Min(int.MaxValue, (long)progress + ctx.Stars);
                    // With 10 stars, growth 0.5 and one completed drop, the threshold is 15;
                    // progress 12 plus a 3-star kill reaches 15 and drops the item.
                    if (progress < Threshold(rule.Stars, rule.Growth, completed)) { Save(data, key, completed, progress); continue; }
                }
                else if (rng.NextDouble() >= rule.Chance) continue;
                var generated = LootDrops.Materialize(ctx, new List<LootDrops.Reward> {
                    new LootDrops.Reward { Prefab = prefab, Unique = true, Rarity = ItemRarity.Unique, Stack = 1 } }, rng);
                // When nothing is generated nothing is saved, so stored progress stays as it was
                // before this kill.
                if (generated.Count == 0) continue;
                items.AddRange(generated);
                // A guaranteed drop counts as completed and resets progress to 0, so stars past
                // the threshold do not carry over.
                if (guaranteed) Save(data, key, completed + 1, 0);
            }
        }
        /// <summary>
        /// Written in the invariant culture so the NumberStyles.None parse in Award can read it
        /// back.
        /// </summary>
        private static void Save(Dictionary<string, string> data, string key, int completed, int stars)
            { data[key] = completed.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + stars.ToString(System.Globalization.CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// Rarity names, one table for everything that names them. The top is T8,
    /// and ordinary rarity tops out at T5. T0 is the special name below them.
    /// Stored names from older schemes pass through the flip so old worlds
    /// keep their strength.
    /// </summary>
    public static class TierNames
    {
        /// <summary>The current naming scheme.</summary>
        public const int Scheme = 9;
        /// <summary>
        /// An envelope carrying this mark already holds current names; FromEnvelope treats any
        /// other mark but tiers8 as scheme 5.
        /// </summary>
        public const string EnvelopeMark = "tiers9";
        public const string EnvelopeMark8 = "tiers8";

        /// <summary>The best a name drops as naturally.</summary>
        public const int BestOrdinary = 5;
        /// <summary>
        /// Flip and Rank treat 1..Top as the rarity range.
        /// </summary>
        public const int Top = 8;
        /// <summary>
        /// Rank gives it 0, so it sits outside the rarity order.
        /// </summary>
        public const string Special = "T0";
        /// <summary>Map/sigil stages cap at the ordinary top.</summary>
        public const int MapTop = BestOrdinary;

        /// <summary>
        /// Lifts old T1..T5 up by three ranks, e.g. T2 becomes T5; other names pass unchanged.
        /// </summary>
        public static string FromOld(string id)
        {
            switch (id)
            {
                case "T5": return "T8";
                case "T4": return "T7";
                case "T3": return "T6";
                case "T2": return "T5";
                case "T1": return "T4";
                default: return id;
            }
        }

        /// <summary>
        /// Reverses ranks as n -&gt; Top+1-n, so T1 and T8 swap; T0 and names that are not ranks
        /// pass unchanged.
        /// </summary>
        public static string Flip(string id)
        {
            var n = Number(id);
            return n < 1 || n > Top ? id : "T" + (Top + 1 - n);
        }

        /// <summary>A stored name, migrated to the current scheme: current and
        /// newer schemes pass through; schemes below 8 are lifted first, then
        /// every old name is flipped.</summary>
        public static string FromScheme(string id, int scheme)
        {
            // Scheme 5 "T2" is lifted to T5 and then flipped to T4; scheme 8 "T3" is only flipped,
            // to T6.
            if (scheme >= Scheme) return id;
            if (scheme < 8) id = FromOld(id);
            return Flip(id);
        }

        /// <summary>What an envelope's mark means as CURRENT-scheme names: its
        /// own scheme's flip for tiers8 and below, current from tiers9 on.</summary>
        public static string FromEnvelope(string id, string mark) =>
            mark == EnvelopeMark ? id : FromScheme(id, mark == EnvelopeMark8 ? 8 : 5);

        /// <summary>FromScheme for a map/sigil stage name: old names T1-T5 are
        /// flipped within that range, anything else passes through.</summary>
        public static string FromSchemeMap(string id, int scheme)
        {
            // Map names run n -> 6-n, so T5 becomes T1 and T3 stays T3; the 6 comes from Top, so
            // changing Top shifts this mapping.
            if (scheme >= Scheme) return id;
            var n = Number(id);
            return n < 1 || n > 5 ? id : "T" + (Top - 2 - n); // T5..T1 -> T1..T5
        }

        /// <summary>The numeric rank of a name (T5 -> 5), -1 if it is not one.</summary>
        public static int Number(string id)
        {
            // Anything after "T" that int.TryParse accepts counts, so "T10" gives 10, which Rank
            // then treats as 0.
            return id != null && id.Length > 1 && id[0] == 'T' && int.TryParse(id.Substring(1), out var n) ? n : -1;
        }

        /// <summary>0 for names that are not rarities, otherwise 1..8.</summary>
        public static int Rank(string id) { var n = Number(id); return n >= 1 && n <= Top ? n : 0; }

        /// <summary>
        /// An exact ordinal match against "T0"; the migrations leave T0 unchanged because they only
        /// act on ranks 1 and up.
        /// </summary>
        public static bool IsSpecial(string id) => id == Special;

        /// <summary>True when a is strictly stronger than b; unknown names
        /// (null) are the weakest possible.</summary>
        public static bool Stronger(string a, string b) => Rank(a) > Rank(b);

        /// <summary>Ranks past the natural-drop ceiling.</summary>
        public static bool Reserved(string id) => Rank(id) > BestOrdinary;

        /// <summary>Keys whose rank draws may land above the ordinary drop top.</summary>
        public static readonly HashSet<string> OwnerWeightedTop = new HashSet<string>
        {
            "gear.potential",
        };
    }
}
