using System.Linq;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>What the loot catalog holds for the code that names it: the boss source, the bosses' unique
/// tables with their first-drop boost, the Halls rooms' rows.</summary>
public class LootCatalogTests
{
    static Player Me { get { Game.Start(); return Player.m_localPlayer; } }

    const string Antler = "PT_Jewel_TrailOfTheFirstAntler";

    // A real boss of the game's, as the kill sees it; its drops as if it had died beside the player.
    static System.Collections.Generic.List<ItemDrop.ItemData> KillEikthyr()
    {
        var go = new GameObject("Eikthyr");
        go.AddComponent<ZNetView>();
        var boss = go.AddComponent<Character>();
        boss.m_boss = true;
        boss.m_defeatSetGlobalKey = "defeated_eikthyr";
        try { return Selnotix.Api.Loot.DropFor(boss, Me); }
        finally { Object.Destroy(go); }
    }

    // G20: a boss's kill rolls the boss source, and with it the boss's own table: Eikthyr leaves its jewel.
    [Fact]
    public void BossKillRollsTheBossSource()
    {
        try
        {
            var drops = Enumerable.Range(0, 60).SelectMany(_ => KillEikthyr()).Select(i => i.m_dropPrefab.name);
            Assert.Contains(Antler, drops);
        }
        finally { Me.RemoveUniqueKey(LootDrops.FirstKey + "eikthyr-jewel"); }
    }

    // G20: Eikthyr's table is found, holds uniques only and rolls at the boost until its first drop, then not.
    [Fact]
    public void FirstKillTableIsBoostedUntilItsFirstDrop()
    {
        var table = LootCatalog.Tables.Find(t => t.Id == "eikthyr-jewel");
        Assert.NotNull(table);
        Assert.True(LootDrops.UniqueTable(table));
        Assert.Equal(3f, LootDrops.FirstUniqueBoost(table, Me));
        var rng = new System.Random(34);
        try
        {
            int kills = 0;
            while (kills < 100 && !LootDrops.Roll(new LootDrops.Context { Source = "boss", Boss = true, Creature = "Eikthyr",
                       Biome = "Meadows", Gate = Me, EventId = "boss" + kills++ }, rng).Exists(r => r.Prefab.name == Antler)) { }
            Assert.InRange(kills, 1, 99);
            Assert.Equal(1f, LootDrops.FirstUniqueBoost(table, Me));
        }
        finally { Me.RemoveUniqueKey(LootDrops.FirstKey + table.Id); }
    }

    // G40: a room with its catalog row is obtainable and the room merchant offers it from its biome's
    // level; the Meadows' room has no row and is neither.
    [Fact]
    public void HallsRoomRowMakesItsRoomObtainable()
    {
        Game.Start();
        var forest = HallMapDefs.Get("PT_HallRoom_Gemcutter_Forest");
        var meadows = HallMapDefs.Get("PT_HallRoom_Gemcutter_Meadows");
        Assert.True(HallMapDefs.Obtainable(forest));
        Assert.False(HallMapDefs.Obtainable(meadows));
        Assert.Contains(forest, HallMapShop.Offerable(19));
        Assert.DoesNotContain(forest, HallMapShop.Offerable(18));
        Assert.DoesNotContain(meadows, HallMapShop.Offerable(999));
    }
}
