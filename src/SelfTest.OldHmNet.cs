/*
 * Runs the host side (A) of a networked map test as one coroutine, steering client B only through
 * text commands sent with HmNetCmd and reading B's space-separated replies through HmNetParts. In
 * those replies, field 1 is compared with the run id, field 3 with a place ("lobby" or "grid") and
 * field 6 with "alive". Progress is shared through static fields: hmNetPeer and hmNetHeard say
 * whether B is live, and acBad and ErrStart/ErrStop carry the result. The finally block always
 * runs, even after an early yield break, so B is released, the gate is removed and a summary line
 * is printed on every exit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The online HALLS map path with a real headless client over the wire: both walk into the
        // lobby, the book is filled from the room stock (the gem cutter first when testing loot),
        // the map is launched with both in the party, both pass the door, a fight room is cleared
        // and its loot is given to only one, B reconnects mid-run, the boss is faced together, the
        // altar answers each once, and B falls and wakes in the lobby. hmNetFall, hmNetLoot and
        // hmNetWipe hand over to their own checks once both are through the door.
        private static IEnumerator HmNetStep(Player p)
        {
            // ErrStart is paired with ErrStop in the finally block, and acBad is reset so the
            // summary reports only this run's problems.
            ErrStart();
            acBad = 0;
            // hmNetPeer is zeroed after registering, so the wait loop below ends only when B
            // answers afresh and not on a peer left from an earlier test.
            HmNetRegister();
            hmNetPeer = 0;
            Clear(p);
            // A stays invulnerable for every fight in the test.
            p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);
            // Declared outside the try so the finally block can destroy the gate however the test
            // ends.
            HallsGate gate = null;
            try
            {
                HallMapRun run = null;
                string sB = "";

                // Polls every half second for up to 420 s in wipe mode or 180 s otherwise (360
                // polls). It stops once a peer is known and was heard from in the last 5 s.
                for (float waited = 0f; waited < (hmNetWipe ? 420f : 180f) && (hmNetPeer == 0 || Time.time - hmNetHeard > 5f); waited += 0.5f)
                    yield return W(0.5f);
                Ac(hmNetPeer != 0, string.Format("client B answers: {0} player {1} at {2:0}", hmNetName, hmNetPid, hmNetAt));
                // With no peer nothing else can run. The finally block still runs but skips the
                // "done" message because hmNetPeer is 0.
                if (hmNetPeer == 0)
                    yield break;
                long idA = p.GetPlayerID();
                long idB = hmNetPid;
                // If A is more than 6 m from B's reported position, A is teleported 3 m to the
                // right of B and 0.5 m up. p is then re-read from Player.m_localPlayer.
                if (Vector3.Distance(p.transform.position, hmNetAt) > 6f)
                {
                    p.TeleportTo(hmNetAt + Vector3.right * 3f + Vector3.up * 0.5f, Quaternion.identity, true);
                    yield return Until(() => !Player.m_localPlayer.IsTeleporting(), 30f);
                    yield return W(2f);
                    p = Player.m_localPlayer;
                }

                Vector3 forward = Fw(p);
                // The gate goes 8 m ahead of A, is dropped to solid ground when a height is found,
                // and is turned to face back toward A.
                Vector3 gateAt = p.transform.position + forward * 8f;
                float ground;
                if (ZoneSystem.instance.GetSolidHeight(gateAt, out ground, 1000))
                    gateAt.y = ground;
                gate = HallsGate.SpawnAt(gateAt, Quaternion.LookRotation(-forward).eulerAngles.y);
                ZDO gateZdo = gate.GetComponent<ZNetView>().GetZDO();
                // The level key is written to the gate's ZDO before Setup is called. The seed gets
                // a random suffix from 0 to 99998, because Random.Range on ints excludes the upper
                // bound.
                gateZdo.Set("pt.enc.lvl", 220);
                gate.Setup(Theme.Forest, 0, "net" + UnityEngine.Random.Range(0, 99999).ToString());
                yield return W(2f);

                // "net" is added here and removed in the finally block.
                hmTestMaps.Add("net");
                HallsGate.Enter(gate, p, true);
                // Waits up to 40 s for A's run to exist, for A to stand inside its lobby and for
                // no teleport to be in progress.
                yield return Until(() => HallMapRun.Mine != null && HallMapRun.Mine.InLobby(Player.m_localPlayer.transform.position) && !Player.m_localPlayer.IsTeleporting(), 40f);
                run = HallMapRun.Mine;
                if (run == null)
                {
                    Ac(false, "A reached no lobby");
                    yield break;
                }
                yield return W(4f);

                sB = "";
                // B is given the gate ZDO's user id and id so it enters the same gate. Its reply
                // must name A's run id in field 1 and "lobby" in field 3.
                yield return HmNetCmd(string.Format("enter {0} {1}", gateZdo.m_uid.UserID, gateZdo.m_uid.ID), s => sB = s, 90f);
                string[] parts = HmNetParts(sB);
                Ac(parts.Length > 3 && parts[1] == run.RunId && parts[3] == "lobby", "B joins the same lobby: " + sB + " (A's run " + run.RunId + ")");

                // In wipe mode on the server the book is skipped. The deep map is tied to this
                // run's gate and launched directly with A as launcher, where Item1 is success and
                // Item2 the message.
                if (hmNetWipe && ZNet.instance.IsServer())
                {
                    HallMap deep = HmDeepMap();
                    deep.Gate = run.GateId;
                    hmTestMaps.Add(deep.Id);
                    var launched = HmLaunch(deep, idA);
                    Ac(launched.Item1, "the deep map launched: " + launched.Item2);
                    yield return Until(() => run.HasRun, 15f);
                    Ac(run.HasRun && run.Party.Contains(idA) && run.Party.Contains(idB), string.Format("the party is both: [{0}] (A {1}, B {2})", string.Join(AgComma, run.Party), idA, idB));
                }
                else
                {
                    int placed = 0;
                    p = Player.m_localPlayer;
                    HallMapProp book = HmProps(run, HmKind.Book).FirstOrDefault();
                    if (book == null)
                    {
                        Ac(false, "no book");
                        yield break;
                    }
                    // A walks to a spot 1.8 m against the book's forward direction, then faces the
                    // book.
                    yield return HmWalk(run, book.transform.position - book.transform.forward * 1.8f, 30f, (ok, s) => { }, true, false);

                    p = Player.m_localPlayer;
                    HLook(p, book.transform.position);
                    // Stocks two of each Treasury and Armory room for three themes, up to 12
                    // items. A prefab that is missing is simply not added.
                    foreach (Theme theme in new[] { Theme.Meadows, Theme.Forest, Theme.Swamp })
                    {
                        foreach (RoomType type in new[] { RoomType.Treasury, RoomType.Armory })
                        {
                            GameObject roomItem = ObjectDB.instance.GetItemPrefab("PT_HallRoom_" + type.ToString() + "_" + theme.ToString());
                            if (roomItem != null)
                                p.GetInventory().AddItem(roomItem, 2);
                        }
                    }
                    if (hmNetLoot)
                    {
                        GameObject cutter = ObjectDB.instance.GetItemPrefab("PT_HallRoom_Gemcutter_Swamp");
                        if (cutter != null)
                            p.GetInventory().AddItem(cutter, 1);
                    }
                    book.Interact(p, false, false);
                    yield return Until(() => HallMapWindow.Session != null && HallMapWindow.IsOpen, 8f);
                    yield return W(1f);

                    BuildSession session = HallMapWindow.Session;
                    if (session == null)
                    {
                        Ac(false, "the book opened no session");
                        yield break;
                    }
                    // The first cell of the open route is skipped, and each remaining cell gets
                    // one room.
                    List<(int, int)> route = HallMapBoard.OpenRoute(session.Board).Skip(1).ToList();
                    foreach (var (x, y) in route)
                    {
                        List<ItemDrop.ItemData> items = p.GetInventory().GetAllItems();
                        // In loot mode the first placement uses the gem cutter. Otherwise even
                        // counts take a Treasury and odd counts an Armory (placed 0 Treasury, 1
                        // Armory, 2 Treasury), falling back to any hall room. The loop stops when
                        // the inventory has none left.
                        ItemDrop.ItemData room = hmNetLoot && placed == 0
                            ? items.FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("PT_HallRoom_Gemcutter_"))
                            : null;
                        if (room == null)
                        {
                            room = items.FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith(placed % 2 == 0 ? "PT_HallRoom_Treasury_" : "PT_HallRoom_Armory_"))
                                ?? items.FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("PT_HallRoom_"));
                        }
                        if (room == null)
                            break;
                        yield return HmNetPut(p, room.m_dropPrefab.name, x, y);
                        placed++;
                    }

                    yield return HmNetTop(p, session);
                    yield return HmNetConnect(p);
                    HmNetBoardLine(route);
                    // AskPack is called through reflection. Any popup it raises is dismissed and
                    // the private "asking" field is reset before Pack is called directly. If
                    // either member is absent, the null-conditional call does nothing.
                    AccessTools.Method(typeof(HallMapWindow), "AskPack")?.Invoke(null, null);
                    yield return W(2f);
                    if (UnifiedPopup.IsVisible())
                        UnifiedPopup.Pop();
                    AccessTools.Field(typeof(HallMapWindow), "asking")?.SetValue(null, false);
                    HallMapWindow.Pack();
                    yield return Until(() => HallMapWindow.Session?.Phase == MapPhase.Map, 20f);
                    // The phase is captured before AskLaunch, so a failed launch can be reported
                    // with it and with HallMapClient.LastWhy.
                    string phase = HallMapWindow.Session?.Phase.ToString() ?? "no session";
                    HallMapWindow.AskLaunch();
                    yield return Until(() => run.HasRun, 30f);
                    HallMapWindow.Close();
                    yield return W(1f);

                    if (!run.HasRun)
                        Line("    not launched: phase after packing " + phase + ", last refusal «" + HallMapClient.LastWhy + "»");
                    Ac(run.HasRun && run.Party.Contains(idA) && run.Party.Contains(idB), string.Format("launched with the party fixed from the lobby: [{0}] (A {1}, B {2}), {3} rooms placed {4}", string.Join(AgComma, run.Party), idA, idB, run.Plan?.Cells.Count, placed));
                }

                // Every later step needs a launched run. The plan may appear later, so it is
                // awaited for up to 60 s.
                if (!run.HasRun)
                    yield break;
                yield return Until(() => run.Plan != null, 60f);

                // A's target is 6 units along -z from the plan entry and passes through run.World.
                // B receives the raw plan coordinates shifted +2 on x, formatted invariantly so
                // decimals always use a dot.
                Vector3 entry = run.Plan.Entry.At + new Vector3(0f, 0f, -6f);
                yield return HmWalk(run, run.World(entry), 40f, (ok, s) => { }, true, false);
                yield return HmNetCmd("walk " + (entry.x + 2f).ToString(CultureInfo.InvariantCulture) + " " + entry.y.ToString(CultureInfo.InvariantCulture) + " " + entry.z.ToString(CultureInfo.InvariantCulture), s => sB = s, 90f);
                // Waits up to 20 s for Status 3 and Door 0. The check also requires B's reply to
                // place it in "grid".
                yield return Until(() => run.Status == 3 && run.Door == 0, 20f);
                parts = HmNetParts(sB);
                Ac(run.Status == 3 && parts.Length > 3 && parts[3] == "grid" && run.Door == 0, string.Format("both through the door, then it shut: run {0}, B {1}, door {2}", run.Status, sB, run.Door));

                // Each mode flag hands the run to its own check and ends here. The finally block
                // still releases B and prints the mode's summary.
                if (hmNetFall)
                {
                    yield return HmNetFall(run, idA, idB);
                    yield break;
                }
                if (hmNetLoot)
                {
                    yield return HmNetLoot(run, idA, idB);
                    yield break;
                }
                if (hmNetWipe)
                {
                    yield return HmNetWipe(run, idA, idB, gateZdo.m_uid);
                    yield break;
                }

                // Takes the first fight cell in MainPath order. If there is none, the fight and
                // loot checks are skipped and the test goes on to the reconnect.
                PlacedCell fightRoom = run.Plan.MainPath()
                    .Select(i => run.Plan.Cells.FirstOrDefault(c => c.Index == i))
                    .FirstOrDefault(c => c != null && c.Fight);
                if (fightRoom != null)
                {
                    Vector3 near = fightRoom.At + new Vector3(-3f, 0f, -3f);
                    yield return HmWalk(run, run.World(near), 40f, (ok, s) => { }, true, false);
                    // Unlike the entry walk, B is sent y 0 here, with x again shifted 2 units from
                    // A's spot.
                    yield return HmNetCmd("walk " + (near.x + 2f).ToString(CultureInfo.InvariantCulture) + " 0 " + near.z.ToString(CultureInfo.InvariantCulture), s => sB = s, 90f);
                    yield return Until(() => run.PartyIn(fightRoom.Index) >= 2, 8f);
                    yield return W(4f);

                    parts = HmNetParts(sB);
                    Ac(sB.StartsWith("ok") && parts.Length > 3 && parts[3] == "grid", "B, behind A, walked into the sealed fighting room (a living member passes the veil): " + sB);
                    // The room's planned count must reach the party count for two, and the count
                    // for two must exceed the one for one. roomMobs is never below 4.
                    int planned = run.Z.GetInt(run.C(fightRoom.Index, "plan"), 0);
                    int roomMobs = Mathf.Max(4, Mathf.RoundToInt(HallMapRun.K("hmap.room-mobs")));
                    int solo = HallsParty.Count(roomMobs, 1, HallsDefs.K("halls.party.count"));
                    int two = HallsParty.Count(roomMobs, 2, HallsDefs.K("halls.party.count"));
                    Ac(planned >= two && two > solo, string.Format("the room is sized for the two inside: plan {0} (solo {1}, two {2}), {3} up, party in the room {4}", planned, solo, two, run.Mobs(fightRoom.Index).Count, run.PartyIn(fightRoom.Index)));

                    // Hits every mob in the room each half second for up to 90 s, while the cell
                    // state stays 1.
                    for (float waited = 0f; waited < 90f && run.CellState(fightRoom.Index) == 1; waited += 0.5f)
                    {
                        foreach (Character mob in run.Mobs(fightRoom.Index))
                            mob.Damage(HKill(Player.m_localPlayer, mob.transform.position));
                        yield return W(0.5f);
                    }
                    yield return W(2f);

                    int chests = run.Count(fightRoom.Index, HallMapRun.Src.Chest);
                    int racks = run.Count(fightRoom.Index, HallMapRun.Src.Rack);
                    // Chest is preferred when the room has any chests, otherwise a rack. A asks
                    // first and waits for its callback, then B asks for the same act, cell and
                    // index, and must get a reply starting with "no".
                    HallMapRun.Act take = chests > 0 ? HallMapRun.Act.Chest : HallMapRun.Act.Rack;
                    bool aOk = false;
                    bool asked = false;
                    run.Ask(take, fightRoom.Index, 0, (ok, s) => { aOk = ok; asked = true; });
                    yield return Until(() => asked, 8f);
                    yield return HmNetCmd(string.Format("ask {0} {1} 0", (int)take, fightRoom.Index), s => sB = s, 90f);
                    Ac(aOk && sB.StartsWith("no"), string.Format("shared loot: A takes {0} 0 ({1}), then B is refused it ({2}); chests {3}, racks {4}", chests > 0 ? "chest" : "rack", aOk, sB, chests, racks));
                }

                // The old peer is remembered. After 8 s the loop waits up to 240 s for a different
                // peer that was heard from within the last 3 s.
                long oldPeer = hmNetPeer;
                yield return HmNetCmd("reconnect", s => sB = s, 10f);
                yield return W(8f);
                for (float waited = 0f; waited < 240f && (hmNetPeer == oldPeer || Time.time - hmNetHeard > 3f); waited++)
                    yield return W(1f);
                yield return W(6f);
                yield return HmNetCmd("state", s => sB = s, 90f);
                parts = HmNetParts(sB);
                // Field 6 needs a reply of at least seven parts. B may be back in either the lobby
                // or the grid, but must still be in the run's party.
                Ac(hmNetPeer != oldPeer && parts.Length > 6 && parts[1] == run.RunId && (parts[3] == "lobby" || parts[3] == "grid") && parts[6] == "alive" && run.Party.Contains(idB), string.Format("B back after a reconnect mid-run: {0} (peer {1} -> {2}), still in the party {3}", sB, oldPeer, hmNetPeer, run.Party.Contains(idB)));

                // Kills every mob of the run via Mobs(-1). Each non-boss fight cell then gets "st"
                // set to 2 and its rewards placed.
                foreach (Character mob in run.Mobs(-1))
                    mob.Damage(HKill(Player.m_localPlayer, mob.transform.position));
                foreach (PlacedCell cell in run.Plan.Cells.Where(c => c.Fight && c.Index != run.Plan.BossIndex))
                {
                    run.Z.Set(run.C(cell.Index, "st"), 2);
                    run.PlaceRewards(cell);
                }

                // A teleports 14 units along +z from the arena point, and B walks beside it with
                // up to 120 s allowed. Both must count as inside the boss cell within 15 s.
                Vector3 arenaAt = run.Plan.ArenaAt + new Vector3(0f, 0f, 14f);
                Player.m_localPlayer.TeleportTo(run.World(arenaAt) + Vector3.up, Quaternion.identity, true);
                yield return Until(() => !Player.m_localPlayer.IsTeleporting(), 30f);
                yield return HmNetCmd("walk " + (arenaAt.x + 2f).ToString(CultureInfo.InvariantCulture) + " 0 " + arenaAt.z.ToString(CultureInfo.InvariantCulture), s => sB = s, 120f);
                yield return Until(() => run.PartyIn(run.Plan.BossIndex) >= 2, 15f);

                // Hits the boss mobs every half second for up to 60 s until Status reaches 4.
                for (float waited = 0f; waited < 60f && run.Status != 4; waited += 0.5f)
                {
                    foreach (Character boss in run.Mobs(run.Plan.BossIndex))
                        boss.Damage(HKill(Player.m_localPlayer, boss.transform.position));
                    yield return W(0.5f);
                }
                Ac(run.Status == 4, string.Format("the boss down with both in the arena: {0} (B {1})", run.Status, sB));

                string a1 = "";
                string a2 = "";
                string b1 = "";
                string b2 = "";
                bool answered = false;
                // Each player asks the altar twice, A locally through callbacks and B over the
                // wire. The first answer must be yes and the second no, separately for each
                // player.
                run.Ask(HallMapRun.Act.Altar, 0, 0, (ok, s) => { a1 = (ok ? "yes " : "no ") + s; answered = true; });
                yield return Until(() => answered, 8f);
                answered = false;
                run.Ask(HallMapRun.Act.Altar, 0, 0, (ok, s) => { a2 = (ok ? "yes " : "no ") + s; answered = true; });
                yield return Until(() => answered, 8f);
                yield return HmNetCmd(string.Format("ask {0} 0 0", (int)HallMapRun.Act.Altar), s => b1 = s, 90f);
                yield return HmNetCmd(string.Format("ask {0} 0 0", (int)HallMapRun.Act.Altar), s => b2 = s, 90f);
                Ac(a1.StartsWith("yes") && a2.StartsWith("no") && b1.StartsWith("yes") && b2.StartsWith("no"), "the altar's pair to each once: A " + a1 + " then " + a2 + "; B " + b1 + " then " + b2);

                // After "die", B's reply must place it in the lobby and alive.
                yield return HmNetCmd("die", s => sB = s, 120f);
                parts = HmNetParts(sB);
                Ac(parts.Length > 6 && parts[3] == "lobby" && parts[6] == "alive", string.Format("B fell and woke in the lobby: {0}; the run {1}", sB, run.Status));
            }
            finally
            {
                // B is told "done" with the next command number, but only if a peer was ever
                // found.
                if (hmNetPeer != 0)
                {
                    ZPackage pkg = new ZPackage();
                    pkg.Write(++hmNetNext);
                    pkg.Write("done");
                    ZRoutedRpc.instance?.InvokeRoutedRPC(hmNetPeer, "PT_QAHMCmd", new object[] { pkg });
                }
                if (gate != null && (gate.GetComponent<ZNetView>()?.IsValid() ?? false))
                    ZNetScene.instance.Destroy(gate.gameObject);
                Player me = Player.m_localPlayer;
                // A is sent back to the arena only when it is still above 3000 in height and an
                // arena position is known.
                if (me != null && arena.HasValue && me.transform.position.y > 3000f)
                    me.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true);
                hmTestMaps.Remove("net");
                // The label follows the mode, checked in the order wipe, fall, loot, and falls
                // back to plain nethmap.
                Line((hmNetWipe ? "  nethmapwipe: " : hmNetFall ? "  nethmapfall: " : hmNetLoot ? "  nethmaploot: " : "  nethmap: ") + (acBad == 0 ? "OK" : acBad.ToString() + " problem(s)") + "; errors: " + ErrStop());
            }
        }
    }
}
