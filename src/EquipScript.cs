namespace PassiveTree
{
    // What the player's held equipment is doing right now.
    public static class EquipScript
    {
        // The player is in the heavy attack of the weapon held: its secondary attack, still running.
        public static bool IsAttackHeavy(Player p)
        {
            return p != null && p.m_currentAttack != null && p.m_currentAttackIsSecondary;
        }
    }
}
