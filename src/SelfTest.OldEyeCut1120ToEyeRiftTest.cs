/*
 * Runs two in-game self-tests as hand-written enumerators that hand back a wait object (or null)
 * from Current each time MoveNext returns true, and a third enumerator's state and disposal. blu
 * prints the accuracy curve per biome and checks that it rises. It then spawns a Greydwarf, forces
 * it through fixed level/star pairs and compares its accuracy with the formula. Next it equips
 * gear sets at qualities 1 and 4 to print evasion chances, and ends with checks on the cap, the
 * floor, the DodgeChance conversion and affix wording. bmc places an Eye jewel at the end of a
 * freshly allocated road, allocates its portal and the nodes past it, takes the jewel out and
 * checks what is dropped and what stays, then restores the saved allocation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class blu : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator
        {
            /// <summary>
            /// Each case first sets wqr to -1, so a step that schedules nothing ends the run
            /// through default. Helpers such as NextLevel, AfterLevels and NextGear pick the next
            /// state and the wait object and return the value MoveNext hands back.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                // States: 0 prints the curve and spawns; 1 reads the spawned creature; 2 checks
                // one level/star pair; 3 starts the gear rows; 4 prints one gear row.
                switch (wqr)
                {
                    case 0:
                        wqr = -1;
                        // wqt counts every problem found in any state; Summary reports OK only
                        // when it is still zero.
                        wqt = 0;
                        // The formula text is filled with the live tunable values, so the log
                        // shows which constants produced the numbers that follow.
                        Line(string.Format(
                            "  curve: A = ({0:0.##} + {1:0.###} x L^{2:0.##}) x (1 + {3:0.##} x stars); evade = clamp(1 - {4:0.##}A/(A+E), 0, {5:0.##})",
                            Tunables.Of("evasion.accuracy.base"), Tunables.Of("evasion.accuracy.per-level"),
                            Tunables.Of("evasion.accuracy.growth"), Tunables.Of("evasion.accuracy.per-star"),
                            Tunables.Of("evasion.hit-factor"), Tunables.Of("evasion.cap")));
                        // One row per biome: accuracy at that biome's level for 0, 1 and 2 stars.
                        foreach (var b in EvasionBiomes)
                            Line(string.Format("  accuracy {0,-12} L{1,-3}: {2,5:0} | 1* {3,5:0} | 2* {4,5:0}",
                                b.Item1, b.Item2, Evasion.AccuracyAt(b.Item2, 0),
                                Evasion.AccuracyAt(b.Item2, 1), Evasion.AccuracyAt(b.Item2, 2)));
                        // Compares each biome with the one before it in array order, so the array
                        // must be listed from low to high level; an equal value also counts as a
                        // problem because the test is <=.
                        for (var i = 1; i < EvasionBiomes.Length; i++)
                            if (Evasion.AccuracyAt(EvasionBiomes[i].Item2, 0) <=
                                Evasion.AccuracyAt(EvasionBiomes[i - 1].Item2, 0))
                            {
                                wqt++;
                                Line("  ! accuracy does not grow from " + EvasionBiomes[i - 1].Item1 + " to " +
                                    EvasionBiomes[i].Item1);
                            }

                        // The Greydwarf is placed four units in front of the player, and Spawn's
                        // result is kept in wqu for later reading and cleanup.
                        var v = p.transform.position + Fwd(p) * 4f;
                        wqu = Spawn("Greydwarf", v);
                        Still(wqu);
                        // A half-second realtime wait lets state 1 read the spawned creature on a
                        // later step.
                        wqs = new WaitForSecondsRealtime(0.5f);
                        wqr = 1;
                        return true;

                    case 1:
                        wqr = -1;
                        // If nothing spawned, the level checks are skipped and the run goes
                        // straight to the gear rows.
                        if (wqu.Count > 0)
                        {
                            wqw = wqu[0];
                            Line(string.Format("  greydwarf here: combat level {0}, stars {1}, accuracy {2:0}",
                                CreatureLevels.Combat(wqw), Evasion.Stars(wqw), Evasion.Accuracy(wqw)));
                            // Each pair is (level, stars given). For example, (97, 2) sets level
                            // 97 and calls SetLevel(3), because SetLevel takes stars plus one.
                            wqx = new[] { (19, 0), (97, 0), (97, 2), (246, 1) };
                            wqy = 0;
                            return NextLevel();
                        }
                        return AfterLevels();

                    case 2:
                        wqr = -1;
                        // Expected accuracy is computed from the stars the creature actually holds
                        // rather than the stars given. A match needs accuracy within 0.01 of
                        // expected, the combat level equal to the level set, and at least the
                        // given stars held.
                        var held = Evasion.Stars(wqw);
                        var expected = Evasion.AccuracyAt(wqz, held);
                        var accuracy = Evasion.Accuracy(wqw);
                        var matches = Mathf.Abs(expected - accuracy) < 0.01f &&
                                      CreatureLevels.Combat(wqw) == wqz && held >= wra;
                        if (!matches)
                            wqt++;
                        Line(string.Format(
                            "  greydwarf set to level {0}, {1} star(s) given, {2} held: combat level {3}, accuracy {4:0.#} (expected {5:0.#} = (base + per-level x {6}) x (1 + per-star x {7})){8}",
                            wqz, wra, held, CreatureLevels.Combat(wqw), accuracy, expected, wqz, held,
                            matches ? "" : "  ! MISMATCH"));
                        // Moves to the next pair; NextLevel ends the level phase once all four are
                        // done.
                        wqy++;
                        return NextLevel();

                    case 3:
                        wqr = -1;
                        // wqv stays null when there is no current Progress, and it is passed to
                        // Rating as is.
                        wqv = Progress.Current?.Stats;
                        Line("  rating with gear only (no tree rows), chance vs unstarred enemies of each biome level:");
                        // wqy is reused here as the index into the gear sets after serving as the
                        // pair index.
                        wrb = EvasionSets;
                        wqy = 0;
                        return NextGear();

                    case 4:
                        wqr = -1;
                        var rating = Evasion.Rating(p, wqv);
                        var row = new System.Text.StringBuilder(string.Format("  {0,-18} q{1}: rating {2,5:0.#} |",
                            wrc.Item1, wqz, rating));
                        // Chances are computed against each biome's unstarred accuracy, and each
                        // column is labelled with the first three letters of the biome name, so
                        // every name needs at least three characters.
                        foreach (var b in EvasionBiomes)
                            row.Append(string.Format(" {0} {1,3:0}%", b.Item1.Substring(0, 3),
                                Evasion.Chance(rating, Evasion.AccuracyAt(b.Item2, 0)) * 100f));
                        Line(row.ToString());
                        // Unequips and removes the items just given, so the next quality or set
                        // starts from an empty loadout; wra++ then moves to the next quality.
                        p.UnequipAllItems();
                        foreach (var d in wre)
                            p.GetInventory().RemoveItem(d);
                        wre = null;
                        wra++;
                        return NextGear();

                    default:
                        return false;
                }
            }

            /// <summary>
            /// Applies the next (level, stars) pair and yields null, so the check in state 2 runs
            /// on a later step. When the pairs run out it drops the creature references and moves
            /// on.
            /// </summary>
            private bool NextLevel()
            {
                if (wqy < wqx.Length)
                {
                    var s = wqx[wqy];
                    wqz = s.Item1;
                    wra = s.Item2;
                    CreatureLevels.Set(wqw, wqz, 1, false);
                    wqw.SetLevel(wra + 1);
                    wqs = null;
                    wqr = 2;
                    return true;
                }
                wqx = null;
                wqw = null;
                return AfterLevels();
            }

            /// <summary>
            /// Passes the spawned list to Gone and calls Rows before switching to the gear phase in
            /// state 3.
            /// </summary>
            private bool AfterLevels()
            {
                Gone(wqu);
                Rows();
                wqs = null;
                wqr = 3;
                return true;
            }

            /// <summary>
            /// wrd being null marks the start of a new set, which loads that set and the quality
            /// list {1, 4}. A set is left as soon as Equip fails, so a missing item at quality 1
            /// skips the whole set.
            /// </summary>
            private bool NextGear()
            {
                while (wqy < wrb.Length)
                {
                    if (wrd == null)
                    {
                        wrc = wrb[wqy];
                        wrd = new[] { 1, 4 };
                        wra = 0;
                    }
                    // The && means Equip runs only while a quality is left for this set.
                    if (wra < wrd.Length && Equip())
                    {
                        // Invalidate runs after equipping and before state 4 reads the rating.
                        EquipmentDefences.Invalidate();
                        wqs = null;
                        wqr = 4;
                        return true;
                    }
                    wrd = null;
                    wrc = default;
                    wqy++;
                }
                wrb = null;
                return Summary();
            }

            /// <summary>
            /// Gives and equips every item of the current set at the current quality, clamped to
            /// each item's maximum. A quality of 4 on an item whose maximum is 3 becomes 3.
            /// </summary>
            private bool Equip()
            {
                wqz = wrd[wra];
                p.UnequipAllItems();
                wre = new List<ItemDrop.ItemData>();
                var missing = false;
                foreach (var m in wrc.Item2)
                {
                    // A prefab missing from the scene stops the set before Give is tried.
                    if (ZNetScene.instance.GetPrefab(m) == null) { missing = true; break; }
                    var d = Give(p, m);
                    if (d == null) { missing = true; break; }
                    d.m_quality = Mathf.Min(wqz, d.m_shared.m_maxQuality);
                    wre.Add(d);
                    p.EquipItem(d, false);
                }
                // On failure the items already given are removed, so a partial set never stays in
                // the inventory.
                if (!missing)
                    return true;
                Line("  " + wrc.Item1 + ": not in this game version, skipped");
                foreach (var d in wre)
                    p.GetInventory().RemoveItem(d);
                return false;
            }

            /// <summary>
            /// Prints a chance table and runs fixed sanity checks, then returns false to end the
            /// enumeration.
            /// </summary>
            private bool Summary()
            {
                Line("  investment (rating x2 / x3.5) vs each biome's own accuracy at the rating a q4 own set gives:");
                // Indexed by biome position, so EvasionBiomes may hold at most eight entries. The
                // columns use this evasion value times 1, 2, 3.5 and 20.
                var e2 = new[] { 24f, 36f, 36f, 48f, 60f, 60f, 102f, 120f };
                for (var i = 0; i < EvasionBiomes.Length; i++)
                {
                    var acc = Evasion.AccuracyAt(EvasionBiomes[i].Item2, 0);
                    Line(string.Format(
                        "  {0,-12} E {1,4:0}: gear {2,3:0}%  mid {3,3:0}%  invested {4,3:0}%  huge {5,3:0}% (cap {6:0}%)",
                        EvasionBiomes[i].Item1, e2[i],
                        Evasion.Chance(e2[i], acc) * 100f,
                        Evasion.Chance(e2[i] * 2f, acc) * 100f,
                        Evasion.Chance(e2[i] * 3.5f, acc) * 100f,
                        Evasion.Chance(e2[i] * 20f, acc) * 100f,
                        Tunables.Of("evasion.cap") * 100f));
                }

                // An enormous rating against low accuracy must still stop at the cap, with a 1e-4
                // margin for float error.
                if (Evasion.Chance(1e6f, 10f) > Tunables.Of("evasion.cap") + 1e-4f)
                {
                    wqt++;
                    Line("  ! cap not applied");
                }
                // Ratings of 0 and 10 against accuracy 50 must both give exactly zero.
                if (Evasion.Chance(0f, 50f) != 0f || Evasion.Chance(10f, 50f) != 0f)
                {
                    wqt++;
                    Line("  ! evasion below a quarter of accuracy should evade nothing");
                }

                // The test expects constructing an old DodgeChance mod to yield EvasionRatingPct
                // at twice the value: 0.05 must come out as 0.1.
                var so = new Mod(Stat.DodgeChance, 0.05f, false);
                if (so.Key != Stat.EvasionRatingPct || Mathf.Abs(so.Value - 0.1f) > 1e-5f)
                {
                    wqt++;
                    Line("  ! old DodgeChance row is not converted: " + so.Key + " " + so.Value);
                }
                // An old item row is converted through RawMod.ToMod and logged; only the converted
                // key is checked.
                var sn = new Loot.GearEnvelope.RawMod { Stat = Stat.DodgeChance, Form = 0, Value = 0.03f, Rolled = 3f }.ToMod();
                Line(string.Format("  old item row DodgeChance 3% -> {0} {1:0.#}%: \"{2}\"",
                    sn.Key, sn.Value * 100f, StatText.DescribeMod(sn)));
                if (sn.Key != Stat.EvasionRatingPct)
                    wqt++;

                // sr.Bad decides which affix, tooltip and stat texts are reported as problems.
                var sr = new SelfTestEvasionProbe();
                LootCatalog.Ensure();
                var checkedTexts = 0;
                var stillRolling = 0;
                foreach (var a in LootCatalog.Affixes)
                    foreach (var mt in a.Mods)
                    {
                        // A shaped mod keeps its shape but has its value set to 0.05, while an
                        // unshaped one is built from its stat and form at 0.05. Affixes without
                        // AutoText are checked by their Shown text instead.
                        var m = mt.HasShape ? mt.Shape : new Mod(mt.Stat, 0.05f, false) { Form = mt.Form };
                        if (mt.HasShape)
                            m.Value = 0.05f;
                        var t = a.AutoText ? StatText.DescribeMod(m) : a.Shown;
                        checkedTexts++;
                        if (sr.Bad(t))
                        {
                            wqt++;
                            Line("  ! affix " + a.Id + " reads: " + t);
                        }
                        // Only definitions with Generation set count, so a DodgeChance affix that
                        // no longer generates is not reported.
                        if (mt.Stat == Stat.DodgeChance && a.Generation)
                        {
                            stillRolling++;
                            wqt++;
                            Line("  ! affix " + a.Id + " still rolls DodgeChance");
                        }
                    }
                Line("  affix texts checked: " + checkedTexts + ", DodgeChance definitions still rolling: " + stillRolling);
                // These four affixes must exist; each is described at its first tier's maximum and
                // its tiers are listed as id min-max@minimum level.
                foreach (var id in new[] { "tree.evasionrating.a0", "tree.evasionratingpct-moving.a0",
                                            "tree.evasionratingpct-lowstamina.a0", "evasion.sneaking.a0" })
                {
                    var d = LootCatalog.Find(id);
                    if (d == null) { wqt++; Line("  ! missing affix " + id); continue; }
                    var m = d.Mods[0].HasShape ? d.Mods[0].Shape : new Mod(d.Mods[0].Stat, 1f, false);
                    // For example, a first-tier Max of 5 with Scale 0.01 gives a described value
                    // of 0.05.
                    m.Value = d.Tiers[0].Max * d.Mods[0].Scale;
                    Line("  " + id + ": \"" + StatText.DescribeMod(m) + "\" tiers " +
                        string.Join(AgComma, d.Tiers.ConvertAll(
                            x => x.Id + " " + x.Min + "-" + x.Max + "@" + x.MinLevel)));
                }

                // The 97 passed in must appear in the tooltip as "level 97"; newlines are shown as
                // " | " so the tooltip fits on one log line.
                var sc = Evasion.DefenceSummary(1f, 2f, 3f, 97, 77f, 0.3f);
                Line("  defence tooltip: " + sc.Replace("\n", " | "));
                if (sr.Bad(sc) || !sc.Contains("level 97"))
                {
                    wqt++;
                    Line("  ! defence tooltip wording");
                }

                var sh = StatText.Describe(Stat.DodgeChance, 0.05f);
                if (sr.Bad(sh))
                {
                    wqt++;
                    Line("  ! DodgeChance stat line reads: " + sh);
                }
                Line(wqt == 0 ? "  evasion: OK" : "  evasion: " + wqt + " problem(s)");
                // Returning false ends the test, and the last Line carries the overall result.
                return false;
            }

            /// <summary>
            /// Returns the wait object of the last step, or null where a step scheduled none.
            /// </summary>
            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.wqs;
                }
            }
            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Reset is not supported, so each run needs a new instance.
                throw new System.NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.wqs;
                }
            }
        }

        /// <summary>
        /// Runs the Eye jewel take-out check. Restore is the end of every path, and it puts the
        /// saved allocation back.
        /// </summary>
        private sealed class bmc : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator
        {
            /// <summary>
            /// 0 before the first step, -1 while running or finished, -2 after Dispose; states 1 to
            /// 3 wait between setup, allocation and take-out.
            /// </summary>
            private int state;
            private object current;
            public Player p;
            private akl scope;
            private Progress progress;
            /// <summary>
            /// Copies taken in Begin before anything is changed, so Restore can put the tree back
            /// as it was.
            /// </summary>
            private HashSet<string> savedAllocated;
            private Dictionary<string, int> savedChoices;
            /// <summary>
            /// portal, behind and beyond are the extra nodes allocated around the rift target; they
            /// are checked after the jewel is removed.
            /// </summary>
            private Node portal;
            private string behind;
            private string beyond;
            /// <summary>
            /// Allocation count just before the take-out, used only in the log line.
            /// </summary>
            private int allocatedBefore;

            [System.Diagnostics.DebuggerHidden]
            public bmc(int state)
            {
                this.state = state;
            }

            /// <summary>
            /// Drops held references and sets state to -2, so a later MoveNext returns false.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose()
            {
                this.scope = null;
                this.progress = null;
                this.savedAllocated = null;
                this.savedChoices = null;
                this.portal = null;
                this.behind = null;
                this.beyond = null;
                this.state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // When Begin finds no suitable Eye or socket, the test restores and ends
                        // at once.
                        if (!Begin())
                            return Restore();
                        current = W(0.5f);
                        state = 1;
                        return true;

                    case 1:
                        state = -1;
                        // Picks the portal, a target neighbour matching scope.rey and, from that
                        // neighbour's links, a node matching scope.rez. Each target link is logged
                        // with size, gate, hidden and can-allocate status.
                        portal = Tree.Nodes.Values.FirstOrDefault(scope.reu.ret);
                        behind = scope.rew(scope.reu.target).FirstOrDefault(scope.rey);
                        foreach (var a in scope.rew(scope.reu.target))
                        {
                            var n = Tree.Nodes[a];
                            Line("  info: " + a + " size " + n.Size + ", gate " + Tree.IsGate(a) +
                                ", hidden " + JewelReveal.Concealed(n) + ", can allocate " + progress.CanAllocate(a));
                        }
                        beyond = behind == null ? null : scope.rew(behind).FirstOrDefault(scope.rez);

                        Line("  info: target links [" + string.Join(",", scope.rew(scope.reu.target)) + "], road found " + scope.road.Count);
                        // These nodes are added straight into Allocated without CanAllocate, and
                        // AfterChange then runs once for the whole batch.
                        if (portal != null)
                            progress.Allocated.Add(portal.Id);
                        progress.Allocated.Add(scope.reu.target);
                        if (behind != null) progress.Allocated.Add(behind);
                        if (beyond != null) progress.Allocated.Add(beyond);
                        progress.AfterChange();
                        current = W(0.3f);
                        state = 2;
                        return true;

                    case 2:
                        state = -1;
                        var road = progress.RoadNow();
                        // Setup counts only if the portal and beyond exist and the socket, portal,
                        // target, behind and beyond are all on the current road.
                        var onRoad = portal != null && beyond != null &&
                                     new[] { scope.reu.socket.Id, portal.Id, scope.reu.target, behind, beyond }.All(road.Contains);
                        Ac(onRoad, "set up: road of " + scope.road.Count + " to socket " + scope.reu.socket.Id + ", portal " + portal?.Id +
                            ", named " + scope.reu.target + ", behind it " + behind + ", " + beyond + "; all on the road " + onRoad);
                        if (onRoad)
                        {
                            // The take-out cost must include the target and the nodes behind it,
                            // but not the middle road node. A road of 7 is checked at index 3.
                            var dropped = progress.DroppedWithoutSocket(scope.reu.socket.Id);
                            Ac(dropped.Contains(behind) && dropped.Contains(beyond) && dropped.Contains(scope.reu.target) &&
                               !dropped.Contains(scope.road[scope.road.Count / 2]),
                                "the price of taking it out counts what is behind the portal: [" + string.Join(",", dropped) + "]");
                            allocatedBefore = progress.Allocated.Count;
                            Jewels.TakeOut(p, scope.reu.socket.Id);
                            JewelReveal.AfterSocketChange();
                            current = W(0.5f);
                            state = 3;
                            return true;
                        }
                        // When setup failed, the jewel is still taken out before restoring, so it
                        // does not stay in the socket.
                        Jewels.TakeOut(p, scope.reu.socket.Id);
                        JewelReveal.AfterSocketChange();
                        Forget();
                        return Restore();

                    case 3:
                        state = -1;
                        // After the take-out, none of the portal, target, behind or beyond may
                        // remain allocated.
                        Ac(!progress.Allocated.Contains(behind) && !progress.Allocated.Contains(beyond) &&
                           !progress.Allocated.Contains(scope.reu.target) && !progress.Allocated.Contains(portal.Id),
                            "taken out: portal " + progress.Allocated.Contains(portal.Id) + ", named " +
                            progress.Allocated.Contains(scope.reu.target) + ", behind " + progress.Allocated.Contains(behind) + "/" +
                            progress.Allocated.Contains(beyond) + " (still allocated)");
                        // Every node of the road from root to socket must still be allocated.
                        Ac(scope.road.All(progress.Allocated.Contains),
                            "the road to the socket stays: " + scope.road.Count(progress.Allocated.Contains) + "/" + scope.road.Count +
                            "; allocated " + allocatedBefore + " -> " + progress.Allocated.Count);
                        Forget();
                        return Restore();

                    default:
                        return false;
                }
            }

            /// <summary>
            /// Saves the allocation, gives and rolls a unique Eye and reads its rift target. It
            /// then picks a socket, allocates a road to it and puts the Eye's gem in the socket. It
            /// returns false when no target or no socket is found.
            /// </summary>
            private bool Begin()
            {
                var found = new akk();
                // ErrStart and the reset of acBad open the counting window that Restore closes
                // with ErrStop.
                ErrStart();
                acBad = 0;
                progress = Progress.Current;
                savedAllocated = new HashSet<string>(progress.Allocated);
                savedChoices = new Dictionary<string, int>(progress.Choices);
                var ey = Give(p, "PT_Jewel_EyeBetweenWorlds");
                Rarity.Set(ey, ItemRarity.Unique);
                LootAffixes.EnsureRolled(ey, false);
                found.target = LootAffixes.Of(ey).FirstOrDefault(r => r.Id == LootAffixes.JewelRiftTo.Id)?.Ref;
                // Ordering by Id makes the chosen socket the same on every run when several
                // qualify.
                found.socket = Tree.Nodes.Values
                    .Where(n => n.Size == NodeSize.Socket &&
                                n.Links.Any(l => Tree.Nodes.TryGetValue(l, out var a) && JewelReveal.IsJewelSlot(a)))
                    .OrderBy(n => n.Id).FirstOrDefault();
                Ac(found.target != null && found.socket != null, "an Eye with a tree portal (" + found.target + ") and a socket with hidden nodes (" + found.socket?.Id + ")");
                if (found.target == null || found.socket == null)
                    return false;

                scope = new akl();
                scope.reu = found;
                // scope.rev is called for both directions of every link whose far end exists, so
                // the search below can follow a link from either end.
                scope.adj = new Dictionary<string, List<string>>();
                foreach (var n in Tree.Nodes.Values)
                    foreach (var l in n.Links)
                        if (Tree.Nodes.ContainsKey(l))
                        {
                            scope.rev(n.Id, l);
                            scope.rev(l, n.Id);
                        }

                // Breadth-first road from the root to the socket, around sockets, portals and hidden nodes.
                var socketId = scope.reu.socket.Id;
                // Maps each reached node to the node it was reached from; root has no predecessor.
                // The search stops as soon as the socket is reached. It passes only through nodes
                // that are not sockets, portals, jewel slots or concealed, though the socket
                // itself is admitted.
                var sc = new Dictionary<string, string?> { ["root"] = null };
                var be = new Queue<string>();
                be.Enqueue("root");
                while (be.Count > 0 && !sc.ContainsKey(socketId))
                {
                    var a = be.Dequeue();
                    foreach (var o in scope.rew(a))
                        if (!sc.ContainsKey(o) && Tree.Nodes.TryGetValue(o, out var n) &&
                            (o == socketId || (n.Size != NodeSize.Socket && n.Size != NodeSize.Portal &&
                             !JewelReveal.IsJewelSlot(n) && !JewelReveal.Concealed(n))))
                        {
                            sc[o] = a;
                            be.Enqueue(o);
                        }
                }
                scope.road = new List<string>();
                {
                    // Walks predecessors back from the socket, so the road lists the socket first
                    // and root last. For root→a→b→socket it is [socket, b, a, root]; if the socket
                    // was never reached the road stays empty.
                    var a = sc.ContainsKey(socketId) ? socketId : null;
                    while (a != null)
                    {
                        scope.road.Add(a);
                        a = sc[a];
                    }
                }
                foreach (var n in scope.road)
                    progress.Allocated.Add(n);
                // The gem is read from the Eye before the item leaves the inventory, and is then
                // placed in the socket.
                var le = Jewels.Gem.Of(ey);
                p.GetInventory().RemoveItem(ey);
                Jewels.Place(p, socketId, le, true);
                JewelReveal.AfterSocketChange();
                return true;
            }

            /// <summary>
            /// Clears the node references before Restore, which needs only progress and the saved
            /// copies.
            /// </summary>
            private void Forget()
            {
                scope = null;
                portal = null;
                behind = null;
                beyond = null;
            }

            /// <summary>
            /// Replaces the allocations and choices with the saved copies, runs AfterChange once,
            /// and logs the FAIL count and the errors. Returns false so the enumeration ends.
            /// </summary>
            private bool Restore()
            {
                progress.Allocated.Clear();
                progress.Allocated.UnionWith(savedAllocated);
                progress.Choices.Clear();
                foreach (var c in savedChoices)
                    progress.Choices[c.Key] = c.Value;
                progress.AfterChange();
                Line("  eyecut1120: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " +
                    ErrStop());
                return false;
            }

            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }
            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new System.NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }
        }

        private sealed partial class bmd : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator
        {
            /// <summary>
            /// wsz holds bmd's step number; Dispose sets it to -2.
            /// </summary>
            private int wsz;
            private object wta;
            public Player p;
            private akm wtb;
            private Progress wtc;
            private List<string> wtd;
            private Node wte;
            private bool wtf;
            private Node wtg;
            private string wth;
            private int wti;
            private float wtj;
            private float wtk;

            /// <summary>
            /// Stores the starting step number.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            public bmd(int state)
            {
                this.wsz = state;
            }

            /// <summary>
            /// Clears the reference fields and sets the step to -2; the int and float fields are
            /// left as they are.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose()
            {
                this.wtb = null;
                this.wtc = null;
                this.wtd = null;
                this.wte = null;
                this.wtg = null;
                this.wth = null;
                this.wsz = -2;
            }
        }
    }
}
