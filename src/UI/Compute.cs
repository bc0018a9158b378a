namespace PassiveTree.UI
{
    /// <summary>The plug-in log for the per-frame measurements (CraftPerf).</summary>
    internal static class Compute
    {
        internal static void Log(string text) => Plugin.Log?.LogInfo(text);
    }
}
