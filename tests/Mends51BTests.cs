using System.Text.RegularExpressions;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>Mends of issue 51, group B, as the started plug-in shows them.</summary>
public class Mends51BTests
{
    // src/StatText.cs: the fallback name replaced "Crit" inside the "Critical" it had just written
    // ("critical strikeical strike chance").
    [Fact]
    public void AFallbackCritNameReadsCriticalStrikeOnce()
    {
        Game.Start();
        Assert.Equal("+10% ailment damage by critical strike chance", StatText.Describe(Stat.AilmentDamageByCritChance, 0.1f));
    }

    // src/StatText.5.cs: Hands of Stone gave its swing speed share as a bare fraction ("0.35")
    // where every other share reads as a percentage.
    [Fact]
    public void HandsOfStoneGiveTheirSwingSpeedAsAPercentage()
    {
        Game.Start();
        string line = Regex.Replace(StatText.Describe(Stat.UnarmedMightSkill, 1f), "<[^>]*>", "");
        Assert.Equal("Unarmed attacks answer to Strength instead of Dexterity, and swing at 35% of their speed", line);
    }
}
