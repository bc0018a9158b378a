/*
 * Runs one step of a self-test coroutine that exercises each boss jewel in the passive tree and
 * reports every check through Line. It first empties all sockets. It then hands out the jewels
 * and, if no start is owned yet, sets a temporary path. It allocates the roads to the three
 * nearest sockets and places each jewel in turn, comparing stat totals before and after and taking
 * tree-view screenshots along the way. Every node it allocates goes into one set, which is
 * released at the end. Then it simulates boss loot drops and puts back the saved path, so the step
 * must run to completion to leave the character as it was.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Places every boss jewel in turn, checks what it does to the tree and the stats, and
        // writes the results with Line. Sockets and nodes taken for the test are freed again.
        private static IEnumerator BossJewelsStep(Player p)
        {
            Progress pr = Progress.Current;
            // Every before/after comparison in this step goes through this one reader of pr.Total,
            // so both readings use the same progress object and the same subject filter.
            float value(Stat stat, params Subject[] over) => pr.Total(stat, over);

            // Empty every socket first.
            foreach (Node n in Tree.Nodes.Values)
                if (n.Size == NodeSize.Socket && Jewels.GemIn(p, n.Id) != null) Jewels.TakeOut(p, n.Id);

            // 1. Give every boss jewel.
            string[] bossItems = { "PT_Jewel_TrailOfTheFirstAntler",
                "PT_Jewel_ChoirOfTheUnburied", "PT_Jewel_HeartOfTheMountainMother",
                "PT_Jewel_DeadCrownFlesh", "PT_Jewel_DeadCrownBreath",
                "PT_Jewel_DeadCrownSpirit", "PT_Jewel_DeadCrownVeil",
                "PT_Jewel_CircletOfEmeraldFlame", "PT_Jewel_TearOfTheMistMother" };
            // Keyed by prefab so the sections below can fetch the first copy of each jewel by
            // name; a later Give for the same prefab creates a separate item and leaves this entry
            // alone.
            var unique = new Dictionary<string, ItemDrop.ItemData>();
            foreach (string prefab in bossItems)
            {
                ItemDrop.ItemData it = Give(p, prefab);
                unique[prefab] = it;
                Line($"  {prefab} {Rarity.Of(it)} unidentified {Identify.Unidentified(it)}: {JewelTest(it)}");
            }
            // The log line above records the state as given; only afterwards is the "pt.unid" mark
            // removed, so every jewel placed below is identified.
            foreach (ItemDrop.ItemData it in unique.Values) if (Identify.Unidentified(it)) it.m_customData.Remove("pt.unid");

            // Takes the first gate the progress already owns; null means this character has no
            // start yet.
            string own = Tree.Gates.FirstOrDefault(g => pr.Owns(g));
            // Null here means the key was absent, and the restore at the end then removes the key
            // instead of writing a value back.
            string savedPath = p.m_customData.TryGetValue("pt.path", out string previous) ? previous : null;
            // A temporary path is set only when nothing is owned and at least one path exists; the
            // same flag later decides whether the path is put back.
            bool setTempPath = own == null && TreePaths.All.Count > 0;
            if (setTempPath)
            {
                // The jewels work from the player's own start, which this character may not
                // have chosen yet. Give it a path so the sockets below are reachable (and put the
                // path back afterwards, the test must leave as little behind as possible).
                p.m_customData["pt.path"] = TreePaths.All[0].Key;
                // Recalculates after the custom-data change so that Owns sees the new path; if it
                // still finds no gate, the path's own gate from GateOf is used.
                pr.AfterChange();
                own = Tree.Gates.FirstOrDefault(g => pr.Owns(g)) ?? TreePaths.GateOf(TreePaths.All[0]);
            }
            var sockets = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket).OrderBy(n => n.Id).ToList();
            Line($"  own start {own}{(setTempPath ? $" (temporary path, was '{savedPath}')" : "")}, sockets {sockets.Count}, allocated {pr.Allocated.Count}");
            // Stops before anything is allocated when there is no start or fewer than three
            // sockets.
            if (own == null || sockets.Count < 3)
            {
                if (setTempPath)
                {
                    if (savedPath == null) p.m_customData.Remove("pt.path");
                    else p.m_customData["pt.path"] = savedPath;
                    pr.AfterChange();
                }
                yield break;
            }

            // The three sockets with the shortest roads from the own start; the roads to them
            // are allocated for the test.
            var route = sockets.Select(n => Road(own, n)).Where(r => r.Count > 1).OrderBy(r => r.Count).Take(3).ToList();
            if (route.Count < 2)
            {
                Line($"  only {route.Count} socket road(s) found from {own}");
                if (setTempPath)
                {
                    if (savedPath == null) p.m_customData.Remove("pt.path");
                    else p.m_customData["pt.path"] = savedPath;
                    pr.AfterChange();
                }
                yield break;
            }
            var allocatedForTest = new HashSet<string>();
            foreach (List<string> r in route) foreach (string id in r.Skip(1))
                if (pr.Allocated.Add(id)) allocatedForTest.Add(id);
            pr.AfterChange();
            // The socket is the last id of each road; s2 is null when only two roads were found
            // and is used only in the log.
            string s0 = route[0].Last(), s1 = route[1].Last(), s2 = route.Count > 2 ? route[2].Last() : null;
            Line($"  test sockets {s0} (route {route[0].Count}), {s1} ({route[1].Count}), {s2}");

            // The Trail: its bonus grows with the length of the path to the socket.
            Jewels.Gem trail = Jewels.Gem.Of(unique["PT_Jewel_TrailOfTheFirstAntler"]);
            LootAffixes.Rolled author = trail.Affixes[0];
            // The Trail's first affix supplies the stat key and subject filter that are measured;
            // a null subject list becomes an empty array so the reader gets a valid params
            // argument.
            Mod originalMod = LootAffixes.ModOf(author);
            Subject[] overs = originalMod.Overs ?? new Subject[0];
            float start = value(originalMod.Key, overs);
            Jewels.Place(p, s0, trail);
            // Waits in unscaled real time, so the pause still passes when game time is stopped,
            // before the effect is read back.
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);

            int pathLen = GemEffects.PathLength(pr, s0);
            TreeWindow win = TreeWindow.Instance;
            if (win != null)
            {
                // The window is toggled open only if it is closed here, and toggled shut only if
                // it is still open at the end, so each screenshot block leaves the window closed.
                if (!TreeWindow.IsOpen) win.Toggle();
                yield return new WaitForSecondsRealtime(1f);
                win.TestFocus(Tree.Nodes[s0].Pos, LumShare); // zoom in on the socket
                yield return new WaitForSecondsRealtime(0.8f);
                win.ShowTooltip(Tree.Nodes[s0]);            // pops the panel
                yield return Shot("trail-tip", 0.6f);
                Line($"  Trail side panel: {win.TestSidePanel}");
                // Only the summarised mod and the passive count are used; the other two outputs
                // are discarded.
                GemEffects.TrailSummary(pr, s0, out _, out _, out Mod summary, out int length);
                Line($"  Trail panel: {StatText.DescribeMod(summary)} over {length} passives");
                if (TreeWindow.IsOpen) win.Toggle();
            }
            // Worked example: a road of 5 ids is the start, three passives and the socket, so the
            // expected path is 5 − 2 = 3. With an affix value of 2, the stat should rise by 2 × 3
            // = 6.
            Line($"  Trail: path {pathLen} (expected {route[0].Count - 2}), {originalMod.Key} {start:0.##} -> {value(originalMod.Key, overs):0.##} (expected +{originalMod.Value * pathLen:0.##})");
            Jewels.TakeOut(p, s0);

            // 2. Two Flesh crowns side by side: max health and the family count.
            Jewels.Gem flesh = Jewels.Gem.Of(unique["PT_Jewel_DeadCrownFlesh"]);
            // The second Flesh crown is a fresh item, because the same gem cannot sit in two
            // sockets.
            Jewels.Gem fleshCopy = Jewels.Gem.Of(Give(p, "PT_Jewel_DeadCrownFlesh"));
            // The baseline is read before either crown is placed, so the logged change covers
            // both.
            float fleshOneAlone = value(Stat.MaxHealthPct);
            Jewels.Place(p, s0, flesh);
            Jewels.Place(p, s1, fleshCopy);
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            // The expected rise is the sum of both rolled values times two; for example, rolls of
            // 3 and 4 expect +14.
            float pairedOne = (flesh.Affixes[0].Value + fleshCopy.Affixes[0].Value) * 2;
            Line($"  Crown x2 Flesh: max health % {fleshOneAlone:0.###} -> {value(Stat.MaxHealthPct):0.###} (expected +{pairedOne:0.###}); family count {Jewels.CountIn(flesh.Kind)}, limit {flesh.Kind.FamilyLimit}");
            Jewels.TakeOut(p, s0); Jewels.TakeOut(p, s1);

            // 3. The Choir: granted smalls and muted notables around the socket.
            Jewels.Gem choir = Jewels.Gem.Of(unique["PT_Jewel_ChoirOfTheUnburied"]);
            Jewels.Place(p, s0, choir);
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            // Area effects are captured right after placement, before the window work, and the
            // counts logged below come from this snapshot.
            GemEffects.AreaFx fx = GemEffects.Areas(pr);
            TreeWindow choirWin = TreeWindow.Instance;
            if (choirWin != null)
            {
                // Waits at most 60 × 0.5 s = 30 s for the window to finish building before opening
                // it.
                for (int tries = 0; tries < 60 && choirWin.Building; tries++)
                    yield return new WaitForSecondsRealtime(0.5f);
                if (!TreeWindow.IsOpen) choirWin.Toggle();
                yield return new WaitForSecondsRealtime(1f);
                // Two zoom levels around the socket, 0.35 then 0.75, give a wide shot and a close
                // shot of the same zone.
                choirWin.TestFocus(Tree.Nodes[s0].Pos, 0.35f);
                yield return Shot("choir-zone", 4f);
                choirWin.TestFocus(Tree.Nodes[s0].Pos, 0.75f);
                yield return Shot("choir-zone-close", 2f);
                // Reads the live AreaFx from Progress.Current rather than the snapshot, and takes
                // the first muted node that is a notable for the tooltip shot.
                Node mutedNotable = Progress.Current.AreaFx.Muted.Select(id => Tree.Nodes[id]).FirstOrDefault(n => n.Size == NodeSize.Notable);
                if (mutedNotable != null)
                {
                    choirWin.TestFocus(mutedNotable.Pos, LumShare);
                    yield return new WaitForSecondsRealtime(0.8f);
                    choirWin.ShowTooltip(mutedNotable);
                    yield return Shot("choir-tip", 0.6f);
                }
                if (TreeWindow.IsOpen) choirWin.Toggle();
            }
            // Granted nodes count as held only while a window instance exists; with no window this
            // count is always zero.
            Line($"  Choir progress view: granted look held {fx.Granted.Count(id => TreeWindow.Instance != null && TreeWindow.Instance.LooksHeld(id))}/{fx.Granted.Count}, muted masteries {fx.Muted.Count(id => Tree.Nodes[id].Size == NodeSize.Mastery)}, muted mastery notables {fx.Muted.Count(id => Tree.Nodes[id].IsMasteryNotable)}");
            Line($"  Choir at {s0}: granted smalls {fx.Granted.Count}, muted notables {fx.Muted.Count}, example granted {string.Join(AgComma, fx.Granted.Take(3).Select(id => Tree.Nodes[id].Name).ToArray())}");
            Jewels.TakeOut(p, s0);

            // 4. The Amber: tooltip lines and extra rows for allocated nodes in its radius.
            ItemDrop.ItemData amberItem = Give(p, "PT_Jewel_AmberOfTheFirstRoot");
            // The Amber is not in the first list, so it is given here and its unidentified mark is
            // cleared by hand.
            if (amberItem != null && Identify.Unidentified(amberItem)) amberItem.m_customData.Remove("pt.unid");
            Jewels.Gem amber = Jewels.Gem.Of(amberItem);
            Jewels.Place(p, s0, amber);
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            TreeAreas.Area amberArea = TreeAreas.Jewels_(pr, true).FirstOrDefault(a => a.Socket == s0);
            // An unallocated small node and an unallocated notable inside the Amber's area are
            // picked so that allocating them shows the extra rows; either is null when the area is
            // missing or holds none.
            Node small = amberArea != null ? TreeAreas.Members(amberArea).FirstOrDefault(n => n.Size == NodeSize.Small && !pr.Allocated.Contains(n.Id)) : null;
            Node notable = amberArea != null ? TreeAreas.Members(amberArea).FirstOrDefault(n => n.Size == NodeSize.Notable && !pr.Allocated.Contains(n.Id)) : null;
            // Recorded in the shared set so these nodes are released together with the road nodes
            // at the end.
            if (small != null && pr.Allocated.Add(small.Id)) allocatedForTest.Add(small.Id);
            if (notable != null && pr.Allocated.Add(notable.Id)) allocatedForTest.Add(notable.Id);
            pr.AfterChange();
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            Line($"  Amber tooltip lines: small {(small != null ? string.Join(" / ", GemEffects.TearLines(pr, small).ToArray()) : "-")}; notable {(notable != null ? string.Join(" / ", GemEffects.TearLines(pr, notable).ToArray()) : "-")}");
            Line($"  Amber: extra rows {GemEffects.Areas(pr).Extra.Count} (allocated in radius: small {small != null}, notable {notable != null}): {string.Join(" / ", amber.Affixes.Select(r => r.Def.Line(r, false)).ToArray())}");
            Jewels.TakeOut(p, s0);

            // 5. The Tear: boosts the stats of a corrupted magic jewel.
            ItemDrop.ItemData tear = unique["PT_Jewel_TearOfTheMistMother"];
            // Uses the first base kind; with no bases the Tear check is skipped and only a log
            // line is written.
            Jewels.Kind baseKind = Jewels.Bases.FirstOrDefault();
            ItemDrop.ItemData baseJewel = baseKind != null ? Give(p, baseKind.Id) : null;
            if (baseJewel == null)
            {
                Line("  Tear: no base jewel to test with");
            }
            else
            {
                if (Identify.Unidentified(baseJewel)) baseJewel.m_customData.Remove("pt.unid");
                var mods = new List<Mod>();
                // Fixed seeds 1..60 make the roll repeatable. Clearing "pt.gear" before each seed
                // lets Generate roll afresh. The loop stops at the first roll that has a character
                // mod without Gates whose key ends in "Flat" or starts with "Attr"; if no seed
                // matches, the mods from seed 60 are used.
                for (int seed = 1; seed <= 60; seed++)
                {
                    baseJewel.m_customData.Remove("pt.gear");
                    LootRoller.Generate(baseJewel, 120, ItemRarity.Magic, 0f, new System.Random(seed), "selftest", out _);
                    // Collects the known mods of character-targeted affixes, each turned into a
                    // Mod through ModAt, and falls back to an empty list when there is no
                    // envelope.
                    mods = GearEnvelope.Of(baseJewel)?.Affixes
                        .Where(x => x.Target == LootCatalog.Target.Character)
                        .SelectMany(x => Enumerable.Range(0, x.Mods.Count).Where(k => x.Mods[k].Known).Select(k => x.ModAt(k)))
                        .ToList() ?? new List<Mod>();
                    if (mods.Any(m => m.Gates == null && (m.Key.ToString().EndsWith("Flat") || m.Key.ToString().StartsWith("Attr")))) break;
                }
                // The jewel is corrupted before it is placed, so the first reading with it already
                // includes that state.
                ItemCorruption.Set(baseJewel);
                // Three readings per mod: without the jewel, with the jewel in s1, and with the
                // Tear added in s0 while the jewel stays in place.
                List<float> before = mods.Select(m => value(m.Key, m.Overs ?? new Subject[0])).ToList();
                Jewels.Place(p, s1, Jewels.Gem.Of(baseJewel));
                pr.AfterChange();
                yield return new WaitForSecondsRealtime(ArenaBumpsMax);
                List<float> withJewel = mods.Select(m => value(m.Key, m.Overs ?? new Subject[0])).ToList();
                Jewels.Place(p, s0, Jewels.Gem.Of(tear));
                pr.AfterChange();
                yield return new WaitForSecondsRealtime(ArenaBumpsMax);
                List<float> withTear = mods.Select(m => value(m.Key, m.Overs ?? new Subject[0])).ToList();
                float boost = GemEffects.CorruptMagicBoost(pr);
                // Reads the gem back out of s1 to check the socketed copy as well as the original
                // item.
                ItemDrop.ItemData socketed = Jewels.ItemOf(Jewels.GemIn(s1));
                Line($"  Tear: corrupted {ItemCorruption.Is(tear)}, line {string.Join(" / ", Jewels.Gem.Of(tear).Affixes.Select(r => r.Def.Line(r, false)).ToArray())}; magic corrupted jewel {GemEffects.CorruptMagic(baseJewel)}, boost +{boost * 100f:0}%, socket tooltip boosted {socketed != null && GemEffects.CorruptMagic(socketed)}");
                for (int k = 0; k < mods.Count; k++)
                {
                    // Both gains are measured from the same baseline. For example, if the jewel
                    // adds 10 and boost is 0.25, the Tear reading should show 12.5, a ratio of
                    // ×1.25.
                    float fromJewel = withJewel[k] - before[k];
                    float fromTear = withTear[k] - before[k];
                    Line($"  Tear: {mods[k].Key} from the jewel {fromJewel:0.####} -> with the Tear {fromTear:0.####}"
                        + (Mathf.Abs(fromJewel) > 1e-05f ? $" (x{fromTear / fromJewel:0.00}, expected x{1f + boost:0.00})" : " (stat not read directly)"));
                }
                Jewels.TakeOut(p, s0);
                Jewels.TakeOut(p, s1);
                pr.AfterChange();
            }

            // 6. The Amber's zone in the tree view.
            ItemDrop.ItemData amberAgain = Give(p, "PT_Jewel_AmberOfTheFirstRoot");
            if (amberAgain == null)
            {
                Line("  Amber: item not found");
            }
            else
            {
                if (Identify.Unidentified(amberAgain)) amberAgain.m_customData.Remove("pt.unid");
                Jewels.Place(p, s0, Jewels.Gem.Of(amberAgain));
                yield return new WaitForSecondsRealtime(ArenaBumpsMax);
                TreeWindow amberWin = TreeWindow.Instance;
                if (amberWin != null)
                {
                    for (int tries = 0; tries < 60 && amberWin.Building; tries++)
                        yield return new WaitForSecondsRealtime(0.5f);
                    if (!TreeWindow.IsOpen) amberWin.Toggle();
                    yield return new WaitForSecondsRealtime(1f);
                    amberWin.TestFocus(Tree.Nodes[s0].Pos, 0.35f);
                    yield return Shot("amber-zone", 3.5f);
                    amberWin.TestFocus(Tree.Nodes[s0].Pos, 0.75f);
                    yield return Shot("amber-zone-close", 1.5f);
                    if (TreeWindow.IsOpen) amberWin.Toggle();
                }
                TreeAreas.Area zone = TreeAreas.Jewels_(pr, true).FirstOrDefault(a => a.Socket == s0);
                // Each value falls back to false or zero when no area is found for the socket.
                Line($"  Amber zone: amber {zone?.Jewel?.Amber ?? false}, radius {(zone != null ? zone.Radius : 0f)}, nodes {(zone != null ? TreeAreas.Members(zone).Count : 0)}");
                Jewels.TakeOut(p, s0);
            }

            // 7. The Circlet: a ring of free nodes around the socket.
            Jewels.Gem circlet = Jewels.Gem.Of(unique["PT_Jewel_CircletOfEmeraldFlame"]);
            // Fire resistance is read before the Circlet goes into s1 and logged again after
            // placement.
            float fireBefore = value(Stat.ResistancePct, Subject.Fire);
            Jewels.Place(p, s1, circlet);
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            TreeAreas.Area ring = TreeAreas.Jewels_(pr, true).FirstOrDefault(a => a.Socket == s1);
            int ringCount = ring != null ? TreeAreas.Members(ring).Count : 0;
            // A free ring node should be an unallocated small inside the ring's members.
            Node ringSmall = ring != null ? TreeAreas.Members(ring).FirstOrDefault(n => n.Size == NodeSize.Small && !pr.Allocated.Contains(n.Id)) : null;
            // The inner check searches the whole tree for a small node closer to s1 than the
            // ring's inner edge, which should not be free.
            Node innerSmall = ring != null ? Tree.Nodes.Values.FirstOrDefault(n => n.Size == NodeSize.Small && n.Id != s1
                && Vector2.Distance(n.Pos, Tree.Nodes[s1].Pos) < ring.Inner) : null;
            TreeWindow ringWin = TreeWindow.Instance;
            if (ringWin != null)
            {
                for (int tries = 0; tries < 60 && ringWin.Building; tries++)
                    yield return new WaitForSecondsRealtime(0.5f);
                if (!TreeWindow.IsOpen) ringWin.Toggle();
                yield return new WaitForSecondsRealtime(1f);
                ringWin.TestFocus(Tree.Nodes[s1].Pos, ArenaBumpsMax);
                yield return Shot("ring-zone", 3.5f);
                ringWin.TestFocus(Tree.Nodes[s1].Pos, 0.6f);
                yield return Shot("ring-zone-close", 1.5f);
                if (TreeWindow.IsOpen) ringWin.Toggle();
            }
            Line($"  Ring: radius {ring?.Radius ?? 0f}, inner {ring?.Inner ?? 0f}, nodes in ring {ringCount}, ring small free {ringSmall != null && TreeAreas.FreeAllocatable(pr, ringSmall)}, inner small free {innerSmall != null && TreeAreas.FreeAllocatable(pr, innerSmall)} (expected True, False); fire resistance {fireBefore:0.###} -> {value(Stat.ResistancePct, Subject.Fire):0.###}");
            if (ring != null)
            {
                // The free-id set is taken once and used by both the mastery-notable check and the
                // edge search.
                var free = TreeAreas.FreeIds(pr, null);
                Node ringNotable = TreeAreas.Members(ring).FirstOrDefault(n => n.IsMasteryNotable && !pr.Allocated.Contains(n.Id));
                Line($"  Ring mastery notable {ringNotable?.Id ?? "-"}: free {ringNotable != null && free.Contains(ringNotable.Id)}, can allocate {ringNotable != null && pr.CanAllocate(ringNotable.Id)} (expected True, True)");
                Node edge = null;
                string outside = null;
                foreach (Node n in TreeAreas.Members(ring))
                {
                    // An edge candidate is an unallocated, free small node with no allocated
                    // neighbour, so any allocation of it can only come from being free.
                    if (n.Size != NodeSize.Small || pr.Allocated.Contains(n.Id) || !free.Contains(n.Id)) continue;
                    if (Tree.Around(n).Any(pr.Allocated.Contains)) continue;
                    // Its outside neighbour must be the same size and not free; allocating the
                    // edge should not make that neighbour allocatable.
                    string neighbour = Tree.Around(n).FirstOrDefault(id => Tree.Nodes[id].Size == n.Size && !free.Contains(id));
                    if (neighbour != null)
                    {
                        edge = n;
                        outside = neighbour;
                        break;
                    }
                }
                if (edge != null)
                {
                    bool taken = pr.Allocate(edge.Id);
                    Line($"  Ring edge {edge.Id} taken {taken}; outside neighbour {outside} can allocate {pr.CanAllocate(outside)} (expected True, False)");
                    // The edge is removed straight away instead of being recorded, and AfterChange
                    // recalculates so later checks do not see it.
                    if (taken)
                    {
                        pr.Allocated.Remove(edge.Id);
                        pr.AfterChange();
                    }
                }
                else
                {
                    Line("  Ring edge: no ring node with a free outside neighbour found");
                }
            }
            Jewels.TakeOut(p, s1);

            // 8. The Mountain heart: grants another path's start.
            Jewels.Gem heart = Jewels.Gem.Of(unique["PT_Jewel_HeartOfTheMountainMother"]);
            string heartGate = TreePaths.GateOf(LootAffixes.PathOf(heart.Affixes[0].Ref));
            // The heart is rerolled up to 12 times while its granted start equals the own start,
            // because a different path's start is needed to test the grant.
            for (int tries = 0; tries < 12 && heartGate == own; tries++)
            {
                heart = Jewels.Gem.Of(Give(p, "PT_Jewel_HeartOfTheMountainMother"));
                heartGate = TreePaths.GateOf(LootAffixes.PathOf(heart.Affixes[0].Ref));
            }
            Line("  heart line: " + heart.Affixes[0].Def.Line(heart.Affixes[0], false));
            Jewels.Place(p, s0, heart);
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            // The first unallocated neighbour of the granted start is the node that the grant
            // should make allocatable.
            string past = heartGate != null && Tree.Nodes.ContainsKey(heartGate)
                ? Tree.Around(Tree.Nodes[heartGate]).FirstOrDefault(id => !pr.Allocated.Contains(id)) : null;
            bool canNext = past != null && pr.CanAllocate(past);
            TreeWindow heartWin = TreeWindow.Instance;
            if (heartWin != null && heartGate != null)
            {
                if (!TreeWindow.IsOpen) heartWin.Toggle();
                yield return new WaitForSecondsRealtime(1f);
                heartWin.TestFocus(Tree.Nodes[heartGate].Pos, 0.45f);
                yield return Shot("heart-arrow", 1.5f);
                Line("  heart: window can queue next to the granted start " + (past != null && heartWin.CanQueue(Tree.Nodes[past])) + " (expected True)");
                if (TreeWindow.IsOpen) heartWin.Toggle();
            }
            // Allocates only when allowed, and records the node for cleanup.
            bool allocated = canNext && pr.Allocate(past);
            if (allocated) allocatedForTest.Add(past);
            // DroppedWithoutSocket lists what would be lost if s0 were emptied; its count is
            // logged before the heart is taken out.
            Line($"  Mountain heart: start {heartGate} (own {own}), granted {pr.JewelGates.Contains(heartGate)}, next to it can allocate {canNext}, allocated {allocated}, starts taken {pr.GatesTaken}, would drop on removal {pr.DroppedWithoutSocket(s0).Count}");
            Jewels.TakeOut(p, s0);
            yield return new WaitForSecondsRealtime(0.5f);
            // After removal, the granted start should be gone and the node past it should have
            // been dropped too.
            Line($"  heart removed: granted {pr.JewelGates.Contains(heartGate)} (expected False), node past its start still allocated {past != null && pr.Allocated.Contains(past)} (expected False)");
            // Releases every node this step allocated, then recalculates once.
            foreach (string id in allocatedForTest) pr.Allocated.Remove(id);
            pr.AfterChange();

            // First-drop keys are world global keys: clear them, then roll each boss's loot
            // 2000 times and count the unique jewels.
            foreach (string k in new[] { "eikthyr-jewel", "bonemass-jewel", "yagluth-jewel", "fader-jewel" }) ZoneSystem.instance.RemoveGlobalKey("pt_loot_first_" + k);
            string[] pool = { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader", "PT_MistMother" };
            for (int k = 0; k < pool.Length; k++)
            {
                string boss = pool[k];
                var kinds = new Dictionary<string, int>();
                // A new Random(5) for each boss gives every boss the same random sequence, so the
                // counts can be compared across bosses and across runs.
                var five = new System.Random(5);
                for (int n = 0; n < 2000; n++)
                {
                    var ctx = new LootDrops.Context { Source = "boss", Creature = boss, Level = 100, Gate = p,
                        Biome = "Meadows", EventId = "b" + n };
                    foreach (LootDrops.Reward rw in LootDrops.Roll(ctx, five))
                        if (rw.Prefab != null && Jewels.Find(rw.Prefab.name)?.Rarity == ItemRarity.Unique)
                            kinds[rw.Prefab.name] = kinds.TryGetValue(rw.Prefab.name, out int c) ? c + 1 : 1;
                }
                // Drops the "PT_Jewel_" prefix for the counts and lists the first-drop key of
                // every loot table that names this boss.
                Line($"  {boss}: {string.Join(AgComma, kinds.Select(kv => $"{kv.Key.Replace("PT_Jewel_", "")} {kv.Value}").ToArray())} in 2000 kills; world first-drop keys: {string.Join(",", LootCatalog_Tables().Where(t => t.Creatures.Contains(boss)).Select(t => $"{t.Id}={ZoneSystem.instance.GetGlobalKey("pt_loot_first_" + t.Id)}").ToArray())}");
            }

            // Puts back the path saved before the temporary one: the key is removed if there was
            // none, and otherwise the old value is written back, followed by a recalculation.
            if (setTempPath)
            {
                if (savedPath == null) p.m_customData.Remove("pt.path");
                else p.m_customData["pt.path"] = savedPath;
                pr.AfterChange();
            }
            yield break;
        }
    }
}
