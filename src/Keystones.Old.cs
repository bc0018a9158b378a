/*
 * Implements two keystones for the local player. With AlwaysBurning, a FixedUpdate postfix keeps a
 * burning status effect on the player. Patches on that effect's update make each damage tick the
 * larger of the other sources' per-hit fire and the keystone's own burn after resistances, and
 * keep resetting the effect's time so it stays on. The static fields maintained and tinyBurn are
 * shared by the update patches and cleared by Teardown. SoulVessel zeroes incoming spirit and
 * poison damage.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
    public static class Keystones {
        /// <summary>
        /// Null whenever there is no current progress, which makes every keystone check below fail.
        /// </summary>
        private static StatSet S => Progress.Current?.Stats;

        /// <summary>
        /// True only for the living local player whose network view it owns and whose stats include
        /// AlwaysBurning.
        /// </summary>
        private static bool Active(Character c) =>
            c == Player.m_localPlayer && c != null && !c.IsDead() && c.m_nview != null && c.m_nview.IsOwner() &&
            (S?.Has(Stat.AlwaysBurning) ?? false);

        /// <summary>
        /// Limits the patches to the standard burning effect, matched by name hash, on a character
        /// for whom Active holds.
        /// </summary>
        private static bool Ours(SE_Burning b) =>
            b != null && b.NameHash() == SEMan.s_statusEffectBurning && Active(b.m_character);

        public static bool Maintained(StatusEffect se) => se is SE_Burning b && Ours(b);

        public static float OwnBurnPerSecond(Player p, StatSet s)
            => OwnBurnPerSecond(p != null ? p.GetHealth() : 0f, s);

        /// <summary>
        /// Returns zero for null stats. Otherwise the result is health × a tunable share × (1 +
        /// additive bonuses, floored at zero) × both multiplicative factors. With 100 health and
        /// +50% fire damage it is 100 × share × 1.5 × the multipliers, and any bonus total at or
        /// below −100% gives zero.
        /// </summary>
        public static float OwnBurnPerSecond(float health, StatSet s) {
            if (s == null) {
                return 0f;
            }
            // Fire damage bonuses are summed over the Fire and Elemental subjects, while ailment
            // bonuses use the Burning subject.
            var fire = Subjects.Of(Subject.Fire, Subject.Elemental);
            var burning = Subjects.Of(Subject.Burning);
            float more = s.Total(Stat.DamagePct, fire) + s.Total(Stat.AilmentDamagePct, burning);
            return health * Tunables.Of("burning.self-health-share")
                * Mathf.Max(0f, 1f + more)
                * s.MulOf(Stat.DamagePct, fire)
                * s.MulOf(Stat.AilmentDamagePct, burning);
        }

        /// <summary>
        /// Callers reach this only through Ours, which requires non-null stats. It turns the
        /// per-second burn into one tick of the given interval, applies vanilla resistance using
        /// the suppressed final ledger, then applies the tree's fire resistance fraction, which
        /// also includes the ledger's fire entry.
        /// </summary>
        private static float TakenPerTick(Player p, float interval) {
            var s = S;
            var hit = new HitData { m_hitType = HitData.HitType.Burning };
            hit.m_damage.m_fire = OwnBurnPerSecond(p, s) * interval;

            var ledger = VanillaResists.Read(p);
            hit.ApplyResistance(VanillaResists.Suppress(ledger.Final), out _);
            float frac = Resistances.Of(s, Subject.Fire,
                s.Get(Stat.FireResistPct) + s.Get(Stat.ElementalResistPct)
                + ledger.Of(HitData.DamageType.Fire));
            // A resistance fraction above 1 floors the damage at zero rather than healing.
            hit.m_damage.m_fire *= Mathf.Max(0f, 1f - frac);
            // The damage-taken multiplier is clamped to 0.4–5, so +20% gives ×1.2 and −80% still
            // leaves ×0.4.
            hit.m_damage.Modify(Mathf.Clamp(1f + s.Get(Stat.DamageTakenPct), 0.4f, 5f));
            return Mathf.Max(0f, hit.m_damage.m_fire);
        }

        /// <summary>
        /// These field refs read and write SE_Burning's private fire and spirit pools, per-hit
        /// amounts and tick timer.
        /// </summary>
        private static readonly AccessTools.FieldRef<SE_Burning, float> FireLeft =
            AccessTools.FieldRefAccess<SE_Burning, float>("m_fireDamageLeft");
        private static readonly AccessTools.FieldRef<SE_Burning, float> FirePer =
            AccessTools.FieldRefAccess<SE_Burning, float>("m_fireDamagePerHit");
        private static readonly AccessTools.FieldRef<SE_Burning, float> SpiritLeft =
            AccessTools.FieldRefAccess<SE_Burning, float>("m_spiritDamageLeft");
        private static readonly AccessTools.FieldRef<SE_Burning, float> SpiritPer =
            AccessTools.FieldRefAccess<SE_Burning, float>("m_spiritDamagePerHit");
        private static readonly AccessTools.FieldRef<SE_Burning, float> Timer =
            AccessTools.FieldRefAccess<SE_Burning, float>("m_timer");

        /// <summary>
        /// The burning effect found or added by Maintain, remembered so it can be removed or
        /// forgotten once the keystone lapses.
        /// </summary>
        static SE_Burning maintained;

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static class Maintain {
            /// <summary>
            /// When the keystone is no longer active, the effect is removed only if it is ours and
            /// both its fire and spirit pools are empty. Burning picked up from real fire therefore
            /// runs out on its own.
            /// </summary>
            private static void Postfix(Player __instance) {
                if (__instance != Player.m_localPlayer) {
                    return;
                }
                if (!Active(__instance)) {
                    if (maintained != null && maintained.m_character == (Character)__instance
                        && FireLeft(maintained) <= 0f && SpiritLeft(maintained) <= 0f) {
                        __instance.GetSEMan()?.RemoveStatusEffect(SEMan.s_statusEffectBurning, false);
                    }
                    maintained = null;
                    tinyBurn = 0f;
                    return;
                }
                var sem = __instance.GetSEMan();
                if (sem == null) {
                    return;
                }
                // An existing burning effect, even one caught from the world, is reused instead of
                // stacking a second one.
                maintained = sem.GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
                if (maintained == null) {
                    maintained = sem.AddStatusEffect(SEMan.s_statusEffectBurning, false) as SE_Burning;
                }
            }
        }

        /// <summary>
        /// Forgets the maintained effect when its player goes away.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class Teardown {
            /// <summary>
            /// tinyBurn is cleared together with the effect, so a later character starts gathering
            /// from zero.
            /// </summary>
            private static void Prefix(Player __instance) {
                if (maintained != null && maintained.m_character == (Character)__instance) {
                    maintained = null;
                    tinyBurn = 0f;
                }
            }
        }

        /// <summary>
        /// Own burn too small to land on a tick, gathered until it passes a tenth.
        /// </summary>
        private static float tinyBurn;

        /// <summary>
        /// Carries the pre-update state from Prefix to Postfix through Harmony's __state. When
        /// Active is false, Postfix leaves the effect alone.
        /// </summary>
        private struct BurnFrame {
            public bool Active;
            public bool Tick;
            public float Left;
            public float Per;
        }

        /// <summary>
        /// Fire left in the pool by other sources burns down as usual, each tick is topped up
        /// to the keystone's own burn, and the effect's time is reset so it never runs out.
        /// </summary>
        [HarmonyPatch(typeof(SE_Burning), "UpdateStatusEffect")]
        private static class NativeBurn {
            /// <summary>
            /// An update counts as a damage tick when the timer will reach zero within dt.
            /// </summary>
            private static void Prefix(SE_Burning __instance, float dt, out BurnFrame __state) {
                __state = default;
                if (!Ours(__instance)) {
                    return;
                }
                __state = new BurnFrame { Active = true, Tick = Timer(__instance) <= dt,
                    Left = FireLeft(__instance), Per = FirePer(__instance) };
                if (!__state.Tick) {
                    return;
                }
                // The per-hit fire from other sources counts only while their pool still holds
                // fire.
                float fromEnv = __state.Left > 0f ? __state.Per : 0f;
                float taken = TakenPerTick((Player)__instance.m_character, __instance.m_damageInterval);
                // Example with no other fire and 0.03 of own burn per tick: tinyBurn goes 0.03,
                // 0.06, 0.09, 0.12, so the fourth tick lands 0.12 and gathering restarts. Own burn
                // above 0.1, or other fire at least as large, lands directly and drops anything
                // gathered.
                if (fromEnv >= taken || taken > 0.1f) {
                    tinyBurn = 0f;
                } else {
                    tinyBurn += taken;
                    taken = tinyBurn > 0.1f ? tinyBurn : 0f;
                    // The gathered amount lands at once, then gathering starts over.
                    if (taken > 0f) {
                        tinyBurn = 0f;
                    }
                }
                // The native update then deals a single hit of the larger amount, so the two
                // sources never add together.
                FirePer(__instance) = Mathf.Max(fromEnv, taken);
            }

            /// <summary>
            /// Rebuilds the pool from the snapshot, taking away only the original per-hit amount on
            /// a tick. With 10 left, 2 per hit and a tick, 8 remains, however large the topped-up
            /// hit was.
            /// </summary>
            private static void Postfix(SE_Burning __instance, BurnFrame __state) {
                if (!__state.Active) {
                    return;
                }
                FireLeft(__instance) = Mathf.Max(0f, __state.Left - (__state.Tick ? __state.Per : 0f));
                // Back to what came in before topping up, or nothing once the pool is empty.
                FirePer(__instance) = FireLeft(__instance) > 0f ? __state.Per : 0f;
                // When the effect reaches its time to live, every pool and per-hit value is zeroed
                // and the time restarts, so it never expires.
                if (__instance.GetDuration() >= __instance.m_ttl) {
                    FireLeft(__instance) = FirePer(__instance) = 0f;
                    SpiritLeft(__instance) = SpiritPer(__instance) = 0f;
                    __instance.ResetTime();
                }
            }
        }

        [HarmonyPatch(typeof(StatusEffect), "GetIconText")]
        private static class InfiniteIcon {
            /// <summary>
            /// Our maintained burn shows an infinity sign instead of a countdown.
            /// </summary>
            private static void Postfix(StatusEffect __instance, ref string __result) {
                if (__instance is SE_Burning b && Ours(b)) {
                    __result = "\u221e";
                }
            }
        }

        /// <summary>
        /// With the soul vessel the local player takes no spirit or poison damage.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class SpiritImmunity {
            /// <summary>
            /// Runs before other prefixes, changing the hit in place so later handlers already see
            /// zero spirit and poison.
            /// </summary>
            [HarmonyPriority(HarmonyLib.Priority.First)]
            private static void Prefix(Character __instance, HitData hit) {
                if (__instance == Player.m_localPlayer && (S?.Has(Stat.SoulVessel) ?? false) && hit != null) {
                    hit.m_damage.m_spirit = 0f;
                    hit.m_damage.m_poison = 0f;
                }
            }
        }
    }
}
