/*
 * Gives non-player creatures the affixes of their equipped trinkets plus timed gifts from sources,
 * merged into one StatSet by Stats. Gifts live in a weak table keyed by creature, one per source,
 * and expire by Time.time. HoldGifts renews a gift and calls Refresh, which adds or removes a kept
 * status effect on the owning instance. That effect's Payload recomputes regeneration, armour,
 * speed and similar fields on each update and scales outgoing hits, while Harmony patches scale
 * maximum health, attack animation speed and incoming damage. Each reader sets
 * Conditions.Recipient to the creature and restores the previous value in a finally block, so
 * nested reads see the right recipient.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Applies equipped trinket affixes and timed gifts to non-player creatures
/// through a kept status effect and a few Harmony patches.
/// </summary>
public static class TrinketCreatureEffects
{
    /// <summary>
    /// Hash of the same text as Name; Refresh finds the effect by this hash, so the two strings
    /// must stay equal.
    /// </summary>
    private static readonly int Hash = "PT_TrinketAffixes".GetStableHashCode();

    // Timed gifts held by a creature, one per source.
    private sealed class Gift { public ZDOID Source; public string Payload; public Mod[] Rows; public float Until; }
    /// <summary>
    /// The weak table does not keep a creature alive, and a creature's gift list goes away with it.
    /// </summary>
    private static readonly ConditionalWeakTable<Character, List<Gift>> gifts = new();

    internal static void HoldGifts(Character body, ZDOID source, string payload, float seconds)
    {
        var held = gifts.GetOrCreateValue(body);
        // Expired gifts are pruned only here, so a list can briefly hold stale entries that the
        // readers skip.
        held.RemoveAll(g => g.Until <= Time.time);
        Gift gift = held.Find(g => g.Source == source);
        if (gift == null) { gift = new Gift { Source = source }; held.Add(gift); }
        // Rows are decoded only when the payload text changes, so re-sending the same payload only
        // extends the timer.
        if (gift.Payload != payload) { gift.Rows = GemAuras.Decode(payload); gift.Payload = payload; }
        // For example, 5 seconds given at time 100 lasts until 105, and a second call at 103 moves
        // it to 108.
        gift.Until = Time.time + seconds;
        // Refresh runs right away so the status effect appears as soon as the first gift arrives.
        Refresh(body);
    }

    private static bool HasMods(Character body)
    {
        if (TrinketEffects.HasMods(body)) return true;
        if (gifts.TryGetValue(body, out List<Gift> held))
            foreach (Gift gift in held) if (gift.Until > Time.time) return true;
        return false;
    }

    // The creature's equipped-trinket affixes plus the rows of gifts still active.
    public static StatSet Stats(Character c)
    {
        // A new set is built on every call, so it always reflects the current trinkets and the
        // gifts that are still active.
        StatSet set = new();
        set.AddAll(TrinketEffects.Mods(c));
        if (gifts.TryGetValue(c, out List<Gift> held))
            foreach (Gift gift in held)
                if (gift.Until > Time.time) set.AddAll(gift.Rows);
        return set;
    }

    private const string Name = "PT_TrinketAffixes";

    // Extra projectiles a creature's projectile attack gains from its affixes.
    internal static int ExtraShots(Attack attack)
    {
        Humanoid wielder = attack.m_character;
        // Returns no extra shots when the creature has no mods or the attack fires no projectile.
        if (!HasMods(wielder) || !ProjectileMods.FiresProjectile(attack, attack.m_weapon)) return 0;
        Subjects subjects = Subjects.Fighting(WeaponAffixes.For(attack)); subjects.Add(Subject.Projectile);
        Character saved = Conditions.Recipient; Conditions.Recipient = wielder;
        try {
            StatSet mine = Stats(wielder);
            // Whole extra projectiles plus the count Overflow takes from the chance stat, floored
            // at 0 so negative totals never remove the base shot.
            return Mathf.Max(0, Discrete.Count(mine.Get(Stat.ExtraProjectiles, subjects)) + ProjectileMods.Overflow(mine.Get(Stat.AdditionalProjectileChance, subjects)));
        } finally { Conditions.Recipient = saved; }
    }

    // Adds pierce and scales the blast area of a projectile fired by a creature.
    internal static void ModifyProjectile(Character owner, Projectile shot, Attack attack)
    {
        // A shot that already carries ProjMods is skipped, so pierce is never added twice.
        if (!HasMods(owner) || !ProjectileMods.IsProjectileAttack(attack) || shot.GetComponent<ProjMods>() != null) return;
        WeaponProfile profile = WeaponAffixes.For(attack);
        Subjects subjects = Subjects.Fighting(profile); subjects.Add(Subject.Projectile);
        Character saved = Conditions.Recipient; Conditions.Recipient = owner;
        try {
            StatSet mine = Stats(owner);
            int pierce = ProjectileMods.Overflow(mine.Get(Stat.ProjectilePierceChance, subjects));
            if (pierce > 0) {
                ProjMods mods = shot.gameObject.AddComponent<ProjMods>();
                mods.Pierce = pierce; mods.Kind = profile.Kind;
            }
            // The Area subject is added only for shots with a blast area; a shot with m_aoe of 0
            // keeps it at 0.
            if (shot.m_aoe > 0f) { subjects.Add(Subject.Area); shot.m_aoe *= Blasts.AreaFactor(mine, subjects); }
        } finally { Conditions.Recipient = saved; }
    }

    public static void Refresh(Character c)
    {
        // Only the network owner of a non-player creature changes its status effects.
        if (c == null || c.IsPlayer() || c.m_nview == null || !c.m_nview.IsOwner()) return;
        bool has = HasMods(c);
        StatusEffect current = c.GetSEMan().GetStatusEffect(Hash);
        if (!has)
        {
            if (current != null) c.GetSEMan().RemoveStatusEffect(Hash, false);
            // When the mods end, health is clamped because the GetMaxHealth patch no longer raises
            // the maximum.
            if (c.GetHealth() > c.GetMaxHealth()) c.SetHealth(c.GetMaxHealth());
            return;
        }
        // The effect is added only once; Payload does the per-update work after that.
        if (current == null)
            c.GetSEMan().AddStatusEffect(StatusTemplates.Kept<Payload>(Name), false);
    }

    private sealed class Payload : SE_Stats
    {
        private T With<T>(Func<StatSet, T> read)
        {
            Character saved = Conditions.Recipient;
            Conditions.Recipient = m_character;
            try { return read(Stats(m_character)); }
            finally { Conditions.Recipient = saved; }
        }

        public override void UpdateStatusEffect(float dt)
        {
            // With no mods left, a tiny time to live lets the base update expire the effect; while
            // mods remain, m_ttl is held at 0.
            if (!HasMods(m_character)) { m_ttl = 0.01f; base.UpdateStatusEffect(dt); return; }
            m_ttl = 0f;
            With(set => {
                m_healthRegenMultiplier = set.Apply(Stat.HealthRegenPct, 1f);
                m_staminaRegenMultiplier = set.Apply(Stat.StaminaRegenPct, 1f);
                m_eitrRegenMultiplier = set.Apply(Stat.EitrRegenPct, 1f);
                m_addArmor = set.Flat(Stat.ArmorPct);
                // Combines the additive and multiplicative parts, e.g. Get 0.2 and MulOf 1.1 give
                // 1.2 × 1.1 − 1 = 0.32.
                m_armorMultiplier = (1f + set.Get(Stat.ArmorPct)) * set.MulOf(Stat.ArmorPct) - 1f;
                m_speedModifier = set.Apply(Stat.MoveSpeedPct, 1f) - 1f;
                // Stagger resistance is capped at 85% and negated into the modifier.
                m_staggerModifier = -Mathf.Clamp(set.Get(Stat.StaggerResistPct), 0f, 0.85f);
                m_noiseModifier = set.Get(Stat.NoisePct);
                m_stealthModifier = -set.Get(Stat.StealthPct);
                return 0;
            });
            base.UpdateStatusEffect(dt);
        }

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            // With only fetches the set; Recipient is set again below for the profile, conversion
            // and scaling calls.
            StatSet set = With(s => s);
            Character saved = Conditions.Recipient; Conditions.Recipient = m_character;
            try {
                WeaponProfile profile = WeaponAffixes.Creation(m_character, skill, hitData.m_ranged);
                Subjects subjets = Subjects.Fighting(profile);
                subjets.Add(profile.Combat == CombatCategory.Spell ? Subject.Magic : Subject.Melee);
                if (hitData.m_ranged) subjets.Add(Subject.Projectile);
                // Conversion runs before scaling, so converted damage gets the bonuses of its new
                // type.
                Conversion.Hit(ref hitData.m_damage, set, subjets);
                // Each of the eight typed damages is scaled with its own type added to a copy of
                // the subjects.
                for (int i = 0; i < 8; i++) {
                    DmgType type = DamageModel.All[i];
                    Subjects subject = subjets;
                    HitContext.AddType(ref subject, type);
                    float input = DamageModel.Get(ref hitData.m_damage, type);
                    DamageModel.Set(ref hitData.m_damage, type, set.Apply(Stat.DamagePct, input, subject));
                }
                // The untyped damage field is scaled with the base subjects only.
                hitData.m_damage.m_damage = set.Apply(Stat.DamagePct, hitData.m_damage.m_damage, subjets);
                hitData.m_pushForce = set.Apply(Stat.KnockbackPct, hitData.m_pushForce, subjets);
            } finally { Conditions.Recipient = saved; }
        }
    }

    // Guards against reentrant GetMaxHealth calls while the stats are read.
    [ThreadStatic] private static bool healthRead;

    /// <summary>
    /// While healthRead is set, a GetMaxHealth call made during the stat read returns the
    /// unmodified value.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealth))]
    private static class MaximumHealth
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            if (healthRead || __instance == null || __instance.IsPlayer() || !HasMods(__instance)) return;
            Character saved = Conditions.Recipient; Conditions.Recipient = __instance;
            healthRead = true;
            // The result is floored at 1 so a negative health affix never gives a maximum health
            // of zero or less.
            try { __result = Math.Max(1f, Stats(__instance).Apply(Stat.MaxHealthPct, __result)); }
            finally { healthRead = false; Conditions.Recipient = saved; }
        }
    }

    // Scales the animator speed during a creature's attack by its attack speed
    // affixes (magic for spells, melee otherwise).
    [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.Speed))]
    private static class AttackSpeed
    {
        private static void Postfix(CharacterAnimEvent __instance)
        {
            Character c = __instance.m_character;
            if (c == null || c.IsPlayer() || c.m_nview == null || !c.m_nview.IsOwner()
                || !c.InAttack() || !HasMods(c)) return;
            Character saved = Conditions.Recipient; Conditions.Recipient = c;
            try {
                Humanoid body = c as Humanoid;
                WeaponProfile weapon = WeaponAffixes.For(body?.GetCurrentWeapon(), false, false, body);
                Subjects profile = Subjects.Fighting(weapon);
                bool spell = weapon.Combat == CombatCategory.Spell;
                profile.Add(spell ? Subject.Magic : Subject.Melee);
                float multiplier = Stats(c).Apply(spell ? Stat.MagicAttackSpeedPct : Stat.AttackSpeedPct, 1f, profile);
                // The multiplier is floored at 0.05 so the animation never stops or reverses; 1.3
                // makes the attack play 30% faster.
                __instance.m_animator.speed *= Math.Max(0.05f, multiplier);
            } finally { Conditions.Recipient = saved; }
        }
    }

    // Applies the creature's damage taken and resistance affixes to incoming hits.
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static class Taken
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // As a prefix, this runs on the owner before the game applies the hit.
            if (__instance == null || __instance.IsPlayer() || hit == null || __instance.m_nview == null
                || !__instance.m_nview.IsOwner() || !HasMods(__instance)) return;
            Character saved = Conditions.Recipient; Conditions.Recipient = __instance;
            try {
                StatSet set = Stats(__instance);
                // The damage-taken multiplier is floored at 0.4; if Apply gives 0.3, 0.4 is used.
                hit.m_damage.Modify(Math.Max(0.4f, set.Apply(Stat.DamageTakenPct, 1f)));
                for (int i = 0; i < 8; i++) {
                    DmgType type = DamageModel.All[i];
                    Subject descriptor = DamageModel.SubjectOf(type);
                    // The general elemental resistance applies only to types that IsElemental
                    // accepts, and the four named types each add their own stat on top.
                    float elemental = DamageModel.IsElemental(type) ? set.Get(Stat.ElementalResistPct) : 0f;
                    if (type == DmgType.Fire) elemental += set.Get(Stat.FireResistPct);
                    else if (type == DmgType.Frost) elemental += set.Get(Stat.FrostResistPct);
                    else if (type == DmgType.Lightning) elemental += set.Get(Stat.LightningResistPct);
                    else if (type == DmgType.Poison) elemental += set.Get(Stat.PoisonResistPct);
                    float input = DamageModel.Get(ref hit.m_damage, type);
                    // Each typed damage is multiplied by one minus the resistance that
                    // Resistances.Of returns for it.
                    DamageModel.Set(ref hit.m_damage, type, input * (1f - Resistances.Of(set, descriptor, elemental)));
                }
            } finally { Conditions.Recipient = saved; }
        }
    }
}
