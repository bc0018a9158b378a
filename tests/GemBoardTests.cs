using System.Collections.Generic;
using System.Reflection;
using PassiveTree.Gems;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>The skill board: its saved record, the reasons it gives and the storm orb's drift.</summary>
public class GemBoardTests
{
    // A saved board that does not read hands its gems to the delivery queue once, not again at
    // each load of the character's data before the next save.
    [Fact]
    public void BrokenBoardIsSalvagedOnceAcrossLoads()
    {
        Game.Start();
        var p = Player.m_localPlayer;
        var profile = global::Game.instance.GetPlayerProfile();
        var saved = new Dictionary<string, string>(p.m_customData);
        try
        {
            p.m_customData.Remove(GemPlayer.BackupKey);
            p.m_customData.Remove(GemPlayer.QueueKey);
            p.m_customData[GemPlayer.SaveKey] = "{broken chain~0123456789abcdef~1";
            profile.LoadPlayerData(p);
            Assert.NotNull(GemPlayer.State);
            Assert.Equal(1, GemPlayer.Queued(p));
            profile.LoadPlayerData(p);
            Assert.NotNull(GemPlayer.State);
            Assert.Equal(1, GemPlayer.Queued(p));
        }
        finally { p.m_customData = saved; profile.LoadPlayerData(p); Assert.NotNull(GemPlayer.State); }
    }

    // An effect that needs an incoming hit and a living target, beside a trigger that gives only
    // the hit, is refused for the target it lacks.
    [Fact]
    public void RefusedFeedNamesTheMissingContext()
    {
        Game.Start();
        var trigger = new GemDef { Role = Role.Trigger, Provides = Ctx.Incoming | Ctx.Position };
        var effect = new GemDef { Role = Role.Effect, Needs = Ctx.Incoming | Ctx.Target };
        Assert.Equal("Needs a living target", GemBoard.WhyNotFeed(trigger, effect));
    }

    // A storm orb whose drift is cut under one metre still reaches its stop.
    [Fact]
    public void ShortStormOrbReachesItsStop()
    {
        Game.Start();
        var orbAt = typeof(DropSpells).GetMethod("OrbAt", BindingFlags.Static | BindingFlags.NonPublic);
        Vector3 from = Vector3.zero, to = new Vector3(0.5f, 0f, 0f);
        var at = (Vector3)orbAt.Invoke(null, new object[] { from, to, 0f, 4f, 10f });
        Assert.Equal(0.5f, at.x, 3);
    }
}
