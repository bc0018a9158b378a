/*
 * Runs three in-game self-test coroutines and reports through Line, jaw and jba; each one waits
 * with yield between steps so equipment, UI and drops can settle in real frames. The local-defence
 * step gives the player a bronze chest and measures its own armour and the body armour. It then
 * writes a rolled local armour row into the chest's envelope, measures both again, and switches
 * the row to a character target to compare. The loot-filter step drives the inventory bar and the
 * filter window by invoking their buttons and takes screenshots. The loot-groups test saves every
 * loot switch, rate and gate, changes them one at a time, compares drop counts with a baseline,
 * restores them, captures the settings page, writes the report and quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // ============================================================
        //  localdef1204 (wave 204): item armour is finished locally, per item.
        //
        //  A local +N armour row raises the item's own armour (the tooltip value) and, worn, the character's armour by the same amount.
        //  An old global row of the same affix does not touch the item's own armour and keeps the chest multiplier; the local one has none.
        //  No global armour row rolls on body armour; rings and belts still roll global defence rows.
        // ============================================================
        private static IEnumerator LocalDefences1204Step(Player p)
        {
            ErrStart();
            // The wd value is passed by ref to every jar call below, and its bad field gives the
            // OK or problem count printed at the end.
            var check = new wd { bad = 0 };
            LootCatalog.Ensure();
            Rows(Array.Empty<Mod>());
            yield return W(ArenaBumpsMax);

            p.UnequipAllItems();
            yield return W(ArenaBumpsMax);

            // Without a chest nothing below can be measured, so the step logs the failure and ends
            // early, still calling ErrStop.
            ItemDrop.ItemData chest = Give(p, "ArmorBronzeChest");
            if (chest == null)
            {
                Line("  FAIL no body armour");
                ErrStop();
                yield break;
            }
            ItemTags chestTags = ItemTags.Of(chest);
            LootCatalog.AffixDef armourFlat = LootCatalog.Find("tree.armorflat.a0", 1);
            jar(armourFlat != null && armourFlat.Target == LootCatalog.Target.Local, "tree.armorflat.a0 (+N armour on worn armour) is local", ref check);
            jar(armourFlat != null && armourFlat.Generation && armourFlat.FitsTags(chestTags), "it rolls on a bronze chest", ref check);
            // The baseline is taken before any affix is added, so the later comparisons show only
            // the armour that the new row adds.
            float ownBefore = EquipmentDefences.Own(chest, chest.m_quality, -1f).Armour;
            p.EquipItem(chest, true);
            yield return W(ArenaBumpsMax);

            EquipmentDefences.Invalidate();
            float characterBefore = p.GetBodyArmor();
            // The chest is taken off again so that its envelope can be rewritten while it is not
            // worn.
            p.UnequipItem(chest, true);
            yield return W(0.2f);

            if (armourFlat != null)
            {
                // Picks the fifth tier when there are more than four and the last tier otherwise;
                // with three tiers this is index 2. At least one tier is required.
                LootCatalog.TierDef tier = armourFlat.Tiers[armourFlat.Tiers.Count > 4 ? 4 : armourFlat.Tiers.Count - 1];
                GearEnvelope envelope = GearEnvelope.Of(chest);
                // An item that has never rolled has no envelope, so a new one is made with a fresh
                // GUID, origin "selftest" and item level 100.
                if (envelope == null)
                {
                    envelope = new GearEnvelope();
                    envelope.Guid = Guid.NewGuid().ToString("N");
                    envelope.Origin = "selftest";
                    envelope.ItemLevel = 100;
                }
                // The fixed seed 7 makes the rolled value the same on every run.
                GearEnvelope.Affix affix = LootRoller.Rematerialize(armourFlat, tier, chestTags, new System.Random(7));
                envelope.Affixes.Add(affix);
                envelope.Write(chest);
                float rolled = affix.Mods[0].Value;
                float ownAfter = EquipmentDefences.Own(chest, chest.m_quality, -1f).Armour;
                jar(affix.Target == LootCatalog.Target.Local && rolled > 0f, string.Format("rolled +{0:0.#} as a local row ({1})", rolled, tier.Id), ref check);
                // Allows a 1 % shortfall plus 0.01 for rounding. With a roll of +20 the own armour
                // must rise by more than 19.79.
                jar(ownAfter - ownBefore > rolled * 0.99f - 0.01f, string.Format("own armour (tooltip) {0:0.#} -> {1:0.#} (+{2:0.#})", ownBefore, ownAfter, rolled), ref check);
                string text = StatText.DescribeMod(affix.ModAt(0));
                // Passes when the row text contains either the localised "item armour" label or
                // the words "on this item", whichever wording the text uses.
                jar(text.IndexOf(L.Id("item.attr.ArmorPct", "item armour"), StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("on this item", StringComparison.OrdinalIgnoreCase) >= 0, "text says it is this item's armour: «" + text + "»", ref check);
                p.EquipItem(chest, true);
                yield return W(ArenaBumpsMax);

                EquipmentDefences.Invalidate();
                float characterAfter = p.GetBodyArmor();
                jar(characterAfter - characterBefore > (ownAfter - ownBefore) * 0.99f - 0.01f, string.Format("character armour {0:0.#} -> {1:0.#} with the row (own +{2:0.#})", characterBefore, characterAfter, ownAfter - ownBefore), ref check);
                p.UnequipItem(chest, true);
                yield return W(0.2f);

                envelope = GearEnvelope.Of(chest);
                envelope.Affixes[envelope.Affixes.Count - 1].Target = LootCatalog.Target.Character;
                envelope.Write(chest);
                jar(Mathf.Abs(EquipmentDefences.Own(chest, chest.m_quality, -1f).Armour - ownBefore) < 0.01f, "an old global row does not touch the item's own armour", ref check);
                // MultFor with the character target must equal the chest slot multiplier, and
                // MultFor without a target must return 1 for the local row.
                jar(Mathf.Approximately(LootRoller.MultFor(armourFlat, chestTags, LootCatalog.Target.Character), LootRoller.SlotMult(chestTags)) && Mathf.Approximately(LootRoller.MultFor(armourFlat, chestTags), 1f), "old global row keeps the chest multiplier, the local one has none", ref check);
            }

            // The chest is checked only against the armour and general-defence stats, while rings
            // and belts are checked against the wider set of defence stats.
            Stat[] bodyStats = { Stat.ArmorFlat, Stat.ArmorPct, Stat.DefencesPct };
            Stat[] defenceStats = { Stat.ArmorFlat, Stat.ArmorPct, Stat.EvasionRating, Stat.EvasionRatingPct, Stat.ShieldFlat, Stat.ShieldPct, Stat.DefencesPct };
            string globalOnBody = null;
            int ringRows = 0;
            int beltRows = 0;
            ItemDrop.ItemData ring = Give(p, "PT_RingIron");
            ItemDrop.ItemData belt = Give(p, "BeltStrength");
            // A ring or belt that was not given leaves its tags null, and its count then stays at
            // zero.
            ItemTags ringTags = ring != null ? ItemTags.Of(ring) : null;
            ItemTags beltTags = belt != null ? ItemTags.Of(belt) : null;
            foreach (LootCatalog.AffixDef def in LootCatalog.Affixes)
            {
                // Only affixes that generate, have positive weight and target the character are
                // counted here, because only these are global rows that could roll.
                if (def.Generation && !(def.Weight <= 0f) && def.Target == LootCatalog.Target.Character)
                {
                    // Only the last matching id is kept, and it is used only in the failure
                    // message.
                    if (PlainDefence(def, bodyStats) && def.FitsTags(chestTags)) globalOnBody = def.Id;
                    if (ringTags != null && PlainDefence(def, defenceStats) && def.FitsTags(ringTags)) ringRows++;
                    if (beltTags != null && PlainDefence(def, defenceStats) && def.FitsTags(beltTags)) beltRows++;
                }
            }
            jar(globalOnBody == null, "no global armour row rolls on body armour" + (globalOnBody != null ? " (" + globalOnBody + ")" : ""), ref check);
            // A missing ring or belt counts as a pass, since there is nothing to roll on.
            jar(ring == null || ringRows > 0, string.Format("a ring still rolls global defence rows ({0})", ringRows), ref check);
            jar(belt == null || beltRows > 0, string.Format("a belt still rolls global defence rows ({0})", beltRows), ref check);
            // Removes the test items so that later steps start with the same inventory.
            p.GetInventory().RemoveItem(chest);
            if (ring != null) p.GetInventory().RemoveItem(ring);
            if (belt != null) p.GetInventory().RemoveItem(belt);
            Line("  localdef1204: " + (check.bad == 0 ? "OK" : check.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        private static IEnumerator LootFilterStep(Player p)
        {
            // The real-time waits used here keep running when Time.timeScale is zero, for example
            // while a menu pauses the game.
            InventoryGui.instance.Show(null, 1);
            yield return new WaitForSecondsRealtime(1f);

            RectTransform bar = InventoryGui.instance.m_info;
            // Logs the x position and scale of each clickable child of the inventory info bar, so
            // the screenshot can be checked against the numbers.
            foreach (Transform child in bar)
            {
                if (child.GetComponent<Selectable>() != null)
                    Line("  bar: " + child.name + " x " + ((RectTransform)child).anchoredPosition.x.ToString("0") + " scale " + child.localScale.x.ToString("0.##"));
            }
            yield return Shot("lootfilter-bar", ArenaBumpsMax);

            // The null-conditional calls mean a missing button or component skips the click, and
            // the log below then shows the window as not open.
            bar.Find("PT_LootFilter")?.GetComponent<Button>()?.onClick.Invoke();
            yield return new WaitForSecondsRealtime(0.6f);

            // Logs whether the window opened and which entries are in the very-rare filter group
            // at that moment.
            Line("  window open: " + LootFilterWindow.IsOpen + ", very rare: " + string.Join(AgComma, LootFilter.In(LootFilter.Group.UberRare)));
            yield return Shot("lootfilter-window", ArenaBumpsMax);

            // Finds the text element named "Plus" and clicks the Button on its parent, which opens
            // the picker shown in the next screenshot.
            LootFilterWindow.Instance.GetComponentsInChildren<TextMeshProUGUI>().FirstOrDefault(x => x.name == "Plus")?.transform.parent.GetComponent<Button>()?.onClick.Invoke();
            yield return new WaitForSecondsRealtime(0.6f);

            yield return Shot("lootfilter-picker", ArenaBumpsMax);

            LootFilterWindow.Hide();
            InventoryGui.instance.Hide();
            // One rune is dropped at the end so that a real ground drop goes through whatever the
            // filter now applies.
            ItemDrop.ItemData rune = Give(p, "PT_RuneOfCorruption");
            if (rune != null)
            {
                p.DropItem(p.GetInventory(), rune, 1);
                yield return new WaitForSecondsRealtime(1f);
            }
        }

        // ============================================================
        // lootgroups (wave 209)
        //
        // The loot groups: equipment, currency, gems and uniques. Each group and each source
        // has its own switch; equipment, currency and gems have their own factor on the drop rate.
        //
        // This arena rolls enemies and chests repeatedly, counts per group, and checks:
        //   A. baseline: what drops from enemies and from chests;
        //   B. a group switched off from enemies — none of that group, the others unchanged;
        //      equipment switched off from enemies leaves chests theirs;
        //   C. the equipment factor at 400 % — uniques, gems and currency unchanged;
        //   D. the equipment factor at 0 % — no equipment, uniques still drop;
        //   E. the currency factor at 200 % — doubled, equipment unchanged;
        //   F. the gem factor at 0 % — no gems;
        //   G. the currency gate: none lets a fate rune drop in the Meadows, the biome
        //      gate holds it back without the Mountains;
        //   H. the equipment gate: with nothing crafted the first-craft gate holds equipment
        //      back, no gate lets it drop;
        //   J. the overall drop-rate step «Frequent» sets all three factors to 200 %.
        //
        // All settings are restored after the test. The gate check (H) acts on the player
        // itself (m_customData["pt.crafted"]) and puts back what it found.
        // ============================================================
        private static IEnumerator LootGroupsTest(Player p)
        {
            // The wq value carries the player, the report builder and the failure count, and is
            // passed by ref to each helper.
            var arena = new wq();
            arena.p = p;
            arena.sb = new StringBuilder();
            // Any exception from SetGodMode is swallowed, so the test still runs if god mode
            // cannot be set.
            try
            {
                arena.p.SetGodMode(true);
            }
            catch
            {
            }
            yield return new WaitForSecondsRealtime(1f);

            LootSystem.Group equipment = LootSystem.Group.Equipment;
            LootSystem.Group currency = LootSystem.Group.Currency;
            LootSystem.Group gems = LootSystem.Group.Gems;
            LootSystem.Group uniques = LootSystem.Group.Uniques;
            // Every group-and-source switch is saved and then turned on, so the baseline sees all
            // groups from all sources. The loop near the end restores each one.
            var savedAllow = new List<(ConfigEntry<bool> Entry, bool Value)>();
            foreach (LootSystem.Group group in Enum.GetValues(typeof(LootSystem.Group)))
            {
                foreach (LootSystem.From from in Enum.GetValues(typeof(LootSystem.From)))
                {
                    ConfigEntry<bool> entry = LootSystem.AllowEntry(group, from);
                    savedAllow.Add((entry, entry.Value));
                    entry.Value = true;
                }
            }
            float savedDrop = LootSystem.DropRateEntry.Value;
            float savedCurrency = LootSystem.CurrencyRateEntry.Value;
            float savedGems = LootSystem.GemRateEntry.Value;
            // All three rate factors start at 100 %, so each later step changes exactly one factor
            // from a known starting point.
            LootSystem.DropRateEntry.Value = 1f;
            LootSystem.CurrencyRateEntry.Value = 1f;
            LootSystem.GemRateEntry.Value = 1f;
            arena.fails = 0;

            // The jax tuple is compared here as equipment, currency, gems and uniques in Item1 to
            // Item4. Each call gets its own number, 1 to 15 across the test.
            var baseEnemies = jax("creature", 1, ref arena);
            var baseChests = jax("chest", 2, ref arena);
            jaw("baseline enemies: " + jaz(baseEnemies), ref arena);
            jaw("baseline chests: " + jaz(baseChests), ref arena);

            LootSystem.AllowEntry(equipment, LootSystem.From.Enemies).Value = false;
            var noGear = jax("creature", 3, ref arena);
            // Equipment must be exactly zero, while the other groups are compared with the
            // baseline through jay rather than for exact equality.
            jba("equipment off from enemies", noGear.Item1 == 0 && jay(noGear.Item2, baseEnemies.Item2) && jay(noGear.Item3, baseEnemies.Item3) && jay(noGear.Item4, baseEnemies.Item4), jaz(noGear), ref arena);
            var chestsNoGear = jax("chest", 4, ref arena);
            // The equipment switch is set for the Enemies source only, so chest equipment is
            // compared with the chest baseline.
            jba("  chests keep their equipment", jay(chestsNoGear.Item1, baseChests.Item1), jaz(chestsNoGear), ref arena);
            LootSystem.AllowEntry(equipment, LootSystem.From.Enemies).Value = true;

            LootSystem.AllowEntry(currency, LootSystem.From.Enemies).Value = false;
            var noCurrency = jax("creature", 5, ref arena);
            jba("currency off from enemies", noCurrency.Item2 == 0 && jay(noCurrency.Item1, baseEnemies.Item1) && jay(noCurrency.Item3, baseEnemies.Item3) && jay(noCurrency.Item4, baseEnemies.Item4), jaz(noCurrency), ref arena);
            LootSystem.AllowEntry(currency, LootSystem.From.Enemies).Value = true;

            LootSystem.AllowEntry(uniques, LootSystem.From.Enemies).Value = false;
            var noUniques = jax("creature", 6, ref arena);
            jba("uniques off from enemies", noUniques.Item4 == 0 && jay(noUniques.Item1, baseEnemies.Item1) && jay(noUniques.Item2, baseEnemies.Item2), jaz(noUniques), ref arena);
            LootSystem.AllowEntry(uniques, LootSystem.From.Enemies).Value = true;

            LootSystem.AllowEntry(gems, LootSystem.From.Enemies).Value = false;
            var noGems = jax("creature", 7, ref arena);
            jba("gems off from enemies", noGems.Item3 == 0 && jay(noGems.Item2, baseEnemies.Item2) && jay(noGems.Item4, baseEnemies.Item4), jaz(noGems), ref arena);
            LootSystem.AllowEntry(gems, LootSystem.From.Enemies).Value = true;

            // The drop-rate entry acts as the equipment factor; at 4 the other three groups are
            // expected to stay near the baseline.
            LootSystem.DropRateEntry.Value = 4f;
            var gear400 = jax("creature", 8, ref arena);
            jba("equipment rate 400%: uniques, gems and currency unchanged", jay(gear400.Item4, baseEnemies.Item4) && jay(gear400.Item3, baseEnemies.Item3) && jay(gear400.Item2, baseEnemies.Item2), jaz(gear400), ref arena);

            LootSystem.DropRateEntry.Value = 0f;
            var gear0 = jax("creature", 9, ref arena);
            jba("equipment rate 0%: no equipment, uniques still drop", gear0.Item1 == 0 && jay(gear0.Item4, baseEnemies.Item4), jaz(gear0), ref arena);
            LootSystem.DropRateEntry.Value = 1f;

            LootSystem.CurrencyRateEntry.Value = 2f;
            var currency200 = jax("creature", 10, ref arena);
            // Expects about double the baseline currency, within the larger of 20 and
            // ArenaBumpsMax times the baseline. With a baseline of 100 the count must lie within
            // that margin of 200.
            jba("currency rate 200%", Mathf.Abs(currency200.Item2 - 2f * baseEnemies.Item2) <= Mathf.Max(20f, ArenaBumpsMax * baseEnemies.Item2) && jay(currency200.Item1, baseEnemies.Item1), jaz(currency200), ref arena);
            LootSystem.CurrencyRateEntry.Value = 1f;

            LootSystem.GemRateEntry.Value = 0f;
            var gems0 = jax("creature", 11, ref arena);
            jba("gem rate 0%", gems0.Item3 == 0 && jay(gems0.Item2, baseEnemies.Item2), jaz(gems0), ref arena);
            LootSystem.GemRateEntry.Value = 1f;

            // Going by this test's messages, currency gate 3 means no gate and 2 means the biome
            // gate.
            ConfigEntry<int> currencyGate = LootSystem.GateEntry(currency);
            int savedCurrencyGate = currencyGate.Value;
            currencyGate.Value = 3;
            int fateNoGate = jbb("PT_GreatRuneOfFate", 12, ref arena);
            string mountains = BiomeSector.GetBiomeName(Heightmap.Biome.Mountain);
            bool knewMountains = arena.p.m_knownBiome.Remove(mountains);
            currencyGate.Value = 2;
            int fateBiomeGate = jbb("PT_GreatRuneOfFate", 13, ref arena);
            if (knewMountains) arena.p.m_knownBiome.Add(mountains);
            currencyGate.Value = savedCurrencyGate;
            jba("currency gate: none lets Fate drop in the Meadows, biome holds it back", fateNoGate > 0 && fateBiomeGate == 0, string.Format("no gate {0}, biome gate without the Mountains {1}", fateNoGate, fateBiomeGate), ref arena);

            ConfigEntry<int> equipmentGate = LootSystem.GateEntry(equipment);
            int savedEquipmentGate = equipmentGate.Value;
            arena.p.m_customData.TryGetValue("pt.crafted", out string savedCrafted);
            arena.p.m_customData["pt.crafted"] = "";
            // Going by this test's messages, equipment gate 1 is the first-craft gate and 3 means
            // no gate.
            equipmentGate.Value = 1;
            int firstCraftGate = jbc(14, ref arena);
            equipmentGate.Value = 3;
            int noEquipmentGate = jbc(15, ref arena);
            equipmentGate.Value = savedEquipmentGate;
            if (savedCrafted != null) arena.p.m_customData["pt.crafted"] = savedCrafted;
            else arena.p.m_customData.Remove("pt.crafted");
            jba("equipment gate: first craft with nothing crafted holds equipment back, no gate lets it drop", firstCraftGate == 0 && noEquipmentGate > 0, string.Format("first-craft gate {0}, no gate {1}", firstCraftGate, noEquipmentGate), ref arena);

            // Selecting preset step 1 must set all three rate entries to 2 and report itself as
            // the current step.
            bool selected = DropRatePreset.Select(1);
            jba("overall drop rate step «Frequent» sets all three groups", selected && DropRatePreset.Current == 1 && Mathf.Approximately(LootSystem.DropRateEntry.Value, 2f) && Mathf.Approximately(LootSystem.CurrencyRateEntry.Value, 2f) && Mathf.Approximately(LootSystem.GemRateEntry.Value, 2f), string.Format("equipment {0}, currency {1}, gems {2}, step {3}", LootSystem.DropRateEntry.Value, LootSystem.CurrencyRateEntry.Value, LootSystem.GemRateEntry.Value, DropRatePreset.Current), ref arena);

            LootSystem.CurrencyRateEntry.Value = savedCurrency;
            LootSystem.DropRateEntry.Value = savedDrop;
            LootSystem.GemRateEntry.Value = savedGems;
            LootSystem.CurrencyRateEntry.Value = savedCurrency;
            LootSystem.DropRateEntry.Value = savedDrop;
            foreach ((ConfigEntry<bool> entry, bool value) in savedAllow)
                entry.Value = value;
            // The summary line is written through jaw, like every other result in this test.
            jaw(arena.fails == 0 ? "ALL PASS" : arena.fails + " FAIL", ref arena);

            TreeWindow.Ensure();
            // The settings window is opened from the tree window's root, so the tree window is
            // made to exist and then shown first.
            if (!TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
            yield return new WaitForSecondsRealtime(0.8f);

            SettingsWindow.Toggle(TreeWindow.Instance.Root);
            yield return new WaitForSecondsRealtime(0.6f);

            SettingsWindow settings = SettingsWindow.Instance;
            // A settings window that fails to open or a missing "loot" page is reported as false
            // rather than stopping the test.
            bool opened = settings != null && settings.OpenPage("loot");
            jaw(string.Format("settings page «Loot and drops» opened {0}, host can edit {1}", opened, DifficultyAdmin.CanEdit), ref arena);
            // Screenshots go next to the report file with its extension removed. Without a report
            // path they go into the BepInEx config folder under "pov-lootgroups".
            string shotBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-lootgroups") : Path.ChangeExtension(Out, null);
            yield return new WaitForSecondsRealtime(0.8f);

            // CaptureScreenshot writes the file at the end of the frame, so the waits after it
            // give the capture time to finish before the view changes.
            ScreenCapture.CaptureScreenshot(shotBase + "-settings-top.png");
            yield return new WaitForSecondsRealtime(0.5f);

            settings?.ScrollTo(0f);
            yield return new WaitForSecondsRealtime(0.8f);

            ScreenCapture.CaptureScreenshot(shotBase + "-settings-bottom.png");
            yield return new WaitForSecondsRealtime(0.8f);

            SettingsWindow.Hide();
            // The report is written to disk only when an output path is set, and this happens
            // after all checks and captures.
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, arena.sb.ToString());
            yield return new WaitForSecondsRealtime(1f);

            // The test ends by quitting the game, so nothing can run after this coroutine.
            Application.Quit();
        }
    }
}
