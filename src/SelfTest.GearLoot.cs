/*
 * Exercises the loot pipeline against a live player and prints one line per check. It loads the
 * affix catalog, can write affix value ranges as JSON, and rolls affixes onto sample gear and
 * prints them. It then checks hand-built affix envelopes, equip stat changes, runes and
 * disenchanting, and samples thousands of seeded drop rolls per boss, creature and level. Items
 * get affixes through LootRoller.Generate or GearEnvelope.Write and are read back through
 * GearEnvelope.Of, and every reroll first clears the "pt.gear" custom data key. The two yields let
 * equip and unequip settle before stats are read, and fixed seeds make the output repeat from run
 * to run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using Random = System.Random;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Runs as a coroutine because the equip check must wait in real time. Steps run strictly
        /// in order: several later checks reuse the sword from the first roll and the shared rng,
        /// so reordering changes both the results and the printed rolls.
        /// </summary>
        // A JSON string: the text in quotes, with quotes and backslashes escaped and control
        // characters dropped.
        private static string JsonQuote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "") if (c == '"' || c == '\\') sb.Append('\\').Append(c); else if (c >= 0x20) sb.Append(c);
            return sb.Append('"').ToString();
        }

        // A number as the export writes it: whole numbers bare, others to two places, always with a dot.
        private static string JsonNumber(float v) =>
            Mathf.Abs(v - Mathf.Round(v)) < 1e-3f
                ? Mathf.RoundToInt(v).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        // Puts what a disenchant returns into the player's bag; a missing prefab or a zero amount gives nothing.
        private static void GrantDrop(Player p, ItemDrop drop, int amount)
        {
            if (drop == null || amount <= 0) return;
            p.GetInventory().AddItem(drop.gameObject.name, amount, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
        }

        private static IEnumerator GearLootStep(Player p)
        {
            Clear(p);
            LootCatalog.Load();
            Line("  catalog: affixes " + LootCatalog.Affixes.Count
                + ", currency " + LootCatalog.Currency.Count
                + ", problems " + LootCatalog.Problems.Count
                + (LootCatalog.Problems.Count > 0 ? " - " + LootCatalog.Problems[0] : ""));
            // Seeded so affix rolls repeat across runs. Every Generate call below draws from this
            // one stream, so adding or removing a roll shifts every later result.
            var rng = new Random(7);

            // The JSON export runs only when Out is set, and the file path is Out with
            // ".affixes.json" appended.
            if (!string.IsNullOrEmpty(Out))
            {
                var json = new StringBuilder("{");
                foreach (LootCatalog.AffixDef d in LootCatalog.Affixes)
                {
                    // Affixes without mods or with Generation off never roll, so they are left out
                    // of the export.
                    if (d.Mods.Count == 0 || !d.Generation)
                        continue;
                    if (!d.AutoText)
                    {
                        // Each entry is an array of three display strings: the low end, the high
                        // end and the top tier. Low falls back from T1 to T3 to the first listed
                        // tier, and high falls back from T5 to the last listed tier. T0 has no
                        // fallback, so affixes without it get an empty third string.
                        var low = d.Tier("T1") ?? d.Tier("T3") ?? (d.Tiers.Count > 0 ? d.Tiers[0] : null);
                        var high = d.Tier("T5") ?? (d.Tiers.Count > 0 ? d.Tiers[d.Tiers.Count - 1] : null);
                        var top = d.Tier("T0");
                        json.Append(JsonQuote(d.Id)).Append(":[")
                            .Append(JsonQuote(low != null ? string.Format(d.Shown, JsonNumber(low.Min)) : "")).Append(',')
                            .Append(JsonQuote(high != null ? string.Format(d.Shown, JsonNumber(high.Max)) : "")).Append(',')
                            .Append(JsonQuote(top != null ? string.Format(d.Shown, JsonNumber(top.Max)) : "")).Append("],");
                    }
                    else
                    {
                        // Auto-text affixes format through AutoTextValue instead of Shown and have
                        // no list fallback. An affix with neither T1 nor T3 exports an empty low
                        // string.
                        var low = d.Tier("T1") ?? d.Tier("T3");
                        var high = d.Tier("T5");
                        var top = d.Tier("T0");
                        json.Append(JsonQuote(d.Id)).Append(":[")
                            .Append(JsonQuote(low != null ? global::Selnotix.Api.AffixCatalog.Line(d, low.Min) : "")).Append(',')
                            .Append(JsonQuote(high != null ? global::Selnotix.Api.AffixCatalog.Line(d, high.Max) : "")).Append(',')
                            .Append(JsonQuote(top != null ? global::Selnotix.Api.AffixCatalog.Line(d, top.Max) : "")).Append("],");
                    }
                }
                // Drops the trailing comma left by the last entry. When nothing was appended the
                // builder holds only "{", so the result is "{}". With two affixes the output is
                // {"a":[...],"b":[...]}.
                if (json.Length > 1)
                    json.Length--;
                json.Append('}');
                File.WriteAllText(Out + ".affixes.json", json.ToString());
            }

            // Damage is read before Generate so the printed line shows the change made by the
            // rolled local affixes.
            ItemDrop.ItemData sword = Give(p, "SwordIron");
            float before = sword.GetDamage().GetTotalDamage();
            bool generated = LootRoller.Generate(sword, 77, ItemRarity.Rare, 0f, rng, "test", out string refusal);
            GearEnvelope envelope = GearEnvelope.Of(sword);
            // A value of -1 means no envelope was written. The "(<=2 each)" text is the expected
            // cap for a rare item, printed for comparison only.
            int prefixes = envelope?.Count(LootCatalog.Place.Prefix) ?? -1;
            int suffixes = envelope?.Count(LootCatalog.Place.Suffix) ?? -1;
            // The local stat is a fraction, so 0.25 prints as "+25%".
            float localDamage = GearEvaluator.Local(sword, Stat.DamagePct);
            Line("  rare sword: generated " + generated
                + (refusal != null ? " (" + refusal + ")" : "")
                + ", rarity " + Rarity.Of(sword)
                + ", prefixes " + prefixes
                + ", suffixes " + suffixes
                + " (<=2 each), local damage +" + (localDamage * 100f).ToString("0")
                + "%, damage " + before.ToString("0.#")
                + " -> " + sword.GetDamage().GetTotalDamage().ToString("0.#"));
            Line("  tags: " + ItemTags.Of(sword));

            // Weapons, armour, a cape and shields at item level 130, each printed with its tags
            // and slot multiplier and then rolled three times as rare.
            foreach (string name in new[] { "SwordIron", "SledgeIron", "KnifeChitin", "Bow", "StaffFireball", "ArmorIronChest", "HelmetTrollLeather", "ArmorFenringLegs", "CapeLinen", "ShieldIronTower", "ShieldIronBuckler", "ShieldBronzeBuckler" })
            {
                ItemDrop.ItemData item = Give(p, name);
                if (item == null)
                {
                    Line("  " + name + ": no item");
                    continue;
                }
                ItemTags tags = ItemTags.Of(item);
                Line("  " + name + " [" + tags + "] mult " + LootRoller.SlotMult(tags));
                for (int roll = 0; roll < 3; roll++)
                {
                    // The old envelope is removed before each roll. The round-trip check further
                    // down expects Generate to refuse an item that already has one.
                    item.m_customData.Remove("pt.gear");
                    LootRoller.Generate(item, 130, ItemRarity.Rare, 0f, rng, "test", out string why);
                    GearEnvelope rolled = GearEnvelope.Of(item);
                    if (rolled == null)
                    {
                        Line("    no envelope " + why);
                        continue;
                    }
                    foreach (GearEnvelope.Affix affix in rolled.Affixes)
                    {
                        LootCatalog.AffixDef def = affix.Definition;
                        string text;
                        // Auto-text affixes describe every mod through StatText and join them with
                        // AgComma. Other affixes format Shown with the first mod's Rolled value to
                        // two decimals. Both fall back to "?" when the definition or the mods are
                        // absent.
                        if (def != null && def.AutoText)
                        {
                            var parts = new List<string>();
                            for (int i = 0; i < affix.Mods.Count; i++)
                                parts.Add(StatText.DescribeMod(affix.ModAt(i)));
                            text = string.Join(AgComma, parts.ToArray());
                        }
                        else
                        {
                            text = def != null
                                ? string.Format(def.Shown, affix.Mods.Count > 0 ? affix.Mods[0].Rolled.ToString("0.##") : "?")
                                : "?";
                        }
                        // Each line shows P or S for prefix or suffix, then the tier, then the
                        // text with tags stripped, then the definition id in angle brackets.
                        Line("    " + (affix.Place == LootCatalog.Place.Prefix ? "P " : "S ") + affix.Tier + "  "
                            + ItemTooltip.StripTags(text) + "   <" + affix.Def + ">");
                    }
                    Line("    --");
                }
            }

            // Reads the envelope written by the first sword roll. Re-encoding the decoded envelope
            // must reproduce the same string exactly for the round trip to print true.
            string encoded = sword.m_customData["pt.gear"];
            GearEnvelope decoded = GearEnvelope.Decode(encoded);
            // The sword still carries its envelope, so a printed true means this second Generate
            // was refused.
            Line("  envelope: round trip " + (decoded != null && decoded.Encode() == encoded)
                + ", second generate refused " + (!LootRoller.Generate(sword, 77, ItemRarity.Rare, 0f, rng, "test", out _)));

            ItemDrop.ItemData chest = Give(p, "ArmorIronChest");
            // Accepts only a character-targeted affix whose first mod has no Overs, no Gates and
            // is not Form.More. For such a mod, equipping should raise the stat by exactly the
            // mod's Value.
            Predicate<GearEnvelope.Affix> plainCharacterMod = a =>
                a.Target == LootCatalog.Target.Character && a.Mods.Count > 0
                && (a.ModAt(0).Overs == null || a.ModAt(0).Overs.Length == 0)
                && (a.ModAt(0).Gates == null || a.ModAt(0).Gates.Length == 0)
                && a.ModAt(0).Form != Form.More;
            // Rerolls the chest up to 200 times until such an affix appears.
            int tries = 0;
            do
            {
                chest.m_customData.Remove("pt.gear");
                LootRoller.Generate(chest, 97, ItemRarity.Rare, 0f, rng, "test", out _);
                tries++;
            } while (tries < 200 && !(GearEnvelope.Of(chest)?.Affixes.Exists(plainCharacterMod) ?? false));
            GearEnvelope.Affix chestAffix = GearEnvelope.Of(chest)?.Affixes.Find(plainCharacterMod);
            if (chestAffix == null)
            {
                Line("  chest: no plain character affix after " + tries + " rolls");
            }
            else
            {
                // RawMod stores the stat as an int, so it is cast back to Stat before reading it from
                // the current progress.
                Stat stat = (Stat)chestAffix.Mods[0].Stat;
                float statBefore = Progress.Current.Stats.Get(stat);
                p.EquipItem(chest, true);
                // WaitForSecondsRealtime ignores Time.timeScale, so the wait lasts ArenaBumpsMax
                // seconds even while the game is paused or slowed.
                yield return new WaitForSecondsRealtime(ArenaBumpsMax);

                float statEquipped = Progress.Current.Stats.Get(stat);
                p.UnequipItem(chest, true);
                yield return new WaitForSecondsRealtime(ArenaBumpsMax);

                // After unequipping, the stat should return to statBefore, as the expected text in the
                // printed line states.
                float statAfter = Progress.Current.Stats.Get(stat);
                Line("  chest " + chestAffix.Def + " " + stat + ": " + statBefore.ToString("0.##")
                    + " -> equipped " + statEquipped.ToString("0.##")
                    + " -> unequipped " + statAfter.ToString("0.##")
                    + " (expected +" + chestAffix.Mods[0].Value.ToString("0.##") + " then back)");
            }

            ItemDrop.ItemData axe = Give(p, "AxeIron");
            float axeBefore = axe.GetDamage().GetTotalDamage();
            // A hand-built envelope fixes the affix instead of relying on a roll. Write stores it
            // on the axe, and Invalidate runs before damage is read so that read sees the written
            // envelope.
            new GearEnvelope
            {
                Guid = "t",
                ItemLevel = 130,
                Affixes =
                {
                    new GearEnvelope.Affix
                    {
                        // A quality affix of value 1 should raise axe damage while m_quality
                        // itself stays at 1, as the printed line expects.
                        Def = "gear.quality",
                        Tier = "T5",
                        Place = LootCatalog.Place.Prefix,
                        Target = LootCatalog.Target.Local,
                        Mods = { new GearEnvelope.RawMod { Stat = 924, Form = 1, Value = 1f, Rolled = 1f } }
                    }
                }
            }.Write(axe);
            ItemAffixes.Invalidate(axe);
            Line("  quality bonus +1: axe damage " + axeBefore.ToString("0.#")
                + " -> " + axe.GetDamage().GetTotalDamage().ToString("0.#")
                + ", m_quality " + axe.m_quality + " (stays 1)");

            foreach (string jewel in new[] { "PT_Jewel_WhisperOfNiflheim", "PT_Jewel_HeartOfElderRunes", "PT_Jewel_HeartOfFallenRunes" })
            {
                ItemDrop.ItemData item = Give(p, jewel);
                // KindProbe output is multi-line, so newlines become " / " to keep each jewel on
                // one printed line.
                Line("  " + jewel + " kind: " + (item != null ? ItemTooltip.KindProbe(item).Replace("\n", " / ") : "no item"));
            }

            ItemDrop.ItemData localSword = Give(p, "SwordIron");
            float localBefore = localSword.GetDamage().GetTotalDamage();
            // Value 0.25 is the applied fraction and Rolled 25 is the shown number. The printed
            // damage should rise by about a quarter.
            var localEnvelope = new GearEnvelope { Guid = "t2", ItemLevel = 77 };
            localEnvelope.Affixes.Add(new GearEnvelope.Affix
            {
                Def = "weapon.local-damage",
                Tier = "T4",
                Place = LootCatalog.Place.Prefix,
                Target = LootCatalog.Target.Local,
                Mods = { new GearEnvelope.RawMod { Stat = 12, Form = 2, Value = 0.25f, Rolled = 25f, Overs = new[] { 138 } } }
            });
            localEnvelope.Write(localSword);
            ItemAffixes.Invalidate(localSword);
            Line("  local damage +25%: sword " + localBefore.ToString("0.#") + " -> " + localSword.GetDamage().GetTotalDamage().ToString("0.#"));

            // A single bronze sword goes through the runes in order, and each rune acts on what
            // the previous one left. Spark appears twice, and the second use is expected to be
            // untargetable.
            ItemDrop.ItemData bronze = Give(p, "SwordBronze");
            var runes = new StringBuilder("  runes:");
            foreach (string rune in new[] { "PT_RuneOfSpark", "PT_RuneOfWeaving", "PT_RuneOfJarl", "PT_RuneOfAscent", "PT_GreatRuneOfOblivion", "PT_GreatRuneOfFate", "PT_RuneOfCorruption", "PT_RuneOfSpark" })
            {
                bool canTarget = RuneActions.CanTarget(rune, bronze);
                // Fixes the corruption outcome to Nothing so the corruption rune's result does not
                // depend on chance. The setting is not reset within this method.
                if (rune == "PT_RuneOfCorruption")
                    ItemCorruption.Forced = ItemCorruption.Outcome.Nothing;
                bool applied = canTarget && RuneActions.Apply(rune, bronze, out _, out _, null);
                // The label is shortened by the replacements: "PT_RuneOfSpark" becomes "Spark",
                // and "PT_GreatRuneOfFate" becomes "GreatFate" because "RuneOf" is removed before
                // "GreatRune" is checked. The mark after it is "+" when applied, "!" when
                // targetable but the apply failed, and "-" when not targetable. The brackets show
                // rarity, affix count and C if corrupted.
                runes.Append(" " + rune.Replace("PT_", "").Replace("RuneOf", "").Replace("GreatRune", "G")
                    + (applied ? "+" : canTarget ? "!" : "-")
                    + "[" + Rarity.Of(bronze) + " " + (GearEnvelope.Of(bronze)?.Affixes.Count ?? 0)
                    + (ItemCorruption.Is(bronze) ? " C" : "") + "]");
            }
            Line(runes + " (expected Spark+ Magic1, Weaving+ Magic2, Jarl+ Rare3, Ascent+ Rare4, Oblivion+ Rare3, Fate+ Rare3, Corruption+ C, Spark- )");

            // Each tuple gives a level, a rarity and the wanted affix count. The item is rerolled
            // up to 60 times to hit that count, and if it never does, the last roll is used.
            foreach (var (level, rarity, affixCount) in new[] { (1, ItemRarity.Magic, 1), (1, ItemRarity.Magic, 2), (1, ItemRarity.Rare, 4), (77, ItemRarity.Rare, 3), (130, ItemRarity.Rare, 4) })
            {
                ItemDrop.ItemData item = Give(p, "SwordIron");
                int attempts = 0;
                do
                {
                    item.m_customData.Remove("pt.gear");
                    LootRoller.Generate(item, level, rarity, 0f, rng, "test", out _);
                    attempts++;
                } while (attempts < 60 && (GearEnvelope.Of(item)?.Affixes.Count ?? 0) != affixCount);
                Disenchant.Returns(item, out int azurite, out int divine);
                // A missing envelope is treated as an empty affix list, so the tier list prints
                // empty.
                string tiers = string.Join(",", (GearEnvelope.Of(item)?.Affixes ?? new List<GearEnvelope.Affix>()).Select(x => x.Tier).ToArray());
                Line("  disenchant " + rarity + " lv" + level + " [" + tiers + "]: azurite " + azurite + ", divine " + divine);
                // Removes the sample sword so repeated rolls do not fill the inventory.
                p.GetInventory().RemoveItem(item);
            }

            ItemDrop.ItemData unique = Give(p, "SwordIron");
            LootRoller.Generate(unique, 130, ItemRarity.Rare, 0f, rng, "test", out _);
            // Rarity is overwritten after the rare roll, so the same affixes are priced as Unique
            // and then as Legendary.
            Rarity.Set(unique, ItemRarity.Unique);
            Disenchant.Returns(unique, out int uniqueAzurite, out int uniqueDivine);
            Line("  disenchant as Unique: azurite " + uniqueAzurite + ", divine " + uniqueDivine);
            Rarity.Set(unique, ItemRarity.Legendary);
            Disenchant.Returns(unique, out uniqueAzurite, out uniqueDivine);
            Line("  disenchant as Legendary: azurite " + uniqueAzurite + ", divine " + uniqueDivine);

            // Inventory counts match on the shared item name, so both dust names are taken from
            // their prefabs first.
            string azuriteName = ObjectDB.instance.GetItemPrefab("PT_AzuriteDust").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            string divineName = ObjectDB.instance.GetItemPrefab("PT_DivineAzuriteDust").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            int azuriteBefore = p.GetInventory().CountItems(azuriteName, -1, true);
            int divineBefore = p.GetInventory().CountItems(divineName, -1, true);
            // Dust is granted through GrantDrop. The before and after counts show what Do added,
            // and "item gone" confirms the disenchanted sword left the inventory.
            bool done = Disenchant.Do(p, p.GetInventory(), unique, (drop, amount) => GrantDrop(p, drop, amount));
            Line("  disenchant done " + done
                + ": item gone " + (!p.GetInventory().ContainsItem(unique))
                + ", azurite +" + (p.GetInventory().CountItems(azuriteName, -1, true) - azuriteBefore)
                + ", divine +" + (p.GetInventory().CountItems(divineName, -1, true) - divineBefore)
                + ", common sword allowed " + Disenchant.Can(Give(p, "SwordBronze")));

            // Each boss is killed 2000 times under plain and four-star settings. Percent is
            // hits/20 because hits/2000*100 reduces to that, so 150 hits print as 7.5%.
            foreach (var (boss, jewel) in new[] { ("PT_Rungard", "PT_Jewel_HeartOfElderRunes"), ("PT_Morgrim", "PT_Jewel_HeartOfFallenRunes") })
            {
                foreach (var (quantity, rarityBonus, label) in new[] { (1f, 0f, "plain"), (1.4f, 0.8f, "4 stars") })
                {
                    int hits = 0;
                    // Each setting starts a fresh seed-11 stream, so plain and four-star runs see
                    // identical random draws and differ only by quantity and rarity.
                    var dropRng = new Random(11);
                    for (int kill = 0; kill < 2000; kill++)
                    {
                        var context = new LootDrops.Context
                        {
                            Source = "boss",
                            EventId = "t" + kill,
                            Level = 77,
                            Quantity = quantity,
                            Rarity = rarityBonus,
                            Gate = p,
                            Creature = boss,
                            Biome = "Mountain"
                        };
                        foreach (LootDrops.Reward reward in LootDrops.Roll(context, dropRng))
                        {
                            if (reward.Prefab != null && reward.Prefab.name == jewel)
                                hits++;
                        }
                    }
                    Line("  " + boss + " " + label + ": " + jewel + " in " + (hits / 20f).ToString("0.#") + "% of kills");
                }
            }

            foreach (var (creature, essence) in new[]
            {
                ("Eikthyr", "PT_EssenceOfEikthyr"),
                ("gd_king", "PT_EssenceOfTheElder"),
                ("Bonemass", "PT_EssenceOfBonemass"),
                ("Dragon", "PT_EssenceOfModer"),
                ("GoblinKing", "PT_EssenceOfYagluth"),
                ("SeekerQueen", "PT_EssenceOfTheQueen"),
                ("Fader", "PT_EssenceOfFader"),
                ("FrozenKing_p3", "PT_EssenceOfKall"),
                ("PT_MistMother", "PT_EssenceOfTheMistMother"),
                ("PT_Rungard", "PT_EssenceOfRungard"),
                ("PT_Morgrim", "PT_EssenceOfMorgrim")
            })
            {
                var rates = new List<string>();
                // Levels 1, 100 and 300 with no bonus, then level 1 with the four-star quantity
                // and rarity bonus. Each run starts its own seed-13 stream.
                foreach (var (quantity, rarityBonus, level) in new[] { (1f, 0f, 1), (1f, 0f, 100), (1f, 0f, 300), (1.4f, 0.8f, 1) })
                {
                    int hits = 0;
                    var dropRng = new Random(13);
                    for (int kill = 0; kill < 2000; kill++)
                    {
                        var context = new LootDrops.Context
                        {
                            Source = "boss",
                            EventId = "e" + kill,
                            Level = level,
                            Quantity = quantity,
                            Rarity = rarityBonus,
                            Gate = p,
                            Creature = creature,
                            Biome = "Meadows"
                        };
                        foreach (LootDrops.Reward reward in LootDrops.Roll(context, dropRng))
                        {
                            if (reward.Prefab != null && reward.Prefab.name == essence)
                                hits++;
                        }
                    }
                    rates.Add((hits / 20f).ToString("0.#") + "%");
                }
                // " (PREFAB MISSING)" is added when ObjectDB has no essence prefab, which
                // separates an unregistered item from a true zero rate.
                Line("  " + creature + ": " + essence
                    + " level 1 " + rates[0]
                    + ", level 100 " + rates[1]
                    + ", level 300 " + rates[2]
                    + ", 4 stars " + rates[3]
                    + (ObjectDB.instance.GetItemPrefab(essence) == null ? " (PREFAB MISSING)" : ""));
            }

            // Each label pairs a Corrupted flag with a NoGear flag. Over 20000 kills, count/200
            // gives the percent of kills.
            foreach (var (corrupted, noGear, label) in new[] { (false, false, "plain creature"), (true, false, "mist creature"), (true, true, "corrupted guard"), (false, true, "monolith guard") })
            {
                int corruptedRunes = 0;
                int gear = 0;
                int currency = 0;
                var dropRng = new Random(5);
                for (int kill = 0; kill < 20000; kill++)
                {
                    var context = new LootDrops.Context
                    {
                        Source = "creature",
                        EventId = "c" + kill,
                        Level = 43,
                        Gate = p,
                        Creature = "Greydwarf",
                        Biome = "Swamp",
                        Corrupted = corrupted,
                        NoGear = noGear
                    };
                    foreach (LootDrops.Reward reward in LootDrops.Roll(context, dropRng))
                    {
                        // Every reward counts as either gear or currency. Corrupted-rune hits are
                        // counted again on top of that split.
                        if (reward.Gear)
                            gear++;
                        else
                            currency++;
                        if (reward.Prefab != null && (reward.Prefab.name == "PT_RuneOfCorruption" || reward.Prefab.name == "PT_RuneOfBloodChallenge"))
                            corruptedRunes++;
                    }
                }
                Line("  " + label + ": corrupted runes " + (corruptedRunes / 200f).ToString("0.##")
                    + "% of kills, currency " + currency + ", gear " + gear + " (20000 kills)");
            }

            // The seed equals the level. counts has three slots, so RollRarity is expected to
            // return only the first three ItemRarity values here, read as common, magic and rare.
            foreach (int level in new[] { 19, 43 })
            {
                var counts = new int[3];
                var rarityRng = new Random(level);
                for (int roll = 0; roll < 20000; roll++)
                    counts[(int)LootRoller.RollRarity(rarityRng, level, 0f, -1f)]++;
                Line("  rarity at level " + level
                    + ": common " + (counts[0] / 200f).ToString("0.#")
                    + "%, magic " + (counts[1] / 200f).ToString("0.#")
                    + "%, rare " + (counts[2] / 200f).ToString("0.##") + "%");
            }

            // A single elite roll at level 43 with two stars, ArenaFlat quantity and a 0.4 rarity
            // bonus, using seed 3.
            List<LootDrops.Reward> elite = LootDrops.Roll(new LootDrops.Context
            {
                Source = "elite",
                EventId = "test",
                Level = 43,
                Stars = 2,
                Quantity = ArenaFlat,
                Rarity = 0.4f,
                Gate = p,
                Biome = "Swamp"
            }, new Random(3));
            int eliteGear = elite.Count(r => r.Gear);
            // DefaultIfEmpty(Common) keeps Max from throwing when the elite roll yields no gear.
            ItemRarity best = elite.Where(r => r.Gear).Select(r => r.Rarity).DefaultIfEmpty(ItemRarity.Common).Max();
            Line("  elite level 43: rewards " + elite.Count + ", gear " + eliteGear + ", best rarity " + best
                + " (expected Rare when any recipe is known)");
        }
    }
}
