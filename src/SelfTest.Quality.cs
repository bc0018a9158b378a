/*
 * A coroutine self-test for the Steel Skin spell gem that runs a fixed chain of casts and waits in
 * the arena, checking each stage with Ac and reporting the failures counted in acBad. The first
 * cast sets the baselines (dur, eOld, eNow, skin) that every later stage compares against: the
 * refused hand recast, the meta-gem trigger, the broken shield, the expiry and the second cast.
 * Shared static state (the gem board, CombatLockOff, MetaEnergy, the skin status) is changed along
 * the way and put back in the finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Steel Skin self-test. A cast pays eitr, applies the status for the gem's duration and raises
    /// the max rune shield by armour × pool. A hand recast is refused while the spell is on, and a meta gem
    /// does not fire it either. Breaking the shield leaves the spell on. When the spell ends the max goes
    /// back, and a new cast works again.</summary>
    public static partial class SelfTest
    {
        /// <summary>
        /// Each yield hands control back to Unity, so every check sees the game state only after
        /// the wait or arena move has played out.
        /// </summary>
        private static IEnumerator SteelSkin1204Step(Player p)
        {
            ErrStart();
            // Resetting acBad here makes the final report count only this step's failed checks.
            acBad = 0;
            // Ends any Steel Skin left on by an earlier step, so eOld is read without the bonus.
            SpellGems.TestEndSkin();
            Clear(p);
            // The 50% shield increase matters, because the expected max divides it back out of
            // eOld to find the flat part.
            Rows(new Mod(Stat.MaxEitrFlat, 600f),
                new Mod(Stat.ArmorFlat, 100f),
                new Mod(Stat.ShieldFlat, 50f),
                new Mod(Stat.ShieldPct, 0.5f) { Form = Form.Inc });
            p.SetGodMode(true);
            yield return ToArena(p);
            {
                // The board text is put back in finally; if it is null, a fresh board is set
                // instead.
                string saved = GemPlayer.Raw;
                var cs = new List<Character>();
                try
                {
                    GemPlayer.CombatLockOff = true;
                    var c0 = GbAt(0, 0);
                    Cell g = GbAt(1, 0);
                    GemDef spell = GemCatalog.Find("spell-steel-skin");
                    var one = Give(p, "SwordIron");
                    yield return Wield(p, one, 4f);
                    var foeS = GbFoe(p, 4f, 0);
                    // Foes go into cs so that finally kills them on every exit, including an early
                    // one.
                    if (foeS != null) cs.Add(foeS);
                    yield return W(0.2f);
                    PassiveTree.Gems.Node hand = GemPlayer.Scheme.Hand;
                    Ac(spell != null && hand != null && hand.Def == spell,
                        "set-up: Steel Skin alone on the board is the sword's hand spell (" + hand?.Def.Id + ")");
                    // This goto leaves the try block, so finally still runs before the label.
                    if (spell == null || hand == null) goto steelSkinDone;
                    // dur is the duration after the rows, and the check wants both it and the
                    // gem's base value at 8 s.
                    float dur = GemCast.Duration(hand, spell.P("duration"), GemCast.Scope(hand));
                    Ac(Mathf.Abs(spell.P("duration") - 8f) < 0.01f && Mathf.Abs(dur - 8f) < 0.01f
                        && Mathf.Abs(spell.P("pool") - 0.15f) < 0.001f, "the gem: duration " + spell.P("duration").ToString("0.##")
                        + " s (with rows " + dur.ToString("0.##") + "), pool " + spell.P("pool").ToString("P0") + " of armour");
                    float armor = p.GetBodyArmor();
                    float incOld = Progress.Current.Stats.Get(Stat.ShieldPct);
                    float eOld = EnergyShield.Max;
                    // Eitr is topped up first so that the amount paid can be measured as the drop
                    // in eitr.
                    p.AddEitr(9999f);
                    float eitrBefore = p.GetEitr();
                    var castOk = SpellGems.TestCast(p);
                    yield return W(0.8f);
                    StatusEffect st = SsOf(p, SpellGems.StatusKey("spell-steel-skin"));
                    // For example, armour 100 with pool 0.15 gives a skin of +15 flat shield.
                    float skin = armor * GemCatalog.Value(spell, "pool", hand.Rank);
                    float incCast = Progress.Current.Stats.Get(Stat.ShieldPct);
                    float incOwn = GemCast.Own(hand).Get(Stat.ShieldPct);
                    // Worked example: if eOld is 75 with incOld 0.5, the flat part is 50. Adding
                    // 15 gives 65, and with incCast at 0.5 (own 0) the expected max is 97.5.
                    float expected = (eOld / (1f + incOld) + skin) * (1f + incCast);
                    float eNow = EnergyShield.Max;
                    Ac(castOk && SpellGems.SkinOn && st != null && Mathf.Abs(st.m_ttl - dur) < 0.05f
                        && eitrBefore - p.GetEitr() > 0.5f,
                        "cast: on " + SpellGems.SkinOn + ", status " + (st != null) + " ttl " + st?.m_ttl.ToString("0.##")
                        + " (want " + dur.ToString("0.##") + "), eitr paid " + (eitrBefore - p.GetEitr()).ToString("0.#"));
                    // Besides matching expected, the cast must raise the increases by exactly the
                    // gem's own amount and push the max above eOld + skin.
                    Ac(armor > 0f && Mathf.Abs(SpellGems.LastSkin - skin) < 0.01f
                        && Mathf.Abs(incCast - (incOld + incOwn)) < 0.001f
                        && Mathf.Abs(eNow - expected) < 0.5f && eNow > eOld + skin,
                        "max rune shield " + eOld.ToString("0.#") + " -> " + eNow.ToString("0.#") + " (want " + expected.ToString("0.#")
                        + "): armour " + armor.ToString("0.#") + " × " + GemCatalog.Value(spell, "pool", hand.Rank).ToString("P1")
                        + " = +" + skin.ToString("0.#") + " flat, increases " + incOld.ToString("P0")
                        + " -> " + incCast.ToString("P0") + " (own " + incOwn.ToString("P0") + ")");
                    Ac(AppliedWard.Of(p) == null || AppliedWard.Of(p).Left <= 0f, "no applied ward: the old absorbing pool is gone");
                    yield return W(1f);
                    // The time left is read after a one-second wait; the recast check then needs
                    // it to be smaller still, which shows the refused cast did not renew it.
                    float remShield = st == null ? 0f : st.m_ttl - st.m_time;
                    float eitrMid = p.GetEitr();
                    int handCount = SpellGems.HandCasts;
                    GemEvent whyEitr;
                    // WhyNot must give a reason, and HandCasts, eitr and the max must all stay as
                    // they were.
                    string refusal = SpellGems.WhyNot(p, out whyEitr);
                    var casts12 = SpellGems.TestCast(p);
                    yield return W(ArenaBumpsMax);
                    StatusEffect mid2 = SsOf(p, SpellGems.StatusKey("spell-steel-skin"));
                    Ac(!casts12 && refusal != null && SpellGems.HandCasts == handCount && p.GetEitr() >= eitrMid - 0.01f
                        && Mathf.Abs(EnergyShield.Max - eNow) < 0.5f && mid2 != null
                        && mid2.m_ttl - mid2.m_time < remShield,
                        "hand recast while on: refused «" + refusal + "», eitr " + eitrMid.ToString("0.#") + " -> " + p.GetEitr().ToString("0.#")
                        + ", max " + EnergyShield.Max.ToString("0.#") + " (was " + eNow.ToString("0.#")
                        + "), time left " + (mid2?.m_ttl - mid2?.m_time)?.ToString("0.##") + " (not renewed from " + remShield.ToString("0.##") + ")");
                    // meta set-up: Steel Skin beside a meta gem that fires on activate
                    GemPlayer.TestSet(GbBoard(new[] { (c0.Id, "activate-hit"), (g.Id, "spell-steel-skin") }));
                    // Invalidate and SchemeChanged rebuild Scheme from the new board, so the node
                    // lookup below finds the activate-hit trigger.
                    GemPlayer.Invalidate();
                    GemRuntime.SchemeChanged();
                    yield return W(ArenaBumpsMax);
                    if (GemPlayer.Scheme.Nodes.TryGetValue(c0.Id, out PassiveTree.Gems.Node trigger) && foeS != null)
                    {
                        MetaEnergy.Clear();
                        // The trigger is filled to full energy so only the active skin can stop
                        // it; the check wants no new fire or run and the fill kept above 0.99.
                        MetaEnergy.Set(trigger, MetaEnergy.Full(trigger));
                        int firesB = MetaEnergy.Fires, runsB = SpellGems.Runs;
                        float eitrM = p.GetEitr();
                        GemRuntime.Fire(MeHit(p, foeS, one, 712001));
                        yield return W(0.2f);
                        Ac(MetaEnergy.Fires == firesB && SpellGems.Runs == runsB && p.GetEitr() >= eitrM - 0.01f
                            && MetaEnergy.Fill(trigger) > 0.99f && Mathf.Abs(EnergyShield.Max - eNow) < 0.5f,
                            "meta gem while on: fires " + (MetaEnergy.Fires - firesB) + ", runs " + (SpellGems.Runs - runsB)
                            + ", eitr " + eitrM.ToString("0.#") + " -> " + p.GetEitr().ToString("0.#") + ", energy "
                            + (MetaEnergy.Fill(trigger) * 100f).ToString("0") + "% kept, max " + EnergyShield.Max.ToString("0.#"));
                    }
                    else Ac(false, "meta set-up: trigger " + (trigger != null) + ", foe " + (foeS != null));
                    // The shield is emptied after returning to the arena, and the spell must stay
                    // on with its max unchanged.
                    yield return ToArena(p);
                    EnergyShield.Current = 0f;
                    yield return W(0.5f);
                    StatusEffect ssz = SsOf(p, SpellGems.StatusKey("spell-steel-skin"));
                    Ac(SpellGems.SkinOn && ssz != null && Mathf.Abs(EnergyShield.Max - eNow) < 0.5f,
                        "shield broken (" + EnergyShield.Current.ToString("0.#")
                        + "): still on " + SpellGems.SkinOn + ", status " + (ssz != null) + ", max " + EnergyShield.Max.ToString("0.#"));
                    // Waits up to dur + 1 s for the skin to run out on its own.
                    yield return SpWait(() => !SpellGems.SkinOn, (dur + 1f)); // ran out...
                    yield return W(1f);
                    // Once ended, the max must fall back to within 0.5 of eOld.
                    Ac(!SpellGems.SkinOn && SsOf(p, SpellGems.StatusKey("spell-steel-skin")) == null
                        && Mathf.Abs(EnergyShield.Max - eOld) < 0.5f,
                        "ended: on " + SpellGems.SkinOn + ", status gone " + (SsOf(p, SpellGems.StatusKey("spell-steel-skin")) == null) + ", max back " + EnergyShield.Max.ToString("0.#")
                        + " (was " + eOld.ToString("0.#") + ")");
                    p.AddEitr(9999f);
                    float eitrAfter = p.GetEitr();
                    var againOk = SpellGems.TestCast(p);
                    yield return W(0.8f);
                    // The second cast must pay eitr and lift the max by at least the same skin as
                    // the first.
                    Ac(againOk && SpellGems.SkinOn && SsOf(p, SpellGems.StatusKey("spell-steel-skin")) != null && eitrAfter - p.GetEitr() > 0.5f
                        && EnergyShield.Max > eOld + skin - 0.5f,
                        "after it ended a cast works again: cast " + againOk + ", on " + SpellGems.SkinOn
                        + ", eitr paid " + (eitrAfter - p.GetEitr()).ToString("0.#") + ", max " + EnergyShield.Max.ToString("0.#"));
                }
                finally
                {
                    // The skin is ended before the board is restored, so its raise does not carry
                    // into later steps.
                    SpellGems.TestEndSkin();
                    foreach (var f in cs) GbKill(f);
                    // Restoring the board needs the same Invalidate and SchemeChanged calls as the
                    // meta set-up before anything reads Scheme again.
                    if (saved != null) GemPlayer.TestSet(BoardState.Parse(saved));
                    else GemPlayer.TestSet(BoardState.Fresh());
                    GemPlayer.Invalidate();
                    GemRuntime.SchemeChanged();
                    AltAttacks.Refresh();
                    MetaEnergy.Clear();
                    GemPlayer.CombatLockOff = false;
                }
            }
            // The label is reached both after the normal run and from the early goto; Clear and
            // empty Rows remove the test's stat rows.
            steelSkinDone:
            Clear(p);
            Rows();
            // Reports this step as OK or with its failure count, together with the errors gathered
            // since ErrStart.
            Line("  steelskin1204: " + (acBad == 0 ? "OK" : (acBad + " FAIL(s)")) + "; errors: " + ErrStop());
        }
    }
}
