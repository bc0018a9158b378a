/*
 * Tiers once counted the other way round. A plug-in built against an older build of this
 * assembly still passes and reads tiers in that order, so the API turns them at its edge: content
 * tiers n <-> count+1-n, tier arrays reversed, item tier names flipped (TierNames.Flip).
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PassiveTree.Loot;

namespace Selnotix.Api
{
    internal static class ApiTiers
    {
        static readonly Dictionary<Assembly, bool> seen = new Dictionary<Assembly, bool>();

        /// <summary>Whether the caller was built against an older build of this assembly than the
        /// running one; this assembly itself and unknown callers count as current.</summary>
        internal static bool Old(Assembly caller)
        {
            var own = typeof(ApiTiers).Assembly;
            if (caller == null || caller == own) return false;
            lock (seen)
            {
                if (seen.TryGetValue(caller, out var old)) return old;
                var me = own.GetName();
                old = false;
                foreach (var r in caller.GetReferencedAssemblies())
                    if (r.Name == me.Name && r.Version != null && me.Version != null && r.Version < me.Version) old = true;
                seen[caller] = old;
                return old;
            }
        }

        /// <summary>A content tier (1..count) in the caller's order to the current one.</summary>
        internal static int ContentIn(int tier, int count, bool old) =>
            old && count > 0 ? count + 1 - Math.Max(1, Math.Min(tier, count)) : tier;

        /// <summary>A current content tier to the caller's order.</summary>
        internal static int ContentOut(int tier, int count, bool old) => ContentIn(tier, count, old);

        /// <summary>A per-tier array in the caller's order to the current one, as a copy when
        /// turned.</summary>
        internal static T[] ArrayIn<T>(T[] tiers, bool old)
        {
            if (!old || tiers == null) return tiers;
            var turned = (T[])tiers.Clone();
            Array.Reverse(turned);
            return turned;
        }

        internal static T[] ArrayOut<T>(T[] tiers, bool old) => ArrayIn(tiers, old);

        /// <summary>An item tier name in the caller's order to the current one.</summary>
        internal static string ItemIn(string tier, bool old) => old ? TierNames.Flip(tier) : tier;

        internal static string ItemOut(string tier, bool old) => ItemIn(tier, old);
    }
}
