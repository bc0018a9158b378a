// Stand-in for the host game: SE_Harpooned, the status effect of a harpoon line.
public class SE_Harpooned : StatusEffect { }
