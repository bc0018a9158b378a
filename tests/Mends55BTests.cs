using System.Collections;
using System.Reflection;
using UnityEngine;
using Xunit;
using Ground = PassiveTree.RarityMods4.Fresh.Ground;

namespace PassiveTree.Tests;

public class Mends55BTests
{
    // src/RarityMods4.FreshGround.cs: an ice sheet grown at 144 frames a second shows its frost rim once at full size.
    [Fact]
    public void AnIceSheetGrownOverShortFramesShowsItsRim()
    {
        Game.Start();
        Assert.True(CreatureRarity.Working);
        // The game's line material is not among the stand-in's prefabs, so the sheet gets one to draw its rim with.
        var soft = typeof(BondFx).GetField("soft", BindingFlags.Static | BindingFlags.NonPublic);
        soft.SetValue(null, new Material((Shader)null));
        var patches = (IList)typeof(Ground).GetField("Patches", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        typeof(Ground).GetMethod("OnLay", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[]
            { Ground.Ice, 4242, Player.m_localPlayer.transform.position + Vector3.forward * 6f, 3f, 30f, 0f, new ZDOID(77, 1), 0f });
        var sheet = (Ground.Patch)patches[patches.Count - 1];
        try
        {
            for (int i = 0; i < 144; i++) Game.Capture(() => Stub.Frame(1f / 144f));
            var rim = (LineRenderer)typeof(Ground.Patch).GetField("rim", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(sheet);
            Assert.NotNull(rim);
            Assert.True(rim.enabled);
        }
        finally
        {
            typeof(Ground.Patch).GetMethod("Forget", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(sheet, null);
            patches.Remove(sheet);
            soft.SetValue(null, null);
            Game.Frame();
        }
    }
}
