using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
    public static class KillCredit {
        private static readonly Dictionary<ZDOID, Blow> lastBlow = new();
        /// <summary>
        /// Seconds a remembered blow stays valid for kill credit.
        /// </summary>
        private const float Lasts = 30f;

        private struct Blow {
            public long Player;
            public float At;
        }

        /// <summary>
        /// The player behind an attacker: the player itself, or a player's own minion.
        /// Null for anything else, wild or someone else's.
        /// </summary>
        public static Player Of(Character attacker) {
            if (attacker == null) {
                return null;
            }
            if (attacker is Player p) {
                return p;
            }
            return CreatureTags.Minion(attacker) ? CreatureBonuses.Of(attacker).Keeper : null;
        }

        /// <summary>The player behind a hit, through turrets and their builders too.</summary>
        public static Player Of(HitData hit) =>
            hit == null ? null : (Ballista.BuilderOf(hit) ?? Of(hit.GetAttacker()));

        /// <summary>
        /// The player a kill should count for: the one behind the creature's last hit, or,
        /// when that hit names no attacker at all, the one who last hurt it recently.
        /// </summary>
        public static Player OfKill(Character victim) {
            // Kills of minions never earn credit.
            if (victim == null || RarityMods3.IsMinion(victim)) {
                return null;
            }
            var hit = victim.m_lastHit;
            var credited = Of(hit);
            // An attacker that maps to no player, such as a wild creature, means no credit; the
            // remembered blow is used only when the last hit names no attacker.
            if (credited != null || hit != null && hit.GetAttacker() != null) {
                return credited;
            }
            return Lingering(victim);
        }

        /// <summary>
        /// The player behind the blow the creature last took, while that blow is still fresh
        /// and the player is still around.
        /// </summary>
        private static Player Lingering(Character victim) {
            if (!lastBlow.TryGetValue(victim.GetZDOID(), out var blow)
                || Time.time - blow.At > Lasts) {
                return null;
            }
            // The credit is lost if the player has since left.
            foreach (var p in Player.GetAllPlayers()) {
                if (p != null && p.GetPlayerID() == blow.Player) {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Remembers which player last hurt a creature, by its ZDO id. Stale entries are
        /// pruned once the trail grows large.
        /// </summary>
        private static void Note(Character victim, HitData hit) {
            // Player victims are not tracked.
            if (victim == null || hit == null || victim.IsPlayer()) {
                return;
            }
            var p = Of(hit);
            if (p == null) {
                return;
            }
            // Pruning runs only when the map holds more than 256 entries, and it removes only
            // stale ones, so the map can grow past 256 while all entries are fresh.
            if (lastBlow.Count > 256) {
                var stale = new List<ZDOID>();
                foreach (var kv in lastBlow) {
                    if (Time.time - kv.Value.At > Lasts) {
                        stale.Add(kv.Key);
                    }
                }
                foreach (var id in stale) {
                    lastBlow.Remove(id);
                }
            }
            lastBlow[victim.GetZDOID()] = new Blow { Player = p.GetPlayerID(), At = Time.time };
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class NoteBlow {
            private static void Prefix(Character __instance, HitData hit) {
                // Errors are reported, not thrown, so damage handling always goes on.
                try {
                    Note(__instance, hit);
                } catch (System.Exception e) {
                    Guard.Report("kill credit", e);
                }
            }
        }
    }
}
