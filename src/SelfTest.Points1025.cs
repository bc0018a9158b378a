/*
 * Runs one coroutine step of the self-check, yielding a frame after each change so the counters
 * can react before they are read. It clears the test keys and test worlds, records baseline counts
 * for dungeons, rune stones, drained monoliths, bosses and points, then feeds in per-world copies
 * and keys and compares each new count with its baseline through ZDS. Next it runs two reload
 * passes over the point budget. Last it restores the character's custom data, the settle time and
 * the migrating player saved before the changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Valheim.SettingsGui;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator Points1025Step(Player p)
        {
            ErrStart();
            int bad = 0;

            // With no current progress the step reports one problem and ends before changing
            // anything, so there is nothing to restore.
            Progress pr = Progress.Current;
            if (pr == null)
            {
                ZDS(false, "no progress");
                Line("  points1025: 1 problem(s)");
                Line("  errors: " + ErrStop());
                yield break;
            }

            // Self check keys: clear them and both test worlds first.
            string[] check = {
                "pov_dng_91001_-91001", "pov_dngk_91001_-91001", "pov_rune_91002_-91002",
                "pov_mono_drained_91003_-91003", "pov_rune_91004_-91004", "pov_rune_91005_-91005",
                "pov_dng_91006_-91006", "pov_dngk_91006_-91006",
            };
            foreach (string k in check) WorldKeys.Remove(k);
            WorldKeys.TestDropWorld(p, "9100000001");
            WorldKeys.TestDropWorld(p, "9100000003");
            // The drained monolith in check[3] could already be recorded among the character's
            // uniques, which would break the expected +1 at the monolith check.
            p.m_uniques.RemoveWhere(k => k != null && k.StartsWith("pt.mono.91003_-91003", StringComparison.Ordinal));
            yield return null; // let the drops run

            // Saved to put the character back once the checks are done.
            Dictionary<string, string> saved = new Dictionary<string, string>(p.m_customData);
            float savedSettle = Progress.SettleAt;
            Player savedMigratingFor = Progress.TestMigratingFor;

            // These are the baselines; every later check compares against them or against a count
            // taken after an earlier step.
            int d0 = Dungeons.Cleared, ru0 = Runestones.Found, mo0 = Monoliths.Count(p);
            int bs0 = Dungeons.BossesSlain;
            int pt0 = pr.TotalPoints, pc0 = pr.Craft.RunePoints;
            string before2 = Noted();

            WorldKeys.TestPutCopy(p, "9100000001", new[] {
                check[0], check[1] + " dungeon-generic", check[2], check[3] }, check[2] + "=" + 1);
            yield return null;
            int d1 = Dungeons.Cleared;
            int ru1 = Runestones.Found;
            int mo1 = Monoliths.Count(p);
            int pt1 = pr.TotalPoints;
            ZDS(d1 == d0 + 1, $"world A's dungeon counts here: cleared {d0} -> {d1} (expected +1)");
            // The rune check passes whenever Runestones.Ready is false, so an unready stone list
            // does not count as a failure.
            ZDS(ru1 == ru0 + 1 || !Runestones.Ready,
                $"world A's rune stone counts here: read {ru0} -> {ru1} (expected +1; ready {Runestones.Ready})");
            ZDS(mo1 == mo0 + 1, $"world A's drained monolith counts here: {mo0} -> {mo1} (expected +1)");
            // Noted() output from before and after is printed only when the monolith count is off,
            // to show what changed.
            if (mo1 != mo0 + 1) { Line($"    before: {before2}"); Line($"    after:  {Noted()}"); }
            ZDS(pt1 >= pt0, $"tree points with world A: {pt0} -> {pt1} (never lower)");
            ZDS(pr.Craft.RunePoints >= pc0, $"craft rune points with world A: {pc0} -> {pr.Craft.RunePoints} (never lower)");

            WorldKeys.Set(check[0]);
            yield return null;
            int d2 = Dungeons.Cleared;
            // World A's copy already holds check[0], so setting it here must still add one,
            // because each world counts its own dungeon.
            ZDS(d2 == d1 + 1, $"same key in this world is a different dungeon: {d1} -> {d2} (expected +1)");
            if (d2 != d1 + 1) Line($"    dungeons: {Dungeons.AllForTest}");

            WorldKeys.Set(check[0]);
            yield return null;
            ZDS(Dungeons.Cleared == d2, $"same key twice in one world counts once: {Dungeons.Cleared} (expected {d2})");
            // Drop the key from this world and from the character's copy.
            int d3 = Dungeons.Cleared;
            WorldKeys.TestForget(check[0]);
            WorldKeys.TestDropCopy(p, check[0]);
            yield return null;
            // One of the two records of check[0] is gone and world A's copy remains, so the
            // expected count is one lower, not back to d1.
            ZDS(Dungeons.Cleared == d3 - 1,
                $"this world has neither the key nor its record: cleared {d3} -> {Dungeons.Cleared} (expected -1: world A's record stays)");
            int pt2 = pr.TotalPoints;
            ZDS(Dungeons.Cleared >= d1 && pt2 >= pt1,
                $"switching to a world without the keys keeps world A's points: {pt1} -> {pt2} (never lower)");

            // Set the key again; once the world forgets it, the character's copy keeps it counted.
            WorldKeys.Set(check[0]);
            yield return null;
            int d4 = Dungeons.Cleared;
            WorldKeys.TestForget(check[0]);
            yield return null;
            ZDS(Dungeons.Cleared == d4, $"the world forgot the key, the character's copy keeps it: {d4} -> {Dungeons.Cleared}");
            WorldKeys.Remove(check[0]);
            yield return null;

            // Boss keys: a boss slain in another world (recorded in "pt.bosses") counts
            // here, and this world's boss keys are recorded on the character.
            string[] bosses = Dungeons.BossKeysForTest;
            // The first boss key not set in this world stands for a boss slain elsewhere.
            var other = bosses.FirstOrDefault(b => !ZoneSystem.instance.GetGlobalKey(b));
            if (other != null)
            {
                p.m_customData.TryGetValue("pt.bosses", out string bb0);
                // Appends to the comma list. If pt.bosses held "X", it becomes "X," plus the key.
                // An empty or missing value becomes just the key.
                p.m_customData["pt.bosses"] = string.IsNullOrEmpty(bb0) ? other : bb0 + "," + other;
                ZDS(Dungeons.BossesSlain == bs0 + 1,
                    $"boss slain in another world (pt.bosses) counts here: {bs0} -> {Dungeons.BossesSlain} (expected +1)");
            }
            else Line("  (every boss already slain - boss check skipped)");
            var ownBoss = ZoneSystem.instance != null ? bosses.FirstOrDefault(k => ZoneSystem.instance.GetGlobalKey(k)) : null;
            if (ownBoss != null)
            {
                int bs1 = Dungeons.BossesSlain;
                p.m_customData.TryGetValue("pt.bosses", out string bb1);
                // A missing pt.bosses becomes "", which splits into one empty entry, so the check
                // fails instead of throwing.
                ZDS((bb1 ?? "").Split(',').Contains(ownBoss), $"world boss key {ownBoss} is recorded on the character (pt.bosses)");
            }

            // An old per-world copy without its notes is read too.
            int ru2 = Runestones.Found, d5 = Dungeons.Cleared;
            // Passing null notes builds the old copy format. check[6] should add one dungeon, and
            // check[4] and check[5] should add two stones.
            WorldKeys.TestPutCopy(p, "9100000003", new[] { check[4], check[5], check[6] }, null);
            yield return null;
            ZDS(Dungeons.Cleared == d5 + 1,
                $"old per-world copy (no notes) is read: dungeons {d5} -> {Dungeons.Cleared} (expected +1)");
            ZDS(Runestones.Found == ru2 + 2 || !Runestones.Ready,
                $"old per-world copy (no notes) is read: stones {ru2} -> {Runestones.Found} (expected +2)");
            // Fewer stone points do not raise the issued craft level points.
            int pc1 = pr.Craft.LevelPoints;
            // Dropping that world removes its two stones, so issued level points may stay or fall
            // but must not rise.
            WorldKeys.TestDropWorld(p, "9100000003");
            yield return null;
            int pc2 = pr.Craft.LevelPoints;
            ZDS(pc2 <= pc1, $"fewer stone points do not raise issued craft level points: {pc1} -> {pc2}");

            // Point budget with the 5.2 storage: each pass allocates 3 nodes on 3 extra
            // bonus points and reloads the character over budget. At the first login
            // under the 5.2 storage the nodes are kept and a later trim in that session
            // cuts nothing; later logins cut over budget as before.
            {
                Progress live = Progress.Get(p);
                int levels = live.SpentPoints;
                int bonus0 = live.BonusPoints;
                // Example: bonus0 10, TotalPoints 40, SpentPoints 35 gives travel0 = 10 - 5 = 5.
                int travel0 = bonus0 - (live.TotalPoints - levels);
                // The true pass runs first and models the first login under the 5.2 storage. The
                // false pass models a later login.
                foreach (bool storeFirst in new[] { true, false })
                {
                    Progress pr2 = Progress.Get(p);
                    // Three extra bonus points pay for the three nodes. They are taken away again
                    // at reload, leaving the character over budget by what was allocated.
                    pr2.BonusPoints = bonus0 + 3;
                    pr2.AfterChange();
                    List<string> added = new List<string>();
                    for (int i = 0; i < 3; i++)
                    {
                        // Takes the first allocatable node in the dictionary's order, skipping
                        // two-step and mastery nodes. If none is found or Allocate fails, fewer
                        // than three are added and the added.Count == 3 checks fail.
                        string free = Tree.Nodes.Keys.FirstOrDefault(n => pr2.CanAllocate(n)
                            && !Progress.TwoStep(Tree.Nodes[n]) && !Tree.Nodes[n].IsMastery);
                        if (free == null || !pr2.Allocate(free)) break;
                        added.Add(free);
                    }
                    pr2.WriteTo();
                    // Overwrites the stored bonus with travel0 after WriteTo, so the reload no
                    // longer sees the extra three points.
                    p.m_customData["pt.bonus"] = travel0.ToString();
                    // The mark is cleared on the first pass and set on the second, which picks
                    // which login is being modelled.
                    Progress.TestStoreMark(p, !storeFirst);
                    // Forget followed by Get rebuilds the progress from the character data just
                    // written.
                    Progress.Forget(p);
                    var prA = Progress.Get(p);
                    // When keys or host settings are not in yet, the mark and cut expectations are
                    // relaxed.
                    bool ready = WorldKeys.Synced && WorldKeys.Restored(p) && ConfigSync.HostConfigKnown;
                    // Zeroing SettleAt before SettleTick keeps the result independent of any
                    // earlier settle time. savedSettle is put back at the end.
                    Progress.SettleAt = 0f;
                    Progress.SettleTick();
                    prA.ApplyBudgetSettings();
                    // Counts how many of the added nodes survived the reload.
                    int keptOver = added.Count(prA.Allocated.Contains);
                    if (storeFirst)
                    {
                        ZDS(added.Count == 3 && keptOver == 3 && prA.StoreMigrating,
                            $"first login under the 5.2 storage keeps {keptOver} of {added.Count} nodes over budget (migrating {prA.StoreMigrating}; expected 3 of 3, True)");
                        ZDS(!ready || Progress.TestHasStoreMark(p),
                            $"the 5.2 storage mark is set once keys and host settings are in (ready {ready}, mark {Progress.TestHasStoreMark(p)})");
                        // TrimToBudget returns how many nodes it cut, and the first 5.2 session
                        // must cut none.
                        int cutMigr = prA.TrimToBudget();
                        ZDS(cutMigr == 0 && added.All(prA.Allocated.Contains),
                            $"any later trim in the first 5.2 session cuts {cutMigr} (expected 0)");
                    }
                    else
                    {
                        ZDS(added.Count == 3 && (!ready || keptOver == 0) && !prA.StoreMigrating,
                            $"later login over budget cuts as before: kept {keptOver} of {added.Count} (ready {ready}; expected 0 when ready)");
                    }
                    // The trim count is reset so the next pass, or later play, starts from zero.
                    prA.TrimmedByBudget = 0;
                }
                // Put the character back as it was before the check.
                p.m_customData.Clear();
                // The saved dictionary copy is written back entry by entry after clearing, so keys
                // added during the checks are removed.
                foreach (KeyValuePair<string, string> kv in saved) p.m_customData[kv.Key] = kv.Value;
                foreach (string k in check) WorldKeys.Remove(k);
                p.m_customData.Clear();
                foreach (KeyValuePair<string, string> kv in saved) p.m_customData[kv.Key] = kv.Value;
                // Rebuilding the progress makes it match the restored data instead of the test
                // state.
                Progress.Forget(p);
                Progress.Get(p);
                Progress.SettleAt = savedSettle;
            }

            Progress.TestMigratingFor = savedMigratingFor;
            Line("  points1025: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());

            // Each failure raises bad and is marked on its line.
            void ZDS(bool ok, string what)
            {
                if (!ok) bad++;
                Line("  " + what + (ok ? "" : "  ! FAIL"));
            }

            // The drained monoliths as this world and the character's copy note them.
            string Noted() => string.Join(", ", WorldKeys.Remembered(p).Where(k => k.StartsWith("pov_mono", StringComparison.Ordinal))
                .Concat(p.m_uniques.Where(k => k != null && k.StartsWith("pt.mono", StringComparison.Ordinal))).ToArray());
        }
    }
}
