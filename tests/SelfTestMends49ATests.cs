using Xunit;

namespace PassiveTree.Tests;

public class SelfTestMends49ATests
{
    // SelfTest.350.2.cs: the telegraph step (Tg) puts god mode back as it found it.
    [Fact]
    public void TelegraphStepEndsGodMode()
    {
        Game.Start();
        Player.m_localPlayer.SetGodMode(false);
        var report = SelfTestChecksTests.Run("newtry:tg");
        Assert.Contains("telegraph1021: ", report);
        Assert.False(SelfTestChecksTests.GodMode(), "god mode stayed on after tg");
    }

    // SelfTest.376.cs: with no greydwarf to spawn, PaleFlame1206Step still prints its summary and errors.
    [Fact]
    public void PaleFlame1206WithoutAFoeStillReports()
    {
        var report = SelfTestChecksTests.Run("newtry:paleflame1206");
        Assert.Contains("t2618: 1 problem(s)", report);
        Assert.Contains("errors: ", report);
    }
}
