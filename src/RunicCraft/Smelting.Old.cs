/*
 * Teaches the smelter to turn each ore listed in Defs.Alloys into its alloy. The entries go onto
 * the smelter prefab after ZNetScene.Awake and onto every smelter instance in its own Awake. Add
 * skips any ore that already has a conversion, so repeated calls and vanilla entries are left
 * alone. Both paths need ObjectDB to be loaded, and otherwise do nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Configs;
using Jotunn.Utils;
using Jotunn.Extensions;

namespace PassiveTree.RunicCraft
{
    // Плавильня учится переплавлять новые руды в их сплавы.
    public static class Smelting
    {
        /// <summary>
        /// Compared against names from GetPrefabName and used as the ZNetScene prefab name.
        /// </summary>
        private const string Station = "smelter";

        public static void Wire()
        {
            ObjectDB odb = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            if (odb == null || scene == null)
            {
                return;
            }
            Smelter smelter = scene.GetPrefab(Station)?.GetComponent<Smelter>();
            if (smelter == null)
            {
                return;
            }
            Add(smelter, odb);
        }

        private static void Add(Smelter s, ObjectDB odb)
        {
            if (s.m_conversion == null)
            {
                s.m_conversion = new List<Smelter.ItemConversion>();
            }
            foreach (AlloyDef alloy in Defs.Alloys)
            {
                ItemDrop from = odb.GetItemPrefab(alloy.Ore)?.GetComponent<ItemDrop>();
                ItemDrop to = odb.GetItemPrefab(alloy.Id)?.GetComponent<ItemDrop>();
                // An alloy is skipped when either prefab is missing or when the ore already has a
                // conversion entry, which prevents duplicates.
                if (from == null || to == null || s.m_conversion.Exists(c => c?.m_from == from))
                {
                    continue;
                }
                s.m_conversion.Add(new Smelter.ItemConversion { m_from = from, m_to = to });
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Scene
        {
            /// <summary>
            /// Very low priority lets other ZNetScene.Awake postfixes run first.
            /// </summary>
            [HarmonyPriority(Priority.VeryLow)]
            private static void Postfix()
            {
                Wire();
            }
        }

        [HarmonyPatch(typeof(Smelter), "Awake")]
        private static class Instance
        {
            /// <summary>
            /// Instances get the same entries. When the instance already has them, the duplicate
            /// check in Add makes this a no-op.
            /// </summary>
            private static void Postfix(Smelter __instance)
            {
                if (ObjectDB.instance == null || __instance == null
                    || Utils.GetPrefabName(__instance.gameObject) != Station)
                {
                    return;
                }
                Add(__instance, ObjectDB.instance);
            }
        }
    }
}
