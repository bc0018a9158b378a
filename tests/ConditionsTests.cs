using Xunit;

namespace PassiveTree.Tests;

/// <summary>The player's conditions that gates ask for.</summary>
public class ConditionsTests
{
    // A gate on the recent-hit condition, with no window and no subject, holds after a hit.
    [Fact]
    public void RecentHitHoldsAfterAHit()
    {
        Game.Start();
        Events.Mark(Trigger.Hit);
        Game.Frame();
        Assert.True(Conditions.Active(Condition.HitRecent, 0f));
    }
}
