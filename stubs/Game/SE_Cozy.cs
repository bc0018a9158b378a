// Stand-in for the host game: SE_Cozy, the comfort status effect.
public class SE_Cozy : SE_Stats { }
