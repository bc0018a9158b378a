using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Circular marks fitted to a surface: finding a face the eye sees, placing a ring a small
    /// gap off it, and drawing the ring.
    /// </summary>
    internal static class SurfaceMarks
    {
        private const float Gap = 0.04f;

        static readonly RaycastHit[] sight = new RaycastHit[16];

        static Material lineMat;
        static Material shadeMat;

        static Material ghostMat;
        static bool ghostTried;

        /// <summary>A circle's worth of points.</summary>
        const int Points = 48;

        /// <summary>
        /// Finds a point on the collider that faces the eye: a ray from the eye, then one from beyond
        /// the guess, then one from outside the bounds toward the guess.
        ///
        /// strict also requires that nothing else on the mask lies between the eye and the point.
        /// </summary>
        internal static bool Find(Collider col, Vector3 guess, Vector3 eye, int mask, bool strict, out Vector3 pt, out Vector3 normal)
        {
            pt = guess;
            normal = Vector3.up;
            if (col == null || !col.enabled || !col.gameObject.activeInHierarchy) return false;
            var bounds = col.bounds;
            float span = bounds.extents.magnitude * 2f + 1f;

            var up = eye - guess;
            float near = up.magnitude;
            var up0 = near > 0.01f ? up / near : Vector3.up;
            // First try: straight from the eye; the range covers the distance plus the whole
            // collider.
            if (col.Raycast(new Ray(eye, -up0), out var hit, near + span) && Ok(col, hit, eye, mask, strict)) { pt = hit.point; normal = hit.normal; return true; }

            // Second try: from beyond the guess on the eye's side, in case the eye ray hit the
            // back or missed.
            var far = guess + up0 * span;
            if (col.Raycast(new Ray(far, -up0), out hit, span + 0.5f) && Ok(col, hit, eye, mask, strict)) { pt = hit.point; normal = hit.normal; return true; }

            var an = guess - bounds.center;
            // Halving the vertical part leans this last ray toward the sides rather than top or
            // bottom.
            an.y *= 0.5f;
            if (an.sqrMagnitude > 0.0001f)
            {
                an.Normalize();
                far = guess + an * span;
                if (col.Raycast(new Ray(far, -an), out hit, span + 0.5f) && Ok(col, hit, eye, mask, strict)) { pt = hit.point; normal = hit.normal; return true; }
            }
            return false;
        }

        /// <summary>One hit a mark may be fitted to, and that the ring would really be seen on - facing the eye, unobstructed between.</summary>
        static bool Ok(Collider col, RaycastHit on, Vector3 eye, int mask, bool strict)
        {
            var to = eye - on.point;
            float d = to.magnitude;
            // A point almost at the eye gives no usable direction.
            if (d < 0.05f) return false;
            // Strict needs the face turned about 75 degrees or less toward the eye; loose takes
            // nearly edge-on faces.
            if (Vector3.Dot(on.normal, to / d) < (strict ? 0.25f : 0.05f)) return false;
            if (!strict) return true;
            // Stops 0.08 short of the point so the surface itself is not counted; any other
            // collider in between rejects it.
            int n = Physics.RaycastNonAlloc(eye, -to / d, sight, d - 0.08f, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (sight[i].collider != null && sight[i].collider != col) return false;
            return true;
        }

        /// <summary>
        /// Places the ring at pt, facing halfway between the normal and the eye, raised off the surface by the gap
        /// and by the sag its tilt against the normal would sink into it.
        /// </summary>
        internal static void Place(Transform t, Vector3 pt, Vector3 normal, float r, Vector3 eye)
        {
            Vector3 from = (eye - pt).normalized;
            var n = (normal + from).normalized;
            // Normal and view exactly opposed cancel out, so the view direction is used instead.
            if (n.sqrMagnitude < 0.0001f) n = from;
            float cos = Mathf.Clamp01(Vector3.Dot(n, normal));
            // A ring of radius r tilted by angle θ from the surface sinks up to r·sinθ into it;
            // the lift adds that to the gap. Tilt 30° with r 1 lifts 0.54.
            float sag = Gap + r * Mathf.Sqrt(1f - cos * cos);
            t.SetPositionAndRotation(pt + normal * sag, Quaternion.LookRotation(-n));
        }

        static Material Line(ref Material m, string name, int queue)
        {
            if (m != null) return m;
            var sh = GameShaders.Find("Sprites/Default", "Particles/Standard Unlit", "Unlit/Color");
            m = new Material(sh)
            {
                name = name,
                renderQueue = queue
            };
            return m;
        }

        /// <summary>A see-through variant of the line, drawn through whatever stands in front. Null where the shader cannot be found.</summary>
        static Material Ghost()
        {
            // The lookup is tried once; a missing shader stays null without searching every call.
            if (ghostMat != null || ghostTried) return ghostMat;
            ghostTried = true;
            var sh = GameShaders.Find("Hidden/Internal-Colored");
            if (sh == null) return null;
            ghostMat = new Material(sh)
            {
                name = "PT mark ghost",
                renderQueue = 3980
            };
            ghostMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            ghostMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            ghostMat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            ghostMat.SetInt("_ZWrite", 0);
            // Always passes depth, so the ghost shows through whatever is in front.
            ghostMat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            ghostMat.SetColor("_Color", Color.white);
            return ghostMat;
        }

        static LineRenderer Loop(Transform parent, string name, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            // Points are local, so the ring follows the transform set by Place.
            lr.useWorldSpace = false;
            lr.loop = true;
            lr.positionCount = Points;
            lr.numCornerVertices = 2;
            lr.numCapVertices = 0;
            lr.sharedMaterial = mat;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        /// <summary>One mark's flat ring: the bright line, its darker skirt behind it, and where the shader is there, a see-through copy.</summary>
        internal sealed class Ring
        {
            readonly LineRenderer shade, line, ghost;
            float lastR = -1f;

            internal Ring(Transform parent, string name)
            {
                ghost = Ghost() != null ? Loop(parent, name + "_ghost", Ghost()) : null;
                // Queues 3980, 3990, 4000 draw ghost, then skirt, then line on top.
                shade = Loop(parent, name + "_shade", Line(ref shadeMat, "PT mark shade", 3990));
                line = Loop(parent, name, Line(ref lineMat, "PT mark", 4000));
            }

            /// <summary>Recomputes the points only when the radius changed.</summary>
            internal void Set(float r, float width, Color c)
            {
                if (!Mathf.Approximately(r, lastR))
                {
                    lastR = r;
                    for (int i = 0; i < Points; i++)
                    {
                        float a = i * Mathf.PI * 2f / Points;
                        var q = new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0f);
                        line.SetPosition(i, q);
                        shade.SetPosition(i, q);
                        ghost?.SetPosition(i, q);
                    }
                }
                line.widthMultiplier = width;
                line.endColor = line.startColor = c;
                shade.widthMultiplier = width * 2.2f;
                // The skirt is a dark, wider band whose opacity follows the line's alpha.
                shade.endColor = shade.startColor = new Color(0.05f, 0.04f, 0.03f, 0.32f * c.a);
                if (ghost != null)
                {
                    ghost.widthMultiplier = width * 0.8f;
                    ghost.endColor = ghost.startColor = new Color(c.r, c.g, c.b, 0.28f * c.a);
                }
            }
        }
    }
}
