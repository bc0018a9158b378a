/*
 * Defines a technique gem that replaces the held weapon's Attack slot with a heavier copy of that
 * same attack. Strike builds the copy by cloning the weapon's own Attack and multiplying its
 * stamina cost and stagger by the gem's numbers. The static constructor adds a speed hook that
 * slows only attacks Strike recognises. OwnGems publishes the definition that supplies the
 * "share", "stagger", "speed" and "cost" values read through Strike.P, so the definition must
 * carry all four keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gems;

namespace PassiveTree;

/// <summary>
///     The technique gem: the attack of the weapon you HOLD becomes a mighty blow - the
///     weapon's damage scaled up, staggering harder, at slower speed, for more stamina.
///     Replaces the weapon's own Attack slot.
/// </summary>
public static class MightyBlow
{
    public const string Id = "tech-heavy-strike";

    /// <summary>
    /// The factory lambda only calls Strike.P when an attack is built, not while this field
    /// initialises, so Strike is already assigned by the time the lambda reads it.
    /// </summary>
    internal static readonly MeleeTech Strike = MeleeTech.Make(
        Id, Stat.MightyBlow, secondary: false,
        AnyWeapon,
        (_, own) =>
        {
            // The cost scales the weapon's own stamina, the stagger the weapon's own stagger.
            Attack a = own.Clone();
            // Cloning keeps every other setting of the weapon's attack. With the numbers set in
            // OwnGems, an attack that costs 10 stamina costs 15, and a stagger multiplier of 1
            // becomes 2.
            a.m_attackStamina = own.m_attackStamina * Strike.P("cost");
            a.m_staggerMultiplier = own.m_staggerMultiplier * Strike.P("stagger");
            return a;
        });

    static bool AnyWeapon(WeaponKind k) => k != WeaponKind.None;

    static MightyBlow()
    {
        // Each hook receives the current speed factor. Attacks that are not Strike pass through
        // unchanged, while Strike's factor is scaled: a factor of 1.0 becomes 0.7 with the speed
        // set in OwnGems.
        MeleeSkillsB.Speeds.Add((p, a, f) => Strike.Is(a) ? f * Strike.P("speed") : f);
    }

    internal static IEnumerable<GemDef> OwnGems()
    {
        // Grants builds one flag over every subject any WeaponKind maps to, with None and
        // duplicates removed.
        var d = new GemDef
        {
            Id = Id,
            Name = "Mighty Blow",
            Role = Role.Technique,
            Replaces = ActionSlot.Attack,
            Weapons = "Any weapon or bare hands",
            Tags = Tag.Damage | Tag.Hit | Tag.Ailment | Tag.Knockback,
            Chips = new[] { Subject.PrimaryAttack },
            Glyph = "v2:stagger",
            Text = "The attack of the weapon in your hands - any weapon, or bare fists - becomes a mighty blow: " +
                   "{share} of the weapon's damage and ×{stagger} stagger, at ×{speed} speed, for {cost} of its stamina.",
            Grants = new[]
            {
                GemCatalog.Flag(Stat.MightyBlow,
                    ((WeaponKind[])Enum.GetValues(typeof(WeaponKind)))
                    .Select(Subjects.OfKind)
                    .Where(c => c != Subject.None)
                    .Distinct()
                    .ToArray()),
            },
            WeaponDamage = 1.6f,
        };
        // These names fill the {placeholders} in Text and are the keys Strike.P reads.
        d.Num("share", 1.6f, pct: true)
            .Num("stagger", 2f)
            .Num("speed", 0.7f)
            .Num("cost", 1.5f, pct: true);
        foreach (string k in new[] { "share", "stagger", "speed", "cost" })
        {
            d.Fixed.Add(k);
        }

        d.PaysWeapon("cost");
        yield return d;
    }
}
