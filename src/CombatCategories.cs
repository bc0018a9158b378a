/*
 * Sorts an attack or skill into spell, melee, ranged or none, and turns the character's stat set
 * into damage, speed and cost bonuses for that category. Damage and speed reads add the matching
 * boss-sigil gift where one exists. A Harmony postfix on the game's attack stamina gathers the
 * local player's category, weapon, tool and hit-context cost percentages. It then rescales the
 * cost the game already computed, so only the difference from the generic attack cost takes
 * effect. Every reader returns a neutral value (0, or 1 for a factor) when the stats are null.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    public static class CombatCategories
    {
        /// <summary>
        /// The two magic skills are always Spell and bows and crossbows always Ranged. The hand
        /// skills become Ranged when the flag is set and Melee otherwise, and any other skill is
        /// None.
        /// </summary>
        public static CombatCategory For(Skills.SkillType skill, bool ranged)
        {
            if (skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic) return CombatCategory.Spell;
            switch (skill)
            {
                case Skills.SkillType.Bows:
                case Skills.SkillType.Crossbows: return CombatCategory.Ranged;
                case Skills.SkillType.Swords: case Skills.SkillType.Axes: case Skills.SkillType.Clubs:
                case Skills.SkillType.Knives: case Skills.SkillType.Polearms: case Skills.SkillType.Spears:
                case Skills.SkillType.Unarmed: case Skills.SkillType.Pickaxes: case Skills.SkillType.Blocking:
                    return ranged ? CombatCategory.Ranged : CombatCategory.Melee;
                default: return CombatCategory.None;
            }
        }

        public static CombatCategory For(Attack attack)
        {
            // What this one weapon is, by its own profile rather than its skill.
            return WeaponAffixes.For(attack).Combat;
        }

        /// <summary>
        /// Only Spell and Melee have a damage subject; Ranged and None both give Subject.None.
        /// </summary>
        public static Subject DamageSubject(Skills.SkillType skill, bool ranged)
        {
            switch (For(skill, ranged))
            {
                case CombatCategory.Spell: return Subject.Spell;
                case CombatCategory.Melee: return Subject.Melee;
                default:                   return Subject.None;
            }
        }

        /// <summary>The damage bonus of the category a skill's hits belong to.</summary>
        public static float DamageBonus(Skills.SkillType skill, bool ranged, StatSet stats)
        {
            return DamageBonus(For(skill, ranged), stats);
        }

        /// <summary>
        /// Each category reads DamagePct over its own slotted subjects plus one gift; Ranged shares
        /// the attack gift with Melee, and None gives 0.
        /// </summary>
        public static float DamageBonus(CombatCategory category, StatSet stats)
        {
            if (stats == null) return 0f;
            switch (category)
            {
                case CombatCategory.Spell:
                    return stats.Get(Stat.DamagePct, Subjects.Of(Subject.Spell).Slotted()) + BossSigilPowers.SpellDamageGift(stats);
                case CombatCategory.Melee:
                    return stats.Get(Stat.DamagePct, Subjects.Of(Subject.Melee, Subject.Attack).Slotted()) + BossSigilPowers.AttackDamageGift(stats);
                case CombatCategory.Ranged:
                    // Arrows are not swings: the ranged and attack subjects name the read.
                    return stats.Get(Stat.DamagePct, Subjects.Of(Subject.Ranged, Subject.Attack).Slotted()) + BossSigilPowers.AttackDamageGift(stats);
                default:
                    return 0f;
            }
        }

        /// <summary>Attack speed faster reads use one wire per class: cast speed for spellcasting and melee attack speed for hand swings.</summary>
        public static float SpeedBonus(CombatCategory category, StatSet stats)
        {
            if (stats == null) return 0f;
            switch (category)
            {
                case CombatCategory.Spell: return stats.Get(Stat.CastSpeedPct) + BossSigilPowers.CastSpeedGift(stats);
                case CombatCategory.Melee: return stats.Get(Stat.MeleeAttackSpeedPct) + BossSigilPowers.AttackSpeedGift(stats);
                // Ranged has no speed stat of its own here, only the attack-speed gift.
                case CombatCategory.Ranged:
                    return BossSigilPowers.AttackSpeedGift(stats);
                default: return 0f;
            }
        }

        /// <summary>
        /// The subject-less CostPct read, added to both the eitr factor and the cast branch of the
        /// stamina postfix.
        /// </summary>
        public static float BareCost(StatSet stats)
        {
            return stats == null ? 0f : stats.Get(Stat.CostPct);
        }

        /// <summary>
        /// Sums four terms: weapon-only eitr cost, the weapon affix cost, the bare cost and, on a
        /// cast, the cast cost. The sum is clamped by StatText.Clamp and returned as a multiplier,
        /// so a clamped sum of -0.3 gives 0.7.
        /// </summary>
        public static float EitrFactor(StatSet stats, WeaponProfile profile, bool cast)
        {
            if (stats == null) return 1f;
            float mods = stats.Get(Stat.EitrCostPct, Subjects.WeaponOnly(profile)) + WeaponAffixes.CostBonus(profile, stats) + BareCost(stats)
                       + (cast ? stats.Get(Stat.CostPct, Subjects.Of(Subject.Cast).Slotted()) : 0f);
            return 1f + StatText.Clamp(Stat.EitrCostPct, mods);
        }

        /// <summary>The stamina cost bonus of a combat category.</summary>
        public static float StaminaBonus(CombatCategory category, StatSet stats)
        {
            if (stats == null) return 0f;
            switch (category)
            {
                // -75% floor on the spell side.
                case CombatCategory.Spell:  return Mathf.Max(-0.75f, stats.Get(Stat.CostPct, Subjects.Of(Subject.Cast, Subject.Spell).Slotted()));
                case CombatCategory.Melee:  return stats.Get(Stat.CostPct, Subjects.Of(Subject.Melee).Slotted());
                case CombatCategory.Ranged: return stats.Get(Stat.CostPct, Subjects.Of(Subject.Ranged).Slotted());
                default: return 0f;
            }
        }

        /// <summary>
        /// Both readings are floored at -0.85 before dividing, so a cast bonus of -0.95 acts as
        /// -0.85. Example: attackApplied -0.2 and castBonus -0.4 give 0.6 / 0.8 = 0.75, so a cost
        /// of 20 becomes 15.
        /// </summary>
        public static float CastCostFactor(float attackApplied, float castBonus)
        {
            // the attack's own factor is already in the game's number; the category's bonus is the difference
            float a = Mathf.Max(-0.85f, attackApplied);
            float b = Mathf.Max(-0.85f, castBonus);
            return (1f + b) / (1f + a);
        }

        /// <summary>The factor a cost adjustment applies on top of what is already applied; both readings
        /// are floored at -85%.</summary>
        public static float AdditionalCostFactor(float alreadyApplied, float categoryBonus)
        {
            // Unlike the cast factor, the bonus is added onto the applied reading before the
            // floor. Applied -0.2 with bonus -0.3 targets -0.5 for 0.5 / 0.8 = 0.625. Applied -0.7
            // with bonus -0.3 floors to -0.85 for 0.15 / 0.3 = 0.5.
            float applied = Mathf.Max(-0.85f, alreadyApplied);
            float target = Mathf.Max(-0.85f, applied + categoryBonus);
            return (1f + target) / (1f + applied);
        }

        /// <summary>
        /// Non-players are never at a vein. The hover object is checked first, and the ray, limited
        /// to 3.5 m and ignoring triggers, only runs when the hover does not match.
        /// </summary>
        private static bool AtAzurite(Character c)
        {
            var p = c as Player;
            if (p == null) return false;
            var hover = p.GetHoverObject();
            if (hover != null)
            {
                // The hover often reports a child collider: walk up to the real one.
                var vein = hover.GetComponentInParent<Destructible>() ?? (Component)hover.transform;
                if (RuneVein.IsAzurite(vein))
                    return true;
            }
            RaycastHit hit;
            // Falls back to 1.6 m above the feet when the player has no eye transform.
            var eye = p.m_eye != null ? p.m_eye.position : p.transform.position + Vector3.up * 1.6f;
            if (!Physics.Raycast(eye, p.GetLookDir(), out hit, 3.5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                return false;
            // The hit can be a child collider, so walk up.
            for (var t = hit.collider.transform; t != null; t = t.parent)
                if (RuneVein.IsAzurite(t))
                    return true;
            return false;
        }

        /// <summary>
        /// Runs after the game has computed the attack's stamina cost and rescales that finished
        /// number.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackStamina))]
        private static class Attack_GetAttackStamina_Category
        {
            private static void Postfix(Attack __instance, ref float __result)
            {
                // Only the local player's positive costs are touched, since the stats read are the
                // local player's.
                if (__result <= 0f || __instance?.m_character == null || __instance.m_character != Player.m_localPlayer) return;
                var stats = Progress.Current?.Stats;
                if (stats == null) return;
                var profile = WeaponAffixes.For(__instance);
                // An attack counts as a cast either by its weapon profile or when a spell gem
                // drives it, and a cast reads the Spell stamina bonus.
                bool cast = profile.Combat == CombatCategory.Spell || PassiveTree.Gems.SpellGems.IsCast(__instance);
                // The tool's own kind: a chisel, a pickaxe, an axe or a harvest swing.
                float execution = RuneVein.ChiselOf(__instance.m_weapon) != null
                    ? stats.Get(Stat.CostPct, RuneVein.ChiselWork)
                    : profile.Kind == WeaponKind.Pickaxes ? stats.Get(Stat.CostPct, (CombatCategories.AtAzurite(__instance.m_character) ? Subjects.Of(Subject.Mine, Subject.Azurite) : Subjects.Of(Subject.Mine)).Slotted()) :
                      profile.Kind == WeaponKind.Axes ? stats.Get(Stat.CostPct, Subjects.Of(Subject.Chop).Slotted()) :
                      __instance.m_harvest ? stats.Get(Stat.CostPct, Subjects.Of(Subject.Reap).Slotted()) : 0f;
                // The tool term is chosen in order: chisel, pickaxe (adding the Azurite subject
                // when AtAzurite holds), axe, harvest swing, else 0. A chisel therefore wins over
                // whatever kind its weapon is.
                float applied = CombatCategories.StaminaBonus(cast ? CombatCategory.Spell : profile.Combat, stats)
                              + WeaponAffixes.CostBonus(profile, stats) + execution;
                bool secondary = SecondaryAttacks.Secondary(__instance);
                // The context describes this swing. HitContext.Except then reads CostPct for its
                // subjects while leaving out every subject already counted above, so no percentage
                // is added twice.
                var context = HitContext.Of(profile,
                    cast ? HitSource.Spell : HitSource.Attack,
                    secondary,
                    ProjectileMods.IsProjectileAttack(__instance),
                    ChargedAttacks.Ready,
                    Slams.IsSlam(__instance) ? HitTag.Slam : HitTag.None);
                applied += stats.Get(Stat.CostPct, HitContext.Except(context,
                    Subjects.Of(Subject.Attack), Subjects.Of(Subject.Melee), Subjects.Of(Subject.Ranged),
                    Subjects.Of(Subject.Cast, Subject.Spell), Subjects.WeaponOnly(profile), Subjects.Of(Subject.Mine),
                    Subjects.Of(Subject.Chop), Subjects.Of(Subject.Reap), Subjects.Of(Subject.AltAttack), Subjects.Of(Subject.Fists)));
                // The generic Attack-subject cost is the divisor of both factors; a non-cast with
                // applied 0 keeps the game's number unchanged.
                var attackApplied = stats.Get(Stat.CostPct, Subjects.Of(Subject.Attack));
                // Casts always rescale, even with nothing else applied. For example, an attack
                // reading of -0.1 and no other cost gives 1 / 0.9, raising the game's number.
                if (cast)
                    __result *= CombatCategories.CastCostFactor(attackApplied, applied + CombatCategories.BareCost(stats));
                else if (applied != 0f)
                    __result *= CombatCategories.AdditionalCostFactor(attackApplied, applied);
            }
        }
    }
}
