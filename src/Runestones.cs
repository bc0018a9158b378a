using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The fourth craft source: runestones the player has read. Each one read anywhere in the
    /// world adds craft points to the tree. The vegvisir is a landmark, so only the stones
    /// themselves count.
    /// </summary>
    public static class Runestones
    {
        private const string KeyPrefix = "pov_rune_";

        private const string TotalKey = "pov_rune_total";

        /// <summary>
        /// Found in the world, cached between recounts.
        /// </summary>
        private static int foundNow;

        private static int foundHere;

        private static int countedNow;
        private static ZoneSystem readyFor;

        private static float nextTotal;

        /// The keys are per-world, so a recount is only valid for the one it was counted in.
        private static int countedFrom = -1;

        /// How many were counted the last time anything was announced, for the toast that says
        /// what reading a stone was worth.
        private static int seen = -1;

        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
        private static class RuneStone_Interact
        {
            private static void Postfix(RuneStone __instance, Humanoid character, bool hold)
            {
                // Only a tap by the local player counts. Holds and other characters' interactions
                // are ignored.
                if (hold || __instance == null || character == null || character != Player.m_localPlayer)
                {
                    return;
                }
                Read(__instance.transform.position);
            }
        }

        /// <summary>
        /// Whether a WorldKeys key is a runestone the player has read, rather than the world's
        /// total. Only the reading pays for a branch.
        /// </summary>
        internal static bool PaysPoints(string name)
        {
            // The total key shares the prefix with the stone keys, so it has to be excluded
            // explicitly. Otherwise it would count as a read stone.
            return name != null
                && name.StartsWith(KeyPrefix, StringComparison.Ordinal)
                && !name.StartsWith(TotalKey, StringComparison.Ordinal);
        }

        public static int Found
        {
            get
            {
                if (ZoneSystem.instance == null)
                {
                    return 0;
                }
                // Reading Found goes through Dungeons.TouchCounts, which is where the cached
                // figures are refreshed. FoundHere and Counted read it for that side effect.
                Dungeons.TouchCounts();
                return foundNow;
            }
        }

        /// <summary>
        /// Craftable-recipe points each region's stones add, before the biome cap. Zero turns
        /// the cap off. What a single point is worth depends on the curve this feeds into.
        /// </summary>
        public static int PointsPerBiome
        {
            get { return Plugin.RuneCraftPerBiome == null ? 0 : Mathf.Max(0, Plugin.RuneCraftPerBiome.Value); }
        }

        private static int StonesPerBiome
        {
            // Zero points per biome means no cap, so the limit is int.MaxValue. Otherwise it is
            // the number of stones needed to reach the per-biome points, rounded up: with 5 points
            // per biome and 2 per stone, that is 3 stones.
            get { return PointsPerBiome <= 0 ? int.MaxValue : CraftPerRune <= 0 ? 0 : Mathf.CeilToInt(PointsPerBiome / (float)CraftPerRune); }
        }

        /// <summary>
        /// Whether the world is up and the counts have been tallied for it. Until then every
        /// figure below is zero, so the GUI shows "calculating" instead of a number.
        /// </summary>
        public static bool Ready
        {
            get { return readyFor != null && readyFor == ZoneSystem.instance && WorldKeys.Restored(Player.m_localPlayer); }
        }

        internal static void Recount(ZoneSystem zs)
        {
            // A different ZoneSystem means a different world. The old figures are cleared so
            // nothing counted in the last world shows while this one is tallied.
            if (readyFor != zs)
            {
                readyFor = null;
                countedNow = foundHere = foundNow = 0;
            }
            // Without the start temple's position no stone can be judged inside or outside it. The
            // previous figures stay and Ready remains false.
            if (!StartTempleBounds(out Vector3 start, out float radius))
            {
                return;
            }
            int found = 0, here = 0, counted = 0;
            var perBiome = new Dictionary<Heightmap.Biome, int>();

            foreach (var earned in WorldKeys.EarnedAll(Player.m_localPlayer))
            {
                if (!PaysPoints(earned.Name) || !TryStonePosition(earned.Name, out Vector3 pos))
                {
                    continue;
                }
                Heightmap.Biome biome;
                // Only stones read in this world are checked against the start temple and given a
                // biome from the generator. Keys earned elsewhere rely on their note.
                if (earned.Here)
                {
                    if (WithinStartTemple(pos, start, radius))
                    {
                        continue;
                    }
                    // With no world generator yet, the stone is grouped under None, and all such
                    // stones share one biome cap.
                    biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos) : Heightmap.Biome.None;
                    here++;
                }
                else if (earned.Note != null && int.TryParse(earned.Note, out int noted))
                {
                    // Earned elsewhere: still counted, in whichever biome its note names.
                    biome = (Heightmap.Biome)noted;
                }
                else
                {
                    // An old key with no note: in the world, still counted, but with no biome
                    // left, so the biome cap cannot take it off the count.
                    found++;
                    counted++;
                    continue;
                }
                found++;
                perBiome[biome] = perBiome.TryGetValue(biome, out int n) ? n + 1 : 1;
            }
            // Each biome contributes at most cap stones. Stones with no note are added uncapped
            // through counted. With cap 3 and biomes at 5 and 1, plus 2 unnoted, the total is 3 +
            // 1 + 2 = 6.
            int cap = StonesPerBiome;
            int total = counted;
            foreach (int n in perBiome.Values)
            {
                total += Mathf.Min(n, cap);
            }
            foundNow = found;
            foundHere = here;
            countedNow = total;
            // readyFor is set last, so Ready only turns true once all three figures belong to this
            // world.
            readyFor = zs;
        }

        /// <summary>
        /// The biome a runestone was read in, from the position in its key. Null when there is
        /// no position for it or no world generator yet.
        /// </summary>
        internal static string BiomeNote(string name)
        {
            return PaysPoints(name) && TryStonePosition(name, out Vector3 pos) && WorldGenerator.instance != null
                ? ((int)WorldGenerator.instance.GetBiome(pos)).ToString(CultureInfo.InvariantCulture)
                : null;
        }

        /// <summary>Found in this world itself, not earned elsewhere.</summary>
        public static int FoundHere
        {
            get
            {
                _ = Found;
                return foundHere;
            }
        }

        /// <summary>
        /// How many are counted for the bonus, after each biome's are capped.
        /// </summary>
        public static int Counted
        {
            get
            {
                _ = Found;
                // The overall cap is applied after the per-biome caps. A negative setting counts
                // as zero.
                return Mathf.Min(countedNow, Mathf.Max(0, Plugin.MaxRunesCounted.Value));
            }
        }

        /// <summary>Instinct points each counted stone gives: none.</summary>
        public static int PerRune { get { return 0; } }

        /// <summary>
        /// Instinct points the found stones give to the other dungeons' skills: nothing. A stone
        /// teaches its own dungeon's skill and that is the whole of it.
        /// </summary>
        public static int PointsForAll { get { return Counted * PerRune; } }

        /// <summary>Craftable-recipe points each reading is worth, counted or not.</summary>
        public static int CraftPerRune { get { return Mathf.Max(0, Plugin.CraftPointsPerRune?.Value ?? 1); } }

        /// <summary>
        /// Craftable-recipe points the counted stones give: Counted times CraftPerRune.
        /// </summary>
        public static int CraftPoints { get { return Counted * CraftPerRune; } }
        /// <summary>Most the runestones add, however many are read: the earn cap times the rate.</summary>
        public static int CraftCap { get { return Mathf.Max(0, Plugin.MaxRunesCounted.Value) * CraftPerRune; } }

        /// <summary>How many runestones the world has, for showing progress through it.</summary>
        public static int Total
        {
            get { return ZoneSystem.instance == null ? 0 : WorldKeys.Get(TotalKey, out string v) && int.TryParse(v, out int n) ? n : 0; }
        }

        /// <summary>
        /// Counts the world's runestones every thirty seconds, on the host only. A recount is
        /// one pass over the world's locations and writes one key.
        /// </summary>
        public static void Tick()
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || ZNet.instance == null || !ZNet.instance.IsServer() || Time.time < nextTotal)
            {
                return;
            }
            nextTotal = Time.time + 30f;

            // A stone only appears when its own zone generates, so how many exist is not fixed:
            // a new area is explored and there are more of them than before. Counting again once
            // that is noticed means the tree's split is of what is there now, not of the count
            // frozen the first time this ran.
            int locations = zs.m_locationInstances.Count;
            // The count is skipped only when no new location has appeared since the last pass and
            // a total is already stored. A stored zero or a missing key forces a recount.
            if (locations == countedFrom && Total > 0)
            {
                return;
            }
            countedFrom = locations;

            int mounds = 0;
            // This iterates over a copy, so locations added to the live dictionary during the pass
            // cannot break the enumeration.
            foreach (var loc in new List<ZoneSystem.LocationInstance>(zs.m_locationInstances.Values))
            {
                string name = loc.m_location?.m_prefabName;
                // Any location with "runestone" in its name, but not the vegvisirs.
                if (string.IsNullOrEmpty(name) || name.IndexOf("runestone", StringComparison.OrdinalIgnoreCase) < 0
                    || name.IndexOf("vegvisir", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }
                mounds++;
            }
            // The key is written only when the count differs, so the world's keys are not
            // rewritten every thirty seconds with the same value.
            if (mounds > 0 && Total != mounds)
            {
                // One key for the whole world.
                WorldKeys.Set(TotalKey + " " + mounds);
            }
        }

        private static bool StartTempleBounds(out Vector3 start, out float radius)
        {
            start = Vector3.zero;
            // 32 is the minimum radius. The temple's exterior radius can only widen it.
            radius = 32f;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || !zs.GetLocationIcon("StartTemple", out start))
            {
                return false;
            }
            foreach (var loc in zs.m_locationInstances.Values)
            {
                if (loc.m_location?.m_prefabName == "StartTemple")
                {
                    radius = Mathf.Max(radius, loc.m_location.m_exteriorRadius);
                    break;
                }
            }
            return true;
        }

        public static bool CountsAsDiscovery(Vector3 pos)
        {
            return StartTempleBounds(out Vector3 start, out float radius) && !WithinStartTemple(pos, start, radius);
        }

        public static bool WithinStartTemple(Vector3 pos, Vector3 start, float radius)
        {
            float dx = pos.x - start.x, dz = pos.z - start.z;
            // Distance is measured on the ground plane only, so a stone's height never moves it in
            // or out of the temple.
            return dx * dx + dz * dz <= radius * radius;
        }

        public static bool TryStonePosition(string key, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (key == null || !key.StartsWith(KeyPrefix, StringComparison.Ordinal))
            {
                return false;
            }
            // A key has the form prefix, then x, an underscore, and z. Any other shape, including
            // the total key with its space-separated count, gives no position.
            string[] xz = key.Substring(KeyPrefix.Length).Split('_');
            if (xz.Length != 2 || !int.TryParse(xz[0], out int x) || !int.TryParse(xz[1], out int z))
            {
                return false;
            }
            pos = new Vector3(x, 0f, z);
            return true;
        }

        private static string KeyOf(Vector3 p)
        {
            // Positions are rounded to whole units, so rereading the same stone always produces
            // the same key and cannot pay twice.
            return string.Format("{0}{1}_{2}", KeyPrefix, Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.z));
        }

        private static void Read(Vector3 pos)
        {
            Player local = Player.m_localPlayer;
            if (local == null || !CountsAsDiscovery(pos))
            {
                return;
            }
            string key = KeyOf(pos);
            // The player's own key is added once, so Subclasses.OnRune fires only on the first
            // reading of each stone by this player.
            if (!local.HaveUniqueKey(key))
            {
                local.AddUniqueKey(key);
                Subclasses.OnRune();
            }
            if (ZoneSystem.instance == null)
            {
                return;
            }
            // The world key is set even when the player already had the stone, so a stone first
            // read in another world is also recorded in this one.
            if (!WorldKeys.Has(key))
            {
                WorldKeys.Set(key);
            }
        }

        public static void Announce(Player p)
        {
            int count = Counted;
            // seen starts at -1, so the first call only records the count. Stones already read
            // when loading never produce a toast.
            if (seen >= 0 && count > seen && CraftPerRune > 0)
            {
                // The count just went up, so the craftable branch has to be paid out for it.
                Progress.Current?.Craft?.PointsChanged();
                PassiveTree.UI.RewardNotification.Show(p,
                    L.Id("ui.runestones.runestone-read-craft-point", "Runestone read: +{0} craft point(s)"),
                    PassiveTree.UI.RewardKind.Rune, CraftPerRune * (count - seen), false);
            }
            seen = count;
        }
    }
}
