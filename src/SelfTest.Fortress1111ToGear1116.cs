/*
 * Runs two self-test steps as coroutines; each starts error capture, zeroes its own failure
 * counter, runs checks, then prints a summary with the failure count and the captured errors. The
 * gear step clears the player before and after its checks, waiting briefly each time.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PassiveTree;

public static partial class SelfTest
{
    // A container's items, comparable across two loads of the same file.
    private static string Contents(Container c) =>
        string.Join(",", c.GetInventory().GetAllItems().Select(i => i.m_dropPrefab?.name + "x" + i.m_stack).OrderBy(x => x));

    private static IEnumerator Fortress1111Step(Player p)
    {
        ErrStart();
        // The counter is static, so zeroing it here keeps an earlier run's count out of this
        // summary.
        fbad = 0;
        yield return Fortress1111Body(p);
        Line("  fortress1111: " + (fbad == 0 ? "OK" : fbad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    private static IEnumerator Gear1116Step(Player p)
    {
        ErrStart();
        acBad = 0;
        Clear(p);
        yield return W(0.2f);
        Gear1116Coins();
        Gear1116Implicits(p);
        Gear1116Ascend(p);
        yield return Gear1116Table(p);
        Clear(p);
        yield return W(0.1f);
        Line("  gear1116: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    // t2359: an ascended Flametal helmet gets an upgrade recipe away from the mage table
    private static void Gear1116Ascend(Player p)
    {
        var helmet = Give(p, "HelmetFlametal");
        if (helmet == null) { Ac(false, "t2359: no HelmetFlametal"); return; }
        var rank = Loot.ItemAscension.Apply("PT_BrandFader", helmet, out var brand);
        // The recipe is looked up only when ascension succeeded; otherwise it stays null and the
        // check below fails.
        var recipe = rank ? Loot.ItemAscension.UpgradeRecipe(helmet) : null;
        // "none" covers a missing recipe or station, so the message always names a table.
        string table = recipe?.m_craftingStation != null ? recipe.m_craftingStation.m_name : "none";
        Ac(rank && recipe != null && table != "$piece_magetable",
            "t2359: ascended Flametal helmet (" + brand + ") priced by " + Loot.ItemAscension.UpgradeRef(helmet) + ", upgraded at " + table);
        // The test helmet is removed once checked, but not on the early return.
        p.GetInventory().RemoveItem(helmet);
    }
}
