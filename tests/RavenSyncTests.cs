using System.Linq;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>The ravens' nest goes with the flag that grants it.</summary>
public class RavenSyncTests
{
    // G46: a nest placed while the dev rows hold the nest flag; the rows changed without it, the
    // recompute drops the nest and its save key.
    [Fact]
    public void NestGoesWhenTheFlagIsOff()
    {
        Game.Start();
        var pr = Progress.Current;
        var p = Player.m_localPlayer;
        var rows = Progress.DevAffixes.ToList();
        try
        {
            Progress.DevAffixes.Add(new Mod(Stat.FlockNest, 1f));
            Progress.DevAffixesChanged();
            Assert.True(RavenTree.Place(pr, Tree.Nodes.Values.First(RavenTree.NestTake).Pos));
            Assert.True(RavenTree.NestOn(pr) && p.m_customData.ContainsKey(RavenTree.NestKey));
            Progress.DevAffixes.Clear();
            Progress.DevAffixesChanged();
            Assert.False(RavenTree.NestOn(pr));
            Assert.False(p.m_customData.ContainsKey(RavenTree.NestKey));
        }
        finally
        {
            RavenTree.Lift(pr);
            Progress.DevAffixes.Clear();
            Progress.DevAffixes.AddRange(rows);
            Progress.DevAffixesChanged();
        }
    }
}
