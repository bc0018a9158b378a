using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using Xunit;
using Api = Selnotix.Api;

namespace PassiveTree.Tests;

/// <summary>Mends of issue 51, group G, run through the program's own code.</summary>
public class Mends51GTests
{
    // src/Selnotix/Api/Grant.cs (twin of Api.2.cs): a character that loads with no class and then picks one never raised ClassChanged.
    [Fact]
    public void ClassChangedFiresWhenAClasslessCharacterPicksOne()
    {
        Game.Start();
        var me = Player.m_localPlayer;
        var saved = new Dictionary<string, string>(me.m_customData);
        string preview = Subclasses.Preview;
        var heard = new List<string>();
        System.Action<string> on = k => heard.Add(k);
        Assert.Null(Subclasses.Active);
        Game.Frame();
        Api.Events.ClassChanged += on;
        try
        {
            TreePaths.Choose(TreePaths.Find("koldun"));
            Assert.True(Subclasses.Activate(me, Subclasses.Find("asc-elementalist")));
            Game.Frame();
            Assert.Equal(new[] { "asc-elementalist" }, heard);
        }
        finally
        {
            me.m_customData = saved;
            Subclasses.Preview = preview;
            Progress.Current.RecomputeStats();
            Game.Frame();
            Api.Events.ClassChanged -= on;
        }
    }

    // src/Selnotix/Api/Attributes.cs (twin of Elsewhere.cs): an affix removed and added again stayed switched off and kept its old numbers.
    [Fact]
    public void AffixAddedAgainAfterRemoveRollsWithItsNewNumbers()
    {
        Game.Start();
        Assert.True(Api.Attributes.AddAffix(new Api.CustomAffix { Id = "mends51g", Attribute = "MaxHealthFlat", Min = 5, Max = 5 }));
        try
        {
            Api.Attributes.RemoveAffix("mends51g");
            Assert.False(LootCatalog.Find("ext.mends51g").Generation);
            Assert.True(Api.Attributes.AddAffix(new Api.CustomAffix { Id = "mends51g", Attribute = "MaxHealthFlat", Min = 7, Max = 7 }));
            var def = LootCatalog.Find("ext.mends51g");
            Assert.True(def.Generation);
            Assert.Equal(7f, def.Tiers.Single().Min);
        }
        finally { Api.Attributes.RemoveAffix("mends51g"); }
    }
}
