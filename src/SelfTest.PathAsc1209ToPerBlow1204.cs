/*
 * Runs in-game acceptance checks as coroutines and supplies the static Harmony prefix and postfix
 * hooks that count or time patched calls. Each coroutine changes character custom-data keys or the
 * gem board, checks results through Ac, and puts the saved values back in a finally block, so the
 * changes are undone even if a check breaks off early. The hook methods keep their counts and
 * timings in static fields that the tests read after a run. PfLend removes the prefixes, postfixes
 * and finalizers that other Harmony owners put on a method, and PfGiveBack patches them in again
 * with their recorded ordering, so a call can be timed with and without them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using PassiveTree.UI;
using PassiveTree.Gems;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        private static bool HallsClassWindowOpen() => HallsClassWindow.IsOpen;

        /// <summary>Notes before the block whether it falls in the timed-parry window: a blocker
        /// with a timed bonus and a running block timer under 0.25 s.</summary>
        private static void P33Pre(Humanoid __instance, out bool __state)
        {
            // A Harmony prefix whose out __state is handed on to P33Post. It starts false, so for
            // anyone but the local player the postfix never counts. Example: a timed bonus of 1.5
            // with the timer at 0.1 gives true; a timer at 0.3, or a bonus of exactly 1, gives
            // false.
            __state = false;
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            ItemDrop.ItemData blocker = __instance.GetCurrentBlocker();
            __state = blocker != null && blocker.m_shared.m_timedBlockBonus > 1f && __instance.m_blockTimer != -1f && __instance.m_blockTimer < 0.25f;
        }

        /// <summary>
        /// Counts a parry only when the patched call returned true and the prefix saw the block
        /// inside the timed window.
        /// </summary>
        private static void P33Post(Humanoid __instance, bool __result, bool __state)
        {
            if (__result && __state && __instance == Player.m_localPlayer)
            {
                p33Parries++;
            }
        }

        /// <summary>Counts staggers on the test's own targets.</summary>
        private static void P33Stagger(Character __instance)
        {
            // p33Mine limits the count to the test's own spawned targets, so staggers on other
            // creatures are ignored.
            if (__instance != null && p33Mine.Contains(__instance))
            {
                p33Staggers++;
            }
        }

        /// <summary>Counts thorns hits from the local player on the test's own targets.</summary>
        private static void P33Damage(Character __instance, HitData hit)
        {
            // A hit counts only if Combat.Thorns marks it as thorns, the local player is the
            // attacker, and the target is one of the test's own.
            if (__instance != null && hit != null && p33Mine.Contains(__instance) && Combat.Thorns.IsHit(hit) && hit.GetAttacker() == Player.m_localPlayer)
            {
                p33Thorns++;
            }
        }

        /// <summary>While the test holds, the local player's block input is forced on.</summary>
        private static void P33Ctl(Player __instance, ref bool block, ref bool blockHold)
        {
            // Runs as a prefix on the control call and overwrites both block flags by reference
            // while p33Hold is set.
            if (__instance == Player.m_localPlayer && p33Hold)
            {
                block = true;
                blockHold = true;
            }
        }

        /// <summary>When one of the test's own swings triggers, the local player is put into a
        /// fresh block so the blow lands inside the parry window.</summary>
        private static void P33Trigger(Attack __instance)
        {
            // Only swings by characters in p33Swing set up a block; everyone else's attacks pass
            // through untouched.
            if (__instance == null || !p33Swing.Contains(__instance.m_character))
            {
                return;
            }
            Player local = Player.m_localPlayer;
            if (local == null)
            {
                return;
            }
            // A timer of 0.01 lies inside the 0.25 s window that P33Pre checks, so a blow landing
            // now counts as a timed block when the blocker has a bonus.
            local.m_blocking = true;
            local.m_blockTimer = 0.01f;
        }

        /// <summary>
        /// Path ascendancy acceptance. With no path chosen the tree window shows the path
        /// choice; every path's row of portraits and early-access marks matches its classes.
        /// On the path with most classes the class card, every class panel, a node's tooltip,
        /// clicks that take nothing and the panel's pull-tab are checked, then the oath is sworn.
        /// The character's path keys are restored afterwards.
        /// </summary>
        private static IEnumerator PathAsc1209Step(Player p)
        {
            // ErrStart and ErrStop bracket the step's logged errors, and acBad is reset so the
            // summary line counts only this step's failed checks.
            ErrStart();
            acBad = 0;
            TreeWindow.Ensure();
            var w = TreeWindow.Instance;
            if (w == null || Progress.Current == null)
            {
                Ac(false, "no tree window or progress");
            }
            else
            {
                // A null entry in was marks a key that was absent, so the finally block removes it
                // instead of writing a value.
                string[] keys = { "pt.path", "pt.path.adopted", "pt.path.free", "pt.sub.active" };
                var was = new string[keys.Length];
                for (int i = 0; i < keys.Length; i++)
                {
                    was[i] = p.m_customData.TryGetValue(keys[i], out string sv) ? sv : null;
                }
                try
                {
                    // With path, free and active-subclass removed and adopted set to "1", the
                    // window must open on the path choice.
                    p.m_customData.Remove("pt.path");
                    p.m_customData.Remove("pt.path.free");
                    p.m_customData.Remove("pt.sub.active");
                    p.m_customData["pt.path.adopted"] = "1";
                    TreePaths.Preview = null;
                    TreePaths.Swearing = false;
                    // An open window is closed first so that Open rebuilds it, then the step waits
                    // up to 60 s (120 × 0.5 s) while it is building.
                    if (TreeWindow.IsOpen)
                    {
                        w.Toggle();
                    }
                    yield return W(0.3f);
                    w.Open();
                    w.TestCraft(false);
                    for (int i = 0; i < 120 && w.Building; i++)
                    {
                        yield return W(0.5f);
                    }
                    yield return W(0.6f);
                    Ac(w.PathPickerShown, "no path: the path choice is shown");

                    // Every path's row: its portraits and early-access marks against its classes.
                    TreePaths.Def best = null;
                    int most = 0;
                    // For each path the hovered row must list the portraits in the same order as
                    // PathClasses. The early marks must be exactly the classes whose subclass is
                    // not Public. best keeps the first path with strictly the most classes, so
                    // ties stay with the earlier path.
                    foreach (var d in TreePaths.All)
                    {
                        w.TestHoverPath(d.Key);
                        yield return null;
                        var got = PassiveTree.UI.TreeWindow.PathClasses(d).Select(c => c.Key).ToList();
                        var marks = w.TestPathPortraits();
                        Ac(w.TestPathRowFor == d.Key && marks.SequenceEqual(got),
                            d.Key + ": portraits [" + string.Join(AgComma, marks) + "] = its classes [" + string.Join(AgComma, got) + "]");
                        var earlyWant = PassiveTree.UI.TreeWindow.PathClasses(d).Where(c => !Subclasses.Public(Subclasses.Find(c.Key))).Select(c => c.Key).ToList();
                        var earlyGot = w.TestPathEarlyMarks();
                        Ac(earlyGot.SequenceEqual(earlyWant), d.Key + ": early access marked under [" + string.Join(AgComma, earlyGot) + "] = [" + string.Join(AgComma, earlyWant) + "]");
                        if (got.Count > most)
                        {
                            most = got.Count;
                            best = d;
                        }
                    }
                    // best stays null only when no path has any class, because most starts at 0
                    // and needs a count above it.
                    if (best == null)
                    {
                        Ac(false, "no path has an ascendancy in this build");
                        yield break;
                    }

                    // The row stays on the path after the pointer leaves its medallion.
                    w.TestHoverPath(best.Key);
                    yield return null;
                    // Hovering nothing after hovering best must leave best's row in place with all
                    // of its portraits.
                    w.TestHoverPath(null);
                    yield return null;
                    Ac(w.TestPathRowFor == best.Key && w.TestPathPortraits().Count == most, "the row stays on " + best.Key + " after the pointer leaves its medallion");
                    w.TestPreviewPath(best.Key);
                    yield return Shot("pathasc-row", 1.6f);

                    var cls = PassiveTree.UI.TreeWindow.PathClasses(best);
                    // best has at least one class, so cls[0] exists.
                    var first = cls[0];
                    var cs = Subclasses.Find(first.Key);
                    w.TestPathClassCard(first.Key);
                    yield return W(0.2f);
                    string card = w.PathClassCardShown;
                    // Up to four non-start nodes, keystones first and then notables. The card must
                    // contain each of their titles and the subclass's Shown name, or the class
                    // name when no subclass is found.
                    var names = first.Nodes.Where(n => !n.Start && n.Node.Size == NodeSize.Keystone)
                        .Concat(first.Nodes.Where(n => !n.Start && n.Node.Size == NodeSize.Notable)).Take(4).ToList();
                    Ac(card.Contains(cs?.Shown ?? first.Name) && names.All(n => card.Contains(n.Node.Title)),
                        first.Key + ": the card names the class and " + names.Count + " main notable(s)");
                    Ac(!w.PathClassPanelOpen, "hovering a portrait opens no panel");
                    yield return Shot("pathasc-card", 0.3f);
                    w.TestPathClassCard(null);

                    // Every class of the path: its panel draws all its nodes, the path previewed.
                    foreach (var d in cls)
                    {
                        w.TestOpenPathClass(d.Key);
                        yield return W(0.3f);
                        Ac(w.PathClassPanelFor == d.Key && w.PathClassPanelNodes == d.Nodes.Count && TreePaths.Preview == best,
                            d.Key + ": the panel draws " + w.PathClassPanelNodes + " of " + d.Nodes.Count + " nodes, the path " + TreePaths.Preview?.Key + " picked in the tree");
                    }

                    var pick = cls[0];
                    w.TestOpenPathClass(pick.Key);
                    yield return Shot("pathasc-panel", 1.4f);

                    // Prefers a non-start notable that carries mods, and otherwise takes the first
                    // non-start node.
                    var node = pick.Nodes.FirstOrDefault(n => !n.Start && n.Node.Size == NodeSize.Notable && n.Node.Mods.Count > 0)
                        ?? pick.Nodes.First(n => !n.Start);
                    var view = w.PathClassView(node.Local);
                    string take = L.Id("ui.class-tree.take", "LMB - take it. Class nodes cost ascendancy points.");
                    if (view == null)
                    {
                        Ac(false, "no drawn view for " + node.Local);
                    }
                    else
                    {
                        // The panel's tooltip shows the preview foot instead of the take line.
                        w.TestPathClassNodeHover(view, true);
                        yield return W(0.2f);
                        // Rich-text tags are stripped before matching. The tip must name the node
                        // and must not carry the take line. It must show either the halls name or
                        // the first 10 characters of the localized preview line, so a translated
                        // line still matches on its opening.
                        string tip = Regex.Replace(w.TestTooltipText, "<[^>]*>", "");
                        Ac(tip.Contains(node.Node.Title) && !tip.Contains(take) && (tip.Contains("Halls of Oaths") || tip.Contains(L.Id("enc.halls.class-preview-look", "You can look at it, but not take it.").Substring(0, 10))),
                            "the tooltip of «" + node.Node.Title + "»: class words, preview foot: «" + tip.Replace("\n", " | ") + "»");
                        yield return Shot("pathasc-tip", 0.2f);
                        // Both click variants are sent; afterwards the count of taken nodes is
                        // unchanged and neither a class nor a path is chosen.
                        int taken = ClassTrees.Choices(p, pick).Count;
                        view.Host.ClassNodeClick(view, false);
                        view.Host.ClassNodeClick(view, true);
                        Ac(ClassTrees.Choices(p, pick).Count == taken && ClassTrees.Chosen(p) == null && TreePaths.Chosen == null,
                            "a click on a node in the panel takes nothing");
                        w.TestPathClassNodeHover(view, false);
                    }

                    // The pull-tab collapses the panel to its header and opens it again.
                    {
                        // Collapsed, the panel must be under 30% of its full height; a full height
                        // of 600 must drop below 180. Expanded again, it must come back to about
                        // the full height.
                        float full = w.PathClassPanelHeight;
                        w.TestTogglePathClass();
                        yield return null;
                        Ac(w.PathClassPanelCollapsed && w.PathClassPanelHeight < full * 0.3f,
                            string.Format("collapsed: {0:0} of {1:0}", w.PathClassPanelHeight, full));
                        yield return Shot("pathasc-collapsed", 0.8f);
                        w.TestTogglePathClass();
                        yield return null;
                        Ac(!w.PathClassPanelCollapsed && Mathf.Approximately(w.PathClassPanelHeight, full),
                            "expanded again");
                    }

                    w.TestClosePathClass();
                    yield return null;
                    Ac(!w.PathClassPanelOpen, "closed");
                    // The panel is reopened before swearing so the oath is taken with a class
                    // panel showing, and the checks can see that the panel is gone afterwards.
                    w.TestOpenPathClass(pick.Key);
                    yield return null;
                    w.TestChoosePath();
                    yield return W(0.4f);
                    Ac(TreePaths.Chosen == best && !w.PathPickerShown && !w.PathClassPanelOpen && w.PathClassCardShown == "",
                        "the oath sworn (" + TreePaths.Chosen?.Key + "): the choice, its portraits and the panel are gone");
                }
                finally
                {
                    // Restores the four keys on the current local player, clears the preview,
                    // closes the window and prints the summary with the logged errors.
                    Player q = Player.m_localPlayer;
                    if (q != null)
                    {
                        for (int i = 0; i < keys.Length; i++)
                        {
                            if (was[i] == null)
                            {
                                q.m_customData.Remove(keys[i]);
                            }
                            else
                            {
                                q.m_customData[keys[i]] = was[i];
                            }
                        }
                    }
                    TreePaths.Preview = null;
                    if (TreeWindow.IsOpen)
                    {
                        w.Toggle();
                    }
                    Line("  pathasc1209: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
                }
            }
        }

        /// <summary>The atgeir's attack is the cyclone, and every cyclone turn feeds the On Hit
        /// meta gem once per blow, not once per enemy or once per attack.</summary>
        private static IEnumerator PerBlow1204Step(Player p)
        {
            ErrStart();
            acBad = 0;
            // Test rows add 500 flat maximum stamina and 500 flat maximum eitr for the length of
            // the step.
            var print = new Mod(Stat.MaxStaminaFlat, 500f, false);
            Clear(p);
            Rows(print, new Mod(Stat.MaxEitrFlat, 500f, false));
            p.SetGodMode(true);
            yield return ToArena(p);
            // Raw board text saved for the finally block; null means the board is reset to a fresh
            // one instead.
            string keepBoard = GemPlayer.Raw;
            var foes = new List<Character>();
            try
            {
                var hit = GbAt(0, 0);
                // Places the cyclone gem left of the centre slot, the On Hit meta gem in the
                // centre and storm-proc to the right. Invalidate and SchemeChanged then make the
                // runtime rebuild its scheme from this board.
                GemPlayer.TestSet(GbBoard((GbAt(-1, 0).Id, "tech-cyclone"), (hit.Id, "activate-hit"), (GbAt(1, 0).Id, "storm-proc")));
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                yield return W(0.5f);
                var atgeir = Give(p, "AtgeirIron");
                yield return Wield(p, atgeir, 4f);
                AltAttacks.Refresh();
                yield return W(0.2f);
                Ac(Cyclone.Is(atgeir.m_shared.m_attack), "the atgeir's attack is the cyclone");
                // When the meta gem does not work, its Why reasons are appended to the check's
                // message.
                Ac(GemPlayer.Scheme.Nodes.TryGetValue(hit.Id, out Gems.Node onHit) && onHit.Works,
                    "the On Hit meta gem works on the board" + (onHit != null && !onHit.Works ? " (" + string.Join("; ", onHit.Why) + ")" : ""));
                var fwd = p.transform.forward;
                fwd.y = 0;
                fwd.Normalize();
                // Four foes at 45°, 135°, 225° and 315° from the flattened forward direction, each
                // 2.2 m away.
                for (int i = 0; i < 4; i++)
                {
                    foes.Add(ArFoe(p, Quaternion.AngleAxis(45 + 90 * i, Vector3.up) * fwd, 2.2f));
                }
                yield return W(0.6f);
                p.SetLookDir(fwd);
                yield return W(0.2f);
                // Baselines for the meta gem's feed count, cyclone turns and trigger blows; only
                // the differences after the spin are checked.
                int fed0 = GemRuntime.Fed.TryGetValue(hit.Id, out int a0) ? a0 : 0;
                int turns0 = Cyclone.Turns;
                int trig0 = Blows.Triggers;
                p.AddStamina(1000f);
                // TestHold keeps the cyclone spinning; the loop pins the foes around the player
                // every frame for 4 s so that each turn reaches all four.
                Cyclone.TestHold = true;
                p.StartAttack(null, false);
                float until = Time.time + 4f;
                while (Time.time < until)
                {
                    for (int i = 0; i < foes.Count; i++)
                    {
                        if (foes[i] != null)
                        {
                            foes[i].transform.position = p.transform.position + Quaternion.AngleAxis(45 + 90 * i, Vector3.up) * fwd * 2.2f;
                        }
                    }
                    yield return null;
                }
                // After release, waits up to 3 s for the attack and the spin to end.
                Cyclone.TestHold = false;
                float t0 = Time.time;
                while ((p.InAttack() || Cyclone.Spinning) && Time.time - t0 < 3f)
                {
                    yield return null;
                }
                int fed = (GemRuntime.Fed.TryGetValue(hit.Id, out int a1) ? a1 : 0) - fed0;
                int turns = Cyclone.Turns - turns0;
                int trig = Blows.Triggers - trig0;
                // Example: 5 turns, 5 trigger blows and 5 feeds pass all three checks. Feeding
                // once per enemy would give about 20 feeds, over the limit of trig + 1 = 6;
                // feeding once per attack would give 1, under the minimum of 3.
                Ac(turns >= 3 && trig >= turns, "one attack, " + turns + " turns, " + trig + " trigger blows");
                Ac(fed >= turns - 1 && fed >= 3, "the meta gem fed on every turn: " + fed + " events for " + turns + " turns (before: once per attack)");
                Ac(fed <= trig + 1, "once per blow, not per enemy: " + fed + " events for " + trig + " blows on " + foes.Count + " enemies");
            }
            finally
            {
                // Releases the hold, destroys the spawned foes and restores the saved board, or a
                // fresh one, before rebuilding the scheme.
                Cyclone.TestHold = false;
                foreach (var f in foes)
                {
                    if (f != null)
                    {
                        ZNetScene.instance.Destroy(f.gameObject);
                    }
                }
                if (keepBoard != null)
                {
                    GemPlayer.TestSet(BoardState.Parse(keepBoard));
                }
                else
                {
                    GemPlayer.TestSet(BoardState.Fresh());
                }
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
            }
            Clear(p);
            Rows();
            Line("  perblow1204: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // Stopwatch around the patched call on the local player, summed across calls.
        private static void PfPickupPre()
        {
            // The prefix restarts the watch on every call, but the postfix adds the time only for
            // the local player, so pfPickupMs and pfPickups cover local calls alone.
            pfWatch.Restart();
        }

        private static void PfPickupPost(Humanoid __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            pfWatch.Stop();
            pfPickupMs += pfWatch.Elapsed.TotalMilliseconds;
            pfPickups++;
        }

        /// <summary>Sums the time spent in the patched update.</summary>
        private static void P20UpdPre()
        {
            // The stopwatch restarts on every call, and the postfix adds each call's time to
            // p20UpdMs.
            p20Watch.Restart();
        }

        private static void P20UpdPost()
        {
            p20Watch.Stop();
            p20UpdMs += p20Watch.Elapsed.TotalMilliseconds;
        }

        /// <summary>Call counters for the patched checks.</summary>
        private static void P20Have()
        {
            // Each counter goes up once per call of its patched check.
            p20Have++;
        }

        private static void P20Req()
        {
            p20Req++;
        }

        private static void P20Tip()
        {
            p20Tip++;
        }
    }
}
