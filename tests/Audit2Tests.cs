using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>Members whose fuller copy is built after the repeats were merged (second audit).</summary>
public class Audit2Tests
{
    // G14: a minion's eitr reserve comes off the food totals once (one reserve postfix is joined).
    [Fact]
    public void MinionReserveComesOffTheEitrPoolOnce()
    {
        Game.Start();
        var p = Player.m_localPlayer;
        var id = new ZDOID(4242L, 7u);
        Progress.Current.Stats.Add(Stat.MaxEitrFlat, 100f);
        try
        {
            p.GetTotalFoodValue(out _, out _, out float full);
            MinionReserve.Hold(id, 30f, -1f, construct: true);
            p.GetTotalFoodValue(out _, out _, out float left);
            Assert.Equal(full - 30f, left, 3);
        }
        finally { MinionReserve.Drop(id); Progress.Current.Stats.Add(Stat.MaxEitrFlat, -100f); }
    }

    // G12: a thrown shield spins while it flies and stops once its flight is held still.
    [Fact]
    public void ThrownShieldStopsSpinningWhenHeldStill()
    {
        Game.Start();
        var go = new GameObject("PT_ThrownShield");
        var view = go.AddComponent<ZNetView>();
        var shot = go.AddComponent<Projectile>();
        shot.m_nview = view;
        var model = new GameObject("model").transform;
        model.SetParent(go.transform, false);
        try
        {
            ShieldFlightFx.Attach(shot, model.gameObject);
            var was = model.localRotation;
            Game.Frame();
            Assert.True(Quaternion.Angle(was, model.localRotation) > 1f);
            view.GetZDO().Set("pt.still", true);
            Game.Frame();
            was = model.localRotation;
            Game.Frame();
            Assert.Equal(0f, Quaternion.Angle(was, model.localRotation), 3);
        }
        finally { Object.Destroy(go); Game.Frame(); }
    }
}
