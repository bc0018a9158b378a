using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gear;

// The Magic mod's two extra cells: whether an item fits the tome or the
// earring cell is asked of the mod's own MagicSlot class rather than imitated.
internal static class MagicSlots
{
    public const string Guid = "modauthor.MagicPlugin";
    static MethodInfo isTome, isEarring;
    static bool found, settled;

    // The contract's tests reach the answer with the class removed.
    internal static Func<ItemDrop.ItemData, bool> FakeTome, FakeEarring;

    // Asked late and kept: a missing mod is asked again until the world exists.
    static void Probe()
    {
        // Once found or settled, the reflection lookup is never repeated; the cached MethodInfos
        // stand for the whole session.
        if (found || settled) return;
        // A plugin entry without a live Instance counts as not loaded yet, so the probe runs again
        // on a later call.
        if (Chainloader.PluginInfos.TryGetValue(Guid, out var info) && info?.Instance != null)
        {
            var type = info.Instance.GetType().Assembly.GetType("MagicPlugin.Functions.MagicSlot");
            isTome = type != null ? AccessTools.Method(type, "IsTomeItem") : null;
            isEarring = type != null ? AccessTools.Method(type, "IsEarringItem") : null;
            // Either method alone is enough to count the mod as found; each cell still checks its
            // own method.
            found = isTome != null || isEarring != null;
            Module.Log(found ? "MagicPlugin found: tome and earring cells are on" : "MagicPlugin is loaded but MagicSlot.IsTomeItem/IsEarringItem are missing: no tome or earring cells");
            // A loaded mod settles the answer at once, even when its methods are missing, so the
            // log line is written only once.
            settled = true;
        }
        else if (Player.m_localPlayer != null) settled = true; // no mod: stop asking
    }

    /// <summary>
    /// A test hook switches the cell on without probing, so tests need no MagicPlugin assembly.
    /// </summary>
    public static bool HasTome { get { if (FakeTome != null) return true; Probe(); return isTome != null; } }
    public static bool HasEarring { get { if (FakeEarring != null) return true; Probe(); return isEarring != null; } }

    public static bool IsCell(Slot slot) => slot == Slot.Tome || slot == Slot.Earring;
    /// <summary>
    /// Any slot other than the two magic cells answers false.
    /// </summary>
    public static bool Has(Slot slot) => slot == Slot.Tome ? HasTome : slot == Slot.Earring && HasEarring;

    /// <summary>
    /// An item with no shared data never fits. The hook, when set, replaces the mod's rule
    /// completely.
    /// </summary>
    public static bool IsTome(ItemDrop.ItemData item) =>
        item?.m_shared != null && (FakeTome != null ? FakeTome(item) : HasTome && Ask(isTome, item));

    public static bool IsEarring(ItemDrop.ItemData item) =>
        item?.m_shared != null && (FakeEarring != null ? FakeEarring(item) : HasEarring && Ask(isEarring, item));

    static bool Ask(MethodInfo rule, ItemDrop.ItemData item)
    {
        if (rule == null) return false;
        // Any exception thrown by the foreign rule, or a non-bool result, counts as "does not fit"
        // instead of spreading into inventory code.
        try { return (bool)rule.Invoke(null, new object[] { item }); }
        catch { return false; }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentEitrRegenModifier))]
    static class Regen
    {
        // We own the tome and earring cells, so their eitr regeneration is
        // added here for items in them that are not equipped the vanilla way.
        static void Postfix(Player __instance, ref float __result)
        {
            // Only the local player's own inventory, while the cells own it, gets the extra
            // regeneration.
            if (!Module.On || __instance != Player.m_localPlayer || !Cells.Owns(__instance.GetInventory())) return;
            foreach (Slot slot in new[] { Slot.Tome, Slot.Earring })
            {
                ItemDrop.ItemData item = Cells.At(__instance, slot);
                // Equipped items are skipped because the game already counts them, and pending or
                // rejected items add nothing, so no item counts twice.
                if (item != null && !item.m_equipped && State.Accepts(slot, item) && !State.Pending.Contains(item))
                    __result += item.m_shared.m_eitrRegenModifier;
            }
        }
    }
}

// The item prefab a visual hash names can be gone (a mod removed or renamed it
// since the layout was saved); then nothing is attached instead of
// VisEquipment failing on the missing prefab.
internal static class MissingAttach
{
    /// <summary>
    /// Counts every skipped attach, including empty-name hashes that are never logged.
    /// </summary>
    internal static int Skipped;
    static readonly System.Collections.Generic.HashSet<int> told = new System.Collections.Generic.HashSet<int>();
    /// <summary>
    /// The hash of the empty prefab name. An empty trinket cell passes this value, and no prefab
    /// lookup is made for it.
    /// </summary>
    internal static readonly int EmptyHash = "".GetStableHashCode();

    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachItem))]
    static class Item
    {
        // Nothing is attached, so the caller sees no object.
        [HarmonyPriority(Priority.High)]
        static bool Prefix(VisEquipment __instance, int itemHash, ref GameObject __result)
        {
            // Returning false skips the original method and hands back a null GameObject.
            if (!Missing(itemHash, __instance)) return true;
            __result = null;
            return false;
        }
    }

    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachArmor))]
    static class Armor
    {
        [HarmonyPriority(Priority.High)]
        static bool Prefix(VisEquipment __instance, int itemHash, ref System.Collections.Generic.List<GameObject> __result)
        {
            if (!Missing(itemHash, __instance)) return true;
            // The armor caller receives a null list, not an empty one.
            __result = null;
            return false;
        }
    }

    static bool Missing(int hash, Component where)
    {
        // A zero hash means nothing to attach, and before ObjectDB exists nothing can be checked,
        // so both cases go to the original method.
        if (hash == 0 || !ObjectDB.instance) return false;
        if (hash != EmptyHash && ObjectDB.instance.GetItemPrefab(hash)) return false;
        Skipped++;
        // Each missing hash is logged only the first time it is seen; later skips only raise the
        // counter.
        if (hash != EmptyHash && told.Add(hash))
            Module.Log("No item prefab for visual hash " + hash + " on " + (where ? where.name : "?") + ": nothing attached (told once).");
        return true;
    }
}
