using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

public class SelfTestMends49FTests
{
    private const BindingFlags Any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    private sealed class Runner : MonoBehaviour { }

    // Runs one self-test coroutine on its own for the given game seconds, with a fresh report
    // buffer, and gives back the player's inventory, data and progress as they were.
    private static void Drive(Func<Player, IEnumerator> step, float seconds)
    {
        Game.Start();
        var me = Player.m_localPlayer;
        var kept = me.GetInventory().m_inventory.ToList();
        var data = new Dictionary<string, string>(me.m_customData);
        var pr = Progress.Current;
        var by = new Dictionary<string, float>(pr.XpBy);
        int level = pr.Level; float xp = pr.Xp;
        var nt = typeof(SelfTest).GetField("nt", Any);
        object report = nt.GetValue(null);
        double clock = ZNet.instance.GetTimeSeconds();
        var go = new GameObject("selftest-49f");
        try
        {
            nt.SetValue(null, new StringBuilder());
            go.AddComponent<Runner>().StartCoroutine(step(me));
            Game.Capture(() => Host.Run(seconds, 1f));
        }
        finally
        {
            UnityEngine.Object.Destroy(go);
            nt.SetValue(null, report);
            ZNet.instance.SetNetTime(clock);
            me.GetInventory().m_inventory.Clear(); me.GetInventory().m_inventory.AddRange(kept); me.GetInventory().Changed();
            me.m_customData.Clear();
            foreach (var kv in data) me.m_customData[kv.Key] = kv.Value;
            me.SetGodMode(false);
            pr.Level = level; pr.Xp = xp;
            pr.XpBy.Clear();
            foreach (var kv in by) pr.XpBy[kv.Key] = kv.Value;
            pr.RecomputeStats();
            Game.Frame();
        }
    }

    // SelfTest.271.2.cs (twin of SelfTest.383.cs): the pick timing step removes the pickables it
    // spawned instead of leaving them in the world.
    [Fact]
    public void PickTimingLeavesNoSpawnedPickables()
    {
        Game.Start();
        var prefab = new GameObject("RaspberryBush");
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Pickable>();
        ZNetScene.instance.m_prefabs.Add(prefab);
        try
        {
            var main = typeof(SelfTest).GetMethod("Main", Any, new[] { typeof(Player) });
            Drive(p => (IEnumerator)main.Invoke(null, new object[] { p }), 200);
            Assert.Empty(UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None).Where(x => x.name.StartsWith("RaspberryBush(")));
        }
        finally
        {
            ZNetScene.instance.m_prefabs.Remove(prefab);
            ZNetScene.instance.m_namedPrefabs.Remove("RaspberryBush".GetStableHashCode());
            UnityEngine.Object.Destroy(prefab);
        }
    }

    // SelfTest.23.2.cs (twin of SelfTest.38.cs): the map bosses step takes its fake gate out of the
    // shared test gates again.
    [Fact]
    public void MapBossesRemovesItsFakeGate()
    {
        const string gate = "hmtest49f-boss";
        var bosses = typeof(SelfTest).GetMethod("MapBosses", Any, new[] { typeof(Player), typeof(string) });
        var gates = (IDictionary)typeof(HallMapServer).GetField("TestGates", Any).GetValue(null);
        try
        {
            Drive(p => (IEnumerator)bosses.Invoke(null, new object[] { p, gate }), 60);
            Assert.False(gates.Contains(gate), "the fake gate stayed in HallMapServer.TestGates");
        }
        finally { gates.Remove(gate); }
    }
}
