using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>Mends of issue 51, group A: faults a run shows.</summary>
public class Mends51ATests
{
    // src/SerpentKeeper.cs: a kill gathers a share of the poison left on the creature, not of its packet count.
    [Fact]
    public void GatheredBitternessFollowsThePoisonLeftNotThePacketCount()
    {
        Game.Start();
        var me = Player.m_localPlayer;
        var go = new GameObject("Boar");
        go.transform.position = me.transform.position + Vector3.forward * 3f;
        go.AddComponent<ZNetView>();
        var boar = go.AddComponent<Character>();
        try
        {
            float full = EnemyDifficulty.BaseMaxHealth(boar) * Ailments.Full;
            Assert.True(DamagingAilments.GiveFrom(Subject.Poisoning, boar, me, me.GetPlayerID(), full * 0.1f));
            Assert.Equal(0.1f * Tunables.Of("venom.harvest-share"), SerpentKeeper.GatheredFrom(boar, me.GetPlayerID()), 2);
        }
        finally { Object.Destroy(go); Game.Frame(); }
    }

    // src/StatSet.cs: a More row gated on a kill does not multiply a read made for another event.
    [Fact]
    public void AMoreRowGatedOnAKillLeavesAReloadReadAlone()
    {
        Game.Start();
        var stats = new StatSet();
        stats.AddAll(new[]
        {
            new Mod(Stat.InstantActionChance, 0.2f) { Gates = new[] { Gate.On(Trigger.ReloadStart) } },
            new Mod(Stat.InstantActionChance, 1f) { Form = Form.More, Gates = new[] { Gate.On(Trigger.Kill, 3f) } },
        });
        try
        {
            Events.Mark(Trigger.Kill);
            Events.Mark(Trigger.ReloadStart);
            Assert.Equal(0.2f, stats.Get(Stat.InstantActionChance, Subjects.None.On(Trigger.ReloadStart)), 3);
        }
        finally { Events.Clear(); }
    }
}
