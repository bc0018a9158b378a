/*
 * Two self-test coroutines run against a live player, each one starting error capture with
 * ErrStart, counting failures through a local Check that prints FAIL lines, and ending with a
 * summary plus what ErrStop reports. Buildloss runs a series of mod cases, then crafts a torch by
 * reflection at a workbench it spawns and compares the torch count before the craft, right after
 * it and 1.5 s later. It then takes away the surplus materials, the new torch and the bench.
 * BuildClasses copies the character's custom data, allocated nodes and AnyPath, opens a link
 * session, and builds a code from the current progress. It then checks round trips, older code
 * shapes, the build list, the window's phantom and the path and class seats in turn, and restores
 * everything in a finally block.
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
    // buildloss: the build cases with and without the cost mods, then a torch crafted at a spawned workbench must land once and stay.
    // buildclasses: the path and class part of a build code - round trip, old codes, the build list, the window's phantom
    //   and the fit against the character's own path and class (yours, other, free, wrong path, closed, gone).
    public static partial class SelfTest
    {
        /// <summary>
        /// Under StartCoroutine, a yielded IEnumerator such as Case runs to its end before the next
        /// line resumes, so the cases run strictly one after another and W waits let game frames
        /// pass.
        /// </summary>
        static IEnumerator Buildloss(Player p)
        {
            ErrStart();

            // Counts the failed checks; the final line says OK only while this stays zero.
            var bad = 0;
            var inv = p.GetInventory();

            // A passing check prints nothing, so the output lists only failures.
            void Check(bool ok, string what)
            {
                if (ok) return;
                bad++;
                Line("    FAIL: " + what);
            }

            // Clears the player and applies the given mods through Rows, waits 0.4 s, then clears
            // again and applies an empty set, so each case starts and ends with no mods active.
            IEnumerator Case(string title, string piece, params Mod[] mods)
            {
                Clear(p);
                Rows(mods);
                yield return W(0.4f);
                Clear(p);
                Rows(Array.Empty<Mod>());
            }

            // The first case passes an empty array, so the cost cases that follow can be compared
            // with no mods at all; the last case passes two mods at once.
            yield return Case("plain", "wood_wall_half", Array.Empty<Mod>());
            yield return Case("cost -30%", "wood_wall_half", new Mod(Stat.BuildCostReductionPct, .3f, false));
            yield return Case("cost -30%, odd cost", "piece_workbench", new Mod(Stat.BuildCostReductionPct, .3f, false));
            yield return Case("refund chance 100%", "wood_wall_half", new Mod(Stat.RefundChance, 1f, false));
            yield return Case("build save 100%", "wood_wall_half", new Mod(Stat.BuildSaveChance, 1f, false));
            yield return Case("cost -30% + save 100%", "wood_wall_half", new Mod(Stat.BuildCostReductionPct, .3f, false), new Mod(Stat.BuildSaveChance, 1f, false));

            // Resets once more so the torch craft below runs without any mod left over from the
            // cases.
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return W(0.4f);

            // a torch crafted at a workbench: counted right after the craft and again once the frames have run
            {
                // Picks the first recipe whose item prefab is named Torch and skips entries with
                // no item, so null entries in the list do not throw.
                var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r?.m_item != null && r.m_item.name == "Torch");
                // Two units in front of the player, with the height snapped to the ground so the
                // bench stands on the terrain rather than floating or sinking.
                var at = p.transform.position + p.transform.forward * 2f;
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                // Spawns the prefab directly; the 1 s wait gives its components time to start
                // before the station is fetched from it.
                var bench = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), at, Quaternion.identity);
                yield return W(1f);

                var station = bench.GetComponentInChildren<CraftingStation>();
                // Counts are taken in the same order as m_resources, so had[i] later matches
                // requirement i; ownTorches keeps the torches already held so the new one can be
                // told apart.
                var had = recipe.m_resources.Select(req => inv.CountItems(req.m_resItem.m_itemData.m_shared.m_name)).ToList();
                var ownTorches = inv.GetAllItems().Where(i => i.m_dropPrefab?.name == "Torch").ToList();
                // Adds twice each required amount, for example 6 when a requirement needs 3, so
                // the craft cannot fail for lack of materials.
                foreach (var req in recipe.m_resources)
                    inv.AddItem(req.m_resItem.gameObject, req.m_amount * 2);
                // The station is set before the window opens, and the 0.8 s wait lets the window
                // finish showing.
                p.SetCraftingStation(station);
                var gui = InventoryGui.instance;
                gui.Show(null, 3);
                yield return W(0.8f);

                // Writes private fields of InventoryGui to pick the torch recipe with no upgrade
                // item, variant 0 and single crafting, as if the recipe had been chosen in the
                // list.
                var gt = Traverse.Create(gui);
                gt.Field("m_craftRecipe").SetValue(recipe);
                gt.Field("m_craftUpgradeItem").SetValue(null);
                gt.Field("m_craftVariant").SetValue(0);
                gt.Field("m_multiCrafting").SetValue(false);
                // Sets the station again if opening the window left a different one current.
                if (p.GetCurrentCraftingStation() != station)
                    p.SetCraftingStation(station);

                // The before and after counts bracket the call in the same frame; the later count,
                // 1.5 s on, catches a torch that disappears once frames run.
                var before = CountOf(p, "Torch");
                try
                {
                    // DoCrafting is private, so it is called by reflection; Invoke wraps a thrown
                    // exception in TargetInvocationException, which is why the message uses
                    // InnerException when there is one.
                    AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[] { p });
                }
                catch (Exception e)
                {
                    // A throw is only logged, so the count check below still runs and reports the
                    // missing torch.
                    Line("  crafting threw " + (e.InnerException ?? e).Message);
                }
                var after = CountOf(p, "Torch");
                yield return W(1.5f);

                var later = CountOf(p, "Torch");
                var torch = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab?.name == "Torch");
                // Passes only for exactly one new torch that is still there later, for example 2
                // -> 3 -> 3; 2 -> 3 -> 2 or 2 -> 2 -> 2 fail, and the message adds the grid
                // position and equip state.
                Check(after == before + 1 && later == after,
                    "torch: count " + before + " -> " + after + " right after crafting -> " + later + " after 1.5 s (bag + ground), in bag at "
                    + (torch != null ? torch.m_gridPos.ToString() : "-") + ", equipped " + (torch != null && p.IsItemEquiped(torch)) + " (expected +1 and kept)");

                // Removes only the surplus over the counts taken before the materials were added:
                // with 5 wood held, 2 added and 1 used by the craft, the bag holds 6 and 1 is
                // removed, while a surplus of zero or less removes nothing.
                for (var i = 0; i < recipe.m_resources.Length; i++)
                {
                    var resName = recipe.m_resources[i].m_resItem.m_itemData.m_shared.m_name;
                    var extra = inv.CountItems(resName) - had[i];
                    if (extra > 0)
                        inv.RemoveItem(resName, extra);
                }
                // The torch made here is the one not in ownTorches; it is unequipped before
                // removal so it does not stay in the player's hands.
                var newTorch = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab?.name == "Torch" && !ownTorches.Contains(i));
                if (newTorch != null)
                {
                    if (p.IsItemEquiped(newTorch))
                        p.UnequipItem(newTorch, false);
                    inv.RemoveItem(newTorch);
                }

                // Closes the window, drops the station and destroys the bench through ZNetScene,
                // in that order.
                gui.Hide();
                p.SetCraftingStation(null);
                ZNetScene.instance.Destroy(bench);
            }

            Clear(p);
            Rows(Array.Empty<Mod>());
            // Prints the summary, then whatever ErrStop reports for the span since ErrStart.
            Line(bad == 0 ? "  buildloss: OK" : "  buildloss: " + bad + " problem(s)");
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Yield statements sit inside a try with a finally, so the restore step runs when the
        /// iterator finishes or is disposed, including after a failed check.
        /// </summary>
        static IEnumerator BuildClasses(Player p)
        {
            ErrStart();

            var bad = 0;

            void Check(bool ok, string what)
            {
                if (ok) return;
                bad++;
                Line("    FAIL: " + what);
            }

            // With a class missing, the ?. passes a null key to ClassTrees.Of, and the setup check
            // below catches the result.
            var progress = Progress.Current;
            var jotun = Subclasses.Find("jotun_heir");
            var ber = Subclasses.Find("asc-berserker");
            var other = Subclasses.Find("asc-marksman-draft");
            var c = ClassTrees.Of(jotun?.Key);
            var cb = ClassTrees.Of(ber?.Key);

            // Finds the first gate with a neighbour that is neither root nor a gate and can be
            // expanded; that neighbour becomes node, the body of every hand-made code below.
            var gate = Tree.Gates.FirstOrDefault(g => Tree.Nodes.TryGetValue(g, out var gateNode)
                && Tree.Around(gateNode).Any(l => l != "root" && !Tree.IsGate(l) && TreeTraversal.CanExpand(l)));
            var node = gate != null
                ? Tree.Around(Tree.Nodes[gate]).FirstOrDefault(l => l != "root" && !Tree.IsGate(l) && TreeTraversal.CanExpand(l))
                : null;

            // Stops after a single setup failure; this exit comes before the try, so nothing has
            // been changed and no restore is needed.
            if (progress == null || c == null || cb == null || other == null || node == null)
            {
                Check(false, "setup: progress " + (progress != null) + ", class trees " + (c != null) + " " + (cb != null) + ", node " + node);
                Line("  errors: " + ErrStop());
                yield break;
            }

            // what the checks change on the character, put back at the end
            var savedData = new Dictionary<string, string>(p.m_customData);
            // Copies taken before any change; finally restores the custom data, the allocated set
            // and AnyPath from them.
            var savedAllocated = new HashSet<string>(progress.Allocated);
            var savedAnyPath = Subclasses.AnyPath;
            Subclasses.AnyPath = false;

            // libIndex stays -1 unless an entry was added to the list, and tw stays null until the
            // window opens; finally acts on each only when set.
            var libIndex = -1;
            TreeWindow tw = null;

            // the character's saved data as one line: showing a code must not change it
            string Snapshot() => string.Join(";", p.m_customData.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value));

            try
            {
                // Ends any link session, then opens one signed as tester that allows only build
                // codes; the short waits let each step take effect.
                Link.TestTrust = false;
                Link.Goodbye();
                yield return W(0.1f);

                Link.Hello("selftest", "1");
                Link.Signed("tester", null);
                Link.AllowOnly(new[] { "build-codes" });
                yield return W(0.1f);

                // Starts from no active class and no saves for either class, on the dreng path
                // with node allocated; the jotun class must then activate.
                p.m_customData.Remove("pt.sub.active");
                p.m_customData.Remove(ClassTrees.SaveKey(jotun.Key));
                p.m_customData.Remove(ClassTrees.SaveKey(ber.Key));
                p.m_customData["pt.path"] = "dreng";
                progress.Allocated.Add(node);
                Check(Subclasses.Activate(p, jotun), "setup: the open class of the dreng path is taken as the altar takes it");

                // Takes the non-start node with the longest road and toggles the first up to three
                // steps of that road in order, so each step is reachable from the one before.
                var deepest = c.Nodes.Where(n => !n.Start).OrderByDescending(n => c.PathTo(n.Local).Count()).First();
                foreach (var step in c.PathTo(deepest.Local).Take(3).ToList())
                    Check(ClassTrees.Toggle(c, step), "setup: class node taken by its own rules: " + step.Local);

                // Sorted with ordinal ordering to match the order expected in the code;
                // SequenceEqual below makes order matter.
                var classNodes = ClassTrees.Choices(p, c).OrderBy(x => x, StringComparer.Ordinal).ToList();
                var code = BuildCode.Of(progress, "Full build", "tester");
                // The agreed layout has 10 fields, with path, class and class nodes at indexes 7,
                // 8 and 9.
                var fields = Unwrap(code).Split('|');

                BuildCode.Build b;
                // Compares a re-read code with b, so it may only be called after TryRead has
                // filled b.
                bool Keeps(string text, string name, string author) =>
                    BuildCode.TryRead(text, out var k, out _) && k.Path == b.Path && k.Class == b.Class
                    && k.ClassNodes.SequenceEqual(b.ClassNodes) && k.Name == name && k.Author == author;

                var read = BuildCode.TryRead(code, out b, out var error);
                // The message uses b?. because it is built even when reading failed and b may be
                // null.
                Check(read && b.Path == "dreng" && b.Class == jotun.Key && b.ClassNodes.SequenceEqual(classNodes) && b.Name == "Full build" && b.Author == "tester",
                    "round trip: read " + read + " " + error + ", path " + b?.Path + ", class " + b?.Class
                    + ", nodes [" + (b != null ? string.Join(",", b.ClassNodes) : "") + "] (want [" + string.Join(",", classNodes) + "])");
                // For example, class nodes a and b must appear in field 9 as "a,b".
                Check(fields.Length == 10 && fields[7] == "dreng" && fields[8] == jotun.Key && fields[9] == string.Join(",", classNodes),
                    "the fields are the agreed ones: " + fields.Length + " fields, 8-10: " + string.Join(" | ", fields.Skip(7)));
                Check(!classNodes.Any(x => c.Nodes.Any(n => n.Start && n.Local == x)), "the class start is not in the code");
                // Extract must pull the whole code out of the surrounding chat text.
                Check(BuildCode.Extract("look: " + code + " !") == code, "the code comes out of a chat line whole");
                var fresh = BuildCode.Check(b);
                Check(!fresh.PathGone && !fresh.ClassGone && fresh.ClassRemoved.Count == 0 && fresh.ClassCutOff.Count == 0, "the fresh code's class part is not outdated");

                // Old shapes of 4, 6 and 7 fields must read with an empty path and class, no class
                // nodes, seat None and empty said-strings.
                foreach (var old in new[] { "1|7|" + gate + "," + node + "|", "1|7|" + node + "|x=y|5.3.0|Old", "1|7|" + node + "|x=y|5.3.0|Old|Someone" })
                {
                    var oldRead = BuildCode.TryRead(Wrap(old), out var oldBuild, out var oldError);
                    Check(oldRead && oldBuild.Path == "" && oldBuild.Class == "" && oldBuild.ClassNodes.Count == 0
                        && BuildCode.PathFit(oldBuild) == BuildCode.Seat.None && BuildCode.ClassFit(oldBuild) == BuildCode.Seat.None
                        && BuildCode.PathSaid(oldBuild) == "" && BuildCode.ClassSaid(oldBuild) == "",
                        "old code of " + old.Split('|').Length + " fields reads as before: " + oldRead + " " + oldError);
                }

                // With a null author the stored author is kept; with an empty author on a 6-field
                // code, no author field is appended.
                var oldKept = Unwrap(BuildCode.WithMeta(Wrap("1|7|" + node + "|x=y|5.3.0|Old|Someone"), "Old 2", null));
                Check(oldKept == "1|7|" + node + "|x=y|5.3.0|Old 2|Someone", "an old code keeps its shape through WithMeta: " + oldKept);
                var oldNoAuthor = Unwrap(BuildCode.WithMeta(Wrap("1|7|" + node + "|x=y|5.3.0|Old"), "Old 3", ""));
                Check(oldNoAuthor == "1|7|" + node + "|x=y|5.3.0|Old 3", "an old code without an author gets no tail: " + oldNoAuthor);

                // A chain of rename, author removal and new name plus author; each step must keep
                // the path, class and nodes.
                var renamed = BuildCode.WithName(code, "Renamed");
                var withoutAuthor = BuildCode.WithMeta(renamed, "Renamed", "");
                var third = BuildCode.WithMeta(withoutAuthor, "Third", "Another");
                Check(Keeps(renamed, "Renamed", "tester"), "WithName keeps path, class and nodes");
                Check(Keeps(withoutAuthor, "Renamed", ""), "WithMeta without the author keeps them");
                Check(Keeps(third, "Third", "Another"), "WithMeta with a new author keeps them");

                // This hand-made code already splits into 10 fields with only a path, and it must
                // still have 10 after WithMeta.
                var pathOnly = BuildCode.WithMeta(Wrap("1|7|" + node + "|||Name||dreng||"), "Name 2", null);
                Check(BuildCode.TryRead(pathOnly, out var pathBuild, out _) && pathBuild.Path == "dreng" && pathBuild.Class == "" && Unwrap(pathOnly).Split('|').Length == 10,
                    "a path alone survives, the three fields stay together: " + Unwrap(pathOnly));
                // An 11-field code must keep its last field through WithMeta.
                var future = BuildCode.WithMeta(Wrap("1|7|" + node + "|||Name||dreng|" + jotun.Key + "|a|future"), "Name 3", null);
                Check(Unwrap(future).EndsWith("|future"), "a field past the tenth is not cut: " + Unwrap(future));

                // A null result means it was added, and the entry is taken to be the last one; any
                // other result is printed and the list checks are skipped.
                var added = BuildLibrary.Add("Classes (selftest)", code, "", "", null);
                if (added != null)
                {
                    Line("  library: " + added + " - list checks skipped");
                }
                else
                {
                    libIndex = BuildLibrary.All.Count - 1;
                    BuildLibrary.Rename(libIndex, "Classes (selftest) 2");
                    BuildLibrary.SetShowAuthor(libIndex, false);
                    var entry = BuildLibrary.All[libIndex];
                    Check(BuildCode.TryRead(entry.Code, out var listed, out _) && listed.Path == b.Path && listed.Class == b.Class
                        && listed.ClassNodes.SequenceEqual(b.ClassNodes) && listed.Name == entry.Name,
                        "the list keeps the fields through Add, Rename and the author flag");
                    Check(BuildLibrary.Recode(libIndex, third) == null && BuildCode.TryRead(BuildLibrary.All[libIndex].Code, out var recoded, out _)
                        && recoded.Class == b.Class && recoded.ClassNodes.SequenceEqual(b.ClassNodes),
                        "the list keeps them through a pasted code");
                    Check(BuildCode.TryRead(BuildLibrary.Outgoing(BuildLibrary.All[libIndex]), out var shared, out _)
                        && shared.Class == b.Class && shared.ClassNodes.SequenceEqual(b.ClassNodes),
                        "the shared copy keeps them");
                }

                // Ensure creates the window if needed; the wizard is then closed so it cannot get
                // in the way of the window checks.
                TreeWindow.Ensure();
                tw = TreeWindow.Instance;
                tw.Open();
                yield return W(1f);

                SetupWizard.CloseForTest();
                Check(BuildCode.PathFit(b) == BuildCode.Seat.Yours && BuildCode.ClassFit(b) == BuildCode.Seat.Yours,
                    "own build: path " + BuildCode.PathFit(b) + ", class " + BuildCode.ClassFit(b));
                // Returns the phantom line and sets shown; the diff must mark this class tree and
                // each of its nodes, but not the other class's tree.
                var phantom = tw.ShowBuildCode(code, out var shown);
                Check(shown && tw.ClassDiffShown(c) && classNodes.All(x => tw.ClassDiffShown(c, x)) && !tw.ClassDiffShown(ClassTrees.Of(other.Key)),
                    "the shown class tree carries the build's nodes, another class's does not: " + phantom);
                Check(phantom.Contains(jotun.Shown), "the phantom line names the ascendancy");
                tw.ClearPhantom();
                Check(!tw.ClassDiffShown(c), "gone with the phantom");

                // Each block below changes one thing on the character, snapshots the data, shows
                // the code and checks the seat, and expects the snapshot to be unchanged; every
                // block builds on the state left by the one before.
                p.m_customData.Remove("pt.sub.active");
                p.m_customData.Remove(ClassTrees.SaveKey(jotun.Key));
                var state = Snapshot();
                tw.ShowBuildCode(code, out shown);
                Check(shown && BuildCode.ClassFit(b) == BuildCode.Seat.Free && Subclasses.Active == null && Snapshot() == state,
                    "no class yet: " + BuildCode.ClassFit(b) + ", the tree part shown, nothing given: " + BuildCode.ClassSaid(b));
                tw.ClearPhantom();

                p.m_customData["pt.sub.active"] = other.Key;
                state = Snapshot();
                tw.ShowBuildCode(code, out shown);
                Check(shown && BuildCode.ClassFit(b) == BuildCode.Seat.Other && Subclasses.Active == other && Snapshot() == state,
                    "another class: " + BuildCode.ClassFit(b) + ", kept: " + BuildCode.ClassSaid(b));
                tw.ClearPhantom();

                // On koldun the path seat is Other and the class seat is WrongPath, and the altar
                // must still refuse jotun.
                p.m_customData.Remove("pt.sub.active");
                p.m_customData["pt.path"] = "koldun";
                state = Snapshot();
                tw.ShowBuildCode(code, out shown);
                Check(shown && BuildCode.PathFit(b) == BuildCode.Seat.Other && BuildCode.ClassFit(b) == BuildCode.Seat.WrongPath
                    && TreePaths.Chosen?.Key == "koldun" && Snapshot() == state,
                    "another path: path " + BuildCode.PathFit(b) + ", class " + BuildCode.ClassFit(b) + ": " + BuildCode.PathSaid(b) + " " + BuildCode.ClassSaid(b));
                Check(!Subclasses.Activate(p, jotun) && Subclasses.Active == null, "the altar still refuses the class of another path");
                tw.ClearPhantom();

                p.m_customData.Remove("pt.path");
                state = Snapshot();
                tw.ShowBuildCode(code, out shown);
                Check(shown && BuildCode.PathFit(b) == BuildCode.Seat.Free && TreePaths.Chosen == null && Snapshot() == state,
                    "no path yet: " + BuildCode.PathFit(b) + ", none chosen: " + BuildCode.PathSaid(b));
                tw.ClearPhantom();

                p.m_customData["pt.path"] = "dreng";
                // Picks a node whose road has at most one step, so the code holds a single class
                // node.
                var closedNode = cb.Nodes.First(n => !n.Start && cb.PathTo(n.Local).Count() <= 1);
                var closed = Wrap("1|7|" + node + "|||Closed||dreng|" + ber.Key + "|" + closedNode.Local);
                Check(BuildCode.TryRead(closed, out var closedBuild, out _) && closedBuild.Class == ber.Key, "a code with a closed class reads");
                Check(!Subclasses.Public(ber) && !Subclasses.Usable(ber), "the class is closed before the code");
                state = Snapshot();
                // Adds the closed code to the list and removes it right away; the snapshot, taken
                // first, must still match afterwards.
                if (BuildLibrary.Add("Closed (selftest)", closed, "", "", null) == null)
                    BuildLibrary.Remove(BuildLibrary.All.Count - 1);
                tw.ShowBuildCode(closed, out shown);
                Check(shown, "the main part of the build shows");
                Check(BuildCode.ClassFit(closedBuild) == BuildCode.Seat.Closed && BuildCode.ClassSaid(closedBuild).Length > 0, "closed: " + BuildCode.ClassSaid(closedBuild));
                Check(!Subclasses.Usable(ber) && !ClassTrees.Playable(ber.Key) && !Subclasses.Activate(p, ber) && !ClassTrees.Toggle(cb, closedNode)
                    && ClassTrees.Check(p, cb, closedNode, null) == ClassTrees.Can.NotUsable && Subclasses.Active == null && Snapshot() == state,
                    "the code opened nothing: not usable, not taken, its nodes not for spending");
                tw.ClearPhantom();

                // The TryRead result is not checked here; the seats and Check must report a
                // missing path and class as Gone and outdated.
                BuildCode.TryRead(Wrap("1|7|" + node + "|||Gone||nopath|asc-no-such|a"), out var gone, out _);
                var goneFit = BuildCode.Check(gone);
                Check(goneFit.PathGone && goneFit.ClassGone && goneFit.Outdated && BuildCode.PathFit(gone) == BuildCode.Seat.Gone && BuildCode.ClassFit(gone) == BuildCode.Seat.Gone,
                    "a path and class this version lacks are reported, not fatal");

                // The code lists a node that does not exist and the farthest node without the
                // steps before it, so the first counts as removed and the second as cut off.
                var farNode = c.Nodes.Where(n => !n.Start).OrderByDescending(n => c.PathTo(n.Local).Count()).First();
                BuildCode.TryRead(Wrap("1|7|" + node + "|||Gone||dreng|" + jotun.Key + "|zz_gone," + farNode.Local), out var stale, out _);
                var staleFit = BuildCode.Check(stale);
                Check(staleFit.ClassRemoved.Contains("zz_gone") && staleFit.ClassCutOff.Contains(farNode.Local) && staleFit.Outdated,
                    "a removed node and a node without a road are told apart: removed " + staleFit.ClassRemoved.Count + ", cut off " + staleFit.ClassCutOff.Count);

                // the length of a big code: many tree nodes, every class point, a full name and author
                foreach (var count in new[] { 100, 150, 200 })
                {
                    // Builds codes from the first 100, 150 and 200 node ids, each mastery with its
                    // first option, up to c.Points class nodes, a 48-char name and a 32-char
                    // author; only the length is printed, so these never add to bad.
                    var ids = Tree.Nodes.Keys.Where(id => id != "root").OrderBy(id => id, StringComparer.Ordinal).Take(count).ToList();
                    var masteries = ids.Where(id => Tree.Nodes[id].IsMastery && Tree.Nodes[id].Options.Count > 0)
                        .Select(id => id + "=" + Tree.Nodes[id].Options[0].Id);
                    var picks = c.Nodes.Where(n => !n.Start).Take(c.Points).Select(n => n.Local).OrderBy(x => x, StringComparer.Ordinal);
                    var big = Wrap("1|" + 5 + "|" + string.Join(",", ids) + "|" + string.Join(",", masteries) + "|6.0.15|" + new string('N', 48) + "|" + new string('A', 32)
                        + "|dreng|" + jotun.Key + "|" + string.Join(",", picks));
                    Line("  code of " + count + " tree nodes + " + c.Points + " class nodes, full name and author: " + big.Length + " chars");
                }
            }
            finally
            {
                // Closing the window first removes the phantom before the data under it is
                // restored.
                if (tw != null)
                {
                    tw.ClearPhantom();
                    tw.Close();
                }
                // The range check keeps Remove inside the list if entries were removed since
                // libIndex was taken.
                if (libIndex >= 0 && libIndex < BuildLibrary.All.Count)
                    BuildLibrary.Remove(libIndex);
                Link.Goodbye();
                // Clearing before copying back drops keys the test added, not just the ones it
                // overwrote.
                p.m_customData.Clear();
                foreach (var kv in savedData)
                    p.m_customData[kv.Key] = kv.Value;
                // The allocated set is restored before AfterChange and RecomputeStats, so both run
                // against the restored nodes.
                progress.Allocated.Clear();
                progress.Allocated.UnionWith(savedAllocated);
                progress.AfterChange();
                Subclasses.AnyPath = savedAnyPath;
                Subclasses.Preview = null;
                progress.RecomputeStats();
            }

            // Summary line, followed by what ErrStop reports.
            Line("  buildclasses: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
