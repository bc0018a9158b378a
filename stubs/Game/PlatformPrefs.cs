// Stand-in for the host game: PlatformPrefs, the stored player preferences.
public static class PlatformPrefs
{
    public static int GetInt(string key, int defaultValue = 0) => defaultValue;
}
