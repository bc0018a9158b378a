/*
 * Decides which jewel modifiers count as strong and whether a tree node may hold them. A stat
 * counts as strong when it, or the stat Attrs.Live maps it to, is in the set, or when
 * StatText.IsFlag holds for that mapped stat. The checks then widen from a stat to a mod, a mod
 * list, a node with its options, and a textual mod reference. The Allowed overloads combine this
 * with the target node's size.
 */
using System.Collections.Generic;

namespace PassiveTree;

// Strong mods may only sit on notable, keystone and mastery nodes.

public static class JewelStrongMods
{
    public static readonly HashSet<Stat> Stats = new()
    {
        Stat.ExtraProjectiles, Stat.ExtraArrows, Stat.ExtraBolts,
        Stat.LoadedBolts, Stat.ExtraArrowsKeystone,
        Stat.AdditionalProjectileChance, Stat.ProjectilePierce,
        Stat.ProjectilePierceChance, Stat.ProjectileChain,
        Stat.ProjectileChainChance, Stat.ProjectileBounce,
        Stat.ProjectileBounceChance, Stat.ProjectileReturn,
        Stat.AllProjectilesReturn, Stat.ProjectileChainCreated,
        Stat.ProjectileWallChain, Stat.EquipmentQuiverBolts, Stat.ExtraStrikes,
        Stat.StrikeCritDouble, Stat.PhantomStrikeChain, Stat.RepeatChance,
        Stat.EquipmentSlots, Stat.TrinketHandSlot, Stat.MasterySlot,
        Stat.InventorySlotsFlat, Stat.Limit, Stat.SeriesLimit,
        Stat.WeakSpotCount, Stat.CellStacks, Stat.ResistanceCap,
        Stat.DoubleJump, Stat.WallJump,
    };

    public static bool IsStrong(Stat s)
    {
        var live = Attrs.Live(s);
        return Stats.Contains(s) || Stats.Contains(live) || StatText.IsFlag(live);
    }

    public static bool IsStrong(Mod m) => IsStrong(m.Key);

    public static bool AnyStrong(IEnumerable<Mod> mods)
    {
        // A null list holds no strong mod, so it yields false instead of throwing.
        if (mods != null)
            foreach (var m in mods)
                if (IsStrong(m)) return true;
        return false;
    }

    public static bool AnyStrong(Node n)
    {
        if (n == null) return false;
        // The node's own mods are checked first, then each non-null option's mods, so one strong
        // mod in any option marks the whole node as strong.
        if (AnyStrong(n.Mods)) return true;
        if (n.Options != null)
            foreach (var o in n.Options)
                if (o != null && AnyStrong(o.Mods)) return true;
        return false;
    }

    public static bool CarriesStrong(NodeSize s) =>
        s is NodeSize.Notable or NodeSize.Keystone or NodeSize.Mastery;
    /// <summary>
    /// A null node never carries strong mods, so the Allowed overloads refuse any strong mod for a
    /// null target.
    /// </summary>
    public static bool CarriesStrong(Node n) => n != null && CarriesStrong(n.Size);

    /// <summary>
    /// A mod that is not strong is allowed on any node, including a null one.
    /// </summary>
    public static bool Allowed(Node target, Mod m) => !IsStrong(m) || CarriesStrong(target);
    public static bool Allowed(Node target, IEnumerable<Mod> mods) =>
        CarriesStrong(target) || !AnyStrong(mods);
    public static bool Allowed(Node target, Node source) =>
        CarriesStrong(target) || !AnyStrong(source);

    // A bare stat, or a stat followed by "|" and more; only the part
    // before the "|" names the stat.
    public static bool IsStrongRef(string modRef)
    {
        if (string.IsNullOrEmpty(modRef)) return false;
        int cut = modRef.IndexOf('|');
        // For "X|extra" the cut is at index 1, so only "X" is parsed. A reference that does not
        // parse counts as not strong.
        return Attrs.ParseStat(cut < 0 ? modRef : modRef.Substring(0, cut), out var s) && IsStrong(s);
    }
}
