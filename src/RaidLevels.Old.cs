/*
 * Spawned raid creatures are raised to the level of the biome their species come from whenever
 * that level is above the level of the ground where the raid is happening. Two Harmony postfixes
 * share this class's static fields. The RandEventSystem one keeps a single level area over the
 * active raid's zone and rechecks it once a second. The MonsterAI one sets each raider's level as
 * it is made an event creature. Both go through RaisedAt, which returns zero when the setting is
 * off or the raid would not raise the place.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Raids land on your zone and use their biome's levels; the place takes theirs.

    public static class RaidLevels
    {
        public static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Holds the prefab name, zone level and party level of the last raider given a level, and
        /// is written only by the Raider postfix.
        /// </summary>
        internal static (string Species, int Zone, int Party) Last;

        // The level area laid over the active raid, the raid it belongs to, its level and the next time it is checked.
        private static object area;
        private static RandomEvent areaFor;
        private static int areaLevel;
        private static float next;

        public static void Bind(ConfigFile config, string section)
        {
            Enabled = RuntimeSettings.Bind(config, section, "Raid level scaling", false,
                new ConfigDescription("On: inside a raid's zone the place takes the level of the biome the raid comes from (a Swamp raid on a Meadows base is fought at Swamp level), and the raiders and their drops scale with it. The Merciless preset turns it on.\n" +
                    "Включено: в зоне рейда место получает уровень биома, из которого пришёл рейд (болотный рейд на базу в лугах идёт на уровне болота), и рейдеры с их добычей растут по нему. Пресет «Жесточайший» включает."));
        }

        /// <summary>
        /// Stays false until Bind has created the entry.
        /// </summary>
        public static bool On => Enabled != null && Enabled.Value;

        private static Heightmap.Biome BiomeOf(EnemyDifficulty.Stage s)
        {
            switch (s)
            {
                case EnemyDifficulty.Stage.Meadows: return Heightmap.Biome.Meadows;
                case EnemyDifficulty.Stage.BlackForest: return Heightmap.Biome.BlackForest;
                case EnemyDifficulty.Stage.Swamp: return Heightmap.Biome.Swamp;
                case EnemyDifficulty.Stage.Mountain: return Heightmap.Biome.Mountain;
                case EnemyDifficulty.Stage.Plains: return Heightmap.Biome.Plains;
                case EnemyDifficulty.Stage.Mistlands: return Heightmap.Biome.Mistlands;
                case EnemyDifficulty.Stage.Ashlands: return Heightmap.Biome.AshLands;
                case EnemyDifficulty.Stage.DeepNorth: return Heightmap.Biome.DeepNorth;
                // Any stage outside the eight listed maps to None.
                default: return Heightmap.Biome.None;
            }
        }

        // No per-prefab levels in the format, so a raider takes its biome.
        public static int SpeciesLevel(string prefab) => BiomeLevels.Of(BiomeOf(EnemyDifficulty.Classify(prefab)));

        public static int LevelOf(RandomEvent ev)
        {
            // A missing raid or spawn list gives zero, which callers read as no raise.
            if (ev == null || ev.m_spawn == null) return 0;
            // Keeps the highest species level across the spawn entries and skips empty ones, so
            // entries at levels 2 and 4 give 4.
            int hi = 0;
            foreach (var sp in ev.m_spawn)
                if ((object)sp != null && sp.m_prefab != null) hi = Mathf.Max(hi, SpeciesLevel(sp.m_prefab.name));
            return hi;
        }

        public static int RaisedAt(RandomEvent ev, Vector3 at)
        {
            if (!On || ev == null) return 0;
            var top = LevelOf(ev);
            var here = BiomeLevels.Of(Heightmap.FindBiome(at));
            // The level only ever goes up: a raid at 4 over ground at 1 gives 4, while a raid at 2
            // over ground at 3 gives 0 and the place keeps its own level.
            return top > here ? top : 0;
        }

        internal static int ZoneLevel => area == null ? 0 : areaLevel;

        [HarmonyPatch(typeof(MonsterAI), "SetEventCreature")]
        private static class Raider
        {
            private static void Postfix(MonsterAI __instance, bool despawn)
            {
                // Acts only for creatures spawned with despawn set, and only while the setting is
                // on.
                if (!despawn || !On || (UnityEngine.Object)__instance == (UnityEngine.Object)null) return;
                var ch = __instance.GetComponent<Character>();
                if ((UnityEngine.Object)ch == (UnityEngine.Object)null || ch.IsPlayer() || ch.IsBoss()) return;
                var ev = (UnityEngine.Object)RandEventSystem.instance != (UnityEngine.Object)null ? RandEventSystem.instance.GetActiveEvent() : null;
                var zone = RaisedAt(ev, ch.transform.position);
                if (zone <= 0) return;
                // When the species maps to no level, the party falls back to the biome level where
                // the creature stands, and it is passed on as at least 1.
                var party = SpeciesLevel(Utils.GetPrefabName(ch.gameObject)); if (party <= 0) party = BiomeLevels.Of(Heightmap.FindBiome(ch.transform.position));
                CreatureLevels.Set(ch, zone, Mathf.Max(1, party), false);
                Last = (Utils.GetPrefabName(ch.gameObject), zone, party);
            }
        }

        // Once a second the active raid's zone is given a level area at the raid's level, and the old one is taken down when the raid or its level changes.
        [HarmonyPatch(typeof(RandEventSystem), "FixedUpdate")]
        private static class Zone
        {
            private static void Postfix(RandEventSystem __instance)
            {
                // Limits the check to at most once per second of game time.
                if (Time.time < next) return;
                next = Time.time + 1f;
                var ev = __instance.GetActiveEvent();
                var level = ev != null ? RaisedAt(ev, ev.m_pos) : 0;
                // Leaves the area alone while it belongs to the same raid object at the same
                // level.
                if (level > 0 && area != null && (object)areaFor == (object)ev && areaLevel == level) return;
                // An ended raid, a new raid or a changed level removes the old area first, so at
                // most one area exists.
                if (area != null)
                {
                    CreatureLevels.RemoveArea(area);
                    area = null;
                    areaFor = null;
                }
                if (level <= 0) return;
                areaFor = ev;
                areaLevel = level;
                // The radius is never below 10, and the lambda reads areaLevel on each call rather
                // than capturing its current value.
                area = CreatureLevels.AddPlaceArea(ev.m_pos, Mathf.Max(10f, ev.m_eventRange), () => areaLevel);
            }
        }
    }
}
