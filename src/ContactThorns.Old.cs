/*
 * A Harmony postfix on Player.FixedUpdate deals contact thorns for the local player. It scans at
 * most once every 0.1 s of game time, and only while the stat set has ThornsContact and the player
 * is alive. Errors inside the scan go to Guard.Report. Run collects nearby characters and keeps
 * living hostiles whose footprint and height span touch the player's. It hits each of them no more
 * than once per interval, with the timing kept in a per-target dictionary. Ticks counts hits and
 * LastInterval keeps the most recent interval.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Contact thorns: hostiles that come alongside the player take thorn damage. The scan runs on a
    // fixed cadence and each target has its own cooldown.
    public static class ContactThorns
    {
        /// <summary>
        /// Game time before which the postfix skips the scan; only the local player's call reads or
        /// sets it.
        /// </summary>
        private static float nextScan;
        /// <summary>
        /// Earliest Time.time at which each target may be hit again; entries stay until the pruning
        /// after the loop.
        /// </summary>
        private static readonly Dictionary<Character, float> next = new Dictionary<Character, float>();
        /// <summary>
        /// Reused buffer, cleared at the start of every Run.
        /// </summary>
        private static readonly List<Character> near = new List<Character>();
        internal static int Ticks;
        internal static float LastInterval;

        private static void Run(Player p, StatSet s)
        {
            float amt = Combat.Thorns.Amount(s);
            if (amt <= 0f) return;
            float reach = Tunables.Of("thorns.contact-reach");
            float interval = Cooldowns.Of(Tunables.Of("thorns.contact-interval"), Subject.PassiveEffect);
            LastInterval = interval;
            Vector3 pos = p.transform.position;
            float myR = p.GetRadius();

            near.Clear();
            // The query radius pads by 3 to cover target radii, and the exact edge test follows;
            // with myR 0.5 and reach 1 the query radius is 4.5.
            Character.GetCharactersInRange(pos, myR + reach + 3f, near);
            foreach (Character c in near)
            {
                if (c == null || c == p || c.IsDead() || !HitBuilder.Hostile(p, c)) continue;
                Vector3 cp = c.transform.position;
                // Edge-to-edge test: with myR 0.5, target radius 1 and reach 1, a target 2.4 away
                // in XZ passes and one 2.6 away is skipped.
                if (Utils.DistanceXZ(pos, cp) > myR + c.GetRadius() + reach) continue;
                if (cp.y > pos.y + p.GetHeight() + 0.3f || cp.y + c.GetHeight() < pos.y - 0.3f) continue;
                // The cooldown is stored before damage is applied, so it starts even if the hit
                // below throws.
                if (next.TryGetValue(c, out float ok) && Time.time < ok) continue;
                next[c] = Time.time + interval;

                HitData hit = new HitData();
                Combat.Thorns.Fill(hit, amt, s);
                hit.m_point = c.GetCenterPoint();
                hit.m_dir = (cp - pos).normalized;
                hit.SetAttacker(p);
                c.Damage(hit);
                Ticks++;
                ThornVisuals.Launch(p, hit.m_point, Combat.Thorns.IsPoison(hit));
            }
            // Pruning runs only above 128 entries and removes destroyed targets and cooldowns that
            // ended more than 10 s ago.
            if (next.Count > 128)
            {
                var gone = new List<Character>();
                foreach (var kv in next)
                    if (kv.Key == null || Time.time > kv.Value + 10f) gone.Add(kv.Key);
                foreach (var g in gone) next.Remove(g);
            }
        }

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static class Tick
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Time.time < nextScan) return;
                nextScan = Time.time + 0.1f;
                StatSet s = Progress.Current?.Stats;
                if (s == null || !s.Has(Stat.ThornsContact) || __instance.IsDead()) return;
                try { Run(__instance, s); }
                catch (System.Exception ex) { Guard.Report("колючий панцирь", ex); }
            }
        }
    }
}
