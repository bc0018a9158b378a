/*
 * Handles ascension brands that lift an equipment item to a later land. Apply checks the brand
 * with CanApply, then Compute reads the item's live stats and raises them against median values of
 * vanilla reference gear that Build gathers from ObjectDB. Encode writes the result as a
 * pipe-separated string into the item's custom data under Key. Of decodes that string into a
 * per-item weak cache, and Settle fills in level-only rows once the catalogue exists. The Harmony
 * postfixes then replace the item's damage, durability, block, armour and deflection with the
 * stored values. Upgrades use a clone of the reference item's recipe, and the crafting list
 * patches filter rows so that each item pairs only with the recipe meant for it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Biome = Heightmap.Biome;

namespace PassiveTree.Loot
{
    // Ascend: a brand that raises an item's biome level.
    //
    // The item is measured against the median of real vanilla gear of its
    // class at the target land, and never ends up below what it already had.
    public static class ItemAscension
    {
        /// <summary>
        /// Custom-data key that holds the encoded row. Has only checks that the key is present,
        /// while Of decodes it, so a row that fails to decode still counts as a brand for Has.
        /// </summary>
        public const string Key = "pt.ascend";

        // Reference cells. Weapons and shields are measured separately:
        // mixing their damage and their block would make no sense.
        const string Armour = "armour";
        /// <summary>
        /// Class name that ClassOf returns for summoning staves. It is an own-class-only class, and
        /// in Compute it keeps its combat values untouched.
        /// </summary>
        public const string Summon = "summon";

        // Median measures per (class-or-wildcard, biome).
        const int MDmg = 0, MDmgL = 1, MDur = 2, MDurL = 3, MBlock = 4, MBlockL = 5, MDefl = 6, MDeflL = 7, Metrics = 8;
        // Land order, land to land. It is the progression itself: lands are
        // played in this order and each is harder than the last.
        static readonly Biome[] Order =
            { Biome.Meadows, Biome.BlackForest, Biome.Swamp, Biome.Mountain, Biome.Plains, Biome.Mistlands, Biome.AshLands, Biome.DeepNorth };

        // The brands and the land each raises an item to.
        public static readonly Dictionary<string, Biome> Targets = new Dictionary<string, Biome>
        {
            { "PT_BrandEikthyr", Biome.BlackForest },
            { "PT_BrandElder", Biome.Swamp },
            { "PT_BrandBonemass", Biome.Mountain },
            { "PT_BrandModer", Biome.Plains },
            { "PT_BrandYagluth", Biome.Mistlands },
            { "PT_BrandQueen", Biome.AshLands },
            { "PT_BrandFader", Biome.DeepNorth },
            { "PT_BrandKall", Biome.DeepNorth },
        };

        /// <summary>
        /// Null-safe, so a missing essence is simply not a brand.
        /// </summary>
        public static bool Is(string essence) { return essence != null && Targets.ContainsKey(essence); }

        /// <summary>
        /// Position of a biome in Order.
        /// </summary>
        static int Index(Biome b)
        {
            int i = Array.IndexOf(Order, b);
            // A biome outside Order reads as index 0. Such an item is therefore treated as if it
            // belonged to the first land.
            return i < 0 ? 0 : i;
        }

        // A biome's name as the world speaks of it.
        public static string BiomeName(Biome b)
        {
            // Builds the localization key from the lowercased enum name, for example BlackForest
            // becomes "$biome_blackforest". Without a Localization instance the raw enum name is
            // returned.
            string key = "$biome_" + b.ToString().ToLowerInvariant();
            return Localization.instance == null ? b.ToString() : Localization.instance.Localize(key);
        }

        // An item's own name, for lines that refer to another item.
        static string ItemName(string prefab)
        {
            // Each step is null-conditional, so an unknown prefab, a missing ItemDrop or a missing
            // shared data all give null here.
            string loc = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            // Falls back to the prefab name itself so there is always something to show.
            loc = loc ?? prefab;
            return Localization.instance == null ? loc : Localization.instance.Localize(loc);
        }

        // Damage types in a fixed order, so each field survives re-encoding.
        static readonly string[] DamageFields = { "m_damage", "m_blunt", "m_slash", "m_pierce", "m_chop", "m_pickaxe", "m_fire", "m_frost", "m_lightning", "m_poison", "m_spirit" };
        /// <summary>
        /// F and Decode both use this culture, so a row written on a machine with one locale parses
        /// back the same on any other.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture; // decimal entities only
        /// <summary>
        /// The cache is keyed weakly by the ItemData object, so an entry disappears together with
        /// its item and never keeps an item alive.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, Cached> cache = new System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, Cached>();

        /// <summary>
        /// Decoded brand row. D and DL are the base damage and the per-level damage. Block and
        /// BlockL hold armour for armour items and block power otherwise. Ref is the reference
        /// prefab shown in the tooltip. A level-only row carries only Essence and Biome.
        /// </summary>
        public sealed class Data { public string Essence, Ref; public Biome Biome; public bool LevelOnly; public HitData.DamageTypes D, DL; public float Dur, DurL, Block, BlockL, Defl, DeflL; }
        // The decoded row is kept beside the item and re-read only when the
        // stored string changes, so a changed item is seen at once.
        sealed class Cached { public string Raw; public Data Data; public bool Settled; }
        /// <summary>
        /// One measured vanilla item. Bi is the land index of its base biome, and M is its metric
        /// array indexed by the MDmg..MDeflL constants.
        /// </summary>
        sealed class Row { public string Prefab, Cls, Hands; public int Bi; public ItemDrop.ItemData.SharedData S; public Recipe Recipe; public float[] M; }
        /// <summary>
        /// Db and Items identify the ObjectDB snapshot this catalogue was built from. Cells, RefRow
        /// and Count are indexed first by land and then by class or wildcard key. Curve[k][bi] is
        /// the ratio from land bi-1 to land bi for metric k; index 0 is never read, because every
        /// loop over it starts at 1.
        /// </summary>
        sealed class Refs
        {
            public ObjectDB Db;
            public int Items;
            public readonly List<Row> Rows = new List<Row>();
            public readonly Dictionary<string, float[]>[] Cells = new Dictionary<string, float[]>[Order.Length];
            public readonly Dictionary<string, Row>[] RefRow = new Dictionary<string, Row>[Order.Length];
            public readonly Dictionary<string, int>[] Count = new Dictionary<string, int>[Order.Length];
            public readonly float[][] Curve = new float[Metrics][];
        }
        /// <summary>
        /// Arr and Dmg convert between the damage struct and an 11-element array in DamageFields
        /// order, so the two are inverses of each other.
        /// </summary>
        static float[] Arr(HitData.DamageTypes d)
        { return new float[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit }; }
        static HitData.DamageTypes Dmg(float[] a)
        {
            return new HitData.DamageTypes {
                m_damage = a[0], m_blunt = a[1], m_slash = a[2], m_pierce = a[3], m_chop = a[4],
                m_pickaxe = a[5], m_fire = a[6], m_frost = a[7], m_lightning = a[8], m_poison = a[9], m_spirit = a[10] };
        }
        /// <summary>
        /// The "R" round-trip format means float.Parse gives back the same float value.
        /// </summary>
        static string F(float v) { return v.ToString("R", Inv); }

        /// <summary>
        /// Version "2" rows have 3 fields: tag, brand and biome number. Version "1" rows have 12
        /// fields: tag, brand, biome, reference, 11 comma-separated damages, 11 per-level damages,
        /// then durability, block and deflection each with their per-level values.
        /// </summary>
        static string Encode(Data d)
        {
            if (d.LevelOnly)
            {
                // Level-only rows keep just the brand and the land.
                return string.Join("|",
                    "2", d.Essence, ((int)d.Biome).ToString(Inv));
            }

            // A null Ref is written as an empty field, and Decode turns an empty field back into
            // null.
            return string.Join("|",
                "1", d.Essence, ((int)d.Biome).ToString(Inv), d.Ref ?? "",
                string.Join(",", Array.ConvertAll(Arr(d.D), F)), string.Join(",", Array.ConvertAll(Arr(d.DL), F)),
                F(d.Dur), F(d.DurL), F(d.Block), F(d.BlockL), F(d.Defl), F(d.DeflL));
        }
        /// <summary>
        /// Returns null for an empty string, an unknown tag, too few fields or any parse exception,
        /// so the item then reads as unbranded to Of. For full rows, fields past the twelfth are
        /// ignored.
        /// </summary>
        static Data Decode(string raw)
        {
            float N(string s) { return float.Parse(s, Inv); }
            // Missing damage entries stay 0 and extra entries are ignored, so a shorter list still
            // decodes.
            float[] A(string s)
            {
                string[] t = s.Split(',');
                float[] r = new float[DamageFields.Length];
                for (int i = 0; i < r.Length && i < t.Length; i++) r[i] = N(t[i]);
                return r;
            }
            if (string.IsNullOrEmpty(raw)) return null;
            try
            {
                string[] p = raw.Split('|');
                // A level-only row needs exactly three fields and a brand name of 1 to 128
                // characters. Its biome number must also be one of the lands in Order.
                if (p.Length == 3 && p[0] == "2" && p[1].Length > 0 && p[1].Length <= 128)
                {
                    int b;
                    if (!int.TryParse(p[2], NumberStyles.Integer, Inv, out b) || Array.IndexOf(Order, (Biome)b) < 0)
                        return null;
                    return new Data { Essence = p[1], Biome = (Biome)b, LevelOnly = true };
                }
                // Anything that is neither a valid level-only row nor a tag-"1" row with at least
                // 12 fields is rejected.
                if (p.Length < 12 || p[0] != "1") return null;
                return new Data { Essence = p[1], Biome = (Biome)int.Parse(p[2], Inv), Ref = p[3].Length > 0 ? p[3] : null,
                    D = Dmg(A(p[4])), DL = Dmg(A(p[5])), Dur = N(p[6]), DurL = N(p[7]), Block = N(p[8]), BlockL = N(p[9]), Defl = N(p[10]), DeflL = N(p[11]) };
            }
            catch 
            { 
                 return null; 
            }
        }
        /// <summary>
        /// Only checks presence. CanApply relies on this to refuse a second brand even when the
        /// stored row no longer decodes.
        /// </summary>
        public static bool Has(ItemDrop.ItemData it) { return it?.m_customData != null && it.m_customData.ContainsKey(Key); }

        /// <summary>
        /// Returns the decoded brand, or null when the key is absent or the row is malformed. The
        /// result is served from the cache while the stored string stays the same.
        /// </summary>
        public static Data Of(ItemDrop.ItemData it)
        {
            string raw;
            if (it?.m_customData == null || !it.m_customData.TryGetValue(Key, out raw))
                return null;
            var cached = cache.GetOrCreateValue(it);
            // The cache compares the exact raw string. Any edit to the custom data re-decodes on
            // the next call and resets the Settled flag.
            if (cached.Raw != raw)
            {
                cached.Raw = raw; cached.Data = Decode(raw);
                // Only a successfully decoded level-only row starts unsettled. Null and full rows
                // are final from the start.
                cached.Settled = cached.Data == null || !cached.Data.LevelOnly;
            }
            // While the catalogue is missing, Settle returns without settling, so each later call
            // to Of tries again.
            if (!cached.Settled) Settle(it, cached);
            return cached.Data;
        }

        // A level-only brand on an item that has a measured class is given
        // its full values the first moment the catalogue exists.
        static void Settle(ItemDrop.ItemData it, Cached c)
        {
            // An item with no drop prefab or no measured class can never get full values, so it is
            // marked settled at once.
            if (it.m_dropPrefab == null || ClassOf(it.m_shared, it.m_dropPrefab.name) == null)
            {
                // Nothing to measure: the brand stays level-only.
                c.Settled = true;
                return;
            }
            var R = Build();
            // Returns before setting Settled, which keeps the row eligible for another attempt
            // once ObjectDB has items.
            if (R == null || R.Rows.Count == 0) return; // catalogue not loaded
            c.Settled = true;
            var d = c.Data;
            // Levelling never regresses the item.
            int bi = Index(OwnBiome(it));
            // If the item's own land is already at or past the brand's land, the level-only row is
            // kept as it is.
            if (bi >= Index(d.Biome)) return;
            // Called with zero upgrade levels. The result replaces only the cached Data; the
            // stored string stays level-only, so every fresh decode of the item repeats this step.
            var again = Compute(d.Essence, d.Biome, it, R, bi, 0);
            if (again != null) c.Data = again;
        }

        /// <summary>
        /// Unbranded items read 0. Otherwise the brand's land is converted to a level by
        /// BiomeLevels.
        /// </summary>
        public static int Level(ItemDrop.ItemData it) { Data d = Of(it); return d == null ? 0 : BiomeLevels.Of(d.Biome); }

        /// <summary>
        /// Sum of the combat damage types only; chop and pickaxe are left out. For example, slash
        /// 30 plus fire 10 plus chop 20 gives 40.
        /// </summary>
        static float Combat(HitData.DamageTypes d)
        {
            return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        }
        /// <summary>
        /// Works on the parameter and returns it, so callers must use the returned value. With k =
        /// 1.5, slash 30 becomes 45, while chop 20 stays 20.
        /// </summary>
        static HitData.DamageTypes ScaleCombat(HitData.DamageTypes d, float k)
        {
            // Combat profile only: chop and pickaxe are left as they are,
            // and every other type moves by the same percentage.
            d.m_damage *= k; d.m_blunt *= k; d.m_slash *= k; d.m_pierce *= k;
            d.m_fire *= k; d.m_frost *= k; d.m_lightning *= k; d.m_poison *= k; d.m_spirit *= k;
            return d;
        }

        // The remake's taxonomy, so an ascended shield is judged like any
        // other item of its kind.
        public static string ShieldKind(ItemDrop.ItemData.SharedData s, string prefab)
        {
            // Any kind other than buckler or tower falls through to "round".
            switch (EquipmentDefences.ShieldKindOf(s, prefab))
            {
                case PassiveTree.ShieldKind.Buckler: return "buckler";
                case PassiveTree.ShieldKind.Tower: return "tower";
                default: return "round";
            }
        }
        /// <summary>
        /// Maps an item type to its hand group. Both two-handed types share "2h", and all four
        /// armour slots share the Armour group. Non-equipment types give null, and ClassOf treats
        /// null as "no class".
        /// </summary>
        static string Hands(ItemDrop.ItemData.SharedData s)
        {
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield: return "shield";
                case ItemDrop.ItemData.ItemType.OneHandedWeapon: return "1h";
                case ItemDrop.ItemData.ItemType.Bow: return "bow";
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return "2h";
                case ItemDrop.ItemData.ItemType.Helmet: case ItemDrop.ItemData.ItemType.Chest: case ItemDrop.ItemData.ItemType.Legs: case ItemDrop.ItemData.ItemType.Shoulder: return Armour;
                default: return null;
            }
        }
        /// <summary>
        /// Only called for Armour items. Shoulder and any other armour type land in "cape".
        /// </summary>
        static string Slot(ItemDrop.ItemData.SharedData s)
        {
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return "helmet";
                case ItemDrop.ItemData.ItemType.Chest: return "chest";
                case ItemDrop.ItemData.ItemType.Legs: return "legs";
                default: return "cape";
            }
        }
        /// <summary>
        /// Collapses hands into three groups: "shield", the Armour group, and "weapon" for
        /// everything else, including bows.
        /// </summary>
        static string Group(string hands)
        {
            return hands == "shield" || hands == Armour ? hands : "weapon";
        }

        // The statistical class of an item: shields by kind, armour by slot,
        // summoning staves on their own, weapons by kind and hands. Tools
        // without combat damage, torches, bombs and traps have none.
        public static string ClassOf(ItemDrop.ItemData.SharedData s, string prefab)
        {
            // The order of the checks matters: shields, then armour, then summoning staves are
            // decided before any weapon test. Example results are "shield:tower", "armour:chest",
            // Summon, and "<kind>/1h".
            if (s == null) return null;
            string hands = Hands(s);
            if (hands == null) return null;
            if (hands == "shield") return "shield:" + ShieldKind(s, prefab ?? "");
            // Armour with no armour value has no class at all.
            if (hands == Armour) return s.m_armor > 0f ? "armour:" + Slot(s) : null;
            if (SummonStage(prefab) != EnemyDifficulty.Stage.None) return Summon;
            var skill = s.m_skillType;
            if (skill == Skills.SkillType.None || skill == Skills.SkillType.Fishing || skill == Skills.SkillType.Farming) return null;
            // A weapon whose combat damage is under 5 (chop and pickaxe do not count) has no
            // class.
            if (Combat(s.m_damages) < 5f) return null;
            WeaponKind kind = WeaponAffixes.RegisteredKind(prefab);
            if (kind == WeaponKind.None) kind = WeaponAffixes.KindForSkill(skill);
            if (kind == WeaponKind.Torch || kind == WeaponKind.Bombs || kind == WeaponKind.Traps) return null;
            // If no weapon kind is found, the skill name is used instead, so the class becomes
            // "<skill>/<hands>".
            return (kind != WeaponKind.None ? kind.ToString() : skill.ToString()) + "/" + hands;
        }
        static EnemyDifficulty.Stage SummonStage(string prefab)
        {
            // A named call staff wins. A vanilla staff counts only while VanillaSummons is false;
            // otherwise the item has no summon stage.
            if (string.IsNullOrEmpty(prefab)) return EnemyDifficulty.Stage.None;
            var call = StarterStaves.CallOf(prefab);
            if (call != null) return call.Stage;
            var vanilla = StarterStaves.VanillaOf(prefab);
            if (vanilla != null && !StarterStaves.VanillaSummons) return vanilla.Stage;
            return EnemyDifficulty.Stage.None;
        }
        // A branded summoning staff calls minions of at least its brand's land.
        public static EnemyDifficulty.Stage MinionStage(ItemDrop.ItemData staff, EnemyDifficulty.Stage own)
        {
            // An unbranded staff keeps its own stage.
            Data d = Of(staff);
            if (d == null) return own;
            // The brand's position in Order is read as a stage number, and the later of that stage
            // and the staff's own is returned.
            var stage = (EnemyDifficulty.Stage)Index(d.Biome);
            return stage <= own ? own : stage;
        }

        /// <summary>
        /// Classes whose kind is ElementalMagic or Scepters are never compared with references;
        /// they climb on the land curve instead.
        /// </summary>
        static bool CurveOnly(string cls)
        {
            return cls != null && (cls.StartsWith(WeaponKind.ElementalMagic + "/") || cls.StartsWith(WeaponKind.Scepters + "/"));
        }
        /// <summary>
        /// Own-class-only classes never join wildcard cells and are never used for the land curve,
        /// so they do not skew other classes.
        /// </summary>
        static bool OwnClassOnly(string cls)
        {
            return cls == Summon || CurveOnly(cls) || Tool(cls);
        }
        /// <summary>
        /// Pickaxe classes are kept out of wildcard matching in RefFor unless they are the exact
        /// class being looked up.
        /// </summary>
        static bool Tool(string cls) { return cls != null && cls.StartsWith(WeaponKind.Pickaxes + "/"); }

        // A recipe for this item, enabled or not; an enabled one is
        // preferred when both exist.
        static Recipe RecipeOf(string prefab)
        {
            // Scans every recipe in ObjectDB on each call. Without a database or a recipe list it
            // returns null.
            var db = ObjectDB.instance;
            if (db?.m_recipes == null) return null;
            Recipe disabled = null;
            foreach (var r in db.m_recipes)
            {
                if (r == null || r.m_item == null || r.m_item.gameObject.name != prefab) continue;
                // The first enabled recipe returns immediately. Otherwise the first disabled one
                // seen is kept as a fallback.
                if (r.m_enabled) return r;
                disabled = disabled ?? r;
            }
            return disabled;
        }
        /// <summary>
        /// Per-prefab land cache. It is written only while ObjectDB exists, so answers computed
        /// before the database loads are not kept.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, Biome> biomeCache = new System.Collections.Generic.Dictionary<string, Biome>();
        public static Biome BaseBiome(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return Biome.Meadows;
            Biome cached;
            if (biomeCache.TryGetValue(prefab, out cached)) return cached;
            // A summoning staff's land is its summon stage; anything else is
            // as late as the latest ingredient of its recipe.
            var st = SummonStage(prefab);
            // Summoning staves return here without touching the cache, and their stage is clamped
            // into the range of Order.
            if (st != EnemyDifficulty.Stage.None) return Order[Mathf.Clamp((int)st, 0, Order.Length - 1)];
            int max = 0; bool any = false;
            var r = RecipeOf(prefab);
            if (r?.m_resources != null)
                foreach (var req in r.m_resources)
                {
                    // Skips empty slots and requirements whose amount is zero or negative.
                    if (req == null || req.m_resItem == null || req.m_amount <= 0) continue;
                    string ing = req.m_resItem.gameObject.name;
                    if (ing.StartsWith("Upgrader")) continue; // upgrading is not crafting
                    // The land is set by the latest ingredient. For example, ingredients at craft
                    // levels 10 and 25 give BiomeAt(25).
                    max = Mathf.Max(max, CraftLevel.OfPrefab(ing));
                    any = true;
                }
            // If the recipe is missing or has no usable ingredient, the item's own craft level is
            // used.
            if (!any) max = CraftLevel.OfPrefab(prefab);
            var b = BiomeLevels.BiomeAt(max);
            if (ObjectDB.instance != null) biomeCache[prefab] = b;
            return b;
        }

        /// <summary>
        /// A branded item reports the brand's land, and an unbranded one reports its own land.
        /// </summary>
        public static Biome BiomeOf(ItemDrop.ItemData it)
        {
            Data d = Of(it);
            return d == null ? OwnBiome(it) : d.Biome;
        }
        static Biome OwnBiome(ItemDrop.ItemData it)
        {
            // A unique item takes the higher of its definition level and its envelope item level.
            UniqueGear.Def u = it?.m_dropPrefab != null ? UniqueGear.Find(it.m_dropPrefab.name) : null;
            if (u != null) return BiomeLevels.BiomeAt(Mathf.Max(u.Level, GearEnvelope.Of(it)?.ItemLevel ?? 0));
            if (Jewellery(it))
            {
                string prefab = it.m_dropPrefab.name;
                // Jewellery takes the highest of its envelope level, ring level, belt level, craft
                // level and the level of its recipe-derived land. For example, a ring at level 30
                // with craft level 12 resolves to BiomeAt(30).
                return BiomeLevels.BiomeAt(Mathf.Max(Mathf.Max(GearEnvelope.Of(it)?.ItemLevel ?? 0,
                    Mathf.Max(Rings.Find(prefab)?.Level ?? 0, Belts.Find(prefab)?.Level ?? 0)),
                    Mathf.Max(CraftLevel.OfPrefab(prefab), BiomeLevels.Of(BaseBiome(prefab)))));
            }
            return BaseBiome(it?.m_dropPrefab != null ? it.m_dropPrefab.name : null);
        }

        // Median is what a reference is for: it is unmoved by a single
        // outlier.
        static float Median(List<float> v)
        {
            // Sorts the caller's list in place. An empty list gives 0. For 1, 2, 3, 4 the result
            // is (2 + 3) / 2 = 2.5, and for 5, 1, 9 it is 5.
            if (v.Count == 0) return 0;
            v.Sort();
            int n = v.Count;
            return n % 2 == 1 ? v[n / 2] : (v[n / 2 - 1] + v[n / 2]) * 0.5f;
        }

        static bool Vanilla(GameObject go)
        {
            // Excludes prefixed items, child objects and objects that belong to a loaded scene, so
            // only root prefab assets remain.
            if (go.name.StartsWith("PT_") || go.transform.parent != null || go.scene.IsValid()) return false;
            // Items registered through the item manager are never references.
            try { if (ItemManager.Instance.GetItem(go.name) != null) return false; } catch { }
            return true;
        }

        /// <summary>
        /// refs is the current catalogue, replaced only after a full rebuild. cloneDb is the
        /// ObjectDB that the clone caches belong to.
        /// </summary>
        static Refs refs;
        static ObjectDB cloneDb;

        static Refs Build()
        {
            var db = ObjectDB.instance;
            if (db == null) return null;
            // The cached catalogue is reused while the same ObjectDB is loaded and its item count
            // has not changed. Either change triggers a full rebuild.
            if (refs != null && refs.Db == db && refs.Items == db.m_items.Count) return refs;
            var R = new Refs { Db = db, Items = db.m_items.Count };
            // Measure the references: vanilla items with a class, upgrade
            // levels and an enabled recipe at a crafting station. Shields
            // are measured by block and armour by armour, never by damage.
            foreach (var go in db.m_items)
            {
                var drop = go == null ? null : go.GetComponent<ItemDrop>();
                if (drop == null || !Vanilla(go)) continue;
                var s = drop.m_itemData.m_shared;
                string cls = ClassOf(s, go.name);
                // Items without upgrade levels (max quality 1 or less) are not references.
                if (cls == null || s.m_maxQuality <= 1) continue;
                var recipe = RecipeOf(go.name);
                // Only items with an enabled recipe that needs a crafting station are measured.
                if (recipe == null || !recipe.m_enabled || recipe.m_craftingStation == null) continue;
                bool shield = cls.StartsWith("shield:");
                bool armour = cls.StartsWith("armour:");
                float comb = Combat(s.m_damages);
                // Armour without armour and shields without block are skipped. Weapons are skipped
                // when their combat damage is above 600.
                if (armour ? s.m_armor <= 0 : shield ? s.m_blockPower <= 0 : comb > 600) continue;
                float[] m = new float[Metrics];
                // Shields and armour record 0 damage, so they never feed the damage curve.
                m[MDmg] = shield || armour ? 0 : comb; m[MDmgL] = shield || armour ? 0 : Combat(s.m_damagesPerLevel);
                m[MDur] = s.m_maxDurability; m[MDurL] = s.m_durabilityPerLevel;
                // Armour stores its armour in the block slots and records 0 deflection. Shields
                // store block power and deflection.
                m[MBlock] = armour ? s.m_armor : s.m_blockPower; m[MBlockL] = armour ? s.m_armorPerLevel : s.m_blockPowerPerLevel;
                m[MDefl] = armour ? 0 : s.m_deflectionForce; m[MDeflL] = armour ? 0 : s.m_deflectionForcePerLevel;
                // Hands is kept with the row so the grouping below and RefFor can pick wildcard
                // groups without recomputing the class.
                R.Rows.Add(new Row { Prefab = go.name, Cls = cls, Hands = Hands(s), Bi = Index(BaseBiome(go.name)), S = s, Recipe = recipe, M = m });
            }
            // Every land gets empty dictionaries, so lookups for a land with no references find
            // nothing instead of failing.
            for (int bi = 0; bi < Order.Length; bi++)
            {
                R.Cells[bi] = new Dictionary<string, float[]>();
                R.RefRow[bi] = new Dictionary<string, Row>();
                R.Count[bi] = new Dictionary<string, int>();
            }
            // Each row counts in its own class and, unless its class keeps to
            // itself, in its group's wildcard cells.
            var groups = new Dictionary<(string, int), List<Row>>();
            // Local helper that appends a row to the group for key k at the row's own land,
            // creating the group on first use.
            void Put(string k, Row r)
            {
                List<Row> l;
                if (!groups.TryGetValue((k, r.Bi), out l)) groups[(k, r.Bi)] = l = new List<Row>();
                l.Add(r);
            }
            foreach (var r in R.Rows)
            {
                Put(r.Cls, r);
                if (!OwnClassOnly(r.Cls))
                {
                    if (r.Hands == "shield") Put("shield:*", r);
                    else if (r.Hands == Armour) Put("armour:*", r);
                    else { Put("*/" + r.Hands, r); Put("*", r); }
                }
            }
            // Each metric's median is taken separately, so a cell's values can mix different items
            // and need not match any single real row.
            foreach (var g in groups)
            {
                float[] med = new float[Metrics];
                for (int k = 0; k < Metrics; k++)
                {
                    var vals = new List<float>();
                    foreach (var r in g.Value) vals.Add(r.M[k]);
                    med[k] = Median(vals);
                }
                R.Cells[g.Key.Item2][g.Key.Item1] = med;
                R.Count[g.Key.Item2][g.Key.Item1] = g.Value.Count;
                // The reference row is the one closest to the cell's median:
                // by block for shields and armour, by damage for weapons.
                int key = g.Key.Item1.StartsWith("shield") || g.Key.Item1.StartsWith(Armour) ? MBlock : MDmg;
                Row near = null;
                foreach (var r in g.Value)
                    if (near == null || Mathf.Abs(r.M[key] - med[key]) < Mathf.Abs(near.M[key] - med[key])) near = r;
                R.RefRow[g.Key.Item2][g.Key.Item1] = near;
            }
            // Land-to-land multipliers per measure: the median ratio of each
            // named class's cell to the same class one land earlier.
            // Wildcards, own-class-only classes and armour don't count.
            for (int k = 0; k < Metrics; k++)
            {
                R.Curve[k] = new float[Order.Length];
                for (int bi = 1; bi < Order.Length; bi++)
                {
                    var ratios = new List<float>();
                    foreach (var cell in R.Cells[bi])
                    {
                        float[] below;
                        // Both values must be positive, so a zero metric, such as damage on
                        // shields, never produces a ratio.
                        if (!cell.Key.Contains("*") && !OwnClassOnly(cell.Key) && !cell.Key.StartsWith(Armour) &&
                            R.Cells[bi - 1].TryGetValue(cell.Key, out below) && below[k] > 0f && cell.Value[k] > 0f)
                            ratios.Add(cell.Value[k] / below[k]);
                    }
                    R.Curve[k][bi] = ratios.Count > 0 ? Median(ratios) : 1f;
                }
            }
            // The static field is assigned only after the curves are complete, so callers never
            // see a half-built catalogue.
            refs = R;
            Plugin.Log?.LogInfo($"[Ascend] references: {R.Rows.Count} vanilla weapons/shields/armour");
            return R;
        }
        // The reference damage of a land's weapons.
        public static float LandWeaponDamage(Biome land)
        {
            // Reads the "*" wildcard through Value, so a land with no weapons is extrapolated from
            // neighbouring lands. Returns 0 when there is no database.
            var R = Build();
            return R == null ? 0f : Value(R, "*", Index(land), MDmg);
        }
        /// <summary>
        /// True when the class has a cell at any land.
        /// </summary>
        static bool Measured(Refs R, string cls)
        {
            for (int bi = 0; bi < Order.Length; bi++)
                if (R.Cells[bi].ContainsKey(cls)) return true;
            return false;
        }

        // The cell a class is actually judged by: its own if measured,
        // otherwise its group's wildcard.
        static string Effective(Refs R, string cls, string hands)
        {
            // The order is: the exact class, then the shield or armour wildcard, then the wildcard
            // for the same hands, then "*". The shield and armour wildcards are returned even when
            // they are unmeasured.
            if (Measured(R, cls)) return cls;
            if (hands == "shield") return "shield:*";
            if (hands == Armour) return "armour:*";
            string twoHanded = "*/" + hands;
            return Measured(R, twoHanded) ? twoHanded : "*";
        }
        /// <summary>
        /// Looks up metric k for a class at land bi. The class's own cell is used first. Otherwise
        /// the nearest earlier measured land is carried forward by the curve, and failing that the
        /// nearest later land is carried back. Returns 0 when the class is measured nowhere.
        /// </summary>
        static float Value(Refs R, string cls, int bi, int k)
        {
            float[] own;
            if (R.Cells[bi].TryGetValue(cls, out own)) return own[k];
            for (int b = bi - 1; b >= 0; b--)
                if (R.Cells[b].TryGetValue(cls, out own)) { float v = own[k]; for (int x = b + 1; x <= bi; x++) v *= R.Curve[k][x]; return v; }
            for (int b = bi + 1; b < Order.Length; b++)
                if (R.Cells[b].TryGetValue(cls, out own)) { float v = own[k]; for (int x = b; x > bi; x--) v /= Mathf.Max(0.01f, R.Curve[k][x]); return v; }
            return 0;
        }
        // The reference row for a class at a land, closest to the wanted
        // value; for an exact class a row from the given station wins.
        static Row RefFor(Refs R, string cls, string hands, int bi, float want, string station = null)
        {
            // Weapons are matched by damage, shields and armour by block.
            string group = Group(hands);
            int key = group == "weapon" ? MDmg : MBlock;
            // For an exact class, only rows of that class at that land are considered. A row from
            // the given station beats any other, and among equals the row closest to want wins.
            if (!cls.Contains("*"))
            {
                Row pick = null; bool hit = false;
                foreach (var r in R.Rows)
                {
                    if (r.Bi != bi || r.Cls != cls) continue;
                    bool by = station != null && r.Recipe?.m_craftingStation != null && r.Recipe.m_craftingStation.m_name == station;
                    // Replaces the pick when there is none yet, when this row matches the station
                    // and the pick does not, or when both are alike in station and this row is
                    // closer to want.
                    if (pick == null || by && !hit || by == hit && Mathf.Abs(r.M[key] - want) < Mathf.Abs(pick.M[key] - want)) { pick = r; hit = by; }
                }
                if (pick != null) return pick;
            }
            Row near = null;
            // A failed TryGetValue sets near to null, so the scan below starts from nothing.
            if (R.RefRow[bi].TryGetValue(cls, out near)) return near;
            // Pass 0 keeps the same hands within the group. Pass 1 allows any hands in the group.
            // Pickaxe rows count only for their own class. Returns null if the land has no row of
            // the group.
            foreach (int pass in new[] { 0, 1 })
            {
                foreach (var r in R.Rows)
                {
                    if (r.Bi != bi || Group(r.Hands) != group) continue;
                    if (Tool(r.Cls) && r.Cls != cls) continue;
                    if (pass == 0 && r.Hands != hands) continue;
                    if (near == null || Mathf.Abs(r.M[key] - want) < Mathf.Abs(near.M[key] - want)) near = r;
                }
                if (near != null) return near;
            }
            return null;
        }

        // Equipment without a measured class: it only gets a level-only brand.
        static bool Jewellery(ItemDrop.ItemData it)
        {
            // Eligible equipment that has no measured class. This covers rings, belts, capes and
            // any other equipment that ClassOf leaves without a class.
            return LevelOnlyKind(it);
        }

        static bool LevelOnlyKind(ItemDrop.ItemData it)
        {
            return Eligible(it) && ClassOf(it.m_shared, it.m_dropPrefab.name) == null;
        }

        static bool Eligible(ItemDrop.ItemData it)
        {
            // Requires a drop prefab, shared data, an equipable item and a rarity, and excludes
            // jewels and rune currency.
            return it?.m_dropPrefab != null && it.m_shared != null && it.IsEquipable() && Rarity.CanHave(it) && !Jewels.Is(it) && !Runes.IsCurrency(it);
        }

        public static bool CanApply(string essence, ItemDrop.ItemData it, out string why)
        {
            why = null;
            Biome target;
            // The checks run in a fixed order (a known brand, eligible equipment, no earlier
            // brand, an earlier land), and the first failure sets why.
            if (!Targets.TryGetValue(essence ?? "", out target)) { why = L.Id("rune.why.target", "This rune cannot be used on that item"); return false; }
            if (!Eligible(it)) { why = L.Id("ascend.why.kind", "Only equipment can ascend"); return false; }
            var cur = Of(it);
            // Has also catches a stored row that does not decode. In that case the message names
            // the target land, because there is no decoded land to show.
            if (cur != null || Has(it)) { why = string.Format(L.Id("ascend.why.once", "This item has already ascended ({0}) - one brand per item"), BiomeName(cur != null ? cur.Biome : target)); return false; }
            var biome = BiomeOf(it);
            // Example: an item at Swamp (index 2) with a brand targeting Swamp (index 2) is
            // refused, because the brand would not raise it.
            if (Index(biome) >= Index(target)) { why = string.Format(L.Id("ascend.why.tier", "This item is already of {0} or later - the brand only raises to {1}"), BiomeName(biome), BiomeName(target)); return false; }
            return true;
        }
        public static bool Apply(string essence, ItemDrop.ItemData it, out string why)
        {
            if (!CanApply(essence, it, out why)) return false;
            // References are only measured for weapons, shields and armour.
            // Anything else gets a level-only brand.
            var R = Jewellery(it) ? (Refs)null : Build();
            if (!Jewellery(it) && (R == null || R.Rows.Count == 0)) { why = L.Id("ascend.why.no-reference", "No reference weapons are known yet"); return false; }
            var nd = Jewellery(it)
                ? new Data { Essence = essence, Biome = Targets[essence], LevelOnly = true }
                : Compute(essence, Targets[essence], it, R, Index(BiomeOf(it)), Mathf.Max(0, it.m_quality - 1));
            if (nd == null) { why = L.Id("ascend.why.no-reference", "No reference weapons are known yet"); return false; }
            // Read before the row is written, because once it exists the Durability postfix
            // changes what GetMaxDurability returns. Example: 50 of 200 is 0.25, so with a new
            // maximum of 400 the item keeps 100.
            float fraction = it.m_shared.m_useDurability ? it.GetDurabilityPercentage() : 1f;
            if (it.m_customData == null) it.m_customData = new System.Collections.Generic.Dictionary<string, string>();
            it.m_customData[Key] = Encode(nd);
            // Full brands reset quality to 1. Level-only brands keep the item's quality and saved
            // properties.
            if (!nd.LevelOnly) it.m_quality = 1;
            // A brand is not a repair: a broken item brands broken
            if (!nd.LevelOnly && it.m_shared.m_useDurability) it.m_durability = fraction * it.GetMaxDurability();
            // The item level the brand earns is stamped into the envelope,
            // then the affixes are rebuilt from it.
            var lenv = GearEnvelope.Of(it);
            // Works on a decoded copy of the envelope, and the item level is only ever raised,
            // never lowered below its current value.
            if (lenv != null) { var x = GearEnvelope.Decode(lenv.Encode()); x.ItemLevel = Mathf.Max(x.ItemLevel, BiomeLevels.Of(nd.Biome)); x.Write(it); }
            ItemAffixes.Invalidate(it);
            if (nd.LevelOnly)
                Plugin.Log?.LogInfo($"[Ascend] {it.m_dropPrefab.name} -> {nd.Biome} by {essence}: item level only; saved properties and quality retained");
            else
                Plugin.Log?.LogInfo($"[Ascend] {it.m_dropPrefab.name} -> {nd.Biome} by {essence}: ref {nd.Ref}, damage {Combat(it.m_shared.m_damages):0.#} -> {Combat(nd.D):0.#}" +
                    $" (+{Combat(nd.DL):0.#}/lvl), durability {nd.Dur:0} (+{nd.DurL:0}), block {nd.Block:0.#} (+{nd.BlockL:0.#})");
            return true;
        }

        // Ratios land -> land for one product row, along the chain.
        static float CurveRatio(Refs R, int k, int src, int dst)
        {
            // Product of the land-to-land ratios for metric k from src to dst. It is 1 when dst is
            // not past src. Example: with ratios 1.2 and 1.5, going from land 1 to land 3 gives
            // 1.8.
            float v = 1;
            for (int x = src + 1; x <= dst; x++) v *= R.Curve[k][x];
            return v;
        }

        // Per brand step, floor 1: "more powerful", never "+0%". At least
        // the average land-to-land damage step.
        static float Step(Refs R, int src, int dst)
        {
            // Only the damage curve (k = 0) is used.
            if (dst <= src) return 1f;
            const int k = 0;
            float overall = CurveRatio(R, k, 0, Order.Length - 1);
            // The fair step is the geometric mean over the 7 steps of Order. For an overall ratio
            // of 8 it is 8^(1/7), about 1.35. The result is the larger of this and the real ratio
            // from src to dst, never below 1.
            float fairStep = overall > 1f ? Mathf.Pow(overall, 1f / (Order.Length - 1)) : 1f;
            return Mathf.Max(1f, Mathf.Max(CurveRatio(R, k, src, dst), fairStep));
        }

        static Data Compute(string essence, Biome target, ItemDrop.ItemData it, Refs R, int src, int up)
        {
            var s = it.m_shared;
            string name = it.m_dropPrefab.name;
            string cls = ClassOf(s, name);
            string hands = Hands(s);
            // Returns null for classless items, which Apply reports as having no reference.
            if (cls == null) return null;
            int bi = Index(target);
            string r = Effective(R, cls, hands);
            bool armour = hands == Armour;
            bool shield = hands == "shield" || armour;
            // This item's OWN values, read live.
            var baseD = ScaleCombat(s.m_damages, ItemBaseRolls.Damage(it));
            var baseDL = ScaleCombat(s.m_damagesPerLevel, ItemBaseRolls.DamagePerLevel(it));
            var own = new Data {
                Essence = essence, Biome = target,
                D = baseD,
                DL = baseDL,
                Dur = s.m_maxDurability, DurL = s.m_durabilityPerLevel,
                Block = armour ? s.m_armor : s.m_blockPower, BlockL = armour ? s.m_armorPerLevel : s.m_blockPowerPerLevel,
                Defl = armour ? 0f : s.m_deflectionForce, DeflL = armour ? 0f : s.m_deflectionForcePerLevel };
            // True when the effective cell is measured at no land at all, which sends weapons to
            // the curve branch and blocking items to the curve fallback.
            bool unmeasured = !Measured(R, r);

            if (cls == Summon)
            {
                // Summoning staves keep their own combat values.
            }
            else if (!shield && ItemBaseRolls.OneHandedAscension(it))
            {
                // Judged against the one-handed wildcard, at least one
                // brand step above its own damage.
                r = "*/1h";
                float goal = Value(R, r, bi, MDmg), goalL = Value(R, r, bi, MDmgL);
                // The goal also covers every land from the item's own up to the one before the
                // target, so a dip in the references never lowers the result.
                for (int x = src; x < bi; x++) goal = Mathf.Max(goal, Value(R, r, x, MDmg));
                float dmgOwn = Combat(own.D), dmgL = Combat(own.DL);
                // At least one brand step above the item's current damage. Example: damage 40 with
                // a step of 1.3 gives a goal of at least 52.
                goal = Mathf.Max(goal, dmgOwn * Step(R, src, bi));
                if (dmgOwn > 0 && goal > dmgOwn) own.D = ScaleCombat(own.D, goal / dmgOwn);
                // Per-level growth is set to the wildcard's value at the target land. An item with
                // no growth of its own borrows its base damage profile for it.
                if (dmgL > 0) own.DL = ScaleCombat(own.DL, goalL / dmgL);
                else if (Combat(own.D) > 0) own.DL = ScaleCombat(own.D, goalL / Combat(own.D));
            }
            else if (!shield && (CurveOnly(cls) || unmeasured))
            {
                // No comparable reference: the item climbs on the land curve,
                // paced by its own ascension factor.
                float mult = CurveRatio(R, 0, src, bi);
                // Takes the best partial product along the way, so a ratio below 1 late in the
                // chain cannot cancel earlier gains. Example: ratios 1.5 then 0.9 give max(1.35,
                // 1.5) = 1.5.
                for (int x = src + 1; x < bi; x++) mult = Mathf.Max(mult, CurveRatio(R, 0, src, x));
                // The item's own ascension factor multiplies the curve, and the result is floored
                // at 1, so damage never drops.
                mult = Mathf.Max(1f, mult * ItemBaseRolls.Ascension(it));
                if (mult > 1f) { own.D = ScaleCombat(own.D, mult); own.DL = ScaleCombat(own.DL, mult); }
            }
            else if (!shield)
            {
                float oldD = Combat(own.D);
                // Example: the references give 35, the item has 40, and the step is 1.3. The floor
                // is then 52, so damage is scaled by 1.3.
                float goal = Value(R, r, bi, MDmg); // a missing table reads 0: no force, still the floor below
                for (int x = src; x < bi; x++) goal = Mathf.Max(goal, Value(R, r, x, MDmg));
                float step = Step(R, src, bi);
                float floor = oldD * step;
                goal = Mathf.Max(goal, floor);
                if (oldD > 0 && goal > oldD) own.D = ScaleCombat(own.D, goal / oldD);

                // Per-level damage follows the same pattern: the reference growth over the lands
                // passed, floored by the item's own growth times the step.
                float oldLvl = Combat(own.DL);
                float targetLvl = Value(R, r, bi, MDmgL);
                for (int x = src; x < bi; x++) targetLvl = Mathf.Max(targetLvl, Value(R, r, x, MDmgL));
                targetLvl = Mathf.Max(targetLvl, oldLvl * step);
                if (targetLvl > oldLvl)
                {
                    if (oldLvl > 0)
                    {
                        own.DL = ScaleCombat(own.DL, targetLvl / oldLvl);
                    }
                    else if (Combat(own.D) > 0)
                    {
                        // No growth of its own: growth follows the damage
                        // profile, while the chop/pickaxe line is kept.
                        var myLvl = s.m_damagesPerLevel;
                        // Example: base damage 52 and a target growth of 5.2 give a per-level
                        // profile of one tenth of the base damage.
                        own.DL = ScaleCombat(own.D, targetLvl / Combat(own.D));
                        own.DL.m_chop = myLvl.m_chop; own.DL.m_pickaxe = myLvl.m_pickaxe;
                    }
                }
            }
            else
            {
                if (unmeasured)
                {
                    // No measured cell: block and deflection follow the
                    // land curve.
                    float defScale = CurveRatio(R, 4, src, bi), defLScale = CurveRatio(R, 6, src, bi);
                    if (defScale > 1f) { own.Block *= defScale; own.BlockL *= defScale; }
                    if (defLScale > 1f) { own.Defl *= defLScale; own.DeflL *= defLScale; }
                }
                else
                {
                    // Block follows the same station's references where there
                    // are any, and the class's own step at least.
                    string station = StationOf(name);
                    // The class's own average step between its first and last measured lands is
                    // used to raise the item's block.
                    float bScale = ClassStep(R, r, MBlock, src, bi);
                    float refBlock = SameStation(R, r, bi, station, MBlock), refBlockL = SameStation(R, r, bi, station, MBlockL);
                    // SameStation returns -1 when there is no same-station reference, and only
                    // then does the class's extrapolated value take over.
                    if (refBlock < 0) refBlock = Value(R, r, bi, MBlock);
                    if (refBlockL < 0) refBlockL = Value(R, r, bi, MBlockL);
                    // The result never falls below the item's own block. Otherwise it takes
                    // whichever is larger of the reference value and the item's block raised by
                    // the class step.
                    own.Block = Mathf.Max(own.Block, Mathf.Max(refBlock, own.Block * bScale));
                    own.BlockL = Mathf.Max(own.BlockL, Mathf.Max(refBlockL, own.BlockL * bScale));
                    own.Defl = Mathf.Max(own.Defl, Value(R, r, bi, MDefl));
                    own.DeflL = Mathf.Max(own.DeflL, Value(R, r, bi, MDeflL));
                }
            }
            // Durability is raised to the reference only for items that use durability. It is
            // never lowered.
            if (s.m_useDurability)
            {
                own.Dur = Mathf.Max(own.Dur, Value(R, r, bi, MDur));
                own.DurL = Mathf.Max(own.DurL, Value(R, r, bi, MDurL));
            }
            // The item's upgrade levels are kept: the brand resets quality to
            // one, so the base values never fall below what they reached.
            if (up > 0)
            {
                if (!shield && cls != Summon)
                {
                    float grown = Combat(baseD) + Combat(baseDL) * up;
                    float aOwn = Combat(own.D);
                    if (aOwn > 0 && grown > aOwn) own.D = ScaleCombat(own.D, grown / aOwn);
                }
                if (armour) own.Block = Mathf.Max(own.Block, s.m_armor + s.m_armorPerLevel * up);
                else if (shield)
                {
                    own.Block = Mathf.Max(own.Block, s.m_blockPower + s.m_blockPowerPerLevel * up);
                    own.Defl = Mathf.Max(own.Defl, s.m_deflectionForce + s.m_deflectionForcePerLevel * up);
                }
                if (s.m_useDurability) own.Dur = Mathf.Max(own.Dur, s.m_maxDurability + s.m_durabilityPerLevel * up);
            }
            // Chop and pickaxe travel by their own uninflated line.
            float quality = ItemBaseRolls.Damage(it), qualityL = ItemBaseRolls.DamagePerLevel(it);
            own.D.m_chop = s.m_damages.m_chop * quality + s.m_damagesPerLevel.m_chop * qualityL * up;
            own.D.m_pickaxe = s.m_damages.m_pickaxe * quality + s.m_damagesPerLevel.m_pickaxe * qualityL * up;
            own.DL.m_chop = s.m_damagesPerLevel.m_chop * qualityL;
            own.DL.m_pickaxe = s.m_damagesPerLevel.m_pickaxe * qualityL;
            // The reference that was closest to the result, for the tooltip.
            own.Ref = RefFor(R, r, hands, bi, shield ? own.Block : Combat(own.D), StationOf(name))?.Prefab;
            return own;
        }

        // The median of a class's references at a land made at the same
        // station, or -1 when there are none.
        static float SameStation(Refs R, string cls, int bi, string station, int k)
        {
            // Wildcards and items without a station give -1, which callers read as "no
            // same-station reference". Example: same-station block values 20, 30 and 40 give 30.
            if (station == null || cls.Contains("*")) return -1f;
            var vals = new List<float>();
            foreach (var r in R.Rows)
                if (r.Bi == bi && r.Cls == cls && r.Recipe?.m_craftingStation != null && r.Recipe.m_craftingStation.m_name == station)
                    vals.Add(r.M[k]);
            return vals.Count > 0 ? Median(vals) : -1f;
        }
        /// <summary>
        /// Average growth per land for a class, measured only between its first and last lands
        /// where metric k is positive. The src and dst values only gate the early return.
        /// </summary>
        static float ClassStep(Refs R, string cls, int k, int src, int dst)
        {
            if (dst <= src) return 1f;
            // The class's own average step between its first and last
            // measured land; 1 if it does not rise.
            int lo = -1, hi = -1;
            for (int b = 0; b < Order.Length; b++)
                if (R.Cells[b].TryGetValue(cls, out var c) && c[k] > 0)
                {
                    if (lo < 0) lo = b;
                    hi = b;
                }
            // A class measured at fewer than two lands gets 1.
            if (lo < 0 || hi <= lo) return 1f;
            float span = R.Cells[hi][cls][k] / R.Cells[lo][cls][k];
            if (span <= 1f) return 1f;
            // Example: block 20 at land 1 and 60 at land 5 give a span of 3, so the step is
            // 3^(1/4), about 1.32.
            return Mathf.Pow(span, 1f / (hi - lo));
        }

        // What a blocking item at a land should be worth, and its class's
        // own step towards it.
        public static bool BlockTarget(ItemDrop.ItemData it, Biome b, out float target, out float step, out bool sameStation)
        {
            // Returns false for weapons and classless items. For shields and armour it reports the
            // target block at land b, whether that target came from same-station references, and
            // the class step from the item's current land.
            target = 0f; step = 1f; sameStation = false;
            var R = Build();
            if (R == null || it?.m_dropPrefab == null) return false;
            string cls = ClassOf(it.m_shared, it.m_dropPrefab.name), hands = Hands(it.m_shared);
            if (cls == null || Group(hands) == "weapon") return false;
            string r = Effective(R, cls, hands);
            int bi = Index(b);
            target = SameStation(R, r, bi, StationOf(it.m_dropPrefab.name), MBlock);
            sameStation = target >= 0f;
            if (!sameStation) target = Value(R, r, bi, MBlock);
            step = ClassStep(R, r, MBlock, Index(BiomeOf(it)), bi);
            return true;
        }
        static string StationOf(string prefab)
        {
            // Uses the same recipe choice as RecipeOf, so an enabled recipe's station wins.
            var r = RecipeOf(prefab);
            return r?.m_craftingStation == null ? null : r.m_craftingStation.m_name;
        }
        // The reference a brand follows now, picked the same way Compute
        // picks it.
        static string RefNow(ItemDrop.ItemData it, Data d)
        {
            // Repeats Compute's choice of reference against the current catalogue, so a rebuilt
            // catalogue can name a different reference than the stored Ref. Level-only rows have
            // none.
            var R = Build();
            if (R == null || d == null || d.LevelOnly || it?.m_dropPrefab == null) return null;
            string name = it.m_dropPrefab.name, cls = ClassOf(it.m_shared, name), hands = Hands(it.m_shared);
            if (cls == null) return null;
            string r = Effective(R, cls, hands);
            bool blocking = hands == "shield" || hands == Armour;
            // One-handed ascension is judged against the one-handed wildcard, the same override
            // Compute applies.
            if (!blocking && ItemBaseRolls.OneHandedAscension(it)) r = "*/1h";
            return RefFor(R, r, hands, Index(d.Biome), blocking ? d.Block : Combat(d.D), StationOf(name))?.Prefab;
        }

        public static string UpgradeRef(ItemDrop.ItemData it)
        {
            Data d = Of(it);
            // Falls back to the reference stored at branding when no current reference can be
            // found.
            return d == null ? null : RefNow(it, d) ?? d.Ref;
        }
        // What the item's own class is measured at in a land: its damage,
        // block, the reference row it is judged against - and whether that
        // class is referenced at all.
        public static bool Reference(ItemDrop.ItemData it, Biome b, out float dmg, out float block, out string refPrefab)
        {
            // Returns true for any classed item, even when the values are 0. The reference is
            // picked by block for shields and armour and by damage for weapons, with no station
            // preference.
            dmg = block = 0; refPrefab = null;
            var R = Build();
            if (R == null || it?.m_dropPrefab == null) return false;
            string cls = ClassOf(it.m_shared, it.m_dropPrefab.name), hands = Hands(it.m_shared);
            if (cls == null) return false;
            string r = Effective(R, cls, hands);
            int bi = Index(b);
            dmg = Value(R, r, bi, MDmg); block = Value(R, r, bi, MBlock);
            refPrefab = RefFor(R, r, hands, bi, Group(hands) != "weapon" ? block : dmg)?.Prefab;
            return true;
        }

        // The reference damage and growth of the item's class at a land.
        internal static bool ReferenceDamage(ItemDrop.ItemData it, Biome biome, out float damage, out float growth)
        {
            // Unlike Reference, this returns true only when a positive reference damage exists.
            damage = growth = 0;
            var R = Build();
            if (R == null || it?.m_dropPrefab == null) return false;
            string cls = ClassOf(it.m_shared, it.m_dropPrefab.name), hands = Hands(it.m_shared);
            if (cls == null) return false;
            string r = Effective(R, cls, hands);
            int bi = Index(biome);
            damage = Value(R, r, bi, MDmg); growth = Value(R, r, bi, MDmgL);
            return damage > 0;
        }
        public static float CombatDamage(HitData.DamageTypes d) { return Combat(d); }

        public static bool Preview(string essence, ItemDrop.ItemData it, out float dmg, out float block, out bool curve)
        {
            dmg = block = 0; curve = false;
            // Runs Compute without writing anything to the item, so the result can be shown before
            // the brand is used.
            var R = Build();
            if (R == null || !Targets.ContainsKey(essence ?? "") || it?.m_dropPrefab == null) return false;
            var result = Compute(essence, Targets[essence], it, R, Index(BiomeOf(it)), Mathf.Max(0, it.m_quality - 1));
            if (result == null) return false;
            string cls = ClassOf(it.m_shared, it.m_dropPrefab.name);
            // Curve is true for items that are not one-handed ascensions and whose class is
            // curve-only or whose effective cell is measured nowhere.
            curve = !ItemBaseRolls.OneHandedAscension(it) && (CurveOnly(cls) || !Measured(R, Effective(R, cls, Hands(it.m_shared))));
            dmg = Combat(result.D); block = result.Block;
            return true;
        }

        // Tooltip lines, not saved.
        public static string Line(ItemDrop.ItemData it)
        {
            Data d = Of(it);
            // Null for unbranded items. The brand's display name is looked up as an item prefab.
            return d == null ? null : string.Format(L.Id("ascend.line", "Ascended: {0} ({1})"), BiomeName(d.Biome), ItemName(d.Essence));
        }
        // The brand line, and for a weapon its damage before and after.
        public static string Result(ItemDrop.ItemData it, float damageBefore)
        {
            string line = Line(it);
            Data d = Of(it);
            // The comparison line is added only for full brands on non-armour items with a known
            // positive damage before branding.
            if (line == null || d == null || d.LevelOnly || IsArmour(it) || damageBefore <= 0f)
                return line;
            // GetDamage goes through the Damage postfix, so this is the damage after branding.
            float after = Combat(it.GetDamage());
            return after <= 0f ? line : line + "\n" + string.Format(L.Id("ascend.damage", "Damage {0:0} -> {1:0}"), damageBefore, after);
        }
        public static string ActionText(string essence)
        {
            Biome target;
            // Null for anything that is not a known brand.
            return !Targets.TryGetValue(essence ?? "", out target)
                ? null
                : string.Format(L.Id("ascend.action3", "Ascends an item to {0}. Damage, block and armour always rise: to that land's items (armour and shields: made at the same station), and at least by the step between lands"), BiomeName(target));
        }
        /// <summary>
        /// Example: quality 3 gives the base plus 2 × per-level. Full brands use the stored values;
        /// unbranded and level-only items use the shared ones.
        /// </summary>
        public static float PlainDurability(ItemDrop.ItemData it, int quality)
        {
            Data d = Of(it);
            return d == null || d.LevelOnly
                ? it.m_shared.m_maxDurability + it.m_shared.m_durabilityPerLevel * Mathf.Max(0, quality - 1)
                : d.Dur + d.DurL * Mathf.Max(0, quality - 1);
        }

        /// <summary>
        /// True only for the four armour slots.
        /// </summary>
        static bool IsArmour(ItemDrop.ItemData it) { return it?.m_shared != null && Hands(it.m_shared) == Armour; }

        // Upgrade recipes. A branded item is upgraded with a clone of its
        // reference's recipe: that recipe's station and ingredients. One
        // clone per (prefab, reference).
        static readonly Dictionary<(string, string), Recipe> clones = new Dictionary<(string, string), Recipe>();
        static readonly HashSet<Recipe> cloneSet = new HashSet<Recipe>();
        public static Recipe UpgradeRecipe(ItemDrop.ItemData it)
        {
            var d = Of(it);
            // Unbranded items, level-only rows without a reference, and calls made before ObjectDB
            // loads all get no clone.
            if (d == null || d.Ref == null || it.m_dropPrefab == null || ObjectDB.instance == null) return null;
            // A new ObjectDB instance invalidates every clone, because the clones point at recipes
            // and items from the old database.
            if (cloneDb != ObjectDB.instance) { clones.Clear(); cloneSet.Clear(); cloneDb = ObjectDB.instance; }
            // The current reference is preferred, so a rebuilt catalogue can lead to a different
            // clone for the same item.
            string refPrefab = RefNow(it, d) ?? d.Ref;
            var key = (it.m_dropPrefab.name, refPrefab);
            Recipe clone;
            if (clones.TryGetValue(key, out clone)) return clone;
            var orig = RecipeOf(refPrefab);
            var drop = it.m_dropPrefab.GetComponent<ItemDrop>();
            Recipe made = null;
            if (orig != null && drop != null)
            {
                // The copy keeps the reference recipe's station and ingredients but produces this
                // item, one at a time, and is always enabled.
                made = UnityEngine.Object.Instantiate(orig);
                made.name = "PT_Ascend_" + key.Item1 + "_" + key.Item2;
                made.m_item = drop; made.m_amount = 1; made.m_enabled = true;
                cloneSet.Add(made);
            }
            clones[key] = made; // negative too: a class without a recipe must not recheck
            return made;
        }
        /// <summary>
        /// True only for recipes this class instantiated.
        /// </summary>
        public static bool IsUpgradeClone(Recipe r) { return r != null && cloneSet.Contains(r); }

        // Row predicate: a branded item pairs only with its own upgrade
        // clone; every other item with anything but a clone. While
        // salvaging, only clones are excluded.
        public static bool Pairs(Recipe recipe, ItemDrop.ItemData item)
        {
            // While salvaging, or without an item, any recipe except a clone pairs.
            if (CraftSalvage.Salvaging || item == null) return !IsUpgradeClone(recipe);
            var upgrade = UpgradeRecipe(item);
            // A branded item with a clone pairs only with that exact clone. Every other item pairs
            // with anything but a clone.
            return upgrade != null ? ReferenceEquals(recipe, upgrade) : !IsUpgradeClone(recipe);
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new Type[] { typeof(int), typeof(float) })]
        static class Damage
        {
            [HarmonyPriority(Priority.First)]
            static void Postfix(ItemDrop.ItemData __instance, int quality, float worldLevel, ref HitData.DamageTypes __result)
            {
                // Runs first among postfixes and replaces the result entirely, so later postfixes
                // see the brand's values.
                Data d = Of(__instance);
                if (d == null || d.LevelOnly || IsArmour(__instance)) return;
                var result = d.D;
                // Example: quality 3 adds the per-level damage twice to the base.
                if (quality > 1) result.Add(d.DL, quality - 1);
                // A sceptre swinging physically converts the branded damage, and the world-level
                // bonus is added after that conversion.
                if (Sceptres.SwingPhysical(__instance)) result = Sceptres.PhysicalOf(result);
                if (worldLevel > 0f && Game.instance != null) result.IncreaseEqually(worldLevel * Game.instance.m_worldLevelGearBaseDamage, true);
                __result = result;
            }
        }
        // The repair bar is GetMaxDurability's: repair clamps to it and the
        // HUD draws it.
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetMaxDurability", new Type[] { typeof(int) })]
        static class Durability
        {
            [HarmonyPriority(Priority.First)]
            static void Postfix(ItemDrop.ItemData __instance, int quality, ref float __result)
            {
                // The maximum becomes the stored durability plus its per-level value for each
                // quality above the first. Level-only rows leave the result untouched.
                Data d = Of(__instance);
                if (d != null && !d.LevelOnly) __result = d.Dur + Mathf.Max(0, quality - 1) * d.DurL;
            }
        }

        // Block power and armor are reads of the item's own stats; the
        // tooltip then picks up the raised values for free.
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBaseBlockPower", new Type[] { typeof(int) })]
        static class Block
        {
            [HarmonyPriority(Priority.First)]
            static void Postfix(ItemDrop.ItemData __instance, int quality, ref float __result)
            {
                // Armour is excluded here because its Block field holds armour, which is served by
                // GetArmor instead.
                Data d = Of(__instance);
                if (d != null && !d.LevelOnly && !IsArmour(__instance)) __result = d.Block + Mathf.Max(0, quality - 1) * d.BlockL;
            }
        }
        // Ascended armour is its reference's too, plus the world level bonus.
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor", new Type[] { typeof(int), typeof(float) })]
        static class ArmourValue
        {
            [HarmonyPriority(Priority.First)]
            static void Postfix(ItemDrop.ItemData __instance, int quality, float worldLevel, ref float __result)
            {
                // Only full brands on armour items are affected. The world-level bonus is added
                // only while a Game instance exists.
                Data d = Of(__instance);
                if (d == null || d.LevelOnly || !IsArmour(__instance)) return;
                __result = d.Block + Mathf.Max(0, quality - 1) * d.BlockL
                    + (Game.instance != null ? worldLevel * Game.instance.m_worldLevelGearBaseAC : 0f);
            }
        }
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDeflectionForce", new Type[] { typeof(int) })]
        static class Deflection
        {
            [HarmonyPriority(Priority.First)]
            static void Postfix(ItemDrop.ItemData __instance, int quality, ref float __result)
            {
                // Shields and weapons get the stored deflection. Armour is skipped because its row
                // stores no deflection.
                Data d = Of(__instance);
                if (d != null && !d.LevelOnly && !IsArmour(__instance)) __result = d.Defl + Mathf.Max(0, quality - 1) * d.DeflL;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        static class UpgradeList
        {
            [HarmonyPriority(Priority.First)]
            static void Prefix(InventoryGui __instance, List<Recipe> recipes)
            {
                // Only runs when the InCraftTab method was found and returns false for this
                // inventory panel, and never while salvaging.
                if (CraftSalvage.Salvaging || recipes == null || inCraftTab == null || (bool)inCraftTab.Invoke(__instance, null)) return;
                var p = Player.m_localPlayer; var station = p?.GetCurrentCraftingStation();
                // Needs a current crafting station that is not an upgrader.
                if (station == null || station.m_upgrader) return;
                foreach (var item in p.GetInventory().GetAllItems())
                {
                    if (!Has(item)) continue;
                    var clone = UpgradeRecipe(item);
                    // A branded item's clone is added only at the clone's own station, and only
                    // once.
                    if (clone?.m_craftingStation == null || clone.m_craftingStation.m_name != station.m_name || recipes.Contains(clone)) continue;
                    recipes.Add(clone);
                }
            }
        }
        [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
        static class UpgradeRow
        {
            /// <summary>
            /// Returning false makes Harmony skip AddRecipeToList, so a pair that does not match
            /// never becomes a row.
            /// </summary>
            static bool Prefix(Recipe recipe, ItemDrop.ItemData item)
            { return Pairs(recipe, item); }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        static class UpgradeListClean
        {
            // Runs after every other UpdateRecipeList patch, so every
            // survivor below is what is really laid out.
            [HarmonyPriority(Priority.Last)]
            static void Postfix(InventoryGui __instance)
            {
                // Exceptions are reported through Guard.Report and swallowed, so the rest of the
                // recipe list still lays out.
                try
                {
                    var available = __instance.m_availableRecipes;
                    if (available == null) return;
                    // Rows that don't pair are destroyed, not merely hidden.
                    for (int i = available.Count - 1; i >= 0; i--)
                    {
                        // Walks the list backwards so that RemoveAt does not skip the next entry.
                        var pair = available[i];
                        if (Pairs(pair.Recipe, pair.ItemData)) continue;
                        if (pair.InterfaceElement != null) UnityEngine.Object.Destroy(pair.InterfaceElement);
                        available.RemoveAt(i);
                    }
                    // SeneaLUI keeps its own copy of the recipe set; filter
                    // its entries too.
                    if (!looked)
                    {
                        // The flag is set before the lookup, so the reflection is attempted only
                        // once. If the type or field is missing, talmevik stays null and the block
                        // below is skipped.
                        looked = true;
                        talmevik = AccessTools.Field(AccessTools.TypeByName("SeneaLUI.Inv.CraftState"), "Entries");
                    }
                    // The field is read as a static, with no instance, and must hold a list for
                    // the filtering to run.
                    if (talmevik?.GetValue(null) is System.Collections.IList entries)
                    {
                        for (int i = entries.Count - 1; i >= 0; i--)
                        {
                            var e = entries[i]; if (e == null) continue;
                            // The Recipe and Item fields are read by reflection, and each entry is
                            // checked with the same Pairs rule as the game's own list.
                            var t = Traverse.Create(e);
                            if (!Pairs(t.Field("Recipe").GetValue<Recipe>(), t.Field("Item").GetValue<ItemDrop.ItemData>())) entries.RemoveAt(i);
                        }
                    }
                }
                catch (Exception e) { Guard.Report("восхождение: список улучшений", e); }
            }
            /// <summary>
            /// talmevik caches the reflected field, and looked records that the lookup has already
            /// been tried.
            /// </summary>
            static FieldInfo talmevik; static bool looked;
        }

        // A branded item's upgrade is always priced by its own upgrade
        // clone (or its base recipe), never by a recipe that does not pair
        // with it.
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        static class UpgradeCost
        {
            [HarmonyPriority(Priority.First)]
            static void Prefix(InventoryGui __instance)
            {
                // Reads the item and recipe that are about to be crafted, before DoCrafting runs.
                var item = __instance.m_craftUpgradeItem;
                var recipe = __instance.m_craftRecipe;
                // Nothing changes when the pair already matches or while salvaging.
                if (item == null || recipe == null || CraftSalvage.Salvaging || Pairs(recipe, item)) return;
                // A branded item uses its clone. Without a clone, it falls back to its own base
                // recipe.
                var own = UpgradeRecipe(item) ?? (item.m_dropPrefab != null ? RecipeOf(item.m_dropPrefab.name) : null);
                if (own == null || own == recipe) return;
                Plugin.Log?.LogInfo($"[Ascend] upgrade of {item.m_dropPrefab?.name} priced by {own.name} instead of {recipe.name}");
                // The swap happens before DoCrafting runs, so the cost and station checks use the
                // replacement recipe.
                __instance.m_craftRecipe = own;
            }
        }
        /// <summary>
        /// Resolved once. If the method is not found this stays null, and UpgradeList then adds
        /// nothing.
        /// </summary>
        static readonly MethodInfo inCraftTab = AccessTools.Method(typeof(InventoryGui), "InCraftTab");
    }
}
