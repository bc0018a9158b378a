using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps;
/// <summary>The room map's board: a seed-carved mask of open cells, verified for
/// reachability and a long enough way to the boss, and the checks a placed map has to
/// pass.</summary>
public static class HallMapBoard
{
    /// <summary>Version of the mask layout.</summary>
    public const int MaskVersion = 1;

    /// <summary>
    /// The order of kinds is the order KindOf checks them in reverse: entry and boss first, then
    /// the reserved top row, then closed, open or room.
    /// </summary>
    public enum CellKind { Closed, Reserved, Open, Entry, Boss, Room }

    public static readonly Side[] Sides = { Side.N, Side.E, Side.S, Side.W };

    /// <summary>The board a deploy is given: a seed-carved mask with both required cells
    /// open, connected, and a way from the entry to the final boss of fitting length.
    /// Sizes are the configured ones when none are given. fallback is set when carving
    /// could not verify a mask.</summary>
    public static HallMap NewBoard(int seed, out bool fallback)
        => NewBoard(seed, HallMapKnobs.W, HallMapKnobs.H,
            Mathf.Clamp(Mathf.RoundToInt(HallMapKnobs.K("halls.map.attempts")), 1, 200),
            HallMapKnobs.K("halls.map.open"), out fallback);

    /// <summary>A board for the halls of a level: the configured level tiers pick the
    /// room budget, the budget picks the smallest board that holds it.</summary>
    public static HallMap NewBoard(int seed, int level, out bool fallback)
    {
        // The level picks the room budget and the budget picks the board size, so boards grow with
        // the halls' level.
        var rooms = HallMapKnobs.RoomsFor(level);
        HallMapKnobs.SizeFor(rooms, out var w, out var h);
        return NewBoard(seed, w, h, Mathf.Clamp(Mathf.RoundToInt(HallMapKnobs.K("halls.map.attempts")), 1, 200),
            HallMapKnobs.K("halls.map.open"), out fallback, rooms);
    }

    public static HallMap NewBoard(int seed, int w, int h, int attempts, float openShare,
                                   out bool fallback, int rooms = 0)
    {
        // Everything after this draws from one seeded generator, so a seed always gives the same
        // board; changing the order of draws changes every board.
        var rng = new System.Random(seed);
        var m = new HallMap { Seed = seed, W = w, H = h };
        // Entry and boss columns are drawn from 1..w-2, keeping them off the side columns when the
        // board has room for it.
        m.EntryC = 1 + rng.Next(Math.Max(1, w - 2));
        m.BossC = 1 + rng.Next(Math.Max(1, w - 2));
        // When the rows alone cannot give the shortest way its length, the boss column is
        // moved the missing number of columns away from the entry column, inside the board.
        var need = HallMapKnobs.MinPathOf(m) - (h - 2);
        // Example: MinPathOf 6 on h = 6 gives need 2, so the boss column is moved two columns from
        // the entry when they stand closer.
        if (need > 0 && Math.Abs(m.BossC - m.EntryC) < need)
        {
            var up = m.EntryC + need;
            var down = m.EntryC - need;
            // Goes right when it fits and either left does not or a coin says so; when neither
            // side fits, the far edge from the entry is taken.
            if ((up <= w - 1 && (down < 0 || rng.Next(2) == 0))) m.BossC = up;
            else if (down >= 0) m.BossC = down;
            else m.BossC = m.EntryC <= (w - 1) / 2 ? w - 1 : 0;
        }
        HallMap best = null;
        var bestScore = -1;
        for (var a = 0; a < attempts; a++)
        {
            // Each attempt carves a fresh mask on the same board; only a verified mask with a
            // better score is kept, as a copy.
            m.Mask = Carve(m, rng, openShare, rooms);
            var s = Score(m);
            if (s > bestScore && Verify(m, out _)) { bestScore = s; best = Copy(m); }
            // 3 is the highest score Score gives, so further attempts cannot beat it.
            if (bestScore >= 3) break; // no better score exists
        }
        fallback = best == null;
        // With no verified mask the full fallback board is used and fallback is reported to the
        // caller.
        if (best == null) { m.Mask = MaskFallback(m); return m; }
        return best;
    }

    private static HallMap Copy(HallMap m) => new() { Seed = m.Seed, W = m.W, H = m.H,
        EntryC = m.EntryC, BossC = m.BossC, Mask = m.Mask };

    /// <summary>
    /// Bit index is row times width plus column; the entry row is row 0 and the boss row H-1.
    /// </summary>
    private static ulong Bit(HallMap m, int c, int r) => 1UL << (r * m.W + c);

    /// <summary>A connected carve from the entry to the cell under the final boss. rooms
    /// is the cell count to reach besides the entry cell: the walk goes at random while
    /// the way still needs cells and straight to the boss column once it has enough.
    /// Without rooms the count comes from the board's open share.</summary>
    private static ulong Carve(HallMap m, System.Random rng, float share, int rooms = 0)
    {
        // The entry cell and the boss cell are open from the start; the walk then carves toward
        // the cell under the boss.
        var mask = Bit(m, m.EntryC, 0) | Bit(m, m.BossC, m.H - 1);
        int bossRow = m.H - 2;
        // Only rows below the boss row count, since the top row holds nothing but the boss cell.
        int total = m.W * (m.H - 1);
        // Cells to reach: the room count plus one, or the open share of the rows below the boss.
        int budget = rooms > 0 ? Mathf.Clamp(rooms + 1, 2, total)
            : Mathf.Clamp(Mathf.RoundToInt(total * Mathf.Clamp(share, 0.2f, 0.95f)), 4, total);

        // Pass 1 connects the required pair; pass 2 walks a second way, skipped in paced
        // mode when the budget leaves no room for it.
        for (var pass = 0; pass < 2; pass++)
        {
            // Count - 1 leaves the boss cell out; a second way would need up to the boss row plus
            // the board width in new cells.
            if (rooms > 0 && pass == 1 && Count(m, mask) - 1 + bossRow + m.W > budget) break;
            int c = m.EntryC, r = 0;
            mask |= Bit(m, c, r);
            // The guard of 200 steps keeps a wandering walk from running forever.
            for (int guard = 0; guard < 200; guard++)
            {
                // Once the open cells plus the cells still needed to reach under the boss meet the
                // budget, the walk heads there directly.
                if (rooms > 0 && Count(m, mask) - 1 + (bossRow - r)
                    + Math.Abs(c - m.BossC) >= budget)
                {
                    // Paced and enough cells: go straight to the boss column.
                    if (r < bossRow) r++;
                    else c += c < m.BossC ? 1 : -1;
                }
                else
                {
                // Half the time the walk goes up, three in ten toward the boss column, two in ten
                // sideways at random.
                int d = rng.Next(10);
                if (r < bossRow && d < 5) r++;
                else if (d < 8 || r == bossRow)
                    c += c < m.BossC ? 1 : c > m.BossC ? -1 : (rng.Next(2) == 0 ? -1 : 1);
                else c += rng.Next(2) == 0 ? -1 : 1;
                c = Mathf.Clamp(c, 0, m.W - 1);
                }
                mask |= Bit(m, c, r);
                if (c == m.BossC && r == bossRow) break;
            }
            // The cell under the boss is opened even when the guard stopped the walk first.
            mask |= Bit(m, m.BossC, bossRow);
        }
        // Fill from random cells touching the mask until the budget is reached.
        for (int n = 0; n < 400 && Count(m, mask) - 1 < budget; n++)
        {
            var c = rng.Next(m.W);
            // Fill draws never pick the top row, so the boss row stays reserved.
            var r = rng.Next(m.H - 1);
            if ((mask & Bit(m, c, r)) != 0) continue;
            bool touches = false;
            foreach (var s in Sides)
            {
                var (dc, dr) = HallMap.Delta(s);
                int nc = c + dc, nr = r + dr;
                // A cell is added only next to an open cell, so the mask stays in one piece; fill
                // gives up after 400 draws.
                if (nc >= 0 && nr >= 0 && nc < m.W && nr < m.H - 1 && (mask & Bit(m, nc, nr)) != 0)
                    { touches = true; break; }
            }
            if (touches) mask |= Bit(m, c, r);
        }
        return mask;
    }

    private static int Count(HallMap m, ulong mask)
    {
        int c = 0;
        for (int i = 0; i < m.W * m.H; i++) if ((mask & (1UL << i)) != 0) c++;
        return c;
    }

    /// <summary>The board used when carving could not verify a mask: every cell below the
    /// boss row open, plus the boss cell.</summary>
    public static ulong MaskFallback(HallMap m)
    {
        ulong mask = 0;
        for (int r = 0; r < m.H - 1; r++)
            for (int c = 0; c < m.W; c++) mask |= Bit(m, c, r);
        // The boss cell is the only open cell in the top row, so this mask passes the reserved-row
        // rule.
        return mask | Bit(m, m.BossC, m.H - 1);
    }

    /// <summary>open entry, open boss cell, a reserved boss row (one open cell, the
    /// arena entrance), and an open way to the cell under the boss at least the
    /// configured shortest-way length long.</summary>
    public static bool Verify(HallMap m, out string why)
    {
        why = null;
        if (!m.Open(m.EntryC, 0)) { why = "entry closed"; return false; }
        if (!m.Open(m.BossC, m.H - 1)) { why = "boss closed"; return false; }
        // Any open top-row cell besides the boss cell fails the board.
        for (int c = 0; c < m.W; c++)
            if (c != m.BossC && m.Open(c, m.H - 1)) { why = "boss row not reserved"; return false; }
        if (!m.Open(m.BossC, m.H - 2)) { why = "nothing under the boss"; return false; }
        var dist = OpenDistance(m, m.EntryC, 0, m.BossC, m.H - 2, null);
        if (dist < 0) { why = "boss unreachable"; return false; }
        // dist counts steps, not cells, from the entry to the cell under the boss.
        if (dist < HallMapKnobs.MinPathOf(m)) { why = "too short"; return false; }
        return true;
    }

    /// <summary>A score for choosing among accepted masks: one for a way to the boss, one
    /// for a second way beside the shortest one, and one for spare cells.</summary>
    private static int Score(HallMap m)
    {
        var path = OpenPath(m, m.EntryC, 0, m.BossC, m.H - 2, null);
        if (path == null) return 0;
        int s = 1;
        // A second way: blocking some cell of the shortest way (besides its ends) still
        // leaves the cell under the boss reachable.
        foreach (var p in path)
        {
            // The ends of the way are skipped, since blocking them would cut every way.
            if (p.c == m.EntryC && p.r == 0) continue;
            if (p.c == m.BossC && p.r == m.H - 2) continue;
            if (OpenDistance(m, m.EntryC, 0, m.BossC, m.H - 2, p) >= 0) { s++; break; }
        }
        // Spare cells: at least four more open cells than the way needs.
        if (Count(m, m.Mask) - 1 >= path.Count + 4) s++;
        return s;
    }

    private static int OpenDistance(HallMap m, int c0, int r0, int c1, int r1, (int c, int r)? blocked)
    {
        var path = OpenPath(m, c0, r0, c1, r1, blocked);
        return path == null ? -1 : path.Count - 1;
    }

    private static List<(int c, int r)> OpenPath(HallMap m, int c0, int r0, int c1, int r1,
                                                Nullable<(int c, int r)> blocked)
        => Bfs(m, c0, r0, c1, r1, (c, r) =>
            m.Open(c, r) && r < m.H - 1
            && (!blocked.HasValue || blocked.Value.c != c || blocked.Value.r != r));

    /// <summary>The open boss path the room assignment works along.</summary>
    internal static List<(int c, int r)> OpenRoute(HallMap m)
        => OpenPath(m, m.EntryC, 0, m.BossC, m.H - 2, null);

    private static List<(int c, int r)> Bfs(HallMap m, int c0, int r0, int c1, int r1,
                                            Func<int, int, bool> pass)
    {
        var prev = new Dictionary<(int, int), (int, int)>();
        var queue = new Queue<(int, int)>();
        queue.Enqueue((c0, r0));
        // The start marks itself with (-1, -1), which ends the walk back along prev.
        prev[(c0, r0)] = (-1, -1);
        while (queue.Count > 0)
        {
            var (c, r) = queue.Dequeue();
            if (c == c1 && r == r1)
            {
                var path = new List<(int, int)>();
                var n = (c, r);
                while (n.Item1 >= 0) { path.Add(n); n = prev[n]; }
                path.Reverse();
                return path;
            }
            foreach (var s in Sides)
            {
                var (dc, dr) = HallMap.Delta(s);
                var (nc, nr) = (c + dc, r + dr);
                if (nc < 0 || nr < 0 || nc >= m.W || nr >= m.H) continue;
                if (prev.ContainsKey((nc, nr)) || !pass(nc, nr)) continue;
                prev[(nc, nr)] = (c, r);
                queue.Enqueue((nc, nr));
            }
        }
        return null;
    }

    public static CellKind KindOf(HallMap m, int c, int r)
    {
        // Entry and boss go before the row check, so the boss cell is never reported as reserved.
        if (m.IsEntry(c, r)) return CellKind.Entry;
        if (m.IsBoss(c, r)) return CellKind.Boss;
        if (r == m.H - 1) return CellKind.Reserved;
        if (!m.Open(c, r)) return CellKind.Closed;
        return m.RoomAt(c, r) == null ? CellKind.Open : CellKind.Room;
    }

    /// <summary>Why a room of the halls may not take a cell now, or null when it may: the
    /// cell is open, only a boss room takes the boss cell, and a new room stays within
    /// the room budget. An existing room is replaceable.</summary>
    public static string WhyNotPlace(HallMap m, int c, int r, RoomDef def)
    {
        if (def == null) return L.Id("enc.hmap.why.not-room", "This is not a room of the halls");
        switch (KindOf(m, c, r))
        {
            case CellKind.Entry: return L.Id("enc.hmap.why.entry", "The entrance stands here");
            case CellKind.Boss:
                if (def.Type != RoomType.BossRoom) return L.Id("enc.hmap.why.boss-only", "Only a boss room goes here");
                break;
            case CellKind.Reserved: return L.Id("enc.hmap.why.reserved",
                "Reserved for the final boss's arena");
            case CellKind.Closed: return L.Id("enc.hmap.why.closed", "This cell is closed on this board");
        }
        // Replacing a room keeps the count, so only a room in an empty cell is held to the budget.
        if (m.RoomAt(c, r) == null && m.Cells.Count >= HallMapKnobs.MaxRooms)
            return string.Format(L.Id("enc.hmap.why.budget", "At most {0} rooms on one map"), HallMapKnobs.MaxRooms);
        return null;
    }

    /// <summary>Shape and exits of an open cell by its open sides.</summary>
    public static CellShape ShapeOf(HallMap m, int c, int r, out bool[] open)
    {
        open = new[] { m.Connected(c, r, Side.N), m.Connected(c, r, Side.E),
                       m.Connected(c, r, Side.S), m.Connected(c, r, Side.W) };
        int n = 0;
        for (int i = 0; i < 4; i++) if (open[i]) n++;
        if (n == 0) return CellShape.None;
        if (n == 1) return CellShape.End;
        if (n == 3) return CellShape.Tee;
        if (n == 4) return CellShape.Cross;
        // Two exits: unequal north and south means one vertical and one horizontal exit, a corner.
        return open[0] != open[2] ? CellShape.Corner : CellShape.Line;
    }

    /// <summary>The shortest connected path from the entry to the boss cell; extra, when
    /// given, limits the cells the way may enter (the boss cell is always allowed).
    /// null when the boss cell is not reachable. Order of a shortest path: entry first,
    /// boss cell last.</summary>
    public static List<(int c, int r)> ShortestPath(HallMap m, Func<int, int, bool> extra = null)
    {
        var dist = new Dictionary<(int, int), (int, int)>();
        var queue = new Queue<(int, int)>();
        queue.Enqueue((m.EntryC, 0));
        dist[(m.EntryC, 0)] = (-1, -1);
        while (queue.Count > 0)
        {
            var (c, r) = queue.Dequeue();
            // Unlike OpenPath, this walks placed connections and ends at the boss cell itself.
            if (m.IsBoss(c, r))
            {
                var path = new List<(int, int)>();
                var n = (c, r);
                while (n.Item1 >= 0) { path.Add(n); n = dist[n]; }
                path.Reverse();
                return path;
            }
            foreach (var s in Sides)
            {
                if (!m.Connected(c, r, s)) continue;
                var (dc, dr) = HallMap.Delta(s);
                var (nc, nr) = (c + dc, r + dr);
                if (dist.ContainsKey((nc, nr))) continue;
                // The boss cell is always let in, so extra only limits the cells on the way.
                if (extra != null && !m.IsBoss(nc, nr) && !extra(nc, nr)) continue;
                dist[(nc, nr)] = (c, r);
                queue.Enqueue((nc, nr));
            }
        }
        return null;
    }

    /// <summary>Rooms on the shortest open path between the entry and the boss cell:
    /// the cells walked, minus the entry and the boss. -1 when the boss cell is not
    /// reachable.</summary>
    public static int PathRooms(HallMap m)
    {
        var p = ShortestPath(m);
        // -2 leaves out the entry and the boss cell; a direct link gives 0.
        return p == null ? -1 : p.Count - 2;
    }

    private static HashSet<(int c, int r)> Reached(HallMap m)
    {
        var seen = new HashSet<(int, int)>{ (m.EntryC, 0) };
        var queue = new Queue<(int, int)>();
        queue.Enqueue((m.EntryC, 0));
        while (queue.Count > 0)
        {
            var (c, r) = queue.Dequeue();
            foreach (var s in Sides)
            {
                if (!m.Connected(c, r, s)) continue;
                var (dc, dr) = HallMap.Delta(s);
                var n = (c + dc, r + dr);
                if (seen.Add(n)) queue.Enqueue(n);
            }
        }
        return seen;
    }

    /// <summary>All rules a board has to meet, with the cells each problem marks
    /// (a closed or reserved cell, an unreachable room).</summary>
    public sealed class Check
    {
        public int Rooms;
        public int PathRooms = -1;
        public readonly List<Problem> Problems = new();
        public bool Ok => Problems.Count == 0;
        public string Why => Problems.Count > 0 ? Problems[0].Text : null;
        public IEnumerable<Problem> At(int c, int r)
            => Problems.Where(p => p.C == c && p.R == r);
    }

    public sealed class Problem
    {
        public string Text;
        public int C = -1, R = -1; // -1 when the problem is the set itself
    }

    public static Check Validate(HallMap m)
    {
        var res = new Check { Rooms = m.Cells.Count };
        if (!HallMapDefs.Supported(m.Biome))
            res.Problems.Add(new Problem { Text =
                L.Id("enc.hmap.why.biome", "These halls have no boss of their own yet: a map cannot be made at this entrance") });
        // Each placed cell can add one problem at its own cell; the first rule it fails is the one
        // reported.
        foreach (var m2 in m.Cells)
        {
            var def = HallMapDefs.Get(m2.Room);
            string why;
            var k = KindOf(m, m2.C, m2.R);
            if (def == null) why = L.Id("enc.hmap.why.not-room","This is not a room of the halls");
            else if (k == CellKind.Closed || k == CellKind.Reserved || k == CellKind.Entry)
                why = L.Id("enc.hmap.why.closed","This cell is closed on this board");
            else if (k == CellKind.Boss && def.Type != RoomType.BossRoom)
                why = L.Id("enc.hmap.why.boss-only","Only a boss room goes here");
            else why = null;
            if (why != null) res.Problems.Add(new Problem { C = m2.C, R = m2.R, Text = why });
        }
        if (m.Cells.Count > HallMapKnobs.MaxRooms)
            res.Problems.Add(new Problem { Text =
                string.Format(L.Id("enc.hmap.why.budget", "At most {0} rooms on one map"), HallMapKnobs.MaxRooms) });

        var reached = Reached(m);
        foreach (var m2 in m.Cells)
            if (!reached.Contains((m2.C, m2.R)))
                res.Problems.Add(new Problem { C = m2.C, R = m2.R, Text =
                    L.Id("enc.hmap.why.unreached", "Not connected to the entrance") });

        res.PathRooms = PathRooms(m);
        // With the top required, a missing boss is the only boss-related problem reported.
        if (!m.HasBoss && HallMapKnobs.TopRequired)
            res.Problems.Add(new Problem { C = m.BossC, R = m.H - 1, Text =
                L.Id("enc.hmap.why.top-missing", "The final boss's room is missing: put a boss room in the top cell") });
        else if (!m.HasBoss)
        {
            // Without a boss room and with the top optional, the map needs enough rooms and one
            // fight anywhere.
            int placed = m.Cells.Where(x => !m.IsBoss(x.C, x.R)).Count();
            if (placed < HallMapKnobs.MinPathOf(m))
                res.Problems.Add(new Problem { Text = string.Format(
                    L.Id("enc.hmap.why.few", "{0} rooms: at least {1} are needed"), placed, HallMapKnobs.MinPathOf(m)) });
            if (!m.Cells.Any(x => HallMapDefs.Get(x.Room)?.Fight == true))
                res.Problems.Add(new Problem { Text = L.Id("enc.hmap.why.no-fight-any",
                    "Put at least one fighting room on the map") });
        }
        else if (res.PathRooms < 0)
            res.Problems.Add(new Problem { Text = L.Id("enc.hmap.why.no-path",
                "No way leads from the entrance to the final boss yet: place rooms up to the cell under the boss") });
        else
        {
            if (res.PathRooms < HallMapKnobs.MinPathOf(m))
                res.Problems.Add(new Problem { Text = string.Format(
                    L.Id("enc.hmap.why.short",
                        "The way to the boss is {0} rooms long: at least {1} are needed"),
                    res.PathRooms, HallMapKnobs.MinPathOf(m)) });
            bool noFight(int c, int r) { var def = HallMapDefs.Get(m.RoomAt(c, r)); return def == null || !def.Fight; }
            // A way that reaches the boss through fightless rooms alone is reported, even when the
            // shortest way has a fight.
            if (ShortestPath(m, (c, r) => noFight(c, r)) != null)
                res.Problems.Add(new Problem { Text = L.Id("enc.hmap.why.no-fight",
                    "Some way to the boss passes no fight: put a fighting room on it") });
        }
        return res;
    }

    /// <summary>The boss encounter the halls of a theme answer to.</summary>
    public static string BossOf(Theme b)
        => HallMapDefs.BossOf(b);

}
