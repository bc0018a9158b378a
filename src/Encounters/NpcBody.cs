/*
 * Builds a keeper's visible body from a bundled model. The body borrows the animator controller,
 * skin material, LookAt weights and layer of a game prefab. Make resolves the bundle prefab and
 * reads the source parts through Source, which caches them. It then puts a holder under the given
 * transform, scales the model to the wanted height and gives it a material built once per model
 * directory. Callers keep the returned holder and reach the rig and actor under it with Rig and
 * Actor. Every failure is logged and returns null, so the caller can keep its old body.
 */
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters
{
    // A keeper's body: the bundle's own model, driven by the Animator
    // controller taken off a surface prefab, so its motions play without
    // being sent.
    public static class NpcBody
    {
        public sealed class Spec
        {
            public string Dir;       // models/<Dir>/<Dir>.prefab in the bundle
            public string Source;    // the surface prefab whose animator it borrows
            public string Tag;       // log words
            public float Height;     // standing, on the surface keeper's own body
            public float Scale;
            public Spec(string dir, string source, float rawIdle, float height, string tag)
            {
                Dir = dir;
                Source = source;
                Height = height;
                // Scale maps the model's raw idle height to the wanted standing height. Sagas
                // gives 1.95 / 0.929, about 2.10, and Oaths gives 2.4 / 0.988, about 2.43.
                Scale = height / rawIdle;
                Tag = tag;
            }
        }

        public static readonly Spec Sagas = new Spec("sagakeeper", "Haldor", 0.929f, 1.95f, "Wanderer");
        public static readonly Spec Oaths = new Spec("oathkeeper", "Hildir", 0.988f, 2.4f, "Oathkeeper");

        // the clone parts only depend on the surface model - worth reading once
        private static readonly Dictionary<string, (RuntimeAnimatorController, Material, LookAt, int)>
            sources = new Dictionary<string, (RuntimeAnimatorController, Material, LookAt, int)>();
        /// <summary>
        /// Keyed by Spec.Dir. An entry whose material Unity has destroyed compares equal to null
        /// and is rebuilt in Make.
        /// </summary>
        private static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
        private static bool Source(string prefab, out (RuntimeAnimatorController, Material, LookAt, int) s)
        {
            // A cached entry is reused only while its controller is still alive. Otherwise the
            // prefab is read again.
            if (sources.TryGetValue(prefab, out s) && s.Item1 != null)
            {
                return true;
            }
            var src = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            var anim = src != null ? src.GetComponentInChildren<Animator>(true) : null;
            // Nothing is cached on failure, so a prefab missing before ZNetScene exists is looked
            // up again on the next call.
            if (anim == null || anim.runtimeAnimatorController == null)
            {
                s = default;
                return false;
            }
            var sk = anim.GetComponentInChildren<SkinnedMeshRenderer>(true);
            s = (
                anim.runtimeAnimatorController,
                sk != null ? sk.sharedMaterial : null,      // the source's own one the model keeps
                anim.GetComponent<LookAt>(),
                anim.gameObject.layer);
            sources[prefab] = s;
            return true;
        }

        public static GameObject Make(Transform parent, Spec spec)
        {
            try
            {
                var src = Bundles.Prefab("assets/pt/models/" + spec.Dir + "/" + spec.Dir + ".prefab");
                if (src == null)
                {
                    LogOnce.Say("[" + spec.Tag + "]", "own model not in the bundle", true);
                    return null;
                }
                if (!Source(spec.Source, out var s))
                {
                    LogOnce.Say("[" + spec.Tag + "]", "no animator on " + spec.Source, true);
                    return null;
                }
                // the holder goes under the prop, the body under the holder
                var root = new GameObject("PoV_NpcBody");
                root.layer = s.Item4;
                root.transform.SetParent(parent, false);
                var go = Object.Instantiate(src, root.transform, false);
                go.name = spec.Dir;
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                // Position and rotation are zeroed so the model stands at the holder's origin.
                // Only the Spec scale changes it.
                go.transform.localScale = Vector3.one * spec.Scale;
                // every part on the source's layer
                foreach (var t in go.GetComponentsInChildren<Transform>(true))
                {
                    t.gameObject.layer = s.Item4;
                }

                var anim = go.GetComponent<Animator>() ?? go.AddComponent<Animator>();
                // the borrowed controller can only drive a humanoid avatar
                if (anim.avatar == null || !anim.avatar.isHuman)
                {
                    // The whole holder is destroyed at once, so a refused model leaves nothing
                    // under the parent.
                    UnityEngine.Object.DestroyImmediate(root);
                    LogOnce.Say("[" + spec.Tag + "]", "the model has no humanoid avatar", true);
                    return null;
                }
                anim.runtimeAnimatorController = s.Item1;
                anim.applyRootMotion = true;
                // With CullUpdateTransforms, the animator stops posing bones while the body is not
                // being rendered.
                anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;

                // A new LookAt is always added. When the source had one, its body, head and eyes
                // weights and its smoothing time are copied over; otherwise the new component
                // keeps its defaults.
                var look = go.AddComponent<LookAt>();
                if (s.Item3 != null)
                {
                    look.m_bodyWeight = s.Item3.m_bodyWeight;
                    look.m_headWeight = s.Item3.m_headWeight;
                    look.m_eyesWeight = s.Item3.m_eyesWeight;
                    look.m_smoothTime = s.Item3.m_smoothTime;
                }
                // TurnBody is set only for bodies that borrow from Haldor, so the Oathkeeper's rig
                // leaves it false.
                go.AddComponent<NpcRig>().TurnBody = spec.Source == "Haldor";

                // one material per model, shared by every renderer
                if (!mats.TryGetValue(spec.Dir, out var m) || m == null)
                {
                    m = ModelSwap.Material(s.Item2, spec.Dir, spec.Tag);
                    // RagnModel.Creature is given the material only once, when it is first built
                    // for this directory.
                    RagnModel.Creature(m);
                    mats[spec.Dir] = m;
                }
                foreach (var sk in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // one slot per submesh
                    var mats = new Material[System.Math.Max(1, sk.sharedMesh != null ? sk.sharedMesh.subMeshCount : 1)];
                    for (int i = 0; i < mats.Length; i++)
                    {
                        mats[i] = m;
                    }
                    sk.sharedMaterials = mats;
                }
                return root;
            }
            catch (System.Exception e)
            {
                // Any exception is logged under the spec's tag, and the caller gets null.
                LogOnce.Say("[" + spec.Tag + "]", "model: " + e.Message, true);
                return null;
            }
        }

        // the rig under a body's holder
        public static NpcRig Rig(GameObject holder)
        {
            // Searches inactive children too, and returns null for a missing holder.
            return holder != null ? holder.GetComponentInChildren<NpcRig>(true) : null;
        }

        // the actor under a body's holder
        public static NpcActor Actor(GameObject holder)
        {
            // Make never adds an NpcActor, so this returns null until a caller adds one, as
            // KeeperModel does on the rig.
            return holder != null ? holder.GetComponentInChildren<NpcActor>(true) : null;
        }
    }
}
