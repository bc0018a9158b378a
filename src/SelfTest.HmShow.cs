/*
 * Runs one scripted coroutine that plays a full dungeon-map session in front of the player and
 * checks it along the way. It resets the error capture and the problem counter, stocks the
 * inventory with room items and runes, spawns a gate, and enters the lobby. It then fills the
 * board through the map window, packs it, applies runes and launches the run. After that it walks
 * the main path, fights selected rooms and the boss, and visits the altar. Each Ac call that fails
 * adds to acBad, and the finally block always cleans up the gate, the runs and the worn build
 * before it prints the tally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // the show: the map built in front of the player, the gate, the rooms the walk crosses, the fights, the arena, then the
        // altar
        static IEnumerator HmShowStep(Player p)
        {
            // ErrStart is paired with the ErrStop call in the report line of the finally block,
            // and acBad is reset so that the report counts only this show's failed checks.
            ErrStart();
            acBad = 0;
            hmShowT0 = Time.realtimeSinceStartup;
            // The damage overlay is hidden for the whole show and re-enabled in finally, and
            // either missing instance leaves flash null so both steps are skipped.
            Image flash = Hud.instance != null && Hud.instance.m_damageScreen != null ? Hud.instance.m_damageScreen : null;
            if (flash != null) flash.enabled = false;
            Clear(p);
            // God mode keeps the player alive through the scripted fights, since HmFightAs is
            // given only a time budget.
            p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);
            if (GameCamera.instance != null) GameCamera.instance.m_distance = 5f;
            ShowMark("start");
            // The gate is declared outside the try so that the finally block can destroy it even
            // after an early yield break.
            HallsGate gate = null;
            try
            {
                bool inArena = false;
                string arenaHow = "";
                HallMapRun run = null;
                HmBuild build = null;

                Theme[] biomes = HallMapDefs.Biomes;
                RoomType[] types = new[] { RoomType.Armory, RoomType.Treasury, RoomType.Forge, RoomType.OreHall, RoomType.Burial };
                for (int i = 0; i < biomes.Length; i++)
                {
                    // Each biome gets two of the five room types, types[i % 5] and types[(i + 2) %
                    // 5]: i = 0 gives Armory and Forge, and i = 3 gives OreHall and Armory. Three
                    // of each are added, and a missing prefab is skipped without any check.
                    RoomType[] two = { types[i % 5], types[(i + 2) % 5] };
                    foreach (RoomType type in two)
                    {
                        GameObject prefab = ObjectDB.instance.GetItemPrefab("PT_HallRoom_" + type + "_" + biomes[i]);
                        if (prefab != null) p.GetInventory().AddItem(prefab, 3);
                    }
                }
                // One of each rune is added here, and the rune loop after packing consumes them.
                string[] runes = { "PT_RuneOfSpark", "PT_RuneOfWeaving", "PT_RuneOfJarl" };
                foreach (string key in runes)
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(key);
                    if (prefab != null) p.GetInventory().AddItem(prefab, 1);
                }

                // With no build argument given, the "siege" build is worn.
                build = HmPickBuild(hmBuildArg ?? "siege");
                yield return HmWear(p, build);

                ShowMark("build " + build.Name);
                Vector3 fw = Fw(p);
                Vector3 at = p.transform.position + fw * 10f;
                // If no solid ground is found, the gate keeps the player's own height.
                if (ZoneSystem.instance.GetSolidHeight(at, out float y, 1000)) at.y = y;
                // Rotating by the reverse of the player's forward makes the gate face back toward
                // the player.
                gate = HallsGate.SpawnAt(at, Quaternion.LookRotation(-fw).eulerAngles.y);
                gate.GetComponent<ZNetView>().GetZDO().Set("pt.enc.lvl", 220);
                // The id starts with "show", which is the same prefix the finally block looks for
                // in GateId when it removes runs.
                gate.Setup(Theme.Ash, 0, "show" + UnityEngine.Random.Range(0, 99999));
                HLook(p, at);
                yield return W(3f);

                ShowMark("gate");
                HallsGate.Enter(gate, p, true);
                // Waits up to 40 s for the run to exist and for the local player to stand in its
                // lobby, not teleporting. On a timeout Mine stays null and the show aborts below.
                yield return Until(delegate
                {
                    return HallMapRun.Mine != null && HallMapRun.Mine.InLobby(Player.m_localPlayer.transform.position) && !Player.m_localPlayer.IsTeleporting();
                }, 40f);
                run = HallMapRun.Mine;
                if (run == null)
                {
                    Ac(false, "no lobby");
                    yield break;
                }
                // Registered here and removed again in finally.
                hmTestMaps.Add("show");
                yield return W(3f);

                ShowMark("lobby");
                HallMapProp book = HmProps(run, HmKind.Book).FirstOrDefault();
                bool walked = false;
                string how = "";
                if (book != null)
                {
                    // The target is 1.8 units against the book's forward axis, and the walk's
                    // result is stored in walked and how.
                    yield return HmWalk(run, book.transform.position - book.transform.forward * 1.8f, 30f, delegate (bool ok, string s0)
                    {
                        walked = ok;
                        how = s0;
                    }, true);
                }
                // The player reference is re-read from Player.m_localPlayer after every walk, and
                // the steps that follow use the refreshed reference.
                p = Player.m_localPlayer;
                if (book != null) HLook(p, book.transform.position);
                yield return W(1f);

                // Without a book nothing is opened, the 8 s wait runs out, Session stays null and
                // the show aborts.
                book?.Interact(p, false, false);
                yield return Until(delegate { return HallMapWindow.Session != null && HallMapWindow.IsOpen; }, 8f);
                yield return W(2.5f);

                ShowMark("book open");
                BuildSession s = HallMapWindow.Session;
                if (s == null)
                {
                    Ac(false, "the book opened no session");
                    yield break;
                }
                HallMapBoard b = s.Board;
                // The route drops its first cell, and every cell placed later comes from this list
                // or from the branches.
                List<(int, int)> route = HallMapBoard.OpenRoute(b).Skip(1).ToList();
                HashSet<(int, int)> taken = new HashSet<(int, int)>(route);
                List<(int, int)> extra = new List<(int, int)>();
                // Looks for the first route cell whose neighbours share its column with both its
                // left and right cells open, and takes that pair as branches. For example, a route
                // (3,1),(3,2),(3,3) with (2,2) and (4,2) open adds both cells at i = 1, and the
                // loop then stops.
                for (int i = 1; i + 1 < route.Count && extra.Count == 0; i++)
                {
                    (int x, int y0) = route[i];
                    if (route[i - 1].Item1 == x && route[i + 1].Item1 == x && Open(b, x - 1, y0) && Open(b, x + 1, y0))
                    {
                        extra.Add((x - 1, y0));
                        extra.Add((x + 1, y0));
                        taken.Add((x - 1, y0));
                        taken.Add((x + 1, y0));
                    }
                }
                // Tops up the branches: each route cell tries right first, then left, takes the
                // first open side, and also takes the cell one row up when that cell is open.
                for (int i = 0; i < route.Count && extra.Count < 4; i++)
                {
                    (int x, int y0) = route[i];
                    // Skips any route cell whose row is within one of a chosen branch, so a branch
                    // at row 4 blocks route rows 3 to 5.
                    if (extra.Any(e => Math.Abs(e.Item2 - y0) <= 1)) continue;
                    foreach (int dir in new[] { 1, -1 })
                    {
                        if (Open(b, x + dir, y0) && !taken.Contains((x + dir, y0)))
                        {
                            extra.Add((x + dir, y0));
                            taken.Add((x + dir, y0));
                            if (Open(b, x + dir, y0 + 1) && !taken.Contains((x + dir, y0 + 1)))
                            {
                                extra.Add((x + dir, y0 + 1));
                                taken.Add((x + dir, y0 + 1));
                            }
                            break;
                        }
                    }
                }
                // Route cells are placed first and branch cells after them, in the order they were
                // chosen.
                List<(int, int)> cells = route.Concat(extra).ToList();
                int n = 0;
                ShowMark("placing " + cells.Count + " rooms (route " + route.Count + ", branches " + extra.Count + ")");
                for (int i = 0; i < cells.Count; i++)
                {
                    // Pick takes the n-th item id. A null id skips the cell, but n still advances.
                    string id = Pick(p, n++);
                    if (id == null) continue;
                    s = HallMapWindow.Session;
                    HallMapWindow.PlaceFrom(s, p.GetInventory(), One(p, id), cells[i].Item1, cells[i].Item2);
                    yield return Settled(p);
                    yield return W(0.7f);
                    // Halfway along the route (after placing index 4 of a nine-cell route, for
                    // example), a refused placement is shown. The next item is dragged onto the
                    // first closed cell of row 0 and the refusal reason is printed. Because n is
                    // not advanced, that item is placed on the next cell.
                    if (i == route.Count / 2)
                    {
                        InventoryGui gui = InventoryGui.instance;
                        string next = Pick(p, n);
                        (int, int) odd = Enumerable.Range(0, b.W).Select(x => (x, 0)).FirstOrDefault(c => !Open(b, c.Item1, c.Item2));
                        if (gui != null && next != null)
                        {
                            gui.SetupDragItem(One(p, next), p.GetInventory(), 1);
                            yield return W(0.6f);
                            HallMapWindow.Cell bad = HallMapWindow.TestCell(odd.Item1, odd.Item2);
                            if (bad != null) HallMapWindow.Click(bad, PointerEventData.InputButton.Left);
                            ShowMark("refused placement: " + HallMapClient.LastWhy);
                            yield return W(2.2f);
                            gui.SetupDragItem(null, null, 1);
                        }
                    }
                }
                s = HallMapWindow.Session;
                HallMapWindow.TestRedraw();
                yield return W(1.5f);

                // The summary groups the packed plan by cell shape, for example "Cross x2".
                ShowMark("board done: " + string.Join(AgComma, HallMapPlan.Of(s.Board).Cells.GroupBy(c => c.Ctx.Shape).Select(g => g.Key + " x" + g.Count())));
                // The pack prompt is raised by reflection so it can be seen, the popup is
                // dismissed, and the asking flag is cleared before Pack runs directly. If either
                // member is missing, the null-conditional call skips that step.
                HarmonyLib.AccessTools.Method(typeof(HallMapWindow), "AskPack")?.Invoke(null, null);
                yield return W(3f);
                if (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
                HarmonyLib.AccessTools.Field(typeof(HallMapWindow), "asking")?.SetValue(null, false);
                HallMapWindow.Pack();
                yield return Until(delegate { return HallMapWindow.Session?.Phase == MapPhase.Map; }, 6f);
                yield return W(2.5f);

                ShowMark("packed: the pinned map cell and the rune hint");
                // Each rune is applied once, a rune missing from the inventory is skipped, and
                // hovering the map cell's tooltip shows the modifier count after each one.
                string[] affixRunes = { "PT_RuneOfSpark", "PT_RuneOfWeaving", "PT_RuneOfJarl" };
                for (int i = 0; i < affixRunes.Length; i++)
                {
                    string rune = affixRunes[i];
                    ItemDrop.ItemData one = One(p, rune);
                    if (one == null) continue;
                    HallMapWindow.ApplyRune(HallMapWindow.Session, p.GetInventory(), one);
                    yield return Settled(p);
                    yield return W(0.8f);
                    UITooltip tip = HallMapWindow.TestMapCell?.Tip;
                    if (tip != null) tip.OnHoverStart(tip.gameObject);
                    ShowMark("rune " + rune + ": " + HallMapWindow.Session.Map.Affixes.Count + " modifier(s)");
                    yield return W(2.6f);
                    UITooltip.HideTooltip();
                    yield return W(0.5f);
                }

                HallMapWindow.AskLaunch();
                // The show goes on even if LaunchAsked is still false after 10 s.
                yield return Until(delegate { return s.LaunchAsked; }, 10f);
                yield return W(1.5f);
                ShowMark("launched");
                HallMapWindow.Close();
                yield return W(1f);

                Vector3 door = HallMapLayouts.Gate(HallMapRun.LobbyLayout(run.Theme)).Value.Item1;
                // Stands 7 units short of the lobby door along z, in lobby coordinates turned into
                // world space.
                Vector3 front = run.World(HallMapPlan.Lobby + new Vector3(door.x, 0f, door.z - 7f));
                yield return HmWalk(run, front, 30f, delegate (bool ok, string s0) { }, true);

                p = Player.m_localPlayer;
                HLook(p, run.World(HallMapPlan.Lobby + door));
                ShowMark("before the door");
                // Waits up to 30 s until both gate values read at least 0.99, then up to GbClear
                // until the player is leaving the lobby and not teleporting.
                yield return Until(delegate
                {
                    return run.GateZ.GetFloat(run.C(-3, "d0")) >= 0.99f && run.GateZ.GetFloat(run.C(-2, "d0")) >= 0.99f;
                }, 30f);
                ShowMark("the door rises");
                yield return Until(delegate
                {
                    bool leaving = run.Leaving(Player.m_localPlayer.transform.position);
                    return leaving && !Player.m_localPlayer.IsTeleporting();
                }, GbClear);
                yield return W(1f);

                List<int> mainPath = run.Plan.MainPath();
                HashSet<int> first = new HashSet<int>(mainPath);
                // Fight rooms are taken from the main path after its first cell.
                List<PlacedCell> fightCells = mainPath.Skip(1).Where(idx => {
                    var c = run.Plan.Cell(idx);
                    return c != null && c.Fight;
                }).Select(idx => {
                    return run.Plan.Cell(idx);
                }).Where(c => c != null && c.Fight).ToList();
                HashSet<int> fought = new HashSet<int>();
                // At most three rooms are fought: the first fight room, the first Ash fight room,
                // and the first Stub room when fewer than three are chosen. The set merges
                // repeats, so an Ash first room counts only once.
                if (fightCells.Count > 0) fought.Add(fightCells[0].Index);
                PlacedCell firstAsh = fightCells.FirstOrDefault(c => c.Biome == Theme.Ash);
                if (firstAsh != null) fought.Add(firstAsh.Index);
                PlacedCell stub = fightCells.FirstOrDefault(c => c.Room != null && c.Room.Type == RoomType.Stub);
                if (stub != null && fought.Count < 3) fought.Add(stub.Index);
                // Every room cell gets "st" set to 2 and its rewards placed before the walk
                // begins.
                foreach (PlacedCell tr in run.Plan.Cells.Where(c => c.Room != null))
                {
                    run.Z.Set(run.C(tr.Index, "st"), 2);
                    run.PlaceRewards(tr);
                }
                HashSet<Theme> biomesWalked = new HashSet<Theme>();
                bool deadEndShown = false;
                bool armShown = false;
                // Walks the main path up to the boss cell, aiming 2 units off each cell's centre
                // on x and z. A failed walk records a problem and ends the show.
                foreach (int idx in mainPath)
                {
                    if (idx == run.Plan.BossIndex) break;
                    var cell = run.Plan.Cell(idx);
                    yield return HmWalk(run, run.World(cell.At + new Vector3(-2f, 0f, -2f)), 60f, delegate (bool ok, string s0)
                    {
                        walked = ok;
                        how = s0;
                    }, true);
                    if (!walked)
                    {
                        Ac(false, "the show's walk into " + cell.C + "," + cell.R + " " + cell.Biome + ": " + how);
                        ShowMark("walk failed: " + how);
                        ShowMark("end (aborted)");
                        yield break;
                    }
                    {
                        ShowMark("room " + cell.C + "," + cell.R + " " + cell.Biome + " " + (cell.Room != null ? cell.Room.Type.ToString() : "entry") + " (" + cell.Ctx.Shape + ")");
                        bool firstIn = biomesWalked.Add(cell.Biome);
                        // A fought room waits up to 5 s for enemies and then fights with a 90 s
                        // budget. A room that is not fought pauses only on the first entry into
                        // its biome.
                        if (fought.Contains(idx))
                        {
                            yield return Until(delegate
                            {
                                return run.Mobs(idx).Count > 0;
                            }, 5f);
                            yield return W(1.5f);
                            ShowMark("fight in " + cell.Biome + ": " + run.Mobs(idx).Count + " enemies");
                            yield return HmFightAs(run, idx, build, 90f, "room " + cell.C + "," + cell.R + " " + cell.Biome);
                            ShowMark("cleared " + cell.Biome);
                            yield return W(1.5f);
                        }
                        else if (firstIn)
                        {
                            yield return Pause(2.5f);
                        }
                        // The first pass looks for an arm off a Cross cell and the second for a
                        // dead-end neighbour, each shown only once. A neighbour is found 40 units
                        // away through an open side, and cells on the main path are ignored.
                        bool[] dirs = { true, false };
                        for (int d = 0; d < dirs.Length; d++)
                        {
                            bool advance = dirs[d];
                            foreach (Side side in System.Enum.GetValues(typeof(Side)))
                            {
                                if (!cell.Ctx.IsOpen(side)) continue;
                                PlacedCell beyond = run.Plan.CellAt(cell.At + HallMapPlan.Delta(side) * 40f);
                                if (beyond == null || first.Contains(beyond.Index)) continue;
                                bool drill = advance && !armShown && cell.Ctx.Shape == CellShape.Cross;
                                bool end = !advance && !deadEndShown && beyond.Ctx.Shape == CellShape.End;
                                if (!end && !drill) continue;
                                ShowMark(end ? "into the dead end " + beyond.C + "," + beyond.R + " " + beyond.Biome : "into an arm of the cross " + cell.C + "," + cell.R + ": " + beyond.C + "," + beyond.R + " " + beyond.Biome);
                                // Goes to 4 units short of the neighbour's centre, pauses, and
                                // returns to the same spot in the current cell.
                                yield return HmWalk(run, run.World(beyond.At - HallMapPlan.Delta(side) * 4f), 40f, delegate (bool ok, string s0) { }, true);
                                biomesWalked.Add(beyond.Biome);
                                yield return Pause(2f);
                                yield return HmWalk(run, run.World(cell.At + new Vector3(-2f, 0f, -2f)), 40f, delegate (bool ok, string s0) { }, true);
                                if (end) deadEndShown = true;
                                else
                                {
                                    armShown = true;
                                    // An arm that is itself a dead end counts for both.
                                    if (beyond.Ctx.Shape == CellShape.End) deadEndShown = true;
                                }
                                break;
                            }
                        }
                    }
                }
                ShowMark("biomes walked: " + string.Join(AgComma, biomesWalked) + " (" + biomesWalked.Count + " of 7), dead end shown " + deadEndShown + ", cross arm shown " + armShown);
                // Passes only if all seven biomes were entered, counting side cells, and both
                // detours happened.
                Ac(biomesWalked.Count == 7 && deadEndShown && armShown, "the walk crossed all seven biomes (" + biomesWalked.Count + "), into a dead end (" + deadEndShown + ") and an arm of the cross (" + armShown + ")");
                inArena = false;
                arenaHow = "";
                // The arena target is 14 units along z from ArenaAt, and a failed walk aborts like
                // a failed room walk.
                yield return HmWalk(run, run.World(run.Plan.ArenaAt + new Vector3(0f, 0f, 14f)), 60f, delegate (bool ok, string s0)
                {
                    inArena = ok;
                    arenaHow = s0;
                }, true);
                if (!inArena)
                {
                    Ac(false, "the show's walk into the arena: " + arenaHow);
                    ShowMark("walk failed: " + arenaHow);
                    ShowMark("end (aborted)");
                    yield break;
                }
                // Waits up to 10 s for Status to reach 3, and after the fight up to 15 s for 4.
                // "victory" is printed either way, and only the final Ac checks the status.
                yield return Until(delegate { return run.Status >= 3; }, 10f);
                yield return W(2f);

                // With no boss spawned, the mark shows the player's local position in its place.
                Character boss = run.Mobs(run.Plan.BossIndex).FirstOrDefault();
                ShowMark("boss: " + (boss != null ? Utils.GetPrefabName(boss.gameObject) : "none - " + run.Local(Player.m_localPlayer.transform.position).ToString("0")));
                yield return HmFightAs(run, run.Plan.BossIndex, build, 150f, "the arena");
                yield return Until(delegate { return run.Status >= 4; }, 15f);
                ShowMark("victory");
                yield return W(3f);

                // The altar is optional. Its request reports through HallMapUI.Say with either
                // "altar-taken" or "altar-" followed by the reason.
                HallMapProp altar = HmProps(run, HmKind.Altar).FirstOrDefault();
                if (altar != null)
                {
                    yield return HmWalk(run, altar.transform.position - altar.transform.forward * 2f, 30f, delegate (bool done, string note)
                    {
                    }, true);
                    p = Player.m_localPlayer;
                    HLook(p, altar.transform.position);
                    yield return W(1f);
                    run.Ask(HallMapRun.Act.Altar, 0, 0, delegate (bool ok, string why)
                    {
                        HallMapUI.Say(ok ? "altar-taken" : "altar-" + why);
                    });
                    ShowMark("the altar");
                    yield return W(4f);
                }
                ShowMark("end");
                Ac(run.Status == 4, "the show ran to the altar");
            }
            finally
            {
                // Runs after every yield break above as well as at the normal end.
                Player me = Player.m_localPlayer;
                // Returns the player to the arena only when an arena position is known and the
                // player is above y 3000.
                if (me != null && arena.HasValue && me.transform.position.y > 3000f) me.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true);
                if (gate != null)
                {
                    ZNetView z = gate.GetComponent<ZNetView>();
                    // The gate is destroyed only while its ZNetView is still valid.
                    if (z?.IsValid() ?? false) ZNetScene.instance.Destroy(gate.gameObject);
                }
                // Removes every valid run whose GateId starts with "show", including ones left
                // from earlier shows.
                foreach (HallMapRun r in UnityEngine.Object.FindObjectsByType<HallMapRun>(FindObjectsSortMode.None))
                {
                    if (r != null && r.Valid && r.GateId.StartsWith("show"))
                    {
                        HallMapRun.RemoveLive(r.Z);
                        ZNetScene.instance.Destroy(r.gameObject);
                    }
                }
                hmTestMaps.Remove("show");
                HmUnwear();
                if (flash != null) flash.enabled = true;
                // Prints OK or the count of failed checks, together with what ErrStop returns.
                Line("  hmapshow: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }
    }
}
