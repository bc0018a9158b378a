// The start: the mod loader's part (a GameObject with the plug-in added, so Awake runs), the game's
// part that the jobs need (the start menu, ObjectDB, ZNetScene, the console, the time of day, the
// world's zones and global keys, a local player in a world with its inventory screen, frames), then
// each line typed on standard input runs through the game's console, and the game keeps running for
// the seconds of game time given on the command line (0 by default) or until it quits.
using System;
using System.Globalization;
using UnityEngine;

public static class Host
{
    public static global::Console Console;

    public static PassiveTree.Plugin Start()
    {
        if (Console != null) return UnityEngine.Object.FindObjectOfType<PassiveTree.Plugin>();
        var plugin = new GameObject("BepInEx_Manager").AddComponent<PassiveTree.Plugin>();
        // The game's start menu; the self-test's patches walk it into the world when armed.
        new GameObject("Menu").AddComponent<FejdStartup>();
        new GameObject("_NetworkManager").AddComponent<ZNet>();
        new GameObject("_Game").AddComponent<Game>();
        new GameObject("_EnvMan").AddComponent<EnvMan>();
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        var items = new[] { Item("Flint", 1), Item("Wood", 1), Item("Stone", 1), Item("Coins", 1),
            Item("Hammer", 19), Item("Club", 3), Item("Ruby", 1), Item("BarleyFlour", 1),
            // and those that the equipment self-check hands out
            Item("HelmetBronze", 6), Item("ArmorBronzeChest", 7), Item("ArmorBronzeLegs", 11), Item("CapeDeerHide", 17),
            Item("SwordBronze", 3), Item("ShieldWood", 5), Item("BeltStrength", 18), Item("CookedMeat", 2),
            Item("SwordIron", 3), Item("ArrowWood", 9), Item("BoltBone", 9), Item("AxeBronze", 3), Item("PickaxeAntler", 14),
            Item("Hoe", 19), Item("Cultivator", 19), Item("HelmetTrollLeather", 6), Item("CapeTrollHide", 17),
            Item("ArmorLeatherChest", 7), Item("AxeFlint", 3), Item("CryptKey", 16), Item("Wishbone", 18), Item("Demister", 18) };
        Wake<ObjectDB>("_GameMain", db => db.m_items.AddRange(items));
        Wake<ZNetScene>("_ZNetScene", scene => { scene.m_prefabs.AddRange(items); scene.m_prefabs.Add(Creature("Boar")); scene.m_prefabs.Add(Creature("Wolf")); });
        Console = new GameObject("Console").AddComponent<global::Console>();
        // The player comes with its network view, as the game's player prefab does.
        var body = new GameObject("Player");
        body.AddComponent<ZNetView>();
        Player.m_localPlayer = body.AddComponent<Player>();
        InventoryScreen();
        for (int i = 0; i < 3; i++) Stub.Frame();
        return plugin;
    }

    // A few of the game's own items (the plug-in builds its items from them): a prefab with its drop.
    private static GameObject Item(string name, int type)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_itemType = (ItemDrop.ItemData.ItemType)type;
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

    // A creature of the game's: a prefab with its network view.
    private static GameObject Creature(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        go.AddComponent<Character>();
        return go;
    }

    // The game's inventory screen as its prefab holds it (the members the plug-in reads).
    private static void InventoryScreen()
    {
        var go = new GameObject("InventoryGui");
        go.SetActive(false);
        go.AddComponent<Canvas>();
        var gui = go.AddComponent<InventoryGui>();
        gui.m_animator = go.AddComponent<Animator>();
        RectTransform Rt(string n, Transform parent) { var g = new GameObject(n); g.transform.SetParent(parent, false); return g.AddComponent<RectTransform>(); }
        T On<T>(string n, Transform parent) where T : Component => Rt(n, parent).gameObject.AddComponent<T>();
        UnityEngine.UI.Button Btn(string n, Transform parent) { var b = On<UnityEngine.UI.Button>(n, parent); b.gameObject.AddComponent<UnityEngine.UI.Image>(); On<TMPro.TextMeshProUGUI>("Text", b.transform); return b; }
        var root = Rt("root", go.transform);
        gui.m_player = Rt("Player", root);
        gui.m_container = Rt("Container", root);
        gui.m_crafting = Rt("Crafting", root);
        gui.m_info = Rt("Info", root);
        gui.m_playerGrid = On<InventoryGrid>("PlayerGrid", gui.m_player);
        gui.m_playerGrid.m_gridRoot = Rt("Root", gui.m_playerGrid.transform);
        gui.m_containerGrid = On<InventoryGrid>("ContainerGrid", gui.m_container);
        gui.m_containerGrid.m_gridRoot = Rt("Root", gui.m_containerGrid.transform);
        gui.m_weight = On<TMPro.TextMeshProUGUI>("Weight", gui.m_player);
        gui.m_armor = On<TMPro.TextMeshProUGUI>("Armor", gui.m_player);
        gui.m_containerName = On<TMPro.TextMeshProUGUI>("ContainerName", gui.m_container);
        gui.m_dropButton = Btn("drop_button", gui.m_container);
        gui.m_stackAllButton = Btn("stack_button", gui.m_container);
        gui.m_tabCraft = Btn("TabCraft", gui.m_crafting);
        gui.m_tabUpgrade = Btn("TabUpgrade", gui.m_crafting);
        gui.m_craftButton = Btn("craft_button", gui.m_crafting);
        gui.m_repairButton = Btn("repair_button", gui.m_crafting);
        gui.m_variantButton = Btn("variant_button", gui.m_crafting);
        gui.m_recipeListRoot = Rt("RecipeList", gui.m_crafting);
        gui.m_recipeIcon = On<UnityEngine.UI.Image>("RecipeIcon", gui.m_crafting);
        gui.m_recipeName = On<TMPro.TextMeshProUGUI>("RecipeName", gui.m_crafting);
        gui.m_recipeDecription = On<TMPro.TextMeshProUGUI>("RecipeDescription", gui.m_crafting);
        gui.m_craftingStationName = On<TMPro.TextMeshProUGUI>("StationName", gui.m_crafting);
        gui.m_repairPanel = Rt("RepairPanel", gui.m_crafting);
        gui.m_splitDialog = On<SplitDialog>("SplitDialog", root);
        gui.m_splitDialog.gameObject.SetActive(false);
        var el = Rt("InventoryElement", go.transform);
        el.sizeDelta = new Vector2(64, 64);
        el.gameObject.SetActive(false);
        el.gameObject.AddComponent<UnityEngine.UI.Image>();
        var ie = el.gameObject.AddComponent<InventoryElement>();
        ie.m_icon = On<UnityEngine.UI.Image>("icon", el);
        ie.m_amount = On<TMPro.TextMeshProUGUI>("amount", el);
        ie.m_quality = On<TMPro.TextMeshProUGUI>("quality", el);
        ie.m_equiped = On<UnityEngine.UI.Image>("equiped", el);
        ie.m_queued = On<UnityEngine.UI.Image>("queued", el);
        ie.m_noteleport = On<UnityEngine.UI.Image>("noteleport", el);
        ie.m_food = On<UnityEngine.UI.Image>("foodicon", el);
        ie.m_selected = Rt("selected", el).gameObject;
        ie.m_dropFocus = On<UnityEngine.UI.Image>("dropfocus", el);
        ie.m_durability = On<GuiBar>("durability", el);
        ie.m_tooltip = el.gameObject.AddComponent<UITooltip>();
        ie.m_button = el.gameObject.AddComponent<UnityEngine.UI.Button>();
        On<TMPro.TextMeshProUGUI>("binding", el);
        gui.m_playerGrid.m_elementPrefab = gui.m_containerGrid.m_elementPrefab = el.gameObject;
        go.SetActive(true);
    }

    // The game's prefabs come with what they hold, so Awake sees it.
    private static void Wake<T>(string name, Action<T> hold) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        hold(go.AddComponent<T>());
        go.SetActive(true);
    }

    // Frames (of 1/60 s unless told) for the given seconds of game time; the game ends early when it quits (Application.Quit).
    public static void Run(float seconds, float frame = 1f / 60f)
    {
        for (int i = 0; i < Math.Round(seconds / frame) && !Stub.Quitting; i++) Stub.Frame(frame);
    }

    public static void Main(string[] args)
    {
        Start();
        string line;
        while (!Stub.Quitting && (line = System.Console.ReadLine()) != null)
        {
            Console.TryRunCommand(line);
            Stub.Frame();
        }
        Run(args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 0f);
    }
}
