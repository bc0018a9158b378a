namespace PassiveTree.UI
{
    /// <summary>
    /// Where the game's own status effects are re-drawn: as a list beside the minimap (the
    /// default), as squares beside the minimap, or on the second strip under the HUD.
    /// </summary>
    public enum VanillaStatusView { MinimapList, MinimapSquares, Strip }
}
