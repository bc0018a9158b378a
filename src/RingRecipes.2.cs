using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    // Each craftable ring is made at the rune altar from a metal, an optional essence or trophy,
    // and rune dust.
    public static class RingRecipes
    {
        private const int Metal = 5;
        private const int Dust = 40;

        private static readonly Dictionary<string, (string Metal, string Essence)> parts =
            new Dictionary<string, (string, string)>
            {
                { "PT_Ring_Physical", ("Iron", null) },
                { "PT_Ring_Lightning", ("Bronze", "PT_EssenceOfLightning") },
                { "PT_Ring_Poison", ("Iron", "PT_EssenceOfPoison") },
                { "PT_Ring_Frost", ("Silver", "PT_EssenceOfFrost") },
                { "PT_Ring_Fire", ("BlackMetal", "PT_EssenceOfFire") },
                { "PT_Ring_GraveCall", ("BoneFragments", "TrophySkeleton") }
            };

        /// <summary>
        /// Bone fragments always take 20; a metal with an essence takes 5, a metal alone 10.
        /// </summary>
        private static int Amount(string metal, string essence)
        {
            if (metal == "BoneFragments") return 20;
            return essence != null ? 5 : 10;
        }

        public static bool Craftable(string ringId) => ringId != null && parts.ContainsKey(ringId);

        /// <summary>
        /// Does nothing without a database or a rune altar station, so it can run again once both
        /// exist.
        /// </summary>
        public static void Recipes(ObjectDB db)
        {
            CraftingStation altar = RuneCarverTable.StationComponent;
            if (db == null || altar == null) return;

            foreach (Rings.Kind ring in Rings.All)
            {
                // Rings without an entry in the parts table get no recipe.
                if (!parts.TryGetValue(ring.Id, out (string Metal, string Essence) part)) continue;
                ItemDrop item = db.GetItemPrefab(ring.Id)?.GetComponent<ItemDrop>();
                if (item == null) continue;

                List<(string Material, int Amount)> wanted = new List<(string, int)>
                    { (part.Metal, Amount(part.Metal, part.Essence)) };
                if (part.Essence != null) wanted.Add((part.Essence, 1));
                wanted.Add(("PT_AzuriteDust", Dust));

                List<Piece.Requirement> requirements = new List<Piece.Requirement>();
                foreach ((string material, int amount) in wanted)
                {
                    ItemDrop res = db.GetItemPrefab(material)?.GetComponent<ItemDrop>();
                    if (res == null)
                    {
                        Plugin.Log?.LogWarning("Ring " + ring.Id + ": no material " + material);
                        // One missing material drops the whole recipe for this ring instead of
                        // making a partial one.
                        requirements = null;
                        break;
                    }
                    requirements.Add(new Piece.Requirement { m_resItem = res, m_amount = amount, m_recover = true });
                }
                if (requirements == null) continue;

                // An existing recipe for this item is rewritten in place, so running twice never
                // registers a duplicate.
                Recipe existing = null;
                foreach (Recipe recipe in db.m_recipes)
                    if (recipe != null && recipe.m_item == item) { existing = recipe; break; }
                Recipe target = existing ?? ScriptableObject.CreateInstance<Recipe>();
                target.name = ring.Id + "_Recipe";
                target.m_item = item;
                target.m_amount = 1;
                target.m_enabled = true;
                target.m_craftingStation = altar;
                target.m_repairStation = altar;
                target.m_minStationLevel = 1;
                target.m_resources = requirements.ToArray();
                // Only a newly created recipe is handed to Content; a reused one is already in the
                // database.
                if (existing == null) Content.Recipe(target);
            }
        }
    }
}
