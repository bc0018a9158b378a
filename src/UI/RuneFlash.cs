using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // A short light sweep over an inventory slot's icon. A gold glow takes the icon's
    // shape, two diagonal beams pass across it, and a few glints flare as the sweep
    // goes by. A mask holding the icon's own sprite clips all of it to the glyph.
    public class RuneFlash : MonoBehaviour
    {
        static readonly Color Gold = new Color(1f, 0.84f, 0.38f, 1f);
        static readonly Color Core = new Color(1f, 0.97f, 0.82f, 1f);

        /// <summary>
        /// Length of the sweep in seconds; Tick maps elapsed time onto t from 0 to 1 over it.
        /// </summary>
        const float Life = 1.3f;

        /// <summary>
        /// Shared by every sweep and built on first use.
        /// </summary>
        static Sprite band;                                   // even along the beam, bell across it
        static Sprite dot;                                    // glint crossed by the beam

        Image glow, beamA, beamB;
        Image[] sparks;
        Vector2[] sparkAt;
        float[] sparkPhase;
        RectTransform area;
        float born;

        // Lays the sweep over the slot that shows the item. A sweep already playing
        // there is replaced.
        public static void Play(ItemDrop.ItemData item)
        {
            var inv = InventoryGui.instance;
            if (item == null || inv == null) return;

            // The working icon is tried first, then the player's grid, then the open container's;
            // the first one found is used.
            var icon = RuneChestWindow.WorkingIcon(item)
                    ?? IconOf(inv.m_playerGrid, item) ?? IconOf(inv.m_containerGrid, item);
            // The mask needs the icon's sprite to clip anything, so there is nothing to do without
            // it.
            if (!icon || !icon.sprite) return;

            // Found by name, so only a child named exactly this counts as an earlier sweep.
            var old = icon.transform.Find("PT_RuneFlash");
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);

            var go = new GameObject("PT_RuneFlash", typeof(RectTransform));
            // False keeps local values, so the stretch set below fits the host to the icon's rect.
            go.transform.SetParent(icon.transform, false);
            var host = (RectTransform)go.transform;
            host.anchorMin = Vector2.zero;
            host.anchorMax = Vector2.one;
            host.offsetMin = host.offsetMax = Vector2.zero;

            // The mask keeps only what its own graphic covers, so the card carries the
            // glyph's own sprite and is not shown itself.
            var card = host.gameObject.AddComponent<Image>();
            card.sprite = icon.sprite;
            // Same aspect rule as the icon, so the mask matches the glyph as it is actually drawn.
            card.preserveAspect = icon.preserveAspect;
            card.raycastTarget = false;

            host.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            host.gameObject.AddComponent<RuneFlash>().Build(host, icon.sprite, icon.preserveAspect);
        }

        static Image IconOf(InventoryGrid grid, ItemDrop.ItemData item)
        {
            var inv = grid != null ? grid.GetInventory() : null;
            if (inv == null || !inv.ContainsItem(item) || grid.m_elements == null) return null;
            // Slots are read row by row: with a width of 8, grid position (3, 2) is element 19.
            int i = item.m_gridPos.y * inv.GetWidth() + item.m_gridPos.x;
            return i < 0 || i >= grid.m_elements.Count ? null : grid.m_elements[i]?.m_icon;
        }

        void Build(RectTransform rt, Sprite sprite, bool aspect)
        {
            area = rt;
            // Unscaled time, so the sweep still plays while the game is paused.
            born = Time.unscaledTime;

            // The shapes are bigger than the card on purpose: the mask clips them back,
            // so what is seen is the rune itself lit as the light crosses it.
            glow = Part("Glow", sprite, Gold);
            glow.preserveAspect = aspect;

            beamA = Part("BeamA", Band(), Core);
            beamB = Part("BeamB", Band(), Gold);
            foreach (var b in new[] { beamA, beamB })
            {
                var r = b.rectTransform;
                // Pinned to the centre, sizeDelta becomes the beam's real size and
                // anchoredPosition an offset from the middle; with the stretch anchors Part sets,
                // both would be relative to the card.
                r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                r.localRotation = Quaternion.Euler(0f, 0f, -28f);
            }

            // Six glints at random spots in the card, each flaring once around its own
            // moment of the sweep.
            sparks = new Image[6];
            sparkAt = new Vector2[6];
            sparkPhase = new float[6];
            for (int i = 0; i < sparks.Length; i++)
            {
                sparks[i] = Part("Spark" + i, Dot(), Core);
                var r = sparks[i].rectTransform;
                r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                // Kept within 0.38 of the card's size from its centre, inside the card's
                // half-extent of 0.5.
                sparkAt[i] = new Vector2(UnityEngine.Random.Range(-0.38f, 0.38f), UnityEngine.Random.Range(-0.38f, 0.38f));
                // Each glint peaks somewhere between 15% and 75% of the sweep.
                sparkPhase[i] = UnityEngine.Random.Range(0.15f, 0.75f);
            }
            // Parts are made transparent; one Tick now sizes, places and colours them before the
            // first frame is drawn.
            Tick();
        }

        Image Part(string name, Sprite s, Color c)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(area, false);
            var img = go.AddComponent<Image>();
            img.sprite = s;
            // Starts at alpha 0; Tick sets the real alpha.
            img.color = new Color(c.r, c.g, c.b, 0f);
            img.raycastTarget = false;
            var r = img.rectTransform;
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
            return img;
        }

        void Update()
        {
            if (Tick()) Destroy(gameObject);
        }

        // Advances the sweep; true once it has run its course or its slot is gone.
        bool Tick()
        {
            float t = (Time.unscaledTime - born) / Life;
            // Area compares as null once the icon's object is destroyed, so the sweep ends with
            // its slot.
            if (t >= 1f || area == null) return true;

            var size = area.rect.size;
            // At least 8 px, so a slot not yet laid out still gives the parts a size.
            float w = Mathf.Max(8f, size.x), h = Mathf.Max(8f, size.y);

            // The glow comes up quickly and fades out over the rest of the sweep.
            float rise = Mathf.Clamp01(t / 0.12f) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 1f, t)));
            // Up over the first 12% (about 0.16 s) to a peak alpha of 0.55; from 15% it eases down
            // to 0 at the end.
            glow.color = new Color(Gold.r, Gold.g, Gold.b, 0.55f * rise);

            // One wide soft band behind and a narrow sharp one on top, so the pass has
            // a body and a hard edge rather than being a single flat highlight.
            Beam(beamB, t, 0f, 0.75f, w, h, 0.55f, 0.85f);
            // The sharp core trails by 0.12; each pass spans 0.75, so the wide band finishes at t
            // 0.75 and the core at 0.87.
            Beam(beamA, t, 0.12f, 0.75f, w, h, 0.28f, 1f);

            // Each glint flares around its own moment of the sweep.
            for (int i = 0; i < sparks.Length; i++)
            {
                // K is 1 at the glint's phase and 0 once t is 0.12 away, so each glint lasts about
                // 0.31 s (0.24 x 1.3).
                float k = Mathf.Clamp01(1f - Mathf.Abs(t - sparkPhase[i]) / 0.12f);
                var r = sparks[i].rectTransform;
                r.anchoredPosition = new Vector2(sparkAt[i].x * w, sparkAt[i].y * h);
                // From 8% to 22% of the card's shorter side as it flares.
                float s = Mathf.Lerp(0.08f, 0.22f, k) * Mathf.Min(w, h);
                r.sizeDelta = new Vector2(s, s);
                sparks[i].color = new Color(Core.r, Core.g, Core.b, k);
            }
            return false;
        }

        static void Beam(Image b, float t, float start, float span, float w, float h, float width, float alpha)
        {
            float local = Mathf.Clamp01((t - start) / span);
            var r = b.rectTransform;
            // Travel and length scale with w + h so the tilted beam starts and ends off the card
            // and always spans it: a 64 x 64 slot moves it 115 px either side, 205 px long.
            float travel = (w + h) * 0.9f;
            r.sizeDelta = new Vector2(w * width, (w + h) * 1.6f);
            r.anchoredPosition = new Vector2(Mathf.Lerp(-travel, travel, local), 0f);
            // Holds its strength across the middle of the pass and goes out at the ends,
            // so the beam is not a hard wall of light sweeping over the glyph.
            b.color = new Color(b.color.r, b.color.g, b.color.b, alpha * Mathf.Sin(Mathf.PI * local));
        }

        // Bell-shaped across the beam, even along it.
        static Sprite Band()
        {
            if (band != null) return band;
            // 64 px across the beam and 4 along it; the sprite is stretched to the beam's size.
            var tex = new Texture2D(64, 4, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "PT_RuneFlashBand" };
            for (int x = 0; x < 64; x++)
            {
                float u = x / 63f * 2f - 1f;
                // U runs -1 to 1 across; alpha (1 - u^2)^2 is 1 at the centre, 0.5625 at u = 0.5
                // and 0 at the edges.
                float a = Mathf.Pow(Mathf.Clamp01(1f - u * u), 2f);
                for (int y = 0; y < 4; y++) tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
            tex.Apply();
            // Kept across scene loads so the cached sprite stays usable.
            UnityEngine.Object.DontDestroyOnLoad(tex);
            return band = Sprite.Create(tex, new Rect(0, 0, 64, 4), new Vector2(0.5f, 0.5f));
        }

        // A small four-pointed glint - the thing that flares as the beam crosses it.
        static Sprite Dot()
        {
            if (dot != null) return dot;
            const int D = 32;
            var tex = new Texture2D(D, D, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "PT_RuneFlashDot" };
            for (int y = 0; y < D; y++)
                for (int x = 0; x < D; x++)
                {
                    float fx = (x + 0.5f) / D * 2f - 1f, fy = (y + 0.5f) / D * 2f - 1f;
                    // A round core plus a thin streak along each axis; they sum to 2.2 at the
                    // centre, hence the clamp.
                    float a = Mathf.Exp(-(fx * fx + fy * fy) * 9f)
                            + 0.6f * Mathf.Exp(-fx * fx * 140f) * Mathf.Exp(-fy * fy * 3f)
                            + 0.6f * Mathf.Exp(-fy * fy * 140f) * Mathf.Exp(-fx * fx * 3f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(a)));
                }
            tex.Apply();
            UnityEngine.Object.DontDestroyOnLoad(tex);
            return dot = Sprite.Create(tex, new Rect(0, 0, D, D), new Vector2(0.5f, 0.5f));
        }
    }
}
