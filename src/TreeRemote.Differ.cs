using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Configuration;
using UnityEngine;

namespace PassiveTree
{
    // The tree the passives panel draws. A built-in tree ships inside the dll; a newer one
    // replaces it, and the panel is rebuilt or updated in place from it.
    public static partial class TreeRemote
    {

        /// <summary>
        /// Fills the per-node marks for the waiting tree. Nodes that exist only in the new tree get
        /// no mark, and position or size changes are left out on purpose.
        /// </summary>
        static void Differ(Data was, Data now)
        {
            pendingDiff.Clear();
            if (was == null || now == null)
            {
                return;
            }

            // Keyed by the new tree, although the name says old; a lookup miss means the node was
            // removed.
            Dictionary<string, Node> olds = new Dictionary<string, Node>(now.Nodes.Count, StringComparer.Ordinal);
            foreach (Node node in now.Nodes)
            {
                olds[node.Id] = node;
            }

            foreach (Node then in was.Nodes)
            {
                Node node;
                if (!olds.TryGetValue(then.Id, out node))
                {
                    pendingDiff[then.Id] = Diff.Removed;
                    continue;
                }

                // What the passive says and what it gives, short of where it stands. The
                // options count too: a node that gained a choice reads differently.
                bool changed = then.Name != node.Name || !SameMods(then.Mods, node.Mods)
                    || (then.Options == null ? 0 : then.Options.Count) != (node.Options == null ? 0 : node.Options.Count)
                    || (was.Categories.TryGetValue(then.Id, out string oldCat) ? oldCat : null) != (now.Categories.TryGetValue(then.Id, out string newCat) ? newCat : null);
                // Bounded by the new tree's count; the count check above already forces a
                // difference when the counts differ, so indexing the old list stays in range.
                for (int i = 0; !changed && i < (node.Options == null ? 0 : node.Options.Count); i++)
                {
                    changed = then.Options[i].Name != node.Options[i].Name
                        || !SameMods(then.Options[i].Mods, node.Options[i].Mods);
                }
                if (changed)
                {
                    pendingDiff[then.Id] = Diff.Changed;
                }
            }
        }
    }
}
