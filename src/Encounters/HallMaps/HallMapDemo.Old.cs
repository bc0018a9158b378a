/*
 * Builds a fixed demo hall map and launches it for the local player from a cheat console command.
 * It also asks the player to confirm before leaving an unfinished run. Make sets every bit of a
 * 5x6 grid mask, places rooms from a fixed layout, then picks the level and optionally a boss
 * room. Run adds affixes, starts the run on the server, finds the run's world record by map id and
 * teleports the player to the lobby. HallMapLeave keeps a single pending yes/no question in static
 * fields that Ask fills, Close clears and Answer triggers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using PassiveTree.Encounters.Halls;

namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>
    /// pt_hmapdemo [biome] [level] [all] [type] - собирает смешанную карту-чертог (семь биомов, все формы
    /// проходов) и сразу запускает её для тебя; "all" добавляет аффиксы, тип комнаты делает все комнаты этим типом.
    /// </summary>
    public static class HallMapDemo
    {
        public static HallMap Make(PassiveTree.Encounters.Halls.Theme entrance = PassiveTree.Encounters.Halls.Theme.Ash, int level = 0,
            int seed = 0, RoomType? only = null, string top = "")
        {
            // Entries are (column, row, room type, biome). A room definition must match both type
            // and biome; with only set, the type is replaced but the biome stays. A pair with no
            // matching definition leaves that cell empty.
            var layout = new (int C, int R, RoomType Type, PassiveTree.Encounters.Halls.Theme Biome)[]
            {
                (2, 1, RoomType.Armory, PassiveTree.Encounters.Halls.Theme.Meadows),
                (1, 1, RoomType.Treasury, PassiveTree.Encounters.Halls.Theme.Forest),
                (3, 1, RoomType.Burial, PassiveTree.Encounters.Halls.Theme.Swamp),
                (3, 2, RoomType.OreHall, PassiveTree.Encounters.Halls.Theme.Mountain),
                (2, 2, RoomType.Forge, PassiveTree.Encounters.Halls.Theme.Plains),
                (2, 3, RoomType.Treasury, PassiveTree.Encounters.Halls.Theme.Mist),
                (2, 4, RoomType.Burial, PassiveTree.Encounters.Halls.Theme.Ash),
            };
            var m = new HallMap
            {
                Id = Guid.NewGuid().ToString("N"),
                Gate = "demo-" + UnityEngine.Random.Range(0, 999999),
                Biome = entrance,
                W = 5,
                H = 6,
                EntryC = 2,
                BossC = 2,
                Seed = seed != 0 ? seed : UnityEngine.Random.Range(1, int.MaxValue)
            };
            // Bit index is r * W + c, so all 30 bits are set; for example, cell (2, 1) is bit 7.
            for (int r = 0; r < m.H; r++)
                for (int c = 0; c < m.W; c++)
                    m.Mask |= 1ul << r * m.W + c;
            foreach (var x in layout)
            {
                var def = HallMapDefs.Rooms.FirstOrDefault(q => q.Type == (only ?? x.Type) && q.Biome == x.Biome);
                if (def != null) { m.Cells.Add(new MapCell { C = x.C, R = x.R, Room = def.Id }); }
            }
            // A positive level wins. Otherwise the level is the larger of the entrance biome's
            // level and the highest MinLevel among the placed rooms, with an unknown room counting
            // as 1.
            m.Level = level > 0 ? level : Mathf.Max(BiomeLevels.Of(HallsDefs.BiomeOf(entrance)),
                m.Cells.Max(x => HallMapDefs.Get(x.Room)?.MinLevel ?? 1));
            // A null top places no boss. An empty top picks the first non-unique boss room of the
            // entrance biome with no Hildir set. Any other value is looked up as a room id and
            // placed at (BossC, H-1), which is (2, 5).
            if (top != null)
            {
                var boss = top.Length > 0 ? HallMapDefs.Get(top)
                    : HallMapDefs.Rooms.FirstOrDefault(q => q.Type == RoomType.BossRoom && q.Biome == entrance && q.Hildir == null && !q.Unique);
                if (boss != null) { m.Cells.Add(new MapCell { C = m.BossC, R = m.H - 1, Room = boss.Id }); }
            }
            // Empty when TopRoom resolves to no definition.
            m.Boss = HallMapDefs.Get(m.TopRoom)?.BossKey ?? "";
            return m;
        }

        /// <summary>
        /// Maps a biome to a fixed boss prefab name; Ash and any theme not listed fall to the
        /// default.
        /// </summary>
        public static string VanillaBoss(PassiveTree.Encounters.Halls.Theme b)
        {
            switch (b)
            {
                case PassiveTree.Encounters.Halls.Theme.Meadows: return "Eikthyr";
                case PassiveTree.Encounters.Halls.Theme.Forest: return "gd_king";
                case PassiveTree.Encounters.Halls.Theme.Swamp: return "Bonemass";
                case PassiveTree.Encounters.Halls.Theme.Mountain: return "Dragon";
                case PassiveTree.Encounters.Halls.Theme.Plains: return "GoblinKing";
                case PassiveTree.Encounters.Halls.Theme.Mist: return "SeekerQueen";
                default: return "Fader";
            }
        }

        /// <returns>Итог запуска или причина отказа.</returns>
        public static string Run(Player p, PassiveTree.Encounters.Halls.Theme entrance, int level,
            IList<HallMapAffixPick> affixes = null, RoomType? only = null)
        {
            if (p == null) { return "no character"; }
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            { return "pt_hmapdemo needs this game to be the server (single player or hosting)"; }
            // Seed 0 gives a random seed, and top "" gives the biome's default boss room.
            var m = Make(entrance, level, 0, only, "");
            if (affixes != null)
                foreach (var a in affixes.Take(6))
                    m.Affixes.Add(new MapAffix { Id = a.Id, Tier = a.Tier, Roll = 0.5f });
            string said = null;
            // said gets the callback's text only if ServerLaunch calls back before returning;
            // otherwise it is still null below.
            HallMapRun.ServerLaunch(m, new List<long> { p.GetPlayerID() }, (ok, s) => said = ok ? $"launched run {s}" : $"refused: {s}");
            var z = FindRecord(m.Id);
            if (z == null) { return said ?? "no record"; }
            // Stores the current position under "pt.halls.out" before the teleport moves the
            // player.
            p.m_customData["pt.halls.out"] = Grave.EncodePosition(p.transform.position);
            var spawn = HallMapRun.LobbySpawn(z);
            p.TeleportTo(spawn, Quaternion.identity, true);
            HallMapRunDeath.Arrive(spawn);
            return said + $" - map {m.Id}: {m.Cells.Count} rooms, level {m.Level}, boss {m.Boss}, the lobby's portal is open";
        }

        /// <summary>
        /// Calls GetAllZDOsWithPrefabIterative until it reports done, collecting every run record,
        /// then returns the first whose hm.mapid matches. Returns null when ZDOMan is not up or
        /// nothing matches.
        /// </summary>
        public static ZDO FindRecord(string mapId)
        {
            var all = new List<ZDO>();
            var skip = 0;
            if (ZDOMan.instance == null) { return null; }
            // через итератор, а не через GetAllZDOsWithPrefab
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PoV_HallMapRun", all, ref skip)) { }
            return all.FirstOrDefault(z => z.GetString("hm.mapid", "") == mapId);
        }

        /// <summary>
        /// Keyed by the same (column, row) pairs as the demo layout, plus (2, 0), which is the
        /// entry column on row 0.
        /// </summary>
        public static readonly Dictionary<(int, int), CellShape> Shapes = new Dictionary<(int, int), CellShape>
        {
            { (2, 0), CellShape.Line },
            { (2, 1), CellShape.Cross },
            { (1, 1), CellShape.End },
            { (3, 1), CellShape.Corner },
            { (3, 2), CellShape.Corner },
            { (2, 2), CellShape.Tee },
            { (2, 3), CellShape.Line },
            { (2, 4), CellShape.Line },
        };

        public sealed class HallMapAffixPick { public string Id; public int Tier; }

        [HarmonyLib.HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class Register
        {
            private static void Postfix()
            {
                // Returns early so that a repeated InitTerminal call does not register the command
                // twice.
                if (Terminal.commands != null && Terminal.commands.ContainsKey("pt_hmapdemo")) { return; }
                new Terminal.ConsoleCommand("pt_hmapdemo", "[biome] [level] [all] [type] - a mixed room-map dungeon (7 biomes, every connection shape) launched at once; 'all' adds the six map affixes, a room type (armory, treasury, forge, orehall, burial) makes every room that type", a =>
                {
                    var term = a.Context;
                    try
                    {
                        var b = PassiveTree.Encounters.Halls.Theme.Ash; var lv = 0; bool all = false; RoomType? only = null;
                        // Index 0 is the command name. The integer check comes first because
                        // Enum.TryParse also accepts numeric strings, which would turn a level
                        // into a theme. A later token overrides an earlier one of the same kind,
                        // and tokens that match nothing are ignored.
                        for (int i = 1; i < a.Length; i++)
                        {
                            if (!int.TryParse(a[i], out _) && Enum.TryParse<PassiveTree.Encounters.Halls.Theme>(a[i], true, out var th) && HallMapDefs.Supported(th)) { b = th; }
                            else if (int.TryParse(a[i], out var v)) { lv = v; }
                            else if (a[i] == "all") { all = true; }
                            else if (Enum.TryParse<RoomType>(a[i], true, out var t2) && t2 != RoomType.BossRoom) { only = t2; }
                        }
                        // "all" - все аффиксы, 1 ступень
                        var affixes = all ? MapAffixes.All.Select(x => new HallMapAffixPick { Id = x.Id, Tier = 1 }).ToList() : null;
                        // A missing local player makes Run answer "no character".
                        term?.AddString(Run(Player.m_localPlayer, b, lv, affixes, only));
                    }
                    catch (Exception e)
                    {
                        // Errors are shown in the console and also logged with their full text.
                        term?.AddString("pt_hmapdemo failed: " + e.Message);
                        Plugin.Log?.LogWarning("[Чертоги/карты] демо: " + e);
                    }
                }, isCheat: true);
            }
        }
    }

    /// <summary>
    /// Подтверждение ухода из незаконченного забега: у ворот в другой чертог и из лобби.
    /// </summary>
    public static class HallMapLeave
    {
        internal static bool Asking => asking;
        /// <summary>
        /// Does nothing when no question is pending, because both callbacks are null then.
        /// </summary>
        internal static void Answer(bool y) { var t = y ? yes : no; t?.Invoke(); }

        private static bool asking;
        private static Action yes, no;

        private static void Ask(string text, Action onYes)
        {
            // Only one question at a time: a new request is dropped while one is pending, or when
            // no popup instance exists.
            if (asking || UnifiedPopup.instance == null) { return; }
            asking = true;
            // Closes first, so onYes runs with the state already cleared and may ask again.
            yes = () => { Close(); onYes(); };
            no = Close;
            // The buttons call through the yes and no fields, so a button click and Answer take
            // the same path.
            UnifiedPopup.Push(new YesNoPopup(L.Id("enc.hmap.leave.title", "Leave the run?"), text, () => yes(), () => no(),
                false, false));
        }

        private static void Close()
        {
            // Safe to call twice; the popup is popped only if it is still visible.
            if (!asking) { return; }
            asking = false;
            no = yes = null;
            if (UnifiedPopup.IsVisible()) { UnifiedPopup.Pop(); }
        }

        /// <summary>У ворот: надпись назовёт биом и уровень незаконченного забега.</summary>
        internal static void AtGate(string payload, Action<string> enterLeaving)
        {
            // Payload is "ids|biome|level". A missing or non-numeric biome gives 0, and a missing
            // level gives 1; for example, "x|3" gives biome 3 and level 1.
            var parts = (payload ?? "").Split('|');
            string ids = parts[0];
            int biome = parts.Length > 1 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var bv) ? bv : 0;
            int level = parts.Length > 2 && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var lv) ? lv : 1;
            Ask(string.Format(L.Id("enc.hmap.leave.gate", "You have an unfinished run in other halls ({0}, level {1}). Enter here and leave that run? It will be lost to you."),
                HallMapItems.BiomeName((PassiveTree.Encounters.Halls.Theme)biome), level), () => enterLeaving(ids));
        }

        /// <summary>Из лобби: уход просят у самого забега.</summary>
        internal static void FromLobby(HallMapRun run, Player p) => Ask(
            L.Id("enc.hmap.leave.lobby", "Leave this run for good? It will be lost to you: you cannot come back into it. With nobody of the party left in it, the run fails."),
            () => run.AskLeave(ok =>
            {
                // The player is read again when the answer arrives, and nothing happens if there
                // is no local player by then.
                var pl = Player.m_localPlayer;
                if (pl == null) { return; }
                if (!ok) { HallMapUI.Say("closed"); return; }
                HallMapUI.Say("you-left");
                HallMapUse.Leave(run, pl);
            }));
    }
}
