/*
 * Scales the game's ambient hostile spawn rows by a host-chosen density knob. The population cap
 * and spawn frequency follow the knob directly, while the largest pack follows a share of it that
 * grows with the land's level; rows of the Mistlands alone get a further 1.3 pack factor while the
 * enemy difficulty system is on. Each row's own values are recorded the first time it is seen,
 * keyed by the row object, so every later pass recomputes from them. The Awake postfix feeds rows
 * in, and a settings change reruns every recorded row. A prefix on the spawn update also skips a
 * zone's spawning when the players in it stand only in the halls band.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree
{
    // How many bodies the host lets into the world, and how long it waits between tryings to
    // put another one in. Both are fields on the row the game reads, set in Awake.
    public static partial class SpawnDensity
    {
        private const string Section = "8. World creatures";

        public static ConfigEntry<float> Density;

        public static void Bind(ConfigFile config)
        {
            // The default is 1.38 and the range is 0.25 to 3; K clamps to that same range again
            // when it reads the value.
            Density = RuntimeSettings.Bind(config, Section, "Creature density", 1.38f,
                new ConfigDescription("Ambient hostile creature population limits and spawn frequency, and pack size: packs are the game's own in the Meadows and grow by land to the full share of this value by the Plains. Bosses, wildlife and fixed spawners are excluded. 1 is vanilla, 1.2 is a fifth more, 0.7 is a third fewer. Host settings are authoritative.\nСколько живности мир держит одновременно и как часто пробует её подселить; стаи на лугах родные и растут по краям до полной доли этого числа к равнинам. 1 - как в игре, 1.2 - на пятую часть больше, 0.7 - на треть меньше. Настройки задаёт хост.",
                    new AcceptableValueRange<float>(0.25f, 3f)));

            // Reapply only walks rows already recorded in kept, and rows seen later get the
            // current value straight from Apply.
            RuntimeSettings.Changed += Reapply;
        }

        // Kept against the object so the productions multiply the game's value, not their own.
        private static readonly Dictionary<SpawnSystem.SpawnData, Kept> kept = new Dictionary<SpawnSystem.SpawnData, Kept>();

        private partial class Kept
        {
            public int Max;
            public int GroupMin;
            public int GroupMax;
            public float Interval;
        }

        private static float K
        {
            // Before Bind runs, Density is null and K is 1, so every row keeps the game's values.
            get { return Density == null ? 1f : Mathf.Clamp(Density.Value, 0.25f, 3f); }
        }

        public static void Apply(SpawnSystem.SpawnData row)
        {
            if (row == null)
            {
                return;
            }

            // Keep the row's own values first, always - before the gates below return - or the
            // second pass has nothing to multiply back up from.
            Kept outValues;
            // Only the first call for a row records it, so a row that has already been scaled is
            // never taken as its own baseline.
            if (!kept.TryGetValue(row, out outValues))
            {
                kept[row] = outValues = new Kept
                {
                    Max = row.m_maxSpawned,
                    GroupMin = row.m_groupSizeMin,
                    GroupMax = row.m_groupSizeMax,
                    Interval = row.m_spawnInterval
                };
            }

            // Only ambient hostiles scale: bosses, wildlife, players' own and the dvergr keep
            // the row's own values.
            Character ch = row.m_prefab != null ? row.m_prefab.GetComponent<Character>() : null;
            // A prefab with no Character component is not ambient, so it gets k and mul of 1 and
            // goes back to its recorded values.
            bool ambient = ch != null && !ch.m_boss && ch.m_faction != Character.Faction.AnimalsVeg
                        && ch.m_faction != Character.Faction.Dverger
                        && ch.m_faction != Character.Faction.Players
                        && ch.m_faction != Character.Faction.PlayerSpawned;
            float k = ambient ? K : 1f;
            float mul = ambient ? PackFactor(row.m_biome) : 1f;

            // At the game's own value the row ends as the game shipped it.
            if (k == 1f && mul == 1f)
            {
                row.m_maxSpawned = outValues.Max;
                row.m_groupSizeMin = outValues.GroupMin;
                row.m_groupSizeMax = outValues.GroupMax;
                row.m_spawnInterval = outValues.Interval;
                return;
            }

            // A zero max stays zero: that row is off, and a value above zero turns it on.
            row.m_maxSpawned = outValues.Max <= 0 ? outValues.Max : Mathf.Max(1, Mathf.RoundToInt(outValues.Max * k));
            // The interval is divided by k with a floor of 1, so a larger knob spawns more often.
            // For example, 1000 at 1.38 becomes about 724.6, and the cap line above turns a max of
            // 3 into RoundToInt(4.14) = 4.
            row.m_spawnInterval = Mathf.Max(1f, outValues.Interval / k);
            // The largest pack grows by the land's share of the knob; the floor stays where the
            // game put it unless the pack factor lifts both.
            row.m_groupSizeMin = outValues.GroupMin;
            // The Max with GroupMin keeps the largest pack from dropping below the floor when k is
            // below 1. For example, at k 0.25 on the Plains the share is 0.625, so a max of 2
            // rounds to 1 and is lifted back to a min of 2.
            row.m_groupSizeMax = Mathf.Max(outValues.GroupMin, Mathf.RoundToInt(outValues.GroupMax * PackAt(k, row.m_biome)));
            if (mul != 1f)
            {
                // The pack factor lifts both ends, and the max is built from the already scaled
                // max. For example, a min of 2 and a max of 4 at 1.3 become 3 and 5.
                row.m_groupSizeMin = Mathf.Max(1, Mathf.RoundToInt(outValues.GroupMin * mul));
                row.m_groupSizeMax = Mathf.Max(row.m_groupSizeMin, Mathf.RoundToInt(row.m_groupSizeMax * mul));
            }
        }

        // What the knob means for packs: half its excess over 1 at full, reached at the Plains'
        // level and grown from none at the Meadows' level. A row of no known level gets the full
        // share.
        public static float PackAt(float k, Heightmap.Biome biome)
        {
            // The full share is 1 + (k - 1) / 2, so 1.38 gives 1.19 and 0.5 gives 0.75.
            float full = Mathf.Lerp(1f, k, 0.5f);
            int level = RowLevel(biome);
            if (level <= 0)
            {
                return full;
            }

            int meadows = BiomeLevels.Of(Heightmap.Biome.Meadows), plains = BiomeLevels.Of(Heightmap.Biome.Plains);
            // t runs from 0 at the Meadows' level to 1 at the Plains' level, and it is clamped so
            // that lands past the Plains get the full share. A row halfway between the two levels
            // gets t = 0.5. If the Plains' level is not above the Meadows', every row gets the
            // full share.
            float t = plains > meadows ? Mathf.Clamp01((float)(level - meadows) / (plains - meadows)) : 1f;
            return Mathf.Lerp(1f, full, t);
        }

        /// <summary>
        /// The order does not matter, because RowLevel keeps the minimum.
        /// </summary>
        private static readonly Heightmap.Biome[] Lands = new[]
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Ocean, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };

        // A row's place along the ladder: the lowest readable level among the parts of its mask.
        private static int RowLevel(Heightmap.Biome mask)
        {
            int level = 0;
            foreach (Heightmap.Biome land in Lands)
            {
                if ((mask & land) == 0)
                {
                    continue;
                }

                int l = BiomeLevels.Of(land);
                // Levels of 0 or less are ignored. A mask with no readable part returns 0, and
                // PackAt then gives it the full share.
                if (l > 0 && (level == 0 || l < level))
                {
                    level = l;
                }
            }
            return level;
        }

        // The pack a row of this land gets at the host's knob, times the pack factor.
        internal static float PackOf(Heightmap.Biome biome)
        {
            // This combines the knob's land share with the Mistlands factor, the same two
            // multipliers Apply uses for the largest pack.
            return PackAt(K, biome) * PackFactor(biome);
        }

        // Rows of the Mistlands alone grow their packs by 1.3 while the enemy difficulty system
        // is on; every other row stays at the game's own.
        internal static float PackFactor(Heightmap.Biome biome)
        {
            // A mask that mixes the Mistlands with any other land fails the second test and stays
            // at 1.
            return !EnemyDifficulty.SystemOn || (biome & Heightmap.Biome.Mistlands) == 0 || (biome & ~Heightmap.Biome.Mistlands) != 0 ? 1f : 1.3f;
        }

        private static void Reapply()
        {
            // This iterates a snapshot of the keys. Because Apply recomputes from the recorded
            // values, repeated setting changes do not compound.
            foreach (SpawnSystem.SpawnData row in new List<SpawnSystem.SpawnData>(kept.Keys))
            {
                Apply(row);
            }
        }

        // -1 the player is outside the zone; 0 inside it but not in the halls; 1 inside it and
        // in the halls.
        internal static int UnderHalls(Vector3 zone, Vector3 pos)
        {
            // The test uses a square of 32 on each side of the zone position in x and z only, so
            // height is ignored.
            if (pos.x < zone.x - 32f || pos.x > zone.x + 32f || pos.z < zone.z - 32f || pos.z > zone.z + 32f)
            {
                return -1;
            }
            return HallMapRunDeath.InHallsBand(pos) ? 1 : 0;
        }

        // The row is read at Awake, so existing worlds keep their values until a restart.
        [HarmonyPatch(typeof(SpawnSystem), "Awake")]
        private static class SpawnSystem_Awake
        {
            private static void Postfix(SpawnSystem __instance)
            {
                // This guards against a null system or list before walking the spawners.
                if (__instance?.m_spawnLists == null)
                {
                    return;
                }
                foreach (SpawnSystemList list in __instance.m_spawnLists)
                {
                    if (list?.m_spawners == null)
                    {
                        continue;
                    }
                    foreach (SpawnSystem.SpawnData data in list.m_spawners)
                    {
                        Apply(data);
                    }
                }
            }
        }

        // A zone's spawning is skipped while a player in it stands in the halls, unless another
        // player in the zone stands outside them.
        [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
        private static class SpawnSystem_SkipUnderHalls
        {
            /// <summary>
            /// Returning false skips the game's own UpdateSpawning for this zone on this call.
            /// </summary>
            private static bool Prefix(SpawnSystem __instance)
            {
                Vector3 zone = __instance.transform.position;
                bool owned = false;
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player == null)
                    {
                        continue;
                    }
                    switch (UnderHalls(zone, player.transform.position))
                    {
                        // Any player in the zone standing outside the halls lets spawning run at
                        // once, whatever the others do.
                        case 0: return true;
                        case 1: owned = true; break;
                    }
                }
                // If no player is in the zone, owned stays false and spawning runs.
                return !owned;
            }
        }
    }
}
