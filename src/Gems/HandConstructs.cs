/*
 * Builds the hand-conjured rock spikes and earth walls: their size, visual and colliders, and what
 * happens on a hit or a burst. Spike-specific work goes to RockSpikes and wall bursts go to
 * ShieldWallSkill. RiseLook makes a new visual grow up out of the ground. A Harmony prefix on
 * CreatedTarget.OnDestroy leaves a copy of the visual behind, and SinkLook lowers that copy and
 * then destroys it.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    public static class HandConstructs
    {
        /// <summary>
        /// A spike is 0.55 square with a tunable height. A wall segment's width is its share of the
        /// wall's total width times 0.95. Example: width 6 and count 3 give 6/3*0.95 = 1.9. Each
        /// size is at least 0.5, and the count is treated as at least 1.
        /// </summary>
        internal static Vector3 Size(CreatedKind k) => k == CreatedKind.RockSpike ?
            new Vector3(0.55f, Mathf.Max(0.5f, Tunables.Of("spike.height")), 0.55f) :
            new Vector3(
                Mathf.Max(0.5f, Tunables.Of("wall.width") / Mathf.Max(1f, Tunables.Of("wall.count")) * 0.95f),
                Mathf.Max(0.5f, Tunables.Of("wall.height")),
                0.6f);

        public static void Build(GameObject go, GameObject source, CreatedKind k)
        {
            Vector3 size = Size(k);
            // Uses the source's "attach" child as the look if it has one, otherwise the whole
            // source.
            var look = source.transform.Find("attach") ?? source.transform;
            var shape = CreatedTargets.BuildVisual(go.transform, look, 1f, size, 0f);
            shape.AddComponent<RiseLook>().Height = size.y;

            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            // Raising the center by half the height puts the box's base at the object's origin.
            box.center = Vector3.up * size.y * 0.5f;

            // A second box on the static_solid layer makes the construct block movement, while the
            // root box takes hits.
            var wall = new GameObject("wall");
            wall.transform.SetParent(go.transform, false);
            wall.layer = LayerMask.NameToLayer("static_solid");
            var col = wall.AddComponent<BoxCollider>();
            col.size = size;
            col.center = Vector3.up * size.y * 0.5f;
        }

        public static void Struck(CreatedTarget c, HitData hit)
        {
            if (c == null || hit == null) return;
            // Only hits from non-players play the impact cue. A zero hit point is treated as
            // missing, so the cue plays 0.8 above the construct's origin.
            if (!(hit.GetAttacker() is Player))
                WaveFx.Play(WaveFx.Cue.WallHit,
                    hit.m_point != Vector3.zero ? hit.m_point : c.transform.position + Vector3.up * 0.8f,
                    Vector3.zero, 0.6f);

            if (c.Kind == CreatedKind.RockSpike)
                RockSpikes.Struck(c, hit);
        }

        public static void Burst(CreatedTarget c, HitData hit)
        {
            if (c.Kind == CreatedKind.RockSpike)
            {
                RockSpikes.Burst(c, hit);
                return;
            }

            ShieldWallSkill.Burst(c, hit);
        }

        public sealed class RiseLook : MonoBehaviour
        {
            public float Height = 1.6f;
            float t;
            float seconds;
            Vector3 rest;

            void OnEnable()
            {
                var c = GetComponentInParent<CreatedTarget>();
                // Walls rise over 0.25 seconds; spikes and anything without a CreatedTarget parent
                // rise over 0.15 seconds.
                seconds = c != null && c.Kind == CreatedKind.EarthWall ? 0.25f : 0.15f;
                rest = transform.localPosition;
                t = 0f;
                // Starts a full Height below its resting spot.
                transform.localPosition = rest - Vector3.up * Height;
            }

            void Update()
            {
                if (t >= seconds) return;
                t += Time.deltaTime;
                float f = Mathf.Clamp01(t / seconds);
                // Quadratic ease-out: halfway through, t/seconds = 0.5 gives f = 0.75, so a
                // quarter of the height is still below ground. The last frame clamps to 1, which
                // leaves the visual exactly at rest.
                f = 1f - (1f - f) * (1f - f);
                transform.localPosition = rest - Vector3.up * Height * (1f - f);
            }
        }

        sealed class SinkLook : MonoBehaviour
        {
            public float Height = 1.6f;
            public float Seconds = 0.4f;
            float t;

            void Update()
            {
                t += Time.deltaTime;
                float f = Mathf.Clamp01(t / Seconds);
                // Moves down in world space at Height/Seconds per second and destroys itself once
                // Seconds have passed.
                transform.position -= Vector3.up * Height * (Time.deltaTime / Seconds);
                if (f >= 1f) Destroy(gameObject);
            }
        }

        [HarmonyPatch(typeof(CreatedTarget), "OnDestroy")]
        static class Gone
        {
            static void Prefix(CreatedTarget __instance)
            {
                try
                {
                    // Only solid kinds sink, and nothing happens without a scene or when headless.
                    if (__instance == null || !CreatedTargets.Solid(__instance.Kind) ||
                        Env.Headless || ZNetScene.instance == null) return;
                    var shape = __instance.transform.Find("visual");
                    if (shape == null) return;

                    // The copy has no parent, so it stays after the construct's own hierarchy is
                    // destroyed.
                    var copy = UnityEngine.Object.Instantiate(
                        shape.gameObject, shape.position, shape.rotation);
                    copy.name = "PT_SinkingRock";
                    // Removing the copied RiseLook keeps the copy from animating upward again.
                    foreach (var rise in copy.GetComponentsInChildren<RiseLook>(true))
                        UnityEngine.Object.Destroy(rise);
                    copy.transform.position = shape.position;
                    copy.AddComponent<SinkLook>().Height = Size(__instance.Kind).y;
                }
                catch (Exception e) { LogOnce.Say("[HandConstructs]", "sink: " + e.Message, true); }
            }
        }
    }
}
