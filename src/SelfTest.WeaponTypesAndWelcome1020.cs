/*
 * Runs in-game checks as coroutines and helpers of the partial SelfTest class. WeaponTypesStep
 * registers a custom two-handed melee type that plays as polearms but takes axe bonuses, binds a
 * base item to it, and checks its profile, tags, stat rows, words, gems, drop level and implicit,
 * counting failures in wtBad. Welcome1020 opens the tree window, opens the setup wizard under its
 * root, walks the four drop-rate presets and a Custom value, then passes the same wizard to
 * CraftPace before checking the interface page. Both wizard checks change live settings and set
 * back the values they saved first. WorldClean1023 removes leftover arena objects near a point,
 * and FreshPhase1023 picks out a character not seen before.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.UI;
using Selnotix.Api;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    // ============================================================== full-shot tests

    public static partial class SelfTest
    {
        // ------------------------------------------------------------------
        // Made by players: their own weapon type. A custom type changes how a
        // weapon is played, what its «Needs» section reads, that a tree row
        // like «6% increased damage with axes» reaches it, and how it drops —
        // through the same data a type made here has.
        // ------------------------------------------------------------------

        private static IEnumerator WeaponTypesStep(Player p)
        {
            // ErrStart here is paired with ErrStop in each of the three report lines below,
            // including the two early exits, so the error tally always covers exactly this step.
            ErrStart();
            // The failure counter is shared static state, so it is zeroed here before the first
            // check of this step.
            wtBad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            WeaponType scythe = new WeaponType
            {
                Key = "selftest-scythe",
                Attributes = WeaponAttributes.StrengthDexterity,
                Grip = WeaponGrip.TwoHanded, Fight = WeaponFight.Melee,
                Name = "scythes", Single = "Scythe", Adjective = "scythe", With = "with scythes",
                Languages = { { "Russian", new WeaponTypeWords
                {
                    Name = "косы", Single = "Коса", Adjective = "коса", With = "косами", Of = "{0} кос" } } },
                SkillsFrom = PovWeapon.Polearms, BonusesFrom = PovWeapon.Axes,
                Gems = { "tech-cleave" },
            };
            // The key is the only input to the id; the check below expects the returned id to be a
            // longer dotted name ending in ".selftest-scythe".
            string id = WeaponTypes.Register(scythe);
            Wt(id != null && id.EndsWith(".selftest-scythe") &&
               id.Length > ".selftest-scythe".Length,
                "WeaponTypes.Register made the id " + id + " from the plugin's GUID");
            // A second registration of the same object must return the same id rather than a new
            // one, so rerunning the test does not pile up types.
            Wt(WeaponTypes.Register(scythe) == id, "registering the same type again returns the same id");
            // Nothing after this can run without an id, so the step reports what it has and stops
            // here.
            if (id == null)
            {
                Line("  weapon-types: " + wtBad + " FAIL(s); errors: " + ErrStop());
                yield break;
            }
            // Binding AtgeirBronze to the new type is what makes every item-level check below see
            // a custom weapon; Biome "Plains" feeds the drop-level check and the 10..10 implicit
            // feeds the implicit checks.
            Wt(Selnotix.Api.Items.Register(new ItemBase
            {
                Item = "AtgeirBronze", WeaponType = id, Biome = "Plains",
                Implicits = { new ItemImplicit { Attribute = "DamagePct", Form = "increased",
                                                 Chips = { "Melee" }, Min = 10, Max = 10 } },
            }), "Items.Register AtgeirBronze");
            // An item naming a type that was never registered must be turned down.
            Wt(!Selnotix.Api.Items.Register(new ItemBase { Item = "SwordIron", WeaponType = "no.such.type" }),
                "Items.Register refuses an unknown type");
            // This check and the two after it each leave out one required field (grip, kind of
            // fight, attributes) and expect null, so each one checks a single rule.
            Wt(WeaponTypes.Register(new WeaponType
            {
                Key = "selftest-nogrip", Attributes = WeaponAttributes.Strength,
                Fight = WeaponFight.Melee, Name = "no grip",
            }) == null, "WeaponTypes.Register refuses a type without a grip");
            Wt(WeaponTypes.Register(new WeaponType
            {
                Key = "selftest-nofight", Attributes = WeaponAttributes.Strength,
                Grip = WeaponGrip.OneHanded, Name = "no fight",
            }) == null, "WeaponTypes.Register refuses a type without a kind of fight");
            Wt(WeaponTypes.Register(new WeaponType
            {
                Key = "selftest-noattr", Grip = WeaponGrip.TwoHanded,
                Fight = WeaponFight.Melee, Name = "no attributes",
            }) == null, "WeaponTypes.Register refuses a type without attributes");

            // The type's attributes must come back as given, and its custom kind must land in the
            // "str-dex" sector.
            bool attr = WeaponTypes.AttributesOf(id) == WeaponAttributes.StrengthDexterity &&
                        CustomKinds.Find(id).Sector == "str-dex";
            string attrLine = "attributes: ";
            object attrValue = WeaponTypes.AttributesOf(id);
            Wt(attr, attrLine + attrValue + " = sector " + CustomKinds.Find(id).Sector);

            // Give returns null when the item could not be handed over; the step then reports and
            // ends, since every later check reads this item.
            ItemDrop.ItemData axe = Give(p, "AtgeirBronze");
            if (axe == null)
            {
                Wt(false, "could not give AtgeirBronze");
                Line("  weapon-types: " + wtBad + " FAIL(s); errors: " + ErrStop());
                yield break;
            }
            yield return W(0.2f);
            // The profile must show the split set in the type: it plays as Polearms (SkillsFrom),
            // is two-handed and melee, and still carries the custom id.
            WeaponProfile prof = WeaponAffixes.For(axe, false, false, p);
            Wt(prof.Custom != null && prof.Custom.Id == id &&
               prof.Kind == WeaponKind.Polearms &&
               (prof.Groups & WeaponGroup.TwoHanded) != 0 &&
               prof.Combat == CombatCategory.Melee,
                $"profile: custom {prof.Custom?.Id}, plays as {prof.Kind}, groups {prof.Groups}, {prof.Combat}");
            Wt(WeaponTypes.Of(axe) == id, "WeaponTypes.Of: " + WeaponTypes.Of(axe));
            // Tags follow BonusesFrom rather than SkillsFrom: the item must carry "kind.Axes" and
            // its own "kind." + id tag, and must not carry "kind.Polearms".
            ItemTags tags = ItemTags.Of(axe);
            bool tagsOk = tags.Has("kind." + id) && tags.Has("kind.Axes") &&
                          !tags.Has("kind.Polearms") && tags.Has("two_handed") &&
                          tags.Has("melee") && tags.Has("weapon");
            Wt(tagsOk, "item tags: " + tags);
            Wt(ItemTags.Known("kind." + id), "the type's tag is known to the affix rules");
            Wt(Rarity.CanHave(axe), "the item has rarity");
            // Subjects built from the profile decide which stat rows apply; rows for axes and for
            // the type's own subject must fit, a polearms row must not.
            Subjects s = Subjects.Weapon(prof);
            Subject own = CustomKinds.Find(id).Subject;
            Wt(s.FitsAll(new[] { Subject.Axes }) && s.FitsAll(new[] { own }) && !s.FitsAll(new[] { Subject.Polearms }),
                "chips: an «axes» row and a «" + id + "» row count, a «polearms» row does not");

            // Tree rows reach the custom items.
            Rows(new[] { new Mod(Stat.DamagePct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Axes } } });
            yield return W(0.2f);
            // With a single row of +50% increased damage over axes, the bonus read for the scythe
            // profile must be about 0.5, so anything above 0.49 passes; the polearms row next must
            // give under 0.01.
            float dps = WeaponAffixes.DamageBonus(prof, Progress.Current?.Stats);
            Wt(dps > 0.49f, $"+50% damage with axes reaches the scythe: {dps:0.###}");
            Rows(new[] { new Mod(Stat.DamagePct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Polearms } } });
            yield return W(0.2f);
            float other = WeaponAffixes.DamageBonus(prof, Progress.Current?.Stats);
            Wt(other < 0.01f, $"+50% damage with polearms does not: {other:0.###}");
            // Rows are emptied again so the test rows do not stay on the character.
            Rows(Array.Empty<Mod>());

            // The words: plural, singular, adjective.
            string axes = SubjectText.Say(Subject.Axes), axe2 = SubjectText.Adjective(Subject.Axes);
            // The wording for the axes subject must now include the scythe words, since the custom
            // type takes its bonuses from axes.
            Wt(axes.Contains("scythes") && axe2.Contains("scythe"),
                "words: «" + axes + "», «" + axe2 + "»");
            // A 0.10 increased-damage row over axes must name the scythe when it is described as a
            // tree row.
            string line = StatText.DescribeMod(new Mod(Stat.DamagePct, 0.10f) { Form = Form.Inc, Overs = new[] { Subject.Axes } });
            Wt(line.Contains("scythe"), "tree row: " + line);

            // An addon reaches it the same way, by the name it gave.
            bool by = Attributes.Describe(new AttributeRow { Attribute = "DamagePct", Value = 0.1f,
                                                             Form = "increased", Chips = { id } }).Contains("scythe");
            // The same description is built a second time only to put its text in the report line.
            Wt(by, "a row of the type's own chip through the API: " +
                   Attributes.Describe(new AttributeRow { Attribute = "DamagePct", Value = 0.1f,
                                                          Form = "increased", Chips = { id } }));

            // Gems say «given weapons», and the bonus's «with scythes».
            Gems.GemDef cleave = Gems.GemCatalog.All.FirstOrDefault(d => d.Role == Gems.Role.Technique &&
                d.Replaces != 0 && !string.IsNullOrEmpty(d.Weapons) &&
                Gems.GemTechniques.KindChips(d).Contains(Subject.Polearms));
            // The query wants a technique gem that replaces something, names its weapons and
            // includes polearms among its kind chips; its «requires» wording must list scythes,
            // because the type takes skills from polearms.
            if (cleave == null)
            {
                Wt(false, "no polearm technique in the catalog");
            }
            else
            {
                Wt(Gems.GemWeapons.RequiresWord(cleave).Contains("scythes"),
                    $"{cleave.Id}: requires «{Gems.GemWeapons.RequiresWord(cleave)}»");
            }
            // "tech-cleave" was put in the type's Gems list, so that gem must name scythes, carry
            // the type's own subject among its chips and count as listed for the item.
            Gems.GemDef own_cleave = Gems.GemCatalog.Find("tech-cleave");
            bool listed = own_cleave != null &&
                Gems.GemWeapons.RequiresWord(own_cleave).Contains("scythes") &&
                own_cleave.Chips.Contains(own) &&
                Gems.GemWeapons.Listed(axe, "tech-cleave");
            // Null chips are printed as an empty list, so a missing gem still gives a readable
            // report line.
            Wt(listed, $"listed gem tech-cleave: requires «{Gems.GemWeapons.RequiresWord(own_cleave)}», chips " +
                       $"{string.Join(",", (own_cleave?.Chips ?? new Subject[0]).Select(c => c.ToString()))}");

            // A gem for the other axe does not name a scythe.
            Gems.GemDef haul = Gems.GemCatalog.Find("tech-haul");
            // This check runs only when "tech-haul" exists in the catalog; when it is missing,
            // nothing is counted.
            if (haul != null)
            {
                Wt(!Gems.GemWeapons.RequiresWord(haul).Contains("scythes"),
                    "an axe gem not listed does not name scythes (bonuses are not skills): «" +
                    Gems.GemWeapons.RequiresWord(haul) + "»");
            }

            // The level: how it drops, by the thing it goes into.
            int level = CraftLevel.OfPrefab("AtgeirBronze");
            // The base level comes from the prefab's registered biome, so it must equal the Plains
            // level.
            Wt(level == BiomeLevels.Of(Heightmap.Biome.Plains),
                $"base level {level} (Plains {BiomeLevels.Of(Heightmap.Biome.Plains)})");

            // An implicit, and that it strengthens the item.
            var implicits = Selnotix.Api.Items.Implicits(axe);
            // An implicit rolled between 10 and 10 can only be 10, so the value and the shown text
            // must both contain 10.
            Wt(implicits.Count == 1 && implicits[0].Value == 10 &&
               implicits[0].Text.Contains("10"),
                "implicit: " + string.Join("; ", implicits.Select(i => i.Id + "=" + i.Value + " «" + i.Text + "»")));
            // The "Melee" chip and the value 10 of the "increased" DamagePct implicit must turn
            // into a DamagePct mod over Melee worth 0.10, checked to within 0.001.
            Wt(Implicits.Mods(axe).Any(m => m.Key == Stat.DamagePct &&
                m.Overs != null && m.Overs.Contains(Subject.Melee) && Mathf.Abs(m.Value - 0.10f) < 0.001f),
                "the implicit gives +10% melee damage");

            // Cleanup happens only on this normal path; the early exits above return before it.
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  weapon-types: " + (wtBad == 0 ? "OK" : wtBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // The first-run page picks how fast the character grows: a factor on
        // the craft-XP multiplier, the level cap, Eureka's cap, the runestones
        // counted. Three plain presets and Custom.

        private static int CraftPace(PassiveTree.UI.SetupWizard wiz)
        {
            // Returns how many checks failed, so the caller can add the result to its own count.
            int bad = 0;
            // Without a "craft" page nothing else can be checked, so that one missing page counts
            // as a single failure.
            if (!wiz.ShowStep("craft"))
            {
                Line("  ! setup wizard: no craft progression page  ! FAIL");
                return 1;
            }
            // These four settings are saved before any preset is picked, because each pick
            // rewrites them; they are written back at the end.
            float crMult = Plugin.CraftXpMultiplier.Value;
            int crLevels = Plugin.CraftLevelPoints.Value;
            int crEureka = Plugin.EurekaPoints.Value;
            int crRunes = Plugin.MaxRunesCounted.Value;
            CraftProgress cp = Progress.Current?.Craft;
            // Only presets 0 to 2 are clicked; index 3 is Custom, which is reached below through a
            // value rather than a click.
            for (int i = 0; i < 3; i++)
            {
                bool ok = wiz.PickCraftPace(i);
                // The expected craft-XP multiplier is the preset's factor times 0.75; a factor of
                // 2, for example, must give 1.5.
                float xp = 0.75f * CraftProgressionPreset.Xp[i];
                // Without a craft record the level is read as 1 and free points as 0, so the level
                // and points checks still hold.
                int lvl = cp != null ? cp.Level : 1;
                int avail = cp?.Available ?? 0;
                // One boolean folds together the config values, the live caps, the matching
                // runestone cap, the chosen index, both wizard texts and the character's current
                // state, so any mismatch counts as one failure for that preset.
                bool values = ok &&
                              Mathf.Abs(Plugin.CraftXpMultiplier.Value - xp) < 0.001f &&
                              Plugin.CraftLevelPoints.Value == CraftProgressionPreset.Levels[i] &&
                              CraftProgress.LevelCap == CraftProgressionPreset.Levels[i] &&
                              Eureka.Cap == CraftProgressionPreset.Eureka[i] &&
                              Runestones.CraftCap == CraftProgressionPreset.Runestones[i] * Runestones.CraftPerRune &&
                              CraftProgressionPreset.Current == i &&
                              wiz.CraftPaceButtonText == CraftProgressionPreset.Name(i) &&
                              wiz.CraftPaceAboutText == CraftProgressionPreset.Caption() &&
                              lvl <= CraftProgress.LevelCap + 1 && avail >= 0 &&
                              (cp == null || cp.EurekaPoints <= Eureka.TotalCap);
                if (!values) bad++;
                Line($"  craft pace {CraftProgressionPreset.Name(i)}: craft XP {Plugin.CraftXpMultiplier.Value:0.####} (expected {xp:0.####}), level cap {CraftProgress.LevelCap}, " +
                     $"eureka {Eureka.Cap}/profession, runestones {Plugin.MaxRunesCounted.Value}; character level {lvl}, free points {avail}, eureka {cp?.EurekaPoints ?? 0}/{Eureka.TotalCap}; " +
                     "tip '" + CraftProgressionPreset.Tip(i) + "'" + (values ? "" : "  ! FAIL"));
            }
            // A level cap past the preset's gives Custom — by the value.
            DifficultyAdmin.Set<int>(Plugin.CraftLevelPoints, 300);
            // A level cap of 300 matches no preset, so the chosen index must turn to 3 (Custom),
            // and Select(3) must refuse to pick Custom directly.
            bool custom = CraftProgressionPreset.Current == 3 &&
                          !CraftProgressionPreset.Select(3);
            if (!custom) bad++;
            Line($"  craft pace with 300 levels: '{CraftProgressionPreset.Name(CraftProgressionPreset.Current)}' (expected Custom), tip '" +
                 CraftProgressionPreset.About() + "'" + (custom ? "" : "  ! FAIL"));
            Line("  craft pace caption: '" + CraftProgressionPreset.Caption() + "'");
            // The curve figures are read once with the default setting and once with 0.9751 set as
            // an override, which is removed right after that single read.
            double q = CraftProgressionModel.Quadratic;
            double atHundred = CraftProgressionModel.Cost(250);
            Tunables.TestSet("craft.curve.quadratic", 0.9751f);
            double atWasCurve = CraftProgressionModel.Cost(250);
            Tunables.TestSet("craft.curve.quadratic", null);
            // The expected values are 3 for the quadratic, 248356 XP for 250 levels, and 121800 XP
            // with 0.9751; Earned must turn 248356 XP back into exactly 250 levels.
            bool curveOk = Math.Abs(q - 3) < 1e-6 &&
                           Math.Abs(atHundred - 248356) < 1 && Math.Abs(atWasCurve - 121800) < 1 &&
                           CraftProgressionModel.Earned(atHundred) == 250;
            if (!curveOk) bad++;
            Line($"  craft curve: quadratic {q:0.####} (expected 3), " +
                 $"XP for 250 levels {atHundred:0} (expected 248356), with the old 0.9751 {atWasCurve:0} (expected 121800)" +
                 (curveOk ? "" : "  ! FAIL"));
            // Restore the craft pace exactly.
            DifficultyAdmin.Set<float>(Plugin.CraftXpMultiplier, crMult);
            // The levels setting is written back even though the presets already changed it,
            // because the 300-level check above left it at 300.
            DifficultyAdmin.Set<int>(Plugin.CraftLevelPoints, crLevels);
            DifficultyAdmin.Set<int>(Plugin.EurekaPoints, crEureka);
            DifficultyAdmin.Set<int>(Plugin.MaxRunesCounted, crRunes);
            Line("  restored craft pace '" + CraftProgressionPreset.Name(CraftProgressionPreset.Current) + "'");
            // Only a count is returned; the caller keeps the wizard open and goes on to the
            // interface page.
            return bad;
        }

        // ------------------------------------------------------------------
        // A fresh wizard is opened on the tree window's root, and the wizard's
        // difficulty step appears with the four drop rates. Every control is
        // clicked, every shown text asserted, a screenshot taken; the slider
        // to 150% lands on Custom.

        private static IEnumerator Welcome1020(Player p)
        {
            ErrStart();
            // The drop-rate setting is saved before any preset is clicked and written back after
            // the Custom check.
            ConfigEntry<float> entry = LootSystem.DropRateEntry;
            if (entry == null) { Line("  ! drop rate setting is not bound"); yield break; }
            float was = entry.Value;
            PassiveTree.UI.TreeWindow.Ensure();
            PassiveTree.UI.TreeWindow w = PassiveTree.UI.TreeWindow.Instance;
            bool opened = !PassiveTree.UI.TreeWindow.IsOpen;
            if (opened) w.Open();
            // Waits up to 120 half-second steps, about 60 seconds, while the window is still
            // building, then half a second more before reading its root.
            for (int i = 0; i < 120 && w.Building; i++)
                yield return new WaitForSecondsRealtime(0.5f);
            yield return new WaitForSecondsRealtime(0.5f);
            Transform parent = w.RootTransform;
            if (parent == null) { if (opened) w.Close(); Line("  ! tree window has no root; errors: " + ErrStop()); yield break; }
            // The wizard is placed under the tree window's root, so the window must exist and be
            // open first.
            PassiveTree.UI.SetupWizard wiz = PassiveTree.UI.SetupWizard.OpenForTest(parent, player: false);
            if (wiz == null || !wiz.ShowStep("difficulty"))
            { PassiveTree.UI.SetupWizard.CloseForTest(); if (opened) w.Close(); Line("  ! setup wizard: no difficulty page; errors: " + ErrStop()); yield break; }
            // A "progress" page that can be shown is reported as a failure; the call is made only
            // to probe for it.
            if (wiz.ShowStep("progress")) Line("  ! setup wizard still has the progress and points step  ! FAIL");
            else Line("  the first-run setup has no progress and points step");
            // Moves back to the difficulty page, whatever the probe above did.
            wiz.ShowStep("difficulty");
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            // every drop rate: text, About and config value asserted
            int bad = 0;
            // Four presets are clicked in turn; index 4 is Custom and is reached below by setting
            // a value.
            for (int i = 0; i < 4; i++)
            {
                bool ok = wiz.PickDropRate(i);
                yield return new WaitForSecondsRealtime(0.2f);
                // The live drop rate must be the preset's multiplier times 0.25; a multiplier of
                // 2, for example, must give 0.5.
                float mult = DropRatePreset.Values[i], drop = LootSystem.DropRate, rate = mult * 0.25f;
                string name = DropRatePreset.NamesMarked()[i];
                // A preset passes only when the click worked, the setting and live rate match, the
                // preset index matches, and the button and about texts match the marked name and
                // the tip.
                bool values = ok && Mathf.Abs(entry.Value - mult) < 0.001f &&
                              Mathf.Abs(drop - rate) < 0.0001f &&
                              DropRatePreset.Current == i &&
                              wiz.DropRateButtonText == name &&
                              wiz.DropRateAboutText == DropRatePreset.Tip(i);
                if (!values) bad++;
                Line($"  t1116 {name}: config {entry.Value:0.##} (expected {mult:0.##}), " +
                     $"LootSystem.DropRate {drop:0.###} (expected {rate:0.###}), " +
                     "button '" + wiz.DropRateButtonText + "', about '" + wiz.DropRateAboutText + "'" +
                     (values ? "" : "  ! FAIL"));
                // Each preset gets its own numbered screenshot.
                yield return Shot("welcome1020-" + i, 0.25f);
            }
            // the slider to a value off every rung: Custom
            DifficultyAdmin.Set<float>(entry, 1.5f);
            // A value of 1.5 sits on no preset rung, so the preset must read as Custom (index 4),
            // Select(4) must refuse, and the setting must keep 1.5.
            bool onCustom = DropRatePreset.Current == 4 &&
                            !DropRatePreset.Select(4) &&
                            Mathf.Abs(entry.Value - 1.5f) < 0.001f;
            if (!onCustom) bad++;
            Line($"  t1116 slider 150%: shown as '" + DropRatePreset.Name(DropRatePreset.Current) +
                 "' (expected Custom), tip '" + DropRatePreset.About() + "'" + (onCustom ? "" : "  ! FAIL"));
            // The drop rate is set back before the craft-pace checks, and CraftPace sets back its
            // own settings.
            DifficultyAdmin.Set<float>(entry, was);
            // craft pace: three presets, Custom by the value
            bad += CraftPace(wiz);
            // the interface page: the switch is shown
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            // The wizard is opened again with charSheet true, because the interface page is looked
            // for only in that form of the wizard.
            PassiveTree.UI.SetupWizard.CloseForTest();
            wiz = PassiveTree.UI.SetupWizard.OpenForTest(parent, player: true);
            bool page = wiz != null && wiz.ShowStep("interface");
            yield return new WaitForSecondsRealtime(0.4f);
            // Only active text objects under the window root are collected, so the switch counts
            // only when its label is actually shown.
            var pageTexts = parent.GetComponentsInChildren<TMPro.TMP_Text>(false).Select(t => t.text).ToList();
            bool shown = page && pageTexts.Contains(L.Id(
                "setup.interface.equipment", "Equipment window"));
            if (!shown) bad++;
            Line($"  t1230 interface page: shown {page}, 'Equipment window' switch {shown}{(shown ? "" : "  ! FAIL")}");
            yield return Shot("welcome1020-interface", 0.25f);
            // Closes the wizard and then the window if the test opened it, leaving the screen as it was before the test.
            PassiveTree.UI.SetupWizard.CloseForTest();
            if (opened) w.Close();
            Line($"  restored drop rate {entry.Value:0.##} (was {was:0.##})");
            Line(bad == 0 ? "  welcome drop rate: OK" : $"  welcome drop rate: {bad} problem(s)");
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Collects prefab names with a search radius, then removes every world object of those
        /// prefabs that lies within that radius of centre and at height 4000 or below, and returns
        /// how many it removed. Three FrozenKing phase prefabs and their persistent death-effect
        /// spawns get 300, Eikthyr gets 80, and destructibles from the "morkhalla_endcap01" room
        /// get 300. When the scene or the ZDO manager is missing, it removes nothing and returns 0.
        /// </summary>
        internal static int WorldClean1023(Vector3 centre)
        {
            ZNetScene scene = ZNetScene.instance;
            ZDOMan dm = ZDOMan.instance;
            if (scene == null || dm == null) return 0;
            var names = new Dictionary<string, float>();
            // Adds a prefab name with radius 300, then follows its Character death effects that
            // have a persistent ZNetView and a registered prefab, so objects spawned on death are
            // removed too. A depth above 4 or a name already in the map stops the walk, which
            // keeps loops of effects from recursing forever.
            void Kel(string name, int depth)
            {
                if (depth > 4 || names.ContainsKey(name)) return;
                // The name is added before the prefab is looked up, so a name with no prefab in
                // the scene is still searched for.
                names[name] = 300f;
                GameObject prefab = scene.GetPrefab(name);
                Character chr = prefab != null ? prefab.GetComponent<Character>() : null;
                if (chr?.m_deathEffects?.m_effectPrefabs == null) return;
                foreach (var eff in chr.m_deathEffects.m_effectPrefabs)
                {
                    var view = eff != null && eff.m_prefab != null ? eff.m_prefab.GetComponent<ZNetView>() : null;
                    if (view != null && view.m_persistent && scene.GetPrefab(eff.m_prefab.name) != null)
                        Kel(eff.m_prefab.name, depth + 1);
                }
            }
            Kel("FrozenKing_0", 0);
            Kel("FrozenKing_p2", 0);
            Kel("FrozenKing_p3", 0);
            // Set after the walks, so the smaller 80 radius is used for Eikthyr even if a walk had
            // already added it.
            names["Eikthyr"] = 80f;
            foreach (DungeonDB.RoomData room in DungeonDB.GetRooms())
            {
                if ((room != null ? SoftRefName.PrefabName(room.m_prefab) : null) != "morkhalla_endcap01")
                    continue;
                // The room asset is loaded only to read its objects; Release in the finally block
                // runs even when reading throws, so each Load is always matched by a Release.
                room.m_prefab.Load();
                try
                {
                    foreach (ZNetView v in room.m_prefab.Asset.GetComponentsInChildren<ZNetView>(false))
                    {
                        if (v == null || v.GetComponent<Destructible>() == null) continue;
                        string pfab = v.gameObject.name;
                        // Object names inside the asset may carry a suffix such as "Rock (3)";
                        // cutting at " (" gives "Rock", the prefab name. An index of 0 is left
                        // alone so the name never becomes empty.
                        int at = pfab.IndexOf(" (", StringComparison.Ordinal);
                        if (at > 0) pfab = pfab.Substring(0, at);
                        // Names already in the map keep their radius, so the destructible scan
                        // never overrides a boss entry.
                        if (scene.GetPrefab(pfab) != null && !names.ContainsKey(pfab)) names[pfab] = 300f;
                    }
                }
                finally
                {
                    room.m_prefab.Release();
                }
            }
            int removed = 0;
            var zdos = new List<ZDO>();
            foreach (var km in names)
            {
                // The list is reused for each prefab, so it is cleared before the next search.
                zdos.Clear();
                int height = 0;
                // The search runs in parts, with height carried between calls as its place; it is
                // called again until it returns true.
                while (!dm.GetAllZDOsWithPrefabIterative(km.Key, zdos, ref height)) { }
                foreach (ZDO id in zdos)
                {
                    if (id == null || !id.IsValid()) continue;
                    Vector3 at = id.GetPosition();
                    // Each prefab is measured against its own radius, so the same distance can
                    // remove a FrozenKing object and leave an Eikthyr one.
                    if (RcFlat(at - centre).magnitude > km.Value || at.y > 4000f) continue;
                    // A loaded object is removed through the scene after its owner claim, which
                    // also removes it from the network; an object with no loaded instance is
                    // removed by taking ownership of its ZDO and destroying that ZDO directly.
                    var go = scene.FindInstance(id.m_uid);
                    if (go != null)
                    {
                        go.GetComponent<ZNetView>()?.ClaimOwnership();
                        scene.Destroy(go);
                    }
                    else
                    {
                        if (!id.IsOwner()) id.SetOwner(ZDOMan.GetSessionID());
                        dm.DestroyZDO(id);
                    }
                    // Both kinds of removal count the same in the returned total.
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>
        /// Returns the first live character of the given prefab name that is not in seen, or null
        /// when there is none. Which character is returned when several match depends on the order
        /// GetAllCharacters gives; the set is only read here, never added to.
        /// </summary>
        private static Character FreshPhase1023(HashSet<Character> seen, string prefab)
        {
            foreach (Character chr in Character.GetAllCharacters())
            {
                if (chr == null || seen.Contains(chr)) continue;
                if (Utils.GetPrefabName(chr.gameObject) != prefab) continue;
                return chr;
            }
            return null;
        }
    }
}
