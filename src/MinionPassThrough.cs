/*
 * About once a second, the local player's Update turns off physics collisions between every player
 * and each summoned minion or BallistaPiece, so players walk through them. It does this with
 * Physics.IgnoreCollision on each pair of non-trigger colliders. A set of pair keys records which
 * player and object pairs have been done, so later sweeps skip them. Reset turns collisions back
 * on for current pairs and clears the set and the timer, so the next sweep starts over. A missing
 * WalkThroughMinions setting counts as enabled.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Игроки проходят сквозь призванных: коллайдеры пары отключены через
    /// Physics.IgnoreCollision, а не переделкой layermask.
    /// </summary>
    public static class MinionPassThrough
    {
        /// <summary>
        /// Accepts a living, non-player character tagged Summoned, in a player faction or tamed,
        /// and not a companion.
        /// </summary>
        public static bool Is(Character c)
        {
            if (c == null || c.IsPlayer() || c.IsDead()) return false;
            if (!CreatureTags.Has(c, CreatureTags.Mark.Summoned)) return false;

            switch (c.GetFaction())
            {
                case Character.Faction.Players:
                case Character.Faction.PlayerSpawned: break;
                default: if (!c.IsTamed()) return false; break;
            }

            if (Companions.IsCompanion(c)) return false;
            if (CreatureTags.Has(c, CreatureTags.Mark.Animal) && !CreatureTags.Has(c, CreatureTags.Mark.Summoned)) return false;
            return true;
        }

        /// <summary>
        /// When the config entry does not exist, walking through stays on.
        /// </summary>
        private static bool On => Plugin.WalkThroughMinions == null || Plugin.WalkThroughMinions.Value;

        /// Возвращает столкновения всех пар обратно и сбрасывает кэш.
        public static void Reset()
        {
            // Only characters passing Is at the time of the call, and players currently listed,
            // get their collisions restored.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                foreach (Character c in Character.GetAllCharacters())
                    if (c != null && Is(c)) Pair(p, c, false);
                foreach (BallistaPiece b in BallistaPiece.All)
                    if (b != null) Pair(p, b, false);
            }
            done.Clear();
            next = 0f;
        }

        /// <summary>
        /// The first object's ID fills the upper 32 bits and the second's the lower 32. The uint
        /// cast stops a negative second ID from sign-extending over the upper half. For example,
        /// IDs 1 and -1 give 0x1_FFFFFFFF.
        /// </summary>
        private static long Key(Object a, Object b)
            => ((long)a.GetInstanceID() << 32) ^ (uint)b.GetInstanceID();

        /// <summary>
        /// Includes inactive child colliders. Trigger colliders are skipped because they do not
        /// physically collide. Every player collider is paired with every target collider.
        /// </summary>
        private static void Pair(Player p, Component m, bool ignore)
        {
            foreach (Collider a in p.GetComponentsInChildren<Collider>(true))
            {
                if (a == null || a.isTrigger) continue;
                foreach (Collider b in m.GetComponentsInChildren<Collider>(true))
                {
                    if (b == null || b.isTrigger) continue;
                    Physics.IgnoreCollision(a, b, ignore);
                }
            }
        }

        /// <summary>
        /// Keys of (player, object) pairs already set to ignore collisions.
        /// </summary>
        private static readonly HashSet<long> done = new HashSet<long>();
        /// <summary>
        /// Time.time at which the next sweep may run.
        /// </summary>
        private static float next;

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Sweep
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player's Update drives the sweep, so it runs once per frame and
                // not once per player.
                if (__instance != Player.m_localPlayer) return;
                if (Time.time < next) return;
                if (!On) return;
                // Throttles the sweep to at most once per second.
                next = Time.time + 1f;

                List<Player> all = Player.GetAllPlayers();
                // Уже обработанные пары кэшируются по инстанс-ID.
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (!Is(c)) continue;
                    foreach (Player p in all)
                    {
                        if (p == null) continue;
                        long k = Key(p, c);
                        if (done.Contains(k)) continue;
                        Pair(p, c, true);
                        done.Add(k);
                    }
                }
                foreach (BallistaPiece b in BallistaPiece.All)
                {
                    if (b == null) continue;
                    foreach (Player p in all)
                    {
                        if (p == null) continue;
                        long k = Key(p, b);
                        if (done.Contains(k)) continue;
                        Pair(p, b, true);
                        done.Add(k);
                    }
                }
                // Past 4096 keys the set is emptied. The next sweep then calls IgnoreCollision
                // again for every current pair, which sets the same state again.
                if (done.Count > 4096) done.Clear();
            }
        }
    }
}
