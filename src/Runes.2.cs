using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class Runes
    {
        /// <summary>
        /// Recipe string for a blank runestone: five stone, in the "ItemName:amount" form Recipes
        /// parses. The Blank Runestone entry spells out the same text itself.
        /// </summary>
        public const string BlankCost = "Stone:5";
        public const string RuneOfGuise = "PT_RuneOfGuise";
        /// <summary>
        /// Items with neither a model nor a base item are cloned from this prefab, and Make does
        /// nothing at all until it exists in ObjectDB.
        /// </summary>
        private const string Base = "Flint";
        /// <summary>
        /// Dust, essence, sigil and punch items without a model are always cloned from this prefab,
        /// whatever their BaseItem says.
        /// </summary>
        private const string Pouch = "BarleyFlour";
        /// <summary>
        /// Pouch clones are always shrunk by this factor; their own Scale is not used for the
        /// shrink.
        /// </summary>
        private const float PouchScale = 0.45f;
        public const string WardenVisage = "PT_FirstWardenVisage";
        public const string BloodChallenge = "PT_RuneOfBloodChallenge";

        /// <summary>
        /// Builds a recipe of one blank runestone plus n of the given dust. Cost("PT_AzuriteDust",
        /// 10) gives "PT_BlankRunestone:1,PT_AzuriteDust:10".
        /// </summary>
        private static string Cost(string dust, int n)
        {
            return "PT_BlankRunestone:1," + dust + ":" + n;
        }

        /// <summary>
        /// Recipe of an ordinary rune, paid in azurite dust.
        /// </summary>
        private static string Rune(int n)
        {
            return Cost("PT_AzuriteDust", n);
        }

        /// <summary>
        /// Recipe of a great rune, paid in divine azurite dust.
        /// </summary>
        private static string Great(int n)
        {
            return Cost("PT_DivineAzuriteDust", n);
        }

        /// <summary>
        /// Recipe of a corrupted rune, paid in corrupted azurite dust.
        /// </summary>
        private static string Corrupt(int n)
        {
            return Cost("PT_CorruptedAzuriteDust", n);
        }

        /// <summary>
        /// Every item this mod adds. Make creates them in list order, and Of, Recipes and Describe
        /// all search this list. An Id must be unique and match the prefab name, because items are
        /// looked up by prefab name. Recipe ingredients are looked up in ObjectDB, so an ingredient
        /// listed after the item may be missing on the first pass; that recipe is then skipped and
        /// added on a later call of Make.
        /// </summary>
        public static readonly System.Collections.Generic.List<Kind> All = new System.Collections.Generic.List<Kind>
        {
            new Kind {
                // Kinds with a Model are dressed with that model and never pouched. Bright scales
                // the model's material colour, so 2 doubles it.
                Id = "PT_RuneOfCorruption", Model = "emberrune", Name = "Rune of Corruption", Consumable = true,
                Bright = 2f, RareResource = true, Action = "Corrupts an item: usually nothing else happens; it may warp its properties, gain a corrupted implicit, move every affix a tier up or down - or shatter",
                Recipe = Corrupt(40), Cat = RuneCat.Corrupted, Flavor = "The blood sign promises greatness. It hides the price."
            },
            new Kind {
                Id = "PT_RuneOfBloodChallenge", Model = "emberrune", Name = "Rune of the Blood Challenge",
                Consumable = true, Bright = 2f, RareResource = true,
                Action = "Offer at an altar of summoning or a boss altar: the next boss rises with one more star (up to five)",
                Recipe = Corrupt(40), Cat = RuneCat.Corrupted,
                Flavor = "Blood wakes a fury that even the gods would rather leave undisturbed."
            },
            new Kind {
                Id = "PT_RuneOfCrimsonSeal", Model = "emberrune", Name = "Rune of the Crimson Seal",
                Consumable = true, Bright = 2f, RareResource = true,
                Action = "Seals one random property of a rare item with a full set of properties: it can never be changed again. A sealed enchantment becomes an ordinary property",
                Cat = RuneCat.Corrupted, Flavor = "Corruption keeps no oaths. It leaves a brand."
            },
            new Kind {
                Id = "PT_RuneOfInsight", Model = "insightrune", Name = "Rune of Insight", Consumable = true,
                RareResource = true, Action = "Identifies an item", Recipe = Rune(10), Cat = RuneCat.Rune,
                Flavor = "Not every secret is hidden from the eye. Some are hidden from the mind."
            },
            new Kind {
                Id = "PT_SpentRuneFragment", Model = "spentrune", Name = "Fragment of a Faded Rune", Stack = 50,
                Flavor = "The stone is split, and the sign fell silent long ago."
            },
            new Kind {
                Id = "PT_BlankRunestone", Model = "blankrune", Name = "Blank Runestone", Stack = 20,
                Flavor = "Smooth stone, still silent. The carver's chisel gives it a voice.",
                Recipe = "Stone:5"
            },
            new Kind {
                Id = "PT_GreatRuneOfAwakening", Model = "blankrune", Name = "Great Rune of Awakening", Consumable = true, RareResource = true, Recipe = Great(40), Cat = RuneCat.Great,
                Action = "Reawakens completed extra content", Flavor = ""
            },
            new Kind {
                Id = "PT_GreatRuneOfReturn", Model = "blankrune", Name = "Great Rune of Return", Consumable = true, RareResource = true, Recipe = Great(20), Cat = RuneCat.Great,
                Action = "Teleports you home", Flavor = ""
            },
            new Kind {
                Id = "PT_RuneOfJarl", Model = "blankrune", Name = "Great Rune of the Jarl", Consumable = true, RareResource = true, Recipe = Great(40), Cat = RuneCat.Great,
                Action = "Adds a modifier to a magic item and upgrades it to rare", Flavor = ""
            },
            new Kind {
                Id = "PT_GreatRuneOfOblivion", Model = "blankrune", Name = "Great Rune of Oblivion", Consumable = true,
                RareResource = true, Recipe = Great(60), Cat = RuneCat.Great,
                Action = "Removes one property from an item", Flavor = ""
            },
            new Kind {
                Id = "PT_GreatRuneOfFate", Model = "blankrune", Name = "Great Rune of Fate", Consumable = true,
                RareResource = true, Recipe = Great(250), Cat = RuneCat.Great,
                Action = "Randomises the numeric values of modifiers on an item. An item from an older version becomes current: its outdated modifiers are replaced with today's.",
                Flavor = "Even the norns sometimes loosen the thread."
            },
            new Kind {
                Id = "PT_GreatRuneOfFirstEssence", Model = "blankrune", Name = "Great Rune of First Essence",
                Consumable = true, RareResource = true, Recipe = Great(250), Cat = RuneCat.Great,
                Action = "Randomises the numeric values of an item's implicit properties. On a room of the halls, rerolls its type; the biome stays.",
                Flavor = "Even in unchanging stone another strength sleeps."
            },
            new Kind {
                Id = "PT_RunicPunch", Name = "Runic Punch", BaseItem = "IronNails",
                Tint = new Color(0.55f, 0.85f, 1f), Consumable = true, Rare = true, Recipe = "Iron:3,PT_AzuriteDust:50", Cat = RuneCat.Punch,
                Action = "Changes socket count by +1 (35%) or -1 (65%), within 0–3. Extra socket chance improves the +1 chance; divine chance applies to the added socket. Cannot be used with installed sigils.",
                Flavor = "Swamp iron with a heart of azurite. It does not cut - it opens."
            },
            new Kind {
                Id = "PT_CorruptedPunch", Name = "Corrupted Punch", BaseItem = "IronNails",
                Tint = new Color(1f, 0.25f, 0.2f), Consumable = true, RareResource = true,
                Recipe = "BlackMetal:3,PT_CorruptedAzuriteDust:60", Cat = RuneCat.Punch,
                Action = "Recolours a random number of ordinary sockets, at least one, into corrupted sockets. Preserves existing special sockets. Cannot be used with installed sigils.",
                Flavor = "Blackened metal, a red core. The hole it leaves is hungry."
            },
            new Kind {
                Id = "PT_DivinePunch", Name = "Divine Punch", BaseItem = "IronNails",
                Tint = new Color(1f, 0.88f, 0.45f), Consumable = true, RareResource = true,
                Recipe = "Silver:3,PT_DivineAzuriteDust:100", Cat = RuneCat.Punch,
                Action = "Recolours a random number of ordinary sockets, at least one, into divine sockets. Preserves existing special sockets. Cannot be used with installed sigils.",
                Flavor = "Bright silver and golden azurite. What it opens, it blesses."
            },
            new Kind {
                Id = "PT_EssenceOfLightning", Carved = true, Name = "Essence of Lightning", BaseItem = "Thunderstone",
                Tint = new Color(0.55f, 0.8f, 1f), Consumable = true, Rare = true,
                Action = "Adds a random lightning property to an item (up to tier 6)",
                Flavor = "A spark that never learned to go out."
            },
            new Kind {
                Id = "PT_EssenceOfEikthyr", Carved = true, Name = "Essence of Eikthyr", BaseItem = "Thunderstone", Tint = new Color(1f, 0.85f, 0.45f), Consumable = true, RareResource = true,
                Flavor = "The stag's storm still rings in it."
            },
            new Kind {
                Id = "PT_SigilFirstStorm", Name = "Sigil of the First Storm", BaseItem = "HardAntler", Consumable = true, Stack = 5, RareResource = true,
                Recipe = "PT_BlankRunestone:1,PT_EssenceOfEikthyr:1,PT_DivineAzuriteDust:120", Cat = RuneCat.Sigil,
                Action = "Set into an empty socket of a weapon or armour",
                Flavor = "Carved antler bound in dark iron. The first storm of the world still sleeps in its rune."
            },
            new Kind {
                Id = "PT_EssenceOfTheElder", Carved = true, Name = "Essence of the Elder", BaseItem = "Thunderstone", Consumable = true,
                RareResource = true, Flavor = ""
            },
            new Kind {
                Id = "PT_SigilAncientRoots", Name = "Sigil of the Ancient Roots", BaseItem = "HardAntler",
                Consumable = true, Stack = 5, RareResource = true,
                Recipe = "PT_BlankRunestone:1,PT_EssenceOfTheElder:1,PT_DivineAzuriteDust:120", Cat = RuneCat.Sigil,
                Action = "Set into an empty socket of a weapon or armour", Flavor = ""
            },
            new Kind {
                Id = "PT_EssenceOfBonemass", Carved = true, Name = "Essence of Bonemass", BaseItem = "Thunderstone", Consumable = true,
                RareResource = true, Flavor = ""
            },
            new Kind {
                Id = "PT_SigilGraveMire", Name = "Sigil of the Grave Mire", BaseItem = "HardAntler", Consumable = true, Stack = 5,
                RareResource = true, Recipe = "PT_BlankRunestone:1,PT_EssenceOfBonemass:1,PT_DivineAzuriteDust:120",
                Cat = RuneCat.Sigil, Action = "Set into an empty socket of a weapon or armour", Flavor = ""
            },
            new Kind {
                Id = "PT_EssenceOfModer", Carved = true, Name = "Essence of Moder", BaseItem = "Thunderstone", Consumable = true, RareResource = true, Flavor = ""
            },
            new Kind {
                Id = "PT_SigilFrostWing", Name = "Sigil of the Frost Wing", BaseItem = "HardAntler", Consumable = true, Stack = 5,
                RareResource = true, Recipe = "PT_BlankRunestone:1,PT_EssenceOfModer:1,PT_DivineAzuriteDust:120",
                Cat = RuneCat.Sigil, Action = "Set into an empty socket of a weapon or armour", Flavor = ""
            },
            new Kind {
                Id = "PT_EssenceOfYagluth", Carved = true, Name = "Essence of Yagluth", BaseItem = "Thunderstone", Consumable = true,
                RareResource = true, Flavor = ""
            },
            new Kind {
                Id = "PT_SigilAshenCrown", Name = "Sigil of the Ashen Crown", BaseItem = "HardAntler", Consumable = true, Stack = 5,
                RareResource = true, Recipe = "PT_BlankRunestone:1,PT_EssenceOfYagluth:1,PT_DivineAzuriteDust:120",
                Cat = RuneCat.Sigil, Action = "Set into an empty socket of a weapon or armour", Flavor = ""
            },
            new Kind {
                Id = "PT_EssenceOfTheQueen", Carved = true, Name = "Essence of the Queen", BaseItem = "Thunderstone", Consumable = true,
                RareResource = true, Flavor = ""
            },
            new Kind {
                Id = "PT_SigilMistHive", Name = "Sigil of the Misty Hive", BaseItem = "HardAntler", Consumable = true, Stack = 5,
                RareResource = true, Recipe = "PT_BlankRunestone:1,PT_EssenceOfTheQueen:1,PT_DivineAzuriteDust:120",
                Cat = RuneCat.Sigil, Action = "Set into an empty socket of a weapon or armour", Flavor = ""
            },
            new Kind {
                Id = "PT_EssenceOfFader", Carved = true, Name = "Essence of Fader", BaseItem = "Thunderstone", Consumable = true, RareResource = true, Flavor = ""
            },
            new Kind {
                Id = "PT_SigilLastFlame", Name = "Sigil of the Last Flame", BaseItem = "HardAntler", Consumable = true, Stack = 5,
                RareResource = true, Recipe = "PT_BlankRunestone:1,PT_EssenceOfFader:1,PT_DivineAzuriteDust:120",
                Cat = RuneCat.Sigil, Action = "Set into an empty socket of a weapon or armour", Flavor = ""
            },
            new Kind {
                Id = "PT_EssenceOfKall", Carved = true, Name = "Essence of Kall", BaseItem = "Thunderstone", Consumable = true, RareResource = true, Flavor = ""
            },
            new Kind {
                Id = "PT_SigilBrokenChains", Name = "Sigil of Broken Chains", BaseItem = "HardAntler", Consumable = true, Stack = 5,
                RareResource = true, Recipe = "PT_BlankRunestone:1,PT_EssenceOfKall:1,PT_DivineAzuriteDust:120",
                Cat = RuneCat.Sigil, Action = "Set into an empty socket of a weapon or armour", Flavor = ""
            },
            new Kind {
                Id = "PT_BrandEikthyr", Name = "Brand of the First Storm", BaseItem = "Thunderstone", Consumable = true, RareResource = true,
                Flavor = "The first thunder has fallen silent, but its blow remained in the metal."
            },
            new Kind {
                Id = "PT_BrandElder", Name = "Brand of the Deep Roots", BaseItem = "Thunderstone", Consumable = true, RareResource = true,
                Flavor = "The roots let go of the earth, but not of what they had managed to wrap."
            },
            new Kind {
                Id = "PT_BrandBonemass", Name = "Brand of the Grave Mire", BaseItem = "Thunderstone", Consumable = true, RareResource = true,
                Flavor = "The mire devoured the iron. The bones gave its strength back."
            },
            new Kind {
                Id = "PT_BrandModer", Name = "Brand of the Mountain Mother", BaseItem = "Thunderstone", Consumable = true,
                RareResource = true, Flavor = "The last beat of a wing still trembles in the cold silver."
            },
            new Kind {
                Id = "PT_BrandYagluth", Name = "Brand of the Dead Crown", BaseItem = "Thunderstone", Consumable = true, RareResource = true,
                Flavor = "The king turned to ash. His will still demands obedience."
            },
            new Kind {
                Id = "PT_BrandQueen", Name = "Brand of the Misty Hive", BaseItem = "Thunderstone", Consumable = true, RareResource = true,
                Flavor = "Even torn from the hive, the metal remembers the queen's command."
            },
            new Kind {
                Id = "PT_BrandFader", Name = "Brand of the Last Flame", BaseItem = "Thunderstone", Consumable = true, RareResource = true,
                Flavor = "The ash has cooled. The last flame has not."
            },
            new Kind {
                Id = "PT_BrandKall", Name = "Brand of the Eternal Frost", BaseItem = "Thunderstone", Consumable = true, RareResource = true,
                Flavor = "The frost closed over the shard like a chain never meant to melt."
            },
            new Kind {
                Id = "PT_EssenceOfRungard", Carved = true, Name = "Essence of Rungard", BaseItem = "Thunderstone", RareResource = true, Flavor = ""
            },
            new Kind {
                Id = "PT_SigilFirstOath", Name = "Sigil of the First Oath", BaseItem = "HardAntler", Consumable = true, Stack = 5,
                RareResource = true, Recipe = "PT_BlankRunestone:1,PT_EssenceOfRungard:1,PT_DivineAzuriteDust:120",
                Cat = RuneCat.Sigil, Action = "Set into an empty socket of a weapon or armour", Flavor = ""
            },
            new Kind {
                Id = "PT_EssenceOfMorgrim", Carved = true, Name = "Essence of Morgrim", BaseItem = "Thunderstone", RareResource = true, Flavor = ""
            },
            new Kind {
                Id = "PT_SigilOathDevourer", Name = "Sigil of the Oath Devourer", BaseItem = "HardAntler", Consumable = true, Stack = 5,
                RareResource = true, Recipe = "PT_BlankRunestone:1,PT_EssenceOfMorgrim:1,PT_CorruptedAzuriteDust:120",
                Cat = RuneCat.Sigil, Action = "Set into an empty corrupted socket of a weapon or armour", Flavor = ""
            },
            new Kind {
                Id = "PT_EssenceOfTheMistMother", Carved = true, Name = "Essence of the Mist Mother", BaseItem = "Thunderstone", RareResource = true, Flavor = ""
            },
            new Kind {
                Id = "PT_SigilCrimsonBrood", Name = "Sigil of the Crimson Brood", BaseItem = "HardAntler", Consumable = true, Stack = 5,
                RareResource = true, Recipe = "PT_BlankRunestone:1,PT_EssenceOfTheMistMother:1,PT_CorruptedAzuriteDust:120",
                Cat = RuneCat.Sigil, Action = "Set into an empty corrupted socket of a weapon or armour", Flavor = ""
            },
            new Kind {
                Id = "PT_EssenceOfFire", Carved = true, Name = "Essence of Fire", BaseItem = "Thunderstone", Consumable = true, Rare = true,
                Action = "Adds a random fire property to an item (up to tier 6)", Flavor = ""
            },
            new Kind {
                Id = "PT_EssenceOfFrost", Carved = true, Name = "Essence of Frost", BaseItem = "Thunderstone", Consumable = true, Rare = true,
                Action = "Adds a random frost property to an item (up to tier 6)", Flavor = ""
            },
            new Kind {
                Id = "PT_EssenceOfPoison", Carved = true, Name = "Essence of Poison", BaseItem = "Thunderstone", Consumable = true,
                Rare = true, Action = "Adds a random poison property to an item (up to tier 6)", Flavor = ""
            },
            new Kind {
                Id = "PT_SigilOfFire", Name = "Sigil of Fire", BaseItem = "HardAntler", Consumable = true, Stack = 5, Rare = true, Recipe = "PT_BlankRunestone:1,PT_EssenceOfFire:1,PT_AzuriteDust:60",
                Cat = RuneCat.Sigil, Action = "Set into an empty socket of a weapon or armour", Flavor = ""
            },
            new Kind {
                Id = "PT_SigilOfFrost", Name = "Sigil of Frost", BaseItem = "HardAntler", Consumable = true, Stack = 5, Rare = true, Recipe = "PT_BlankRunestone:1,PT_EssenceOfFrost:1,PT_AzuriteDust:60",
                Cat = RuneCat.Sigil, Action = "Set into an empty socket of a weapon or armour", Flavor = ""
            },
            new Kind {
                Id = "PT_SigilOfLightning", Name = "Sigil of Lightning", BaseItem = "HardAntler", Consumable = true, Stack = 5, Rare = true, Recipe = "PT_BlankRunestone:1,PT_EssenceOfLightning:1,PT_AzuriteDust:60",
                Cat = RuneCat.Sigil, Action = "Set into an empty socket of a weapon or armour", Flavor = ""
            },
            new Kind {
                Id = "PT_SigilOfPoison", Name = "Sigil of Poison", BaseItem = "HardAntler", Consumable = true, Stack = 5, Rare = true, Recipe = "PT_BlankRunestone:1,PT_EssenceOfPoison:1,PT_AzuriteDust:60",
                Cat = RuneCat.Sigil, Action = "Set into an empty socket of a weapon or armour", Flavor = ""
            },
            new Kind {
                Id = "PT_RuneOfGuise", Model = "blankrune", Name = "Rune of Guise", Consumable = true, Rare = true,
                Recipe = Rune(10), Cat = RuneCat.Rune,
                Action = "Applies a chosen look to an equipped item", Flavor = "Another face, the same strength."
            },
            new Kind {
                Id = "PT_RuneOpenGate", Model = "blankrune", Name = "Rune of the Open Gate", Consumable = true,
                Rare = true, Cat = RuneCat.Rune,
                Action = "At a gate of the Halls of Oaths: the halls are open to you again at once (clears the wait between runs)",
                Flavor = "An oath sworn anew needs no waiting."
            },
            new Kind {
                Id = "PT_HallsKey1", Name = "Bronze Vault Key", BaseItem = "CryptKey", Tint = new Color(0.8f, 0.5f, 0.25f), Scale = 1f, Stack = 10,
                Action = "Opens a bronze chest of this floor's vault. Gone when you leave the floor",
                Flavor = "The lowest lock still keeps an oath."
            },
            new Kind {
                Id = "PT_HallsKey2", Name = "Silver Vault Key", BaseItem = "CryptKey", Tint = new Color(0.8f, 0.84f, 0.9f), Scale = 1f, Stack = 10,
                Action = "Opens a silver chest of this floor's vault. Gone when you leave the floor",
                Flavor = "Cold metal, warm promise."
            },
            new Kind {
                Id = "PT_HallsKey3", Name = "Gold Vault Key", BaseItem = "CryptKey", Tint = new Color(1f, 0.8f, 0.25f), Scale = 1f, Stack = 10,
                Action = "Opens a gold chest of this floor's vault. Gone when you leave the floor",
                Flavor = "Few hands have held it. Fewer kept it."
            },
            new Kind {
                Id = "PT_RuneOfSpark", Model = "blankrune", Name = "Rune of Spark", Consumable = true, Rare = true,
                Recipe = Rune(15), Cat = RuneCat.Rune,
                Action = "Adds a modifier to a common item", Flavor = ""
            },
            new Kind {
                Id = "PT_RuneOfWeaving", Model = "blankrune", Name = "Rune of Weaving", Consumable = true, Rare = true,
                Recipe = Rune(20), Cat = RuneCat.Rune,
                Action = "Adds a modifier to a magic item", Flavor = ""
            },
            new Kind {
                Id = "PT_RuneOfChange", Model = "blankrune", Name = "Rune of Change", Consumable = true, Rare = true, Recipe = Rune(25), Cat = RuneCat.Rune,
                Action = "Reforges a magic item with 1–2 properties, replacing them with 1–2 random properties",
                Flavor = "Even in unchanging stone, fate leaves room for change."
            },
            new Kind {
                Id = "PT_RuneOfRenewedTrade", Model = "blankrune", Name = "Rune of Renewed Trade", Consumable = true,
                Rare = true, Recipe = Rune(30), Cat = RuneCat.Rune,
                Action = "Renews the stock of the chosen merchant",
                Flavor = "The old stall will find room for goods that were still on the road yesterday."
            },
            new Kind {
                Id = "PT_RuneOfAscent", Model = "blankrune", Name = "Great Rune of Ascent", Consumable = true, RareResource = true, Recipe = Great(50), Cat = RuneCat.Great,
                Action = "Adds a new random property to a rare item",
                Flavor = "Even the greatest creation has yet to reach its peak."
            },
            new Kind {
                Id = "PT_FirstWardenVisage", Model = "wardenface", Name = "Visage of the First Warden", Trophy = true, Rare = true, Scale = 0.85f, Stack = 5,
                Action = "Summoning shard: offer five at an altar of summoning",
                Flavor = "The broken stone still remembers the one who first answered the call of the runes."
            },
            new Kind {
                Id = "PT_Azurite", Model = "azurite", Name = "Azurite", Stack = 50, Scale = 0.55f,
                Flavor = "A chunk of rock shot through with blue veins. The power of ancient runes lies within."
            },
            new Kind {
                Id = "PT_DivineAzurite", Model = "azuritedivine", Name = "Divine Azurite", Stack = 50, Scale = 0.55f,
                Flavor = "A golden radiance runs through the stone, as if a god had touched it."
            },
            new Kind {
                Id = "PT_DivineAzuriteDust", Name = "Divine Azurite Dust", Stack = 500, BaseItem = "BarleyFlour", Scale = 0.45f,
                Tint = new Color(1f, 0.78f, 0.3f), Flavor = "Fine golden dust. Every grain holds a spark of blessing."
            },
            new Kind {
                Id = "PT_CorruptedAzurite", Model = "azuritecorrupt", Name = "Corrupted Azurite", Stack = 50, Scale = 0.55f,
                Flavor = "Azurite steeped in an alien power. Its veins have swollen with a blood-red light."
            },
            new Kind {
                Id = "PT_AzuriteDust", Name = "Azurite Dust", Stack = 500, BaseItem = "BarleyFlour", Scale = 0.45f,
                Tint = new Color(0.35f, 0.85f, 1f), Flavor = "Ground azurite. Even the smallest grains keep the power of the runes."
            },
            new Kind {
                Id = "PT_CorruptedAzuriteDust", Name = "Corrupted Azurite Dust", Stack = 500, BaseItem = "BarleyFlour", Scale = 0.45f,
                Tint = new Color(1f, 0.18f, 0.15f), Flavor = "Crimson dust of corrupted azurite. Grinding it did not make it any safer."
            },
            new Kind {
                Id = "PT_CorruptedWardenVisage", Model = "wardenfacecorrupt", Name = "Corrupted Visage of the First Warden", Trophy = true, RareResource = true, Scale = 0.85f,
                Stack = 5, Action = "Summoning shard: offer five at an altar of summoning",
                Flavor = "The stone still bears the face of the First Warden, but an alien power now answers from its cracks."
            },
        };

        /// <summary>
        /// Object.MemberwiseClone reached through reflection makes a shallow copy of the shared
        /// item data, so a clone can be renamed without changing the base item's data.
        /// </summary>
        private static readonly System.Reflection.MethodInfo copy =
            typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        // The rune an item instance is, or null for any other item
        public static Kind Of(ItemDrop.ItemData it)
        {
            // Item data without a drop prefab cannot be matched, so it is treated as an ordinary
            // item.
            string name = it?.m_dropPrefab != null ? it.m_dropPrefab.name : null;
            if (name == null) return null;
            foreach (Kind k in Runes.All)
                if (k.Id == name) return k;
            return null;
        }

        public static bool IsConsumable(ItemDrop.ItemData it) { return Of(it)?.Consumable == true; }

        // A currency item: a consumable rune or a whetstone.
        public static bool IsCurrency(ItemDrop.ItemData it)
        {
            // The null-conditional passes a null name to IsWhet when the item or its prefab is
            // missing.
            return IsConsumable(it) || CraftItems.IsWhet(it?.m_dropPrefab?.name);
        }

        /// <summary>
        /// Key in the local player's custom data. Saved as a decimal string.
        /// </summary>
        const string UsesKey = "pt.currency_uses";

        /// <summary>
        /// Number of currency uses recorded for the local player. It is 0 when there is no player,
        /// no entry, or a value that does not parse.
        /// </summary>
        public static int CurrencyUses()
        {
            Player player = Player.m_localPlayer;
            string s;
            int n;
            return player != null && player.m_customData.TryGetValue(UsesKey, out s) && int.TryParse(s, out n)
                ? n : 0;
        }

        /// <summary>
        /// Adds one to the stored count. Nothing is recorded when there is no local player.
        /// CurrencyUses already falls back to 0 on a bad value, so the first use always stores "1".
        /// </summary>
        public static void CurrencyUsed()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            player.m_customData[UsesKey] = (CurrencyUses() + 1).ToString();
        }


        public static bool IsTrophy(ItemDrop.ItemData it) { return Of(it)?.Trophy == true; }

        public static string ActionOf(ItemDrop.ItemData it)
        {
            Kind k = Of(it);
            if (k == null) return null;
            // Items known to ItemAscension take their action text from there, ahead of the Kind's
            // own Action.
            if (Loot.ItemAscension.Is(k.Id)) return Loot.ItemAscension.ActionText(k.Id);
            // A null Action gives a null result, not an empty string, so callers can tell that
            // there is no action line.
            return k.Action == null ? null : L.Id("item." + k.Id + ".action", k.Action);
        }

        public static bool IsRareResource(ItemDrop.ItemData it) { return Of(it)?.RareResource == true; }

        public const int HintUses = 10;
        /// <summary>
        /// Groups the kinds for display and use. None is the default for kinds without a Cat, and
        /// for any item that is not a rune.
        /// </summary>
        public enum RuneCat
        {
            None,
            Rune,
            Great,
            Corrupted,
            Punch,
            Sigil
        }

        public sealed class Kind
        {
            public string Id, Model, Name, Flavor;
            public bool Consumable, Trophy;
            public string Action, BaseItem;
            /// <summary>
            /// Scale multiplies the spawned model's transform. For items with a base item and no
            /// model, it shrinks the clone unless it is 1.
            /// </summary>
            public float Scale = 0.75f;
            /// <summary>
            /// Maximum stack size of the clone.
            /// </summary>
            public int Stack = 10;
            /// <summary>
            /// Tint applies only to non-pouch items without a model. Pouch items get no tint from
            /// it.
            /// </summary>
            public Color? Tint;
            /// <summary>
            /// Comma-separated "prefab:amount" pairs. The amount must parse as an int, or int.Parse
            /// in Recipes throws and stops the whole Make call.
            /// </summary>
            public string Recipe; // "ItemName:1,ItemName:2"
            public RuneCat Cat;
            /// <summary>
            /// RareResource and Rare are separate flags; only RareResource is read by
            /// IsRareResource.
            /// </summary>
            public bool RareResource, Rare;
            public bool Carved; // its description lists what the Rune Carver Table makes from it
            /// <summary>
            /// Colour multiplier for the model material. Values above 1 brighten it.
            /// </summary>
            public float Bright = 1f;
        }

        /// <summary>
        /// Returns None for unknown items, so callers never get a null.
        /// </summary>
        public static RuneCat CatOf(ItemDrop.ItemData it) { return Of(it)?.Cat ?? RuneCat.None; }

    }
}
