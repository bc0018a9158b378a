/*
 * Declares a two-float gauge mark and the HUD corners, with LeftOfMinimap = 0 as the default.
 */
namespace PassiveTree.UI
{
	public struct GaugeMark {
		public float Reserve;
		public float Glow;
	}

	public enum HudCorner { LeftOfMinimap, TopRight, TopLeft, BottomRight, BottomLeft }
}
