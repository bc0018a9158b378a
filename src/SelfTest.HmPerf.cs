/*
 * Runs two in-game test coroutines for hall maps. The first walks the player to each distant
 * ballista in turn, aims the siege hammer at a clear point on its body through the game camera,
 * then removes it and counts the successes. The second rebuilds a demo map under five batching and
 * shadow settings, snapshots a quiet entry and a room fight, and logs the builder's totals and
 * build time. Both record pass or fail through Ac and write their results with Line. The perf step
 * overrides tunables only for the run and resets them in a finally block, so the overrides end
 * even when the loop breaks early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    // Takes the ballistas down with the siege hammer, nearest to the centre first: it aims at each one
    // four times, then removes it once. The count it stops at says how many were taken.
    private static IEnumerator HmPackBallistas(HallMapRun run, HmBuild b, string where,
        Vector3? centre = null, int most = 99)
    {
        Player p = Player.m_localPlayer;
        ItemDrop.ItemData hammer = One(p, "PT_SiegeHammer");
        // With no local player or no hammer, the step ends at once and records no Ac result.
        if (p == null || hammer == null) yield break;
        Vector3 cent = centre ?? p.transform.position;
        // Only ballistas farther than SiegeRange + 2 from the player count; their number sets the
        // round limit and the total shown in the log.
        List<BallistaPiece> others = BallistaPiece.All.Where(o => Vector3.Distance(o.transform.position, p.transform.position) > SiegeRange + 2f)
            .ToList();
        if (others.Count == 0) yield break;
        yield return Wield(p, hammer);
        yield return W(ArenaBumpsMax);
        int removed = 0;
        // Rounds are capped at twice the starting count plus two, so 3 ballistas allow at most 8
        // rounds; the loop also stops once `most` removals are reached.
        for (int round = 0; round < others.Count * 2 + 2 && removed < most; round++)
        {
            // The list is rebuilt each round from the ballistas counted at the start that still
            // stand, because removals change it; the ballista nearest `cent` goes first.
            List<BallistaPiece> left = BallistaPiece.All.Where(o => o != null && others.Contains(o))
                .OrderBy(o => Vector3.Distance(o.transform.position, cent)).ToList();
            if (left.Count == 0) break;
            BallistaPiece a = left[0];

            Vector3 apos = a.transform.position;
            Vector3 toMe = p.transform.position - apos; toMe.y = 0f;
            // The stand point is 2.6 units from the ballista on the player's side; if the player
            // is within 0.1 horizontally, it falls back to the opposite of the player's forward
            // direction.
            Vector3 standAt = apos + (toMe.sqrMagnitude > 0.01f ? toMe.normalized : -Fw(p)) * 2.6f;
            yield return HmWalk(run, standAt, 20f, (_, _) => { });
            // The local player is read again after the walk, so later calls use the current
            // instance.
            p = Player.m_localPlayer;
            Piece piece = a.GetComponentInParent<Piece>() ?? a.GetComponent<Piece>();

            for (int aim = 0; aim < 4; aim++)
            {
                // Face its beam from the camera the testbed is watching through.
                Vector3 eye = GameCamera.instance != null ? GameCamera.instance.transform.position : HmEye(p);
                Vector3? onIt = null;
                Collider[] cols = a.GetComponentsInChildren<Collider>();
                for (int i = 0; i < cols.Length; i++)
                {
                    Collider cl = cols[i];
                    // Skips trigger colliders and colliders whose layer bit (1 << layer) is not in
                    // the removal ray mask.
                    if (cl == null || cl.isTrigger || (1 << cl.gameObject.layer & p.m_removeRayMask) == 0) continue;
                    Vector3 pt = cl.bounds.center;
                    // A collider's centre counts only when a ray from the eye reaches this
                    // ballista's own Piece first, so the chosen point is not blocked.
                    if (Physics.Raycast(eye, (pt - eye).normalized, out RaycastHit h, 50f, p.m_removeRayMask)
                        && h.collider.GetComponentInParent<Piece>() == piece)
                    {
                        onIt = pt; break;
                    }
                }
                // When no collider centre is clear, it aims at the point HmBodyOf returns instead.
                HmAim(p, (onIt ?? HmBodyOf(a, p.m_removeRayMask, apos)) - eye);
                yield return null;
            }

            yield return W(0.15f);
            if (p.RemovePiece()) removed++;
            else
            {
                Transform cam = GameCamera.instance.transform;
                RaycastHit h;
                bool hit = Physics.Raycast(cam.position, cam.forward, out h, 50f, p.m_removeRayMask);
                Line($"    remove refused: ballista at {run.Local(apos):0.0}, me at {run.Local(p.transform.position):0.0}, ray hit {(hit ? h.collider.name + " " + h.collider.GetComponentInParent<Piece>()?.name + " eye dist " + Vector3.Distance(HmEye(p), h.point).ToString("0.0") : "nothing")}");
            }
            yield return W(0.4f);
        }
        int left2 = BallistaPiece.All.Count(o => o != null && others.Contains(o));
        p.m_lookPitch = 0f;
        Line($"  [hmap] build={b.Name} {where}: ballistas taken down with the hammer {removed} of {others.Count}, still standing {left2}");
        // With a limit below 99, it passes once removed reaches min(most, starting count), so most
        // 2 with 5 ballistas needs 2; with no limit, every ballista must be down.
        Ac(most < 99 ? removed >= Mathf.Min(most, others.Count) : left2 == 0,
            $"build {b.Name}: its ballistas come down with the hammer inside the halls ({removed} removed, {left2} left)");
        // Switches back to the build's weapon for the steps that follow.
        ItemDrop.ItemData swing = HmWeaponOf(p, b);
        if (swing != null) yield return Wield(p, swing);
    }

    // Builds the Ash demo hall map under each batching and shadow setting. For each setting it measures
    // a quiet entry and a room fight, and it logs the builder's batching totals and the build time.
    private static IEnumerator HmPerfStep(Player p)
    {
        // Resets error capture and the problem count, so the closing line reports on this step
        // only.
        ErrStart(); acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);
        HmPurgeMine(p);
        Tunables.TestSet("hmap.view", 10000f);
        List<string> res = new List<string>();
        try
        {
            (float q, float sh)[] cfgs = { (0f, 99f), (1f, 99f), (0f, 2f), (1f, 2f), (1f, 0f) };
            foreach ((float q, float sh) in cfgs)
            {
                Tunables.TestSet("hmap.batch", q);
                Tunables.TestSet("hmap.shadows", sh);
                HmPurgeMine(Player.m_localPlayer);
                string cfg = "batch " + (q > 0.5f ? "on" : "off") + ", shadows " + (sh > 50f ? "all" : sh.ToString("0"));
                HallMap map = HallMapDemo.Make(Theme.Ash, 0, 0, null, "");
                hmTestMaps.Add(map.Id);
                var go = HmLaunch(map, p.GetPlayerID());
                // A failed launch or a missing lobby records a failure and stops the loop, but the
                // finally block still runs.
                if (!go.ok) { Ac(false, "launch " + go.err); break; }
                HallMapRun run = null;
                yield return HmEnterLobby(Player.m_localPlayer, map, r => run = r);
                if (run == null) { Ac(false, "no lobby"); break; }
                yield return Until(() => run.Built || run.Failed, 60);
                if (run.Failed || !run.Built) { Ac(false, "map not built"); break; }
                PlacedCell box = run.Plan.Cells.First(c => c.C == 2 && c.R == 1);
                foreach (PlacedCell ce in run.Plan.Cells.Where(ce => ce.C >= CMID && (ce.Cell == CellKind.Corr || (ce.Cell == CellKind.Room && ce.R == R0 && ce.C > CMID + 2))))
                    run.Z.Set(run.C(ce.Index, "st"), 2);
                yield return res.Snap(run.Plan.Entry.At + new Vector3(0, 0, -6), box.At, "entry, quiet", () => 0);
                yield return res.Snap(box.At + new Vector3(-3, 0, -3), box.At + new Vector3(0, 0, 15), "room fight", () => run.Mobs(-1).Count());
                // The batching counts are static on HallMapBuilder, so they are logged as totals.
                Line($"  [hmap] perf {cfg}: totals static-batched {HallMapBuilder.Batched}, skipped {HallMapBuilder.BatchSkipped}, shadows off {HallMapBuilder.ShadowsOff}; build {run.BuildMs:0} ms over {run.BuildFrames} frames");
                // Kills the mobs that are left and returns to the arena before the next setting.
                foreach (Character m in run.Mobs(-1)) m.Damage(HKill(Player.m_localPlayer, m.transform.position));
                if (arena.HasValue)
                    Player.m_localPlayer.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true);
                yield return W(5);
            }
        }
        finally
        {
            // Passing null clears each override set above.
            Tunables.TestSet("hmap.batch", null); Tunables.TestSet("hmap.shadows", null); Tunables.TestSet("hmap.view", null);
            Player q = Player.m_localPlayer;
            // Teleports back only when the player is still above height 3000.
            if (q != null && arena.HasValue && q.transform.position.y > 3000f)
                q.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true);
            Line("  hmapperf: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
