/*
 * Lays out passive tree geometry and registers the results through Tree, whose Nodes map the
 * helpers also read to find host positions and to test for overlaps. Clusters go either as a
 * curved lens between two existing nodes, spaced by sampled arc length, or as a straight tail out
 * from one host. Each cluster ends in a notable, which gets a mastery node when its key is found
 * in the masteries table. Travel roads run along ring arcs between two hosts. The nested classes
 * are plain templates for cluster, keystone, mastery and region content, and Build hands off to
 * TreeR.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static class TreeB
    {
        // Ring radii.
        private const float R_HUB = 175f;
        /// <summary>
        /// Radii of the five rings between the hub and the keystone ring, held with the others in
        /// Rings.
        /// </summary>
        private const float RA = 640f, RB = 1180f, RC = 1740f, RD = 2300f, RE = 2820f;
        private const float R_KEY = 3560f;
        private const float R_CAP = 4160f;

        // Smalls are 132 f apart.
        private const float NodeStep = 132f;
        private const float EndTangent = 1f;
        /// <summary>
        /// PlaceCluster multiplies every bulge by this before turning it into an offset for the
        /// curve's control point.
        /// </summary>
        private const float CtrlScale = 1.3333334f;

        /// <summary>
        /// Returns its params array unchanged, so mod lists can be written inline as tuples.
        /// </summary>
        internal static (Stat, float)[] N(params (Stat, float)[] m) => m;

        // ───────────── geometry ─────────────

        private static Vector2 P(float r, float deg) => Tree.P(r, deg);

        // 2D rotation of a vector by the same angle as the degree argument.
        private static Vector2 Rotate(Vector2 v, float deg)
        {
            // Rotates counterclockwise for positive degrees: (1,0) turned by 90 gives (0,1).
            float a = deg * Mathf.Deg2Rad;
            float c = Mathf.Cos(a), s = Mathf.Sin(a);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        private static void Link(string a, string b) => Tree.Connect(a, b);

        /// <summary>
        /// Returns the created node so callers can set Extra and Icon on it afterwards.
        /// </summary>
        private static Node Add(string id, string name, NodeSize size, Branch b, Vector2 pos, params (Stat, float)[] mods) =>
            Tree.AddNode(id, name, size, b, pos, mods);

        // Cubic Bezier from start through control to end.
        private static Vector2 Bezier(Vector2 a, Vector2 c, Vector2 b, float t)
        {
            float u = 1 - t;
            // c is not used as a control point directly; its offset from the chord midpoint shifts
            // two derived controls that sit at 30% and 70% of the chord.
            Vector2 mid = (a + b) * 0.5f;
            Vector2 off = c - mid;
            Vector2 ca = a + (b - a) * 0.3f + off * EndTangent, cb = b - (b - a) * 0.3f + off * EndTangent;
            // Example: a=(0,0), b=(100,0), c=(50,40) gives controls (30,40) and (70,40), and t=0.5
            // returns (50,30), so the curve reaches three quarters of c's offset.
            return u * u * u * a + 3 * u * u * t * ca + 3 * u * t * t * cb + t * t * t * b;
        }

        // Name for a Travel node, taken from the first attribute of its lane.
        private static string AttrName((Stat, float)[] mods) =>
            mods.Length == 0 ? "Тропа" :
            mods[0].Item1 == Stat.AttrMight ? "Мозоль" :
            mods[0].Item1 == Stat.AttrFinesse ? "Сноровка" :
            mods[0].Item1 == Stat.AttrSpirit ? "Наитие" : "Тропа";

        /// <summary>
        /// Out-of-range lanes clamp to the nearest end: with three travel sets, lane 5 uses index
        /// 2. The node is added with Small size.
        /// </summary>
        private static void Travel(string id, Region r, int lane, Vector2 pos, string name = null)
        {
            (Stat, float)[] m = r.Travel[Mathf.Clamp(lane, 0, r.Travel.Length - 1)];
            Add(id, name ?? AttrName(m), NodeSize.Small, r.B, pos, m);
        }

        // Arc length by sampling, used to size a cluster's lens so its nodes keep the
        // 132 f spacing the tree is built with.
        private static float ArcLength(Vector2 a, Vector2 c, Vector2 b)
        {
            // Sums 24 chord segments, which slightly undershoots the true curve length.
            const int Samples = 24;
            float len = 0f;
            Vector2 prev = a;
            for (int i = 1; i <= Samples; i++)
            {
                float t = (float)i / Samples;
                Vector2 cur = Bezier(a, c, b, t);
                len += Vector2.Distance(prev, cur);
                prev = cur;
            }
            return len;
        }

        // Drops a lens of nodes between two existing nodes, with the notable in the middle.
        // Each member keeps the 132 f spacing the rest of the tree uses, and the lens
        // widens with however many there are.
        private static void PlaceCluster(string id, Cl cl, string hostA, string hostB, Vector2 outward, Branch br, float maxBulge)
        {
            Vector2 a = Tree.Nodes[hostA].Pos, b = Tree.Nodes[hostB].Pos;
            var smalls = new List<(string, (Stat, float)[])>();
            foreach (var k in cl.Smalls)
                for (int i = 0; i < k.Count; i++) smalls.Add((k.Name, k.Mods));
            // The notable is one extra member and sits at index members/2: four smalls give five
            // members with the notable at index 2.
            int members = smalls.Count + 1;
            int stop = members / 2;
            Vector2 mid = (a + b) * 0.5f, dir = outward.normalized;
            // The notable in the centre takes a wider gap than the smalls.
            float[] gaps = new float[members];
            // gaps[i] is the spacing weight of member i; only the notable gets the wider weight.
            for (int i = 0; i < members; i++) gaps[i] = i == stop ? 1.45f : 1f;
            float[] widths = new float[members + 1];
            for (int i = 0; i <= members; i++)
            {
                float l = i == 0 ? 1f : gaps[i - 1], r = i == members ? 1f : gaps[i];
                // Each width averages the gaps on either side, with 1 at both ends. With three
                // members: gaps 1,1.45,1 give widths 1,1.225,1.225,1, so unit is 4.45 and need is
                // 587.4.
                widths[i] = (l + r) * 0.5f;
            }
            float unit = 0f; foreach (float w in widths) unit += w;
            float need = unit * NodeStep;

            // The lens has to bulge enough that its arc holds the nodes at 132 f.
            float bulge = Mathf.Min(maxBulge, 60f);
            // Tries bulges from 60 upward in steps of 10 and keeps the first whose arc is long
            // enough. If none is, the last probe at or below maxBulge is used; if maxBulge is
            // under 60 the loop never runs and maxBulge itself is used.
            for (float probe = 60f; probe <= maxBulge; probe += 10f)
            {
                bulge = probe;
                if (ArcLength(a, mid + dir * probe * CtrlScale, b) >= need) break;
            }
            Vector2 c = mid + dir * bulge * CtrlScale;
            float len = ArcLength(a, c, b);
            var poss = new List<Vector2>();
            float run = 0f;
            // Each member sits at its cumulative width's share of the measured arc, so the last
            // end width is left as the gap before hostB; in the three-member example that is
            // 1/4.45, 2.225/4.45 and 3.45/4.45 of len.
            for (int m = 0; m < members; m++) { run += widths[m]; poss.Add(AtLength(a, c, b, len * run / unit)); }

            string last = hostA;
            for (int m = 0; m < members; m++)
            {
                // Members are named id_0 onward, with the notable at id_stop.
                string mid_ = $"{id}_{m}";
                if (m == stop)
                {
                    var node = Add(mid_, cl.Notable, NodeSize.Notable, br, poss[m], cl.Mods);
                    node.Extra = cl.Extra; node.Icon = cl.Icon;
                    // The mastery goes 165 further out along the line from the lens midpoint
                    // through the notable, away from the chord.
                    AddMastery(id, mid_, cl.Mastery, poss[m], (poss[m] - mid).normalized, br, 165f);
                }
                else
                {
                    // Smalls after the notable shift down by one, because the notable fills slot
                    // stop.
                    var sm = smalls[m < stop ? m : m - 1];
                    Add(mid_, sm.Item1, NodeSize.Small, br, poss[m], sm.Item2);
                }
                // Chains hostA through every member in order, ending at hostB.
                Link(last, mid_); last = mid_;
            }
            Link(last, hostB);
        }

        // A straight run of small nodes out from the host along `dir`, ending in the notable.
        private static void PlaceTail(string id, Cl cl, string host, Vector2 dir, Branch br, float step = 158f)
        {
            var smalls = new List<(string, (Stat, float)[])>();
            foreach (var k in cl.Smalls)
                for (int i = 0; i < k.Count; i++) smalls.Add((k.Name, k.Mods));
            Vector2 pos = Tree.Nodes[host].Pos;
            string last = host;
            for (int i = 0; i < smalls.Count; i++)
            {
                // Each small steps one more step along dir. With two smalls and the default 158,
                // they sit 158 and 316 from the host, the notable at 474 and its mastery 165
                // beyond that, at 639.
                pos += dir.normalized * step;
                string it = $"{id}_{i}";
                Add(it, smalls[i].Item1, NodeSize.Small, br, pos, smalls[i].Item2);
                Link(last, it); last = it;
            }
            pos += dir.normalized * step;
            var n = Add(id + "_n", cl.Notable, NodeSize.Notable, br, pos, cl.Mods);
            n.Extra = cl.Extra; n.Icon = cl.Icon;
            Link(last, id + "_n");
            AddMastery(id, id + "_n", cl.Mastery, pos, dir, br, 165f);
        }

        // Point along the cubic at the given arc length from `a`.
        private static Vector2 AtLength(Vector2 a, Vector2 c, Vector2 b, float target)
        {
            // Uses finer sampling than ArcLength and returns b if target is beyond the sampled
            // total.
            const int Steps = 64;
            float acc = 0f;
            Vector2 prev = a;
            for (int i = 1; i <= Steps; i++)
            {
                Vector2 cur = Bezier(a, c, b, (float)i / Steps);
                float seg = Vector2.Distance(prev, cur);
                // Interpolates inside the segment that crosses target; the 0.001 floor stops a
                // division by zero on a zero-length segment.
                if (acc + seg >= target) return Vector2.Lerp(prev, cur, (target - acc) / Mathf.Max(0.001f, seg));
                acc += seg; prev = cur;
            }
            return b;
        }

        /// <summary>
        /// Ignores node sizes: any node centre closer than radius blocks the spot.
        /// </summary>
        private static bool Clear(Vector2 pos, float radius)
        {
            foreach (var n in Tree.Nodes.Values)
                if (Vector2.Distance(n.Pos, pos) < radius) return false;
            return true;
        }

        /// <summary>
        /// Every size not listed, Mastery included, gets 32.
        /// </summary>
        private static float Radius(NodeSize s) => s switch
        {
            NodeSize.Keystone => 44f, NodeSize.Notable => 34f, NodeSize.Small => 15f, _ => 32f
        };

        // Room for a mastery bubble: it must keep clear of every node but `ignore`.
        private static bool ClearForMastery(Vector2 pos, string ignore = null)
        {
            const float sweep = 8f;
            foreach (var n in Tree.Nodes.Values)
            {
                if (n.Id == ignore) continue;
                // The required distance is both radii plus 8: for a Notable, 34 + 32 + 8 = 74.
                if (Vector2.Distance(n.Pos, pos) < Radius(n.Size) + Radius(NodeSize.Mastery) + sweep) return false;
            }
            return true;
        }

        // True when the road a–b crosses a link. The host's own links don't count —
        // they are where the road starts.
        internal static bool CrossesAnyLink(Vector2 a, Vector2 b, string hostId)
        {
            foreach (var n in Tree.Nodes.Values)
                foreach (string l in n.Links)
                    if (string.CompareOrdinal(n.Id, l) < 0 && n.Id != hostId && l != hostId && Intersect(a, b, n.Pos, Tree.Nodes[l].Pos))
                        return true;
            return false;
        }

        private static bool Intersect(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4)
        {
            float d = (p2.x - p1.x) * (p4.y - p3.y) - (p2.y - p1.y) * (p4.x - p3.x);
            // Parallel or collinear segments are treated as not crossing.
            if (Mathf.Abs(d) < 1e-5f) return false;
            float t = ((p3.x - p1.x) * (p4.y - p3.y) - (p3.y - p1.y) * (p4.x - p3.x)) / d;
            float u = ((p3.x - p1.x) * (p2.y - p1.y) - (p3.y - p1.y) * (p2.x - p1.x)) / d;
            // Both parameters must fall strictly inside 1% to 99% of their segments, so touching
            // at or near an endpoint does not count.
            return t > 0.01f && t < 0.99f && u > 0.01f && u < 0.99f;
        }

        /// <summary>
        /// Mastery templates looked up by the key a cluster names; AddMastery places nothing for a
        /// key that is not present.
        /// </summary>
        private static readonly Dictionary<string, Mastery> masteries = new Dictionary<string, Mastery>();

        private static void AddMastery(string id, string host, string key, Vector2 at, Vector2 dir, Branch br, float dist = 165f)
            => AddMastery(id, host, key, at, dir, dist, br);

        // Places the mastery `dist` away from its host along `dir` and links it to the host.
        private static void AddMastery(string id, string host, string key, Vector2 at, Vector2 dir, float dist, Branch br)
        {
            if (string.IsNullOrEmpty(key) || !masteries.TryGetValue(key, out Mastery m)) return;
            var md = Add(id + "_m", m.Name, NodeSize.Mastery, br, at + dir.normalized * dist);
            md.Icon = m.Icon;
            md.Extra = "Одно из трёх на выбор.";
            // Builds fresh NodeOption and Mod objects for every placed mastery, so no two nodes
            // share option lists. Option icons are not carried over.
            md.Options = m.Options.Select(o => new NodeOption { Name = o.Name, Extra = o.Extra, Mods = o.Mods.Select(x => new Mod(x.Item1, x.Item2, false)).ToList() }).ToList();
            // The mastery node is linked only to its host.
            Link(host, id + "_m");
        }

        // ───────────── content ─────────────

        private static readonly float[] Rings = { R_HUB, RA, RB, RC, RD, RE };

        /// <summary>
        /// One kind of small node, repeated Count times when a cluster is placed.
        /// </summary>
        internal class Sm
        {
            public string Name; public (Stat, float)[] Mods; public int Count;
            public Sm(string n, int count, params (Stat, float)[] m) { Name = n; Count = count; Mods = m; }
        }

        internal class Cl
        {
            public string Notable, Extra, Icon, Mastery;
            public (Stat, float)[] Mods;
            public Sm[] Smalls;
            public Cl(string notable, string mastery, (Stat, float)[] mods, params Sm[] smalls)
            { Notable = notable; Mastery = mastery; Mods = mods; Smalls = smalls; }
            public Cl X(string e) { Extra = e; return this; }
            public Cl I(string i) { Icon = i; return this; }
        }

        internal class Key
        {
            public string Name, Extra, Icon;
            public (Stat, float)[] Mods;
            public Key(string n, string extra, params (Stat, float)[] m) { Name = n; Extra = extra; Mods = m; }
            public Key I(string i) { Icon = i; return this; }
        }

        internal class Mastery
        {
            public string Name; public Opt[] Options; public string Icon;
            public Mastery(string n, params Opt[] o) { Name = n; Options = o; }
            public Mastery I(string i) { Icon = i; return this; }
        }
        internal class Opt
        {
            public string Name, Extra; public (Stat, float)[] Mods;
            public Opt(string n, params (Stat, float)[] m) { Name = n; Mods = m; }
            public Opt X(string e) { Extra = e; return this; }
        }

        /// <summary>
        /// Travel holds one mod set per lane; the Travel helper clamps lane indexes into it.
        /// </summary>
        internal class Region
        {
            public Branch B;
            public float Span;
            public int Lanes;
            public (Stat, float)[][] Travel;
            public string GateName;
            public Cl[] Clusters;
            public Cl[] Rim;
            public Key[] Keys;
        }

        private static string ArcRoad(string id, Region r, int lane, float radius, float degA, float degB, string hostA, string hostB, float spacing = 250f)
        {
            float arc = Mathf.Abs(degB - degA) * Mathf.Deg2Rad * radius;
            // Places nodes spaced at most about spacing apart, never fewer than one. Example:
            // radius 1180 over 30 degrees is about 618 long; 618/250 rounds up to 3, so two nodes
            // go at the 1/3 and 2/3 angles.
            int count = Mathf.Max(1, Mathf.CeilToInt(arc / spacing) - 1);
            string last = hostA;
            for (int i = 1; i <= count; i++)
            {
                float t = i / (float)(count + 1);
                string id_ = $"{id}_{i}";
                Travel(id_, r, lane, P(radius, Mathf.Lerp(degA, degB, t)));
                Link(last, id_); last = id_;
            }
            Link(last, hostB);
            // Returns the id of the last travel node, the one linked to hostB.
            return last;
        }

        public static void Build() => TreeR.Build();

        /// <summary>
        /// For example, region 2, lane 1, ring 3 gives "b2_l1_s3".
        /// </summary>
        private static string Stop(int region, int lane, int ring) => $"b{region}_l{lane}_s{ring}";

        // Index of the lane angle closest to `deg`.
        private static int NearestLane(float[] degs, float deg)
        {
            int best = 0; float off = float.MaxValue;
            for (int i = 0; i < degs.Length; i++)
            {
                // DeltaAngle handles wraparound, so 350 and 10 are 20 apart. Because the test is
                // strict, a tie keeps the earlier index.
                float d = Mathf.Abs(Mathf.DeltaAngle(degs[i], deg));
                if (d < off) { off = d; best = i; }
            }
            return best;
        }

        private static (Stat, float)[] Mix((Stat, float)[] a, (Stat, float)[] b)
        {
            var list = new List<(Stat, float)>();
            // Both lists are kept whole and scaled to 60%, and matching stats are not merged: two
            // Might 10 entries become two entries of 6.
            foreach (var m in a) list.Add((m.Item1, m.Item2 * 0.6f));
            foreach (var m in b) list.Add((m.Item1, m.Item2 * 0.6f));
            return list.ToArray();
        }
    }
}
