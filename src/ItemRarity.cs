/*
 * Lists item rarities in declared order, from Common as 0 up to Legendary as 4.
 */
namespace PassiveTree
{
    public enum ItemRarity
    {
        Common ,
        Magic,
        Rare ,
        Unique ,
        Legendary ,
    }
}
