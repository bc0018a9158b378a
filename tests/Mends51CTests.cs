using PassiveTree.UI;
using Xunit;

namespace PassiveTree.Tests;

public class Mends51CTests
{
    // UI/MonolithGuardBar.cs: Update cleared the victory flag while the last feed was still fresh, so the victory hold faded with the feed.
    [Fact]
    public void MonolithVictoryHoldsPastTheLastFeed()
    {
        Game.Start();
        MonolithGuardBar.Feed("Monolith guards", 3, 3);
        MonolithGuardBar.Won("Monolith cleared");
        try
        {
            for (int i = 0; i < 90; i++) Game.Frame();   // 1.5 s, well inside the 2.5 s hold
            Assert.True(MonolithGuardBar.Showing);
        }
        finally
        {
            MonolithGuardBar.Hide();
            for (int i = 0; i < 120; i++) Game.Frame();
        }
    }
}
