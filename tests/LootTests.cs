/*
 * Tests single loot routines through the plug-in's own calls. Each test either builds a common
 * level-30 sceptre with Plain or a hand-made unique definition with GiftDef, calls one routine and
 * checks its result. Hidden writes socket kinds and sigils straight into the item's custom data,
 * so the socket reads can be checked against a known layout. The crafting-level test adds recipes
 * to the shared object database and takes them out again in finally, so later tests see the
 * database as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using Selnotix.Api;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>Loot mends: sockets, sigil links, envelopes, rune reasons, unique rolls, crafting levels.</summary>
public class LootTests
{
    const string Gear = "PT_SceptrePious";

    static ItemDrop.ItemData Plain()
    {
        Game.Start();
        // If Make returns null, the assertion below reports the reason it gave in why.
        var item = Selnotix.Api.Loot.Make(new ItemSpec { Item = Gear, Rarity = MakeRarity.Common, Level = 30 }, out var why);
        Assert.True(item != null, why);
        return item;
    }

    // Four normal sockets stored, the limit shows three: the phantom's sigil sits after the hidden one.
    static ItemDrop.ItemData Hidden(string kinds, string sigils)
    {
        var item = Plain();
        Assert.True(ItemSockets.CanHave(item));
        item.m_customData[ItemSockets.Key] = kinds;
        item.m_customData[ItemSockets.SigilKey] = sigils;
        // This ties the layouts below to NormalKinds returning exactly Max entries, even though
        // four 'r' kinds are stored.
        Assert.Equal(ItemSockets.Max, ItemSockets.NormalKinds(item).Length);
        return item;
    }

    [Fact]
    public void PhantomSocketReadsItsOwnSigilWhenTheLimitHidesANormalOne()
    {
        var item = Hidden("rrrrp", "a|b|c|hidden|ghost");
        // Sigils are matched by position. a, b and c fill the shown normal sockets, "hidden" is
        // skipped, and "ghost" at index four belongs to the phantom.
        Assert.Equal(new[] { "a", "b", "c", "ghost" }, ItemSockets.Contents(item));
    }

    [Fact]
    public void NewPhantomIsEmptyWhenTheLimitHidesAFilledNormalSocket()
    {
        var item = Hidden("rrrr", "a|b|c|hidden");
        // The new phantom must show null rather than take over the hidden socket's sigil.
        Assert.True(ItemSockets.AddPhantom(item));
        Assert.Equal(new[] { "a", "b", "c", null }, ItemSockets.Contents(item));
        // The hidden sigil must stay in storage, not be overwritten.
        Assert.StartsWith("a|b|c|hidden", item.m_customData[ItemSockets.SigilKey]);
    }

    [Fact]
    public void SigilLinkKeepsASteadyNumberAtItsBase()
    {
        Game.Start();
        // crimson-brood.helmet: Power {25, 15, 10}, Steady {2} - the healing penalty does not grow.
        var atBase = BossSigils.Scale("crimson-brood.helmet:2:100", null);
        // Only the last field changes, from 100 to 150. Index 0 at 150 does change Base, so the
        // first assertion is not trivially true.
        var raised = BossSigils.Scale("crimson-brood.helmet:2:150", null);
        Assert.NotNull(raised);
        Assert.Equal(atBase.Base, raised.Base);
        Assert.NotEqual(atBase.Base, BossSigils.Scale("crimson-brood.helmet:0:150", null).Base);
    }

    [Fact]
    public void EnvelopeWithLongExtensionTextStillDecodes()
    {
        Game.Start();
        var env = new GearEnvelope { ItemLevel = 12 };
        // A 200-character extension; decoding must still succeed and keep ItemLevel 12.
        env.Extensions[1] = new string('x', 200);
        var back = GearEnvelope.Decode(env.Encode());
        Assert.NotNull(back);
        Assert.Equal(12, back.ItemLevel);
    }

    [Fact]
    public void WeavingOnACommonItemIsNotCalledFull()
    {
        var item = Plain();
        Assert.Equal(ItemRarity.Common, Rarity.Of(item));
        Assert.False(RuneActions.CanTarget(RuneActions.Weaving, item));
        // The generic target reason is expected for a common item, not a message calling it full.
        Assert.Equal(L.Id("rune.why.target", "This rune cannot be used on that item"),
            RuneActions.WhyNot(RuneActions.Weaving, item));
    }

    static UniqueItems.Def GiftDef()
    {
        // Count 3 with Distinct over a pool of only two entries, so Roll can give just two rows.
        var line = new UniqueItems.Line { Affix = LootAffixes.MirrorGift.Id, Count = 3, Distinct = true, Ref = "" };
        line.Pool.Add(new UniqueItems.PoolEntry { Ref = "a", Min = 2f, Max = 5f });
        line.Pool.Add(new UniqueItems.PoolEntry { Ref = "b", Min = 2f, Max = 5f });
        var d = new UniqueItems.Def { Id = "test.gift" };
        d.Lines.Add(line);
        return d;
    }

    [Fact]
    public void DistinctLineOverASmallerPoolIsNotStale()
    {
        Game.Start();
        var d = GiftDef();
        var rows = UniqueItems.Roll(d);
        Assert.Equal(2, rows.Count);
        // Two rows instead of the line's three must not make the item stale.
        Assert.False(UniqueItems.Stale(d, rows));
    }

    [Fact]
    public void MirrorGiftRerollKeepsFourDecimals()
    {
        Game.Start();
        var d = GiftDef();
        var rows = new List<LootAffixes.Rolled>
        {
            new LootAffixes.Rolled { Id = LootAffixes.MirrorGift.Id, Ref = "a", Value = 3f },
            new LootAffixes.Rolled { Id = LootAffixes.MirrorGift.Id, Ref = "b", Value = 3f },
        };
        // Both values start as whole 3s, so a non-whole result shows a reroll happened.
        Assert.True(UniqueItems.RerollValues(d, rows, new System.Random(7)));
        Assert.Contains(rows, r => r.Value != Mathf.Round(r.Value));
        // Each value equals itself rounded to four decimals.
        Assert.All(rows, r => Assert.Equal(Mathf.Round(r.Value * 10000f) / 10000f, r.Value));
    }

    [Fact]
    public void PrefabFirstReachedAtTheDepthLimitIsNotCachedTooLow()
    {
        Game.Start();
        Assert.NotNull(ObjectDB.instance);
        string[] chain = { "PT_TestChain0", "PT_TestChain1", "PT_TestChain2", "PT_TestChain3", "PT_TestChain4", "PT_TestChain5" };
        var drops = chain.Select(n => new GameObject(n).AddComponent<ItemDrop>()).ToArray();
        var metal = new GameObject("Flametal").AddComponent<ItemDrop>();
        var added = new List<Recipe>();
        for (int i = 0; i < chain.Length; i++)
        {
            var r = ScriptableObject.CreateInstance<Recipe>();
            r.m_item = drops[i];
            // Each link needs the next; the last needs Flametal, so the chain is six deep.
            r.m_resources = new[] { new Piece.Requirement { m_resItem = i + 1 < chain.Length ? drops[i + 1] : metal, m_amount = 1 } };
            added.Add(r);
        }
        ObjectDB.instance.m_recipes.AddRange(added);
        try
        {
            int ash = BiomeLevels.Of(Heightmap.Biome.AshLands);
            // The top reaches the last link at depth 5, where its ingredients are not followed.
            CraftLevel.OfPrefab(chain[0]);
            // Asked directly, the last link must give the level its Flametal ingredient leads to,
            // not one stored when the top's walk stopped there.
            Assert.Equal(ash, CraftLevel.OfPrefab(chain[5]));
        }
        finally
        {
            // The added recipes come out of the shared database even when an assertion fails.
            foreach (var r in added) ObjectDB.instance.m_recipes.Remove(r);
        }
    }
}
