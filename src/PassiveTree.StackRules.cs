using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Keeps stacks apart when their custom data differs, while letting simple materials stack
/// regardless of world level.
/// </summary>
public static class StackRules
{
    /// <summary>
    /// Counts items that lost bookkeeping keys in Strip.
    /// </summary>
    internal static int Stripped;

    private static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> items =
        AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");

    /// <summary>
    /// The item currently being added or tested, visible to the stack lookups below; it is restored
    /// after each call so nested calls do not leak.
    /// </summary>
    private static ItemDrop.ItemData incoming;

    /// <summary>
    /// Plain stackable materials: stack above one, no quality levels, not equipable. These may
    /// merge across world levels.
    /// </summary>
    public static bool Loose(ItemDrop.ItemData it)
    {
        return it is { m_shared: { m_maxStackSize: > 1, m_maxQuality: <= 1 } } && !it.IsEquipable();
    }

    public static bool Stackable(ItemDrop.ItemData it)
    {
        return it?.m_shared is { m_maxStackSize: > 1 };
    }

    /// <summary>
    /// Keys that only track origin or progress; they never decide whether two items may share a
    /// stack.
    /// </summary>
    public static bool Bookkeeping(string key)
    {
        return key == "pt.born" || key == "pt.bonus"
               || key == "selnotix.equipment.v1.cell" || key == "pt.fish.caught"
               || (key is not null && key.StartsWith("pt.work.", StringComparison.Ordinal));
    }

    public static bool Strip(ItemDrop.ItemData it)
    {
        if (!Stackable(it)) return false;
        if (it.m_customData == null || it.m_customData.Count == 0) return false;
        // Unidentified and born-corrupted items keep their keys, as those still carry meaning for
        // them.
        if (Identify.Unidentified(it) || ItemCorruption.BornCorrupted(it)) return false;
        bool stripped = it.m_customData.Remove("pt.born");
        bool bonus = it.m_customData.Remove("pt.bonus");
        if (stripped || bonus) Stripped++;
        return stripped || bonus;
    }

    public static bool SameData(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        // Two nulls count as equal; one null never does.
        if (a == null || b == null) return ReferenceEquals(a, b);
        if (a.m_variant != b.m_variant) return false;
        // Settling both items first makes derived data present on each before the compare, so one
        // side is not judged different just for not having been settled yet.
        Implicits.Settle(a);
        Implicits.Settle(b);
        ItemCorruption.Settle(a);
        ItemCorruption.Settle(b);
        var da = a.m_customData;
        var db = b.m_customData;
        if (da != null)
            foreach (var kv in da)
            {
                if (Bookkeeping(kv.Key)) continue;
                if (db == null || !db.TryGetValue(kv.Key, out var v) || !SameValue(v, kv.Value)) return false;
            }

        // The second pass only checks for keys present on b alone, since shared keys were compared
        // above.
        if (db != null)
            foreach (var kv in db)
            {
                if (Bookkeeping(kv.Key)) continue;
                if (da == null || !da.ContainsKey(kv.Key)) return false;
            }

        return true;
    }

    private static bool SameValue(string a, string b)
    {
        // Numbers written differently but equal within a relative 1e-5 tolerance still match, e.g.
        // "1.5" and "1.50".
        if (a == b) return true;
        var inv = CultureInfo.InvariantCulture;
        var style = NumberStyles.Float;
        return float.TryParse(a, style, inv, out float fa)
               && float.TryParse(b, style, inv, out float fb)
               && Math.Abs(fa - fb) <= 0.00001f * Math.Max(1f, Math.Max(Math.Abs(fa), Math.Abs(fb)));
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
    private static class Inventory_Changed_Strip
    {
        private static void Prefix(Inventory __instance)
        {
            var list = items(__instance);
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                Implicits.Settle(list[i]);
                Strip(list[i]);
            }
        }
    }
    
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackItem))]
    private static class Inventory_FindFreeStackItem
    {
        /// <summary>
        /// Adopts the world level of an existing loose stack so the game's own lookup, which also
        /// matches world level, finds it.
        /// </summary>
        private static void Prefix(Inventory __instance, string name, int quality, ref float worldLevel)
        {
            foreach (var it in items(__instance))
                if (it is not null && it.m_shared.m_name == name && it.m_quality == quality
                    && it.m_stack < it.m_shared.m_maxStackSize && Loose(it))
                {
                    worldLevel = it.m_worldLevel;
                    return;
                }
        }
    }
    
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackSpace))]
    private static class Inventory_FindFreeStackSpace
    {
        private static void Postfix(Inventory __instance, string name, ref int __result)
        {
            int extra = 0;
            bool any = false;
            foreach (var it in items(__instance))
            {
                if (it is null || it.m_shared.m_name != name) continue;
                // Any non-loose item of this name leaves the game's result as it was.
                if (!Loose(it)) return;
                any = true;
                if (it.m_stack < it.m_shared.m_maxStackSize)
                    extra += it.m_shared.m_maxStackSize - it.m_stack;
            }

            if (any && extra > __result) __result = extra;
        }
    }

    [HarmonyPatch]
    private static class StackContext
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            return typeof(Inventory).GetMethods(AccessTools.all)
                .Where(m => (m.Name == nameof(Inventory.AddItem) || m.Name == nameof(Inventory.CanAddItem)) &&
                            m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData));
        }

        /// <summary>
        /// Runs early so that every other patch on AddItem or CanAddItem already sees incoming.
        /// </summary>
        [HarmonyPriority(1000)]
        private static void Prefix(Inventory __instance, ItemDrop.ItemData __0, System.Reflection.MethodBase __originalMethod, out ItemDrop.ItemData __state)
        {
            __state = incoming;
            incoming = __0;
            // Crafted output that is not in the inventory yet gets the new-stack stamp before the
            // lookup. CanAddItem only tests, so it stamps a clone and leaves the real item
            // unchanged.
            if (Crafting.crafting && __0 != null && !__instance.ContainsItem(__0))
            {
                if (__originalMethod.Name == nameof(Inventory.CanAddItem))
                    incoming = __0.Clone();
                Crafting.StampNewStack(incoming);
            }
        }

        /// <summary>
        /// A finalizer so incoming is restored even when the original method throws.
        /// </summary>
        private static void Finalizer(ItemDrop.ItemData __state)
        {
            incoming = __state;
        }
    }
    
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackItem))]
    private static class MatchMetadata
    {
        /// <summary>
        /// Runs last so the data check has the final word over other patches.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Inventory __instance, ref ItemDrop.ItemData __result)
        {
            if (incoming == null) return;
            if (__result is not null && SameData(__result, incoming)) return;
            __result = null;
            foreach (var it in items(__instance))
            {
                if (it is null || !AccessibleStack(__instance, it)
                    || it.m_shared.m_name != incoming.m_shared.m_name
                    || it.m_quality != incoming.m_quality
                    || it.m_stack >= it.m_shared.m_maxStackSize) continue;
                // Only loose items may merge across world levels.
                if (!Loose(it) && it.m_worldLevel != incoming.m_worldLevel) continue;
                if (SameData(it, incoming)) { __result = it; return; }
            }
        }
    }
    
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackSpace))]
    private static class MetadataSpace
    {
        /// <summary>
        /// Overwrites the result outright; with an incoming item, only stacks holding the same data
        /// count as free space.
        /// </summary>
        [HarmonyPriority(-100)]
        private static void Postfix(Inventory __instance, ref int __result)
        {
            if (incoming == null) return;
            int space = 0;
            foreach (var it in items(__instance))
            {
                if (it is null || !AccessibleSpace(__instance, it)
                    || it.m_shared.m_name != incoming.m_shared.m_name
                    || it.m_quality != incoming.m_quality) continue;
                if (!Loose(it) && it.m_worldLevel != incoming.m_worldLevel) continue;
                if (!SameData(it, incoming)) continue;
                space += Math.Max(0, it.m_shared.m_maxStackSize - it.m_stack);
            }

            __result = space;
        }
    }

    
    private static bool AccessibleStack(Inventory inv, ItemDrop.ItemData it)
    {
        return !Gear.EquipRows.Owns(inv)
               || !Gear.EquipRows.InRows(inv, it);
    }

    /// <summary>
    /// Wallet and key slots inside equipment rows still accept more of the same item, though other
    /// row slots do not.
    /// </summary>
    private static bool AccessibleSpace(Inventory inv, ItemDrop.ItemData it)
    {
        if (AccessibleStack(inv, it)) return true;
        var slot = Gear.EquipRows.SlotAt(inv, it.m_gridPos);
        return slot is { } kind && (Gear.State.IsWallet(kind) || Gear.State.IsKey(kind));
    }

    
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.IsSameType))]
    private static class ItemData_IsSameType
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ItemDrop.ItemData __instance, ItemDrop.ItemData other, ref bool __result)
        {
            if (other is null || __instance.m_shared is null || other.m_shared is null) return;
            // Loose items of the same name and quality count as the same type despite differing
            // world level, though they must still hold the same data.
            if (!__result && __instance.m_shared.m_name == other.m_shared.m_name
                && __instance.m_quality == other.m_quality && Loose(__instance))
                __result = true;
            if (__result && !SameData(__instance, other)) __result = false;
        }
    }
}
