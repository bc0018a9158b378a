/*
 * Draws a horizontal progress frame as a UI mesh: thin bars along the top and bottom, a diamond at
 * each end, and small diamonds at the inner segment boundaries that light up once Fill reaches
 * them. Update marks the vertices dirty every frame so the sine pulse keeps animating. Colours
 * come from one of three palettes, checked in order: Mirror, then Crimson, then the default blue.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public sealed class MonolithProgressFrame : MaskableGraphic
    {
        public int Segments = 1;
        public float Fill;
        public bool Won;
        public bool Crimson;
        public bool Mirror;

        protected override void Awake()
        {
            base.Awake();
            // The frame is decoration only, so it does not take UI raycasts and does not block
            // clicks on what lies under it.
            raycastTarget = false;
        }

        private void Update()
        {
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            // The mesh is already cleared here, so a rect under 2 units in either direction draws
            // nothing.
            if (r.width < 2f || r.height < 2f)
            {
                return;
            }

            float now = Time.unscaledTime;
            // Pulse swings between 0 and 1 and cycles faster when Won is set.
            float pulse = 0.5f + 0.5f * Mathf.Sin(now * (Won ? 2.4f : 1.35f));
            Color line = Mirror
                ? new Color(MirrorInk.Lit.r, MirrorInk.Lit.g, MirrorInk.Lit.b, 0.42f + 0.10f * pulse)
                : Crimson
                ? new Color(0.62f, 0.12f, 0.14f, 0.42f + 0.10f * pulse)
                : new Color(0.18f, 0.55f, 0.72f, 0.42f + 0.10f * pulse);
            Color gem = Mirror
                ? Color.Lerp(new Color(MirrorInk.Lit.r, MirrorInk.Lit.g, MirrorInk.Lit.b, 0.88f), MirrorInk.Hot, (Won ? 0.55f : 0.2f) + 0.24f * pulse)
                : Crimson
                ? Color.Lerp(new Color(0.92f, 0.23f, 0.26f, 0.88f), new Color(1f, 0.78f, 0.72f, 1f), (Won ? 0.55f : 0.2f) + 0.24f * pulse)
                : Color.Lerp(new Color(0.25f, 0.78f, 1f, 0.88f), new Color(0.88f, 1f, 1f, 1f), (Won ? 0.55f : 0.2f) + 0.24f * pulse);
            // The bar thickness is 10% of the height, clamped to 1.2–2.2; a height of 16 gives
            // 1.6, and a height of 40 gives 2.2.
            float thick = Mathf.Clamp(r.height * 0.10f, 1.2f, 2.2f);
            Quad(vh, r.xMin + 7f, r.xMax - 7f, r.yMin + 2f, thick, line);
            Quad(vh, r.xMin + 7f, r.xMax - 7f, r.yMax - 2f - thick, thick, line);
            Diamond(vh, new Vector2(r.xMin + 4f, r.center.y), 5.5f, gem);
            Diamond(vh, new Vector2(r.xMax - 4f, r.center.y), 5.5f, gem);
            int n = Mathf.Clamp(Segments, 1, 16);
            // For n segments there are n−1 inner markers at i/n. With Segments 4 and Fill 0.5, the
            // markers at 0.25 and 0.5 are lit and the one at 0.75 is not; the 0.001 margin lets a
            // Fill that sits exactly on a boundary still count.
            for (int i = 1; i < n; i++)
            {
                float t = (float)i / n;
                bool on = t <= Fill + 0.001f;
                Color c = on ? gem : new Color(line.r, line.g, line.b, line.a * 0.65f);
                Diamond(vh, new Vector2(Mathf.Lerp(r.xMin + 8f, r.xMax - 8f, t), r.center.y), on ? 2.7f : 2.15f, c);
            }
        }

        private static void Quad(VertexHelper vh, float x0, float x1, float y, float h, Color c)
        {
            // Triangle indices are offset by the current vertex count, so they point at this
            // quad's vertices after earlier shapes were added.
            int i = vh.currentVertCount;
            vh.AddVert(new Vector3(x0, y), c, Vector2.zero);
            vh.AddVert(new Vector3(x0, y + h), c, Vector2.zero);
            vh.AddVert(new Vector3(x1, y + h), c, Vector2.zero);
            vh.AddVert(new Vector3(x1, y), c, Vector2.zero);
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }

        /// <summary>
        /// The size is the distance from the centre to each of the four points (left, top, right,
        /// bottom).
        /// </summary>
        private static void Diamond(VertexHelper vh, Vector2 at, float size, Color c)
        {
            int i = vh.currentVertCount;
            vh.AddVert(new Vector3(at.x - size, at.y), c, Vector2.zero);
            vh.AddVert(new Vector3(at.x, at.y + size), c, Vector2.zero);
            vh.AddVert(new Vector3(at.x + size, at.y), c, Vector2.zero);
            vh.AddVert(new Vector3(at.x, at.y - size), c, Vector2.zero);
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }
    }
}
