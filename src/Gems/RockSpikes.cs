/*
 * Turns a local pickaxe swing of this technique into a line of spikes. A prefix on DoMeleeAttack
 * flags the swing, a nested AddHitPoint prefix records the nearest non-character object it
 * touched, and the postfix chooses between ordinary mining and raising spikes. Raise is a
 * coroutine that creates a spike every 0.08 s and hits the hostiles near each one. When a spike is
 * hit, Struck adds enough damage to break it and stores the local attack in a shared field, and
 * Burst uses that attack for the area hit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    // Rock Spikes (tech-rock-spikes), a pickaxe technique. A swing that hits an
    // enemy or the ground raises a line of spikes ahead, a beat apart, each hitting
    // what stands on it for a share of the swing. Struck by a pickaxe, a spike
    // breaks and hurts everything in its radius. A swing that only touches
    // something other than the ground is left to ordinary mining.
    public static class RockSpikes
    {
        private const string Id = "tech-rock-spikes";

        /// <summary>
        /// Lines, Shatters and Mined keep growing for the whole session; the Last fields are reset
        /// at the start of each line or burst.
        /// </summary>
        public static int Lines;
        public static int LastSpikes;
        public static int LastStruck;
        public static int Shatters;
        public static int LastShattered;
        public static int Mined;

        /// <summary>
        /// The lambda hands back a clone of the attack it is given; HandSkills.IsPickaxe limits the
        /// technique to pickaxes.
        /// </summary>
        public static readonly AltAttacks.Provider Provider = HandSkills.Technique(Id, true, HandSkills.IsPickaxe, (it, own) => own.Clone());
        private static readonly Subject[] Chips = { Subject.Pickaxes, Subject.Construct, Subject.Area };
        /// <summary>
        /// Raise and Burst share one scratch list. Each clears it before and after use, so no
        /// characters carry over between calls.
        /// </summary>
        private static readonly List<Character> near = new List<Character>();

        public static bool Is(Attack a) => HandSkills.Is(a, Id);

        /// <summary>
        /// The count is the rounded tunable plus extra limit from the build, never below 1. For
        /// example, spike.count 4 with +2 limit gives 6 spikes, and a negative total still raises
        /// one.
        /// </summary>
        public static int Count() =>
            Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("spike.count")) + HandSkills.Extra(Stat.Limit, Subject.RockSpike, Chips));

        private static IEnumerator Raise(Player p, Attack a, Vector3 fwd)
        {
            int n = Count();
            Lines++;
            LastSpikes = 0;
            LastStruck = 0;
            float spacing = Tunables.Of("spike.spacing");
            float reach = Tunables.Of("spike.reach");
            float share = Tunables.Of("spike.damage");
            // The origin is fixed once, so the line stays where the swing began even if the player
            // moves during the beats.
            var from = p.transform.position;
            for (int i = 0; i < n; i++)
            {
                if (p == null || p.IsDead()) yield break;
                // Spike i stands 1.5 m plus i spacings ahead along fwd, dropped to the floor. With
                // spacing 1.2, the third spike stands at 1.5 + 2 × 1.2 = 3.9 m.
                var at = Floor.Under(from + fwd * (1.5f + i * spacing), 1.5f, 4f);
                // Only a spike that was actually created hits anything; a failed create still
                // waits out its beat.
                if (CreatedTargets.Create(CreatedKind.RockSpike, at, 1f, p,
                        Quaternion.LookRotation(fwd)) != null)
                {
                    LastSpikes++;
                    near.Clear();
                    Blasts.Touching(at + Vector3.up * 0.8f, reach, near);
                    foreach (var c in near)
                    {
                        // The player and non-hostiles are skipped. Each hostile takes the
                        // spike.damage share of the swing's attack as an area hit from a created
                        // object.
                        if (c == p || !HitBuilder.Hostile(p, c)) continue;
                        var hit = HitBuilder.Make(a, c, c.GetCenterPoint(), Vector3.up, share,
                            HitTag.Area | HitTag.Created);
                        HitBuilder.Deliver(c, hit, HitTag.Area | HitTag.Created);
                        LastStruck++;
                    }
                    near.Clear();
                }
                yield return new WaitForSeconds(0.08f);
            }
        }

        // A pickaxe blow always brings a spike down; the local player's attack is
        // kept for the burst that follows.
        public static void Struck(CreatedTarget c, HitData hit)
        {
            var attacker = hit.GetAttacker() as Player;
            if (attacker == null || hit.m_skill != Skills.SkillType.Pickaxes) return;
            // Only the local player's attack is stored. For anyone else, breaking is cleared, so
            // Burst falls back to the attacker's current attack.
            breaking = (attacker == Player.m_localPlayer) ? attacker.m_currentAttack : null;
            // The added blunt damage is the spike's remaining health plus 1000, so the blow breaks
            // it whatever the swing's own damage. With no Body, only the 1000 is added.
            hit.m_damage.m_blunt += (c.Body != null ? c.Body.m_health : 0f) + 1000f;
        }

        // The burst: without a hit the spike just sinks away; otherwise everything
        // in the radius but the attacker takes a share of the breaking swing.
        public static void Burst(CreatedTarget c, HitData hit)
        {
            var at = c.transform.position;
            // A null hit means the spike ended without being struck, so it only plays the sink
            // effect and hurts nothing.
            if (hit == null) { WaveFx.Play(WaveFx.Cue.SpikeSink, at, Vector3.zero, 0.8f); return; }
            // The attacker falls back to the spike's creator, then to the local player.
            var p = (hit.GetAttacker() as Player) ?? c.Creator ?? Player.m_localPlayer;
            if (p == null) return;
            float radius = HandSkills.Area(Tunables.Of("spike.radius"), Chips);
            Shatters++;
            LastShattered = 0;
            WaveFx.Area(WaveFx.Cue.SpikeShatter, at + Vector3.up * 0.6f, Vector3.zero, radius);
            // The stored attack is used and cleared here, so it serves at most one burst.
            var attack = breaking ?? p.m_currentAttack;
            breaking = null;
            if (attack == null || attack.m_weapon == null) return;
            near.Clear();
            AreaReach.InRange(at, radius, near, c.transform);
            foreach (var ch in near)
            {
                if (ch == p || !HitBuilder.Hostile(p, ch)) continue;
                // The direction is flattened so each target is driven outward from the spike along
                // the ground.
                var d = ch.transform.position - at;
                d.y = 0f;
                var hit2 = HitBuilder.Make(attack, ch, ch.GetCenterPoint(),
                    d, Tunables.Of("spike.shatter"), HitTag.Area | HitTag.Created);
                HitBuilder.Deliver(ch, hit2, HitTag.Area | HitTag.Created);
                LastShattered++;
            }
            near.Clear();
        }

        // The current local swing: whether it is this technique's, and the nearest
        // non-character object it touched.
        private static bool mine;
        private static bool met;
        private static GameObject metWhat;
        private static float nearest;
        /// <summary>
        /// Struck sets this and the next Burst reads it once.
        /// </summary>
        private static Attack breaking;

        [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
        private static class Swing
        {
            private static void Prefix(Attack __instance)
            {
                // Every melee attack resets the swing state, but only the local player's technique
                // swing sets mine. That flag gates both the AddHitPoint recording and the postfix.
                mine = (__instance.m_character == Player.m_localPlayer) && Is(__instance);
                met = false;
                nearest = float.MaxValue;
                metWhat = null;
            }

            private static void Postfix(Attack __instance)
            {
                if (!mine) return;
                mine = false;
                var p = __instance.m_character as Player;
                if (p == null) return;
                try
                {
                    Character target = null;
                    // The first hostile in Blasts.Struck, if any, becomes the target.
                    foreach (var c in Blasts.Struck)
                    {
                        if ((c != null) && HitBuilder.Hostile(p, c)) { target = c; break; }
                    }
                    // With no hostile hit, a swing whose nearest touched object has no Heightmap
                    // on it or a parent counts as mining and raises nothing. Touching the ground,
                    // or touching nothing at all, still raises spikes.
                    if ((target == null) && met && (metWhat != null)
                        && (metWhat.GetComponent<Heightmap>() == null)
                        && (metWhat.GetComponentInParent<Heightmap>() == null))
                    {
                        Mined++;
                        return;
                    }
                    var fwd = HandSkills.Aim(p);
                    if (target != null)
                    {
                        var d = target.transform.position - p.transform.position;
                        d.y = 0f;
                        // The line turns toward the target on the ground plane. If the target is
                        // almost straight above or below, the aim is kept instead.
                        if (d.sqrMagnitude > 0.0001f) fwd = d.normalized;
                    }
                    p.StartCoroutine(Raise(p, __instance, fwd));
                }
                catch (Exception e) { Guard.Report("rock spikes", e); }
            }

            /// <summary>
            /// The finalizer clears mine even when the original method throws, so a failed swing
            /// cannot leave later hit points being recorded.
            /// </summary>
            private static void Finalizer() => mine = false;

            // The nearest object the swing touched that is neither a character nor
            // a created target.
            [HarmonyPatch(typeof(Attack), nameof(Attack.AddHitPoint))]
            private static class Point
            {
                private static void Prefix(GameObject go, Collider collider, Vector3 point, float distance)
                {
                    // Only a closer object replaces the recorded one, so once the swing is done,
                    // metWhat is the nearest.
                    if (!mine || (go == null) || (distance >= nearest)) return;
                    if ((go.GetComponent<Character>() != null) || (go.GetComponentInParent<CreatedTarget>() != null))
                        return;
                    nearest = distance;
                    met = true;
                    metWhat = go;
                }
            }
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        private static class Register
        {
            /// <summary>
            /// The provider is registered each time ObjectDB wakes.
            /// </summary>
            private static void Postfix() => AltAttacks.Add(Provider, true);
        }
    }
}
