/*
 * Turns a single magic-or-better item into dust currency. Returns prices the item by walking its
 * affixes along the rune chain: it reads each rune's azurite price from the rune's recipe string
 * and weights it by the affix tier. It then scales uniques by level and moves part of the result
 * into divine dust; a special unique jewel is priced from tunables instead. Do removes the item
 * and hands both amounts to the caller's give callback, and the corrupted overload swaps the dust
 * kind and amount.
 */
using System.Collections.Generic;
using PassiveTree.Gear;
using UnityEngine;

namespace PassiveTree.Loot;

// Disenchanting (5.5.0): azurite back for the cost of the upgrade cycle: each
// affix rides the rune chain (Spark -> Weaving -> Jarl -> Ascent), weighted by
// its tier. Uniques and set pieces pay part of it back in divine dust.
public static class Disenchant
{
    const float Share = 0.30f;              // the share of the rune price returned
    const float UniqueDivine = 0.10f;       // 5.9.4: a unique returns a tenth as divine dust
    const float LegendaryDivine = 0.20f;    // 5.9.8: twice the unique share
    const float DivinePrice = 2f;           // azurite per divine dust

    public const string AzuriteDust = "PT_AzuriteDust";
    public const string CorruptedDust = "PT_CorruptedAzuriteDust";
    public const string DivineDust = "PT_DivineAzuriteDust";

    // True for a single, non-currency piece of magic rarity or better.
    public static bool Can(ItemDrop.ItemData it)
        => it?.m_shared != null && it.m_shared.m_maxStackSize <= 1
           && !Runes.IsCurrency(it) && Rarity.Of(it) >= ItemRarity.Magic
           && !Encounters.Mirror.MirrorTotem.IsFull(it); // 5.13.0: a full totem does not dissolve

    // The ascent chain in Spark-cost terms.
    static readonly string[] Chain =
        { "PT_RuneOfSpark", "PT_RuneOfWeaving", "PT_RuneOfJarl", "PT_RuneOfAscent" };

    /// <summary>
    /// Parses the rune's recipe as comma-separated id:count pairs and returns the count paired with
    /// azurite dust, so a recipe of PT_AzuriteDust:12,X:1 yields 12. An unknown rune, a missing
    /// recipe or no parseable azurite entry yields 0.
    /// </summary>
    static int Dust(string runeId)
    {
        var runes = Runes.All.Find(x => x.Id == runeId);
        if (runes == null || runes.Recipe == null) return 0;
        foreach (var step in runes.Recipe.Split(','))
        {
            var kv = step.Split(':');
            if (kv.Length == 2 && kv[0].Trim() == AzuriteDust && int.TryParse(kv[1], out var n))
                return n;
        }
        return 0;
    }

    // Higher tiers return more dust.
    static float TierMult(string tier)
    {
        // Special tiers pay double. Ranks 1 to 5 scale the price from 0.7 to 1.45, and any other
        // rank pays the base price.
        if (TierNames.IsSpecial(tier)) return 2f;
        switch (TierNames.Rank(tier))
        {
            case 1: return 0.7f;
            case 2: return 0.85f;
            case 3: return 1f;
            case 4: return 1.2f;
            case 5: return 1.45f;
            default: return 1f;
        }
    }

    // 5.9.7 I: a corrupted piece disenchants into Corrupted Azurite, at its own share;
    // normal pieces return normal dust.
    public static void Returns(ItemDrop.ItemData it, out string dust, out int amount, out int divine)
    {
        Returns(it, out amount, out divine);
        dust = AzuriteDust;
        // An amount of zero, or an uncorrupted item, keeps normal azurite. A corrupted piece takes
        // the tunable share of the amount but at least 1, so 40 at a share of 0.5 gives 20. A
        // negative share is read as 0, which still leaves 1.
        if (amount <= 0 || !ItemCorruption.Is(it)) return;
        dust = CorruptedDust;
        amount = Mathf.Max(1, Mathf.RoundToInt(amount * Mathf.Max(0f, Tunables.Of("disenchant.corrupted-share"))));
    }

    // Amount of dust out of an item, as the price of its own upgrade cycle.
    public static void Returns(ItemDrop.ItemData it, out int azurite, out int divine)
    {
        azurite = 0;
        divine = 0;
        // Anything Can rejects returns zero of both.
        if (!Can(it)) return;
        // 5.9.4: a special unique jewel is worth divine and azurite dust scaled by its level,
        // not the rune value of its affixes.
        if (Rarity.Of(it) == ItemRarity.Unique && Jewels.IsSpecial(it))
        {
            // The factor grows by one for every step of levels above 1: level 21 with a step of 10
            // gives 1 + 20 / 10 = 3. Divine dust is at least 1, while azurite may be 0.
            var factor = 1f + (Mathf.Max(1f, UniqueLevel(it)) - 1f)
                         / Mathf.Max(1f, Tunables.Of("disenchant.unique-jewel-level-step"));
            divine = Mathf.Max(1, Mathf.RoundToInt(Mathf.Max(0f, Tunables.Of("disenchant.unique-jewel-divine")) * factor));
            azurite = Mathf.Max(0, Mathf.RoundToInt(Mathf.Max(0f, Tunables.Of("disenchant.unique-jewel-azurite")) * factor));
            return;
        }
        var prefixes = new List<string>(); // the rolled tiers; plain affixes count without a tier
        var env = GearEnvelope.Of(it);
        if (env != null) foreach (var a in env.Affixes) prefixes.Add(a.Tier);
        foreach (var _ in LootAffixes.Of(it)) prefixes.Add(null);
        // An item with no affixes still pays one untiered step at the first rune's price.
        if (prefixes.Count == 0) prefixes.Add(null);

        float cost = 0f;
        // The i-th affix is priced at the i-th rune of the chain, and the fifth and later all at
        // the last one. With Spark at 10 and Weaving at 25 dust, a rank-3 then a rank-5 affix cost
        // 10 + 25 * 1.45 = 46.25.
        for (var i = 0; i < prefixes.Count; i++)
            cost += Dust(Chain[Mathf.Min(i, Chain.Length - 1)]) * TierMult(prefixes[i]);

        // Unique and better pieces: the cost is multiplied and grows with the item level.
        var rarity = Rarity.Of(it);
        if (rarity >= ItemRarity.Unique)
            cost *= Mathf.Max(0f, Tunables.Of("disenchant.unique-mult")) * (1f + UniqueLevel(it) / Mathf.Max(1f, Tunables.Of("disenchant.unique-level-step")));

        // Continuing the example for a non-unique, 46.25 * 0.30 = 13.875 rounds to 14; the result
        // is never below 1.
        azurite = Mathf.Max(1, Mathf.RoundToInt(cost * Share));

        // 5.9.4: a share of the return for a unique or a set piece comes as divine dust,
        // taken from the azurite at 2 a divine.
        var share = rarity == ItemRarity.Legendary ? LegendaryDivine : rarity == ItemRarity.Unique ? UniqueDivine : 0f;
        if (share > 0f)
        {
            // Divine is floored and at least 1, and its azurite value is taken back out. 50
            // azurite on a unique gives floor(50 * 0.10 / 2) = 2 divine and 46 azurite; on a
            // legendary it gives 5 divine and 40 azurite. With 3 azurite, divine still becomes 1
            // and azurite drops to 1.
            divine = Mathf.Max(1, Mathf.FloorToInt(azurite * share / DivinePrice));
            azurite = Mathf.Max(0, azurite - Mathf.RoundToInt(divine * DivinePrice));
        }
    }

    // The level the piece actually rolled at (GE first), then its baked unique level, its catalog
    // minimum, the boss that drops it, and last its craft level.
    internal static int UniqueLevel(ItemDrop.ItemData it)
    {
        var env = GearEnvelope.Of(it);
        if (env != null && env.ItemLevel > 0) return env.ItemLevel;
        var baked = PassiveTree.Loot.UniqueLevel.Of(it);
        if (baked > 0) return baked;
        var id = it?.m_dropPrefab != null ? it.m_dropPrefab.name : null;
        if (id != null)
        {
            LootCatalog.Ensure();
            var u = LootCatalog.Uniques.Find(e => e.Id == id);
            if (u != null && u.MinLevel > 0) return u.MinLevel;
            // The first table that lists the id and has a boss among its creatures sets the level
            // from that boss's biome, at least 1.
            foreach (var t in LootCatalog.Tables)
                if (t.Entries.Exists(e => e.Id == id))
                    foreach (var cr in t.Creatures)
                        foreach (var boss in CreatureLevels.Bosses)
                            if (boss.prefab == cr)
                                return Mathf.Max(1, BiomeLevels.Of(boss.biome));
        }
        return PassiveTree.Loot.CraftLevel.Of(it);
    }

    // Does the work: removes the piece, returns the corresponding currency dust.
    public static bool Do(Player p, Inventory inv, ItemDrop.ItemData it, System.Action<ItemDrop, int> give)
    {
        if (p == null || inv == null || !Can(it) || !inv.ContainsItem(it)) return false;
        // Priced before anything changes, so nothing is paid when the removal below fails.
        Returns(it, out var dust, out var amount, out var divine);
        var rarity = Rarity.Of(it); // read before the removal

        // An equipped piece is unequipped first. If the removal then fails, the method returns
        // false and gives nothing.
        if (p.IsItemEquiped(it)) p.UnequipItem(it, false);
        if (!inv.RemoveItem(it)) return false;
        Dismantle.Done(p, it);

        System.Func<string, ItemDrop> prefab = id => ObjectDB.instance?.GetItemPrefab(id)?.GetComponent<ItemDrop>();
        // Both gives run on every success, the divine one with 0 when the item earns none. A
        // prefab that cannot be found is passed on as null.
        give(prefab(dust), amount);
        give(prefab(DivineDust), divine); // 5.9.4: the unique part of the disenchant returns in divine dust
        RuneStats.Disenchanted(rarity, dust, amount, divine); // the lifetime disenchant counter
        return true;
    }
}
