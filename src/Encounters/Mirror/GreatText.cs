/*
 * Holds every player-facing text of the Great Looking-Glass and its anvil trial as read-only
 * properties, each passing a text id and an English default to L.Id. Each property is an
 * expression body, so L.Id is called again on every read rather than once. ReflectionRecipe.Read
 * puts the refusal texts into its Error field, and formats Potential with the required and current
 * potential.
 */
namespace PassiveTree.Encounters.Mirror;

/// <summary>
/// The Great Looking-Glass's words. A recipe that refuses says what to do
/// instead.
/// </summary>
internal static class GreatText
{
    public static string Name => L.Id("enc.great.name", "Great Looking-Glass");
    public static string Anvil => L.Id("enc.great.anvil", "Looking-Glass Anvil");
    public static string Open => L.Id("enc.great.open", "Lay items on the anvil");
    /// <summary>
    /// Read returns this for any input that is not exactly two single items with one Rare and one
    /// Unique, so it also covers stacks and two items of the same rarity.
    /// </summary>
    public static string Pair => L.Id("enc.great.pair", "Lay two items on the anvil: one Rare and one Unique of the same kind");
    public static string Identify => L.Id("enc.great.identify", "Both items must be identified first");
    /// <summary>
    /// Whether two items are the same kind is decided by comparing ReflectionRecipe.Kind strings,
    /// so two weapons that use different skills count as different kinds.
    /// </summary>
    public static string Kind => L.Id("enc.great.kind", "The Rare and the Unique must be items of the same kind");
    /// <summary>
    /// Read gives this when either item is a jewel, or when the Rare item cannot hold potential.
    /// </summary>
    public static string Gear => L.Id("enc.great.gear", "The anvil takes equipment only");
    /// <summary>{0} = what the Reflect chance asks for, {1} = what the item has</summary>
    public static string Potential => L.Id("enc.great.potential", "The Rare item needs at least {0} potential, it has {1}");
    /// <summary>
    /// Read checks corruption only after both items have passed the identification check.
    /// </summary>
    public static string Corrupted => L.Id("enc.great.corrupted", "The anvil takes no corrupted items");
    /// <summary>
    /// Read gives this once it has removed every Unique row that shares a group with the Rare and
    /// every gear row with an unknown definition or number, and no row is left.
    /// </summary>
    public static string Conflict => L.Id("enc.great.conflict", "The Unique has nothing this item can take: the item already holds properties of the same groups");
    public static string Terms => L.Id("enc.great.terms", "The framed property is taken for certain. The count is the most the item may take: every further property is drawn by lot and is less likely than the one before. The more you ask for, the more come for you. Both items are given to the anvil");
    public static string Pick => L.Id("enc.great.pick", "Choose at least one property of the Unique item: click it in the item's description");

    /// <summary>{0} of {1}</summary>
    public static string Count => L.Id("enc.great.count", "Properties taken: up to {0} of {1}");
    /// <summary>{0} = chances, several on one line</summary>
    public static string Odds => L.Id("enc.great.odds", "Chance of at least  {0}");
    public static string Chosen => L.Id("enc.great.chosen", "The framed property is taken for certain; every further one is less likely");
    /// <summary>{0} each wave, {1} between waves</summary>
    public static string Waves => L.Id("enc.great.waves", "{0} in a wave, a wave every {1} s");
    /// <summary>
    /// The newline puts the level number on its own line, below the label.
    /// </summary>
    public static string Level => L.Id("enc.great.level", "Trial level\n{0}");
    public static string CellRare => L.Id("enc.great.cell-rare", "A Rare item with at least {0} potential");
    public static string CellUnique => L.Id("enc.great.cell-unique", "A Unique item of the same kind");
    public static string CaptionRare => L.Id("enc.great.caption-rare", "Rare");
    public static string CaptionUnique => L.Id("enc.great.caption-unique", "Unique");
    public static string Strike => L.Id("enc.great.strike", "Forge the Reflection");
    public static string Wait => L.Id("enc.great.wait", "The anvil does not answer yet. Try again in a moment");
    public static string Hold => L.Id("enc.great.hold", "The anvil forges. Hold out");
    public static string Begin => L.Id("enc.great.begin", "The glass behind you is gone. Hold out until the anvil falls silent");
    public static string Won => L.Id("enc.great.won", "The reflection is forged");
    public static string Returned => L.Id("enc.great.returned", "The anvil falls silent. What was laid on it lies where the Looking-Glass stood");
    public static string Lost => L.Id("enc.great.lost", "The anvil falls silent. What was laid on it is gone");
    public static string Turned => L.Id("enc.great.turned", "The Looking-Glass before you is a Great one");
    /// <summary>
    /// This text id sits under "ui.item" and not under "enc.great" like every other text here.
    /// </summary>
    public static string Row => L.Id("ui.item.reflected", "Reflected");
}
