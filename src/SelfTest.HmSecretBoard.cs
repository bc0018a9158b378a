/*
 * Runs in-game checks as coroutines that yield waits, camera moves and screenshots, and record
 * each outcome through Ac and Line. SeatCase first spawns an older gate at a site, which may be
 * shifted onto a nearby boulder, and inspects and standing-checks it before removing it. It then
 * calls the placement rule, on a farther boulder when one exists, and verifies the seat flag, the
 * pad modifiers and the world-key record. SeatGen finds a zone not yet generated, registers a test
 * site in it, moves the player there until the game generates it, and verifies the gate that
 * appears. HmSecretBoard rolls boards directly, then drives the map window and client on two
 * temporary test gates, and restores tunables and removes the gates in a finally block.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using BepInEx;
using Key = UnityEngine.InputSystem.Key;
using PassiveTree;
using PassiveTree.Loot;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using Halls = PassiveTree.Encounters.Halls;
using HallMaps = PassiveTree.Encounters.HallMaps;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        // a unique item: marked as such, or dropped from a unique of the loot catalog
        static bool IsUniqueItem(ItemDrop.ItemData it) =>
            it != null && (UniqueGear.Is(it) ||
                it.m_dropPrefab != null && LootCatalog.Uniques.Any(u => u.Id == it.m_dropPrefab.name));

        // the ids of the secret rooms on a map, sorted
        static string Kinds(HallMaps.HallMap m) =>
            string.Join(",", m.Cells.Select(x => HallMaps.HallMapSecrets.Of(x.Room)?.Id)
                .Where((Func<string, bool>)(x => x != null)).OrderBy(x => x));

        // the secret rooms: 300 boards at chance 1, the same rooms on another board
        // seed, secret dungeons of just them, and in the book a secret room that
        // cannot be taken off, a new board that keeps them and a secret dungeon
        // that packs.
        static System.Collections.IEnumerator HmSecretBoard(Player p)
        {
            Line("  -- board");
            // Chance 1 makes every board roll secret rooms; the dungeon knob at 0 keeps these
            // boards ordinary.
            Tunables.TestSet("hmap.secret.chance", 1f);
            Tunables.TestSet("hmap.secret.more", 0.6f);
            Tunables.TestSet("hmap.secret.dungeon", 0f);

            var bad = 0; var got = 0; var same = 0;
            var kinds = new Dictionary<string, int>();
            // Levels cycle 19, 77, 181 across the 300 boards.
            for (var i = 0; i < 300; i++)
            {
                var lvl = new[] { 19, 77, 181 }[i % 3];
                var m = HallMaps.HallMapSecrets.NewBoard(1000 + i, 77 + i, lvl, out _);
                var m2 = HallMaps.HallMapSecrets.NewBoard(5000 + i, 77 + i, lvl, out _);
                foreach (var x in m.Cells)
                    if (HallMaps.HallMapSecrets.Of(x.Room) is HallMaps.HallMapSecrets.Kind k)
                    {
                        got++;
                        kinds.TryGetValue(k.Id, out var c); kinds[k.Id] = c + 1;
                        // Each secret cell must be open, not the entry, not on the bottom row, and
                        // marked Rolled.
                        if (!m.Open(x.C, x.R) || m.IsEntry(x.C, x.R) || x.R >= m.H - 1 || !k.Rolled) bad++;
                        // A null reason from WhyNotPlace means the first room could be placed over
                        // the secret cell, which counts as bad.
                        if (HallMaps.HallMapBoard.WhyNotPlace(m, x.C, x.R, HallMaps.HallMapDefs.Rooms[0]) == null) bad++;
                    }
                    else bad++;
                // A board must list between 1 and 3 cells; a cell without a secret room is already
                // counted bad by the else above.
                if (m.Cells.Count < 1 || m.Cells.Count > 3) bad++;
                if (Kinds(m) == Kinds(m2)) same++;
            }
            // got over 300 needs more than one secret room per board on average across the set.
            Ac(bad == 0 && got > 300, $"300 boards at chance 1: {got} secret rooms, all on open cells, none placeable over ({bad} bad); kinds {string.Join(AgComma, kinds.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + " " + kv.Value))}");
            Ac(same == 300, $"the same book's dice on another board seed give the same secret rooms: {same} of 300 (New board fishes nothing)");
            Ac(!kinds.ContainsKey("rainbowmeadow"), "the Rainbow Meadow is never rolled: only its portal leads there");

            // the dungeon of just them
            Tunables.TestSet("hmap.secret.dungeon", 1f);
            // any keeps the first dungeon's shape as a sample for the summary line.
            var bad2 = 0; var any = "";
            foreach (var lvl in new[] { 19, 97, 246 })
                for (var i = 0; i < 20; i++)
                {
                    var m = HallMaps.HallMapSecrets.NewBoard(300 + i, 900 + i, lvl, out _);
                    // Biome and level are set before Validate and Verify read the board.
                    m.Biome = Halls.Theme.Forest; m.Level = lvl;
                    var ok = HallMaps.HallMapBoard.Validate(m);
                    var issues = HallMaps.HallMapPlan.Of(m).Verify();
                    // A secret dungeon must be flagged Secret, hold 2 up to the rounded knob of
                    // rooms, all secret, exactly one throne, no boss, and pass Validate with no
                    // Verify issues. A boss room placed at BossC on the last row must also be
                    // refused. Only the first three failures are logged.
                    if (!(m.Secret && m.Cells.Count >= 2 && m.Cells.Count <= Mathf.RoundToInt(HallMaps.HallMapKnobs.K("hmap.secret.dungeon-rooms"))
                        && m.Cells.All(x => HallMaps.HallMapSecrets.Is(x.Room))
                        && m.Cells.Count(x => HallMaps.HallMapSecrets.Of(x.Room).Id == "throne") == 1
                        && !m.HasBoss && ok.Ok && issues.Count == 0)
                        || HallMaps.HallMapBoard.WhyNotPlace(m, m.BossC, m.H - 1, HallMaps.HallMapDefs.Rooms.First(r => r.Type == HallMaps.RoomType.BossRoom)) == null)
                    { bad2++; if (bad2 < 4) Line($"    bad secret dungeon lvl {lvl}: {m.W}x{m.H} {m.Cells.Count} rooms [{Kinds(m)}] check «{ok.Why}» verify «{string.Join("; ", issues)}»"); }
                    if (any.Length == 0) any = $"{m.W}x{m.H}, {m.Cells.Count} rooms [{Kinds(m)}]";
                }
            Ac(bad2 == 0, $"60 secret dungeons at levels 19/97/246: at most {HallMaps.HallMapKnobs.K("hmap.secret.dungeon-rooms")} rooms, all secret, one Nameless Throne, no top boss, pack as they are, nothing placeable (e.g. {any})");
            // The dungeon knob goes back to 0 before the book part, which sets it again.
            Tunables.TestSet("hmap.secret.dungeon", 0f);

            // the book: a new board and a pack, through the client as the book
            // does them, on two test gates of their own
            {
                const string cat = "hmsecret";
                // Range with ints excludes the maximum, so the suffix is 10000..99998 and gate
                // names differ between runs.
                var v = UnityEngine.Random.Range(10000, 99999);
                var g = cat + v; var gs = g + "-s";
                // Both gates are marked found and set at the player, with different levels and
                // themes; the second is used for the secret dungeon.
                HallMaps.HallMapServer.TestGates[g] = new HallMaps.HallMapServer.GateInfo { Found = true, Level = 97, Biome = Halls.Theme.Plains, Pos = p.transform.position };
                HallMaps.HallMapServer.TestGates[gs] = new HallMaps.HallMapServer.GateInfo { Found = true, Level = 181, Biome = Halls.Theme.Mist, Pos = p.transform.position };
                // NoSave stays on until the finally block turns it off.
                HallMaps.HallMapClient.NoSave = true;
                try
                {
                HallMaps.HallMapWindow.Open(g);
                // Until waits at most 6 s, so a session that never opens is caught at the next
                // line.
                yield return Until(() => HallMaps.HallMapWindow.Session != null, 6f);
                yield return W(0.8f);
                var s = HallMaps.HallMapWindow.Session;
                // yield break inside the try still runs the finally block, which removes the test
                // gates.
                if (s == null) { Ac(false, "no session"); yield break; }
                var sec = s.Board.Cells.Where(x => HallMaps.HallMapSecrets.Is(x.Room)).ToList();
                Ac(sec.Count > 0, "the new board holds secret rooms: [" + Kinds(s.Board) + "]");
                yield return Shot("secret-board", 0.6f);
                if (sec.Count > 0)
                {
                    var done = false; var okTake = true; var why = "";
                    // Taking the first secret cell uses the session's current version; the
                    // callback records the result and the reason.
                    HallMaps.HallMapClient.Act(g, HallMaps.HallMapServer.Op.Take, s.Version, sec[0].C, sec[0].R,
                        (ok, w) => { okTake = ok; why = w; done = true; });
                    yield return Until(() => done, 6f);
                    // The take must be refused and the cell must still hold the same room.
                    Ac(!okTake && HallMaps.HallMapWindow.Session.Board.RoomAt(sec[0].C, sec[0].R) == sec[0].Room,
                        "a secret room cannot be taken off: «" + why + "»");
                }
                var before = Kinds(HallMaps.HallMapWindow.Session.Board);
                // Made is read before New board so an unchanged dice count can be checked.
                var made0 = HallMaps.HallMapWindow.Session.Made;
                var nd = false;
                HallMaps.HallMapClient.Act(g, HallMaps.HallMapServer.Op.NewBoard, HallMaps.HallMapWindow.Session.Version, 0, 0, (_, _) => nd = true);
                yield return Until(() => nd, 6f);
                yield return W(0.5f);
                var bs = HallMaps.HallMapWindow.Session;
                // New board must keep Made and the sorted secret ids, and owe no secret room back.
                Ac(bs.Made == made0 && Kinds(bs.Board) == before && !bs.Owing.Any(o => HallMaps.HallMapSecrets.Is(o.Room)),
                    "New board: the same secret rooms [" + Kinds(bs.Board) + "] (was [" + before + "]), none owed back as an item");
                HallMaps.HallMapWindow.Close();
                yield return W(0.4f);

                // a secret dungeon in the book (hmap.secret.dungeon), packed as it is
                Tunables.TestSet("hmap.secret.dungeon", 1f);
                HallMaps.HallMapWindow.Open(gs);
                // Waiting on the gate name as well keeps a lingering session of the first gate
                // from passing the wait.
                yield return Until(() => HallMaps.HallMapWindow.Session != null && HallMaps.HallMapWindow.Session.Gate == gs, 6f);
                yield return W(0.8f);
                var sd = HallMaps.HallMapWindow.Session;
                Ac(sd != null && sd.Board.Secret && HallMaps.HallMapBoard.Validate(sd.Board).Ok,
                    $"a secret dungeon in the book: {sd?.Board.Cells.Count} rooms [{(sd != null ? Kinds(sd.Board) : "")}], ready to pack «{(sd != null ? HallMaps.HallMapBoard.Validate(sd.Board).Why : "")}»");
                yield return Shot("secret-dungeon-board", 0.6f);
                if (sd != null)
                {
                    var pk = false; var pkOk = false;
                    // Pack uses the secret board's version and keeps only the success flag.
                    HallMaps.HallMapClient.Act(gs, HallMaps.HallMapServer.Op.Pack, sd.Version, 0, 0, (ok, w) => { pkOk = ok; pk = true; });
                    yield return Until(() => pk, 6f);
                    yield return W(0.5f);
                    var ms = HallMaps.HallMapWindow.Session;
                    // Packing must succeed into a secret map with the same room count, and Made
                    // must then be exactly 1.
                    Ac(pkOk && ms.Map != null && ms.Map.Secret && ms.Map.Cells.Count == sd.Board.Cells.Count && ms.Made == 1,
                        $"it packs as it is: map {ms.Map?.Cells.Count} rooms, secret {ms.Map?.Secret}, the book's dice moved ({ms.Made})");
                    yield return Shot("secret-dungeon-map", 0.5f);
                }
                }
                finally
                {
                    // The knob, window, save flag, server record, test gates and client sessions
                    // are all restored for both gates, whichever way the block was left.
                    Tunables.TestSet("hmap.secret.dungeon", 0f);
                    HallMaps.HallMapWindow.Close();
                    HallMaps.HallMapClient.NoSave = false;
                    foreach (var gg in new[] { g, gs })
                    {
                        HallMaps.HallMapServer.Forget(gg, Player.m_localPlayer.GetPlayerID());
                        HallMaps.HallMapServer.TestGates.Remove(gg);
                        HallMaps.HallMapClient.Sessions.Remove(gg);
                    }
                }
            }
        }
    }
}
