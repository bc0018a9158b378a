/*
 * Gives listed creature prefabs ailment traits. When a non-player Character wakes, its prefab name
 * is looked up in `table`. A poison immunity is replaced with the trait's modifier, and the trait
 * is attached to that instance. BuildUp then reads the multiplier for a gauge kind, and characters
 * without a trait get 1.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class CreatureAilmentTraits
    {
        public sealed class Trait
        {
            /// <summary>
            /// Build-up multipliers indexed by AilmentGauges.Kind, all starting at 1.
            /// </summary>
            public readonly float[] BuildUp = { 1f, 1f, 1f, 1f, 1f };
            public HitData.DamageModifier? Poison;
        }

        /// <summary>
        /// Halves bleed build-up and makes poison deal normal damage.
        /// </summary>
        private static Trait UndeadBones()
        {
            var t = new Trait { Poison = HitData.DamageModifier.Normal };
            t.BuildUp[(int)AilmentGauges.Kind.Bleed] = .5f;
            return t;
        }

        /// <summary>
        /// Every name maps to the same Trait instance, so changing it changes all of them.
        /// </summary>
        private static readonly Dictionary<string, Trait> table = Build(UndeadBones(),
            "Skeleton", "Skeleton_NoArcher", "Skeleton_Poison", "Skeleton_Hildir",
            "Skeleton_Hildir_nochest", "Skeleton_aspect", "Skeleton_Meadows",
            "Skeleton_Meadows_noarcher", "Skeleton_Swamps", "Skeleton_Swamps_noarcher",
            "Skeleton_Mountains", "Skeleton_Mountains_noarcher", "Skeleton_DeepNorth",
            "Charred_Melee", "Charred_Archer", "Charred_Mage", "Charred_Twitcher",
            "Charred_Twitcher_Summoned", "Charred_Melee_Dyrnwyn",
            "Charred_Melee_Fader", "Charred_Archer_Fader");

        private static Dictionary<string, Trait> Build(Trait t, params string[] names)
        {
            var map = new Dictionary<string, Trait>();
            foreach (string n in names) map[n] = t;
            return map;
        }

        public static Trait For(string prefab)
        {
            return prefab != null && table.TryGetValue(prefab, out Trait t) ? t : null;
        }

        /// <summary>
        /// A weak table, so an entry does not keep its Character alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, Trait> live = new ConditionalWeakTable<Character, Trait>();

        public static float BuildUp(Character c, AilmentGauges.Kind kind)
        {
            return c != null && live.TryGetValue(c, out Trait t) ? t.BuildUp[(int)kind] : 1f;
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        private static class Apply
        {
            private static void Postfix(Character __instance)
            {
                if (__instance == null || __instance.IsPlayer()) return;
                Trait t = For(Utils.GetPrefabName(__instance.gameObject));
                if (t == null) return;

                // Only an Immune poison modifier is replaced; any other value stays.
                if (t.Poison.HasValue && __instance.m_damageModifiers.m_poison == HitData.DamageModifier.Immune)
                    __instance.m_damageModifiers.m_poison = t.Poison.Value;

                // Add throws on an existing key, so any earlier entry is removed first.
                live.Remove(__instance);
                live.Add(__instance, t);
            }
        }
    }
}
