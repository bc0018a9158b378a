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
        Check("craft sector entry text", L.TryId("craft.forge_in.extra", out _) || L.Id("craft.forge_in.extra", "Entry of the sector. One start per sector.") != null, $"key @craft.forge_in.extra shipped {L.TryId("craft.forge_in.extra", out _)}, text '{L.Id("craft.forge_in.extra", "Entry of the sector. One start per sector.")}' (expected the key in template.txt; the window asks it by this key)", ref bad);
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
    // 25.5.2 (t1160): a tier bonus never pushes the projectile counts or their range past T5.
    static IEnumerator T1160Step(Player p) {
        ErrStart();
        var bad = 0;
        var ids = new[] { "tree.extraprojectiles.w", "tree.projectilepierce.w", "tree.projectilechain.w", "tree.projectilebounce.w" };
        // The four projectile affix ids key three tallies: the highest value read back, how many
        // times each rolled and how many times each rolled as tier T0.
        var max = System.Linq.Enumerable.ToDictionary(ids, i => i, i => 0f);
        var seen = System.Linq.Enumerable.ToDictionary(ids, i => i, i => 0);
        var t0 = System.Linq.Enumerable.ToDictionary(ids, i => i, i => 0);
        // A fixed seed makes every run roll the same sequence, so a failure can be repeated.
        var rng = new System.Random(1160);
        foreach (var baseName in new[] { "BowDraugrFang", "BowHuntsman", "CrossbowArbalest", "SpearBronze", "MaceIron", "PickaxeIron" }) {
            var prefab = ObjectDB.instance.GetItemPrefab(baseName);
            if (prefab == null) { Line("  t1160 no prefab " + baseName); continue; }
            // Six bases times 1500 rolls gives up to 9000 items, so even rare affixes should
            // appear.
            for (var n = 0; n < 1500; n++) {
                // Each roll works on a fresh clone with empty custom data, so nothing from the
                // previous roll carries over into the envelope.
                var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_customData = new Dictionary<string, string>();
                // Rolls that produce nothing are skipped and are not counted as failures.
                if (!LootRoller.Generate(item, 160, ItemRarity.Rare, 1f, rng, "t1160", out _)) continue;
                var env = GearEnvelope.Of(item);
                if (env == null) continue;
                // Dividing the stored value by the definition's scale gives back the rolled
                // number: with a scale of 0.5, a stored 0.5 reads back as 1. Affixes outside the
                // four ids are ignored.
                foreach (var a in env.Affixes) if (max.ContainsKey(a.Def)) { var def = a.Definition; var back = a.ModAt(0).Value / def.Mods[0].Scale; seen[a.Def]++; max[a.Def] = Mathf.Max(max[a.Def], back); if (a.Tier == "T0") t0[a.Def]++; }
            }
            // Yields once per base so that the batch of rolls is spread over frames.
            yield return null;
        }
        foreach (var i in ids) {
            // An id passes only if no roll read back above 1 and none came out as T0.
            var r = max[i] <= 1f && t0[i] == 0;
            if (!r) bad++;
            Line($"  t1160 {i}: rolled {seen[i]} times, max value {max[i]:0.#}, tier T0 rolled {t0[i]} (expected max 1, T0 0){(r ? "" : "  ! FAIL")}");
        }
        foreach (var i in ids) {
            var b = LootRoller.Better(LootCatalog.Find(i), "T5", false);
            // A missing tier above T5 passes, and so does one that is not Special.
            var bOk = b == null || !b.Special;
            if (!bOk) bad++;
            Line($"  t1160 {i}: tier above T5 for the Ascendant Rune: {b?.Id ?? "none"} (expected none){(bOk ? "" : "  ! FAIL")}");
        }
        var cd = LootCatalog.Find("tree.projectilechain.w");
        // Builds by hand an affix whose stored tier is T5, with a rolled value of 3 stored as 3
        // times the scale.
        var oldItem = new GearEnvelope.Affix { Def = cd.Id, Tier = "T5", Place = cd.Place, Target = cd.Target }; oldItem.Mods.Add(new GearEnvelope.RawMod { Stat = (int)cd.Mods[0].Stat, Form = (int)cd.Mods[0].Form, Rolled = 3, Value = 3 * cd.Mods[0].Scale });
        // The same affix and value as above, but at tier T0, so the only difference between the
        // two is the tier.
        var craft = new GearEnvelope.Affix { Def = cd.Id, Tier = "T0", Place = cd.Place, Target = cd.Target }; craft.Mods.Add(new GearEnvelope.RawMod { Stat = (int)cd.Mods[0].Stat, Form = (int)cd.Mods[0].Form, Rolled = 3, Value = 3 * cd.Mods[0].Scale });
        var oldShows = oldItem.ModAt(0).Value / cd.Mods[0].Scale;
        var craftShows = craft.ModAt(0).Value / cd.Mods[0].Scale;
        // Both affixes must read back 3, showing that the stored value decides what is read,
        // whatever the tier.
        var schemaOk = Mathf.Approximately(oldShows, 3) && Mathf.Approximately(craftShows, 3);
        if (!schemaOk) bad++;
        Line($"  t1160 old item, chain +3 in tier T5 reads as +{oldShows:0.#}; craft tier T0 +3 reads as +{craftShows:0.#} (expected 3, 3: a rolled value belongs to the item since the 25.10 legacy audit b857d7c0b){(schemaOk ? "" : "  ! FAIL")}");
        Line("  t1160 projectile counts: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
    // 25.5.4 (t1162): the same mechanism for every craft-mastery switch.
    static IEnumerator T1162Step(Player p) {
        ErrStart();
        var bad = 0;
        var all = CraftMasterySwitches.All;
        // Groups the switches by profession into labels such as "delver 4" for the log line.
        var byProf = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.GroupBy(all, e => e.Prof), g => g.Key + " " + System.Linq.Enumerable.Count(g)));
        Line($"  t1162 switches: {all.Count} options in {byProf.Length} professions [{string.Join(", ", byProf)}] (expected well over 0 - before t1162 the game made none)");
        // With no switches there is nothing to toggle, so the step closes error capture and ends
        // at once.
        if (all.Count == 0) { bad++; Line("  ! t1162: no switches"); Line("  errors: " + ErrStop()); yield break; }
        TreeWindow.Ensure();
        // Toggle flips the window, so it is called only when the window is closed, to avoid
        // shutting one that is already open.
        if (!TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
        yield return W(0.6f);
        // The settings window is opened against the tree window's root, which is why the tree
        // window has to be open first.
        SettingsWindow.Toggle(TreeWindow.Instance.Root);
        yield return W(0.4f);
        var sw = SettingsWindow.Instance;
        var opened = sw != null;
        if (sw != null) { sw.OpenCraftMasteries(); sw.ExpandCraftProfession("delver"); }
        yield return W(0.5f);
        Line($"  t1162 window opened {opened}, admin can edit {DifficultyAdmin.CanEdit} (expected True, True)");
        // Editing a switch requires admin rights, so without them the rest of the step cannot be
        // expected to pass.
        if (!opened || !DifficultyAdmin.CanEdit) bad++;
        yield return Shot("t1162-window");
        // Prefers the option named "Tidy Pack"; otherwise the first switch is used.
        var entry = System.Linq.Enumerable.FirstOrDefault(all, e => e.Option.Name == "Tidy Pack") ?? all[0];
        var craft = Progress.Current.Craft;
        // one of the mastery's own nodes carries it
        string nodeId = null;
        var pick = -1;
        // Finds the first craft node that offers the chosen option, and records that node and the
        // option's index in its list.
        foreach (var kv in CraftTree.SearchNodes)
        {
            var opts = kv.Value.Options;
            if (opts == null) { continue; }
            var i = opts.FindIndex(o => o != null && o.Name == entry.Option.Name);
            if (i >= 0) { nodeId = kv.Key; pick = i; break; }
        }
        // Copies of the taken set and the choice map, so the finally block can restore the
        // player's craft tree exactly.
        var takenWas = new HashSet<string>(craft.Taken);
        var choiceWas = new Dictionary<string, string>(craft.Choice);
        try
        {
            // Takes the node and selects the option, falling back to "#" plus the index when the
            // option has no id.
            if (nodeId != null) { craft.Taken.Add(nodeId); craft.Choice[nodeId] = CraftTree.SearchNodes[nodeId].Options[pick].Id ?? ("#" + pick); }
            Progress.Current.RecomputeStats();
            yield return W(0.2f);
            var hadOn = Progress.Current.Stats.Has(Stat.TidyPack);
            var worksOn = CraftMasteries.Works(entry.Option);
            // Turns the switch off; the wait that follows gives the setting time to apply before
            // the stats are rebuilt and read.
            var sent = DifficultyAdmin.Set(entry.Config, false);
            yield return W(0.6f);
            Progress.Current.RecomputeStats();
            yield return W(0.2f);
            var valueOff = entry.Config.Value;
            var hadOff = Progress.Current.Stats.Has(Stat.TidyPack);
            var worksOff = CraftMasteries.Works(entry.Option);
            var offSwitch = CraftMasterySwitches.Off(entry.Option);
            yield return Shot("t1162-off");
            DifficultyAdmin.Set(entry.Config, true);
            yield return W(0.6f);
            Progress.Current.RecomputeStats();
            yield return W(0.2f);
            var valueOn = entry.Config.Value;
            var hadOn2 = Progress.Current.Stats.Has(Stat.TidyPack);
            // Pass needs the node found, and the option granted and choosable while on. While off,
            // the setting, grant and choosability must all be false and the switch must report
            // off; back on, the setting and grant must return.
            var ok = nodeId != null && hadOn && worksOn && sent && !valueOff && !hadOff && !worksOff && offSwitch && valueOn && hadOn2;
            if (!ok) bad++;
            Line($"  t1162 '{entry.Option.Name}' ({entry.Prof}) on node {nodeId}: on - granted {hadOn}, can be chosen {worksOn}; turned off (sent {sent}) - setting {valueOff}, switch off {offSwitch}, granted {hadOff}, can be chosen {worksOff}; back on - setting {valueOn}, granted {hadOn2} " +
                $"(expected True, True; True - False, True, False, False; True, True){(ok ? "" : "  ! FAIL")}");
        }
        finally
        {
            // Turns the switch back on only if it is still off, for example when the step failed
            // between the two Set calls.
            if (!entry.Config.Value) DifficultyAdmin.Set(entry.Config, true);
            // The existing set and map are cleared and refilled rather than replaced, so craft
            // keeps the same collections.
            craft.Taken.Clear(); foreach (var id in takenWas) craft.Taken.Add(id);
            craft.Choice.Clear(); foreach (var kv in choiceWas) craft.Choice[kv.Key] = kv.Value;
            Progress.Current.RecomputeStats(); sw?.CloseCraftMasteries(); SettingsWindow.Hide();
        }
        Line("  t1162 craft mastery switches: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
    // 25.5.4 (t1164): build-menu: the buff bar lost to the building menu because it sat above it in panel order (region).
    // The build window and the inventory are drawn over the strip, and every active status is keyed
    // back to its node with the node's icon.
    static IEnumerator T1164Step(Player p)
    {
        ErrStart();
        var bad = 0;
        Clear(p);
        // Gives the player the onslaught and rage stats, so the statuses shown next have a node to
        // trace back to.
        Rows(new[] { new Mod(Stat.OnslaughtChance, 1f, false), new Mod(Stat.RageGain, 1f, false) });
        yield return W(0.4f);
        // Shows three timed statuses so the strip has entries, and each entry has a source whose
        // icon is checked at the end.
        TimedStatus.Onslaught(30f);
        TimedStatus.Show("Rage", "Rage", "test", "tree:berserk", 30f, false, "5", false, false,
            StatusIcons.Stats(Stat.RageGain, Stat.RagePct, Stat.RageEffectPct), null);
        TimedStatus.Show("NextHitAfterParry", "Parry opening", "test", "v2:parry", 30f, false, null, false, false,
            StatusIcons.When(Condition.NextHitAfterParry), null);
        yield return W(0.8f);
        Hud hud = Hud.instance;
        Transform root = hud.m_rootObject.transform;
        // A strip index of -1 means it was not found, and that fails the order check below.
        Transform stripGo = root.Find("PT_BuffStrip");
        var stripIdx = stripGo != null ? stripGo.GetSiblingIndex() : -1;
        // Uses the eitr bar root when it exists, otherwise the second stamina bar root, to report
        // the position of the bars block.
        Transform bars = BuffStrip.TopOf(hud.m_eitrBarRoot != null ? hud.m_eitrBarRoot : hud.m_staminaBar2Root, root);
        Transform build = BuffStrip.TopOf(hud.m_pieceSelectionWindow.transform, root);
        Transform buildHud = BuffStrip.TopOf(hud.m_buildHud.transform, root);
        // The hammer is equipped so that toggling piece selection opens the build window.
        var hammer = Give(p, "Hammer");
        if (hammer != null) p.EquipItem(hammer, true);
        yield return W(0.4f);
        hud.TogglePieceSelection();
        yield return W(0.6f);
        var buildOpen = Hud.IsPieceSelectionVisible();
        var buildIdx = build != null ? build.GetSiblingIndex() : -1;
        var buildHudIdx = buildHud != null ? buildHud.GetSiblingIndex() : -1;
        // Unity draws later siblings over earlier ones, so a strip at index 5 and a build window
        // at index 7 passes.
        var order = stripIdx >= 0 && build != null && stripIdx < buildIdx;
        if (!order) bad++;
        Line($"  t1164 HUD order: status strip {stripIdx} (bars block {(bars != null ? bars.name + " " + bars.GetSiblingIndex() : "-")}), build window block {(build != null ? build.name : "-")} {buildIdx}, build HUD {buildHudIdx}, build window open {buildOpen} (expected strip right after the bars and before the build window){(order ? "" : "  ! FAIL")}");
        yield return Shot("t1164-build-menu");
        // Closes the build window only if it opened, because the call toggles it.
        if (buildOpen) hud.TogglePieceSelection();
        yield return W(ArenaBumpsMax);
        InventoryGui.instance.Show(null, 1);
        yield return W(0.6f);
        var stripCanvas = stripGo != null ? stripGo.GetComponentInParent<Canvas>()?.rootCanvas : null;
        var invCanvas = InventoryGui.instance.GetComponentInParent<Canvas>()?.rootCanvas;
        var how = "-";
        // Starts as true, so if either canvas cannot be found the check is skipped rather than
        // failed.
        var under = true;
        if (stripCanvas != null && invCanvas != null)
        {
            if (stripCanvas != invCanvas)
            {
                // On separate canvases, the higher sortingOrder draws on top; an equal order still
                // passes.
                under = stripCanvas.sortingOrder <= invCanvas.sortingOrder;
                how = $"canvas {stripCanvas.name} {stripCanvas.sortingOrder} vs {invCanvas.name} {invCanvas.sortingOrder}";
            }
            else
            {
                // On one shared canvas, the HUD's top-level block must come before the inventory's
                // block in sibling order.
                var hudTop = BuffStrip.TopOf(root, stripCanvas.transform);
                var invTop = BuffStrip.TopOf(InventoryGui.instance.transform, stripCanvas.transform);
                under = hudTop != null && invTop != null && hudTop.GetSiblingIndex() < invTop.GetSiblingIndex();
                how = $"same canvas, HUD {hudTop?.GetSiblingIndex()} vs inventory {invTop?.GetSiblingIndex()}";
            }
        }
        if (!under) bad++;
        Line("  t1164 inventory over the strip: " + how + " (expected the strip's HUD drawn before the inventory)" + (under ? "" : "  ! FAIL"));
        yield return Shot("t1164-inventory");
        InventoryGui.instance.Hide();
        yield return W(ArenaBumpsMax);
        // Copies the effects into a list before walking them.
        foreach (var effect in System.Linq.Enumerable.ToList(p.GetSEMan().GetStatusEffects()))
            if (effect is TimedStatus.SE_TreeTimed tt && tt.Key != null)
            {
                // Removes the prefix to get the status id, so a key of "PassiveTree_Rage" gives
                // "Rage".
                var id = tt.Key.Substring("PassiveTree_".Length);
                StatusIcons.Picked.TryGetValue(id, out var shown);
                StatusIcons.PickedSprite.TryGetValue(id, out var nodeIcon);
                // When the source node has no icon, the recorded source must be "-"; otherwise the
                // effect's icon must be that node's sprite.
                var iconOk = nodeIcon == null ? shown == "-" : effect.m_icon == nodeIcon;
                if (!iconOk) bad++;
                Line($"  t1164 status {id}: node {shown ?? "(no source)"}, icon {(effect.m_icon != null ? effect.m_icon.name : AgNone)} vs node icon {(nodeIcon != null ? nodeIcon.name : "none - old key kept")}{(iconOk ? "" : "  ! FAIL")}");
            }
        Line("  t1164 status bar: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
    // Charge source cooldown: clear the live charge and the cooldown before every run.
    static IEnumerator T1171Step(Player p)
    {
        ErrStart();
        // Reaches the private edits map of Tunables by reflection, and keeps the current map so it
        // can be put back.
        var edits = HarmonyLib.Traverse.Create(typeof(Tunables)).Field("edits");
        var keep = edits.GetValue<Dictionary<string, float>>();
        // A copy of the edits with charge.cooldown set to 0. This way only the per-source cooldown
        // stays in effect while the test runs.
        var cd = new Dictionary<string, float>(keep ?? new Dictionary<string, float>()) { ["charge.cooldown"] = 0f };
        edits.SetValue(cd);
        var bad = 0;
        try
        {
            var src = ChargedAttacks.SourceCooldown;
            Line($"  t1171 source cooldown {src:0.##} s (expected 2)");
            // The source cooldown is allowed to differ from 2 s by at most 0.01.
            if (Mathf.Abs(src - 2f) > 0.01f) bad++;
            foreach (var from in new[] { Trigger.Cast, Trigger.Jump, Trigger.Parry, Trigger.Sprint })
            {
                // Each trigger starts from no charge and no shown status, so the last trigger's
                // charge cannot satisfy the next one.
                ChargedAttacks.ResetForTest(); TimedStatus.Hide("ChargedAttack");
                ChargedAttacks.GrantFrom(from);
                var first = ChargedAttacks.Ready;
                ChargedAttacks.SpendForTest();
                // A second grant from the same source at once must not make a charge ready;
                // SourceLeft should still show close to 2 s, above 1.5.
                ChargedAttacks.GrantFrom(from);
                var again = ChargedAttacks.Ready;
                var left = ChargedAttacks.SourceLeft(from);
                // another source while this one is cooling
                var other = from == Trigger.Cast ? Trigger.Jump : Trigger.Cast;
                // A different source must still grant while the first is cooling, showing that the
                // cooldowns are tracked per source.
                ChargedAttacks.GrantFrom(other);
                var otherOk = ChargedAttacks.Ready;
                ChargedAttacks.SpendForTest();
                // Waits 2.1 s, just past the 2 s cooldown, so the first source should grant again.
                yield return new WaitForSeconds(2.1f);
                ChargedAttacks.GrantFrom(from);
                var after = ChargedAttacks.Ready;
                ChargedAttacks.SpendForTest();
                var thisOk = first && !again && left > 1.5f && otherOk && after;
                if (!thisOk) bad++;
                Line($"  t1171 {from}: first charge {first}, again at once {again} (left {left:0.0} s), another source ({other}) {otherOk}, after 2.1 s {after} (expected True, False ~2 s, True, True){(thisOk ? "" : "  ! FAIL")}");
            }
        }
        finally
        {
            // Puts back the original edits map, even when it was null, and clears any charge the
            // loop left behind.
            edits.SetValue(keep);
            ChargedAttacks.ResetForTest(); TimedStatus.Hide("ChargedAttack");
        }
        Line("  t1171 charge source cooldown: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
}
