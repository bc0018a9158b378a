/*
 * Enforces the one-unique-ring limit at equip time and reports which worn unique rings are
 * silenced. Limits scans an item's affixes for a known UniqueOneRing mod with a positive value
 * over Ring. Refuses combines that check with the worn list to block an equip, and the EquipItem
 * prefix runs it first for the local player, showing Tell's message. Silenced keeps one limiting
 * ring, chosen by its place in the ring slots and then the grid. SilencedBy and InactiveNote use
 * that set to name the silencing ring in the hover note.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree;

// A unique ring whose UniqueOneRing modifier is over Ring forbids a second unique ring: such a
// ring cannot be equipped beside another unique ring, nor another unique ring beside it. When
// two are worn anyway, only one limiting ring is kept and the other unique rings are silenced.
public static class SoleUnique
{
    // a ring of unique rarity or above
    public static bool IsUniqueRing(ItemDrop.ItemData item) => item != null
        && Gear.State.IsRingItem(item) && Rarity.Of(item) >= ItemRarity.Unique;

    public static bool Limits(ItemDrop.ItemData item)
    {
        GearEnvelope e = GearEnvelope.Of(item);
        if (e == null) return false;
        foreach (GearEnvelope.Affix f in e.Affixes)
            for (int i = 0; i < f.Mods.Count; i++)
                if (f.Mods[i].Known && f.Mods[i].Stat == (int)Stat.UniqueOneRing)
                {
                    Mod m = f.ModAt(i);
                    // The mod from ModAt(i) decides: it needs a positive value and Ring among its
                    // Overs.
                    if (m.Value > 0f && m.Overs != null && Array.IndexOf(m.Overs, Subject.Ring) >= 0) return true;
                }
        return false;
    }

    // a unique ring is refused when it or another worn unique ring (other than the one it
    // replaces) limits
    public static bool Refuses(Player p, ItemDrop.ItemData item, ItemDrop.ItemData replaced)
    {
        if (p == null || !IsUniqueRing(item)) return false;
        List<ItemDrop.ItemData> worn = GearEvaluator.AllWorn(p);
        // An item already worn is never refused.
        if (worn.Contains(item)) return false;
        bool limits = Limits(item);
        foreach (ItemDrop.ItemData it in worn)
            if (it != item && it != replaced && IsUniqueRing(it) && (limits || Limits(it))) return true;
        return false;
    }

    // The unique rings silenced by a worn limiting ring: every unique ring but the kept one.
    // The kept one is the limiting ring earliest in the ring slots, then in the grid.
    // null while nothing is silenced.
    public static HashSet<ItemDrop.ItemData> Silenced(Player p, List<ItemDrop.ItemData> worn)
    {
        // Fewer than two worn items cannot hold two unique rings.
        if (worn == null || worn.Count < 2) return null;
        ItemDrop.ItemData keep = null; int best = int.MaxValue; int unique = 0;
        foreach (ItemDrop.ItemData it in worn)
        {
            if (!IsUniqueRing(it)) continue;
            unique++;
            if (!Limits(it)) continue;
            int order = Order(p, it);
            // The strict less-than keeps the first ring found when orders tie.
            if (keep == null || order < best) { keep = it; best = order; }
        }
        // A limiting ring worn alone, or only non-limiting unique rings, silences nothing.
        if (keep == null || unique < 2) return null;
        HashSet<ItemDrop.ItemData> s = new HashSet<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData it in worn)
            if (it != keep && IsUniqueRing(it)) s.Add(it);
        return s;
    }

    // the worn limiting ring that silences item, or null
    public static ItemDrop.ItemData SilencedBy(ItemDrop.ItemData item)
    {
        Player p = Player.m_localPlayer;
        if (p == null || !IsUniqueRing(item)) return null;
        List<ItemDrop.ItemData> worn = GearEvaluator.AllWorn(p);
        if (!worn.Contains(item)) return null;
        HashSet<ItemDrop.ItemData> s = Silenced(p, worn);
        if (s == null || !s.Contains(item)) return null;
        foreach (ItemDrop.ItemData it in worn)
            if (!s.Contains(it) && IsUniqueRing(it) && Limits(it)) return it;
        return null;
    }

    static int Order(Player p, ItemDrop.ItemData it)
    {
        // Ring slots Ring0 to Ring0+9 give orders 0 to 9. Other items rank after them by grid row,
        // then column, so grid (3, 2) gives 100 + 2000 + 3 = 2103.
        for (Slot s = Slot.Ring0; s <= Slot.Ring0 + 9; s++) if (Cells.At(p, s) == it) return (int)s - (int)Slot.Ring0;
        return 100 + it.m_gridPos.y * 1000 + it.m_gridPos.x;
    }

    // the worn item an equip of item replaces in its native slot; none while rings are routed
    // to the ring slots
    static ItemDrop.ItemData Replaced(Player p, ItemDrop.ItemData item)
    {
        // When rings are routed to the ring slots, nothing is replaced, so every worn unique ring
        // counts in Refuses.
        if (UtilitySlots.Routes(p) && State.IsRingItem(item)) return null;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Trinket: return p.m_trinketItem;
            case ItemDrop.ItemData.ItemType.Utility: return p.m_utilityItem;
        }
        return null;
    }

    public static void Tell()
        => Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
            L.Id("ui.item.sole-unique.refused", "This ring cannot be worn together with another unique ring"));

    // the hover note for a silenced ring: names the ring that silences it
    public static string InactiveNote(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData by = SilencedBy(item);
        if (by == null) return null;
        // The item name is localized when a localization instance exists; otherwise the raw name
        // token is shown.
        string name = Localization.instance != null ? Localization.instance.Localize(by.m_shared.m_name) : by.m_shared.m_name;
        return string.Format(L.Id("ui.item.sole-unique.inactive", "Inactive: {0} forbids a second unique ring"), name);
    }

    // The local player's equip of a refused unique ring fails with a message; loading and
    // re-equipping pass.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    static class Refuse
    {
        /// <summary>
        /// First priority makes this prefix run before other EquipItem prefixes.
        /// </summary>
        [HarmonyPriority(HarmonyLib.Priority.First)]
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!(__instance is Player p) || p != Player.m_localPlayer || item == null) return true;
            if (p.m_isLoading || UtilitySlots.Reequipping) return true;
            if (!Refuses(p, item, Replaced(p, item))) return true;
            Tell();
            // Setting __result to false and returning false skips the original EquipItem and
            // reports the equip as failed.
            __result = false;
            return false;
        }
    }
}
