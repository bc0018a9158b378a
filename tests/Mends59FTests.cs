using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PassiveTree.Tests;

public class Mends59FTests
{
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
}
