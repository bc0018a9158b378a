/*
 * Generates a seeded, layered room graph and converts it to and from text. Make fills columns of
 * Nodes floor by floor, each floor's room columns followed by one boss column. It then links every
 * column to the next, so a floor's last rooms feed its boss and each boss feeds the next floor's
 * first column. Node ids equal list positions, which Encode and Decode rely on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>Branching paths: from the entrance you choose the first room of a column,
    /// rooms lead onward, and more than one can be open at once. Each floor ends in a boss;
    /// beating it opens the next floor.</summary>
    public sealed class Route
    {
        public sealed class Node
        {
            public int Id;
            public int Layer;
            public Trial Trial;
            public int Floor = 1;
            public bool IsBoss => Trial == Trial.Boss;
            public readonly List<int> Next = new List<int>();
        }

        public readonly List<Node> Nodes = new List<Node>();
        public readonly List<int> Start = new List<int>();
        public int Length;
        public int Floors = 1;

        /// <summary>
        /// This is the layer of the last node, the final boss, so boss layers are included: 2
        /// floors of 5 rooms give 12, while Length gives 10.
        /// </summary>
        public int Rooms => Nodes.Count == 0 ? 0 : Nodes[Nodes.Count - 1].Layer;
        /// <summary>
        /// The last node added is the final floor's boss.
        /// </summary>
        public int Boss => Nodes.Count - 1;
        public Node this[int id] => id >= 0 && id < Nodes.Count ? Nodes[id] : null;

        /// <summary>
        /// -1 stands for the entrance and yields Start. An unknown id yields an empty list.
        /// </summary>
        public List<int> NextOf(int node) => node < 0 ? Start : this[node]?.Next ?? new List<int>();

        public static int FloorsOf(int tier) => Mathf.Clamp(tier, 1, 4);

        public static Route Make(int seed, int tier) => Make(seed, tier, FloorsOf(tier));

        public static Route Make(int seed, int tier, int floors)
        {
            // Every random choice below draws from this one generator, so the graph depends only
            // on the seed, the counts and the definition tables.
            System.Random rng = new System.Random(seed ^ 0x2A11);
            int rooms = HallsDefs.FloorRooms;
            var r = new Route();
            r.Floors = Mathf.Clamp(floors, 1, 7);
            r.Length = r.Floors * rooms;
            List<List<Node>> cols = new List<List<Node>>();
            int layer = 0;
            int mid = (rooms + 1) / 2;
            for (int floor = 1; floor <= r.Floors; floor++)
            {
                // Column widths rise to mid, then fall. With 5 rooms mid is 3: k 1 gets 2 or 3, k
                // 2 gets 3 or 4, k 3 gets 4, k 4 gets 3 or 4 but no wider than k 3, and the last
                // column is forced to 2.
                int[] n = new int[rooms + 1];
                for (int k = 1; k <= rooms; k++)
                {
                    if (rooms == 1) n[k] = 2 + rng.Next(2);
                    else if (k <= mid) n[k] = Mathf.Clamp(1 + k + rng.Next(2), 2, 4);
                    else n[k] = Mathf.Clamp(n[mid] - (k - mid) + rng.Next(2), 2, n[k - 1]);
                }
                if (rooms > 1) n[rooms] = 2;
                List<Trial> prev = new List<Trial>();
                for (int k = 1; k <= rooms; k++)
                {
                    layer++;
                    List<Trial> pool = HallsDefs.Trials.Where(x => HallsDefs.Unlocked(x, floor)).ToList();
                    if (pool.Count == 0) pool = HallsDefs.Trials.ToList();
                    // Trials from the previous column are left out so neighbouring columns differ,
                    // falling back to the whole pool when none remain. A column never repeats a
                    // trial.
                    List<Trial> deck = pool.Where(x => !prev.Contains(x)).OrderBy(_ => rng.Next()).ToList();
                    if (deck.Count == 0) deck = pool.OrderBy(_ => rng.Next()).ToList();
                    List<Node> col = new List<Node>();
                    for (int i = 0; i < Mathf.Min(n[k], deck.Count); i++)
                    {
                        var node = new Node { Id = r.Nodes.Count, Layer = layer, Floor = floor, Trial = deck[i % deck.Count] };
                        r.Nodes.Add(node);
                        col.Add(node);
                    }
                    cols.Add(col);
                    prev = col.Select(x => x.Trial).ToList();
                }
                // The boss gets its own layer after the floor's rooms, so layer numbers run on
                // across floors.
                layer++;
                var boss = new Node { Id = r.Nodes.Count, Layer = layer, Floor = floor, Trial = Trial.Boss };
                r.Nodes.Add(boss);
                cols.Add(new List<Node> { boss });
            }
            foreach (Node n in cols[0]) r.Start.Add(n.Id);
            for (int c = 0; c < cols.Count - 1; c++)
            {
                List<Node> a = cols[c], b = cols[c + 1];
                // A column at least as wide as the one before it, unless it is a lone boss, gets
                // two or three links per source; otherwise one or two. A single source links to
                // every target.
                bool merge = b.Count >= a.Count && b.Count != 1;
                for (int i = 0; i < a.Count; i++)
                {
                    // Spreads sources evenly over b: 2 sources onto 3 targets aim at indices 0 and
                    // 2. The tiny random term only breaks ties.
                    float target = a.Count == 1 ? (b.Count - 1) * 0.5f : i * (b.Count - 1) / (float)(a.Count - 1);
                    List<Node> order = b.OrderBy(x => Mathf.Abs(b.IndexOf(x) - target) + (float)rng.NextDouble() * 0.01f).ToList();
                    int take = a.Count == 1 ? b.Count : merge ? Mathf.Min(b.Count, 2 + rng.Next(2)) : Mathf.Min(b.Count, 1 + rng.Next(2));
                    for (int k = 0; k < take; k++) a[i].Next.Add(order[k].Id);
                    a[i].Next.Sort();
                }
                // Any target still unlinked gets a link from the source at the nearest scaled
                // position. The 100 penalty steers away from sources that already have three
                // links.
                foreach (Node node in b)
                    if (!a.Any(x => x.Next.Contains(node.Id)))
                    {
                        Node from = a.OrderBy(x => (x.Next.Count >= 3 ? 100f : 0f) + Mathf.Abs(a.IndexOf(x) * (b.Count - 1f) / Mathf.Max(1, a.Count - 1) - b.IndexOf(node))).First();
                        from.Next.Add(node.Id);
                        from.Next.Sort();
                    }
            }
            return r;
        }

        /// <summary>Which floor to show: the floor just opened past the boss you beat, else the floor you are on.</summary>
        public int ShownFloor(int node, List<int> doors)
        {
            // Before entering (node -1), or for an unknown id, floor 1 is shown.
            if (node < 0) return 1;
            Node n = this[node];
            if (n == null) return 1;
            if (n.IsBoss && doors != null && doors.Count > 0) return this[doors[0]]?.Floor ?? n.Floor;
            return n.Floor;
        }

        public List<Node> Ahead(int node)
        {
            var seen = new HashSet<int>();
            // Breadth-first from the doors after node, which are the Start list for -1. Each id is
            // visited once, so rooms reachable by several paths appear once.
            var q = new Queue<int>(NextOf(node));
            while (q.Count > 0)
            {
                int c = q.Dequeue();
                if (!seen.Add(c)) continue;
                foreach (int n in NextOf(c)) q.Enqueue(n);
            }
            return seen.Select(i => this[i]).Where(n => n != null).ToList();
        }

        public string Encode()
        {
            var sb = new System.Text.StringBuilder();
            // Length,Floors, then '|' and the start ids joined by '.', then one '|layer,trial,next
            // ids,floor' group per node; ids are implied by position.
            sb.Append(Length).Append(',').Append(Floors).Append('|').Append(string.Join(".", Start));
            foreach (Node n in Nodes) sb.Append('|').Append(n.Layer).Append(',').Append((int)n.Trial).Append(',').Append(string.Join(".", n.Next)).Append(',').Append(n.Floor);
            return sb.ToString();
        }

        public static Route Decode(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            try
            {
                string[] p = s.Split('|');
                string[] h = p[0].Split(',');
                // A missing floor count, or a node's missing floor field, reads as 1. Any parse or
                // index error, such as an absent start part, returns null through the catch.
                var r = new Route { Length = int.Parse(h[0], CultureInfo.InvariantCulture), Floors = h.Length > 1 ? int.Parse(h[1], CultureInfo.InvariantCulture) : 1 };
                foreach (string x in p[1].Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries)) r.Start.Add(int.Parse(x, CultureInfo.InvariantCulture));
                for (int i = 2; i < p.Length; i++)
                {
                    string[] f = p[i].Split(',');
                    var n = new Node { Id = i - 2, Layer = int.Parse(f[0], CultureInfo.InvariantCulture), Trial = (Trial)int.Parse(f[1], CultureInfo.InvariantCulture) };
                    if (f.Length > 2) foreach (string x in f[2].Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries)) n.Next.Add(int.Parse(x, CultureInfo.InvariantCulture));
                    if (f.Length > 3) n.Floor = int.Parse(f[3], CultureInfo.InvariantCulture);
                    r.Nodes.Add(n);
                }
                return r;
            }
            catch { return null; }
        }
    }
}
