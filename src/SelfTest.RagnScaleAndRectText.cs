using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Ragn's size against the stand-in trader: every framing number of his stall shots is a
        // plain distance times this (sit body 0.75 x, stand body 0.9 x and 1.2 x, sit face at 1 x).
        const float RagnK = 1.4788732f;

        // Inbox 1117a's tally and the wanderer records it made (Verify, MakeWandererRecord).
        private struct Inbox1117aScope { public int bad; public List<ZDOID> made; }

        /// <summary>A screen rectangle as its corners in pixels, e.g. "(120,40)-(380,300)".</summary>
        internal static string jsp(Rect r) => $"({r.xMin:0},{r.yMin:0})-({r.xMax:0},{r.yMax:0})";
    }
}
