using HarmonyLib;
using PassiveTree;
using Xunit;

namespace PassiveTree.Tests;

public class ReleaseCommandsTests
{
    // The console's set-up runs the plug-in's postfix: pt_ commands that are not kept are gone,
    // the eight kept ones and the game's own stay.
    [Fact]
    public void InitTerminalKeepsOnlyTheEightCommands()
    {
        new Harmony("test.release").CreateClassProcessor(AccessTools.Inner(typeof(ReleaseCommands), "Strip")).Patch();
        new Terminal.ConsoleCommand("pt_grant", "removed", _ => { });
        new Terminal.ConsoleCommand("pt_diag", "kept", _ => { });
        new Terminal.ConsoleCommand("spawn", "the game's own", _ => { });

        Terminal.InitTerminal();

        Assert.False(Terminal.commands.ContainsKey("pt_grant"));
        Assert.True(Terminal.commands.ContainsKey("pt_diag"));
        Assert.True(Terminal.commands.ContainsKey("spawn"));
    }
}
