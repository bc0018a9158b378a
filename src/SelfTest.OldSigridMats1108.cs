/*
 * Checks that the travelling vendor Sigrid stocks a material only once the player knows it. It
 * first probes OpenGear.KnownMaterial with bronze removed and then added. It then rolls twenty
 * stocks onto a throwaway ZDO and scans each one for bronze. The player's known-material set is
 * shared state, so the finally block restores it whatever the checks did.
 */
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using PassiveTree.Encounters;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
  // The 1108 playtest: the vendor had stocked bronze before the player had any, because its
  // roll ignored knowledge entirely. Sigrid offers only materials the player already knows.
  private static IEnumerator SigridMats1108Step(Player p)
  {
    ErrStart();
    // Ac adds each failed check to acBad, so resetting it here makes the summary line report only
    // this step.
    acBad = 0;
    var bronze = ObjectDB.instance.GetItemPrefab("Bronze").GetComponent<ItemDrop>().m_itemData;
    // Remembered so the finally block can put the player's knowledge back exactly as it was.
    var hadIt = p.m_knownMaterial.Contains(bronze.m_shared.m_name);
    try
    {
      p.m_knownMaterial.Remove(bronze.m_shared.m_name);
      Ac(!OpenGear.KnownMaterial(bronze), "bronze nobody has had: not offered");
      p.m_knownMaterial.Add(bronze.m_shared.m_name);
      Ac(OpenGear.KnownMaterial(bronze), "bronze once a player has had it: offered");
      // Removed again so the stock rolls below run with bronze unknown.
      p.m_knownMaterial.Remove(bronze.m_shared.m_name);

      // A fresh ZDO high above the player acts as the shop record: RollStock writes to it and
      // ReadStock reads it back.
      var shop = ZDOMan.instance.CreateNewZDO(p.transform.position + Vector3.up * 500f, 0);
      var seen = 0;
      for (var i = 0; i < 20; i++)
      {
        // Seeds 0 to 19 make twenty distinct but repeatable rolls, each under its own tag.
        Sigrid.RollStock(shop, shop.GetPosition(), 40, "sigridmats-" + i, new System.Random(i));
        foreach (var item in Sigrid.ReadStock(shop))
        {
          if (item != null && item.m_shared.m_name == bronze.m_shared.m_name) seen++;
        }
      }
      Ac(seen == 0, $"20 visits at Swamp level with no bronze known: bronze stacks {seen}");
      ZDOMan.instance.DestroyZDO(shop);
    }
    finally
    {
      // The player's knowledge goes back to what it was before the test.
      if (hadIt) p.m_knownMaterial.Add(bronze.m_shared.m_name);
      else p.m_knownMaterial.Remove(bronze.m_shared.m_name);
    }
    yield return null;
    Line("  sigridmats: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
  }
}
