/*
 * Builds a lever on the first Show from prefabs, each with its colliders stripped, plus a cube
 * grip. The post and stick fall back to plain blocks. It then swings the pivot about x between -40
 * and 40 degrees: Show records the state and start time, and Update interpolates linearly over
 * 0.45 s.
 */
using System;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>A lever to pull.</summary>
    public class HallsLeverLook : MonoBehaviour
    {
        public int Floor = 1;

        Transform pivot;
        float at = -10f;
        bool pulled, built;

        void Build()
        {
            built = true;
            // Floors 3 and up use a different post prefab.
            GameObject post = Decor.Local(Floor >= 3 ? "piece_dvergr_pole" : "wood_pole2", transform, Vector3.zero, Quaternion.identity, new Vector3(1.4f, 0.55f, 1.4f));
            if (post != null) { HallsProp.Gut(post); foreach (Collider c in post.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c); }
            else HallsProp.Block(transform, new Vector3(0.25f, 1.1f, 0.25f), new Color(0.30f, 0.22f, 0.14f, 1f));
            pivot = new GameObject("pivot").transform;
            pivot.SetParent(transform, false);
            pivot.localPosition = new Vector3(0f, 1.05f, 0.12f);
            GameObject stick = Decor.Local("piece_dvergr_pole", pivot, new Vector3(0f, 0.3f, 0f), Quaternion.identity, new Vector3(0.6f, 0.32f, 0.6f));
            if (stick != null) { HallsProp.Gut(stick); foreach (Collider c in stick.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c); }
            else HallsProp.Block(pivot, new Vector3(0.08f, 0.6f, 0.08f), new Color(0.35f, 0.35f, 0.38f, 1f));
            GameObject grip = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.Destroy(grip.GetComponent<Collider>());
            grip.transform.SetParent(pivot, false);
            grip.transform.localPosition = new Vector3(0f, 0.62f, 0f);
            grip.transform.localScale = Vector3.one * 0.14f;
            MeshRenderer mr = grip.GetComponent<MeshRenderer>();
            if (mr != null) mr.sharedMaterial = HallsProp.Mat("PT halls lever grip", new Color(0.55f, 0.18f, 0.1f, 1f));
            GameObject wheel = Decor.Local("dvergrprops_hooknchain", transform, new Vector3(0f, 1.2f, -0.1f), Quaternion.identity, Vector3.one * 0.35f);
            if (wheel != null) { HallsProp.Gut(wheel); foreach (Collider c in wheel.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c); }
            // Sets the rest pose at once, although Update rewrites the rotation every frame.
            pivot.localRotation = Quaternion.Euler(pulled ? 40f : -40f, 0f, 0f);
        }

        public void Show(bool isPulled, bool animate)
        {
            if (!built) Build();
            // Unlike the gate, any call with an unchanged state returns, animated or not, so a
            // non-animated call cannot force a re-snap.
            if (pulled == isPulled) return;
            pulled = isPulled;
            // -10 makes the next Update compute k = 1, which snaps the lever to its end pose.
            at = animate ? Time.time : -10f;
            if (animate && isPulled) HallsRun.Fx("sfx_lever", transform.position);
        }

        void Update()
        {
            if (pivot == null) return;
            float k = Mathf.Clamp01((Time.time - at) / 0.45f);
            // k runs from 0 to 1: a pull goes from -40 to 40 degrees and a release from 40 to -40.
            // Halfway through a pull (0.225 s) the angle is 0.
            pivot.localRotation = Quaternion.Euler(Mathf.Lerp(pulled ? -40f : 40f, pulled ? 40f : -40f, k), 0f, 0f);
        }
    }
}
