using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static partial class StarterStaves
    {

        static GameObject Clone(GameObject source, string id, string name, Skills.SkillType skill, float stamina, float health, float eitr)
        {
            // The clone is made under the inactive shelf, so components on the copy do not wake
            // while it is being edited.
            GameObject go = UnityEngine.Object.Instantiate(source, Shelf());
            go.SetActive(false);
            go.name = id;
            ItemDrop drop = go.GetComponent<ItemDrop>();
            // ItemData and SharedData are copied separately. Otherwise editing the name, attack or
            // icons would change the vanilla staff it came from.
            drop.m_itemData = drop.m_itemData.Clone();
            // MemberwiseClone is protected, so it is called through reflection. The copy is
            // shallow, which is why arrays such as m_icons are cloned next.
            drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
            // The drop prefab must point at the clone. Recipes, lookups by m_dropPrefab.name and
            // the Setup postfix all depend on it.
            drop.m_itemData.m_dropPrefab = go;
            var shared = drop.m_itemData.m_shared;
            shared.m_icons = (Sprite[])shared.m_icons.Clone();
            shared.m_name = L.Id("item." + id + ".name", name);
            shared.m_skillType = skill;
            shared.m_weight = 1.5f;
            shared.m_maxQuality = 3;
            shared.m_maxDurability = StaffDurability;
            shared.m_durabilityPerLevel = StaffDurabilityPerLevel;
            shared.m_useDurability = true;
            shared.m_attack = StarterAttack(shared.m_attack, stamina, health, eitr);
            shared.m_secondaryAttack = new Attack();
            shared.m_ammoType = "";
            shared.m_consumeStatusEffect = null;
            shared.m_attackStatusEffect = null;
            shared.m_spawnOnHit = null;
            shared.m_spawnOnHitTerrain = null;
            shared.m_attackForce = 5f;
            shared.m_backstabBonus = 1f;
            drop.m_itemData.m_durability = StaffDurability;
            // The clone is re-enabled, but it stays inactive in the hierarchy because the shelf
            // parent is off.
            go.SetActive(true);
            return go;
        }

        private sealed partial class Rung
        {
        }
    }
}
