/*
 * Drives a scripted self-test coroutine through a hall map built with five special rooms: a boss
 * room, a tomb, a rune archive, a monolith hall and a blighted hall. It isolates the player with a
 * clear, god mode, the arena and a purge, widens the hmap.view tunable, launches the map, and
 * waits in the lobby until the run is ready. It then enters each room in turn and checks it with
 * Ac; acBad is read at the end as the problem count. Room actions go through HmAct callbacks that
 * report a success flag and a reason string, and loot is checked by rolling the same source and
 * slot with run.Roll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator HallMapSpecialRooms(Player p)
        {
            // ErrStart begins collecting the errors that ErrStop reports in the finally block, and
            // acBad is zeroed so the summary counts only this test's checks.
            ErrStart(); acBad = 0;
            Clear(p); p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);
            // This override is reset to null in finally, so it cannot outlive the test even when a
            // check ends it early.
            Tunables.TestSet("hmap.view", 10000f);
            try
            {
                var m = HallMapDemo.Make(Theme.Forest, 0, 0);
                // Each cell sits at a fixed column and row, and the planned cells are found later
                // by these same coordinates, so the two must stay in step.
                m.Cells.Add(new MapCell { C = 2, R = 1, Room = "PT_HallRoom_BossRoom_Meadows", Biome = 0 });
                m.Cells.Add(new MapCell { C = 1, R = 1, Room = "PT_HallRoomU_MarinerTomb", Biome = 0 });
                m.Cells.Add(new MapCell { C = 3, R = 1, Room = "PT_HallRoomU_RuneArchive", Biome = 0 });
                m.Cells.Add(new MapCell { C = 3, R = 2, Room = "PT_HallRoomU_MonolithHall", Biome = 0 });
                m.Cells.Add(new MapCell { C = 2, R = 2, Room = "PT_HallRoomU_BlightHall", Biome = 0 });
                // Raises the map level to the highest MinLevel among its rooms, using 1 for a room
                // with no definition. For example, level 3 with rooms needing 1 and 5 becomes 5,
                // and the level never drops.
                m.Level = Mathf.Max(m.Level, m.Cells.Max(x => HallMapDefs.Get(x.Room)?.MinLevel ?? 1));
                hmTestMaps.Add(m.Id);
                var st = HmLaunch(m, p.GetPlayerID());
                Ac(st.Item1, "launched: " + st.Item2);
                // A failed launch stops the test here, but the finally block still runs.
                if (!st.Item1) yield break;

                HallMapRun run = null;
                // The lobby hands the run back through a callback because an iterator cannot
                // return a value, so run stays null if none was entered.
                yield return HmEnterLobby(p, m, r => run = r);
                if (run == null) { Ac(false, "no lobby"); yield break; }
                yield return Until(() => run.Ready, 60);
                // Cells are looked up in run.Plan by the coordinates set above, and First throws
                // if a room is missing from the plan.
                var boss = run.Plan.Cells.First(c => c.C == 2 && c.R == 1);
                var tomb = run.Plan.Cells.First(c => c.C == 1 && c.R == 1);
                var arch = run.Plan.Cells.First(c => c.C == 3 && c.R == 1);
                Line($"  cells: boss room {boss.Room?.Id} variant {HallMapLayouts.IsVariant(boss)}, tomb {tomb.Room?.Id} ({HallMapRun.RuleOf(tomb)}) variant {HallMapLayouts.IsVariant(tomb)}, archive {arch.Room?.Id} ({HallMapRun.RuleOf(arch)}) variant {HallMapLayouts.IsVariant(arch)}");

                // The boss room.
                yield return HmEnter(run, boss);
                // These are the expected boss names for this room and biome; HallBossBase maps
                // each spawned clone back to its base for the comparison.
                var want = HallsBosses.RoomBosses(boss.Room.Id, boss.Room.Biome);
                // Only mobs whose ZDO role is 4 count as bosses here, and the rest of the room's
                // mobs are ignored.
                var got = run.Mobs(boss.Index).Where(c => HmRole(c.m_nview.GetZDO()) == 4).ToList();
                // The check passes only if the counts match, at least one boss is expected, and
                // each spawned boss's base appears in the list.
                Ac(got.Count == want.Length && want.Length > 0 && got.All(c => want.Contains(CreatureLevels.HallBossBase(c))),
                    $"the boss room's boss: {string.Join("; ", got.Select(HmBossLabel))} (want {string.Join(",", want)}), {run.Mobs(boss.Index).Count} up");
                Ac(got.All(c => CreatureLevels.ForHallBoss(c)), $"the clone: a boss, no event/key, level max(map {m.Level}, native)");
                Ac(got.All(c => BossStars.Of(c) <= BossStars.Cap), $"the boss room's boss: the preset's stars only, under the cap {BossStars.Cap}");
                yield return HmClearCell(run, boss);
                // CellState 2 is the state the test expects after clearing, and the boss room must
                // hold exactly two chests.
                Ac(run.CellState(boss.Index) == 2 && run.Count(boss.Index, HallMapRun.Src.Chest) == 2,
                    $"the boss room cleared, its own two chests: {run.Count(boss.Index, HallMapRun.Src.Chest)}");
                var cloneLoot = 0;
                // Both chests are tried; a chest that refuses is skipped, and its loot is not
                // rolled.
                for (int i = 0; i < 2; i++)
                {
                    bool ok = false;
                    yield return HmAct(run, HallMapRun.Act.Open, boss.Index, i, (o, w) => { ok = o; });
                    if (ok)
                    {
                        var drops = run.Roll(HallMapRun.Src.Chest, boss.Index, i, run.World(boss.At));
                        cloneLoot += drops.Count;
                        Line($"    boss room chest {i}: {string.Join(AgComma, drops.Select(x => x.m_dropPrefab?.name + "x" + x.m_stack))}");
                    }
                }
                // Needs at least one item across both chests and no altar prop in the boss cell.
                Ac(cloneLoot > 0 && !HmProps(run, HmKind.Altar).Any(k => k.Cell == boss.Index),
                     $"the boss room's chests give their own loot ({cloneLoot} items), no altar there");

                // The tomb.
                yield return HmEnter(run, tomb);
                // The tomb expects exactly one role-4 mob, the keeper, alongside three chests.
                var keeper = run.Mobs(tomb.Index).Where(c => HmRole(c.m_nview.GetZDO()) == 4).ToList();
                Ac(keeper.Count == 1 && run.Count(tomb.Index, HallMapRun.Src.Chest) == 3,
                    $"the tomb wakes: keeper {string.Join(AgComma, keeper.Select(c => Utils.GetPrefabName(c.gameObject) + " level " + c.GetLevel()))}, crew {run.Mobs(tomb.Index).Count - keeper.Count}, hoard chests {run.Count(tomb.Index, HallMapRun.Src.Chest)} standing");
                // refused starts true, so the check fails unless the callback runs and reports a
                // refusal with the reason «locked».
                bool refused = true; string why = "";
                yield return HmAct(run, HallMapRun.Act.Open, tomb.Index, 0, (o, w) => { refused = o; why = w; });
                Ac(!refused && why == "locked", $"a hoard chest while the keeper lives: refused «{why}»");
                // Only the keeper is removed and the crew stays, so the next open checks that the
                // chest unlocks while the cell is still in state 1.
                HmPurgeCrew(run, tomb.Index, z => HmRole(z) == 4);
                yield return W(2);
                var seen = run.Mobs(tomb.Index).Count;
                bool got_chest = false; why = "";
                yield return HmAct(run, HallMapRun.Act.Open, tomb.Index, 0, (o, w) => { got_chest = o; why = w; });
                Ac(got_chest && run.CellState(tomb.Index) == 1, $"the keeper fallen, the hoard opens while the crew still fights ({seen} up): {got_chest} «{why}»");
                yield return HmClearCell(run, tomb);
                // Taken confirms chest 0 is still marked taken after clearing, so clearing the
                // cell did not reset an early take.
                Ac(run.CellState(tomb.Index) == 2 && run.Taken(tomb.Index, HallMapRun.Src.Chest, 0), "the tomb cleared; the chest taken early stays taken");

                // The archive.
                yield return HmEnter(run, arch);
                // Specials pairs a kind with a slot; four kind-5 entries are the guards, and eight
                // racks are expected with them.
                var arch_specials = run.Specials(arch.Index);
                Ac(arch_specials.Count(x => x.Item1 == 5) == 4 && run.Count(arch.Index, HallMapRun.Src.Rack) == 8,
                    $"the archive wakes: guards {arch_specials.Count(x => x.Item1 == 5)} (slots {string.Join(",", arch_specials.Select(x => x.Item2))}), racks {run.Count(arch.Index, HallMapRun.Src.Rack)}");
                refused = true; why = "";
                yield return HmAct(run, HallMapRun.Act.Take, arch.Index, 0, (o, w) => { refused = o; why = w; });
                Ac(!refused && why == "guarded", $"rack 0 while its guard lives: refused «{why}»");
                // Removes only the guard whose ZDO slot is 0, and the default of -1 never matches.
                HmPurgeCrew(run, arch.Index, z => HmRole(z) == 5 && z.GetInt("pt.hmap.slot", -1) == 0);
                yield return W(2);
                {
                    // The checks below expect the slot-0 guard to cover racks 0 and 1, with rack 2
                    // still under another guard.
                    bool openingOne = false;
                    bool openingTwo = false;
                    refused = true; why = "";
                    yield return HmAct(run, HallMapRun.Act.Take, arch.Index, 0, (o, w) => { openingOne = o; });
                    yield return HmAct(run, HallMapRun.Act.Take, arch.Index, 1, (o, w) => { openingTwo = o; });
                    yield return HmAct(run, HallMapRun.Act.Take, arch.Index, 2, (o, w) => { refused = o; why = w; });
                    // Rack 0 is rolled even if the take failed, since the check only needs a
                    // non-empty roll.
                    var first = run.Roll(HallMapRun.Src.Rack, arch.Index, 0, run.World(arch.At));
                    Ac(openingOne && openingTwo && !refused && why == "guarded", $"its guard fallen: racks 0 and 1 free ({openingOne}, {openingTwo}), rack 2 still guarded ({refused} «{why}»); rack 0 holds {string.Join(AgComma, first.Select(x => x.m_dropPrefab?.name + "x" + x.m_stack))}");
                    Ac(first.Count > 0, "a rune rack gives runes or currency");
                }
                yield return HmClearCell(run, arch);
                Ac(run.CellState(arch.Index) == 2, "the archive cleared");

                // The monolith hall.
                var mono = run.Plan.Cells.First(c => c.C == 3 && c.R == 2);
                yield return HmEnter(run, mono);
                yield return W(2);
                // Six kind-5 guards and three monoliths are expected once the hall wakes.
                var stones = run.Specials(mono.Index).Where(x => x.Item1 == 5).ToList();
                Ac(stones.Count == 6 && run.Count(mono.Index, HallMapRun.Src.Rack) == 3,
                    $"the monolith hall wakes: guards {stones.Count} (stones {string.Join(",", stones.Select(x => x.Item2))}), monoliths {run.Count(mono.Index, HallMapRun.Src.Rack)}");
                // The three trials run in order, and each one's guards must be gone before that
                // stone gives loot.
                for (int t = 0; t < 3; t++)
                {
                    // Waits up to 10 for mobs whose effective rule key is «massacre», then 2 more
                    // before sampling them.
                    yield return Until(() => run.Mobs(mono.Index).Count(c => RuleKey.Effective(c.m_nview.GetZDO()) == "massacre") > 0, 10);
                    yield return W(2);
                    var risen = run.Mobs(mono.Index).Where(c => RuleKey.Effective(c.m_nview.GetZDO()) == "massacre").ToList();
                    // Zero mobs keyed «last» may be up while each trial runs.
                    var fresh = run.Mobs(mono.Index).Count(c => RuleKey.Effective(c.m_nview.GetZDO()) == "last");
                    Ac(risen.Count > 0 && fresh == 0, $"trial {t + 1}: its rune kin rise ({string.Join(AgComma, risen.Select(c => Utils.GetPrefabName(c.gameObject) + " lv " + CreatureLevels.Of(c)).Distinct())}), the later stones sleep ({fresh})");
                    refused = true; why = "";
                    yield return HmAct(run, HallMapRun.Act.Take, mono.Index, t, (o, w) => { refused = o; why = w; });
                    Ac(!refused && why == "trial", $"stone {t + 1} while its trial goes on: refused «{why}»");
                    // Purges this trial's guards every 0.5 until the monolith reports open, giving
                    // up after 60 passes (30 in steps of 0.5); the check after the loop catches a
                    // timeout.
                    for (float f = 0; f < 30 && !run.MonolithOpen(mono.Index, t); f += 0.5f)
                    {
                        // Matches role-5 mobs whose MonolithTrial index equals t, so guards of
                        // other trials survive.
                        HmPurgeCrew(run, mono.Index, z => HmRole(z) == 5 && HallMapTowers.MonolithTrial(z) == t);
                        yield return W(0.5f);
                    }
                    bool gave = false;
                    yield return HmAct(run, HallMapRun.Act.Take, mono.Index, t, (o, w) => { gave = o; });
                    // Loot is rolled only when the take succeeded; otherwise the empty list makes
                    // the visage check fail.
                    var lootStone = gave ? run.Roll(HallMapRun.Src.Rack, mono.Index, t, run.World(mono.At)) : new List<ItemDrop.ItemData>();
                    Ac(run.MonolithOpen(mono.Index, t) && gave && lootStone.Any(x => x.m_dropPrefab?.name == "PT_FirstWardenVisage"),
                        $"trial {t + 1} closed: its stone gives {string.Join(AgComma, lootStone.Select(x => x.m_dropPrefab?.name + "x" + x.m_stack))}");
                    // For t 0 and 1 the cell must still be in state 1; the third trial is exempt
                    // because its stone may open the hall.
                    Ac(t == 2 || run.CellState(mono.Index) == 1, $"the hall stays sealed until the third stone ({run.CellState(mono.Index)})");
                }
                yield return HmClearCell(run, mono);
                Ac(run.CellState(mono.Index) == 2, "the monolith hall cleared after its third trial");

                // The blighted hall.
                var bhall = run.Plan.Cells.First(c => c.C == 2 && c.R == 2);
                yield return HmEnter(run, bhall);
                yield return W(2);
                // Every mob in the cell must be blighted, and an empty cell fails.
                var fromMist = run.Mobs(bhall.Index);
                Ac(fromMist.Count > 0 && fromMist.All(c => BlightMist.IsBlighted(c)),
                    $"the blighted hall's creatures are the mist's: {fromMist.Count(c => BlightMist.IsBlighted(c))} of {fromMist.Count} ({string.Join(AgComma, fromMist.Select(c => Utils.GetPrefabName(c.gameObject)).Distinct())})");
                // MistAt is a delegate that may be unset, so it is null-checked before the call.
                // It must be true at this cell's position and false at the monolith hall's.
                Ac(LootDrops.MistAt != null && LootDrops.MistAt(run.World(bhall.At)) && !LootDrops.MistAt(run.World(mono.At)),
                    "a kill in the blighted hall counts as inside the mist (the «corrupted» source), not one next door");
                yield return HmClearCell(run, bhall);
                Ac(run.CellState(bhall.Index) == 2 && run.Count(bhall.Index, HallMapRun.Src.Chest) == 3,
                    $"the blighted hall cleared, its three chests: {run.Count(bhall.Index, HallMapRun.Src.Chest)}");
                var b0 = false;
                yield return HmAct(run, HallMapRun.Act.Open, bhall.Index, 0, (o, w) => { b0 = o; });
                // Same pattern as the stones: roll only on success, else an empty list, so the
                // first-chest check fails.
                var bloot = b0 ? run.Roll(HallMapRun.Src.Chest, bhall.Index, 0, run.World(bhall.At)) : new List<ItemDrop.ItemData>();
                Ac(bloot.Any(x => x.m_dropPrefab?.name == MonolithBoss.Morgrim.Visage),
                    "its first chest: " + string.Join(AgComma, bloot.Select(x => x.m_dropPrefab?.name + "x" + x.m_stack)) + " (the corrupted face)");
            }
            finally
            {
                // Runs on every exit, including the early yield breaks, and null clears the test
                // override.
                Tunables.TestSet("hmap.view", null);
                var lp = Player.m_localPlayer;
                // Teleports back only when a local player exists, an arena position was recorded,
                // and the player is above y 3000; anyone lower stays where they are.
                if (lp != null && arena.HasValue && lp.transform.position.y > 3000f)
                    lp.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true);
                // Prints OK or the number of failed checks, plus whatever ErrStop collected since
                // ErrStart.
                Line("  hmapspecial: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }
    }
}
