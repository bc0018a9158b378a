using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Lets an item be repaired at the station its recipe names, matched by the station's name:
/// the mod's own staves always, and other items whose recipe asks for a station level above
/// four once the station has reached it.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CanRepair))]
internal static class RepairHighStation
{
    private static void Postfix(ItemDrop.ItemData item, ref bool __result)
    {
        // Only an item the game turned down and which can be repaired is looked at again; a yes
        // from the game is never overturned.
        if (__result || item?.m_shared == null || !item.m_shared.m_canBeReparied)
        {
            return;
        }
        Player player = Player.m_localPlayer;
        CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
        // The recipe is looked up only when the player is at a station, so a null recipe also
        // covers not standing at one.
        Recipe recipe = station != null && ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
        if (recipe == null)
        {
            return;
        }
        // Stations are compared by their name, so any copy of the same kind of station matches.
        bool rightStation = (recipe.m_repairStation != null && recipe.m_repairStation.m_name == station.m_name)
            || (recipe.m_craftingStation != null && recipe.m_craftingStation.m_name == station.m_name);
        // And binds tighter than or: a staff whose prefab name starts with PT_Staff needs no
        // level, while any other item needs a recipe level above four that the station has
        // reached.
        if (rightStation && (item.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith("PT_Staff")
                || recipe.m_minStationLevel > 4 && station.GetLevel() >= recipe.m_minStationLevel))
        {
            __result = true;
        }
    }
}
