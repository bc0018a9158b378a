using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Api = Selnotix.Api;

namespace PassiveTree.Tests;

/// <summary>The public API (src/Selnotix/Api) called as another plug-in calls it, after the start.</summary>
public class ApiTests
{
    private static ItemDrop.ItemData Sceptre() =>
        ObjectDB.instance.GetItemPrefab("PT_SceptrePious").GetComponent<ItemDrop>().m_itemData;

    // A1: the running version names its features, and a host change goes out as a notice on the next frame.
    [Fact]
    public void PovNamesFeaturesAndReportsAHostChange()
    {
        Game.Start();
        Assert.True(Api.Pov.Has("equipment") && Api.Pov.Has("affixes.catalog"));
        Assert.False(Api.Pov.Has("no-such-feature"));
        Assert.True(Api.Pov.AtLeast(1, 9));
        Assert.False(Api.Pov.AtLeast(2, 0));

        var notices = new List<string>();
        System.Action<string[]> seen = a => notices.AddRange(a);
        Api.Pov.Changed += seen;
        try
        {
            Api.Rows.Host("other.mod");
            Assert.Equal("other.mod", Api.Rows.HostedBy);
            Game.Frame();
            Assert.Contains("host", notices);
        }
        finally { Api.Rows.Host(null); Api.Pov.Changed -= seen; Game.Frame(); }
        Assert.Null(Api.Rows.HostedBy);
    }

    // A2: LootRolled fires with the items a roll made (the Harmony postfix on LootDrops.Materialize).
    [Fact]
    public void LootRolledFiresWithTheRolledItems()
    {
        Game.Start();
        IReadOnlyList<ItemDrop.ItemData> heard = null;
        System.Action<IReadOnlyList<ItemDrop.ItemData>> on = l => heard = l;
        Api.Events.LootRolled += on;
        try
        {
            var rolled = Api.Loot.Roll(new Api.LootRequest { Id = "api-test-a2", Standard = false }.Reward("coins", 25));
            Assert.Single(rolled);
            Assert.Equal(25, rolled[0].m_stack);
            Assert.NotNull(heard);
            Assert.Same(rolled[0], heard[0]);
        }
        finally { Api.Events.LootRolled -= on; }
    }

    // A3: the read-only state another plug-in builds on.
    [Fact]
    public void ReadStateAnswersForTheLoadedCharacter()
    {
        Game.Start();
        var p = Progress.Current;
        Assert.Equal(p.Level, Api.Progression.Level);
        Assert.Equal(p.XpToNext, Api.Progression.XpToNextLevel);
        Assert.True(Api.Progression.HasNode("root"));
        Assert.DoesNotContain("root", Api.Progression.Nodes);
        Assert.Contains("MaxHealthFlat", Api.Stats.Names);
        Assert.Contains("smith", Api.Crafting.Professions);
        Assert.Null(Api.Build.AscendancyClass);
        // the class trees come from the embedded classes file, with their access
        Assert.Equal("all", Api.Ascendancies.Get("asc-elementalist").Access);
        Assert.Equal("link", Api.Ascendancies.Get("asc-berserker").Access);
        Assert.False(Api.Halls.Inside);
        Assert.True(Api.Ballistas.Limit > 0);
        Assert.True(Api.Shield.Enabled);
    }

    // A4: a grant of tree XP raises the level and the free points; a profession grant raises crafting XP.
    [Fact]
    public void GrantGivesLevelsAndProfessionXp()
    {
        Game.Start();
        var p = Progress.Current;
        int level = p.Level, points = Api.Progression.FreePoints;
        double craft = Api.Crafting.TotalXp;
        KeepingProgress(() =>
        {
            Assert.True(Api.Grant.TreeXp(p.XpToNext + 1f, Api.XpKind.Travel));
            Assert.Equal(level + 1, Api.Progression.Level);
            Assert.True(Api.Progression.FreePoints > points);
            // the shipped craft tree has an area for the miner
            Assert.True(Api.Grant.ProfessionXp("miner", 10));
            Assert.True(Api.Crafting.TotalXp > craft);
            Assert.False(Api.Grant.ProfessionXp("no-such-trade", 10));
            Assert.False(Api.Grant.TreeXp(float.NaN));
        });
    }

    /// <summary>Runs a grant and puts the character's progress back as it was.</summary>
    private static void KeepingProgress(System.Action body)
    {
        var player = Player.m_localPlayer;
        var p = Progress.Current;
        var data = new Dictionary<string, string>(player.m_customData);
        var by = new Dictionary<string, float>(p.XpBy);
        int level = p.Level; float xp = p.Xp;
        try { body(); }
        finally
        {
            player.m_customData.Clear();
            foreach (var kv in data) player.m_customData[kv.Key] = kv.Value;
            p.Craft.Load();
            p.Level = level;
            // a change notice, so the API's events take the restored level as their start
            p.AddXp(0.001f);
            p.Xp = xp;
            p.XpBy.Clear();
            foreach (var kv in by) p.XpBy[kv.Key] = kv.Value;
            Game.Frame();
        }
    }

    // A5: a tree of another plug-in's own: registered, a node taken (its row counts in the stats), given back.
    [Fact]
    public void CustomTreeNodeIsTakenAndCounts()
    {
        Game.Start();
        var tree = new Api.CustomTree
        {
            Id = "apitest.tree", Title = "Test", Points = () => 1,
            Nodes =
            {
                new Api.CustomNode { Id = "s", Kind = Api.CustomNodeKind.Start, Links = { "a" } },
                new Api.CustomNode { Id = "a", Rows = { new Api.AttributeRow { Attribute = "MaxHealthFlat", Value = 7, Form = "flat" } } },
            },
        };
        var changes = new List<string>();
        System.Action<string, string, bool> on = (t, n, took) => changes.Add(t + ":" + n + ":" + took);
        Assert.True(Api.Trees.Register(tree));
        Api.Trees.NodeChanged += on;
        try
        {
            float before = Api.Stats.Get("MaxHealthFlat");
            Assert.Contains(Api.Trees.All, t => t.Id == "apitest.tree" && t.Custom && t.FreePoints == 1);
            Assert.True(Api.Trees.Take("apitest.tree", "a"));
            Assert.True(Api.Trees.IsTaken("apitest.tree", "a"));
            Assert.Equal(before + 7, Api.Stats.Get("MaxHealthFlat"));
            Assert.Equal(0, Api.Trees.Get("apitest.tree").FreePoints);
            Assert.True(Api.Trees.GiveBack("apitest.tree", "a"));
            Assert.Equal(new[] { "apitest.tree:a:True", "apitest.tree:a:False" }, changes);
            Assert.Equal(before, Api.Stats.Get("MaxHealthFlat"));
        }
        finally
        {
            Api.Trees.NodeChanged -= on;
            Api.Trees.Unregister("apitest.tree");
            Player.m_localPlayer.m_customData.Remove("pov.tree.apitest.tree");
        }
    }

    // A6: attribute rows say their sentence; the gem catalogue and weapon families answer.
    [Fact]
    public void AttributesGemsAndWeaponTypesAnswer()
    {
        Game.Start();
        Assert.Equal("+10 maximum health", Api.Attributes.Describe(new Api.AttributeRow { Attribute = "MaxHealthFlat", Value = 10, Form = "flat" }));
        Assert.Equal("", Api.Attributes.Describe(new Api.AttributeRow { Attribute = "NoSuchStat", Value = 10 }));
        Assert.Equal(Api.GemRole.Effect, Api.Gems.Find("curse-elements").Role);
        Assert.Null(Api.Gems.Find("no-such-gem"));
        Assert.Equal("Scepters", Api.WeaponTypes.Of(Sceptre()));
    }

    // A7: an item with a pinned catalogue affix: the item reads, the tooltip shows and the catalogue describes it.
    [Fact]
    public void ItemsTooltipAndCatalogueDescribeAnAffix()
    {
        Game.Start();
        var item = Api.Loot.Make(new Api.ItemSpec
        {
            Item = "PT_SceptrePious", Level = 10, Rarity = Api.MakeRarity.Magic, Fill = false, Id = "api-test-a7",
            Affixes = { new Api.AffixPick("weapon.local-damage", "T2") },
        }, out var why);
        Assert.True(item != null, why);
        Assert.Equal(Api.Rarity.Magic, Api.Items.RarityOf(item));
        var affix = Assert.Single(Api.Items.Affixes(item));
        Assert.Equal("weapon.local-damage", affix.Id);
        Assert.Equal(Api.AffixPlace.Prefix, affix.Place);
        Assert.InRange(affix.Value, affix.Min, affix.Max);

        Assert.Equal("Sceptre", Api.Tooltip.Describe(item, out var rows));
        Assert.Contains(rows, r => r.Name == affix.Text);

        var def = Api.AffixCatalog.Get("weapon.local-damage");
        Assert.Equal("#% increased Damage", def.Template);
        Assert.True(Api.AffixCatalog.CanRollOn(def.Id, item));
        Assert.False(Api.AffixCatalog.CanRollOn("armour.local-armour", item));
    }

    // A8: a rare made from the shipped catalogue rolls its affixes from it, only those that fit a weapon.
    [Fact]
    public void LootMakesARareWithCatalogueAffixes()
    {
        Game.Start();
        var item = Api.Loot.Make(new Api.ItemSpec { Item = "PT_SceptrePious", Level = 30, Rarity = Api.MakeRarity.Rare, Id = "api-test-a8" }, out var why);
        Assert.True(item != null, why);
        Assert.Equal(Api.Rarity.Rare, Api.Items.RarityOf(item));
        var ids = Api.Items.Affixes(item).Select(a => a.Id).ToList();
        Assert.True(ids.Count >= 3, string.Join(",", ids));
        var catalogue = Api.AffixCatalog.All.Select(a => a.Id).ToList();
        Assert.All(ids, id => Assert.Contains(id, catalogue));
        Assert.DoesNotContain("armour.local-armour", ids);
    }

    // A9: a zone of another plug-in's content puts its rows where the player stands; the difficulty preset reads back.
    [Fact]
    public void ContentZoneAndDifficultyAnswer()
    {
        Game.Start();
        var here = Player.m_localPlayer.transform.position;
        Assert.True(Api.Content.AddZone(new Api.ContentZone
        {
            Id = "apitest.zone.1", Center = here, Radius = 10f, Rows = { Api.ContentRow.Stars(2) },
        }));
        try
        {
            Assert.Contains("apitest.zone.1", Api.Content.ZonesAt(here));
            Assert.Equal(2f, Api.Content.Number(here, "stars"));
            Assert.DoesNotContain("apitest.zone.1", Api.Content.ZonesAt(here + new Vector3(100f, 0f, 0f)));
        }
        finally { Api.Content.RemoveZone("apitest.zone.1"); }

        Assert.Contains(Api.Creatures.Modifiers, m => m.Id == "swift" && m.Title.Length > 0);
        Game.Type("pt_difficulty 3");
        try { Assert.Equal(3, Api.Difficulty.Preset); Assert.Equal("Hard", Api.Difficulty.PresetTitle); }
        finally { Game.Type("pt_difficulty 2"); }
    }

    // A10: the equipment cells, storage cells, the purse, trinket seats and extra rows.
    [Fact]
    public void EquipmentCellsAndPurseAnswer()
    {
        Game.Start();
        var player = Player.m_localPlayer;
        Assert.True(Api.Equipment.On);
        Assert.Equal(Api.CellKind.Belt, Api.Equipment.Cell("belt").Kind);
        Assert.Contains("tool.0", Api.Storage.Cells);
        Assert.True(Api.Equipment.IsOpen(player, "helmet"));
        Assert.Null(Api.Equipment.ItemIn(player, "helmet"));
        Assert.True(Api.Purse.Open(player));
        Assert.Equal(0, Api.Purse.Coins(player));
        Assert.Equal(1, Api.Trinkets.Seats);
        Assert.Equal(0, Api.Rows.Extra);
    }

    // A11: the quick-stack lock another plug-in claims, the key prompts, chest crafting and translated text.
    [Fact]
    public void QuickStackLocksAndConveniencesAnswer()
    {
        Game.Start();
        var player = Player.m_localPlayer;
        Assert.Equal("L", Api.QuickStack.StackKey);
        Assert.Equal("K", Api.QuickStack.SortKey);
        Api.QuickStack.Lock("other.mod", (pl, at) => at.x == 2);
        try
        {
            Assert.True(Api.QuickStack.IsLocked(player, new Vector2i(2, 0)));
            Assert.False(Api.QuickStack.IsLocked(player, new Vector2i(3, 0)));
        }
        finally { Api.QuickStack.Unlock("other.mod"); }
        Assert.False(Api.QuickStack.IsLocked(player, new Vector2i(2, 0)));
        Assert.False(Api.Conveniences.CraftFromChests);
        Assert.Equal("Level", Api.Texts.Get("api.hud.level", "Level"));
    }

    // Events (A2): a grant that crosses several levels is heard once, with the final level, on the next frame.
    [Fact]
    public void LevelUpIsRaisedOnceWithTheFinalLevel()
    {
        Game.Start();
        Game.Frame();
        var ups = new List<int>();
        int stats = 0;
        System.Action<int> up = l => ups.Add(l);
        System.Action changed = () => stats++;
        Api.Events.LevelUp += up;
        Api.Events.StatsChanged += changed;
        try
        {
            KeepingProgress(() =>
            {
                var p = Progress.Current;
                int from = p.Level;
                Api.Grant.TreeXp(p.XpToNext + Plugin.XpForLevel(from + 1) + Plugin.XpForLevel(from + 2) + 1f, Api.XpKind.Travel);
                Assert.Equal(from + 3, p.Level);
                Assert.Empty(ups);
                Game.Frame();
                Assert.Equal(new[] { from + 3 }, ups);
                Assert.Equal(1, stats);
            });
        }
        finally { Api.Events.LevelUp -= up; Api.Events.StatsChanged -= changed; }
    }

    // Loot.Make (A8): what cannot be made is refused with its reason and no item.
    [Fact]
    public void MakeRefusesWhatCannotBeMade()
    {
        Game.Start();
        string Why(Api.ItemSpec spec) { Assert.Null(Api.Loot.Make(spec, out var why)); return why; }
        Assert.Contains("cannot roll on", Why(new Api.ItemSpec { Item = "PT_SceptrePious", Affixes = { new Api.AffixPick("armour.local-armour") } }));
        Assert.Contains("has no tier T9", Why(new Api.ItemSpec { Item = "PT_SceptrePious", Affixes = { new Api.AffixPick("weapon.local-damage", "T9") } }));
        Assert.Contains("is not a unique item", Why(new Api.ItemSpec { Item = "PT_SceptrePious", Rarity = Api.MakeRarity.Unique }));
        Assert.Contains("a common item has no affixes", Why(new Api.ItemSpec { Item = "PT_SceptrePious", Rarity = Api.MakeRarity.Common, Affixes = { new Api.AffixPick("weapon.local-damage") } }));
        Assert.Contains("one of them", Why(new Api.ItemSpec { Item = "PT_SceptrePious", Type = "gear" }));
    }

    // Trees (A5): a bad tree is refused; a node that holds others up cannot be given back.
    [Fact]
    public void CustomTreeRulesHold()
    {
        Game.Start();
        Api.CustomNode Start() => new Api.CustomNode { Id = "s", Kind = Api.CustomNodeKind.Start, Links = { "a" } };
        Assert.False(Api.Trees.Register(new Api.CustomTree { Id = Api.Trees.Main, Points = () => 1, Nodes = { Start(), new Api.CustomNode { Id = "a" } } }));
        Assert.False(Api.Trees.Register(new Api.CustomTree { Id = "apitest.nostart", Points = () => 1, Nodes = { new Api.CustomNode { Id = "a" } } }));
        Assert.False(Api.Trees.Register(new Api.CustomTree { Id = "apitest.badlink", Points = () => 1, Nodes = { Start() } }));

        var tree = new Api.CustomTree
        {
            Id = "apitest.chain", Points = () => 2,
            Nodes = { Start(), new Api.CustomNode { Id = "a", Links = { "b" } }, new Api.CustomNode { Id = "b" }, new Api.CustomNode { Id = "c" } },
        };
        Assert.True(Api.Trees.Register(tree));
        try
        {
            Assert.False(Api.Trees.CanTake("apitest.chain", "b"));     // not next to a held node
            Assert.True(Api.Trees.Take("apitest.chain", "a"));
            Assert.True(Api.Trees.Take("apitest.chain", "b"));
            Assert.False(Api.Trees.CanTake("apitest.chain", "c"));     // no link, and no point left
            Assert.False(Api.Trees.GiveBack("apitest.chain", "a"));    // b would hang on nothing
            Assert.True(Api.Trees.GiveBack("apitest.chain", "b"));
            Assert.True(Api.Trees.GiveBack("apitest.chain", "a"));
        }
        finally
        {
            Api.Trees.Unregister("apitest.chain");
            Player.m_localPlayer.m_customData.Remove("pov.tree.apitest.chain");
        }
        Assert.Null(Api.Trees.Get("apitest.chain"));
    }

    // Storage (A10): a provider is refused while a character is already in the world.
    [Fact]
    public void StorageProviderIsRefusedOnceACharacterIsIn()
    {
        Game.Start();
        var said = Api.Storage.Register(new Provider());
        Assert.Contains("register before it loads", said);
        Assert.Null(Api.Storage.ProviderId);
    }

    private sealed class Provider : Api.IStorageProvider
    {
        public string Id => "other.mod";
        public int Contract => Api.Storage.Contract;
        public ItemDrop.ItemData ItemIn(Player player, string cell) => null;
        public bool Put(Player player, string cell, ItemDrop.ItemData item) => false;
        public bool TakeOut(Player player, string cell) => false;
    }
}
