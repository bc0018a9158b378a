/*
 * Runs the plugin's console commands through Game.Type, which returns the text a command printed,
 * and checks that text. Game.Start runs first so the console is set up and its command table can
 * be read. Some tests change state, such as the difficulty preset or the failure counts, which
 * later tests in the same run will see.
 */
using System.IO;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>The eight console commands that stay after the console's set-up.</summary>
public class CommandTests
{
    [Fact]
    public void OnlyTheEightKeptCommandsStay()
    {
        // Game.Start must run before Terminal.commands is read, because the table is only filled
        // once the console is set up.
        Game.Start();
        // The kept name is passed as the failure message, so a missing command is named in the
        // failure.
        foreach (var kept in ReleaseCommands.Kept) Assert.True(Terminal.commands.ContainsKey(kept), kept);
        // Any command with the pt_ prefix that is not in ReleaseCommands.Kept fails this check.
        Assert.DoesNotContain(Terminal.commands.Keys, k => k.StartsWith("pt_") && !ReleaseCommands.Kept.Contains(k));
    }

    // C1
    [Fact]
    public void LocSeedWritesATemplate()
    {
        Assert.Contains("game language: english", Game.Type("pt_loc"));
        var said = Game.Type("pt_loc seed");
        // Takes the text after "template is here: " up to the next newline as the file path; the
        // test fails with an index error if that phrase is missing.
        var file = said.Split("template is here: ")[1].Split('\n')[0].Trim();
        Assert.True(File.Exists(file), said);
    }

    // C2: with nobody under the crosshair there is nothing to badge.
    [Fact]
    public void BadgeNeedsACreatureUnderTheCrosshair()
    {
        Assert.Contains("под прицелом никого", Game.Type("pt_badge next"));
    }

    // C3
    [Fact]
    public void DifficultySetsAndShowsThePreset()
    {
        Assert.Contains("preset: Hard", Game.Type("pt_difficulty 3"));
        Assert.Contains("now: Hard", Game.Type("pt_difficulty"));
        // The preset name is compared ignoring case.
        Assert.Contains("preset: Absolute", Game.Type("pt_difficulty 9"), System.StringComparison.OrdinalIgnoreCase);
        // Sets the preset back to 2 so later tests do not run under the Absolute preset left by
        // the line above.
        Game.Type("pt_difficulty 2");
    }

    // C4
    [Fact]
    public void TreasureMapsListsNone()
    {
        Assert.Contains("0 treasure maps", Game.Type("pt_tmap list"));
        Assert.Contains("no treasure chest within 10 m", Game.Type("pt_tmap discard near"));
    }

    // C5
    [Fact]
    public void DungeonsCountsWhatIsCleared()
    {
        var said = Game.Type("pt_dungeons");
        Assert.Contains("dungeons cleared 0 of 0", said);
        Assert.Contains("you are not in a dungeon now", said);
    }

    // C6
    [Fact]
    public void DiagReportsWhatThePluginKeeps()
    {
        Assert.Contains("mono ", Game.Type("pt_diag"));
    }

    // C7: what failed this session, and how often.
    [Fact]
    public void BrokeReportsWhatFailedAndHowOften()
    {
        Guard.Report("test: broke", new System.InvalidOperationException());
        Guard.Report("test: broke", new System.InvalidOperationException());
        // Two reports under the same label are counted together and shown as "x2".
        Assert.Contains("test: broke x2", Game.Type("pt_broke"));
    }

    // C8
    [Fact]
    public void HallsListsAndMarks()
    {
        Assert.Contains("entrances known", Game.Type("pt_halls"));
        Assert.Contains("new Halls entrance marks on your map", Game.Type("pt_halls mark"));
    }
}
