/*
 * Holds one constant string key; const values are copied into calling assemblies when they are
 * built.
 */
namespace PassiveTree
{
    public static class LinkWarden
    {
        public const string Key = "asc-link-warden";
    }
}
