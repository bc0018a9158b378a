/*
 * Fades the particle effects that poison spawns on non-player creatures by one tunable factor from
 * 0 to 1. A Harmony postfix on StatusEffect.TriggerStartEffects reads the effect's started
 * instances through a private field reference and hands each one to Thin, which cuts particle
 * counts, emission, alpha, tint and light. ThinOf runs the same pass for any status effect,
 * without the poison check and without the counter.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Each ailment reads as what it does, not as a shared particle colored differently.
    // Instances are looked up when the status triggers, so this reaches every client
    // without an RPC.
    public static class PoisonLook
    {
        /// <summary>
        /// Counts poison effects thinned by the patch; ThinOf does not add to it.
        /// </summary>
        public static int Thinned;

        /// <summary>
        /// Reused for every renderer; GetPropertyBlock refills it from each renderer first, so
        /// nothing carries over from the previous one.
        /// </summary>
        private static MaterialPropertyBlock block;

        public static void ThinOf(StatusEffect se, float f)
        {
            GameObject[] lit = instances(se);
            if (lit == null)
                return;
            foreach (GameObject go in lit)
                if (go != null)
                    Thin(go, f);
        }

        public static void Thin(GameObject go, float f)
        {
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // Never below one: 50 at f = 0.4 gives 20; at f = 0.01 it rounds to 0 and is held
                // at 1.
                main.maxParticles = Mathf.Max(1, Mathf.RoundToInt(main.maxParticles * f));
                // Size shrinks less than count: f = 0.4 gives 0.4 + 0.35 × 0.6 = 0.61.
                main.startSizeMultiplier *= Mathf.Lerp(f, 1f, 0.35f);
                Color c;
                if (main.startColor.mode == ParticleSystemGradientMode.Color)
                {
                    c = main.startColor.color;
                    c.a *= f;
                    main.startColor = c;
                }
                else if (main.startColor.mode == ParticleSystemGradientMode.TwoColors)
                {
                    Color a = main.startColor.colorMin, b = main.startColor.colorMax;
                    a.a *= f;
                    b.a *= f;
                    main.startColor = new ParticleSystem.MinMaxGradient(a, b);
                }
                var em = ps.emission;
                em.rateOverTimeMultiplier *= f;
                em.rateOverDistanceMultiplier *= f;
            }
            if (block == null)
                block = new MaterialPropertyBlock();
            foreach (ParticleSystemRenderer r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                // The shared material is only read; the faded tint goes into the renderer's
                // property block, leaving the material unchanged.
                Material mt = r.sharedMaterial;
                if (mt == null)
                    continue;
                r.GetPropertyBlock(block);
                foreach (string key in new[] { "_TintColor", "_Color" })
                {
                    if (!mt.HasProperty(key))
                        continue;
                    Color col = mt.GetColor(key);
                    col.a *= f;
                    // Color dims half as much as alpha: f = 0.4 gives alpha × 0.4 and red, green,
                    // blue × 0.7.
                    col.r *= Mathf.Lerp(f, 1f, 0.5f);
                    col.g *= Mathf.Lerp(f, 1f, 0.5f);
                    col.b *= Mathf.Lerp(f, 1f, 0.5f);
                    block.SetColor(key, col);
                }
                r.SetPropertyBlock(block);
                r.maxParticleSize = Mathf.Min(r.maxParticleSize, 0.25f);
            }
            foreach (Light light in go.GetComponentsInChildren<Light>(true))
                light.intensity *= f;
            Smite.Tint(go, new Color(0.35f, 0.8f, 0.2f, 0.6f));
        }

        private static readonly AccessTools.FieldRef<StatusEffect, GameObject[]> instances =
            AccessTools.FieldRefAccess<StatusEffect, GameObject[]>("m_startEffectInstances");

        [HarmonyPatch(typeof(StatusEffect), "TriggerStartEffects")]
        private static class Start
        {
            private static bool Prepare() => true;

            private static void Postfix(StatusEffect __instance)
            {
                try
                {
                    // Only poison on non-player characters is thinned; players keep the full look.
                    if (!(__instance is SE_Poison) || __instance.m_character == null || __instance.m_character.IsPlayer())
                        return;
                    // Clamped to 0..1; at or near 1 nothing would change, so the effects are left
                    // alone.
                    float f = Mathf.Clamp01(Tunables.Of("ailment.poison-look"));
                    if (f >= 0.999f)
                        return;
                    GameObject[] lit = instances(__instance);
                    if (lit == null)
                        return;
                    foreach (GameObject go in lit)
                        if (go != null)
                            Thin(go, f);
                    ++Thinned;
                }
                catch (Exception e)
                {
                    // Failures are reported rather than thrown into the game's status-effect code.
                    Guard.Report("poison look", e);
                }
            }
        }
    }
}
