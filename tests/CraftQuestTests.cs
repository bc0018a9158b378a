using System.Collections.Generic;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>The craft quests' journal (src/CraftQuestJournal.cs): the completed counts that open a profession's slots.</summary>
public class CraftQuestTests
{
    // An old save whose smith stands at two openings with one quest done is raised to the two
    // quests those openings cost, so the journal opens two slots and not three.
    [Fact]
    public void OpeningBaselineRaisesTheCountOnlyUpToTheLevel()
    {
        Game.Start();
        var journal = new CraftQuestJournal();
        journal.SetCompleted("smith", 1);
        journal.RestoreOpeningBaseline(new Dictionary<string, int> { ["smith"] = 2 });
        Assert.Equal(2, journal.CompletedOf("smith"));
        Assert.Equal(2, CraftProgressionModel.Openings(journal.CompletedOf("smith")));
    }
}
