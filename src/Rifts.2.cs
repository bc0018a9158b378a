using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static class Rifts
    {
        public const string EyeId = "PT_Jewel_EyeBetweenWorlds";
        public const string RiftName = "Rift of the Eye";

        /// <summary>
        /// Only portal nodes that are not jewel slots count as targets; an empty tree gives an
        /// empty list.
        /// </summary>
        public static List<string> Targets()
        {
            List<string> ids = new List<string>();
            foreach (Node node in Tree.Nodes.Values)
                if (node.Size == NodeSize.Portal && !JewelReveal.IsJewelSlot(node)) ids.Add(node.Id);
            // Ordinal sort keeps the target list in the same order on every machine, whatever the
            // dictionary order or culture.
            ids.Sort(StringComparer.Ordinal);
            return ids;
        }
    }
}
