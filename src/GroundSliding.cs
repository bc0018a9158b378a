/*
 * Makes characters skid on frost through a Harmony postfix on Character.ApplySlippery. Each
 * character keeps an ice level that rises toward 1 while it stands on frost and falls back once it
 * leaves. Blend then uses that level to mix the velocity the character wants into the velocity its
 * body already carries.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
namespace PassiveTree {
    public static class GroundSliding {
        private const float Reference = 50f, BiteSeconds = 0.15f, ReleaseSeconds = 0.5f;
        private sealed class State { public float Ice; }
        /// <summary>
        /// Weak keys let a character's ice state go away with the character.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, State> states = new ConditionalWeakTable<Character, State>();
        private static float lastIce = -10f;
        [HarmonyPatch(typeof(Character), "ApplySlippery")]
        private static class Traction {
            static void Postfix(Character __instance, ref Vector3 currentVel, Vector3 bodyVel) {
                Character self = __instance;
                if (self == null) return;
                // While any character still holds ice, lastIce stays recent and keeps the patch
                // running, so levels can fall back after the chill ends.
                if (!GroundEffects.AnyChilled && Time.time - lastIce > 1f) return;
                State st = states.GetValue(self, _ => new State());
                float dt = Time.fixedDeltaTime;
                float wanted = GroundEffects.On(self, GroundType.Frost) ? 1f : 0f;
                // The level rises by 1/0.15 and falls by 1/0.5 per second. At a fixed step of 0.02
                // s that is about 0.133 up or 0.04 down per step.
                st.Ice = Mathf.MoveTowards(st.Ice, wanted, dt / (wanted > st.Ice ? BiteSeconds : ReleaseSeconds));
                if (st.Ice <= 0.001f) return;
                lastIce = Time.time;
                if (self.m_slipping || !self.CanMove() || self.InDodge()) return;
                currentVel = Blend(currentVel, bodyVel, st.Ice, dt);
            }
        }
        public static Vector3 Blend(Vector3 desired, Vector3 body, float ice, float dt) {
            if (ice <= 0f) return desired;
            ice = Mathf.Clamp01(ice);
            float friction = Mathf.Lerp(1f, Mathf.Clamp01(Tunables.Of("groundfield.sliding-friction")), ice);
            float steering = Mathf.Lerp(1f, Mathf.Clamp01(Tunables.Of("groundfield.sliding-steering")), ice);
            // At 50 steps per second k is 1, so keep and turn equal the blended values exactly.
            // Other step rates change the exponent so the loss per second stays the same.
            float k = Mathf.Max(0.01f, dt * Reference);
            float keep = 1f - Mathf.Pow(1f - friction, k), turn = 1f - Mathf.Pow(1f - steering, k);
            Vector3 carried = new Vector3(body.x, 0f, body.z), want = new Vector3(desired.x, 0f, desired.z) - carried;
            float speed = carried.magnitude;
            Vector3 mix;
            // When the body is moving, the wanted change along the travel direction is scaled by
            // keep and the sideways part by turn. When it is nearly still, all of it is scaled by
            // turn.
            if (speed > 0.05f) {
                Vector3 along = carried / speed;
                Vector3 dir = Vector3.Dot(want, along) * along;
                mix = carried + dir * keep + (want - dir) * turn;
            } else mix = carried + want * turn;
            return new Vector3(mix.x, desired.y, mix.z);
        }
        public static float IceOf(Character c) { State st; return c != null && states.TryGetValue(c, out st) ? st.Ice : 0f; }
    }
}
