/*
 * Builds crafting recipes for the rings in a fixed table, each costing a metal, an optional
 * essence and azurite dust, and assigns them to the rune carver station for both crafting and
 * repair. A recipe that already exists for the same item is updated in place, so running this
 * again does not add duplicates.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
public static partial class RingRecipes
{
    // Ring: metal, essence (null for Physical), essence cost.
    private static readonly Dictionary<string, (string metal, string essence, int essenceCost)> parts
        = new Dictionary<string, (string, string, int)>
        {
            { "PT_Ring_Physical", ("Iron", null, 0) },
            { "PT_Ring_Lightning", ("Bronze", "PT_EssenceOfLightning", 5) },
            { "PT_Ring_Poison", ("Iron", "PT_EssenceOfPoison", 6) },
            { "PT_Ring_Frost", ("Silver", "PT_EssenceOfFrost", 7) },
            { "PT_Ring_Fire", ("BlackMetal", "PT_EssenceOfFire", 8) },
            { "PT_Ring_Spirit", ("Carapace", "PT_EssenceOfSpirit", 10) },
            { "PT_Ring_GraveCall", ("BoneFragments", "TrophySkeleton", 1) },
        };
    /// <summary>
    /// Through Amount, BoneFragments cost 20, metal with an essence 5 and metal without one 10. For
    /// example, Frost costs Silver 5, essence 7 and dust 40, while Physical costs Iron 10 and dust
    /// 40.
    /// </summary>
    private const int Metal = 5, Dust = 40;

    // Essence cost per ring.
    public static int EssenceCount(string ringId)
        => ringId != null && parts.TryGetValue(ringId, out var p) && p.essence != null ? p.essenceCost : 0;

    // Bone rings need the most material; rings without an essence need more metal.
    private static int Amount(string metal, string essence)
        => metal == "BoneFragments" ? 20 : essence != null ? Metal : 10;

    /// <summary>
    /// True only for rings in the table, though Recipes may still skip one whose item or materials
    /// are absent.
    /// </summary>
    public static bool Craftable(string ringId) => ringId != null && parts.ContainsKey(ringId);

    public static void Recipes(ObjectDB db)
    {
        var station = RuneCarverTable.StationComponent;
        // Nothing is built until both the database and the station exist.
        if (db == null || station == null) return;
        foreach (var kind in Rings.All)
        {
            if (!parts.TryGetValue(kind.Id, out var part)) continue;
            var item = db.GetItemPrefab(kind.Id)?.GetComponent<ItemDrop>();
            if (item == null) continue;
            var required = new List<(string name, int amount)> { (part.metal, Amount(part.metal, part.essence)) };
            // Max ensures at least one essence is required.
            if (part.essence != null) required.Add((part.essence, Mathf.Max(1, part.essenceCost)));
            required.Add(("PT_AzuriteDust", Dust));
            var resources = new List<Piece.Requirement>();
            foreach (var (name, amount) in required)
            {
                var needed = db.GetItemPrefab(name)?.GetComponent<ItemDrop>();
                // A single missing material skips the whole ring with a warning rather than
                // producing a partial recipe.
                if (needed == null) { Plugin.Log?.LogWarning("Ring " + kind.Id + ": no material " + name); resources = null; break; }
                resources.Add(new Piece.Requirement { m_resItem = needed, m_amount = amount, m_recover = true });
            }
            if (resources == null) continue;
            Recipe existing = null;
            // Matching is by crafted item, so a recipe for the same item under another name is
            // reused.
            foreach (var r in db.m_recipes)
                if (r != null && r.m_item == item) { existing = r; break; }
            var recipe = existing ?? ScriptableObject.CreateInstance<Recipe>();
            recipe.name = kind.Id + "_Recipe";
            recipe.m_item = item;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            recipe.m_repairStation = station;
            recipe.m_minStationLevel = 1;
            recipe.m_resources = resources.ToArray();
            // Only new recipes are registered; an existing one is already in the database.
            if (existing == null) Content.Recipe(recipe);
        }
    }
}

}
