/*
 * Gives characters a glowing shell that shows their rarity, and empties the drop list of some
 * non-player characters. A RarityLook on each character checks every half second which rarity it
 * should show. On a change it destroys its shell objects and builds one copy of each eligible
 * renderer, sharing the mesh (or an inflated copy) and bones but drawn with one material per
 * rarity. Those materials, the shader loaded from the bundle, live tuning values and the list of
 * live components are static and shared by all characters. Tune and RefreshAll push changes into
 * shells already built, and Report sums up the state as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
public class RarityLook : MonoBehaviour
{
    /// <summary>
    /// Bundle path passed to Bundles.Shader with the shader name, on the first Shell call or by
    /// Report before that.
    /// </summary>
    public const string ShaderPath = "Assets/PT/Shaders/RarityShell.shader";

    private static Shader shader;
    /// <summary>
    /// Set on the first Shell call so the bundle lookup and support check run once per session; if
    /// they fail, shader stays null from then on.
    /// </summary>
    private static bool asked;
    /// <summary>
    /// Keeps the 'shader did not load' message to a single log line.
    /// </summary>
    private static bool complained;
    /// <summary>
    /// Selects the fallback path: an additive material over a mesh inflated along its normals, with
    /// the pulse computed on the CPU, instead of the bundle shader's own parameters.
    /// </summary>
    private static bool plain;
    /// <summary>
    /// Per-rarity look. Rarities missing here use the Rare entry (see Cut), and Core, RimGlow and
    /// Halo are later multiplied by the overlay strength.
    /// </summary>
    private static readonly Dictionary<ItemRarity, Dress> dresses = new Dictionary<ItemRarity, Dress> {
        { ItemRarity.Magic,     new Dress { Core = 0.035f, RimGlow = 0.16f, RimPower = 3.4f, Halo = 0.07f, Outline = 0.014f, Pulse = 0.025f, Speed = 1.6f } },
        { ItemRarity.Rare,      new Dress { Core = 0.050f, RimGlow = 0.22f, RimPower = 3.2f, Halo = 0.10f, Outline = 0.018f, Pulse = 0.040f, Speed = 2.2f } },
        { ItemRarity.Unique,    new Dress { Core = 0.075f, RimGlow = 0.30f, RimPower = 3.0f, Halo = 0.15f, Outline = 0.024f, Pulse = 0.060f, Speed = 2.8f } },
        { ItemRarity.Legendary, new Dress { Core = 0.100f, RimGlow = 0.40f, RimPower = 2.8f, Halo = 0.22f, Outline = 0.030f, Pulse = 0.080f, Speed = 3.2f } },
    };
    private static GameObject driver;
    private struct Dress { public float Core, RimGlow, RimPower, Halo, Outline, Pulse, Speed; }
    private class RarityPulse : MonoBehaviour
    {
        /// <summary>
        /// Re-dresses every cached material each frame on the fallback path, where the breathing
        /// pulse is baked into the colour from Time.time.
        /// </summary>
        private void Update()
        {
            if (!plain || shells.Count == 0) return;
            foreach (var kv in shells)
                if (kv.Value != null) Dressed(kv.Value, kv.Key);
        }
    }

    /// <summary>
    /// One material per rarity, shared by all characters and built lazily by Shell.
    /// </summary>
    private static readonly Dictionary<ItemRarity, Material> shells = new Dictionary<ItemRarity, Material>();
    /// <summary>
    /// Values set through Tune, keyed by shader property; they override the table in Dressed and
    /// the outline in Build for the rest of the session.
    /// </summary>
    private static readonly Dictionary<string, float> tuning = new Dictionary<string, float>();
    /// <summary>
    /// Every enabled RarityLook, so static calls can reach them all; entries may be destroyed
    /// objects, which Unity's null check catches.
    /// </summary>
    private static readonly List<RarityLook> living = new List<RarityLook>();
    /// <summary>
    /// Cached property ID for _Outline; -1 means it has not been looked up yet.
    /// </summary>
    private static int outlineId = -1;
    /// <summary>
    /// Inflated mesh copies keyed by source mesh ID and offset, so owners sharing a mesh share one
    /// copy; entries are never released.
    /// </summary>
    private static readonly Dictionary<string, Mesh> swollen = new Dictionary<string, Mesh>();

    private Character owner;
    private readonly List<GameObject> parts = new List<GameObject>();
    /// <summary>
    /// Rarity the current parts were built for; Common means there are no parts.
    /// </summary>
    private ItemRarity shown = ItemRarity.Common;
    private float nextLook;

    /// <summary>
    /// Returns the character's RarityLook, adding one if needed, or null for a null character.
    /// Awake runs inside AddComponent, before owner is set here, and already finds it through
    /// GetComponent.
    /// </summary>
    public static RarityLook Ensure(Character c)
    {
        if (c == null) return null;
        var l = c.gameObject.GetComponent<RarityLook>();
        if (l == null) { l = c.gameObject.AddComponent<RarityLook>(); l.owner = c; }
        return l;
    }

    /// <summary>
    /// Forces every shell to rebuild. Materials are re-dressed first, then each look is stripped
    /// and its shown rarity reset to Common, so the want == shown shortcut in Refresh cannot skip
    /// the rebuild. The loop runs backwards so removing a destroyed entry does not skip the next
    /// one.
    /// </summary>
    public static void RefreshAll()
    {
        foreach (var kv in shells)
            if (kv.Value != null) Dressed(kv.Value, kv.Key);
        for (int i = living.Count - 1; i >= 0; i--)
        {
            var l = living[i];
            if (l == null) { living.RemoveAt(i); continue; }
            l.Strip();
            l.shown = ItemRarity.Common;
            l.Refresh();
        }
    }

    private void Awake()
    {
        if (owner == null) owner = GetComponent<Character>();
    }
    private void OnEnable()
    {
        living.Add(this);
        // Zero makes the first Update after enabling check the rarity at once.
        nextLook = 0f;
    }
    /// <summary>
    /// Disabling only leaves the list; shell objects stay until Refresh or OnDestroy strips them.
    /// </summary>
    private void OnDisable() { living.Remove(this); }
    private void OnDestroy()
    {
        Strip();
        living.Remove(this);
    }

    private void Update()
    {
        if (Time.time < nextLook) return;
        nextLook = Time.time + 0.5f;
        Refresh();
    }

    /// <summary>
    /// Rebuilds only when the wanted rarity changes. With the overlay setting off the wanted rarity
    /// is Common, which strips the shell and builds nothing. If Build throws, partial shells are
    /// removed and shown goes back to Common, so the next check tries again.
    /// </summary>
    public void Refresh()
    {
        if (owner == null) { Strip(); return; }
        var want = CreatureRarity.ShowOverlay == null || CreatureRarity.ShowOverlay.Value
            ? CreatureRarity.Of(owner) : ItemRarity.Common;
        if (want == shown) return;
        Strip();
        // shown is set before building, so if Shell gives no material the look counts as shown
        // with no parts and is not retried until the rarity changes or RefreshAll runs.
        shown = want;
        if (want == ItemRarity.Common) return;
        try { Build(want); }
        catch (Exception e)
        {
            Strip();
            shown = ItemRarity.Common;
            LogOnce.Say("[Редкость]", "оболочка не собралась: " + e.Message, true);
        }
    }

    private void Build(ItemRarity r)
    {
        var mat = Shell(r);
        if (mat == null) return;
        Dress cut = Cut(r);

        // Owner size, clamped to 0.4..6, scales both the outline and the size limit for parts.
        float reach = Mathf.Clamp(Reach(), 0.4f, 6f);
        if (outlineId < 0) outlineId = Shader.PropertyToID("_Outline");
        var block = new MaterialPropertyBlock();
        // The outline goes in a per-renderer property block because the material is shared. Rare's
        // 0.018 at reach 2 gives 0.036, reach below 1 keeps 0.018, and the result never exceeds
        // 0.25.
        block.SetFloat(outlineId, Mathf.Min(0.25f, Live("_Outline", cut.Outline) * Mathf.Max(1f, reach)));

        foreach (var src in owner.GetComponentsInChildren<Renderer>(true))
        {
            // Skips earlier shells, named with the PT_Rarity prefix, so shells never get shells of
            // their own.
            if (src == null || src.gameObject.name.StartsWith("PT_Rarity", StringComparison.Ordinal)) continue;
            var sk = src as SkinnedMeshRenderer;
            var mf = sk == null ? src.GetComponent<MeshFilter>() : null;
            var mesh = sk != null ? sk.sharedMesh : (mf != null ? mf.sharedMesh : null);
            if (mesh == null) continue;

            // Слишком большие по сравнению с владельцем части (оружие, снаряжение) оболочку не получают.
            float bigness = src.bounds.extents.magnitude;
            // Example: reach 2 allows parts with extents up to 6.5, while any reach below about
            // 0.92 still allows up to 3.
            if (float.IsNaN(bigness) || float.IsInfinity(bigness) || bigness > Mathf.Max(3f, reach * 3.25f)) continue;

            if (plain)
            {
                // On the fallback path the outline is geometry: the mesh is swapped for a copy
                // pushed out along its normals, sized from the table rather than the tuned value.
                mesh = Fatten(mesh, Mathf.Min(0.25f, cut.Outline * Mathf.Max(1f, reach)));
                if (mesh == null) continue;
            }

            var shellGo = new GameObject("PT_RarityShell");
            // A sibling with the same local transform stays aligned with the source as the parent
            // moves.
            shellGo.transform.SetParent(src.transform.parent, false);
            shellGo.transform.localPosition = src.transform.localPosition;
            shellGo.transform.localRotation = src.transform.localRotation;
            shellGo.transform.localScale = src.transform.localScale;
            shellGo.layer = src.gameObject.layer;
            Renderer dress;
            if (sk != null)
            {
                var s = shellGo.AddComponent<SkinnedMeshRenderer>();
                s.sharedMesh = mesh;
                // Shared bones and root bone make the shell deform with the same animation as the
                // source.
                s.bones = sk.bones;
                s.rootBone = sk.rootBone;
                s.localBounds = sk.localBounds;
                s.updateWhenOffscreen = false;
                dress = s;
            }
            else
            {
                shellGo.AddComponent<MeshFilter>().sharedMesh = mesh;
                dress = shellGo.AddComponent<MeshRenderer>();
            }

            // One slot per source material, at least one, all holding the shell material, so every
            // submesh is covered.
            int count = Mathf.Max(1, src.sharedMaterials.Length);
            var mats = new Material[count];
            for (int i = 0; i < count; i++) mats[i] = mat;
            dress.sharedMaterials = mats;
            dress.SetPropertyBlock(block);
            dress.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            dress.receiveShadows = false;
            dress.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            dress.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            parts.Add(shellGo);
        }
    }

    /// <summary>
    /// Extents magnitude of the owner's collider, else of the first non-shell renderer, else 1.
    /// </summary>
    private float Reach()
    {
        var col = owner.GetComponent<Collider>();
        if (col != null) return col.bounds.extents.magnitude;
        foreach (var r in owner.GetComponentsInChildren<Renderer>(true))
            if (r != null && !r.gameObject.name.StartsWith("PT_Rarity", StringComparison.Ordinal))
                return r.bounds.extents.magnitude;
        return 1f;
    }

    /// <summary>
    /// Destroy is deferred to the end of the frame, while the list is cleared at once.
    /// </summary>
    private void Strip()
    {
        for (int i = 0; i < parts.Count; i++)
            if (parts[i] != null) Destroy(parts[i]);
        parts.Clear();
    }

    /// <summary>
    /// Multi-line status text: bundle state, shader and its support, which path is used, how many
    /// live looks show a rarity with how many parts, and each cached material's colour and outline.
    /// </summary>
    public static string Report()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("бандл: ").Append(Bundles.Loaded != null ? "загружен" : "НЕ загружен");
        sb.Append("; в нём: ").Append(Bundles.Names().Length).Append(" ассетов");
        // Before Shell has run, the report looks the shader up for itself and leaves the one-time
        // lookup and its support check to Shell.
        var seen = asked ? shader : Bundles.Shader(ShaderPath, "PoV/RarityShell");
        sb.Append("\nшейдер: ").Append(seen != null ? seen.name : "<нет>");
        if (seen != null) sb.Append(", поддержан: ").Append(seen.isSupported ? "да" : "НЕТ").Append(", проходов: ").Append(seen.passCount);
        sb.Append("\nдорога: ").Append(plain ? "запасная (аддитивный по раздутому мешу)" : "своя");
        int shelled = 0, parts = 0;
        foreach (var l in living)
        {
            if (l == null || l.shown == ItemRarity.Common) continue;
            shelled++; parts += l.parts.Count;
        }
        sb.Append("\nпомеченных рядом: ").Append(shelled).Append(", частей оболочки: ").Append(parts);
        foreach (var kv in shells)
            if (kv.Value != null)
                sb.Append("\n  ").Append(kv.Key).Append(": цвет ").Append(kv.Value.GetColor("_Color"))
                  .Append(", outline ").Append(kv.Value.GetFloat("_Outline").ToString("0.###"));
        return sb.ToString();
    }

    /// <summary>
    /// Sets a shader value by short keyword and returns false for an unknown one. The value is kept
    /// for later materials and written into every cached material now. For the outline it also sets
    /// the raw value on every existing shell part, without the reach scaling Build applies, until
    /// the next rebuild.
    /// </summary>
    public static bool Tune(string what, float value)
    {
        string prop = what == "outline" ? "_Outline"
                     : what == "core" ? "_Core"
                     : what == "rim" ? "_RimGlow"
                     : what == "halo" ? "_Halo"
                     : what == "rimpow" ? "_RimPower"
                     : what == "pulse" ? "_Pulse"
                     : what == "far" ? "_Far"
                     : what == "reach" ? "_Reach"
                     : null;
        if (prop == null) return false;
        tuning[prop] = value;
        foreach (var kv in shells)
            if (kv.Value != null) kv.Value.SetFloat(prop, value);
        if (prop == "_Outline")
        {
            if (outlineId < 0) outlineId = Shader.PropertyToID("_Outline");
            var block = new MaterialPropertyBlock();
            block.SetFloat(outlineId, value);
            foreach (var l in living)
            {
                if (l == null) continue;
                foreach (var p in l.parts)
                {
                    var r = p != null ? p.GetComponent<Renderer>() : null;
                    if (r != null) r.SetPropertyBlock(block);
                }
            }
        }
        return true;
    }

    private static float Strength()
    {
        // Overlay strength setting, or 1 when the setting is absent.
        return CreatureRarity.OverlayStrength != null ? CreatureRarity.OverlayStrength.Value : 1f;
    }
    private static float Live(string property, float fallback)
    {
        float v;
        return tuning.TryGetValue(property, out v) ? v : fallback;
    }

    /// <summary>
    /// Rarities without a table entry, such as Common, take Rare's look.
    /// </summary>
    private static Dress Cut(ItemRarity r)
    {
        Dress d;
        return dresses.TryGetValue(r, out d) ? d : dresses[ItemRarity.Rare];
    }

    /// <summary>
    /// Returns the cached material for a rarity or builds it. The first call loads the shader and
    /// drops it if this GPU does not support it; without a shader every later call returns null,
    /// since asked stays true.
    /// </summary>
    private static Material Shell(ItemRarity r)
    {
        Material m;
        if (shells.TryGetValue(r, out m) && m != null) return m;

        if (!asked)
        {
            asked = true;
            shader = Bundles.Shader(ShaderPath, "PoV/RarityShell");
            // Шейдер есть, а поддержки нет: так бывает у старого ГПУ и в облачном стриминге.
            if (shader != null && !shader.isSupported)
            {
                LogOnce.Say("[Редкость]", "свой шейдер не поддержан этой машиной - ухожу на запасной", true);
                shader = null;
            }
            if (shader == null)
            {
                plain = false;
                if (!complained)
                {
                    complained = true;
                    LogOnce.Say("[Редкость]", "свой шейдер не загрузился - оболочка отключена до следующего запуска", true);
                }
                return null;
            }
        }
        if (shader == null) return null;

        m = new Material(shader) { name = "PT_Rarity_" + Rarity.Of(r).Id };
        if (plain)
        {
            m.mainTexture = Texture2D.whiteTexture;
            // Queue 3010 draws just after Unity's standard transparent queue of 3000; depth writes
            // are switched off when the shader exposes them.
            m.renderQueue = 3010;
            if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
        }
        Dressed(m, r);
        shells[r] = m;
        return m;
    }

    /// <summary>
    /// Copies a readable mesh and moves each vertex by 'by' along its normal, in mesh units; an
    /// offset of 0.036 gives the key '&lt;id&gt;:36'. Missing or mismatched normals are
    /// recalculated, and if that fails the copy is destroyed and null returned.
    /// UploadMeshData(false) keeps the copy readable.
    /// </summary>
    private static Mesh Fatten(Mesh source, float by)
    {
        string key = source.GetInstanceID() + ":" + Mathf.RoundToInt(by * 1000f);
        Mesh m;
        if (swollen.TryGetValue(key, out m) && m != null) return m;
        try
        {
            m = Instantiate(source);
            m.name = "PT_Rarity_" + source.name;
            var v = m.vertices;
            var n = m.normals;
            if (n == null || n.Length != v.Length) { m.RecalculateNormals(); n = m.normals; }
            if (n == null || n.Length != v.Length) { Destroy(m); return null; }
            for (int i = 0; i < v.Length; i++) v[i] += n[i] * by;
            m.vertices = v;
            m.RecalculateBounds();
            m.UploadMeshData(false);
            swollen[key] = m;
            return m;
        }
        catch (Exception e)
        {
            // Меш владельца закрыт на чтение (Read/Write off), раздуть его негде, и оболочки не будет.
            LogOnce.Say("[Редкость]", "меш закрыт на чтение, запасная оболочка не строится: " + e.Message, true);
            return null;
        }
    }

    /// <summary>
    /// Creates the RarityPulse driver once; DontDestroyOnLoad keeps it across scene loads.
    /// </summary>
    private static void Pulse()
    {
        if (driver != null) return;
        driver = new GameObject("PT_RarityPulse");
        DontDestroyOnLoad(driver);
        driver.AddComponent<RarityPulse>();
    }

    /// <summary>
    /// Unique and Legendary keep their hue but get full saturation and brightness; other rarities
    /// use the colour unchanged.
    /// </summary>
    private static Color ShellHue(ItemRarity r)
    {
        Color c = CreatureRarity.Hue(r);
        if (r != ItemRarity.Unique && r != ItemRarity.Legendary) return c;
        float h, s, v;
        Color.RGBToHSV(c, out h, out s, out v);
        return Color.HSVToRGB(h, 1f, 1f);
    }

    // Общий путь для обоих режимов: сила оттенка считается одинаково, а живые настройки ложатся поверх.
    private static void Dressed(Material m, ItemRarity r)
    {
        var cut = Cut(r);
        float str = Strength();
        if (plain)
        {
            // breath swings between 1 - Pulse and 1: for Magic, 0.975 to 1 at speed 1.6.
            float breath = 1f - cut.Pulse + cut.Pulse * (0.5f + 0.5f * Mathf.Sin(Time.time * cut.Speed));
            // Base alpha grows by 0.05 per enum step, e.g. 0.18 for value 2, then scales by
            // strength and breath; the colour is premultiplied by it.
            float alpha = Mathf.Clamp01(0.08f + 0.05f * (int)r) * str * breath;
            var tint = ShellHue(r) * alpha;
            tint.a = alpha;
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", tint);
            if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
            return;
        }

        // Core, RimGlow and Halo scale with overlay strength; outline, rim power, pulse and speed
        // do not.
        m.SetColor("_Color", ShellHue(r));
        m.SetFloat("_Outline", cut.Outline);
        m.SetFloat("_Core", cut.Core * str);
        m.SetFloat("_RimGlow", cut.RimGlow * str);
        m.SetFloat("_RimPower", cut.RimPower);
        m.SetFloat("_Halo", cut.Halo * str);
        m.SetFloat("_Pulse", cut.Pulse);
        m.SetFloat("_Speed", cut.Speed);
        if (m.HasProperty("_Far")) m.SetFloat("_Far", 0f);
        if (m.HasProperty("_Near")) m.SetFloat("_Near", 12f);
        if (m.HasProperty("_Reach")) m.SetFloat("_Reach", 60f);
        // Живая ручка побеждает вшитое в бандл.
        foreach (var kv in tuning)
            if (m.HasProperty(kv.Key)) m.SetFloat(kv.Key, kv.Value);
    }
}

public static class RarityLoot
{
    /// <summary>
    /// Scales a drop count and rounds the fraction at random, keeping the expected value: 3 at
    /// scale 1.5 is 4.5, giving 4, or 5 half the time. Non-positive amounts and scales up to 1 come
    /// back unchanged.
    /// </summary>
    public static int ScaleAmount(int amount, float scale)
    {
        if (amount <= 0 || scale <= 1f) return amount;
        float scaled = amount * scale;
        int whole = Mathf.FloorToInt(scaled);
        return whole + ((UnityEngine.Random.value < scaled - whole) ? 1 : 0);
    }

    /// <summary>
    /// True for non-player characters matched by any of the three checks.
    /// </summary>
    internal static bool NoTable(Character c)
    {
        return c != null && !c.IsPlayer()
            && (RarityMods2.IsHalf(c) || MonolithBoss.IsMinion(c) || RarityMods3.IsMinion(c));
    }

    /// <summary>
    /// Runs ahead of other prefixes. For such characters it returns an empty drop list and skips
    /// the original; otherwise, and for a null instance, the original runs.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    private static class CharacterDrop_GenerateDropList_NoTable
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            if (__instance == null || !NoTable(__instance.m_character)) return true;
            __result = new List<KeyValuePair<GameObject, int>>();
            return false;
        }
    }

}
}
