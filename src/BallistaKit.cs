/*
 * Sets up an admin-only "ballista" dev kit. Run refuses unless a network instance exists and the
 * local player is its admin or host. Otherwise it joins with newlines the result strings of five
 * KitTools calls: the rare siege hammer with HammerRows, an arbalest, 100 iron bolts, the Clusters
 * nodes filtered by Builds, and three Greydwarf targets at 20. A Harmony postfix on
 * Terminal.InitTerminal registers Run under the name "ballista" with its description.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Ballista kit. Hammer rows, arbalest, bolts, siege clusters, targets.
    /// </summary>
    public static class BallistaKit
    {
        /// <summary>
        /// Row ids handed with the siege hammer to KitTools.Item.
        /// </summary>
        public static readonly string[] HammerRows =
        {
            "siegehammer.limit",
            "siegehammer.damage",
            "siegehammer.inherit",
            "siegehammer.firerate",
            "siegehammer.reload",
            "siegehammer.boltsave",
        };

        /// <summary>
        /// Cluster ids handed to KitTools.Nodes together with Builds as the node filter.
        /// </summary>
        public static readonly string[] Clusters = { "k740", "k600", "k542" };

        /// <summary>True for the nodes that touch a ballista.</summary>
        internal static bool Builds(Node n) => n.Mods != null
            && n.Mods.Any(m => m.Overs != null && m.Overs.Any(o => o == Subject.Ballista || o == Subject.Construct));

        public static string Run(Player p, string[] args)
        {
            if (ZNet.instance == null || !ZNet.instance.LocalPlayerIsAdminOrHost())
                return "only the server's admin or host can use kits";
            return string.Join("\n", new[]
            {
                KitTools.Item(p, "PT_SiegeHammer", 1, ItemRarity.Rare, HammerRows),
                KitTools.Item(p, "CrossbowArbalest", 1),
                KitTools.Item(p, "BoltIron", 100),
                KitTools.Nodes(p, Clusters, Builds),
                KitTools.Targets(p, "Greydwarf", 3, 20f, ItemRarity.Common)
            });
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        static class Register
        {
            static void Postfix() => DevKits.Register("ballista",
                "siege hammer with the ballista rows, arbalest and bolts, the ballista clusters taken, 3 targets at 20 m",
                Run);
        }
    }
}
