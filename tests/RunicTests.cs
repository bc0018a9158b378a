using System.Reflection;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>The resurrection rune's tooltip, the rune ward's saved flag, anvil remains and the crimson dome.</summary>
public class RunicTests
{
    static Player Me { get { Game.Start(); return Player.m_localPlayer; } }

    // The upgrade preview of a quality 1 rune at quality 3 shows the charges and time of quality 3.
    [Fact]
    public void TheRuneTooltipShowsThePreviewedQuality()
    {
        Game.Start();
        var item = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData(), m_dropPrefab = new GameObject(Resurrection.Id) };
        item.m_quality = 1;
        item.m_durability = 3f;
        var text = ItemDrop.ItemData.GetTooltip(item, 3, true, 0f, -1, false);
        Assert.Contains("3/5", text);
        Assert.Contains("8 s", text);
    }

    // Only the rarity flag changes: it still reaches the ZDO.
    [Fact]
    public void ARestoredWardWritesItsNewRarityFlag()
    {
        Game.Start();
        var go = new GameObject("Boar");
        go.AddComponent<ZNetView>();
        var boar = go.AddComponent<Character>();
        try
        {
            boar.SetMaxHealth(100f);
            boar.SetHealth(100f);
            RuneWard.Give(boar, 0.3f);
            var ward = go.GetComponent<RuneWard>();
            typeof(RuneWard).GetMethod("RestorePool", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { boar, ward.Max, true });
            Assert.True(boar.m_nview.GetZDO().GetBool("pt.ward.rar", false));
        }
        finally { Object.Destroy(go); Game.Frame(); }
    }

    // Remains of an anvil opened in a window keep their items while the window is open.
    [Fact]
    public void OpenAnvilRemainsDoNotSpill()
    {
        Game.Start();
        var go = new GameObject(RunicCraft.Anvil.CacheId);
        go.transform.position = Me.transform.position + Vector3.forward * 2f;
        go.AddComponent<ZNetView>();
        var remains = go.AddComponent<Container>();
        go.AddComponent<RunicCraft.Anvil.Store>();
        try
        {
            remains.GetInventory().AddItem("Flint", 5);
            remains.SetInUse(true);
            for (int i = 0; i < 3; i++) Game.Frame();
            Assert.Equal(1, remains.GetInventory().NrOfItems());
        }
        finally { remains.SetInUse(false); Object.Destroy(go); Game.Frame(); }
    }

    // A crimson dome that cannot be made leaves no crimson range behind.
    [Fact]
    public void AFailedCrimsonDomeLeavesNoCrimsonRange()
    {
        Game.Start();
        var at = new Vector3(5000f, 0f, 5000f);
        Assert.Null(RunicDome.SpawnAt(at, 10f, out var error, crimson: true));
        Assert.NotNull(error);
        var inCrimson = typeof(RunicDome).GetMethod("InCrimson", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.False((bool)inCrimson.Invoke(null, new object[] { at }));
    }
}
