/*
 * Turns skill links into a single UI mesh of ribbons. Each LinkView carries a point path and state
 * flags. When Unity rebuilds the graphic, LinkMesh walks its Links list and picks width, colour
 * and an atlas column from those flags. It can split each path around portal zones, then passes
 * each piece to Ribbon, which extrudes it into quads. An instance with Glow set draws only taken
 * links, using the glow texture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace PassiveTree.UI
{
    public class LinkMesh : MaskableGraphic
    {
        public List<LinkView> Links;
        public float Width = 3.6f;
        public bool Glow;
        public bool CutByZones = true;
        public bool Themed = true;
        /// <summary>
        /// Theme colours and the theme atlas apply only when this mesh opts in and a class theme is
        /// active.
        /// </summary>
        bool Theme => Themed && ClassTheme.Active;

        public override Texture mainTexture => Glow ? UiKit.LinkGlow : (Theme ? ClassTheme.LinkAtlas : UiKit.LinkBodyAtlas);

        /// <summary>
        /// Scratch lists reused on every rebuild to avoid allocating. They are static, so all
        /// LinkMesh instances share them.
        /// </summary>
        static readonly List<Vector2> nor = new List<Vector2>();
        static readonly List<Vector2[]> parts = new List<Vector2[]>();

        /// <summary>
        /// Extrudes a polyline into a strip of the given width, shifted sideways by offset. Each
        /// segment gets its own four vertices, with v running from 0 to 1 across the strip and u
        /// fixed at atlasU, so only one atlas column is sampled.
        /// </summary>
        void Ribbon(VertexHelper vh, Vector2[] p, float offset, float width, Color c, float atlasU = 0.5f)
        {
            int n = p.Length;
            if (n < 2 || width <= 0f) return;

            nor.Clear();
            for (int i = 0; i < n; i++)
            {
                Vector2 t1 = i > 0 ? (p[i] - p[i - 1]).normalized : (p[1] - p[0]).normalized;
                Vector2 t2 = i < n - 1 ? (p[i + 1] - p[i]).normalized : t1;
                Vector2 bis = t1 + t2;
                // At a hairpin the two tangents cancel out, so t1 is used instead of a zero
                // vector.
                if (bis.sqrMagnitude < 1e-6f) bis = t1;
                bis.Normalize();
                Vector2 nrm = new Vector2(-bis.y, bis.x);
                // miter join: keep constant width through the curve, cap the spike
                float cos = Mathf.Max(0.4f, Vector2.Dot(nrm, new Vector2(-t1.y, t1.x)));
                nor.Add(nrm / cos);
            }

            // centre on the spline
            float hw = width * 0.5f;
            for (int i = 0; i + 1 < n; i++)
            {
                Vector2 n1 = nor[i], n2 = nor[i + 1];
                int b = vh.currentVertCount;
                vh.AddVert(p[i] + n1 * (offset - hw), c, new Vector2(atlasU, 0));
                vh.AddVert(p[i] + n1 * (offset + hw), c, new Vector2(atlasU, 1));
                vh.AddVert(p[i + 1] + n2 * (offset + hw), c, new Vector2(atlasU, 1));
                vh.AddVert(p[i + 1] + n2 * (offset - hw), c, new Vector2(atlasU, 0));
                vh.AddTriangle(b, b + 1, b + 2);
                vh.AddTriangle(b, b + 2, b + 3);
            }
        }

        /// <summary>
        /// Rebuilds the whole mesh from Links. A null list leaves it empty, and paths with fewer
        /// than two points are skipped.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (Links == null) return;
            // When cutting, PortalZone.Outside fills parts with the pieces of the path to draw,
            // and each piece becomes its own ribbon.
            bool cut = CutByZones && PortalZone.Cutting;

            for (int li = 0; li < Links.Count; li++)
            {
                var lv = Links[li];
                var p = lv.Path;
                if (p == null || p.Length < 2) continue;

                if (Glow)
                {
                    // The glow pass draws only taken links that are not dimmed, in the glow colour
                    // at full Width.
                    if (lv.Dim || !lv.Taken) continue;
                    Color gowc = Theme ? ClassTheme.GlowTaken : TreeStyle.LinkGlowTaken;
                    if (!cut) { Ribbon(vh, p, 0f, Width, gowc); continue; }
                    PortalZone.Outside(p, parts);
                    for (int i = 0; i < parts.Count; i++) Ribbon(vh, parts[i], 0f, Width, gowc);
                    continue;
                }

                bool filled = lv.Taken || lv.Phantom || lv.Refund;
                // Uses atlas column 2 for filled links, 1 for half links and 0 otherwise, sampled
                // at the column centre. For example, a half link gives (1 + 0.5) / 3 = 0.5.
                float atlas = ((filled ? 2 : lv.Half ? 1 : 0) + 0.5f) / 3f;
                float f = lv.Dim ? 0.78f : 1f;
                float width = filled ? Width : lv.Half ? 1.65f : 1.2f;
                // Colours are checked in the order Refund, Debug, Drop, Phantom, so a link that is
                // both Drop and Phantom uses the drop ring colour. Dimming scales RGB by 0.78, and
                // alpha is always 1.
                Color equit = lv.Refund ? TreeStyle.DiffDropRing : lv.Debug ? TreeStyle.DebugTint
                    : lv.Drop ? TreeStyle.DiffDropRing : lv.Phantom ? TreeStyle.DiffAddRing : Color.white;
                Color c = new Color(equit.r * f, equit.g * f, equit.b * f, 1f);
                if (!cut) { Ribbon(vh, p, 0f, width, c, atlas); continue; }
                PortalZone.Outside(p, parts);
                for (int i = 0; i < parts.Count; i++) Ribbon(vh, parts[i], 0f, width, c, atlas);
            }
        }
    }

    /// <summary>
    /// Per-link state read by LinkMesh; Path needs at least two points to be drawn.
    /// </summary>
    public class LinkView
    {
        public Node A;
        public Node B;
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
