/*
 * Holds two hall-map self-test coroutines. HmHammerBallistas gathers the ballistas inside the
 * run's bounds and within 40 units of a centre point. On each pass it walks to the nearest one,
 * aims the camera at a collider that a remove-mask raycast confirms belongs to that ballista's
 * piece, and calls RemovePiece; it then asserts the result through Ac and re-wields the build's
 * weapon. HmPerf loops over five batch and shadow tunable pairs, and for each it launches an ash
 * demo map, enters its lobby and times two walking legs through HmPerfLeg. Its finally block
 * clears the tunables, returns a player left above 3000 units to the arena, and prints the acBad
 * count and the errors captured since ErrStart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Walks up to each ballista of the run in turn, aims the siege hammer at a visible part of it and removes it.
        private static IEnumerator HmHammerBallistas(HallMapRun run, Vector3? centre, int most, HmBuild b, string where)
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData hammer = SelfTest.One(p, "PT_SiegeHammer");
            if (p == null || hammer == null) yield break;
            Vector3 c0 = centre ?? p.transform.position;
            // One predicate serves the first list, every retry and the final count, so all three
            // count the same set of ballistas.
            Func<BallistaPiece, bool> inHall = bp => bp != null && run.Bounds.Contains(bp.transform.position) && Vector3.Distance(bp.transform.position, c0) < 40f;
            List<BallistaPiece> all = BallistaPiece.All.Where(inHall).ToList();
            if (all.Count == 0) yield break;
            yield return SelfTest.Wield(p, hammer, 4f);
            yield return SelfTest.W(0.3f);
            int removed = 0;
            int total = all.Count;
            // Attempts are capped at twice the first count plus two, so repeated refusals cannot
            // loop forever. For example, 3 ballistas allow at most 8 attempts, and the loop stops
            // early once most have been removed.
            for (int tries = 0; tries < total * 2 + 2 && removed < most; tries++)
            {
                // The list is queried again on every pass because removed ballistas drop out of
                // it, and the nearest to the player is taken.
                List<BallistaPiece> left = BallistaPiece.All.Where(inHall).OrderBy(bp => Vector3.Distance(bp.transform.position, p.transform.position)).ToList();
                if (left.Count == 0) break;
                BallistaPiece target = left[0];
                Vector3 at = target.transform.position;
                Vector3 away = p.transform.position - at;
                away.y = 0f;
                // Picks a standing point 2.6 units from the ballista on the player's side,
                // measured flat. When the player is almost on top of it (squared flat distance of
                // 0.01 or less), the opposite of Fw is used instead.
                Vector3 stand = at + (away.sqrMagnitude > 0.01f ? away.normalized : -SelfTest.Fw(p)) * 2.6f;
                yield return SelfTest.HmWalk(run, stand, 20f, (ok, s0) => { }, true, false);
                p = Player.m_localPlayer;
                // This piece is what a raycast hit must resolve to before a collider centre counts
                // as visible.
                Piece piece = target.GetComponentInParent<Piece>() ?? target.GetComponent<Piece>();
                // Aim is worked out again from the current camera position on each of four passes,
                // with two frames between them.
                for (int k = 0; k < 4; k++)
                {
                    Vector3 eye = GameCamera.instance != null ? GameCamera.instance.transform.position : SelfTest.HmEye(p);
                    Vector3? aim = null;
                    foreach (Collider col in target.GetComponentsInChildren<Collider>())
                    {
                        // Skips triggers and colliders on layers outside the removal mask, since
                        // the removal ray cannot hit those.
                        if (col == null || col.isTrigger || ((1 << col.gameObject.layer) & p.m_removeRayMask) == 0) continue;
                        Vector3 mid = col.bounds.center;
                        // A collider centre is accepted only when the first thing the ray hits
                        // belongs to the target's own piece, so nothing else stands in the way.
                        if (Physics.Raycast(eye, (mid - eye).normalized, out RaycastHit hit, 50f, p.m_removeRayMask) && hit.collider.GetComponentInParent<Piece>() == piece)
                        {
                            aim = mid;
                            break;
                        }
                    }
                    // With no confirmed centre, aim falls back to HmBodyOf, with the ballista
                    // position as its default.
                    SelfTest.HmAim(p, (aim ?? SelfTest.HmBodyOf(target, p.m_removeRayMask, at)) - eye);
                    yield return null;
                    yield return null;
                }
                yield return SelfTest.W(0.15f);
                if (p.RemovePiece())
                {
                    removed++;
                }
                else
                {
                    // When removal is refused, this logs what the camera's forward ray actually
                    // hits.
                    Transform cam = GameCamera.instance.transform;
                    bool hitSome = Physics.Raycast(cam.position, cam.forward, out RaycastHit ray, 50f, p.m_removeRayMask);
                    SelfTest.Line(string.Format("    remove refused: ballista at {0:0.0}, me at {1:0.0}, ray hit {2}", run.Local(at), run.Local(p.transform.position), hitSome ? ray.collider.name + " " + ray.collider.GetComponentInParent<Piece>()?.name + " eye dist " + Vector3.Distance(SelfTest.HmEye(p), ray.point).ToString("0.0") : "nothing"));
                }
                yield return SelfTest.W(0.4f);
            }
            int standing = BallistaPiece.All.Count(inHall);
            p.m_lookPitch = 0f;
            SelfTest.Line(string.Format("  [hmap] build={0} {1}: ballistas taken down with the hammer {2} of {3}, still standing {4}", b.Name, where, removed, total, standing));
            // A most below 99 asks for a partial count: most 2 with total 5 needs at least 2
            // removed. Any larger value demands that none are left standing.
            SelfTest.Ac(most < 99 ? removed >= Mathf.Min(most, total) : standing == 0, string.Format("build {0}: its ballistas come down with the hammer inside the halls ({1} removed, {2} left)", b.Name, removed, standing));
            ItemDrop.ItemData weapon = SelfTest.HmWeaponOf(p, b);
            if (weapon != null)
                yield return SelfTest.Wield(p, weapon, 4f);
        }

        // Builds an ash hall once per batching/shadow setting and walks it quietly and in a fight.
        private static IEnumerator HmPerf(Player p)
        {
            SelfTest.ErrStart();
            SelfTest.acBad = 0;
            SelfTest.Clear(p);
            p.SetGodMode(true);
            yield return SelfTest.ToArena(p);
            SelfTest.HmPurgeMine(p);
            // The view distance stays raised for every configuration and is cleared only in
            // finally.
            Tunables.TestSet("hmap.view", (float?)10000f);
            List<string> res = new List<string>();
            try
            {
                (float batch, float shadows)[] configs = { (0f, 99f), (1f, 99f), (0f, 2f), (1f, 2f), (1f, 0f) };
                foreach ((float batch, float shadows) in configs)
                {
                    Tunables.TestSet("hmap.batch", (float?)batch);
                    Tunables.TestSet("hmap.shadows", (float?)shadows);
                    // Earlier maps are purged before each configuration builds its own.
                    SelfTest.HmPurgeMine(Player.m_localPlayer);
                    string cfg = "batch " + (batch > 0.5f ? "on" : "off") + ", shadows " + (shadows > 50f ? "all" : shadows.ToString("0"));
                    HallMap map = HallMapDemo.Make(Theme.Ash, 0, 0, default(RoomType?), "");
                    SelfTest.hmTestMaps.Add(map.Id);
                    var launched = SelfTest.HmLaunch(map, p.GetPlayerID());
                    if (!launched.Item1)
                    {
                        SelfTest.Ac(false, "launch " + launched.Item2);
                        // Leaving the coroutine here still runs the finally block, so the tunables
                        // are reset.
                        yield break;
                    }
                    HallMapRun run = null;
                    yield return SelfTest.HmEnterLobby(Player.m_localPlayer, map, r => run = r);
                    if (run == null)
                    {
                        SelfTest.Ac(false, "no lobby");
                        yield break;
                    }
                    // Waits up to 60 seconds for the builder to report at least one build frame.
                    yield return SelfTest.Until(() => run.BuildFrames > 0, 60f);
                    // First throws if no planned cell has C 2 and R 1.
                    PlacedCell room = run.Plan.Cells.First(c => c.C == 2 && c.R == 1);
                    foreach (PlacedCell cell in run.Plan.Cells.Where(c => c != room))
                        run.Z.Set(run.C(cell.Index, "st"), 2);
                    // The quiet leg starts 6 units before the entry and counts zero mobs. The
                    // fight leg counts the run's mobs on each call.
                    yield return SelfTest.HmPerfLeg(run, cfg, res, run.Plan.Entry.At + new Vector3(0f, 0f, -6f), room.At, "entry, quiet", () => 0);
                    yield return SelfTest.HmPerfLeg(run, cfg, res, room.At + new Vector3(-3f, 0f, -3f), room.At + new Vector3(0f, 0f, 15f), "room fight", () => run.Mobs(-1).Count());
                    SelfTest.Line(string.Format("  [hmap] perf {0}: totals static-batched {1}, skipped {2}, shadows off {3}; build {4:0} ms over {5} frames", cfg, HallMapBuilder.Batched, HallMapBuilder.BatchSkipped, HallMapBuilder.ShadowsOff, run.BuildMs, run.BuildFrames));
                    // Mobs still alive are killed so the next configuration starts empty.
                    foreach (Character m in run.Mobs(-1))
                        m.Damage(SelfTest.HKill(Player.m_localPlayer, m.transform.position));
                    Player me = Player.m_localPlayer;
                    if (SelfTest.arena.HasValue)
                        me.TeleportTo(SelfTest.arena.Value + Vector3.up, Quaternion.identity, true);
                    yield return SelfTest.W(5f);
                }
            }
            finally
            {
                Tunables.TestSet("hmap.batch", (float?)null);
                Tunables.TestSet("hmap.shadows", (float?)null);
                Tunables.TestSet("hmap.view", (float?)null);
                Player back = Player.m_localPlayer;
                // A teleport happens only if the player is still above 3000 units in height.
                if (back != null && SelfTest.arena.HasValue && back.transform.position.y > 3000f)
                    back.TeleportTo(SelfTest.arena.Value + Vector3.up, Quaternion.identity, true);
                SelfTest.Line("  hmapperf: " + (SelfTest.acBad == 0 ? "OK" : SelfTest.acBad.ToString() + " problem(s)") + "; errors: " + SelfTest.ErrStop());
            }
        }
    }
}
