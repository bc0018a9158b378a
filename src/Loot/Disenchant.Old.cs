using UnityEngine;

namespace PassiveTree.Loot
{
    /// <summary>
    /// Scrapping magic-or-better gear into Azurite Dust, weighted per affix by its rune in the
    /// tier chain and by the affix's magnitude tier. Unique and Legendary gear also sheds divine
    /// dust; corrupted gear pays in corrupted dust.
    /// </summary>
    public static class Disenchant
    {
        /// <summary>
        /// Share of the chain's azurite an item returns.
        /// </summary>
        private const float Share = 0.3f;
        /// <summary>
        /// Divine share of a Unique's returns.
        /// </summary>
        private const float UniqueDivine = 0.10f;

        /// <summary>
        /// Divine share of a Legendary's returns.
        /// </summary>
        private const float LegendaryDivine = 0.2f;

        /// <summary>Azurite that one divine dust stands for.</summary>
        private const float DivinePrice = 2f;

        public const string AzuriteDust = "PT_AzuriteDust", CorruptedDust = "PT_CorruptedAzuriteDust";
        public const string DivineDust = "PT_DivineAzuriteDust";

        /// <summary>
        /// Only unstackable items qualify, so stacks of material or currency can never be scrapped,
        /// and neither can anything below Magic.
        /// </summary>
        public static bool Can(ItemDrop.ItemData it) =>
            it?.m_shared != null && it.m_shared.m_maxStackSize <= 1 && !Runes.IsCurrency(it) && Rarity.Of(it) >= ItemRarity.Magic;

        /// <summary>The azurite part of a rune's recipe, 0 when the rune or its recipe is missing.</summary>
        private static int Dust(string runeId)
        {
            var k = Runes.All.Find(x => x.Id == runeId);
            if (k?.Recipe == null) return 0;
            foreach (string part in k.Recipe.Split(','))
            {
                string[] kv = part.Split(':');
                // The recipe is read as comma-separated "id:amount" pairs; only the azurite amount
                // counts, and text that fails to parse is skipped.
                if (kv.Length == 2 && kv[0].Trim() == AzuriteDust && int.TryParse(kv[1], out int amount)) return amount;
            }
            return 0;
        }
        /// <summary>
        /// Per-tier dust multiplier: the higher the magnitude tier, the more an affix pays.
        /// </summary>
        private static float TierMult(string tier) => tier switch
        {
            "T8" => 0.7f, "T7" => 0.85f, "T6" => 1f, "T5" => 1.2f, "T4" => 1.45f, "T0" => DivinePrice, _ => 1f
        };

        /// <summary>
        /// The same split, but corrupted gear pays its azurite part as corrupted dust at a tunable
        /// share; the divine part is untouched.
        /// </summary>
        public static void Returns(ItemDrop.ItemData it, out string dust, out int amount, out int divine)
        {
            Returns(it, out amount, out divine);
            dust = AzuriteDust;
            if (amount <= 0 || !ItemCorruption.Is(it)) return;
            dust = CorruptedDust;
            // The corrupted share is clamped at 0, and any positive amount still pays at least 1;
            // for example 10 azurite at a share of 0.5 gives 5 corrupted dust.
            amount = Mathf.Max(1, Mathf.RoundToInt(amount * Mathf.Max(0f, Tunables.Of("disenchant.corrupted-share"))));
        }

        /// <summary>What scrapping an item returns. A special Unique jewel pays by its level;
        /// other gear pays per affix along the rune chain, scaled by tier, boosted for Unique and up,
        /// and cut to a share. A Legendary or Unique turns part of that into divine dust.</summary>
        public static void Returns(ItemDrop.ItemData it, out int azurite, out int divine)
        {
            azurite = 0;
            divine = 0;
            if (!Can(it)) return;
            if (Rarity.Of(it) == ItemRarity.Unique && Jewels.IsSpecial(it))
            {
                // A jewel pays by level, so the better ones scrap better
                float scale = 1f + (Mathf.Max(1, UniqueLevel(it)) - 1f)
                    / Mathf.Max(1f, Tunables.Of("disenchant.unique-jewel-level-step"));
                divine = Mathf.Max(1, Mathf.RoundToInt(Mathf.Max(0f, Tunables.Of("disenchant.unique-jewel-divine")) * scale));
                azurite = Mathf.Max(0, Mathf.RoundToInt(Mathf.Max(0f, Tunables.Of("disenchant.unique-jewel-azurite")) * scale));
                return;
            }
            var tiers = new System.Collections.Generic.List<string>();
            var env = GearEnvelope.Of(it);                       // explicit mods sealed at birth
            if (env != null) foreach (var a in env.Affixes) tiers.Add(a.Tier);
            // Loot affixes carry no tier, so they pay at the neutral multiplier of 1.
            foreach (var u in LootAffixes.Of(it)) tiers.Add(null);
            // An item with no affixes still pays for one step of the chain.
            if (tiers.Count == 0) tiers.Add(null);               // a base: its chain
            float pot = 0f;
            for (int i = 0; i < tiers.Count; i++)
                pot += Dust(Chain[Mathf.Min(i, Chain.Length - 1)]) * TierMult(tiers[i]);
            var r = Rarity.Of(it);
            if (r >= ItemRarity.Unique)
                pot *= Mathf.Max(0f, Tunables.Of("disenchant.unique-mult")) * (1f + UniqueLevel(it) / Mathf.Max(1f, Tunables.Of("disenchant.unique-level-step")));
            // At least 1 azurite is always paid; for example a pot of 20 times the 0.3 share gives
            // 6.
            azurite = Mathf.Max(1, Mathf.RoundToInt(pot * Share));
            float divineChance = r == ItemRarity.Legendary ? LegendaryDivine
                : r == ItemRarity.Unique ? UniqueDivine : 0f;
            if (divineChance > 0f)
            {
                // Divine dust takes a share of the azurite at 2 azurite each: 20 azurite on a
                // Legendary gives floor(20*0.2/2) = 2 divine and 20 - 4 = 16 azurite left. At
                // least 1 divine is always paid, and azurite is clamped at 0.
                divine = Mathf.Max(1, Mathf.FloorToInt(azurite * divineChance / DivinePrice));
                azurite = Mathf.Max(0, azurite - Mathf.RoundToInt(divine * DivinePrice));
            }
        }

        /// <summary>
        /// A sealed item's level for scrap value: the envelope's stamp first, then its unique level,
        /// then the Uniques catalog's floor, then the level of a boss whose table drops it, and last
        /// its crafting chain.
        /// </summary>
        internal static int UniqueLevel(ItemDrop.ItemData it)
        {
            var env = GearEnvelope.Of(it);
            if (env != null && env.ItemLevel > 0) return env.ItemLevel;
            int couture = PassiveTree.Loot.UniqueLevel.Of(it);
            if (couture > 0) return couture;
            string id = it?.m_dropPrefab != null ? it.m_dropPrefab.name : null;
            if (id != null)
            {
                LootCatalog.Ensure();
                var entry = LootCatalog.Uniques.Find(e => e.Id == id);
                if (entry != null && entry.MinLevel > 0) return entry.MinLevel;
                foreach (var table in LootCatalog.Tables)
                    if (table.Entries.Exists(e => e.Id == id))
                        foreach (string boss in table.Creatures)
                            foreach (var b in CreatureLevels.Bosses)
                                if (b.Item1 == boss) return Mathf.Max(1, BiomeLevels.Of(b.Item3));
            }
            return CraftLevel.Of(it);
        }

        /// <summary>Consumes an item and adds its returns through <paramref name="give"/> (which resolves items and
        /// spawns/stacks the drops). Returns false if the item can't be scrapped or isn't held. Azurite first,
        /// divines second.</summary>
        public static bool Do(Player p, Inventory inv, ItemDrop.ItemData it, System.Action<ItemDrop, int> give)
        {
            ItemDrop Prefab(string id) => ObjectDB.instance?.GetItemPrefab(id)?.GetComponent<ItemDrop>();
            if (p == null || inv == null || !Can(it) || !inv.ContainsItem(it)) return false;
            // Returns are worked out before removal, since the item's data is still needed to read
            // them.
            Returns(it, out string dust, out int azurite, out int divine);
            var rarity = Rarity.Of(it);
            // The item is unequipped first so the removal does not leave an equipped item that is
            // no longer held.
            if (p.IsItemEquiped(it)) p.UnequipItem(it, false);
            if (!inv.RemoveItem(it)) return false;
            PassiveTree.Gear.Dismantle.Done(p, it);
            // give is called even for a zero amount or a prefab that fails to resolve; handling
            // those is left to the caller.
            give(Prefab(dust), azurite);
            give(Prefab(DivineDust), divine);
            RuneStats.Disenchanted(rarity, dust, azurite, divine);
            return true;
        }

        /// <summary>The rune chain an item's affixes walk, one rune per affix, the last repeating.</summary>
        private static readonly string[] Chain = { "PT_RuneOfSpark", "PT_RuneOfWeaving", "PT_RuneOfJarl", "PT_RuneOfAscent" };
    }
}
