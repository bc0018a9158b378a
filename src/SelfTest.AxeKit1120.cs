/*
 * Self-test steps written as coroutines that the game runs over several frames. Each step reports
 * through Line and counts its failures through Ac, acBad or a local B helper. The aura steps
 * follow a fixed order: put a board in place with GemPlayer.TestSet, then call
 * GemPlayer.Invalidate and GemAuras.SchemeChanged, wait, read the looks with AuraLooks.Read and
 * take screenshots with Shot. AuraCam.Who and AuraCam.R aim those screenshots. Static fields carry
 * state between calls: afTag between the two aura methods, ascTarget and ascOut for the hit hook,
 * and acBad for the axe step. Every step puts back the flags, custom data or board that it
 * changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PassiveTree.Gems;

namespace PassiveTree
{
  public static partial class SelfTest
  {
    /// <summary>
    /// records the total damage of the first matching hit on ascTarget; a caller arms it by setting
    /// ascOut below zero, and once ascOut holds a value of zero or more every later hit is ignored
    /// </summary>
    private static void AscOutgoing (Character __instance, HitData hit)
    {
      if (hit == null || __instance == null || __instance != ascTarget || ascOut >= 0f) return;
      // only a direct blow from the local player counts; hits whose current HitContext carries any
      // of these derived tags, such as aftershocks, repeats or gem hits, are skipped so they
      // cannot take the first-hit slot
      if (hit.GetAttacker () != Player.m_localPlayer || (HitContext.Current & (HitTag.Aftershock | HitTag.Spore |
        HitTag.Created | HitTag.Transferred | HitTag.Repeated | HitTag.Phantom | HitTag.Spectral | HitTag.Resonance |
        HitTag.Gem)) != 0) return;
      ascOut = hit.GetTotalDamage ();
    }
    /// <summary>
    /// returns a new array with the LinkBase mods first and then the given ones, in that order
    /// </summary>
    private static Mod[] With (params Mod[] more) { return LinkBase.Concat (more).ToArray (); }
    // a draugr placed ahead of the player and facing it, with high health and its AI off, so it stands and is there to be hit
    private static Character ArFoe (Player p, Vector3 fwd, float ahead)
    {
      var c = RcSpawn ("Draugr", p.transform.position + fwd * ahead, -fwd);
      // the result is null when spawning fails, and callers get null unchanged
      if (c != null) { c.SetMaxHealth (20000f); c.SetHealth (20000f);
        var ba = c.GetBaseAI (); if (ba != null) ba.enabled = false; }
      return c;
    }
    // the axe-throw kit run in an arena: the axe must be in hand, its gem working, eitr raised,
    // three dummies placed and a buckler given; dummies, dev affixes and the board are restored after
    private static IEnumerator AxeKit1120Step (Player p)
    {
      // errors are gathered from here until ErrStop in the last line; acBad counts this step's
      // failed checks
      ErrStart (); acBad = 0;
      Clear (p); Rows (); yield return ToArena (p);
      // the raw board is kept so that it can be restored after the kit replaces it
      string keepBoard = GemPlayer.Raw;
      string reply = DevKits.RunKit (p, "axethrow");
      yield return W (1.2f);
      // the axe and the buckler are found by the names of their drop prefabs
      var axe = p.GetInventory ().GetAllItems ().FirstOrDefault (i => i.m_dropPrefab != null && i.m_dropPrefab.name == "AxeIron");
      // counts every dummy in the scene, so dummies left from an earlier step would push the count
      // away from 3
      int dummies = Character.GetAllCharacters ().Count (c => Dummy.Is (c));
      // one combined check; the message lists each part and the kit's reply, so a failure shows
      // which part fell short
      Ac (axe != null && p.IsItemEquiped (axe) && GemTechniques.On ("tech-axe-throw")
        && RecallThrow.IsRecallAttack (axe.m_shared.m_attack) && p.GetMaxEitr () >= 150 && p.GetEitr () > 100
        && dummies == 3 && p.GetInventory ().GetAllItems ().Any (i => i.m_dropPrefab != null && i.m_dropPrefab.name == "ShieldBronzeBuckler"),
        string.Format ("kit: axe in hand {0}, gem working {1}, eitr {2:0}/{3:0}, dummies {4}\n{5}",
          axe != null && p.IsItemEquiped (axe), GemTechniques.On ("tech-axe-throw"), p.GetEitr (), p.GetMaxEitr (), dummies, reply));
      Dummy.Clear (); Progress.DevAffixes.Clear (); Progress.DevAffixesChanged ();
      // with no raw board saved, a fresh board is put in place instead
      if (keepBoard != null) GemPlayer.TestSet (BoardState.Parse (keepBoard));
      else GemPlayer.TestSet (BoardState.Fresh ());
      GemPlayer.Invalidate (); GemRuntime.SchemeChanged ();
      Clear (p); Rows ();
      Line ("  axekit1120: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop ());
    }
  }
}
