/*
 * Builds and drives the great mirror's silver material. The bundle shader is looked up only once.
 * Make then returns either a material on that shader or a tuned copy of the shroud material. Each
 * frame, Set pushes rise, seal, flare, fade and wind into it. Set tells the two kinds apart by
 * shader and, for the fallback, by the name Make gave it, so materials should come from Make.
 */
using UnityEngine;

namespace PassiveTree.Encounters.Mirror
{
    /// <summary>
    /// The surface of the GREAT mirror.
    ///
    /// The silver has its own shader (PoV/GreatSilver) from the bundle.
    /// PoV/MirrorShroud stays the shader of the ordinary mirror.
    ///
    /// _Rise is how alive the silver is, _Seal how much of it the light covers,
    /// _Flare the instant a rune answers. Without the bundle's shader the look
    /// leans on PoV/MirrorShroud instead — the old look, kept as the fallback.
    /// </summary>
    internal static class GreatLook
    {
        public const string ShaderPath = "Assets/PT/Shaders/PoVGreatSilver.shader";

        static Shader shader;
        static bool asked;

        static void Ask()
        {
            // The flag is set before the lookup, so the lookup and the log line happen once even
            // when the shader is missing.
            if (asked) return;
            asked = true;
            shader = Bundles.Shader(ShaderPath, "PoV/GreatSilver");
            // An unsupported shader counts as absent, so every later call takes the fallback.
            if (shader != null && !shader.isSupported) shader = null;
            if (shader == null) Plugin.Log?.LogInfo(
                "[Great mirror] shader PoV/GreatSilver is not in the bundle: the silver is drawn as the far side's shroud (PoV/MirrorShroud)");
        }

        public static bool Own { get { Ask(); return shader != null; } }

        /// <summary>A silver material in the given metal colour; an inlay above one half lights it.</summary>
        public static Material Make(Color metal, float inlay)
        {
            Ask();
            if (shader != null)
            {
                var m = new Material(shader) { name = "PoV_GreatSilver" };
                m.SetColor("_Color", metal);
                m.SetColor("_Glow", Light);
                m.SetFloat("_Inlay", inlay);
                return m;
            }
            // Fallback: the old silver.
            var sh = MirrorShroud.Look;
            // Returns null when the shroud material is unavailable too, so callers must handle a
            // null material.
            if (sh == null) return null;
            // The name records the inlay choice because Set reads it back to pick the light or
            // plain numbers.
            var f = new Material(sh) { name = inlay > 0.5f ? "PoV_GreatSilverLight" : "PoV_GreatSilverPlain" };
            f.SetColor("_Color", inlay > 0.5f ? Light : Color.Lerp(metal, Bright, 0.35f));
            f.SetFloat("_Veil", inlay > 0.5f ? 0.96f : 0.9f);
            f.SetFloat("_Wisps", 0.5f);
            f.SetFloat("_Puff", 0f);
            f.SetFloat("_Rim", 1.1f);
            f.SetFloat("_RimPower", 2.4f);
            f.SetFloat("_Grain", 5f);
            return f;
        }

        /// <summary>One frame of it: fade thins the silver out.</summary>
        public static void Set(Material m, float rise, float seal, float flare, float fade = 0f)
        {
            if (m == null) return;
            if (m.shader == shader && shader != null)
            {
                m.SetFloat("_Rise", rise);
                m.SetFloat("_Seal", seal);
                m.SetFloat("_Flare", flare);
                m.SetFloat("_Fade", fade);
                // With no environment manager the wind defaults to Vector3.right, and its vertical
                // part is always fixed at 0.15.
                var wind = EnvMan.instance != null ? EnvMan.instance.GetWindDir() : Vector3.right;
                m.SetVector("_Wind", new Vector4(wind.x, 0.15f, wind.z, 0f));
                return;
            }
            bool light = m.name == "PoV_GreatSilverLight";
            // Sealing damps the rise glow. For example, a light material with rise 1, seal 0.5 and
            // flare 0 gives 0.5 + 1·0.5·1.4 = 1.2.
            m.SetFloat("_Rim", 0.5f + rise * (1f - seal) * (light ? 1.4f : 0.7f) + flare * 1.2f);
            // For example, a plain material with seal 1 and fade 0.5 gives 0.9·0.65·0.5 ≈ 0.29.
            m.SetFloat("_Veil", Mathf.Clamp01((light ? 0.96f : 0.9f) * (1f - 0.35f * seal) * (1f - fade)));
        }

        public static readonly Color Silver = new Color(0.46f, 0.55f, 0.6f);
        public static readonly Color Dark = new Color(0.16f, 0.21f, 0.25f);
        public static readonly Color Bright = new Color(0.7f, 0.8f, 0.84f);
        public static readonly Color Light = new Color(0.3f, 0.86f, 1f);
    }
}
