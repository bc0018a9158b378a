/*
 * Builds a one-cell halls map around a chosen or random boss on the server, launches it for the
 * local player and then moves that player in. Run turns the console words into a biome, a boss and
 * a level, and Map builds the map and trims it. HallMapRun.ServerLaunch starts the run, and the
 * Enter coroutine then waits in order for the lobby teleport, the built grid, an arena floor and
 * the waking boss. The Register patch adds the command to the terminal and sends both Run's
 * immediate reply and Enter's later messages to the console.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>
    /// Into a halls arena with its boss already awake:
    ///   pt_hboss [biome] [boss] [level], e.g. pt_hboss mountains queen 150
    ///   pt_hboss moder 80                the biome drawn at random
    ///   pt_hboss                         anything at all
    /// The bag is kept. Needs the server (single player or hosting): the arena is built
    /// there and walked to from here.
    /// </summary>
    public static class HallBossCommand
    {
        /// <summary>The boss keys that the usual boss names stand for.</summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            { "herald", "pov_hallsboss7" },
            { "elder", "gd_king" }, { "moder", "dragon" },
            { "yagluth", "goblinking" }, { "queen", "seekerqueen" },
            { "thungr", "zilthungr" }, { "zil", "zilthungr" },
        };

        /// <summary>
        /// This builds a new list on each access, which is why Run keeps one copy in bs before
        /// picking an index from it.
        /// </summary>
        private static List<RoomDef> Bosses => HallMapDefs.Rooms.Where(r => r.Type == RoomType.BossRoom && !r.Unique).ToList();

        private static string Key(RoomDef d) => d.BossKey.ToLowerInvariant();

        private static bool Biome(string w, out Halls.Theme t)
            => Enum.TryParse(w, true, out t) && HallMapDefs.Supported(t);

        private static RoomDef BossOf(string w)
        {
            var bosses = Bosses;
            // An alias becomes its boss key first, and any other word is tried as a key itself:
            // "queen" becomes "seekerqueen", while "dragon" is used as it stands.
            var named = Names.TryGetValue(w, out var k) ? k : w;
            var found = bosses.FirstOrDefault(d => Key(d) == named);
            if (found != null)
            {
                return found;
            }
            // A biome word picks that biome's first boss room with no Hildir entry. A word that is
            // neither a boss nor a biome yields null, which Run reports as unknown.
            return Biome(w, out var t) ? bosses.FirstOrDefault(d => d.Biome == t && d.Hildir == null) : null;
        }

        /// <summary>Make a test map for the boss: its level, its arena dressed in the biome;
        /// only the boss's own cell is kept.</summary>
        internal static HallMap Map(Halls.Theme biome, RoomDef boss, int level)
        {
            // With no level given, the biome's level is used, at least 1 and raised to the boss's
            // minimum. For example, biome level 60 with MinLevel 80 gives 80.
            var lv = level > 0 ? level : Mathf.Max(Mathf.Max(1, BiomeLevels.Of(HallsDefs.BiomeOf(biome))), boss.MinLevel);
            var m = HallMapDemo.Make(biome, lv, 0, null, boss.Id);
            m.ArenaLook = HallsDefs.ThemeKey(biome);
            // Only the boss cell is kept. The loop below swaps any remaining non-boss room for the
            // first non-unique room of that type in the chosen biome.
            m.Cells.RemoveAll(c => c.C != m.BossC);
            for (int i = 0; i < m.Cells.Count; i++)
            {
                var c = m.Cells[i];
                var d = HallMapDefs.Get(c.Room);
                if (d != null && d.Type != RoomType.BossRoom)
                {
                    var same = HallMapDefs.Rooms.FirstOrDefault(r => r.Type == d.Type && r.Biome == biome && !r.Unique);
                    if (same != null)
                    {
                        c.Room = same.Id;
                        m.Cells[i] = c;
                    }
                }
            }
            return m;
        }

        internal static string Run(Player p, string[] args, Action<string> say)
        {
            // A missing player or missing network instance stops the command before anything is
            // built.
            if (p == null || ZNet.instance == null)
            {
                return "no character";
            }
            if (!ZNet.instance.IsServer())
            {
                return "pt_hboss needs this game to be the server (single player or hosting)";
            }
            Halls.Theme? biome = null;
            RoomDef boss = null;
            int level = 0;
            // Words are read in order. A number sets the level, clamped to 1..999, and a later
            // number wins. The first biome word sets the biome and the first boss word sets the
            // boss. A second biome word is tried as a boss through BossOf. Any other word returns
            // the lists of valid words.
            foreach (var raw in args)
            {
                var w = raw.ToLowerInvariant();
                if (int.TryParse(w, out var n))
                {
                    level = Mathf.Clamp(n, 1, 999);
                }
                else if (biome == null && Biome(w, out var t))
                {
                    biome = t;
                }
                else if (boss == null && BossOf(w) != null)
                {
                    boss = BossOf(w);
                }
                else
                {
                    return "unknown «" + w + "»; biomes: " + string.Join(", ", HallMapDefs.Biomes.Select(HallsDefs.ThemeKey).ToArray())
                        + "; bosses: " + string.Join(", ", Bosses.Select(Key).Distinct().ToArray()) + ", elder, moder, yagluth, queen";
                }
            }
            // The seed is the tick count, so the random biome and boss differ between calls.
            var rng = new System.Random(Environment.TickCount);
            var b = biome ?? HallMapDefs.Biomes[rng.Next(HallMapDefs.Biomes.Length)];
            if (boss == null)
            {
                var bs = Bosses;
                boss = bs[rng.Next(bs.Count)];
            }
            var m = Map(b, boss, level);
            string refused = null;
            // Only a refusal reported through the callback during this call is seen by the check
            // below; otherwise refused stays null.
            HallMapRun.ServerLaunch(m, new List<long> { p.GetPlayerID() }, (ok, s) => refused = ok ? null : "refused: " + s);
            if (refused != null)
            {
                return refused;
            }
            // The run's record is found by the map id. Enter needs it to find the lobby spawn.
            var rec = HallMapDemo.FindRecord(m.Id);
            if (rec == null)
            {
                return "no record of the run";
            }
            // Enter runs as a coroutine on the player. The string returned here shows at once, and
            // Enter reports later through say.
            p.StartCoroutine(Enter(p, rec, say));
            return HallsDefs.ThemeKey(b) + " arena, boss " + Key(boss) + ", level " + m.Level + ": building it, you arrive in a moment";
        }

        /// <summary>Stand in the lobby until the run's grid is built, then set down on the arena
        /// floor and wait for the boss to wake.</summary>
        private static IEnumerator Enter(Player p, ZDO rec, Action<string> say)
        {
            // Below a height of 3000 the current position is stored under pt.halls.out. At greater
            // heights nothing is written, so any value stored earlier stays.
            if (p.transform.position.y < 3000f)
            {
                p.m_customData["pt.halls.out"] = Grave.EncodePosition(p.transform.position);
            }
            var door = HallMapRun.LobbySpawn(rec);
            // The teleport is retried every half second while w, which grows by 0.5 per try, stays
            // below 8. That allows at most 16 tries, and the code goes on even if all of them
            // fail.
            for (float w = 0; w < 8 && !p.TeleportTo(door, Quaternion.identity, true); w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            HallMapRunDeath.Arrive(door);
            HallMapRun run = null;
            float until = Time.time + 90;
            // Polls twice a second for up to 90 s. It waits for this player's run with its grid
            // built, no teleport in progress and Door equal to 2. run is reset on each failed
            // pass, so a timeout leaves it null.
            while (Time.time < until)
            {
                run = HallMapRun.Mine;
                if (run != null && !p.IsTeleporting() && run.gridBuilt && run.Door == 2)
                {
                    break;
                }
                run = null;
                yield return new WaitForSeconds(0.5f);
            }
            if (run == null)
            {
                say("the halls were not built in time: you are in the lobby");
                yield break;
            }
            // Each fight cell other than the boss cell gets its "st" value set to 2 in the run's
            // ZDO before the player is placed.
            foreach (var c in run.Plan.Cells.Where(c => c.Fight && c.Index != run.Plan.BossIndex))
            {
                run.Z.Set(run.C(c.Index, "st"), 2);
            }
            Vector3? floor = null;
            // The holding point is 4 up and 14 in from the arena origin, in arena-local units,
            // turned into world space.
            var over = run.World(run.Plan.ArenaAt + new Vector3(0f, 4f, 14f));
            until = Time.time + 8;
            HallsRun.Place(p, over);
            // For up to 8 s, each physics step pins the body at the holding point with no
            // velocity. It then casts rays downward from 8 up over a 5×5 grid, trying z = 14 first
            // and x = 0 first. The first SolidMask hit within 20 whose point, lifted 0.2, lies in
            // the arena becomes the floor.
            while (!floor.HasValue && Time.time < until)
            {
                p.transform.position = over;
                if (p.m_body != null)
                {
                    p.m_body.position = over;
                    p.m_body.velocity = Vector3.zero;
                }
                foreach (var z in new[] { 14f, 11f, 17f, 9f, 20f })
                {
                    foreach (var x in new[] { 0f, -4f, 4f, -8f, 8f })
                    {
                        if (Physics.Raycast(run.World(run.Plan.ArenaAt + new Vector3(x, 8f, z)), Vector3.down, out var h, 20f, HallMapRun.SolidMask, QueryTriggerInteraction.Ignore)
                            && run.Plan.InArena(run.Local(h.point + Vector3.up * 0.2f)))
                        {
                            floor = h.point + Vector3.up * 0.2f;
                            break;
                        }
                    }
                    if (floor.HasValue)
                    {
                        break;
                    }
                }
                yield return new WaitForFixedUpdate();
            }
            if (!floor.HasValue)
            {
                say("no floor found in the arena");
                yield break;
            }
            HallsRun.Place(p, floor.Value);
            until = Time.time + 20;
            while (Time.time < until)
            {
                // Polls for up to 20 s for a mob in the boss cell whose ZDO holds pt.hmap.role =
                // 2, which is taken here to mean the boss is awake.
                if (run.Mobs(run.Plan.BossIndex).Any(c => c.m_nview.GetZDO().GetInt("pt.hmap.role", 0) == 2))
                {
                    say("the boss is awake");
                    yield break;
                }
                yield return new WaitForSeconds(0.5f);
            }
            say("you are in the arena, but the boss did not come");
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static class Register
        {
            private static void Postfix()
            {
                // The command is added only when no command of that name exists, so another
                // InitTerminal call does not register it twice.
                if (Terminal.commands != null && Terminal.commands.ContainsKey("pt_hboss"))
                {
                    return;
                }
                new Terminal.ConsoleCommand("pt_hboss", "[biome] [boss] [level] - into a built halls arena with its boss awake, the bag is not cleared; a bad word lists them", a =>
                {
                    var t = a.Context;
                    var args = new List<string>();
                    // a[0] is the command word itself, so only the words after it are passed to
                    // Run.
                    for (int i = 1; i < a.Length; i++)
                    {
                        args.Add(a[i]);
                    }
                    try
                    {
                        // Run's return goes to the console. Later messages from Enter go both to
                        // the console and to the centre of the player's screen.
                        t?.AddString(Run(Player.m_localPlayer, args.ToArray(), s =>
                        {
                            t?.AddString(s);
                            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, s);
                        }));
                    }
                    catch (Exception e)
                    {
                        // Only exceptions thrown while Run executes are caught here; Enter runs
                        // afterwards as a coroutine, outside this try.
                        t?.AddString("pt_hboss failed: " + e.Message);
                        Plugin.Log?.LogWarning("[Чертоги/карты] pt_hboss: " + e);
                    }
                }, true);
            }
        }
    }
}
