/*
 * Runs an in-game self-test of the loot system as a coroutine and writes each result as a text
 * line through Line. It loads the loot catalog, can dump affix tier texts to a JSON file, and then
 * rolls, rewrites and inspects gear envelopes on items it gives the player. It covers equip and
 * unequip stat changes, runes, disenchanting and the drop rates of LootDrops.Roll. One
 * System.Random seeded with 7 is shared by every gear roll in the first half, so each roll depends
 * on all earlier ones. The drop-rate checks each make their own fixed-seed Random, so their
 * numbers repeat from run to run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using UnityEngine;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Yields only around the equip and unequip steps, so stat changes can settle; all other
        /// checks finish within a single frame.
        /// </summary>
        public static IEnumerator Check(Player p)
        {
            Clear(p);
            // The catalog must be loaded before anything below reads affixes, tiers or currency;
            // only the first problem found is printed.
            PassiveTree.Loot.LootCatalog.Load();
            Line("  catalog: affixes " + PassiveTree.Loot.LootCatalog.Affixes.Count + ", currency " + PassiveTree.Loot.LootCatalog.Currency.Count + ", problems " + PassiveTree.Loot.LootCatalog.Problems.Count + (PassiveTree.Loot.LootCatalog.Problems.Count > 0 ? " - " + PassiveTree.Loot.LootCatalog.Problems[0] : ""));

            // Shared by all gear rolls below, so adding or removing a Generate call earlier
            // changes every later result.
            System.Random seeded = new System.Random(7);

            // The tier dump is written only when Out is set, to Out + ".affixes.json", as an
            // object of id -> [top text, bottom text, T0 text].
            if (!string.IsNullOrEmpty(Out))
            {
                StringBuilder tiers = new StringBuilder("{");
                foreach (PassiveTree.Loot.LootCatalog.AffixDef a in PassiveTree.Loot.LootCatalog.Affixes)
                {
                    // Affixes with no mods, or with Generation turned off, are left out of the
                    // dump.
                    if (a.Mods.Count == 0 || !a.Generation)
                        continue;
                    if (!a.AutoText)
                    {
                        // Top tier falls back T8, then T6, then the first listed tier; bottom
                        // falls back T4, then the last. Top shows its Min and bottom shows its
                        // Max, which gives the widest range.
                        PassiveTree.Loot.LootCatalog.TierDef top = a.Tier("T8") ?? a.Tier("T6") ?? (a.Tiers.Count > 0 ? a.Tiers[0] : null);
                        PassiveTree.Loot.LootCatalog.TierDef bot = a.Tier("T4") ?? (a.Tiers.Count > 0 ? a.Tiers[a.Tiers.Count - 1] : null);
                        PassiveTree.Loot.LootCatalog.TierDef t0 = a.Tier("T0");
                        tiers.Append(Json(a.Id)).Append(":[")
                             .Append(Json(top != null ? string.Format(a.Shown, Number(top.Min)) : "")).Append(',')
                             .Append(Json(bot != null ? string.Format(a.Shown, Number(bot.Max)) : "")).Append(',')
                             .Append(Json(t0 != null ? string.Format(a.Shown, Number(t0.Max)) : "")).Append("],");
                        // Skips the AutoText branch, which would otherwise add a second entry for
                        // the same id.
                        continue;
                    }
                    // AutoText affixes get no list fallback, so a missing T8/T6, T4 or T0 yields
                    // an empty string in that slot.
                    PassiveTree.Loot.LootCatalog.TierDef t = a.Tier("T8") ?? a.Tier("T6");
                    PassiveTree.Loot.LootCatalog.TierDef b2 = a.Tier("T4");
                    PassiveTree.Loot.LootCatalog.TierDef p0 = a.Tier("T0");
                    tiers.Append(Json(a.Id)).Append(":[")
                         .Append(Json(t != null ? AutoNumber(t.Min, a) : "")).Append(',')
                         .Append(Json(b2 != null ? AutoNumber(b2.Max, a) : "")).Append(',')
                         .Append(Json(p0 != null ? AutoNumber(p0.Max, a) : "")).Append("],");
                }
                // Drops the trailing comma. With no entries the builder holds only "{", so nothing
                // is cut and the file reads "{}".
                if (tiers.Length > 1)
                    tiers.Length = tiers.Length - 1;
                tiers.Append('}');
                File.WriteAllText(Out + ".affixes.json", tiers.ToString());
            }

            ItemDrop.ItemData blank = Give(p, "SwordIron");
            // Damage is read before Generate, so the line below shows the change the rolled
            // affixes make.
            float preDmg = blank.GetDamage().GetTotalDamage();
            bool rare = PassiveTree.Loot.LootRoller.Generate(blank, 77, ItemRarity.Rare, 0f, seeded, "test", out string pickError);
            GearEnvelope envelope = GearEnvelope.Of(blank);
            // Either count is -1 when Generate left no envelope on the item.
            int prefixes = envelope?.Count(PassiveTree.Loot.LootCatalog.Place.Prefix) ?? -1;
            int suffixes = envelope?.Count(PassiveTree.Loot.LootCatalog.Place.Suffix) ?? -1;
            // The local bonus is a fraction, printed times 100: 0.25 prints as "+25%".
            float plusPct = PassiveTree.Loot.GearEvaluator.Local(blank, Stat.DamagePct);
            Line("  rare sword: generated " + rare + (pickError != null ? " (" + pickError + ")" : "") + ", rarity " + Rarity.Of(blank) + ", prefixes " + prefixes + ", suffixes " + suffixes + " (<=2 each), local damage +" + (plusPct * 100f).ToString("0") + "%, damage " + preDmg.ToString("0.#") + " -> " + blank.GetDamage().GetTotalDamage().ToString("0.#"));
            Line("  tags: " + PassiveTree.Loot.ItemTags.Of(blank));

            // Each base is rolled three times at item level 130, and its tags and slot multiplier
            // are printed.
            foreach (string probe in new[] { "SwordIron", "SledgeIron", "KnifeChitin", "Bow", "StaffFireball",
                "ArmorIronChest", "HelmetTrollLeather", "ArmorFenringLegs", "CapeLinen",
                "ShieldIronTower", "ShieldIronBuckler", "ShieldBronzeBuckler" })
            {
                ItemDrop.ItemData probed = Give(p, probe);
                if (probed == null)
                {
                    Line("  " + probe + ": no item");
                    continue;
                }
                ItemTags tags = ItemTags.Of(probed);
                Line("  " + probe + " [" + tags + "] mult " + PassiveTree.Loot.LootRoller.SlotMult(tags));
                for (int t0 = 0; t0 < 3; t0++)
                {
                    // Generate refuses an item that already holds an envelope (checked further
                    // down), so the stored envelope is removed before each reroll.
                    probed.m_customData.Remove("pt.gear");
                    PassiveTree.Loot.LootRoller.Generate(probed, 130, ItemRarity.Rare, 0f, seeded, "test", out string probeError);
                    GearEnvelope env = GearEnvelope.Of(probed);
                    if (env == null)
                    {
                        Line("    no envelope " + probeError);
                        continue;
                    }
                    foreach (GearEnvelope.Affix a in env.Affixes)
                    {
                        PassiveTree.Loot.LootCatalog.AffixDef d = a.Definition;
                        string text;
                        // AutoText affixes describe every mod and join the parts with AgComma.
                        // Others fill Shown with the first mod's Rolled value, or "?" when the
                        // definition or the mods are missing.
                        if (d != null && d.AutoText)
                        {
                            List<string> reads = new List<string>();
                            for (int i = 0; i < a.Mods.Count; i++)
                                reads.Add(StatText.DescribeMod(a.ModAt(i)));
                            text = string.Join(AgComma, reads.ToArray());
                        }
                        else
                        {
                            text = d != null ? string.Format(d.Shown, a.Mods.Count > 0 ? a.Mods[0].Rolled.ToString("0.##") : "?") : "?";
                        }
                        // P or S, then tier, readable text without markup and the definition id in
                        // angle brackets.
                        Line("    " + (a.Place == PassiveTree.Loot.LootCatalog.Place.Prefix ? "P " : "S ") + a.Tier + "  " + UI.ItemTooltip.StripTags(text) + "   <" + a.Def + ">");
                    }
                    Line("    --");
                }
            }
            // Reads the envelope the first rare sword roll stored on blank; that item was never
            // cleared.
            string encoded = blank.m_customData["pt.gear"];
            GearEnvelope decoded = GearEnvelope.Decode(encoded);
            // The round trip holds only if decoding and re-encoding reproduces the stored string
            // exactly. The extra Generate call must return false because the item already has an
            // envelope.
            Line("  envelope: round trip " + (decoded != null && decoded.Encode() == encoded) + ", second generate refused " + !PassiveTree.Loot.LootRoller.Generate(blank, 77, ItemRarity.Rare, 0f, seeded, "test", out string _));

            ItemDrop.ItemData charPiece = Give(p, "ArmorIronChest");
            int charTries = 0;
            // Accepts only a character-target affix whose first mod has no Overs, no Gates and a
            // Form other than More. Such a mod should add its Value directly, so the change it
            // makes to the stat can be predicted.
            System.Predicate<GearEnvelope.Affix> isCharacter = a => a.Target == PassiveTree.Loot.LootCatalog.Target.Character
                && a.Mods.Count > 0 && (a.ModAt(0).Overs == null || a.ModAt(0).Overs.Length == 0)
                && (a.ModAt(0).Gates == null || a.ModAt(0).Gates.Length == 0) && a.ModAt(0).Form != Form.More;
            // Rerolls the chest at level 97, up to 200 times, until some affix passes the filter.
            do
            {
                charPiece.m_customData.Remove("pt.gear");
                PassiveTree.Loot.LootRoller.Generate(charPiece, 97, ItemRarity.Rare, 0f, seeded, "test", out string _);
                ++charTries;
            } while (charTries < 200 && !GearEnvelope.Of(charPiece).Affixes.Exists(isCharacter));
            GearEnvelope.Affix charAffix = GearEnvelope.Of(charPiece).Affixes.Find(isCharacter);
            Stat charStat = (Stat)charAffix.Mods[0].Stat;
            // Progress.Current.Stats is read before equipping, after equipping and after
            // unequipping. The 0.3 s real-time waits give the equip and unequip handlers time to
            // update the totals.
            float charBefore = Progress.Current.Stats.Get(charStat);
            p.EquipItem(charPiece);
            yield return new WaitForSecondsRealtime(0.3f);
            float charEquipped = Progress.Current.Stats.Get(charStat);
            p.UnequipItem(charPiece);
            yield return new WaitForSecondsRealtime(0.3f);
            float charAfter = Progress.Current.Stats.Get(charStat);
            Line("  chest " + charAffix.Def + " " + charStat + ": " + charBefore.ToString("0.##") + " -> equipped " + charEquipped.ToString("0.##") + " -> unequipped " + charAfter.ToString("0.##") + " (expected +" + charAffix.Mods[0].Value.ToString("0.##") + " then back)");

            ItemDrop.ItemData qAxe = Give(p, "AxeIron");
            float qBefore = qAxe.GetDamage().GetTotalDamage();
            // A hand-built envelope with a single gear.quality prefix (stat id 924, Form 1, Value
            // 1) replaces whatever the axe held.
            new GearEnvelope { Guid = "t", ItemLevel = 130, Affixes = { new GearEnvelope.Affix { Def = "gear.quality",
                Tier = "T4", Place = PassiveTree.Loot.LootCatalog.Place.Prefix, Target = PassiveTree.Loot.LootCatalog.Target.Local,
                Mods = { new GearEnvelope.RawMod { Stat = 924, Form = 1, Value = 1f, Rolled = 1f } } } } }.Write(qAxe);
            // Invalidate comes after Write, so the damage read below uses the new envelope rather
            // than cached affixes.
            ItemAffixes.Invalidate(qAxe);
            // The bonus should raise damage while m_quality stays at 1, which shows it acts
            // through the affix and not the item's quality field.
            Line("  quality bonus +1: axe damage " + qBefore.ToString("0.#") + " -> " + qAxe.GetDamage().GetTotalDamage().ToString("0.#") + ", m_quality " + qAxe.m_quality + " (stays 1)");

            foreach (string marker in new[] { "PT_Jewel_WhisperOfNiflheim", "PT_Jewel_HeartOfElderRunes", "PT_Jewel_HeartOfFallenRunes" })
            {
                ItemDrop.ItemData m = Give(p, marker);
                // KindProbe text is flattened to one line by turning newlines into " / ".
                Line("  " + marker + " kind: " + (m != null ? UI.ItemTooltip.KindProbe(m).Replace("\n", " / ") : "no item"));
            }

            ItemDrop.ItemData lAxe = Give(p, "SwordIron");
            float lBefore = lAxe.GetDamage().GetTotalDamage();
            {
                // A single local-damage prefix whose Value 0.25 is the fraction applied and whose
                // Rolled 25 is the number shown, giving the "+25%" label.
                GearEnvelope lEnv = new GearEnvelope
                {
                    Guid = "t2", ItemLevel = 77,
                    Affixes = { new GearEnvelope.Affix { Def = "weapon.local-damage", Tier = "T5",
                        Place = PassiveTree.Loot.LootCatalog.Place.Prefix,
                        Target = PassiveTree.Loot.LootCatalog.Target.Local,
                        Mods = { new GearEnvelope.RawMod { Stat = 12, Form = 2, Value = 0.25f, Rolled = 25f, Overs = new[] { 138 } } } } }
                };
                lEnv.Write(lAxe);
                ItemAffixes.Invalidate(lAxe);
                Line("  local damage +25%: sword " + lBefore.ToString("0.#") + " -> " + lAxe.GetDamage().GetTotalDamage().ToString("0.#"));

                // All runes act in turn on one bronze sword, so each result depends on the ones
                // before it, as the expected text shows.
                ItemDrop.ItemData rBlade = Give(p, "SwordBronze");
                StringBuilder runes = new StringBuilder("  runes:");
                foreach (string id in new[] { "PT_RuneOfSpark", "PT_RuneOfWeaving", "PT_RuneOfJarl", "PT_RuneOfAscent", "PT_GreatRuneOfOblivion", "PT_GreatRuneOfFate", "PT_RuneOfCorruption", "PT_RuneOfSpark" })
                {
                    bool can = PassiveTree.Loot.RuneActions.CanTarget(id, rBlade);
                    // Forces the corruption outcome to Nothing before that rune is applied, so the
                    // result does not depend on chance.
                    if (id == "PT_RuneOfCorruption") ItemCorruption.Forced = ItemCorruption.Outcome.Nothing;
                    bool ok = can && PassiveTree.Loot.RuneActions.Apply(id, rBlade, out string rBefore, out string rAfter, null);
                    // Marks "+" applied, "!" targetable but Apply failed, "-" not targetable,
                    // followed by rarity, affix count and C when corrupted. "PT_GreatRuneOfFate"
                    // loses "PT_" and "RuneOf" and prints "GreatFate"; "PT_RuneOfSpark" prints
                    // "Spark".
                    runes.Append(" ").Append(id.Replace("PT_", "").Replace("RuneOf", "").Replace("GreatRune", "G")).Append(ok ? "+" : can ? "!" : "-").Append("[").Append(Rarity.Of(rBlade)).Append(" ").Append(GearEnvelope.Of(rBlade)?.Affixes.Count ?? 0).Append(ItemCorruption.Is(rBlade) ? " C" : "").Append("]");
                }
                Line(runes + " (expected Spark+ Magic1, Weaving+ Magic2, Jarl+ Rare3, Ascent+ Rare4, Oblivion+ Rare3, Fate+ Rare3, Corruption+ C, Spark- )");

                // Each tuple is item level, wanted rarity and wanted affix count; a fresh iron
                // sword is rerolled until the count matches.
                foreach ((int level, ItemRarity want, int count) in new[] {
                    (1, ItemRarity.Magic, 1), (1, ItemRarity.Magic, 2), (1, ItemRarity.Rare, 4),
                    (77, ItemRarity.Rare, 3), (130, ItemRarity.Rare, 4) })
                {
                    ItemDrop.ItemData probe = Give(p, "SwordIron");
                    int guard = 0;
                    do
                    {
                        probe.m_customData.Remove("pt.gear");
                        PassiveTree.Loot.LootRoller.Generate(probe, level, want, 0f, seeded, "test", out string pe);
                        ++guard;
                    } while (guard < 60 && (GearEnvelope.Of(probe)?.Affixes.Count ?? 0) != count);
                    // Returns only computes the dust yield; the probe is removed from the
                    // inventory by hand afterwards.
                    Disenchant.Returns(probe, out int probeAzurite, out int probeDivine);
                    // An item with no envelope prints an empty tier list.
                    string order = string.Join(",", (GearEnvelope.Of(probe)?.Affixes ?? new List<GearEnvelope.Affix>()).Select(x => x.Tier).ToArray());
                    Line("  disenchant " + want + " lv" + level + " [" + order + "]: azurite " + probeAzurite + ", divine " + probeDivine);
                    p.GetInventory().RemoveItem(probe);
                }

                ItemDrop.ItemData rb = Give(p, "SwordIron");
                PassiveTree.Loot.LootRoller.Generate(rb, 130, ItemRarity.Rare, 0f, seeded, "test", out string _);
                // The same rolled affixes are priced as Unique and then as Legendary, so only the
                // rarity differs between the two lines.
                Rarity.Set(rb, ItemRarity.Unique);
                int az, dv;
                PassiveTree.Loot.Disenchant.Returns(rb, out az, out dv);
                Line("  disenchant as Unique: azurite " + az + ", divine " + dv);
                Rarity.Set(rb, ItemRarity.Legendary);
                PassiveTree.Loot.Disenchant.Returns(rb, out az, out dv);
                Line("  disenchant as Legendary: azurite " + az + ", divine " + dv);

                // CountItems matches display names, so each dust's name is read from its prefab.
                string azName = ObjectDB.instance.GetItemPrefab("PT_AzuriteDust").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                string divName = ObjectDB.instance.GetItemPrefab("PT_DivineAzuriteDust").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                int azBefore = p.GetInventory().CountItems(azName);
                int divBefore = p.GetInventory().CountItems(divName);
                // Do gets a callback that hands out dust through LootDrops.Give. The gains are
                // measured as inventory counts after minus before.
                bool did = PassiveTree.Loot.Disenchant.Do(p, p.GetInventory(), rb, (prefab, count) => LootDrops.Give(p, prefab, count));
                Line("  disenchant done " + did + ": item gone " + !p.GetInventory().ContainsItem(rb) + ", azurite +" + (p.GetInventory().CountItems(azName) - azBefore) + ", divine +" + (p.GetInventory().CountItems(divName) - divBefore) + ", common sword allowed " + PassiveTree.Loot.Disenchant.Can(Give(p, "SwordBronze")));

                foreach ((string creature, string material) in new[] { ("PT_Rungard", "PT_Jewel_HeartOfElderRunes"), ("PT_Morgrim", "PT_Jewel_HeartOfFallenRunes") })
                {
                    // "4 stars" stands for Quantity 1.4 and Rarity 0.8, set against the plain 1
                    // and 0.
                    foreach ((float qty, float rar, string tag) in new[] { (1f, 0f, "plain"), (1.4f, 0.8f, "4 stars") })
                    {
                        int hits = 0;
                        // Seed 11 is reset for each setting, so every setting sees the same random
                        // sequence.
                        System.Random jr = new System.Random(11);
                        for (int i = 0; i < 2000; i++)
                        {
                            LootDrops.Context c = new LootDrops.Context
                            {
                                Source = "boss", EventId = "t" + i, Level = 77, Quantity = qty, Rarity = rar,
                                Gate = p, Creature = creature, Biome = "Mountain"
                            };
                            foreach (LootDrops.Reward r in LootDrops.Roll(c, jr))
                                if (r.Prefab != null && r.Prefab.name == material)
                                    hits++;
                        }
                        // hits / 20 converts a count out of 2000 kills to a percent: 100 hits
                        // prints "5%".
                        Line("  " + creature + " " + tag + ": " + material + " in " + (hits / 20f).ToString("0.#") + "% of kills");
                    }
                }

                foreach ((string boss, string essence) in new[] {
                    ("Eikthyr", "PT_EssenceOfEikthyr"), ("gd_king", "PT_EssenceOfTheElder"), ("Bonemass", "PT_EssenceOfBonemass"),
                    ("Dragon", "PT_EssenceOfModer"), ("GoblinKing", "PT_EssenceOfYagluth"), ("SeekerQueen", "PT_EssenceOfTheQueen"),
                    ("Fader", "PT_EssenceOfFader"), ("FrozenKing_p3", "PT_EssenceOfKall"), ("PT_MistMother", "PT_EssenceOfTheMistMother"),
                    ("PT_Rungard", "PT_EssenceOfRungard"), ("PT_Morgrim", "PT_EssenceOfMorgrim") })
                {
                    List<string> rates = new List<string>();
                    // Each boss is sampled at levels 1, 100 and 300, and once at level 1 with the
                    // "4 stars" settings.
                    foreach ((float qty, float rar, int level) in new[] { (1f, 0f, 1), (1f, 0f, 100), (1f, 0f, 300), (1.4f, 0.8f, 1) })
                    {
                        int hits = 0;
                        System.Random er = new System.Random(13);
                        for (int i = 0; i < 2000; i++)
                        {
                            // Each kill gets its own EventId, "e0" to "e1999".
                            LootDrops.Context bc = new LootDrops.Context
                            {
                                Source = "boss", EventId = "e" + i, Level = level, Quantity = qty, Rarity = rar,
                                Gate = p, Creature = boss, Biome = "Meadows"
                            };
                            foreach (LootDrops.Reward r in LootDrops.Roll(bc, er))
                                if (r.Prefab != null && r.Prefab.name == essence)
                                    hits++;
                        }
                        rates.Add((hits / 20f).ToString("0.#") + "%");
                    }
                    // Flags an essence id that ObjectDB cannot find as a prefab.
                    Line("  " + boss + ": " + essence + " level 1 " + rates[0] + ", level 100 " + rates[1] + ", level 300 " + rates[2] + ", 4 stars " + rates[3] + (ObjectDB.instance.GetItemPrefab(essence) == null ? " (PREFAB MISSING)" : ""));
                }

                // Compares four combinations of the Corrupted and NoGear flags on the same level
                // 43 Greydwarf in the swamp.
                foreach ((bool corrupted, bool noGear, string label) in new[] {
                    (false, false, "plain creature"), (true, false, "mist creature"),
                    (true, true, "corrupted guard"), (false, true, "monolith guard") })
                {
                    int runeHits = 0;
                    int gear = 0;
                    int currency = 0;
                    System.Random cr = new System.Random(5);
                    for (int i = 0; i < 20000; i++)
                    {
                        LootDrops.Context cc = new LootDrops.Context
                        {
                            Source = "creature", EventId = "c" + i, Level = 43, Gate = p, Creature = "Greydwarf",
                            Biome = "Swamp", Corrupted = corrupted, NoGear = noGear
                        };
                        // Every reward is counted as gear or currency by its Gear flag. Rune hits
                        // count rewards, so two matching runes from one kill count twice.
                        foreach (LootDrops.Reward r in LootDrops.Roll(cc, cr))
                        {
                            if (r.Gear)
                                gear++;
                            else
                                currency++;
                            if (r.Prefab != null && (r.Prefab.name == "PT_RuneOfCorruption" || r.Prefab.name == "PT_RuneOfBloodChallenge"))
                                runeHits++;
                        }
                    }
                    // hits / 200 gives a percent of the 20000 kills.
                    Line("  " + label + ": corrupted runes " + (runeHits / 200f).ToString("0.##") + "% of kills, currency " + currency + ", gear " + gear + " (20000 kills)");
                }

                foreach (int level in new[] { 19, 43 })
                {
                    int[] counts = new int[3];
                    // The level itself is the seed, so each level's sample repeats from run to
                    // run.
                    System.Random lr = new System.Random(level);
                    for (int i = 0; i < 20000; i++)
                        counts[(int)PassiveTree.Loot.LootRoller.RollRarity(lr, level, 0f, -1f)]++;
                    Line("  rarity at level " + level + ": common " + (counts[0] / 200f).ToString("0.#") + "%, magic " + (counts[1] / 200f).ToString("0.#") + "%, rare " + (counts[2] / 200f).ToString("0.##") + "%");
                }

                List<LootDrops.Reward> rewards = LootDrops.Roll(new LootDrops.Context
                {
                    Source = "elite", EventId = "test", Level = 43, Stars = 2, Quantity = ArenaFlat, Rarity = 0.4f,
                    Gate = p, Biome = "Swamp"
                }, new System.Random(3));
                // DefaultIfEmpty(Common) makes the best rarity read Common when no gear dropped,
                // instead of Max throwing on an empty sequence.
                Line("  elite level 43: rewards " + rewards.Count + ", gear " + rewards.Count(r => r.Gear) + ", best rarity " + rewards.Where(r => r.Gear).Select(r => r.Rarity).DefaultIfEmpty(ItemRarity.Common).Max() + " (expected Rare when any recipe is known)");
            }
        }
    }
}
