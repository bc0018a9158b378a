/*
 * Decides which items count as farm crops and carries ailment bonuses on each hit. CropItems scans
 * the current ZNetScene's prefabs lazily, once per scene instance, whenever Is or All is called.
 * CrossAilments keeps a grid of bonuses for each HitData in a weak table. Capture, Add, AddMore
 * and Put fill the grid, and the Read methods consume it. Harmony postfixes on HitData's
 * Serialize, Deserialize and Clone keep the grid with the hit when it is sent or copied.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class CropItems
    {
        /// <summary>
        /// These names are seeded into the membership set only. All lists them only if the scan
        /// also finds them.
        /// </summary>
        private static readonly HashSet<string> Known = new HashSet<string>(StringComparer.Ordinal)
        {
            // Farmable food, counted even before this scan finds its plant.
            "Carrot", "Turnip", "Onion", "Barley", "Flax",
            "CarrotSeeds", "TurnipSeeds", "OnionSeeds",

            "JotunPuffs", "Magecap", "Fiddleheadfern", "Vineberry", "SmokePuff",
        };

        /// <summary>
        /// This set only ever grows and is never cleared, so names found in an earlier scene still
        /// answer true in Is after the scene changes.
        /// </summary>
        private static readonly HashSet<string> all = new HashSet<string>(Known, StringComparer.Ordinal);
        /// <summary>
        /// This is compared by reference, so a new ZNetScene instance triggers a fresh scan.
        /// </summary>
        private static ZNetScene scanned;

        /// <summary>
        /// The ordered list behind All. It has no duplicates and is rebuilt from empty on every
        /// scan.
        /// </summary>
        private static readonly List<string> stacked = new List<string>();

        public static bool Is(string prefabName)
        {
            Scan();
            // A null name is never a crop. Before any scene exists, only the seeded names answer
            // true.
            return prefabName != null && all.Contains(prefabName);
        }

        /// <summary>
        /// The crop items found by the scan, read once per scene.
        /// </summary>
        public static IEnumerable<string> All
        {
            get { Scan(); return stacked; }
        }

        private static void Scan()
        {
            ZNetScene current = ZNetScene.instance;
            // A missing or empty prefab list does not set scanned, so the scan is retried on the
            // next call instead of being skipped for that scene.
            if (current == null || current == scanned ||
                current.m_prefabs == null || current.m_prefabs.Count == 0) return;
            scanned = current;
            stacked.Clear();

            // The plants themselves first. Everything below only counts once a field holds them.
            var grown = new HashSet<string>(StringComparer.Ordinal);
            foreach (GameObject go in current.m_prefabs)
            {
                var plant = go != null ? go.GetComponent<Plant>() : null;
                // Only plants that need cultivated ground count, which leaves out plants that
                // don't need a field.
                if (plant?.m_grownPrefabs == null || !plant.m_needCultivatedGround) continue;
                foreach (GameObject crop in plant.m_grownPrefabs)
                {
                    // Grown prefabs are only noted here, not added. The second pass decides which
                    // of them yield a crop item.
                    if (crop != null) grown.Add(Utils.GetPrefabName(crop));
                }
                // What the plant costs to place is its seed.
                var piece = go.GetComponent<Piece>();
                if (piece?.m_resources == null) continue;
                foreach (Piece.Requirement r in piece.m_resources)
                {
                    // Every requirement item is added, so a plant with several costs contributes
                    // all of them.
                    if (r?.m_resItem != null) Add(Utils.GetPrefabName(r.m_resItem.gameObject));
                }
            }
            // This is a separate pass because grown must be complete before pickables are checked,
            // and prefabs come in no fixed order.
            foreach (GameObject go in current.m_prefabs)
            {
                var pickable = go != null ? go.GetComponent<Pickable>() : null;
                if (pickable?.m_itemPrefab == null) continue;
                // The pickable must be something a cultivated plant grows into. What gets added is
                // the item it drops, not the pickable's own name.
                if (!grown.Contains(Utils.GetPrefabName(go))) continue;
                // Respawning pickables are wild growth, not a field's harvest.
                if (pickable.m_respawnTimeMinutes > 0f) continue;
                Add(Utils.GetPrefabName(pickable.m_itemPrefab));
            }
        }

        private static void Add(string n)
        {
            // Null or empty names are ignored. The set tolerates duplicates, and the list checks
            // for them itself.
            if (string.IsNullOrEmpty(n)) return;
            all.Add(n);
            if (!stacked.Contains(n)) stacked.Add(n);
        }
    }

    /// <summary>
    /// The ailment amounts a hit generates are carried on the hit itself, kept across clones of the hit
    /// and written as a trailer after the hit's own fields when it is sent.
    /// </summary>
    public static class CrossAilments
    {
        /// <summary>
        /// The position of each kind here is its column, k, in every payload row.
        /// </summary>
        public static readonly Subject[] Kinds = { Subject.Bleeding, Subject.Poisoning, Subject.Burning, Subject.Chill, Subject.Shock };
        /// <summary>
        /// Their order gives rows 0, 1 and 2. Rows 3 to 5 are the constants below.
        /// </summary>
        public static readonly Stat[] Stats = { Stat.AilmentBuildPct, Stat.AilmentDamagePct, Stat.AilmentDurationPct };

        /// <summary>
        /// A marker written before the trailer, which ReadTrailer checks to tell a trailer from
        /// whatever follows a hit.
        /// </summary>
        private const int Tag = 0x50434132;
        private const int Rows = 6;
        private const int FlatBuild = 3;
        private const int MoreBuild = 4;
        private const int Effect = 5;

        /// <summary>
        /// The weak table lets each payload live exactly as long as its HitData, with no cleanup.
        /// Its Add throws if the key already has an entry, which is why several places remove an
        /// entry before adding one.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, Payload> payloads = new ConditionalWeakTable<HitData, Payload>();

        /// <summary>
        /// A flat grid indexed as row * Kinds.Length + k. For example, Burning (k 2) in the damage
        /// row (1) is slot 1 * 5 + 2 = 7.
        /// </summary>
        private sealed class Payload { public readonly float[] V = new float[Kinds.Length * Rows]; }

        private static int Index(Stat stat, Subject kind)
        {
            int k = Array.IndexOf(Kinds, kind);
            // Only the three plain stats and AilmentEffectPct map to a row. The flat and more rows
            // are reached only through ReadFlat, ReadMore, AddMore and Put.
            int row = stat == Stat.AilmentEffectPct ? Effect : Array.IndexOf(Stats, stat);
            return k >= 0 && row >= 0 ? row * Kinds.Length + k : -1;
        }

        public static float Read(HitData hit, Stat stat, Subject kind)
        {
            int i = Index(stat, kind);
            Payload p;
            // With no payload the answer is 0, which leaves an additive bonus unchanged.
            if (i < 0 || hit == null || !payloads.TryGetValue(hit, out p)) return 0f;
            return p.V[i];
        }

        public static float ReadMore(HitData hit, Subject kind)
        {
            int k = Array.IndexOf(Kinds, kind);
            Payload p;
            if (k < 0 || hit == null || !payloads.TryGetValue(hit, out p)) return 1f;
            // The more row stores the factor minus one, so an empty slot means ×1. For example, a
            // stored 0.5 reads as 1.5, and a stored -1.4 is clamped to 0.
            return Mathf.Max(0f, 1f + p.V[MoreBuild * Kinds.Length + k]);
        }

        public static float ReadFlat(HitData hit, Subject kind)
        {
            int k = Array.IndexOf(Kinds, kind);
            Payload p;
            if (k < 0 || hit == null || !payloads.TryGetValue(hit, out p)) return 0f;
            return p.V[FlatBuild * Kinds.Length + k];
        }

        // The damage types an ailment counts as, so a bonus to its type reaches it too.
        private static void TypeOf(ref Subjects s, Subject kind)
        {
            // Adds the kind's damage types to the caller's context through the ref parameter. A
            // kind not listed adds nothing.
            switch (kind)
            {
                case Subject.Bleeding: s.Add(Subject.Slashing); s.Add(Subject.Physical); return;
                case Subject.Poisoning: s.Add(Subject.Poison); return;
                case Subject.Burning: s.Add(Subject.Fire); s.Add(Subject.Elemental); return;
                case Subject.Chill: s.Add(Subject.Frost); s.Add(Subject.Elemental); return;
                case Subject.Shock: s.Add(Subject.Lightning); s.Add(Subject.Elemental); return;
            }
        }

        // The terms the ailment's own code already reads, left out here so none is counted twice.
        private static Subjects[] OwnerReads(Stat stat, Subject kind)
        {
            // The ailment's own term is left out for every stat. Build and damage also drop the
            // extra combinations listed below.
            var reads = new List<Subjects> { Subjects.Of(new[] { kind }).Slotted() };
            if (stat == Stat.AilmentBuildPct)
            {
                reads.Add(Subjects.Of(new[] { Subject.Shock, Subject.VsWet }).Slotted());
                reads.Add(Subjects.Of(new[] { Subject.Chill, Subject.VsWet }).Slotted());
                reads.Add(Subjects.Of(new[] { Subject.Ailment, Subject.VsSneak }).Slotted());
                reads.Add(Subjects.Of(new[] { Subject.Bleeding, Subject.VsLowLife }).Slotted());
                reads.Add(Subjects.Of(new[] { Subject.Poisoning, Subject.Knives }).Slotted());
            }
            else if (stat == Stat.AilmentDamagePct)
            {
                reads.Add(Subjects.Of(new[] { Subject.Poisoning, Subject.VsLowLife }).Slotted());
                reads.Add(Subjects.Of(new[] { Subject.Burning, Subject.VsLowLife }).Slotted());
                reads.Add(Subjects.Of(new[] { Subject.VsMoving }).Slotted());
                reads.Add(Subjects.Of(new[] { Subject.Bleeding, Subject.VsMoving }).Slotted());
            }
            return reads.ToArray();
        }

        public static float MoreFor(Subjects ctx, Subject kind, StatSet s)
        {
            // With no stat set there is no share, so 0 is stored, meaning ×1.
            if (s == null) return 0f;
            Subjects c = ctx;
            c.Add(kind);
            TypeOf(ref c, kind);
            return s.MoreShare(Stat.AilmentBuildPct, HitContext.Except(c, OwnerReads(Stat.AilmentBuildPct, kind)));
        }

        public static void Capture(Character target, HitData hit, StatSet s, Subjects against)
        {
            // No payload is made for hits that Combat.Echo.Is reports, and any payload they
            // already carry is kept.
            if (hit == null || s == null || Combat.Echo.Is(hit)) return;
            Payload p = null;
            // Created on the first nonzero value only. It replaces any earlier payload rather than
            // adding to it, and if every value is zero the hit's existing payload is left alone.
            Payload Fresh()
            {
                if (p == null)
                {
                    payloads.Remove(hit);
                    p = new Payload();
                    payloads.Add(hit, p);
                }
                return p;
            }

            Subjects ctx = HitContext.Of(hit);
            ctx.AddAll(against);

            // The three plain rows, then the flat build row.
            for (int row = 0; row <= FlatBuild; row++)
            {
                for (int k = 0; k < Kinds.Length; k++)
                {
                    Subjects c = ctx;
                    c.Add(Kinds[k]);
                    TypeOf(ref c, Kinds[k]);
                    Stat stat = row == FlatBuild ? Stat.AilmentBuildPct : Stats[row];
                    Subjects read = HitContext.Except(c, OwnerReads(stat, Kinds[k]));
                    // The flat row takes only the flat part of the build stat. The build row uses
                    // Total, while damage and duration use Get.
                    float v = row == FlatBuild ? s.Flat(stat, read)
                        : stat == Stat.AilmentBuildPct ? s.Total(stat, read) : s.Get(stat, read);
                    if (v != 0f) Fresh().V[row * Kinds.Length + k] = v;
                }
            }

            for (int k = 0; k < Kinds.Length; k++)
            {
                Subjects c = ctx;
                c.Add(Kinds[k]);
                TypeOf(ref c, Kinds[k]);
                // The effect row leaves out only the ailment's own term, not the OwnerReads lists.
                float v = s.Get(Stat.AilmentEffectPct, HitContext.Except(c, new[] { Subjects.Of(new[] { Kinds[k] }).Slotted() }));
                if (v != 0f && !float.IsNaN(v) && !float.IsInfinity(v)) Fresh().V[Effect * Kinds.Length + k] = v;
            }

            for (int k = 0; k < Kinds.Length; k++)
            {
                float v = MoreFor(ctx, Kinds[k], s);
                if (v != 0f && !float.IsNaN(v) && !float.IsInfinity(v)) Fresh().V[MoreBuild * Kinds.Length + k] = v;
            }
        }

        public static void Add(HitData hit, Stat stat, Subject kind, float v)
        {
            int i = Index(stat, kind);
            // Index accepts only rows 0, 1, 2 and 5. Zero and non-finite amounts are dropped so
            // they never create a payload.
            if (i < 0 || hit == null || v == 0f || float.IsNaN(v) || float.IsInfinity(v)) return;
            Payload p;
            if (!payloads.TryGetValue(hit, out p)) { p = new Payload(); payloads.Add(hit, p); }
            p.V[i] += v;
        }

        public static void AddMore(HitData hit, Subject kind, float factor)
        {
            int k = Array.IndexOf(Kinds, kind);
            // A factor of about 1 changes nothing, so it is skipped without creating a payload.
            if (k < 0 || hit == null || float.IsNaN(factor) || float.IsInfinity(factor) || Mathf.Approximately(factor, 1f)) return;
            Payload p;
            if (!payloads.TryGetValue(hit, out p)) { p = new Payload(); payloads.Add(hit, p); }
            int i = MoreBuild * Kinds.Length + k;
            // Factors multiply. For example, a stored 0.2 (×1.2) with a factor of 1.5 gives 1.2 *
            // 1.5 - 1 = 0.8, which ReadMore returns as 1.8. A negative factor is clamped to 0,
            // which stores -1.
            p.V[i] = (1f + p.V[i]) * Mathf.Max(0f, factor) - 1f;
        }

        public static float[] Values(HitData hit)
        {
            Payload p;
            if (hit == null || !payloads.TryGetValue(hit, out p)) return null;
            // Returns a copy, so a caller cannot change the live payload, or null if the hit has
            // none.
            return (float[])p.V.Clone();
        }

        public static void Put(HitData h, float[] v)
        {
            // The length must be a whole number of rows, up to all six. A shorter array fills only
            // the leading rows.
            if (h == null || v == null || v.Length % Kinds.Length != 0 || v.Length > Kinds.Length * Rows) return;
            Payload p;
            if (!payloads.TryGetValue(h, out p)) { p = new Payload(); payloads.Add(h, p); }
            // Values are added to any existing payload; the more row multiplies as factors.
            for (int i = 0; i < v.Length; i++) p.V[i] = i / Kinds.Length == MoreBuild ? (1f + p.V[i]) * (1f + v[i]) - 1f : p.V[i] + v[i];
        }

        public static void Write(HitData h, ZPackage pkg)
        {
            Payload p;
            if (h == null || !payloads.TryGetValue(h, out p)) return;
            int live = 0;
            foreach (float f in p.V) { if (f != 0) live++; }
            // A hit without bonuses writes nothing, so its serialized form is unchanged.
            if (live == 0) return;
            pkg.Write(Tag);
            pkg.Write(live);
            // The encoding is sparse: the tag, the count, then an index and a value for each
            // nonzero slot.
            for (int i = 0; i < p.V.Length; i++)
                if (p.V[i] != 0) { pkg.Write(i); pkg.Write(p.V[i]); }
        }

        public static void ReadTrailer(HitData h, ZPackage pkg)
        {
            // Cleared first, so a reused HitData never keeps values from an earlier hit.
            payloads.Remove(h);
            int start = pkg.GetPos();
            // Fewer than 8 bytes left is too little for the tag and the count together.
            if (pkg.Size() - start < 8) return;
            // Rewinds on a mismatch so that the bytes after the hit are left for whatever reads
            // them next.
            if (pkg.ReadInt() != Tag) { pkg.SetPos(start); return; }
            int live = pkg.ReadInt();
            if (live < 0 || live > Kinds.Length * Rows) return;
            Payload p = new Payload();
            for (int i = 0; i < live; i++)
            {
                int k = pkg.ReadInt();
                float f = pkg.ReadSingle();
                // Out-of-range indices and non-finite values are still read, keeping the stream
                // aligned, but they are not stored.
                if (k >= 0 && k < p.V.Length && !float.IsNaN(f) && !float.IsInfinity(f)) p.V[k] = f;
            }
            payloads.Add(h, p);
        }

        [HarmonyPatch(typeof(HitData), "Serialize")]
        private static class Serialize
        {
            /// <summary>
            /// Low priority runs this after postfixes of normal priority, so the trailer goes after
            /// any fields they add. The Deserialize postfix matches that order.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(HitData __instance, ZPackage pkg)
            {
                Write(__instance, pkg);
            }
        }

        [HarmonyPatch(typeof(HitData), "Deserialize")]
        private static class Deserialize
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(HitData __instance, ZPackage pkg)
            {
                ReadTrailer(__instance, pkg);
            }
        }

        [HarmonyPatch(typeof(HitData), "Clone")]
        private static class Clone
        {
            private static void Postfix(HitData __instance, HitData __result)
            {
                Payload p;
                // If the original has no payload, the clone is left as it is.
                if (__result == null || !payloads.TryGetValue(__instance, out p)) return;
                Payload copy = new Payload();
                // The clone gets its own array, so later changes to either hit do not reach the
                // other.
                Array.Copy(p.V, copy.V, p.V.Length);
                payloads.Remove(__result);
                payloads.Add(__result, copy);
            }
        }
    }
}
