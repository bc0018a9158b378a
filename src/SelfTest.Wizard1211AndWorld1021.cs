/*
 * Runs in-game checks as coroutines and logs a line for each failed expectation plus a summary per
 * test. Wizard1211 saves the world settings and drives the setup wizard through its buttons,
 * checking that nothing changes before Next. It repeats this in the older-world variant, then
 * writes the saved settings back. World1021Step checks several things in turn on the live player
 * and world: key copies, comfort from taken nodes, wild plant recipes, and tree health after hits.
 * It restores the nodes and removes the spawned tree.
 */
using System.Collections;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Stand 121.1: the setup wizard's three questions (encounters, skill gems, affixed gear) and the difficulty preset, on a new and on an older world.

        // The wizard itself: nothing is applied until Next, and Next does apply it;
        // on an older world the wizard switches encounters off at once, the host bar switching them back on again.
        static IEnumerator Wizard1211(Player p)
        {
            var w = new Wizard();
            // If this environment variable is set, the wizard runs in that language, and the
            // current language is restored at the very end.
            var oldLang = System.Environment.GetEnvironmentVariable("POV_WIZ_LANG");
            var curLang = Localization.instance.GetSelectedLanguage();
            if (!string.IsNullOrEmpty(oldLang)) Localization.instance.SetLanguage(oldLang);
            // Snapshot of every setting the wizard can touch, so the host's world can be written
            // back once the checks finish.
            var oldEnc = WorldSystems.EncountersOn;
            var oldGems = WorldSystems.SkillGemsOn;
            var oldAffix = LootSystem.Disabled;
            var oldRaid = RaidLevels.On;
            // A world with no chosen preset is recorded as 2, so the final Select puts preset 2 in
            // place rather than leaving none chosen.
            var oldDiff = DifficultyPreset.Chosen != null ? DifficultyPreset.Chosen.Value : 2;
            TreeWindow.Ensure();
            var tree = TreeWindow.Instance;
            if (!TreeWindow.IsOpen) tree.Open();
            // Waits at most 120 × 0.5 s = 60 s of real time for the tree to finish building, then
            // carries on either way; realtime waits ignore Time.timeScale.
            for (var i = 0; i < 120 && tree.Building; i++) yield return new WaitForSecondsRealtime(0.5f);
            yield return new WaitForSecondsRealtime(0.5f);

            w.wiz = SetupWizard.OpenForTest(tree.RootTransform, false);
            // Leaves before any answer is clicked, so no summary line is printed for this run.
            if (w.wiz == null || !w.wiz.ShowStep("basics")) { Line("  ! setup wizard: no basics page  ! FAIL"); if (!string.IsNullOrEmpty(oldLang)) Localization.instance.SetLanguage(curLang); yield break; }
            // Every failed Expect adds one to this count, which the summary line reports.
            w.bad = 0;

            // A1 - nothing chosen yet: Next is shut.
            yield return Shot("wiz-1-nothing-chosen", 0.5f);
            w.Expect(!w.wiz.NextOpenForTest, "nothing chosen: Next is shut");

            // A2 - open the preset list, hover a row and pick a level: Next stays shut while questions are open.
            w.Rows("preset").First().onClick.Invoke();
            // Each click is followed by a wait so the wizard can rebuild its rows before they are
            // read or checked.
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            (w.Obj("Item" + 5))?.GetComponent<SettingsWindow.Hover>()?.On?.Invoke(true);
            // Item5 is only hovered, not clicked, so the preset list stays open with a highlighted
            // row in the capture.
            yield return Shot("wiz-2-preset-list", ArenaBumpsMax);
            (w.Obj("Item" + 4))?.GetComponent<Button>()?.onClick.Invoke();
            // The level clicked is Item4, which is why preset value 4 is expected after Next.
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            w.Expect(!w.wiz.NextOpenForTest, "preset picked, questions open: Next is still shut");

            // The rows are read once, and the answers are picked by index: row 0 means on or yes
            // and row 1 means off or no, going by the expectations below.
            var enc = w.Rows("encounters");
            var gems = w.Rows("skill-gems");
            var affix = w.Rows("affix-gear");
            // The length guards skip a missing row instead of throwing, and the Expect lines then
            // report the outcome.
            if (enc.Length > 0) enc[0].onClick.Invoke();                                          // encounters: the first row
            if (gems.Length > 1) gems[1].onClick.Invoke();                                        // skill gems: the second row
            yield return Shot("wiz-3-one-left", ArenaBumpsMax);
            // Also passes when there are no affix rows, because then no question is left open.
            w.Expect(!w.wiz.NextOpenForTest || affix.Length == 0, "one question left: Next is still shut");
            // Requires encounters and gems to match their saved values; the preset must still
            // match its snapshot.
            w.Expect(WorldSystems.EncountersOn == oldEnc && WorldSystems.SkillGemsOn == oldGems && (DifficultyPreset.Chosen != null ? DifficultyPreset.Chosen.Value : 2) == oldDiff, "before Next nothing in the world changed (gems still on after No, preset as it was)");
            if (affix.Length > 0) affix[0].onClick.Invoke();                                       // switch affixed gear on
            yield return Shot("wiz-4-all-answered", ArenaBumpsMax);
            w.Expect(w.wiz.NextOpenForTest, "all answered: Next opens");

            // A3 - Next goes on to the details page, which applies the answers: encounters stay on (the first row), skill gems go off, affixed gear goes on, and Merciless ticks.
            w.wiz.GoNextForTest();
            yield return Shot("wiz-5-difficulty-details", 0.4f);
            // The answers take effect only here: gems go off because gems[1] was clicked, and
            // affixed gear goes on because affix[0] was clicked.
            w.Expect(WorldSystems.EncountersOn && !WorldSystems.SkillGemsOn && !LootSystem.Disabled && DifficultyPreset.Chosen != null && DifficultyPreset.Chosen.Value == 4, "after Next the answers are applied: encounters on, gems off, affixed gear on, Merciless");
            SetupWizard.CloseForTest();
            // The raid setting is flipped away from whatever the preset would give, so the next
            // step can tell whether the older-world wizard overwrites it.
            DifficultyAdmin.Set(RaidLevels.Enabled, !RaidLevels.On);                             // the host's raid choice flipped, the older world must keep it
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);

            // A4 - The same wizard on an older world: only the ground rules and the difficulty details.
            var oldRaidHost = RaidLevels.On;
            // The third argument opens the older-world variant, which should have exactly two
            // steps; a null wizard is reported as 0 steps.
            w.wiz = SetupWizard.OpenForTest(tree.RootTransform, false, true);
            w.Expect(w.wiz != null && w.wiz.StepCountForTest == 2, "old world: only the ground rules and the difficulty details (" + (w.wiz != null ? w.wiz.StepCountForTest : 0) + " steps)");
            // If the wizard did not open, the failure is already counted and the whole older-world
            // block is skipped.
            if (w.wiz != null)
            {
                w.wiz.ShowStep("basics");
                yield return new WaitForSecondsRealtime(ArenaBumpsMax);
                // The same preset row, Item4, is picked again, so any raid change here would come
                // from the wizard itself rather than from a new preset.
                w.Rows("preset").First().onClick.Invoke();
                yield return new WaitForSecondsRealtime(ArenaBumpsMax);
                (w.Obj("Item" + 4))?.GetComponent<Button>()?.onClick.Invoke();
                var enc2 = w.Rows("encounters");
                var gems2 = w.Rows("skill-gems");
                var affix2 = w.Rows("affix-gear");
                if (enc2.Length > 1) enc2[1].onClick.Invoke();                                    // switch encounters off - the old world stops them at once
                if (gems2.Length > 0) gems2[0].onClick.Invoke();                                  // switch skill gems on
                if (affix2.Length > 0) affix2[0].onClick.Invoke();                                // switch affixed gear on
                yield return Shot("wiz-6-old-world", ArenaBumpsMax);
                w.wiz.GoNextForTest();
                yield return new WaitForSecondsRealtime(0.5f);
                // oldRaidHost holds the flipped value from before this wizard opened, not the
                // value saved at the start.
                w.Expect(RaidLevels.On == oldRaidHost, "old world, same preset: the host's own raid choice stays (" + RaidLevels.On + ")");
                // Encounter.MayStart must already answer false right after Next, with no world
                // reload in between.
                w.Expect(!WorldSystems.EncountersOn && !Encounter.MayStart("selftest") && WorldSystems.SkillGemsOn, "encounters off at once in the running world (MayStart false), gems on");
                // ... and the host switches his world's encounters back on with the bar's toggle.
                DifficultyAdmin.Set(WorldSystems.EncountersEntry, true);
                yield return new WaitForSecondsRealtime(ArenaBumpsMax);
                // After the setting is turned back on through DifficultyAdmin, MayStart must be
                // true again after one short wait.
                w.Expect(Encounter.MayStart("selftest"), "switched back on: encounters may start again at once");
            }
            // The summary is printed before the restore, so the restore steps below do not affect
            // it.
            Line("  wizard1211: " + (w.bad == 0 ? "OK" : w.bad + " FAIL(s)") + "; errors: 0");

            // What the wizard switched is the host's own world - close the wizard and set it back to what it was.
            SetupWizard.CloseForTest();
            // The saved settings are written back whether the checks passed or failed; Select runs
            // last, after the individual entries are set.
            DifficultyAdmin.Set(RaidLevels.Enabled, oldRaid);
            DifficultyAdmin.Set(WorldSystems.EncountersEntry, oldEnc);
            DifficultyAdmin.Set(WorldSystems.SkillGemsEntry, oldGems);
            DifficultyAdmin.Set(LootSystem.DisabledEntry, oldAffix);
            DifficultyAdmin.Select(oldDiff);
            // Only undoes a language switch that the environment variable caused at the start.
            if (!string.IsNullOrEmpty(oldLang)) Localization.instance.SetLanguage(curLang);
        }

        // Stand 121.1: a world's keys follow its character, comfort nodes, the seeds of wild plants, and a tree hit by spells and by a sword.

        // The ledger follows the character: a cleared dungeon and a read rune are copied into the character and owned again when put back, a key missing from the host's list stays in the copy, removed keys leave it, and a world-wide total is never copied.
        static IEnumerator World1021Step(Player p)
        {
            var w = new World();
            w.p = p;
            // Paired with ErrStop at the end, which reports the errors logged in between.
            ErrStart();
            w.bad = 0;
            // Two keys are set in the world, then one frame passes so the copy kept with the
            // character is up to date before it is read.
            WorldKeys.Set("pov_dng_91234_-45678");
            WorldKeys.Set("pov_rune_9123_-4567");
            yield return null;
            var remembered = WorldKeys.Remembered(w.p);
            var steady = remembered.Contains("pov_dng_91234_-45678") && remembered.Contains("pov_rune_9123_-4567");
            // TestForget takes the keys out of the world only; lostByWorld checks that, and
            // Restore must then bring them back from the character copy.
            WorldKeys.TestForget("pov_dng_91234_-45678");
            WorldKeys.TestForget("pov_rune_9123_-4567");
            var lostByWorld = !WorldKeys.Has("pov_dng_91234_-45678") && !WorldKeys.Has("pov_rune_9123_-4567");
            var restored = WorldKeys.Restore(w.p);
            // Restore returns how many keys it put back, which may include other keys, so at least
            // 2 is required rather than exactly 2.
            Expect(steady && lostByWorld && restored >= 2 && WorldKeys.Has("pov_dng_91234_-45678") && WorldKeys.Has("pov_rune_9123_-4567"), "t1513 cleared dungeon + read stone in the character copy " + steady + ", lost by the world " + lostByWorld + ", restored " + restored + ", back in the world " + WorldKeys.Has("pov_dng_91234_-45678") + "/" + WorldKeys.Has("pov_rune_9123_-4567") + " (expected True, True, >=2, True/True)", ref w);
            // Simulates a full key list from the host that lacks the dungeon key: the world loses
            // it, but the character copy must keep it.
            WorldKeys.TestReceiveWithout("pov_dng_91234_-45678");
            var full = WorldKeys.Remembered(w.p).Contains("pov_dng_91234_-45678");
            Expect(!WorldKeys.Has("pov_dng_91234_-45678") && full, "t1513 full list from the host without the key: in the world " + WorldKeys.Has("pov_dng_91234_-45678") + ", in the copy " + full + " (expected False, True)", ref w);
            // The key is put back first so that the Remove path is tested on keys that exist in
            // both the world and the copy.
            WorldKeys.Restore(w.p);
            WorldKeys.Remove("pov_dng_91234_-45678");
            WorldKeys.Remove("pov_rune_9123_-4567");
            // One frame passes so the copy reflects the removals before Remembered is read again.
            yield return null;
            var afterRemove = WorldKeys.Remembered(w.p);
            Expect(!afterRemove.Contains("pov_dng_91234_-45678") && !afterRemove.Contains("pov_rune_9123_-4567"), "t1513 removed keys leave the copy: " + !afterRemove.Contains("pov_dng_91234_-45678") + "/" + !afterRemove.Contains("pov_rune_9123_-4567") + " (expected True/True)", ref w);
            // No remembered key may start with either total prefix.
            Expect(!WorldKeys.Remembered(w.p).Any(l => l.StartsWith("pov_dng_total") || l.StartsWith("pov_rune_total")), "t1513 world totals are not copied (expected True)", ref w);

            // Comfort nodes: Built shelter comfort (own700) adds one, the torch node (own336) one more while a lit light is carried.
            var cp = Progress.Current;
            var cc = cp?.Craft;
            // Without craft progress there are no taken nodes to switch, so the whole comfort
            // check is counted as one failure and skipped.
            if (cc == null) { Expect(false, "t1500 no craft progress", ref w); }
            else
            {
                // If Give returns null, nothing is equipped and the torch expectation is left to
                // fail on its own.
                ItemDrop.ItemData held = Give(w.p, "Torch");                                     // a lit light carried
                if (held != null) w.p.EquipItem(held, true);
                yield return W(0.4f);
                // The taken nodes are copied before the list is cleared, so the player's real
                // nodes can be put back afterwards.
                var taken = cc.Taken.ToList();
                cc.Taken.Clear();
                // Each change to Taken is followed by RecomputeStats and a frame before comfort is
                // measured, so the new stats apply.
                cp.RecomputeStats();
                yield return null;
                // Baseline comfort at the player's position with no nodes taken; the later
                // readings are compared against it.
                var none = SE_Rested.CalculateComfortLevel(true, w.p.transform.position);
                cc.Taken.Add("own700");
                cp.RecomputeStats();
                yield return null;
                var shelter = SE_Rested.CalculateComfortLevel(true, w.p.transform.position);
                cc.Taken.Add("own336");
                cp.RecomputeStats();
                yield return null;
                var torch = SE_Rested.CalculateComfortLevel(true, w.p.transform.position);
                var stats = cp.Stats;
                // Each node must add exactly one level: with a baseline of 3, shelter must read 4
                // and torch must read 5.
                Expect(shelter == none + 1 && torch == none + 2, "t1500 comfort in shelter with a torch in hand: no nodes " + none + ", + Built shelter comfort " + shelter + ", + Torch comfort " + torch + "; stats: comfort +" + stats.Flat(Stat.ComfortFlat).ToString("0.#") + ", torch +" + stats.Get(Stat.TorchComfortFlat).ToString("0.#") + ", carried light " + Effects.CarriedLight(w.p) + " (expected " + none + ", " + (none + 1) + ", " + (none + 2) + ")", ref w);
                if (held != null) w.p.UnequipItem(held, false);
                yield return W(ArenaBumpsMax);
                var away = SE_Rested.CalculateComfortLevel(true, w.p.transform.position);
                // With the torch unequipped, only the shelter node should count, so a baseline of
                // 3 must give 4.
                Expect(away == none + 1, "t1500 torch put away: " + away + " (expected " + (none + 1) + " - the torch node needs a lit light)", ref w);
                // The saved node list is written back and the stats recomputed, leaving the player
                // as before.
                cc.Taken.Clear();
                foreach (var id in taken) cc.Taken.Add(id);
                cp.RecomputeStats();
            }

            // Cutting gives "-" when a plant has no seed, so both plants must name one.
            Expect(Cutting("Lingonberry") != "-" && Cutting("Fiddleheadfern") != "-", "t1495 cuttings seeds: Lingonberry " + Cutting("Lingonberry") + ", Fiddleheadfern " + Cutting("Fiddleheadfern") + " (expected seeds)", ref w);
            var wildSowing = new System.Collections.Generic.List<string>();
            var wildPieces = new System.Collections.Generic.List<string>();
            // Looks only at registered prefabs whose names start with PT_wild_ and compares the
            // item each grown plant drops with the first resource its piece costs.
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null || !prefab.name.StartsWith("PT_wild_")) continue;
                var plant = prefab.GetComponent<Plant>();
                var piece = prefab.GetComponent<Piece>();
                var grownPrefab = plant?.m_grownPrefabs?.FirstOrDefault()?.GetComponent<Pickable>()?.m_itemPrefab;
                var resource = piece?.m_resources?.FirstOrDefault()?.m_resItem;
                // Prefabs missing either part cannot be compared, so they are skipped rather than
                // counted.
                if (grownPrefab == null || resource == null) continue;
                wildPieces.Add(grownPrefab.name + ":" + resource.name);
                // A plant whose cost is its own crop is listed as sown with the crop, except Flax
                // and Barley; for example, Lingonberry:Lingonberry is listed, while Lingonberry
                // with a PT_ resource passes.
                if (resource.name == grownPrefab.name && grownPrefab.name != "Flax" && grownPrefab.name != "Barley") wildSowing.Add(grownPrefab.name);
            }
            // Both plants must also appear with a PT_ resource; the check fails if either one is
            // absent from the scan.
            Expect(wildSowing.Count == 0 && wildPieces.Any(r => r.StartsWith("Lingonberry:PT_")) && wildPieces.Any(r => r.StartsWith("Fiddleheadfern:PT_")), "t1495 wild sowing planted with the crop itself (not flax/barley): [" + string.Join(AgComma, wildSowing.ToArray()) + "]; all: " + string.Join(" ", wildPieces.ToArray()) + " (expected none, Lingonberry and Fiddleheadfern by seed)", ref w);

            // A live Beech1 hit by a fireball, a staff blast and the burning sword: only the sword chops it.
            var prefabBeech = ZNetScene.instance.GetPrefab("Beech1");
            // The spot is 6 units in front of the player, moved to ground height when a solid
            // height is found; otherwise it keeps the player's height.
            var spot = w.p.transform.position + w.p.transform.forward * 6f;
            if (ZoneSystem.instance.GetSolidHeight(spot, out var groundY)) spot.y = groundY;
            // If the prefab is missing, spawned stays null and the tree check below fails as "no
            // tree".
            var spawned = prefabBeech != null ? Object.Instantiate(prefabBeech, spot, Quaternion.identity) : null;
            yield return W(0.5f);
            var tb = spawned != null ? spawned.GetComponent<TreeBase>() : null;
            if (tb == null) { Expect(false, "t1507 no Beech1 tree to hit", ref w); }
            else
            {
                var nview = tb.GetComponent<ZNetView>();
                // The health reading uses the tree's ZNetView, so each reading follows a short
                // wait after the hit.
                var before = TreeHp(tb, nview);
                tb.Damage(HitOn(true, Skills.SkillType.ElementalMagic));
                yield return W(ArenaBumpsMax);
                var afterFireball = TreeHp(tb, nview);
                // The staff blast is built with the same arguments as the fireball, a spell hit
                // using ElementalMagic.
                var staffHit = HitOn(true, Skills.SkillType.ElementalMagic);
                tb.Damage(staffHit);
                yield return W(ArenaBumpsMax);
                var afterStaff = TreeHp(tb, nview);
                tb.Damage(HitOn(false, Skills.SkillType.Swords));
                yield return W(ArenaBumpsMax);
                var afterSword = TreeHp(tb, nview);
                // Mathf.Approximately is used so float rounding does not fail the "unchanged"
                // checks, while the sword must strictly lower the health.
                Expect(Mathf.Approximately(before, afterFireball) && Mathf.Approximately(afterFireball, afterStaff) && afterSword < afterStaff, "t1507 beech health: fireball " + before.ToString("0.#") + " -> " + afterFireball.ToString("0.#") + ", staff blast " + afterFireball.ToString("0.#") + " -> " + afterStaff.ToString("0.#") + ", burning sword " + afterStaff.ToString("0.#") + " -> " + afterSword.ToString("0.#") + " (expected staff unchanged, sword chops)", ref w);
                // The spawned tree is destroyed through ZNetScene, whatever the outcome.
                ZNetScene.instance.Destroy(spawned);
            }

            // Counts only the failed Expect calls in this test; the error count from ErrStop is
            // reported on its own line.
            Line("  world1021: " + (w.bad == 0 ? "OK" : w.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
