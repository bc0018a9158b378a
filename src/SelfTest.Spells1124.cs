/*
 * Runs a coroutine that places an On Hit gem at grid cell (0,0) and a linked gem at (1,0), then
 * checks each linked skill the same way. It tops up the On Hit gem's energy, fires one synthetic
 * melee hit and waits. It then compares the change in eitr, stamina and the trigger counters
 * against the linked gem's cost, allowing 0.6 of slack. Each check goes through Ac, and failures
 * are tallied in acBad. The board string is captured before any change, and the finally block puts
 * it back even if the step ends early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using PassiveTree.RangedGroup;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
/// Live test of an On Hit gem beside a spell, curse or ground gem: the On Hit gem reserves the
/// linked gem's cost and, when full, casts it on a melee hit. The board is restored afterwards.
private static IEnumerator Spells1124Step(Player p)
{
  // ErrStart pairs with ErrStop in the summary line, so only errors logged during this step are
  // reported.
  ErrStart();
  // Reset so the closing summary counts only this step's failed checks.
  acBad = 0;
  Clear(p);
  // Large stamina and eitr pools let each cast be paid in full, so the drop in eitr can be
  // compared with the gem's cost.
  Rows(new Mod(Stat.MaxStaminaFlat, 500f), new Mod(Stat.MaxEitrFlat, 600f));
  p.SetGodMode(true);
  PinSkillRoll();
  yield return ToArena(p);
  // Captured before any Populate call; the finally block reparses it, or builds a fresh board when
  // it was null.
  string run = GemPlayer.Raw; var adds = new List<Character>();
  // Cells (0,0), (1,0) and (2,0) form a row; the checks confirm the links through the nodes' Input
  // references rather than by position.
  var back = GbAt(0, 0);
  var next1
    = GbAt(
      1,
      0);
  var holder = GbAt(2, 0);

  // Increased after every synthetic hit, so no two hits passed to MeHit share a value.
  var arenaW = 824000;
  try
  {
    // Cleared again in the finally block.
    GemPlayer.CombatLockOff = true;
    var club = Give(p, "Club");
    var blade = Give(p, "SwordIron");
    var staff = Give(p, "StaffFireball");
    var ward = Give(p, "PT_StaffBloodSeal");

    // 1. On Hit beside Fireball: it feeds Fireball and reserves its cost.
    yield return W(ArenaBumpsMax);
    yield return Populate(new[] { (back.Id, "activate-hit") });
    yield return Wield(p, club, 4f);
    yield return Live(p, staff, "spell-fireball");
    var scheme = GemPlayer.Scheme;
    var gInput = scheme.Nodes[back.Id];
    // The Fireball gem may not become active. On a miss, the dormant entries are printed and yield
    // break ends the step, but the finally block still restores the board.
    var gMeta = scheme.Nodes.TryGetValue(next1.Id, out var tm) ? tm : null;
    if (gMeta == null)
    {
      Ac(false, "Fireball beside the meta gem: not on the board (" + string.Join(AgComma, scheme.Dormant.Select(kv => kv.Key + " " + kv.Value).ToArray()) + ")");
      yield break;
    }
    else
    {
      var cost = SpellGems.Cost(gMeta);
      // Passes only if the linked gem's Input is the On Hit node and its reserve matches the cost,
      // while the club's own attack is not turned into a staff spell.
      Ac(ReferenceEquals(gMeta.Input, gInput) && !GemTechniques.ByHand(gMeta) && cost > 0f && Mathf.Abs(gInput.Reserve - cost) < 0.6f && !StaffSpells.Is(club.m_shared.m_attack), $"On Hit beside Fireball feeds it (not by hand), reserves its cost {gInput.Reserve:0.#} (the staff's cast: {cost:0.#}); the club's attack stays its own");
      var foe = GbFoe(p, 8f, 0f); adds.Add(foe);
      yield return W(0.5f);

      // 2. A full On Hit gem casts Fireball on a club hit; with a sword it waits.
      SpAim(p, foe); p.AddEitr(600f);
      var e0 = p.GetEitr(); var s0 = p.GetStamina(); var h0 = foe.GetHealth(); var casts0 = StaffSpells.TriggeredCasts;
      var hits0 = StaffSpells.Hits;
      // Filling the energy to Full lets this one hit trigger the cast.
      MetaEnergy.Set(gInput, MetaEnergy.Full(gInput));
      GemRuntime.Fire(MeHit(p, foe, club, arenaW++));
      // Measured straight after Fire and before the wait, so the check expects the cost to be
      // drawn during the Fire call itself.
      var spent = e0 - p.GetEitr();
      // Waits up to 3 seconds for the projectile to register a hit.
      yield return SpWait(() => hits0 < StaffSpells.Hits, 3f);
      Ac(StaffSpells.TriggeredCasts == casts0 + 1 && Mathf.Abs(spent - cost) < 0.6f && s0 - p.GetStamina() < 1f, $"the meta gem cast Fireball with the club: casts +{StaffSpells.TriggeredCasts - casts0} ({StaffSpells.LastTriggered}), eitr {spent:0.#}, stamina {s0 - p.GetStamina():0.#}");
      Ac(StaffSpells.Hits > hits0 && foe.GetHealth() < h0, $"the fireball struck as a spell blow: {h0 - foe.GetHealth():0} damage, types {SpTypes(StaffSpells.LastHit)} (shot carried {GemRuntime.LastShotCarried:0.#}: {GemRuntime.LastShotFlight})");

      yield return W(0.5f);
      yield return Wield(p, blade, 4f);
      // Looked up again after wielding, so the checks read the node in the current scheme.
      gInput = GemPlayer.Scheme.Nodes[back.Id];
      e0 = p.GetEitr(); casts0 = StaffSpells.TriggeredCasts;
      MetaEnergy.Set(gInput, MetaEnergy.Full(gInput));
      GemRuntime.Fire(MeHit(p, foe, blade, arenaW++));
      yield return W(ArenaBumpsMax);
      // With a sword the energy must stay above 99% full and no eitr may be spent, which shows the
      // cast is held back.
      Ac(StaffSpells.TriggeredCasts == casts0 && e0 - p.GetEitr() < 0.6f && MetaEnergy.Fill(gInput) > 0.99f, $"with a sword Fireball waits: casts +{StaffSpells.TriggeredCasts - casts0}, eitr {e0 - p.GetEitr():0.#}, energy {MetaEnergy.Fill(gInput):P0}");

      // 3. Blood Ward beside On Hit: cast with a sword, and the ward stays without a staff in hand.
      yield return Unlive(p, staff, "spell-fireball");
      yield return Live(p, ward, "spell-blood-ward");
      gInput = GemPlayer.Scheme.Nodes[back.Id];
      gMeta = GemPlayer.Scheme.Nodes[next1.Id];
      casts0 = StaffSpells.TriggeredCasts;
      e0 = p.GetEitr();
      MetaEnergy.Set(gInput, MetaEnergy.Full(gInput));
      GemRuntime.Fire(MeHit(p, foe, blade, arenaW++));
      yield return SpWait(() => AppliedWard.LeftOn(p) > 0f, 2f);
      Ac(StaffSpells.TriggeredCasts == casts0 + 1 && AppliedWard.LeftOn(p) > 0f && SpellGems.Cost(gMeta) > 0f && Mathf.Abs(e0 - p.GetEitr() - SpellGems.Cost(gMeta)) < 0.6f, $"the meta gem cast Blood Ward with a sword: the ward on you {AppliedWard.LeftOn(p):0}, eitr {e0 - p.GetEitr():0.#} (cost {SpellGems.Cost(gMeta):0.#})");
      // The ArenaFlat wait lets time pass, proving the ward is not removed once the staff is gone.
      yield return W(ArenaFlat);
      Ac(AppliedWard.LeftOn(p) > 0f, $"no staff in hand, the triggered ward stays ({AppliedWard.LeftOn(p):0})");

      // 4. Curse Cast with a curse beside it, then Hallowed Ground: both cast on a sword hit.
      yield return Unlive(p, ward, "spell-blood-ward");
      // The gem at (2,0) links to Curse Cast, which supplies the curse that Curse Cast fires.
      yield return Populate(new[] { (back.Id, "activate-hit"), (next1.Id, "tech-curse-cast"), (holder.Id, "curse-time") });
      scheme = GemPlayer.Scheme;
      gInput = scheme.Nodes[back.Id];
      gMeta = scheme.Nodes[next1.Id];
      var cB = scheme.Nodes[holder.Id];
      // A null CurseOf shows the curse gem did not replace the staff's alternative attack.
      Ac(ReferenceEquals(gMeta.Input, gInput) && ReferenceEquals(cB.Input, gMeta) && !GemTechniques.ByHand(gMeta) && StaffCurse.CurseOf(Progress.Current?.Stats) == null && Mathf.Abs(gInput.Reserve - SpellGems.Cost(gMeta)) < 0.6f, $"On Hit beside Curse Cast feeds it, the curse beside it its curse, the staff's alternative attack not taken over; reserve {gInput.Reserve:0.#}");
      var curse0 = StaffCurse.TriggeredCasts;
      e0 = p.GetEitr();
      MetaEnergy.Set(gInput, MetaEnergy.Full(gInput));
      GemRuntime.Fire(MeHit(p, foe, blade, arenaW++));
      yield return W(ArenaBumpsMax);
      // StartsWith is used because the recorded name only needs to begin with the curse gem's id.
      Ac(StaffCurse.TriggeredCasts == curse0 + 1 && StaffCurse.LastTriggered.StartsWith("curse-time") && Mathf.Abs(e0 - p.GetEitr() - SpellGems.Cost(gMeta)) < 0.6f, $"the meta gem cast the curse with a sword: {StaffCurse.LastTriggered}, eitr {e0 - p.GetEitr():0.#} (cost {SpellGems.Cost(gMeta):0.#})");

      yield return Populate(new[] { (back.Id, "activate-hit"), (next1.Id, "tech-hallowed-ground") });
      gInput = GemPlayer.Scheme.Nodes[back.Id];
      gMeta = GemPlayer.Scheme.Nodes[next1.Id];
      // Both counters must rise by exactly one: a triggered cast that drops exactly one disc.
      var disc0 = SceptreSkills.HallowsTriggered;
      var hall0 = SceptreSkills.Hallows;
      e0 = p.GetEitr();
      var s2 = p.GetStamina();

      MetaEnergy.Set(gInput, MetaEnergy.Full(gInput));
      GemRuntime.Fire(MeHit(p, foe, blade, arenaW++));
      yield return W(ArenaBumpsMax);
      Ac(SceptreSkills.HallowsTriggered == disc0 + 1 && SceptreSkills.Hallows == hall0 + 1 && Mathf.Abs(e0 - p.GetEitr() - SpellGems.Cost(gMeta)) < 0.6f && s2 - p.GetStamina() < 1f, $"the meta gem hallowed the ground with a sword: discs +{SceptreSkills.Hallows - hall0}, eitr {e0 - p.GetEitr():0.#} (cost {SpellGems.Cost(gMeta):0.#}), stamina {s2 - p.GetStamina():0.#}");
      yield return W(1.5f);
    }
  }
  finally
  {
    // Runs on every exit path: it removes spawned foes, restores the board, then invalidates and
    // refreshes the derived gem and attack state before the combat lock is turned back on.
    GbKill(adds.ToArray());
    if (run != null) GemPlayer.TestSet(BoardState.Parse(run));
    else GemPlayer.TestSet(BoardState.Fresh());
    GemPlayer.Invalidate();
    GemRuntime.SchemeChanged();
    AltAttacks.Refresh();
    GemPlayer.CombatLockOff = false;
  }
  Clear(p);
  Rows(Array.Empty<Mod>());
  // Reports OK or the number of failures, plus the errors logged since ErrStart.
  Line("  spells1124: " + (acBad == 0 ? "OK" : acBad.ToString() + " FAIL(s)") + "; errors: " + ErrStop());
}
}
