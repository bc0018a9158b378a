using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

/// Shows the skill tree's own status effects as a strip of icons above the eitr bar, or above the
/// stamina bar when there is no eitr bar.
///
/// Each icon drains as its timer runs down. Its frame is green for a buff and red for a harmful effect,
/// and it pulses in the last seconds. Persistent effects stay off the strip unless the config asks for
/// them; situational ones always show, because they vanish when their trigger stops.
public static class BuffStrip
{
  const float Size = 34f;
  const float Gap = 8f;
  const float Below = 10f;
  const float Above = 14f;
  const float InTime = 0.18f;
  const float OutTime = 0.3f;
  const float Warn = 3f;

  // Frame colours by meaning: good or harmful. Spent is the dimmed base under the draining fill.
  static readonly Color Good = new(0.45f, 0.9f, 0.45f, 0.95f);
  static readonly Color Bad = new(0.95f, 0.3f, 0.25f, 0.95f);
  static readonly Color Spent = new(0.28f, 0.28f, 0.28f, 0.8f);

  static readonly List<Slot> slots = new();
  static readonly HashSet<string> live = new();

  sealed class Slot
  {
    public string Key;
    public RectTransform Root;
    public CanvasGroup Group;
    public Image Dim, Fill, Frame;
    public TextMeshProUGUI Stacks;
    public UITooltip Tip;
    public float Born;
    public float Gone = -1f; // >= 0 once its buff has worn off; fading out since then
    public bool Harmful;
  }

  static RectTransform strip;
  static Sprite frameSprite;
  static readonly Vector3[] corners = new Vector3[4];
  static readonly Vector3[] other = new Vector3[4];

  static bool Ours(StatusEffect se) =>
    se is TimedStatus.SE_TreeTimed t && t.Key != null && se != null && se.m_icon != null;

  /// A ring with a clear middle, drawn slightly larger behind the icon so the frame shows around it
  /// rather than over it.
  static Sprite FrameSprite()
  {
    // The ring is built once and shared by every slot's frame.
    if (frameSprite != null) return frameSprite;
    var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
    var px = new Color32[64 * 64];
    const float outer = 32f, inner = 21f, fade = 3.2f;
    for (int y = 0; y < 64; y++)
      for (int x = 0; x < 64; x++)
      {
        // Distance from a square with rounded corners rather than from a circle, so the ring keeps the
        // same width along the edges and across the corners.
        float dx = Mathf.Max(Mathf.Abs(x + 0.5f - outer) - inner, 0f);
        float dy = Mathf.Max(Mathf.Abs(y + 0.5f - outer) - inner, 0f);
        float d = Mathf.Sqrt(dx * dx + dy * dy);
        float a = Mathf.Clamp01(Below - d + 0.5f) * Mathf.Clamp01(d - (outer - inner - fade) + 0.5f);
        // White pixels carry only alpha, so the Image colour alone tints the frame.
        px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
      }
    tex.SetPixels32(px);
    tex.Apply();
    return frameSprite = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
  }

  static GameObject TooltipPrefab() => TooltipPrefabs.Find();

  static Slot Make(string key)
  {
    var go = new GameObject("PT_Buff", typeof(RectTransform), typeof(CanvasGroup));
    var r = (RectTransform)go.transform;
    r.SetParent(strip, false);
    r.sizeDelta = new Vector2(Size, Size);
    var s = new Slot { Key = key, Root = r, Group = go.GetComponent<CanvasGroup>(), Born = Time.unscaledTime };
    s.Group.blocksRaycasts = true;
    s.Group.interactable = false;

    // base dimmed, duration coloured and draining downward on top, highlight frame behind a little larger
    s.Dim = UiKit.Image(r, "Dim", null, Spent);
    UiKit.Stretch(s.Dim.gameObject);
    s.Dim.raycastTarget = false;
    s.Dim.preserveAspect = true;
    s.Fill = UiKit.Image(r, "Fill", null, Color.white);
    UiKit.Stretch(s.Fill.gameObject);
    s.Fill.raycastTarget = false;
    s.Fill.preserveAspect = true;

    // Turned back on after the shared setup above, because the Fill is where the tooltip component
    // sits.
    s.Fill.raycastTarget = true; // the Fill covers the whole rect, so this is what takes the hover
    s.Tip = s.Fill.gameObject.AddComponent<UITooltip>();
    s.Tip.m_tooltipPrefab = TooltipPrefab();
    s.Fill.type = Image.Type.Filled;
    s.Fill.fillMethod = Image.FillMethod.Vertical;
    s.Fill.fillOrigin = (int)Image.OriginVertical.Bottom;

    s.Frame = UiKit.Image(r, "Frame", FrameSprite(), Good);
    s.Frame.rectTransform.anchorMin = Vector2.zero;
    s.Frame.rectTransform.anchorMax = Vector2.one;
    // Wide enough to leave a visible ring past the icon; any less and the icon on top swallows the rim.
    s.Frame.rectTransform.offsetMin = new Vector2(-3f, -3f);
    s.Frame.rectTransform.offsetMax = new Vector2(3f, 3f);
    s.Frame.raycastTarget = false;

    s.Stacks = UiKit.Text(r, "Stacks", "", 12f, Color.white, TextAlignmentOptions.BottomRight);
    UiKit.Stretch(s.Stacks.gameObject);
    s.Stacks.raycastTarget = false;
    s.Stacks.fontStyle = FontStyles.Bold;
    return s;
  }

  internal static int StripIndex => strip != null ? strip.GetSiblingIndex() : -1;

  // Walks up to the HUD's own immediate child. The vanilla anchors are not necessarily direct
  // children of the root.
  internal static Transform TopOf(Transform t, Transform root)
  {
    while (t != null && t.parent != root) t = t.parent;
    return t;
  }

  // Keeps the strip directly after the bar's top-level HUD child, and only moves it when it is out
  // of place.
  static void KeepBehind(Hud hud, Transform anchor)
  {
    var root = hud.m_rootObject.transform;
    var at = TopOf(anchor, root);
    if (at == null || at == strip) return;
    // Adding one when the strip already sits after the anchor allows for the strip's own removal
    // shifting the order. With anchor at 3 and strip at 7, want is 4. With strip at 1 and anchor
    // at 3, want is 3: once the strip leaves index 1 the anchor drops to 2, so the strip lands
    // right after it.
    int want = at.GetSiblingIndex() + (strip.GetSiblingIndex() >= at.GetSiblingIndex() ? 1 : 0);
    if (strip.GetSiblingIndex() != want) strip.SetSiblingIndex(want);
  }

  static void Tick(Hud hud)
  {
    var p = Player.m_localPlayer;
    // The switch in config wins over everything.
    if (!Plugin.StatusStrip.Value)
    {
      if (strip != null) strip.gameObject.SetActive(false);
      return;
    }

    var bar = hud.m_eitrBarRoot;
    bool eitr = bar != null;
    var row = eitr ? bar : hud.m_staminaBar2Root; // eitr's bar when one exists; stamina otherwise
    // Without a player, bar or HUD root there is nothing to anchor to, so the strip hides but
    // keeps its slots.
    if (p == null || row == null || hud.m_rootObject == null)
    {
      if (strip != null) strip.gameObject.SetActive(false);
      return;
    }

    if (strip == null)
    {
      // A fresh HUD: any old slots belonged to the strip that went with the previous one.
      UiKit.FindFonts();
      // Slot roots were children of the old strip, so the list is emptied rather than reused.
      slots.Clear();
      strip = new GameObject("PT_BuffStrip", typeof(RectTransform), typeof(HorizontalLayoutGroup)).transform as RectTransform;
      strip.SetParent(hud.m_rootObject.transform, false);
      strip.pivot = new Vector2(0.5f, 0f);
      var layout = strip.GetComponent<HorizontalLayoutGroup>();
      layout.spacing = Gap;
      layout.childAlignment = TextAnchor.UpperCenter;
      layout.childControlWidth = layout.childControlHeight = false;
      layout.childForceExpandWidth = layout.childForceExpandHeight = false;
    }

    float now = Time.unscaledTime;
    live.Clear();
    foreach (var se in p.GetSEMan().GetStatusEffects())
    {
      if (!Ours(se)) continue;
      var key = ((TimedStatus.SE_TreeTimed)se).Key;
      // An untimed effect is treated as persistent even without the flag.
      bool persistent = se.m_ttl <= 0f || se is TimedStatus.SE_TreeTimed pt && pt.Persistent;
      bool situational = se is TimedStatus.SE_TreeTimed st && st.Situational;
      // Persistent passives stay off the strip unless the config asks for them. Situational ones keep
      // their slot, because their whole point is that they vanish when the trigger stops.
      if (persistent && !situational)
        if (!(Plugin.ShowPersistentStatuses?.Value ?? false)) continue;
      live.Add(key);

      // Only slots that are not fading count. If an effect returns while its old slot is still
      // fading out, a new slot is made beside it rather than reviving the old one.
      var slot = slots.Find(x => x.Key == key && x.Gone < 0);
      if (slot == null)
      {
        // Reactivated here because the strip is hidden whenever it had no slots on the previous
        // tick.
        strip.gameObject.SetActive(true);
        slot = Make(key);
        slots.Add(slot);
      }
      slot.Harmful = se is TimedStatus.SE_TreeTimed tt && tt.Harmful;
      slot.Dim.sprite = slot.Fill.sprite = se.m_icon; // same icon twice: drained and full
      // The Fill takes the hover, so the tooltip lives there. The prefab is re-stated in case it was
      // missing when the slot was made.
      if (slot.Tip != null)
      {
        if (slot.Tip.m_tooltipPrefab == null) slot.Tip.m_tooltipPrefab = TooltipPrefab();
        slot.Tip.Set(se.m_name, se.m_tooltip ?? "", null, default);
      }

      // Fraction of time left, so 6 s remaining of a 20 s timer gives 0.3. Persistent or untimed
      // effects stay full, and the division only runs when m_ttl is above zero.
      float f = persistent || se.m_ttl <= 0f ? 1f : Mathf.Clamp01(se.GetRemaningTime() / se.m_ttl);
      slot.Fill.fillAmount = f;

      // A counter from the effect wins. Otherwise timed effects show nothing, since the drain
      // already shows time, and untimed ones show the game's icon text.
      slot.Stacks.text = se is TimedStatus.SE_TreeTimed tc && tc.Counter != null ? tc.Counter : se.m_ttl > 0 ? "" : se.GetIconText();

      // The frame colour is the meaning: good or harmful. It pulses when the effect is about to end.
      var frame = slot.Harmful ? Bad : Good;
      float left = persistent || se.m_ttl <= 0f ? float.MaxValue : se.GetRemaningTime();
      // Alpha swings between 0.55 and 1.0 of the frame colour. The absolute sine repeats about
      // every 0.63 s while under Warn seconds remain.
      if (left < Warn) frame.a *= 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(now * 5f));
      slot.Frame.color = frame;
    }

    foreach (var s in slots)
      if (s.Gone < 0 && !live.Contains(s.Key))
      {
        // The fill empties at once, so a finished effect reads as spent while it fades.
        s.Gone = now;
        s.Fill.fillAmount = 0;
      }

    for (int i = slots.Count - 1; i >= 0; i--)
    {
      var s = slots[i];
      // Slots are removed from the back of the list so RemoveAt does not skip the next entry.
      if (s.Gone >= 0 && now - s.Gone > OutTime) { Object.Destroy(s.Root.gameObject); slots.RemoveAt(i); continue; }
      // Fade and grow in, then shrink and fade out once the effect is gone.
      float a = Mathf.Clamp01((now - s.Born) / InTime);
      // z falls from 1 to 0 over OutTime after Gone is set. A live slot keeps z at 1.
      float z = s.Gone < 0 ? 1f : 1f - Mathf.Clamp01((now - s.Gone) / OutTime);
      // Ease-out on the fade-in: halfway through InTime, a is 0.5 and e is 0.75. Scale grows from
      // 0.55 to 1 on the same curve.
      float e = 1f - (1 - a) * (1 - a);
      s.Group.alpha = e * z;
      s.Root.localScale = Vector3.one * (s.Gone >= 0 ? Mathf.Lerp(0.85f, 1f, z) : Mathf.Lerp(0.55f, 1f, e));
    }

    // A strip with nothing left to fade is hidden so it takes no hover.
    strip.gameObject.SetActive(slots.Count > 0);
    if (slots.Count == 0) return;

    KeepBehind(hud, row);

    // When "buffs" is claimed, the strip still keeps its slots and HUD order but is not positioned
    // here.
    if (Selnotix.Api.HudPieces.Claimed("buffs")) return;

    row.GetWorldCorners(corners);
    strip.position = (corners[1] + corners[2]) * 0.5f; // mid-top edge
    if (eitr && hud.m_staminaBar2Root != null)
    {
      // use the stamina row instead when the eitr bar sits below it or far above it
      hud.m_staminaBar2Root.GetWorldCorners(other);
      var staminaTop = (other[1] + other[2]) * 0.5f;
      // Stamina row height, floored at 1 so the "far above" test still works with a collapsed
      // rect.
      float size = Mathf.Max(1f, other[1].y - other[0].y);
      // Falls back to the stamina top when the eitr top is lower, or more than three stamina
      // heights above it.
      if (staminaTop.y > strip.position.y || strip.position.y - staminaTop.y > size * 3f)
        strip.position = staminaTop;
    }
    // The lift is added after the world position is set, so it applies in the parent's local
    // units.
    strip.anchoredPosition += new Vector2(0f, Above);
    // Width is one Size plus one Gap per slot, so three slots give 3 × 42 = 126.
    strip.sizeDelta = new Vector2(slots.Count * (Size + Gap), Size);
  }

  [HarmonyPatch(typeof(Hud), "Update")]
  static class Hud_Update
  {
    static void Postfix(Hud __instance)
    {
      // An exception is logged and swallowed so that the HUD's own Update is never broken by the
      // strip.
      try { Tick(__instance); }
      catch (System.Exception e) { LogOnce.Say("[BuffStrip]", e.ToString(), true); }
    }
  }
}
