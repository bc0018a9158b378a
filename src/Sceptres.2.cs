using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    /* Скипетр благочестия — клуб, чей удар наносит только физику, а стихийная часть урона
       уходит в смайт: жёлтую молнию по задетым целям. */
    public static partial class Sceptres
    {

        private static void Recipe(ObjectDB db, GameObject item, CraftingStation station, string[] ids, int[] amounts, int[] upgrades)
        {
            ItemDrop drop = item.GetComponent<ItemDrop>();
            // A recipe is added at most once per database, because Ensure runs more than once.
            foreach (Recipe existing in db.m_recipes)
                if (existing.m_item == drop) return;

            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = item.name + "_Recipe";
            recipe.m_item = drop;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            recipe.m_repairStation = station;
            recipe.m_minStationLevel = 1;

            Piece.Requirement[] reqs = new Piece.Requirement[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                ItemDrop res = db.GetItemPrefab(ids[i])?.GetComponent<ItemDrop>();
                // If any resource prefab is missing, no recipe is registered at all, rather than
                // one with a hole in it.
                if (res == null) return;
                reqs[i] = new Piece.Requirement { m_resItem = res, m_amount = amounts[i], m_amountPerLevel = upgrades[i] };
            }
            recipe.m_resources = reqs;
            Content.Recipe(recipe);
        }

        /// <summary>На время удара скипетра оружие бьёт только физикой; стихия уходит в смайт.</summary>
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        private static partial class Swing
        {
        }
    }
}
