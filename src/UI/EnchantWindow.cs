using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using static PassiveTree.RunicCraft.Enchants;

namespace PassiveTree.UI;

/// <summary>
/// The Enchant tab on the rune carver table, and nothing else.
///
/// This file only paints widgets, fills tooltips, and forwards a click to
/// <see cref="Enchants"/>. The rows, the tier ranges, the costs and the apply/remove
/// transactions all live in that model.
///
/// Every widget in here derives from something vanilla already builds — the tab button, its
/// requirement slots, the recipe row, the bag grid cell and its tooltip. Nothing loads an asset.
/// </summary>
public static class EnchantWindow
{
    /// <summary>The button's two cost slots, cloned from vanilla's requirement slot.</summary>
    private static GameObject[] costSlots = new GameObject[2];

    /// <summary>The vanilla tab, co-located with theirs, so it reads as a tab and not a bolted-on button.</summary>
    private static Button tab;
    private static TMP_Text[] tabLabel;

    // ---- window state -----------------------------------------------------
    private static bool open;
    private static RectTransform root;
    private static RectTransform list;
    private static RectTransform typeBar;
    private static ScrollRect scroll;
    private static UnityEngine.UI.Image cellIcon;
    private static UITooltip cellTip;
    private static TMP_Text whyText;
    private static TMP_Text applyLabel;
    private static Button apply;
    private static ItemDrop.ItemData target;
    private static Tab shownTab;
    private static string expanded;
    private static Row pickRow;
    private static int pickTier = -1;
    private static string builtKey;
    private static float next;
    private static string toast;
    private static float toastUntil;
    private static Color toastColor;
    private static Image cellBg;

    /// <summary>Which type buttons exist, kept so a tab change can recolour them without a rebuild.</summary>
    private static readonly List<(Button button, Tab tab)> typeButtons = new();
    /// <summary>The vanilla widgets hidden while the Enchant window covers the crafting panel.</summary>
    private static readonly Dictionary<GameObject, bool> hidden = new();
    private static readonly string[] Covered =
        { "RecipeList", "Decription", "RepairButton", "RepairSimple", "selected_frame" };

    // ---- the vanilla tab --------------------------------------------------

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
    private static class Gui_Awake
    {
        private static void Postfix(InventoryGui __instance)
        {
            // A new InventoryGui after a scene load; the widgets built on the old one are gone.
            tab = null;
            root = null;
            open = false;
            target = null;
            MakeTab(__instance);
        }
    }

    private static void MakeTab(InventoryGui gui)
    {
        // Called every frame by Tick; it only builds once per InventoryGui, and never when the
        // Upgrade tab is missing.
        if (tab != null || gui?.m_tabUpgrade == null)
        {
            return;
        }

        // Parented next to Upgrade, so it takes the vanilla tab row's look and layout.
        GameObject copy = UnityEngine.Object.Instantiate(gui.m_tabUpgrade.gameObject, gui.m_tabUpgrade.transform.parent);
        copy.name = "PT_TabEnchant";
        tab = copy.GetComponent<Button>();
        // The copy keeps the vanilla click, which would close us and open reforge.
        tab.onClick = new Button.ButtonClickedEvent();
        tab.onClick.AddListener(() =>
        {
            // Clearing builtKey and next below makes the first open frame rebuild and repaint at
            // once.
            open = true;
            // Leaves the salvage page quietly.
            CraftSalvage.TestSalvaging(false);
            // Vanilla OnTabUpgradePressed leaves Crafting disabled and Upgrade enabled. Both belong
            // to vanilla; re-read them here instead of patching its tab handlers.
            gui.m_tabCraft.interactable = true;
            gui.m_tabUpgrade.interactable = true;
            tab.interactable = false;
            if (CraftSalvage.Tab != null)
            {
                CraftSalvage.Tab.interactable = true;
            }
            builtKey = null;
            next = 0f;
        });
        tabLabel = copy.GetComponentsInChildren<TMP_Text>(true);
        foreach (TMP_Text t in tabLabel)
        {
            t.text = L.Id("enchant.ui.tab", "Enchant");
        }
        // Starts hidden; Tick shows it only while the player uses a rune carver table.
        copy.SetActive(false);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTabCraftPressed))]
    private static class Tab_Craft
    {
        /// <summary>
        /// Any vanilla tab leaves our page before its own handler runs.
        /// </summary>
        private static void Prefix() => Close();
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTabUpgradePressed))]
    private static class Tab_Upgrade
    {
        private static void Prefix() => Close();
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    private static class Gui_Hide
    {
        private static void Postfix()
        {
            Close();
            // Hiding the inventory also forgets the placed item; switching tabs does not.
            target = null;
        }
    }

    /// <summary>Leaves our page and restores the vanilla reforge layout that is about to be shown.</summary>
    private static void Close()
    {
        open = false;
        if (tab != null)
        {
            tab.interactable = true;
        }
        if (root != null)
        {
            root.gameObject.SetActive(false);
        }
        // Gives back the widgets Cover hid, with the active states they had.
        RunicAnvilWindow.Uncover(hidden);
    }

    // ---- visibility + the repaint ----------------------------------------

    // Runs late, after vanilla draws the tab row.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
    private static class Tick
    {
        [HarmonyPriority(-12)]
        private static void Postfix(InventoryGui __instance)
        {
            InventoryGui g = __instance;
            MakeTab(g);
            if (tab == null)
            {
                return;
            }

            CraftingStation station = Player.m_localPlayer?.GetCurrentCraftingStation();
            bool onChair = InventoryGui.IsVisible() && station != null && RuneCarverTable.Is(station);
            tab.gameObject.SetActive(onChair);
            if (!onChair)
            {
                if (open)
                {
                    Close();
                }
                return;
            }

            // The row belongs to vanilla and moves with the bar; read both buttons again each frame.
            RectTransform craft = g.m_tabCraft.GetComponent<RectTransform>();
            RectTransform up = g.m_tabUpgrade.GetComponent<RectTransform>();
            // The gap between Craft and Upgrade is the row's step. The Enchant tab goes one step
            // past the last visible tab, Salvage when it shows, else Upgrade.
            float step = up.anchoredPosition.x - craft.anchoredPosition.x;
            RectTransform last = CraftSalvage.Tab != null && CraftSalvage.Tab.gameObject.activeSelf
                ? CraftSalvage.Tab.GetComponent<RectTransform>()
                : up;
            tab.GetComponent<RectTransform>().anchoredPosition =
                new Vector2(last.anchoredPosition.x + step, up.anchoredPosition.y);

            // Salvage owns the left side; leave when it opens.
            if (open && CraftSalvage.Salvaging)
            {
                Close();
            }

            if (!open)
            {
                if (root != null)
                {
                    root.gameObject.SetActive(false);
                }
                RunicAnvilWindow.Uncover(hidden);
                return;
            }

            if (root == null)
            {
                Build(g);
            }
            root.gameObject.SetActive(true);
            root.SetAsLastSibling();
            // Covers the vanilla widgets again every frame, since vanilla can turn them back on.
            RunicAnvilWindow.Cover(g.m_crafting, hidden, Covered);
            // Vanilla's tab handlers may disable Craft or Upgrade; both stay clickable so the
            // player can leave this page.
            g.m_tabCraft.interactable = true;
            g.m_tabUpgrade.interactable = true;

            // Drops the target once it leaves the bag, for example when it is dropped, so an item
            // no longer held can't be enchanted.
            if (target != null && !Player.m_localPlayer.GetInventory().ContainsItem(target))
            {
                target = null;
            }

            // Repaints at most every 0.2s of unscaled time. A state change sets next to 0 so the
            // very next frame repaints.
            if (Time.unscaledTime < next)
            {
                return;
            }
            next = Time.unscaledTime + 0.2f;
            Draw();
        }
    }

    // ---- layout -----------------------------------------------------------

    internal static bool Open => open && root != null && root.gameObject.activeInHierarchy;
    internal static ItemDrop.ItemData Target => target;

    /// <summary>Built once the vanilla crafting panel exists, so the window is the same size, not guessed.</summary>
    private static void Build(InventoryGui g)
    {
        RectTransform frame = g.m_crafting;
        var tabCorners = new Vector3[4];
        g.m_tabCraft.GetComponent<RectTransform>().GetWorldCorners(tabCorners);
        var corners = new Vector3[4];
        frame.GetWorldCorners(corners);
        // A zero scale would divide by zero; 1 is used instead.
        float scale = frame.lossyScale.y > 0f ? frame.lossyScale.y : 1f;
        // The top offset clears the tab row: the distance in local units from the frame's top
        // corner to the tab's bottom, plus 8, and never less than 40.
        float top = Mathf.Max(40f, (corners[1].y - tabCorners[0].y) / scale + 8f);
        root = UiKit.Go("PT_EnchantWindow", frame).GetComponent<RectTransform>();
        UiKit.Stretch(root.gameObject, 14f, 14f, top, 14f);

        UnityEngine.UI.Image bg = UiKit.Image(root, "Bg", null, Color.clear, UnityEngine.UI.Image.Type.Simple);
        UiKit.Stretch(bg.gameObject, 0f, 0f, 0f, 0f);
        bg.raycastTarget = true;

        float frameW = frame.rect.width - 28f;
        float frameH = frame.rect.height - top - 14f;
        float y = 4f;
        float sp = g.m_playerGrid.m_elementSpace;
        // The item slot, built from vanilla's bag cell so its backing and its tooltip are vanilla's.
        GameObject element = UnityEngine.Object.Instantiate(g.m_playerGrid.m_elementPrefab, root, false);
        element.name = "PT_EnchantCell";
        element.SetActive(true);
        RectTransform cell = (RectTransform)element.transform;
        cell.anchorMin = cell.anchorMax = new Vector2(0.5f, 1f);
        cell.pivot = new Vector2(0.5f, 1f);
        cell.anchoredPosition = new Vector2(0f, -y);
        // 10% larger than vanilla's bag cell.
        cell.localScale = Vector3.one * 1.1f;
        InventoryElement els = element.GetComponent<InventoryElement>();
        // Initialize is called before the vanilla listeners are removed, so any it adds are
        // cleared too.
        els.Initialize(0, 0);
        // Our own handler is added after; the click belongs to placing, not to vanilla's grid click.
        els.m_button.onClick.RemoveAllListeners();
        if (els.m_selected != null)
        {
            els.m_selected.SetActive(false);
        }
        foreach (Graphic n in new Graphic[] { els.m_equiped, els.m_queued, els.m_noteleport, els.m_food, els.m_quality, els.m_amount })
        {
            if (n != null)
            {
                n.gameObject.SetActive(false);
            }
        }
        if (els.m_durability != null)
        {
            els.m_durability.gameObject.SetActive(false);
        }
        Transform bind = element.transform.Find("binding");
        if (bind != null)
        {
            bind.gameObject.SetActive(false);
        }
        cellIcon = els.m_icon;
        cellTip = els.m_tooltip;
        element.AddComponent<CellInput>();
        // Vanilla's own ingredient backing goes behind the icon, so it is not the bare keyhole.
        Image slotBg = g.m_recipeRequirementList != null && g.m_recipeRequirementList.Length > 0
            ? g.m_recipeRequirementList[0].GetComponent<UnityEngine.UI.Image>()
            : null;
        UnityEngine.UI.Image cb = UiKit.Image(element.transform, "PT_Slot",
            slotBg != null ? slotBg.sprite : null,
            slotBg != null ? slotBg.color : new Color(0f, 0f, 0f, 0.5f),
            slotBg != null ? slotBg.type : UnityEngine.UI.Image.Type.Simple);
        UiKit.Stretch(cb.gameObject, -2f, -2f, -2f, -2f);
        cb.raycastTarget = false;
        cb.transform.SetAsFirstSibling();
        // Moves y past the cell, scaled by the same 1.1 as the cell, plus an 8-unit gap.
        y += sp * 1.1f + 8f;

        // The action button, cloned from vanilla, with the two cost slots beside it.
        GameObject costTemplate = g.m_recipeRequirementList != null && g.m_recipeRequirementList.Length > 0
            ? g.m_recipeRequirementList[0]
            : null;
        // The button is 42% of the inner width, capped at 200. With a 400 frame that is 168.
        float rb = Mathf.Min(200f, frameW * 0.42f);
        // Centred as a pair, so the gap reads as one cluster rather than half the window.
        apply = RunicAnvilWindow.VanillaButton(g, root, new Vector2(-30f, -y - 22f),
            new Vector2(rb, 44f), OnButton);
        applyLabel = apply.GetComponentInChildren<TMP_Text>();
        for (int i = 0; i < costSlots.Length; i++)
        {
            if (costTemplate == null)
            {
                break;
            }
            GameObject slot = UnityEngine.Object.Instantiate(costTemplate, root, false);
            slot.name = "PT_EnchantCost" + i;
            slot.SetActive(true);
            RectTransform sr = (RectTransform)slot.transform;
            sr.anchorMin = sr.anchorMax = new Vector2(0.5f, 1f);
            sr.pivot = new Vector2(0f, 0.5f);
            // Each slot starts 10 past the button's right edge, which is -30 + rb/2. The next slot
            // follows at the slot's width plus 6.
            sr.anchoredPosition = new Vector2(-30f + rb * 0.5f + 10f + i * (sr.rect.width + 6f), -y - 22f);
            costSlots[i] = slot;
        }
        y += 48f;

        whyText = UiKit.Text(root, "Why", "", 12f, Bad, TextAlignmentOptions.Center);
        UiKit.Rect(whyText.gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -y - 8f), new Vector2(frameW - 20f, 16f));
        y += 22f;

        // The frame around everything under the button, vanilla's recipe backing.
        GameObject frameGo = UiKit.Go("Frame", root);
        UiKit.Rect(frameGo, new Vector2(0.5f, 1f), new Vector2(0f, -y - (frameH - y) * 0.5f), new Vector2(frameW, frameH - y));
        // The recipe list backing, copied from vanilla so it looks like the same table.
        UnityEngine.UI.Image recipeBack = frame.Find("RecipeList")?.GetComponent<UnityEngine.UI.Image>();
        UnityEngine.UI.Image frameBg = frameGo.AddComponent<UnityEngine.UI.Image>();
        if (recipeBack != null)
        {
            frameBg.sprite = recipeBack.sprite;
            frameBg.type = recipeBack.type;
            frameBg.color = recipeBack.color;
        }
        else
        {
            frameBg.color = new Color(0f, 0f, 0f, 0.35f);
        }

        // Types across the top, then the list beneath. Not overlapping, not nested.
        typeBar = UiKit.Go("Types", frameGo.transform).GetComponent<RectTransform>();
        UiKit.Rect(typeBar.gameObject, new Vector2(0f, 1f), new Vector2(8f, -8f), new Vector2(frameW - 16f, 78f), new Vector2(0f, 1f));
        typeButtons.Clear();
        const int perRow = 6;
        // Six buttons per row, each a sixth of the bar less a 3-unit gap. A 616 bar gives 616/6 -
        // 3 ≈ 99.7.
        float bw = (frameW - 16f) / perRow - 3f;
        for (int i = 0; i < Tabs.Count; i++)
        {
            Tab t = Tabs[i];
            // Extra tabs wrap onto new rows, 26 units apart. The 78-unit bar fits three.
            int r = i / perRow;
            int c = i % perRow;
            Button b = RunicAnvilWindow.VanillaButton(g, typeBar, new Vector2(0f, -r * 26f - 12f),
                new Vector2(bw, 24f), () =>
                {
                    shownTab = t;
                    expanded = null;
                    builtKey = null;
                    next = 0f;
                });
            Corner(b, c * (bw + 3f) + bw * 0.5f);
            foreach (TMP_Text l in b.GetComponentsInChildren<TMP_Text>(true))
            {
                l.text = TabName(t);
                l.fontSizeMax = 13f;
                l.fontSizeMin = 8f;
            }
            typeButtons.Add((b, t));
        }

        GameObject listGo = UiKit.Go("List", frameGo.transform);
        // Starts 90 below the frame's top, under the type bar, and takes the height left under it.
        UiKit.Rect(listGo, new Vector2(0f, 1f), new Vector2(6f, -90f), new Vector2(frameW - 12f, frameH - y - 96f), new Vector2(0f, 1f));
        listGo.AddComponent<UnityEngine.UI.Image>().color = Color.clear;
        scroll = listGo.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        GameObject view = UiKit.Go("Viewport", listGo.transform);
        UiKit.Stretch(view, 0f, 0f, 0f, 0f);
        view.AddComponent<RectMask2D>();
        list = UiKit.Go("Content", view.transform).GetComponent<RectTransform>();
        list.anchorMin = new Vector2(0f, 1f);
        list.anchorMax = new Vector2(1f, 1f);
        list.pivot = new Vector2(0.5f, 1f);
        list.anchoredPosition = Vector2.zero;
        list.sizeDelta = Vector2.zero;
        VerticalLayoutGroup vlg = list.gameObject.AddComponent<VerticalLayoutGroup>();
        // The layout group sizes rows from their LayoutElement, and the fitter grows the content
        // to match, so the scroll range follows the row count.
        vlg.childControlHeight = true;
        vlg.childControlWidth = true;
        vlg.childForceExpandHeight = false;
        vlg.spacing = 0f;
        ContentSizeFitter fit = list.gameObject.AddComponent<ContentSizeFitter>();
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        scroll.viewport = view.GetComponent<RectTransform>();
        scroll.content = list;
        scroll.scrollSensitivity = 120f;
        // Called once, here. Idling in Draw's repaint would drop NEW labels onto the old rows.
        TruncatedTip.Watch(list);

        root.gameObject.SetActive(false);
    }

    private static void Corner(Button b, float x)
    {
        RectTransform t = (RectTransform)b.transform;
        t.anchorMin = t.anchorMax = new Vector2(0f, 1f);
        t.anchoredPosition = new Vector2(x, t.anchoredPosition.y);
    }

    // ---- state changes ----------------------------------------------------

    /// <summary>Called when an item is dropped on the cell or Ctrl+clicked in the bag.</summary>
    internal static void Place(ItemDrop.ItemData it)
    {
        // A new item clears the picked row and tier, so a tier chosen for the last item is never
        // applied to this one.
        target = it;
        pickRow = null;
        pickTier = -1;
        Tab own = Enchants.TabOf(it);
        if (own != null)
        {
            // Jumps to the tab for the item's kind; when none matches, the tab already shown
            // stays.
            shownTab = own;
        }
        expanded = null;
        builtKey = null;
        next = 0f;
        JewelSfx.Place();
    }

    // ---- repaint ----------------------------------------------------------

    private static Color Gold => new(1f, 0.86f, 0.55f);
    private static Color Body => new(0.92f, 0.88f, 0.8f);
    private static Color Dim => new(0.6f, 0.57f, 0.52f);
    private static Color Bad => new(1f, 0.45f, 0.38f);
    private static Color Good => new(0.6f, 0.95f, 0.65f);
    private static Color Light => new(0.84f, 0.95f, 1f);
    private static Color Dim2 => Dim;

    private static void Draw()
    {
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            return;
        }

        // Set only once, to the tab for the placed item's kind or else the first tab; after that,
        // user picks hold.
        shownTab ??= Enchants.TabOf(target) ?? Enchants.Tabs[0];

        foreach ((Button b, Tab t) in typeButtons)
        {
            // The shown tab's button is disabled and gold, the rest stay clickable.
            b.interactable = t != shownTab;
            TMP_Text lab = b.GetComponentInChildren<TMP_Text>();
            if (lab != null)
            {
                lab.color = t == shownTab ? Gold : Body;
            }
        }

        // The player's enchant data and the item's roll both change what the rows show.
        string data = p.m_customData != null && p.m_customData.TryGetValue("pt.enchants", out string d) ? d : "";
        // The key joins everything a row's look depends on: shown tab, expanded row, placed item,
        // picked row and tier, the player's enchant data and the item's gear roll. Any change
        // rebuilds the list; an unchanged key only repaints the side panel.
        string key = shownTab.Id + "|" + expanded + "|" + (target?.GetHashCode() ?? 0) + "|" + pickRow?.Id + pickTier
                     + "|" + data + "|" + (target != null ? GearEnvelopeKey(target) : "");
        if (key != builtKey)
        {
            builtKey = key;
            Rebuild(p);
            // Scrolls only after a rebuild and only once per expand, so the user can scroll away
            // from the open row afterward.
            if (scrollTo && openRow != null)
            {
                scrollTo = false;
                ScrollTo(openRow);
            }
        }
        DrawSide(p);
    }

    /// <summary>The row opened last, scrolled into view once the list is rebuilt.</summary>
    private static GameObject openRow;
    private static bool scrollTo;

    /// <summary>A short key for the item's rolled gear data, so a change to it repaints the list.</summary>
    private static string GearEnvelopeKey(ItemDrop.ItemData it)
        => it.m_customData != null && it.m_customData.TryGetValue("pt.gear", out string v) ? v.GetHashCode().ToString() : "";

    /// <summary>Rebuilds the list for the shown tab and the placed item.</summary>
    private static void Rebuild(Player p)
    {
        InventoryGui g = InventoryGui.instance;
        // Walks children from the end, since detaching a child shifts the indices of those after
        // it.
        for (int i = list.childCount - 1; i >= 0; i--)
        {
            // Destroy alone leaves the dead row in the scroll's search list long enough for Refresh
            // to step on it on the first frame it repaints. Detach first so it is gone at once.
            GameObject dead = list.GetChild(i).gameObject;
            // Detaching before Destroy matters: Destroy only takes effect at the end of the frame,
            // and the row would still count as a child until then.
            dead.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(dead);
        }
        openRow = null;
        // Trophy rows sort after every themed row; within each group prefixes and suffixes follow
        // Place, then theme order. A row with no theme gets 99, so it sorts after every listed
        // theme.
        List<Row> rows = Enchants.Rows
            .Where(r => Enchants.OnTab(r, shownTab, target))
            .OrderBy(r => r.Boss != null ? 1 : 0)
            .ThenBy(r => r.Place)
            .ThenBy(r => r.Theme != null ? Enchants.Themes.IndexOf(r.Theme) : 99)
            .ToList();

        if (rows.Count == 0)
        {
            Header(L.Id("enchant.ui.empty", "No enchantments for this kind of item"));
            return;
        }

        int last = -1;
        foreach (Row r in rows)
        {
            // Any Place other than zero is grouped under SUFFIXES. A header is written only when
            // the band changes, so each band gets one header as long as the sort keeps the bands
            // together.
            int band = (int)r.Place != 0 ? 1 : 0;
            if (last != band)
            {
                last = band;
                Header(band == 0 ? L.Id("enchant.ui.prefixes", "PREFIXES") : L.Id("enchant.ui.suffixes", "SUFFIXES"));
            }

            bool appliedHere = Enchants.AnyOpen(p, r);
            bool fits = target == null || Enchants.Fits(r, target);
            bool folded = expanded == r.Id;
            int openTier = -1;
            // Looks for the highest tier the player has open, from tier 5 down; it stays -1 when
            // none is open, and the row then shows no tier label.
            for (int i = 5; i >= 0; i--)
            {
                if (Enchants.Open(p, r, i))
                {
                    openTier = i;
                    break;
                }
            }

            GameObject row = Recipe(g, ThemeIcon(r), EnchantLoot.RowName(r),
                openTier >= 0 ? Enchants.Labels[openTier] : "",
                appliedHere && fits, pickRow == r && pickTier < 0,
                () =>
                {
                    // Clicking the open row again folds it; only one row is expanded at a time.
                    expanded = expanded == r.Id ? null : r.Id;
                    scrollTo = expanded != null;
                    builtKey = null;
                    next = 0f;
                }, 0f);
            if (folded)
            {
                openRow = row;
            }

            // A themed row's icon takes its theme colour, a trophy keeps its vanilla sprite;
            // both fade when the row is not open or does not fit this item.
            if (r.Boss == null)
            {
                UnityEngine.UI.Image recipeIcon = row.transform.Find("icon")?.GetComponent<UnityEngine.UI.Image>();
                if (recipeIcon != null && recipeIcon.enabled)
                {
                    Color tint = r.Theme != null ? r.Theme.Color : new Color(0.85f, 0.82f, 0.75f);
                    tint.a = appliedHere && fits ? 1f : 0.35f;
                    recipeIcon.color = tint;
                }
            }

            // Disclosure on the recipe row itself, in vanilla's right-hand slot; the icon sits left.
            Fold(row, folded);
            if (!folded)
            {
                continue;
            }

            // Tier rows are listed highest first. A null tier slot is skipped, so a row may show
            // fewer than six.
            for (int i = 5; i >= 0; i--)
            {
                if (r.Tiers[i] == null)
                {
                    continue;
                }
                bool held = Enchants.Open(p, r, i);
                // Copies the loop variable so each click handler keeps its own tier.
                int tier = i;
                GameObject sub = Recipe(g, null, Range(r, i), Enchants.Labels[i],
                    held && fits, pickRow == r && pickTier == i,
                    () =>
                    {
                        pickRow = r;
                        pickTier = tier;
                        builtKey = null;
                        next = 0f;
                        JewelSfx.Place();
                    }, 22f);
                // Each tier shows the dust it costs.
                Enchants.CostOf(i, out int dust, out int divine);
                CostBadge(sub, 22f, dust, divine, held && fits);
            }
        }
    }

    /// <summary>The disclosure arrow on the right of the recipe row.</summary>
    private static void Fold(GameObject row, bool open)
    {
        TMP_Text t = UiKit.Text(row.transform, "Fold", "▶", 11f, new Color(0.86f, 0.84f, 0.78f, 0.9f), TextAlignmentOptions.Center);
        RectTransform rt = t.rectTransform;
        rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = new Vector2(-14f, 0f);
        rt.sizeDelta = new Vector2(18f, 18f);
        rt.localEulerAngles = new Vector3(0f, 0f, open ? -90f : 0f);
        // The tier label gives way to the arrow, or a long line runs under it.
        if (row.transform.Find("Tier") is RectTransform body)
        {
            // Shrinks the tier label's right edge by 22 units each time this runs on a row.
            body.offsetMax = new Vector2(body.offsetMax.x - 22f, body.offsetMax.y);
        }
    }

    /// <summary>A boss row shows its trophy, the rest the enchant scroll.</summary>
    private static Sprite ThemeIcon(Row r)
    {
        string item = r.Boss != null ? "Trophy" + r.Boss : "PT_EnchantScroll";
        // These three bosses use trophy names that don't follow "Trophy" + boss.
        if (r.Boss == "gd_king")
        {
            item = "TrophyTheElder";
        }
        else if (r.Boss == "Dragon")
        {
            item = "TrophyDragonQueen";
        }
        else if (r.Boss == "GoblinKing")
        {
            item = "TrophyGoblinKing";
        }
        return ObjectDB.instance?.GetItemPrefab(item)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
    }

    private static string Range(Row r, int i)
    {
        // Whole values print without decimals, others with at most one decimal place. 3 gives "3",
        // 2.5 gives "2.5".
        static string Num(float v) => v.ToString(v % 1f == 0f ? "0" : "0.#");
        LootCatalog.TierDef td = r.Tiers[i];
        LootCatalog.AffixDef def = r.Owners[i];
        if (td == null || def == null)
        {
            return "";
        }
        // Without a placed item the multiplier is 1, so the range shown is the tier's base range.
        float m = target != null ? LootRoller.MultFor(def, ItemTags.Of(target)) : 1f;
        float a = LootRoller.Final(td.Min, m, td.Step);
        float b = LootRoller.Final(td.Max, m, td.Step);
        // Auto-text lines show the magnitude; the sign is passed on separately.
        if (def.AutoText)
        {
            // Magnitudes are sorted so a negative range such as -5 to -2 reads "2–5". The sign
            // travels by way of td.Max < 0.
            float lo = Mathf.Abs(a);
            float hi = Mathf.Abs(b);
            if (lo > hi)
            {
                (lo, hi) = (hi, lo);
            }
            // Equal ends show as one number, not "3–3".
            return Enchants.Line(def, Mathf.Approximately(lo, hi) ? Num(lo) : Num(lo) + "–" + Num(hi), td.Max < 0f);
        }
        string roll = Mathf.Approximately(a, b) ? Num(a) : Num(a) + "–" + Num(b);
        return Enchants.Line(def, roll, false);
    }

    /// <summary>A recipe row cloned from the crafting table, so it reads as vanilla's list, not ours.</summary>
    private static GameObject Recipe(InventoryGui g, Sprite icon, string name, string tier, bool on,
        bool selected, UnityEngine.Events.UnityAction click, float indent)
    {
        GameObject go = UnityEngine.Object.Instantiate(g.m_recipeElementPrefab, list, false);
        go.SetActive(true);
        LayoutElement le = go.AddComponent<LayoutElement>();
        // Tier rows sit a little flatter than their parent row.
        le.preferredHeight = indent > 0f ? g.m_recipeListSpace * 0.8f : g.m_recipeListSpace;
        le.minHeight = le.preferredHeight;

        UnityEngine.UI.Image img = go.transform.Find("icon")?.GetComponent<UnityEngine.UI.Image>();
        if (img != null)
        {
            img.sprite = icon;
            img.enabled = icon != null;
            img.color = on ? Color.white : new Color(1, 1, 1, 0.35f);
        }
        TMP_Text n = go.transform.Find("name")?.GetComponent<TMP_Text>();
        if (n != null)
        {
            n.text = name;
            n.color = on ? (indent > 0f ? Light : Color.white) : new Color(0.66f, 0.66f, 0.66f, 1f);
            // One line, cut with an ellipsis; the full text is in the tip.
            n.enableAutoSizing = false;
            n.fontSize = indent > 0f ? 13f : 15f;
            n.textWrappingMode = TextWrappingModes.NoWrap;
            n.overflowMode = TextOverflowModes.Ellipsis;
            RectTransform nt = n.rectTransform;
            nt.anchorMin = new Vector2(0f, 0f);
            nt.anchorMax = new Vector2(1f, 1f);
            // Clear of the icon and of the disclosure arrow.
            nt.pivot = new Vector2(0f, 0.5f);
            // 46 clears the icon, plus the indent. The -40 on the right leaves room for the tier
            // label and arrow.
            nt.offsetMin = new Vector2(46f + indent, 0f);
            nt.offsetMax = new Vector2(-40f, 0f);
            n.alignment = TextAlignmentOptions.MidlineLeft;
        }
        Transform dur = go.transform.Find("Durability");
        if (dur != null)
        {
            dur.gameObject.SetActive(false);
        }
        TMP_Text lvl = go.transform.Find("QualityLevel")?.GetComponent<TMP_Text>();
        if (lvl != null)
        {
            lvl.gameObject.SetActive(false);
        }
        UiKit.Stretch(UiKit.Text(go.transform, "Tier", tier, 13f, on ? Rune : Dim, TextAlignmentOptions.Right).gameObject, 0f, 8f, 0f, 0f);
        // Vanilla's own highlight marks the picked row.
        Transform hl = go.transform.Find("selected");
        if (hl != null)
        {
            hl.gameObject.SetActive(selected);
        }
        Button b = go.GetComponent<Button>();
        b.onClick.RemoveAllListeners();
        b.onClick.AddListener(click);
        return go;
    }
    private static Color Rune => new(0.55f, 0.85f, 1f);

    /// <summary>Bring a row on screen, computed once by the caller rather than waited for a frame.</summary>
    private static void ScrollTo(GameObject row)
    {
        // The parent is the content's top pivot, so the row's anchoredPosition is its distance
        // down the scroll, negated. Forcing the layout first makes both sizes final.
        LayoutRebuilder.ForceRebuildLayoutImmediate(list);
        float content = list.rect.height;
        float view = scroll.viewport.rect.height;
        // When everything fits there is nothing to scroll.
        if (content <= view)
        {
            return;
        }
        // The row's top is its offset down the content, less 4 units of margin.
        float top = -((RectTransform)row.transform).anchoredPosition.y - 4f;
        // Maps that offset onto 1 at the top and 0 at the bottom, clamped. A row 300 down, with
        // content 800 and view 400, gives 1 - 296/400 = 0.26.
        scroll.verticalNormalizedPosition = Mathf.Clamp01(1f - top / (content - view));
    }

    /// <summary>A tier's cost, as vanilla item icons with their counts.</summary>
    private static void CostBadge(GameObject row, float indent, int dust, int divine, bool on)
    {
        float x = indent + 8f;
        const float ic = 18f;
        float a = on ? 1f : 0.45f;
        void Part(string id, int n)
        {
            // A zero count draws nothing, so a tier that needs no divine dust shows only one icon.
            if (n <= 0)
            {
                return;
            }
            Sprite icon = ObjectDB.instance?.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
            // Falls back to a white square when the dust prefab has no icon.
            RectTransform iconRt = UiKit.Image(row.transform, "CostIcon", icon != null ? icon : UiKit.White,
                new Color(1f, 1f, 1f, a), UnityEngine.UI.Image.Type.Simple).rectTransform;
            iconRt.anchorMin = iconRt.anchorMax = new Vector2(0f, 0.5f);
            iconRt.pivot = new Vector2(0f, 0.5f);
            iconRt.anchoredPosition = new Vector2(x, 0f);
            iconRt.sizeDelta = new Vector2(ic, ic);
            x += ic + 2f;
            RectTransform txtRt = UiKit.Text(row.transform, "CostN", "×" + n, 12f, new Color(0.86f, 0.84f, 0.78f, a), TextAlignmentOptions.MidlineLeft).rectTransform;
            txtRt.anchorMin = txtRt.anchorMax = new Vector2(0f, 0.5f);
            txtRt.pivot = new Vector2(0f, 0.5f);
            txtRt.anchoredPosition = new Vector2(x, 0f);
            // The label's own width, not an estimate. A two-digit count is wider than the glyph, and
            // reserving for glyphs crushed it until the ingredient slot drew straight over it.
            TextMeshProUGUI count = txtRt.GetComponent<TextMeshProUGUI>();
            float w = count.GetPreferredValues("×" + n).x + 2f;
            txtRt.sizeDelta = new Vector2(w, ic + 4f);
            x += w + 6f;
        }
        Part("PT_AzuriteDust", dust);
        Part("PT_DivineAzuriteDust", divine);
        // The name starts after the cost badge.
        if (row.transform.Find("name")?.GetComponent<TMP_Text>() is TMP_Text nm)
        {
            // Moves the name past the last badge so the two don't overlap.
            nm.rectTransform.offsetMin = new Vector2(x + 4f, 0f);
        }
    }

    private static void Header(string text)
    {
        GameObject go = UiKit.Go("Head", list);
        LayoutElement le = go.AddComponent<LayoutElement>();
        le.preferredHeight = 22f;
        le.minHeight = 22f;
        UiKit.Stretch(UiKit.Text(go.transform, "T", text, 12f, Dim, TextAlignmentOptions.Left).gameObject, 10f, 6f, 0f, 0f);
    }

    private static void DrawSide(Player p)
    {
        bool has = target != null;
        cellIcon.enabled = has;
        cellIcon.sprite = has ? target.GetIcon() : null;
        // The item's own name and stat block in the cell's tooltip, or a hint when the cell is empty.
        if (has)
        {
            ItemTooltip.Bind(cellTip, target);
        }
        else
        {
            ItemTooltip.Unbind(cellTip);
            cellTip.m_topic = L.Id("enchant.ui.tab", "Enchant");
            cellTip.m_text = L.Id("enchant.ui.cell", "Drag an item here or Ctrl+click it in your bag");
        }
        // An enchanted item can only be stripped; otherwise the picked tier is applied.
        bool strippable = has && Enchants.Of(target) != null;
        int cost = 0;
        int divine = 0;
        string why = null;
        if (strippable)
        {
            cost = Enchants.RemoveCost;
            applyLabel.text = L.Id("enchant.ui.remove-short", "Remove enchantment");
            // Stripping costs only plain dust.
            why = Enchants.Pay(cost, 0);
        }
        else
        {
            applyLabel.text = L.Id("enchant.ui.apply", "Enchant");
            if (pickRow != null && pickTier >= 0)
            {
                Enchants.CostOf(pickTier, out cost, out divine);
                // Any rule failure from Why wins over a cost shortfall, so only one reason is
                // shown.
                why = Enchants.Why(p, target, pickRow, pickTier) ?? Enchants.Pay(cost, divine);
            }
            else
            {
                why = has ? L.Id("enchant.ui.pick", "Open an enchantment below and choose its tier") : null;
            }
        }

        // Any reason in why disables the button, and so does having no item, or, for an apply, no
        // picked row.
        apply.interactable = has && why == null && (strippable || pickRow != null);

        // Cost icons: the button's own two cost slots, showing only what the action consumes.
        List<(string id, int n)> costs = new();
        if (cost > 0)
        {
            costs.Add(("PT_AzuriteDust", cost));
        }
        if (divine > 0)
        {
            costs.Add(("PT_DivineAzuriteDust", divine));
        }
        for (int i = 0; i < costSlots.Length; i++)
        {
            if (costSlots[i] == null)
            {
                continue;
            }
            // A slot shows only while there is a cost to fill it; the rest are hidden.
            if (i < costs.Count && (has || pickRow != null))
            {
                costSlots[i].SetActive(true);
                ItemDrop d = ObjectDB.instance.GetItemPrefab(costs[i].id)?.GetComponent<ItemDrop>();
                InventoryGui.SetupRequirement(costSlots[i].transform,
                    new Piece.Requirement { m_resItem = d, m_amount = costs[i].n },
                    p, true, 1, 1);
            }
            else
            {
                costSlots[i].SetActive(false);
            }
        }

        // A toast overrides the reason line for its 3 seconds, then the line goes back to the
        // current reason.
        if (Time.unscaledTime < toastUntil)
        {
            whyText.text = toast;
            whyText.color = toastColor;
        }
        else
        {
            whyText.text = has ? why ?? "" : "";
            whyText.color = Bad;
        }
    }

    /// <summary>The button either strips the enchantment or applies the picked tier.</summary>
    private static void OnButton()
    {
        // This uses the same test as DrawSide, so the click does what the label says.
        if (target != null && Enchants.Of(target) != null)
        {
            OnRemove();
        }
        else
        {
            OnApply();
        }
    }

    private static void Say(string text, Color c)
    {
        toast = text;
        toastColor = c;
        toastUntil = Time.unscaledTime + 3f;
        // Setting next to 0 shows the toast on the next frame.
        next = 0f;
    }

    private static void OnApply()
    {
        Player p = Player.m_localPlayer;
        if (p == null || target == null || pickRow == null)
        {
            return;
        }
        // Mixes tick count and Unity's RNG so two applies close together get different seeds.
        var rng = new System.Random(System.Environment.TickCount ^ UnityEngine.Random.Range(int.MinValue, int.MaxValue));
        bool ok = Enchants.Apply(p, target, pickRow, pickTier, rng, out string error);
        if (ok)
        {
            Say(L.Id("enchant.done.applied", "Enchanted"), Good);
            JewelSfx.Craft();
            // Tiers 3 and up also play the ascend sound.
            if (pickTier >= 3)
            {
                JewelSfx.Ascend();
            }
            // A burst where the work happened, not only the tick on the button.
            CraftingStation s = p.GetCurrentCraftingStation();
            s?.m_craftItemEffects?.Create(s.transform.position, Quaternion.identity, null, 1f);
            ItemTooltip.RefreshCurrent();
            // Forces a list rebuild, since the item's roll and the player's data changed.
            builtKey = null;
        }
        else
        {
            Say(error, Bad);
            JewelSfx.Lift();
        }
    }

    private static void OnRemove()
    {
        Player p = Player.m_localPlayer;
        if (p == null || target == null)
        {
            return;
        }
        if (Enchants.Remove(p, target, out string error))
        {
            Say(L.Id("enchant.done.removed", "Enchantment removed"), Good);
            JewelSfx.Lift();
            ItemTooltip.RefreshCurrent();
            builtKey = null;
        }
        else
        {
            Say(error, Bad);
        }
    }

    // ---- test harness -----------------------------------------------------

    internal static bool TestOpen()
    {
        if (tab == null || !tab.gameObject.activeInHierarchy)
        {
            return false;
        }
        tab.onClick.Invoke();
        next = 0f;
        return open;
    }

    internal static void TestPick(Row r, int tier)
    {
        pickRow = r;
        pickTier = tier;
        expanded = r?.Id;
        scrollTo = true;
        builtKey = null;
        next = 0f;
    }

    internal static string TestShownTab => shownTab?.Id;
    internal static int TestRows => list != null ? list.childCount : 0;

    /// <summary>The first cut-off line in the list must show its tip. Null when it does.</summary>
    internal static string TestCutTip()
    {
        if (list == null || list.GetComponent<TruncatedTip>() == null)
        {
            return "list not watched";
        }
        foreach (TMP_Text t in list.GetComponentsInChildren<TMP_Text>())
        {
            if (TruncatedTip.Cut(t))
            {
                // Returns at the first cut line, so only that one is checked.
                if (!TruncatedTip.Show(t))
                {
                    return "a cut line shows no tip: " + t.text;
                }
                return null;
            }
        }
        return null;
    }

    /// <summary>Runs the apply path as the button does.</summary>
    internal static void TestApply() => OnApply();

    /// <summary>Drives the cell tooltip's hover path without a mouse.</summary>
    internal static void TestHover()
    {
        if (cellTip != null)
        {
            cellTip.OnHoverStart(cellTip.gameObject);
        }
    }

    /// <summary>Runs the remove path as the button does.</summary>
    internal static void TestRemove() => OnRemove();

    /// <summary>Ctrl+click in the bag places the item while the window is open.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    private static class Select
    {
        [HarmonyPriority(Priority.First + 20)]
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            // Only a Move-modifier click on the player's own grid places the item, and only while
            // the window is open and nothing is being dragged. Everything else falls through to
            // vanilla.
            if (!Open || grid != __instance.m_playerGrid || item == null || mod != InventoryGrid.Modifier.Move
                || __instance.m_dragItem != null)
            {
                return true;
            }
            Place(item);
            // Returning false skips vanilla's handler, so the item stays in its bag slot.
            return false;
        }
    }

    /// <summary>Puts the dragged item on the cell on a drop or click; a right-click clears it.</summary>
    private sealed class CellInput : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler, UnityEngine.EventSystems.IDropHandler
    {
        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData e)
        {
            if (e.button == UnityEngine.EventSystems.PointerEventData.InputButton.Right)
            {
                // Clears the cell and leaves the window open, so another item can be dragged in.
                target = null;
                builtKey = null;
                next = 0f;
                JewelSfx.Lift();
                return;
            }
            Put();
        }
        public void OnDrop(UnityEngine.EventSystems.PointerEventData e) => Put();
        private static void Put()
        {
            InventoryGui g = InventoryGui.instance;
            // Accepts only items dragged from the player's own inventory, not from a chest.
            if (g?.m_dragItem == null || Player.m_localPlayer == null || g.m_dragInventory != Player.m_localPlayer.GetInventory())
            {
                return;
            }
            ItemDrop.ItemData it = g.m_dragItem;
            // Ends the drag before placing; the item itself stays in the bag.
            g.SetupDragItem(null, null, 1);
            Place(it);
        }
    }
}
