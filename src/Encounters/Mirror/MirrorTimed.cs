/*
 * Surfaces a Looking-Glass near a random player after a random stretch of play time, and sometimes
 * a second one a shorter stretch after that. The server-only Clock patch runs every frame: it
 * reads the saved countdown once, feeds each frame's time to Advance, and Advance calls Try when a
 * countdown runs out. Try picks a player, Put creates the mirror object, and an RPC tells nearby
 * players. The static fields Left, Second, last, nextTry and read are the shared clock state.
 * WorldStart resets them, and Saved writes them into the world keys just before each save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror
{
    /// <summary>
    /// A Looking-Glass surfacing every so often near a player, on a clock that counts play time.
    /// It is random and it will not come to a player who already has an unbeaten mirror standing
    /// close by. The clock runs on the server and is kept in the world keys.
    /// </summary>
    public static class MirrorTimed
    {
        // ---------------- Settings ----------------

        internal static readonly Tunables.Knob[] Knobs = new[]
        {
            new Tunables.Knob("mirror.timed.min", Stat.ItemQuantityPct, "Looking-Glass near players: least minutes of play between two", 70f, pct: false, "min"),
            new Tunables.Knob("mirror.timed.max", Stat.ItemQuantityPct, "Looking-Glass near players: most minutes of play between two", 70f, pct: false, "min"),
            new Tunables.Knob("mirror.timed.second", Stat.ItemQuantityPct, "Looking-Glass near players: chance that a second one follows in the same interval", 0.35f, pct: true, ""),
            new Tunables.Knob("mirror.timed.second-min", Stat.ItemQuantityPct, "Looking-Glass near players: least minutes of play from the first to the second", 20f, pct: false, "min"),
            new Tunables.Knob("mirror.timed.second-max", Stat.ItemQuantityPct, "Looking-Glass near players: most minutes of play from the first to the second", 30f, pct: false, "min"),
            new Tunables.Knob("mirror.timed.distance", Stat.ItemQuantityPct, "Looking-Glass near players: how far from the picked player it surfaces", 60f, pct: false, "m"),
            new Tunables.Knob("mirror.timed.spare", Stat.ItemQuantityPct, "Looking-Glass near players: none comes to a player with a standing unbeaten mirror this close", 400f, pct: false, "m"),
        };

        /// <summary>
        /// Every knob is looked up by its id each time, so a changed setting takes effect on the
        /// next roll without a restart.
        /// </summary>
        static float K(string id) { return Tunables.Of(id); }

        // ---------------- Clock ----------------

        const string Rpc = "PoV_MirrorSurfaced";
        /// <summary>
        /// Read and Write store the value as "left:second" in whole seconds, for example "3120:-1"
        /// when no second mirror is pending.
        /// </summary>
        public const string Key = "pov_mirror_clock"; // world key -- never rename
        static readonly System.Random rng = new System.Random();
        internal static float Left = -1f;               // seconds of play until the next
        internal static float Second = -1f;             // until the second one; negative when there is none
        /// <summary>
        /// Time.unscaledTime of the previous server tick, used only to measure dt.
        /// </summary>
        static float last = -1f;                        // -1: the first tick counts no time
        /// <summary>
        /// Earliest unscaledTime at which another surfacing attempt is allowed.
        /// </summary>
        static float nextTry;
        /// <summary>
        /// False until the clock has been loaded for the current world, and Write does nothing
        /// while it is false.
        /// </summary>
        static bool read;
        static ZRoutedRpc registered;                   // the RPC instance the handler is registered on

        /// <summary>
        /// Returns a random span in seconds between the two knobs. The floor of 1 minute and b
        /// &gt;= a keep it positive when the knobs are zero or swapped. For example, least 20 and
        /// most 30 give between 1200 and 1800 s, and least 70 with most 50 always gives 4200 s.
        /// </summary>
        static float Minutes(string least, string most)
        {
            float a = Mathf.Max(1f, K(least)), b = Mathf.Max(a, K(most));
            return (a + (float)rng.NextDouble() * (b - a)) * 60f;
        }

        static float Interval()
        {
            return Minutes("mirror.timed.min", "mirror.timed.max");
        }

        /// <summary>
        /// Reads the clock from the world keys: seconds left to the next and to the second one.
        /// Wall clock does not carry it; only play does.
        /// </summary>
        internal static void Read()
        {
            // Both values are reset first so that a missing or malformed key falls through to a
            // fresh interval below.
            Left = Second = -1f;
            string v; int first, second;
            // Written invariantly, so read invariantly.
            CultureInfo vi = CultureInfo.InvariantCulture;
            if (WorldKeys.Get(Key, out v) && !string.IsNullOrEmpty(v))
            {
                string[] q = v.Split(':');
                if (q.Length == 2 && int.TryParse(q[0], NumberStyles.Integer, vi, out first)
                    && int.TryParse(q[1], NumberStyles.Integer, vi, out second))
                {
                    // A stored 0 stays 0, so the first Advance after loading tries to surface at
                    // once.
                    Left = Mathf.Max(0, first);
                    // Any negative stored second value means none is pending.
                    Second = second < 0 ? -1f : second;
                }
            }
            if (Left < 0f) Left = Interval();
        }

        internal static void Write()
        {
            // Until Read has run for this world, Left and Second still hold the -1 reset values,
            // and saving them would overwrite the stored clock.
            if (!read) return;
            CultureInfo vi = CultureInfo.InvariantCulture;
            // CeilToInt, not RoundToInt: a fraction of a second left is not written as zero.
            WorldKeys.Set(Key + " " + Mathf.CeilToInt(Mathf.Max(0f, Left)).ToString(vi) + ":"
                + (Second < 0f ? "-1" : Mathf.CeilToInt(Second).ToString(vi)));
        }

        /// <summary>
        /// One step of dt seconds. Nothing runs while no one is playing.
        /// </summary>
        internal static void Advance(float dt, float now, bool anyone)
        {
            if (!anyone) return;
            Left -= dt;
            // Second stops at exactly 0 instead of going negative, because the 0 is what marks a
            // second mirror as due on the next line.
            if (Second >= 0f) Second = Mathf.Max(0f, Second - dt);

            // born means the main countdown has run out. global means only the pending second
            // mirror is due.
            bool born = Left <= 0f, global = !born && Second == 0f;
            // While a due attempt keeps failing, Left stays at or below zero, so the attempt is
            // repeated every 30 s until a player fits.
            if (!born && !global || now < nextTry) return;
            nextTry = now + 30f;                        // a failed attempt is retried after half a minute
            // On failure the clock is not reset, so the mirror is owed rather than lost.
            if (Try() == null) return;
            if (born)
            {
                Left = Interval();
                // The roll replaces Second, so a second mirror that fell due on the same tick as a
                // main one is dropped in favour of the new roll.
                Second = rng.NextDouble() < K("mirror.timed.second")
                    ? Minutes("mirror.timed.second-min", "mirror.timed.second-max") : -1f;
                if (Second >= 0f) Plugin.Log?.LogInfo("[Mirror] timed: a second Looking-Glass follows in " + (Second / 60f).ToString("0") + " min of play");
            }
            else Second = -1f;
        }

        /// <summary>Test seam: sets the clock directly.</summary>
        internal static void TestSet(float left, float second)
        {
            // nextTry is cleared so the next Advance can attempt at once.
            read = true; Left = left; Second = second; nextTry = 0f;
        }

        /// <summary>
        /// Every player the server knows of: the peers, plus the local player on a host's own world.
        /// </summary>
        static List<Vector3> Players()
        {
            var at = new List<Vector3>(); ZNet z = ZNet.instance;
            // m_refPos is the position each peer reports to the server.
            foreach (ZNetPeer p in z.GetPeers()) if (p != null) at.Add(p.m_refPos);
            // On a dedicated server there is no local player, so only the peers count.
            if (!z.IsDedicated() && Player.m_localPlayer != null) at.Add(Player.m_localPlayer.transform.position);
            return at;
        }

        /// <summary>
        /// Positions of every standing Looking-Glass that is neither beaten nor cleared.
        /// </summary>
        static List<Vector3> Standing()
        {
            var ids = new List<ZDO>(); int next = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PoV_Mirror", ids, ref next));
            var at = new List<Vector3>();
            foreach (ZDO z in ids)
            {
                // A mirror that is beaten or marked cleared no longer blocks a new one near that
                // player.
                if (z == null || !z.IsValid() || z.GetInt("pt.enc.state", 0) == 2   // 2: beaten
                    || z.GetBool("pt.mirror.cleared", false)) continue;
                at.Add(z.GetPosition());
            }
            return at;
        }

        /// <summary>
        /// Picks a fitting player and puts the mirror on clear ground near them, or returns null
        /// this pass.
        /// </summary>
        public static Vector3? Try()
        {
            List<Vector3> all = Players(); if (all.Count == 0) return null;
            List<Vector3> standing = Standing(); float spare = K("mirror.timed.spare");
            // Only players who pass Fits are candidates, so one blocked player does not stop a
            // mirror from going to another.
            List<Vector3> near = all.FindAll((Vector3 p) => Fits(p, standing, spare));
            if (near.Count == 0) return null;
            Vector3? t = Put(near[rng.Next(near.Count)]);
            // Tell the players nearby.
            if (t.HasValue && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, t.Value);
            return t;
        }

        /// <summary>Ocean and unknown biomes are refused, as is a player close to a standing mirror.</summary>
        static bool Fits(Vector3 p, List<Vector3> standing, float spare)
        {
            // Positions above 1000 m are treated as interiors.
            if (p.y > 1000f) return false;              // inside a dungeon or other interior
            Heightmap.Biome b = WorldGenerator.instance.GetBiome(p);
            if (b == Heightmap.Biome.Ocean || b == Heightmap.Biome.None) return false;
            // Distance is measured on the XZ plane, so a mirror far below or above the player
            // still counts as close.
            foreach (Vector3 m in standing) if (Utils.DistanceXZ(m, p) < spare) return false;
            return true;
        }

        public static Vector3? Put(Vector3 player)
        {
            // Candidate spots lie on a circle of this radius around the player, and the radius is
            // never under 20 m.
            float dist = Mathf.Max(20f, K("mirror.timed.distance"));
            // Up to six random bearings are tried. When all of them fail, the caller treats it as
            // a failed attempt and retries after 30 s.
            for (int i = 0; i < 6; i++)
            {
                float angle = (float)rng.NextDouble() * Mathf.PI * 2f;
                Vector3? g = Encounter.Ground(player + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * dist,
                    15f, 4f, 16, rng, 2.5f);
                if (g == null || !Encounter.Generated(g.Value)) continue;   // never on the unbuilt terrain
                Heightmap.Biome b = WorldGenerator.instance.GetBiome(g.Value);
                if (b == Heightmap.Biome.Ocean || b == Heightmap.Biome.None) continue;
                Encounter.ClearWild(g.Value, 4f);
                int hash = StringExtensionMethods.GetStableHashCode("PoV_Mirror");
                ZDO z = ZDOMan.instance.CreateNewZDO(g.Value, hash);
                // A failed creation ends the search at once instead of trying the remaining
                // bearings.
                if (z == null) return null;
                z.Persistent = true;
                z.Type = ZDO.ObjectType.Default;
                z.Distant = false;
                z.SetPrefab(hash);
                z.SetRotation(Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f));
                // The level is taken from where the mirror stands, not from the player.
                z.Set("pt.enc.lvl", MirrorEncounter.LevelFor(g.Value));
                // The birth time is stored in milliseconds of network time.
                z.Set("pt.mirror.born", (long)(ZNet.instance.GetTimeSeconds() * 1000));
                Plugin.Log?.LogInfo("[Mirror] timed: a Looking-Glass surfaced at " + g.Value.ToString("F0")
                    + ", " + Utils.DistanceXZ(g.Value, player).ToString("0") + " m from a player");
                return g;
            }
            return null;
        }

        /// <summary>Runs on every machine: tells the local player when the mirror surfaced within 150 m.</summary>
        static void Surfaced(Vector3 at)
        {
            Player me = Player.m_localPlayer;
            // The 150 m limit is measured on XZ from where the mirror appeared.
            if (me == null || Utils.DistanceXZ(me.transform.position, at) > 150f) return;
            me.Message(MessageHud.MessageType.Center, L.Id("enc.mirror.surfaced", "A Looking-Glass has surfaced nearby"));
        }

        /// <summary>
        /// A new world starts with a fresh clock, read again from its own keys on the next tick.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "Start")]
        static class WorldStart
        {
            static void Postfix()
            {
                // Clearing read forces Read on the next server tick, and setting last to -1 makes
                // that first tick count no time.
                read = false; Second = Left = last = -1f; nextTry = 0f;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "PrepareSave")]
        static class Saved
        {
            static void Prefix()
            {
                // Only the server owns the clock. An exception is logged and swallowed so the save
                // itself still goes ahead.
                try { if (ZNet.instance != null && ZNet.instance.IsServer()) Write(); }
                catch (Exception e) { Plugin.Log?.LogWarning("[Mirror] timed: the clock is not written: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(Game), "Update")]
        static class Clock
        {
            static void Postfix()
            {
                // Every machine registers the handler once per RPC instance.
                if (ZRoutedRpc.instance != null && registered != ZRoutedRpc.instance)
                {
                    // A new ZRoutedRpc instance appears when a session is joined or started again,
                    // so the handler is registered anew on it.
                    registered = ZRoutedRpc.instance;
                    ZRoutedRpc.instance.Register<Vector3>(Rpc, (long sender, Vector3 at) => Surfaced(at));
                }

                ZNet z = ZNet.instance;
                // Only the server keeps the clock, and only once the world is up.
                if (z == null || !z.IsServer() || ZoneSystem.instance == null || WorldGenerator.instance == null
                    || ZDOMan.instance == null) return;
                float now = Time.unscaledTime;
                // dt is clamped to 0..5 s, so a long stall or a paused game adds at most 5 s of
                // play. For example, a 12 s hitch advances the clock by 5 s.
                float dt = last < 0f ? 0f : Mathf.Clamp(now - last, 0f, 5f);
                // last moves on even when nobody is playing, so idle time is never added up later.
                last = now;

                if (!read)
                {
                    read = true; Read();
                    Plugin.Log?.LogInfo("[Mirror] timed: the next Looking-Glass comes in " + (Left / 60f).ToString("0") + " min of play"
                        + (Second >= 0f ? ", a second one in " + (Second / 60f).ToString("0") : ""));
                }

                // anyone is true when a peer is connected, or when a host who is not dedicated is
                // in the world with a player.
                bool anyone = z.GetPeers().Count > 0 || (!z.IsDedicated() && Player.m_localPlayer != null);
                // Exceptions are logged and the game loop continues, and the same attempt is tried
                // again on a later tick.
                try { if (Encounter.MayStart("Looking-Glass near players")) Advance(dt, now, anyone); }
                catch (Exception e) { Plugin.Log?.LogWarning("[Mirror] timed: " + e.Message); }
            }
        }
    }
}
