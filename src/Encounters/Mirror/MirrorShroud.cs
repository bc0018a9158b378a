/*
 * Builds one shroud material from the bundled shader and lays it over creature bodies. Look loads
 * the shader lazily. SetLook writes float properties on that shared material, so every body
 * wrapped with it changes together. Wrap clones each mesh renderer of a body into a child part
 * drawn only with the look.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree.Encounters.Mirror {
    // The Looking-Glass's phenomenon, made by a shader: the creatures come back as shadows.
    //
    // The shroud is put on as a part of its own, on a clone of each mesh of the body (animated
    // by the same bones where the mesh is skinned), parented under the original renderer,
    // without shadows or probes. Every client builds it locally; nothing of it is networked.
    public static class MirrorShroud {
        public const string ShaderPath = "Assets/PT/Shaders/PoVMirrorShroud.shader";
        private const string PartName = "PoV_MirrorShroud";

        private static Material shared;
        /// <summary>
        /// Makes the load a one-time attempt: after a failure, Look returns null without trying
        /// again.
        /// </summary>
        private static bool asked;

        public static Material Look {
            get {
                if (shared != null || asked) return shared;
                asked = true;
                var sh = Bundles.Shader(ShaderPath, "PoV/MirrorShroud");
                if (sh == null || !sh.isSupported) {
                    Plugin.Log?.LogWarning("[Mirror] shader PoV/MirrorShroud missing or unsupported - no shroud");
                    return null;
                }
                shared = new Material(sh) { name = PartName };
                // MirrorLooks.Ensure runs only after the material was created.
                MirrorLooks.Ensure();
                return shared;
            }
        }

        // the driver's paint - a no-op where the shroud's own shader could never run
        public static void SetLook(string property, float value) {
            // Bodies wrapped without their own material share this one, so a single call changes
            // them all.
            var m = Look;
            if (m != null) m.SetFloat(property, value);
        }

        // Puts the shroud's shadow over a creature's body: its meshes cloned under each renderer,
        // skinned ones onto the same bones. One body once (a part marks it), so a renderer
        // already wrapped is skipped. `made` collects the part renderers so the driver can
        // animate them. Without `with` the shared look is used.
        public static int Wrap(GameObject body, List<Renderer> made = null, Material with = null) {
            // A given material wins over the shared one; with neither available, nothing is built
            // and 0 is returned.
            var look = with != null ? with : Look;
            if (look == null || body == null) return 0;
            int n = 0;
            // Inactive renderers are included, and the array is taken before any part is added.
            foreach (var r in body.GetComponentsInChildren<Renderer>(true)) {
                // Parts themselves are skipped as renderers, so wrapping twice never clones a
                // clone.
                if (r == null || r.gameObject.name == PartName) continue; // the body, once
                // Particle, trail and line renderers have no mesh to clone.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                var sk = r as SkinnedMeshRenderer;
                var mf = sk == null ? r.GetComponent<MeshFilter>() : null;
                var mesh = sk != null ? sk.sharedMesh : mf != null ? mf.sharedMesh : null;
                if (mesh == null) continue;
                bool done = false;
                // A renderer with a child already named as the part has been wrapped before.
                foreach (Transform t in r.transform) if (t.name == PartName) { done = true; break; }
                if (done) continue;
                var go = new GameObject(PartName) { layer = r.gameObject.layer };
                go.transform.SetParent(r.transform, false);
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = Vector3.one;
                Renderer part;
                if (sk != null) {
                    var s = go.AddComponent<SkinnedMeshRenderer>();
                    s.sharedMesh = mesh;
                    // Sharing the bones and root bone makes the clone deform with the original's
                    // skeleton; the bounds are copied so it culls like the body.
                    s.bones = sk.bones;
                    s.rootBone = sk.rootBone;
                    s.localBounds = sk.localBounds;
                    s.updateWhenOffscreen = false;
                    part = s;
                }
                else {
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    part = go.AddComponent<MeshRenderer>();
                }
                // One slot per original material, with at least one, so every submesh is covered
                // by the look.
                var mats = new Material[Mathf.Max(1, r.sharedMaterials.Length)];
                for (int i = 0; i < mats.Length; i++) mats[i] = look;
                part.sharedMaterials = mats;
                part.shadowCastingMode = ShadowCastingMode.Off;
                part.receiveShadows = false;
                part.lightProbeUsage = LightProbeUsage.Off;
                part.reflectionProbeUsage = ReflectionProbeUsage.Off;
                // Active on its own, so it shows whenever the renderer object is active.
                go.SetActive(true);
                made?.Add(part);
                n++;
            }
            // Returns the number of new parts built.
            return n;
        }
    }
}
