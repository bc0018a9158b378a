using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>Wounds and thorns of the combat code.</summary>
public class CombatTests
{
    // On a host with no local player, a creature's melee blow opens its wound with no attacker.
    [Fact]
    public void AWoundWithNoAttackerOpensOnAHostWithNoLocalPlayer()
    {
        Game.Start();
        var go = new GameObject("Boar");
        go.AddComponent<ZNetView>();
        var boar = go.AddComponent<Character>();
        var me = Player.m_localPlayer;
        var hit = new HitData();
        hit.m_damage.m_slash = 40f;
        try
        {
            Player.m_localPlayer = null;
            Ailments.Note(boar, hit);
            Combat.OpenWound(boar, 40f, null);
            Assert.True(Combat.Bleeding(boar));
        }
        finally { Player.m_localPlayer = me; Ailments.Forget(); Combat.CloseWound(boar); Object.Destroy(go); Game.Frame(); }
    }
}
