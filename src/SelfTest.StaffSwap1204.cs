/*
 * A scripted arena test, run as a coroutine, that moves one spell gem between staves and checks
 * how each wielded staff's attack behaves. It sets up a fully unlocked test board, gives the
 * player staves, sockets gems with SpDeploy, switches the wielded staff, and fires attacks. Every
 * step depends on the gems and wielded item left by the step before, so the steps must run in this
 * order. Before each attack it snapshots the StaffSpells counters, then compares them afterwards
 * to count casts exactly. The finally block restores the saved board, the controller, the hold
 * flag and the spawned characters when the iterator ends or is disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Gems;

namespace PassiveTree {
  public static partial class SelfTest {
    static IEnumerator StaffSwap1204Step(Player p) {
      ErrStart();
      // acBad is reset here so the summary line at the end counts only the failures from this
      // test.
      acBad = 0;
      // The raised stamina and eitr maxima match the 500 stamina and 600 eitr refills given before
      // each attack.
      Mod[] rows = { new Mod(Stat.MaxStaminaFlat, 500f), new Mod(Stat.MaxEitrFlat, 600f) };
      Clear(p);
      Rows(rows);
      p.SetGodMode(true);
      PinSkillRoll();
      yield return ToArena(p);
      // The player's raw board string is restored in the finally block; if it is null, a fresh
      // board is set instead.
      string saved = GemPlayer.Raw;
      var adds = new List<Character>();
      var thralls = new List<Character>();
      Vector3 aim; GemDef fireballCore;
      try {
        BoardState test = BoardState.Fresh();
        // The test board starts fresh with every cell unlocked.
        foreach (var c in GemBoard.Cells) test.Unlocked.Add(c.Id);
        GemPlayer.TestSet(test); GemPlayer.Invalidate(); GemRuntime.SchemeChanged(); ItemGrants.Forget();
        GemPlayer.CombatLockOff = true;
        yield return W(ArenaBumpsMax);
        // 220. A real cast against a foe 10 m out.
        aim = p.transform.forward; aim.y = 0f; aim.Normalize();
        // Tries 16 headings 22.5° apart, a full circle starting from the player's facing. It keeps
        // the first heading where neither an eye-level ray nor a waist-level ray hits Solids
        // within ArenaRadius. If every heading is blocked, aim stays the original facing.
        for (int i = 0; i < 16; i++) {
          var dir = Quaternion.AngleAxis(22.5f * i, Vector3.up) * aim;
          if (!Physics.Raycast(p.GetEyePoint(), dir, ArenaRadius, RecallThrow.Solids, QueryTriggerInteraction.Ignore) &&
              !Physics.Raycast(p.transform.position + Vector3.up * 0.5f, dir, ArenaRadius, RecallThrow.Solids, QueryTriggerInteraction.Ignore)) { aim = dir; break; }
        }
        p.transform.rotation = Quaternion.LookRotation(aim);
        var pc = p.GetComponent<PlayerController>();
        // With the controller off, the rotation and look set here are not driven by player input;
        // it is re-enabled in the finally block.
        if (pc != null) pc.enabled = false;
        p.m_lookYaw = Quaternion.LookRotation(aim); p.m_lookPitch = 0f;
        fireballCore = GemCatalog.Find("spell-fireball");
        ItemDrop.ItemData embers = Give(p, "StaffFireball");
        ItemDrop.ItemData rime = Give(p, "PT_StaffRime");
        yield return W(0.5f);
        // Gemmed: the Fireball socketed into the Embers.
        string em = SpDeploy(embers, fireballCore);
        yield return W(ArenaBumpsMax);
        // Passes only if the deploy returned a cell id and both staves were given.
        Ac(em != null && embers != null && rime != null,
          "the Staff of Embers' Fireball on the board (" + em + "); a Rimestaff beside it, its own gem at home");
        // The foe stands 10 m along aim. Adding it to adds ensures the finally block destroys it.
        var foe = ArFoe(p, aim, 10f); adds.Add(foe);
        yield return W(0.6f);
        // 222. Round the loop, every Staff of Embers swapped for a Rimestaff, direct: the Rimestaff wears the Fireball.
        SpellGems.TestAim = foe;
        yield return Wield(p, rime, 4f);
        // Waits up to 2 s until the Rimestaff's primary attack is the very same object as one of
        // the Embers' three attacks, which shows the loan has been applied.
        yield return SpWait(() => {
          var a = rime.m_shared.m_attack;
          return a == embers.m_shared.m_attack || a == embers.m_shared.m_secondaryAttack || a == embers.m_shared.m_backstabAttack;
        }, 2f);
        yield return W(ArenaBumpsMax);
        Attack a222 = rime.m_shared.m_attack;
        // The borrowed attack must shoot the same projectile as the Embers' own primary attack.
        Ac(StaffSpells.OfAttack(a222)?.Id == "spell-fireball" && AltAttacks.Borrowed(a222) &&
           a222.m_attackType == Attack.AttackType.Projectile &&
           a222.m_attackProjectile == AltAttacks.OwnPrimary(embers.m_shared).m_attackProjectile,
          $"Rimestaff in hand: its attack is the Fireball borrowed ({StaffSpells.OfAttack(a222)?.Id}, borrowed {AltAttacks.Borrowed(a222)}, {a222.m_attackType}, shot {a222.m_attackProjectile?.name ?? AgNone})");
        // The Staff of Embers in the inventory keeps its own attack, not a borrowed one.
        Attack own222 = embers.m_shared.m_attack;
        // Passes either if the Embers' attack is not a staff spell at all, or if it is an
        // unborrowed projectile attack.
        Ac(!StaffSpells.Is(own222) || (!AltAttacks.Borrowed(own222) && own222.m_attackType == Attack.AttackType.Projectile),
          $"the Staff of Embers in the inventory: not the borrowed raise ({AltAttacks.MadeBy(own222)?.Id ?? "own"}, borrowed {AltAttacks.Borrowed(own222)}, {own222.m_attackType})");
        // 223. It casts the Fireball once: the single cast in the loaned animation; the foe takes it.
        int fc0 = StaffSpells.ForeignCasts;
        p.AddEitr(600f);
        SpAim(p, foe);
        p.StartAttack(null, false);
        yield return SpWait(() => StaffSpells.ForeignCasts > fc0, 3f);
        yield return SpWait(() => !p.InAttack(), 3f);
        Ac(StaffSpells.ForeignCasts == fc0 + 1 && StaffSpells.LastForeign.StartsWith("spell-fireball"),
          $"the Rimestaff casts the Fireball once ({StaffSpells.ForeignCasts - fc0}, {StaffSpells.LastForeign})");
        // 224. The Staff of Embers attacks: its own call. The loan is over.
        yield return Wield(p, embers, 4f);
        // Waits up to 2 s for the Embers' attack to stop being borrowed once it is back in hand.
        yield return SpWait(() => !AltAttacks.Borrowed(embers.m_shared.m_attack), 2f);
        yield return W(ArenaBumpsMax);
        Attack backE = embers.m_shared.m_attack;
        Ac(StaffSpells.OfAttack(backE)?.Id == "spell-fireball" && !AltAttacks.Borrowed(backE) && backE.m_attackType == Attack.AttackType.Projectile && backE.m_attackProjectile != null,
          $"after the switch the Staff of Embers casts its own Fireball ({backE.m_attackType}, shot {backE.m_attackProjectile?.name ?? AgNone}, borrowed {AltAttacks.Borrowed(backE)})");
        // Raising health to 20000 keeps the foe alive for the later steps that aim at it, while
        // still letting a health drop be measured.
        foe.SetHealth(20000f);
        float h0 = foe.GetHealth(); int hits0 = StaffSpells.Hits, casts0 = StaffSpells.Casts; fc0 = StaffSpells.ForeignCasts;
        p.AddEitr(600f);
        SpAim(p, foe);
        p.StartAttack(null, false);
        yield return SpWait(() => StaffSpells.Casts > casts0 && StaffSpells.Hits > hits0 && foe.GetHealth() < h0, 4f);
        yield return SpWait(() => !p.InAttack(), 3f);
        // An unchanged ForeignCasts shows that the staff's own cast is not counted as a borrowed
        // one.
        Ac(StaffSpells.Casts > casts0 && StaffSpells.Hits > hits0 && foe.GetHealth() < h0 && StaffSpells.ForeignCasts == fc0,
          $"its fireball flew and struck: casts {StaffSpells.Casts - casts0}, blows {StaffSpells.Hits - hits0}, {h0 - foe.GetHealth():0} damage, borrowed casts {StaffSpells.ForeignCasts - fc0} (want 0)");
        // 225. Back to the Rimestaff: the loan again.
        yield return Wield(p, rime, 4f);
        yield return SpWait(() => AltAttacks.Borrowed(rime.m_shared.m_attack) && rime.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile, 2f);
        Ac(AltAttacks.Borrowed(rime.m_shared.m_attack) && rime.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile,
          "the Rimestaff in hand again: the borrowed Fireball");
        // 226. The Rimestaff leaves the hand and the inventory.
        p.UnequipItem(rime, false);
        p.GetInventory().RemoveItem(rime);
        yield return W(ArenaBumpsMax);
        ItemDrop.ItemData bone = Give(p, "PT_StaffBoneCall");
        yield return W(0.5f);
        // secondary is expected to be false. It is passed to StartAttack below, so the attacks go
        // to whichever slot carries the spells.
        bool secondary = StaffSpells.OnAlt(bone);
        Ac(!secondary, "a Bone Call staff casts the spells on its attack, not on its alternative attack (the sacrifice)");
        yield return Wield(p, bone, 4f);
        // Waits until the wielded item's spell slot matches, and its attack is either not borrowed
        // or already a projectile.
        yield return SpWait(() => StaffSpells.OnAlt(p.GetRightItem()) == secondary &&
                                  (!AltAttacks.Borrowed(p.GetRightItem().m_shared.m_attack) || p.GetRightItem().m_shared.m_attack.m_attackType == Attack.AttackType.Projectile), 2f);
        yield return W(ArenaBumpsMax);
        Ac(AltAttacks.Borrowed(bone.m_shared.m_attack) && !AltAttacks.OwnCast(bone.m_shared.m_attack),
          $"Bone Call staff in hand: the Fireball borrowed, not the staff's own call (own cast {AltAttacks.OwnCast(bone.m_shared.m_attack)})");
        // 227. One attack, one action: the Bone Call staff casts the borrowed Fireball, not its own call.
        var before = new HashSet<Character>(Character.GetAllCharacters());
        fc0 = StaffSpells.ForeignCasts;
        p.AddEitr(600f); p.AddStamina(500f);
        SpAim(p, foe);
        p.StartAttack(null, secondary);
        yield return SpWait(() => StaffSpells.ForeignCasts > fc0, 3f);
        yield return SpWait(() => !p.InAttack(), 3f);
        yield return W(1.5f);
        // thralls is reassigned so the finally block destroys anything that was called.
        thralls = Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && !before.Contains(c)).ToList();
        Ac(StaffSpells.ForeignCasts == fc0 + 1 && thralls.Count == 0,
          $"one attack, one action: the Fireball cast {StaffSpells.ForeignCasts - fc0} (want 1), thralls called {thralls.Count} (want 0: {string.Join(AgComma, thralls.Select(c => c.m_name))})");
        // 227. Its own gem: the staff's own call fires.
        var bcore = StaffSpells.All.First(x => x.Id == "spell-swarm-call");
        // Home ids take the form "home:<gem id>@<item uid>". This moves the Fireball out of the
        // Embers and back to its home.
        string bhome = $"home:{fireballCore.Id}@{ItemGrants.UidOf(embers)}";
        GemPlayer.Move(em, bhome);
        yield return W(ArenaBumpsMax);
        string bn = SpDeploy(bone, bcore.Def);
        // The own-call attack starts only after the Bone Call attack type reads None, or after the
        // 2 s timeout.
        yield return SpWait(() => bone.m_shared.m_attack.m_attackType == Attack.AttackType.None, 2f);
        yield return W(ArenaBumpsMax);
        before = new HashSet<Character>(Character.GetAllCharacters());
        p.AddEitr(600f); p.AddStamina(500f);
        p.StartAttack(null, secondary);
        // A living character that is new since the snapshot and has a MonsterAI counts as a
        // called thrall.
        yield return SpWait(() => Character.GetAllCharacters().Any(c => c != null && !c.IsDead() && !before.Contains(c) && c.GetComponent<MonsterAI>() != null), 4f);
        var called = Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && !before.Contains(c) && c.GetComponent<MonsterAI>() != null).ToList();
        thralls.AddRange(called);
        Ac(called.Count > 0 && AltAttacks.OwnCast(bone.m_shared.m_attack),
          $"its own Swarm Call gem: the staff calls ({called.Count} thrall(s))");
        yield return SpWait(() => !p.InAttack(), 3f);
        // After a further second, at least one of the called thralls must still be alive.
        yield return W(1f);
        Ac(called.Any(c => c != null && !c.IsDead()),
          $"the thralls it called stay (not sacrificed): {called.Count(c => c != null && !c.IsDead())} alive");
        string bboneHome = $"home:{bcore.Id}@{ItemGrants.UidOf(bone)}";
        // 228. Frost channel: a repeating borrowed volley keeps firing while held.
        GemPlayer.Move(bn, bboneHome);
        ItemDrop.ItemData ice = Give(p, "StaffIceShards");
        yield return W(0.4f);
        SpDeploy(ice, GemCatalog.Find("spell-rime-volley"));
        // The Embers, now with no gem of its own, is wielded so that it borrows the ice staff's
        // volley.
        yield return Wield(p, embers, 4f);
        yield return SpWait(() => AltAttacks.Borrowed(embers.m_shared.m_attack), 3f);
        Attack vA = embers.m_shared.m_attack;
        Attack vO = AltAttacks.OwnPrimary(ice.m_shared) ?? ice.m_shared.m_attack;
        // Compares animation, looping, per-burst cost, burst count and projectile with the ice
        // staff's own primary attack. Effects must come from the ice staff's shared data, checked
        // by reference.
        bool sameVolley =
          vA.m_attackAnimation == vO.m_attackAnimation && vA.m_loopingAttack &&
          vA.m_perBurstResourceUsage && vA.m_projectileBursts == vO.m_projectileBursts &&
          vA.m_attackProjectile == vO.m_attackProjectile && ReferenceEquals(AltAttacks.CastEffects(embers.m_shared, vA), ice.m_shared);
        Ac(sameVolley, $"borrowed frost channel: {vA.m_attackAnimation}, {vA.m_projectileBursts} bursts, {vA.m_attackProjectile?.name}, source effects");
        SpAim(p, foe);
        p.AddEitr(600f);
        casts0 = StaffSpells.Casts;
        // While m_attackHold is set, it waits up to 4 s for at least three casts before releasing
        // the attack.
        p.m_attackHold = true; p.StartAttack(null, false);
        yield return SpWait(() => StaffSpells.Casts >= casts0 + 3, 4f);
        p.m_attackHold = false;
        yield return SpWait(() => !p.InAttack() && ILAcceptsAttack(p), 3f);
        // The count is taken once the attack has ended. If it is unchanged 0.5 s later, releasing
        // the button stopped the channel.
        int after = StaffSpells.Casts;
        yield return W(0.5f);
        Ac(after >= casts0 + 3 && StaffSpells.LastCast == "spell-rime-volley" && after == StaffSpells.Casts,
          $"holding fires frost bursts ({after - casts0}); releasing stops the channel");
        // Finite loans repeat while the button is held; the channel has no lasting click of its own.
        GemPlayer.Move(StaffSpells.HandNode(embers)?.Cell.Id, "home:spell-rime-volley@" + ItemGrants.UidOf(ice));
        ItemDrop.ItemData oneVolley = Give(p, "PT_StaffRime");
        yield return W(0.4f);
        // The same volley gem, now in a second Rimestaff, is lent to the Embers again.
        SpDeploy(oneVolley, GemCatalog.Find("spell-rime-volley"));
        yield return W(0.5f);
        Attack eOne = embers.m_shared.m_attack;
        int nOne = StaffSpells.ForeignCasts;
        p.AddEitr(600f);
        p.m_attackHold = true; p.StartAttack(null, false);
        yield return SpWait(() => StaffSpells.ForeignCasts >= nOne + 2, 6f);
        p.m_attackHold = false;
        // Passes if the loan loops with fewer bursts than the channel, yet yields at least two
        // borrowed casts within 6 s of holding.
        Ac(eOne.m_loopingAttack && eOne.m_projectileBursts < vA.m_projectileBursts && StaffSpells.ForeignCasts >= nOne + 2,
           $"finite borrowed volley ends and can repeat while held ({eOne.m_projectileBursts} bursts, {StaffSpells.ForeignCasts - nOne} volleys)");
      } finally {
        p.m_attackHold = false;
        SpellGems.TestAim = null;
        // Destroys the foe and the thralls, but only those whose network view is still valid.
        foreach (var c in adds.Concat(thralls))
          if (c != null && c.m_nview != null && c.m_nview.IsValid()) ZNetScene.instance.Destroy(c.gameObject);
        var ctl = p.GetComponent<PlayerController>();
        if (ctl != null) ctl.enabled = true;
        GemPlayer.CombatLockOff = false;
        Rows(Array.Empty<Mod>());
        // Restores the player's board, then invalidates and signals the scheme change, as the
        // setup did.
        if (saved != null) GemPlayer.TestSet(BoardState.Parse(saved)); else GemPlayer.TestSet(BoardState.Fresh());
        GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
        Clear(p);
      }
      Line("  staffswap1204: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }
  }
}
