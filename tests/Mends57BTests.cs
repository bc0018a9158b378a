using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>Mended faults of the self-test steps that a run shows, one case a fault.</summary>
public class Mends57BTests
{
    // The stand-in drop table rolls nothing; the game's rolls each of its items once here.
    static bool RollEach(DropTable __instance, ref List<GameObject> __result)
    {
        __result = __instance.m_drops.Select(d => d.m_item).Where(g => g != null).ToList();
        return false;
    }

    // SelfTest.Tasks1016AndCharge.cs: the task step puts Resin's loot filter group back as it found it.
    [Fact]
    public void Tasks1016PutsResinsFilterGroupBack()
    {
        Game.Start();
        var h = new Harmony("tests.drop-list");
        h.Patch(AccessTools.Method(typeof(DropTable), nameof(DropTable.GetDropList), new System.Type[0]), prefix: new HarmonyMethod(typeof(Mends57BTests), nameof(RollEach)));
        var was = LootFilter.OfPrefab("Resin");
        var before = Character.GetAllCharacters().ToList();
        LootFilter.Set("Resin", LootFilter.Group.Rare);
        try
        {
            SelfTestMendsTests.GodAfterStopped("Tasks1016Step");
            Assert.Equal(LootFilter.Group.Rare, LootFilter.OfPrefab("Resin"));
        }
        finally
        {
            h.UnpatchAll("tests.drop-list");
            LootFilter.Set("Resin", was);
            foreach (var c in Character.GetAllCharacters().Except(before).ToList()) Object.Destroy(c.gameObject);
            Progress.DevAffixes.Clear(); Progress.DevAffixesChanged();
            Game.Frame();
        }
    }
}
