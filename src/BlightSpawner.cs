/*
 * Decides when and where blight zones spawn, on the server only. A boss kill sends an RPC that
 * records the first day of interest as a world key and schedules a notice 15 s later. Tick then
 * checks every 20 s whether the current week, counted from that day, still lacks its zone.
 * SpawnSomewhere samples a ring that widens each week around players or bed clusters, rejects
 * unsuitable spots, records a zone and remembers the spot. A week that finds no place is retried
 * after two minutes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// Blight Mist spawner.
//
//   Once a boss falls, the server records the day the blight took an
//   interest in the world and, 15 s later, announces it. From then on
//   one zone is attempted per week, in a ring around a player (or a bed
//   when no player is around) that moves outwards each week, away from
//   beds, recent spots, existing zones and built ground.
//
//   Schema: world keys pov_blight_since_<day> (the interest began),
//   pov_blight_week_<n> (week n already spawned), pov_blight_spots
//   (recent spawn spots).
public static class BlightSpawner
{
    private const string SinceKey = "pov_blight_since_";
    private const string WeekKey = "pov_blight_week_";

    private static readonly string[] Beds = { "bed", "piece_bed02", "piece_bed_blackmarble" };
    /// <summary>
    /// Beds within 150 m of a bed already kept count as the same base.
    /// </summary>
    private const float BedCluster = 150f;

    private const string SpotsKey = "pov_blight_spots";

    public const int InterestNotice = 4;

    private static float nextTick;
    /// <summary>
    /// The last failure reason logged, so a reason that repeats is logged only once.
    /// </summary>
    private static string lastWhy;
    /// <summary>
    /// Negative when no notice is pending.
    /// </summary>
    private static float noticeAt = -1f;

    // Tells the server that a boss fell.
    public static void BossDefeated()
    {
        if (ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(
            ZRoutedRpc.instance.GetServerPeerID(), "PT_BlightInterest");
    }

    internal static void OnInterest()
    {
        var zs = ZoneSystem.instance;
        if (zs == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
        // Only the first interest counts; later boss kills leave the start day unchanged.
        if (Since(zs) >= 0) return;
        int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        WorldKeys.Set(SinceKey + day);
        noticeAt = Time.time + 15f;
        Plugin.Log?.LogInfo("[Blight] the mist takes an interest in this world, day " + day);
    }

    private static int Since(ZoneSystem zs)
    {
        // Returns the day from the first world key that starts with the prefix and parses as a
        // number, or -1 when none does.
        foreach (var line in WorldKeys.Lines())
            if (line != null && line.StartsWith(SinceKey, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(line.Substring(SinceKey.Length), out int day)) return day;
        return -1;
    }

    // Server only, checked every 20 s. A week is counted from the day of
    // the interest and spawns once; a week that finds no place is
    // retried every two minutes.
    internal static void Tick()
    {
        var zs = ZoneSystem.instance;
        var net = ZNet.instance;
        if (zs == null || net == null || !net.IsServer() || EnvMan.instance == null) return;

        // The notice goes out before any spawn. nextTick is reset so the first spawn check runs in
        // this same call.
        if (noticeAt > 0f && Time.time >= noticeAt) { noticeAt = -1f; BlightMist.Broadcast(4, Vector3.zero); nextTick = 0f; }
        if (noticeAt > 0f || Time.time < nextTick) return;
        nextTick = Time.time + 20f;

        int since = Since(zs);
        if (since < 0) return;
        if (!PassiveTree.Encounters.Encounter.MayStart("Blight Mist")) return;
        // Example: interest on day 10 and today on day 24 gives week 2. Days 10 to 16 are week 0.
        int week = (EnvMan.instance.GetDay() - since) / 7;
        if (week < 0 || WorldKeys.Has(WeekKey + week)) return;

        if (SpawnSomewhere(out var done, week))
        {
            WorldKeys.Set(WeekKey + week);
            Plugin.Log?.LogInfo($"[Blight] week {week}: {done}");
        }
        else
        {
            // A failed week waits two minutes instead of twenty seconds.
            nextTick = Time.time + 120f;
            if (done != lastWhy) { lastWhy = done; Plugin.Log?.LogInfo($"[Blight] week {week}: no place yet - {done}"); }
        }
    }

    /// <summary>
    /// Uses week 0's ring, for callers outside the weekly tick.
    /// </summary>
    public static bool SpawnSomewhere(out string where) => SpawnSomewhere(out where, 0);

    // The ring starts at blight.spawn-min and moves out by
    // blight.spawn-step each week; blight.spawn-band is its width.
    public static bool SpawnSomewhere(out string where, int week)
    {
        where = "";
        var zs = WorldGenerator.instance;
        if (zs == null || ZDOMan.instance == null) { where = "world not ready"; return false; }
        // At most three zones exist at once.
        if (CorruptMap.Count() >= 3)
        { where = $"{3} mists already, waiting for a free slot"; return false; }

        var towers = new List<Vector3>();
        foreach (var bedName in Beds)
        {
            var list = new List<ZDO>();
            int trash = 0;
            // Repeats the iterative lookup until it reports that the whole scan is done.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(bedName, list, ref trash)) { }
            foreach (var z in list)
            {
                if (z == null || !z.IsValid()) continue;
                var p = z.GetPosition();
                if (p.y > 3000f) continue; // interiors high above the world
                bool near = false;
                foreach (var t in towers) if ((t - p).sqrMagnitude < BedCluster * BedCluster) { near = true; break; }
                if (!near) towers.Add(p);
            }
        }
        // Aim at the players in the world; without any, at the beds.
        var targets = new List<Vector3>();
        // Peer reference points and the local player both count, so a host player is aimed at too.
        // Beds are used only when no one is in the world.
        if (ZNet.instance != null)
            foreach (var peer in ZNet.instance.GetPeers())
                if (peer != null && peer.m_refPos != Vector3.zero && peer.m_refPos.y < 3000f) targets.Add(peer.m_refPos);
        if (Player.m_localPlayer != null && Player.m_localPlayer.transform.position.y < 3000f)
            targets.Add(Player.m_localPlayer.transform.position);
        bool aimAtPlayer = targets.Count > 0;
        if (targets.Count == 0) targets.AddRange(towers);
        if (targets.Count == 0) { where = "no players and no player beds"; return false; }

        var fresh = Recent();
        // Example: spawn-min 300, step 100 and band 200 at week 2 give a ring of 500 to 700 m.
        // After 100 misses, the inner edge falls to 300.
        float lo = Tunables.Of("blight.spawn-min") + Mathf.Max(0, week) * Tunables.Of("blight.spawn-step");
        float hi = lo + Tunables.Of("blight.spawn-band");
        float dead = Tunables.Of("blight.spawn-gap");
        // The ring's starting distance also serves as the minimum distance from any bed cluster.
        float minTower = Tunables.Of("blight.spawn-min");
        // Seeded from the clock, so each call samples different spots.
        var rng = new System.Random(Environment.TickCount * 31 + DateTime.Now.Millisecond + week * 7919);
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        for (int tries = 0; tries < 160; tries++)
        {
            // After 100 misses the inner edge of the ring moves closer.
            float band = tries < 100 ? lo : lo * 0.6f;
            var tower = targets[rng.Next(targets.Count)];
            float a = (float)rng.NextDouble() * Mathf.PI * 2f;
            float r = Mathf.Lerp(band, hi, (float)rng.NextDouble());
            var target = tower + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
            var fromZeroOrign = new Vector2(target.x, target.z);
            // Skips points more than 9500 m from the world origin and points less than 1 m above
            // water.
            if (fromZeroOrign.magnitude > 9500f) continue;
            if (zs.GetHeight(target.x, target.z) < water + 1f) continue;
            bool near = false;
            foreach (var t in towers) { fromZeroOrign = new Vector2(t.x - target.x, t.z - target.z); if (fromZeroOrign.magnitude < minTower) { near = true; break; } }
            if (!near) foreach (var prior in fresh)
            { fromZeroOrign = new Vector2(prior.x - target.x, prior.y - target.z); if (fromZeroOrign.magnitude < dead) { near = true; break; } }
            if (near) continue;

            if (CorruptMap.InsideAny(target)) continue;

            // The zone's level, capped radius and shape all come from this seed and the target.
            // The shape is tested against existing zones and built ground before anything is
            // recorded.
            int seed = rng.Next();
            int level = CorruptZones.LevelAt(target, seed, 225f);
            float radius = CorruptZones.Capped(target, seed, BlightMist.RadiusFor(level));
            var shape = new CorruptZones.Shape(target, seed, radius);
            if (CorruptMap.Overlaps(shape)) continue;
            if (CorruptZones.BuiltAnywhere(shape, scratch)) continue;

            string uid = CorruptZones.SpawnRecord(target, seed, radius, level, rng);
            if (uid == null) { where = "record failed"; return false; }
            // Only a recorded zone is remembered, so the recent list holds only real spawns.
            Remember(target);
            where = $"{uid} at {target.x:0},{target.z:0}, {r:0} m from {(aimAtPlayer ? "a player" : "a bed")} (ring {lo:0}-{hi:0} m, week {week})";
            return true;
        }
        where = $"no free land {lo:0}-{hi:0} m from the players";
        return false;
    }

    // The last six spawn spots, kept in the world keys.
    public static List<Vector2> Recent()
    {
        var list = new List<Vector2>();
        // Entries are x,z pairs in invariant culture, joined by semicolons. Malformed entries are
        // dropped.
        if (!WorldKeys.Get(SpotsKey, out var raw) || string.IsNullOrEmpty(raw)) return list;
        foreach (var part in raw.Split(';'))
        {
            var p = part.Split(',');
            if (p.Length == 2 && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) list.Add(new Vector2(x, z));
        }
        return list;
    }

    private static void Remember(Vector3 c)
    {
        var list = Recent();
        list.Add(new Vector2(c.x, c.z));
        while (list.Count > 6) list.RemoveAt(0);
        var parts = new List<string>();
        // Coordinates are rounded to whole metres.
        foreach (var s in list) parts.Add(s.x.ToString("0", CultureInfo.InvariantCulture) + "," + s.y.ToString("0", CultureInfo.InvariantCulture));
        WorldKeys.Set(SpotsKey + " " + string.Join(";", parts.ToArray()));
    }

    // Reused buffer for the built-ground check.
    private static readonly List<ZDO> scratch = new List<ZDO>();
}
