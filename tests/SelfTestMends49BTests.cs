using Xunit;

namespace PassiveTree.Tests;

public class SelfTestMends49BTests
{
    // SelfTest.463.cs: the shipped catalogue lacks some of the enchantment rows the step lists; it
    // still prints its summary and errors instead of throwing.
    [Fact]
    public void T0EnchantsWithMissingRowsStillReports()
    {
        var report = SelfTestChecksTests.Run("newtry:t0enchants");
        Assert.Contains("t0enchants: ", report);
        Assert.Contains("errors: ", report);
    }

    // SelfTest.456.cs: without the added-slash and added-pierce entries, StaffAdds1204Step still
    // prints its summary and errors.
    [Fact]
    public void StaffAddsWithoutTheAddedEntriesStillReports()
    {
        Assert.Contains("staffadds1204: 1 FAIL(s); errors: ", SelfTestChecksTests.Run("newtry:staffadds1204"));
    }

    // SelfTest.448.cs: the spell casters step stopped inside its try gives the player back out of god mode.
    [Fact]
    public void StoppedSpellCastersStepSwitchesGodModeOffAgain()
    {
        Assert.False(SelfTestMendsTests.GodAfterStopped("SpellCasters1206Step", 2), "the player is still in god mode after the spell casters step");
    }

    // SelfTest.429.cs: the Retort fire phase ended inside its try switches god mode off, not on again.
    [Fact]
    public void StoppedRetortFirePhaseSwitchesGodModeOff()
    {
        Assert.False(SelfTestMendsTests.GodAfterStopped("SgRetort", 3), "the player is still in god mode after the Retort fire phase");
    }
}
