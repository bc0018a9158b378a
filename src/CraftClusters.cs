/*
 * Builds and caches the clusters of CraftTree nodes in each chunk, and the chunk's entrances, then
 * answers queries about them. Ensure rebuilds everything whenever the tree text instance, the node
 * count or the chunk count changes. The rebuild turns Links into an undirected adjacency list,
 * flood-fills each chunk's non-path nodes into clusters, collects each cluster's outside
 * neighbours, and picks the entrances. Each query calls Ensure first and returns the cached
 * collections themselves, or shared empty ones for null or unknown chunks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PassiveTree
{
    // Everything that ties nodes of a chunk into a shape on its own.
    //
    // A cluster is a connected group of non-path nodes inside one chunk, joined by any
    // link. Its `Around` is every node linked to it from outside. A chunk's entrances
    // are the travel nodes around its clusters or, when there are none, every
    // non-entrance node around them that is not Small.
    public static class CraftClusters
    {
        /// <summary>
        /// Path nodes never join a cluster, so they are what separates one cluster from another.
        /// </summary>
        public static bool IsPath(CraftTree.CNode n)
            => n.Size == NodeSize.Travel || n.Size == NodeSize.Small || n.Size == NodeSize.Cross || n.Entry;

        public sealed class Cluster
        {
            public string Chunk;
            public readonly HashSet<string> Nodes = new HashSet<string>(StringComparer.Ordinal);
            public readonly HashSet<string> Around = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// byNode also serves as the visited set for the flood fill across all chunks.
        /// </summary>
        private static readonly Dictionary<string, List<Cluster>> byChunk = new Dictionary<string, List<Cluster>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Cluster> byNode = new Dictionary<string, Cluster>(StringComparer.Ordinal);
        private static readonly Dictionary<string, HashSet<string>> entrances = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// These shared empty collections are returned for null or unknown chunks.
        /// </summary>
        private static readonly HashSet<string> noEntrances = new HashSet<string>(StringComparer.Ordinal);
        private static readonly List<Cluster> none = new List<Cluster>();
        private static string builtFor;
        // The cache is also keyed on the node and chunk counts.
        private static int builtNodes = -1, builtChunks = -1;

        private static void Ensure()
        {
            if (!CraftTree.Loaded) CraftTree.Load();
            // The text is compared by reference, so a new string instance rebuilds the cache even
            // when its content is the same.
            if (object.ReferenceEquals(builtFor, CraftTree.Text) && builtNodes == CraftTree.Nodes.Count && builtChunks == CraftTree.Chunks.Count) return;

            byChunk.Clear();
            byNode.Clear();
            entrances.Clear();

            // Each link is stored in both directions; a repeated link only adds a repeated entry,
            // which the visited check ignores.
            System.Collections.Generic.Dictionary<string, List<string>> adj = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> l in CraftTree.Links)
            {
                List<string> la; if (!adj.TryGetValue(l.Key, out la)) adj[l.Key] = la = new List<string>();
                la.Add(l.Value);
                List<string> lb; if (!adj.TryGetValue(l.Value, out lb)) adj[l.Value] = lb = new List<string>();
                lb.Add(l.Key);
            }

            foreach (CraftTree.Chunk ch in CraftTree.Chunks)
            {
                // The graph is global; a cluster never crosses a chunk.
                HashSet<string> pool = new HashSet<string>(ch.Nodes.Where(id => CraftTree.Nodes.TryGetValue(id, out CraftTree.CNode n) && !IsPath(n)), StringComparer.Ordinal);
                List<Cluster> made = new List<Cluster>();
                foreach (string start in pool)
                {
                    // Because byNode is global, a node listed in two chunks belongs only to the
                    // cluster of the first chunk that reaches it.
                    if (byNode.ContainsKey(start)) continue;
                    Cluster c = new Cluster { Chunk = ch.Id };
                    Stack<string> work = new Stack<string>();
                    work.Push(start); c.Nodes.Add(start); byNode[start] = c;
                    while (work.Count > 0)
                    {
                        string x = work.Pop();
                        List<string> links;
                        if (!adj.TryGetValue(x, out links)) continue;
                        foreach (string y in links)
                        {
                            // Only pool nodes are joined, so for A–B–C with B a Travel node, A and
                            // C form separate clusters, each with B in Around.
                            if (!pool.Contains(y) || byNode.ContainsKey(y)) continue;
                            byNode[y] = c; c.Nodes.Add(y); work.Push(y);
                        }
                    }
                    // The ring: everything else touching the cluster.
                    foreach (string x in c.Nodes)
                    {
                        List<string> links;
                        if (!adj.TryGetValue(x, out links)) continue;
                        foreach (string y in links)
                            if (!c.Nodes.Contains(y)) c.Around.Add(y);
                    }
                    made.Add(c);
                }
                byChunk[ch.Id] = made;

                HashSet<string> open = new HashSet<string>(StringComparer.Ordinal);
                foreach (Cluster c in made)
                    foreach (string a in c.Around)
                    {
                        CraftTree.CNode n;
                        if (CraftTree.Nodes.TryGetValue(a, out n) && n.Size == NodeSize.Travel) open.Add(a);
                    }
                // The fallback runs only when no Travel node touches any cluster of the chunk; it
                // takes Cross nodes and other non-Small, non-Entry neighbours.
                if (open.Count == 0)
                    foreach (Cluster c in made)
                        foreach (string a in c.Around)
                        {
                            CraftTree.CNode n;
                            if (CraftTree.Nodes.TryGetValue(a, out n) && !n.Entry && n.Size != NodeSize.Small) open.Add(a);
                        }
                entrances[ch.Id] = open;
            }
            builtFor = CraftTree.Text; builtNodes = CraftTree.Nodes.Count; builtChunks = CraftTree.Chunks.Count;
        }

        public static Cluster Of(string node)
        {
            Ensure();
            Cluster c; return node != null && byNode.TryGetValue(node, out c) ? c : null;
        }

        public static List<Cluster> In(string chunk) { Ensure(); List<Cluster> r; return chunk != null && byChunk.TryGetValue(chunk, out r) ? r : none; }
        public static HashSet<string> Entrances(string chunk) { Ensure(); HashSet<string> r; return chunk != null && entrances.TryGetValue(chunk, out r) ? r : noEntrances; }
        /// <summary>
        /// This is false for a chunk with no entrances.
        /// </summary>
        public static bool EntranceTaken(string chunk, Func<string, bool> taken) => Entrances(chunk).Any(taken);

        // A cluster is revealed once any node around it is held.
        public static bool Revealed(Cluster c, Func<string, bool> held) => c != null && c.Around.Any(held);
        /// <summary>
        /// A chunk with no clusters gives false here, even though All over an empty list would be
        /// true.
        /// </summary>
        public static bool AllRevealed(string chunk, Func<string, bool> held) { List<Cluster> cs = In(chunk); return cs.Count > 0 && cs.All(c => Revealed(c, held)); }
        public static int RevealedCount(string chunk, Func<string, bool> held) => In(chunk).Count(c => Revealed(c, held));
    }
}
