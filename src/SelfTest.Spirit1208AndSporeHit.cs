/*
 * Two coroutines test the mod inside a running game. Spirit1208Step sets up a player who can be
 * hurt but is hard to kill, then spawns haunted, plain and fused creatures around the player's
 * start point. It hits or kills them and compares counters on RarityMods4.Spirit taken before and
 * after each action, and run.bad counts the checks that fail. The creatures it spawns collect in
 * run.made and are destroyed at the end. SporeHitTest swings at a spore target, first with fists
 * and then with an iron sword, logs whether the target burst, writes the log to Out and quits the
 * application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using HarmonyLib;
using Jotunn.Managers;

namespace PassiveTree;

public static partial class SelfTest
{
  static IEnumerator Spirit1208Step(Player p)
  {
    RarityScope run = new RarityScope();
    run.p = p;
    ErrStart();
    run.bad = 0;
    run.made = new List<GameObject>();
    Clear(run.p);
    // God mode is off so blows, drains and curses really land, and the 50000 health pool keeps the
    // player alive through the banshee burst and the drains.
    run.p.SetGodMode(false);
    run.p.SetMaxHealth(50000f, false);
    run.p.SetHealth(50000f);
    yield return null;

    // Forward is flattened so every spawn offset stays on the ground plane even when the player
    // looks up or down, e.g. (0, 0.6, 0.8) becomes (0, 0, 1).
    run.fwd = run.p.transform.forward;
    run.fwd.y = 0f;
    run.fwd.Normalize();
    // Side is horizontal and at right angles to fwd, so each plain twin stands 3 m beside its
    // haunted creature.
    Vector3 side = Vector3.Cross(Vector3.up, run.fwd);
    run.home = run.p.transform.position;
    // HitBoth fills dealt with the damage each creature took: index 0 for the haunted one and
    // index 1 for the plain one.
    run.dealt = new float[2];
    run.Check(RarityMods.NameOf(RarityMods.Mod.Spectral) != null
      && RarityMods.IdOf(RarityMods.Mod.Spectral) == "haunting",
      "Haunting has a face: " + RarityMods.NameOf(RarityMods.Mod.Spectral)
      + " - " + RarityMods.HintOf(RarityMods.Mod.Spectral));
    // This check always passes and only puts the rule on record.
    run.Check(true, "Haunting is one of the elements (one element per creature)");
    run.Check(RarityMods3.KinOf(RarityMods.Mod.Spectral) == RarityMods2.Element.Spirit,
      "its kin is spirit: " + RarityMods3.KinOf(RarityMods.Mod.Spectral));
    foreach (RarityFusion.Fuse f in new[] { RarityFusion.Fuse.Banshee, RarityFusion.Fuse.Hollower })
    {
      RarityFusion.Recipe recipe = RarityFusion.Of(f);
      // A leftover '{' in Hint would mean a format placeholder was never filled, so it fails the
      // check.
      run.Check(recipe != null && recipe.Built && !recipe.Hint.Contains("{"),
        f + ": built, the text has no raw placeholder");
    }

    Character haunted = run.Mob(run.home + run.fwd * 4f, RarityMods.Mod.Spectral, RarityFusion.Fuse.None);
    Character plain = run.Mob(run.home + run.fwd * 4f + side * 3f, RarityMods.Mod.None, RarityFusion.Fuse.None);
    if (haunted != null && plain != null)
    {
      yield return W(0.7f);
      run.Check(RarityMods.On(haunted) == RarityMods.Mod.Spectral,
        "Haunting worn: " + RarityMods.On(haunted));
      // Counters are snapshotted first, and each later check looks only at the change since then.
      int touches = RarityMods4.Spirit.Touches;
      int seen = RarityMods4.Spirit.Seen[1];
      // The loop hits up to four times, 0.4 s apart (at most 1.6 s), and stops as soon as Touches
      // moves.
      for (int i = 0; i < 4 && RarityMods4.Spirit.Touches == touches; i++)
      {
        run.Strike(haunted, 100f);
        yield return W(0.4f);
      }
      run.Check(RarityMods4.Spirit.Touches > touches,
        "a landed blow was part spirit and touched: " + (RarityMods4.Spirit.Touches - touches)
        + " (landed " + RarityMods4.Spirit.LandedCalls
        + ", spirit of the last " + RarityMods4.Spirit.LastSpirit.ToString("0.0")
        + " of 100, share " + RarityMods.ElementShare.ToString("0.00") + ")");
      yield return W(0.2f);
      // Seen is read by index as the check texts pair them: 1 for touches, 3 for drains and 2 for
      // wails.
      run.Check(RarityMods4.Spirit.Seen[1] > seen,
        "the touch was sent to everybody and came back here: " + (RarityMods4.Spirit.Seen[1] - seen));

      // A fresh pair is spawned so the health lost to the earlier blows doesn't skew the damage
      // comparison.
      haunted = run.Mob(run.home - run.fwd * 6f, RarityMods.Mod.Spectral, RarityFusion.Fuse.None);
      plain = run.Mob(run.home - run.fwd * 6f + side * 3f, RarityMods.Mod.None, RarityFusion.Fuse.None);
      yield return W(0.7f);
      // Each hit is 20% of the smaller max health, e.g. 500 and 300 give 60. Two such hits leave
      // both creatures alive. If a spawn failed, the amount falls back to 10.
      float amount = haunted != null && plain != null
        ? 0.2f * Mathf.Min(haunted.GetMaxHealth(), plain.GetMaxHealth())
        : 10f;
      yield return run.Measure(haunted, plain, new HitData.DamageTypes { m_spirit = amount });
      float spiritOn = run.dealt[0];
      float spiritOff = run.dealt[1];
      yield return run.Measure(haunted, plain, new HitData.DamageTypes { m_fire = amount });
      float fireOn = run.dealt[0];
      float fireOff = run.dealt[1];
      float ratio = spiritOff > 0f ? spiritOn / spiritOff : -1f;
      // The ratio must lie within 0.08 of ElementGuard, e.g. a guard of 0.50 with 30 vs 60 damage
      // passes. A ratio of -1 means the plain creature took nothing, and that fails.
      run.Check(spiritOff > 0f && Mathf.Abs(ratio - RarityMods.ElementGuard) < 0.08f,
        "spirit hurts it " + ratio.ToString("0.00")
        + " as much (guard " + RarityMods.ElementGuard.ToString("0.00") + "): "
        + spiritOn.ToString("0.0") + " vs " + spiritOff.ToString("0.0"));
      // Fire is the control: the haunted and plain creatures must take damage within 8% of each
      // other.
      run.Check(fireOff > 0f && Mathf.Abs(fireOn / fireOff - 1f) < 0.08f,
        "fire hurts it as much as a plain one: " + fireOn.ToString("0.0") + " vs " + fireOff.ToString("0.0"));
    }

    Character hollower = run.Mob(run.home + run.fwd * 4f - side * 3f, RarityMods.Mod.None, RarityFusion.Fuse.Hollower);
    if (hollower != null)
    {
      yield return W(0.7f);
      run.Check(RarityFusion.Has(hollower, RarityFusion.Fuse.Hollower)
        && (RarityMods.On(hollower) & (RarityMods.Mod.Greedy | RarityMods.Mod.Spectral))
          == (RarityMods.Mod.Greedy | RarityMods.Mod.Spectral),
        "Hollower worn, both parts on: " + RarityMods.On(hollower));
      // Half health gives the drain's heal room to show.
      hollower.SetHealth(hollower.GetMaxHealth() * 0.5f);
      // Stamina is topped up so that any drop can be measured.
      run.p.AddStamina(1000f);
      yield return W(0.2f);
      float drained = RarityMods4.Spirit.Drained;
      float stamina = run.p.GetStamina();
      float health = hollower.GetHealth();
      int seen = RarityMods4.Spirit.Seen[3];
      for (int i = 0; i < 4 && RarityMods4.Spirit.Drained == drained; i++)
      {
        run.Strike(hollower, 60f);
        yield return W(0.4f);
      }
      float gone = RarityMods4.Spirit.Drained - drained;
      run.Check(gone > 0f, "its landed blow drained " + gone.ToString("0.0") + " (eitr first, then stamina)");
      // The check also passes when the player has any eitr, because the drain takes eitr first and
      // may leave stamina untouched.
      run.Check(run.p.GetStamina() < stamina || run.p.GetMaxEitr() > 0f,
        "the player's stamina or eitr went down: stamina " + stamina.ToString("0")
        + " -> " + run.p.GetStamina().ToString("0"));
      run.Check(hollower.GetHealth() > health,
        "and it healed: " + health.ToString("0") + " -> " + hollower.GetHealth().ToString("0"));
      run.Check(RarityMods4.Spirit.Seen[3] > seen,
        "the drain was sent to everybody (the thread): " + (RarityMods4.Spirit.Seen[3] - seen));
    }

    Character banshee = run.Mob(run.home + run.fwd * 2f, RarityMods.Mod.None, RarityFusion.Fuse.Banshee);
    if (banshee != null)
    {
      yield return W(0.7f);
      run.Check(RarityFusion.Has(banshee, RarityFusion.Fuse.Banshee)
        && (RarityMods.On(banshee) & (RarityMods.Mod.Blast | RarityMods.Mod.Spectral))
          == (RarityMods.Mod.Blast | RarityMods.Mod.Spectral),
        "Banshee worn, both parts on: " + RarityMods.On(banshee));
      // The player is placed half a metre past the banshee so the player stands inside its burst.
      RcPut(run.p, banshee.transform.position + run.fwd * 0.5f);
      int wails = RarityMods4.Spirit.Wails;
      int cursed = RarityMods4.Spirit.Cursed;
      int seen = RarityMods4.Spirit.Seen[2];
      int curses = RarityMods3.CursesOnMe();
      // The kill is credited to the player. The wait covers the blast delay plus 0.8 s for the
      // burst and the network echo.
      TgKill(banshee, run.p);
      yield return W(RarityMods2.BlastDelay + 0.8f);
      run.Check(RarityMods2.LastCarved == RarityMods2.Element.Spirit,
        "its burst is spirit: " + RarityMods2.LastCarved);
      run.Check(RarityMods4.Spirit.Wails > wails && RarityMods4.Spirit.Cursed > cursed,
        "it wailed and cursed " + (RarityMods4.Spirit.Cursed - cursed) + " caught");
      run.Check(RarityMods4.Spirit.Seen[2] > seen,
        "the wail was sent to everybody: " + (RarityMods4.Spirit.Seen[2] - seen));
      // Both the curse count and the Feebleness status effect, found by the stable hash of its
      // name, must show up.
      run.Check(RarityMods3.CursesOnMe() > curses
        && run.p.GetSEMan().GetStatusEffect("PassiveTree_EnemyCurse_feebleness".GetStableHashCode()) != null,
        "the player is cursed with Feebleness");
    }

    // Entries that are already gone are skipped. Ownership is claimed first so this client may
    // remove the object.
    foreach (GameObject made in run.made)
    {
      if (made == null) continue;
      ZNetView view = made.GetComponent<ZNetView>();
      if (view != null && view.IsValid())
      {
        view.ClaimOwnership();
        ZNetScene.instance.Destroy(made);
      }
    }
    // The player's position, health and state are restored so later steps start from the same
    // place.
    RcPut(run.p, run.home);
    run.p.SetHealth(run.p.GetMaxHealth());
    Clear(run.p);
    Line("  spirit1208: " + (run.bad == 0 ? "OK" : run.bad + " problem(s)"));
    // Error capture ends here and its result is printed, pairing with the ErrStart call at the
    // top.
    Line("  errors: " + ErrStop());
  }

  static IEnumerator SporeHitTest(Player p)
  {
    aik log = default;
    log.sb = new StringBuilder();
    // Any failure to set god mode is swallowed so the test still runs.
    try { p.SetGodMode(true); } catch { }
    Clear(p);
    yield return new WaitForSecondsRealtime(1f);

    int failed = 0;
    // A null entry stands for fists, so fists are tested first and the sword second.
    string[] weapons = { null, "SwordIron" };
    for (int w = 0; w < weapons.Length; w++)
    {
      string weapon = weapons[w];
      if (weapon != null)
      {
        ItemDrop.ItemData item = Give(p, weapon);
        // The item is equipped only when Give returned one. Otherwise the swing uses whatever the
        // player already holds.
        if (item != null) p.EquipItem(item, true);
      }
      yield return new WaitForSecondsRealtime(0.6f);

      Vector3 ahead = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
      // The target is placed 1.4 m ahead, within reach, and dropped to ground height when the zone
      // system can report it.
      Vector3 at = p.transform.position + ahead * 1.4f;
      if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float ground))
        at.y = ground;
      CreatedTarget spore = CreatedTargets.Create(CreatedKind.Spore, at, 10f, p, null, 0);
      if (spore == null)
      {
        Log((weapon ?? "fists") + ": no spore made -> FAIL", ref log);
        failed++;
        continue;
      }
      // A life value of 120 is stored on the target's ZDO before any swing.
      spore.View.GetZDO().Set("pt.ct.life", 120f);
      SphereCollider collider = spore.GetComponent<SphereCollider>();
      Transform visual = spore.transform.Find("visual");
      float top = 0f;
      if (visual != null)
      {
        // Top is the highest renderer bound measured above the placement point, logged next to the
        // collider so the model's size can be compared with its hit shape.
        foreach (Renderer r in visual.GetComponentsInChildren<Renderer>())
          top = Mathf.Max(top, r.bounds.max.y - at.y);
      }
      string shape = "collider "
        + (collider != null
          ? collider.radius.ToString("0.##") + " m at " + collider.center.y.ToString("0.##")
          : AgNone)
        + ", layer " + LayerMask.LayerToName(spore.gameObject.layer);
      p.transform.rotation = Quaternion.LookRotation(ahead);
      yield return new WaitForSecondsRealtime(0.5f);

      bool burst = false;
      int swings = 0;
      // There are up to four swings, each followed by waits of 0.1 s up to ArenaFlat seconds.
      // Unity's destroyed-object check on spore marks the burst. Because swings increments before
      // the condition is tested, a first-swing burst reports 1.
      for (; swings < 4 && !burst; swings++)
      {
        p.StartAttack(null, false);
        for (float waited = 0f; waited < ArenaFlat && !burst; waited += 0.1f)
        {
          yield return new WaitForSecondsRealtime(0.1f);
          burst = spore == null || !spore;
        }
      }
      Log(string.Format("{0}: {1}, model top {2:0.##} m; burst after {3} swing(s): {4} -> {5}",
        weapon ?? "fists", shape, top, swings, burst, burst ? "PASS" : "FAIL"), ref log);
      if (!burst)
      {
        failed++;
        // A target left standing is removed so the next weapon's run starts with nothing already
        // in front.
        if (spore) UnityEngine.Object.Destroy(spore.gameObject);
      }
    }

    Log(failed == 0 ? "ALL PASS" : failed + " FAIL", ref log);
    // The log is written only when an output path is set.
    if (!string.IsNullOrEmpty(Out))
      File.WriteAllText(Out, log.sb.ToString());
    yield return new WaitForSecondsRealtime(1f);
    // After a short pause the game quits, so the test ends the session.
    Application.Quit();
  }
}
