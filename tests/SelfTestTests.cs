using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

public class SelfTestTests
{
    // T1: pov-selftest.txt arms the self-test; the plug-in's own patches walk the start menu into the
    // world and NewTry runs the named step, whose lines go to the report file.
    private static string Run(string task)
    {
        Game.Start();
        var report = Path.Combine(Path.GetTempPath(), "pov-selftest-" + Path.GetRandomFileName() + ".txt");
        var config = Path.Combine(BepInEx.Paths.ConfigPath, "pov-selftest.txt");
        File.WriteAllText(config, task + " " + report);
        void Set(string field, object value) =>
            typeof(SelfTest).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
        Set("read", false); Set("step", 0); Set("inWorldSince", -1f); Set("at", 0f);
        var menu = new GameObject("Menu").AddComponent<FejdStartup>();
        try
        {
            for (int i = 0; i < 90 && !File.Exists(report); i++) Game.Frame();
            for (int i = 0; i < 120 && !File.Exists(report); i++) Game.Capture(() => Stub.Frame(1f));
            Assert.True(File.Exists(report), "no report from " + task);
            return File.ReadAllText(report);
        }
        finally
        {
            Object.Destroy(menu.gameObject);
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
        Assert.DoesNotContain("UNKNOWN", report);
        Assert.Contains("t1192 attribute icons:", report);
    }

    [Fact]
    public void AnUnknownStepIsReportedAsUnknown()
    {
        Assert.Contains("nosuchthing: UNKNOWN", Run("newtry:nosuchthing"));
    }
}
