/*
 * Lays out a passive tree's geometry by adding nodes and links to the shared Tree (Tree.AddNode,
 * Tree.Connect, Tree.Curve). Positions are built from a radius and an angle in degrees, and Travel
 * nodes get the two shared attribute options with a default chosen from their branch. Road, LensAt
 * and BridgeAt work in those polar terms, while Join, JoinBow, Bend, BendAs and BendKey decide
 * whether and how far each link bows. The K helpers and the Eye, Wheel, Triangle, Arc3 and Diamond
 * shapes work instead in one gate's own frame, read from the shared kg and ks. LayTable sets that
 * shared state and lays a node and link table twice, once per side of the gate's ray, resolving
 * ids through Retarget and MirrorSkeletonId.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    // Every Travel node presents both attribute options.
    public static partial class TreeR
    {
        public const float PortraitScale = 0.48307475f;
        /// <summary>
        /// Equals Core's 950 scaled by PortraitScale, but the 950 is written out again rather than
        /// read from Core, so changing Core alone leaves this value as it was.
        /// </summary>
        public const float CoreRadius = TreeR.PortraitScale * 950f;
        public const float FrameInner = 0.944f, FrameOverlap = 10.627645f;
        /// <summary>
        /// An expression-bodied property, so it returns the same value on each read but, unlike the
        /// const fields around it, cannot appear in a constant expression.
        /// </summary>
        public static float FrameHalf => 474.88702f;

        /// <summary>
        /// Junction is the radius LensAt reaches at t = 1.
        /// </summary>
        const float Core = 950f, Bow = .1f, Junction = 1850f;
        /// <summary>
        /// LensWidth is the extra angular offset, in degrees, that LensAt adds at its widest point,
        /// t = 0.5, where sin² of pi/2 is 1.
        /// </summary>
        const int LensPoints = 5; const float LensWidth = 8f;
        static readonly float[] RoadRadii = { 1120f, 1320f, 1520f, 1720f };
        /// <summary>
        /// Reads the last entry rather than a fixed value, so appending a larger radius to
        /// RoadRadii moves Outer with it; with the four radii shown it is 1720.
        /// </summary>
        static float Outer => RoadRadii[RoadRadii.Length - 1];
        /// <summary>
        /// Taken from the length of the first CircleSide point; both points are built with the same
        /// radius argument, 1020, and differ only in angle.
        /// </summary>
        static float CircleRadius => CircleSide[0].magnitude;
        const int CrossNode = 3;
        static readonly Vector2[] CircleSide = { P(1020f, -16f), P(1020f, 16f) };
        static readonly float[] SpokeOuter = { 1450f, 1750f, 2050f, 2050f };
        static readonly Vector2[] OuterSide = { P(2050f, -15.5f), P(2050f, 15.5f), P(2050f, 359f) };
        static readonly float[] SpokeRadii = { 1300f, 1350f, 1450f, 1560f };
        const int SpokeJoin = 1;
        static readonly Vector2[] SidePath = { P(1320f, -15f), P(1450f, -15f), P(1550f, -15f), P(1650f, -15f), P(1750f, -15f), P(2050f, -15f) };
        static readonly float[] SideBows = { +.1f, -.1f, +.1f, -.1f, 0f, -.1f };
        const float TieBow = 60f;
        static readonly Vector2[] InnerLoop = { P(390f, -8f), P(620f, -8f), P(860f, 8f), P(860f, 60f) };
        static readonly float[] InnerBows = { .1f, -.1f, 0f, .1f };
        static readonly Vector2[] ToMastery = { P(1010f, 8f), P(1180f, 8f), P(1380f, 8f), P(1560f, 8f) };
        const float MasteryU = 1699f;
        /// <summary>
        /// Ray angle in degrees for each of the six gates, indexed by gate number; Of holds each
        /// gate's branch at the same index. Going up one index turns the ray by roughly 60 degrees
        /// counter-clockwise, with index 5 at 0 degrees, so the g - 1 neighbour that
        /// MirrorSkeletonId picks is the next ray clockwise.
        /// </summary>
        static readonly float[] Gate = { 63f, 121f, 180f, -122f, -63f, 0f };
        static readonly Branch[] Of = { Branch.Wind, Branch.Toil, Branch.War, Branch.Flesh, Branch.Flesh, Branch.War };
        /// <summary>
        /// Passes straight through to Tree.P. Every call in this file gives a radius first and an
        /// angle in degrees second, and GateLocal, Seg and Local build their frames from P(1,
        /// angle).
        /// </summary>
        static Vector2 P(float r, float deg) => Tree.P(r, deg);
        /// <summary>
        /// 0 and 1 index the two AttrOptions entries, Strength and then Dexterity, so Wind and Toil
        /// default to Strength and War and Flesh to Dexterity; any other branch yields 2.
        /// </summary>
        static int AttrOf(Branch b) => b switch { Branch.Wind or Branch.Toil => 0, Branch.War or Branch.Flesh => 1, _ => 2 };
        /// <summary>
        /// Wraps any integer into 0..5 before indexing, so negative gates work: g = -1 gives (-1 %
        /// 6 + 6) % 6 = 5, War, and g = 7 gives 1, Toil.
        /// </summary>
        public static Branch BranchOfGate(int g) => Of[((g % 6) + 6) % 6];
        /// <summary>
        /// One list instance: Dress, Small and LayTable assign this same reference to each Travel
        /// node they handle, so editing one node's Options list changes it for every one of them.
        /// </summary>
        static readonly List<NodeOption> AttrOptions = new() {
            new NodeOption { Name = "Strength — Belt of Giant Strength", Mods = new List<Mod> { new Mod(Stat.Staggen, 15f), new Mod(Stat.MoveSpeed, -.02f) } },
            new NodeOption { Name = "Dexterity — Ring of the East Wind", Mods = new List<Mod> { new Mod(Stat.XpRate, .05f), new Mod(Stat.SwimSpeed, .02f) } } };
        const int BridgePoints = 11;
        /// <summary>
        /// LensAt's angular offset at t = 0, so the two sides of a lens set off 2 × 2.4 = 4.8
        /// degrees apart.
        /// </summary>
        const float ExitSplit = 2.4f;
        /// <summary>
        /// The radius BridgeAt reaches at the middle of a bridge, t = 0.5.
        /// </summary>
        const float BridgeDepth = 1750f;
        /// <summary>
        /// Being static readonly with no initializer, this can only be assigned in TreeR's static
        /// constructor and holds null until then.
        /// </summary>
        static readonly int[] ClusterGates;
        /// <summary>
        /// Recomputes options from the node's current Size and Branch, so call it again after
        /// changing either. A non-Travel node loses any options it had, but its DefaultChoice is
        /// left as it was.
        /// </summary>
        public static void Dress(Node n)
        {    // every path node shows both attribute options; the default follows its branch
            if (n.Size == NodeSize.Travel) { n.Options = AttrOptions; n.DefaultChoice = AttrOf(n.Branch); }
            else n.Options = null;
        }
        /// <summary>
        /// Creates a Travel node titled "Path" with the shared options and a default taken from b
        /// through AttrOf. Road, Along, Loop and Spur lay their path nodes through it.
        /// </summary>
        static Node Small(string id, Branch b, Vector2 pos)
        {
            var n = Tree.AddNode(id, "Path", NodeSize.Travel, b, pos); n.Options = AttrOptions; n.DefaultChoice = AttrOf(b);
            return n;
        }
        /// <summary>
        /// Converts an existing node in place rather than adding one: it takes Cross size and the
        /// name Crossroads and loses its options, while its links, position and DefaultChoice stay
        /// unchanged.
        /// </summary>
        static void Crossroads(string id) { var n = Tree.Nodes[id]; n.Size = NodeSize.Cross; n.Name = "Crossroads"; n.Options = null; }
        /// <summary>
        /// Always connects a and b, but bows the link only when |bow| is at least 0.5. The offset
        /// given to Tree.Curve is perpendicular to the chord, turned to the side of toward, and
        /// twice bow long, the same doubling Bend uses. A negative bow therefore lands away from
        /// toward, which is how Spur's -15, 15, -15 alternate sides; a bow of 0 gives a straight
        /// link.
        /// </summary>
        static void JoinBow(string a, string b, float bow, Vector2 toward)
        {
            Tree.Connect(a, b);
            if (Mathf.Abs(bow) < .5f) return;
            var pa = Tree.Nodes[a].Pos; var chord = (Tree.Nodes[b].Pos - pa).normalized;
            var normal = new Vector2(-chord.y, chord.x);
            // A toward that is exactly perpendicular to the chord gives a dot product of 0 and
            // keeps the unflipped normal (-y, x).
            if (Vector2.Dot(normal, toward) < 0f) normal = -normal;
            Tree.Curve(a, b, normal * (bow * 2f));
        }
        /// <summary>
        /// Connects a and b, then bows the link to follow a circle around the origin instead of
        /// cutting straight across it. Each early return leaves the link straight.
        /// </summary>
        static void Join(string a, string b)
        {
            Tree.Connect(a, b);
            var pa = Tree.Nodes[a].Pos; var pb = Tree.Nodes[b].Pos;
            float ra = pa.magnitude, rb = pb.magnitude;
            // An angle means nothing at the origin, so any link that touches a node within 1 unit
            // of it stays straight.
            if (ra < 1f || rb < 1f) return;
            float da = Mathf.Atan2(pa.y, pa.x) * Mathf.Rad2Deg, db = Mathf.Atan2(pb.y, pb.x) * Mathf.Rad2Deg;
            // DeltaAngle gives the signed shortest turn, from -180 to 180, so a link across the
            // ±180 seam still bends the near way: 170 to -170 gives d = 20, not -340.
            float d = Mathf.DeltaAngle(da, db);
            if (Mathf.Abs(d) < .3f) return;                // radial: left straight
            var mid = (pa + pb) * .5f;
            // Points from the chord midpoint to the point at the mean radius and halfway angle.
            // For ra = rb = 1000 at 0 and 10 degrees, that point lies at radius 1000 on 5 degrees
            // while the chord midpoint sits near radius 996.2, so the bow points outward.
            var toward = P((ra + rb) * .5f, da + d * .5f) - mid;
            if (toward.sqrMagnitude < .25f) return;
            // The bow is 10% of the chord length, doubled as in Bend. The 1000-radius, 10-degree
            // hop has a chord of about 174.3 and gets an offset of about 34.9.
            Tree.Curve(a, b, toward.normalized * (Vector2.Distance(pa, pb) * .1f * 2f));
        }
        /// <summary>
        /// Angle of a node's position in degrees from Atan2, in the range -180 to 180, with 0 along
        /// +x.
        /// </summary>
        static float DegOf(string id) { var p = Tree.Nodes[id].Pos; return Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg; }
        /// <summary>
        /// Lays one Travel node per radii entry, all on the from node's angle, named id_1 to id_n
        /// and chained from, id_1, id_2 and so on. Because they share one angle, Join's radial test
        /// keeps these hops straight. The radii are used in the order given, not sorted. It returns
        /// the new ids in laying order, and an empty radii adds nothing and returns an empty list.
        /// </summary>
        static System.Collections.Generic.List<string> Road(string id, Branch b, string from, float[] radii)
        {
            var keys = new System.Collections.Generic.List<string>();
            string at = from; float deg = DegOf(from);
            for (int k = 0; k < radii.Length; k++)
            {
                string key = $"{id}_{k + 1}";
                Small(key, b, P(radii[k], deg)); Join(at, key); at = key; keys.Add(key);
            }
            return keys;
        }
        /// <summary>
        /// Unlike JoinBow, the bow side is fixed by argument order: the normal is the chord a to b
        /// turned to (-y, x), so swapping a and b flips the side a positive bow lands on. A |bow|
        /// under 0.5 also removes any curve stored under Tree.LinkKey(a, b), so a straight entry
        /// undoes an earlier bend of that link.
        /// </summary>
        static void BendAs(string a, string b, float bow)
        {
            Tree.Connect(a, b);
            if (Mathf.Abs(bow) < .5f) { Tree.LinkCurve.Remove(Tree.LinkKey(a, b)); return; }
            var chord = (Tree.Nodes[b].Pos - Tree.Nodes[a].Pos).normalized;
            Tree.Curve(a, b, new Vector2(-chord.y, chord.x) * (bow * 2f));
        }
        /// <summary>
        /// Sorts the pair ordinally before calling BendAs, so a link listed as (x, y) or (y, x)
        /// bends the same way for the same bow, and a table bow's sign is relative to the ordinally
        /// smaller id. For example, ("le_b", "le_a") is handled as le_a to le_b.
        /// </summary>
        static void BendKey(string a, string b, float bow)
        {
            if (string.CompareOrdinal(a, b) < 0) BendAs(a, b, bow);
            else BendAs(b, a, bow);
        }
        /// <summary>
        /// Turns gate-local (u, v) into a position: u runs out along Gate[g]'s ray and v along that
        /// ray turned +90 degrees. It is linear with no offset, so (0, 0) maps to the zero vector.
        /// </summary>
        static Vector2 GateLocal(int g, float u, float v) => P(1f, Gate[g]) * u + P(1f, Gate[g] + 90f) * v;
        /// <summary>
        /// Built the same way as GateLocal, but with the frame turned a further 30 degrees, so
        /// local.x runs along Gate[g] + 30 and local.y across it.
        /// </summary>
        static Vector2 Seg(int g, Vector2 local) { float a = Gate[g] + 30f; return P(1f, a) * local.x + P(1f, a + 90f) * local.y; }
        /// <summary>
        /// Lays inner Travel nodes along the curve at, sampled with t between 0 and 1, and threads
        /// Bend links from `from` through them to `to`. Node k sits at t = k / (inner + 1), and
        /// each hop passes through the curve at the t halfway between its ends. With inner = 2,
        /// nodes land at 1/3 and 2/3 and hops pass through 1/6, 1/2 and 5/6. With inner = 0, no
        /// node is added and one hop runs through at(0.5). The returned ids exclude from and to.
        /// </summary>
        static List<string> Along(string id, string from, string to, int inner, System.Func<float, Vector2> at, System.Func<int, Branch> branchOf)
        {
            var keys = new List<string>();
            string c = from;
            for (int k = 1; k <= inner; k++)
            { var p = Small($"{id}_{k}", branchOf(k), at((float)k / (inner + 1))); Bend(c, p.Id, at((k - .5f) / (inner + 1))); c = p.Id; keys.Add(p.Id); }
            Bend(c, to, at((inner + .5f) / (inner + 1)));
            return keys;
        }
        static void Bend(string a, string b, Vector2 through)
        {   // bends the link so that it passes through the given point at the hop's middle
            // The offset from the chord midpoint to through is doubled before Tree.Curve, and an
            // offset shorter than 0.5 (squared length 0.25) leaves the link straight.
            Tree.Connect(a, b);
            var via = through - (Tree.Nodes[a].Pos + Tree.Nodes[b].Pos) * .5f;
            if (via.sqrMagnitude > .25f) Tree.Curve(a, b, via * 2f);
        }
        /// <summary>
        /// Samples one side of a lens at t from 0 to 1: the radius runs from 1020 to Junction, and
        /// the angle sits side × w from mid. With side = ±1, t = 0 gives w = 2.4 at radius 1020; t
        /// = 0.5 gives 1.2 + 8 = 9.2 at 1435; t = 1 gives nearly 0 at 1850. The two sides therefore
        /// start 4.8 degrees apart, open to 18.4 and meet at the junction.
        /// </summary>
        static Vector2 LensAt(float mid, float side, float t)
        {
            float w = ExitSplit * (1f - t) + LensWidth * Mathf.Pow(Mathf.Sin(Mathf.PI * t), 2f);
            return P(Mathf.Lerp(1020f, Junction, t), mid + side * w);
        }
        /// <summary>
        /// Returns the unit direction from a toward b and that direction turned to (-y, x) and
        /// multiplied by sideSign. A sideSign of -1 flips it, and any other magnitude also scales
        /// it.
        /// </summary>
        static (Vector2 tangent, Vector2 patch) Frame(string a, string b, float sideSign)
        {
            var pos = Tree.Nodes[a].Pos;
            var tangent = (Tree.Nodes[b].Pos - pos).normalized;
            return (tangent, new Vector2(-tangent.y, tangent.x) * sideSign);
        }
        static void Loop(string id, Branch b, string a, string c, float sideSign)
        {   // one named loop: a small node and a notable off to one side
            // c only sets the frame and the midpoint; it gets no link here, and the notable hangs
            // from a through l1 as a dead end. l1 sits 65 out along the side normal and 30 along
            // the chord from a, and the notable sits 95 out from the a–c midpoint. Both hops bow
            // toward that same side, by 8 and then 6.
            var (tangent, normal) = Frame(a, c, sideSign);
            var pa = Tree.Nodes[a].Pos;
            var mid = (pa + Tree.Nodes[c].Pos) * .5f;
            var l = Small($"{id}_l1", b, pa + normal * 65f + tangent * 30f);
            var n = Tree.AddNode($"{id}_n", "Node", NodeSize.Notable, b, mid + normal * 95f);
            JoinBow(a, l.Id, 8f, normal); JoinBow(l.Id, n.Id, 6f, normal);
        }
        static void Spur(string id, Branch b, string a, Vector2 along, Vector2 across)
        {   // dead end into a mastery
            // along and across are used at the length given, so spacing scales with them. With
            // unit vectors the mastery ends 62 + 44 + 26 + 8 = 140 across and 40 + 52 + 62 = 154
            // along from a. The bows 0, -15, 15, -15 switch sides relative to across on each bent
            // hop.
            var pa = Tree.Nodes[a].Pos;
            var s1 = Small($"{id}_s1", b, pa + across * 62f);
            var s2 = Small($"{id}_s2", b, s1.Pos + across * 44f + along * 40f);
            var s3 = Small($"{id}_s3", b, s2.Pos + across * 26f + along * 52f);
            var m = Tree.AddNode($"{id}_m", "Mastery", NodeSize.Mastery, b, s3.Pos + along * 62f + across * 8f);
            JoinBow(a, s1.Id, 0, across); JoinBow(s1.Id, s2.Id, -15, across); JoinBow(s2.Id, s3.Id, 15, across); JoinBow(s3.Id, m.Id, -15, across);
        }
        /// <summary>
        /// Blends the angle the short way round from degA to degB, and lifts the radius from r0
        /// toward BridgeDepth by sin(pi t)^1.6. The radius is r0 at both ends and 1750 at t = 0.5.
        /// For degA = 170, degB = -170 and r0 = 1000: t = 0.5 gives 180 degrees at 1750, and t =
        /// 0.25 gives 175 degrees at about 1000 + 750 × 0.574 ≈ 1431.
        /// </summary>
        static Vector2 BridgeAt(float degA, float degB, float r0, float t)
        {
            float da = degA + Mathf.DeltaAngle(degA, degB) * t;
            float r = Mathf.Lerp(r0, BridgeDepth, Mathf.Pow(Mathf.Sin(Mathf.PI * t), 1.6f));
            return P(r, da);
        }
        /// <summary>
        /// Current gate index shared by KL, KS, KM, KId, KBow and the Eye, Wheel, Triangle, Arc3
        /// and Diamond builders. LayTable sets it, and any other caller must set it and ks first,
        /// since -1 is not a valid Gate index. It keeps its last value after LayTable returns.
        /// </summary>
        static int kg = -1;
        /// <summary>
        /// Side sign: KL multiplies v by it, and the id helpers write "a" when it is negative and
        /// "b" for zero or positive. LayTable leaves it at +1.
        /// </summary>
        static float ks = -1f;
        public const float Pull = 250f;
        /// <summary>
        /// Gate-local position for the current kg with v scaled by ks, so the same (u, v) on side a
        /// lands mirrored across the gate's ray.
        /// </summary>
        static Vector2 KL(float u, float v) => GateLocal(kg, u, v * ks);
        /// <summary>
        /// Adds a Small node with id k{kg}_{a or b}_{id}; for example kg = 2, ks = -1 and id "w_e"
        /// give "k2_a_w_e". The branch is Of[kg] and the position is KL(u, v).
        /// </summary>
        static Node KS(string id, float u, float v) => Tree.AddNode($"k{kg}_{(ks < 0 ? "a" : "b")}_{id}", "Node", NodeSize.Small, Of[kg], KL(u, v));
        static Node KM(string id, float u, float v) => Tree.AddNode($"k{kg}_{(ks < 0 ? "a" : "b")}_{id}", "Mastery", NodeSize.Mastery, Of[kg], KL(u, v));
        /// <summary>
        /// Builds the same id KS and KM would give without adding a node, so its result names the
        /// node they lay for the same kg, ks and id.
        /// </summary>
        static string KId(string id) => $"k{kg}_{(ks < 0 ? "a" : "b")}_{id}";
        /// <summary>
        /// Bows the link toward the gate-local direction (tu, tv), mirrored by ks like any KL
        /// point. KL(0, 0) is the zero vector, so the subtraction leaves KL(tu, tv) as the
        /// direction.
        /// </summary>
        static void KBow(string a, string b, float bow, float tu, float tv)
        { JoinBow(a, b, bow, KL(tu, tv) - KL(0, 0)); }
        /// <summary>
        /// Unclamped: a t outside 0..1 extrapolates past a or b.
        /// </summary>
        static Vector2 Lerp(Vector2 a, Vector2 b, float t) => a + (b - a) * t;

        static void Eye(string id, string entry, Vector2 a, string exit, Vector2 b, float bulge)
        {
            // a and b are gate-local (u, v) ends of the chord the eye is laid on. The positions of
            // entry and exit are never read; those two are only linked. Two-node arcs run on
            // either side of the chord: the upper nodes sit at 33% and 72% of it, a full bulge out
            // on +normal, and the lower ones at 28% and 72% on -normal.
            var chord = (b - a).normalized;
            var normal = new Vector2(-chord.y, chord.x);
            var u1 = KS(id + "_u1", Lerp(a, b, .33f).x + normal.x * bulge, Lerp(a, b, .33f).y + normal.y * bulge);
            var u2 = KS(id + "_u2", Lerp(a, b, .72f).x + normal.x * bulge, Lerp(a, b, .72f).y + normal.y * bulge);
            var l1 = KS(id + "_l1", Lerp(a, b, .28f).x - normal.x * bulge, Lerp(a, b, .28f).y - normal.y * bulge);
            var l2 = KS(id + "_l2", Lerp(a, b, .72f).x - normal.x * bulge, Lerp(a, b, .72f).y - normal.y * bulge);
            // End hops bow by 35% of bulge and middle hops by 60% of that, so a bulge of 100 gives
            // 35 and 21.
            float r = bulge * 0.35f;
            KBow(entry, u1.Id, r, normal.x, normal.y); KBow(u1.Id, u2.Id, r * 0.6f, normal.x, normal.y); KBow(u2.Id, exit, r, normal.x, normal.y);
            KBow(entry, l1.Id, r, -normal.x, -normal.y); KBow(l1.Id, l2.Id, r * 0.6f, -normal.x, -normal.y); KBow(l2.Id, exit, r, -normal.x, -normal.y);
            var m1 = KM(id + "_m1", Lerp(a, b, .45f).x + normal.x * bulge * .3f, Lerp(a, b, .45f).y + normal.y * bulge * .3f);
            var i1 = KS(id + "_i1", Lerp(a, b, .55f).x - normal.x * bulge * .1f, Lerp(a, b, .55f).y - normal.y * bulge * .1f);
            var m2 = KM(id + "_m2", Lerp(a, b, .62f).x - normal.x * bulge * .45f, Lerp(a, b, .62f).y - normal.y * bulge * .45f);
            // These straight links run from the upper arc's first node through m1, i1 and m2 to
            // the lower arc's second node, tying the two arcs together across the middle.
            Tree.Connect(u1.Id, m1.Id); Tree.Connect(m1.Id, i1.Id); Tree.Connect(i1.Id, m2.Id); Tree.Connect(m2.Id, l2.Id);
        }
        // A ring of four nodes around a mastery, reached by a stem from `from`.
        static void Wheel(string id, string from, Vector2 hub, float r, float stemU, float stemV)
        {
            // hub, r, stemU and stemV are all gate-local (u, v) values. The stem is linked from
            // `from` and then only to the rim node at v - r, suffixed _n; the other three rim
            // nodes are reached around the ring.
            var stem = KS(id + "_e", stemU, stemV);
            Tree.Connect(from, stem.Id);
            var n = KS(id + "_n", hub.x, hub.y - r);
            var e = KS(id + "_r", hub.x + r, hub.y);
            var sN = KS(id + "_s", hub.x, hub.y + r);
            var w = KS(id + "_l", hub.x - r, hub.y);
            var m = KM(id + "_m", hub.x, hub.y);
            Tree.Connect(stem.Id, n.Id);
            // Each rim hop bows r × 0.2 toward the diagonal pointing away from the hub, so r = 100
            // gives 20. For example, the _n to _r hop's midpoint lies at (+r/2, -r/2) from the
            // hub, which matches the (1, -1) used.
            KBow(n.Id, e.Id, r * 0.2f, 1, -1); KBow(e.Id, sN.Id, r * 0.2f, 1, 1);
            KBow(sN.Id, w.Id, r * 0.2f, -1, 1); KBow(w.Id, n.Id, r * 0.2f, -1, -1);
            // The hub mastery links to all four rim nodes but not to the stem.
            foreach (var rim in new[] { n, e, sN, w }) Tree.Connect(m.Id, rim.Id);
        }
        // A triangle of three corners reached by a stem, with two masteries along the first side.
        static void Triangle(string id, string from, Vector2 stem, Vector2 c1, Vector2 c2, Vector2 c3)
        {
            // All points are gate-local (u, v). The stem links from `from` to the third corner,
            // c3, not to c1.
            var e = KS(id + "_e", stem.x, stem.y); Tree.Connect(from, e.Id);
            var a = KS(id + "_1", c1.x, c1.y); var b = KS(id + "_2", c2.x, c2.y); var c = KS(id + "_3", c3.x, c3.y);
            Tree.Connect(e.Id, c.Id);
            var center = (c1 + c2 + c3) / 3f;
            Vector2 Out(Vector2 p, Vector2 q) => ((p + q) * 0.5f - center).normalized;
            // Each side bows 25 toward the direction from the centroid to that side's midpoint, so
            // all three sides bow outward.
            KBow(a.Id, b.Id, 25, Out(c1, c2).x, Out(c1, c2).y); KBow(b.Id, c.Id, 25, Out(c2, c3).x, Out(c2, c3).y); KBow(c.Id, a.Id, 25, Out(c3, c1).x, Out(c3, c1).y);
            // Masteries sit at 22% and 86% along the c1–c2 side, each pulled 40% of the way toward
            // the centroid, and chain corner 1, m1, m2, corner 2 just inside that side. For c1 =
            // (0, 0), c2 = (100, 0) and c3 = (50, 90), the centroid is (50, 30), m1 lands at
            // (33.2, 12) and m2 at (71.6, 12).
            var m1 = KM(id + "_m1", Lerp(Lerp(c1, c2, .22f), center, .4f).x, Lerp(Lerp(c1, c2, .22f), center, .4f).y);
            var m2 = KM(id + "_m2", Lerp(Lerp(c1, c2, .86f), center, .4f).x, Lerp(Lerp(c1, c2, .86f), center, .4f).y);
            Tree.Connect(a.Id, m1.Id); Tree.Connect(m1.Id, m2.Id); Tree.Connect(m2.Id, b.Id);
        }
        // An arc of three small nodes bowed the same way, with a mastery hanging off each end node.
        static void Arc3(string id, string entry, Vector2 a, string exit, Vector2 b, float bulge)
        {
            // The sign of bulge only picks the side: n flips for a negative bulge, and bulge is
            // then made positive for every distance below.
            var ch = (b - a).normalized; var n = new Vector2(-ch.y, ch.x) * Mathf.Sign(bulge); bulge = Mathf.Abs(bulge);
            // The middle node sits a full bulge off the chord and the outer two 75% of it, at the
            // quarter points; bulge = -200 puts them 150, 200 and 150 off on the flipped side.
            var p1 = Lerp(a, b, .25f) + n * bulge * 0.75f;
            var p2 = Lerp(a, b, .50f) + n * bulge;
            var p3 = Lerp(a, b, .75f) + n * bulge * 0.75f;
            var m1 = KS(id + "_1", p1.x, p1.y); var m2 = KS(id + "_2", p2.x, p2.y); var m3 = KS(id + "_3", p3.x, p3.y);
            // Each of the four hops bows 12% of bulge toward n, which is 24 for a bulge of 200.
            KBow(entry, m1.Id, bulge * 0.12f, n.x, n.y); KBow(m1.Id, m2.Id, bulge * 0.12f, n.x, n.y); KBow(m2.Id, m3.Id, bulge * 0.12f, n.x, n.y); KBow(m3.Id, exit, bulge * 0.12f, n.x, n.y);
            // Masteries sit 105 back toward the chord from the first and third nodes. With bulge
            // 200 they stay 45 off the chord on the same side, while any bulge under 140 puts them
            // across the chord on the other side.
            var g1 = KM(id + "_m1", p1.x - n.x * 105f, p1.y - n.y * 105f);
            var g2 = KM(id + "_m2", p3.x - n.x * 105f, p3.y - n.y * 105f);
            Tree.Connect(m1.Id, g1.Id); Tree.Connect(m3.Id, g2.Id);
        }
        // A diamond: entry meets its left corner, exit its right, with a mastery in the middle.
        static void Diamond(string id, string entry, Vector2 a, string exit, Vector2 b, float half)
        {
            // a and b are gate-local. half sets the reach: the left and right corners sit ±half
            // along the chord from its midpoint, and the top and bottom ±0.85 × half across it, so
            // half = 100 gives 100 and 85.
            var c = (a + b) * 0.5f; var ch = (b - a).normalized; var n = new Vector2(-ch.y, ch.x);
            var l = KS(id + "_l", c.x - ch.x * half, c.y - ch.y * half);
            var r = KS(id + "_r", c.x + ch.x * half, c.y + ch.y * half);
            var t = KS(id + "_t", c.x + n.x * half * .85f, c.y + n.y * half * .85f);
            var bo = KS(id + "_b", c.x - n.x * half * .85f, c.y - n.y * half * .85f);
            var m = KM(id + "_m", c.x, c.y);
            // entry and exit attach only to the left and right corners, with no bow.
            Tree.Connect(entry, l.Id); Tree.Connect(r.Id, exit);
            // Rim hops bow 12 toward an unnormalized outward diagonal; JoinBow uses that vector
            // only to pick a side, so its length does not matter.
            KBow(l.Id, t.Id, 12, -ch.x + n.x, -ch.y + n.y); KBow(t.Id, r.Id, 12, ch.x + n.x, ch.y + n.y);
            KBow(l.Id, bo.Id, 12, -ch.x - n.x, -ch.y - n.y); KBow(bo.Id, r.Id, 12, ch.x - n.x, ch.y - n.y);
            // The centre mastery links to the top and bottom corners only.
            Tree.Connect(m.Id, t.Id); Tree.Connect(m.Id, bo.Id);
        }
        /// <summary>
        /// Works the reverse way to GateLocal for the same g: it projects the node's position onto
        /// the ray direction and its +90-degree turn and returns the two dot products as (u, v).
        /// </summary>
        static Vector2 Local(int g, string id) { var p = Tree.Nodes[id].Pos; var f = P(1f, Gate[g]); var pp = P(1f, Gate[g] + 90f); return new Vector2(Vector2.Dot(p, f), Vector2.Dot(p, pp)); }
        // Moves an id laid for gate 5 onto gate g.
        static string Retarget(string id, int g)
        {
            // For g = 5 there is nothing to swap. Otherwise only the gate digit in six known
            // prefixes changes: with g = 2, "c2_5_11" becomes "c2_2_11" and "sd5_a_b_0" becomes
            // "sd2_a_b_0". Ids with any other start, including "c2_11_5", come back unchanged.
            if (g == 5) return id;
            if (id.StartsWith("g5_")) return "g" + g + "_" + id.Substring(3);
            if (id.StartsWith("sd5_")) return "sd" + g + "_" + id.Substring(4);
            if (id.StartsWith("sp5_")) return "sp" + g + "_" + id.Substring(4);
            if (id.StartsWith("br5_")) return "br" + g + "_" + id.Substring(4);
            if (id.StartsWith("c2_5_")) return "c2_" + g + "_" + id.Substring(5);
            if (id.StartsWith("c3_5_")) return "c3_" + g + "_" + id.Substring(5);
            return id;
        }
        // Maps a skeleton id of gate g onto the neighbouring gate for the mirrored side.
        static string MirrorSkeletonId(string id, int g)
        {
            // The neighbour is the gate one index lower, with 0 wrapping to 5.
            int mirror = (g + Gate.Length - 1) % Gate.Length;
            // Four prefixes of gate g map across: b-side stones become a-side stones of the
            // neighbour, skirts keep their suffix, and the trailing number on spine and bridge ids
            // is reflected as 10 - n and 12 - n. With g = 2, "c3_2_4" becomes "c3_1_6" and
            // "c2_2_3" becomes "c2_1_9". Any other id returns unchanged.
            string stones = "sd" + g + "_b_", skirt = "sp" + g + "_", spine = "c3_" + g + "_", bridge = "c2_" + g + "_";
            if (id.StartsWith(stones)) return $"sd{mirror}_a_" + id.Substring(stones.Length);
            if (id.StartsWith(skirt)) return $"sp{mirror}_" + id.Substring(skirt.Length);
            // int.Parse needs the rest of the id to be a plain integer; a suffix such as "4_m"
            // makes it throw FormatException.
            if (id.StartsWith(spine)) return $"c3_{mirror}_{10 - int.Parse(id.Substring(spine.Length))}";
            if (id.StartsWith(bridge)) return $"c2_{mirror}_{12 - int.Parse(id.Substring(bridge.Length))}";
            return id;
        }
        // Lays a node and link table at gate g, once per side (mirrored across the gate's ray).
        static void LayTable(int g, (string, NodeSize, float, float)[] nodes, (string, string, float)[] links)
        {
            // Sets the gate for every K helper; ks is set per side below and is left at +1 when
            // this method returns.
            kg = g;
            // Side a (-1) is laid and linked completely before side b (+1).
            var sides = new[] { -1f, 1f };
            foreach (var side in sides)
            {
                ks = side;
                string prefix = $"k{g}_{(side < 0 ? "a" : "b")}_";
                // Resolves a table id. A node already laid under this side's prefix wins, so table
                // ids link to the current side's own copy. Otherwise the id is read as a gate-5
                // skeleton id, moved to gate g by Retarget, and on side a also mapped by
                // MirrorSkeletonId, since side a's negated v faces gate g - 1.
                string Full(string s) { if (Tree.Nodes.ContainsKey(prefix + s)) return prefix + s; string r = Retarget(s, g); return side < 0 ? MirrorSkeletonId(r, g) : r; }
                foreach (var (nid, size, u, v) in nodes)
                {
                    // The title follows size: "Path" for Travel, "Mastery" for Mastery and "Node"
                    // for anything else. The branch is Of[g] and the position KL(u, v), so v is
                    // negated on side a.
                    var n = Tree.AddNode(prefix + nid, size == NodeSize.Travel ? "Path" : size == NodeSize.Mastery ? "Mastery" : "Node",
                        size, Of[g], KL(u, v));
                    n.Options = size == NodeSize.Travel ? AttrOptions : null;
                }
                // The bow is multiplied by side so that a table bend mirrors with its nodes.
                // BendKey then drops any bow under 0.5 in magnitude; that covers every bow in
                // Sector5Links, the largest being 0.07, so those links stay straight and any curve
                // stored for them is cleared.
                foreach (var (a, b, bow) in links) BendKey(Full(a), Full(b), bow * side);
            }
            // Runs once, after both sides, over every node in Tree.Nodes: each Travel node whose
            // id starts with k{g}_ gets the default for the gate's branch.
            foreach (var n in Tree.Nodes.Values) if (n.Size == NodeSize.Travel && n.Id.StartsWith($"k{g}_")) n.DefaultChoice = AttrOf(Of[g]);
        }
        /// <summary>
        /// Lays both sides of the Sector 5 tables at gate g; for g = 5, Retarget leaves skeleton
        /// ids as written.
        /// </summary>
        static void FillSector(int g) { LayTable(g, Sector5Nodes, Sector5Links); }

        #region Draft tables
        /// <summary>
        /// Same (id, size, float, float) shape as Sector5Nodes, which is the node shape LayTable
        /// takes.
        /// </summary>
        static readonly (string, NodeSize, float, float)[] DraftNodes = new (string, NodeSize, float, float)[] {
            ("b2_2", NodeSize.Small, 388.5670f, 14.0000f), ("b3_1", NodeSize.Small, 473.5373f, 2.6811f), ("b3_2", NodeSize.Small, 723.3006f, 4.1802f), ("b3_3", NodeSize.Small, 1030.9422f, 14.7913f), ("b3_4", NodeSize.Small, 1217.8523f, 14.9844f),
            ("b4_1", NodeSize.Small, 559.0174f, 1.2019f), ("b4_2", NodeSize.Small, 808.7807f, 3.1508f), ("b5_1", NodeSize.Small, 398.6396f, 15.8439f), ("b5_2", NodeSize.Small, 736.0116f, 5.3184f),
            ("b5_3", NodeSize.Small, 1032.4300f, 15.0020f), ("b5_4", NodeSize.Small, 1216.4717f, 14.6818f), ("b6_2", NodeSize.Small, 540.1430f, 3.5934f), ("b7_1", NodeSize.Small, 407.2812f, 14.9528f),
            ("b7_2", NodeSize.Small, 752.0778f, 3.9843f), ("b8_1", NodeSize.Small, 356.2998f, 15.6594f), ("b8_2", NodeSize.Small, 660.9376f, 4.5096f), ("b8_3", NodeSize.Small, 1065.6556f, 9.9929f),
            ("b8_4", NodeSize.Small, 1232.5916f, 14.4291f), ("b8_5", NodeSize.Small, 1364.5011f, 8.8977f), ("b9_1", NodeSize.Small, 439.3195f, 11.5096f), ("b9_2", NodeSize.Small, 731.7731f, 2.9927f),
            ("b9_3", NodeSize.Small, 1009.1267f, 15.6131f), ("b9_4", NodeSize.Small, 1232.9910f, 13.6043f), ("b10_1", NodeSize.Small, 378.3487f, 15.3745f), ("b10_2", NodeSize.Small, 668.6834f, 4.8639f),
            ("b10_3", NodeSize.Small, 1030.3483f, 14.8973f), ("b10_4", NodeSize.Small, 1250.3172f, 12.1265f), ("b12_1", NodeSize.Small, 353.6388f, 13.4621f), ("b12_2", NodeSize.Small, 704.5024f, 1.2574f),
            ("b12_3", NodeSize.Small, 1054.7603f, 15.2494f), ("b12_4", NodeSize.Small, 1264.0003f, 7.7532f), ("br0_a_1", NodeSize.Small, 330.1765f, 6.8898f), ("br0_a_2", NodeSize.Small, 509.1392f, 1.1006f),
            ("br0_a_3", NodeSize.Small, 716.8943f, 8.7886f), ("br0_a_4", NodeSize.Small, 935.0994f, 8.9352f), ("br7_1", NodeSize.Small, 337.1864f, 7.3396f), ("br7_2", NodeSize.Small, 539.4415f, 1.3179f),
            ("br7_3", NodeSize.Small, 700.7382f, 3.9867f), ("c2_1_6", NodeSize.Small, 332.5167f, 13.5475f), ("c2_3_6", NodeSize.Small, 357.4154f, 15.0000f), ("c2_5_6", NodeSize.Small, 569.8215f, 5.8782f),
            ("c2_7_6", NodeSize.Small, 703.9816f, 5.1947f), ("c2_9_6", NodeSize.Small, 957.8743f, 12.8190f), ("c2_11_0", NodeSize.Small, 1150.8934f, 9.3045f), ("c3_1_0", NodeSize.Small, 514.8931f, 1.3353f),
            ("c3_3_0", NodeSize.Small, 785.7234f, 5.6890f), ("c3_5_0", NodeSize.Small, 1113.5116f, 15.3222f), ("c3_7_11", NodeSize.Small, 514.7153f, 1.5088f), ("c3_9_11", NodeSize.Small, 789.3716f, 5.8841f),
            ("c3_11_11", NodeSize.Small, 1125.9188f, 14.4105f), ("c3_13_11", NodeSize.Small, 1141.0546f, 4.8378f), ("c3_15_5", NodeSize.Small, 603.2179f, 3.7633f), ("c3_17_5", NodeSize.Small, 1326.7110f, 9.1629f),
            ("c3_19_9", NodeSize.Small, 622.9475f, 3.0096f), ("c3_21_9", NodeSize.Small, 1310.0849f, 7.3689f), ("l0_1", NodeSize.Small, 231.0358f, 10.7152f), ("l0_2", NodeSize.Small, 410.0430f, 7.8673f),
            ("l0_3", NodeSize.Small, 616.7466f, 1.1232f), ("l0_4", NodeSize.Small, 814.5645f, 4.1228f), ("l0_5", NodeSize.Small, 028.0179f, 10.7282f), ("l1_1", NodeSize.Small, 207.4099f, 6.9159f),
            ("l1_2", NodeSize.Small, 399.0588f, 7.7469f), ("l1_3", NodeSize.Small, 613.2421f, 2.9160f), ("l2_2", NodeSize.Small, 373.4005f, 0.8058f), ("l3_1", NodeSize.Small, 270.8070f, 7.3215f),
            ("l3_2", NodeSize.Small, 454.0536f, 1.2829f), ("l3_3", NodeSize.Small, 673.9634f, 7.5845f), ("l3_4", NodeSize.Small, 900.6513f, 2.4710f), ("l3_5", NodeSize.Small, 096.3317f, 6.1516f),
            ("l3_6", NodeSize.Small, 318.4673f, 6.2261f), ("l5_1", NodeSize.Small, 196.7604f, 7.6316f), ("l5_2", NodeSize.Small, 396.9535f, 6.8902f), ("l5_3", NodeSize.Small, 621.9963f, 3.5836f),
            ("l5_4", NodeSize.Small, 834.1252f, 1.4941f), ("l5_5", NodeSize.Small, 045.7394f, 7.5673f), ("l6_2", NodeSize.Small, 375.9842f, 1.1500f), ("l7_2", NodeSize.Small, 393.5556f, 1.4753f),
            ("l7_3", NodeSize.Small, 598.3445f, 4.0135f), ("l8_2", NodeSize.Small, 368.1457f, 1.8372f), ("l9_2", NodeSize.Small, 397.7707f, 1.4491f), ("l9_3", NodeSize.Small, 599.3178f, 9.5107f),
            ("l10_2", NodeSize.Small, 372.8780f, 1.0813f), ("l10_3", NodeSize.Small, 567.3024f, 15.3747f), ("l12_1", NodeSize.Small, 190.7374f, 13.5598f), ("l12_2", NodeSize.Small, 353.2417f, 1.4510f),
            ("l12_3", NodeSize.Small, 578.4002f, 1.0347f), ("l12_4", NodeSize.Small, 784.9671f, 3.9079f), ("l12_5", NodeSize.Small, 975.8932f, 13.5982f), ("b11a_m", NodeSize.Mastery, 1390.1467f, 2.0180f),
            ("b1a_m", NodeSize.Mastery, 150.6303f, 13.9313f), ("c2_10_0_m", NodeSize.Mastery, 1108.8705f, 11.6168f), ("c3_14_11_m", NodeSize.Mastery, 1159.2693f, 2.6069f), ("g0_bt", NodeSize.Mastery, 992.8000f, 25.5200f),
            ("g0_hf", NodeSize.Mastery, 1404.3700f, 35.9200f), ("g0_l1", NodeSize.Node, 422.8500f, 25.7000f), ("g0_mb", NodeSize.Mastery, 992.8000f, -25.5200f), ("g0_me", NodeSize.Mastery, 1404.3700f, -35.9200f),
            ("g0_n1", NodeSize.Notable, 1219.9100f, 30.1900f), ("g0_n2", NodeSize.Notable, 1219.9100f, -30.1900f), ("g0_r1", NodeSize.Node, 202.6500f, -38.1000f), ("g0_r2", NodeSize.Node, 379.6000f, -25.7000f),
            ("l1_n", NodeSize.Notable, 1237.6000f, 53.2949f), ("l3_1_m", NodeSize.Mastery, 270.8070f, -7.3215f), ("l3_2_m", NodeSize.Mastery, 454.0536f, -1.2829f), ("l3_6_m", NodeSize.Mastery, 318.4673f, -6.2261f),
            ("l5_4_m", NodeSize.Mastery, 834.1252f, -1.4941f), ("l8_2_m", NodeSize.Mastery, 368.1457f, -1.8372f), ("l9_2_m", NodeSize.Mastery, 397.7707f, -1.4491f), ("l12_2_m", NodeSize.Mastery, 578.4002f, -1.0347f),
            ("r3_c", NodeSize.Keystone, 400.2637f, 5.0654f), ("r4_c", NodeSize.Keystone, 392.8949f, 3.7791f), ("r5_c", NodeSize.Keystone, 426.1638f, 2.8174f), ("r6_c", NodeSize.Keystone, 372.8687f, -4.2557f),
            ("r7_c", NodeSize.Keystone, 411.4485f, 2.8845f), ("r8_c", NodeSize.Keystone, 381.5869f, 0.6508f), ("r9_c", NodeSize.Keystone, 315.8793f, 12.0737f), ("r10_c", NodeSize.Keystone, 382.0849f, 4.1016f),
            ("r11_c", NodeSize.Keystone, 382.6505f, -0.2878f), ("r12_c", NodeSize.Keystone, 336.3113f, -3.7788f), ("r13_c", NodeSize.Keystone, 416.5851f, 2.9983f), ("r14_c", NodeSize.Keystone, 394.4436f, -1.4249f),
            ("r15_c", NodeSize.Keystone, 387.3911f, -3.1356f), ("r16_c", NodeSize.Keystone, 430.0795f, -4.4460f), ("r17_c", NodeSize.Keystone, 387.1506f, 1.2068f), ("r18_c", NodeSize.Keystone, 394.9542f, -4.7458f),
            ("r19_c", NodeSize.Keystone, 388.4131f, 0.5189f), ("r20_c", NodeSize.Keystone, 452.4151f, 3.9882f), ("sa1_", NodeSize.Small, 848.5265f, 40.0000f), ("sa10_", NodeSize.Small, 843.1773f, -31.9178f),
            ("sa2_", NodeSize.Small, 822.5274f, 38.1651f), ("sa3_", NodeSize.Small, 782.5890f, 34.9951f), ("sa4_", NodeSize.Small, 896.2854f, 38.9507f), ("sa5_", NodeSize.Small, 885.7337f, 39.5453f),
            ("sa6_", NodeSize.Small, 830.3637f, 36.4543f), ("sa7_", NodeSize.Small, 868.4109f, 39.0939f), ("sa8_", NodeSize.Small, 834.6180f, 37.6153f), ("sa9_", NodeSize.Small, 847.8420f, 35.5346f),
            ("sd0_a_b_0", NodeSize.Small, 573.8420f, -31.0000f), ("sd0_a_b_1", NodeSize.Small, 628.9200f, -13.9313f), ("sd0_a_b_2", NodeSize.Small, 529.8230f, -11.8244f), ("sd0_a_b_3", NodeSize.Small, 568.0004f, -38.3300f),
        };
        /// <summary>
        /// Same (a, b, bow) shape as Sector5Links; every nonzero bow here is under 0.5 in
        /// magnitude, below the cutoff BendAs and JoinBow apply.
        /// </summary>
        static readonly (string, string, float)[] DraftLinks = new (string, string, float)[] {
            ("b11a_m", "g0_hf", 0), ("b12_4", "b11a_m", 0), ("b1a_m", "g0_r1", 0), ("c2_10_0_m", "c3_13_11", 0), ("c3_14_11_m", "c3_15_5", 0),
            ("g0_bt", "g0_l1", 0), ("g0_hf", "r20_c", -0.01151f), ("g0_l1", "l1_1", 0), ("g0_me", "r20_c", 0), ("g0_mb", "g0_bt", 0),
            ("g0_n1", "sa1_", 0.02877f), ("g0_n1", "sa4_", 0), ("g0_n1", "sa10_", -0.0096f), ("g0_n2", "sa2_", -0.02426f), ("g0_n2", "sa3_", 0),
            ("g0_n2", "sa5_", 0), ("g0_n2", "sa8_", 0), ("g0_n2", "sa9_", 0), ("g0_r1", "l0_1", 0), ("g0_r2", "r3_c", 0),
            ("l1_1", "l1_2", 0), ("l1_1", "l1_n", 0), ("l1_2", "l2_2", 0), ("l1_2", "r9_c", 0), ("l12_3", "l12_2_m", 0),
            ("l12_4", "l12_2_m", 0), ("l3_3", "l3_2_m", 0), ("l5_3", "l5_4_m", 0), ("l7_3", "l8_2", 0), ("l9_3", "l9_2_m", 0),
            ("l9_3", "l9_2", 0), ("r1_c", "l3_1_m", 0), ("r7_c", "l7_2", 0), ("r8_c", "l8_2_m", 0), ("sa1_", "sa2_", 0.01198f),
            ("sa10_", "sa1_", 0), ("sa2_", "sa3_", -0.04199f), ("sa2_", "sa4_", 0), ("sa4_", "sa5_", 0), ("sa5_", "sa6_", -0.00959f),
            ("sa5_", "sa8_", 0), ("sa6_", "sa7_", 0.00959f), ("sa9_", "sa10_", 0), ("sd0_a_b_3", "r16_c", -0.01199f), ("sd7_a_b_0", "r14_c", 0),
        };
        static readonly (string, float, float)[] DraftMoved = new (string, float, float)[] {
            ("b1a_m", 150.6303f, 13.9313f), ("b2_2", 388.5670f, 14.0000f), ("b3_1", 473.5373f, 2.6811f), ("b3_2", 723.3006f, 4.1802f), ("b3_3", 1030.9422f, 14.7913f),
            ("b3_4", 1217.8523f, 14.9844f), ("b4_1", 559.0174f, 1.2019f), ("b4_2", 808.7807f, 3.1508f), ("b5_1", 398.6396f, 15.8439f), ("b5_2", 736.0116f, 5.3184f),
            ("b5_3", 1032.4300f, 15.0020f), ("b5_4", 1216.4717f, 14.6818f), ("b6_2", 540.1430f, 3.5934f), ("b7_1", 407.2812f, 14.9528f), ("b7_2", 752.0778f, 3.9843f),
            ("b8_1", 356.2998f, 15.6594f), ("b8_2", 660.9376f, 4.5096f), ("b8_3", 1065.6556f, 9.9929f), ("b8_4", 1232.5916f, 14.4291f), ("b8_5", 1364.5011f, 8.8977f),
            ("b9_1", 439.3195f, 11.5096f), ("b9_2", 731.7731f, 2.9927f), ("b9_3", 1009.1267f, 15.6131f), ("b9_4", 1232.9910f, 13.6043f), ("b10_1", 378.3487f, 15.3745f),
            ("b10_2", 668.6834f, 4.8639f), ("b10_3", 1030.3483f, 14.8973f), ("b10_4", 1250.3172f, 12.1265f), ("b11a_m", 1390.1467f, 2.0180f), ("b12_1", 353.6388f, 13.4621f),
            ("b12_2", 704.5024f, 1.2574f), ("b12_3", 1054.7603f, 15.2494f), ("b12_4", 1264.0003f, 7.7532f), ("br0_a_1", 330.1765f, 6.8898f), ("br0_a_2", 509.1392f, 1.1006f),
            ("br0_a_3", 716.8943f, 8.7886f), ("br0_a_4", 935.0994f, 8.9352f), ("br7_1", 337.1864f, 7.3396f), ("br7_2", 539.4415f, 1.3179f), ("br7_3", 700.7382f, 3.9867f),
            ("c2_1_0", 332.5167f, 13.5475f), ("c2_10_0_m", 1108.8705f, 11.6168f), ("c2_11_0", 1150.8934f, 9.3045f), ("c2_3_0", 357.4154f, 15.0000f), ("c2_5_0", 569.8215f, 5.8782f),
            ("c2_7_0", 703.9816f, 5.1947f), ("c2_9_0", 957.8743f, 12.8190f), ("c3_1_0", 514.8931f, 1.3353f), ("c3_11_0", 1125.9188f, 14.4105f), ("c3_13_0", 1141.0546f, 4.8378f),
            ("c3_14_0_m", 1159.2693f, 2.6069f), ("c3_19_0", 622.9475f, 3.0096f), ("c3_21_0", 1310.0849f, 7.3689f), ("c3_3_0", 785.7234f, 5.6890f), ("c3_5_0", 1113.5116f, 15.3222f),
            ("c3_7_0", 514.7153f, 1.5088f), ("c3_9_0", 789.3716f, 5.8841f), ("g0_bt", 992.8000f, 25.5200f), ("g0_hf", 1404.3700f, 35.9200f), ("g0_l1", 422.8500f, 25.7000f),
            ("g0_mb", 992.8000f, -25.5200f), ("g0_me", 1404.3700f, -35.9200f), ("g0_n1", 1219.9100f, 30.1900f), ("g0_n2", 1219.9100f, -30.1900f), ("g0_r1", 202.6500f, -38.1000f),
            ("g0_r2", 379.6000f, -25.7000f), ("l0_1", 231.0358f, 10.7152f), ("l0_2", 410.0430f, 7.8673f), ("l0_3", 616.7466f, 1.1232f), ("l0_4", 814.5645f, 4.1228f),
            ("l0_5", 028.0179f, 10.7282f), ("l1_1", 207.4099f, 6.9159f), ("l1_2", 399.0588f, 7.7469f), ("l1_3", 613.2421f, 2.9160f), ("l1_n", 1237.6000f, 53.2949f),
            ("l12_1", 190.7374f, 13.5598f), ("l12_2", 353.2417f, 1.4510f), ("l12_3", 578.4002f, 1.0347f), ("l12_4", 784.9671f, 3.9079f), ("l12_5", 975.8932f, 13.5982f),
            ("l12_2_m", 578.4002f, 1.0347f), ("l2_2", 373.4005f, 0.8058f), ("l3_1", 270.8070f, 7.3215f), ("l3_1_m", 270.8070f, 7.3215f), ("l3_2", 454.0536f, 1.2829f),
            ("l3_2_m", 454.0536f, 1.2829f), ("l3_3", 673.9634f, 7.5845f), ("l3_4", 900.6513f, 2.4710f), ("l3_5", 096.3317f, 6.1516f), ("l3_6", 318.4673f, 6.2261f),
            ("l3_6_m", 318.4673f, 6.2261f), ("l5_1", 196.7604f, 7.6316f), ("l5_2", 396.9535f, 6.8902f), ("l5_3", 621.9963f, 3.5836f), ("l5_4", 834.1252f, 1.4941f),
            ("l5_4_m", 834.1252f, 1.4941f), ("l5_5", 045.7394f, 7.5673f), ("l6_2", 375.9842f, 1.1500f), ("l7_2", 393.5556f, 1.4753f), ("l7_3", 598.3445f, 4.0135f),
            ("l8_2", 368.1457f, 1.8372f), ("l8_2_m", 368.1457f, 1.8372f), ("l9_2", 397.7707f, 1.4491f), ("l9_2_m", 397.7707f, 1.4491f), ("l9_3", 599.3178f, 9.5107f),
            ("l10_2", 372.8780f, 1.0813f), ("l10_3", 567.3024f, 15.3747f), ("l12_1", 190.7374f, 13.5598f), ("r11_c", 382.6505f, -0.2878f), ("r12_c", 336.3113f, -3.7788f),
            ("r13_c", 416.5851f, 2.9983f), ("r14_c", 394.4436f, -1.4249f), ("r15_c", 387.3911f, -3.1356f), ("r16_c", 430.0795f, -4.4460f), ("r17_c", 387.1506f, 1.2068f),
            ("r18_c", 394.9542f, -4.7458f), ("r19_c", 388.4131f, 0.5189f), ("r20_c", 452.4151f, 3.9882f), ("r3_c", 400.2637f, 5.0654f), ("r4_c", 392.8949f, 3.7791f),
            ("r5_c", 426.1638f, 2.8174f), ("r6_c", 372.8687f, -4.2557f), ("r7_c", 411.4485f, 2.8845f), ("r8_c", 381.5869f, 0.6508f), ("r9_c", 315.8793f, 12.0737f),
            ("r10_c", 382.0849f, 4.1016f), ("r20_c", 452.4151f, 3.9882f), ("sa1_", 848.5265f, 40.0000f), ("sa10_", 843.1773f, -31.9178f), ("sa2_", 822.5274f, 38.1651f),
            ("sa3_", 782.5890f, 34.9951f), ("sa4_", 896.2854f, 38.9507f), ("sa5_", 885.7337f, 39.5453f), ("sa6_", 830.3637f, 36.4543f), ("sa7_", 868.4109f, 39.0939f),
            ("sa8_", 834.6180f, 37.6153f), ("sa9_", 847.8420f, 35.5346f), ("sd0_a_b_0", 573.8420f, -31.0000f), ("sd0_a_b_1", 628.9200f, -13.9313f), ("sd0_a_b_2", 529.8230f, -11.8244f),
            ("sd0_a_b_3", 568.0004f, -38.3300f),
        };
        static readonly (string, NodeSize)[] DraftKinds = new (string, NodeSize)[] {
            ("c3_14_11_m", NodeSize.Mastery), ("g0_bt", NodeSize.Mastery), ("g0_hf", NodeSize.Mastery), ("g0_l1", NodeSize.Node), ("g0_mb", NodeSize.Mastery),
            ("g0_me", NodeSize.Mastery), ("g0_n1", NodeSize.Notable), ("g0_n2", NodeSize.Notable), ("g0_r1", NodeSize.Node), ("g0_r2", NodeSize.Node),
            ("l3_2_m", NodeSize.Mastery), ("l9_2_m", NodeSize.Mastery), ("r10", NodeSize.Keystone), ("r10_c", NodeSize.Keystone), ("r11_c", NodeSize.Keystone),
            ("r12_c", NodeSize.Keystone), ("r13_c", NodeSize.Keystone), ("r14_c", NodeSize.Keystone), ("r15_c", NodeSize.Keystone), ("r16_c", NodeSize.Keystone),
            ("r17_c", NodeSize.Keystone), ("r17_c_a", NodeSize.Keystone), ("r18_c", NodeSize.Keystone), ("r19_c", NodeSize.Keystone), ("r3_c", NodeSize.Keystone),
            ("r4_c", NodeSize.Keystone), ("r5_c", NodeSize.Keystone), ("r6_c", NodeSize.Keystone), ("r7_c", NodeSize.Keystone), ("r8_c", NodeSize.Keystone),
            ("r9_c", NodeSize.Keystone), ("sd0_a_b_0", NodeSize.Small), ("sd0_a_b_1", NodeSize.Small), ("sd0_a_b_2", NodeSize.Small), ("sd0_a_b_3", NodeSize.Small),
        };
        static readonly string[] DraftRemoved = new[] { "c3_17_5", "cb_gj5", "cb_v1", "cb_v2", "cb_v3", "cb_v4", "cb_v5", "l1_n_a", "l5_n_a", "l7_1", "l9_n_a", "r10", "r17_c_a" };
        /// <summary>
        /// Same (a, b, bow) shape as DraftLinks; its two nonzero bows, 0.02877 and 0.05758, are
        /// also under 0.5.
        /// </summary>
        static readonly (string, string, float)[] DraftBows = new (string, string, float)[] {
            ("b10_2", "b10_3", 0), ("b12_2", "b12_3", 0), ("b2_2", "b3_1", 0), ("b3_1", "b3_2", 0), ("b3_2", "b3_3", 0),
            ("b3_3", "b3_4", 0), ("b4_1", "b4_2", 0), ("b5_1", "b5_2", 0), ("b5_2", "b5_3", 0), ("b5_3", "b5_4", 0),
            ("b7_1", "b7_2", 0), ("b8_1", "b8_2", 0), ("b8_2", "b8_3", 0), ("b8_3", "b8_4", 0), ("b8_4", "b8_5", 0),
            ("b9_1", "b9_2", 0), ("b9_2", "b9_3", 0.02877f), ("b9_3", "b9_4", 0), ("b10_1", "b10_2", 0), ("br0_a_1", "br0_a_2", 0),
            ("br0_a_2", "br0_a_3", 0), ("br0_a_3", "br0_a_4", 0), ("br7_1", "br7_2", 0), ("br7_2", "br7_3", 0), ("c3_1_0", "c3_3_0", 0),
            ("c3_3_0", "c3_5_0", 0), ("c3_7_0", "c3_9_0", 0), ("c3_9_0", "c3_11_0", 0), ("c3_13_0", "c3_15_5", 0), ("c3_19_0", "c3_21_0", 0),
            ("g0_bt", "g0_l1", 0), ("g0_l1", "l1_1", 0), ("l0_1", "l0_2", 0), ("l0_2", "l0_3", 0), ("l0_3", "l0_4", 0),
            ("l0_4", "l0_5", 0), ("l1_1", "l1_2", 0), ("l1_2", "l2_2", 0), ("l12_3", "l12_5", 0), ("l3_1", "l3_2_m", 0),
            ("l3_3", "l3_6", 0), ("l3_4", "l3_5", 0), ("l5_1", "l5_2", 0), ("l5_2", "l5_3", 0), ("l5_3", "l5_4_m", 0),
            ("l5_4", "l5_5", 0), ("l7_3", "l9_3", 0), ("l9_3", "l9_2_m", 0), ("r10_c", "sd0_a_b_0", 0), ("r11_c", "r18_c", 0),
            ("r12_c", "sd0_a_b_2", 0), ("r13_c", "r16_c", 0), ("sa4_", "sa5_", 0), ("sa6_", "sa7_", 0), ("sa9_", "sa10_", 0),
            ("sd0_a_b_0", "r20_c", 0.05758f), ("sd0_a_b_1", "r11_c", 0), ("sd0_a_b_2", "sd0_a_b_3", 0), ("sd0_a_b_3", "r13_c", 0),
        };
        static readonly string[] DraftCut = new[] { "c2_0_a_0", "c2_0_a_1", "c2_0_a_2", "c2_0_a_3", "c2_0_b_0", "c2_0_b_1", "c2_0_b_2", "c2_0_b_3", "g0_r3", "g0_r4", "l7_a_1", "l7_a_2", "l7_a_3", "l7_b_2", "l9_a_1", "l9_a_2", "l9_a_3", "l9_a_4", "l9_b_1", "l9_b_2", "l9_b_3", "l9_b_4", "r17remove_a_0", "sd0_a_b_0" };
        /// <summary>
        /// Each entry pairs an id with (Stat, amount) tuples, the same two values a Mod is built
        /// from.
        /// </summary>
        static readonly (string, (Stat, float)[])[] DraftMods = new (string, (Stat, float)[])[] {
            ("l7_m", new[] { (Stat.XpRate, 0.05f), (Stat.HomeRespawnRate, 0.15f) }),
        };
        static readonly (string, string)[] DraftNames = new (string, string)[] {
            ("b1a_m", "Outback Crossroads"), ("b8_3", "Radiant Outback Forks"), ("c2_10_0_m", "Outback Crossroads"), ("c3_14_11_m", "Outback Centre"), ("g0_bt", "Topside Jewel"),
            ("g0_hf", "Helheim Jewel"), ("g0_l1", "Home Approach"), ("g0_mb", "Bottomside Jewel"), ("g0_me", "Middle Earth Jewel"), ("g0_n1", "Topside Jewel"),
            ("g0_n2", "Bottomside Jewel"), ("g0_r1", "Home Stance"), ("g0_r2", "Home Stance"), ("l3_2_m", "Dartmouth Peak"), ("l9_2_m", "The Crooked Way"),
            ("r10_c", "Under Compression"), ("r13_c", "Lucky Seven"), ("r16_c", "Dyslexicure"), ("r2_c", "True and Proper"), ("sd1_a_b_0", "Wood Latch Left"),
            ("sd1_a_b_1", "Wood Latch Centre"), ("sd1_a_b_2", "Wood Latch Centre"), ("sd1_a_b_3", "Wood Latch Right"), ("sp1_a_", "Wood Latch Skirt"),
        };
        static readonly (string, string)[] DraftIcons = new (string, string)[] {
            ("g0_n1", "PowerJewelLlanberis"), ("g0_n2", "PowerJewelLlanberis"),
        };
        static readonly (string, string)[] DraftExtras = new (string, string)[] {
            ("t_m", "Tombstone Centre"),
        };
        // Sector 5's nodes, laid at a gate by FillSector.
        static readonly (string, NodeSize, float, float)[] Sector5Nodes = {
            ("sd5_a_b_0", NodeSize.Small, 420f, -40f), ("sd5_a_b_1", NodeSize.Small, 714f, -38f),
            ("sd5_a_b_2", NodeSize.Small, 624f, -9f),  ("sd5_a_b_3", NodeSize.Small, 436f, -38f),
            ("sp5_a_",    NodeSize.Small, 546f, 36f),
            ("br5_1", NodeSize.Small, 315f, 51f),  ("br5_2", NodeSize.Small, 530f, 38f),
            ("br5_3", NodeSize.Small, 715f, 22f),  ("br5_4", NodeSize.Small, 890f, 23f),
            ("c2_1_5", NodeSize.Small, 308f, 40f),  ("c2_3_5", NodeSize.Small, 327f, 37f),
            ("c2_5_5", NodeSize.Small, 552f, 12f),  ("c2_7_5", NodeSize.Small, 685f, 13f),
            ("c2_9_5", NodeSize.Small, 876f, 26f),  ("c2_11_5", NodeSize.Small, 1071f, 1f),
            ("c3_1_5", NodeSize.Small, 484f, 9f),   ("c3_3_5", NodeSize.Small, 775f, -3f),
            ("c3_5_5", NodeSize.Small, 1089f, -31f),
            ("c3_7_6", NodeSize.Small, 1089f, 31f), ("c3_9_6", NodeSize.Small, 775f, 4f),
            ("c3_11_6", NodeSize.Small, 484f, -9f), ("c3_13_6", NodeSize.Small, 1071f, -1f),
            ("c3_15_0", NodeSize.Small, 700f, -46f),  ("c3_17_0", NodeSize.Small, 1373f, -14f),
            ("c3_19_4", NodeSize.Small, 700f, 46f),   ("c3_21_4", NodeSize.Small, 1373f, 14f),
            ("lj_m_0", NodeSize.Small, 630f, 3f),   ("lj_m_1", NodeSize.Small, 718f, -4f),
            ("lj_m_2", NodeSize.Small, 817f, 9f),   ("lj_m_3", NodeSize.Small, 957f, 41f),
            ("lj_m_4", NodeSize.Small, 1152f, 62f), ("lj_m_5", NodeSize.Small, 1360f, 72f),
            ("lj_m_b0", NodeSize.Small, 975f, 14f), ("lj_m_b1", NodeSize.Small, 1070f, 21f),
            ("lj_m_6", NodeSize.Small, 1645f, 56f),
            ("le_a", NodeSize.Small, 406f, 18f),  ("le_b", NodeSize.Small, 528f, 17f),
            ("le_c", NodeSize.Small, 651f, 16f),  ("le_d", NodeSize.Small, 779f, 15f),
            ("le_e", NodeSize.Small, 900f, 19f),  ("le_f", NodeSize.Small, 1022f, 20f),
            ("g5_l",  NodeSize.Notable, 1259f, 9f),
            ("g5_m0", NodeSize.Mastery, 1095f, 15f),     ("g5_m1", NodeSize.Mastery, 784f, -16f),
            ("g5_n0", NodeSize.Notable, 1249f, 22f),
            ("g5_n1", NodeSize.Notable,  538f, -22f),    ("g5_n2", NodeSize.Notable, 1264f, -19f),
            ("sd5_b_b_0", NodeSize.Small, 421f, 40f), ("sd5_b_b_1", NodeSize.Small, 713f, 37f),
            ("sd5_b_b_2", NodeSize.Small, 623f, 8f),  ("sd5_b_b_3", NodeSize.Small, 436f, 38f),
            ("sp5_b_",    NodeSize.Small, 545f, -36f),
        };
        /// <summary>
        /// Every id listed here also appears in Sector5Nodes, so LayTable's Full resolves each one
        /// to the current side's copy. The order within a pair does not matter, since BendKey sorts
        /// it.
        /// </summary>
        static readonly (string, string, float)[] Sector5Links = {
            ("sd5_a_b_0", "br5_1", 0), ("br5_1", "br5_2", 0), ("br5_2", "br5_3", 0), ("br5_3", "br5_4", 0), ("br5_4", "c2_11_5", 0),
            ("c2_1_5", "br5_1", 0),    ("c2_3_5", "br5_2", 0),  ("c2_5_5", "br5_3", 0), ("c2_7_5", "c2_5_5", 0), ("c2_9_5", "c2_7_5", 0),
            ("c3_1_5", "br5_1", 0), ("c3_3_5", "c3_1_5", 0), ("c3_5_5", "c3_3_5", 0), ("c3_7_6", "c3_5_5", 0), ("c3_9_6", "c3_7_6", 0),
            ("c3_11_6", "c3_9_6", 0), ("c3_13_6", "c3_11_6", 0), ("c3_15_0", "sp5_a_", 0), ("c3_17_0", "c2_11_5", 0),
            ("c3_19_4", "c2_1_5", 0), ("c3_21_4", "c2_9_5", 0),  ("lj_m_0", "sd5_a_b_1", 0.03f), ("lj_m_1", "lj_m_0", 0),
            ("lj_m_2", "lj_m_1", 0),  ("lj_m_3", "lj_m_2", 0),  ("lj_m_4", "lj_m_3", 0), ("lj_m_5", "lj_m_4", 0),
            ("lj_m_b0", "lj_m_3", 0), ("lj_m_b1", "lj_m_b0", 0), ("lj_m_6", "lj_m_5", 0), ("g5_m0", "lj_m_5", 0),
            ("g5_l", "le_f", 0), ("le_a", "sd5_b_b_1", 0.03f), ("le_b", "le_a", 0), ("le_c", "le_b", 0), ("le_d", "le_c", 0),
            ("le_e", "le_d", 0), ("le_f", "le_e", 0), ("sd5_b_b_1", "sd5_b_b_3", 0), ("sd5_b_b_2", "sd5_a_b_2", 0),
            ("sd5_b_b_3", "sp5_b_", 0), ("g5_n0", "sd5_b_b_0", 0), ("sd5_b_b_0", "g5_n1", -0.07f), ("g5_n2", "sd5_b_b_2", 0), ("g5_m1", "sd5_b_b_2", 0),
        };
        #endregion
        /// <summary>
        /// Static readonly fields with no initializer, like the others of their kind below: the
        /// language lets only TreeR's static constructor assign them, and until then the
        /// reference-typed ones hold null.
        /// </summary>
        static readonly Dictionary<string, (string, string[])> Cats;
        static readonly Dictionary<string, string> Shorts;
        static readonly Dictionary<string, Branch> Fars;
        static readonly HashSet<string> OpenEnded;
        static readonly HashSet<string> HomeOnly;
        static readonly Dictionary<string, string> Icons;
        static readonly float[] TierScale;
        const float MinGap = 620f;
        static readonly Dictionary<string, int> Depth;
        static readonly Dictionary<int, TreeR.RingPlan> Gates;
        static readonly HashSet<string> FirstRingIds;
        static readonly string[] RingTags;
        static readonly (string, string, string, (Stat, float)[])[] Handmade;
        static readonly HashSet<string> HandmadeIds;
        const float WeaponTarget = 1.2f;
        const float RunBudgetNear = .25f;
        const float RunBudgetFar = .125f;
        static readonly Branch[] RunHome;
        static readonly HashSet<string> SpeedMenus;
        const float MenuSpeedAnswer = .01f;
        const float RimRadius = 3850f;
        const float HomeRing = 2000f;
        static readonly TreeR.Key BareHands;
        static readonly HashSet<string> KeystoneHosts;
        static int keyN = 0;   // consumed by the generic keystone table
        const string AttrCat = "Attributes";
        static readonly string[] AttrTags;
        const string QolCat = "Convenience";
        static readonly string[] QolTags;
        const string RootCat = "Start";
        static readonly string[] RootTags;
    }
}
