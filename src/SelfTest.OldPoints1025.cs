/*
 * Runs a self-test of how tree points and progress counts carry across worlds, written as an
 * enumerator whose MoveNext advances one numbered step per call. Each step returns true with
 * Current left null so the driver can resume later, and the final step returns false after
 * printing a summary. The step number lives in acmm, acmo (a jq) holds the player and the problem
 * counter that pox feeds, and the other fields carry snapshots from one step to the next. Step 0
 * clears the test keys and worlds, step 1 saves baselines and adds a copy for world A, steps 2 to
 * 9 check counts after key changes, and step 10 checks budget trimming and restores the saved
 * data. The byu enumerator keeps its own step field and drops its references on Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class byq : IEnumerator<object>, IDisposable, IEnumerator
        {
            bool IEnumerator.MoveNext()
            {
                // Each case first sets acmm to -1, so if a step throws, a later MoveNext lands in
                // default and returns false instead of repeating the step.
                switch (acmm)
                {
                    case 0:
                    {
                        acmm = -1;
                        acmo = new jq();
                        acmo.p = p;
                        ErrStart();
                        acmo.bad = 0;
                        acmp = Progress.Current;
                        // Without a current Progress nothing can be measured, so the run records
                        // one problem, prints its summary and ends at once.
                        if (acmp == null)
                        {
                            acmo.pox(false, "no progress");
                            Line("  points1025: 1 problem(s)");
                            Line("  errors: " + ErrStop());
                            return false;
                        }
                        // These are the test keys used by later steps; removing them from the
                        // world here, and again at the end, lets the counts start without them.
                        acmq = new[]
                        {
                            "pov_dng_91001_-91001", "pov_dngk_91001_-91001", "pov_rune_91002_-91002",
                            "pov_mono_drained_91003_-91003", "pov_rune_91004_-91004", "pov_rune_91005_-91005",
                            "pov_dng_91006_-91006", "pov_dngk_91006_-91006"
                        };
                        foreach (string key in acmq)
                            WorldKeys.Remove(key);
                        // Both test world ids are dropped from the character before the run, so
                        // only copies put by this run are read.
                        WorldKeys.TestDropWorld(acmo.p, "9100000001");
                        WorldKeys.TestDropWorld(acmo.p, "9100000003");
                        // Unique entries under the test monolith prefix are removed, so step 2's
                        // drained-monolith count is not already raised by them.
                        acmo.p.m_uniques.RemoveWhere(k => k != null && k.StartsWith("pt.mono.91003_-91003", StringComparison.Ordinal));
                        acmn = null;
                        // Setting acmm before returning true makes the next MoveNext resume at
                        // case 1.
                        acmm = 1;
                        return true;
                    }
                    case 1:
                    {
                        acmm = -1;
                        // A copy of the character's custom data is kept and written back in step
                        // 10, which undoes the entries the test adds.
                        acmr = new Dictionary<string, string>(acmo.p.m_customData);
                        // SettleAt and TestMigratingFor are saved here because step 10 changes
                        // them and puts these values back.
                        acms = Progress.SettleAt;
                        acmt = Progress.TestMigratingFor;
                        acmu = Dungeons.Cleared;
                        acmv = Runestones.Found;
                        acmw = Monoliths.Count(acmo.p);
                        acmx = Dungeons.BossesSlain;
                        acmy = acmp.TotalPoints;
                        acmz = acmp.Craft.RunePoints;
                        // The poy text is printed next to a fresh one in step 2 only when the
                        // monolith count is off.
                        acna = acmo.poy();
                        // World A's copy holds one dungeon, one generic dungeon key, one rune
                        // stone and one drained monolith, so step 2 expects each counter to rise
                        // by exactly one.
                        WorldKeys.TestPutCopy(acmo.p, "9100000001",
                            new[] { "pov_dng_91001_-91001", "pov_dngk_91001_-91001 dungeon-generic", "pov_rune_91002_-91002", "pov_mono_drained_91003_-91003" },
                            "pov_rune_91002_-91002=1");
                        acmn = null;
                        acmm = 2;
                        return true;
                    }
                    case 2:
                    {
                        acmm = -1;
                        acnb = Dungeons.Cleared;
                        int runesNow = Runestones.Found;
                        int monolithsNow = Monoliths.Count(acmo.p);
                        acnc = acmp.TotalPoints;
                        acmo.pox(acnb == acmu + 1, string.Format("world A's dungeon counts here: cleared {0} -> {1} (expected +1)", acmu, acnb));
                        // The rune check also passes while Runestones is not Ready, since the
                        // count is not expected to move yet.
                        acmo.pox(runesNow == acmv + 1 || !Runestones.Ready, string.Format("world A's rune stone counts here: read {0} -> {1} (expected +1; ready {2})", acmv, runesNow, Runestones.Ready));
                        acmo.pox(monolithsNow == acmw + 1, string.Format("world A's drained monolith counts here: {0} -> {1} (expected +1)", acmw, monolithsNow));
                        if (monolithsNow != acmw + 1)
                        {
                            Line("    before: " + acna);
                            Line("    after:  " + acmo.poy());
                        }
                        // Totals may stay equal or rise but must never fall after another world's
                        // copy is added.
                        acmo.pox(acnc >= acmy, string.Format("tree points with world A: {0} -> {1} (never lower)", acmy, acnc));
                        acmo.pox(acmp.Craft.RunePoints >= acmz, string.Format("craft rune points with world A: {0} -> {1} (never lower)", acmz, acmp.Craft.RunePoints));
                        // Setting the same dungeon key in the current world is expected to count
                        // as a separate dungeon in step 3.
                        WorldKeys.Set("pov_dng_91001_-91001");
                        acmn = null;
                        acmm = 3;
                        return true;
                    }
                    case 3:
                        acmm = -1;
                        acnd = Dungeons.Cleared;
                        // For example, if step 2 ended at 5 cleared, this check needs exactly 6.
                        acmo.pox(acnd == acnb + 1, string.Format("same key in this world is a different dungeon: {0} -> {1} (expected +1)", acnb, acnd));
                        if (acnd != acnb + 1)
                            Line("    dungeons: " + acmo.poz());
                        // The key is set a second time, and step 4 expects the cleared count to
                        // stay unchanged.
                        WorldKeys.Set("pov_dng_91001_-91001");
                        acmn = null;
                        acmm = 4;
                        return true;
                    case 4:
                        acmm = -1;
                        acmo.pox(Dungeons.Cleared == acnd, string.Format("same key twice in one world counts once: {0} (expected {1})", Dungeons.Cleared, acnd));
                        acne = Dungeons.Cleared;
                        // Forgetting the key in this world and dropping the character's copy of it
                        // should lower cleared by exactly one, for example 6 to 5, while world A's
                        // record remains.
                        WorldKeys.TestForget("pov_dng_91001_-91001");
                        WorldKeys.TestDropCopy(acmo.p, "pov_dng_91001_-91001");
                        acmn = null;
                        acmm = 5;
                        return true;
                    case 5:
                    {
                        acmm = -1;
                        acmo.pox(Dungeons.Cleared == acne - 1, string.Format("this world has neither the key nor its record: cleared {0} -> {1} (expected -1: world A's record stays)", acne, Dungeons.Cleared));
                        int pointsNow = acmp.TotalPoints;
                        // Cleared must not fall below step 2's value and points must not fall
                        // below acnc.
                        acmo.pox(Dungeons.Cleared >= acnb && pointsNow >= acnc, string.Format("switching to a world without the keys keeps world A's points: {0} -> {1} (never lower)", acnc, pointsNow));
                        // The key is set again so step 6 can take a baseline before the world
                        // forgets it in the same step.
                        WorldKeys.Set("pov_dng_91001_-91001");
                        acmn = null;
                        acmm = 6;
                        return true;
                    }
                    case 6:
                        acmm = -1;
                        acnf = Dungeons.Cleared;
                        WorldKeys.TestForget("pov_dng_91001_-91001");
                        acmn = null;
                        acmm = 7;
                        return true;
                    case 7:
                        acmm = -1;
                        // Only the world forgot the key, so the character's copy is expected to
                        // keep the count at acnf.
                        acmo.pox(Dungeons.Cleared == acnf, string.Format("the world forgot the key, the character's copy keeps it: {0} -> {1}", acnf, Dungeons.Cleared));
                        WorldKeys.Remove("pov_dng_91001_-91001");
                        acmn = null;
                        acmm = 8;
                        return true;
                    case 8:
                    {
                        acmm = -1;
                        string[] bossKeys = Dungeons.BossKeysForTest;
                        // The first boss key that acmo.ppa accepts is chosen; null means there is
                        // none, and the boss check is skipped.
                        string unslain = bossKeys.FirstOrDefault(acmo.ppa);
                        if (unslain != null)
                        {
                            string bosses;
                            acmo.p.m_customData.TryGetValue("pt.bosses", out bosses);
                            // The key is appended to the comma-separated pt.bosses list, or stored
                            // alone when the list is missing or empty, and BossesSlain is then
                            // expected to be one above step 1's baseline.
                            acmo.p.m_customData["pt.bosses"] = string.IsNullOrEmpty(bosses) ? unslain : bosses + "," + unslain;
                            acmo.pox(Dungeons.BossesSlain == acmx + 1, string.Format("boss slain in another world (pt.bosses) counts here: {0} -> {1} (expected +1)", acmx, Dungeons.BossesSlain));
                        }
                        else
                        {
                            Line("  (every boss already slain - boss check skipped)");
                        }
                        ZoneSystem zs = ZoneSystem.instance;
                        // With no ZoneSystem instance, worldBoss stays null and the global-key
                        // check is skipped.
                        string worldBoss = zs != null ? bossKeys.FirstOrDefault(k => zs.GetGlobalKey(k)) : null;
                        if (worldBoss != null)
                        {
                            // The value is discarded; the getter is read before pt.bosses is
                            // inspected below.
                            _ = Dungeons.BossesSlain;
                            string recorded;
                            acmo.p.m_customData.TryGetValue("pt.bosses", out recorded);
                            // A missing pt.bosses entry is treated as an empty list before it is
                            // split on commas.
                            acmo.pox((recorded ?? "").Split(',').Contains(worldBoss), "world boss key " + worldBoss + " is recorded on the character (pt.bosses)");
                        }
                        // acnf and acne are reused here as new baselines for the copy that has no
                        // notes.
                        acnf = Runestones.Found;
                        acne = Dungeons.Cleared;
                        // The null notes argument stands for a copy with no notes; its two rune
                        // keys and one dungeon key lead step 9 to expect +2 stones and +1 dungeon.
                        WorldKeys.TestPutCopy(acmo.p, "9100000003", new[] { "pov_rune_91004_-91004", "pov_rune_91005_-91005", "pov_dng_91006_-91006" }, null);
                        acmn = null;
                        acmm = 9;
                        return true;
                    }
                    case 9:
                        acmm = -1;
                        acmo.pox(Dungeons.Cleared == acne + 1, string.Format("old per-world copy (no notes) is read: dungeons {0} -> {1} (expected +1)", acne, Dungeons.Cleared));
                        acmo.pox(Runestones.Found == acnf + 2 || !Runestones.Ready, string.Format("old per-world copy (no notes) is read: stones {0} -> {1} (expected +2)", acnf, Runestones.Found));
                        // Level points are saved before world 3's copy is dropped, and step 10
                        // checks that losing its stones does not raise them.
                        acng = acmp.Craft.LevelPoints;
                        WorldKeys.TestDropWorld(acmo.p, "9100000003");
                        acmn = null;
                        acmm = 10;
                        return true;
                    case 10:
                    {
                        acmm = -1;
                        int levelPoints = acmp.Craft.LevelPoints;
                        acmo.pox(levelPoints <= acng, string.Format("fewer stone points do not raise issued craft level points: {0} -> {1}", acng, levelPoints));
                        Progress progress = Progress.Get(acmo.p);
                        int spent = progress.SpentPoints;
                        int bonus = progress.BonusPoints;
                        // baseBonus removes the unspent points from the bonus; for example, bonus
                        // 4, total 20 and spent 18 give 4 - (20 - 18) = 2.
                        int baseBonus = bonus - (progress.TotalPoints - spent);
                        // The first pass acts as a first login under the new storage, and the
                        // second pass acts as a later login.
                        foreach (bool firstLogin in new[] { true, false })
                        {
                            Progress cur = Progress.Get(acmo.p);
                            cur.BonusPoints = bonus + 3;
                            cur.AfterChange();
                            List<string> picked = new List<string>();
                            for (int i = 0; i < 3; i++)
                            {
                                // The first node that can be allocated and is neither two-step nor
                                // mastery is chosen; if none is found or Allocate fails, fewer
                                // than three nodes are picked and the checks below fail.
                                string node = Tree.Nodes.Keys.FirstOrDefault(n => cur.CanAllocate(n) && !Progress.TwoStep(Tree.Nodes[n]) && !Tree.Nodes[n].IsMastery);
                                if (node == null || !cur.Allocate(node))
                                    break;
                                picked.Add(node);
                            }
                            cur.WriteTo();
                            // pt.bonus is overwritten after WriteTo with the smaller base bonus,
                            // so the reloaded character holds the picked nodes without the three
                            // extra bonus points that paid for them.
                            acmo.p.m_customData["pt.bonus"] = baseBonus.ToString();
                            // The store mark is passed as false on the first pass and true on the
                            // second.
                            Progress.TestStoreMark(acmo.p, !firstLogin);
                            // Forgetting the cached Progress makes Get rebuild it from the custom
                            // data written above.
                            Progress.Forget(acmo.p);
                            Progress reloaded = Progress.Get(acmo.p);
                            bool ready = WorldKeys.Synced && WorldKeys.Restored(acmo.p) && ConfigSync.HostConfigKnown;
                            // SettleAt is cleared before SettleTick runs, and the saved value goes
                            // back from acms at the end.
                            Progress.SettleAt = 0f;
                            Progress.SettleTick();
                            reloaded.ApplyBudgetSettings();
                            // kept counts how many picked nodes are still allocated after the
                            // budget settings are applied.
                            int kept = picked.Count(reloaded.Allocated.Contains);
                            if (firstLogin)
                            {
                                acmo.pox(picked.Count == 3 && kept == 3 && reloaded.StoreMigrating, string.Format("first login under the 5.2 storage keeps {0} of {1} nodes over budget (migrating {2}; expected 3 of 3, True)", kept, picked.Count, reloaded.StoreMigrating));
                                // When keys or host settings are not ready, the mark check passes
                                // without a mark.
                                acmo.pox(!ready || Progress.TestHasStoreMark(acmo.p), string.Format("the 5.2 storage mark is set once keys and host settings are in (ready {0}, mark {1})", ready, Progress.TestHasStoreMark(acmo.p)));
                                int trimmed = reloaded.TrimToBudget();
                                acmo.pox(trimmed == 0 && picked.All(reloaded.Allocated.Contains), string.Format("any later trim in the first 5.2 session cuts {0} (expected 0)", trimmed));
                            }
                            else
                            {
                                acmo.pox(picked.Count == 3 && (!ready || kept == 0) && !reloaded.StoreMigrating, string.Format("later login over budget cuts as before: kept {0} of {1} (ready {2}; expected 0 when ready)", kept, picked.Count, ready));
                            }
                            // TrimmedByBudget is reset so the first pass's trim count does not
                            // carry into the second pass.
                            reloaded.TrimmedByBudget = 0;
                        }
                        acmo.p.m_customData.Clear();
                        foreach (KeyValuePair<string, string> entry in acmr)
                            acmo.p.m_customData[entry.Key] = entry.Value;
                        foreach (string key in acmq)
                            WorldKeys.Remove(key);
                        // Custom data is restored a second time after the world keys are removed,
                        // so anything those removals write to it is replaced by the snapshot.
                        acmo.p.m_customData.Clear();
                        foreach (KeyValuePair<string, string> entry in acmr)
                            acmo.p.m_customData[entry.Key] = entry.Value;
                        // Progress is rebuilt from the restored data before the saved settle time
                        // and migration setting are written back.
                        Progress.Forget(acmo.p);
                        Progress.Get(acmo.p);
                        Progress.SettleAt = acms;
                        Progress.TestMigratingFor = acmt;
                        // acmo.bad counts the failed pox checks; zero prints OK.
                        Line("  points1025: " + (acmo.bad == 0 ? "OK" : acmo.bad.ToString() + " problem(s)"));
                        Line("  errors: " + ErrStop());
                        return false;
                    }
                    default:
                        // This case covers a finished run and re-entry after a step threw.
                        return false;
                }
            }

            object IEnumerator<object>.Current
            {
                // Every step sets acmn to null before returning true, so this yields null.
                [DebuggerHidden] get => acmn;
            }

            object IEnumerator.Current
            {
                [DebuggerHidden] get => acmn;
            }

            [DebuggerHidden] void IEnumerator.Reset()
            {
                // Reset is not supported, so a new instance is needed to run again.
                throw new NotSupportedException();
            }
        }
        private sealed partial class byu : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// acnw holds the step number that the constructor sets.
            /// </summary>
            private int acnw;
            private object acnx;
            public Player p;
            private hk acny;
            private int acnz;
            private float acoa;
            private Mod acob;
            private float[] acoc;
            private float[] acod;
            private int acoe;
            private float acof;
            private int acog;
            private int acoh;
            private float acoi;
            private bool acoj;
            private ItemDrop.ItemData acok;

            [DebuggerHidden] public byu(int state)
            {
                acnw = state;
            }

            /// <summary>
            /// Dispose clears the reference fields so they can be collected, and sets the step to
            /// -2.
            /// </summary>
            [DebuggerHidden] void IDisposable.Dispose()
            {
                acny = default(hk);
                acob = default(Mod);
                acoc = null;
                acod = null;
                acok = null;
                acnw = -2;
            }
        }
    }
}
