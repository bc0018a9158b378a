/*
 * Applies beehive perks per hive, through stamps on the hive. When the local player becomes a
 * hive's creator, Marks records on the hive, through Built, a flag for each hive perk they hold;
 * later checks read those stamps with Built.Has. Around UpdateBees and the hover text, the honey
 * capacity is swapped for the raised value and then restored, and after each bee update the owner
 * may spawn a queen bee or sting nearby enemies. Harvesting a hive by hand queues the nearest
 * nearby hive with honey, and the player update harvests queued hives one after another.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Extensions;

namespace PassiveTree
{
    /// <summary>
    /// Beehive perks. A hive built by the local player is stamped with the perks its builder
    /// holds: larger honey store, cold biomes allowed, a meadow bonus, swarming and guard bees.
    /// Harvesting a hive can also chain on to nearby full hives.
    /// </summary>
    public static class CraftBee
    {
        private const string Stores = "honeystores";
        private const string Winter = "winterhive";
        private const string Meadow = "meadow";
        private const string Swarm = "swarm";
        private const string Guard = "guardbees";

        private static StatSet S => Progress.Current?.Stats;
        private static bool Has(Stat s) => S?.Has(s) ?? false;
        /// <summary>
        /// Perk flags are stored as 1 or 0, so Marks hands Built one number per stamp.
        /// </summary>
        private static float Flag(Stat s) => Has(s) ? 1f : 0f;

        /// <summary>The stamps for a hive, one flag per perk the local player holds.</summary>
        private static (string, float)[] Marks() => new[]
        {
            (Stores, Flag(Stat.HoneyStores)),
            (Winter, Flag(Stat.WinterHive)),
            (Meadow, Flag(Stat.WildflowerMeadow)),
            (Swarm, Flag(Stat.SwarmSplit)),
            (Guard, Flag(Stat.GuardBees)),
        };

        /// <summary>Pickables that count as flowers for the meadow bonus.</summary>
        private static readonly HashSet<string> Flowers = new HashSet<string>
        {
            "Pickable_Dandelion", "Pickable_Thistle", "Pickable_Flax", "Pickable_Barley",
        };

        /// <summary>
        /// Per-hive meadow cache: when the bonus was computed and its value.
        /// </summary>
        private static readonly Dictionary<Beehive, (float at, float bonus)> meadow =
            new Dictionary<Beehive, (float at, float bonus)>();
        /// <summary>
        /// Reusable buffer handed to Registry.Near for flower lookups.
        /// </summary>
        private static readonly List<Pickable> pickBuf = new List<Pickable>();

        private static int Max(Beehive h)
        {
            // Hives without the stores stamp keep their own capacity. With it, capacity is scaled
            // by the tunable, rounded, and kept at least 1: a capacity of 4 with a factor of 1.5
            // becomes 6.
            if (!Built.Has(h.m_nview, Stores)) return h.m_maxHoney;
            return Mathf.Max(1, Mathf.RoundToInt(h.m_maxHoney * Tunables.Of("honey.stores")));
        }

        /// <summary>The meadow bonus: more flowers near the hive give more, up to a cap; cached for 30 seconds.</summary>
        internal static float MeadowBonus(Beehive h)
        {
            if (h == null || !Built.Has(h.m_nview, Meadow)) return 0f;
            // A cached value younger than 30 seconds is returned without counting flowers.
            if (meadow.TryGetValue(h, out var c) && Time.time - c.at < 30f) return c.bonus;
            int n = 0;
            List<Pickable> ps = Registry.Near(Registry.Pickables, pickBuf, h.transform.position, Tunables.Of("meadow.range"));
            for (int i = 0; i < ps.Count; i++)
                if (ps[i] != null && Flowers.Contains(Utils.GetPrefabName(ps[i].gameObject))) n++;
            // Each flower in range adds the per-flower amount, up to the cap: 5 flowers at 0.02
            // each with a cap of 0.3 give 0.1.
            float b = Mathf.Min(Tunables.Of("meadow.cap"), n * Tunables.Of("meadow.each"));
            // The whole cache is dropped past 200 entries, which bounds it without tracking which
            // hives are gone.
            if (meadow.Count > 200) meadow.Clear();
            meadow[h] = (Time.time, b);
            return b;
        }

        private static void Swarming(Beehive h)
        {
            ZNetView nv = h.m_nview;
            // Only the owner of a stamped hive rolls, and only once the hive is full by the raised
            // capacity.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            if (!Built.Has(nv, Swarm) || EnvMan.instance == null) return;
            ZDO z = nv.GetZDO();
            if (z.GetInt(ZDOVars.s_level, 0) < Max(h)) return;
            int day = EnvMan.instance.GetDay();
            if (z.GetInt("pt.swarm.day", -1) == day) return;
            // The day is recorded before the roll, so each hive gets at most one attempt per
            // in-game day, whether it succeeds or not.
            z.Set("pt.swarm.day", day);
            // Random.value lies in [0, 1], so a chance tunable of 0.25 swarms on about a quarter
            // of the days.
            if (Random.value >= Tunables.Of("swarm.chance")) return;

            GameObject prefab = ObjectDB.instance?.GetItemPrefab("QueenBee");
            if (prefab == null) return;
            // The queen bee item drops just above the hive's spawn point, or above the hive when
            // it has none, and the hive's spawn effect plays there.
            Vector3 at = (h.m_spawnPoint != null ? h.m_spawnPoint.position : h.transform.position) + Vector3.up * 0.3f;
            ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity), false);
            h.m_spawnEffect.Create(at, Quaternion.identity);
        }

        private static void Sting(Beehive h)
        {
            ZNetView nv = h.m_nview;
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || !Built.Has(nv, Guard)) return;
            ZDO z = nv.GetZDO();
            float now = (float)ZNet.instance.GetTimeSeconds();
            // The next allowed sting time is kept in the ZDO as network time, so the cooldown
            // lives with the hive's shared data.
            if (now < z.GetFloat("pt.sting.next", 0f)) return;
            float every = Tunables.Of("guard.every");
            z.Set("pt.sting.next", now + every);

            float range = Tunables.Of("guard.range");
            foreach (Character c in Character.GetAllCharacters())
            {
                // Every living, untamed non-player in range that is an enemy of the local player
                // is hit; without a local player nobody is.
                if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead()) continue;
                if (Vector3.Distance(c.transform.position, h.transform.position) > range) continue;
                if (Player.m_localPlayer == null || !BaseAI.IsEnemy(c, Player.m_localPlayer)) continue;
                HitData hit = new HitData
                {
                    m_point = c.GetCenterPoint(), m_dir = Vector3.up, m_hitType = HitData.HitType.Undefined,
                };
                // The same tunable sets both the pierce and the poison damage.
                hit.m_damage.m_pierce = Tunables.Of("guard.damage");
                hit.m_damage.m_poison = Tunables.Of("guard.damage");
                c.Damage(hit);
            }
        }

        [HarmonyPatch(typeof(Beehive), "Awake")]
        private static class Hive_Awake
        {
            /// <summary>
            /// Each hive's net view is registered with Built as the hive wakes.
            /// </summary>
            private static void Postfix(Beehive __instance) => Built.Listen(__instance.m_nview);
        }

        /// <summary>Hives placed by the local player get the perk stamps when their creator is set.</summary>
        [HarmonyPatch(typeof(Piece), "SetCreator")]
        private static class Piece_SetCreator
        {
            private static void Postfix(Piece __instance, long uid)
            {
                Player local = Player.m_localPlayer;
                // Stamps are written only when the creator is the local player, so they record the
                // builder's own perks.
                if (local == null || uid != local.GetPlayerID()) return;
                Beehive h = __instance.GetComponent<Beehive>();
                if (h != null) Built.Mark(h.m_nview, Marks());
            }
        }

        [HarmonyPatch(typeof(Beehive), "UpdateBees")]
        private static class Hive_Update
        {
            /// <summary>
            /// Harmony passes __state from prefix to finalizer; the hive's own capacity is saved
            /// and the raised one is used during UpdateBees.
            /// </summary>
            private static void Prefix(Beehive __instance, out int __state)
            {
                __state = __instance.m_maxHoney;
                __instance.m_maxHoney = Max(__instance);
            }

            private static void Finalizer(Beehive __instance, int __state)
            {
                // A finalizer runs even if UpdateBees throws, so the hive's own capacity is always
                // restored. Swarming and stinging run after that and get the raised capacity
                // through Max themselves.
                __instance.m_maxHoney = __state;
                Swarming(__instance);
                Sting(__instance);
            }
        }

        /// <summary>Shows the raised capacity in the hover text and syncs the stamps.</summary>
        [HarmonyPatch(typeof(Beehive), "GetHoverText")]
        private static class Hive_Hover
        {
            /// <summary>
            /// Same swap as around UpdateBees, so the hover text shows the raised capacity.
            /// </summary>
            private static void Prefix(Beehive __instance, out int __state)
            {
                __state = __instance.m_maxHoney;
                __instance.m_maxHoney = Max(__instance);
            }
            private static void Finalizer(Beehive __instance, int __state) => __instance.m_maxHoney = __state;
            /// <summary>
            /// After the hover text is built, the hive's stamps go to Built.Sync together with the
            /// local player's current perk flags.
            /// </summary>
            private static void Postfix(Beehive __instance) =>
                Built.Sync(__instance.GetComponent<Piece>(), __instance.m_nview, Marks());
        }

        /// <summary>Mountain and Deep North also count as valid biomes for a winter hive.</summary>
        [HarmonyPatch(typeof(Beehive), "CheckBiome")]
        private static class Hive_Biome
        {
            private static void Postfix(Beehive __instance, ref bool __result)
            {
                // Overrides only a failed check on a winter hive: in Mountain or Deep North it
                // becomes valid, anywhere else it stays invalid.
                if (__result || !Built.Has(__instance.m_nview, Winter)) return;
                var b = Heightmap.FindBiome(__instance.transform.position);
                __result = b == Heightmap.Biome.Mountain || b == Heightmap.Biome.DeepNorth;
            }
        }

        /// <summary>
        /// chain holds hives waiting to be harvested, with their due times; visited stops a chain
        /// from returning to a hive it already took.
        /// </summary>
        private static readonly List<(Beehive h, float at)> chain = new List<(Beehive h, float at)>();
        private static readonly HashSet<Beehive> visited = new HashSet<Beehive>();
        private static readonly List<Beehive> hiveBuf = new List<Beehive>();

        private static void Next(Beehive from, float now)
        {
            Beehive best = null;
            float bestD = float.MaxValue;
            // Picks the nearest unvisited hive with honey within one step of the last hive;
            // squared distances give the same order without a square root. The winner is marked
            // visited and falls due 0.35 seconds later.
            List<Beehive> list = Registry.Near(Registry.Hives, hiveBuf, from.transform.position, Tunables.Of("chain.step"));
            for (int k = 0; k < list.Count; k++)
            {
                Beehive h = list[k];
                if (h == null || visited.Contains(h) || h.GetHoneyLevel() <= 0) continue;
                float d = (h.transform.position - from.transform.position).sqrMagnitude;
                if (d < bestD) { bestD = d; best = h; }
            }
            if (best == null) return;
            visited.Add(best);
            chain.Add((best, now + 0.35f));
        }

        [HarmonyPatch(typeof(Beehive), "Interact")]
        private static class Hive_Interact
        {
            private static void Prefix(Beehive __instance, out int __state)
            {
                // The honey level before the vanilla interaction, so the postfix knows whether
                // this harvest took anything.
                __state = __instance.GetHoneyLevel();
            }

            private static void Postfix(Beehive __instance, Humanoid character, bool repeat, int __state)
            {
                // A chain starts only on a non-repeat interaction by the local player with the
                // perk, on a hive that had honey. Clearing visited starts a fresh chain, while
                // entries already queued stay.
                if (repeat || __state <= 0 || character != Player.m_localPlayer || !Has(Stat.HiveChain)) return;
                visited.Clear();
                visited.Add(__instance);
                Next(__instance, Time.time);
            }
        }

        /// <summary>Drains the queue: each due hive is harvested and queues the next one nearby.</summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Chain
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || chain.Count == 0) return;
                // Walks backwards so RemoveAt skips nothing, and hives queued by Next land past
                // the current index for a later frame. With three hives in a row, harvesting the
                // first at 10 s queues the second for 10.35 s, and harvesting that queues the
                // third 0.35 s later.
                for (int i = chain.Count - 1; i >= 0; i--)
                {
                    var (h, at) = chain[i];
                    if (Time.time < at) continue;
                    chain.RemoveAt(i);
                    // A hive destroyed or emptied since it was queued is dropped, which ends that
                    // chain.
                    if (h == null || h.GetHoneyLevel() <= 0) continue;
                    h.Extract();
                    Next(h, Time.time);
                }
            }
        }
    }
}
