using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using Selnotix.Api;
using ApiItems = Selnotix.Api.Items;
using ApiRarity = Selnotix.Api.Rarity;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>The loot catalog's enchanting and its unique, through the plug-in's own paths.</summary>
public class LootDataTests
{
    static Player Me { get { Game.Start(); return Player.m_localPlayer; } }

    // The one gear base the stand-in world's items give the plug-in, and the catalog's affixes used here.
    const string Gear = "PT_SceptrePious", Dust = "PT_AzuriteDust";
    const string Damage = "weapon.local-damage", Speed = "weapon.local-attack-speed";

    static ItemDrop.ItemData Plain()
    {
        Game.Start();
        var item = Selnotix.Api.Loot.Make(new ItemSpec { Item = Gear, Rarity = MakeRarity.Common, Level = 30 }, out var why);
        Assert.True(item != null, why);
        return item;
    }

    static int DustInBag() => Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == Dust).Sum(i => i.m_stack);

    // The player's learned enchantments and bag are put back after each test.
    static void WithDust(int dust, Action run)
    {
        var inv = Me.GetInventory();
        var data = new Dictionary<string, string>(Me.m_customData);
        if (dust > 0) Assert.NotNull(inv.AddItem(Dust, dust));
        try { run(); }
        finally
        {
            foreach (var d in inv.GetAllItems().Where(i => i.m_dropPrefab?.name == Dust).ToList()) inv.RemoveItem(d);
            Me.m_customData = data;
        }
    }

    // W9, G26: the Enchant tab's action puts a catalog affix on at the tier the player has learned,
    // paying the tier's azurite dust; the item becomes magic and shows the affix.
    [Fact]
    public void EnchantPutsACatalogAffixOnForItsAzuriteDust()
    {
        var item = Plain();
        var row = Enchants.RowOf(Damage);
        Assert.NotNull(row);
        Enchants.CostOf(0, out int dust, out int divine);
        Assert.True(dust > 0);
        Assert.Equal(0, divine);
        WithDust(dust + 3, () =>
        {
            Assert.True(Enchants.LearnTheme(Me, row.Theme, 1));
            Assert.True(Enchants.Apply(Me, item, row, 0, new System.Random(1), out var why), why);
            Assert.Equal(3, DustInBag());
            Assert.Equal((Damage, "T1"), Enchants.Of(item));
            Assert.Equal(ApiRarity.Magic, ApiItems.RarityOf(item));
            var shown = Assert.Single(ApiItems.Affixes(item));
            Assert.Equal(Damage, shown.Id);
            Assert.Equal("T1", shown.Tier);
            Assert.InRange(shown.Value, shown.Min, shown.Max);
        });
    }

    // G20, G22: a unique drawn from the catalog's unique pool is the catalog's jewel, born unique and
    // unidentified; identified, it shows its own fixed affix.
    [Fact]
    public void UniqueFromTheCatalogComesWithItsFixedAffix()
    {
        Game.Start();
        var unique = Selnotix.Api.Loot.Make(new ItemSpec { Type = "unique", Level = 30 }, out var why);
        Assert.True(unique != null, why);
        Assert.Equal("PT_Jewel_BarrowVolley", unique.m_dropPrefab.name);
        Assert.Equal(ApiRarity.Unique, ApiItems.RarityOf(unique));
        Assert.False(ApiItems.IsIdentified(unique));
        Assert.True(RuneActions.Apply(RuneActions.Insight, unique, out why, out _), why);
        var row = Assert.Single(ApiItems.Affixes(unique));
        Assert.Equal("jewel.skeleton-archers", row.Id);
        Assert.Equal(AffixPlace.Unique, row.Place);
    }

    // W9, G26: refusals spend nothing and leave the item as it was: a tier not learned, a unique,
    // one dust too few.
    [Fact]
    public void EnchantRefusalsSpendNothing()
    {
        var item = Plain();
        var row = Enchants.RowOf(Damage);
        Enchants.CostOf(0, out int dust, out _);
        var unique = Selnotix.Api.Loot.Make(new ItemSpec { Item = "PT_Jewel_BarrowVolley", Level = 30 });
        Assert.NotNull(unique);
        WithDust(dust - 1, () =>
        {
            Assert.False(Enchants.Apply(Me, item, row, 0, new System.Random(1), out var why));
            Assert.Contains("not unlocked", why);
            Enchants.LearnTheme(Me, row.Theme, 1);
            Assert.False(Enchants.Apply(Me, unique, row, 0, new System.Random(1), out why));
            Assert.Contains("Unique items", why);
            Assert.False(Enchants.Apply(Me, item, row, 0, new System.Random(1), out why));
            Assert.Contains("azurite dust", why);
            Assert.Equal(dust - 1, DustInBag());
            Assert.Null(Enchants.Of(item));
            Assert.Empty(ApiItems.Affixes(item));
            Assert.Equal(ApiRarity.Common, ApiItems.RarityOf(item));
        });
    }

    // W9, G26: one enchantment per item; removing it pays the remove cost and takes the affix off.
    [Fact]
    public void EnchantIsOnePerItemAndRemovingPaysDust()
    {
        var item = Plain();
        var damage = Enchants.RowOf(Damage);
        var speed = Enchants.RowOf(Speed);
        Enchants.CostOf(0, out int dust, out _);
        WithDust(dust + Enchants.RemoveCost, () =>
        {
            Enchants.LearnTheme(Me, damage.Theme, 5);
            Enchants.LearnTheme(Me, speed.Theme, 5);
            Assert.True(Enchants.Apply(Me, item, damage, 0, new System.Random(1), out var why), why);
            Assert.False(Enchants.Apply(Me, item, speed, Enchants.Zero - 1, new System.Random(1), out why));
            Assert.Contains("already has an enchantment", why);
            Assert.Equal(Enchants.RemoveCost, DustInBag());
            Assert.True(Enchants.Remove(Me, item, out why), why);
            Assert.Equal(0, DustInBag());
            Assert.Null(Enchants.Of(item));
            Assert.DoesNotContain(ApiItems.Affixes(item), a => a.Id == Damage);
            Assert.False(Enchants.Remove(Me, item, out why));
        });
    }

    // G20, G22: a unique's rows are its own: another rarity or picked affixes are refused.
    [Fact]
    public void UniqueRefusesAnotherRarityOrPickedAffixes()
    {
        Game.Start();
        const string jewel = "PT_Jewel_BarrowVolley";
        Assert.Null(Selnotix.Api.Loot.Make(new ItemSpec { Item = jewel, Rarity = MakeRarity.Rare, Level = 30 }, out var why));
        Assert.Contains("is a unique", why);
        Assert.Null(Selnotix.Api.Loot.Make(new ItemSpec { Item = jewel, Level = 30,
            Affixes = { new AffixPick { Id = Damage } } }, out why));
        Assert.Contains("rows are its own", why);
        Assert.NotNull(Selnotix.Api.Loot.Make(new ItemSpec { Item = jewel, Rarity = MakeRarity.Unique, Level = 30 }, out why));
    }
}
