/*
 * Draws short-lived, slightly sagging lines from a pool of 24 LineRenderers addressed by a
 * caller-given slot. Drawing to the same slot again moves and refreshes that line instead of
 * adding another. A line is hidden by the first Tick after its time runs out. A particle material
 * from a vanilla effect is found lazily, and the pool and material are dropped when the scene
 * ends.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Lines
    {
        const int Pool = 24;
        const int Joints = 12;

        static readonly string[] Sources = { "fx_chainlightning_spread", "fx_lightningweapon_hit", "vfx_HitSparks" };
        static Material material;
        static bool looked;

        /// <summary>
        /// Reading the property triggers the lookup. It stays null before a scene exists or when no
        /// source has a material.
        /// </summary>
        public static Material Material { get { Look(); return material; } }
        static readonly LineRenderer[] lines = new LineRenderer[Pool];
        static readonly float[] until = new float[Pool];

        public static void Draw(int slot, Vector3 from, Vector3 to, Color start, Color end, float width, float seconds, float sway = 0f)
        {
            Look();
            if (material == null) return;
            // Slots wrap by absolute value modulo 24: both 25 and -1 land on slot 1.
            int s = Mathf.Abs(slot) % Pool;
            LineRenderer lr = lines[s];
            if (lr == null)
            {
                GameObject go = new GameObject("PT_Line");
                UnityEngine.Object.DontDestroyOnLoad(go);
                lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = material;
                lr.useWorldSpace = true;
                lr.alignment = LineAlignment.View;
                lr.textureMode = LineTextureMode.Stretch;
                lr.numCapVertices = 2;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                lines[s] = lr;
            }
            lr.positionCount = Joints;
            for (int i = 0; i < Joints; i++)
            {
                float f = i / (float)(Joints - 1);
                Vector3 p = Vector3.Lerp(from, to, f);
                // The middle sinks by 1.5% of the line length: 0.15 m for a 10 m line, 0.6 m for a
                // 40 m line. The sine keeps both ends fixed, and sway adds a wave that moves with
                // Time.time, also zero at the ends.
                p += Vector3.down * Mathf.Sin(f * Mathf.PI) * 0.15f * Vector3.Distance(from, to) / 10f;
                if (sway > 0f)
                    p += Vector3.up * Mathf.Sin(f * 9f + Time.time * 6f) * sway * Mathf.Sin(f * Mathf.PI);
                lr.SetPosition(i, p);
            }
            lr.startWidth = width;
            lr.endWidth = width * 0.6f;
            lr.startColor = start;
            lr.endColor = end;
            lr.enabled = true;
            until[s] = Time.time + seconds;
        }

        /// <summary>
        /// Must be called regularly, since a line stays visible until a Tick after its expiry.
        /// </summary>
        public static void Tick()
        {
            for (int i = 0; i < Pool; i++)
                if (lines[i] != null && lines[i].enabled && Time.time > until[i]) lines[i].enabled = false;
        }

        /// <summary>
        /// Runs once per scene, after ZNetScene exists. It takes the first source that yields a
        /// material, preferring one whose name contains "add" in any case, and logs once if nothing
        /// is found.
        /// </summary>
        static void Look()
        {
            if (looked) return;
            if (ZNetScene.instance == null) return;
            looked = true;
            foreach (string id in Sources)
            {
                GameObject src = WaveFx.Resolve(id);
                if (src == null) continue;
                foreach (ParticleSystemRenderer r in src.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    if (r.sharedMaterial == null) continue;
                    material = r.sharedMaterial;
                    if (material.name.ToLowerInvariant().Contains("add")) break;
                }
                if (material != null) break;
            }
            if (material == null) LogOnce.Say("[Lines]", "no vanilla line material found", true);
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
        static class SceneEnd
        {
            /// <summary>
            /// The lines are DontDestroyOnLoad, so they are destroyed here explicitly. Clearing the
            /// array and looked makes the next scene create lines and find the material again.
            /// </summary>
            static void Postfix()
            {
                for (int i = 0; i < Pool; i++)
                    if (lines[i] != null) UnityEngine.Object.Destroy(lines[i].gameObject);
                System.Array.Clear(lines, 0, Pool);
                material = null;
                looked = false;
            }
        }
    }
}
