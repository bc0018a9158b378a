using System.Reflection;
using PassiveTree.Encounters;
using Xunit;

namespace PassiveTree.Tests;

public class SelfTestMends49CTests
{
    // SelfTest.491.cs: the telegraph step gives the player back out of the god mode it switched on.
    [Fact]
    public void Telegraph1021EndsGodMode()
    {
        Game.Start();
        Player.m_localPlayer.SetGodMode(false);
        var report = SelfTestChecksTests.Run("newtry:telegraph1021");
        Assert.Contains("telegraph1021: ", report);
        Assert.False(SelfTestChecksTests.GodMode(), "god mode stayed on after telegraph1021");
    }

    // SelfTest.499.cs: without a world map the dowsing step reports instead of throwing, and lets
    // the camera shake follow the game's setting again.
    [Fact]
    public void TmapDowse1208WithoutAWorldMapStillReports()
    {
        Game.Start();
        var map = Minimap.instance;
        var always = typeof(TreasureMapDowseFx).GetField("ShakeAlways", BindingFlags.Static | BindingFlags.NonPublic);
        Minimap.instance = null;
        try
        {
            var report = SelfTestChecksTests.Run("newtry:tmapdowse1208");
            Assert.Contains("tmapdowse1208: 1 problem(s)", report);
            Assert.Contains("errors: ", report);
            Assert.False((bool)always.GetValue(null), "the shake stayed forced on after tmapdowse1208");
        }
        finally
        {
            Minimap.instance = map;
            always.SetValue(null, false);
        }
    }

    // SelfTest.503.cs: with no Totemic greydwarf to spawn, Totems1205Step still logs its verdict
    // and errors.
    [Fact]
    public void Totems1205WithoutAGreydwarfStillReports()
    {
        Assert.Contains("totems1205: 1 FAIL(s); errors: ", SelfTestChecksTests.Run("newtry:totems1205"));
    }
}
