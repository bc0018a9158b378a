/*
 * The public words of a WeaponType: its stat sector, grip, kind of fight and style, the built-in
 * weapon families it may borrow from, and one language's words. Zero is "not chosen" for the
 * sector, grip and fight, which a type must choose; the default style is none, and the default
 * family is Any, which borrows nothing.
 */
namespace Selnotix.Api
{
    /// <summary>The stat sector, in the order of the sector words ("", str, dex, int, str-dex,
    /// dex-int, str-int).</summary>
    public enum WeaponAttributes { Unset, Strength, Dexterity, Intelligence, StrengthDexterity, DexterityIntelligence, StrengthIntelligence }

    /// <summary>How the weapon is held.</summary>
    public enum WeaponGrip { OneHanded = 1, TwoHanded, Ranged }

    /// <summary>The kind of fight it serves.</summary>
    public enum WeaponFight { Melee = 1, Ranged, Spell }

    /// <summary>The way it strikes; None by default.</summary>
    public enum WeaponStyle { None, Shooting, Magical, Throwing }

    /// <summary>A built-in weapon family; Any names none.</summary>
    public enum PovWeapon { Any, Swords, Knives, Clubs, Polearms, Spears, Axes, Bows, Crossbows, ElementalMagic, BloodMagic, Scepters, Pickaxes, Fists, Torch }

    /// <summary>A weapon type's words in one language; a missing word is left empty.</summary>
    public sealed class WeaponTypeWords
    {
        public string Name;
        public string Single;
        public string Adjective;
        public string With;
        public string Of;
    }
}
