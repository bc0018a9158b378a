/*
 * Turns a list of Kind records into new game items: each Kind is cloned from a base item onto an
 * inactive shelf, given a new name, description, icon, weight, stack limit, look and size, and
 * then gets a Rune Carver Table recipe. During static initialization the list grows with staged
 * essences and sigils derived from its roots. Harmony postfixes on ObjectDB.Awake,
 * ObjectDB.CopyOtherDB and ZNetScene.Awake call Make through Safely. Make waits until the ObjectDB
 * holds Flint and skips Ids already present, then always rebuilds recipes and the carved-item
 * descriptions that are read from them. Lookups map an item back to its Kind through its drop
 * prefab's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Rune, essence, sigil, punch, key and dust items. Each is cloned from an existing game
    /// item onto a hidden shelf, registered with the ObjectDB and, where it has a recipe,
    /// made craftable at the Rune Carver Table.
    /// </summary>
    public static partial class Runes
    {
        /// <summary>The recipe of the blank runestone.</summary>
        public const string BlankCost = "Stone:5";

        /// <summary>
        /// The Rune of Guise entry in All takes its Id from this constant, so the constant and the
        /// entry cannot drift apart.
        /// </summary>
        public const string RuneOfGuise = "PT_RuneOfGuise";

        /// <summary>
        /// Flint is the fallback base for any Kind without a BaseItem, which covers every Kind with
        /// a Model here. Make also does nothing until the ObjectDB can return this prefab.
        /// </summary>
        private const string Base = "Flint";
        /// <summary>
        /// Every pouched item (see Pouched) is cloned from this prefab instead of its own BaseItem,
        /// and Paint is not applied to it.
        /// </summary>
        private const string Pouch = "BarleyFlour";
        /// <summary>
        /// Pouched clones are shrunk by this factor rather than by the Kind's own Scale: a child at
        /// scale 1 ends at 0.45.
        /// </summary>
        private const float PouchScale = 0.45f;

        /// <summary>
        /// Matches the Id of the Visage of the First Warden entry in All.
        /// </summary>
        public const string WardenVisage = "PT_FirstWardenVisage";
        /// <summary>
        /// Matches the Id of the Rune of the Blood Challenge entry in All.
        /// </summary>
        public const string BloodChallenge = "PT_RuneOfBloodChallenge";

        /// <summary>
        /// One item definition. Make reads it to build a prefab, Recipes reads it to build the
        /// recipe, and Describe reads it to write the description. AddStages derives further Kinds
        /// from existing ones, either field by field or through Copy.
        /// </summary>
        public sealed partial class Kind
        {
            /// <summary>
            /// Id becomes the prefab name and is the key that Of, Recipes and Describe use to find
            /// the item. A non-null Model is passed to ModelSwap.Dress and also names the child
            /// PT_Model_ plus Model, whose material Make adjusts. Name and Flavor go through L.Id
            /// under item.&lt;Id&gt;.name and item.&lt;Id&gt;.flavor.
            /// </summary>
            public string Id, Model, Name, Flavor;
            /// <summary>
            /// Consumable is what IsConsumable, and through it IsCurrency, reports; Trophy is what
            /// IsTrophy reports.
            /// </summary>
            public bool Consumable, Trophy;
            /// <summary>
            /// Fallback text for ActionOf, read only when none of ItemAscension, BossEssences or
            /// ElementalEssences claims the Id. Null means no action text.
            /// </summary>
            public string Action;
            /// <summary>The game item cloned when this item has no model of its own.</summary>
            public string BaseItem;
            /// <summary>The colour the cloned base is painted with.</summary>
            public Color? Tint;
            /// <summary>Comma-separated prefab:amount pairs; empty = no recipe.</summary>
            public string Recipe;
            /// <summary>
            /// Cat feeds CatOf and FamilyOf. The default None leaves an item in Family.Other unless
            /// its Id starts with PT_EssenceOf.
            /// </summary>
            public RuneCat Cat;
            /// <summary>
            /// RareResource is what IsRareResource reports. Stages derived from boss essences set
            /// RareResource, while stages derived from elemental essences set Rare.
            /// </summary>
            public bool RareResource, Rare;
            /// <summary>The description names what the item can be crafted into at the Rune Carver Table.</summary>
            public bool Carved;
            /// <summary>
            /// A shallow copy. Every field is a string, bool, number or nullable Color, so the copy
            /// can be edited without touching the original; AddStages derives sigil stages this
            /// way.
            /// </summary>
            public Kind Copy() { return (Kind)MemberwiseClone(); }
            /// <summary>
            /// Scale multiplies a model child's size and position. It also shrinks a BaseItem clone
            /// when it is not about 1, so the vault keys, at 1, keep their base size.
            /// </summary>
            public float Scale = 0.75f;
            /// <summary>
            /// Becomes the item's maximum stack size in Make.
            /// </summary>
            public int Stack = 10;
            /// <summary>
            /// Brightness written into the model material's _Color: Bright 2 gives (2, 1.95, 1.95),
            /// and the default 1 gives (1, 0.975, 0.975).
            /// </summary>
            public float Bright = 1f;
        }

        /// <summary>
        /// The catalogue. Ids must be unique: Of returns the first match, and AddStages skips
        /// derived Ids that are already listed. Static initializers run in textual order, so this
        /// list exists before staged calls AddStages, which appends stage variants and renames some
        /// roots. Recipes name other entries by Id and are resolved only when Recipes runs, after
        /// Make's loop has gone through every Kind, so entry order does not matter for them.
        /// </summary>
        public static readonly List<Kind> All = new List<Kind>
        {
            new Kind {
                // Corrupt(40) here yields PT_BlankRunestone:1,PT_CorruptedAzuriteDust:40. Entries
                // without a Recipe, such as the Crimson Seal below, get no recipe from Recipes.
                Id = "PT_RuneOfCorruption", Model = "emberrune",
                Name = "Rune of Corruption", Consumable = true, Bright = 2f, RareResource = true,
                Action = "Corrupts an item: usually nothing else happens; it may warp its properties, gain a corrupted implicit, move every affix a tier up or down - or shatter",
                Recipe = Corrupt(40), Cat = RuneCat.Corrupted,
                Flavor = "The blood sign promises greatness. It hides the price.",
            },
            new Kind {
                Id = "PT_RuneOfBloodChallenge", Model = "emberrune",
                Name = "Rune of the Blood Challenge", Consumable = true, Bright = 2f, RareResource = true,
                Action = "Offer at an altar of summoning or a boss altar: the next boss rises with one more star (up to five)",
                Recipe = Corrupt(40), Cat = RuneCat.Corrupted,
                Flavor = "Blood wakes a fury that even the gods would rather leave undisturbed.",
            },
            new Kind {
                Id = "PT_RuneOfCrimsonSeal", Model = "emberrune",
                Name = "Rune of the Crimson Seal", Consumable = true, Bright = 2f, RareResource = true,
                Action = "Seals one random property of a rare item with a full set of properties: it can never be changed again. A sealed enchantment becomes an ordinary property",
                Cat = RuneCat.Corrupted,
                Flavor = "Corruption keeps no oaths. It leaves a brand.",
            },
            new Kind {
                Id = "PT_RuneOfInsight", Model = "insightrune",
                Name = "Rune of Insight", Consumable = true, RareResource = true,
                Action = "Identifies an item",
                Recipe = Rune(10), Cat = RuneCat.Rune,
                Flavor = "Not every secret is hidden from the eye. Some are hidden from the mind.",
            },
            new Kind {
                Id = "PT_SpentRuneFragment", Model = "spentrune",
                Name = "Fragment of a Faded Rune", Stack = 50,
                Flavor = "The stone is split, and the sign fell silent long ago.",
            },
            new Kind {
                Id = "PT_BlankRunestone", Model = "blankrune",
                Name = "Blank Runestone", Stack = 20,
                Flavor = "Smooth stone, still silent. The carver's chisel gives it a voice.",
                Recipe = BlankCost
            },
            new Kind {
                Id = "PT_GreatRuneOfAwakening", Model = "blankrune",
                Name = "Great Rune of Awakening", Consumable = true, RareResource = true,
                Recipe = Great(40), Cat = RuneCat.Great,
                Action = "Reawakens completed extra content",
                Flavor = ""
            },
            new Kind {
                Id = "PT_GreatRuneOfReturn", Model = "blankrune",
                Name = "Great Rune of Return", Consumable = true, RareResource = true,
                Recipe = Great(20), Cat = RuneCat.Great,
                Action = "Teleports you home",
                Flavor = ""
            },
            new Kind {
                Id = "PT_RuneOfJarl", Model = "blankrune",
                Name = "Great Rune of the Jarl", Consumable = true, RareResource = true,
                Recipe = Great(40), Cat = RuneCat.Great,
                Action = "Adds a modifier to a magic item and upgrades it to rare",
                Flavor = ""
            },
            new Kind {
                Id = "PT_GreatRuneOfOblivion", Model = "blankrune",
                Name = "Great Rune of Oblivion", Consumable = true, RareResource = true,
                Recipe = Great(60), Cat = RuneCat.Great,
                Action = "Removes one property from an item",
                Flavor = ""
            },
            new Kind {
                Id = "PT_GreatRuneOfFate", Model = "blankrune",
                Name = "Great Rune of Fate", Consumable = true, RareResource = true,
                Recipe = Great(250), Cat = RuneCat.Great,
                Action = "Randomises the numeric values of modifiers on an item. An item from an older version becomes current: its outdated modifiers are replaced with today's.",
                Flavor = "Even the norns sometimes loosen the thread.",
            },
            new Kind {
                Id = "PT_GreatRuneOfFirstEssence", Model = "blankrune",
                Name = "Great Rune of First Essence", Consumable = true, RareResource = true,
                Recipe = Great(250), Cat = RuneCat.Great,
                Action = "Randomises the numeric values of an item's implicit properties. On a room of the halls, rerolls its type; the biome stays.",
                Flavor = "Even in unchanging stone another strength sleeps.",
            },
            new Kind {
                Id = "PT_TearOfTheNameless", Name = "Tear of the Nameless",
                BaseItem = "Crystal", Tint = new Color(0.80f, 0.86f, 0.96f),
                Consumable = true, RareResource = true, Stack = 10, Cat = RuneCat.Great,
                Action = "Puts a reflection of an item of equipment into your hand: the same base, properties, quality and sockets. Sigils are not copied. A reflected item keeps its properties for ever: only its sockets, sigils and quality can change, and a Lord's Brand can ascend it. Unique, corrupted and reflected items cast no reflection.",
                Flavor = "Behind the glass every thing has a double. The one who brought this tear has none.",
            },
            new Kind {
                Id = "PT_RunicPunch", Name = "Runic Punch",
                BaseItem = "IronNails", Tint = new Color(0.55f, 0.85f, 1.00f),
                Consumable = true, Rare = true,
                Recipe = "Iron:3,PT_AzuriteDust:50", Cat = RuneCat.Punch,
                Action = "Changes socket count by +1 (35%) or -1 (65%), within 0–3. Extra socket chance improves the +1 chance; divine chance applies to the added socket. Cannot be used while sigils sit in ordinary sockets.",
                Flavor = "Swamp iron with a heart of azurite. It does not cut - it opens.",
            },
            new Kind {
                Id = "PT_CorruptedPunch", Name = "Corrupted Punch",
                BaseItem = "IronNails", Tint = new Color(1.00f, 0.25f, 0.20f),
                Consumable = true, RareResource = true,
                Recipe = "BlackMetal:3,PT_CorruptedAzuriteDust:60", Cat = RuneCat.Punch,
                Action = "Recolours a random number of ordinary sockets, at least one, into corrupted sockets. Preserves existing special sockets. Cannot be used while sigils sit in ordinary sockets.",
                Flavor = "Blackened metal, a red core. The hole it leaves is hungry.",
            },
            new Kind {
                Id = "PT_DivinePunch", Name = "Divine Punch",
                BaseItem = "IronNails", Tint = new Color(1.00f, 0.88f, 0.45f),
                Consumable = true, RareResource = true,
                Recipe = "Silver:3,PT_DivineAzuriteDust:100", Cat = RuneCat.Punch,
                Action = "Recolours a random number of ordinary sockets, at least one, into divine sockets. Preserves existing special sockets. Cannot be used while sigils sit in ordinary sockets.",
                Flavor = "Bright silver and golden azurite. What it opens, it blesses.",
            },
            new Kind {
                Id = "PT_EssenceOfLightning", Carved = true, Name = "Essence of Lightning",
                BaseItem = "Thunderstone", Tint = new Color(0.55f, 0.80f, 1.00f),
                Consumable = true, Rare = true,
                Action = "Adds a random lightning property to a normal, magic or rare item, replacing the one a former elemental essence added",
                Flavor = "A spark that never learned to go out.",
            },
            new Kind {
                Id = "PT_EssenceOfEikthyr", Carved = true, Name = "Essence of Eikthyr", BaseItem = "Thunderstone", Tint = new Color(1.00f, 0.85f, 0.45f),
                Consumable = true, RareResource = true,
                Flavor = "The stag's storm still rings in it.",
            },
            new Kind {
                Id = "PT_SigilFirstStorm", Name = "Sigil of the First Storm", BaseItem = "HardAntler",
                Consumable = true, RareResource = true, Stack = 5,
                Recipe = "PT_BlankRunestone:1,PT_EssenceOfEikthyr:1,PT_DivineAzuriteDust:120", Cat = RuneCat.Sigil,
                Action = "Set into an empty socket of a weapon or armour",
                Flavor = "Carved antler bound in dark iron. The first storm of the world still sleeps in its rune.",
            },
            new Kind {
                Id = "PT_EssenceOfTheElder", Carved = true, Name = "Essence of the Elder", BaseItem = "Thunderstone",
                Consumable = true, RareResource = true,
                Flavor = "",
            },
            new Kind {
                Id = "PT_SigilAncientRoots", Name = "Sigil of the Ancient Roots", BaseItem = "HardAntler",
                Consumable = true, RareResource = true, Stack = 5,
                Recipe = "PT_BlankRunestone:1,PT_EssenceOfTheElder:1,PT_DivineAzuriteDust:120", Cat = RuneCat.Sigil,
                Action = "Set into an empty socket of a weapon or armour",
                Flavor = "",
            },
            new Kind {
                Id = "PT_EssenceOfBonemass", Carved = true, Name = "Essence of Bonemass", BaseItem = "Thunderstone",
                Consumable = true, RareResource = true,
                Flavor = "",
            },
            new Kind {
                Id = "PT_SigilGraveMire", Name = "Sigil of the Grave Mire", BaseItem = "HardAntler",
                Consumable = true, RareResource = true, Stack = 5,
                Recipe = "PT_BlankRunestone:1,PT_EssenceOfBonemass:1,PT_DivineAzuriteDust:120", Cat = RuneCat.Sigil,
                Action = "Set into an empty socket of a weapon or armour",
                Flavor = "",
            },
            new Kind {
                Id = "PT_EssenceOfModer", Carved = true, Name = "Essence of Moder", BaseItem = "Thunderstone",
                Consumable = true, RareResource = true,
                Flavor = "",
            },
            new Kind {
                Id = "PT_SigilFrostWing", Name = "Sigil of the Frost Wing", BaseItem = "HardAntler",
                Consumable = true, RareResource = true, Stack = 5,
                Recipe = "PT_BlankRunestone:1,PT_EssenceOfModer:1,PT_DivineAzuriteDust:120", Cat = RuneCat.Sigil,
                Action = "Set into an empty socket of a weapon or armour",
                Flavor = "",
            },
            new Kind {
                Id = "PT_EssenceOfYagluth", Carved = true, Name = "Essence of Yagluth", BaseItem = "Thunderstone",
                Consumable = true, RareResource = true,
                Flavor = "",
            },
            new Kind {
                Id = "PT_SigilAshenCrown", Name = "Sigil of the Ashen Crown", BaseItem = "HardAntler",
                Consumable = true, RareResource = true, Stack = 5,
                Recipe = "PT_BlankRunestone:1,PT_EssenceOfYagluth:1,PT_DivineAzuriteDust:120", Cat = RuneCat.Sigil,
                Action = "Set into an empty socket of a weapon or armour",
                Flavor = "",
            },
            new Kind {
                Id = "PT_EssenceOfTheQueen", Carved = true, Name = "Essence of the Queen", BaseItem = "Thunderstone",
                Consumable = true, RareResource = true,
                Flavor = "",
            },
            new Kind {
                Id = "PT_SigilMistHive", Name = "Sigil of the Misty Hive", BaseItem = "HardAntler",
                Consumable = true, RareResource = true, Stack = 5,
                Recipe = "PT_BlankRunestone:1,PT_EssenceOfTheQueen:1,PT_DivineAzuriteDust:120", Cat = RuneCat.Sigil,
                Action = "Set into an empty socket of a weapon or armour",
                Flavor = "",
            },
            new Kind {
                Id = "PT_EssenceOfFader", Carved = true, Name = "Essence of Fader", BaseItem = "Thunderstone",
                Consumable = true, RareResource = true,
                Flavor = "",
            },
            new Kind {
                Id = "PT_SigilLastFlame", Name = "Sigil of the Last Flame", BaseItem = "HardAntler",
                Consumable = true, RareResource = true, Stack = 5,
                Recipe = "PT_BlankRunestone:1,PT_EssenceOfFader:1,PT_DivineAzuriteDust:120", Cat = RuneCat.Sigil,
                Action = "Set into an empty socket of a weapon or armour",
                Flavor = "",
            },
            new Kind {
                Id = "PT_EssenceOfKall", Carved = true, Name = "Essence of Kall", BaseItem = "Thunderstone",
                Consumable = true, RareResource = true,
                Flavor = "",
            },
            new Kind {
                Id = "PT_SigilBrokenChains", Name = "Sigil of Broken Chains", BaseItem = "HardAntler",
                Consumable = true, RareResource = true, Stack = 5,
                Recipe = "PT_BlankRunestone:1,PT_EssenceOfKall:1,PT_DivineAzuriteDust:120", Cat = RuneCat.Sigil,
                Action = "Set into an empty socket of a weapon or armour",
                Flavor = "",
            },
            new Kind {
                Id = "PT_BrandEikthyr", Name = "Brand of the First Storm", BaseItem = "Thunderstone",
                Consumable = true, RareResource = true,
                Flavor = "The first thunder has fallen silent, but its blow remained in the metal.",
            },
            new Kind {
                Id = "PT_BrandElder", Name = "Brand of the Deep Roots", BaseItem = "Thunderstone",
                Consumable = true, RareResource = true,
                Flavor = "The roots let go of the earth, but not of what they had managed to wrap.",
            },
            new Kind {
                Id = "PT_BrandBonemass", Name = "Brand of the Grave Mire", BaseItem = "Thunderstone",
                Consumable = true, RareResource = true,
                Flavor = "The mire devoured the iron. The bones gave its strength back.",
            },
            new Kind {
                Id = "PT_BrandModer", Name = "Brand of the Mountain Mother", BaseItem = "Thunderstone",
                Consumable = true, RareResource = true,
                Flavor = "The last beat of a wing still trembles in the cold silver.",
            },
            new Kind {
                Id = "PT_BrandYagluth", Name = "Brand of the Dead Crown", BaseItem = "Thunderstone",
                Consumable = true, RareResource = true,
                Flavor = "The king turned to ash. His will still demands obedience.",
            },
            new Kind {
                Id = "PT_BrandQueen", Name = "Brand of the Misty Hive", BaseItem = "Thunderstone",
                Consumable = true, RareResource = true,
                Flavor = "Even torn from the hive, the metal remembers the queen's command.",
            },
            new Kind {
                Id = "PT_BrandFader", Name = "Brand of the Last Flame", BaseItem = "Thunderstone",
                Consumable = true, RareResource = true,
                Flavor = "The ash has cooled. The last flame has not.",
            },
            new Kind {
                Id = "PT_BrandKall", Name = "Brand of the Eternal Frost", BaseItem = "Thunderstone",
                Consumable = true, RareResource = true,
                Flavor = "The frost closed over the shard like a chain never meant to melt.",
            },
            new Kind {
                Id = "PT_EssenceOfRungard", Carved = true, Name = "Essence of Rungard", BaseItem = "Thunderstone",
                Consumable = true, RareResource = true,
                Flavor = "",
            },
            new Kind {
                Id = "PT_SigilFirstOath", Name = "Sigil of the First Oath", BaseItem = "HardAntler",
                Consumable = true, RareResource = true, Stack = 5,
                Recipe = "PT_BlankRunestone:1,PT_EssenceOfRungard:1,PT_DivineAzuriteDust:120", Cat = RuneCat.Sigil,
                Action = "Set into an empty socket of a weapon or armour",
                Flavor = "",
            },
            new Kind {
                Id = "PT_EssenceOfMorgrim", Carved = true, Name = "Essence of Morgrim", BaseItem = "Thunderstone",
                Consumable = true, RareResource = true,
                Flavor = "",
            },
            new Kind {
                Id = "PT_SigilOathDevourer", Name = "Sigil of the Oath Devourer", BaseItem = "HardAntler",
                Consumable = true, RareResource = true, Stack = 5,
                Recipe = "PT_BlankRunestone:1,PT_EssenceOfMorgrim:1,PT_CorruptedAzuriteDust:120", Cat = RuneCat.Sigil,
                Action = "Set into an empty corrupted socket of a weapon or armour",
                Flavor = "",
            },
            new Kind {
                Id = "PT_EssenceOfTheMistMother", Carved = true, Name = "Essence of the Mist Mother", BaseItem = "Thunderstone",
                Consumable = true, RareResource = true,
                Flavor = "",
            },
            new Kind {
                Id = "PT_EssenceOfTheReflection", Carved = true, Name = "Essence of the Reflection", BaseItem = "Thunderstone",
                Consumable = true, RareResource = true,
                Flavor = "It looked out through your eyes. But something else stood behind them.",
            },
            new Kind {
                Id = "PT_SigilOtherSide", Name = "Sigil of the Other Side", BaseItem = "HardAntler",
                Consumable = true, RareResource = true, Stack = 5,
                Recipe = "PT_BlankRunestone:1,PT_EssenceOfTheReflection:1,PT_DivineAzuriteDust:120", Cat = RuneCat.Sigil,
                Action = "Set into an empty socket of a weapon or armour",
                Flavor = "A sign stayed on this side. The one who drew it stayed on the other.",
            },
            new Kind {
                Id = "PT_SigilCrimsonBrood", Name = "Sigil of the Crimson Brood", BaseItem = "HardAntler",
                Consumable = true, RareResource = true, Stack = 5,
                Recipe = "PT_BlankRunestone:1,PT_EssenceOfTheMistMother:1,PT_CorruptedAzuriteDust:120", Cat = RuneCat.Sigil,
                Action = "Set into an empty corrupted socket of a weapon or armour",
                Flavor = "",
            },
            new Kind {
                Id = "PT_EssenceOfFire", Carved = true, Name = "Essence of Fire", BaseItem = "Thunderstone",
                Consumable = true, Rare = true,
                Action = "Adds a random fire property to a normal, magic or rare item, replacing the one a former elemental essence added",
                Flavor = "",
            },
            new Kind {
                Id = "PT_EssenceOfFrost", Carved = true, Name = "Essence of Frost", BaseItem = "Thunderstone",
                Consumable = true, Rare = true,
                Action = "Adds a random frost property to a normal, magic or rare item, replacing the one a former elemental essence added",
                Flavor = "",
            },
            new Kind {
                Id = "PT_EssenceOfPoison", Carved = true, Name = "Essence of Poison", BaseItem = "Thunderstone",
                Consumable = true, Rare = true,
                Action = "Adds a random poison property to a normal, magic or rare item, replacing the one a former elemental essence added",
                Flavor = "",
            },
            new Kind {
                Id = "PT_EssenceOfSpirit", Carved = true, Name = "Essence of Spirit", BaseItem = "Thunderstone", Tint = new Color(0.78f, 0.90f, 0.85f),
                Consumable = true, Rare = true,
                Action = "Adds a random spirit property to a normal, magic or rare item, replacing the one a former elemental essence added",
                Flavor = "",
            },
            new Kind {
                Id = "PT_SigilOfSpirit", Name = "Sigil of the Quiet Spirit", BaseItem = "HardAntler",
                Consumable = true, Rare = true, Stack = 5,
                Recipe = "PT_BlankRunestone:1,PT_EssenceOfSpirit:1,PT_AzuriteDust:60", Cat = RuneCat.Sigil,
                Action = "Set into an empty socket of a weapon or armour",
                Flavor = "",
            },
            new Kind {
                Id = "PT_SigilOfFire", Name = "Sigil of Fire", BaseItem = "HardAntler",
                Consumable = true, Rare = true, Stack = 5,
                Recipe = "PT_BlankRunestone:1,PT_EssenceOfFire:1,PT_AzuriteDust:60", Cat = RuneCat.Sigil,
                Action = "Set into an empty socket of a weapon or armour",
                Flavor = "",
            },
            new Kind {
                Id = "PT_SigilOfFrost", Name = "Sigil of Frost", BaseItem = "HardAntler",
                Consumable = true, Rare = true, Stack = 5,
                Recipe = "PT_BlankRunestone:1,PT_EssenceOfFrost:1,PT_AzuriteDust:60", Cat = RuneCat.Sigil,
                Action = "Set into an empty socket of a weapon or armour",
                Flavor = "",
            },
            new Kind {
                Id = "PT_SigilOfLightning", Name = "Sigil of Lightning", BaseItem = "HardAntler",
                Consumable = true, Rare = true, Stack = 5,
                Recipe = "PT_BlankRunestone:1,PT_EssenceOfLightning:1,PT_AzuriteDust:60", Cat = RuneCat.Sigil,
                Action = "Set into an empty socket of a weapon or armour",
                Flavor = "",
            },
            new Kind {
                Id = "PT_SigilOfPoison", Name = "Sigil of Poison", BaseItem = "HardAntler",
                Consumable = true, Rare = true, Stack = 5,
                Recipe = "PT_BlankRunestone:1,PT_EssenceOfPoison:1,PT_AzuriteDust:60", Cat = RuneCat.Sigil,
                Action = "Set into an empty socket of a weapon or armour",
                Flavor = "",
            },
            new Kind {
                Id = RuneOfGuise, Model = "blankrune",
                Name = "Rune of Guise", Consumable = true, Rare = true,
                Recipe = Rune(10), Cat = RuneCat.Rune,
                Action = "Applies a chosen look to an equipped item",
                Flavor = "Another face, the same strength."
            },
            new Kind {
                Id = "PT_RuneOpenGate", Model = "blankrune",
                Name = "Rune of the Open Gate", Consumable = true, Rare = true,
                Cat = RuneCat.Rune,
                Action = "At a gate of the Halls of Oaths: the halls are open to you again at once (clears the wait between runs)",
                Flavor = "An oath sworn anew needs no waiting.",
            },
            new Kind {
                Id = "PT_HallsKey1", Name = "Bronze Vault Key", BaseItem = "CryptKey",
                Tint = new Color(0.80f, 0.50f, 0.25f), Scale = 1f, Stack = 10,
                Action = "Opens a bronze chest of this floor's vault. Gone when you leave the floor",
                Flavor = "The lowest lock still keeps an oath.",
            },
            new Kind {
                Id = "PT_HallsKey2", Name = "Silver Vault Key", BaseItem = "CryptKey",
                Tint = new Color(0.80f, 0.84f, 0.90f), Scale = 1f, Stack = 10,
                Action = "Opens a silver chest of this floor's vault. Gone when you leave the floor",
                Flavor = "Cold metal, warm promise.",
            },
            new Kind {
                Id = "PT_HallsKey3", Name = "Gold Vault Key", BaseItem = "CryptKey",
                Tint = new Color(1.00f, 0.80f, 0.25f), Scale = 1f, Stack = 10,
                Action = "Opens a gold chest of this floor's vault. Gone when you leave the floor",
                Flavor = "Few hands have held it. Fewer kept it.",
            },
            new Kind {
                Id = "PT_RuneOfSpark", Model = "blankrune",
                Name = "Rune of Spark", Consumable = true, Rare = true,
                Recipe = Rune(15), Cat = RuneCat.Rune,
                Action = "Adds a modifier to a common item",
                Flavor = "",
            },
            new Kind {
                Id = "PT_RuneOfWeaving", Model = "blankrune",
                Name = "Rune of Weaving", Consumable = true, Rare = true,
                Recipe = Rune(20), Cat = RuneCat.Rune,
                Action = "Adds a modifier to a magic item",
                Flavor = "",
            },
            new Kind {
                Id = "PT_RuneOfChange", Model = "blankrune",
                Name = "Rune of Change", Consumable = true, Rare = true,
                Recipe = Rune(25), Cat = RuneCat.Rune,
                Action = "Reforges a magic item with 1–2 properties, replacing them with 1–2 random properties",
                Flavor = "Even in unchanging stone, fate leaves room for change.",
            },
            new Kind {
                Id = "PT_RuneOfRenewedTrade", Model = "blankrune",
                Name = "Rune of Renewed Trade", Consumable = true, Rare = true,
                Recipe = Rune(30), Cat = RuneCat.Rune,
                Action = "Renews the stock of the chosen merchant",
                Flavor = "The old stall will find room for goods that were still on the road yesterday.",
            },
            new Kind {
                Id = "PT_RuneOfAscent", Model = "blankrune",
                Name = "Great Rune of Ascent", Consumable = true, RareResource = true,
                Recipe = Great(50), Cat = RuneCat.Great,
                Action = "Adds a new random property to a rare item",
                Flavor = "Even the greatest creation has yet to reach its peak."
            },
            new Kind {
                Id = "PT_FirstWardenVisage", Model = "wardenface",
                Name = "Visage of the First Warden", Trophy = true, Rare = true, Scale = 0.85f, Stack = 5,
                Action = "Summoning shard: offer five at an altar of summoning",
                Flavor = "The broken stone still remembers the one who first answered the call of the runes."
            },
            new Kind {
                Id = "PT_Azurite", Model = "azurite",
                Name = "Azurite", Stack = 50, Scale = 0.55f,
                Flavor = "A chunk of rock shot through with blue veins. The power of ancient runes lies within."
            },
            new Kind {
                Id = "PT_DivineAzurite", Model = "azuritedivine",
                Name = "Divine Azurite", Stack = 50, Scale = 0.55f,
                Flavor = "A golden radiance runs through the stone, as if a god had touched it."
            },
            new Kind {
                Id = "PT_DivineAzuriteDust", Name = "Divine Azurite Dust",
                Stack = 500, BaseItem = "BarleyFlour", Scale = 0.45f,
                Tint = new Color(1.00f, 0.78f, 0.30f),
                Flavor = "Fine golden dust. Every grain holds a spark of blessing."
            },
            new Kind {
                Id = "PT_CorruptedAzurite", Model = "azuritecorrupt",
                Name = "Corrupted Azurite", Stack = 50, Scale = 0.55f,
                Flavor = "Azurite steeped in an alien power. Its veins have swollen with a blood-red light."
            },
            new Kind {
                Id = "PT_AzuriteDust", Name = "Azurite Dust",
                Stack = 500, BaseItem = "BarleyFlour", Scale = 0.45f,
                Tint = new Color(0.35f, 0.85f, 1.00f),
                Flavor = "Ground azurite. Even the smallest grains keep the power of the runes."
            },
            new Kind {
                Id = "PT_CorruptedAzuriteDust", Name = "Corrupted Azurite Dust",
                Stack = 500, BaseItem = "BarleyFlour", Scale = 0.45f,
                Tint = new Color(1.00f, 0.18f, 0.15f),
                Flavor = "Crimson dust of corrupted azurite. Grinding it did not make it any safer."
            },
            new Kind {
                Id = "PT_CorruptedWardenVisage", Model = "wardenfacecorrupt",
                Name = "Corrupted Visage of the First Warden", Trophy = true, RareResource = true, Scale = 0.85f, Stack = 5,
                Action = "Summoning shard: offer five at an altar of summoning",
                Flavor = "The stone still bears the face of the First Warden, but an alien power now answers from its cracks."
            },
            new Kind {
                Id = "PT_ReflectionVisage", Name = "Shard of the Last Reflection",
                BaseItem = "Crystal", Tint = new Color(0.62f, 0.66f, 0.74f),
                Trophy = true, Rare = true, Scale = 0.6f, Stack = 20,
                Action = "Summoning shard: offer twenty at an altar of summoning - a Looking-Glass rises, the Reflection waits behind it",
                Flavor = "In every mirror he stood behind you. Now only the glass is left between you.",
            }
        };
        /// <summary>
        /// Builds the usual recipe of one blank runestone plus n of the given dust. For example,
        /// Cost("PT_AzuriteDust", 15) gives PT_BlankRunestone:1,PT_AzuriteDust:15.
        /// </summary>
        private static string Cost(string dust, int n)
        {
            return "PT_BlankRunestone:1," + dust + ":" + n;
        }
        /// <summary>
        /// Plain runes cost azurite dust: Rune(10) means one blank runestone and 10 PT_AzuriteDust.
        /// </summary>
        private static string Rune(int n)
        {
            return Cost("PT_AzuriteDust", n);
        }
        /// <summary>
        /// Great runes cost divine azurite dust: Great(250) means the runestone plus 250
        /// PT_DivineAzuriteDust.
        /// </summary>
        private static string Great(int n)
        {
            return Cost("PT_DivineAzuriteDust", n);
        }
        /// <summary>
        /// Corrupted runes cost corrupted azurite dust in the same pattern.
        /// </summary>
        private static string Corrupt(int n)
        {
            return Cost("PT_CorruptedAzuriteDust", n);
        }
        /// <summary>
        /// Initialising this field runs AddStages exactly once, inside the type's static
        /// initialization and after All is filled. Any access to All therefore finds the derived
        /// Kinds already added.
        /// </summary>
        private static readonly bool staged = AddStages();
        /// <summary>
        /// Reflection handle on the protected object.MemberwiseClone. Make invokes it to get a
        /// shallow copy of an item's SharedData, so that renaming and restacking the new item edits
        /// that copy.
        /// </summary>
        private static readonly MethodInfo copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Extends All in three passes: boss essence families, then elemental essences, then sigil
        /// stages. A stage whose Id equals its root only renames the root, and every other stage
        /// becomes a new Kind unless its Id is already listed. The return value exists only to
        /// initialise staged.
        /// </summary>
        private static bool AddStages()
        {
            // The root essence of each family must already be in All; a family without one gets no
            // stages and no renaming.
            foreach ((string family, string first) in BossEssences.Families)
            {
                var kind = All.Find(k => k.Id == family);
                if (kind != null)
                    foreach (var stage in BossEssences.Stages(family))
                    {
                        string id = BossEssences.IdOf(family, stage);
                        // The stage that maps back to the root Id renames the root rather than
                        // adding a second entry with the same Id.
                        if (id == family)
                        {
                            kind.Name = BossEssences.NameOf(family, stage);
                            continue;
                        }

                        // Skipping known Ids keeps hand-written entries ahead of derived ones and
                        // prevents duplicates.
                        if (All.Exists(k => k.Id == id)) continue;
                        // Derived boss stages copy the root's base item, tint and flavor and are
                        // carved, consumable and RareResource. They get no Recipe, Action or Cat,
                        // so Recipes builds nothing for them and FamilyOf classifies them by their
                        // Id alone.
                        All.Add(new Kind
                        {
                            Id = id, Carved = true, Name = BossEssences.NameOf(family, stage), BaseItem = kind.BaseItem,
                            Tint = kind.Tint, Consumable = true, RareResource = true,
                            Flavor = kind.Flavor
                        });
                    }
            }
            // For elemental essences, the root keeps its Id and is renamed to its Faded stage
            // name. Every stage from BossEssences.All whose Id differs from the root and is not
            // yet listed is added as a carved, consumable Kind marked Rare, copying the root's
            // base item, tint and flavor.
            foreach (var e in ElementalEssences.All)
            {
                var kind = All.Find(k => k.Id == e.Root);
                if (kind != null)
                {
                    kind.Name = ElementalEssences.NameOf(e, BossEssences.Stage.Faded);
                    foreach (var s in BossEssences.All)
                    {
                        string id = ElementalEssences.IdOf(e, s);
                        if (id == e.Root || All.Exists(k => k.Id == id)) continue;
                        All.Add(new Kind
                        {
                            Id = id, Carved = true, Name = ElementalEssences.NameOf(e, s), BaseItem = kind.BaseItem,
                            Tint = kind.Tint, Consumable = true, Rare = true,
                            Flavor = kind.Flavor
                        });
                    }
                }
            }
            // Sigil stages. Roots is copied with ToList before the loop starts, and roots that are
            // not in All are skipped.
            foreach (string root in SigilStages.Roots.ToList())
            {
                var kind = All.Find(x => x.Id == root);
                if (kind == null) continue;
                // The root's name is saved before the root is renamed, so every stage name, the
                // root's included, is built from the unrenamed name and not from one that already
                // carries a stage.
                string name = kind.Name;
                // The ingredient in the root recipe that each stage swaps for its own essence.
                string essence = SigilStages.EssenceOf(root);
                foreach (var s in SigilStages.Stages(root))
                {
                    string id = SigilStages.IdOf(root, s);
                    if (id == root)
                    {
                        kind.Name = SigilStages.NameOf(name, s);
                        continue;
                    }

                    if (All.Exists(x => x.Id == id)) continue;
                    string stageEssence = SigilStages.EssenceItem(root, s);
                    // A stage with no essence item of its own gets no Kind at all.
                    if (stageEssence == null) continue;
                    // Copy keeps the root's Cat Sigil, stack limit, base item, action and flavor;
                    // only Id, Name and Recipe are changed.
                    var k = kind.Copy();
                    k.Id = id;
                    k.Name = SigilStages.NameOf(name, s);
                    // Rewrites the root recipe part by part: a part whose prefab equals essence
                    // gets stageEssence with the same amount, and the other parts stay as they
                    // are. With essence PT_EssenceOfEikthyr and a stage essence X,
                    // PT_BlankRunestone:1,PT_EssenceOfEikthyr:1,PT_DivineAzuriteDust:120 becomes
                    // PT_BlankRunestone:1,X:1,PT_DivineAzuriteDust:120. The root's Recipe must be
                    // non-null here, or Split throws.
                    k.Recipe = string.Join(",",
                        kind.Recipe.Split(',').Select(part =>
                            part.Split(':')[0].Trim() == essence ? stageEssence + ":" + part.Split(':')[1] : part));
                    All.Add(k);
                }
            }
            return true;
        }

        /// <summary>
        /// An item is pouched when it has no Model and its Id contains Dust, Essence, Sigil or
        /// Punch, by a case-sensitive substring match. PT_SigilOfFire and PT_RunicPunch are
        /// pouched; PT_RuneOfInsight (Model insightrune) and PT_BrandEikthyr are not.
        /// </summary>
        private static bool Pouched(Kind k)
        {
            return k.Model == null
                   && (k.Id.Contains("Dust") || k.Id.Contains("Essence") || k.Id.Contains("Sigil") || k.Id.Contains("Punch"));
        }

        /// <summary>
        /// Maps a live item back to its Kind through the drop prefab's name, which Make sets to the
        /// Kind's Id. A null item, a null prefab or an item not in All gives null. The scan is
        /// linear over All.
        /// </summary>
        public static Kind Of(ItemDrop.ItemData it)
        {
            string n = it?.m_dropPrefab != null ? it.m_dropPrefab.name : null;
            if (n == null) return null;
            foreach (Kind k in All)
                if (k.Id == n) return k;
            return null;
        }

        /// <summary>
        /// The grouping that Weightless checks: every group except Other weighs nothing.
        /// </summary>
        public enum Family
        {
            Other,
            Rune,
            Essence,
            Sigil
        }

        /// <summary>
        /// Checks run in this order: the Sigil category, then the PT_EssenceOf Id prefix, then the
        /// rune categories. Essences set no Cat, so the prefix is what places them. The Tear of the
        /// Nameless lands in Rune through Cat Great, while punches, brands, keys, dusts, visages
        /// and the blank runestone fall to Other.
        /// </summary>
        public static Family FamilyOf(Kind k)
        {
            if (k == null) return Family.Other;
            if (k.Cat == RuneCat.Sigil) return Family.Sigil;
            if (k.Id.StartsWith("PT_EssenceOf", StringComparison.Ordinal)) return Family.Essence;
            if (k.Cat == RuneCat.Rune || k.Cat == RuneCat.Great || k.Cat == RuneCat.Corrupted) return Family.Rune;
            return Family.Other;
        }

        /// <summary>Runes, essences and sigils weigh nothing.</summary>
        public static bool Weightless(Kind k)
        {
            // Example: PT_RunicPunch has Cat Punch and no essence prefix, so it is Other and keeps
            // the base item's weight. PT_EssenceOfFire is an Essence, and Make sets its weight to
            // 0.
            return FamilyOf(k) != Family.Other;
        }

        /// <summary>
        /// Items not in All are not consumable.
        /// </summary>
        public static bool IsConsumable(ItemDrop.ItemData it)
        {
            return Of(it)?.Consumable ?? false;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads: consumable, or an item with a prefab
        /// whose name CraftItems.IsWhet accepts. A null item fails both tests.
        /// </summary>
        public static bool IsCurrency(ItemDrop.ItemData it)
        {
            return IsConsumable(it) || it != null && it.m_dropPrefab != null && CraftItems.IsWhet(it.m_dropPrefab.name);
        }

        /// <summary>
        /// Key in the local player's m_customData; the count is stored as a decimal string.
        /// </summary>
        private const string UsesKey = "pt.currency_uses";
        public const int HintUses = 10;
        /// <summary>
        /// Returns 0 when there is no local player, no stored value, or a value that does not parse
        /// as an int.
        /// </summary>
        public static int CurrencyUses()
        {
            Player p = Player.m_localPlayer;
            if (p == null || !p.m_customData.TryGetValue(UsesKey, out string s) || !int.TryParse(s, out int u)) return 0;
            return u;
        }

        /// <summary>
        /// Reads, increments and writes the count, so a missing or unparsable count restarts at 1.
        /// Does nothing without a local player.
        /// </summary>
        public static void CurrencyUsed()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            p.m_customData[UsesKey] = (CurrencyUses() + 1).ToString();
        }

        /// <summary>
        /// Items not in All are not trophies.
        /// </summary>
        public static bool IsTrophy(ItemDrop.ItemData it)
        {
            return Of(it)?.Trophy ?? false;
        }

        /// <summary>
        /// Text sources in priority order: ItemAscension, BossEssences, ElementalEssences, and
        /// finally the Kind's own Action through L.Id under item.&lt;Id&gt;.action. Items not in
        /// All, and Kinds with no Action that no module claims, give null.
        /// </summary>
        public static string ActionOf(ItemDrop.ItemData it)
        {
            Kind k = Of(it);
            if (k == null) return null;
            if (ItemAscension.Is(k.Id)) return ItemAscension.ActionText(k.Id);
            if (BossEssences.Is(k.Id)) return BossEssences.ActionText(k.Id);
            if (ElementalEssences.Is(k.Id)) return ElementalEssences.ActionText(k.Id);
            return k.Action != null ? L.Id("item." + k.Id + ".action", k.Action) : null;
        }

        /// <summary>
        /// Items not in All are not rare resources.
        /// </summary>
        public static bool IsRareResource(ItemDrop.ItemData it)
        {
            return Of(it)?.RareResource ?? false;
        }

        /// <summary>A failure is logged only once.</summary>
        private static bool told;

        /// <summary>
        /// Wraps Make for the three patches. Any exception, including one raised inside Recipes, is
        /// caught so the patched game method carries on; only the first is logged through
        /// Plugin.Log, and later ones pass silently.
        /// </summary>
        private static void Safely()
        {
            try
            {
                Make();
            }
            catch (Exception e)
            {
                if (!told)
                {
                    told = true;
                    Plugin.Log?.LogError("Runes: " + e);
                }
            }
        }

        /// <summary>
        /// Inactive parent for every cloned prefab, created on first need and kept across scene
        /// loads with DontDestroyOnLoad. Clones under it stay inactive in the hierarchy, so they do
        /// not show in the scene.
        /// </summary>
        private static GameObject shelf;

        /// <summary>
        /// Builds one prefab for each Kind that the ObjectDB does not yet know, then rebuilds
        /// recipes. Because existing Ids are skipped, the repeated calls from the three patches add
        /// each item once, while Recipes runs every time.
        /// </summary>
        private static void Make()
        {
            ObjectDB db = ObjectDB.instance;
            // Before the ObjectDB holds items, nothing can be cloned yet, and a later call does
            // the work.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            // Flint also serves as a readiness check: without it no Kind is built, not even one
            // with its own BaseItem.
            if (db.GetItemPrefab(Base) == null) return;
            int made = 0;
            foreach (Kind k in All)
            {
                // An Id already in the ObjectDB is skipped; this is how the second and later calls
                // avoid duplicates.
                if (db.GetItemPrefab(k.Id) != null) continue;
                // Modelless dust, essences, sigils and punches are shown as a pouch.
                bool pouched = Pouched(k);
                // Pouched items are cloned from BarleyFlour, others from their BaseItem, or from
                // Flint when BaseItem is null. If that source is missing, the Kind is skipped for
                // this call and tried again on the next.
                GameObject src = db.GetItemPrefab(pouched ? Pouch : (k.BaseItem ?? Base));
                if (src == null) continue;
                if (shelf == null)
                {
                    shelf = new GameObject("PT_RuneShelf");
                    shelf.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(shelf);
                }

                // Instantiating under the inactive shelf keeps the copy inactive from the start.
                var go = UnityEngine.Object.Instantiate(src, shelf.transform);
                // The clone's name is set to the Id, which Of later compares against
                // m_dropPrefab.name.
                go.name = k.Id;
                var drop = go.GetComponent<ItemDrop>();
                // A source without an ItemDrop or shared data cannot become an item, so the clone
                // is destroyed and not counted.
                if (drop?.m_itemData?.m_shared == null)
                {
                    UnityEngine.Object.Destroy(go);
                    continue;
                }

                // Both the ItemData and its SharedData are replaced so that the edits below apply
                // to new objects. SharedData is copied member by member through copy, so arrays
                // and references inside it still point at the source's until they are reassigned,
                // as m_icons is below.
                drop.m_itemData = drop.m_itemData.Clone();
                drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
                var s = drop.m_itemData.m_shared;
                // Name and description go through L.Id under item.<Id>.name and item.<Id>.flavor.
                // An empty Flavor gives an empty description, which Describe may later extend for
                // carved items.
                s.m_name = L.Id("item." + k.Id + ".name", k.Name);
                s.m_description = !string.IsNullOrEmpty(k.Flavor) ? L.Id("item." + k.Id + ".flavor", k.Flavor) : "";
                // Whatever the base item was, every Kind becomes a teleportable Material with
                // value 0 and the Kind's stack limit.
                s.m_itemType = ItemDrop.ItemData.ItemType.Material;
                s.m_maxStackSize = k.Stack;
                s.m_value = 0;
                // Only runes, essences and sigils drop to zero weight; everything else keeps the
                // base item's weight.
                if (Weightless(k)) s.m_weight = 0f;
                s.m_teleportable = true;
                // ICONS
                Sprite art = UiKit.LoadSprite("PassiveTree." + "item." + k.Id + ".png");
                // When no icon exists for this Id and SigilStages.Parse yields a different parent
                // Id, the parent's icon is tried instead. With no sprite found at all, the base
                // item's icons stay.
                if (art == null && SigilStages.Parse(k.Id, out string parent, out _, out _) && parent != k.Id)
                    art = UiKit.LoadSprite("PassiveTree." + "item." + parent + ".png");
                if (art != null) s.m_icons = new[] { art };
                // MODEL OR TINT, AND SIZE
                if (k.Model != null)
                    ModelSwap.Dress(go, k.Model, 0f, k.Name, false);
                else if (k.Tint is Color bt && !pouched)
                    Paint(go, bt);
                // Pouches always use PouchScale. Other BaseItem clones without a Model use their
                // own Scale unless it is about 1, so the default 0.75 shrinks a brand or the Tear,
                // while a key at 1 is left alone. Paint above runs only for Kinds that have a
                // Tint, no Model and no pouch.
                if (pouched)
                    Shrink(go, PouchScale);
                else if (k.Model == null && k.BaseItem != null && !Mathf.Approximately(k.Scale, 1f))
                    Shrink(go, k.Scale);
                // COLOUR OF THE MODEL
                var mesh = go.transform.Find("PT_Model_" + k.Model)?.GetComponent<MeshRenderer>();
                // When a child named PT_Model_ plus Model exists, its size and offset are both
                // scaled by Scale; with Scale 0.85, a child at (0, 0.2, 0) moves to (0, 0.17, 0).
                if (mesh != null)
                {
                    mesh.transform.localScale *= k.Scale;
                    mesh.transform.localPosition *= k.Scale;
                    // The model's sharedMaterial is changed in place rather than copied as in
                    // Paint: glossiness drops to 0.08 and _Color comes from Bright.
                    Material m = mesh.sharedMaterial;
                    if (m != null && m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.08f);
                    if (m != null && m.HasProperty("_Color"))
                        m.SetColor("_Color", new Color(k.Bright, k.Bright * 0.975f, k.Bright * 0.975f));
                }

                // Pointing m_dropPrefab at the clone is what lets Of recognise items spawned from
                // it.
                drop.m_itemData.m_dropPrefab = go;
                // Content.Item receives the finished prefab; made counts these calls for the log
                // line.
                Content.Item(go);
                made++;
            }

            if (made > 0) Plugin.Log?.LogInfo("Runes: runes registered " + made);
            // Recipes runs on every call, even when nothing new was made.
            Recipes(db);
        }

        /// <summary>Scale a duplicated prefab's children and colliders.</summary>
        private static void Shrink(GameObject go, float k)
        {
            // Only direct children are scaled, in both size and local position, so the visible
            // parts shrink around the root while the root transform stays as it was. With k =
            // 0.75, a child at scale 1 and offset (0, 0.4, 0) ends at 0.75 and (0, 0.3, 0).
            foreach (Transform child in go.transform)
            {
                child.localScale = child.localScale * k;
                child.localPosition = child.localPosition * k;
            }

            // Colliders on the root are resized to match: box size and centre, sphere radius and
            // centre, capsule radius, height and centre. Other collider types on the root keep
            // their size, and colliders on children already follow their child's new scale.
            foreach (var c in go.GetComponents<Collider>())
            {
                if (c is BoxCollider b)
                {
                    b.size *= k;
                    b.center *= k;
                }
                else if (c is SphereCollider s)
                {
                    s.radius *= k;
                    s.center *= k;
                }
                else if (c is CapsuleCollider cap)
                {
                    cap.radius *= k;
                    cap.height *= k;
                    cap.center *= k;
                }
            }
        }

        /// <summary>
        /// Gives every renderer its own copies of its materials, so the base item's shared
        /// materials stay unchanged. For the bronze key's tint (0.80, 0.50, 0.25), the colour is
        /// lerped 70% from white to (0.86, 0.65, 0.475), then multiplied by 1.25 to give (1.075,
        /// 0.8125, 0.594). Emission is switched on at 0.35 of the tint, (0.28, 0.175, 0.0875).
        /// </summary>
        private static void Paint(GameObject go, Color tint)
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are left with their original materials.
                if (r is ParticleSystemRenderer) continue;
                // The material array is edited as a whole and assigned back below, so the renderer
                // takes all the copies at once.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Each copy is named after its source material plus the new item's Id.
                    var m = new Material(mats[i]) { name = mats[i].name + "_" + go.name };
                    if (m.HasProperty("_Color"))
                        m.SetColor("_Color", Color.Lerp(Color.white, tint, 0.7f) * 1.25f);
                    if (m.HasProperty("_EmissionColor"))
                    {
                        m.SetColor("_EmissionColor", tint * 0.35f);
                        m.EnableKeyword("_EMISSION");
                    }

                    UnityEngine.Object.DontDestroyOnLoad(m);
                    mats[i] = m;
                }

                r.sharedMaterials = mats;
            }
        }

        /// <summary>Recipes at the Rune Carver Table; an existing recipe for the item is updated in place.</summary>
        public static void Recipes(ObjectDB db)
        {
            // Without the Rune Carver Table's station nothing is built; a later call made after
            // the table exists builds the recipes.
            CraftingStation bench = RuneCarverTable.StationComponent;
            if (db == null || bench == null) return;
            foreach (Kind k in All)
            {
                // Kinds with a null or empty Recipe get none.
                if (string.IsNullOrEmpty(k.Recipe)) continue;
                var item = db.GetItemPrefab(k.Id)?.GetComponent<ItemDrop>();
                // The item must already exist as a prefab, which is why Make's clones are built
                // before this runs.
                if (item == null) continue;
                // Recipe text splits into prefab:amount parts: Iron:3,PT_AzuriteDust:50 gives Iron
                // × 3 and PT_AzuriteDust × 50.
                string[] parts = k.Recipe.Split(',');
                var req = new Piece.Requirement[parts.Length];
                for (int i = 0; i < parts.Length; i++)
                {
                    string[] p = parts[i].Split(':');
                    var res = db.GetItemPrefab(p[0])?.GetComponent<ItemDrop>();
                    // One missing ingredient drops the whole recipe for this pass; a later call
                    // may find it.
                    if (res == null)
                    {
                        req = null;
                        break;
                    }

                    // Runecarver.IsRune picks the requirement type: RuneRequirement for Kinds it
                    // accepts, plain Piece.Requirement for the rest. Amounts go through int.Parse,
                    // so a part without a numeric amount after the colon throws and ends this
                    // call.
                    req[i] = Runecarver.IsRune(k)
                        ? new Runecarver.RuneRequirement { m_resItem = res, m_amount = int.Parse(p[1]), m_recover = true }
                        : new Piece.Requirement { m_resItem = res, m_amount = int.Parse(p[1]), m_recover = true };
                }

                if (req == null) continue;
                Recipe recipe = null;
                // An existing recipe for the same item is reused, so repeated calls update it
                // instead of adding a second one; only a new recipe is passed to Content.Recipe.
                foreach (Recipe r in db.m_recipes)
                    if (r != null && r.m_item == item)
                    {
                        recipe = r;
                        break;
                    }

                bool isNew = recipe == null;
                recipe ??= ScriptableObject.CreateInstance<Recipe>();
                // Every field is rewritten on each pass: one item per craft, Rune Carver Table at
                // level 1, no repair station, and the freshly parsed requirements.
                recipe.name = k.Id + "_Recipe";
                recipe.m_item = item;
                recipe.m_amount = 1;
                recipe.m_enabled = true;
                recipe.m_craftingStation = bench;
                recipe.m_repairStation = null;
                recipe.m_minStationLevel = 1;
                recipe.m_resources = req;
                if (isNew) Content.Recipe(recipe);
            }

            // Ring, essence upgrade, belt and resurrection recipes follow. Describe comes last
            // because Carves reads db.m_recipes to find what each carved item makes.
            RingRecipes.Recipes(db);
            EssenceUpgrade.Recipes(db);
            Belts.Recipes(db);
            Resurrection.Recipe(db);
            Describe(db, bench);
        }

        /// <summary>Reapplies the localized names and descriptions, e.g. after a language change.</summary>
        internal static void Relabel()
        {
            // Without an ObjectDB there is nothing to relabel.
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            foreach (Kind k in All)
            {
                // Names and descriptions are reset from the Kind. When the table's station exists,
                // Describe then adds the crafted-into line back to carved items.
                var s = db.GetItemPrefab(k.Id)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (s == null) continue;
                s.m_name = L.Id("item." + k.Id + ".name", k.Name);
                s.m_description = !string.IsNullOrEmpty(k.Flavor) ? L.Id("item." + k.Id + ".flavor", k.Flavor) : "";
            }

            var bench = RuneCarverTable.StationComponent;
            if (bench != null)
                Describe(db, bench);
        }

        /// <summary>Carved items get a line under their lore naming what they can be crafted into.</summary>
        private static void Describe(ObjectDB db, CraftingStation bench)
        {
            // For each carved item with a prefab, the description becomes the lore and the line
            // joined by a newline, or whichever of the two is non-empty. Essence of the Elder has
            // an empty Flavor, so its description is just the line; a carved item that no recipe
            // uses keeps only its lore.
            foreach (Kind k in All)
            {
                if (!k.Carved) continue;
                var shared = db.GetItemPrefab(k.Id)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (shared == null) continue;
                string lore = LoreOf(k);
                string line = CarvedLine(db, bench, k.Id) ?? "";
                shared.m_description = lore.Length > 0 && line.Length > 0 ? lore + "\n" + line : lore + line;
            }
        }

        /// <summary>The localized flavor text, or empty if the item has none.</summary>
        private static string LoreOf(Kind k)
        {
            // Uses the same key and text as Make, so both produce the same lore for the same Kind.
            return string.IsNullOrEmpty(k.Flavor) ? "" : L.Id("item." + k.Id + ".flavor", k.Flavor);
        }

        /// <summary>A line naming everything the item can be crafted into, or null if nothing.</summary>
        private static string CarvedLine(ObjectDB db, CraftingStation bench, string id)
        {
            // If the table's recipes use the item for Sigil of Fire and Sigil of Frost, the line
            // reads "At the Rune Carver Table it can be crafted into: Sigil of Fire, Sigil of
            // Frost". The format text itself goes through L.Id under item.carved.into.
            List<string> into = Carves(db, bench, id);
            if (into.Count == 0) return null;
            return string.Format(L.Id("item.carved.into", "At the Rune Carver Table it can be crafted into: {0}"),
                string.Join(", ", into.ToArray()));
        }

        /// <summary>What the item can be crafted into, if it is a carved item; null otherwise.</summary>
        public static string CarvedInto(ItemDrop.ItemData it)
        {
            // Non-carved and unknown items give null. A missing ObjectDB or station makes Carves
            // return an empty list, so the result is null there too.
            Kind k = Of(it);
            return k == null || !k.Carved ? null : CarvedLine(ObjectDB.instance, RuneCarverTable.StationComponent, k.Id);
        }

        /// <summary>The localized flavour text of a carved item; otherwise the item's own description.</summary>
        public static string Lore(ItemDrop.ItemData it)
        {
            // For carved items this returns the lore alone, without the crafted-into line that
            // Describe appended to m_description.
            Kind k = Of(it);
            return k == null || !k.Carved ? it?.m_shared?.m_description : LoreOf(k);
        }

        /// <summary>
        /// Scans every enabled recipe at a station whose m_name equals bench's (a name match, not
        /// the same object). It collects the names of items whose requirements list this Id,
        /// matched against each ingredient prefab's name.
        /// </summary>
        public static List<string> Carves(ObjectDB db, CraftingStation bench, string id)
        {
            var into = new List<string>();
            // A missing recipe list or station yields an empty list, never null.
            if (db?.m_recipes == null || bench == null) return into;
            foreach (Recipe r in db.m_recipes)
            {
                if (r == null || !r.m_enabled || r.m_item == null || r.m_resources == null || r.m_craftingStation == null ||
                    r.m_craftingStation.m_name != bench.m_name)
                    continue;
                bool uses = false;
                foreach (Piece.Requirement rq in r.m_resources)
                    if (rq?.m_resItem != null && rq.m_resItem.name == id)
                    {
                        uses = true;
                        break;
                    }

                if (!uses) continue;
                // Names are localized when Localization.instance exists and de-duplicated
                // afterwards, so two recipes whose items show the same name appear only once.
                string name = r.m_item.m_itemData?.m_shared?.m_name;
                if (string.IsNullOrEmpty(name)) continue;
                if (Localization.instance != null) name = Localization.instance.Localize(name);
                if (!into.Contains(name))
                    into.Add(name);
            }

            return into;
        }

        /// <summary>
        /// Items not in All fall back to RuneCat.None.
        /// </summary>
        public static RuneCat CatOf(ItemDrop.ItemData it)
        {
            return Of(it)?.Cat ?? RuneCat.None;
        }

        /// <summary>
        /// None is what a Kind gets when it sets no Cat.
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

        /// <summary>
        /// Make is tried after ObjectDB.Awake, ObjectDB.CopyOtherDB and ZNetScene.Awake. Its early
        /// returns and its skipping of known Ids mean the first call that finds Flint builds the
        /// items, and the others only refresh recipes and descriptions.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake
        {
            private static void Postfix()
            {
                Safely();
            }
        }

        /// <summary>
        /// Runs Make once CopyOtherDB has finished on this ObjectDB.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class ObjectDB_CopyOtherDB
        {
            private static void Postfix()
            {
                Safely();
            }
        }

        /// <summary>
        /// Runs Make after ZNetScene.Awake as a further entry point.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake
        {
            private static void Postfix()
            {
                Safely();
            }
        }
    }
}
