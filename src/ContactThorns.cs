/*
 * Deals thorns damage to hostile characters and totems that touch the local player. A FixedUpdate
 * postfix limits scanning to once per 0.1 s of game time and calls Run only while the player holds
 * the thorns-contact stat and is alive. Run computes the damage amount once per scan, then hits
 * each touching target at most once per cooldown interval. Per-target ready times are kept in two
 * dictionaries that are pruned when they grow large. Ticks and LastInterval expose the hit count
 * and the most recent cooldown to other code.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class ContactThorns
    {
        /// <summary>
        /// Game time at which the next scan may run; kept between calls so scans happen at most
        /// every 0.1 s.
        /// </summary>
        static float nextScan;
        /// <summary>
        /// Per character, the game time at which it may be hit again.
        /// </summary>
        static readonly Dictionary<Character, float> next = new Dictionary<Character, float>();
        /// <summary>
        /// Reused buffer for the range query; it is cleared before each fill so no stale entries
        /// carry over.
        /// </summary>
        static readonly List<Character> near = new List<Character>();
        static readonly List<RarityMods3.Totem> totems = new List<RarityMods3.Totem>();
        static readonly Dictionary<RarityMods3.Totem, float> nextTotem = new Dictionary<RarityMods3.Totem, float>();
        internal static int Ticks;
        internal static float LastInterval;

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        static class Tick
        {
            static void Postfix(Player __instance)
            {
                // nextScan is set before the stat checks, so a scan that is skipped still waits
                // the full 0.1 s.
                if (__instance != Player.m_localPlayer || Time.time < nextScan) return;
                nextScan = Time.time + 0.1f;
                var s = Progress.Current?.Stats;
                if (s == null || !s.Has(Stat.ThornsContact) || __instance.IsDead()) return;
                // Any exception is reported and swallowed, so one failing scan does not escape
                // into the player's FixedUpdate.
                try { Run(__instance, s); }
                catch (Exception e) { Guard.Report("thorny carapace", e); }
            }
        }

        static void Run(Player p, StatSet s)
        {
            float amount = Combat.Thorns.Amount(s);
            if (amount <= 0f) return;

            float extra = Tunables.Of("thorns.contact-reach");
            float interval = Cooldowns.Of(Tunables.Of("thorns.contact-interval"), Subject.PassiveEffect);
            LastInterval = interval;
            var pos = p.transform.position;
            float own = p.GetRadius();
            near.Clear();
            // Target radii are not known yet, so the query radius adds 3 m of slack; the exact
            // contact test comes below.
            Character.GetCharactersInRange(pos, own + extra + 3f, near);

            foreach (var c in near)
            {
                if (c == null || c == p || c.IsDead() || !HitBuilder.Hostile(p, c)) continue;
                var cp = c.transform.position;
                // Contact means the horizontal distance between centres is within both radii plus
                // the extra reach: with own 0.5, target 1.0 and extra 0.5, anything within 2.0 on
                // XZ counts.
                if (Utils.DistanceXZ(pos, cp) > own + c.GetRadius() + extra) continue;
                // Vertical overlap with 0.3 tolerance: the target must not start above the
                // player's head and must not end below the player's feet.
                if (cp.y > pos.y + p.GetHeight() + 0.3f || cp.y + c.GetHeight() < pos.y - 0.3f) continue;
                if (next.TryGetValue(c, out float ready) && Time.time < ready) continue;
                // The ready time is stored before the hit, so each target is struck at most once
                // per interval.
                next[c] = Time.time + interval;

                var h = new HitData();
                Combat.Thorns.Fill(h, amount, s);
                h.m_point = c.GetCenterPoint();
                h.m_dir = (cp - pos).normalized;
                h.SetAttacker(p);
                c.Damage(h);
                Ticks++;
                ThornVisuals.Launch(p, h.m_point, Combat.Thorns.IsPoison(h));
            }

            if (RarityMods3.Totem.All.Count > 0)
            {
                RarityMods3.TotemsNear(pos, own + extra, totems);
                foreach (var t in totems)
                {
                    if (nextTotem.TryGetValue(t, out float ready) && Time.time < ready) continue;
                    // The cooldown is set even when StrikeTotem reports no hit, so a missed strike
                    // still waits the interval; only successful strikes count toward Ticks and
                    // launch visuals.
                    nextTotem[t] = Time.time + interval;
                    var h = new HitData();
                    Combat.Thorns.Fill(h, amount, s);
                    h.m_dir = (t.transform.position - pos).normalized;
                    h.SetAttacker(p);
                    if (RarityMods3.StrikeTotem(t, h))
                    {
                        Ticks++;
                        ThornVisuals.Launch(p, h.m_point, Combat.Thorns.IsPoison(h));
                    }
                }
                // Once the map holds more than 16 keys, entries are dropped if their key is null
                // or their ready time passed over 10 s ago. Keys are collected first because a
                // Dictionary cannot be changed while it is being enumerated.
                if (nextTotem.Count > 16)
                {
                    var drop = new List<RarityMods3.Totem>();
                    foreach (var e in nextTotem)
                        if (e.Key == null || Time.time > e.Value + 10f) drop.Add(e.Key);
                    foreach (var d in drop) nextTotem.Remove(d);
                }
            }

            // The same pruning applies to characters above 128 entries; Character is a Unity
            // object, so destroyed ones compare equal to null and are removed.
            if (next.Count > 128)
            {
                var drop = new List<Character>();
                foreach (var e in next) if (e.Key == null || Time.time > e.Value + 10f) drop.Add(e.Key);
                foreach (var d in drop) next.Remove(d);
            }
        }
    }
}
