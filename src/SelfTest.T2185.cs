/*
 * Runs two self-test steps as coroutines that yield waits and arena moves. T2185Step gives the
 * player Wood and Stone, then checks the Stone Axe recipe, the merchant gate and the gear drop
 * pool, and checks that flint and iron gear stay closed. It counts failures in exBad and then puts
 * back the player's known materials. T2191Eye sockets a rolled jewel, buys nodes through the
 * portal it opens and saves. It then rebuilds the tree, loads, prunes copies of the state and
 * removes the jewel, checking the purchase after each step. T2191Eye stands in SelfTest.T2191Eye.cs,
 * which stays out of the build (its checks Traveling and Describe are lost).
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using PassiveTree.Loot;
using PassiveTree.Encounters;
using static PassiveTree.Plugin;

namespace PassiveTree;

public static partial class SelfTest
{
    /// t2185: with Wood and Stone known, the Stone Axe is open to craft, to buy and to drop,
    /// although its recipe carries an upgrade token; recipes without their material stay closed.
    static IEnumerator T2185Step(Player p)
    {
        ErrStart();
        exBad = 0; Clear(p); Rows();
        p.SetGodMode(true);
        yield return ToArena(p);
        // This snapshot is put back at the end of the step; without it, Wood and Stone would stay
        // known for every later step.
        var had = new HashSet<string>(p.m_knownMaterial);
        Learn("Wood", "Stone");
        // the upgrade token in the Stone Axe recipe is the case this step guards (t2185)
        var repairable = ObjectDB.instance.m_recipes.First(r => r != null && r.m_item != null && r.m_item.gameObject.name == "AxeStone");
        var traps = repairable.m_resources.Count(q => q != null && q.m_upgraderResource);
        Line($"  AxeStone recipe: {repairable.m_resources.Length} requirements, {traps} upgrade token(s)");
        // If no requirement is flagged as an upgrade resource, the remaining checks no longer
        // cover the token case; this adds to exBad but does not stop the step.
        Ex(traps > 0, "the recipe carries an upgrade token (the case this step guards)");
        Ex(LootDrops.FullRecipe(p, "AxeStone"), "Stone Axe with Wood and Stone known: recipe open");
        Ex(Merchants.OpenTo(p, Find("AxeStone"), 19), "Stone Axe at Haldor's, level 19: open to buy");
        // the drop pool is matched by the item's prefab name (t2187)
        var pool = LootDrops.GearCandidates(p, false);
        Ex(pool != null && pool.Any(g => g.name == "AxeStone"), $"Stone Axe in the drop pool: open recipes {pool?.Count}");
        Ex(!LootDrops.FullRecipe(p, "SwordIron"), "Iron Sword stays closed without iron");
        Ex(!Merchants.OpenTo(p, Find("AxeFlint"), 19), "Flint Axe stays closed without flint");
        // The player's own set is cleared and refilled rather than replaced, so the same
        // collection object gets the original materials back.
        p.m_knownMaterial.Clear();
        foreach (var v in had) p.m_knownMaterial.Add(v);
        Clear(p); Rows();
        // exBad only counts the Ex failures since the reset at the start of this step.
        Line($"  t2185: {(exBad == 0 ? "OK" : exBad + " FAIL(s)")}; errors: {ErrStop()}");

        // The player knows a material by its shared name, as picking one up records it.
        void Learn(params string[] prefabs)
        {
            foreach (var id in prefabs) p.m_knownMaterial.Add(Find(id).m_shared.m_name);
        }

        ItemDrop.ItemData Find(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData;
    }
}
