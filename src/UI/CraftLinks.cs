/*
 * Builds a textured mesh of straight link bodies. Each Segments entry holds two endpoints as (x,
 * y) and (z, w), and the matching States entry picks the width and the atlas column; entries past
 * the end of States count as state 0.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public class CraftLinks : BigMeshGraphic
    {
        public readonly List<Vector4> Segments = new List<Vector4>();
        public readonly List<int> States = new List<int>(); // 0 замок, 1 белая, 2 выбранная
        protected override void UpdateGeometry()
        {
            using (CraftPerf.Scope P = CraftPerf.Time("mesh.CraftLinks")) base.UpdateGeometry();
        }
        public override Texture mainTexture { get { return UiKit.LinkBodyAtlas; } }
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Color w = Color.white; // узор тела рисуется текстурой
            for (int i = 0; i < Segments.Count; i++)
            {
                Vector4 S = Segments[i];
                int State = i < States.Count ? States[i] : 0;
                // U sits at the centre of one third of the atlas (state 0 -> 1/6, 1 -> 1/2, 2 ->
                // 5/6), and half-width is 0.8 times 1.2, 1.65 or 3.6, so state 2 spreads 2.88
                // units to each side.
                float Row = (State + 0.5f) / 3f,
                      Width = 0.8f * (State == 2 ? 3.6f : State == 1 ? 1.65f : 1.2f);
                Vector2 A = new Vector2(S.x, S.y), B = new Vector2(S.z, S.w),
                        D = B - A;
                // Segments shorter than one unit are dropped before their direction is normalized.
                if (D.sqrMagnitude < 1f) continue;
                Vector2 N = new Vector2(-D.y, D.x).normalized * Width;
                // Indices are offset from the vertices already added, so the two triangles use
                // only this quad's corners.
                int Base = vh.currentVertCount;
                vh.AddVert(A - N, w, new Vector2(Row, 0)); vh.AddVert(A + N, w, new Vector2(Row, 1));
                vh.AddVert(B + N, w, new Vector2(Row, 1)); vh.AddVert(B - N, w, new Vector2(Row, 0));
                vh.AddTriangle(Base, Base + 1, Base + 2); vh.AddTriangle(Base, Base + 2, Base + 3);
            }
        }
    }
}
