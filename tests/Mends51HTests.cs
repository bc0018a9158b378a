using PassiveTree.UI;
using Xunit;

namespace PassiveTree.Tests;

public class Mends51HTests
{
    // UI/PortalZone.cs: a ball 1,000 map units along its line flashes once a period (the delay was taken off after folding the clock, so it never peaked).
    [Fact]
    public void FarPortalBallStillFlashes()
    {
        float peak = 0f;
        for (float t = 0f; t < PortalZone.PulsePeriod; t += 0.005f)
            peak = System.Math.Max(peak, PortalZone.PulseAt(t, 0f, 1000f));
        Assert.True(peak > 0.9f, "peak " + peak);
    }
}
