/*
 * Runs several independent checks as one coroutine against the current Progress. It covers mastery
 * options shared by merged categories, the working-keystone list and its use in Womb rolls, and
 * the Tear's boost to a socketed corrupted magic jewel. It also checks that deleting a build
 * removes its overlay from the tree, and checks Tree power snapping plus the world-admin page
 * reset. All sections share the local Check, which counts failures in bad and prints one line
 * each. Sections that change allocations, sockets, windows or config values put them back
 * afterwards, except where a setup step fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// Merged mastery categories, working keystones and Womb rolls, the Tear's boost
        /// on a socketed jewel, deleting a build shown on the tree, and resetting the
        /// difficulty section of the settings.
        private static IEnumerator Tree1029(Player p)
        {
            int bad = 0;
            ErrStart();
            Progress pr = Progress.Current;

            // Prints the line with "! FAIL" appended and counts it whenever ok is false.
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line("  " + what + (ok ? "" : "  ! FAIL"));
            }

            // Without progress none of the checks can run, so one failure is recorded and the
            // coroutine ends.
            if (pr == null)
            {
                Check(false, "no progress");
                Line("  tree1029: 1 problem(s)");
                Line("  errors: " + ErrStop());
                yield break;
            }

            // Collects the masteries whose category key differs from their own MasteryId, that is,
            // masteries folded into a shared key.
            List<Node> split = Tree.Nodes.Values
                .Where(n => n.IsMastery && !string.IsNullOrEmpty(n.MasteryId)
                    && Masteries.Category(n) != null && Masteries.Category(n) != n.MasteryId)
                .ToList();
            Node first = null;
            Node second = null;
            // For each such node, the loop looks for another mastery with a different MasteryId
            // but the same category. The first pair found stops the search, with the partner as
            // first and the folded node as second.
            foreach (Node n in split)
            {
                Node other = Tree.Nodes.Values.FirstOrDefault(x => !ReferenceEquals(x, n) && x.IsMastery
                    && x.MasteryId != n.MasteryId && Masteries.Category(x) == Masteries.Category(n));
                if (other != null)
                {
                    first = other;
                    second = n;
                    break;
                }
            }
            Check(first != null && second != null, "t1926 merged categories found: "
                + (first != null ? first.Id + " " + first.MasteryId : "-") + " + "
                + (second != null ? second.Id + " " + second.MasteryId : "-") + " -> "
                + (second != null ? Masteries.Category(second) : "-"));

            // Both specific nodes must exist and map to the same category; a missing id makes
            // shared false without throwing.
            bool shared = Tree.Nodes.TryGetValue("own11731", out Node crossbowA)
                && Tree.Nodes.TryGetValue("own11874", out Node crossbowB)
                && Masteries.Category(crossbowA) == Masteries.Category(crossbowB);
            Check(shared, "t1926 Crossbows own11731 and own11874 share one key: " + shared);

            // Works on copies of Allocated and Choices, so the player's real progress is not
            // touched by this check.
            if (first != null && second != null)
            {
                var allocated = new HashSet<string>(pr.Allocated);
                var choices = new Dictionary<string, int>(pr.Choices);
                allocated.Add(first.Id);
                allocated.Add(second.Id);
                Node taker = first;
                // Picks the first option that is not closed; if all are closed, FirstOrDefault
                // yields index 0.
                int taken = Enumerable.Range(0, taker.Options.Count).FirstOrDefault(i => !taker.Options[i].Closed);
                choices[first.Id] = taken;
                // -1 gives the second node no choice of its own, so any selection it reports must
                // come through the shared category.
                choices[second.Id] = -1;
                string recipe = Masteries.Recipe(first.Options[taken]);
                // The option is matched by recipe rather than by index, since the two nodes may
                // order their options differently.
                int same = second.Options.FindIndex(o => Masteries.Recipe(o) == recipe);
                bool selected = same >= 0 && Masteries.Selected(second, same, allocated, choices, second.Id);
                // Scanning from index 0, the second node must still offer some option other than
                // the one taken through the first.
                int unused = Masteries.FirstUnused(second, allocated, choices, second.Id, 0);
                Check(selected, string.Format("t1926 option «{0}» taken in {1} is taken for {2} (index {3}): {4}",
                    first.Options[taken].Name, first.Id, second.Id, same, selected));
                Check(unused >= 0 && unused != same,
                    string.Format("t1926 {0} still offers another option: index {1}", second.Id, unused));
            }

            List<string> working = LootAffixes.WorkingKeystones();
            int keystones = Tree.Nodes.Values.Count(n => n.Size == NodeSize.Keystone);
            // Every listed id must name an existing keystone node that is neither Empty nor
            // Broken; the total keystone count is only printed for context.
            bool sound = working.All(id => Tree.Nodes.TryGetValue(id, out Node k)
                && k.Size == NodeSize.Keystone && !k.Empty && !k.Broken);
            Check(working.Count == 24 && sound, string.Format(
                "t1959 working keystones {0} of {1} (expected 24, no stubs or broken): {2}",
                working.Count, keystones, string.Join(AgComma, working.Select(id => Tree.Nodes[id].Name))));

            var hits = new Dictionary<string, int>();
            bool exactlyOne = true;
            // Rolls the Womb 300 times. A null result fails the check and stops the loop.
            // Otherwise each roll must hold exactly one AllocatesNode row whose Ref is a working
            // keystone, and valid hits are tallied per keystone.
            for (int roll = 0; roll < 300; roll++)
            {
                List<LootAffixes.Rolled> rows = WombOfCorruption.Roll();
                if (rows == null)
                {
                    exactlyOne = false;
                    break;
                }
                int count = rows.Count(r => r.Id == LootAffixes.AllocatesNode.Id);
                LootAffixes.Rolled row = rows.FirstOrDefault(r => r.Id == LootAffixes.AllocatesNode.Id);
                if (count != 1 || row == null || row.Ref == null || !working.Contains(row.Ref))
                {
                    exactlyOne = false;
                }
                else
                {
                    hits.TryGetValue(row.Ref, out int times);
                    hits[row.Ref] = times + 1;
                }
            }
            Check(exactlyOne, "t1959 every Womb roll has exactly one «Allocates #» row naming a working keystone: " + exactlyOne);
            int most = hits.Count > 0 ? hits.Values.Max() : 0;
            // Spread check: at least 18 distinct keystones, and none hit 60 or more times, which
            // is 20% of the 300 rolls.
            Check(hits.Count >= 18 && most < 60, string.Format(
                "t1959 300 Womb rolls hit {0} different keystones, the most frequent {1} times (expected >= 18 and < 60)",
                hits.Count, most));

            List<Node> sockets = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket)
                .OrderBy(n => n.Id).Take(2).ToList();
            // Prefers the "str" base jewel and otherwise takes the first base.
            Jewels.Kind kind = Jewels.Bases.FirstOrDefault(k => k.Base == "str") ?? Jewels.Bases.FirstOrDefault();
            ItemDrop.ItemData tear = Give(p, "PT_Jewel_TearOfTheMistMother");
            ItemDrop.ItemData jewel = kind != null ? Give(p, kind.Id) : null;
            Check(sockets.Count == 2 && tear != null && jewel != null, string.Format(
                "t1970 setup: sockets {0}, Tear {1}, base jewel {2}", sockets.Count, tear != null, kind != null ? kind.Id : null));

            if (sockets.Count == 2 && tear != null && jewel != null)
            {
                // Records which of the two sockets were already allocated so that only the added
                // ones are removed later; both are allocated and emptied before placing.
                List<bool> wasAllocated = sockets.Select(n => pr.Allocated.Contains(n.Id)).ToList();
                foreach (Node socket in sockets)
                {
                    pr.Allocated.Add(socket.Id);
                    Jewels.TakeOut(p, socket.Id);
                }
                jewel.m_customData.Remove("pt.unid");
                tear.m_customData.Remove("pt.unid");
                jewel.m_customData.Remove("pt.gear");
                // Fixed seeds 11 and 12 make the loot roll and the implicit roll repeat
                // identically on each run.
                Loot.LootRoller.Generate(jewel, 60, ItemRarity.Magic, 0f, new System.Random(11), "selftest", out string _);
                Implicits.Roll(jewel, new System.Random(12));
                ItemCorruption.Set(jewel);
                // The Tear gets a single CorruptMagicEffect row of 50, so the expected boost is
                // 0.5 over one jewel.
                tear.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled>
                {
                    new LootAffixes.Rolled { Id = LootAffixes.CorruptMagicEffect.Id, Value = 50f }
                });
                var implicitRow = Implicits.Rows(jewel).FirstOrDefault();
                // The stat to read is chosen from the implicit's id, defaulting to strength; Item4
                // is the implicit's value.
                Stat stat = implicitRow.Item1 != null && implicitRow.Item1.Id == "jewel-dexterity" ? Stat.AttrDexterity
                    : implicitRow.Item1 != null && implicitRow.Item1.Id == "jewel-intelligence" ? Stat.AttrIntelligence
                    : Stat.AttrStrength;
                Check(GemEffects.CorruptMagic(jewel) && implicitRow.Item1 != null, string.Format(
                    "t1970 jewel is magic {0} and corrupted {1}, implicit {2} {3}",
                    Rarity.Of(jewel), ItemCorruption.Is(jewel), implicitRow.Item1?.Id, implicitRow.Item4));
                pr.RecomputeStats();
                yield return W(0.3f);

                // The stat is sampled after each recompute and wait. With an implicit of 10, the
                // jewel alone should add 10 and, with the Tear, add 15.
                float before = pr.Stats.Get(stat);
                Jewels.Place(p, sockets[1].Id, Jewels.Gem.Of(jewel), false);
                pr.RecomputeStats();
                yield return W(0.3f);

                float alone = pr.Stats.Get(stat);
                Jewels.Place(p, sockets[0].Id, Jewels.Gem.Of(tear), false);
                pr.RecomputeStats();
                yield return W(0.3f);

                float both = pr.Stats.Get(stat);
                float boost = GemEffects.CorruptMagicBoost(pr);
                float gainAlone = alone - before;
                float gainBoth = both - before;
                Check(Mathf.Abs(boost - 0.5f) < 0.001f && GemEffects.CorruptMagicCount(pr) == 1, string.Format(
                    "t1970 Tear boost +{0:0}% over {1} jewel (expected +50%, 1)", boost * 100f, GemEffects.CorruptMagicCount(pr)));
                Check(implicitRow.Item1 != null && Mathf.Abs(gainAlone - implicitRow.Item4) < 0.01f
                        && Mathf.Abs(gainBoth - implicitRow.Item4 * 1.5f) < 0.01f,
                    string.Format("t1970 implicit {0}: jewel alone +{1:0.##}, with the Tear +{2:0.##} (expected +{3} and +{4:0.##})",
                        stat, gainAlone, gainBoth, implicitRow.Item4, implicitRow.Item4 * 1.5f));

                // The boost is written as an invariant-culture string so the tooltip probe renders
                // the boosted implicit. The expected text uses the same "0.##" format, so an
                // implicit of 7.5 gives "11.25".
                ItemDrop.ItemData socketed = Jewels.ItemOf(Jewels.GemIn(sockets[1].Id));
                if (socketed != null)
                    socketed.m_customData["pt.view.socket-boost"] = boost.ToString(CultureInfo.InvariantCulture);
                List<string> lines = socketed != null ? ItemTooltip.ImplicitProbe(socketed) : new List<string>();
                string want = (implicitRow.Item4 * 1.5f).ToString("0.##", CultureInfo.InvariantCulture);
                Check(lines.Any(s => s.Contains(want)),
                    "t1970 socket tooltip implicit shows " + want + ": [" + string.Join(" | ", lines) + "]");

                // Both sockets are emptied, and only the sockets that were not allocated before
                // are unallocated; AfterChange then applies the restored state.
                foreach (Node socket in sockets)
                    Jewels.TakeOut(p, socket.Id);
                for (int i = 0; i < sockets.Count; i++)
                {
                    if (!wasAllocated[i]) pr.Allocated.Remove(sockets[i].Id);
                }
                pr.AfterChange();
            }

            Clear(p);
            TreeWindow.Ensure();
            TreeWindow tree = TreeWindow.Instance;
            // opened records whether the test opened the tree itself, so that the tree is closed
            // at the end only in that case.
            bool opened = !TreeWindow.IsOpen;
            if (opened)
            {
                tree.Open();
                yield return W(2f);
            }
            SetupWizard.CloseForTest();

            // Uses the first gate present in the tree and one of its linked nodes other than root.
            string gate = Tree.Gates.FirstOrDefault(g => Tree.Nodes.ContainsKey(g));
            string next = gate != null
                ? Tree.Nodes[gate].Links.FirstOrDefault(l => l != "root" && Tree.Nodes.ContainsKey(l))
                : null;
            GameObject root = Traverse.Create(tree).Field("root").GetValue<GameObject>();

            // The first pass deletes the build while it is shown. The second pass also nulls the
            // window's shownEntry before deleting, so the overlay must be cleared even when the
            // window no longer knows which entry it showed.
            foreach (bool forget in new[] { false, true })
            {
                string code = "1|1|" + gate + "," + next + "||5.3.7|Delete test " + (forget ? "B" : "A") + " (selftest)";
                // Pack is invoked by reflection, and the result is prefixed to form the code
                // string. A non-null return from Add is the reason for a refusal, which fails the
                // check and ends both passes.
                string packed = "POV1-" + (string)AccessTools.Method(typeof(BuildCode), "Pack").Invoke(null, new object[] { code });
                string refused = BuildLibrary.Add("Delete test (selftest)", packed, "", "", null);
                if (refused != null)
                {
                    Check(false, "t1920 library refused the test build: " + refused);
                    break;
                }
                // Index of the build just added, which is the last entry.
                int n = BuildLibrary.All.Count - 1;
                if (!BuildsWindow.IsOpen) BuildsWindow.Toggle(root.transform);
                yield return W(0.6f);

                BuildsWindow win = BuildsWindow.Instance;
                MethodInfo select = AccessTools.Method(typeof(BuildsWindow), "Select");
                MethodInfo toggle = AccessTools.Method(typeof(BuildsWindow), "ToggleOnTree");
                select.Invoke(win, new object[] { n });
                toggle.Invoke(win, new object[] { n, false });
                yield return W(0.4f);

                bool shown = TreeWindow.PhantomShown;
                if (forget) Traverse.Create(win).Field("shownEntry").SetValue(null);

                MethodInfo del = AccessTools.Method(typeof(BuildsWindow), "DeleteSelected");
                del.Invoke(win, null);
                del.Invoke(win, null);
                yield return W(0.4f);

                // The deletion counts as done only when the library is back to its size before the
                // add.
                bool gone = BuildLibrary.All.Count == n;
                Check(shown && gone && !TreeWindow.PhantomShown, string.Format(
                    "t1920 {0}: shown {1}, deleted {2}, still on the tree {3} (expected false)",
                    forget ? "window forgot the shown entry" : "shown entry", shown, gone, TreeWindow.PhantomShown));

                // If the bug is still there the build survives; take it back.
                if (!gone) BuildLibrary.Remove(n);
                // The overlay is cleared after each pass, so a leftover build cannot affect the
                // next pass's shown check.
                tree.ClearPhantom();
            }
            BuildsWindow.Hide();
            yield return W(0.3f);

            ConfigEntry<float> slider = Plugin.TreePower;
            // If the setting is unbound or has no float range, range is null and the snapping and
            // reset checks are skipped.
            var range = slider?.Description.AcceptableValues as AcceptableValueRange<float>;
            Check(range != null, "t1953 Tree power setting bound: " + (range != null));
            if (range != null)
            {
                float step = SettingsWindow.StepOf(range.MinValue, range.MaxValue);
                var on = new HashSet<float>();
                // Simulates dragging across 177 positions from 0 to 176 pixels and collects each
                // snapped value. Every value must be a whole multiple of step, and 0.95, 1.00 and
                // 1.05 must all be reachable.
                for (int px = 0; px <= 176; px++)
                    on.Add(SettingsWindow.Snap(
                        Mathf.Lerp(range.MinValue, range.MaxValue, px / 176f), range.MinValue, range.MaxValue));
                bool grid = on.All(v => Mathf.Abs(v / step - Mathf.Round(v / step)) < 0.001f);
                Check(on.Contains(1f) && on.Contains(0.95f) && on.Contains(1.05f) && grid, string.Format(
                    "t1953 dragging Tree power over 176 px: step {0}, 1.00 {1}, 0.95 {2}, 1.05 {3}, all on the step {4}",
                    step, on.Contains(1f), on.Contains(0.95f), on.Contains(1.05f), grid));

                // The current values are saved so they can be written back after the reset.
                float basePower = slider.Value;
                ConfigEntry<float> xp = Plugin.XpMultiplier;
                float baseXp = xp.Value;

                if (SettingsWindow.Instance == null || !SettingsWindow.IsOpen)
                    SettingsWindow.Toggle(TreeWindow.Instance.Root);
                yield return W(0.6f);

                SettingsWindow sw = SettingsWindow.Instance;
                bool opens = sw != null && sw.OpenPage("world-admin");
                int rows = sw != null ? sw.ResetCountForTest("world-admin") : -1;
                Check(opens && rows > 0, string.Format(
                    "t1953 World admin page opens and has reset actions: {0}, {1}", opens, rows));

                // Permadeath is recorded to confirm that the section reset leaves it unchanged.
                bool wasPerma = Permadeath.Enabled != null && Permadeath.Enabled.Value;
                // Non-default values give the reset something to restore.
                DifficultyAdmin.Set(slider, 1.37f);
                DifficultyAdmin.Set(xp, 2.5f);
                yield return W(0.3f);

                bool cleared = sw != null && sw.ResetPageForTest("world-admin");
                yield return W(0.4f);

                // Both values must equal their defaults after the reset.
                bool restored = Mathf.Approximately(slider.Value, (float)slider.DefaultValue)
                    && Mathf.Approximately(xp.Value, (float)xp.DefaultValue);
                Check(cleared && restored, string.Format(
                    "t1953 Reset this section: Tree power {0} (default {1}), experience {2} (default {3})",
                    slider.Value, slider.DefaultValue, xp.Value, xp.DefaultValue));
                Check(Permadeath.Enabled == null || Permadeath.Enabled.Value == wasPerma,
                    "t1953 reset leaves permadeath as it was: " + wasPerma);

                // The saved values are restored whatever the reset did.
                DifficultyAdmin.Set(slider, basePower);
                DifficultyAdmin.Set(xp, baseXp);
                SettingsWindow.Hide();
            }

            if (opened && TreeWindow.IsOpen) tree.Toggle();
            Line("  tree1029: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
