using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    // Item quantity from the killer's stats adds extra copies of dropped stacks. The bonus is worked out
    // on the owner of the dying character, kept on the ragdoll's ZDO for loot that spawns later, and
    // applied to what Epic Loot spawns when that plugin is installed.
    public static class ItemQuantity
    {
        /// <summary>
        /// Written on the ragdoll's ZDO at Setup by its owner and read back in SpawnLoot, because
        /// loot from a ragdoll spawns after the dying character's own drop call has ended.
        /// </summary>
        private const string RagdollBonus = "pt.killquantity"; // owner ZDO float
        /// <summary>
        /// One value per thread. The patches below set it for the length of one drop call, and the
        /// Epic Loot postfix reads it.
        /// </summary>
        [ThreadStatic]
        private static float epicBonus;

        // floor(amount * bonus) extra for sure, plus one more when the roll falls under the remainder.
        // The result is capped so the stack never passes int.MaxValue.
        public static int Extra(int amount, float bonus, float roll)
        {
            // Nothing is added for a non-positive amount or bonus, or for NaN or infinity. The
            // product is taken in double so that a large amount times the bonus cannot overflow.
            if (amount <= 0 || bonus <= 0f || float.IsNaN(bonus) || float.IsInfinity(bonus)) return 0;
            // Example: amount 7, bonus 0.3 gives exact 2.1. That is 2 extra for sure, plus 1 more
            // when roll < 0.1.
            double exact = amount * (double)bonus;
            double floor = Math.Floor(exact);
            // Cap: amount plus the result stays at or below int.MaxValue.
            return (int)Math.Min((double)(int.MaxValue - amount), floor + (roll < exact - floor ? 1 : 0));
        }

        internal static float Bonus(CharacterDrop drops)
        {
            var character = drops?.m_character;
            // Only the owner of a non-player character works the bonus out, so each death is
            // counted once on the peer that owns it. Players get 0.
            if (character == null || character.IsPlayer() || character.m_nview == null || !character.m_nview.IsValid() || !character.m_nview.IsOwner()) return 0f;
            var killer = KillCredit.OfKill(character);
            if (killer == null) return 0f;
            // A negative stat is clamped to 0, so the bonus never removes drops.
            return Mathf.Max(0f, ElementalBonuses.Read(killer, Stat.ItemQuantityPct));
        }

        // The ragdoll carries the bonus on its ZDO to its own later SpawnLoot.
        [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Setup))]
        private static class RagdollSetup
        {
            private static void Postfix(Ragdoll __instance, CharacterDrop characterDrop)
            {
                var view = __instance?.m_nview;
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                // Written even when the bonus is 0, so a later SpawnLoot reads a value set for
                // this ragdoll.
                view.GetZDO().Set(RagdollBonus, ItemQuantity.Bonus(characterDrop));
            }
        }

        // The bonus is set for the duration of the drop call and the previous one restored afterwards,
        // also when the call throws.
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath))]
        private static class InstantContext
        {
            /// <summary>
            /// Priority.First runs this before other prefixes, so the bonus is already set when
            /// other patches on this call run.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(CharacterDrop __instance, out float __state)
            {
                __state = epicBonus;
                // When drops are disabled the bonus is 0, so Epic Loot spawns during this call get
                // no extras.
                epicBonus = __instance != null && __instance.m_dropsEnabled ? Bonus(__instance) : 0f;
            }

            private static Exception Finalizer(Exception __exception, float __state)
            {
                // Restoring the saved value rather than writing 0 keeps any enclosing drop call's
                // bonus intact when these calls nest.
                epicBonus = __state;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.SpawnLoot))]
        private static class RagdollContext
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Ragdoll __instance, out float __state)
            {
                __state = epicBonus;
                var view = __instance?.m_nview;
                // Only the owner reads the stored bonus; other peers use 0.
                epicBonus = view != null && view.IsValid() && view.IsOwner() ? view.GetZDO().GetFloat(RagdollBonus, 0f) : 0f;
            }

            private static Exception Finalizer(Exception __exception, float __state)
            {
                epicBonus = __state;
                return __exception;
            }
        }

        // Epic Loot is optional, so its roller is resolved by name; only the overloads that return the
        // spawned objects are patched. Each returned stack gets its extras as separate drops.
        [HarmonyPatch]
        private static class EpicSpawn
        {
            private static Type Roller => AccessTools.TypeByName("EpicLoot.LootRoller");

            /// <summary>
            /// When Epic Loot is not loaded, Prepare returns false and Harmony skips the patch, so
            /// TargetMethods is never called with a null type.
            /// </summary>
            private static bool Prepare() => Roller != null;

            private static IEnumerable<MethodBase> TargetMethods() =>
                Roller.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Where(m => m.Name == "RollLootTableAndSpawnObjects" &&
                                m.ReturnType == typeof(List<GameObject>));

            /// <summary>
            /// Priority.Last runs this after other postfixes, so it sees the final list.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(List<GameObject> __result)
            {
                if (epicBonus <= 0f || __result == null) return;
                // The count is taken once before the loop, so extras added to the list are never
                // given extras of their own.
                int count = __result.Count;
                for (int i = 0; i < count; i++)
                {
                    var drop = __result[i];
                    var item = drop != null ? drop.GetComponent<ItemDrop>()?.m_itemData : null;
                    if (item?.m_shared == null || item.m_dropPrefab == null) continue;
                    int extra = Extra(item.m_stack, epicBonus, UnityEngine.Random.value);
                    while (extra > 0)
                    {
                        // Extras are split into full stacks. A max stack size of 0 or less is
                        // treated as 1, so the loop always ends.
                        int stack = Math.Min(extra, Math.Max(1, item.m_shared.m_maxStackSize));
                        var spawned = ItemDrop.DropItem(item.Clone(), stack, drop.transform.position,
                            drop.transform.rotation);
                        if (spawned != null) __result.Add(spawned.gameObject);
                        extra -= stack;
                    }
                }
            }
        }
    }
}
