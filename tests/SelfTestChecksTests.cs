using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

public class SelfTestChecksTests
{
    // Arms the self-test with one named step, runs the frames and returns the report it wrote.
    internal static string Run(string task)
    {
        Game.Start();
        var report = Path.Combine(Path.GetTempPath(), "pov-selftest-" + Path.GetRandomFileName() + ".txt");
        var config = Path.Combine(BepInEx.Paths.ConfigPath, "pov-selftest.txt");
        File.WriteAllText(config, task + " " + report);
        void Set(string field, object value) =>
            typeof(SelfTest).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
        Set("read", false); Set("step", 0); Set("inWorldSince", -1f); Set("at", 0f);
        double clock = ZNet.instance.GetTimeSeconds();
        try
        {
            Game.Capture(() => Host.Run(300, 1f));
            Assert.True(Stub.Quitting, "the game did not quit after " + task);
            return File.ReadAllText(report);
        }
        finally
        {
            Stub.Quitting = false;
            ZNet.instance.SetNetTime(clock);
            Set("Phase", null);
            File.Delete(config);
            File.Delete(report);
        }
    }

    internal static bool GodMode() =>
        (bool)typeof(Player).GetField("m_stand_godMode", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Player.m_localPlayer);

    // ArenaExitStep leaves early when no lobby run is found: it must still report its summary and
    // the errors, and turn off the god mode it switched on.
    [Fact]
    public void ArenaExitLeavingEarlyStillReportsAndEndsGodMode()
    {
        Game.Start();
        Player.m_localPlayer.SetGodMode(false);
        var report = Run("newtry:arenaexit");
        Assert.Contains("the run's lobby is here", report);
        Assert.Contains("arenaexit: ", report);
        Assert.Contains("errors: ", report);
        Assert.False(GodMode(), "god mode stayed on after arenaexit");
    }
}
