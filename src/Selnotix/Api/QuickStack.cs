/*
 * Lets other mods host the quick-stack buttons and claim lock predicates that IsLocked consults.
 * It also reports the configured key prompts and whether the player has the TidyPack stat. Locks
 * live in one static dictionary keyed by owner GUID: a later Lock call by the same owner replaces
 * its predicate, and Unlock or a null predicate removes it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Selnotix.Api;
using PassiveTree;
using PassiveTree.Gear;
using PassiveTree.UI;
using static PassiveTree.Plugin;

namespace Selnotix.Api
{
    /// <summary>Quick stacking: the key prompts, the hosting of the buttons and the stack locks
    /// other mods may claim.</summary>
    public static class QuickStack
    {
        /// <summary>Host the quick-stack buttons. <paramref name="owner"/> is your mod's GUID.</summary>
        public static void HostButtons(string owner) => Pov.SetHost("quickstack", owner);

        /// <summary>The GUID hosting the quick-stack buttons this session.</summary>
        public static string ButtonsHostedBy => Pov.HostOf("quickstack");

        /// <summary>Claim a stack lock: while <paramref name="isLocked"/> returns true for a
        /// player and position, <see cref="IsLocked"/> reports it. Keyed by the calling mod's
        /// GUID (one per mod); pass null to release.</summary>
        public static void Lock(string owner, System.Func<Player, Vector2i, bool> isLocked)
        {
            // A null or empty owner is ignored, so no claim can be made or released under it.
            if (string.IsNullOrEmpty(owner)) return;
            // A null predicate has the same effect as Unlock.
            if (isLocked == null) locks.Remove(owner);
            else locks[owner] = isLocked;
        }

        /// <summary>Release <see cref="Lock"/>'s claim.</summary>
        public static void Unlock(string owner) { if (owner != null) locks.Remove(owner); }

        /// <summary>Any claimed lock reading true for this player and position.</summary>
        public static bool IsLocked(Player player, Vector2i position)
        {
            // With no player or no claims nothing is locked. Predicates are tried in dictionary
            // order and the first true stops the search, so later ones are not called.
            if (player == null || locks.Count == 0) return false;
            foreach (var matches in locks.Values)
                try { if (matches(player, position)) return true; }
                catch { /* a throwing claim skips, never blocks */ }
            return false;
        }

        /// <summary>Claimed locks, keyed by the claiming mod's GUID.</summary>
        private static readonly Dictionary<string, System.Func<Player, Vector2i, bool>> locks =
            new Dictionary<string, System.Func<Player, Vector2i, bool>>();

        /// <summary>The quick-stack key's prompt. Empty when the key is not configured.</summary>
        public static string StackKey => Plugin.QuickStackKey == null ? ""
            : Keys.Short(Plugin.QuickStackKey.Value);

        /// <summary>The sort key's prompt. Empty when the key is not configured.</summary>
        public static string SortKey => Plugin.SortBagKey == null ? ""
            : Keys.Short(Plugin.SortBagKey.Value);

        /// <summary>You have the Tidy Pack.</summary>
        public static bool Available => Progress.Current?.Stats?.Has(Stat.TidyPack) == true;
    }
}
