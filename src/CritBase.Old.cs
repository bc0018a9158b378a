/*
 * Base crit chance by weapon class: spells get 5% whatever the weapon kind, knives 15%, polearms
 * 10% and everything else 5%.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Базовый шанс крита по классу оружия.
    public static class CritBase
    {
        public const float Spell = 0.05f;

        public static float Of(WeaponProfile p)
        {
            // The combat category is checked before the kind, so the spell rate wins for any kind.
            if (p.Combat == CombatCategory.Spell)
            {
                return Spell;
            }
            return Of(p.Kind);
        }

        public static float Of(WeaponKind kind)
        {
            switch (kind)
            {
                case WeaponKind.Knives:
                    return 0.15f;
                case WeaponKind.Polearms:
                    return 0.1f;
                // The magic kinds and the default all share the spell rate.
                case WeaponKind.ElementalMagic:
                case WeaponKind.BloodMagic:
                case WeaponKind.Scepters:
                    return Spell;
                default:
                    return Spell;
            }
        }
    }
}
