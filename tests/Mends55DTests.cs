using Xunit;

namespace PassiveTree.Tests;

public class Mends55DTests
{
    // src/SelfTest.TimberShieldAndBlightDrops.cs: a failed check of the timber-and-shield step shows in its summary line.
    [Fact]
    public void TimberShieldSummaryCountsItsFailedChecks()
    {
        var report = SelfTestChecksTests.Run("newtry:timbershieldtest");
        Assert.Contains("FAILED: t1708 shield template exists", report);
        Assert.DoesNotContain("admincraft1024: OK", report);
        Assert.Contains("admincraft1024: ", report);
    }

    // src/PathOfSelnotix.SelfTest.cs: the combat step, whose last case is the evasion order, ends with god mode off.
    [Fact]
    public void CombatStepWithTheEvasionOrderCaseEndsGodMode()
    {
        Game.Start();
        Player.m_localPlayer.SetGodMode(false);
        var report = SelfTestChecksTests.Run("newtry:combat1027");
        Assert.Contains("== evasion after the scalers and the walls", report);
        Assert.Contains("t1027combat: ", report);
        Assert.False(SelfTestChecksTests.GodMode(), "god mode stayed on after combat1027");
    }

    // src/SelfTest.BuildClasses1107.cs: the closed-class section finds its berserker node instead of throwing, so the step reports.
    [Fact]
    public void BuildClassesFindsANodeOfTheClosedClassAndReports()
    {
        var report = SelfTestChecksTests.Run("newtry:buildclasses1107");
        Assert.Contains("a code with a closed class reads", report);
        Assert.Contains("buildclasses: ", report);
        Assert.Contains("errors: ", report);
    }
}
