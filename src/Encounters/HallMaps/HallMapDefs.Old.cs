/*
 * Builds a fixed catalogue of room definitions when the type first loads. It holds seven normal
 * rooms and one boss room for each of eight biomes, four lore-boss boss rooms, and four unique
 * rooms with rules. Each RoomDef derives localisation keys, layout names, boss and defeat keys
 * from its own fields. HallMapDefs looks rooms up by id through a lazily built index, lists them
 * by biome, and decides whether a room is obtainable. That check reads the room's row in the
 * "halls-rooms" loot catalogue and then either TestKeys or the world's global keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
// Hall map room definitions: weighted room types per biome, boss rooms,
// lore-boss variants and uniques with rules.
public sealed class RoomDef
{
    /// <summary>
    /// Built as "PT_HallRoom_&lt;type&gt;_&lt;biome&gt;" for ordinary and boss rooms, or
    /// "PT_HallRoomU_&lt;name&gt;" for uniques, which UniqueKey relies on.
    /// </summary>
    public string Id;
    public RoomType Type;
    public Halls.Theme Biome;
    public bool Unique;
    /// <summary>
    /// Relative weight among rooms; the catalogue assigns values from 1 down to 0.02 for uniques.
    /// </summary>
    public float Weight = 1f;
    public int Version = 1;
    public string Layout;                     // shared cell-layout name, if any
    public bool Fight = true;
    /// <summary>
    /// Only the unique rooms set this; all others keep the empty string.
    /// </summary>
    public string Rule = "";
    /// <summary>
    /// When set, names the lore boss and marks a boss-room variant, which changes NameKey, BossKey,
    /// DefeatKey and TypeRolls.
    /// </summary>
    public string Hildir;

    /// <summary>
    /// The level of the biome the theme maps to, raised to at least 1.
    /// </summary>
    public int MinLevel =>
        Mathf.Max(1, BiomeLevels.Of(Halls.HallsDefs.BiomeOf(Biome)));
    public string TypeKey => Type.ToString().ToLowerInvariant();
    public string BiomeKey => Halls.HallsDefs.ThemeKey(Biome);
    /// <summary>
    /// Hildir "Brenna" gives "enc.hmap.room.hildir.brenna"; an Armory room gives
    /// "enc.hmap.room.armory." plus the biome key.
    /// </summary>
    public string NameKey => Hildir != null
        ? "enc.hmap.room.hildir." + Hildir.ToLowerInvariant()
        : "enc.hmap.room." + TypeKey + "." + BiomeKey;

    // Rooms without an own layout use the cell that matches their biome.
    public string LayoutName => Layout ?? ("halls-cell-" + BiomeKey);
    /// <summary>
    /// Unlike LayoutName, this adds the room type, so rooms of one biome can have type-specific
    /// cells; a set Layout overrides both.
    /// </summary>
    public string VariantName => Layout ?? ("halls-cell-" + BiomeKey + "-" + TypeKey);

    /// <summary>
    /// Strips the unique prefix and lowercases the rest, so "PT_HallRoomU_RuneArchive" becomes
    /// "runearchive"; non-unique rooms give null.
    /// </summary>
    public string UniqueKey => !Unique
        ? null
        : Id.Substring("PT_HallRoomU_".Length).ToLowerInvariant();

    // Hildir variants are bound to their lore boss, not the weighted rolls.
    public bool TypeRolls => !Unique && Hildir == null;

    /// <summary>
    /// Non-boss rooms give null; a plain boss room gives its biome's boss from BossOf; a Hildir
    /// variant gives its Hildir name.
    /// </summary>
    public string BossKey => Type == RoomType.BossRoom && Hildir == null
        ? HallMapDefs.BossOf(Biome)
        : Type == RoomType.BossRoom ? Hildir : null;

    // The biome boss's defeat key; Hildir variants have none.
    public string DefeatKey => Type == RoomType.BossRoom && Hildir == null
        ? HallMapDefs.DefeatKeyOf(Biome)
        : null;
}

public static class HallMapDefs
{
    public const string MapPrefab = "PT_HallMap";

    /// <summary>
    /// Every biome in this list gets the full set of normal and boss rooms; Supported checks
    /// membership here.
    /// </summary>
    public static readonly Halls.Theme[] Biomes =
    {
        Halls.Theme.Meadows, Halls.Theme.Forest, Halls.Theme.Swamp, Halls.Theme.Mountain,
        Halls.Theme.Plains, Halls.Theme.Mist, Halls.Theme.Ash, Halls.Theme.North,
    };
    private static readonly RoomType[] Normal =
    {
        RoomType.Armory, RoomType.Treasury, RoomType.Forge, RoomType.OreHall,
        RoomType.Burial, RoomType.Cartographer, RoomType.Gemcutter,
    };

    /// <summary>
    /// Static initialisers run in textual order, so Biomes and Normal, which Build reads, are
    /// already filled when this runs.
    /// </summary>
    public static readonly List<RoomDef> Rooms = Build();
    /// <summary>
    /// Built on the first Get; ToDictionary would throw on a duplicate Id, and the ids Build
    /// produces are all distinct.
    /// </summary>
    private static Dictionary<string, RoomDef> byId;

    public static bool Supported(Halls.Theme t) => Array.IndexOf(Biomes, t) >= 0;

    // Gemcutter borrows the matching Treasury layout.
    private static string Borrowed(RoomType t, Halls.Theme b) =>
        t == RoomType.Gemcutter
            ? "halls-cell-" + Halls.HallsDefs.ThemeKey(b) + "-treasury"
            : null;

    /// <summary>
    /// BossRoom is not listed, so plain boss rooms fall through to the default 0.15.
    /// </summary>
    private static float TypeWeight(RoomType t)
    {
        switch (t)
        {
            case RoomType.Armory: return 1f;
            case RoomType.Treasury: return 0.6f;
            case RoomType.Forge: return 0.8f;
            case RoomType.OreHall: return 0.8f;
            case RoomType.Cartographer: return 0.5f;
            case RoomType.Gemcutter: return 0.6f;
            case RoomType.Burial: return 1f;
            default: return 0.15f;
        }
    }

    /// <summary>
    /// Yields 56 normal rooms (8 biomes × 7 types), 8 biome boss rooms, 4 Hildir variants and 4
    /// uniques, 72 in all.
    /// </summary>
    private static List<RoomDef> Build()
    {
        List<RoomDef> list = new List<RoomDef>();
        // Ids carry the biome suffix so every biome's room is its own definition.
        foreach (Halls.Theme b in Biomes)
        {
            foreach (RoomType t in Normal)
            {
                list.Add(new RoomDef
                {
                    Id = "PT_HallRoom_" + t + "_" + b,
                    Type = t,
                    Biome = b,
                    Weight = TypeWeight(t),
                    Layout = Borrowed(t, b),
                });
            }
        }
        foreach (Halls.Theme b in Biomes)
        {
            list.Add(new RoomDef
            {
                Id = "PT_HallRoom_" + RoomType.BossRoom + "_" + b,
                Type = RoomType.BossRoom,
                Biome = b,
                Weight = TypeWeight(RoomType.BossRoom),
            });
        }
        // Hildir variants: each with its own lore boss.
        list.Add(new RoomDef { Id = "PT_HallRoom_BossRoom_Brenna",
            Type = RoomType.BossRoom, Biome = Halls.Theme.Forest, Weight = 0.35f, Hildir = "Brenna" });
        list.Add(new RoomDef { Id = "PT_HallRoom_BossRoom_Geirrhafa",
            Type = RoomType.BossRoom, Biome = Halls.Theme.Mountain, Weight = 0.25f, Hildir = "Geirrhafa" });
        list.Add(new RoomDef { Id = "PT_HallRoom_BossRoom_ZilThungr",
            Type = RoomType.BossRoom, Biome = Halls.Theme.Plains, Weight = 0.18f, Hildir = "ZilThungr" });
        list.Add(new RoomDef { Id = "PT_HallRoom_BossRoom_Reto",
            Type = RoomType.BossRoom, Biome = Halls.Theme.Ash, Weight = 0.12f, Hildir = "Reto" });

        // Uniques always carry their own layout and a rule; OfBiome leaves them out and TypeRolls
        // is false for them.
        list.Add(new RoomDef { Id = "PT_HallRoomU_MarinerTomb",
            Type = RoomType.Burial, Biome = Halls.Theme.Swamp, Unique = true, Weight = 0.02f,
            Layout = "halls-cell-unique-marinertomb", Rule = "rare-keeper" });
        list.Add(new RoomDef { Id = "PT_HallRoomU_RuneArchive",
            Type = RoomType.Armory, Biome = Halls.Theme.Mist, Unique = true, Weight = 0.02f,
            Layout = "halls-cell-unique-runearchive", Rule = "rune-racks" });
        list.Add(new RoomDef { Id = "PT_HallRoomU_MonolithHall",
            Type = RoomType.Armory, Biome = Halls.Theme.Mountain, Unique = true, Weight = 0.02f,
            Layout = "halls-cell-unique-monolithhall", Rule = "monoliths" });
        list.Add(new RoomDef { Id = "PT_HallRoomU_BlightHall",
            Type = RoomType.Burial, Biome = Halls.Theme.Plains, Unique = true, Weight = 0.02f,
            Layout = "halls-cell-unique-blighthall", Rule = "blight" });
        return list;
    }

    public static RoomDef Get(string id)
    {
        if (byId == null)
        {
            byId = Rooms.ToDictionary(r => r.Id);
        }
        // A null or unknown id returns null rather than throwing.
        return id != null && byId.TryGetValue(id, out RoomDef d) ? d : null;
    }

    public static IEnumerable<RoomDef> OfBiome(Halls.Theme b) =>
        Rooms.Where(r => r.Biome == b && !r.Unique);

    /// <summary>
    /// Unlisted themes return an empty string here, whereas DefeatKeyOf returns null for them.
    /// </summary>
    public static string BossOf(Halls.Theme b)
    {
        switch (b)
        {
            case Halls.Theme.Meadows: return "Eikthyr";
            case Halls.Theme.Forest: return "gd_king";
            case Halls.Theme.Swamp: return "Bonemass";
            case Halls.Theme.Mountain: return "Dragon";
            case Halls.Theme.Plains: return "GoblinKing";
            case Halls.Theme.Mist: return "SeekerQueen";
            case Halls.Theme.Ash: return "Fader";
            case Halls.Theme.North: return "PoV_HallsBoss7";
            default: return "";
        }
    }

    // The world key set when the biome's boss is defeated.
    public static string DefeatKeyOf(Halls.Theme b)
    {
        switch (b)
        {
            case Halls.Theme.Meadows: return "defeated_eikthyr";
            case Halls.Theme.Forest: return "defeated_gdking";
            case Halls.Theme.Swamp: return "defeated_bonemass";
            case Halls.Theme.Mountain: return "defeated_dragon";
            case Halls.Theme.Plains: return "defeated_goblinking";
            case Halls.Theme.Mist: return "defeated_queen";
            // Ash and North share one defeat key.
            case Halls.Theme.Ash: case Halls.Theme.North: return "defeated_fader";
            default: return null;
        }
    }

    // A room is obtainable once the world key of its catalogue row is set.
    public static bool Obtainable(RoomDef d)
    {
        if (d == null)
        {
            return false;
        }
        LootCatalog.CurrencyDef d0 = Row(d.Id);
        if (d0 == null)
        {
            return false;        // unknown id
        }
        string key = d0.WorldKey;
        if (string.IsNullOrEmpty(key))
        {
            return true;         // no key required
        }
        // When set, TestKeys replaces the world's keys completely, so a key absent from it makes
        // the room unobtainable even if the world has it.
        if (TestKeys != null)
        {
            return TestKeys.Contains(key);
        }
        return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
    }

    /// <summary>
    /// A linear search of the catalogue on every call, matching both the id and the "halls-rooms"
    /// family.
    /// </summary>
    public static LootCatalog.CurrencyDef Row(string id) =>
        LootCatalog.Currency.Find(c => c.Id == id && c.Family == "halls-rooms");
    // `null` outside a test: the world's global keys decide.
    public static HashSet<string> TestKeys;

    public static IEnumerable<RoomDef> Uniques => Rooms.Where(r => r.Unique);
}
}
