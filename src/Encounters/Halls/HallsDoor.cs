/*
 * Builds a door's visuals a moment after it appears. Update calls Build up to three times, two
 * seconds apart. Build either takes a preset Aperture or measures the opening by raycasting to the
 * side walls and ceiling, and on the last try it falls back to 2.6 by 3. Make replaces the child
 * visual with a dark slab, rising dust and two jamb lights, resizes the door's own BoxCollider,
 * and adds or reuses a plug collider. SetOpen stores the open state and Paint applies it, so
 * SetOpen can be called before any visual exists. FaceCamera turns a mark toward the camera about
 * the vertical axis and bobs it.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>A halls opening drawn in place - a dark slab with drifting dust and two jamb lights.</summary>
    public class HallsDoor : MonoBehaviour
    {
        public Color Tint = new Color(0.45f, 0.7f, 1f);
        public bool Fill = true;                      // false: no slab and no plug
        public enum Look { Plain, WayOn, WayBack }    // passage kinds
        /// <summary>
        /// Only WayOn follows SetOpen; WayBack gets its own fill, crossed beams and dimmer jambs in
        /// Make, and Plain keeps the shared fill and Tint.
        /// </summary>
        public Look Kind = Look.Plain;
        static readonly Color OnOpen = new Color(0.32f, 0.20f, 0.06f, 1);
        static readonly Color OnShut = new Color(0.12f, 0.02f, 0.02f, 1);
        static readonly Color Back = new Color(0.05f, 0.07f, 0.10f, 1);
        /// <summary>
        /// Layers the wall and ceiling rays can hit; the quest mark's ceiling ray uses the same
        /// layer names.
        /// </summary>
        static readonly int Mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        /// <summary>
        /// Starts open, so a way-on door built without any SetOpen call shows the open colours.
        /// </summary>
        bool open = true;
        /// <summary>
        /// Empty until Make runs, so a Paint before the first build recolours no lights.
        /// </summary>
        Light[] jambs = new Light[0];

        public void SetOpen(bool isOpen) { open = isOpen; Paint(); }

        void Paint()
        {
            if (Kind != Look.WayOn) return;
            // Open uses the warm material and shut the dark one. fillR is null while there is no
            // slab, for example when Fill is false.
            if (fillR != null) fillR.sharedMaterial = HallsProp.Mat(open ? "PT halls way on" : "PT halls way on shut",
                open ? OnOpen : OnShut);
            foreach (Light j in jambs)
                if (j != null) { j.color = open ? new Color(1f, 0.75f, 0.35f) : new Color(0.6f, 0.12f, 0.08f);
                    j.intensity = open ? 1.1f : 0.6f; }
        }

        MeshRenderer fillR;
        /// <summary>
        /// Defaults kept until Build succeeds, and also used as the fallback after the last failed
        /// try.
        /// </summary>
        internal float Width = 2.6f, Height = 3f;
        /// <summary>
        /// Time of the next build attempt; Start sets the first one 0.8 s after the door starts.
        /// </summary>
        float at;
        int tries;
        GameObject made;
        static Material fillMat;   // shared by every fill
        internal bool Measured;    // both side walls and the ceiling were found

        void Start() { at = Time.time + 0.8f; }

        /// <summary>
        /// tries is counted before Build runs, so on the third call tries is 3 and Build's retry
        /// guard no longer returns. Any later Build that reaches Make rebuilds the visual again.
        /// </summary>
        void Update() { if (Time.time >= at && tries < 3) { tries++; at = Time.time + 2f; Build(); } }

        void Build()
        {
            // A preset Aperture skips measuring: with x above 0.5 and y above 1.5 it is taken as
            // the opening, counted as measured, and centred on the door.
            if (Aperture.x > 0.5f && Aperture.y > 1.5f)
            {
                Measured = true;
                Width = Aperture.x;
                Height = Aperture.y;
                Make(0f);
                return;
            }
            // Side rays start 1.2 above the origin and reach 3 each way along the door's right
            // axis. The up ray starts at 0.3 and adds that back, so Height is measured from the
            // origin.
            Vector3 l = transform.position + Vector3.up * 1.2f;
            Vector3 r = transform.right;
            float lw = Physics.Raycast(l, -r, out RaycastHit lh, 3f, Mask, QueryTriggerInteraction.Ignore) ? lh.distance : -1f;
            float rw = Physics.Raycast(l, r, out RaycastHit rh, 3f, Mask, QueryTriggerInteraction.Ignore) ? rh.distance : -1f;
            float hh = Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.up, out RaycastHit tp, 6f,
                Mask, QueryTriggerInteraction.Ignore) ? tp.distance + 0.3f : -1f;
            // Each wall must be more than 0.3 away and the ceiling more than 1.8 up; a ray that
            // hits nothing gives -1 and fails the check.
            bool measured = lw > 0.3f && rw > 0.3f && hh > 1.8f;
            if (!measured && tries < 3) return;   // not measured yet - try again
            Measured = measured;
            Width = measured ? lw + rw : 2.6f;
            Height = measured ? hh : 3f;
            // The shift centres the visual between the walls. For example, lw 1.0 and rw 1.6 give
            // Width 2.6 and a shift of 0.3 toward the right wall, the midpoint of -1.0 and +1.6.
            Make(measured ? (rw - lw) / 2f : 0f);
        }

        void Make(float shift)
        {
            // The previous visual is destroyed first, so repeated builds never stack copies; the
            // plug is a separate child and is reused instead.
            if (made != null) Destroy(made);
            made = new GameObject("PT_HallsDoorVisual");
            made.transform.SetParent(transform, false);
            // centred between the measured walls
            made.transform.localPosition = new Vector3(shift, 0f, 0f);

            if (Fill)
            {
                // a dark slab covering the opening
                GameObject slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The slab has no collider of its own; blocking is left to the plug.
                Destroy(slab.GetComponent<Collider>());
                slab.name = "fill";
                slab.transform.SetParent(made.transform, false);
                slab.transform.localPosition = new Vector3(0f, Height / 2f, 0f);
                // The slab is 0.06 wider and 0.04 taller than the opening, and only 0.06 deep.
                slab.transform.localScale = new Vector3(Width + 0.06f, Height + 0.04f, 0.06f);
                MeshRenderer fr = slab.GetComponent<MeshRenderer>();
                if (fillMat == null) fillMat = HallsProp.Mat("PT halls door fill", new Color(0.004f, 0.006f, 0.012f));
                fr.sharedMaterial = fillMat;
                fr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                fillR = fr;
                // WayBack swaps the material after fillMat was assigned; fillR still points at
                // this renderer.
                if (Kind == Look.WayBack)
                {
                    // way-back doors: their own fill, crossed by two beams
                    fr.sharedMaterial = HallsProp.Mat("PT halls way back", Back);
                    // Two beams cross at +24 and -24 degrees, at 22% of the height and 0.1 in
                    // front of the slab.
                    foreach (float a in new[] { 24f, -24f })
                    {
                        GameObject beam = HallsProp.Block(made.transform, new Vector3(Width * 1.05f, 0.16f, 0.12f),
                            new Color(0.22f, 0.16f, 0.1f));
                        beam.transform.localPosition = new Vector3(0f, Height * 0.22f, -0.1f);
                        beam.transform.localRotation = Quaternion.Euler(0f, 0f, a);
                        beam.name = "beam";
                    }
                }
            }

            // the drift: particles rising slowly inside the opening
            GameObject dust = new GameObject("drift");
            dust.transform.SetParent(made.transform, false);
            // With a slab, the dust is set 0.12 toward -z, just in front of its face.
            dust.transform.localPosition = new Vector3(0f, Height * 0.5f, Fill ? -0.12f : 0f);
            ParticleSystem ps = dust.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            main.startLifetime = 3.5f;
            main.startSpeed = 0f;
            main.startSize = 0.09f;
            main.maxParticles = 60;
            main.startColor = new Color(Tint.r, Tint.g, Tint.b, 0.55f);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            var emission = ps.emission;
            emission.rateOverTime = 9f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The emitter box stays 0.2 inside each edge but is never narrower than 0.5.
            shape.scale = new Vector3(Mathf.Max(0.5f, Width - 0.4f), Height - 0.4f, 0.05f);
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            // Particles spawn still, then rise at 0.08 to 0.18 per second with a slight sideways
            // wobble. Over a 3.5 s life they climb about 0.3 to 0.6.
            vel.x = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f); vel.y = new ParticleSystem.MinMaxCurve(0.08f, 0.18f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Alpha fades in over the first 30% of a particle's life and out by its end, on top of
            // the 0.55 start alpha.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            ParticleSystemRenderer psr = dust.GetComponent<ParticleSystemRenderer>();
            if (psr != null) { psr.sharedMaterial = HallsProp.Mat("PT halls door drift", Color.white); psr.renderMode = ParticleSystemRenderMode.Billboard; }

            // two jamb lights, recoloured by SetOpen on way-on doors
            List<Light> jl = new List<Light>();
            foreach (float side in new[] { -1f, 1f })
            {
                GameObject lg = new GameObject("jamb");
                lg.transform.SetParent(made.transform, false);
                // Each light sits 0.15 inside its jamb at 62% of the height, 0.35 toward -z.
                lg.transform.localPosition = new Vector3(side * (Width / 2f - 0.15f), Height * 0.62f, -0.35f);
                Light l = lg.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = Tint;
                l.range = 2.6f;
                l.intensity = Kind == Look.WayBack ? 0.45f : 0.9f;
                l.shadows = LightShadows.None;
                jl.Add(l);
            }
            jambs = jl.ToArray();
            // Paint runs after the jambs exist, so a way-on door's open or shut colours replace
            // the Tint set above.
            Paint();

            // fit the door's own collider to the opening
            BoxCollider col2 = GetComponent<BoxCollider>();
            if (col2 != null)
            {
                // Only width and height follow the opening; the collider keeps its existing depth.
                col2.size = new Vector3(Width, Height, col2.size.z);
                col2.center = new Vector3(shift, Height / 2f, 0f);
            }
            Plug(shift);
        }

        // A solid collider over the opening's footprint, wider than the opening by the margin on each side.
        internal const float PlugMargin = 0.7f, PlugDepth = 1f;
        /// <summary>
        /// World bounds of the plug's collider, or null when no plug exists, as with Fill false.
        /// </summary>
        internal Bounds? PlugBounds { get {
            Transform t = transform.Find("PT_HallsDoorPlug"); BoxCollider c = t == null ? null : t.GetComponent<BoxCollider>();
            return c == null ? default(Bounds?) : c.bounds; } }

        void Plug(float shift)
        {
            if (!Fill) return;
            // The plug is found by name and reused, so a rebuild resizes it instead of adding
            // another.
            Transform old = transform.Find("PT_HallsDoorPlug");
            GameObject p;
            if (old != null) p = old.gameObject;
            else
            {
                p = new GameObject("PT_HallsDoorPlug");
                p.transform.SetParent(transform, false);
                p.layer = gameObject.layer;
                p.AddComponent<BoxCollider>();
            }
            BoxCollider c = p.GetComponent<BoxCollider>();
            // With the default 2.6 by 3 opening the plug is 4.0 wide, 3.7 tall and 1 deep, with
            // its base at the door's origin.
            c.size = new Vector3(Width + PlugMargin * 2, Height + PlugMargin, PlugDepth);
            c.center = new Vector3(shift, (Height + PlugMargin) / 2f, 0f);
        }

        /// <summary>
        /// True once Make has run.
        /// </summary>
        internal bool Built { get { return made != null; } }
        /// <summary>
        /// Set before the first build to skip the raycasts; only Build reads it.
        /// </summary>
        public Vector3 Aperture;   // measured opening: x = width, y = height
    }

    /// <summary>Turns to face the camera and bobs gently in place.</summary>
    public class FaceCamera : MonoBehaviour
    {
        float y0;
        /// <summary>
        /// The bob is centred on the local height captured at Start, so a position set right after
        /// adding the component is the one kept.
        /// </summary>
        void Start() { y0 = transform.localPosition.y; }
        void LateUpdate()
        {
            Camera cam = Camera.main;
            if (cam != null)
            {
                // Only the horizontal direction from the camera is used, so the mark never tilts.
                // Near-zero offsets are skipped so LookRotation never gets a zero direction.
                Vector3 d = transform.position - cam.transform.position; d.y = 0f;
                if (d.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(d);
            }
            // Bobs by ±0.08 with a period of about 3.14 s.
            transform.localPosition = new Vector3(transform.localPosition.x, y0 + Mathf.Sin(Time.time * 2f) * 0.08f, transform.localPosition.z);
        }
    }

}
