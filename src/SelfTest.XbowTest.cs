/*
 * Runs a coroutine that tests crossbow magazine behaviour end to end on a live player: what a
 * magazine holds, how many extra shots are spread per swing, the spacing between shots, shot
 * rolls, bolt refunds, manual reloads, the reload key binding and the tick display. Each stage
 * sets a full mod list through Rows, lets game time pass, then either reads CrossbowMagazine
 * values or drives real attacks, and ends in a Check. The XbowRun value carries the player, the
 * bolt stack and the failure count through every stage. The stages run in order because the
 * magazine and loaded state carry over from one to the next. Where a stage changes capacity, it
 * first clears the magazine and forces a reload. It ends by unequipping the crossbow, clearing
 * mods and printing a summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace PassiveTree {
    // Gives the player an arbalest, applies mods straight to the stat set,
    // drives the real firing loop with temporarily raised stamina and writes
    // the result. Humanoid.StartAttack only starts the animation, so the loops
    // keep calling it in small steps until the expected shots were fired.
    public static partial class SelfTest {
        /// <summary>
        /// State shared by the stages; it goes by ref into every Check, and bad is the count the
        /// final summary line reports as problems.
        /// </summary>
        private struct XbowRun {
            public Player p;
            public int bad;
            public ItemDrop.ItemData bolts;
        }

        /// <summary>
        /// Each yield hands control back so the game can process equips, reloads and attack
        /// animations before the next reading.
        /// </summary>
        internal static IEnumerator XbowTest(Player p) {
            XbowRun run = default(XbowRun);
            run.p = p;
            ErrStart();
            run.bad = 0;
            Clear(run.p);
            // A +500 flat max stamina mod that appears in every later Rows list, so the repeated
            // StartAttack and reload calls are never starved of stamina.
            Mod stamina = new Mod(Stat.MaxStaminaFlat, 500f, false) { Form = Form.Flat };
            ItemDrop.ItemData xbow = Give(run.p, "CrossbowArbalest");
            run.bolts = Give(run.p, "BoltIron");
            if (run.bolts != null) {
                // Caps the stack at 100 or the item's max stack size, whichever is smaller, so the
                // bolt counts compared later start from a known amount.
                run.bolts.m_stack = Mathf.Min(run.bolts.m_shared.m_maxStackSize, 100);
            }
            Rows(new Mod[] { stamina, ExtraShots(2f) });
            yield return W(0.4f);

            // Passing false here is the form of Capacity that the later "tooltip reads do not
            // roll" check calls twenty times and expects never to touch Rolls.
            int withExtras = CrossbowMagazine.Capacity(xbow, Progress.Current == null ? null : Progress.Current.Stats, false, out _);
            Rows(new Mod[] { stamina, ExtraShots(2f), new Mod(Stat.LoadedBolts, 1f) { Form = Form.Flat }, new Mod(Stat.LoadedBolts, 1f, true) });
            yield return W(0.4f);

            int withBoth = CrossbowMagazine.Capacity(xbow, Progress.Current == null ? null : Progress.Current.Stats, false, out _);
            Rows(new Mod[] { stamina, ExtraShots(2f), new Mod(Stat.LoadedBolts, 1f, true) });
            yield return W(0.4f);

            int doubledOnly = CrossbowMagazine.Capacity(xbow, Progress.Current == null ? null : Progress.Current.Stats, false, out _);
            // The expected values fit a base of one shot: 1+2 extras = 3, (1+2+1 loaded)×2 = 8,
            // and (1+2)×2 = 6.
            Check(withExtras == 3 && withBoth == 8 && doubledOnly == 6, string.Format("capacity: +2 extras {0} (expected 3), +1 loaded ×2 {1} (expected 8), ×2 alone {2} (expected 6)", withExtras, withBoth, doubledOnly), ref run);
            Rows(new Mod[] { stamina, ExtraShots(2f) });
            yield return W(0.4f);

            // Extra shots are expected to go into the crossbow magazine, not be spread per swing,
            // so the crossbow reads 0 while a bow with the same stats reads 2.
            int xbowShots = ProjectileMods.AdditionalShots(WeaponKind.Crossbow, Progress.Current == null ? null : Progress.Current.Stats, null);
            int bowShots = ProjectileMods.AdditionalShots(WeaponKind.Bow, Progress.Current == null ? null : Progress.Current.Stats, null);
            Check(xbowShots == 0 && bowShots == 2, string.Format("extra shots per swing: crossbow {0} (expected 0, they load instead), bow {1} (expected 2)", xbowShots, bowShots), ref run);
            // The base interval is expected to be reload time × share, and the fire rate its
            // inverse; for example, a 2 s reload with a share of 0.5 gives a 1 s interval and 1
            // shot/s.
            float share = Tunables.Of("crossbow.fire-interval-share");
            // Tries the Nature variant first and falls back to the plain Ripper, so a second
            // reload time is checked when either exists.
            ItemDrop.ItemData ripper = Give(run.p, "CrossbowRipperNature") ?? Give(run.p, "CrossbowRipper");
            foreach (ItemDrop.ItemData item in new ItemDrop.ItemData[] { xbow, ripper }) {
                if (item != null) {
                    float reload = item.m_shared.m_attack.m_reloadTime;
                    float interval = CrossbowMagazine.BaseInterval(item);
                    float rate = CrossbowMagazine.FireRate(item, null);
                    Check(Mathf.Abs(interval - reload * share) < .001f && Mathf.Abs(rate - 1f / (reload * share)) < .01f, string.Format("{0}: reload {1:0.##} s -> base interval {2:0.###} s (expected {3:0.###}), {4:0.##}/s", item.m_shared.m_name, reload, interval, reload * share, rate), ref run);
                }
            }
            // Writes to the shared item data, so the real reload time is put back right away. The
            // check then shows that BaseInterval reads the current reload time each call and
            // returns to the original value.
            float savedReload = xbow.m_shared.m_attack.m_reloadTime;
            xbow.m_shared.m_attack.m_reloadTime = 1.75f;
            float swapped = CrossbowMagazine.BaseInterval(xbow);
            xbow.m_shared.m_attack.m_reloadTime = savedReload;
            Check(Mathf.Abs(swapped - 1.75f * share) < .001f && Mathf.Abs(CrossbowMagazine.BaseInterval(xbow) - savedReload * share) < .001f, string.Format("reload time swapped to 1.75 s: base interval {0:0.###} s (expected {1:0.###}), restored {2:0.###}", swapped, 1.75f * share, CrossbowMagazine.BaseInterval(xbow)), ref run);
            if (ripper != null) {
                // Removes the extra crossbow so only the arbalest is left for the firing stages.
                run.p.GetInventory().RemoveItem(ripper);
            }
            yield return Wield(run.p, xbow, 4f);

            run.p.AddStamina(999f);
            // Polls for up to 8 s in 0.1 s steps, topping up stamina each step, until the reload
            // finishes.
            for (float waited = 0f; waited < 8f && !run.p.IsWeaponLoaded(); waited += .1f) {
                run.p.AddStamina(999f);
                yield return W(.1f);
            }
            int loaded = CrossbowMagazine.Remaining(xbow);
            Check(run.p.IsWeaponLoaded() && loaded == 3, string.Format("reload with +2 extras: loaded {0}, shots {1} (expected 3)", run.p.IsWeaponLoaded(), loaded), ref run);

            // The three fire rate settings are 0, +20% and +100%. The first pass fires the
            // magazine loaded above; later passes reapply mods and wait for a full reload of 3.
            foreach (float fireRate in new float[] { 0f, .2f, 1f }) {
                if (fireRate > 0f) {
                    Rows(new Mod[] { stamina, ExtraShots(2f), new Mod(Stat.FireRatePct, fireRate) { Form = Form.Inc } });
                    yield return W(.4f);
                    for (float waited = 0f; waited < 8f && (!run.p.IsWeaponLoaded() || CrossbowMagazine.Remaining(xbow) != 3); waited += .1f) {
                        run.p.AddStamina(999f);
                        yield return W(.1f);
                    }
                }
                // Increased fire rate divides the base interval: at +100% the expected gap is half
                // the base interval.
                float expected = CrossbowMagazine.BaseInterval(xbow) / (1f + fireRate);
                int boltsBefore = BoltCount(ref run);
                int shotsBefore = CrossbowMagazine.ShotsFired;
                List<float> times = new List<float>();
                int lastSeen = CrossbowMagazine.ShotsFired;
                // StartAttack only starts an animation, so it is called every LumClipMax step for
                // up to 6 s until three new shots are counted. The time of each new shot is
                // recorded when the counter moves.
                for (float elapsed = 0f; elapsed < 6f && CrossbowMagazine.ShotsFired - shotsBefore < 3; elapsed += LumClipMax) {
                    run.p.AddStamina(999f);
                    run.p.StartAttack(null, false);
                    if (CrossbowMagazine.ShotsFired != lastSeen) {
                        lastSeen = CrossbowMagazine.ShotsFired;
                        times.Add(CrossbowMagazine.LastShotAt);
                    }
                    yield return W(LumClipMax);
                }
                // Catches a shot counted during the last step, after the loop condition already
                // stopped it.
                if (CrossbowMagazine.ShotsFired != lastSeen) {
                    lastSeen = CrossbowMagazine.ShotsFired;
                    times.Add(CrossbowMagazine.LastShotAt);
                }
                yield return W(.3f);

                int shots = CrossbowMagazine.ShotsFired - shotsBefore;
                int paid = boltsBefore - BoltCount(ref run);
                // The mean gap is the span from first to last shot divided by the number of gaps.
                // With fewer than two timestamps it becomes -1, which fails the range check.
                float meanGap = times.Count < 2 ? (-1f) : (times[times.Count - 1] - times[0]) / (times.Count - 1);
                Check(shots == 3 && paid == 3, string.Format("fire rate +{0:0}%: {1} shots (expected 3), bolts paid {2} (expected 3)", fireRate * 100f, shots, paid), ref run);
                // The window is lopsided: at most 0.06 s early but up to 0.35 s late, because
                // animation can only delay a shot.
                Check(meanGap >= expected - .06f && meanGap <= expected + .35f, string.Format("fire rate +{0:0}%: mean gap {1:0.###} s (expected {2:0.###} s, animation may only slow it)", fireRate * 100f, meanGap, expected), ref run);
                // Once the magazine is empty, the weapon must be either unloaded or already
                // reloaded to a full 3.
                Check(!run.p.IsWeaponLoaded() || CrossbowMagazine.Remaining(xbow) == 3, string.Format("after the magazine: loaded {0} (reload starts)", run.p.IsWeaponLoaded()), ref run);
            }

            // Five extras give a magazine of 6, and +300% fire rate shortens the interval to a
            // quarter of the base.
            Rows(new Mod[] { stamina, ExtraShots(5f), new Mod(Stat.FireRatePct, 3f) { Form = Form.Inc } });
            yield return W(.4f);

            // Clearing the magazine and the loaded flag forces a fresh reload, so the new capacity
            // of 6 applies.
            CrossbowMagazine.TestClear(xbow);
            run.p.ResetLoadedWeapon();
            for (float waited = 0f; waited < 8f && !run.p.IsWeaponLoaded(); waited += .1f) {
                run.p.AddStamina(999f);
                yield return W(.1f);
            }
            float fastInterval = CrossbowMagazine.Interval(xbow, Progress.Current == null ? null : Progress.Current.Stats);
            int fastShotsBefore = CrossbowMagazine.ShotsFired;
            // Steps of 0.01 s press attack far faster than the interval, so any gap shorter than
            // the interval would show up.
            for (float elapsed = 0f; elapsed < 6f && CrossbowMagazine.ShotsFired - fastShotsBefore < 6; elapsed += .01f) {
                run.p.AddStamina(999f);
                run.p.StartAttack(null, false);
                yield return W(.01f);
            }
            yield return W(.5f);

            int fastShots = CrossbowMagazine.ShotsFired - fastShotsBefore;
            List<float> allTimes = CrossbowMagazine.ShotTimes;
            // Keeps only the timestamps of this stage's shots, the last fastShots entries of the
            // shared list.
            List<float> lastTimes = allTimes.Skip(Mathf.Max(0, allTimes.Count - fastShots)).ToList();
            // Averages the gaps from the third shot on, skipping the first two gaps. With six
            // shots this is (t6 − t3) / 3, and fewer than four shots gives -1.
            float laterGap = lastTimes.Count < 4 ? (-1f) : (lastTimes[lastTimes.Count - 1] - lastTimes[2]) / (lastTimes.Count - 3);
            // Starts at 99 so the first real gap always replaces it. No gap between consecutive
            // shots may come in more than 0.05 s under the interval.
            float shortest = 99f;
            for (int k = 1; k < lastTimes.Count; k++) {
                shortest = Mathf.Min(shortest, lastTimes[k] - lastTimes[k - 1]);
            }
            float shotLength = CrossbowMagazine.ShotLength(xbow.m_shared.m_attack.m_attackAnimation);
            Check(fastShots == 6 && laterGap >= fastInterval - .05f && laterGap <= fastInterval * 1.25f + .05f && shortest >= fastInterval - .05f, string.Format("+300% fire rate: {0} shots (expected 6), mean gap of shots 3-6 {1:0.###} s, shortest {2:0.###} s (expected {3:0.###} s, none faster; bolt {4:0.##} s after start at speed 1), left {5}", fastShots, laterGap, shortest, fastInterval, shotLength, CrossbowMagazine.Remaining(xbow)), ref run);
            // A 150% chance is expected to add one certain extra shot plus a 50% chance of a
            // second, so each reload holds 2 or 3.
            Rows(new Mod[] { stamina, new Mod(Stat.AdditionalProjectileChance, 1.5f) });
            yield return W(0.4f);

            int rollsBefore = CrossbowMagazine.Rolls;
            // Twenty capacity reads must leave the roll counter unchanged.
            for (int k = 0; k < 20; k++) {
                CrossbowMagazine.Capacity(xbow, Progress.Current == null ? null : Progress.Current.Stats, false, out _);
            }
            Check(CrossbowMagazine.Rolls == rollsBefore, string.Format("tooltip reads do not roll: rolls {0} (expected 0)", CrossbowMagazine.Rolls - rollsBefore), ref run);
            HashSet<int> seen = new HashSet<int>();
            // Six forced reloads, each expected to roll exactly once. seen is a set, so the check
            // only requires that every value is 2 or 3, not that both values appear.
            for (int k = 0; k < 6; k++) {
                CrossbowMagazine.TestClear(xbow);
                run.p.ResetLoadedWeapon();
                for (float waited = 0f; waited < 8f && !run.p.IsWeaponLoaded(); waited += .1f) {
                    run.p.AddStamina(999f);
                    yield return W(.1f);
                }
                seen.Add(CrossbowMagazine.Remaining(xbow));
            }
            int rolls = CrossbowMagazine.Rolls - rollsBefore;
            Check(rolls == 6 && seen.All(v => v == 2 || v == 3), string.Format("150% chance: {0} rolls for 6 reloads (expected 6), shots seen {1} (expected 2 or 3)", rolls, string.Join(",", seen.OrderBy(v => v))), ref run);
            // A 100% refund on shooting is expected to leave both the inventory bolt count and the
            // magazine count unchanged after three shots.
            Rows(new Mod[] { stamina, ExtraShots(2f), new Mod(Stat.RefundChance, 1f) { Overs = new Subject[] { Subject.Shooting } } });
            yield return W(.4f);

            CrossbowMagazine.TestClear(xbow);
            run.p.ResetLoadedWeapon();
            for (float waited = 0f; waited < 8f && !run.p.IsWeaponLoaded(); waited += .1f) {
                run.p.AddStamina(999f);
                yield return W(.1f);
            }
            int saveBolts = BoltCount(ref run);
            int saveLoaded = CrossbowMagazine.Remaining(xbow);
            int saveShots = CrossbowMagazine.ShotsFired;
            for (float elapsed = 0f; elapsed < 5f && CrossbowMagazine.ShotsFired - saveShots < 3; elapsed += LumClipMax) {
                run.p.AddStamina(999f);
                run.p.StartAttack(null, false);
                yield return W(LumClipMax);
            }
            yield return W(.3f);

            Check(CrossbowMagazine.ShotsFired - saveShots == 3 && BoltCount(ref run) == saveBolts && CrossbowMagazine.Remaining(xbow) == saveLoaded, string.Format("100% save: {0} shots, bolts {1} -> {2}, loaded {3} -> {4} (expected unchanged)", CrossbowMagazine.ShotsFired - saveShots, saveBolts, BoltCount(ref run), saveLoaded, CrossbowMagazine.Remaining(xbow)), ref run);
            Rows(new Mod[] { stamina, ExtraShots(2f) });
            yield return W(0.4f);

            CrossbowMagazine.TestClear(xbow);
            run.p.ResetLoadedWeapon();
            for (float waited = 0f; waited < 8f && !run.p.IsWeaponLoaded(); waited += .1f) {
                run.p.AddStamina(999f);
                yield return W(.1f);
            }
            // On a freshly filled magazine, the block reason must be "magazine full", and
            // ManualReload must refuse without changing the load.
            string block = CrossbowMagazine.ManualReloadBlock(run.p);
            bool startedFull = CrossbowMagazine.ManualReload(run.p);
            Check(!startedFull && block == "magazine full" && run.p.IsWeaponLoaded() && CrossbowMagazine.Remaining(xbow) == 3, string.Format("manual reload on a full magazine: started {0} ({1}), loaded {2}, shots {3} (expected nothing, 3)", startedFull, block, run.p.IsWeaponLoaded(), CrossbowMagazine.Remaining(xbow)), ref run);
            // Resets the shot timing so the single shot below is not held back by the previous
            // stage's interval.
            CrossbowMagazine.TestResetTiming(xbow);
            int manualShots = CrossbowMagazine.ShotsFired;
            for (float elapsed = 0f; elapsed < 3f && CrossbowMagazine.ShotsFired - manualShots < 1; elapsed += LumClipMax) {
                run.p.AddStamina(999f);
                run.p.StartAttack(null, false);
                yield return W(LumClipMax);
            }
            // Waits for the attack animation to finish before reading the count, so the one shot
            // has landed and 2 of 3 remain.
            for (float elapsed = 0f; elapsed < 3f && run.p.InAttack(); elapsed += .05f) {
                yield return W(.05f);
            }
            int left = CrossbowMagazine.Remaining(xbow);
            int boltsLeft = BoltCount(ref run);
            bool started = CrossbowMagazine.ManualReload(run.p);
            yield return W(.3f);

            // Either signal counts as proof the reload began: a queued Reload action, or the
            // weapon no longer counting as loaded 0.3 s later.
            bool reloadRan = run.p.m_actionQueue.Any(a => a.m_type == Player.MinorActionData.ActionType.Reload) || !run.p.IsWeaponLoaded();
            for (float waited = 0f; waited < 8f && !run.p.IsWeaponLoaded(); waited += .1f) {
                run.p.AddStamina(999f);
                yield return W(.1f);
            }
            // The bolt count must still equal boltsLeft after refilling to 3, so the two bolts
            // still in the magazine are not charged again or lost.
            Check(left == 2 && started && reloadRan && run.p.IsWeaponLoaded() && CrossbowMagazine.Remaining(xbow) == 3 && BoltCount(ref run) == boltsLeft, string.Format("manual reload with {0} of 3 shots: started {1}, reload ran {2}, after it {3} shots (expected 3), bolts {4} -> {5} (none lost)", left, started, reloadRan, CrossbowMagazine.Remaining(xbow), boltsLeft, BoltCount(ref run)), ref run);

            if (Plugin.ReloadKey != null) {
                // The user's binding is saved and written back in finally, so the R and H rebinds
                // below do not outlive this block.
                KeyboardShortcut savedKey = Plugin.ReloadKey.Value;
                try {
                    Plugin.ReloadKey.Value = new KeyboardShortcut(KeyCode.R);
                    // Whether R clashes with the Hide binding decides the expectation. With a
                    // clash, Hide is suppressed only while the crossbow is in hand and the reload
                    // key is R. Without one, it is never suppressed.
                    bool sameKey = CrossbowMagazine.TestSameKeyAsHide(Plugin.ReloadKey.Value);
                    bool inHand = CrossbowMagazine.HideSuppressed(run.p);
                    Plugin.ReloadKey.Value = new KeyboardShortcut(KeyCode.H);
                    bool movedToH = CrossbowMagazine.HideSuppressed(run.p);
                    Plugin.ReloadKey.Value = new KeyboardShortcut(KeyCode.R);
                    run.p.UnequipItem(xbow, false);
                    yield return W(.3f);

                    bool noXbow = CrossbowMagazine.HideSuppressed(run.p);
                    // Re-equips the crossbow so the tick checks and cleanup still find it in hand.
                    yield return Wield(run.p, xbow, 4f);

                    Check(sameKey ? inHand && !movedToH && !noXbow : !inHand && !movedToH && !noXbow, string.Format("Hide on R ({0}): crossbow in hand {1}, reload key moved to H {2}, no crossbow {3} (expected {4}, False, False)", sameKey ? "bound to R" : "rebound elsewhere - R never suppresses it", inHand, movedToH, noXbow, sameKey), ref run);
                }
                finally {
                    Plugin.ReloadKey.Value = savedKey;
                }
            }

            CrossbowMagazine.Ticks(3, out int ticks3, out string label3);
            CrossbowMagazine.Ticks(8, out int ticks8, out string label8);
            CrossbowMagazine.Ticks(0, out int ticks0, out string label0);
            // Three shots show three ticks with no label, eight collapse to five ticks labelled
            // ×8, and zero shows nothing.
            Check(ticks3 == 3 && label3 == "" && ticks8 == 5 && label8 == "×8" && ticks0 == 0 && label0 == "", string.Format("ticks: 3 shots -> {0} ticks '{1}', 8 shots -> {2} ticks '{3}', 0 -> {4} '{5}' (expected 3 '', 5 '×8', 0 '')", ticks3, label3, ticks8, label8, ticks0, label0), ref run);
            run.p.UnequipItem(xbow, false);
            Clear(run.p);
            // An empty mod list removes the stamina and test mods added by the stages above.
            Rows(new Mod[0]);
            // Prints OK only when no Check added to run.bad, otherwise the count of failed checks.
            Line("  xbow1023: " + (run.bad == 0 ? "OK" : run.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
