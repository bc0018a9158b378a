using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class TailwindClock
    {
        /// <summary>
        /// Seconds between rolls and seconds a proc lasts; a proc outlives the next roll by 5
        /// seconds.
        /// </summary>
        public const double Interval = 10d, Duration = 15d;

        public struct Decision
        {
            public long Helm; public double Next, Until;
            public bool Rolled, Procced;
        }

        /// <summary>
        /// Pure step of the tailwind clock: no helm user or zero chance clears both times; a new
        /// helm user only schedules the first roll one interval later.
        /// </summary>
        public static Decision Tick(double now, long helm, long oldHelm, double next, double until, float chance, float roll)
        {
            var d = new Decision { Helm = helm, Next = next, Until = until };
            if (helm == 0 || chance <= 0f) { d.Next = 0; d.Until = 0; return d; }
            // Switching helmsman restarts the wait and cancels any running proc.
            if (oldHelm != helm || next <= 0) { d.Next = now + Interval; d.Until = 0; return d; }
            if (now < next) return d;
            d.Rolled = true;
            d.Next = now + Interval;
            // The roll must be below chance; a roll of 1 never procs, which the caller uses when
            // no roll is due.
            if (roll < Math.Min(1f, chance))
            {
                d.Procced = true;
                d.Until = now + Duration;
            }
            return d;
        }
    }

    public static class SmallTailwind
    {
        const string Chance = "PT_SmallTailwindChance";

        const string Helm = "PT_SmallTailwindHelm";
        const string Next = "PT_SmallTailwindNext";
        const string Until = "PT_SmallTailwindUntil";

        static Ship context;
        public static bool Active(Ship ship)
        {
            var z = ship == null ? null : ship.m_nview?.GetZDO();
            // Active only while the stored end time is ahead and the current user is the one who
            // earned it.
            if (z == null || ReadTime(z, Until) <= Now) return false;
            long user = ship.m_shipControlls?.GetUser() ?? 0L;
            return user != 0L && user == z.GetLong(Helm, 0L)
                && ship.m_shipControlls.HaveValidUser();
        }

        static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        /// <summary>
        /// Times are stored as whole milliseconds in a long; 12.3456 s is written as 12346 and read
        /// back as 12.346.
        /// </summary>
        static double ReadTime(ZDO z, string key) { return z.GetLong(key, 0L) / 1000.0; }
        static float PublishedChance(Player p)
        { return p == null ? 0f : p.m_nview?.GetZDO()?.GetFloat(Chance, 0f) ?? 0f; }

        static void Tick(Ship ship)
        {
            // Only the ship owner advances the clock, so one machine decides each roll.
            if (ship?.m_nview == null || !ship.m_nview.IsValid() || !ship.m_nview.IsOwner()) return;
            var z = ship.m_nview.GetZDO(); if (z == null) return;
            long user = ship.m_shipControlls?.GetUser() ?? 0L;
            Player owner = null;
            foreach (var p in ship.m_players)
                if (p != null && p.GetPlayerID() == user && !p.IsDead()) { owner = p; break; }
            // A helm user not aboard or dead is treated as no user, which clears the clock.
            if (owner == null) user = 0L;

            double now = Now;
            var next = ReadTime(z, Next);
            long helm = z.GetLong(Helm, 0L);
            // The chance comes from the helmsman's own published value, since the ship owner may
            // be another machine.
            float chance = Mathf.Clamp01(PublishedChance(owner));
            float roll = user != 0L && user == helm && next > 0 && now >= next && chance > 0f
                ? UnityEngine.Random.value : 1f;
            var d = TailwindClock.Tick(now, user, helm, next, ReadTime(z, Until), chance, roll);

            // Writes only changed values to avoid needless network updates.
            if (z.GetLong(Helm, 0L) != d.Helm) z.Set(Helm, d.Helm);
            if (ReadTime(z, Next) != d.Next) z.Set(Next, (long)Math.Round(d.Next * 1000.0));
            if (ReadTime(z, Until) != d.Until) z.Set(Until, (long)Math.Round(d.Until * 1000.0));
        }

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        static class Publish
        {
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || __instance.m_nview == null
                    || !__instance.m_nview.IsOwner()) return;
                var z = __instance.m_nview.GetZDO();
                if (z == null) return;
                float chance = __instance.IsDead() ? 0f
                    : Mathf.Clamp01(Progress.Current?.Stats?.Get(Stat.SmallTailwindChance) ?? 0f);
                // Publishes the local player's chance on their own ZDO for the ship owner to read;
                // 0 when dead.
                if (!Mathf.Approximately(z.GetFloat(Chance, 0f), chance)) z.Set(Chance, chance);
            }
        }

        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        static class Ship_Scope
        {
            /// <summary>
            /// Remembers the ship being updated so the wind hook can tell which ship is asking; the
            /// previous value comes back even if the update throws.
            /// </summary>
            static void Prefix(Ship __instance, out Ship __state)
            { __state = context; Tick(__instance); context = __instance; }
            static Exception Finalizer(Exception __exception, Ship __state)
            { context = __state; return __exception; }
        }

        [HarmonyPatch(typeof(EnvMan), "GetWindDir")]
        static class Ship_Wind
        {
            /// <summary>
            /// During an active proc the wind blows straight along the ship's heading.
            /// </summary>
            static void Postfix(ref Vector3 __result) { if (Active(context)) __result = context.transform.forward; }
        }

        [HarmonyPatch(typeof(Ship), "GetWindAngle")]
        static class Ship_Hud
        {
            static void Postfix(Ship __instance, ref float __result)
            { if (Active(__instance)) __result = 0f; }
        }
    }

    public static class SpawnDensity
    {
        const string Section = "8. World creatures";

        public static ConfigEntry<float> Density;

        public static void Bind(ConfigFile config)
        {
            Density = RuntimeSettings.Bind(config, Section,
                "Creature density", 1.38f,
                new ConfigDescription("Ambient hostile creature population limits and spawn frequency."
                    + " Bosses, wildlife and fixed spawners are excluded. 1 is vanilla, 1.2 is a fifth more,"
                    + " 0.7 is a third fewer. Host settings are authoritative.\n"
                    + "Сколько живности мир держит одновременно и как часто пробует её подселить."
                    + " 1 - как в игре, 1.2 - на пятую часть больше, 0.7 - на треть меньше."
                    + " Настройки задаёт хост.",
                    new AcceptableValueRange<float>(0.25f, 3.0f)));
            RuntimeSettings.Changed += Reapply;
        }

        /// <summary>
        /// Clamped again because the stored value may lie outside the declared 0.25..3 range.
        /// </summary>
        static float K { get { return Density == null ? 1f : Mathf.Clamp(Density.Value, 0.25f, 3f); } }

        class Kept
        {
            public int Max, GroupMin, GroupMax;
            public float Interval;
        }

        /// <summary>
        /// Keeps each row's untouched values so repeated applies scale from the originals and never
        /// compound.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<SpawnSystem.SpawnData, Kept> kept
            = new System.Collections.Generic.Dictionary<SpawnSystem.SpawnData, Kept>();

        public static void Apply(SpawnSystem.SpawnData row)
        {
            if (row == null) return;
            Kept twin;
            if (!kept.TryGetValue(row, out twin)) kept[row] = twin = new Kept
            { Max = row.m_maxSpawned, GroupMin = row.m_groupSizeMin, GroupMax = row.m_groupSizeMax,
              Interval = row.m_spawnInterval };

            var body = row.m_prefab != null ? row.m_prefab.GetComponent<Character>() : null;
            bool creature = body != null && !body.m_boss && body.m_faction != Character.Faction.AnimalsVeg
                && body.m_faction != Character.Faction.Dverger && body.m_faction != Character.Faction.Players
                && body.m_faction != Character.Faction.PlayerSpawned;
            float k = creature ? K : 1f;
            float pack = creature ? PackFactor(row.m_biome) : 1f;

            // Restores the originals so a change back to 1 undoes earlier scaling.
            if (k == 1f && pack == 1f)
            {
                row.m_maxSpawned = twin.Max; row.m_groupSizeMin = twin.GroupMin;
                row.m_groupSizeMax = twin.GroupMax; row.m_spawnInterval = twin.Interval;
                return;
            }

            // Non-positive limits stay as they are; positive ones never drop below 1, e.g. 4 at
            // 1.38 gives 6.
            row.m_maxSpawned = twin.Max <= 0 ? twin.Max
                : Mathf.Max(1, Mathf.RoundToInt(twin.Max * k));
            // Higher density spawns more often: interval 100 at 1.38 becomes about 72.5, never
            // under 1 s.
            row.m_spawnInterval = Mathf.Max(1f, twin.Interval / k);

            row.m_groupSizeMin = twin.GroupMin;
            // Group size grows half as much as density: 1.38 gives a 1.19x factor, so max 3
            // becomes 4.
            row.m_groupSizeMax = Mathf.Max(twin.GroupMin,
                Mathf.RoundToInt(twin.GroupMax * Mathf.Lerp(1f, k, 0.5f)));

            if (pack != 1f)
            {
                row.m_groupSizeMin = Mathf.Max(1, Mathf.RoundToInt(twin.GroupMin * pack));
                row.m_groupSizeMax = Mathf.Max(row.m_groupSizeMin,
                    Mathf.RoundToInt(row.m_groupSizeMax * pack));
            }
        }

        static float PackFactor(Heightmap.Biome biome)
        {
            if (!EnemyDifficulty.SystemOn) return 1f;
            // True only for rows set to Mistlands alone, not to several biomes.
            bool mist = (biome & Heightmap.Biome.Mistlands) != 0 && (biome & ~Heightmap.Biome.Mistlands) == 0;
            return mist ? 1.3f : 1f;
        }

        static void Reapply()
        {
            // Copies the keys because Apply writes into the dictionary.
            foreach (var spawn in new System.Collections.Generic.List<SpawnSystem.SpawnData>(kept.Keys))
                Apply(spawn);
        }

        [HarmonyPatch(typeof(SpawnSystem), "Awake")]
        static class SpawnSystem_Awake
        {
            static void Postfix(SpawnSystem __instance)
            {
                if (__instance?.m_spawnLists == null) return;
                foreach (var list in __instance.m_spawnLists)
                {
                    if (list?.m_spawners == null) continue;
                    foreach (var row in list.m_spawners) SpawnDensity.Apply(row);
                }
            }
        }
    }
}
