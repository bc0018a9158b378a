using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>
    /// A board, placed: one chamber per filled cell, the seams between open neighbours, and where the
    /// arena and the return lobby sit. No Unity object; it only holds the arithmetic.
    /// </summary>
    public sealed class HallMapPlan
    {
        /// <summary>Distance between cell centres; an edge lies <see cref="Edge"/> from a centre.</summary>
        public const float Pitch = 40f;
        /// <summary>
        /// An edge is half a pitch, so neighbouring cells meet exactly on their shared edge; CellAt
        /// counts that edge inclusive on both sides and returns whichever cell comes first in the
        /// list.
        /// </summary>
        public const float Edge = 20f;
        public const float HallHalf = 16f;

        public HallMap Map;
        public readonly List<PlacedCell> Cells = new List<PlacedCell>();
        public readonly List<PlacedSeam> Seams = new List<PlacedSeam>();
        /// <summary>Where the arena's own hall sits, in run-local space.</summary>
        public Vector3 ArenaAt;
        /// <summary>Where the return lobby sits, in run-local space.</summary>
        public Vector3 LobbyAt;
        /// <summary>The arena's biome, resolved.</summary>
        public Theme ArenaBiome;
        /// <summary>The arena's cell index on the board.</summary>
        public int BossIndex;
        /// <summary>Whether the map has an arena.</summary>
        public bool HasArena;
        public RoomDef TopRoom;
        public PlacedCell Entry => Cells.FirstOrDefault(c => c.Entry);

        /// <summary>The arena's footprint relative to <see cref="ArenaAt"/> -- one definition, so the
        /// placement and <see cref="Verify"/> cannot disagree.</summary>
        public static readonly Vector3 ArenaMin = new Vector3(-32, 0, 0);
        public static readonly Vector3 ArenaMax = new Vector3(32, 24, 72);
        /// <summary>Where the return lobby sits, in run-local space.</summary>
        public static readonly Vector3 Lobby = new Vector3(0, 0, -20f);
        /// <summary>True for a point inside a hall, given in the hall's own space.</summary>
        public static bool InHall(Vector3 hallLocal) =>
            Mathf.Abs(hallLocal.x) < 25f && hallLocal.z > -45f && hallLocal.z < 0.3f
            && hallLocal.y > -8f && hallLocal.y < 24f;

        /// <summary>The centre of cell (c, r) in run-local space, columns counted from the entry's.</summary>
        public Vector3 CellPos(int c, int r) =>
            new Vector3((c - (Map != null ? Map.EntryC : 0)) * Pitch, 0f, r * Pitch);

        public static Vector3 Delta(Side s)
        {
            var (dc, dr) = HallMap.Delta(s);
            return new Vector3(dc, 0, dr);
        }

        /// <summary>
        /// Assumes the four sides are numbered 0 to 3 in turn around the compass, so adding two and
        /// masking with 3 gives the reverse: side 1 maps to 3, side 3 to (5 &amp; 3) = 1.
        /// </summary>
        public static Side Opposite(Side s) => (Side)(((int)s + 2) & 3);
        /// <summary>
        /// A quarter turn per step of the side's number; side 2 faces 180 degrees.
        /// </summary>
        public static float Yaw(Side s) => (int)s * 90f;

        public static HallMapPlan Of(HallMap m)
        {
            var p = new HallMapPlan { Map = m };
            if (m == null) return p;

            // In a v2 map the room picks the biome and a cell without one is the entrance's own.
            for (var r = 0; r < m.H; r++)
            for (var c = 0; c < m.W; c++)
            {
                // The boss cell gets no chamber; the arena stands there, and seams into it are
                // resolved against BossIndex below.
                if (!m.Filled(c, r) || m.IsBoss(c, r)) continue;
                var entry = m.IsEntry(c, r);
                var def = entry ? null : HallMapDefs.Get(m.RoomAt(c, r));
                var open = 0;
                foreach (Side s in Enum.GetValues(typeof(Side)))
                    if (m.Connected(c, r, s)) open |= 1 << (int)s;
                // Bit 4 is side 2 under the shift above, so the entry always opens that way onto
                // its hall seam even when the map connects nothing there; Verify skips that side
                // for the entry for the same reason.
                if (entry) open |= 4;
                p.Cells.Add(new PlacedCell
                {
                    C = c, R = r, Index = r * m.W + c,
                    Biome = entry ? m.Biome : def != null ? def.Biome : m.Biome,
                    Room  = def,
                    Entry = entry,
                    Ctx   = new CellCtx { Open = open, Entry = entry, Room = !entry },
                    At    = p.CellPos(c, r),
                });
            }

            // The arena always sits on the top row at column BossC, so its index is row H-1 times
            // W plus BossC; on a 4x5 board with BossC 2 that is 4*4+2 = 18.
            p.BossIndex = (m.H - 1) * m.W + m.BossC;
            p.HasArena = m.HasBoss;
            p.TopRoom  = HallMapDefs.Get(m.TopRoom);
            p.ArenaBiome = m.BossBiome;
            // Pulled back by one Edge, so the arena's near side lies on the top cell's south edge,
            // where the seam from the row below meets it.
            p.ArenaAt = p.CellPos(m.BossC, m.H - 1) + new Vector3(0, 0, -20f);
            p.LobbyAt = Lobby;

            var entryCell = p.Entry;
            if (entryCell != null) p.Seams.Add(new PlacedSeam
            {
                At = entryCell.At + Delta(Side.S) * Edge, Yaw = 0, A = m.Biome, B = entryCell.Biome,
                CellA = entryCell.Index, CellB = -1, // the hall: CellB is a sentinel, never an index
                Side = Side.S
            });

            // Only north and east, so each edge is emitted exactly once; two doors at one edge would
            // be two overlapping wall sets.
            foreach (var c in p.Cells)
                foreach (var s in new[] { Side.N, Side.E })
                {
                    if (!c.Ctx.IsOpen(s)) continue;
                    var (dc, dr) = HallMap.Delta(s);
                    int nc = c.C + dc, nr = c.R + dr;
                    Theme b; int bIndex;
                    if (m.IsBoss(nc, nr)) { b = p.ArenaBiome; bIndex = p.BossIndex; }
                    else
                    {
                        var nb = p.Cells.FirstOrDefault(o => o.C == nc && o.R == nr);
                        // A north or east side can be open toward a cell with no chamber; no seam
                        // is placed, and Verify reports that side as opening into the void.
                        if (nb == null) continue;
                        b = nb.Biome; bIndex = nb.Index;
                    }
                    p.Seams.Add(new PlacedSeam
                    {
                        At = c.At + Delta(s) * Edge, Yaw = Yaw(s), A = c.Biome, B = b,
                        CellA = c.Index, CellB = bIndex, Side = s
                    });
                }
            return p;
        }

        /// <summary>The cell whose footprint holds <paramref name="local"/>, by position, or null.
        /// One predicate: within <see cref="Edge"/> of the centre on both axes, edge inclusive.</summary>
        public PlacedCell CellAt(Vector3 local)
        {
            foreach (var c in Cells)
                if (Mathf.Abs(local.x - c.At.x) <= Edge && Mathf.Abs(local.z - c.At.z) <= Edge) return c;
            return null;
        }

        public PlacedCell Cell(int index)
        {
            foreach (var c in Cells) if (c.Index == index) return c;
            return null;
        }

        /// <summary>Inside the arena's box; always false when the plan has no arena.</summary>
        public bool InArena(Vector3 local)
        {
            if (!HasArena) return false;
            var l = local - ArenaAt;
            return l.x > ArenaMin.x && l.x < ArenaMax.x && l.z > ArenaMin.z - 0.5f && l.z < ArenaMax.z && l.y > -6 && l.y < 30f;
        }

        /// <summary>Inside a chamber or the arena, within the head room.</summary>
        public bool InGrid(Vector3 local)
            => local.y > -12f && local.y < 30f && (CellAt(local) != null || InArena(local));

        /// <summary>Inside the return lobby.</summary>
        public bool InLobby(Vector3 local) => InHall(local - LobbyAt);

        /// <summary>Cell indices from the entrance to the arena, in the order reached -- or to the last
        /// cell reached when there is no arena. Empty when the goal cannot be reached.</summary>
        public List<int> MainPath()
        {
            var m = Map;
            var prev = new Dictionary<int, int>();
            var q = new Queue<int>();
            // Cell indices are r*W+c, so the entry on row 0 has index EntryC. With no arena the
            // goal is -1, which no index matches, and the search runs until the queue is empty.
            int start = m.EntryC, goal = HasArena ? BossIndex : -1, end = start;
            prev[start] = -1; q.Enqueue(start);
            while (q.Count > 0)
            {
                // end records the last cell dequeued, which is the farthest by breadth-first
                // order; that becomes the goal when there is no arena.
                int i = q.Dequeue(); end = i;
                if (i == goal) break;
                int c = i % m.W, r = i / m.W;
                foreach (Side s in Enum.GetValues(typeof(Side)))
                {
                    if (!m.Connected(c, r, s)) continue;
                    var (dc, dr) = HallMap.Delta(s);
                    int j = (r + dr) * m.W + (c + dc);
                    // Recording prev on enqueue keeps each cell queued only once, and the first
                    // predecessor found lies on a shortest path.
                    if (!prev.ContainsKey(j)) { prev[j] = i; q.Enqueue(j); }
                }
            }
            if (goal < 0) goal = end;
            var path = new List<int>();
            if (!prev.ContainsKey(goal)) return path;
            // The entry's prev is -1, which stops the walk back.
            for (int i = goal; i >= 0; i = prev[i]) path.Insert(0, i);
            return path;
        }

        /// <summary>Why this plan should not be played; empty when it can be. Covers bounds, the entry
        /// and boss cells, rooms that exist, reachability, open edges with a partner, the anchors of
        /// every layout, the arena's footprint, boss prefabs (only against a live world) and the cell
        /// budget.</summary>
        public List<string> Verify()
        {
            var e = new List<string>();
            var m = Map;
            if (m == null) { e.Add("no map"); return e; }
            // The board is at least 2 wide and 3 tall: row 0 holds the entry, the top row is
            // reserved for the arena, and at least one row of rooms goes between them.
            if (m.W < 2 || m.H < 3 || m.W > 8 || m.H > 8) e.Add($"board {m.W}x{m.H} out of range");
            if (!HallMapDefs.Supported(m.Biome)) e.Add($"entrance biome {m.Biome} has no boss");
            if (!m.Open(m.EntryC, 0)) e.Add("entry cell not on the board");
            if (!m.Open(m.BossC, m.H - 1)) e.Add("boss cell not on the board");

            foreach (var c in m.Cells)
            {
                var def = HallMapDefs.Get(c.Room);
                if (def == null) e.Add($"unknown room {c.Room} at {c.C},{c.R}");
                if (!m.Open(c.C, c.R)) e.Add($"room on a closed cell {c.C},{c.R}");
                if (m.IsBoss(c.C, c.R)) { if (def != null && def.Type != RoomType.BossRoom) e.Add($"the top cell holds {c.Room}, not a boss room"); }
                else if (c.R == m.H - 1) e.Add($"room on the reserved boss row {c.C},{c.R}");
                if (m.IsEntry(c.C, c.R)) e.Add("room on the entry cell");
            }
            if (m.Cells.GroupBy(c => c.C + "," + c.R).Any(g => g.Count() > 1)) e.Add("two rooms on one cell");

            // Every room must be reachable from the entry, and so must the boss.
            var seen = new HashSet<int> { m.EntryC }; var q = new Queue<int>(); q.Enqueue(m.EntryC);
            while (q.Count > 0)
            {
                int i = q.Dequeue(); int c = i % m.W, r = i / m.W;
                foreach (Side s in Enum.GetValues(typeof(Side)))
                {
                    if (!m.Connected(c, r, s)) continue;
                    var (dc, dr) = HallMap.Delta(s);
                    // This has the same index arithmetic as MainPath; a side open off the board
                    // still yields an index and simply matches no cell.
                    int j = (r + dr) * m.W + c + dc;
                    if (seen.Add(j)) q.Enqueue(j);
                }
            }
            if (HasArena && !seen.Contains(BossIndex)) e.Add("the boss is not reachable from the entry");
            foreach (var c in m.Cells) if (!seen.Contains(c.R * m.W + c.C)) e.Add($"room {c.C},{c.R} is not reachable");

            foreach (var c in Cells) foreach (Side s in Enum.GetValues(typeof(Side)))
            {
                if (!c.Ctx.IsOpen(s)) continue;
                var (dc, dr) = HallMap.Delta(s); int nc = c.C + dc, nr = c.R + dr;
                if (c.Entry && s == Side.S) continue; // the entry's own seam
                if (!m.Filled(nc, nr)) e.Add($"cell {c.C},{c.R} opens {s} into the void");
                else if (!m.Connected(nc, nr, Opposite(s))) e.Add($"cell {c.C},{c.R} opens {s} but its neighbour is closed");
            }

            // Every layout has the anchors the generator acts on, by shape.
            foreach (var g in Cells.GroupBy(HallMapLayouts.CellOf))
            {
                var l = g.Key;
                var who = g.First().Biome + (g.First().Room != null ? " " + g.First().Room.TypeKey : "");
                foreach (Side s in Enum.GetValues(typeof(Side)))
                    if (!l.AnchorsWhere("door", null).Any(a => HallMapTags.DoorSide(a.Tags) == s)) e.Add($"cell layout of {who} has no @door#{s}");
                if (l.AnchorsOf("spawn").Count == 0) e.Add($"cell layout of {who} has no @spawn");
            }
            if (Entry != null && HallMapLayouts.CellOf(Entry).AnchorsWhere("arrive", t => HallMapTags.Anchor(t, Entry.Ctx)).Count == 0)
                e.Add("entry cell has no @arrive");
            var arena = HasArena ? HallMapLayouts.Arena(ArenaBiome) : null;
            if (arena != null) foreach (var k in new[] { "boss", "altar" })
                    if (arena.AnchorsOf(k).Count == 0) e.Add($"arena has no @{k}");

            // The top row belongs to the arena and to nothing else.
            for (int c = 0; c < m.W; c++) if (c != m.BossC && m.Filled(c, m.H - 1))
                    e.Add($"cell {c},{m.H - 1} filled inside the arena's footprint");

            // No cell may overlap the arena's footprint.
            if (HasArena) foreach (var c in Cells)
                {
                    var l = c.At - ArenaAt;
                    // Relative to ArenaAt, the test looks for a cell whose far edge passes the
                    // arena's near face while its nearer side edge falls within the arena's
                    // half-width; the 0.01 slack keeps cells that only touch the arena from
                    // counting.
                    if (l.z + Edge > ArenaMin.z + 0.01f && Mathf.Abs(l.x) - Edge < ArenaMax.x - 0.01f)
                        e.Add($"cell {c.C},{c.R} overlaps the arena");
                }

            // Boss prefabs can only be checked against a live world.
            if (ZNetScene.instance != null)
            {
                foreach (var c in m.Cells)
                {
                    RoomDef d = HallMapDefs.Get(c.Room);
                    if (d == null || d.Type != RoomType.BossRoom) continue;
                    foreach (var who in HallsBosses.RoomBosses(d.Id, d.Biome))
                        if (string.IsNullOrEmpty(who) || ZNetScene.instance.GetPrefab(who) == null)
                            e.Add($"no boss {who} for {d.Id}");
                }
                // A v1 map takes its boss from the arena's biome.
                if (m.SchemaRead < 2 && HallsBosses.MapBoss(ArenaBiome) == null)
                    e.Add($"no boss for {ArenaBiome}");
            }

            // The budget comes from config and is rounded, so 12.4 allows 12 cells.
            var budget = Mathf.RoundToInt(HallMapRun.K("hmap.max-cells"));
            if (Cells.Count > budget) e.Add($"{Cells.Count} cells > budget {budget}");
            return e;
        }
    }
}
