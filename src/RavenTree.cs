/*
 * Keeps two per-character perks in static state that belongs to one owner at a time: a marked road
 * of node ids leading to a keystone, and a nest circle that rewrites the mastery notables it
 * covers into sockets while keeping their originals. The road is found by a zero-one breadth-first
 * search from the root. Mark, Place and Lift change this state on request, Sync drops it when the
 * granting stat is no longer kept, and Arrange rebuilds it from the player's custom data. Every
 * change takes pr.RoadNow() first, then invalidates TreeAreas, and passes that earlier snapshot to
 * DropCutOff before AfterChange. Ids of changed nodes collect until TakeTouched drains them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The ravens: a marked road to a reachable keystone, and a nest that turns the notables around a point into
    /// jewel sockets until it is lifted or the flag granting it is gone.
    /// </summary>
    public static class RavenTree
    {
        /// <summary>
        /// Custom-data key for the nest centre, stored by the nest Save as "x,y" rounded to whole
        /// units.
        /// </summary>
        public const string NestKey = "pt.raven.nest";
        public const string SocketNameKey = "ui.tree.raven-nest-socket";
        /// <summary>
        /// Running counts of successful Marks, refused Marks, and sockets that Clear or SyncNest
        /// took off the allocation; ResetForTest leaves them as they are.
        /// </summary>
        public static int Flights;
        public static int Refused;
        public static int SocketsDropped;

        // ---------------------------------------------------------------------------------------
        // The road
        // ---------------------------------------------------------------------------------------

        public const string PathKey = "pt.raven.path";

        /// <summary>
        /// The road runs in order from the first unpaid node to the keystone, and roadSet mirrors
        /// it for lookups. Only SetRoad rebuilds them, so they never hold a duplicate or an id that
        /// was absent from Tree.Nodes when the road was set.
        /// </summary>
        private static readonly List<string> road = new List<string>();
        private static readonly HashSet<string> roadSet = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Null whenever the road is empty, so Road and OnRoad give nothing to any player but this
        /// one.
        /// </summary>
        private static Player roadOwner;
        /// <summary>
        /// Raised on every SetRoad, including clears, so a change can be noticed without comparing
        /// lists.
        /// </summary>
        public static int RoadVersion;
        /// <summary>Why the last Mark refused. Cleared at the top of Mark.</summary>
        public static string Why;

        // The character's class-tree stats plus any dev affixes.
        private static StatSet Rows(Player p)
        {
            // Builds a fresh StatSet on each call, so every flag check recomputes the class-tree
            // stats; it returns null only for a null player.
            if (p == null) return null;
            StatSet s = new StatSet();
            ClassTrees.AddStats(s, p, null);
            if (Progress.DevAffixes.Count > 0) s.AddAll(Progress.DevAffixes);
            return s;
        }

        private static bool Flag(Player p, Stat stat)
        {
            StatSet s = Rows(p);
            return s != null && s.Get(stat) > 0f;
        }

        public static bool HasPath(Player p)
        {
            StatSet s = Rows(p);
            return s != null && s.Get(Stat.FlockRoad) > 0f;
        }

        public static bool HasNest(Player p)
        {
            StatSet s = Rows(p);
            return s != null && s.Get(Stat.FlockNest) > 0f;
        }

        /// <summary>
        /// The Has methods read the live stat sum, while the Keeps methods ask ClassTrees.Kept, and
        /// Sync and Arrange use only the Keeps answer to decide whether saved state survives.
        /// </summary>
        private static bool Keeps(Player p, Stat stat)
        {
            return p != null && ClassTrees.Kept(p, stat, Rows(p)) != 0f;
        }

        public static bool KeepsPath(Player p) { return Keeps(p, Stat.FlockRoad); }
        public static bool KeepsNest(Player p) { return Keeps(p, Stat.FlockNest); }

        /// <summary>How many nest sockets can be held; zero or less means no limit.</summary>
        public static int Cap
        {
            get
            {
                // A tunable of 2.6 rounds to 3. Zero or a negative value becomes int.MaxValue,
                // which NestHeld can never reach.
                int cap = Mathf.RoundToInt(Tunables.Of("raven.nest-sockets"));
                return cap <= 0 ? int.MaxValue : cap;
            }
        }

        /// <summary>
        /// What a jewel in a nest socket gives beyond its normal effect, as a fraction; never below -1.
        /// </summary>
        public static float JewelEffect(Player p)
        {
            StatSet s = Rows(p);
            // A summed stat of -1.5 comes back as -1, and a null player gives 0.
            return s == null ? 0f : Mathf.Max(-1f, s.Get(Stat.NestJewelEffect));
        }

        /// <summary>Whether unique jewels are barred from the nest sockets.</summary>
        public static bool NoUniques(Player p)
        {
            return Flag(p, Stat.NestNoUniques);
        }

        /// <summary>A jewel the ravens will not put in their own socket.</summary>
        public static bool RejectsJewel(string node, Player p, Jewels.Kind kind)
        {
            // A jewel is refused only when it is unique, it sits in a nest socket, and the
            // no-uniques flag is present; a null kind is never refused.
            return IsNestSocket(node)
                && kind != null
                && kind.Rarity == ItemRarity.Unique
                && NoUniques(p);
        }

        /// <summary>The jewel effect of a nest socket, or 0 for any other node.</summary>
        public static float SocketEffect(string node, Player p)
        {
            return IsNestSocket(node) ? JewelEffect(p) : 0f;
        }

        public static float Radius
        {
            get
            {
                // Scales the first radius unit by the tunable, floored at 0.05, so a tunable of 0
                // or below still gives a circle of 0.05 units.
                return LootAffixes.RadiusUnits[0] * Mathf.Max(0.05f, Tunables.Of("raven.nest-radius"));
            }
        }

        /// <summary>Would the ravens fly for this keystone right now: reachable, untaken, not a class node, visible.</summary>
        public static bool PathOffered(Progress pr, Node n)
        {
            // The live check rejects a Node object that Tree.Nodes no longer holds under its id,
            // so a stale node from a replaced tree is never offered.
            Player player = pr == null ? null : pr.Owner;
            Node live;
            return player != null && n != null
                && n.Size == NodeSize.Keystone && !n.Broken && !ClassTrees.IsClassNode(n)
                && Tree.Nodes.TryGetValue(n.Id, out live) && live == n
                && !pr.Allocated.Contains(n.Id)
                && TreeAreas.Visible(n, pr)
                && HasPath(player);
        }

        private static bool FreeGate(string id)
        {
            return Tree.FreeGates && Tree.IsGate(id);
        }

        // Nodes already held cost nothing; a free gate counts as held when it is allowed.
        private static bool Held(Progress pr, Node m)
        {
            // Held nodes cost nothing, so the search walks through them without paying. A free
            // gate counts as held when it is already allowed, or when gates are left and TreePaths
            // allows it.
            if (pr.Allocated.Contains(m.Id)) return true;
            if (!FreeGate(m.Id)) return false;
            return pr.GateAllowed(m.Id) || (pr.GatesTaken < pr.GateLimit && TreePaths.Allows(pr, m));
        }

        // Whether the road may pass through a node it has to pay for: any other keystone is a wall.
        private static bool Step(Progress pr, Node m, Node target)
        {
            // Step is reached only for nodes that are not held, so a free gate arriving here is
            // one that Held found not allowed.
            if (m.Broken || ClassTrees.IsClassNode(m) || FreeGate(m.Id)) return false;
            if (m != target && m.Size == NodeSize.Keystone) return false;
            if (!TreeAreas.Visible(m, pr)) return false;
            // When gates are not free, a gate costs a point like any other node, but it is refused
            // once the gate count is used up.
            if (!Tree.FreeGates && Tree.IsGate(m.Id) && pr.GatesTaken >= pr.GateLimit) return false;
            // A non-mastery node tied to masteries can only be crossed once at least one of those
            // masteries is allocated.
            if (m.Size != NodeSize.Mastery && m.MasteryUnlocks != null)
            {
                if (!m.MasteryUnlocks.Any(pr.Allocated.Contains)) return false;
            }
            if (NestFull(pr, m.Id, null)) return false;   // the count is full, the road does not thread that socket
            return true;
        }

        /// <summary>
        /// Cheapest way in: walk outward from the root, paying a point for every node not yet held, free for
        /// the ones you own, and stop the moment it arrives.
        /// </summary>
        public static List<string> PathTo(Progress pr, Node target)
        {
            // Needs a chosen path in TreePaths and a node named root; otherwise it returns null,
            // which Mark treats as no road.
            if (pr == null || target == null || TreePaths.Chosen == null) return null;
            if (!Tree.Nodes.ContainsKey("root")) return null;

            // Free steps go to the front of the deque and paid steps to the back, so ids leave the
            // queue in order of cost.
            Dictionary<string, int> cost = new Dictionary<string, int>(StringComparer.Ordinal) { { "root", 0 } };
            Dictionary<string, string> back = new Dictionary<string, string>(StringComparer.Ordinal);
            LinkedList<string> queue = new LinkedList<string>();
            queue.AddFirst("root");
            while (queue.Count > 0)
            {
                string id = queue.First.Value;
                queue.RemoveFirst();
                // The search stops only when the target is taken off the queue, not when it is
                // first reached, because a cheaper route through free nodes may still be waiting
                // at the front.
                if (id == target.Id) break;
                Node from;
                if (!Tree.Nodes.TryGetValue(id, out from) || from == null) continue;
                // An id can be queued again after a cheaper cost is found, and each copy reads the
                // current lowest cost from the dictionary.
                int here = cost[id];
                foreach (string next in TreeTraversal.Outgoing(from))
                {
                    Node m;
                    if (!Tree.Nodes.TryGetValue(next, out m) || m == null) continue;
                    int step;
                    if (Held(pr, m)) step = 0;
                    else if (!Step(pr, m, target)) continue;
                    else step = 1;
                    int total = here + step;
                    int known;
                    // Relaxes only on a strictly lower total, so among equal-cost routes the one
                    // found first keeps its back link.
                    if (!cost.TryGetValue(next, out known) || known > total)
                    {
                        cost[next] = total;
                        back[next] = id;
                        if (step == 0) queue.AddFirst(next); else queue.AddLast(next);
                    }
                }
            }
            // The target has a back link only if some route reached it; the root never gets one.
            if (!back.ContainsKey(target.Id)) return null;

            List<string> result = new List<string>();
            // Follows back links from the target to the root, leaving out the root, free gates and
            // ids no longer in Tree.Nodes.
            for (string id = target.Id; id != null && id != "root"; id = back.TryGetValue(id, out string prev) ? prev : null)
            {
                if (Tree.Nodes.ContainsKey(id) && !FreeGate(id)) result.Add(id);
            }
            result.Reverse();
            int skip = 0;
            while (skip < result.Count && pr.Allocated.Contains(result[skip])) skip++;
            result.RemoveRange(0, skip);
            return result;
        }

        public static string NoRoad { get { return L.Id("ui.tree.raven-path-none", "No road the ravens can fly to this keystone from your tree"); } }

        public static IReadOnlyList<string> Road(Progress pr)
        {
            // Any other player's progress gets an empty array instead of this road.
            return pr == null || pr.Owner == null || pr.Owner != roadOwner ? (IReadOnlyList<string>)new string[0] : road;
        }

        public static bool OnRoad(Progress pr, string id)
        {
            return id != null && pr != null && pr.Owner != null && pr.Owner == roadOwner && roadSet.Contains(id);
        }

        public static string RoadTarget(Progress pr)
        {
            IReadOnlyList<string> r = Road(pr);
            // The last entry is the keystone, because PathTo ends at its target.
            return r.Count > 0 ? r[r.Count - 1] : null;
        }

        public static bool Mark(Progress pr, string id)
        {
            Why = null;
            Player player = pr == null ? null : pr.Owner;
            Node n;
            if (player == null || !Tree.Nodes.TryGetValue(id, out n) || !PathOffered(pr, n))
            {
                Why = NoRoad;
                Refused++;
                return false;
            }
            List<string> path = PathTo(pr, n);
            // A null path and an empty path are both refused and both count in Refused.
            if (path == null || path.Count == 0)
            {
                Why = NoRoad;
                Refused++;
                return false;
            }

            // The road is captured before SetRoad so that DropCutOff receives the state from
            // before the change.
            HashSet<string> held = pr.RoadNow();
            SetRoad(player, path);
            Save(player, path);
            TreeAreas.Invalidate();
            Flights++;
            Link.Count("asc.raven.path", 1);
            Plugin.Log?.LogInfo(string.Format("[Raven] road marked to {0}: {1} nodes", id, path.Count));
            pr.DropCutOff(held);
            pr.AfterChange();
            return true;
        }

        /// <summary>
        /// Keeps only ids present in Tree.Nodes, and the first occurrence of each wins. If nothing
        /// is left, the owner becomes null, so a road made only of unknown ids counts as no road.
        /// </summary>
        private static void SetRoad(Player p, List<string> ids)
        {
            road.Clear();
            roadSet.Clear();
            if (ids != null)
            {
                foreach (string id in ids)
                {
                    if (Tree.Nodes.ContainsKey(id) && roadSet.Add(id)) road.Add(id);
                }
            }
            roadOwner = road.Count > 0 ? p : null;
            RoadVersion++;
        }

        private static void Save(Player p, List<string> ids)
        {
            if (p == null) return;
            // Saved as the ids joined by commas; ArrangeRoad splits them on the same separator.
            if (ids == null || ids.Count == 0) p.m_customData.Remove(PathKey);
            else p.m_customData[PathKey] = string.Join(",", ids);
        }

        private static bool SyncRoad(Progress pr)
        {
            Player player = pr == null ? null : pr.Owner;
            // Acts only when this player owns a non-empty road and no longer keeps the path stat,
            // and returns whether anything changed.
            if (player == null || roadOwner != player || road.Count == 0 || KeepsPath(player)) return false;
            HashSet<string> held = pr.RoadNow();
            SetRoad(null, null);
            Save(player, null);
            TreeAreas.Invalidate();
            Plugin.Log?.LogInfo("[Raven] road mark gone with the flag");
            pr.DropCutOff(held);
            pr.AfterChange();
            return true;
        }

        private static void ArrangeRoad(Progress pr)
        {
            Player p = pr == null ? null : pr.Owner;
            if (p == null) return;
            List<string> ids = null;
            string s;
            if (p.m_customData.TryGetValue(PathKey, out s) && !string.IsNullOrEmpty(s))
            {
                // Trimming first means blank entries from doubled or trailing commas are dropped.
                ids = s.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            }
            // With no saved road, or with the stat not kept, the static road is cleared whoever
            // owned it. The custom-data key is removed only when a saved road was read.
            if (ids == null || !KeepsPath(p))
            {
                SetRoad(null, null);
                if (ids != null) p.m_customData.Remove(PathKey);
                TreeAreas.Invalidate();
                return;
            }
            // Loaded ids are not costed again or checked against PathOffered; SetRoad only drops
            // ids absent from the tree.
            SetRoad(p, ids);
            TreeAreas.Invalidate();
        }

        // ---------------------------------------------------------------------------------------
        // The nest
        // ---------------------------------------------------------------------------------------

        private sealed class Orig
        {
            /// <summary>
            /// Holds every field that Convert overwrites, plus the Node instance itself, so Clear
            /// can tell whether Tree.Nodes still holds the same object.
            /// </summary>
            public Node Node;
            public NodeSize Size;
            public string Name;
            public string Icon;
            public string Extra;
            public string MasteryId;
            public string NameKey;
            public List<Mod> Mods;
            public List<NodeOption> Options;
            public bool MasteryNotable;
        }

        /// <summary>
        /// The keys are exactly the current nest sockets, and each value holds what that node was
        /// before conversion.
        /// </summary>
        private static readonly Dictionary<string, Orig> sockets = new Dictionary<string, Orig>(StringComparer.Ordinal);
        private static readonly HashSet<string> touched = new HashSet<string>();
        /// <summary>
        /// nestOn, nestAt and nestOwner describe the single nest in play, and every public query
        /// checks the owner, so another player's progress sees no nest.
        /// </summary>
        private static bool nestOn;
        private static Vector2 nestAt;
        private static Player nestOwner;

        public static TreeAreas.Area NestArea(Progress pr)
        {
            if (!nestOn || pr == null || pr.Owner == null || pr.Owner != nestOwner) return null;
            return new TreeAreas.Area { Kind = TreeAreas.Kind.Nest, Center = nestAt, Radius = Radius, Mutes = true, Pr = pr };
        }

        public static bool NestOn(Progress pr)
        {
            return nestOn && pr != null && pr.Owner != null && pr.Owner == nestOwner;
        }

        public static Vector2 NestAt { get { return nestAt; } }

        /// <summary>A node the ravens turned into a socket.</summary>
        public static bool IsNestSocket(string id) { return id != null && sockets.ContainsKey(id); }

        /// <summary>The ids the ravens turned into sockets.</summary>
        public static IEnumerable<string> NestSockets { get { return sockets.Keys; } }

        public static bool Sleeps(Progress pr, Node n)
        {
            return TreeAreas.Sleeps(NestArea(pr), n);
        }

        /// <summary>A node a nest turns into a socket where it covers it: a mastery notable outside the class trees and the skeleton.</summary>
        public static bool NestTake(Node n)
        {
            return n != null && n.IsMasteryNotable && !ClassTrees.IsClassNode(n) && !TreeAreas.Skeleton(n);
        }

        /// <summary>Whether the current player's nest puts n to sleep.</summary>
        public static bool Dormant(Node n) { return Sleeps(Progress.Current, n); }

        /// <summary>Not put to sleep by the current player's nest.</summary>
        public static bool Awake(Node n) { return !Dormant(n); }

        /// <summary>A node the ravens sit on: inside the nest's circle, or one of its sockets.</summary>
        public static bool InNest(Progress pr, Node n)
        {
            TreeAreas.Area nest = NestArea(pr);
            return nest != null && n != null && (IsNestSocket(n.Id) || nest.Contains(n.Pos));
        }

        /// <summary>Sockets held: the allocated ones and the ones `marked` names. `except` is left out of the count.</summary>
        public static int NestHeld(Progress pr, Func<string, bool> marked = null, string except = null)
        {
            // Counts sockets that are either allocated or named by marked; except lets NestFull
            // ask whether one more socket would fit.
            if (pr == null) return 0;
            int n = 0;
            foreach (string id in sockets.Keys)
            {
                if (id == except) continue;
                if (pr.Allocated.Contains(id) || (marked != null && marked(id))) n++;
            }
            return n;
        }

        /// <summary>Whether an unallocated socket cannot be taken because the count is already reached.</summary>
        public static bool NestFull(Progress pr, string id, Func<string, bool> marked = null)
        {
            // Example with Cap 2, sockets S1 and S2 allocated and S3 free: for S3 the count is 2,
            // which reaches the cap, so S3 is full. A socket that is already allocated is never
            // reported full.
            return pr != null && IsNestSocket(id) && !pr.Allocated.Contains(id) && NestHeld(pr, marked, except: id) >= Cap;
        }

        public static bool JewelsInNest()
        {
            foreach (string id in sockets.Keys)
            {
                if (Jewels.In(id) != null) return true;
            }
            return false;
        }

        /// <summary>Why these nodes cannot be refunded, or null: a node granting the nest cannot leave while
        /// jewels sit in its sockets. No side effect.</summary>
        public static string RefundBlocked(Player p, IEnumerable<Node> leaving)
        {
            // Blocks only while this player's nest is on and at least one socket holds a jewel.
            // Any leaving node that carries a FlockNest mod then blocks the whole refund.
            if (p == null || !nestOn || nestOwner != p || !JewelsInNest()) return null;
            foreach (Node n in leaving)
            {
                if (n != null && n.Mods != null && n.Mods.Any(m => m.Key == Stat.FlockNest)) return NestJewelsFirst;
            }
            return null;
        }

        public static string NestJewelsFirst { get { return L.Id("ui.tree.raven-nest-jewels-first", "Remove all jewels from the ravens' nest sockets first"); } }

        /// <summary>
        /// The nodes the ravens changed since the last call, once each; the set is emptied.
        /// </summary>
        public static HashSet<string> TakeTouched()
        {
            // Copies the set before clearing it, so the caller owns the returned set.
            HashSet<string> now = new HashSet<string>(touched);
            touched.Clear();
            return now;
        }

        /// <summary>
        /// Sets the nest at a point, dropping any earlier nest and its allocated sockets.
        /// </summary>
        public static bool Place(Progress pr, Vector2 at)
        {
            Player player = pr == null ? null : pr.Owner;
            // Placing needs the live stat through HasNest, whereas Sync and Arrange go by
            // KeepsNest.
            if (player == null || !HasNest(player)) return false;

            HashSet<string> held = pr.RoadNow();
            // Unallocates and restores every socket of the old nest before the new circle is
            // converted. A node inside both circles therefore comes back as a fresh, unallocated
            // socket.
            Clear(pr, dropHeld: true);
            nestOn = true;
            // Rounded to whole units to match the integer format that Save writes, so the value
            // read back in ArrangeNest compares equal to nestAt.
            nestAt = new Vector2(Mathf.Round(at.x), Mathf.Round(at.y));
            nestOwner = player;
            // NestArea depends on nestOn and nestOwner, so both are set before Convert runs.
            Convert(pr);
            Save(player);
            TreeAreas.Invalidate();
            Link.Count("asc.raven.nest", 1);
            Plugin.Log?.LogInfo(string.Format("[Raven] nest at {0:0},{1:0}: {2} sockets", at.x, at.y, sockets.Count));
            pr.DropCutOff(held);
            pr.AfterChange();
            UI.TreeWindow.RevealChanged();
            return true;
        }

        /// <summary>
        /// Removes the nest: every socket goes back to the node it was, and allocated sockets are dropped.
        /// </summary>
        public static bool Lift(Progress pr)
        {
            Player player = pr == null ? null : pr.Owner;
            if (player == null || !NestOn(pr)) return false;

            HashSet<string> held = pr.RoadNow();
            Clear(pr, dropHeld: true);
            Save(player);
            TreeAreas.Invalidate();
            Plugin.Log?.LogInfo("[Raven] nest lifted");
            pr.DropCutOff(held);
            pr.AfterChange();
            UI.TreeWindow.RevealChanged();
            return true;
        }

        public static bool Sync(Progress pr)
        {
            bool a = SyncRoad(pr);
            bool b = SyncNest(pr);
            return a || b;
        }

        /// <summary>
        /// Drops the nest when its flag is gone, or the allocated sockets past the count (in id order) when it is kept.
        /// </summary>
        private static bool SyncNest(Progress pr)
        {
            Player player = pr == null ? null : pr.Owner;
            if (player == null || !nestOn || nestOwner != player) return false;
            // With the stat kept, only sockets over the cap are taken off; without it, the whole
            // nest goes.
            bool keep = KeepsNest(player);
            List<string> over = new List<string>();
            if (keep)
            {
                // Allocated sockets are sorted by ordinal id, and those from index Cap onward are
                // over the count. Example: with Cap 2 and sockets c, a and b allocated, they sort
                // to a, b, c, so c is taken off.
                List<string> held = sockets.Keys.Where(pr.Allocated.Contains).OrderBy(id => id, StringComparer.Ordinal).ToList();
                for (int i = Cap; i < held.Count; i++) over.Add(held[i]);
                // If the stat is kept and nothing is over the count, the method returns with no
                // refresh.
                if (over.Count == 0) return false;
            }

            HashSet<string> held2 = pr.RoadNow();
            if (!keep)
            {
                Clear(pr, dropHeld: true);
                Save(player);
                Plugin.Log?.LogInfo("[Raven] nest gone with the flag");
            }
            else
            {
                foreach (string id in over)
                {
                    // Only sockets actually removed from Allocated lose their choice and count as
                    // dropped; the nodes stay sockets.
                    if (pr.Allocated.Remove(id))
                    {
                        pr.Choices.Remove(id);
                        SocketsDropped++;
                    }
                }
                Plugin.Log?.LogInfo("[Raven] nest sockets past the count taken off: " + string.Join(", ", over));
            }
            TreeAreas.Invalidate();
            pr.DropCutOff(held2);
            pr.AfterChange();
            UI.TreeWindow.RevealChanged();
            return true;
        }

        /// <summary>
        /// Rereads the saved road and nest for the current player.
        /// </summary>
        public static void Arrange(Progress pr)
        {
            ArrangeRoad(pr);
            ArrangeNest(pr);
        }

        private static void ArrangeNest(Progress pr)
        {
            Player p = pr == null ? null : pr.Owner;
            if (p == null) return;
            Vector2 at;
            bool want = TryRead(p, out at);
            // Skips the rebuild when this same nest is already in place and every converted node
            // is still the live instance in Tree.Nodes.
            if (nestOn && nestOwner == p && want && at == nestAt)
            {
                // Already applied, unless the tree's nodes were replaced since.
                if (sockets.Values.All(o => { Node live; return Tree.Nodes.TryGetValue(o.Node.Id, out live) && live == o.Node; })) return;
            }
            // Clear gets this progress only when it belonged to the previous nest owner, and it
            // never drops allocations here, so a reload keeps allocated sockets. Another player's
            // nest nodes are still restored.
            Clear(nestOwner == p ? pr : null, dropHeld: false);
            // With no saved nest, or with the stat not kept, the key is removed and nothing is
            // converted.
            if (!want || !KeepsNest(p))
            {
                p.m_customData.Remove(NestKey);
                TreeAreas.Invalidate();
                return;
            }
            nestOn = true;
            nestAt = at;
            nestOwner = p;
            Convert(pr);
            TreeAreas.Invalidate();
        }

        /// <summary>Resets all static state, for tests.</summary>
        internal static void ResetForTest()
        {
            // Restores and forgets the nest without touching any allocation, then empties touched
            // after Clear has added to it.
            Clear(null, dropHeld: false);
            touched.Clear();
            SetRoad(null, null);
            TreeAreas.Invalidate();
        }

        private static bool TryRead(Player p, out Vector2 at)
        {
            at = Vector2.zero;
            // Reads "x,y" with the invariant culture, and anything other than exactly two
            // parseable parts means no nest.
            if (p == null || p.m_customData == null || !p.m_customData.TryGetValue(NestKey, out string s) || string.IsNullOrEmpty(s)) return false;
            string[] t = s.Split(',');
            float x, z;
            if (t.Length != 2 || !float.TryParse(t[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(t[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return false;
            at = new Vector2(x, z);
            return true;
        }

        private static void Save(Player p)
        {
            if (p == null) return;
            if (!nestOn) p.m_customData.Remove(NestKey);
            else p.m_customData[NestKey] = nestAt.x.ToString("0", CultureInfo.InvariantCulture) + "," + nestAt.y.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Every mastery notable the nest affects becomes a socket, the same node changed in place, with its
        /// original state kept for Clear.
        /// </summary>
        private static void Convert(Progress pr)
        {
            // Does nothing unless the nest is on and owned by this progress's player.
            TreeAreas.Area nest = NestArea(pr);
            if (nest == null) return;
            // Iterates a list copied from the node values rather than the live collection.
            foreach (Node n in Tree.Nodes.Values.ToList())
            {
                // Only mastery notables the circle affects are converted, and only if they are
                // outside class trees and are not skeleton nodes; every other node in the circle
                // keeps its state.
                if (n == null || !n.IsMasteryNotable || ClassTrees.IsClassNode(n) || TreeAreas.Skeleton(n) || !TreeAreas.Affects(nest, n)) continue;
                // The original values are stored before the node is rewritten, so Clear can put
                // them back.
                sockets[n.Id] = new Orig
                {
                    Node = n, Size = n.Size, Name = n.Name, Icon = n.Icon, Extra = n.Extra, MasteryId = n.MasteryId, NameKey = n.NameKey,
                    Mods = n.Mods, Options = n.Options, MasteryNotable = n.MasteryNotable
                };
                n.Size = NodeSize.Socket;
                n.Name = "Nest Socket";
                n.NameKey = SocketNameKey;
                n.Icon = null;
                n.Extra = null;
                n.MasteryId = null;
                // A new empty list leaves the socket with no stats, while the original list object
                // stays in Orig.
                n.Mods = new List<Mod>();
                n.Options = null;
                n.MasteryNotable = false;
                // Any choice recorded for the notable is removed, since the node no longer carries
                // options.
                pr.Choices.Remove(n.Id);
                touched.Add(n.Id);
            }
        }

        /// <summary>
        /// Restores a socket only while Tree.Nodes still holds the same instance, so a replaced
        /// tree keeps its new nodes. Every id goes into touched either way.
        /// </summary>
        private static void Clear(Progress pr, bool dropHeld)
        {
            foreach (KeyValuePair<string, Orig> pair in sockets)
            {
                Orig o = pair.Value;
                Node n = o.Node;
                // Allocations and choices are dropped only when dropHeld is set and a progress is
                // given.
                if (dropHeld && pr != null && pr.Allocated.Remove(pair.Key))
                {
                    pr.Choices.Remove(pair.Key);
                    SocketsDropped++;
                }
                Node live;
                if (Tree.Nodes.TryGetValue(pair.Key, out live) && live == n)
                {
                    n.Size = o.Size;
                    n.Name = o.Name;
                    n.NameKey = o.NameKey;
                    n.Icon = o.Icon;
                    n.Extra = o.Extra;
                    n.MasteryId = o.MasteryId;
                    // A null original mod list comes back as an empty list.
                    n.Mods = o.Mods ?? new List<Mod>();
                    n.Options = o.Options;
                    n.MasteryNotable = o.MasteryNotable;
                }
                touched.Add(pair.Key);
            }
            // nestAt and nestOwner keep their old values, but every query checks nestOn first.
            sockets.Clear();
            nestOn = false;
        }
    }
}
