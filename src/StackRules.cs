/*
 * Makes inventory stacking depend on each item's custom data. Two stacks of the same name and
 * quality merge only when their data matches, ignoring bookkeeping keys. Loose items (stackable,
 * single quality, not equipable) also ignore world level. StackContext stores the item an AddItem
 * or CanAddItem call is placing in a static field, and a finalizer restores the previous value so
 * nested calls unwind. The FindFreeStackItem and FindFreeStackSpace postfixes read that field,
 * returning or counting only stacks whose data matches. A Changed prefix settles and strips every
 * item, and IsSameType applies the same data test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;


namespace PassiveTree;


public static partial class StackRules
{
    /// <summary>
    /// Counts items that lost at least one of the two stripped keys; it is only ever incremented
    /// here.
    /// </summary>
    internal static int Stripped;

    // The item an AddItem / CanAddItem call is placing, so the searches for a
    // free stack know what they have to match.
    private static ItemDrop.ItemData incoming;

    /// <summary>
    /// Reflected accessor to Inventory's private item list, which every patch below walks directly
    /// instead of going through the game's own searches.
    /// </summary>
    static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> items =
        AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");

    /// <summary>
    /// Only loose items may merge across world levels. They stack past one, have a single quality
    /// level and cannot be equipped.
    /// </summary>
    public static bool Loose(ItemDrop.ItemData it) =>
        it != null && it.m_shared is { } shared && shared.m_maxStackSize > 1 &&
        shared.m_maxQuality <= 1 && !it.IsEquipable();

    // The looser test: anything that stacks at all, whatever its quality.
    public static bool Stackable(ItemDrop.ItemData it) =>
        it?.m_shared is { m_maxStackSize: > 1 };

    // Keys that any member of a stack may carry, so not data that makes two
    // candidates differ.
    public static bool Bookkeeping(string key) =>
        key == "pt.born" || key == "pt.bonus" || key == "selnotix.equipment.v1.cell" || key == "pt.fish.caught" ||
        key == "pt.brewKind" || (key != null && key.StartsWith("pt.work.", StringComparison.Ordinal));

    // Clears any 'pt.born' / 'pt.bonus' a stackable item has picked up, so it
    // keeps merging with its own kind. Unidentified and born-corrupted items
    // keep theirs.
    public static bool Strip(ItemDrop.ItemData it)
    {
        // Non-stacking items and items with no data return false at once, so the caller sees no
        // change.
        if (!Stackable(it) || it.m_customData == null || it.m_customData.Count == 0)
            return false;
        if (Identify.Unidentified(it) || ItemCorruption.BornCorrupted(it))
            return false;
        // Both removes always run, so each key is cleared even when the other was present, and the
        // item is counted once.
        bool born = it.m_customData.Remove("pt.born");
        bool bonus = it.m_customData.Remove("pt.bonus");
        if (born || bonus)
            Stripped++;
        return born || bonus;
    }


    // Whether two items carry the same data, ignoring bookkeeping keys.
    public static bool SameData(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        // A null matches only another null.
        if (a == null || b == null)
            return a == b;
        // Differing variants never match, and that is decided before either item is settled.
        if (a.m_variant != b.m_variant)
            return false;
        // Both items are settled before their data is read, so the comparison sees the same
        // computed entries the Changed prefix writes.
        Implicits.Settle(a);
        Implicits.Settle(b);
        ItemCorruption.Settle(a);
        ItemCorruption.Settle(b);
        var da = a.m_customData;
        var db = b.m_customData;
        // The first pass requires every non-bookkeeping key of a to exist in b with an equal
        // value, and the second catches keys only b has. Example: a {pt.born:1, x:2} and b
        // {x:2.000001} give true, because pt.born is ignored and x is within tolerance.
        if (da != null)
            foreach (var kv in da)
                if (!Bookkeeping(kv.Key))
                {
                    if (db == null || !db.TryGetValue(kv.Key, out var other) || !SameValue(other, kv.Value))
                        return false;
                }
        if (db != null)
            foreach (var kv in db)
                if (!Bookkeeping(kv.Key))
                    if (da == null || !da.ContainsKey(kv.Key))
                        return false;
        return true;
    }


    // Equal bit for bit, or as numbers within 0.001%.
    private static bool SameValue(string a, string b)
    {
        // Identical strings, including two nulls, match without parsing.
        if (a == b)
            return true;
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        const System.Globalization.NumberStyles style = System.Globalization.NumberStyles.Float;
        // The tolerance is 1e-5 times the larger magnitude, with a floor of 1, so values near zero
        // get an absolute 1e-5. Example: 1000 and 1000.005 differ by 0.005, under the allowed
        // 0.01, so they match. 0.1 and 0.10002 differ by 2e-5, over 1e-5, so they do not.
        return float.TryParse(a, style, invariant, out float x) &&
               float.TryParse(b, style, invariant, out float y) &&
               Math.Abs(x - y) <= 1e-5f * Math.Max(1f, Math.Max(Math.Abs(x), Math.Abs(y)));
    }


    // A stack some other system owns while it is open.
    private static bool AccessibleStack(Inventory inv, ItemDrop.ItemData it) =>
        !Gear.EquipRows.Owns(inv) || !Gear.EquipRows.InRows(inv, it);

    /// <summary>
    /// A stack in equipment rows still offers room when its slot is a wallet or key slot. Space
    /// therefore counts those stacks, while the item search, which uses AccessibleStack, never
    /// returns them.
    /// </summary>
    private static bool AccessibleSpace(Inventory inv, ItemDrop.ItemData it)
    {
        if (AccessibleStack(inv, it))
            return true;
        var slot = Gear.EquipRows.SlotAt(inv, it.m_gridPos);
        return slot is Gear.Slot s && (Gear.State.IsWallet(s) || Gear.State.IsKey(s));
    }

    // 1. A 'Changed' prefix so a plain stack keeps merging.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
    static class Inventory_Changed_Strip
    {
        /// <summary>
        /// Runs on every inventory change, so each item is normalised before the original Changed
        /// runs.
        /// </summary>
        static void Prefix(Inventory __instance)
        {
            var list = items(__instance);
            if (list == null)
                return;
            for (int i = 0; i < list.Count; i++)
            {
                var it = list[i];
                // The computed parts are set BEFORE the strip, so that what they
                // contributed is part of the data a stack is judged on.
                Implicits.Settle(it);
                Strip(it);
            }
        }
    }


    // 2. FindFreeStackItem: relax the world-level test for loose stacks only;
    //    equippables and leveled craftables behave exactly as before.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackItem))]
    static class Inventory_FindFreeStackItem
    {
        /// <summary>
        /// For a loose item, copies the world level of the first same-named stack with room into
        /// the parameter, so the vanilla comparison accepts it. Other items leave worldLevel
        /// untouched.
        /// </summary>
        static void Prefix(Inventory __instance, string name, int quality, ref float worldLevel)
        {
            foreach (var it in items(__instance))
                if (it != null && it.m_shared.m_name == name && it.m_quality == quality &&
                    it.m_stack < it.m_shared.m_maxStackSize && Loose(it))
                {
                    worldLevel = it.m_worldLevel;   // the vanilla loop then matches
                    return;
                }
        }
    }


    // 3. FindFreeStackSpace: count loose items' free room regardless of
    //    worldLevel.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackSpace))]
    static class Inventory_FindFreeStackSpace
    {
        /// <summary>
        /// Counts free room without world level, but only when every same-named item is loose; one
        /// non-loose item returns early and keeps the vanilla count. The result can only grow.
        /// Example: loose stacks of 20 and 45 with a maximum of 50 give 30 + 5 = 35, which replaces
        /// a smaller vanilla answer.
        /// </summary>
        static void Postfix(Inventory __instance, string name, ref int __result)
        {
            int space = 0;
            bool anyLoose = false;
            foreach (var it in items(__instance))
                if (it != null && it.m_shared.m_name == name)
                {
                    if (!Loose(it))
                        return;                 // keep the vanilla answer
                    anyLoose = true;
                    if (it.m_stack < it.m_shared.m_maxStackSize)
                        space += it.m_shared.m_maxStackSize - it.m_stack;
                }
            if (anyLoose && space > __result)
                __result = space;
        }
    }


    // Remembers the item being added (or probed) for the searches below. While
    // crafting, a new item is stamped first; a probe stamps a copy only.
    [HarmonyPatch]
    static partial class StackContext
    {
        /// <summary>
        /// Targets every AddItem and CanAddItem overload whose first parameter is an ItemData, so
        /// __0 is always the item being placed.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods() =>
            typeof(Inventory).GetMethods(AccessTools.all).Where(m =>
                (m.Name == "AddItem" || m.Name == "CanAddItem") &&
                m.GetParameters().Length != 0 &&
                m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData));

        /// <summary>
        /// A priority above Priority.First, so this prefix runs before others on these methods and
        /// they already see incoming.
        /// </summary>
        [HarmonyPriority(1000)]
        static void Prefix(Inventory __instance, ItemDrop.ItemData __0, MethodBase __originalMethod, out ItemDrop.ItemData __state)
        {
            // The previous value is saved in __state for the finalizer, so a nested AddItem
            // unwinds back to the outer item.
            __state = incoming;
            incoming = __0;
            // While crafting, only an item not yet in this inventory is stamped. CanAddItem stamps
            // a clone, so a probe leaves the real item unchanged.
            if (Crafting.crafting && __0 != null && !__instance.ContainsItem(__0))
            {
                if (__originalMethod.Name == "CanAddItem")
                    incoming = __0.Clone();
                Crafting.StampNewStack(incoming);
            }
        }

        /// <summary>
        /// The finalizer runs even when the original throws, so incoming is restored to the
        /// previous item after every call.
        /// </summary>
        static void Finalizer(ItemDrop.ItemData __state) => incoming = __state;
    }


    // The free stack handed back must carry the same data as the incoming
    // item; otherwise the first accessible one that does is taken, or none.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackItem))]
    static class MatchMetadata
    {
        /// <summary>
        /// Last priority, so it judges the final answer after every other postfix, including the
        /// world-level relaxation.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Inventory __instance, ref ItemDrop.ItemData __result)
        {
            // Outside an AddItem or CanAddItem call there is nothing to match, and the earlier
            // result stands.
            if (incoming == null)
                return;
            if (__result != null && AccessibleStack(__instance, __result) && SameData(__result, incoming))
                return;
            __result = null;
            // The fallback search needs the same name and quality, room left, an accessible stack,
            // an equal world level unless the item is loose, and matching data. The first such
            // stack in list order wins; otherwise null sends the item to a new slot.
            foreach (var it in items(__instance))
                if (it != null && AccessibleStack(__instance, it) &&
                    it.m_shared.m_name == incoming.m_shared.m_name &&
                    it.m_quality == incoming.m_quality &&
                    it.m_stack < it.m_shared.m_maxStackSize &&
                    (Loose(it) || it.m_worldLevel == incoming.m_worldLevel) &&
                    SameData(it, incoming))
                {
                    __result = it;
                    return;
                }
        }
    }


    // Room for the incoming item counts only stacks that carry its data.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackSpace))]
    static class MetadataSpace
    {
        /// <summary>
        /// Priority -100 makes this postfix run after the default-priority postfix above, so while
        /// an item is being placed this count replaces that one.
        /// </summary>
        [HarmonyPriority(-100)]
        static void Postfix(Inventory __instance, ref int __result)
        {
            if (incoming == null)
                return;
            int space = 0;
            // Full stacks add zero through Math.Max. Unlike the item search, wallet and key slots
            // in equipment rows count as room.
            foreach (var it in items(__instance))
                if (it != null && AccessibleSpace(__instance, it) &&
                    it.m_shared.m_name == incoming.m_shared.m_name &&
                    it.m_quality == incoming.m_quality &&
                    (Loose(it) || it.m_worldLevel == incoming.m_worldLevel) &&
                    SameData(it, incoming))
                    space += Math.Max(0, it.m_shared.m_maxStackSize - it.m_stack);
            // Overwrites without condition, so only matching stacks decide the answer, even when
            // it is smaller than vanilla's.
            __result = space;
        }
    }


    // 4. ItemData.IsSameType: loose copies of the same name and quality count
    //    as the same type, and anything whose data differs does not.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.IsSameType))]
    static class ItemData_IsSameType
    {
        /// <summary>
        /// Last priority, so the data test has the final say after any other postfix.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ItemDrop.ItemData __instance, ItemDrop.ItemData other, ref bool __result)
        {
            if (other == null || __instance.m_shared == null || other.m_shared == null)
                return;
            // Example: two loose copies that differ only in world level are set true here, and
            // SameData then decides.
            if (!__result && __instance.m_shared.m_name == other.m_shared.m_name &&
                __instance.m_quality == other.m_quality && Loose(__instance))
                __result = true;        // loose copies of differing world level stack
            // A true answer is withdrawn whenever the data differs, even for items vanilla already
            // called the same type.
            if (__result && !StackRules.SameData(__instance, other))
                __result = false;
        }
    }
}
