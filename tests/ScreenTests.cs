using System.Linq;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>The screens (JOBS "Screens"), opened as the plug-in opens them and used through their own buttons.</summary>
public class ScreenTests
{
    static Transform Find(Transform t, string name) =>
        t.GetComponentsInChildren<Transform>(true).FirstOrDefault(c => c.name == name);

    /// <summary>A button by its label: the plug-in's own (Btn_label) or a copy of the game's that a screen wears.</summary>
    static Transform Button(Transform t, string label) => Find(t, "Btn_" + label) ?? t.GetComponentsInChildren<UnityEngine.UI.Button>(true)
        .FirstOrDefault(b => b.GetComponentInChildren<TMP_Text>(true)?.text == label)?.transform;

    static string Text(Transform t, string name) => Find(t, name).GetComponent<TMP_Text>().text;

    static void Click(Transform t, bool right = false)
    {
        var e = new PointerEventData(EventSystem.current) { button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left };
        Assert.True(ExecuteEvents.Execute(t.gameObject, e, ExecuteEvents.pointerClickHandler), t.name);
        Game.Frame();
    }

    /// <summary>The tree window through its key (P), as in K1.</summary>
    static Transform OpenTree()
    {
        Game.Frame();
        if (!TreeWindow.IsOpen) { Game.Frame(KeyCode.P); Game.Frame(); }
        Assert.True(TreeWindow.IsOpen);
        for (int i = 0; i < 3000 && TreeWindow.Instance.Building; i++) Game.Frame();   // the shipped tree is built over frames
        return TreeWindow.Instance.transform;
    }

    static void CloseTree()
    {
        if (TreeWindow.IsOpen) { Game.Frame(KeyCode.P); Game.Frame(); }
        Assert.False(TreeWindow.IsOpen);
    }

    /// <summary>The game's inventory screen, as the start holds it.</summary>
    static InventoryGui GameInventory()
    {
        Game.Frame();
        return InventoryGui.instance;
    }

    static void Drop(InventoryGui gui)
    {
        gui.Hide();
        Game.Frame();
    }

    // W1: swear a path in the picker, then a node left-clicked and applied costs a point; right-clicked
    // and applied it is refunded for its price in coins and the point comes back.
    [Fact]
    public void TreeWindowAllocatesAndRefundsANode()
    {
        var tree = OpenTree();
        var p = Progress.Current;
        var inv = Player.m_localPlayer.GetInventory();
        p.BonusPoints += 1;
        try
        {
            Click(Find(tree, "Path_koldun").Find("Medal"));            // the Seidman's gate is g0
            Click(Find(tree, "PT_PathPicker").GetComponentsInChildren<UnityEngine.UI.Button>().Last().transform);
            Assert.Equal("koldun", TreePaths.Chosen?.Key);
            Assert.Null(Find(tree, "PT_PathPicker"));
            var node = tree.GetComponentsInChildren<NodeView>(true).First(v => v.Node?.Id == "g0_x0").transform;

            Click(node);
            Assert.Contains("To learn", Text(Find(tree, "ConfirmWindow"), "Title"));
            Click(Find(tree, "Btn_Apply points"));
            Assert.True(p.IsAllocated("g0_x0"));
            Assert.Equal((1, 0), (p.SpentPoints, p.AvailablePoints));

            inv.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), Progress.NodeCost(node.GetComponent<NodeView>().Node));
            Click(node, right: true);
            Click(Find(tree, "Btn_Apply points"));
            Assert.False(p.IsAllocated("g0_x0"));
            Assert.Equal((0, 1), (p.SpentPoints, p.AvailablePoints));
            Assert.Equal(0, p.Coins());
        }
        finally
        {
            p.BonusPoints -= 1;
            TreePaths.Reset();
            CloseTree();
        }
    }

    // W1: the wheel over the tree zooms in, the search counts what it finds and clears, and the
    // tabs switch to the craft tree and back.
    [Fact]
    public void TreeWindowZoomsSearchesAndSwitchesToTheCraftTree()
    {
        var tree = OpenTree();
        var w = TreeWindow.Instance;
        var search = Find(tree, "Search");
        try
        {
            var content = Find(tree, "Content");
            float before = content.localScale.x;
            var wheel = new PointerEventData(EventSystem.current) { scrollDelta = new Vector2(0f, 1f) };
            Assert.True(ExecuteEvents.Execute(Find(tree, "Viewport").gameObject, wheel, ExecuteEvents.scrollHandler));
            Game.Frame(); Game.Frame();
            Assert.True(content.localScale.x > before);

            search.GetComponentInChildren<TMP_InputField>(true).text = "featherlight";
            for (int i = 0; i < 1500 && (Text(search, "SearchCount") is var c && (c == "" || c.EndsWith("…"))); i++) Game.Frame();   // the scan runs over frames
            Assert.Equal("Found: 1", Text(search, "SearchCount"));
            Click(Find(search, "SearchClear"));
            Assert.Equal("", Text(search, "SearchText"));

            var tabs = Find(tree, "TreeSwitch");
            Click(tabs.GetChild(1));
            Assert.True(w.CraftMode);
            Click(tabs.GetChild(0));
            Assert.False(w.CraftMode);
        }
        finally { search.GetComponentInChildren<TMP_InputField>(true).text = ""; w.FocusSearch(false); CloseTree(); }
    }

    // W2: the gear opens the settings; a tab shows its page.
    [Fact]
    public void SettingsGearOpensTheSettingsAndTabsSwitchPages()
    {
        var tree = OpenTree();
        try
        {
            Click(Find(tree, "Settings"));
            Assert.True(SettingsWindow.IsOpen);
            var win = Find(tree, "SettingsWindow");
            Click(Find(win, "Tab_Hotkeys"));
            Assert.True(Find(win, "Page_Hotkeys").gameObject.activeSelf);
            Assert.False(Find(win, "Page_Level panel").gameObject.activeSelf);
            Click(Find(win, "Close"));
            Assert.False(SettingsWindow.IsOpen);
        }
        finally { SettingsWindow.Hide(); CloseTree(); }
    }

    // W3: the PoV Wiki button opens the wiki with its sections.
    [Fact]
    public void WikiButtonOpensTheWiki()
    {
        var tree = OpenTree();
        try
        {
            Click(Find(tree, "PovWiki"));
            Assert.True(WikiWindow.IsOpen);
            var wiki = Find(tree, "WikiWindow");
            Assert.Equal("PoV Wiki", Text(wiki, "Title"));
            Assert.NotNull(Find(wiki, "Section_combat"));
            Click(Find(tree, "PovWiki"));
            Assert.False(WikiWindow.IsOpen);
        }
        finally { WikiWindow.Hide(); CloseTree(); }
    }

    // W4: opening the tree in a world not yet set up shows the setup wizard at its first step.
    [Fact]
    public void TreeWindowShowsTheSetupWizardForANewWorld()
    {
        var tree = OpenTree();
        try
        {
            Assert.True(SetupWizard.IsOpen);
            var wizard = Find(tree, "SetupWizard");
            Assert.Equal("Setting up this world", Text(wizard, "Title"));
            Assert.StartsWith("Step 1 of ", Text(wizard, "Counter"));
        }
        finally { CloseTree(); }
    }

    // W5: the Builds Manager opens from its button; with build codes not open (no pass) saving the
    // current tree is refused with the reason and the library stays as it was.
    [Fact]
    public void BuildsManagerOpensAndRefusesCodesWhileTheyAreClosed()
    {
        var tree = OpenTree();
        int before = BuildLibrary.All.Count;
        try
        {
            Click(Find(tree, "BuildsManager"));
            Assert.True(BuildsWindow.IsOpen);
            var win = Find(tree, "BuildsWindow");
            Assert.Equal("Builds Manager", Text(win, "Title"));
            Assert.False(BuildLibrary.Open);
            Click(Find(win, "Btn_Save current tree"));
            Assert.Equal("Build codes are not open.", Text(win, "Note"));
            Assert.Equal(before, BuildLibrary.All.Count);
            Click(Find(tree, "BuildsManager"));
            Assert.False(BuildsWindow.IsOpen);
        }
        finally { BuildsWindow.Hide(); CloseTree(); }
    }

    // W7: the class picker lists the ascendancies of the chosen path; Ascend brings one forward,
    // a second Ascend takes it, closes the screen and hands the key to the caller.
    [Fact]
    public void ClassPickerTakesAClassOfThePath()
    {
        Game.Start();
        string taken = null;
        TreePaths.Choose(TreePaths.Find("koldun"));
        try
        {
            Encounters.Halls.HallsClassWindow.Open(k => taken = k);
            Assert.True(Encounters.Halls.HallsClassWindow.IsOpen);
            var medal = Find(Object.FindObjectOfType<Encounters.Halls.HallsClassWindow>().transform, "Medal_asc-elementalist");
            Assert.Equal("Element Weaver", Text(Find(medal, "Plate"), "Label"));
            Click(Button(medal, "Ascend"));
            Assert.Null(taken);
            Click(Button(medal, "Ascend"));
            Assert.Equal("asc-elementalist", taken);
            Assert.False(Encounters.Halls.HallsClassWindow.IsOpen);
        }
        finally { Encounters.Halls.HallsClassWindow.Close(); TreePaths.Reset(); }
    }

    // W8: the loot filter window opens and its "Filter on" box switches the filter.
    [Fact]
    public void LootFilterWindowSwitchesTheFilter()
    {
        Game.Start();
        bool was = LootFilter.On;
        try
        {
            LootFilterWindow.Toggle();
            Assert.True(LootFilterWindow.IsOpen);
            var win = LootFilterWindow.Instance.transform;
            Assert.Equal("Loot filter", Text(win, "Title"));
            Click(Find(win, "FilterOn"));
            Assert.Equal(!was, LootFilter.On);
            Assert.Equal(!was, Find(win, "FilterOn").Find("Tick").GetComponent<UnityEngine.UI.Image>().enabled);
            Click(Find(win, "FilterOn"));
            Assert.Equal(was, LootFilter.On);
            LootFilterWindow.Toggle();
            Assert.False(LootFilterWindow.IsOpen);
        }
        finally { LootFilter.On = was; LootFilterWindow.Hide(); }
    }

    // W14: with the game's HUD up, the level widget builds itself on the next frames, shows the
    // character's level, and its diamond opens the tree window.
    [Fact]
    public void LevelWidgetShowsTheLevelAndOpensTheTree()
    {
        Game.Start();
        var hud = new GameObject("Hud").AddComponent<Hud>();
        try
        {
            Game.Frame(); Game.Frame();
            var main = Find(HudWidget.Instance.transform, "MainDiamond");
            Assert.Equal(Progress.Current.Level.ToString(), Text(main, "Number"));
            Click(Find(main, "Hit"));
            Assert.True(TreeWindow.IsOpen);
        }
        finally { CloseTree(); Object.Destroy(hud.gameObject); Game.Frame(); }
    }

    // W6: the equipment sheet takes the crafting panel's place when the inventory opens; on its
    // Character layer the Skills tab shows the gem board and the Stats tab the character stats.
    [Fact]
    public void EquipmentSheetShowsTheSkillsAndStatsTabs()
    {
        Game.Start();
        var gui = GameInventory();
        int tab = Gear.Module.CharacterTab;
        try
        {
            gui.Show(null);
            Game.Frame(); Game.Frame();
            var sheet = Find(gui.transform, "Selnotix equipment");
            Assert.True(sheet.gameObject.activeInHierarchy);
            Assert.Equal("Equipment", Text(sheet, "Label"));
            Click(sheet.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.name == "Character").transform);
            Click(Find(sheet, "Tab Skills"));
            Assert.True(Find(sheet, "Skill board").gameObject.activeInHierarchy);
            Assert.NotNull(Find(sheet, "Cell c00"));
            Click(Find(sheet, "Tab Stats"));
            Assert.True(Find(sheet, "Character stats").gameObject.activeInHierarchy);
            Assert.False(Find(sheet, "Skill board").gameObject.activeInHierarchy);
        }
        finally { Gear.Module.CharacterTab = tab; Drop(gui); }
    }

    // W11: the trash plate on the open inventory enters trash mode and, with nothing marked, leaves it.
    [Fact]
    public void TrashPlateEntersAndLeavesTrashMode()
    {
        Game.Start();
        var gui = GameInventory();
        try
        {
            gui.Show(null);
            Game.Frame();
            var plate = Find(gui.transform, "TrashMode");
            Click(plate);
            Assert.True(TrashMode.Active);
            Click(plate);
            Assert.False(TrashMode.Active);
        }
        finally { TrashMode.Exit(); Drop(gui); }
    }

    // W9: at the rune carver table the inventory gets an Enchant tab that opens the enchant page.
    [Fact]
    public void EnchantTabShowsAtTheRuneCarverAndOpensItsPage()
    {
        Game.Start();
        var gui = GameInventory();
        var table = new GameObject(RuneCarverTable.Id).AddComponent<CraftingStation>();
        table.m_name = RuneCarverTable.Station;
        var me = Player.m_localPlayer;
        try
        {
            gui.Show(null);
            Game.Frame();
            var tab = Find(gui.transform, "PT_TabEnchant");
            Assert.False(tab.gameObject.activeSelf);
            me.SetCraftingStation(table);
            Game.Frame();
            Assert.True(tab.gameObject.activeSelf);
            Assert.Equal("Enchant", tab.GetComponentInChildren<TMP_Text>(true).text);
            Click(tab);
            Game.Frame();
            Assert.True(Find(gui.transform, "PT_EnchantWindow").gameObject.activeInHierarchy);
        }
        finally { me.SetCraftingStation(null); Drop(gui); Object.Destroy(table.gameObject); }
    }

    // W13: a hall gate's merchant opens its shop in the inventory's crafting panel, with the
    // merchant's name, its purse and the Buy / New wares / Sell buttons; closing the inventory closes it.
    [Fact]
    public void HallGateMerchantOpensItsShop()
    {
        Game.Start();
        var gui = GameInventory();
        try
        {
            Encounters.HallMaps.HallMapShopWindow.Open("g1");
            Game.Frame(); Game.Frame();
            Assert.True(InventoryGui.IsVisible());
            var shop = Find(gui.m_crafting, "PT_HallMapShop");
            Assert.True(shop.gameObject.activeInHierarchy);
            Assert.Equal("Hallvard Stone-Tally", gui.m_craftingStationName.text);
            var texts = shop.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text).ToList();
            Assert.Contains("Buy", texts);
            Assert.Contains("Sell", texts);
            Assert.Contains(texts, t => t.Contains("Merchant's purse"));
            gui.Hide();
            Game.Frame();
            Assert.False(shop.gameObject.activeInHierarchy);
        }
        finally { Drop(gui); }
    }

    // W12: an Altar of the Pact outside a living Blight Mist has nothing to seal and opens nothing;
    // the pact window itself opens with its altar's title and closes with its Close button.
    [Fact]
    public void BlightPactWindowOpensOnlyForALivingMist()
    {
        Game.Start();
        var go = new GameObject("PT_BlightShrine");
        go.AddComponent<ZNetView>();
        var altar = go.AddComponent<BlightShrines.Shrine>();
        try
        {
            Assert.False(altar.Interact(Player.m_localPlayer, false, false));
            Assert.False(BlightPactWindow.IsOpen);
            BlightPactWindow.Open(altar);
            Assert.True(BlightPactWindow.IsOpen);
            var win = Object.FindObjectOfType<BlightPactWindow>().transform;
            Assert.Equal("Altar of the Pact", Text(Find(win, "Header"), "Label"));
            Click(Button(win, "Close"));
            Assert.False(BlightPactWindow.IsOpen);
        }
        finally { BlightPactWindow.Close(); Object.Destroy(go); }
    }

    // W1 rules: a node beside another path's gate cannot be queued; a refund that cannot be paid
    // is not applied and the node stays held.
    [Fact]
    public void TreeWindowRefusesAForeignGateAndAnUnpaidRefund()
    {
        var tree = OpenTree();
        var p = Progress.Current;
        p.BonusPoints += 1;
        var confirm = Find(tree, "ConfirmWindow").gameObject;
        var node = tree.GetComponentsInChildren<NodeView>(true).First(v => v.Node?.Id == "g0_x0").transform;
        try
        {
            TreePaths.Choose(TreePaths.Find("dreng"));                 // the Dreng's gate is g2
            Click(node);
            Assert.False(confirm.activeSelf);
            Assert.False(p.IsAllocated("g0_x0"));

            TreePaths.Reset();
            TreePaths.Choose(TreePaths.Find("koldun"));
            Click(node);
            Click(Find(tree, "Btn_Apply points"));
            Assert.True(p.IsAllocated("g0_x0"));
            Assert.Equal(0, p.Coins());
            Click(node, right: true);
            Assert.Contains("not enough", Text(confirm.transform, "Cost"));
            Click(Find(tree, "Btn_Apply points"));
            Assert.True(p.IsAllocated("g0_x0"));
            Assert.Equal(1, p.SpentPoints);
            Click(Find(tree, "Btn_Cancel"));
            Assert.False(confirm.activeSelf);
        }
        finally
        {
            Player.m_localPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), Progress.NodeCost(Tree.Nodes["g0_x0"]));
            Assert.True(p.Deallocate("g0_x0"));
            p.BonusPoints -= 1;
            TreePaths.Reset();
            CloseTree();
        }
    }

    // W7 rule: the "subscription" class stays locked: its disc offers Early Access instead of
    // Ascend, and pressing it twice takes nothing.
    [Fact]
    public void ClassPickerKeepsTheSubscriptionClassLocked()
    {
        Game.Start();
        string taken = null;
        TreePaths.Choose(TreePaths.Find("dreng"));
        try
        {
            Encounters.Halls.HallsClassWindow.Open(k => taken = k);
            var medal = Find(Object.FindObjectOfType<Encounters.Halls.HallsClassWindow>().transform, "Medal_asc-berserker");
            Assert.NotNull(Button(medal, "Early Access"));
            Assert.Null(Button(medal, "Ascend"));
            Click(Find(medal, "Circle"));
            Click(Find(medal, "Circle"));
            Assert.Null(taken);
            Assert.True(Encounters.Halls.HallsClassWindow.IsOpen);
        }
        finally { Encounters.Halls.HallsClassWindow.Close(); TreePaths.Reset(); }
    }

    // W10: right-clicking an uncut gem in the bag opens the gem cutting window for it; again closes it.
    [Fact]
    public void RightClickOnAnUncutGemOpensTheCuttingWindow()
    {
        Game.Start();
        var gui = GameInventory();
        var inv = Player.m_localPlayer.GetInventory();
        ItemDrop.ItemData gem = null;
        try
        {
            Assert.True(inv.AddItem(ObjectDB.instance.GetItemPrefab(Gems.GemItems.UncutEffect), 1));
            gem = inv.GetAllItems().Last();
            gui.Show(null);
            gui.m_playerGrid.UpdateInventory(inv, Player.m_localPlayer, null);
            gui.OnRightClickItem(gui.m_playerGrid, gem, gem.m_gridPos);
            Game.Frame();
            Assert.True(Gems.GemCutWindow.IsOpen);
            gui.OnRightClickItem(gui.m_playerGrid, gem, gem.m_gridPos);
            Assert.False(Gems.GemCutWindow.IsOpen);
        }
        finally { Gems.GemCutWindow.Close(); if (gem != null) inv.RemoveItem(gem); Drop(gui); }
    }

    // The "Box radius" switch beside the craft button hides while no chest crafting is taken and
    // comes back once it is taken, though the inventory was opened before.
    [Fact]
    public void BoxRadiusSwitchComesBackOnceChestCraftingIsTaken()
    {
        Game.Start();
        var gui = GameInventory();
        var stats = Progress.Current.Stats;
        bool added = false, page = PassiveTree.Gear.Module.CharacterLayer;
        try
        {
            // The equipment sheet opens on the crafting page, whatever page an earlier test left.
            PassiveTree.Gear.Module.CharacterLayer = false;
            gui.Show(null);
            for (int i = 0; i < 30; i++) Game.Frame();
            var box = Button(gui.m_crafting, "Box radius");
            Assert.False(ChestRadius.Taken);
            Assert.False(box.gameObject.activeSelf);
            stats.Add(Stat.CraftFromChests, 1f);
            added = true;
            for (int i = 0; i < 30; i++) Game.Frame();
            Assert.True(box.gameObject.activeSelf);
        }
        finally { if (added) stats.Add(Stat.CraftFromChests, -1f); Drop(gui); PassiveTree.Gear.Module.CharacterLayer = page; }
    }
}
