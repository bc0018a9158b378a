using System.Collections.Generic;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>The open classes' trees (classes.json.gz) hold their powers.</summary>
public class OpenClassTests
{
    // An open class chosen at the altar: its power node is taken into the stats, and the node behind it
    // names that power's node while it is not held.
    [Fact]
    public void OpenClassNodeGrantsItsPowerAndItsDependentNamesIt()
    {
        Game.Start();
        var me = Player.m_localPlayer;
        var saved = new Dictionary<string, string>(me.m_customData);
        string preview = Subclasses.Preview;
        try
        {
            TreePaths.Choose(TreePaths.Find("koldun"));
            me.m_customData["pt.halls.marks"] = "1";
            Assert.True(Subclasses.Activate(me, Subclasses.Find("asc-elementalist")));
            var d = ClassTrees.Of("asc-elementalist");
            var voices = d.Local("weaver-voices");
            var shift = d.Local("weaver-shift");
            Assert.Equal("Three Voices", ClassTrees.MissingFor(shift.Node, Progress.Current.Stats));
            Assert.Equal(ClassTrees.Can.NotConnected, ClassTrees.Check(me, d, shift));
            Assert.True(ClassTrees.Toggle(d, voices));
            Assert.True(Progress.Current.Stats.Has(Stat.ResonanceCharges));
            Assert.Null(ClassTrees.MissingFor(shift.Node, Progress.Current.Stats));
        }
        finally
        {
            me.m_customData = saved;
            Subclasses.Preview = preview;
            Progress.Current.RecomputeStats();
        }
    }
}
