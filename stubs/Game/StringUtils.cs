// Stand-in for the host game: StringUtils, names found back from their hashes.
public static class StringUtils
{
    public static string StringFromHash(int hash) => null;
}
