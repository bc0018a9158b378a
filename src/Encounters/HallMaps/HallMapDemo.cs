/*
 * Builds a demo room-map dungeon from a fixed list of grid cells and launches it from a console
 * command for the local player alone. The registered command parses loose arguments and hands them
 * to Run. Run calls Make to build the HallMap, adds any affixes, and asks HallMapRun to launch it
 * on this machine as server. It then finds the run's world record with FindRecord and teleports
 * the player to the lobby spawn taken from that record. Make depends on HallMapDefs finding a room
 * for each cell's type and biome; cells with no match are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using PassiveTree.Encounters.Halls;

namespace PassiveTree.Encounters.HallMaps
{
    // Room-map dungeon demo: 'pt_hmapdemo [biome] [level]'. Builds a small mixed map in the
    // chosen biome on a five column by six row grid, the boss column ending in a boss room of
    // that biome, and launches it alone for you. Console only, not a real entry.
    public static class HallMapDemo
    {
        public sealed class HallMapAffixPick { public string Id; public int Tier; }

        // 'all' gives the map the map affixes; a room type ('armory', 'treasury', 'forge',
        // 'orehall', 'burial') makes every room of that type.
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class Register
        {
            private static void Postfix()
            {
                // InitTerminal can run more than once per session, so registering is skipped once
                // the command name is already in the table.
                if (Terminal.commands != null && Terminal.commands.ContainsKey("pt_hmapdemo")) return;
                new Terminal.ConsoleCommand("pt_hmapdemo", "[biome] [level] [all] [type] - a mixed room-map dungeon (7 biomes, every connection shape) launched at once; 'all' adds the six map affixes, a room type (armory, treasury, forge, orehall, burial) makes every room that type", delegate (Terminal.ConsoleEventArgs a)
                {
                    Terminal ctx = a.Context;
                    try
                    {
                        // Argument order is free: biome names, a level number, 'all' and room
                        // type names are recognised.
                        Theme biome = Theme.Ash;
                        int level = 0;
                        bool all = false;
                        RoomType? only = null;
                        // a[0] is the command word itself, so parsing starts at 1. Each word is
                        // tried in turn as a supported biome, an integer level, 'all', then a
                        // non-boss room type, and the first match wins; unmatched words are
                        // ignored, and a later word of the same kind overwrites an earlier one.
                        for (int i = 1; i < a.Length; i++)
                        {
                            Theme t;
                            if (!int.TryParse(a[i], out _) && Enum.TryParse<Theme>(a[i], true, out t) && HallMapDefs.Supported(t)) { biome = t; continue; }
                            int n;
                            // Any integer is taken, but Make only uses a level above zero, so 0 or
                            // a negative number falls back to the derived level.
                            if (int.TryParse(a[i], out n)) { level = n; continue; }
                            if (a[i] == "all") { all = true; continue; }
                            RoomType rt;
                            if (Enum.TryParse<RoomType>(a[i], true, out rt) && rt != RoomType.BossRoom) only = rt;
                        }
                        // Every defined map affix gets tier 5. When 'all' is absent the list stays
                        // null rather than empty, so Run adds no affixes.
                        List<HallMapAffixPick> affixes = all ? MapAffixes.All.Select(delegate (MapAffixDef x) { return new HallMapAffixPick { Id = x.Id, Tier = 5 }; }).ToList() : null;
                        ctx?.AddString(Run(Player.m_localPlayer, biome, level, affixes, only));
                    }
                    catch (Exception e) { ctx?.AddString("pt_hmapdemo failed: " + e.Message); Plugin.Log?.LogWarning("[Halls/maps] demo: " + e); }
                }, true);
            }
        }

        // A mixed dungeon on a five column by six row grid. Level 0 takes the biome's level;
        // a room type makes every room of that type; a boss room goes to the last row of the
        // boss column.
        public static HallMap Make(Theme entrance = Theme.Ash, int level = 0, int seed = 0, RoomType? only = null, string top = "")
        {
            // Each cell: column, row, room type and biome.
            var cols = new[]
            {
                (2, 1, RoomType.Armory, Theme.Meadows), (1, 1, RoomType.Treasury, Theme.Forest), (3, 1, RoomType.Burial, Theme.Swamp),
                (3, 2, RoomType.OreHall, Theme.Mountain), (2, 2, RoomType.Forge, Theme.Plains), (2, 3, RoomType.Treasury, Theme.Mist),
                (2, 4, RoomType.Burial, Theme.Ash)
            };
            // The mask is built from the full grid.
            var m = new HallMap { Id = Guid.NewGuid().ToString("N"), Gate = "demo-" + UnityEngine.Random.Range(0, 999999), Biome = entrance, W = 5, H = 6, EntryC = 2, BossC = 2, Seed = seed != 0 ? seed : UnityEngine.Random.Range(1, int.MaxValue) };
            // Sets one bit per grid cell at index r * W + c, so all 30 bits of the 5 by 6 grid are
            // set, which fits in the 64-bit mask; for example column 2, row 1 is bit 7.
            for (int r = 0; r < m.H; r++) for (int c = 0; c < m.W; c++) m.Mask |= 1UL << (r * m.W + c);
            foreach (var col in cols)
            {
                // With a forced room type, each cell looks for that type in its own biome instead
                // of its listed type, so a biome lacking that room type loses that cell.
                RoomDef room = HallMapDefs.Rooms.FirstOrDefault(delegate (RoomDef q) { return q.Type == (only ?? col.Item3) && q.Biome == col.Item4; });
                if (room != null) m.Cells.Add(new MapCell { C = col.Item1, R = col.Item2, Room = room.Id });
            }
            // A map's level is its biome's level floored by the deepest room it has, unless asked.
            m.Level = level > 0 ? level : Mathf.Max(BiomeLevels.Of(HallsDefs.BiomeOf(entrance)), m.Cells.Max(delegate (MapCell x) { var d = HallMapDefs.Get(x.Room); return d?.MinLevel ?? 1; }));
            // The boss cell holds the room asked for, or the first regular boss room of the
            // biome; with no top room given, no boss cell is added.
            if (top != null)
            {
                // Only a null top skips the boss cell; the default empty string picks the first
                // boss room of the entrance biome that is neither unique nor has a Hildir value,
                // and a top id that HallMapDefs.Get cannot resolve adds nothing.
                RoomDef bx = top.Length > 0 ? HallMapDefs.Get(top)
                    : HallMapDefs.Rooms.FirstOrDefault(delegate (RoomDef q) { return q.Type == RoomType.BossRoom && q.Biome == entrance && q.Hildir == null && !q.Unique; });
                if (bx != null) m.Cells.Add(new MapCell { C = m.BossC, R = m.H - 1, Room = bx.Id });
            }
            // Boss becomes the BossKey of the room HallMapDefs.Get finds for TopRoom, or an empty
            // string when that lookup gives no room.
            m.Boss = HallMapDefs.Get(m.TopRoom)?.BossKey ?? "";
            return m;
        }

        // The vanilla boss of a biome.
        public static string VanillaBoss(Theme b)
        {
            // Meadows through Mist map to their own names; every other theme, Ash included, falls
            // through to "Fader".
            switch (b) { case Theme.Meadows: return "Eikthyr"; case Theme.Forest: return "gd_king"; case Theme.Swamp: return "Bonemass"; case Theme.Mountain: return "Dragon"; case Theme.Plains: return "GoblinKing"; case Theme.Mist: return "SeekerQueen"; default: return "Fader"; }
        }

        // Builds the demo map, launches it for you alone and takes you to its lobby. The
        // affixes, when given, are on.
        public static string Run(Player p, Theme entrance, int level, IList<HallMapAffixPick> affixes = null, RoomType? only = null)
        {
            // The launch and the teleport both need a live local character, and the launch runs on
            // the server path, so a client in someone else's world is refused here.
            if (p == null) return "no character";
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return "pt_hmapdemo needs this game to be the server (single player or hosting)";
            var map = Make(entrance, level, 0, only);
            // At most six picks are used, each with a fixed roll of 0.5.
            if (affixes != null) foreach (var a in affixes.Take(6)) map.Affixes.Add(new MapAffix { Id = a.Id, Tier = a.Tier, Roll = 0.5f });
            string said = null;
            // said is only set inside the callback, so if no callback has run by the time the
            // lookup below fails, "no record" is returned instead.
            HallMapRun.ServerLaunch(map, new List<long> { p.GetPlayerID() }, delegate (bool ok, string s) { said = ok ? "launched run " + s : "refused: " + s; });
            var rec = FindRecord(map.Id);
            if (rec == null) return said ?? "no record";
            // The current position is saved under "pt.halls.out" before the teleport, so it holds
            // the spot outside the run.
            p.m_customData["pt.halls.out"] = Grave.EncodePosition(p.transform.position);
            var spot = HallMapRun.LobbySpawn(rec);
            p.TeleportTo(spot, Quaternion.identity, true);
            HallMapRunDeath.Arrive(spot);
            return said + string.Format(" - map {0}: {1} rooms, level {2}, boss {3}, the lobby's portal is open", map.Id, map.Cells.Count, map.Level, map.Boss);
        }

        // The run's record in the world, by its id.
        public static ZDO FindRecord(string mapId)
        {
            var zs = new List<ZDO>(); int o = 0; if (ZDOMan.instance == null) return null;
            // The call fills zs in batches and advances o as a cursor until it returns true, so
            // the empty body just repeats it until every run record has been gathered.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PoV_HallMapRun", zs, ref o)) { }
            // Returns null when no record has a matching "hm.mapid".
            return zs.FirstOrDefault(delegate (ZDO z) { return z.GetString("hm.mapid", "") == mapId; });
        }

        // The demo grid's cell shapes, by (column, row).
        public static readonly System.Collections.Generic.Dictionary<(int, int), CellShape> Shapes = new System.Collections.Generic.Dictionary<(int, int), CellShape>
        {
            { (2, 0), CellShape.Line }, {(2, 1), CellShape.Cross}, {( 1, 1 ), CellShape.End }, { ( 3,1 ), CellShape.Corner }, { ( 3, 2 ), CellShape.Corner }, {( 2, 2 ), CellShape.Tee },
            { ( 2, 3 ), CellShape.Line }, { ( 2, 4 ), CellShape.Line }
        };
    }
}
