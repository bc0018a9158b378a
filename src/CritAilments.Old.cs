/*
 * Attaches per-hit crit-ailment data to HitData objects through a weak table keyed by the hit.
 * Capture or NonCritical fill an entry from a StatSet, and Blocked and DotFactor read it. The
 * Harmony patches carry the entry across Clone, and across the network by appending a tagged
 * trailer after HitData's own serialized fields. A hit without an entry behaves as unblocked, with
 * a damage-over-time factor of 1.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Недуги от критов: «только криты накладывают недуги» и «множитель крита на урон со временем».
    // Данные едут хвостом за сериализованным HitData.
    public static class CritAilments
    {
        /// <summary>
        /// Marker int written first, so the reader can tell the trailer apart from other data.
        /// </summary>
        private const int Tag = 0x50434133;

        private sealed class Payload
        {
            public bool Blocked;
            public float Dot = 1f;
        }

        /// <summary>
        /// Entries disappear together with their HitData; ConditionalWeakTable.Add throws on an
        /// existing key, which is why every Add is preceded by a Remove.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, Payload> payloads = new ConditionalWeakTable<HitData, Payload>();

        /// <summary>
        /// Blocked when only crits may afflict and the hit is not a crit. The factor is the crit
        /// multiplier, floored at 0, only when the option is on, the hit crits and the multiplier
        /// is finite. E.g. with asDot on, a 2.5× crit gives 2.5 and a non-crit gives 1.
        /// </summary>
        public static void Rule(bool asDot, bool onlyCrits, bool crit, float critMultiplier, out bool blocked, out float dot)
        {
            blocked = onlyCrits && !crit;
            dot = asDot && crit && !float.IsNaN(critMultiplier) && !float.IsInfinity(critMultiplier)
                ? Mathf.Max(0f, critMultiplier)
                : 1f;
        }

        public static void Capture(HitData hit, StatSet s)
        {
            if (hit == null)
            {
                return;
            }
            // Any earlier entry for the same HitData is dropped first, so a hit with no relevant
            // stats ends up with no entry.
            payloads.Remove(hit);
            if (s == null)
            {
                return;
            }
            bool asDot = s.Has(Stat.CritMultiplierAsDot);
            bool onlyCrits = s.Has(Stat.OnlyCritsAfflict);
            if (!asDot && !onlyCrits)
            {
                return;
            }
            float multiplier;
            bool crit = CriticalHits.CritOf(hit, out multiplier);
            bool blocked;
            float dot;
            Rule(asDot, onlyCrits, crit, multiplier, out blocked, out dot);
            // The default outcome stores nothing, which keeps both the table and the trailer empty
            // for ordinary hits.
            if (!blocked && dot == 1f)
            {
                return;
            }
            payloads.Add(hit, new Payload { Blocked = blocked, Dot = dot });
        }

        /// <summary>
        /// Blocks the hit whenever the stat is present, without looking at crit state; the factor
        /// stays 1.
        /// </summary>
        public static void NonCritical(HitData hit, StatSet s)
        {
            if (hit == null || s == null || !s.Has(Stat.OnlyCritsAfflict))
            {
                return;
            }
            payloads.Remove(hit);
            payloads.Add(hit, new Payload { Blocked = true });
        }

        public static bool Blocked(HitData hit)
        {
            Payload p;
            return hit != null && payloads.TryGetValue(hit, out p) && p.Blocked;
        }

        public static float DotFactor(HitData hit)
        {
            Payload p;
            if (hit == null || !payloads.TryGetValue(hit, out p))
            {
                return 1f;
            }
            return p.Dot;
        }

        /// <summary>
        /// Appends 12 bytes (tag, blocked as an int, then the factor), and only when an entry
        /// exists.
        /// </summary>
        public static void Write(HitData hit, ZPackage pkg)
        {
            Payload p;
            if (hit == null || !payloads.TryGetValue(hit, out p))
            {
                return;
            }
            pkg.Write(Tag);
            pkg.Write(p.Blocked ? 1 : 0);
            pkg.Write(p.Dot);
        }

        /// <summary>
        /// Reads only if at least 12 bytes remain and the tag matches; on a tag mismatch it rewinds
        /// to its start position, so the package is left as it was found.
        /// </summary>
        public static void ReadTrailer(HitData hit, ZPackage pkg)
        {
            payloads.Remove(hit);
            int pos = pkg.GetPos();
            if (pkg.Size() - pos < 12)
            {
                return;
            }
            if (pkg.ReadInt() != Tag)
            {
                pkg.SetPos(pos);
                return;
            }
            bool blocked = pkg.ReadInt() != 0;
            float dot = pkg.ReadSingle();
            // The factor is cleaned up: NaN, infinite or negative becomes 1, and anything above
            // 1000 is cut to 1000.
            if (float.IsNaN(dot) || float.IsInfinity(dot) || dot < 0f)
            {
                dot = 1f;
            }
            payloads.Add(hit, new Payload { Blocked = blocked, Dot = Mathf.Min(dot, 1000f) });
        }

        [HarmonyPatch(typeof(HitData), "Serialize")]
        private static class Serialize
        {
            /// <summary>
            /// VeryLow priority runs this postfix after higher-priority ones, so the trailer comes
            /// after anything they append, and reading keeps the same order.
            /// </summary>
            [HarmonyPriority(Priority.VeryLow)]
            private static void Postfix(HitData __instance, ZPackage pkg)
            {
                Write(__instance, pkg);
            }
        }

        [HarmonyPatch(typeof(HitData), "Deserialize")]
        private static class Deserialize
        {
            [HarmonyPriority(Priority.VeryLow)]
            private static void Postfix(HitData __instance, ZPackage pkg)
            {
                ReadTrailer(__instance, pkg);
            }
        }

        [HarmonyPatch(typeof(HitData), "Clone")]
        private static class Clone
        {
            /// <summary>
            /// The clone gets its own Payload copy, so changing one hit's entry leaves the other
            /// unchanged.
            /// </summary>
            private static void Postfix(HitData __instance, HitData __result)
            {
                Payload p;
                if (__result == null || !payloads.TryGetValue(__instance, out p))
                {
                    return;
                }
                payloads.Remove(__result);
                payloads.Add(__result, new Payload { Blocked = p.Blocked, Dot = p.Dot });
            }
        }
    }
}
