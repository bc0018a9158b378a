/*
 * Runs, as a coroutine, a live check of the hydrosphere, tar barrel and volatile dead spells
 * against foes spawned in an arena, counting each failed check in acBad through Ac and printing
 * details with Line. First it clears the player, adds eitr and stamina rows, turns on god mode,
 * switches off the player controller and lifts the combat lock. Each section runs only when Has
 * admits its key for the only argument. Sections take NewSpells counters before a cast, wait with
 * SpWait for a counter to move, then compare. A finally block restores the saved board, controller
 * and lock, and the step ends by printing looks shown and the totals.
 */
using PassiveTree.Gems;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree {
  // The three new spells, checked alive: a player's hydrosphere crawls to a foe, wets and chills him, and
  // relays a chaining bolt on to the foe beyond it; the tar barrel rolls to a foe, bursts on him and tars
  // him, tars the caster too when it bursts on the doorstep, and with nothing in its way runs its course;
  // the volatile dead loosens an orb from a corpse that bursts on a foe, spends the corpse, and takes a
  // kill's own corpse. The looks play.
  public static partial class SelfTest {
    /// <summary>
    /// The only argument goes to Has with the keys hydro, chain, barrel and volatile, so it decides
    /// which of the four sections run.
    /// </summary>
    static IEnumerator NewSpells1123Step(Player p, string only = null) {
      // The error capture and the failure count are reset first, so the closing line counts only
      // this step's failures.
      SelfTest.ErrStart(); acBad = 0;
      SelfTest.Clear(p);
      // The large eitr and stamina rows leave room for the repeated casts; Rows is called again
      // with no mods after the finally block.
      SelfTest.Rows(new Mod(Stat.MaxEitrFlat, 600f), new Mod(Stat.MaxStaminaFlat, 500f));
      p.SetGodMode(true); PinSkillRoll();
      yield return ToArena(p);
      yield return GbOpenGround(p);

      // The board is kept as its raw string so the finally block can parse it back; when it is
      // null the finally block sets a fresh board instead.
      string saved = GemPlayer.Raw;
      var foes = new List<Character>();
      var pc = p.GetComponent<PlayerController>();
      // With player input off, nothing but the test moves or turns the player; it is switched back
      // on in finally.
      if (pc != null) pc.enabled = false;
      try {
        // This is lifted inside the try, so an exception in any section still turns it back on in
        // finally.
        GemPlayer.CombatLockOff = true;
        Vector3 c0 = GbAt(0, 0);
        Vector3 fwd = p.transform.forward, right = p.transform.right;
        // These are taken once: foes and the hand-played sphere are placed from fwd and right, and
        // MoveTo and the barrel's distance check use arena.
        Vector3 arena = p.transform.position;

        // A missing id gives null, which fails All; the count in the message shows how many gems
        // were found.
        var ids = NewSpells.Ids.Select(GemCatalog.Find).ToList();
        Ac(ids.All(g => g != null && g.IsSpell && g.CastWith.Length == 0 && g.P("cost") > 0f && g.TopRank == 15),
          "three new spells, each with an eitr cost and 15 levels ("
          + ids.Count(g => g != null) + ")");
        var hydro = GemCatalog.Find("spell-hydrosphere");
        var barrel = GemCatalog.Find("spell-tar-barrel");
        var vdead = GemCatalog.Find("spell-volatile-dead");
        var staff = PrefabItem("StaffFireball");
        var sword = PrefabItem("SwordIron");
        Ac(SpellGems.MayCast(hydro, staff)
           && SpellGems.MayCast(vdead, PrefabItem("StaffLightning"))
           && !SpellGems.MayCast(hydro, sword)
           && !SpellGems.MayCast(vdead, sword)
           && SpellGems.AnyWeapon(barrel) && SpellGems.MayCast(barrel, sword)
           && SpellGems.MayCast(barrel, staff),
          "Hydrosphere and Volatile Dead: any staff, no sword; Tar Barrel: any weapon (no damage types of its own)");

        var fire = Give(p, "StaffFireball");
        yield return Wield(p, fire, 4f);

        // Hydrosphere takes the staff's own damage - from a fire staff it hits as frost.
        yield return Socket(p, "spell-hydrosphere");
        // The fire staff is the weapon here, and the check wants a frost part and no fire part in
        // the base damage.
        HitData.DamageTypes h = SpellGems.Base(GemPlayer.Scheme.Hand, fire, p);
        Ac(h.m_frost > 0f && h.m_fire <= 0f,
           string.Format("Hydrosphere from a fire staff: its damage as frost ({0:0.##})", h.m_frost));

        if (Has(only, "hydro")) {
          // Every foe YongMan spawns goes into foes, which FreeFoes and Clean0 later take.
          Character wet = YongMan(p, foes, 5f, 0f);
          yield return W(0.5f);
          ClearEffects(p); ClearEffects(wet);
          // Every check compares against these snapshots rather than fixed values, because the
          // NewSpells counters are static and keep counts from earlier casts.
          int spheres0 = NewSpells.Spheres; int ticks0 = NewSpells.HydroTicks; float h0 = Health(wet);
          float at = Time.time;
          yield return Cast(p, "spell-hydrosphere", wet);
          yield return Shot("new-hydro-0", 0.4f);
          yield return W(1.6f);
          yield return Shot("new-hydro-1", 0.05f);
          // This sphere is only reported; when there is none AgNone is printed and nothing fails
          // here.
          var ball = UnityEngine.Object.FindObjectsOfType<NewSpells.Sphere>().FirstOrDefault();
          Line(string.Format("  sphere: {0}; foe: {1}; {2:0.0} s of game time; nearest enemy {3:0.0} m",
              ball != null ? Where(c0, ball.transform.position) + string.Format(" r {0:0.0}", ball.Radius) : AgNone,
              wet != null ? Where(c0, wet.GetCenterPoint()) : AgNone, Time.time - at, NewSpells.HydroNearest));
          // The wait gives up after 3 s, and the check below then fails on the unchanged tick
          // count.
          yield return SpWait(() => NewSpells.HydroTicks > ticks0, 3f);
          Ac(NewSpells.Spheres > spheres0 && NewSpells.SpheresAlive > 0 && NewLooks.SphereBody,
             string.Format("a sphere crawls (body from the frost shield's ball: {0})", NewLooks.SphereBody));
          Ac(HasEffect(wet, SEMan.s_statusEffectWet) && NewSpells.HydroTicks > ticks0 && Health(wet) < h0,
             string.Format("the foe it reached is wet and chilled: {0} ticks, {1:0} -> {2:0}",
                 NewSpells.HydroTicks - ticks0, h0, Health(wet)));

          // The caster stepping into the sphere is showered as well.
          var ball2 = UnityEngine.Object.FindObjectsOfType<NewSpells.Sphere>().FirstOrDefault();
          if (ball2 != null) {
            // Putting the player 0.8 of the radius below the sphere's centre leaves it inside the
            // sphere; with no sphere the move is skipped and the wet check fails.
            MoveTo(p, ball2.transform.position - Vector3.up * ball2.Radius * 0.8f);
            yield return W(0.8f);
          }
          Ac(HasEffect(p, SEMan.s_statusEffectWet), "the caster stepping in is wet too");
          MoveTo(p, arena);
          yield return W(ArenaBumpsMax);
          // The sphere may need its whole duration to end, so the wait allows the gem's duration
          // plus 3 s.
          yield return SpWait(() => NewSpells.SpheresAlive == 0, hydro.P("duration") + 3f);
          Ac(NewSpells.SpheresAlive == 0, "the sphere ended with its time");

          FreeFoes(foes); ClearEffects(p);
        }

        // The hydrosphere relays: a chaining bolt takes the sphere for a link of its chain and leaps on to
        // the foe beyond it.
        if (Has(only, "chain")) {
          Character beyond = YongMan(p, foes, 8f, 0f);
          Character ahead = YongMan(p, foes, 8f, 11f);
          yield return W(0.5f);
          // The sphere look is played by hand 8 m forward and 5.5 m right of the arena point, at
          // the floor height Floor.Under finds there; HydroEnd later plays at the same point.
          Vector3 ball0 = arena + fwd * 8f + right * 5.5f;
          ball0.y = Floor.Under(ball0, 2f, 6f).y;
          NewLooks.Play(NewLooks.Look.Hydro, ball0, fwd, 2.5f, SpellLooks.Tone.Frost, p, 8f, ball0, 0f, 4242);
          yield return W(ArenaBumpsMax);
          yield return Shot("new-hydro-chain-0", 0.05f);
          int relays0 = NewSpells.Relays; float ahead0 = Health(ahead);
          yield return Socket(p, "spell-frostbolt");
          var ice = Give(p, "StaffIceShards");
          yield return Wield(p, ice, 4f);
          yield return W(ArenaBumpsMax);
          // Eitr is topped up and the aim pinned on the near foe so TestCast can fire at once; a
          // failed cast only prints the WhyNot reason and leaves the check to fail.
          p.AddEitr(9999f);
          SpellGems.TestAim = beyond;
          SpAim(p, beyond);
          if (!SpellGems.TestCast(p))
            Line("  ! could not cast the Frostbolt: " + SpellGems.WhyNot(p, out _));
          // One frame passes so the bolt exists, then each of the player's projectiles gets
          // ProjMods, added when missing, with no pierce and exactly one chain.
          yield return null;
          foreach (Projectile q in UnityEngine.Object.FindObjectsOfType<Projectile>()) {
            if (q.m_owner != p) continue;
            ProjMods mods = q.GetComponent<ProjMods>() ?? q.gameObject.AddComponent<ProjMods>();
            mods.Pierce = 0;
            mods.Chain = 1;
          }
          yield return SpWait(() => NewSpells.Relays > relays0, 3f);
          yield return Shot("new-hydro-chain-1", 0.05f);
          yield return SpWait(() => Health(ahead) < ahead0, 2f);
          Ac(NewSpells.Relays > relays0 && Health(ahead) < ahead0,
             string.Format("the bolt's chain took the sphere for a link and leapt on to the foe beyond it: relays {0}, foe {1:0} -> {2:0}",
                 NewSpells.Relays - relays0, ahead0, Health(ahead)));
          NewLooks.Play(NewLooks.Look.HydroEnd, ball0, Vector3.up, 2.5f, SpellLooks.Tone.Frost, null, 0f, default(Vector3), 0f, 4242);

          yield return Wield(p, fire, 4f);
          yield return W(0.5f);
          FreeFoes(foes);
        }

        // Tar Barrel: it rolls to the foe in front of it and bursts on him.
        if (Has(only, "barrel")) {
          Character stand = YongMan(p, foes, 9f, 0f);
          yield return W(0.5f);
          ClearEffects(p); ClearEffects(stand);
          int bursts0 = NewSpells.BarrelBursts;
          yield return Cast(p, "spell-tar-barrel", stand);
          yield return Shot("new-barrel-roll", 0.45f);
          yield return SpWait(() => NewSpells.BarrelBursts > bursts0, 4f);
          yield return Shot("new-barrel-burst", 0.1f);
          // LastBurst names why the barrel burst: here it must be "enemy", with the foe tarred and
          // the caster not, and the caster's distance to the burst point is printed.
          Ac(NewSpells.BarrelBursts > bursts0 && NewSpells.LastBurst == "enemy"
             && HasEffect(stand, SEMan.s_statusEffectTared) && !HasEffect(p, SEMan.s_statusEffectTared) && NewLooks.BarrelModel,
             string.Format("the barrel rolled to the foe and burst on it ({0}): the foe tarred, the caster {1:0.#} m off not; the model {2}",
                 NewSpells.LastBurst, Vector3.Distance(p.transform.position, NewSpells.LastBurstAt), NewLooks.BarrelModel));
          FreeFoes(foes);
          yield return W(0.5f);

          // A foe on the doorstep: the burst tars the caster as well.
          Character near = YongMan(p, foes, 2.6f, 0f);
          yield return W(0.5f);
          ClearEffects(p);
          bursts0 = NewSpells.BarrelBursts;
          yield return Cast(p, "spell-tar-barrel", near);
          yield return SpWait(() => NewSpells.BarrelBursts > bursts0, 2f);
          // The extra wait after the burst lets the tar reach both before the check.
          yield return W(ArenaBumpsMax);
          Ac(HasEffect(p, SEMan.s_statusEffectTared) && HasEffect(near, SEMan.s_statusEffectTared),
             "burst on the doorstep: the caster is tarred as well");
          FreeFoes(foes);
          ClearEffects(p);
          yield return W(0.5f);

          // No foe and no aim: the barrel runs its course and bursts where it stops.
          bursts0 = NewSpells.BarrelBursts;
          // With TestAim null the barrel has no target; the wait covers range over speed plus 2 s,
          // so a range of 20 at speed 5 allows 6 s.
          SpellGems.TestAim = null;
          yield return Socket(p, "spell-tar-barrel");
          p.AddEitr(9999f);
          SpellGems.TestCast(p);
          yield return SpWait(() => NewSpells.BarrelBursts > bursts0, barrel.P("range") / barrel.P("speed") + 2f);
          // Heights are zeroed so only flat distance counts; a "reach" burst must pass 80% of
          // range, over 16 m for a range of 20, while "obstacle" passes at any distance.
          Vector3 home = new Vector3(arena.x, 0f, arena.z);
          Vector3 stop = new Vector3(NewSpells.LastBurstAt.x, 0f, NewSpells.LastBurstAt.z);
          float toll = Vector3.Distance(home, stop);
          Ac(NewSpells.BarrelBursts > bursts0
             && (NewSpells.LastBurst == "reach" && toll > barrel.P("range") * 0.8f
                 || NewSpells.LastBurst == "obstacle"),
             string.Format("nothing in its way: it burst at its {0}, {1:0.#} m out", NewSpells.LastBurst, toll));
        }

        // The volatile dead: a killed foe's corpse loosens an orb that bursts on the living nearby.
        if (Has(only, "volatile")) {
          Character f1 = YongMan(p, foes, 6f, -2f);
          Character f2 = YongMan(p, foes, 7f, 1.5f);
          Character f3 = YongMan(p, foes, 9f, 4f);
          yield return W(0.5f);
          // A hit of 99999 plain damage at f1's centre kills it; at keeps that point, where the
          // corpse is looked for later.
          var dead = new HitData();
          dead.m_damage.m_damage = 99999f; dead.m_point = f1.GetCenterPoint();
          Vector3 at = f1.GetCenterPoint();
          f1.Damage(dead);
          yield return W(0.6f);
          int orbs0 = NewSpells.Orbs; int orbHits0 = NewSpells.OrbHits;
          float sum0 = Health(f2) + Health(f3);
          // The corpse is looked for before the cast, since the orb spends it and a later search
          // would find nothing.
          bool corpseOnline = SpellGems.CorpsesNear(at, 1.5f, 1).Count > 0;
          yield return Cast(p, "spell-volatile-dead", f2);
          yield return Shot("new-volatile-rise", 0.35f);
          yield return Shot("new-volatile-seek", ArenaBumpsMax);
          yield return SpWait(() => NewSpells.OrbHits > orbHits0, 4f);
          yield return Shot("new-volatile-burst", 0.05f);
          Ac(corpseOnline && NewSpells.Orbs > orbs0 && NewSpells.OrbHits > orbHits0 && Health(f2) + Health(f3) < sum0
             && NewLooks.OrbPicture,
             string.Format("a corpse loosed an orb that burst on a foe: {0} struck, foes {1:0} -> {2:0}",
                 NewSpells.OrbHits - orbHits0, sum0, Health(f2) + Health(f3)));

          // The corpse is spent; a kill's event brings its own corpse and one orb.
          string armLock = null;
          yield return Socket(p, "spell-volatile-dead");
          SpAim(p, f2);
          // A non-null WhyNot reason together with no corpse within 2 m shows the spent corpse now
          // blocks the cast.
          armLock = SpellGems.WhyNot(p, out _);
          Ac(SpellGems.CorpsesNear(at, 2f, 1).Count == 0 && armLock != null,
             "the corpse is spent: no corpse, no cast (" + armLock + ")");
          var graph = GemPlayer.Scheme.Hand;
          orbs0 = NewSpells.Orbs; orbHits0 = NewSpells.OrbHits;
          // Noted and the custom event share one point beside f2 and the same 500; afterwards
          // exactly one new orb and no corpse within 1.5 m of that point are expected.
          SpellGems.Noted(f2.GetCenterPoint() + right * 0.5f, 500f, false, 0f, 0);
          var ev = new GemEvent { Kind = TriggerEvent.Custom, Pos = f2.GetCenterPoint() + right * 0.5f,
                                  Weapon = fire, DeathMaxHp = 500f };
          // CanRun is asked before Run, and both are skipped when there is no hand scheme.
          bool could = graph != null && SpellGems.CanRun(graph, ev, p);
          if (graph != null) SpellGems.Run(graph, ev, p, true);
          yield return SpWait(() => NewSpells.OrbHits > orbHits0, 4f);
          Ac(could && NewSpells.Orbs - orbs0 == 1 && NewSpells.OrbHits > orbHits0 && SpellGems.CorpsesNear(ev.Pos, 1.5f, 1).Count == 0,
             string.Format("from a kill's event: its own corpse, one orb ({0}), spent", NewSpells.Orbs - orbs0));

          FreeFoes(foes);
        }
      } finally {
        SpellGems.TestAim = null;
        if (pc != null) pc.enabled = true;
        Clean0(foes);
        // The board is set first, and the invalidate, scheme-changed and refresh calls follow so
        // they work from the restored board.
        if (saved != null) GemPlayer.TestSet(BoardState.Parse(saved));
        else GemPlayer.TestSet(BoardState.Fresh());
        GemPlayer.Invalidate();
        GemRuntime.SchemeChanged();
        AltAttacks.Refresh();
        GemPlayer.CombatLockOff = false;
      }
      SelfTest.Clear(p);
      SelfTest.Rows();
      // Every look except the Count marker is printed with its entry in Shown, indexed by the
      // look's number.
      Line("  looks shown: " + string.Join(AgComma, Enum.GetValues(typeof(NewLooks.Look)).Cast<NewLooks.Look>()
        .Where(l => l != NewLooks.Look.Count).Select(l => l + " " + NewLooks.Shown[(int)l]).ToArray()));
      // Reports OK when acBad is zero, otherwise the number of failures, and ErrStop closes the
      // error capture opened by ErrStart.
      Line("  newspells1123: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + SelfTest.ErrStop());
    }
  }
}
