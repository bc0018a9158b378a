/*
 * Runs a self-test coroutine that stages a single-room halls course with one Embers trial and
 * checks each of its traps on the local player. After entering the gate and staging the room, it
 * takes a census of the standing traps and then visits each kind in HallsSuite.TrapKinds. Fall
 * traps (pit, tiles) must wound without killing and return the player to the right checkpoint; the
 * other traps must show a telegraph before they hit. The test ends by running the course to its
 * finish. Failed checks accumulate in acBad, and the finally block reports them together with the
 * captured errors.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using PassiveTree.Encounters.Halls;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator HTests(Player p)
        {
            // Resetting acBad here makes the closing summary count only this test's failed checks;
            // ErrStop in the finally block ends the error capture that ErrStart begins.
            ErrStart(); acBad = 0;
            Clear(p); object until = ToArena(p); yield return until;
            HPurgeMine(p);
            HTests(true); // with the tiles, so the course's runner cannot end the mine under the test
            // The finally block also runs after the "no run" yield break, so god mode, test mode
            // and cleanup are restored on every exit path.
            try
            {
                var sft = new ActiveState(); var g = HGate(p, 80); yield return W(1);
                p.SetGodMode(true);
                yield return HEnter(Player.m_localPlayer, g, false);
                p = Player.m_localPlayer;
                sft.run = HallsRun.Mine;
                // Without a run there is nothing to test, so the check fails and the coroutine
                // stops.
                if (sft.run == null) { Ac(false, "no run"); yield break; }
                long me = p.GetPlayerID();
                sft.run.TestStage(HRoute(1, new[] { Trial.Embers }), 0, me, p.GetPlayerName());
                yield return HIntoRoom(sft.run, 25f);
                p = Player.m_localPlayer;
                yield return Until(sft.Ready, 8); yield return W(2);
                PassiveTree.Encounters.Layout on = sft.run.RoomLayout;
                List<(string, int, string, Vector3)> census = HallsTraps.Census(sft.run);
                var kinds2 = census.Select(c => c.Item1).Distinct().ToList();
                Line("  the course: a single room, " + HallsSuite.Checkpoints(on).Count + " checkpoint(s)");
                Ac(kinds2.Count >= 1, "trap kinds standing: " + string.Join(AgComma, kinds2) + " (" + census.Count + " traps)");
                // God mode stays on through entry and staging and is switched off only here,
                // before the trap loop, so the health readings measure trap damage alone.
                GameCamera cam = GameCamera.instance; if (cam != null) cam.m_distance = 5f; p.SetGodMode(false);
                string[] kinds = HallsSuite.TrapKinds;
                for (int ti = 0; ti < kinds.Length; ti++)
                {
                    var st = new State { owner = sft, kind = kinds[ti] };
                    var sh = new State3 { pick = st };
                    // Only the first trap of each kind is tested; a kind that is absent from the
                    // layout is logged rather than counted as a failure.
                    sh.d = HallsSuite.Traps(on).FirstOrDefault(sh.pick.Matches);
                    if (sh.d == null) { Line("  " + st.kind + ": not in this course"); continue; }
                    Vector3 at = sh.pick.owner.run.World(HallsRun.RoomAt, sh.d.Pos);
                    sh.pick.owner.Reset();
                    p = Player.m_localPlayer;
                    if (st.kind == "pit" || st.kind == "tiles")
                    {
                        var sf = new State2(); sf.trap = sh;

                        var cps = HallsSuite.Checkpoints(on); sf.cp = cps.Count > 0 ? 0 : -1;
                        // Picks the last listed checkpoint lying before the trap along z. With
                        // checkpoints at z 0, 10 and 20 and a trap at z 15, cp ends at 1; cp stays
                        // 0 if none lies before it, and is -1 only when the course has no
                        // checkpoints.
                        for (int i = 0; i < cps.Count; i++) if (cps[i].z < sf.trap.d.Pos.z) sf.cp = i;
                        Move(p, sf.trap.pick.owner.run.CheckpointWorld(sf.cp)); yield return W(0.8f);
                        // The checkpoint is shown 1-based, so cp 1 is reported as checkpoint 2.
                        if (sf.cp >= 0) Ac(HallsTraps.LastCheckpoint(sf.trap.pick.owner.run) == sf.cp, st.kind + ": checkpoint " + (sf.cp + 1) + " taken (" + (HallsTraps.LastCheckpoint(sf.trap.pick.owner.run) + 1) + ")");
                        else Line("  " + st.kind + ": no checkpoint in this course - the fall goes back to the entry");
                        HSettle();
                        yield return null;
                        // hp0 is read after settling and one frame, so it is the baseline for the
                        // fall's damage.
                        float hp0 = p.GetHealth();
                        // The tiles: two paces in from the corner. The pit: at its edge, then down into it.
                        if (st.kind == "tiles")
                        {
                            // The size on each axis is clamped to at least 2, then halved and
                            // shifted by 1. With Size.x = 6, the offset is -6/2 + 1 = -2 along
                            // Right.
                            Move(p, at + sf.trap.d.Right * (-UnityEngine.Mathf.Max(2, sf.trap.d.Size.x) / 2 + 1) + sf.trap.d.Forward * (-UnityEngine.Mathf.Max(2, sf.trap.d.Size.z) / 2 + 1) + Vector3.up * 0.3f); HLook(p, at); yield return W(0.5f);
                            yield return Until(sf.trap.TilesLit, 3); yield return Shot("hallstraps-tiles-tele", 0.05f);
                            yield return Until(sf.Dropped, 6);
                        }
                        else
                        {
                            // Stands beside the pit, half its x size plus ArenaFlat out along
                            // Right, before dropping the player below the pit's centre.
                            Move(p, HFloor(at + sf.trap.d.Right * (sf.trap.d.Size.x / 2 + ArenaFlat)) + Vector3.up * 0.3f); HLook(p, at); yield return W(0.6f);
                            yield return Shot("hallstraps-pit-rim", 0.05f);
                            // Placing the player 1.4 below the pit's centre triggers the fall
                            // directly.
                            Move(p, at + Vector3.down * 1.4f);
                            yield return Until(sf.InPit, 5);
                        }
                        yield return W(0.6f);
                        p = Player.m_localPlayer;
                        yield return Shot("hallstraps-" + st.kind + "-back", 0.05f);
                        { float hp1 = p.GetHealth(); bool back = PassiveTree.Encounters.Halls.HallsRooms.Flat(p.transform.position, sf.trap.pick.owner.run.CheckpointWorld(sf.cp)) < 3f;
                            Ac(back && !p.IsDead() && hp1 < hp0 - 0.5f, st.kind + ": the fall wounds (" + hp0.ToString("0") + " -> " + hp1.ToString("0") + "), never kills (" + (!p.IsDead()) + "), back at checkpoint " + (sf.cp + 1) + " (" + back + ")"); }
                    }
                    else
                    {
                        // Flame is approached 2 units along Forward. Darts use half the z size
                        // when it exceeds 1, otherwise 4 units. Any other kind is stood on its
                        // centre.
                        Vector3 spot = st.kind == "flame" ? at + sh.d.Forward * 2 : st.kind == "darts" ? at + sh.d.Forward * (sh.d.Size.z > 1 ? sh.d.Size.z / 2 : 4f) : at;
                        Move(p, HFloor(spot) + Vector3.up * 0.3f); HLook(p, at + Vector3.up); yield return W(0.3f);
                        HSettle();
                        yield return null;
                        p = Player.m_localPlayer;
                        sh.hpA = p.GetHealth();

                        // Flame gets 16 seconds to telegraph and other kinds 8, because Until
                        // returns on timeout as well.
                        yield return Until(sh.Telegraphing, st.kind == "flame" ? 16 : 8);
                        // The stage is read straight after the wait, so a timeout is recorded as
                        // telegraph not seen.
                        bool teleSeen = sh.Stage() == "tele";
                        yield return Shot("hallstraps-" + sh.pick.kind + "-tele", 0.05f);
                        yield return Until(sh.Struck, st.kind == "flame" ? 16 : 8);
                        yield return Shot("hallstraps-" + sh.pick.kind + "-hit", 0.05f);
                        { float hpAf = Player.m_localPlayer.GetHealth(); Ac(teleSeen && hpAf < sh.hpA - 0.5f && !Player.m_localPlayer.IsDead(), st.kind + ": telegraph seen " + teleSeen + ", then the hit (" + sh.hpA.ToString("0") + " -> " + hpAf.ToString("0") + " hp)"); }
                    }
                }
                Line("  trap damage at level " + sft.run.Level + ": a share 1.0 = " + sft.run.TrapDamage(1).ToString("0"));
                // With god mode back on, the player starts again at the first checkpoint and
                // HCourse drives the run toward the finish.
                sft.Reset();
                p.SetGodMode(true);
                Move(Player.m_localPlayer, sft.run.CheckpointWorld(0));
                yield return W(0.5f);
                yield return HCourse(sft.run);

                yield return Until(sft.Won, 6);
                // Phase 2 counts as the won state; Diagnose is added to the message to help
                // explain a failure.
                Ac(sft.run.Phase == 2, "the course won at the finish (phase " + sft.run.Phase + "): " + sft.run.Diagnose());
            }
            finally
            {
                Player f = Player.m_localPlayer;
                if (f != null) f.SetGodMode(true);
                HTests(false); HCleanup();
                Line("  hallstraps: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
            Player n = Player.m_localPlayer;
            // A player left above y = 3000 after cleanup is sent back to the arena.
            if (n != null && n.transform.position.y > 3000f) { object its = ToArena(n); yield return its; }
        }
    }
}
