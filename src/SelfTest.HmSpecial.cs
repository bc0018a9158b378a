/*
 * Runs one coroutine self-test over a generated hall map. It resets the error capture and problem
 * count, moves the player to the arena, builds a map with a boss room and four special halls at
 * fixed cells, launches it and enters its lobby. It then walks to each cell in turn and uses Ac to
 * check several things: how many creatures, chests and racks appear, which Open or Take actions
 * are refused and with what reason, and what the rolled loot holds. Creatures are killed with
 * HmSilence, and each cell is finished with HmClear before the next. A finally block resets the
 * view tunable, returns the player and prints the problem count with the logged errors.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // HallSpecial: a boss room whose boss is its preset's, every hall's clear its own
        // work (a tomb keeper, a hoard that opens after him; a rune archive whose racks
        // open as their guards fall; a monolith chamber, three trials in which a rune kin
        // of the same stone answers and the third stone breaks the seal; a blighted hall
        // of the mist's creatures); and the failures stay loud (a chest refused while its
        // guard lives, a stone refused while its trial is on).
        private static IEnumerator HmSpecialStep(Player p)
        {
            // ErrStart opens the error capture that ErrStop reports in the finally block, and
            // acBad is zeroed so the closing summary counts only this step's failed Ac checks.
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            // ToArena must finish before any map is built, and the finally block later uses arena
            // to bring the player back.
            yield return ToArena(p);
            HmPurgeMine(p);
            // The view tunable is raised only for this step and reset to null in the finally
            // block, which also runs on a yield break or when a step throws.
            Tunables.TestSet("hmap.view", 10000f);
            try
            {
                // The demo map is built first and five of its cells are then overwritten with
                // fixed rooms, so every later lookup by column C and row R finds a known room.
                var bm = HallMapDemo.Make(Halls.Theme.Forest, 0, 0, null, "");
                HallMapRooms.SetCommon(bm, 2, 1, "PT_HallRoom_BossRoom_Meadows");
                HallMapRooms.SetCommon(bm, 1, 1, "PT_HallRoomU_MarinerTomb");
                HallMapRooms.SetCommon(bm, 3, 1, "PT_HallRoomU_RuneArchive");
                HallMapRooms.SetCommon(bm, 3, 2, "PT_HallRoomU_MonolithHall");
                HallMapRooms.SetCommon(bm, 2, 2, "PT_HallRoomU_BlightHall");
                // The map level is lifted to the highest MinLevel among its rooms, and a room with
                // no definition counts as 1. For example, a level 3 map whose rooms need 1, 5 and
                // 2 becomes level 5, so no room sits below its own minimum.
                bm.Level = Mathf.Max(bm.Level,
                    bm.Cells.Select(x => HallMapDefs.Get(x.Room)?.MinLevel ?? 1).Max());
                // The id is added to hmTestMaps before launch, so it is recorded even when the
                // launch fails.
                hmTestMaps.Add(bm.Id);
                var lr = HmLaunch(bm, p.GetPlayerID());
                Ac(lr.ok, "launched: " + lr.why);
                // A failed launch ends the step at once, and the finally block still restores the
                // tunable and prints the summary.
                if (!lr.ok) { yield break; }
                HallMapRun run = null;
                // HmEnterLobby hands the run back through the callback, so run stays null until it
                // reports one.
                yield return HmEnterLobby(p, bm, r => run = r);
                if (run == null) { Ac(false, "no lobby"); yield break; }
                yield return Until(() => run != null, 60f);

                // Cells are found by the same column and row used in the SetCommon calls above.
                // First throws if a cell is absent, and the finally block still runs in that case.
                var boss = run.Plan.Cells.First(c => c.C == 2 && c.R == 1);
                var tomb = run.Plan.Cells.First(c => c.C == 1 && c.R == 1);
                var arch = run.Plan.Cells.First(c => c.C == 3 && c.R == 1);
                Line($"  cells: boss room {boss.Room?.Id} variant {HallMapLayouts.IsVariant(boss)}, tomb {tomb.Room?.Id} ({HallMapRun.RuleOf(tomb)}) variant {HallMapLayouts.IsVariant(tomb)}, archive {arch.Room?.Id} ({HallMapRun.RuleOf(arch)}) variant {HallMapLayouts.IsVariant(arch)}");

                // the boss room's boss: up with its exact preset and its exact stars (the map
                // was raised to the preset's level, so a too-tame clone would fail some line
                // here); a clone pins no event gate nor entrance key
                yield return HmWalk(boss);
                // want holds the boss presets this room and biome call for. The check needs at
                // least one preset and exactly one matching spawned boss per preset entry.
                var want = Halls.HallsBosses.RoomBosses(boss.Room.Id, boss.Room.Biome);
                // Only creatures whose ZDO owner is 4 count as the room's bosses; the rest of the
                // cell's mobs appear only in the message's total.
                var bosses = run.Mobs(boss.Index).Where(c => OwnerOf(c.m_nview.GetZDO()) == 4).ToList();
                Ac(bosses.Count == want.Length && want.Length > 0 && bosses.All(c => Halls.HallsBosses.Matches(c, want)),
                    $"the boss room's boss: {string.Join("; ", bosses.Select(describe))} (want {string.Join(",", want)}), {run.Mobs(boss.Index).Count} up");
                // Possess must report false for every boss, which the message reads as a clone
                // that pins no event gate or key.
                Ac(bosses.All(c => !Halls.HallsBosses.Possess(c, out _, out _, out _)),
                    $"the clone: a boss, no event/key, level max(map {bm.Level}, native)");
                Ac(bosses.All(c => BossStars.Of(c) <= BossStars.Cap),
                    $"the boss room's boss: the preset's stars only, under the cap {BossStars.Cap}");
                yield return HmClear(boss);
                // Cell state 2 is what every clear check in this step expects, and the boss room
                // must hold exactly two chests.
                Ac(run.CellState(boss.Index) == 2 && run.Count(boss.Index, HallMapRun.Src.Chest) == 2,
                    $"the boss room cleared, its own two chests: {run.Count(boss.Index, HallMapRun.Src.Chest)}");
                int itemsA = 0;
                // Both chests are opened in order. A refused open adds nothing, and an opened
                // chest's loot is rolled with run.Roll at the cell's world position.
                for (int ch = 0; ch < 2; ch++)
                {
                    bool ok = false;
                    yield return HmAct(HallMapRun.Act.Open, boss.Index, ch, (o, w) => ok = o);
                    if (ok)
                    {
                        var rolled = run.Roll(HallMapRun.Src.Chest, boss.Index, ch, run.World(boss.At));
                        itemsA += rolled.Count;
                        Line($"    boss room chest {ch}: {string.Join(AgComma, rolled.Select(x => x.m_dropPrefab?.name + "x" + x.m_stack))}");
                    }
                }
                // This passes only if the two chests together rolled at least one item and no
                // altar prop sits in the boss cell.
                Ac(itemsA > 0 && !HmProps(run, HmKind.Altar).Any(x => x.Index == boss.Index),
                    $"the boss room's chests give their own loot ({itemsA} items), no altar there");

                // the tomb: a keeper, a hoard chest refused while he lives, the open
                // served once he is down
                yield return HmWalk(tomb);
                var keeper = run.Mobs(tomb.Index).Where(c => OwnerOf(c.m_nview.GetZDO()) == 4).ToList();
                Ac(keeper.Count == 1 && run.Count(tomb.Index, HallMapRun.Src.Chest) == 3,
                    $"the tomb wakes: keeper {string.Join(AgComma, keeper.Select(c => Utils.GetPrefabName(c.gameObject) + " level " + c.GetLevel()))}, crew {run.Mobs(tomb.Index).Count - keeper.Count}, hoard chests {run.Count(tomb.Index, HallMapRun.Src.Chest)} standing");
                // o1 starts true and w1 empty, so a callback that never fires fails the refusal
                // check instead of passing it.
                bool o1 = true; string w1 = "";
                yield return HmAct(HallMapRun.Act.Open, tomb.Index, 0, (o, w) => { o1 = o; w1 = w; });
                Ac(!o1 && w1 == "locked", "a hoard chest while the keeper lives: refused «" + w1 + "»");
                // HmSilence kills only owner 4 creatures here and leaves the crew alive. The two
                // second wait gives the run time to see the death before the chest is tried again.
                HmSilence(tomb.Index, z => OwnerOf(z) == 4);
                yield return W(2f);
                int crew = run.Mobs(tomb.Index).Count;
                bool o2 = false; string w2 = "";
                yield return HmAct(HallMapRun.Act.Open, tomb.Index, 0, (o, w) => { o2 = o; w2 = w; });
                // State 1 while the hoard opens shows the cell is still in progress with its crew
                // up.
                Ac(o2 && run.CellState(tomb.Index) == 1,
                    $"the keeper fallen, the hoard opens while the crew still fights ({crew} up): {o2} «{w2}»");
                yield return HmClear(tomb);
                // Taken for chest 0 must still hold after HmClear, so a chest opened early is not
                // offered again after the clear.
                Ac(run.CellState(tomb.Index) == 2 && run.Taken(tomb.Index, HallMapRun.Src.Chest, 0),
                    "the tomb cleared; the chest taken early stays taken");

                // the archive: guards and racks, the first rack refused while its guard
                // lives, free once it falls
                yield return HmWalk(arch);
                var guards = run.Specials(arch.Index);
                // The archive must show four owner 5 guards and eight racks, and the slots are
                // printed so a mismatch shows which guards are missing.
                Ac(guards.Count(x => x.Item1 == 5) == 4 && run.Count(arch.Index, HallMapRun.Src.Rack) == 8,
                    $"the archive wakes: guards {guards.Count(x => x.Item1 == 5)} (slots {string.Join(",", guards.Select(x => x.Item2))}), racks {run.Count(arch.Index, HallMapRun.Src.Rack)}");
                bool o3 = true; string w3 = "";
                yield return HmAct(HallMapRun.Act.Take, arch.Index, 0, (o, w) => { o3 = o; w3 = w; });
                Ac(!o3 && w3 == "guarded", "rack 0 while its guard lives: refused «" + w3 + "»");
                // Only the guard whose pt.hmap.slot int is 0 is killed. The three takes that
                // follow then check that this one guard frees racks 0 and 1 but not rack 2.
                HmSilence(arch.Index, z => OwnerOf(z) == 5 && z.GetInt("pt.hmap.slot", -1) == 0);
                yield return W(2f);
                bool o4 = false, o5 = false, o6 = true; string w6 = "";
                yield return HmAct(HallMapRun.Act.Take, arch.Index, 0, (o, w) => o4 = o);
                yield return HmAct(HallMapRun.Act.Take, arch.Index, 1, (o, w) => o5 = o);
                yield return HmAct(HallMapRun.Act.Take, arch.Index, 2, (o, w) => { o6 = o; w6 = w; });
                // Rack 0's contents are rolled separately; the Take callbacks only report their ok
                // flag.
                var raOut = run.Roll(HallMapRun.Src.Rack, arch.Index, 0, run.World(arch.At));
                Ac(o4 && o5 && !o6 && w6 == "guarded",
                    $"its guard fallen: racks 0 and 1 free ({o4}, {o5}), rack 2 still guarded ({o6} «{w6}»); rack 0 holds {string.Join(AgComma, raOut.Select(x => x.m_dropPrefab?.name + "x" + x.m_stack))}");
                Ac(raOut.Count > 0, "a rune rack gives runes or currency");
                yield return HmClear(arch);
                Ac(run.CellState(arch.Index) == 2, "the archive cleared");

                // the monolith hall: three trials; a stone refused while its trial is on
                var mono = run.Plan.Cells.First(c => c.C == 3 && c.R == 2);
                yield return HmWalk(mono);
                yield return W(2f);
                // The monolith hall expects six owner 5 guards across its stones and three
                // monoliths, which are counted as racks.
                var mSites = run.Specials(mono.Index).Where(x => x.Item1 == 5).ToList();
                Ac(mSites.Count == 6 && run.Count(mono.Index, HallMapRun.Src.Rack) == 3,
                    $"the monolith hall wakes: guards {mSites.Count} (stones {string.Join(",", mSites.Select(x => x.Item2))}), monoliths {run.Count(mono.Index, HallMapRun.Src.Rack)}");
                for (int t = 0; t < 3; t++)
                {
                    // trial t: its rune kin rise, the later stones sleep
                    yield return Until(() => run.Mobs(mono.Index).Any(c => OwnerOf(c.m_nview.GetZDO()) == 5 && c.m_nview.GetZDO().GetInt(HallMapRun.PInst, -1) == t), 10f);
                    yield return W(2f);
                    var kin = run.Mobs(mono.Index).Where(c => OwnerOf(c.m_nview.GetZDO()) == 5 && c.m_nview.GetZDO().GetInt(HallMapRun.PInst, -1) == t).ToList();
                    // later counts creatures tagged with a trial beyond t; any count above zero
                    // means a later stone woke too early.
                    var later = run.Mobs(mono.Index).Count(c => OwnerOf(c.m_nview.GetZDO()) == 5 && c.m_nview.GetZDO().GetInt(HallMapRun.PInst, -1) > t);
                    Ac(kin.Count > 0 && later == 0,
                        $"trial {t + 1}: its rune kin rise ({string.Join(AgComma, kin.Select(c => Utils.GetPrefabName(c.gameObject) + " lv " + CreatureLevels.Of(c)).Distinct())}), the later stones sleep ({later})");
                    bool oM = true; string wM = "";
                    yield return HmAct(HallMapRun.Act.Take, mono.Index, t, (o, w) => { oM = o; wM = w; });
                    Ac(!oM && wM == "trial", $"stone {t + 1} while its trial goes on: refused «{wM}»");
                    // Trial t's creatures are killed every half second until MonolithOpen reports
                    // t done or 30 seconds pass. The stone is then taken either way, and the check
                    // below catches a timeout.
                    float g = 0f;
                    while (g < 30f && !run.MonolithOpen(mono.Index, t))
                    {
                        HmSilence(mono.Index, z => OwnerOf(z) == 5 && z.GetInt(HallMapRun.PInst, -1) == t);
                        yield return W(0.5f);
                        g += 0.5f;
                    }
                    bool oT = false;
                    yield return HmAct(HallMapRun.Act.Take, mono.Index, t, (o, w) => oT = o);
                    // Loot is rolled only for a stone that opened. A refused take yields an empty
                    // list, which fails the visage check.
                    var vOut = oT ? run.Roll(HallMapRun.Src.Rack, mono.Index, t, run.World(mono.At)) : new List<ItemDrop.ItemData>();
                    Ac(run.MonolithOpen(mono.Index, t) && oT && vOut.Any(x => x.m_dropPrefab?.name == "PT_FirstWardenVisage"),
                        $"trial {t + 1} closed: its stone gives {string.Join(AgComma, vOut.Select(x => x.m_dropPrefab?.name + "x" + x.m_stack))}");
                    // For the first two trials the cell must stay at state 1; only when t is 2 may
                    // it move on.
                    Ac(t == 2 || run.CellState(mono.Index) == 1,
                        $"the hall stays sealed until the third stone ({run.CellState(mono.Index)})");
                }
                yield return HmClear(mono);
                Ac(run.CellState(mono.Index) == 2, "the monolith hall cleared after its third trial");

                // the blighted hall: its whole crew the mist's, a kill there counted inside
                // the mist, its three chests as any other hall's
                var corr = run.Plan.Cells.First(c => c.C == 2 && c.R == 2);
                yield return HmWalk(corr);
                yield return W(2f);
                var crewM = run.Mobs(corr.Index);
                Ac(crewM.Count > 0 && crewM.All(BlightMist.IsBlighted),
                    $"the blighted hall's creatures are the mist's: {crewM.Count(BlightMist.IsBlighted)} of {crewM.Count} (" +
                    $"{string.Join(AgComma, crewM.Select(c => Utils.GetPrefabName(c.gameObject)).Distinct())})");
                // MistAt must be set, must count the blighted cell's world position as inside the
                // mist, and must not count the neighbouring monolith cell's position.
                Ac(LootDrops.MistAt != null && LootDrops.MistAt(run.World(corr.At)) && !LootDrops.MistAt(run.World(mono.At)),
                    "a kill in the blighted hall counts as inside the mist (the «corrupted» source), not one next door");
                yield return HmClear(corr);
                Ac(run.CellState(corr.Index) == 2 && run.Count(corr.Index, HallMapRun.Src.Chest) == 3,
                    $"the blighted hall cleared, its three chests: {run.Count(corr.Index, HallMapRun.Src.Chest)}");
                bool oC = false;
                yield return HmAct(HallMapRun.Act.Open, corr.Index, 0, (o, w) => oC = o);
                // The first chest's roll must include MonolithBoss.Morgrim.Visage; a refused open
                // rolls nothing and fails the check.
                var cOut = oC ? run.Roll(HallMapRun.Src.Chest, corr.Index, 0, run.World(corr.At)) : new List<ItemDrop.ItemData>();
                Ac(cOut.Any(x => x.m_dropPrefab?.name == MonolithBoss.Morgrim.Visage),
                    $"its first chest: {string.Join(AgComma, cOut.Select(x => x.m_dropPrefab?.name + "x" + x.m_stack))} (the corrupted face)");
            }
            finally
            {
                Tunables.TestSet("hmap.view", null);
                // The player is moved to just above the arena point only when arena has a value
                // and the local player is still above y 3000; otherwise the position is left
                // alone.
                Player lp = Player.m_localPlayer;
                if (lp != null && arena.HasValue && lp.transform.position.y > 3000f) lp.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true);
                // The summary prints OK when no Ac check failed and the problem count otherwise,
                // and ErrStop closes the capture opened at the start.
                Line($"  hmapspecial: {(acBad == 0 ? "OK" : acBad + " problem(s)")}; errors: {ErrStop()}");
            }
        }
    }
}
