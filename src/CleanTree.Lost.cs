namespace PassiveTree;

// CleanTree.Build calls these three batches, but the first commit holds none of them: the nodes
// own11710-own11749 and the first two link batches were lost and cannot be written from anything
// in the code. They stand empty so the rest of the written tree compiles; Links22 still links to
// the lost nodes, so the fallback tree is incomplete until the batches are found.
public static partial class CleanTree
{
    static void Nodes56() { }
    static void Links1() { }
    static void Links2() { }
}
