using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
///     Is the hit you are about to land a spell or a weapon blow? An attack is
///     sorted by the skill behind it, or by the weapon that makes it (see
///     <see cref="WeaponAffixes" />), and the player's stats then give each
///     category its own damage, speed and stamina cost.
/// </summary>
public static class CombatCategories
{
    /// <summary>The category of a hit made with a skill; a weapon skill reads as ranged when the hit is thrown or fired.</summary>
    public static CombatCategory For(Skills.SkillType skill, bool ranged)
    {
        switch (skill)
        {
            case Skills.SkillType.ElementalMagic:
            case Skills.SkillType.BloodMagic: return CombatCategory.Spell;
            case Skills.SkillType.Bows:
            case Skills.SkillType.Crossbows: return CombatCategory.Ranged;
            case Skills.SkillType.Swords:
            case Skills.SkillType.Knives:
            case Skills.SkillType.Clubs:
            case Skills.SkillType.Polearms:
            case Skills.SkillType.Spears:
            case Skills.SkillType.Blocking:
            case Skills.SkillType.Axes:
            case Skills.SkillType.Unarmed:
            // Weapon skills, blocking and pickaxes read as melee unless the hit is thrown or
            // fired; any other skill has no category.
            case Skills.SkillType.Pickaxes: return ranged ? CombatCategory.Ranged : CombatCategory.Melee;
            default: return CombatCategory.None;
        }
    }

    public static CombatCategory For(Attack attack)
    {
        return WeaponAffixes.For(attack).Combat;
    }

    /// <summary>The subject an outgoing hit is for, as far as it has one at all.</summary>
    public static Subject DamageSubject(Skills.SkillType skill, bool ranged)
    {
        switch (For(skill, ranged))
        {
            case CombatCategory.Spell: return Subject.Spell;
            case CombatCategory.Melee: return Subject.Melee;
            default: return Subject.None;
        }
    }

    public static float DamageBonus(Skills.SkillType skill, bool ranged, StatSet stats)
    {
        return DamageBonus(For(skill, ranged), stats);
    }

    /// <summary>
    ///     Damage bonus for a category, together with the boss sigil's gift
    ///     for spells or attacks.
    /// </summary>
    public static float DamageBonus(CombatCategory category, StatSet stats)
    {
        if (stats == null) return 0;
        switch (category)
        {
            case CombatCategory.Spell:
                return stats.Get(Stat.DamagePct, Subjects.Of(Subject.Spell).Slotted())
                     + BossSigilPowers.SpellDamageGift(stats);
            case CombatCategory.Melee:
                return stats.Get(Stat.DamagePct, Subjects.Of(Subject.Melee, Subject.Attack).Slotted())
                     + BossSigilPowers.AttackDamageGift(stats);
            case CombatCategory.Ranged:
                return stats.Get(Stat.DamagePct, Subjects.Of(Subject.Ranged, Subject.Attack).Slotted())
                     + BossSigilPowers.AttackDamageGift(stats);
            default: return 0f;
        }
    }

    /// <summary>
    ///     Speed bonus for a category: cast speed for spells, attack speed for
    ///     melee, and the boss sigil's attack speed gift for both weapon kinds.
    /// </summary>
    public static float SpeedBonus(CombatCategory category, StatSet stats)
    {
        if (stats == null) return 0f;
        switch (category)
        {
            case CombatCategory.Spell: return stats.Get(Stat.CastSpeedPct) + BossSigilPowers.CastSpeedGift(stats);
            case CombatCategory.Melee: return stats.Get(Stat.MeleeAttackSpeedPct) + BossSigilPowers.AttackSpeedGift(stats);
            // Ranged gets no stat of its own here, only the sigil's attack speed gift.
            case CombatCategory.Ranged: return BossSigilPowers.AttackSpeedGift(stats);
            default: return 0f;
        }
    }

    /// <summary>The general stamina cost bonus, for no subject in particular.</summary>
    public static float BareCost(StatSet stats)
    {
        return stats != null ? stats.Get(Stat.CostPct) : 0f;
    }

    /// <summary>
    ///     Stamina cost bonus for a category; a spell's cut stops at 75%.
    /// </summary>
    public static float StaminaBonus(CombatCategory category, StatSet stats)
    {
        if (stats == null) return 0f;
        switch (category)
        {
            // The stacked cost bonus for casts and spells is floored at -0.75, so a spell always
            // costs at least a quarter of its stamina.
            case CombatCategory.Spell: return Mathf.Max(-0.75f, stats.Get(Stat.CostPct, Subjects.Of(Subject.Cast, Subject.Spell).Slotted()));
            case CombatCategory.Melee: return stats.Get(Stat.CostPct, Subjects.Of(Subject.Melee).Slotted());
            case CombatCategory.Ranged: return stats.Get(Stat.CostPct, Subjects.Of(Subject.Ranged).Slotted());
            default: return 0f;
        }
    }

    /// <summary>
    ///     The factor that moves a cast's stamina cost from the attack bonus it
    ///     was already given to the cast bonus it is owed; each is capped at -85%.
    /// </summary>
    public static float CastCostFactor(float attackApplied, float castBonus)
    {
        // Both bonuses are floored at -0.85 so the divisor stays at least 0.15. Example: attack
        // bonus -0.2 already applied, cast bonus -0.5 owed, factor 0.5 / 0.8 = 0.625, so a base of
        // 10 charged as 8 becomes 5.
        var applied = Mathf.Max(-0.85f, attackApplied);
        var bonus = Mathf.Max(-0.85f, castBonus);
        return (1f + bonus) / (1f + applied);
    }

    /// <summary>
    ///     The factor that adds a category's bonus on top of the bonus already
    ///     applied to an attack's stamina cost; each total is capped at -85%.
    /// </summary>
    public static float AdditionalCostFactor(float alreadyApplied, float categoryBonus)
    {
        // The category bonus is added to what was applied and the sum is floored, so stacking
        // never cuts the cost more than 85% in all. Example: applied -0.8 plus category -0.3 is
        // floored to -0.85, factor 0.15 / 0.2 = 0.75.
        var applied = Mathf.Max(-0.85f, alreadyApplied);
        var bonus = Mathf.Max(-0.85f, applied + categoryBonus);
        return (1f + bonus) / (1f + applied);
    }

    /// <summary>Whether the player is hovering or looking at an Azurite vein close by.</summary>
    private static bool AtAzurite(Character c)
    {
        var p = c as Player;
        if (p == null) return false;
        var hover = p.GetHoverObject();
        if (hover != null)
        {
            // The hovered object is tested through its Destructible parent when there is one, and
            // otherwise through its own transform.
            Component hit = hover.GetComponentInParent<Destructible>();
            if (hit == null) hit = hover.transform;
            if (RuneVein.IsAzurite(hit)) return true;
        }

        RaycastHit h;
        // Without an eye transform, a point 1.6 units above the player's feet stands in; the ray
        // reaches 3.5 units and ignores triggers.
        if (!Physics.Raycast(p.m_eye != null ? p.m_eye.position : p.transform.position + Vector3.up * 1.6f,
                p.GetLookDir(), out h, 3.5f, -5, QueryTriggerInteraction.Ignore)) return false;
        // The walk goes up the parents because the collider that is struck may sit on a child of
        // the vein.
        for (var t = h.collider.transform; t != null; t = t.parent)
            if (RuneVein.IsAzurite(t))
                return true;
        return false;
    }

    /// <summary>
    ///     Puts the category's, the tool's and the weapon's own stamina cost
    ///     bonuses on the local player's attack cost.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackStamina))]
    private static class Attack_GetAttackStamina_Category
    {
        private static void Postfix(Attack __instance, ref float __result)
        {
            // Only the local player's attacks that cost something are touched; a zero or negative
            // cost is left as it is.
            if (__result <= 0f || __instance?.m_character == null || __instance.m_character != Player.m_localPlayer) return;
            var stats = Progress.Current?.Stats;
            if (stats == null) return;

            var weapon = WeaponAffixes.For(__instance);

            // A pickaxe's swing is mining (and Azurite mining where a vein is
            // struck), an axe's is chopping, a harvesting attack is reaping.
            var toolCut = weapon.Kind == WeaponKind.Pickaxes
                ? stats.Get(Stat.CostPct, (AtAzurite(__instance.m_character)
                    ? Subjects.Of(Subject.Mine, Subject.Azurite) : Subjects.Of(Subject.Mine)).Slotted())
                : weapon.Kind == WeaponKind.Axes
                    ? stats.Get(Stat.CostPct, Subjects.Of(Subject.Chop).Slotted())
                    : __instance.m_harvest
                        ? stats.Get(Stat.CostPct, Subjects.Of(Subject.Reap).Slotted())
                        : 0f;

            var bonus = StaminaBonus(weapon.Combat, stats) + WeaponAffixes.CostBonus(weapon, stats) + toolCut;

            // Every other subject the hit answers to, apart from those already counted above.
            var alt = SecondaryAttacks.Secondary(__instance);
            var context = HitContext.Of(weapon,
                weapon.Combat == CombatCategory.Spell ? HitSource.Cast : HitSource.Swing,
                alt, ProjectileMods.IsProjectileAttack(__instance), ChargedAttacks.Ready,
                Slams.IsSlam(__instance) ? HitTag.Slam : HitTag.None);
            // Subjects already counted in the category, weapon and tool bonuses are left out here,
            // so no bonus is counted twice.
            bonus += stats.Get(Stat.CostPct, HitContext.Except(context,
                Subjects.Of(Subject.Attack), Subjects.Of(Subject.Melee), Subjects.Of(Subject.Ranged),
                Subjects.Of(Subject.Cast, Subject.Spell), Subjects.WeaponOnly(weapon), Subjects.Of(Subject.Mine),
                Subjects.Of(Subject.Chop), Subjects.Of(Subject.Reap), Subjects.Of(Subject.AltAttack),
                Subjects.Of(Subject.Fists)));

            // The attack-wide bonus is taken as the one already on the cost, and the factors below
            // are worked relative to it.
            var alwaysTotal = stats.Get(Stat.CostPct, Subjects.Of(Subject.Attack));
            if (weapon.Combat == CombatCategory.Spell)
            {
                // A cast pays its own bonus in place of the attack bonus already applied.
                __result *= CastCostFactor(alwaysTotal, bonus + BareCost(stats));
                return;
            }

            // A zero bonus gives a factor of 1, so the multiply is skipped.
            if (bonus != 0f) __result *= AdditionalCostFactor(alwaysTotal, bonus);
        }
    }
}
