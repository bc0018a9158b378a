using System.Collections.Generic;
using System.Linq;

namespace PassiveTree
{
    // Decides which nodes a walk over the tree may move on through.
    public static class TreeTraversal
    {
        // A Mastery is a traversal sink: it can be reached, but a walk never moves on through it.
        public static bool CanExpand(string id)
        {
            Node node;
            // An id not in Tree.Nodes cannot be expanded either.
            return Tree.Nodes.TryGetValue(id, out node) && node.Size != NodeSize.Mastery;
        }

        public static IEnumerable<string> Outgoing(Node n)
        {
            // Mastery nodes yield no neighbours, matching CanExpand.
            return n.Size == NodeSize.Mastery ? Enumerable.Empty<string>() : Tree.Around(n);
        }
    }
}
