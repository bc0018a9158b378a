/*
 * Builds a door panel under a child transform the first time Show runs, then slides it vertically
 * between closed (bottom at the local origin) and open (raised past its full height). Show sets
 * the target height and start time and toggles this object's colliders, and Update eases the panel
 * toward the target every frame. Nothing is built or moved until Show is called once.
 */
using System;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>A heavy floor door that rises from the ground when its room is clear.</summary>
    public class HallsGateLeaf : MonoBehaviour
    {
        public bool ByClear = false;
        public int Floor = 1;
        public Vector3 Size = new Vector3(3f, 3.5f, 1f);

        Transform leaf;
        bool open, built;
        float from, to, at;

        /// <summary>
        /// Prefab names are tried in order. Floors above 3 share the last list.
        /// </summary>
        static string[] Looks(int floor)
        {
            if (floor == 1) return new[] { "dungeon_forestcrypt_door", "wood_gate" };
            if (floor == 2) return new[] { "dungeon_sunkencrypt_irongate", "iron_grate" };
            if (floor == 3) return new[] { "piece_dvergr_wood_door", "iron_grate" };
            return new[] { "iron_grate", "wood_gate" };
        }

        void Build()
        {
            built = true;
            leaf = new GameObject("leaf").transform;
            leaf.SetParent(transform, false);
            GameObject mesh = null;
            // The first name that Decor.Local turns into an object wins, and the remaining names
            // are not tried.
            foreach (string prefab in Looks(Floor))
            {
                mesh = Decor.Local(prefab, leaf, Vector3.zero, Quaternion.identity, Vector3.one);
                if (mesh != null) break;
            }
            if (mesh != null)
            {
                HallsProp.Gut(mesh);
                // Colliders are stripped from the visual, so only the colliders on this object,
                // which Show toggles, block the way.
                foreach (Collider c in mesh.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
                Renderer[] rs = mesh.GetComponentsInChildren<Renderer>();
                if (rs.Length > 0)
                {
                    Bounds b = rs[0].bounds;
                    foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                    // Fits the combined renderer bounds to Size in x and y and keeps z scale.
                    // Bounds 2 high centred at local y 1.5 give sy 1.75, and shifting by (1.5 - 1)
                    // * 1.75 = 0.875 puts the scaled bottom at y 0. Extents under 0.1 keep scale
                    // 1.
                    Vector3 gap = leaf.InverseTransformPoint(b.center);
                    Vector3 have = leaf.InverseTransformVector(b.size);
                    have = new Vector3(Mathf.Abs(have.x), Mathf.Abs(have.y), Mathf.Abs(have.z));
                    float sx = have.x > 0.1f ? Size.x / have.x : 1f;
                    float sy = have.y > 0.1f ? Size.y / have.y : 1f;
                    mesh.transform.localScale = new Vector3(mesh.transform.localScale.x * sx, mesh.transform.localScale.y * sy, mesh.transform.localScale.z);
                    mesh.transform.localPosition -= new Vector3(gap.x * sx, (gap.y - have.y / 2f) * sy, gap.z);
                }
            }
            else HallsProp.Block(leaf, new Vector3(Size.x, Size.y, 0.25f), new Color(0.22f, 0.2f, 0.18f, 1f));
        }

        public void Show(bool isOpen, bool animate)
        {
            if (!built) Build();
            // Repeated animated calls with an unchanged state are ignored. A non-animated call
            // always reapplies and snaps, because at = -10 puts Update past the 1.4 s move.
            if (open == isOpen && animate) return;
            open = isOpen;
            // Starting from the current height lets a reversal mid-move carry on without a jump.
            from = leaf.localPosition.y;
            to = isOpen ? Size.y + 0.4f : 0f;
            at = animate ? Time.time : -10f;
            foreach (Collider c in GetComponents<Collider>()) c.enabled = !isOpen;
            if (animate && isOpen)
            {
                HallsRun.Fx("sfx_gate_open", transform.position);
                HallsRun.Fx("sfx_metal_blocked", transform.position + Vector3.up * Size.y);
            }
        }

        void Update()
        {
            if (leaf == null) return;
            // Smoothstep over 1.4 s: k 0.25 becomes 0.15625, and 0.5 stays 0.5.
            float k = Mathf.Clamp01((Time.time - at) / 1.4f);
            k = k * k * (3f - 2f * k);
            leaf.localPosition = new Vector3(0f, Mathf.Lerp(from, to, k), 0f);
        }
    }
}
