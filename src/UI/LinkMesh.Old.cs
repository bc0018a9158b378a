/*
 * Builds one UI mesh of ribbon strips from the LinkView entries whenever Unity repopulates the
 * graphic. OnPopulateMesh picks each link's width, tint and atlas column from its flags. It can
 * split the path with PortalZone.Outside, then hands each path or piece to Ribbon, which pushes
 * the points out along mitred normals into quads. With Glow set, the same class draws only taken,
 * undimmed links in the glow colour.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// A MaskableGraphic that draws every link in one mesh.
    /// </summary>
    public class LinkMesh : MaskableGraphic
    {
        public float Width = 3.6f;

        public List<LinkView> Links;

        /// <summary>
        /// Ribbon clears and refills nor with one scaled normal per point, so its contents hold
        /// only during a single Ribbon call.
        /// </summary>
        private static readonly List<Vector2> nor = new List<Vector2>();
        private static readonly List<Vector2[]> parts = new List<Vector2[]>();

        public bool CutByZones = true;

        public bool Glow;

        public override Texture mainTexture => Glow ? UiKit.LinkGlow : UiKit.LinkBodyAtlas;

        private void Ribbon(VertexHelper vh, Vector2[] p, float offset, float width, Color c, float atlasU = 0.5f)
        {
            int n = p.Length;
            if (n < 2 || width <= 0f) return;
            nor.Clear();
            float half;
            for (int i = 0; i < n; i++)
            {
                Vector2 a = i > 0 ? (p[i] - p[i - 1]).normalized : (p[1] - p[0]).normalized;
                Vector2 b = i < n - 1 ? (p[i + 1] - p[i]).normalized : a;
                Vector2 m = a + b;
                // Opposite incoming and outgoing directions sum to nearly zero, so the incoming
                // direction is used in place of that sum.
                if (m.sqrMagnitude < 1e-6f) m = a;
                m.Normalize();
                Vector2 normal = new Vector2(-m.y, m.x);
                // Dividing by this cosine lengthens the normal at bends so the strip keeps its
                // width, and the 0.4 floor caps the growth at 2.5 times. For example, a
                // right-angle bend gives a cosine of about 0.707, so the normal grows by about
                // 1.41.
                float miter = Mathf.Max(0.4f, Vector2.Dot(normal, new Vector2(-a.y, a.x)));
                nor.Add(normal / miter);
            }
            half = width * 0.5f;
            for (int i = 0; i + 1 < n; i++)
            {
                Vector2 na = nor[i], nb = nor[i + 1];
                int v = vh.currentVertCount;
                vh.AddVert(p[i] + na * (offset - half), c, new Vector2(atlasU, 0f));
                vh.AddVert(p[i] + na * (offset + half), c, new Vector2(atlasU, 1f));
                vh.AddVert(p[i + 1] + nb * (offset + half), c, new Vector2(atlasU, 1f));
                vh.AddVert(p[i + 1] + nb * (offset - half), c, new Vector2(atlasU, 0f));
                vh.AddTriangle(v, v + 1, v + 2);
                vh.AddTriangle(v, v + 2, v + 3);
            }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (Links == null) return;
            bool mask = CutByZones && PortalZone.Cutting;
            for (int e = 0; e < Links.Count; e++)
            {
                LinkView l = Links[e];
                var p = l.Path;
                if (p == null || p.Length < 2) continue;
                if (Glow)
                {
                    if (l.Dim || !l.Taken) continue;
                    if (!mask) { Ribbon(vh, p, 0, Width, TreeStyle.LinkGlowTaken); continue; }
                    PortalZone.Outside(p, parts);
                    for (int i = 0; i < parts.Count; ++i) Ribbon(vh, parts[i], 0, Width, TreeStyle.LinkGlowTaken);
                    continue;
                }
                bool solid = l.Taken || l.Phantom || l.Refund;
                // A solid link samples the centre of column 2 of three, at (2 + 0.5) / 3 ≈ 0.83.
                float u = ((solid ? 2f : l.Half ? 1f : 0f) + 0.5f) / 3f;
                float dim = l.Dim ? 0.78f : 1f;
                float w = solid ? Width : l.Half ? 1.65f : 1.2f;
                // Refund is checked first, then Debug, Drop and Phantom, so a link with both Debug
                // and Drop set is drawn in DebugTint.
                Color body = l.Refund ? TreeStyle.DiffDropRing : l.Debug ? TreeStyle.DebugTint : l.Drop ? TreeStyle.DiffDropRing : l.Phantom ? TreeStyle.DiffAddRing : Color.white;
                Color c = new Color(body.r * dim, body.g * dim, body.b * dim, 1f);
                if (!mask) { Ribbon(vh, p, 0, w, c, u); continue; }
                PortalZone.Outside(p, parts);
                for (int i = 0; i < parts.Count; ++i) Ribbon(vh, parts[i], 0, w, c, u);
            }
        }
    }

    public class LinkView
    {
        public Node A, B;
        public Vector2[] Path;
        public bool Taken;
        public bool Half;
        public bool Dim;
        public bool Debug;
        public bool Phantom;
        public bool Drop;
        public bool Refund;
    }
}
