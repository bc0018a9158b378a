/*
 * Carries a content row's module, form, reward and item with one value per tier instead of a
 * single value.
 */
namespace Selnotix.Api
{
    /// <summary>A content row with a value per tier.</summary>
    public sealed class ContentAffixRow
    {
        public string Module;
        public ContentForm Form;
        public string Reward;
        public string Item;
        public float[] Tiers;
        public bool Whole;

        public ContentAffixRow() { }

        /// <summary>Copies the row's module, form, reward and item; without tiers the row's own
        /// value is the only tier.</summary>
        public ContentAffixRow(ContentRow of, params float[] tiers)
        {
            Module = of.Module;
            Form = of.Form;
            Reward = of.Reward;
            Item = of.Item;
            // A null or empty tiers array falls back to the row's Value as the only tier. A given
            // array is stored by reference, not copied.
            Tiers = tiers != null && tiers.Length != 0 ? tiers : new[] { of.Value };
        }
    }
}
