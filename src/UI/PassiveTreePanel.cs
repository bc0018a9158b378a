using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using PassiveTree;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using PassiveTree.UI;
namespace PassiveTree.UI;

/// <summary>
/// Set semantics with insertion order kept. Add returns false for a duplicate, and Remove returns
/// false for an id that is absent.
/// </summary>
internal sealed class OrderedNodeSelection : IEnumerable<string> {
    readonly HashSet<string> ids = new HashSet<string>();
    readonly List<string> order = new List<string>();
    public int Count { get { return order.Count; } }
    public bool Contains(string id) { return ids.Contains(id); }
    public bool Add(string id) {
        if (!ids.Add(id)) return false;
        order.Add(id); return true;
    }
    public bool Remove(string id) {
        if (!ids.Remove(id)) return false;
        // List.Remove is linear in the count. It is only reached after the hash set confirms the
        // id is present.
        order.Remove(id); return true;
    }
    public void Clear() { ids.Clear(); order.Clear(); }
    public IEnumerator<string> GetEnumerator() { return order.GetEnumerator(); }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
}
internal sealed class AllocationSequence {
    readonly Queue<string> queue = new Queue<string>();
    readonly HashSet<string> waiting = new HashSet<string>();
    double next;
    public const double Interval = 0.12;
    public bool Contains(string id) { return waiting.Contains(id); }
    public int Count { get { return queue.Count; } }
    public void Enqueue(IEnumerable<string> ids, double now) {
        // The pace is only reset when the queue was empty beforehand. Adding to a queue that is
        // still draining keeps the current schedule.
        bool empty = queue.Count == 0;
        // The waiting set drops ids that are already queued, so the same node is never queued
        // twice.
        foreach (string id in ids) if (waiting.Add(id)) queue.Enqueue(id);
        // Math.Max keeps a pending delay from the last take, so a fresh batch cannot start sooner
        // than Interval after it.
        if (empty) next = Math.Max(next, now);
    }
    public bool TryTake(double now, out string id) {
        id = null;
        // The small epsilon lets a take that is due exactly at next go through despite
        // floating-point rounding.
        if (queue.Count == 0 || now + .0000001 < next) return false;
        // Each take moves the next allowed time to now plus Interval, so unlocks come at most one
        // every 0.12 seconds, even if several frames pass.
        id = queue.Dequeue(); waiting.Remove(id); next = now + Interval; return true;
    }
    public void Clear() { queue.Clear(); waiting.Clear(); next = 0; }
}

internal sealed class AllocationSound : MonoBehaviour {
    AudioSource source;
    AudioClip clip;

    void Awake() {
        try {
            using (Stream s = typeof(AllocationSound).Assembly.GetManifestResourceStream("PassiveTree.allocation-impact.pcm")) {
                if (s == null) throw new InvalidDataException("Missing allocation sound");
                using (BinaryReader r = new BinaryReader(s)) {
                    // Reads the resource as raw 16-bit little-endian PCM samples. The sample count
                    // comes from the byte length, so an odd trailing byte is dropped, and checked
                    // throws if the stream is longer than an int can hold.
                    int n = checked((int)s.Length) / sizeof(short);
                    float[] data = new float[n];
                    for (int i = 0; i < n; i++) data[i] = r.ReadInt16() / 32768f;
                    // The samples are interleaved stereo at 48 kHz, so the clip length is per
                    // channel. For example, 96000 samples make 48000 frames, which is one second.
                    clip = AudioClip.Create("Tree allocation impact", n / 2, 2, 48000, false);
                    // SetData is looked up by reflection for the (float[], int) overload, and its
                    // bool result decides success. A missing overload or a false result is
                    // reported as a load failure.
                    MethodInfo set = typeof(AudioClip).GetMethod("SetData", new Type[] { typeof(float[]), typeof(int) });
                    if (set == null || !(bool)set.Invoke(clip, new object[] { data, 0 })) throw new InvalidDataException("Cannot load allocation sound");
                }
            }
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 0;
            source.dopplerLevel = 0;
            source.priority = 100;
        } catch (Exception e) {
            if (Plugin.Log != null) Plugin.Log.LogWarning("Звук подтверждения узла: " + e.Message);
        }
    }

    public void Play() {
        if (source == null || clip == null || !Plugin.TreeSounds.Value || Player.m_localPlayer == null) return;
        AudioMixerGroup group = AudioMan.m_instance != null ? AudioMan.m_instance.m_guiMixer : null;
        source.outputAudioMixerGroup = group;
        // When routed through the GUI mixer, the mixer applies the volume. Without a mixer group,
        // the SFX volume is applied directly.
        source.volume = group != null ? 1f : AudioMan.GetSFXVolume();
        source.PlayOneShot(clip, .55f);
    }
    public void Stop() { if (source != null) source.Stop(); }
    void OnDisable() { Stop(); }
    /// <summary>
    /// Turning the sound setting off cuts any clip that is still playing, not just future plays.
    /// </summary>
    void Update() { if (source != null && !Plugin.TreeSounds.Value) source.Stop(); }
    /// <summary>
    /// The clip was created at runtime, so it is destroyed here along with the component.
    /// </summary>
    void OnDestroy() { Stop(); if (clip != null) UnityEngine.Object.Destroy(clip); }
}
public static class AltarIcons {
    static RectTransform row;
    static Image shardIcon, bloodIcon;
    static TMPro.TextMeshProUGUI shardText, bloodText;

    static void Paint(Hud hud, Player p) {
        var st = p != null && p.GetHoverObject() != null
            ? p.GetHoverObject().GetComponentInParent<MonolithBoss.Altar.Stand>() : null;
        // Lookups go in priority order: stand, then bowl, then altar. Each later one is only tried
        // when all earlier ones found nothing.
        var bowl = st == null ? BossAltarBlood.Hovered(p) : null;
        var altar = st == null && bowl == null ? BlightAltar.Hovered(p) : null;
        int shards = st != null ? st.Shards : 0;
        int blood = st != null ? st.Blood : altar != null ? altar.Blood : BossAltarBlood.Count(bowl);
        // The row is hidden when nothing relevant is hovered, when both counts are zero or
        // negative, or when the hover name label is missing or inactive.
        if (st == null && bowl == null && altar == null || shards <= 0 && blood <= 0 || hud.m_hoverName == null || !hud.m_hoverName.gameObject.activeInHierarchy) {
            if (row != null && row.gameObject.activeSelf) row.gameObject.SetActive(false);
            return;
        }
        // The row is built lazily on first need and then reused. It is parented to the hover name
        // label.
        if (row == null) Build(hud.m_hoverName);
        if (!row.gameObject.activeSelf) row.gameObject.SetActive(true);
        var visage = st != null ? st.ShardDef : null;
        // The shard count shows green once it reaches the full 5, otherwise amber. The slot hides
        // when there is no visage or no shards.
        Slot(shardIcon, shardText, shards > 0 && visage != null
            ? MonolithBoss.Altar.Stand.IconOf(visage.Visage) : null,
            shards + "/" + 5, shards >= 5
                ? new Color(.55f, .9f, .55f) : new Color(1f, .83f, .48f));
        Slot(bloodIcon, bloodText, blood > 0
            ? MonolithBoss.Altar.Stand.IconOf("PT_RuneOfBloodChallenge") : null,
            blood + "/" + 5, new Color(1f, .45f, .42f));
        var b = hud.m_hoverName.textBounds;
        // The row is placed 8 units below the bottom of the rendered text, centred horizontally on
        // it.
        row.anchoredPosition = new Vector2(b.center.x, b.min.y - 8f);
    }

    static void Slot(Image icon, TMPro.TextMeshProUGUI text, Sprite sp, string s, Color c) {
        bool has = sp != null;
        // The whole cell (icon plus count) is toggled through the icon's parent.
        icon.transform.parent.gameObject.SetActive(has);
        if (!has) return;
        icon.sprite = sp;
        text.text = s;
        text.color = c;
    }

    static void Build(TMPro.TextMeshProUGUI under) {
        var go = new GameObject("PT_AltarIcons", typeof(RectTransform));
        go.transform.SetParent(under.transform, false);
        row = (RectTransform)go.transform;
        row.anchorMin = row.anchorMax = new Vector2(.5f, .5f);
        row.pivot = new Vector2(.5f, 1f);
        var hl = go.AddComponent<HorizontalLayoutGroup>();
        hl.spacing = 18f;
        hl.childAlignment = TextAnchor.MiddleCenter;
        hl.childControlWidth = hl.childControlHeight = false;
        go.AddComponent<ContentSizeFitter>().horizontalFit = go.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        var s = Cell(go.transform, "Shards"); shardIcon = s.Item1; shardText = s.Item2;
        var bl = Cell(go.transform, "Blood"); bloodIcon = bl.Item1; bloodText = bl.Item2;
    }

    static Tuple<Image, TMPro.TextMeshProUGUI> Cell(Transform parent, string name) {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        ((RectTransform)go.transform).sizeDelta = new Vector2(96f, 44f);
        var img = UiKit.Image(go.transform, "Icon", null, Color.white, Image.Type.Simple);
        img.preserveAspect = true;
        img.raycastTarget = false;
        var ir = img.rectTransform;
        ir.anchorMin = ir.anchorMax = new Vector2(0f, .5f);
        ir.pivot = new Vector2(0f, .5f);
        ir.sizeDelta = new Vector2(40f, 40f);
        ir.anchoredPosition = Vector2.zero;
        var t = UiKit.Text(go.transform, "Count", "", 20, Color.white, TextAlignmentOptions.CaplineLeft, true);
        t.raycastTarget = false;
        t.outlineWidth = .2f;
        t.outlineColor = new Color32(0, 0, 0, 200);
        var tr = t.rectTransform;
        tr.anchorMin = tr.anchorMax = new Vector2(0f, .5f);
        tr.pivot = new Vector2(0f, .5f);
        tr.sizeDelta = new Vector2(56f, 30f);
        tr.anchoredPosition = new Vector2(44f, 0f);
        return new Tuple<Image, TMPro.TextMeshProUGUI>(img, t);
    }

    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    static class Show {
        static void Postfix(Hud __instance, Player player) {
            try { Paint(__instance, player); }
            catch (Exception e) { LogOnce.Say("altar-icons", "[AltarIcons] " + e.Message, true); }
        }
    }
}

public static class AuraHud {
    const float Size = 20f;
    static readonly Dictionary<GameObject, Image> icons = new Dictionary<GameObject, Image>();

    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    static class UpdateHuds {
        static void Postfix(EnemyHud __instance) {
            try {
                if (ZNet.instance == null) return;
                float now = (float)ZNet.instance.GetTimeSeconds();
                foreach (var kv in __instance.m_huds) {
                    Character c = kv.Key;
                    EnemyHud.HudData data = kv.Value;
                    GameObject gui = data != null ? data.m_gui : null;
                    if (c == null || gui == null || data.m_name == null) continue;
                    ZDO zdo = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
                    // The aura only shows while its synced expiry time is still ahead of the
                    // network time. Otherwise the name is treated as empty and the icon is hidden.
                    string on = zdo != null && zdo.GetFloat("pt.aura.until", 0f) > now
                        ? zdo.GetString("pt.aura.on", "") : "";
                    Image img;
                    // Icons are keyed by the HUD gui object, so each enemy HUD gets one reusable
                    // icon.
                    icons.TryGetValue(gui, out img);
                    if (on.Length == 0) { if (img != null && img.gameObject.activeSelf) img.gameObject.SetActive(false); continue; }
                    if (img == null) {
                        GameObject go = new GameObject("PT_AuraIcon", typeof(RectTransform), typeof(Image));
                        go.transform.SetParent(gui.transform, false);
                        img = go.GetComponent<Image>();
                        img.raycastTarget = false;
                        img.preserveAspect = true;
                        ((RectTransform)go.transform).sizeDelta = new Vector2(Size, Size);
                        icons[gui] = img;
                    }
                    Sprite sp = Auras.SpriteOf(on);
                    if (img.sprite != sp) img.sprite = sp;
                    if (!img.gameObject.activeSelf) img.gameObject.SetActive(true);
                    RectTransform nt = data.m_name.rectTransform;
                    // Half of the drawn name width, capped by the rect width when the rect has a
                    // real width. For example, preferredWidth 80 with rect width 60 gives 30.
                    float half = Mathf.Min(data.m_name.preferredWidth, nt.rect.width > 1f ? nt.rect.width : 999f) * .5f;
                    var it = (RectTransform)img.transform;
                    // The icon's centre sits right of the name by half the name width, plus half
                    // the icon size, plus a 4-unit gap.
                    it.anchoredPosition = nt.anchoredPosition + new Vector2(half + Size * .5f + 4f, 0f);
                }
                // Destroyed gui objects compare equal to null under Unity rules. Their entries are
                // pruned only after the map exceeds 64, so the sweep stays rare.
                if (icons.Count > 64) {
                    List<GameObject> dead = new List<GameObject>();
                    foreach (GameObject key in icons.Keys) if (key == null) dead.Add(key);
                    foreach (GameObject key in dead) icons.Remove(key);
                }
            } catch (Exception e) { Plugin.Log?.LogWarning("[AuraHud] " + e.Message); }
        }
    }
}
