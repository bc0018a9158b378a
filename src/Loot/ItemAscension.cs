/*
 * Brands equipment with a later land and recomputes its body from live medians of base-game items.
 * Build measures every eligible base item into per-class, per-land medians, the row nearest each
 * median and a per-land step curve, cached until ObjectDB or its item or recipe count changes;
 * Value, RefFor and ClassStep read that table. CanApply then Apply call Compute, encode the kit
 * into the item's custom data under Key and reset quality to 1, and Of decodes it once per
 * instance through a weak cache. Harmony postfixes return the stored kit from the item's damage,
 * durability, block, armour and deflection reads, and the recipe patches swap in a cloned upgrade
 * recipe built from the kit's reference body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree.Loot
{
    /// <summary>
    /// An Ascendancy brand (PT_BrandEikthyr and its twins): one ingredient
    /// and nothing else lifts a weapon to the damage band of the named
    /// boss's land. It keeps your prefixes and suffixes, its own quality,
    /// and every effect that was rolled onto that body. What it changes is
    /// the body: its flat and per-level damage are raised to the median
    /// damage of that land's weapons of the same class and hand count
    /// (measured live, never a table). The brand names its target; a land
    /// at or above that target is refused before the ingredient is spent.
    /// </summary>
    public static class ItemAscension
    {
        /// <summary>Brand item -> the land it raises an item to.</summary>
        public static readonly Dictionary<string, Heightmap.Biome> Targets = new Dictionary<string, Heightmap.Biome>
        {
            { "PT_BrandEikthyr", Heightmap.Biome.BlackForest },
            { "PT_BrandElder",   Heightmap.Biome.Swamp },
            { "PT_BrandBonemass",Heightmap.Biome.Mountain },
            { "PT_BrandModer",   Heightmap.Biome.Plains },
            { "PT_BrandYagluth", Heightmap.Biome.Mistlands },
            { "PT_BrandQueen",   Heightmap.Biome.AshLands },
            { "PT_BrandFader",   Heightmap.Biome.DeepNorth },
            { "PT_BrandKall",    Heightmap.Biome.DeepNorth },
        };

        /// <summary>
        /// Land ladder: a biome's position here is its stage index, used for every land comparison,
        /// for the per-land arrays in Refs and, by integer cast, for EnemyDifficulty.Stage values.
        /// </summary>
        private static readonly Heightmap.Biome[] Order =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };

        /// <summary>
        /// Custom-data key that holds the encoded brand; its presence alone makes Has true, even
        /// when the string fails to decode.
        /// </summary>
        public const string Key = "pt.ascend";

        /// <summary>Damage fields in the order the brand data stores them.</summary>
        private static readonly string[] DamageFields =
            { "m_damage", "m_blunt", "m_slash", "m_pierce", "m_chop", "m_pickaxe",
              "m_fire", "m_frost", "m_lightning", "m_poison", "m_spirit" };

        /// <summary>
        /// Invariant culture for every number written and parsed, so the stored string reads back
        /// the same whatever the player's locale is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Decoded ascension data per inventory instance, so the
        /// brand string is not parsed again by every HUD, durability and
        /// upgrade read.</summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, Cached> cache =
            new ConditionalWeakTable<ItemDrop.ItemData, Cached>();

        /// <summary>Prefab -> recipes. SeneaLUI recalculates prices every
        /// time it draws a recipe; cache the answer, but rebuild if a late
        /// mod replaces the list or adds a recipe.</summary>
        private static readonly Dictionary<string, List<Recipe>> recipesByItem =
            new Dictionary<string, List<Recipe>>();
        /// <summary>
        /// Fingerprint of the recipe list the index below was built from: the ObjectDB, the list
        /// instance, its count and its last element. RecipeOf rebuilds the index when any of them
        /// differs.
        /// </summary>
        private static int recipesCount = -1;
        private static ObjectDB recipesDb;
        private static List<Recipe> recipesList;
        private static Recipe recipesLast;

        /// <summary>
        /// The decoded brand: either a level-only raise that only names a land, or a full kit whose
        /// fields replace the item's own stat reads.
        /// </summary>
        public sealed class Data
        {
            /// <summary>
            /// Brand prefab name, kept so tooltips and logs can name the ingredient.
            /// </summary>
            public string Essence;
            /// <summary>Item prefab the stat kit was measured against.</summary>
            public string Ref;
            /// <summary>The land the brand names.</summary>
            public Heightmap.Biome Biome;
            /// <summary>True for finite, stat-preserving tier raises.</summary>
            public bool LevelOnly;
            /// <summary>
            /// Combat damage at quality 1 (D) and the amount added per quality level above 1 (DL);
            /// the patched GetDamage returns D + DL × (quality − 1).
            /// </summary>
            public HitData.DamageTypes D;
            public HitData.DamageTypes DL;
            /// <summary>
            /// Each pair is a base and a per-level step, read as base + step × (quality − 1) by the
            /// postfixes. For armour, Block and BlockL carry armour, not block power.
            /// </summary>
            public float Dur, DurL;
            public float Block, BlockL;
            public float Defl, DeflL;
        }

        /// <summary>
        /// Cache entry for one item instance. Raw is the string Data was decoded from; Settled is
        /// false only while a level-only brand still waits for references to refit it.
        /// </summary>
        private sealed class Cached
        {
            public string Raw;
            public Data Data;
            public bool Settled;
        }

        /// <summary>
        /// True only for the brand prefab names listed in Targets; a null name is refused.
        /// </summary>
        public static bool Is(string essence) =>
            essence != null && Targets.ContainsKey(essence);

        /// <summary>
        /// Stage of a biome; a biome outside Order counts as stage 0 rather than failing.
        /// </summary>
        private static int Index(Heightmap.Biome b)
        {
            int i = Array.IndexOf(Order, b);
            return i >= 0 ? i : 0;
        }

        /// <summary>
        /// Hands out a copy, so callers cannot reorder the ladder that every index depends on.
        /// </summary>
        internal static Heightmap.Biome[] StageBiomes => (Heightmap.Biome[])Order.Clone();

        /// <summary>The stage an item stands at from its own level, its
        /// craft level and land, and its brand.</summary>
        internal static int ImplicitStage(ItemDrop.ItemData item)
        {
            // Level sources are tried in order: the envelope's item level, then the unique level,
            // then the larger of craft level and the level of the item's land. The brand level is
            // added at the end as a floor.
            int level = GearEnvelope.Of(item)?.ItemLevel ?? 0;
            if (level <= 0) level = UniqueLevel.Of(item);
            if (level <= 0) level = Mathf.Max(CraftLevel.Of(item), BiomeLevels.Of(BiomeOf(item)));
            // Example: an envelope level lower than the brand's land level yields the brand's
            // stage, because Level returns the brand's land level and the larger one wins.
            return Index(BiomeLevels.BiomeAt(Mathf.Max(level, Level(item))));
        }

        public static string BiomeName(Heightmap.Biome b)
        {
            // Builds the localization token from the enum name, for example "$biome_blackforest",
            // and falls back to the bare enum name before localization exists.
            string key = "$biome_" + b.ToString().ToLowerInvariant();
            return Localization.instance == null ? b.ToString() : Localization.instance.Localize(key);
        }

        private static string ItemName(string prefab)
        {
            // Reads the shared display token of the prefab; an unknown prefab or a missing
            // ObjectDB falls back to the prefab name itself.
            string name = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name ?? prefab;
            return Localization.instance == null ? name : Localization.instance.Localize(name);
        }

        /// <summary>
        /// Flattens damage in the same order as DamageFields; Dmg is its inverse, so Encode and
        /// Decode round-trip through these two arrays.
        /// </summary>
        private static float[] Arr(HitData.DamageTypes d) => new[]
        {
            d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe,
            d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit
        };

        private static HitData.DamageTypes Dmg(float[] a) => new HitData.DamageTypes
        {
            m_damage = a[0], m_blunt = a[1], m_slash = a[2], m_pierce = a[3], m_chop = a[4], m_pickaxe = a[5],
            m_fire = a[6], m_frost = a[7], m_lightning = a[8], m_poison = a[9], m_spirit = a[10]
        };

        /// <summary>
        /// Round-trip format, so float.Parse in Decode gives back exactly the stored float.
        /// </summary>
        private static string F(float v) => v.ToString("R", Inv);

        /// <summary>"1|essence|biome|ref|damage|per-level|dur|durL|block|blockL|defl|deflL"
        /// for a full kit, "2|essence|biome" for a level-only raise.</summary>
        private static string Encode(Data d)
        {
            // Level-only form stores only the marker, the essence and the biome as an integer, for
            // example "2|PT_BrandModer|n". It carries no stats.
            if (d.LevelOnly)
                return string.Join("|", new[] { "2", d.Essence, ((int)d.Biome).ToString(Inv) });
            // Full form is twelve fields: marker "1", essence, biome, reference prefab (empty when
            // none), the eleven damages comma-joined, the eleven per-level damages, then the six
            // durability, block and deflection numbers.
            return string.Join("|", new[]
            {
                "1", d.Essence, ((int)d.Biome).ToString(Inv), d.Ref ?? "",
                string.Join(",", Array.ConvertAll<float, string>(Arr(d.D), F)),
                string.Join(",", Array.ConvertAll<float, string>(Arr(d.DL), F)),
                F(d.Dur), F(d.DurL), F(d.Block), F(d.BlockL), F(d.Defl), F(d.DeflL)
            });
        }

        private static Data Decode(string raw)
        {
            // Any malformed number throws inside these helpers; the catch below turns that into a
            // null brand.
            float N(string s) => float.Parse(s, Inv);
            float[] A(string s)
            {
                var parts = s.Split(',');
                var v = new float[DamageFields.Length];
                // A damage list shorter than eleven values leaves the rest at zero; extra values
                // are ignored.
                for (int i = 0; i < v.Length && i < parts.Length; i++) v[i] = N(parts[i]);
                return v;
            }
            if (string.IsNullOrEmpty(raw)) return null;
            try
            {
                // Essences containing a pipe would shift every field, so the field counts below
                // are what tell the two forms apart.
                var p = raw.Split('|');
                // Level-only form must have exactly three parts, an essence of 1 to 128 characters
                // and a biome present in Order; anything else falls through to the full-form
                // check.
                if (p.Length == 3 && p[0] == "2" && p[1].Length > 0 && p[1].Length <= 128
                    && int.TryParse(p[2], NumberStyles.Integer, Inv, out var biome)
                    && Array.IndexOf(Order, (Heightmap.Biome)biome) >= 0)
                    return new Data { Essence = p[1], Biome = (Heightmap.Biome)biome, LevelOnly = true };
                // Full form needs marker "1" and at least twelve parts; extra trailing parts are
                // ignored.
                if (p.Length < 12 || p[0] != "1") return null;
                return new Data
                {
                    Essence = p[1], Biome = (Heightmap.Biome)int.Parse(p[2], Inv), Ref = p[3].Length > 0 ? p[3] : null,
                    D = Dmg(A(p[4])), DL = Dmg(A(p[5])),
                    Dur = N(p[6]), DurL = N(p[7]), Block = N(p[8]), BlockL = N(p[9]),
                    Defl = N(p[10]), DeflL = N(p[11])
                };
            }
            catch { return null; }
        }

        public static bool Has(ItemDrop.ItemData it) =>
            it?.m_customData != null && it.m_customData.ContainsKey(Key);

        /// <summary>
        /// Returns the decoded brand, or null when the key is missing or the string does not
        /// decode. Each item instance decodes its string once; a changed string is noticed by
        /// comparing it with the cached raw text.
        /// </summary>
        public static Data Of(ItemDrop.ItemData it)
        {
            if (it?.m_customData == null || !it.m_customData.TryGetValue(Key, out var raw)) return null;
            // The weak table drops an entry when its item instance is collected, so caching never
            // keeps items alive.
            var c = cache.GetOrCreateValue(it);
            if (c.Raw != raw)
            {
                c.Raw = raw;
                c.Data = Decode(raw);
                // A full kit or an undecodable string is final at once; only level-only data stays
                // open for Settle.
                c.Settled = c.Data == null || !c.Data.LevelOnly;
            }
            // A level-only brand on an item that has a reference class is
            // refitted once to a full kit, as soon as references exist.
            if (!c.Settled) Settle(it, c);
            return c.Data;
        }

        /// <summary>
        /// Refits a level-only brand on an item that has a reference class. The new kit replaces
        /// only the cached Data; the stored string stays level-only, so a fresh instance of the
        /// same item settles again on its first read.
        /// </summary>
        private static void Settle(ItemDrop.ItemData it, Cached c)
        {
            // Items without a class (jewellery and the like) never get a kit, so they are settled
            // as level-only for good.
            if (it.m_dropPrefab == null || ClassOf(it.m_shared, it.m_dropPrefab.name) == null)
            { c.Settled = true; return; }
            var R = Build();
            // Without references the entry stays unsettled and the next Of call retries; nothing
            // is cached as final yet.
            if (R == null || R.Rows.Count == 0) return;   // stay open until the build has rows
            c.Settled = true;
            var data = c.Data;
            var own = OwnBiome(it);
            // An item whose own land already reaches the brand's land keeps the level-only data:
            // there is nothing to raise.
            if (Index(own) >= Index(data.Biome)) return;  // at or past its brand: converged
            // The refit starts from the item's own land with zero folded quality levels, because
            // the brand is already on the item.
            var body = Compute(data.Essence, data.Biome, it, R, Index(own), 0);
            if (body != null) c.Data = body;              // below it: refit with the base it has now
        }

        /// <summary>Item level of a branded item: its brand's land is its
        /// level, the prefab's own land is not. 0 when unbranded.</summary>
        public static int Level(ItemDrop.ItemData it)
        {
            // Example: an item branded to Plains reports the Plains level through BiomeLevels,
            // however low its prefab's own land is.
            var d = Of(it);
            return d != null ? BiomeLevels.Of(d.Biome) : 0;
        }

        /// <summary>
        /// Combat damage leaves out chop and pickaxe, so tool damage does not count toward class
        /// medians or raise targets.
        /// </summary>
        private static float Combat(HitData.DamageTypes d) =>
            d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost
            + d.m_lightning + d.m_poison + d.m_spirit;

        /// <summary>
        /// Scales only the combat types; chop and pickaxe keep their values. The struct is passed
        /// by value, so the caller's copy is untouched.
        /// </summary>
        private static HitData.DamageTypes ScaleCombat(HitData.DamageTypes d, float k)
        {
            d.m_damage *= k; d.m_blunt *= k; d.m_slash *= k; d.m_pierce *= k;
            d.m_fire *= k; d.m_frost *= k; d.m_lightning *= k; d.m_poison *= k; d.m_spirit *= k;
            return d;
        }

        /// <summary>The shield kind as spelled in a shield's class.</summary>
        public static string ShieldKind(ItemDrop.ItemData.SharedData s, string prefab)
        {
            // Any shield kind not named here, including none, is spelled "round".
            var k = EquipmentDefences.ShieldKindOf(s, prefab);
            switch (k)
            {
                case PassiveTree.ShieldKind.Magic:   return "magic";
                case PassiveTree.ShieldKind.Buckler: return "buckler";
                case PassiveTree.ShieldKind.Tower:   return "tower";
                default:                             return "round";
            }
        }

        /// <summary>
        /// Hand group of an item type: "shield", "1h", "bow", "2h", Armour for the four armour
        /// slots, and null for everything else, which then has no class.
        /// </summary>
        private static string Hands(ItemDrop.ItemData.SharedData s)
        {
            var t = s.m_itemType;
            if (t == ItemDrop.ItemData.ItemType.Shield) return "shield";
            if (t == ItemDrop.ItemData.ItemType.OneHandedWeapon) return "1h";
            if (t == ItemDrop.ItemData.ItemType.Bow) return "bow";
            if (t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) return "2h";
            if (t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest
                || t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder) return Armour;
            return null;
        }

        /// <summary>Armour body type, kept apart per chest, legs, helmet and
        /// everything else that can wear armour. A cape shares the "cape"
        /// pool; none of its measurements can promote a helmet, chestpiece
        /// or legpiece.</summary>
        private static string Slot(ItemDrop.ItemData.SharedData s)
        {
            // Shoulder pieces and anything else that is not helmet, chest or legs fall into the
            // "cape" slot.
            var t = s.m_itemType;
            if (t == ItemDrop.ItemData.ItemType.Helmet) return "helmet";
            if (t == ItemDrop.ItemData.ItemType.Chest) return "chest";
            if (t == ItemDrop.ItemData.ItemType.Legs) return "legs";
            return "cape";
        }

        /// <summary>Shields and armour form their own groups; everything else is a weapon.</summary>
        private static string Group(string hands) =>
            hands == "shield" || hands == Armour ? hands : "weapon";

        /// <summary>
        /// Hand-group name for armour and the prefix of its classes, for example "armour:chest".
        /// </summary>
        private const string Armour = "armour";

        private const string MagicShieldClass = "shield:magic";

        /// <summary>
        /// Indices into a Row's metric array and into Refs.Curve; Metrics is the array length. Even
        /// slots are quality-1 bases, odd slots their per-level steps.
        /// </summary>
        private const int MDmg = 0, MDmgL = 1, MDur = 2, MDurL = 3, MBlock = 4, MBlockL = 5,
                          MDefl = 6, MDeflL = 7, Metrics = 8;

        /// <summary>The least a weapon's damage rises by when it ascends.</summary>
        private const float MinRaise = 1.05f;

        /// <summary>Summoning staves form their own class, kept apart from
        /// the damage curves of every other weapon.</summary>
        public const string Summon = "summon";

        /// <summary>The reference class of an item: shield kind, armour
        /// slot, summoning staff, or weapon kind and hand count. Null when
        /// the item has no body that can ascend.</summary>
        public static string ClassOf(ItemDrop.ItemData.SharedData s, string prefab)
        {
            // Possible results are "shield:<kind>", "armour:<slot>", Summon, or "<kind or
            // skill>/<hands>" such as a weapon kind with "2h".
            if (s == null) return null;
            var h = Hands(s); if (h == null) return null;
            if (h == "shield")
                return "shield:" + ShieldKind(s, prefab ?? "");
            // Armour with no armour value has no body to raise, so it has no class.
            if (h == Armour)
                return s.m_armor > 0f ? Armour + ":" + Slot(s) : null;
            // Summoning staves are recognised by prefab before any damage test, so a staff with
            // little damage still has a class.
            if (SummonStage(prefab) != EnemyDifficulty.Stage.None) return Summon;
            var sk = s.m_skillType;
            if (sk == Skills.SkillType.None || sk == Skills.SkillType.Fishing
                || sk == Skills.SkillType.Farming) return null;
            // No trivial tools/fists; needs a real combat body.
            if (Combat(s.m_damages) < 5f) return null;
            // Torches, bombs and traps never ascend on a damage curve.
            var kind = WeaponAffixes.RegisteredKind(prefab);
            // An unregistered prefab takes the kind its skill maps to; if that is still Plain, the
            // class is spelled with the skill name instead.
            if (kind == WeaponKind.None) kind = WeaponAffixes.KindForSkill(sk);
            if (kind == WeaponKind.Torch || kind == WeaponKind.Bombs || kind == WeaponKind.Traps) return null;
            return (kind != WeaponKind.None ? kind.ToString() : sk.ToString()) + "/" + h;
        }

        /// <summary>The stage a summoning staff commands, from the starter
        /// staves' registry; None for everything else.</summary>
        private static EnemyDifficulty.Stage SummonStage(string prefab)
        {
            // Staves registered as calls always count; vanilla staves count only while
            // StarterStaves.VanillaSummons is off.
            if (string.IsNullOrEmpty(prefab)) return EnemyDifficulty.Stage.None;
            var c = StarterStaves.CallOf(prefab);
            if (c != null) return c.Stage;
            var v = StarterStaves.VanillaOf(prefab);
            return v != null && !StarterStaves.VanillaSummons ? v.Stage : EnemyDifficulty.Stage.None;
        }

        /// <summary>The stage a staff's minions are kept at: the brand's
        /// land when it is above the stage the staff already has.</summary>
        public static EnemyDifficulty.Stage MinionStage(ItemDrop.ItemData staff, EnemyDifficulty.Stage own)
        {
            // Unbranded staves keep their own stage; a branded staff never lowers it, taking the
            // brand's stage only when that is higher.
            var d = Of(staff);
            if (d == null) return own;
            // Treats the brand's stage index as an EnemyDifficulty.Stage value by integer cast.
            var b = (EnemyDifficulty.Stage)Index(d.Biome);
            return b > own ? b : own;
        }

        /// <summary>Classes promoted along the measured development curve:
        /// elemental staves and sceptres.</summary>
        private static bool CurveOnly(string cls) =>
            cls != null && (cls.StartsWith(WeaponKind.ElementalMagic + "/")
                            || cls.StartsWith(WeaponKind.Scepters + "/"));

        /// <summary>
        /// Classes kept to their own cells: they are never pooled into the "*" cells and never feed
        /// the per-land curve.
        /// </summary>
        private static bool OwnClassOnly(string cls) =>
            cls == Summon || cls == MagicShieldClass || CurveOnly(cls) || Tool(cls);

        private static bool Tool(string cls) =>
            cls != null && cls.StartsWith(WeaponKind.Pickaxes + "/");

        private static Recipe RecipeOf(string prefab)
        {
            // Indexed lookup of a prefab's recipe. The first enabled recipe wins; if none is
            // enabled, the first recipe found is returned; null when the prefab has none.
            var db = ObjectDB.instance; if (db?.m_recipes == null || prefab == null) return null;
            int last = db.m_recipes.Count;
            var lastRecipe = last > 0 ? db.m_recipes[last - 1] : null;
            // The index is rebuilt when the ObjectDB, the list instance, its count or its last
            // element changes, which catches a replaced list and appended recipes. A same-count
            // replacement in the middle is not noticed.
            if (!ReferenceEquals(recipesDb, db) || !ReferenceEquals(recipesList, db.m_recipes) ||
                recipesCount != last || !ReferenceEquals(recipesLast, lastRecipe))
            {
                recipesDb = db; recipesList = db.m_recipes;
                recipesCount = last; recipesLast = lastRecipe;
                recipesByItem.Clear();
                foreach (var r in db.m_recipes)
                {
                    if (r == null || r.m_item == null) continue;
                    // Keys by the crafted prefab's GameObject name, the same name callers pass as
                    // prefab.
                    var name = r.m_item.gameObject.name;
                    if (!recipesByItem.TryGetValue(name, out var list))
                        recipesByItem[name] = list = new List<Recipe>(1);
                    list.Add(r);
                }
            }
            if (!recipesByItem.TryGetValue(prefab, out var recipes)) return null;
            Recipe fallback = null;
            foreach (var r in recipes)
            {
                if (r == null || r.m_item == null) continue;
                if (r.m_enabled) return r;
                // Remembers the first disabled recipe as the fallback, so the result matches
                // RecipeOfLinear.
                fallback = fallback ?? r;
            }
            return fallback;
        }

        /// <summary>The original linear reading, kept beside the indexed one
        /// so the two can be compared: the first enabled recipe, else the
        /// first one found.</summary>
        internal static Recipe RecipeOfLinear(string prefab)
        {
            // Scans the whole recipe list on every call; the rule is the same as RecipeOf's.
            var db = ObjectDB.instance; if (db?.m_recipes == null) return null;
            Recipe fallback = null;
            foreach (var r in db.m_recipes)
            {
                if (r == null || r.m_item == null || r.m_item.gameObject.name != prefab) continue;
                if (r.m_enabled) return r;
                fallback = fallback ?? r;
            }
            return fallback;
        }

        internal static Recipe RecipeOfIndexed(string prefab) => RecipeOf(prefab);

        /// <summary>Prefab -> biome, for kind strings (no item instance needed):
        /// a summoning staff's stage, otherwise the highest craft level among
        /// its recipe's ingredients (upgrade items excluded), or the prefab's
        /// own craft level when it has no ingredients.</summary>
        public static Heightmap.Biome BaseBiome(string prefab)
        {
            // Empty prefab names count as Meadows and are not cached.
            if (string.IsNullOrEmpty(prefab)) return Heightmap.Biome.Meadows;
            if (biomeCache.TryGetValue(prefab, out var cached)) return cached;
            var st = SummonStage(prefab);
            // A summoning staff's stage is mapped straight onto Order, clamped to its ends, and
            // this answer is not cached.
            if (st != EnemyDifficulty.Stage.None)
                return Order[Mathf.Clamp((int)st, 0, Order.Length - 1)];
            // req tracks the highest ingredient craft level; hasBase records whether any counted
            // ingredient was seen.
            int req = 0; bool hasBase = false;
            var r = RecipeOf(prefab);
            if (r?.m_resources != null) foreach (var q in r.m_resources)
            {
                // Ingredients with no item or a zero amount are skipped.
                if (q?.m_resItem == null || q.m_amount <= 0) continue;
                string n = q.m_resItem.gameObject.name;
                if (n.StartsWith("Upgrader")) continue;   // quality, not a land
                // Example: ingredients at craft levels 10 and 20 give req 20, so the item is
                // valued at the land of level 20, whatever its station.
                req = Mathf.Max(req, CraftLevel.OfPrefab(n));
                hasBase = true;
            }
            // A prefab with no recipe or no counted ingredients falls back to its own craft level.
            if (!hasBase) req = CraftLevel.OfPrefab(prefab);
            var result = BiomeLevels.BiomeAt(req);
            // Item recipes are not present in early loading callbacks. Only
            // remember the answer once ObjectDB exists; otherwise a premature
            // probe would hide that item's real material.
            if (ObjectDB.instance != null) biomeCache[prefab] = result;
            return result;
        }

        /// <summary>
        /// Prefab → land answers from BaseBiome. It is never cleared, so an answer stored once
        /// ObjectDB exists stays for the session.
        /// </summary>
        private static readonly Dictionary<string, Heightmap.Biome> biomeCache =
            new Dictionary<string, Heightmap.Biome>();

        /// <summary>
        /// A brand's land always wins over the item's own valuation.
        /// </summary>
        public static Heightmap.Biome BiomeOf(ItemDrop.ItemData it)
        {
            var branded = Of(it);
            return branded != null ? branded.Biome : OwnBiome(it);
        }

        /// <summary>The land the item's own recipe is valued at, before any brand.</summary>
        private static Heightmap.Biome OwnBiome(ItemDrop.ItemData it)
        {
            // A unique is valued at its fixed level.
            var ud = it?.m_dropPrefab != null ? UniqueGear.Find(it.m_dropPrefab.name) : null;
            // Unique items take the larger of their fixed level and their envelope level.
            if (ud != null)
                return BiomeLevels.BiomeAt(Mathf.Max(ud.Level, GearEnvelope.Of(it)?.ItemLevel ?? 0));
            // A jewel is valued by its own level, its ring or belt level,
            // and its craft level and land, whichever is highest.
            if (Jewellery(it))
            {
                // Jewellery here means any eligible item without a reference class, see
                // LevelOnlyKind; it takes the highest of its envelope, ring, belt, craft and land
                // levels.
                var prefab = it.m_dropPrefab.name;
                return BiomeLevels.BiomeAt(Mathf.Max(
                    Mathf.Max(GearEnvelope.Of(it)?.ItemLevel ?? 0, Mathf.Max(Rings.Find(prefab)?.Level ?? 0, Belts.Find(prefab)?.Level ?? 0)),
                    Mathf.Max(CraftLevel.OfPrefab(prefab), BiomeLevels.Of(BaseBiome(prefab)))));
            }
            // Everything else is valued by its recipe's ingredients; an item with no drop prefab
            // reaches BaseBiome with null and counts as Meadows.
            return BaseBiome(it?.m_dropPrefab != null ? it.m_dropPrefab.name : null);
        }

        /// <summary>
        /// Sorts the caller's list in place. Example: [3,1,2] gives 2; [4,1,3,2] sorts to [1,2,3,4]
        /// and gives (2+3)/2 = 2.5. An empty list gives 0.
        /// </summary>
        private static float Median(List<float> v)
        {
            if (v.Count == 0) return 0f;
            v.Sort();
            int n = v.Count;
            return n % 2 == 1 ? v[n / 2] : (v[n / 2 - 1] + v[n / 2]) * 0.5f;
        }

        /// <summary>Base game only: no mod clone, ghost or runtime copy
        /// inflates (or halves) medians it never earned.</summary>
        private static bool Vanilla(GameObject go)
        {
            // Rejects "PT_" prefabs, child objects and objects living in a loaded scene (spawned
            // instances rather than prefabs).
            if (go.name.StartsWith("PT_") || go.transform.parent != null || go.scene.IsValid())
                return false;
            // Prefabs registered through the Jotunn item manager are not base game; if the lookup
            // throws, the item still counts as base.
            try { if (ItemManager.Instance.GetItem(go.name) != null) return false; } catch { }
            return true;
        }

        /// <summary>Runs the reference build synchronously so the very
        /// first tier read (a tooltip, or a brand click) sees the game's own
        /// items.</summary>
        public static void Warm() => Build();

        /// <summary>
        /// One measured base item: its prefab, class, hand group, stage index of its land, shared
        /// data, recipe and metric array.
        /// </summary>
        private sealed class Row
        {
            public string Prefab, Cls, Hands;
            public int Bi;
            public ItemDrop.ItemData.SharedData S;
            public Recipe Recipe;
            public float[] M;     // the metric set, MDmg..MDeflL
        }

        /// <summary>
        /// The reference table of one build. Cells, RefRow and Count are indexed by stage and keyed
        /// by class name, including the pooled "*" keys.
        /// </summary>
        private sealed class Refs
        {
            public ObjectDB Db;
            /// <summary>
            /// Item count at build time; Build rebuilds when it differs.
            /// </summary>
            public int Items;      // m_items.Count the build was taken from
            public readonly List<Row> Rows = new List<Row>();
            /// <summary>Median reference metrics per class+land. The "*"
            /// entries pool every class of a hand group.</summary>
            public readonly Dictionary<string, float[]>[] Cells = new Dictionary<string, float[]>[Order.Length];
            /// <summary>The row nearest each median.</summary>
            public readonly Dictionary<string, Row>[] RefRow = new Dictionary<string, Row>[Order.Length];
            /// <summary>How many items each median aggregates.</summary>
            public readonly Dictionary<string, int>[] Count = new Dictionary<string, int>[Order.Length];
            /// <summary>Per-metric median ratio between adjacent lands, over
            /// classes measured at both.</summary>
            public readonly float[][] Curve = new float[Metrics][];
        }

        /// <summary>
        /// Last reference table and the recipe count it was taken with; Build reuses it while the
        /// ObjectDB, item count and recipe count all match.
        /// </summary>
        private static Refs refs;
        private static int referenceRecipeCount;

        /// <summary>Measures every base-game item (and base magic shield)
        /// that can ascend, once per ObjectDB content: medians per class and
        /// land, the row nearest each median, and the per-land step curve.</summary>
        private static Refs Build()
        {
            var db = ObjectDB.instance;
            if (db == null) return null;
            // Reuse check: same ObjectDB, same item count and same recipe count. A change that
            // keeps both counts keeps the old table.
            if (refs != null && refs.Db == db && refs.Items == db.m_items.Count && referenceRecipeCount == db.m_recipes.Count)
                return refs;
            var R = new Refs { Db = db, Items = db.m_items.Count };
            foreach (var go in db.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                // Only base-game prefabs, plus the base magic shields, are measured; mod and
                // runtime copies would bias the medians.
                if (!Vanilla(go) && !MagicShield.IsBase(go.name)) continue;
                var s = drop.m_itemData.m_shared;
                string cls = ClassOf(s, go.name);
                // Items that cannot be upgraded (maximum quality 1) carry no per-level line, so
                // they are not measured.
                if (cls == null || s.m_maxQuality <= 1) continue;
                var recipe = RecipeOf(go.name);
                // Only enabled recipes made at a crafting station count; hand-made or disabled
                // items are left out.
                if (recipe == null || !recipe.m_enabled || recipe.m_craftingStation == null) continue;
                bool isShield = cls.StartsWith("shield:");
                bool isArmour = cls.StartsWith("armour:");
                float dmg = Combat(s.m_damages);
                // Armour without armour and shields without block power are skipped, as are
                // weapons with more than 600 combined combat damage.
                if (isArmour ? s.m_armor <= 0f : isShield ? s.m_blockPower <= 0f : dmg > 600f) continue;
                var m = new float[Metrics];
                // Shields and armour record no damage metrics, so their damage medians are 0 and
                // never lift a weapon.
                m[MDmg] = isShield || isArmour ? 0f : dmg;
                m[MDmgL] = isShield || isArmour ? 0f : Combat(s.m_damagesPerLevel);
                m[MDur] = s.m_maxDurability;
                m[MDurL] = s.m_durabilityPerLevel;
                // Armour stores its armour value in the block slots and has no deflection, which
                // is why Block means armour for armour brands.
                m[MBlock] = isArmour ? s.m_armor : s.m_blockPower;
                m[MBlockL] = isArmour ? s.m_armorPerLevel : s.m_blockPowerPerLevel;
                m[MDefl] = isArmour ? 0f : s.m_deflectionForce;
                m[MDeflL] = isArmour ? 0f : s.m_deflectionForcePerLevel;
                R.Rows.Add(new Row
                {
                    Prefab = go.name, Cls = cls, Hands = Hands(s), Bi = Index(BaseBiome(go.name)),
                    S = s, Recipe = recipe, M = m
                });
            }
            for (int bi = 0; bi < Order.Length; bi++)
            {
                R.Cells[bi] = new Dictionary<string, float[]>();
                R.RefRow[bi] = new Dictionary<string, Row>();
                R.Count[bi] = new Dictionary<string, int>();
            }
            var groups = new Dictionary<(string, int), List<Row>>();
            void Put(string cls, Row row)
            {
                if (!groups.TryGetValue((cls, row.Bi), out var list))
                    groups[(cls, row.Bi)] = list = new List<Row>();
                list.Add(row);
            }
            foreach (var row in R.Rows)
            {
                Put(row.Cls, row);
                if (OwnClassOnly(row.Cls)) continue;
                if (row.Hands == "shield") Put("shield:*", row);
                else if (row.Hands == Armour) Put("armour:*", row);
                else { Put("*/" + row.Hands, row); Put("*", row); }
            }
            // Each group gives a per-metric median, its row count and the row nearest its key
            // metric.
            foreach (var g in groups)
            {
                var med = new float[Metrics];
                var rows = PlainOnly(g.Key.Item1, g.Value);
                for (int k = 0; k < Metrics; k++)
                {
                    var v = new List<float>();
                    foreach (var row in rows) v.Add(row.M[k]);
                    med[k] = Median(v);
                }
                R.Cells[g.Key.Item2][g.Key.Item1] = med;
                R.Count[g.Key.Item2][g.Key.Item1] = rows.Count;
                // Shield and armour groups ("shield…", "armour…") pick the nearest row by block or
                // armour; all other groups, including "*", by damage.
                int key = g.Key.Item1.StartsWith("shield") || g.Key.Item1.StartsWith(Armour) ? MBlock : MDmg;
                Row nearest = null;
                // The nearest row is chosen on the filtered rows, so for weapon classes it is a
                // plain body whenever one exists.
                foreach (var row in rows)
                    if (nearest == null || Mathf.Abs(row.M[key] - med[key]) < Mathf.Abs(nearest.M[key] - med[key]))
                        nearest = row;
                R.RefRow[g.Key.Item2][g.Key.Item1] = nearest;
            }
            // The per-metric step curve: the median over classes measured at both adjacent stages
            // of cell(bi) ÷ cell(bi − 1).
            for (int k = 0; k < Metrics; k++)
            {
                R.Curve[k] = new float[Order.Length];
                for (int bi = 1; bi < Order.Length; bi++)
                {
                    var ratios = new List<float>();
                    foreach (var cell in R.Cells[bi])
                    {
                        // Pooled, own-class-only and armour cells are left out, so the curve
                        // follows weapon and shield classes only.
                        if (cell.Key.Contains("*") || OwnClassOnly(cell.Key) || cell.Key.StartsWith(Armour)) continue;
                        // Both values must be positive, so a zero metric never makes a zero or
                        // infinite ratio.
                        if (R.Cells[bi - 1].TryGetValue(cell.Key, out var prev) && prev[k] > 0f && cell.Value[k] > 0f)
                            ratios.Add(cell.Value[k] / prev[k]);
                    }
                    // Example: ratios 1.2, 1.5 and 1.8 give a step of 1.5; with no ratio at a
                    // stage the step is 1, carrying values across unchanged.
                    R.Curve[k][bi] = ratios.Count > 0 ? Median(ratios) : 1f;
                }
            }
            refs = R;
            referenceRecipeCount = db.m_recipes.Count;
            Plugin.Log?.LogInfo($"[Ascend] references: {R.Rows.Count} equipment bases");
            return R;
        }

        /// <summary>A weapon class's median reads its plain bodies only when
        /// it has any; elemental variants would lift it.</summary>
        private static List<Row> PlainOnly(string cls, List<Row> rows)
        {
            // Pooled, shield, armour and own-class-only cells keep every row.
            if (cls.Contains("*") || cls.StartsWith("shield") || cls.StartsWith(Armour) || OwnClassOnly(cls))
                return rows;
            // A weapon class uses only bodies without elemental damage when it has any, so
            // elemental variants do not lift its median.
            var plain = rows.FindAll(r => Elemental(r.S.m_damages) <= 0f);
            return plain.Count > 0 ? plain : rows;
        }

        private static float Elemental(HitData.DamageTypes d) =>
            d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;

        /// <summary>The weapon damage median of a land; kept because
        /// external code reads it. The item itself never carries this number.</summary>
        public static float LandWeaponDamage(Heightmap.Biome land)
        {
            // Reads the pooled "*" weapon median at the land, carried along the curve when it is
            // not measured there; 0 without references.
            var R = Build();
            return R == null ? 0f : Value(R, "*", Index(land), MDmg);
        }

        private static bool Measured(Refs R, string cls)
        {
            // True when the class has a cell at any stage; the unmeasured stages are filled in by
            // Value.
            for (int bi = 0; bi < Order.Length; bi++)
                if (R.Cells[bi].ContainsKey(cls)) return true;
            return false;
        }

        /// <summary>The class a kind's maths use: its own when references of
        /// that class exist, otherwise the pooled class of its hand group.</summary>
        private static string Effective(Refs R, string cls, string hands)
        {
            if (Measured(R, cls)) return cls;
            if (hands == "shield") return "shield:*";
            if (hands == Armour) return "armour:*";
            return Measured(R, "*/" + hands) ? "*/" + hands : "*";
        }

        /// <summary>A class+land metric. Unmeasured at that land, it is
        /// carried up from the nearest lower measured land along the curve
        /// (blended toward a measured land above), else down from the
        /// nearest higher one; 0 when the class is measured nowhere.</summary>
        private static float Value(Refs R, string cls, int bi, int k)
        {
            // A measured cell is returned directly, without curve adjustment.
            if (R.Cells[bi].TryGetValue(cls, out var here)) return here[k];
            // Searches down for the nearest measured lower stage j; its value is carried up by the
            // compounded curve step from j to bi.
            for (int j = bi - 1; j >= 0; j--)
            {
                if (!R.Cells[j].TryGetValue(cls, out var lo)) continue;
                float atSrc = lo[k] * CurveRatio(R, k, j, bi);   // the land's own shape carried on
                for (int up = bi + 1; up < Order.Length; up++)
                {
                    if (!R.Cells[up].TryGetValue(cls, out var hi)) continue;
                    // A non-positive value at either end cannot be blended logarithmically, so the
                    // curve estimate is kept.
                    if (!(lo[k] > 0f && hi[k] > 0f)) break;
                    // Between two measured lands: interpolate by the curve's
                    // shape; where the curve is flat this is the plain blend.
                    float up2 = CurveRatio(R, k, j, up);
                    float upD = CurveRatio(R, k, j, bi);
                    // frac is how far along the curve's growth from j to up the stage bi lies.
                    // Example: steps 1.5, 1.5 and 1.0 from j to up give up2 = 2.25 and upD = 1.5,
                    // so frac = ln 1.5 / ln 2.25 = 0.5, and lo 40 with hi 90 gives 40 ×
                    // (90/40)^0.5 = 60.
                    float frac = up2 > 1.0001f && upD > 0f
                        ? Mathf.Clamp01(Mathf.Log(upD) / Mathf.Log(up2))
                        : (float)(bi - j) / (up - j);
                    // The result always lies between the two measured values, since frac is
                    // clamped to 0..1.
                    atSrc = lo[k] * Mathf.Pow(hi[k] / lo[k], frac);
                    break;
                }
                return atSrc;
            }
            // Only measured above: step down along the curve.
            for (int up = bi + 1; up < Order.Length; up++)
            {
                if (!R.Cells[up].TryGetValue(cls, out var hi)) continue;
                float d = hi[k];
                // Divides by each step from up down to bi + 1, with each step held at least 0.01
                // so a zero never divides. Example: 90 at stage 3 with steps 1.5 (stage 3) and 1.2
                // (stage 2) gives 50 at stage 1.
                for (int x = up; x > bi; x--) d /= Mathf.Max(0.01f, R.Curve[k][x]);
                return d;
            }
            // The class is measured nowhere; callers treat 0 as no reference.
            return 0f;
        }

        /// <summary>The reference body for a class and land: the row closest
        /// to the wanted metric, preferring the given crafting station.</summary>
        private static Row RefFor(Refs R, string cls, string hands, int bi, float want, string station = null)
        {
            // Nearness is judged by damage for weapons and by block (armour for armour) for
            // shields and armour.
            string g = Group(hands);
            int k = g == "weapon" ? MDmg : MBlock;
            if (!cls.Contains("*"))
            {
                // Among a class's bodies at a land, prefer the recipe's own
                // station, then the one nearest the wanted value.
                Row station_fit = null; bool have_station = false;
                // For a named class, the first row matching the station wins over any earlier
                // non-matching one; among rows equal on station, the nearest to want wins.
                foreach (var row in R.Rows) if (row.Bi == bi && row.Cls == cls)
                {
                    bool here = station != null
                        && row.Recipe?.m_craftingStation != null
                        && row.Recipe.m_craftingStation.m_name == station;
                    if (station_fit == null
                        || (here && !have_station)
                        || (here == have_station
                            && Mathf.Abs(row.M[k] - want) < Mathf.Abs(station_fit.M[k] - want)))
                    { station_fit = row; have_station = here; }
                }
                if (station_fit != null) return station_fit;
            }
            // Pooled classes, or named classes with no body at that stage, fall back to the row
            // nearest the median.
            if (R.RefRow[bi].TryGetValue(cls, out var r)) return r;
            // Otherwise any body of the same group at that land, same hands
            // first; tools and magic shields only stand in for their own class.
            Row best = null;
            // Stage 0 looks for the same hands and stage 1 for any hands in the group. Tool and
            // magic-shield rows only qualify for their own class.
            for (int stage = 0; stage < 2; stage++)
            {
                foreach (var row in R.Rows) if (row.Bi == bi && Group(row.Hands) == g
                    && (!Tool(row.Cls) && row.Cls != MagicShieldClass || row.Cls == cls)
                    && (stage != 0 || row.Hands == hands))
                {
                    if (best == null || Mathf.Abs(row.M[k] - want) < Mathf.Abs(best.M[k] - want)) best = row;
                }
                if (best != null) return best;
            }
            // Null when no body of the group exists at that land; callers then store or return no
            // reference prefab.
            return null;
        }

        private static bool Jewellery(ItemDrop.ItemData it) => LevelOnlyKind(it);

        /// <summary>
        /// Any eligible item without a reference class counts as level-only, including jewellery;
        /// Jewellery and this method are the same test.
        /// </summary>
        private static bool LevelOnlyKind(ItemDrop.ItemData it) =>
            Eligible(it) && ClassOf(it.m_shared, it.m_dropPrefab.name) == null;

        /// <summary>Equipment a brand may be offered on.</summary>
        private static bool Eligible(ItemDrop.ItemData it) =>
            it?.m_dropPrefab != null && it.m_shared != null && it.IsEquipable()
            && Rarity.CanHave(it) && !Jewels.Is(it) && !Runes.IsCurrency(it);

        /// <summary>Whether an item may take this brand: an eligible item
        /// still below its land, carrying no ascension of its own.</summary>
        public static bool CanApply(string essence, ItemDrop.ItemData it, out string why)
        {
            why = null;
            // Checks run in a fixed order, so the first failed rule decides the message shown.
            if (!Targets.TryGetValue(essence ?? "", out var target))
            { why = L.Id("rune.why.target", "This rune cannot be used on that item"); return false; }
            if (!Eligible(it))
            { why = L.Id("ascend.why.kind", "Only equipment can ascend"); return false; }
            if (ItemLock.Legendary(it))
            { why = ItemLock.Why(it); return false; }
            var prior = Of(it);
            // Any existing brand refuses, even one whose string no longer decodes, so an item
            // carries only one brand.
            if (prior != null || Has(it))
            {
                why = string.Format(L.Id("ascend.why.once", "This item has already ascended ({0}) - one brand per item"),
                    BiomeName(prior != null ? prior.Biome : target));
                return false;
            }
            // Compares the item's current land, brand included, with the target, so the ingredient
            // is never spent on an item already at or past that land.
            var own = BiomeOf(it);
            if (Index(own) >= Index(target))
            {
                why = string.Format(L.Id("ascend.why.tier", "This item is already of {0} or later - the brand only raises to {1}"),
                    BiomeName(own), BiomeName(target));
                return false;
            }
            return true;
        }

        public static bool Apply(string essence, ItemDrop.ItemData it, out string why)
        {
            // Refused brands return before anything is built or written.
            if (!CanApply(essence, it, out why)) return false;
            // Jewellery only takes the land's level; everything else gets a
            // full kit measured from the references.
            var R = Jewellery(it) ? null : Build();
            if (!Jewellery(it) && (R == null || R.Rows.Count == 0))
            { why = L.Id("ascend.why.no-reference", "No reference weapons are known yet"); return false; }
            var data = Jewellery(it) ? new Data { Essence = essence, Biome = Targets[essence], LevelOnly = true }
                : Compute(essence, Targets[essence], it, R, Index(BiomeOf(it)), Mathf.Max(0, it.m_quality - 1));
            if (data == null)
            { why = L.Id("ascend.why.no-reference", "No reference weapons are known yet"); return false; }
            // Takes the durability fraction before the brand is written, because GetMaxDurability
            // afterwards returns the brand's durability through the patch.
            float frac = it.m_shared.m_useDurability ? it.GetDurabilityPercentage() : 1f;
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            it.m_customData[Key] = Encode(data);
            // A full kit resets quality to 1, since its base already includes the earlier levels;
            // level-only brands keep quality.
            if (!data.LevelOnly) it.m_quality = 1;
            if (!data.LevelOnly && it.m_shared.m_useDurability)
                it.m_durability = frac * it.GetMaxDurability();
            // The envelope's level is the same fact as the brand's land:
            // one rung, one number, everywhere it is read.
            var env = GearEnvelope.Of(it);
            if (env != null)
            {
                // Decoding its own encoding gives a separate envelope copy, which is raised and
                // then written back to the item.
                var tight = GearEnvelope.Decode(env.Encode());
                // The envelope level never drops; it only rises to the brand's land level.
                tight.ItemLevel = Mathf.Max(tight.ItemLevel, BiomeLevels.Of(data.Biome));
                tight.Write(it);
            }
            // Affixes computed from the old stats are invalidated so they are read again with the
            // new body.
            ItemAffixes.Invalidate(it);
            if (data.LevelOnly)
                Plugin.Log?.LogInfo($"[Ascend] {it.m_dropPrefab.name} -> {data.Biome} by {essence}: item level only; saved properties and quality retained");
            else Plugin.Log?.LogInfo($"[Ascend] {it.m_dropPrefab.name} -> {data.Biome} by {essence}: ref {data.Ref}, damage {Combat(it.m_shared.m_damages):0.#} -> {Combat(data.D):0.#}"
                + $" (+{Combat(data.DL):0.#}/lvl), durability {data.Dur:0} (+{data.DurL:0}), block {data.Block:0.#} (+{data.BlockL:0.#})");
            return true;
        }

        /// <summary>The compounded step between two lands, in this metric.</summary>
        private static float CurveRatio(Refs R, int k, int src, int dst)
        {
            // Product of the curve steps from src + 1 to dst. Example: steps 1.2 and 1.5 give 1.8
            // from stage 0 to 2; dst at or below src gives 1.
            float p = 1f;
            for (int x = src + 1; x <= dst; x++) p *= R.Curve[k][x];
            return p;
        }

        /// <summary>The brand's kit for an item. <paramref name="src"/> is
        /// the land it rises from, <paramref name="up"/> the quality levels
        /// it already has.</summary>
        private static Data Compute(string essence, Heightmap.Biome target, ItemDrop.ItemData it, Refs R, int src, int up)
        {
            // Returns null for classless items; otherwise it always returns a full kit that starts
            // from the item's own values, with every branch below only raising them.
            var s = it.m_shared;
            string prefab = it.m_dropPrefab.name;
            string cls = ClassOf(s, prefab);
            string hands = Hands(s);
            if (cls == null) return null;
            int tgt = Index(target);
            // eff is the class whose medians are read: the item's own when it is measured, else
            // the pooled class of its hand group.
            string eff = Effective(R, cls, hands);
            bool armour = hands == Armour;
            bool shield = hands == "shield" || armour;
            // What the item itself reads, roll included.
            var D = ScaleCombat(s.m_damages, ItemBaseRolls.Damage(it));
            var DL = ScaleCombat(s.m_damagesPerLevel, ItemBaseRolls.DamagePerLevel(it));
            var d = new Data
            {
                Essence = essence, Biome = target, D = D, DL = DL,
                Dur = s.m_maxDurability, DurL = s.m_durabilityPerLevel,
                Block = armour ? s.m_armor : s.m_blockPower,
                BlockL = armour ? s.m_armorPerLevel : s.m_blockPowerPerLevel,
                Defl = armour ? 0f : s.m_deflectionForce,
                DeflL = armour ? 0f : s.m_deflectionForcePerLevel,
            };
            // noClass holds when even the pooled class has no cell, so no median can be read.
            bool noClass = !Measured(R, eff);
            // Summoning staves skip every damage, block and deflection branch; only durability,
            // level folding and tool damage apply.
            if (cls != Summon)                       // the signet shares the item's damage
            {
                // Bodies flagged for one-handed ascension read the pooled one-handed medians
                // whatever their own kind.
                if (!shield && ItemBaseRolls.OneHandedAscension(it))
                {
                    // A one-handed body ascending off its own roll reads the
                    // pooled one-handed class, whatever kind it is.
                    eff = "*/1h";
                    float floor = Value(R, eff, tgt, MDmg), perLevel = Value(R, eff, tgt, MDmgL);
                    // The floor is the largest median from the item's own land up to the target,
                    // so a dip in the medians never lowers it.
                    for (int bi = src; bi < tgt; bi++) floor = Mathf.Max(floor, Value(R, eff, bi, MDmg));
                    float own = Combat(D), ownL = Combat(DL);
                    // Example: own damage 50 with floor 70 scales by 1.4; own 80 with floor 70
                    // rises to 84 through MinRaise.
                    floor = Mathf.Max(floor, own * MinRaise);
                    if (own > 0f && floor > own) d.D = ScaleCombat(D, floor / own);
                    // Per-level growth is set to the pooled target median, which may lower as well
                    // as raise it. A body with no growth of its own takes that median in the shape
                    // of its raised base.
                    if (ownL > 0f) d.DL = ScaleCombat(DL, perLevel / ownL);
                    else if (Combat(d.D) > 0f) d.DL = ScaleCombat(d.D, perLevel / Combat(d.D));
                }
                else if (!shield && (CurveOnly(cls) || noClass))
                {
                    // The body's own shape, carried by the curve's step from
                    // its land to the target (the largest step on the way).
                    float transfer = CurveRatio(R, MDmg, src, tgt);
                    for (int x = src + 1; x < tgt; x++)
                        transfer = Mathf.Max(transfer, CurveRatio(R, MDmg, src, x));
                    // Multiplies by the item's ascension roll, never going below 1, so this branch
                    // only raises.
                    transfer = Mathf.Max(1f, transfer * ItemBaseRolls.Ascension(it));
                    if (transfer > 1f) { d.D = ScaleCombat(d.D, transfer); d.DL = ScaleCombat(d.DL, transfer); }
                }
                else if (!shield)
                {
                    var ownA = Combat(D);
                    float floor = Value(R, eff, tgt, MDmg);
                    // Same floor as the one-handed branch, but read from the item's effective
                    // class.
                    for (int bi = src; bi < tgt; bi++) floor = Mathf.Max(floor, Value(R, eff, bi, MDmg));
                    floor = Mathf.Max(floor, ownA * MinRaise);
                    if (ownA > 0f && floor > ownA) d.D = ScaleCombat(D, floor / ownA);
                    var ownL = Combat(DL); float perLevel = Value(R, eff, tgt, MDmgL);
                    // Per-level growth is raised only when the class's largest median from the own
                    // land to the target exceeds the item's own.
                    for (int bi = src; bi < tgt; bi++) perLevel = Mathf.Max(perLevel, Value(R, eff, bi, MDmgL));
                    if (perLevel > ownL)
                    {
                        if (ownL > 0f) d.DL = ScaleCombat(DL, perLevel / ownL);
                        else if (Combat(d.D) > 0f)
                        {
                            // No combat growth of its own: take the class's
                            // per-level rate in the shape of the raised body,
                            // keeping the item's own chop and pickaxe growth.
                            var dps = s.m_damagesPerLevel; d.DL = ScaleCombat(d.D, perLevel / Combat(d.D));
                            d.DL.m_chop = dps.m_chop; d.DL.m_pickaxe = dps.m_pickaxe;
                        }
                    }
                }
                else if (noClass)            // unmeasured shields: carried by development
                {
                    // Unmeasured shields scale block and deflection by the block and deflection
                    // curves, and only when the step is above 1.
                    float rb = CurveRatio(R, MBlock, src, tgt);
                    float rd = CurveRatio(R, MDefl, src, tgt);
                    if (rb > 1f) { d.Block *= rb; d.BlockL *= rb; }
                    if (rd > 1f) { d.Defl *= rd; d.DeflL *= rd; }
                }
                else
                {
                    // Measured shields and armour look first at the median of their class at the
                    // target made at the same station; −1 from SameStation means none.
                    string station = StationOf(prefab);
                    // Measured shields and armour: the same station's median at
                    // the target when there is one, else the class value, and
                    // at least the class's per-land step over the own value.
                    float rb = ClassStep(R, eff, MBlock, src, tgt);
                    float sameB = SameStation(R, eff, tgt, station, MBlock);
                    float sameL = SameStation(R, eff, tgt, station, MBlockL);
                    if (sameB < 0f) sameB = Value(R, eff, tgt, MBlock);
                    if (sameL < 0f) sameL = Value(R, eff, tgt, MBlockL);
                    // Block becomes the largest of the own value, the target median and the own
                    // value times the class step. Example: own 40, median 55, step 1.5 give 60.
                    d.Block = Mathf.Max(d.Block, Mathf.Max(sameB, d.Block * rb));
                    d.BlockL = Mathf.Max(d.BlockL, Mathf.Max(sameL, d.BlockL * rb));
                    // Deflection only rises to the class's target median. For armour both sides
                    // are 0, since armour rows store no deflection.
                    d.Defl = Mathf.Max(d.Defl, Value(R, eff, tgt, MDefl));
                    d.DeflL = Mathf.Max(d.DeflL, Value(R, eff, tgt, MDeflL));
                }
            }
            // Durability only rises to the target median; items that do not use durability keep
            // their own values.
            if (s.m_useDurability)
            {
                d.Dur = Mathf.Max(d.Dur, Value(R, eff, tgt, MDur));
                d.DurL = Mathf.Max(d.DurL, Value(R, eff, tgt, MDurL));
            }
            // The brand resets quality to 1, so the levels already risen are
            // folded into the base: a piece never drops when it is branded.
            if (up > 0)
            {
                if (!shield && cls != Summon)
                {
                    // Example: own damage 40 with growth 5 at three risen levels needs 55. A
                    // raised body of 50 scales by 1.1, while one of 60 stays unchanged.
                    var need = Combat(D) + Combat(DL) * up;
                    var have = Combat(d.D);
                    if (have > 0f && need > have) d.D = ScaleCombat(d.D, need / have);
                }
                // Armour and shields keep at least their own value at the risen quality;
                // durability gets the same floor below.
                if (armour) d.Block = Mathf.Max(d.Block, s.m_armor + s.m_armorPerLevel * up);
                else if (shield)
                {
                    d.Block = Mathf.Max(d.Block, s.m_blockPower + s.m_blockPowerPerLevel * up);
                    d.Defl = Mathf.Max(d.Defl, s.m_deflectionForce + s.m_deflectionForcePerLevel * up);
                }
                if (s.m_useDurability) d.Dur = Mathf.Max(d.Dur, s.m_maxDurability + s.m_durabilityPerLevel * up);
            }
            // Chop and pickaxe stay the item's own, roll and risen levels included.
            float myDmg = ItemBaseRolls.Damage(it), myDmgL = ItemBaseRolls.DamagePerLevel(it);
            // Chop and pickaxe are written last, because every scaling above left them out; they
            // carry the item's own roll and its risen levels.
            d.D.m_chop = s.m_damages.m_chop * myDmg + s.m_damagesPerLevel.m_chop * myDmgL * up;
            d.D.m_pickaxe = s.m_damages.m_pickaxe * myDmg + s.m_damagesPerLevel.m_pickaxe * myDmgL * up;
            d.DL.m_chop = s.m_damagesPerLevel.m_chop * myDmgL;
            d.DL.m_pickaxe = s.m_damagesPerLevel.m_pickaxe * myDmgL;
            // The reference prefab is the body nearest the raised damage (or block), preferring
            // the item's own station; null when no body exists.
            d.Ref = RefFor(R, eff, hands, tgt, shield ? d.Block : Combat(d.D), StationOf(prefab))?.Prefab;
            return d;
        }

        /// <summary>The median of a class's bodies at a land made at one
        /// crafting station; -1 when there are none or the class is pooled.</summary>
        private static float SameStation(Refs R, string cls, int bi, string station, int k)
        {
            // Pooled classes and items with no station return −1, so callers fall back to the
            // class value.
            if (station == null || cls.Contains("*")) return -1f;
            var v = new List<float>();
            foreach (var row in R.Rows)
                if (row.Bi == bi && row.Cls == cls && row.Recipe?.m_craftingStation != null
                    && row.Recipe.m_craftingStation.m_name == station) v.Add(row.M[k]);
            return v.Count > 0 ? Median(v) : -1f;
        }

        /// <summary>The per-land development step of a class: its geometric
        /// growth between its lowest and highest measured lands. 1 with
        /// under two measured lands or no growth.</summary>
        private static float ClassStep(Refs R, string cls, int k, int src, int dst)
        {
            // Geometric per-land growth between the lowest and highest stages where the class
            // metric is positive. Example: 30 at stage 1 and 120 at stage 3 give 4^(1/2) = 2.
            if (dst <= src) return 1f;
            int low = -1, high = -1;
            for (int bi = 0; bi < Order.Length; bi++)
                if (R.Cells[bi].TryGetValue(cls, out var v) && v[k] > 0f) { if (low < 0) low = bi; high = bi; }
            // Fewer than two measured stages, or no growth, gives a step of 1, so callers fall
            // back to the own value.
            if (low < 0 || high <= low) return 1f;
            var total = R.Cells[high][cls][k] / R.Cells[low][cls][k];
            return total > 1f ? Mathf.Pow(total, 1f / (high - low)) : 1f;
        }

        /// <summary>A shield's finished block line only: its reference value, its
        /// own per-land development step, and whether the measured reference
        /// came from the same station as the finished piece. Nothing is
        /// stored or altered.</summary>
        public static bool BlockTarget(ItemDrop.ItemData it, Heightmap.Biome b, out float target, out float step, out bool sameStation)
        {
            // Outputs start at no target and a step of 1, so a false return leaves neutral values.
            target = 0f; step = 1f; sameStation = false;
            var R = Build();
            if (R == null || it?.m_dropPrefab == null) return false;
            string prefab = it.m_dropPrefab.name;
            string cls = ClassOf(it.m_shared, prefab);
            string hands = Hands(it.m_shared);
            // Weapons return false: only shields and armour have a block line.
            if (cls == null || Group(hands) == "weapon") return false;
            string eff = Effective(R, cls, hands);
            var tgt = Index(b);
            target = SameStation(R, eff, tgt, StationOf(prefab), MBlock);
            sameStation = target >= 0f;
            if (!sameStation) target = Value(R, eff, tgt, MBlock);
            // The step is read from the item's current land, brand included, to the asked land.
            step = ClassStep(R, eff, MBlock, Index(BiomeOf(it)), tgt);
            return true;
        }

        /// <summary>The crafting station a finished piece is held to.</summary>
        private static string StationOf(string prefab)
        {
            var r = RecipeOf(prefab);
            return r?.m_craftingStation != null ? r.m_craftingStation.m_name : null;
        }

        /// <summary>The reference body the current measurements name for a
        /// branded item; null for level-only brands.</summary>
        private static string RefNow(ItemDrop.ItemData it, Data d)
        {
            var R = Build();
            // Level-only brands have no reference, so upgrades fall back to the stored Ref or to
            // none.
            if (R == null || d == null || d.LevelOnly || it?.m_dropPrefab == null) return null;
            string prefab = it.m_dropPrefab.name;
            string cls = ClassOf(it.m_shared, prefab);
            string hands = Hands(it.m_shared);
            if (cls == null) return null;
            string eff = Effective(R, cls, hands);
            bool shield = hands == "shield" || hands == Armour;
            // Mirrors Compute's class choice, one-handed override included, so the named body
            // matches the kit's own maths.
            if (!shield && ItemBaseRolls.OneHandedAscension(it)) eff = "*/1h";
            return RefFor(R, eff, hands, Index(d.Biome), shield ? d.Block : Combat(d.D), StationOf(prefab))?.Prefab;
        }

        /// <summary>The body to craft an ascended copy from: the one the
        /// current measurements name, else the brand's own.</summary>
        public static string UpgradeRef(ItemDrop.ItemData it)
        {
            var d = Of(it);
            // Current measurements win, so a rebuilt table can move the upgrade recipe to a newer
            // body; the stored Ref is used when none is found.
            return d != null ? RefNow(it, d) ?? d.Ref : null;
        }

        /// <summary>Audit: every reference weapon body branded to each higher
        /// land, compared at q1 and at top quality against that class's
        /// damage line; the worst ratios, and the lines worst first.</summary>
        public static bool Audit(out float worstQ1, out float worstTop, List<string> lines)
        {
            // Ratios start at 0 and only grow; the result is false only when no reference table
            // exists.
            worstQ1 = worstTop = 0f;
            var R = Build(); if (R == null) return false;
            var worst = new List<(float, string)>();
            foreach (var row in R.Rows)
            {
                // Shields and armour develop via block/armour curves; the
                // damage figure below means nothing for them.
                if (row.Hands == "shield" || row.Hands == Armour || OwnClassOnly(row.Cls)) continue;
                var go = R.Db.GetItemPrefab(row.Prefab);
                var item = go != null ? go.GetComponent<ItemDrop>() : null;
                if (item == null) continue;
                // Audits a fresh quality-1 clone with empty custom data, so no brand or stored
                // level of the prefab's own item affects the result.
                var ghost = item.m_itemData.Clone();
                ghost.m_dropPrefab = go; ghost.m_quality = 1; ghost.m_customData = new Dictionary<string, string>();
                if (ItemBaseRolls.OneHandedAscension(ghost))
                    continue;   // off the class curve by its own roll
                string eff = Effective(R, row.Cls, row.Hands);
                // q is the number of levels above 1 at the body's maximum quality, for example 3
                // for a maximum quality of 4.
                int q = Mathf.Max(1, row.S.m_maxQuality) - 1;
                float own = Combat(row.S.m_damages), ownL = Combat(row.S.m_damagesPerLevel);
                foreach (var brand in Targets)
                {
                    int bi = Index(brand.Value);
                    if (bi <= row.Bi) continue;
                    var j = Compute(brand.Key, brand.Value, ghost, R, row.Bi, 0);
                    if (j == null || j.LevelOnly) continue;
                    float floor = 0f, grow = 0f;
                    // floor and grow are the highest class damage and growth medians from the
                    // body's own land up to the brand's land, the same floor Compute raises to.
                    for (int x = row.Bi; x <= bi; x++) { floor = Mathf.Max(floor, Value(R, eff, x, MDmg)); grow = Mathf.Max(grow, Value(R, eff, x, MDmgL)); }
                    if (floor <= 0f) continue;
                    float r0 = Combat(j.D), r10 = r0 + Combat(j.DL) * q;
                    float line = floor + grow * q;
                    // The top-quality line is held at least 1, so the ratio never divides by zero.
                    float ratio0 = r0 / floor, ratio10 = r10 / Mathf.Max(1f, line);
                    // A body whose own damage already meets the line counts as 1; otherwise its
                    // branded ratio is used.
                    worstQ1 = Mathf.Max(worstQ1, own >= floor ? 1f : ratio0);
                    worstTop = Mathf.Max(worstTop, own + ownL * q >= line ? 1f : ratio10);
                    worst.Add((Mathf.Max(ratio0, ratio10),
                        $"{row.Prefab} {Order[row.Bi]} -> {brand.Value}: q1 {r0:0.#} / analogue {floor:0.#} (x{ratio0:0.00}), q{q + 1} {r10:0.#} / {line:0.#} (x{ratio10:0.00}), own {own:0.#}"));
                }
            }
            // Sorts descending by each entry's larger ratio, so the lines come out highest first.
            worst.Sort((a, b) => b.Item1.CompareTo(a.Item1));
            foreach (var w in worst) lines?.Add(w.Item2);
            return true;
        }

        /// <summary>The stat kit an item would copy from a land's reference
        /// body: its damage and block. Returns false when the item has no
        /// reference class.</summary>
        public static bool Reference(ItemDrop.ItemData it, Heightmap.Biome b, out float dmg, out float block, out string refPrefab)
        {
            // Outputs start at zero, so a false return leaves no reference.
            dmg = block = 0f; refPrefab = null;
            var R = Build();
            if (R == null || it?.m_dropPrefab == null) return false;
            string cls = ClassOf(it.m_shared, it.m_dropPrefab.name);
            string hands = Hands(it.m_shared);
            if (cls == null) return false;
            string eff = Effective(R, cls, hands);
            int bi = Index(b);
            dmg = Value(R, eff, bi, MDmg);
            block = Value(R, eff, bi, MBlock);
            // Picks the nearest body without a station preference, by block for shields and
            // armour, else by damage.
            refPrefab = RefFor(R, eff, hands, bi, Group(hands) != "weapon" ? block : dmg, null)?.Prefab;
            return true;
        }

        /// <summary>The class damage and per-level growth for an item at a
        /// land; false when there is no damage reference.</summary>
        internal static bool ReferenceDamage(ItemDrop.ItemData it, Heightmap.Biome biome, out float damage, out float growth)
        {
            // Unlike Reference, this reads damage only and returns false when the class damage
            // median is zero.
            damage = growth = 0f;
            var R = Build(); if (R == null || it?.m_dropPrefab == null) return false;
            string cls = ClassOf(it.m_shared, it.m_dropPrefab.name);
            if (cls == null) return false;
            string hands = Hands(it.m_shared);
            string effective = Effective(R, cls, hands);
            int bi = Index(biome);
            damage = Value(R, effective, bi, MDmg); growth = Value(R, effective, bi, MDmgL);
            return damage > 0f;
        }

        public static float CombatDamage(HitData.DamageTypes d) => Combat(d);

        public static bool Preview(string essence, ItemDrop.ItemData it, out float dmg, out float block, out bool curve)
        {
            // Outputs start empty, so a false return shows no preview.
            dmg = block = 0f; curve = false;
            var R = Build();
            if (R == null || !Targets.ContainsKey(essence ?? "") || it?.m_dropPrefab == null) return false;
            // Runs the same computation as Apply with the same source land and risen levels, but
            // stores nothing.
            var d = Compute(essence, Targets[essence], it, R, Index(BiomeOf(it)), Mathf.Max(0, it.m_quality - 1));
            if (d == null) return false;
            string cls = ClassOf(it.m_shared, it.m_dropPrefab.name);
            // No class measurement, or a curve-only class: the body was
            // carried along the general curve rather than fitted to a class.
            curve = !ItemBaseRolls.OneHandedAscension(it) && (CurveOnly(cls) || !Measured(R, Effective(R, cls, Hands(it.m_shared))));
            dmg = Combat(d.D); block = d.Block;
            return true;
        }

        /// <summary>The "ascended" line for the drawn tooltip.</summary>
        public static string Line(ItemDrop.ItemData it)
        {
            var d = Of(it);
            // Null for unbranded items; the brand's ingredient is named by its localized item
            // name.
            return d == null ? null : string.Format(L.Id("ascend.line", "Ascended: {0} ({1})"), BiomeName(d.Biome), ItemName(d.Essence));
        }

        /// <summary>The ascended line plus the damage before it, when it moved.</summary>
        public static string Result(ItemDrop.ItemData it, float damageBefore)
        {
            string line = Line(it);
            var d = Of(it);
            // The damage line is only added for full kits on non-armour items with a positive
            // damage before.
            if (line == null || d == null || d.LevelOnly || IsArmour(it) || damageBefore <= 0f) return line;
            // GetDamage goes through the damage patch, so after is the branded value.
            float after = Combat(it.GetDamage());
            return after > 0f ? line + "\n" + string.Format(L.Id("ascend.damage", "Damage {0:0} -> {1:0}"), damageBefore, after) : line;
        }

        /// <summary>The brand's own reading, for the recipe tooltip.</summary>
        public static string ActionText(string essence) => ActionText(essence, BiomeName);

        /// <summary>The same reading with the land named by the caller.</summary>
        public static string ActionText(string essence, Func<Heightmap.Biome, string> name)
        {
            // Null for a name that is not a brand.
            if (!Targets.TryGetValue(essence ?? "", out var b)) return null;
            string text = string.Format(L.Id("ascend.action-item", "Ascends an item to {0}. Damage, block and armour always rise: to that land's items (armour and shields: made at the same station); armour and shields at least by the step between lands"), name.Invoke(b));
            // The altar sentence is added only when the brand also has an altar land above the
            // first stage.
            return !BiomeAscension.Brands.TryGetValue(essence, out var altar) || Index(altar) <= 0 ? text
                : $"{text}. {string.Format(L.Id("ascend.action-biome", "Offered at an Altar of Power, ascends an earlier biome to the level of {0}"), name.Invoke(altar))}";
        }

        /// <summary>Durability at a quality under the brand's own per-level
        /// growth, so the "after" column carries the source's growth too.</summary>
        public static float PlainDurability(ItemDrop.ItemData it, int quality)
        {
            var d = Of(it); var s = it.m_shared;
            // Unbranded and level-only items use the prefab's own durability line.
            if (d == null || d.LevelOnly) return s.m_maxDurability + s.m_durabilityPerLevel * Mathf.Max(0, quality - 1);
            // Example: Dur 400 and DurL 50 at quality 3 give 500.
            return d.Dur + d.DurL * Mathf.Max(0, quality - 1);
        }

        /// <summary>
        /// True only for the four armour item types; such items keep their brand value in Block.
        /// </summary>
        private static bool IsArmour(ItemDrop.ItemData it) => it?.m_shared != null && Hands(it.m_shared) == Armour;

        /// <summary>The recipe an ascended item upgrades with: a clone of its
        /// reference body's recipe that crafts the item itself.</summary>
        public static Recipe UpgradeRecipe(ItemDrop.ItemData it)
        {
            var d = Of(it);
            if (d?.Ref == null || it.m_dropPrefab == null || ObjectDB.instance == null) return null;
            // A new ObjectDB makes every cached clone stale, so both caches are cleared before any
            // lookup.
            if (!ReferenceEquals(cloneDb, ObjectDB.instance)) { clones.Clear(); cloneSet.Clear(); cloneDb = ObjectDB.instance; }
            string refPrefab = RefNow(it, d) ?? d.Ref;
            // Clones are keyed by item prefab and reference prefab, so every item of one prefab
            // branded toward the same body shares one clone.
            var key = (it.m_dropPrefab.name, refPrefab);
            // A null answer is cached too, so a missing reference recipe is not looked up again
            // until the ObjectDB changes.
            if (clones.TryGetValue(key, out var hit)) return hit;
            var r = RecipeOf(refPrefab);
            var target = it.m_dropPrefab.GetComponent<ItemDrop>();
            Recipe clone = null;
            if (r != null && target != null)
            {
                // The clone keeps the reference recipe's station, station level and ingredients,
                // but crafts the branded item itself, one at a time and always enabled.
                clone = UnityEngine.Object.Instantiate(r);
                clone.name = "PT_Ascend_" + key.Item1 + "_" + key.Item2;
                clone.m_item = target; clone.m_amount = 1; clone.m_enabled = true;
                cloneSet.Add(clone);
            }
            clones[key] = clone;
            return clone;
        }

        /// <summary>Marks every recipe the brands create.</summary>
        private static readonly HashSet<Recipe> cloneSet = new HashSet<Recipe>();

        /// <summary>
        /// Private InventoryGui.InCraftTab, read by reflection; null when the method is not found,
        /// which turns the list prefix off.
        /// </summary>
        private static readonly System.Reflection.MethodInfo inCraftTab =
            AccessTools.Method(typeof(InventoryGui), "InCraftTab");

        /// <summary>The upgrade-list pairing rule. During disassembly a clone
        /// is a phantom (its drop would vanish the item), so it never shows;
        /// otherwise an ascended item pairs only with its own clone.</summary>
        public static bool Pairs(Recipe recipe, ItemDrop.ItemData item)
        {
            // During salvage, or with no item, only brand clones are rejected.
            if (CraftSalvage.Salvaging || item == null) return !IsUpgradeClone(recipe);
            var mine = UpgradeRecipe(item);
            // A branded item pairs with its own clone only; an item without a clone pairs with
            // every recipe except clones.
            return mine != null ? ReferenceEquals(recipe, mine) : !IsUpgradeClone(recipe);
        }

        /// <summary>Whether a recipe is one the brands created.</summary>
        public static bool IsUpgradeClone(Recipe r) =>
            r != null && cloneSet.Contains(r);

        /// <summary>
        /// Clone cache keyed by (item prefab, reference prefab); it holds null entries for pairs
        /// that have no clone.
        /// </summary>
        private static readonly Dictionary<(string, string), Recipe> clones =
            new Dictionary<(string, string), Recipe>();
        /// <summary>
        /// ObjectDB the clone cache belongs to.
        /// </summary>
        private static ObjectDB cloneDb;

        /// <summary>Upgrade list: the ascended item's upgrade recipe appears
        /// whenever its reference station is the current one.</summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList))]
        private static class UpgradeList
        {
            /// <summary>
            /// Runs before other prefixes, so the added clones are in the list that every later
            /// patch and the base method read.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(InventoryGui __instance, List<Recipe> recipes)
            {
                // Only acts in the upgrade tab, not while salvaging, and not when the InCraftTab
                // method could not be found.
                if (CraftSalvage.Salvaging || recipes == null || inCraftTab == null || (bool)inCraftTab.Invoke(__instance, null)) return;
                var player = Player.m_localPlayer;
                var station = player?.GetCurrentCraftingStation();
                if (station == null || station.m_upgrader) return;   // repair mode shows item repairs only
                // Only branded items in the local player's inventory add clones, and only when the
                // clone is made at the current station, matched by station name.
                foreach (var item in player.GetInventory().GetAllItems())
                {
                    if (!Has(item)) continue;
                    var clone = UpgradeRecipe(item);
                    if (clone?.m_craftingStation == null || clone.m_craftingStation.m_name != station.m_name) continue;
                    // Each clone is added once, even when several items share it.
                    if (!recipes.Contains(clone)) recipes.Add(clone);
                }
            }
        }

        /// <summary>Vanilla adds one row per recipe regardless of the item.</summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.AddRecipeToList))]
        private static class UpgradeRow
        {
            /// <summary>
            /// Returning false skips the base method, so rows that do not pair are never created.
            /// </summary>
            private static bool Prefix(Recipe recipe, ItemDrop.ItemData item) => Pairs(recipe, item);
        }

        /// <summary>Refresh cleanup: drop every listed row, vanilla or
        /// SeneaLUI's, that does not pair an item with its own recipe. A
        /// reflection miss degrades cleanly.</summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList))]
        private static class UpgradeListClean
        {
            private static System.Reflection.FieldInfo talmevik;
            private static bool looked;

            /// <summary>
            /// Runs after every other postfix, so rows added by any of them are filtered too.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(InventoryGui __instance)
            {
                try
                {
                    var list = __instance.m_availableRecipes;
                    if (list == null) return;
                    // Walks backwards so RemoveAt does not shift rows still to be visited; a
                    // removed row's UI element is destroyed with it.
                    for (int i = list.Count - 1; i >= 0; i--)
                        if (!Pairs(list[i].Recipe, list[i].ItemData))
                        {
                            if (list[i].InterfaceElement != null) UnityEngine.Object.Destroy(list[i].InterfaceElement);
                            list.RemoveAt(i);
                        }
                    // The reflective lookup runs once; a null field afterwards simply skips the
                    // second list.
                    if (!looked)
                    {
                        looked = true;
                        // Reads the static Entries list of another UI's craft-state type by name,
                        // when that type is loaded.
                        talmevik = AccessTools.Field(AccessTools.TypeByName("SeneaLUI.Inv.CraftState"), "Entries");
                    }
                    if (talmevik?.GetValue(null) is System.Collections.IList entries)
                        for (int i = entries.Count - 1; i >= 0; i--)
                        {
                            var e = entries[i]; if (e == null) continue;
                            var tr = HarmonyLib.Traverse.Create(e);
                            // Each entry's Recipe and Item fields are read through Traverse and
                            // paired by the same rule as the base list.
                            if (!Pairs(tr.Field("Recipe").GetValue<Recipe>(), tr.Field("Item").GetValue<ItemDrop.ItemData>()))
                                entries.RemoveAt(i);
                        }
                }
                catch (Exception e) { Guard.Report("ascension: upgrade list", e); }
            }
        }

        /// <summary>Whatever offers the upgrade, an ascended item is priced
        /// by its own recipe: a recipe that does not pair with the item is
        /// swapped for the item's clone, or its own recipe.</summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        private static class UpgradeCost
        {
            /// <summary>
            /// Runs before the base method, so the craft uses the swapped recipe.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(InventoryGui __instance)
            {
                var item = __instance.m_craftUpgradeItem;
                var picked = __instance.m_craftRecipe;
                // Only an upgrade whose picked recipe does not pair with the item is changed.
                if (item == null || picked == null || CraftSalvage.Salvaging || Pairs(picked, item)) return;
                var mine = UpgradeRecipe(item)
                    ?? (item.m_dropPrefab != null ? RecipeOf(item.m_dropPrefab.name) : null);
                if (mine == null || mine == picked) return;
                Plugin.Log?.LogInfo($"[Ascend] upgrade of {item.m_dropPrefab?.name} priced by {mine.name} instead of {picked.name}");
                __instance.m_craftRecipe = mine;
            }
        }

        // ---- the brand's stats replace the item's own reads ----

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), new[] { typeof(int), typeof(float) })]
        private static class Damage
        {
            // Runs first and replaces the result outright, so later postfixes see the branded
            // damage.
            [HarmonyPriority(Priority.First)]
            private static void Postfix(ItemDrop.ItemData __instance, int quality, float worldLevel, ref HitData.DamageTypes __result)
            {
                var d = Of(__instance);
                // Level-only brands and armour keep the base damage.
                if (d == null || d.LevelOnly || IsArmour(__instance)) return;   // armour is the block brand, everywhere
                var r = d.D;
                // Example: D 60 and DL 6 at quality 3 give 72 before the sceptre and world-level
                // steps.
                if (quality > 1) r.Add(d.DL, quality - 1);
                if (Sceptres.SwingPhysical(__instance)) r = Sceptres.PhysicalOf(r);
                // The world-level bonus is added only above world level 0 and once a game instance
                // exists.
                if (worldLevel > 0f && Game.instance != null)
                    r.IncreaseEqually(worldLevel * Game.instance.m_worldLevelGearBaseDamage, true);
                __result = r;
            }
        }

        /// <summary>
        /// Replaces maximum durability for full kits, whatever the base game computed.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability), new[] { typeof(int) })]
        private static class Durability
        {
            [HarmonyPriority(Priority.First)]
            private static void Postfix(ItemDrop.ItemData __instance, int quality, ref float __result)
            {
                var d = Of(__instance);
                if (d != null && !d.LevelOnly) __result = d.Dur + Mathf.Max(0, quality - 1) * d.DurL;
            }
        }

        /// <summary>
        /// Armour is skipped here because its Block holds armour, which the armour patch returns
        /// instead.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBaseBlockPower), new[] { typeof(int) })]
        private static class Block
        {
            [HarmonyPriority(Priority.First)]
            private static void Postfix(ItemDrop.ItemData __instance, int quality, ref float __result)
            {
                var d = Of(__instance);
                if (d == null || d.LevelOnly || IsArmour(__instance)) return;
                __result = d.Block + Mathf.Max(0, quality - 1) * d.BlockL;
            }
        }

        /// <summary>The armour brand: an armour piece keeps its brand value
        /// in Block, read here with the world-level bonus added.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor), new[] { typeof(int), typeof(float) })]
        private static class ArmourValue
        {
            // Replaces armour for branded armour only; the world-level bonus is added once a game
            // instance exists.
            [HarmonyPriority(Priority.First)]
            private static void Postfix(ItemDrop.ItemData __instance, int quality, float worldLevel, ref float __result)
            {
                var d = Of(__instance);
                if (d == null || d.LevelOnly || !IsArmour(__instance)) return;
                __result = d.Block + Mathf.Max(0, quality - 1) * d.BlockL
                    + (Game.instance != null ? worldLevel * Game.instance.m_worldLevelGearBaseAC : 0f);
            }
        }

        /// <summary>
        /// Replaces deflection force for full kits on non-armour items.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDeflectionForce), new[] { typeof(int) })]
        private static class Deflection
        {
            [HarmonyPriority(Priority.First)]
            private static void Postfix(ItemDrop.ItemData __instance, int quality, ref float __result)
            {
                var d = Of(__instance);
                if (d != null && !d.LevelOnly && !IsArmour(__instance))
                    __result = d.Defl + Mathf.Max(0, quality - 1) * d.DeflL;
            }
        }
    }
}
