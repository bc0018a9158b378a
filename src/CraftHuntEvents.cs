/*
 * Tracks deer chases and dungeon kills and grants the local player work credit for them. A Harmony
 * postfix on animal AI runs only on the client that owns a deer. At most once per second of
 * network time, it writes to the deer's ZDO which player the deer targets, when that targeting
 * began, and how far the deer has moved horizontally since then. Killed reads those keys back, so
 * the client that tracked the chase and the client that made the kill need not be the same. It
 * then gives delver credit for kills high above the world that are near a dungeon generator.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Work credit from the hunt: chased deer, and kills inside dungeons.
    public static class CraftHuntEvents
    {
        // A deer that targets a player: its owner meters how far it ran from that player.
        [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
        private static class Chase
        {
            // Network time, once a second per deer.
            private static readonly int DeerHash = StringExtensionMethods.GetStableHashCode("Deer");
            private static void Postfix(AnimalAI __instance)
            {
                var zr = __instance.m_nview;
                if (zr == null || !zr.IsValid() || !zr.IsOwner()) return;
                var z = zr.GetZDO();
                if (z.GetPrefab() != DeerHash)
                    return;
                double now = ZNet.instance.GetTimeSeconds();
                // The last tick is stored as a float, so one sample is taken per second of network
                // time.
                if (now - z.GetFloat("pt.work.chase.tick", 0f) < 1d)
                    return;
                z.Set("pt.work.chase.tick", (float)now);
                var target = __instance.m_target as Player;
                Vector3 here = __instance.transform.position;
                // When the deer loses its target, the chaser id is cleared, so the next target
                // starts a fresh chase.
                if (target == null || target.IsDead())
                {
                    z.Set("pt.work.chase.by", 0L);
                    return;
                }
                long playerId = target.GetPlayerID();
                // A new chaser resets the distance and start time and sets a baseline position;
                // nothing is added on this first sample.
                if (z.GetLong("pt.work.chase.by", 0L) != playerId)
                {
                    z.Set("pt.work.chase.by", playerId);
                    z.Set("pt.work.chase.distance", 0f);
                    z.Set("pt.work.chase.start", (float)now);
                    z.Set("pt.work.chase.pos", here);
                    return;
                }
                Vector3 previous = z.GetVec3("pt.work.chase.pos", here);
                // Height is ignored and only ground-plane movement counts.
                float segment = Vector2.Distance(new Vector2(previous.x, previous.z), new Vector2(here.x, here.z));
                z.Set("pt.work.chase.pos", here);
                // A step of 30 or more adds nothing, but the stored position still moves on; steps
                // of 10, 40 and 12 total 22.
                if (segment < 30f)
                    z.Set("pt.work.chase.distance", z.GetFloat("pt.work.chase.distance", 0f) + segment);
            }
        }

        /// <summary>
        /// Tested as a flag bit alongside the named themes.
        /// </summary>
        private const DungeonGenerator.Theme PutridTheme = (DungeonGenerator.Theme)16384;

        // A deer chased far enough before the kill counts for the hunter; a kill inside a dungeon
        // (high above the world, near its generator) counts for the delver.
        public static void Killed(Character c)
        {
            var p = Player.m_localPlayer;
            if (p == null || c == null) return;
            if (Utils.GetPrefabName(c.gameObject) == "Deer"
                && CraftQuestEvents.Current("hunter", "chased-deer", out var chase, out var spec))
            {
                var chaseZ = c.m_nview?.GetZDO();
                // The chase must have started at or after the quest began, and it must cover at
                // least 300.
                if (chaseZ != null
                    && chaseZ.GetLong("pt.work.chase.by", 0L) == p.GetPlayerID()
                    && chaseZ.GetFloat("pt.work.chase.start", 0f) >= CraftWorkRuntime.StartOf(chase)
                    && chaseZ.GetFloat("pt.work.chase.distance", 0f) >= 300f)
                    CraftWorkCredit.Give(p, new CraftWork("hunter", "chased-deer", "deer", 300));
            }
            // Kills below 3000 in height are outside a dungeon; tamed creatures and bosses never
            // count.
            if (c.transform.position.y < 3000f || c.IsTamed() || c.IsBoss()) return;
            // The nearest dungeon generator; its names and themes tell the kind of dungeon.
            DungeonGenerator best = null; float bd = float.MaxValue;
            foreach (var g in Registry.Live(Registry.Dungeons, dgBuf))
            {
                float d = Vector3.Distance(g.transform.position, c.transform.position);
                if (d < bd) { bd = d; best = g; }
            }
            // If the nearest generator is more than 500 away, the kill gets no dungeon credit.
            if (best == null || Vector3.Distance(best.transform.position, c.transform.position) > 500f) return;
            string path = "";
            // Collects the names of the generator and all its parents, lowercased and
            // space-separated.
            for (var t = best.transform; t != null; t = t.parent) path += " " + t.name.ToLowerInvariant();
            // The first match wins in this order, so a path containing both "hole" and "frost"
            // counts as putrid.
            string zone = path.Contains("putrid") || path.Contains("hole") ? "putrid"
                        : path.Contains("frost") || path.Contains("mountaincave") ? "frost"
                        : path.Contains("mistland") || path.Contains("dvergr") || path.Contains("dverger") ? "mine"
                        : path.Contains("troll") ? "troll"
                        : path.Contains("sunken") ? "crypt"
                        : path.Contains("forestcrypt") || path.Contains("burial") ? "burial" : "";
            // Falls back to the theme flags only when no name matched.
            if (zone == "")
            {
                var th = best.m_themes;
                zone = (th & PutridTheme) != 0 ? "putrid"
                     : (th & DungeonGenerator.Theme.SunkenCrypt) != 0 ? "crypt"
                     : (th & DungeonGenerator.Theme.DvergerTown) != 0 ? "mine"
                     : (th & DungeonGenerator.Theme.Cave) != 0 ? "troll"
                     : (th & (DungeonGenerator.Theme.Crypt | DungeonGenerator.Theme.ForestCrypt)) != 0 ? "burial" : "";
            }
            // An unclassified dungeon gives no credit.
            if (zone != "")
                CraftWorkCredit.Give(p, CraftWorkCredit.Context(p, "delver", "dungeon-kill",
                    Utils.GetPrefabName(c.gameObject), 1, c));
        }

        /// <summary>
        /// A reused buffer that is handed to Registry.Live on each kill.
        /// </summary>
        static readonly List<DungeonGenerator> dgBuf = new List<DungeonGenerator>();
    }
}
