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
        /// <summary>Lobby altar acceptance: a won gate is remembered on the character and wakes
        /// an altar in the lobby of its halls; once the oath is broken that altar offers the
        /// class choice again without a new map, and taking the class adds no points.</summary>
        private static IEnumerator OwnerBugsLobbyAltar(Player p)
        {
            // Saves the stored altar list, or null when the key is absent, so the finally block
            // can either write it back or remove the key.
            p.m_customData.TryGetValue("pt.halls.altars", out string keptAltars);
            // With only "gate-a" stored, Woke must report gate-a awake and gate-b asleep.
            p.m_customData["pt.halls.altars"] = "gate-a";
            Ac(HallMapAltars.Woke(p, "gate-a") && !HallMapAltars.Woke(p, "gate-b"), "t2104: a remembered gate is awake, another is not");
            // Remember adds gate-b to the stored list, so Known must then hold exactly two gates.
            HallMapAltars.Remember(p, "gate-b");
            Ac(HallMapAltars.Woke(p, "gate-b") && HallMapAltars.Known(p).Count == 2, "t2104: a won gate is remembered on the character");
            // With the key gone the character counts as one from before the altar memory, and Woke
            // must then give the same answer as whether any ascension points were granted.
            p.m_customData.Remove("pt.halls.altars");
            Ac(HallMapAltars.Woke(p, "any") == (HallsPoints.Granted(p) > 0), "t2104: a character from before the memory: any lobby altar if it has ascension points");
            // An unrelated gate id is stored so that the gate about to be won starts out
            // unremembered and its lobby has no altar until the victory.
            p.m_customData["pt.halls.altars"] = "some-other-gate";
            // Declared before the try because the lobby callback sets run and the map is built
            // inside it.
            HallMapRun run = null;
            HallMap m = null;
            try
            {
                Clear(p);
                p.SetGodMode(true);
                yield return ToArena(p);
                HmPurgeMine(p);
                // The build step and the arena move can teleport the player, so the local player
                // is read again and the loop waits up to 20 s, in 0.25 s steps, for the teleport
                // to finish.
                yield return LivingSteelTryBuild.Run(p, 1, _ => { });
                yield return W(2f);
                p = Player.m_localPlayer;
                float t = 0f;
                while (t < 20f && p.IsTeleporting())
                {
                    yield return W(0.25f);
                    t += 0.25f;
                }
                // Removes the HallsGate nearest the player, if there is one, through its network
                // object before the test map is made.
                var gate = UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None).OrderBy(g => Vector3.Distance(g.transform.position, p.transform.position)).FirstOrDefault();
                if (gate != null)
                {
                    EncounterWorld.Destroy(gate.GetComponent<ZNetView>().GetZDO());
                }
                var tree = ClassTrees.Of("asc-forge-master");
                m = HallMapDemo.Make(Theme.Forest, 200, 0);
                // The map id goes into hmTestMaps, the list of maps this test made, before the
                // launch.
                hmTestMaps.Add(m.Id);
                var launch = HmLaunch(m, p.GetPlayerID());
                Ac(launch.Item1, "t2104: map launched: " + launch.Item2);
                yield return HmEnterLobby(p, m, x => run = x);
                p = Player.m_localPlayer;
                // Without a run or the class tree nothing further can be checked; yield break
                // still runs the finally block.
                if (run == null || tree == null)
                {
                    Ac(false, "t2104: no lobby or no Steelskaldr tree");
                    yield break;
                }
                yield return W(1.5f);
                // Checked before the boss falls: a gate that was never won must have no lobby
                // altar.
                Ac(run.LobbyAltarForTest == null, "t2104: a gate never won: no altar in its lobby");
                // Until waits up to 40 s for the run's grid to be built.
                yield return Until(() => run.gridBuilt, 40f);
                yield return HmBossToArena(run);
                p = Player.m_localPlayer;
                t = 0f;
                // Gives every boss mob a killing hit on each pass, in 0.5 s steps, for up to 60 s,
                // and stops as soon as the status leaves Boss.
                while (t < 60f && run.Status == HallMapRun.Boss)
                {
                    foreach (var c in run.Mobs(run.Plan.BossIndex))
                    {
                        c.Damage(HKill(p, c.transform.position));
                    }
                    yield return W(0.5f);
                    t += 0.5f;
                }
                Ac(run.Status == HallMapRun.Won, "t2104: the boss is down");
                yield return W(2f);
                // The win must add this run's GateId to the character's known altars.
                Ac(HallMapAltars.Known(p).Contains(run.GateId), "t2104: the victory wakes this gate's altar for the character (" + run.GateId + ")");
                // The victory altar is the Altar prop not marked LobbyAltar. Using it may open the
                // class window, which is closed here so that a later open window can only come
                // from the lobby altar.
                var vico = HmProps(run, HmKind.Altar).FirstOrDefault(x => !x.LobbyAltar);
                if (vico != null)
                {
                    vico.Interact(p, false, false);
                    yield return W(2f);
                }
                if (HallsClassWindowOpen())
                {
                    HallsClassWindow.Close();
                    yield return W(0.3f);
                }
                // Snapshot of the granted points. Breaking the oath and taking the class again
                // must both leave this number unchanged.
                int points = HallsPoints.Granted(p);
                // Waits up to 5 s for the lobby altar to appear.
                yield return Until(() => run.LobbyAltarForTest != null, 5f);
                var lobbyAltar = run.LobbyAltarForTest;
                Ac(lobbyAltar != null && lobbyAltar.LobbyAltar && run.InLobby(lobbyAltar.transform.position),
                    "t2104: the altar now stands in the lobby of these halls");
                if (lobbyAltar == null)
                {
                    yield break;
                }
                // If class nodes are already spent, the lobby altar must refuse to open the class
                // choice. The taken non-start nodes are then toggled off in reverse tree order,
                // over a list copied before any toggle.
                if (ClassTrees.SpentNow(p) > 0)
                {
                    lobbyAltar.Interact(p, false, false);
                    yield return W(0.5f);
                    Ac(!HallsClassWindowOpen(), "t2104: class nodes taken: the lobby altar offers no class");
                    foreach (var cn in tree.Nodes.Where(n => !n.Start).Reverse().ToList())
                    {
                        if (ClassTrees.Choices(p, tree).Contains(cn.Local))
                        {
                            ClassTrees.Toggle(tree, cn);
                        }
                    }
                }
                // Forget breaks the oath. After the ArenaFlat wait the character has no class, and
                // the points must equal the snapshot.
                ClassTrees.Forget(p);
                yield return W(ArenaFlat);
                Ac(ClassTrees.Chosen(p) == null && HallsPoints.Granted(p) == points,
                    "t2104: oath broken - no class, " + points + " ascension points kept");
                // The hover text must contain the localized "Choose a class" label; L.Id falls
                // back to the English text.
                Ac(lobbyAltar.GetHoverText().Contains(L.Id("enc.hmap.use.altar-class", "Choose a class")),
                    "t2104: the lobby altar's hover offers a class");
                lobbyAltar.Interact(p, false, false);
                yield return W(0.5f);
                Ac(HallsClassWindowOpen(), "t2104: the lobby altar opens the class choice - no new map");
                // TestChoose picks the class directly. When no window instance exists the call is
                // skipped and the next check fails.
                HallsClassWindow.Instance?.TestChoose("asc-forge-master");
                yield return W(0.5f);
                Ac(ClassTrees.Chosen(p) == "asc-forge-master" && HallsPoints.Granted(p) == points,
                    "t2104: the class is taken again (" + ClassTrees.Chosen(p) + "), no pair added (" + HallsPoints.Granted(p) + ")");
            }
            finally
            {
                // Reads the local player again and restores the altar key, removes the Steelskaldr
                // tree save and the active subclass, clears the bypass and the test rows, then
                // purges and cleans up the test maps.
                p = Player.m_localPlayer;
                if (p != null)
                {
                    if (keptAltars != null)
                    {
                        p.m_customData["pt.halls.altars"] = keptAltars;
                    }
                    else
                    {
                        p.m_customData.Remove("pt.halls.altars");
                    }
                    p.m_customData.Remove(ClassTrees.SaveKey("asc-forge-master"));
                    p.m_customData.Remove("pt.sub.active");
                    Subclasses.Bypass.Clear();
                    Clear(p);
                    Rows();
                    HmPurgeMine(p);
                }
                HmCleanup();
            }
        }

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

        /// <summary>How many entries a place holds in the guard's worst list.</summary>
        private static int GuardCount(string where)
        {
            // Only the top 200 places are scanned; a place outside that list, or missing from it,
            // reads as 0.
            foreach (var pair in Guard.Worst(200))
            {
                if (pair.Key == where)
                {
                    return pair.Value;
                }
            }
            return 0;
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

        /// <summary>
        /// Owner ids beginning with the mod's prefix or the self-test's prefix count as ours; a
        /// null owner never does.
        /// </summary>
        private static bool PfOurs(string owner) => owner != null && (owner.StartsWith("prirazo.pathofselnotix") || owner.StartsWith("pov.selftest"));

        private static string PfForeign(MethodBase m)
        {
            // Gives "-" when the method has no patch info, and AgNone when every owner is ours.
            var info = Harmony.GetPatchInfo(m);
            if (info == null)
            {
                return "-";
            }
            string[] theirs = info.Owners.Where(o => !PfOurs(o)).ToArray();
            return theirs.Length == 0 ? AgNone : string.Join(AgComma, theirs);
        }

        /// <summary>Unpatches every foreign prefix, postfix and finalizer of a method and returns
        /// them, so that PfGiveBack can patch them in again.</summary>
        private static List<PfLent> PfLend(MethodBase m)
        {
            var lent = new List<PfLent>();
            // Collects every patch whose owner is not ours, together with its type. Each one is
            // then unpatched through a Harmony instance with that owner's id, and a failure is
            // only logged.
            void Take(IEnumerable<Patch> ps, HarmonyPatchType t)
            {
                foreach (var p in ps)
                {
                    if (!PfOurs(p.owner))
                    {
                        lent.Add(new PfLent { M = m, Owner = p.owner, T = t, P = p });
                    }
                }
            }
            var info = Harmony.GetPatchInfo(m);
            if (info == null)
            {
                return lent;
            }
            Take(info.Prefixes, HarmonyPatchType.Prefix);
            Take(info.Postfixes, HarmonyPatchType.Postfix);
            Take(info.Finalizers, HarmonyPatchType.Finalizer);
            foreach (var l in lent)
            {
                try
                {
                    new Harmony(l.Owner).Unpatch(m, l.P.PatchMethod);
                }
                catch (Exception e)
                {
                    Line("  ! lend " + l.Owner + ": " + e.Message);
                }
            }
            return lent;
        }

        private static void PfGiveBack(List<PfLent> lent)
        {
            foreach (var l in lent)
            {
                try
                {
                    // Rebuilds the patch with its recorded priority, before, after and debug
                    // settings so that its order among the other patches matches how it was lent.
                    // Only the slot matching the lent type is filled.
                    var hm = new HarmonyMethod(l.P.PatchMethod, l.P.priority, l.P.before, l.P.after, l.P.debug);
                    new Harmony(l.Owner).Patch(l.M,
                        prefix: l.T == HarmonyPatchType.Prefix ? hm : null,
                        postfix: l.T == HarmonyPatchType.Postfix ? hm : null,
                        finalizer: l.T == HarmonyPatchType.Finalizer ? hm : null);
                }
                catch (Exception e)
                {
                    Line("  ! give back " + l.Owner + ": " + e.Message);
                }
            }
        }

        private static double PfHammer(Player p, PieceTable hammer, out int pieces, out int can)
        {
            pieces = 0;
            can = 0;
            var w = Stopwatch.StartNew();
            // Three passes over the hammer's pieces, timed as a whole. The counts add up across
            // passes: 40 pieces of which 12 can be built give pieces 120 and can 36. Null entries
            // and objects without a Piece are skipped.
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (var go in hammer.m_pieces)
                {
                    var pc = go != null ? go.GetComponent<Piece>() : null;
                    if (pc == null)
                    {
                        continue;
                    }
                    pieces++;
                    if (p.HaveRequirements(pc, Player.RequirementMode.CanBuild))
                    {
                        can++;
                    }
                }
            }
            w.Stop();
            return w.Elapsed.TotalMilliseconds;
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
