using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>The hall maps' rooms (src/Encounters/HallMaps): what a layout's ATMO line makes of the biome's air.</summary>
public class HallMapTests
{
    // A room's ATMO line that gives fog as three colour numbers takes the colour and keeps the
    // biome's own fog density.
    [Fact]
    public void FogWithoutADensityKeepsTheBiomesDensity()
    {
        Game.Start();
        var biome = HallMapStandIn.Atmo(Theme.Mountain);
        var room = CellAtmo.Parse("fog=0.2,0.2,0.2 loop=Crypt", biome);
        Assert.Equal(0.2f, room.Fog.r, 3);
        Assert.Equal(biome.FogDensity, room.FogDensity);
        Assert.Equal(0.018f, room.FogDensity, 3);
    }
}
