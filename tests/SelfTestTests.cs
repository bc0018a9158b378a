/*
 * Runs the plug-in's two self-checks end to end inside the test host. Each test writes a trigger
 * file into the BepInEx config folder, runs the host under Game.Capture, then reads the report the
 * check wrote. Before a run, the self-check classes' private static fields are reset by
 * reflection, because they keep progress from an earlier run in the same process. Afterwards, a
 * finally block restores the network clock and, for the equipment check, the player's inventory,
 * custom data and progression, so later tests start from the state they expect.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

public class SelfTestTests
{
    // T1: pov-selftest.txt arms the self-test; the plug-in's own patches walk the start menu into the
    // world, NewTry runs the named step, whose lines go to the report file, and quits the game.
    private static string Run(string task)
    {
        Game.Start();
        // A random file name in the temp folder keeps one run's report apart from another's.
        var report = Path.Combine(Path.GetTempPath(), "pov-selftest-" + Path.GetRandomFileName() + ".txt");
        var config = Path.Combine(BepInEx.Paths.ConfigPath, "pov-selftest.txt");
        // The trigger holds the task and the report path, split by a space, e.g. "newtry:raventree
        // /tmp/pov-selftest-abc.txt".
        File.WriteAllText(config, task + " " + report);
        void Set(string field, object value) =>
            typeof(SelfTest).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
        // These reset values make SelfTest read the trigger again and begin from step 0, whatever
        // an earlier run left behind.
        Set("read", false); Set("step", 0); Set("inWorldSince", -1f); Set("at", 0f);
        // The clock is saved here and put back in finally, so this run's frames don't move the
        // time seen by later tests.
        double clock = ZNet.instance.GetTimeSeconds();
        try
        {
            Game.Capture(() => Host.Run(300, 1f));
            // Quitting is checked before the report is read, so a step that never finished fails
            // here with the task's name.
            Assert.True(Stub.Quitting, "the game did not quit after " + task);
            return File.ReadAllText(report);
        }
        finally
        {
            // Clearing Quitting stops the next run from passing the quit assertion without its own
            // step having quit.
            Stub.Quitting = false;
            ZNet.instance.SetNetTime(clock);
            Set("Phase", null);
            File.Delete(config);
            File.Delete(report);
        }
    }

    [Fact]
    public void ArmedSelfTestRunsTheNamedStep()
    {
        Assert.Contains("raventree:", Run("newtry:raventree"));
    }

    [Fact]
    public void AStepPutBackFromARepeatRunsByItsName()
    {
        var report = Run("newtry:t1192");
        // A step that fails to resolve by name would show UNKNOWN instead of its own lines.
        Assert.DoesNotContain("UNKNOWN", report);
        Assert.Contains("t1192 attribute icons:", report);
    }

    [Fact]
    public void AnUnknownStepIsReportedAsUnknown()
    {
        Assert.Contains("nosuchthing: UNKNOWN", Run("newtry:nosuchthing"));
    }

    // T2: veq-selftest.txt arms the equipment self-check; 12 s in the world it walks the equipment
    // cells, the sheet and the API and writes veq-report.txt.
    [Fact]
    public void ArmedEquipmentSelfCheckWritesItsReport()
    {
        Game.Start();
        var trigger = Path.Combine(BepInEx.Paths.ConfigPath, "veq-selftest.txt");
        var report = Path.Combine(BepInEx.Paths.ConfigPath, "veq-report.txt");
        var me = Player.m_localPlayer;
        // The list and dictionaries are copied so the restore below is unaffected by edits the
        // check makes to the live objects.
        var kept = me.GetInventory().m_inventory.ToList();
        var data = new Dictionary<string, string>(me.m_customData);
        var pr = Progress.Current;
        var by = new Dictionary<string, float>(pr.XpBy);
        int level = pr.Level; float xp = pr.Xp;
        double clock = ZNet.instance.GetTimeSeconds();
        File.WriteAllText(trigger, "");
        try
        {
            Game.Capture(() => Host.Run(400, 1f));
            Assert.Contains("== Check finished", File.ReadAllText(report));
        }
        finally
        {
            File.Delete(trigger);
            File.Delete(report);
            ZNet.instance.SetNetTime(clock);
            me.GetInventory().m_inventory.Clear(); me.GetInventory().m_inventory.AddRange(kept); me.GetInventory().Changed();
            me.m_customData.Clear();
            foreach (var kv in data) me.m_customData[kv.Key] = kv.Value;
            me.SetGodMode(false);
            pr.Craft.Load();
            // Stats are recomputed after level and xp are restored, so derived values match the
            // restored progression.
            pr.Level = level; pr.Xp = xp; pr.RecomputeStats();
            pr.XpBy.Clear();
            foreach (var kv in by) pr.XpBy[kv.Key] = kv.Value;
        }
    }

    // T2: the check runs in god mode and gives the player back as it found them, not invulnerable.
    [Fact]
    public void EquipmentSelfCheckSwitchesGodModeOffAgain()
    {
        Game.Start();
        var trigger = Path.Combine(BepInEx.Paths.ConfigPath, "veq-selftest.txt");
        var report = Path.Combine(BepInEx.Paths.ConfigPath, "veq-report.txt");
        var me = Player.m_localPlayer;
        var kept = me.GetInventory().m_inventory.ToList();
        var data = new Dictionary<string, string>(me.m_customData);
        var pr = Progress.Current;
        var by = new Dictionary<string, float>(pr.XpBy);
        int level = pr.Level; float xp = pr.Xp;
        double clock = ZNet.instance.GetTimeSeconds();
        // God mode is read from this private field, since the test needs the player's actual state
        // after the check.
        var god = typeof(Player).GetField("m_stand_godMode", BindingFlags.Instance | BindingFlags.NonPublic);
        // The check launches once a process; it is armed afresh, whichever T2 test ran first.
        void Arm() { foreach (var (f, v) in new (string, object)[] { ("started", false), ("inWorld", -1f), ("triggerAt", 0f) })
            typeof(Plugin).Assembly.GetType("PassiveTree.Gear.SelfCheck").GetField(f, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, v); }
        Arm();
        // God mode starts off, so a false reading afterwards shows the check switched it off
        // again.
        me.SetGodMode(false);
        File.WriteAllText(trigger, "");
        try
        {
            Game.Capture(() => Host.Run(400, 1f));
            Assert.Contains("== Check finished", File.ReadAllText(report));
            Assert.False((bool)god.GetValue(me), "the player is still in god mode after the check");
        }
        finally
        {
            File.Delete(trigger);
            File.Delete(report);
            // Re-arming afterwards lets whichever T2 test runs next launch the check too.
            Arm();
            ZNet.instance.SetNetTime(clock);
            me.GetInventory().m_inventory.Clear(); me.GetInventory().m_inventory.AddRange(kept); me.GetInventory().Changed();
            me.m_customData.Clear();
            foreach (var kv in data) me.m_customData[kv.Key] = kv.Value;
            me.SetGodMode(false);
            pr.Craft.Load();
            pr.Level = level; pr.Xp = xp; pr.RecomputeStats();
            pr.XpBy.Clear();
            foreach (var kv in by) pr.XpBy[kv.Key] = kv.Value;
        }
    }
}
