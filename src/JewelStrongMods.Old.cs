using System.Collections.Generic;

namespace PassiveTree
{
    // Gate for strong jewel mods: strong mods may only be socketed into
    // notables, keystones and masteries.
    public static class JewelStrongMods
    {
        // The strong stats. Attr-sugar keys are folded through Attrs.Live
        // first so they do not slip the Set lookup.
        public static readonly HashSet<Stat> Stats = new HashSet<Stat> {
            // EXTRA COPIES
            Stat.ExtraProjectiles, Stat.ExtraArrows, Stat.ExtraBolts,
            Stat.LoadedBolts, Stat.ExtraArrowsKeystone,
            Stat.AdditionalProjectileChance,
            // PROJECTILE INTERACTIONS
            Stat.ProjectilePierce, Stat.ProjectilePierceChance,
            Stat.ProjectileChain, Stat.ProjectileChainChance, Stat.ProjectileBounce,
            Stat.ProjectileBounceChance, Stat.ProjectileReturn, Stat.AllProjectilesReturn,
            Stat.ProjectileChainCreated, Stat.ProjectileWallChain, Stat.EquipmentQuiverBolts,
            // COMBO COUNTS
            Stat.ExtraStrikes, Stat.StrikeCritDouble, Stat.PhantomStrikeChain,
            Stat.RepeatChance,
            // STRUCTURAL SLOT GRANTS
            Stat.EquipmentSlots, Stat.TrinketHandSlot, Stat.MasterySlot,
            Stat.InventorySlotsFlat,
            // INT ECONOMY
            Stat.Limit, Stat.SeriesLimit,
            // COPY COUNTS
            Stat.WeakSpotCount, Stat.CellStacks,
            // Resistance cap headroom
            Stat.ResistanceCap,
            // INT DOUBLE JUMP (movement)
            Stat.DoubleJump,
            // WALL JUMP (movement)
            Stat.WallJump
        };

        public static bool IsStrong(Stat s)
        {
            Stat live = Attrs.Live(s);
            // Both the raw key and its folded form are checked, so a strong stat counts whether it
            // was saved under its sugar key or its live key; StatText.IsFlag marks any flag-style
            // live stat as strong too.
            return Stats.Contains(s) || Stats.Contains(live) || StatText.IsFlag(live);
        }
        public static bool IsStrong(Mod m) { return IsStrong(m.Key); }
        public static bool AnyStrong(IEnumerable<Mod> mods)
        {
            if (mods != null)
                foreach (Mod m in mods)
                    if (IsStrong(m)) return true;
            return false;
        }
        // A LINE carries strong mods when ANY socket alternative does.
        public static bool AnyStrong(Node n)
        {
            if (n == null) return false;
            // The node's own mods and every non-null option are tested; one strong alternative is
            // enough to mark the whole node.
            if (AnyStrong(n.Mods)) return true;
            if (n.Options != null)
                foreach (NodeOption o in n.Options)
                    if (o != null && AnyStrong(o.Mods)) return true;
            return false;
        }

        // Node sizes that may carry strong mods: notables, keystones and
        // masteries.
        public static bool CarriesStrong(NodeSize s)
        {
            return s == NodeSize.Notable || s == NodeSize.Keystone || s == NodeSize.Mastery;
        }
        /// <summary>
        /// A null target never carries strong mods, so only non-strong mods pass for it.
        /// </summary>
        public static bool CarriesStrong(Node n) { return n != null && CarriesStrong(n.Size); }

        // The gate, for a CANDIDATE mod (strong mods on notables/keystones/
        // masteries only; everything else unchanged).
        public static bool Allowed(Node target, Mod m) { return !IsStrong(m) || CarriesStrong(target); }
        // for a candidate SOURCE node (its mods + graft options; whole line)
        public static bool Allowed(Node target, IEnumerable<Mod> mods)
        {
            // The target test comes first, so notables, keystones and masteries accept any source
            // without its mods being scanned.
            return CarriesStrong(target) || !AnyStrong(mods);
        }
        public static bool Allowed(Node target, Node source)
        {
            return CarriesStrong(target) || !AnyStrong(source);
        }

        // For saved ref strings: the REF's Stat ("Stat|tierRoll") against
        // the strong set (live-folded first).
        public static bool IsStrongRef(string modRef)
        {
            // Null or empty refs are treated as not strong.
            if (string.IsNullOrEmpty(modRef)) return false;
            // Only the text before the first bar is the Stat; a ref with no bar is taken whole, so
            // "ExtraArrows" and "ExtraArrows|3" give the same answer.
            int bar = modRef.IndexOf('|');
            Stat s;
            // Enum.TryParse also accepts numeric text, so "12|..." parses to whatever Stat has
            // that value; an unknown name or malformed text is simply not strong.
            return System.Enum.TryParse(bar < 0 ? modRef : modRef.Substring(0, bar), out s)
                && IsStrong(s);
        }
    }
}
