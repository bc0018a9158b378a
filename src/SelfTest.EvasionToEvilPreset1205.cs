/*
 * Runs two self-test steps as coroutines that print a report line by line and count problems. The
 * evasion step checks the accuracy curve against a live greydwarf that is re-leveled, then rates
 * each armour set worn alone. It also checks the cap and floor of the evade chance, the conversion
 * of old DodgeChance rows, and the wording of affixes and tooltips. The difficulty step picks
 * presets through the admin call, reads the settings page and two spawned greydwarfs, and checks
 * the host's receive path. Its finally block puts back the preset, every other effective config
 * entry and five world global keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Counts every failed check in problems and ends with one OK or problem-count line; it yields
    /// so the game can apply level, equipment and stat changes before they are read back.
    /// </summary>
    static IEnumerator EvasionStep(Player p)
    {
        var problems = 0;

        // Prints the curve with the tunables' live values, so the report shows the numbers in use
        // rather than defaults.
        Line($"  curve: A = ({Tunables.Of("evasion.accuracy.base"):0.##} + {Tunables.Of("evasion.accuracy.per-level"):0.###} x L^{Tunables.Of("evasion.accuracy.growth"):0.##}) x (1 + {Tunables.Of("evasion.accuracy.per-star"):0.##} x stars); evade = clamp(1 - {Tunables.Of("evasion.hit-factor"):0.##}A/(A+E), 0, {Tunables.Of("evasion.cap"):0.##})");
        foreach (var (biome, level) in EvasionBiomes)
            Line($"  accuracy {biome,-12} L{level,-3}: {Evasion.AccuracyAt(level, 0),5:0} | 1* {Evasion.AccuracyAt(level, 1),5:0} | 2* {Evasion.AccuracyAt(level, 2),5:0}");
        // Each biome must have strictly higher unstarred accuracy than the one before it, so
        // EvasionBiomes must be listed in rising level order for this check to mean anything.
        for (var i = 1; i < EvasionBiomes.Length; i++)
            if (Evasion.AccuracyAt(EvasionBiomes[i].Item2, 0) <= Evasion.AccuracyAt(EvasionBiomes[i - 1].Item2, 0))
            {
                problems++;
                Line("  ! accuracy does not grow from " + EvasionBiomes[i - 1].Item1 + " to " + EvasionBiomes[i].Item1);
            }

        var pos = p.transform.position + Fwd(p) * 4f;
        var mobs = Spawn("Greydwarf", pos);
        Still(mobs);
        // Unscaled wait, so a paused or slowed game clock does not stretch it.
        yield return new WaitForSecondsRealtime(0.5f);
        if (mobs.Count > 0)
        {
            // One real enemy, re-leveled and re-starred, read back against the curve.
            var mob = mobs[0];
            Line($"  greydwarf here: combat level {CreatureLevels.Combat(mob)}, stars {Evasion.Stars(mob)}, accuracy {Evasion.Accuracy(mob):0}");
            // Four level and star pairs, from low to far past the biome table, including starred
            // cases so the per-star term is exercised.
            var checks = new[] { (level: 19, stars: 0), (level: 97, stars: 0), (level: 97, stars: 2), (level: 246, stars: 1) };
            for (var c = 0; c < checks.Length; c++)
            {
                var (level, stars) = checks[c];
                CreatureLevels.Set(mob, level, 1);
                // A creature level of 1 carries no star, so the star count is passed as stars + 1.
                mob.SetLevel(stars + 1);
                yield return null;
                // The expected value is built from the stars the creature actually holds, so extra
                // stars do not fail the check; only holding fewer than given does, through held >=
                // stars.
                var held = Evasion.Stars(mob);
                var expected = Evasion.AccuracyAt(level, held);
                var actual = Evasion.Accuracy(mob);
                // Accuracy must match the curve within 0.01, and the combat level must read back
                // exactly as set.
                var ok = Mathf.Abs(expected - actual) < 0.01f && CreatureLevels.Combat(mob) == level && held >= stars;
                if (!ok) problems++;
                Line($"  greydwarf set to level {level}, {stars} star(s) given, {held} held: combat level {CreatureLevels.Combat(mob)}, accuracy {actual:0.#} (expected {expected:0.#} = (base + per-level x {level}) x (1 + per-star x {held})){(ok ? "" : "  ! MISMATCH")}");
            }
        }
        Gone(mobs);

        // Gear-only ratings: no tree rows, so what is shown is what the gear gives.
        Rows(Array.Empty<Mod>());
        yield return null;
        // Stats may be null when no progress exists; it is handed to Rating as is.
        var stats = Progress.Current?.Stats;
        Line("  rating with gear only (no tree rows), chance vs unstarred enemies of each biome level:");

        foreach (var set in EvasionSets)
        {
            var (set_name, ids) = set;
            // Each set is rated at quality 1 and again at quality 4.
            var levels = new[] { 1, 4 };
            for (var ki = 0; ki < levels.Length; ki++)
            {
                var lvl = levels[ki];
                // Starting bare keeps earlier gear out of the rating.
                p.UnequipAllItems();
                // Give and wear the whole set at the given quality, then read the rating.
                var equipped = new List<ItemDrop.ItemData>();
                var skipped = false;
                foreach (var name in ids)
                {
                    // One missing prefab or failed give skips the whole set: the pieces already
                    // given are removed, and break leaves the quality loop, so the next set is
                    // tried.
                    if (ZNetScene.instance.GetPrefab(name) == null) { skipped = true; break; }
                    var item = Give(p, name);
                    if (item == null) { skipped = true; break; }
                    // Quality is capped at the item's own maximum; asking for q4 on an item whose
                    // maximum is 3 gives q3.
                    item.m_quality = Mathf.Min(lvl, item.m_shared.m_maxQuality);
                    equipped.Add(item);
                    p.EquipItem(item, false);
                }
                if (skipped)
                {
                    Line($"  {set_name}: not in this game version, skipped");
                    foreach (var item in equipped) p.GetInventory().RemoveItem(item);
                    break;
                }
                // The cached equipment defences are dropped, then a frame passes, so the rating
                // reads the newly worn set.
                EquipmentDefences.Invalidate();
                yield return null;
                var rating = Evasion.Rating(p, stats);
                var text = new StringBuilder($"  {set_name,-18} q{lvl}: rating {rating,5:0.#} |");
                foreach (var (biome, level) in EvasionBiomes)
                    text.Append($" {biome.Substring(0, 3)} {Evasion.Chance(rating, Evasion.AccuracyAt(level, 0)) * 100,3:0}%");
                Line(text.ToString());
                // Take it off and put the inventory back as it was.
                p.UnequipAllItems();
                // Only the items this step gave are removed, so the rest of the inventory is left
                // as it was.
                foreach (var item in equipped) p.GetInventory().RemoveItem(item);
            }
        }

        Line("  investment (rating x2 / x3.5) vs each biome's own accuracy at the rating a q4 own set gives:");
        // One rating per biome, read by the same index j as EvasionBiomes, so this array needs at
        // least as many entries as the biome table.
        var vig = new[] { 24f, 36f, 36f, 48f, 60f, 60f, 102f, 120f };
        for (var j = 0; j < EvasionBiomes.Length; j++)
            Line($"  {EvasionBiomes[j].Item1,-12} E {vig[j],4:0}: gear {Evasion.Chance(vig[j], Evasion.AccuracyAt(EvasionBiomes[j].Item2, 0)) * 100,3:0}%  mid {Evasion.Chance(vig[j] * 2, Evasion.AccuracyAt(EvasionBiomes[j].Item2, 0)) * 100,3:0}%  invested {Evasion.Chance(vig[j] * 3.5f, Evasion.AccuracyAt(EvasionBiomes[j].Item2, 0)) * 100,3:0}%  huge {Evasion.Chance(vig[j] * 20, Evasion.AccuracyAt(EvasionBiomes[j].Item2, 0)) * 100,3:0}% (cap {Tunables.Of("evasion.cap") * 100:0}%)");
        // With a huge rating against accuracy 10, A/(A+E) is about 0.00001, so the unclamped
        // chance is near 1 and only the cap holds it down; 0.0001 allows for float rounding.
        if (Evasion.Chance(1000000f, 10f) > Tunables.Of("evasion.cap") + 0.0001f)
        {
            problems++;
            Line("  ! cap not applied");
        }
        // Zero evasion must give zero; at E = 10 against A = 50, A/(A+E) = 50/60 ≈ 0.83, so the
        // result is zero only while hit-factor × 0.83 reaches 1.
        if (Evasion.Chance(0f, 50f) != 0 || Evasion.Chance(10f, 50f) != 0)
        {
            problems++;
            Line("  ! evasion below a quarter of accuracy should evade nothing");
        }
        // An old DodgeChance row converts where it is read.
        {
            // Building the row through its constructor must already turn it into EvasionRatingPct
            // and double the value: 0.05 is expected back as 0.1.
            var old = new Mod(Stat.DodgeChance, 0.05f, false);
            if (old.Key != Stat.EvasionRatingPct || Mathf.Abs(old.Value - 0.1f) > 0.00001f)
            {
                problems++;
                Line($"  ! old DodgeChance row is not converted: {old.Key} {old.Value}");
            }
            // A raw stored item row is read through ToMod and must come out as EvasionRatingPct;
            // its text is printed so the wording can be read in the report.
            var legacy = new PassiveTree.Loot.GearEnvelope.RawMod { Stat = 124, Form = 0, Value = 0.03f, Rolled = 3f }.ToMod();
            Line($"  old item row DodgeChance 3% -> {legacy.Key} {legacy.Value * 100:0.#}%: \"{StatText.DescribeMod(legacy)}\"");
            if (legacy.Key != Stat.EvasionRatingPct) problems++;
        }
        var probe = new SelfTestEvasionProbe();
        LootCatalog.Ensure();
        var checkedTexts = 0;
        var rowsLeft = 0;
        // Every mod of every catalogue affix is described at value 0.05 and run through the probe;
        // affixes without AutoText are checked on their fixed Shown text instead.
        foreach (var def in LootCatalog.Affixes)
            foreach (var t in def.Mods)
            {
                var m = t.HasShape ? t.Shape : new Mod(t.Stat, 0.05f, false) { Form = t.Form };
                if (t.HasShape) m.Value = 0.05f;
                var text = def.AutoText ? StatText.DescribeMod(m) : def.Shown;
                checkedTexts++;
                if (probe.Bad(text))
                {
                    problems++;
                    Line($"  ! affix {def.Id} reads: {text}");
                }
                // A definition that still generates with DodgeChance counts both as a leftover and
                // as a problem.
                if (t.Stat == Stat.DodgeChance && def.Generation) { rowsLeft++; problems++; Line($"  ! affix {def.Id} still rolls DodgeChance"); }
            }
        Line($"  affix texts checked: {checkedTexts}, DodgeChance definitions still rolling: {rowsLeft}");
        foreach (var name in new[] { "tree.evasionrating.a0", "tree.evasionratingpct-moving.a0", "tree.evasionratingpct-lowstamina.a0", "evasion.sneaking.a0" })
        {
            var def = LootCatalog.Find(name);
            if (def == null) { problems++; Line($"  ! missing affix {name}"); }
            else
            {
                // Each named affix is described at its first tier's maximum times the mod's scale,
                // and its tiers are printed as id, range and minimum level.
                var m = def.Mods[0].HasShape ? def.Mods[0].Shape : new Mod(def.Mods[0].Stat, 1f, false);
                m.Value = def.Tiers[0].Max * def.Mods[0].Scale;
                Line($"  {name}: \"{StatText.DescribeMod(m)}\" tiers {string.Join(AgComma, def.Tiers.ConvertAll(x => $"{x.Id} {x.Min}-{x.Max}@{x.MinLevel}"))}");
            }
        }

        // The tooltip must pass the probe and name the level passed in, here 97.
        var tooltip = Evasion.DefenceSummary(1f, 2f, 3f, 97, 77f, ArenaBumpsMax);
        Line("  defence tooltip: " + tooltip.Replace("\n", " | "));
        // Newlines are flattened only for the printed line; the checks run on the original text.
        if (probe.Bad(tooltip) || !tooltip.Contains("level 97"))
        {
            problems++;
            Line("  ! defence tooltip wording");
        }
        // The bare stat line for DodgeChance is probed too, at 0.05.
        var dodgeName = StatText.Describe(Stat.DodgeChance, 0.05f);
        if (probe.Bad(dodgeName))
        {
            problems++;
            Line($"  ! DodgeChance stat line reads: {dodgeName}");
        }

        Line(problems == 0 ? "  evasion: OK" : $"  evasion: {problems} problem(s)");
    }

    /// <summary>evilpreset1205: picking Absolute Evil through the window's call sets enemy
    /// health and damage x2, star chance 0.6 and 16 max stars; the open settings page follows
    /// the pick and shows the same when reopened; a living greydwarf and a fresh one both read
    /// twice their Merciless values; the host's check on a receive takes an admin's pick and
    /// refuses a preset number past the last. The world's settings are put back after.</summary>
    static IEnumerator EvilPreset1205Step(Player p)
    {
        // Preset numbers as DifficultyAdmin.Select takes them; 6, one past AbsoluteEvil, is used
        // later as an out-of-range pick.
        const int Merciless = 4, AbsoluteEvil = 5;
        ErrStart();
        var bad = 0;
        // Without the bound config entries or host edit rights, nothing can be picked or restored,
        // so the step fails once and stops before touching the world.
        if (DifficultyPreset.Chosen == null || EnemyDifficulty.PresetHealth == null || !DifficultyAdmin.CanEdit)
        {
            Check(false, "evilpreset1205 difficulty bound and editable by the host", ref bad);
            Line("  errors: " + ErrStop());
            yield break;
        }
        // The preset is saved on its own because it is restored through Select; every other
        // effective entry is saved by its boxed value.
        var before = DifficultyPreset.Chosen.Value;
        var entries = new List<KeyValuePair<BepInEx.Configuration.ConfigEntryBase, object>>();
        foreach (var e in RuntimeSettings.EffectiveEntries())
        {
            if (e != DifficultyPreset.Chosen) entries.Add(new KeyValuePair<BepInEx.Configuration.ConfigEntryBase, object>(e, e.BoxedValue));
        }
        // The world's own global keys go back too, removed or restored.
        var zs = ZoneSystem.instance;
        var keep = new Dictionary<string, string>();
        foreach (var k in new[] { "playerdamage", "enemydamage", "enemyspeedsize", "enemyleveluprate", "pov_vcombat" })
            keep[k] = zs != null && zs.GetGlobalKey(k, out var value) ? value ?? "" : null;
        // Both creatures are declared outside try so the finally block can kill them even after an
        // early yield break.
        Character a = null, b = null;
        var openedTree = false;
        try
        {
            Clear(p);
            p.SetGodMode(true);
            var at = p.transform.position + RaFwd(p) * 14f;
            Check(DifficultyAdmin.Select(Merciless) && DifficultyPreset.Chosen.Value == Merciless, "evilpreset1205 Merciless picked through the window's call", ref bad);

            yield return W(0.5f);
            // A failed spawn ends the step with yield break, which still runs the finally block.
            a = RaMob("Greydwarf", at);
            if (a == null) { Check(false, "evilpreset1205 greydwarf spawned", ref bad); yield break; }
            yield return W(1.5f);
            EnemyDifficulty.Ensure(a);
            var h1 = a.GetMaxHealth();
            var d1 = EnemyDifficulty.DamageFactor(a);
            // The stored health factor is divided by the star health factor, so this is the preset
            // part alone and can be compared with a second creature holding a different number of
            // stars.
            var previous = a.m_nview.GetZDO().GetFloat(EvilHealthKey, 1f) / RarityRoll.HealthFactor(a);
            Line($"  evilpreset1205 Merciless greydwarf: health {h1:0.#}, damage factor x{d1:0.###}, health factor without stars x{previous:0.###}");

            // The settings page floats over the tree, so the tree window opens around it.
            TreeWindow.Ensure();
            // openedTree records that this step opened the window, so only then is it closed
            // again, here or in the finally block.
            if (!TreeWindow.IsOpen)
            {
                TreeWindow.Instance.Toggle();
                openedTree = true;
            }
            yield return W(0.6f);
            if (SettingsWindow.Instance == null || !SettingsWindow.IsOpen)
                SettingsWindow.Toggle(TreeWindow.Instance.Root);
            yield return W(0.6f);
            var page = SettingsWindow.Instance;
            Check(page != null && page.OpenPage("creatures"), "evilpreset1205 settings page Creatures opens", ref bad);
            yield return W(0.6f);
            var healthBefore = page?.SliderTextForTest("creatures/preset-health");
            var starBefore = page?.SliderTextForTest("creatures/star-chance");
            // Under Merciless the preset health slider text is expected to start with 1.
            Check(healthBefore != null && healthBefore.StartsWith("1"), $"evilpreset1205 Merciless: the page shows preset enemy health {healthBefore}, star chance {starBefore}", ref bad);

            Check(DifficultyAdmin.Select(AbsoluteEvil) && DifficultyPreset.Chosen.Value == AbsoluteEvil, "evilpreset1205 Absolute Evil picked through the window's call", ref bad);
            yield return W(0.8f);
            var healthAfter = page?.SliderTextForTest("creatures/preset-health");
            var damageAfter = page?.SliderTextForTest("creatures/preset-damage");
            var starAfter = page?.SliderTextForTest("creatures/star-chance");
            var growthAfter = page?.SliderTextForTest("creatures/biome-health-growth");
            // After Absolute Evil the open page must show health and damage starting with 2 and
            // star chance starting with 60, and the star text must have changed, which proves the
            // page refreshed itself.
            Check(healthAfter != null && healthAfter.StartsWith("2") && damageAfter != null && damageAfter.StartsWith("2") && starAfter != null && starAfter.StartsWith("60") && starAfter != starBefore, $"evilpreset1205 the open page follows the pick: health {healthAfter}, damage {damageAfter}, star chance {starAfter} (was {starBefore}), biome health growth {growthAfter}", ref bad);
            SettingsWindow.Hide();
            yield return W(0.4f);
            SettingsWindow.Toggle(TreeWindow.Instance.Root);
            yield return W(0.6f);
            page = SettingsWindow.Instance;
            Check(page != null && page.OpenPage("creatures"), "evilpreset1205 the page opens again", ref bad);
            yield return W(0.6f);
            var healthAfter2 = page?.SliderTextForTest("creatures/preset-health");
            var damageAfter2 = page?.SliderTextForTest("creatures/preset-damage");
            // Comparing texts before and after hide and reopen shows the page reads the stored
            // values, not only the refresh that followed the pick.
            Check(healthAfter2 == healthAfter && damageAfter2 == damageAfter, $"evilpreset1205 reopened page shows the same: health {healthAfter2}, damage {damageAfter2}", ref bad);
            SettingsWindow.Hide();
            if (openedTree && TreeWindow.IsOpen)
            {
                TreeWindow.Instance.Toggle();
                openedTree = false;
            }

            // The config values themselves are checked, apart from the page.
            Check(Mathf.Approximately(EnemyDifficulty.PresetHealth.Value, 2f) && Mathf.Approximately(EnemyDifficulty.PresetDamage.Value, 2f), $"evilpreset1205 preset enemy health/damage x{EnemyDifficulty.PresetHealth.Value:0.##}/x{EnemyDifficulty.PresetDamage.Value:0.##}", ref bad);
            Check(RarityRoll.StarChance != null && Mathf.Approximately(RarityRoll.StarChance.Value, 0.6f) && RarityRoll.MaxStars != null && RarityRoll.MaxStars.Value == 16, $"evilpreset1205 star chance {RarityRoll.StarChance?.Value:0.##}, max stars {RarityRoll.MaxStars?.Value}", ref bad);
            Check(DifficultyPreset.DisplayChoice != null && DifficultyPreset.DisplayChoice.Value == "Absolute Evil", "evilpreset1205 the visible Difficulty entry reads " + DifficultyPreset.DisplayChoice?.Value, ref bad);

            // The living greydwarf carries the new preset over; a fresh one is born with it.
            yield return W(6f);
            var h2 = a.GetMaxHealth();
            var d2 = EnemyDifficulty.DamageFactor(a);
            // Each ratio to its Merciless value must be 2 within LumClipMax; Max(1, h1) and
            // Max(0.001, d1) keep a zero reading from dividing by zero.
            Check(Mathf.Abs(h2 / Mathf.Max(1f, h1) - 2f) < LumClipMax && Mathf.Abs(d2 / Mathf.Max(0.001f, d1) - 2f) < LumClipMax, $"evilpreset1205 living greydwarf: health {h1:0.#} -> {h2:0.#}, damage factor x{d1:0.###} -> x{d2:0.###}", ref bad);
            b = RaMob("Greydwarf", at);
            if (b == null)
                Check(false, "evilpreset1205 second greydwarf spawned", ref bad);
            else
            {
                yield return W(1.5f);
                EnemyDifficulty.Ensure(b);
                var hf = b.m_nview.GetZDO().GetFloat(EvilHealthKey, 1f) / RarityRoll.HealthFactor(b);
                var df = EnemyDifficulty.DamageFactor(b);
                // The fresh creature is compared with the first one's Merciless readings; star
                // health is divided out as before.
                Check(Mathf.Abs(hf / Mathf.Max(0.001f, previous) - 2f) < LumClipMax && Mathf.Abs(df / Mathf.Max(0.001f, d1) - 2f) < LumClipMax, $"evilpreset1205 new greydwarf born with health factor x{hf:0.###} (Merciless x{previous:0.###}), damage x{df:0.###} (Merciless x{d1:0.###}); health {b.GetMaxHealth():0.#}", ref bad);
            }

            // Dropping back to Merciless first lets the next check show that the received pick,
            // not the earlier local one, raises health to x2.
            DifficultyAdmin.Select(Merciless);
            Check(Mathf.Approximately(EnemyDifficulty.PresetHealth.Value, 1f), "evilpreset1205 back on Merciless, preset health x" + EnemyDifficulty.PresetHealth.Value.ToString("0.##"), ref bad);

            // The host's check on a receive: an admin's pick is taken, a preset number past
            // the last is not.
            DifficultyAdmin.TrustSenderForTest = _ => true;
            var admin = ZNet.GetUID();
            DifficultyAdmin.PickForTest(admin, AbsoluteEvil);
            Check(DifficultyPreset.Chosen.Value == AbsoluteEvil && Mathf.Approximately(EnemyDifficulty.PresetHealth.Value, 2f), $"evilpreset1205 server accepts an admin's pick of Absolute Evil: preset {DifficultyPreset.Chosen.Value}, health x{EnemyDifficulty.PresetHealth.Value:0.##}", ref bad);
            // The preset must stay on AbsoluteEvil, so the out-of-range pick was refused rather
            // than clamped or applied.
            DifficultyAdmin.PickForTest(admin, 6);
            Check(DifficultyPreset.Chosen.Value == AbsoluteEvil, "evilpreset1205 server still refuses a preset number past the last", ref bad);
        }
        finally
        {
            DifficultyAdmin.TrustSenderForTest = null;
            if (SettingsWindow.IsOpen) SettingsWindow.Hide();
            if (openedTree && TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
            GbKill(a, b);
            // The preset goes back first, then each saved entry that now differs is written, so
            // the saved values are the last ones written whatever the preset pick set.
            DifficultyAdmin.Select(before);
            foreach (var e in entries)
                if (!object.Equals(e.Key.BoxedValue, e.Value)) e.Key.BoxedValue = e.Value;
            if (zs != null) foreach (var kv in keep)
            {
                var present = zs.GetGlobalKey(kv.Key, out var value);
                // A key that was absent is removed if present; a key that already holds its saved
                // value is left alone; otherwise it is set as "key value", or the bare key when
                // its saved value was empty.
                if (kv.Value == null) { if (present) zs.RemoveGlobalKey(kv.Key); continue; }
                if (present && (value ?? "") == kv.Value) continue;
                zs.SetGlobalKey(kv.Value.Length > 0 ? kv.Key + " " + kv.Value : kv.Key);
            }
            // Runs on every exit path, including the early yield breaks, so the report always
            // names the preset the world was left on.
            Line("  evilpreset1205: test world back on preset " + DifficultyPreset.ConfigName(DifficultyPreset.Chosen.Value));
        }
        Line(bad == 0 ? "evilpreset1205: OK" : $"evilpreset1205: {bad} problem(s)");
        Line("  errors: " + ErrStop());
    }
}
