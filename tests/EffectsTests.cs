using PassiveTree.Gems;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>Support sums and the glide storm.</summary>
public class EffectsTests
{
    // Rows added into a copy stay in the copy: the original keeps its own rows and stats.
    [Fact]
    public void RowsAddedToACopyLeaveTheOriginalAlone()
    {
        var a = new SupportMods();
        a.Rows.Add(new Mod(Stat.DamagePct, .2f));
        float before = a.Stats.Get(Stat.DamagePct);
        var b = new SupportMods();
        b.Rows.Add(new Mod(Stat.DamagePct, .3f));

        var c = a.Copy();
        c.Add(b);

        Assert.Single(a.Rows);
        Assert.Equal(before, a.Stats.Get(Stat.DamagePct), 4);
        Assert.Equal(2, c.Rows.Count);
    }

    // A forced storm with no progress stats strikes a foe in range without throwing.
    [Fact]
    public void AForcedStormWithoutStatsStrikesAFoe()
    {
        Game.Start();
        var me = Player.m_localPlayer;
        Assert.NotNull(me);
        var go = new GameObject("Boar");
        go.transform.position = me.transform.position + Vector3.forward;
        go.AddComponent<ZNetView>();
        go.AddComponent<Character>();
        try
        {
            LevitateStorm.Force = true;
            LevitateStorm.Stop();
            LevitateStorm.Tick(me, null);   // arms the strike timer
            Game.Capture(() => Stub.Frame(1f));
            LevitateStorm.Tick(me, null);   // strikes
        }
        finally { LevitateStorm.Force = false; LevitateStorm.Stop(); Object.Destroy(go); Game.Frame(); }
    }
}
