using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>The equipment rows under the backpack, placed when the game sets its backpack rows on load.</summary>
public class EquipmentRowsTests
{
    // A save whose equipment rows lie lower than the backpack now reaches (the bag talent's rows
    // shrank) has them moved up on load; an item lying below them stays inside the grid.
    [Fact]
    public void AnItemBelowTheRowsStaysInTheGridWhenTheRowsMoveUp()
    {
        Game.Start();
        var me = Player.m_localPlayer;
        var inv = me.GetInventory();
        var rows = typeof(Plugin).Assembly.GetType("PassiveTree.Gear.EquipRows");
        object Call(string name, params object[] args) =>
            rows.GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, args);
        int backpack = (int)Call("Visible", inv) - (int)rows.GetProperty("TalentRows").GetValue(null);
        var at = inv.m_inventory.ToDictionary(i => i, i => i.m_gridPos);
        var data = new Dictionary<string, string>(me.m_customData);
        int height = inv.m_height;
        ItemDrop.ItemData wood = null;
        try
        {
            Call("SimulateGrownSave", me, 2);
            inv.m_height++;
            wood = inv.AddItem("Wood", 1, 1, 0, 0L, "", new Vector2i(0, inv.m_height - 1));
            Assert.NotNull(wood);
            me.SetInventorySize(backpack);
            Assert.True(wood.m_gridPos.y < inv.GetHeight(), $"the wood lies in row {wood.m_gridPos.y} of a grid {inv.GetHeight()} rows high");
        }
        finally
        {
            if (wood != null) inv.RemoveItem(wood);
            foreach (var kv in at) kv.Key.m_gridPos = kv.Value;
            me.m_customData.Clear();
            foreach (var kv in data) me.m_customData[kv.Key] = kv.Value;
            inv.m_height = height;
            me.SetInventorySize(backpack);
        }
    }
}
