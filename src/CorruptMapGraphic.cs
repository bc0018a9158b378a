using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    /// Base of the map overlays: maps world positions onto the map image, using the
    /// image's own uvRect and size.
    public abstract class CorruptMapGraphic : MaskableGraphic
    {
        public Minimap Map;
        public RawImage Image;
        float next;
        protected Rect uv;
        protected Vector2 size;
        protected float half;
        protected float world;
        Rect lastUv;
        Vector2 lastSize;

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }

        // Rebuilt at once when the map pans or resizes, otherwise about 30 times a second.
        void LateUpdate()
        {
            // Checked every frame, so the overlay never lags a pan or zoom.
            bool moved = Image != null && (Image.uvRect != lastUv || Image.rectTransform.rect.size != lastSize);
            if (!moved && Time.unscaledTime < next) return;
            if (Image != null)
            {
                lastUv = Image.uvRect;
                lastSize = Image.rectTransform.rect.size;
            }
            next = Time.unscaledTime + 1f / 30f;
            SetVerticesDirty();
        }

        /// Takes the map's current geometry; false when there is nothing to draw on.
        protected bool Begin()
        {
            if (Map == null || Image == null) return false;
            uv = Image.uvRect;
            size = Image.rectTransform.rect.size;
            // World coordinate 0 sits at the texture centre, so half converts world pixels to
            // texture pixels.
            half = Map.m_textureSize / 2f;
            world = Map.m_pixelSize * Map.m_textureSize;
            // A zero-width uvRect would divide by zero in Gui, so nothing is drawn.
            return uv.width > 0f && uv.height > 0f;
        }

        /// World x/z -> position on this graphic.
        protected Vector2 Gui(Vector2 w)
        {
            // For example, with pixelSize 12 and textureSize 2048, x = 1200 gives u = (100 + 1024)
            // / 2048 ≈ 0.549.
            float u = (w.x / Map.m_pixelSize + half) / Map.m_textureSize;
            float v = (w.y / Map.m_pixelSize + half) / Map.m_textureSize;
            return new Vector2((u - uv.xMin) / uv.width * size.x, (v - uv.yMin) / uv.height * size.y);
        }

        protected float PxPerMeter => size.x / (uv.width * world);

        /// Whether any part of the zone falls on the visible map.
        protected bool Visible(CorruptMap.Entry e)
        {
            Vector2 c = Gui(e.Line.Center);
            // 10% margin over the widest radius, so a fan swelling with its pulse isn't culled
            // early.
            float r = e.Shape.Max * 1.1f * PxPerMeter;
            return c.x + r > 0f && c.x - r < size.x && c.y + r > 0f && c.y - r < size.y;
        }
    }
}
