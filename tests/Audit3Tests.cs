using Xunit;

namespace PassiveTree.Tests;

/// <summary>Members whose fuller copy is built after the third audit of the merged repeats.</summary>
public class Audit3Tests
{
    // The tree's choice preview prices an alt attack's stamina as the game's cost patch does: the
    // alt attack's own cost is a second factor on top of the additive sum.
    [Fact]
    public void PreviewAltAttackStaminaTakesTheAltAttackCost()
    {
        Game.Start();
        var sword = new ItemDrop.ItemData();
        sword.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        var alt = sword.m_shared.m_secondaryAttack;
        alt.m_attackStamina = 20f;
        var stats = new StatSet();
        stats.AddAll(new[] { new Mod(Stat.CostPct, -0.5f) { Overs = new[] { Subject.AltAttack } } });
        Assert.Equal(10f, Preview.Stamina(sword, stats, alt), 3);
    }
}
