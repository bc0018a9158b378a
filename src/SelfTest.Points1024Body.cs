/*
 * Runs two in-game self-test coroutines that log each result through Line. Main installs dev
 * affixes and spawns pickables around the player. It then times each Interact and the frames after
 * it, then pick xp, reward notifications, the craft Available read and every Changed subscriber of
 * Progress and its Craft, and undoes the setup at the end. PointsChecks saves the player's custom
 * data and the static Progress settle state, runs the monolith and over-budget checks through a
 * small counter object, then writes the saved values back and reloads Progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree
{
    // Runtime self-checks: timing of pickable interaction, pick xp, reward notification, craft cache and Changed subscribers,
    // and the points budget kept through the character copy.
    public static partial class SelfTest
    {
        /// <summary>
        /// Coroutine that prints timings rather than pass or fail results; it yields between phases
        /// so the frame-time readings reflect the work done just before.
        /// </summary>
        static IEnumerator Main(Player p)
        {
            Progress.DevAffixes.Clear();
            // ExtraChance of 0.8 on Forage and 0.5 on Pickup stay active for every timed Interact
            // below; DevAffixesChanged announces the new list, and the affixes are cleared again
            // near the end.
            Progress.DevAffixes.Add(new Mod(Stat.ExtraChance, 0.8f) { Overs = new[] { Subject.Forage } });
            Progress.DevAffixes.Add(new Mod(Stat.ExtraChance, 0.5f) { Overs = new[] { Subject.Pickup } });
            Progress.DevAffixesChanged();
            yield return new WaitForSecondsRealtime(0.5f);

            var picks = new List<Pickable>();
            // Six copies of each found prefab, so at most 30 pickables; a missing prefab is logged
            // and skipped.
            var prefabNames = new[] { "RaspberryBush", "BlueberryBush", "Pickable_Mushroom", "Pickable_Branch", "Pickable_Stone" };
            foreach (string name in prefabNames)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null) { Line($"  no prefab {name}"); continue; }
                for (int i = 0; i < 6; i++)
                {
                    // Each copy stands 2.5 m from the player at an angle of picks.Count × 12
                    // degrees, so 30 copies fill 0 to 348 degrees. Because the count only grows
                    // for copies with a Pickable, a copy without one shares its angle with the
                    // next.
                    Pickable pick = UnityEngine.Object.Instantiate(prefab,
                        p.transform.position + Quaternion.Euler(0f, picks.Count * 12f, 0f) * Vector3.forward * 2.5f,
                        Quaternion.identity).GetComponent<Pickable>();
                    if (pick != null) picks.Add(pick);
                }
            }
            // Two seconds pass between spawning and the first timed Interact.
            yield return new WaitForSeconds(2f);

            Stopwatch pad = Stopwatch.StartNew();
            int foodCount = ForageItems.WildFood.Count();
            // The stopwatch is never reset, so woodMs is cumulative and the wood time is woodMs -
            // foodMs; for example 40 and 55 ms log as 15 ms for wood.
            long foodMs = pad.ElapsedMilliseconds;
            int woodCount = WoodItems.All.Count();
            long woodMs = pad.ElapsedMilliseconds;
            Line($"  warm-up: wild food {foodCount} in {foodMs} ms, wood {woodCount} in {woodMs - foodMs} ms");
            // How many prefabs carry a Pickable, and what the raspberry bush drops.
            int pickablePrefabs = 0;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                if (prefab != null && prefab.GetComponent<Pickable>() != null) pickablePrefabs++;
            GameObject rb = ZNetScene.instance.GetPrefab("RaspberryBush");
            Pickable rbPickable = rb != null ? rb.GetComponent<Pickable>() : null;
            // Each step is null-conditional, so a missing bush, item prefab or ItemDrop makes the
            // logged type and food blank instead of throwing.
            ItemDrop.ItemData.SharedData rbItem = rbPickable?.m_itemPrefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            Line($"  pickables in prefabs {pickablePrefabs}; raspberry bush in prefabs {ZNetScene.instance.m_prefabs.Contains(rb)}, item {rbPickable?.m_itemPrefab?.name}, type {rbItem?.m_itemType}, food {rbItem?.m_food}");

            bool deep = false;
            // deep switches the PerfDeep wrapper on; it is false here, so deepBytes stays 0 and
            // the report block near the end does not run.
            int deepBytes = deep ? PerfDeep.Start() : 0;
            yield return new WaitForSeconds(1f);

            var sw = new Stopwatch();
            double worst = 0, total = 0, worstFrame = 0;
            string worstPick = "";
            var pickLines = new List<string>();
            foreach (Pickable pick in picks)
            {
                // Pickables destroyed since spawning compare equal to null in Unity and are
                // skipped.
                if (pick == null) continue;
                string picked = pick.name.Replace("(Clone)", "");
                sw.Restart();
                // Only the Interact call itself is inside the stopwatch; frame cost is measured
                // separately below.
                pick.Interact(p, false, false);
                sw.Stop();
                double ms = sw.Elapsed.TotalMilliseconds;
                total += ms;
                if (ms > worst) { worst = ms; worstPick = picked; }

                // Worst of the four frames right after, to expose a stutter
                double lone = 0;
                for (int i = 0; i < 4; i++)
                {
                    // Each yield waits one frame, and unscaledDeltaTime × 1000 gives that frame's
                    // length in ms, unaffected by time scale.
                    yield return null;
                    lone = Math.Max(lone, Time.unscaledDeltaTime * 1000d);
                }
                worstFrame = Math.Max(worstFrame, lone);
                pickLines.Add($"{picked} {ms:0.0}/{lone:0}");
            }
            // Math.Max(1, …) keeps the average finite when no pickable was spawned.
            Line($"  picks {picks.Count}: interact avg {total / Math.Max(1, picks.Count):0.00} ms, worst {worst:0.00} ms ({worstPick}); worst frame after a pick {worstFrame:0.0} ms; wrapped {deepBytes}");

            // Cost of pick xp, of the reward notification and of the craft cache.
            var afterSw = new Stopwatch();
            var xpSpikes = new List<string>();
            double xpTotal = 0;
            for (int i = 0; i < 120; i++)
            {
                afterSw.Restart();
                // Progress.Current is null-checked on every call; a missing progress gives
                // near-zero timings rather than an exception.
                Progress.Current?.AddXp(Plugin.PickXp.Value, null, false, null, true, "сбор");
                afterSw.Stop();
                double ms = afterSw.Elapsed.TotalMilliseconds;
                xpTotal += ms;
                // Calls over 5 ms are kept as "index:ms", for example "37:6.2".
                if (ms > 5) xpSpikes.Add(i + ":" + ms.ToString("0.0"));
                // Yields after every tenth call, 12 times over the 120 calls.
                if (i % 10 == 9) yield return null;
            }
            for (int i = 0; i < 4; i++)
            {
                afterSw.Restart();
                RewardNotification.Show(p, "test " + i, RewardKind.Level, 0, false);
                afterSw.Stop();
                Line($"  reward notification #{i}: {afterSw.Elapsed.TotalMilliseconds:0.0} ms");
                yield return new WaitForSeconds(0.5f);
            }
            CraftProgress craft = Progress.Current?.Craft;
            afterSw.Restart();
            // The Available value is discarded; only the time of 20 reads is logged, and with no
            // craft the loop is skipped and the log shows the empty stopwatch.
            if (craft != null) for (int i = 0; i < 20; i++) _ = craft.Available;
            afterSw.Stop();
            Line($"  craft Available x20: {afterSw.Elapsed.TotalMilliseconds:0.0} ms");

            // Changed subscribers of Progress and Craft, each invoked 30 times on its own.
            object[] spares = Progress.Current == null ? new object[0] : new object[] { Progress.Current, Progress.Current.Craft };
            foreach (object spare in spares)
            {
                // Looks up an instance field named Changed, public or not, and expects it to hold
                // a delegate; a missing field or null value logs "none".
                FieldInfo handlerField = spare.GetType().GetField(
                    "Changed", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (!(handlerField?.GetValue(spare) is Delegate handler)) { Line($"  {spare.GetType().Name}.Changed: none"); continue; }
                Delegate[] subscribers = handler.GetInvocationList();
                for (int h = 0; h < subscribers.Length; h++)
                {
                    Delegate sub = subscribers[h];
                    double worstSub = 0;
                    for (int i = 0; i < 30; i++)
                    {
                        afterSw.Restart();
                        // DynamicInvoke passes no arguments, so this relies on each subscriber
                        // taking none; each one is timed alone, and only its worst of 30 calls is
                        // kept.
                        sub.DynamicInvoke();
                        afterSw.Stop();
                        worstSub = Math.Max(worstSub, afterSw.Elapsed.TotalMilliseconds);
                        if (i % 5 == 4) yield return null;
                    }
                    Line($"  {spare.GetType().Name}.Changed -> {sub.Method.DeclaringType?.FullName}.{sub.Method.Name}: worst {worstSub:0.0} ms of 30");
                }
            }
            // The xp and per-pick summaries are printed after the subscriber lines, though
            // measured earlier.
            Line($"  pick xp x120: avg {xpTotal / 120:0.000} ms, spikes >5 ms: {string.Join(AgComma, xpSpikes)}");
            Line($"  each (interact ms / worst frame ms): {string.Join(AgComma, pickLines)}");

            if (deep)
            {
                foreach (string l in PerfDeep.Report(14).Split('\n')) Line($"  {l}");
                PerfDeep.Stop();
            }

            // Clearing and announcing again removes the two affixes added at the start.
            Progress.DevAffixes.Clear();
            Progress.DevAffixesChanged();
            // Removes the spawned pickables that are still in the world.
            foreach (Pickable pick in picks) if (pick != null) ZNetScene.instance.Destroy(pick.gameObject);
        }

        /// <summary>
        /// Holds the failure count and the Progress under test; pov logs a line and counts it as a
        /// failure when ok is false, and pow is the CanAllocate predicate used to pick nodes.
        /// </summary>
        private sealed class jp
        {
            public int bad;
            public Progress pr;
            public void pov(bool ok, string text) { if (!ok) bad++; Line("  " + text + (ok ? "" : " ! FAIL")); }
            public bool pow(string id) => pr.CanAllocate(id);
        }

        // [points1024] a drained monolith kept in the character copy comes back after the world forgets it,
        // and nodes allocated over budget survive reading the character until the settle window ends.
        static IEnumerator PointsChecks(Player p)
        {
            var check = new jp();
            // ErrStart is paired with ErrStop on both exits, including the early one when there is
            // no progress.
            ErrStart();
            check.bad = 0;
            check.pr = Progress.Current;
            if (check.pr == null)
            {
                check.pov(false, "no progress");
                Line("  points1024: 1 problem(s)");
                Line("  errors: " + ErrStop());
                yield break;
            }
            // Copies of the custom data, the settle time and the migrating player are restored at
            // the end, because the checks below overwrite all three.
            var savedData = new Dictionary<string, string>(p.m_customData);
            float savedSettle = Progress.SettleAt;
            Player savedMigrating = Progress.TestMigratingFor;
            WorldKeys.Set("pov_mono_drained_77777_-77777");
            yield return null;

            // Checks, in order, that the key reached the character copy, that forgetting it in the
            // world leaves the monolith count unchanged, that Restore brings back at least one
            // key, and that the count still matches.
            bool remembered = WorldKeys.Remembered(p).Contains("pov_mono_drained_77777_-77777");
            int before = Monoliths.Count(p);
            WorldKeys.TestForget("pov_mono_drained_77777_-77777");
            int lost = Monoliths.Count(p);
            int restored = WorldKeys.Restore(p);
            int after = Monoliths.Count(p);
            check.pov(remembered && lost == before && restored >= 1 && after == before,
                $"drained monolith in the character copy {remembered}; count {before} -> lost by the world {lost} -> restored ({restored}) {after} (expected True, {before}, >=1, {before})");
            WorldKeys.Remove("pov_mono_drained_77777_-77777");
            yield return null;

            // Passes when runestones are not ready, or when they are ready and the copy has been
            // restored; ready without restored fails.
            check.pov(Runestones.Ready == WorldKeys.Restored(p) || !Runestones.Ready,
                $"craft rune points ready {Runestones.Ready} only after the copy is given back {WorldKeys.Restored(p)}");
            // The bonus to store is the current bonus minus the free points; for example bonus 2,
            // total 10 and spent 7 store -1. It is written after WriteTo so WriteTo cannot replace
            // it, and the reread character should then show more spent than earned.
            int bonus = check.pr.BonusPoints - (check.pr.TotalPoints - check.pr.SpentPoints);
            check.pr.BonusPoints += 3;
            check.pr.AfterChange();
            var taken = new List<string>();
            for (int n = 0; n < 3; n++)
            {
                // The first allocatable node in key order is searched again on each pass, since
                // each allocation changes what CanAllocate allows; a failure stops early and the
                // check at 212 then fails.
                string node = Tree.Nodes.Keys.FirstOrDefault(check.pow);
                if (node == null || !check.pr.Allocate(node)) break;
                taken.Add(node);
            }
            check.pr.WriteTo();
            p.m_customData["pt.bonus"] = bonus.ToString();
            Progress.TestStoreMark(p, true);
            // Zeroing SettleAt before Forget and Get shows that reading the character arms the
            // settle window anew, which the check at 214 expects about 20 s ahead.
            Progress.SettleAt = 0f;
            Progress.Forget(p);
            Progress read = Progress.Get(p);
            int kept = taken.Count(read.Allocated.Contains);
            check.pov(taken.Count == 3 && kept == 3 && read.SpentPoints > read.TotalPoints,
                $"read with {taken.Count} nodes over budget: kept {kept}, spent {read.SpentPoints} > earned {read.TotalPoints} (expected 3, 3, True)");
            check.pov(Progress.SettleAt > Time.time + 15f,
                $"reading the character arms the settle window: {Progress.SettleAt - Time.time:0.#} s ahead (expected ~20)");
            // Inside the window TrimToBudget must cut nothing and keep all three nodes.
            int cutInside = read.TrimToBudget();
            check.pov(cutInside == 0 && taken.All(read.Allocated.Contains),
                $"inside the window TrimToBudget cut {cutInside} (expected 0)");
            Progress.SettleAt = 0f;
            bool ready = WorldKeys.Synced && WorldKeys.Restored(p) && ConfigSync.HostConfigKnown;
            int cutAfter = read.TrimToBudget();
            // The expected cut of 3 is enforced only when keys are synced, the copy is restored
            // and the host config is known; otherwise the check passes.
            check.pov(!ready || cutAfter == 3,
                $"after the window (keys synced {WorldKeys.Synced}, copy restored {WorldKeys.Restored(p)}, host config {ConfigSync.HostConfigKnown}) cut {cutAfter} (expected 3)");
            read.TrimmedByBudget = 0;

            // Clearing first drops keys the test added, such as pt.bonus, before the saved entries
            // are copied back.
            p.m_customData.Clear();
            foreach (KeyValuePair<string, string> kv in savedData)
                p.m_customData[kv.Key] = kv.Value;
            Progress.Forget(p);
            Progress.Get(p);
            // SettleAt is restored after Get, so the window that the reload arms is replaced by
            // the saved value.
            Progress.SettleAt = savedSettle;
            Progress.TestMigratingFor = savedMigrating;
            Line("  points1024: " + (check.bad == 0 ? "OK" : check.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
