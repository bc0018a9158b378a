/*
 * Pins DefenceMath.Chance to fixed numbers: its rating and accuracy result, its hit factor, its
 * cap, and a result of 0 for zero or NaN rating.
 */
using PassiveTree;
using Xunit;

namespace PassiveTree.Tests;

public class DefenceMathTests
{
    [Fact]
    public void ChanceFollowsRatingAgainstAccuracyAndHitFactor()
    {
        Assert.Equal(0.75f, DefenceMath.Chance(300f, 100f, 1f, 1f), 4);
        // Doubling the hit factor from 1 to 2 lowers the chance from 0.75 to 0.5.
        Assert.Equal(0.5f, DefenceMath.Chance(300f, 100f, 2f, 1f), 4);
    }

    [Fact]
    public void ChanceIsHeldByTheCapAndNeverBelowZero()
    {
        Assert.Equal(0.3f, DefenceMath.Chance(300f, 100f, 1f, 0.3f), 4);
        Assert.Equal(0f, DefenceMath.Chance(0f, 100f, 3f, 1f));
        // A NaN rating gives 0, not NaN.
        Assert.Equal(0f, DefenceMath.Chance(float.NaN, 100f, 1f, 1f));
    }
}
