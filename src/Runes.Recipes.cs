/*
 * Builds or updates a Rune Carver Table recipe for each kind that has a recipe string, then runs
 * the other recipe builders, and finally rewrites the descriptions of carved resources. Recipe
 * strings hold comma-separated prefab:count pairs. A kind with any unregistered ingredient is
 * skipped. An existing recipe for the same item is reused and overwritten rather than duplicated.
 * Carves scans every enabled recipe at a station with the same name and collects the localized
 * names of its outputs.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class Runes
    {

    public static void Recipes(ObjectDB db)
    {
        // Without the station component, no recipes are built.
        CraftingStation bench = RuneCarverTable.StationComponent;
        if (db == null || bench == null) return;
        foreach (Kind k in All)
        {
            if (string.IsNullOrEmpty(k.Recipe)) continue;
            ItemDrop item = db.GetItemPrefab(k.Id)?.GetComponent<ItemDrop>();
            if (item == null) continue;
            // "Stone:5,Wood:2" yields two requirements, 5 Stone and 2 Wood. A pair without a
            // numeric count throws from int.Parse or p[1], which ends the whole call.
            string[] mats = k.Recipe.Split(',');
            Piece.Requirement[] req = new Piece.Requirement[mats.Length];
            bool ok = true;
            for (int i = 0; i < mats.Length; i++)
            {
                string[] p = mats[i].Split(':');
                ItemDrop m = db.GetItemPrefab(p[0])?.GetComponent<ItemDrop>();
                if (m == null)
                {
                    ok = false;
                    break;
                }

                int n = int.Parse(p[1]);
                // Rune kinds get RuneRequirement entries and other kinds get plain ones. Both are
                // marked recoverable.
                req[i] = Runecarver.IsRune(k)
                    ? new Runecarver.RuneRequirement { m_resItem = m, m_amount = n, m_recover = true }
                    : new Piece.Requirement { m_resItem = m, m_amount = n, m_recover = true };
            }

            if (!ok) continue;
            Recipe existing = null;
            // The first recipe that produces this item is reused.
            foreach (Recipe r in db.m_recipes)
                if (r != null && r.m_item == item)
                {
                    existing = r;
                    break;
                }

            Recipe recipe = existing ?? ScriptableObject.CreateInstance<Recipe>();
            recipe.name = k.Id + "_Recipe";
            recipe.m_item = item;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = bench;
            recipe.m_repairStation = null;
            recipe.m_minStationLevel = 1;
            recipe.m_resources = req;
            // Only newly created recipes are registered.
            if (existing == null) Content.Recipe(recipe);
        }

        RingRecipes.Recipes(db);
        Belts.Recipes(db);
        Resurrection.Recipe(db);
        // Runs last, so the lookup also sees the recipes added by the other builders.
        Describe(db, bench);
    }

    // Adds to each carved resource's description what the Rune Carver Table makes from it.

    private static void Describe(ObjectDB db, CraftingStation bench)
    {
        foreach (Kind k in All)
        {
            if (!k.Carved) continue;
            ItemDrop.ItemData.SharedData s = db.GetItemPrefab(k.Id)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (s == null) continue;
            List<string> outputs = Carves(db, bench, k.Id);
            string flavor = string.IsNullOrEmpty(k.Flavor) ? "" : L.Id("item." + k.Id + ".flavor", k.Flavor);
            string carves = outputs.Count > 0
                ? string.Format(L.Id("item.carved.into", "At the Rune Carver Table it can be crafted into: {0}"),
                    string.Join(", ", outputs.ToArray()))
                : "";
            // The description written in Make is replaced. Flavor "A" and carves "B" give "A\nB",
            // and with one part empty only the other part remains.
            s.m_description = flavor.Length > 0 && carves.Length > 0 ? flavor + "\n" + carves
                : flavor + carves;
        }
    }

    // Localized names of the items whose recipes at this bench consume the given item.

    public static List<string> Carves(ObjectDB db, CraftingStation bench, string id)
    {
        List<string> outputs = new List<string>();
        if (db?.m_recipes == null || bench == null) return outputs;
        foreach (Recipe r in db.m_recipes)
        {
            if (r == null || !r.m_enabled || r.m_item == null || r.m_resources == null ||
                r.m_craftingStation == null || r.m_craftingStation.m_name != bench.m_name) continue;
            bool uses = false;
            foreach (Piece.Requirement q in r.m_resources)
                if (q?.m_resItem != null && q.m_resItem.name == id)
                {
                    uses = true;
                    break;
                }

            if (!uses) continue;
            string o = r.m_item.m_itemData?.m_shared?.m_name;
            if (string.IsNullOrEmpty(o)) continue;
            // Without a localization instance the raw name token is used. Duplicate names are
            // listed once.
            if (Localization.instance != null) o = Localization.instance.Localize(o);
            if (!outputs.Contains(o)) outputs.Add(o);
        }

        return outputs;
    }
    }
}
