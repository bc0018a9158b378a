/*
 * Builds the spire model from a mesh in the loaded asset bundle, either as a free-standing preview
 * in front of the player or as a child that replaces a rune stone's look. Both paths scale the
 * mesh so its z extent, which becomes vertical, matches the wanted height. They rotate it upright
 * and lift it so its lowest point sits at the base. The material is made from the first material
 * found on the Club item's meshes. Previews are tracked so Clear can remove them, while dressed
 * stones keep their spire.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Debug: put the Monolith's spire model in front of the player,
    /// for seeing it in the world. Loads the same mesh and stone the
    /// conversion uses.</summary>
    public static class SpirePreview
    {
        /// <summary>The spire's height in the world, in metres.</summary>
        public const float MonolithHeight = 4f;

        /// <summary>
        /// Preview roots made by Spawn; Clear destroys them.
        /// </summary>
        private static readonly List<GameObject> placed = new List<GameObject>();
        /// <summary>
        /// Preview material, built on the first successful Spawn and reused after that; Dress makes
        /// its own each time.
        /// </summary>
        private static Material mat;

        public static string Spawn(Player p, float height)
        {
            if (p == null)
            {
                return "no player";
            }
            Mesh mesh = Bundles.Loaded?.LoadAsset<Mesh>("assets/pt/models/runespire/runespire_mesh.asset");
            if (mesh == null)
            {
                return "no spire model in the bundle";
            }
            if (mat == null)
            {
                // If there is no Club prefab, or it has no material, ModelSwap.Material is given
                // null.
                Material vanilla = null;
                GameObject club = ObjectDB.instance?.GetItemPrefab("Club");
                if (club != null)
                {
                    foreach (MeshRenderer mr in club.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        if (mr.sharedMaterial != null)
                        {
                            vanilla = mr.sharedMaterial;
                            break;
                        }
                    }
                }
                mat = ModelSwap.Material(vanilla, "runespire", "Monolith spire");
                if (mat.HasProperty("_Glossiness"))
                {
                    mat.SetFloat("_Glossiness", 0.12f);
                }
            }
            Bounds b = mesh.bounds;
            // The mesh's z size is its height: a mesh 2 units long in z, asked for 4 m, gets scale
            // 2.
            float s = height / Mathf.Max(1e-6f, b.size.z);
            // The spire stands ahead by its scaled x width plus 3 m, so a wider spire stands
            // farther off. It drops to the solid ground height when the zone system finds one.
            Vector3 pos = p.transform.position + p.transform.forward * (b.size.x * s + 3f);
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out float h, 1000))
            {
                pos.y = h;
            }
            // The root faces back toward the player and stays level; a near-zero facing falls back
            // to world forward.
            Vector3 facing = -p.transform.forward;
            facing.y = 0f;
            GameObject go = new GameObject("PT_SpirePreview");
            go.transform.position = pos;
            go.transform.rotation = Quaternion.LookRotation(facing.sqrMagnitude > 0.001f ? facing : Vector3.forward, Vector3.up);
            GameObject model = new GameObject("Model");
            model.transform.SetParent(go.transform, false);
            // The child turns the mesh's z axis to up. Raising it by −min.z × s puts the mesh's
            // lowest z at the root's origin.
            model.transform.localRotation = Quaternion.FromToRotation(Vector3.forward, Vector3.up);
            model.transform.localScale = Vector3.one * s;
            model.transform.localPosition = new Vector3(0f, -b.min.z * s, 0f);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterial = mat;
            model.AddComponent<MeshCollider>().sharedMesh = mesh;
            placed.Add(go);
            return $"spire placed: {height:0.#} m tall, {mesh.vertexCount} vertices";
        }

        /// <summary>Dress a frozen rune as the Monolith: hide what is there
        /// and put the spire up. The old renderers and colliders are
        /// disabled, not deleted.</summary>
        public static bool Dress(GameObject root)
        {
            // A missing mesh or root returns false with a warning, and nothing under root changes.
            // Otherwise every renderer except particle renderers, and every collider, is switched
            // off before the spire is added. Scale and lift are divided by root's lossy scale so
            // the world height stays MonolithHeight: with root scaled 2 and s = 1.5, the local
            // scale is 0.75.
            Mesh mesh = Bundles.Loaded?.LoadAsset<Mesh>("assets/pt/models/runespire/runespire_mesh.asset");
            if (mesh == null || root == null)
            {
                Plugin.Log?.LogWarning("[Monolith] no spire model in the bundle - stone stays");
                return false;
            }
            foreach (Renderer old in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!(old is ParticleSystemRenderer))
                {
                    old.enabled = false;
                }
            }
            foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
            {
                c.enabled = false;
            }
            Material vanilla = null;
            GameObject club = ObjectDB.instance?.GetItemPrefab("Club") ?? ZNetScene.instance?.GetPrefab("Club");
            if (club != null)
            {
                foreach (MeshRenderer mr in club.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (mr.sharedMaterial != null)
                    {
                        vanilla = mr.sharedMaterial;
                        break;
                    }
                }
            }
            Material mat = ModelSwap.Material(vanilla, "runespire", "Monolith");
            mat.name = "PT_MonolithStone_spire";
            if (mat.HasProperty("_Glossiness"))
            {
                mat.SetFloat("_Glossiness", 0.12f);
            }
            Bounds b = mesh.bounds;
            Vector3 lossy = root.transform.lossyScale;
            float s = MonolithHeight / Mathf.Max(1e-6f, b.size.z);
            GameObject go = new GameObject("PT_MonolithSpire");
            go.transform.SetParent(root.transform, false);
            go.transform.localRotation = Quaternion.FromToRotation(Vector3.forward, Vector3.up);
            go.transform.localScale = new Vector3(s / lossy.x, s / lossy.z, s / lossy.y);
            go.transform.localPosition = new Vector3(0f, -b.min.z * s / lossy.y, 0f);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            // A collider from the spire mesh takes the place of the colliders switched off above.
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            Plugin.Log?.LogInfo($"[Monolith] model - spire {MonolithHeight} m");
            return true;
        }

        public static int Clear()
        {
            // Counts only previews that still exist; ones already destroyed are dropped from the
            // list as well.
            int n = 0;
            foreach (GameObject go in placed)
            {
                if (go != null)
                {
                    UnityEngine.Object.Destroy(go);
                    n++;
                }
            }
            placed.Clear();
            return n;
        }
    }
}
