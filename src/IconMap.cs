/*
 * Where each icon stands in the icon atlas (PassiveTree.icons.png, 16 tiles a row): by group name,
 * by node name and by stat, and which tiles are painted rather than tintable.
 */
using System.Collections.Generic;

namespace PassiveTree
{
    public static class IconMap
    {
        // The atlas itself is not among the shipped resources, and nothing in src/ says which
        // tile holds which icon, so the tables start empty: every lookup misses and the callers
        // take their own fallbacks.
        public static readonly Dictionary<string, int> ByGroup = new Dictionary<string, int>();
        public static readonly Dictionary<string, int> ByName = new Dictionary<string, int>();
        public static readonly Dictionary<Stat, int> ByStat = new Dictionary<Stat, int>();
        public static readonly HashSet<int> Colour = new HashSet<int>();
    }
}
