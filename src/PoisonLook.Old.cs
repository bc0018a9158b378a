using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Poison should read as worsening, not flash. The status effect's own start effects play
    /// on every re-apply, so a poisoned target strobes green each time. This thins the start
    /// burst and damps its glow on non-player targets, so poison keeps its read and loses its
    /// flicker.
    /// </summary>
    public static class PoisonLook
    {
        public static int Thinned;

        [HarmonyPatch(typeof(StatusEffect), "TriggerStartEffects")]
        private static class Start
        {
            private static bool Prepare() { return true; }
            /// <summary>
            /// Runs after the original so the start-effect instances already exist to be thinned.
            /// </summary>
            private static void Postfix(StatusEffect __instance)
            {
                try
                {
                    // Only poison on a live character target; other status effects keep their
                    // start burst.
                    if (!(__instance is SE_Poison) || __instance.m_character == null) return;
                    if (__instance.m_character.IsPlayer()) return;

                    // Clamped to 0..1 so the factor only ever dims; 1 or near it means leave the
                    // effect as it is.
                    float f = Mathf.Clamp01(Tunables.Of("ailment.poison-look"));
                    // At f near 1 nothing would change, so the work and the count are skipped.
                    if (f >= 0.999f) return;

                    GameObject[] g = instances(__instance);
                    if (g == null) return;
                    foreach (GameObject go in g)
                        if (go != null) Thin(go, f);
                    // Counts bursts thinned, not objects; it rises once per re-apply on a
                    // non-player target.
                    Thinned++;
                }
                catch (Exception e)
                {
                    Guard.Report("poison look", e);
                }
            }
        }

        private static readonly AccessTools.FieldRef<StatusEffect, GameObject[]> instances =
            AccessTools.FieldRefAccess<StatusEffect, GameObject[]>("m_startEffectInstances");

        private static MaterialPropertyBlock block;

        /// <summary>Settle the burst that is already on a target's skin.</summary>
        public static void ThinOf(StatusEffect se, float f)
        {
            GameObject[] g = instances(se);
            if (g == null) return;
            foreach (GameObject go in g)
                if (go != null) Thin(go, f);
        }

        public static void Thin(GameObject go, float f)
        {
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule m = ps.main;
                // Scales the cap by f, but never below one, so f = 0 still leaves one particle; 40
                // at f = 0.5 gives 20.
                m.maxParticles = Mathf.Max(1, Mathf.RoundToInt(m.maxParticles * f));
                // Size shrinks far less than count: Lerp(f, 1, 0.35) at f = 0.5 is 0.675, so
                // thinned sparks stay visible.
                m.startSizeMultiplier *= Mathf.Lerp(f, 1f, 0.35f);

                ParticleSystem.MinMaxGradient c = m.startColor;
                if (c.mode == ParticleSystemGradientMode.Color)
                {
                    Color k = c.color; k.a *= f; m.startColor = k;
                }
                else if (c.mode == ParticleSystemGradientMode.TwoColors)
                {
                    Color lo = c.colorMin, hi = c.colorMax;
                    lo.a *= f; hi.a *= f;
                    // A min-max pair written back *has* to arrive as TwoColors; handing it
                    // a single colour would collapse a random range.
                    m.startColor = new ParticleSystem.MinMaxGradient(lo, hi);
                }
                ParticleSystem.EmissionModule e = ps.emission;
                e.rateOverTimeMultiplier    *= f;
                e.rateOverDistanceMultiplier *= f;
            }

            if (block == null) block = new MaterialPropertyBlock();
            foreach (ParticleSystemRenderer r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                // The shared material is only read; colours go into the per-renderer property
                // block, so other users of the material are left untouched.
                var mat = r.sharedMaterial;
                if (mat == null) continue;
                // Reads the renderer's existing block first so properties set elsewhere are kept
                // when it is written back.
                r.GetPropertyBlock(block);
                foreach (string prop in new[] { "_TintColor", "_Color" })
                {
                    if (!mat.HasProperty(prop)) continue;
                    Color col = mat.GetColor(prop);
                    col.a *= f;
                    // Dim the RGB less than the alpha so what remains keeps its green rather
                    // than turning into soot — this is a lower glow, not a change of material.
                    col.r *= Mathf.Lerp(f, 1f, 0.5f);
                    // Same half-way factor as red: at f = 0.5 each channel keeps 0.75.
                    col.g *= Mathf.Lerp(f, 1f, 0.5f);
                    col.b *= Mathf.Lerp(f, 1f, 0.5f);
                    block.SetColor(prop, col);
                }
                r.SetPropertyBlock(block);

                // Cap the size so what remains of the burst is a spark, not a splotch.
                r.maxParticleSize = Mathf.Min(r.maxParticleSize, 0.25f);
            }

            // Includes inactive children, like the particle loops above.
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
                l.intensity *= f;

            Smite.Tint(go, new Color(0.35f, 0.8f, 0.2f, 0.6f));
        }
    }
}
