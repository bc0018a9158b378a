/*
 * Turns cleared hall tiers into permanent tree points kept in the player's custom data. Record
 * appends a run-and-tier entry to a world key for each listed player. Tick, driven from the local
 * player's Update at most every two seconds, reads that player's key and hands each entry to
 * Apply. Apply marks every tier up to the cleared one, skips runs it has already applied and asks
 * for stats to be recomputed. Marks and Granted derive the points from the set of marked tiers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Halls;

/// The halls' tiers as the tree's own ascendancy points: each tier adds two
/// tree points, kept forever. Grants ride in world keys so every listed
/// player collects them, and each run counts once per player.
public static class HallsPoints
{
    /// <summary>
    /// Holds the marked tiers as a comma-separated list such as "1,2,3".
    /// </summary>
    const string MarksKey = "pt.halls.marks";

    /// The runs already applied, kept in the player, so the same run cannot
    /// count twice.
    const string AppliedKey = "pt.halls.applied";

    /// <summary>
    /// Followed by the player ID, giving one world key per player.
    /// </summary>
    const string GrantPrefix = "pov_hallsgrant_";

    /// Two ascendancy points per tier, four tiers: eight at most.
    public const int PerTier = 2;
    public const int Tiers = 4;

    /// <summary>
    /// The Time.time before which Tick does nothing.
    /// </summary>
    static float next;

    /// The tiers already marked on the player, 1..4.
    public static HashSet<int> Marks(Player p)
    {
        var set = new HashSet<int>();
        if (p?.m_customData == null || !p.m_customData.TryGetValue(MarksKey, out var raw)) { return set; }
        foreach (var s in raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Entries that fail to parse or fall outside 1..Tiers are dropped, so a damaged value
            // loses only those entries.
            if (int.TryParse(s, out var t) && t >= 1 && t <= Tiers) { set.Add(t); }
        }
        return set;
    }

    /// Points granted to this player on top of his tree.
    public static int Granted(Player p) => Mathf.Min(Tiers * PerTier, Marks(p).Count * PerTier);

    /// The tiers up to this one still unmarked.
    public static int Missing(Player p, int tier)
    {
        var have = Marks(p);
        var n = 0;
        // Example: with marks {1,3} and tier 4, tiers 2 and 4 count, so two are missing; a tier
        // above Tiers is treated as Tiers.
        for (var t = 1; t <= Mathf.Min(tier, Tiers); t++) { if (!have.Contains(t)) { n++; } }
        return n;
    }

    /// <summary>
    /// A tier of zero or below is never held, although Missing would report none missing for it.
    /// </summary>
    public static bool Has(Player p, int tier) => tier >= 1 && Missing(p, tier) == 0;

    /// Marks every tier up to this one on the player. A run counts once; the
    /// applied runs are remembered, the last forty kept.
    public static int Apply(Player p, string runId, int tier)
    {
        if (p == null || tier < 1) { return 0; }
        if (p.m_customData == null) { p.m_customData = new Dictionary<string, string>(); }
        if (!p.m_customData.TryGetValue(AppliedKey, out var done) || done == null) { done = ""; }
        var runs = new HashSet<string>(done.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        // A run ID already applied returns zero and changes nothing.
        if (runs.Contains(runId)) { return 0; }
        var marks = Marks(p);
        var before = marks.Count;
        // Clearing tier 3 also marks 1 and 2: with only 1 marked before, added is 2 and Granted
        // goes from 2 to 6.
        for (var t = 1; t <= Mathf.Min(tier, Tiers); t++) { marks.Add(t); }
        p.m_customData[MarksKey] = string.Join(",", marks.OrderBy(x => x));
        runs.Add(runId);
        // Only the last forty run IDs are written back.
        p.m_customData[AppliedKey] = string.Join(",", runs.Skip(Math.Max(0, runs.Count - 40)));
        var added = marks.Count - before;
        Plugin.Log?.LogInfo($"[Halls] ascendancy points: tier {tier}, new pairs {added}, total {Granted(p)}");
        // Asks the current progress, when there is one, to recompute its stats after the marks
        // change.
        Progress.Current?.RecomputeStats();
        return added;
    }

    /// Leaves a grant for each listed player in a world key, the last twelve
    /// kept, for Tick to collect on his side.
    public static void Record(string runId, int tier, System.Collections.Generic.IEnumerable<long> players)
    {
        foreach (var id in players)
        {
            var key = GrantPrefix + id.ToString(CultureInfo.InvariantCulture);
            WorldKeys.Get(key, out var raw);
            var list = (raw ?? "").Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // Dashes in the run ID become x and the tier follows a final x, so run "a-b" at tier 3
            // is stored as "axbx3"; Tick splits at the last x, so Apply records the rewritten ID.
            var item = runId.Replace("-", "x") + "x" + tier;
            if (!list.Contains(item)) { list.Add(item); }
            // The key and the dot-joined entries are passed as one string separated by a space;
            // only the last twelve entries are kept.
            WorldKeys.Set(key + " " + string.Join(".", list.Skip(Math.Max(0, list.Count - 12))));
        }
    }

    /// Every two seconds, applies the grants waiting in the local player's
    /// world key.
    public static void Tick()
    {
        var p = Player.m_localPlayer;
        if (p == null || Time.time < next) { return; }
        next = Time.time + 2f;
        // Nothing happens when the key is missing or empty; entries stay in the key after use, and
        // Apply's run list keeps them from counting twice.
        if (!WorldKeys.Get(GrantPrefix + p.GetPlayerID().ToString(CultureInfo.InvariantCulture), out var raw) || string.IsNullOrEmpty(raw)) { return; }
        foreach (var item in raw.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var k = item.LastIndexOf('x');
            // Entries with no x, an x in first place, or a tier that is not a number are skipped.
            if (k <= 0 || !int.TryParse(item.Substring(k + 1), out var tier)) { continue; }
            var applied = Apply(p, item.Substring(0, k), tier);
            // Only a grant that marked new tiers is announced.
            if (applied > 0) { HallsUI.Points(applied, Granted(p)); }
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    static class OnUpdate
    {
        static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                // Exceptions are caught and logged through LogOnce, so they never leave
                // Player.Update.
                try { HallsPoints.Tick(); }
                catch (Exception ex) { LogOnce.Say("[Halls]", "points: " + ex.Message, true); }
            }
        }
    }
}
