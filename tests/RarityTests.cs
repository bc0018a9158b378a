using System.Collections.Generic;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>Creature names, the choice preview's alternate attack and the saved XP history.</summary>
public class RarityTests
{
    // A creature with one modifier shows it before its name.
    [Fact]
    public void ASingleModifierShowsBeforeTheName()
    {
        Game.Start();
        var swift = RarityMods.Names(RarityMods.Mod.Swift);
        Assert.Equal(swift + " Troll", RarityMods.Rename("Troll", RarityMods.Mod.Swift));
    }

    // An alternate attack is previewed as an attack, so a crit chance scoped to attacks counts for it.
    [Fact]
    public void PreviewAltAttackCritTakesAttackScopedChance()
    {
        Game.Start();
        var sword = new ItemDrop.ItemData();
        sword.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        var alt = sword.m_shared.m_secondaryAttack;
        Preview.Crit(sword, new StatSet(), out float plain, out _, alt);
        var stats = new StatSet();
        stats.AddAll(new[] { new Mod(Stat.CritChance, 0.2f) { Overs = new[] { Subject.Attack } } });
        Preview.Crit(sword, stats, out float scoped, out _, alt);
        Assert.True(scoped > plain, $"alt crit chance {scoped} with an attack-scoped bonus, {plain} without");
    }

    // A wiped XP history is written as gone, so a reload does not bring the old sources back.
    [Fact]
    public void AWipedXpHistoryIsNotKeptInTheSave()
    {
        Game.Start();
        var player = Player.m_localPlayer;
        var p = Progress.Current;
        var data = new Dictionary<string, string>(player.m_customData);
        var by = new Dictionary<string, float>(p.XpBy);
        try
        {
            p.XpBy["rarity-test"] = 50f;
            p.WriteTo();
            Assert.Contains("rarity-test", player.m_customData["pt.xp.by"]);
            p.XpBy.Clear();
            p.WriteTo();
            Assert.False(player.m_customData.TryGetValue("pt.xp.by", out var kept) && kept.Contains("rarity-test"),
                "the wiped history is still saved: " + kept);
        }
        finally
        {
            player.m_customData.Clear();
            foreach (var kv in data) player.m_customData[kv.Key] = kv.Value;
            p.XpBy.Clear();
            foreach (var kv in by) p.XpBy[kv.Key] = kv.Value;
            Game.Frame();
        }
    }
}
