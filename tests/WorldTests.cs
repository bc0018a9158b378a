using Xunit;

namespace PassiveTree.Tests;

public class WorldTests
{
    // The start's world holds the game's ZoneSystem: its Start hands the host the world's keys.
    [Fact]
    public void TheHostHasTheWorldsKeys()
    {
        Game.Start();
        Assert.True(WorldKeys.Synced);
        Assert.Contains("this world has no Halls of Oaths entrances known", Game.Type("pt_halls list"));
    }
}
