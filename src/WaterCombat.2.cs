using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace PassiveTree
{
    /// <summary>
    /// Lets the local player keep melee weapons and shields in hand while swimming, once the
    /// WaterMelee passive is unlocked. Every gate falls back to the game's own swimming rule when
    /// the passive is missing.
    /// </summary>
    public static class WaterCombat
    {
        static readonly FieldInfo hiddenRight = typeof(Humanoid).GetField("m_hiddenRightItem", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        static readonly FieldInfo hiddenLeft = typeof(Humanoid).GetField("m_hiddenLeftItem", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Only the local player is affected. Remote players and creatures keep the game's swimming
        /// rules.
        /// </summary>
        static bool Enabled(Character actor)
            => actor == Player.m_localPlayer && actor is Player && Progress.Current?.Stats?.Has(Stat.WaterMelee) == true;

        public static bool IsMeleeWeapon(ItemDrop.ItemData item)
        {
            if (item?.m_shared?.m_attack == null || !item.IsWeapon())
                return false;
            Attack attack = item.m_shared.m_attack;
            // A projectile-type attack is looked up as the alternate profile, so a weapon whose
            // primary attack is a projectile can still count as melee if that profile says so.
            bool alternate = attack.m_attackType == Attack.AttackType.Projectile || attack.m_attackType == Attack.AttackType.TriggerProjectile;
            WeaponProfile profile = WeaponAffixes.For(item, alternate, false, null);
            return profile.Kind != WeaponType.None && profile.Combat == CombatCategory.Melee;
        }

        static bool IsShield(ItemDrop.ItemData item)
            => item?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Shield;

        public static bool KeepsHandInWater(ItemDrop.ItemData item)
            => IsMeleeWeapon(item) || IsShield(item);

        /// <summary>
        /// Replaces the bool returned by the game's swimming check. True means hide the hands as
        /// the game normally does. The hands stay out only while at least one of them holds a melee
        /// weapon or a shield.
        /// </summary>
        public static bool ShouldHideForSwimming(bool swimming, Character actor)
            => swimming && (!Enabled(actor) || !(actor is Humanoid h) || (!KeepsHandInWater(h.m_rightItem) && !KeepsHandInWater(h.m_leftItem)));

        /// <summary>
        /// Replaces the swimming check inside EquipItem. Returning true keeps the game's refusal;
        /// melee weapons and shields are let through.
        /// </summary>
        public static bool ShouldBlockWaterEquip(bool swimming, Character actor, ItemDrop.ItemData item)
            => swimming && (!Enabled(actor) || (!IsMeleeWeapon(item) && item?.m_shared?.m_itemType != ItemDrop.ItemData.ItemType.Shield));

        public static bool AllowsAttack(Attack attack, ItemDrop.ItemData item)
        {
            if (attack == null || item == null)
                return false;
            // Projectile attacks and attacks that consume the item are never allowed in water,
            // even from a melee weapon.
            bool unarmed = attack.m_attackType == Attack.AttackType.Projectile || attack.m_attackType == Attack.AttackType.TriggerProjectile;
            return KeepsHandInWater(item) && !unarmed && !attack.m_consumeItem;
        }

        /// <summary>
        /// Matches the game's IsSwimming call, or a static bool method from another assembly that
        /// takes a Character and has "Equip" in its name. That second case lets the gate still be
        /// found if another mod has already wrapped the call.
        /// </summary>
        static bool IsSwimGate(CodeInstruction code, MethodInfo swimming)
        {
            if ((code.opcode != OpCodes.Call && code.opcode != OpCodes.Callvirt) || !(code.operand is MethodInfo method))
                return false;
            if (Equals(method, swimming))
                return true;
            ParameterInfo[] parameters = method.GetParameters();
            return method.IsStatic && method.ReturnType == typeof(bool) && parameters.Length == 1 &&
                   typeof(Character).IsAssignableFrom(parameters[0].ParameterType) &&
                   method.DeclaringType?.Assembly != typeof(WaterCombat).Assembly &&
                   method.Name.IndexOf("Equip", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The rewrite leaves the original call in place and follows it with a call to the gate.
        /// The gate takes the swimming bool already on the stack, plus this (and the item, when
        /// equip is true), and its result replaces that bool.
        /// </summary>
        static IEnumerable<CodeInstruction> Rewrite(
            IEnumerable<CodeInstruction> input, MethodInfo gate, bool equip)
        {
            List<CodeInstruction> before = new List<CodeInstruction>(input);
            MethodInfo swimming = typeof(Character).GetMethod("IsSwimming");
            // Anything other than exactly one match leaves the method unpatched, so an unexpected
            // body is never rewritten half way.
            if (before.Count(c => IsSwimGate(c, swimming)) != 1)
            {
                Plugin.Log?.LogWarning("Water combat: native swimming gate changed; this gate is left untouched.");
                return before;
            }
            // Capacity allows for the three instructions added at most.
            List<CodeInstruction> code = new List<CodeInstruction>(before.Count + 3);
            foreach (CodeInstruction instruction in before)
            {
                code.Add(instruction);
                if (!IsSwimGate(instruction, swimming))
                    continue;
                code.Add(new CodeInstruction(OpCodes.Ldarg_0));
                if (equip)
                    code.Add(new CodeInstruction(OpCodes.Ldarg_1));
                code.Add(new CodeInstruction(OpCodes.Call, gate));
            }
            return code;
        }

        [HarmonyPatch(typeof(Humanoid), "UpdateEquipment")]
        static class KeepMeleeHands
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
                => Rewrite(instructions, typeof(WaterCombat).GetMethod("ShouldHideForSwimming"), false);
        }

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        static class EquipMeleeInWater
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
                => Rewrite(instructions, typeof(WaterCombat).GetMethod("ShouldBlockWaterEquip"), true);
        }

        [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
        static class RestoreHiddenMeleeOnAttack
        {
            /// <summary>
            /// While swimming, the game has hidden the hands, so attack input does nothing. This
            /// re-equips the hidden melee weapon (and a shield when the weapon is one-handed) as
            /// soon as an attack is pressed with both hands empty.
            /// </summary>
            static void Prefix(Player __instance)
            {
                if (!Enabled(__instance) || !__instance.IsSwimming() || __instance.IsOnGround() || __instance.IsDead() ||
                    __instance.InAttack() || __instance.InDodge() || __instance.IsStaggering() ||
                    (!__instance.m_attack && !__instance.m_attackHold && !__instance.m_secondaryAttack && !__instance.m_secondaryAttackHold) ||
                    __instance.m_rightItem != null || __instance.m_leftItem != null)
                    return;
                ItemDrop.ItemData right = hiddenRight?.GetValue(__instance) as ItemDrop.ItemData;
                ItemDrop.ItemData left = hiddenLeft?.GetValue(__instance) as ItemDrop.ItemData;
                ItemDrop.ItemData weapon = IsMeleeWeapon(right) ? right : IsMeleeWeapon(left) ? left : null;
                if (weapon == null)
                {
                    // With no melee weapon hidden, only shields are restored. The right-hand
                    // shield is equipped too only when it is a different item from the left one.
                    if (IsShield(left) && __instance.EquipItem(left, false) && IsShield(right) && right != left)
                        __instance.EquipItem(right, false);
                    else if (!IsShield(left) && IsShield(right))
                        __instance.EquipItem(right, false);
                    return;
                }
                if (!__instance.EquipItem(weapon, false))
                    return;
                ItemDrop.ItemData shield = IsShield(left) ? left : null;
                // A two-handed weapon already fills both hands, so the shield stays hidden.
                if (shield != null && !weapon.IsTwoHanded())
                    __instance.EquipItem(shield, false);
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateSwimming")]
        static class MeleeAnimationInWater
        {
            static void Postfix(Character __instance)
            {
                if (!Enabled(__instance))
                    return;
                // Clears the inWater animator flag each swim update while an allowed attack runs,
                // so the melee animation plays instead of the swim pose.
                if (__instance is Humanoid h && h.m_currentAttack != null &&
                    AllowsAttack(h.m_currentAttack, h.m_currentAttack.m_weapon))
                    __instance.m_zanim?.SetBool(ZSyncAnimation.GetHash("inWater"), false);
            }
        }

        [HarmonyPatch(typeof(Attack), "Start")]
        static class OnlyMeleeAttack
        {
            /// <summary>
            /// Runs after other prefixes so this swimming rule is applied last.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static bool Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon, ref bool __result)
            {
                if (!Enabled(character) || !character.IsSwimming() || character.IsOnGround())
                    return true;
                if (AllowsAttack(__instance, weapon))
                {
                    character.m_zanim?.SetBool(ZSyncAnimation.GetHash("inWater"), false);
                    return true;
                }
                // Cancels the attack and reports failure, so disallowed attacks in water do not
                // start.
                __result = false;
                return false;
            }
        }
    }
}
