/*
 * Runs three in-game self-tests as coroutines that each open with ErrStart, keep a local failure
 * tally and end with a summary Line and ErrStop. The loot-filter test rolls drops with the filter
 * off, hides one row, rolls again with it on and compares counts; a finally block puts back the
 * filter, the drop-rate setting and the spawned enemy. The chest test spawns a wood chest and a
 * world chest and calls Container's non-public Save and Load by reflection while it swaps the ZDO
 * owner. It then checks the saved record, the data revision, the claim rule and that a world chest
 * fills only once. The chest-take test builds an item with an old-format affix row, then runs ten
 * chest scenarios one after another that share a single ChestTakeRun.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    // t1148 - the loot filter: with Disable drop on, a hidden row is gone from the drops
    // and every other row keeps its count. Checked on a vanilla Greydwarf drop table and
    // on the mod's kill rewards.
    private static IEnumerator T1148Step(Player p)
    {
        // ErrStart opens the error capture that ErrStop closes and prints; both summary Lines come
        // after the finally block, so they print only when the steps get that far.
        ErrStart();
        // These starting values are what Restore writes back; rate0 is only written back when the
        // drop-rate entry exists.
        var noDrop0 = LootFilter.NoDrop;
        var rateEntry = LootSystem.DropRateEntry;
        var rate0 = rateEntry != null ? rateEntry.Value : 1f;
        // Both rolls run at a drop rate of 1, so the filter is the only setting that differs
        // between them.
        if (rateEntry != null) rateEntry.Value = 1f;
        // HideRow gets this list by ref; Restore walks it backwards, so if both sections hide the
        // same row, the group saved first is set last and wins.
        var restore = new List<(string, LootFilter.Group)>();
        var bad = 0;
        Character enemy = null;
        try
        {
            // Spawned 25 units in front of the player; Restore destroys it unless the spawn
            // returned null.
            enemy = RaMob("Greydwarf", p.transform.position + p.transform.forward * 25f, 100000f);
            yield return W(ArenaBumpsMax);
            // A failed spawn and a prefab without CharacterDrop both count as one problem, and the
            // test goes on to the kill rewards.
            var cd0 = enemy != null ? enemy.GetComponent<CharacterDrop>() : null;
            if (cd0 == null) { Line("  ! t1148 no Greydwarf drop table"); bad++; }
            else
            {
                // A player as the killer.
                var atk = new HitData();
                atk.SetAttacker(p);
                enemy.m_lastHit = atk;
                // Filter off: the counts to compare against. Resin is hidden if it drops,
                // otherwise the row that drops most.
                LootFilter.NoDrop = false;
                // Maps drop name to count; the summary text gives 3000 rolls with seed 1148, so
                // the filtered roll can be compared with this baseline.
                var vanilla = RollDrops(ref cd0);
                // If Resin never drops, the inner query yields null and ?? picks the highest count
                // instead; on a tie, the stable OrderByDescending keeps the first entry in
                // dictionary order.
                var rName = vanilla.Where(kv => kv.Key == "Resin").Select(kv => kv.Key).FirstOrDefault()
                            ?? vanilla.OrderByDescending(kv => kv.Value).First().Key;
                HideRow(rName, ref restore);
                // Filter on: every other count stays the same within noise (4 sigma), and
                // the hidden row is gone.
                LootFilter.NoDrop = true;
                var filtered = RollDrops(ref cd0);
                // The tolerance is max(3, 4 times the square root of the baseline count): a count
                // of 400 may move by 80, while a count of 0 may move by only 3.
                var everyOtherMoves = vanilla
                    .Where(kv => kv.Key != rName)
                    .All(kv => filtered.TryGetValue(kv.Key, out var c) && Mathf.Abs(c - kv.Value) <= Mathf.Max(3f, 4f * Mathf.Sqrt(kv.Value)));
                // The hidden row must be missing from the result altogether, not merely lower.
                var rGone = !filtered.ContainsKey(rName);
                if (!everyOtherMoves || !rGone) bad++;
                Line($"  t1148 vanilla Greydwarf, 3000 drop rolls with seed 1148: without the filter [{Counts(vanilla)}]; '{rName}' hidden + Disable drop [{Counts(filtered)}] " +
                     $"(expected every other count the same within noise, 4 sigma, {rName} 0): same {everyOtherMoves}, hidden gone {rGone}{(everyOtherMoves & rGone ? "" : "  ! FAIL")}");
                LootFilter.NoDrop = false;
            }
            // This also covers the branch with no drop table, so the kill-reward baseline below
            // always rolls with the filter off.
            LootFilter.NoDrop = false;
            // Kill rewards: with the filter on, the same roll, every other row exactly the
            // same count, and the hidden row gone.
            {
                // Item1 is compared key by key exactly, Item2 holds the kept reward counts, and
                // Item3 is the number of rewards rolled.
                var vanilla = RollKillRewards(ref p);
                if (vanilla.Item2.Count == 0) { Line("  ! t1148 PoV kill rewards: nothing dropped in 3000 rolls"); bad++; }
                else
                {
                    // Hides the most frequent kept reward, which is the row whose removal changes
                    // the counts most.
                    var rName = vanilla.Item2.OrderByDescending(kv => kv.Value).First().Key;
                    HideRow(rName, ref restore);
                    LootFilter.NoDrop = true;
                    var filtered = RollKillRewards(ref p);
                    // Unlike the Greydwarf check, equality here must be exact: the same roll
                    // count, and every Item1 key of the baseline present with the same value.
                    var okRoll = vanilla.Item3 == filtered.Item3
                                 && vanilla.Item1.All(kv => filtered.Item1.TryGetValue(kv.Key, out var c) && c == kv.Value);
                    var others  = vanilla.Item2.Where(kv => kv.Key != rName).All(kv => filtered.Item2.TryGetValue(kv.Key, out var c) && c == kv.Value);
                    var rGone   = !filtered.Item2.ContainsKey(rName);
                    if (!okRoll || !others || !rGone) bad++;
                    Line($"  t1148 PoV kill rewards, 3000 kills at level 60 with seed 1148: rewards rolled {vanilla.Item3} vs {filtered.Item3}; kept without the filter [{Counts(vanilla.Item2)}]; " +
                         $"'{rName}' hidden + Disable drop [{Counts(filtered.Item2)}] (expected the same roll, every other count exactly the same, {rName} 0): " +
                         $"same roll {okRoll}, others same {others}, hidden gone {rGone}{(okRoll & others & rGone ? "" : "  ! FAIL")}");
                }
            }
        }
        finally { Restore(); }
        // bad counts failed sections, not rows, so it is at most 2: one for the Greydwarf table
        // and one for the kill rewards.
        Line("  t1148 loot filter keeps other drop chances: " + (bad == 0 ? "OK" : $"{bad} problem(s)"));
        Line("  errors: " + ErrStop());

        // A local function, so it reads the saved settings and the restore list directly and runs
        // from the finally block even when a step throws.
        void Restore()
        {
            LootFilter.NoDrop = noDrop0;
            for (var i = restore.Count - 1; i >= 0; i--) LootFilter.Set(restore[i].Item1, restore[i].Item2);
            if (rateEntry != null) rateEntry.Value = rate0;
            if (enemy != null) ZNetScene.instance.Destroy(enemy.gameObject);
        }
    }

    // t1157 - a chest must not duplicate items. Checked in one client: (1) a take from an
    // owned chest is in its saved record after a reload; (2) a Save by a non-owner is
    // refused and leaves the record as it was; (3) the claim rule for a chest someone else
    // owns; (4) an unsaved world chest is filled on its first open only.
    private static IEnumerator T1157Step(Player p)
    {
        ErrStart();
        var bad = 0;
        var made = new List<GameObject>();
        // Save and Load are not public, so they are looked up by name and later invoked with no
        // arguments.
        var save = AccessTools.Method(typeof(Container), "Save");
        var load = AccessTools.Method(typeof(Container), "Load");
        try
        {
            // (1)+(2): a wood chest with items, one taken, then a second (now stale) Save by a
            // fake non-owner on the same ZDO.
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"),
                p.transform.position + Fw(p) * 2f, Quaternion.identity);
            // Every spawned object goes into made, so that Restore can destroy it even if a later
            // step throws.
            made.Add(go);
            yield return W(0.5f);
            var c = go.GetComponent<Container>();
            var cInv = c.GetInventory(); var bag = p.GetInventory();
            cInv.AddItem("Wood", 20, 1, 0, 0L, "", false, false);
            cInv.AddItem("Resin", 10, 1, 0, 0L, "", false, false);
            // wood0 is a baseline, so the check measures the difference whatever the bag already
            // held.
            var wood0 = CountOf(bag, "Wood");
            var got = cInv.GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Wood");
            // Moves the whole 20-Wood stack, which is why the check expects 0 in the chest and +20
            // in the bag.
            bag.MoveItemToThis(cInv, got);
            // A ZDO value is written and m_inUse cleared before Load runs; the check then needs
            // the record to show 0 Wood, so the take must already have been saved.
            c.m_nview.GetZDO().Set("pt.t1157.bump", 1);
            Traverse.Create(c).Field("m_inUse").SetValue(false);
            // The returned bool is only printed; it is not part of the pass test.
            var hasChest = (bool)load.Invoke(c, null);
            Expect("take from an owned chest, then the chest reloads",
                CountOf(cInv, "Wood") == 0 && CountOf(bag, "Wood") == wood0 + 20 && SavedCount(c, "Wood") == 0,
                $"chest wood {CountOf(cInv, "Wood")}, saved in its record {SavedCount(c, "Wood")}, bag +{CountOf(bag, "Wood") - wood0}, reloaded {hasChest} (expected 0, 0, +20)",
                ref bad);
            // Takes the 20 Wood back out, so the bag returns to its baseline before the next
            // steps.
            bag.RemoveItem("$item_wood", 20, -1, true);

            // A non-owner's Save is refused, and the record is left as it was.
            var fakeOwner = ZDOMan.GetSessionID() + 777L; // not us
            var nv = c.m_nview; var z = nv.GetZDO();
            z.SetOwner(fakeOwner);
            // A refused Save must leave both the saved Resin count and the data revision at these
            // values.
            var resin0Rec = SavedCount(c, "Resin"); var rev0 = z.DataRevision;
            var resin = cInv.GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Resin");
            cInv.RemoveItem(resin); // only the in-memory inventory changes
            save.Invoke(c, null);   // refused: this peer does not own the chest
            Expect("Save by a non-owner is refused",
                SavedCount(c, "Resin") == resin0Rec && z.DataRevision == rev0,
                $"resin in the record {resin0Rec} -> {SavedCount(c, "Resin")}, revision {rev0} -> {z.DataRevision} (expected unchanged)",
                ref bad);
            // The chest is ours again before Load, so the Resin that was removed only in memory
            // comes back from the record.
            z.SetOwner(ZDOMan.GetSessionID());
            load.Invoke(c, null); // restore the saved content

            // (3): a chest owned by someone else may not be claimed while it is in use, and
            // may be once it is idle.
            var farOwner = ZDOMan.GetSessionID() + 777L;
            z.SetOwner(farOwner);
            z.Set(ZDOVars.s_inUse, 1);
            // MayClaim must be false while s_inUse is 1 and true once it is 0; the check uses & so
            // both results are evaluated.
            var claimWhileUsed = Conveniences.MayClaim(c);
            z.Set(ZDOVars.s_inUse, 0);
            var claimWhileIdle = Conveniences.MayClaim(c);
            Expect("claim rule for a chest owned far away",
                !claimWhileUsed & claimWhileIdle,
                $"open by its owner: may claim {claimWhileUsed}; closed, only me near: {claimWhileIdle} (expected False, True)", ref bad);
            z.SetOwner(ZDOMan.GetSessionID());

            // (4) an unsaved world chest: the first open fills it, later opens add nothing.
            var go2 = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("TreasureChest_blackforest"),
                p.transform.position + Fw(p) * 3f + p.transform.right * 2f, Quaternion.identity);
            made.Add(go2);
            yield return W(0.8f);
            var wc = go2.GetComponent<Container>();
            // n0 sums the stack sizes before any FirstLook; the check needs no growth from n0 to
            // n1, only that n2 equals n1.
            var n0 = wc.GetInventory().GetAllItems().Sum(i => i.m_stack);
            WorldChests.FirstLook(wc);
            yield return W(0.2f);
            var n1 = wc.GetInventory().GetAllItems().Sum(i => i.m_stack);
            // Two more FirstLook calls and a ChestMore call make the three later opens; none of
            // them may add items.
            WorldChests.FirstLook(wc); WorldChests.FirstLook(wc);
            CraftAttributes.ChestMore(wc);
            yield return W(0.2f);
            var n2 = wc.GetInventory().GetAllItems().Sum(i => i.m_stack);
            Expect("world chest first open fills once", WorldChests.IsWorld(wc) && n2 == n1,
                $"world {WorldChests.IsWorld(wc)}, items {n0} -> first open {n1} -> after 3 more opens {n2} (expected the same after the first)",
                ref bad);

            // The only non-owner Save in this test is the refused one above, hence the expected 1.
            Line($"  t1157 refused non-owner saves this run: {ContainerOwnership.Refused} (expected 1)");
            Line("  t1157 not covered here: two real players at one chest (needs two clients); the claim rule above is what serializes them");
            go = null; go2 = null; wc = null;
        }
        finally { Restore(); }

        Line("  t1157 chest duplication: " + (bad == 0 ? "OK" : $"{bad} problem(s)"));
        Line("  errors: " + ErrStop());

        void Restore()
        {
            // ZNetScene destroys each spawned chest; entries that Unity already destroyed compare
            // equal to null and are skipped.
            foreach (var o in made)
                if (o != null) ZNetScene.instance.Destroy(o);
        }
    }

    // t1157b - chest takes in one client: with an old affix row in the bag, across loot world
    // levels, onto a full stack, a split, take all, stack all and takes into a (nearly) full bag.
    private static IEnumerator T1157bStep(Player p)
    {
        ErrStart();
        // One run object carries the player, the failure count, the spawned objects, the reflected
        // Save and Load and the bag for every scenario's setup and check.
        var run = new ChestTakeRun
        {
            p = p,
            bad = 0,
            made = new List<GameObject>(),
            save = AccessTools.Method(typeof(Container), "Save"),
            load = AccessTools.Method(typeof(Container), "Load"),
            bag = p.GetInventory(),
        };
        // An old affix row: version 1 with two stats, one of which is no longer known.
        run.stale = MakeItem("SwordIron", 1, 0);
        {
            // Layout: head version, stat count, then per stat a string key followed by an int, a
            // float, two ints, a float and three ints.
            using var ms = new System.IO.MemoryStream();
            using (var bw = new System.IO.BinaryWriter(ms, System.Text.Encoding.UTF8))
            {
                bw.Write(1);   // head version
                bw.Write(2);   // two stats
                bw.Write("smith.damage"); bw.Write(99999); bw.Write(.1f); bw.Write(0); bw.Write(0); bw.Write(0f); bw.Write(0); bw.Write(0); bw.Write(0);
                bw.Write("tanner.weight"); bw.Write(725); bw.Write(-.1f); bw.Write(0); bw.Write(0); bw.Write(0f); bw.Write(0); bw.Write(0); bw.Write(0);
                // Flushing before ToArray makes sure all the bytes written so far are in the
                // stream.
                bw.Flush();
                // Stored as Base64 under the affix key, which is where the Decode call below reads
                // it back.
                run.stale.m_customData["PathOfSelnotix.ItemAffixes.v1"] = Convert.ToBase64String(ms.ToArray());
            }
        }
        // Decode must return 1 of the 2 rows written, the unknown stat being skipped.
        var staleRows0 = ItemAffixCodec.Decode(run.stale.m_customData["PathOfSelnotix.ItemAffixes.v1"]).Count;
        // gwEx stays AgNone unless GetWeight throws, in which case it holds the exception's type
        // name and gw stays 0.
        var gwEx = AgNone; float gw = 0;
        try { gw = run.stale.GetWeight(-1); } catch (Exception ex) { gwEx = ex.GetType().Name; }
        run.Check("old affix row with a removed stat", staleRows0 == 1 && gwEx == AgNone,
            $"rows read {staleRows0} of 2 (the unknown one skipped), GetWeight {gw:0.##}, exception {gwEx} (expected 1, none)");

        // Each scenario takes a chest prefab, a label, a setup and a check, and is yielded so it
        // ends before the next one starts.
        yield return run.Scenario("piece_chest_wood", "click take with an old-affix item in the bag", run.StaleInBagSetup, run.StaleInBagCheck);
        yield return run.Scenario("piece_chest_wood", "click take of the old-affix item itself", run.StaleItselfSetup, run.StaleItselfCheck);
        yield return run.Scenario("TreasureChest_blackforest", "click take, loot world level 0 onto a bag stack of level 1", run.LevelZeroOntoOneSetup, run.LevelZeroOntoOneCheck);
        yield return run.Scenario("piece_chest_wood", "drag onto a same-name stack of another world level", run.OtherLevelDragSetup, run.OtherLevelDragCheck);
        yield return run.Scenario("piece_chest_wood", "drag onto a full stack", run.FullStackDragSetup, run.FullStackDragCheck);
        // The setup puts a 40-stack of Resin into the given inventory; SplitCheck then checks the
        // 7-of-40 split.
        yield return run.Scenario("piece_chest_wood", "split: 7 of 40 into an empty cell",
            (c, inv) => { inv.AddItem(MakeItem("Resin", 40, 0)); }, run.SplitCheck);
        yield return run.Scenario("TreasureChest_blackforest", "take all, mixed loot", run.MixedLootSetup, run.MixedLootCheck);
        yield return run.Scenario("piece_chest_wood", "stack all from the chest into the bag", run.StackAllSetup, run.StackAllCheck);
        yield return run.Scenario("piece_chest_wood", "nearly full bag, take more than fits", run.NearlyFullBagSetup, run.NearlyFullBagCheck);
        yield return run.Scenario("piece_chest_wood", "full bag, take and take all", run.FullBagSetup, run.FullBagCheck);

        // Cleanup runs only after the last scenario; the chests, then the player's state, then
        // every bag item are removed.
        foreach (var o in run.made)
            if (o != null) ZNetScene.instance.Destroy(o);
        Clear(run.p);
        // ToList copies the items first, so removing them does not change the list being
        // enumerated.
        foreach (var item in run.bag.GetAllItems().ToList())
            run.bag.RemoveItem(item);
        Line("  t1157b single-player chest takes: " + (run.bad == 0 ? "OK" : $"{run.bad} problem(s)"));
        Line("  errors: " + ErrStop());
    }

    // The state the t1157b scenarios share.
    private sealed partial class ChestTakeRun
    {
        /// <summary>
        /// The player whose inventory the scenarios take into.
        /// </summary>
        public Player p;
        /// <summary>
        /// The failure count that Check raises and the final summary reports.
        /// </summary>
        public int bad;
        /// <summary>
        /// Spawned chests, all destroyed at the end of the test.
        /// </summary>
        public List<GameObject> made;
        /// <summary>
        /// Container's non-public Save, invoked by reflection.
        /// </summary>
        public MethodInfo save;
        public MethodInfo load;
        /// <summary>
        /// The player's inventory, read by the checks and emptied at the end.
        /// </summary>
        public Inventory bag;
        /// <summary>
        /// The item carrying the old affix row, with one known stat and one unknown.
        /// </summary>
        public ItemDrop.ItemData stale;
    }
}
