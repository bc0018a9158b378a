namespace PassiveTree
{
    /// <summary>Belts, trinkets and rings: shared helpers.</summary>
    public static class Jewellery
    {
        /// <summary>Is this item one of our belts, trinkets or rings?</summary>
        public static bool Is(ItemDrop.ItemData item) => Belts.Is(item) || Trinkets.Is(item) || Rings.Is(item);
    }
}
