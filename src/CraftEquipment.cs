using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class CraftEquipment
    {
        private static ObjectDB db;

        /// <summary>Weapons and armour, plus tools, torches and utility items.</summary>
        public static bool IsEquipment(ItemDrop.ItemData.SharedData s) =>
            s != null && (CraftAttributes.IsWeapon(s) || CraftAttributes.IsArmor(s)
                || s.m_itemType == ItemDrop.ItemData.ItemType.Tool
                || s.m_itemType == ItemDrop.ItemData.ItemType.Torch
                || s.m_itemType == ItemDrop.ItemData.ItemType.Utility);

        /// <summary>Which professions make what a recipe produces. The Club is the tanner's,
        /// elemental and blood magic weapons are the runecarver's, and everything else goes
        /// by the recipe's resources.</summary>
        public static EquipmentProfessions Of(Recipe r)
        {
            ItemDrop.ItemData.SharedData shared = r?.m_item?.m_itemData?.m_shared;
            //a bare Club is an exemption, independent of the resources below
            if (r?.m_item != null && Utils.GetPrefabName(r.m_item.gameObject) == "Club")
                return EquipmentProfessions.Tanner;
            //magic weapons
            if (IsEquipment(shared) && (shared.m_skillType == Skills.SkillType.ElementalMagic
                || shared.m_skillType == Skills.SkillType.BloodMagic))
                return EquipmentProfessions.Runecarver;

            // A null recipe or null resources reach the rules as a null list with IsEquipment
            // false.
            return WithBowstring(shared, CraftEquipmentRules.Of(
                IsEquipment(shared),
                r?.m_resources?.Where(q => q != null && q.m_resItem != null)
                    .Select(q => Utils.GetPrefabName(q.m_resItem.gameObject))));
        }

        private static bool IsBow(ItemDrop.ItemData.SharedData s) =>
            IsEquipment(s) && (s.m_skillType == Skills.SkillType.Bows || s.m_skillType == Skills.SkillType.Crossbows);

        /// <summary>Bows and crossbows always involve the tanner as well.</summary>
        private static EquipmentProfessions WithBowstring(ItemDrop.ItemData.SharedData s, EquipmentProfessions prof) =>
            IsBow(s) ? prof | EquipmentProfessions.Tanner : prof;

        /// <summary>A held item goes by its recipe, or by its shared data when it has
        /// none.</summary>
        public static EquipmentProfessions Of(ItemDrop.ItemData item)
        {
            if (item == null || ObjectDB.instance == null) return EquipmentProfessions.None;
            Recipe r = ObjectDB.instance.GetRecipe(item);
            // Items without a recipe, such as cooked output, fall through to the shared-data
            // table.
            return r != null ? Of(r) : Of(item.m_shared);
        }

        public static bool Has(Recipe r, string profession) => CraftEquipmentRules.Has(Of(r), profession);
        public static bool Has(ItemDrop.ItemData item, string profession) => CraftEquipmentRules.Has(Of(item), profession);
        public static bool Has(ItemDrop.ItemData.SharedData shared, string profession) =>
            CraftEquipmentRules.Has(Of(shared), profession);

        /// <summary>Which professions make an item, from a table of every recipe's product,
        /// rebuilt whenever the database or its recipe count changes. Gear that comes out of
        /// a cooking station goes by the recipe of what went in; an unknown shared data goes
        /// by a known one of the same name.</summary>
        public static EquipmentProfessions Of(ItemDrop.ItemData.SharedData s)
        {
            if (s == null || ObjectDB.instance == null) return EquipmentProfessions.None;
            // The table is rebuilt when the database instance changes or recipes are added or
            // removed; a changed recipe with the same count goes unnoticed until Invalidate.
            if (db != ObjectDB.instance || recipeCount != ObjectDB.instance.m_recipes.Count)
            {
                db = ObjectDB.instance;
                recipeCount = db.m_recipes.Count;
                owners.Clear();
                foreach (Recipe r in db.m_recipes)
                {
                    ItemDrop.ItemData.SharedData made = r?.m_item?.m_itemData?.m_shared;
                    // When several recipes make the same item, the first in database order wins.
                    if (made != null && !owners.ContainsKey(made)) owners[made] = Of(r);
                }
                if (ZNetScene.instance != null)
                    foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                    {
                        CookingStation station = prefab != null ? prefab.GetComponent<CookingStation>() : null;
                        if (station?.m_conversion == null) continue;
                        foreach (CookingStation.ItemConversion c in station.m_conversion)
                        {
                            ItemDrop.ItemData.SharedData to = c?.m_to?.m_itemData?.m_shared;
                            // Recipe owners take precedence; a conversion only fills gear no
                            // recipe makes.
                            if (to == null || owners.ContainsKey(to) || !IsEquipment(to) || c.m_from == null) continue;
                            // The converted gear takes the professions of what went into the
                            // station, judged as equipment.
                            Recipe from = db.GetRecipe(c.m_from.m_itemData);
                            if (from?.m_resources == null) continue;
                            owners[to] = WithBowstring(to, CraftEquipmentRules.Of(true,
                                from.m_resources.Where(q => q != null && q.m_resItem != null)
                                    .Select(q => Utils.GetPrefabName(q.m_resItem.gameObject))));
                        }
                    }
            }
            if (owners.TryGetValue(s, out EquipmentProfessions p)) return p;
            foreach (KeyValuePair<ItemDrop.ItemData.SharedData, EquipmentProfessions> kv in owners)
                if (kv.Key.m_name == s.m_name)
                {
                    // A name match is cached under the new shared data so the scan runs once for
                    // it.
                    owners[s] = kv.Value;
                    return kv.Value;
                }
            return EquipmentProfessions.None;
        }

        private static int recipeCount = -1;
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, EquipmentProfessions> owners =
            new Dictionary<ItemDrop.ItemData.SharedData, EquipmentProfessions>();

        /// <summary>Bumps with every invalidation, so caches built on these answers can
        /// notice.</summary>
        internal static int Revision { get; private set; }

        /// <summary>
        /// Clearing db and count forces the next lookup to rebuild the whole table.
        /// </summary>
        internal static void Invalidate() { db = null; recipeCount = -1; owners.Clear(); Revision++; }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class RecipesUpdated { private static void Postfix() => Invalidate(); }

        /// <summary>The database is also copied onto the instance, so invalidate again once
        /// the copy has landed.</summary>
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static class DatabaseCopied { private static void Postfix() => Invalidate(); }
    }
}
