/*
 * Points the local player to a dungeon entrance when a boss is found or beaten. A patch on the
 * game's location discovery feeds Reveal, while RevealKill takes boss kill keys; both map the boss
 * to a biome through case-insensitive tables and then share Show. Show picks the best known
 * entrance of that biome and pins it, and FirstHalls pins the first Black Forest entrance once the
 * world keys arrive. Mark is the single place that writes a pin, and it reports whether the pin
 * exists afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>
    /// Marks a Halls entrance on the local player's map when a boss is found or beaten:
    /// - a boss location discovered by the player (not by a discover-all sweep, and only when the player
    ///   stands near it);
    /// - a boss kill key, its final-phase key included.
    /// Either names a biome, and the best entrance of that biome (an unpinned one first, nearest next) is pinned.
    /// </summary>
    public static class HallsVegvisir
    {
        /// <summary>
        /// The location names the game discovers, each mapped to the biome whose entrance gets
        /// revealed; lookups ignore case.
        /// </summary>
        private static readonly Dictionary<string, Heightmap.Biome> BossLocations = new Dictionary<string, Heightmap.Biome>(StringComparer.OrdinalIgnoreCase) {
            { "Eikthyrnir", Heightmap.Biome.Meadows },
            { "GDKing", Heightmap.Biome.BlackForest },
            { "Bonemass", Heightmap.Biome.Swamp },
            { "Dragonqueen", Heightmap.Biome.Mountain },
            { "GoblinKing", Heightmap.Biome.Plains },
            { "Mistlands_DvergrBossEntrance1", Heightmap.Biome.Mistlands },
            { "FaderLocation", Heightmap.Biome.AshLands },
            { "DN_Bossroom", Heightmap.Biome.DeepNorth }
        };

        /// <summary>The biome each boss kill key names.</summary>
        private static readonly Dictionary<string, Heightmap.Biome> BossKills = new Dictionary<string, Heightmap.Biome>(StringComparer.OrdinalIgnoreCase) {
            { "defeated_eikthyr", Heightmap.Biome.Meadows },
            { "defeated_gdking", Heightmap.Biome.BlackForest },
            { "defeated_bonemass", Heightmap.Biome.Swamp },
            { "defeated_dragon", Heightmap.Biome.Mountain },
            { "defeated_goblinking", Heightmap.Biome.Plains },
            { "defeated_queen", Heightmap.Biome.Mistlands },
            { "defeated_fader", Heightmap.Biome.AshLands },
            { "defeated_frozenking", Heightmap.Biome.DeepNorth }
        };

        /// <summary>
        /// An empty or null name, or one that is not a boss location, gives false with biome set to
        /// None.
        /// </summary>
        public static bool BiomeOfBoss(string location, out Heightmap.Biome biome)
        {
            biome = Heightmap.Biome.None;
            return !string.IsNullOrEmpty(location) && BossLocations.TryGetValue(location, out biome);
        }

        /// <summary>
        /// A key matches either a kill key itself or the key that BossPhases.FinalKey derives from
        /// it, in either case ignoring case. Each call walks every pair.
        /// </summary>
        public static bool BiomeOfKill(string key, out Heightmap.Biome biome)
        {
            biome = Heightmap.Biome.None;
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            foreach (KeyValuePair<string, Heightmap.Biome> kv in BossKills)
            {
                if (string.Equals(key, kv.Key, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, BossPhases.FinalKey(kv.Key), StringComparison.OrdinalIgnoreCase))
                {
                    biome = kv.Value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs after the game's own discovery; its parameters are bound by name to those of the
        /// patched method.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Game), nameof(Game.DiscoverClosestLocation))]
        private static class OnDiscover
        {
            private static void Postfix(string name, Vector3 point, bool discoverAll)
            {
                // Discover-all sweeps are skipped so only a discovery made by the player counts.
                if (discoverAll)
                {
                    return;
                }
                try
                {
                    Reveal(name, point);
                }
                catch (Exception e)
                {
                    // Any failure is logged here rather than passed back into the patched game
                    // method.
                    LogOnce.Say("[Halls]", "vegvisir: " + e.Message, true);
                }
            }
        }

        /// <summary>A boss location discovered: the biome's Halls marked, UI only.</summary>
        public static HallsGate.EntranceSite Reveal(string location, Vector3 from)
        {
            Player me = Player.m_localPlayer;
            Heightmap.Biome biome;
            // A setting below 0.5 turns revealing off.
            if (me == null || HallsDefs.K("halls.vegvisir") < 0.5f || !BiomeOfBoss(location, out biome))
            {
                return null;
            }
            // Returns nothing when the player is above 3000 or more than 30 away on the ground
            // plane from the discovered point.
            if (me.transform.position.y > 3000f || Utils.DistanceXZ(me.transform.position, from) > 30f)
            {
                return null;
            }
            return Show(me, biome, from, "vegvisir (" + location + ")");
        }

        /// <summary>A boss beaten: the biome its kill key names gets its Halls marked.</summary>
        public static HallsGate.EntranceSite RevealKill(string key, Vector3 at)
        {
            Player me = Player.m_localPlayer;
            Heightmap.Biome biome;
            if (me == null || HallsDefs.K("halls.vegvisir") < 0.5f || !BiomeOfKill(key, out biome))
            {
                return null;
            }
            return Show(me, biome, at, "boss killed (" + key + ")");
        }

        private static HallsGate.EntranceSite Show(Player me, Heightmap.Biome biome, Vector3 from, string why)
        {
            List<HallsGate.EntranceSite> sites = HallsGate.KnownSites();
            // The "not arrived yet" message shows only when the keys are unsynced. Once the keys
            // are synced and the list is still empty, the code falls through to the "no entrance"
            // message.
            if (sites.Count == 0 && !WorldKeys.Synced)
            {
                me.Message(MessageHud.MessageType.TopLeft, L.Id("enc.halls.vegvisir-wait",
                    "The Halls of Oaths are not known yet: the world's keys have not arrived from the host"));
                Plugin.Log?.LogInfo("[Halls] " + why + ": world keys not arrived yet, entrances unknown");
                return null;
            }
            // The Meadows fall back to the Black Forest when the world has no Meadows entrance.
            if (biome == Heightmap.Biome.Meadows && !sites.Any(s => s.Biome == biome))
            {
                biome = Heightmap.Biome.BlackForest;
            }
            // Unpinned entrances sort first (0 before 1), then the nearest to the trigger point on
            // the ground plane, so repeat triggers spread across entrances.
            List<HallsGate.EntranceSite> ours = sites.Where(s => s.Biome == biome)
                .OrderBy(s => Pins.Has(s.Key, out _) ? 1 : 0).ThenBy(s => Utils.DistanceXZ(s.Pos, from)).ToList();
            if (ours.Count == 0)
            {
                me.Message(MessageHud.MessageType.TopLeft, string.Format(L.Id("enc.halls.vegvisir-none",
                    "This world has no {0} in the {1}"), HallsDefs.Name, HallMaps.HallMapItems.BiomeName(HallsDefs.ThemeOf(biome))));
                Plugin.Log?.LogInfo(string.Format("[Halls] {0}: this world has no {1} entrance", why, biome));
                return null;
            }
            HallsGate.EntranceSite site = ours[0];
            // On failure the log gives the player being inside as the reason.
            if (!Mark(me, site))
            {
                Plugin.Log?.LogInfo("[Halls] " + why + ": entrance " + site.Key + " not marked now (the player is inside)");
                return null;
            }
            me.Message(MessageHud.MessageType.TopLeft, string.Format(L.Id("enc.halls.vegvisir",
                "Marked on your map: {0} ({1})"), HallsDefs.Name, HallMaps.HallMapItems.BiomeName(HallsDefs.ThemeOf(biome))));
            Plugin.Log?.LogInfo(string.Format("[Halls] {0} marked entrance {1} ({2}) at {3}{4}",
                why, site.Key, biome, site.Pos, site.Exact ? "" : ", zone not created yet"));
            return site;
        }

        /// <summary>The first known entrance in the Black Forest.</summary>
        internal static HallsGate.EntranceSite First()
        {
            List<HallsGate.EntranceSite> sites = HallsGate.KnownSites();
            return sites.FirstOrDefault(s => s.Biome == Heightmap.Biome.BlackForest);
        }

        /// <summary>
        /// Marks the first entrance once the world's keys are synced, when it carries no pin yet.
        /// </summary>
        /// <returns>Whether the marker was placed now.</returns>
        internal static bool FirstHalls(Player me)
        {
            if (me == null || !WorldKeys.Synced)
            {
                return false;
            }
            HallsGate.EntranceSite site = First();
            // Any existing pin on this entrance stops it, whoever owns it.
            if (site == null || Pins.Has(site.Key, out bool mine))
            {
                return false;
            }
            if (!Mark(me, site))
            {
                return false;
            }
            me.Message(MessageHud.MessageType.TopLeft, string.Format(L.Id("enc.halls.vegvisir",
                "Marked on your map: {0} ({1})"), HallsDefs.Name, HallMaps.HallMapItems.BiomeName(HallsDefs.ThemeOf(site.Biome))));
            Plugin.Log?.LogInfo(string.Format("[Halls] the first Halls marked: entrance {0} at {1}{2}",
                site.Key, site.Pos, site.Exact ? "" : ", zone not created yet"));
            return true;
        }

        /// <summary>
        /// Pins the entrance; whether the pin is there afterwards.
        /// </summary>
        private static bool Mark(Player me, HallsGate.EntranceSite s)
        {
            Pins.Note(Pins.Kind.Halls, s.Key, s.Pos, float.MaxValue, HallsGate.PinLabel(me, s.Level), false, false, HallsGate.PinOver(me, s.Level), true);
            // The result is the check for the pin after Note, not anything Note returns.
            return Pins.Has(s.Key, out _);
        }
    }
}
