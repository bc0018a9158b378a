/*
 * Converts one armour total into armour, evasion and rune shield according to the active defence
 * base; Add sums such splits component by component.
 */
namespace PassiveTree;

// The mixed-base split: the existing armour-like total is divided by the active pair so armour,
// evasion, and runic forms keep it between them.
public struct DefenceValues
{
    public float Armour, Evasion, RuneShield;

    public static DefenceValues Split(
        float basis,
        DefenceBase kind,
        float evasion,
        float shield,
        float kept = 0f,
        float runeKept = -1f)
    {
        basis = DefenceMath.Safe(basis);
        evasion = DefenceMath.Safe(evasion);
        shield = DefenceMath.Safe(shield);
        kept = DefenceMath.Safe(kept);
        // A negative runeKept, the default, makes the rune share keep the same fraction as kept.
        float keptRune = runeKept < 0 ? kept : DefenceMath.Safe(runeKept);
        // A single base converts the whole basis, and a paired base converts half and keeps the
        // rest as armour. For example, basis 100, ArmourEvasion, evasion 2 and kept 0.1 give
        // armour 50 + 5 = 55 and evasion 100. Armour and any other value return the whole basis as
        // armour.
        return kind switch
        {
            DefenceBase.Evasion => new() { Armour = basis * kept, Evasion = basis * evasion },
            DefenceBase.RuneShield => new() { Armour = basis * keptRune, RuneShield = basis * shield },
            DefenceBase.ArmourEvasion => new()
            { Armour = basis * .5f + basis * .5f * kept, Evasion = basis * .5f * evasion },
            DefenceBase.ArmourRuneShield => new()
            { Armour = basis * .5f + basis * .5f * keptRune, RuneShield = basis * .5f * shield },
            DefenceBase.EvasionRuneShield => new()
            {
                Armour = basis * .5f * kept + basis * .5f * keptRune,
                Evasion = basis * .5f * evasion, RuneShield = basis * .5f * shield
            },
            _ => new() { Armour = basis }
        };
    }

    public void Add(DefenceValues value)
    {
        Armour += value.Armour;
        Evasion += value.Evasion;
        RuneShield += value.RuneShield;
    }
}
