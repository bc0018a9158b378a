/*
 * Runs a scripted check of the unique passive-tree jewels inside a live game session and logs
 * measured numbers next to the values expected, taking screenshots through the tree window where
 * one exists. It first empties every socket and hands out the jewels. It then makes sure a mastery
 * start is owned, borrowing a path temporarily if none is. Next it allocates short routes so that
 * sockets b and c count, and places each jewel in turn, reading stats and areas before and after.
 * All of this shares one Progress object, the set of nodes it newly allocated, and the player's
 * custom data. Each step calls AfterChange after changing allocations and takes its jewel out
 * before the next one is placed. At the end it undoes its allocations and restores the path, then
 * simulates boss loot rolls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jewels = PassiveTree.Jewels;
using UnityEngine;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    // Self-inspection. Drives the running game the way a player would, then
    // reads the same numbers the tree window shows, and photographs them.
    public static partial class SelfTest
    {
        /// <summary>
        /// Coroutine whose yields let the game apply each placement before numbers are read.
        /// WaitForSecondsRealtime ignores Time.timeScale, so the waits still pass when the game is
        /// paused or slowed.
        /// </summary>
        private static IEnumerator Run(Player p)
        {
            // Captured once, so every allocation, AfterChange and stat read below goes through
            // this same object.
            Progress pr = Progress.Current;
            // Rebuilds the stats from pr on each call, so every read reflects the jewels and
            // allocations in place at that moment.
            float Flat(Stat key, Subject[] overs) => StatsOf(pr).Flat(key, overs);

            // Empties every filled socket first, so no gem left over from play is counted in the
            // "before" readings.
            foreach (Node n in Tree.Nodes.Values)
            {
                if (n.Size == NodeSize.Socket && Jewels.GemIn(p, n.Id) != null)
                    Jewels.TakeOut(p, n.Id);
            }

            // Nine uniques given once up front; the later tests look them up by id in given.
            string[] ids = { "PT_Jewel_TrailOfTheFirstAntler", "PT_Jewel_ChoirOfTheUnburied",
                "PT_Jewel_HeartOfTheMountainMother", "PT_Jewel_DeadCrownFlesh",
                "PT_Jewel_DeadCrownBreath", "PT_Jewel_DeadCrownSpirit", "PT_Jewel_DeadCrownVeil",
                "PT_Jewel_CircletOfEmeraldFlame", "PT_Jewel_TearOfTheMistMother" };
            // Keyed by prefab id, so a repeated id in the array would keep only the last item
            // given for it.
            Dictionary<string, ItemDrop.ItemData> given = new Dictionary<string, ItemDrop.ItemData>();
            foreach (string id in ids)
            {
                ItemDrop.ItemData it = Give(p, id);
                given[id] = it;
                // Logged before the identification flag is cleared, so the line shows the state in
                // which the item was created.
                Line("  " + id + " " + Rarity.Of(it) + " unidentified " + Identify.Unidentified(it) + ": " + Describe(it));
            }
            // Identified already, so they stay as the drop table made them.
            foreach (ItemDrop.ItemData it in given.Values)
                if (Identify.Unidentified(it)) it.m_customData.Remove("pt.unid");

            // The first gate the player owns under the current path, or null when none is owned.
            string own = Tree.Gates.FirstOrDefault(g => PlayerOwns(g, pr));
            // Null here means the key was absent, and the restore steps then remove the key rather
            // than writing null back.
            string priorPath = p.m_customData.TryGetValue("pt.path", out string priorPathValue)
                ? priorPathValue : null;
            // Borrows a path only when nothing is owned and at least one path exists to point at.
            bool pathAway = own == null && TreePaths.All.Count > 0;
            if (pathAway)
            {
                // Own no mastery yet: point the test at one and follow that.
                p.m_customData["pt.path"] = TreePaths.All[0].Key;
                // AfterChange runs before the second lookup so that PlayerOwns sees the new path.
                // If the lookup still finds nothing, the gate of the first path is used.
                pr.AfterChange();
                own = Tree.Gates.FirstOrDefault(g => PlayerOwns(g, pr))
                    ?? TreePaths.GateOf(TreePaths.All[0]);
            }

            // Sorted by Id so the same sockets are chosen on every run.
            List<Node> socketList = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket).OrderBy(n => n.Id).ToList();
            Line("  own start " + own + (pathAway ? " (temporary path, was '" + priorPath + "')" : "") +
                ", sockets " + socketList.Count + ", allocated " + pr.Allocated.Count);
            // Needs three sockets and a start to route from; nothing has been allocated yet at
            // this point.
            if (own == null || socketList.Count < 3) yield break;

            // The three shortest routes to sockets, allocated so the sockets count.
            List<List<string>> routes = socketList
                .Select(n => TreePaths.RouteToNewMastery(pr, n.Id))
                .Where(r => r.Count > 1).OrderBy(r => r.Count).Take(3).ToList();
            // With fewer than two routes there is no second socket for c, so the borrowed path is
            // put back and the run ends before any allocation.
            if (routes.Count < 2)
            {
                if (pathAway)
                {
                    if (priorPath == null) p.m_customData.Remove("pt.path");
                    else p.m_customData["pt.path"] = priorPath;
                    pr.AfterChange();
                }
                yield break;
            }
            // Holds only ids that Add actually inserted, so the cleanup at the end removes the
            // nodes this run took and keeps the ones the player already had.
            HashSet<string> touched = new HashSet<string>();
            // Skip(1) leaves the first entry of each route alone; every later entry, including the
            // socket at the end, is allocated.
            foreach (List<string> r in routes)
                foreach (string id in r.Skip(1))
                    if (pr.Allocated.Add(id))
                        touched.Add(id);
            // One AfterChange after all three routes, rather than one per node.
            pr.AfterChange();

            // b and c are the sockets at the ends of the two shortest routes and are reused by
            // every test below; d is only logged.
            string b = routes[0].Last();
            string c = routes[1].Last();
            string d = routes.Count > 2 ? routes[2].Last() : null;
            Line("  test sockets " + b + " (route " + routes[0].Count + "), " + c + " (" +
                routes[1].Count + "), " + d);

            // Trail: the gem's first mod, scaled by the length of the path to its socket.
            Jewels.Gem flesh = Jewels.Gem.Of(given["PT_Jewel_TrailOfTheFirstAntler"]);
            LootAffixes.Rolled stat = flesh.Affixes[0];
            Mod qmod = LootAffixes.ModOf(stat);
            // A null Overs is read as "no subjects", the same as for mods that have none.
            float qbefore = Flat(qmod.Key, qmod.Overs ?? new Subject[0]);
            Jewels.Place(p, b, flesh, false);
            yield return new WaitForSecondsRealtime(0.3f);
            // The expected length is the route count minus two, leaving out the first entry and
            // the socket: a route of 5 entries expects 3.
            var len = GemEffects.PathLength(pr, b);
            // The window part is optional; without an instance only the numbers are logged.
            TreeWindow qwindow = TreeWindow.Instance;
            if (qwindow != null)
            {
                // Opens only when closed and closes only when open, so the window ends in the
                // closed state.
                if (!TreeWindow.IsOpen) qwindow.Toggle();
                yield return new WaitForSecondsRealtime(1f);
                qwindow.TestFocus(Tree.Nodes[b].Pos, ZoomScale); yield return new WaitForSecondsRealtime(0.8f);
                qwindow.ShowTooltip(Tree.Nodes[b]);
                yield return Shot("trail-tip", 0.6f);
                // The expanded trail panel: the stat and how many passives it covers.
                Line("  Trail side panel: " + qwindow.TestSidePanel);
                // Only the scaled mod and the passive count are kept; the gem and the first mod
                // are discarded.
                GemEffects.TrailSummary(pr, b, out Jewels.Gem _, out Mod _,
                    out Mod sm, out int srung);
                Line("  Trail panel: " + StatText.DescribeMod(sm) + " over " + srung + " passives");
                if (TreeWindow.IsOpen) qwindow.Toggle();
            }
            // Expected to rise by value times length; for example a value of 2 over a path of 3
            // gives +6.
            float qafter = Flat(qmod.Key, qmod.Overs ?? new Subject[0]);
            Line("  Trail: path " + len + " (expected " + (routes[0].Count - 2) + "), " +
                qmod.Key + " " + qbefore.ToString("0.##") + " -> " + qafter.ToString("0.##") +
                " (expected +" + (qmod.Value * len).ToString("0.##") + ")");
            // Removed here because the crowns take socket b next.
            Jewels.TakeOut(p, b);

            // Two flesh crowns at once: expected twice the sum of their rolls.
            Jewels.Gem bone = Jewels.Gem.Of(given["PT_Jewel_DeadCrownFlesh"]);
            Jewels.Gem bone2 = Jewels.Gem.Of(Give(p, "PT_Jewel_DeadCrownFlesh")); // take no chances on uids
            float flat = Flat(Stat.MaxHealthPct, Array.Empty<Subject>());
            // Each crown goes in its own socket, b and c, so both count at once.
            Jewels.Place(p, b, bone, false);
            Jewels.Place(p, c, bone2, false);
            yield return new WaitForSecondsRealtime(0.3f);
            // Twice the sum of the two first rolls; rolls of 3 and 4 give an expected +14 max
            // health %.
            float expected = (bone.Affixes[0].Value + bone2.Affixes[0].Value) * 2f;
            float flesh2 = Flat(Stat.MaxHealthPct, Array.Empty<Subject>());
            // Also logs how many of the family are counted and the family limit, to show that two
            // crowns stay within it.
            Line("  Crown x2 Flesh: max health % " + flat.ToString("0.###") + " -> " +
                flesh2.ToString("0.###") + " (expected +" + expected.ToString("0.###") +
                "); family count " + Jewels.CountIn(bone.Kind) + ", limit " + bone.Kind.FamilyLimit);
            Jewels.TakeOut(p, b);
            Jewels.TakeOut(p, c);

            // Choir: the passives its area grants and the ones it mutes.
            Jewels.Gem ch = Jewels.Gem.Of(given["PT_Jewel_ChoirOfTheUnburied"]);
            Jewels.Place(p, b, ch, false);
            yield return new WaitForSecondsRealtime(0.3f);
            // Read after the wait so the choir's area has been applied.
            var ar = GemEffects.Areas(pr);
            TreeWindow window = TreeWindow.Instance;
            if (window != null)
            {
                // Waits up to 60 × 0.5 s = 30 s for the window to finish building, then carries on
                // either way.
                for (int t = 0; t < 60 && window.Building; t++) yield return new WaitForSecondsRealtime(0.5f);
                if (!TreeWindow.IsOpen) window.Toggle();
                yield return new WaitForSecondsRealtime(1f);
                // Two zoom levels, 0.35 and 0.75, each followed by its own screenshot.
                window.TestFocus(Tree.Nodes[b].Pos, 0.35f); yield return Shot("choir-zone", 4f);
                window.TestFocus(Tree.Nodes[b].Pos, 0.75f); yield return Shot("choir-zone-close", 2f);
                // Reads the muted set from Progress.Current's area effects at this moment and
                // takes the first notable; with none, the tooltip shot is skipped.
                Node pip = Progress.Current.AreaFx.Muted.Select(id => Tree.Nodes[id]).FirstOrDefault(n => n.Size == NodeSize.Notable);
                if (pip != null)
                {
                    window.TestFocus(pip.Pos, ZoomScale);
                    yield return new WaitForSecondsRealtime(0.8f);
                    window.ShowTooltip(pip);
                    yield return Shot("choir-tip", 0.6f);
                }
                if (TreeWindow.IsOpen) window.Toggle();
            }
            // Counts granted ids that the window draws as held; with no window instance this count
            // is 0.
            Line("  Choir progress view: granted look held " +
                ar.Granted.Count(id => TreeWindow.Instance != null && TreeWindow.Instance.LooksHeld(id)) +
                "/" + ar.Granted.Count + ", muted masteries " + ar.Muted.Count(id => Tree.Nodes[id].Size == NodeSize.Mastery) +
                ", muted mastery notables " + ar.Muted.Count(id => Tree.Nodes[id].IsMasteryNotable));
            Line("  Choir at " + b + ": granted smalls " + ar.Granted.Count + ", muted notables " +
                ar.Muted.Count + ", example granted " + string.Join(", ", ar.Granted.Take(3).Select(id => Tree.Nodes[id].Name).ToArray()));
            Jewels.TakeOut(p, b);

            // Amber: one small and one notable in its radius are allocated, then
            // its tooltip lines and extra rows are read.
            Jewels.Gem am;
            // A fresh amber item rather than one from given, cleared of the unidentified flag so
            // it acts as rolled.
            ItemDrop.ItemData amb = Give(p, "PT_Jewel_AmberOfTheFirstRoot");
            if (amb != null && Identify.Unidentified(amb)) amb.m_customData.Remove("pt.unid");
            if (amb == null) Line("  Amber: item not found");
            else
            {
                am = Jewels.Gem.Of(amb);
                Jewels.Place(p, b, am, false);
                yield return new WaitForSecondsRealtime(0.3f);
                // Picks the first jewel area whose jewel is marked Amber; null leaves both test
                // nodes null.
                TreeAreas.Area amArea = TreeAreas.Jewels_(pr, true).FirstOrDefault(a => a.Jewel?.Amber == true);
                // Takes the first unallocated small and the first unallocated notable in that
                // area.
                Node amSmall = amArea != null ? TreeAreas.Members(amArea).FirstOrDefault(n =>
                    n.Size == NodeSize.Small && !pr.Allocated.Contains(n.Id)) : null;
                Node amNotable = amArea != null ? TreeAreas.Members(amArea).FirstOrDefault(n =>
                    n.Size == NodeSize.Notable && !pr.Allocated.Contains(n.Id)) : null;
                // Recorded in touched so the final cleanup deallocates them.
                if (amSmall != null && pr.Allocated.Add(amSmall.Id)) touched.Add(amSmall.Id);
                if (amNotable != null && pr.Allocated.Add(amNotable.Id)) touched.Add(amNotable.Id);
                pr.AfterChange();
                yield return new WaitForSecondsRealtime(0.3f);
                Line("  Amber tooltip lines: small " +
                    (amSmall != null ? string.Join(" / ", GemEffects.TearLines(pr, amSmall).ToArray()) : "-") +
                    "; notable " + (amNotable != null ? string.Join(" / ", GemEffects.TearLines(pr, amNotable).ToArray()) : "-"));
                // Shows the number of extra rows next to whether each node was found, plus the
                // amber's own affix lines.
                Line("  Amber: extra rows " + GemEffects.Areas(pr).Extra.Count + " (allocated in radius: small " +
                    (amSmall != null) + ", notable " + (amNotable != null) + "): " +
                    string.Join(" / ", am.Affixes.Select(r => r.Def.Line(r, false)).ToArray()));
                Jewels.TakeOut(p, b);
            }

            // Tear: a corrupted Magic jewel in the other socket gets its
            // character mods boosted while the Tear is in.
            ItemDrop.ItemData tearItem = given["PT_Jewel_TearOfTheMistMother"];
            // Uses the first base jewel kind; with no bases nothing is given and the Tear test is
            // skipped.
            Jewels.Kind baseKind = Jewels.Bases.FirstOrDefault();
            ItemDrop.ItemData tearBase = baseKind != null ? Give(p, baseKind.Id) : null;
            if (tearBase == null) Line("  Tear: no base jewel to test with");
            else
            {
                if (Identify.Unidentified(tearBase)) tearBase.m_customData.Remove("pt.unid");
                List<Mod> mods = new List<Mod>();
                // Up to 60 fixed seeds. Each attempt clears the stored roll data and rolls Magic
                // again, stopping at the first roll that has a character mod with no gates whose
                // key ends in "Flat" or starts with "Attr". If no seed matches, the last roll's
                // mods are used.
                for (int seed = 1; seed <= 60; seed++)
                {
                    tearBase.m_customData.Remove("pt.gear");
                    LootRoller.Generate(tearBase, 120, ItemRarity.Magic, 0f, new System.Random(seed), "selftest", out string _);
                    // Keeps only known mods on character-targeted affixes; a missing envelope
                    // gives an empty list.
                    mods = GearEnvelope.Of(tearBase)?.Affixes.Where(x => x.Target == LootCatalog.Target.Character)
                        .SelectMany(x => Enumerable.Range(0, x.Mods.Count).Where(k => x.Mods[k].Known).Select(k => x.ModAt(k)))
                        .ToList() ?? new List<Mod>();
                    if (mods.Any(m => m.Gates == null && (m.Key.ToString().EndsWith("Flat") || m.Key.ToString().StartsWith("Attr"))))
                        break;
                }
                // Corrupted before any reading, because the boost applies to corrupted Magic
                // jewels.
                ItemCorruption.Set(tearBase);
                // Three readings per mod: before is with nothing socketed, after is with the base
                // jewel in c, and opposite is with the Tear also in b.
                List<float> before = mods.Select(m => Flat(m.Key, m.Overs ?? new Subject[0])).ToList();
                Jewels.Place(p, c, Jewels.Gem.Of(tearBase), false);
                pr.AfterChange();
                yield return new WaitForSecondsRealtime(0.3f);
                List<float> after = mods.Select(m => Flat(m.Key, m.Overs ?? new Subject[0])).ToList();
                Jewels.Place(p, b, Jewels.Gem.Of(tearItem), false);
                pr.AfterChange();
                yield return new WaitForSecondsRealtime(0.3f);
                List<float> opposite = mods.Select(m => Flat(m.Key, m.Overs ?? new Subject[0])).ToList();
                float boost = GemEffects.CorruptMagicBoost(pr);
                // The item in socket c, checked below to see whether its tooltip counts as
                // boosted.
                ItemDrop.ItemData opp = Jewels.ItemOf(Jewels.GemIn(c));
                Line("  Tear: corrupted " + ItemCorruption.Is(tearItem) +
                    ", line " + string.Join(" / ", Jewels.Gem.Of(tearItem).Affixes.Select(r => r.Def.Line(r, false)).ToArray()) +
                    "; magic corrupted jewel " + GemEffects.CorruptMagic(tearBase) + ", boost +" + (boost * 100f).ToString("0") + "%, socket tooltip boosted " +
                    (opp != null && GemEffects.CorruptMagic(opp)));
                // Compares the jewel's own gain with its gain alongside the Tear. For example,
                // before 10, after 15 and opposite 16 give 5 and 6, a ratio of x1.20, against
                // x1.20 expected for a boost of 0.2. Gains under 0.00001 skip the ratio.
                for (int i = 0; i < mods.Count; i++)
                {
                    float fromJewel = after[i] - before[i], fromTear = opposite[i] - before[i];
                    Line("  Tear: " + mods[i].Key + " from the jewel " + fromJewel.ToString("0.####") +
                        " -> with the Tear " + fromTear.ToString("0.####") + (Mathf.Abs(fromJewel) > 0.00001f
                        ? " (x" + (fromTear / fromJewel).ToString("0.00") + ", expected x" + (1f + boost).ToString("0.00") + ")"
                        : " (stat not read directly)"));
                }
                // Both sockets are emptied and recomputed before the amber drawing test uses b.
                Jewels.TakeOut(p, b);
                Jewels.TakeOut(p, c);
                pr.AfterChange();
            }

            // The amber zone as the tree window draws it.
            ItemDrop.ItemData amberItem = Give(p, "PT_Jewel_AmberOfTheFirstRoot");
            // A second amber given only for the window shots and the zone figures.
            if (amberItem != null)
            {
                if (Identify.Unidentified(amberItem)) amberItem.m_customData.Remove("pt.unid");
                Jewels.Place(p, b, Jewels.Gem.Of(amberItem), false);
                yield return new WaitForSecondsRealtime(0.3f);
                TreeWindow window2 = TreeWindow.Instance;
                if (window2 != null)
                {
                    // Same build wait as for the choir, up to 30 s.
                    for (int t = 0; t < 60 && window2.Building; t++) yield return new WaitForSecondsRealtime(0.5f);
                    if (!TreeWindow.IsOpen) window2.Toggle();
                    yield return new WaitForSecondsRealtime(1f);
                    window2.TestFocus(Tree.Nodes[b].Pos, 0.35f); yield return Shot("amber-zone", 3.5f);
                    window2.TestFocus(Tree.Nodes[b].Pos, 0.75f); yield return Shot("amber-zone-close", 1.5f);
                    if (TreeWindow.IsOpen) window2.Toggle();
                }
                // With no amber area found, the radius and node count are logged as 0.
                TreeAreas.Area amAr = TreeAreas.Jewels_(pr, true).FirstOrDefault(a => a.Jewel?.Amber == true);
                Line("  Amber zone: amber " + (amAr?.Jewel?.Amber ?? false) + ", radius " + (amAr != null ? amAr.Radius : 0f) + ", nodes " +
                    (amAr == null ? 0 : TreeAreas.Members(amAr).Count));
                Jewels.TakeOut(p, b);
            }
            else Line("  Amber: item not found");

            // The ring: a small inside it can be allocated free, one outside cannot.
            Jewels.Gem circlet = Jewels.Gem.Of(given["PT_Jewel_CircletOfEmeraldFlame"]);
            // Fire resistance before the circlet goes in, compared at the end of the ring log
            // line.
            float fire = Flat(Stat.ResistancePct, new Subject[] { Subject.Fire });
            Jewels.Place(p, c, circlet, false);
            yield return new WaitForSecondsRealtime(0.3f);
            // The area whose socket is c, which is where the circlet was placed.
            TreeAreas.Area ring = TreeAreas.Jewels_(pr, true).FirstOrDefault(a => a.Socket == c);
            int inArea = ring == null ? 0 : TreeAreas.Members(ring).Count;
            // The first ring member that FreeAllocatable accepts; expected to be free.
            Node ringSmall = ring == null ? null : TreeAreas.Members(ring).FirstOrDefault(n =>
                TreeAreas.FreeAllocatable(pr, n));
            // Any small node closer to socket c than the ring's inner radius, which lies inside
            // the hole and is expected not to be free.
            Node innerSmall = ring == null ? null : Tree.Nodes.Values.FirstOrDefault(n =>
                n.Size == NodeSize.Small && n.Id != c && Vector2.Distance(n.Pos, Tree.Nodes[c].Pos) < ring.Inner);
            TreeWindow ringWindow = TreeWindow.Instance;
            if (ringWindow != null)
            {
                for (int t = 0; t < 60 && ringWindow.Building; t++) yield return new WaitForSecondsRealtime(0.5f);
                if (!TreeWindow.IsOpen) ringWindow.Toggle();
                yield return new WaitForSecondsRealtime(1f);
                ringWindow.TestFocus(Tree.Nodes[c].Pos, 0.30f); yield return Shot("ring-zone", 3.5f);
                ringWindow.TestFocus(Tree.Nodes[c].Pos, 0.60f); yield return Shot("ring-zone-close", 1.5f);
                if (TreeWindow.IsOpen) ringWindow.Toggle();
            }
            Line("  Ring: radius " + (ring?.Radius ?? 0f) + ", inner " + (ring?.Inner ?? 0f) +
                ", nodes in ring " + inArea + ", ring small free " + (ringSmall != null && TreeAreas.FreeAllocatable(pr, ringSmall)) +
                ", inner small free " + (innerSmall != null && TreeAreas.FreeAllocatable(pr, innerSmall)) +
                " (expected True, False); fire resistance " + fire.ToString("0.###") + " -> " +
                Flat(Stat.ResistancePct, new Subject[] { Subject.Fire }).ToString("0.###"));
            if (ring != null)
            {
                // Free ids are taken once and used for both the mastery notable check and the edge
                // search.
                HashSet<string> free = TreeAreas.FreeIds(pr);
                // The first unallocated mastery notable in the ring; both free and allocatable are
                // expected to be True.
                Node bigOut = TreeAreas.Members(ring).FirstOrDefault(n =>
                    n.IsMasteryNotable && !pr.Allocated.Contains(n.Id));
                Line("  Ring mastery notable " + (bigOut?.Id ?? "-") + ": free " + (bigOut != null && free.Contains(bigOut.Id)) +
                    ", can allocate " + (bigOut != null && pr.CanAllocate(bigOut.Id)) + " (expected True, True)");

                // A free small in the ring with no allocated neighbour, and a
                // free neighbour of it outside the ring.
                Node stem = null;
                string outside = null;
                // Searches for a small ring node that is unallocated, free and has no allocated
                // neighbour, together with a neighbour outside the ring that is free and
                // unallocated.
                foreach (Node n in TreeAreas.Members(ring))
                {
                    if (n.Size != NodeSize.Small || pr.Allocated.Contains(n.Id) ||
                        !free.Contains(n.Id)) continue;
                    if (Tree.Around(n).Any(pr.Allocated.Contains)) continue;
                    string ns = Tree.Around(n).FirstOrDefault(x => !TreeAreas.InAreaFor(ring, Tree.Nodes[x]) &&
                        free.Contains(x) && !pr.Allocated.Contains(x));
                    if (ns != null) { stem = n; outside = ns; break; }
                }
                if (stem != null)
                {
                    // After taking the edge node, the outside neighbour is expected to stay
                    // unallocatable. The stem is undone directly rather than through touched.
                    bool took = pr.Allocate(stem.Id);
                    Line("  Ring edge " + stem.Id + " taken " + took + "; outside neighbour " + outside +
                        " can allocate " + pr.CanAllocate(outside) + " (expected True, False)");
                    if (took) { pr.Allocated.Remove(stem.Id); pr.AfterChange(); }
                }
                else Line("  Ring edge: no ring node with a free outside neighbour found");
            }
            // The circlet is removed before the heart uses b.
            Jewels.TakeOut(p, c);

            // Mountain heart: rerolled until it grants a start other than the
            // owned one. The node past that start is taken, and must drop again
            // once the heart is removed.
            Jewels.Gem heart = Jewels.Gem.Of(given["PT_Jewel_HeartOfTheMountainMother"]);
            // The start granted by the heart comes from the path named by its first affix. Up to
            // 12 new hearts are given while that start equals own; after that the last one is used
            // even if it still matches.
            string farmStart = TreePaths.GateOf(LootAffixes.PathOf(heart.Affixes[0].Ref));
            for (int t = 0; t < 12 && farmStart == own; t++)
            {
                heart = Jewels.Gem.Of(Give(p, "PT_Jewel_HeartOfTheMountainMother"));
                farmStart = TreePaths.GateOf(LootAffixes.PathOf(heart.Affixes[0].Ref));
            }
            Line("  heart line: " + heart.Affixes[0].Def.Line(heart.Affixes[0], false));
            Jewels.Place(p, b, heart, false);
            yield return new WaitForSecondsRealtime(0.3f);
            // The first unallocated neighbour of the granted start, or null when the start is null
            // or missing from the tree.
            string next = farmStart != null && Tree.Nodes.ContainsKey(farmStart)
                ? Tree.Around(Tree.Nodes[farmStart]).FirstOrDefault(x => !pr.Allocated.Contains(x)) : null;
            // Checked before the window opens, so the allocation below rests on this earlier
            // answer.
            bool qnext = next != null && pr.CanAllocate(next);
            TreeWindow heartWindow = TreeWindow.Instance;
            // Skipped without a granted start, because the focus step indexes the tree by it.
            if (heartWindow != null && farmStart != null)
            {
                if (!TreeWindow.IsOpen) heartWindow.Toggle();
                yield return new WaitForSecondsRealtime(1f);
                heartWindow.TestFocus(Tree.Nodes[farmStart].Pos, 0.45f);
                yield return Shot("heart-arrow", 1.5f);
                Line("  heart: window can queue next to the granted start " +
                    (next != null && heartWindow.CanQueue(Tree.Nodes[next])) + " (expected True)");
                if (TreeWindow.IsOpen) heartWindow.Toggle();
            }
            // Allocates only when qnext was true, and records the node for the cleanup.
            bool taken = qnext && pr.Allocate(next);
            if (taken) touched.Add(next);
            // DroppedWithoutSocket is read while the heart is still in b, giving the count that
            // removal should drop.
            Line("  Mountain heart: start " + farmStart + " (own " + own + "), granted " +
                pr.JewelGates.Contains(farmStart) + ", next to it can allocate " +
                qnext + ", allocated " + taken + ", starts taken " + pr.GatesTaken +
                ", would drop on removal " + pr.DroppedWithoutSocket(b).Count);
            // After removal and a 0.5 s wait, the granted start and the node past it are both
            // expected to be gone.
            Jewels.TakeOut(p, b);
            yield return new WaitForSecondsRealtime(0.5f);
            Line("  heart removed: granted " + pr.JewelGates.Contains(farmStart) +
                " (expected False), node past its start still allocated " +
                (next != null && pr.Allocated.Contains(next)) + " (expected False)");

            // Put the touched nodes back as they were.
            foreach (string id in touched)
                pr.Allocated.Remove(id);
            // One recompute after every node in touched has been removed.
            pr.AfterChange();

            // Loot: who drops what, and how often, and the tables as the data holds them.
            foreach (string key in new[] { "eikthyr-jewel", "bonemass-jewel", "yagluth-jewel", "fader-jewel" })
                ZoneSystem.instance.RemoveGlobalKey("pt_loot_first_" + key);
            // The four first-drop world keys are cleared just above, so these rolls start as if
            // none of those jewels had dropped yet.
            string[] bosses = { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader", "PT_MistMother" };
            foreach (string boss in bosses)
            {
                Dictionary<string, int> seen = new Dictionary<string, int>();
                // A fixed seed per boss makes each boss's 2000 kills repeat exactly and
                // independent of the order of the bosses.
                System.Random rng = new System.Random(5);
                for (int kill = 0; kill < 2000; kill++)
                {
                    // Each kill has its own EventId, "b0" to "b1999", at level 100 in Meadows.
                    LootDrops.Context ctx = new LootDrops.Context
                    {
                        Source = "boss", Creature = boss, Level = 100, Gate = p,
                        Biome = "Meadows", EventId = "b" + kill
                    };
                    // Only rewards whose prefab name maps to a Unique jewel are counted.
                    foreach (LootDrops.Reward r in LootDrops.Roll(ctx, rng))
                        if (r.Prefab != null && Jewels.Find(r.Prefab.name)?.Rarity == ItemRarity.Unique)
                            seen[r.Prefab.name] = seen.TryGetValue(r.Prefab.name, out int q) ? q + 1 : 1;
                }
                // Strips the prefix from names and lists each table for this boss with the state
                // of its first-drop key.
                Line("  " + boss + ": " + string.Join(", ", seen.Select(kv => kv.Key.Replace("PT_Jewel_", "") + " " + kv.Value).ToArray()) +
                    " in 2000 kills; world first-drop keys: " + string.Join(",", LootCatalog_Tables().Where(t => t.Creatures.Contains(boss))
                        .Select(t => t.Id + "=" + ZoneSystem.instance.GetGlobalKey("pt_loot_first_" + t.Id)).ToArray()));
            }

            // Restore the path if a temporary one was set.
            if (pathAway)
            {
                // Undoes the borrowed path the same way as the early exit does, and recomputes.
                if (priorPath == null) p.m_customData.Remove("pt.path");
                else p.m_customData["pt.path"] = priorPath;
                pr.AfterChange();
            }
        }
    }
}
