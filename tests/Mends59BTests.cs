using System.Reflection;
using PassiveTree.Encounters.Halls;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

public class Mends59BTests
{
    // src/Encounters/Halls/HallsRun.RoomProgress.cs: a room left by the whole party is not offered again after the next room is entered.
    [Fact]
    public void AbandoningBothFirstRoomsEndsTheRun()
    {
        Game.Start();
        var go = new GameObject("PoV_HallsRun");
        var z = go.AddComponent<ZNetView>().GetZDO();
        var run = go.AddComponent<HallsRun>();
        try
        {
            var route = new Route { Length = 1, Floors = 1 };
            route.Nodes.Add(new Route.Node { Id = 0, Layer = 1, Trial = Trial.Watch });
            route.Nodes.Add(new Route.Node { Id = 1, Layer = 1, Trial = Trial.Seals });
            route.Nodes.Add(new Route.Node { Id = 2, Layer = 2, Trial = Trial.Boss });
            route.Start.Add(0); route.Start.Add(1);
            route.Nodes[0].Next.Add(2); route.Nodes[1].Next.Add(2);
            z.Set("h.route", route.Encode());
            z.Set("h.status", HallsRun.Active);
            z.Set("h.node", -1);
            z.Set("h.phase", HallsRun.PLobby);
            z.Set("h.init", 11L);
            z.Set("h.party", "11");
            var through = typeof(HallsRun).GetMethod("GoThrough", BindingFlags.Instance | BindingFlags.NonPublic);
            var abandon = typeof(HallsRun).GetMethod("Abandon", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.True((bool)through.Invoke(run, new object[] { 0, 11L, null }));
            abandon.Invoke(run, null);
            Assert.Equal(new[] { 1 }, run.Doors());
            Assert.True((bool)through.Invoke(run, new object[] { 0, 11L, null }));
            abandon.Invoke(run, null);
            Assert.Empty(run.Doors());
            Assert.Equal(HallsRun.Failed, run.Status);
        }
        finally { Object.Destroy(go); Game.Frame(); }
    }
}
