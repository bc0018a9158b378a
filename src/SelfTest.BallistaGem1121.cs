/*
 * Runs the Siege Ballista checks on a live player as a coroutine. It first checks the catalogue's
 * link rules without touching the world. Then it unlocks a whole board, gives a hammer and an
 * arbalest, moves the granted gem onto cell c00 and wields the hammer. Every board change goes
 * through TestSet, Invalidate and SchemeChanged, followed by a short wait so the next tick
 * recomputes. Each Snap reading is then compared with the baseline taken while the gem stood
 * alone. The finally block restores the saved board and clears the player, whether the step
 * passes, breaks early or throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// ballistagem1121: Siege Ballista, the gem a siege hammer grants, works only
/// while the hammer is wielded; its linked supports (pierce, extra projectile,
/// Leap) reach a ballista set up in full, with their «less damage», and an
/// item level of 246 masters the gem.
/// </summary>
public static partial class SelfTest
{
    /// <summary>
    /// Each check is reported through Ac, and nothing stops at the first failure, so one run lists
    /// every failed expectation.
    /// </summary>
    private static IEnumerator BallistaGem1121Step(Player p)
    {
        ErrStart();
        // Reset so the summary at the end counts only this step's failures.
        acBad = 0;
        Clear(p);
        Rows(Array.Empty<Mod>());
        p.SetGodMode(true);
        yield return ToArena(p);
        // Captured before any TestSet, so the finally block can put back the player's own board; a
        // null here leads to a fresh board instead.
        string saved = GemPlayer.Raw;
        try
        {
            var leap = GemCatalog.Find("chain");
            GemDef ballista = GemCatalog.Find("granted-siege-ballista");
            GemDef pierce = GemCatalog.Find("pierce");
            GemDef extraProj = GemCatalog.Find("extra-projectile");
            GemDef shell = GemCatalog.Find("minion-life");
            GemDef shrap = GemCatalog.Find("ailment-burst");
            GemDef economy = GemCatalog.Find("economy");
            GemDef headball = GemCatalog.Find("granted-ballista-on-the-head");
            Ac(ballista != null && ballista.Role == Role.Gift && ballista.GrantedBy == Stat.SiegeEngine
                && ballista.Chips.Contains(Subject.Ballista) && !ballista.Rankless && ballista.TopRank == 15
                && (ballista.Tags & Tag.Construct) != 0 && (ballista.Tags & Tag.Projectile) != 0,
                "the catalogue: Siege Ballista a granted gift of SiegeBallista, chip Ballista, 15 levels, tags ["
                + (ballista != null ? GemCatalog.TagWords(ballista.Tags) : "-") + "]");
            // Everything below dereferences ballista, so the step ends here; the finally block
            // still runs.
            if (ballista == null) yield break;
            Ac(GemBoard.Supports(pierce, ballista) && GemBoard.Supports(extraProj, ballista)
                && GemBoard.Supports(shell, ballista) && GemBoard.Supports(GemCatalog.Find("duration"), ballista),
                "Through the Ranks, Branching, Sturdy Shell and Long Seal link it");
            Ac(!GemBoard.Supports(shrap, ballista) && !GemBoard.Supports(economy, ballista)
                && !GemBoard.Supports(GemCatalog.Find("wide"), ballista),
                "no dead links: Shrapnel Burst " + GemBoard.Supports(shrap, ballista)
                + ", Thrifty Facet " + GemBoard.Supports(economy, ballista)
                + ", Wide Echo " + GemBoard.Supports(GemCatalog.Find("wide"), ballista));
            Ac(headball != null && GemBoard.Supports(pierce, headball) && GemBoard.Supports(shell, headball),
                "Ballista on the Head takes Through the Ranks and Sturdy Shell");
            // Distinct keeps a gem found in both the catalogue and the granted list from being
            // checked twice.
            var skills = GemCatalog.All.Concat(GemCatalog.Granted).Distinct().ToList();
            // Ids of every skill that Leap refuses; the check wants this list empty and prints it
            // otherwise.
            var leapline = skills.Where(g => g.Role != Role.Support && (g.Tags & Tag.Projectile) != 0 && !GemBoard.Supports(leap, g)).Select(g => g.Id).ToList();
            Ac(leap != null && leapline.Count == 0,
                "Leap links every projectile skill (" + skills.Count(g => g.Role != Role.Support && (g.Tags & Tag.Projectile) != 0)
                + "); refused: " + string.Join(AgComma, leapline));
            GemDef storm = GemCatalog.Find("storm-proc"), eyrie = GemCatalog.Find("activate-air-aura");
            Ac((storm == null || GemBoard.Supports(leap, storm)) && (eyrie == null || GemBoard.Supports(leap, eyrie)),
                "Leap still links the chain lightnings (Eikthyr's Spark, Storm Crown)");
            GemDef ice = GemCatalog.Find("ice-shards");
            if (ice != null) Ac(GemBoard.Supports(shrap, ice),
                "a spell still takes Shrapnel Burst (the construct rule is for constructs alone)");
            // Every cell is unlocked so that the moves onto c00 through c03 below cannot fail on a
            // lock.
            BoardState work = BoardState.Fresh();
            foreach (Cell cell in GemBoard.Cells) work.Unlocked.Add(cell.Id);
            GemPlayer.TestSet(work);
            GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
            ItemGrants.Forget();
            ItemDrop.ItemData hammer = Give(p, "PT_SiegeHammer");
            ItemDrop.ItemData xbow = Give(p, "CrossbowArbalest");
            yield return W(0.4f);
            if (hammer == null || xbow == null) { Ac(false, "no siege hammer or arbalest"); yield break; }
            string uid = ItemGrants.UidOf(hammer);
            string iid = ItemGrants.Iid(uid, ballista);
            // Where the granted gem sits now: a board cell, its home key, or null.
            string Read(Player who) => GemPlayer.State.Cells.FirstOrDefault(kv => kv.Value.Iid == iid).Key;
            // A ballista set up now from the arbalest, with no bolt.
            BgSnap Snap(Player who) => new BgSnap(Ballista.Take(who, xbow, null));
            // The key the granted gem carries while it still sits on its item: the gem id and the
            // item uid joined by "@".
            string home = "home:" + ballista.Id + "@" + uid;
            // The hammer must sit in grid row 0, and the gem must still report its home key before
            // it is moved.
            Ac(hammer.m_gridPos.y == 0 && Read(p) == home,
                "the hammer in the hotbar: its gem at home " + home + ": at " + (Read(p) ?? "nowhere"));
            string line = ItemGrants.Line(hammer) ?? "";
            Ac(line.Contains("gem:" + ballista.Id), "the hammer's line «" + line + "»");
            // Move returns null on success and a reason string otherwise, which the check below
            // prints.
            string verdict = GemPlayer.Move(home, "c00");
            yield return W(ArenaBumpsMax);
            Ac(verdict == null && Read(p) == "c00", "onto the board: " + (verdict ?? "ok"));
            yield return Wield(p, hammer, 4);
            yield return W(0.4f);                                       // chips recompute on the next tick
            Ac(GemGrants.Working(Stat.SiegeEngine), "the hammer in hand: the gem works");
            // Baseline reading: the gem works in hand with nothing linked; all later readings are
            // measured against it.
            BgSnap lone = Snap(p);
            BoardState two = GemPlayer.State.Copy();
            // Two supports go into c01 and c02, which the next check expects to count as links of
            // c00.
            two.Cells["c01"] = new GemInstance { Def = pierce, Iid = GemInstance.NewIid(), Rank = 1, Rev = 3 };
            two.Cells["c02"] = new GemInstance { Def = extraProj, Iid = GemInstance.NewIid(), Rank = 1, Rev = 3 };
            GemPlayer.TestSet(two); GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
            yield return W(0.4f);
            GemPlayer.Scheme.Nodes.TryGetValue("c00", out var nw);
            Ac(nw != null && nw.Works && nw.Supports.Count == 2,
                "two supports link the working gem: " + (nw != null ? nw.Supports.Count : -1));
            BgSnap set = Snap(p);
            // Per-link gains at rank 1; the linked reading must exceed the baseline by exactly
            // these amounts.
            float wantT = GemCatalog.Value(pierce, "extra", 1), wantX = GemCatalog.Value(extraProj, "extra", 1);
            // The penalties multiply rather than add. If they were 0.2 and 0.1, the factor would
            // be 0.8 × 0.9 = 0.72, not 0.7.
            float wantF = (1 - GemCatalog.Value(pierce, "less", 1)) * (1 - GemCatalog.Value(extraProj, "less", 1));
            Line("  base: pierce " + lone.Pierce.ToString("0.##") + ", extra " + lone.Extra.ToString("0.##")
                + ", pierce factor " + lone.F.ToString("0.###") + "; linked: pierce " + set.Pierce.ToString("0.##")
                + ", extra " + set.Extra.ToString("0.##") + ", factor " + set.F.ToString("0.###"));
            Ac(Mathf.Abs(set.Pierce - lone.Pierce - wantT) < 0.01f && Mathf.Abs(set.Extra - lone.Extra - wantX) < 0.01f,
                "a ballista set up with them: +" + (set.Pierce - lone.Pierce).ToString("0.##") + " pierce (want +"
                + wantT.ToString("0.##") + "), +" + (set.Extra - lone.Extra).ToString("0.##") + " projectiles (want +"
                + wantX.ToString("0.##") + ") - in full");
            // Max keeps a zero baseline factor from causing a division by zero.
            Ac(Mathf.Abs(set.F / Mathf.Max(0.0001f, lone.F) - wantF) < 0.01f,
                "their «less damage» too: x" + (set.F / Mathf.Max(0.0001f, lone.F)).ToString("0.###")
                + " (want x" + wantF.ToString("0.###") + ")");
            // A copy of the live state keeps c01 and c02 and adds Leap in c03, so c00 should then
            // count three supports.
            BoardState two2 = GemPlayer.State.Copy();
            two2.Cells["c03"] = new GemInstance { Def = leap, Iid = GemInstance.NewIid(), Rank = 1, Rev = 3 };
            GemPlayer.TestSet(two2); GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
            yield return W(0.4f);
            BgSnap leapSet = Snap(p);
            float linkUp = GemCatalog.Value(leap, "extra", 1);
            Ac(GemPlayer.Scheme.Nodes.TryGetValue("c00", out var bn) && bn.Supports.Count == 3
                && Mathf.Abs(leapSet.Chain - set.Chain - linkUp) < 0.01f,
                "Leap beside it: a ballista set up then chains " + leapSet.Chain.ToString("0.##") + " (from "
                + set.Chain.ToString("0.##") + ", want +" + linkUp.ToString("0.##") + ")");
            BoardState two3 = GemPlayer.State.Copy();
            // Leap is removed so the later readings compare against the two-support set.
            two3.Cells.Remove("c03");
            GemPlayer.TestSet(two3); GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
            yield return W(ArenaBumpsMax);
            // With the hammer unequipped, the gem must go to sleep, and pierce and projectiles
            // must drop back to the baseline.
            p.UnequipItem(hammer, false);
            yield return W(0.4f);
            BgSnap away = Snap(p);
            Ac(!GemGrants.Working(Stat.SiegeEngine) && Mathf.Abs(away.Pierce - lone.Pierce) < 0.01f
                && Mathf.Abs(away.Extra - lone.Extra) < 0.01f,
                "the hammer away: gem asleep " + !GemGrants.Working(Stat.SiegeEngine) + ", pierce "
                + away.Pierce.ToString("0.##") + ", extra " + away.Extra.ToString("0.##") + " (the base)");
            // Re-checks the earlier set snapshot: values taken while linked must not change after
            // the hammer is put away.
            Ac(Mathf.Abs(set.Pierce - lone.Pierce - wantT) < 0.01f,
                "the snapshot taken with them keeps them (a standing ballista never changes)");
            // Wielded again so the unlinked reading below is taken with the gem working.
            yield return Wield(p, hammer, 4);
            BoardState none = GemPlayer.State.Copy();
            none.Cells.Remove("c01"); none.Cells.Remove("c02");
            GemPlayer.TestSet(none); GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
            yield return W(0.4f);
            BgSnap empty = Snap(p);
            Ac(Mathf.Abs(empty.Pierce - lone.Pierce) < 0.01f && Mathf.Abs(empty.Extra - lone.Extra) < 0.01f
                && Mathf.Abs(empty.F - lone.F) < 0.001f,
                "unlinked: pierce " + empty.Pierce.ToString("0.##") + ", extra " + empty.Extra.ToString("0.##")
                + ", factor " + empty.F.ToString("0.###") + " (the base)");
            // If the hammer has no envelope, a new one with its uid is written, so the item level
            // can still be raised.
            GearEnvelope env = GearEnvelope.Of(hammer) ?? new GearEnvelope { Guid = uid, Origin = "craft" };
            // Both values are kept: the item level for restoring it, the rank for the expected
            // damage ratio.
            int keptIlvl = env.ItemLevel, keptRank = GemPlayer.State.Cells["c00"].Rank;
            env.ItemLevel = 246; env.Write(hammer);
            yield return W(0.5f);
            // Reads -1 when c00 is empty, which fails the level 15 check.
            int top = GemPlayer.State.Cells.TryGetValue("c00", out var g) ? g.Rank : -1;
            BgSnap mastered = Snap(p);
            // Expected damage ratio: the gem's rank-scaled value at the new rank divided by the
            // same value at the old rank.
            float want = GemCatalog.Rank(ballista, 1, top) / GemCatalog.Rank(ballista, 1, keptRank);
            // Compared with the unlinked reading, so no support penalty enters the ratio.
            Ac(top == 15 && Mathf.Abs(mastered.F / Mathf.Max(0.0001f, empty.F) - want) < 0.01f,
                "item level 246: the gem at level " + top + " (from " + keptRank + "), ballista damage x"
                + (mastered.F / Mathf.Max(0.0001f, empty.F)).ToString("0.###") + " (want x" + want.ToString("0.###") + ")");
            // Restores the hammer's item level; this line is skipped when the step breaks early or
            // throws.
            env.ItemLevel = keptIlvl; env.Write(hammer);
        }
        finally
        {
            // Repeats the setup's empty rows, so no test mods outlive the step.
            Rows(Array.Empty<Mod>());
            // The saved text is parsed back into a board; without a saved board the player gets a
            // fresh one.
            GemPlayer.TestSet(saved != null ? BoardState.Parse(saved) : BoardState.Fresh());
            GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
            Clear(p);
        }
        // Reports OK or the failure count, together with the errors logged since ErrStart.
        Line("  ballistagem1121: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }
}
