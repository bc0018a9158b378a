/*
 * Keeps a small per-hit payload beside each HitData in a weak table: whether a non-critical hit is
 * barred from afflicting, a damage-over-time factor, and crit-scaled build-up, damage and effect
 * bonuses for elemental ailments. Capture fills the payload once the critical is decided,
 * NonCritical can force the block, and every reader returns a neutral value when no payload
 * exists. The payload is appended to the hit's serialized package after other trailers, read back
 * and sanitized on deserialize, and copied to each clone as its own object.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using SoftReferenceableAssets;
using Object = UnityEngine.Object;
using BepInEx.Configuration;

namespace PassiveTree
{
    /// <summary>
    /// Crit-linked ailments: a per-hit payload of what the critical strike adds to
    /// ailment build-up, damage and effect, whether a non-crit is blocked from
    /// afflicting, and the damage-over-time factor. The payload rides the hit's
    /// serialized form and its clones.
    /// </summary>
    public static class CritAilments
    {
        private sealed class Payload
        {
            /// <summary>
            /// True stops a non-critical hit from afflicting.
            /// </summary>
            public bool Blocked;
            /// <summary>
            /// 1 means the damage-over-time factor leaves damage unchanged.
            /// </summary>
            public float Dot = 1f;
            public float Build, Burn, Effect;
            /// <summary>
            /// A shallow copy is enough, since every field is a value.
            /// </summary>
            public Payload Copy() => (Payload)MemberwiseClone();
        }
        /// <summary>
        /// The weak table lets a payload disappear along with its hit, without any explicit
        /// cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, Payload> payloads = new();

        /// <summary>
        /// Stats are read under the Elemental subject; a null set reads 0.
        /// </summary>
        private static float Row(StatSet s, Stat k) => s?.Get(k, Subjects.Of(Subject.Elemental)) ?? 0f;

        /// <summary>Whether the stats link an ailment to the crit at all.</summary>
        public static bool WantsRoll(StatSet s)
            => s != null && (Row(s, Stat.AilmentBuildByCritMulti) > 0f
                             || Row(s, Stat.AilmentDamageByCritChance) > 0f
                             || Row(s, Stat.AilmentEffectByCritChance) > 0f);

        /// <summary>The common math: build-up scales with the crit multiplier, ailment damage and effect with the crit chance. Chance is clamped to 0..1, the multiplier to 0..100.</summary>
        public static void Affliction(StatSet s, float chance, float multiplier, out float build, out float burn, out float effect)
        {
            // A NaN chance counts as 0 and a NaN multiplier as 1 before clamping.
            chance = Mathf.Clamp01(float.IsNaN(chance) ? 0f : chance);
            multiplier = Mathf.Clamp(float.IsNaN(multiplier) ? 1f : multiplier, 0f, 100f);
            // Example: a build row of 0.1 with multiplier 2.5 gives 0.25, and a damage row of 0.2
            // at chance 0.4 gives 0.08.
            build = Row(s, Stat.AilmentBuildByCritMulti) * multiplier;
            burn = Row(s, Stat.AilmentDamageByCritChance) * chance;
            effect = Row(s, Stat.AilmentEffectByCritChance) * chance;
        }

        /// <summary>Whether an ailment is one of the elemental ones the build-up applies to.</summary>
        private static bool Elemental(Subject ail)
            => ail == Subject.Burning || ail == Subject.Chill || ail == Subject.Shock;

        /// <summary>
        /// Only burning, chill and shock get the build-up bonus; other ailments read 0.
        /// </summary>
        public static float BuildInc(HitData hit, Subject ail)
            => Elemental(ail) && hit is not null && payloads.TryGetValue(hit, out var p) ? p.Build : 0f;

        /// <summary>Test seam: load a payload the way Capture does.</summary>
        public static void TestSet(HitData hit, float build, float burn, float effect)
        { payloads.Remove(hit); payloads.Add(hit, new Payload { Build = build, Burn = burn, Effect = effect }); }
        /// <summary>
        /// With no payload, the damage and effect bonuses read 0.
        /// </summary>
        public static float BurnInc(HitData hit) => hit is not null && payloads.TryGetValue(hit, out var p) ? p.Burn : 0f;
        public static float EffectInc(HitData hit) => hit is not null && payloads.TryGetValue(hit, out var p) ? p.Effect : 0f;

        /// <summary>The shared rule: a crit-only chance blocks a non-crit, and a crit
        /// turns its multiplier into the damage-over-time factor when asked to.</summary>
        public static void Rule(bool asDot, bool onlyCrits, bool crit, float critMultiplier,
            out bool blocked, out float dot)
        {
            blocked = onlyCrits && !crit;
            // Example: asDot on a crit with multiplier 2.5 gives a factor of 2.5; a non-crit, or a
            // NaN or infinite multiplier, gives 1, and a negative one gives 0.
            dot = asDot & crit && !float.IsNaN(critMultiplier) && !float.IsInfinity(critMultiplier)
                ? Mathf.Max(0f, critMultiplier)
                : 1f;
        }

        /// <summary>Writes the payload the stats call for - once per hit, where the
        /// critical is already decided.</summary>
        public static void Capture(HitData hit, StatSet s)
        {
            if (hit is null) return;

            payloads.Remove(hit); // payloads are transient, but the weak table is static
            if (s is null) return;

            bool asDot = s.Has(Stat.CritMultiplierAsDot), only = s.Has(Stat.OnlyCritsAfflict), aff = WantsRoll(s);
            // Stats that link nothing to the crit leave the hit with no payload.
            if (!asDot && !only && !aff) return;
            bool crit = CriticalHits.CritOf(hit, out var cm);
            Rule(asDot, only, crit, cm, out var blocked, out var dot);
            float build = 0f, burn = 0f, effect = 0f;
            // The crit chance and multiplier come from the hit's recorded roll and are used only
            // when an ailment stat is present.
            if (aff) { CriticalHits.RollOf(hit, out var c, out var m); Affliction(s, c, m, out build, out burn, out effect); }
            if (!blocked && dot == 1f && build == 0f && burn == 0f && effect == 0f) return; // nothing this link does reaches the ailments
            payloads.Add(hit, new Payload { Blocked = blocked, Dot = dot, Build = build, Burn = burn, Effect = effect });
            // Only hits that carry a bonus are counted; a block or dot factor alone is not.
            if (build > 0f || burn > 0f || effect > 0f) Link.Count("asc.seeress.affliction", 1);
        }

        /// <summary>Marks a hit as not critical for a crit-only afflicter: the payload is kept, only blocked.</summary>
        public static void NonCritical(HitData hit, StatSet s)
        {
            if (hit is null || s is null || !s.Has(Stat.OnlyCritsAfflict)) return;
            // ConditionalWeakTable.Add throws when the key is already present, so the old entry is
            // read, removed, then replaced by a copy.
            payloads.TryGetValue(hit, out var p); payloads.Remove(hit);
            var q = p != null ? p.Copy() : new Payload();
            // Values already captured are kept, and only the block flag is set.
            q.Blocked = true; payloads.Add(hit, q);
        }

        /// <summary>
        /// A hit without a payload is never blocked.
        /// </summary>
        public static bool Blocked(HitData hit) => hit is not null && payloads.TryGetValue(hit, out var p) && p.Blocked;
        public static float DotFactor(HitData hit) => hit is not null && payloads.TryGetValue(hit, out var p) ? p.Dot : 1f;

        // A fifth word says ailment chance follows: older readers consume the first four and ignore Tag4.
        const int Tag = 1346584883, Tag4 = Tag + 1;
        /// <summary>
        /// Layout: tag, block flag and dot factor make 12 bytes; Tag4 adds build, burn and effect
        /// for 24.
        /// </summary>
        public static void Write(HitData hit, ZPackage pkg)
        {
            if (hit is null || !payloads.TryGetValue(hit, out var p)) return;
            // The shorter Tag form is written when all three bonuses are zero.
            bool has = p.Build != 0 || p.Burn != 0 || p.Effect != 0;
            pkg.Write(has ? Tag4 : Tag); pkg.Write(p.Blocked ? 1 : 0); pkg.Write(p.Dot);
            if (has) { pkg.Write(p.Build); pkg.Write(p.Burn); pkg.Write(p.Effect); }
        }

        // SetPos on failure: a trailer that is not ours is left for the next reader.
        public static void ReadTrailer(HitData hit, ZPackage pkg)
        {
            // Bonuses are clamped to -10..100, and NaN or infinite values become 0.
            float Sane(float v) => float.IsNaN(v) || float.IsInfinity(v) ? 0f : Mathf.Clamp(v, -10f, 100f);
            // A payload left from any earlier use of this hit is dropped before reading.
            payloads.Remove(hit);
            int before = pkg.GetPos();
            // Fewer than 12 bytes left cannot hold even the short form.
            if (pkg.Size() - before < 12) return;
            int tag = pkg.ReadInt();
            // An unknown tag, or a Tag4 without 24 bytes, restores the position and adds no
            // payload.
            if (tag != Tag && tag != Tag4 || tag == Tag4 && pkg.Size() - before < 24) { pkg.SetPos(before); return; }
            bool blocked = pkg.ReadInt() != 0;
            float dot = pkg.ReadSingle();
            // A bad or negative dot factor falls back to 1, and it is capped at 1000.
            if (float.IsNaN(dot) || float.IsInfinity(dot) || dot < 0f) dot = 1f;
            var p = new Payload { Blocked = blocked, Dot = Mathf.Min(dot, 1000f) };
            if (tag == Tag4) { p.Build = Sane(pkg.ReadSingle()); p.Burn = Sane(pkg.ReadSingle()); p.Effect = Sane(pkg.ReadSingle()); }
            payloads.Add(hit, p);
        }

        [HarmonyPatch(typeof(HitData), nameof(HitData.Serialize))]
        private static class Serialize
        {
            /// <summary>
            /// Very low priority makes this postfix run after the others, so its trailer ends up
            /// last in the package.
            /// </summary>
            [HarmonyPriority(Priority.VeryLow)] // append after the crit and DoT trailers
            private static void Postfix(HitData __instance, ZPackage pkg) => Write(__instance, pkg);
        }

        [HarmonyPatch(typeof(HitData), nameof(HitData.Deserialize))]
        private static class Deserialize
        {
            /// <summary>
            /// Very low priority makes this read run last, so it meets its trailer after the others
            /// have consumed theirs.
            /// </summary>
            [HarmonyPriority(Priority.VeryLow)] // must read its trailer last too
            private static void Postfix(HitData __instance, ZPackage pkg) => ReadTrailer(__instance, pkg);
        }

        [HarmonyPatch(typeof(HitData), nameof(HitData.Clone))]
        private static class Clone
        {
            private static void Postfix(HitData __instance, HitData __result)
            {
                // A hit without a payload is cloned without one.
                if (__result is null || !payloads.TryGetValue(__instance, out var p)) return; // the clone gets its own copy of the payload
                // The clone's entry is removed first because Add throws when a key is already
                // present.
                payloads.Remove(__result);
                payloads.Add(__result, p.Copy());
            }
        }
    }
}
