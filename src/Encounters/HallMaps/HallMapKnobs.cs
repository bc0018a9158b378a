using System.Linq;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps;

/// <summary>Tunables of the board and of the room merchant, and the helpers built on
/// them: rooms-by-level (more rooms for later halls) and the shape of a board of a
/// given room budget.</summary>
public static class HallMapKnobs
{
    /// <summary>
    /// A registered tunable wins; otherwise the knob's base value is used, and an unknown id gives
    /// 0.
    /// </summary>
    public static float K(string id)
    {
        if (Tunables.Find(id) != null) return Tunables.Of(id);
        foreach (var k in Knobs) if (k.Id == id) return k.Base;
        return 0f;
    }

    /// <summary>
    /// Config values are rounded and clamped here, so a board never goes past 8 cells a side, and
    /// with 64 cells at most it fits the 64-bit mask.
    /// </summary>
    public static int W => Mathf.Clamp(Mathf.RoundToInt(K("halls.map.w")), 4, 8);
    public static int H => Mathf.Clamp(Mathf.RoundToInt(K("halls.map.h")), 5, 8);
    public static int MinPath => Mathf.Clamp(Mathf.RoundToInt(K("halls.map.min-path")), 1, 40);
    /// <summary>
    /// Any value of 0.5 or more counts as on.
    /// </summary>
    public static bool TopRequired => K("halls.map.top-required") >= 0.5f;
    public static int MaxRooms => Mathf.Clamp(Mathf.RoundToInt(K("halls.map.max-rooms")), 4, 60);

    /// <summary>Rooms wanted on a map of a level of the halls: a lerp of the two tunables
    /// by the level's place between the low and the high anchors (clamped at both ends).</summary>
    public static int RoomsFor(int level)
    {
        // With the defaults, low 19 and high 181: level 100 gives t = 81/162 = 0.5, so the rooms
        // lerp 5..30 to 17.5, rounded to 18.
        var low = K("halls.map.level-low");
        // high is kept at least one above low, so the division never hits zero or goes negative.
        var high = Mathf.Max(low + 1f, K("halls.map.level-high"));
        var t = Mathf.Clamp01((level - low) / (high - low));
        return Mathf.Clamp(Mathf.RoundToInt(
            Mathf.Lerp(K("halls.map.rooms-low"), K("halls.map.rooms-high"), t)), 2, 60);
    }

    /// <summary>A board size for a room budget: the smallest grid whose non-entry cells
    /// hold the budget at the given open share (board height is room height plus the
    /// entry row).</summary>
    public static void SizeFor(int rooms, out int w, out int h)
    {
        // With the default 0.55 and 18 rooms: w = round(sqrt(32.7)) = 6, rowsUp = ceil(18/3.3) =
        // 6, h = 7, all capped by W and H.
        var share = Mathf.Clamp(K("halls.map.open"), 0.2f, 0.95f);
        w = Mathf.Clamp(Mathf.RoundToInt(Mathf.Sqrt(rooms / share)), 3, W);
        // At least two rows sit below the top row, and at most H-1, so h never passes H.
        var rowsUp = Mathf.Clamp(Mathf.CeilToInt(rooms / (w * share)), 2, H - 1);
        h = rowsUp + 1;
    }

    /// <summary>The configured path demand capped by what the given board can offer:
    /// straight up the boss column the way takes H-2 steps only.</summary>
    public static int MinPathOf(HallMap m)
        => Mathf.Max(1, Mathf.Min(MinPath, m.H - 2));

    /// <summary>
    /// Ids here are what K falls back on when no tunable is registered; a renamed id silently reads
    /// 0 through K.
    /// </summary>
    public static readonly Tunables.Knob[] Knobs =
    {
        new("halls.map.w", Stat.ItemQuantityPct, "Halls room maps: board width in cells (4-8)",
            8f, false, ""),
        new("halls.map.h", Stat.ItemQuantityPct, "Halls room maps: board height in cells (5-8); the entry is in the first row, the final boss in the last",
            8f, false, ""),
        new("halls.map.open", Stat.ItemQuantityPct, "Halls room maps: share of the board's cells (below the boss row) that are open",
            0.55f, true, ""),
        new("halls.map.min-path", Stat.ItemQuantityPct, "Halls room maps: rooms at least on the shortest way from the entry to the final boss",
            4f, false, ""),
        new("halls.map.max-rooms", Stat.ItemQuantityPct, "Halls room maps: rooms on one map at most (load budget)",
            24, false, ""),
        new("halls.map.top-required", Stat.ItemQuantityPct, "Halls room maps: the top cell must hold a boss room before packing (1); 0 - optional, an empty top means no final fight",
            1, false, ""),
        new("halls.map.rooms-low", Stat.ItemQuantityPct, "Halls room maps: rooms (cells besides the entry and the boss) on a board of the earliest halls",
            5, false, ""),
        new("halls.map.rooms-high", Stat.ItemQuantityPct, "Halls room maps: rooms on a board of the latest halls",
            30, false, ""),
        new("halls.map.level-low", Stat.ItemQuantityPct, "Halls room maps: the halls' level at which a board is the smallest",
            19, false, ""),
        new("halls.map.level-high", Stat.ItemQuantityPct, "Halls room maps: the halls' level at which a board is the full one",
            181, false, ""),
        new("halls.map.attempts", Stat.ItemQuantityPct, "Halls room maps: board mask attempts before the verified fallback mask",
            40, false, ""),
        new("hmap.merchant.days", Stat.ItemQuantityPct, "Room merchant of the halls: in-game days one stock lasts", 3, false, "d"),
        new("hmap.merchant.count", Stat.ItemQuantityPct, "Room merchant of the halls: offers in a stock", 8, false, ""),
        new("hmap.merchant.price.meadows", Stat.ItemQuantityPct, "Room merchant of the halls: coins for a Meadows room", 40, false, ""),
        new("hmap.merchant.price.forest", Stat.ItemQuantityPct, "Room merchant of the halls: coins for a Black Forest room", 70, false, ""),
        new("hmap.merchant.price.swamp", Stat.ItemQuantityPct, "Room merchant of the halls: coins for a Swamp room", 110, false, ""),
        new("hmap.merchant.price.mountain", Stat.ItemQuantityPct, "Room merchant of the halls: coins for a Mountains room", 160, false, ""),
        new("hmap.merchant.price.plains", Stat.ItemQuantityPct, "Room merchant of the halls: coins for a Plains room", 220, false, ""),
        new("hmap.merchant.price.mist", Stat.ItemQuantityPct, "Room merchant of the halls: coins for a Mistlands room", 300, false, ""),
        new("hmap.merchant.price.ash", Stat.ItemQuantityPct, "Room merchant of the halls: coins for an Ashlands room", 400, false, ""),
    };
}
