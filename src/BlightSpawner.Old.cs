using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PassiveTree
{
    // ===================================================================
    // The mist finds bedded worlds. Once the boss is beaten, the server
    // records the day in the world keys; from then on one new mist a
    // week. Every mist sits on dry land in a ring around a player (or a
    // bed when nobody is on), clear of beds and of recent mists.
    // ===================================================================
    public static class BlightSpawner
    {
        private const string SinceKey = "pov_blight_since_";
        private const string WeekKey = "pov_blight_week_";
        public const int InterestNotice = 4;


        // Bed prefabs.
        private static readonly string[] Beds = { "bed", "piece_bed02", "piece_bed_blackmarble" };
        private static readonly List<ZDO> scratch = new List<ZDO>();

        // Beds closer than this to one already found count as the same base.
        private const float BedCluster = 150f;

        // Recent mist centres.
        private const string SpotsKey = "pov_blight_spots";

        private static float nextTick;
        private static float noticeAt = -1f;

        // Tells the server, through a routed RPC, that the boss is down.
        public static void BossDefeated()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(
                ZRoutedRpc.instance.GetServerPeerID(), "PT_BlightInterest");
        }

        internal static void OnInterest()
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Only the first kill records a day; later kills leave the start of the weeks
            // unchanged.
            if (Since(zs) >= 0) return;

            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            WorldKeys.Set(SinceKey + day);
            // The notice waits fifteen seconds, and Tick spawns nothing until it has gone out.
            noticeAt = Time.time + 15f;
            Plugin.Log?.LogInfo("[Blight] the mist takes an interest in this world, day " + day);
        }

        // The day the mist took an interest, from the world keys; -1 if none.
        private static int Since(ZoneSystem zs)
        {
            foreach (string k in WorldKeys.Lines())
                if (k != null && k.StartsWith(SinceKey, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(k.Substring(SinceKey.Length), out int v))
                    return v;
            return -1;
        }

        internal static void Tick()
        {
            ZoneSystem zs = ZoneSystem.instance;
            ZNet net = ZNet.instance;
            if (zs == null || net == null || !net.IsServer() || EnvMan.instance == null)
                return;

            // The interest notice, fifteen seconds after the kill.
            if (noticeAt > 0f && Time.time >= noticeAt)
            {
                noticeAt = -1f;
                BlightMist.Broadcast(InterestNotice, Vector3.zero, "");
                // Zeroing the timer lets the first spawn check run right after the notice.
                nextTick = 0f;
            }
            if (noticeAt > 0f || Time.time < nextTick) return;

            nextTick = Time.time + 20f;
            int since = Since(zs);
            if (since < 0) return;

            // Whole weeks since the recorded day, by integer division: with the interest on day
            // 10, day 23 gives week 1.
            int week = (EnvMan.instance.GetDay() - since) / 7;
            // A week with its key already set never spawns again; a failed spawn sets no key, so
            // the week is retried.
            if (week < 0 || WorldKeys.Has(WeekKey + week)) return;

            string where;
            if (SpawnSomewhere(out where, week))
            {
                // Only a successful spawn marks the week as done.
                WorldKeys.Set(WeekKey + week);
                Plugin.Log?.LogInfo("[Blight] week " + week + ": " + where);
            }
            else
            {
                // Try again in two minutes; log the reason only when it changes.
                nextTick = Time.time + 120f;
                // The reason is compared with the last one logged, so a repeated failure stays
                // quiet.
                if (where != lastWhy)
                {
                    lastWhy = where;
                    Plugin.Log?.LogInfo("[Blight] week " + week + ": no place yet - " + where);
                }
            }
        }

        private static string lastWhy;

        // Chooses a spot on dry land in a ring around a player or bed,
        // inside the map edge, clear of beds and other mists.
        public static bool SpawnSomewhere(out string where)
        {
            return SpawnSomewhere(out where, 0);
        }

        // The week widens the ring.
        public static bool SpawnSomewhere(out string where, int week)
        {
            where = "";
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null || ZDOMan.instance == null)
            { where = "world not ready"; return false; }

            // At most three mists at once; a full map counts as a failure, so the week stays open.
            if (CorruptMap.Count() >= 3)
            { where = "3 mists already, waiting for a free slot"; return false; }

            // One bed per cluster.
            List<Vector3> beds = new List<Vector3>();
            foreach (string prefab in Beds)
            {
                List<ZDO> found = new List<ZDO>();
                int cursor = 0;
                // The iterative query is repeated until it reports that every ZDO of the prefab
                // has been seen.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref cursor)) { }
                foreach (ZDO z in found)
                {
                    if (z == null || !z.IsValid()) continue;
                    Vector3 p = z.GetPosition();
                    // Positions above 3000 are left out of beds here and, below, of player
                    // anchors.
                    if (p.y > 3000f) continue;

                    bool grouped = false;
                    foreach (Vector3 old in beds)
                        if ((old - p).sqrMagnitude < BedCluster * BedCluster) { grouped = true; break; }
                    if (!grouped) beds.Add(p);
                }
            }

            // Anchors are the players; beds stand in when nobody is on.
            List<Vector3> anchors = new List<Vector3>();
            if (ZNet.instance != null)
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                    if (peer != null && peer.m_refPos != Vector3.zero
                        && peer.m_refPos.y < 3000f)
                        anchors.Add(peer.m_refPos);
            // Singleplayer: the host is not in GetPeers().
            if (Player.m_localPlayer != null && Player.m_localPlayer.transform.position.y < 3000f)
                anchors.Add(Player.m_localPlayer.transform.position);
            // Recorded before beds are added, so the log says whether the distance was measured
            // from a player or a bed.
            bool anchorsArePeers = anchors.Count > 0;
            if (anchors.Count == 0) anchors.AddRange(beds);
            if (anchors.Count == 0)
            { where = "no players and no player beds"; return false; }

            List<Vector2> recent = Recent();
            // The ring moves out by spawn-step each week: with min 300, step 50 and band 200, week
            // 2 gives 400..600 m.
            float low = Tunables.Of("blight.spawn-min")
                + Mathf.Max(0, week) * Tunables.Of("blight.spawn-step");
            float high = low + Tunables.Of("blight.spawn-band");
            float gap = Tunables.Of("blight.spawn-gap");
            // Beds are kept at least spawn-min away, even when later tries let the ring's inner
            // edge come closer.
            float bedGap = Tunables.Of("blight.spawn-min");
            // The week is mixed into the seed so that retries and different weeks draw different
            // spots.
            System.Random rng = new System.Random(Environment.TickCount * 31
                                                  + DateTime.Now.Millisecond + week * 7919);
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

            for (int n = 0; n < 160; n++)
            {
                // After 100 tries the inner edge of the ring comes closer.
                float innerR = n < 100 ? low : low * 0.6f;

                Vector3 anchor = anchors[rng.Next(anchors.Count)];
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                float r = Mathf.Lerp(innerR, high, (float)rng.NextDouble());
                Vector3 c = anchor + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;

                // Candidates beyond 9500 from the world origin are rejected.
                if (new Vector2(c.x, c.z).magnitude > 9500f) continue;
                // Needs ground at least one unit above water level, so the mist lands on dry land.
                if (wg.GetHeight(c.x, c.z) < water + 1f) continue;

                bool crowded = false;
                foreach (Vector3 b in beds)
                    if (new Vector2(b.x - c.x, b.z - c.z).magnitude < bedGap) { crowded = true; break; }
                if (!crowded)
                {
                    // Keep clear of recent mists too.
                    foreach (Vector2 remembered in recent)
                        if (new Vector2(remembered.x - c.x, remembered.y - c.z).magnitude < gap) { crowded = true; break; }
                }
                if (crowded) continue;
                if (CorruptMap.InsideAny(c)) continue;

                int seed = rng.Next();
                // The same seed shapes the level, the capped radius and the stored zone, so
                // overlap checks match what is spawned.
                int level = CorruptZones.LevelAt(c, seed, 225f);
                float radius = CorruptZones.Capped(c, seed, BlightMist.RadiusFor(level));
                CorruptZones.Shape candidate = new CorruptZones.Shape(c, seed, radius);
                if (CorruptMap.Overlaps(candidate)) continue;
                if (CorruptZones.BuiltAnywhere(candidate, scratch)) continue;

                string shrunk = CorruptZones.SpawnRecord(c, seed, radius, level, rng);
                // A failed record ends the search at once instead of trying other spots.
                if (shrunk == null) { where = "record failed"; return false; }

                // Stored only after the record succeeds, so a failed spawn blocks no area.
                Remember(c);
                where = shrunk + " at " + c.x.ToString("0") + "," + c.z.ToString("0")
                        + ", " + r.ToString("0") + " m from " + (anchorsArePeers ? "a player" : "a bed")
                        + " (ring " + low.ToString("0") + "-" + high.ToString("0") + " m, week " + week + ")";
                return true;
            }

            where = "no free land " + low.ToString("0") + "-" + high.ToString("0") + " m from the players";
            return false;
        }

        // Recent centres as x,z pairs, split by ';' in the world keys.
        public static List<Vector2> Recent()
        {
            List<Vector2> spots = new List<Vector2>();
            string raw;
            // A missing or empty key gives an empty list; malformed pairs are skipped one by one.
            if (!WorldKeys.Get(SpotsKey, out raw) || string.IsNullOrEmpty(raw)) return spots;
            foreach (string part in raw.Split(';'))
            {
                string[] xz = part.Split(',');
                if (xz.Length == 2
                    && float.TryParse(xz[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(xz[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                    spots.Add(new Vector2(x, z));
            }
            return spots;
        }

        private static void Remember(Vector3 c)
        {
            List<Vector2> spots = Recent();
            spots.Add(new Vector2(c.x, c.z));
            while (spots.Count > 6) spots.RemoveAt(0);

            List<string> parts = new List<string>();
            foreach (Vector2 s in spots)
                parts.Add(s.x.ToString("0", CultureInfo.InvariantCulture) + "," + s.y.ToString("0", CultureInfo.InvariantCulture));
            WorldKeys.Set("pov_blight_spots " + string.Join(";", parts.ToArray()));
        }
    }
}
