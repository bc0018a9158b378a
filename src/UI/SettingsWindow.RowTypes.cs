/*
 * Builds one skill-limit row of the settings window and holds the state shared by the window's
 * pages, plus small helper classes that each pair a set of widgets with a config value or a
 * getter. In each helper, Paint copies the current value onto its widgets, while Flip, Drag, Pick
 * or ResetToDefault write a new value, either directly or through DifficultyAdmin.Set, then
 * repaint or fire a callback. SkillRow lays the row out from its width, hands its steppers and
 * switch to SkillRowState, and queues that row's Paint in skillPaint. Three tick components
 * repaint their section on a quarter-second clock of unscaled time.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
  public partial class SettingsWindow : MonoBehaviour
  {
    /// <summary>
    /// Each call advances the shared skillY cursor, so rows must be built in display order into
    /// skillContent.
    /// </summary>
    private void SkillRow(SkillLimits.Info s, float w)
    {
      SkillRowState row = new SkillRowState();
      row.owner = this;
      row.s = s;
      // The row is anchored top-left at the current skillY and is 54 tall; the matching decrement
      // at the end stacks the next row directly below.
      row.rt = UiKit.Rect(UiKit.Go("Skill_" + SkillLimits.Key(row.s.Type), skillContent),
        new Vector2(0, 1), new Vector2(0, skillY), new Vector2(w, 54), new Vector2(0, 1));
      // The hover backdrop starts fully transparent but keeps raycastTarget on, so the Hover
      // component still gets pointer events and SetHover can raise its alpha to 0.4.
      row.back = UiKit.Image(row.rt, "Hover", RefinedUI.Row("hover"), new Color(1, 1, 1, 0), Image.Type.Sliced);
      row.back.preserveAspect = false;
      row.back.raycastTarget = true;
      UiKit.Stretch(row.back.gameObject, 0, 0, 0, 0);
      row.back.gameObject.AddComponent<Hover>().On = row.SetHover;

      // icon, the tool itself at forty pixels
      row.glyph = null;
      // The icon is only built when the skill has a definition with an icon; otherwise glyph stays
      // null, so anything reading it must allow for that.
      if (row.s.Def?.m_icon != null)
      {
        row.glyph = UiKit.Image(row.rt, "Icon", row.s.Def.m_icon, Color.white, Image.Type.Simple);
        row.glyph.preserveAspect = true;
        row.glyph.raycastTarget = false;
        UiKit.Rect(row.glyph.gameObject, new Vector2(0, 0.5f), new Vector2(14, 0), new Vector2(40, 40), new Vector2(0, 0.5f));
      }

      const float ArrowCol = 204;
      // Columns are measured from the right. For w = 800, value = 800 - 14 - 204 = 582, the number
      // label's left edge is 582 - 100 = 482, and the switch sits a further ScrollW + 112 to the
      // left of that.
      float value = w - 14 - ArrowCol;
      float numR = value - 8 - 92;
      float railW = numR - ScrollW - 112;
      const float textX = 66;
      // The name and the one-liner fill the space between the icon column at 66 and the switch,
      // less a 10 pixel gap.
      float textW = railW - textX - 10;

      // name and a one liner of what it changes
      row.name = UiKit.Text(row.rt, "Name", row.s.Name, FootH, RefinedUI.Ink, TextAlignmentOptions.MidlineLeft, false);
      UiKit.Rect(row.name.gameObject, new Vector2(0, 1), new Vector2(textX, -6), new Vector2(textW, 22), new Vector2(0, 1));
      row.name.textWrappingMode = TextWrappingModes.NoWrap;
      row.name.overflowMode = TextOverflowModes.Ellipsis;
      row.about = UiKit.Text(row.rt, "About", "", 13, RefinedUI.Muted, TextAlignmentOptions.MidlineLeft, false);
      UiKit.Rect(row.about.gameObject, new Vector2(0, 1), new Vector2(textX, -28), new Vector2(textW, Pad), new Vector2(0, 1));
      row.about.textWrappingMode = TextWrappingModes.NoWrap;
      row.about.overflowMode = TextOverflowModes.Ellipsis;

      // switch ring
      var ring = MastCheck(row.rt, railW, 26);
      // MastCheck's tuple gives the box, the tick image and the button, in that order.
      row.box = ring.Item1;
      row.tick = ring.Item2;
      row.btn = ring.Item3;
      row.btn.onClick.AddListener(row.Toggle);

      TextMeshProUGUI grows = UiKit.Text(row.rt, "Grows", L.Id("ui.settings.skills.grows", "Levels up"), 14, RefinedUI.Ink, TextAlignmentOptions.MidlineLeft, false);
      UiKit.Rect(grows.gameObject, new Vector2(0, 0.5f), new Vector2(railW + 32, 0), new Vector2(80, 24), new Vector2(0, 0.5f));
      grows.textWrappingMode = TextWrappingModes.NoWrap;
      grows.overflowMode = TextOverflowModes.Ellipsis;

      // value, minus ten / minus / number / plus / plus ten
      row.numLabel = UiKit.Text(row.rt, "NumLabel", "", 14, RefinedUI.Muted, TextAlignmentOptions.MidlineRight, false);
      UiKit.Rect(row.numLabel.gameObject, new Vector2(0, 0.5f), new Vector2(numR, 0), new Vector2(92, 24), new Vector2(0, 0.5f));
      row.numLabel.textWrappingMode = TextWrappingModes.NoWrap;
      row.numLabel.overflowMode = TextOverflowModes.Ellipsis;

      row.steppers = new List<Button>();
      row.x = value;
      // Each Stepper places its button at row.x and advances x by 38, so after the two minus
      // steppers x is value + 76. With w = 800 that puts the value box at 658.
      row.Stepper("-10", -10);
      row.Stepper("-", -1);
      Image valueBox = UiKit.Image(row.rt, "ValueBack", UiKit.White, new Color(0.05f, 0.07f, 0.08f, 0.85f), Image.Type.Simple);
      valueBox.preserveAspect = false;
      valueBox.raycastTarget = false;
      UiKit.Rect(valueBox.gameObject, new Vector2(0, 0.5f), new Vector2(row.x, 0), new Vector2(52, 30), new Vector2(0, 0.5f));
      row.value = UiKit.Text(valueBox.transform, "Value", "", 17, RefinedUI.Ink, TextAlignmentOptions.Center, false);
      UiKit.Stretch(row.value.gameObject, 0, 0, 0, 0);
      // Skip past the value box by HeadH before placing the two plus steppers.
      row.x += HeadH;
      row.Stepper("+", 1);
      row.Stepper("+10", 10);

      // hairline under the card
      Image hair = UiKit.Image(row.rt, "Hair", UiKit.White, ModCardHair, Image.Type.Simple);
      hair.preserveAspect = false;
      hair.raycastTarget = false;
      UiKit.Rect(hair.gameObject, new Vector2(0.5f, 0), Vector2.zero, new Vector2(w - 8, 1), new Vector2(0.5f, 0));

      // Only the row's Paint is kept; the row objects themselves are reachable just through this
      // delegate and their button listeners.
      skillPaint.Add(row.Paint);
      skillY -= 54;
    }
    private readonly HashSet<string> mastOpen = new HashSet<string>();
    private readonly List<Action> mastPaint = new List<Action>();

    private readonly List<Image> scopePlates = new List<Image>();
    private readonly List<TextMeshProUGUI> scopeLabels = new List<TextMeshProUGUI>();
    private readonly bool[] scopeHover = new bool[2];

    private readonly List<Page> pages = new List<Page>();

    private float fitted = -1f;
    /// <summary>
    /// A value of -1 is outside 1..top, so the first DownSlider.Paint resets it to the current top.
    /// </summary>
    private int downTarget = -1;
    /// <summary>
    /// Repaints the craft masteries at most every 0.25 s of unscaled time, so it keeps running
    /// while game time is scaled or paused. Because next starts at 0, the first Update repaints at
    /// once.
    /// </summary>
    private class MastTick : MonoBehaviour
    {
      public SettingsWindow Owner;
      private float next;
      private void Update()
      {
        if (Owner == null || Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.25f;
        Owner.PaintCraftMasteries();
      }
    }

    private class Group
    {
      public string Key;
      public string Name;
      public RectTransform Head;
      public RectTransform Mark;
      public Image Plate;
      public TextMeshProUGUI Label;
      public bool Hover;
      public readonly List<Item> Items = new List<Item>();
      /// <summary>
      /// Groups start expanded.
      /// </summary>
      public bool Open = true;
    }
    private readonly HashSet<string> modsOpen = new HashSet<string>();
    private readonly List<Action> modsPaint = new List<Action>();
    /// <summary>
    /// A settings page, with its own scroll content, its Y layout cursor, its groups, and the
    /// Refresh and Reset callbacks collected from its rows.
    /// </summary>
    private class Page
    {
      public Scope Where;
      public Group Current;
      public string Key;
      public string Name;
      public Image Plate;
      public TextMeshProUGUI Label;
      public RectTransform Content;
      public float Y;
      public bool Hover;
      public readonly List<Group> Groups = new List<Group>();
      public readonly List<Action> Refresh = new List<Action>();
      public readonly List<Action> Reset = new List<Action>();
    }
    private readonly Dictionary<Page, TextMeshProUGUI> resultHeads = new Dictionary<Page, TextMeshProUGUI>();
    private string[] query = Array.Empty<string>();
    private readonly List<Action> skillPaint = new List<Action>();

    internal static int CompatRows = -1;

    internal static readonly Color Hair = new Color32(30, 38, 43, 255);
    internal static readonly Color Seam = new Color32(102, 84, 58, 200);

    /// <summary>
    /// Static, so fold states outlive any single window instance.
    /// </summary>
    private static readonly Dictionary<string, bool> folded = new Dictionary<string, bool>();
    private static int captureEnd = -10;
    /// <summary>
    /// Left and right variants of Shift, Control, Alt and Command.
    /// </summary>
    private static readonly KeyCode[] modifiers =
    {
      KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl,
      KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftCommand, KeyCode.RightCommand,
    };
    private static readonly string[] ToolNames = { "Axe", "Pickaxe", "Chisel", "Cultivator", "Hoe", "Hammer", "Fishing rod", "Scythe" };
    /// <summary>
    /// The three loot sources that SourcesRow.AllowAll switches on for a group.
    /// </summary>
    private static readonly PassiveTree.Loot.LootSystem.From[] lootFroms =
    {
      PassiveTree.Loot.LootSystem.From.Chests, PassiveTree.Loot.LootSystem.From.Enemies, PassiveTree.Loot.LootSystem.From.Bosses,
    };
    private static readonly Color ModCardHair = new Color32(30, 38, 43, 255);

    /// <summary>
    /// Turns pointer enter and exit into On(true) and On(false); with no delegate set, the events
    /// are ignored.
    /// </summary>
    public class Hover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
      public Action<bool> On;
      public void OnPointerEnter(PointerEventData e) { On?.Invoke(true); }
      public void OnPointerExit(PointerEventData e) { On?.Invoke(false); }
    }

    /// <summary>
    /// Both the initial press and each drag step call the same delegate, so clicking anywhere on a
    /// track jumps the value there and dragging keeps following the pointer.
    /// </summary>
    public class SliderDrag : MonoBehaviour, IPointerDownHandler, IDragHandler
    {
      public Action<PointerEventData> OnSet;
      public void OnPointerDown(PointerEventData e) { OnSet?.Invoke(e); }
      public void OnDrag(PointerEventData e) { OnSet?.Invoke(e); }
    }
    private class SkillTick : MonoBehaviour
    {
      public SettingsWindow Owner;
      private float next;
      private void Update()
      {
        if (Owner == null || Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.25f;
        Owner.PaintSkillLimits();
      }
    }
    private class ModsTick : MonoBehaviour
    {
      public SettingsWindow Owner;
      private float next;
      private void Update()
      {
        if (Owner == null || Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.25f;
        Owner.PaintMonsterMods();
      }
    }

    /// <summary>
    /// A plain boolean switch. A null canEdit means always editable, and Paint re-checks it each
    /// time to grey the box and disable the button.
    /// </summary>
    private sealed class ToggleRow
    {
      public Image tick;
      public ConfigEntry<bool> entry;
      public TextMeshProUGUI word;
      public Image box;
      public Func<bool> canEdit;
      public Button btn;
      public Action after;
      internal void Paint()
      {
        tick.enabled = entry.Value;
        word.text = entry.Value ? L.Id("ui.settings.on", "on") : L.Id("ui.settings.off", "off");
        word.color = entry.Value ? RefinedUI.Good : RefinedUI.Muted;
        box.color = canEdit == null || canEdit() ? Color.white : new Color(0.55f, 0.55f, 0.55f, 0.75f);
        if (btn != null) btn.interactable = canEdit == null || canEdit();
      }

      internal void Flip()
      {
        if (canEdit != null && !canEdit()) return;
        entry.Value = !entry.Value;
        Paint();
        after?.Invoke();
      }

      /// <summary>
      /// Unlike Flip, this does not repaint; the caller has to refresh afterwards.
      /// </summary>
      internal void ResetToDefault()
      {
        if (canEdit != null && !canEdit()) return;
        entry.Value = (bool)entry.DefaultValue;
        after?.Invoke();
      }
    }

    /// <summary>
    /// Uses two permission checks: Paint and Flip call may, which has to be set because it is
    /// invoked without a null check, while ResetToDefault uses MayEdit, which also requires
    /// DifficultyAdmin.CanEdit. A missing entry shows as off and ignores clicks.
    /// </summary>
    private sealed class AdminToggleRow
    {
      public Func<bool> canEdit;
      public ConfigEntry<bool> entry;
      public Image tick;
      public TextMeshProUGUI word;
      public Image box;
      public Func<bool> may;
      public Button btn;
      public Action<bool> after;
      internal bool MayEdit()
      {
        return DifficultyAdmin.CanEdit && (canEdit == null || canEdit());
      }

      internal void Paint()
      {
        bool on = entry != null && entry.Value;
        tick.enabled = on;
        word.text = on ? L.Id("ui.settings.on", "on") : L.Id("ui.settings.off", "off");
        word.color = on ? RefinedUI.Good : RefinedUI.Muted;
        box.color = may() ? Color.white : new Color(0.55f, 0.55f, 0.55f, 0.75f);
        if (btn != null) btn.interactable = may();
      }

      internal void Flip()
      {
        if (entry == null || !may()) return;
        // The new value is computed once so the same bool goes to the setter and to after.
        bool next = !entry.Value;
        DifficultyAdmin.Set(entry, next);
        Paint();
        after?.Invoke(next);
      }

      internal void ResetToDefault()
      {
        if (entry == null || !MayEdit()) return;
        bool def = (bool)entry.DefaultValue;
        DifficultyAdmin.Set(entry, def);
        after?.Invoke(def);
      }
    }

    /// <summary>
    /// Shows "on" when the underlying config value is false, tinted a warm colour rather than the
    /// usual good colour. Writes go through DifficultyAdmin.Set, and there is no after callback.
    /// </summary>
    private sealed class InverseToggleRow
    {
      public ConfigEntry<bool> entry;
      public Image tick;
      public TextMeshProUGUI word;
      public Image box;
      public Func<bool> canEdit;
      public Button btn;
      internal void Paint()
      {
        bool on = entry != null && !entry.Value;
        tick.enabled = on;
        word.text = on ? L.Id("ui.settings.on", "on") : L.Id("ui.settings.off", "off");
        word.color = on ? (Color)new Color32(226, 151, 128, 255) : RefinedUI.Muted;
        box.color = canEdit == null || canEdit() ? Color.white : new Color(0.55f, 0.55f, 0.55f, 0.75f);
        if (btn != null) btn.interactable = canEdit == null || canEdit();
      }

      internal void Flip()
      {
        if (entry == null || (canEdit != null && !canEdit())) return;
        DifficultyAdmin.Set(entry, !entry.Value);
        Paint();
      }

      internal void ResetToDefault()
      {
        if (entry == null || (canEdit != null && !canEdit())) return;
        DifficultyAdmin.Set(entry, (bool)entry.DefaultValue);
      }
    }

    private sealed class ChoiceRow
    {
      public TextMeshProUGUI text;
      public string[] names;
      public Func<int> @get;
      public Button btn;
      public Func<bool> canEdit;
      public SettingsWindow owner;
      public Action<int> @set;
      public string[] tips;
      internal void Paint()
      {
        // The getter's index is clamped to the names, so with three names a value of 5 shows
        // names[2] and -1 shows names[0].
        text.text = names[Mathf.Clamp(@get(), 0, names.Length - 1)];
        btn.interactable = canEdit == null || canEdit();
      }

      internal void Open()
      {
        owner.DropList(btn.GetComponent<RectTransform>(), names, @get(), Pick, tips);
      }

      internal void Pick(int i)
      {
        // Paint runs even when editing is refused, so the label goes back to the stored choice
        // instead of showing the rejected pick.
        if (canEdit == null || canEdit()) @set(i);
        Paint();
      }
    }

    private sealed class FloatSlider
    {
      public float min, max;
      public ConfigEntry<float> entry;
      public RectTransform trackRt;
      public RectTransform fillRt;
      public RectTransform knobRt;
      public TextMeshProUGUI num;
      public string fmt;
      public Image track;
      public Func<bool> canEdit;
      public Action<float> @set;
      public Action after;
      /// <summary>
      /// The track is inset 3 pixels at each end. For min 0, max 2, value 0.5 and a track 106 wide,
      /// width is 100, t is 0.25, the fill is 25 wide and the knob sits at 28. The fill never drops
      /// below 2 pixels.
      /// </summary>
      internal void Paint()
      {
        float t = Mathf.InverseLerp(min, max, entry.Value);
        float width = trackRt.rect.width - 6f;
        fillRt.sizeDelta = new Vector2(Mathf.Max(2f, width * t), 6f);
        knobRt.anchoredPosition = new Vector2(3f + width * t, 0f);
        num.text = entry.Value.ToString(fmt);
        track.color = canEdit == null || canEdit() ? Color.white : new Color(1f, 1f, 1f, 0.35f);
      }

      internal void Drag(PointerEventData e)
      {
        if (canEdit != null && !canEdit()) return;
        // The pointer's share of the track is mapped onto min..max and passed through Snap within
        // the same bounds before it is stored.
        float v = Snap(Mathf.Lerp(min, max, TrackShare(trackRt, e)), min, max);
        // A custom setter replaces the direct config write when one is given.
        if (@set != null) @set(v); else entry.Value = v;
        Paint();
        after?.Invoke();
      }

      internal void ResetToDefault()
      {
        if (canEdit != null && !canEdit()) return;
        float def = (float)entry.DefaultValue;
        if (@set != null) @set(def); else entry.Value = def;
        after?.Invoke();
      }
    }

    /// <summary>
    /// Picks a whole number between 1 and Now() and stores it in owner.downTarget rather than in a
    /// config entry; each change is followed by owner.Tell().
    /// </summary>
    private sealed class DownSlider
    {
      public SettingsWindow owner;
      public RectTransform trackRt;
      public RectTransform fillRt;
      public RectTransform knobRt;
      public TextMeshProUGUI num;
      internal void Paint()
      {
        int top = Now();
        if (owner.downTarget < 1 || owner.downTarget > top) owner.downTarget = top;
        // When top is 1 or less the track shows full. For top 5 and downTarget 3, t =
        // InverseLerp(1, 5, 3) = 0.5.
        float t = top > 1 ? Mathf.InverseLerp(1f, top, owner.downTarget) : 1f;
        float width = trackRt.rect.width - 6f;
        fillRt.sizeDelta = new Vector2(Mathf.Max(2f, width * t), 6f);
        knobRt.anchoredPosition = new Vector2(3f + width * t, 0f);
        num.text = owner.downTarget.ToString();
      }

      internal void Drag(PointerEventData e)
      {
        int top = Now();
        // For top 5 and a pointer at 60% of the track, Lerp gives 3.4, which rounds to 3 and stays
        // within 1..5.
        owner.downTarget = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(1f, top, TrackShare(trackRt, e))), 1, top);
        Paint();
        owner.Tell();
      }

      internal void Refresh()
      {
        Paint();
        owner.Tell();
      }
    }

    private sealed class SourcesRow
    {
      public TextMeshProUGUI text;
      public PassiveTree.Loot.LootSystem.Group group;
      public Button btn;
      public Func<bool> canEdit;
      public SettingsWindow owner;
      internal void Paint()
      {
        text.text = SourcesSummary(group);
        btn.interactable = canEdit == null || canEdit();
      }

      internal void OpenList()
      {
        // Any open drop-down is closed first. The new sources list is stored as owner.dropList,
        // with Paint passed in so the row can update its summary.
        owner.CloseDrop();
        owner.dropList = owner.SourcesList(btn.GetComponent<RectTransform>(), group, canEdit, Paint);
      }

      internal void AllowAll()
      {
        if (canEdit != null && !canEdit()) return;
        foreach (var f in lootFroms)
        {
          var e = PassiveTree.Loot.LootSystem.AllowEntry(group, f);
          // Sources with no config entry are skipped. The row is not repainted here.
          if (e != null) DifficultyAdmin.Set(e, true);
        }
      }
    }

    private sealed class SourcesMenu
    {
      public Image shade;
      public Func<bool> canEdit;
      public Action changed;
      internal void Close()
      {
        // Destroying the shade's GameObject also removes everything parented under it.
        Destroy(shade.gameObject);
      }
    }

    private sealed class SourcesOption
    {
      public Image tick;
      public ConfigEntry<bool> entry;
      public Image item;
      public SourcesMenu menu;
      internal void Paint()
      {
        // A source with no entry is shown as allowed and cannot be flipped.
        tick.enabled = entry == null || entry.Value;
      }

      internal void SetHover(bool on)
      {
        item.sprite = UiKit.Ctl(on ? "option-hover" : "option-normal");
      }

      internal void Flip()
      {
        if (entry == null || (menu.canEdit != null && !menu.canEdit())) return;
        DifficultyAdmin.Set(entry, !entry.Value);
        Paint();
        // After the change, the menu's changed callback lets the owning row repaint its summary.
        menu.changed?.Invoke();
      }
    }

    private sealed class KnobSlider
    {
      public ModifierTuning.Knob knob;
      public RectTransform trackRt;
      public RectTransform fillRt;
      public RectTransform dotRt;
      public TextMeshProUGUI num;
      public Image track;
      internal void Paint()
      {
        // Same track geometry as FloatSlider, but the bounds, value and format come from the knob,
        // and the permission check is the shared ModsCanEdit.
        float t = Mathf.InverseLerp(knob.Min, knob.Max, knob.Value);
        float width = trackRt.rect.width - 6f;
        fillRt.sizeDelta = new Vector2(Mathf.Max(2f, width * t), 6f);
        dotRt.anchoredPosition = new Vector2(3f + width * t, 0f);
        num.text = knob.Value.ToString(knob.Fmt);
        bool can = ModsCanEdit();
        track.color = can ? Color.white : new Color(1f, 1f, 1f, 0.35f);
        num.color = can ? RefinedUI.Ink : RefinedUI.Muted;
      }

      internal void Drag(PointerEventData e)
      {
        if (!ModsCanEdit() || knob.Entry == null) return;
        var v = Mathf.Lerp(knob.Min, knob.Max, TrackShare(trackRt, e));
        // Format "0" snaps to whole numbers, and any other format snaps to hundredths. For
        // example, 1.234 becomes 123.4, rounds to 123, and ends as 1.23.
        v = knob.Fmt == "0" ? Mathf.Round(v) : Mathf.Round(v * 100) / 100f;
        DifficultyAdmin.Set(knob.Entry, v);
        Paint();
      }
    }

    private sealed partial class SkillRowState
    {
      /// <summary>
      /// Widget references for one skill row; SkillRow fills them, and row.x serves as the
      /// left-to-right placement cursor while the steppers are built.
      /// </summary>
      public Image back;
      public SettingsWindow owner;
      public SkillLimits.Info s;
      public RectTransform rt;
      public float x;
      public List<Button> steppers;
      public Image tick;
      public Image box;
      public Button btn;
      public TextMeshProUGUI numLabel;
      public TextMeshProUGUI value;
      public TextMeshProUGUI about;
      public TextMeshProUGUI name;
      public Image glyph;

      internal void SetHover(bool on)
      {
        back.color = new Color(1f, 1f, 1f, on ? 0.4f : 0f);
      }

      /// <summary>
      /// Flips the selected tool's rule between growing and not growing. A growing skill is frozen
      /// with growth off; otherwise it is unfrozen and growth follows SkillLimits.GlobalFreeze. The
      /// changed rule is handed back through SetSkillRule.
      /// </summary>
      internal void Toggle()
      {
        string tool = owner.SkillRaw();
        SkillLimits.Rule r = SkillLimits.Get(tool, s.Type);
        if (SkillLimits.Growing(tool, s.Type))
        {
          r.Frozen = true;
          r.Grows = false;
        }
        else
        {
          r.Frozen = false;
          r.Grows = SkillLimits.GlobalFreeze;
        }

        owner.SetSkillRule(s.Type, r);
      }

      /// <summary>
      /// The pivot is forced to the left edge so x marks the button's left side. Buttons are 34
      /// wide and x moves 38, leaving a 4 pixel gap; from x = 582 the next button lands at 620.
      /// </summary>
      internal Button Stepper(string caption, int delta)
      {
        Button b = UiKit.Button(rt, caption, new Vector2(0f, 0.5f), new Vector2(x, 0f),
          new Vector2(34f, 32f), () => Step(delta), 14f, false);
        RectTransform r = b.GetComponent<RectTransform>();
        r.pivot = new Vector2(0, 0.5f);
        r.anchoredPosition = new Vector2(x, 0);
        x += 38;
        steppers.Add(b);
        return b;
      }
    }
  }
}
