using System;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>Building and crafting from the chests in reach (G30, G33), with a chest of the game's placed beside the player.</summary>
public class ChestTests
{
    static Player Me { get { Game.Start(); return Player.m_localPlayer; } }

    static ItemDrop Item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();

    // The plug-in makes its own item of the game's flint, so the name is read from the item.
    static string Flint => Item("Flint").m_itemData.m_shared.m_name;

    // A chest the player built, two steps ahead, holding some flint.
    static Container Chest(int flint)
    {
        var at = new GameObject("piece_chest_wood");
        at.transform.position = Me.transform.position + Vector3.forward * 2f;
        at.AddComponent<ZNetView>();
        at.AddComponent<Piece>().SetCreator(7);
        var chest = at.AddComponent<Container>();
        chest.GetInventory().AddItem("Flint", flint);
        return chest;
    }

    static void WithStats(Action run, params (Stat stat, float value)[] stats)
    {
        foreach (var s in stats) Progress.Current.Stats.Add(s.stat, s.value);
        try { run(); } finally { foreach (var s in stats) Progress.Current.Stats.Add(s.stat, -s.value); }
    }

    // A piece costing 4 flint, at half price with chest building: the pack's one flint and one from the chest pay it.
    [Fact]
    public void BuildCountedOnChestStockTakesTheShortfallFromTheChest()
    {
        var chest = Chest(5);
        var inv = Me.GetInventory();
        var carried = inv.AddItem("Flint", 1);
        var piece = new GameObject("piece_flintwall").AddComponent<Piece>();
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = Item("Flint"), m_amount = 4 } };
        Me.m_buildPieces = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        Me.SetSelectedPiece(piece);
        var input = ZInput.instance;
        ZInput.Initialize();
        try
        {
            WithStats(() =>
            {
                ZInput.instance.GetButtonDef("Attack").Press();
                Me.UpdatePlacement();
            }, (Stat.ChestsBuilding, 1f), (Stat.BuildCostReductionPct, 0.5f));
            Assert.Equal(0, inv.CountItems(Flint));
            Assert.Equal(4, chest.GetInventory().CountItems(Flint));
        }
        finally
        {
            ZInput.instance = input;
            inv.RemoveItem(carried);
            Me.SetSelectedPiece(null);
            UnityEngine.Object.Destroy(Me.m_buildPieces.gameObject);
            Me.m_buildPieces = null;
            UnityEngine.Object.Destroy(piece.gameObject);
            UnityEngine.Object.Destroy(chest.gameObject);
            Game.Frame();
        }
    }

    // Two flint make a stone at the workbench; the flint is only in the chest.
    [Fact]
    public void CraftWithTheIngredientOnlyInTheChestNeedsTheStat()
    {
        var chest = Chest(4);
        var station = new GameObject("piece_workbench").AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench";
        station.transform.position = Me.transform.position + Vector3.right * 2f;
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.m_item = Item("Stone");
        recipe.m_craftingStation = station;
        recipe.m_resources = new[] { new Piece.Requirement { m_resItem = Item("Flint"), m_amount = 2 } };
        var inv = Me.GetInventory();
        string stone = recipe.m_item.m_itemData.m_shared.m_name;
        int stones = inv.CountItems(stone);
        var ownGui = InventoryGui.instance == null ? new GameObject("InventoryGui").AddComponent<InventoryGui>() : null;
        var gui = InventoryGui.instance;
        Me.SetCraftingStation(station);
        gui.m_craftRecipe = recipe;     // picked in the crafting list: a new item, no upgrade
        gui.m_craftUpgradeItem = null;
        try
        {
            WithStats(() =>
            {
                Assert.True(Me.HaveRequirements(recipe, false, 1, 1));
                gui.DoCrafting(Me);
            }, (Stat.CraftFromChests, 1f));
            Assert.Equal(2, chest.GetInventory().CountItems(Flint));
            Assert.Equal(0, inv.CountItems(Flint));
            Assert.Equal(stones + 1, inv.CountItems(stone));
            // With the stat off the two flint left in the chest do not count.
            Assert.False(Me.HaveRequirements(recipe, false, 1, 1));
            gui.DoCrafting(Me);
            Assert.Equal(2, chest.GetInventory().CountItems(Flint));
        }
        finally
        {
            inv.RemoveItem(stone, inv.CountItems(stone) - stones);
            gui.m_craftRecipe = null;
            Me.SetCraftingStation(null);
            if (ownGui != null) UnityEngine.Object.Destroy(ownGui.gameObject);
            UnityEngine.Object.Destroy(station.gameObject);
            UnityEngine.Object.Destroy(chest.gameObject);
            Game.Frame();
        }
    }
}
