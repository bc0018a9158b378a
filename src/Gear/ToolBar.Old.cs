/*
 * Shows a second row of hotbar cells for the items bound to the tool slots, cloned from the Hud's
 * HotkeyBar prefab. Tick runs each frame: it caches the bar, decides visibility, builds the row
 * once through Build, then fills the cells. Build and Tick share the static row, bar and elements,
 * so Build runs only after Tick has found a bar with a prefab. Hide only deactivates the row, so
 * its cells stay built for reuse.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Gear
{
    /// <summary>
    /// Holding Alt shows a row below the Hud's own hotbar with the items bound to the
    /// tool slots and their keys, so they can be used without opening the inventory.
    /// </summary>
    internal static class ToolBar
    {
        private sealed class Element
        {
            public GameObject Go;
            public Image Icon;
            public Image Hint;
            public GuiBar Durability;
            public TMP_Text Amount, Binding;
            public GameObject Equipped, Queued;
        }
        /// <summary>
        /// Element i shows Slot (16 + i), so the eight cells cover slots 16 through 23.
        /// </summary>
        private const int ToolSlot = 16;
        private static readonly List<Element> elements = new List<Element>();
        private static RectTransform row;
        private static HotkeyBar bar;
        public static bool ForceShow;

        public static void Tick(Player p)
        {
            var h = Hud.instance;
            if (!h || !p) { Hide(); return; }

            // The true argument lets the search find a HotkeyBar that is inactive at the moment;
            // the result is cached until Unity destroys it.
            if (!bar) bar = h.GetComponentInChildren<HotkeyBar>(true);
            if (!bar || !bar.m_elementPrefab) return;

            bool show = (Input.GetKey(KeyCode.LeftAlt)
                      || Input.GetKey(KeyCode.RightAlt)
                      || ForceShow)
                     && Module.ToolBarOnHud.Value && Module.ToolCellsOn
                     && !p.IsDead() && bar.gameObject.activeInHierarchy
                     && !InventoryGui.IsVisible();
            // A destroyed row also tests false here, so the row and its cells are rebuilt under
            // the current bar.
            if (!row) Build();
            row.gameObject.SetActive(show);
            if (!show) return;

            // n counts only filled cells, so bound items pack to the left: with slots 16 and 19
            // bound, they sit at x = 0 and x = m_elementSpace.
            int n = 0;
            for (int i = 0; i < elements.Count; i++)
            {
                var e = elements[i];
                var it = State.Bound(p, (Slot)(ToolSlot + i));
                e.Go.SetActive(it != null);
                if (it == null) continue;

                e.Go.transform.localPosition = new Vector3(n++ * bar.m_elementSpace, 0f, 0f);
                // Key settings are indexed by the same offset i as the slot.
                e.Binding.text = Keys.Short(Module.ToolKeys[i].Value);
                e.Icon.gameObject.SetActive(it != null);
                e.Hint.enabled = it == null && e.Hint.sprite;
                e.Equipped.SetActive(it != null && it.m_equipped);
                e.Queued.SetActive(it != null && p.IsEquipActionQueued(it));
                e.Amount.gameObject.SetActive(false);

                // The bar shows only for items that use durability and have lost some, so full
                // items stay uncluttered.
                bool dur = it != null && it.m_shared.m_useDurability
                        && it.m_durability < it.GetMaxDurability();
                e.Durability.gameObject.SetActive(dur);
                if (it == null) continue;
                e.Icon.sprite = it.GetIcon();
                if (!dur) continue;
                // A broken item shows a full bar that swaps between red and clear about every 0.31
                // s, half of the 2π/10 period of the sine.
                if (it.m_durability <= 0f)
                {
                    e.Durability.SetValue(1f);
                    // Broken: blink the bar.
                    e.Durability.SetColor(Mathf.Sin(Time.time * 10f) > 0f
                        ? Color.red : new Color(0, 0, 0, 0));
                }
                else
                {
                    e.Durability.SetValue(it.GetDurabilityPercentage());
                    e.Durability.ResetColor();
                }
            }
        }

        private static void Build()
        {
            row = new GameObject("Selnotix tool bar", typeof(RectTransform)).GetComponent<RectTransform>();
            row.SetParent(bar.transform, false);
            // One row below the vanilla bar, at its pitch.
            row.localPosition = new Vector3(0f, -bar.m_elementSpace, 0f);
            // Clearing first keeps a rebuild from keeping cells that belonged to a destroyed row.
            elements.Clear();

            for (int i = 0; i < 8; i++)
            {
                var go = UnityEngine.Object.Instantiate(bar.m_elementPrefab, row);
                go.transform.localPosition = new Vector3(i * bar.m_elementSpace, 0f, 0f);
                var e = new Element
                {
                    Go = go,
                    Binding = go.transform.Find("binding").GetComponent<TMP_Text>(),
                    Icon = go.transform.Find("icon").GetComponent<Image>(),
                    Durability = go.transform.Find("durability").GetComponent<GuiBar>(),
                    Amount = go.transform.Find("amount").GetComponent<TMP_Text>(),
                    Equipped = go.transform.Find("equiped").gameObject,
                    Queued = go.transform.Find("queued").gameObject
                };
                // The hotbar's selection frame is hidden because these cells are never the
                // selected one.
                var sel = go.transform.Find("selected");
                if (sel) sel.gameObject.SetActive(false);
                // Key names stay on one line and may spill past the cell instead of wrapping.
                e.Binding.textWrappingMode = TextWrappingModes.NoWrap;
                e.Binding.overflowMode = TextOverflowModes.Overflow;

                // Faint art of the slot each shortcut belongs to.
                var hint = new GameObject("Slot hint", typeof(RectTransform)).AddComponent<Image>();
                hint.rectTransform.SetParent(e.Icon.rectTransform.parent, false);
                // Taking the icon's sibling index puts the hint just before the icon, so the icon
                // draws over it.
                hint.rectTransform.SetSiblingIndex(e.Icon.rectTransform.GetSiblingIndex());
                hint.rectTransform.anchorMin = hint.rectTransform.anchorMax = hint.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                // The hint is centred on the icon's centre in world space and sized to 70% of the
                // icon.
                hint.rectTransform.position = e.Icon.rectTransform.TransformPoint(e.Icon.rectTransform.rect.center);
                hint.rectTransform.sizeDelta = e.Icon.rectTransform.rect.size * 0.7f;
                hint.sprite = SlotArt.Get((Slot)(ToolSlot + i));
                hint.preserveAspect = true;
                hint.raycastTarget = false;
                hint.color = new Color(1f, 1f, 1f, 0.25f);
                e.Hint = hint;

                elements.Add(e);
            }
        }

        /// <summary>
        /// Tick also calls this when the Hud or the player is missing.
        /// </summary>
        public static void Hide()
        {
            if (row) row.gameObject.SetActive(false);
        }

        /// <summary>Whether the tool bar is currently visible.</summary>
        public static bool Shown => row && row.gameObject.activeInHierarchy;
    }
}
