// The start: the mod loader's part (a GameObject with the plug-in added, so Awake runs), the game's
// part that the jobs need (ObjectDB, ZNetScene, the console, a local player in a world, frames), then
// each line typed on standard input runs through the game's console.
using System;
using UnityEngine;

public static class Host
{
    public static global::Console Console;

    public static PassiveTree.Plugin Start()
    {
        if (Console != null) return UnityEngine.Object.FindObjectOfType<PassiveTree.Plugin>();
        var plugin = new GameObject("BepInEx_Manager").AddComponent<PassiveTree.Plugin>();
        new GameObject("_NetworkManager").AddComponent<ZNet>();
        new GameObject("_Game").AddComponent<Game>();
        var items = new[] { Item("Flint", 1), Item("Wood", 1), Item("Stone", 1), Item("Coins", 1),
            Item("Hammer", 19), Item("Club", 3), Item("Ruby", 1), Item("BarleyFlour", 1) };
        Wake<ObjectDB>("_GameMain", db => db.m_items.AddRange(items));
        Wake<ZNetScene>("_ZNetScene", scene => scene.m_prefabs.AddRange(items));
        Console = new GameObject("Console").AddComponent<global::Console>();
        // The player comes with its network view, as the game's player prefab does.
        var body = new GameObject("Player");
        body.AddComponent<ZNetView>();
        Player.m_localPlayer = body.AddComponent<Player>();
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

    // The game's prefabs come with what they hold, so Awake sees it.
    private static void Wake<T>(string name, Action<T> hold) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        hold(go.AddComponent<T>());
        go.SetActive(true);
    }

    public static void Main()
    {
        Start();
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            Console.TryRunCommand(line);
            Stub.Frame();
        }
    }
}
