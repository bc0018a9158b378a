/*
 * Keeps a payload of ailment modifiers for each HitData in a weak table. Capture fills it from a
 * stat set, Add and AddMore adjust it, and Read, ReadMore and ReadFlat return it. Values sit in
 * five rows of five ailment kinds, indexed as row times kind count plus kind position. Harmony
 * postfixes copy the payload to cloned hits and carry it over the network as a tagged trailer
 * after the hit's own serialized data.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Cross-ailment values captured per hit and carried through HitData serialization and cloning.
    public static class CrossAilments
    {
        /// <summary>
        /// Written ahead of the trailer so ReadTrailer can tell a payload apart from other bytes
        /// that may follow the hit.
        /// </summary>
        private const int Tag = 'P' << 24 | 'C' << 16 | 'A' << 8 | '2'; // trailer marker
        private const int Rows = 5;                                     // build,damage,duration,flat,more

        // rows are stat-major
        public static readonly Subject[] Kinds =
            { Subject.Bleeding, Subject.Poisoning, Subject.Burning, Subject.Chill, Subject.Shock };
        public static readonly Stat[] Stats =
            { Stat.AilmentBuildPct, Stat.AilmentDamagePct, Stat.AilmentDurationPct };
        /// <summary>
        /// Rows for flat values and multipliers, after the three percent rows of Stats; for
        /// example, flat Burning sits at 3 * 5 + 2 = 17.
        /// </summary>
        private const int FlatBuild = 3, MoreBuild = 4;
        private static int Index(Stat stat, Subject kind)
        {
            int kindIndex = Array.IndexOf(Kinds, kind), statIndex = Array.IndexOf(Stats, stat);
            // Gives -1 for a stat or kind outside the arrays; AilmentDamagePct with Burning maps
            // to 1 * 5 + 2 = 7.
            return kindIndex < 0 || statIndex < 0 ? -1 : statIndex * Kinds.Length + kindIndex;
        }
        public static float Read(HitData hit, Stat stat, Subject kind)
        {
            int index = Index(stat, kind); Payload payload;
            return index < 0 || hit == null || !payloads.TryGetValue(hit, out payload) ? 0f : payload.V[index];
        }
        public static float ReadMore(HitData hit, Subject kind)
        {
            int kindIndex = Array.IndexOf(Kinds, kind); Payload payload;
            // The multiplier row stores factor minus one, so an empty slot reads as 1, and a
            // stored -1.3 clamps to 0 rather than going negative.
            return kindIndex < 0 || hit == null || !payloads.TryGetValue(hit, out payload) ? 1f : Mathf.Max(0f, 1f + payload.V[MoreBuild * Kinds.Length + kindIndex]);
        }
        public static float ReadFlat(HitData hit, Subject kind)
        {
            int kindIndex = Array.IndexOf(Kinds, kind); Payload payload;
            return kindIndex < 0 || hit == null || !payloads.TryGetValue(hit, out payload) ? 0f : payload.V[FlatBuild * Kinds.Length + kindIndex];
        }

        // capture-time subject typing for one cross roll
        private static void TypeOf(ref Subjects s, Subject kind) // Bleeding reads Physical too
        {
            switch (kind)
            {
                case Subject.Bleeding:
                    s.Add(Subject.Slashing); s.Add(Subject.Physical); break;
                case Subject.Poisoning: s.Add(Subject.Poison); break;
                case Subject.Burning: s.Add(Subject.Fire); s.Add(Subject.Elemental); break;
                case Subject.Chill: s.Add(Subject.Frost); s.Add(Subject.Elemental); break;
                case Subject.Shock: s.Add(Subject.Lightning); s.Add(Subject.Elemental); break;
            }
        }
        private static Subjects[] OwnerReads(Stat stat, Subject kind)
        {
            // Lists the subject sets passed to HitContext.Except together with a roll's context:
            // the kind's own slot always, plus extra conditional combinations for build and
            // damage; duration gets only the first.
            List<Subjects> contexts = new List<Subjects> { Subjects.Of(kind).Slotted() };
            if (stat == Stat.AilmentBuildPct)
            {
                contexts.Add(Subjects.Of(Subject.Shock, Subject.VsWet).Slotted());
                contexts.Add(Subjects.Of(Subject.Chill, Subject.VsWet).Slotted());
                contexts.Add(Subjects.Of(Subject.Ailment, Subject.VsSneak).Slotted());
                contexts.Add(Subjects.Of(Subject.Bleeding, Subject.VsLowLife).Slotted());
                contexts.Add(Subjects.Of(Subject.Poisoning, Subject.Knives).Slotted());
            }
            else if (stat == Stat.AilmentDamagePct)
            {
                contexts.Add(Subjects.Of(Subject.Poisoning, Subject.VsLowLife).Slotted());
                contexts.Add(Subjects.Of(Subject.Burning, Subject.VsLowLife).Slotted());
                contexts.Add(Subjects.Of(Subject.VsMoving).Slotted());
                contexts.Add(Subjects.Of(Subject.Bleeding, Subject.VsMoving).Slotted());
            }
            return contexts.ToArray();
        }
        public static float MoreFor(Subjects ctx, Subject kind, StatSet s)
        {
            if (s == null) return 0f;
            // Builds the roll context from the caller's context, the ailment kind and its damage
            // types, then takes the multiplier share of the build stat.
            Subjects c = ctx; c.Add(kind); TypeOf(ref c, kind);
            return s.MoreShare(Stat.AilmentBuildPct, HitContext.Except(c, OwnerReads(Stat.AilmentBuildPct, kind)));
        }
        public static void Capture(Character target, HitData hit, StatSet s, Subjects against)
        {
            // Echo hits return early, so any payload they already carry stays as it is.
            if (hit == null || s == null || Combat.Echo.Is(hit)) return;
            Payload p = null;
            Subjects ctx = HitContext.Of(hit); ctx.AddAll(against);
            // Index 3 is not in Stats; it reuses the build stat but reads only its flat part, into
            // the flat row.
            for (int stat = 0; stat <= 3; stat++)
                for (int i = 0; i < Kinds.Length; i++)
                {
                    Subjects c = ctx; c.Add(Kinds[i]); TypeOf(ref c, Kinds[i]);
                    Stat read = stat == 3 ? Stat.AilmentBuildPct : Stats[stat];
                    Subjects ownerCtx = HitContext.Except(c, OwnerReads(read, Kinds[i]));
                    // Build reads through Total, damage and duration through Get, and the flat row
                    // through Flat.
                    float v = stat == 3 ? s.Flat(read, ownerCtx) : read == Stat.AilmentBuildPct ? s.Total(read, ownerCtx) : s.Get(read, ownerCtx);
                    if (v == 0f) continue;
                    // The payload is created at the first nonzero value and replaces any earlier
                    // one for this hit; if every value is zero, an existing payload is left alone.
                    // Remove comes before Add because ConditionalWeakTable.Add throws on an
                    // existing key.
                    if (p == null) { payloads.Remove(hit); p = new Payload(); payloads.Add(hit, p); }
                    p.V[stat * Kinds.Length + i] = v;
                }
            for (int i = 0; i < Kinds.Length; i++)
            {
                float more = MoreFor(ctx, Kinds[i], s);
                // NaN and infinite shares are dropped along with zero, so they never reach the
                // stored factor.
                if (more == 0f || float.IsNaN(more) || float.IsInfinity(more)) continue;
                if (p == null) { payloads.Remove(hit); p = new Payload(); payloads.Add(hit, p); }
                p.V[MoreBuild * Kinds.Length + i] = more;
            }
        }
        public static void Add(HitData hit, Stat stat, Subject kind, float v)
        {
            int index = Index(stat, kind);
            if (index < 0 || hit == null || v == 0f || float.IsNaN(v) || float.IsInfinity(v)) return;
            if (!payloads.TryGetValue(hit, out Payload p)) { p = new Payload(); payloads.Add(hit, p); }
            p.V[index] += v;
        }
        public static void AddMore(HitData hit, Subject kind, float factor)
        {
            int kindIndex = Array.IndexOf(Kinds, kind);
            // A factor of about 1 changes nothing and is skipped; negative factors count as 0.
            if (kindIndex < 0 || hit == null || float.IsNaN(factor) || float.IsInfinity(factor) || Mathf.Approximately(factor, 1f)) return;
            if (!payloads.TryGetValue(hit, out Payload p)) { p = new Payload(); payloads.Add(hit, p); }
            int index = MoreBuild * Kinds.Length + kindIndex;
            // Factors compose by multiplying: a stored 0.2 (x1.2) with a factor of 1.5 becomes 1.2
            // * 1.5 - 1 = 0.8.
            p.V[index] = (1f + p.V[index]) * Mathf.Max(0f, factor) - 1f;
        }
        /// <summary>
        /// Returns a copy that callers can change without touching the stored payload, or null when
        /// the hit has none.
        /// </summary>
        public static float[] Values(HitData hit) { return hit != null && payloads.TryGetValue(hit, out Payload p) ? (float[])p.V.Clone() : null; }
        public static void Put(HitData hit, float[] values)
        {
            // Arrays of any length other than 25 are ignored.
            if (hit == null || values == null || values.Length != Kinds.Length * Rows) return;
            if (!payloads.TryGetValue(hit, out Payload p)) { p = new Payload(); payloads.Add(hit, p); }
            // Incoming values are combined with any existing payload rather than replacing it:
            // flat and percent rows add, and the more row multiplies as factors.
            for (int i = 0; i < p.V.Length; i++) p.V[i] = i >= MoreBuild * Kinds.Length ? (1f + p.V[i]) * (1f + values[i]) - 1f : p.V[i] + values[i];
        }

        public static void Write(HitData hit, ZPackage pkg)
        {
            if (hit == null || !payloads.TryGetValue(hit, out Payload p)) return;
            // Only nonzero slots are sent, as index and value pairs, so a payload of all zeros
            // writes nothing after the hit.
            int count = 0; foreach (float v in p.V) if (v != 0f) count++;
            if (count == 0) return;
            pkg.Write(Tag); pkg.Write(count);
            for (int i = 0; i < p.V.Length; i++) if (p.V[i] != 0f) { pkg.Write(i); pkg.Write(p.V[i]); }
        }
        public static void ReadTrailer(HitData hit, ZPackage pkg)
        {
            // Any payload already on this hit is dropped first, so a hit read without a trailer
            // ends up with none.
            payloads.Remove(hit);
            int start = pkg.GetPos();
            // At least eight bytes, for the tag and count ints, must remain before a trailer is
            // tried.
            if (pkg.Size() - start < 8) return;
            // On a tag mismatch the read position is restored, so later readers see the stream
            // unchanged.
            if (pkg.ReadInt() != Tag) { pkg.SetPos(start); return; }
            int count = pkg.ReadInt();
            // A count outside 0 to 25 abandons the trailer without storing a payload.
            if (count < 0 || count > Kinds.Length * Rows) return;
            Payload p = new Payload();
            for (int j = 0; j < count; j++)
            {
                int i = pkg.ReadInt(); float v = pkg.ReadSingle();
                // Entries with an out-of-range index or a non-finite value are still read, which
                // keeps later pairs aligned, but they are not stored.
                if (i >= 0 && i < p.V.Length && !float.IsNaN(v) && !float.IsInfinity(v)) p.V[i] = v;
            }
            payloads.Add(hit, p);
        }
        [HarmonyPatch(typeof(HitData), "Serialize")]
        private static class Serialize
        {
            /// <summary>
            /// Low priority runs this postfix after normal-priority postfixes, so the trailer comes
            /// after anything they write.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(HitData __instance, ZPackage pkg) { Write(__instance, pkg); }
        }
        [HarmonyPatch(typeof(HitData), "Deserialize")]
        private static class Deserialize
        {
            /// <summary>
            /// Uses the same priority as the serialize postfix, so reads happen in the same order
            /// as writes.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(HitData __instance, ZPackage pkg) { ReadTrailer(__instance, pkg); }
        }
        [HarmonyPatch(typeof(HitData), "Clone")]
        private static class Clone
        {
            private static void Postfix(HitData __instance, HitData __result)
            { // a cloned hit keeps its rows
                // Copies the values into a new array so later changes to either hit stay separate;
                // any payload the clone already had is replaced.
                if (__result == null || !payloads.TryGetValue(__instance, out Payload p)) return;
                Payload q = new Payload();
                Array.Copy(p.V, q.V, p.V.Length);
                payloads.Remove(__result); payloads.Add(__result, q);
            }
        }
        // keyed off HitData, so no payload subclass
        private static readonly ConditionalWeakTable<HitData, Payload> payloads = new ConditionalWeakTable<HitData, Payload>();
        /// <summary>
        /// Holds the 25 slots. ConditionalWeakTable drops an entry once its HitData is no longer
        /// referenced, so payloads never need explicit removal.
        /// </summary>
        private sealed class Payload { public readonly float[] V = new float[Kinds.Length * Rows]; }
    }
}
