/*
 * Places a countdown label on a dark pill over each visible corrupted zone on a minimap image,
 * mapping each zone's world centre through the map texture and the image's current UV window into
 * local pixels. Nothing is drawn until Set supplies the minimap and image. Each LateUpdate walks
 * CorruptMap.Active and reuses pooled plates by index, creating new ones only when the pool runs
 * short, then hides any plates left over. Text and plate width are rewritten on a quarter-second
 * unscaled timer, or at once when a plate is reactivated or moves to another zone.
 */
using System.Collections.Generic;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    /// <summary>The countdown over each corrupted zone on the map. Labels are instantiated once
    /// and parked; refreshed four times a second.</summary>
    public sealed class CorruptMapClocks : MonoBehaviour
    {
        /// <summary>
        /// The three lists are parallel: index i holds one plate's text, its RectTransform and the
        /// zone it last showed. They only grow, and all three grow in the same step.
        /// </summary>
        readonly List<TMPro.TextMeshProUGUI> labels = new List<TMPro.TextMeshProUGUI>();
        readonly List<RectTransform> plates = new List<RectTransform>();
        readonly List<object> owners = new List<object>();
        /// <summary>
        /// next is the unscaled time at which the text may next be rewritten.
        /// </summary>
        Minimap map; RawImage image; float next;

        /// <summary>
        /// Must be called before anything is drawn, because LateUpdate returns early while either
        /// reference is null.
        /// </summary>
        public void Set(Minimap m, RawImage img) { map = m; image = img; }

        static Sprite pill;
        /// <summary>
        /// Builds a white 64×32 capsule once and caches it. Alpha is r minus the distance from each
        /// pixel centre to the inner segment, clamped, which gives a one-pixel soft edge: pixel
        /// (0,16) has centre (0.5,16.5), nearest point (15,16.5), distance 14.5 and alpha 0.5.
        /// </summary>
        static Sprite Pill()
        {
            if (pill != null) return pill;
            const int w = 64, h = 32; const float r = 15f;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "PT_ClockPill" };
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                // The rectangle between the two end caps, capped by the circles themselves.
                float cx = Mathf.Clamp(x + .5f, r, w - r), cy = Mathf.Clamp(y + .5f, r, h - r);
                float d = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(cx, cy));
                t.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(r - d)));
            }
            t.Apply();
            // The 16/15 px borders keep the round caps unstretched when the sliced image widens
            // the plate.
            return pill = Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(16f, 15f, 16f, 15f));
        }

        void LateUpdate()
        {
            if (map == null || image == null) return;
            // Unscaled time keeps the clocks ticking while the game's time scale is zero.
            bool fresh = Time.unscaledTime >= next; if (fresh) next = Time.unscaledTime + 0.25f;

            var uv = image.uvRect; var sz = image.rectTransform.rect.size;
            // m is half the texture in pixels and pxm is the metres the whole texture spans, so
            // perPx is GUI pixels per metre: 512 px showing half of a 2048 m texture gives 0.5.
            float m = map.m_textureSize / 2f, pxm = map.m_pixelSize * map.m_textureSize;
            float perPx = sz.x / (uv.width * pxm);
            int i = 0;
            foreach (var e in CorruptMap.Active)
            {
                // Only zones with a known birth time get a clock.
                if (e.Shape == null || e.Born <= 0) continue;
                float u = (e.Shape.Center.x / map.m_pixelSize + m) / map.m_textureSize, v = (e.Shape.Center.z / map.m_pixelSize + m) / map.m_textureSize;
                var at = new Vector2((u - uv.xMin) / uv.width * sz.x, (v - uv.yMin) / uv.height * sz.y);
                // Skips a zone whose centre falls outside the image or whose Min extent is under
                // 18 px; 30 m at 0.5 px/m is 15 px, so that zone is skipped.
                if (at.x < 0 || at.y < 0 || at.x > sz.x || at.y > sz.y || e.Shape.Min * perPx < 18f) continue;

                TMPro.TextMeshProUGUI text;
                RectTransform plate;
                if (i >= labels.Count)
                {
                    var go = new GameObject("ClockPlate", typeof(RectTransform));
                    go.transform.SetParent(transform, false);
                    // The number sits on a dark pill so it reads against a bright band.
                    var bg = go.AddComponent<Image>();
                    bg.sprite = Pill(); bg.type = Image.Type.Sliced; bg.raycastTarget = false;
                    bg.color = new Color(0.07f, 0.02f, 0.02f, 0.78f);
                    plate = (RectTransform)go.transform;
                    plate.anchorMin = plate.anchorMax = Vector2.zero;
                    plate.pivot = new Vector2(.5f, .5f);
                    plate.sizeDelta = new Vector2(116f, 32f);

                    text = UiKit.Text(go.transform, "Clock", "", 21f, new Color(1f, 0.93f, 0.9f), TMPro.TextAlignmentOptions.Center, true);
                    text.raycastTarget = false;
                    text.fontStyle = TMPro.FontStyles.Normal;
                    text.outlineWidth = 0f;
                    text.characterSpacing = 2f;
                    text.enableWordWrapping = false;
                    var r = text.rectTransform;
                    r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
                    r.offsetMin = r.offsetMax = Vector2.zero;
                    labels.Add(text); plates.Add(plate); owners.Add(null);
                }
                // A label that moves to another zone is refreshed at once.
                if (!object.Equals(owners[i], e)) { owners[i] = e; fresh = true; }
                text = labels[i]; plate = plates[i]; i++;
                if (!plate.gameObject.activeSelf) { plate.gameObject.SetActive(true); fresh = true; }
                // Round to the pixel grid, so the plate's text isn't blurred by a fractional position.
                plate.anchoredPosition = new Vector2(Mathf.Round(at.x), Mathf.Round(at.y));
                if (fresh)
                {
                    text.text = BlightMist.Clock(BlightMist.UntilGone(e.Born, e.Collapse));
                    // The width follows the text plus 22 px of padding, and the height stays 32 to
                    // match the sprite.
                    plate.sizeDelta = new Vector2(text.preferredWidth + 22f, 32f);
                }
            }
            // Plates past the last one used this frame are hidden, not destroyed, so later frames
            // can reuse them.
            for (int j = i; j < plates.Count; j++) if (plates[j].gameObject.activeSelf) plates[j].gameObject.SetActive(false);
        }
    }
}
