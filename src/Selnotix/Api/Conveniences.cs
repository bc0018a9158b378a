using Selnotix.Api;
using PassiveTree;
using PassiveTree.UI;
using static PassiveTree.Plugin;

namespace Selnotix.Api
{
    /// <summary>Player conveniences Path of Selnotix offers.</summary>
    public static class Conveniences
    {
        /// <summary>Whether crafting may draw from nearby chests.</summary>
        public static bool CraftFromChests => ChestRadius.Taken;

        /// <summary>The chest-crafting radius of one station (0 while crafting from chests is
        /// off).</summary>
        public static float ChestReach(CraftingStation station) =>
            ChestRadius.Taken ? ChestRadius.Reach(station) : 0f;

        /// <summary>Show or hide the craft-reach circle.</summary>
        public static bool ChestCircleShown { get => ChestRadius.Showing; set => ChestRadius.Showing = value; }
    }
}
