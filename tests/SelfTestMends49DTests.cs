using System.Collections;
using System.Reflection;
using Xunit;

namespace PassiveTree.Tests;

public class SelfTestMends49DTests
{
    private const BindingFlags Any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    private static FieldInfo LockOff => typeof(PassiveTree.Gems.GemPlayer).GetField("CombatLockOff", Any);

    private static IEnumerator LeavesLockOff()
    {
        LockOff.SetValue(null, true);
        yield break;
    }

    // SelfTest.71.cs: a step that turns the combat lock off and ends has it turned back on by Safe.
    [Fact]
    public void SafeTurnsTheCombatLockBackOnAfterAStep()
    {
        Game.Start();
        try
        {
            var safe = (IEnumerator)typeof(SelfTest).GetMethod("Safe", Any, new[] { typeof(string), typeof(IEnumerator) }).Invoke(null, new object[] { "lock", LeavesLockOff() });
            Game.Capture(() => { while (safe.MoveNext()) { } });
            Assert.False((bool)LockOff.GetValue(null), "the combat lock stayed off after the step");
        }
        finally { LockOff.SetValue(null, false); }
    }

    // SelfTest.90.cs: with no siege hammer to give, SiegeHammer1104Step still prints its summary and errors.
    [Fact]
    public void SiegeHammer1104WithoutAHammerStillReports()
    {
        var report = SelfTestChecksTests.Run("newtry:siegehammer1104");
        Assert.Contains("no siege hammer", report);
        Assert.Contains("siegehammer1104: ", report);
        Assert.Contains("errors: ", report);
    }

    // SelfTest.Encounters.cs: with no rare and unique pair drawn, GreatMirror1205Step still prints its summary and errors.
    [Fact]
    public void GreatMirror1205WithoutAPairStillReports()
    {
        var report = SelfTestChecksTests.Run("newtry:greatmirror1205");
        Assert.Contains("pair: none", report);
        Assert.Contains("greatmirror1205: ", report);
        Assert.Contains("errors: ", report);
    }
}
