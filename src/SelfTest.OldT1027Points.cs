using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Meant to be driven by StartCoroutine, or by another iterator that steps it, since each
        /// yield return null only waits one frame. Results go out through SelfTest.Line and end
        /// with one summary line.
        /// </summary>
        private static IEnumerator T1027PointsStep(Player p)
        {
            // real carries the player and the bad counter that the summary reports as the number
            // of problems.
            SelfTest.TestRun real = new SelfTest.TestRun();
            real.p = p;
            // ErrStart and ErrStop come as a pair. The early exit below also calls ErrStop, so the
            // pair stays balanced on every path out.
            SelfTest.ErrStart();
            real.bad = 0;
            Progress cur = Progress.Current;
            // Without a Progress nothing else can run, so the exit writes its own one-problem
            // summary and stops before any state is touched.
            if (cur == null)
            {
                real.Check(false, "no progress");
                SelfTest.Line("  t1027points: 1 problem(s)");
                SelfTest.Line("  errors: " + SelfTest.ErrStop());
                yield break;
            }
            // These snapshots are taken before the try block so the finally block can always
            // restore them. kills is null when there is no Game instance or profile, and the
            // kill-record phase then fails with a single check instead of running.
            var savedCustom = new Dictionary<string, string>(real.p.m_customData);
            var savedUniques = new HashSet<string>(real.p.m_uniques);
            var pp = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            var kills = pp != null ? pp.m_playerStats?.m_enemyStats : null;
            var savedKills = kills != null ? new Dictionary<string, float>(kills) : null;
            var pos0 = real.p.transform.position;
            bool moved = false;
            try
            {
                {
                    // Picks the first gate that has at least one neighbour other than root which
                    // is not itself a gate and can be expanded. Such a gate gives the
                    // breadth-first walk below somewhere to go.
                    string gate = System.Linq.Enumerable.FirstOrDefault(Tree.Gates, g => Tree.Nodes.TryGetValue(g, out Node gn) && System.Linq.Enumerable.Any(Tree.Around(gn), l => l != "root" && !Tree.IsGate(l) && TreeTraversal.CanExpand(l)));
                    var build = new BuildCode.Build();
                    if (gate != null)
                    {
                        // Marking root and the gate as seen keeps the walk from adding them or
                        // going back through them. Only non-gate, expandable nodes join the build,
                        // and the walk stops at 8. For example, gate G with neighbours A and B,
                        // where A leads on to C, yields A, B, C and so on until 8 are collected.
                        var seenR = new HashSet<string> { "root", gate };
                        var queueR = new Queue<string>();
                        queueR.Enqueue(gate);
                        while (queueR.Count > 0 && build.Nodes.Count < 8)
                        {
                            var r = queueR.Dequeue();
                            foreach (var n in Tree.Around(Tree.Nodes[r]))
                            {
                                if (build.Nodes.Count < 8 && seenR.Add(n) && !Tree.IsGate(n) && Tree.Nodes.ContainsKey(n) && TreeTraversal.CanExpand(n))
                                {
                                    build.Nodes.Add(n);
                                    queueR.Enqueue(n);
                                }
                            }
                        }
                    }
                    var s = BuildCode.Check(build);
                    // If no gate qualified, build is empty and this check fails instead of letting
                    // an empty build pass as not outdated.
                    real.Check(build.Nodes.Count > 0 && !s.Outdated, $"t1884: a connected build past a free start ({build.Nodes.Count} nodes, free starts {Tree.FreeGates}) is not outdated: removed {s.Removed.Count}, changed {s.Changed.Count}, cut off {s.CutOff.Count}");
                    // A count of one is treated as having no nodes, which matches the Count - 1
                    // shown in the message. A copy of the character's own build is encoded with
                    // BuildCode.Of and read back before being checked.
                    if (cur.Allocated.Count > 1)
                    {
                        bool copied = BuildCode.TryRead(BuildCode.Of(cur, "", ""), out var b, out var e);
                        var s2 = copied ? BuildCode.Check(b) : null;
                        // A cut-off node is tolerated only when it exists and BallistaKit.Builds
                        // accepts it. Any other cut-off node, and any removed or changed node,
                        // makes the round trip fail.
                        var unsupported = s2 == null ? null : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(s2.CutOff, x => !Tree.Nodes.TryGetValue(x, out Node n) || !BallistaKit.Builds(n)));
                        real.Check(copied && s2.Removed.Count == 0 && s2.Changed.Count == 0 && unsupported.Count == 0, $"t1884: this character's own build ({cur.Allocated.Count - 1} nodes) copied now is not outdated: read {copied} {e}, cut off {s2?.CutOff.Count} [{(s2 == null ? "" : string.Join(" ", System.Linq.Enumerable.Take(s2.CutOff, 6).Select(x => x + ":" + (Tree.Nodes.TryGetValue(x, out Node n) ? n.Category : "?")).ToArray()))}], removed {s2?.Removed.Count}, changed {s2?.Changed.Count}");
                    }
                    else
                    {
                        SelfTest.Line("  (character has no nodes - own-build round trip skipped)");
                    }
                    // broken copies the valid build and then adds a made-up id, which must be
                    // reported as removed, and a far node, which must be reported as cut off.
                    var broken = new BuildCode.Build();
                    foreach (var n in build.Nodes)
                    {
                        broken.Nodes.Add(n);
                    }
                    broken.Nodes.Add("t1027_no_such_node");
                    // Chooses the node farthest from the origin by Pos.magnitude that is not root,
                    // not a gate and not in the build, and whose neighbours include none of the
                    // build, root or a gate. It can therefore never connect to the build, so Check
                    // should list it under CutOff. If no node qualifies, far is null and the check
                    // fails.
                    var far = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.Where(Tree.Nodes.Values, n => n.Id != "root" && !Tree.IsGate(n.Id) && !build.Nodes.Contains(n.Id) && !System.Linq.Enumerable.Any(Tree.Around(n), l => build.Nodes.Contains(l) || l == "root" || Tree.IsGate(l))), n => n.Pos.magnitude));
                    if (far != null)
                    {
                        broken.Nodes.Add(far.Id);
                    }
                    var brokenCheck = BuildCode.Check(broken);
                    real.Check(brokenCheck.Removed.Contains("t1027_no_such_node") && far != null && brokenCheck.CutOff.Contains(far.Id) && brokenCheck.Outdated, "t1884: a broken build still reports: removed [" + string.Join(",", brokenCheck.Removed) + "], cut off [" + string.Join(",", brokenCheck.CutOff) + "] (expected the missing node and " + (far != null ? far.Id : null) + ")");
                }
                yield return null;
                if (kills == null)
                {
                    real.Check(false, "boss kill record: no player profile stats");
                }
                else
                {
                    // Each entry pairs the unlock key "defeated_<Key>" with the title used as the
                    // kill-stats name. Mist Mother is added after the monolith bosses.
                    var bosses = new List<System.ValueTuple<string, string>>();
                    foreach (var def in MonolithBoss.All)
                    {
                        bosses.Add(new System.ValueTuple<string, string>("defeated_" + def.Key, def.Title));
                    }
                    bosses.Add(new System.ValueTuple<string, string>("defeated_mistmother", MistMother.Title));
                    real.p.m_customData.TryGetValue("pt.bosses", out string listBefore);
                    // Strips this test's boss keys out of the comma list and keeps every other
                    // entry. Entries are trimmed and empty ones dropped, so " defeated_x, other,"
                    // becomes "other" when defeated_x belongs to one of these bosses.
                    var keep = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select((listBefore ?? "").Split(','), s2 => s2.Trim()), s2 => s2.Length > 0 && !System.Linq.Enumerable.Any(bosses, b => b.Item1 == s2)));
                    real.p.m_customData["pt.bosses"] = string.Join(",", keep);
                    foreach (var b in bosses)
                    {
                        // Clears every trace that could already credit these bosses: the
                        // final-phase unique key, the plain unique key and the kill count under
                        // the title.
                        real.p.m_uniques.Remove(BossPhases.FinalKey(b.Item1));
                        real.p.m_uniques.Remove(b.Item1);
                        kills.Remove(b.Item2);
                    }
                    // Kill counts are also stored under the roster Name and Ru, so those entries
                    // are removed too; a leftover count under either would otherwise credit a boss
                    // during the recovery pass.
                    foreach (var def in MonolithBoss.All)
                    {
                        kills.Remove(def.Roster.Name);
                        kills.Remove(def.Roster.Ru);
                    }
                    kills.Remove(BossRoster.MistMother.Name);
                    kills.Remove(BossRoster.MistMother.Ru);
                    bool found = System.Linq.Enumerable.All(bosses, b => System.Array.IndexOf(Dungeons.BossKeysForTest, b.Item1) >= 0);
                    real.Check(found, "Rungard, Morgrim and Mist Mother are in the boss list (Boss keys): " + string.Join(",", Dungeons.BossKeysForTest));
                    int slainBefore = Dungeons.BossesSlain;
                    // Removing pt.bosses.killrec re-arms the one-time recovery, which the check
                    // further down expects to set this marker. The boar kill is added on top of
                    // any real count and must credit nothing.
                    real.p.m_customData.Remove("pt.bosses.killrec");
                    kills["$enemy_boar"] = (kills.TryGetValue("$enemy_boar", out float wrong) ? wrong : 0f) + 1f;
                    Dungeons.KillRecordPass(real.p, 0);
                    real.Check(Dungeons.BossesSlain == slainBefore, $"a non-boss kill credits nothing: {slainBefore} -> {Dungeons.BossesSlain}");
                    // The marker is removed again because the pass above may already have set it,
                    // and the Reconcile check needs the recovery still pending.
                    real.p.m_customData.Remove("pt.bosses.killrec");
                    // The test expects Reconcile only to queue the pass, with nothing credited
                    // yet. CancelKillRecordForTest drops the queued pass so it cannot fire later
                    // in the middle of another phase.
                    Dungeons.Reconcile(real.p);
                    bool pending = Dungeons.KillRecordPendingForTest;
                    Dungeons.CancelKillRecordForTest();
                    real.Check(Dungeons.BossesSlain == slainBefore && pending, $"spawn (Reconcile) defers the kill-record pass until the host's settings are in: {slainBefore} -> {Dungeons.BossesSlain}, pending {pending}");
                    // With a kill count of 1 for each title and the marker cleared, a mode-0 pass
                    // must credit all bosses at once, raising BossesSlain by bosses.Count and
                    // setting the marker.
                    foreach (System.ValueTuple<string, string> b2 in bosses)
                    {
                        kills[b2.Item2] = 1f;
                    }
                    Dungeons.KillRecordPass(real.p, 0);
                    int slainAfter = Dungeons.BossesSlain;
                    real.Check(slainAfter == slainBefore + bosses.Count && System.Linq.Enumerable.All(bosses, real.Slain) && real.p.m_customData.ContainsKey("pt.bosses.killrec"), $"one-time recovery credits the three even in mode 0: slain {slainBefore} -> {slainAfter} (expected +{bosses.Count}), marker {real.p.m_customData.ContainsKey("pt.bosses.killrec")}; {string.Join(" ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(bosses, real.SlainText)))}");
                    // Two more mode-2 passes must change nothing. Each key must also appear
                    // exactly once in pt.bosses. That split does not trim, so the keys have to be
                    // written without padding.
                    Dungeons.KillRecordPass(real.p, 2);
                    Dungeons.KillRecordPass(real.p, 2);
                    real.p.m_customData.TryGetValue("pt.bosses", out string listAfter);
                    real.Check(Dungeons.BossesSlain == slainAfter && System.Linq.Enumerable.All(bosses, b => System.Linq.Enumerable.Count((listAfter ?? "").Split(','), s2 => s2 == b.Item1) == 1), $"idempotent: slain {Dungeons.BossesSlain} (expected {slainAfter}), each key once in pt.bosses: {listAfter}");
                    // Deleting the kill records and then running a pass and Reconcile must not
                    // take back credit already given.
                    foreach (System.ValueTuple<string, string> b in bosses)
                    {
                        kills.Remove(b.Item2);
                    }
                    Dungeons.KillRecordPass(real.p, 2);
                    Dungeons.Reconcile(real.p);
                    Dungeons.CancelKillRecordForTest();
                    real.Check(Dungeons.BossesSlain == slainAfter, $"never removes: kill record gone, slain stays {Dungeons.BossesSlain} (expected {slainAfter})");
                    var def2 = MonolithBoss.Rungard;
                    string key = "defeated_" + def2.Key;
                    real.p.m_customData["pt.bosses"] = SelfTest.AddToList(listAfter, key);
                    // Only the English roster Name gets a kill here. After recovery, modes 0 and 1
                    // must ignore the kill record and only mode 2 may credit it.
                    kills[def2.Roster.Name] = 1f;
                    Dungeons.KillRecordPass(real.p, 0);
                    real.Check(!Dungeons.BossSlain(real.p, key), "after recovery, mode 0: a participant's kill record does not credit on spawn");
                    Dungeons.KillRecordPass(real.p, 1);
                    real.Check(!Dungeons.BossSlain(real.p, key), "after recovery, mode 1: a participant's kill record does not credit on spawn");
                    Dungeons.KillRecordPass(real.p, 2);
                    real.Check(Dungeons.BossSlain(real.p, key), "after recovery, mode 2: the kill record (English title '" + def2.Roster.Name + "') credits " + key);
                    kills.Remove(def2.Roster.Name);
                    var here = real.p.transform.position;
                    float now2 = Time.time;
                    string tg = def2.Title;
                    // With no own hits noted, mode 2 must still credit, with or without a modded
                    // server.
                    Dungeons.ForgetOwnHitsForTest();
                    real.Check(Dungeons.LiveKillCredits(tg, here, now2, 2, true) && Dungeons.LiveKillCredits(tg, here, now2, 2, false), "live, mode 2: taking part credits (with or without a modded server)");
                    // The hit is one second old. Per the checks, mode 0 without a modded server
                    // credits a recent killing blow but not one six seconds old, and with a modded
                    // server modes 0 and 1 credit nothing.
                    Dungeons.NoteOwnHit(tg, here, now2 - 1f);
                    real.Check(!Dungeons.LiveKillCredits(tg, here, now2, 0, true) && !Dungeons.LiveKillCredits(tg, here, now2, 1, true), "live, modded server, mode 0/1: left to the server's award");
                    real.Check(Dungeons.LiveKillCredits(tg, here, now2, 0, false), "live, no modded server, mode 0: our hit 1 s ago was the killing blow - credits");
                    real.Check(!Dungeons.LiveKillCredits(tg, here, now2 + 5f, 0, false), "live, no modded server, mode 0: last own hit 6 s ago - no credit");
                    // A newer hit on a different target replaces the killing blow, so mode 0
                    // fails. Mode 1 still credits the earlier Rungard hit, but only within 50 m
                    // and 30 s, so 60 m away or 41 s later fails.
                    Dungeons.NoteOwnHit("$enemy_some_other_boss", here, now2 - 0.5f);
                    real.Check(!Dungeons.LiveKillCredits(tg, here, now2, 0, false), "live, no modded server, mode 0: our last hit landed on another boss - no credit");
                    real.Check(Dungeons.LiveKillCredits(tg, here, now2, 1, false), "live, no modded server, mode 1: hit it within 30 s, within 50 m - credits");
                    real.Check(!Dungeons.LiveKillCredits(tg, here + new Vector3(60f, 0f, 0f), now2, 1, false), "live, no modded server, mode 1: 60 m away - no credit");
                    real.Check(!Dungeons.LiveKillCredits(tg, here, now2 + 40f, 1, false), "live, no modded server, mode 1: last hit 41 s ago - no credit");
                    real.p.m_customData["pt.bosses"] = SelfTest.AddToList(real.p.m_customData.TryGetValue("pt.bosses", out string now3) ? now3 : "", key);
                    kills[tg] = 1f;
                    // The own hit is noted at the current time, so LiveKill in mode 0 without a
                    // modded server must credit the key straight away. The noted hits are then
                    // cleared so they cannot leak into later checks.
                    Dungeons.NoteOwnHit(tg, here, Time.time);
                    Dungeons.LiveKill(tg, 0, false);
                    real.Check(Dungeons.BossSlain(real.p, key), "live kill on a server without the mod, mode 0, our killing blow: Rungard credited at once");
                    Dungeons.ForgetOwnHitsForTest();
                }
                yield return null;
                // Removes the test dungeon keys first in case an earlier run left them behind,
                // then takes the clear count as the baseline.
                WorldKeys.Remove("pov_dng_91101_-91101");
                WorldKeys.Remove("pov_dng_91102_-91102");
                int clearedBeforeTx = Dungeons.Cleared;
                try
                {
                    // Plays the part of a client on a server without the mod. Each Set is followed
                    // by a frame before the check, and setting the same key twice must count as
                    // only one clear.
                    ProgressAwards.TestAsClient = true;
                    ProgressAwards.TestServerMod = false;
                    WorldKeys.Set("pov_dng_91101_-91101");
                    yield return null;
                    real.Check(WorldKeys.Has("pov_dng_91101_-91101") && Dungeons.Cleared == clearedBeforeTx + 1, $"server without the mod: own dungeon clear recorded locally: has {WorldKeys.Has("pov_dng_91101_-91101")}, cleared {clearedBeforeTx} -> {Dungeons.Cleared}");
                    WorldKeys.Set("pov_dng_91101_-91101");
                    yield return null;
                    real.Check(Dungeons.Cleared == clearedBeforeTx + 1, $"server without the mod: the same clear twice counts once: {Dungeons.Cleared}");
                    // Once the server reports the mod, a client-side Set must not store the key
                    // locally. The finally block clears both switches even if a check throws.
                    ProgressAwards.TestServerMod = true;
                    WorldKeys.Set("pov_dng_91102_-91102");
                    yield return null;
                    real.Check(!WorldKeys.Has("pov_dng_91102_-91102"), $"server with the mod: the client waits for the server's grant (not recorded locally): has {WorldKeys.Has("pov_dng_91102_-91102")}");
                }
                finally
                {
                    ProgressAwards.TestAsClient = false;
                    ProgressAwards.TestServerMod = null;
                }
                WorldKeys.Remove("pov_dng_91101_-91101");
                WorldKeys.Remove("pov_dng_91102_-91102");
                yield return null;
                // After both keys are removed and a frame passes, the clear count must return to
                // the baseline.
                real.Check(Dungeons.Cleared == clearedBeforeTx, $"test clears removed: cleared {Dungeons.Cleared} (expected {clearedBeforeTx})");
                {
                    var zs = ZoneSystem.instance;
                    // Builds an encoded entry holding two old dungeon keys and a plain key, plus
                    // one unencoded rune key, and loads both. The old keys must come back only
                    // under the "pov_old|" prefix, never as live keys, and the plain key must keep
                    // its value "7".
                    string scrambled = WorldKeys.EncodeForTest(new Dictionary<string, string> { { "pov_dng_91301_-91301", "" }, { "pov_dng_91302_-91302", "" }, { "pov_t1027_plainkey", "7" } });
                    var loaded = WorldKeys.TestLoad(zs, new string[] { scrambled, "pov_rune_91303_-91303" });
                    bool mpDrop = loaded.ContainsKey("pov_old|pov_dng_91301_-91301") && loaded.ContainsKey("pov_old|pov_dng_91302_-91302") && loaded.ContainsKey("pov_old|pov_rune_91303_-91303");
                    bool plainDrop = !loaded.ContainsKey("pov_dng_91301_-91301") && !loaded.ContainsKey("pov_dng_91302_-91302") && !loaded.ContainsKey("pov_rune_91303_-91303");
                    real.Check(mpDrop && plainDrop && loaded.TryGetValue("pov_t1027_plainkey", out string plain) && plain == "7", $"t1901: loading a world with old shared records keeps them for the one-time migration (kept {mpDrop}), they do not pay by themselves (live {!plainDrop}), ordinary keys load as before");
                    // Encoding the loaded result and loading it again must keep the old records
                    // under the prefix, so they are still there for the migration after another
                    // save.
                    var reloaded = WorldKeys.TestLoad(zs, new string[] { WorldKeys.EncodeForTest(loaded) });
                    real.Check(reloaded.ContainsKey("pov_old|pov_dng_91301_-91301") && !reloaded.ContainsKey("pov_dng_91301_-91301"), "t1901: the old records survive the next save and load unchanged");
                }
                {
                    // Sets up one case: three old records, the live copies cleared, and
                    // pov_dng_91302 set live again. A later migration should therefore add only
                    // 91301 and the rune stone.
                    WorldKeys.TestPauseOld = true;
                    string oldDoneKey = WorldKeys.OldDoneKeyForTest;
                    foreach (string k in new[] { "pov_dng_91301_-91301", "pov_dng_91302_-91302", "pov_rune_91303_-91303" })
                    {
                        WorldKeys.Remove(k);
                    }
                    real.p.m_customData.Remove(oldDoneKey);
                    WorldKeys.TestPutOld("pov_dng_91301_-91301", "");
                    WorldKeys.TestPutOld("pov_dng_91302_-91302", "");
                    WorldKeys.TestPutOld("pov_rune_91303_-91303", "");
                    WorldKeys.Set("pov_dng_91302_-91302");
                    yield return null;
                    try
                    {
                        // TestForgetMigration comes before every MigrateOld call here, so each
                        // result depends on the mark and TestVisited set just before it. With
                        // TestVisited false the character counts as new: it gets nothing and the
                        // mark must read "new".
                        WorldKeys.TestVisited = false;
                        WorldKeys.TestForgetMigration();
                        int clearedBefore1 = Dungeons.Cleared;
                        int added = WorldKeys.MigrateOld(real.p);
                        yield return null;
                        real.Check(added == 0 && Dungeons.Cleared == clearedBefore1 && real.p.m_customData.TryGetValue(oldDoneKey, out string mark) && mark == "new", $"t1901: a character new to this world gets nothing and is marked: added {added}, cleared {clearedBefore1} -> {Dungeons.Cleared}, mark '{(real.p.m_customData.TryGetValue(oldDoneKey, out string p2) ? p2 : "")}'");
                        // With the mark present, MigrateOld must return -1 even though TestVisited
                        // now says the character was here.
                        WorldKeys.TestVisited = true;
                        WorldKeys.TestForgetMigration();
                        real.Check(WorldKeys.MigrateOld(real.p) == -1, "t1901: once marked, the migration does not run again even if evidence appears later");
                        // Once the mark is removed, a visited character gets 2 records back: 91301
                        // and the rune stone, while 91302 is already live. Only 91301 raises
                        // Cleared, so the expected gain is +1.
                        real.p.m_customData.Remove(oldDoneKey);
                        WorldKeys.TestForgetMigration();
                        int clearedBefore2 = Dungeons.Cleared;
                        int added2 = WorldKeys.MigrateOld(real.p);
                        yield return null;
                        real.Check(added2 == 2 && WorldKeys.Has("pov_dng_91301_-91301") && WorldKeys.Has("pov_dng_91302_-91302") && WorldKeys.Has("pov_rune_91303_-91303") && Dungeons.Cleared == clearedBefore2 + 1, $"t1901: a character that had been here gets the old records once: added {added2} (expected 2: o1 and the stone, o2 already held), cleared {clearedBefore2} -> {Dungeons.Cleared} (expected +1)");
                        // A third run must return -1 and leave Cleared alone. The mark written by
                        // the credited run must start with "credited".
                        real.p.m_customData.TryGetValue(oldDoneKey, out string markAfter);
                        WorldKeys.TestForgetMigration();
                        int third = WorldKeys.MigrateOld(real.p);
                        yield return null;
                        real.Check(third == -1 && Dungeons.Cleared == clearedBefore2 + 1 && (markAfter ?? "").StartsWith("credited"), $"t1901: idempotent: second run {third}, cleared {Dungeons.Cleared}, mark '{markAfter}'");
                        real.Check(!oldDoneKey.StartsWith("pt."), "t1901: the migration mark survives a full reset (not a pt.* record): " + oldDoneKey);
                        // Sets TestVisited to null so only real evidence counts. The check
                        // requires the character's pt.wk record for this world to exist before
                        // TestNoteSpawn. With 91301 removed again, the run must add exactly 1.
                        WorldKeys.TestVisited = null;
                        bool wasHereRecord = real.p.m_customData.ContainsKey("pt.wk." + WorldKeys.HereForTest);
                        WorldKeys.TestNoteSpawn(real.p);
                        WorldKeys.Remove("pov_dng_91301_-91301");
                        real.p.m_customData.Remove(oldDoneKey);
                        WorldKeys.TestForgetMigration();
                        int again = WorldKeys.MigrateOld(real.p);
                        yield return null;
                        real.Check(wasHereRecord && again == 1 && WorldKeys.Has("pov_dng_91301_-91301"), $"t1901: real evidence (the character's record of this world at spawn, or the profile's data of this world) counts as having been here: record {wasHereRecord}, added {again} (expected 1)");
                    }
                    finally
                    {
                        // Clears the migration switches and the old-record store whatever happens
                        // above. The live test keys and the mark are then removed outside the try
                        // block.
                        WorldKeys.TestVisited = null;
                        WorldKeys.TestForgetMigration();
                        WorldKeys.TestDropOld();
                        WorldKeys.TestPauseOld = false;
                    }
                    foreach (string k in new[] { "pov_dng_91301_-91301", "pov_dng_91302_-91302", "pov_rune_91303_-91303" })
                    {
                        WorldKeys.Remove(k);
                    }
                    real.p.m_customData.Remove(oldDoneKey);
                }
                yield return null;
                // Seeds the records the respec must keep, makes sure a path is chosen, and adds 4
                // bonus points. It then allocates up to 4 nodes, each time taking the first key
                // pick.CanTake accepts, and stops at the first failure. The later check needs at
                // least one spent point.
                SelfTest.NodePick pick = new SelfTest.NodePick();
                pick.cur = Progress.Current;
                real.SeedRecords();
                pick.cur.AfterChange();
                if (TreePaths.Chosen == null)
                {
                    TreePaths.Choose(TreePaths.All[0]);
                }
                pick.cur.BonusPoints += 4;
                pick.cur.AfterChange();
                for (int i = 0; i < 4; i++)
                {
                    string next = System.Linq.Enumerable.FirstOrDefault(Tree.Nodes.Keys, pick.CanTake);
                    if (next == null || !pick.cur.Allocate(next))
                    {
                        break;
                    }
                }
                yield return null;
                Inventory inv = real.p.GetInventory();
                // Empties the inventory only when no slot is free. Coins are then topped up to at
                // least 500, so 120 coins becomes 500 after adding 380.
                if (!inv.HaveEmptySlot())
                {
                    inv.RemoveAll();
                }
                int coinsBefore = inv.CountItems("$item_coins", -1, true);
                if (coinsBefore < 500)
                {
                    inv.AddItem("Coins", 500 - coinsBefore, 1, 0, 0L, "", false, false);
                }
                int coinsAfterTopUp = inv.CountItems("$item_coins", -1, true);
                var lastKeys = real.Records();
                int spentBefore = pick.cur.SpentPoints;
                int totalBefore = pick.cur.TotalPoints;
                int bonusBefore = pick.cur.BonusPoints;
                int levelBefore = pick.cur.Level;
                int bossesBefore = Dungeons.BossesSlain;
                int clearedBefore = Dungeons.Cleared;
                // pt.sub.active is taken out while the altar is used and put back afterwards only
                // if it was there before.
                real.p.m_customData.TryGetValue("pt.sub.active", out string subBefore);
                real.p.m_customData.Remove("pt.sub.active");
                // A bare GameObject carrying an Altar component acts as the witness. Interact is
                // the paid respec, and the object is destroyed straight after use.
                GameObject witnessObj = new GameObject("PT_OathWitness_Test");
                PathAltar.Altar witness = witnessObj.AddComponent<PathAltar.Altar>();
                bool payOk = witness.Interact(real.p, false, false);
                Object.Destroy(witnessObj);
                if (subBefore != null)
                {
                    real.p.m_customData["pt.sub.active"] = subBefore;
                }
                yield return null;
                Progress curAfter = Progress.Current;
                string recordsDiff = SelfTest.DiffRecords(lastKeys, real.Records());
                // The records count as kept only if pt.bosses and both seeded pt.wk and pt.wkn
                // entries existed beforehand and DiffRecords finds no change. Otherwise the before
                // state and the diff are printed.
                bool recordsKept = lastKeys.ContainsKey("pt.bosses") && lastKeys.ContainsKey("pt.wk.9102700001") && lastKeys.ContainsKey("pt.wkn.9102700001") && recordsDiff.Length == 0;
                if (!recordsKept)
                {
                    SelfTest.Line("    records before: " + string.Join(" | ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(lastKeys, kv => kv.Key + "=" + kv.Value))) + "\n    diff: " + recordsDiff);
                }
                real.Check(payOk && inv.CountItems("$item_coins", -1, true) == coinsAfterTopUp - 500, $"500g respec: the witness takes {500} coins ({coinsAfterTopUp} -> {inv.CountItems("$item_coins", -1, true)})");
                // After the respec only one entry may remain allocated, with nothing spent and
                // every point available. Total, bonus and level must be unchanged, as must the
                // boss and dungeon counts, which need at least 2 bosses and 1 clear to mean
                // anything.
                real.Check(curAfter.Allocated.Count == 1 && curAfter.SpentPoints == 0 && curAfter.AvailablePoints == curAfter.TotalPoints && spentBefore > 0, $"500g respec returns every spent point: spent {spentBefore} -> {curAfter.SpentPoints}, available {curAfter.AvailablePoints} of {curAfter.TotalPoints}");
                real.Check(curAfter.TotalPoints == totalBefore && curAfter.BonusPoints == bonusBefore && curAfter.Level == levelBefore, $"500g respec keeps every earned point: total {totalBefore} -> {curAfter.TotalPoints}, bonus {bonusBefore} -> {curAfter.BonusPoints}, level {levelBefore} -> {curAfter.Level}");
                real.Check(recordsKept && Dungeons.BossesSlain == bossesBefore && Dungeons.Cleared == clearedBefore && clearedBefore >= 1 && !(bossesBefore < 2), $"500g respec keeps pt.bosses / pt.wk.* / pt.wkn.* (kept {recordsKept}): bosses {bossesBefore} -> {Dungeons.BossesSlain}, dungeons {clearedBefore} -> {Dungeons.Cleared}");
                // Moves the coin count back to coinsBefore. For example, 120 coins topped up to
                // 500 and then charged 500 leaves 0, a difference of -120, so 120 coins are added
                // back.
                int flasksDelta = inv.CountItems("$item_coins", -1, true) - coinsBefore;
                if (flasksDelta > 0)
                {
                    inv.RemoveItem("$item_coins", flasksDelta, -1, true);
                }
                else if (flasksDelta < 0)
                {
                    inv.AddItem("Coins", -flasksDelta, 1, 0, 0L, "", false, false);
                }
                yield return null;
                // Reseeds the records, marks the recovery as done, gives Rungard and Morgrim
                // final-phase keys, and sets Rungard's kill count to 2. The reset then has to wipe
                // what depends on these.
                real.SeedRecords();
                real.p.m_customData["pt.bosses.killrec"] = "1";
                MonolithBoss.Def killDef = MonolithBoss.Rungard;
                string killKey = "defeated_" + killDef.Key;
                MonolithBoss.Def moreDef = MonolithBoss.Morgrim;
                string moreKey = "defeated_" + moreDef.Key;
                real.p.AddUniqueKey(BossPhases.FinalKey(killKey));
                real.p.AddUniqueKey(BossPhases.FinalKey(moreKey));
                if (kills != null)
                {
                    kills[killDef.Title] = 2f;
                }
                int levelBeforeReset = Progress.Current.Level;
                // ResetAll returns a text that is only shown in the message. Success means level 1
                // and no pt.bosses, pt.wk.* or pt.wkn.* entries left.
                string reset = Progress.Current.ResetAll();
                bool resetOk = Progress.Current != null && Progress.Current.Level == 1;
                bool recordsWiped = !real.p.m_customData.ContainsKey("pt.bosses") && !System.Linq.Enumerable.Any(real.p.m_customData.Keys, k => k.StartsWith("pt.wk.") || k.StartsWith("pt.wkn."));
                real.Check(resetOk && recordsWiped, $"full reset wipes pt.bosses / pt.wk.* / pt.wkn.* (wiped {recordsWiped}); level {levelBeforeReset} -> {Progress.Current?.Level} ({reset})");
                real.Check(real.p.m_customData.ContainsKey("pt.bosses.killrec"), "full reset marks the one-time kill-record recovery as done");
                // The game's unique keys must survive the reset, but neither AfterChange nor
                // Reconcile may turn them back into slain bosses, and pt.bosses must stay empty.
                bool keysKept = real.p.HaveUniqueKey(BossPhases.FinalKey(killKey)) && real.p.HaveUniqueKey(BossPhases.FinalKey(moreKey));
                Progress.Current.AfterChange();
                int slainNow1 = Dungeons.BossesSlain;
                Dungeons.Reconcile(real.p);
                Dungeons.CancelKillRecordForTest();
                real.p.m_customData.TryGetValue("pt.bosses", out string listNow);
                real.Check(keysKept && !Dungeons.BossSlain(real.p, killKey) && !Dungeons.BossSlain(real.p, moreKey) && string.IsNullOrEmpty(listNow), $"full reset: the game's own boss keys stay (kept {keysKept}) but no longer count - after AfterChange, BossesSlain and Reconcile pt.bosses is '{listNow}', {killKey} {Dungeons.BossSlain(real.p, killKey)}, {moreKey} {Dungeons.BossSlain(real.p, moreKey)}");
                // The unchanged count of 2 must not credit Rungard, while RecordBoss, the live
                // path, must credit Morgrim. Raising the count to 3 is a new kill and must credit.
                Dungeons.KillRecordPass(real.p, 2);
                real.Check(!Dungeons.BossSlain(real.p, killKey), "after a full reset, kills from before it do not come back (mode 2 pass)");
                Dungeons.RecordBoss(real.p, moreKey);
                real.Check(Dungeons.BossSlain(real.p, moreKey), "after a full reset, a new live victory over a boss whose key is still held counts (RecordBoss)");
                if (kills != null)
                {
                    kills[killDef.Title] = 3f;
                    Dungeons.KillRecordPass(real.p, 2);
                    real.Check(Dungeons.BossSlain(real.p, killKey), "after a full reset, a new kill counts (mode 2 pass)");
                }
                yield return null;
                // StartForTest gives the position of the start stones. If the ground at the probe
                // point is not available, the player is teleported nearby. The loop then waits up
                // to 30 real seconds for the teleport to finish and the ground to report a height,
                // and moved makes the finally block send the player back.
                PathAltar.ResetStandInForTest();
                if (!PathAltar.StartForTest(out Vector3 at))
                {
                    real.Check(false, "oath witness: start stones not found");
                }
                else
                {
                    ZoneSystem zs2 = ZoneSystem.instance;
                    float g;
                    if (!zs2.GetGroundHeight(at + new Vector3(3.6f, 0f, 5.4f), out g))
                    {
                        real.p.TeleportTo(at + new Vector3(-6f, 2f, -6f), real.p.transform.rotation, true);
                        moved = true;
                        float limit = Time.realtimeSinceStartup + 30f;
                        while (Time.realtimeSinceStartup < limit)
                        {
                            if (!real.p.IsTeleporting() && zs2.GetGroundHeight(at + new Vector3(3.6f, 0f, 5.4f), out g))
                            {
                                break;
                            }
                            yield return null;
                        }
                    }
                    // Time is passed in explicitly from a fixed base of 1000, so each step's
                    // timing depends on these values and not on Time.time.
                    float t = 1000f;
                    PathAltar.StandInStep(at, true, false, t);
                    real.Check(PathAltar.StandInForTest == null, "host / single player: no local stand-in (the world's own witness is used)");
                    PathAltar.StandInStep(at, false, false, t);
                    real.Check(PathAltar.StandInForTest == null, "client, no networked witness: waits before placing its own");
                    PathAltar.StandInStep(at, false, false, t + 16f);
                    GameObject standIn = PathAltar.StandInForTest;
                    real.Check(standIn != null && standIn.GetComponent<PathAltar.Altar>() != null && standIn.GetComponent<ZNetView>() == null && Utils.DistanceXZ(standIn.transform.position, at) < 10f, $"client, no networked witness after 15 s: a local witness stands (exists {standIn != null}, altar {standIn?.GetComponent<PathAltar.Altar>() != null}, no net view {standIn != null && standIn.GetComponent<ZNetView>() == null}, {(standIn != null ? Utils.DistanceXZ(standIn.transform.position, at).ToString("0.0") : "-")} m from the start)");
                    yield return null;
                    string hover = standIn != null ? standIn.GetComponent<PathAltar.Altar>().GetHoverText() : "";
                    real.Check(hover.Length > 0, "local witness answers hover: " + hover.Replace("\n", " | "));
                    // A later step must keep the same object rather than make a new one. Once a
                    // networked witness is reported, the local one must be gone.
                    PathAltar.StandInStep(at, false, false, t + 17f);
                    real.Check(PathAltar.StandInForTest == standIn, "it stays while no networked one is there (one witness, not a new one every step)");
                    PathAltar.StandInStep(at, false, true, t + 18f);
                    real.Check(PathAltar.StandInForTest == null, "a networked witness arrived: the local one is removed");
                    PathAltar.StandInStep(at, false, false, t + 19f);
                    // A step 200 m from the start stones must leave no local witness.
                    PathAltar.StandInStep(at + new Vector3(200f, 0f, 0f), false, false, t + 40f);
                    real.Check(PathAltar.StandInForTest == null, "far from the start stones: no local witness");
                }
                PathAltar.ResetStandInForTest();
            }
            finally
            {
                // Undoes every test switch, then rebuilds custom data, unique keys and kill stats
                // from the snapshots. savedKills is non-null whenever kills is. Progress is
                // dropped and fetched again so it is rebuilt from the restored data.
                ProgressAwards.TestAsClient = false;
                ProgressAwards.TestServerMod = null;
                Dungeons.CancelKillRecordForTest();
                Dungeons.ForgetOwnHitsForTest();
                WorldKeys.TestVisited = null;
                WorldKeys.TestDropOld();
                WorldKeys.TestForgetMigration();
                WorldKeys.TestPauseOld = false;
                PathAltar.ResetStandInForTest();
                real.p.m_customData.Clear();
                foreach (var kv in savedCustom)
                {
                    real.p.m_customData[kv.Key] = kv.Value;
                }
                real.p.m_uniques.Clear();
                real.p.m_uniques.UnionWith(savedUniques);
                if (kills != null)
                {
                    kills.Clear();
                    foreach (var kv in savedKills)
                    {
                        kills[kv.Key] = kv.Value;
                    }
                }
                Progress.Forget(real.p);
                Progress.Get(real.p)?.AfterChange();
                if (moved)
                {
                    real.p.TeleportTo(pos0, real.p.transform.rotation, true);
                }
            }
            // The summary is "OK" only when bad is zero. The error text gathered since ErrStart
            // follows on its own line.
            SelfTest.Line("  t1027points: " + (real.bad == 0 ? "OK" : real.bad.ToString() + " problem(s)"));
            SelfTest.Line("  errors: " + SelfTest.ErrStop());
            yield break;
        }
    }
}
