/*
 * Runs a self-test of skill points, build codes and boss and dungeon records against the live
 * player as a Unity coroutine. It yields a frame between sections so the game can settle. Each
 * section calls the mod's functions directly, sets its test switches, and reports every
 * expectation through the local Check. Check counts failures in bad, which the summary line
 * reports. Custom data, unique keys, kill counts, position and any emptied inventory items are
 * snapshotted first and restored in the outer finally. Sections share the player, the profile's
 * kill dictionary and the current Progress, so their order matters: the respec and reset sections
 * start from records seeded by SeedRecords.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Self-test of points and records, run as a coroutine for the given player. It
    /// calls the mod's own functions, checks what comes out, then puts the character back.
    ///
    /// Rough outline:
    ///   1. build codes: a connected build and this character's own build read back
    ///      not outdated; a build with an unknown id and a cut-off leaf reports both,
    ///   2. boss kill records: a non-boss kill credits nothing, the one-time recovery
    ///      credits every boss once and never removes; live kills credit by mode and
    ///      by whether the server runs the mod,
    ///   3. on a server without the mod an own dungeon clear is recorded once; with
    ///      the mod the client waits for the server,
    ///   4. old shared world records load aside and reach a character that had been
    ///      in the world, once; a character new to the world gets nothing,
    ///   5. the 500-gold respec at the witness returns every spent point and keeps
    ///      earned points and the pt.bosses / pt.wk.* / pt.wkn.* records,
    ///   6. a full reset wipes those records, keeps the game's own boss keys but stops
    ///      them counting, and only later kills count again,
    ///   7. the local stand-in witness near the start stones appears and goes as it should.
    /// </summary>
    static IEnumerator T1027Points(Player p)
    {
        // ErrStart here is paired with ErrStop at the end. The early exit below calls ErrStop
        // itself, so the pair is closed on that path as well.
        ErrStart();
        // Counts failed checks; only the local Check increments it, and the summary reports OK
        // only when it is still zero.
        int bad = 0;
        Progress progress = Progress.Current;
        // Without a current Progress no section can run. The problem is reported and the run ends
        // before any state is touched, so nothing needs restoring.
        if (progress == null) { Check(false, "no progress"); Line("  t1027points: 1 problem(s)"); Line("  errors: " + ErrStop()); yield break; }
        // Copies, not references: the test rewrites custom data and unique keys heavily, and the
        // finally block rebuilds both collections from these copies.
        Dictionary<string, string> before = new Dictionary<string, string>(p.m_customData);
        HashSet<string> uBefore = new HashSet<string>(p.m_uniques);
        PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        // The null-conditional chain yields null if the profile, its first stats entry or its
        // first enemy-stats entry is missing. The boss section then reports a single failure
        // instead of throwing. Later sections write boss titles into this dictionary to stand for
        // kills that the kill-record passes read.
        Dictionary<string, float> kills = prof != null ? prof.m_playerStats?[0]?.m_enemyStats?[0] : null;
        // Snapshot of the kill counts; the finally block clears the live dictionary and refills it
        // from this copy.
        Dictionary<string, float> killsBefore = kills != null ? new Dictionary<string, float>(kills) : null;
        Vector3 homeHere = p.transform.position;
        bool moved = false;
        // A full bag is emptied for the respec; the finally block puts its items back in their cells.
        List<ItemDrop.ItemData> held = new List<ItemDrop.ItemData>();
        // The finally block restores the player's state when any step throws.
        try
        {
            {
                // A connected build grown breadth-first from the first gate that has an
                // expandable neighbour, up to eight nodes.
                string first = Tree.Gates.FirstOrDefault(g =>
                    Tree.Nodes.TryGetValue(g, out Node n)
                    && Tree.Around(n).Any(a => a != "root" && !Tree.IsGate(a)
                                               && TreeTraversal.CanExpand(a)));
                // The build is grown from the first gate's neighbours. The gate itself is never
                // added, so the build starts past a free start.
                BuildCode.Build fresh = new BuildCode.Build();
                if (first != null)
                {
                    // Root and the gate are pre-marked as seen, so the breadth-first walk cannot
                    // add either of them to the build.
                    HashSet<string> seen = new HashSet<string> { "root", first };
                    Queue<string> frontier = new Queue<string>();
                    frontier.Enqueue(first);
                    // Stops at eight nodes or when the frontier empties. A gate with few
                    // expandable neighbours can give a smaller build, and a null first gives an
                    // empty one, which fails the check below.
                    while (frontier.Count > 0 && fresh.Nodes.Count < 8)
                    {
                        string id = frontier.Dequeue();
                        // A neighbour is taken only once and only if it is a real, non-gate node
                        // that TreeTraversal allows to expand. seen.Add runs before the other
                        // tests, so rejected ids are also never revisited.
                        foreach (string nb in Tree.Around(Tree.Nodes[id]))
                            if (fresh.Nodes.Count < 8 && seen.Add(nb)
                                && !Tree.IsGate(nb) && Tree.Nodes.ContainsKey(nb)
                                && TreeTraversal.CanExpand(nb))
                            {
                                fresh.Nodes.Add(nb);
                                frontier.Enqueue(nb);
                            }
                    }
                }
                // A build made only of connected, existing nodes should pass BuildCode.Check with
                // no removed, changed or cut-off entries; the message prints all three counts for
                // diagnosis.
                BuildCode.Fit fit = BuildCode.Check(fresh);
                Check(fresh.Nodes.Count > 0 && !fit.Outdated,
                    string.Format("t1884: a connected build past a free start ({0} nodes, free starts {1}) is not outdated: removed {2}, changed {3}, cut off {4}",
                        fresh.Nodes.Count, Tree.FreeGates, fit.Removed.Count, fit.Changed.Count, fit.CutOff.Count));
                // Allocated holds one entry even when nothing is spent; after a respec its Count
                // is 1. So more than one means the character owns nodes, and the message subtracts
                // that entry.
                if (progress.Allocated.Count > 1)
                {
                    // Round trip: BuildCode.Of encodes the character's current allocation and
                    // TryRead decodes it back. ownProblem carries the reader's complaint when it
                    // fails.
                    bool read = BuildCode.TryRead(BuildCode.Of(progress, "", ""), out BuildCode.Build own, out string ownProblem);
                    BuildCode.Fit ownFit = read ? BuildCode.Check(own) : null;
                    // Cut-off nodes that BallistaKit.Builds accepts are tolerated. Anything else
                    // cut off, or a node id that no longer exists, counts as wrongSide and fails
                    // the check.
                    List<string> wrongSide = ownFit == null ? null
                        : ownFit.CutOff.Where(x => !Tree.Nodes.TryGetValue(x, out Node n) || !BallistaKit.Builds(n)).ToList();
                    Check(read && ownFit.Removed.Count == 0 && ownFit.Changed.Count == 0 && wrongSide.Count == 0,
                        string.Format("t1884: this character's own build ({0} nodes) copied now is not outdated: read {1} {2}, cut off {3} [{4}], removed {5}, changed {6}",
                            progress.Allocated.Count - 1, read, ownProblem, ownFit?.CutOff.Count,
                            ownFit == null ? "" : string.Join(" ", ownFit.CutOff.Take(6)
                                .Select(x => x + ":" + (Tree.Nodes.TryGetValue(x, out Node n) ? n.Category : "?")).ToArray()),
                            ownFit?.Removed.Count, ownFit?.Changed.Count));
                }
                else Line("  (character has no nodes - own-build round trip skipped)");
                // A copy of the connected build plus an id that exists nowhere in the tree, so
                // Check must report it as removed.
                BuildCode.Build broken = new BuildCode.Build();
                foreach (string id in fresh.Nodes) broken.Nodes.Add(id);
                broken.Nodes.Add("t1027_no_such_node");
                // The farthest node that touches neither the connected build, the root nor
                // a gate: it is cut off without dragging another node with it.
                Node far = Tree.Nodes.Values
                    .Where(n => n.Id != "root" && !Tree.IsGate(n.Id) && !fresh.Nodes.Contains(n.Id)
                                && !Tree.Around(n).Any(a => fresh.Nodes.Contains(a) || a == "root" || Tree.IsGate(a)))
                    .OrderByDescending(n => n.Pos.magnitude).FirstOrDefault();
                // If no isolated node exists, far stays null and the check below fails rather than
                // throwing.
                if (far != null) broken.Nodes.Add(far.Id);
                BuildCode.Fit brokenFit = BuildCode.Check(broken);
                // Both defects must be reported, and together they must mark the build outdated.
                Check(brokenFit.Removed.Contains("t1027_no_such_node") && far != null
                    && brokenFit.CutOff.Contains(far.Id) && brokenFit.Outdated,
                    "t1884: a broken build still reports: removed [" + string.Join(",", brokenFit.Removed)
                    + "], cut off [" + string.Join(",", brokenFit.CutOff)
                    + "] (expected the missing node and " + (far != null ? far.Id : null) + ")");
            }
            // Each section ends with a yield so its effects have a frame to settle before the next
            // one reads state.
            yield return null;

            // The boss section depends entirely on the kill dictionary, so a missing one is a
            // single failure.
            if (kills == null)
                Check(false, "boss kill record: no player profile stats");
            else
            {
                string after;
                // Every monolith boss plus the Mist Mother, each as its record key ("defeated_" +
                // Key) and its display title used in kill counts.
                List<(string Key, string Title)> bosses = new List<(string Key, string Title)>();
                foreach (MonolithBoss.Def def in MonolithBoss.All)
                    bosses.Add(("defeated_" + def.Key, def.Title));
                bosses.Add(("defeated_mistmother", MistMother.Title));
                p.m_customData.TryGetValue("pt.bosses", out string recorded);
                // Keeps any other entries already in pt.bosses, trimmed and without blanks, but
                // drops the tested bosses' keys so each starts uncredited.
                string[] others = (recorded ?? "").Split(',').Select(s => s.Trim())
                    .Where(s => s.Length > 0 && !bosses.Any(b => b.Key == s)).ToArray();
                p.m_customData["pt.bosses"] = string.Join(",", others);
                foreach ((string Key, string Title) boss in bosses)
                {
                    // Clears every other source that could credit a tested boss: the final-phase
                    // unique, the plain unique, and kill counts under the title, the English
                    // roster name and the Ru name.
                    p.m_uniques.Remove(BossPhases.FinalKey(boss.Key));
                    p.m_uniques.Remove(boss.Key);
                    kills.Remove(boss.Title);
                }
                foreach (MonolithBoss.Def def in MonolithBoss.All)
                {
                    kills.Remove(def.Roster.Name);
                    kills.Remove(def.Roster.Ru);
                }
                kills.Remove(BossRoster.MistMother.Name);
                kills.Remove(BossRoster.MistMother.Ru);
                // Each tested key must appear in Dungeons.BossKeysForTest, otherwise the crediting
                // checks below would test bosses the mod does not list.
                bool listed = bosses.All(b => Array.IndexOf(Dungeons.BossKeysForTest, b.Key) >= 0);
                Check(listed, "Rungard, Morgrim and Mist Mother are in the boss list (Boss keys): " + string.Join(",", Dungeons.BossKeysForTest));
                int slainBefore = Dungeons.BossesSlain;
                // Removing the marker re-arms the one-time kill-record recovery.
                p.m_customData.Remove("pt.bosses.killrec");
                // A boar kill is added (from 0 if absent) so the pass sees a non-boss entry and
                // must credit nothing.
                kills["$enemy_boar"] = (kills.TryGetValue("$enemy_boar", out float boars) ? boars : 0f) + 1f;
                Dungeons.KillRecordPass(p, 0);
                Check(Dungeons.BossesSlain == slainBefore, string.Format("a non-boss kill credits nothing: {0} -> {1}", slainBefore, Dungeons.BossesSlain));
                // The marker is removed again in case the previous pass set it, so the Reconcile
                // step also starts with recovery armed.
                p.m_customData.Remove("pt.bosses.killrec");
                // Reconcile on spawn should only schedule the kill-record pass. The pending flag
                // is read, then the scheduled pass is cancelled so it cannot fire in the middle of
                // later checks.
                Dungeons.Reconcile(p);
                bool pending = Dungeons.KillRecordPendingForTest;
                Dungeons.CancelKillRecordForTest();
                // The non-short-circuit & evaluates both sides; the count must be unchanged and
                // the pass must have been pending.
                Check(Dungeons.BossesSlain == slainBefore & pending,
                    string.Format("spawn (Reconcile) defers the kill-record pass until the host's settings are in: {0} -> {1}, pending {2}", slainBefore, Dungeons.BossesSlain, pending));
                // One kill for every tested boss under its title, the form the recovery pass
                // reads.
                foreach ((string Key, string Title) boss in bosses)
                    kills[boss.Title] = 1f;
                // With the marker absent this is the one-time recovery. It should credit every
                // boss even in mode 0 and set pt.bosses.killrec, so BossesSlain rises by
                // bosses.Count.
                Dungeons.KillRecordPass(p, 0);
                int slain = Dungeons.BossesSlain;
                Check(slain == slainBefore + bosses.Count && bosses.All(b => Dungeons.BossSlain(p, b.Key))
                    && p.m_customData.ContainsKey("pt.bosses.killrec"),
                    string.Format("one-time recovery credits the three even in mode 0: slain {0} -> {1} (expected +{2}), marker {3}; {4}",
                        slainBefore, slain, bosses.Count, p.m_customData.ContainsKey("pt.bosses.killrec"),
                        string.Join(" ", bosses.Select(b => b.Key + "=" + Dungeons.BossSlain(p, b.Key)).ToArray())));
                // Two more passes in mode 2 on the same kills must not raise the count or write
                // any key into pt.bosses twice.
                Dungeons.KillRecordPass(p, 2);
                Dungeons.KillRecordPass(p, 2);
                p.m_customData.TryGetValue("pt.bosses", out after);
                Check(Dungeons.BossesSlain == slain
                    && bosses.All(b => (after ?? "").Split(',').Count(s => s == b.Key) == 1),
                    string.Format("idempotent: slain {0} (expected {1}), each key once in pt.bosses: {2}", Dungeons.BossesSlain, slain, after));
                // With the kill entries gone, a pass and a Reconcile must keep every credit:
                // records are only ever added by these calls.
                foreach ((string Key, string Title) boss in bosses)
                    kills.Remove(boss.Title);
                Dungeons.KillRecordPass(p, 2);
                Dungeons.Reconcile(p);
                Dungeons.CancelKillRecordForTest();
                Check(Dungeons.BossesSlain == slain, string.Format("never removes: kill record gone, slain stays {0} (expected {1})", Dungeons.BossesSlain, slain));
                MonolithBoss.Def rungard = MonolithBoss.Rungard;
                string rungardKey = "defeated_" + rungard.Key;
                // Rungard's key is taken out of pt.bosses again so the following passes can show
                // whether they credit it. The recovery marker is still set, so these are ordinary
                // passes.
                p.m_customData["pt.bosses"] = WithoutKey(after, rungardKey);
                // The English roster name is used here instead of the title, to check that this
                // form is recognised in mode 2.
                kills[rungard.Roster.Name] = 1f;
                Dungeons.KillRecordPass(p, 0);
                Check(!Dungeons.BossSlain(p, rungardKey), "after recovery, mode 0: a participant's kill record does not credit on spawn");
                Dungeons.KillRecordPass(p, 1);
                Check(!Dungeons.BossSlain(p, rungardKey), "after recovery, mode 1: a participant's kill record does not credit on spawn");
                Dungeons.KillRecordPass(p, 2);
                Check(Dungeons.BossSlain(p, rungardKey), "after recovery, mode 2: the kill record (English title '" + rungard.Roster.Name + "') credits " + rungardKey);
                kills.Remove(rungard.Roster.Name);
                Vector3 at = p.transform.position;
                float t = Time.time;
                string title = rungard.Title;
                // Starts the live-kill checks with no noted own hits.
                Dungeons.ForgetOwnHitsForTest();
                // Mode 2 credits any participant, whether or not the server runs the mod, even
                // with no own hit noted.
                Check(Dungeons.LiveKillCredits(title, at, t, 2, true) && Dungeons.LiveKillCredits(title, at, t, 2, false),
                    "live, mode 2: taking part credits (with or without a modded server)");
                // An own hit one second before t. Every check from here evaluates the kill at time
                // t, or at t + 5 for the stale case.
                Dungeons.NoteOwnHit(title, at, t - 1f);
                // With a modded server, modes 0 and 1 leave the award to the server even though
                // our hit was recent.
                Check(!Dungeons.LiveKillCredits(title, at, t, 0, true) && !Dungeons.LiveKillCredits(title, at, t, 1, true),
                    "live, modded server, mode 0/1: left to the server's award");
                Check(Dungeons.LiveKillCredits(title, at, t, 0, false), "live, no modded server, mode 0: our hit 1 s ago was the killing blow - credits");
                // At t + 5 the same hit is six seconds old, outside the killing-blow window for
                // mode 0.
                Check(!Dungeons.LiveKillCredits(title, at, t + 5f, 0, false), "live, no modded server, mode 0: last own hit 6 s ago - no credit");
                // A hit on a different boss half a second before t becomes the latest own hit, so
                // mode 0 no longer treats our Rungard hit as the killing blow.
                Dungeons.NoteOwnHit("$enemy_some_other_boss", at, t - 0.5f);
                Check(!Dungeons.LiveKillCredits(title, at, t, 0, false), "live, no modded server, mode 0: our last hit landed on another boss - no credit");
                // Mode 1 does not need the last hit; the earlier Rungard hit still counts because
                // it is recent and at the same spot.
                Check(Dungeons.LiveKillCredits(title, at, t, 1, false), "live, no modded server, mode 1: hit it within 30 s, within 50 m - credits");
                Check(!Dungeons.LiveKillCredits(title, at + new Vector3(60f, 0f, 0f), t, 1, false), "live, no modded server, mode 1: 60 m away - no credit");
                Check(!Dungeons.LiveKillCredits(title, at, t + SweepRadius, 1, false), "live, no modded server, mode 1: last hit 41 s ago - no credit");
                // Rungard is removed from pt.bosses once more so the live kill below must credit
                // it itself.
                p.m_customData["pt.bosses"] = WithoutKey(p.m_customData.TryGetValue("pt.bosses", out string current) ? current : "", rungardKey);
                kills[title] = 1f;
                Dungeons.NoteOwnHit(title, at, Time.time);
                // Full live path: a fresh own hit at the current time, then the kill reported in
                // mode 0 on a server without the mod.
                Dungeons.LiveKill(title, 0, false);
                Check(Dungeons.BossSlain(p, rungardKey), "live kill on a server without the mod, mode 0, our killing blow: Rungard credited at once");
                // Leaves no noted hits behind for later sections.
                Dungeons.ForgetOwnHitsForTest();
            }
            yield return null;

            // Removes the test dungeon keys first so the Cleared baseline does not include them.
            WorldKeys.Remove("pov_dng_91101_-91101");
            WorldKeys.Remove("pov_dng_91102_-91102");
            int cleared = Dungeons.Cleared;
            try
            {
                // The test switches make this side act as a client of a server without the mod;
                // the finally block below resets them even if a check throws.
                ProgressAwards.TestAsClient = true;
                ProgressAwards.TestServerMod = false;
                WorldKeys.Set("pov_dng_91101_-91101");
                // The checks run after a frame so the key set has been processed.
                yield return null;
                Check(WorldKeys.Has("pov_dng_91101_-91101") && Dungeons.Cleared == cleared + 1,
                    string.Format("server without the mod: own dungeon clear recorded locally: has {0}, cleared {1} -> {2}",
                        WorldKeys.Has("pov_dng_91101_-91101"), cleared, Dungeons.Cleared));
                // Setting the same key again must not count a second clear.
                WorldKeys.Set("pov_dng_91101_-91101");
                yield return null;
                Check(Dungeons.Cleared == cleared + 1, string.Format("server without the mod: the same clear twice counts once: {0}", Dungeons.Cleared));
                // Now the server runs the mod: a client must not record the clear itself, so the
                // key stays absent.
                ProgressAwards.TestServerMod = true;
                WorldKeys.Set("pov_dng_91102_-91102");
                yield return null;
                Check(!WorldKeys.Has("pov_dng_91102_-91102"),
                    string.Format("server with the mod: the client waits for the server's grant (not recorded locally): has {0}", WorldKeys.Has("pov_dng_91102_-91102")));
            }
            finally
            {
                ProgressAwards.TestAsClient = false;
                // Null appears to be the switch's unset state; it is the value the test leaves
                // behind.
                ProgressAwards.TestServerMod = null;
            }
            WorldKeys.Remove("pov_dng_91101_-91101");
            WorldKeys.Remove("pov_dng_91102_-91102");
            yield return null;

            // After the test keys are removed Cleared must be back at the baseline, so the count
            // follows the dungeon keys held.
            Check(Dungeons.Cleared == cleared, string.Format("test clears removed: cleared {0} (expected {1})", Dungeons.Cleared, cleared));
            ZoneSystem zone = ZoneSystem.instance;
            // An encoded save holding two old dungeon keys and a plain key with value "7".
            // TestLoad also receives a raw rune key as a second entry.
            string encoded = WorldKeys.EncodeForTest(new Dictionary<string, string>
            {
                { "pov_dng_91301_-91301", "" }, { "pov_dng_91302_-91302", "" }, { "pov_t1027_plainkey", "7" }
            });
            Dictionary<string, string> loaded = WorldKeys.TestLoad(zone, new[] { encoded, "pov_rune_91303_-91303" });
            // Old shared records must be kept under the "pov_old|" prefix and must not appear as
            // live keys, or they would pay out by themselves.
            bool keptOld = loaded.ContainsKey("pov_old|pov_dng_91301_-91301") && loaded.ContainsKey("pov_old|pov_dng_91302_-91302")
                           && loaded.ContainsKey("pov_old|pov_rune_91303_-91303");
            bool notPaying = !loaded.ContainsKey("pov_dng_91301_-91301") && !loaded.ContainsKey("pov_dng_91302_-91302")
                             && !loaded.ContainsKey("pov_rune_91303_-91303");
            Check(keptOld & notPaying && loaded.TryGetValue("pov_t1027_plainkey", out string plain) && plain == "7",
                string.Format("t1901: loading a world with old shared records keeps them for the one-time migration (kept {0}), they do not pay by themselves (live {1}), ordinary keys load as before",
                    keptOld, !notPaying));
            // Saving the loaded set and loading it again must keep the prefixed records prefixed
            // and not promote them to live keys.
            Dictionary<string, string> reloaded = WorldKeys.TestLoad(zone, new[] { WorldKeys.EncodeForTest(loaded) });
            Check(reloaded.ContainsKey("pov_old|pov_dng_91301_-91301") && !reloaded.ContainsKey("pov_dng_91301_-91301"),
                "t1901: the old records survive the next save and load unchanged");
            // The live keys, the migration mark and the kept old records are set up by hand. 91302
            // is also held live, so the migration has only two records to add.
            WorldKeys.TestPauseOld = true;
            string oldDone = WorldKeys.OldDoneKeyForTest;
            foreach (string key in new[] { "pov_dng_91301_-91301", "pov_dng_91302_-91302", "pov_rune_91303_-91303" })
                WorldKeys.Remove(key);
            p.m_customData.Remove(oldDone);
            WorldKeys.TestPutOld("pov_dng_91301_-91301", "");
            WorldKeys.TestPutOld("pov_dng_91302_-91302", "");
            WorldKeys.TestPutOld("pov_rune_91303_-91303", "");
            WorldKeys.Set("pov_dng_91302_-91302");
            yield return null;

            try
            {
                // TestVisited false makes the character count as new to this world: nothing may be
                // added and the mark must read "new".
                WorldKeys.TestVisited = false;
                WorldKeys.TestForgetMigration();
                int clearedBefore = Dungeons.Cleared;
                int added = WorldKeys.MigrateOld(p);
                yield return null;
                Check(added == 0 && Dungeons.Cleared == clearedBefore && p.m_customData.TryGetValue(oldDone, out string mark) && mark == "new",
                    string.Format("t1901: a character new to this world gets nothing and is marked: added {0}, cleared {1} -> {2}, mark '{3}'",
                        added, clearedBefore, Dungeons.Cleared, p.m_customData.TryGetValue(oldDone, out string markNow) ? markNow : ""));
                // Even when the world now says the character had been here, an existing mark makes
                // MigrateOld return -1.
                WorldKeys.TestVisited = true;
                WorldKeys.TestForgetMigration();
                Check(WorldKeys.MigrateOld(p) == -1, "t1901: once marked, the migration does not run again even if evidence appears later");
                // With the mark removed and the character counted as visited, the two missing
                // records are added. Only 91301 is a dungeon clear, so Cleared rises by one; the
                // rune record raises the added count but not Cleared.
                p.m_customData.Remove(oldDone);
                WorldKeys.TestForgetMigration();
                int clearedThen = Dungeons.Cleared;
                int addedOld = WorldKeys.MigrateOld(p);
                yield return null;
                Check(addedOld == 2 && WorldKeys.Has("pov_dng_91301_-91301") && WorldKeys.Has("pov_dng_91302_-91302")
                      && WorldKeys.Has("pov_rune_91303_-91303") && Dungeons.Cleared == clearedThen + 1,
                    string.Format("t1901: a character that had been here gets the old records once: added {0} (expected 2: o1 and the stone, o2 already held), cleared {1} -> {2} (expected +1)",
                        addedOld, clearedThen, Dungeons.Cleared));
                // The mark written by the successful run, expected to start with "credited"; a
                // second run must return -1 and change nothing.
                p.m_customData.TryGetValue(oldDone, out string credited);
                WorldKeys.TestForgetMigration();
                int again = WorldKeys.MigrateOld(p);
                yield return null;
                Check(again == -1 && Dungeons.Cleared == clearedThen + 1 && (credited ?? "").StartsWith("credited"),
                    string.Format("t1901: idempotent: second run {0}, cleared {1}, mark '{2}'", again, Dungeons.Cleared, credited));
                // The mark's key must lie outside the pt.* records that a full reset wipes, or a
                // reset would let the migration pay again.
                Check(!oldDone.StartsWith("pt."), "t1901: the migration mark survives a full reset (not a pt.* record): " + oldDone);
                // With the override cleared the migration decides from real evidence. hadRecord is
                // read only for the message.
                WorldKeys.TestVisited = null;
                bool hadRecord = p.m_customData.ContainsKey("pt.wk." + WorldKeys.HereForTest);
                // Notes a spawn: a pt.wk.* or pt.wkn.* record of this world that the character
                // holds now counts as its record at spawn. It writes no record.
                WorldKeys.TestNoteSpawn(p);
                // 91301 is made missing again and the mark removed, so exactly one record can be
                // added on real evidence.
                WorldKeys.Remove("pov_dng_91301_-91301");
                p.m_customData.Remove(oldDone);
                WorldKeys.TestForgetMigration();
                int addedReal = WorldKeys.MigrateOld(p);
                yield return null;
                // Either kind of evidence counts, so a character without a record of this world
                // passes on the profile's data.
                Check(addedReal == 1 && WorldKeys.Has("pov_dng_91301_-91301"),
                    string.Format("t1901: real evidence (the character's record of this world at spawn, or the profile's data of this world) counts as having been here: record {0}, added {1} (expected 1)",
                        hadRecord, addedReal));
            }
            finally
            {
                // Clears both overrides even if a check above threw.
                WorldKeys.TestVisited = null;
                WorldKeys.TestPauseOld = false;
            }
            // Removes every live test key and the migration mark so later sections start without
            // them.
            foreach (string key in new[] { "pov_dng_91301_-91301", "pov_dng_91302_-91302", "pov_rune_91303_-91303" })
                WorldKeys.Remove(key);
            p.m_customData.Remove(oldDone);
            yield return null;

            {
                // Respec section: seed records, spend points, pay the witness, then compare before
                // and after.
                Progress cur = Progress.Current;
                SeedRecords();
                cur.AfterChange();
                // Ensures a path is chosen before nodes are allocated, taking the first in
                // TreePaths.All when none is.
                if (TreePaths.Chosen == null)
                    TreePaths.Choose(TreePaths.All[0]);
                // Four bonus points pay for up to four allocations below; AfterChange makes
                // Progress take the new total into account.
                cur.BonusPoints += 4;
                cur.AfterChange();
                // Each step takes the first unallocated, non-gate node next to an allocated one.
                // The loop stops early when none is found or Allocate refuses, so spent may be
                // below four.
                for (int step = 0; step < 4; step++)
                {
                    string next = Tree.Nodes.Keys.FirstOrDefault(nodeId =>
                        !cur.Allocated.Contains(nodeId) && !Tree.IsGate(nodeId)
                        && Tree.Around(Tree.Nodes[nodeId]).Any(a => cur.Allocated.Contains(a)));
                    if (next == null || !cur.Allocate(next))
                        break;
                }
                yield return null;

                Inventory inv = p.GetInventory();
                // Only a full inventory is emptied, so the coin top-up below has room. The held
                // items go back in the outer finally.
                if (!inv.HaveEmptySlot())
                {
                    held.AddRange(inv.GetAllItems());
                    inv.RemoveAll();
                }
                int coinsHad = inv.CountItems("$item_coins", -1, true);
                // Tops coins up to at least 500 so the witness can charge. coinsHad keeps the
                // original count for restoring afterwards.
                if (coinsHad < 500)
                    inv.AddItem("Coins", 500 - coinsHad, 1, 0, 0L, "", false, false);
                int coinsBefore = inv.CountItems("$item_coins", -1, true);
                // Snapshot of the records, points, level and counts that a respec must keep.
                Dictionary<string, string> records = Records();
                int spent = cur.SpentPoints;
                int total = cur.TotalPoints;
                int bonus = cur.BonusPoints;
                int level = cur.Level;
                int bossesBefore = Dungeons.BossesSlain;
                int clearedRecorded = Dungeons.Cleared;
                // pt.sub.active is taken out for the interaction and put back straight after it.
                p.m_customData.TryGetValue("pt.sub.active", out string activeSub);
                p.m_customData.Remove("pt.sub.active");
                // A temporary witness object exists only for this call; Interact reports whether
                // the respec was paid, and the object is destroyed right after.
                GameObject witnessObject = new GameObject("PT_OathWitness_Test");
                PathAltar.Altar witness = witnessObject.AddComponent<PathAltar.Altar>();
                bool paid = witness.Interact(p, false, false);
                UnityEngine.Object.Destroy(witnessObject);
                if (activeSub != null)
                    p.m_customData["pt.sub.active"] = activeSub;
                yield return null;

                // Progress is read again after a frame rather than reusing cur.
                Progress respecced = Progress.Current;
                string diff = RecordDiff(records, Records());
                // The seeded keys must be present and the diff empty; on failure the records and
                // the diff are logged.
                bool keptRecords = records.ContainsKey("pt.bosses") && records.ContainsKey("pt.wk.9102700001")
                                   && records.ContainsKey("pt.wkn.9102700001") && diff.Length == 0;
                if (!keptRecords)
                    Line("    records before: " + string.Join(" | ", records.Select(kv => kv.Key + "=" + kv.Value).ToArray())
                         + "\n    diff: " + diff);
                Check(paid && inv.CountItems("$item_coins", -1, true) == coinsBefore - 500,
                    string.Format("500g respec: the witness takes {0} coins ({1} -> {2})", 500, coinsBefore, inv.CountItems("$item_coins", -1, true)));
                // Every spent point comes back: Allocated is back to its single entry and all
                // points are available. spent > 0 ensures something was actually refunded.
                Check(respecced.Allocated.Count == 1 && respecced.SpentPoints == 0 && respecced.AvailablePoints == respecced.TotalPoints && spent > 0,
                    string.Format("500g respec returns every spent point: spent {0} -> {1}, available {2} of {3}",
                        spent, respecced.SpentPoints, respecced.AvailablePoints, respecced.TotalPoints));
                Check(respecced.TotalPoints == total && respecced.BonusPoints == bonus && respecced.Level == level,
                    string.Format("500g respec keeps every earned point: total {0} -> {1}, bonus {2} -> {3}, level {4} -> {5}",
                        total, respecced.TotalPoints, bonus, respecced.BonusPoints, level, respecced.Level));
                // The seeded pt.bosses holds two bosses and the pt.wk record one dungeon, hence
                // the lower bounds of 2 and 1.
                Check(keptRecords && Dungeons.BossesSlain == bossesBefore && Dungeons.Cleared == clearedRecorded
                      && clearedRecorded >= 1 && bossesBefore >= 2,
                    string.Format("500g respec keeps pt.bosses / pt.wk.* / pt.wkn.* (kept {0}): bosses {1} -> {2}, dungeons {3} -> {4}",
                        keptRecords, bossesBefore, Dungeons.BossesSlain, clearedRecorded, Dungeons.Cleared));
                // Returns coins to the count before the top-up: removes the surplus, or adds back
                // what is missing.
                int extra = inv.CountItems("$item_coins", -1, true) - coinsHad;
                if (extra > 0)
                    inv.RemoveItem("$item_coins", extra, -1, true);
                else if (extra < 0)
                    inv.AddItem("Coins", -extra, 1, 0, 0L, "", false, false);
            }
            yield return null;

            // Reset section: records seeded, recovery marked done, both bosses' final-phase keys
            // held as uniques, and Rungard's kill count at 2.
            SeedRecords();
            p.m_customData["pt.bosses.killrec"] = "1";
            MonolithBoss.Def bossA = MonolithBoss.Rungard;
            string keyA = "defeated_" + bossA.Key;
            MonolithBoss.Def bossB = MonolithBoss.Morgrim;
            string keyB = "defeated_" + bossB.Key;
            p.AddUniqueKey(BossPhases.FinalKey(keyA));
            p.AddUniqueKey(BossPhases.FinalKey(keyB));
            if (kills != null)
                kills[bossA.Title] = 2f;
            int levelBefore = Progress.Current.Level;
            // ResetAll's returned text is only reported in the message.
            string resetResult = Progress.Current.ResetAll();
            bool levelOne = Progress.Current != null && Progress.Current.Level == 1;
            bool wiped = !p.m_customData.ContainsKey("pt.bosses")
                         && !p.m_customData.Keys.Any(k => k.StartsWith("pt.wk.") || k.StartsWith("pt.wkn."));
            Check(levelOne & wiped,
                string.Format("full reset wipes pt.bosses / pt.wk.* / pt.wkn.* (wiped {0}); level {1} -> {2} ({3})",
                    wiped, levelBefore, Progress.Current?.Level, resetResult));
            // The reset must leave the recovery marker set, so an old kill record cannot bring the
            // bosses back.
            Check(p.m_customData.ContainsKey("pt.bosses.killrec"), "full reset marks the one-time kill-record recovery as done");
            bool keysKept = p.HaveUniqueKey(BossPhases.FinalKey(keyA)) && p.HaveUniqueKey(BossPhases.FinalKey(keyB));
            // AfterChange, the BossesSlain getter (read and discarded) and Reconcile each get a
            // chance to rebuild pt.bosses from the held unique keys; after all three it must still
            // be empty.
            Progress.Current.AfterChange();
            // The value is discarded; only the getter is run.
            _ = Dungeons.BossesSlain;
            Dungeons.Reconcile(p);
            Dungeons.CancelKillRecordForTest();
            p.m_customData.TryGetValue("pt.bosses", out string bossesAfter);
            Check(keysKept && !Dungeons.BossSlain(p, keyA) && !Dungeons.BossSlain(p, keyB) && string.IsNullOrEmpty(bossesAfter),
                string.Format("full reset: the game's own boss keys stay (kept {0}) but no longer count - after AfterChange, BossesSlain and Reconcile pt.bosses is '{1}', {2} {3}, {4} {5}",
                    keysKept, bossesAfter, keyA, Dungeons.BossSlain(p, keyA), keyB, Dungeons.BossSlain(p, keyB)));
            // The kill count is unchanged since the reset, so even a mode 2 pass must not credit
            // Rungard.
            Dungeons.KillRecordPass(p, 2);
            Check(!Dungeons.BossSlain(p, keyA), "after a full reset, kills from before it do not come back (mode 2 pass)");
            // An explicit new victory still counts although the old unique key was already held.
            Dungeons.RecordBoss(p, keyB);
            Check(Dungeons.BossSlain(p, keyB), "after a full reset, a new live victory over a boss whose key is still held counts (RecordBoss)");
            if (kills != null)
            {
                // The count rises from 2 to 3, a kill after the reset, which the mode 2 pass must
                // credit.
                kills[bossA.Title] = 3f;
                Dungeons.KillRecordPass(p, 2);
                Check(Dungeons.BossSlain(p, keyA), "after a full reset, a new kill counts (mode 2 pass)");
            }
            yield return null;

            PathAltar.ResetStandInForTest();
            if (!PathAltar.StartForTest(out Vector3 start))
                Check(false, "oath witness: start stones not found");
            else
            {
                ZoneSystem zoneHere = ZoneSystem.instance;
                // If the ground near the start stones is not loaded, the player is teleported
                // nearby and the coroutine waits up to 30 s of real time for the teleport to end
                // and the ground to appear.
                if (!zoneHere.GetGroundHeight(start + new Vector3(3.6f, 0f, 5.4f), out float ground))
                {
                    p.TeleportTo(start + new Vector3(-6f, 2f, -6f), p.transform.rotation, true);
                    moved = true;
                    float deadline = Time.realtimeSinceStartup + 30f;
                    while (Time.realtimeSinceStartup < deadline
                           && (p.IsTeleporting() || !zoneHere.GetGroundHeight(start + new Vector3(3.6f, 0f, 5.4f), out ground)))
                        yield return null;
                }
                // StandInStep takes the time explicitly, so waits are simulated with fixed values
                // from this base.
                float now = 1000f;
                // The second argument marks a host or single player, the third that a networked
                // witness is present; the messages state the expected result for each combination.
                PathAltar.StandInStep(start, true, false, now);
                Check(PathAltar.StandInForTest == null, "host / single player: no local stand-in (the world's own witness is used)");
                PathAltar.StandInStep(start, false, false, now);
                Check(PathAltar.StandInForTest == null, "client, no networked witness: waits before placing its own");
                // Sixteen seconds after the first client step, past the 15 s wait, the local
                // witness should be placed near the start with an altar and no net view.
                PathAltar.StandInStep(start, false, false, now + 16f);
                GameObject standIn = PathAltar.StandInForTest;
                Check(standIn != null && standIn.GetComponent<PathAltar.Altar>() != null && standIn.GetComponent<ZNetView>() == null
                      && Utils.DistanceXZ(standIn.transform.position, start) < 10f,
                    string.Format("client, no networked witness after 15 s: a local witness stands (exists {0}, altar {1}, no net view {2}, {3} m from the start)",
                        standIn != null,
                        standIn?.GetComponent<PathAltar.Altar>() != null,
                        standIn != null && standIn.GetComponent<ZNetView>() == null,
                        standIn != null ? Utils.DistanceXZ(standIn.transform.position, start).ToString("0.0") : "-"));
                yield return null;

                string hover = standIn != null ? standIn.GetComponent<PathAltar.Altar>().GetHoverText() : "";
                Check(hover.Length > 0, "local witness answers hover: " + hover.Replace("\n", " | "));
                // Another step must keep the same object, not spawn a new one.
                PathAltar.StandInStep(start, false, false, now + 17f);
                Check(PathAltar.StandInForTest == standIn, "it stays while no networked one is there (one witness, not a new one every step)");
                // A networked witness appearing removes the local one.
                PathAltar.StandInStep(start, false, true, now + 18f);
                Check(PathAltar.StandInForTest == null, "a networked witness arrived: the local one is removed");
                PathAltar.StandInStep(start, false, false, now + 19f);
                // A step far from the start stones, after a long simulated delay, must not place a
                // local witness.
                PathAltar.StandInStep(start + new Vector3(200f, 0f, 0f), false, false, now + SweepRadius);
                Check(PathAltar.StandInForTest == null, "far from the start stones: no local witness");
            }
            PathAltar.ResetStandInForTest();
        }
        finally
        {
            // Restore order: custom data and uniques are rebuilt from the snapshots, then kill
            // counts, position and emptied items.
            p.m_customData.Clear();
            foreach (KeyValuePair<string, string> kv in before) p.m_customData[kv.Key] = kv.Value;
            p.m_uniques.Clear();
            foreach (string u in uBefore) p.m_uniques.Add(u);
            if (kills != null && killsBefore != null)
            {
                kills.Clear();
                foreach (KeyValuePair<string, float> kv in killsBefore) kills[kv.Key] = kv.Value;
            }
            if (moved)
                p.TeleportTo(homeHere, p.transform.rotation, true);
            // Items go back at the grid positions they had when the inventory was emptied.
            foreach (ItemDrop.ItemData item in held)
                p.GetInventory().AddItem(item, item.m_gridPos);
        }
        // Summary line: OK, or the count of failed checks, then the errors collected since
        // ErrStart.
        Line("  t1027points: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());

        // Records a failure in bad and logs every check, passed or failed, with its message.
        void Check(bool ok, string what)
        {
            if (!ok) bad++;
            Line((ok ? "    ok   " : "    FAIL ") + what);
        }

        // The records a respec keeps and a full reset wipes.
        Dictionary<string, string> Records() =>
            p.m_customData
                .Where(kv => kv.Key == "pt.bosses" || kv.Key.StartsWith("pt.wk.") || kv.Key.StartsWith("pt.wkn."))
                .ToDictionary(kv => kv.Key, kv => kv.Value);

        // The keys missing, added or changed between two record sets; empty when they match.
        string RecordDiff(Dictionary<string, string> before, Dictionary<string, string> after) =>
            string.Join(" | ", before.Keys.Union(after.Keys).OrderBy(k => k)
                .Where(k => !before.TryGetValue(k, out string x) || !after.TryGetValue(k, out string y) || x != y)
                .Select(k => k + ": " + (before.TryGetValue(k, out string x) ? x : "-") + " -> " + (after.TryGetValue(k, out string y) ? y : "-")).ToArray());

        // Writes the two known bosses into pt.bosses and one pt.wk and one pt.wkn record, the set
        // that Records and the respec and reset checks look for.
        void SeedRecords()
        {
            p.m_customData["pt.bosses"] = "defeated_" + MonolithBoss.Rungard.Key + ",defeated_" + MonolithBoss.Morgrim.Key;
            p.m_customData["pt.wk.9102700001"] = "pov_dng_91027_-91027";
            p.m_customData["pt.wkn.9102700001"] = "t1027";
        }
    }
}
