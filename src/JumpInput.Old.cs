/*
 * Reports jump input from the keyboard and gamepad bindings, and Held also honours the public
 * QaHeld flag.
 */
using UnityEngine;

namespace PassiveTree {
    public static class JumpInput {
        public static bool QaHeld;

        public static bool Down() => ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump");

        public static bool Held() => QaHeld || ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump");
    }
}
