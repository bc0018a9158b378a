using System.Collections.Generic;

namespace PassiveTree;

/// <summary>
/// The magic shield bases: which item ids are magic shields, which affixes they may roll and the
/// random profile each base adds to its tags. This build ships no magic shield base, so every
/// question is answered for an empty set: no id is a base, no affix is in the pool, no profile.
/// </summary>
public static class MagicShield
{
    /// <summary>Base id to its random profile tag.</summary>
    public static readonly Dictionary<string, string> Bases = new Dictionary<string, string>();

    /// <summary>Affix ids a magic shield may roll.</summary>
    public static readonly HashSet<string> Pool = new HashSet<string>();

    public static bool IsBase(string id) => id != null && Bases.ContainsKey(id);

    public static bool InPool(string affixId) => affixId != null && Pool.Contains(affixId);

    public static string ProfileOf(string id) => id != null && Bases.TryGetValue(id, out var profile) ? profile : null;
}
