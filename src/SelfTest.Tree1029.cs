/*
 * Runs one coroutine step of the in-game self-test that exercises several tree features against
 * the live player and progress, printing an ok or FAIL line per check and a summary at the end.
 * Each block sets up its own state, waits frames or seconds through yielded W calls so the game
 * and windows can catch up, and then restores what it changed. All blocks share the Check counter
 * and the Progress instance, and they run in a fixed order: the mastery check, keystone rolls,
 * jewel sockets, build deletion, then the settings sliders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using Random = System.Random;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Coroutine that yields waits between changing state and reading results, and brackets all
    /// output between ErrStart and ErrStop so that errors logged during the step are reported at
    /// the end.
    /// </summary>
    private static IEnumerator Tree1029Step(Player p)
    {
        var bad = 0;
        ErrStart();

        // Local helper that counts each failed check in bad, which decides whether the summary
        // says OK or gives a problem count.
        void Check(bool ok, string what)
        {
            if (!ok) bad++;
            Line((ok ? "    ok   " : "    FAIL ") + what);
        }

        // t1926: masteries whose category joins several mastery ids share one
        // «Choose one» rule, e.g. the two Crossbows masteries.
        var pr = Progress.Current;
        // Without progress none of the checks can run, so the step reports a single problem,
        // closes the error capture and ends early.
        if (pr == null)
        {
            Check(false, "no progress");
            Line($"  tree1029: 1 problem(s)");
            Line("  errors: " + ErrStop());
            yield break;
        }
        {
            // A mastery whose category differs from its own MasteryId is one whose category is
            // shared with other mastery ids.
            var merged = Tree.Nodes.Values.Where(n => n.IsMastery && !string.IsNullOrEmpty(n.MasteryId) && Masteries.Category(n) != null && Masteries.Category(n) != n.MasteryId).ToList();
            Node a = null, b = null;
            foreach (var n in merged)
            {
                // The partner must have a different MasteryId but resolve to the same category, so
                // a and b end up as two distinct masteries under one «Choose one» rule.
                var other = Tree.Nodes.Values.FirstOrDefault(x => x != n && x.IsMastery && x.MasteryId != n.MasteryId && Masteries.Category(x) == Masteries.Category(n));
                if (other != null) { a = other; b = n; break; }
            }
            Check(a != null && b != null, $"t1926 merged categories found: {(a != null ? a.Id + " " + a.MasteryId : "-")} + {(b != null ? b.Id + " " + b.MasteryId : "-")} -> {(b != null ? Masteries.Category(b) : "-")}");

            var crossbows = Tree.Nodes.TryGetValue("own11731", out var cb1) && Tree.Nodes.TryGetValue("own11874", out var cb2) && Masteries.Category(cb1) == Masteries.Category(cb2);
            Check(crossbows, $"t1926 Crossbows own11731 and own11874 share one key: {crossbows}");

            if (a != null && b != null)
            {
                // Works on copies of the allocation and choices, so the live progress is never
                // changed by this check.
                var alloc = new HashSet<string>(pr.Allocated);
                var choice = new Dictionary<string, int>(pr.Choices);
                alloc.Add(a.Id);
                alloc.Add(b.Id);
                // Picks the first option of a that is not closed; if every option is closed,
                // FirstOrDefault falls back to index 0.
                var taken = Enumerable.Range(0, a.Options.Count).FirstOrDefault(i => !a.Options[i].Closed);
                choice[a.Id] = taken;
                // b is given choice -1, so the check asks whether a's pick alone marks the
                // matching recipe as selected in b.
                choice[b.Id] = -1;
                var recipe = Masteries.Recipe(a.Options[taken]);
                var sameRecipe = b.Options.FindIndex(o => Masteries.Recipe(o) == recipe);
                // When no option of b has the same recipe, sameRecipe is -1 and the check fails
                // instead of querying with a bad index.
                var takenByOther = sameRecipe >= 0 && Masteries.Selected(b, sameRecipe, alloc, choice, b.Id);
                // Searching from index 0, the first unused option in b must be an open index that
                // is not the recipe a already took.
                var firstOpen = Masteries.FirstUnused(b, alloc, choice, b.Id, 0);
                Check(
                    takenByOther,
                    $"t1926 option «{a.Options[taken].Name}» taken in {a.Id} is taken for {b.Id} (index {sameRecipe}): {takenByOther}");
                Check(
                    firstOpen >= 0 && firstOpen != sameRecipe,
                    $"t1926 {b.Id} still offers another option: index {firstOpen}");
            }
        }

        // t1959: only working keystones, no stubs or broken ones. Every Womb roll
        // has exactly one keystone row, naming one of the 24.
        {
            var working = LootAffixes.WorkingKeystones();
            var all = Tree.Nodes.Values.Count(n => n.Size == NodeSize.Keystone);
            // Every working keystone id must name a real keystone node that is neither empty nor
            // broken.
            var allReal = working.All(id => Tree.Nodes.TryGetValue(id, out var n) && n.Size == NodeSize.Keystone && !n.Empty && !n.Broken);
            Check(working.Count == 24 && allReal, $"t1959 working keystones {working.Count} of {all} (expected 24, no stubs or broken): {string.Join(AgComma, working.Select(id => Tree.Nodes[id].Name))}");

            var picked = new Dictionary<string, int>();
            var oneRow = true;
            // A null roll stops the loop early; a roll with a wrong row still counts as a failure,
            // but the loop goes on rolling.
            for (var i = 0; i < 300; i++)
            {
                var rolls = WombOfCorruption.Roll();
                if (rolls == null) { oneRow = false; break; }
                var rows = rolls.Count(r => r.Id == LootAffixes.AllocatesNode.Id);
                var row = rolls.FirstOrDefault(r => r.Id == LootAffixes.AllocatesNode.Id);
                if (rows != 1 || row == null || row.Ref == null || !working.Contains(row.Ref)) { oneRow = false; continue; }
                // For a keystone not seen before, TryGetValue leaves c at 0, so its first hit
                // stores 1.
                picked.TryGetValue(row.Ref, out var c);
                picked[row.Ref] = c + 1;
            }
            Check(oneRow, $"t1959 every Womb roll has exactly one «Allocates #» row naming a working keystone: {oneRow}");
            var most = picked.Count > 0 ? picked.Values.Max() : 0;
            // A loose spread test over 24 keystones, where an even spread gives 300 / 24 = 12.5
            // hits each: at least 18 distinct keystones must appear and none may reach 60 hits,
            // which is 20% of the rolls.
            Check(picked.Count >= 18 && most < 60, $"t1959 300 Womb rolls hit {picked.Count} different keystones, the most frequent {most} times (expected >= 18 and < 60)");
        }

        // t1970: a corrupted magic jewel's implicit counts once in a socket, and
        // times 1.5 with the Tear of the Mist-Mother set into another socket.
        List<Node> sockets = null;
        ItemDrop.ItemData tear = null, jewel = null;
        {
            // Sorting by id makes the test use the same two sockets on every run.
            sockets = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket).OrderBy(n => n.Id).Take(2).ToList();
            // Prefers the "str" jewel base and falls back to the first base when there is none.
            var kind = Jewels.Bases.FirstOrDefault(k => k.Base == "str") ?? Jewels.Bases.FirstOrDefault();
            tear = Give(p, "PT_Jewel_TearOfTheMistMother");
            jewel = kind != null ? Give(p, kind.Id) : null;
            Check(sockets.Count == 2 && tear != null && jewel != null, $"t1970 setup: sockets {sockets.Count}, Tear {tear != null}, base jewel {kind?.Id}");
        }
        if (sockets.Count == 2 && tear != null && jewel != null)
        {
            {
                // Remembers which sockets were already allocated so cleanup only un-allocates the
                // ones this test added.
                var oldOn = new List<bool>(sockets.Select(n => pr.Allocated.Contains(n.Id)));
                foreach (var n in sockets)
                {
                    // Both sockets are allocated and emptied so the baseline stat has no jewel in
                    // it.
                    pr.Allocated.Add(n.Id);
                    Jewels.TakeOut(p, n.Id);
                }

                // These custom-data entries are cleared before the jewel and the Tear are rolled.
                jewel.m_customData.Remove("pt.unid");
                tear.m_customData.Remove("pt.unid");
                jewel.m_customData.Remove("pt.gear");

                // Fixed seeds 11 and 12 make the affixes and the implicit the same on every run.
                LootRoller.Generate(jewel, 60, ItemRarity.Magic, 0f, new Random(11), "selftest", out _);
                Implicits.Roll(jewel, new Random(12), false);
                ItemCorruption.Set(jewel);
                // Gives the Tear a single CorruptMagicEffect affix of 50, which the later check
                // expects to read back as a boost of 0.5.
                tear.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled> { new LootAffixes.Rolled { Id = LootAffixes.CorruptMagicEffect.Id, Value = 50f } });
                var def = Implicits.Rows(jewel).FirstOrDefault();
                // The measured stat follows the implicit's id and falls back to Strength for any
                // other id.
                var stat = def.Item1 != null && def.Item1.Id == "jewel-dexterity" ? Stat.AttrDexterity : def.Item1 != null && def.Item1.Id == "jewel-intelligence" ? Stat.AttrIntelligence : Stat.AttrStrength;
                Check(GemEffects.CorruptMagic(jewel) && def.Item1 != null, $"t1970 jewel is magic {Rarity.Of(jewel)} and corrupted {ItemCorruption.Is(jewel)}, implicit {def.Item1?.Id} {def.Item4}");

                // Stats are recomputed and a wait is yielded before every reading, so each value
                // includes the change just made.
                pr.RecomputeStats();
                yield return W(ArenaBumpsMax);
                var baseline = pr.Stats.Get(stat);

                Jewels.Place(p, sockets[1].Id, Jewels.Gem.Of(jewel));
                pr.RecomputeStats();
                yield return W(ArenaBumpsMax);
                var withJewel = pr.Stats.Get(stat);

                Jewels.Place(p, sockets[0].Id, Jewels.Gem.Of(tear));
                pr.RecomputeStats();
                yield return W(ArenaBumpsMax);
                var withBoth = pr.Stats.Get(stat);

                var boost = GemEffects.CorruptMagicBoost(pr);
                // Both gains are measured from the same baseline; with an implicit of 10, the
                // expected values are one = 10 and both = 15.
                var one = withJewel - baseline;
                var both = withBoth - baseline;
                Check(Mathf.Abs(boost - 0.5f) < 0.001f && GemEffects.CorruptMagicCount(pr) == 1, $"t1970 Tear boost +{boost * 100f:0}% over {GemEffects.CorruptMagicCount(pr)} jewel (expected +50%, 1)");
                Check(def.Item1 != null && Mathf.Abs(one - def.Item4) < 0.01f && Mathf.Abs(both - def.Item4 * 1.5f) < LumClipMax, $"t1970 implicit {stat}: jewel alone +{one:0.##}, with the Tear +{both:0.##} (expected +{def.Item4} and +{def.Item4 * 1.5f:0.##})");

                // The socket's tooltip shows the boosted implicit.
                var gem = Jewels.ItemOf(Jewels.GemIn(sockets[1].Id));
                // The boost is stored in invariant culture so the tooltip can read it back
                // whatever the locale's decimal mark.
                if (gem != null) gem.m_customData["pt.view.socket-boost"] = boost.ToString(CultureInfo.InvariantCulture);
                var shown = gem != null ? ItemTooltip.ImplicitProbe(gem) : new List<string>();
                // Formats the expected value the way the tooltip is matched, e.g. 7 × 1.5 gives
                // "10.5" and 10 × 1.5 gives "15".
                var want = (def.Item4 * 1.5f).ToString("0.##", CultureInfo.InvariantCulture);
                Check(shown.Any(l => l.Contains(want)), $"t1970 socket tooltip implicit shows {want}: [{string.Join(" | ", shown)}]");
                // Cleanup empties both sockets, removes only the allocations this test added, and
                // lets progress react through AfterChange.
                foreach (var n in sockets) Jewels.TakeOut(p, n.Id);
                for (var i = 0; i < sockets.Count; i++) if (!oldOn[i]) pr.Allocated.Remove(sockets[i].Id);
                pr.AfterChange();
            }
        }

        // t1920: deleting the build that is on the tree must not leave its phantom.
        Clear(p);
        TreeWindow.Ensure();
        var twp = TreeWindow.Instance;
        // Records whether this test opened the tree window, so it only closes the window at the
        // end if it opened it.
        var opened = !TreeWindow.IsOpen;
        if (opened) { twp.Open(); yield return W(2.0f); }
        SetupWizard.CloseForTest();
        // A gate plus one of its linked nodes other than root gives a small valid build to store.
        var g1920 = Tree.Gates.FirstOrDefault(g => Tree.Nodes.ContainsKey(g));
        var l1920 = g1920 != null ? Tree.Nodes[g1920].Links.FirstOrDefault(l => l != "root" && Tree.Nodes.ContainsKey(l)) : null;
        // The builds window is anchored to the tree window's private root object, read through
        // reflection.
        var anchor = Traverse.Create(twp).Field("root").GetValue<GameObject>();
        // The second pass clears the window's shown entry before deleting, to check that the
        // phantom is still removed without it.
        foreach (var twin in new[] { false, true })
        {
            var code = "1|1|" + g1920 + "," + l1920 + "||5.3.7|Delete test " + (twin ? "B" : "A") + " (selftest)";
            // The build code is packed through BuildCode's private Pack method and given the
            // prefix the library takes.
            var enc = "POV1-" + (string)AccessTools.Method(typeof(BuildCode), "Pack").Invoke(null, new object[] { code });
            // A non-null result is the library's refusal message; the pass is reported as failed
            // and the loop stops.
            var add1920 = BuildLibrary.Add("Delete test (selftest)", enc);
            if (add1920 != null) { Check(false, $"t1920 library refused the test build: {add1920}"); break; }
            // The new build is the last entry in the library, so its index is the count minus one.
            var index = BuildLibrary.All.Count - 1;
            if (!BuildsWindow.IsOpen) BuildsWindow.Toggle(anchor.transform);
            yield return W(0.6f);
            var builds = BuildsWindow.Instance;
            AccessTools.Method(typeof(BuildsWindow), "Select").Invoke(builds, new object[] { index });
            // Shows the selected build on the tree as a phantom, which must be visible before the
            // delete.
            AccessTools.Method(typeof(BuildsWindow), "ToggleOnTree").Invoke(builds, new object[] { index, false });
            yield return W(0.4f);
            var shown = TreeWindow.PhantomShown;
            if (twin) Traverse.Create(builds).Field("shownEntry").SetValue(null);
            var killer = AccessTools.Method(typeof(BuildsWindow), "DeleteSelected");
            // DeleteSelected is called twice; the removed check only passes if the two calls
            // together remove exactly one entry.
            killer.Invoke(builds, null);
            killer.Invoke(builds, null);
            yield return W(0.4f);
            var removed = BuildLibrary.All.Count == index;
            var phantomLeft = TreeWindow.PhantomShown;
            Check(shown && removed && !phantomLeft, $"t1920 {(twin ? "window forgot the shown entry" : "shown entry")}: shown {shown}, deleted {removed}, still on the tree {phantomLeft} (expected false)");
            // If the delete failed, the test build is removed directly so the library is not left
            // with test entries.
            if (!removed) BuildLibrary.Remove(index);
            twp.ClearPhantom();
        }
        BuildsWindow.Hide();

        // t1953: the Tree power slider snaps to its step, and the World admin page
        // resets its section without touching permadeath.
        {
            yield return W(ArenaBumpsMax);
            var mult = Plugin.TreePower;
            var range = mult?.Description.AcceptableValues as AcceptableValueRange<float>;
            Check(range != null, $"t1953 Tree power setting bound: {range != null}");
            if (range != null)
            {
                var step = SettingsWindow.StepOf(range.MinValue, range.MaxValue);
                var values = new HashSet<float>();
                // Samples 177 slider positions, 0 to 176 px, across the setting's range and
                // collects each snapped value.
                for (var px = 0; px <= 176; px++)
                    values.Add(SettingsWindow.Snap(Mathf.Lerp(range.MinValue, range.MaxValue, px / 176f), range.MinValue, range.MaxValue));
                // A value counts as on the step when v / step is within 0.001 of a whole number.
                var onStep = values.All(v => Mathf.Abs(v / step - Mathf.Round(v / step)) < 0.001f);
                Check(values.Contains(1f) && values.Contains(0.95f) && values.Contains(1.05f) && onStep, $"t1953 dragging Tree power over 176 px: step {step}, 1.00 {values.Contains(1f)}, 0.95 {values.Contains(0.95f)}, 1.05 {values.Contains(1.05f)}, all on the step {onStep}");

                // The current Tree power and experience values are saved so they can be restored
                // after the reset test.
                var oldPower = mult.Value;
                var xp = Plugin.XpMultiplier;
                var oldXp = xp.Value;
                if (SettingsWindow.Instance == null || !SettingsWindow.IsOpen) SettingsWindow.Toggle(TreeWindow.Instance.Root);
                yield return W(0.6f);
                var poff = SettingsWindow.Instance;
                var pageOpen = poff != null && poff.OpenPage("world-admin");
                var resets = poff != null ? poff.ResetCountForTest("world-admin") : -1;
                Check(pageOpen && resets > 0, $"t1953 World admin page opens and has reset actions: {pageOpen}, {resets}");
                // Permadeath's state is read before the reset so the check can show it was left as
                // it was.
                var permaty = Permadeath.Enabled != null && Permadeath.Enabled.Value;
                // Both settings are moved off their defaults so the section reset has something to
                // undo.
                DifficultyAdmin.Set(mult, 1.37f);
                DifficultyAdmin.Set(xp, 2.5f);
                yield return W(ArenaBumpsMax);
                var reset = poff != null && poff.ResetPageForTest("world-admin");
                yield return W(0.4f);
                Check(reset && Mathf.Approximately(mult.Value, (float)mult.DefaultValue) && Mathf.Approximately(xp.Value, (float)xp.DefaultValue), $"t1953 Reset this section: Tree power {mult.Value} (default {mult.DefaultValue}), experience {xp.Value} (default {xp.DefaultValue})");
                Check(Permadeath.Enabled == null || Permadeath.Enabled.Value == permaty, $"t1953 reset leaves permadeath as it was: {permaty}");
                // Restores the values saved before the test, whatever the reset did to them.
                DifficultyAdmin.Set(mult, oldPower);
                DifficultyAdmin.Set(xp, oldXp);
                SettingsWindow.Hide();
            }
        }

        // Closes the tree window only if this step opened it and it is still open.
        if (opened && TreeWindow.IsOpen) twp.Toggle();
        Line($"  tree1029: {(bad == 0 ? "OK" : $"{bad} problem(s)")}");
        Line("  errors: " + ErrStop());
    }
}
