/*
 * Two coroutines drive a live in-game check of the skill tree, write one OK or FAIL line per
 * check, and undo their changes before they finish. Remaining534Step copies the player's custom
 * data, uniques and allocation settings, then runs four stages in order: main-tree buying and
 * refunding, the craft mastery options, and a monolith victory payout staged by writing private
 * MonolithGuards state through reflection. Its finally block restores the copies and reloads
 * Progress from them. RenewWakes places a monolith, sets its corruption, renews it and polls until
 * guards appear, reports each result through a callback, and then destroys what it spawned.
 */
namespace PassiveTree;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

public static partial class SelfTest
{
    // Tree point purchase/refund, craft mastery options and a real monolith victory payout.
    private static IEnumerator Remaining534Step(Player p)
    {
        // Paired with the ErrStop call at the end, whose result is printed as the errors line.
        ErrStart();
        var bad = 0;
        Progress pr = null;

        // Each failure raises bad, so the closing summary can give the number of problems while
        // every check still prints its own line.
        void Check(bool good, string name)
        {
            if (!good) bad++;
            Line((good ? "  OK   " : "  FAIL ") + name);
        }

        yield return W(10f);
        // The argument is replaced by the current local player after the ten-second wait; with no
        // player the run stops before changing anything.
        p = Player.m_localPlayer;
        if (p == null)
        {
            Line("  remaining534: no local player after spawn");
            yield break;
        }

        Clear(p);
        Rows(Array.Empty<Mod>());
        p.SetGodMode(true);
        SetupWizard.CloseForTest();
        pr = Progress.Current;
        // Copies rather than references, because the test writes straight into m_customData and
        // m_uniques and the finally block rebuilds both from these.
        var savedData = new Dictionary<string, string>(p.m_customData);
        var savedUniques = new HashSet<string>(p.m_uniques);
        var respecFree = Plugin.RespecFree.Value;
        var freeAllocation = Progress.FreeAllocation;
        var craft = pr.Craft;
        // Declared outside the try so the finally block can destroy the monolith even when a later
        // stage throws.
        GameObject stone = null;
        try
        {
            // 1. Main tree purchases and refunds
            Plugin.RespecFree.Value = true;
            Progress.FreeAllocation = false;
            pr.ResetTreeFree();
            pr.Level = 40;
            pr.BonusPoints = 10;
            // GetRawConstantValue only works on a const field, so SaveKey must stay a constant for
            // this reflection to succeed; the first path's key is stored under it before
            // AfterChange.
            var saveKey = (string)AccessTools.Field(typeof(TreePaths), "SaveKey").GetRawConstantValue();
            p.m_customData[saveKey] = TreePaths.All[0].Key;
            pr.AfterChange();
            var bought = new List<string>();
            // Up to ten greedy purchases: each round takes the first node CanAllocate accepts, so
            // nodes unlocked by the last purchase become candidates next round; a round that finds
            // none ends the loop.
            for (int i = 0; i < 10; i++)
            {
                var node = Tree.Nodes.Values.FirstOrDefault(n => pr.CanAllocate(n.Id));
                if (node == null) break;
                if (pr.Allocate(node.Id)) bought.Add(node.Id);
            }
            Check(bought.Count >= 3, "t1865 real main-tree purchases available: " + bought.Count);
            if (bought.Count > 0)
            {
                var total = pr.TotalPoints;
                var available = pr.AvailablePoints;
                var spent = pr.SpentPoints;
                // The newest bought node that can still be removed is refunded; with total 50,
                // available 40 and spent 10 the check expects 50, 41 and 9.
                var last = bought.LastOrDefault(pr.CanDeallocate);
                var refunded = last != null && pr.Deallocate(last);
                Check(refunded && pr.TotalPoints == total && pr.AvailablePoints == available + 1
                      && pr.SpentPoints == spent - 1,
                    "t1865 single main-tree refund returns exactly one point: " + available + " -> "
                    + pr.AvailablePoints);
                TreeWindow.Ensure();
                TreeWindow.Instance.ToggleTree(false);
                yield return W(0.5f);

                // 2. Refund through the real tree window
                var window = TreeWindow.Instance;
                // Chosen again because the earlier refund already removed one bought node.
                last = bought.LastOrDefault(id => pr.Allocated.Contains(id) && pr.CanDeallocate(id));
                available = pr.AvailablePoints;
                if (last != null)
                {
                    window.ToggleRefund(Tree.Nodes[last]);
                    // ApplyPending is private, so it is invoked by reflection to commit the marked
                    // refund the way the window would.
                    AccessTools.Method(typeof(TreeWindow), "ApplyPending").Invoke(window, null);
                }
                Check(last != null && !pr.Allocated.Contains(last) && pr.AvailablePoints == available + 1,
                    "t1865 real UI mark/apply returns one main-tree point");
                if (TreeWindow.IsOpen) window.Toggle();
                // Everything except root is refunded in one DeallocateSet call, so spent must drop
                // to zero and available must rise by the count.
                var rest = pr.Allocated.Where(id => id != "root").ToList();
                available = pr.AvailablePoints;
                var count = rest.Count;
                var batch = pr.DeallocateSet(rest);
                Check(batch && pr.AvailablePoints == available + count && pr.TotalPoints == total
                      && pr.SpentPoints == 0,
                    "t1865 batch main-tree refund returns all purchased points: " + count);
                Check(p.m_customData.ContainsKey("pt.level") && pr.AvailablePoints == pr.TotalPoints,
                    "t1865 available main points agree with total after save");
            }

            // 3. Craft mastery options
            if (!CraftTree.Loaded) CraftTree.Load();
            // Looked up with the indexer, so a missing id throws instead of failing the check.
            var mastery = CraftTree.SearchNodes["own1221"];
            Check(mastery.Options.Count == 3 && mastery.Options.All(o => !o.Broken && CraftMasteries.Works(o)),
                "t1862 all three native rune mastery options work");
            craft.Taken.Clear();
            craft.Choice.Clear();
            var from = new Dictionary<string, string>();
            var queue = new Queue<string>();
            // Breadth-first search from every root over the undirected Links; from records each
            // node's predecessor, with null for roots, so the walk back below stops at a root.
            foreach (var root in CraftTree.Nodes.Values.Where(n => n.Size == NodeSize.Root))
            {
                queue.Enqueue(root.Id);
                from[root.Id] = null;
            }
            while (queue.Count > 0 && !from.ContainsKey(mastery.Id))
            {
                var id = queue.Dequeue();
                // Mastery nodes are never expanded, so the path found cannot run through another
                // mastery.
                if (CraftTree.Nodes[id].Size == NodeSize.Mastery) continue;
                foreach (var link in CraftTree.Links)
                {
                    var other = link.Key == id ? link.Value : link.Value == id ? link.Key : null;
                    if (other != null && !from.ContainsKey(other))
                    {
                        from[other] = id;
                        queue.Enqueue(other);
                    }
                }
            }
            // Walks predecessors from the mastery back to its root and takes every node on the way
            // except default-size and Entry nodes.
            for (var id = mastery.Id; id != null; id = from[id])
                if (CraftTree.Nodes[id].Size != default(NodeSize) && !CraftTree.Nodes[id].Entry)
                    craft.Taken.Add(id);

            for (int option = 0; option < mastery.Options.Count; option++)
            {
                // Choice is cleared and the level reset each round so every option is measured
                // from the same baseline. Option 0 must add LumClipMax to Azurite divine chance,
                // and the others must add 0.1 to their stat; was 0.2 and now 0.3 passes.
                craft.Choice.Clear();
                craft.SetLevel(50);
                craft.Taken.Add(mastery.Id);
                var before = new StatSet();
                craft.AddStats(before, new HashSet<string>());
                float was = option == 0
                    ? before.Get(Stat.DivineChance, Subjects.Of(new[] { Subject.Azurite }))
                    : before.Get(option == 1 ? Stat.AffixTierUpChance : Stat.AffixMaxRollChance);
                var boughtOption = craft.BuyOption(mastery.Id, option);
                var after = new StatSet();
                craft.AddStats(after, new HashSet<string>());
                float now = option == 0
                    ? after.Get(Stat.DivineChance, Subjects.Of(new[] { Subject.Azurite }))
                    : after.Get(option == 1 ? Stat.AffixTierUpChance : Stat.AffixMaxRollChance);
                Check(boughtOption && Mathf.Abs(now - was - (option == 0 ? LumClipMax : 0.1f)) < 0.0001f,
                    "t1862 purchase applies " + mastery.Options[option].Name + " exactly once: " + now);
                // A save and load round trip; ChoiceOf must then return the option index that was
                // just bought.
                craft.SaveNow();
                craft.Load();
                Check(craft.ChoiceOf(mastery.Id) == option,
                    "t1862 stable option survives character save/reload: " + mastery.Options[option].Id);
            }

            // 4. Monolith victory and drain
            var wakeKeys = p.m_customData.Keys
                .Where(k => k.StartsWith("pt.wk.") || k.StartsWith("pt.wkn.")).ToArray();
            foreach (var key in wakeKeys) p.m_customData.Remove(key);
            p.m_uniques.RemoveWhere(k => k.StartsWith("pt.mono."));
            WorldKeys.TestPutCopy(p, WorldKeys.HereForTest, new string[0], null);
            yield return W(ArenaBumpsMax);

            stone = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneMonolith"),
                p.transform.position + p.transform.forward * 8f, Quaternion.identity);
            yield return W(0.4f);

            var monolith = stone.GetComponent<RuneMonolith>();
            var stonePos = monolith.transform.position;
            // The private participant set gets the player's id and id+1; id+2 stays out and is
            // checked as a spectator.
            var who = (HashSet<long>)AccessTools.Field(typeof(MonolithGuards), "who").GetValue(null);
            who.Clear();
            who.Add(p.GetPlayerID());
            who.Add(p.GetPlayerID() + 1L);
            AccessTools.Field(typeof(MonolithGuards), "stone").SetValue(null, stonePos);
            AccessTools.Field(typeof(MonolithGuards), "live").SetValue(null, false);
            // Publish is called with outcome 2, which Read must report back as a victory, and live
            // is first set to false.
            AccessTools.Method(typeof(MonolithGuards), "Publish").Invoke(null, new object[] { 2, true });
            Check(MonolithGuards.Participant(stonePos, p.GetPlayerID())
                  && MonolithGuards.Participant(stonePos, p.GetPlayerID() + 1L)
                  && !MonolithGuards.Participant(stonePos, p.GetPlayerID() + 2L),
                "t1865 actual victory ZDO preserves both participants and excludes spectators");
            MonolithGuards.Read(stonePos, out int outcome, out float _, out int _, out int _, out int _);
            Check(outcome == 2 && MonolithGuards.Won(p, stonePos),
                "t1865 joined-player Read records personal victory and opens draining");
            // Taken before Drain so the wait can be followed by an exact comparison against one
            // PerStone award.
            var totalBefore = pr.TotalPoints;
            var perStone = Monoliths.PerStone;
            Check(Monoliths.Drain(p, stonePos), "t1865 actual monolith can be drained after received victory");
            yield return W(ArenaBumpsMax);

            Check(pr.TotalPoints == totalBefore + perStone,
                "t1865 personal monolith award increases total points exactly once: " + totalBefore + " -> "
                + pr.TotalPoints + ", per=" + perStone);
            // A second Drain must return false and leave the total unchanged.
            Check(!Monoliths.Drain(p, stonePos) && pr.TotalPoints == totalBefore + perStone,
                "t1865 duplicate drain cannot pay twice");
        }
        finally
        {
            if (stone != null) ZNetScene.instance.Destroy(stone);
            Plugin.RespecFree.Value = respecFree;
            Progress.FreeAllocation = freeAllocation;
            // Cleared first so keys added by the test do not survive, then refilled from the copy.
            p.m_customData.Clear();
            foreach (var kv in savedData) p.m_customData[kv.Key] = kv.Value;
            p.m_uniques.Clear();
            foreach (var unique in savedUniques) p.m_uniques.Add(unique);
            // Progress.Load is private; it re-reads state from the restored custom data before
            // AfterChange.
            AccessTools.Method(typeof(Progress), "Load").Invoke(pr, null);
            pr.AfterChange();
            Clear(p);
            Rows(Array.Empty<Mod>());
        }

        Line("  remaining534: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    // Places a monolith, renews it and waits for its guards to rise, then cleans up.
    private static IEnumerator RenewWakes(Player p, Vector3 at, bool corrupt, string label, Action<bool> result)
    {
        void Check(bool good, string what)
        {
            Line((good ? "  OK   " : "  FAIL ") + label + ": " + what);
            // Every result goes to the optional callback, so the caller does its own counting.
            result?.Invoke(good);
        }

        var prefab = ZNetScene.instance.GetPrefab("PT_RuneMonolith");
        // Snaps the height to solid ground when some is found; otherwise the given height is kept.
        if (ZoneSystem.instance.GetSolidHeight(at, out float height, 1000)) at.y = height;
        var spawned = prefab != null ? UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity) : null;
        yield return W(1.5f);

        // Falls back to RuneMonolith.At when the spawned object has no RuneMonolith in its
        // children.
        var stone = spawned != null ? spawned.GetComponentInChildren<RuneMonolith>() ?? RuneMonolith.At(at) : null;
        if (stone == null || stone.View == null || !stone.View.IsValid())
        {
            Check(false, "monolith placed");
            yield break;
        }
        at = stone.transform.position;
        // Toggles only when the state differs, so the following check confirms the stone ends up
        // in the requested state.
        if (MonolithRunes.IsCorrupt(stone.gameObject) != corrupt) MonolithRunes.Toggle(stone.gameObject);
        Check(MonolithRunes.IsCorrupt(stone.gameObject) == corrupt,
            "stone is " + (corrupt ? "corrupted" : "not corrupted"));
        Check(!MonolithGuards.Live, "no siege before the renewal");
        var renewed = Monoliths.Renew(p, at, false);
        Check(renewed && MonolithGuards.Live && MonolithGuards.FightingAt(at),
            string.Format("Renew starts the siege at once (renewed {0}, live {1})", renewed, MonolithGuards.Live));

        var guards = new List<Character>();
        // Polls every half second for up to sixty rounds, about thirty seconds, and stops early
        // once guards exist or the siege ends.
        for (int i = 0; i < 60 && guards.Count == 0 && MonolithGuards.Live; i++)
        {
            yield return W(0.5f);
            guards = GuardsAt(at);
        }
        Check(guards.Count > 0, string.Format("guards rose: {0} ({1})", guards.Count,
            string.Join(AgComma, guards.Select(c => RunicBiomeKin.Species(c.gameObject)).Distinct().ToArray())));
        // The siege is dropped before cleanup, with a one-second wait before the guards are
        // collected.
        MonolithGuards.Drop();
        yield return W(1f);

        foreach (var guard in GuardsAt(at))
        {
            if (guard != null && guard.m_nview != null && guard.m_nview.IsValid())
            {
                // Ownership is claimed so the local peer owns each networked object before
                // destroying it.
                guard.m_nview.ClaimOwnership();
                ZNetScene.instance.Destroy(guard.gameObject);
            }
        }
        if (stone != null && stone.View != null && stone.View.IsValid())
        {
            stone.View.ClaimOwnership();
            ZNetScene.instance.Destroy(stone.gameObject);
        }
        yield return W(0.5f);
    }
}
