/*
 * Raises one of a player's arms while a hand number is stored under the pt.reach key in the
 * player's ZDO. A component added to every player on Awake reads the key in LateUpdate, after the
 * animator has posed the skeleton. It eases a weight toward 1 or 0 and turns the arm and forearm
 * toward a forward-and-up direction by that weight. The weight and the last hand are exposed as
 * properties.
 */
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace PassiveTree
{
    // Recall posture: while the player's ZDO names a hand (1 right, 2 left), that arm is blended toward a raised pose after the animator has run, and blended back out when the flag clears.

    public sealed class RecallReach : MonoBehaviour
    {
        internal const string Key = "pt.reach";
        private Player p;
        private Transform[] right, left;
        private float weight;
        private int lastHand;

        public float Weight { get { return weight; } }
        public int Hand { get { return lastHand; } }

        // The arm, forearm and hand bones of one side; looked up the first time that side is used.
        private static Transform[] Chain(Transform root, string side)
        {
            // Returns null unless all three bones exist.
            Transform a = Find(root, side + "Arm"), b = Find(root, side + "ForeArm"), c = Find(root, side + "Hand");
            if (a == null || b == null || c == null) return null;
            return new[] { a, b, c };
        }

        /// <summary>
        /// Depth-first search of the whole hierarchy under t that returns the first transform with
        /// exactly that name.
        /// </summary>
        private static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++) { Transform f = Find(t.GetChild(i), name); if (f != null) return f; }
            return null;
        }

        private void LateUpdate()
        {
            if (p == null || p.m_nview == null || !p.m_nview.IsValid()) return;
            int want = p.m_nview.GetZDO().GetInt(Key, 0);
            // The last hand is kept after the key clears, so the blend-out moves the same arm.
            if (want != 0) lastHand = want;
            // A dead player eases out even while the key is still set.
            weight = Mathf.MoveTowards(weight, want != 0 && !p.IsDead() ? 1f : 0f, Time.deltaTime / 0.15f);   // ~150ms in, ~150ms out
            if (weight <= 0f || lastHand == 0) return;   // released, or no hand chosen yet
            Transform root = p.m_visual != null ? p.m_visual.transform : transform;
            // Hand 2 is the left arm and any other nonzero value is the right; each chain is kept
            // in its field after the first successful lookup.
            Transform[] chain = lastHand != 2 ? right ?? (right = Chain(root, "Right")) : left ?? (left = Chain(root, "Left"));
            if (chain == null) return;   // rig without these bones
            // Mostly forward, tilted slightly up and out to the hand's side.
            Vector3 target = (transform.forward + Vector3.up * 0.12f + transform.right * (lastHand == 2 ? -0.12f : 0.12f)).normalized;
            // The upper arm is bent first: turning it moves the forearm and hand, so the forearm's
            // direction is measured after that turn.
            Bend(chain[0], chain[1], target);
            Bend(chain[1], chain[2], target);
        }

        /// <summary>
        /// Turns bone so the direction to child swings toward dir by the current weight: the full
        /// rotation is slerped from identity and applied in world space on top of the animated
        /// pose. Example: at weight 0.5, a 60° correction turns the bone 30°.
        /// </summary>
        private void Bend(Transform bone, Transform child, Vector3 dir)
        {
            Vector3 cur = child.position - bone.position;
            if (cur.sqrMagnitude < 1e-6f) return;   // degenerate arm
            Quaternion full = Quaternion.FromToRotation(cur, dir);
            bone.rotation = Quaternion.Slerp(Quaternion.identity, full, weight) * bone.rotation;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
        private static class Add
        {
            private static void Postfix(Player __instance)
            {
                // The component is added once per player and given its Player, because LateUpdate
                // returns early while p is null.
                if (__instance.GetComponent<RecallReach>() == null) __instance.gameObject.AddComponent<RecallReach>().p = __instance;
            }
        }
    }
}
