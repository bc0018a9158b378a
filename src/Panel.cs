/*
 * Holds a single compile-time string constant named Home.
 */
namespace PassiveTree
{
    public static class Panel
    {
        public const string Home = "";
    }
}
