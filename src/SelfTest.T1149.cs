/*
 * Runs in-game checks one numbered step at a time and writes a line per result. Each step opens
 * error capture with ErrStart and reports its count with ErrStop, and adds a failure to a local
 * count that ends in a summary line. Steps that change shared game state restore it in a finally
 * block, so a failed step leaves the next one a clean player: the craft tree choices, the
 * difficulty switch, the tunable edits and the charge state. Coroutine steps yield between actions
 * so that the UI, the server settings and the status effects can settle before the code reads
 * them.
 */
using System.Collections;
using System.Collections.Generic;
using Jotunn.Extensions;
using Jotunn.Managers;
using PassiveTree.UI;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.UI;
namespace PassiveTree {
public static partial class SelfTest {
    // 25.5.2 (t1149): an arena run can pass while a translation never made it into the build (025gt).
    // Walk every translator string of this change and count the keys that resolved to nothing.
    static IEnumerator T1149Step(Player p) {
        ErrStart();
        var bad = 0;
        // Builds a readable list for the failure message, one "key=shown" entry per path, marking
        // any path whose name key does not resolve.
        var paths = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(TreePaths.All, d => d.Key + "=" + d.Shown + (L.TryId("path." + d.Key + ".name", out _) ? "" : " (no key)")));
        // A path passes only when all three of its keys (.name, .attr and .of) resolve; a single
        // missing one fails the whole check.
        Check("path picker names by key", System.Linq.Enumerable.All(TreePaths.All, d => L.TryId("path." + d.Key + ".name", out _) && L.TryId("path." + d.Key + ".attr", out _) && L.TryId("path." + d.Key + ".of", out _)), string.Join(", ", paths) + " (expected every path with .name/.attr/.of keys)", ref bad);
        Check("craft sector entry text", L.TryId("craft.forge_in.extra", out _), $"key @craft.forge_in.extra shipped {L.TryId("craft.forge_in.extra", out _)}, text '{L.Id("craft.forge_in.extra", "Entry of the sector. One start per sector.")}' (expected the key in template.txt; the window asks it by this key)", ref bad);
        var reelMod = new Mod(Stat.WorkSpeedPct, 0.1f, false) { Overs = new[] { Subject.Fish }, Form = Form.Inc };
        var reelLine = StatText.DescribeMod(reelMod);
        // With a value of 0.1 and Form.Inc, the expected text is "10% increased reeling speed", so
        // the check looks for the noun phrase only.
        Check("reeling speed line", reelLine != null && reelLine.Contains("reeling speed"), $"'{reelLine}' (expected '10% increased reeling speed')", ref bad);
        var melee = new Mod(Stat.DamagePct, 0.15f, false) { Overs = new[] { Subject.Melee }, Form = Form.Inc };
        var noun = StatText.DescribeMod(melee);
        // TestOverride returns the earlier pattern, which is kept so it can be put back after the
        // swapped text has been captured.
        var swapped = L.TestOverride("ui.stats.adj-noun", "{1} {0}");
        var nounSwapped = StatText.DescribeMod(melee);
        var reelSwapped = StatText.DescribeMod(reelMod);
        // The pattern is restored before any Check runs, so a failing check cannot leave the
        // swapped word order in place for the rest of the session.
        L.TestOverride("ui.stats.adj-noun", swapped);
        var nounBack = StatText.DescribeMod(melee);
        // Tags are stripped before matching, because the described line may carry markup around
        // the words. The last condition proves the override was fully undone: the text after
        // restoring must match the first text exactly.
        Check("adjective + noun order key", StripTags(noun).Contains("melee damage") && StripTags(nounSwapped).Contains("damage melee") && nounBack == noun, $"'{noun}' -> with '{{1}} {{0}}' '{nounSwapped}', reeling '{reelSwapped}' -> restored '{nounBack}' (expected 'melee damage', then 'damage melee', then back)", ref bad);
        Line("  t1149 translator strings: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
        yield break;
    }
}
}
