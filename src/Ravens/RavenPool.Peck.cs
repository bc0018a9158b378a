/*
 * Keeps peck marks per enemy: a count and an expiry time in a dictionary keyed by character. Add
 * stacks a mark on each raven hit and refreshes its timer; Chance turns charges into critical
 * chance; Burst removes a full stack and returns its bonus; Take removes marks and returns the
 * count. Expired marks are dropped when read, and swept when the dictionary grows past 128. Splash
 * deals a copy of a blow to enemies around a plucked one a frame later, with the thread-static
 * splashing flag keeping those hits from marking, bursting or reading charges.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree.Ravens
{
    public static partial class RavenPool
    {
        /// <summary>
        /// Peck marks: raven hits stack charges on the enemy they hit, up to a maximum. Charges add
        /// critical chance, a hit on a full stack bursts it, and unspent marks time out.
        /// </summary>
        public static class Peck
        {
            sealed class Mark { public int Count; public float Until; }
            /// <summary>
            /// Entries are removed lazily on read, in the size sweep, on burst, on Take and on
            /// Clear.
            /// </summary>
            static readonly Dictionary<Character, Mark> marks = new Dictionary<Character, Mark>();

            public static int Bursts, OwnPlucks, Splashes;
            /// <summary>
            /// Enemies hit by the latest splash, refilled each time.
            /// </summary>
            public static readonly List<Character> LastSplashed = new List<Character>();

            [System.ThreadStatic]
            static bool splashing; // a splash hit must not mark or burst

            /// <summary>
            /// Called on network shutdown with the rest of the pool.
            /// </summary>
            internal static void Clear() => marks.Clear();

            static Mark Of(Character c)
            {
                Mark m;
                if (c == null || !marks.TryGetValue(c, out m)) return null;
                // An expired mark is removed on read and counts as none.
                if (m.Until < Time.time) { marks.Remove(c); return null; }
                return m;
            }

            public static int Charges(Character c) => Of(c)?.Count ?? 0;

            public static int Take(Character c)
            {
                // Returns live charges, or 0 if none or expired; the entry is removed either way.
                int n = Charges(c);
                if (c != null) marks.Remove(c);
                return n;
            }

            static bool Raven(HitTag tags) => (tags & HitTag.Raven) != 0;

            static bool Reads(HitTag tags, StatSet s)
                => !splashing && (Raven(tags) || (s?.Has(Stat.PeckOnYourHits) ?? false));

            /// <summary>Critical chance from the enemy's peck charges.</summary>
            public static float Chance(Character c, HitTag tags, StatSet s = null)
                => Reads(tags, s)
                    ? Charges(c) * Mathf.Max(0f, RavenPool.T("raven.peck-crit")) : 0f;

            public static float Seconds(StatSet s)
            {
                float dur = s?.Get(Stat.AilmentDurationPct, Subjects.Of(Subject.Pecked).Require(Subject.Pecked)) ?? 0f;
                // Example: peck-seconds 4 with +50% duration lasts 6 s; never under 0.1 s.
                return Mathf.Max(0.1f, RavenPool.T("raven.peck-seconds") * Mathf.Max(0f, 1f + dur));
            }

            public static void Add(Character c, HitTag tags, StatSet s = null)
            {
                // Only raven hits on living characters mark, and never during a splash.
                if (!Raven(tags) || splashing || c == null || c.IsDead()) return;

                // Expired or destroyed keys are swept only once the dictionary passes 128 entries.
                if (marks.Count > 128)
                    foreach (var k in new List<Character>(marks.Keys))
                        if (k == null || marks[k].Until < Time.time) marks.Remove(k);

                var m = Of(c);
                if (m == null) marks[c] = m = new Mark();
                int max = Mathf.Max(1, Mathf.RoundToInt(RavenPool.T("raven.peck-max")));
                bool warn = m.Count >= max;
                // Capped at max. Example: with max 5 a sixth hit keeps 5 but refreshes the timer.
                m.Count = Mathf.Min(max, m.Count + 1);
                m.Until = Time.time + Seconds(s ?? Progress.Current?.Stats);
                // Warn when the stack fills.
                if (!warn && m.Count >= max)
                    RavenLooks.Say(RavenLooks.Voices.PeckWarn, c.GetCenterPoint() + Vector3.up, Player.m_localPlayer);
            }

            /// <summary>
            /// A hit on a full stack bursts it, and returns the burst's bonus.
            /// </summary>
            public static float Burst(Character c, HitTag tags, StatSet s = null)
            {
                if (!Reads(tags, s)) return 0f;
                var m = Of(c);
                // Only a full stack bursts.
                if (m == null || m.Count < Mathf.Max(1, Mathf.RoundToInt(RavenPool.T("raven.peck-max")))) return 0f;
                marks.Remove(c);
                Bursts++;
                // Bursts by the player's own non-raven hits are counted separately.
                if (!Raven(tags)) OwnPlucks++;
                RavenLooks.Play(RavenLooks.Look.MarkReturn, c.GetCenterPoint(), Vector3.up);
                RavenLooks.Say(RavenLooks.Voices.PeckBurst, c.GetCenterPoint(), Player.m_localPlayer);
                return Mathf.Max(0f, RavenPool.T("raven.peck-burst"));
            }

            /// <summary>
            /// Deals a copy of the plucking blow's damage to the enemies around the plucked one,
            /// a frame later. Splash hits neither mark nor burst.
            /// </summary>
            public static void Splash(Character plucked, HitData.DamageTypes d, StatSet s)
            {
                var p = Player.m_localPlayer;
                // Requires Peck Splash, and never starts from a hit made by a splash.
                if (plucked == null || p == null || s == null || !s.Has(Stat.PeckSplash) || splashing) return;
                RavenLooks.Runner.Go(SplashNext(plucked, plucked.GetCenterPoint(), d, p, Radius(s)));
            }

            /// <summary>
            /// Base radius times the area factor for pecked effects.
            /// </summary>
            public static float Radius(StatSet s) => Mathf.Max(0f, RavenPool.T("raven.peck-splash")) * Blasts.AreaFactor(s, Subjects.Of(Subject.Pecked));

            static IEnumerator SplashNext(Character plucked, Vector3 at, HitData.DamageTypes d, Player p, float r)
            {
                // Waits one frame before splashing.
                yield return null;
                // A ring of puffs marks the splash.
                for (int i = 0; i < 10; i++)
                {
                    // Ten puffs evenly spaced on the splash ring.
                    float ang = i * Mathf.PI * 2f / 10;
                    var point = at + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r;
                    RavenLooks.Play(RavenLooks.Look.DiveRipple, point, (point - at).normalized, 0.7f, null, 0f, default, 0f);
                }
                LastSplashed.Clear();
                // Cleared in finally, so a failing hit cannot leave marking switched off.
                splashing = true;
                try
                {
                    foreach (var c in GemRuntime.EnemiesNear(at, r, p))
                    {
                        // The plucked enemy and dead ones are skipped.
                        if (c == null || c == plucked || c.IsDead()) continue;
                        // Tagged Gem without Raven, so splash hits add no peck marks.
                        GemHits.DealCopy(c, p, d, at, HitTag.Gem);
                        LastSplashed.Add(c);
                        Splashes++;
                    }
                }
                finally { splashing = false; }
            }
        }
    }
}
