namespace PassiveTree.UI
{
	/// <summary>
	/// A window that draws a class map: each ClassNodeView hands its pointer events to its host
	/// (the tree window, the path picker, the Halls class window). Right is true for a right click.
	/// </summary>
	public interface IClassTreeHost {
		void ClassNodeEnter(TreeWindow.ClassNodeView v);
		void ClassNodeExit(TreeWindow.ClassNodeView v);
		void ClassNodeClick(TreeWindow.ClassNodeView v, bool right);
	}
}
