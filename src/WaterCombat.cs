/*
 * Lets the local player who holds the WaterMelee stat keep and use melee weapons and shields while
 * swimming. Two transpilers add a call right after the single swimming check in
 * Humanoid.UpdateEquipment and Humanoid.EquipItem, so ShouldHideForSwimming or
 * ShouldBlockWaterEquip replaces that boolean with its own answer. A prefix on attack input
 * re-equips hidden items when the player attacks with empty hands. A prefix on Attack.Start
 * refuses ranged or item-consuming attacks. That prefix and a postfix on UpdateSwimming clear the
 * in-water animation flag while an allowed attack runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Keep this extremely narrow: the local player with the water-melee stat may keep
    // a melee weapon or shield in hand while swimming; everyone else and every other
    // item type uses Valheim's native behavior.
    public static partial class WaterCombat
    {
        public static Boolean IsMeleeWeapon(ItemDrop.ItemData item)
        {
            // Items with no attack data, or that are not weapons, never count as melee.
            if (item?.m_shared?.m_attack == null || !item.IsWeapon()) { return false; }

            var attack = item.m_shared.m_attack;
            var ranged = attack.m_attackType == Attack.AttackType.Projectile ||
                attack.m_attackType == Attack.AttackType.TriggerProjectile;

            // Projectile and trigger-projectile attacks are passed to WeaponAffixes.For as ranged.
            // The item is melee only if it gets a kind other than None and the Melee category.
            var profile = WeaponAffixes.For(item, ranged);

            return profile.Kind != WeaponKind.None && profile.Combat == CombatCategory.Melee;
        }

        /// <summary>
        /// Requires the exact local player object and the stat. Remote players and creatures always
        /// get the game's default.
        /// </summary>
        static Boolean Enabled(Character actor) => ReferenceEquals(actor, Player.m_localPlayer) && actor is Player &&
            Progress.Current?.Stats?.Has(Stat.WaterMelee) == true;

        // only melee weapons and shields stay in hand while this player is swimming
        static Boolean IsShield(ItemDrop.ItemData item) => item?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Shield;

        public static Boolean KeepsHandInWater(ItemDrop.ItemData item) => IsMeleeWeapon(item) || IsShield(item);

        /// <summary>
        /// Takes the swimming value the game just computed and returns the value that replaces it.
        /// A melee weapon or shield in either hand keeps both hands from hiding.
        /// </summary>
        public static Boolean ShouldHideForSwimming(Boolean swimming, Character actor)
        {
            if (!swimming) { return false; }
            // When the player is not enabled or the actor is not a Humanoid, the swimming value
            // passes through unchanged, here true.
            if (!Enabled(actor) || !(actor is Humanoid humanoid)) { return true; }
            return !KeepsHandInWater(humanoid.m_rightItem) && !KeepsHandInWater(humanoid.m_leftItem);
        }

        // EquipItem's own water gate: allow normal equipping only for this enabled player's
        // melee weapon or shield. Every other item and state retains Valheim's original water behavior.
        public static Boolean ShouldBlockWaterEquip(Boolean swimming, Character actor, ItemDrop.ItemData item)
        {
            if (!swimming) { return false; }
            // && binds tighter than ||, so this blocks when the player is not enabled, or when the
            // item is neither melee nor a shield. For example, an enabled player equipping a bow
            // while swimming fails both item tests and is blocked.
            return !Enabled(actor) || !IsMeleeWeapon(item) && item?.m_shared?.m_itemType != ItemDrop.ItemData.ItemType.Shield;
        }

        // Authorize only non-projectile attacks that consume no item, made with a melee
        // weapon or shield.
        public static Boolean AllowsAttack(Attack attack, ItemDrop.ItemData item)
        {
            if (attack == null || item == null) { return false; }
            var ranged = attack.m_attackType == Attack.AttackType.Projectile || attack.m_attackType == Attack.AttackType.TriggerProjectile;
            // A melee item may still carry a ranged or item-consuming attack, and that attack is
            // refused here.
            return KeepsHandInWater(item) && !ranged && !attack.m_consumeItem;
        }

        /// <summary>
        /// Matches the call whose bool is the swim check. That is either Character.IsSwimming, or a
        /// static bool method from another assembly that takes a Character and has Equip in its
        /// name, so that gate is wrapped too.
        /// </summary>
        static Boolean IsSwimGate(CodeInstruction code, MethodInfo swimming)
        {
            if (code.opcode != OpCodes.Call && code.opcode != OpCodes.Callvirt ||
                !(code.operand is MethodInfo method)) { return false; }

            // the native IsSwimming call itself
            if (Equals(method, swimming)) { return true; }

            // or another assembly's static Character gate returning bool whose name mentions Equip
            var parameters = method.GetParameters();
            return method.IsStatic && method.ReturnType == typeof(Boolean) && parameters.Length == 1 &&
                typeof(Character).IsAssignableFrom(parameters[0].ParameterType) &&
                method.DeclaringType?.Assembly != typeof(WaterCombat).Assembly &&
                method.Name.IndexOf("Equip", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static IEnumerable<CodeInstruction> Rewrite(
            IEnumerable<CodeInstruction> input, MethodInfo gate, Boolean equip)
        {
            var code = input.ToList();
            var swimming = typeof(Character).GetMethod(nameof(Character.IsSwimming));
            // The rewrite goes ahead only when exactly one such call exists. Zero or several leave
            // the method as it was and log a warning.
            if (code.Count(c => IsSwimGate(c, swimming)) != 1)
            {
                Plugin.Log?.LogWarning("Water combat: native swimming gate changed; this gate is left untouched.");
                return code;
            }

            // The extra 3 covers the most instructions that can be inserted.
            var result = new List<CodeInstruction>(code.Count + 3);
            foreach (var instruction in code)
            {
                result.Add(instruction);
                if (!IsSwimGate(instruction, swimming)) { continue; }

                // Once the gate's bool is on the stack, this pushes the instance and, for
                // EquipItem, the item argument. The called method takes the bool plus these and
                // leaves its bool in place of the original.
                result.Add(new CodeInstruction(OpCodes.Ldarg_0));
                if (equip) { result.Add(new CodeInstruction(OpCodes.Ldarg_1)); }
                result.Add(new CodeInstruction(OpCodes.Call, gate));
            }
            return result;
        }

        /// <summary>
        /// If this field is not found, the value is null and the restore prefix sees no hidden
        /// item.
        /// </summary>
        static readonly FieldInfo hiddenRight = typeof(Humanoid).GetField("m_hiddenRightItem",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        static readonly FieldInfo hiddenLeft = typeof(Humanoid).GetField("m_hiddenLeftItem",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipment))]
        static class KeepMeleeHands
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
                Rewrite(instructions, typeof(WaterCombat).GetMethod(nameof(ShouldHideForSwimming)), false);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        static class EquipMeleeInWater
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
                Rewrite(instructions, typeof(WaterCombat).GetMethod(nameof(ShouldBlockWaterEquip)), true);
        }

        // When the swimming player presses attack with empty hands, bring back the hidden
        // melee weapon (with its shield), or the hidden shield alone.
        [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
        static class RestoreHiddenMeleeOnAttack
        {
            static void Prefix(Player __instance)
            {
                // Runs only for the enabled player who is swimming off the ground, alive, not
                // already attacking, dodging or staggering, with attack input pressed and both
                // hands empty.
                if (!Enabled(__instance) || !__instance.IsSwimming() || __instance.IsOnGround() ||
                    __instance.IsDead() || __instance.InAttack() || __instance.InDodge() ||
                    __instance.IsStaggering() ||
                    !(__instance.m_attack || __instance.m_attackHold || __instance.m_secondaryAttack || __instance.m_secondaryAttackHold) ||
                    __instance.m_rightItem != null || __instance.m_leftItem != null) { return; }

                var right = hiddenRight?.GetValue(__instance) as ItemDrop.ItemData;
                var left = hiddenLeft?.GetValue(__instance) as ItemDrop.ItemData;
                // A hidden melee weapon is preferred, right hand first.
                var item = IsMeleeWeapon(right) ? right : IsMeleeWeapon(left) ? left : null;
                if (item == null)
                {
                    // With no melee weapon, a shield hidden on the left is restored, and then the
                    // right one if it is a different shield. Otherwise a right-hand shield is
                    // restored alone.
                    if (IsShield(left))
                    {
                        if (__instance.EquipItem(left, false) && IsShield(right) && right != left) { __instance.EquipItem(right, false); }
                    }
                    else if (IsShield(right)) { __instance.EquipItem(right, false); }
                    return;
                }
                // If the weapon fails to equip, nothing else is tried.
                if (!__instance.EquipItem(item, false)) { return; }
                var restoredShield = IsShield(left) ? left : null;
                // The left shield comes back only with a one-handed weapon.
                if (restoredShield != null && !item.IsTwoHanded()) { __instance.EquipItem(restoredShield, false); }
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateSwimming")]
        static class MeleeAnimationInWater
        {
            static void Postfix(Character __instance)
            {
                // Runs after each swimming update, so the flag stays cleared for as long as the
                // allowed attack lasts.
                if (Enabled(__instance) && __instance is Humanoid humanoid &&
                    humanoid.m_currentAttack != null && AllowsAttack(humanoid.m_currentAttack, humanoid.m_currentAttack.m_weapon))
                { __instance.m_zanim?.SetBool(ZSyncAnimation.GetHash("inWater"), false); }
            }
        }

        // While this player swims, only attacks that AllowsAttack passes may start.
        [HarmonyPatch(typeof(Attack), "Start")]
        static partial class OnlyMeleeAttack
        {
            /// <summary>
            /// Last priority, so this prefix runs after other prefixes.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static Boolean Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon, ref Boolean __result)
            {
                // Other actors, players not swimming, and players standing on ground leave the
                // attack to the game.
                if (!Enabled(character) || !character.IsSwimming() || character.IsOnGround()) { return true; }
                if (AllowsAttack(__instance, weapon))
                {
                    // Keep the swimming animation off during the attack.
                    character.m_zanim?.SetBool(ZSyncAnimation.GetHash("inWater"), false);
                    return true;
                }

                // A refusal reports false and skips the original Attack.Start.
                __result = false;
                return false;
            }
        }
    }
}
