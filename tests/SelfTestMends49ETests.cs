using PassiveTree.Gear;
using Xunit;

namespace PassiveTree.Tests;

public class SelfTestMends49ETests
{
    // SelfTest.502.cs (built twin of SelfTest.356.2.cs): with the equipment system off there is no
    // equipment window; the toolbar step reports it and still hides the inventory it opened.
    [Fact]
    public void ToolBarWithoutAnEquipmentWindowHidesTheInventory()
    {
        Game.Start();
        bool was = Module.Enabled.Value;
        Module.Enabled.Value = false;
        try
        {
            var report = SelfTestChecksTests.Run("newtry:toolbar");
            Assert.Contains("t1441 no equipment window", report);
            Assert.Contains("toolbar: ", report);
            Assert.False(InventoryGui.IsVisible(), "the inventory stayed open after the toolbar step");
        }
        finally
        {
            Module.Enabled.Value = was;
            InventoryGui.instance?.Hide();
        }
    }
}
