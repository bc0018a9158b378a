/*
 * Lists edit commands, None = 0 through Transpose = 22; a SearchEdit that is never set reads as
 * None.
 */
namespace PassiveTree.UI
{
	public enum SearchEdit
	{
		None, SelectAll, Copy, Cut, Paste, Undo, Redo, Left, Right, WordLeft, WordRight, Start, End, Backspace, Delete, DeleteWordLeft, DeleteWordRight, DeleteStart, DeleteEnd, Finish, Cancel, Yank, Transpose
	}
}
