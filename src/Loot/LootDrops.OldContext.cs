/*
 * Declares an empty nested Context class inside the static LootDrops class.
 */
namespace PassiveTree.Loot
{
    public static class LootDrops
    {
        public class Context
        {
        }
    }
}
