/*
 * Holds the fixed catalog of hall-map rooms, built once by crossing each supported biome with the
 * normal room types. It then adds one boss room per biome, named boss rooms and unique rooms, and
 * gives each room a weight. Lookup by id also covers secret room definitions and is built on first
 * use. Boss selection falls back to the lowest-level bosses when none fit. A room counts as
 * obtainable only if a matching currency row exists and its world key, if any, is set.
 */
namespace PassiveTree.Encounters.HallMaps
{
    using System.Collections.Generic;
    using System.Linq;
    using PassiveTree.Encounters.Halls;

    public sealed class RoomDef
    {
        public string Id;
        public RoomType Type;
        public Theme Biome;
        public bool Unique;
        public string Layout;
        public HallMapSecrets.Kind Secret;
        public string Hildir;
        public int Version = 1;
        public float Weight = 1f;
        public bool Fight = true;
        public string Rule = "";

        /// <summary>
        /// Taken from the level of the room's biome, but at least 1.
        /// </summary>
        public int MinLevel
        {
            get { return UnityEngine.Mathf.Max(1, BiomeLevels.Of(HallsDefs.BiomeOf(Biome))); }
        }

        public string TypeKey
        {
            get { return Type.ToString().ToLowerInvariant(); }
        }

        public string BiomeKey
        {
            get { return HallsDefs.ThemeKey(Biome); }
        }

        public string NameKey
        {
            // Rooms with a Hildir name use it, e.g. "enc.hmap.room.hildir.brenna". Others use
            // "enc.hmap.room." + type key + "." + biome key.
            get { return Hildir != null ? "enc.hmap.room.hildir." + Hildir.ToLowerInvariant() : "enc.hmap.room." + TypeKey + "." + BiomeKey; }
        }

        public string LayoutName
        {
            // An explicit Layout overrides both names. Otherwise LayoutName is per biome and
            // VariantName per biome and type.
            get { return Layout ?? "halls-cell-" + BiomeKey; }
        }

        public string VariantName
        {
            get { return Layout ?? "halls-cell-" + BiomeKey + "-" + TypeKey; }
        }

        public string UniqueKey
        {
            // Strips the "PT_HallRoomU_" prefix, e.g. PT_HallRoomU_MarinerTomb gives
            // "marinertomb". Unique ids must start with that prefix.
            get { return Unique ? Id.Substring("PT_HallRoomU_".Length).ToLowerInvariant() : null; }
        }

        public bool TypeRolls
        {
            // Only plain rooms roll a type: not unique, not Hildir, not secret.
            get { return !Unique && Hildir == null && Secret == null; }
        }

        public string BossKey
        {
            // A Hildir name takes precedence over the biome's boss.
            get { return Type == RoomType.BossRoom ? Hildir ?? HallMapDefs.BossOf(Biome) : null; }
        }

        public string DefeatKey
        {
            // Hildir boss rooms have no defeat key.
            get { return Type == RoomType.BossRoom && Hildir == null ? HallMapDefs.DefeatKeyOf(Biome) : null; }
        }
    }

    public static class HallMapDefs
    {
        public static readonly Theme[] Biomes = { Theme.Meadows, Theme.Forest, Theme.Swamp, Theme.Mountain, Theme.Plains, Theme.Mist, Theme.Ash, Theme.North };

        private static readonly RoomType[] Normal =
        {
            RoomType.Armory, RoomType.Treasury, RoomType.Forge,
            RoomType.OreHall, RoomType.Burial, RoomType.Cartographer, RoomType.Gemcutter,
        };

        /// <summary>
        /// Built by a static initializer. Biomes and Normal are declared above it, so they are
        /// already set when Build runs; moving them below would leave them null.
        /// </summary>
        public static readonly List<RoomDef> Rooms = Build();

        /// <summary>
        /// Filled on first Get from Rooms plus secret definitions. A repeated id would make
        /// ToDictionary throw.
        /// </summary>
        private static Dictionary<string, RoomDef> byId;
        /// <summary>
        /// When non-null, Obtainable checks world keys against this set instead of the global keys.
        /// </summary>
        public static HashSet<string> TestKeys; // test seam only

        public const string MapPrefab = "PT_HallMap";

        public static bool Supported(Theme t)
        {
            return System.Array.IndexOf(Biomes, t) >= 0;
        }

        private static float TypeWeight(RoomType t)
        {
            switch (t)
            {
                case RoomType.Armory: return 1.0f;
                case RoomType.Treasury: return 0.6f;
                case RoomType.Forge: return 0.8f;
                case RoomType.OreHall: return 0.8f;
                case RoomType.Cartographer: return 0.5f;
                case RoomType.Gemcutter: return 0.6f;
                case RoomType.Burial: return 1.0f;
                // The default covers BossRoom, giving each biome boss a weight of 0.15.
                default: return 0.15f;
            }
        }

        private static string Borrowed(RoomType t, Theme b)
        {
            // Gemcutter rooms reuse the biome's treasury layout; other types use their own
            // variant.
            return t == RoomType.Gemcutter ? "halls-cell-" + HallsDefs.ThemeKey(b) + "-treasury" : null;
        }

        private static List<RoomDef> Build()
        {
            List<RoomDef> list = new List<RoomDef>();

            foreach (Theme b in Biomes)
            {
                foreach (RoomType t in Normal)
                {
                    list.Add(new RoomDef
                    {
                        Id = "PT_HallRoom_" + t + "_" + b, Type = t, Biome = b, Weight = TypeWeight(t), Layout = Borrowed(t, b),
                    });
                }
            }

            foreach (Theme b in Biomes)
            {
                list.Add(new RoomDef { Id = "PT_HallRoom_" + RoomType.BossRoom + "_" + b, Type = RoomType.BossRoom, Biome = b, Weight = TypeWeight(RoomType.BossRoom) });
            }

            // Named boss rooms are fixed to one biome each and carry their own, lower weights.
            list.Add(new RoomDef { Id = "PT_HallRoom_BossRoom_Brenna", Type = RoomType.BossRoom, Biome = Theme.Forest, Weight = 0.35f, Hildir = "Brenna" });
            list.Add(new RoomDef { Id = "PT_HallRoom_BossRoom_Geirrhafa", Type = RoomType.BossRoom, Biome = Theme.Mountain, Weight = 0.25f, Hildir = "Geirrhafa" });
            list.Add(new RoomDef { Id = "PT_HallRoom_BossRoom_ZilThungr", Type = RoomType.BossRoom, Biome = Theme.Plains, Weight = 0.18f, Hildir = "ZilThungr" });
            list.Add(new RoomDef { Id = "PT_HallRoom_BossRoom_Reto", Type = RoomType.BossRoom, Biome = Theme.Ash, Weight = 0.12f, Hildir = "Reto" });

            // Unique rooms have an explicit layout, a rule tag and a weight of 0.02.
            list.Add(new RoomDef { Id = "PT_HallRoomU_MarinerTomb", Type = RoomType.Burial, Biome = Theme.Swamp, Unique = true, Weight = 0.02f, Layout = "halls-cell-unique-marinertomb", Rule = "rare-keeper" });
            list.Add(new RoomDef { Id = "PT_HallRoomU_RuneArchive", Type = RoomType.Armory, Biome = Theme.Mist, Unique = true, Weight = 0.02f, Layout = "halls-cell-unique-runearchive", Rule = "rune-racks" });
            list.Add(new RoomDef { Id = "PT_HallRoomU_MonolithHall", Type = RoomType.Armory, Biome = Theme.Mountain, Unique = true, Weight = 0.02f, Layout = "halls-cell-unique-monolithhall", Rule = "monoliths" });
            list.Add(new RoomDef { Id = "PT_HallRoomU_BlightHall", Type = RoomType.Burial, Biome = Theme.Plains, Unique = true, Weight = 0.02f, Layout = "halls-cell-unique-blighthall", Rule = "blight" });

            return list;
        }

        public static RoomDef Get(string id)
        {
            if (byId == null)
            {
                byId = Rooms.Concat(HallMapSecrets.Defs).ToDictionary(r => r.Id);
            }

            RoomDef d;
            // A null or unknown id gives null.
            return id != null && byId.TryGetValue(id, out d) ? d : null;
        }

        public static IEnumerable<RoomDef> OfBiome(Theme b)
        {
            // Includes boss and named boss rooms but excludes uniques. Secret rooms are not in
            // Rooms.
            return Rooms.Where(r => r.Biome == b && !r.Unique);
        }

        public static List<RoomDef> BossRoomsUpTo(int level)
        {
            // Uniques are excluded, but named boss rooms are included.
            List<RoomDef> bosses = Rooms.Where(r => r.Type == RoomType.BossRoom && !r.Unique).ToList();
            if (bosses.Count == 0)
            {
                return bosses;
            }

            List<RoomDef> ok = bosses.Where(r => r.MinLevel <= level).ToList();
            if (ok.Count > 0)
            {
                return ok;
            }

            // When no boss fits the level, all bosses with the lowest MinLevel are returned, so
            // the result is empty only if there are no boss rooms at all.
            int low = bosses.Min(r => r.MinLevel);
            return bosses.Where(r => r.MinLevel == low).ToList();
        }

        public static string BossOf(Theme b)
        {
            switch (b)
            {
                case Theme.Meadows:
                    return "Eikthyr";
                case Theme.Forest:
                    return "gd_king";
                case Theme.Swamp:
                    return "Bonemass";
                case Theme.Mountain:
                    return "Dragon";
                case Theme.Plains:
                    return "GoblinKing";
                case Theme.Mist:
                    return "SeekerQueen";
                case Theme.Ash:
                    return "Fader";
                case Theme.North:
                    return "PoV_HallsBoss7";
                default:
                    // Biomes without a case give an empty string.
                    return "";
            }
        }

        public static string DefeatKeyOf(Theme b)
        {
            switch (b)
            {
                case Theme.Meadows:
                    return "defeated_eikthyr";
                case Theme.Forest:
                    return "defeated_gdking";
                case Theme.Swamp:
                    return "defeated_bonemass";
                case Theme.Mountain:
                    return "defeated_dragon";
                case Theme.Plains:
                    return "defeated_goblinking";
                case Theme.Mist:
                    return "defeated_queen";
                case Theme.Ash:
                    return "defeated_fader";
                case Theme.North:
                    return "defeated_fader";
                default:
                    return null;
            }
        }

        public static bool Obtainable(RoomDef d)
        {
            // A null room, or one without a "halls-rooms" currency row, is not obtainable. An
            // empty world key means always obtainable.
            if (d == null)
            {
                return false;
            }

            PassiveTree.Loot.LootCatalog.CurrencyDef row = Row(d.Id);
            if (row == null)
            {
                return false;
            }

            string key = row.WorldKey;
            if (string.IsNullOrEmpty(key))
            {
                return true;
            }

            if (TestKeys != null)
            {
                return TestKeys.Contains(key);
            }

            // Without a zone system, a keyed room is not obtainable.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
        }

        /// <summary>The currency row that owns a room id.</summary>
        public static PassiveTree.Loot.LootCatalog.CurrencyDef Row(string id)
        {
            // First currency entry with this id in the "halls-rooms" family, or null if there is
            // none.
            return PassiveTree.Loot.LootCatalog.Currency.Find(c => c.Id == id && c.Family == "halls-rooms");
        }

        public static IEnumerable<RoomDef> Uniques
        {
            // Evaluated lazily on each enumeration.
            get { return Rooms.Where(r => r.Unique); }
        }
    }
}
