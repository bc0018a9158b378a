using System.Collections.Generic;
using System.Linq;

namespace PassiveTree
{
    // How the passive tree is walked: which nodes keep their edges in the graph.
    public static class TreeTraversal
    {
        // A node can be expanded from only if it exists and is not a mastery tile.
        public static bool CanExpand(string id) => Tree.Nodes.TryGetValue(id, out Node node) && node.Size != NodeSize.Mastery;

        // What you could reach from this node at all: nothing, for a mastery tile.
        public static IEnumerable<string> Outgoing(Node n) => n.Size == NodeSize.Mastery ? Enumerable.Empty<string>() : Tree.Around(n);
    }
}
