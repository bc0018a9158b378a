/*
 * Runs several self-check steps as coroutines on the shared SelfTest class, each driven step by
 * step with yields between frames or timed waits. Every step brackets its work with ErrStart and
 * ErrStop. It changes global or player state for the test: mod rows, gear, tree allocation,
 * Harmony patches, loot chance or language. It then records pass or fail through Ac and reports
 * through Line. State is put back in a finally block, so the next step starts clean even when one
 * throws. The shared counters acBad and hoverClassReads are reset by the step that reads them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Harmony prefix placed on ClassTrees.AddStats during the hover timing step. A void prefix
        /// lets the original run, so each call only adds one to hoverClassReads. The step zeroes
        /// the counter right before each timed call.
        /// </summary>
        private static void CountClassRead() { hoverClassReads++; }

        // Heavy Grip keeps a shield beside a two-handed weapon, a staff included, while the throw rule still does not count a staff as one-handed; Shield in the Casting Hand does the same for a staff.
        private static IEnumerator HeavyGripStaffStep(Player p)
        {
            // The two-argument Ac calls in this step are tallied in acBad, which is why it is
            // zeroed here and read in the summary line.
            ErrStart(); acBad = 0;
            // Starts from empty hands and no mod rows before moving to the arena, so earlier
            // steps' gear or rows cannot decide the result.
            Clear(p); Rows();
            yield return ToArena(p);
            try
            {
                // Heavy Grip alone, at value 1, for the first two cases.
                Rows(new Mod(Stat.HeavyGrip, 1f, false));
                yield return W(ArenaBumpsMax);
                var sledge = RcEquip(p, "SledgeIron");
                var shield = RcEquip(p, "ShieldBronzeBuckler");
                // Gives the equip time to settle before both hand slots are read.
                yield return W(0.6f);
                // Each empty slot prints as "-", so a failure message shows what actually ended up
                // in each hand.
                Ac(p.m_rightItem == sledge && p.m_leftItem == shield, "a two-handed sledge stays in hand beside a shield (right " + (p.m_rightItem?.m_dropPrefab?.name ?? "-") + ", left " + (p.m_leftItem?.m_dropPrefab?.name ?? "-") + ")");

                Clear(p); yield return W(ArenaBumpsMax);
                var staff = RcEquip(p, "StaffFireball");
                RcEquip(p, "ShieldBronzeBuckler");
                yield return W(0.6f);
                // The second RcEquip result is not kept, so the left hand is checked with
                // ShieldOps.IsShield instead of by identity.
                Ac(p.m_rightItem == staff && ShieldOps.IsShield(p.m_leftItem), "a staff is held beside a shield (right " + (p.m_rightItem?.m_dropPrefab?.name ?? "-") + ", left " + (p.m_leftItem?.m_dropPrefab?.name ?? "-") + ")");
                // Shows that the shield allowance does not come from reclassifying the staff as
                // one-handed.
                Ac(!Grips.HeldInOneHand(staff), "the throw rule still does not count a staff as held in one hand");

                // Second case: Heavy Grip together with StaffShield, on a fresh, empty loadout.
                Clear(p); Rows(new Mod(Stat.HeavyGrip, 1f, false), new Mod(Stat.StaffShield, 1f, false));
                yield return W(ArenaBumpsMax);
                staff = RcEquip(p, "StaffFireball");
                RcEquip(p, "ShieldBronzeBuckler");
                yield return W(0.6f);
                Ac(p.m_rightItem == staff && ShieldOps.IsShield(p.m_leftItem), "Shield in the Casting Hand still puts a shield beside a staff");
            }
            finally { Rows(); Clear(p); }
            Line("  heavygripstaff: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }

        private static IEnumerator HoverTimingStep(Player p)
        {
            ErrStart();
            Clear(p); Rows();
            // The allocation set is changed in place, so it is snapshotted below and rebuilt from
            // that snapshot in finally.
            var pr = Progress.Current;
            // Allocate up to 300 nodes reachable from the gates, skipping broken nodes, class nodes, sockets and portals.
            var take = new List<string>();
            // Seeding "root" as seen keeps the walk from ever entering it. Gates are deduplicated
            // the same way.
            var seen = new HashSet<string> { "root" };
            var q = new Queue<string>();
            foreach (var g in Tree.Gates) if (seen.Add(g)) q.Enqueue(g);
            // Breadth-first walk from the gates that stops once 300 nodes are taken.
            while (q.Count > 0 && take.Count < 300)
            {
                var id = q.Dequeue();
                // Unknown, broken and class nodes are skipped without following their links, so
                // the walk never passes through them.
                if (!Tree.Nodes.TryGetValue(id, out var nd) || nd.Broken || ClassTrees.IsClassNode(nd)) continue;
                // Sockets and portals are not taken, but their links are still followed.
                if (nd.Size != NodeSize.Socket && nd.Size != NodeSize.Portal) take.Add(id);
                foreach (var l in nd.Links) if (seen.Add(l)) q.Enqueue(l);
            }
            // ToList makes a separate snapshot, so adding nodes below leaves it unchanged.
            var before = pr.Allocated.ToList();
            foreach (var id in take) pr.Allocated.Add(id);
            // The two test flags and the Bypass entry are undone in finally.
            bool wasFree = ClassTrees.TestFree, wasAny = Subclasses.AnyPath;
            ClassTrees.TestFree = true; Subclasses.AnyPath = true;
            Subclasses.Bypass.Add("jotun_heir");
            // Two jotun_heir nodes, together with the path back to the start of their tree.
            var jh = ClassTrees.Of("jotun_heir");
            var chain = new HashSet<string> { "jotun-small-effect-small", "jotun-small-effect" };
            var parent = new Dictionary<string, string>();
            var walk = new Queue<ClassTrees.ClassNode>();
            // Only start nodes seed the walk. They never get a parent entry, so chains end at
            // them.
            foreach (var n in jh.Nodes) if (n.Start) walk.Enqueue(n);
            while (walk.Count > 0)
            {
                var n = walk.Dequeue();
                // The first visit wins, so each node's parent lies on a shortest path from a
                // start. Neighbours of a start node get "" as parent, which marks the end of a
                // chain.
                foreach (var l in jh.Neighbours(n)) if (!l.Start && !parent.ContainsKey(l.Local)) { parent[l.Local] = n.Start ? "" : n.Local; walk.Enqueue(l); }
            }
            // Walks each wanted node up through its parents, adding every ancestor. If a node's
            // parent is X and X's parent is "", X is added and the loop stops. ToList is needed
            // because chain grows during the loop.
            foreach (var id in chain.ToList()) for (var a = id; !string.IsNullOrEmpty(a) && parent.TryGetValue(a, out var par); a = par) chain.Add(a);
            var savedData = p.m_customData.Where(kv => kv.Key == "pt.sub.active" || kv.Key.StartsWith("pt.class.") || kv.Key == ClassTrees.SaveKey("jotun_heir")).ToList();
            p.m_customData["pt.sub.active"] = "jotun_heir";
            // The saved class nodes are the comma-joined chain under the class's save key.
            p.m_customData[ClassTrees.SaveKey("jotun_heir")] = string.Join(",", chain);
            Line("  class jotun_heir playable " + ClassTrees.Playable("jotun_heir") + ", wanted " + chain.Count + " node(s)");
            // Four weapons are given so the build line can report weapons carried.
            foreach (var a in new[] { "SwordIron", "AxeBronze", "Bow", "MaceIron" }) Give(p, a);
            // Stats are recomputed after the allocation and class changes so the build line
            // reflects them.
            pr.RecomputeStats();
            Line("  build: " + pr.Allocated.Count + " allocated, class rows " + ClassTrees.CountedNodes(p).Count() + ", weapons carried 4, small-node share " + JotunHeir.SmallNodeBoost(p).ToString("P0"));

            // A separate Harmony id lets UnpatchSelf in finally remove only this patch.
            var hm = new Harmony("pov.selftest.hovertiming");
            hm.Patch(AccessTools.Method(typeof(ClassTrees), "AddStats"),
                prefix: new HarmonyMethod(typeof(SelfTest), nameof(CountClassRead)));
            try
            {
                TreeWindow.Ensure();
                var win = TreeWindow.Instance;
                // The realtime wait gives the window time to build before timing starts,
                // independent of game time scale.
                if (!TreeWindow.IsOpen) win.Open();
                yield return new WaitForSecondsRealtime(3f);
                // StatsShown is not public, so it is found and invoked through reflection.
                var statsShown = AccessTools.Method(typeof(TreeWindow), "StatsShown");
                // Eight taken nodes that are not travel nodes, and eight free small or notable nodes next to the allocation.
                var nodes = take.Where(id => Tree.Nodes[id].Size != NodeSize.Travel).Take(8).Select(id => Tree.Nodes[id]).ToList();
                // Adds up to eight unallocated, non-class small or notable nodes that touch the
                // allocation, so free nodes are timed as well as taken ones.
                nodes.AddRange(Tree.Nodes.Values.Where(nd => !nd.Broken && !pr.Allocated.Contains(nd.Id) && !ClassTrees.IsClassNode(nd)
                        && (nd.Size == NodeSize.Small || nd.Size == NodeSize.Notable) && nd.Links.Any(pr.Allocated.Contains)).Take(8));
                var sw = new Stopwatch();
                var one = new List<double>(); for (int i = 0; i < 5; i++)
                {
                    yield return null; // one frame between, a hover never follows another back to back
                    // The counter is zeroed right before the call, so hoverClassReads counts only
                    // the AddStats calls this one computation makes.
                    hoverClassReads = 0; sw.Restart(); statsShown.Invoke(win, new object[] { null, -1, null, null }); sw.Stop();
                    one.Add(sw.Elapsed.TotalMilliseconds);
                }
                Line("  one stat computation: median " + Med(one).ToString("0.0") + " ms, max " + one.Max().ToString("0.0") + " ms, class reads " + hoverClassReads);
                // Both passes hover the same nodes. The second shows whether a repeat hover is
                // cheaper than the first.
                foreach (var pass in new[] { "first hover", "re-hover" })
                {
                    var ms = new List<double>(); var reads = new List<int>(); string worst = null; double worstMs = 0;
                    foreach (var n in nodes)
                    {
                        yield return null;
                        hoverClassReads = 0;
                        sw.Restart(); win.ShowTooltip(n); sw.Stop();
                        double t = sw.Elapsed.TotalMilliseconds;
                        ms.Add(t); reads.Add(hoverClassReads);
                        // The strict comparison keeps the first of equally slow nodes as the
                        // worst.
                        if (t > worstMs) { worstMs = t; worst = n.Id + " (" + n.Size + ", " + (pr.Allocated.Contains(n.Id) ? "taken" : "free") + ")"; }
                        // Closes the tooltip after every node so each hover starts from a closed
                        // tooltip.
                        win.HideTooltipIfFree();
                    }
                    // The reads median is the upper middle element, the same rule Med uses: 16
                    // values give index 8.
                    Line("  " + pass + ": " + ms.Count + " nodes, median " + Med(ms).ToString("0.0") + " ms, max " + worstMs.ToString("0.0") + " ms on " + worst + ", class reads median " + reads.OrderBy(x => x).ElementAt(reads.Count / 2) + " max " + reads.Max());
                    worst = null;
                }
                // The weapons panel on its own, for comparison.
                var dm = new List<double>();
                // Times the weapons panel without the rest of the tooltip, one frame apart like
                // the hovers.
                foreach (var n in nodes) { yield return null; sw.Restart(); win.TestDmgPanel(n); sw.Stop(); dm.Add(sw.Elapsed.TotalMilliseconds); }
                Line("  weapons panel alone: median " + Med(dm).ToString("0.0") + " ms, max " + dm.Max().ToString("0.0") + " ms");
                // Close and reopen the window, then hover again.
                win.Toggle(); yield return new WaitForSecondsRealtime(1f);
                // Reopens only if the toggle actually closed the window.
                if (!TreeWindow.IsOpen) win.Open();
                yield return new WaitForSecondsRealtime(2f);
                var again = new List<double>();
                // Only three nodes are re-hovered after reopening.
                foreach (var n in nodes.Take(3)) { yield return null; sw.Restart(); win.ShowTooltip(n); sw.Stop(); again.Add(sw.Elapsed.TotalMilliseconds); win.HideTooltipIfFree(); }
                Line("  after reopening the window: " + string.Join(AgComma, again.Select(x => x.ToString("0.0"))) + " ms");
                // Timings are not held to any limit. This only records that the measurement ran to
                // the end.
                Ac(Med(dm) >= 0, "hover timing measured");
                // Close the window if it is still open.
                if (TreeWindow.IsOpen) win.Toggle();
            }
            finally
            {
                // Cleanup order: drop the patch, rebuild the allocation from the snapshot, then
                // remove every key starting with pt.class. and the active subclass key, put the
                // player's earlier values of those keys back, and restore the flags.
                hm.UnpatchSelf();
                pr.Allocated.Clear(); foreach (var id in before) pr.Allocated.Add(id);
                foreach (var k in p.m_customData.Keys.Where(k => k.StartsWith("pt.class.")).ToList()) p.m_customData.Remove(k);
                p.m_customData.Remove("pt.sub.active");
                foreach (var kv in savedData) p.m_customData[kv.Key] = kv.Value;
                ClassTrees.TestFree = wasFree; Subclasses.AnyPath = wasAny; Subclasses.Bypass.Remove("jotun_heir");
                // Stats are recomputed after the restore so the player's numbers match the
                // original allocation again.
                Clear(p); pr.RecomputeStats();
            }
        }

        private static double Med(List<double> xs)
        {
            // Returns the upper middle of the sorted values: four values give index 2, and an
            // empty list gives 0.
            var s = xs.OrderBy(x => x).ToList();
            return s.Count > 0 ? s[s.Count / 2] : 0;
        }

        // Every base's implicit lines, read in each language the mod ships. Every language must give the same numbers, each card must show its first row's range, and Russian names must differ from English. The tables are written to a file beside the other self-test output.
        private static IEnumerator ImplicitTables1210Step(Player p)
        {
            ErrStart(); acBad = 0;
            // A short wait lets a frame pass before the language switching begins.
            yield return W(0.1f);
            LootCatalog.Ensure();
            // Both the mod's forced language and the game's selected language are saved, because
            // the loop changes each of them.
            string forced = L.Force, selected = Localization.instance.GetSelectedLanguage();
            var docs = new Dictionary<string, object>();
            var shapes = new List<string>();
            try
            {
                // EtLangs and ItVanilla are read by the same index, so they must list languages in
                // the same order.
                for (int i = 0; i < EtLangs.Length; i++)
                {
                    var lang = EtLangs[i];
                    // The mod's strings switch first. Then the game language is set and its cache
                    // emptied, so lookups cannot return text from the previous language.
                    L.Force = lang.Item2; L.Reload(); Runes.Relabel();
                    Localization.instance.SetupLanguage(ItVanilla[i]);
                    Localization.instance.m_cache.EvictAll();
                    var doc = ItDoc();
                    docs[lang.Item1] = doc;
                    // The ItShape strings are compared across languages further down. ItDoc output
                    // is kept per language code for the file.
                    shapes.Add(ItShape(doc));
                }
            }
            finally
            {
                // Restoring inside finally puts the player's language back even if one language
                // throws partway through.
                L.Force = forced; L.Reload(); Runes.Relabel();
                Localization.instance.SetupLanguage(selected);
                Localization.instance.m_cache.EvictAll();
            }
            // Both "en" and "ru" must be among EtLangs' codes, or these lookups throw.
            var en = (Dictionary<string, object>)docs["en"];
            var ru = (Dictionary<string, object>)docs["ru"];
            var bases = ((List<object>)en["bases"]).Cast<Dictionary<string, object>>().ToList();
            int lines = bases.Sum(x => ((List<object>)x["implicits"]).Count), bare = bases.Count(x => ((List<object>)x["implicits"]).Count == 0);
            // Requires more than 300 bases and no base without implicit lines.
            Ac(bases.Count > 300 && bare == 0, string.Format("bases {0}, implicit lines {1}, without lines {2}", bases.Count, lines, bare));
            Ac(shapes.Distinct().Count() == 1, "the same numbers in every language: " + string.Join(" / ", shapes.ToArray()));
            int lacking = 0;
            foreach (var bd in bases)
            {
                var card = (List<object>)((Dictionary<string, object>)bd["card"])["implicits"];
                foreach (Dictionary<string, object> imp in (List<object>)bd["implicits"])
                {
                    // Only each implicit's first row is checked against the card.
                    var row = (Dictionary<string, object>)((List<object>)imp["rows"])[0];
                    int min = (int)row["min"], max = (int)row["max"];
                    // Minimum 5 and maximum 12 give "(5-12)". Equal values, or a minimum above the
                    // maximum, give the minimum alone, e.g. "7".
                    string want = min >= max ? min.ToString() : "(" + min + "-" + max + ")";
                    if (!card.Cast<string>().Any(x => x.Contains(want)))
                    {
                        lacking++;
                        // Every missing range is counted, but only the first five are printed.
                        if (lacking <= 5) Line(string.Format("  card of {0} lacks {1}: {2}", bd["id"], want, string.Join(" | ", card.Cast<string>().ToArray())));
                    }
                }
            }
            Ac(lacking == 0, string.Format("every card shows its first row's range ({0} not)", lacking));
            // Zip pairs bases by position, so both languages must list bases in the same order.
            // Extra entries in the longer list are ignored.
            int same = ((List<object>)ru["bases"]).Cast<Dictionary<string, object>>().Zip(bases, (x, y) => (string)x["name"] == (string)y["name"] ? 1 : 0).Sum();
            // Up to 5% may match: with 400 bases, at most 20 Russian names may equal the English
            // ones.
            Ac(same <= bases.Count / 20, string.Format("Russian names differ from English: {0} of {1} the same", same, bases.Count));
            // For these languages the counts are only reported and never fail.
            foreach (var code in new[] { "es", "pt-PT", "pt-BR" })
            {
                int alike = ((List<object>)((Dictionary<string, object>)docs[code])["bases"]).Cast<Dictionary<string, object>>().Zip(bases, (x, y) => (string)x["name"] == (string)y["name"] ? 1 : 0).Sum();
                Line(string.Format("  {0}: {1} of {2} names as in English", code, alike, bases.Count));
            }
            Ac(L.Force == forced && Localization.instance.GetSelectedLanguage() == selected, "the game's language is back");
            // ntBase is set only when empty: it becomes Out if given, otherwise a name under the
            // config folder, and is then kept for later writes.
            if (string.IsNullOrEmpty(ntBase)) ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-newtry") : Out;
            string file = ntBase + "-implicit-tables.json";
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(file, EtJson(new Dictionary<string, object> { { "langs", docs } }), new System.Text.UTF8Encoding(false));
            // The size is shown in whole kilobytes, rounded down.
            Line("  written " + file + " (" + (new FileInfo(file).Length / 1024) + " KB)");
            Line("  implicittables1210: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
            yield break;
        }

        // A preview copy of an item's data: one piece at quality 1, no custom data, the item level if one is given, and the preview mark.
        private static ItemDrop.ItemData ItPreview(GameObject go, int level)
        {
            // Works on the result of Clone rather than on the prefab's own m_itemData.
            var d = go.GetComponent<ItemDrop>().m_itemData.Clone();
            d.m_dropPrefab = go; d.m_stack = 1; d.m_quality = 1; d.m_customData = new Dictionary<string, string>();
            // A level of zero or below writes no GearEnvelope.
            if (level > 0) new GearEnvelope { ItemLevel = level }.Write(d);
            // The preview mark is applied last, after every other field is set.
            Implicits.MarkPreview(d);
            return d;
        }
    }
}
