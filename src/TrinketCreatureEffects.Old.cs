/*
 * Creatures that carry trinket modifiers get stat-driven changes here. A status effect keeps
 * regen, armor, speed, stagger, noise and stealth in step with those stats and scales outgoing
 * damage and knockback. Harmony patches scale maximum health, attack animation speed and incoming
 * damage. Each stat read sets Conditions.Recipient to the creature and restores the previous value
 * afterward. Refresh adds or removes the status effect on the owning peer.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Complete-set creature effects. Runtime effects here never enter the skill tree, manifest, or save.
    public static class TrinketCreatureEffects
    {
        private const string Name = "PT_TrinketAffixes";
        private static readonly int Hash = Name.GetStableHashCode();

        public static StatSet Stats(Character c)
        {
            // A new set is built from the current modifiers on every call.
            var stats = new StatSet();
            stats.AddAll(TrinketEffects.Mods(c));
            return stats;
        }

        public static void Refresh(Character c)
        {
            // Players, and creatures this peer does not own, are skipped.
            if (c == null || c.IsPlayer() || c.m_nview == null || !c.m_nview.IsOwner()) return;
            bool has = TrinketEffects.HasMods(c);
            var current = c.GetSEMan().GetStatusEffect(Hash);
            if (!has)
            {
                if (current != null) c.GetSEMan().RemoveStatusEffect(Hash);
                // Once modifiers are gone, health is clamped back down, since a raised maximum no
                // longer applies.
                if (c.GetHealth() > c.GetMaxHealth()) c.SetHealth(c.GetMaxHealth());
                return;
            }
            if (current == null)
                c.GetSEMan().AddStatusEffect(StatusTemplates.Kept<Payload>(Name), false);
        }

        // Per-instance copies let concurrent encounters return condition scopes in any order.
        private sealed class Payload : SE_Stats
        {
            /// <summary>
            /// Stats are read with the creature as recipient, and the previous recipient comes back
            /// in finally even if read throws.
            /// </summary>
            private T With<T>(Func<StatSet, T> read)
            {
                var old = Conditions.Recipient;
                Conditions.Recipient = m_character;
                try { return read(TrinketCreatureEffects.Stats(m_character)); }
                finally { Conditions.Recipient = old; }
            }

            public override void UpdateStatusEffect(float dt)
            {
                // With no modifiers left, the time to live is set just past the elapsed time so
                // the base update expires the effect.
                if (!TrinketEffects.HasMods(m_character)) { m_ttl = m_time + 0.01f; base.UpdateStatusEffect(dt); return; }
                With(s =>
                {
                    m_healthRegenMultiplier = s.Apply(Stat.HealthRegenPct, 1f);
                    m_staminaRegenMultiplier = s.Apply(Stat.StaminaRegenPct, 1f);
                    m_eitrRegenMultiplier = s.Apply(Stat.EitrRegenPct, 1f);
                    m_addArmor = s.Flat(Stat.ArmorPct);
                    // With a flat armor share of 0.2 and a multiplier of 1.1 this gives 1.2 × 1.1
                    // − 1 = 0.32.
                    m_armorMultiplier = (1f + s.Get(Stat.ArmorPct)) * s.MulOf(Stat.ArmorPct) - 1f;
                    m_speedModifier = s.Apply(Stat.MoveSpeedPct, 1f) - 1f;
                    // Stagger resistance is capped at 85% and stored as a negative modifier.
                    m_staggerModifier = -Mathf.Clamp(s.Get(Stat.StaggerResistPct), 0f, .85f);
                    m_noiseModifier = s.Get(Stat.NoisePct);
                    m_stealthModifier = -s.Get(Stat.StealthPct);
                    return 0;
                });
                base.UpdateStatusEffect(dt);
            }

            public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
            {
                // Stats are read once; the recipient is set again around the damage steps because
                // condition checks inside them may consult it.
                StatSet stats = With(s => s);
                var old = Conditions.Recipient;
                Conditions.Recipient = m_character;
                try
                {
                WeaponProfile profile = WeaponAffixes.Creation(m_character, skill, hitData.m_ranged);
                Subjects attacking = Subjects.Fighting(profile);
                // Spell attacks count as primary and all other attacks as secondary; ranged hits
                // also count as projectiles.
                attacking.Add(profile.Combat == CombatCategory.Spell ? Subject.Primary : Subject.Secondary);
                if (hitData.m_ranged) attacking.Add(Subject.Projectile);
                // Damage type conversion runs first, so the per-type bonuses apply to the
                // converted amounts.
                Conversion.Hit(ref hitData.m_damage, stats, attacking);
                foreach (var type in DamageModel.All)
                {
                    Subjects typed = attacking;
                    HitContext.AddType(ref typed, type);
                    float value = DamageModel.Get(ref hitData.m_damage, type);
                    DamageModel.Set(ref hitData.m_damage, type, stats.Apply(Stat.DamagePct, value, typed));
                }
                hitData.m_damage.m_damage = stats.Apply(Stat.DamagePct, hitData.m_damage.m_damage, attacking);
                hitData.m_pushForce = stats.Apply(Stat.KnockbackPct, hitData.m_pushForce, attacking);
                }
                finally { Conditions.Recipient = old; }
            }
        }
        /// <summary>
        /// Reentrancy guard: if the stat lookup calls GetMaxHealth again on the same thread, the
        /// inner call gets the unmodified value and does not recurse.
        /// </summary>
        [System.ThreadStatic] private static bool healthRead;

        [HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealth))]
        private static class MaximumHealth
        {
            private static void Postfix(Character __instance, ref float __result)
            {
                if (healthRead || __instance == null || __instance.IsPlayer() || !TrinketEffects.HasMods(__instance)) return;
                var old = Conditions.Recipient; Conditions.Recipient = __instance; healthRead = true;
                // Scaled maximum health never falls below 1.
                try { __result = Math.Max(1f, TrinketCreatureEffects.Stats(__instance).Apply(Stat.MaxHealthPct, __result)); }
                finally { healthRead = false; Conditions.Recipient = old; }
            }
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.Speed))]
        private static class AttackSpeed
        {
            private static void Postfix(CharacterAnimEvent __instance)
            {
                var c = __instance.m_character;
                if (c == null || c.IsPlayer() || c.m_nview == null || !c.m_nview.IsOwner()
                    || !c.InAttack() || !TrinketEffects.HasMods(c)) return;
                var old = Conditions.Recipient; Conditions.Recipient = c;
                try
                {
                    var item = (c as Humanoid)?.GetCurrentWeapon();
                    var profile = WeaponAffixes.For(item, false, false, c as Humanoid);
                    Subjects attacking = Subjects.Fighting(profile);
                    bool spell = profile.Combat == CombatCategory.Spell;
                    attacking.Add(spell ? Subject.Primary : Subject.Secondary);
                    float speed = TrinketCreatureEffects.Stats(c).Apply(spell ? Stat.CastSpeedPct : Stat.AttackSpeedPct, 1f, attacking);
                    // Animator speed is multiplied by the stat, with a floor of 0.05 so attacks
                    // never freeze.
                    __instance.m_animator.speed *= Math.Max(.05f, speed);
                }
                finally { Conditions.Recipient = old; }
            }
        }
        // RPC_Damage runs on the creature owner before the result is networked to peers.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Taken
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (__instance == null || __instance.IsPlayer() || hit == null || __instance.m_nview == null
                    || !__instance.m_nview.IsOwner() || !TrinketEffects.HasMods(__instance)) return;
                var old = Conditions.Recipient; Conditions.Recipient = __instance;
                try
                {
                    var stats = TrinketCreatureEffects.Stats(__instance);
                    // Overall damage taken cannot drop below 40% of the incoming hit.
                    hit.m_damage.Modify(Math.Max(.4f, stats.Apply(Stat.DamageTakenPct, 1f)));
                    foreach (var type in DamageModel.All)
                    {
                        Subject subject = DamageModel.SubjectOf(type);
                        // Elemental types get the general elemental resistance plus their own
                        // type's resistance.
                        float modifierMitigation = DamageModel.IsElemental(type) ? stats.Get(Stat.ElementalResistPct) : 0f;
                        switch (type)
                        {
                            case DmgType.Fire: modifierMitigation += stats.Get(Stat.FireResistPct); break;
                            case DmgType.Frost: modifierMitigation += stats.Get(Stat.FrostResistPct); break;
                            case DmgType.Lightning: modifierMitigation += stats.Get(Stat.LightningResistPct); break;
                            case DmgType.Poison: modifierMitigation += stats.Get(Stat.PoisonResistPct); break;
                        }
                        float value = DamageModel.Get(ref hit.m_damage, type);
                        // If Resistances.Of returns 0.25, a value of 100 becomes 75.
                        DamageModel.Set(ref hit.m_damage, type,
                            value * (1f - Resistances.Of(stats, subject, modifierMitigation)));
                    }
                }
                finally { Conditions.Recipient = old; }
            }
        }
    }
}
