/*
 * Reports whether a non-empty item ID is a retired material.
 */
using PassiveTree.RunicCraft;

namespace PassiveTree.Loot;

public static class RetiredItems
{
    public static bool Is(string id) { return !string.IsNullOrEmpty(id) && Defs.RetiredMaterial(id); }
}
