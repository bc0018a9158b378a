using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

// Paints a blight mob red. The mob key is set on the ZDO after spawn, so Update keeps checking
// until it is there; each runic texture then gets a red copy.
public sealed class BlightLook : MonoBehaviour
{
    private ZNetView nview;
    private bool red;
    private float next;
    private float until;

    // Greydwarf prefabs look for their own drawn textures first.
    private bool greydwarf;

    private void Awake()
    {
        if (Env.Headless) { enabled = false; return; }
        nview = GetComponent<ZNetView>();
        string prefab = Utils.GetPrefabName(gameObject);
        // "PT_Runic" without the underscore marks the greydwarf prefabs; "PT_Runic_..." ones count
        // as kin.
        greydwarf = prefab.StartsWith("PT_Runic", StringComparison.Ordinal) && !prefab.StartsWith("PT_Runic_", StringComparison.Ordinal);
    }

    private void Update()
    {
        if (Time.time < next) return;
        // Polls every half second until painted, for eight seconds after painting to catch
        // renderers added late, then every four seconds.
        next = Time.time + (red && Time.time > until ? 4f : 0.5f);
        if (nview == null || !nview.IsValid()) return;
        if (!red)
        {
            // Not decided yet: only a blight mob is painted.
            if (!nview.GetZDO().GetBool(BlightMist.MobKey, false)) return;
            red = true;
            until = Time.time + 8f;
            if (nview.GetZDO().GetBool(BlightMist.WardenKey, false))
            {
                // The warden takes the Mist Mother's name.
                Character c = GetComponent<Character>();
                // Renamed only once, when the mob is first found to be a blight mob.
                if (c != null) c.m_name = MistMother.Title;
            }
        }
        try { Paint(); }
        catch (Exception e) { LogOnce.Say("blight-look", "[Blight] look: " + e.Message, true); enabled = false; }
    }

    private void Paint()
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
            Material[] mats = r.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                // Copies already end in "_Blight", so a second pass over the same renderer leaves
                // them alone.
                if (m == null || !m.name.StartsWith("PT_Runic", StringComparison.Ordinal) || m.name.EndsWith("_Blight", StringComparison.Ordinal)) continue;
                mats[i] = Copy(m, greydwarf);
                changed = true;
            }
            // The array from sharedMaterials is a copy, so it must be assigned back to take
            // effect.
            if (changed) r.sharedMaterials = mats;
        }
    }

    private static readonly Color Red = new Color(1f, 0.16f, 0.12f, 1f);
    private static readonly Dictionary<Material, Material> copies = new Dictionary<Material, Material>();
    private static readonly Dictionary<string, Texture2D> shifted = new Dictionary<string, Texture2D>();

    // Loaded drawn textures by resource name, null where there is none.
    private static readonly Dictionary<string, Texture2D> drawn = new Dictionary<string, Texture2D>();

    // The drawn blight version of a runic texture: an embedded resource of this assembly, not a game
    // asset. An emission map only counts when named "-emission" and looks for its "-red" version.
    internal static Texture2D Drawn(Texture2D source, bool emission, bool greydwarf)
    {
        if (source == null || !source.name.StartsWith("PT_Runic_", StringComparison.Ordinal)) return null;
        string look = source.name.Substring("PT_Runic_".Length);
        if (emission)
        {
            look = look.EndsWith("-emission", StringComparison.Ordinal) ? look + "-red" : null;
        }
        if (look == null) return null;
        // The own race's drawings are tried first, then the other race's.
        string first = greydwarf ? "PassiveTree.blight-greydwarf." : "PassiveTree.blight-kin.";
        string second = greydwarf ? "PassiveTree.blight-kin." : "PassiveTree.blight-greydwarf.";
        // For each race, PNG is tried before JPG.
        return Load(first + look + ".png", emission, source) ?? Load(first + look + ".jpg", emission, source)
            ?? Load(second + look + ".png", emission, source) ?? Load(second + look + ".jpg", emission, source);
    }

    internal static Texture2D Load(string resource, bool linear = false, Texture2D like = null)
    {
        if (drawn.TryGetValue(resource, out Texture2D made)) return made;
        using (var s = typeof(BlightLook).Assembly.GetManifestResourceStream(resource))
        {
            // Missing resources are cached as null too, so the lookup is done only once per name.
            if (s == null) return drawn[resource] = null;
            byte[] data = new byte[s.Length]; int u = 0, r;
            while (u < data.Length && (r = s.Read(data, u, data.Length - u)) > 0) u += r;
                // The 2x2 size is replaced when the image is decoded; emission maps load as linear
                // data.
                Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = "PT_Blight_" + resource };
                t.anisoLevel = 2;
                if (like != null) { t.wrapMode = like.wrapMode; t.filterMode = like.filterMode; }
                if (!RunicKin.DecodeImage(t, data)) { UnityEngine.Object.Destroy(t); return drawn[resource] = null; }
                // Compression needs both sides to be multiples of 4.
                if (t.width % 4 == 0 && t.height % 4 == 0) t.Compress(true);
                t.Apply(false, true);
                RunicKin.Own(t);
                return drawn[resource] = t;
        }
    }


    // Without a drawn version: the blue parts of the runic texture turn red; skin and other colours
    // are left as they are.
    private static Texture2D Shift(Texture2D source, bool linear)
    {
        if (source == null) return null;
        string key = source.name;
        if (shifted.TryGetValue(key, out var made)) return made;
        if (!key.StartsWith("PT_Runic_", StringComparison.Ordinal)) return shifted[key] = null;
        string look = key.Substring("PT_Runic_".Length);
        // The source drawings of both races count.
        var asm = typeof(BlightLook).Assembly;
        var raw = asm.GetManifestResourceStream("PassiveTree.runic-kin." + look + ".png")
                  ?? asm.GetManifestResourceStream("PassiveTree.runic-kin." + look + ".jpg")
                  ?? asm.GetManifestResourceStream("PassiveTree.runic-greydwarf." + look + ".png");
        if (raw == null) return shifted[key] = null;
        using (raw)
        {
            // Reads until the array is full or the stream ends early; one Read call may return
            // fewer bytes than asked.
            byte[] data = new byte[raw.Length]; int u = 0, r; while (u < data.Length && (r = raw.Read(data, u, data.Length - u)) > 0) u += r;
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = "PT_Blight_" + look };
            t.wrapMode = source.wrapMode; t.filterMode = source.filterMode; t.anisoLevel = 2;
            if (!RunicKin.DecodeImage(t, data)) { UnityEngine.Object.Destroy(t); return shifted[key] = null; }
            var px = t.GetPixels32();
            bool any = false;
            for (int i = 0; i < px.Length; i++)
            {
                Color32 p = px[i];
                // Blue pixels only.
                if (p.b <= p.r + 24 || p.b < 60) continue;
                Color.RGBToHSV(p, out float h, out float s, out float v);
                if (h < 0.42f || h > 0.72f || s < 0.2f) continue;
                // Hue 0.55 maps to 0.995, and each 0.01 of hue away from it moves the result by
                // only 0.0015, so blue 0.42..0.72 lands near red (about 0.975..1.02, wrapped into
                // 0..1) and keeps its shading.
                Color32 q = Color.HSVToRGB(Mathf.Repeat(0.995f + (h - 0.55f) * 0.15f, 1f), Mathf.Min(1f, s * 1.05f), v);
                q.a = p.a; px[i] = q; any = true;
            }
            // No blue pixel found: the source itself is cached and returned, so the material keeps
            // its own texture.
            if (!any) { UnityEngine.Object.Destroy(t); return shifted[key] = source; }
            t.SetPixels32(px);
            // Mipmaps are rebuilt from the recoloured pixels first; the later Apply with no
            // mipmaps makes the texture no longer readable.
            t.Apply(true, false);
            if (t.width % 4 == 0 && t.height % 4 == 0) { t.Compress(true); t.Apply(false, true); }
            else t.Apply(false, true);
            RunicKin.Own(t);
            return shifted[key] = t;
        }
    }

    // Bluish colours turn red at the same brightness; anything else is left alone.
    private static Color Reddened(Color c)
    {
        float top = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        // Only colours whose blue exceeds red by at least 15% of the brightest channel count as
        // bluish.
        if (c.b - c.r < 0.15f * top) return c;
        // Brightness is kept through the top channel: (0.2, 0.4, 0.8) has top 0.8 and becomes
        // (0.8, 0.128, 0.096).
        return new Color(Red.r * top, Red.g * top, Red.b * top, c.a);
    }

    // A red copy of a material: drawn textures where there are some, shifted ones otherwise. A drawn
    // emission map glows white; any other emission colour is reddened.
    private static Material Copy(Material m, bool greydwarf)
    {
        // A cached copy that Unity has destroyed compares equal to null and is made again.
        if (copies.TryGetValue(m, out var made) && made != null) return made;
        var c = new Material(m) { name = m.name + "_Blight" };

        // A drawn emission map is already red, so its colour is not reddened again.
        bool drawnRed = false;
        foreach (string prop in new[] { "_MainTex", "_EmissionMap" })
        {
            if (!c.HasProperty(prop)) continue;
            var src = c.GetTexture(prop) as Texture2D;
            bool emission = prop == "_EmissionMap";
            var drawnTex = Drawn(src, emission, greydwarf);
            if (drawnTex != null)
            {
                drawnRed |= emission;
            }
            else
            {
                // Emission maps are shifted as linear textures, the main texture as sRGB.
                drawnTex = Shift(src, emission);
            }
            if (drawnTex != null)
            {
                c.SetTexture(prop, drawnTex);
                // Keeps mainTexture in line with the _MainTex set just above.
                if (prop == "_MainTex") c.mainTexture = drawnTex;
            }
        }
        if (c.HasProperty("_EmissionColor"))
        {
            // The drawn red map carries the colour itself, so the emission colour is only
            // brightened to white.
            c.SetColor("_EmissionColor", drawnRed ? Color.white * 2.2f : Reddened(c.GetColor("_EmissionColor")));
        }
        // A bluish tint turns red too.
        if (c.HasProperty("_Color"))
        {
            Color mc = c.GetColor("_Color");
            // This is a stricter test than Reddened uses on its own: blue must exceed red by more
            // than 0.2.
            if (mc.b > mc.r + 0.2f) c.SetColor("_Color", Reddened(mc));
        }
        RunicKin.Own(c);
        return copies[m] = c;
    }
}
