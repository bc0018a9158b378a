namespace PassiveTree
{
    /// <summary>
    /// Cooldowns of a stat's triggered effect for the local player, stored through `OwnerCooldowns`.
    /// </summary>
    public static class RowCooldowns
    {
        public const string Prefix = "cd:";

        /// <summary>The cooldown's key: the stat and its trigger.</summary>
        public static string Family(Stat stat, Trigger t)
        {
            // For example `Family` yields "cd:" plus the stat's name, ":" and the trigger's name,
            // all sharing one prefix that `Reset` can clear.
            return Prefix + stat + ":" + t;
        }

        public static bool Ready(Stat stat, Trigger t, float seconds)
        {
            // Uses the local player; with none, `OwnerCooldowns` reports ready and `Start` does
            // nothing.
            return OwnerCooldowns.Ready(Player.m_localPlayer, Family(stat, t), seconds);
        }

        public static void Start(Stat stat, Trigger t)
        {
            OwnerCooldowns.Start(Player.m_localPlayer, Family(stat, t));
        }
    }
}
