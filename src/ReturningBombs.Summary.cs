using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // A thrown bomb's blast sends a projectile back to the thrower, which explodes on them.
    // The return blast must not bounce again.
    public static partial class ReturningBombs
    {

        private sealed partial class BlastSource : MonoBehaviour
        {
        }
    }
}
