/*
 * Two coroutine checks run against the live player, each printing one summary line plus the errors
 * gathered between ErrStart and ErrStop. BoardDStep covers several areas in turn: the save-list
 * stray filter and its Harmony prefix, the frame line, the mastery option restore, the jewel
 * socket search and the skill freeze. Its failures are counted in bad through Ck.
 * BoardLoop1211Step builds gem boards, resolves them and compares reserves, counting failures in
 * acBad through Ac. Both yield between steps so the game can update, and both put back the config
 * and board state they change in finally blocks.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using PassiveTree.Gems;
using PassiveTree.UI;
using Random = System.Random;

namespace PassiveTree
{
    /// <summary>Behaviour checks, run with the player's own classes, levels and tree once a player
    /// is in session.</summary>
    public static partial class SelfTest
    {
        /// <summary>Live checks: stray save files and the save list's prefix, the frame line, a
        /// mastery whose saved option id is gone, the jewel socket search, the skill freeze and a
        /// rule that lifts it, and the wiki's skill page</summary>
        private static IEnumerator BoardDStep(Player p)
        {
            // Zeroing bad makes the summary line report only this step's failed checks.
            ErrStart(); bad = 0;
            // the save list: leftovers of an interrupted save are strays, the saves and their
            // companion files are not
            var strays = SaveListGuard.Strays(new List<string>
                { "w/Legendary World/_main.5.fwl2", "w/Legendary World/_main.5.db2",
                  "w/Legendary World/_main.5.db2.new", "w/Legendary World/_main.x.chunks",
                  "w/Legendary World/_main.4.ok", "w/Legendary World/0_1.chunk" });
            // Exactly two of the six paths must be flagged, so any extra file the filter calls a
            // stray also fails the check.
            Ck(strays.Count == 2 && strays.Contains("w/Legendary World/_main.5.db2.new") && strays.Contains("w/Legendary World/_main.x.chunks"),
                "t1415 stray save files: " + string.Join(AgComma, strays) + " (expected _main.5.db2.new and _main.x.chunks)");
            // KeepOnlyNewest is a non-public instance method found by reflection; if it is
            // missing, mKeep is null and the check fails instead of throwing.
            var mKeep = typeof(SaveCollection).GetMethod("KeepOnlyNewest", BindingFlags.Instance | BindingFlags.NonPublic);
            // GetPatchInfo gives null for an unpatched method, and ?? false turns that into a
            // failure. The prefix is matched only by its declaring type's name.
            Ck(mKeep != null && (Harmony.GetPatchInfo(mKeep)?.Prefixes.Any(x => x.PatchMethod.DeclaringType?.Name == "SaveListGuard") ?? false),
                "t1415 SaveCollection.KeepOnlyNewest carries our prefix");

            // the frame timer's line
            var frametxt = FrameSpikes.Line();
            // Only checks that the line is non-empty and mentions the mono heap, not any numbers
            // in it.
            Ck(!string.IsNullOrEmpty(frametxt) && frametxt.Contains("mono heap"), "t1401 pt_frames: " + frametxt);

            // a mastery whose saved option id is gone gets its option back by its effect; then the
            // board search in the live tree finds every jewel socket
            var aSock = Tree.Nodes.Values.FirstOrDefault(n => Progress.TwoStep(n) && n.Options.Count >= 3);
            // Takes the first node where Progress.TwoStep holds and at least three options exist;
            // with no such node the check is recorded as failed, not skipped.
            if (aSock != null)
            {
                // The saved record holds the capture of option 2, keyed by the node id.
                var keep = new Dictionary<string, string> { [aSock.Id] = NodeUpdatePolicy.Capture(aSock, 2) };
                var redone = new HashSet<string>();
                // Seeding taken with -1000 means r == 2 can only come from Restore overwriting the
                // entry.
                var taken = new Dictionary<string, int> { [aSock.Id] = -1000 };
                // Restore gets the node id with ":0" appended while the saved record points at
                // option 2; the check expects it to settle on option 2 and mark the node in
                // redone.
                NodeUpdatePolicy.Restore(aSock.Id + ":0", keep, true, redone, taken, null);
                // The message reads taken again and prints -9 when no entry exists.
                Ck(redone.Contains(aSock.Id) && taken.TryGetValue(aSock.Id, out var r) && r == 2,
                    $"t1428 {aSock.Id} ({aSock.Name}): saved option id gone, option by its effect -> {(taken.TryGetValue(aSock.Id, out var z) ? z : -9)} (expected 2)");
            }
            else Ck(false, "t1428 no mastery notable in the tree");
            // If no window instance exists after Ensure, the search falls back to an empty set,
            // socketsFound is 0 and the check fails.
            PassiveTree.UI.TreeWindow.Ensure();
            var socketsTot = Tree.Nodes.Values.Count(n => n.Size == NodeSize.Socket);
            var sockHits = TreeWindow.Instance != null ? TreeWindow.Instance.SearchProbe(false, "jewel socket")
                : new HashSet<string>();
            // Only hits that are socket nodes count; other hits show in the total but do not fail
            // the check, which needs every socket found.
            var socketsFound = sockHits.Count(id => Tree.Nodes.TryGetValue(id, out var n0) && n0.Size == NodeSize.Socket);
            Ck(socketsTot > 0 && socketsFound == socketsTot,
                $"t1412 search «jewel socket»: {socketsFound} of {socketsTot} sockets found ({sockHits.Count} nodes in all)");

            // the skill freeze: with vanilla skills off and no rule, swords stay where they were;
            // a rule for swords lets them grow again
            var sk = p.GetSkills();
            // sword is null if the player has no Swords entry; then lvl0 is 0, climbed becomes -1
            // and the freeze check fails.
            var sword = sk.GetSkillList().FirstOrDefault(s => s?.m_info?.m_skill == Skills.SkillType.Swords);
            // The toggle, the rules string and the raw level and accumulator are kept so the
            // finally block can restore them.
            var keepToggle = Plugin.DisableVanillaSkills.Value;
            var keepRules = SkillLimits.Rules.Value;
            var lvl0 = sword?.m_level ?? 0f;
            var acc0 = sword?.m_accumulator ?? 0f;
            try
            {
                Plugin.DisableVanillaSkills.Value = true;
                SkillLimits.Rules.Value = "";
                // With the freeze on and an empty rules string, a 500 raise must leave the level
                // equal to lvl0.
                sk.RaiseSkill(Skills.SkillType.Swords, 500f);
                // The skill is looked up again after each raise so the level read is the current
                // one.
                sword = sk.GetSkillList().FirstOrDefault(s => s?.m_info?.m_skill == Skills.SkillType.Swords);
                var climbed = sword?.m_level ?? -1f;
                var frozenNow = !SkillLimits.Growing("", Skills.SkillType.Swords);
                // With builds a rules string from an empty one, giving Swords growth with a cap of
                // 100; the check later expects a "G" in it.
                SkillLimits.Rules.Value = SkillLimits.With("", Skills.SkillType.Swords, new SkillLimits.Rule { Grows = true, Cap = 100 });
                // One frame passes between setting the rule and raising again.
                yield return null;
                sk.RaiseSkill(Skills.SkillType.Swords, 500f);
                sword = sk.GetSkillList().FirstOrDefault(s => s?.m_info?.m_skill == Skills.SkillType.Swords);
                var climbed2 = sword?.m_level ?? -1f;
                var read = sk.GetSkillLevel(Skills.SkillType.Swords);
                // The level the game reads must equal the floor of the raw level, e.g. 23.7 reads
                // as 23.
                Ck(frozenNow && Mathf.Approximately(climbed, lvl0) && climbed2 > climbed
                   && Mathf.Approximately(read, Mathf.Floor(climbed2)) && SkillLimits.Rules.Value.Contains("G"),
                    $"t1414 general freeze on: swords without a rule {lvl0:0.##} -> {climbed:0.##} (shown frozen {frozenNow}); ticked (rule «{SkillLimits.Rules.Value}») -> {climbed2:0.##}, level the game reads {read:0.##}");
            }
            finally
            {
                // Runs even if a check throws: the toggle and rules go back, and the raw level and
                // accumulator are written back to undo both raises.
                Plugin.DisableVanillaSkills.Value = keepToggle;
                SkillLimits.Rules.Value = keepRules;
                sword = sk.GetSkillList().FirstOrDefault(s => s?.m_info?.m_skill == Skills.SkillType.Swords);
                if (sword != null) { sword.m_level = lvl0; sword.m_accumulator = acc0; }
            }
            // A missing wiki page gives an empty string, so both words are missing and the check
            // fails.
            var wiki1413 = Wiki.Find("skill")?.Read ?? "";
            Ck(wiki1413.Contains("cooldown") && wiki1413.Contains("boss"), "t1413 wiki skill: " + wiki1413);

            Line("  boardd: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
        /// <summary>Gem board checks: the staff in the bag puts its Fireball gem on the board, the
        /// meta gem's reserve after a cold load, with and without an aura held, a trigger and a
        /// fresh resolve pay the same, and no resolve reads the published scheme. The board is
        /// restored at the end</summary>
        private static IEnumerator BoardLoop1211Step(Player p)
        {
            // acBad is zeroed so the closing line counts only this step's failures.
            ErrStart(); acBad = 0;
            Clear(p);
            Rows();
            p.SetGodMode(true);
            // The raw board is kept to be parsed back in the finally block; with none saved, a
            // fresh board is set instead.
            var saved = GemPlayer.Raw;
            var cA = GbAt(0,0);
            var cB = GbAt(1,0);
            var cF = GbAt(-1,0);
            var cE = GbAt(1,-1);
            var cD = GbAt(0,-1);
            // The rows add 100 flat capacity to the skill board, 3000 max eitr and a 25% increase
            // to triggered skills' eitr cost, which is the x1.25 shown in the reserve messages.
            var metaRows = new[]
            {
                new Mod(Stat.CapacityFlat, 100f) { Form = Form.Flat, Overs = new[] { Subject.SkillBoard } },
                new Mod(Stat.MaxEitrFlat, 3000f),
                new Mod(Stat.EitrCostPct, 0.25f) { Form = Form.Inc, Overs = new[] { Subject.TriggeredSkill }}
            };
            // Baseline for the counter that the last check expects to stay unchanged.
            var reads0 = GemPlayer.ReadInResolve;
            try
            {
                Rows(metaRows);
                yield return W(0.4f);

                Ac(new[] { cA, cB, cF, cE, cD }.All(c => !c.Disqualified && !c.Offense && !c.Friend && !c.Broken),
                    "the five cells of the step are open board cells");
                // Starting from a fresh board means any staff_fireball gem found afterwards came
                // from giving the staff.
                GemPlayer.TestSet(BoardState.Fresh());
                Give(p, "StaffFireball");
                yield return W(0.6f);
                GemInstance fireball;
                Ac((fireball = GemPlayer.State.Cells.Values.FirstOrDefault(g => g.Template == "staff_fireball")) != null,
                    "the Staff of Embers in the bag puts its Fireball gem on the board: " + (fireball?.Iid ?? AgNone));
                GemPlayer.TestSet(Board(
                    (cA.Id, "activate-crit"), (cB.Id, "spell-comet")
                ));
                ((Character)p).GetMaxEitr();
                yield return W(0.4f);
                // Checked after the wait: the meta gem must work, carry two effects, and match
                // ExpectedReserve within 0.05 both on its own and for the whole board. If
                // ExpectedReserve gives 12.5, 12.48 passes and 12.6 fails.
                var cold = Read();
                var meta = cold.Nodes.TryGetValue(cA.Id, out var metaNode) ? metaNode : null;
                var loadedComet = meta != null ? ExpectedReserve(meta) : -1f;
                Ac(meta != null && meta.Works && meta.Effects.Count == 2 && loadedComet > 0f
                   && Mathf.Abs(meta.Reserve - loadedComet) < 0.05f
                   && Mathf.Abs(cold.Reserved - loadedComet) < 0.05f,
                    $"cold load, On Critical Hit + Comet + Fireball: the board read ({cold.Nodes.Count} gems), the meta gem {meta?.State} reserves {meta?.Reserve:0.##} (expected {loadedComet:0.##}: {(meta != null ? EffectList(meta) : "-")} x{1.25f:0.##}), board {cold.Reserved:0.##}");

                {
                    // The block scopes s; adding cD to On holds the aura before the board is set.
                    var s = Board(
                        (cA.Id, "activate-crit"), (cB.Id, "spell-comet"), (cE.Id, "wide"), (cD.Id, "activate-aura")
                    );
                    s.On.Add(cD.Id);
                    GemPlayer.TestSet(s);
                }
                ((Character)p).GetMaxEitr();
                ((Character)p).AddEitr(9999f);
                // The scheme is marked changed, then 2.5 is waited so the auras and the published
                // scheme catch up.
                GemAuras.SchemeChanged();
                yield return W(2.5f);
                var sj = GemPlayer.Scheme;
                var comet = sj.Nodes.TryGetValue(cB.Id, out var cmt) ? cmt : null;
                // pwBear holds only if the Comet exists and OwnProjected yields at least one row.
                var pwBear = comet != null && GemAuras.OwnProjected(comet).Any();
                var circle = sj.Nodes.TryGetValue(cD.Id, out var crcl) ? crcl : null;
                var widen = sj.Nodes.TryGetValue(cE.Id, out var wdn) ? wdn : null;
                Ac(pwBear && circle != null && circle.Works
                    && widen != null && widen.Supporting.Contains(comet!) && widen.Supporting.Contains(circle),
                    $"Widen beside the Circle and Comet, the Circle works ({circle?.State}) and the bearer holds its rows: {pwBear}");
                // After recomputing stats, the meta gem's reserve must still match ExpectedReserve
                // with the Circle held.
                Progress.Current.RecomputeStats();
                var loaded2 = Read().Nodes.TryGetValue(cA.Id, out var m2) ? m2 : null;
                var loadedCometEffect = loaded2 != null ? ExpectedReserve(loaded2) : -1f;
                Ac(loaded2 != null && loaded2.Works && loaded2.Effects.Count == 2 && loadedCometEffect > 0f
                   && Mathf.Abs(loaded2.Reserve - loadedCometEffect) < 0.05f,
                    $"cold load with the Circle held: the meta gem {loaded2?.State} reserves {loaded2?.Reserve:0.##} (expected {loadedCometEffect:0.##}: {(loaded2 != null ? EffectList(loaded2) : "-")} x{1.25f:0.##})");
                // Sums ReserveFrom over each effect's source, giving -1 when the meta gem was not
                // read.
                var effectsEitr = loaded2?.Effects.Sum(a => ReserveFrom(a.Source)) ?? -1f;
                GemPlayer.Invalidate();
                var triggerEitr = effectsEitr;
                // After Invalidate, a copy of the current state is resolved, so steadyEitr is a
                // fresh resolve and not a cached one. It must match the same expected reserve as
                // the trigger sum.
                var steadyEitr = GemPlayer.ResolveNow(GemPlayer.State.Copy()).Nodes.TryGetValue(cA.Id, out var tA)
                    ? tA.Reserve : -1f;
                Ac(Mathf.Abs(triggerEitr - loadedCometEffect) < 0.05f && Mathf.Abs(steadyEitr - loadedCometEffect) < 0.05f,
                    $"a trigger pays {triggerEitr:0.##}, a board checked before a change reserves {steadyEitr:0.##} - both {loadedCometEffect:0.##}");
                // Any resolve that read the published scheme during this step raises ReadInResolve
                // and fails here.
                Ac(GemPlayer.ReadInResolve == reads0, $"no resolve read the published scheme ({GemPlayer.ReadInResolve - reads0} reads)");
            }
            finally
            {
                // Restores the board even when a check throws; SchemeChanged then refreshes auras
                // for the restored board.
                if (saved != null) GemPlayer.TestSet(BoardState.Parse(saved));
                else GemPlayer.TestSet(BoardState.Fresh());
                GemAuras.SchemeChanged();
            }
            Clear(p);
            Rows();
            Line("  boardloop1211: " + (acBad != 0 ? acBad + " FAIL(s)" : "OK") + "; errors: " + ErrStop());
        }
    }
}
