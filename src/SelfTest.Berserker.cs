/*
 * Runs the berserker class checks as one Unity coroutine. It first records the gate, environment
 * debug time and player state, strips every stat row and moves to the arena. It then works through
 * each notable in turn: it sets rows with Rows, drives health, rage and swings, and compares
 * measured values against formulas built from Tunables. All sections share one Bench, so each
 * section resets Rage, Berserker and BerserkerFx.Seen before it measures. A finally block puts
 * back the gate, environment, health and rows even when a step throws, and the last two lines
 * report run.bad and the errors collected since ErrStart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Every measurement is read after yielding, so that health, stat recomputation and effects
        /// have had frames to update. The order of sections matters, because each one leaves rows
        /// and equipment that the next one replaces.
        /// </summary>
        private static IEnumerator BerserkerStep(Player p)
        {
            // Bench carries the per-run state that its helpers share: the player, spawned mobs,
            // the axes and the rage rows. bad is zeroed so that the summary counts only this run.
            ii run = new ii();
            run.p = p;
            // ErrStart is paired with ErrStop at the very end, and ErrStop's result is printed as
            // the error line.
            ErrStart();
            run.bad = 0;

            // Class, stat rows, rage and berserker counters are all cleared before the move to the
            // arena, so nothing from the player's own build or an earlier test leaks into the
            // readings.
            run.xlw();
            Clear(run.p);
            Rows(Array.Empty<Mod>());
            Rage.Reset();
            Berserker.Reset();
            yield return ToArena(run.p);

            // fwd is kept as the facing direction. The Twin Fangs loop feeds it back to RcLook and
            // places the target along it every frame.
            run.fwd = RcOpen(run.p, GbClear);
            run.em = EnvMan.instance;
            // The current debug-time settings are captured here and written back in finally. When
            // there is no EnvMan, nothing is forced, and these values are only used if it exists.
            bool timeOfDay = (run.em != null ? run.em.m_debugTimeOfDay : false);
            float debugTime = (run.em != null ? run.em.m_debugTime : 0.5f);
            // Forces a fixed debug time of 0.5 and the Clear environment for the whole run.
            // SetForceEnvironment("") in finally releases the forced environment.
            if (run.em != null) { run.em.m_debugTimeOfDay = true; run.em.m_debugTime = 0.5f; run.em.SetForceEnvironment("Clear"); }
            Subclasses.Def c = Subclasses.Find("asc-berserker");
            // When the class is not registered, a literal gate string is used instead, so the gate
            // can still be toggled and restored. allowed keeps the original state for finally.
            string gate = (c != null ? Subclasses.GateOf(c) : "class.asc-berserker");
            bool allowed = Link.Allowed(gate);
            run.mobs = new List<Character>();
            run.front = null;
            // Two rage sources, gated on kills and staggers. Later sections swap these in when
            // they need rows that do not include the notable under test, so a plain hit then gives
            // no rage.
            run.rageRows = new Mod[] {
                new Mod(Stat.RageGain, 5f) { Form = Form.Flat, Gates = new [] { Gate.On(Trigger.Kill) } },
                new Mod(Stat.RageGain, 4f) { Form = Form.Flat, Gates = new [] { Gate.On(Trigger.Stagger) } } };
            run.axeA = null;
            run.axeB = null;
            run.trinket = null;
            try
            {
                // MeasureBreak returns its results through lastShare, lastBase and lastMob rather
                // than a return value. Each must be read straight after its yield, before the next
                // measurement overwrites it.
                ij hits = new ij();
                hits.xme = run;
                Link.Allow(gate, true);
                // The gate is opened first. The class is then expected to be registered,
                // unreleased and with need 0.
                run.xlv((c != null && !c.Released && c.Need == 0), string.Format("class: registered {0}, released {1} (expected False - subscribers only), need {2}", (c != null), c?.Released, c?.Need));
                run.xlv((c != null && Subclasses.Usable(c)), string.Format("class: usable with the gate {0} open {1}", gate, (c != null && Subclasses.Usable(c))));
                ClassTrees.Def cls = ClassTrees.Of("asc-berserker");
                ClassTrees.ClassNode node = (cls != null ? cls.Local("berserk-blood-adrenaline") : null);
                // The tree check runs only when the tree, the node and the node's rows are all
                // present. Otherwise it logs the reason and leaves node behaviour to the
                // Rows-driven sections below.
                if (cls == null || node == null || node.Node.Mods.Count == 0)
                    Line("  class tree: " + (cls != null ? (node != null ? "rows not applied yet (tools/asc_apply.py --panel)" : "no node berserk-blood-adrenaline") : "not loaded (enable asc-berserker on the panel)") + " - node rows checked through Rows only");
                else
                {
                    // Writes the active subclass and the saved node list straight into custom
                    // data. The stats are then recomputed, so both notables must appear from the
                    // tree rows alone.
                    run.p.m_customData["pt.sub.active"] = "asc-berserker";
                    run.p.m_customData[ClassTrees.SaveKey("asc-berserker")] = "berserk-blood-adrenaline-small,berserk-blood-adrenaline,berserk-overflow-small,berserk-overflow";
                    Progress.Current?.RecomputeStats();
                    StatSet full = Progress.Current.Stats;
                    run.xlv(full.Has(Stat.BloodForFear) && full.Has(Stat.PastTheLastLine), string.Format("class tree: Blood for Fear {0}, Past the Last Line {1} from the panel rows (expected True, True)", full.Has(Stat.BloodForFear), full.Has(Stat.PastTheLastLine)));
                    // Removes the tree again so that the later checks see only the rows they set
                    // themselves.
                    run.xlw();
                }
                Link.Allow(gate, false);
                // With the gate shut, the class must stop being usable unless EarlyAccess still
                // opens it. The gate is reopened on the next line for the rest of the run.
                run.xlv((c == null || !Subclasses.Usable(c) || EarlyAccess.Open(gate)), string.Format("class: closed again without the gate (usable {0})", (c != null && Subclasses.Usable(c))));
                Link.Allow(gate, true);
                Rows(new Mod[] { new Mod(Stat.BloodForFear, 1f) });
                yield return run.xma(false);

                // Blood for Fear
                Berserker.Reset();
                // Rearm together with the cleared cue list gives a fresh first activation, so the
                // single expected burst and cue below are not hidden by earlier ones.
                Berserker.Rearm();
                BerserkerFx.Seen.Clear();
                run.xmd(1f);
                yield return W(ArenaBumpsMax);
                // maxBar is the adrenaline threshold, used as the 100% reference for every bar
                // reading. At full health the bar must be near zero.
                float maxBar = run.p.GetMaxAdrenaline();
                float atFull = run.p.GetAdrenaline();
                float waited = 0f;
                // Health is re-pinned every frame during the wait, so regeneration cannot drift it
                // away from 67.5%. The loop adds up deltaTime instead of waiting a fixed number of
                // frames.
                while (waited < ArenaBumpsMax) { run.xmd(0.675f); yield return null; waited = waited + Time.deltaTime; }
                float bar = run.p.GetAdrenaline();
                float health = run.p.GetHealth() / Mathf.Max(1f, run.p.GetMaxHealth());
                // expected is FillOf capped at 1, times the bar. For example, with maxBar 100 the
                // check wants a bar near 50, within 3% of the bar and within 0.5 of expected.
                float expected = Mathf.Min(1f, Berserker.FillOf(run.p.GetHealth(), run.p.GetMaxHealth())) * maxBar;
                // Adrenaline from another source must not move the bar, so after +50 the reading
                // must stay within 0.5 of bar.
                run.p.AddAdrenaline(50f);
                waited = 0f;
                while (waited < 0.1f) { run.xmd(0.675f); yield return null; waited = waited + Time.deltaTime; }
                float gained = run.p.GetAdrenaline();
                run.xlv(maxBar > 0f && atFull < 0.01f && Mathf.Abs(health - 0.675f) < LumClipMax && Mathf.Abs(bar / maxBar - 0.5f) < 0.03f && Mathf.Abs(bar - expected) < 0.5f && Mathf.Abs(gained - bar) < 0.5f, string.Format("Blood for Fear: trinket threshold {0:0}, adrenaline at full health {1:0.#}, at {2:P1} health {3:0.#} ({4:P0}, expected 50%), after +50 other gain {5:0.#} (expected unchanged)", maxBar, atFull, health, bar, (bar / Mathf.Max(1f, maxBar)), gained));
                // Takes a snapshot of the activation count, then drops to low life. The loop stops
                // on the first new activation or after 0.5 s, and the bar and health are read at
                // that moment to show the bar was full when it fired.
                int activations = Berserker.Activations;
                run.xmd(ArenaBumpsMax);
                float firedBar = -1f, firedHealth = -1f;
                waited = 0f;
                while (waited < 0.5f && Berserker.Activations == activations) { yield return null; waited = waited + Time.deltaTime; }
                firedBar = run.p.GetAdrenaline();
                firedHealth = run.p.GetHealth() / Mathf.Max(1f, run.p.GetMaxHealth());
                yield return W(0.15f);
                yield return run.xmc("blood", null);
                // just is the payload strength and was is its remaining time. was is reused in the
                // hold message further down.
                TrinketEffects.OwnPayload(run.p, out float just, out float was);
                run.xlv(Berserker.Activations - activations == 1 && firedBar >= maxBar - 0.5f && just > 0f, string.Format("Blood for Fear: activations {0} at low life (expected 1), bar {1:0}/{2:0} at {3:P0} health when it fired (expected full), payload strength {4:0.##}", Berserker.Activations - activations, firedBar, maxBar, firedHealth, just));
                float hp = run.p.GetHealth() / Mathf.Max(1f, run.p.GetMaxHealth());
                // want is recomputed from current health because a heal after the activation
                // lowers the bar, and the bar must keep following health.
                float barNow = run.p.GetAdrenaline(), want = Mathf.Min(1f, Berserker.FillOf(run.p.GetHealth(), run.p.GetMaxHealth())) * maxBar;
                run.xlv(Mathf.Abs(barNow - want) < 0.6f, string.Format("Blood for Fear: the bar follows health - {0:0.#}/{1:0} at {2:P0} health (expected {3:0.#}; a heal after the activation lowers it)", barNow, maxBar, hp, want));
                waited = 0f;
                // Holding low life for 2.5 s must leave the payload running (more than 0.2 s left)
                // and record at least one hold.
                while (waited < 2.5f) { run.xmd(ArenaBumpsMax); yield return null; waited = waited + Time.deltaTime; }
                TrinketEffects.OwnPayload(run.p, out _, out float left);
                run.xlv(left > 0.2f && Berserker.Holds > 0, string.Format("Blood for Fear: payload held while full ({0:0.0} s -> {1:0.0} s left after 2.5 s at 30% health, holds {2}) (expected still running)", was, left, Berserker.Holds));
                // Going up to 60% and back down to low life within the rearm time must not count a
                // second activation. The total since the snapshot stays at 1.
                run.xmd(0.6f);
                yield return W(ArenaBumpsMax);
                run.xmd(ArenaBumpsMax);
                yield return W(ArenaBumpsMax);
                run.xlv(Berserker.Activations - activations == 1, string.Format("Blood for Fear: back under low life within {0} s - activations {1} (expected still 1, no extra burst)", Tunables.Of("berserker.blood-rearm"), Berserker.Activations - activations));
                // Passes a one-element array holding the default Cue value.
                run.xmb("Blood for Fear", new BerserkerFx.Cue[1]);
                run.xlv(BerserkerFx.AuraOf(run.p) == 1, string.Format("Blood for Fear: held aura bit {0} (expected {1})", BerserkerFx.AuraOf(run.p), 1));
                float held = Berserker.LastStrength;
                // Adds 50% increased trinket potency. The held strength must scale by 1.5: for
                // example, 0.8 becomes 1.2, checked within 0.05 of the ratio.
                Rows(new Mod[] { new Mod(Stat.BloodForFear, 1f), new Mod(Stat.PotencyPct, 0.5f) { Form = Form.Inc, Overs = new [] { Subject.Trinket } } });
                yield return W(0.6f);
                float heldScaled = Berserker.LastStrength;
                run.xlv(held > 0f && Mathf.Abs(heldScaled / held - 1.5f) < 0.05f, string.Format("Blood for Fear scaling: held strength {0:0.##} -> {1:0.##} with +50% trinket effect (expected x1.5)", held, heldScaled));
                run.xmd(1f);
                yield return W(0.4f);
                run.xlv(BerserkerFx.AuraOf(run.p) == 0, string.Format("Blood for Fear: aura off at full health ({0})", BerserkerFx.AuraOf(run.p)));

                // Past the Last Line
                Mod overflow = new Mod(Stat.PotencyPct, 0.01f) { Form = Form.Inc, Overs = new [] { Subject.Trinket }, From = AffixSource.AdrenalineOverflowPct, Per = 1f };
                Rows(new Mod[] { new Mod(Stat.BloodForFear, 1f) });
                waited = 0f;
                // Without Past the Last Line, the fill at 10% health must sit at exactly 1,
                // meaning capped.
                while (waited < 0.4f) { run.xmd(0.1f); yield return null; waited = waited + Time.deltaTime; }
                float fillWithout = Berserker.Fill;
                // With the notable, fill follows FillOf without the cap, and OverflowPct must
                // equal (fill − 1) × 100. For example, a fill of 1.2 means 20% overflow, within 2
                // points.
                Rows(new Mod[] { new Mod(Stat.BloodForFear, 1f), new Mod(Stat.PastTheLastLine, 1f), overflow });
                waited = 0f;
                while (waited < 0.6f) { run.xmd(0.1f); yield return null; waited = waited + Time.deltaTime; }
                float lowHealth = run.p.GetHealth() / Mathf.Max(1f, run.p.GetMaxHealth());
                float fillWant = Berserker.FillOf(run.p.GetHealth(), run.p.GetMaxHealth());
                // When health cannot be held at 10%, this only logs the fact. fillWant is already
                // taken from actual health, so the checks still hold.
                if (Mathf.Abs(lowHealth - 0.1f) > LumClipMax)
                    Line(string.Format("  Past the Last Line: health stands at {0:P1}, not 10% (the expectation follows it)", lowHealth));
                run.xlv(Mathf.Abs(fillWithout - 1f) < 0.01f && Mathf.Abs(Berserker.Fill - fillWant) < 0.03f && Mathf.Abs(Berserker.OverflowPct - (fillWant - 1f) * 100f) < 2f, string.Format("Past the Last Line: adrenaline at 10% health {0:P0} without, {1:P0} with (expected {2:P0}), overflow {3:0.#}%", fillWithout, Berserker.Fill, fillWant, Berserker.OverflowPct));
                float strengthNow = Berserker.LastStrength;
                // This reduces to fillWant itself, so each 1% past full adds 1% strength. A fill
                // of 1.2 expects a strength of 1.2.
                float strengthWant = 1f + (fillWant - 1f);
                run.xlv(Mathf.Abs(strengthNow - strengthWant) < 0.05f, string.Format("Past the Last Line: held trinket strength {0:0.##} (expected {1:0.##}: +1% per 1% past full)", strengthNow, strengthWant));
                yield return run.xmc("overflow", null);
                // At 1% health the fill must stay finite and inside the band in the check, which
                // shows the curve stays bounded near zero health.
                run.xmd(0.01f);
                yield return W(0.4f);
                run.xlv(Berserker.Fill < 1.5484616f && Berserker.Fill > 1.4f, string.Format("Past the Last Line: near death {0:P0} (finite, at most {1:P0})", Berserker.Fill, 1.5384616f));
                run.xmd(1f);
                yield return W(ArenaBumpsMax);
                // Rows are emptied and the code yields again before Head Unbowed, so its baseline
                // threshold is read without Blood for Fear.
                Rows(Array.Empty<Mod>());
                yield return W(ArenaBumpsMax);

                // Head Unbowed
                StatSet stats = Progress.Current.Stats;
                // The baseline threshold is read with no rows and must be near zero. Only the
                // notable should create it.
                float threshold = Endurance.Threshold(stats);
                Rows(new Mod[] { new Mod(Stat.UnbowedHead, 1f), new Mod(Stat.SteadfastReductionPct, 0.25f) { Form = Form.Inc } });
                yield return W(ArenaBumpsMax);
                stats = Progress.Current.Stats;
                float thresholdWith = Endurance.Threshold(stats);
                float reduction = Endurance.Reduction(stats);
                float maxHealth = run.p.GetMaxHealth();
                // With the notable, the threshold must be 35% of maximum health and the reduction
                // 25%. For example, 200 maximum health gives 70, within 0.5.
                run.xlv(threshold < 0.01f && Mathf.Abs(thresholdWith - maxHealth * 0.35f) < 0.5f && Mathf.Abs(reduction - 0.25f) < 0.005f, string.Format("Head Unbowed: threshold {0:0} -> {1:0} (expected {2:0}, 35% of {3:0}), reduction {4:P1} (expected 25%)", threshold, thresholdWith, maxHealth * 0.35f, maxHealth, reduction));
                BerserkerFx.Seen.Clear();
                run.xmd(0.5f);
                yield return W(0.2f);
                bool atHalf = Endurance.Active(run.p, stats);
                run.xmd(ArenaBumpsMax);
                yield return W(0.25f);
                bool atLow = Endurance.Active(run.p, stats);
                // DamageAfter runs 100 damage through the active endurance. 25% reduction applied
                // once gives 75.
                float taken = Endurance.DamageAfter(run.p, stats, 100f, 0f);
                yield return run.xmc("unbowed", null);
                // Endurance must be off at 50% health and on at low life, which places the
                // threshold between them.
                run.xlv(!atHalf && atLow && Mathf.Abs(taken - 75f) < 0.5f, string.Format("Head Unbowed: endurance at 50% {0}, at 30% {1} (expected False, True); 100 damage -> {2:0.#} (expected 75)", atHalf, atLow, taken));
                run.xmb("Head Unbowed", new [] { BerserkerFx.Cue.Unbowed });
                Rows(new Mod[] { new Mod(Stat.UnbowedHead, 1f), new Mod(Stat.MaxHealthPct, 0.5f) { Form = Form.Inc } });
                // RecomputeFood is called after the maximum-health row so that maximum health, and
                // with it the threshold, is refreshed before reading. The check accepts anything
                // above ×1.3.
                Effects.RecomputeFood(run.p);
                yield return W(0.4f);
                float thresholdScaled = Endurance.Threshold(Progress.Current.Stats);
                run.xlv(thresholdScaled > thresholdWith * 1.3f, string.Format("Head Unbowed scaling: threshold {0:0} -> {1:0} with +50% maximum health (expected x1.5)", thresholdWith, thresholdScaled));
                run.xmd(1f);

                // First Taste
                Rows(run.xlx(new Mod[] { new Mod(Stat.FirstTaste, 1f) }));
                yield return run.xma(false);
                Rage.Reset();
                BerserkerFx.Seen.Clear();
                Character mob = run.xly(1.4f, 50000f, "Greyling");
                yield return W(0.4f);
                yield return run.xlz();
                float afterOne = Rage.Current;
                yield return run.xmc("first-taste", null);
                yield return run.xlz();
                float afterTwo = Rage.Current;
                run.xlv(Mathf.Abs(afterOne - Tunables.Of("berserker.rage-per-hit")) < 0.01f && Mathf.Abs(afterTwo - 2f * Tunables.Of("berserker.rage-per-hit")) < 0.01f, string.Format("First Taste: rage {0:0.#} after one swing, {1:0.#} after two (expected {2:0}, {3:0})", afterOne, afterTwo, Tunables.Of("berserker.rage-per-hit"), 2f * Tunables.Of("berserker.rage-per-hit")));
                run.xmb("First Taste", new [] { BerserkerFx.Cue.Taste });
                // Only rageRows remain, whose gains need kills or staggers. A plain hit on the
                // sturdy target must leave rage at zero.
                Rows(run.rageRows);
                Rage.Reset();
                yield return W(ArenaBumpsMax);
                yield return run.xlz();
                run.xlv(Rage.Current < 0.01f, string.Format("First Taste: without the notable a hit gives no rage ({0:0.#})", Rage.Current));
                Rows(run.xlx(new Mod[] { new Mod(Stat.FirstTaste, 1f) }));
                yield return W(0.2f);
                float maxRage = Rage.Max;
                Rows(run.xlx(new Mod[] { new Mod(Stat.FirstTaste, 1f), new Mod(Stat.RagePct, 0.5f) { Form = Form.Inc } }));
                yield return W(0.2f);
                // The maximum-rage ratio with and without 50% increased rage must be within
                // LumClipMax of 1.5.
                run.xlv(Mathf.Abs(Rage.Max / Mathf.Max(1f, maxRage) - 1.5f) < LumClipMax, string.Format("First Taste scaling: maximum rage {0:0} -> {1:0} with +50% maximum rage (expected x1.5)", maxRage, Rage.Max));
                Despawn(mob);

                // Break the Limit
                Mod[] frenzyRows = run.xlx(new Mod[] { new Mod(Stat.FirstTaste, 1f), new Mod(Stat.FrenzyUnbound, 1f) });
                Rows(frenzyRows);
                yield return run.xma(false);
                Rage.Reset();
                BerserkerFx.Seen.Clear();
                mob = run.xly(1.4f, 50000f, "Greyling");
                yield return W(ArenaBumpsMax);
                // A 1000 gain fills rage to its maximum, so the next swing should start the
                // frenzy.
                Rage.Gain(1000f);
                float fullRage = Rage.Max;
                WeaponProfile profile = WeaponAffixes.For(run.p.GetCurrentWeapon(), false, false, null);
                // DamageMore is read on the same weapon profile before and after the frenzy
                // starts. The frenzied value must be higher.
                float moreBefore = Rage.DamageMore(profile);
                yield return run.xlz();
                bool frenzied = Berserker.Frenzied;
                float moreFrenzy = Rage.DamageMore(profile);
                yield return run.xmc("frenzy", null);
                float rageBefore = Rage.Current;
                // During the frenzy, a further gain must be refused. rageAfter may exceed
                // rageBefore by 0.01 at most.
                Rage.Gain(10f);
                float rageAfter = Rage.Current;
                run.xlv(frenzied && moreFrenzy > moreBefore && rageAfter <= rageBefore + 0.01f, string.Format("Break the Limit: frenzy {0}; damage x{1:0.###} -> x{2:0.###} (rage effect {3:P0} more); a gain {4:0.#} -> {5:0.#} (expected refused)", frenzied, moreBefore, moreFrenzy, Tunables.Of("berserker.frenzy-effect"), rageBefore, rageAfter));
                run.xlv(BerserkerFx.AuraOf(run.p) == 2, string.Format("Break the Limit: frenzy aura bit {0} (expected {1})", BerserkerFx.AuraOf(run.p), 2));
                float frenzySeconds = Berserker.LastFrenzySeconds;
                float started = Time.time;
                while (Berserker.Frenzied && Time.time - started < frenzySeconds + 3f) yield return W(0.2f);
                float haltt = Time.time - started;
                // Rage must be empty, and the elapsed time must be within 1.5 s of
                // LastFrenzySeconds, which allows for the polling step.
                run.xlv(!Berserker.Frenzied && Rage.Current < 0.01f && Mathf.Abs(haltt - frenzySeconds) < 1.5f, string.Format("Break the Limit: rage {0:0} burned away in {1:0.0} s (expected about {2:0.0} s), frenzy over {3}", fullRage, haltt, frenzySeconds, (!Berserker.Frenzied)));
                yield return W(0.8f);
                yield return run.xlz();
                run.xlv(Rage.Current > 0f, string.Format("Break the Limit: rage builds again after the frenzy ({0:0.#})", Rage.Current));
                run.xmb("Break the Limit", new [] { BerserkerFx.Cue.FrenzyStart, BerserkerFx.Cue.FrenzyEnd });
                // Adds 50% effect duration. After a fresh fill and swing, the new frenzy must last
                // more than 1.4 times the earlier one.
                Rows(frenzyRows.Concat(new Mod[] { new Mod(Stat.EffectDurationPct, 0.5f) { Form = Form.Inc } }).ToArray());
                yield return W(ArenaBumpsMax);
                Rage.Reset();
                Rage.Gain(1000f);
                yield return run.xlz();
                run.xlv(Berserker.LastFrenzySeconds > frenzySeconds * 1.4f, string.Format("Break the Limit scaling: frenzy {0:0.0} s -> {1:0.0} s with +50% effect duration (expected x1.5)", frenzySeconds, Berserker.LastFrenzySeconds));
                Rows(frenzyRows);
                Rage.Reset();
                // With rage reset and the row set back to the plain one, no frenzy may be running.
                yield return W(ArenaBumpsMax);
                run.xlv(!Berserker.Frenzied, string.Format("Break the Limit: no rage, no frenzy ({0})", Berserker.Frenzied));
                Despawn(mob);

                // Unfinished Fight
                Rows(run.xlx(new Mod[] { new Mod(Stat.UnfinishedFight, 1f) }));
                yield return W(ArenaBumpsMax);
                Rage.Reset();
                BerserkerFx.Seen.Clear();
                Rage.Gain(10f);
                float delay = Rage.Delay;
                // Waits until one second before the loss delay runs out, so the dodge lands while
                // rage is still held.
                yield return W(delay - 1f);
                int memories = Berserker.Memories;
                // The flag is cleared and the player's private RPC_HitWhileDodging is invoked
                // through Harmony reflection with sender 0. This drives the perfect-dodge path
                // directly.
                run.p.m_beenHitWhileDodging = false;
                var echo = AccessTools.Method(typeof(Player), "RPC_HitWhileDodging");
                echo.Invoke(run.p, new object[] { 0L });
                yield return W(0.1f);
                yield return run.xmc("unfinished-fight", null);
                yield return W(1.6f);
                float rageHeld = Rage.Current;
                // If the dodge restarted the delay, rage must still be at least 9.99 at delay +
                // 0.7 s after the gain (that is, delay − 1 + 0.1 + 1.6), and Memories must rise by
                // exactly one.
                run.xlv(Berserker.Memories - memories == 1 && rageHeld >= 9.99f, string.Format("Unfinished Fight: perfect dodge restarts the delay ({0}), rage {1:0.#} {2:0.0} s after the gain (expected 1, 10 - not draining)", Berserker.Memories - memories, rageHeld, delay + 0.7f));
                Rows(run.rageRows);
                yield return W(0.2f);
                Rage.Reset();
                Rage.Gain(10f);
                // The same timing without the notable: at delay + 0.8 s rage must already be
                // draining, below 9.9.
                yield return W(delay - 1f);
                run.p.m_beenHitWhileDodging = false;
                echo = AccessTools.Method(typeof(Player), "RPC_HitWhileDodging");
                echo.Invoke(run.p, new object[] { 0L });
                yield return W(1.8f);
                run.xlv(Rage.Current < 9.9f, string.Format("Unfinished Fight: without the notable the same dodge does not hold rage ({0:0.#}, expected draining)", Rage.Current));
                run.xmb("Unfinished Fight", new [] { BerserkerFx.Cue.Memory });
                Rows(run.xlx(new Mod[] { new Mod(Stat.UnfinishedFight, 1f), new Mod(Stat.RageLossDelaySeconds, 2f) { Form = Form.Flat } }));
                yield return W(0.2f);
                // A flat +2 s row must add exactly 2 to Rage.Delay.
                run.xlv(Mathf.Abs(Rage.Delay - delay - 2f) < 0.01f, string.Format("Unfinished Fight scaling: loss delay {0:0.#} s -> {1:0.#} s with +2 s (expected +2)", delay, Rage.Delay));

                // Red Covenant
                Rage.Reset();
                // A flat 1000 on the steadfast threshold is meant to put 40% health inside
                // endurance. The lifesteal row gives the real hit something to boost.
                Rows(run.xlx(new Mod[] { new Mod(Stat.RedCovenant, 1f), new Mod(Stat.SteadfastThresholdFlat, 1000f) { Form = Form.Flat }, new Mod(Stat.LifestealPct, 0.1f) }));
                yield return run.xma(false);
                Rage.Reset();
                BerserkerFx.Seen.Clear();
                yield return W(ArenaBumpsMax);
                stats = Progress.Current.Stats;
                Rage.Gain(20f);
                run.xmd(1f);
                run.p.SetMaxHealth(run.p.GetMaxHealth());
                float leechOutside = Berserker.LeechMore(run.p, stats);
                run.xmd(0.4f);
                bool inEndurance = Endurance.Active(run.p, stats);
                float leechInside = Berserker.LeechMore(run.p, stats);
                // leechWant is 1 + 20 × covenant-per-rage. For example, 0.02 per rage gives ×1.4.
                // The value outside endurance is only reported, not checked.
                float leechWant = 1f + 20f * Tunables.Of("berserker.covenant-per-rage");
                run.xlv(inEndurance && Mathf.Abs(leechInside - leechWant) < 0.01f, string.Format("Red Covenant: leech x{0:0.##} with 20 rage in endurance {1} (expected x{2:0.##}); x{3:0.##} outside endurance only if health is still under the threshold", leechInside, inEndurance, leechWant, leechOutside));
                mob = run.xly(1.4f, 50000f, "Greyling");
                yield return W(ArenaBumpsMax);
                int covenants = Berserker.Covenants;
                float healthBefore = run.p.GetHealth();
                yield return run.xlz();
                yield return W(ArenaFlat);
                yield return run.xmc("red-covenant", null);
                // A real hit in endurance must count at least one boosted leech and raise health
                // above its value before the swing.
                run.xlv(Berserker.Covenants > covenants && run.p.GetHealth() > healthBefore, string.Format("Red Covenant: a real hit in endurance - boosted leeches {0}, health {1:0} -> {2:0} (expected more)", Berserker.Covenants - covenants, healthBefore, run.p.GetHealth()));
                run.xmb("Red Covenant", new [] { BerserkerFx.Cue.Covenant });
                Rage.Reset();
                Rage.Gain(10f);
                // At 10 rage the multiplier must follow the same formula with 10 in place of 20.
                run.xlv(Mathf.Abs(Berserker.LeechMore(run.p, stats) - (1f + 10f * Tunables.Of("berserker.covenant-per-rage"))) < 0.01f, string.Format("Red Covenant scaling: follows rage (10 rage -> x{0:0.##})", Berserker.LeechMore(run.p, stats)));
                Rage.Reset();
                run.xmd(1f);
                Despawn(mob);

                // Tear the Iron
                PinSkillRoll();
                // noCrit is kept on hits so later row sets can add it again. It is a More row of
                // −1 on crit chance.
                hits.noCrit = new Mod(Stat.CritChance, -1f) { Form = Form.More };
                yield return run.xma(false);
                BerserkerFx.Seen.Clear();
                Rage.Reset();
                // Zeroed so that the base shown in the message comes from this measurement.
                Berserker.LastRendBase = 0f;
                yield return hits.xmf(3000f, 0f, Array.Empty<Mod>());
                // The baseline measurement without Tear the Iron must break no armour. The
                // notable's share must then be positive and Rends must be counted.
                float shareWithout = lastShare;
                Despawn(lastMob);
                yield return hits.xmf(3000f, 0f, new Mod[] { new Mod(Stat.TearTheIron, 1f) });
                float share = lastShare;
                float damage = lastBase;
                yield return run.xmc("tear-the-iron", lastMob);
                Despawn(lastMob);
                run.xlv(shareWithout < 0.001f && share > 0.001f && Berserker.Rends > 0, string.Format("Tear the Iron: armour break after one axe swing {0:P1} without, {1:P1} with (expected 0, more); base {2:0.#} blunt -> {3:0.#} all damage", shareWithout, share, Berserker.LastRendBlunt, Berserker.LastRendBase));
                yield return hits.xmf(3000f, 0f, new Mod[] { new Mod(Stat.TearTheIron, 1f), new Mod(Stat.AilmentBuildPct, 0.5f) { Form = Form.Inc, Overs = new [] { Subject.Corrosion } } });
                float shareBuilt = lastShare;
                float damageBuilt = lastBase;
                Despawn(lastMob);
                // Share divided by damage takes out swing-to-swing damage changes. For example, 2%
                // from 100 damage is 0.0002 per point, and with +50% build-up it should be near
                // 0.0003, within 0.12 of the ratio.
                float perDamage = (damage > 0f ? share / damage : 0f);
                float perDamageBuilt = (damageBuilt > 0f ? shareBuilt / damageBuilt : 0f);
                run.xlv(perDamage > 0f && Mathf.Abs(perDamageBuilt / perDamage - 1.5f) < 0.12f, string.Format("Tear the Iron scaling: {0:P2} from {1:0.#} damage -> {2:P2} from {3:0.#} with +50% armour break build-up: x{4:0.##} per point of damage (expected x1.5)", share, damage, shareBuilt, damageBuilt, perDamage > 0f ? perDamageBuilt / perDamage : 0f));
                Rows(run.xlx(new Mod[] { new Mod(Stat.TearTheIron, 1f), hits.noCrit }));
                Rage.Reset();
                Rage.Gain(25f);
                yield return W(0.2f);
                float rage = Rage.Current;
                float rageMore = Rage.DamageMore(WeaponAffixes.For(run.p.GetCurrentWeapon(), false, false, null));
                yield return hits.xmf(3000f, 0f, run.xlx(new Mod[] { new Mod(Stat.TearTheIron, 1f) }));
                float shareRage = lastShare;
                float damageRage = lastBase;
                Despawn(lastMob);
                // rendWant is 1 + rage × rend-per-rage. Rage's own damage multiplier is only
                // reported, because dividing share by damage already removes it from the ratio.
                float rendWant = 1f + rage * Tunables.Of("berserker.rend-per-rage");
                float perDamageRage = (damageRage > 0f ? shareRage / damageRage : 0f);
                run.xlv(perDamage > 0f && Mathf.Abs(perDamageRage / perDamage - rendWant) < 0.12f, string.Format("Tear the Iron: with {0:0} rage {1:P2} from {2:0.#} damage -> {3:P2} from {4:0.#} (rage's own damage x{5:0.##}): x{6:0.##} per point of damage (expected x{7:0.##} build-up)", rage, share, damage, shareRage, damageRage, rageMore, perDamage > 0f ? perDamageRage / perDamage : 0f, rendWant));
                run.xmb("Tear the Iron", new [] { BerserkerFx.Cue.Rend });
                Rage.Reset();

                // Into the Open Wound / Tempered on the Foe
                Mod corrosive = new Mod(Stat.AilmentBuildPct, 400f) { Form = Form.Inc, Overs = new [] { Subject.Corrosion } };
                yield return run.xma(false);
                BerserkerFx.Seen.Clear();
                Rows(new Mod[] { new Mod(Stat.TearTheIron, 1f), new Mod(Stat.OpenWound, 1f), new Mod(Stat.TemperedOnFoe, 1f), new Mod(Stat.SteadfastThresholdFlat, 1000f) { Form = Form.Flat }, corrosive, hits.noCrit });
                yield return W(ArenaBumpsMax);
                mob = run.xly(1.4f, 3000f, "Greyling");
                yield return W(0.4f);
                stats = Progress.Current.Stats;
                float reductionBase = Endurance.Reduction(stats);
                int breaches = Berserker.Breaches;
                int tempers = Berserker.Tempers;
                float mobHealth = mob.GetHealth();
                yield return run.xlz();
                // firstDamage and secondDamage are read from the target's health drop and are only
                // reported.
                float firstDamage = mobHealth - mob.GetHealth();
                float corroded = Corrosion.On(mob);
                bool ready = Berserker.Ready(mob);
                yield return W(0.2f);
                int markers = BerserkerFx.MarkersLive;
                // The first swing must corrode fully, mark the target ready and show a marker. The
                // breaking swing itself must not count as a decisive blow.
                run.xlv(corroded >= 0.999f && ready && Berserker.Breaches == breaches && markers > 0, string.Format("Into the Open Wound: first swing breaks fully ({0:P0}), ready {1}, decisive blows {2} (expected 0 - the breaking attack gets nothing back), marker {3}", corroded, ready, Berserker.Breaches - breaches, markers));
                float reductionTempered = Endurance.Reduction(stats);
                // The tempered reduction over the base reduction must equal 1 + temper-more within
                // 0.01, with exactly one temper counted.
                run.xlv(Berserker.Tempers - tempers == 1 && Berserker.Tempered && Mathf.Abs(reductionTempered / reductionBase - (1f + Tunables.Of("berserker.temper-more"))) < 0.01f, string.Format("Tempered on the Foe: tempers {0}, endurance reduction {1:P1} -> {2:P1} (expected x{3:0.##}) for {4:0.#} s", Berserker.Tempers - tempers, reductionBase, reductionTempered, 1f + Tunables.Of("berserker.temper-more"), Berserker.LastTemperSeconds));
                yield return run.xmc("tempered", null);
                float mobHealthBefore = mob.GetHealth();
                yield return run.xlz();
                float secondDamage = mobHealthBefore - mob.GetHealth();
                float breakLeft = Corrosion.On(mob);
                yield return W(0.05f);
                yield return run.xmc("open-wound", mob);
                // The second swing uses up the break: exactly one decisive blow, a factor of 1 +
                // breach-more, and less than 50% of the break left.
                run.xlv(Berserker.Breaches - breaches == 1 && Mathf.Abs(Berserker.LastBreachFactor - (1f + Tunables.Of("berserker.breach-more"))) < 0.01f && breakLeft < 0.5f, string.Format("Into the Open Wound: decisive blows {0} (expected 1), x{1:0.##}, break left {2:P0} (expected spent), damage {3:0} on the breaking swing -> {4:0} on the decisive one", Berserker.Breaches - breaches, Berserker.LastBreachFactor, breakLeft, firstDamage, secondDamage));
                yield return run.xlz();
                // A third swing on the spent break must leave the decisive-blow count at one.
                run.xlv(Berserker.Breaches - breaches == 1, string.Format("Into the Open Wound: the next swing on the spent break is no decisive blow ({0})", Berserker.Breaches - breaches));
                run.xmb("Into the Open Wound / Tempered on the Foe", new [] { BerserkerFx.Cue.Breach, BerserkerFx.Cue.Temper });
                float temperSeconds = Berserker.LastTemperSeconds;
                Despawn(mob);
                // Open Wound is left out here, so only the temper duration changes with 50% effect
                // duration. The check accepts more than ×1.4.
                Rows(new Mod[] { new Mod(Stat.TearTheIron, 1f), new Mod(Stat.TemperedOnFoe, 1f), corrosive, hits.noCrit, new Mod(Stat.EffectDurationPct, 0.5f) { Form = Form.Inc } });
                yield return W(ArenaBumpsMax);
                mob = run.xly(1.4f, 3000f, "Greyling");
                yield return W(0.4f);
                yield return run.xlz();
                run.xlv(Berserker.LastTemperSeconds > temperSeconds * 1.4f, string.Format("Tempered on the Foe scaling: {0:0.#} s -> {1:0.#} s with +50% effect duration (expected x1.5)", temperSeconds, Berserker.LastTemperSeconds));
                Despawn(mob);
                UnpinSkillRoll();

                // Twin Fangs
                Rows(Array.Empty<Mod>());
                yield return run.xma(true);
                // Without Twin Fangs, neither axe may be held in the off hand after Equip(true).
                bool pairedWithout = (run.p.m_leftItem == run.axeA || run.p.m_leftItem == run.axeB);
                Rows(new Mod[] { new Mod(Stat.TwinFangs, 1f) });
                yield return W(ArenaBumpsMax);
                yield return run.xma(true);
                // With the notable, both axes must be held, one in each hand, in either order.
                bool paired = (run.p.m_rightItem == run.axeA && run.p.m_leftItem == run.axeB) || (run.p.m_rightItem == run.axeB && run.p.m_leftItem == run.axeA);
                run.xlv(!pairedWithout && paired, string.Format("Twin Fangs: two one-handed axes in the hands without the notable {0}, with it {1} (expected False, True)", pairedWithout, paired));
                // GiveRaw may return null. The two-handed part of the pair check is then skipped,
                // and the item is removed only when it was given.
                ItemDrop.ItemData battleaxe = GiveRaw(run.p, "Battleaxe");
                run.xlv(!Berserker.AxePair(run.axeA, run.axeA) && (battleaxe == null || !Berserker.AxePair(run.axeA, battleaxe)), "Twin Fangs: one axe twice or a two-handed axe is no pair");
                if (battleaxe != null) run.p.GetInventory().RemoveItem(battleaxe);
                BerserkerFx.Seen.Clear();
                PinSkillRoll();
                mob = run.xly(1.4f, 50000f, "Greyling");
                yield return W(0.4f);
                int twinHits = Berserker.TwinHits;
                int twinMarks = Berserker.TwinMarks;
                Berserker.TwinLog.Clear();
                float swingStart = Time.time;
                bool shot = false;
                // For 4 s, each frame refills stamina, re-aims along fwd, starts an attack and
                // moves the target back to 1.4 ahead so it stays in reach. The first new empowered
                // hit takes a single Shot.
                while (Time.time - swingStart < 4f)
                {
                    run.p.AddStamina(999f);
                    RcLook(run.p, run.fwd);
                    run.p.StartAttack(null, false);
                    if (mob != null && !mob.IsDead())
                        PutAt(mob, run.p.transform.position + run.fwd * 1.4f);
                    if (!shot && Berserker.TwinHits > twinHits)
                    {
                        shot = true;
                        yield return run.xmc("twin-fangs", mob);
                    }
                    yield return null;
                }
                UnpinSkillRoll();
                // At least two marks and one empowered blow are required, and the factor must
                // equal 1 + twin-more. TwinLog is printed afterwards as context.
                run.xlv(Berserker.TwinMarks - twinMarks >= 2 && Berserker.TwinHits - twinHits >= 1 && Mathf.Abs(Berserker.LastTwinFactor - (1f + Tunables.Of("berserker.twin-more"))) < 0.01f, string.Format("Twin Fangs: marks {0}, empowered blows {1} (expected 2+, 1+), x{2:0.##}; last: {3}; off-hand blows {4}", Berserker.TwinMarks - twinMarks, Berserker.TwinHits - twinHits, Berserker.LastTwinFactor, Berserker.LastTwin, Grips.OffHandBlows));
                foreach (string entry in Berserker.TwinLog)
                    Line("    twin: " + entry);
                run.xmb("Twin Fangs", new [] { BerserkerFx.Cue.TwinBite });
                float settle = 0f;
                // Waits up to 3 s for the current attack to finish, so no blow lands during the
                // window-expiry wait below.
                while (settle < 3f && (run.p.InAttack() || run.p.m_currentAttack != null && !run.p.m_currentAttack.IsDone())) { yield return null; settle = settle + Time.deltaTime; }
                yield return W(ArenaBumpsMax);
                // logged marks where the loop's log entries end, so only entries written while
                // waiting out the window are printed.
                int logged = Berserker.TwinLog.Count;
                float lastBlow = Time.time;
                // Waits the twin window plus 0.5 s. After that, TwinReady must report no open
                // mark.
                float until = Time.time + Tunables.Of("berserker.twin-window") + 0.5f;
                while (Time.time < until) yield return null;
                for (int i = logged; i < Berserker.TwinLog.Count; i++)
                    Line("    twin (after the loop): " + Berserker.TwinLog[i]);
                run.xlv(!Berserker.TwinReady(run.p, out bool _, out ZDOID _), string.Format("Twin Fangs: the mark ends with its window ({0:0.#} s after the last blow at {1:0.00} s, now {2:0.00} s)", Tunables.Of("berserker.twin-window"), lastBlow, Time.time));
                Rows(Array.Empty<Mod>());
                yield return W(0.5f);
                // Without Twin Fangs, the second axe must leave the off hand. Grips.Free is
                // checked only while an axe is still held there.
                bool offHandAxe = (run.p.m_leftItem == run.axeA || run.p.m_leftItem == run.axeB);
                run.xlv(offHandAxe ? Grips.Free : true, "Twin Fangs: refunded - the second axe leaves the off hand (" + (run.p.m_leftItem?.m_shared?.m_name ?? "empty") + ")");
                Despawn(mob);
            }
            finally
            {
                // Runs whether the steps finished or threw. It despawns every tracked mob, unpins
                // the roll, restores the gate and the environment, and clears rows last.
                foreach (Character m in run.mobs) Despawn(m);
                UnpinSkillRoll();
                Link.Allow(gate, allowed);
                run.xlw();
                Rage.Reset();
                Berserker.Reset();
                run.xmd(1f);
                if (run.em != null)
                {
                    run.em.m_debugTimeOfDay = timeOfDay;
                    run.em.m_debugTime = debugTime;
                    run.em.SetForceEnvironment("");
                }
                Clear(run.p);
                Rows(Array.Empty<Mod>());
            }
            // run.bad is reported as the problem count. Zero prints OK.
            Line("  berserker: " + (run.bad != 0 ? (run.bad.ToString() + " problem(s)") : "OK"));
            Line("  errors: " + ErrStop());
        }
    }
}
