using System;
using System.IO;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree
{
    /// <summary>The ship's anchor drawn on the hull: hanging at a cathead point found from the hull's colliders, lowered on a rope
    /// towards the sea floor while the ship is anchored, and hidden on ships that neither hold nor carry an anchor.</summary>
    public static class AnchorVisual
    {
        /// <summary>
        /// Cached across ships and scenes: the borrowed iron material and the rope material built
        /// once from a sprite shader.
        /// </summary>
        private static Material metal, rope;
        /// <summary>The anchor model read from the embedded resource, and its iron material (PT_AnchorIron).
        /// Until the model can be read the anchor root stays empty.</summary>
        private static Mesh mesh;
        private static Material iron;

        /// <summary>The material the game's own iron pieces use, borrowed from ZNetScene prefabs; null before they exist (main menu).</summary>
        private static Material Metal()
        {
            // A null result is not cached, so the search runs again on the next call once
            // ZNetScene has its prefabs.
            if (metal != null) return metal;
            // Tried in order; the first material on any of them whose name starts with "iron"
            // wins.
            string[] sources = { "Iron", "IronNails", "Chain" };
            foreach (var src in sources)
            {
                var prefab = ZNetScene.instance?.GetPrefab(src);
                if (prefab == null) continue;
                foreach (var r in prefab.GetComponentsInChildren<MeshRenderer>(true))
                    foreach (var m in r.sharedMaterials)
                        if (m != null && m.name.StartsWith("iron", StringComparison.OrdinalIgnoreCase))
                        { metal = m; return metal; }
            }
            return metal;
        }

        private static Material Rope()
        {
            if (rope == null)
            {
                // Rope stays null if the shader is not found, and the line then draws with no
                // material.
                Shader sh = GameShaders.Find("Sprites/Default");
                if (sh != null) rope = new Material(sh);
            }
            return rope;
        }

        /// <summary>The model from the embedded resource (model/anchor): vertex and triangle counts, then positions, normals and uvs, then indices.</summary>
        private static Mesh Model()
        {
            if (mesh != null) return mesh;
            using (Stream s = typeof(AnchorVisual).Assembly.GetManifestResourceStream("PassiveTree.model.anchor"))
            {
                // Nothing is cached on failure, so each later call opens the resource again.
                if (s == null) return null;          // missing resource: read as absent
                using (var r = new BinaryReader(s))
                {
                    // a count or index outside its mesh is a corrupt file, not an anchor
                    int nv = r.ReadInt32(), nt = r.ReadInt32();
                    // Caps reject a garbage header before any array is allocated; each vertex is 8
                    // floats (32 bytes), so 20000 vertices is 640000 bytes.
                    if (nv <= 0 || nv > 20000 || nt <= 0 || nt > 60000) return null;
                    var v = new Vector3[nv];
                    var n = new Vector3[nv];
                    var uv = new Vector2[nv];
                    var t = new int[nt];
                    for (int i = 0; i < nv; i++)
                    {
                        v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        n[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    }
                    for (int i = 0; i < nt; i++)
                    {
                        t[i] = r.ReadInt32();
                        // Without this check Unity would refuse the triangles on the mesh; here a
                        // bad index means no mesh at all.
                        if (t[i] < 0 || t[i] >= nv) return null;
                    }
                    mesh = new Mesh { name = "PT_Anchor", vertices = v, normals = n, uv = uv, triangles = t };
                    mesh.RecalculateBounds();
                    // Kept across scene loads because the same mesh is shared by every ship's
                    // anchor.
                    UnityEngine.Object.DontDestroyOnLoad(mesh);
                }
            }
            return mesh;
        }

        private static Material Iron()
        {
            if (iron != null) return iron;
            // A copy of the game's iron material with the anchor's own texture: white tint, no normal map.
            Material basis = Metal();
            // Before the game's prefabs exist there is no iron to copy, and the anchor falls back
            // to the renderer's default material.
            if (basis == null) return null;
            iron = new Material(basis) { name = "PT_AnchorIron" };
            using (Stream s = typeof(AnchorVisual).Assembly.GetManifestResourceStream("PassiveTree.model.anchor-iron.png"))
                if (s != null)
                {
                    // A single Read is trusted to fill the buffer.
                    byte[] bytes = new byte[s.Length]; s.Read(bytes, 0, bytes.Length);
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if (UiKit.LoadPng(tex, bytes))
                    {
                        tex.wrapMode = TextureWrapMode.Repeat;
                        tex.filterMode = FilterMode.Bilinear;
                        UnityEngine.Object.DontDestroyOnLoad(tex);
                        iron.mainTexture = tex;
                        iron.mainTextureScale = Vector2.one;
                        iron.mainTextureOffset = Vector2.zero;
                    }
                }
            // These overrides apply whether or not the texture loaded; with no normal map, the
            // bump keyword is turned off too so the shader does not sample a missing map.
            if (iron.HasProperty("_Color")) iron.SetColor("_Color", Color.white);
            if (iron.HasProperty("_BumpMap")) iron.SetTexture("_BumpMap", null);
            if (iron.HasProperty("_Metallic")) iron.SetFloat("_Metallic", 0.45f);
            if (iron.HasProperty("_Glossiness")) iron.SetFloat("_Glossiness", 0.3f);
            iron.DisableKeyword("_NORMALMAP");
            UnityEngine.Object.DontDestroyOnLoad(iron);
            return iron;
        }

        /// <summary>The anchor root the Hanger places, holding the model.</summary>
        private static Transform Build(Transform parent)
        {
            var root = new GameObject("PT_Anchor").transform;
            root.SetParent(parent, false);
            Mesh m = Model();
            // Callers keep and position the root either way, so an absent model only leaves the
            // anchor invisible.
            if (m == null) return root;            // model not available: an empty root

            var go = new GameObject("PT_AnchorModel");
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var mr = go.AddComponent<MeshRenderer>();
            Material iron = Iron();
            if (iron != null) mr.sharedMaterial = iron;
            mr.shadowCastingMode = ShadowCastingMode.On;
            return root;
        }

        [HarmonyPatch(typeof(Ship), "Awake")]
        private static class Ship_Awake
        {
            private static void Postfix(Ship __instance)
            {
                // Guarded so a second Awake on the same ship does not stack two anchors.
                if (__instance.GetComponent<Hanger>() == null) __instance.gameObject.AddComponent<Hanger>();
            }
        }

        /// <summary>Lives on every ship; shows the anchor only while the ship is anchored or carries an anchor.</summary>
        private class Hanger : MonoBehaviour
        {
            private Ship ship;
            private Transform anchor;
            private LineRenderer line;
            private float depth, speed, nextCheck;
            private bool shown;
            private bool wasUnder;
            /// <summary>
            /// Null until the first Cathead call; the search casts many rays, so it runs once per
            /// ship.
            /// </summary>
            private Vector3? catLocal;

            private void Awake() => ship = GetComponent<Ship>();

            /// <summary>Hull-local cathead point, found once and returned in world space.</summary>
            private Vector3 Cathead()
            {
                if (catLocal == null) catLocal = FindCathead();
                return transform.TransformPoint(catLocal.Value);
            }

            /// <summary>The hull's extent in ship space from the active, non-trigger mesh and box colliders other than the float collider; a default box when none is usable.</summary>
            private Bounds HullBounds(Collider[] cols, Collider fc)
            {
                bool any = false;
                Bounds hull = default;
                foreach (var c in cols)
                {
                    // The float collider and triggers are skipped because they do not trace the
                    // visible hull.
                    if (c == null || c.isTrigger || c == fc || !c.enabled) continue;
                    Bounds lb;
                    if (c is MeshCollider mc && mc.sharedMesh != null) lb = mc.sharedMesh.bounds;
                    else if (c is BoxCollider bc) lb = new Bounds(bc.center, bc.size);
                    else continue;
                    for (int i = 0; i < 8; i++)
                    {
                        // Bit 0, 1 and 2 of i pick the minus or plus side on x, y and z, giving
                        // all 8 corners.
                        var corner = lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                        // Carried from collider space to world to ship space, so child colliders
                        // with their own transforms line up.
                        var p = transform.InverseTransformPoint(c.transform.TransformPoint(corner));
                        if (!any) { hull = new Bounds(p, Vector3.zero); any = true; }
                        else hull.Encapsulate(p);
                    }
                }
                // Fallback box centred one unit up, 2 wide, 1.5 tall and 8 long.
                if (!any) return new Bounds(Vector3.up, new Vector3(2f, 1.5f, 8f));
                return hull;
            }

            private Vector3 FindCathead()
            {
                BoxCollider floatCol = ship.m_floatCollider;
                Collider[] cols = GetComponentsInChildren<Collider>();
                Bounds hull = HullBounds(cols, floatCol);
                // Despite its name, y is a position along the hull's length (ship-local z);
                // anchor.z of 0.5 puts it at the front end, 0 at the centre.
                float y = hull.center.z + hull.extents.z * Tunables.Of("anchor.z") * 2f;   // a fraction of the hull's length (anchor.z)

                Vector3? best = null;
                float bx = 0f;
                // Cast sideways into the hull at rising heights, colliders only, and keep the highest point of the outline.
                for (float u = hull.min.y; u <= hull.max.y + 0.5f; u += 0.08f)
                {
                    // Starts 4 units outside the widest side, well inside the 12-unit cast reach.
                    var origin = transform.TransformPoint(new Vector3(hull.max.x + 4f, u, y));
                    var ray = new Ray(origin, -transform.right);
                    float d = float.MaxValue;
                    Vector3 wp = Vector3.zero;
                    foreach (var c in cols)
                    {
                        if (c == null || c.isTrigger || c == floatCol || !c.enabled) continue;
                        // Each collider is cast on its own, so only the listed hull colliders
                        // count, not the rest of the world.
                        if (c.Raycast(ray, out RaycastHit hit, 12f) && hit.distance < d) { d = hit.distance; wp = hit.point; }
                    }
                    if (d == float.MaxValue)
                    {
                        if (best != null) break;   // past the top of the hull
                        continue;      // below the hull's outline here
                    }
                    var p = transform.InverseTransformPoint(wp);
                    // A jump of more than half a unit sideways between steps stops the climb,
                    // keeping the last point on the hull's own outline.
                    if (best != null && Mathf.Abs(p.x - bx) > 0.5f) break; // a detail off a taller part, not the hull
                    best = p; bx = p.x;
                }
                // a little out from the side, raised by anchor.y.
                return (best ?? new Vector3(hull.max.x, hull.max.y, y)) + new Vector3(0.1f, Tunables.Of("anchor.y"), 0f);
            }

            private void LateUpdate()
            {
                if (ship == null || ship.m_nview == null || !ship.m_nview.IsValid()) return;
                bool held = TradeMechanics.Anchored(ship);
                // The anchor check runs at most once a second; the anchored state is read every
                // frame because it drives the drop.
                if (Time.time >= nextCheck) { nextCheck = Time.time + 1f; shown = held || CraftShip.HasAnchor(ship); }
                if (!shown)
                {
                    // line is only ever created together with anchor, so it is non-null here.
                    if (anchor != null) { anchor.gameObject.SetActive(false); line.enabled = false; }
                    return;
                }
                if (anchor == null)
                {
                    anchor = Build(transform);
                    var go = new GameObject("PT_AnchorRope");
                    go.transform.SetParent(transform, false);
                    line = go.AddComponent<LineRenderer>();
                    line.sharedMaterial = Rope();
                    line.positionCount = 2;
                    line.useWorldSpace = true;
                    line.startWidth = line.endWidth = 0.045f;
                    line.startColor = line.endColor = new Color(0.32f, 0.23f, 0.13f);
                    line.shadowCastingMode = ShadowCastingMode.Off;
                }
                anchor.gameObject.SetActive(true);
                line.enabled = true;
                // Recomputed every frame from the cached local point, so it follows the ship's
                // motion and tilt.
                var rail = Cathead();
                // the deepest the rope runs: just above the ground, but no deeper than anchor.depth below the sea surface.
                float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                // The floor is the ground plus 1.25, raised to no lower than sea minus
                // anchor.depth; with sea 30, ground 5 and depth 10, the rope stops at 20.
                float ground = Mathf.Max((ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(rail) : sea - 10f) + 1.25f, sea - Tunables.Of("anchor.depth"));
                // Depth never drops below 0.15, so a stowed anchor hangs just under the cathead.
                float normal = held ? Mathf.Max(0.15f, rail.y - ground) : 0.15f;

                // drops with growing speed, is hauled back up at a steady pace.
                float dt = Time.deltaTime;
                // The fall speeds up by 9 per second up to 7 per second and never overshoots the
                // target; the speed resets to 1.6 when hauling.
                if (normal > depth) { speed = Mathf.Min(speed + 9f * dt, 7f); depth = Mathf.Min(normal, depth + speed * dt); }
                else { speed = 1.6f; depth = Mathf.Max(normal, depth - speed * dt); }
                bool sliding = Mathf.Abs(normal - depth) > 0.01f;

                var at = rail + Vector3.down * depth;
                anchor.position = at;
                // a swing while it moves, a slight sway once it rests; always heading along the ship.
                float swing = sliding ? Mathf.Sin(Time.time * 3.1f) * 5f : Mathf.Sin(Time.time * 0.9f) * 1f;
                var fwd = Vector3.ProjectOnPlane(transform.right, Vector3.up);
                // When the ship's right axis is near vertical the projection is almost zero, and
                // LookRotation would have no direction.
                if (fwd.sqrMagnitude < 0.01f) fwd = transform.right;
                anchor.rotation = Quaternion.LookRotation(fwd.normalized, Vector3.up) * Quaternion.Euler(0, 0, swing);
                line.SetPosition(0, rail);
                line.SetPosition(1, at);

                // a splash as it meets the water and another as it comes back out.
                bool under = at.y - 0.6f < sea;
                // No splash while the anchor is near stowed, so a ship rocking at the waterline
                // with a stowed anchor does not splash.
                if (under != wasUnder && depth > 0.5f) Splash(new Vector3(at.x, sea, at.z));
                wasUnder = under;
            }

            private static void Splash(Vector3 at)
            {
                string[] sources = { "fx_float_hitwater", "fx_land_water" };
                foreach (var src in sources)
                {
                    var prefab = ZNetScene.instance?.GetPrefab(src);
                    // Networked prefabs are skipped, so the splash stays local and is never
                    // spawned for others.
                    if (prefab == null || prefab.GetComponent<ZNetView>() != null) continue;
                    UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                    return;
                }
            }
        }
    }
}
