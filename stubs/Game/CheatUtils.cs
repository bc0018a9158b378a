// Stand-in for the host game: CheatUtils, the check for objects changed by cheating.
public static class CheatUtils
{
    public static bool IsCheated(ZDO zdo) => false;
}
