/*
 * Runs the phantom-class notables through a live scripted trial as a single coroutine. It first
 * strips earlier phantom state from the player's custom data, fixes the time of day and weather,
 * dresses the player and puts an iron sword in hand. For each notable it then sets an exact list
 * of stat rows, spawns targets in front of the player and swings at them. It compares the counters
 * and last-values exposed by PhantomAsc, Phantoms, AilmentGauges and Evasion with expected
 * numbers, reading each counter before a swing and taking the difference afterwards, because no
 * counter is zeroed between sections. The exclusion, early-access and class-tree checks need no
 * combat, and a finally block restores the environment, skill roll, kit, rows and HUD however the
 * run ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The phantom class notables in the arena: Manifested Form, the two reflections, Dense Reflection,
        /// Return of the Shade, Partial Presence, Marked by the Double, Step Beyond, the exclusions between
        /// notables, the early-access gate, Endless Apparition and the class tree itself.
        /// </summary>
        private static IEnumerator PhantomAscStep(Player p)
        {
            // Opens the error capture that ErrStop closes on the last line, so errors raised
            // anywhere in the run, including the restore, are collected.
            ErrStart();
            bad = 0;
            // Removes every stored "pt.phm." key except those ending in ".taken", so taken choices
            // survive while other phantom state is dropped; ToList copies the keys first because
            // removing from the dictionary while enumerating its Keys would throw.
            var ourFirst = p.m_customData.Keys.Where(delegate(string k) { return k.StartsWith("pt.phm.") && !k.EndsWith(".taken"); }).ToList();
            foreach (var k in ourFirst) p.m_customData.Remove(k);
            // Without an active sub-class key, the recompute gives stats from the test's rows
            // alone and not from a class the player had selected; the finally block puts it back.
            p.m_customData.TryGetValue("pt.sub.active", out string subWas);
            p.m_customData.Remove("pt.sub.active");
            Progress.Current?.RecomputeStats();
            PhantomAsc.Register();
            // Reset is called again before Return of the Shade, Partial Presence, Marked by the
            // Double, Step Beyond and Endless Apparition, so timers, marks or presence from an
            // earlier section cannot count in a later one.
            PhantomAsc.Reset();
            // Undone by UnpinSkillRoll in the finally block.
            PinSkillRoll();
            // A phantom strike chance row of 1f means one phantom per swing. The first check
            // depends on this by expecting exactly one new phantom, and in the Endless Apparition
            // section a 2f row makes two.
            Mod strikeChance = Row(Stat.PhantomStrikeChance, 1f);
            // fwd places every target 1.6 units ahead of the player, gives the roll direction and
            // defines the sideways step for Step Beyond.
            Vector3 fwd = RcOpen(p, GbClear);
            EnvMan env = EnvMan.instance;
            // The saved flag and time are only written back when EnvMan exists, so the 0.5
            // fallback is never applied to anything.
            bool hadTod = env != null && env.m_debugTimeOfDay;
            float todSaved = env != null ? env.m_debugTime : 0.5f;
            // Fixes the debug day time at 0.5 and forces the "Clear" environment for the whole
            // run; the finally block puts back the saved values and passes an empty name to
            // SetForceEnvironment.
            if (env != null) { env.m_debugTimeOfDay = true; env.m_debugTime = 0.5f; env.SetForceEnvironment("Clear"); }
            Clear(p);
            string[] wearTest = { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide" };
            foreach (var prefab in wearTest)
            {
                // A piece is equipped only when Kit returns an item, so a missing prefab leaves
                // that slot empty and the run continues.
                ItemDrop.ItemData piece = Kit(GiveRaw(p, prefab));
                if (piece != null) p.EquipItem(piece, true);
            }
            ItemDrop.ItemData sword = Kit(GiveRaw(p, "SwordIron"));
            // The sword is in hand before any section starts; every Swing, SwingForPhantom and
            // SwingWithCue below uses it.
            yield return Wield(p, sword, 4f);
            yield return W(0.5f);
            var ourRookie = new List<Character>();
            int hitMade = 0;
            int[] mark = new int[9];
            Vector3 focus = p.transform.position + fwd * 1.6f;
            // Everything that changes the world or the player's rows sits inside try, so the
            // finally block can undo it even when a step throws.
            try
            {
                // ---- Manifested Form: the phantom damage row shapes the phantom only with the notable ----
                {
                    // This is the baseline: the phantom damage row is present but Manifested Form
                    // is not, so a phantom must appear while Shaped stays unchanged.
                    Mod[] open = { strikeChance, IncRow(Stat.DamagePct, 0.5f, Subject.PhantomStrike) };
                    Rows(open);
                    yield return W(ArenaBumpsMax);
                    // This one target, cra, serves all four checks of the block, so each later
                    // check measures a swing at an already damaged enemy.
                    Character cra = Spawn(1.6f, 0f, 50000f);
                    yield return W(0.5f);
                    // Both counters are read before the swing, and the check compares differences,
                    // never absolute values.
                    int bMade = PhantomAsc.Shaped; int bPhantoms = Phantoms.Made;
                    yield return Swing(cra, 1.3f);
                    Check(Phantoms.Made - bPhantoms == 1 && PhantomAsc.Shaped == bMade,
                        string.Format("without the notable: phantoms {0}, shaped {1} (expected 1, 0 - the phantom-damage row does nothing)",
                            Phantoms.Made - bPhantoms, PhantomAsc.Shaped - bMade));
                    // With Manifested Form the +50% phantom row applies: own increase 0.5 and
                    // factor 1 + 0.5 = 1.5. The swing must also add exactly one ailment-building
                    // phantom.
                    Mod[] shaped = { strikeChance, Row(Stat.ManifestedForm, 1f), IncRow(Stat.DamagePct, 0.5f, Subject.PhantomStrike) };
                    Rows(shaped);
                    yield return W(ArenaBumpsMax);
                    MarkCues();
                    int bShaped = PhantomAsc.Shaped; int bBuilders = PhantomAsc.Builders;
                    yield return SwingWithCue(cra, "manifested-form", 0.5f);
                    bool shape = PhantomAsc.Shaped - bShaped == 1 && Near(PhantomAsc.LastOwnInc, 0.5f, 0.05f) && Near(PhantomAsc.LastFactor, 1.5f, 0.06f)
                        && PhantomAsc.Builders - bBuilders == 1;
                    Check(shape, string.Format("Manifested Form: shaped {0}, own increase {1:P0}, damage x{2:0.00}, ailment-building phantoms {3} (expected 1, 50%, x1.50 - one sum with the source's own increases, here none, 1)",
                        PhantomAsc.Shaped - bShaped, PhantomAsc.LastOwnInc, PhantomAsc.LastFactor, PhantomAsc.Builders - bBuilders));
                    SawCues("Manifested Form (shade impact instead of the weapon's white sparks)", new[] { PhantomAscFx.Cue.ShadeImpact });
                    // Two +50% rows add to 1 + 0.5 + 0.5 = x2.00. Multiplied they would give 1.5 ×
                    // 1.5 = x2.25, which falls outside the 0.06 tolerance, so the check tells the
                    // two rules apart.
                    Mod[] paid = { strikeChance, Row(Stat.ManifestedForm, 1f), IncRow(Stat.DamagePct, 0.5f, Subject.PhantomStrike), IncRow(Stat.DamagePct, 0.5f, Subject.PhantomStrike) };
                    Rows(paid);
                    yield return W(ArenaBumpsMax);
                    hitMade = Phantoms.Made;
                    yield return SwingForPhantom(cra);
                    hitMade = Phantoms.Made - hitMade;
                    Check(hitMade == 1 && Near(PhantomAsc.LastFactor, 2f, 0.06f),
                        string.Format("Manifested Form scaling: two +50% phantom damage rows x{0:0.00}, own increase {1:P0}, phantoms {2} (expected x2.00, 100%, 1: added, not multiplied)",
                        PhantomAsc.LastFactor, PhantomAsc.LastOwnInc, hitMade));
                    // The source now carries +100% untyped damage, which also lifts its own base.
                    // The phantom row's relative gain is (1 + 1 + 0.5) / (1 + 1) = x1.25, so the
                    // check accepts any factor strictly between 1.10 and 1.5, with own increase
                    // still 0.5.
                    Mod[] own = { strikeChance, Row(Stat.ManifestedForm, 1f), IncRow(Stat.DamagePct, 0.5f, Subject.PhantomStrike), IncRow(Stat.DamagePct, 1f) };
                    Rows(own);
                    yield return W(ArenaBumpsMax);
                    hitMade = Phantoms.Made;
                    yield return SwingForPhantom(cra);
                    hitMade = Phantoms.Made - hitMade;
                    Check(hitMade == 1 && Near(PhantomAsc.LastOwnInc, 0.5f, 0.05f) && PhantomAsc.LastFactor > 1.10f && PhantomAsc.LastFactor < 1.5f,
                        string.Format("Manifested Form with +100% damage in the source: the phantom row adds x{0:0.00}, own increase {1:P0}, phantoms {2} (expected (1+1+0.5)/(1+1) = x1.25 for the typed part, below x1.5; 50%; 1)",
                            PhantomAsc.LastFactor, PhantomAsc.LastOwnInc, hitMade));
                    // Tidy ends each block, and the local is nulled so no later step reuses the
                    // removed enemy.
                    Tidy();
                    cra = null;
                }
                // ---- the reflections: each converts the phantom to its element and feeds its gauge ----
                // colour 1 is Muspelheim, colour 2 Niflheim
                int[] colours = { 1, 2 };
                // Runs the same five checks for both reflections. Colour 1 maps to the Flame gauge
                // and the Burning subject, colour 2 to Chill and Chilled.
                for (int ii = 0; ii < colours.Length; ii++)
                {
                    int colour = colours[ii];
                    string species = colour == 1 ? "Muspelheim Reflection" : "Niflheim Reflection";
                    Mod element = Row(colour == 1 ? Stat.MuspelheimReflection : Stat.NiflheimReflection, 1f);
                    AilmentGauges.Kind kind = colour == 1 ? AilmentGauges.Kind.Flame : AilmentGauges.Kind.Chill;
                    Subject group = colour == 1 ? Subject.Burning : Subject.Chilled;
                    // A local function that reads LastFeed at call time, so each call returns the
                    // feed from the most recent swing for this colour's gauge kind.
                    float Feed() => AilmentGauges.LastFeed[(int)kind];
                    Mod[] open = { strikeChance, Row(Stat.ManifestedForm, 1f), element };
                    Rows(open);
                    yield return W(ArenaBumpsMax);
                    Character mob = Spawn(1.6f, 0f, 400f);
                    yield return W(0.5f);
                    MarkCues();
                    int bCon = PhantomAsc.Converted;
                    // Sets every LastFeed slot to -1 as a "not fed" mark; any value left negative
                    // after a swing means that gauge received nothing.
                    for (int i = 0; i < AilmentGauges.LastFeed.Length; i++) AilmentGauges.LastFeed[i] = -1f;
                    yield return SwingWithCue(mob, colour == 1 ? "muspelheim" : "niflheim", 0.5f);
                    float without = AilmentGauges.Level(mob, kind);
                    float fed = AilmentGauges.LastFeed[(int)kind];
                    // Passes if either the gauge level read from the mob or the recorded feed
                    // exceeds 0.0005, together with exactly one new conversion.
                    Check(PhantomAsc.Converted - bCon == 1 && Mathf.Max(without, fed) > 0.0005f,
                        string.Format("{0}: converted {1}, {2} {3:P2} (fed {4:P2}) after one swing with a plain iron sword (expected 1, > 0: only the phantom carries the element)",
                            species, PhantomAsc.Converted - bCon, colour == 1 ? "flammability" : "chill gauge", without, Mathf.Max(0f, fed)));
                    SawCues(species, new[] { colour == 1 ? PhantomAscFx.Cue.Muspelheim : PhantomAscFx.Cue.Niflheim });
                    Tidy();
                    Mod[] own = { strikeChance, Row(Stat.ManifestedForm, 1f) };
                    Rows(own);
                    yield return W(ArenaBumpsMax);
                    // without the reflection the swing feeds nothing of the element
                    mob = Spawn(1.6f, 0f, 400f);
                    yield return W(0.5f);
                    // plain is read before the swing only for the failure message.
                    float plain = AilmentGauges.Level(mob, kind);
                    for (int i = 0; i < AilmentGauges.LastFeed.Length; i++) AilmentGauges.LastFeed[i] = -1f;
                    yield return Swing(mob, 1.3f);
                    float fedWithOut = AilmentGauges.Level(mob, kind);
                    float fedWith = AilmentGauges.LastFeed[(int)kind];
                    // Passes only if the slot still holds the -1 mark, meaning nothing fed this
                    // gauge without the reflection.
                    Check(fedWith < 0f,
                        string.Format("{0}: without it the swing feeds no {1}: fed {2:0.####}, level {3:P2} before the swing, {4:P2} after", species, kind, fedWith, plain, fedWithOut));
                    Tidy();
                    Mod[] converted = { strikeChance, Row(Stat.ManifestedForm, 1f), element };
                    Rows(converted);
                    yield return W(ArenaBumpsMax);
                    mob = Spawn(1.6f, 0f, 400f);
                    yield return W(0.5f);
                    hitMade = Phantoms.Made;
                    yield return SwingForPhantom(mob);
                    hitMade = Phantoms.Made - hitMade;
                    // Stores the feed, damage dealt and hitMade from the unscaled swing, for the
                    // ratio against the +50% run below.
                    float levelOwn = Feed(); float dealtOwn = PhantomAsc.LastDealt; int bftOwn = hitMade;
                    Tidy();
                    Mod[] elemental = { strikeChance, Row(Stat.ManifestedForm, 1f), element, IncRow(Stat.AilmentBuildPct, 0.5f, group) };
                    Rows(elemental);
                    yield return W(ArenaBumpsMax);
                    mob = Spawn(1.6f, 0f, 400f);
                    yield return W(0.5f);
                    hitMade = Phantoms.Made;
                    yield return SwingForPhantom(mob);
                    hitMade = Phantoms.Made - hitMade;
                    float level = Feed(); float dealt = PhantomAsc.LastDealt; int bft = hitMade;
                    // Dividing each feed by its damage removes differences in damage between the
                    // two swings. For example, 0.02 from 10 damage against 0.03 from 10 damage
                    // gives 0.003 / 0.002 = x1.5, inside 1.4 to 1.6. Any zero or negative input
                    // gives 0 and fails the check.
                    float per = (levelOwn > 0f && level > 0f && dealtOwn > 0f && dealt > 0f) ? (level / dealt) / (levelOwn / dealtOwn) : 0f;
                    Check(bftOwn == 1 && bft == 1 && per > 1.4f && per < 1.6f,
                        string.Format("{0} scaling: {1} {2:P2} from {3:0.#} -> {4:P2} from {5:0.#} with +50% increased {6} build-up: x{7:0.00} per point of damage (expected x1.5; phantoms {8}, {9})",
                            species, colour == 1 ? "flammability layer" : "chill feed", levelOwn, dealtOwn, level, dealt,
                            group, per, bftOwn, bft));
                    Tidy();
                    // Colour 1 gets a flat row adding 1f (100%) ignite chance on Burning. Colour 2
                    // gets an increased row of 400, which the message calls +40000% chill
                    // build-up.
                    Mod applies = colour == 1
                        ? new Mod(Stat.AilmentBuildPct, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Burning } }
                        : IncRow(Stat.AilmentBuildPct, 400f, Subject.Chill);
                    Mod[] sure = { strikeChance, Row(Stat.ManifestedForm, 1f), element, applies };
                    Rows(sure);
                    yield return W(ArenaBumpsMax);
                    mob = Spawn(1.6f, 0f, 400f);
                    yield return W(0.5f);
                    yield return Swing(mob, 1.3f);
                    // A hit has landed when the mob carries the burning or frost status effect,
                    // checked through DamageNet.Has.
                    bool applied = DamageNet.Has(mob, colour == 1 ? SEMan.s_statusEffectBurning : SEMan.s_statusEffectFrost);
                    Check(applied, string.Format("{0}: the phantom {1} a Greyling the sword alone never could: {2} (expected True)",
                        species,
                        colour == 1 ? "ignites (flat +100% ignite chance, rolled " + AilmentGauges.LastChance[0].ToString("P0") + ")" : "chills (+40000% chill build-up)",
                        applied));
                    Tidy();
                    mob = null;
                }
                // ---- Dense Reflection: the share of the copy, and its scaling ---------------------------
                {
                    // Dense Reflection is tested here without Manifested Form, so the factor
                    // reflects the share alone.
                    Mod[] dense = { strikeChance, Row(Stat.DenseReflection, 1f) };
                    Rows(dense);
                    yield return W(ArenaBumpsMax);
                    Character mob = Spawn(1.6f, 0f, 50000f);
                    yield return W(0.5f);
                    yield return SwingWithCue(mob, "dense-reflection", 0.5f);
                    // The expected factor is the share measured against the plain copy's damage
                    // tunable. For example, a share of 0.6 over a plain 0.3 gives x2.00.
                    float fed = Tunables.Of("phantomasc.share") / Tunables.Of("phantom.damage");
                    Check(Near(PhantomAsc.LastShare, Tunables.Of("phantomasc.share"), 0.05f) && Near(PhantomAsc.LastFactor, fed, 0.03f),
                        string.Format("Dense Reflection: share {0:P0}, damage x{1:0.00} of the plain copy (expected {2:P0}, x{3:0.00})",
                            PhantomAsc.LastShare, PhantomAsc.LastFactor, Tunables.Of("phantomasc.share"), fed));
                    Mod[] paid = { strikeChance, Row(Stat.DenseReflection, 1f), Row(Stat.ManifestedForm, 1f), IncRow(Stat.DamagePct, 0.5f, Subject.PhantomStrike) };
                    Rows(paid);
                    yield return W(ArenaBumpsMax);
                    yield return SwingForPhantom(mob);
                    // With Manifested Form and one +50% phantom row, the share is expected to
                    // scale by 1.5, so for example x2.00 becomes x3.00.
                    Check(Near(PhantomAsc.LastFactor, fed * 1.5f, 0.05f), string.Format("Dense Reflection scaling: with +50% phantom damage x{0:0.00} (expected x{1:0.00})", PhantomAsc.LastFactor, fed * 1.5f));
                    Tidy();
                    mob = null;
                }
                // No strikeChance row is set for this section, so phantoms come only from the
                // readied return strike; that is why the second swing must make none.
                Rows(new[] { Row(Stat.ShadeReturn, 1f) });
                PhantomAsc.Reset();
                yield return W(ArenaBumpsMax);
                // ---- Return of the Shade: a roll readies a strike for the next swing -------------------
                {
                    Character mob = Spawn(1.6f, 0f, 50000f);
                    yield return W(0.5f);
                    MarkCues();
                    int ready = PhantomAsc.ReturnsReady;
                    yield return LookAt(mob.GetCenterPoint());
                    object[] args = { -fwd };
                    // AccessTools.Method finds the method whether or not it is public, and Invoke
                    // passes -fwd as its single argument, rolling away from the target.
                    AccessTools.Method(typeof(Player), "Dodge").Invoke(p, args);
                    float t = 0f;
                    // Polls frame by frame for up to about one second of game time until
                    // ReturnsReady moves past its value before the roll.
                    while (t < 1f && PhantomAsc.ReturnsReady == ready)
                    {
                        yield return null;
                        t += Time.deltaTime;
                    }
                    yield return WaitCue("return-ready", 0.05f);
                    // Read straight after the ready cue; it must already be true for the check to
                    // pass.
                    bool timerBack = PhantomAsc.ReturnReady;
                    yield return W(1f);
                    // The roll moved the player, so the target is put back 1.6 units ahead before
                    // the next swing.
                    PutAt(mob, p.transform.position + fwd * 1.6f);
                    yield return W(ArenaBumpsMax);
                    int bMade = Phantoms.Made;
                    int spent = PhantomAsc.ReturnsSpent;
                    // The first swing must spend the readied strike and make one phantom. The
                    // second, with no chance rows, must make none, and ReturnsSpent must rise by
                    // exactly one.
                    yield return SwingWithCue(mob, "return-strike", 0.5f);
                    int without = Phantoms.Made - bMade;
                    bMade = Phantoms.Made;
                    yield return Swing(mob, 1.3f);
                    int second = Phantoms.Made - bMade;
                    Check(timerBack && PhantomAsc.ReturnsReady - ready == 1 && without == 1 && second == 0 && PhantomAsc.ReturnsSpent - spent == 1,
                        string.Format("Return of the Shade: ready after the roll {0}, phantoms on the next swing {1}, on the one after {2} (no chance rows) (expected True, 1, 0)",
                            timerBack, without, second));
                    SawCues("Return of the Shade", new[] { PhantomAscFx.Cue.ReturnReady, PhantomAscFx.Cue.ReturnStrike });
                    // The charge wait is read before and after a +50% buff-duration row; for
                    // example, 8 s must become 12 s, within 3%.
                    float plain = PhantomAsc.Seconds("phantomasc.return-seconds");
                    Rows(new[] { Row(Stat.ShadeReturn, 1f), IncRow(Stat.BuffDurationPct, 0.5f) });
                    yield return W(ArenaBumpsMax);
                    float back = PhantomAsc.Seconds("phantomasc.return-seconds");
                    Check(Near(back, plain * 1.5f, 0.03f), string.Format("Return of the Shade scaling: charge waits {0:0.0} s -> {1:0.0} s with +50% buff duration (expected x1.5)", plain, back));
                    Tidy();
                    mob = null;
                }
                Rows(new[] { strikeChance, Row(Stat.PartialPresence, 1f) });
                PhantomAsc.Reset();
                yield return W(0.4f);
                // ---- Partial Presence: a phantom raises evasion rating, refreshed, not stacked -----------
                {
                    Character mob = Spawn(1.6f, 0f, 50000f);
                    yield return W(0.5f);
                    // before must be positive, otherwise the multiplicative expectation would hold
                    // trivially at zero.
                    float before = Evasion.Rating(p, Stats());
                    MarkCues();
                    yield return SwingWithCue(mob, "partial-presence", 0.5f);
                    float afterOne = Evasion.Rating(p, Stats());
                    yield return Swing(mob, 1.3f);
                    float afterTwo = Evasion.Rating(p, Stats());
                    float guard = Tunables.Of("phantomasc.guard-evasion");
                    // After one phantom the rating must be before × (1 + guard). After a second it
                    // must stay within 1% of that, which shows the buff is refreshed and not
                    // stacked.
                    Check(before > 0f && PhantomAsc.Present && Near(afterOne, before * (1f + guard), 0.03f) && Near(afterTwo, afterOne, 0.01f),
                        string.Format("Partial Presence: evasion rating {0:0.#} -> {1:0.#} after a phantom, {2:0.#} after a second (expected x{3:0.00}, then the same: refresh, no stack)",
                            before, afterOne, afterTwo, 1f + guard));
                    SawCues("Partial Presence", new[] { PhantomAscFx.Cue.Presence });
                    float buff = PhantomAsc.Seconds("phantomasc.guard-seconds");
                    float waited = 0f;
                    // Waits in 0.25 s steps, up to 20 counted seconds, until presence ends; waited
                    // counts requested seconds, and the message prints it beside Time.timeScale.
                    while (PhantomAsc.Present && waited < 20f)
                    {
                        waited += 0.25f;
                        yield return W(0.25f);
                    }
                    yield return W(ArenaBumpsMax);
                    float ended = Evasion.Rating(p, Stats());
                    // AppliedNow of 0 means no live evasion row remains after the buff ends.
                    Check(!PhantomAsc.Present && Near(ended, before, 0.01f) && PhantomAsc.AppliedNow == 0f,
                        string.Format("Partial Presence ends: rating {0:0.#} (expected {1:0.#}); still present {2}, live row {3:P0}, buff {4:0.0} s, waited {5:0.0} s real, time scale {6:0.##}; full recomputes {7}, difference updates {8}",
                            ended, before, PhantomAsc.Present, PhantomAsc.AppliedNow, buff, waited, Time.timeScale, PhantomAsc.FullRecomputes, PhantomAsc.DeltaUpdates));
                    // The guard joins the same increased sum as the +50% row, so the ratio is (1.5
                    // + guard) / 1.5. A guard of 0.3, for example, gives 1.8 / 1.5 = x1.20, where
                    // multiplying would give x1.30.
                    Rows(new[] { strikeChance, Row(Stat.PartialPresence, 1f), IncRow(Stat.EvasionRatingPct, 0.5f) });
                    yield return W(0.4f);
                    float baseRating = Evasion.Rating(p, Stats());
                    PutAt(mob, p.transform.position + fwd * 1.6f);
                    yield return W(ArenaBumpsMax);
                    int bMade = Phantoms.Made;
                    // Swings with a 0 s wait, then polls each frame for up to 1.5 s until a
                    // phantom appears.
                    yield return Swing(mob, 0f);
                    float t = 0f;
                    while (t < 1.5f && Phantoms.Made == bMade)
                    {
                        yield return null;
                        t += Time.deltaTime;
                    }
                    yield return W(0.1f);
                    // Builds a preview stat set for the sword with an empty extra list while the
                    // presence row is live. The check after the buff ends confirms the rating
                    // still returns to baseRating.
                    StatSet preview = Progress.Current?.StatsAsIfWorn(sword, new List<ItemDrop.ItemData>());
                    float boosted = Evasion.Rating(p, Stats());
                    // Mathf.Max keeps the division defined if baseRating reads as zero.
                    Check(Phantoms.Made - bMade >= 1 && PhantomAsc.Present && Near(boosted / Mathf.Max(0.01f, baseRating), (1.5f + guard) / 1.5f, 0.03f),
                        string.Format("Partial Presence scaling: with +50% evasion rating {0:0.#} -> {1:0.#} (expected x{2:0.00}: one increased sum; phantoms {3}, present {4}, live row {5:P0}, preview built {6})",
                            baseRating, boosted, (1.5f + guard) / 1.5f, Phantoms.Made - bMade, PhantomAsc.Present, PhantomAsc.AppliedNow, preview != null));
                    t = 0f;
                    while (PhantomAsc.Present && t < 20f)
                    {
                        yield return W(0.25f);
                        t += 0.25f;
                    }
                    yield return W(ArenaBumpsMax);
                    float left = Evasion.Rating(p, Stats());
                    Check(Near(left, baseRating, 0.01f), string.Format("Partial Presence ends after a preview set was built: rating {0:0.#} (expected {1:0.#}, no row left behind)", left, baseRating));
                    Tidy();
                    mob = null;
                }
                Rows(new[] { strikeChance, Row(Stat.DoubleMarked, 1f) });
                PhantomAsc.Reset();
                yield return W(ArenaBumpsMax);
                // ---- Marked by the Double: a phantom marks, the next swing spends the mark ---------------
                {
                    Character mob = Spawn(1.6f, 0f, 50000f);
                    yield return W(0.5f);
                    MarkCues();
                    int marksMade = PhantomAsc.MarksMade;
                    int marksSpent = PhantomAsc.MarksSpent;
                    int boosts = PhantomAsc.MarkBoosts;
                    // The first swing's phantom should set a mark; IsMarked and the count of drawn
                    // sigils are captured right after it.
                    yield return Swing(mob, 1.3f);
                    bool marked = PhantomAsc.IsMarked(mob);
                    int sigils = PhantomAscFx.SigilsLive;
                    yield return LookAt(mob.GetCenterPoint());
                    yield return WaitCue("mark-on", 0.05f);
                    // firstBleed is used only in the later scaling message.
                    float firstBleed = AilmentGauges.Level(mob, AilmentGauges.Kind.Bleed);
                    yield return LookAt(mob.GetCenterPoint());
                    int spentBefore = PhantomAsc.MarksSpent;
                    yield return Swing(mob, 0f);
                    float t = 0f;
                    // Polls each frame for up to 1.5 s until MarksSpent moves, showing that the
                    // second swing consumed the mark.
                    while (t < 1.5f && PhantomAsc.MarksSpent == spentBefore)
                    {
                        yield return null;
                        t += Time.deltaTime;
                    }
                    yield return WaitCue("mark-spent", 0.15f);
                    yield return W(0.8f);
                    Check(marked && sigils > 0 && PhantomAsc.MarksMade - marksMade >= 1 && PhantomAsc.MarksSpent - marksSpent == 1 && PhantomAsc.MarkBoosts - boosts >= 1,
                        string.Format("Marked by the Double: marked {0} (marks drawn {1}), made {2}, spent {3}, boosted ailment rolls {4} (expected True, 1+, 1+, 1, 1+)",
                            marked, sigils, PhantomAsc.MarksMade - marksMade, PhantomAsc.MarksSpent - marksSpent, PhantomAsc.MarkBoosts - boosts));
                    SawCues("Marked by the Double", new[] { PhantomAscFx.Cue.MarkSet, PhantomAscFx.Cue.MarkSpend });
                    // After spending, the target must be unmarked, so the spending swing's own
                    // phantom must not set a fresh mark.
                    Check(!PhantomAsc.IsMarked(mob), string.Format("Marked by the Double: the spending swing's own phantom did not renew the mark ({0}, expected False)", PhantomAsc.IsMarked(mob)));
                    Tidy();
                    // A flat +40% bleeding chance plus +50% increased ailment build-up: unmarked,
                    // the chance is 0.4 × 1.5 = 60%.
                    Mod flatBleed = new Mod(Stat.AilmentBuildPct, 0.4f, false) { Form = Form.Flat, Overs = new[] { Subject.Bleeding } };
                    Rows(new[] { strikeChance, Row(Stat.DoubleMarked, 1f), flatBleed, IncRow(Stat.AilmentBuildPct, 0.5f, Subject.Ailment) });
                    PhantomAsc.Reset();
                    yield return W(ArenaBumpsMax);
                    Character target = Spawn(1.6f, 0f, 400f);
                    yield return W(0.5f);
                    // Slot 2 set to -1 means no bleeding roll yet; up to four swings are made
                    // until one is recorded.
                    AilmentGauges.LastChance[2] = -1f;
                    for (int tries = 0; tries < 4 && AilmentGauges.LastChance[2] < 0f; tries++)
                        yield return SwingForPhantom(target);
                    float unmarked = AilmentGauges.LastChance[2];
                    bool markedBefore = PhantomAsc.IsMarked(target);
                    int spentFirst = PhantomAsc.MarksSpent;
                    AilmentGauges.LastChance[2] = -1f;
                    // Up to four more swings until exactly one mark is spent, recording the
                    // bleeding chance of the spending roll.
                    for (int tries = 0; tries < 4 && PhantomAsc.MarksSpent == spentFirst; tries++)
                        yield return SwingForPhantom(target);
                    float spending = AilmentGauges.LastChance[2];
                    float extra = Tunables.Of("phantomasc.mark-buildup");
                    // The mark bonus joins the same increased sum, so the expectation is 0.4 ×
                    // (1.5 + extra); an extra of 0.5 gives 80%, whereas 60% × 1.5 would give 90%.
                    Check(markedBefore && PhantomAsc.MarksSpent - spentFirst == 1 && Near(unmarked, 0.6f, 0.03f) && Near(spending, 0.4f * (1.5f + extra), 0.03f),
                        string.Format("Marked by the Double scaling (hit made {0}, still marked {1}, last «{2}», series {3}): bleeding chance {4:P0} unmarked -> {5:P0} spending the mark, with +40% flat chance and +50% increased (expected 60%, {6:P0}: one sum; marked {7}, spent {8}; first swing earlier {9:P1})",
                            hitMade, PhantomAsc.IsMarked(target), PhantomAsc.Last, Series.CurrentAttack, unmarked, spending, 0.4f * (1.5f + extra),
                            markedBefore, PhantomAsc.MarksSpent - spentFirst, firstBleed));
                    Tidy();
                    mob = null;
                    target = null;
                }
                Rows(new[] { strikeChance, Row(Stat.StepBeyond, 1f) });
                PhantomAsc.Reset();
                yield return W(ArenaBumpsMax);
                // ---- Step Beyond: the phantom pursues another enemy than the one struck -------------------
                {
                    // The cross product of up and fwd is horizontal and perpendicular to fwd, so
                    // the player steps GbClear units sideways to fresh ground.
                    Vector3 side = p.transform.position + Vector3.Cross(Vector3.up, fwd).normalized * GbClear;
                    float ground;
                    // Snaps the height to solid ground when ZoneSystem finds it; otherwise the old
                    // height is kept.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(side, out ground, 1000)) side.y = ground;
                    p.transform.position = side;
                    // The rigidbody is moved too and its velocity zeroed, so the physics body
                    // matches the new transform with no leftover motion.
                    if (p.m_body != null)
                    {
                        p.m_body.position = side;
                        p.m_body.linearVelocity = Vector3.zero;
                    }
                    yield return W(0.6f);
                    Character struck = Spawn(1.6f, 0f, 50000f);
                    // The struck target stands 1.6 ahead. The other stands 3.4 ahead and 1.6 to
                    // the side, so the phantom must pursue a different enemy.
                    Character other = Spawn(3.4f, 1.6f, 50000f);
                    yield return W(0.5f);
                    MarkCues();
                    int pursued = PhantomAsc.Pursued;
                    yield return SwingWithCue(struck, "step-beyond", 0.42f);
                    Check(PhantomAsc.Pursued - pursued == 1 && PhantomAsc.LastTarget == other && PhantomAsc.LastStruck == struck,
                        string.Format("Step Beyond: pursued {0}, phantom struck {1} (expected 1, the other)",
                            PhantomAsc.Pursued - pursued,
                            PhantomAsc.LastTarget == other ? "the other Greyling" : PhantomAsc.LastTarget == struck ? "the struck one" : "nothing"));
                    SawCues("Step Beyond", new[] { PhantomAscFx.Cue.Step });
                    Tidy();
                    // With one enemy there is nothing else to pursue, and the phantom must still
                    // hit that enemy.
                    Character single = Spawn(1.6f, 0f, 50000f);
                    yield return W(0.5f);
                    int bMade = Phantoms.Made;
                    yield return Swing(single, 1.3f);
                    Check(Phantoms.Made - bMade == 1 && PhantomAsc.LastTarget == single,
                        string.Format("Step Beyond alone: a single enemy still takes its phantom ({0}, expected 1 on it)", Phantoms.Made - bMade));
                    // Reach must be 1 + pursuit with Step Beyond, and 1.5 + pursuit once +50%
                    // phantom strike range is added as one sum. A pursuit of 0.5, for example,
                    // gives x1.50 and x2.00.
                    float reach = PhantomAsc.Reach();
                    Rows(new[] { strikeChance, Row(Stat.StepBeyond, 1f), IncRow(Stat.RangePct, 0.5f, Subject.PhantomStrike) });
                    yield return W(ArenaBumpsMax);
                    float reachMore = PhantomAsc.Reach();
                    float pursuit = Tunables.Of("phantomasc.pursuit-reach");
                    Check(Near(reach, 1f + pursuit, 0.05f) && Near(reachMore, 1.5f + pursuit, 0.05f),
                        string.Format("phantom reach: x{0:0.00} with Step Beyond, x{1:0.00} with +50% phantom strike range too (expected x{2:0.00}, x{3:0.00}: one sum)",
                            reach, reachMore, 1f + pursuit, 1.5f + pursuit));
                    Tidy();
                    struck = null;
                    other = null;
                    single = null;
                }
                // ---- the reflections lock each other, and the class waits behind its gate ------------------
                var def = new ClassTrees.Def { Key = "asc-phantom" };
                var niflheim = new ClassTrees.ClassNode { Local = "phantom-niflheim", Role = "notable" };
                bool withMuspel = PhantomAsc.Excluded(def, niflheim, new HashSet<string> { "phantom-muspelheim" });
                bool withManifest = PhantomAsc.Excluded(def, niflheim, new HashSet<string> { "phantom-manifest" });
                Check(withMuspel && !withManifest,
                    string.Format("reflections exclude each other: Niflheim with Muspelheim taken {0}, with only Manifested Form {1} (expected True, False)", withMuspel, withManifest));
                Subclasses.Def sub = Subclasses.Find("asc-phantom");
                // If the class is not registered, a fallback gate name is still used so Allowed
                // and Allow work, but the check fails on sub being null.
                string gate = sub != null ? Subclasses.GateOf(sub) : "class.asc-phantom";
                // The gate's previous state is restored at the end of the try block.
                bool wasAllowed = Link.Allowed(gate);
                Link.Allow(gate, false);
                // With the gate closed, the class must be unreleased and not usable; reopening it
                // must make the class usable.
                bool shut = sub != null && !sub.Released && !Subclasses.Usable(sub);
                Link.Allow(gate, true);
                bool opened = sub != null && Subclasses.Usable(sub);
                Check(sub != null && shut && opened,
                    string.Format("early access: class registered {0}, released {1}, usable with the gate shut {2}, opened {3} (expected True, False, False, True)",
                        sub != null, sub != null ? (bool?)sub.Released : null, !shut, opened));
                // ---- Endless Apparition: chance above 100% makes phantoms strike again ---------------------
                List<Mod> own2 = ClassTrees.Of("asc-phantom")?.Local("own2")?.Node?.Mods;
                if (own2 == null || own2.Count == 0)
                {
                    Line("  Endless Apparition: SKIP - own2 is not in this class tree yet");
                }
                else
                {
                    // Copies own2 so that adding the chance row does not change the tree's own
                    // list.
                    var endless = new List<Mod>(own2);
                    endless.Add(Row(Stat.PhantomStrikeChance, 4f));
                    Rows(endless.ToArray());
                    PhantomAsc.Reset();
                    yield return W(ArenaBumpsMax);
                    // A 4f row must read back as exactly 2 (200%), which shows the chance is
                    // capped while Endless Apparition is present.
                    float chance = Stats().Get(Stat.PhantomStrikeChance);
                    Character chained = Spawn(1.6f, 0f, 50000f);
                    yield return W(0.5f);
                    int bChain = Phantoms.Made;
                    yield return Swing(chained, 1.3f);
                    // Waits 4 s for the chain to finish. At least 4 phantoms are expected: two
                    // from the swing, then at least one more strike from each. Under 200 shows the
                    // chain stopped.
                    yield return W(4f);
                    int chain = Phantoms.Made - bChain;
                    Check(Near(chance, 2f, 0.01f) && Stats().Get(Stat.PhantomStrikeChain) > 0f && chain >= 4 && chain < 200,
                        string.Format("Endless Apparition: 400% chance reads {0:P0} (expected 200%), one swing made {1} phantoms (expected at least 4: two, then a strike from each; a chain ends by itself)",
                            chance, chain));
                    Tidy();
                    // Without the node's rows, the same 200% must give exactly two phantoms and no
                    // chain.
                    Rows(new[] { Row(Stat.PhantomStrikeChance, 2f) });
                    yield return W(ArenaBumpsMax);
                    Character mob = Spawn(1.6f, 0f, 50000f);
                    yield return W(0.5f);
                    int bPlain = Phantoms.Made;
                    yield return Swing(mob, 1.3f);
                    yield return W(1.5f);
                    Check(Phantoms.Made - bPlain == 2, string.Format("without the node: the same 200% makes {0} phantoms (expected 2, no chain)", Phantoms.Made - bPlain));
                    Tidy();
                    chained = null;
                    mob = null;
                }
                // ---- the class tree: taken nodes give their notables, the other reflection is locked -------
                ClassTrees.Def tree = ClassTrees.Of("asc-phantom");
                if (tree == null || tree.Nodes.Count == 0)
                {
                    Line("  class tree: SKIP - asc-phantom not in the trees from " + ClassTrees.Source + " yet (docs/asc/asc-phantom.json goes to the panel by tools/asc_apply.py)");
                }
                else
                {
                    // Empty rows leave the taken nodes as the only source of stats in this check.
                    Rows(Array.Empty<Mod>());
                    // The previous taken list is kept so it can be put back, or the key removed,
                    // after the check.
                    string saveKey = ClassTrees.SaveKey("asc-phantom");
                    string savedTaken;
                    p.m_customData.TryGetValue(saveKey, out savedTaken);
                    p.m_customData["pt.sub.active"] = "asc-phantom";
                    // The taken list includes Muspelheim, so Niflheim must come back NotUsable
                    // through the exclusion between the reflections.
                    p.m_customData[saveKey] = "phantom-manifest-small,phantom-manifest,phantom-muspelheim-small,phantom-muspelheim,phantom-resonance-small,phantom-resonance,phantom-pursuit-small,phantom-pursuit";
                    Progress.Current?.RecomputeStats();
                    yield return W(0.2f);
                    StatSet stats = Stats();
                    // rowCount appears only in the message.
                    int rowCount = tree.Nodes.Sum(delegate(ClassTrees.ClassNode n) { return n.Node != null ? n.Node.Mods.Count : 0; });
                    ClassTrees.ClassNode niflheimNode = tree.Local("phantom-niflheim");
                    // A missing Niflheim node gives Can.Missing, which fails the check; the last
                    // argument to Check is null.
                    ClassTrees.Can can = niflheimNode != null ? ClassTrees.Check(p, tree, niflheimNode, null) : ClassTrees.Can.Missing;
                    Check(stats.Has(Stat.ManifestedForm) && stats.Has(Stat.MuspelheimReflection) && stats.Has(Stat.StepBeyond) && can == ClassTrees.Can.NotUsable,
                        string.Format("class tree: {0} nodes, {1} rows; taken nodes give Manifested Form {2}, Muspelheim {3}, Step Beyond {4}; Niflheim now {5} (expected True x3, NotUsable)",
                            tree.Nodes.Count, rowCount, stats.Has(Stat.ManifestedForm), stats.Has(Stat.MuspelheimReflection), stats.Has(Stat.StepBeyond), can));
                    // Restores the player's own taken list, or removes the key if there was none,
                    // then drops the active class and recomputes.
                    if (savedTaken != null) p.m_customData[saveKey] = savedTaken;
                    else p.m_customData.Remove(saveKey);
                    p.m_customData.Remove("pt.sub.active");
                    Progress.Current?.RecomputeStats();
                }
                Link.Allow(gate, wasAllowed);
            }
            finally
            {
                // Puts back the saved debug time-of-day flag and time, and passes an empty name to
                // SetForceEnvironment.
                if (env != null) { env.m_debugTimeOfDay = hadTod; env.m_debugTime = todSaved; env.SetForceEnvironment(""); }
                UnpinSkillRoll();
                foreach (Character c in ourRookie)
                {
                    // Destroys a character only when it still exists with a valid network view.
                    if (c != null && c.m_nview != null && c.m_nview.IsValid()) ZNetScene.instance.Destroy(c.gameObject);
                }
                ourRookie.Clear();
                // Clear, empty rows and Reset return the kit, stats and phantom state to their
                // state before the run; the HUD is left visible by clearing m_userHidden.
                Clear(p);
                if (subWas != null) p.m_customData["pt.sub.active"] = subWas;
                Rows(Array.Empty<Mod>());
                PhantomAsc.Reset();
                if (Hud.instance != null) Hud.instance.m_userHidden = false;
            }
            // Prints OK when bad is zero, otherwise the count of problems.
            Line("  phantomasc: " + (bad != 0 ? bad.ToString() + " problem(s)" : "OK"));
            // ErrStop closes the capture opened at the start, and its result is printed as the
            // run's final line.
            Line("  errors: " + ErrStop());
        }
    }
}
