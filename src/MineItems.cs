/*
 * Sorts item names into ore, bar and stone using three name sets seeded with built-in names. Every
 * query calls Scan first, and Scan walks the current scene's prefabs once per ZNetScene instance.
 * Smelters fuelled by coal add their outputs as bars and their inputs as ore. After that, rocks
 * and destructibles that axes cannot harm but pickaxes can add their single dropped material to
 * stone. The sets only ever grow, and a new scene runs another pass on top of them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

/// <summary>
///     Sorts mined materials into ores, bars and stone - the built-in names, plus whatever the
///     loaded world's smelters and pick-only rocks add.
/// </summary>
public static class MineItems
{
    /// <summary>The scene the sets were last filled from.</summary>
    static ZNetScene scanned;

    /// <summary>
    /// A null name is never in any set.
    /// </summary>
    public static bool IsOre(string n) { Scan(); return n != null && ore.Contains(n); }
    public static bool IsBar(string n) { Scan(); return n != null && bars.Contains(n); }
    public static bool IsStone(string n) { Scan(); return n != null && stone.Contains(n); }
    /// <summary>
    /// IsOre runs Scan first, so the other two checks use sets that are already filled.
    /// </summary>
    public static bool IsMined(string n) => IsOre(n) || IsBar(n) || IsStone(n);
    /// <summary>
    /// Returns the live set rather than a copy.
    /// </summary>
    public static IEnumerable<string> Ores { get { Scan(); return ore; } }
    public static IEnumerable<string> Bars { get { Scan(); return bars; } }
    public static IEnumerable<string> Stones { get { Scan(); return stone; } }

    /// <summary>An item's prefab name, or its token without the "$item_" prefix; empty when neither is known.</summary>
    public static string NameOf(ItemDrop.ItemData it)
    {
        // The prefab name is preferred. Otherwise the token is used, so "$item_copperore" becomes
        // "copperore".
        if (it?.m_dropPrefab != null)
        {
            return Utils.GetPrefabName(it.m_dropPrefab);
        }

        return it?.m_shared?.m_name?.Replace("$item_", "") ?? "";
    }

    /// <summary>Adds what coal smelters turn into bars, and what pick-only rocks drop, once per scene.</summary>
    static void Scan()
    {
        ZNetScene scene = ZNetScene.instance;
        // Scan does nothing with no scene, a scene already scanned, or prefabs not yet loaded. In
        // the last case a later query tries again.
        if (scene == null || scene == scanned || scene.m_prefabs == null || scene.m_prefabs.Count == 0)
        {
            return;
        }

        scanned = scene;
        foreach (GameObject go in scene.m_prefabs)
        {
            Smelter smelter = go != null ? go.GetComponent<Smelter>() : null;
            // Only smelters whose fuel prefab is Coal count; every other smelter is skipped.
            if (smelter == null || smelter.m_conversion == null || smelter.m_fuelItem == null
                || Utils.GetPrefabName(smelter.m_fuelItem.gameObject) != "Coal")
            {
                continue;
            }

            foreach (Smelter.ItemConversion conv in smelter.m_conversion)
            {
                if (conv?.m_from == null || conv.m_to == null)
                {
                    continue;
                }

                string from = Utils.GetPrefabName(conv.m_from.gameObject);
                string to = Utils.GetPrefabName(conv.m_to.gameObject);
                // An output always becomes a bar. Its input becomes ore only if it is not already
                // a bar, so a conversion from one bar into another never marks the first bar as
                // ore.
                bars.Add(to);
                if (!bars.Contains(from))
                {
                    ore.Add(from);
                }
            }
        }

        foreach (GameObject go in scene.m_prefabs)
        {
            if (go == null)
            {
                continue;
            }

            DropTable table = null;
            MineRock5 rock5 = go.GetComponent<MineRock5>();
            MineRock rock = go.GetComponent<MineRock>();
            Destructible destructible = go.GetComponent<Destructible>();
            // The checks run in order (MineRock5, then MineRock, then Destructible), and the first
            // pick-only component supplies the drop table.
            if (rock5 != null && PickOnly(rock5.m_damageModifiers))
            {
                table = rock5.m_dropItems;
            }
            else if (rock != null && PickOnly(rock.m_damageModifiers))
            {
                table = rock.m_dropItems;
            }
            else if (destructible != null && PickOnly(destructible.m_damages))
            {
                table = go.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed;
            }

            string name = SingleMaterial(table);
            // The smelter pass runs first, so a rock dropping a known ore or bar never lands in
            // stone.
            if (name != null && !ore.Contains(name) && !bars.Contains(name))
            {
                stone.Add(name);
            }
        }
    }

    /// <summary>Axes do nothing to it, pickaxes do.</summary>
    static bool PickOnly(HitData.DamageModifiers m)
    {
        // True when chopping is Immune or Ignore and the pickaxe is neither of those.
        return (m.m_chop == HitData.DamageModifier.Immune || m.m_chop == HitData.DamageModifier.Ignore)
            && m.m_pickaxe != HitData.DamageModifier.Immune && m.m_pickaxe != HitData.DamageModifier.Ignore;
    }

    /// <summary>The built-in ores.</summary>
    static readonly HashSet<string> ore = new(StringComparer.Ordinal)
    {
        "CopperOre","TinOre","IronScrap","SilverOre","FlametalOreNew","FlametalOre","BlackMetalScrap","CopperScrap","IronOre","BronzeScrap","GoldOre",
    };

    /// <summary>The built-in bars.</summary>
    static readonly HashSet<string> bars = new(StringComparer.Ordinal)
    {
        "Copper","Tin","Bronze","Iron","Silver","BlackMetal","Flametal","FlametalNew","Gold",
    };

    /// <summary>The built-in stone-like materials.</summary>
    static readonly HashSet<string> stone = new(StringComparer.Ordinal)
    {
        "Stone","Flint","Obsidian","Grausten","BlackMarble","Chitin","Ice",
    };

    /// <summary>The one stackable, valueless material a drop table names, and nothing else; null for
    /// a mixed table, a non-material, or a food or wood item.</summary>
    static string SingleMaterial(DropTable t)
    {
        if (t == null || t.m_drops == null || t.m_drops.Count == 0) { return null; }
        string name = null;
        GameObject source = null;
        // Exactly one prefab for every entry: a mixed table (copper plus scrap, obsidian plus stone)
        // is not this material.
        foreach (DropTable.DropData d in t.m_drops)
        {
            // Entries with no item are skipped and do not break the single-material rule.
            if (d.m_item == null) { continue; }
            string pre = Utils.GetPrefabName(d.m_item);
            // Stone and Stone give Stone, while Stone and Flint give null.
            if (name != null && name != pre) { return null; }
            name = pre;
            source = d.m_item;
        }

        ItemDrop.ItemData.SharedData s = source != null ? source.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
        // The item must be a Material with no value and a stack size above one.
        if (name == null || s == null || s.m_itemType != ItemDrop.ItemData.ItemType.Material || s.m_value > 0 || s.m_maxStackSize <= 1) { return null; }
        if (GameItems.Is(name) || WoodItems.Is(name))
        {
            return null;
        }

        return name;
    }
}
