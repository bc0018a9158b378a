/*
 * Runs the trap part of the halls self-test as a coroutine: it builds a run, enters its single
 * room, counts the traps standing there, then tests each kind in HallsSuite.TrapKinds in turn. Pit
 * and tiles are checked by a fall from the last checkpoint before them, expecting the player back
 * at that checkpoint hurt but alive. Every other kind is checked by standing in its path,
 * expecting the telegraph state before the damage. The course is then finished under god mode to
 * confirm it still wins, and the finally block restores god mode and test mode before the summary
 * line.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator HallsTrapsStep(Player p)
        {
            // acBad is reset here so the OK or problem count in the summary covers only this step;
            // ErrStart pairs with ErrStop in the finally block.
            ErrStart(); acBad = 0;
            Clear(p);
            yield return ToArena(p);
            HPurgeMine(p); HTests(true);
            try
            {
                var run = HGate(p, 80);
                yield return W(1f);
                // God mode stays on through gate, entry and room setup, so no damage is taken
                // before the traps are measured.
                p.SetGodMode(true);
                yield return HEnter(Player.m_localPlayer, run, false);
                p = Player.m_localPlayer;
                var r = HallsRun.Mine;
                if (r == null) { Ac(false, "no run"); yield break; }
                long uid = p.GetPlayerID();
                r.TestStage(HRoute(1, Trial.Embers), 0, uid, p.GetPlayerName());
                yield return HIntoRoom(r, 25f);
                p = Player.m_localPlayer;
                yield return Until(() => r.Stage >= 1, 8f);
                yield return W(2f);

                var layout = r.RoomLayout;
                var surface = HallsTraps.Census(r);
                var standing = surface.Select(c => c.Item1).Distinct().ToList();
                Line($"  the course: a single room, {HallsSuite.Checkpoints(layout).Count} checkpoint(s)");
                Ac(standing.Count >= 1, $"trap kinds standing: {string.Join(AgComma, standing)} ({surface.Count} traps)");

                // fall past it: lands back at the last checkpoint, wounded, never dead
                var camC = GameCamera.instance;
                if (camC != null) camC.m_distance = 5f;
                // God mode goes off only now, so the health drops checked below come from the
                // traps alone.
                p.SetGodMode(false);
                var kinds = HallsSuite.TrapKinds;
                for (int k = 0; k < kinds.Length; k++)
                {
                    var kindK = kinds[k];
                    HallsSuite.Trap trap = HallsSuite.Traps(layout).FirstOrDefault(tr => tr.Kind == kindK);
                    if (trap == null) { Line("  " + kindK + ": not in this course"); continue; }
                    var wldK = r.World(HallsRun.RoomAt, trap.Pos);
                    HallsTraps.Clear();
                    p = Player.m_localPlayer;
                    if (kindK == "pit" || kindK == "tiles")
                    {
                        // the last checkpoint before the trap
                        var cps = HallsSuite.Checkpoints(layout);
                        // Defaults to the first checkpoint, or -1 when the course has none.
                        int cpN = cps.Count > 0 ? 0 : -1;
                        // Keeps the last checkpoint whose z lies before the trap: with checkpoints
                        // at z 5, 15 and 30 and a trap at z 20, cpN ends as 1, reported as
                        // checkpoint 2.
                        for (int c = 0; c < cps.Count; c++) if (cps[c].z < trap.Pos.z) cpN = c;
                        Move(p, r.CheckpointWorld(cpN));
                        yield return W(0.8f);
                        if (cpN >= 0)
                            Ac(HallsTraps.LastCheckpoint(r) == cpN, $"{kindK}: checkpoint {cpN + 1} taken ({HallsTraps.LastCheckpoint(r) + 1})");
                        else
                            Line("  " + kindK + ": no checkpoint in this course - the fall goes back to the entry");
                        HReset();
                        yield return null;
                        // The health baseline is read after the checkpoint move and reset, so only
                        // the fall itself counts.
                        float hpFall = p.GetHealth();
                        if (kindK == "tiles")
                        {
                            // Stands inside the tile area one unit in from its near corner: a
                            // size.x of 6 gives -6/2+1 = -2 along Right, and any size under 2 is
                            // treated as 2, giving 0, the centre line.
                            Move(p, wldK + trap.Right * (-Mathf.Max(2f, trap.Size.x) / 2f + 1f)
                                + trap.Forward * (-Mathf.Max(2f, trap.Size.z) / 2f + 1f) + Vector3.up * 0.2f);
                            HLook(p, wldK);
                            yield return W(0.5f);
                            yield return Until(() => trap.Hit, 3f);
                            yield return Shot("hallstraps-tiles-tele", 0.05f);
                            yield return Until(() => trap.Fallen, 6f);
                        }
                        else
                        {
                            // First stands on the rim beside the pit for the screenshot, then
                            // drops to 1.4 below the pit centre to trigger the fall.
                            Move(p, HFloor(wldK + trap.Right * (trap.Size.x / 2f + ArenaFlat)) + Vector3.up * 0.2f);
                            HLook(p, wldK);
                            yield return W(0.6f);
                            yield return Shot("hallstraps-pit-rim", 0.05f);
                            Move(p, wldK + Vector3.down * 1.4f);
                            yield return Until(() => trap.Fallen, 5f);
                        }
                        yield return W(0.6f);
                        p = Player.m_localPlayer;
                        yield return Shot("hallstraps-" + kindK + "-back", 0.05f);
                        float hp = p.GetHealth();
                        // Counts as back when the flat distance to the chosen checkpoint is under
                        // 3.
                        bool back = HallsRooms.Flat(p.transform.position, r.CheckpointWorld(cpN)) < 3f;
                        // Passes only if the player is back, alive, and lost more than 0.5 health.
                        Ac(back && !p.IsDead() && hp < hpFall - 0.5f, $"{kindK}: the fall wounds ({hpFall:0} -> {hp:0}), never kills ({!p.IsDead()}), back at checkpoint {cpN + 1} ({back})");
                        continue;
                    }
                    // Flame is watched from 2 ahead, darts from half the trap depth ahead (3 for a
                    // depth of 6, or 4 when the depth is 1 or less), any other kind from the
                    // trap's own position.
                    Vector3 stand = kindK == "flame" ? wldK + trap.Forward * 2f
                        : kindK == "darts" ? wldK + trap.Forward * (trap.Size.z > 1f ? trap.Size.z / 2f : 4f)
                        : wldK;
                    Move(p, HFloor(stand) + Vector3.up * 0.2f);
                    HLook(p, wldK + Vector3.up);
                    yield return W(0.2f);
                    HReset();
                    yield return null;
                    p = Player.m_localPlayer;
                    float hpK = p.GetHealth();
                    // Flame gets 16 s to telegraph and fire, other kinds 8 s.
                    yield return Until(() => trap.Hit, kindK == "flame" ? 16f : 8f);
                    // The telegraph state is read right after Hit and before waiting for Fired, so
                    // the warning must show before the damage lands.
                    bool teleSeen = trap.Tele() == "tele";
                    yield return Shot("hallstraps-" + kindK + "-tele", 0.05f);
                    yield return Until(() => trap.Fired, kindK == "flame" ? 16f : 8f);
                    yield return Shot("hallstraps-" + kindK + "-hit", 0.05f);
                    float hpf = Player.m_localPlayer.GetHealth();
                    Ac(teleSeen && hpf < hpK - 0.5f && !Player.m_localPlayer.IsDead(),
                        $"{kindK}: telegraph seen {teleSeen}, then the hit ({hpK:0} -> {hpf:0} hp)");
                }
                Line($"  trap damage at level {r.Level}: a share 1.0 = {r.TrapDamage(1f):0}");
                HallsTraps.Clear();

                // and the reward at the finish still comes
                p.SetGodMode(true);
                // With god mode back on, the course run starts from checkpoint 0.
                Move(Player.m_localPlayer, r.CheckpointWorld(0));
                yield return W(0.5f);
                yield return HCourse(r);
                yield return Until(() => r.Phase == HallsRun.PhaseWon, 6f);
                Ac(r.Phase == 2, $"the course won at the finish (phase {r.Phase}): " + r.Diagnose());
            }
            finally
            {
                var pf = Player.m_localPlayer;
                // Runs even after the early yield break when no run exists, so the player never
                // stays without god mode.
                if (pf != null) pf.SetGodMode(true);
                // Undoes the HTests(true) made before the try.
                HTests(false);
                HCleanup();
                Line("  hallstraps: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }

            // back to the arena
            {
                var p2 = Player.m_localPlayer;
                // This return sits outside the try because C# forbids yield return inside a
                // finally block; it runs only when the player is still above a height of 3000.
                if (p2 != null && p2.transform.position.y > 3000f) { yield return ToArena(p2); }
            }
        }
    }
}
