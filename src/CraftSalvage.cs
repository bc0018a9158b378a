using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree;

/// <summary>
/// Taking equipment apart at the station that crafts or repairs it: a Salvage tab beside the
/// vanilla Craft and Upgrade tabs lists what the bag holds, and Alt + right-click on an item does
/// the same at once. Salvage returns the share "salvage.share" of every material paid for the item
/// and its upgrades; each lost unit can come back with the chance the craft tree gives for its
/// material (Smith for metal, Tanner for leather and hide, Builder for wood, Runecarver for magic
/// materials). At the runecarver table the same tab disenchants magic-or-better items into dust.
/// </summary>
public static class CraftSalvage
{
    /// <summary>Disenchanting at the runecarver table takes this long, whatever the window's own duration.</summary>
    private const float DisenchantSeconds = 0.5f;

    private static Button tab;
    private static TMP_Text[] tabLabel;
    private static bool salvaging;

    /// <summary>Recipes that only carry an item without a recipe into the disenchant list, by prefab name.</summary>
    private static readonly Dictionary<string, Recipe> rowRecipes = new Dictionary<string, Recipe>();

    public static Button Tab => tab;

    /// <summary>
    /// Whether the salvage page is open. Another mod's tab that opens (its button turns
    /// non-interactable) ends the salvage page first.
    /// </summary>
    public static bool Salvaging
    {
        get
        {
            if (salvaging && ForeignOpen(InventoryGui.instance))
            {
                Leave();
            }
            return salvaging;
        }
    }

    // ---- the rules ---------------------------------------------------------------------------

    /// <summary>A single piece of equipment that has a recipe of real materials.</summary>
    public static bool Allowed(ItemDrop.ItemData it) =>
        it?.m_shared != null && it.m_shared.m_maxStackSize <= 1 && !it.m_shared.m_questItem
        && CraftEquipment.IsEquipment(it.m_shared) && SalvageRecipe(it) != null;

    /// <summary>Worn, or on the hotbar (the bag's first row): such items are not offered.</summary>
    public static bool InUse(Player p, ItemDrop.ItemData it)
    {
        if (p == null || it == null) return false;
        if (it.m_equipped || p.IsItemEquiped(it)) return true;
        Inventory inv = p.GetInventory();
        return inv != null && inv.ContainsItem(it) && it.m_gridPos.y == 0;
    }

    /// <summary>The trade a material belongs to, by the equipment rules' material lists.</summary>
    public static EquipmentProfessions ClassOf(string material) =>
        string.IsNullOrEmpty(material) ? EquipmentProfessions.None : CraftEquipmentRules.Of(true, new[] { material });

    /// <summary>The subject of the salvage return chance for a material class.</summary>
    public static Subject ChipOf(EquipmentProfessions c)
    {
        if ((c & EquipmentProfessions.Smith) != 0) return Subject.Metal;
        if ((c & EquipmentProfessions.Tanner) != 0) return Subject.Leather;
        if ((c & EquipmentProfessions.Builder) != 0) return Subject.Wood;
        if ((c & EquipmentProfessions.Runecarver) != 0) return Subject.MagicMaterial;
        return Subject.None;
    }

    /// <summary>
    /// The recipe an item is taken apart by: the first one that makes it from real materials.
    /// A recipe that lists the item itself (another mod's variant) or a brand's upgrade clone is
    /// passed over.
    /// </summary>
    private static Recipe SalvageRecipe(ItemDrop.ItemData it)
    {
        ObjectDB db = ObjectDB.instance;
        if (it?.m_shared == null || db == null) return null;
        string name = it.m_shared.m_name;
        foreach (Recipe r in db.m_recipes)
        {
            if (r == null || r.m_item == null || r.m_item.m_itemData.m_shared.m_name != name) continue;
            if (r.m_resources == null || ItemAscension.IsUpgradeClone(r)) continue;
            if (r.m_resources.Any(q => q?.m_resItem != null && Self(q.m_resItem, it))) continue;
            if (!r.m_resources.Any(q => q?.m_resItem != null && q.m_amount > 0)) continue;
            return r;
        }
        return null;
    }

    private static bool Self(ItemDrop drop, ItemDrop.ItemData it) => drop.m_itemData.m_shared.m_name == it.m_shared.m_name;

    /// <summary>Where the recipe's crafting or repair station is the one the player uses.</summary>
    private static bool AtStation(CraftingStation station, Recipe r) =>
        station != null && r != null
        && (r.m_craftingStation != null && r.m_craftingStation.m_name == station.m_name
            || r.m_repairStation != null && r.m_repairStation.m_name == station.m_name);

    /// <summary>
    /// Per material: what surely comes back (the share of what was paid over every quality level,
    /// rounded down) and how many units are lost, each of which may come back by chance.
    /// </summary>
    private static List<(ItemDrop, int, int)> Returns(ItemDrop.ItemData it, Recipe r)
    {
        var back = new List<(ItemDrop, int, int)>();
        if (it == null || r?.m_resources == null) return back;
        float share = Mathf.Clamp01(Tunables.Of("salvage.share"));
        int top = Mathf.Max(1, it.m_quality);
        foreach (Piece.Requirement req in r.m_resources)
        {
            if (req?.m_resItem == null || Self(req.m_resItem, it)) continue;
            int paid = 0;
            for (int q = 1; q <= top; q++) paid += req.GetAmount(q);
            if (paid <= 0) continue;
            int sure = Mathf.FloorToInt(paid * share);
            int at = back.FindIndex(b => b.Item1 == req.m_resItem);
            if (at >= 0) back[at] = (req.m_resItem, back[at].Item2 + sure, back[at].Item3 + paid - sure);
            else back.Add((req.m_resItem, sure, paid - sure));
        }
        return back;
    }

    public static List<(ItemDrop, int, int)> ReturnsForTest(ItemDrop.ItemData it) => Returns(it, SalvageRecipe(it));

    public static Recipe SalvageRecipeForTest(ItemDrop.ItemData it) => SalvageRecipe(it);

    /// <summary>The chance the craft tree gives to recover each lost unit of a material.</summary>
    private static float Chance(string material)
    {
        Subject chip = ChipOf(ClassOf(material));
        StatSet s = Progress.Current?.Stats;
        return chip == Subject.None || s == null ? 0f : Mathf.Clamp01(s.Get(Stat.SalvageReturnChance, Subjects.Of(chip)));
    }

    /// <summary>
    /// Takes the item apart at the current station: the item leaves the bag (unequipped first) and
    /// its materials come back. False when it may not be salvaged here.
    /// </summary>
    public static bool Salvage(Player p, Inventory inv, ItemDrop.ItemData it)
    {
        if (p == null || inv == null || it == null || !inv.ContainsItem(it) || !Allowed(it)) return false;
        Recipe r = SalvageRecipe(it);
        if (!AtStation(p.GetCurrentCraftingStation(), r)) return false;
        // Priced before anything changes, so nothing is paid when the removal fails.
        List<(ItemDrop, int, int)> back = Returns(it, r);
        if (p.IsItemEquiped(it)) p.UnequipItem(it, false);
        if (!inv.RemoveItem(it)) return false;
        Gear.Dismantle.Done(p, it);
        foreach (var (drop, sure, lost) in back)
        {
            float chance = Chance(drop.gameObject.name);
            int n = sure;
            for (int i = 0; i < lost && chance > 0f; i++)
                if (chance >= 1f || Random.value < chance) n++;
            Give(p, inv, drop, n);
        }
        CraftWorkHooks.Salvaged(r, it);
        p.Message(MessageHud.MessageType.TopLeft, L.Id("ui.salvage.done", "Salvaged") + ": " + Localization.instance.Localize(it.m_shared.m_name));
        return true;
    }

    /// <summary>Into the bag; what does not fit falls at the player's feet.</summary>
    private static void Give(Player p, Inventory inv, ItemDrop drop, int n)
    {
        if (drop == null || n <= 0) return;
        ItemDrop.ItemData data = drop.m_itemData;
        int max = Mathf.Max(1, data.m_shared.m_maxStackSize);
        while (n > 0)
        {
            int part = Mathf.Min(n, max);
            n -= part;
            if (inv.CanAddItem(drop.gameObject, part) && inv.AddItem(drop.gameObject, part)) continue;
            ItemDrop.ItemData loose = data.Clone();
            loose.m_dropPrefab = drop.gameObject;
            loose.m_stack = part;
            ItemDrop.DropItem(loose, part, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
        }
    }

    private static bool Disenchanting(Player p) => RuneCarverTable.Is(p?.GetCurrentCraftingStation());

    /// <summary>Disenchants one item at the runecarver table, with the messages Alt + right-click shows.</summary>
    private static bool DoDisenchant(Player p, Inventory inv, ItemDrop.ItemData it)
    {
        if (!Disenchant.Can(it))
        {
            p.Message(MessageHud.MessageType.Center, L.Id("ui.disenchant.only-magic", "Only Magic or higher items can be disenchanted"));
            return false;
        }
        string name = it.m_shared.m_name;
        if (!Disenchant.Do(p, inv, it, (drop, n) => Give(p, inv, drop, n))) return false;
        p.Message(MessageHud.MessageType.Center, L.Id("ui.disenchant.done", "Disenchanted") + ": " + Localization.instance.Localize(name));
        return true;
    }

    /// <summary>
    /// The craft timer step that makes a craft of the window's duration take <paramref name="seconds"/>
    /// (the crafting skill shortens the duration as the window does). It never slows a craft down.
    /// </summary>
    public static float StepFor(InventoryGui gui, Player player, float dt, float seconds)
    {
        if (gui == null || seconds <= 0f) return dt;
        float skill = player != null ? player.GetSkillFactor(Skills.SkillType.Crafting) : 0f;
        float duration = gui.m_craftDuration * (1f - gui.m_craftDurationSkillMaxDecrease * Mathf.Clamp01(skill));
        return Mathf.Max(dt, dt * duration / seconds);
    }

    public static float DisenchantStep(InventoryGui gui, Player player, float dt) => StepFor(gui, player, dt, DisenchantSeconds);

    // ---- the tab -----------------------------------------------------------------------------

    private static void MakeTab(InventoryGui gui)
    {
        // Built once per InventoryGui, and never when the Upgrade tab is missing.
        if (tab != null || gui?.m_tabUpgrade == null) return;
        GameObject copy = Object.Instantiate(gui.m_tabUpgrade.gameObject, gui.m_tabUpgrade.transform.parent);
        copy.name = "PT_TabSalvage";
        tab = copy.GetComponent<Button>();
        // The copy keeps the vanilla click, which would open reforge; ours opens the salvage page.
        tab.onClick = new Button.ButtonClickedEvent();
        tab.onClick.AddListener(() =>
        {
            TestSalvaging(true);
            gui.m_craftTimer = -1f;
            gui.UpdateCraftingPanel(false);
        });
        tabLabel = copy.GetComponentsInChildren<TMP_Text>(true);
        copy.SetActive(false);
    }

    /// <summary>
    /// The other buttons of the tab row: vanilla's and other mods'. Ours and the Enchant tab, which
    /// places itself past ours and leaves when salvage opens, are left out.
    /// </summary>
    private static IEnumerable<Button> RowTabs(InventoryGui gui)
    {
        if (gui?.m_tabUpgrade == null) yield break;
        Transform row = gui.m_tabUpgrade.transform.parent;
        float y = gui.m_tabUpgrade.GetComponent<RectTransform>().anchoredPosition.y;
        for (int i = 0; i < row.childCount; i++)
        {
            Transform t = row.GetChild(i);
            if (!t.gameObject.activeSelf || tab != null && t == tab.transform || t.name == "PT_TabEnchant") continue;
            Button b = t.GetComponent<Button>();
            RectTransform rt = t as RectTransform;
            if (b == null || rt == null || Mathf.Abs(rt.anchoredPosition.y - y) > 1f) continue;
            yield return b;
        }
    }

    /// <summary>Whether another mod's tab is the open one (its button is the non-interactable one).</summary>
    private static bool ForeignOpen(InventoryGui gui)
    {
        if (gui == null || tab == null) return false;
        foreach (Button b in RowTabs(gui))
            if (b != gui.m_tabCraft && b != gui.m_tabUpgrade && !b.interactable) return true;
        return false;
    }

    /// <summary>One step (Craft to Upgrade) past the last tab of the row, other mods' tabs included.</summary>
    public static void Place(InventoryGui gui)
    {
        if (tab == null || gui?.m_tabUpgrade == null || gui.m_tabCraft == null) return;
        RectTransform up = gui.m_tabUpgrade.GetComponent<RectTransform>();
        float step = up.anchoredPosition.x - gui.m_tabCraft.GetComponent<RectTransform>().anchoredPosition.x;
        float last = up.anchoredPosition.x;
        foreach (Button b in RowTabs(gui))
            last = Mathf.Max(last, b.GetComponent<RectTransform>().anchoredPosition.x);
        tab.GetComponent<RectTransform>().anchoredPosition = new Vector2(last + step, up.anchoredPosition.y);
    }

    /// <summary>Shows the tab while the inventory is open at a station, with the station's word on it.</summary>
    private static void Refresh(InventoryGui g)
    {
        MakeTab(g);
        if (tab == null) return;
        Player p = Player.m_localPlayer;
        bool show = InventoryGui.IsVisible() && p != null && p.GetCurrentCraftingStation() != null;
        tab.gameObject.SetActive(show);
        if (!show)
        {
            if (salvaging) Leave();
            return;
        }
        string word = Disenchanting(p) ? L.Id("ui.disenchant.tab", "Disenchant") : L.Id("ui.salvage.tab", "Salvage");
        if (tabLabel != null)
            foreach (TMP_Text t in tabLabel)
                if (t != null && t.text != word) t.text = word;
        Place(g);
        if (!Salvaging) return;
        // Vanilla's tab handlers may disable Craft or Upgrade; both stay clickable so the player
        // can leave this page.
        g.m_tabCraft.interactable = true;
        g.m_tabUpgrade.interactable = true;
        tab.interactable = false;
    }

    /// <summary>Opens or leaves the salvage page without refreshing the panel.</summary>
    public static void TestSalvaging(bool on)
    {
        if (!on)
        {
            Leave();
            return;
        }
        salvaging = true;
        InventoryGui gui = InventoryGui.instance;
        if (gui != null)
        {
            if (gui.m_tabCraft != null) gui.m_tabCraft.interactable = true;
            if (gui.m_tabUpgrade != null) gui.m_tabUpgrade.interactable = true;
        }
        if (tab != null) tab.interactable = false;
    }

    private static void Leave()
    {
        salvaging = false;
        if (tab != null) tab.interactable = true;
    }

    /// <summary>Clicks the tab as a player would; true when the salvage page opened.</summary>
    public static bool TestOpenTab()
    {
        InventoryGui gui = InventoryGui.instance;
        if (gui == null) return false;
        Refresh(gui);
        if (tab == null || !tab.gameObject.activeInHierarchy) return false;
        if (tab.interactable) tab.onClick.Invoke();
        return Salvaging;
    }

    public static string TestButtonText(InventoryGui gui)
    {
        TMP_Text t = gui?.m_craftButton != null ? gui.m_craftButton.GetComponentInChildren<TMP_Text>(true) : null;
        return t != null ? t.text : "";
    }

    public static string TestIdleText(InventoryGui gui) =>
        gui?.m_recipeDecription != null && gui.m_recipeDecription.enabled ? gui.m_recipeDecription.text : "";

    /// <summary>Each listed row's item, and whether the row carries a tooltip for it.</summary>
    public static List<(ItemDrop.ItemData, bool)> TestRows(InventoryGui gui)
    {
        var rows = new List<(ItemDrop.ItemData, bool)>();
        if (gui == null) return rows;
        foreach (InventoryGui.RecipeDataPair e in gui.m_availableRecipes)
        {
            UITooltip tip = e.InterfaceElement != null ? e.InterfaceElement.GetComponent<UITooltip>() : null;
            rows.Add((e.ItemData, tip != null && !string.IsNullOrEmpty(tip.m_topic)));
        }
        return rows;
    }

    /// <summary>The colour of a row's name.</summary>
    public static Color TestRowHue(GameObject element)
    {
        Transform name = element != null ? element.transform.Find("name") : null;
        TMP_Text t = name != null ? name.GetComponent<TMP_Text>() : null;
        return t != null ? t.color : Color.clear;
    }

    // ---- the list ----------------------------------------------------------------------------

    /// <summary>A plain recipe that only carries an item without one of its own into the list.</summary>
    private static Recipe RowRecipe(ItemDrop.ItemData it)
    {
        Recipe own = SalvageRecipe(it);
        if (own != null) return own;
        ItemDrop drop = it.m_dropPrefab != null ? it.m_dropPrefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        if (rowRecipes.TryGetValue(it.m_dropPrefab.name, out Recipe r) && r != null) return r;
        r = ScriptableObject.CreateInstance<Recipe>();
        r.name = "PT_Disenchant_" + it.m_dropPrefab.name;
        r.m_item = drop;
        r.m_amount = 1;
        r.m_resources = new Piece.Requirement[0];
        rowRecipes[it.m_dropPrefab.name] = r;
        return r;
    }

    /// <summary>What the salvage page offers here: bag items not in use, salvageable at this station or disenchantable at the runecarver table.</summary>
    private static List<(Recipe, ItemDrop.ItemData)> Offered(Player p)
    {
        var rows = new List<(Recipe, ItemDrop.ItemData)>();
        CraftingStation station = p?.GetCurrentCraftingStation();
        if (station == null) return rows;
        bool runic = RuneCarverTable.Is(station);
        foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
        {
            if (it == null || InUse(p, it)) continue;
            if (runic)
            {
                Recipe r = Disenchant.Can(it) ? RowRecipe(it) : null;
                if (r != null) rows.Add((r, it));
            }
            else if (Allowed(it))
            {
                Recipe r = SalvageRecipe(it);
                if (AtStation(station, r)) rows.Add((r, it));
            }
        }
        return rows;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList))]
    private static class Gui_List
    {
        /// <summary>Vanilla only clears its rows while the salvage page is open; the rows are ours.</summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(List<Recipe> recipes)
        {
            if (Salvaging) recipes?.Clear();
        }

        private static void Postfix(InventoryGui __instance)
        {
            Player p = Player.m_localPlayer;
            if (!Salvaging || p == null) return;
            InventoryGui g = __instance;
            foreach (var (recipe, it) in Offered(p))
            {
                int before = g.m_availableRecipes.Count;
                g.AddRecipeToList(p, recipe, it, true);
                if (g.m_availableRecipes.Count == before) continue;
                GameObject el = g.m_availableRecipes[g.m_availableRecipes.Count - 1].InterfaceElement;
                if (el == null) continue;
                // The name takes the rarity's colour, and hovering shows the item itself.
                Transform name = el.transform.Find("name");
                TMP_Text t = name != null ? name.GetComponent<TMP_Text>() : null;
                if (t != null) t.color = Rarity.Of(Rarity.Of(it)).Name;
                UITooltip tip = el.GetComponent<UITooltip>() ?? el.AddComponent<UITooltip>();
                if (tip.m_tooltipPrefab == null && g.m_playerGrid?.m_elementPrefab != null)
                    tip.m_tooltipPrefab = g.m_playerGrid.m_elementPrefab.GetComponentInChildren<UITooltip>(true)?.m_tooltipPrefab;
                g.m_playerGrid?.CreateItemTooltip(it, tip);
                if (string.IsNullOrEmpty(tip.m_topic)) tip.Set(it.m_shared.m_name, it.GetTooltip());
            }
            if (g.m_recipeListRoot != null)
                g.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                    Mathf.Max(g.m_recipeListBaseSize, g.m_availableRecipes.Count * g.m_recipeListSpace));
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
    private static class Gui_Recipe
    {
        /// <summary>Disenchanting runs on the short timer.</summary>
        private static void Prefix(InventoryGui __instance, Player player, ref float dt)
        {
            if (__instance.m_craftTimer >= 0f && Salvaging && Disenchanting(player))
                dt = DisenchantStep(__instance, player, dt);
        }

        /// <summary>The button names the page's action, and the empty page says why it is empty.</summary>
        private static void Postfix(InventoryGui __instance, Player player)
        {
            if (!Salvaging || player == null) return;
            InventoryGui g = __instance;
            bool runic = Disenchanting(player);
            if (g.m_craftButton != null)
            {
                TMP_Text t = g.m_craftButton.GetComponentInChildren<TMP_Text>(true);
                if (t != null) t.text = runic ? L.Id("ui.disenchant.button", "Disenchant") : L.Id("ui.salvage.button", "Salvage");
                g.m_craftButton.interactable = g.m_selectedRecipe.ItemData != null && g.m_craftTimer < 0f;
            }
            if (g.m_recipeDecription == null) return;
            if (g.m_availableRecipes.Count == 0)
            {
                g.m_recipeDecription.enabled = true;
                g.m_recipeDecription.text = runic
                    ? L.Id("ui.disenchant.empty", "Nothing here can be disenchanted: only Magic or better items from the bag, not worn and not on the hotbar")
                    : L.Id("ui.salvage.empty", "Nothing here can be salvaged: equipment this station crafts or repairs, from the bag, not worn and not on the hotbar");
            }
            else if (g.m_selectedRecipe.ItemData != null && !runic)
            {
                g.m_recipeDecription.enabled = true;
                var back = Returns(g.m_selectedRecipe.ItemData, g.m_selectedRecipe.Recipe);
                g.m_recipeDecription.text = L.Id("ui.salvage.returns", "Returns at least") + ": "
                    + string.Join(", ", back.Where(b => b.Item2 > 0).Select(b => Localization.instance.Localize(b.Item1.m_itemData.m_shared.m_name) + " " + b.Item2));
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    private static class Gui_Done
    {
        /// <summary>The finished timer takes the selected item apart instead of crafting.</summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(InventoryGui __instance, Player player)
        {
            if (!Salvaging) return true;
            ItemDrop.ItemData it = __instance.m_craftUpgradeItem;
            __instance.m_craftUpgradeItem = null;
            __instance.m_craftRecipe = null;
            if (player != null && it != null)
            {
                if (Disenchanting(player)) DoDisenchant(player, player.GetInventory(), it);
                else Salvage(player, player.GetInventory(), it);
            }
            __instance.UpdateCraftingPanel(false);
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
    private static class Gui_RightClick
    {
        /// <summary>
        /// Alt + right-click on a bag item at a station: salvage, or disenchant at the runecarver
        /// table. Returning false leaves vanilla's use of the item out.
        /// </summary>
        private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item)
        {
            if (item == null || grid == null || !Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt)) return true;
            Player p = Player.m_localPlayer;
            Inventory inv = p?.GetInventory();
            CraftingStation station = p?.GetCurrentCraftingStation();
            if (inv == null || station == null || grid.GetInventory() != inv) return true;
            if (RuneCarverTable.Is(station))
            {
                DoDisenchant(p, inv, item);
            }
            else
            {
                if (!Allowed(item)) return true;
                if (!AtStation(station, SalvageRecipe(item)))
                {
                    p.Message(MessageHud.MessageType.Center, L.Id("ui.salvage.wrong-station", "This item is salvaged at the station that crafts or repairs it"));
                    return false;
                }
                Salvage(p, inv, item);
            }
            if (Salvaging) InventoryGui.instance?.UpdateCraftingPanel(false);
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
    private static class Gui_Awake
    {
        private static void Postfix(InventoryGui __instance)
        {
            // A new InventoryGui after a scene load; the tab built on the old one is gone.
            tab = null;
            tabLabel = null;
            salvaging = false;
            MakeTab(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
    private static class Gui_Tick
    {
        // Runs before the Enchant tab, which places itself past this one.
        [HarmonyPriority(-10)]
        private static void Postfix(InventoryGui __instance) => Refresh(__instance);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTabCraftPressed))]
    private static class Tab_Craft
    {
        private static void Prefix() => Leave();
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTabUpgradePressed))]
    private static class Tab_Upgrade
    {
        private static void Prefix() => Leave();
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    private static class Gui_Hide
    {
        private static void Postfix() => Leave();
    }
}
