using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>StatText's tables (src/StatText.Tables.cs) as the started plug-in reads them.</summary>
public class StatTextTests
{
    // A node's or item's row takes the stat's wording from the tables, not the fallback line
    // ("+12% woodcutting speed").
    [Fact]
    public void AStatRowReadsTheTableWording()
    {
        Game.Start();
        string line = StatText.DescribeMod(new Mod(Stat.WoodcuttingSpeedPct, 0.12f));
        // The wiki links its terms inside the line; the words stand as the table says.
        Assert.Equal("+12% axe swing speed for 2 s after hitting a tree", Regex.Replace(line, "<[^>]*>", ""));
    }

    // Damage taken is held at the table's cap.
    [Fact]
    public void DamageTakenIsHeldAtItsCap()
    {
        Game.Start();
        Assert.Equal(-0.6f, StatText.Clamp(Stat.DamageTakenPct, -0.9f));
    }

    // Attribute points grant what AttrGrants says once the character's stats are derived.
    [Fact]
    public void AttributePointsGrantTheirRows()
    {
        Game.Start();
        var p = Progress.Current;
        var grants = StatText.AttrGrants.Where(g => g.attr == Stat.AttrMight).ToArray();
        Assert.NotEmpty(grants);
        var before = grants.Select(g => p.Stats.Get(g.damage)).ToArray();
        var point = new Mod(Stat.AttrMight, 10f);
        Progress.DevAffixes.Add(point);
        try
        {
            Progress.DevAffixesChanged();
            for (int i = 0; i < grants.Length; i++)
                Assert.Equal(before[i] + 10f * grants[i].coef, p.Stats.Get(grants[i].damage), 4);
        }
        finally { Progress.DevAffixes.Remove(point); Progress.DevAffixesChanged(); }
    }
}
