/*
 * Draws a second row of Valheim hotkey elements under the hud's hot bar, one per tool slot, and
 * refreshes it each time Tick is called with the local player. Tick finds the HotkeyBar once and
 * builds the row lazily on the first call that has a bar. It then shows or hides the row and fills
 * only the cells whose key is bound to an item. Build keeps its eight elements in a static list in
 * slot order, so element k, Slot.Tool1 + k and ToolKeys[k] always describe one cell. Hide and
 * Shown only touch the row's active state.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Gear {
  /// <summary>
  ///   The tool bar.  It is Valheim's own hotkey bar element prefab (icons, durability, stack
  ///   counts, the equipped and queued marks) repeated once per tool cell, in a row laid out one
  ///   element space from the hot bar.
  ///
  ///   It is shown while Alt is held or ForceShow is set.  Only the cells whose key holds an item
  ///   are drawn, packed side by side.
  ///
  ///   The eight slots 16...23 are the tool cells.
  /// </summary>
  internal static class ToolBar {

    /// <summary>One Valheim hotkey element, the prefab's children kept as found.</summary>
    private sealed class Element {
      public GameObject   Go;
      public Image        Icon;
      /// <summary>A dim rendering of the slot's art, for when the key holds nothing.</summary>
      public Image        Hint;
      public GuiBar       Durability;
      public TMP_Text     Amount;
      public TMP_Text     Binding;
      public GameObject   Equipped;
      public GameObject   Queued;
    }

    /// <summary>
    /// Filled by Build in slot order, and read by Tick with the same index k it uses for the slot
    /// and the key option, so its count of eight bounds both.
    /// </summary>
    private static readonly List<Element> elements = new List<Element>();
    
    /// <summary>
    /// A child of the hot bar, so it is destroyed along with the hud; Unity's null check then
    /// reports it missing and the next Tick builds a new one.
    /// </summary>
    private static RectTransform row;
    private static HotkeyBar     bar;

    public static void Tick(Player p) {
      Hud hud = Hud.instance;

      // Without a hud or player the row is only hidden, never destroyed, so a later Tick can show
      // it again.
      if (!hud || !p) { Hide(); return; }

      // Found once and cached; passing true lets an inactive bar be found as well.
      if (!bar) bar = hud.GetComponentInChildren<HotkeyBar>(true);
      if (!bar || !bar.m_elementPrefab) return;

      // Held with Alt, or kept up by ForceShow, while the option is on, the player lives, the
      // hot bar is on screen and the inventory is closed.
      bool show = (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || ForceShow) &&
                  Module.ToolBarOnHud.Value && Module.ToolCellsOn && !p.IsDead() &&
                  bar.gameObject.activeInHierarchy && !InventoryGui.IsVisible();

      // Build is only reached after bar has been checked, because it reads the bar's element
      // prefab and element space.
      if (!row) Build();

      row.gameObject.SetActive(show);
      if (!show) return;

      int shown = 0;

      for (int k = 0; k < elements.Count; k++) {
        Element el   = elements[k];
        Slot    slot = Slot.Tool1 + k;
        ItemDrop.ItemData it = State.Bound(p, slot);

        el.Go.SetActive(it != null);
        if (it == null) continue;

        // shown counts only the cells drawn so far, so bound items pack to the left: with items on
        // keys 2 and 5 only, they sit at 0 and at one element space.
        el.Go.transform.localPosition = new Vector3(shown++ * bar.m_elementSpace, 0f, 0f);
        el.Binding.text    = Keys.Short(Module.ToolKeys[k].Value);

        el.Icon.gameObject.SetActive(it != null);
        el.Hint.enabled = it == null && el.Hint.sprite;
        el.Equipped.SetActive(it != null && it.m_equipped);
        el.Queued.SetActive(it != null && p.IsEquipActionQueued(it));
        el.Amount.gameObject.SetActive(false); // weapons stack to one, there is never a count

        // The bar appears only for durability items that have lost some; at full durability it
        // stays hidden.
        bool dura = it != null && it.m_shared.m_useDurability && it.m_durability < it.GetMaxDurability();
        el.Durability.gameObject.SetActive(dura);

        if (it == null) continue;

        el.Icon.sprite = it.GetIcon();

        if (!dura) continue;

        // A broken item shows a full bar that flashes. sin(time × 10) changes sign every π/10,
        // about 0.31 seconds, switching between red and fully transparent.
        if (it.m_durability <= 0f) {
          el.Durability.SetValue(1f);
          el.Durability.SetColor(Mathf.Sin(Time.time * 10f) > 0f ? Color.red : new Color(0f, 0f, 0f, 0f));
        } else {
          el.Durability.SetValue(it.GetDurabilityPercentage());
          el.Durability.ResetColor();
        }
      }
    }

    /// <summary>
    ///   Valheim's hotkey element prefab instantiated once per cell under a row hung on the hot
    ///   bar itself.  The selected ping is switched off, and each child is looked up by its name
    ///   in the prefab.
    /// </summary>
    private static void Build() {
      // The row sits one element space down the bar's local y, and its cells step by the same
      // space along x, like the hot bar's own.
      row = new GameObject("Selnotix tool bar", typeof(RectTransform)).GetComponent<RectTransform>();
      row.SetParent(bar.transform, false);
      row.localPosition = new Vector3(0f, -bar.m_elementSpace, 0f);

      // Drops elements left from a row that was destroyed with an earlier hud, so index 0 again
      // means Tool1.
      elements.Clear();

      // Eight cells, matching Tool1 to Tool1 + 7; Tick assumes this count.
      for (int k = 0; k < 8; k++) {
        GameObject go = Object.Instantiate(bar.m_elementPrefab, row);
        go.transform.localPosition = new Vector3(k * bar.m_elementSpace, 0f, 0f);

        // The prefab must hold children with these exact names; each lookup takes the child as
        // found.
        Element el = new Element {
          Go         = go,
          Binding    = go.transform.Find("binding")   .GetComponent<TMP_Text>(),
          Icon       = go.transform.Find("icon")      .GetComponent<Image>(),
          Durability = go.transform.Find("durability").GetComponent<GuiBar>(),
          Amount     = go.transform.Find("amount")    .GetComponent<TMP_Text>(),
          Equipped   = go.transform.Find("equiped")   .gameObject,
          Queued     = go.transform.Find("queued")    .gameObject
        };

        Transform sel = go.transform.Find("selected"); // Valheim's pulse, off by design
        if (sel) sel.gameObject.SetActive(false);

        el.Binding.textWrappingMode = TextWrappingModes.NoWrap;
        el.Binding.overflowMode     = TextOverflowModes.Overflow;

        // A dim rendering of the slot's art, centred on the icon and drawn beneath it, so an
        // item's own icon covers it when the key holds one.
        Image hint = new GameObject("Slot hint", typeof(RectTransform)).AddComponent<Image>();
        hint.rectTransform.SetParent(el.Icon.rectTransform.parent, false);
        // Taking the icon's sibling index pushes the icon one place later, so the hint draws
        // beneath it.
        hint.rectTransform.SetSiblingIndex(el.Icon.rectTransform.GetSiblingIndex());
        hint.rectTransform.pivot = hint.rectTransform.anchorMax = hint.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        // The hint is centred on the icon's rect centre in world space and sized to 70 percent of
        // the icon, so a 64 pixel icon gets a 44.8 pixel hint.
        hint.rectTransform.position = el.Icon.rectTransform.TransformPoint(el.Icon.rectTransform.rect.center);
        hint.rectTransform.sizeDelta        = el.Icon.rectTransform.rect.size * 0.7f;
        hint.sprite         = SlotArt.Get(Slot.Tool1 + k);
        hint.preserveAspect = true;
        // It is not a raycast target, so it never takes clicks or hovers meant for the cell.
        hint.raycastTarget  = false;
        hint.color          = new Color(1f, 1f, 1f, 0.25f);
        el.Hint = hint;

        elements.Add(el);
      }
    }

    public static void Hide() {
      // Does nothing before Build has made the row.
      if (row) row.gameObject.SetActive(false);
    }

    /// <summary>True while the row is on screen.</summary>
    public static bool Shown => row && row.gameObject.activeInHierarchy;

    /// <summary>Shows the bar without Alt being held.</summary>
    public static bool ForceShow;
  
    
  }
}
