using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>The craft tree of crafttree.json.gz (G29, G33): the catalogue's areas and the mastery options on its nodes.</summary>
public class CraftTreeTests
{
    static Player Me { get { Game.Start(); return Player.m_localPlayer; } }

    static ItemDrop Item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();

    // The start loads the tree without a warning, and the catalogue keeps its 167 areas with their tiers.
    [Fact]
    public void StartKeepsTheCataloguesAreas()
    {
        Assert.DoesNotContain("[CraftTree]", string.Join("\n", Game.StartLog.Split('\n').Where(l => l.StartsWith("[Warning"))));
        Assert.Equal(167, CraftProgressionCatalog.Areas.Count);
        Assert.Equal(9, CraftProgressionCatalog.Areas["wood.shipwright.7"].Tier);
    }

    // The builder's mastery option taken, with a build cost reduction held: a piece of 4 flint at half
    // price takes the pack's one flint and one from a chest two steps ahead.
    [Fact]
    public void NearbyChestsBuildingTakenPaysAPieceFromAChest()
    {
        Game.Start();
        var craft = Progress.Current.Craft;
        string node = CraftTree.Nodes.Values.Single(n => n.Options.Contains("Nearby Chests (building)")).Id;
        var at = new GameObject("piece_chest_wood");
        at.transform.position = Me.transform.position + Vector3.forward * 2f;
        at.AddComponent<ZNetView>();
        at.AddComponent<Piece>().SetCreator(7);
        var chest = at.AddComponent<Container>();
        chest.GetInventory().AddItem("Flint", 5);
        string flint = Item("Flint").m_itemData.m_shared.m_name;
        var inv = Me.GetInventory();
        var carried = inv.AddItem("Flint", 1);
        var piece = new GameObject("piece_flintwall").AddComponent<Piece>();
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = Item("Flint"), m_amount = 4 } };
        Me.m_buildPieces = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        Me.SetSelectedPiece(piece);
        var input = ZInput.instance;
        ZInput.Initialize();
        CraftProgress.DebugInfinite = true;
        bool held = false;
        try
        {
            Assert.True(craft.Take(node));
            Progress.Current.Stats.Add(Stat.BuildCostReductionPct, 0.5f);
            held = true;
            ZInput.instance.GetButtonDef("Attack").Press();
            Me.UpdatePlacement();
            Assert.Equal(0, inv.CountItems(flint));
            Assert.Equal(4, chest.GetInventory().CountItems(flint));
        }
        finally
        {
            if (held) Progress.Current.Stats.Add(Stat.BuildCostReductionPct, -0.5f);
            craft.Drop(node);
            CraftProgress.DebugInfinite = false;
            ZInput.instance = input;
            inv.RemoveItem(carried);
            Me.SetSelectedPiece(null);
            UnityEngine.Object.Destroy(Me.m_buildPieces.gameObject);
            Me.m_buildPieces = null;
            UnityEngine.Object.Destroy(piece.gameObject);
            UnityEngine.Object.Destroy(at);
            Game.Frame();
        }
    }
}
