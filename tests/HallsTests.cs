using System.Linq;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>The Halls of Oaths and their maps: the runes on a map, the rooms built without a composed layout.</summary>
public class HallsTests
{
    // The Great Rune of the Jarl on a magic map with one modifier makes it rare.
    [Fact]
    public void JarlMakesAOneModifierMapRare()
    {
        Game.Start();
        var m = HallMapDemo.Make(Theme.Ash, 200, 7);
        Assert.True(HallMapAffixes.Apply("PT_RuneOfSpark", m, 1, out string why), why);
        Assert.Single(m.Affixes);
        Assert.True(HallMapAffixes.Apply("PT_RuneOfJarl", m, 2, out why), why);
        Assert.Equal(HallMapAffixes.Grade.Rare, HallMapAffixes.GradeOf(m));
    }

    // A room built without a composed layout is floored and walled to its full depth (30 m).
    [Fact]
    public void FallbackRoomIsFlooredToItsFullDepth()
    {
        Game.Start();
        float d = HallsRooms.Size(HallsRooms.Kind.Room, Trial.Watch).z;
        var l = HallsRooms.Get(HallsRooms.Kind.Room, Theme.Meadows, Trial.Watch);
        Assert.True(l.Parts.Where(p => p.Prefab == "stone_floor_2x2").Max(p => p.Pos.z) + 2f >= d);
        Assert.True(l.Parts.Where(p => p.Prefab == "stone_wall_4x2" && p.Rot.y == 90f).Max(p => p.Pos.z) + 2f >= d);
    }
}
