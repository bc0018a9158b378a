/*
 * Plays a short two-phase effect over an inventory slot and removes the item. Shatter reads the
 * slot's icon and rectangle, removes the item, and puts a root object on the slot's canvas that
 * carries this component. Build fills that root with an icon copy, seven crack bars, a flash and
 * twelve shards. Update drives all of them from unscaled time since Build: the icon shakes and
 * cracks for 0.6 seconds, then grows, fades and throws out shards until 1.25 seconds, when the
 * object destroys itself.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

/// <summary>
/// The moment a rune is corrupted: the icon skitters and grows cracks, then snaps apart into
/// red-tinted chunks with a short blood-red flash, while Valheim ice/rock break sounds ring out.
/// </summary>
public class CorruptionFx : MonoBehaviour
{
    static readonly Color Blood = new(0.75f, 0.06f, 0.08f);
    static readonly Color Dark = new(0.12f, 0.02f, 0.03f);
    static Sprite dot;

    const float CrackFor = 0.6f;
    const float Life = 1.25f;
    /// <summary>
    /// Shared by every instance and incremented once per effect, when its shatter phase begins.
    /// </summary>
    public static int Bursts;

    /// <summary>Shatter the item's icon over its own slot and remove the item, reading geometry
    /// and art from that slot.</summary>
    public static void Shatter(InventoryGrid grid, ItemDrop.ItemData item)
    {
        // Without a grid this uses the local player's inventory but reads no slot geometry, so the
        // item is removed and no effect is drawn.
        var inv = grid != null ? grid.GetInventory() : Player.m_localPlayer?.GetInventory();
        Image srcImg = null;
        RectTransform srcRt = null;
        if (grid != null && inv != null && inv.ContainsItem(item) && grid.m_elements != null)
        {
            // The slot index is row-major: in a width-8 inventory an item at (3,2) maps to 2*8+3 =
            // 19. The index is used only when WorkingElement returns null, and only if it is in
            // range.
            int idx      = item.m_gridPos.y * inv.GetWidth() + item.m_gridPos.x;
            var el       = RuneChestWindow.WorkingElement(item)
                        ?? (idx >= 0 && idx < grid.m_elements.Count ? grid.m_elements[idx] : null);
            srcImg       = el?.m_icon;
            srcRt        = el != null ? el.transform as RectTransform : null;
        }
        var sprite = srcImg != null ? srcImg.sprite : item?.GetIcon();
        // The item is removed before the bail-out check, so it disappears even when nothing can be
        // drawn.
        inv?.RemoveItem(item);
        var canvas = srcImg != null ? srcImg.canvas : null;
        if (srcRt == null || canvas == null || sprite == null) return;

        var root = new GameObject("PT_CorruptShatter", typeof(RectTransform));
        root.transform.SetParent(canvas.transform, false);
        root.transform.SetAsLastSibling();
        var rt = (RectTransform)root.transform;
        rt.position  = srcRt.TransformPoint(srcRt.rect.center);
        // Converts the slot's size into canvas units. A 64-unit slot at lossy scale 2 on a canvas
        // at scale 1 gives a 128-unit root. The 0.0001 floor guards against dividing by zero.
        rt.sizeDelta = srcRt.rect.size * (srcRt.transform.lossyScale.x / Mathf.Max(0.0001f, canvas.transform.lossyScale.x));
        root.AddComponent<CorruptionFx>().Build(rt, sprite, srcImg.preserveAspect);
    }

    void Build(RectTransform rt, Sprite sprite, bool aspect)
    {
        root = rt;
        born = Time.unscaledTime;
        // cell is the shorter side, floored at 8, and every jitter, crack and shard size is a
        // fraction of it.
        cell = Mathf.Max(8f, Mathf.Min(rt.sizeDelta.x, rt.sizeDelta.y));

        var go = new GameObject("Icon", typeof(RectTransform));
        go.transform.SetParent(rt, false);
        icon = go.AddComponent<Image>();
        icon.sprite = sprite;
        icon.preserveAspect = aspect;
        icon.raycastTarget = false;
        iconRt = icon.rectTransform;
        Fill(iconRt);
        home = iconRt.anchoredPosition;

        // Seeded from the instance id, so crack angles and shard speeds differ between effects.
        var rng = new System.Random(GetInstanceID());
        // Cracks: dark diagonal slashes that grow during the shake.
        for (int i = 0; i < 7; i++)
        {
            // Cracks are children of the icon, so they shake along with it.
            var c = new GameObject("Crack" + i, typeof(RectTransform)); c.transform.SetParent(go.transform, false);
            var img = c.AddComponent<Image>();
            img.sprite = Dot();
            img.color = new Color(Dark.r, Dark.g, Dark.b, 0f);
            img.raycastTarget = false;
            var r = img.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            // With the pivot on the left edge, widening a crack grows it outward from its start
            // point. Rotations of i*51 degrees plus up to 25 degrees spread the seven cracks
            // around the circle.
            r.pivot = new Vector2(0f, 0.5f);
            r.anchoredPosition = new Vector2((float)(rng.NextDouble() - 0.5) * cell * 0.15f, (float)(rng.NextDouble() - 0.5) * cell * 0.15f);
            r.localRotation = Quaternion.Euler(0, 0, i * 51f + (float)rng.NextDouble() * 25f);
            r.sizeDelta = new Vector2(0f, Mathf.Max(1.5f, cell * 0.035f));
            cracks.Add(img);
        }
        // Flash background.
        var fg = new GameObject("Flash", typeof(RectTransform)); fg.transform.SetParent(rt, false);
        // Created after the icon, so it draws on top of it and the cracks.
        flash = fg.AddComponent<Image>();
        flash.sprite = Dot();
        flash.color = new Color(1f, 0.35f, 0.3f, 0f);
        flash.raycastTarget = false;
        Fill(flash.rectTransform);
        // Shards: small copies of the icon flung outward under light gravity.
        for (int i = 0; i < 12; i++)
        {
            var s = new GameObject("Shard" + i, typeof(RectTransform)); s.transform.SetParent(rt, false);
            var img = s.AddComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = false;
            img.preserveAspect = false;
            var r = img.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.sizeDelta = Vector2.one * cell * 0.22f;
            img.color = new Color(1f, 0.55f, 0.55f, 0f);
            // Twelve angles 30 degrees apart, each jittered by up to 0.4 rad. Speeds run from 2.2
            // to 3.8 cells over the shatter phase.
            float ang = i * Mathf.PI * 2f / 12f + (float)rng.NextDouble() * 0.4f;
            Vector2 vel = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * (cell * (2.2f + (float)rng.NextDouble() * 1.6f));
            // Spin is between -360 and 360 degrees over the phase.
            shards.Add((r, img, vel, (float)(rng.NextDouble() - 0.5) * 720f));
        }
        Sound("sfx_ice_hit", "sfx_rock_hit"); // the stress cracking
    }

    static void Fill(RectTransform r)
    {
        r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
        r.offsetMin = r.offsetMax = Vector2.zero;
    }

    void Update()
    {
        float t = Time.unscaledTime - born;
        // Also ends the effect if the root has been destroyed from outside.
        if (t >= Life || root == null) { Destroy(gameObject); return; }

        if (t < CrackFor)
        {
            float f = t / CrackFor;                       // 0..1 cracking
            float jx = cell * 0.04f * f;
            iconRt.anchoredPosition = home + new Vector2(Random.Range(-jx, jx), Random.Range(-jx, jx));
            icon.color = Color.Lerp(Color.white, new Color(1f, 0.45f, 0.45f), f);
            for (int i = 0; i < cracks.Count; i++)
            {
                // Each crack starts 0.11 later than the one before. Crack 0 is full at f = 0.625,
                // while crack 6 only reaches 1.6 - 0.66 = 0.94 at f = 1.
                float cf = Mathf.Clamp01(f * 1.6f - i * 0.11f);
                var c = cracks[i];
                c.color = new Color(Dark.r, Dark.g, Dark.b, cf);
                c.rectTransform.sizeDelta = new Vector2(cell * 0.55f * cf, c.rectTransform.sizeDelta.y);
            }
            // In the second half of cracking, about 8% of frames add another hit sound.
            if (f > 0.5f && Random.value < 0.08f) Sound("sfx_ice_hit", "sfx_rock_hit");
            return;
        }
        if (!burst)
        {
            burst = true;
            Bursts++;
            // Sound plays only the first of these names that the scene has a prefab for.
            Sound("sfx_frozenking_death_crystal_break", "sfx_ice_destroyed", "sfx_rock_destroyed");
            foreach (var c in cracks) c.enabled = false;
        }
        // bt runs from 0 to 1 over the remaining 0.65 seconds.
        float bt = (t - CrackFor) / (Life - CrackFor);    // 0..1 shatter
        iconRt.anchoredPosition = home;
        iconRt.localScale = Vector3.one * (1f + 0.5f * bt);
        // The icon is fully transparent by bt of about 0.45. The flash starts at 0.85 alpha and is
        // gone at bt = 0.425.
        icon.color = new Color(1f, 0.3f, 0.3f, 1f - Mathf.Clamp01(bt * 2.2f));
        flash.color = new Color(1f, 0.35f, 0.3f, Mathf.Clamp01(0.85f - bt * 2f));
        flash.rectTransform.localScale = Vector3.one * (1f + bt * 1.4f);
        foreach (var (r, img, vel, spin) in shards)
        {
            // Shards move in a straight line and fall by 3*cell*bt². At bt = 1, a shard with speed
            // 3 cells ends 3 cells out and 3 cells lower.
            r.anchoredPosition = vel * bt + new Vector2(0f, -cell * 3f * bt * bt);
            r.localRotation = Quaternion.Euler(0, 0, spin * bt);
            // Blood.r + 0.25 gives a red channel of 1.0.
            img.color = new Color(Blood.r + 0.25f, 0.35f, 0.35f, 1f - bt);
        }
    }

    static void Sound(params string[] names)
    {
        var scene = ZNetScene.instance;
        if (scene == null) return;
        foreach (var n in names)
        {
            var p = scene.GetPrefab(n);
            if (p == null) continue;
            // The sound is placed at the camera, or at the player when there is no camera, or else
            // at the world origin.
            var pos = GameCamera.instance != null ? GameCamera.instance.transform.position
                : Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            Instantiate(p, pos, Quaternion.identity);
            return;
        }
    }

    /// <summary>One cached solid white sprite; every fragment recolours it.</summary>
    static Sprite Dot()
    {
        if (dot != null) return dot;
        // 8x8 opaque white texture, so the colour set on each Image becomes the final colour.
        var tex = new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = "PT_CorruptDot" };
        tex.filterMode = FilterMode.Bilinear;
        var px = new Color32[64];
        for (int i = 0; i < 64; i++) px[i] = new Color32(255, 255, 255, 255);
        tex.SetPixels32(px); tex.Apply();
        return dot = Sprite.Create(tex, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 100f);
    }

    /// <summary>
    /// Build sets root; Update treats a null root as the signal to tear the effect down.
    /// </summary>
    RectTransform root, iconRt;
    Image icon, flash;
    readonly System.Collections.Generic.List<Image> cracks = new();
    readonly System.Collections.Generic.List<(RectTransform r, Image img, Vector2 vel, float spin)> shards = new();
    float born, cell;
    bool burst;
    Vector2 home;
}
