/*
 * Works out how many food, arrow or potion cells an item offers. Capacity starts from an
 * EquipmentTraits component on the drop prefab, lets a registration override it, falls back to a
 * guessed quiver size for arrows, then lets saved custom data decide. LooksLikeQuiver caches its
 * verdict per prefab name, so each guess is made and logged once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Gear
{
    // A mod registers a prefab the framework cannot guess — exact, never guessed.
    public static class EquipmentApi
    {
        public const string FoodCapacityKey = "selnotix.equipment.foodCapacity";
        public const string ArrowCapacityKey = "selnotix.equipment.arrowCapacity";
        /// <summary>
        /// This is the upper bound for every count returned here, food and potions included.
        /// </summary>
        public const int GuessedArrowSlots = 3;

        /// <summary>
        /// Keys are drop prefab names with exact case, and registering a name again replaces its
        /// entry.
        /// </summary>
        static readonly Dictionary<string, int> Belts = new(StringComparer.Ordinal);
        internal static readonly Dictionary<string, Quiver> Quivers = new(StringComparer.Ordinal);
        /// <summary>
        /// Items without a drop prefab are never cached here.
        /// </summary>
        static readonly Dictionary<string, bool> guessed = new(StringComparer.Ordinal);

        internal sealed class Quiver
        {
            public int Capacity;
            public Func<Player, ItemDrop.ItemData, bool> Equip;
            public Action<Player, ItemDrop.ItemData> Unequip;
            public Func<Player, ItemDrop.ItemData, bool> IsEquipped;
        }

        public static void RegisterBelt(string prefab, int foodSlots)
        {
            if (string.IsNullOrWhiteSpace(prefab) || foodSlots < 1 || foodSlots > 3)
                throw new ArgumentException("Belt requires a prefab name and 1–3 slots.");
            Belts[prefab] = foodSlots;
        }

        public static void RegisterQuiver(string prefab, int arrowSlots,
            Func<Player, ItemDrop.ItemData, bool> equip, Action<Player, ItemDrop.ItemData> unequip,
            Func<Player, ItemDrop.ItemData, bool> isEquipped)
        {
            if (string.IsNullOrWhiteSpace(prefab) || arrowSlots < 1 || arrowSlots > 3 ||
                equip == null || unequip == null || isEquipped == null)
                throw new ArgumentException("Quiver requires 1–3 slots and all three equipment callbacks.");
            Quivers[prefab] = new Quiver { Capacity = arrowSlots, Equip = equip, Unequip = unequip, IsEquipped = isEquipped };
        }

        /// <summary>
        /// Returns an empty string when there is no item or drop prefab, so table lookups simply
        /// miss.
        /// </summary>
        internal static string Prefab(ItemDrop.ItemData item) =>
            item != null && item.m_dropPrefab ? item.m_dropPrefab.name : "";

        internal static int Capacity(ItemDrop.ItemData item, bool food)
        {
            if (item == null) return 0;
            // Recognised belts skip traits, registrations and saved data, and FoodCells is clamped
            // to 0..3.
            if (food && PassiveTree.Belts.Is(item)) return Math.Max(0, Math.Min(GuessedArrowSlots, PassiveTree.Belts.FoodCells(item)));

            var key = food ? FoodCapacityKey : ArrowCapacityKey;
            var traits = item.m_dropPrefab ? item.m_dropPrefab.GetComponent<EquipmentTraits>() : null;
            int capacity = traits ? (food ? traits.FoodSlots : traits.ArrowSlots) : 0;
            // A registration overrides the traits value: traits giving 1 and a belt registered
            // with 2 yields 2.
            if (food && EquipmentApi.Belts.TryGetValue(Prefab(item), out var belt)) capacity = belt;
            if (!food && EquipmentApi.Quivers.TryGetValue(Prefab(item), out var quiver)) capacity = quiver.Capacity;
            // The guess applies only when nothing else gave arrow slots and no saved arrow
            // capacity exists.
            if (!food && capacity == 0 && !item.m_customData.ContainsKey(key) && LooksLikeQuiver(item))
                capacity = GuessedArrowSlots;
            // Saved data under the key goes to Rules.Capacity along with the computed value.
            // Otherwise the value is clamped, so traits claiming 5 arrow slots give 3.
            return item.m_customData.TryGetValue(key, out var data)
                ? Rules.Capacity(data, capacity)
                : Math.Max(0, Math.Min(GuessedArrowSlots, capacity));
        }

        /// Another mod's quiver: an unregistered utility item, and only when a part
        /// of its name says it is a quiver. Everything else stays on the manual path.
        /// Cannot exist while GuessQuiversOn is off.
        internal static bool LooksLikeQuiver(ItemDrop.ItemData item)
        {
            // The option is checked before the cache, so switching it off stops guesses even for
            // prefabs already judged.
            if (item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility || !Module.GuessQuiversOn)
                return false;
            var prefab = Prefab(item);
            if (prefab.Length > 0 && guessed.TryGetValue(prefab, out var known)) return known;

            // Items known exactly are excluded before any name text is examined: the PoV_Quiver
            // prefix, a registration, traits, or a belt.
            var verdict = !prefab.StartsWith("PoV_Quiver", StringComparison.Ordinal) &&
                          !Belts.ContainsKey(prefab) && !Quivers.ContainsKey(prefab) &&
                          !(item.m_dropPrefab && item.m_dropPrefab.GetComponent<EquipmentTraits>()) &&
                          !PassiveTree.Belts.Is(item) &&
                          (Says(prefab) || Says(item.m_shared.m_name) || Says(Localization.instance?.Localize(item.m_shared.m_name)));
            if (prefab.Length > 0)
            {
                guessed[prefab] = verdict;
                // Because the verdict is stored first, this log appears once per prefab name.
                if (verdict)
                    Plugin.Log?.LogInfo($"[Equipment] {prefab} ({item.m_shared.m_name}) is taken for another mod's " +
                        $"quiver: the quiver cell, {GuessedArrowSlots} arrow cells. Its mod can register it exactly with " +
                        $"Selnotix.Api.Equipment.RegisterQuiver.");
            }
            return verdict;
        }

        /// <summary>
        /// The case-insensitive substring match counts "LeatherQuivers"; null or empty text never
        /// matches.
        /// </summary>
        static bool Says(string s) => !string.IsNullOrEmpty(s) && s.IndexOf("quiver", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Potion cells come only from PassiveTree.Belts, clamped to 0..3.
        /// </summary>
        internal static int PotionCapacity(ItemDrop.ItemData item) =>
            item != null ? Math.Max(0, Math.Min(GuessedArrowSlots, PassiveTree.Belts.PotionCells(item))) : 0;
    }
}
