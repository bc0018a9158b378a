/*
 * Gives listed skeleton and charred creatures a trait, found by exact prefab name when a
 * non-player Character wakes. The Awake postfix also resets any immune, ignored or resisted spirit
 * modifier to Normal on every non-player. It turns a listed creature's poison immunity into the
 * trait's modifier and records the trait against that living Character, so BuildUp can scale an
 * ailment's build-up by kind; unlisted creatures get 1.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // What a specific creature is made of, where the game says nothing. Skeletons and
    // the charred take poison normally; no creature is immune to spirit.
    [HarmonyPatch]
    public static class CreatureAilmentTraits
    {
        public sealed class Trait
        {
            public HitData.DamageModifier? Poison;                                     // what a poison hit counts as
            /// <summary>
            /// One multiplier per AilmentGauges.Kind, indexed by its int value, all starting at 1.
            /// </summary>
            public readonly float[] BuildUp = new float[] { 1f, 1f, 1f, 1f, 1f };
        }

        private static Trait UndeadBones()
        {
            // A body of bones: poison counts normally, and bleeding builds at half
            Trait t = new Trait { Poison = HitData.DamageModifier.Normal };
            t.BuildUp[(int)AilmentGauges.Kind.Bleed] = 0.5f;
            return t;
        }
        /// <summary>
        /// Every name shares the same Trait instance; a repeated name just overwrites its own
        /// entry.
        /// </summary>
        private static Dictionary<string, Trait> Build(Trait t, params string[] names)
        {
            Dictionary<string, Trait> table = new Dictionary<string, Trait>();
            foreach (string n in names)
            {
                table[n] = t;
            }
            return table;
        }

        private static readonly Dictionary<string, Trait> table = Build(UndeadBones(),
            "Skeleton", "Skeleton_NoArcher", "Skeleton_Poison", "Skeleton_Hildir",
            "Skeleton_Hildir_nochest", "Skeleton_aspect", "Skeleton_Meadows",
            "Skeleton_Meadows_noarcher", "Skeleton_Swamps", "Skeleton_Swamps_noarcher",
            "Skeleton_Mountains", "Skeleton_Mountains_noarcher", "Skeleton_DeepNorth",
            "Charred_Melee", "Charred_Archer", "Charred_Mage", "Charred_Twitcher",
            "Charred_Twitcher_Summoned", "Charred_Melee_Dyrnwyn", "Charred_Melee_Fader",
            "Charred_Archer_Fader");

        public static Trait For(string prefab)
        {
            return prefab != null && table.TryGetValue(prefab, out Trait t) ? t : null;
        }

        /// <summary>
        /// 1 for null or for any creature without a recorded trait.
        /// </summary>
        public static float BuildUp(Character c, AilmentGauges.Kind kind)
        {
            return c != null && live.TryGetValue(c, out Trait t) ? t.BuildUp[(int)kind] : 1f;
        }

        // Immune, ignored, or a resist by the game's own rule.
        public static bool SpiritResisted(HitData.DamageModifier m)
        {
            return m == HitData.DamageModifier.Immune || m == HitData.DamageModifier.Ignore || VanillaResists.IsResist(m);
        }

        /// <summary>
        /// Weak keys, so a destroyed creature's entry can be collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, Trait> live = new ConditionalWeakTable<Character, Trait>();

        [HarmonyPatch(typeof(Character), "Awake")]
        private static class Apply
        {
            // Every creature but a player: a spirit resist is cleared, and a listed creature's
            // poison immunity becomes its trait's and its trait is remembered.
            private static void Postfix(Character __instance)
            {
                if (__instance == null || __instance.IsPlayer())
                {
                    return;
                }
                if (SpiritResisted(__instance.m_damageModifiers.m_spirit))
                {
                    __instance.m_damageModifiers.m_spirit = HitData.DamageModifier.Normal;
                }
                Trait t = For(Utils.GetPrefabName(__instance.gameObject));
                if (t == null)
                {
                    return;
                }
                // Only poison immunity is replaced; resistant or weak poison modifiers stay.
                if (t.Poison.HasValue && __instance.m_damageModifiers.m_poison == HitData.DamageModifier.Immune)
                {
                    __instance.m_damageModifiers.m_poison = t.Poison.Value;
                }
                // Remove first, because ConditionalWeakTable.Add throws on a key that is already
                // present.
                live.Remove(__instance);
                live.Add(__instance, t);
            }
        }
    }
}
