/*
 * Grows coin counts by the player's coin quantity bonus. The Harmony postfix rewrites coin counts
 * in a creature's generated drop list, using the bonus of the player KillCredit names. Grow does
 * the same for lists of item instances and splits any overflow into extra stacks. Both use Grown,
 * which adds ItemQuantity.Extra for the count, the bonus and a random roll.
 */
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gear;
using UnityEngine;

namespace PassiveTree.Loot
{
    /// <summary>
    /// Grows coin drops by the collecting player's coin quantity bonus, the same way
    /// ItemQuantity grows other yields.
    /// </summary>
    public static class GoldFound
    {
        /// <summary>The coin prefab name.</summary>
        public const string Coins = "Coins";

        /// <summary>Is `prefab` a coin entry of a generated drop list?</summary>
        public static bool Is(GameObject prefab) => prefab != null && prefab.name == Coins;

        /// <summary>
        /// An item counts as coins through its drop prefab's name.
        /// </summary>
        public static bool Is(ItemDrop.ItemData it) => it != null && Is(it.m_dropPrefab);

        /// <summary>The player's coin quantity bonus, never below 0.</summary>
        public static float Bonus(Player p)
            => p == null ? 0 : Mathf.Max(0, ElementalBonuses.Read(p, Stat.QuantityPct, Subject.GoldCoins));

        /// <summary>The grown coin count: ItemQuantity's roll.</summary>
        public static int Grown(int n, float bonus, float roll)
            => n + ItemQuantity.Extra(n, bonus, roll);

        /// <summary>Grow each coin stack in place, clamped to its max stack size, and append the remainder as cloned stacks so no coins are lost.</summary>
        public static void Grow(List<ItemDrop.ItemData> items, float bonus, System.Random rng)
        {
            // A bonus of zero or less leaves the list unchanged.
            if (items == null || bonus <= 0) return;
            // imax is fixed before the loop, so clones appended below are never grown again.
            for (int i = 0, imax = items.Count; i < imax; i++)
            {
                var it = items[i];
                if (!Is(it)) continue;
                int n = Grown(it.m_stack, bonus, (float)rng.NextDouble());
                // The cap is at least 1, so the splitting loop always ends even with a max stack
                // size of 0.
                int cap = Mathf.Max(1, it.m_shared.m_maxStackSize);
                it.m_stack = Mathf.Min(n, cap);
                // Example: 250 grown coins with a cap of 100 leave this stack at 100 and add
                // clones of 100 and 50.
                n -= it.m_stack;
                while (n > 0)
                {
                    var clone = it.Clone();
                    clone.m_stack = Mathf.Min(n, cap);
                    n -= clone.m_stack;
                    items.Add(clone);
                }
            }
        }

        /// <summary>The in-world path: coin entries of a creature's generated drop list grow by the killer's bonus.</summary>
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        private static class CreatureDrop
        {
            private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                if (__result == null || __result.Count == 0 ||
                    !__result.Exists(kv => Is(kv.Key))) return;
                var killed = __instance != null ? __instance.m_character : null;
                // Drops from a player character are left alone.
                if (killed == null || killed.IsPlayer()) return;
                // The player credited with the kill.
                float bonus = Bonus(KillCredit.OfKill(killed));
                // Bonus returns 0 for a null player, so drops with no credited player stop here.
                if (bonus <= 0) return;
                for (int i = 0; i < __result.Count; i++)
                    if (Is(__result[i].Key))
                        __result[i] = new KeyValuePair<GameObject, int>(__result[i].Key, Grown(__result[i].Value, bonus, Random.value));
            }
        }
    }
}
