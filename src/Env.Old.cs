/*
 * Works out once, on first read, whether the game runs with a null graphics device or in batch
 * mode, and caches the result.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree
{
    public static class Env
    {
        public static bool Headless
        {
            get
            {
                if (headless < 0)
                    headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || Application.isBatchMode ? 1 : 0;
                return headless == 1;
            }
        }

        /// <summary>
        /// -1 means not checked yet, 1 means headless and 0 means not headless.
        /// </summary>
        static int headless = -1;
    }
}
