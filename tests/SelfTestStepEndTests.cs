using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

public class SelfTestStepEndTests
{
    private const BindingFlags Any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    // SelfTest.OldTelegraph1021.cs: the telegraph step (Tg) puts god mode back as it found it.
    [Fact]
    public void TelegraphStepEndsGodMode()
    {
        Game.Start();
        Player.m_localPlayer.SetGodMode(false);
        var report = SelfTestChecksTests.Run("newtry:tg");
        Assert.Contains("telegraph1021: ", report);
        Assert.False(SelfTestChecksTests.GodMode(), "god mode stayed on after tg");
    }

    // SelfTest.PaleFlame1206.cs: with no greydwarf to spawn, PaleFlame1206Step still prints its summary and errors.
    [Fact]
    public void PaleFlame1206WithoutAFoeStillReports()
    {
        var report = SelfTestChecksTests.Run("newtry:paleflame1206");
        Assert.Contains("t2618: 1 problem(s)", report);
        Assert.Contains("errors: ", report);
    }

    // SelfTest.T0Enchants.cs: the shipped catalogue lacks some of the enchantment rows the step lists; it
    // still prints its summary and errors instead of throwing.
    [Fact]
    public void T0EnchantsWithMissingRowsStillReports()
    {
        var report = SelfTestChecksTests.Run("newtry:t0enchants");
        Assert.Contains("t0enchants: ", report);
        Assert.Contains("errors: ", report);
    }

    // SelfTest.StaffAdds1204.cs: without the added-slash and added-pierce entries, StaffAdds1204Step still
    // prints its summary and errors.
    [Fact]
    public void StaffAddsWithoutTheAddedEntriesStillReports()
    {
        Assert.Contains("staffadds1204: 1 FAIL(s); errors: ", SelfTestChecksTests.Run("newtry:staffadds1204"));
    }

    // SelfTest.HallsDmg1116.cs: with no ghost and no ladder creatures in the stand-in world, the summary counts
    // the failed checks instead of saying OK.
    [Fact]
    public void HallsDmg1116CountsItsFailedChecks()
    {
        Assert.Contains("hallsdmg1116: 3 FAIL(s); errors: ", SelfTestChecksTests.Run("newtry:hallsdmg1116"));
    }

    // SelfTest.SpellCasters1206.cs: the spell casters step stopped inside its try gives the player back out of god mode.
    [Fact]
    public void StoppedSpellCastersStepSwitchesGodModeOffAgain()
    {
        Assert.False(SelfTestMendsTests.GodAfterStopped("SpellCasters1206Step", 2), "the player is still in god mode after the spell casters step");
    }

    // SelfTest.SgRetort.cs: the Retort fire phase ended inside its try switches god mode off, not on again.
    [Fact]
    public void StoppedRetortFirePhaseSwitchesGodModeOff()
    {
        Assert.False(SelfTestMendsTests.GodAfterStopped("SgRetort", 3), "the player is still in god mode after the Retort fire phase");
    }

    // SelfTest.Telegraph1021.cs: the telegraph step gives the player back out of the god mode it switched on.
    [Fact]
    public void Telegraph1021EndsGodMode()
    {
        Game.Start();
        Player.m_localPlayer.SetGodMode(false);
        var report = SelfTestChecksTests.Run("newtry:telegraph1021");
        Assert.Contains("telegraph1021: ", report);
        Assert.False(SelfTestChecksTests.GodMode(), "god mode stayed on after telegraph1021");
    }

    // SelfTest.TmapDowse1208.cs: without a world map the dowsing step reports instead of throwing, and lets
    // the camera shake follow the game's setting again.
    [Fact]
    public void TmapDowse1208WithoutAWorldMapStillReports()
    {
        Game.Start();
        var map = Minimap.instance;
        var always = typeof(TreasureMapDowseFx).GetField("ShakeAlways", BindingFlags.Static | BindingFlags.NonPublic);
        Minimap.instance = null;
        try
        {
            var report = SelfTestChecksTests.Run("newtry:tmapdowse1208");
            Assert.Contains("tmapdowse1208: 1 problem(s)", report);
            Assert.Contains("errors: ", report);
            Assert.False((bool)always.GetValue(null), "the shake stayed forced on after tmapdowse1208");
        }
        finally
        {
            Minimap.instance = map;
            always.SetValue(null, false);
        }
    }

    // SelfTest.Totems1205.cs: with no Totemic greydwarf to spawn, Totems1205Step still logs its verdict
    // and errors.
    [Fact]
    public void Totems1205WithoutAGreydwarfStillReports()
    {
        Assert.Contains("totems1205: 1 FAIL(s); errors: ", SelfTestChecksTests.Run("newtry:totems1205"));
    }

    private static FieldInfo LockOff => typeof(PassiveTree.Gems.GemPlayer).GetField("CombatLockOff", Any);

    private static IEnumerator LeavesLockOff()
    {
        LockOff.SetValue(null, true);
        yield break;
    }

    // SelfTest.MirrorEventToAzurite.cs: a step that turns the combat lock off and ends has it turned back on by Safe.
    [Fact]
    public void SafeTurnsTheCombatLockBackOnAfterAStep()
    {
        Game.Start();
        try
        {
            var safe = (IEnumerator)typeof(SelfTest).GetMethod("Safe", Any, new[] { typeof(string), typeof(IEnumerator) }).Invoke(null, new object[] { "lock", LeavesLockOff() });
            Game.Capture(() => { while (safe.MoveNext()) { } });
            Assert.False((bool)LockOff.GetValue(null), "the combat lock stayed off after the step");
        }
        finally { LockOff.SetValue(null, false); }
    }

    // SelfTest.ShroudToSigils.cs: with no siege hammer to give, SiegeHammer1104Step still prints its summary and errors.
    [Fact]
    public void SiegeHammer1104WithoutAHammerStillReports()
    {
        var report = SelfTestChecksTests.Run("newtry:siegehammer1104");
        Assert.Contains("no siege hammer", report);
        Assert.Contains("siegehammer1104: ", report);
        Assert.Contains("errors: ", report);
    }

    // SelfTest.Encounters.cs: with no rare and unique pair drawn, GreatMirror1205Step still prints its summary and errors.
    [Fact]
    public void GreatMirror1205WithoutAPairStillReports()
    {
        var report = SelfTestChecksTests.Run("newtry:greatmirror1205");
        Assert.Contains("pair: none", report);
        Assert.Contains("greatmirror1205: ", report);
        Assert.Contains("errors: ", report);
    }

    // SelfTest.ToolBarAndTools1029.cs (built twin of SelfTest.OldToolbarToTools1029.cs): with the equipment system off there is no
    // equipment window; the toolbar step reports it and still hides the inventory it opened.
    [Fact]
    public void ToolBarWithoutAnEquipmentWindowHidesTheInventory()
    {
        Game.Start();
        bool was = PassiveTree.Gear.Module.Enabled.Value;
        PassiveTree.Gear.Module.Enabled.Value = false;
        try
        {
            var report = SelfTestChecksTests.Run("newtry:toolbar");
            Assert.Contains("t1441 no equipment window", report);
            Assert.Contains("toolbar: ", report);
            Assert.False(InventoryGui.IsVisible(), "the inventory stayed open after the toolbar step");
        }
        finally
        {
            PassiveTree.Gear.Module.Enabled.Value = was;
            InventoryGui.instance?.Hide();
        }
    }

    private sealed class Runner : MonoBehaviour { }

    // Runs one self-test coroutine on its own for the given game seconds, with a fresh report
    // buffer, and gives back the player's inventory, data and progress (craft progress too) as
    // they were.
    private static void Drive(Func<Player, IEnumerator> step, float seconds)
    {
        Game.Start();
        var me = Player.m_localPlayer;
        var kept = me.GetInventory().m_inventory.ToList();
        Progress.Current.Craft.SaveNow();
        var data = new Dictionary<string, string>(me.m_customData);
        var pr = Progress.Current;
        var by = new Dictionary<string, float>(pr.XpBy);
        int level = pr.Level, bonus = pr.BonusPoints; float xp = pr.Xp;
        var nt = typeof(SelfTest).GetField("nt", Any);
        object report = nt.GetValue(null);
        double clock = ZNet.instance.GetTimeSeconds();
        var go = new GameObject("selftest-49f");
        try
        {
            nt.SetValue(null, new StringBuilder());
            go.AddComponent<Runner>().StartCoroutine(step(me));
            Game.Capture(() => Host.Run(seconds, 1f));
        }
        finally
        {
            UnityEngine.Object.Destroy(go);
            nt.SetValue(null, report);
            ZNet.instance.SetNetTime(clock);
            me.GetInventory().m_inventory.Clear(); me.GetInventory().m_inventory.AddRange(kept); me.GetInventory().Changed();
            me.m_customData.Clear();
            foreach (var kv in data) me.m_customData[kv.Key] = kv.Value;
            me.SetGodMode(false);
            pr.Level = level; pr.Xp = xp; pr.BonusPoints = bonus;
            pr.XpBy.Clear();
            foreach (var kv in by) pr.XpBy[kv.Key] = kv.Value;
            pr.Craft.Load();
            pr.RecomputeStats();
            Game.Frame();
        }
    }

    // SelfTest.Points1024Body.cs (twin of SelfTest.PickPerfAndPoints1024.cs): the pick timing step removes the pickables it
    // spawned instead of leaving them in the world.
    [Fact]
    public void PickTimingLeavesNoSpawnedPickables()
    {
        Game.Start();
        var prefab = new GameObject("RaspberryBush");
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Pickable>();
        ZNetScene.instance.m_prefabs.Add(prefab);
        try
        {
            var main = typeof(SelfTest).GetMethod("Main", Any, new[] { typeof(Player) });
            Drive(p => (IEnumerator)main.Invoke(null, new object[] { p }), 200);
            Assert.Empty(UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None).Where(x => x.name.StartsWith("RaspberryBush(")));
        }
        finally
        {
            ZNetScene.instance.m_prefabs.Remove(prefab);
            ZNetScene.instance.m_namedPrefabs.Remove("RaspberryBush".GetStableHashCode());
            UnityEngine.Object.Destroy(prefab);
        }
    }

    // SelfTest.MapBosses.cs (twin of SelfTest.OldMapBosses.cs): the map bosses step takes its fake gate out of the
    // shared test gates again.
    [Fact]
    public void MapBossesRemovesItsFakeGate()
    {
        const string gate = "hmtest49f-boss";
        var bosses = typeof(SelfTest).GetMethod("MapBosses", Any, new[] { typeof(Player), typeof(string) });
        var gates = (IDictionary)typeof(HallMapServer).GetField("TestGates", Any).GetValue(null);
        try
        {
            Drive(p => (IEnumerator)bosses.Invoke(null, new object[] { p, gate }), 60);
            Assert.False(gates.Contains(gate), "the fake gate stayed in HallMapServer.TestGates");
        }
        finally { gates.Remove(gate); }
    }

    // SelfTest.T1291ToTasks1017.cs (built twin of SelfTest.OldT1291ToTasks1017.cs): with no Greydwarf to spawn, T2179Step still
    // prints its summary and stops the error capture.
    [Fact]
    public void T2179WithoutAGreydwarfStillReports()
    {
        Assert.Contains("t2179: 1 FAIL(s); errors: ", SelfTestChecksTests.Run("newtry:t2179"));
    }

    // SelfTest.HallsPartyScaling.cs (built twin of SelfTest.Harvest.cs): an item record in the zone that holds
    // the +140 m edge of the slot's square is counted too.
    [Fact]
    public void HallsItemCountReachesTheFarEdgeZone()
    {
        Game.Start();
        var slot = new Vector3(30f, 0f, 0f);
        var count = typeof(SelfTest).GetMethod("HItemZdos", Any);
        int before = (int)count.Invoke(null, new object[] { slot });
        // 135 m out along x: x = 165 lies in the zone past the last 32 m sample (x = 146).
        var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(165f, 2900f, 0f), "Wood".GetStableHashCode());
        try
        {
            Assert.Equal(before + 1, (int)count.Invoke(null, new object[] { slot }));
        }
        finally { ZDOMan.instance.DestroyZDO(zdo); }
    }

    // src/SelfTest.TimberShieldAndBlightDrops.cs: a failed check of the timber-and-shield step shows in its summary line.
    [Fact]
    public void TimberShieldSummaryCountsItsFailedChecks()
    {
        var report = SelfTestChecksTests.Run("newtry:timbershieldtest");
        Assert.Contains("FAILED: t1708 shield template exists", report);
        Assert.DoesNotContain("admincraft1024: OK", report);
        Assert.Contains("admincraft1024: ", report);
    }

    // src/PathOfSelnotix.SelfTest.cs: the combat step, whose last case is the evasion order, ends with god mode off.
    [Fact]
    public void CombatStepWithTheEvasionOrderCaseEndsGodMode()
    {
        Game.Start();
        Player.m_localPlayer.SetGodMode(false);
        var report = SelfTestChecksTests.Run("newtry:combat1027");
        Assert.Contains("== evasion after the scalers and the walls", report);
        Assert.Contains("t1027combat: ", report);
        Assert.False(SelfTestChecksTests.GodMode(), "god mode stayed on after combat1027");
    }

    // src/SelfTest.BuildClasses1107.cs: the closed-class section finds its berserker node instead of throwing, so the step reports.
    [Fact]
    public void BuildClassesFindsANodeOfTheClosedClassAndReports()
    {
        var report = SelfTestChecksTests.Run("newtry:buildclasses1107");
        Assert.Contains("a code with a closed class reads", report);
        Assert.Contains("buildclasses: ", report);
        Assert.Contains("errors: ", report);
    }

    // SelfTest.Halls1113ToHmBoss.cs: with no wall prefab, the halls1113 step still prints its summary and stops the error capture.
    [Fact]
    public void Halls1113WithoutAWallStillReports()
    {
        var report = SelfTestChecksTests.Run("newtry:halls1113");
        Assert.Contains("a wall as the halls build it: no prefab", report);
        Assert.Matches(@"halls1113: \d+ problem\(s\); errors: ", report);
    }

    // SelfTest.Halls1112.cs: with no lobby reached, the halls1112 step still prints its summary and stops the error capture.
    [Fact]
    public void Halls1112WithoutALobbyStillReports()
    {
        var step = typeof(SelfTest).GetMethod("Halls1112Step", Any);
        var nt = typeof(SelfTest).GetField("nt", Any);
        string said = null;
        IEnumerator Then(Player p)
        {
            yield return (IEnumerator)step.Invoke(null, new object[] { p });
            said = nt.GetValue(null).ToString();
        }
        Drive(Then, 200f);
        Assert.Contains("the run's lobby is here", said);
        Assert.Matches(@"halls1112: \d+ problem\(s\); errors: ", said);
    }
}
