/*
 * The changes a registered support gem can make to the gem it supports: "More" ones multiply,
 * "Increased" ones add.
 */
namespace Selnotix.Api
{
    /// <summary>One change a support makes, valued by one of its params.</summary>
    public enum SupportChange
    {
        MoreDamage,
        IncreasedArea,
        IncreasedDuration,
        MoreCost,
        MoreCooldown,
        MoreAilmentBuildup,
        IncreasedMinionLife,
        MoreMinionDamage,
        IncreasedKnockback,
        IncreasedEffect,
        IncreasedCurseEffect,
        MoreShockChance,
    }
}
