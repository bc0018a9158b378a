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
}
