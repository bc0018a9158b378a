/*
 * Runs a two-client check of a hall map run from client A's side, driving client B with text
 * commands sent over the network and reading B's space-separated replies. A waits for B, spawns a
 * gate, enters its lobby and has B join through the same gate. A then either launches a deep map
 * directly (wipe mode on the server) or fills the map book with room items and launches from its
 * window. Both pass the entry door; unless the fall or wipe variant takes over, the test clears a
 * fighting room, checks shared loot, reconnects B, kills the boss, tests the altar and has B die.
 * Each check goes through Ac, and the finally block releases B and cleans up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Each yield return waits on a helper coroutine; a yield break ends the test early but
        /// still runs the finally block.
        /// </summary>
        private static IEnumerator NetMapsWithTheBook(Player p)
        {
            ErrStart();
            // acBad is zeroed so the closing summary counts only this run's failed checks, and
            // hmNetPeer is zeroed so the wait below needs a fresh answer from B.
            acBad = 0; HmNetRegister(); hmNetPeer = 0;
            Clear(p); p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);
            HallsGate gate = null;
            try
            {
                // wait for client B to answer
                for (float f = 0; f < (hmNetWipe ? 420f : 180f) && (hmNetPeer == 0 || Time.time - hmNetHeard > 5f); f += .5f)
                    yield return W(.5f);
                Ac(hmNetPeer != 0, string.Format("client B answers: {0} player {1} at {2:0}", hmNetName, hmNetPid, hmNetAt));
                if (hmNetPeer == 0) yield break;
                // Both player IDs are kept for the party checks that follow.
                long aPid = p.GetPlayerID(), bPid = hmNetPid;
                // When A is more than 6 m from B's reported position, A is teleported 3 m along x
                // and 0.5 m up from it, and p is read again from the local player.
                if (Vector3.Distance(p.transform.position, hmNetAt) > 6f)
                {
                    p.TeleportTo(hmNetAt + Vector3.right * 3f + Vector3.up * .5f, Quaternion.identity, true);
                    yield return Until(() => !Player.m_localPlayer.IsTeleporting(), 30f);
                    p = Player.m_localPlayer;
                }
                Vector3 doorDir = Fw(p);
                Vector3 dp = p.transform.position + doorDir * 8f;
                // The gate point is 8 m ahead of A; if solid ground is found there its height is
                // used, otherwise A's height is kept.
                if (ZoneSystem.instance.GetSolidHeight(dp, out float dg, 1000)) dp.y = dg;
                // Turning by the reverse of A's facing makes the gate face back toward A.
                gate = HallsGate.SpawnAt(dp, Quaternion.LookRotation(-doorDir).eulerAngles.y);
                ZDO gd = gate.GetComponent<ZNetView>().GetZDO();
                // The level is written to the gate's ZDO before Setup runs.
                gd.Set("pt.enc.lvl", 220);
                // Random.Range with int arguments excludes the upper bound, so the suffix runs
                // from 0 to 99998.
                gate.Setup(Theme.Meadows, 0, "net" + UnityEngine.Random.Range(0, 99999));
                yield return W(2f);
                // "net" is registered here and removed again in the finally block.
                hmTestMaps.Add("net");
                HallsGate.Enter(gate, p, true);
                // Waits until A's run exists, A stands in its lobby and is no longer teleporting,
                // with SweepRadius as the time limit.
                yield return Until(() => HallMapRun.Mine != null && HallMapRun.Mine.InLobby(Player.m_localPlayer.transform.position) && !Player.m_localPlayer.IsTeleporting(), SweepRadius);
                var run = HallMapRun.Mine;
                if (run == null)
                {
                    Ac(false, "A reached no lobby");
                    yield break;
                }
                string reply = "";
                // The gate is named to B by both parts of its ZDO id, so B enters the same gate.
                yield return HmNetCmd(string.Format("enter {0} {1}", gd.m_uid.UserID, gd.m_uid.ID), r => reply = r, 90f);
                string[] parts = HmNetParts(reply);
                // Field 1 of B's reply must match A's run id and field 3 must read "lobby".
                Ac(parts.Length > 3 && parts[1] == run.RunId && parts[3] == "lobby", "B joins the same lobby: " + reply + " (A's run " + run.RunId + ")");
                // Wipe mode on the server builds and launches the deep map directly, bypassing the
                // book.
                if (hmNetWipe && ZNet.instance.IsServer())
                {
                    HallMap map = HmDeepMap();
                    map.Gate = run.GateId;
                    hmTestMaps.Add(map.Id);
                    // HmLaunch returns a success flag and a message, both fed to the check.
                    var launched = HmLaunch(map, aPid);
                    Ac(launched.Item1, "the deep map launched: " + launched.Item2);
                    yield return Until(() => run.HasRun, 15f);
                    Ac(run.HasRun && run.Party.Contains(aPid) && run.Party.Contains(bPid),
                        string.Format("the party is both: [{0}] (A {1}, B {2})", string.Join<long>(AgComma, run.Party), aPid, bPid));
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
                    // A walks to a point 1.8 m against the book's forward direction, then looks at
                    // the book.
                    yield return HmWalk(run, book.transform.position - book.transform.forward * 1.8f, 30f, (ok, s) => { }, true, false);
                    p = Player.m_localPlayer;
                    HLook(p, book.transform.position);
                    // Three themes times two room types give six item names; each prefab found
                    // adds 2 items, missing ones are skipped.
                    foreach (Theme theme in new[] { Theme.Meadows, Theme.Forest, Theme.Swamp })
                    {
                        foreach (RoomType type in new[] { RoomType.Treasury, RoomType.Armory })
                        {
                            GameObject prefab = ObjectDB.instance.GetItemPrefab("PT_HallRoom_" + type + "_" + theme);
                            if (prefab != null) p.GetInventory().AddItem(prefab, 2);
                        }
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
                    // The first cell of the open route is dropped; each later cell gets a room
                    // item until none are left.
                    List<(int, int)> route = HallMapBoard.OpenRoute(session.Board).Skip(1).ToList();
                    foreach (var (x, z) in route)
                    {
                        // Even values of placed prefer a Treasury item and odd ones an Armory
                        // item, e.g. 0, 1, 2 ask for Treasury, Armory, Treasury; once the
                        // preferred type is gone, any PT_HallRoom_ item is used.
                        ItemDrop.ItemData item = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null
                                && i.m_dropPrefab.name.StartsWith("PT_HallRoom_" + (placed % 2 == 0 ? RoomType.Treasury : RoomType.Armory)))
                            ?? p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("PT_HallRoom_"));
                        if (item == null) break;
                        HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(), item, x, z);
                        placed++;
                        yield return Settled(p);
                    }
                    // AskPack and the asking field are reached by reflection, and the
                    // null-conditional calls skip them if absent; any popup is dismissed and
                    // asking cleared before Pack is called.
                    AccessTools.Method(typeof(HallMapWindow), "AskPack")?.Invoke(null, null);
                    yield return W(2f);
                    if (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
                    AccessTools.Field(typeof(HallMapWindow), "asking")?.SetValue(null, false);
                    HallMapWindow.Pack();
                    // Launch is asked for only after the session reaches the Map phase or 6 s
                    // pass.
                    yield return Until(() => HallMapWindow.Session?.Phase == MapPhase.Map, 6f);
                    HallMapWindow.AskLaunch();
                    yield return Until(() => run.HasRun, 15f);
                    HallMapWindow.Close();
                    yield return W(1f);
                    Ac(run.HasRun && run.Party.Contains(aPid) && run.Party.Contains(bPid),
                        string.Format("launched with the party fixed from the lobby: [{0}] (A {1}, B {2}), {3} rooms placed {4}",
                            string.Join<long>(AgComma, run.Party), aPid, bPid, run.Plan?.Cells.Count, placed));
                }
                if (!run.HasRun) yield break;
                yield return Until(() => run.Plan != null, 60f);
                // The entry target lies 6 units back along z from the plan's entry; A walks to its
                // world position, while B is sent the unconverted plan coordinates with x raised
                // by 2.
                Vector3 entry = run.Plan.Entry.At + new Vector3(0f, 0f, -6f);
                yield return HmWalk(run, run.World(entry), SweepRadius, (ok, s) => { }, true, false);
                yield return HmNetCmd("walk " + (entry.x + 2f).ToString(CultureInfo.InvariantCulture) + " " + entry.y.ToString(CultureInfo.InvariantCulture)
                    + " " + entry.z.ToString(CultureInfo.InvariantCulture), r => reply = r, 90f);
                // The check below expects status 3, door 0 and "grid" in field 3 of B's reply.
                yield return Until(() => run.Status == 3 && run.Door == 0, 20f);
                parts = HmNetParts(reply);
                Ac(run.Status == 3 && parts.Length > 3 && parts[3] == "grid" && run.Door == 0,
                    string.Format("both through the door, then it shut: run {0}, B {1}, door {2}", run.Status, reply, run.Door));
                // The fall and wipe variants continue in their own helpers and end the test there.
                if (hmNetFall)
                {
                    yield return HmNetFall(run, aPid, bPid);
                    yield break;
                }
                if (hmNetWipe)
                {
                    yield return HmNetWipe(run, aPid, bPid, gd.m_uid);
                    yield break;
                }
                // Takes the first non-null cell on the main path with Fight set; without one, the
                // room, size and loot checks are skipped.
                PlacedCell room = run.Plan.MainPath().Select(i => run.Cell(i)).FirstOrDefault(c => c != null && c.Fight);
                if (room != null)
                {
                    // A stands 3 units back in x and z from the room's point, and B is sent a
                    // point 2 units further along x with y given as 0.
                    Vector3 near = room.At + new Vector3(-3f, 0f, -3f);
                    yield return HmWalk(run, run.World(near), SweepRadius, (ok, s) => { }, true, false);
                    yield return HmNetCmd("walk " + (near.x + 2f).ToString(CultureInfo.InvariantCulture) + " 0 " + near.z.ToString(CultureInfo.InvariantCulture), r => reply = r, 90f);
                    yield return Until(() => run.PartyIn(room.Index) >= 2, 8f);
                    yield return W(4f);
                    parts = HmNetParts(reply);
                    Ac(reply.StartsWith("ok") && parts.Length > 3 && parts[3] == "grid",
                        "B, behind A, walked into the sealed fighting room (a living member passes the veil): " + reply);
                    // solo and pack use the same count with party sizes 1 and 2, its base being
                    // the room-mobs setting rounded and raised to at least 4; the room's stored
                    // plan must reach the two-player count, which must exceed the solo one.
                    int plan = run.Z.GetInt(run.C(room.Index, "plan"), 0),
                        solo = HallsParty.Count(Mathf.Max(4, Mathf.RoundToInt(HallMapRun.K("hmap.room-mobs"))), 1, HallsDefs.K("halls.party.count")),
                        pack = HallsParty.Count(Mathf.Max(4, Mathf.RoundToInt(HallMapRun.K("hmap.room-mobs"))), 2, HallsDefs.K("halls.party.count"));
                    Ac(plan >= pack && pack > solo, string.Format("the room is sized for the two inside: plan {0} (solo {1}, two {2}), {3} up, party in the room {4}",
                        plan, solo, pack, run.Mobs(room.Index).Count, run.PartyIn(room.Index)));
                    // Room mobs are hit every half second while the cell state stays 1, for at
                    // most 180 rounds.
                    for (float f = 0; f < 90f && run.CellState(room.Index) == 1; f += .5f)
                    {
                        foreach (Character c in run.Mobs(room.Index)) c.Damage(HKill(Player.m_localPlayer, c.transform.position));
                        yield return W(.5f);
                    }
                    yield return W(2f);
                    int cSrc = run.Count(room.Index, HallMapRun.Src.Chest);
                    int rSrc = run.Count(room.Index, HallMapRun.Src.Rack);
                    // A chest is asked for whenever the room counts any, otherwise a rack.
                    HallMapRun.Act act = cSrc > 0 ? HallMapRun.Act.Chest : HallMapRun.Act.Rack;
                    bool aOk = false; bool asked = false;
                    run.Ask(act, room.Index, 0, (o, _) => { aOk = o; asked = true; });
                    yield return Until(() => asked, 8f);
                    // B asks for the same act, room and index 0 after A's request has answered or
                    // timed out; the check expects B's reply to start with "no".
                    yield return HmNetCmd(string.Format("ask {0} {1} 0", (int)act, room.Index), r => reply = r, 90f);
                    Ac(aOk && reply.StartsWith("no"), string.Format("shared loot: A takes {0} 0 ({1}), then B is refused it ({2}); chests {3}, racks {4}",
                        cSrc > 0 ? "chest" : "rack", aOk, reply, cSrc, rSrc));
                }
                // The old peer ID is kept so the loop can tell when B has come back under a new
                // one.
                long oldPeer = hmNetPeer;
                yield return HmNetCmd("reconnect", r => reply = r, 10f);
                yield return W(8f);
                // Waits up to 240 one-second rounds until B's peer ID differs from the old one and
                // B was heard within 3 s.
                for (float f = 0; f < 240f && (hmNetPeer == oldPeer || Time.time - hmNetHeard > 3f); f++)
                    yield return W(1f);
                yield return W(6f);
                yield return HmNetCmd("state", r => reply = r, 90f);
                parts = HmNetParts(reply);
                // The state reply must carry the same run id, a place of lobby or grid, and
                // "alive" in field 6, and A's party must still list B.
                Ac(hmNetPeer != oldPeer && parts.Length > 6 && parts[1] == run.RunId && (parts[3] == "lobby" || parts[3] == "grid") && parts[6] == "alive" && run.Party.Contains(bPid),
                    string.Format("B back after a reconnect mid-run: {0} (peer {1} -> {2}), still in the party {3}", reply, oldPeer, hmNetPeer, run.Party.Contains(bPid)));
                // Mobs(-1) results are hit, then every cell but the boss cell gets st 2 and its
                // rewards, leaving the boss room to fight.
                foreach (Character c in run.Mobs(-1)) c.Damage(HKill(Player.m_localPlayer, c.transform.position));
                foreach (PlacedCell cell in run.Plan.Cells.Where(c => c.Index != run.Plan.BossIndex))
                {
                    run.Z.Set(run.C(cell.Index, "st"), 2);
                    run.PlaceRewards(cell);
                }
                // Both go 14 units along z from the arena point: A by teleport, B by a walk
                // command 2 units further along x.
                Vector3 arenaAt = run.Plan.ArenaAt + new Vector3(0f, 0f, 14f);
                Player.m_localPlayer.TeleportTo(run.World(arenaAt) + Vector3.up, Quaternion.identity, true);
                yield return Until(() => !Player.m_localPlayer.IsTeleporting(), 30f);
                yield return HmNetCmd("walk " + (arenaAt.x + 2f).ToString(CultureInfo.InvariantCulture) + " 0 " + arenaAt.z.ToString(CultureInfo.InvariantCulture), r => reply = r, 120f);
                yield return Until(() => run.PartyIn(run.Plan.BossIndex) >= 2, 15f);
                // Boss-room mobs are hit every half second until status 4 or 120 rounds.
                for (float f = 0; f < 60f && run.Status != 4; f += .5f)
                {
                    foreach (Character c in run.Mobs(run.Plan.BossIndex)) c.Damage(HKill(Player.m_localPlayer, c.transform.position));
                    yield return W(.5f);
                }
                Ac(run.Status == 4, string.Format("the boss down with both in the arena: {0} (B {1})", run.Status, reply));
                // Each player asks the altar twice; the first answer must start with yes and the
                // second with no, for A and for B.
                string a1 = "", a2 = "", b1 = "", b2 = "";
                bool done = false;
                run.Ask(HallMapRun.Act.Altar, 0, 0, (o, s) => { a1 = (o ? "yes " : "no ") + s; done = true; });
                yield return Until(() => done, 8f);
                done = false;
                run.Ask(HallMapRun.Act.Altar, 0, 0, (o, s) => { a2 = (o ? "yes " : "no ") + s; done = true; });
                yield return Until(() => done, 8f);
                yield return HmNetCmd(string.Format("ask {0} 0 0", (int)HallMapRun.Act.Altar), r => b1 = r, 90f);
                yield return HmNetCmd(string.Format("ask {0} 0 0", (int)HallMapRun.Act.Altar), r => b2 = r, 90f);
                Ac(a1.StartsWith("yes") && a2.StartsWith("no") && b1.StartsWith("yes") && b2.StartsWith("no"),
                    "the altar's pair to each once: A " + a1 + " then " + a2 + "; B " + b1 + " then " + b2);
                // B is told to die, and its reply must show the lobby in field 3 and "alive" in
                // field 6.
                yield return HmNetCmd("die", r => reply = r, 120f);
                parts = HmNetParts(reply);
                Ac(parts.Length > 6 && parts[3] == "lobby" && parts[6] == "alive", string.Format("B fell and woke in the lobby: {0}; the run {1}", reply, run.Status));
            }
            finally
            {
                // The finally block runs on every exit, including the early yield breaks; B is
                // sent "done" under a fresh command number.
                if (hmNetPeer != 0)
                {
                    var b = new ZPackage(); b.Write(++hmNetNext); b.Write("done");
                    ZRoutedRpc.instance?.InvokeRoutedRPC(hmNetPeer, "PT_QAHMCmd", b);
                }
                if (gate != null && gate.GetComponent<ZNetView>()?.IsValid() == true) ZNetScene.instance.Destroy(gate.gameObject);
                Player lp = Player.m_localPlayer;
                // A is returned to the stored arena point only when it is above a height of 3000.
                if (lp != null && arena.HasValue && lp.transform.position.y > 3000f)
                    lp.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true);
                hmTestMaps.Remove("net");
                // The summary label follows the mode, with wipe checked before fall.
                Line((hmNetWipe ? "  nethmapwipe: " : hmNetFall ? "  nethmapfall: " : "  nethmap: ")
                    + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }
    }
}
