/*
 * Runs a host-restart test in phases chosen by rsPhase. Phase 0 builds an entrance, enters a new
 * lobby and books a launch until the door rises, then saves the run id (rsRun), entrance key
 * (rsSite) and entrance position (rsGateAt) and restarts the host. Phase 1 finds that run again,
 * if needed by walking back through the saved entrance. It then reopens the door and walks in so
 * the run starts, and restarts again. The last phase checks that the player logs back in inside
 * the started run and that the door reopens from the lobby.
 */
using System.Collections;
using UnityEngine;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;

namespace PassiveTree {
public static partial class SelfTest {
    /// The hall map run survives the host's restart: a run waiting in its lobby is found again
    /// behind its entrance and can still be launched, and a started run lets the player back
    /// into the lobby, where the door opens again.
    private static IEnumerator HmNetRestart(Player p) {
        // On any later phase, the log text and failure count carried in rsBefore and rsBad are put
        // back, so one summary covers every phase.
        if(rsPhase > 0) {
            nt.Insert(0, rsBefore);
            acBad = rsBad;
            LetDie = false;
        }
        ErrStart();
        // This stays false unless a restart has been requested. It keeps the finally block from
        // writing a summary for a phase that is cut off by the restart.
        bool restarting = false;
        try {
            HallMapRun r1 = null;
            if(rsPhase == 0) {
                HallMapRun run = null;
                Clear(p);
                p.SetGodMode(true);
                yield return ToArena(p);
                HmPurgeMine(p);
                p = Player.m_localPlayer;
                Vector3 fw = Fw(p);
                // The entrance is placed 8 m ahead of the player, dropped onto solid ground when a
                // height is found, and turned to face the player.
                Vector3 at = p.transform.position + fw * 8f;
                float h;
                if(ZoneSystem.instance.GetSolidHeight(at, out h, 1000)) at.y = h;
                HallsGate gate = HallsGate.SpawnAt(at, Quaternion.LookRotation(-fw).eulerAngles.y);
                ZDO zdo = gate.GetComponent<ZNetView>().GetZDO();
                zdo.Set("pt.enc.lvl", 220);
                // The random suffix, 0 to 99998, gives each test its own name.
                gate.Setup(Theme.Forest, 0, "netrs" + UnityEngine.Random.Range(0, 99999).ToString());
                yield return W(2f);
                HallsGate.Enter(gate, p, true);
                yield return Until(() => HallMapRun.Mine != null
                    && HallMapRun.Mine.InLobby(Player.m_localPlayer.transform.position)
                    && !Player.m_localPlayer.IsTeleporting(), 40f);
                run = HallMapRun.Mine;
                if(run == null) { Ac(false, "A reached no lobby"); yield break; }
                yield return HmNetBookLaunch(Player.m_localPlayer, run);
                // Status 2 together with Door 2 is the launched state this test expects before the
                // first restart.
                yield return Until(() => run.Status == 2 && run.Door == 2, 60f);
                Ac(run.Status == 2 && run.Door == 2, "before the restart: the run is launched and its door rose: " + HmRsState(run));
                // Only these three values are carried into phase 1 to find the same run again.
                rsRun = run.RunId;
                rsSite = HallsGate.KeyOf(zdo);
                rsGateAt = at;
                yield return W(3f);
                HmRestartHost(1);
                restarting = true;
                // The coroutine waits here until the restart ends it; because restarting is set,
                // no summary is logged.
                for(;;) yield return null;
            }

            p = Player.m_localPlayer;
            // The test waits for the local player to exist and stop teleporting, then allows 6 s
            // more to settle.
            yield return Until(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsTeleporting(), 30f);
            yield return W(6f);
            r1 = HallMapRun.Mine;
            Line(string.Format("  back after the host's restart {0}: at {1:0}; {2}", rsPhase, Player.m_localPlayer.transform.position, HmRsState(r1)));
            if(rsPhase == 1) {
                // If the player did not come back inside the lobby, the test moves the player
                // above the saved entrance site. It then searches the loaded entrances for the one
                // whose key matches rsSite.
                if(r1 == null || !r1.InLobby(Player.m_localPlayer.transform.position)) {
                    HallsGate gate = null;
                    Move(Player.m_localPlayer, rsGateAt + Vector3.up * 2f);
                    yield return W(4f);
                    gate = null;
                    yield return Until(() => {
                        foreach(HallsGate g in UnityEngine.Object.FindObjectsOfType<HallsGate>()) {
                            ZNetView nv = g.GetComponent<ZNetView>();
                            if(nv != null && nv.GetZDO() != null && HallsGate.KeyOf(nv.GetZDO()) == rsSite) {
                                gate = g;
                                return true;
                            }
                        }
                        return false;
                    }, 20f);
                    if(gate == null) {
                        Ac(false, "the run's entrance is not found after the restart (site " + rsSite + ")");
                        yield break;
                    }
                    HallsGate.Enter(gate, Player.m_localPlayer, false);
                    yield return Until(() => HallMapRun.Mine != null
                        && HallMapRun.Mine.InLobby(Player.m_localPlayer.transform.position)
                        && !Player.m_localPlayer.IsTeleporting(), 40f);
                    r1 = HallMapRun.Mine;
                    Line("  through the entrance: " + HmRsState(r1));
                }
                // This check passes only for the same RunId, still at Status 2. A null run stops
                // the test, because every later step reads from it.
                Ac(r1 != null && r1.RunId == rsRun && r1.Status == 2, "the same run waits after the restart (" + rsRun + "): " + HmRsState(r1));
                if(r1 == null) yield break;
                yield return HmNetBookLaunch(Player.m_localPlayer, r1);
                yield return Until(() => r1.Door == 2, 45f);
                Ac(r1.Door == 2, "the lobby door is open after the restart: " + HmRsState(r1));
                // The walk target is 6 m toward -z from the plan's entry point, in plan
                // coordinates that World converts.
                Vector3 entry = r1.Plan.Entry.At + new Vector3(0f, 0f, -6f);
                yield return HmWalk(r1, r1.World(entry), 40f, (ok, s) => { }, true, false);
                // The run must reach Status 3 within 15 s, and then the door must shut to 0 within
                // 30 s.
                yield return Until(() => r1.Status == 3, 15f);
                yield return Until(() => r1.Door == 0, 30f);
                Ac(r1.Status == 3 && r1.Door == 0, "A went in, the run started and the door shut behind: " + HmRsState(r1));
                yield return W(3f);
                HmRestartHost(2);
                restarting = true;
                for(;;) yield return null;
            }

            // In the final phase the player must be inside the run's grid, with the same RunId at
            // Status 3.
            Ac(r1 != null && r1.RunId == rsRun && r1.Status == 3 && r1.InGrid(Player.m_localPlayer.transform.position),
                "logged in inside the started run after the restart: " + HmRsState(r1));
            if(r1 == null) yield break;
            // The lobby gate's position comes from the theme's lobby layout, offset by
            // HallMapPlan.Lobby. The player is placed 5 m toward -z from it and 0.5 m up.
            Vector3 gateAt = HallMapPlan.Lobby + HallMapLayouts.Gate(HallMapRun.LobbyLayout(r1.Theme)).Value.Item1;
            Vector3 spot = r1.World(gateAt + new Vector3(0f, 0f, -5f));
            Move(Player.m_localPlayer, spot + Vector3.up * 0.5f);
            yield return W(3f);
            Ac(r1.InLobby(Player.m_localPlayer.transform.position),
                string.Format("A stands in the lobby before the shut door: {0:0.0} m from the spot", HallsRooms.Flat(Player.m_localPlayer.transform.position, spot)));
            yield return Until(() => r1.Door == 2, 30f);
            Ac(r1.Door == 2, "the door opens for A back in the lobby after the restart: " + HmRsState(r1));
        } finally {
            // The summary reads OK when acBad is 0, and otherwise gives the count of failed
            // checks.
            if(!restarting)
                Line("  nethmaprs: " + (acBad == 0 ? "OK" : acBad.ToString() + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
}
