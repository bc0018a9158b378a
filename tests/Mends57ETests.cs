using System;
using System.Collections;
using System.Reflection;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>Mended faults of issue 57, group E, that a run shows.</summary>
public class Mends57ETests
{
    private const BindingFlags Any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    // src/SelfTest.Halls1112.cs: with no lobby reached, the halls1112 step still prints its summary and stops the error capture.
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
        var drive = typeof(SelfTestStepEndTests).GetMethod("Drive", Any);
        drive.Invoke(null, new object[] { (Func<Player, IEnumerator>)Then, 200f });
        Assert.Contains("the run's lobby is here", said);
        Assert.Matches(@"halls1112: \d+ problem\(s\); errors: ", said);
    }

    // src/SubjectGroups.cs (and its twin SubjectGroups.Old.cs): a chip subject and NearKeystone read their own families, not "target".
    [Fact]
    public void GemNodeAndPassiveAreaHaveTheirOwnLabels()
    {
        Assert.Equal("gem node", SubjectGroups.Name(SubjectGroups.Of((Subject)Gems.GemScope.First)));
        Assert.Equal("passive area", SubjectGroups.Name(SubjectGroups.Of(Subject.NearKeystone)));
    }
}
