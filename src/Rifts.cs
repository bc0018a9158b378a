/*
 * Lists rift destinations as the ids of all portal-size tree nodes except jewel slots.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
public static partial class Rifts
{
    public const string EyeId = "PT_Jewel_EyeBetweenWorlds", RiftName = "Rift of the Eye";

    // Every portal node except jewel slots, in deterministic order.
    public static List<string> Targets()
    {
        var list=new List<string>();
        foreach (var node in Tree.Nodes.Values) if (node.Size==NodeSize.Portal && !JewelReveal.IsJewelSlot(node)) list.Add(node.Id);
        // Ordinal sort gives the same order regardless of dictionary enumeration or culture.
        list.Sort(System.StringComparer.Ordinal); return list;
    }
}
}
