/*
 * Adds the hall rooms and the hall map to the game as items, draws their icons and extends their
 * tooltips. Harmony postfixes on ObjectDB.Awake and ObjectDB.CopyOtherDB call Safely, which runs
 * Make. Make calls Item once per room definition and once for the map. Item clones the Stone
 * prefab under a hidden holder, sets its own names, stack and tint, and hands the result to
 * Content.Item. Icons are built from 64-pixel registry layers when these exist, and drawn pixel by
 * pixel at 128 pixels otherwise. The caches made, layers and shelf hold state between calls. A map
 * instance keeps its encoded HallMap in custom data under MapKey, and the tooltip postfix decodes
 * it from there.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree.Encounters.HallMaps
{
    // Комнаты и карта чертогов как предметы Вальхейма.
    //
    // Основа — копия предмета из игры (камня), не новая модель.
    //
    //   · Комната   — имя и описание свои строки, свой значок (плитка
    //                 биома и знак типа комнаты).
    //   · Карта     — значок один на все карты, а что в ней записано, хранит
    //                 custom data экземпляра; это видно в подсказке.
    public static class HallMapItems
    {
        // Размер стопки обычной комнаты.
        public const int Stack = 20;

        // ── Предметы, не комнаты ─────────────────────────────────────────────

        // Ключ custom data, в котором экземпляр карты хранит свою запись.
        public const string MapKey = "pt.hmap.map";

        // Заведённые предметы, по id.
        private static readonly Dictionary<string, GameObject> made = new Dictionary<string, GameObject>();

        // Неактивный держатель копий префабов.
        private static GameObject shelf;

        // Ошибку заведения предметов пишем в лог один раз.
        private static bool told;

        /// <summary>
        /// Public orange for unique rooms. It is the same colour as the hex FF762B in RoomTip's
        /// markup: 255, 118 and 43 are FF, 76 and 2B.
        /// </summary>
        public static readonly Color UniqueColour = new Color32(255, 118, 43, 255);

        /// <summary>
        /// Stone tint for the tablets of unique rooms, used both in the drawn 128-pixel icon and in
        /// the halved 64-pixel tablet.
        /// </summary>
        private static readonly Color UniqueTint = new Color(0.75f, 0.45f, 0.25f);

        // Слои значков из реестра, по id слоя.
        private static readonly Dictionary<string, Sprite> layers = new Dictionary<string, Sprite>();

        // ── Узнавание ────────────────────────────────────────────────────────

        public static bool IsRoom(ItemDrop.ItemData it)
        {
            // An item counts as a room only when its drop prefab name is a room id known to
            // HallMapDefs. A null item or a missing prefab gives false.
            return it?.m_dropPrefab != null && HallMapDefs.Get(it.m_dropPrefab.name) != null;
        }

        /// <summary>
        /// Uses the same lookup as IsRoom, but returns the definition, or null for a non-room or a
        /// null item.
        /// </summary>
        public static RoomDef DefOf(ItemDrop.ItemData it)
        {
            return it?.m_dropPrefab != null ? HallMapDefs.Get(it.m_dropPrefab.name) : null;
        }

        /// <summary>
        /// Only the prefab name is compared, so a map item with no custom data still counts.
        /// </summary>
        public static bool IsMapLook(ItemDrop.ItemData it)
        {
            return it?.m_dropPrefab != null && it.m_dropPrefab.name == "PT_HallMap";
        }

        // Поверхностная копия общих данных предмета, чтобы не менять сам камень.
        private static readonly MethodInfo copy =
            AccessTools.Method(typeof(object), "MemberwiseClone");

        // ── Надписи ──────────────────────────────────────────────────────────

        public static string TypeName(RoomType t)
        {
            // Localised labels with English fallbacks. BossRoom and any value not listed all fall
            // through to "Boss Room".
            switch (t)
            {
                case RoomType.Armory: return L.Id("enc.hmap.type.armory", "Armory");
                case RoomType.Treasury: return L.Id("enc.hmap.type.treasury", "Treasury");
                case RoomType.Forge: return L.Id("enc.hmap.type.forge", "Forge");
                case RoomType.OreHall: return L.Id("enc.hmap.type.orehall", "Ore Hall");
                case RoomType.Burial: return L.Id("enc.hmap.type.burial", "Burial Hall");
                case RoomType.Cartographer: return L.Id("enc.hmap.type.cartographer", "Cartographer's Hall");
                case RoomType.Gemcutter: return L.Id("enc.hmap.type.gemcutter", "Gemcutter's Hall");
                default: return L.Id("enc.hmap.type.bossroom", "Boss Room");
            }
        }

        public static string BiomeName(Theme b)
        {
            // North and any unlisted value share the "Deep North" label.
            switch (b)
            {
                case Theme.Meadows: return L.Id("enc.hmap.biome.meadows", "Meadows");
                case Theme.Forest: return L.Id("enc.hmap.biome.forest", "Black Forest");
                case Theme.Swamp: return L.Id("enc.hmap.biome.swamp", "Swamp");
                case Theme.Mountain: return L.Id("enc.hmap.biome.mountain", "Mountains");
                case Theme.Plains: return L.Id("enc.hmap.biome.plains", "Plains");
                case Theme.Mist: return L.Id("enc.hmap.biome.mist", "Mistlands");
                case Theme.Ash: return L.Id("enc.hmap.biome.ash", "Ashlands");
                default: return L.Id("enc.hmap.biome.north", "Deep North");
            }
        }

        // Биом для английского имени комнаты по умолчанию.
        private static string BiomeOf(Theme b)
        {
            // English default text only. Name puts it after " of " as the fallback for a room's
            // NameKey.
            switch (b)
            {
                case Theme.Meadows: return "the Meadows";
                case Theme.Forest: return "the Black Forest";
                case Theme.Swamp: return "the Swamp";
                case Theme.Mountain: return "the Mountains";
                case Theme.Plains: return "the Plains";
                case Theme.Mist: return "the Mistlands";
                case Theme.Ash: return "the Ashlands";
                default: return "the Deep North";
            }
        }

        // Тип для английских имён комнат. Остальные — как имя значения.
        private static string EnglishType(RoomType t)
        {
            // Any type without its own case prints its enum name, so Armory, Treasury and Forge
            // stay as they are.
            switch (t)
            {
                case RoomType.Gemcutter: return "Gemcutter's Hall";
                case RoomType.Cartographer: return "Cartographer's Hall";
                case RoomType.BossRoom: return "Boss Room";
                case RoomType.Burial: return "Burial Hall";
                case RoomType.OreHall: return "Ore Hall";
                default: return t.ToString();
            }
        }

        /// <summary>
        /// The checks go in order: unique rooms first, then rooms tied to a named boss, then the
        /// general pattern. For example, a Forge room in the Swamp falls back to "Forge of the
        /// Swamp" when NameKey has no translation.
        /// </summary>
        public static string Name(RoomDef d)
        {
            if (d.Unique) return UniqueName(d);
            if (d.Hildir != null) return L.Id(d.NameKey, HildirEnglishRoom(d.Hildir));
            return L.Id(d.NameKey, EnglishType(d.Type) + " of " + BiomeOf(d.Biome));
        }

        public static string UniqueName(RoomDef d)
        {
            switch (d.UniqueKey)
            {
                case "marinertomb": return L.Id("enc.hmap.unique.marinertomb", "Mariner's Tomb");
                case "runearchive": return L.Id("enc.hmap.unique.runearchive", "Runecarver's Archive");
                case "monolithhall": return L.Id("enc.hmap.unique.monolithhall", "Hall of Three Monoliths");
                case "blighthall": return L.Id("enc.hmap.unique.blighthall", "Blighted Hall");
            }
            // An unknown unique key falls back to the raw room id, so a name is never empty.
            return d.Id;
        }

        // Правило уникальной комнаты словами.
        public static string RuleText(RoomDef d)
        {
            // Text shown in place of Gives for unique rooms.
            switch (d.Rule)
            {
                case "rare-keeper": return L.Id("enc.hmap.rule.rare-keeper", "A ship burial: a rare keeper guards the drakkar's hoard. The hoard opens only when the keeper falls");
                case "rune-racks": return L.Id("enc.hmap.rule.rune-racks", "A runecarver's archive: its racks hold runes and currency instead of weapons, under a strong guard");
                case "monoliths": return L.Id("enc.hmap.rule.monoliths", "Three rune monoliths stand here: three monolith trials of the map's level, one by one. Each won trial gives a monolith's loot and a Visage of the First Warden");
                case "blight": return L.Id("enc.hmap.rule.blight", "The blight mist floods this hall: its enemies are corrupted, its loot comes from the corrupted source, with a Corrupted Visage");
            }
            // An unknown rule is shown as its raw string, and a null rule becomes an empty line.
            return d.Rule ?? "";
        }

        // Описание уникальной комнаты-предмета.
        private static string UniqueFlavor(RoomDef d)
        {
            // Item description for unique rooms, used in place of Gives. An unknown key gives an
            // empty description.
            switch (d.UniqueKey)
            {
                case "marinertomb": return L.Id("enc.hmap.unique.marinertomb.flavor", "The sea gave him back to the mire, and the mire keeps what it is given.");
                case "runearchive": return L.Id("enc.hmap.unique.runearchive.flavor", "Every rune he ever cut is still here. So is the one who guards them.");
                case "monolithhall": return L.Id("enc.hmap.unique.monolithhall.flavor", "Three stones remember the First Warden. Each asks to be answered.");
                case "blighthall": return L.Id("enc.hmap.unique.blighthall.flavor", "The mist came in through the floor, and nothing left the way it came.");
            }
            return "";
        }

        // Предмет, чей значок служит знаком уникальной комнаты.
        private static string UniqueSign(RoomDef d)
        {
            // These are item prefab ids. The first icon of that item is drawn as the room's sign.
            // An unknown unique key falls back to the sign for its room type.
            switch (d.UniqueKey)
            {
                case "marinertomb": return "TrophySerpent";
                case "runearchive": return "PT_RuneOfInsight";
                case "monolithhall": return "PT_FirstWardenVisage";
                case "blighthall": return "PT_CorruptedWardenVisage";
                default: return TypeSign(d.Type);
            }
        }

        /// <summary>
        /// A key without a case is returned unchanged. BossName routes the same four prefab keys
        /// here.
        /// </summary>
        public static string HildirName(string key)
        {
            switch (key)
            {
                case "Brenna": return L.Id("enc.hmap.boss.brenna", "Brenna");
                case "Geirrhafa": return L.Id("enc.hmap.boss.geirrhafa", "Geirrhafa");
                case "ZilThungr": return L.Id("enc.hmap.boss.zilthungr", "Zil and Thungr");
                case "Reto": return L.Id("enc.hmap.boss.reto", "Lord Reto");
                default: return key;
            }
        }

        /// <summary>
        /// English fallback for the NameKey of rooms with a named boss. An unknown key is returned
        /// as is.
        /// </summary>
        private static string HildirEnglishRoom(string key)
        {
            switch (key)
            {
                case "Brenna": return "Brenna's Hall";
                case "Geirrhafa": return "Geirrhafa's Hall";
                case "ZilThungr": return "Hall of Zil and Thungr";
                case "Reto": return "Lord Reto's Hall";
            }
            return key;
        }

        // Часть id слоя значка для комнаты босса.
        private static string BossSlug(RoomDef d)
        {
            // A named boss key is lowercased. Otherwise the biome picks the slug. Ash, North and
            // any other value give "fader", so a Mountain boss room without a named boss gets the
            // layer "boss-moder".
            if (d.Hildir != null) return d.Hildir.ToLowerInvariant();
            switch (d.Biome)
            {
                case Theme.Meadows: return "eikthyr";
                case Theme.Forest: return "elder";
                case Theme.Swamp: return "bonemass";
                case Theme.Mountain: return "moder";
                case Theme.Plains: return "yagluth";
                case Theme.Mist: return "queen";
                default: return "fader";
            }
        }

        /// <summary>
        /// Trophy whose icon marks a boss room. Rooms without a named boss take the biome's seal
        /// trophy.
        /// </summary>
        private static string BossTrophy(RoomDef d)
        {
            switch (d.Hildir)
            {
                case "Brenna": return "TrophySkeletonHildir";
                case "Geirrhafa": return "TrophyCultist_Hildir";
                case "ZilThungr": return "TrophyGoblinBruteBrosBrute";
                case "Reto": return "TrophyCharredMelee";
                default: return Seal(d.Biome);
            }
        }

        // Что даёт комната своего типа.
        public static string Gives(RoomType t)
        {
            // Description of ordinary room items and the green line in RoomTip. Every unlisted
            // type, BossRoom included, gets the boss text.
            switch (t)
            {
                case RoomType.Armory: return L.Id("enc.hmap.gives.armory", "Weapon racks and weapon rewards, held by its guards");
                case RoomType.Treasury: return L.Id("enc.hmap.gives.treasury", "Chests, gold and fitting equipment behind a fight");
                case RoomType.Forge: return L.Id("enc.hmap.gives.forge", "Alloys and materials at its forge once the fight is won");
                case RoomType.OreHall: return L.Id("enc.hmap.gives.orehall", "Ore veins that open once the hall is cleared (no pickaxe needed to go on)");
                case RoomType.Burial: return L.Id("enc.hmap.gives.burial", "The undead, urns and item racks of the dead");
                case RoomType.Cartographer: return L.Id("enc.hmap.gives.cartographer", "Two or three treasure maps in its chests once the fight is won");
                case RoomType.Gemcutter: return L.Id("enc.hmap.gives.gemcutter", "Uncut skill gems and Awakening Chisels in its chests once the fight is won");
                default: return L.Id("enc.hmap.gives.bossroom", "An extra boss fight with its own loot. It never gives ascension points: they come only from the final boss");
            }
        }

        /// <summary>
        /// Used as both the map item's display name and its tooltip title.
        /// </summary>
        public static string MapName => L.Id("enc.hmap.map", "Map of the Halls");

        // ── Заведение предметов ──────────────────────────────────────────────

        private static void Safely()
        {
            // Keeps any exception from escaping the ObjectDB patches. The told flag is never
            // reset, so only the first failure of the session reaches the log.
            try
            {
                Make();
            }
            catch (System.Exception e)
            {
                if (told) return;
                told = true;
                Plugin.Log?.LogError("[Чертоги/карты] предметы: " + e);
            }
        }

        private static void Make()
        {
            // Every item is a clone of Base. Until ObjectDB has items and Stone, Make does
            // nothing, and a later Awake or CopyOtherDB call tries again.
            var odb = ObjectDB.instance;
            if (odb == null || odb.m_items == null || odb.m_items.Count == 0 || odb.GetItemPrefab(Base) == null)
                return;
            // Counts only items created on this call; Item returns false for items already cached.
            int count = 0;
            foreach (var d in HallMapDefs.Rooms)
            {
                // The unique rarity is registered for the id on every call, even when the item
                // already exists.
                if (d.Unique) Rarity.Fix(d.Id, ItemRarity.Unique);
                // Unique rooms get stack 1, flavour text and a warm tint. Ordinary rooms get Stack
                // (20), their type's Gives text and the biome tint. The icon is passed as a lambda
                // so that it is drawn only when a new prefab is actually made.
                if (Item(odb, d.Id, Name(d), d.Unique ? UniqueFlavor(d) : Gives(d.Type), d.Unique ? 1 : Stack,
                        () => RoomIcon(odb, d), d.Unique ? new Color(1f, 0.7f, 0.35f) : BiomeTint(d.Biome)))
                    count++;
            }
            // The map item is built like a room, with stack 1. It always uses the single icon made
            // by MapIcon.
            if (Item(odb, "PT_HallMap", MapName, L.Id("enc.hmap.map-desc", "A folded plan of the halls, sealed in the book. It stays in its cell."), 1,
                    () => MapIcon(), new Color(0.85f, 0.75f, 0.55f)))
                count++;
            // When every item came from the cache, count is 0, so repeated calls neither log nor
            // scan the registry again.
            if (count > 0)
                Plugin.Log?.LogInfo("[Чертоги/карты] предметов комнат заведено: " + count);
            if (count > 0)
            {
                // The missing-layer check runs only after something new was made, matching the
                // first icon drawing.
                var missing = MissingLayers().ToList();
                if (missing.Count > 0)
                    Plugin.Log?.LogWarning("[Чертоги/карты] слоёв значков нет в реестре (hmap), рисуется запасной значок: " + string.Join(", ", missing));
            }
        }

        /// <summary>
        /// Prefixes each layer id from AllLayers with "hmap:" and keeps those the icon registry
        /// does not have.
        /// </summary>
        public static IEnumerable<string> MissingLayers()
        {
            return AllLayers().Where(id => !IconRegistry.Has("hmap:" + id));
        }

        /// <summary>
        /// Returns true only when a new prefab was created. Already made prefabs are reused, not
        /// rebuilt.
        /// </summary>
        private static bool Item(ObjectDB odb, string id, string name, string desc, int stack, System.Func<Sprite> icon, Color tint)
        {
            // A cached prefab that is still alive is handed to Content.Item again whenever this
            // ObjectDB lacks that id, as can happen after CopyOtherDB.
            if (made.TryGetValue(id, out var old) && old != null)
            {
                if (odb.GetItemPrefab(id) == null) Content.Item(old);
                return false;
            }
            // Make has already checked that Stone exists before any call reaches here.
            var src = odb.GetItemPrefab(Base);
            // Clones are parented under an inactive holder, so they stay inactive in the hierarchy
            // and are not live scene objects. DontDestroyOnLoad keeps them across scene loads.
            if (shelf == null)
            {
                shelf = new GameObject("PT_HallMapShelf");
                shelf.SetActive(false);
                Object.DontDestroyOnLoad(shelf);
            }
            var go = Object.Instantiate(src, shelf.transform);
            // Every lookup in this file identifies rooms and the map by prefab name, so the name
            // must equal the id.
            go.name = id;
            var drop = go.GetComponent<ItemDrop>();
            // The item data is cloned and its shared data shallow-copied, so the edits below
            // change only this item and not Stone's shared data.
            drop.m_itemData = drop.m_itemData.Clone();
            drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
            var sh = drop.m_itemData.m_shared;
            sh.m_name = name;
            sh.m_description = desc;
            // Every room and map item becomes a 0.5-weight, zero-value, teleportable material.
            sh.m_itemType = ItemDrop.ItemData.ItemType.Material;
            sh.m_maxStackSize = stack;
            sh.m_value = 0;
            sh.m_teleportable = true;
            sh.m_weight = 0.5f;
            sh.m_questItem = false;
            Sprite sprite = null;
            // A failed drawing is logged once per message, and the item keeps Stone's icons.
            try
            {
                sprite = icon();
            }
            catch (System.Exception e)
            {
                LogOnce.Say("[Чертоги/карты]", "значок " + id + ": " + e.Message, true);
            }
            // A null sprite, for example from MapIcon without a graphics device, also leaves
            // Stone's icons in place.
            if (sprite != null) sh.m_icons = new[] { sprite };
            Tint(go, tint);
            // Item instances made from this prefab point back to it, so their prefab name
            // identifies the room.
            drop.m_itemData.m_dropPrefab = go;
            // Cached before registration, so the next call takes the reuse branch at the top.
            made[id] = go;
            Content.Item(go);
            return true;
        }

        /// <summary>
        /// Colour for the world model, the drawn tablet and the seal disc. Any unlisted biome is
        /// white.
        /// </summary>
        private static Color BiomeTint(Theme b)
        {
            switch (b)
            {
                case Theme.Meadows: return new Color(0.62f, 0.8f, 0.45f);
                case Theme.Forest: return new Color(0.35f, 0.55f, 0.35f);
                case Theme.Swamp: return new Color(0.45f, 0.5f, 0.3f);
                case Theme.Mountain: return new Color(0.7f, 0.85f, 1f);
                case Theme.Plains: return new Color(0.9f, 0.78f, 0.45f);
                case Theme.Mist: return new Color(0.6f, 0.5f, 0.85f);
                case Theme.Ash: return new Color(1f, 0.45f, 0.25f);
                case Theme.North: return new Color(0.82f, 0.92f, 1f);
                default: return Color.white;
            }
        }

        // Свои копии материалов, подкрашенные цветом комнаты.
        private static void Tint(GameObject go, Color tint)
        {
            // Includes inactive children, since the clone sits under the inactive holder. Particle
            // renderers are left alone.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // A new material copy per slot, named with the item id, so Stone's shared
                    // materials are not recoloured.
                    var m = new Material(mats[i]) { name = mats[i].name + "_" + go.name };
                    if (m.HasProperty("_Color"))
                        m.SetColor("_Color", Color.Lerp(Color.white, tint, 0.55f));
                    Object.DontDestroyOnLoad(m);
                    mats[i] = m;
                }
                // sharedMaterials returns an array copy, so only writing the array back applies
                // the new materials.
                r.sharedMaterials = mats;
            }
        }

        // ── Значки ───────────────────────────────────────────────────────────

        // Копии делаются из камня.
        private const string Base = "Stone";

        /// <summary>
        /// Side of the drawn canvas. Registry layers use 64 pixels, and Half converts between the
        /// two sizes.
        /// </summary>
        private const int S = 128;

        // Без графического устройства значки не рисуются.
        private static bool Graphics => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        /// <summary>
        /// Item ids whose first icon stands for each room type. Any unlisted type, BossRoom
        /// included, uses the elite trophy.
        /// </summary>
        private static string TypeSign(RoomType t)
        {
            switch (t)
            {
                case RoomType.Armory: return "SwordIron";
                case RoomType.Treasury: return "Coins";
                case RoomType.Forge: return "Bronze";
                case RoomType.OreHall: return "CopperOre";
                case RoomType.Burial: return "TrophySkeleton";
                case RoomType.Cartographer: return "PoV_TreasureMap_Meadows";
                case RoomType.Gemcutter: return "PT_GemUncutEffect";
                default: return "TrophyDraugrElite";
            }
        }

        /// <summary>
        /// Trophy drawn in the corner disc of ordinary rooms. Ash and North share one trophy, and
        /// any other value gets the wolf trophy.
        /// </summary>
        private static string Seal(Theme b)
        {
            switch (b)
            {
                case Theme.Meadows: return "TrophyEikthyr";
                case Theme.Forest: return "TrophyTheElder";
                case Theme.Swamp: return "TrophyBonemass";
                case Theme.Mountain: return "TrophyDragonQueen";
                case Theme.Plains: return "TrophyGoblinKing";
                case Theme.Mist: return "TrophySeekerQueen";
                case Theme.Ash:
                case Theme.North: return "TrophyFader";
                default: return "TrophyWolf";
            }
        }

        /// <summary>
        /// Returns null when the prefab, its ItemDrop or its icons are missing, so callers can try
        /// another id.
        /// </summary>
        private static Sprite IconOf(ObjectDB odb, string id)
        {
            var drop = odb.GetItemPrefab(id)?.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData.m_shared.m_icons == null || drop.m_itemData.m_shared.m_icons.Length == 0)
                return null;
            return drop.m_itemData.m_shared.m_icons[0];
        }

        /// <summary>
        /// Unique rooms use their own tablet layer. North has no tablet of its own and borrows the
        /// mountain tablet.
        /// </summary>
        public static string TabletLayer(RoomDef d)
        {
            if (d.Unique) return "unique-" + d.UniqueKey + "-tablet";
            return "tablet-" + (d.Biome == Theme.North ? "mountain" : d.BiomeKey);
        }

        /// <summary>
        /// Unique rooms use their own sign and boss rooms use BossSlug, so a Plains boss room
        /// without a named boss gets "boss-yagluth". Gemcutter maps to "gems" rather than its type
        /// key.
        /// </summary>
        public static string SignLayer(RoomDef d)
        {
            if (d.Unique) return "unique-" + d.UniqueKey + "-sign";
            if (d.Type == RoomType.BossRoom) return "boss-" + BossSlug(d);
            return "sign-" + (d.Type == RoomType.Gemcutter ? "gems" : d.TypeKey);
        }

        public static Sprite Layer(string id)
        {
            // Registry results are cached per id, including null, so a missing layer is asked for
            // only once.
            if (layers.TryGetValue(id, out var s)) return s;
            s = IconRegistry.Maybe("hmap:" + id);
            layers[id] = s;
            return s;
        }

        /// <summary>
        /// Lists every tablet and sign id that any room can ask for, plus "map". Distinct removes
        /// the ids that rooms share.
        /// </summary>
        public static IEnumerable<string> AllLayers()
        {
            var all = new List<string>();
            foreach (var d in HallMapDefs.Rooms)
            {
                all.Add(TabletLayer(d));
                all.Add(SignLayer(d));
            }
            all.Add("map");
            return all.Distinct();
        }

        private static Sprite RoomIcon(ObjectDB odb, RoomDef d)
        {
            // A missing layer comes back as null, and the checks below choose the branch on that.
            var tablet = Layer(TabletLayer(d));
            var sign = Layer(SignLayer(d));
            // The specific sign item is tried first, then the plain type sign, so a missing trophy
            // still leaves an icon.
            var icon = IconOf(odb, d.Unique ? UniqueSign(d) : d.Type == RoomType.BossRoom ? BossTrophy(d) : TypeSign(d.Type))
                       ?? IconOf(odb, TypeSign(d.Type));
            // Without a graphics device nothing can be composed or read back, so the ready-made
            // sign or item icon is used as it is.
            if (!Graphics) return sign ?? icon;

            // Слои из реестра — значок 64×64.
            if (tablet != null || sign != null)
            {
                // A registry tablet is used at 64 pixels. Without one, the 128-pixel tablet is
                // drawn and halved to fit.
                var px = tablet != null ? Native(tablet, 64) : Half(Tablet(d.Unique ? UniqueTint : BiomeTint(d.Biome)));
                if (sign != null)
                {
                    // A registry sign covers the whole 64-pixel square, so no item icon or seal is
                    // added on top of it.
                    Over(px, Native(sign, 64), 0, 0, 64, 1f, 64);
                }
                else
                {
                    // The 44-pixel item icon sits at (7, 15), which is the 128 layout (88 pixels
                    // at 14, 30) scaled by one half.
                    if (icon != null) Over(px, Pixels(icon, 44), 7, 15, 44, 1f, 64);
                    // Only ordinary rooms get the biome seal. The disc is the tint at 45%
                    // brightness with a pale ring, centred at (48, 15) with radius 14. The
                    // 23-pixel seal at (37, 4) centres at about (48.5, 15.5), inside it.
                    if (d.Type != RoomType.BossRoom && !d.Unique)
                    {
                        var seal = IconOf(odb, Seal(d.Biome));
                        var t = BiomeTint(d.Biome);
                        Disc(px, 48, 15, 14, new Color(t.r * 0.45f, t.g * 0.45f, t.b * 0.45f, 1f), new Color(0.92f, 0.86f, 0.7f, 1f), 64);
                        if (seal != null) Over(px, Pixels(seal, 23), 37, 4, 23, 1f, 64);
                    }
                }
                // The sprite is named with the room id and is 64 pixels on each side.
                return ToSprite(px, d.Id, 64);
            }

            // Запасной значок, нарисованный целиком.
            var full = Tablet(d.Unique ? UniqueTint : BiomeTint(d.Biome));
            // The full drawn icon uses the same positions as the 64-pixel branch, doubled: icon 88
            // at (14, 30), disc radius 28 at (97, 31), seal 46 at (74, 8).
            if (icon != null) Over(full, Pixels(icon, 88), 14, 30, 88, 1f, S);
            if (d.Type != RoomType.BossRoom && !d.Unique)
            {
                var seal = IconOf(odb, Seal(d.Biome));
                var t = BiomeTint(d.Biome);
                Disc(full, 97, 31, 28, new Color(t.r * 0.45f, t.g * 0.45f, t.b * 0.45f, 1f), new Color(0.92f, 0.86f, 0.7f, 1f), S);
                if (seal != null) Over(full, Pixels(seal, 46), 74, 8, 46, 1f, S);
            }
            return ToSprite(full, d.Id, S);
        }

        // Каменная плитка со скруглёнными углами и фаской.
        private static Color[] Tablet(Color tint)
        {
            // Each pixel is mapped to u and v in the range -1 to 1 across the tile.
            var px = new Color[S * S];
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    float u = (x + 0.5f) / S * 2f - 1f;
                    float v = (y + 0.5f) / S * 2f - 1f;
                    float edge = Mathf.Max(Mathf.Abs(u), Mathf.Abs(v));
                    float cu = Mathf.Max(0f, Mathf.Abs(u) - 0.78f);
                    float cv = Mathf.Max(0f, Mathf.Abs(v) - 0.78f);
                    float corner = Mathf.Sqrt(cu * cu + cv * cv);
                    // Pixels outside the square of half-width 0.94 are cleared, as are those more
                    // than 0.16 beyond the inner 0.78 square, which rounds the corners. The first
                    // column has u ≈ -0.992 and is always clear.
                    if (edge > 0.94f || corner > 0.16f)
                    {
                        px[y * S + x] = Color.clear;
                        continue;
                    }
                    float n = Noise(x, y);
                    // Noise blends two stone greys, and the result is then pulled 22% toward the
                    // room's tint.
                    var stone = Color.Lerp(Color.Lerp(new Color(0.42f, 0.39f, 0.34f), new Color(0.55f, 0.51f, 0.44f), n), tint, 0.22f);
                    // The bevel ramps from 0 at edge 0.8 to 1 at 0.94. Texture rows count upward,
                    // so with v > 0 the top half gets a light rim and the bottom half a dark one.
                    float bevel = Mathf.Clamp01((edge - 0.8f) / 0.14f);
                    var c = Color.Lerp(stone, v > 0f ? new Color(0.72f, 0.66f, 0.55f) : new Color(0.24f, 0.21f, 0.18f), bevel);
                    px[y * S + x] = new Color(c.r, c.g, c.b, 1f);
                }
            }
            return px;
        }

        /// <summary>
        /// Deterministic per pixel, so each redraw gives the same stone. Integer overflow wraps in
        /// unchecked code, and the low 10 bits give a value from 0 to 1. Half of the result is that
        /// hash and half is Perlin noise, so it lies roughly between 0 and 1.
        /// </summary>
        private static float Noise(int x, int y)
        {
            int h = x * 374761393 + y * 668265263;
            h = (h ^ (h >> 13)) * 1274126177;
            return ((h ^ (h >> 16)) & 1023) / 1023f * 0.5f + Mathf.PerlinNoise(x * 0.08f, y * 0.08f) * 0.5f;
        }

        /// <summary>
        /// Scans a box of r + 2 around the centre, clipped to a canvas of side cs. The disc is
        /// filled out to r + 1.5.
        /// </summary>
        private static void Disc(Color[] px, int cx, int cy, int r, Color fill, Color ring, int cs = S)
        {
            for (int y = cy - r - 2; y <= cy + r + 2; y++)
            {
                for (int x = cx - r - 2; x <= cx + r + 2; x++)
                {
                    if (x < 0 || y < 0 || x >= cs || y >= cs) continue;
                    float dist = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    if (dist > r + 1.5f) continue;
                    // The outer band beyond r - 2.5 takes the ring colour. With r = 14, that is
                    // the ring from 11.5 outward.
                    var c = dist > r - 2.5f ? ring : fill;
                    // Edge anti-aliasing: k is 1 up to r + 0.5 and fades to 0 at r + 1.5, so with
                    // r = 14 the blend fades between 14.5 and 15.5.
                    float k = Mathf.Clamp01(r + 1.5f - dist);
                    px[y * cs + x] = Color.Lerp(px[y * cs + x], new Color(c.r, c.g, c.b, 1f), k * c.a);
                }
            }
        }

        // Значок карты: развёрнутый лист с комнатами и печатью.
        private static Sprite MapIcon()
        {
            // A registry "map" layer wins. Without graphics this returns null, and Item then keeps
            // Stone's icon.
            var layer = Layer("map");
            if (layer != null) return layer;
            if (!Graphics) return null;
            var px = new Color[S * S];
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    // The sheet fills x from 14 to 113 and y from 20 to 107. Everything outside it
                    // is transparent.
                    if (x < 14 || x >= 114 || y < 20 || y >= 108)
                    {
                        px[y * S + x] = Color.clear;
                        continue;
                    }
                    float n = Noise(x, y);
                    var c = Color.Lerp(new Color(0.78f, 0.68f, 0.48f), new Color(0.88f, 0.8f, 0.6f), n);
                    // Fold creases every 33 columns from the sheet edge. For example, x = 47 gives
                    // fold 0 and is darkened to 72%, and columns 2 to 4 of each fold to 90%.
                    int fold = (x - 14) % 33;
                    if (fold < 2) c *= 0.72f;
                    else if (fold < 5) c *= 0.9f;
                    // The outer 2-pixel rim of the sheet is darkened as well.
                    if (x < 16 || x > 111 || y < 22 || y > 105) c *= 0.7f;
                    px[y * S + x] = new Color(c.r, c.g, c.b, 1f);
                }
            }
            var ink = new Color(0.22f, 0.15f, 0.09f, 1f);
            // Six 12-pixel room boxes, given as lower-left corners, joined by the ink lines below.
            var rooms = new int[,] { { 30, 32 }, { 52, 32 }, { 52, 54 }, { 74, 54 }, { 52, 76 }, { 30, 54 } };
            for (int i = 0; i < rooms.GetLength(0); i++)
                Box(px, rooms[i, 0], rooms[i, 1], 12, ink);
            Line(px, 42, 38, 52, 38, ink);
            Line(px, 58, 44, 58, 54, ink);
            Line(px, 64, 60, 74, 60, ink);
            Line(px, 58, 66, 58, 76, ink);
            Line(px, 42, 60, 52, 60, ink);
            // A larger 20-pixel box spans y 88 to 108. The short line above joins it to the box
            // whose top edge is at y 88.
            Box(px, 48, 88, 20, ink);
            Line(px, 58, 86, 58, 88, ink);
            // A red seal of radius 11 with a lighter core of radius 4 at the same centre.
            Disc(px, 96, 34, 11, new Color(0.62f, 0.12f, 0.1f, 1f), new Color(0.45f, 0.07f, 0.06f, 1f), S);
            Disc(px, 96, 34, 4, new Color(0.8f, 0.3f, 0.22f, 1f), new Color(0.8f, 0.3f, 0.22f, 1f), S);
            return ToSprite(px, "PT_HallMap", S);
        }

        /// <summary>
        /// Square outline of side s. The bottom and left edges are drawn 2 pixels thick, and the
        /// top and right edges 1 pixel.
        /// </summary>
        private static void Box(Color[] px, int x0, int y0, int s, Color c)
        {
            for (int i = 0; i <= s; i++)
            {
                Put(px, x0 + i, y0, c);
                Put(px, x0 + i, y0 + s, c);
                Put(px, x0, y0 + i, c);
                Put(px, x0 + s, y0 + i, c);
                Put(px, x0 + i, y0 + 1, c);
                Put(px, x0 + 1, y0 + i, c);
            }
        }

        private static void Line(Color[] px, int x0, int y0, int x1, int y1, Color c)
        {
            // The longer axis sets the step count. Max(1) avoids dividing by zero when both ends
            // coincide.
            int steps = Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0));
            for (int i = 0; i <= steps; i++)
            {
                int x = x0 + (x1 - x0) * i / Mathf.Max(1, steps);
                int y = y0 + (y1 - y0) * i / Mathf.Max(1, steps);
                Put(px, x, y, c);
                // Each point is thickened by its right and upper neighbours.
                Put(px, x + 1, y, c);
                Put(px, x, y + 1, c);
            }
        }

        /// <summary>
        /// Clips to the 128 canvas only. Box and Line, its only callers, draw on MapIcon's
        /// 128-pixel array.
        /// </summary>
        private static void Put(Color[] px, int x, int y, Color c)
        {
            if (x >= 0 && y >= 0 && x < S && y < S)
                px[y * S + x] = c;
        }

        // Наложение src поверх px с учётом прозрачности.
        private static void Over(Color[] px, Color[] src, int ox, int oy, int size, float alpha, int cs = S)
        {
            // Pixels returns null for a sprite without a texture, and that case is skipped
            // quietly.
            if (src == null) return;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int tx = ox + x;
                    int ty = oy + y;
                    if (tx < 0 || ty < 0 || tx >= cs || ty >= cs) continue;
                    var s = src[y * size + x];
                    // Standard "over" compositing. A source at alpha 0.5 over an opaque pixel
                    // gives alpha 1 and an even mix of both colours.
                    float a = s.a * alpha;
                    if (a <= 0f) continue;
                    var dst = px[ty * cs + tx];
                    float outA = a + dst.a * (1f - a);
                    px[ty * cs + tx] = outA <= 0f
                        ? Color.clear
                        : new Color(
                            (s.r * a + dst.r * dst.a * (1f - a)) / outA,
                            (s.g * a + dst.g * dst.a * (1f - a)) / outA,
                            (s.b * a + dst.b * dst.a * (1f - a)) / outA,
                            outA);
                }
            }
        }

        // Пиксели спрайта как есть, если он читаем и нужного размера; иначе — через Pixels.
        internal static Color[] Native(Sprite s, int size)
        {
            // Direct reading works only for a readable texture whose sprite rectangle is exactly
            // size×size.
            var tex = s.texture;
            var rect = s.textureRect;
            if (tex != null && tex.isReadable && Mathf.RoundToInt(rect.width) == size && Mathf.RoundToInt(rect.height) == size)
            {
                try
                {
                    // A texture format that GetPixels cannot read throws here, and the code then
                    // falls back to Pixels.
                    return tex.GetPixels(Mathf.RoundToInt(rect.x), Mathf.RoundToInt(rect.y), size, size);
                }
                catch
                {
                }
            }
            return Pixels(s, size);
        }

        // Уменьшение 128 → 64 усреднением по четыре пикселя.
        private static Color[] Half(Color[] px)
        {
            // Each output pixel averages one 2×2 block of the 128 source, with colours weighted by
            // alpha so that clear pixels do not darken edges. Two opaque grey pixels and two clear
            // ones give grey at alpha 0.5.
            int h = 64;
            var res = new Color[h * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < h; x++)
                {
                    var sum = Color.clear;
                    float a = 0f;
                    for (int k = 0; k < 4; k++)
                    {
                        var c = px[(y * 2 + k / 2) * S + x * 2 + k % 2];
                        sum += new Color(c.r * c.a, c.g * c.a, c.b * c.a, 0f);
                        a += c.a;
                    }
                    res[y * h + x] = a <= 0f ? Color.clear : new Color(sum.r / a, sum.g / a, sum.b / a, a / 4f);
                }
            }
            return res;
        }

        // Пиксели спрайта, перерисованного в квадрат size×size.
        internal static Color[] Pixels(Sprite s, int size)
        {
            // Works for textures that cannot be read directly, by rendering the sprite into a
            // readable target first.
            var tex = s.texture;
            if (tex == null) return null;
            var rect = s.textureRect;
            var rt = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            try
            {
                // Scale and offset choose the sprite's rectangle within its texture or atlas, so
                // only that part is stretched to size×size.
                UnityEngine.Graphics.Blit(tex, rt,
                    new Vector2(rect.width / tex.width, rect.height / tex.height),
                    new Vector2(rect.x / tex.width, rect.y / tex.height));
                RenderTexture.active = rt;
                var read = new Texture2D(size, size, TextureFormat.RGBA32, false);
                read.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
                read.Apply(false);
                var px = read.GetPixels();
                // The reading texture is needed only for the pixel array and is destroyed right
                // away.
                Object.Destroy(read);
                return px;
            }
            finally
            {
                // Always restores the previous render target and releases the temporary one, even
                // if reading fails.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        private static Sprite ToSprite(Color[] px, string name, int size = S)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "pt_hmap_" + name;
            tex.SetPixels(px);
            // The second argument makes the texture unreadable after upload, so Native falls back
            // to Pixels for these sprites.
            tex.Apply(false, true);
            Object.DontDestroyOnLoad(tex);
            // Pivot at the centre with 100 pixels per unit. Both the texture and the sprite
            // survive scene loads.
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            Object.DontDestroyOnLoad(sprite);
            return sprite;
        }

        // ── Экземпляры и строки ──────────────────────────────────────────────

        // Предмет-карта с записью карты в custom data.
        public static ItemDrop.ItemData MapLook(HallMap m)
        {
            // Returns null when ObjectDB, the map prefab or the HallMap is missing.
            var prefab = ObjectDB.instance?.GetItemPrefab("PT_HallMap");
            var drop = prefab?.GetComponent<ItemDrop>();
            if (drop == null || m == null) return null;
            var it = drop.m_itemData.Clone();
            it.m_dropPrefab = prefab;
            it.m_stack = 1;
            // The tooltip postfix reads this entry back and decodes it with HallMap.Decode.
            it.m_customData[MapKey] = m.Encode();
            return it;
        }

        // Есть ли у игрока карта в инвентаре или в руке при перетаскивании.
        public static bool HeldAnywhere(Player p)
        {
            // Besides the inventory, the item the inventory screen is dragging is also checked.
            if (p == null) return false;
            return p.GetInventory().GetAllItems().Any(IsMapLook) || IsMapLook(InventoryGui.instance?.m_dragItem);
        }

        /// <summary>
        /// Only rooms with TypeRolls get this line; every other item gets null.
        /// </summary>
        public static string ImplicitLine(ItemDrop.ItemData it)
        {
            var d = DefOf(it);
            if (d == null || !d.TypeRolls) return null;
            return L.Id("enc.hmap.tip.type", "Room type") + ": " + TypeName(d.Type);
        }

        /// <summary>
        /// Same rule as ImplicitLine, but with the biome in place of the type.
        /// </summary>
        public static string BaseLine(ItemDrop.ItemData it)
        {
            var d = DefOf(it);
            if (d == null || !d.TypeRolls) return null;
            return L.Id("enc.hmap.tip.biome", "Biome") + ": " + BiomeName(d.Biome);
        }

        // Строка подсказки комнат целиком.
        // card=true — тип и биом не показываются, если они случайные (TypeRolls).
        public static string RoomTip(RoomDef d, int mapLevel = -1, bool card = false)
        {
            var tip = new System.Text.StringBuilder();
            // Starts with a blank line because the text is appended to the game's own tooltip.
            tip.Append("\n\n");
            if (d.Unique)
                tip.Append("<color=#FF762B>").Append(L.Id("enc.hmap.tip.unique", "Unique room")).Append("</color>\n");
            // When card is true and the type rolls, the type and biome lines are left out.
            if (!card || !d.TypeRolls)
            {
                tip.Append(L.Id("enc.hmap.tip.type", "Room type")).Append(": <color=orange>").Append(TypeName(d.Type)).Append("</color>");
                tip.Append("\n").Append(L.Id("enc.hmap.tip.biome", "Biome")).Append(": <color=orange>").Append(BiomeName(d.Biome)).Append("</color>\n");
            }
            if (d.Unique)
                tip.Append("<color=#FF762B>").Append(RuleText(d)).Append("</color>");
            else
                tip.Append("<color=#b7cd8b>").Append(Gives(d.Type)).Append("</color>");
            if (d.Type == RoomType.BossRoom)
            {
                tip.Append("\n").Append(L.Id("enc.hmap.tip.room-boss", "Boss")).Append(": <color=orange>").Append(BossName(d.BossKey)).Append("</color>");
                tip.Append("\n<color=#9A9A9A>").Append(L.Id("enc.hmap.tip.top-cell", "In the top cell of the board it is the final boss: ascension points come only from it")).Append("</color>");
                // The warning appears only for rooms tied to a defeat whose definition HallMapDefs
                // does not yet count as obtainable.
                if (d.DefeatKey != null && !HallMapDefs.Obtainable(d))
                    tip.Append("\n<color=#e0a060>").Append(L.Id("enc.hmap.tip.not-yet", "Not found in this world until its boss has fallen here")).Append("</color>");
            }
            tip.Append("\n<color=#9A9A9A>").Append(L.Id("enc.hmap.tip.use", "Place it on the board of the Book of the Halls, by a gate of the halls")).Append("</color>");
            return tip.ToString();
        }

        // Подсказка карты: что записано на листе.
        public static string MapTip(HallMap m)
        {
            var tip = new System.Text.StringBuilder();
            // In order: grade, level and biome, final boss, room counts, the room list, modifiers,
            // then state.
            var g = HallMapAffixes.GradeOf(m);
            tip.Append("\n\n<color=#e5c581>")
               .Append(HallMapAffixes.GradeName(g)).Append("</color>");
            tip.Append("\n").Append(string.Format(L.Id("enc.level", "Level {0}"), m.Level)).Append(" · ")
               .Append(BiomeName(m.Biome));
            tip.Append("\n").Append(L.Id("enc.hmap.tip.boss", "Final boss")).Append(": <color=orange>")
               .Append(FinalBossName(m)).Append("</color>");
            int path = HallMapBoard.PathRooms(m);
            tip.Append("\n").Append(string.Format(L.Id("enc.hmap.tip.rooms", "{0} rooms, the way to the boss {1}"), m.Cells.Count, path));
            // Rooms are grouped by id and sorted, and repeats are shown as a count: three cells of
            // one room read "Name ×3". Ids without a definition are skipped.
            foreach (var grp in m.Cells.GroupBy(x => x.Room).OrderBy(x => x.Key))
            {
                var d = HallMapDefs.Get(grp.Key);
                if (d == null) continue;
                tip.Append("\n  ").Append(Name(d)).Append(grp.Count() > 1 ? " ×" + grp.Count() : "");
            }
            // The modifier count is shown against a fixed 6.
            tip.Append("\n").Append(string.Format(L.Id("enc.hmap.tip.affixes", "Modifiers {0} of {1}"), m.Affixes.Count, 6));
            foreach (var a in m.Affixes) tip.Append("\n").Append(HallMapAffixes.Line(a, true));
            // State 3 reads as spent; states 1 and 2 read as open. Lower values add no line.
            if (m.State == 3)
                tip.Append("\n<color=#9A9A9A>").Append(L.Id("enc.hmap.tip.spent", "Spent: its halls were walked")).Append("</color>");
            else if (m.State >= 1)
                tip.Append("\n<color=#9A9A9A>").Append(L.Id("enc.hmap.tip.open", "Its halls are open")).Append("</color>");
            return tip.ToString();
        }

        // Босс верхней клетки карты.
        public static string FinalBossName(HallMap m)
        {
            // A missing map, or one without a boss, gives the "none" text.
            if (m == null || !m.HasBoss) return L.Id("enc.hmap.tip.no-boss", "none (no final fight, no ascension)");
            var d = HallMapDefs.Get(m.TopRoom);
            // The top room's BossKey is preferred. The map's own Boss is used when that room id is
            // unknown.
            return BossName(d != null ? d.BossKey : m.Boss);
        }

        // Имя босса по префабу: боссы Хильдир — своими ключами перевода,
        // остальные — локализованным именем персонажа.
        public static string BossName(string prefab)
        {
            // These four keys use their own translation keys through HildirName.
            if (prefab == "Brenna" || prefab == "Geirrhafa" || prefab == "ZilThungr" || prefab == "Reto")
                return HildirName(prefab);
            var p = !string.IsNullOrEmpty(prefab) && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            var c = p != null ? p.GetComponent<Character>() : null;
            // The prefab string is returned as is when the scene, the prefab or its Character is
            // missing.
            return c != null ? Localization.instance.Localize(c.m_name) : prefab;
        }

        // ── Патчи ────────────────────────────────────────────────────────────

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class OnDb
        {
            /// <summary>
            /// Registers the items once ObjectDB has woken and its item list can contain Stone.
            /// </summary>
            private static void Postfix()
            {
                Safely();
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class OnCopy
        {
            /// <summary>
            /// After another database is copied in, Make runs again, and Item adds cached prefabs
            /// that the copy lacks.
            /// </summary>
            private static void Postfix()
            {
                Safely();
            }
        }

        /// <summary>
        /// Patches the static overload with these six parameters only.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
            new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class Tip
        {
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                try
                {
                    if (item?.m_dropPrefab == null) return;
                    string name = item.m_dropPrefab.name;
                    var d = HallMapDefs.Get(name);
                    if (d != null)
                    {
                        // Room items get RoomTip, with the level from HallMapWindow and card mode
                        // from ItemTooltip.Plain.
                        __result = __result + RoomTip(d, HallMapWindow.ShownLevel, ItemTooltip.Plain);
                        return;
                    }
                    // Map items get details only when their custom data holds MapKey and decoding
                    // gives a map.
                    if (name == "PT_HallMap" && item.m_customData != null && item.m_customData.TryGetValue(MapKey, out var code))
                    {
                        var m = HallMap.Decode(code);
                        if (m != null) __result = __result + MapTip(m);
                    }
                }
                catch (System.Exception e)
                {
                    // The base tooltip stays as it was, and the error is logged once per message.
                    LogOnce.Say("[Чертоги/карты]", "подсказка: " + e.Message, true);
                }
            }
        }
    }
}
