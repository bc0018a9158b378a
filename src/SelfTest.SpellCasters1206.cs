/*
 * Runs one coroutine step of the self-test that checks how a socketed Fireball behaves with
 * different casters. It raises stamina and eitr, moves the player to the arena and swaps in a
 * fully unlocked gem board with the Fireball at cell (0,0). It then spawns a dummy and casts the
 * spell several ways: from the fire staff alone, from the fire staff with Wide Echo in cell (1,0),
 * from a frost staff, from a sceptre's secondary attack, and through an On Hit gem. Each board
 * change is followed by the same TestSet, Invalidate and SchemeChanged calls, so the live scheme
 * is rebuilt before the next read. The static TestAim, ForceAlt and CombatLockOff flags, the
 * PlayerController, the dummies and the previous board are all put back in the finally block, even
 * when a check ends the step early. Failures are counted in acBad and reported in one summary
 * line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
  public static partial class SelfTest
  {
        // The spell casters in the arena: the Fireball on the fire staff keeps its burst's own area and
        // counts Wide Echo beside it once; a frost staff casts it by its attack and a sceptre by its
        // alternative attack; Ice Shards fits the casters but not a club; its plain tooltip leaves the
        // cast lines to Alt; and On Hit beside it fires it from a sceptre's hit.
        private static IEnumerator SpellCasters1206Step(Player p)
        {
      // ErrStart opens the error watch that ErrStop reads back in the summary line, and acBad is
      // zeroed so that the summary counts only this step's failures.
      ErrStart();
      acBad = 0;
      // These are flat rows of 500 stamina and 600 eitr, the same amounts that each cast below
      // tops up; the parameterless Rows() call in the finally block is what follows them.
      var clear = new Mod[] { new Mod(Stat.MaxStaminaFlat, 500f), new Mod(Stat.MaxEitrFlat, 600f) };
      Clear(p); Rows(clear);
      p.SetGodMode(true);
      PinSkillRoll();
      yield return ToArena(p);
      // The raw board from before the test is kept for the finally block, which falls back to a
      // fresh board when it is null.
      var prevScheme = GemPlayer.Raw;
      // Every dummy added here is destroyed in the finally block, including when a check exits
      // early.
      var kept = new List<Character>();
      try
      {
        var s = BoardState.Fresh();
        // Every cell is unlocked so that GbAt(0,0) and GbAt(1,0) can both hold gems no matter what
        // the player had unlocked.
        foreach (var c in GemBoard.Cells) s.Unlocked.Add(c.Id);
        GemPlayer.TestSet(s); GemPlayer.Invalidate(); GemRuntime.SchemeChanged(); ItemGrants.Forget();
        GemPlayer.CombatLockOff = true;          // see SpellSelfTest
        yield return W(ArenaBumpsMax);                                // the last home's bump-outs, out

        var fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
        // The loop tries 16 headings 22.5 degrees apart, starting from the current facing. A
        // heading is skipped if a ray at eye height or at 0.5 m hits a solid within ArenaRadius,
        // and if all 16 are blocked fwd keeps the original facing.
        for (int r = 0; r < 16; r++)                                  // an open line to throw across
        {
          var d = Quaternion.AngleAxis(22.5f * r, Vector3.up) * fwd;
          if (Physics.Raycast(p.GetEyePoint(), d, ArenaRadius, RecallThrow.Solids, QueryTriggerInteraction.Ignore)
              || Physics.Raycast(p.transform.position + Vector3.up * 0.5f, d, ArenaRadius, RecallThrow.Solids, QueryTriggerInteraction.Ignore)) continue;
          fwd = d; break;
        }
        p.transform.rotation = Quaternion.LookRotation(fwd);
        // ... and the test's own aim stays put, so the check is not riding the turn the real player
        // makes the moment the cast ends.
        var pc0 = p.GetComponent<PlayerController>(); if (pc0) pc0.enabled = false;
        // The yaw is set to the chosen heading and the pitch to 0, so every later SpAim starts
        // from a level aim.
        p.m_lookYaw = Quaternion.LookRotation(fwd);
        p.m_lookPitch = 0f;
        var fireball = GemCatalog.Find("spell-fireball");
        var fSpell = StaffSpells.Of(fireball);
        var embers = Give(p, "StaffFireball");
        var rime = Give(p, "PT_StaffRime");
        var sceptre = Give(p, "PT_SceptrePious");
        var club = Give(p, "Club");
        yield return W(0.5f);
        // A yield break here still runs the finally block, so the player's state is restored even
        // when no check runs.
        if (fireball == null || fSpell == null || embers == null || rime == null || sceptre == null) { Ac(false, "no Fireball, staves or sceptre"); yield break; }

        var fuid = ItemGrants.UidOf(embers);
        // The Fireball is moved by a "home:" plus gem id plus "@" plus item uid address, and Move
        // returns null on success or a message that the next check prints.
        var grantAim = "home:" + fireball.Id + "@" + fuid;
        var c00 = GbAt(0, 0);
        Cell wcell = GbAt(1, 0);
        // FireNode is looked up again each time it is called because every TestSet rebuilds the
        // scheme's nodes.
        Gems.Node FireNode() => GemPlayer.Scheme.Nodes.TryGetValue(c00.Id, out var n) ? n : null;
        // The missile radius is used when it is above 0.1 m; otherwise the blast radius is used.
        float Burst() => StaffSpells.LastShotRadius > 0.1f ? StaffSpells.LastShotRadius : StaffSpells.LastBlastRadius;
        var moved = GemPlayer.Move(grantAim, c00.Id);
        yield return W(ArenaBumpsMax);
        Ac(moved == null, "the Fireball onto the board: " + (moved ?? "ok"));

        // Its shot area is its own: no AreaPct row of its own on the burst.
        Ac(!fireball.Own.Any(r => r.Key == Stat.AreaPct) && Mathf.Abs(fSpell.AreaBase - 1.15f) < 0.001f,
          $"its area is its burst's own: base ×{fSpell.AreaBase:0.##}, own rows [{string.Join(AgComma, fireball.Own.Select(r => r.Key.ToString()).ToArray())}] (no AreaPct)");

        // A dummy in reach, standing free of the walls so nothing ends the cast short.
        var foe = ArFoe(p, fwd, 10f);
        kept.Add(foe);
        yield return W(0.6f);

        // The staff on its own, then with Wide Echo beside it: the measured burst against the card's.
        SpellGems.TestAim = foe;
        Projectile pr = null;
        float radius0 = 0f;
        // Pass 0 casts with no supports; pass 1 first adds a rank-1 Wide Echo at (1,0). The prefab
        // line is printed only on the first pass, while pr is still null.
        for (int attempt = 0; attempt < 2; attempt++)
        {
          if (attempt == 1)
          {
            var wide = GemPlayer.State.Copy();
            wide.Cells[wcell.Id] = new GemInstance { Def = GemCatalog.Find("wide"), Iid = GemInstance.NewIid(), Rank = 1, Rev = 3 };
            GemPlayer.TestSet(wide); GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
            yield return W(0.4f);
          }
          yield return Wield(p, embers, 4f);
          yield return SpWait(() => embers.m_equipped, 2f);
          yield return W(ArenaBumpsMax);
          if (pr == null)
          {
            pr = embers.m_shared.m_attack?.m_attackProjectile?.GetComponent<Projectile>();
            var aoe = pr?.m_spawnOnHit != null ? pr.m_spawnOnHit.GetComponent<Aoe>() : null;
            Line($"  the fireball's prefab: projectile area {(pr ? pr.m_aoe : -1f):0.##} m, its blast {(aoe ? aoe.m_radius : -1f):0.##} m, telegraph {fSpell.Reach:0.##} m");
          }
          var wide0 = FireNode();
          bool linked0 = wide0 != null && wide0.Supports.Any(n => n.Def.Id == "wide");
          float burst0 = StaffSpells.Radius(fSpell, wide0, embers);
          // Both radii are zeroed and the hit count is snapshotted, so the reading and the wait
          // below come only from this cast.
          StaffSpells.LastShotRadius = 0f; StaffSpells.LastBlastRadius = 0f;
          foe.SetHealth(20000f);                                      // out of the kill's way
          int hits0 = StaffSpells.Hits;
          p.AddEitr(600f);                                            // the Fireball's cost and then some
          SpAim(p, foe);
          p.StartAttack(null, false);
          yield return SpWait(() => StaffSpells.Hits > hits0, 4f);
          yield return SpWait(() => p.IsDead() || p.InAttack() || EquipScript.IsAttackHeavy(p), 3f);
          yield return W(ArenaBumpsMax);                              // the hit fault-watch is read after the fight's slice
          float burst1 = Burst();
          var budget = GemText.Radius(fireball, wide0 != null ? wide0.Rank : 1, c00.Id);
          // The check passes when the burst is over 0.1 m and within 0.05 m of StaffSpells.Radius,
          // when the tooltip row is the explosion radius and its text contains that radius
          // formatted with invariant culture (2.34 becomes "2.3"), and, on pass 1, when Wide Echo
          // is linked to the node.
          bool same0 = burst1 > 0.1f && Mathf.Abs(burst1 - burst0) < 0.05f && budget.HasValue
            && budget.Value.Key == L.Id("gem.prop.radius-blast", "Explosion radius") && budget.Value.Value.Contains(burst0.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))
            && (attempt == 0 || linked0);
          Ac(same0, $"{(attempt == 0 ? "no supports" : "Wide Echo beside it (linked " + linked0 + ")")}: the fight's burst {burst1:0.##} m (shot {StaffSpells.LastShotRadius:0.##}, blast {StaffSpells.LastBlastRadius:0.##}), the card {burst0:0.##} m «{(budget.HasValue ? budget.Value.Key + ": " + budget.Value.Value : "-")}»");
          if (attempt == 0) { radius0 = burst1; continue; }
          // With Wide Echo beside it the area grows once, not twice.
          float baseShot = radius0 / 1.15f;
          float gain = wide0 != null ? wide0.Mods.AreaInc : 0f;
          Ac(burst1 > radius0 + 0.01f && Mathf.Abs(burst1 - baseShot * 1.15f * (1f + gain)) < 0.05f,
            $"the area is not counted twice: base {baseShot:0.##} m; now {radius0:0.##} -> {burst1:0.##} m with Wide Echo (+{gain * 100f:0}%), before the move it would be {baseShot * 1.15f:0.##} -> {baseShot * (1.15f + gain):0.##} m; twice would be {baseShot * 1.15f * (1.15f + gain):0.##} m");
          // Wide Echo is removed at the end of pass 1, so the frost staff and sceptre checks see
          // the Fireball with no supports.
          var noSup = GemPlayer.State.Copy(); noSup.Cells.Remove(wcell.Id);                           // ... and what the staff is without it
          GemPlayer.TestSet(noSup); GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
          yield return W(0.4f);
        }
        yield return Wield(p, rime, 4f);
        yield return SpWait(() => rime.m_equipped, 2f);
        yield return W(ArenaBumpsMax);

        // A staff of frost casts the Fireball by its own attack, with none of its frost or pierce
        // mixed into the Fireball's damage.
        {
          var fireNode = FireNode();
          // This is the damage worked out with the Rimestaff. When there is no node it stays
          // default, where every type is zero.
          var cost0 = fireNode == null ? default(HitData.DamageTypes) : SpellGems.Base(fireNode, rime, p);
          var fc0 = StaffSpells.ForeignCasts;
          p.AddEitr(600f);
          SpAim(p, foe);
          p.StartAttack(null, false);
          yield return SpWait(() => StaffSpells.ForeignCasts > fc0, 3f);
          yield return SpWait(() => p.IsDead() || p.InAttack() || EquipScript.IsAttackHeavy(p), 3f);
          var ownSpell = StaffSpells.OfAttack(rime.m_shared.m_attack);

          // The cast must count exactly one foreign cast with a Fireball id, and its damage may
          // carry no frost and no pierce.
          Ac(ownSpell?.Id == "spell-fireball" && StaffSpells.ForeignCasts == fc0 + 1 && StaffSpells.LastForeign.StartsWith("spell-fireball")
            && cost0.m_frost <= 0f && cost0.m_pierce <= 0f,
            $"a frost staff casts the Fireball: casts {StaffSpells.ForeignCasts - fc0} ({StaffSpells.LastForeign}); its damage off the Rimestaff - fire {cost0.m_fire:0.#}, blunt {cost0.m_blunt:0.#}, frost {cost0.m_frost:0.#}, pierce {cost0.m_pierce:0.#} (want no frost, no pierce)");
        }

        yield return Wield(p, sceptre, 4f);
        yield return SpWait(() => sceptre.m_equipped, 2f);
        yield return W(ArenaBumpsMax);

        // A sceptre casts it by its alternative attack, and its own attack stays its own.
        {
          var attack = sceptre.m_shared.m_secondaryAttack;
          var fc0 = StaffSpells.ForeignCasts;
          p.AddEitr(600f); p.AddStamina(500f);
          SpAim(p, foe);
          // True selects the secondary attack, which is why stamina is also topped up for this
          // cast.
          p.StartAttack(null, true);
          yield return SpWait(() => StaffSpells.ForeignCasts > fc0, 3f);
          yield return SpWait(() => p.IsDead() || p.InAttack() || EquipScript.IsAttackHeavy(p), 3f);
          var altSpell = StaffSpells.OfAttack(attack);
          // The primary attack must not be a spell attack, and exactly one foreign cast must be
          // counted.
          Ac(altSpell?.Id == "spell-fireball" && !StaffSpells.Is(sceptre.m_shared.m_attack) && StaffSpells.ForeignCasts == fc0 + 1,
            $"a sceptre casts the Fireball by its alternative attack ({(altSpell?.Id ?? AgNone)}), its blow stays its own ({(AltAttacks.MadeBy(sceptre.m_shared.m_attack)?.Id ?? "own")}); casts {StaffSpells.ForeignCasts - fc0} (want 1)");
        }

        // Ice Shards is cast by hand with the fire staff, the sceptre and the frost staff, and a club
        // does not fit.
        {
          var ice = GemCatalog.Find("ice-shards");
          // A club that was not given counts as a pass for the club part of this check.
          bool fits = ice != null && SpellGems.MayCast(ice, embers) && SpellGems.MayCast(ice, sceptre) && SpellGems.MayCast(ice, rime)
            && (club == null || !SpellGems.MayCast(ice, club));
          Ac(fits, $"Ice Shards by hand: fire staff {SpellGems.MayCast(ice, embers)}, sceptre {SpellGems.MayCast(ice, sceptre)}, frost staff {SpellGems.MayCast(ice, rime)}, club {(club == null ? "-" : SpellGems.MayCast(ice, club).ToString())} (want true, true, true, false); «{SpellGems.ToolWords(ice)}»");
        }

        // Its plain tooltip: the cast lines are its Alt toggle's to show.
        {
          var ice = GemCatalog.Find("ice-shards");
          var takes = L.Id("gem.prop.takes", "Takes from the weapon");
          var with = L.Id("gem.prop.cast-with", "Cast by hand with");
          var plain = GemText.Properties(ice, 1, null).ToList();
          UI.ItemTooltip.ForceAlt = true;
          List<KeyValuePair<string,string>> alt;
          // The try/finally clears ForceAlt even if Properties throws, so later tooltip reads are
          // not stuck in Alt mode.
          try { alt = GemText.Properties(ice, 1, null).ToList(); } finally { UI.ItemTooltip.ForceAlt = false; }
          Ac(!plain.Any(kv => kv.Key == takes || kv.Key == with) && alt.Any(kv => kv.Key == takes) && alt.Any(kv => kv.Key == with),
            $"plain hover: [{string.Join("; ", plain.Select(kv => kv.Key).ToArray())}]; Alt: [{string.Join("; ", alt.Select(kv => kv.Key).ToArray())}]");
        }

        // On Hit beside the Fireball: a sceptre's hits on the dummy fire it.
        BoardState keep = null;
        {
          keep = GemPlayer.State.Copy();
          // The On Hit gem takes Wide Echo's cell at (1,0), next to the Fireball.
          keep.Cells[wcell.Id] = new GemInstance { Def = GemCatalog.Find("activate-hit"), Iid = GemInstance.NewIid(), Rank = 1, Rev = 3 };
          GemPlayer.TestSet(keep); GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
          yield return W(0.4f);
          var wallNode = GemPlayer.Scheme.Nodes.TryGetValue(wcell.Id, out var wn) ? wn : null;
          var casts0 = StaffSpells.TriggeredCasts;

          // The foe stands close in front, so every swing reaches it.
          foe.transform.position = p.transform.position + fwd * 1.8f;
          yield return W(ArenaBumpsMax);
          // The loop makes up to six swings and stops as soon as a triggered cast is counted.
          // Before each swing it refills the node's energy to 9999, the dummy's health to 20000,
          // and the player's eitr and stamina.
          for (int i = 0; i < 6 && StaffSpells.TriggeredCasts == casts0; i++)
          {
            if (wallNode != null) MetaEnergy.Set(wallNode, 9999f);
            foe.SetHealth(20000f);
            p.AddEitr(600f); p.AddStamina(500f);
            SpAim(p, foe);
            yield return SwingAt(p, foe.transform.position, false);
            yield return W(0.8f);
          }
          Ac(StaffSpells.TriggeredCasts > casts0 && StaffSpells.LastTriggered.StartsWith("spell-fireball"),
            $"On Hit beside it: a sceptre's hit fired the Fireball {StaffSpells.TriggeredCasts - casts0} time(s) ({StaffSpells.LastTriggered})");
        }
      }
      finally
      {
        SpellGems.TestAim = null; UI.ItemTooltip.ForceAlt = false;
        // Only dummies that still exist and have a valid network view are destroyed.
        foreach (var c in kept) if (c && c.m_nview != null && c.m_nview.IsValid()) ZNetScene.instance.Destroy(c.gameObject);
        var pc = p.GetComponent<PlayerController>(); if (pc) pc.enabled = true;
        GemPlayer.CombatLockOff = false;                               // see SpellSelfTest
        // The previous board is parsed back in, or a fresh one is used when none was saved, and
        // Rows() is called with no arguments.
        Rows(); GemPlayer.TestSet(prevScheme != null ? BoardState.Parse(prevScheme) : BoardState.Fresh()); GemPlayer.Invalidate();
        GemRuntime.SchemeChanged();
        // god mode is switched off again, so the real player does not keep the test's invulnerability.
        p.SetGodMode(false);
        Clear(p);
      }
      // The summary reports OK or the number of failures, followed by the errors ErrStop collected
      // since ErrStart.
      Line("  spellcasters1206: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
