namespace PassiveTree.Encounters.Halls;

/// <summary>One hall bonus: what it buys, in which scope, and what one unit
/// of it weighs.</summary>
public sealed class BonusDef
{
    public Bonus Id;
    public Source Scope;
    /// <summary>Percentage points one unit buys. A Promise bonus reads it off its key
    /// at run time instead - see <see cref="PerNow"/>.</summary>
    public float Per;
    /// <summary>
    /// Units a bonus may take unless set otherwise.
    /// </summary>
    public int Max = 3;
    public int Value;
    public bool Chance;
    /// <summary>Read through <see cref="PerNow"/>: the tuning key's number wins
    /// when it is set.</summary>
    public bool Promise;
    public PayAt Pay;
    public string Key;
    public string Name;
    public string Text;
    /// <summary>The number one unit is worth: the tuning key's when the bonus
    /// is a promise and the key is set, the shipped number else.</summary>
    public float PerNow
    {
        get
        {
            if (!Promise)
            {
                return Per;
            }
            float told = Tunables.Of("halls.boon." + Key);
            // A key at zero or below counts as unset and the shipped Per is used; for example a
            // key of 4 gives 4, a key of 0 gives Per.
            return told > 0f ? told : Per;
        }
    }
}

/// <summary>One hall hazard: its limits, its risk weight and what one unit
/// of it is worth.</summary>
public sealed class HazardDef
{
    public Hazard Id;
    public bool Floor;
    public int Max;
    public int Risk;
    public float Per;
    public string Key;
    public string Name;
    public string Text;
}
