/*
 * Describes loot as plain data that addons fill in and hand to the mod: catalogue items, loot
 * tables and their entries, creature loot passes, chests handed out outside the loot pass, and
 * specs for making one item with named affixes. Input types use public fields with usable
 * defaults, such as weight 100, stack 1 to 1, one attempt at full chance, Sockets -1, and Fill and
 * Standard on. Every list starts empty rather than null, so callers set only what differs.
 * LootRoll works the other way round: its setters are internal, so the mod fills it and a Custom
 * callback reads it and adds to Items. Apart from the constructors, OfType and Reward, nothing
 * here runs logic.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Selnotix.Api {
    /// <summary>When a catalog item may drop.</summary>
    public enum LootCategory { Currency, Runewords, Uniques, Gems, TuningStones, AffixFoci, Gear }

    /// <summary>
    /// A loot-catalog item.
    /// </summary>
    public sealed class LootItem {

        /// <summary>The game item.</summary>
        public string Item;

        /// <summary>The lowest level this item drops at.</summary>
        public int MinLevel;

        /// <summary>The highest level it drops at.</summary>
        public int MaxLevel;

        /// <summary>The kind of catalog item.</summary>
        public LootCategory Category = LootCategory.Currency;

        /// <summary>True if the item drops.</summary>
        public bool Drops = true;

        /// <summary>The item's weight among the others.</summary>
        public float Weight = 100f;

        /// <summary>The lowest stack it drops in.</summary>
        public int StackMin = 1;

        /// <summary>The highest stack it drops in.</summary>
        public int StackMax = 1;

        /// <summary>The drops this item sits in.</summary>
        public List<string> Places = new List<string>();

        /// <summary>The sources the item drops from.</summary>
        public List<string> Sources = new List<string>();

        /// <summary>The tier the item is keyed under.</summary>
        public int Tier = 1;

        /// <summary>The group the item belongs to.</summary>
        public string Family;

        /// <summary>The world key that gates the item.</summary>
        public string WorldKey;
    }

    /// <summary>
    /// An entry of a loot table.
    /// </summary>
    public sealed class LootEntry {

        /// <summary>The game item.</summary>
        public string Item;

        /// <summary>The item type to hand out.</summary>
        public string Type;

        /// <summary>The lowest level it drops at.</summary>
        public int MinLevel;

        /// <summary>The highest level it drops at.</summary>
        public int MaxLevel;

        /// <summary>The entry's weight among the others.</summary>
        public float Weight = 100f;

        /// <summary>The lowest stack it drops as.</summary>
        public int StackMin = 1;

        /// <summary>The highest stack it drops as.</summary>
        public int StackMax = 1;

        /// <summary>
        /// Needed because declaring the other constructor removes the implicit one, and both
        /// OfType's object initializer and any caller writing new LootEntry { ... } depend on it.
        /// It leaves Item and Type null and keeps the field defaults of weight 100 and stack 1 to
        /// 1.
        /// </summary>
        public LootEntry() {
        }

        /// <summary>(<paramref name="item"/>, <paramref name="weight"/>), an entry naming its prefab.</summary>
        public LootEntry(string item, float weight = 100f, int stackMin = 1, int stackMax = 1) {
            // Sets Item and leaves Type null, the opposite of OfType. StackMax is raised to
            // stackMin when it is given lower, so a call with stackMin 5 and stackMax 2 yields a
            // stack of 5 to 5. OfType applies the same Math.Max rule to its min and max. stackMin
            // itself and weight are stored exactly as passed, with no bounds applied.
            Item = item; Weight = weight; StackMin = stackMin; StackMax = Math.Max(stackMin, stackMax);
        }

        /// <summary>(<paramref name="type"/>, <paramref name="weight"/>), an entry naming the type to hand out.</summary>
        public static LootEntry OfType(string type, float weight = 100f, int min = 1, int max = 1) =>
            new LootEntry { Type = type, Weight = weight, StackMin = min, StackMax = Math.Max(min, max) };
    }

    /// <summary>
    /// Drops an addon defines and places.
    /// </summary>
    public sealed class LootTable {

        /// <summary>The table's name.</summary>
        public string Id;

        /// <summary>What to pick from, in order.</summary>
        public List<LootEntry> Entries = new List<LootEntry>();

        /// <summary>How many draws are made.</summary>
        public float Attempts = 1f;

        /// <summary>0 to 1.</summary>
        public float Chance = 1f;

        /// <summary>True lets increased quantity raise <see cref="Attempts"/>.</summary>
        public bool QuantityAttempts = true;

        /// <summary>True lets increased rarity change <see cref="Chance"/>.</summary>
        public bool RarityChance = true;

        /// <summary>Which creature prefabs place it.</summary>
        public List<string> Creatures = new List<string>();

        /// <summary>Which chests place it.</summary>
        public List<string> Chests = new List<string>();
    }

    /// <summary>
    /// The loot a creature's death rolls, as the mod sees it.
    /// </summary>
    public sealed class CreatureLoot {

        /// <summary>Which records the entries on the tooltip.</summary>
        public string Source;

        /// <summary>Additional quantity.</summary>
        public float IncreasedQuantity;

        /// <summary>Additional rarity.</summary>
        public float IncreasedRarity;

        /// <summary>The level the drop is keyed in.</summary>
        public int Level;

        /// <summary>True keeps the creature's own gear out.</summary>
        public bool NoGear;

        /// <summary>Runs with where and at what level the drop is, for what the tables cannot carry.</summary>
        public Action<LootRoll> Custom;

        /// <summary>False leaves out the game's own pass.</summary>
        public bool Standard = true;

        /// <summary>The tables to pick from.</summary>
        public List<string> Tables = new List<string>();
    }

    /// <summary>
    /// What a <see cref="CreatureLoot.Custom"/> reads and adds to.
    /// </summary>
    public sealed class LootRoll {

        /// <summary>Which records the entries on the tooltip.</summary>
        public string Source { get; internal set; }

        /// <summary>The prefab that died.</summary>
        public string Creature { get; internal set; }

        /// <summary>Where the drop lands.</summary>
        public Vector3 Position { get; internal set; }

        /// <summary>The level the drop is keyed in.</summary>
        public int Level { get; internal set; }

        /// <summary>The creature star level.</summary>
        public int Stars { get; internal set; }

        /// <summary>The quantity multiplier.</summary>
        public float Quantity { get; internal set; }

        /// <summary>The rarity value.</summary>
        public float Rarity { get; internal set; }

        /// <summary>The player behind the drop, if any.</summary>
        public Player Player { get; internal set; }

        /// <summary>The items to drop.</summary>
        public List<ItemDrop.ItemData> Items { get; internal set; }
    }

    /// <summary>
    /// A chest handed out outside the loot pass.
    /// </summary>
    public sealed class LootRequest {

        /// <summary>The place it lands at.</summary>
        public Vector3? Position;

        /// <summary>The level the drop is keyed in.</summary>
        public int Level;

        /// <summary>The star level.</summary>
        public int Stars;

        /// <summary>Records as this creature.</summary>
        public string Creature;

        /// <summary>Records as this chest.</summary>
        public string Chest;

        /// <summary>The player behind the open.</summary>
        public Player Player;

        /// <summary>Additional quantity.</summary>
        public float IncreasedQuantity;

        /// <summary>Additional rarity.</summary>
        public float IncreasedRarity;

        /// <summary>Names the instance.</summary>
        public string Id;

        /// <summary>True keeps the gear out.</summary>
        public bool NoGear;

        /// <summary>True rolls the chest as corrupted.</summary>
        public bool Corrupted;

        /// <summary>Stamped on everything it spawns.</summary>
        public string ContentId;

        /// <summary>
        /// Internal, so addons can neither set nor read it; the public ContentId is the field they
        /// supply.
        /// </summary>
        internal string ContentTag;

        /// <summary>(<paramref name="type"/>, <paramref name="count"/>): adds a reward.</summary>
        public LootRequest Reward(string type, int count = 1) { Rewards.Add(new KeyValuePair<string, int>(type, count)); return this; }

        /// <summary>Records the drop under this source.</summary>
        public string Source = "creature";

        /// <summary>True applies the player's bonuses.</summary>
        public bool PlayerBonuses = true;

        /// <summary>True runs the standard pass.</summary>
        public bool Standard = true;

        /// <summary>The rewards added.</summary>
        public List<KeyValuePair<string, int>> Rewards = new List<KeyValuePair<string, int>>();

        /// <summary>Content rows this call supplies.</summary>
        public List<ContentRow> Content = new List<ContentRow>();

        /// <summary>True applies zone effects.</summary>
        public bool Zones = true;

        /// <summary>The tables to pick from.</summary>
        public List<string> Tables = new List<string>();
    }

    /// <summary>One affix an <see cref="ItemSpec"/> names.</summary>
    public sealed class AffixPick {
        /// <summary>The affix's own name.</summary>
        public string Id;
        /// <summary>The tier to roll it at.</summary>
        public string Tier;

        /// <summary>
        /// Needed for object-initializer use such as new AffixPick { Id = ..., Tier = ... },
        /// because the two-argument constructor removes the implicit one. Both forms leave Tier
        /// null unless a tier is given.
        /// </summary>
        public AffixPick() {
        }

        /// <summary>(<paramref name="id"/>, <paramref name="tier"/>).</summary>
        public AffixPick(string id, string tier = null) { Id = id; Tier = tier; }
    }

    /// <summary>
    /// Everything that is written into one made item.
    /// </summary>
    public sealed class ItemSpec {

        /// <summary>The game item.</summary>
        public string Item;

        /// <summary>The item type.</summary>
        public string Type;

        /// <summary>The item level.</summary>
        public int Level;

        /// <summary>The rarity to make.</summary>
        public MakeRarity Rarity;

        /// <summary>Additional rarity.</summary>
        public float IncreasedRarity;

        /// <summary>True makes the item corrupted.</summary>
        public bool Corrupted;

        /// <summary>The gem level.</summary>
        public int GemLevel;

        /// <summary>Where the item is placed.</summary>
        public Vector3? Position;

        /// <summary>The player the item is made for.</summary>
        public Player Player;

        /// <summary>Names the item.</summary>
        public string Id;

        /// <summary>The affixes named for the item.</summary>
        public List<AffixPick> Affixes = new List<AffixPick>();

        /// <summary>True keeps drawing affixes after the named ones.</summary>
        public bool Fill = true;

        /// <summary>The number of sockets; -1 leaves it to the roll.</summary>
        public int Sockets = -1;

        /// <summary>The stack size.</summary>
        public int Stack = 1;

        /// <summary>The item quality.</summary>
        public int Quality = 1;

        /// <summary>Extra data stamped on the item.</summary>
        public Dictionary<string, string> Data = new Dictionary<string, string>();
    }
}
