/*
 * Tags ranged-card projectiles with a Kind and adds cosmetic parts to their visual: particle
 * effects, trail ribbons and a cloned splinter. Mark stores the tag in the projectile's ZDO on the
 * owning machine and dresses the projectile locally. On every client, the UpdateVisual postfix
 * reads the tag back through Of and dresses the visual once it exists. Dress records the Kind and
 * the dressed visual in a Dressed component, so a repeat call for the same mesh does nothing.
 * Apply picks the parts per Kind, and all trails share one additive material built on first use.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace PassiveTree.RangedGroup
{
    /// <summary>
    /// The bolts the ranged cards throw carry their own look into the world.
    ///
    /// Two ways, chosen per weapon:
    ///
    ///  * TAG the projectile (Inner Frost, Spore Trail, Arcane Pierce, Shatter, Detonate,
    ///    the Scatter bomblets, Cook off). The shot is the vanilla projectile, so its hit,
    ///    its break and its sounds still work; the card just adds its own parts.
    ///  * BUILD the arrow (Barrage's arrow line). It gets a trail of its own.
    ///
    /// The dressing is cosmetic, so it runs on every machine and is never mirrored.
    /// </summary>
    public static class RangedLook
    {
        /// <summary>The ZDO key carrying the tag between machines.</summary>
        private const string Key = "pt.rs.look";

        /// <summary>What the arrow is saying, as a small integer so it fits a ZDO.</summary>
        public enum Kind
        {
            /// <summary>
            /// Zero is also the default that Of passes to GetInt, so a projectile whose ZDO was
            /// never written reads as None.
            /// </summary>
            None = 0,
            /// <summary>Cold fire, standing where it lands (Inner Frost).</summary>
            EscapeFrost = 1,
            /// <summary>Poison puffing off the shaft (Spore Trail).</summary>
            SporeTrail = 2,
            /// <summary>A glowing seam through the shaft (Arcane Pierce).</summary>
            ApBolt = 3,
            /// <summary>A steel splinter, cold-lit (Shatter / the Shatter core).</summary>
            Fragment = 4,
            /// <summary>A firework, sized to a bomblet (Detonate, the Scatter split).</summary>
            Bomblet = 5,
            /// <summary>A lit bowl waiting for the thrower (Cook off).</summary>
            Cooked = 6,
            /// <summary>Barrage's own arrow, drawn rather than missing (Gold).</summary>
            BarrageArrow = 7,
        }

        /// <summary>
        /// Parsed once at class load through Hex, so a string that fails to parse becomes white
        /// instead of throwing.
        /// </summary>
        public static readonly Color Frost = Hex("#80C9FF");
        public static readonly Color Poison = Hex("#96D459");
        public static readonly Color Steel = Hex("#A8ADB5");
        public static readonly Color WhiteHot = Hex("#FFF2D9");
        public static readonly Color Fire = Hex("#FF8A3D");
        public static readonly Color Gold = new Color(1f, 0.85f, 0.3f, 1f);
        public static readonly Color Lightning = Hex("#DBDBFF");

        /// <summary>
        /// Per-projectile record. Of returns Kind before it looks at the ZDO. Dress compares Visual
        /// with the current visual to decide whether a newly arrived mesh still needs its parts.
        /// </summary>
        private sealed class Dressed : MonoBehaviour
        {
            public Kind Kind;
            public GameObject Visual;
        }

        /// <summary>
        /// Shared by every trail this class builds; it stays null until a Trail call finds a usable
        /// shader.
        /// </summary>
        private static Material trailMat;

        public static Color Hex(string h)
        {
            return ColorUtility.TryParseHtmlString(h, out var c) ? c : Color.white;
        }

        /// <summary>
        /// Tag a projectile as a specific arrow, and dress it.
        ///
        /// The ZDO carries the TAG, not the dressing: a real projectile's VISUAL is added as
        /// a child after the spawn, so anything attached to the arrow at spawn is lost.
        /// The tag is what the rest of the mod asks; the dressing follows when the visual turns up.
        /// Only the owner writes it, so machines do not fight over one key.
        /// </summary>
        public static void Mark(Projectile p, Kind k)
        {
            if (p == null) return;
            // Only the ZDO owner writes, and only on a valid view; other machines learn the tag
            // when the ZDO syncs, and until then Of sees None for them.
            if (p.m_nview != null && p.m_nview.IsValid() && p.m_nview.IsOwner())
                p.m_nview.GetZDO().Set(Key, (int)k);
            // Dressing runs whatever the ownership check decided, so the marking machine gets its
            // parts without waiting for the ZDO.
            Dress(p, k);
        }

        /// <summary>What this projectile is saying about itself. None when it has nothing to say.</summary>
        public static Kind Of(Projectile p)
        {
            if (p == null) return Kind.None;
            // Asked BEFORE the visual exists (the client that still has to put the mesh on it),
            // the component can be absent while the ZDO already says what the shot is. Read it.
            var d = p.GetComponent<Dressed>();
            // The local component wins over the ZDO, so a projectile dressed here keeps its Kind
            // even if the ZDO value differs.
            if (d != null) return d.Kind;
            // Read with default 0, so an untagged ZDO gives Kind.None.
            if (p.m_nview != null && p.m_nview.IsValid()) return (Kind)p.m_nview.GetZDO().GetInt(Key, 0);
            return Kind.None;
        }

        private static void Dress(Projectile p, Kind k)
        {
            // Parts hang off the visual when there is one; before it exists they go on the
            // projectile object, and the later visual fails the check below and is dressed again.
            var root = p.m_visual != null ? p.m_visual : p.gameObject;
            var have = p.GetComponent<Dressed>();
            // Makes repeated calls from every UpdateVisual harmless: the same mesh is never given
            // a second set of parts.
            if (have != null && have.Visual == root) return;   // already dressed this mesh
            // Placed after the lookup but before AddComponent, so a headless machine never gets a
            // Dressed component and Of always falls back to the ZDO there.
            if (Env.Headless) return;

            // An existing component is reused when the visual changed; its Kind is overwritten
            // with the new one.
            if (have == null) have = p.gameObject.AddComponent<Dressed>();
            have.Kind = k;
            have.Visual = root;
            // The component is updated before Apply, so a failing Apply is logged and not retried
            // for the same visual.
            try { Apply(p, root, k); }
            catch (Exception e) { LogOnce.Say("[RangedLook]", k + ": " + e.Message, true); }
        }

        private static void Apply(Projectile p, GameObject root, Kind k)
        {
            switch (k)
            {
                case Kind.EscapeFrost:
                    // Cold fire seated on the shaft.
                    Attach("vfx_Cold", root.transform, 0.4f);
                    Trail(root, Frost, 0.35f, 0.08f);
                    break;
                case Kind.SporeTrail:
                    // Poison, trailed and sat on the shaft.
                    Attach("vfx_Poison", root.transform, 0.4f);
                    Trail(root, Poison, 0.4f, 0.07f);
                    break;
                case Kind.ApBolt:
                    // A glowing seam down the shaft: a fiery trail with a white-hot core inside it.
                    Trail(root, Fire, 0.3f, 0.1f);
                    Trail(root, WhiteHot, 0.12f, 0.03f, "PT_RangedTrailCore");
                    break;
                case Kind.BarrageArrow:
                    Trail(root, Gold, 0.3f, 0.09f);
                    break;
                case Kind.Fragment:
                {
                    // A splinter of Shatter: the staff's own splinter, tinted steel and cold-lit.
                    // The shaft is hidden so the splinter carries the read; the vanilla projectile
                    // still flies and lands.
                    foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                        if (r is MeshRenderer || r is SkinnedMeshRenderer) r.enabled = false;
                    // The splinter is cloned from the child named splinter on the cluster-bomb
                    // staff's projectile; if either is missing, the shaft stays hidden and only
                    // the trail is added.
                    var bomb = WaveFx.Resolve("staff_clusterbombstaff_splinter_projectile");
                    var src = bomb != null ? bomb.transform.Find("splinter") : null;
                    if (src != null)
                    {
                        var host = UnityEngine.Object.Instantiate(src.gameObject, root.transform, false);
                        host.transform.localPosition = Vector3.zero;
                        host.transform.localRotation = Quaternion.identity;
                        // Scaled relative to the source splinter's own local scale, e.g. a source
                        // at 1 becomes 0.8.
                        host.transform.localScale = src.localScale * 0.8f;
                        // The clone is cosmetic, so its colliders are removed to keep it out of
                        // physics and hit detection.
                        foreach (var c in host.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
                        Smite.Tint(host, Steel);
                        Ethereal.Apply(host);
                    }
                    Trail(root, Frost, 0.2f, 0.07f);
                    break;
                }
                case Kind.Bomblet:
                    // A firework, shrunk to bomblet size and sparking. Dressed only on the visual,
                    // so the shrink and the parts are not applied twice when it arrives.
                    if (root == p.gameObject) break;
                    root.transform.localScale *= 0.45f;
                    Attach("vfx_Firework_Sparkler", root.transform, 0.3f);
                    Trail(root, new Color(1f, 0.7f, 0.3f), 0.25f, 0.05f);
                    break;
                case Kind.Cooked:
                    // A lit shell waiting for its thrower's place: Cook off's own card read.
                    Attach("vfx_Firework_Sparkler", root.transform, 0.4f);
                    break;
            }
        }

        /// <summary>A bounded, local particle effect. Null on a dedicated server.</summary>
        public static GameObject Attach(string prefab, Transform parent, float scale)
        {
            var pfx = WaveFx.Resolve(prefab);
            if (pfx == null || parent == null) return null;
            // Spawned under the parent, then re-zeroed locally so the effect sits on the parent's
            // origin.
            var go = Fx.Local(pfx, parent.position, parent.rotation, parent);
            if (go == null) return null;
            go.transform.localPosition = Vector3.zero;
            go.transform.localScale = Vector3.one * scale;
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // Hierarchy scaling makes the particles follow the transform scale just set;
                // without it the scale would not resize the particles.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            return go;
        }

        /// <summary>
        /// A thin additive ribbon behind whatever flies. The material is built ONCE:
        /// a shader looked up per shot is a hitch at every throw,
        /// and this runs where every hitch is felt - where someone is aiming.
        /// </summary>
        public static TrailRenderer Trail(GameObject on, Color c, float seconds, float width, string child = null)
        {
            if (on == null || Env.Headless) return null;
            if (child != null)
            {
                // Unity allows one Renderer per GameObject, so a second trail such as the ApBolt
                // core needs its own child object.
                var host = new GameObject(child);
                host.transform.SetParent(on.transform, false);
                on = host;
            }
            if (trailMat == null)
            {
                // Tries the shaders in order; if none is found, no material is cached and the next
                // call searches again.
                var shader = GameShaders.Find("Legacy Shaders/Particles/Additive", "Particles/Additive", "Sprites/Default");
                if (shader == null) return null;
                trailMat = new Material(shader) { name = "PT_RangedTrail" };
            }
            var t = on.AddComponent<TrailRenderer>();
            t.sharedMaterial = trailMat;
            t.time = seconds;
            t.startWidth = width;
            t.endWidth = 0f;
            t.minVertexDistance = 0.05f;
            t.startColor = c;
            // Alpha fades to zero along the ribbon while the width narrows to zero, so the tail
            // disappears.
            t.endColor = new Color(c.r, c.g, c.b, 0f);
            t.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            t.receiveShadows = false;
            t.numCapVertices = 2;
            return t;
        }

        /// <summary>
        /// A tagged arrow dressed the moment its visual turns up, on every client,
        /// from the tag the ZDO carries.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "UpdateVisual")]
        private static class OnEveryClient
        {
            static void Postfix(Projectile __instance)
            {
                // UpdateVisual can run many times per projectile; untagged shots stop here, and
                // Dress ignores visuals it has already dressed.
                var k = Of(__instance);
                if (k == Kind.None) return;
                Dress(__instance, k);
            }
        }
    }
}
