/*
 * The rarity an ItemSpec asks for. Roll, the default, lets the loot roll decide as for a drop.
 */
namespace Selnotix.Api
{
    /// <summary>The rarity Loot.Make gives an item; Roll leaves it to the drop roll.</summary>
    public enum MakeRarity
    {
        Roll,
        Common,
        Magic,
        Rare,
        Unique,
    }
}
