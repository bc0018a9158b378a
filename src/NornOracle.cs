/*
 * Turns passive keystones into rune gates by rewriting the live tree node in place and keeping its
 * original fields so it can be given back later. Open converts a node, refreshes portals and
 * areas, then allocates it, and undoes everything if allocation fails. Arrange rebuilds the gates
 * from the comma-joined id list in the player's custom data, and Sync closes the gates that exceed
 * the kept count or are unallocated. Every change goes back through Save. The gates dictionary,
 * the order list and the touched set are static, so all callers share them. The saturation code
 * adds a share of extra effectiveness to eligible allocated nodes that lie within a radius of an
 * allocated portal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    // Rune gates: a keystone the player may turn into a portal node. How many
    // gates a build may hold comes from the NornGates stat; gates the kept
    // wheel can no longer hold are closed by Sync. Allocated gates also boost
    // the effectiveness of eligible nodes within the saturation radius.
    public static class NornOracle
    {
        /// <summary>
        /// Key in the player's custom data under which Save stores the gate ids joined by commas,
        /// in gate order.
        /// </summary>
        public const string SaveKey = "pt.norn.gates";
        public const string GateKey = "norn-gate";
        public const int PortalChoice = -2;

        // Local diagnostics.
        public static int Opened;
        public static int Closed;
        public static float LastShare;
        public static int LastBoosted;

        public static string GateName { get { return L.Id(GateKey, "Rune Gate"); } }

        // The class-adjusted stat table: base table plus the class tree rows.
        private static StatSet Rows(Player p)
        {
            if (p == null) return null;

            var rows = new StatSet();
            ClassTrees.AddStats(rows, p, null);
            return rows;
        }

        // Gates the current wheel supports.
        public static int Slots(Player p)
        {
            var rows = Rows(p);
            // The stat is rounded and floored at zero, so 1.6 gives 2 slots and a negative total
            // gives 0.
            return rows == null ? 0 : Mathf.Max(0, Mathf.RoundToInt(rows.Get(Stat.NornGates)));
        }

        // The kept wheel's gate count (-1 where nothing is kept yet).
        public static int Kept(Player p)
        {
            if (p == null) return 0;
            // A negative value from ClassTrees.Kept means no kept wheel yet, and it comes back as
            // -1 so callers can tell it apart from a real count of zero.
            float kept = ClassTrees.Kept(p, Stat.NornGates, Rows(p));
            return kept < 0f ? -1 : Mathf.Max(0, Mathf.RoundToInt(kept));
        }

        // Saturation: the radius around allocated gates. 0 = off.
        public static float SaturationRadius(Player p)
        {
            var rows = Rows(p);
            if (rows == null) return 0f;
            float tier = rows.Get(Stat.PortalSaturation);
            // The tier is rounded and clamped into the table's index range, so tier 2.4 reads
            // entry 2, tier 0.3 reads entry 0 and any tier past the end reads the last entry.
            return tier <= 0f ? 0f : LootAffixes.RadiusUnits[
                Mathf.Clamp(Mathf.RoundToInt(tier), 0, LootAffixes.RadiusUnits.Length - 1)];
        }

        // The effectiveness above 1 granted to nodes near allocated gates.
        public static float SaturationShare(Player p)
        {
            var rows = Rows(p);
            if (rows == null || rows.Get(Stat.PortalSaturation) <= 0f) return 0f;
            // Effectiveness is applied to a base of 1 for slotted affected passives, and only the
            // excess counts: 1.25 gives a share of 0.25, and anything at or below 1 gives 0.
            float wisdom = rows.Apply(Stat.EffectivenessPct, 1f, Subjects.Of(Subject.AffectedPassive).Slotted());
            return Mathf.Max(0f, wisdom - 1f);
        }

        // ---- The gates ---------------------------------------------------

        public static int Count { get { return gates.Count; } }
        public static IEnumerable<string> Gates { get { return order; } }

        public static bool IsGate(string id) { return id != null && gates.ContainsKey(id); }

        public static string KeystoneName(string id)
        {
            Orig orig;
            // Returns the original keystone's localized name, or null when the id is not a gate.
            return gates.TryGetValue(id, out orig) ? L.Id(orig.NameKey ?? id, orig.Name) : null;
        }

        // Ids whose displayed identity changed since the last read.
        public static HashSet<string> TakeTouched()
        {
            // The set is copied before it is cleared, so the caller keeps its ids while new
            // touches collect in a fresh set.
            var ids = new HashSet<string>(touched);
            touched.Clear();
            return ids;
        }

        public static bool Offered(Progress pr, Node n)
        {
            var p = pr?.Owner;
            Node roll;
            // The identity check requires the exact instance held in Tree.Nodes, because Convert
            // rewrites that instance in place. The count test leaves room for at least one more
            // gate.
            return p != null && n != null
                && n.Size == NodeSize.Keystone && !n.Broken
                && !gates.ContainsKey(n.Id)
                && !ClassTrees.IsClassNode(n)
                && Tree.Nodes.TryGetValue(n.Id, out roll) && roll == n // never a clone
                && !pr.Allocated.Contains(n.Id)
                && gates.Count < Slots(p);
        }

        public static bool CanOpen(Progress pr, Node n, int pointsLeft = -1)
        {
            if (!Offered(pr, n)) return false;
            // A negative pointsLeft falls back to the progress's available points, and callers
            // checking a different budget pass their own.
            int left = pointsLeft < 0 ? pr.AvailablePoints : pointsLeft;
            return left > 0 && (Progress.FreeAllocation || TreePaths.Allows(pr, n));
        }

        public static bool Open(Progress pr, string id)
        {
            var p = pr?.Owner;
            Node n;
            if (p == null || !Tree.Nodes.TryGetValue(id, out n) || !CanOpen(pr, n))
                return false;

            // The node becomes a portal before allocation, so Allocate already sees the new portal
            // layout. If allocation fails, the node is restored and portals and areas are rebuilt
            // to undo the conversion.
            Convert(n);
            Tree.FindPortals(); // its wayside neighbours become portals now
            TreeAreas.Invalidate();
            if (!pr.Allocate(id))
            {
                Restore(id);
                Tree.FindPortals();
                TreeAreas.Invalidate();
                return false;
            }

            // Counters and Save run only after a successful allocation.
            Opened++;
            Link.Count("asc.runegate.gate.open", 1L);
            Save(p);
            Plugin.Log?.LogInfo("[Norn] gate opened at " + id + " (" + gates.Count + "/" + Slots(p) + ")");
            UI.TreeWindow.RevealChanged();
            return true;
        }

        // Rebuilds the gates from the saved id list: distinct ids of live,
        // non-class keystones, capped at the kept wheel's count. Gates not in
        // that list are restored to their original keystones.
        public static void Arrange(Progress pr)
        {
            var p = pr?.Owner;
            if (p == null) return;

            string csv;
            // A missing or empty value yields no wanted ids.
            var wanted = p.m_customData.TryGetValue(SaveKey, out csv) && !string.IsNullOrEmpty(csv)
                    ? csv.Split(',') : new string[0];
            int cap = Kept(p);
            // With no kept count there is no cap.
            if (cap < 0) cap = int.MaxValue;

            var chosen = new List<string>();
            var changed = false;
            foreach (var raw in wanted)
            {
                var id = raw.Trim();
                // Blank, duplicate and over-cap ids are skipped, so with cap 2 and "a,b,c" only a
                // and b are chosen, and c is restored below if it was a gate.
                if (id.Length == 0 || chosen.Contains(id) || chosen.Count >= cap) continue;

                Node n;
                if (!Tree.Nodes.TryGetValue(id, out n) || n == null) continue;
                Orig orig;
                // An id already converted on this same node instance is kept as it stands. A
                // record pointing at another instance is dropped, and the live node is converted
                // afresh.
                if (gates.TryGetValue(id, out orig) && orig.Node == n) { chosen.Add(id); continue; }

                if (n.Size == NodeSize.Keystone && !ClassTrees.IsClassNode(n))
                {
                    if (gates.ContainsKey(id)) gates.Remove(id);
                    Convert(n);
                    chosen.Add(id);
                    changed = true;
                }
            }

            // Shed everything else still carrying the identity.
            foreach (var victim in gates.Keys.ToList())
            {
                if (chosen.Contains(victim)) continue;
                Restore(victim);
                changed = true;
            }

            // Order is replaced by the chosen ids, so the saved list follows the accepted order.
            order.Clear();
            order.AddRange(chosen);

            // Portals and areas are rebuilt only when a node changed identity. Save always runs,
            // so the stored list is rewritten in its trimmed and capped form.
            if (changed)
            {
                Tree.FindPortals();
                TreeAreas.Invalidate();
            }
            Save(p);
        }

        // Closes gates the kept wheel no longer supports, along with any gate
        // that is not allocated, so a switch never leaves a standing
        // allocation above its count.
        public static bool Sync(Progress pr)
        {
            var p = pr?.Owner;
            if (p == null || gates.Count == 0) return false;

            int budget = Kept(p);
            int kept = 0;
            // A budget of -1 means there is no kept count, and nothing is closed.
            if (budget < 0) return false; // no verdict — touch nothing

            var closing = new List<string>();
            // The loop walks a copy of order because stale ids are removed from it. The first
            // budget allocated gates in order survive: with budget 1 and gates a and b both
            // allocated, b closes.
            foreach (var id in order.ToList())
            {
                if (!gates.ContainsKey(id))
                    order.Remove(id);
                else if (pr.Allocated.Contains(id) && kept < budget)
                    kept++;
                else
                    closing.Add(id);
            }
            if (closing.Count == 0) return false;

            // The road is captured before any allocation is removed and handed to DropCutOff after
            // the gates are restored.
            var road = pr.RoadNow();
            foreach (var id in closing)
            {
                // Choices are cleared only for ids that were actually allocated.
                if (pr.Allocated.Remove(id))
                    pr.Choices.Remove(id);
                Restore(id);
                Closed++;
            }
            Tree.FindPortals();
            TreeAreas.Invalidate();
            Save(p);
            Plugin.Log?.LogInfo("[Norn] gates closed: " + string.Join(", ", closing) + " (" + gates.Count + "/" + budget + ")");
            pr.DropCutOff(road);
            pr.AfterChange();
            UI.TreeWindow.RevealChanged();
            return true;
        }

        private static void Save(Player p)
        {
            if (p == null)
                return;

            // An empty order removes the key instead of storing an empty string.
            if (order.Count == 0)
                p.m_customData.Remove(SaveKey);
            else
                p.m_customData[SaveKey] = string.Join(",", order);
        }

        // Turns a keystone into a gate in place, remembering what it was.
        private static void Convert(Node n)
        {
            // Stores every field the conversion overwrites, plus the node reference that Restore
            // uses to check identity.
            gates[n.Id] = new Orig
            {
                Node = n,
                Size = n.Size,
                Name = n.Name,
                Icon = n.Icon,
                Extra = n.Extra,
                MasteryId = n.MasteryId,
                NameKey = n.NameKey,
                Mods = n.Mods,
                Options = n.Options,
                MasteryNotable = n.MasteryNotable
            };
            // Order keeps first-conversion order and never lists an id twice.
            if (!order.Contains(n.Id)) order.Add(n.Id);

            n.Size = NodeSize.Portal;
            n.Name = GateName;
            n.NameKey = GateKey;
            n.Icon = null;
            n.Extra = null;
            n.MasteryId = null;
            // The gate gets an empty mod list and grants no mods, while the original list stays in
            // Orig.
            n.Mods = new List<Mod>();
            n.Options = null;
            n.MasteryNotable = false;
            touched.Add(n.Id);
        }

        // Gives a gate its keystone back, if the node is still the live one.
        private static void Restore(string id)
        {
            Orig orig;
            if (!gates.TryGetValue(id, out orig)) return;

            var n = orig.Node;
            Node live;
            // Fields are written back only when the node is still the live instance. Either way
            // the record is dropped and the id is marked touched.
            if (Tree.Nodes.TryGetValue(id, out live) && live == n)
            {
                n.Size = orig.Size;
                n.Name = orig.Name;
                n.NameKey = orig.NameKey;
                n.Icon = orig.Icon;
                n.Extra = orig.Extra;
                n.MasteryId = orig.MasteryId;
                n.Mods = orig.Mods ?? new List<Mod>();
                n.Options = orig.Options;
                n.MasteryNotable = orig.MasteryNotable;
            }
            gates.Remove(id);
            order.Remove(id);
            touched.Add(id);
        }

        internal static void ResetForTest()
        {
            // The keys are copied because Restore mutates gates.
            foreach (var id in gates.Keys.ToList())
                Restore(id);
            order.Clear();
            touched.Clear();
            Tree.FindPortals();
        }

        // ---- Saturation --------------------------------------------------

        // Positions of the allocated portals.
        private static List<Vector2> Centres(Progress pr)
        {
            var centres = new List<Vector2>();
            foreach (var id in Tree.Portals)
            {
                Node n;
                // Only allocated portals that still have a node count as centres.
                if (pr.IsAllocated(id) && Tree.Nodes.TryGetValue(id, out n) && n != null)
                    centres.Add(n.Pos);
            }
            return centres;
        }

        private static bool Near(List<Vector2> centres, Vector2 at, float r)
        {
            // Squared distances avoid a square root, and a node exactly at the radius counts as
            // near.
            float r2 = r * r;
            for (int i = 0; i < centres.Count; i++)
            {
                if ((at - centres[i]).sqrMagnitude <= r2) return true;
            }
            return false;
        }

        private static bool Eligible(Node n, Progress pr)
        {
            // Sockets, portals, class nodes, nodes no longer in the tree and nodes not visible to
            // this progress never receive the boost.
            return n != null
                && n.Size != NodeSize.Socket && n.Size != NodeSize.Portal
                && !ClassTrees.IsClassNode(n)
                && Tree.Nodes.ContainsKey(n.Id)
                && TreeAreas.Visible(n, pr);
        }

        // Adds the saturation share to every eligible allocated node near an
        // allocated portal.
        public static Dictionary<string, float> WithPortalBoost(Dictionary<string, float> boosts, Player p, Progress pr, IEnumerable<string> allocated)
        {
            float share = SaturationShare(p);
            float radius = SaturationRadius(p);
            // The diagnostics are reset on every call, including the early returns.
            LastShare = share;
            LastBoosted = 0;
            if (share <= 0f || radius <= 0f || pr == null || allocated == null) return boosts;

            var centres = Centres(pr);
            if (centres.Count == 0) return boosts;

            boosts = boosts ?? new Dictionary<string, float>();
            var seen = new HashSet<string>();
            foreach (var id in allocated)
            {
                Node n;
                // The seen set gives a repeated id the share only once. The share adds to any
                // boost already present: 0.1 plus 0.25 becomes 0.35.
                if (id == null || !seen.Add(id) || !Tree.Nodes.TryGetValue(id, out n)
                    || !Eligible(n, pr) || !Near(centres, n.Pos, radius))
                    continue;

                float had;
                boosts.TryGetValue(id, out had);
                boosts[id] = had + share;
                LastBoosted++;
            }
            return boosts;
        }

        // The boost shown for a node, cached per frame.
        public static float BoostOf(Progress pr, Node n)
        {
            var p = pr?.Owner;
            if (p == null || !Eligible(n, pr)) return 0f;

            // The cache is keyed on frame, progress, allocated count and gate count. Later calls
            // in the same frame with none of these changed only run the distance test.
            int frame = Time.frameCount;
            int allocated = pr.Allocated.Count;
            if (shown.Frame != frame || shown.Pr != pr || shown.Allocated != allocated || shown.Gates != gates.Count)
            {
                float share = SaturationShare(p);
                float radius = SaturationRadius(p);
                // Centres stays null when share or radius is zero, so every node then gets 0.
                shown = (frame, pr, allocated, gates.Count, share, radius,
                    share > 0f && radius > 0f ? Centres(pr) : null);
            }
            if (shown.Centres == null) return 0f;
            return Near(shown.Centres, n.Pos, shown.Radius) ? shown.Share : 0f;
        }

        private static readonly Dictionary<string, Orig> gates = new Dictionary<string, Orig>(StringComparer.Ordinal);
        private static readonly List<string> order = new List<string>();
        private static readonly HashSet<string> touched = new HashSet<string>();

        /// <summary>
        /// The starting frame of -1 forces a computation on the first call.
        /// </summary>
        private static (int Frame, Progress Pr, int Allocated, int Gates, float Share, float Radius, List<Vector2> Centres) shown
            = (-1, null, 0, 0, 0f, 0f, null);

        /// <summary>
        /// Snapshot of a keystone before conversion, and the only source Restore uses to rebuild
        /// it.
        /// </summary>
        private sealed class Orig
        {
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
    }
}
