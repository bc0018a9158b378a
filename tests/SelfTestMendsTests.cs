using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PassiveTree.Encounters.Mirror;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

public class SelfTestMendsTests
{
    private const BindingFlags Any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    private static Type Probe => typeof(SelfTest).GetNestedType("DupProbe", BindingFlags.NonPublic);

    // Watches a fresh character with the damage probe, runs the hit, and returns the stack text of
    // the Damage row it recorded.
    private static string DamageStack(Action<Character> hit)
    {
        Game.Start();
        var go = new GameObject("Boar");
        go.AddComponent<ZNetView>();
        var boar = go.AddComponent<Character>();
        try
        {
            Probe.GetMethod("Start", Any).Invoke(null, new object[] { boar });
            hit(boar);
            var rows = (IList)Probe.GetMethod("Stop", Any).Invoke(null, null);
            var row = rows.Cast<object>().First(r => (string)r.GetType().GetField("Kind").GetValue(r) == "Damage");
            return (string)row.GetType().GetField("Stack").GetValue(row);
        }
        finally
        {
            Probe.GetMethod("Stop", Any).Invoke(null, null);
            UnityEngine.Object.Destroy(go);
            Game.Frame();
        }
    }

    // SelfTest.MenuDriver.cs: the probe's own patch classes are nested in DupProbe, so their frames are
    // left out of the recorded stack.
    [Fact]
    public void DamageProbeStackLeavesOutItsOwnPatchFrames()
    {
        var stack = DamageStack(c => c.Damage(new HitData()));
        Assert.DoesNotContain("Prefix", stack);
    }

    // SelfTest.MenuDriver.cs: a hit started from a SelfTest coroutine leaves its MoveNext frame out.
    [Fact]
    public void DamageProbeStackLeavesOutSelfTestCoroutineFrames()
    {
        var stack = DamageStack(c =>
            ((IEnumerator)typeof(SelfTest).GetMethod("Kill", Any, new[] { typeof(Character) }).Invoke(null, new object[] { c })).MoveNext());
        Assert.DoesNotContain("<Kill>", stack);
    }

    // SelfTest.CreatureFixtures.cs: a key reading that came in after the start ends the wait at once.
    [Fact]
    public void KeyWaitEndsOnAReadingNewerThanItsStart()
    {
        Game.Start();
        float was = MirrorRoom.KeyRead;
        try
        {
            var wait = (IEnumerator)typeof(SelfTest).GetMethod("jcn", Any).Invoke(null, new object[] { 0f });
            Assert.True(wait.MoveNext());
            MirrorRoom.KeyRead = Time.unscaledTime + 0.1f;
            Assert.False(wait.MoveNext());
        }
        finally { MirrorRoom.KeyRead = was; }
    }

    // SelfTest.Bombs1020ToBossJewels1020.cs: with no staff to give, Borrowed1206Step still prints its summary and errors.
    [Fact]
    public void Borrowed1206WithoutAStaffStillReports()
    {
        Assert.Contains("borrowed1206: 1 FAIL(s); errors: ", SelfTestChecksTests.Run("newtry:borrowed1206"));
    }

    // SelfTest.BuildLossToBulwark1208.cs: with no buckler to give, Bulwark1208Step still prints its summary and errors.
    [Fact]
    public void Bulwark1208WithoutABucklerStillReports()
    {
        Assert.Contains("bulwark1208: 1 FAIL(s); errors: ", SelfTestChecksTests.Run("newtry:bulwark1208"));
    }

    // SelfTest.CraftShotsToCrossbowAffixes535.cs: when the crossbow affixes do not load, the step still prints its summary and errors.
    [Fact]
    public void CrossbowAffixesThatDoNotLoadStillReport()
    {
        var report = SelfTestChecksTests.Run("newtry:crossbowaffixes535");
        Assert.Contains("crossbow-affixes535: 1 problem(s)", report);
        Assert.Contains("errors: ", report);
    }

    // SelfTest.NetAscJotunToNetAscWarden.cs: NetAscJotun without a second client leaves early and turns its god mode off.
    [Fact]
    public void NetAscJotunWithoutAHelperEndsGodMode()
    {
        Game.Start();
        Player.m_localPlayer.SetGodMode(false);
        var report = SelfTestChecksTests.Run("newtry:netascjotun");
        Assert.Contains("netasc jotun: ", report);
        Assert.False(SelfTestChecksTests.GodMode(), "god mode stayed on after netascjotun");
    }

    // Starts the named step in god mode off, runs it to its given frame, stops it as a stopped
    // coroutine ends (Dispose runs its finally), and tells whether god mode is still on.
    internal static bool GodAfterStopped(string step, int frames = 1)
    {
        Game.Start();
        var me = Player.m_localPlayer;
        var kept = me.GetInventory().m_inventory.ToList();
        var data = new Dictionary<string, string>(me.m_customData);
        var pr = Progress.Current;
        var by = new Dictionary<string, float>(pr.XpBy);
        int level = pr.Level, bonus = pr.BonusPoints; float xp = pr.Xp;
        var nt = typeof(SelfTest).GetField("nt", Any);
        var ntWas = nt.GetValue(null);
        nt.SetValue(null, new System.Text.StringBuilder());
        // A soak's finally moves the player home through its body.
        var bodyWas = me.m_body;
        if (me.m_body == null) me.m_body = me.gameObject.AddComponent<UnityEngine.Rigidbody>();
        me.SetGodMode(false);
        try
        {
            var run = (IEnumerator)typeof(SelfTest).GetMethod(step, Any).Invoke(null, new object[] { me });
            // A step that throws on the stand-in world has run its finally as a stopped one does.
            Game.Capture(() => { Record.Exception(() => { for (int i = 0; i < frames; i++) run.MoveNext(); }); ((System.IDisposable)run).Dispose(); });
            return SelfTestChecksTests.GodMode();
        }
        finally
        {
            typeof(SelfTest).GetMethod("ErrStop", Any).Invoke(null, null);
            nt.SetValue(null, ntWas);
            if (bodyWas == null) { UnityEngine.Object.Destroy(me.m_body); me.m_body = null; }
            me.SetGodMode(false);
            me.GetInventory().m_inventory.Clear(); me.GetInventory().m_inventory.AddRange(kept); me.GetInventory().Changed();
            me.m_customData.Clear();
            foreach (var kv in data) me.m_customData[kv.Key] = kv.Value;
            pr.Level = level; pr.Xp = xp; pr.BonusPoints = bonus; pr.RecomputeStats();
            pr.XpBy.Clear();
            foreach (var kv in by) pr.XpBy[kv.Key] = kv.Value;
            Game.Frame();
        }
    }

    // SelfTest.SoakRun.cs: a soak run stopped early gives the player back out of god mode.
    [Fact]
    public void StoppedSoakRunSwitchesGodModeOffAgain()
    {
        Assert.False(GodAfterStopped("SoakRun"), "the player is still in god mode after the soak");
    }

    // SelfTest.Soak.cs (twin of SelfTest.SoakRun.cs): the same for the soak step.
    [Fact]
    public void StoppedSoakStepSwitchesGodModeOffAgain()
    {
        Assert.False(GodAfterStopped("SoakStep"), "the player is still in god mode after the soak");
    }

    // SelfTest.Evasion534.cs: the evasion step ended inside its try gives the player back out of god mode.
    [Fact]
    public void StoppedEvasionStepSwitchesGodModeOffAgain()
    {
        Assert.False(GodAfterStopped("Evasion534Step", 2), "the player is still in god mode after the evasion step");
    }

    // The stand-in drop table rolls nothing; the game's rolls each of its items once here.
    static bool RollEach(DropTable __instance, ref List<GameObject> __result)
    {
        __result = __instance.m_drops.Select(d => d.m_item).Where(g => g != null).ToList();
        return false;
    }

    // SelfTest.cs: the raven step puts the bonus points back in the save too, not only in memory.
    [Fact]
    public void RavenTreeStepSavesTheBonusItPutsBack()
    {
        Game.Start();
        var me = Player.m_localPlayer;
        var was = me.m_customData.TryGetValue("pt.bonus", out var b) ? b : null;
        try
        {
            Assert.Contains("raventree:", SelfTestChecksTests.Run("newtry:raventree"));
            Assert.Equal(Progress.Current.BonusPoints.ToString(), me.m_customData["pt.bonus"]);
        }
        finally { if (was != null) me.m_customData["pt.bonus"] = was; else me.m_customData.Remove("pt.bonus"); }
    }

    // SelfTest.Tasks1016bToSlam.cs: a character with no path and a free choice keeps both after the task step.
    [Fact]
    public void Tasks1016bKeepsAPathlessCharactersFreeChoice()
    {
        Game.Start();
        var me = Player.m_localPlayer;
        var keys = new[] { "pt.path", "pt.path.adopted", "pt.path.free" };
        var was = keys.ToDictionary(k => k, k => me.m_customData.TryGetValue(k, out var v) ? v : null);
        me.m_customData.Remove("pt.path");
        me.m_customData["pt.path.adopted"] = "1";
        me.m_customData["pt.path.free"] = "1";
        try
        {
            Assert.Contains("t1069 legacy character", SelfTestChecksTests.Run("newtry:tasks1016b"));
            Assert.False(me.m_customData.ContainsKey("pt.path"), "the step left a path chosen");
            Assert.True(me.m_customData.TryGetValue("pt.path.free", out var f) && f == "1", "the step used up the free choice");
        }
        finally { foreach (var kv in was) if (kv.Value != null) me.m_customData[kv.Key] = kv.Value; else me.m_customData.Remove(kv.Key); }
    }

    // SelfTest.Tasks1016AndCharge.cs: the task step puts Resin's loot filter group back as it found it.
    [Fact]
    public void Tasks1016PutsResinsFilterGroupBack()
    {
        Game.Start();
        var h = new HarmonyLib.Harmony("tests.drop-list");
        h.Patch(HarmonyLib.AccessTools.Method(typeof(DropTable), nameof(DropTable.GetDropList), new Type[0]), prefix: new HarmonyLib.HarmonyMethod(typeof(SelfTestMendsTests), nameof(RollEach)));
        var was = LootFilter.OfPrefab("Resin");
        var before = Character.GetAllCharacters().ToList();
        LootFilter.Set("Resin", LootFilter.Group.Rare);
        try
        {
            GodAfterStopped("Tasks1016Step");
            Assert.Equal(LootFilter.Group.Rare, LootFilter.OfPrefab("Resin"));
        }
        finally
        {
            h.UnpatchAll("tests.drop-list");
            LootFilter.Set("Resin", was);
            foreach (var c in Character.GetAllCharacters().Except(before).ToList()) UnityEngine.Object.Destroy(c.gameObject);
            Progress.DevAffixes.Clear(); Progress.DevAffixesChanged();
            Game.Frame();
        }
    }
}
