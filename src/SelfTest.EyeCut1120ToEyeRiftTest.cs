/*
 * Two coroutine self-tests exercise the Eye Between Worlds jewel. EyeCut1120Step snapshots the
 * player's allocations and choices, then allocates a shortest road from "root" to a socket next to
 * hidden slots. It sockets a rolled unique Eye there, allocates the portal chain it opens, and
 * checks that both the removal-cost preview and the real removal drop that chain while keeping the
 * road, before restoring the snapshot. EyeRiftTest waits for the tree to settle, then sockets an
 * Eye and checks that exactly the named portal opens and links to it. It also takes screenshots,
 * takes the jewel out and checks the loot pools, then writes an optional report and quits. Both
 * yield short waits after each socket change so the reveal has taken effect before they inspect
 * the tree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static System.Collections.IEnumerator EyeCut1120Step(Player p)
        {
            // ErrStart is paired with ErrStop in the summary line, and acBad is zeroed so the
            // summary reports only failures raised by this step.
            ErrStart();
            acBad = 0;
            var p2 = Progress.Current;
            // These copies are taken before anything is changed, and the end of the method writes
            // them back whether or not the checks passed.
            var hiBase = new HashSet<string>(p2.Allocated);
            var ptBase = new Dictionary<string, int>(p2.Choices);
            var giB = Give(p, "PT_Jewel_EyeBetweenWorlds");
            Rarity.Set(giB, ItemRarity.Unique);
            LootAffixes.EnsureRolled(giB, false);
            // Target is null when no rift-to row was rolled, and then the whole body below is
            // skipped except the restore.
            string target = LootAffixes.Of(giB).FirstOrDefault(r => r.Id == LootAffixes.JewelRiftTo.Id)?.Ref;
            // Sorting by Id makes the same socket win on every run when several sockets border a
            // jewel slot.
            var gSock = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket && n.Links.Any(l =>
                Tree.Nodes.TryGetValue(l, out var nb) && JewelReveal.IsJewelSlot(nb)))
                .OrderBy(n => n.Id).FirstOrDefault();
            Ac(target != null && gSock != null, $"an Eye with a tree portal ({target}) and a socket with hidden nodes ({gSock?.Id})");
            if (target != null && gSock != null)
            {
                // The adjacency is undirected: each link is added in both directions and only when
                // both ends exist in Tree.Nodes. It is built before the jewel is placed, so links
                // the jewel creates never appear in it.
                var adj = new Dictionary<string, List<string>>();
                void Add(string from, string to)
                {
                    if (!adj.TryGetValue(from, out var list)) adj[from] = list = new List<string>();
                    list.Add(to);
                }
                // Unknown ids get a fresh empty list, so callers can enumerate without null
                // checks.
                List<string> Nb(string id) => adj.TryGetValue(id, out var list) ? list : new List<string>();
                foreach (var n in Tree.Nodes.Values)
                    foreach (var l in n.Links)
                        if (Tree.Nodes.ContainsKey(l)) { Add(n.Id, l); Add(l, n.Id); }
                // Breadth-first search from "root", where parent doubles as the visited set;
                // root's null parent ends the walk back. The loop stops as soon as the socket is
                // reached.
                var parent = new Dictionary<string, string>{["root"] = null};
                var q = new Queue<string>();
                q.Enqueue("root");
                while (q.Count > 0 && !parent.ContainsKey(gSock.Id))
                {
                    var cur = q.Dequeue();
                    foreach (var nei in Nb(cur))
                    {
                        if (parent.ContainsKey(nei) || !Tree.Nodes.TryGetValue(nei, out var nn)) continue;
                        // The search never passes through other sockets, portals, jewel slots or
                        // concealed nodes, so the road uses only ordinary visible nodes. The
                        // chosen socket itself is exempt so it can be reached.
                        if (nei != gSock.Id && (nn.Size == NodeSize.Socket || nn.Size == NodeSize.Portal
                            || JewelReveal.IsJewelSlot(nn) || JewelReveal.Concealed(nn))) continue;
                        parent[nei] = cur;
                        q.Enqueue(nei);
                    }
                }
                // The road is collected socket-first: root->a->b->socket gives [socket, b, a,
                // root]. If the socket was never reached the road stays empty.
                var road = new List<string>();
                {
                    var cur = parent.ContainsKey(gSock.Id) ? gSock.Id : null;
                    while (cur != null) { road.Add(cur); cur = parent[cur]; }
                }
                // Road nodes are added straight to Allocated without any CanAllocate check.
                foreach (var id in road) p2.Allocated.Add(id);
                // The gem is read before the item leaves the inventory, then placed with
                // takeFromWorld.
                var portalGem = Jewels.Gem.Of(giB);
                p.GetInventory().RemoveItem(giB);
                Jewels.Place(p, gSock.Id, portalGem, giveOld: true);
                JewelReveal.AfterSocketChange();
                yield return W(0.5f);
                // The portal made by the jewel is found as a jewel slot that now has Portal size.
                var gPortal = Tree.Nodes.Values.FirstOrDefault(n => JewelReveal.IsJewelSlot(n) && n.Size == NodeSize.Portal);
                // This uses the pre-socket adjacency, so it finds a visible node already linked to
                // the target, not the new portal.
                var gAcrossId = Nb(target).FirstOrDefault(o => Tree.Nodes.TryGetValue(o, out var nn) && !JewelReveal.Concealed(nn));
                foreach (var nb in Nb(target))
                {
                    var nn = Tree.Nodes[nb];
                    Line($"  info: {nb} size {nn.Size}, gate {Tree.IsGate(nb)}, hidden {JewelReveal.Concealed(nn)}, can allocate {p2.CanAllocate(nb)}");
                }
                // Every id in adj existed in Tree.Nodes when it was built, which the indexer here
                // relies on. This picks a portal one step beyond gAcrossId, excluding the target.
                var gAcrossId2 = gAcrossId == null ? null : Nb(gAcrossId).FirstOrDefault(o2 => o2 != target && Tree.Nodes[o2].Size == NodeSize.Portal);
                Line($"  info: target links [{string.Join(",", Nb(target))}], road found {road.Count}");
                // The whole chain is allocated first, then AfterChange is called once.
                if (gPortal != null) p2.Allocated.Add(gPortal.Id);
                p2.Allocated.Add(target);
                if (gAcrossId != null) p2.Allocated.Add(gAcrossId);
                if (gAcrossId2 != null) p2.Allocated.Add(gAcrossId2);
                p2.AfterChange();
                yield return W(ArenaBumpsMax);
                var liveAfter = p2.RoadNow();
                // The setup only counts if all five nodes appear on RoadNow after the wait;
                // otherwise the removal checks are skipped.
                var setupOk = gPortal != null && gAcrossId2 != null
                    && new[] {gSock.Id, gPortal.Id, target, gAcrossId, gAcrossId2}.All(liveAfter.Contains);
                Ac(setupOk, $"set up: road of {road.Count} to socket {gSock.Id}, portal {gPortal?.Id}, named {target}, behind it {gAcrossId}, {gAcrossId2}; all on the road {setupOk}");
                if (setupOk)
                {
                    // The preview is checked before the real removal. It must include the target
                    // and both nodes behind it but not the middle road node: a road of 5 checks
                    // road[2].
                    var cascade = p2.DroppedWithoutSocket(gSock.Id);
                    Ac(cascade.Contains(gAcrossId) && cascade.Contains(gAcrossId2) && cascade.Contains(target) && !cascade.Contains(road[road.Count / 2]),
                        "the price of taking it out counts what is behind the portal: [" + string.Join(",", cascade) + "]");
                    // Before is only used in the message of the road check below.
                    int before = p2.Allocated.Count;
                    Jewels.TakeOut(p, gSock.Id);
                    JewelReveal.AfterSocketChange();
                    yield return W(0.5f);
                    Ac(!p2.Allocated.Contains(gAcrossId) && !p2.Allocated.Contains(gAcrossId2) && !p2.Allocated.Contains(target) && !p2.Allocated.Contains(gPortal.Id),
                        $"taken out: portal {p2.Allocated.Contains(gPortal.Id)}, named {p2.Allocated.Contains(target)}, behind {p2.Allocated.Contains(gAcrossId)}/{p2.Allocated.Contains(gAcrossId2)} (still allocated)");
                    Ac(road.All(p2.Allocated.Contains),
                        $"the road to the socket stays: {road.Count(p2.Allocated.Contains)}/{road.Count}; allocated {before} -> {p2.Allocated.Count}");
                }
                else
                {
                    // Even when setup failed the jewel is taken out, so the restore below starts
                    // from a tree without it.
                    Jewels.TakeOut(p, gSock.Id);
                    JewelReveal.AfterSocketChange();
                }
            }
            // Choices is cleared and refilled key by key from the snapshot rather than replaced.
            p2.Allocated.Clear();
            p2.Allocated.UnionWith(hiBase);
            p2.Choices.Clear();
            foreach (var kv in ptBase) p2.Choices[kv.Key] = kv.Value;
            p2.AfterChange();
            Line("  eyecut1120: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        private static System.Collections.IEnumerator EyeRiftTest(Player p)
        {
            // Rep gathers every line for the report file; Y writes each line both there and to the
            // log.
            var rep = new System.Text.StringBuilder();
            int fail = 0;
            void Y(string text)
            {
                rep.AppendLine(text);
                Line(text);
            }
            // T counts failures, and the final summary and report depend on that count.
            void T(string name, bool ok, string detail)
            {
                if (!ok) fail++;
                Y((ok ? "PASS " : "FAIL ") + name + ": " + detail);
            }
            // Any exception from SetGodMode is swallowed, so the test goes on without it.
            try { p.SetGodMode(true); } catch { }
            int staleTrees = -1;
            float treeIdleS = 0f, loaded = 0f;
            // The loop polls every 0.5 s until Tree.Nodes.Count has stayed the same for 6 s or 60
            // s have passed. If the count last changes at 3 s, it exits at 9 s.
            while (loaded < 60f && treeIdleS < 6f)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                int cnt = Tree.Nodes.Count;
                if (cnt != staleTrees) { staleTrees = cnt; treeIdleS = 0f; }
                else treeIdleS += 0.5f;
                loaded += 0.5f;
            }
            var prog = Progress.Current;
            var targets = Rifts.Targets();
            Y("tree portals: " + string.Join(AgComma, targets.Select(id => id + " «" + Tree.Nodes[id].Title + "»")));
            var gEye = Give(p, "PT_Jewel_EyeBetweenWorlds");
            Rarity.Set(gEye, ItemRarity.Unique);
            LootAffixes.EnsureRolled(gEye, false);
            var rt = LootAffixes.Of(gEye).FirstOrDefault(r => r.Id == LootAffixes.JewelRiftTo.Id);
            string target = rt?.Ref;
            // The rolled target must be one of the tree's rift targets, not just any node.
            T("rolled a tree portal", target != null && targets.Contains(target), "line «" + (rt?.Def?.Line(rt, false) ?? AgNone) + "»");
            var jk = Jewels.All.FirstOrDefault(k => k.Id == "PT_Jewel_EyeBetweenWorlds");
            // Limit -1 in the message means the jewel kind was not found.
            T("one per tree", jk != null && jk.LimitOf == 1, "limit " + (jk?.LimitOf ?? -1));

            var gSocket = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket && n.Links.Any(l =>
                Tree.Nodes.TryGetValue(l, out var nb) && JewelReveal.IsJewelSlot(nb)))
                .OrderBy(n => n.Id).FirstOrDefault();
            // A missing socket or target records a single failure and skips to the summary.
            if (gSocket == null || target == null) T("socket with hidden nodes", false, AgNone);
            else
            {
                // The socket's prior state is remembered so that only an allocation added by this
                // test is undone later.
                bool allocated = prog.Allocated.Contains(gSocket.Id);
                prog.Allocated.Add(gSocket.Id);
                var eyeGem = Jewels.Gem.Of(gEye);
                p.GetInventory().RemoveItem(gEye);
                Jewels.Place(p, gSocket.Id, eyeGem, giveOld: true);
                JewelReveal.AfterSocketChange();
                yield return new WaitForSecondsRealtime(0.5f);

                var gPortal = Tree.Nodes.Values.FirstOrDefault(n => JewelReveal.IsJewelSlot(n) && n.Size == NodeSize.Portal);
                var m = Jewels.GemIn(p, gSocket.Id);
                Y($"  socket {gSocket.Id}: gem {m?.Kind?.Id}, rift rows {m?.Affixes.Count(r => r.Id == LootAffixes.JewelRiftTo.Id)}, hidden neighbours {string.Join(",", gSocket.Links.Where(l => Tree.Nodes.TryGetValue(l, out var t) && JewelReveal.IsJewelSlot(t)))}");
                // Only other targets that already have Portal size after socketing are checked to
                // stay closed.
                var foreignAlreadyOpen = targets.Where(o => o != target && Tree.Nodes.TryGetValue(o, out var on) && on.Size == NodeSize.Portal).ToList();
                T("a hidden node became a portal",
                    gPortal != null && gPortal.Links.Contains(gSocket.Id) && !JewelReveal.Concealed(gPortal) && Tree.Portals.Contains(gPortal.Id),
                    gPortal != null ? gPortal.Id + " «" + gPortal.Title + "», visible " + !JewelReveal.Concealed(gPortal) : AgNone);
                T("the named tree portal opened",
                    !JewelReveal.Concealed(Tree.Nodes[target]) && gPortal != null && Tree.Around(gPortal).Contains(target),
                    target + " visible " + !JewelReveal.Concealed(Tree.Nodes[target]));
                T("the other tree portals stay hidden",
                    foreignAlreadyOpen.All(o => JewelReveal.Concealed(Tree.Nodes[o])),
                    string.Join(AgComma, foreignAlreadyOpen.Select(o => o + " hidden " + JewelReveal.Concealed(Tree.Nodes[o]))));
                // Both directions are required: the gate's neighbours include the socket and the
                // target, and the target's neighbours include the gate.
                var gateN = gPortal != null && Tree.Around(gPortal).Contains(gSocket.Id) && Tree.Around(gPortal).Contains(target)
                    && Tree.Around(Tree.Nodes[target]).Contains(gPortal.Id);
                // This uses TreeAreas.Visible, a separate test from Concealed above. The
                // non-short-circuit & below still combines the two bools.
                var othersStillClosed = foreignAlreadyOpen.All(o => !TreeAreas.Visible(Tree.Nodes[o]));
                T("way: socket -> stone's portal -> named portal", gateN & othersStillClosed, $"linked {gateN}, other portals out of reach {othersStillClosed}");

                // The screenshots, removal check and drop-pool check run only when a gate portal
                // was found.
                if (gPortal != null)
                {
                    PassiveTree.UI.TreeWindow.Ensure();
                    // The window is open by this point, so the final Toggle below closes it.
                    if (!PassiveTree.UI.TreeWindow.IsOpen) PassiveTree.UI.TreeWindow.Instance.Toggle();
                    yield return new WaitForSecondsRealtime(1.0f);
                    PassiveTree.UI.TreeWindow.Instance.ShowAt(gPortal.Pos, LumShare);
                    yield return new WaitForSecondsRealtime(2.5f);
                    // With Out set to "x/report.txt" the screenshots become "x/report-gate.png"
                    // and "x/report-target.png". Otherwise they go under the config path with the
                    // "pov-eyerift" prefix.
                    var shotPre = string.IsNullOrEmpty(SelfTest.Out) ? Path.Combine(BepInEx.Paths.ConfigPath, "pov-eyerift") : Path.ChangeExtension(SelfTest.Out, null);
                    UnityEngine.ScreenCapture.CaptureScreenshot(shotPre + "-gate.png");
                    yield return new WaitForSecondsRealtime(0.6f);
                    PassiveTree.UI.TreeWindow.Instance.ShowAt(Tree.Nodes[target].Pos, LumShare);
                    yield return new WaitForSecondsRealtime(2.5f);
                    UnityEngine.ScreenCapture.CaptureScreenshot(shotPre + "-target.png");
                    yield return new WaitForSecondsRealtime(0.6f);
                    PassiveTree.UI.TreeWindow.Instance.Toggle();

                    Jewels.TakeOut(p, gSocket.Id);
                    JewelReveal.AfterSocketChange();
                    yield return new WaitForSecondsRealtime(0.5f);
                    // After removal the gate must lose Portal size and both gate and target must
                    // be hidden and unallocated.
                    T("taken out: all back", gPortal.Size != NodeSize.Portal && JewelReveal.Concealed(gPortal) && JewelReveal.Concealed(Tree.Nodes[target])
                        && !prog.Allocated.Contains(gPortal.Id) && !prog.Allocated.Contains(target),
                        $"gate size {gPortal.Size}, gate hidden {JewelReveal.Concealed(gPortal)}, target hidden {JewelReveal.Concealed(Tree.Nodes[target])}, still allocated {prog.Allocated.Contains(gPortal.Id)}/{prog.Allocated.Contains(target)}");
                    if (!allocated) prog.Allocated.Remove(gSocket.Id);
                    prog.AfterChange();

                    // The two contexts differ only in Monolith, so the pool comparison isolates
                    // that flag.
                    var monolith = new LootDrops.Context { Source = "creature", Level = 100, Biome = "Plains", Gate = p, Monolith = true };
                    var ordinary = new LootDrops.Context { Source = "creature", Level = 100, Biome = "Plains", Gate = p };
                    bool inSiege = LootDrops.UniquePool(monolith).Any(u => u.Id == "PT_Jewel_EyeBetweenWorlds");
                    bool inOrdinary = LootDrops.UniquePool(ordinary).Any(u => u.Id == "PT_Jewel_EyeBetweenWorlds");
                    T("drops only in a monolith siege", inSiege && !inOrdinary, $"siege pool {inSiege}, ordinary pool {inOrdinary}");
                }
                else
                {
                    Jewels.TakeOut(p, gSocket.Id);
                    JewelReveal.AfterSocketChange();
                    if (!allocated) prog.Allocated.Remove(gSocket.Id);
                    prog.AfterChange();
                }
            }

            Y(fail == 0 ? "ALL PASS" : fail + " FAIL");
            if (!string.IsNullOrEmpty(SelfTest.Out)) File.WriteAllText(SelfTest.Out, rep.ToString());
            // Application.Quit ends the game after the report is written, so nothing runs after
            // this test.
            yield return new WaitForSecondsRealtime(1.0f); Application.Quit();
        }
    }
}
