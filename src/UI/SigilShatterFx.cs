/*
 * Plays a two-stage break animation over one socket slot of an inventory icon. Play sizes and
 * places a new object under the slot's canvas, and Build fills it with a tinted glow backing, a
 * copy of the old sprite carrying five crack bars, a flash and eighteen fragments. Update drives
 * it all from unscaled time. For the first CrackFor seconds the copy grows from slot size, shakes
 * and cracks. On the first frame after that it hides those layers, plays the break sound and
 * counts the burst, and until Life runs out the fragments fly outward under gravity and fade.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

/// <summary>
/// Burst effect when a socketed rune breaks.
///
/// A short-lived <see cref="Canvas"/> element cloned from the rune's own sprite
/// cracks in place on the item, then bursts into shards and glints. Every object
/// is parented under the canvas and destroys itself when the effect ends.
/// </summary>
public class SigilShatterFx : MonoBehaviour
{
    private const float CrackFor = 0.28f;
    private const float Life = 0.95f;
    private static readonly Color Glint = new(0.85f, 0.95f, 1f);

    /// <summary>
    /// Generated sprites are built on first use and then shared by every instance through these
    /// static fields.
    /// </summary>
    private static Sprite glow, shard, dot;

    private RectTransform root;
    private RectTransform iconRt;
    private Image icon, flash, back;
    private readonly List<Image> cracks = [];
    private readonly List<(RectTransform rt, Image img, Vector2 vel, float spin, bool spark)> shards = [];
    /// <summary>
    /// born is the unscaled time the effect began, so a paused time scale does not stop it; size is
    /// the smaller side of the root, at least 6 units, and scales every offset, width and speed.
    /// </summary>
    private float born, size;
    /// <summary>
    /// Set on the first frame past CrackFor so that the sound, the counter and the hiding of the
    /// crack layers happen once per instance.
    /// </summary>
    private bool burst;
    /// <summary>
    /// Resting position of the icon copy, which the crack-phase jitter is added to every frame.
    /// </summary>
    private Vector2 home;
    private float start;
    private Color tint;

    /// <summary>How many bursts have played since the game started.</summary>
    public static int Bursts;

    /// <summary>The broken slot (<paramref name="socket"/> indexes it) on <paramref name="el"/>'s icon.</summary>
    public static void Play(InventoryElement el, int socket, Sprite old) => Play(el, socket, old, null);

    public static void Play(InventoryElement el, int socket, Sprite old, string oldId)
    {
        // Slots live as children of a "PT_Sockets" object under the element's icon; any missing
        // link leaves slot null.
        var sockets = el != null && el.m_icon != null ? el.m_icon.transform.Find("PT_Sockets") : null;
        // The broken rune is gone from the item, so the slot's dots have already
        // been rebuilt; this child is the slot whose rune just shattered.
        var slot = sockets != null && socket >= 0 && socket < sockets.childCount
            ? sockets.GetChild(socket) as RectTransform : null;
        var canvas = slot != null ? slot.GetComponentInParent<Canvas>() : null;
        // Without a slot, a canvas or the old sprite there is nothing to draw, so only the break
        // sound plays.
        if (slot == null || canvas == null || old == null) { Sound("sfx_malicious_ice_break", "sfx_frozenking_death_crystal_break", "sfx_ice_destroyed"); return; }

        var go = new GameObject("PT_SigilShatter", typeof(RectTransform));
        go.transform.SetParent(canvas.transform, false);
        // Last sibling so the effect draws above the rest of the canvas.
        go.transform.SetAsLastSibling();
        var rt = (RectTransform)go.transform;
        rt.position = slot.TransformPoint(slot.rect.center);
        var iconRt = el.transform as RectTransform;
        // Converts world sizes into canvas units; a near-zero canvas scale falls back to 1 so the
        // division cannot blow up.
        var ui = canvas.transform.lossyScale.x > 0.0001f ? 1f / canvas.transform.lossyScale.x : 1f;
        var slotUi = Mathf.Max(slot.rect.width * slot.lossyScale.x, 1f) * ui;
        // Effect size is at least 2.5 slots, or 90% of the element's width if larger; with no
        // RectTransform on the element it is 3.5 slots. For example, a 20-unit slot on a 40-unit
        // element gives max(50, 36) = 50, so the copy starts at 20/50 = 0.4 scale and exactly
        // covers the slot.
        var s = iconRt != null ? Mathf.Max(slotUi * 2.5f, iconRt.rect.width * iconRt.lossyScale.x * ui * 0.9f) : slotUi * 3.5f;
        rt.sizeDelta = Vector2.one * s;
        go.AddComponent<SigilShatterFx>().Build(rt, old, slotUi / s, ColorOf(oldId));
    }

    /// <summary>Glow tint follows the rune family — fire is orange, ice pale blue, lightning yellow.</summary>
    private static Color ColorOf(string id)
    {
        id ??= "";
        if (id.Contains("Fire") || id.Contains("Flame") || id.Contains("Ashen")) return new Color(1f, 0.55f, 0.2f);
        if (id.Contains("Frost") || id.Contains("Wing")) return new Color(0.55f, 0.85f, 1f);
        if (id.Contains("Lightning") || id.Contains("Storm")) return new Color(1f, 0.95f, 0.55f);
        if (id.Contains("Poison") || id.Contains("Mire") || id.Contains("Brood")) return new Color(0.55f, 1f, 0.45f);
        if (id.Contains("Blight") || id.Contains("Corrupt")) return new Color(1f, 0.3f, 0.3f);
        return new Color(1f, 0.85f, 0.45f);
    }

    private void Build(RectTransform rt, Sprite sprite, float startScale, Color color)
    {
        tint = color;
        root = rt;
        born = Time.unscaledTime;
        size = Mathf.Max(6f, Mathf.Min(rt.sizeDelta.x, rt.sizeDelta.y));
        // Keeps the starting scale between 10% and full size even if the slot is larger than the
        // effect or vanishingly small.
        start = Mathf.Clamp(startScale, 0.10f, 1f);

        var backGo = new GameObject("Back", typeof(RectTransform));
        backGo.transform.SetParent(rt, false);
        back = backGo.AddComponent<Image>();
        back.sprite = Glow();
        back.raycastTarget = false;
        back.color = new Color(tint.r, tint.g, tint.b, 0f);
        Fill(back.rectTransform);
        // The glow backing is 30% larger than the root so its soft edge spills past the icon.
        back.transform.localScale = Vector3.one * 1.3f;

        var iconGo = new GameObject("Icon", typeof(RectTransform));
        iconGo.transform.SetParent(rt, false);
        icon = iconGo.AddComponent<Image>();
        icon.sprite = sprite;
        icon.preserveAspect = true;
        icon.raycastTarget = false;
        iconRt = icon.rectTransform;
        Fill(iconRt);
        home = iconRt.anchoredPosition;
        iconRt.transform.localScale = Vector3.one * start;

        // Seeded from the instance id, so each effect gets its own layout that stays fixed for its
        // lifetime.
        var rng = new System.Random(GetInstanceID());
        // Common point of impact, up to 10% of size off center in each axis; cracks start here and
        // fragments start at half this offset.
        var offset = new Vector2((float)(rng.NextDouble() - 0.5) * size * 0.2f, (float)(rng.NextDouble() - 0.5) * size * 0.2f);
        for (var i = 0; i < 5; i++)
        {
            var line = new GameObject("Crack" + i, typeof(RectTransform));
            line.transform.SetParent(iconGo.transform, false);
            var img = line.AddComponent<Image>();
            img.sprite = Dot();
            img.color = new Color(1f, 1f, 1f, 0f);
            img.raycastTarget = false;
            var lrt = img.rectTransform;
            lrt.anchorMin = lrt.anchorMax = new Vector2(0.5f, 0.5f);
            // Pivot on the left edge so that widening a bar grows it outward from the impact
            // point.
            lrt.pivot = new Vector2(0f, 0.5f);
            lrt.anchoredPosition = offset;
            // Five bars spread 72 degrees apart, each turned a further 0 to 30 degrees.
            lrt.transform.localRotation = Quaternion.Euler(0f, 0f, i * 72f + (float)rng.NextDouble() * 30f);
            // Starts with zero length; Update lengthens it. Thickness is 1.8% of size, at least
            // one unit.
            lrt.sizeDelta = new Vector2(0f, Mathf.Max(1f, size * 0.018f));
            cracks.Add(img);
        }

        var flashGo = new GameObject("Flash", typeof(RectTransform));
        flashGo.transform.SetParent(rt, false);
        flash = flashGo.AddComponent<Image>();
        flash.sprite = Glow();
        flash.color = new Color(tint.r, tint.g, tint.b, 0f);
        flash.raycastTarget = false;
        Fill(flash.rectTransform);

        // Eleven shards radiate outward then fall under gravity; the rest are glints that trail them.
        for (var i = 0; i < 18; i++)
        {
            var spark = i >= 11;
            var go = new GameObject(spark ? "Spark" + i : "Shard" + i, typeof(RectTransform));
            go.transform.SetParent(rt, false);
            var img = go.AddComponent<Image>();
            img.sprite = spark ? Glow() : Shard();
            img.raycastTarget = false;
            img.preserveAspect = false;
            var rtx = img.rectTransform;
            rtx.anchorMin = rtx.anchorMax = new Vector2(0.5f, 0.5f);
            // Small fragments: the burst is a spray of chips, not a wall of glass.
            var px = size * (spark ? 0.09f : 0.12f + (float)rng.NextDouble() * 0.12f);
            // Sparks are square; shards are 12 to 24% of size tall and 45 to 75% as wide as they
            // are tall.
            rtx.sizeDelta = spark ? Vector2.one * px : new Vector2(px * (0.45f + (float)rng.NextDouble() * 0.3f), px);
            rtx.anchoredPosition = offset * 0.5f;
            img.color = new Color(1f, 1f, 1f, 0f);
            var ang = i * Mathf.PI * 2f / 14f + (float)rng.NextDouble() * 0.5f;
            // The added 0.35 tilts every launch upward before gravity pulls it down. Sparks travel
            // 1.9 sizes over the burst, shards 1.1 to 1.8.
            var vel = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang) + 0.35f) * size * (spark ? 1.9f : 1.1f + (float)rng.NextDouble() * 0.7f);
            // Spin is up to 450 degrees either way, reached by the end of the burst.
            shards.Add((rtx, img, vel, (float)(rng.NextDouble() - 0.5) * 900f, spark));
        }

        Sound("sfx_build_hammer_crystal", "sfx_ice_hit");
    }

    private static void Fill(RectTransform r)
    {
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.offsetMin = r.offsetMax = Vector2.zero;
    }

    private void Update()
    {
        var t = Time.unscaledTime - born;
        // Also ends the effect if its root transform has been destroyed.
        if (t >= Life || root == null) { Destroy(gameObject); return; }

        if (t < CrackFor)
        {
            // The body on the item cracks before it bursts — the blow before the burst.
            var k = t / CrackFor;
            var jitter = size * 0.03f * k;
            // The copy reaches full size a third of the way through the crack phase, about 0.09 s.
            iconRt.transform.localScale = Vector3.one * Mathf.Lerp(start, 1f, Mathf.Clamp01(k * 3f));
            iconRt.anchoredPosition = home + new Vector2(UnityEngine.Random.Range(-jitter, jitter), UnityEngine.Random.Range(-jitter, jitter));
            icon.color = Color.Lerp(Color.white, new Color(1f, 1f, 1f), k);
            back.color = new Color(tint.r, tint.g, tint.b, 0.75f * Mathf.Clamp01(k * 2.5f));
            for (var i = 0; i < cracks.Count; i++)
            {
                // Each bar starts 0.12 later than the one before. Bar 0 is fully opaque by k =
                // 0.67, and bar 4 appears only at k = 0.32 and reaches full length just before the
                // burst.
                var a = Mathf.Clamp01(k * 1.5f - i * 0.12f);
                var c = cracks[i];
                c.color = new Color(Mathf.Lerp(tint.r, 1f, 0.6f), Mathf.Lerp(tint.g, 1f, 0.6f), Mathf.Lerp(tint.b, 1f, 0.6f), a * 0.9f);
                c.rectTransform.sizeDelta = new Vector2(size * 0.32f * a, c.rectTransform.sizeDelta.y);
            }
            return;
        }

        if (!burst)
        {
            burst = true;
            Bursts++;
            Sound("sfx_malicious_ice_break", "sfx_frozenking_death_crystal_break", "sfx_ice_destroyed");
            foreach (var c in cracks) c.enabled = false;
            icon.enabled = false;
            back.enabled = false;
        }
        // Burst progress runs from 0 to 1 over the remaining 0.67 s.
        var p = (t - CrackFor) / (Life - CrackFor);
        // The flash fades out by p = 0.4 while it grows from half to double size.
        flash.color = new Color(tint.r, tint.g, tint.b, Mathf.Clamp01(0.95f - p * 2.4f));
        flash.rectTransform.localScale = Vector3.one * (0.5f + p * 1.5f);
        foreach (var (srt, simg, vel, spin, spark) in shards)
        {
            // Position is relative to the root's center: velocity times p, minus a parabolic drop
            // of 2.2 sizes at p = 1.
            srt.anchoredPosition = vel * p + new Vector2(0f, -size * 2.2f * p * p);
            srt.transform.localRotation = Quaternion.Euler(0f, 0f, spin * p);
            // Sparks are gone by p = 0.625; shards stay opaque until p = 0.15 and fade to nothing
            // at the end.
            var a = spark ? Mathf.Clamp01(1f - p * 1.6f) : Mathf.Clamp01(1.15f - p);
            simg.color = spark
                ? new Color(Glint.r, Glint.g, Glint.b, a)
                : new Color(Mathf.Lerp(tint.r, 1f, p * 0.5f), Mathf.Lerp(tint.g, 1f, p * 0.5f), Mathf.Lerp(tint.b, 1f, p * 0.5f), a);
        }
    }

    /// <summary>
    /// Spawns the first prefab in the list that the scene knows and ignores the rest, so later
    /// names act as fallbacks; nothing plays before the scene exists.
    /// </summary>
    private static void Sound(params string[] names)
    {
        var zns = ZNetScene.instance;
        if (zns == null) return;
        foreach (var n in names)
        {
            var prefab = zns.GetPrefab(n);
            if (prefab == null) continue;
            // Placed at the camera, else at the local player, else at the world origin.
            var at = (GameCamera.instance != null)
                ? GameCamera.instance.transform.position
                : (Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);
            Instantiate(prefab, at, Quaternion.identity);
            return;
        }
    }

    private static Sprite Glow()
    {
        if (glow != null) return glow;
        var size = 64;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "PT_SigilGlow", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        var px = new Color32[size * size];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var fx = (x + 0.5f) / size * 2f - 1f;
                var fy = (y + 0.5f) / size * 2f - 1f;
                var d = Mathf.Sqrt(fx * fx + fy * fy);
                // Alpha falls from about 1 at the center to 0 at radius 1 and is squared for a
                // softer edge, so the corners stay fully transparent.
                var a = Mathf.Clamp01(1f - d);
                a *= a;
                px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return glow = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
    }

    /// <summary>A tapering potsherd, wide at its base and pointing up.</summary>
    private static Sprite Shard()
    {
        if (shard != null) return shard;
        var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "PT_SigilShard", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        var px = new Color32[32 * 32];
        for (var y = 0; y < 32; y++)
            for (var x = 0; x < 32; x++)
            {
                var nx = (y + 0.5f) / 32f;   // along the blade
                var ny = (x + 0.5f) / 32f;
                // half is the distance inside a triangle whose base is the bottom row and whose
                // tip is the top row; alpha ramps to full about 1.25 pixels in from its edges.
                var half = 0.5f * (1f - nx) - Mathf.Abs(ny - 0.5f);
                var a = half <= 0f ? (byte)0 : (byte)(Mathf.Clamp01(half * 32f * 0.8f) * 255f);
                // A glint down the middle, like light off cut glass.
                var rim = (byte)Mathf.Lerp(200f, 255f, Mathf.Clamp01(1f - Mathf.Abs(ny - 0.45f) * 6f));
                px[y * 32 + x] = new Color32(rim, rim, rim, a);
            }
        tex.SetPixels32(px);
        tex.Apply();
        return shard = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
    }

    private static Sprite Dot()
    {
        if (dot != null) return dot;
        var tex = new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = "PT_SigilDot", filterMode = FilterMode.Bilinear };
        var px = new Color32[64];
        // An opaque white 8-by-8 block; the crack bars stretch it into thin lines.
        for (var i = 0; i < 64; i++) px[i] = new Color32(255, 255, 255, 255);
        tex.SetPixels32(px);
        tex.Apply();
        return dot = Sprite.Create(tex, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 100f);
    }
}
