/*
 * Exercises, inside the game, the path, class and class-node part of shared build codes, and
 * reports each check as an ok or FAIL line with a closing count. The step picks a class tree, a
 * second class tree, a tree node next to a gate, and a few class nodes. It turns the build into a
 * code and checks its fields, older shorter codes, the name and author edits, the saved build list
 * and the tree window's preview. It then changes the player's path and class between previews and
 * confirms that showing a code never changes the saved state. The player's custom data, allocated
 * nodes, the AnyPath flag, the library entry and the window are all put back in the finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // A build code made from its field text, packed the way BuildCode packs it.
        private static string PackBuildCode(string text) =>
            BuildCode.Prefix + HarmonyLib.Traverse.Create(typeof(BuildCode)).Method("Pack", text).GetValue<string>();

        // The field text inside a build code, unpacked the way BuildCode reads it.
        private static string UnpackBuildCode(string code) =>
            HarmonyLib.Traverse.Create(typeof(BuildCode)).Method("Unpack", code.Substring(BuildCode.Prefix.Length)).GetValue<string>();

        private static IEnumerator BuildClasses1107Step(Player p)
        {
            ErrStart();
            // Failure counter raised only by Expect and read at the end for the summary line.
            int bad = 0;
            Progress pr = Progress.Current;
            Subclasses.Def jotun = Subclasses.Find("jotun_heir");
            Subclasses.Def ber = Subclasses.Find("asc-berserker");
            Subclasses.Def marks = Subclasses.Find("asc-marksman-draft");
            ClassTrees.Def ct = ClassTrees.Of(jotun?.Key), cb = ClassTrees.Of(ber?.Key);
            // a node that can be taken next to an open gate
            string gate = Tree.Gates.FirstOrDefault(g =>
                Tree.Nodes.TryGetValue(g, out Node gn) && Tree.Around(gn).Any(l => l != "root" && !Tree.IsGate(l) && TreeTraversal.CanExpand(l)));
            // Uses the same test as the gate search, so nd is never null when gate was found.
            string nd = gate != null ? Tree.Around(Tree.Nodes[gate]).FirstOrDefault(l => l != "root" && !Tree.IsGate(l) && TreeTraversal.CanExpand(l)) : null;
            // Stops before anything is saved or changed, so there is nothing for a finally block
            // to restore on this path.
            if (pr == null || ct == null || cb == null || marks == null || nd == null)
            {
                Expect(false, $"setup: progress {pr != null}, class trees {ct != null} {cb != null}, node {nd}");
                Line("  errors: " + ErrStop());
                yield break;
            }
            // Snapshots of custom data and allocation; the finally block restores both exactly, so
            // every key the step writes is gone afterwards.
            Dictionary<string, string> save = new Dictionary<string, string>(p.m_customData);
            HashSet<string> al = new HashSet<string>(pr.Allocated);
            // Turned off so the normal path rules decide which classes may be taken; the old value
            // is restored at the end.
            bool admin = Subclasses.AnyPath;
            Subclasses.AnyPath = false;
            // -1 means no library entry of this step exists yet, and the cleanup removes nothing.
            int hid = -1;
            TreeWindow tw = null;
            try
            {
                // The link is closed and reopened with only "build-codes" passed to AllowOnly, so
                // the checks run with that one feature allowed.
                Link.TestTrust = false;
                Link.Goodbye();
                yield return W(0.1f);
                Link.Hello("selftest", "1");
                Link.Signed("tester", null);
                Link.AllowOnly(new[] { "build-codes" });
                yield return W(0.1f);
                // 1. the path first - the class may follow or wait for the altar
                p.m_customData.Remove("pt.sub.active");
                p.m_customData.Remove(ClassTrees.SaveKey(jotun.Key));
                p.m_customData.Remove(ClassTrees.SaveKey(ber.Key));
                p.m_customData["pt.path"] = "dreng";
                // A real tree node, so the code has a main part to carry next to its class part.
                pr.Allocated.Add(nd);
                // Needs the path to be "dreng" and no class to be active, which the three removals
                // above guarantee.
                Expect(Subclasses.Activate(p, jotun), "setup: the open class of the dreng path is taken as the altar takes it");
                // the start never comes out; the nearest nodes away from it come
                ClassTrees.ClassNode far = ct.Nodes.Where(n => !n.Start).OrderByDescending(Reach).First();
                foreach (ClassTrees.ClassNode c0 in ct.PathTo(far.Local).Take(3).ToList())
                    Expect(ClassTrees.Toggle(ct, c0), "setup: class node taken by its own rules: " + c0.Local);
                // Sorted ordinally because the field and round-trip checks compare against the
                // code's own order.
                List<string> chosenNodes = ClassTrees.Choices(p, ct).OrderBy(x => x, StringComparer.Ordinal).ToList();
                // 2. his whole build to a code
                string full = BuildCode.Of(pr, "Full build", "tester");
                string[] f = UnpackBuildCode(full).Split('|');
                bool read = BuildCode.TryRead(full, out var fb, out string d0);
                Expect(read && fb.Path == "dreng" && fb.Class == jotun.Key && fb.ClassNodes.SequenceEqual(chosenNodes)
                    && fb.Name == "Full build" && fb.Author == "tester",
                    $"round trip: read {read} {d0}, path {fb?.Path}, class {fb?.Class}, nodes [{(fb != null ? string.Join(",", fb.ClassNodes) : "")}] (want [{string.Join(",", chosenNodes)}])");
                // Indexes 7, 8 and 9 of the split are the eighth to tenth fields, which hold path,
                // class and comma-joined class nodes.
                Expect(f.Length == 10 && f[7] == "dreng" && f[8] == jotun.Key && f[9] == string.Join(",", chosenNodes),
                    $"the fields are the agreed ones: {f.Length} fields, 8-10: {string.Join(" | ", f.Skip(7))}");
                Expect(!chosenNodes.Any(IsStart), "the class start is not in the code");
                Expect(BuildCode.Extract("look: " + full + " !") == full, "the code comes out of a chat line whole");
                BuildCode.Fit df = BuildCode.Check(fb);
                Expect(!df.PathGone && !df.ClassGone && df.ClassRemoved.Count == 0 && df.ClassCutOff.Count == 0,
                    "the fresh code's class part is not outdated");
                // old codes without the path and class fields still read
                foreach (string old in new[] { "1|7|" + gate + "," + nd + "|", "1|7|" + nd + "|x=y|5.3.0|Old", "1|7|" + nd + "|x=y|5.3.0|Old|Someone" })
                {
                    bool oldRead = BuildCode.TryRead(PackBuildCode(old), out var ob, out string why);
                    Expect(oldRead && ob.Path == "" && ob.Class == "" && ob.ClassNodes.Count == 0 && BuildCode.PathFit(ob) == BuildCode.Seat.None && BuildCode.ClassFit(ob) == BuildCode.Seat.None
                        && BuildCode.PathSaid(ob) == "" && BuildCode.ClassSaid(ob) == "",
                        $"old code of {old.Split('|').Length} fields reads as before: {oldRead} {why}");
                }
                // A null author keeps "Someone", so 7 fields come back with only the name
                // replaced.
                string keep = UnpackBuildCode(BuildCode.WithMeta(PackBuildCode("1|7|" + nd + "|x=y|5.3.0|Old|Someone"), "Old 2", null));
                Expect(keep == "1|7|" + nd + "|x=y|5.3.0|Old 2|Someone", $"an old code keeps its shape through WithMeta: {keep}");
                // An empty author writes no author field, so the 6-field code stays at 6.
                string bare = UnpackBuildCode(BuildCode.WithMeta(PackBuildCode("1|7|" + nd + "|x=y|5.3.0|Old"), "Old 3", ""));
                Expect(bare == "1|7|" + nd + "|x=y|5.3.0|Old 3", $"an old code without an author gets no tail: {bare}");
                // the name edits keep the main part and the class part
                string pasted = BuildCode.WithName(full, "Renamed");
                string pasted2 = BuildCode.WithMeta(pasted, "Renamed", "");
                string pasted3 = BuildCode.WithMeta(pasted2, "Third", "Another");
                Expect(isPath(pasted, "Renamed", "tester"), "WithName keeps path, class and nodes");
                Expect(isPath(pasted2, "Renamed", ""), "WithMeta without the author keeps them");
                Expect(isPath(pasted3, "Third", "Another"), "WithMeta with a new author keeps them");
                // The input splits into 10 fields with empty class and class nodes; the check
                // wants all 10 back after the edit.
                string empty = BuildCode.WithMeta(PackBuildCode("1|7|" + nd + "|||Name||dreng||"), "Name 2", null);
                Expect(BuildCode.TryRead(empty, out var eb, out string _) && eb.Path == "dreng" && eb.Class == "" && UnpackBuildCode(empty).Split('|').Length == 10,
                    "a path alone survives, the three fields stay together: " + UnpackBuildCode(empty));
                // a code with fields past the tenth keeps them
                string edited = BuildCode.WithMeta(PackBuildCode("1|7|" + nd + "|||Name||dreng|" + jotun.Key + "|a|future"), "Name 3", null);
                Expect(UnpackBuildCode(edited).EndsWith("|future"), "a field past the tenth is not cut: " + UnpackBuildCode(edited));
                // the list keeps the fields - first a place for the check, so a full library does not break it
                string full0 = BuildLibrary.Add("Classes (selftest)", full, "", "", null);
                if (full0 != null) Line("  library: " + full0 + " - list checks skipped");
                if (full0 == null)
                {
                // Assumes the new entry went to the end of the list; the index is kept for the
                // cleanup.
                hid = BuildLibrary.All.Count - 1;
                BuildLibrary.Rename(hid, "Classes (selftest) 2");
                BuildLibrary.SetShowAuthor(hid, false);
                BuildLibrary.Entry le = BuildLibrary.All[hid];
                Expect(BuildCode.TryRead(le.Code, out var lb, out string _) && lb.Path == fb.Path && lb.Class == fb.Class && lb.ClassNodes.SequenceEqual(fb.ClassNodes) && lb.Name == le.Name,
                    "the list keeps the fields through Add, Rename and the author flag");
                // Recode also returns null on success, and the stored code must still carry the
                // class and nodes.
                Expect(BuildLibrary.Recode(hid, pasted3) == null && BuildCode.TryRead(BuildLibrary.All[hid].Code, out var lb2, out string _) && lb2.Class == fb.Class && lb2.ClassNodes.SequenceEqual(fb.ClassNodes),
                    "the list keeps them through a pasted code");
                Expect(BuildCode.TryRead(BuildLibrary.Outgoing(BuildLibrary.All[hid]), out var ob1, out string _) && ob1.Class == fb.Class && ob1.ClassNodes.SequenceEqual(fb.ClassNodes),
                    "the shared copy keeps them");
                }
                // 3. the window shows his own build
                TreeWindow.Ensure();
                tw = TreeWindow.Instance;
                tw.Open();
                yield return W(1f);
                SetupWizard.CloseForTest();
                // Both parts match the player's current path and class, so both are reported as
                // Yours.
                Expect(BuildCode.PathFit(fb) == BuildCode.Seat.Yours && BuildCode.ClassFit(fb) == BuildCode.Seat.Yours, $"own build: path {BuildCode.PathFit(fb)}, class {BuildCode.ClassFit(fb)}");
                string info = tw.ShowBuildCode(full, out bool vis);
                // The class tree of the code's class must show the chosen nodes, while the tree of
                // the marksman class is not marked.
                Expect(vis && tw.ClassDiffShown(ct) && chosenNodes.All(IsChosen) && !tw.ClassDiffShown(ClassTrees.Of(marks.Key)),
                    "the shown class tree carries the build's nodes, another class's does not: " + info);
                Expect(info.Contains(jotun.Shown), "the phantom line names the ascendancy");
                tw.ClearPhantom();
                Expect(!tw.ClassDiffShown(ct), "gone with the phantom");
                // 4. no class yet - the class part shows but opens nothing
                p.m_customData.Remove("pt.sub.active");
                p.m_customData.Remove(ClassTrees.SaveKey(jotun.Key));
                // Each of the following sections takes a snapshot like this and compares it after
                // the preview, so any key the preview writes or removes shows as a difference.
                string altar0 = AltarState();
                tw.ShowBuildCode(full, out vis);
                // With no active class the class is Free, yet the preview may not activate it.
                Expect(vis && BuildCode.ClassFit(fb) == BuildCode.Seat.Free && Subclasses.Active == null && AltarState() == altar0,
                    $"no class yet: {BuildCode.ClassFit(fb)}, the tree part shown, nothing given: {BuildCode.ClassSaid(fb)}");
                tw.ClearPhantom();
                // 5. given him with another class chosen - the code offers, the class stays
                p.m_customData["pt.sub.active"] = marks.Key;
                string altar1 = AltarState();
                tw.ShowBuildCode(full, out vis);
                // The code offers its class, but the marksman class stays active.
                Expect(vis && BuildCode.ClassFit(fb) == BuildCode.Seat.Other && Subclasses.Active == marks && AltarState() == altar1,
                    $"another class: {BuildCode.ClassFit(fb)}, kept: {BuildCode.ClassSaid(fb)}");
                tw.ClearPhantom();
                // 6. in another path - the path part is not given, the class part with it
                p.m_customData.Remove("pt.sub.active");
                p.m_customData["pt.path"] = "koldun";
                string altar2 = AltarState();
                tw.ShowBuildCode(full, out vis);
                // The class depends on the path, so a code from another path reports WrongPath for
                // its class, while the chosen path stays "koldun".
                Expect(vis && BuildCode.PathFit(fb) == BuildCode.Seat.Other && BuildCode.ClassFit(fb) == BuildCode.Seat.WrongPath
                    && TreePaths.Chosen?.Key == "koldun" && AltarState() == altar2,
                    $"another path: path {BuildCode.PathFit(fb)}, class {BuildCode.ClassFit(fb)}: {BuildCode.PathSaid(fb)} {BuildCode.ClassSaid(fb)}");
                // and still in another path, the altar's own gate does not take it either
                Expect(!Subclasses.Activate(p, jotun) && Subclasses.Active == null, "the altar still refuses the class of another path");
                tw.ClearPhantom();
                // 7. no path at all - his part stays
                p.m_customData.Remove("pt.path");
                string altar3 = AltarState();
                tw.ShowBuildCode(full, out vis);
                // With no path saved, the path part is Free and the preview chooses none.
                Expect(vis && BuildCode.PathFit(fb) == BuildCode.Seat.Free && TreePaths.Chosen == null && AltarState() == altar3, $"no path yet: {BuildCode.PathFit(fb)}, none chosen: {BuildCode.PathSaid(fb)}");
                tw.ClearPhantom();
                // 8. a closed class of the path's tree
                p.m_customData["pt.path"] = "dreng";
                // A node the berserker tree itself would allow, so any refusal below comes from
                // the class being closed and not from the node's rules.
                ClassTrees.ClassNode fc = cb.Nodes.First(CanTake);
                string closed = PackBuildCode("1|7|" + nd + "|||Closed||dreng|" + ber.Key + "|" + fc.Local);
                Expect(BuildCode.TryRead(closed, out var cdv, out string _) && cdv.Class == ber.Key, "a code with a closed class reads");
                Expect(!Subclasses.Public(ber) && !Subclasses.Usable(ber), "the class is closed before the code");
                string altar5 = AltarState();
                // the offered build goes into his library and out again; that opens no class
                if (BuildLibrary.Add("Closed (selftest)", closed, "", "", null) == null) BuildLibrary.Remove(BuildLibrary.All.Count - 1);
                tw.ShowBuildCode(closed, out vis);
                Expect(vis, "the main part of the build shows");
                Expect(BuildCode.ClassFit(cdv) == BuildCode.Seat.Closed && BuildCode.ClassSaid(cdv).Length > 0, "closed: " + BuildCode.ClassSaid(cdv));
                // Refusal is checked at every entry point: usable, playable, activation, toggle
                // and the node check, which must give NotUsable.
                Expect(!Subclasses.Usable(ber) && !ClassTrees.Playable(ber.Key) && !Subclasses.Activate(p, ber) && !ClassTrees.Toggle(cb, fc)
                    && ClassTrees.Check(p, cb, fc) == ClassTrees.Can.NotUsable && Subclasses.Active == null && AltarState() == altar5,
                    "the code opened nothing: not usable, not taken, its nodes not for spending");
                tw.ClearPhantom();
                // 9. a path and class this version does not have - the build still opens
                BuildCode.TryRead(PackBuildCode("1|7|" + nd + "|||Gone||nopath|asc-no-such|a"), out var fw, out string _);
                BuildCode.Fit fk = BuildCode.Check(fw);
                Expect(fk.PathGone && fk.ClassGone && fk.Outdated
                    && BuildCode.PathFit(fw) == BuildCode.Seat.Gone && BuildCode.ClassFit(fw) == BuildCode.Seat.Gone, "a path and class this version lacks are reported, not fatal");
                // 10. a removed class node, and a class node this build cannot reach
                ClassTrees.ClassNode far2 = ct.Nodes.Where(n => !n.Start).OrderByDescending(RoadLength).First();
                // far2 goes in without the nodes between it and the start, so it has no road in
                // this code, while "zz_gone" is not in the tree at all.
                BuildCode.TryRead(PackBuildCode("1|7|" + nd + "|||Gone||dreng|" + jotun.Key + "|zz_gone," + far2.Local), out var cut, out string _);
                BuildCode.Fit cc = BuildCode.Check(cut);
                Expect(cc.ClassRemoved.Contains("zz_gone") && cc.ClassCutOff.Contains(far2.Local) && cc.Outdated,
                    $"a removed node and a node without a road are told apart: removed {cc.ClassRemoved.Count}, cut off {cc.ClassCutOff.Count}");
                // Sizing only: each loop logs the length of a large code and adds no pass or fail.
                foreach (int f0 in new[] { 100, 150, 200 })
                {
                    List<string> part0 = Tree.Nodes.Keys.Where(id => id != "root").OrderBy(id => id, StringComparer.Ordinal).Take(f0).ToList();
                    // Mastery nodes among the taken ones get their first option as the pick.
                    IEnumerable<string> picks = part0.Where(id => Tree.Nodes[id].IsMastery && Tree.Nodes[id].Options.Count > 0).Select(id => id + "=" + Tree.Nodes[id].Options[0].Id);
                    IOrderedEnumerable<string> crn = ct.Nodes.Where(n => !n.Start).Take(ct.Points).Select(n => n.Local).OrderBy(x => x, StringComparer.Ordinal);
                    // A 48-character name and a 32-character author give the longest metadata part
                    // this measure uses.
                    string worst = PackBuildCode("1|5|" + string.Join(",", part0) + "|" + string.Join(",", picks) + "|7.5.7|"
                        + new string('N', 48) + "|" + new string('A', 32) + "|dreng|" + jotun.Key + "|" + string.Join(",", crn));
                    Line($"  code of {f0} tree nodes + {ct.Points} class nodes, full name and author: {worst.Length} chars");
                }

                // the code still reads with the build's path, class and class nodes
                bool isPath(string s, string n, string a)
                    => BuildCode.TryRead(s, out BuildCode.Build g, out string _) && g.Path == fb.Path && g.Name == n && (a == null || g.Author == a)
                    && g.Class == fb.Class && g.ClassNodes.SequenceEqual(fb.ClassNodes);
            }
            finally
            {
                if (tw != null)
                {
                    // Clears the preview before closing so no phantom remains when the window is
                    // next opened.
                    tw.ClearPhantom();
                    tw.Close();
                }
                // The range check covers a list that shrank while the step ran.
                if (hid >= 0 && hid < BuildLibrary.All.Count) BuildLibrary.Remove(hid);
                Link.Goodbye();
                // Clearing before copying back removes keys that did not exist before the step,
                // such as a path set only here.
                p.m_customData.Clear();
                foreach (var kv in save) p.m_customData[kv.Key] = kv.Value;
                pr.Allocated.Clear();
                pr.Allocated.UnionWith(al);
                // Called after the allocation is restored so the change is handled with the
                // original node set.
                pr.AfterChange();
                Subclasses.AnyPath = admin;
                Subclasses.Preview = null;
                pr.RecomputeStats();
            }
            // Reports OK only when no Expect failed.
            Line("  buildclasses: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());

            // Every check passes through here, so a failed check is both counted and logged with
            // its description.
            void Expect(bool ok, string what) { if (!ok) { bad++; Line("  FAIL " + what); return; } Line("  ok   " + what); }
            int Reach(ClassTrees.ClassNode n)
            {
                List<ClassTrees.ClassNode> road = ct.PathTo(n.Local);
                // -1 for no road, so such nodes rank lowest when sorted by descending reach.
                return road != null ? road.Count - 1 : -1;
            }
            bool IsStart(string k) => ct.Nodes.Any(n => n.Local == k && n.Start);
            // Looks up the class node by its local key and asks whether that key is among the
            // current choices; Chosen is recomputed on each call, so it reflects the state at that
            // moment.
            bool IsChosen(string k) => ct.Nodes.Any(n => n.Local == k && Chosen().Contains(n.Local));
            string[] Chosen() => ClassTrees.Choices(p, ct).ToArray();
            // the player's saved path and class state - a shown code must not change it
            string AltarState() => string.Join(";", p.m_customData.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value));
            // Asked against the berserker tree's own rules with the player's state at the moment of
            // the call: not a start, and next to one or to a kept node. The class's access plays no
            // part, since the class is closed here.
            bool CanTake(ClassTrees.ClassNode n) => !n.Start && ClassTrees.Connected(cb, n, ClassTrees.Choices(p, cb));
            int RoadLength(ClassTrees.ClassNode n)
            {
                List<ClassTrees.ClassNode> road = ct.PathTo(n.Local);
                // Unlike Reach, no road gives int.MaxValue, so descending order puts cut-off nodes
                // first.
                return road != null ? road.Count - 1 : int.MaxValue;
            }
        }
    }
}
