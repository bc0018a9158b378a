using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private sealed partial class cnb : IEnumerator<object>, IDisposable, IEnumerator
    {
        /// <summary>
        /// Each case ends by returning true with the next step in aiwl, or by returning false at
        /// the end. The steps must run in numbered order because later checks read values stored by
        /// earlier ones.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            // The step is copied to a local before aiwl is cleared, so the shared cases (10/11,
            // 30/40, 44/45/46) can still tell which step they were entered from.
            int state = aiwl;
            switch (state)
            {
                case 0:
                    // Clearing aiwl to -1 first means a call arriving while a step is running, or
                    // after a step throws, lands in default and ends the sequence.
                    aiwl = -1;
                    aiwn = new zp();
                    // The player is copied onto aiwn before anything else, and every later step
                    // reaches the player through aiwn.p.
                    aiwn.p = p;
                    // Error capture starts here and is read back by ErrStop in the final step.
                    SelfTest.ErrStart();
                    aiwn.bad = 0;
                    // Matching keys are copied into a list first, so the removals do not alter the
                    // key collection while it is being enumerated. Removing them and
                    // pt.sub.active, then recomputing stats, starts the test with no class choice
                    // applied.
                    foreach (string key in aiwn.p.m_customData.Keys.Where(k => k.StartsWith("pt.class.")).ToList())
                        aiwn.p.m_customData.Remove(key);
                    aiwn.p.m_customData.Remove("pt.sub.active");
                    Progress.Current?.RecomputeStats();
                    aiwn.mark = new int[12];
                    // aiwo is a point 2.5 units in front of the player and 1 unit up. It is the
                    // position passed to aiwn.qjl and WeaverFx.Play for the effect sections.
                    aiwo = aiwn.p.transform.position + aiwn.p.transform.forward * 2.5f + Vector3.up;
                    aiwn.cam0 = GameCamera.instance;
                    // Without a camera, the saved distance falls back to 4.
                    aiwn.dist0 = aiwn.cam0 != null ? aiwn.cam0.m_distance : 4f;
                    aiwn.hud0 = false;
                    aiwn.face = aiwn.p.transform.rotation;
                    // The first yielded value is whatever aiwn.qjk returns after the camera,
                    // distance, HUD flag and facing are stored on aiwn.
                    aiwm = aiwn.qjk();
                    aiwl = 1;
                    return true;
                case 1:
                    aiwl = -1;
                    aiwp = EnvMan.instance;
                    // The current debug time-of-day flag and time are saved in aiwq and aiwr so
                    // the final step can put them back. Without an EnvMan they default to off and
                    // 0.5, and nothing is changed or restored.
                    aiwq = aiwp != null && aiwp.m_debugTimeOfDay;
                    aiwr = aiwp != null ? aiwp.m_debugTime : 0.5f;
                    if (aiwp != null)
                    {
                        aiwp.m_debugTimeOfDay = true;
                        aiwp.m_debugTime = 0.5f;
                        // Forcing the Clear environment at time 0.5 keeps the same lighting for
                        // every effect section in the run.
                        aiwp.SetForceEnvironment("Clear");
                    }
                    aiwm = SelfTest.W(3f);
                    aiwl = 2;
                    return true;
                case 2:
                    aiwl = -1;
                    // Each section passes Rows its complete list, repeating any earlier passive it
                    // still relies on. The final step passes an empty array.
                    SelfTest.Rows(new Mod[]
                    {
                        SelfTest.fjl(Stat.ResonanceCharges)
                    });
                    // Reset runs after the rows are installed and before any hit, so the counts
                    // checked in step 5 come only from this section's hits.
                    ElementWeaver.Reset();
                    aiwm = SelfTest.W(0.3f);
                    aiwl = 3;
                    return true;
                case 3:
                    aiwl = -1;
                    // The check in step 5 expects Dominant to return element 2 for this mix of
                    // fire 10 and lightning 25 plus a slash part.
                    HitData.DamageTypes damage = new HitData.DamageTypes { m_fire = 10f, m_lightning = 25f, m_slash = SweepRadius };
                    aiws = ElementWeaver.Dominant(damage);
                    aiwn.qji();
                    // Two hits of element 0 are expected to leave one charge (aiwt), so a repeated
                    // element does not add a second charge. Element 1 then adds another.
                    ElementWeaver.Hit(0);
                    ElementWeaver.Hit(0);
                    aiwt = ElementWeaver.Charges;
                    ElementWeaver.Hit(1);
                    aiwm = aiwn.qjl(aiwo);
                    aiwl = 4;
                    return true;
                case 4:
                    aiwl = -1;
                    // Hitting with the dominant element found above (expected 2) supplies the
                    // third distinct element, for an expected total of 3 charges.
                    ElementWeaver.Hit(aiws);
                    aiwm = aiwn.qjm("three-voices");
                    aiwl = 5;
                    return true;
                case 5:
                    aiwl = -1;
                    // Worked case: aiws 2, aiwt 1 and Charges 3 pass. Any other combination fails,
                    // and the message shows all three values.
                    aiwn.qjh(aiws == 2 && aiwt == 1 && ElementWeaver.Charges == 3, $"Three Voices: mixed hit -> element {aiws}, two fire hits -> {aiwt} charge, three elements -> {ElementWeaver.Charges} (expected 2, 1, 3)");
                    aiwn.qjj("Three Voices", new WeaverFx.Cue[] { WeaverFx.Cue.Charge, WeaverFx.Cue.Full });
                    // aiwu now holds the base charge duration. Step 6 passes only if the duration
                    // under the +50% buff duration row is within 0.05 s of 1.5 times it, so 10 s
                    // must become 15 s.
                    aiwu = ElementWeaver.Seconds("weaver.charge-seconds");
                    SelfTest.Rows(new Mod[]
                    {
                        SelfTest.fjl(Stat.ResonanceCharges),
                        SelfTest.fjm(Stat.BuffDurationPct, 0.5f)
                    });
                    aiwm = SelfTest.W(0.3f);
                    aiwl = 6;
                    return true;
                case 6:
                    aiwl = -1;
                    float seconds1 = ElementWeaver.Seconds("weaver.charge-seconds");
                    aiwn.qjh(Mathf.Abs(seconds1 - aiwu * 1.5f) < 0.05f, $"Three Voices scaling: charge lasts {aiwu:0.#} s -> {seconds1:0.#} s with +50% buff duration (expected x1.5)");
                    SelfTest.Rows(new Mod[]
                    {
                        SelfTest.fjl(Stat.ResonanceCharges),
                        SelfTest.fjl(Stat.ResonanceConcord)
                    });
                    ElementWeaver.Reset();
                    aiwm = SelfTest.W(0.3f);
                    aiwl = 7;
                    return true;
                case 7:
                    aiwl = -1;
                    // With Concord installed, three distinct hits are made and aiwt snapshots
                    // Released. Step 9 expects that count to grow by exactly one after the cast in
                    // step 8, with no charges left.
                    ElementWeaver.Hit(0);
                    ElementWeaver.Hit(1);
                    ElementWeaver.Hit(2);
                    aiwt = ElementWeaver.Released;
                    aiwn.qji();
                    aiwm = aiwn.qjl(aiwo);
                    aiwl = 8;
                    return true;
                case 8:
                    aiwl = -1;
                    ElementWeaver.Cast(null, 0);
                    aiwm = aiwn.qjm("concord");
                    aiwl = 9;
                    return true;
                case 9:
                    aiwl = -1;
                    HitData.DamageTypes damage1 = new HitData.DamageTypes { m_fire = 100f };
                    // For a 100 fire hit, the returned extra must equal 100 times
                    // weaver.concord-share, and ConcordExtra must leave equal frost and lightning
                    // amounts in damage1. With a share of 0.3 the extra must be 30.
                    float extra1 = ElementWeaver.ConcordExtra(ref damage1);
                    float share = Tunables.Of("weaver.concord-share");
                    aiwn.qjh(ElementWeaver.Released - aiwt == 1 && ElementWeaver.Charges == 0 && Mathf.Abs(extra1 - 100f * share) < 0.01f && Mathf.Abs(damage1.m_frost - damage1.m_lightning) < 0.01f, $"Concord: released {ElementWeaver.Released - aiwt}, charges left {ElementWeaver.Charges}, extra {extra1:0.#} of 100 (expected 1, 0, {100f * share:0.#} split evenly)");
                    // ConcordHit is played directly at aiwo, facing back toward the player, before
                    // qjj lists it together with Release for this section.
                    WeaverFx.Play(WeaverFx.Cue.ConcordHit, -1, aiwo, -aiwn.p.transform.forward, 0.6f);
                    aiwn.qjj("Concord", new WeaverFx.Cue[] { WeaverFx.Cue.Release, WeaverFx.Cue.ConcordHit });
                    HitData.DamageTypes damage2 = new HitData.DamageTypes { m_fire = 150f };
                    float extra2 = ElementWeaver.ConcordExtra(ref damage2);
                    // A 150 fire hit must give 1.5 times the extra from the 100 hit, so the extra
                    // follows the size of the hit.
                    aiwn.qjh(Mathf.Abs(extra2 - extra1 * 1.5f) < 0.05f, $"Concord scaling: a hit 50% stronger (any damage increase or crit) gains {extra1:0.#} -> {extra2:0.#} (expected x1.5)");
                    SelfTest.Rows(new Mod[]
                    {
                        SelfTest.fjl(Stat.ResonanceCharges),
                        SelfTest.fjl(Stat.ResonanceConcord),
                        SelfTest.fjl(Stat.ElementAttunement)
                    });
                    ElementWeaver.Reset();
                    aiwm = SelfTest.W(0.3f);
                    aiwl = 10;
                    return true;
                case 10:
                case 11:
                    aiwl = -1;
                    // Steps 10 and 11 form a loop. Step 10 sets aiwt to 0, each pass through step
                    // 11 adds one, and a fire cast is made while aiwt is below 4. That gives four
                    // casts (at 0, 1, 2, 3), each followed by a yield of W(0.3f).
                    if (state == 10)
                    {
                        aiwn.qji();
                        aiwt = 0;
                    }
                    else
                    {
                        aiwt++;
                    }
                    if (aiwt < 4)
                    {
                        ElementWeaver.Cast(null, 0);
                        aiwm = SelfTest.W(0.3f);
                        aiwl = 11;
                        return true;
                    }
                    aiwm = aiwn.qjl(aiwo);
                    aiwl = 12;
                    return true;
                case 12:
                    aiwl = -1;
                    // This cast, after the four in the loop, is the fifth fire cast the step 13
                    // message refers to.
                    ElementWeaver.Cast(null, 0);
                    aiwm = aiwn.qjm("single-voice");
                    aiwl = 13;
                    return true;
                case 13:
                    aiwl = -1;
                    // After five casts, stacks must already equal weaver.attune-max, and burning
                    // build-up must be that stack count times weaver.attune-buildup. With a max of
                    // 3 and 0.1 per stack, that is +30%.
                    int stacks1 = ElementWeaver.Stacks;
                    float buildUp = SelfTest.fjn().Get(Stat.AilmentBuildPct, Subjects.Of(new Subject[] { Subject.Burning }).Slotted());
                    // Three distinct hits build charges, and the fire cast after them is the
                    // release cast. Stacks must stay at the maximum through that release, while a
                    // single cold cast (element 1) must drop them to 0 and set Attuned to 1.
                    ElementWeaver.Hit(0);
                    ElementWeaver.Hit(1);
                    ElementWeaver.Hit(2);
                    ElementWeaver.Cast(null, 0);
                    int stacks2 = ElementWeaver.Stacks;
                    ElementWeaver.Cast(null, 1);
                    int stacks3 = ElementWeaver.Stacks;
                    // aiwu keeps weaver.attune-buildup for the scaling check in step 14.
                    aiwu = Tunables.Of("weaver.attune-buildup");
                    int maxStacks = Mathf.RoundToInt(Tunables.Of("weaver.attune-max"));
                    aiwn.qjh(stacks1 == maxStacks && Mathf.Abs(buildUp - maxStacks * aiwu) < 0.001f && stacks2 == maxStacks && stacks3 == 0 && ElementWeaver.Attuned == 1, $"Single Voice: 5 fire casts -> {stacks1} stacks, burning build-up +{buildUp:P0}; release cast -> {stacks2}; a cold cast -> {stacks3}, attuned {ElementWeaver.Attuned} (expected {maxStacks}, +{maxStacks * aiwu:P0}, {maxStacks}, 0, 1)");
                    aiwn.qjj("Single Voice", new WeaverFx.Cue[] { WeaverFx.Cue.Attune, WeaverFx.Cue.AttuneFull });
                    SelfTest.Rows(new Mod[]
                    {
                        SelfTest.fjl(Stat.ResonanceCharges),
                        SelfTest.fjl(Stat.ElementAttunement),
                        SelfTest.fjm(Stat.AilmentBuildPct, 0.5f, Subject.Burning)
                    });
                    ElementWeaver.Reset();
                    aiwm = SelfTest.W(0.3f);
                    aiwl = 14;
                    return true;
                case 14:
                    aiwl = -1;
                    // Three fire casts after Reset are expected to give 2 stacks. With the +50%
                    // burning row and 0.1 per stack, build-up must read 0.5 + 0.2 = 70%, added to
                    // the row rather than multiplied by it.
                    for (int index1 = 0; index1 < 3; ++index1)
                        ElementWeaver.Cast(null, 0);
                    float burning = SelfTest.fjn().Get(Stat.AilmentBuildPct, Subjects.Of(new Subject[] { Subject.Burning }).Slotted());
                    aiwn.qjh(Mathf.Abs(burning - (0.5f + 2f * aiwu)) < 0.001f, $"Single Voice scaling: burning build-up with a +50% row and 2 stacks {burning:P0} (expected {0.5f + 2f * aiwu:P0}, added, not multiplied)");
                    SelfTest.Rows(new Mod[]
                    {
                        SelfTest.fjl(Stat.ResonanceCharges),
                        SelfTest.fjl(Stat.ElementAttunement),
                        SelfTest.fjl(Stat.ResonantMantle)
                    });
                    ElementWeaver.Reset();
                    aiwm = SelfTest.W(0.3f);
                    aiwl = 15;
                    return true;
                case 15:
                    aiwl = -1;
                    // Six fire casts attune the player to fire. The hits of elements 0 and 1 here,
                    // and of 2 in step 16, leave charges of all three elements for the mantle
                    // check.
                    for (int index2 = 0; index2 < 6; ++index2)
                        ElementWeaver.Cast(null, 0);
                    aiwn.qji();
                    ElementWeaver.Hit(0);
                    ElementWeaver.Hit(1);
                    aiwm = aiwn.qjl(aiwo);
                    aiwl = 16;
                    return true;
                case 16:
                    aiwl = -1;
                    ElementWeaver.Hit(2);
                    aiwm = aiwn.qjm("mantle");
                    aiwl = 17;
                    return true;
                case 17:
                    aiwl = -1;
                    StatSet stats1 = SelfTest.fjn();
                    // Fire resistance must be the larger of the attunement and charge amounts, not
                    // their sum. With 0.25 and 0.15, fire reads 25%, not 40%, while cold, which
                    // has only a charge, reads 15%.
                    float fire1 = Resistances.Of(stats1, Subject.Fire, 0f);
                    float frost1 = Resistances.Of(stats1, Subject.Frost, 0f);
                    // aiwu holds weaver.mantle-charge for step 18.
                    aiwu = Tunables.Of("weaver.mantle-charge");
                    float attune = Tunables.Of("weaver.mantle-attune");
                    aiwn.qjh(Mathf.Abs(fire1 - Mathf.Max(attune, aiwu)) < 0.001f && Mathf.Abs(frost1 - aiwu) < 0.001f, $"Elemental Mantle: fire {fire1:P0}, cold {frost1:P0} (expected {Mathf.Max(attune, aiwu):P0} - not {attune + aiwu:P0} -, {aiwu:P0})");
                    aiwn.qjj("Elemental Mantle", new WeaverFx.Cue[] { WeaverFx.Cue.Mantle });
                    SelfTest.Rows(new Mod[]
                    {
                        SelfTest.fjl(Stat.ResonanceCharges),
                        SelfTest.fjl(Stat.ElementAttunement),
                        SelfTest.fjl(Stat.ResonantMantle),
                        new Mod(Stat.ResistancePct, 0.2f, false) { Overs = new Subject[] { Subject.Frost } },
                        new Mod(Stat.ResistancePct, 0.7f, false) { Overs = new Subject[] { Subject.Fire } }
                    });
                    aiwm = SelfTest.W(0.3f);
                    aiwl = 18;
                    return true;
                case 18:
                    aiwl = -1;
                    StatSet stats2 = SelfTest.fjn();
                    float frost2 = Resistances.Of(stats2, Subject.Frost, 0f);
                    float fire2 = Resistances.Of(stats2, Subject.Fire, 0f);
                    aiwn.qjh(Mathf.Abs(frost2 - (0.2f + aiwu)) < 0.001f && fire2 <= Resistances.Cap(stats2, Subject.Fire) + 0.0001f, $"Elemental Mantle scaling: cold with a +20% row {frost2:P0} (expected {0.2f + aiwu:P0}), fire with +70% {fire2:P0} (expected capped at {Resistances.Cap(stats2, Subject.Fire):P0})");
                    SelfTest.Rows(new Mod[]
                    {
                        SelfTest.fjl(Stat.ResonanceCharges),
                        SelfTest.fjl(Stat.PatternShift)
                    });
                    ElementWeaver.Reset();
                    aiwm = SelfTest.W(0.3f);
                    aiwl = 19;
                    return true;
                case 19:
                    aiwl = -1;
                    ElementWeaver.Hit(0);
                    ElementWeaver.Hit(1);
                    ElementWeaver.Hit(2);
                    aiwn.qji();
                    // With three charges built, a cast of element 2 is expected to make the shift
                    // ready, and aiwv records that.
                    ElementWeaver.Cast(null, 2);
                    aiwv = ElementWeaver.ShiftReady;
                    aiwm = aiwn.qjl(aiwo);
                    aiwl = 20;
                    return true;
                case 20:
                    aiwl = -1;
                    // Begin is tried first with the same element (expected refused) and then with
                    // another element (expected to take the shift). A third try must be refused
                    // because the shift has been used.
                    aiww = ElementWeaver.Begin(null, 2);
                    aiwx = ElementWeaver.Begin(null, 0);
                    aiwy = ElementWeaver.Begin(null, 1);
                    aiwm = aiwn.qjm("pattern-shift");
                    aiwl = 21;
                    return true;
                case 21:
                    aiwl = -1;
                    aiwn.qjh((aiwv && !aiww) & aiwx && !aiwy, $"Pattern Shift: ready {aiwv}, same element took it {aiww}, another took it {aiwx}, a second cast {aiwy} (expected True, False, True, False)");
                    aiwn.qjj("Pattern Shift", new WeaverFx.Cue[] { WeaverFx.Cue.ShiftReady, WeaverFx.Cue.ShiftCast });
                    SelfTest.Rows(new Mod[]
                    {
                        SelfTest.fjl(Stat.ResonanceCharges),
                        SelfTest.fjl(Stat.PatternShift),
                        SelfTest.fjm(Stat.CastSpeedPct, 0.5f)
                    });
                    ElementWeaver.Reset();
                    aiwm = SelfTest.W(0.3f);
                    aiwl = 22;
                    return true;
                case 22:
                    aiwl = -1;
                    // aiwu is the cast speed with the +50% row alone, so step 23 can check that
                    // the shift bonus is added on top of it.
                    aiwu = SelfTest.fjn().Get(Stat.CastSpeedPct);
                    ElementWeaver.Hit(0);
                    ElementWeaver.Hit(1);
                    ElementWeaver.Hit(2);
                    ElementWeaver.Cast(null, 2);
                    // Eitr is topped up before StartAttack, and the current weapon is saved. aixa
                    // records whether the attack started, and the step 23 message shows both with
                    // the eitr values; this step yields null.
                    aiwn.p.AddEitr(999f);
                    aiwz = aiwn.p.GetCurrentWeapon();
                    aixa = aiwn.p.StartAttack(null, false);
                    aiwm = null;
                    aiwl = 23;
                    return true;
                case 23:
                    aiwl = -1;
                    // While the shifted fire cast runs, cast speed must equal the baseline plus
                    // weaver.shift-speed as one sum. For example, 50% plus 20% must read 70%.
                    float castSpeed = SelfTest.fjn().Get(Stat.CastSpeedPct);
                    bool shifted = ElementWeaver.Hastening(aiwn.p);
                    float shiftSpeed = Tunables.Of("weaver.shift-speed");
                    aiwn.qjh(shifted && Mathf.Abs(castSpeed - aiwu - shiftSpeed) < 0.001f, $"Pattern Shift scaling: cast speed {aiwu:P0} -> {castSpeed:P0} while the shifted fire cast runs (cast started {aixa} with {aiwz?.m_shared?.m_name ?? "nothing"}, eitr {aiwn.p.GetEitr():0}/{aiwn.p.GetMaxEitr():0}, shifted {shifted}) (expected +{shiftSpeed:P0} on top, one sum)");
                    // After this W(2.5f) yield, step 24 expects Hastening to be false and cast
                    // speed back to the aiwu baseline.
                    aiwm = SelfTest.W(2.5f);
                    aiwl = 24;
                    return true;
                case 24:
                    aiwl = -1;
                    aiwn.qjh(!ElementWeaver.Hastening(aiwn.p) && Mathf.Abs(SelfTest.fjn().Get(Stat.CastSpeedPct) - aiwu) < 0.001f, $"Pattern Shift: the bonus ends with that cast ({SelfTest.fjn().Get(Stat.CastSpeedPct):P0}, expected {aiwu:P0})");
                    aiwz = null;
                    SelfTest.Rows(new Mod[]
                    {
                        SelfTest.fjm(Stat.AilmentBuildPct, 0.5f, Subject.Shock, Subject.VsBurning)
                    });
                    aiwm = SelfTest.W(0.3f);
                    aiwl = 25;
                    return true;
                case 25:
                    aiwl = -1;
                    // The row names Shock with VsBurning, so shock build-up must read 50% when
                    // VsBurning is in the subject list and 0% for plain shock.
                    float vsBurning = SelfTest.fjn().Get(Stat.AilmentBuildPct, Subjects.Of(new Subject[] { Subject.Shock, Subject.VsBurning }).Slotted());
                    float otherwise = SelfTest.fjn().Get(Stat.AilmentBuildPct, Subjects.Of(new Subject[] { Subject.Shock }).Slotted());
                    aiwn.qjh(Mathf.Abs(vsBurning - 0.5f) < 0.001f && otherwise == 0f, $"Thunder over Embers: shock build-up vs burning {vsBurning:P0}, otherwise {otherwise:P0} (expected 50%, 0%)");
                    SelfTest.Rows(new Mod[]
                    {
                        SelfTest.fjm(Stat.AilmentBuildPct, 0.5f, Subject.Shock, Subject.VsBurning),
                        SelfTest.fjm(Stat.AilmentBuildPct, 0.5f, Subject.Shock, Subject.VsBurning)
                    });
                    aiwm = SelfTest.W(0.3f);
                    aiwl = 26;
                    return true;
                case 26:
                    aiwl = -1;
                    // Two identical conditional rows must add to a single 100%.
                    float twoRows = SelfTest.fjn().Get(Stat.AilmentBuildPct, Subjects.Of(new Subject[] { Subject.Shock, Subject.VsBurning }).Slotted());
                    aiwn.qjh(Mathf.Abs(twoRows - 1f) < 0.001f, $"Thunder over Embers scaling: two such rows {twoRows:P0} (expected 100%, one sum)");
                    aiwn.qji();
                    aiwm = aiwn.qjl(aiwo);
                    aiwl = 27;
                    return true;
                case 27:
                    aiwl = -1;
                    // ThunderEmbers is played directly at aiwo, pointing up, between the qjl and
                    // qjm calls of this section.
                    WeaverFx.Play(WeaverFx.Cue.ThunderEmbers, 2, aiwo, Vector3.up, 1f);
                    aiwm = aiwn.qjm("thunder-over-embers");
                    aiwl = 28;
                    return true;
                case 28:
                    aiwl = -1;
                    aiwn.qjj("Thunder over Embers", new WeaverFx.Cue[] { WeaverFx.Cue.ThunderEmbers });
                    SelfTest.Rows(new Mod[]
                    {
                        SelfTest.fjl(Stat.FlameMemory),
                        SelfTest.fjl(Stat.QuietStorm)
                    });
                    aiwm = SelfTest.W(0.3f);
                    aiwl = 29;
                    return true;
                case 29:
                    aiwl = -1;
                    // A Greyling is spawned 3 units in front of the player for the ailment checks.
                    // If Mob returns null, step 30 skips both sections.
                    aixb = SelfTest.Mob(aiwn.p, "Greyling", aiwn.p.transform.position + aiwn.p.transform.forward * 3f);
                    aiwm = SelfTest.W(0.6f);
                    aiwl = 30;
                    return true;
                case 30:
                case 40:
                    aiwl = -1;
                    // Step 30 arrives here with a mob or with null, and step 40 returns here after
                    // the Quiet Storm section. Only the live-mob branch of step 30 returns inside
                    // the if. The skip branch and step 40 both fall through to the shared clean-up
                    // below and continue at step 41.
                    if (state == 40)
                    {
                        // Chill is held again before one extension is measured with the +50% chill
                        // duration row. That extension must be 1.5 times aixh, the extension
                        // measured in step 39 without the row.
                        AilmentGauges.Hold(aixb, AilmentGauges.Kind.Chill);
                        float extension = ElementWeaver.StormProlong(aixb, aiwn.p);
                        aiwn.qjh(Mathf.Abs(extension - aixh * 1.5f) < 0.05f, $"Quiet Storm scaling: one extension {aixh:0.##} s -> {extension:0.##} s with +50% chill duration (expected x1.5)");
                        ZNetScene.instance.Destroy(aixb.gameObject);
                    }
                    else if (aixb == null)
                    {
                        SelfTest.Line("  Memory of Flame / Quiet Storm: SKIP, no Greyling");
                    }
                    else
                    {
                        // The mob's AI is disabled and its health is set to 50000 before 100
                        // burning is applied. Steps 31 to 40 all use this same mob.
                        MonsterAI monsterAI = aixb.GetComponent<MonsterAI>();
                        if (monsterAI != null)
                            monsterAI.enabled = false;
                        aixb.SetMaxHealth(50000f);
                        aixb.SetHealth(50000f);
                        DamagingAilments.Apply(Subject.Burning, aixb, aiwn.p, 100f, null, -1);
                        aiwm = SelfTest.W(0.2f);
                        aiwl = 31;
                        return true;
                    }
                    // The mob reference is dropped on both paths. The next section installs the
                    // charge and mantle rows and resets the weaver before step 41.
                    aixb = null;
                    SelfTest.Rows(new Mod[]
                    {
                        SelfTest.fjl(Stat.ResonanceCharges),
                        SelfTest.fjl(Stat.ResonantMantle)
                    });
                    ElementWeaver.Reset();
                    aiwm = SelfTest.W(0.3f);
                    aiwl = 41;
                    return true;
                case 31:
                    aiwl = -1;
                    aiwn.qji();
                    aiwm = aiwn.qjl(aixb.GetCenterPoint());
                    aiwl = 32;
                    return true;
                case 32:
                    aiwl = -1;
                    // aiwu now holds the burning packets left before the release. FlameRelease is
                    // given 4 s of chill, and step 33 expects a positive surge and more packets
                    // afterwards.
                    aiwu = DamagingAilments.PacketsLeft(aixb, Subject.Burning);
                    aixc = ElementWeaver.FlameRelease(aixb, aiwn.p, 4f);
                    aixd = DamagingAilments.PacketsLeft(aixb, Subject.Burning);
                    aiwm = aiwn.qjm("memory-of-flame");
                    aiwl = 33;
                    return true;
                case 33:
                    aiwl = -1;
                    aiwn.qjh(aixc > 0f && aixd > aiwu, $"Memory of Flame: burning left {aiwu:0} -> {aixd:0}, surge {aixc:0.#} from 4 s of chill (expected more)");
                    aiwn.qjj("Memory of Flame", new WeaverFx.Cue[] { WeaverFx.Cue.FlameSurge });
                    SelfTest.Rows(new Mod[]
                    {
                        SelfTest.fjl(Stat.FlameMemory),
                        SelfTest.fjl(Stat.QuietStorm),
                        SelfTest.fjm(Stat.AilmentDamagePct, 0.5f, Subject.Burning)
                    });
                    aiwm = SelfTest.W(0.4f);
                    aiwl = 34;
                    return true;
                case 34:
                    aiwl = -1;
                    // Burning is applied again now that the +50% burning damage row is installed,
                    // and step 35 measures the surge from this burn.
                    DamagingAilments.Apply(Subject.Burning, aixb, aiwn.p, 100f, null, -1);
                    aiwm = SelfTest.W(0.1f);
                    aiwl = 35;
                    return true;
                case 35:
                    aiwl = -1;
                    float surge = ElementWeaver.FlameRelease(aixb, aiwn.p, 4f);
                    // The tolerance is 5% of the first surge plus 0.1. With a first surge of 20,
                    // the second must land within 1.1 of 30.
                    aiwn.qjh(Mathf.Abs(surge - aixc * 1.5f) < aixc * 0.05f + 0.1f, $"Memory of Flame scaling: surge {aixc:0.#} -> {surge:0.#} with +50% burning damage (expected x1.5)");
                    SelfTest.Rows(new Mod[]
                    {
                        SelfTest.fjl(Stat.FlameMemory),
                        SelfTest.fjl(Stat.QuietStorm)
                    });
                    aiwm = SelfTest.W(0.4f);
                    aiwl = 36;
                    return true;
                case 36:
                    aiwl = -1;
                    // Chill is held and the frost status added without any shock, so StormProlong
                    // must return 0 here (aixe). Shock is applied only after that measurement.
                    AilmentGauges.Hold(aixb, AilmentGauges.Kind.Chill);
                    aixb.GetSEMan().AddStatusEffect(SEMan.s_statusEffectFrost, true, 0, 0f, -1);
                    aixe = ElementWeaver.StormProlong(aixb, aiwn.p);
                    ShockAilment.Apply(aixb, aiwn.p, 0.3f, 8f, -1);
                    aiwm = SelfTest.W(0.2f);
                    aiwl = 37;
                    return true;
                case 37:
                    aiwl = -1;
                    // aixa is reused here to record whether the lightning status is on the mob,
                    // and aixf keeps the chill time left before any extension.
                    aixa = DamageNet.Has(aixb, SEMan.s_statusEffectLightning);
                    aixf = AilmentGauges.LifeLeft(aixb, AilmentGauges.Kind.Chill);
                    aiwn.qji();
                    aiwm = aiwn.qjl(aixb.GetCenterPoint());
                    aiwl = 38;
                    return true;
                case 38:
                    aiwl = -1;
                    aixg = ElementWeaver.StormProlong(aixb, aiwn.p);
                    aiwm = aiwn.qjm("quiet-storm");
                    aiwl = 39;
                    return true;
                case 39:
                    aiwl = -1;
                    // Together with the call in step 38, this makes 21 extensions. The chill left
                    // must exceed aixf but stay within weaver.storm-max times the duration factor
                    // plus 4 s; with a max of 6 and a factor of 1, that limit is 10 s (plus 0.1
                    // tolerance).
                    float prolonged = aixg;
                    for (int index3 = 0; index3 < 20; ++index3)
                        prolonged += ElementWeaver.StormProlong(aixb, aiwn.p);
                    float chillLeft = AilmentGauges.LifeLeft(aixb, AilmentGauges.Kind.Chill);
                    // The factor comes from the general and chill-specific ailment duration
                    // bonuses, added together and passed to EffectDuration.Factor.
                    float factor = EffectDuration.Factor(aiwn.p, ElementalBonuses.Read(aiwn.p, Stat.AilmentDurationPct) + ElementalBonuses.Read(aiwn.p, Stat.AilmentDurationPct, Subject.Chill));
                    float most = Tunables.Of("weaver.storm-max") * factor + 4f;
                    aiwn.qjh(aixe == 0f & aixa && chillLeft > aixf && chillLeft <= most + 0.1f, $"Quiet Storm: unshocked {aixe:0.#} s; shocked {aixa}, chill {aixf:0.#} -> {chillLeft:0.#} s after 21 hits (expected 0, True, longer, at most {most:0.#} = hold {Tunables.Of("weaver.storm-max") * factor:0.#} + melt)");
                    aiwn.qjj("Quiet Storm", new WeaverFx.Cue[] { WeaverFx.Cue.StormExtend });
                    // After the check, chill is held again and one extension is stored in aixh as
                    // the baseline for the scaling check in step 40.
                    AilmentGauges.Hold(aixb, AilmentGauges.Kind.Chill);
                    aixh = ElementWeaver.StormProlong(aixb, aiwn.p);
                    SelfTest.Rows(new Mod[]
                    {
                        SelfTest.fjl(Stat.FlameMemory),
                        SelfTest.fjl(Stat.QuietStorm),
                        SelfTest.fjm(Stat.AilmentDurationPct, 0.5f, Subject.Chill)
                    });
                    aiwm = SelfTest.W(0.4f);
                    aiwl = 40;
                    return true;
                case 41:
                    aiwl = -1;
                    // aixh is reused for cold resistance before any charge. Hit(1) should add one
                    // cold charge, raising that value by weaver.mantle-charge; this step yields
                    // null.
                    aixh = Resistances.Of(SelfTest.fjn(), Subject.Frost, 0f);
                    ElementWeaver.Hit(1);
                    aiwm = null;
                    aiwl = 42;
                    return true;
                case 42:
                    aiwl = -1;
                    aixg = Resistances.Of(SelfTest.fjn(), Subject.Frost, 0f);
                    // A leather helmet is given and stats are previewed as if it were worn. aixf
                    // holds the preview's cold resistance, or -1 when no item came back, and aixe
                    // holds the live value read after the preview.
                    aiwz = SelfTest.GiveRaw(aiwn.p, "HelmetLeather");
                    aixi = aiwz != null ? Progress.Current.StatsAsIfWorn(aiwz, null) : null;
                    aixf = aixi != null ? Resistances.Of(aixi, Subject.Frost, 0f) : -1f;
                    aixe = Resistances.Of(SelfTest.fjn(), Subject.Frost, 0f);
                    // TestExpire(1) ends the cold charge, so step 43 can check that resistance
                    // returns to aixh.
                    ElementWeaver.TestExpire(1);
                    aiwm = null;
                    aiwl = 43;
                    return true;
                case 43:
                    aiwl = -1;
                    float afterCharge = Resistances.Of(SelfTest.fjn(), Subject.Frost, 0f);
                    float mantleCharge = Tunables.Of("weaver.mantle-charge");
                    // The check requires four things: the charge adds exactly mantle-charge,
                    // taking a preview leaves the live value unchanged, and the value drops back
                    // when the charge expires. When a preview exists, it must also include the
                    // charge.
                    aiwn.qjh(Mathf.Abs(aixg - aixh - mantleCharge) < 0.001f && Mathf.Abs(aixe - aixg) < 0.001f && Mathf.Abs(afterCharge - aixh) < 0.001f && (aixi == null || Mathf.Abs(aixf - aixg) < 0.001f), $"previews: cold resistance {aixh:P0} -> {aixg:P0} with a charge, preview {aixf:P0}, live after the preview {aixe:P0}, after the charge ends {afterCharge:P0} (expected +{mantleCharge:P0}, same in the preview, unchanged, back to {aixh:P0})");
                    // The helmet is removed only if it was given, and both references are cleared
                    // either way.
                    if (aiwz != null)
                        aiwn.p.GetInventory().RemoveItem(aiwz);
                    aiwz = null;
                    aixi = null;
                    SelfTest.Rows(new Mod[]
                    {
                        SelfTest.fjl(Stat.ResonanceCharges),
                        SelfTest.fjl(Stat.ElementAttunement),
                        SelfTest.fjl(Stat.ResonantMantle)
                    });
                    ElementWeaver.Reset();
                    aiwm = SelfTest.W(0.3f);
                    aiwl = 44;
                    return true;
                case 44:
                case 45:
                case 46:
                    aiwl = -1;
                    // Steps 44 to 46 share this body. Step 44 measures costs and starts the hit
                    // loop, step 45 continues that loop, and step 46 is the later wait loop for
                    // the class tree.
                    if (state == 46)
                    {
                        aixf++;
                    }
                    else
                    {
                        if (state == 44)
                        {
                            // MeasureForTest returns the full recompute time in aixe and the
                            // difference update time in aixf, both in ms. aiwt keeps the
                            // FullRecomputes count so the recomputes during the loop can be
                            // reported.
                            ElementWeaver.MeasureForTest(20, out aixe, out aixf);
                            aiwt = ElementWeaver.FullRecomputes;
                            aiws = 0;
                        }
                        else
                        {
                            aiws++;
                        }
                        // Thirty hits cycle through elements 0, 1 and 2, with a null yield after
                        // each. aiws counts them.
                        if (aiws < 30)
                        {
                            ElementWeaver.Hit(aiws % 3);
                            aiwm = null;
                            aiwl = 45;
                            return true;
                        }
                        // The difference update passes if it is below the larger of 0.5 ms and a
                        // quarter of the full time. With a 4 ms full recompute, the limit is 1 ms;
                        // with 1 ms, it is 0.5 ms.
                        aiwn.qjh(aixf < Mathf.Max(0.5f, aixe * 0.25f), $"live rows cost: full recompute {aixe:0.###} ms, difference update {aixf:0.###} ms; {ElementWeaver.FullRecomputes - aiwt} full recompute(s) in 30 charge changes (expected the update far cheaper)");
                        // From here, aixf is reused as a count of W(1f) waits.
                        aixf = 0f;
                    }
                    // While the asc-elementalist tree is missing or has no nodes, step 46 yields
                    // W(1f) and adds one to aixf until aixf reaches SweepRadius. After that the
                    // node count is checked whatever the tree's state.
                    if (aixf < SweepRadius && (ClassTrees.Of("asc-elementalist") == null || ClassTrees.Of("asc-elementalist").Nodes.Count == 0))
                    {
                        aiwm = SelfTest.W(1f);
                        aiwl = 46;
                        return true;
                    }
                    ClassTrees.Def def = ClassTrees.Of("asc-elementalist");
                    // rows adds up each node's mod count and appears only in the message; the pass
                    // condition is exactly 17 nodes.
                    int rows = def != null ? def.Nodes.Sum(n => n.Node.Mods.Count) : 0;
                    aiwn.qjh(def != null && def.Nodes.Count == 17, $"class tree: asc-elementalist {(def != null ? def.Nodes.Count : 0)} nodes, {rows} rows from {ClassTrees.Source} (expected 17 nodes)");
                    // Time of day and environment are put back from the values saved in step 1,
                    // and only when an EnvMan was found then.
                    if (aiwp != null)
                    {
                        aiwp.m_debugTimeOfDay = aiwq;
                        aiwp.m_debugTime = aiwr;
                        aiwp.SetForceEnvironment("");
                    }
                    // Clean-up clears the player, passes no rows and resets the weaver. It then
                    // prints OK when aiwn.bad is zero, followed by the errors gathered since
                    // ErrStart.
                    SelfTest.Clear(aiwn.p);
                    SelfTest.Rows(Array.Empty<Mod>());
                    ElementWeaver.Reset();
                    SelfTest.Line("  weaver: " + (aiwn.bad == 0 ? "OK" : $"{aiwn.bad} problem(s)"));
                    SelfTest.Line("  errors: " + SelfTest.ErrStop());
                    // Returning false ends the sequence, and because aiwl stays -1, any later call
                    // reaches default.
                    return false;
                default:
                    return false;
            }
        }
    }
}
