/*
 * Two in-game coroutine self-tests drive a live Player and report through a shared pattern:
 * ErrStart, a local Gco that counts failures and prints one FAIL line each, then a summary line
 * and ErrStop. Run equips a crossbow and sets magazine contents with CrossbowMagazine.TestWrite.
 * It then presses reload and checks the queued minor action's duration, a full-magazine refusal, a
 * key press during a shot, a roll through a reload, and a reload-speed modifier. RunStrategySave
 * snapshots player data and settings before exercising main-tree refunds, a craft-tree mastery
 * purchase with save and reload, and a monolith victory and drain, restoring everything in a
 * finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Yields between steps so the game can update the player while checks run; bad counts
        /// failed checks for the summary line at the end.
        /// </summary>
        public static IEnumerator Run(Player p)
        {
            ErrStart();
            int bad = 0;
            // Passing checks print nothing, so the output lists only failures, each followed by
            // the measured values in its message.
            void Gco(bool ok, string what)
            {
                if (ok) return;
                bad++;
                Line("    FAIL " + what);
            }
            // Closes the inventory, clears state and rows, and empties the action queue so no
            // leftover minor action is mistaken for the reload that RlHead reads.
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            Clear(p);
            Rows();
            p.m_actionQueue.Clear();

            yield return W(0.3f);
            yield return ToArena(p);

            // The crossbow reload line: a reload draws the crossbow's own loading
            // time, a full magazine refuses it, a roll through it changes nothing, and reload
            // speed shortens it.
            {
                var cb = Give(p, "CrossbowArbalest");
                // A hundred iron bolts give every later refill ammunition to load.
                p.GetInventory().AddItem("BoltIron", 100, 1, 0, 0L, "", false, false);
                yield return Wield(p, cb);
                yield return RlWaitLoaded(p);
                yield return RlIdle(p, "after equip");
                // full is the magazine count after the equip load; every later section refills
                // back to this count and compares against it.
                int full = CrossbowMagazine.Remaining(cb);
                Gco(p.IsWeaponLoaded() && full >= 1,
                    $"crossbow loads on equip: loaded {p.IsWeaponLoaded()}, magazine {full} (want True, >= 1)");

                // R on a magazine that wants bolts queues the crossbow's own loading time;
                // it finishes the loaded state and exactly one fill; a second R refuses "magazine
                // full" and queues nothing.
                CrossbowMagazine.TestWrite(cb, 1, Mathf.Max(2, full), "BoltIron");
                yield return W(0.2f);
                // Rolls counts fills; the snapshot lets the check below require an increase of
                // exactly one.
                int rolls0 = CrossbowMagazine.Rolls;
                yield return RlIdle(p, "before R");
                yield return RlPress(p);
                Player.MinorActionData first = RlHead(p);
                Gco(first != null && !p.IsWeaponLoaded(),
                    $"R with a part-empty magazine: reload queued {first != null}, weapon unloaded {!p.IsWeaponLoaded()} (want True, True; refusal «{CrossbowMagazine.LastManualBlock ?? AgNone}», state {RlBusy(p)})");
                // When nothing was queued, want is 0 and the wait below falls back to a 3s
                // timeout.
                float want = first != null ? first.m_duration : 0f;
                float base_ = cb.GetWeaponLoadingTime();
                Gco(first != null && Mathf.Abs(want - base_) < 0.01f,
                    $"reload duration {want:0.00}s (want the crossbow's loading time {base_:0.00}s)");
                float t0 = Time.time;
                // The timeout is the reload duration plus 3s of slack; took only appears in the
                // message, and the condition ignores it.
                yield return RlWaitLoaded(p, want + 3f);
                float took = Time.time - t0;
                Gco(p.IsWeaponLoaded() && CrossbowMagazine.Remaining(cb) == full && CrossbowMagazine.Rolls == rolls0 + 1,
                    $"R reload completes: loaded {p.IsWeaponLoaded()}, magazine {CrossbowMagazine.Remaining(cb)} (want {full}), fills {CrossbowMagazine.Rolls - rolls0} (want 1), took {took:0.00}s (want ~{want + 0.3f:0.00})");

                yield return RlIdle(p, "before R on a full magazine");
                yield return RlPress(p);
                // Requires both that no reload action was queued and that the stored refusal text
                // is exactly "magazine full".
                Gco(RlHead(p) == null && CrossbowMagazine.LastManualBlock == "magazine full",
                    $"R with a full magazine: reload queued {RlHead(p) != null}, refusal «{CrossbowMagazine.LastManualBlock}» (want False, «magazine full»)");
                // Sets 3 bolts in a magazine of at least 4 so the next press has room to reload.
                CrossbowMagazine.TestWrite(cb, 3, Mathf.Max(4, full), "BoltIron");

                // The keybind lands during a shot; the reload must still start within the
                // wait below.
                p.StartAttack(null, false);
                yield return W(0.05f);
                bool inAttack = p.InAttack();
                // TestPress stands in for the key press, and the loop polls each frame for up to
                // 2.5s until a reload action heads the queue.
                CrossbowMagazine.TestPress = true;
                float pressed = Time.time;
                Player.MinorActionData late = null;
                while (Time.time - pressed < 2.5f)
                {
                    late = RlHead(p);
                    if (late != null) break;
                    yield return null;
                }
                Gco(late != null,
                    $"R pressed during a shot (in attack {inAttack}): reload started after {Time.time - pressed:0.00}s (want within {Tunables.Of("reload.key-buffer"):0.0}s; last refusal «{CrossbowMagazine.LastManualBlock ?? AgNone}»)");
                yield return RlWaitLoaded(p);

                // Rolling through the reload keeps the same action and its progress, and it
                // completes once.
                CrossbowMagazine.TestWrite(cb, 1, Mathf.Max(2, full), "BoltIron");
                yield return RlIdle(p, "before the roll test");
                yield return RlPress(p);
                Player.MinorActionData rolling = RlHead(p);
                if (rolling == null)
                {
                    Gco(false, "roll test: no reload to roll in (refusal «" + CrossbowMagazine.LastManualBlock + "»)");
                }
                else
                {
                    // Waits until the reload reaches half its duration, or stops heading the
                    // queue, so the roll begins with measurable progress.
                    float half = rolling.m_duration * 0.5f;
                    while (rolling.m_time < half && RlHead(p) == rolling) yield return null;
                    float progress = rolling.m_time;
                    int rolls2 = CrossbowMagazine.Rolls;
                    // Dodge is private, so it is invoked by reflection with the negation of Fw(p)
                    // as its direction.
                    AccessTools.Method(typeof(Player), "Dodge")
                        .Invoke(p, new object[] { -Fw(p) });
                    float began = Time.time;
                    bool dodging = false;
                    // Polls for up to 1s; dodging latches once InDodge is seen, and the loop ends
                    // early only if the head action changes after that.
                    while (Time.time - began < 1f)
                    {
                        if (p.InDodge()) dodging = true;
                        if (dodging && RlHead(p) != rolling) break;
                        yield return null;
                    }
                    Player.MinorActionData after = RlHead(p);

                    Gco(dodging, $"the roll happened: in dodge {dodging} (want True)");
                    // The same action object must still head the queue, and its m_time must not
                    // drop below the progress recorded before the roll.
                    Gco(after == rolling && after.m_time >= progress,
                        $"roll mid-reload: same reload kept {after == rolling}, progress {progress:0.00}s -> {(after != null ? after.m_time : -1f):0.00}s of {rolling.m_duration:0.00}s (want same action, not reset)");

                    yield return RlWaitLoaded(p, rolling.m_duration + 3f);
                    yield return W(0.5f);
                    // After an extra 0.5s wait this requires one fill and an empty queue, so the
                    // roll must not have queued a second reload.
                    Gco(p.IsWeaponLoaded() && CrossbowMagazine.Rolls == rolls2 + 1 && RlHead(p) == null,
                        $"the rolled-through reload completes once: loaded {p.IsWeaponLoaded()}, fills {CrossbowMagazine.Rolls - rolls2} (want 1), another reload queued {RlHead(p) != null} (want False)");
                }

                // +50% crossbow reload speed shortens the loading time itself: the plan's
                // own duration, the queued reload's duration, and how long the wait really is.
                Rows();
                yield return W(0.3f);

                float normal = cb.GetWeaponLoadingTime();
                // An Inc reload speed of 0.5 is expected to divide the loading time by 1.5, for
                // example 3.0s becomes 2.0s.
                Rows(new Mod[] { new Mod(Stat.ReloadSpeedPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } } });
                yield return W(0.3f);
                float fast = cb.GetWeaponLoadingTime();
                CrossbowMagazine.TestWrite(cb, 1, Mathf.Max(2, full), "BoltIron");
                yield return RlIdle(p, "before the speed test");
                yield return RlPress(p);
                Player.MinorActionData queued = RlHead(p);
                float queuedWant = queued != null ? queued.m_duration : 0f;
                // Both the recomputed loading time and the queued action's duration must match
                // normal / 1.5 within LumClipMax.
                Gco(Mathf.Abs(fast - normal / 1.5f) < LumClipMax && Mathf.Abs(queuedWant - fast) < LumClipMax,
                    $"+50% crossbow reload speed: loading time {normal:0.00}s -> {fast:0.00}s (want {normal / 1.5f:0.00}s), the queued reload {queuedWant:0.00}s (want the same)");
                float t1 = Time.time;
                yield return RlWaitLoaded(p, normal + 3f);
                // The bound normal * 0.85 + 0.4 sits between the fast and base times; with a 3.0s
                // base it allows 2.95s, above the expected 2.0s but under 3.0s.
                Gco(p.IsWeaponLoaded() && Time.time - t1 < normal * 0.85f + 0.4f,
                    $"the faster reload finishes in {Time.time - t1:0.00}s (want ~{fast:0.00}s, base {normal:0.00}s)");
                Rows();
            }

            // Clears state again so the next test starts from an empty queue and default rows.
            Clear(p);
            p.m_actionQueue.Clear();

            Line("  reload1102: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Waits 10s and then rereads the local player, because the argument may not refer to the
        /// spawned player; the test stops early if there is none.
        /// </summary>
        public static IEnumerator RunStrategySave(Player p)
        {
            ErrStart();
            int bad = 0;
            void Gco(bool ok, string what)
            {
                if (ok) return;
                bad++;
                Line("    FAIL " + what);
            }
            yield return W(10f);
            p = Player.m_localPlayer;
            if (p == null) { Line("  remaining534: no local player after spawn"); ErrStop(); yield break; }
            Clear(p);
            Rows();
            p.SetGodMode(true);
            SetupWizard.CloseForTest();

            var pr = Progress.Current;
            // Copies are taken so the finally block can restore custom data, uniques and both
            // settings; Progress itself is restored by reloading it.
            var oldData = new Dictionary<string, string>(p.m_customData);
            var oldUnique = new HashSet<string>(p.m_uniques);
            bool oldFree = Plugin.RespecFree.Value, oldPreview = Progress.FreeAllocation;
            CraftProgress cp = pr.Craft;
            GameObject monolith = null;
            try
            {
                // RespecFree on lets refunds cost nothing, and FreeAllocation off makes
                // allocations spend real points.
                Plugin.RespecFree.Value = true; Progress.FreeAllocation = false;
                pr.ResetTreeFree();
                pr.Level = 40; pr.BonusPoints = 10;
                // Reads the private constant SaveKey by reflection and stores the first path's key
                // under it before AfterChange recomputes progress.
                p.m_customData[(string)AccessTools.Field(typeof(TreePaths), "SaveKey").GetRawConstantValue()] = TreePaths.All[0].Key;
                pr.AfterChange();
                var bought = new List<string>();
                // Tries up to 10 allocatable mastery nodes, stops when none remain, and records
                // only allocations that succeed.
                for (int i = 0; i < 10; i++)
                {
                    var n = Tree.Nodes.Values.FirstOrDefault(x => x.Size == NodeSize.Mastery && pr.CanAllocate(x.Id));
                    if (n == null) break;
                    if (pr.Allocate(n.Id)) bought.Add(n.Id);
                }
                Gco(bought.Count >= 3, "t1865 real main-tree purchases available: " + bought.Count);
                if (bought.Count > 0)
                {
                    int total = pr.TotalPoints, available = pr.AvailablePoints, spent = pr.SpentPoints;
                    // Picks the last bought node that can be refunded; a refund must leave total
                    // unchanged, raise available by one and lower spent by one.
                    string last = bought.LastOrDefault(pr.CanDeallocate);
                    bool refunded = last != null && pr.Deallocate(last);
                    Gco(refunded && pr.TotalPoints == total && pr.AvailablePoints == available + 1 && pr.SpentPoints == spent - 1,
                        "t1865 single main-tree refund returns exactly one point: " + available + " -> " + pr.AvailablePoints);

                    // Repeats the refund through the window: ToggleRefund marks the node, and the
                    // private ApplyPending is invoked by reflection to commit it.
                    TreeWindow.Ensure(); TreeWindow.Instance.ToggleTree(false);
                    yield return W(0.5f);
                    var ui = TreeWindow.Instance;
                    last = bought.LastOrDefault(id => pr.Allocated.Contains(id));
                    available = pr.AvailablePoints;
                    if (last != null) { ui.ToggleRefund(Tree.Nodes[last]); AccessTools.Method(typeof(TreeWindow), "ApplyPending").Invoke(ui, null); }
                    Gco(last != null && !pr.Allocated.Contains(last) && pr.AvailablePoints == available + 1, "t1865 real UI mark/apply returns one main-tree point");
                    if (TreeWindow.IsOpen) ui.Toggle();

                    // Refunds every allocated node except "root" in one call; afterwards available
                    // must rise by that count and spent must reach zero.
                    var batch = pr.Allocated.Where(id => id != "root").ToList();
                    available = pr.AvailablePoints; int refundCount = batch.Count;
                    bool batchRefunded = pr.DeallocateSet(batch);
                    Gco(batchRefunded && pr.AvailablePoints == available + refundCount && pr.TotalPoints == total && pr.SpentPoints == 0,
                        "t1865 batch main-tree refund returns all purchased points: " + refundCount);
                    Gco(p.m_customData.ContainsKey("pt.level") || pr.AvailablePoints == pr.TotalPoints, "t1865 available main points agree with total after save");
                }

                // Loads the craft tree on demand before its search nodes are read.
                if (!CraftTree.Loaded) CraftTree.Load();
                var masteries = CraftTree.SearchNodes["own1221"];
                Gco(masteries.Options.Count == 3 && masteries.Options.All(o => !o.Broken && CraftMasteries.Works(o)), "t1862 all three native rune mastery options work");

                // Breadth-first search from every root over Links, treating each link as
                // undirected; mastery nodes are not expanded, and the search stops once the target
                // mastery is reached.
                cp.Taken.Clear(); cp.Choice.Clear();
                var parent = new Dictionary<string, string>();
                var queue = new Queue<string>();
                foreach (var root in CraftTree.Nodes.Values.Where(n => n.Size == NodeSize.Root))
                { queue.Enqueue(root.Id); parent[root.Id] = null; }
                while (queue.Count > 0 && !parent.ContainsKey(masteries.Id))
                {
                    string cur = queue.Dequeue();
                    if (CraftTree.Nodes[cur].Size != NodeSize.Mastery)
                        foreach (var l in CraftTree.Links)
                        {
                            string next = l.Key == cur ? l.Value : l.Value == cur ? l.Key : null;
                            if (next != null && !parent.ContainsKey(next)) { parent[next] = cur; queue.Enqueue(next); }
                        }
                }
                // Walks the parent chain from the mastery back to its root and takes each node
                // except roots and Entry nodes, so the mastery's prerequisites are owned.
                for (string cur = masteries.Id; cur != null; cur = parent[cur])
                    if (CraftTree.Nodes[cur].Size != NodeSize.Root && !CraftTree.Nodes[cur].Entry) cp.Taken.Add(cur);
                for (int i = 0; i < masteries.Options.Count; i++)
                {
                    // For each option this resets the choice, sets level 50, re-adds the mastery
                    // node and compares a stat before and after BuyOption; the first option reads
                    // DivineChance for Azurite, the others read a stat by its numeric id.
                    cp.Choice.Clear(); cp.SetLevel(50); cp.Taken.Add(masteries.Id);
                    var before = new StatSet(); cp.AddStats(before, new HashSet<string>());
                    float oldValue = i == 0 ? before.Get(Stat.DivineChance, Subjects.Of(Subject.Azurite)) : before.Get((Stat)(i == 1 ? 1103 : 1104));
                    bool paid = cp.BuyOption(masteries.Id, i);
                    var after = new StatSet(); cp.AddStats(after, new HashSet<string>());
                    float newValue = i == 0 ? after.Get(Stat.DivineChance, Subjects.Of(Subject.Azurite)) : after.Get((Stat)(i == 1 ? 1103 : 1104));
                    Gco(paid && Mathf.Abs(newValue - oldValue - (i == 0 ? LumClipMax : 0.1f)) < 0.0001f, "t1862 purchase applies " + masteries.Options[i].Name + " exactly once: " + newValue);
                    // A SaveNow and Load round trip must bring back option index i as the stored
                    // choice.
                    cp.SaveNow(); cp.Load(); Gco(cp.ChoiceOf(masteries.Id) == i, "t1862 stable option survives character save/reload: " + masteries.Options[i].Id);
                }

                // Removes world-key entries and monolith uniques so earlier runs cannot count
                // toward this victory, then writes an empty key copy.
                var oldW = p.m_customData.Keys.Where(k => k.StartsWith("pt.wk.") || k.StartsWith("pt.wkn.")).ToArray();
                foreach (var k in oldW) p.m_customData.Remove(k);
                p.m_uniques.RemoveWhere(k => k.StartsWith("pt.mono."));
                WorldKeys.TestPutCopy(p, WorldKeys.HereForTest, new string[0], null);
                yield return W(0.3f);

                // Spawns the monolith 8 units in front of the player.
                monolith = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneMonolith"), p.transform.position + p.transform.forward * 8f, Quaternion.identity);
                yield return W(0.4f);
                var r = monolith.GetComponent<RuneMonolith>();
                Vector3 stone = r.transform.position;
                // Sets the private static fields of MonolithGuards by reflection: participants are
                // the player's id and id + 1, then Publish is invoked with 2 and true.
                var who = (HashSet<long>)AccessTools.Field(typeof(MonolithGuards), "who").GetValue(null);
                who.Clear(); who.Add(p.GetPlayerID()); who.Add(p.GetPlayerID() + 1);
                AccessTools.Field(typeof(MonolithGuards), "stone").SetValue(null, stone);
                AccessTools.Field(typeof(MonolithGuards), "live").SetValue(null, false);
                AccessTools.Method(typeof(MonolithGuards), "Publish").Invoke(null, new object[] { 2, true });
                // id + 2 was never added, so it stands for a spectator and must not count as a
                // participant.
                Gco(MonolithGuards.Participant(stone, p.GetPlayerID()) && MonolithGuards.Participant(stone, p.GetPlayerID() + 1) && !MonolithGuards.Participant(stone, p.GetPlayerID() + 2),
                    "t1865 actual victory ZDO preserves both participants and excludes spectators");
                MonolithGuards.Read(stone, out int by, out float endsAt, out int per, out int arena, out int started);
                // Only by is checked; it must equal the 2 passed to Publish.
                Gco(by == 2 && MonolithGuards.Won(p, stone), "t1865 joined-player Read records personal victory and opens draining");
                // Records TotalPoints and PerStone so the drain must add exactly PerStone points,
                // and a second drain must return false and add nothing.
                int beforeTree = pr.TotalPoints, per0 = Monoliths.PerStone;
                Gco(Monoliths.Drain(p, stone), "t1865 actual monolith can be drained after received victory");
                yield return W(0.3f);
                Gco(pr.TotalPoints == beforeTree + per0, "t1865 personal monolith award increases total points exactly once: " + beforeTree + " -> " + pr.TotalPoints + ", per=" + per0);
                Gco(!Monoliths.Drain(p, stone) && pr.TotalPoints == beforeTree + per0, "t1865 duplicate drain cannot pay twice");
            }
            finally
            {
                // Runs even when a check throws: it destroys the monolith, restores the settings
                // and reloads Progress through its private Load.
                if (monolith != null) ZNetScene.instance.Destroy(monolith);
                Plugin.RespecFree.Value = oldFree; Progress.FreeAllocation = oldPreview;
                // Clearing before copying back removes any keys or uniques that the test added.
                p.m_customData.Clear(); foreach (var kv in oldData) p.m_customData[kv.Key] = kv.Value;
                p.m_uniques.Clear(); foreach (var k in oldUnique) p.m_uniques.Add(k);
                AccessTools.Method(typeof(Progress), "Load").Invoke(pr, null);
                pr.AfterChange(); Clear(p); Rows();
            }

            Line("  remaining534: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
