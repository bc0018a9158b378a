using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;
using UnityEngine;
using Xunit;

namespace SeneaLUI.Mods
{
    /// <summary>The UI mod's cell lookup, as its compatibility hook finds it by name.</summary>
    public static class PovGear
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Vector2i Cell(Inventory inv, int slot) => new Vector2i(-1, -1);
    }
}

namespace PassiveTree.Tests
{
    /// <summary>Mended faults that a run shows, one case a fault.</summary>
    public class Mends55CTests
    {
        // src/Compat/TalmeVik.cs: with the UI mod installed and the API mod absent, its cell lookup follows our cell positions.
        [Fact]
        public void TheUiModsCellLookupFollowsOurCellsWithoutTheApiMod()
        {
            Game.Start();
            var inv = Player.m_localPlayer.GetInventory();
            var talmeVik = typeof(Plugin).Assembly.GetType("PassiveTree.Compat.TalmeVik");
            var rows = typeof(Plugin).Assembly.GetType("PassiveTree.Gear.EquipRows");
            var slot = System.Enum.Parse(typeof(Plugin).Assembly.GetType("PassiveTree.Gear.Slot"), "Potion0");
            var want = (Vector2i)rows.GetMethod("Pos").Invoke(null, new[] { inv, slot });
            Chainloader.PluginInfos["talmeVik.valheim.ui"] = new PluginInfo();
            try
            {
                talmeVik.GetField("tried", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
                talmeVik.GetMethod("Tick").Invoke(null, null);
                Assert.Equal(want, SeneaLUI.Mods.PovGear.Cell(inv, (int)slot));
            }
            finally { Chainloader.PluginInfos.Remove("talmeVik.valheim.ui"); }
        }

        // src/Encounters/Halls/HallsRun.RoomProgress.cs: a member in the minority who walks through a door takes the majority's deal.
        [Fact]
        public void AMinorityVoterAtTheDoorTakesTheMajoritysDeal()
        {
            Game.Start();
            var go = new GameObject("PoV_HallsRun");
            var z = go.AddComponent<ZNetView>().GetZDO();
            var run = go.AddComponent<HallsRun>();
            try
            {
                var route = new Route { Length = 1, Floors = 1 };
                route.Nodes.Add(new Route.Node { Id = 0, Layer = 1, Trial = Trial.Watch });
                route.Nodes.Add(new Route.Node { Id = 1, Layer = 2, Trial = Trial.Boss });
                route.Start.Add(0);
                route.Nodes[0].Next.Add(1);
                var offers = new[] { new Deal { Bonus = (Bonus)0, Hazard = (Hazard)0 }, new Deal { Bonus = (Bonus)1, Hazard = (Hazard)1 } };
                z.Set("h.route", route.Encode());
                z.Set("h.status", HallsRun.Active);
                z.Set("h.node", 0);
                z.Set("h.phase", HallsRun.PCleared);
                z.Set("h.init", 11L);
                z.Set("h.party", "11,12,13");
                z.Set("h.offers", Deal.Join(offers));
                z.Set("h.votes", "11:0:-1;12:1:-1;13:1:-1");
                var args = new object[] { 0, 11L, null };
                Assert.True((bool)typeof(HallsRun).GetMethod("GoThrough", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(run, args));
                Assert.Equal(offers[1].Encode(), Assert.Single(run.Deals).Encode());
            }
            finally { Object.Destroy(go); Game.Frame(); }
        }
    }
}
