/*
 * Removes a player's unequipped inventory items unless their drop prefab name is in hmKeep.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;

namespace PassiveTree
{
public static partial class SelfTest
{

    private static void HmDropLoot(Player p)
    {
        // ToArray snapshots the items so removals don't change the collection being looped over.
        foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems().ToArray())
        {
            if (i.m_equipped) { continue; }
            // Items with no drop prefab are always removed.
            if (i.m_dropPrefab == null || !hmKeep.Contains(i.m_dropPrefab.name))
            {
                p.GetInventory().RemoveItem(i);
            }
        }
    }
}
}
