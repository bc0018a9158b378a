/*
 * Harmony patches reshape the Wet status on the local player when the tree holds InvertWet. Each
 * regen patch stores the incoming value in __state, and its postfix mirrors Wet's change around
 * that value. The ModifyDamageMods prefix replaces vanilla for Wet on the local player. When
 * inverted, it keeps only the Immune and Ignore entries, and AddStats turns Wet's other per-type
 * mods into resistance mods gated on being wet. When IgnoreWetWeakness is mentioned instead, it
 * drops the weaknesses the stat covers. Payload and Applied report Wet's template and the mods
 * that currently apply, and every part reads Progress.Current.Stats afresh.
 */
using Jotunn.Managers;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    // the tree's Wet inversion: while Stat.InvertWet is held, Wet's regen changes on the local player
    // are mirrored and its damage mods are filtered.
    public static class WetInversion
    {
        // each regen value is saved before the status applies and mirrored after it while the inversion is held.
        [HarmonyPatch(typeof(SE_Stats), "ModifyHealthRegen")]
        static class Hp
        {
            /// <summary>
            /// Low priority makes this prefix run after default-priority prefixes, so __state
            /// records the value after their changes.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Prefix(ref float regenMultiplier, out float __state) { __state = regenMultiplier; }
            /// <summary>
            /// Worked through Flip: a multiplier of 1 before and 0.75 after becomes 1 * (2 - 0.75)
            /// = 1.25. A value at or below 0 before, or an unchanged value, is left as it is.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Postfix(SE_Stats __instance, float __state, ref float regenMultiplier)
            { if (On(__instance)) Flip(__state, ref regenMultiplier); }
        }

        [HarmonyPatch(typeof(SE_Stats), "ModifyStaminaRegen")]
        static class St
        {
            [HarmonyPriority(Priority.Low)]
            static void Prefix(ref float staminaRegen, out float __state) { __state = staminaRegen; }
            [HarmonyPriority(Priority.Low)]
            static void Postfix(SE_Stats __instance, float __state, ref float staminaRegen)
            { if (On(__instance)) Flip(__state, ref staminaRegen); }
        }

        /// <summary>
        /// Eitr uses the same capture and mirror as health and stamina.
        /// </summary>
        [HarmonyPatch(typeof(SE_Stats), "ModifyEitrRegen")]
        static class Ei
        {
            [HarmonyPriority(Priority.Low)]
            static void Prefix(ref float staminaRegen, out float __state) { __state = staminaRegen; }
            [HarmonyPriority(Priority.Low)]
            static void Postfix(SE_Stats __instance, float __state, ref float staminaRegen)
            { if (On(__instance)) Flip(__state, ref staminaRegen); }
        }

        /// <summary>
        /// Both the regen and damage patches gate on this check. It requires the status to be Wet,
        /// on the local player, while InvertWet is held.
        /// </summary>
        static bool On(StatusEffect se)
            => se != null && se.m_character == Player.m_localPlayer && se.NameHash() == SEMan.s_statusEffectWet
               && Progress.Current?.Stats?.Has(Stat.InvertWet) == true;

        // whether the inversion is held, without a status at hand
        public static bool Active => Progress.Current?.Stats?.Has(Stat.InvertWet) == true;

        // mirrors the change about the value before it: 2 * before - after
        static void Flip(float before, ref float after)
        { if (before > 0f && !Mathf.Approximately(after, before)) after = before * (2f - after / before); }

        /// <summary>
        /// Damage factor of each modifier, and resistance is this minus 1. Resistant gives -0.5 and
        /// Weak gives +0.5; Immune and Ignore give 0, so AddStats skips them.
        /// </summary>
        static float Mult(HitData.DamageModifier m) => m switch
        {
            HitData.DamageModifier.SlightlyResistant => 0.75f,
            HitData.DamageModifier.Resistant         => 0.5f,
            HitData.DamageModifier.VeryResistant     => 0.25f,
            HitData.DamageModifier.SlightlyWeak      => 1.25f,
            HitData.DamageModifier.Weak              => 1.5f,
            HitData.DamageModifier.VeryWeak          => 2f,
            _ => 1f   // Normal, Immune and Ignore are left alone
        };

        // the engine's damage type as the tree's subject
        static Subject Chip(HitData.DamageType t) => t switch
        {
            HitData.DamageType.Fire       => Subject.Fire,
            HitData.DamageType.Frost      => Subject.Frost,
            HitData.DamageType.Lightning  => Subject.Lightning,
            HitData.DamageType.Poison      => Subject.Poison,
            HitData.DamageType.Spirit      => Subject.Spirit,
            HitData.DamageType.Blunt       => Subject.Blunt,
            HitData.DamageType.Slash       => Subject.Slashing,
            HitData.DamageType.Pierce      => Subject.Piercing,
            _ => Subject.None
        };

        // Wet's per-type mods added as resistance mods gated on being wet
        public static void AddStats(StatSet target)
        {
            // Without InvertWet, or before ObjectDB has loaded Wet, nothing is added.
            if (target == null || !target.Has(Stat.InvertWet)) return;
            var se = ObjectDB.instance?.GetStatusEffect(SEMan.s_statusEffectWet) as SE_Stats;
            if (se?.m_mods == null) return;
            var made = new List<Mod>();
            foreach (var m in se.m_mods)
            {
                // A Weak lightning entry gives 1.5 - 1 = 0.5, which becomes a mod over Lightning
                // gated on Condition.Wet.
                float resistance = Mult(m.m_modifier) - 1f;
                var chip = Chip(m.m_type);
                if (!Mathf.Approximately(resistance, 0f) && chip != Subject.None)
                {
                    var (stat, form) = Attrs.Normalize(Stat.ResistancePct, Form.Flat);
                    made.Add(new Mod(stat, resistance, false) { Form = form, Overs = new[] { chip },
                        Gates = new[] { new Gate(Condition.Wet, 0f) } });
                }
            }
            // AddAll is only called when at least one mod was made.
            if (made.Count > 0) target.AddAll(made);
        }

        // what Wet does: the three regen factors and its per-type mods
        public static string Payload()
        {
            var se = ObjectDB.instance?.GetStatusEffect(SEMan.s_statusEffectWet) as SE_Stats;
            if (se == null) return "no Wet status";
            var parts = new List<string>
            {
                "hp x" + se.m_healthRegenMultiplier.ToString("0.##"),
                "stamina x" + se.m_staminaRegenMultiplier.ToString("0.##"),
                "eitr x" + se.m_eitrRegenMultiplier.ToString("0.##")
            };
            // Each mod is listed by its damage type and modifier name.
            if (se.m_mods != null) foreach (var m in se.m_mods) parts.Add(m.m_type + " " + m.m_modifier);
            return string.Join(", ", parts.ToArray());
        }

        // Wet's damage mods on the local player: inverted, only the immune and ignore entries apply; with
        // IgnoreWetWeakness, the weaknesses it covers are dropped.
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifyDamageMods))]
        internal static class Mods
        {
            /// <summary>
            /// Returning false skips vanilla; the kept pairs are applied to modifiers in its place.
            /// </summary>
            static bool Prefix(SE_Stats __instance, ref HitData.DamageModifiers modifiers)
            {
                bool inverted = On(__instance);
                var s = Progress.Current?.Stats;
                // The exemption applies only to Wet on the local player, without inversion, when
                // the stats mention IgnoreWetWeakness. Which types are dropped is still decided
                // per type below.
                bool exempt = !inverted && __instance != null && __instance.m_character == Player.m_localPlayer
                    && __instance.NameHash() == SEMan.s_statusEffectWet && s != null && s.Mentions(Stat.IgnoreWetWeakness);
                // Any other status, character or stat set runs vanilla.
                if (!inverted && !exempt) return true;
                var keep = new List<HitData.DamageModPair>();
                foreach (var pair in __instance.m_mods)
                {
                    if (inverted)
                    {
                        if (pair.m_modifier == HitData.DamageModifier.Immune || pair.m_modifier == HitData.DamageModifier.Ignore)
                            keep.Add(pair);
                    }
                    else
                    {
                        bool weak = Mult(pair.m_modifier) > 1f;
                        var chip = Chip(pair.m_type);
                        // A pair is dropped only if it is a weakness and the stat is above 0 for
                        // its damage type. Resistances and weaknesses the stat does not cover are
                        // kept.
                        if (weak && chip != Subject.None && s.Get(Stat.IgnoreWetWeakness, Subjects.Of(chip).Slotted()) > 0f) continue;
                        keep.Add(pair);
                    }
                }
                // With nothing kept, no mods are applied, but vanilla is still skipped.
                if (keep.Count > 0) modifiers.Apply(keep);
                return false;
            }
            // the mods Wet would apply to the local player now, by the same rules
            public static List<HitData.DamageModPair> Applied()
            {
                // This mirrors the prefix for display. It reads Wet's template and uses Active, so
                // no live status is needed.
                var se = ObjectDB.instance?.GetStatusEffect(SEMan.s_statusEffectWet) as SE_Stats;
                var keep = new List<HitData.DamageModPair>();
                if (se?.m_mods == null) return keep;
                var s = Progress.Current?.Stats;
                bool inverted = WetInversion.Active;
                foreach (var pair in se.m_mods)
                {
                    if (inverted)
                    {
                        if (pair.m_modifier == HitData.DamageModifier.Immune || pair.m_modifier == HitData.DamageModifier.Ignore)
                            keep.Add(pair);
                    }
                    else
                    {
                        var chip = WetInversion.Chip(pair.m_type);
                        if (WetInversion.Mult(pair.m_modifier) > 1f && chip != Subject.None
                            && s != null && s.Get(Stat.IgnoreWetWeakness, Subjects.Of(chip).Slotted()) > 0f) continue;
                        keep.Add(pair);
                    }
                }
                return keep;
            }
        }
    }
}
