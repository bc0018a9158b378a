/*
 * Runs a scripted in-game check of the Apparition ascendancy effects against a live player. It
 * saves and strips the player's class-tree save entries, fixes the time of day and weather, and
 * equips troll armour and an iron sword. Then, block by block, it installs stat rows through Rows,
 * spawns Greylings ahead of the player, swings at them and compares counters from PhantomAsc,
 * Phantoms and AilmentGauges with expected values. Each yield lets the game apply stats, spawn and
 * resolve hits before the next read. run.Check tallies failures in run.bad, and a finally block
 * restores the environment and the saved tree entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Apparition ascendancy notables against spawned Greylings: Manifested Form, the two reflections,
        // Dense Reflection, Return of the Shade, Partial Presence, Marked by the Double, Step Beyond,
        // Endless Apparition, the early-access gate and the class tree.
        public static IEnumerator<object> PhantomTest(Player p)
        {
            // PhantomRun carries the state every block shares: the player, the forward direction,
            // the spawn list, the per-swing phantom count and the failure tally. Its fields are
            // filled here before any of its helpers run.
            PhantomRun run = new PhantomRun();
            run.p = p;
            // Starts collecting errors; ErrStop at the very end returns what was gathered over the
            // whole run.
            ErrStart();
            run.bad = 0;
            // Snapshot of every key starting with the class-tree save prefix plus the
            // active-subclass key, copied into a new dictionary so the finally block can write
            // them back after the removals below.
            Dictionary<string, string> savedTree = run.p.m_customData.Where(kv => kv.Key.StartsWith(ClassTrees.SaveKey("")) || kv.Key == "pt.sub.active").ToDictionary(kv => kv.Key, kv => kv.Value);
            // ToList materialises the matching keys first, because removing entries from a
            // Dictionary while enumerating its Keys throws.
            foreach (string key in run.p.m_customData.Keys.Where(k => k.StartsWith(ClassTrees.SaveKey(""))).ToList())
                run.p.m_customData.Remove(key);
            run.p.m_customData.Remove("pt.sub.active");
            // Recomputes with no class tree taken, so no node of the player's own tree adds rows
            // on top of the ones each block installs.
            Progress.Current?.RecomputeStats();
            PhantomAsc.Register();
            PhantomAsc.Reset();
            PinSkillRoll();
            // A phantom strike chance of 1 means one phantom per swing, as the first block checks.
            // Later, a value of 2 is expected to make exactly two phantoms.
            Mod chance = Row(Stat.PhantomStrikeChance, 1f);
            // The returned direction is stored as run.fwd and drives every spawn offset, the focus
            // point, the dodge direction and the Step Beyond sidestep.
            run.fwd = RcOpen(run.p, 12f);
            EnvMan env = EnvMan.instance;
            // Prior debug-time settings are kept so the finally block can put them back; the
            // fallbacks only matter when there is no EnvMan.
            bool wasDebugTime = env != null ? env.m_debugTimeOfDay : false;
            float oldTime = env != null ? env.m_debugTime : 0.5f;
            if (env != null)
            {
                // Pins the clock at 0.5 and forces clear weather so every run sees the same
                // conditions; the finally block undoes both.
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0.5f;
                env.SetForceEnvironment("Clear");
            }
            Clear(run.p);
            foreach (string piece in new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide" })
            {
                // Kit can return null, and EquipItem is only called on a real item, so a missing
                // prefab leaves that slot empty instead of failing.
                ItemDrop.ItemData item = Kit(GiveRaw(run.p, piece));
                if (item != null) run.p.EquipItem(item, true);
            }
            ItemDrop.ItemData sword = Kit(GiveRaw(run.p, "SwordIron"));
            // The sword must be drawn before any swing, so the coroutine waits on Wield and then
            // half a second more for it to settle.
            yield return Wield(run.p, sword, 4f);
            yield return W(0.5f);
            run.made = new List<Character>();
            run.hitMade = 0;
            run.mark = new int[9];
            // Focus sits 1.6 units ahead, the same distance used as the first Spawn argument for
            // the main targets.
            run.focus = run.p.transform.position + run.fwd * 1.6f;
            // Everything from here on runs inside try, so the finally block restores the
            // environment and tree entries when the try body ends or the enumerator is disposed.
            try
            {
                {
                    // Control case: a +50% phantom-strike damage row without Manifested Form. One
                    // phantom is expected and no shaped count, so the row alone changes nothing.
                    Rows(new[] { chance, Increased(Stat.DamagePct, 0.5f, new[] { Subject.PhantomStrike }) });
                    yield return W(0.3f);
                    Character target = run.Spawn(1.6f, 0f, 50000f);
                    yield return W(0.5f);
                    // Counters are read before the swing, and the checks use differences, so
                    // earlier blocks' totals do not matter.
                    int shapedBefore = PhantomAsc.Shaped;
                    int phantomsBefore = Phantoms.Made;
                    yield return run.Swing(target, 1.3f);
                    run.Check(Phantoms.Made - phantomsBefore == 1 && PhantomAsc.Shaped == shapedBefore,
                        string.Format("without the notable: phantoms {0}, shaped {1} (expected 1, 0 - the phantom-damage row does nothing)", Phantoms.Made - phantomsBefore, PhantomAsc.Shaped - shapedBefore));

                    // The same rows plus Manifested Form; run.Watch before the swing lets
                    // CheckCues test which effect cues fired.
                    Rows(new[] { chance, Row(Stat.ManifestedForm, 1f), Increased(Stat.DamagePct, 0.5f, new[] { Subject.PhantomStrike }) });
                    yield return W(0.3f);
                    run.Watch();
                    shapedBefore = PhantomAsc.Shaped;
                    int buildersBefore = PhantomAsc.Builders;
                    yield return run.SwingFor(target, "manifested-form", 0.5f);
                    // Worked case: one +50% phantom row and no other increases in the source give
                    // own increase 0.5 and factor 1 + 0.5 = 1.5. The builder count must rise by
                    // exactly one.
                    run.Check(PhantomAsc.Shaped - shapedBefore == 1 && Near(PhantomAsc.LastOwnInc, 0.5f, 0.05f) && Near(PhantomAsc.LastFactor, 1.5f, 0.06f) && PhantomAsc.Builders - buildersBefore == 1,
                        string.Format("Manifested Form: shaped {0}, own increase {1:P0}, damage x{2:0.00}, ailment-building phantoms {3} (expected 1, 50%, x1.50 - one sum with the source's own increases, here none, 1)",
                            PhantomAsc.Shaped - shapedBefore, PhantomAsc.LastOwnInc, PhantomAsc.LastFactor, PhantomAsc.Builders - buildersBefore));
                    run.CheckCues("Manifested Form (shade impact instead of the weapon's white sparks)", new[] { PhantomAscFx.Cue.ShadeImpact });

                    // Two +50% phantom rows are summed to +100%, so the factor is 2.0. Multiplying
                    // them would have given 1.5 × 1.5 = 2.25, which this check rejects.
                    Rows(new[] { chance, Row(Stat.ManifestedForm, 1f), Increased(Stat.DamagePct, 0.5f, new[] { Subject.PhantomStrike }), Increased(Stat.DamagePct, 0.5f, new[] { Subject.PhantomStrike }) });
                    yield return W(0.3f);
                    yield return run.SwingHit(target);
                    run.Check(run.hitMade == 1 && Near(PhantomAsc.LastFactor, 2f, 0.06f),
                        string.Format("Manifested Form scaling: two +50% phantom damage rows x{0:0.00}, own increase {1:P0}, phantoms {2} (expected x2.00, 100%, 1: added, not multiplied)", PhantomAsc.LastFactor, PhantomAsc.LastOwnInc, run.hitMade));

                    // An untyped +100% damage row joins the source's increases, so the phantom
                    // row's share shrinks: (1 + 1 + 0.5) / (1 + 1) = 1.25. Own increase stays at
                    // 50%.
                    Rows(new[] { chance, Row(Stat.ManifestedForm, 1f), Increased(Stat.DamagePct, 0.5f, new[] { Subject.PhantomStrike }), Increased(Stat.DamagePct, 1f, Array.Empty<Subject>()) });
                    yield return W(0.3f);
                    yield return run.SwingHit(target);
                    run.Check(run.hitMade == 1 && Near(PhantomAsc.LastOwnInc, 0.5f, 0.05f) && PhantomAsc.LastFactor > 1.1f && PhantomAsc.LastFactor < 1.5f,
                        string.Format("Manifested Form with +100% damage in the source: the phantom row adds x{0:0.00}, own increase {1:P0}, phantoms {2} (expected (1+1+0.5)/(1+1) = x1.25 for the typed part, below x1.5; 50%; 1)", PhantomAsc.LastFactor, PhantomAsc.LastOwnInc, run.hitMade));
                    run.Clean();
                }

                // 1 = Muspelheim, 2 = Niflheim
                foreach (int kind in new[] { 1, 2 })
                {
                    string name = kind == 1 ? "Muspelheim Reflection" : "Niflheim Reflection";
                    Mod reflection = Row(kind == 1 ? Stat.MuspelheimReflection : Stat.NiflheimReflection, 1f);
                    // GaugeProbe is a struct, so its field can be set without new; GaugeFed later
                    // reads it by ref.
                    GaugeProbe probe;
                    probe.kind = kind == 1 ? AilmentGauges.Kind.Ignite : AilmentGauges.Kind.Chill;
                    // Kind 1 pairs the ignite gauge with the Burning subject, and kind 2 pairs the
                    // chill gauge with Chill. The build-up rows below are typed by this subject.
                    Subject subject = kind == 1 ? Subject.Burning : Subject.Chill;
                    Rows(new[] { chance, Row(Stat.ManifestedForm, 1f), reflection });
                    yield return W(0.3f);
                    // Reflection targets use 400 as the third Spawn argument instead of the 50000
                    // used in damage blocks.
                    Character target = run.Spawn(1.6f, 0f, 400f);
                    yield return W(0.5f);
                    run.Watch();
                    int convertedBefore = PhantomAsc.Converted;
                    // Every LastFeed slot is set to -1 as a "not fed" marker. A non-negative value
                    // after the swing shows this swing fed that gauge.
                    for (int s = 0; s < AilmentGauges.LastFeed.Length; s++) AilmentGauges.LastFeed[s] = -1f;
                    yield return run.SwingFor(target, kind == 1 ? "muspelheim" : "niflheim", 0.5f);
                    float level = AilmentGauges.Level(target, probe.kind);
                    float fed = AilmentGauges.LastFeed[(int)probe.kind];
                    // Passes if either the gauge level or the recorded feed is above 0.0005, so a
                    // gauge that already decayed can still pass on the logged feed.
                    run.Check(PhantomAsc.Converted - convertedBefore == 1 && Mathf.Max(level, fed) > 0.0005f,
                        string.Format("{0}: converted {1}, {2} {3:P2} (fed {4:P2}) after one swing with a plain iron sword (expected 1, > 0: only the phantom carries the element)",
                            name, PhantomAsc.Converted - convertedBefore, kind == 1 ? "flammability" : "chill gauge", level, Mathf.Max(0f, fed)));
                    run.CheckCues(name, new[] { kind == 1 ? PhantomAscFx.Cue.Ignite : PhantomAscFx.Cue.Chill });
                    run.Clean();

                    // Control swing without the reflection row: the iron sword alone must leave
                    // the slot at -1, proving only the reflected phantom carries the element.
                    Rows(new[] { chance, Row(Stat.ManifestedForm, 1f) });
                    yield return W(0.3f);
                    target = run.Spawn(1.6f, 0f, 400f);
                    yield return W(0.5f);
                    float levelBefore = AilmentGauges.Level(target, probe.kind);
                    for (int s = 0; s < AilmentGauges.LastFeed.Length; s++) AilmentGauges.LastFeed[s] = -1f;
                    yield return run.Swing(target, 1.3f);
                    float levelAfter = AilmentGauges.Level(target, probe.kind);
                    float fedWithout = AilmentGauges.LastFeed[(int)probe.kind];
                    run.Check(fedWithout < 0f,
                        string.Format("{0}: without it the swing feeds no {1}: fed {2:0.####}, level {3:P2} before the swing, {4:P2} after", name, probe.kind, fedWithout, levelBefore, levelAfter));
                    run.Clean();

                    Rows(new[] { chance, Row(Stat.ManifestedForm, 1f), reflection });
                    yield return W(0.3f);
                    target = run.Spawn(1.6f, 0f, 400f);
                    yield return W(0.5f);
                    yield return run.SwingHit(target);
                    // Plain baseline. Feed and dealt damage are stored so the scaled run can be
                    // compared per point of damage rather than in raw amounts.
                    float fedPlain = GaugeFed(ref probe);
                    float dealtPlain = PhantomAsc.LastDealt;
                    int hitsPlain = run.hitMade;
                    run.Clean();

                    Rows(new[] { chance, Row(Stat.ManifestedForm, 1f), reflection, Increased(Stat.AilmentBuildPct, 0.5f, new[] { subject }) });
                    yield return W(0.3f);
                    target = run.Spawn(1.6f, 0f, 400f);
                    yield return W(0.5f);
                    yield return run.SwingHit(target);
                    float fedScaled = GaugeFed(ref probe);
                    float dealtScaled = PhantomAsc.LastDealt;
                    int hitsScaled = run.hitMade;
                    // Feed per damage of the scaled run divided by that of the plain run. For
                    // example, 3% from 100 against 2% from 100 gives 1.5. Any zero input yields 0,
                    // which fails the check.
                    float ratio = fedPlain > 0f && fedScaled > 0f && dealtPlain > 0f && dealtScaled > 0f ? fedScaled / dealtScaled / (fedPlain / dealtPlain) : 0f;
                    run.Check(hitsPlain == 1 && hitsScaled == 1 && ratio > 1.4f && ratio < 1.6f,
                        string.Format("{0} scaling: {1} {2:P2} from {3:0.#} -> {4:P2} from {5:0.#} with +50% increased {6} build-up: x{7:0.00} per point of damage (expected x1.5; phantoms {8}, {9})",
                            name, kind == 1 ? "flammability layer" : "chill feed", fedPlain, dealtPlain, fedScaled, dealtScaled, subject, ratio, hitsPlain, hitsScaled));
                    run.Clean();

                    // Kind 1 adds a flat +1 ignite chance on Burning; kind 2 adds +40000%
                    // increased chill build-up. Either should push the phantom past what the sword
                    // alone can inflict.
                    Rows(new[] { chance, Row(Stat.ManifestedForm, 1f), reflection,
                        kind == 1
                            ? new Mod(Stat.AilmentBuildPct, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Burning } }
                            : Increased(Stat.AilmentBuildPct, 400f, new[] { Subject.Chill }) });
                    yield return W(0.3f);
                    target = run.Spawn(1.6f, 0f, 400f);
                    yield return W(0.5f);
                    yield return run.Swing(target, 1.3f);
                    // Asks DamageNet whether the target now has the burning or frost status effect
                    // the phantom was meant to inflict.
                    bool afflicted = DamageNet.Has(target, kind == 1 ? SEMan.s_statusEffectBurning : SEMan.s_statusEffectFrost);
                    run.Check(afflicted,
                        string.Format("{0}: the phantom {1} a Greyling the sword alone never could: {2} (expected True)", name,
                            kind == 1 ? "ignites (flat +100% ignite chance, rolled " + AilmentGauges.LastChance[0].ToString("P0") + ")" : "chills (+40000% chill build-up)", afflicted));
                    run.Clean();
                }

                {
                    Rows(new[] { chance, Row(Stat.DenseReflection, 1f) });
                    yield return W(0.3f);
                    Character target = run.Spawn(1.6f, 0f, 50000f);
                    yield return W(0.5f);
                    yield return run.SwingFor(target, "dense-reflection", 0.5f);
                    // Dense Reflection's factor is the share tunable divided by the plain phantom
                    // damage tunable. For example, a share of 0.8 over a plain damage of 0.4 gives
                    // x2.0.
                    float expected = Tunables.Of("phantomasc.share") / Tunables.Of("phantom.damage");
                    run.Check(Near(PhantomAsc.LastShare, Tunables.Of("phantomasc.share"), 0.05f) && Near(PhantomAsc.LastFactor, expected, 0.03f),
                        string.Format("Dense Reflection: share {0:P0}, damage x{1:0.00} of the plain copy (expected {2:P0}, x{3:0.00})", PhantomAsc.LastShare, PhantomAsc.LastFactor, Tunables.Of("phantomasc.share"), expected));
                    // With Manifested Form and +50% phantom damage added, the dense factor is
                    // expected to scale by the same 1.5.
                    Rows(new[] { chance, Row(Stat.DenseReflection, 1f), Row(Stat.ManifestedForm, 1f), Increased(Stat.DamagePct, 0.5f, new[] { Subject.PhantomStrike }) });
                    yield return W(0.3f);
                    yield return run.SwingHit(target);
                    run.Check(Near(PhantomAsc.LastFactor, expected * 1.5f, 0.05f),
                        string.Format("Dense Reflection scaling: with +50% phantom damage x{0:0.00} (expected x{1:0.00})", PhantomAsc.LastFactor, expected * 1.5f));
                    run.Clean();
                }

                {
                    // No chance row here, so any phantom in this block can only come from Return
                    // of the Shade's charge.
                    Rows(new[] { Row(Stat.ShadeReturn, 1f) });
                    PhantomAsc.Reset();
                    yield return W(0.3f);
                    Character target = run.Spawn(1.6f, 0f, 50000f);
                    yield return W(0.5f);
                    run.Watch();
                    int readyBefore = PhantomAsc.ReturnsReady;
                    yield return run.AimAt(target.GetCenterPoint());
                    // Player.Dodge is called through HarmonyLib's AccessTools reflection lookup.
                    // The roll goes backward (-fwd), away from the target.
                    AccessTools.Method(typeof(Player), "Dodge").Invoke(run.p, new object[] { -run.fwd });
                    float waited = 0f;
                    // Polls frame by frame for up to one second of deltaTime until the ready
                    // counter moves, then waits for the return-ready cue.
                    while (waited < 1f && PhantomAsc.ReturnsReady == readyBefore)
                    {
                        yield return null;
                        waited += Time.deltaTime;
                    }
                    yield return run.WaitCue("return-ready", 0.05f);
                    bool ready = PhantomAsc.ReturnReady;
                    yield return W(1f);
                    // The roll moved the player, so the target is put back 1.6 units in front
                    // before the charged swing.
                    PutAt(target, run.p.transform.position + run.fwd * 1.6f);
                    yield return W(0.3f);
                    int phantomsBefore = Phantoms.Made;
                    int spentBefore = PhantomAsc.ReturnsSpent;
                    yield return run.SwingFor(target, "return-strike", 0.5f);
                    int onNext = Phantoms.Made - phantomsBefore;
                    phantomsBefore = Phantoms.Made;
                    yield return run.Swing(target, 1.3f);
                    int onAfter = Phantoms.Made - phantomsBefore;
                    // The charge must give exactly one phantom on the next swing and none on the
                    // one after, with one ready and one spent counted.
                    run.Check(ready && PhantomAsc.ReturnsReady - readyBefore == 1 && onNext == 1 && onAfter == 0 && PhantomAsc.ReturnsSpent - spentBefore == 1,
                        string.Format("Return of the Shade: ready after the roll {0}, phantoms on the next swing {1}, on the one after {2} (no chance rows) (expected True, 1, 0)", ready, onNext, onAfter));
                    run.CheckCues("Return of the Shade", new[] { PhantomAscFx.Cue.ReturnReady, PhantomAscFx.Cue.ReturnStrike });
                    // The charge wait comes from the tunable through PhantomAsc.Seconds, which
                    // must stretch with buff duration: +50% gives 1.5 times the base wait.
                    float baseWait = PhantomAsc.Seconds("phantomasc.return-seconds");
                    Rows(new[] { Row(Stat.ShadeReturn, 1f), Increased(Stat.BuffDurationPct, 0.5f, Array.Empty<Subject>()) });
                    yield return W(0.3f);
                    float longerWait = PhantomAsc.Seconds("phantomasc.return-seconds");
                    run.Check(Near(longerWait, baseWait * 1.5f, 0.03f),
                        string.Format("Return of the Shade scaling: charge waits {0:0.0} s -> {1:0.0} s with +50% buff duration (expected x1.5)", baseWait, longerWait));
                    run.Clean();
                }

                {
                    Rows(new[] { chance, Row(Stat.PartialPresence, 1f) });
                    PhantomAsc.Reset();
                    yield return W(0.4f);
                    Character target = run.Spawn(1.6f, 0f, 50000f);
                    yield return W(0.5f);
                    // Baseline evasion rating is taken before any phantom. The check requires it
                    // above zero, or the ratio tests below would be meaningless.
                    float before = Evasion.Rating(run.p, CurrentStats());
                    run.Watch();
                    yield return run.SwingFor(target, "partial-presence", 0.5f);
                    float afterOne = Evasion.Rating(run.p, CurrentStats());
                    yield return run.Swing(target, 1.3f);
                    float afterTwo = Evasion.Rating(run.p, CurrentStats());
                    float guard = Tunables.Of("phantomasc.guard-evasion");
                    // One phantom multiplies the rating by 1 + guard. A second phantom must leave
                    // it unchanged, because the buff refreshes rather than stacking.
                    run.Check(before > 0f && PhantomAsc.Present && Near(afterOne, before * (1f + guard), 0.03f) && Near(afterTwo, afterOne, 0.01f),
                        string.Format("Partial Presence: evasion rating {0:0.#} -> {1:0.#} after a phantom, {2:0.#} after a second (expected x{3:0.00}, then the same: refresh, no stack)", before, afterOne, afterTwo, 1f + guard));
                    run.CheckCues("Partial Presence", new[] { PhantomAscFx.Cue.Presence });
                    float buffSeconds = PhantomAsc.Seconds("phantomasc.guard-seconds");
                    float waited = 0f;
                    // Polls in 0.25 s steps for up to 20 s until presence ends. waited counts
                    // requested waits, not real time, which is why the message also reports
                    // Time.timeScale.
                    while (PhantomAsc.Present && waited < 20f)
                    {
                        waited += 0.25f;
                        yield return W(0.25f);
                    }
                    yield return W(0.3f);
                    float ended = Evasion.Rating(run.p, CurrentStats());
                    // After expiry the rating must be back at the baseline, and AppliedNow must be
                    // 0, meaning no presence row is left applied.
                    run.Check(!PhantomAsc.Present && Near(ended, before, 0.01f) && PhantomAsc.AppliedNow == 0f,
                        string.Format("Partial Presence ends: rating {0:0.#} (expected {1:0.#}); still present {2}, live row {3:P0}, buff {4:0.0} s, waited {5:0.0} s real, time scale {6:0.##}; full recomputes {7}, difference updates {8}",
                            ended, before, PhantomAsc.Present, PhantomAsc.AppliedNow, buffSeconds, waited, Time.timeScale, PhantomAsc.FullRecomputes, PhantomAsc.DeltaUpdates));

                    // With +50% evasion rating, presence joins the same increased sum. If guard
                    // were 0.3, for example, the expected ratio is (1.5 + 0.3) / 1.5 = 1.2, not
                    // 1.3.
                    Rows(new[] { chance, Row(Stat.PartialPresence, 1f), Increased(Stat.EvasionRatingPct, 0.5f, Array.Empty<Subject>()) });
                    yield return W(0.4f);
                    float raised = Evasion.Rating(run.p, CurrentStats());
                    PutAt(target, run.p.transform.position + run.fwd * 1.6f);
                    yield return W(0.3f);
                    int phantomsBefore = Phantoms.Made;
                    // Swing with no fixed wait, then poll for up to 1.5 s until a phantom appears,
                    // so the rating is read while presence is live.
                    yield return run.Swing(target, 0f);
                    float settled = 0f;
                    while (settled < 1.5f && Phantoms.Made == phantomsBefore)
                    {
                        yield return null;
                        settled += Time.deltaTime;
                    }
                    yield return W(0.1f);
                    // A preview stat set is built while presence is active. The later end check
                    // confirms that building it leaves no presence row behind once the buff
                    // expires.
                    StatSet preview = Progress.Current?.StatsAsIfWorn(sword, new List<ItemDrop.ItemData>());
                    float withPresence = Evasion.Rating(run.p, CurrentStats());
                    run.Check(Phantoms.Made - phantomsBefore >= 1 && PhantomAsc.Present && Near(withPresence / Mathf.Max(0.01f, raised), (1.5f + guard) / 1.5f, 0.03f),
                        string.Format("Partial Presence scaling: with +50% evasion rating {0:0.#} -> {1:0.#} (expected x{2:0.00}: one increased sum; phantoms {3}, present {4}, live row {5:P0}, preview built {6})",
                            raised, withPresence, (1.5f + guard) / 1.5f, Phantoms.Made - phantomsBefore, PhantomAsc.Present, PhantomAsc.AppliedNow, preview != null));
                    settled = 0f;
                    while (PhantomAsc.Present && settled < 20f)
                    {
                        yield return W(0.25f);
                        settled += 0.25f;
                    }
                    yield return W(0.3f);
                    float endedRaised = Evasion.Rating(run.p, CurrentStats());
                    run.Check(Near(endedRaised, raised, 0.01f),
                        string.Format("Partial Presence ends after a preview set was built: rating {0:0.#} (expected {1:0.#}, no row left behind)", endedRaised, raised));
                    run.Clean();
                }

                {
                    Rows(new[] { chance, Row(Stat.DoubleMarked, 1f) });
                    PhantomAsc.Reset();
                    yield return W(0.3f);
                    Character target = run.Spawn(1.6f, 0f, 50000f);
                    yield return W(0.5f);
                    run.Watch();
                    int madeBefore = PhantomAsc.MarksMade;
                    int spentBefore = PhantomAsc.MarksSpent;
                    int boostsBefore = PhantomAsc.MarkBoosts;
                    yield return run.Swing(target, 1.3f);
                    // Mark state and the live sigil count are sampled right after the first swing,
                    // before the follow-up swing can spend the mark.
                    bool marked = PhantomAsc.IsMarked(target);
                    int sigils = PhantomAscFx.SigilsLive;
                    yield return run.AimAt(target.GetCenterPoint());
                    yield return run.WaitCue("mark-on", 0.05f);
                    // This bleed gauge level is only shown in a later message as the first swing's
                    // figure; it is not part of any check.
                    float firstBleed = AilmentGauges.Level(target, AilmentGauges.Kind.Bleed);
                    yield return run.AimAt(target.GetCenterPoint());
                    // The spent count is taken just before the spending swing, and the loop waits
                    // up to 1.5 s for it to change.
                    int spentSeen = PhantomAsc.MarksSpent;
                    yield return run.Swing(target, 0f);
                    float waited = 0f;
                    while (waited < 1.5f && PhantomAsc.MarksSpent == spentSeen)
                    {
                        yield return null;
                        waited += Time.deltaTime;
                    }
                    yield return run.WaitCue("mark-spent", 0.15f);
                    yield return W(0.8f);
                    run.Check(marked && sigils > 0 && PhantomAsc.MarksMade - madeBefore >= 1 && PhantomAsc.MarksSpent - spentBefore == 1 && PhantomAsc.MarkBoosts - boostsBefore >= 1,
                        string.Format("Marked by the Double: marked {0} (marks drawn {1}), made {2}, spent {3}, boosted ailment rolls {4} (expected True, 1+, 1+, 1, 1+)",
                            marked, sigils, PhantomAsc.MarksMade - madeBefore, PhantomAsc.MarksSpent - spentBefore, PhantomAsc.MarkBoosts - boostsBefore));
                    run.CheckCues("Marked by the Double", new[] { PhantomAscFx.Cue.MarkSet, PhantomAscFx.Cue.MarkSpend });
                    // The swing that spends the mark also makes a phantom, and that phantom must
                    // not set a fresh mark on the same target.
                    run.Check(!PhantomAsc.IsMarked(target),
                        string.Format("Marked by the Double: the spending swing's own phantom did not renew the mark ({0}, expected False)", PhantomAsc.IsMarked(target)));
                    run.Clean();

                    // A flat +40% bleeding chance with +50% increased ailment build-up gives 0.4 ×
                    // 1.5 = 0.6 unmarked. Spending the mark adds its tunable to the same sum: 0.4
                    // × (1.5 + markBuild).
                    Mod flatBleed = new Mod(Stat.AilmentBuildPct, 0.4f, false) { Form = Form.Flat, Overs = new[] { Subject.Bleeding } };
                    Rows(new[] { chance, Row(Stat.DoubleMarked, 1f), flatBleed, Increased(Stat.AilmentBuildPct, 0.5f, new[] { Subject.Ailment }) });
                    PhantomAsc.Reset();
                    yield return W(0.3f);
                    Character other = run.Spawn(1.6f, 0f, 400f);
                    yield return W(0.5f);
                    // Chance slot 2 is set to -1, and up to four swings are made until a roll
                    // fills it. This tolerates swings that make no hit.
                    AilmentGauges.LastChance[2] = -1f;
                    for (int tries = 0; tries < 4 && AilmentGauges.LastChance[2] < 0f; tries++)
                        yield return run.SwingHit(other);
                    float unmarkedChance = AilmentGauges.LastChance[2];
                    bool wasMarked = PhantomAsc.IsMarked(other);
                    int spentAt = PhantomAsc.MarksSpent;
                    AilmentGauges.LastChance[2] = -1f;
                    // Swings again, up to four times, until exactly one mark is spent; the chance
                    // logged on that swing is the spending chance.
                    for (int tries = 0; tries < 4 && PhantomAsc.MarksSpent == spentAt; tries++)
                        yield return run.SwingHit(other);
                    float spendingChance = AilmentGauges.LastChance[2];
                    float markBuild = Tunables.Of("phantomasc.mark-buildup");
                    run.Check(wasMarked && PhantomAsc.MarksSpent - spentAt == 1 && Near(unmarkedChance, 0.6f, 0.03f) && Near(spendingChance, 0.4f * (1.5f + markBuild), 0.03f),
                        string.Format("Marked by the Double scaling (hit made {0}, still marked {1}, last «{2}», series {3}): bleeding chance {4:P0} unmarked -> {5:P0} spending the mark, with +40% flat chance and +50% increased (expected 60%, {6:P0}: one sum; marked {7}, spent {8}; first swing earlier {9:P1})",
                            run.hitMade, PhantomAsc.IsMarked(other), PhantomAsc.Last, Series.CurrentAttack, unmarkedChance, spendingChance, 0.4f * (1.5f + markBuild), wasMarked, PhantomAsc.MarksSpent - spentAt, firstBleed));
                    run.Clean();
                }

                {
                    Rows(new[] { chance, Row(Stat.StepBeyond, 1f) });
                    PhantomAsc.Reset();
                    yield return W(0.3f);
                    Vector3 position = run.p.transform.position;
                    // Cross(up, fwd) is horizontal and perpendicular to forward. The player is
                    // moved 12 units sideways, and dropped to ground height when ZoneSystem finds
                    // solid ground.
                    Vector3 side = Vector3.Cross(Vector3.up, run.fwd);
                    Vector3 spot = position + side.normalized * 12f;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out float height, 1000))
                        spot.y = height;
                    run.p.transform.position = spot;
                    // The rigidbody position and velocity are set too, so physics does not carry
                    // the player back toward the old spot or keep old momentum.
                    if (run.p.m_body != null)
                    {
                        run.p.m_body.position = spot;
                        run.p.m_body.linearVelocity = Vector3.zero;
                    }
                    yield return W(0.6f);
                    Character struck = run.Spawn(1.6f, 0f, 50000f);
                    // The second Greyling stands further out and to one side. Step Beyond must
                    // send the phantom to this one rather than to the struck target.
                    Character other = run.Spawn(3.4f, 1.6f, 50000f);
                    yield return W(0.5f);
                    run.Watch();
                    int pursuedBefore = PhantomAsc.Pursued;
                    yield return run.SwingFor(struck, "step-beyond", 0.42f);
                    run.Check(PhantomAsc.Pursued - pursuedBefore == 1 && PhantomAsc.LastTarget == other && PhantomAsc.LastStruck == struck,
                        string.Format("Step Beyond: pursued {0}, phantom struck {1} (expected 1, the other)", PhantomAsc.Pursued - pursuedBefore,
                            PhantomAsc.LastTarget == other ? "the other Greyling" : PhantomAsc.LastTarget == struck ? "the struck one" : "nothing"));
                    run.CheckCues("Step Beyond", new[] { PhantomAscFx.Cue.Step });
                    run.Clean();
                    // With a single enemy there is nothing to pursue, and the phantom must still
                    // land on the only target.
                    Character alone = run.Spawn(1.6f, 0f, 50000f);
                    yield return W(0.5f);
                    int phantomsBefore = Phantoms.Made;
                    yield return run.Swing(alone, 1.3f);
                    run.Check(Phantoms.Made - phantomsBefore == 1 && PhantomAsc.LastTarget == alone,
                        string.Format("Step Beyond alone: a single enemy still takes its phantom ({0}, expected 1 on it)", Phantoms.Made - phantomsBefore));
                    float reach = PhantomAsc.Reach();
                    Rows(new[] { chance, Row(Stat.StepBeyond, 1f), Increased(Stat.RangePct, 0.5f, new[] { Subject.PhantomStrike }) });
                    yield return W(0.3f);
                    float reachMore = PhantomAsc.Reach();
                    float pursuit = Tunables.Of("phantomasc.pursuit-reach");
                    // Reach is one sum: 1 + pursuit with Step Beyond alone, and 1.5 + pursuit with
                    // +50% phantom strike range added.
                    run.Check(Near(reach, 1f + pursuit, 0.05f) && Near(reachMore, 1.5f + pursuit, 0.05f),
                        string.Format("phantom reach: x{0:0.00} with Step Beyond, x{1:0.00} with +50% phantom strike range too (expected x{2:0.00}, x{3:0.00}: one sum)", reach, reachMore, 1f + pursuit, 1.5f + pursuit));
                    run.Clean();
                }

                ClassTrees.Def def = new ClassTrees.Def { Key = "asc-phantom" };
                ClassTrees.ClassNode niflheim = new ClassTrees.ClassNode { Local = "phantom-niflheim", Role = "notable" };
                // Exclusion is tested on a bare definition: Niflheim is blocked when Muspelheim is
                // taken, but not when only Manifested Form is taken.
                bool withMuspelheim = PhantomAsc.Excluded(def, niflheim, new HashSet<string> { "phantom-muspelheim" });
                bool withManifest = PhantomAsc.Excluded(def, niflheim, new HashSet<string> { "phantom-manifest" });
                run.Check(withMuspelheim && !withManifest,
                    string.Format("reflections exclude each other: Niflheim with Muspelheim taken {0}, with only Manifested Form {1} (expected True, False)", withMuspelheim, withManifest));

                Subclasses.Def sub = Subclasses.Find("asc-phantom");
                // When the subclass is not registered, a fallback gate name is used so
                // Allow/Allowed still run; the check then fails on the null subclass.
                string gate = sub == null ? "class.asc-phantom" : Subclasses.GateOf(sub);
                bool wasAllowed = Link.Allowed(gate);
                // With the gate shut, an unreleased subclass must not be usable. Reopening the
                // gate must make it usable; the prior state is restored after the class tree
                // block.
                Link.Allow(gate, false);
                bool shut = sub != null && !sub.Released && !Subclasses.Usable(sub);
                Link.Allow(gate, true);
                bool opened = sub != null && Subclasses.Usable(sub);
                run.Check(sub != null && shut && opened,
                    string.Format("early access: class registered {0}, released {1}, usable with the gate shut {2}, opened {3} (expected True, False, False, True)",
                        sub != null, sub == null ? (bool?)null : sub.Released, !shut, opened));

                // The null-conditional chain yields null when the tree, the own2 node or its node
                // data is absent, and the block is then skipped with a note.
                List<Mod> own = ClassTrees.Of("asc-phantom")?.Local("own2")?.Node?.Mods;
                if (own == null || own.Count == 0)
                {
                    Line("  Endless Apparition: SKIP - own2 is not in this class tree yet");
                }
                else
                {
                    List<Mod> rows = new List<Mod>(own);
                    // A chance of 4 is added on top of the node's rows, and the check expects it
                    // to read as 2. One swing must then make at least 4 phantoms: two from the
                    // swing, then more from each.
                    rows.Add(Row(Stat.PhantomStrikeChance, 4f));
                    Rows(rows.ToArray());
                    PhantomAsc.Reset();
                    yield return W(0.3f);
                    float readChance = CurrentStats().Get(Stat.PhantomStrikeChance);
                    Character target = run.Spawn(1.6f, 0f, 50000f);
                    yield return W(0.5f);
                    int phantomsBefore = Phantoms.Made;
                    yield return run.Swing(target, 1.3f);
                    yield return W(4f);
                    int made = Phantoms.Made - phantomsBefore;
                    // The upper bound of 200 asserts the chain stops by itself instead of growing
                    // without end during the four-second wait.
                    run.Check(Near(readChance, 2f, 0.01f) && CurrentStats().Get(Stat.PhantomStrikeChain) > 0f && made >= 4 && made < 200,
                        string.Format("Endless Apparition: 400% chance reads {0:P0} (expected 200%), one swing made {1} phantoms (expected at least 4: two, then a strike from each; a chain ends by itself)", readChance, made));
                    run.Clean();

                    // Control without the node: the same 200% chance must make exactly two
                    // phantoms and no chain.
                    Rows(new[] { Row(Stat.PhantomStrikeChance, 2f) });
                    yield return W(0.3f);
                    Character plain = run.Spawn(1.6f, 0f, 50000f);
                    yield return W(0.5f);
                    int plainBefore = Phantoms.Made;
                    yield return run.Swing(plain, 1.3f);
                    yield return W(1.5f);
                    run.Check(Phantoms.Made - plainBefore == 2,
                        string.Format("without the node: the same 200% makes {0} phantoms (expected 2, no chain)", Phantoms.Made - plainBefore));
                    run.Clean();
                }

                ClassTrees.Def tree = ClassTrees.Of("asc-phantom");
                if (tree == null || tree.Nodes.Count == 0)
                {
                    Line("  class tree: SKIP - asc-phantom not in the trees from " + ClassTrees.Source + " yet (docs/asc/asc-phantom.json goes to the panel by tools/asc_apply.py)");
                }
                else
                {
                    // Rows are emptied so only the taken tree nodes supply stats in this block.
                    Rows(Array.Empty<Mod>());
                    string saveKey = ClassTrees.SaveKey("asc-phantom");
                    // The existing save entry, if any, is kept in saved so it can be put back
                    // after the fake selection below.
                    run.p.m_customData.TryGetValue(saveKey, out string saved);
                    run.p.m_customData["pt.sub.active"] = "asc-phantom";
                    // Takes the Manifested Form, Muspelheim and Step Beyond paths, among others.
                    // Recomputing then applies their rows, and Muspelheim being taken should make
                    // Niflheim NotUsable.
                    run.p.m_customData[saveKey] = "phantom-manifest-small,phantom-manifest,phantom-muspelheim-small,phantom-muspelheim,phantom-resonance-small,phantom-resonance,phantom-pursuit-small,phantom-pursuit";
                    Progress.Current?.RecomputeStats();
                    yield return W(0.2f);
                    StatSet stats = CurrentStats();
                    int rowCount = tree.Nodes.Sum(n => n.Node == null ? 0 : n.Node.Mods.Count);
                    ClassTrees.ClassNode niflheimNode = tree.Local("phantom-niflheim");
                    // A null ClassNode maps to Can.Missing instead of calling Check, so an absent
                    // Niflheim node fails the comparison rather than throwing.
                    ClassTrees.Can can = niflheimNode == null ? ClassTrees.Can.Missing : ClassTrees.Check(run.p, tree, niflheimNode, null);
                    run.Check(stats.Has(Stat.ManifestedForm) && stats.Has(Stat.MuspelheimReflection) && stats.Has(Stat.StepBeyond) && can == ClassTrees.Can.NotUsable,
                        string.Format("class tree: {0} nodes, {1} rows; taken nodes give Manifested Form {2}, Muspelheim {3}, Step Beyond {4}; Niflheim now {5} (expected True x3, NotUsable)",
                            tree.Nodes.Count, rowCount, stats.Has(Stat.ManifestedForm), stats.Has(Stat.MuspelheimReflection), stats.Has(Stat.StepBeyond), can));
                    // Restores the prior save entry, or removes the key if there was none, then
                    // clears the active subclass and recomputes.
                    if (saved != null) run.p.m_customData[saveKey] = saved;
                    else run.p.m_customData.Remove(saveKey);
                    run.p.m_customData.Remove("pt.sub.active");
                    Progress.Current?.RecomputeStats();
                }

                Link.Allow(gate, wasAllowed);
            }
            finally
            {
                if (env != null)
                {
                    env.m_debugTimeOfDay = wasDebugTime;
                    env.m_debugTime = oldTime;
                    env.SetForceEnvironment("");
                }
                // Writes every snapshotted entry back and recomputes stats, undoing the removals
                // made before the try.
                foreach (KeyValuePair<string, string> kv in savedTree) run.p.m_customData[kv.Key] = kv.Value;
                Progress.Current?.RecomputeStats();
            }
            // Summary line: OK when no check failed, otherwise the count in run.bad; the next line
            // reports the errors gathered since ErrStart.
            Line("  phantomasc: " + (run.bad == 0 ? "OK" : run.bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
