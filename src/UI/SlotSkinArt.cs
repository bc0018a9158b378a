using UnityEngine;

namespace PassiveTree.UI
{
    /// <summary>
    /// Slot skin sprites. No skin art is available, so Have is false and Art returns null;
    /// callers draw their placeholders instead.
    /// </summary>
    internal static class SlotSkinArt
    {
        /// <summary>
        /// Always null for any state, so callers must not rely on a sprite here.
        /// </summary>
        public static Sprite Art(string state)
        {
            return null;
        }
        public static bool Have { get { return false; } }
    }
}
