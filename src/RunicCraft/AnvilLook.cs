/*
 * Drives the anvil's glow from its stage: Update polls the stage of the Container on this object
 * once a second and, when it changes, sets a child point light's steady intensity and the emission
 * of every child mesh renderer. Flash plays a coroutine that fades a coloured burst back to that
 * steady level, and Refresh clears the cached stage so the next poll reapplies everything.
 */
using UnityEngine;

namespace PassiveTree.RunicCraft
{
    // The world side of the anvil's stage (a cyan light + emission that grow with it), plus a brief
    // whole-anvil flash on request.
    public sealed class AnvilLook : MonoBehaviour
    {
        private static readonly Color Glow = new Color(0.35f, 0.8f, 1f);

        private Light light;
        /// <summary>
        /// The stage last applied; -1 marks nothing applied yet, so the first poll writes the look.
        /// </summary>
        private int shown = -1;
        private float steady = 0.35f;
        private float next;
        private Coroutine pulse;

        internal float Intensity { get { return light == null ? 0f : light.intensity; } }
        internal float Steady { get { return steady; } }

        /// <summary>
        /// The next poll, within a second, reapplies the look even if the stage is unchanged.
        /// </summary>
        public static void Refresh(Container c)
        {
            var look = c != null ? c.GetComponent<AnvilLook>() : null;
            if (look != null) look.shown = -1;
        }

        private void Start()
        {
            // No light is created when headless, so Flash always returns early.
            if (Env.Headless) { enabled = false; return; }
            var go = new GameObject("PT_AnvilGlow");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 1.1f, 0f);      // up from the base
            light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Glow;
            light.range = 3.5f;
            light.shadows = LightShadows.None;
        }

        private void Update()
        {
            if (Time.time < next) return;                                // once a second
            next = Time.time + 1f;
            int stage = Anvil.StageOf(GetComponent<Container>());
            if (stage == shown || light == null) return;
            shown = stage;
            // Stage 2 gives 0.35 + 0.44 = 0.79.
            steady = 0.35f + 0.22f * stage;
            // During a pulse, Pulse reads steady every frame, so the new level takes over without
            // cutting the flash short.
            if (pulse == null) light.intensity = steady;
            foreach (var r in GetComponentsInChildren<MeshRenderer>(true))
            {
                var m = r.material;
                if (m == null || !m.HasProperty("_EmissionColor")) continue;
                m.EnableKeyword("_EMISSION");
                // Stage 2 gives Glow scaled by 0.11.
                m.SetColor("_EmissionColor", Glow * (0.04f + 0.035f * stage));
            }
        }

        public void Flash(Color color, float power)
        {
            if (light == null || !isActiveAndEnabled) return;
            // A new flash replaces a running one rather than stacking.
            if (pulse != null) StopCoroutine(pulse);
            pulse = StartCoroutine(Pulse(color, power));
        }

        private System.Collections.IEnumerator Pulse(Color color, float power)
        {
            const float Life = 0.6f;
            float t = 0f;
            while (t < Life)
            {
                // Here a falls from 1 to 0, so the extra intensity is power times a squared; at t
                // = 0.3, a = 0.5 and it adds a quarter of power.
                float a = 1f - t / Life;
                light.color = Color.Lerp(Glow, color, a);
                light.intensity = steady + power * a * a;
                yield return null;
                t += Time.deltaTime;
            }
            light.color = Glow;
            light.intensity = steady;
            pulse = null;
        }

        private void OnDisable()
        {
            // Restores the resting colour and level in case a pulse was cut off mid-way.
            if (light != null) { light.color = Glow; light.intensity = steady; }
            pulse = null;
        }
    }
}
