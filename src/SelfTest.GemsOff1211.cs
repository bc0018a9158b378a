/*
 * Turns the world's gem switch on, then off, then on again while the player holds an iron mace. At
 * each phase it checks where the gems sit, which granted skills work from their rows, who supplies
 * the mace's secondary attack and which tooltip lines carry the off wording. The switch value and
 * the raw board string are saved first and put back in the finally block. Every check goes through
 * Ac, and the last line reports acBad along with the errors gathered between ErrStart and ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private static IEnumerator GemsOff1211Step(Player p)
    {
        ErrStart();
        // Reset so that the reported count covers only this run.
        acBad = 0;
        Clear(p);
        Rows();
        p.SetGodMode(true);
        yield return ToArena(p);

        var srv = WorldSystems.SkillGemsEntry;
        // The pattern is false when the entry is null, so a missing switch is saved as off.
        bool was = srv is { Value: true };
        string saved = GemPlayer.Raw;
        GemDef leap = GemCatalog.Find("granted-leap-slam");
        GemDef fist = GemCatalog.Find("granted-dash-punch");
        try
        {
            Ac(srv != null, "the world switch is bound");
            // In an iterator, yield break still runs the finally block, so the board is restored,
            // but the report line below is skipped.
            if (srv == null) yield break;
            srv.Value = true;
            // The finally block uses the same three steps: set the board, invalidate it, signal
            // the change.
            GemPlayer.TestSet(BoardState.Fresh());
            GemPlayer.Invalidate();
            GemRuntime.SchemeChanged();
            yield return W(ArenaBumpsMax);

            // Only the leap row lists Clubs in Overs; the dash row has no subject list.
            Rows(new Mod(Stat.GiantLeap) { Overs = new Subject[] { Subject.Clubs } },
                new Mod(Stat.FistDash));
            yield return W(0.4f);
            var club = Give(p, "MaceIron");
            yield return Wield(p, club);
            // Each time the switch or weapon changes, Refresh runs and a wait follows before
            // MadeBy is read.
            AltAttacks.Refresh();
            yield return W(0.2f);
            // While gems are on, the leap gem must be in its home slot and neither row grant may
            // work, so another provider owns the mace's secondary attack.
            Ac(GemSystem.On && GemPlayer.State.At(GemBoard.HomeOf(leap))?.Def == leap
                   && !GemGrants.Working(Stat.GiantLeap) && !GemGrants.Working(Stat.FistDash)
                   && AltAttacks.MadeBy(club.m_shared.m_secondaryAttack)
                       != JotunHeir.LeapProvider,
                $"on: the gems at home, leap {GemGrants.Working(Stat.GiantLeap)}, dash {GemGrants.Working(Stat.FistDash)}, mace alt by {AltAttacks.MadeBy(club.m_shared.m_secondaryAttack)?.Id ?? "the game"}");
            string noGloss = StatText.Describe(Stat.GemLevel, 1f);
            string noGlossOver = StatText.Describe(Stat.FirstSwarm, 1f);
            Ac(!noGloss.Contains(GemSystem.OffWords)
                   && !noGlossOver.Contains(GemSystem.OffWords),
               $"on: no grey note ({noGloss} | {noGlossOver})");

            // Switching off should empty the board's nodes and send grants straight through the
            // rows.
            srv.Value = false;
            yield return W(0.5f);
            AltAttacks.Refresh();
            yield return W(0.2f);
            Ac(!GemSystem.On && GemPlayer.Scheme.Nodes.Count == 0
                   && GemGrants.RowsDirect,
               $"off: the board empty ({GemPlayer.Scheme.Nodes.Count} nodes), rows direct {GemGrants.RowsDirect}");
            Ac(GemGrants.Working(Stat.GiantLeap)
                   && AltAttacks.MadeBy(club.m_shared.m_secondaryAttack)
                       == JotunHeir.LeapProvider,
               $"off: the leap from the row - working {GemGrants.Working(Stat.GiantLeap)}, mace alt by {AltAttacks.MadeBy(club.m_shared.m_secondaryAttack)?.Id ?? "the game"}");
            Ac(GemGrants.Working(Stat.FistDash), "off: the dash punch from the row");
            var row = GemGrants.NodeOf(Stat.GiantLeap);
            // The row's node must carry the leap gem at the rank that GrantedNow gives for the
            // leap.
            Ac(row != null && row.Def == leap
                   && row.Rank == GemLevels.GrantedNow(leap),
               $"off: the leap's node alone at level {row?.Rank} (curve {GemLevels.GrantedNow(leap)})");
            var flat = StatText.Describe(Stat.GiantLeap, 1f);
            var strict = StatText.Describe(Stat.FirstSwarm, 1f);
            string levelNote = StatText.Describe(Stat.GemLevel, 1f);
            // These two mods differ only by Overs SkillBoard; only the one with the board subject
            // should come out grey.
            string overs = StatText.DescribeMod(new Mod(Stat.CapacityFlat, 2f)
                { Overs = new Subject[] { Subject.SkillBoard } });
            string subject = StatText.DescribeMod(new Mod(Stat.CapacityFlat, 2f));
            // A grant that works from its row reads plain, and the FirstSwarm line, tied to the
            // board, reads grey.
            Ac(!flat.Contains(GemSystem.OffWords)
                   && strict.Contains(GemSystem.OffWords),
               $"off: a working grant plain, a board grant grey ({flat} | {strict})");
            Ac(levelNote.Contains(GemSystem.OffWords) && overs.Contains(GemSystem.OffWords)
                   && !subject.Contains(GemSystem.OffWords),
               $"off: the gems' rows grey, others not ({levelNote} | {overs} | {subject})");
            Ac(GemGrants.RowWorks(GemCatalog.Find("granted-smite"))
                   && GemGrants.RowWorks(GemCatalog.Find("granted-mountain-bell"))
                   && !GemGrants.RowWorks(GemCatalog.Find("granted-siege-ballista")),
               "off: Smite and the Bell from their rows, the Siege Ballista gem not");

            // Switching back on should return the gems to their home slots and remove the off
            // note.
            srv.Value = true;
            yield return W(0.5f);
            AltAttacks.Refresh();
            yield return W(0.2f);
            Ac(GemSystem.On && !GemGrants.Working(Stat.GiantLeap)
                   && AltAttacks.MadeBy(club.m_shared.m_secondaryAttack)
                       != JotunHeir.LeapProvider
                   && GemPlayer.State.At(GemBoard.HomeOf(leap))?.Def == leap
                   && !StatText.Describe(Stat.GemLevel, 1f).Contains(GemSystem.OffWords),
               $"on again: the gem at home, the leap off, no note - mace alt by {AltAttacks.MadeBy(club.m_shared.m_secondaryAttack)?.Id ?? "the game"}");
            // fist is checked for null here because the lookup result is not checked earlier.
            Ac(fist != null && GemPlayer.State.At(GemBoard.HomeOf(fist))?.Def == fist,
               "on again: the dash punch gem at home");
        }
        finally
        {
            // This restore is skipped when the switch is missing, since nothing was changed.
            if (srv != null) srv.Value = was;
            Rows();
            // Without a saved string, the player gets a fresh board.
            if (saved != null) GemPlayer.TestSet(BoardState.Parse(saved));
            else GemPlayer.TestSet(BoardState.Fresh());
            GemPlayer.Invalidate();
            GemRuntime.SchemeChanged();
        }
        Clear(p);
        Rows();
        // This prints either OK or a count such as "3 FAIL(s)", followed by what ErrStop returns.
        Line("  gemsoff1211: " + (acBad != 0 ? acBad + " FAIL(s)" : "OK") + "; errors: " + ErrStop());
    }
}
