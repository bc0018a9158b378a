/*
 * Runs three in-game checks in one coroutine: the paired axes' alternative attack, a mace slam
 * that charges the next attack, and ground fissures measured against a training dummy. Each case
 * sets modifier rows and a skill board, equips items, and performs a real attack. It then waits
 * for a counter to move or a timer to run out and compares counters read before and after. The
 * starting board is put back between cases and again in the finally block. Every spawned object
 * goes into one shared list, so that block can destroy leftovers even when a case throws.
 */
using BepInEx;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree {
  public static partial class SelfTest {
    // The interactive cases of the bugs1204a self-test: the pair's alternative attack end to end (2508), Quake and
    // the charged next attack (2518), and fissures cast on a training dummy the way a player does - standing
    // beside one, LOOKING at it - and measured there (2498).
    private static IEnumerator Bugs1204AStep(Player p) {
      ErrStart();
      // Zeroed here because the closing line reports it as this step's failure count, next to the
      // errors that ErrStop returns there.
      acBad = 0;
      // Every restore parses this raw board back. When it is null, a fresh board is used instead.
      var schemeAtStart = Gems.GemPlayer.Raw;
      // Shared by all three cases. An entry may already be destroyed, so each cleanup loop skips
      // nulls.
      var spawned = new List<GameObject>();
      try {
        // --- t2508: the alternative attack, end to end ---
        Clear(p);
        Rows([new Mod(Stat.FreeDualWield), new Mod(Stat.MaxStaminaFlat, 500f), new Mod(Stat.RageGain, 2f)]);
        var pair2 = Give(p, "AxeIron"); // paired: Rage Whirl comes with the pair
        var broken = Give(p, "AxeBronze"); // in the left hand: the Free Dual Wield pair

        // The assertion below expects exactly this layout: the iron axe in the right hand and the
        // bronze one in the left.
        if (pair2 != null) p.EquipItem(pair2);

        yield return W(0.2f);

        if (broken != null) p.EquipItem(broken);

        yield return W(ArenaBumpsMax);
        yield return MbSet(MbBoard("tech-rage-whirl", 1));
        // Pairing is judged on the actual hand slots plus Grips.InPair. The assertion then also
        // requires the main axe's secondary attack to be Rage Whirl.
        var paired = pair2 != null && broken != null && p.m_rightItem == pair2 && p.m_leftItem == broken
                     && Grips.InPair(p, pair2);
        Ac(paired && Gems.MeleeSkillsA.Paired(pair2) && RageWhirl.Is(pair2.m_shared.m_secondaryAttack),
          $"t2508 two one-handed axes in a Free Pair: pair {paired}, paired {(pair2 != null && Gems.MeleeSkillsA.Paired(pair2))}, the main axe's alternative is Rage Whirl {(pair2 != null ? RageWhirl.Is(pair2.m_shared.m_secondaryAttack) : false)}");
        if (broken != null) p.UnequipItem(broken, true); // the lone axe: its alternative is its own
        yield return W(ArenaBumpsMax);

        // Read after the bronze axe is unequipped, so the lone axe must no longer carry Rage
        // Whirl. Re-equipping must bring it back without any board change.
        var loneKeeps = pair2 != null && !RageWhirl.Is(pair2.m_shared.m_secondaryAttack);
        if (broken != null) p.EquipItem(broken);

        yield return W(ArenaBumpsMax);
        bool pairedAgain = pair2 != null && RageWhirl.Is(pair2.m_shared.m_secondaryAttack);
        Ac(loneKeeps && pairedAgain,
          $"t2508 the pair broken: the lone one-handed axe has its own alternative ({loneKeeps}); paired again: Rage Whirl ({pairedAgain}) - no tree change needed");

        // The whirl is tried only when pairing held, because otherwise the secondary attack would
        // not be Rage Whirl.
        if (paired) {
          var whirlFoe = GbFoe(p, 1.6f, 0f);
          if (whirlFoe != null) spawned.Add(whirlFoe.gameObject);

          yield return W(0.4f);

          // Rage and stamina are filled so the attack is not refused for cost. The vortex count is
          // snapshotted so only this attack's vortices count.
          Rage.Gain(20f);
          p.AddStamina(999f);
          var v0 = RageWhirl.Vortices;
          p.StartAttack(null, true);

          // Gives up after 3 seconds. The assertion re-reads the counter, so a timeout shows as a
          // failure instead of a hang.
          yield return Until(() => RageWhirl.Vortices > v0, 3f);

          Ac(RageWhirl.Vortices > v0 && RageWhirl.LastRage > 1f,
            $"t2508 the pair's alternative attack whirls: vortices {RageWhirl.Vortices - v0}, rage spent {RageWhirl.LastRage:0}");
          yield return W(2.5f);
        }

        // Puts the starting board back so the Rage Whirl node does not carry into the Quake case.
        Gems.GemPlayer.TestSet(schemeAtStart != null ? Gems.BoardState.Parse(schemeAtStart) : Gems.BoardState.Fresh());
        Gems.GemPlayer.Invalidate();
        Gems.GemRuntime.SchemeChanged();
        foreach (var g0 in spawned) {
          if (g0 != null) ZNetScene.instance.Destroy(g0);
        }
        spawned.Clear();
        Clear(p);

        // --- t2518: Quake, and the next attack charged ---
        Rows([
          new Mod(Stat.MaxStaminaFlat, 500f),
          new Mod(Stat.ChargeNextAttack) {
            Form = Form.Flat,
            Gates = [Gate.On(Trigger.Hit, 0f, Subject.None)],
            Overs = [Subject.AltAttack]
          }
        ]);
        var mace = Give(p, "MaceIron");

        if (mace != null) p.EquipItem(mace);

        yield return W(ArenaBumpsMax);
        yield return MbSet(MbBoard("tech-quake", 1));

        Ac(mace != null && ClubSkills.Quake.Is(mace.m_shared.m_secondaryAttack), "t2518 the mace's alternative attack is Quake");

        var foe = GbFoe(p, 1.4f, 0f);
        if (foe != null) spawned.Add(foe.gameObject);

        yield return W(0.5f);

        // Clears any charge left from earlier play, so Ready afterwards can only come from this
        // Quake's hit.
        ChargedAttacks.ResetForTest();
        TimedStatus.Hide("ChargedAttack");

        // With no foe, the baseline is 0 and the measured hit stays 0, so the assertion fails.
        var hp0 = foe != null ? foe.GetHealth() : 0f;

        var q0 = ClubSkills.Quakes;
        p.AddStamina(999f);
        p.StartAttack(null, true);

        yield return Until(() => ClubSkills.Quakes > q0, 3f);

        // Lets the blow reach the foe's health before measuring. For example, 100 before and 82
        // after reads as a hit of 18.
        yield return W(0.2f);
        var hit = foe != null ? hp0 - foe.GetHealth() : 0f;
        Ac(ClubSkills.Quakes > q0 && hit > 0 && ChargedAttacks.Ready,
          $"t2518 Quake slammed ({ClubSkills.Quakes - q0}), the foe took {hit:0.#}, the next attack is charged: {ChargedAttacks.Ready} [{ChargedAttacks.Last}]");
        // Keeps the slam from running into the cleanup and the next case.
        yield return UntilIdle(p);
        yield return W(1.5f);

        Gems.GemPlayer.TestSet(schemeAtStart != null ? Gems.BoardState.Parse(schemeAtStart) : Gems.BoardState.Fresh());
        Gems.GemPlayer.Invalidate();
        Gems.GemRuntime.SchemeChanged();
        foreach (var g1 in spawned) {
          if (g1 != null) ZNetScene.instance.Destroy(g1);
        }
        spawned.Clear();
        Clear(p);
        // Only the stamina row stays for the dummy check. The fissure row is added after the
        // sledge is equipped.
        Rows([new Mod(Stat.MaxStaminaFlat, 500f)]);
        yield return W(ArenaBumpsMax);
        // --- t2498: fissures, end to end ---
        var dummyGo2 = ZNetScene.instance.GetPrefab("piece_TrainingDummy");

        if (dummyGo2 == null)
          Line("  t2498: SKIP, no piece_TrainingDummy in this game");
        else {
          // The dummy goes 4 m ahead along the flattened forward direction. It is dropped to
          // ground height when the zone system knows it and is turned to face the player.
          var pos = p.transform.position;
          var fwd2 = p.transform.forward;
          fwd2.y = 0; fwd2.Normalize();

          var dummyPos = pos + fwd2 * 4f;

          if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(dummyPos, out var dg)) dummyPos.y = dg;

          var dummy2 = Object.Instantiate(dummyGo2, dummyPos, Quaternion.LookRotation(-fwd2));
          spawned.Add(dummy2);
          yield return W(0.6f);

          var dummyChar = dummy2.GetComponentInChildren<Character>();
          // the box a fissure's hit uses
          var bodies = new List<KeyValuePair<Character, Collider>>();

          // The box is centred 4.5 m ahead and 0.6 m up and is 4 m long. It therefore spans
          // roughly 2.5 to 6.5 m ahead and must contain the dummy at 4 m.
          if (dummyChar != null)
            SkillBlows.GatherBox(p, p.transform.position + fwd2 * 4.5f + Vector3.up * 0.6f, new Vector3(0.8f, 1.5f, 4f), Quaternion.LookRotation(fwd2), bodies);
          var inBox = bodies.Exists(b => b.Key == dummyChar);
          Ac(dummyChar != null && inBox, $"t2498 a fissure's box finds the training dummy (building layer): {inBox} ({bodies.Count} bodies)");

          if (dummyChar != null) {
            var sledge = Give(p, "SledgeIron");

            if (sledge != null) p.EquipItem(sledge);
            yield return W(ArenaBumpsMax);
            Rows([new Mod(Stat.MaxStaminaFlat, 500f), new Mod(Stat.GroundFissure)]);
            yield return W(ArenaBumpsMax);
            // Facing is forced toward the dummy so the fissures run at it. The counters are
            // snapshotted right after.
            p.transform.rotation = Quaternion.LookRotation(fwd2);
            p.SetLookDir(fwd2);
            var fm0 = JotunHeir.FissuresMade;
            var fr0 = JotunHeir.FissuresRun;
            var fh0 = JotunHeir.RunHits;
            p.AddStamina(999f);
            // The second argument false asks for the primary attack. Two slams follow, each waited
            // out until idle.
            p.StartAttack(null, false);

            yield return W(ArenaBumpsMax);

            yield return UntilIdle(p);

            yield return W(ArenaBumpsMax);
            p.SetLookDir(fwd2);
            p.AddStamina(999f);
            p.StartAttack(null, false);

            yield return W(ArenaBumpsMax);

            yield return UntilIdle(p);

            yield return W(ArenaBumpsMax);
            // Two slams should make at least two fissures, at least one run, and at least one blow
            // landing along it.
            Ac(JotunHeir.FissuresMade - fm0 >= 2 && JotunHeir.FissuresRun > fr0 && JotunHeir.RunHits > fh0,
              $"t2498 two slams on the spot: fissures {JotunHeir.FissuresMade - fm0}, runs {JotunHeir.FissuresRun - fr0}, blows along the fissure {JotunHeir.RunHits - fh0} (the dummy 4 m ahead)");
          }
        }
      } finally {
        // Also runs when a case throws. It destroys what remains, restores the board, refreshes
        // alternative attacks and empties the modifier rows.
        foreach (var g in spawned) {
          if (g != null) ZNetScene.instance.Destroy(g);
        }
        Gems.GemPlayer.TestSet(schemeAtStart != null ? Gems.BoardState.Parse(schemeAtStart) : Gems.BoardState.Fresh());
        Gems.GemPlayer.Invalidate();
        Gems.GemRuntime.SchemeChanged();
        AltAttacks.Refresh();

        Rows(System.Array.Empty<Mod>());
      }
      Line("  bugs1204a: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }
  }
}
