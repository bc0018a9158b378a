using System.Linq;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>The tree that ships in the build (src/Resources/tree.json.gz, adopted at Bind).</summary>
public class TreeTests
{
    // S1 data: the shipped tree is the written one; a notable and a keystone of src/CleanTree*.cs stand
    // in the built tree with their stats.
    [Fact]
    public void ShippedTreeHoldsTheWrittenNotableAndKeystone()
    {
        Game.Start();
        Assert.True(TreeRemote.Active);
        var spear = Tree.Nodes["own10376"];
        Assert.Equal((NodeSize.Notable, "Storm Spear"), (spear.Size, spear.Name));
        var pen = Assert.Single(spear.Mods);
        Assert.Equal((Stat.PenetrationPct, 0.12f, Form.Flat, Subject.Lightning), (pen.Key, pen.Value, pen.Form, pen.Over));
        var feather = Tree.Nodes["own11151"];
        Assert.Equal((NodeSize.Keystone, "Featherlight"), (feather.Size, feather.Name));
        Assert.Equal(new[] { (Stat.CarryWeightFlat, -100f), (Stat.JumpPct, 0.15f), (Stat.FallDamagePct, -0.25f) },
            feather.Mods.Select(m => (m.Key, m.Value)));
    }
}
