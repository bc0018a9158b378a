/*
 * Runs a Unity coroutine that checks the asc-berserker class and its notables against a live
 * Player. It first resets rage and berserker state, then moves to the arena and pins the
 * environment to clear weather at a fixed debug time. Each notable is then tested in turn: a row
 * set is installed through Rows, health, rage, swings and dodges are driven across frames, and the
 * counters and values on Berserker, Rage, Endurance and BerserkerFx are compared with numbers from
 * Tunables or with fixed fractions. The suite object carries the player, the failure count and the
 * items shared between steps. The finally block restores the environment, the gate and error
 * capture whether the body completes or throws.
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
        // Berserker class suite: each notable is checked against the numbers it should produce.
        public static IEnumerator RunBerserker(Player p)
        {
            // The suite object holds the player and every value that later steps and helper calls
            // share: bad, the mobs list, the rage rows, the axes, the forward direction and the
            // environment manager.
            ej suite = new ej();
            suite.p = p;
            // Error capture opens here and is closed by ErrStop in the finally block, so every error
            // logged during the suite is counted in the final line.
            ErrStart();
            // bad is zeroed before any check runs, so the closing line reports only failures from
            // this run.
            suite.bad = 0;
            suite.pih();
            // The player, the row set, Rage and Berserker are reset before the arena move. Most
            // counters are later read as deltas, but these resets keep rage and held effects from
            // an earlier run out of the first checks.
            Clear(suite.p);
            Rows(Array.Empty<Mod>());
            Rage.Reset();
            Berserker.Reset();
            yield return ToArena(suite.p);

            // fwd is the direction the player is turned to face before swings, and mobs are placed
            // 1.4 units along it.
            suite.fwd = RcOpen(suite.p, 12f);
            suite.em = EnvMan.instance;
            // The current debug flag and time are saved before they are overridden, so the finally
            // block can write them back. When there is no EnvMan, the 0.5 default is never used,
            // because the restore also checks em.
            bool hadDebugTime = suite.em != null && suite.em.m_debugTimeOfDay;
            float debugTime = suite.em != null ? suite.em.m_debugTime : 0.5f;
            if (suite.em != null)
            {
                suite.em.m_debugTimeOfDay = true;
                suite.em.m_debugTime = 0.5f;
                suite.em.SetForceEnvironment("Clear");
            }

            // When the subclass is not registered, the gate name falls back to the literal id, so
            // the open, close and restore calls still have a key. gateWasOpen records the prior
            // state for the finally block.
            Subclasses.Def sub = Subclasses.Find("asc-berserker");
            string gate = sub == null ? "class.asc-berserker" : Subclasses.GateOf(sub);
            bool gateWasOpen = Link.Allowed(gate);
            suite.mobs = new List<Character>();
            suite.front = null;
            // These are baseline rows without the notable under test. They grant flat rage only on
            // Kill (5) and Stagger (4). A plain hit that neither kills nor staggers must therefore
            // give no rage, which the First Taste and Unfinished Fight negative checks rely on.
            suite.rageRows = new Mod[]
            {
                new Mod(Stat.RageGain, 5f, false) { Form = Form.Flat, Gates = new Gate[] { Gate.On(Trigger.Kill, 0f, Subject.None) } },
                new Mod(Stat.RageGain, 4f, false) { Form = Form.Flat, Gates = new Gate[] { Gate.On(Trigger.Stagger, 0f, Subject.None) } }
            };
            suite.axeA = null;
            suite.axeB = null;
            suite.trinket = null;
            // errors is filled by ErrStop in the finally block and printed after the summary line.
            object errors = null;

            try
            {
                // scope wraps the suite and later carries noCrit, which its pir calls reuse for
                // the armour break runs.
                ek scope = new ek();
                scope.piq = suite;

                // The gate is opened before the first two checks, so Usable reflects an open gate.
                // The class is expected to be registered but not released, with Need 0.
                Link.Allow(gate, true);
                suite.pig(sub != null && !sub.Released && sub.Need == 0, string.Format("class: registered {0}, released {1} (expected False - subscribers only), need {2}", sub != null, sub?.Released, sub?.Need));
                suite.pig(sub != null && Subclasses.Usable(sub), string.Format("class: usable with the gate {0} open {1}", gate, sub != null && Subclasses.Usable(sub)));

                // When the tree, the node or the node's rows are missing, a note is printed and
                // the tree check is skipped. The notables are then exercised only through rows
                // passed to Rows.
                ClassTrees.Def tree = ClassTrees.Of("asc-berserker");
                ClassTrees.ClassNode node = tree == null ? null : tree.Local("berserk-blood-adrenaline");
                if (tree == null || node == null || node.Node.Mods.Count == 0)
                {
                    Line("  class tree: " + (tree != null ? (node != null ? "rows not applied yet (tools/asc_apply.py --panel)" : "no node berserk-blood-adrenaline") : "not loaded (enable asc-berserker on the panel)") + " - node rows checked through Rows only");
                }
                else
                {
                    // This writes the active subclass and a saved list of four node ids into the
                    // player's custom data, then recomputes stats. Both BloodForFear and
                    // PastTheLastLine must then appear in the recomputed stats.
                    suite.p.m_customData["pt.sub.active"] = "asc-berserker";
                    suite.p.m_customData[ClassTrees.SaveKey("asc-berserker")] = "berserk-blood-adrenaline-small,berserk-blood-adrenaline,berserk-overflow-small,berserk-overflow";
                    Progress.Current?.RecomputeStats();
                    StatSet treeStats = Progress.Current.Stats;
                    suite.pig(treeStats.Has(Stat.BloodForFear) && treeStats.Has(Stat.PastTheLastLine), string.Format("class tree: Blood for Fear {0}, Past the Last Line {1} from the panel rows (expected True, True)", treeStats.Has(Stat.BloodForFear), treeStats.Has(Stat.PastTheLastLine)));
                    suite.pih();
                }

                // The gate is closed to test that the class locks again. The check passes if the
                // subclass is no longer usable, or, when it still is, only if EarlyAccess.Open
                // reports the gate open. The gate is then reopened for the rest of the suite.
                Link.Allow(gate, false);
                suite.pig(sub != null && Subclasses.Usable(sub) ? EarlyAccess.Open(gate) : true, string.Format("class: closed again without the gate (usable {0})", sub != null && Subclasses.Usable(sub)));
                Link.Allow(gate, true);
                // Only the BloodForFear row is active for the first section, so adrenaline follows
                // health alone.
                Rows(new Mod[] { new Mod(Stat.BloodForFear, 1f, false) });
                yield return suite.pil(false);

                // Berserker is reset and rearmed, and the seen cues are cleared, so the later cue
                // check for Blood for Fear sees only cues raised in this section.
                Berserker.Reset();
                Berserker.Rearm();
                BerserkerFx.Seen.Clear();
                suite.pip(1f);
                yield return W(0.3f);

                // maxAdrenaline is read after pip(1f) and used as the full bar. The message calls
                // it the trinket threshold. fullAdrenaline taken here must be under 0.01.
                float maxAdrenaline = suite.p.GetMaxAdrenaline();
                float fullAdrenaline = suite.p.GetAdrenaline();
                float timer = 0f;
                // pip(0.675f) is called on every frame for 0.3 s of frame time rather than once.
                // halfShare, read afterwards, is compared with the same 0.675 using the LumClipMax
                // tolerance.
                while (timer < 0.3f)
                {
                    suite.pip(0.675f);
                    yield return null;
                    timer += Time.deltaTime;
                }

                float halfAdrenaline = suite.p.GetAdrenaline();
                float halfShare = suite.p.GetHealth() / Mathf.Max(1f, suite.p.GetMaxHealth());
                // The expected bar is FillOf(health, max), capped at 1, times maxAdrenaline. For
                // example, with a max of 100 and a FillOf of 0.5, the expected bar is 50. The
                // check also requires the bar to sit within 0.03 of half of the max.
                float halfExpected = Mathf.Min(1f, Berserker.FillOf(suite.p.GetHealth(), suite.p.GetMaxHealth())) * maxAdrenaline;
                // A +50 gain from another source is added. While Blood for Fear drives the bar,
                // afterGain must stay within 0.5 of halfAdrenaline.
                suite.p.AddAdrenaline(50f);
                timer = 0f;
                while (timer < 0.1f)
                {
                    suite.pip(0.675f);
                    yield return null;
                    timer += Time.deltaTime;
                }

                float afterGain = suite.p.GetAdrenaline();
                // maxAdrenaline must be positive, the bar must be empty at full health, health
                // must sit near 67.5%, and the half-health bar must match both 50% and
                // halfExpected. The gain must change nothing.
                suite.pig(maxAdrenaline > 0f && fullAdrenaline < 0.01f && Mathf.Abs(halfShare - 0.675f) < LumClipMax && Mathf.Abs(halfAdrenaline / maxAdrenaline - 0.5f) < 0.03f && Mathf.Abs(halfAdrenaline - halfExpected) < 0.5f && Mathf.Abs(afterGain - halfAdrenaline) < 0.5f, string.Format("Blood for Fear: trinket threshold {0:0}, adrenaline at full health {1:0.#}, at {2:P1} health {3:0.#} ({4:P0}, expected 50%), after +50 other gain {5:0.#} (expected unchanged)", maxAdrenaline, fullAdrenaline, halfShare, halfAdrenaline, halfAdrenaline / Mathf.Max(1f, maxAdrenaline), afterGain));

                // Activations is snapshotted first. After a single pip(0.3f), the loop waits up to
                // 0.5 s and exits on the first frame the counter changes, so barAtFire and
                // shareAtFire are sampled in the frame it fired, or at timeout if it never did.
                int activations = Berserker.Activations;
                suite.pip(0.3f);
                float barAtFire = -1f;
                float shareAtFire = -1f;
                timer = 0f;
                while (timer < 0.5f && Berserker.Activations == activations)
                {
                    yield return null;
                    timer += Time.deltaTime;
                }

                barAtFire = suite.p.GetAdrenaline();
                shareAtFire = suite.p.GetHealth() / Mathf.Max(1f, suite.p.GetMaxHealth());
                yield return W(0.15f);
                yield return suite.pio("blood", null);

                float payloadStrength;
                float payloadSeconds;
                // OwnPayload reports the trinket payload's strength and remaining seconds.
                // Strength must be positive, exactly one activation must have occurred, and the
                // bar must have been within 0.5 of full when it fired.
                TrinketEffects.OwnPayload(suite.p, out payloadStrength, out payloadSeconds);
                suite.pig(Berserker.Activations - activations == 1 && barAtFire >= maxAdrenaline - 0.5f && payloadStrength > 0f, string.Format("Blood for Fear: activations {0} at low life (expected 1), bar {1:0}/{2:0} at {3:P0} health when it fired (expected full), payload strength {4:0.##}", Berserker.Activations - activations, barAtFire, maxAdrenaline, shareAtFire, payloadStrength));

                float lowShare = suite.p.GetHealth() / Mathf.Max(1f, suite.p.GetMaxHealth());
                float lowBar = suite.p.GetAdrenaline();
                // After the activation the bar should again follow FillOf at the current health,
                // within 0.6, and not stay pinned at full.
                float lowExpected = Mathf.Min(1f, Berserker.FillOf(suite.p.GetHealth(), suite.p.GetMaxHealth())) * maxAdrenaline;
                suite.pig(Mathf.Abs(lowBar - lowExpected) < 0.6f, string.Format("Blood for Fear: the bar follows health - {0:0.#}/{1:0} at {2:P0} health (expected {3:0.#}; a heal after the activation lowers it)", lowBar, maxAdrenaline, lowShare, lowExpected));

                timer = 0f;
                // Health is held at 30% for 2.5 s. The payload must still have more than 0.2 s
                // left and Holds must be positive, showing that the payload is kept running while
                // the bar is full.
                while (timer < 2.5f)
                {
                    suite.pip(0.3f);
                    yield return null;
                    timer += Time.deltaTime;
                }

                float heldStrength;
                float heldSeconds;
                TrinketEffects.OwnPayload(suite.p, out heldStrength, out heldSeconds);
                suite.pig(heldSeconds > 0.2f && Berserker.Holds > 0, string.Format("Blood for Fear: payload held while full ({0:0.0} s -> {1:0.0} s left after 2.5 s at 30% health, holds {2}) (expected still running)", payloadSeconds, heldSeconds, Berserker.Holds));
                // Health goes up to 60% and then back to 30%, inside the rearm window named by
                // berserker.blood-rearm. The activation delta must stay at 1, with no second
                // burst.
                suite.pip(0.6f);
                yield return W(0.3f);

                suite.pip(0.3f);
                yield return W(0.3f);

                suite.pig(Berserker.Activations - activations == 1, string.Format("Blood for Fear: back under low life within {0} s - activations {1} (expected still 1, no extra burst)", Tunables.Of("berserker.blood-rearm"), Berserker.Activations - activations));
                suite.pim("Blood for Fear", new BerserkerFx.Cue[] { BerserkerFx.Cue.Blood });
                // The aura value 1 marks the held Blood for Fear state. Later checks expect 0 at
                // full health and 2 during frenzy.
                suite.pig(BerserkerFx.AuraOf(suite.p) == 1, string.Format("Blood for Fear: held aura bit {0} (expected {1})", BerserkerFx.AuraOf(suite.p), 1));
                // LastStrength is sampled, then a +50% increased potency row over Trinket is
                // added. The held strength must scale by 1.5 within 0.05; for example, 2.0 must
                // become 3.0.
                float strengthBefore = Berserker.LastStrength;
                Rows(new Mod[]
                {
                    new Mod(Stat.BloodForFear, 1f, false),
                    new Mod(Stat.PotencyPct, 0.5f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Trinket } }
                });
                yield return W(0.6f);

                float strengthAfter = Berserker.LastStrength;
                suite.pig(strengthBefore > 0f && Mathf.Abs(strengthAfter / strengthBefore - 1.5f) < 0.05f, string.Format("Blood for Fear scaling: held strength {0:0.##} -> {1:0.##} with +50% trinket effect (expected x1.5)", strengthBefore, strengthAfter));
                suite.pip(1f);
                yield return W(0.4f);

                suite.pig(BerserkerFx.AuraOf(suite.p) == 0, string.Format("Blood for Fear: aura off at full health ({0})", BerserkerFx.AuraOf(suite.p)));
                // This row grants 0.01 increased trinket potency per point of
                // AdrenalineOverflowPct. It is only built here and is installed at the next Rows
                // call that includes Past the Last Line.
                Mod overflowRow = new Mod(Stat.PotencyPct, 0.01f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Trinket }, From = AffixSource.AdrenalineOverflowPct, Per = 1f };
                // With only Blood for Fear and health held at 10% for 0.4 s, fillWithout must
                // equal 1 within 0.01, because the bar cannot pass full without Past the Last
                // Line.
                Rows(new Mod[] { new Mod(Stat.BloodForFear, 1f, false) });
                float settle = 0f;
                while (settle < 0.4f)
                {
                    suite.pip(0.1f);
                    yield return null;
                    settle += Time.deltaTime;
                }

                float fillWithout = Berserker.Fill;
                Rows(new Mod[]
                {
                    new Mod(Stat.BloodForFear, 1f, false),
                    new Mod(Stat.PastTheLastLine, 1f, false),
                    overflowRow
                });
                settle = 0f;
                while (settle < 0.6f)
                {
                    suite.pip(0.1f);
                    yield return null;
                    settle += Time.deltaTime;
                }

                float nearShare = suite.p.GetHealth() / Mathf.Max(1f, suite.p.GetMaxHealth());
                float nearFill = Berserker.FillOf(suite.p.GetHealth(), suite.p.GetMaxHealth());
                // If health did not settle at 10%, a note is printed. The expectations use
                // nearFill from the actual health, so the checks still hold.
                if (Mathf.Abs(nearShare - 0.1f) > LumClipMax)
                {
                    Line(string.Format("  Past the Last Line: health stands at {0:P1}, not 10% (the expectation follows it)", nearShare));
                }

                // Fill must match nearFill within 0.03, and OverflowPct must be (nearFill − 1) ×
                // 100 within 2. For example, a nearFill of 1.3 must give an overflow of 30%.
                suite.pig(Mathf.Abs(fillWithout - 1f) < 0.01f && Mathf.Abs(Berserker.Fill - nearFill) < 0.03f && Mathf.Abs(Berserker.OverflowPct - (nearFill - 1f) * 100f) < 2f, string.Format("Past the Last Line: adrenaline at 10% health {0:P0} without, {1:P0} with (expected {2:P0}), overflow {3:0.#}%", fillWithout, Berserker.Fill, nearFill, Berserker.OverflowPct));
                float overflowStrength = Berserker.LastStrength;
                // 1 + (nearFill − 1) is simply nearFill. A 30% overflow gives 30 × 0.01 = 0.3
                // increased potency, so the held strength should be 1.3.
                float overflowExpected = 1f + (nearFill - 1f);
                suite.pig(Mathf.Abs(overflowStrength - overflowExpected) < 0.05f, string.Format("Past the Last Line: held trinket strength {0:0.##} (expected {1:0.##}: +1% per 1% past full)", overflowStrength, overflowExpected));
                yield return suite.pio("overflow", null);

                // At 1% health, Fill must stay finite, above 1.4 and under the fixed upper bound.
                suite.pip(0.01f);
                yield return W(0.4f);

                suite.pig(Berserker.Fill < 1.5484616f && Berserker.Fill > 1.4f, string.Format("Past the Last Line: near death {0:P0} (finite, at most {1:P0})", Berserker.Fill, 1.5384616f));
                suite.pip(1f);
                yield return W(0.3f);

                overflowRow = default(Mod);
                // The rows are emptied before Head Unbowed, so thresholdBefore must read under
                // 0.01.
                Rows(Array.Empty<Mod>());
                yield return W(0.3f);

                StatSet stats = Progress.Current.Stats;
                float thresholdBefore = Endurance.Threshold(stats);
                // UnbowedHead should set the threshold to 35% of maximum health, and 0.25
                // increased SteadfastReductionPct should set the reduction to 25%. For example, a
                // maximum health of 200 gives a threshold of 70.
                Rows(new Mod[]
                {
                    new Mod(Stat.UnbowedHead, 1f, false),
                    new Mod(Stat.SteadfastReductionPct, 0.25f, false) { Form = Form.Inc }
                });
                yield return W(0.3f);

                stats = Progress.Current.Stats;
                float threshold = Endurance.Threshold(stats);
                float reduction = Endurance.Reduction(stats);
                float maxHealth = suite.p.GetMaxHealth();
                suite.pig(thresholdBefore < 0.01f && Mathf.Abs(threshold - maxHealth * 0.35f) < 0.5f && Mathf.Abs(reduction - 0.25f) < 0.005f, string.Format("Head Unbowed: threshold {0:0} -> {1:0} (expected {2:0}, 35% of {3:0}), reduction {4:P1} (expected 25%)", thresholdBefore, threshold, maxHealth * 0.35f, maxHealth, reduction));
                BerserkerFx.Seen.Clear();
                // At 50% health the player is above the 35% threshold and endurance must be off.
                // At 30% it must be on, and 100 damage with a 25% reduction must come out as 75.
                suite.pip(0.5f);
                yield return W(0.2f);

                bool enduranceAtHalf = Endurance.Active(suite.p, stats);
                suite.pip(0.3f);
                yield return W(0.25f);

                bool enduranceLow = Endurance.Active(suite.p, stats);
                float damageAfter = Endurance.DamageAfter(suite.p, stats, 100f);
                yield return suite.pio("unbowed", null);

                suite.pig(!enduranceAtHalf && enduranceLow && Mathf.Abs(damageAfter - 75f) < 0.5f, string.Format("Head Unbowed: endurance at 50% {0}, at 30% {1} (expected False, True); 100 damage -> {2:0.#} (expected 75)", enduranceAtHalf, enduranceLow, damageAfter));
                suite.pim("Head Unbowed", new BerserkerFx.Cue[] { BerserkerFx.Cue.Unbowed });
                // Adding +50% increased maximum health and recomputing food raises maximum health.
                // The threshold is a share of it, so the threshold must exceed 1.3 times its
                // earlier value, against the nominal ×1.5.
                Rows(new Mod[]
                {
                    new Mod(Stat.UnbowedHead, 1f, false),
                    new Mod(Stat.MaxHealthPct, 0.5f, false) { Form = Form.Inc }
                });
                Effects.RecomputeFood(suite.p);
                yield return W(0.4f);

                float thresholdScaled = Endurance.Threshold(Progress.Current.Stats);
                suite.pig(thresholdScaled > threshold * 1.3f, string.Format("Head Unbowed scaling: threshold {0:0} -> {1:0} with +50% maximum health (expected x1.5)", threshold, thresholdScaled));
                suite.pip(1f);
                stats = null;
                Rows(suite.pii(new Mod[] { new Mod(Stat.FirstTaste, 1f, false) }));
                yield return suite.pil(false);

                Rage.Reset();
                BerserkerFx.Seen.Clear();
                Character mob = suite.pij(1.4f, 50000f, "Greyling");
                yield return W(0.4f);
                yield return suite.pik();

                // Rage after one swing must equal berserker.rage-per-hit, and after the second it
                // must be exactly twice that, within 0.01.
                float rageOne = Rage.Current;
                yield return suite.pio("first-taste", null);
                yield return suite.pik();

                float rageTwo = Rage.Current;
                suite.pig(Mathf.Abs(rageOne - Tunables.Of("berserker.rage-per-hit")) < 0.01f && Mathf.Abs(rageTwo - 2f * Tunables.Of("berserker.rage-per-hit")) < 0.01f, string.Format("First Taste: rage {0:0.#} after one swing, {1:0.#} after two (expected {2:0}, {3:0})", rageOne, rageTwo, Tunables.Of("berserker.rage-per-hit"), 2f * Tunables.Of("berserker.rage-per-hit")));
                suite.pim("First Taste", new BerserkerFx.Cue[] { BerserkerFx.Cue.Taste });
                // The First Taste row is replaced by the baseline rage rows and rage is reset. A
                // hit that neither kills nor staggers must then leave rage at zero.
                Rows(suite.rageRows);
                Rage.Reset();
                yield return W(0.3f);
                yield return suite.pik();

                suite.pig(Rage.Current < 0.01f, string.Format("First Taste: without the notable a hit gives no rage ({0:0.#})", Rage.Current));
                Rows(suite.pii(new Mod[] { new Mod(Stat.FirstTaste, 1f, false) }));
                yield return W(0.2f);

                // rageMaxBefore is taken with First Taste alone. Adding +50% increased RagePct
                // must scale Rage.Max by 1.5. Mathf.Max(1, …) keeps the division finite when the
                // earlier maximum is zero.
                float rageMaxBefore = Rage.Max;
                Rows(suite.pii(new Mod[]
                {
                    new Mod(Stat.FirstTaste, 1f, false),
                    new Mod(Stat.RagePct, 0.5f, false) { Form = Form.Inc }
                }));
                yield return W(0.2f);

                suite.pig(Mathf.Abs(Rage.Max / Mathf.Max(1f, rageMaxBefore) - 1.5f) < LumClipMax, string.Format("First Taste scaling: maximum rage {0:0} -> {1:0} with +50% maximum rage (expected x1.5)", rageMaxBefore, Rage.Max));
                fib(mob);
                mob = null;
                Mod[] frenzyRows = suite.pii(new Mod[]
                {
                    new Mod(Stat.FirstTaste, 1f, false),
                    new Mod(Stat.FrenzyUnbound, 1f, false)
                });
                Rows(frenzyRows);
                yield return suite.pil(false);

                Rage.Reset();
                BerserkerFx.Seen.Clear();
                mob = suite.pij(1.4f, 50000f, "Greyling");
                yield return W(0.3f);

                // A gain of 1000 is used to fill the bar, and Rage.Max is recorded as the full
                // amount for the message. DamageMore is computed from the same weapon affixes
                // before and after the swing, so only the frenzy changes the factor.
                Rage.Gain(1000f, false);
                float fullRage = Rage.Max;
                var affixes = WeaponAffixes.For(suite.p.GetCurrentWeapon(), false, false, null);
                float damageBefore = Rage.DamageMore(affixes);
                yield return suite.pik();

                bool frenzied = Berserker.Frenzied;
                float damageFrenzied = Rage.DamageMore(affixes);
                yield return suite.pio("frenzy", null);

                // During frenzy a gain of 10 must be refused: Current may not rise by more than
                // 0.01.
                float rageBeforeGain = Rage.Current;
                Rage.Gain(10f, false);
                float rageAfterGain = Rage.Current;
                suite.pig(frenzied && damageFrenzied > damageBefore && rageAfterGain <= rageBeforeGain + 0.01f, string.Format("Break the Limit: frenzy {0}; damage x{1:0.###} -> x{2:0.###} (rage effect {3:P0} more); a gain {4:0.#} -> {5:0.#} (expected refused)", frenzied, damageBefore, damageFrenzied, Tunables.Of("berserker.frenzy-effect"), rageBeforeGain, rageAfterGain));
                suite.pig(BerserkerFx.AuraOf(suite.p) == 2, string.Format("Break the Limit: frenzy aura bit {0} (expected {1})", BerserkerFx.AuraOf(suite.p), 2));
                // The loop polls until the frenzy ends or until frenzySeconds + 3 s have passed,
                // so it cannot hang. The measured duration must be within 1.5 s of
                // LastFrenzySeconds, and rage must be empty at the end.
                float frenzySeconds = Berserker.LastFrenzySeconds;
                float frenzyStart = Time.time;
                while (Berserker.Frenzied && Time.time - frenzyStart < frenzySeconds + 3f)
                {
                    yield return W(0.2f);
                }

                float burned = Time.time - frenzyStart;
                suite.pig(!Berserker.Frenzied && Rage.Current < 0.01f && Mathf.Abs(burned - frenzySeconds) < 1.5f, string.Format("Break the Limit: rage {0:0} burned away in {1:0.0} s (expected about {2:0.0} s), frenzy over {3}", fullRage, burned, frenzySeconds, !Berserker.Frenzied));
                yield return W(0.8f);
                yield return suite.pik();

                // After the frenzy, another swing must build rage again.
                suite.pig(Rage.Current > 0f, string.Format("Break the Limit: rage builds again after the frenzy ({0:0.#})", Rage.Current));
                suite.pim("Break the Limit", new BerserkerFx.Cue[] { BerserkerFx.Cue.FrenzyStart, BerserkerFx.Cue.FrenzyEnd });
                // +50% increased effect duration is appended to the frenzy rows. A refilled bar
                // and a swing must then give a frenzy longer than 1.4 times the earlier one.
                Rows(frenzyRows.Concat(new Mod[]
                {
                    new Mod(Stat.EffectDurationPct, 0.5f, false) { Form = Form.Inc }
                }).ToArray());
                yield return W(0.3f);

                Rage.Reset();
                Rage.Gain(1000f, false);
                yield return suite.pik();

                suite.pig(Berserker.LastFrenzySeconds > frenzySeconds * 1.4f, string.Format("Break the Limit scaling: frenzy {0:0.0} s -> {1:0.0} s with +50% effect duration (expected x1.5)", frenzySeconds, Berserker.LastFrenzySeconds));
                // With the frenzy rows back and rage reset, no frenzy may start.
                Rows(frenzyRows);
                Rage.Reset();
                yield return W(0.3f);

                suite.pig(!Berserker.Frenzied, string.Format("Break the Limit: no rage, no frenzy ({0})", Berserker.Frenzied));
                fib(mob);
                frenzyRows = null;
                mob = null;
                Rows(suite.pii(new Mod[] { new Mod(Stat.UnfinishedFight, 1f, false) }));
                yield return W(0.3f);

                Rage.Reset();
                BerserkerFx.Seen.Clear();
                // Rage gains 10, and the wait of lossDelay − 1 s places the dodge one second
                // before draining would begin.
                Rage.Gain(10f, false);
                float lossDelay = Rage.Delay;
                yield return W(lossDelay - 1f);

                int memories = Berserker.Memories;
                // The dodge flag is cleared, then the private RPC_HitWhileDodging is invoked by
                // reflection with sender 0, standing in for a perfect dodge. Memories must rise by
                // exactly 1, and 1.6 s later rage must still be at 10.
                suite.p.m_beenHitWhileDodging = false;
                AccessTools.Method(typeof(Player), "RPC_HitWhileDodging", null, null).Invoke(suite.p, new object[] { 0L });
                yield return W(0.1f);
                yield return suite.pio("unfinished-fight", null);
                yield return W(1.6f);

                float heldRage = Rage.Current;
                suite.pig(Berserker.Memories - memories == 1 && heldRage >= 9.99f, string.Format("Unfinished Fight: perfect dodge restarts the delay ({0}), rage {1:0.#} {2:0.0} s after the gain (expected 1, 10 - not draining)", Berserker.Memories - memories, heldRage, lossDelay + 0.7f));
                // The same dodge is repeated with only the baseline rows, so the loss delay is not
                // restarted. After 1.8 s rage must have dropped below 9.9.
                Rows(suite.rageRows);
                yield return W(0.2f);

                Rage.Reset();
                Rage.Gain(10f, false);
                yield return W(lossDelay - 1f);

                suite.p.m_beenHitWhileDodging = false;
                AccessTools.Method(typeof(Player), "RPC_HitWhileDodging", null, null).Invoke(suite.p, new object[] { 0L });
                yield return W(1.8f);

                suite.pig(Rage.Current < 9.9f, string.Format("Unfinished Fight: without the notable the same dodge does not hold rage ({0:0.#}, expected draining)", Rage.Current));
                suite.pim("Unfinished Fight", new BerserkerFx.Cue[] { BerserkerFx.Cue.Memory });
                // A flat +2 s RageLossDelaySeconds must make Delay exactly lossDelay + 2, within
                // 0.01.
                Rows(suite.pii(new Mod[]
                {
                    new Mod(Stat.UnfinishedFight, 1f, false),
                    new Mod(Stat.RageLossDelaySeconds, 2f, false) { Form = Form.Flat }
                }));
                yield return W(0.2f);

                suite.pig(Mathf.Abs(Rage.Delay - lossDelay - 2f) < 0.01f, string.Format("Unfinished Fight scaling: loss delay {0:0.#} s -> {1:0.#} s with +2 s (expected +2)", lossDelay, Rage.Delay));
                Rage.Reset();
                // The flat threshold of 1000 keeps endurance active at the health shares tested
                // here. The 0.1 lifesteal row is there because Red Covenant boosts leech.
                Rows(suite.pii(new Mod[]
                {
                    new Mod(Stat.RedCovenant, 1f, false),
                    new Mod(Stat.SteadfastThresholdFlat, 1000f, false) { Form = Form.Flat },
                    new Mod(Stat.LifestealPct, 0.1f, false)
                }));
                yield return suite.pil(false);

                Rage.Reset();
                BerserkerFx.Seen.Clear();
                yield return W(0.3f);

                stats = Progress.Current.Stats;
                // With 20 rage, the expected leech factor is 1 + 20 × covenant-per-rage; a
                // per-rage value of 0.02 would give ×1.4. Only the factor at 40% health, inside
                // endurance, is checked. The full-health value is reported only.
                Rage.Gain(20f, false);
                suite.pip(1f);
                suite.p.SetMaxHealth(suite.p.GetMaxHealth());
                float leechOutside = Berserker.LeechMore(suite.p, stats);
                suite.pip(0.4f);
                bool inEndurance = Endurance.Active(suite.p, stats);
                float leechInside = Berserker.LeechMore(suite.p, stats);
                float leechExpected = 1f + 20f * Tunables.Of("berserker.covenant-per-rage");
                suite.pig(inEndurance && Mathf.Abs(leechInside - leechExpected) < 0.01f, string.Format("Red Covenant: leech x{0:0.##} with 20 rage in endurance {1} (expected x{2:0.##}); x{3:0.##} outside endurance only if health is still under the threshold", leechInside, inEndurance, leechExpected, leechOutside));
                mob = suite.pij(1.4f, 50000f, "Greyling");
                yield return W(0.3f);

                // Covenants and health are snapshotted before a hit in endurance. Both must rise
                // afterwards, showing that a boosted leech healed the player.
                int covenants = Berserker.Covenants;
                float healthBefore = suite.p.GetHealth();
                yield return suite.pik();
                yield return W(ArenaFlat);
                yield return suite.pio("red-covenant", null);

                suite.pig(Berserker.Covenants > covenants && suite.p.GetHealth() > healthBefore, string.Format("Red Covenant: a real hit in endurance - boosted leeches {0}, health {1:0} -> {2:0} (expected more)", Berserker.Covenants - covenants, healthBefore, suite.p.GetHealth()));
                suite.pim("Red Covenant", new BerserkerFx.Cue[] { BerserkerFx.Cue.Covenant });
                Rage.Reset();
                Rage.Gain(10f, false);
                // With 10 rage the factor must drop to 1 + 10 × covenant-per-rage, so it follows
                // the current rage.
                suite.pig(Mathf.Abs(Berserker.LeechMore(suite.p, stats) - (1f + 10f * Tunables.Of("berserker.covenant-per-rage"))) < 0.01f, string.Format("Red Covenant scaling: follows rage (10 rage -> x{0:0.##})", Berserker.LeechMore(suite.p, stats)));
                Rage.Reset();
                suite.pip(1f);
                fib(mob);
                stats = null;
                mob = null;
                // The skill roll is pinned, and noCrit applies −100% more crit chance. Both are
                // kept for the armour break runs so that hits can be compared between runs.
                PinSkillRoll();
                scope.noCrit = new Mod(Stat.CritChance, -1f, false) { Form = Form.More };
                yield return suite.pil(false);

                BerserkerFx.Seen.Clear();
                Rage.Reset();
                // LastRendBase is zeroed so that the message reports values from these runs.
                Berserker.LastRendBase = 0f;
                // Each pir run leaves its results in lastShare, lastBase and lastMob. These are
                // read right after each call, before the next run overwrites them. Without the
                // notable, the break share must be zero.
                yield return scope.pir(3000f, 0f, Array.Empty<Mod>());

                float shareWithout = lastShare;
                fib(lastMob);
                yield return scope.pir(3000f, 0f, new Mod[] { new Mod(Stat.TearTheIron, 1f, false) });

                float shareWith = lastShare;
                float baseWith = lastBase;
                yield return suite.pio("tear-the-iron", lastMob);

                fib(lastMob);
                suite.pig(shareWithout < 0.001f && shareWith > 0.001f && Berserker.Rends > 0, string.Format("Tear the Iron: armour break after one axe swing {0:P1} without, {1:P1} with (expected 0, more); base {2:0.#} blunt -> {3:0.#} all damage", shareWithout, shareWith, Berserker.LastRendBlunt, Berserker.LastRendBase));
                yield return scope.pir(3000f, 0f, new Mod[]
                {
                    new Mod(Stat.TearTheIron, 1f, false),
                    new Mod(Stat.AilmentBuildPct, 0.5f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Corrosion } }
                });

                float shareScaled = lastShare;
                float baseScaled = lastBase;
                fib(lastMob);
                // The break share is divided by the base damage to give a per-point rate, so
                // differing damage rolls cancel out. For example, 0.10 from 200 gives 0.0005 per
                // point, and a scaled 0.15 from 200 gives 0.00075, a ratio of 1.5.
                float perPoint = baseWith > 0f ? shareWith / baseWith : 0f;
                float perPointScaled = baseScaled > 0f ? shareScaled / baseScaled : 0f;
                suite.pig(perPoint > 0f && Mathf.Abs(perPointScaled / perPoint - 1.5f) < 0.12f, string.Format("Tear the Iron scaling: {0:P2} from {1:0.#} damage -> {2:P2} from {3:0.#} with +50% armour break build-up: x{4:0.##} per point of damage (expected x1.5)", shareWith, baseWith, shareScaled, baseScaled, perPoint > 0f ? perPointScaled / perPoint : 0f));
                Rows(suite.pii(new Mod[] { new Mod(Stat.TearTheIron, 1f, false), scope.noCrit }));
                Rage.Reset();
                // Rage is set to 25 before the run. rendExpected is 1 + rage × rend-per-rage.
                // Because the comparison is per point of damage, rage's own damage bonus cancels
                // and only the build-up factor remains.
                Rage.Gain(25f, false);
                yield return W(0.2f);

                float rendRage = Rage.Current;
                float rageDamage = Rage.DamageMore(WeaponAffixes.For(suite.p.GetCurrentWeapon(), false, false, null));
                yield return scope.pir(3000f, 0f, suite.pii(new Mod[] { new Mod(Stat.TearTheIron, 1f, false) }));

                float shareRage = lastShare;
                float baseRage = lastBase;
                fib(lastMob);
                float rendExpected = 1f + rendRage * Tunables.Of("berserker.rend-per-rage");
                float perPointRage = baseRage > 0f ? shareRage / baseRage : 0f;
                suite.pig(perPoint > 0f && Mathf.Abs(perPointRage / perPoint - rendExpected) < 0.12f, string.Format("Tear the Iron: with {0:0} rage {1:P2} from {2:0.#} damage -> {3:P2} from {4:0.#} (rage's own damage x{5:0.##}): x{6:0.##} per point of damage (expected x{7:0.##} build-up)", rendRage, shareWith, baseWith, shareRage, baseRage, rageDamage, perPoint > 0f ? perPointRage / perPoint : 0f, rendExpected));
                suite.pim("Tear the Iron", new BerserkerFx.Cue[] { BerserkerFx.Cue.Rend });
                Rage.Reset();
                // +400% increased corrosion build-up is meant to let the first swing break armour
                // fully, which the next check requires (at least 0.999).
                Mod breakRow = new Mod(Stat.AilmentBuildPct, 400f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Corrosion } };
                yield return suite.pil(false);

                BerserkerFx.Seen.Clear();
                // The flat threshold of 1000 keeps endurance active, so reductionBefore is
                // non-zero. It is used as a divisor in the Tempered check.
                Rows(new Mod[]
                {
                    new Mod(Stat.TearTheIron, 1f, false),
                    new Mod(Stat.OpenWound, 1f, false),
                    new Mod(Stat.TemperedOnFoe, 1f, false),
                    new Mod(Stat.SteadfastThresholdFlat, 1000f, false) { Form = Form.Flat },
                    breakRow,
                    scope.noCrit
                });
                yield return W(0.3f);

                mob = suite.pij(1.4f, 3000f, "Greyling");
                yield return W(0.4f);

                stats = Progress.Current.Stats;
                float reductionBefore = Endurance.Reduction(stats);
                int breaches = Berserker.Breaches;
                int tempers = Berserker.Tempers;
                float mobHealth = mob.GetHealth();
                yield return suite.pik();

                // The breaking swing must break fully and leave the mob Ready, with a live marker.
                // Breaches must not rise on this swing.
                float breakDamage = mobHealth - mob.GetHealth();
                float broken = Corrosion.On(mob);
                bool ready = Berserker.Ready(mob);
                yield return W(0.2f);

                int markers = BerserkerFx.MarkersLive;
                suite.pig(broken >= 0.999f && ready && Berserker.Breaches == breaches && markers > 0, string.Format("Into the Open Wound: first swing breaks fully ({0:P0}), ready {1}, decisive blows {2} (expected 0 - the breaking attack gets nothing back), marker {3}", broken, ready, Berserker.Breaches - breaches, markers));
                float reductionTempered = Endurance.Reduction(stats);
                // Tempers must rise by exactly one, and the endurance reduction must scale by 1 +
                // temper-more.
                suite.pig(Berserker.Tempers - tempers == 1 && Berserker.Tempered && Mathf.Abs(reductionTempered / reductionBefore - (1f + Tunables.Of("berserker.temper-more"))) < 0.01f, string.Format("Tempered on the Foe: tempers {0}, endurance reduction {1:P1} -> {2:P1} (expected x{3:0.##}) for {4:0.#} s", Berserker.Tempers - tempers, reductionBefore, reductionTempered, 1f + Tunables.Of("berserker.temper-more"), Berserker.LastTemperSeconds));
                yield return suite.pio("tempered", null);

                float healthBeforeBlow = mob.GetHealth();
                // The second swing is the decisive blow. It must count one breach with factor 1 +
                // breach-more and leave less than half the break.
                yield return suite.pik();

                float blowDamage = healthBeforeBlow - mob.GetHealth();
                float breakLeft = Corrosion.On(mob);
                yield return W(0.05f);
                yield return suite.pio("open-wound", mob);

                suite.pig(Berserker.Breaches - breaches == 1 && Mathf.Abs(Berserker.LastBreachFactor - (1f + Tunables.Of("berserker.breach-more"))) < 0.01f && breakLeft < 0.5f, string.Format("Into the Open Wound: decisive blows {0} (expected 1), x{1:0.##}, break left {2:P0} (expected spent), damage {3:0} on the breaking swing -> {4:0} on the decisive one", Berserker.Breaches - breaches, Berserker.LastBreachFactor, breakLeft, breakDamage, blowDamage));
                // A third swing on the spent break must leave the breach delta at 1.
                yield return suite.pik();

                suite.pig(Berserker.Breaches - breaches == 1, string.Format("Into the Open Wound: the next swing on the spent break is no decisive blow ({0})", Berserker.Breaches - breaches));
                suite.pim("Into the Open Wound / Tempered on the Foe", new BerserkerFx.Cue[] { BerserkerFx.Cue.Breach, BerserkerFx.Cue.Temper });
                // The earlier temper duration is kept. A fresh mob with +50% increased effect
                // duration must give more than 1.4 times that duration. OpenWound is left out of
                // these rows.
                float temperSeconds = Berserker.LastTemperSeconds;
                fib(mob);
                Rows(new Mod[]
                {
                    new Mod(Stat.TearTheIron, 1f, false),
                    new Mod(Stat.TemperedOnFoe, 1f, false),
                    breakRow,
                    scope.noCrit,
                    new Mod(Stat.EffectDurationPct, 0.5f, false) { Form = Form.Inc }
                });
                yield return W(0.3f);

                mob = suite.pij(1.4f, 3000f, "Greyling");
                yield return W(0.4f);
                yield return suite.pik();

                suite.pig(Berserker.LastTemperSeconds > temperSeconds * 1.4f, string.Format("Tempered on the Foe scaling: {0:0.#} s -> {1:0.#} s with +50% effect duration (expected x1.5)", temperSeconds, Berserker.LastTemperSeconds));
                fib(mob);
                breakRow = default(Mod);
                mob = null;
                stats = null;
                UnpinSkillRoll();
                Rows(Array.Empty<Mod>());
                yield return suite.pil(true);

                // Without the notable, neither axe may sit in the left hand. With Twin Fangs, the
                // two axes must occupy the two hands in either order.
                bool pairedWithout = suite.p.m_leftItem == suite.axeA || suite.p.m_leftItem == suite.axeB;
                Rows(new Mod[] { new Mod(Stat.TwinFangs, 1f, false) });
                yield return W(0.3f);
                yield return suite.pil(true);

                bool pairedWith = (suite.p.m_rightItem == suite.axeA && suite.p.m_leftItem == suite.axeB) || (suite.p.m_rightItem == suite.axeB && suite.p.m_leftItem == suite.axeA);
                suite.pig(!pairedWithout && pairedWith, string.Format("Twin Fangs: two one-handed axes in the hands without the notable {0}, with it {1} (expected False, True)", pairedWithout, pairedWith));
                // AxePair must reject the same axe twice and an axe paired with the battleaxe. If
                // GiveRaw returns null, only the first half is tested. The battleaxe is removed
                // from the inventory afterwards.
                ItemDrop.ItemData battleaxe = GiveRaw(suite.p, "Battleaxe");
                suite.pig(!Berserker.AxePair(suite.axeA, suite.axeA) && (battleaxe == null || !Berserker.AxePair(suite.axeA, battleaxe)), "Twin Fangs: one axe twice or a two-handed axe is no pair");
                if (battleaxe != null)
                {
                    suite.p.GetInventory().RemoveItem(battleaxe);
                }

                BerserkerFx.Seen.Clear();
                PinSkillRoll();
                mob = suite.pij(1.4f, 50000f, "Greyling");
                yield return W(0.4f);

                int twinHits = Berserker.TwinHits;
                int twinMarks = Berserker.TwinMarks;
                Berserker.TwinLog.Clear();
                float twinStart = Time.time;
                bool twinShown = false;
                // For 4 s, each frame refills stamina, turns the player to fwd, starts an attack
                // and puts a living mob back 1.4 units ahead. The twinShown flag makes the pio
                // call run only on the first twin hit.
                while (Time.time - twinStart < 4f)
                {
                    suite.p.AddStamina(999f);
                    RcLook(suite.p, suite.fwd);
                    suite.p.StartAttack(null, false);
                    if (mob != null && !mob.IsDead())
                    {
                        PutAt(mob, suite.p.transform.position + suite.fwd * 1.4f);
                    }

                    if (!twinShown && Berserker.TwinHits > twinHits)
                    {
                        twinShown = true;
                        yield return suite.pio("twin-fangs", mob);
                    }

                    yield return null;
                }

                UnpinSkillRoll();
                // At least two marks and one empowered blow are required, with the factor 1 +
                // twin-more. The twin log is then printed line by line.
                suite.pig(Berserker.TwinMarks - twinMarks >= 2 && Berserker.TwinHits - twinHits >= 1 && Mathf.Abs(Berserker.LastTwinFactor - (1f + Tunables.Of("berserker.twin-more"))) < 0.01f, string.Format("Twin Fangs: marks {0}, empowered blows {1} (expected 2+, 1+), x{2:0.##}; last: {3}; off-hand blows {4}", Berserker.TwinMarks - twinMarks, Berserker.TwinHits - twinHits, Berserker.LastTwinFactor, Berserker.LastTwin, Grips.OffHandBlows));
                foreach (string entry in Berserker.TwinLog)
                {
                    Line("    twin: " + entry);
                }

                suite.pim("Twin Fangs", new BerserkerFx.Cue[] { BerserkerFx.Cue.TwinBite });
                float attackWait = 0f;
                // The code waits up to 3 s for the current attack to finish, so the window check
                // below is not fed by a late blow.
                while (attackWait < 3f && (suite.p.InAttack() || (suite.p.m_currentAttack != null && !suite.p.m_currentAttack.IsDone())))
                {
                    yield return null;
                    attackWait += Time.deltaTime;
                }

                yield return W(0.3f);

                // The log count is recorded, then the code waits out twin-window plus 0.5 s.
                // Entries added during this wait are printed separately.
                int logged = Berserker.TwinLog.Count;
                float lastBlow = Time.time;
                float windowEnd = Time.time + Tunables.Of("berserker.twin-window") + 0.5f;
                while (Time.time < windowEnd)
                {
                    yield return null;
                }

                for (int i = logged; i < Berserker.TwinLog.Count; i++)
                {
                    Line("    twin (after the loop): " + Berserker.TwinLog[i]);
                }

                // Once the window has passed, TwinReady must report false. Its out values are
                // discarded.
                suite.pig(!Berserker.TwinReady(suite.p, out bool _, out ZDOID _), string.Format("Twin Fangs: the mark ends with its window ({0:0.#} s after the last blow at {1:0.00} s, now {2:0.00} s)", Tunables.Of("berserker.twin-window"), lastBlow, Time.time));
                // With the rows emptied, the check passes if no axe remains in the left hand, or,
                // when one does, only if Grips.Free is true.
                Rows(Array.Empty<Mod>());
                yield return W(0.5f);

                bool axeInOffHand = suite.p.m_leftItem == suite.axeA || suite.p.m_leftItem == suite.axeB;
                suite.pig(axeInOffHand ? Grips.Free : true, "Twin Fangs: refunded - the second axe leaves the off hand (" + (suite.p.m_leftItem?.m_shared?.m_name ?? "empty") + ")");
                fib(mob);
                mob = null;
            }
            finally
            {
                // The saved debug flag and time are written back and the forced environment is
                // reset. The gate returns to its earlier state, and error capture is stopped, in
                // every case.
                if (suite.em != null)
                {
                    suite.em.m_debugTimeOfDay = hadDebugTime;
                    suite.em.m_debugTime = debugTime;
                    suite.em.SetForceEnvironment("");
                }

                Link.Allow(gate, gateWasOpen);
                errors = ErrStop();
            }

            // The count of failed checks is printed, or OK when it is zero, followed by the
            // captured errors.
            Line("  berserker: " + (suite.bad != 0 ? suite.bad.ToString() + " problem(s)" : "OK"));
            Line("  errors: " + errors);
        }
    }
}
