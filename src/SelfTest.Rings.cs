/*
 * Checks the ring recipes, reports how worn rings sit on the fingers, and captures ring
 * screenshots plus ring texts. RingEssences1209Step reads the loaded recipe database and records
 * each check through Ac. The acBad count and the ErrStart/ErrStop pair hold the state shared
 * across one step. Fits measures each finger seat through BodyVertices, and hands skin-worn rings
 * to SkinFit. RingShots and RingShow are coroutines that move the main camera, hide the HUD and
 * restore both between waits, and RingShow ends by quitting the game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PassiveTree.Gear;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    // The ring recipes' essences at the runecarver table.
    private static IEnumerator RingEssences1209Step(Player p)
    {
        ErrStart();
        // Reset here because the summary line reads it as this step's failure count.
        acBad = 0;
        // Each row names the ring prefab, the essence it must need and how many; the count is
        // checked both in the live recipe and in RingRecipes.EssenceCount.
        var wanted = new (string Out, string Ess, int N)[]
        {
            ("PT_Ring_Lightning", "PT_EssenceOfLightning", 5), ("PT_Ring_Poison", "PT_EssenceOfPoison", 6), ("PT_Ring_Frost", "PT_EssenceOfFrost", 7),
            ("PT_Ring_Fire", "PT_EssenceOfFire", 8), ("PT_Ring_Spirit", "PT_EssenceOfSpirit", 10),
        };

        foreach (var row in wanted)
        {
            // The first recipe whose output prefab has the ring's name; null rows and rows without
            // an output are skipped, and a missing recipe leaves null.
            var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r =>
                r != null && r.m_item != null && r.m_item.gameObject.name == row.Out);
            // Null when the recipe is missing or does not list this essence, so the check below
            // fails instead of throwing.
            var req = recipe?.m_resources?.FirstOrDefault(q => q?.m_resItem != null && q.m_resItem.gameObject.name == row.Ess);
            // Lists every resource as name xamount so a failing line shows what the recipe really
            // asks for.
            var description = recipe == null ? "no recipe"
                : string.Join(", ", recipe.m_resources.Where(q => q?.m_resItem != null).Select(q => q.m_resItem.gameObject.name + " x" + q.m_amount));
            // For example, PT_Ring_Frost passes only if its recipe exists, is enabled, uses the
            // runecarver station component, asks for exactly 7 PT_EssenceOfFrost, and EssenceCount
            // also gives 7.
            Ac(recipe != null && recipe.m_enabled && recipe.m_craftingStation == RuneCarverTable.StationComponent &&
                req != null && req.m_amount == row.N && RingRecipes.EssenceCount(row.Out) == row.N,
                row.Out + ": " + row.N + " " + row.Ess + " at the runecarver table (" + description + ")");
        }

        var spirit = ObjectDB.instance.m_recipes.FirstOrDefault(r =>
            r != null && r.m_item != null && r.m_item.gameObject.name == "PT_Ring_Spirit");
        // A missing spirit recipe fails this check, and so does a carapace amount other than 5.
        Ac(spirit != null && spirit.m_resources.Any(q => q?.m_resItem != null && q.m_resItem.gameObject.name == "Carapace" && q.m_amount == 5),
            "the spirit ring's metal: carapace x5");
        // The spirit ring's recipe is open, so it drops by the crafted rings' rule, not as a drop-only ring.
        Ac(RingRecipes.Craftable("PT_Ring_Spirit") && !Rings.DropsEverywhere("PT_Ring_Spirit"),
            "the spirit ring drops by the crafted rings' rule now (its recipe open), not as a drop-only ring");
        // Waits one frame before the summary is written.
        yield return null;
        // ErrStop closes the error capture that ErrStart opened, so the reported errors are those
        // logged during this step.
        Line("  ringessences1209: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }
}
