/*
 * Applies energy shield and staff bonuses, only for the local player and only while
 * Plugin.ShieldEnabled is on, reading stats from the current progress. SpellHit is called directly
 * to add blunt damage to spell hits. The Harmony postfixes raise body armour from current shield,
 * raise stagger threshold from maximum shield and scale every damage type of a held staff.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Energy shield's contributions for the local player: spell hits gain
    // physical damage from current shield, armour and stagger threshold grow
    // with the shield, and staves gain base damage.
    public static class NornOracleShield
    {
        /// <summary>
        /// This is null when there is no current progress, and every bonus that reads it then adds
        /// nothing.
        /// </summary>
        private static StatSet S { get { return Progress.Current?.Stats; } }

        // Diagnostics.
        public static int SpellHits;
        public static float LastSpellAdd;

        /// Spell-carrier conversion: adds a share of current shield as blunt
        /// damage to the local player's spell hits.
        public static void SpellHit(ref HitData.DamageTypes d, StatSet s, Character me, WeaponProfile profile)
        {
            // Only the local player's spell-category hits qualify.
            if (s == null || me == null || me != Player.m_localPlayer
                || profile.Combat != CombatCategory.Spell)
                return;
            if (!Plugin.ShieldEnabled.Value) return;
            float toPhys = s.Get(Stat.ShieldToSpellPhysical);
            if (toPhys <= 0f) return;

            // Negative shield counts as zero, so 40 shield with a ratio of 0.5 adds 20 blunt.
            var amt = Mathf.Max(0f, EnergyShield.Current) * toPhys;
            if (amt <= 0f) return;
            d.m_blunt += amt;
            SpellHits++;
            LastSpellAdd = amt;
            Link.Count("asc.runegate.shield-blow", 1L);
        }

        // Armour granted from current shield.
        public static float ArmourNow()
        {
            var s = S;
            if (s == null) return 0f;
            if (Player.m_localPlayer == null) return 0f;
            if (!Plugin.ShieldEnabled.Value) return 0f;
            // Computes the same amount the Armour postfix adds, with a negative ratio treated as
            // zero.
            return Mathf.Max(0f, EnergyShield.Current) * Mathf.Max(0f, s.Get(Stat.ShieldToArmour));
        }

        // Staff base damage increase for a staff the local player holds.
        public static float StaffBaseInc(ItemDrop.ItemData it)
        {
            var p = Player.m_localPlayer;
            if (p == null || it == null
                || (p.m_rightItem != it && p.m_leftItem != it) || !Grips.IsStaff(it))
                return 0f;
            if (!Plugin.ShieldEnabled.Value) return 0f;
            // The stat is a fraction, so 0.3 means 30% more base damage. A missing stat set or a
            // negative value gives 0.
            return Mathf.Max(0f, S?.Get(Stat.StaffBaseDamagePct) ?? 0f);
        }

        // Current shield toward body armour.
        [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
        private static class Armour
        {
            private static bool Prepare() { return true; }

            static void Postfix(Player __instance, ref float __result)
            {
                var s = NornOracleShield.S;
                if (__instance == null || __instance != Player.m_localPlayer || s == null) return;
                if (!Plugin.ShieldEnabled.Value) return;
                var wd = s.Get(Stat.ShieldToArmour);
                if (wd <= 0f) return;
                __result += Mathf.Max(0f, EnergyShield.Current) * wd;
            }
        }

        // Maximum shield toward stagger threshold.
        [HarmonyPatch(typeof(Character), "GetStaggerTreshold")]
        private static class Stagger
        {
            private static bool Prepare() { return true; }

            static void Postfix(Character __instance, ref float __result)
            {
                var s = NornOracleShield.S;
                if (__instance == null || __instance != Player.m_localPlayer || s == null) return;
                if (!Plugin.ShieldEnabled.Value) return;
                var wd = s.Get(Stat.ShieldToStagger);
                if (wd <= 0f) return;
                // Unlike armour, this uses maximum shield and is scaled by the character's stagger
                // damage factor: 100 max shield, ratio 0.2 and factor 0.5 add 10.
                __result += Mathf.Max(0f, EnergyShield.Max) * wd * __instance.m_staggerDamageFactor;
            }
        }

        // Staff base damage uplift, applied to every damage type.
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), new Type[] { typeof(int), typeof(float) })]
        private static class StaffBase
        {
            private static bool Prepare() { return true; }

            // Priority 600 is above Harmony's default of 400, so this postfix runs before
            // default-priority postfixes on GetDamage.
            [HarmonyPriority(600)]
            static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
            {
                var wd = StaffBaseInc(__instance);
                if (wd <= 0f) return;
                // A single multiplier scales each damage field, so an increase of 0.25 multiplies
                // all of them by 1.25.
                var m = 1f + wd;
                __result.m_damage *= m; __result.m_blunt *= m; __result.m_slash *= m;
                __result.m_pierce *= m; __result.m_fire *= m; __result.m_frost *= m;
                __result.m_lightning *= m; __result.m_poison *= m; __result.m_spirit *= m;
            }
        }
    }
}
