using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

public class StartTests
{
    // S1: Awake runs to its end with every Harmony patch class joined to the game.
    [Fact]
    public void AwakeLoadsTheTreeAndAppliesEveryPatch()
    {
        var m = Regex.Match(Game.StartLog, @"loaded: (\d+) nodes, (\d+) patched types, (\d+) failed");
        Assert.True(m.Success, Game.StartLog);
        Assert.True(int.Parse(m.Groups[1].Value) > 0);
        Assert.True(int.Parse(m.Groups[2].Value) > 1000);
        Assert.Equal("0", m.Groups[3].Value);
    }

    // S2: each frame runs the per-frame steps without one of them failing.
    [Fact]
    public void FramesRunWithoutAFailingStep()
    {
        var log = Game.Frame() + Game.Frame();
        Assert.DoesNotContain(" failed:", log);
        Assert.NotNull(Progress.Current);
    }

    // S3: the plug-in's items reach the game's ObjectDB when it wakes.
    [Fact]
    public void ItemsAreRegisteredWithObjectDB()
    {
        Game.Start();
        Assert.Contains(ObjectDB.instance.m_items, i => i != null && i.name.StartsWith("PT_"));
        Assert.NotNull(ObjectDB.instance.GetItemPrefab(ObjectDB.instance.m_items.First(i => i.name.StartsWith("PT_")).name));
    }

    // K1: the window key opens the tree window and closes it again.
    [Fact]
    public void WindowKeyTogglesTheTreeWindow()
    {
        Game.Frame();
        Game.Frame(KeyCode.P); Game.Frame();
        Assert.True(UI.TreeWindow.IsOpen);
        Game.Frame(KeyCode.P); Game.Frame();
        Assert.False(UI.TreeWindow.IsOpen);
    }
}
