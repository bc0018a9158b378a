/*
 * Draws a glowing, animated thread between two world points using pooled sets of line renderers,
 * one set per integer key and at most 40. Each Draw rebuilds a shared centre curve. It then lays a
 * wide glow and a thin core along that curve, winds two helix strands around it and slides five
 * short motes along it. Draw stamps an expiry time, Tick hides sets past it, and scene destruction
 * destroys and forgets them all.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // the bonding thread: drawn between two points.
    public static class BondFx
    {
        private const int Joints = 28;
        private const int MaxRigs = 40;

        private static readonly Dictionary<int, Rig> rigs = new Dictionary<int, Rig>();

        /// <summary>
        /// Scratch buffers shared by every rig: axis holds the current centre line, and buf holds a
        /// helix strand built from it.
        /// </summary>
        private static readonly Vector3[] axis = new Vector3[Joints];
        private static readonly Vector3[] buf = new Vector3[Joints];

        public static readonly Color LinkColour = new Color(1.0f, 0.82f, 0.50f, 1.0f);

        public static Material SoftMaterial { get { return Soft(); } }

        // Soft edges come from the texture's alpha falloff.
        private static Material soft;

        private static readonly GradientAlphaKey[] alphaKeys = new GradientAlphaKey[8];
        private static readonly GradientColorKey[] colourKeys = new GradientColorKey[2];

        /// <summary>
        /// Builds the material once and caches it, returning null while Lines has no material. The
        /// texture is a 4 by 64 strip whose alpha is a bell curve across it: 254 at the centre
        /// rows, and exp(-22 × 0.49²) × 255 rounds down to 1 at the edges.
        /// </summary>
        private static Material Soft()
        {
            if (soft != null) return soft;

            var line = Lines.Material;
            if (line == null) return null;

            var tex = new Texture2D(4, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = "PT_BondSoft";

            var pixels = new Color32[4 * 64];
            for (var y = 0; y < 64; y++)
            {
                var lateral = (y + 0.5f) / 64.0f - 0.5f;
                var a = Mathf.Exp(-lateral * lateral * 22.0f);
                for (var x = 0; x < 4; x++) pixels[y * 4 + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }

            tex.SetPixels32(pixels);
            tex.Apply();

            soft = new Material(line) { name = "PT_BondSoft", mainTexture = tex };
            if (soft.HasProperty("_MainTex")) soft.SetTexture("_MainTex", tex);
            return soft;
        }

        private sealed class Rig
        {
            public GameObject Root;
            public LineRenderer Glow;
            public LineRenderer Core;
            public LineRenderer A;
            public LineRenderer B;
            public float Until;
            public LineRenderer[] Motes = new LineRenderer[5];
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class SceneEnd
        {
            private static void Postfix()
            {
                // The roots were marked DontDestroyOnLoad, so they are destroyed here explicitly.
                foreach (var r in rigs.Values)
                    if (r.Root != null) Object.Destroy(r.Root);
                rigs.Clear();
            }
        }

        private static LineRenderer Make(Transform parent, string name, Material m)
        {
            var obj = new GameObject(name);
            obj.transform.SetParent(parent, false);

            var l = obj.AddComponent<LineRenderer>();
            l.sharedMaterial = m;
            l.useWorldSpace = true;
            l.alignment = LineAlignment.View;
            l.textureMode = LineTextureMode.Stretch;
            l.numCapVertices = 3;
            l.numCornerVertices = 2;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
            l.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            l.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return l;
        }

        private static Rig Get(int key)
        {
            Rig rig;
            // A rig whose root has been destroyed is rebuilt under the same key. New rigs are
            // refused when the material is missing or 40 keys are stored, and Draw then does
            // nothing.
            if (rigs.TryGetValue(key, out rig) && rig.Root != null) return rig;

            var m = Soft();
            if (m == null) return null;
            if (rigs.Count >= MaxRigs) return null;

            var root = new GameObject("PT_Bond");
            Object.DontDestroyOnLoad(root);

            rig = new Rig { Root = root };
            rig.Glow = Make(root.transform, "glow", m);
            rig.Core = Make(root.transform, "core", m);
            rig.A = Make(root.transform, "a", m);
            rig.B = Make(root.transform, "b", m);
            for (var i = 0; i < rig.Motes.Length; i++)
                rig.Motes[i] = Make(root.transform, "mote" + i, m);

            rigs[key] = rig;
            return rig;
        }

        public static void Draw(int key, Vector3 from, Vector3 to, Color colour, float strength, float seconds, Vector3? bend = null)
        {
            if (Env.Headless) return;

            var rig = Get(key);
            if (rig == null) return;

            // The expiry is refreshed before the length check; ends closer than 0.05 hide the rig
            // for this call.
            rig.Until = Time.time + seconds;
            rig.Root.SetActive(true);

            var len = Vector3.Distance(from, to);
            if (len < 0.05f) { rig.Root.SetActive(false); return; }

            var dir = (to - from) / len;

            // Side and normal form a frame across the thread. For a nearly vertical direction the
            // cross product with up vanishes, so right is used instead.
            var side = Vector3.Cross(dir, Vector3.up);
            if (side.sqrMagnitude < 0.0001f) side = Vector3.Cross(dir, Vector3.right);
            side.Normalize();
            var normal = Vector3.Cross(dir, side);
            var t = Time.time;

            for (var j = 0; j < Joints; j++)
            {
                var along = j / (Joints - 1.0f);
                // With a bend point, the axis is a quadratic Bézier through that point. Otherwise
                // it sags by sin(π·along) × min(0.6, 0.03·length): a 10 m thread sags 0.3 m at its
                // middle, and a 30 m thread reaches the 0.6 m cap.
                if (bend != null)
                {
                    var c = bend.Value;
                    var u = 1.0f - along;
                    axis[j] = u * u * from + 2.0f * u * along * c + along * along * to;
                }
                else
                {
                    axis[j] = Vector3.Lerp(from, to, along) + Vector3.down *
                        (Mathf.Sin(along * Mathf.PI) * Mathf.Min(0.6f, 0.03f * len));
                }
                // each end stays put, so the thread between two living things can't float off them

                // the body wiggles
                axis[j] += (side * Mathf.Sin(along * 5.0f - t * 1.7f) + normal * Mathf.Cos(along * 4.0f - t * 1.3f)) * 0.05f * Mathf.Sin(along * Mathf.PI);
            }

            strength = Mathf.Clamp01(strength);
            var bright = Color.Lerp(colour, Color.white, 0.55f);

            Flow(rig.Glow, axis, 0.55f, 0.36f, colour, 0.20f * strength, t, 0.55f, 2.2f);
            Flow(rig.Core, axis, 0.075f, 0.05f, bright, 0.70f * strength, t, 0.90f, 3.5f);

            Helix(rig.A, 0.0f,     len, side, normal, colour, 0.40f * strength, t);
            Helix(rig.B, Mathf.PI, len, side, normal, bright, 0.30f * strength, t);

            for (var m = 0; m < rig.Motes.Length; m++)
            {
                // Mote speeds run from 0.28 to 0.56 loops per second, each mote starting 0.37
                // further along; widths cycle 0.07, 0.09, 0.11.
                var speed = 0.28f + 0.07f * m;
                var at = Mathf.Repeat(t * speed + m * 0.37f, 1.0f);
                Mote(rig.Motes[m], at, bright, 0.75f * strength, 0.070f + 0.020f * (m % 3));
            }
        }

        private static Color Fade(Color c, float a) { return new Color(c.r, c.g, c.b, Mathf.Clamp01(a)); }

        /// <summary>
        /// Sets the points and a width taper, then fills eight alpha keys. fade is 0.25 at u = 0
        /// and already 1 at u = 1/7, so only the ends dim. A sine travelling along the line keeps
        /// the rest between 10% and 100% of alpha.
        /// </summary>
        private static void Flow(LineRenderer l, Vector3[] pts, float w0, float w1, Color c, float alpha, float time, float speed, float waves)
        {
            var n = pts.Length;
            l.positionCount = n;
            l.SetPositions(pts);
            l.startWidth = w0;
            l.endWidth = w1;

            for (var k = 0; k < 8; k++)
            {
                var u = k / 7.0f;
                var fade = Mathf.Min(1.0f, Mathf.Min(u, 1.0f - u) * 6.0f + 0.25f);
                var flow = 0.55f + 0.45f * Mathf.Sin((u * waves - time * speed) * Mathf.PI * 2.0f);
                alphaKeys[k] = new GradientAlphaKey(Mathf.Clamp01(alpha * flow * fade), u);
            }
            colourKeys[0] = new GradientColorKey(c, 0.0f);
            colourKeys[1] = new GradientColorKey(c, 1.0f);

            var g = l.colorGradient;
            g.SetKeys(colourKeys, alphaKeys);
            l.colorGradient = g;
            l.enabled = true;
        }

        /// <summary>
        /// Turns scale with length, clamped to 1.2..6: a 10 m thread gets 2.2 turns, and a 3 m
        /// thread is raised to 1.2. The radius is about 0.14 mid-thread and 0.01 at the ends. Reads
        /// axis from Draw and writes buf.
        /// </summary>
        private static void Helix(LineRenderer l, float phase, float len, Vector3 u, Vector3 v, Color c, float alpha, float time)
        {
            var turns = Mathf.Clamp(len * 0.22f, 1.2f, 6.0f);

            for (var j = 0; j < Joints; j++)
            {
                var along = j / (Joints - 1.0f);
                var q = phase + along * turns * Mathf.PI * 2.0f - time * 1.4f;
                var star = (0.14f + 0.03f * Mathf.Sin(time * 1.1f + along * 6.0f)) * Mathf.Sin(along * Mathf.PI) + 0.010f;
                buf[j] = axis[j] + (u * Mathf.Cos(q) + v * Mathf.Sin(q)) * star;
            }

            Flow(l, buf, 0.030f, 0.020f, c, alpha, time + phase, 0.70f, 2.6f);
        }

        /// <summary>
        /// A segment from 0.05 before to 0.05 after the mote's position. Its tail is transparent,
        /// and its head's alpha follows sin(π·at), so motes fade out at both ends of the thread.
        /// </summary>
        private static void Mote(LineRenderer l, float at, Color c, float alpha, float width)
        {
            var t0 = Mathf.Clamp01(at - 0.05f);
            var t1 = Mathf.Clamp01(at + 0.05f);

            l.positionCount = 2;
            l.SetPosition(0, Sample(t0));
            l.SetPosition(1, Sample(t1));
            var env = Mathf.Sin(at * Mathf.PI) * alpha;
            l.startWidth = width * 0.4f;
            l.endWidth = width;
            l.startColor = Fade(c, 0.0f);
            l.endColor = Fade(c, env);
            l.enabled = true;
        }

        /// <summary>
        /// Maps 0..1 onto the 28 joints. The index is capped at 26, so t = 1 gives exactly
        /// axis[27], and t = 0.5 lands halfway between joints 13 and 14.
        /// </summary>
        private static Vector3 Sample(float t)
        {
            var f = t * (Joints - 1);
            var j = Mathf.Min(Joints - 2, Mathf.FloorToInt(f));
            return Vector3.Lerp(axis[j], axis[j + 1], f - j);
        }

        /// <summary>
        /// Hides, but doesn't destroy, each rig whose expiry has passed; a later Draw with the same
        /// key shows it again.
        /// </summary>
        public static void Tick()
        {
            foreach (var r in rigs.Values)
                if (r.Root != null && r.Root.activeSelf && Time.time > r.Until) r.Root.SetActive(false);
        }
    }
}
