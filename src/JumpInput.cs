/*
 * Reports the jump button on keyboard or gamepad; Held also returns true while QaHeld is set.
 */
using UnityEngine;

namespace PassiveTree
{
    public static class JumpInput
    {
        public static bool QaHeld;

        public static bool Down() => ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump");

        public static bool Held() => QaHeld || ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump");
    }
}
