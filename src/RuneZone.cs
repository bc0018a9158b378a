/*
 * Holds a compile-time switch; because Enabled is const false, branches guarded by it never run.
 */
namespace PassiveTree
{
    public static class RuneZone
    {
        public const bool Enabled = false;
    }
}
