// Stand-in for the host game: ZLog, the game's log (written to standard output).

public static class ZLog
{
    public static void Log(object o) => System.Console.WriteLine(o);
    public static void LogWarning(object o) => System.Console.WriteLine(o);
    public static void LogError(object o) => System.Console.WriteLine(o);
}
