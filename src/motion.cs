using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Scripted movement of the local player: dashes, launches and a per-frame drift.
    public static partial class Motion
    {
        private static int driftFrame;
        private static float rootX;
        private static float rootZ;

        // Set each frame it should apply; it lapses on the next frame otherwise.
        public static Vector3 Drift { get; private set; }

        public static void SetDrift(Vector3 v)
        {
            v.y = 0f;
            Drift = v;
            driftFrame = Time.frameCount;
        }

        private static bool Drifting { get { return Drift.sqrMagnitude > 1e-06f && driftFrame == Time.frameCount; } }
    }
}
