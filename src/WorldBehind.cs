using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree
{
    /// <summary>
    /// While the tree window covers the screen the game's camera draws nothing of the world behind
    /// it, and draws it again when the window closes.
    /// </summary>
    public static class WorldBehind
    {
        private static Camera hidden;
        private static int mask;

        public static void Hide()
        {
            if (hidden != null) return;
            var cam = Camera.main;
            if (cam == null) return;
            hidden = cam;
            mask = cam.cullingMask;
            cam.cullingMask = 0;
        }

        public static void Show()
        {
            if (hidden != null) hidden.cullingMask = mask;
            hidden = null;
        }

        /// <summary>A window that went away without closing (a scene change, a rebuild) gives the world back.</summary>
        public static void Tick()
        {
            if (hidden != null && !TreeWindow.IsOpen) Show();
        }
    }
}
