/*
 * Filters gems and uniques for a preview of the build. While On is false, Gem and Unique both
 * answer true for every id, and they only consult their fixed sets when On is true.
 */
using System.Collections.Generic;

namespace PassiveTree;

// Preview-only view of the open build, for reading the wider card grid. When On, only the listed
// gems pass and the listed uniques are hidden. Flip On false to get back the gated grid.
internal static class PreviewBuild
{
    public static readonly bool On = false;

    private static readonly HashSet<string> gems = new HashSet<string>
    {
        "activate-air-aura", "activate-aura", "activate-block", "activate-crit", "activate-hit",
        "activate-kill-bleeding", "activate-kill-burning", "activate-parry", "ailment-burst",
        "aura-curses", "aura-self", "bat-proc", "bat", "buildup", "chain", "curse-armour",
        "curse-break", "curse-elements", "curse-enfeeble", "curse-poison", "curse-spirit", "curse-stagger",
        "curse-time", "duration", "echo", "economy", "effect-death-bleed", "effect-death-fire",
        "effect-fire", "effect-rain", "effect-retort", "effect-target-life", "endurance-aura",
        "extra-projectile", "ice-on-adrenaline", "ice-shards", "knockback", "minion-life", "mirror",
        "parry-heal", "pierce", "poison-aura", "renewal-aura", "rune-aura", "staff", "storm-proc",
        "support-curse-power", "support-heart", "support-shock", "wide",
    };

    private static readonly HashSet<string> uniques = new HashSet<string> { "PT_Unique_GrudgeHelm" };

    /// <summary>
    /// Gem is an allow-list check. With On true, "chain" passes and any id outside the set fails,
    /// and ids must match exactly, including case.
    /// </summary>
    public static bool Gem(string id) { return !On || gems.Contains(id); }
    /// <summary>
    /// Unique inverts the test into a deny-list. With On true, PT_Unique_GrudgeHelm returns false
    /// and every other id returns true.
    /// </summary>
    public static bool Unique(string id) { return !On || !uniques.Contains(id); }

    // In preview the proc chance is shown as zero instead of the live value.
    public static float Chance(float chance) { return On ? 0f : chance; }
}
