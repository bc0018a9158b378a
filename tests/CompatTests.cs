using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace SeneaLUI.Mods
{
    /// <summary>The UI mod's cell lookup, as its compatibility hook finds it by name.</summary>
    public static class PovGear
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Vector2i Cell(Inventory inv, int slot) => new Vector2i(-1, -1);
    }
}

namespace PassiveTree.Tests
{
    /// <summary>Compatibility with other mods, through their hooks as they find them.</summary>
    public class CompatTests
    {
        // src/Compat/TalmeVik.cs: with the UI mod installed and the API mod absent, its cell lookup follows our cell positions.
        [Fact]
        public void TheUiModsCellLookupFollowsOurCellsWithoutTheApiMod()
        {
            Game.Start();
            var inv = Player.m_localPlayer.GetInventory();
            var talmeVik = typeof(Plugin).Assembly.GetType("PassiveTree.Compat.TalmeVik");
            var rows = typeof(Plugin).Assembly.GetType("PassiveTree.Gear.EquipRows");
            var slot = System.Enum.Parse(typeof(Plugin).Assembly.GetType("PassiveTree.Gear.Slot"), "Potion0");
            var want = (Vector2i)rows.GetMethod("Pos").Invoke(null, new[] { inv, slot });
            Chainloader.PluginInfos["talmeVik.valheim.ui"] = new PluginInfo();
            try
            {
                talmeVik.GetField("tried", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
                talmeVik.GetMethod("Tick").Invoke(null, null);
                Assert.Equal(want, SeneaLUI.Mods.PovGear.Cell(inv, (int)slot));
            }
            finally { Chainloader.PluginInfos.Remove("talmeVik.valheim.ui"); }
        }
    }
}
