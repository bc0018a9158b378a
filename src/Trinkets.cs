/*
 * Lets the local player wear several trinkets at once. The game's own trinket field holds the
 * first one, and a static list holds the rest, each tagged in its custom data with its slot number
 * so the set can be rebuilt on spawn. Harmony patches on equipping, unequipping, weight, status
 * effects, equipment modifiers, durability and maximum adrenaline fold the listed items into the
 * game's own calculations for the owning player. Refresh reconciles the list with the inventory
 * and the slot count. It runs once a second from Player.Update, after each successful trinket
 * equip and on spawn, and a flag stops it from re-entering itself. Shutdown clears all of this
 * shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>Adds configurable ordinary trinket slots, plus a trinket slot in the shield hand when unlocked.</summary>
public static class Trinkets
{
    /// <summary>
    /// Custom-data key whose value is the item's 1-based position in the extra list, written as a
    /// string.
    /// </summary>
    private const string Mark = "pt.trinket.slot";

    /// <summary>
    /// Player the extra list belongs to; every patch compares against it, so other humanoids keep
    /// vanilla behaviour.
    /// </summary>
    private static Player owner;
    /// <summary>
    /// Set while Refresh runs; it blocks nested Refresh calls, and while it is set Changed skips
    /// the stat recompute.
    /// </summary>
    private static bool changing;
    /// <summary>
    /// Last slot count plus the identities of the worn items; Refresh calls Changed only when this
    /// differs.
    /// </summary>
    private static string signature;
    /// <summary>
    /// Time.time at which the Update postfix next runs Refresh; setting it to zero makes the next
    /// frame run it.
    /// </summary>
    private static float next;

    public static bool Is(ItemDrop.ItemData item) => item?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Trinket;

    private static StatSet S => Progress.Current?.Stats;

    /// <summary>
    /// Applies the EquipmentSlots stat for trinkets to a base of 1, truncates and floors at 1: a
    /// result of 2.7 gives 2 slots, and with no progress it gives 1.
    /// </summary>
    public static int OrdinarySlots => Math.Max(1, (int)(S?.Apply(Stat.EquipmentSlots, 1f, Subjects.Of(Subject.Trinket)) ?? 1f));
    /// <summary>
    /// The unlocked hand slot adds one, so 2 ordinary slots with the hand unlocked make 3.
    /// </summary>
    public static int Slots => OrdinarySlots + (S?.Has(Stat.TrinketHandSlot) ?? false ? 1 : 0);
    /// <summary>
    /// Wearing more items than there are ordinary slots means the last one sits in the shield hand:
    /// 2 ordinary slots with 3 worn gives true.
    /// </summary>
    public static bool HandOccupied => owner != null && Worn(owner).Count > OrdinarySlots;

    /// <summary>Applies the requirement to the baseline of each worn item separately.</summary>
    public static float SoloRequirement(float baseline, float itemDelta) { return Math.Max(0.01f, baseline + itemDelta); }
    /// <summary>
    /// Each delta is applied to the baseline on its own and the results are added: baseline 100
    /// with deltas -20 and +10 gives 80 + 110 = 190, and a delta of -150 counts as 0.01.
    /// </summary>
    public static float CombinedRequirement(float baseline, IEnumerable<float> itemDeltas) { return itemDeltas.Sum(delta => SoloRequirement(baseline, delta)); }

    /// <summary>
    /// Lists the native trinket first, then, for the owner only, extras that are still in the
    /// inventory, with no duplicates.
    /// </summary>
    public static List<ItemDrop.ItemData> Worn(Player p)
    {
        List<ItemDrop.ItemData> result = new List<ItemDrop.ItemData>();
        if (p == null) { return result; }
        if (Is(p.m_trinketItem)) { result.Add(p.m_trinketItem); }
        if (p == owner)
        {
            foreach (ItemDrop.ItemData it in extra)
            {
                if (it != null && !result.Contains(it) && p.GetInventory().ContainsItem(it)) { result.Add(it); }
            }
        }
        return result;
    }

    /// <summary>
    /// Ordered list of the extra worn trinkets; the item at index i carries the mark i+1.
    /// </summary>
    private static readonly List<ItemDrop.ItemData> extra = new List<ItemDrop.ItemData>();
    /// <summary>
    /// Returns a copy, so callers can iterate while the list changes.
    /// </summary>
    internal static IEnumerable<ItemDrop.ItemData> Extra => extra.ToArray();

    private static void Changed(Player p)
    {
        if (p == null) { return; }
        // Rebuilds the equipment setup, then caps adrenaline at 99% of the new maximum so a
        // lowered maximum does not leave it at or above the cap.
        p.SetupEquipment();
        float max = p.GetMaxAdrenaline();
        if (max > 0f) { p.m_adrenaline = Mathf.Min(p.m_adrenaline, max * 0.99f); }
        if (!changing)
        {
            Progress.Current?.RecomputeStats();
            Effects.Refresh(p);
        }
    }

    /// <summary>A bow needs both hands; a two-handed weapon does too unless the heavy grip is unlocked.</summary>
    private static bool NeedsBoth(ItemDrop.ItemData it)
    {
        return it != null && (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ||
            (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon && !(S?.Has(Stat.HeavyGrip) ?? false)));
    }

    /// <summary>
    /// Empties the shield hand for a hand-slot trinket by unequipping the left item and any bow or
    /// two-hander in the right hand; the hidden variants are also nulled explicitly.
    /// </summary>
    private static void FreeHand(Player p)
    {
        if (p.m_leftItem != null) { p.UnequipItem(p.m_leftItem, true); }
        if (NeedsBoth(p.m_rightItem)) { p.UnequipItem(p.m_rightItem, true); }
        if (p.m_hiddenLeftItem != null) { p.UnequipItem(p.m_hiddenLeftItem, true); p.m_hiddenLeftItem = null; }
        if (NeedsBoth(p.m_hiddenRightItem)) { p.UnequipItem(p.m_hiddenRightItem, true); p.m_hiddenRightItem = null; }
    }

    public static void Refresh()
    {
        Player p = Player.m_localPlayer;
        if (p == null || changing) { return; }
        changing = true;
        try
        {
            owner = p;
            // Drops extras that have left the inventory, walking backwards so RemoveAt does not
            // skip the next entry.
            for (int i = extra.Count - 1; i >= 0; i--)
            {
                if (!p.GetInventory().ContainsItem(extra[i]))
                {
                    extra[i].m_equipped = false;
                    extra[i].m_customData?.Remove(Mark);
                    extra.RemoveAt(i);
                }
            }
            // Trims from the end until the extras fit in Slots - 1, because the native field takes
            // one slot: with Slots 2 and three extras, only the first remains.
            while (extra.Count > Math.Max(0, Slots - 1))
            {
                ItemDrop.ItemData it = extra[extra.Count - 1];
                extra.RemoveAt(extra.Count - 1);
                it.m_equipped = false;
                it.m_customData?.Remove(Mark);
            }
            // Keep one trinket in the native slot for existing UI/seed/effect paths.
            if (p.m_trinketItem == null && extra.Count > 0)
            {
                // The promoted item loses its mark and the remaining extras shift down; the loop
                // below renumbers them.
                p.m_trinketItem = extra[0];
                extra.RemoveAt(0);
                p.m_trinketItem.m_customData?.Remove(Mark);
            }
            // Renumbers the marks 1..n in list order so that Spawn restores the same order.
            for (int i = 0; i < extra.Count; i++)
            {
                extra[i].m_equipped = true;
                extra[i].m_customData[Mark] = (i + 1).ToString();
            }
            if (HandOccupied) { FreeHand(p); }
            // Uses identity hashes so that only the same item objects give the same signature,
            // e.g. "3:1234,5678".
            string sig = Slots + ":" + string.Join(",", Worn(p).Select(it => RuntimeHelpers.GetHashCode(it).ToString()));
            if (sig != signature)
            {
                signature = sig;
                Changed(p);
            }
        }
        finally { changing = false; }
    }

    /// <summary>
    /// For the owner, this refuses shields, torches while the right hand is busy, and two-handed
    /// items while the hand trinket is worn. When a trinket is equipped while a slot is free, it
    /// stashes the native trinket and clears the field, so vanilla puts the new one there without
    /// unequipping the old.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    private static class Equip
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result, out EquipState __state)
        {
            __state = null;
            if (__instance != Player.m_localPlayer || item == null) { return true; }
            Player p = (Player)(object)__instance;
            if (!Is(item))
            {
                if (HandOccupied && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ||
                    (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch && p.m_rightItem != null) ||
                    NeedsBoth(item)))
                {
                    p.Message(MessageHud.MessageType.TopLeft, L.Id("ui.trinket.hand-busy", "The trinket occupies the shield hand."));
                    __result = false;
                    return false;
                }
                return true;
            }
            // An item already in the extras counts as equipped without running vanilla.
            if (extra.Contains(item)) { __result = true; return false; }
            owner = p;
            // If the native field is empty, or every slot is taken, vanilla fills or replaces the
            // native slot as usual.
            if (p.m_trinketItem == null || Worn(p).Count >= Slots) { return true; }
            __state = new EquipState { Kept = p.m_trinketItem, Before = p.GetAdrenaline() };
            p.m_trinketItem = null; // Vanilla then overwrites whatever currently occupies the trinket slot.
            return true;
        }

        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result, EquipState __state)
        {
            if (__instance != Player.m_localPlayer || !Is(item)) { return; }
            Player p = (Player)(object)__instance;
            if (__state != null)
            {
                // On success the new item is in the native field: move it to the extras with the
                // next mark, then put the stashed trinket back. On failure, only the restore
                // happens.
                if (__result && p.m_trinketItem == item)
                {
                    extra.Add(item);
                    if (item.m_customData == null) { item.m_customData = new Dictionary<string, string>(); }
                    item.m_customData[Mark] = extra.Count.ToString();
                }
                p.m_trinketItem = __state.Kept;
                __state.Kept.m_equipped = true;
            }
            if (__result) { Refresh(); }
        }
    }

    /// <summary>
    /// Carries the stashed native trinket from the prefix to the postfix.
    /// </summary>
    private sealed class EquipState { public ItemDrop.ItemData Kept; public float Before; }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    private static class Unequip
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Only the owner's extra items are intercepted; for any other item Remove returns
            // false and vanilla runs.
            if (__instance != owner || item == null || !extra.Remove(item)) { return true; }
            item.m_equipped = false;
            item.m_customData?.Remove(Mark);
            Changed(owner);
            return false;
        }

        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Deferred to the next update, so an equip that unequips the native trinket first can
            // finish before an extra is promoted into the freed slot.
            if (__instance == owner && Is(item) && !changing) { next = 0f; }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
    private static class Equipped
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Makes the extras report as equipped.
            if (__instance == owner && extra.Contains(item)) { __result = true; }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
    private static class UnequipAll
    {
        private static void Prefix(Humanoid __instance)
        {
            if (__instance == owner)
            {
                // Goes through the patched UnequipItem, which removes each item from the list;
                // hence the copy.
                foreach (ItemDrop.ItemData it in extra.ToArray()) { __instance.UnequipItem(it, false); }
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetEquipmentWeight))]
    private static class Weight
    {
        private static void Postfix(Humanoid __instance, ref float __result)
        {
            if (__instance != owner) { return; }
            // Adds each extra's weight.
            foreach (ItemDrop.ItemData it in extra) { __result += it.GetWeight(-1); }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipmentStatusEffects))]
    private static class EffectsOfEquipment
    {
        private static void Postfix(Humanoid __instance)
        {
            if (__instance != owner) { return; }
            foreach (ItemDrop.ItemData it in extra)
            {
                StatusEffect eff = it.m_shared.m_equipStatusEffect;
                // Adds each extra's equip effect once, so two trinkets sharing one effect do not
                // add it twice.
                if (eff != null && !__instance.m_equipmentStatusEffects.Contains(eff))
                {
                    __instance.GetSEMan().AddStatusEffect(eff, false, 0, 0f, -1);
                    __instance.m_equipmentStatusEffects.Add(eff);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentModifier))]
    private static class EquipmentModifiers
    {
        private static void Postfix(Player __instance, int index, ref float __result)
        {
            // Index 10 keeps its vanilla value. Other indices add each extra's matching shared
            // field, read through the reflection table after a bounds check.
            if (__instance != owner || index == 10) { return; }
            if (Player.s_equipmentModifierSourceFields == null || index < 0 || index >= Player.s_equipmentModifierSourceFields.Length) { return; }
            foreach (ItemDrop.ItemData it in extra) { __result += (float)Player.s_equipmentModifierSourceFields[index].GetValue(it.m_shared); }
        }
    }

    // Vanilla durability drains only m_trinketItem, so each worn item drains independently.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipment))]
    private static class Durability
    {
        private static void Postfix(Humanoid __instance, float dt)
        {
            if (__instance != owner) { return; }
            // Drains each extra that uses durability.
            foreach (ItemDrop.ItemData it in extra.ToArray())
            {
                if (it.m_shared.m_useDurability) { __instance.DrainEquipedItemDurability(it, dt); }
            }
        }
    }

    // With two or more worn trinkets, the requirement is summed over each item applied to the shared baseline.
    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxAdrenaline))]
    private static class Threshold
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            if (__instance != Player.m_localPlayer) { return; }
            List<ItemDrop.ItemData> worn = Worn(__instance);
            if (worn.Count < 2) { return; }
            // Subtracts the native item's delta to recover the baseline: a result of 120 with a
            // native +20 gives 100, and worn deltas +20 and -30 then give 120 + 70 = 190.
            float nativeBaseline = __result - (__instance.m_trinketItem?.m_shared.m_maxAdrenaline ?? 0f);
            __result = CombinedRequirement(nativeBaseline, worn.Select(it => it.m_shared.m_maxAdrenaline));
        }
    }

    // Rebuild the extra slots from the marked items of the spawned character.
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class Spawn
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) { return; }
            // Resetting the signature makes the Refresh below always call Changed.
            extra.Clear();
            signature = null;
            owner = __instance;
            foreach (ItemDrop.ItemData it in __instance.GetInventory().GetAllItems().ToList())
            {
                if (Is(it) && it != __instance.m_trinketItem && it.m_customData.ContainsKey(Mark)) { extra.Add(it); }
            }
            // Ordinal sort on the mark strings, then Refresh renumbers them.
            extra.Sort((a, b) => string.CompareOrdinal(a.m_customData[Mark], b.m_customData[Mark]));
            Refresh();
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static class Check
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer && Time.time >= next)
            {
                // Limits reconciliation to once a second unless next was reset.
                next = Time.time + 1f;
                Refresh();
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    private static class Exit
    {
        private static void Prefix()
        {
            // Clears per-session state so the next session starts from an empty list.
            extra.Clear();
            owner = null;
            signature = null;
            changing = false;
        }
    }
}
