/*
 * Keeps one ward host under the health bar's parent, built from four full-stretch graphic layers:
 * glass, runes, embers and shards. Each frame the HUD calls Sync with the bar's RectTransform and
 * the shield's fill, charging flag and visibility. Sync builds the host when needed, copies the
 * bar's layout and moves the host to the top of its siblings. It then pushes the fill and an eased
 * charge to the layers. Hit drives flashes and shard bursts from the fill of the last Sync, Span
 * and State read the host's rect, and the rune option decides which layers may draw.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

/// The ward over the health line: a glass band with runes and embers over it and shards on hits.
/// State is fed from the HUD, which knows the fill and the charging flag; the layers animate
/// on their own between syncs.
public static class RuneShield
{
    static RectTransform root;
    static RuneShieldGlass glass;
    static RuneShieldRunes runes;
    static RuneShieldEmbers embers;
    static RuneShieldShards shards;
    static float held;                 // last synced share, 0..1, read by Hit/Span/State
    /// <summary>
    /// Records whether State has been logged for the current host; it is reset on every rebuild, so
    /// each new host logs once.
    /// </summary>
    static bool told;

    // What the host was last laid out from: it is re-laid only when one of these changes.
    static RectTransform laidRoot;
    static RectTransform laidSrc;
    static float laidWidth;
    static Vector2 laidMin, laidMax, laidPivot, laidPos, laidSize;

    public static bool Alive => root != null && glass != null;

    /// `fullWidth` times the clamped `span` is the host's width, `share` the shield's fill 0..1,
    /// `show` whether the HUD wants a shield drawn at all this frame.
    public static void Sync(RectTransform src, float fullWidth, float span, float share, bool charging, bool show)
    {
        if (src == null || src.parent == null) return;
        // A missing host, or one under a different parent, is replaced by a newly built one.
        if (root == null || root.parent != src.parent) { if (root != null) UnityEngine.Object.Destroy(root.gameObject); Build(src.parent); told = false; }
        if (root == null) return;
        // Span is clamped to 0.02..3, so a bar 200 wide with span 0.5 gives a host 100 wide, and
        // span 5 gives 600.
        var width = fullWidth * Mathf.Clamp(span, 0.02f, 3f);
        // The host copies the bar's layout and then takes its own width.
        if (root != laidRoot || src != laidSrc || width != laidWidth ||
            !src.anchorMin.Equals(laidMin) || !src.anchorMax.Equals(laidMax) || !src.pivot.Equals(laidPivot) ||
            !src.anchoredPosition.Equals(laidPos) || !src.sizeDelta.Equals(laidSize))
        {
            root.anchorMin = src.anchorMin;
            root.anchorMax = src.anchorMax;
            root.pivot = src.pivot;
            root.anchoredPosition = src.anchoredPosition;
            root.sizeDelta = src.sizeDelta;
            // After the copy only the horizontal size is overridden, so height and position still
            // follow the bar.
            root.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            laidRoot = root; laidSrc = src; laidWidth = width;
            laidMin = src.anchorMin; laidMax = src.anchorMax; laidPivot = src.pivot;
            laidPos = src.anchoredPosition; laidSize = src.sizeDelta;
        }
        // In UI the later siblings draw on top, so keeping the host last puts the ward over the
        // bar.
        if (root.GetSiblingIndex() != root.parent.childCount - 1) root.SetAsLastSibling();

        held = Mathf.Clamp01(share);
        glass.Fill = held;
        runes.Fill = held;
        embers.Fill = held;
        var target = charging ? 1f : 0f;
        // Charge eases toward 1 while charging and back to 0 otherwise at 2.5 per second, so a
        // full swing takes 0.4 seconds; the other layers copy it.
        glass.Charge = Mathf.MoveTowards(glass.Charge, target, Time.unscaledDeltaTime * 2.5f);
        runes.Charge = glass.Charge;
        embers.Charge = glass.Charge;

        var full = Plugin.ShieldRunes.Value;
        glass.enabled = show;
        runes.enabled = full && show;
        embers.enabled = full && show;
        // Shards stay enabled whenever the rune option is on, even while show is false.
        shards.enabled = full;
        root.gameObject.SetActive(true);
        if (show && !told) { told = true; Plugin.Log.LogInfo(State()); }
    }

    /// The blow that just hit the shield; `share` is how deep it bit, `broke` when it went to
    /// nothing. The glass flashes and shards burst from the shield.
    public static void Hit(float share, bool broke)
    {
        if (!Alive) return;
        // Flash grows by 0.35, plus up to 1.6 for the depth, plus 0.5 on a break, capped at 1; a
        // hit with share 0.2 adds 0.67.
        glass.Flash = Mathf.Min(1, glass.Flash + .35f + Mathf.Clamp01(share) * 1.6f + (broke ? .5f : 0f));
        if (!Plugin.ShieldRunes.Value) return;
        // A break scatters 18 to 30 shards over the whole filled part, from 0 to held.
        if (broke) shards.Burst(0f, held, 18 + Mathf.RoundToInt(Mathf.Clamp01(share) * 12f), 1.35f);
        else
        {
            // The strip torn off runs along the cut: its inner edge is the fill minus a glyph band.
            var band = root.rect.height * 0.8f / Mathf.Max(1f, root.rect.width);
            shards.Burst(Mathf.Max(0f, held - band), held, 5 + Mathf.RoundToInt(Mathf.Clamp01(share) * 16f), 1f);
        }
    }

    /// The shield's span in world space: its start point, the middle of the filled part and
    /// the unit axis along the bar.
    public static bool Span(out Vector3 start, out Vector3 mid, out Vector3 axis)
    {
        mid = start = Vector3.zero; axis = Vector3.right;
        if (!Alive || !root.gameObject.activeInHierarchy) return false;
        var r = root.rect;
        var a = root.TransformPoint(new Vector3(r.xMin, r.center.y, 0f));
        var b = root.TransformPoint(new Vector3(r.xMax, r.center.y, 0f));
        var d = b - a;
        // A host shorter than one world unit end to end reports no span.
        if (d.sqrMagnitude < 1f) return false;
        start = a;
        axis = d.normalized;
        // Half the fill puts mid at the centre of the filled part, so held 0.6 places it 30
        // percent along.
        mid = Vector3.Lerp(a, b, held * .5f);
        return true;
    }

    public static string State()
    {
        if (!Alive) return "[Runic shield] no layer: the health bar is not built yet";
        var host = root.GetComponentInParent<Canvas>();
        var rect = root.rect;
        return $"[Runic shield] bar {rect.width:0}x{rect.height:0}, shield {rect.width * held:0} px, " +
            $"canvas {(host != null ? host.name + " " + host.renderMode : "none")}, " +
            $"layer {LayerMask.LayerToName(root.gameObject.layer)}, scale {root.lossyScale.x:0.00}, " +
            $"vertices: glass {glass.Verts}, runes {runes.Verts}, edge {embers.Verts}, shards {shards.Verts}, " +
            $"rune sheet {(UiKit.RuneAtlas != null ? "yes" : "not loaded")}";
    }

    public static Transform Host => root;

    /// A light hit, enough to watch the burst.
    public static void Demo() => Hit(0.35f, false);

    static void Build(Transform parent)
    {
        var go = new GameObject("PT_RuneShield", typeof(RectTransform));
        root = (RectTransform)go.transform;
        root.SetParent(parent, false);
        // The host takes the layer of the bar's parent, so it sits on the same layer as the bar.
        go.layer = parent.gameObject.layer;
        glass = Layer<RuneShieldGlass>("Glass");
        runes = Layer<RuneShieldRunes>("Runes");
        embers = Layer<RuneShieldEmbers>("Embers");
        shards = Layer<RuneShieldShards>("Shards");
    }

    /// One full-stretch layer child of the host.
    static T Layer<T>(string name) where T : Graphic
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(T));
        var t = (RectTransform)go.transform;
        t.SetParent(root, false);
        go.layer = root.gameObject.layer;
        // Full anchors with zero offsets make each layer fill the host, so all four share its
        // rect.
        t.anchorMin = Vector2.zero; t.anchorMax = Vector2.one;
        t.offsetMin = Vector2.zero; t.offsetMax = Vector2.zero;
        return go.GetComponent<T>();
    }
}

/// The ward's blue colour ramp.
static class ShieldInk
{
    public static readonly Color Deep = new Color32(22, 86, 160, 255);   // #1656A0
    public static readonly Color Lit = new Color32(86, 200, 255, 255);   // #56C8FF
    public static readonly Color Hot = new Color32(228, 252, 255, 255);  // #E4FCFF
}

/// The crimson ramp: a blood band up to a pale hot edge.
static class CrimsonInk
{
    /// <summary>
    /// Lit equals the Ink of the Corruption title style, so the crimson band and the crimson titles
    /// share one red.
    /// </summary>
    public static readonly Color Deep = new Color32(120, 14, 22, 255);
    public static readonly Color Lit = new Color32(235, 59, 66, 255);
    public static readonly Color Hot = new Color32(255, 196, 180, 255);
}

/// The mirror ramp: gunmetal through bright steel to near white.
static class MirrorInk
{
    public static readonly Color Deep = new Color32(58, 66, 78, 255);    // #3A424E
    public static readonly Color Lit = new Color32(164, 180, 198, 255);
    public static readonly Color Hot = new Color32(236, 244, 255, 255);
}
