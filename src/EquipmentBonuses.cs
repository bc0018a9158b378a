/*
 * Amplifies the stat changes that status effects from the local player's worn utility items make,
 * scaled by a passive-tree stat. Each Harmony patch on an SE_Stats modifier method stores the
 * incoming value in its Prefix and lets the game apply the effect. Its Postfix then rescales only
 * the change that the effect made. Scale allows this only when Utility matches the effect to a
 * utility item, and Effect reads the bonus for the pool that the patched stat belongs to. Additive
 * values go through Add and multiplier values through Mul.
 */
using HarmonyLib;
using UnityEngine;
namespace PassiveTree
{
    public static class EquipmentBonuses
    {
        /// <summary>
        /// Groups the patched stats. Resource covers carry weight, regeneration, stamina costs and
        /// speed; Defensive covers armour, fall damage and stagger; Offensive covers skill level
        /// and attack damage.
        /// </summary>
        enum Pool { Resource, Defensive, Offensive }
        static float Effect(Pool pool)
        {
            // Without a loaded progress or stat set the bonus is zero, so every patch leaves the
            // game's value as it was.
            var stats = Progress.Current?.Stats;
            if (stats == null) return 0f;
            // Resource reads the accessory subject, Defensive the armour subject and Offensive the
            // generic equipped subject, each combined with the utility-equipment subject.
            var subject = pool == Pool.Resource ? Subject.ItemAccessory : pool == Pool.Defensive ? Subject.ItemArmour : Subject.FromEquipped;
            // The floor of -1 keeps 1 + e at zero or above in Add and Mul. A large negative bonus
            // can therefore at most cancel an effect's change, never reverse it.
            return Mathf.Max(-1f, stats.Get(Stat.EquipmentAffixEffectPct,
                Subjects.Of(Subject.EquipUtility, subject).Require(Subject.EquipUtility, Subject.None)));
        }
        static bool Utility(StatusEffect se)
        {
            var player = Player.m_localPlayer;
            // Effects on other characters, or effects with no character, get no bonus, so only the
            // local player's values are rescaled.
            if (se == null || player == null || se.m_character != player) return false;
            // Items are matched by the name hash of their equip status effect, comparing the
            // active effect against the effect each item is configured to grant.
            int hash = se.NameHash();
            if (Is(player.m_utilityItem, hash)) return true;
            // Besides the vanilla utility slot, every extra slot that Gear.UtilitySlots reports as
            // worn is checked.
            foreach (var item in Gear.UtilitySlots.Worn(player)) if (Is(item, hash)) return true;
            return false;
        }
        static bool Is(ItemDrop.ItemData it, int hash)
            => it?.m_shared?.m_equipStatusEffect != null && it.m_shared.m_equipStatusEffect.NameHash() == hash;
        static float Scale(StatusEffect se, Pool pool)
        {
            if (!Utility(se)) return 0f;
            return Effect(pool);
        }
        /// <summary>
        /// Rescales only the difference that the effect made. Example: a carry limit of 300 raised
        /// to 450 by an effect, with e = 0.5, gives 300 + 150 × 1.5 = 525. If the effect changed
        /// nothing, the value stays the same.
        /// </summary>
        static void Add(float before, ref float after, float e)
        {
            if (e != 0f) after = before + (after - before) * (1f + e);
        }
        /// <summary>
        /// For multiplicative values the effect's relative change is scaled. Example: a multiplier
        /// of 1.0 raised to 1.2, with e = 0.5, gives 1.0 × (1 + 0.2 × 1.5) = 1.3. A zero starting
        /// value is left alone so that it is never divided by.
        /// </summary>
        static void Mul(float before, ref float after, float e)
        {
            if (e != 0f && before != 0f) after = before * (1f + (after / before - 1f) * (1f + e));
        }
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifyMaxCarryWeight))]
        static class Carry
        {
            /// <summary>
            /// Every patch class has this shape: the Prefix saves the value before the original
            /// method runs, and the Postfix compares it with the value the method produced.
            /// </summary>
            static void Prefix(ref float limit, out float __state) { __state = limit; }
            static void Postfix(SE_Stats __instance, float __state, ref float limit)
            { Add(__state, ref limit, Scale(__instance, Pool.Resource)); }
        }
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifyHealthRegen))]
        static class HpRegen
        {
            /// <summary>
            /// Regeneration arguments are multipliers, so the regeneration patches use Mul instead
            /// of Add.
            /// </summary>
            static void Prefix(ref float regenMultiplier, out float __state) { __state = regenMultiplier; }
            static void Postfix(SE_Stats __instance, float __state, ref float regenMultiplier)
            { Mul(__state, ref regenMultiplier, Scale(__instance, Pool.Resource)); }
        }
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifyStaminaRegen))]
        static class StRegen
        {
            static void Prefix(ref float staminaRegen, out float __state) { __state = staminaRegen; }
            static void Postfix(SE_Stats __instance, float __state, ref float staminaRegen)
            { Mul(__state, ref staminaRegen, Scale(__instance, Pool.Resource)); }
        }
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifyEitrRegen))]
        static class EiRegen
        {
            static void Prefix(ref float staminaRegen, out float __state) { __state = staminaRegen; }
            static void Postfix(SE_Stats __instance, float __state, ref float staminaRegen)
            { Mul(__state, ref staminaRegen, Scale(__instance, Pool.Resource)); }
        }
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifyRunStaminaDrain))]
        static class Run
        {
            static void Prefix(ref float drain, out float __state) { __state = drain; }
            static void Postfix(SE_Stats __instance, float __state, ref float drain)
            { Add(__state, ref drain, Scale(__instance, Pool.Resource)); }
        }
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifyJumpStaminaUsage))]
        static class Jump
        {
            static void Prefix(ref float staminaUse, out float __state) { __state = staminaUse; }
            static void Postfix(SE_Stats __instance, float __state, ref float staminaUse)
            { Add(__state, ref staminaUse, Scale(__instance, Pool.Resource)); }
        }
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifyAttackStaminaUsage))]
        static class Atk
        {
            static void Prefix(ref float staminaUse, out float __state) { __state = staminaUse; }
            static void Postfix(SE_Stats __instance, float __state, ref float staminaUse)
            { Add(__state, ref staminaUse, Scale(__instance, Pool.Resource)); }
        }
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifyBlockStaminaUsage))]
        static class Blk
        {
            static void Prefix(ref float staminaUse, out float __state) { __state = staminaUse; }
            static void Postfix(SE_Stats __instance, float __state, ref float staminaUse)
            { Add(__state, ref staminaUse, Scale(__instance, Pool.Resource)); }
        }
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifyDodgeStaminaUsage))]
        static class Dodge
        {
            static void Prefix(ref float staminaUse, out float __state) { __state = staminaUse; }
            static void Postfix(SE_Stats __instance, float __state, ref float staminaUse)
            { Add(__state, ref staminaUse, Scale(__instance, Pool.Resource)); }
        }
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifySwimStaminaUsage))]
        static class Swim
        {
            static void Prefix(ref float staminaUse, out float __state) { __state = staminaUse; }
            static void Postfix(SE_Stats __instance, float __state, ref float staminaUse)
            { Add(__state, ref staminaUse, Scale(__instance, Pool.Resource)); }
        }
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifySneakStaminaUsage))]
        static class Sneak
        {
            static void Prefix(ref float staminaUse, out float __state) { __state = staminaUse; }
            static void Postfix(SE_Stats __instance, float __state, ref float staminaUse)
            { Add(__state, ref staminaUse, Scale(__instance, Pool.Resource)); }
        }
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifyHomeItemStaminaUsage))]
        static class Home
        {
            static void Prefix(ref float staminaUse, out float __state) { __state = staminaUse; }
            static void Postfix(SE_Stats __instance, float __state, ref float staminaUse)
            { Add(__state, ref staminaUse, Scale(__instance, Pool.Resource)); }
        }
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifySpeed))]
        static class Speed
        {
            static void Prefix(ref float speed, out float __state) { __state = speed; }
            static void Postfix(SE_Stats __instance, float __state, ref float speed)
            { Add(__state, ref speed, Scale(__instance, Pool.Resource)); }
        }
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifyArmorMods))]
        static class Armour
        {
            static void Prefix(ref float armor, out float __state) { __state = armor; }
            static void Postfix(SE_Stats __instance, float __state, ref float armor)
            { Add(__state, ref armor, Scale(__instance, Pool.Defensive)); }
        }
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifyFallDamage))]
        static class Fall
        {
            static void Prefix(ref float damage, out float __state) { __state = damage; }
            static void Postfix(SE_Stats __instance, float __state, ref float damage)
            { Add(__state, ref damage, Scale(__instance, Pool.Defensive)); }
        }
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifyStagger))]
        static class Stagger
        {
            static void Prefix(ref float use, out float __state) { __state = use; }
            static void Postfix(SE_Stats __instance, float __state, ref float use)
            { Add(__state, ref use, Scale(__instance, Pool.Defensive)); }
        }
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifySkillLevel))]
        static class Skill
        {
            static void Prefix(ref float value, out float __state) { __state = value; }
            static void Postfix(SE_Stats __instance, float __state, ref float value)
            { Add(__state, ref value, Scale(__instance, Pool.Offensive)); }
        }
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifyAttack))]
        static class Damage
        {
            /// <summary>
            /// The total across all damage types is recorded, since the effect may change several
            /// types at once.
            /// </summary>
            static void Prefix(ref HitData hitData, out float __state)
            { __state = hitData != null ? hitData.m_damage.GetTotalDamage() : 0f; }
            static void Postfix(SE_Stats __instance, float __state, ref HitData hitData)
            {
                // A hit that had no damage before the effect has no ratio to scale.
                if (hitData == null || __state <= 0f) return;
                float e = Scale(__instance, Pool.Offensive);
                if (e == 0f) return;
                float before = hitData.m_damage.GetTotalDamage();
                float after = before;
                // Mul works on the totals. Example: 100 raised to 120 by the effect, with e = 0.5,
                // gives 130. Modify(130 / 120) then scales every damage type by the same factor,
                // which keeps their proportions.
                Mul(__state, ref after, e);
                if (before > 0f && after != before) hitData.m_damage.Modify(after / before);
            }
        }
    }
}
