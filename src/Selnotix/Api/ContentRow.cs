/*
 * Plain data row naming a content module, a value and how that value applies (added, set,
 * increased or more). Reward type or item prefab is filled only on extra-reward rows. The static
 * helpers fix each module's name and its form.
 */
namespace Selnotix.Api
{
    /// <summary>One content modifier row: a module, its value and how the value applies.</summary>
    public sealed class ContentRow
    {
        public string Module;
        public float Value;
        public ContentForm Form;
        public string Reward;
        public string Item;

        public ContentRow() { }

        /// <summary>
        /// Form is Added when omitted.
        /// </summary>
        public ContentRow(string module, float value, ContentForm form = ContentForm.Added)
        {
            Module = module; Value = value; Form = form;
        }

        public static ContentRow Stars(int n) => new ContentRow("stars", n, ContentForm.Added);
        public static ContentRow BossStars(int n) => new ContentRow("boss-stars", n, ContentForm.Added);
        public static ContentRow Modifiers(int n) => new ContentRow("modifiers", n, ContentForm.Added);
        public static ContentRow MaxStars(int add) => new ContentRow("max-stars", add, ContentForm.Added);
        /// <summary>
        /// MaxStars and MaxStarsSet share the module "max-stars" and differ only in form;
        /// star-chance and levels pair up the same way.
        /// </summary>
        public static ContentRow MaxStarsSet(int cap) => new ContentRow("max-stars", cap, ContentForm.Set);
        public static ContentRow StarChance(float increased) => new ContentRow("star-chance", increased, ContentForm.Increased);
        public static ContentRow StarChanceSet(float chance) => new ContentRow("star-chance", chance, ContentForm.Set);
        public static ContentRow Levels(int add) => new ContentRow("levels", add, ContentForm.Added);
        public static ContentRow LevelSet(int level) => new ContentRow("levels", level, ContentForm.Set);

        /// <summary>
        /// more picks the More form instead of Increased.
        /// </summary>
        public static ContentRow EnemyLife(float share, bool more = false) =>
            new ContentRow("enemy-life", share, more ? ContentForm.More : ContentForm.Increased);

        public static ContentRow EnemyDamage(float share, bool more = false) =>
            new ContentRow("enemy-damage", share, more ? ContentForm.More : ContentForm.Increased);

        public static ContentRow DifficultyLife(float scale) => new ContentRow("difficulty-life", scale, ContentForm.Set);
        public static ContentRow DifficultyDamage(float scale) => new ContentRow("difficulty-damage", scale, ContentForm.Set);
        public static ContentRow Quantity(float share) => new ContentRow("quantity", share, ContentForm.Increased);
        public static ContentRow Rarity(float share) => new ContentRow("rarity", share, ContentForm.Increased);

        /// <summary>
        /// ExtraReward and ExtraItem both use the "extra" module with the chance as value, and each
        /// sets only one of Reward or Item.
        /// </summary>
        public static ContentRow ExtraReward(string type, float chance) =>
            new ContentRow("extra", chance, ContentForm.Added) { Reward = type };

        public static ContentRow ExtraItem(string prefab, float chance) =>
            new ContentRow("extra", chance, ContentForm.Added) { Item = prefab };

        /// <summary>A plain numeric row; "monsters" applies as an increase, everything else adds.</summary>
        public static ContentRow Number(string module, float value) =>
            new ContentRow(module, value, module == "monsters" ? ContentForm.Increased : ContentForm.Added);
    }
}
