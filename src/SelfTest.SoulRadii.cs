/*
 * Runs as a coroutine that swaps in a test class definition, gives the player that class and
 * checks how its own8 node changes spirit damage through keystone zones on the main tree. It
 * forces free allocation and allocates a small and a notable node inside a keystone radius plus a
 * small node outside every radius, recording each id it allocates. It then compares spirit damage
 * and the KeystoneAreas counters with own8 off and on, with a node refunded and with a node near
 * two keystones. It also checks the tooltip and description text and takes window screenshots.
 * Every check goes through Expect, and the finally block undoes allocations, custom data, the
 * class opening and the shelf swap before stats are recomputed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>Checks the keystone zones that a class node opens on the main tree: radius, membership, granted rows, tooltips and the window.</summary>
        private static IEnumerator SoulRadiiStep(Player p)
        {
            // Paired with ErrStop at the end, whose result is printed as the error count for this
            // step.
            ErrStart();
            // Counts failed expectations; any nonzero value turns the final line into FAIL with
            // that count.
            int bad = 0;
            var pr = Progress.Current;

            // Logs each check as ok or "!", and a failure only raises bad, so later checks still
            // run.
            void Expect(bool ok, string what)
            {
                if (ok) { Line("  ok  " + what); }
                else { bad++; Line("  ! " + what); }
            }

            // Taking own8 goes through Allocate, but releasing it edits the Allocated set directly
            // and then calls AfterChange; both paths recompute stats so SpiritDamage reads fresh
            // values.
            void SetOwn8(bool taken)
            {
                if (taken) { pr.Allocate("own8"); }
                else { pr.Allocated.Remove("own8"); pr.AfterChange(); }
                pr.RecomputeStats();
            }

            // Reads only the first DamagePct effect flagged Spirit and falls back to 0, so every
            // comparison below treats this one value as the total increase.
            float SpiritDamage() => pr.EffectSet().FirstOrDefault(e => e.Stat == Stat.DamagePct && e.Spirit)?.Value ?? 0f;

            // Logged before the shelf is replaced, so it shows the live definition of own8, or "-"
            // when that class or node is absent.
            ClassTrees.ClassNode shelf = ClassTrees.Of("asc-soulkeeper")?.Local("own8");
            Line("  live shelf own8: " + (shelf == null ? "-" : string.Join(" | ",
                shelf.Node.Mods.Select(m => m.Key + " " + m.Value + " " + string.Join("+", m.Overs ?? new Subject[0])).ToArray())));

            // Kept so the shelf can be put back both on the early exit and in the finally block.
            string saved = ClassTrees.TestShelf;
            /* A test class whose notable own8 converts damage to spirit and grants extra spirit damage
             * to small and notable nodes near keystones. */
            ClassTrees.TestShelf = "{\"version\":1,\"classes\":[{\"id\":\"asc-soulkeeper\",\"name\":\"Soulrotten\",\"sub\":\"Варден · STR/INT\",\"enabled\":true,\"status\":\"done\",\"access\":\"subscription\",\"nodes\":"
                + "[{\"id\":\"heart\",\"name\":\"heart\",\"type\":\"Start\",\"role\":\"start\",\"x\":0,\"y\":0,\"mods\":[]},"
                + "{\"id\":\"own8\",\"name\":\"Rot into Spirit\",\"type\":\"Notable\",\"role\":\"notable\",\"x\":100,\"y\":0,\"mods\":["
                + "{\"stat\":\"TreeDamageInstead\",\"value\":0.35,\"form\":\"flat\",\"subjects\":[\"Fire\",\"Spirit\"]},"
                + "{\"stat\":\"DamagePct\",\"value\":0.05,\"form\":\"inc\",\"subjects\":[\"Spirit\",\"SmallPassive\",\"NearKeystone\"]},"
                + "{\"stat\":\"DamagePct\",\"value\":0.125,\"form\":\"inc\",\"subjects\":[\"Spirit\",\"NotablePassive\",\"NearKeystone\"]}]}],"
                + "\"links\":[{\"a\":\"heart\",\"b\":\"own8\"}]}]}";

            // Read after the swap, so cls is the test definition whose own8 rows of 0.05 and 0.125
            // the checks below expect.
            ClassTrees.Def cls = ClassTrees.Of("asc-soulkeeper");
            if (cls == null || pr == null)
            {
                Line("  ! no class tree asc-soulkeeper (" + ClassTrees.Source + ") or no progress");
                ClassTrees.TestShelf = saved;
                Line("soulradii: FAIL");
                yield break;
            }
            // The returned action is called in finally to undo the class opening.
            System.Action openClose = OpenClassForTest(p, "asc-soulkeeper");
            // The previous flag is restored in finally.
            bool free = Progress.FreeAllocation;
            Progress.FreeAllocation = true;
            // Holds only ids this step allocated, so cleanup removes those and nothing the player
            // already had.
            var granted = new List<string>();
            TreeWindow win = TreeWindow.Instance;
            try
            {
                /* 1. the zone radius is the small radius, and the main tree has keystones. */
                float r = KeystoneAreas.Radius;
                Expect(Mathf.Approximately(r, LootAffixes.RadiusUnits[0]), $"radius: {r:0} (the small radius {LootAffixes.RadiusUnits[0]:0})");
                var keys = KeystoneAreas.Keystones(pr).ToList();
                Expect(keys.Count >= 2, $"keystones of the main tree: {keys.Count}");

                // Inclusive distance test against the keystone list; a node at exactly r from one
                // keystone and beyond r from all the others gives 1.
                int KeystonesNear(Node n) => keys.Count(k => n.Pos.DistanceTo(k.Pos) <= r);

                /* 2. probe nodes on the main tree: a small and a notable inside the radius of one keystone,
                 * a small far from all of them, and a small inside the radius of two keystones. The keystones
                 * are walked in id order so every run picks the same nodes. */
                Node small = null;
                Node notable = null;
                // The first keystone, in ordinal id order, that has both a small and a notable
                // within r supplies both probes. Both filters skip root, removed, remote and
                // class nodes.
                foreach (Node key in keys.OrderBy(k => k.Id, StringComparer.Ordinal))
                {
                    Node s = Tree.Nodes.Values.Where(n => n.Type == NodeType.Small && !n.IsRoot && !n.Removed && !n.Remote && n.NodeClass == null && n.Pos.DistanceTo(key.Pos) <= r)
                        .OrderBy(n => n.Id, StringComparer.Ordinal).FirstOrDefault();
                    Node nb = Tree.Nodes.Values.Where(m => m.Type == NodeType.Notable && !m.IsRoot && !m.Removed && !m.Remote && m.NodeClass == null && m.Pos.DistanceTo(key.Pos) <= r)
                        .OrderBy(n => n.Id, StringComparer.Ordinal).FirstOrDefault();
                    if (s != null && nb != null)
                    {
                        small = s;
                        notable = nb;
                        break;
                    }
                }
                // Uses a strict greater-than, so a node lying exactly on a radius is never picked
                // as far.
                Node far = Tree.Nodes.Values.Where(n => n.Type == NodeType.Small && !n.IsRoot && !n.Removed && !n.Remote && n.NodeClass == null && KeystoneAreas.Keystones(pr).All(k => n.Pos.DistanceTo(k.Pos) > r))
                    .OrderBy(n => n.Id, StringComparer.Ordinal).FirstOrDefault();
                // May be null when no small node lies within r of two keystones; step 6 then only
                // logs a note.
                Node shared = Tree.Nodes.Values.Where(n => n.Type == NodeType.Small && !n.IsRoot && !n.Removed && !n.Remote && n.NodeClass == null && KeystonesNear(n) >= 2)
                    .OrderBy(n => n.Id, StringComparer.Ordinal).FirstOrDefault();
                Expect(small != null && notable != null && far != null, $"nodes: small near a keystone {small?.Id}, notable near it {notable?.Id}, small far from all {far?.Id}; small near two keystones {shared?.Id ?? AgNone}");
                // Leaving here still runs the finally block, so the player's state is restored.
                if (small == null || notable == null || far == null) { Line("  errors: " + ErrStop()); Line($"soulradii: FAIL ({bad})"); yield break; }

                foreach (Node n in new[] { small, notable, far })
                {
                    // Allocate reports success; failed ids are not recorded, so a shortfall shows
                    // up as a count below 3 and the checks go on.
                    if (pr.Allocate(n.Id)) { granted.Add(n.Id); }
                }
                Expect(granted.Count == 3, $"allocated {granted.Count} of 3");

                /* 3. without own8: no area, no extra line on a node, no granted row. */
                SetOwn8(false);
                float without = SpiritDamage();
                Expect(!KeystoneAreas.On(pr) && !TreeAreas.All(pr, false).Any(a => a.Kind == TreeAreas.Kind.Keystone),
                    $"without own8: areas {TreeAreas.All(pr, false).Count(a => a.Kind == TreeAreas.Kind.Keystone)} (expected 0)");
                // The counters are read right after the recompute in SetOwn8, so with own8 off
                // both must be zero.
                Expect(KeystoneAreas.Lines(pr, small).Count == 0 && KeystoneAreas.LastSmall == 0 && KeystoneAreas.LastNotable == 0,
                    "without own8: no tooltip line, no granted row");

                /* 4. with own8: one area per keystone, the small and the notable inside, the far one out,
                 * one granted row each */
                SetOwn8(true);
                Expect(KeystoneAreas.On(pr), "own8 taken: the areas are on");
                int zones = TreeAreas.All(pr, false).Count(a => a.Kind == TreeAreas.Kind.Keystone);
                Expect(zones == keys.Count, $"one area per keystone: {zones} (keystones {keys.Count})");
                Expect(KeystoneAreas.Inside(pr, small) && KeystoneAreas.Inside(pr, notable) && !KeystoneAreas.Inside(pr, far),
                    $"inside: small {KeystoneAreas.Inside(pr, small)}, notable {KeystoneAreas.Inside(pr, notable)}, far {KeystoneAreas.Inside(pr, far)}");
                float with = SpiritDamage();
                Expect(KeystoneAreas.LastSmall == 1 && KeystoneAreas.LastNotable == 1, $"granted rows: small {KeystoneAreas.LastSmall}, notable {KeystoneAreas.LastNotable} (expected 1, 1)");
                // With own8 the small and the notable each add their row: 0.05 + 0.125 = 0.175
                // above the baseline, allowing 0.0005 for float error.
                Expect(Mathf.Abs((with - without) - (0.05f + 0.125f)) < 0.0005f, $"increased spirit damage: {without:P1} -> {with:P1} (expected +17.5% = 5% small + 12.5% notable)");

                /* 5. the row stops counting the moment its node leaves the tree. */
                pr.Allocated.Remove(small.Id);
                pr.AfterChange();
                pr.RecomputeStats();
                float refunded = SpiritDamage();
                Expect(Mathf.Abs((refunded - without) - 0.125f) < 0.0005f, $"small node refunded: {refunded:P1} (expected base +12.5%)");
                // The small id stays in granted, so cleanup still removes it.
                pr.Allocate(small.Id);
                pr.RecomputeStats();

                /* 6. a small node inside two radii: the grant sits once, the row counts both.
                 * The node's point is taken back afterwards. */
                if (shared != null && !granted.Contains(shared.Id) && pr.Allocate(shared.Id))
                {
                    granted.Add(shared.Id);
                    pr.RecomputeStats();
                    float doubled = SpiritDamage();
                    // Although shared is near at least two keystones, it must get one grant; with
                    // small and shared both allocated, LastSmall is expected to be 2.
                    int asHere = KeystoneAreas.Of(pr, shared).Count();
                    Expect(asHere == 1 && KeystoneAreas.LastSmall == 2,
                        $"{shared.Id} near {KeystonesNear(shared)} keystones: {asHere} grant (expected 1, once), granted small rows {KeystoneAreas.LastSmall} (expected 2); spirit +{doubled - with:P1} with its own rows");
                    // Also dropped from granted so cleanup does not remove it a second time.
                    pr.Allocated.Remove(shared.Id);
                    granted.Remove(shared.Id);
                    pr.AfterChange();
                    pr.RecomputeStats();
                }
                else { Line("  (no small node near two keystones: the once-only rule is not checked)"); }

                /* 7. the tooltip lines: one on the small node, one on the notable, none on the far one */
                var lines = KeystoneAreas.Lines(pr, small);
                var notableLines = KeystoneAreas.Lines(pr, notable);
                var farLines = KeystoneAreas.Lines(pr, far);
                Line($"  tooltip small: {string.Join(" / ", lines)}");
                Line($"  tooltip notable: {string.Join(" / ", notableLines)}");
                Expect(lines.Count == 1 && lines[0].Contains("5%") && notableLines.Count == 1 && notableLines[0].Contains("12.5%") && farLines.Count == 0,
                    $"tooltip lines: small {lines.Count}, notable {notableLines.Count}, far {farLines.Count} (expected 1, 1, 0)");
                // Set only around the DescribeMod calls and reset in finally, even if one of them
                // throws.
                StatText.ClassContext = true;
                try
                {
                    foreach (Mod m in cls.Local("own8").Node.Mods) { Line($"  own8 row: {StatText.DescribeMod(m)}"); }
                    var descr = cls.Local("own8").Node.Mods.Select(m => StatText.DescribeMod(m)).ToList();
                    // The texts must match exactly, including the 5% and 12.5% values from the
                    // test rows.
                    Expect(descr.Contains("All small nodes in small radius around keystones also grant 5% increased Spirit Damage")
                        && descr.Contains("All notable nodes in small radius around keystones also grant 12.5% increased Spirit Damage"),
                        "own8 shows both rows in the owner's words");
                }
                finally { StatText.ClassContext = false; }

                /* 8. the window: wait for the build to settle, open it, check the zone flows and take shots
                 * of the zones and of the tooltips. */
                if (win != null)
                {
                    // Waits up to 60 × 0.5 s = 30 s of real time while the window is still
                    // building; real-time waits run even when game time is paused.
                    for (int tries = 0; tries < 60 && win.Building; tries++) { yield return new WaitForSecondsRealtime(0.5f); }
                    // Opened only if closed, and closed again at the end only if still open.
                    if (!TreeWindow.IsOpen) { win.Toggle(); }
                    yield return new WaitForSecondsRealtime(ArenaFlat);

                    // The keystone nearest the small probe is used as the camera target for both
                    // zone shots.
                    Node focus = keys.OrderBy(k => k.Pos.DistanceTo(small.Pos)).First();
                    (int flows, _, int drawn) = win.TestZoneFlows();
                    Expect(drawn >= keys.Count, $"window: {drawn} zones drawn, {flows} flows");
                    // Focused with 0.32 for the wide shot and then with 0.7 for the close one.
                    win.TestFocus(focus.Pos, 0.32f);
                    yield return Shot("soulradii-zone-wide", 3.5f);
                    win.TestFocus(focus.Pos, 0.7f);
                    yield return Shot("soulradii-zone", 2.5f);
                    // Each tooltip is pinned, shot, unpinned and hidden before the next one, so
                    // the small node's tooltip cannot show up in the notable's shot.
                    win.PinTooltip(small);
                    yield return Shot("soulradii-tip-small", 1f);
                    win.UnpinTooltip();
                    win.HideTooltipIfFree();
                    win.PinTooltip(notable);
                    yield return Shot("soulradii-tip-notable", 1f);
                    win.UnpinTooltip();
                    win.HideTooltipIfFree();
                    if (TreeWindow.IsOpen) { win.Toggle(); }
                }
                else { Expect(false, "no tree window"); }
            }
            finally
            {
                // Allocations are undone first, then the player's custom-data entries, the class
                // opening and the shelf. AfterChange and RecomputeStats come last so the stats
                // reflect the restored state.
                Progress.FreeAllocation = free;
                foreach (string id in granted) { pr.Allocated.Remove(id); }
                pr.Allocated.Remove("own8");
                p.m_customData.Remove(ClassTrees.SaveKey("asc-soulkeeper"));
                p.m_customData.Remove("pt.sub.active");
                openClose();
                ClassTrees.TestShelf = saved;
                pr.AfterChange();
                pr.RecomputeStats();
            }
            Line("  errors: " + ErrStop());
            // Passes only when no expectation failed; errors collected since ErrStart are reported
            // on the line above.
            Line(bad == 0 ? "soulradii: OK" : $"soulradii: FAIL ({bad})");
        }
    }
}
