/*
 * Counts the local player's technique punches and, on every Every()-th punch of a streak, drops a
 * lightning bolt on the foe that punch struck. The Punch postfix keeps the streak in count and
 * lastPunch, then starts the Fall coroutine on the player. Fall waits, settles a target or a floor
 * point, strikes it through Bolt, then forks extra bolts onto random nearby hostiles, as many as
 * Strikes.SkillExtra allows. Fall and Bolt share the static near list, so each clears it before
 * and after use. The public counters and Last fields record what the latest bolts did.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// <summary>Unarmed punches count: every few punches a lightning bolt falls at the foe you struck</summary>
    public static class StormFlurry
    {
        const string Id = "tech-storm-flurry";

        /// <summary>Punches counted</summary>
        public static int Punches;
        /// <summary>Bolts fallen</summary>
        public static int Bolts;
        /// <summary>Foes the last bolt struck</summary>
        public static int LastStruck;
        /// <summary>Where the last bolt fell</summary>
        public static Vector3 LastBolt;
        /// <summary>Punches since the last bolt</summary>
        static int count;
        /// <summary>
        /// Time of the previous counted punch. A gap longer than Reset seconds zeroes the streak
        /// before the new punch is added.
        /// </summary>
        static float lastPunch;
        const float Reset = 3f;
        /// <summary>Bystanders the last bolt forked to</summary>
        public static int LastExtra;

        static readonly Subject[] Chips = { Subject.Fists, Subject.PrimaryAttack };
        /// <summary>
        /// Scratch list reused by Fall and Bolt. Its contents are only meaningful between their
        /// Clear calls.
        /// </summary>
        static readonly List<Character> near = new List<Character>();

        /// <summary>Has this punch the technique</summary>
        public static bool Is(Attack a) {
            return HandSkills.Is(a, Id);
        }

        /// <summary>The alternate-punch replacement.</summary>
        public static readonly AltAttacks.Provider Provider = HandSkills.Technique(Id, true,
            HandSkills.IsFists,
            (it, own) => HandSkills.Plain(own));

        /// <summary>Punches toward the next bolt.</summary>
        public static int Count => count;

        /// <summary>Needed punches for a bolt.</summary>
        public static int Every()
        {
            StatSet s = HandSkills.S;
            // The tunable base plus the HitCadence stat on the fist and primary subjects. With no
            // stat set, the stat part is 0.
            float every = Tunables.Of("flurry.every") + (s?.Get(Stat.HitCadence, Subjects.Of(Chips)) ?? 0f);
            // Rounded and floored at 2, so a bolt never comes on every punch. A total of 4.6 needs
            // 5 punches, and 1.2 rounds to 1, which becomes 2.
            return Mathf.Max(2, Mathf.RoundToInt(every));
        }

        public static float Radius() => HandSkills.Area(Tunables.Of("flurry.radius"), new[] { Subject.Fists, Subject.PrimaryAttack, Subject.Strike });

        /// <summary>The last punch brings the storm. The foe struck with it gets the bolt, and the gear and gems on the hand bring it the way they always bring a bolt</summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
        static class Punch
        {
            static void Postfix(Attack __instance)
            {
                // Only the local player's technique punches count, so other players' attacks never
                // advance this streak.
                if (!(__instance.m_character is Player p) || p != Player.m_localPlayer || !Is(__instance)) return;
                try {
                    // Example with Reset 3: punches at 10.0 s and 12.5 s keep the streak, and a
                    // punch at 16.0 s starts over at 1.
                    if (Time.time - lastPunch > Reset) count = 0;
                    lastPunch = Time.time;
                    count++;
                    Punches++;
                    int every = Every();
                    // Below the threshold, the status shows progress such as 2/4 for Reset
                    // seconds, as long as the streak itself survives.
                    if (count < every) {
                        TimedStatus.Show("StormFlurry", "Storm Flurry",
                            "Punches toward the next storm bolt: every punch counts, the bolt comes with the last one. The count is lost after a short rest from punching.",
                            "item:" + GemCatalog.Find(Id)?.PrefabId, Reset, false, count + "/" + every);
                        return;
                    }
                    // The streak restarts on the bolt punch, so the next bolt again needs a full
                    // Every() punches.
                    count = 0;
                    TimedStatus.Hide("StormFlurry");
                    Character target = null;
                    // The first hostile entry of Blasts.Struck becomes the target. It stays null
                    // if the punch struck none.
                    foreach (Character c in Blasts.Struck) if (c != null && HitBuilder.Hostile(p, c)) { target = c; break; }
                    // The bolt's gathering, and then the fall
                    WaveFx.Play(WaveFx.Cue.StormFist, HandSkills.Hand(p, __instance.m_weapon).position, Vector3.zero, 0.3f);
                    // Runs on the player so the bolt can fall after a delay. The coroutine stops
                    // when the player object goes.
                    p.StartCoroutine(Fall(p, __instance, target));
                } catch (System.Exception e) { Guard.Report("storm flurry", e); }
            }
        }

        /// <summary>The bolts, once the foe's hit has landed: the one at the foe, and the rest by the gems the way a lightning bolt's are</summary>
        static IEnumerator Fall(Player p, Attack a, Character target)
        {
            // The delay is floored at 0.02 s, so the bolt never falls at the instant of the punch.
            yield return new WaitForSeconds(Mathf.Max(0.02f, Tunables.Of("flurry.delay")));
            if (p == null || p.IsDead()) yield break;

            Vector3 dir = HandSkills.Aim(p);
            // The foe the hit landed on, or the nearest to the aim if it died in it
            if (target == null || target.IsDead()) {
                // Replacement search: a sphere 1.5 units ahead, with radius equal to the attack
                // range plus 1.5. It keeps hostiles whose flattened direction is within about
                // 72.5° of the aim (dot at least 0.3) and takes the nearest by squared flat
                // distance.
                target = null;
                float best = float.MaxValue;
                near.Clear();
                AreaReach.InRange(p.transform.position + dir * 1.5f, a.m_attackRange + 1.5f, near);
                foreach (Character c in near) {
                    if (!HitBuilder.Hostile(p, c)) continue;
                    Vector3 to = c.transform.position - p.transform.position;
                    to.y = 0f;
                    if (Vector3.Dot(to.normalized, dir) < 0.3f) continue;
                    float d = to.sqrMagnitude;
                    if (d < best) { best = d; target = c; }
                }
                near.Clear();
            }
            // With no target at all, the bolt still falls on the ground below a point 2.5 units
            // ahead of the player.
            Vector3 at = target != null ? target.transform.position : Floor.Under(p.transform.position + dir * 2.5f, 1.5f, 4f);

            float radius = Radius();
            Bolts++;
            LastBolt = at;
            // Zeroed here and raised by Bolt for every foe hit, forks included, so it totals the
            // whole fall.
            LastStruck = 0;
            WaveFx.Area(WaveFx.Cue.StormBolt, at, Vector3.zero, radius);
            Bolt(p, a, at, radius);
            var ctx = HitContext.Of(WeaponAffixes.For(a), HitSource.Attack, false, false, false, HitTag.Strike | HitTag.Area);
            foreach (Subject s in Chips) ctx.Add(s);
            // The fork count comes from the skill stats for a strike-and-area hit with the fist
            // subjects. Zero or less ends the fall after the first bolt.
            int extra = Strikes.SkillExtra(HandSkills.S, ctx);
            LastExtra = extra;
            // More bolts onto hostiles not yet struck, the way the gems fork a bolt
            if (extra <= 0) yield break;
            var others = new List<Character>();
            AreaReach.InRange(at, 8f, others);
            // Candidates lie within 8 units of the first bolt. Only the main target is excluded,
            // so foes already inside its radius can still be picked.
            others.RemoveAll(c => c == null || c == target || c.IsDead() || !HitBuilder.Hostile(p, c));
            // A Fisher–Yates shuffle makes the forks pick random foes rather than following
            // AreaReach's order.
            for (int i = others.Count - 1; i > 0; i--) { int j = UnityEngine.Random.Range(0, i + 1); (others[i], others[j]) = (others[j], others[i]); }
            for (int i = 0; i < others.Count && i < extra; i++) {
                // Forks fall 0.08 s apart. Each one re-checks the player and its foe, since either
                // may have died during the wait.
                yield return new WaitForSeconds(0.08f);
                if (p == null || p.IsDead()) yield break;
                if (others[i] == null || others[i].IsDead()) continue;
                Vector3 q = others[i].transform.position;
                Bolts++;
                WaveFx.Area(WaveFx.Cue.StormBolt, q, Vector3.zero, radius);
                Bolt(p, a, q, radius);
            }
        }

        /// <summary>
        /// Hits every hostile within radius of the point once, with the flurry.strike value,
        /// pointing downward and tagged strike and area.
        /// </summary>
        static void Bolt(Player p, Attack a, Vector3 at, float radius)
        {
            near.Clear();
            AreaReach.InRange(at, radius, near);
            foreach (Character c in near) {
                if (!HitBuilder.Hostile(p, c)) continue;
                var hit = HitBuilder.Make(a, c, c.GetCenterPoint(), Vector3.down, Tunables.Of("flurry.strike"), HitTag.Strike | HitTag.Area);
                HitBuilder.Deliver(c, hit, HitTag.Strike | HitTag.Area);
                LastStruck++;
            }
            near.Clear();
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        static class Register
        {
            static void Postfix()
            {
                // Adds the provider to AltAttacks each time ObjectDB wakes.
                AltAttacks.Add(Provider, true);
            }
        }
    }
}
