/*
 * Two coroutine test steps drive live game objects and report through shared helpers: Ac records
 * each check, Line prints results, and ErrStart/ErrStop bracket each step so the errors logged
 * during it are reported at the end. The first step spawns a Blight Mist, a creature that belongs
 * to the mist and a world creature tied to it, compares their computed kill experience, then kills
 * both and compares what was actually paid. The second step snapshots the player's tree progress,
 * exercises the tree window inside try/finally so the snapshot is always written back, then throws
 * an axe and watches whether it returns. Both steps reset their mods, knobs and spawned zones
 * before printing a summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    /// <summary>
    /// Runtime checks of the mod's own logic, run inside the game.
    /// </summary>
    public static partial class SelfTest
    {
        /// <summary>
        /// Kill experience inside a Blight Mist: the mist's own creatures pay the
        /// xp.blight-kill share of their kill experience, a world creature bound to
        /// the mist pays in full.
        /// </summary>
        private static IEnumerator BlightXp1210Step(Player p)
        {
            // Kills the creature with the player as attacker and gives the kill time to settle
            object Kill(Character c)
            {
                var hit = new HitData();
                hit.m_point = c.transform.position;
                hit.m_damage.m_damage = 1e6f;
                hit.SetAttacker(p);
                c.Damage(hit);
                return W(2f);
            }

            ErrStart();
            // The step's summary at the end reads acBad, so it is zeroed here to count only this
            // step's failed checks.
            acBad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return ToArena(p);
            // Passing null before reading makes Of return the knob's default rather than a value
            // left over from an earlier run.
            Tunables.TestSet("xp.blight-kill", null);
            float share = Tunables.Of("xp.blight-kill");
            Ac(Mathf.Approximately(share, LumClipMax), $"the knob xp.blight-kill is a fiftieth by default: {share}");
            // Removing every zone within 2000 units first means the distance match below can only
            // find the mist spawned here.
            CorruptZones.Clear(p.transform.position, 2000f);
            yield return W(2f);
            // The spawn is tried with true and then, on failure, with false; how reports which
            // attempt produced the zone.
            var zoneObject = CorruptZones.Spawn(p.transform.position, 0f, true, out var how);
            if (zoneObject == null)
                zoneObject = CorruptZones.Spawn(p.transform.position, 0f, false, out how);
            yield return W(4f);
            CorruptZone zone = null;
            foreach (var z in CorruptZones.Live)
            {
                // The zone counts as the spawned one when its centre is within 2 units of the
                // spawned object (squared distance below 4); zones without a Uid are skipped.
                if (z != null && z.Uid != "" && zoneObject != null && (z.Shape.Center - zoneObject.transform.position).sqrMagnitude < 4f)
                    zone = z;
            }
            Ac(zone != null, "a Blight Mist stands (" + how + ")");
            if (zone == null)
            {
                Line("  blightxp1210: no mist; errors: " + ErrStop());
                yield break;
            }
            string uid = zone.Uid;
            Vector3 at = Ground(p.transform.position + Fw(p) * 6f);
            var kinPrefab = BlightMist.MistKin(RunicBiomeKin.Slot.Common, 1f);
            // The mist creature is spawned with the zone's uid, which later lets OwnKin and
            // PactZone be checked against this particular mist.
            var kinObject = kinPrefab != null ? BlightMist.Spawn(kinPrefab, at, Quaternion.identity, uid, false, 1) : null;
            Character own = kinObject != null ? kinObject.GetComponent<Character>() : null;
            var greydwarf = ZNetScene.instance.GetPrefab("Greydwarf");
            var worldObject = greydwarf != null ? Object.Instantiate(greydwarf, at + Vector3.right * 3f, Quaternion.identity) : null;
            Character world = worldObject != null ? worldObject.GetComponent<Character>() : null;
            if (world != null)
                world.m_nview.GetZDO().Set(BlightMist.ZoneKey, uid);
            yield return W(3f);
            Ac(own != null && BlightMist.OwnKin(own), "the mist's creature is the mist's own: " + (own != null ? own.name : AgNone));
            Ac(world != null && !BlightMist.IsBlighted(world) && !BlightMist.OwnKin(world) && BlightMist.PactZone(world.m_nview.GetZDO()) == uid, "the world's creature in the mist stays itself, bound to the mist, not its own");
            // Cleanup happens before the early exit so a failed spawn leaves no mist behind for
            // later steps.
            if (own == null || world == null)
            {
                CorruptZones.Clear(p.transform.position, 2000f);
                Line("  blightxp1210: no creatures; errors: " + ErrStop());
                yield break;
            }
            foreach (var c in new[] { own, world })
            {
                // Hunting and the AI are switched off so neither creature attacks or wanders
                // between measuring and killing.
                var ai = c.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    ai.SetHuntPlayer(false);
                    ai.enabled = false;
                }
            }
            float ownFull = ilb(own);
            float ownXp = XpSources.KillXp(own);
            float worldFull = ilb(world);
            float worldXp = XpSources.KillXp(world);
            // The computed share must match the knob to within 0.0001; the Max only keeps the
            // message's ratio finite when ownFull is zero.
            Ac(ownFull > 0f && Mathf.Abs(ownXp / ownFull - share) < 0.0001f, string.Format("the mist's creature: kill experience {0:0.###} of {1:0.###} (x{2:0.####}, want x{3})", ownXp, ownFull, ownXp / Mathf.Max(1e-06f, ownFull), share));
            Ac(worldFull > 0f && Mathf.Abs(worldXp - worldFull) < 0.0001f, string.Format("the world's creature in the mist: kill experience {0:0.###} of {1:0.###} (unchanged)", worldXp, worldFull));
            float before = ilc();
            // The XpBy entry is zeroed before each kill and, after both kills, set to the sum of
            // before and the two ilc readings.
            if (Progress.Current != null)
                Progress.Current.XpBy["убийства"] = 0f;
            yield return Kill(world);
            float worldPaid = ilc();
            if (Progress.Current != null)
                Progress.Current.XpBy["убийства"] = 0f;
            yield return Kill(own);
            float ownPaid = ilc();
            if (Progress.Current != null)
                Progress.Current.XpBy["убийства"] = before + worldPaid + ownPaid;
            // rate turns the world creature's payout into experience per point of kill experience,
            // e.g. 5 paid for a worldFull of 20 gives 0.25; it is 0 when worldFull is 0.
            float rate = worldFull > 0f ? worldPaid / worldFull : 0f;
            Ac(worldPaid > 0f, string.Format("the world's creature paid {0:0.###} experience ({1:0.####} per point of kill experience)", worldPaid, rate));
            // The mist creature should pay its own kill experience at that same rate: with ownXp
            // 0.4 and rate 0.25 the expectation is 0.1, allowed to differ by LumClipMax of the
            // amount paid plus 0.0001.
            Ac(ownPaid > 0f && Mathf.Abs(ownPaid - ownXp * rate) <= LumClipMax * ownPaid + 0.0001f, string.Format("the mist's creature paid {0:0.####} experience (want {1:0.####} = its kill experience x{2}; in full it would be {3:0.###})", ownPaid, ownXp * rate, share, ownFull * rate));
            var marked = Object.Instantiate(greydwarf, at - Vector3.right * 3f, Quaternion.identity).GetComponent<Character>();
            var guard = Object.Instantiate(greydwarf, at - Vector3.right * 5f, Quaternion.identity).GetComponent<Character>();
            // Both Greydwarfs carry the mist's mark without any mist; only guard also gets the
            // monolith position key, and only guard is expected to count as the mist's own.
            marked.m_nview.GetZDO().Set(BlightMist.MobKey, true);
            guard.m_nview.GetZDO().Set(BlightMist.MobKey, true);
            guard.m_nview.GetZDO().Set("pt_mono_at", "1,2,3");
            Ac(BlightMist.IsBlighted(marked) && !BlightMist.OwnKin(marked), "a Halls creature with the mist's mark (no mist) is not the mist's own: full experience");
            Ac(BlightMist.OwnKin(guard), "a corrupted monolith's guard is the mist's own");
            ZNetScene.instance.Destroy(marked.gameObject);
            ZNetScene.instance.Destroy(guard.gameObject);
            // The knob and the zones are reset again so later steps start from defaults.
            Tunables.TestSet("xp.blight-kill", null);
            CorruptZones.Clear(p.transform.position, 2000f);
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  blightxp1210: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// Re-picking a queued path node, tile redraws while zooming across the
        /// detail levels, and a thrown axe coming back to the pack. The tree's
        /// allocation, choices, points and chosen path are put back afterwards.
        /// </summary>
        private static IEnumerator Board1020eStep(Player p)
        {
            ErrStart();
            int bad = 0;
            void Check(bool ok, string what)
            {
                Ac(ok, what);
                if (!ok) bad++;
            }
            TreeWindow.Ensure();
            var w = TreeWindow.Instance; var pr = Progress.Current;
            if (w == null || pr == null) { Line("  ! no tree window or progress; errors: " + ErrStop()); yield break; }
            // Copies of the allocation, choices, bonus points, free-allocation flag and chosen
            // path, written back in the finally block.
            var keepAllocated = new HashSet<string>(pr.Allocated);
            var keepChoices = new Dictionary<string, int>(pr.Choices);
            int keepBonus = pr.BonusPoints;
            bool keepFree = Progress.FreeAllocation;
            // null records that the player had no path entry, so the finally block removes the key
            // instead of writing it.
            string keepPath = p.m_customData.TryGetValue("pt.path", out var path) ? path : null;
            try
            {
                // A path is chosen only when none is, because the path nodes picked below require
                // one.
                if (TreePaths.Chosen == null)
                    TreePaths.Choose(TreePaths.All[0]);
                // Free allocation and four extra points let nodes be queued without the player's
                // own points.
                Progress.FreeAllocation = true;
                pr.BonusPoints += 4;
                if (!TreeWindow.IsOpen) w.Open();
                w.TestCraft(false);
                // Polls every half second of real time, at most 120 times (60 seconds), until the
                // window finishes building; realtime waits ignore the game's time scale.
                for (int step = 0; step < 120 && w.Building; step++)
                    yield return new WaitForSecondsRealtime(0.5f);
                yield return new WaitForSecondsRealtime(0.5f);
                // Only available path choice nodes whose choice cost still fits in the planner
                // budget are taken, at most two.
                var picks = Tree.Nodes.Values.Where(n => n.Class == NodeClass.Path && n.Role == NodeRole.Choice && w.IsAvailable(n) && w.Plan.TotalWeight + w.ChoiceCost(n) <= TreePlanner.Budget).Take(2).ToList();
                if (picks.Count < 2) Line("  t1144 SKIP: fewer than two free path nodes");
                else
                {
                    // Two path nodes picked back to back: the answer for the second
                    // must not land on the first.
                    var t1 = picks[0];
                    var t2 = picks[1];
                    w.NodeClicked(t1, true, false);
                    yield return null;
                    w.TestClickOption(0);
                    yield return null;
                    // The choice recorded for the first node is read before the second is clicked,
                    // so a later overwrite shows up as a mismatch.
                    var first = w.PendingChoiceOf(t1.Id);
                    w.NodeClicked(t2, true, false);
                    yield return null;
                    var second = w.PendingChoiceOf(t2.Id);
                    // the first option this choice actually has other than the one taken
                    int other = Enumerable.Range(0, t2.Options.Count).FirstOrDefault(i => i != second);
                    // Clicking the queued second node again should reopen its choice;
                    // TestTooltipPinned is read right after to confirm it did.
                    w.NodeClicked(t2, true, false);
                    yield return null;
                    bool opened = w.TestTooltipPinned;
                    w.TestClickOption(other);
                    yield return null;
                    Check(opened && w.PendingChoiceOf(t2.Id) == other && w.PendingChoiceOf(t1.Id) == first, $"t1144 re-pick on the second queued path node: choice opened {opened}, second {second} -> {w.PendingChoiceOf(t2.Id)} (expected {other}), first stays {w.PendingChoiceOf(t1.Id)} (expected {first})");
                    // The queued picks are dropped so the zoom checks below start with nothing
                    // pending.
                    w.CancelPending();
                }

                // t1245 zooming frame by frame across the detail levels, then fit:
                // the worst frame and the tiles left dressed for another level.
                float worst = 0;
                // One zoom step in, then twelve 0.7 steps out, each on its own frame, so every
                // detail-level change lands on a separate frame whose duration is measured.
                w.TestZoom(4);
                yield return null;
                yield return null;
                for (int i = 0; i < 12; i++)
                {
                    w.TestZoom(0.7f);
                    yield return null;
                    // unscaledDeltaTime is in seconds; times 1000 gives milliseconds for the 200
                    // ms limit.
                    worst = Mathf.Max(worst, Time.unscaledDeltaTime * 1000f);
                }
                w.TestFit();
                yield return null;
                worst = Mathf.Max(worst, Time.unscaledDeltaTime * 1000f);
                // Thirty frames pass so queued tile work can finish before waiting is required to
                // be zero.
                for (int i = 0; i < 30; i++)
                    yield return null;
                var (tilesNow, visNow, waiting, _) = w.TestTiles();
                Check(worst < 200 && waiting == 0, $"t1245 zoom out across the detail levels and fit: worst frame {worst:0} ms (expected < 200), tiles {tilesNow}, on {visNow}, waiting {waiting}, detail level {w.Lod}");
                Check(w.TestStaleTiles() == 0, $"t1245 tiles on screen dressed for another detail level: {w.TestStaleTiles()} (expected 0)");
            }
            finally
            {
                // Runs even when the iterator is disposed partway, so the tree never keeps the
                // test's picks, extra points or free allocation.
                w.CancelPending();
                pr.Allocated.Clear();
                pr.Allocated.UnionWith(keepAllocated);
                pr.Choices.Clear();
                foreach (var kv in keepChoices)
                    pr.Choices[kv.Key] = kv.Value;
                pr.BonusPoints = keepBonus;
                Progress.FreeAllocation = keepFree;
                if (keepPath == null) p.m_customData.Remove("pt.path");
                else p.m_customData["pt.path"] = keepPath;
                // AfterChange runs once, after every restored field is in place.
                pr.AfterChange();
                if (TreeWindow.IsOpen) w.Toggle();
            }
            // Counted as a problem when run headless.
            Check(!Env.Headless, "t1245 a client is not headless, so the tree window is built here (a dedicated server skips TreeWindow.Ensure)");

            // t1082 a thrown flint axe with weapon return comes back to the pack
            RcOpen(p, 16f);
            Clear(p);
            // One mod lets axes be thrown and the other returns thrown weapons on impact; they
            // replace whatever Clear left.
            Rows(new[] { new Mod(Stat.WeaponThrow, 1f, false) { Overs = new[] { Subject.Axes } }, new Mod(Stat.ThrownReturnOnImpact, 1f, false) });
            yield return W(ArenaBumpsMax);
            var axe = GiveRaw(p, "AxeFlint");
            if (axe == null)
                Line("  t1082 SKIP: no AxeFlint");
            else
            {
                p.EquipItem(axe, true);
                yield return W(ArenaBumpsMax);
                // Stamina is topped up so the throw cannot be refused for lack of it.
                p.AddStamina(999f);
                var started = p.StartAttack(null, true);
                yield return W(0.6f);
                // away is measured 0.6 seconds after the throw and only reported; the check
                // requires the axe back and none on the ground.
                var away = !p.GetInventory().GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "AxeFlint");
                yield return W(4f);
                var back = p.GetInventory().GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "AxeFlint");
                // Counts every AxeFlint drop in the scene, so an axe left lying anywhere makes the
                // check fail.
                var grounded = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d.m_itemData != null && d.m_itemData.m_dropPrefab != null && d.m_itemData.m_dropPrefab.name == "AxeFlint");
                Check(started && back && grounded == 0, $"t1082 AxeFlint thrown with Weapon return: started {started}, away {away}, back in the pack {back}, lying on the ground {grounded} (expected back, 0 on the ground)");
                // ToList copies the matches so the inventory can be changed while looping;
                // equipped copies are unequipped before removal.
                foreach (var it in p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "AxeFlint").ToList())
                {
                    if (p.IsItemEquiped(it)) p.UnequipItem(it, false);
                    p.GetInventory().RemoveItem(it);
                }
            }
            Rows(Array.Empty<Mod>());
            Line("  t1155: the death/login crash with Whisper of Niflheim is checked by selftest t1273 (fixed in 5.0.8, c92e3e4d)");
            // bad counts only checks made through Check in this step.
            Line((bad == 0 ? "  board1020e: OK" : $"  board1020e: {bad} problem(s)") + "; errors: " + ErrStop());
        }
    }
}
