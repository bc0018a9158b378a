/*
 * Resolves which player earns credit for a hit or a death, and keeps a short memory of recent
 * blows. Of maps an attacker or a hit to a player. Own accepts only the player's own hits and can
 * exclude periodic ticks. OfKill tries the last hit first and falls back to Lingering. A prefix on
 * Character.RPC_Damage feeds Note, which records the credited player and the time per victim ZDOID
 * in a dictionary that Lingering reads.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Which player a hit or a death belongs to: the player himself, his minion's keeper or the
    // builder of a ballista. A creature whose last hit had no attacker is credited to the player
    // who struck it last, for a while.
    public static class KillCredit
    {
        /// <summary>
        /// Seconds a recorded blow stays valid for Lingering, and the age past which Note may prune
        /// it.
        /// </summary>
        const float Lasts = 30f;

        public enum KillKind
        {
            Kill,
            KillingBlow,
        }

        struct Blow
        {
            /// <summary>
            /// Stored as an ID rather than a reference and matched again against the current
            /// players when it is needed.
            /// </summary>
            public long Player;
            public float At;
        }

        static readonly Dictionary<ZDOID, Blow> lastBlow = new Dictionary<ZDOID, Blow>();

        public static Player Of(Character attacker)
        {
            if (attacker == null) return null;
            if (attacker is Player p) return p;
            // Any other non-player gives null; a minion's credit goes to the keeper that
            // CreatureBonuses records, which may itself be null.
            if (!CreatureTags.Minion(attacker)) return null;
            return CreatureBonuses.Of(attacker).Keeper;
        }

        /// <summary>
        /// A ballista builder takes precedence over the hit's attacker.
        /// </summary>
        public static Player Of(HitData hit) =>
            hit == null ? null : Ballista.BuilderOf(hit) ?? Of(hit.GetAttacker());

        public static Player Own(Character victim, KillKind kind) =>
            victim == null ? null : Own(victim.m_lastHit, kind);

        // The player's own hit; a periodic tick is no killing blow.
        public static Player Own(HitData last, KillKind kind)
        {
            Player p = last?.GetAttacker() as Player;
            if (p == null) return null;
            // For KillKind.Kill any own hit counts; for KillingBlow, a periodic tick gives null.
            return kind != KillKind.KillingBlow || !IsTick(last) ? p : null;
        }

        /// <summary>
        /// Counts as a tick if a flag bit in HitFlags is set or PeriodicTaken recognises the hit.
        /// </summary>
        public static bool IsTick(HitData hit) =>
            hit != null && ((HitFlags.Of(hit) & 0x200000) != 0 || PeriodicTaken.IsTick(hit));

        public static Player OfKill(Character victim)
        {
            if (victim == null || RarityMods3.IsMinion(victim)) return null;
            HitData last = victim.m_lastHit;
            Player p = Of(last);
            // The memory is used only when the last hit has no attacker at all; an attacker that
            // earns no credit gives null without consulting it.
            if (p != null || (last != null && last.GetAttacker() != null)) return p;
            return Lingering(victim);
        }

        static Player Lingering(Character victim)
        {
            // A missing entry, or one older than Lasts, gives null: a blow 31 seconds old no
            // longer counts.
            if (!lastBlow.TryGetValue(victim.GetZDOID(), out Blow b) || Time.time - b.At > Lasts) return null;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == b.Player) return p;
            return null;
        }

        static void Note(Character victim, HitData hit)
        {
            // Player victims are never recorded.
            if (victim == null || hit == null || victim.IsPlayer()) return;
            Player p = Of(hit);
            if (p == null) return;
            // Pruning starts only past 256 entries and removes only those older than Lasts, so the
            // dictionary can stay above 256 while all of its entries are fresh.
            if (lastBlow.Count > 256)
            {
                var stale = new List<ZDOID>();
                foreach (var kv in lastBlow)
                    if (Time.time - kv.Value.At > Lasts) stale.Add(kv.Key);
                foreach (ZDOID id in stale) lastBlow.Remove(id);
            }
            // Each blow overwrites the one before, so the most recent creditable attacker wins.
            lastBlow[victim.GetZDOID()] = new Blow { Player = p.GetPlayerID(), At = Time.time };
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        static class NoteBlow
        {
            static void Prefix(Character __instance, HitData hit)
            {
                // Failures are reported and swallowed so the game's own damage handling still
                // runs.
                try { Note(__instance, hit); }
                catch (Exception e) { Guard.Report("kill credit", e); }
            }
        }
    }

    /// <summary>Damage-over-time ticks the game deals itself: burning, frost and poison hits.</summary>
    public static class PeriodicTaken
    {
        public static bool IsTick(HitData hit) => hit != null && (hit.m_hitType == HitData.HitType.Burning
            || hit.m_hitType == HitData.HitType.Frozen || hit.m_hitType == HitData.HitType.Poisoned);
    }
}
