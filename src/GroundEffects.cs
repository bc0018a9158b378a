using HarmonyLib;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    /// <summary>
    /// Living ground. A patch is a networked object: where it is, when it was born, what it is made of —
    /// those are the truth. Whether it is still there at time <t> is a FUNCTION OF TIME, never a flag.
    /// The owning peer destroys it when its clock runs out, and every peer reads the same server clock,
    /// so everyone agrees without anyone writing.
    /// </summary>
    public static class GroundEffects
    {
        // ─── persistent state — ZDO fields, nothing else is truth ───
        internal static readonly int KOwner   = "pt.gp.owner".GetStableHashCode();
        internal static readonly int KSeq     = "pt.gp.seq".GetStableHashCode();
        internal static readonly int KImpact  = "pt.gp.imp".GetStableHashCode();
        internal static readonly int KBorn    = "pt.gp.born".GetStableHashCode();
        internal static readonly int KLife    = "pt.gp.life".GetStableHashCode();
        internal static readonly int KRadius  = "pt.gp.rad".GetStableHashCode();
        internal static readonly int KSource  = "pt.gp.src".GetStableHashCode();
        internal static readonly int KCounts  = "pt.gp.lim".GetStableHashCode();
        internal static readonly int KAction  = "pt.gp.act".GetStableHashCode();
        internal static readonly int KCount   = "pt.gp.n".GetStableHashCode();
        internal const string SCreator = "pt.gp.creator";

        private static int[] Keys(string k)
        {
            int[] a = new int[MaxLayers];
            for (int i = 0; i < MaxLayers; i++) a[i] = ("pt.gp." + k + i).GetStableHashCode();
            return a;
        }

        internal static readonly int[] KType    = Keys("t");
        internal static readonly int[] KDps     = Keys("d");
        internal static readonly int[] KBuild   = Keys("b");
        internal static readonly int[] KBonus   = Keys("bb");
        internal static readonly int[] KEffect  = Keys("e");
        internal static readonly int[] KPen     = Keys("p");
        internal static readonly int[] KControl = Keys("c");
        internal static readonly int[] KAilOwner = Keys("o");
        internal static readonly int[] KInfused = Keys("inf");
        internal static readonly int[] KRef     = Keys("ref");

        // ─── bounds — an unbounded field is an FPS incident ───
        public const int   MaxLayers = 5;
        public const float MaxRadius = 12f;
        public const float MaxLife   = 60f;
        public const float MaxDps    = 1000000f;

        private const float PayEvery = 1f;
        private const float PayMin   = 0.15f;

        // Registration grid — patches are few, but cast spam must not turn containment into a scan.
        private const float CellSize = 16f;
        private static readonly List<GroundPatch> all = new List<GroundPatch>();
        private static readonly Dictionary<long, List<GroundPatch>> grid = new Dictionary<long, List<GroundPatch>>();

        // The networked patch template, built once per process and registered with the scene.
        public const string PrefabName = "PT_GroundPatch";
        private static GameObject prefab;
        private static Transform shelf;
        private static long seq;

        // Running totals of patches made and evicted.
        public static int Made;
        public static int Evicted;

        /// <summary>Every patch registered on this peer.</summary>
        public static IReadOnlyList<GroundPatch> All => all;

        /// <summary>
        /// Packs the x cell into the high 32 bits and z into the low bits; casting z to uint keeps
        /// a negative z from spreading sign bits into x.
        /// </summary>
        private static long CellKey(int x, int z) { return ((long)x << 32) ^ (uint)z; }
        /// <summary>
        /// Cells are 16 m and MaxRadius is 12 m, so any patch touching a point lies in the 3×3
        /// cells Near scans.
        /// </summary>
        private static long CellOf(Vector3 p) { return CellKey(Mathf.FloorToInt(p.x / CellSize), Mathf.FloorToInt(p.z / CellSize)); }

        internal static void Register(GroundPatch g)
        {
            all.Add(g);
            // The cell is fixed at registration; a patch is expected to stay where it was placed.
            g.Cell = CellOf(g.transform.position);
            List<GroundPatch> bucket;
            if (!grid.TryGetValue(g.Cell, out bucket)) grid[g.Cell] = bucket = new List<GroundPatch>(4);
            bucket.Add(g);
        }

        internal static void Unregister(GroundPatch g)
        {
            all.Remove(g);
            List<GroundPatch> bucket;
            if (grid.TryGetValue(g.Cell, out bucket)) bucket.Remove(g);
        }

        /// <summary>Every registered patch in the 3×3 cells around a point — the hot path's only enumeration.</summary>
        public static void Near(Vector3 at, List<GroundPatch> into)
        {
            into.Clear();
            if (all.Count == 0) return;
            int cx = Mathf.FloorToInt(at.x / CellSize), cz = Mathf.FloorToInt(at.z / CellSize);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    List<GroundPatch> bucket;
                    if (grid.TryGetValue(CellKey(cx + dx, cz + dz), out bucket)) into.AddRange(bucket);
                }
        }

        // The only clock. Server time; if there is no ZNet, the local monotonic clock — never wall time.
        public static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

        private static StatSet S => Progress.Current?.Stats;

        /// <summary>Active-patch limit: the tuned base + Flat(Limit), including Limit on GroundEffect-bearing things.</summary>
        public static int Limit(StatSet s)
        {
            // Never below one, so a mistuned base limit still allows a patch.
            int baseLimit = Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("groundfield.base-limit")));
            if (s == null) return baseLimit;
            float flat = s.Flat(Stat.Limit) + s.Flat(Stat.Limit, Subjects.Of(Subject.GroundEffect).Slotted());
            // The 0.0001 nudge keeps a stat summing to 1.9999 from flooring to 1.
            return Mathf.Max(1, baseLimit + Mathf.FloorToInt(flat + 0.0001f));
        }

        // ─── creation ───

        /// <summary>Everything a patch needs except who sent it. The reason this is ONE place: every creator
        /// passes the same shape, so no creator can invent its own timestamp rule.</summary>
        public struct Spec
        {
            public Vector3 At;
            public float Radius;
            public float Life;
            public GroundSource Source;
            public bool CountsLimit;
            public int Action;
            public long Impact;
            public GroundLayer[] Layers;
            public int LayerCount;
        }

        public static GroundPatch Create(Player owner, Spec spec)
        {
            if (owner == null || prefab == null || ZNetScene.instance == null || spec.Layers == null || spec.LayerCount <= 0) return null;
            if (spec.Radius <= 0.05f || spec.Life <= 0.05f) return null;
            long oid = owner.GetPlayerID();
            // The cap is counted AT CREATION, evicting the oldest first. Stats are read only for the local
            // player; any other owner gets the base limit.
            if (spec.CountsLimit) Evict(oid, Limit(owner == Player.m_localPlayer ? S : null) - 1);

            GameObject go = Object.Instantiate(prefab, spec.At, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            GroundPatch gp = go.GetComponent<GroundPatch>();
            // A template whose view fails to come up valid is destroyed at once, so a broken
            // object never stays registered.
            if (gp == null || gp.View == null || !gp.View.IsValid()) { Object.Destroy(go); return null; }

            var z = gp.View.GetZDO();
            double now = Now;
            z.Set(KOwner, oid);
            z.Set(SCreator, ((Character)owner).GetZDOID());
            // Sequence breaks ties when two patches share a born millisecond, so eviction order
            // stays total.
            z.Set(KSeq, seq = seq + 1);
            z.Set(KImpact, spec.Impact);
            z.Set(KAction, spec.Action);
            // Born is stored in integer milliseconds of the shared clock; every peer derives age
            // and end from it.
            z.Set(KBorn, (long)(now * 1000.0));            // born ONCE, here. Everything else is computed from this.
            z.Set(KLife, Mathf.Clamp(spec.Life, 0.1f, MaxLife));
            z.Set(KRadius, Mathf.Clamp(spec.Radius, 0.3f, MaxRadius));
            z.Set(KSource, (int)spec.Source);
            z.Set(KCounts, spec.CountsLimit);
            int n = Mathf.Min(spec.LayerCount, MaxLayers);
            z.Set(KCount, n);
            for (int i = 0; i < n; i++)
            {
                GroundLayer L = spec.Layers[i];
                z.Set(KType[i], (int)L.Type);
                z.Set(KDps[i], Mathf.Max(0f, L.Dps));
                z.Set(KBuild[i], Mathf.Max(0f, L.Build));
                z.Set(KBonus[i], L.BuildBonus);
                // An Effect of zero or less would erase the ailment, so it is stored as 1.
                z.Set(KEffect[i], L.Effect <= 0f ? 1f : L.Effect);
                z.Set(KPen[i], Mathf.Max(0f, L.Pen));
                z.Set(KControl[i], L.Control);
                z.Set(KAilOwner[i], L.AilmentOwner);
                z.Set(KInfused[i], Mathf.Clamp01(L.Infused));
                z.Set(KRef[i], Mathf.Max(0f, L.Ref));
            }
            gp.Refresh();
            Made++;
            GroundPatchRenderer.Onset(gp);
            return gp;
        }

        private static readonly List<GroundPatch> mine = new List<GroundPatch>();

        /// <summary>Destroys the oldest counting patches of an owner until only <paramref name="keep"/> remain.
        /// "Oldest" is by born-time then sequence, so two patches are never tied.</summary>
        private static void Evict(long owner, int keep)
        {
            mine.Clear();
            double now = Now;
            foreach (GroundPatch g in all)
                if (g != null && g.Refresh() && g.Counts && g.Owner == owner && g.Live(now)) mine.Add(g);
            if (mine.Count <= keep) { mine.Clear(); return; }
            // Oldest first: born time, then sequence.
            mine.Sort((a, b) => a.Born != b.Born ? a.Born.CompareTo(b.Born) : a.Seq.CompareTo(b.Seq));
            // keep is clamped at zero, so a limit of 1 evicts every live counting patch before the
            // new one is made.
            int evict = mine.Count - Mathf.Max(0, keep);
            for (int i = 0; i < evict; i++) { Remove(mine[i]); Evicted++; }
            mine.Clear();
        }

        /// <summary>Destroys a patch now. ZNetScene only lets the ZDO's owner destroy it, so ownership is
        /// claimed first.</summary>
        public static void Remove(GroundPatch g)
        {
            if (g == null || g.Gone || g.View == null || !g.View.IsValid()) return;
            // Ownership is claimed before destroying; Gone guards against a second Remove on the
            // same patch before it is gone.
            if (!g.View.IsOwner()) g.View.ClaimOwnership();
            g.Gone = true;
            ZNetScene.instance?.Destroy(g.gameObject);
        }

        /// <summary>How many live counting patches an owner has, on THIS peer's copies.</summary>
        public static int CountOf(long owner)
        {
            int n = 0; double now = Now;
            foreach (GroundPatch g in all)
                if (g != null && g.Refresh() && g.Counts && g.Owner == owner && g.Live(now)) n++;
            return n;
        }

        // ─── damage types and ailments ───
        public static DmgType DmgOf(GroundType t)
        {
            switch (t) { case GroundType.Fire: return DmgType.Fire; case GroundType.Frost: return DmgType.Frost;
                case GroundType.Lightning: return DmgType.Lightning; case GroundType.Poison: return DmgType.Poison; default: return DmgType.Slash; }
        }

        public static Subject AilmentOf(GroundType t)
        {
            switch (t) { case GroundType.Fire: return Subject.Burning; case GroundType.Frost: return Subject.Chill;
                case GroundType.Lightning: return Subject.Shock; case GroundType.Poison: return Subject.Poisoning; default: return Subject.Bleeding; }
        }

        public static AilmentGauges.Kind KindOf(GroundType t)
        {
            switch (t) { case GroundType.Fire: return AilmentGauges.Kind.Ignite; case GroundType.Frost: return AilmentGauges.Kind.Chill;
                case GroundType.Lightning: return AilmentGauges.Kind.Shock; case GroundType.Poison: return AilmentGauges.Kind.Poison; default: return AilmentGauges.Kind.Bleed; }
        }

        private static HitData.DamageType VanillaOf(GroundType t)
        {
            switch (t) { case GroundType.Fire: return HitData.DamageType.Fire; case GroundType.Frost: return HitData.DamageType.Frost;
                case GroundType.Lightning: return HitData.DamageType.Lightning; case GroundType.Poison: return HitData.DamageType.Poison; default: return HitData.DamageType.Slash; }
        }

        /// <summary>The elements a spell's damage can leave on the ground, each as its own layer.</summary>
        private static readonly GroundType[] SpellTypes =
            { GroundType.Fire, GroundType.Frost, GroundType.Lightning, GroundType.Poison };

        // The damage chip of a ground type, plus Elemental for elements and Physical for physical.
        private static Subjects TypeChips(GroundType t)
        {
            Subjects s = Subjects.Of(DamageModel.SubjectOf(DmgOf(t)));
            if (t == GroundType.Fire || t == GroundType.Frost || t == GroundType.Lightning) s.Add(Subject.Elemental);
            if (t == GroundType.Physical) s.Add(Subject.Physical);
            return s;
        }

        // ─── a spell read together: every element it does becomes a layer of one patch ───
        // What the last spell impact did with the ground, for reporting.
        public static string LastImpact = "";

        // Reused between calls; Create() copies what it needs, so handing it the same array twice is safe.
        private static readonly GroundLayer[] building = new GroundLayer[MaxLayers];
        private static readonly RaycastHit[] rays = new RaycastHit[16];
        private static int terrainLayer = -1;
        private static int supportMask;
        private const float SupportAbove = 2.5f, SupportBelow = 3f, SupportSlack = 0.6f;

        private static int SupportMask => supportMask != 0 ? supportMask :
            (supportMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"));

        /// <summary>Finds the surface a patch can lie on at a hit: the highest nearly horizontal surface at or
        /// just above the hit, else the lowest terrain above it. A hit with nothing solid there leaves no patch.</summary>
        public static bool Support(Vector3 at, out Vector3 ground)
        {
            ground = at;
            if (terrainLayer < 0) terrainLayer = LayerMask.NameToLayer("terrain");
            // One downward cast from above the hit, reaching below it.
            int n = Physics.RaycastNonAlloc(at + Vector3.up * SupportAbove, Vector3.down, rays,
                SupportAbove + SupportBelow, SupportMask, QueryTriggerInteraction.Ignore);
            // Only nearly horizontal surfaces can hold a patch.
            const float supportNormal = 0.55f;
            bool found = false, rising = false;
            float bestUnder = float.MinValue, bestOver = float.MaxValue;
            Vector3 under = at, over = at;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = rays[i];
                if (h.collider == null || h.normal.y < supportNormal) continue;
                // Rigidbodies and characters never carry a patch.
                if (h.collider.attachedRigidbody != null || h.collider.GetComponentInParent<Character>() != null) continue;
                float a = h.point.y;
                // Surfaces up to 0.6 m above the hit still count as under it, so a slight lip does
                // not push the patch onto a ledge.
                if (a <= at.y + SupportSlack)
                {
                    if (a > bestUnder) { bestUnder = a; under = h.point; found = true; }
                }
                else
                {
                    // Above the slack only terrain counts, and the lowest such terrain wins.
                    if (h.collider.gameObject.layer != terrainLayer) continue;
                    if (a < bestOver) { bestOver = a; over = h.point; rising = true; }
                }
            }
            if (found) ground = under;
            else if (rising) ground = over;
            // `found` wins over `rising`: a surface at or just above the hit is preferred to
            // higher terrain.
            return found | rising;
        }

        /// <summary>A direct construction from plain values — for ground a non-spell source creates.</summary>
        public static GroundPatch Legacy(Player owner, GroundSource source, Vector3 at, float radius, float life,
            GroundLayer[] layers, int count)
        {
            if (owner == null || count <= 0) return null;
            StatSet s = owner == Player.m_localPlayer ? S : null;
            for (int i = 0; i < count; i++)
            {
                // Control layers keep their values as given; only damaging layers get derived
                // defaults.
                if (layers[i].Control) continue;
                // A layer built without a reference strength gets one derived from its damage share.
                if (layers[i].Ref <= 0f) layers[i].Ref = layers[i].Dps / Mathf.Max(0.01f, Tunables.Of("groundfield.damage-share"));
                // A layer without buildup of its own builds at its damage rate.
                if (layers[i].Build <= 0f) layers[i].Build = layers[i].Dps;
                if (s != null && layers[i].BuildBonus == 0f) layers[i].BuildBonus = s.Get(Stat.AilmentBuildPct, Subjects.Of(AilmentOf(layers[i].Type)));
                if (layers[i].Effect <= 0f) layers[i].Effect = 1f;
            }
            return Create(owner, new Spec
            {
                At = at, Radius = radius, Life = life, Source = source, CountsLimit = false, Layers = layers, LayerCount = count,
            });
        }

        // ─── containment — a character is IN a patch, not near it ───

        /// <summary>True only for a grounded character (not swimming, not attached) inside the patch's radius,
        /// within the support band of its height, and reached by it past any cover.</summary>
        public static bool Touches(Character c, GroundPatch g)
        {
            if (c == null || g == null || !c.IsOnGround() || c.IsSwimming() || c.IsAttached()) return false;
            Vector3 p = c.transform.position, at = g.transform.position;
            float dx = p.x - at.x, dz = p.z - at.z, d2 = dx * dx + dz * dz;
            float r = g.Radius;
            if (d2 > r * r) return false;                                         // not even a rough match
            // The allowed height gap grows with distance from the centre: at 2 m out it is 0.6 +
            // 1.5 = 2.1 m.
            if (Mathf.Abs(p.y - at.y) > SupportSlack + Mathf.Sqrt(d2) * 0.75f) return false; // too far above or below the patch
            return AreaReach.Reaches(g.GetInstanceID(), at, c);                   // cover answers the contact test
        }

        private static bool Hostile(GroundPatch g, Character c)
        {
            Player p = g.OwnerPlayer();
            if (p != null) return HitBuilder.Hostile(p, c);
            // Environmental: resident enemies, but never a friendly pet, never another player.
            return !c.IsPlayer() && !c.IsTamed() && (int)c.GetFaction() != (int)Character.Faction.Players;
        }

        // ─── the per-tick contact record — one walk, every consumer reads the result ───
        private sealed class Contact
        {
            public int Mask, Control;
            public readonly GroundPatch[] Patch = new GroundPatch[MaxLayers];   // strongest HOSTILE layer per type
            public readonly int[] Layer = new int[MaxLayers];
            public readonly GroundPatch[] AnyPatch = new GroundPatch[MaxLayers]; // strongest layer per type, any source
            public readonly int[] AnyLayer = new int[MaxLayers];
            public readonly float[] Owed = new float[MaxLayers];                // accumulated, paid out on its own whole seconds
            public readonly Player[] Credit = new Player[MaxLayers];
            public float Shock;
            public Player ShockCredit;
            public float LastPaid;
            public bool Was;
            public int Step = -1;
        }

        private static readonly ConditionalWeakTable<Character, Contact> contacts = new ConditionalWeakTable<Character, Contact>();
        private static readonly List<GroundPatch> near = new List<GroundPatch>();
        private static readonly List<Character> paying = new List<Character>();
        private static int step;
        private static double lastStep;

        /// <summary>
        /// Contact is cached per character per step; the Step stamp makes repeat calls in the same
        /// step return the same record without walking again.
        /// </summary>
        private static Contact Compute(Character c, double now)
        {
            // ConditionalWeakTable lets the record, with its Owed balances, vanish together with
            // its character.
            Contact r = contacts.GetValue(c, _ => new Contact());
            // Owed, Credit, LastPaid and Was persist across steps; only the per-step selection
            // fields below are reset.
            if (r.Step == step) return r;
            r.Step = step;
            r.Mask = 0; r.Control = 0; r.Shock = 0f; r.ShockCredit = null;
            for (int i = 0; i < MaxLayers; i++) { r.Patch[i] = null; r.Layer[i] = -1; r.AnyPatch[i] = null; r.AnyLayer[i] = -1; }
            if (all.Count == 0) return r;           // the cheap answer — nothing is in play
            Near(c.transform.position, near);
            foreach (GroundPatch g in near)
            {
                if (g == null || !g.Refresh() || !g.Live(now) || !Touches(c, g)) continue;
                r.Mask |= g.TypeMask;
                bool hostile = Hostile(g, c);
                for (int i = 0; i < g.LayerCount; i++)
                {
                    GroundLayer L = g.Layers[i];
                    int ti = (int)L.Type;
                    // The any-source record reads every damaging layer, whoever made it; only hostile layers are paid.
                    if (!L.Control) { GroundPatch ap = r.AnyPatch[ti]; if (ap == null || L.Dps > ap.Layers[r.AnyLayer[ti]].Dps) { r.AnyPatch[ti] = g; r.AnyLayer[ti] = i; } }
                    if (!hostile) continue;
                    // Control layers (chill, shock) add no damage; lightning keeps the strongest
                    // shock Effect and its owner for the restamp in Apply.
                    if (L.Control)
                    {
                        r.Control |= Bit(L.Type);
                        if (L.Type == GroundType.Lightning && L.Effect > r.Shock) { r.Shock = L.Effect; r.ShockCredit = g.OwnerPlayer(); }
                        continue;
                    }
                    GroundPatch p = r.Patch[ti];
                    if (p == null || L.Dps > p.Layers[r.Layer[ti]].Dps) { r.Patch[ti] = g; r.Layer[ti] = i; }
                }
            }
            near.Clear();
            return r;
        }

        /// <summary>Per-type contact mask for a character — one walk per character per tick.</summary>
        public static int ContactMask(Character c)
        {
            if (c == null || all.Count == 0) return 0;
            Contact r;
            // A record from this step or the previous one is accepted, so mask queries between
            // steps avoid a fresh walk.
            if (contacts.TryGetValue(c, out r) && r.Step >= step - 1) return r.Mask;
            return Compute(c, Now).Mask;
        }

        // ─── how much ground matters ───

        public static int Bit(GroundType t) { return 1 << (int)t; }

        public static bool On(Character c, GroundType t) { return (ContactMask(c) & Bit(t)) != 0; }

        /// <summary>Strongest current ground of a type touching a character, optionally hostile only.</summary>
        public static float StrongestDps(Character c, GroundType t, bool hostileOnly = false)
        {
            if (c == null) return 0f;
            Contact r = Compute(c, Now);
            int i = (int)t;
            GroundPatch best = hostileOnly ? r.Patch[i] : r.AnyPatch[i];
            int li = hostileOnly ? r.Layer[i] : r.AnyLayer[i];
            return best != null ? best.Layers[li].Dps : 0f;
        }

        /// <summary>Any registered patch with a frost layer, anywhere.</summary>
        public static bool AnyChilled
        {
            get
            {
                foreach (GroundPatch g in all) if (g != null && (g.TypeMask & Bit(GroundType.Frost)) != 0) return true;
                return false;
            }
        }

        // ─── the only place damage from ground is ever paid ───

        /// <summary>Damage owed BETWEEN two instants, limited to the patch's own lifetime — a character that
        /// crossed an edge is still credited for the time it really stood in it.</summary>
        public static float Owed(float dps, double from, double to, double born, double end)
        {
            double a = Math.Max(from, born), b = Math.Min(to, end);
            return b > a ? (float)(dps * (b - a)) : 0f;
        }

        private static void Tick()
        {
            double now = Now;
            // The step interval is tunable, kept between 50 ms and 1 s.
            float gfTick = Mathf.Clamp(Tunables.Of("groundfield.tick"), 0.05f, 1f);
            if (now - lastStep < gfTick) return;
            // One step covers at most one second of the clock, so a pause is never charged.
            double from = Math.Max(lastStep, now - 1.0);
            lastStep = now;
            step++;

            // Expiry belongs to whoever owns the patch's ZDO.
            if (all.Count == 0 && paying.Count == 0) return;   // no patches and nobody still carrying a balance
            // Walks backwards because Remove destroys the object, and its unregistration can
            // shrink `all` during the loop.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                GroundPatch g = all[i];
                if (g == null || g.Gone || g.View == null || !g.View.IsValid() || !g.View.IsOwner()) continue;
                // The 0.1 s grace past End lets the final partial step still be paid before the
                // patch disappears.
                if (g.Refresh() && now >= g.End + 0.1) Remove(g);
            }

            // With no patches left, only characters still carrying a balance are visited, so their
            // leftover Owed can be paid on leaving. `who` may be `paying` itself, which is why
            // removal walks backwards.
            List<Character> who = all.Count > 0 ? Character.GetAllCharacters() : paying;
            for (int i = who.Count - 1; i >= 0; i--)
            {
                Character c = who[i];
                // A character is processed only on the peer that owns its ZDO, so each hit is
                // applied once across all peers.
                if (c == null || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner())
                {
                    if (who == paying) paying.RemoveAt(i);   // a carried balance dies with its carrier
                    continue;
                }
                Contact rec = Compute(c, now);
                Apply(c, rec, from, now);
            }
            for (int i = paying.Count - 1; i >= 0; i--) if (paying[i] == null || paying[i].IsDead()) paying.RemoveAt(i);
        }

        private static void Apply(Character c, Contact rec, double from, double now)
        {
            bool any = false;
            for (int i = 0; i < MaxLayers; i++)
            {
                GroundPatch g = rec.Patch[i];
                if (g == null) continue;
                any = true;
                GroundLayer L = g.Layers[rec.Layer[i]];
                float mult = Resist(c, L.Type, L.Pen);
                // Damage and buildup share the same clipped span and the same resistance
                // multiplier, so both stay in step with each other.
                float owed = Owed(L.Dps, from, now, g.Born, g.End) * mult;
                rec.Owed[i] += owed;
                // Credit follows the strongest hostile patch of this step; if a different owner's
                // patch wins later, the accumulated balance goes to that owner.
                rec.Credit[i] = g.OwnerPlayer();
                // The ailment half: the same span, resisted the same way, channelled into the gauge at once.
                float build = Owed(L.Build, from, now, g.Born, g.End) * mult;
                if (build > 0f)
                {
                    AilmentGauges.Channel(c, KindOf(L.Type), build, L.Build * L.Effect, L.BuildBonus, rec.Credit[i]);
                }
            }
            if (rec.Control != 0)
            {
                SEMan sm = c.GetSEMan();
                if (sm != null)
                {
                    if ((rec.Control & Bit(GroundType.Frost)) != 0) sm.AddStatusEffect(SEMan.s_statusEffectFrost, true);
                    if ((rec.Control & Bit(GroundType.Lightning)) != 0 && rec.Shock > 0f)
                    {
                        // Restamp when no shock is present, a weaker one is, or the current one is running out.
                        float dur = ShockAilment.Seconds(rec.ShockCredit, null);
                        float have, haveDur;
                        if (!ShockAilment.Strongest(c, out have, out haveDur) || have < rec.Shock || haveDur < dur * 0.5f)
                            ShockAilment.Apply(c, rec.ShockCredit, rec.Shock, dur, -1);
                    }
                }
            }

            // Payment timing uses local Time.time and not the shared clock; only the owed amounts
            // come from server time.
            float nowSec = Time.time;
            // Entering ground starts the payment clock and registers the character as carrying a balance.
            if (any && !rec.Was) { rec.LastPaid = nowSec; if (!paying.Contains(c)) paying.Add(c); }
            // Pay once a second while in contact, and once more on leaving.
            bool pay = (any && nowSec - rec.LastPaid >= PayEvery) || (!any && rec.Was);
            if (!any && rec.Was) paying.Remove(c);
            rec.Was = any;
            if (!pay) return;
            rec.LastPaid = nowSec;

            for (int i = 0; i < MaxLayers; i++)
            {
                float d = rec.Owed[i];
                // Amounts below the floor wait for the next payment, or are dropped once out of contact.
                if (d < PayMin) { if (!any) rec.Owed[i] = 0f; continue; }
                rec.Owed[i] = 0f;
                Pay(c, (GroundType)i, d, rec.Credit[i]);
                // Stops paying further types once the target dies, so a corpse never takes more
                // hits.
                if (c.IsDead()) return;
            }
        }

        private static float Resist(Character c, GroundType t, float pen)
        {
            return PenetrationMath.Multiplier(c.GetDamageModifiers().GetModifier(VanillaOf(t)), pen);
        }

        // What the last ground tick was worth, for reporting.
        public static HitData LastPaid;

        /// <summary>Pays through the game's own damage path, marked non-blockable/non-dodgeable/zero-stagger so a
        /// patch is never absorbed by a shield or dodged. The credited player becomes the attacker.</summary>
        private static void Pay(Character c, GroundType t, float amount, Player credit)
        {
            HitData hit = new HitData
            {
                m_point = c.GetCenterPoint(), m_dir = Vector3.up, m_dodgeable = false, m_blockable = false,
                m_staggerMultiplier = 0f, m_pushForce = 0f,
                m_hitType = t == GroundType.Poison ? HitData.HitType.Poisoned : (t == GroundType.Fire ? HitData.HitType.Burning : (t == GroundType.Frost ? HitData.HitType.Freezing : HitData.HitType.StatusEffect)),
            };
            switch (t)
            {
                case GroundType.Fire: hit.m_damage.m_fire = amount; break;
                case GroundType.Frost: hit.m_damage.m_frost = amount; break;
                case GroundType.Lightning: hit.m_damage.m_lightning = amount; break;
                case GroundType.Poison: hit.m_damage.m_poison = amount; break;
                default: hit.m_damage.m_slash = amount; break;
            }
            if (credit != null) hit.SetAttacker(credit);
            LastPaid = hit;
            bool bleed = t == GroundType.Physical;
            bool was = Combat.BleedTick;
            // BleedTick is restored in finally, so a throw inside ApplyDamage cannot leave it set.
            if (bleed) Combat.BleedTick = true;   // physical ground pays as a bleed tick
            try { c.ApplyDamage(hit, true, false); }
            finally { Combat.BleedTick = was; }
        }

        // ─── creation from a spell ───

        /// <summary>Builds one patch with a layer per element of the spell that its stats let leave ground, and
        /// records the outcome in LastImpact either way.</summary>
        public static GroundPatch FromSpell(Player p, Vector3 hit, HitData.DamageTypes damage, float[] sums,
            WeaponProfile weapon, int action, long impact, bool projectile = true, float[] infused = null)
        {
            LastImpact = "";
            StatSet s = p == Player.m_localPlayer ? S : null;
            if (p == null || s == null) { LastImpact = "no stats"; return null; }
            if (weapon.Combat != CombatCategory.Spell) { LastImpact = "not a spell"; return null; }
            Vector3 ground;
            if (!Support(hit, out ground)) { LastImpact = "no supporting surface"; return null; }

            Subjects fighting = Subjects.Fighting(weapon);
            fighting.Add(Subject.Cast);
            if (projectile) fighting.Add(Subject.Projectile);
            float share = Mathf.Max(0f, Tunables.Of("groundfield.damage-share"));
            float buildShare = Mathf.Max(0f, Tunables.Of("groundfield.buildup-share"));
            Subjects patchSubjects = Subjects.Of(Subject.GroundEffect, Subject.Area, Subject.Spell);
            int n = 0;
            // Per element: the hit's damage of that type, scaled by its sums and ground-effect damage modifiers.
            for (int i = 0; i < SpellTypes.Length; i++)
            {
                GroundType t = SpellTypes[i];
                DmgType dt = DmgOf(t);
                // Elements with no damage in this hit add no layer and take no slot in `building`.
                float amt = DamageModel.Get(ref damage, dt);
                if (amt <= 0f) continue;
                Subjects chips = fighting; chips.AddAll(TypeChips(t));
                // Each element needs its own CreateGround stat, so a spell may leave only some of
                // its elements behind.
                if (s.Get(Stat.CreateGround, chips) <= 0f) continue;  // this element leaves nothing behind
                Subjects damageChips = TypeChips(t); damageChips.Add(Subject.GroundEffect);
                int ix = Array.IndexOf(DamageModel.All, dt);
                float sum = sums != null && ix >= 0 && ix < sums.Length ? sums[ix] : 0f;
                float mod = s.Get(Stat.DamagePct, damageChips.Require(Subject.GroundEffect));
                // Ref holds the pre-share strength; Dps and Build are shares of it.
                float strength = amt * Effects.LayerOn(sum, mod);
                Subjects ailSubjects = Subjects.Of(Subject.GroundEffect, AilmentOf(t));
                building[n] = new GroundLayer
                {
                    Type = t,
                    Dps = share * strength * DotMultiplier.Of(s, dt, Subject.GroundEffect),
                    Build = buildShare * strength,
                    BuildBonus = s.Get(Stat.AilmentBuildPct, ailSubjects),
                    Effect = Mathf.Max(0f, 1f + s.Get(Stat.AilmentEffectPct, ailSubjects.Require(Subject.GroundEffect))),
                    Pen = Penetration.Resolve(s, damageChips).Of(VanillaOf(t)),
                    Infused = infused != null && (int)t < infused.Length ? Mathf.Clamp01(infused[(int)t]) : 0f,
                    Ref = strength,
                };
                n++;
                patchSubjects.AddAll(TypeChips(t));
            }
            // n never passes MaxLayers because SpellTypes has four entries.
            if (n == 0) { LastImpact = "no CreateGround for this spell's components"; return null; }

            Subjects field = patchSubjects; field.Add(Subject.Spell);
            float radius = s.Apply(Stat.AreaPct, Tunables.Of("groundfield.radius"), patchSubjects);
            // The owner's effect-duration factor scales the patch's life.
            float life = Tunables.Of("groundfield.duration") * EffectDuration.Factor(p, s.Get(Stat.EffectDurationPct, field.Slotted()));
            Spec spec = new Spec
            {
                At = ground, Source = GroundSource.Spell, CountsLimit = true, Action = action, Impact = impact,
                Radius = Mathf.Clamp(radius, 0.3f, MaxRadius), Life = Mathf.Clamp(life, 0.1f, MaxLife),
                Layers = building, LayerCount = n,
            };
            GroundPatch made = Create(p, spec);
            LastImpact = made != null
                ? "patch " + n + " layer(s), r " + spec.Radius.ToString("0.##") + " m, " + spec.Life.ToString("0.#") + " s"
                : "creation failed";
            return made;
        }

        // ─── hooks ───

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Scene
        {
            private static void Postfix()
            {
                try
                {
                    if (prefab == null)
                    {
                        if (shelf == null)
                        {
                            GameObject t = new GameObject("PT_Ground_Templates");
                            t.SetActive(false); Object.DontDestroyOnLoad(t); shelf = t.transform;
                        }
                        prefab = new GameObject(PrefabName);
                        prefab.transform.SetParent(shelf, false);
                        ZNetView view = prefab.AddComponent<ZNetView>();
                        // Non-persistent: patches are not saved, matching a lifetime of at most 60
                        // s.
                        view.m_persistent = false;      // a patch is transient: gone on restart
                        view.m_type = ZDO.ObjectType.Default;
                        prefab.AddComponent<GroundPatch>();
                        prefab.SetActive(true);
                    }
                    // Registration runs on every scene Awake, while the template itself is built
                    // only once per process.
                    Content.Prefab(prefab);
                }
                catch (Exception e) { Plugin.Log?.LogError("Ground effects: " + e); }
            }
        }

        /// <summary>A spell projectile deposits its patch at the contact point when it hits something that is
        /// not a character. The weapon, element sums and action come from the shot record when there is one.</summary>
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class SpellImpact
        {
            private static void Prefix(Projectile __instance, out bool __state)
            {
                // Records whether the projectile had already hit, so one projectile leaves ground
                // only on its first hit.
                __state = __instance != null && __instance.m_didHit; // already hit before this call
            }

            private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, bool __state)
            {
                if (__state || water || __instance == null || !__instance.m_didHit || collider == null) return;
                Player p = Player.m_localPlayer;
                // Only the local caster's client builds the patch, so one impact never makes a
                // patch on every peer.
                if (p == null || __instance.m_owner != p) return;   // each spell is handled by its own caster's client
                try
                {
                    GameObject hitObject = Projectile.FindHitObject(collider);
                    // Character hits leave no ground; only world surfaces do.
                    if (hitObject != null && hitObject.GetComponent<Character>() != null) return;
                    // CriticalHits recorded this shot's weapon, element sums, and releasing action when it fired.
                    WeaponProfile w; float[] sums; int action;
                    if (!CriticalHits.Shot(__instance, out w, out sums, out action)) { w = __instance.m_weapon != null ? WeaponAffixes.For(__instance.m_weapon, true) : default(WeaponProfile); }
                    ZNetView view = __instance.GetComponent<ZNetView>();
                    // Uses the projectile's network id as the impact key when available, otherwise
                    // its local instance id.
                    long impact = view != null && view.IsValid() ? (long)view.GetZDO().m_uid.ID : (long)__instance.GetInstanceID();
                    FromSpell(p, hitPoint, __instance.m_damage, sums, w, action, impact, true,
                        Infusion.FractionOf(__instance));
                }
                catch (Exception e) { Guard.Report("земля", e); }
            }
        }

        /// <summary>The ground clock: expire what is over (owner only), and pay what is owed (every peer, for the characters it owns).</summary>
        [HarmonyPatch(typeof(ZNetScene), "Update")]
        private static class Driver
        {
            private static void Postfix()
            {
                try { Tick(); }
                catch (Exception e) { Guard.Report("земля", e); }
            }
        }

        /// <summary>Clears the static registries so one session's patches and payers are not carried into the next.</summary>
        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class SceneEnd
        {
            private static void Postfix()
            {
                all.Clear();
                grid.Clear();
                paying.Clear();
                // Resetting lastStep lets the next session step at once; the one-second clamp
                // bounds that first span.
                lastStep = 0d;
            }
        }
    }
}
