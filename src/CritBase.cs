/*
 * Gives each weapon a starting crit chance and adds its crit, chain-cast and immobilize chances to
 * the stock item tooltip. For a profile, CritBase.Of checks spells first, then a custom weapon's
 * explicit base, then the per-kind table. CritTooltip is a Harmony postfix on GetTooltip that
 * appends lines to the returned text, and does nothing while the custom tooltip is in use.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>The crit-chance a weapon starts from before crit skill and the tree's crit bonuses.
    /// Knives run high, polearms a little lower, everything else and every spell starts at the
    /// spell value.</summary>
    public static class CritBase
    {
        /// <summary>Every spell.</summary>
        public const float Spell = 0.05f;

        /// <summary>Read off the source, so a custom weapon's crit agrees with the tooltip.</summary>
        public static float Of(WeaponProfile p)
        {
            if (p.Combat == CombatCategory.Spell) return Spell;
            // A custom weapon's BaseCrit wins when set. Otherwise its SkillsFrom kind is used, and
            // a SkillsFrom whose value is zero counts as unset, so BonusesFrom is used instead.
            return p.Custom == null
                ? Of(p.Kind)
                : (p.Custom.BaseCrit ?? Of((int)p.Custom.SkillsFrom != 0 ? p.Custom.SkillsFrom : p.Custom.BonusesFrom));
        }

        /// <summary>A Valheim range, listed by kind.</summary>
        public static float Of(WeaponKind kind)
        {
            switch (kind)
            {
                case WeaponKind.Knives:       return 0.15f;
                case WeaponKind.Polearms:     return 0.10f;
                case WeaponKind.ElementalMagic:
                case WeaponKind.BloodMagic:
                // The magic kinds return the same value as the default case, so changing Spell
                // moves them together.
                case WeaponKind.Scepters:     return Spell;
                default:                      return Spell;
            }
        }
    }

    /// <summary>Adds the weapon's crit chance — base plus the player's crit skill — to its tooltip.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
                  new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    public static class CritTooltip
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            // With no item or an empty result, the tooltip is left untouched.
            if (item == null || string.IsNullOrEmpty(__result)) return;
            if (ItemTooltip.Wanted) return;   // the custom tooltip prints its own stack
            var sh = item.m_shared;
            if (sh == null || sh.m_attack == null) return;

            var t = sh.m_itemType;
            // Only weapon-type items, torches included, get the extra lines; other item types keep
            // the stock text.
            if (t != ItemDrop.ItemData.ItemType.OneHandedWeapon && t != ItemDrop.ItemData.ItemType.Bow
                && t != ItemDrop.ItemData.ItemType.TwoHandedWeapon && t != ItemDrop.ItemData.ItemType.Torch
                && t != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) return;

            // Stats may be null when there is no current progress. The clamp keeps the shown value
            // within 0–100%, and a crit of 0.153 prints as "15.3%".
            float crit = Mathf.Clamp01(CriticalHits.Weapon(
                WeaponAffixes.For(item, ProjectileMods.IsProjectileAttack(sh.m_attack)), Progress.Current?.Stats, Subjects.None));

            __result += "\n" + L.Id("ui.crit-base.crit-chance", "Crit chance")
                      + ": <color=orange>" + (crit * 100f).ToString("0.#") + "%</color>";

            // Casting procs ride the same strike, so they get their line here too.
            var chain = WeaponProcs.ChainOf(item);
            // The line also appears when chance is zero but decay is positive, in which case it
            // shows 0%.
            if (chain.primary > 0f || chain.secondary > 0f)
                __result += "\n" + string.Format(L.Id("ui.item.cast-on-hit", "Chance to cast {0} on hit"), L.Id("perk.chain-lightning.name", "Chain Lightning"))
                          + ": <color=orange>" + Mathf.RoundToInt(chain.primary * 100f) + "%</color>";

            var im = WeaponProcs.ImmobilizeOf(item);
            // Chances are rounded to whole percent, so 0.125 prints as 13% (Unity rounds halves to
            // even, 0.125×100 = 12.5 → 12 only if exact; float math usually lands just above).
            if (im.primary > 0f)
                __result += "\n" + string.Format(L.Id("ui.item.chance-on-hit", "Chance to {0} on hit"), L.Id("ui.item.immobilize", "immobilize"))
                          + ": <color=orange>" + Mathf.RoundToInt(im.primary * 100f) + "%</color>";
        }
    }
}
