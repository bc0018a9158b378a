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
        new GameObject("_GameMain").AddComponent<ObjectDB>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        Console = new GameObject("Console").AddComponent<global::Console>();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        for (int i = 0; i < 3; i++) Stub.Frame();
        return plugin;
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
