namespace PassiveTree
{
    /// <summary>
    /// What is left in one airborne stretch. A wall jump needs a wall near
    /// enough and is chosen first; a double jump is the fallback. Each is
    /// good once until the charges are reset.
    /// </summary>
    internal sealed class AirJumpCharges
    {
        private bool wallUsed;
        private bool doubleUsed;

        public void Reset()
        {
            wallUsed = doubleUsed = false;
        }

        public int Choose(bool wall, bool doubleJump, bool nearWall)
        {
            // Returns 1 for a wall jump, 2 for a double jump, or 0 for none.
            if (wall && !wallUsed && nearWall) return 1;
            if (doubleJump && !doubleUsed) return 2;
            return 0;
        }

        public void Spend(int choice)
        {
            if (choice == 1) wallUsed = true;
            else if (choice == 2) doubleUsed = true;
        }
    }
}
