namespace PassiveTree
{
    /// <summary>
    /// The debug buttons of the tree window (shown with the DebugButtons setting): points, XP and
    /// levels for the current character, and the two resets.
    /// </summary>
    public static class ModAPI
    {
        public static void AddPoints(int n)
        {
            var p = Progress.Current;
            if (p == null) return;
            p.BonusPoints += n;
            p.AfterChange();
        }

        public static void AddXP(float amount) => Progress.Current?.AddXp(amount, "debug");

        /// <summary>Gives exactly the XP that the next n levels need.</summary>
        public static void AddLevel(int n)
        {
            var p = Progress.Current;
            if (p == null) return;
            for (int i = 0; i < n; i++) p.AddXp(System.Math.Max(0f, p.XpToNext - p.Xp), "debug");
        }

        public static void ResetTree() => Progress.Current?.ResetTreeFree();

        public static void ResetAll()
        {
            var p = Progress.Current;
            if (p != null) MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, p.ResetAll());
        }
    }
}
