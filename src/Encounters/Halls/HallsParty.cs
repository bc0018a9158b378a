/*
 * Scales hall creatures and burial ship waves by the number of players, with helpers for counts,
 * caps, elites and health multipliers that read their factors from Tunables knobs. A creature's
 * health multiplier is stored on its ZDO under HpKey by Mark and read back by Of. A handler added
 * once after Game.Start feeds that value into CreatureLevels. Inside the halls the game's own
 * player difficulty is forced to one, so only this scaling applies there.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Halls;

/// The hall is shared, so the floors scale on the players themselves:
/// enemy counts, elites and health grow per extra member by the knobs
/// below, and burial ship waves get the same treatment. The game's own
/// player difficulty is held at one while you stand in the halls.
public static class HallsParty
{
    public const string HpKey = "pt.party.hp";

    /// <summary>
    /// Each helper calls this on every use rather than keeping a copy of the knob's value.
    /// </summary>
    static float K(string id) => Tunables.Of(id);

    internal static int? Fake;             // the players counted, under test
    /// <summary>
    /// Guards Hook, so the CreatureLevels handler is added only once even if Game.Start runs again.
    /// </summary>
    static bool hooked;

    /// The multiplier for a count of players: one player is exactly one,
    /// every further player adds one step of k. Pure, so it is testable
    /// without a Player.
    public static float Grow(int n, float k) => 1f + Mathf.Max(0f, k) * (Mathf.Max(1, n) - 1);

    /// The base count grown for n players, rounded. Never under one.
    public static int Count(int baseN, int n, float k) =>
        Mathf.Max(1, Mathf.RoundToInt(baseN * Grow(n, k)));

    /// What is left under the live cap: the asked count, cut where the room
    /// already holds its allowance, but at least one still comes up.
    public static int Fit(int want, int live, int cap) => Mathf.Max(1, Mathf.Min(want, cap - live));

    /// Elites: one more for each full `per` extra members. Never at one player.
    public static int Elites(int n, float per) => per > 0f ? Mathf.FloorToInt((Mathf.Max(1, n) - 1) / per + 1e-4f) : 0;

    /// The health multiplier for n players; floor bosses use their own knob.
    public static float Hp(int n, bool boss) => Grow(n, K(boss ? "halls.party.boss-hp" : "halls.party.hp"));

    /// A burial ship wave's size for the players nearby, clamped between two
    /// and the cap.
    public static int ShipWave(int baseN, int players) =>
        Mathf.Clamp(Count(baseN, players, K("ship.party.count")), 2, Mathf.Max(2, Mathf.RoundToInt(K("ship.party.cap"))));

    /// Guardians ship in the last wave, one more per full step in the party,
    /// so the hold keeps meaning something with two and four aboard.
    public static int ShipGuardians(int players) => Elites(players, K("ship.party.elite-per"));

    /// A ship creature's health step for the players nearby, laid on the
    /// creature's own ZDO.
    public static void ShipMark(Character c, int players) => Mark(c, Grow(players, K("ship.party.hp")));

    /// Writes a health multiplier onto the creature's own ZDO; once a creature
    /// is marked, a value of one or less sets it back to one.
    public static void Mark(Character c, float hp)
    {
        // A creature without a valid network view is left unmarked.
        var nv = c != null ? c.m_nview : null;
        if (nv == null || !nv.IsValid()) { return; }
        var z = nv.GetZDO();
        // An unmarked creature given one or less gets no key at all; once a key exists it is
        // always rewritten, clamped to at least one, so 1.6 written earlier becomes 1 when a later
        // call passes 0.9.
        if (hp > 1.0001f || z.GetFloat(HpKey, 0f) > 0f) { z.Set(HpKey, Mathf.Max(1f, hp)); }
    }

    public static float Of(Character c)
    {
        var nv = c != null ? c.m_nview : null;
        if (nv == null || !nv.IsValid()) { return 1f; }
        var f = nv.GetZDO().GetFloat(HpKey, 0f);
        // A missing or zero key means unmarked, read as one.
        return f > 0f ? f : 1f;
    }

    /// Feeds the marked health multiplier into creature levelling, once.
    static void Hook()
    {
        if (hooked) { return; }
        hooked = true;
        // The handler returns the marked multiplier only when its flag argument is true, and one
        // otherwise.
        CreatureLevels.Extra += (c, hp) => hp ? Of(c) : 1f;
    }

    /// <summary>
    /// Worked through the helpers above: with count 0.5, three players give Grow 1+0.5·2 = 2, so a
    /// base of 5 becomes 10; a cap of 24 with 22 alive lets 2 of those come, and with 24 alive
    /// still 1; with elite-per 2, three players get floor(2/2)=1 elite and five get 2.
    /// </summary>
    internal static readonly Tunables.Knob[] Knobs =
    {
        new("halls.party.count", Stat.ItemQuantityPct, "Halls of Oaths: more enemies per extra member in the room (2 players = ×1.5, 4 = ×2.5)", 0.5f, true),
        new("halls.party.cap", Stat.ItemQuantityPct, "Halls of Oaths: live creatures of a room at most (spawns past it are cut, a wave keeps at least one)", 24, false),
        new("halls.party.elite-per", Stat.ItemQuantityPct, "Halls of Oaths: one more elite (gatekeeper's guardian, hunted mark) per this many extra members; 0 off", 2, false),
        new("halls.party.hp", Stat.ItemQuantityPct, "Halls of Oaths: more health of every creature per extra member in the room", 0.3f, true),
        new("halls.party.boss-hp", Stat.ItemQuantityPct, "Halls of Oaths: more health of a floor boss per extra member in the arena", 0.7f, true),
        new("ship.party.count", Stat.ItemQuantityPct, "Burial ships: more dead in a wave per extra player nearby", 0.5f, true),
        new("ship.party.cap", Stat.ItemQuantityPct, "Burial ships: creatures of one wave at most (guardians on top)", 12, false),
        new("ship.party.elite-per", Stat.ItemQuantityPct, "Burial ships: one more guardian in the last wave per this many extra players; 0 off", 2, false),
        new("ship.party.hp", Stat.ItemQuantityPct, "Burial ships: more health per extra player on top of the game's own co-op scaling (0 = the game's alone)", 0, true),
    };

    [HarmonyPatch(typeof(Game), "Start")]
    static class OnGame
    { static void Postfix() => Hook(); }

    [HarmonyPatch(typeof(Game), "GetPlayerDifficulty")]
    static class NoVanillaParty
    {
        static bool Prefix(Vector3 pos, ref int __result)
        {
            // Below a height of 3000 the position is taken as outside the halls without asking
            // HallsRun; above it, a position HallsRun places in no run keeps the game's own
            // difficulty.
            if (pos.y < 3000 || HallsRun.At(pos) == null) { return true; }
            __result = 1; // the halls scale on their own
            return false;
        }
    }
}
