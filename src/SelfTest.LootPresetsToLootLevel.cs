using BepInEx;
using BepInEx.Configuration;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using PassiveTree.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree {
/// Self-test harness. Walks the UI and grants resources; the screenshots are the evidence.
public static partial class SelfTest {
    /// The loot filter: the inventory bar buttons, the filter window and its
    /// rarity picker, then a corruption rune dropped on the ground.
    static IEnumerator LootPresets(Player p) {
        InventoryGui.instance.Show(null, 1);
        yield return new WaitForSecondsRealtime(1f);
        var info = InventoryGui.instance.m_info;
        foreach (Transform t in info)
            if (t.GetComponent<Selectable>() != null)
                Line("  bar: " + t.name + " x " + ((RectTransform)t).anchoredPosition.x.ToString("0") +
                    " scale " + t.localScale.x.ToString("0.##"));
        yield return Shot("lootfilter-bar");
        info.Find("PT_LootFilter")?.GetComponent<Button>()?.onClick.Invoke();
        yield return new WaitForSecondsRealtime(0.6f);
        Line("  window open: " + LootFilterWindow.IsOpen +
            ", very rare: " + string.Join(",", LootFilter.In(LootFilter.Group.UberRare)));
        yield return Shot("lootfilter-window");
        // the rarity picker's plus button
        var plus = LootFilterWindow.Instance.GetComponentsInChildren<TMPro.TextMeshProUGUI>()
            .FirstOrDefault(x => x.name == "Plus");
        plus?.transform.parent.GetComponent<Button>()?.onClick.Invoke();
        yield return new WaitForSecondsRealtime(0.6f);
        yield return Shot("lootfilter-picker");
        LootFilterWindow.Hide();
        InventoryGui.instance.Hide();
        if (Give(p, "PT_RuneOfCorruption") is {} rune) {
            ((Humanoid)p).DropItem(((Humanoid)p).GetInventory(), rune, 1);
            yield return new WaitForSecondsRealtime(1f);
        }
    }
    /// Loot groups: the per-source switches, the drop rates, the level gates,
    /// the rate steps and the settings window page. Toggles and rates come
    /// back to what they were, so nothing leaks.
    static IEnumerator LootGroups(Player p) {
        var sb = new StringBuilder();
        int fails;
        try {
            p.SetGodMode(true);
        } catch {
        }
        yield return new WaitForSecondsRealtime(1f);
        var saved = new List<(ConfigEntry<bool> entry, bool value)>();
        foreach (LootSystem.Group g in Enum.GetValues(typeof(LootSystem.Group)))
            foreach (LootSystem.From f in Enum.GetValues(typeof(LootSystem.From))) {
                // Every allow switch for every group and source is forced on and its prior value
                // kept, so each check below differs from the baseline by exactly one switch; line
                // 156 writes them back.
                var e = LootSystem.AllowEntry(g, f);
                saved.Add((e, e.Value));
                e.Value = true;
            }
        float saveDrop = LootSystem.DropRateEntry.Value, saveCur = LootSystem.CurrencyRateEntry.Value,
            saveGem = LootSystem.GemRateEntry.Value;
        // Rates are pinned to 1 so the baselines are measured at 100% and the 200% and 0% checks
        // have a known reference.
        LootSystem.DropRateEntry.Value = 1f; LootSystem.CurrencyRateEntry.Value = 1f;
        LootSystem.GemRateEntry.Value = 1f;
        // fails starts at zero and takes the count of failed assertions, reset here, for the
        // summary line.
        fails = 0; acBad = 0;
        // Each Kills call gets its own number (1, 2, 3 and so on), so no two measurements share a
        // number; keep new ones distinct.
        var baseC = Kills("creature", 1); var baseX = Kills("chest", 2);
        Line("baseline enemies: " + FmtK(baseC)); Line("baseline chests: " + FmtK(baseX));
        // gear off from enemies leaves everything else dropping, chests included
        LootSystem.AllowEntry(LootSystem.Group.Equipment, LootSystem.From.Enemies).Value = false;
        var cEq = Kills("creature", 3);
        Ac(cEq.eq == 0 && Significant(cEq.cur, baseC.cur) && Significant(cEq.gem, baseC.gem)
            && Significant(cEq.uni, baseC.uni), "equipment off from enemies", FmtK(cEq));
        var xEq = Kills("chest", 4);
        Ac(Significant(xEq.eq, baseX.eq), "  chests keep their equipment", FmtK(xEq));
        LootSystem.AllowEntry(LootSystem.Group.Equipment, LootSystem.From.Enemies).Value = true;
        LootSystem.AllowEntry(LootSystem.Group.Currency, LootSystem.From.Enemies).Value = false;
        var cCu = Kills("creature", 5);
        Ac(cCu.cur == 0 && Significant(cCu.eq, baseC.eq) && Significant(cCu.gem, baseC.gem)
            && Significant(cCu.uni, baseC.uni), "currency off from enemies", FmtK(cCu));
        LootSystem.AllowEntry(LootSystem.Group.Currency, LootSystem.From.Enemies).Value = true;
        LootSystem.AllowEntry(LootSystem.Group.Uniques, LootSystem.From.Enemies).Value = false;
        var cUn = Kills("creature", 6);
        Ac(cUn.uni == 0 && Significant(cUn.eq, baseC.eq) && Significant(cUn.cur, baseC.cur), "uniques off from enemies", FmtK(cUn));
        LootSystem.AllowEntry(LootSystem.Group.Uniques, LootSystem.From.Enemies).Value = true;
        LootSystem.AllowEntry(LootSystem.Group.Gems, LootSystem.From.Enemies).Value = false;
        var cGm = Kills("creature", 7);
        Ac(cGm.gem == 0 && Significant(cGm.cur, baseC.cur) && Significant(cGm.uni, baseC.uni), "gems off from enemies", FmtK(cGm));
        LootSystem.AllowEntry(LootSystem.Group.Gems, LootSystem.From.Enemies).Value = true;
        // overall drop rates: at 400% equipment the uniques, gems and currency
        // must not change; at 0% no equipment drops but uniques still do.
        LootSystem.DropRateEntry.Value = 4f;
        var drE = Kills("creature", 8);
        Ac(Significant(drE.uni, baseC.uni) && Significant(drE.gem, baseC.gem) && Significant(drE.cur, baseC.cur),
            "equipment rate 400%: uniques, gems and currency unchanged", FmtK(drE));
        LootSystem.DropRateEntry.Value = 0f;
        var drN = Kills("creature", 9);
        Ac(drN.eq == 0 && Significant(drN.uni, baseC.uni), "equipment rate 0%: no equipment, uniques still drop", FmtK(drN));
        LootSystem.DropRateEntry.Value = 1f;
        LootSystem.CurrencyRateEntry.Value = 2f;
        var drC = Kills("creature", 10);
        // The tolerance is the larger of 20 drops and 30% of the baseline; with a baseline of 100
        // currency drops, 200% passes anywhere from 180 to 220.
        Ac(Mathf.Abs(drC.cur - 2f * baseC.cur) <= Mathf.Max(20, 0.3f * baseC.cur) && Significant(drC.eq, baseC.eq),
            "currency rate 200%", FmtK(drC));
        LootSystem.CurrencyRateEntry.Value = 1f;
        LootSystem.GemRateEntry.Value = 0f;
        var drG = Kills("creature", 11);
        Ac(drG.gem == 0 && Significant(drG.cur, baseC.cur), "gem rate 0%", FmtK(drG));
        LootSystem.GemRateEntry.Value = 1f;
        // the currency gate: with no gate Fate drops in the Meadows, the biome
        // gate holds it back while the Mountains are unknown. Reset afterwards.
        var gate = LootSystem.GateEntry(LootSystem.Group.Currency);
        int saveGate = gate.Value;
        // Gate value 3 is used here as "no gate" and 2 as the biome gate, going by the messages;
        // the same numbering recurs for the equipment gate below.
        gate.Value = 3;
        int noGate = Drops("PT_GreatRuneOfFate", 12);
        string mountains = BiomeSector.GetBiomeName(Heightmap.Biome.Mountain);
        // Remove returns whether the Mountains were known, so only a player who knew them gets
        // them back and an unknown biome is not added.
        bool knewMountains = p.m_knownBiome.Remove(mountains);
        gate.Value = 2;
        int biomeGate = Drops("PT_GreatRuneOfFate", 13);
        // The biome is restored before the gate value, and before any assertion, so a failing
        // check cannot leave the player's known biomes changed.
        if (knewMountains) p.m_knownBiome.Add(mountains);
        gate.Value = saveGate;
        Ac(noGate > 0 && biomeGate == 0, "currency gate: none lets Fate drop in the Meadows, biome holds it back",
            $"no gate {noGate}, biome gate without the Mountains {biomeGate}");
        // the equipment gate: the first-craft gate holds gear back while nothing
        // has been crafted, no gate lets it drop. Reset afterwards.
        var gearGate = LootSystem.GateEntry(LootSystem.Group.Equipment);
        int saveGearGate = gearGate.Value;
        // The old crafted marker is read first so it can be put back; when it was absent the key
        // is removed afterwards instead of being left as an empty string.
        p.m_customData.TryGetValue("pt.crafted", out string crafted);
        p.m_customData["pt.crafted"] = "";
        gearGate.Value = 1;
        int firstCraft = GearDrops(14);
        gearGate.Value = 3;
        int openGate = GearDrops(15);
        gearGate.Value = saveGearGate;
        if (crafted != null) p.m_customData["pt.crafted"] = crafted;
        else p.m_customData.Remove("pt.crafted");
        Ac(firstCraft == 0 && openGate > 0, "equipment gate: first craft with nothing crafted holds equipment back, no gate lets it drop",
            $"first-craft gate {firstCraft}, no gate {openGate}");

        // Select(1) is expected to be the «Frequent» step and to set all three rates to 2; it
        // overwrites the rates, which is why the saved values are restored right after.
        bool presetsOk = DropRatePreset.Select(1);
        Ac(presetsOk && DropRatePreset.Current == 1
            && Mathf.Approximately(LootSystem.DropRateEntry.Value, 2f)
            && Mathf.Approximately(LootSystem.CurrencyRateEntry.Value, 2f)
            && Mathf.Approximately(LootSystem.GemRateEntry.Value, 2f),
            "overall drop rate step «Frequent» sets all three groups",
            $"equipment {LootSystem.DropRateEntry.Value}, currency {LootSystem.CurrencyRateEntry.Value}, gems {LootSystem.GemRateEntry.Value}, step {DropRatePreset.Current}");
        // The currency and drop rates are written twice here; the second write sets the same
        // values again.
        LootSystem.CurrencyRateEntry.Value = saveCur; LootSystem.DropRateEntry.Value = saveDrop;
        LootSystem.GemRateEntry.Value = saveGem;
        LootSystem.CurrencyRateEntry.Value = saveCur; LootSystem.DropRateEntry.Value = saveDrop;
        foreach (var (entry, value) in saved) entry.Value = value;
        fails = acBad;
        Line(fails == 0 ? "ALL PASS" : fails + " FAIL");
        // settings window page, for the screenshots
        TreeWindow.Ensure();
        if (!TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
        yield return new WaitForSecondsRealtime(0.8f);
        // The tree window is opened and given time first because the settings window is toggled on
        // its Root.
        SettingsWindow.Toggle(TreeWindow.Instance.Root);
        yield return new WaitForSecondsRealtime(0.6f);
        var sw = SettingsWindow.Instance;
        // wasOpen is false both when no settings instance exists and when the «loot» page did not
        // open.
        bool wasOpen = sw != null && sw.OpenPage("loot");
        Line($"settings page «Loot and drops» opened {wasOpen}, host can edit {DifficultyAdmin.CanEdit}");
        // Without an output path the screenshots go under the BepInEx config folder; otherwise
        // they sit beside the report, named after it without its extension.
        string d = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-lootgroups") : Path.ChangeExtension(Out, null);
        yield return new WaitForSecondsRealtime(0.8f); ScreenCapture.CaptureScreenshot(d + "-settings-top.png");
        yield return new WaitForSecondsRealtime(0.5f);
        // ScrollTo(0f) is expected to reach the bottom of the page, as the second screenshot's
        // name says, so 0 is taken as the bottom here.
        sw?.ScrollTo(0f);
        yield return new WaitForSecondsRealtime(0.8f); ScreenCapture.CaptureScreenshot(d + "-settings-bottom.png");
        yield return new WaitForSecondsRealtime(0.8f);
        SettingsWindow.Hide();
        // Line writes every result to nt, so the report file holds the whole run.
        if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, nt.ToString());
        yield return new WaitForSecondsRealtime(1f);
        // This coroutine ends the session, so any step that has to run must come before it.
        Application.Quit();
    }
    /// Loot level: a boss table drops as often at level 300 as at level 20,
    /// kill loot takes the creature's own level, and a drop's level picks its
    /// glyph stage.
    static IEnumerator LootLevel(Player p) {
        ErrStart();
        // acBad counts failed assertions for this test only; it is reset here and reported on the
        // summary line.
        acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        // a boss table's entries for levels 20..300 must drop as often at
        // level 300 as at level 20.
        {
            // The table must belong to a creature, must not be unique-only, must have a chance
            // between 2% and 60% so the counts can move either way, and must have a usable entry
            // covering levels 20 to 300.
            var boss = LootCatalog.Tables.FirstOrDefault(x => x.Creatures.Length > 0
                && !LootDrops.UniqueTable(x) && x.Chance > 0.02f && x.Chance < 0.6f
                && x.Entries.Any(e => e.Weight > 0 && e.MinLevel <= 20 && e.MaxLevel >= 300
                    && LootDrops.ItemPrefab(e.Id) != null));
            if (boss == null)
                Ac(false, "no boss table to measure (creature table, not unique-only, chance 2-60%, an entry for levels 20..300)");
            else {
                // Only entries valid at both levels are counted, so a change in the ratio reflects
                // the level rule and not an entry dropping out of range.
                var boss0 = new HashSet<string>(boss.Entries.Where(e => e.Weight > 0 && e.MinLevel <= 20
                    && e.MaxLevel >= 300).Select(e => e.Id));
                int BossN(int level) {
                    int n = 0;
                    // A kill counts once when any tracked entry drops, however many do; with 4000
                    // kills and a 2% minimum chance, at least about 80 hits are expected, well
                    // above the 40 required.
                    void Onn(LootDrops.Context ctx) { if (boss0.Any(ctx.Drops.Contains)) ++n; }
                    LootDrops.KillScope += Onn;
                    try {
                        for (int i = 0; i < 4000; ++i)
                            LootDrops.HandleDeath(Act("boss", true, boss.Creatures[0],
                                Heightmap.Biome.Plains, new List<string>(), 1f, level));
                    } finally { LootDrops.KillScope -= Onn; }
                    return n;
                }
                int at20 = BossN(20); int at300 = BossN(300);
                // A ratio of 0 when nothing dropped at level 20 makes the check fail instead of
                // dividing by zero.
                float ratio = at20 > 0 ? (float)at300 / at20 : 0f;
                Ac(at20 > 40 && ratio > 0.85f && ratio < 1.15f, $"boss table {boss.Id} ({boss.Creatures[0]}, chance {boss.Chance:0.###}): {at20} at level 20, {at300} at level 300 of 4000 kills, ratio {ratio:0.00} (1 expected; the old rule gave {2.2727273f:0.00})");
            }
        }
        yield return W(0.2f);
        // Level traceability. Kill loot takes the level the creature carries - a
        // custom one or its combat level - so the drop-scope level is the
        // creature's own level for both kinds.
        {
            yield return ToArena(p);
            var fwd = p.transform.forward;
            Character Spawn(float back) {
                var o = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"),
                    p.transform.position + fwd * back, Quaternion.identity);
                return o.GetComponent<Character>();
            }
            int seen = -1;
            // seen starts at -1, a value a real level never takes, so the wait loop can tell when
            // a drop has been reported.
            void OnScope(LootDrops.Context ctx) => seen = ctx.Level;
            LootDrops.KillScope += OnScope;
            try {
                // (assigned level, offset along the player's facing): a custom
                // level, then the biome's combat level.
                foreach (var (assigned, dist) in new[] { (177, -1.5f), (0, 1.5f) }) {
                    var g = Spawn(dist);
                    yield return W(0.6f);
                    if (g == null) { Ac(false, "no greydwarf spawned"); continue; }
                    if (assigned > 0)
                        CreatureLevels.Set(g, assigned, BiomeLevels.Of(Heightmap.Biome.Meadows), false);
                    // The expected level is read after any Set, so the combat level it returns
                    // already includes the custom level.
                    var want = CreatureLevels.Combat(g);
                    seen = -1;
                    // one killing blow, from the player, far past the creature's
                    // hit points.
                    var hit = new HitData { m_point = g.GetCenterPoint() };
                    // The damage far exceeds any hit points, so one blow kills, and SetAttacker
                    // makes it count as a player kill.
                    hit.m_damage.m_damage = 1e7f;
                    hit.SetAttacker(p);
                    g.Damage(hit);
                    // wait up to three seconds for the drop to be reported
                    for (float t = 0; t < 3f && seen < 0; t += 0.25f) yield return W(0.25f);
                    // With a custom level, the combat level must also equal the assigned level, so
                    // a Set that was ignored cannot pass just because both sides agree.
                    Ac(seen == want && (assigned == 0 || want == assigned),
                        $"kill loot level: {(assigned > 0 ? "assigned " + assigned : "no assigned level")} - combat level {want}, loot level {seen} (equal expected)");
                }
            } finally {
                LootDrops.KillScope -= OnScope;
            }
            Clear(p);
            int bm = BiomeLevels.Of(Heightmap.Biome.Mistlands);
            int oc = BiomeLevels.Of(Heightmap.Biome.Ocean);
            // BiomeAt(200) gives the biome whose level band holds 200; a level-200 boss should
            // take that biome's stage and not the Meadows stage of its encounter.
            var pt = BiomeLevels.BiomeAt(200);
            Ac(OurStage(new LootDrops.Context { Source = "boss", Boss = true,
                    Creature = "Eikthyr", Biome = "Meadows", Level = 200 }) == Defs.Stage(pt),
                $"level-200 Eikthyr: glyph stage {OurStage(new LootDrops.Context { Source = "boss", Boss = true, Creature = "Eikthyr", Biome = "Meadows", Level = 200 })}, stage of {pt} {Defs.Stage(pt)}");
            Ac(OurStage(new LootDrops.Context { Source = "elite", Biome = "Meadows", Level = bm }) == Defs.Stage(Heightmap.Biome.Mistlands),
                $"Meadows elite at the Mistlands level {bm}: stage {OurStage(new LootDrops.Context { Source = "elite", Biome = "Meadows", Level = bm })}, Mistlands stage {Defs.Stage(Heightmap.Biome.Mistlands)}");
            // An ocean elite is expected to use the Swamp stage at the ocean's own level.
            Ac(OurStage(new LootDrops.Context { Source = "elite", Biome = "Ocean", Level = oc }) == Defs.Stage(Heightmap.Biome.Swamp),
                $"ocean elite at the ocean level {oc}: stage {OurStage(new LootDrops.Context { Source = "elite", Biome = "Ocean", Level = oc })}, swamp profile {Defs.Stage(Heightmap.Biome.Swamp)}");
            // no level keeps the encounter's own stage
            Ac(OurStage(new LootDrops.Context { Source = "boss", Boss = true,
                    Creature = "Eikthyr", Biome = "Plains", Level = 0 }) == Defs.Stage(Heightmap.Biome.Meadows),
                $"no level: Eikthyr keeps his encounter's stage {OurStage(new LootDrops.Context { Source = "boss", Boss = true, Creature = "Eikthyr", Biome = "Plains", Level = 0 })} (Meadows {Defs.Stage(Heightmap.Biome.Meadows)})");
            Line("  lootlevel1104: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
}
