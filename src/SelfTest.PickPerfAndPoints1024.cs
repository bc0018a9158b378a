/*
 * Two coroutine self checks for the skill tree. Each yields between stages so the game keeps
 * running, and each writes its findings through Line. PickPerfStep installs dev affixes and spawns
 * pickables around the player. It then times each Interact and the frames after it, 120 pickup xp
 * grants, four reward popups, craft availability reads and every handler on the progress and craft
 * Changed events, and clears the affixes at the end. Points1024Step snapshots the player's custom
 * data and settle state, then drives world-key restore and budget-trim scenarios while counting
 * failed expectations. It puts the snapshot back before reporting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree;

/// <summary>
/// In-game self checks: each step exercises a part of the tree and writes its findings as lines.
/// </summary>
public static partial class SelfTest
{
    // A stack of pickables at the player: each interact is timed, and so are the frames after every one.
    private static IEnumerator PickPerfStep(Player p)
    {
        // Clearing first leaves only these two affixes active, and DevAffixesChanged comes after
        // both adds so the tree sees them together. The realtime wait ignores the game's time
        // scale.
        Progress.DevAffixes.Clear();
        Progress.DevAffixes.Add(new Mod(Stat.ExtraChance, 0.8f) { Overs = [Subject.Forage] });
        Progress.DevAffixes.Add(new Mod(Stat.ExtraChance, 0.5f) { Overs = [Subject.Pickup] });
        Progress.DevAffixesChanged();
        yield return new WaitForSecondsRealtime(0.5f);
        List<Pickable> stack = [];
        // Five prefabs times six copies gives up to 30 pickables. A missing prefab is logged and
        // skipped.
        foreach (string prefab in new[] { "RaspberryBush", "BlueberryBush", "Pickable_Mushroom", "Pickable_Branch", "Pickable_Stone" })
        {
            GameObject source = ZNetScene.instance.GetPrefab(prefab);
            if (source == null) { Line($"  no prefab {prefab}"); continue; }
            for (int i = 0; i < 6; i++)
            {
                // Each copy stands 2.5 units from the player, and its yaw steps by GbClear for
                // every copy already in the stack.
                Pickable? pickable = Object.Instantiate(source, p.transform.position + Quaternion.Euler(0f, stack.Count * GbClear, 0f) * Vector3.forward * 2.5f, Quaternion.identity).GetComponent<Pickable>();
                if (pickable != null) stack.Add(pickable);
            }
        }
        yield return new WaitForSeconds(2f);
        // Warm-up (the first call builds the list and the hash set; it is not the tree's cost) and a look at the prefab,
        // which does not take the Start/Awake path without a spawn.
        Stopwatch warm = Stopwatch.StartNew();
        // tWild is read before the wood count runs, so the wood time is the total elapsed minus
        // tWild.
        int wildN = ForageItems.WildFood.Count();
        long tWild = warm.ElapsedMilliseconds;
        int woodN = WoodItems.All.Count();
        Line($"  warm-up: wild food {wildN} in {tWild} ms, wood {woodN} in {warm.ElapsedMilliseconds - tWild} ms");

        int pickables = 0;
        // Counts the registered prefabs that carry a Pickable, skipping null entries.
        foreach (var go in ZNetScene.instance.m_prefabs) if (go != null && go.GetComponent<Pickable>() != null) pickables++;
        GameObject? rasp = ZNetScene.instance.GetPrefab("RaspberryBush");
        var p0 = rasp != null ? rasp.GetComponent<Pickable>() : null;
        // Unity's implicit bool on m_itemPrefab tests for a live object. When the bush or its item
        // prefab is absent, item0 is null and the line prints blanks for item, type and food.
        ItemDrop.ItemData.SharedData? item0 = p0?.m_itemPrefab ? p0.m_itemPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
        Line($"  pickables in prefabs {pickables}; raspberry bush in prefabs {ZNetScene.instance.m_prefabs.Contains(rasp)}, item {p0?.m_itemPrefab?.name}, type {item0?.m_itemType}, food {item0?.m_food}");

        bool deep = false;
        // PerfDeep is started only when deep is set; otherwise warp stays 0.
        int warp = deep ? PerfDeep.Start() : 0;
        yield return new WaitForSeconds(1f);
        var swp = new Stopwatch();
        double worst = 0, total = 0, worstFrame = 0;
        string worstName = "";
        var each = new List<string>();
        foreach (Pickable? it in stack)
        {
            if (it == null) continue;
            string nm = it.name.Replace("(Clone)", "");
            swp.Restart();
            // Only the Interact call sits inside the stopwatch; the frames that follow are
            // measured separately.
            it.Interact(p, false, false);
            swp.Stop();
            double ms = swp.Elapsed.TotalMilliseconds;
            total += ms;
            if (ms > worst) { worst = ms; worstName = nm; }
            // The cost a pick draws on the next frame is the main thread's stall, what the tree adds to it: how slow
            // the first update after the method is, while Interact itself stays cheap.
            double worstUpdate = 0;
            // Waits out four frames after each pick and keeps the largest unscaled delta in
            // milliseconds. For example, deltas of 16, 40, 17 and 16 ms record 40.
            for (int j = 0; j < 4; j++) { yield return null; worstUpdate = Math.Max(worstUpdate, Time.unscaledDeltaTime * 1000); }
            worstFrame = Math.Max(worstFrame, worstUpdate);
            each.Add($"{nm} {ms:0.0}/{worstUpdate:0}");
        }
        // Math.Max keeps the average from dividing by zero when no pickable was spawned.
        Line($"  picks {stack.Count}: interact avg {total / Math.Max(1, stack.Count):0.00} ms, worst {worst:0.00} ms ({worstName}); worst frame after a pick {worstFrame:0.0} ms; wrapped {warp}");
        // The tree's subscriber is one Progress.Changed, after the pick's AddXp: the cost is a skill up notification.
        Stopwatch sw2 = new(); List<string> spikes = [];
        double xpWorst = 0;
        for (int i = 0; i < 120; i++)
        {
            sw2.Restart();
            // Each AddXp call is timed alone. Every tenth iteration yields a frame, so the 120
            // calls span 12 frames. A call over 5 ms is logged with its index, for example
            // "37:6.2".
            Progress.Current?.AddXp(Plugin.PickXp.Value, null, false, null, true, "сбор");
            sw2.Stop();
            double ms = sw2.Elapsed.TotalMilliseconds;
            xpWorst += ms;
            if (ms > 5) spikes.Add($"{i}:{ms:0.0}");
            if (i % 10 == 9) yield return null;
        }
        // Each screen notification is timed on its own.
        for (int i = 0; i < 4; i++)
        {
            sw2.Restart();
            // Each popup is timed on its own, then a half-second wait separates it from the next.
            RewardNotification.Show(p, $"test {i}", RewardKind.Level, 0);
            sw2.Stop();
            Line($"  reward notification #{i}: {sw2.Elapsed.TotalMilliseconds:0.0} ms");
            yield return new WaitForSeconds(0.5f);
        }
        CraftProgress craft = Progress.Current.Craft;
        // The twenty reads are timed together, so the printed figure is their total, not a
        // per-read cost.
        sw2.Restart(); for (int i = 0; i < 20; i++) _ = craft.Available; sw2.Stop();
        Line($"  craft Available x20: {sw2.Elapsed.TotalMilliseconds:0.0} ms");
        // Who hangs on the Changed of every track: reflection finds the backing delegate, the invocation list splits it by handler.
        object[] tracks = [Progress.Current, Progress.Current.Craft];
        for (int ti = 0; ti < tracks.Length; ti++)
        {
            object track = tracks[ti];
            // A field-like event keeps its delegate in an instance field of the same name, so the
            // lookup includes non-public fields.
            System.Reflection.FieldInfo? field = track.GetType().GetField("Changed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            // A missing field or a null value, meaning no subscribers, is reported as none.
            if (field?.GetValue(track) is not Delegate backing) { Line($"  {track.GetType().Name}.Changed: none"); continue; }
            Delegate[] handlers = backing.GetInvocationList();
            for (int i = 0; i < handlers.Length; i++)
            {
                Delegate h = handlers[i];
                double worstH = 0;
                // Each handler is invoked on its own with no arguments, 30 times, keeping the
                // worst run. A frame is yielded after every fifth call.
                for (int r = 0; r < 30; r++) { sw2.Restart(); h.DynamicInvoke(); sw2.Stop(); worstH = Math.Max(worstH, sw2.Elapsed.TotalMilliseconds); if (r % 5 == 4) yield return null; }
                Line($"  {track.GetType().Name}.Changed -> {h.Method.DeclaringType?.FullName}.{h.Method.Name}: worst {worstH:0.0} ms of 30");
            }
        }
        Line($"  pick xp x120: avg {xpWorst / 120:0.000} ms, spikes >5 ms: {string.Join(AgComma, spikes.ToArray())}");
        Line($"  each (interact ms / worst frame ms): {string.Join(AgComma, each.ToArray())}");

        // When deep is set, the first 14 report entries are printed line by line before profiling
        // stops.
        if (deep) { foreach (string line in PerfDeep.Report(14).Split('\n')) Line($"  {line}"); PerfDeep.Stop(); }

        // Removes the test affixes so later steps run without them.
        Progress.DevAffixes.Clear(); Progress.DevAffixesChanged();
        // Removes the spawned pickables that are still in the world.
        foreach (Pickable? it in stack) if (it != null) ZNetScene.instance.Destroy(it.gameObject);
    }

    // 1024-point regressions: the character copy restored after the world's, the world's values put back first, budget trims only
    // when synced, and a migrating read never trimming.
    private static IEnumerator Points1024Step(Player p)
    {
        // Expect counts and logs each failed check; the final line prints OK only when bad is 0.
        int bad = 0; void Expect(bool ok, string what) { if (!ok) { bad++; Line($"  BAD: {what}"); } }
        // ErrStart is paired with ErrStop, including on the early exit when there is no progress.
        ErrStart();

        Progress? pr = Progress.Current;
        if (pr == null) { Expect(false, "no progress"); Line($"  points1024: {bad} problem(s)"); Line("  errors: " + ErrStop()); yield break; }
        // The custom data, settle time and migration player are saved here so the step can put
        // them all back at the end.
        var snap = new Dictionary<string, string>(p.m_customData);
        float settleWas = Progress.SettleAt;
        Player? migrationWas = Progress.TestMigratingFor;

        // 1) A drained monolith is put back after the world's values -> the kill count climbs again.
        WorldKeys.Set("pov_mono_drained_77777_-77777");
        yield return null;
        // The yielded frame lets the new key reach the character copy. The count is expected to
        // survive forgetting the world key and to equal the original after Restore. For example,
        // 5, 5, then 5 again, with back at least 1.
        bool seen = WorldKeys.Remembered(p).Contains("pov_mono_drained_77777_-77777");
        int alive = Monoliths.Count(p);
        WorldKeys.TestForget("pov_mono_drained_77777_-77777");
        int lost = Monoliths.Count(p);
        int back = WorldKeys.Restore(p);
        int restored = Monoliths.Count(p);
        Expect(seen && lost == alive && back >= 1 && restored == alive, $"drained monolith in the character copy {seen}; count {alive} -> lost by the world {lost} -> restored ({back}) {restored} (expected True, {alive}, >=1, {alive})");
        // Removes the test key so the monolith count returns to normal.
        WorldKeys.Remove("pov_mono_drained_77777_-77777");
        yield return null;

        // 2) The character's rune points only after the copy is given back.
        Expect(Runestones.Ready == WorldKeys.Restored(p) || !Runestones.Ready, $"craft rune points ready {Runestones.Ready} only after the copy is given back {WorldKeys.Restored(p)}");

        // 3) Three nodes are written over the budget: after the settle window they are cut (synced), inside the window nothing is lost.
        int spareBonus = pr.BonusPoints - (pr.TotalPoints - pr.SpentPoints);
        // The three extra bonus points pay for the three allocations below.
        pr.BonusPoints += 3; pr.AfterChange();
        var spared = new List<string>();
        for (int i = 0; i < 3; i++)
        {
            // Takes the first unallocated node that can be allocated, skipping single-stat small
            // nodes for which CapSmall1Left holds. The loop stops early if none is left or
            // Allocate fails.
            var free = Tree.Nodes.Keys.FirstOrDefault(n => !pr.Allocated.Contains(n) && pr.CanAllocate(n) && !(Tree.Nodes[n].Size == NodeSize.Small && Tree.Nodes[n].Mods.Count == 1 && Progress.CapSmall1Left(pr, Tree.Nodes[n].Mods[0].Key, 1)));
            if (free == null || !pr.Allocate(free)) break;
            spared.Add(free);
        }
        pr.WriteTo();
        // The stored bonus is overwritten after WriteTo, so the saved record holds more allocated
        // nodes than its bonus covers.
        p.m_customData["pt.bonus"] = spareBonus.ToString();
        // The regression writes the world's balance-off mark itself.
        Progress.TestStoreMark(p, true);
        // The save reads land inside the 20 s settle window at startup; that window is what spares migration.
        Progress.SettleAt = 0;
        // Forget drops the cached progress so that Get reads back the custom data just written.
        Progress.Forget(p);
        Progress pi = Progress.Get(p);
        int spared1 = spared.Count(pi.Allocated.Contains);
        Expect(spared.Count == 3 && spared1 == 3 && pi.SpentPoints > pi.TotalPoints, $"read with {spared.Count} nodes over budget: kept {spared1}, spent {pi.SpentPoints} > earned {pi.TotalPoints} (expected 3, 3, True)");
        Expect(Progress.SettleAt > Time.time + 15f, $"reading the character arms the settle window: {Progress.SettleAt - Time.time:0.#} s ahead (expected ~20)");
        // Inside the window just armed by the read, the trim must cut nothing.
        int cut1 = pi.TrimToBudget();
        Expect(cut1 == 0 && spared.All(pi.Allocated.Contains), $"inside the window TrimToBudget cut {cut1} (expected 0)");

        // 4) After the window, with synced keys, the copy restored and the host config known, TrimToBudget removes the over-budget points.
        Progress.SettleAt = 0;
        bool syncedNow = WorldKeys.Synced && WorldKeys.Restored(p) && ConfigSync.HostConfigKnown;
        int cut2 = pi.TrimToBudget();
        Expect(!syncedNow || cut2 == 3, $"after the window (keys synced {WorldKeys.Synced}, copy restored {WorldKeys.Restored(p)}, host config {ConfigSync.HostConfigKnown}) cut {cut2} (expected 3)");
        // The trim count is reset: the continue flow reads budget-trimmed straight after this step on the same load.
        pi.TrimmedByBudget = 0;

        // Clearing before copying back also removes keys that the step added. Forget followed by
        // Get reloads progress from the restored data.
        p.m_customData.Clear();
        foreach (KeyValuePair<string, string> kv in snap) p.m_customData[kv.Key] = kv.Value;
        Progress.Forget(p); Progress.Get(p);
        Progress.SettleAt = settleWas;
        Progress.TestMigratingFor = migrationWas;

        Line($"  points1024: {(bad == 0 ? "OK" : bad + " problem(s)")}");
        Line("  errors: " + ErrStop());
    }

}
