/*
 * Runs two coroutine self-tests of the spell-gem system on the local player. One drives a single
 * gem UI step. The other moves to an arena, casts gems at a spawned foe, and checks Eitr cost
 * cuts, run drain, a poison aura, comet ground patches and support links. Both start error
 * capture, zero the shared acBad counter and enable god mode. Each saves the raw gem board first
 * and restores it in a finally block, so an aborted run still leaves the player's board intact.
 * Each ends with one result line built from acBad and ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private static IEnumerator GemUiOnly(Player p)
    {
        ErrStart();
        // Zeroed after ErrStart so the reported failure count covers only this run.
        acBad = 0;
        Clear(p);
        Rows();
        p.SetGodMode(true);
        string saved = GemPlayer.Raw;
        try
        {
            yield return GemUiStep(p, GbAt(0, 0), GbAt(1, 0), GbAt(1, -1));
        }
        finally
        {
            // A null raw string means there was no saved board, so a fresh board replaces the test
            // one.
            GemPlayer.TestSet(saved != null ? BoardState.Parse(saved) : BoardState.Fresh());
        }
        Clear(p);
        Rows();
        Line("  gemui: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    private static IEnumerator GemsFix1211Step(Player p)
    {
        ErrStart();
        acBad = 0;
        Clear(p);
        // Raises the Eitr ceiling so the casts below have room to pay their costs.
        Rows(new Mod(Stat.MaxEitrFlat, 600f));
        p.SetGodMode(true);
        yield return ToArena(p);

        string savedKeys = GemPlayer.Raw;
        List<Character> spawned = new List<Character>();
        try
        {
            // Cleared again in the finally block, so it never stays set after the test.
            GemPlayer.CombatLockOff = true;
            Node node = GbAt(0, 0);
            ItemDrop.ItemData wand = Give(p, "StaffFireball");
            var dd = wand.m_shared.m_damages;
            // The damage block is read into dd, changed and assigned back whole, so the new 40
            // fire damage reaches the wand's shared data.
            dd.m_fire = 40f;
            wand.m_shared.m_damages = dd;

            yield return Wield(p, wand, 4f);
            Character foe = GbFoe(p, 4f);
            spawned.Add(foe);
            yield return W(0.5f);

            yield return CastGem(node, "spell-wind-at-heel");

            // T2805: the spell's Eitr price, and what a cast pays, before and after the cost cuts
            Node spell = GemPlayer.Scheme.Hand;
            // With no spell in hand the price stays 0, which fails the price > 0 condition below.
            float price = spell == null ? 0f : GemCost.Eitr(spell, wand);
            ((Character)p).AddEitr(9999f);
            float eitBefore = p.GetEitr();
            bool mcOn = SpellGems.TestCast(p);
            float paid = eitBefore - p.GetEitr();
            yield return W(ArenaBumpsMax);

            // Both cuts use the Inc form, and the expectation below treats them as additive: 40% +
            // 10% = 50%.
            Rows(new Mod(Stat.MaxEitrFlat, 600f), new Mod(Stat.EitrCostPct, -0.4f) { Form = Form.Inc },
                new Mod(Stat.CostPct, -0.1f) { Form = Form.Inc });
            yield return W(ArenaBumpsMax);
            float eitrPriceNew = spell == null ? 0f : GemCost.Eitr(spell, wand);
            float eitrTriggerNew = spell == null ? 0f : GemCost.Eitr(spell, wand, true);
            ((Character)p).AddEitr(9999f);
            float eit0 = p.GetEitr();
            bool castAgain = SpellGems.TestCast(p);
            float eitSpent = eit0 - p.GetEitr();
            // Example: a price of 20 should become 10, within 0.05.
            float expect = price * 0.5f;
            // The actual spend must also drop below 55% of the earlier payment but stay above
            // zero. The triggered price must be under MetaEnergy's trigger cost.
            bool barMcOk = mcOn && castAgain && price > 0f && Mathf.Abs(eitrPriceNew - expect) < 0.05f
                && eitSpent < paid * 0.55f && eitSpent > 0f
                && eitrTriggerNew < MetaEnergy.TriggerCost(spell);
            Ac(
                barMcOk,
                $"t2805 eitr: price {price:0.##} -> {eitrPriceNew:0.##} with -40% eitr cost and -10% cost (want {expect:0.##}); "
                + $"paid {paid:0.##} -> {eitSpent:0.##}; "
                + $"triggered {eitrTriggerNew:0.##} < {MetaEnergy.TriggerCost(spell):0.##}");
            // Removes the cost cuts before the drain test.
            Rows(new Mod(Stat.MaxEitrFlat, 600f));
            yield return W(ArenaBumpsMax);
            StatusEffect keyed = SsOf(p, SpellGems.StatusKey("spell-wind-at-heel"));
            // Waits out the buff's remaining time plus half a second, so the baseline drain is
            // measured without it.
            if (keyed != null)
                yield return W(keyed.m_ttl - keyed.m_time + 0.5f);

            // T2804: Wind at Heel cuts what the run drain costs a second
            float drainOff = RunDrain(p);
            yield return CastGem(node, "spell-wind-at-heel");
            ((Character)p).AddEitr(9999f);
            mcOn = SpellGems.TestCast(p);
            yield return W(0.4f);
            float drainOn = RunDrain(p);
            float speedSeen = RunSpeedDrain.SpeedBonus(p);
            // Passes only if the cast happened, a speed bonus is visible, and the drain fell.
            bool drainCut = mcOn && speedSeen > 0f && drainOn < drainOff;
            Ac(drainCut, $"t2804 Wind at Heel: run drain {drainOff:0.###} -> {drainOn:0.###} a second with the buff (speed +{speedSeen:P1})");

            // T2829: Plague Breath ticks and leaves poison stacks on the foe
            Rows(new Mod(Stat.MaxEitrFlat, 600f),
                new Mod(Stat.AilmentBuildPct, 1f) { Form = Form.Flat, Overs = new[] { Subject.Poisoning } });
            yield return W(ArenaBumpsMax);
            // Puts the poison aura on the test node, switches it on, and notifies the aura system
            // so it picks up the new board.
            BoardState auraBoard = GbBoard((node.Id, "poison-aura"));
            auraBoard.On.Add(node.Id);
            GemPlayer.TestSet(auraBoard);
            GemPlayer.Invalidate();
            GemAuras.SchemeChanged();
            yield return W(3.5f);
            // A missing foe counts as zero stacks and fails the check.
            int stacks = foe != null ? DamagingAilments.Count(foe, Subject.Poisoning, p.GetPlayerID()) : 0;
            Ac(GemAuras.PoisonTicks > 0 && stacks > 0,
                $"t2829 Plague Breath: ticks {GemAuras.PoisonTicks}, poison stacks on the foe {stacks}");
            // Clears the board so the aura stops before the comet test.
            GemPlayer.TestSet(BoardState.Fresh());
            GemPlayer.Invalidate();
            GemRuntime.SchemeChanged();
            Rows(new Mod(Stat.MaxEitrFlat, 600f));
            yield return W(ArenaBumpsMax);

            // T2815 - Comet falls on the aimed spot and lays ground patches where it lands
            Rows(new Mod(Stat.MaxEitrFlat, 600f),
                new Mod(Stat.CreateGround, 1f) { Form = Form.Flat, Overs = new[] { Subject.Spell, Subject.Fire } });
            yield return W(ArenaBumpsMax);
            yield return CastGem(node, "spell-comet");
            // Snapshot, so only patches laid by this cast are counted.
            int groundsBefore = GemHits.Grounds;
            ((Character)p).AddEitr(9999f);
            SpellGems.TestAim = foe;
            if (foe != null)
                SpAim(p, foe);
            mcOn = SpellGems.TestCast(p);
            // Waits the comet's configured delay plus one second for it to land.
            yield return W(GemCatalog.Find("spell-comet").P("delay") + 1f);
            Ac(mcOn && GemHits.Grounds > groundsBefore,
                $"t2815 Comet: cast {mcOn}, ground patches laid {GemHits.Grounds - groundsBefore} ({GroundEffects.LastImpact})");
            SpellGems.TestAim = null;
            Rows(new Mod(Stat.MaxEitrFlat, 600f));
            yield return W(ArenaBumpsMax);

            // t2812: borrowed flame does not join gem links; borrowed frost still does
            GemDef borrowedFlame = GemCatalog.Find("spell-fireball");
            // Fireball must refuse the fire support but accept the cold one. A missing Fireball
            // definition fails the check.
            bool linkBorrowedFlame = GemBoard.Supports(GemCatalog.Find("support-weapon-fire"), borrowedFlame);
            bool linkBorrowedFrost = GemBoard.Supports(GemCatalog.Find("support-weapon-cold"), borrowedFlame);
            Ac(
                borrowedFlame != null && !linkBorrowedFlame && linkBorrowedFrost,
                $"t2812 Borrowed: Borrowed Flame links Fireball {linkBorrowedFlame} (want False), "
                + $"Borrowed Frost {linkBorrowedFrost} (want True)");
        }
        finally
        {
            SpellGems.TestAim = null;
            // Spawned foes are killed even when a step throws.
            foreach (Character c in spawned) GbKill(c);
            GemPlayer.TestSet(savedKeys != null ? BoardState.Parse(savedKeys) : BoardState.Fresh());
            GemPlayer.Invalidate();
            GemRuntime.SchemeChanged();
            // Runs after the board is restored so alternate attacks reflect the player's own gems.
            AltAttacks.Refresh();
            GemPlayer.CombatLockOff = false;
        }
        // Stat rows are reset only after the board and flags are restored.
        Clear(p);
        Rows();
        Line("  gemsfix1211: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }
}
