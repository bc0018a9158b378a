/*
 * Runs two in-game test sequences as IEnumerator classes that Unity steps like coroutines. An
 * integer state field picks the step for each MoveNext call, which yields a wait object or null
 * through Current. bhi snapshots the player's tree progress, checks re-picking an option on the
 * second of two queued nodes, and times a zoom-out and fit across detail levels. It then puts the
 * snapshot back in uoa and checks that a thrown axe with return mods comes back to the pack. bhj
 * checks stray save files, a Harmony prefix, the frame report, restoring a mastery option and the
 * socket search, then changes skill settings for a freeze test and restores them at the end or on
 * Dispose. Failures are counted in a shared bad field and reported with Line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
        // Closure state of the local checks below, as the decompiler split them out.
        private class aey { public int bad; }
    private sealed partial class bhi : IEnumerator<object>, IEnumerator, IDisposable {
        /// <summary>
        /// Puts back what case 0 of MoveNext captured. Pending picks are cancelled first, then
        /// allocated nodes, choices, bonus points, the free-allocation flag and the path entry are
        /// restored, and AfterChange runs once over the result. A null unt removes the key instead
        /// of storing null. The state becomes -1, the value steps 13 to 16 keep, instead of -3. The
        /// window is closed through Toggle only when it is open.
        /// </summary>
        private void uoa() {
            unl = -1;
            unn.w.CancelPending();
            unn.pr.Allocated.Clear();
            unn.pr.Allocated.UnionWith(unp);
            unn.pr.Choices.Clear();
            foreach (KeyValuePair<string,int> kvp in unq) {
                unn.pr.Choices[kvp.Key] = kvp.Value;
            }
            unn.pr.BonusPoints = unr;
            Progress.FreeAllocation = uns;
            if (unt == null) {
                p.m_customData.Remove("pt.path");
            } else {
                p.m_customData["pt.path"] = unt;
            }
            unn.pr.AfterChange();
            if (TreeWindow.IsOpen) {
                unn.w.Toggle();
            }
        }

        /// <summary>
        /// Yields a half-second real-time wait and picks the next state: 1 to poll again while the
        /// window is still building, 2 once it is done or once unv reaches 120. Case 0 enters with
        /// unv 0 and each state-1 pass adds one, so there are at most 121 polls, about a minute.
        /// Realtime waits ignore the game's time scale.
        /// </summary>
        private bool WaitForBuild() {
            unm = new WaitForSecondsRealtime(0.5f);
            unl = (unv < 120 && unn.w.Building) ? 1 : 2;
            return true;
        }

        /// <summary>
        /// Resets the worst frame time unu, zooms in by 4 and yields null, which Unity treats as
        /// one frame. State 8 then waits one more frame before state 9 starts the zoom-out.
        /// </summary>
        private bool StartZoom() {
            unu = 0f;
            unn.w.TestZoom(4f);
            unm = null;
            unl = 8;
            return true;
        }

        /// <summary>
        /// unx counts the steps. While fewer than 12 have run, it zooms by 0.7 and comes back next
        /// frame through state 10, which records the frame time and adds one. On the 13th call it
        /// fits the tree instead and moves to state 11. So there are 12 zoom frames plus one fit
        /// frame, and unu keeps the longest of them in milliseconds.
        /// </summary>
        private bool ZoomOut() {
            if (unx < 12) {
                unn.w.TestZoom(0.7f);
                unm = null;
                unl = 10;
                return true;
            }

            unn.w.TestFit();
            unm = null;
            unl = 11;
            return true;
        }

        /// <summary>
        /// Lets 30 frames pass: case 11 starts unx at 0 and state 12 adds one per frame, and no
        /// frame times are recorded here. It then judges the run. Smooth needs a worst frame under
        /// 200 ms and no waiting tiles (Item3); Item1 and Item2 are only reported. A worst frame of
        /// 250 ms fails even with 0 waiting. Afterwards it sets up a WeaponThrow mod limited to
        /// Axes and a ThrownReturnOnImpact mod, then waits before state 13.
        /// </summary>
        private bool Settle() {
            if (unx < 30) {
                unm = null;
                unl = 12;
                return true;
            }

            var tiles = unn.w.TestTiles();
            bool smooth;
            if (unu < 200f) {
                smooth = tiles.Item3 == 0;
            } else {
                smooth = false;
            }

            unn.qtu(smooth, $"t1245 zoom out across the detail levels and fit: worst frame {unu:0} ms (expected < 200), tiles {tiles.Item1}, on {tiles.Item2}, waiting {tiles.Item3}, detail level {unn.w.Lod}");
            unn.qtu(unn.w.TestStaleTiles() == 0, $"t1245 tiles on screen dressed for another detail level: {unn.w.TestStaleTiles()} (expected 0)");
            // The restore comes after both tile checks because uoa can close the window they read.
            uoa();
            unn.qtu(!Env.Headless, "t1245 a client is not headless, so the tree window is built here (a dedicated server skips TreeWindow.Ensure)");
            RcOpen(p, 16f);
            Clear(p);
            Mod throwAxes = new Mod(Stat.WeaponThrow, 1f, false)
            {
                Overs = new Subject[] { Subject.Axes }
            };
            Mod[] mods = new Mod[2]
            {
                throwAxes,
                new Mod(Stat.ThrownReturnOnImpact, 1f, false)
            };
            Rows(mods);
            unm = W(0.3f);
            unl = 13;
            return true;
        }

        /// <summary>
        /// Ends the run. Rows is emptied, the summary reports unn.bad, and returning false tells
        /// the caller the sequence is over. Both the skip in state 13 and the end of state 16
        /// arrive here.
        /// </summary>
        private bool Finish() {
            Rows(Array.Empty<Mod>());
            Line("  t1155: the death/login crash with Whisper of Niflheim is checked by selftest t1273 (fixed in 5.0.8, c92e3e4d)");
            string cb;
            if (unn.bad != 0) {
                cb = $"  board1020e: {unn.bad} problem(s)";
            } else {
                cb = "  board1020e: OK";
            }

            Line(cb);
            return false;
        }

        /// <summary>
        /// Runs one step per call, chosen by unl. Steps 1 to 12 first set unl to -3, while the
        /// snapshot is held; steps 13 to 16 set -1, after uoa. A step then either stores the next
        /// wait in unm and returns true, or returns false to end. If a step throws, cd stays false
        /// and the finally block disposes the enumerator.
        /// </summary>
        bool IEnumerator.MoveNext() {
            bool cd = false;
            bool a;
            try {
                switch (unl) {
                case 0: {
                    unl = -1;
                    unn = new aev();
                    ErrStart();
                    unn.bad = 0;
                    TreeWindow.Ensure();
                    unn.w = TreeWindow.Instance;
                    unn.pr = Progress.Current;
                    // Without a window or progress nothing has been captured yet, so the run stops
                    // here at state -1.
                    if (unn.w == null || unn.pr == null) {
                        Line("  ! no tree window or progress");
                        a = false;
                        break;
                    }
                    // The snapshot copies the allocated ids and the choices, because uoa clears
                    // the originals and refills them from these copies. unt is null when the
                    // custom data has no path key.
                    unp = [..unn.pr.Allocated];
                    unq = new Dictionary<string, int>(unn.pr.Choices);
                    unr = unn.pr.BonusPoints;
                    uns = Progress.FreeAllocation;
                    string path;
                    if (!p.m_customData.TryGetValue("pt.path", out string c)) {
                        path = null!;
                    } else {
                        path = c;
                    }
                    unt = path;
                    // From here the state is -3, marking that the snapshot still has to be put
                    // back.
                    unl = -3;
                    if (TreePaths.Chosen == null) {
                        TreePaths.Choose(TreePaths.All[0]);
                    }
                    // uoa puts back the free-allocation flag and the bonus points; the path chosen
                    // above is not among the values it restores.
                    Progress.FreeAllocation = true;
                    Progress progress = unn.pr;
                    progress.BonusPoints += 4;
                    if (!TreeWindow.IsOpen) {
                        unn.w.Open();
                    }
                    unn.w.TestCraft(false);
                    // unv starts as the build-poll counter. From state 4 on it holds the first
                    // node's pending choice instead.
                    unv = 0;
                    a = WaitForBuild();
                    break;
                }
                case 1:
                    unl = -3;
                    unv++;
                    a = WaitForBuild();
                    break;
                case 2: {
                    unl = -3;
                    // Takes the first two nodes that pass unn.qtv, in dictionary order. With fewer
                    // than two, the re-pick check is skipped and the zoom test starts at once.
                    List<Node> e = Tree.Nodes.Values.Where(unn.qtv).Take(2).ToList();
                    if (e.Count < 2) {
                        Line("  t1144 SKIP: fewer than two free path nodes");
                        a = StartZoom();
                        break;
                    }
                    // uno holds the second node, its first automatic choice and the option filter
                    // qtw; unw holds the first node.
                    uno = new aew();
                    unw = e[0];
                    uno.t2 = e[1];
                    unn.w.NodeClicked(unw, true, false);
                    unm = null;
                    unl = 3;
                    a = true;
                    break;
                }
                case 3:
                    unl = -3;
                    // Picks option 0 on the first node. State 4 reads the result back as the value
                    // that state 7 requires to be unchanged.
                    unn.w.TestClickOption(0);
                    unm = null;
                    unl = 4;
                    a = true;
                    break;
                case 4:
                    unl = -3;
                    unv = unn.w.PendingChoiceOf(unw.Id);
                    unn.w.NodeClicked(uno.t2, true, false);
                    unm = null;
                    unl = 5;
                    a = true;
                    break;
                case 5:
                    unl = -3;
                    // The second node's choice after its first click is kept only for the report.
                    // unx becomes the first option index that uno.qtw accepts, or 0 if none does.
                    // Then the same node is clicked again.
                    uno.t2auto = unn.w.PendingChoiceOf(uno.t2.Id);
                    unx = Enumerable.Range(0, uno.t2.Options.Count).FirstOrDefault(uno.qtw);
                    unn.w.NodeClicked(uno.t2, true, false);
                    unm = null;
                    unl = 6;
                    a = true;
                    break;
                case 6:
                    unl = -3;
                    // uny records whether the tooltip is pinned after the repeated click, read
                    // before option unx is clicked.
                    uny = unn.w.TestTooltipPinned;
                    unn.w.TestClickOption(unx);
                    unm = null;
                    unl = 7;
                    a = true;
                    break;
                case 7: {
                    unl = -3;
                    bool repicked;
                    // Passes only if the choice opened, the second node now holds unx and the
                    // first still holds unv. For example: opened, second at 1 with unx 1, first at
                    // 0 with unv 0 passes; a first node moved to 1 fails.
                    if (uny && unn.w.PendingChoiceOf(uno.t2.Id) == unx) {
                        repicked = unn.w.PendingChoiceOf(unw.Id) == unv;
                    } else {
                        repicked = false;
                    }

                    unn.qtu(repicked, $"t1144 re-pick on the second queued path node: choice opened {uny}, second {uno.t2auto} -> {unn.w.PendingChoiceOf(uno.t2.Id)} (expected {unx}), first stays {unn.w.PendingChoiceOf(unw.Id)} (expected {unv})");
                    // Queued picks are cancelled so the zoom test runs without them; uoa cancels
                    // again at the end.
                    unn.w.CancelPending();
                    uno = null!;
                    unw = null!;
                    a = StartZoom();
                    break;
                }
                case 8:
                    unl = -3;
                    unm = null;
                    unl = 9;
                    a = true;
                    break;
                case 9:
                    unl = -3;
                    unx = 0;
                    a = ZoomOut();
                    break;
                case 10:
                    unl = -3;
                    // unscaledDeltaTime is the length of the last frame in seconds, so a 0.25 s
                    // frame raises unu to 250.
                    unu = Mathf.Max(unu, Time.unscaledDeltaTime * 1000f);
                    unx++;
                    a = ZoomOut();
                    break;
                case 11:
                    unl = -3;
                    unu = Mathf.Max(unu, Time.unscaledDeltaTime * 1000f);
                    unx = 0;
                    a = Settle();
                    break;
                case 12:
                    unl = -3;
                    unx++;
                    a = Settle();
                    break;
                case 13: {
                    unl = -1;
                    // The state stays -1 from here because the snapshot is already restored.
                    // Without an AxeFlint the throw check is skipped.
                    ItemDrop.ItemData d = GiveRaw(p, "AxeFlint");
                    if (d == null) {
                        Line("  t1082 SKIP: no AxeFlint");
                        a = Finish();
                        break;
                    }
                    p.EquipItem(d);
                    unm = W(0.3f);
                    unl = 14;
                    a = true;
                    break;
                }
                case 14:
                    unl = -1;
                    // Stamina is topped up so the secondary attack has stamina to use. uny is
                    // reused to hold whether the attack started.
                    p.AddStamina(999f);
                    uny = p.StartAttack(null, secondaryAttack: true);
                    unm = W(0.6f);
                    unl = 15;
                    a = true;
                    break;
                case 15: {
                    unl = -1;
                    List<ItemDrop.ItemData> allItems = p.GetInventory().GetAllItems();
                    Func<ItemDrop.ItemData, bool> predicate;
                    if ((predicate = ei.iib) == null) {
                        predicate = (ei.iib = ei.hvp.mal);
                    }

                    // unz is true when no inventory item matches the first filter; the report
                    // labels it "away". Each filter delegate is stored back on first use, so later
                    // runs reuse it.
                    unz = !allItems.Any(predicate);
                    // State 16 checks the pack and the ground after this four-second wait.
                    unm = W(4f);
                    unl = 16;
                    a = true;
                    break;
                }
                case 16: {
                    unl = -1;
                    List<ItemDrop.ItemData> allItems2 = p.GetInventory().GetAllItems();
                    Func<ItemDrop.ItemData, bool> predicate2;
                    if ((predicate2 = ei.iic) == null) {
                        predicate2 = (ei.iic = ei.hvp.mam);
                    }

                    bool backInPack = allItems2.Any(predicate2);
                    ItemDrop[] array = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
                    Func<ItemDrop, bool> predicate3;
                    if ((predicate3 = ei.iie) == null) {
                        predicate3 = (ei.iie = ei.hvp.mao);
                    }

                    int onGround = array.Count(predicate3);
                    bool returned;
                    // Passes only if the attack started, a matching item is back in the inventory,
                    // and no matching ItemDrop remains in the scene. unz is only reported.
                    if (uny && backInPack) {
                        returned = onGround == 0;
                    } else {
                        returned = false;
                    }

                    unn.qtu(returned, $"t1082 AxeFlint thrown with Weapon return: started {uny}, away {unz}, back in the pack {backInPack}, lying on the ground {onGround} (expected back, 0 on the ground)");
                    List<ItemDrop.ItemData> allItems3 = p.GetInventory().GetAllItems();
                    Func<ItemDrop.ItemData, bool> predicate4;
                    if ((predicate4 = ei.iif) == null) {
                        predicate4 = (ei.iif = ei.hvp.maq);
                    }

                    // The matches are copied with ToList first because removing items changes the
                    // inventory list being enumerated. Equipped ones are unequipped before they
                    // are removed.
                    foreach (ItemDrop.ItemData current in allItems3.Where(predicate4).ToList()) {
                        if (p.IsItemEquiped(current)) {
                            p.UnequipItem(current, triggerEquipEffects: false);
                        }

                        p.GetInventory().RemoveItem(current);
                    }

                    a = Finish();
                    break;
                }
                default:
                    a = false;
                    break;
                }

                cd = true;
            }
            finally {
                if (!cd) {
                    ((IDisposable)this).Dispose();
                }
            }

            return a;
        }

        /// <summary>
        /// Returns the last wait stored in unm; null resumes the sequence on the next frame.
        /// </summary>
        object IEnumerator<object>.Current {
            [System.Diagnostics.DebuggerHidden]
            get {
                return unm;
            }
        }

        [System.Diagnostics.DebuggerHidden]
        void IEnumerator.Reset() {
            throw new NotSupportedException();
        }

        object IEnumerator.Current {
            [System.Diagnostics.DebuggerHidden]
            get {
                return unm;
            }
        }
    }

    /// <summary>
    /// Runs quick checks in state 0, yields one frame, then finishes the skill checks in state 1.
    /// While the player's skill settings are changed, the state is -3 inside a step or 1 between
    /// steps, and Dispose restores them only in those states.
    /// </summary>
    private sealed class bhj : IEnumerator<object>, IEnumerator, IDisposable {
        private int state;

        private object current;

        public Player p;

        /// <summary>
        /// Failure counter passed by ref to fok and shown in the summary line.
        /// </summary>
        private aey check;

        private Skills skills;

        private Skills.Skill swords;

        /// <summary>
        /// Settings and Swords values saved before the skill test and written back by
        /// RestoreSkills.
        /// </summary>
        private bool savedDisableVanilla;

        private string savedRules;

        private float savedLevel;

        private float savedAccumulator;

        /// <summary>
        /// Swords level after a raise under empty rules; it is expected to equal savedLevel.
        /// </summary>
        private float frozenLevel;

        private bool shownFrozen;

        [System.Diagnostics.DebuggerHidden]
        public bhj(int initialState) {
            state = initialState;
        }

        /// <summary>
        /// Sets state -1 first, so a later Dispose does not restore a second time. Swords is looked
        /// up again rather than reused from the field, and its level and accumulator are written
        /// only if the skill exists.
        /// </summary>
        private void RestoreSkills() {
            state = -1;
            Plugin.DisableVanillaSkills.Value = savedDisableVanilla;
            SkillLimits.Rules.Value = savedRules;
            swords = skills.GetSkillList().FirstOrDefault((Skills.Skill s) => s?.m_info?.m_skill == Skills.SkillType.Swords);
            if (swords != null) {
                swords.m_level = savedLevel;
                swords.m_accumulator = savedAccumulator;
            }
        }

        [System.Diagnostics.DebuggerHidden]
        void IDisposable.Dispose() {
            int num = state;
            if (num == -3 || num == 1) {
                try {
                } finally {
                    RestoreSkills();
                }
            }

            skills = null!;
            swords = null!;
            savedRules = null!;
            state = -2;
        }

        /// <summary>
        /// Each branch sets fl, so only an exception leaves it false and makes the finally block
        /// dispose the enumerator.
        /// </summary>
        bool IEnumerator.MoveNext() {
            bool fl = false;
            bool result;
            try {
                int num = state;
                switch (num) {
                default:
                    result = false;
                    fl = true;
                    break;
                case 0: {
                        state = -1;
                        ErrStart();
                        check.bad = 0;
                        // Strays gets six names and must return exactly the .db2.new and .x.chunks
                        // entries. Both the count of 2 and each membership are checked, so an
                        // extra or a missing entry fails.
                        List<string> source = SaveListGuard.Strays(["w/Legendary World/_main.5.fwl2", "w/Legendary World/_main.5.db2", "w/Legendary World/_main.5.db2.new", "w/Legendary World/_main.x.chunks", "w/Legendary World/_main.4.ok", "w/Legendary World/0_1.chunk"]);
                        fok(source.Count == 2 && source.Contains("w/Legendary World/_main.5.db2.new") && source.Contains("w/Legendary World/_main.x.chunks"), "t1415 stray save files: " + string.Join(AgComma, source) + " (expected _main.5.db2.new and _main.x.chunks)", ref check);
                        // If the non-public method is not found, or has no prefix declared in a
                        // type named SaveListGuard, the check fails.
                        MethodInfo method = typeof(SaveCollection).GetMethod("KeepOnlyNewest", BindingFlags.Instance | BindingFlags.NonPublic);
                        bool condition;
                        if (method != null) {
                            Patches patchInfo = Harmony.GetPatchInfo(method);
                            condition = patchInfo != null && patchInfo.Prefixes.Any((Patch patch) => patch.PatchMethod.DeclaringType?.Name == "SaveListGuard");
                        } else {
                            condition = false;
                        }

                        fok(condition, "t1415 SaveCollection.KeepOnlyNewest carries our prefix", ref check);
                        string text = FrameSpikes.Line();
                        fok(!string.IsNullOrEmpty(text) && text.Contains("mono heap"), "t1401 pt_frames: " + text, ref check);
                        // Looks for a node that Progress.TwoStep accepts and that has at least 3
                        // options, so option index 2 exists.
                        Node node = Tree.Nodes.Values.FirstOrDefault((Node n) => Progress.TwoStep(n) && n.Options.Count >= 3);
                        if (node == null) {
                            fok(condition: false, "t1428 no mastery notable in the tree", ref check);
                        } else {
                            // chosen holds the capture under the plain id, while Restore is given
                            // the id with ":0" appended. chosen2 starts at -1000, so a 2 can only
                            // come from Restore, and hashSet must also receive the id. The message
                            // shows -9 when chosen2 has no entry.
                            Dictionary<string, string> chosen = new Dictionary<string, string>
                            {
                                [node.Id] = NodeUpdatePolicy.Capture(node, 2)
                            };
                            HashSet<string> hashSet = [];
                            Dictionary<string, int> chosen2 = new Dictionary<string, int>
                            {
                                [node.Id] = -1000
                            };
                            NodeUpdatePolicy.Restore(node.Id + ":0", chosen, full: true, hashSet, chosen2, null);
                            fok(hashSet.Contains(node.Id) && chosen2.TryGetValue(node.Id, out var value) && value == 2, $"t1428 {node.Id} ({node.Name}): saved option id gone, option by its effect -> {((!chosen2.TryGetValue(node.Id, out var value2)) ? (-9) : value2)} (expected 2)", ref check);
                        }

                        TreeWindow.Ensure();
                        // Every socket node must be found by the search; other ids in the result
                        // are only counted in the message. With no window the result is empty, so
                        // found is 0 and the check fails. A tree without sockets fails too.
                        int sockets = Tree.Nodes.Values.Count((Node n) => n.Size == NodeSize.Socket);
                        HashSet<string> hashSet2 = (TreeWindow.Instance != null) ? TreeWindow.Instance.SearchProbe(overChart: false, "jewel socket") : [];
                        int found = hashSet2.Count((string id) => Tree.Nodes.TryGetValue(id, out var socket) && socket.Size == NodeSize.Socket);
                        fok(sockets > 0 && found == sockets, $"t1412 search «jewel socket»: {found} of {sockets} sockets found ({hashSet2.Count} nodes in all)", ref check);
                        // Saves the Swords skill and both settings before anything changes. With
                        // no Swords entry, the saved level and accumulator are 0.
                        skills = p.GetSkills();
                        Skills.Skill skill = skills.GetSkillList().FirstOrDefault((Skills.Skill s) => s?.m_info?.m_skill == Skills.SkillType.Swords);
                        swords = skill;
                        savedDisableVanilla = Plugin.DisableVanillaSkills.Value;
                        savedRules = SkillLimits.Rules.Value;
                        savedLevel = ((swords != null) ? swords.m_level : 0f);
                        savedAccumulator = ((swords != null) ? swords.m_accumulator : 0f);
                        state = -3;
                        // With vanilla skills off and no rules, raising Swords by 500 should leave
                        // its level unchanged. frozenLevel is -1 when the skill is missing, which
                        // fails the comparison later.
                        Plugin.DisableVanillaSkills.Value = true;
                        SkillLimits.Rules.Value = "";
                        skills.RaiseSkill(Skills.SkillType.Swords, 500f);
                        swords = skills.GetSkillList().FirstOrDefault((Skills.Skill s) => s?.m_info?.m_skill == Skills.SkillType.Swords);
                        frozenLevel = ((swords != null) ? swords.m_level : (-1f));
                        shownFrozen = !SkillLimits.Growing("", Skills.SkillType.Swords);
                        // A rule then lets Swords grow with cap 100, and the step yields one frame
                        // before raising again.
                        SkillLimits.Rules.Value = SkillLimits.With("", Skills.SkillType.Swords, new SkillLimits.Rule
                        {
                            Grows = true,
                            Cap = 100
                        });
                        current = null!;
                        state = 1;
                        result = true;
                        fl = true;
                        break;
                    }
                case 1:
                    state = -3;
                    // The check needs all of these: shown frozen, the first raise unchanged, the
                    // second raise above it, GetSkillLevel equal to the floor of the raw level,
                    // and rule text containing G. For example, saved 20.4, frozen 20.4, raised
                    // 21.3 and read 21 passes; a read of 21.3 fails.
                    skills.RaiseSkill(Skills.SkillType.Swords, 500f);
                    swords = skills.GetSkillList().FirstOrDefault((Skills.Skill s) => s?.m_info?.m_skill == Skills.SkillType.Swords);
                    float raisedLevel = ((swords != null) ? swords.m_level : (-1f));
                    float skillLevel = skills.GetSkillLevel(Skills.SkillType.Swords);
                    fok(shownFrozen && Mathf.Approximately(frozenLevel, savedLevel) && raisedLevel > frozenLevel && Mathf.Approximately(skillLevel, Mathf.Floor(raisedLevel)) && SkillLimits.Rules.Value.Contains("G"), $"t1414 general freeze on: swords without a rule {savedLevel:0.##} -> {frozenLevel:0.##} (shown frozen {shownFrozen}); ticked (rule «{SkillLimits.Rules.Value}») -> {raisedLevel:0.##}, level the game reads {skillLevel:0.##}", ref check);
                    // Restores right after the skill check; its state -1 keeps Dispose from
                    // restoring again.
                    RestoreSkills();
                    // A missing wiki entry gives empty text and fails the check.
                    string withoutMarkers = Wiki.Find("skill")?.Read ?? "";
                    fok(withoutMarkers.Contains("cooldown") && withoutMarkers.Contains("boss"), "t1413 wiki skill: " + withoutMarkers, ref check);
                    Line("  boardd: " + ((check.bad == 0) ? "OK" : (check.bad + " problem(s)")));
                    // ErrStop pairs with the ErrStart call in state 0.
                    Line("  errors: " + SelfTest.ErrStop());
                    result = false;
                    fl = true;
                    break;
                }
            } finally {
                if (!fl)
                    ((IDisposable) this).Dispose();
            }

            return result;
        }

        object IEnumerator<object>.Current {
            [System.Diagnostics.DebuggerHidden]
            get {
                return current;
            }
        }

        [System.Diagnostics.DebuggerHidden]
        void IEnumerator.Reset() {
            throw new NotSupportedException();
        }

        object IEnumerator.Current {
            [System.Diagnostics.DebuggerHidden]
            get {
                return current;
            }
        }
    }


    private sealed partial class bhk : IEnumerator<object>, IEnumerator, IDisposable {
        /// <summary>
        /// State of this enumerator: set from the constructor argument and set to -2 by Dispose.
        /// </summary>
        private int uon;

        private object uoo;

        public Player p;

        private aez uop;

        private StatSet uoq;

        private float uor;

        private WeaponProfile uos;

        private float uot;

        private int uou;

        private int uov;

        private int uow;

        private bool uox;

        private bool uoy;

        [System.Diagnostics.DebuggerHidden]
        public bhk(int initialState) {
            uon = initialState;
        }

        /// <summary>
        /// Releases only the two references uop and uoq and marks the state -2. The other fields
        /// keep their values.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        void IDisposable.Dispose() {
            uop = null!;
            uoq = null!;
            uon = -2;
        }
    }

}
