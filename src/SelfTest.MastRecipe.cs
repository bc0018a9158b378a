/*
 * Coroutine self-test that, for two mastery pieces, removes the piece's resource materials from
 * the player's known set and checks MasteryPieces.InHammer three times: false with no Mod rows,
 * true with one Mod for the matching stat, and false again once the rows are emptied. Failures are
 * counted in bad through the local Check and reported with the error tally from ErrStop, paired
 * with ErrStart.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
  public static partial class SelfTest
  {
    // Mastery pieces must show in the hammer only while their mastery is taken,
    // even when the materials they cost are still undiscovered.
    private static IEnumerator MastRecipe(Player p)
    {
      ErrStart();
      int bad = 0;
      Clear(p);
      Rows(Array.Empty<Mod>());
      yield return W(0.4f);

      var hammer = Give(p, "Hammer");
      if (hammer != null)
        p.EquipItem(hammer, true);
      yield return W(0.8f);

      foreach (var (name, stat) in new[] { ("PT_GoldlightGate", Stat.GoldlightGate), ("PT_VacuumBox", Stat.VacuumChest) })
      {
        var prefab = ZNetScene.instance.GetPrefab(name);
        var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        if (piece == null)
        {
          // A missing prefab or Piece counts as one problem and skips that piece.
          Check(false, name + ": no prefab");
          continue;
        }

        // forget the piece's materials for the test; they are restored below
        var known = Traverse.Create(p).Field("m_knownMaterial").GetValue<HashSet<string>>();
        // Only names that Remove actually took out of the set are kept, so the restore below adds
        // back just those; a null set gives an empty list.
        var hidden = piece.m_resources
          .Where(r => r?.m_resItem != null)
          .Select(r => r.m_resItem.m_itemData.m_shared.m_name)
          .Where(n => known != null && known.Remove(n))
          .ToList();
        Rows(Array.Empty<Mod>());
        yield return W(1f);

        bool before = MasteryPieces.InHammer(p, name);
        bool knownBefore = p.HaveRequirements(piece, Player.RequirementMode.IsKnown);
        Rows(new[] { new Mod(stat, 1f, false) });
        yield return W(ArenaFlat);

        bool taken = MasteryPieces.InHammer(p, name);
        bool knownTaken = p.HaveRequirements(piece, Player.RequirementMode.IsKnown);
        Rows(Array.Empty<Mod>());
        yield return W(ArenaFlat);

        bool after = MasteryPieces.InHammer(p, name);
        // Restoring before the next iteration lets each piece start from the player's own known
        // set.
        if (known != null)
        {
          foreach (var n in hidden)
            known.Add(n);
        }
        // The known values only appear in the message and do not decide the result.
        Check(!before & taken & knownTaken && !after,
          string.Format("t1486 {0} with its {1} material(s) undiscovered: in the hammer before {2} (known {3}), mastery taken {4} (known {5}), after a respec {6} (expected False, True, False)",
            name, hidden.Count, before, knownBefore, taken, knownTaken, after));
      }

      Rows(Array.Empty<Mod>());
      Clear(p);
      Line("  mastrecipe1021: " + (bad == 0 ? "OK" : bad + " problem(s)"));
      Line("  errors: " + ErrStop());

      void Check(bool ok, string what)
      {
        if (ok)
          return;
        bad++;
        Line("  " + what);
      }
    }
  }
}
