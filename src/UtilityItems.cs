/*
 * Each getter returns a range factor for the local player, taken from the tree's RangePct for the
 * item's subject and cached for half a second in its own pair of fields. The finder prefix
 * replaces SE_Finder's update whenever the factor differs from 1 and scales each beacon's range,
 * both when picking a beacon and when timing its pings. The wisp postfix scales the owner's force
 * field from the prefab's range and writes the result to the ball's ZDO. When the mist gathers its
 * force fields, the range from the ZDO is copied onto each wisp this machine does not own.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using static PassiveTree.Progress;

namespace PassiveTree
{
    // the tree's range stats applied to the finder's beacon search and the wisp's clearing radius.
    public static class UtilityItems
    {
        /// <summary>
        /// Cached factor and next refresh time for each item. The factors start at 1 and the times
        /// at 0, so the first call always computes.
        /// </summary>
        static float finderK = 1f, finderNext, wispK = 1f, wispNext;

        public static float FinderRange(Character c) => Factor(c, Subject.Finder, ref finderK, ref finderNext);
        public static float WispRadius(Character c) => Factor(c, Subject.Demister, ref wispK, ref wispNext);

        static float Factor(Character c, Subject chip, ref float cached, ref float next)
        {
            var p = Player.m_localPlayer;
            // Other characters get 1, so their finder and wisp keep vanilla behaviour.
            if (c == null || c != p) return 1f;
            if (UnityEngine.Time.time < next) return cached;   // recomputed at most every half second, the patches below read it every frame
            next = UnityEngine.Time.time + 0.5f;
            var s = Current?.Stats;
            var k = Subjects.Of(chip).Slotted();
            // Flat percent and multiplier combine: 0.2 flat with a 1.5 multiplier gives 1.2 * 1.5
            // = 1.8. A flat of -1.5 would give -0.5, so the floor of 0.1 applies.
            cached = s == null ? 1f : Mathf.Max(0.1f, (1f + s.Get(Stat.RangePct, k)) * s.MulOf(Stat.RangePct, k));
            return cached;
        }

        // the finder's beacon search with each beacon's range multiplied.
        [HarmonyPatch(typeof(SE_Finder), nameof(SE_Finder.UpdateStatusEffect))]
        static class FinderReach
        {
            static bool Prefix(SE_Finder __instance, float dt)     // false skips vanilla, this is its body with the range multiplied
            {
                float k = FinderRange(__instance.m_character);
                // A factor near 1 runs vanilla, so the copied body below only runs when scaling
                // matters.
                if (Mathf.Approximately(k, 1f)) return true;
                var se = __instance;
                var t = se.m_character.transform;
                se.m_updateBeaconTimer += dt;
                // The beacon is chosen again only once the timer passes one second.
                if (se.m_updateBeaconTimer > 1f)
                {
                    se.m_updateBeaconTimer = 0f;
                    Beacon closest = Closest(t.position, k);
                    if (closest != se.m_beacon)
                    {
                        se.m_beacon = closest;
                        // A newly found beacon resets the ping timer and the distance. When none
                        // is found, m_beacon becomes null and the method returns below.
                        if (closest) { se.m_lastDistance = Utils.DistanceXZ(t.position, closest.transform.position); se.m_pingTimer = 0f; }
                    }
                }
                if (se.m_beacon == null) return false;
                float dist = Utils.DistanceXZ(t.position, se.m_beacon.transform.position);
                // Position inside the scaled range: 30 m from a 20 m beacon with k = 2 gives 30 /
                // 40 = 0.75. That sets the ping interval near the distant frequency and picks the
                // far effect. The 0.01 floor prevents a division by zero.
                float f = Mathf.Clamp01(dist / Mathf.Max(0.01f, se.m_beacon.m_range * k));
                se.m_pingTimer += dt;
                if (se.m_pingTimer > Mathf.Lerp(se.m_closeFrequency, se.m_distantFrequency, f))
                {
                    se.m_pingTimer = 0f;
                    (f < 0.2f ? se.m_pingEffectNear : f < 0.6f ? se.m_pingEffectMed : se.m_pingEffectFar)
                        .Create(t.position, t.rotation, t, 1f, -1, se.m_character.GetZDOID());
                    se.m_lastDistance = dist;
                }
                return false;
            }

            static Beacon Closest(Vector3 at, float k)
            {
                Beacon closest = null; float cd = float.MaxValue;
                foreach (var b in Beacon.m_instances)
                {
                    if (b == null) continue;
                    float d = Vector3.Distance(at, b.transform.position);
                    // A beacon qualifies only inside its own range times k, and the nearest one
                    // wins. This uses 3D distance, while the ping uses XZ distance.
                    if (d < b.m_range * k && d < cd) { closest = b; cd = d; }
                }
                return closest;
            }
        }

        // the wisp's clearing radius: the owner scales his force field and writes the range to the ZDO,
        // other machines adopt it from there.
        public const string WispKey = "pt.wisp.radius";

        [HarmonyPatch(typeof(SE_Demister), nameof(SE_Demister.UpdateStatusEffect))]
        static class WispOwner
        {
            static void Postfix(SE_Demister __instance)
            {
                var ball = __instance.m_ballInstance;
                var pl = __instance.m_character;
                // Only the local player's wisp is scaled here. Other wisps get their range through
                // WispSeen.
                if (ball == null || pl == null || pl != Player.m_localPlayer) return;
                var ff = ball.GetComponentInChildren<ParticleSystemForceField>(true);
                // Scaling starts from the prefab's range, so applying this every frame does not
                // compound.
                var baseFf = __instance.m_ballPrefab != null ? __instance.m_ballPrefab.GetComponentInChildren<ParticleSystemForceField>(true) : null;
                if (ff == null || baseFf == null) return;
                float target = baseFf.endRange * WispRadius(__instance.m_character);
                if (Mathf.Abs(ff.endRange - target) > 0.01f) ff.endRange = target;
                var znv = ball.GetComponent<ZNetView>();
                // Only the ZDO owner writes the range, and only when it changed by more than 0.01,
                // so the value is not resent every frame.
                if (znv != null && znv.IsValid() && znv.IsOwner() && Mathf.Abs(znv.GetZDO().GetFloat(WispKey, 0f) - target) > 0.01f) znv.GetZDO().Set(WispKey, target);
            }
        }

        [HarmonyPatch(typeof(ParticleMist), nameof(ParticleMist.GetAllForcefields))]
        static class WispSeen
        {
            static void Postfix(List<Demister> fields)
            {
                if (fields == null) return;
                foreach (var d in fields)
                {
                    if (d == null || d.m_forceField == null) continue;
                    var znv = d.GetComponentInParent<ZNetView>();
                    // Owned wisps are skipped. A wisp whose ZDO holds no value reads 0 and keeps
                    // its own range.
                    if (znv == null || !znv.IsValid() || znv.IsOwner()) continue;
                    float z = znv.GetZDO().GetFloat(WispKey, 0f);
                    if (z > 0f && Mathf.Abs(d.m_forceField.endRange - z) > 0.01f) d.m_forceField.endRange = z;
                }
            }
        }
    }
}
