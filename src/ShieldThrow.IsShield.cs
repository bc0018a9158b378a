using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Shield Throw. With the stat unlocked, a primary attack while no weapon other than a shield
    // is held throws the shield like a spear. The thrown shield deals damage from its block
    // power and flies as the shield itself.
    public static partial class ShieldThrow
    {

        static bool IsShield(ItemDrop.ItemData it) => it?.m_shared != null
            && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
    }
}
