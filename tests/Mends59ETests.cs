using Xunit;

namespace PassiveTree.Tests;

/// <summary>Mended faults of issue 59, group E, that a run shows.</summary>
public class Mends59ETests
{
    // src/SelfTest.Halls1113ToHmBoss.cs: with no wall prefab, the halls1113 step still prints its summary and stops the error capture.
    [Fact]
    public void Halls1113WithoutAWallStillReports()
    {
        var report = SelfTestChecksTests.Run("newtry:halls1113");
        Assert.Contains("a wall as the halls build it: no prefab", report);
        Assert.Matches(@"halls1113: \d+ problem\(s\); errors: ", report);
    }
}
