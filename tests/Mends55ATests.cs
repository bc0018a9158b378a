using Xunit;

namespace PassiveTree.Tests;

/// <summary>Mended faults that a run shows, one case a fault.</summary>
public class Mends55ATests
{
    // src/Combat.cs: a blocked hit's thorns answer takes the increased thorns once, not twice.
    [Fact]
    public void ABlockedHitsThornsTakeTheIncreaseOnce()
    {
        Game.Start();
        var stats = new StatSet();
        stats.AddAll(new[] { new Mod(Stat.Thorns, 10f) { Form = Form.Flat }, new Mod(Stat.Thorns, 0.5f) { Form = Form.Inc } });
        var hit = new HitData();
        Combat.Thorns.Fill(hit, Combat.Thorns.WindowBase(stats, false), stats);
        Assert.Equal(15f, hit.m_damage.GetTotalDamage(), 2);
    }
}
