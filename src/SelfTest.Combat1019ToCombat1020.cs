/*
 * Runs two in-game coroutines that check the combat overhaul against its expected rules while a
 * character is active. Each coroutine gives the character gear and stat rows, waits for them to
 * take hold, measures a result and logs one pass or fail line per check. Each step then resets the
 * character and rows, and prints a problem count and the errors collected between ErrStart and
 * ErrStop. The first coroutine keeps its working state in a SelfTestCombat1019 context, which
 * carries the measured values across yields. The second coroutine holds its current stat set in
 * ctx.s and reads it again after each change of rows.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;

namespace PassiveTree {
  /// <summary>
  /// Headless checks of the trickier systems. Needs an active character; spawns test gear and creatures.
  /// </summary>
  public static partial class SelfTest {
    /// <summary>
    /// Callers must run this as a coroutine. Every yield of W gives the game time to apply the
    /// gear, rows or damage set up just before it, and the reads after it depend on that wait.
    /// </summary>
    private static System.Collections.IEnumerator Combat1019Step(Player p) {
      DrawScope ctx = new DrawScope();
      ctx.p = p;
      // ErrStart is paired with ErrStop at the end so the error log covers only this step, and
      // ctx.bad starts at zero for the final summary.
      ErrStart(); ctx.bad = 0; ctx.hold = AccessTools.Field(typeof(Player), "m_attackHold");
      Clear(ctx.p); Rows();
      yield return W(ArenaBumpsMax);
      // 1. bow draw speed: the drawn meter of the fine bow, with every uniform draw row
      ctx.bow = Give(ctx.p, "BowFineWood");
      ctx.p.GetInventory().AddItem("ArrowWood", 100, 1, 0, 0L, "", false, false);
      yield return Wield(ctx.p, ctx.bow, 4f);
      ctx.skill = ctx.p.GetSkillFactor(ctx.bow.m_shared.m_skillType);
      // Gives the draw time with no rows, falling from the full minimum at skill 0 to a fifth of
      // it at skill 1. For example, a 2.5 s minimum at skill factor 0.5 gives Lerp(2.5, 0.5, 0.5)
      // = 1.5 s.
      ctx.vanilla = Mathf.Lerp(ctx.bow.m_shared.m_attack.m_drawDurationMin, ctx.bow.m_shared.m_attack.m_drawDurationMin * 0.2f, ctx.skill);
      var f18H = new Harmony("pov.selftest.combat1019");
      // The SetControls prefix stays installed through every draw measurement and the Rain node
      // check, and is removed only at the start of the staff section.
      f18H.Patch(AccessTools.Method(typeof(Player), "SetControls"), prefix: new HarmonyMethod(typeof(SelfTest), nameof(F18Ctl)) { priority = Priority.Last });
      // A one-slot array carries each measured time out of MeasureDraw, because C# iterators
      // cannot take ref or out parameters. Each call overwrites the slot, so every result is
      // copied out at once.
      float[] dr0 = new float[1];
      yield return ctx.Draw("no rows", dr0);
      float base0 = dr0[0];
      yield return ctx.Draw("+22% draw speed", dr0, new Mod(Stat.DrawSpeedPct, 0.22f));
      float iA = dr0[0];
      yield return ctx.Draw("+22% and +10% with bows", dr0, new Mod(Stat.DrawSpeedPct, 0.22f), new Mod(Stat.DrawSpeedPct, 0.10f) { Overs = new[] { Subject.Bows } });
      float iB = dr0[0];
      yield return ctx.Draw("+22% and legacy +10% bow draw", dr0, new Mod(Stat.DrawSpeedPct, 0.22f), new Mod(Stat.BowDrawSpeedPct, 0.10f));
      float iC = dr0[0];
      yield return ctx.Draw("+22% and 10% increased with bows", dr0, new Mod(Stat.DrawSpeedPct, 0.22f), new Mod(Stat.DrawSpeedPct, 0.10f) { Form = Form.Inc, Overs = new[] { Subject.Bows } });
      float iD = dr0[0];
      yield return ctx.Draw("+22%, +10% with bows, Rain of Arrows x0.5", dr0, new Mod(Stat.DrawSpeedPct, 0.22f), new Mod(Stat.DrawSpeedPct, 0.10f) { Overs = new[] { Subject.Bows } }, new Mod(Stat.DrawSpeedPct, -0.5f) { Form = Form.More });
      float iF = dr0[0];
      // Requires +22% alone to beat the no-row time by the LumShare factor. Each bow-specific row
      // must cut that time by at least 3% more. The negative More row must leave the draw slower
      // than the same rows without it.
      ctx.Check(base0 > 0f && iA > 0f && iA < base0 * LumShare && iB < iA * 0.97f && iC < iA * 0.97f && iD < iA * 0.97f && iF > iB, $"t1340 draw times: none {base0:0.00}, +22% {iA:0.00}, +bows {iB:0.00}, legacy {iC:0.00}, inc {iD:0.00}, Rain {iF:0.00} s (expected each bow row faster than +22% alone, Rain slower)");
      // the tree power is raised for the check and put back after
      ctx.rainNode = Tree.Nodes.Values.FirstOrDefault(n => n.Size == NodeSize.Keystone && n.Mods.Any(m => m.Key == Stat.DrawSpeedPct && m.More && m.Value < 0f));
      if (ctx.rainNode == null) Line("  t1340 Rain of Arrows node: SKIP, not in this tree");
      else {
        float power = Plugin.TreePower.Value;
        Plugin.TreePower.Value = 2f;
        yield return W(0.5f);
        // The node is looked up again after the wait rather than reused from the search above, so
        // its rows reflect tree power 2.
        ctx.rainNode = Tree.Nodes.Values.FirstOrDefault(ctx.IsRainNode);
        Mod drawMod = ctx.rainNode.Mods.First(m => m.Key == Stat.DrawSpeedPct && m.More), dmgMod = ctx.rainNode.Mods.FirstOrDefault(m => m.Key == Stat.DamagePct && m.More);
        // The draw row must equal -0.5, a x0.5 multiplier. The damage condition applies only when
        // the lookup found a DamagePct row.
        ctx.Check(Mathf.Abs(drawMod.Value + 0.5f) < 0.01f && (dmgMod.Key != Stat.DamagePct || Mathf.Abs(dmgMod.Value + 0.5f) < 0.01f), $"t1340/t1355 {ctx.rainNode.Name} at tree power 2: draw x{1f + drawMod.Value:0.##}, damage x{1f + dmgMod.Value:0.##} (expected x0.5, x0.5)");
        // The saved power is restored and given time to apply before the next section, so later
        // checks run at the user's setting.
        Plugin.TreePower.Value = power;
        yield return W(0.5f);
      }
      // 2. staff bolt origin and dummy respawn
      Rows();
      // The hold flag is cleared before the patch is removed, so nothing is left held once control
      // goes back to the game.
      f18Hold = false;
      f18H.UnpatchSelf();
      Clear(ctx.p);
      yield return W(ArenaBumpsMax);
      ItemDrop.ItemData wand = Give(ctx.p, "StaffFireball");
      yield return Wield(ctx.p, wand, 4f);
      ctx.p.AddEitr(999f);
      ctx.p.AddStamina(999f);
      // If the eitr gain did not reach 100, the value is set directly, so a low maximum cannot
      // stop the staff attack from starting.
      if (ctx.p.GetEitr() < 100f) ctx.p.m_eitr = 100f;
      bool fireOk = ctx.p.StartAttack(null, false);
      Attack firedAtt = ctx.p.m_currentAttack;
      yield return W(0.25f);
      // starting the staff attack and asking where the bolt is born gives the tip of the weapon resting in the hand
      if (!fireOk || firedAtt == null) Line("  t1337: SKIP, the staff attack did not start");
      else {
        object[] fwp = { Vector3.zero, Vector3.zero };
        // Reflection fills the array slots in place for the method's out parameters. Slot 0 then
        // holds the spawn point and slot 1 the second output.
        AccessTools.Method(typeof(Attack), "GetProjectileSpawnPoint").Invoke(firedAtt, fwp);
        Vector3 fired = (Vector3)fwp[0], hand = ctx.p.m_visEquipment.m_rightHand.position;
        // where the game would have put it: the attack's own height and reach from the character
        Vector3 vanilla = ctx.p.transform.position + ctx.p.transform.up * firedAtt.m_attackHeight + ctx.p.transform.forward * firedAtt.m_attackRange;
        ctx.Check(Vector3.Distance(fired, hand) < 1.5f, $"t1337 staff bolt starts {Vector3.Distance(fired, hand):0.00} m from the right hand (the game's fixed point would be {Vector3.Distance(vanilla, hand):0.00} m) (expected < 1.5)");
      }
      yield return W(1.5f);
      firedAtt = null;
      GameObject dummyPrefab = ZNetScene.instance.GetPrefab("piece_TrainingDummy");
      if (dummyPrefab == null) Line("  t1381: SKIP, no piece_TrainingDummy in this game");
      else {
        // The dummy is placed 3 m in front of the character so the blow and health reads do not
        // depend on aiming.
        GameObject dummyObj = UnityEngine.Object.Instantiate(dummyPrefab, ctx.p.transform.position + ctx.p.transform.forward * 3f, Quaternion.identity);
        yield return W(0.5f);
        Character dummyC = dummyObj.GetComponentInChildren<Character>();
        if (dummyC == null) { Line("  t1381: SKIP, the dummy is not a creature"); ZNetScene.instance.Destroy(dummyObj); }
        else {
          HitData hit = new HitData();
          hit.m_damage.m_blunt = 100000f;
          hit.SetAttacker(ctx.p);
          hit.m_point = dummyC.GetCenterPoint();
          // A 100000 blunt hit is far beyond any normal health pool, so the dummy survives only if
          // the overhaul keeps it alive.
          dummyC.Damage(hit);
          yield return W(0.5f);
          // The null checks cover a dummy destroyed by the blow; Unity's overloaded equality makes
          // a destroyed Character compare equal to null.
          bool alive = dummyC != null && !dummyC.IsDead();
          float hpAfter = dummyC != null ? dummyC.GetHealth() : 0f;
          yield return W(3f);
          float hp = dummyC != null ? dummyC.GetHealth() : 0f, maxHp = dummyC != null ? dummyC.GetMaxHealth() : 0f;
          // The dummy must still be alive after the blow and back within 1% of full health 3 s
          // later.
          ctx.Check(alive && Dummy.Is(dummyC) && hp >= maxHp * 0.99f, $"t1381 training dummy after a 100000 blow: alive {alive}, health {hpAfter:0} -> {hp:0}/{maxHp:0} 3 s later (expected alive, back to full)");
          if (dummyC != null) ZNetScene.instance.Destroy(dummyC.gameObject);
        }
        dummyObj = null;
        dummyC = null;
      }
      Clear(ctx.p);
      Rows();
      Line("  combat1019: " + (ctx.bad == 0 ? "OK" : ctx.bad + " problem(s)"));
      Line("  errors: " + ErrStop());
    }

    // The combat1020 run: its failure count and the stats the checks read.
    private struct SelfTestCombat1020 { public int bad; public StatSet s; }

    private static void Expect(bool ok, string s, ref SelfTestCombat1020 ctx) { if (!ok) ctx.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

    // The weapon-only damage bonus the stats give a fresh copy of the prefab.
    private static float WeaponDamageBonus(string prefab, ref SelfTestCombat1020 ctx) {
      ItemDrop.ItemData it = Template(prefab);
      WeaponProfile profile = WeaponAffixes.For(it, ProjectileMods.IsProjectileAttack(it.m_shared.m_attack), false, null);
      return WeaponAffixes.DamageBonus(profile, ctx.s);
    }

    /// <summary>
    /// Every Expect call here takes ctx by reference, so a failure recorded by one check is still
    /// counted in ctx.bad at the summary.
    /// </summary>
    private static System.Collections.IEnumerator Combat1020Step(Player p) {
      SelfTestCombat1020 ctx = new SelfTestCombat1020();
      ErrStart(); ctx.bad = 0;
      Clear(p); Rows();
      yield return W(ArenaBumpsMax);
      // shield power, first leg: an item bonus feeding the block roll, so the tooltip rule and the engine must agree:
      // the power of the equipped shield rises by the rolled amount.
      ctx.s = Progress.Current.Stats;
      ItemDrop.ItemData shb = Give(p, "ShieldBoneTower");
      if (shb != null) p.EquipItem(shb, true);
      yield return W(ArenaBumpsMax);
      if (shb != null) {
        float powerShb = ShieldOps.Power(ctx.s, shb);
        GearEnvelope boneEnv = new GearEnvelope { Guid = "c1020", ItemLevel = 60 };
        boneEnv.Affixes.Add(new GearEnvelope.Affix { Def = "shield.local-block", Tier = "T5", Place = LootCatalog.Place.Prefix, Target = LootCatalog.Target.Local, Mods = { new GearEnvelope.RawMod { Stat = 121, Form = 2, Value = 0.46f, Rolled = 46f, Overs = new[] { 138 } } } });
        boneEnv.Write(shb);
        // The affix is written to the item data, and Invalidate drops whatever is held for the
        // shield so the next power read sees the new affix.
        ItemAffixes.Invalidate(shb);
        yield return W(ArenaBumpsMax);
        float boneAfter = ShieldOps.Power(ctx.s, shb), px = Preview.Block(shb, shb.m_quality, ctx.s);
        // Charge power must scale by 1.46 within LumClipMax, for example 60 to 87.6. The tooltip's
        // Preview.Block value must match it within 0.05.
        Expect(Mathf.Abs(boneAfter / Mathf.Max(0.01f, powerShb) - 1.46f) < LumClipMax && Mathf.Abs(boneAfter - px) < 0.05f, $"t1432 bone tower shield, +46% item block power: charge power {powerShb:0.#} -> {boneAfter:0.#} (x{boneAfter / Mathf.Max(0.01f, powerShb):0.00}, expected x1.46), tooltip rule {px:0.#}", ref ctx);
      }
      // shield power, second leg: a shield thrown by a secondary attack.
      Rows(new Mod(Stat.ShieldThrow, 1f) { Form = Form.Flat }, new Mod(Stat.ExtraProjectiles, 1f) { Form = Form.Flat, Overs = new[] { Subject.Throwing } });
      yield return W(0.4f);
      ctx.s = Progress.Current.Stats;
      Attack sp = ObjectDB.instance.GetItemPrefab("SpearFlint")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_secondaryAttack;
      if (sp != null && shb != null) {
        // The spear's secondary attack is cloned before the shield is set as its weapon, so the
        // shared attack on the SpearFlint prefab is never modified.
        Attack sped = sp.Clone();
        sped.m_weapon = shb;
        sped.m_character = p;
        sped.m_consumeItem = true;
        sped.m_projectiles = 1;
        WeaponProfile sprof = WeaponAffixes.For(sped);
        int sn = ProjectileMods.AdditionalShots(sprof.Kind, ctx.s, sped);
        // The flat +1 projectile row targets throwing, so the shield attack must be in the
        // throwing group and get exactly one extra shot.
        Expect((sprof.Groups & WeaponGroup.Throwing) != 0 && sn == 1, $"t1400 shield throw: throwing group {(sprof.Groups & WeaponGroup.Throwing) != 0}, extra projectiles {sn} (expected 1)", ref ctx);
      } else Line("  ! t1400: no spear attack or shield");
      if (shb != null) p.UnequipItem(shb, true);
      Rows(new Mod(Stat.ExtraStrikes, 2f) { Form = Form.Flat });
      yield return W(0.4f);
      ctx.s = Progress.Current.Stats;
      ItemDrop.ItemData stf = Give(p, "PT_SceptrePious");
      int staffN = stf != null ? Smite.AdditionalStrikes(ctx.s, stf) : -1;
      Expect(staffN == 2, $"t1431 sceptre: additional strikes read as smites {staffN} (expected 2)", ref ctx);
      if (stf != null) {
        List<Character> trolls = new List<Character>();
        Character troll = RcSpawn("Troll", p.transform.position + p.transform.forward * 6f, -p.transform.forward);
        if (troll != null) trolls.Add(troll);
        yield return W(0.6f);
        if (troll != null) {
          MonsterAI ai = troll.GetComponent<MonsterAI>();
          // With its AI off, the troll stays within reach of each smite and does not fight back
          // between casts.
          if (ai != null) ai.enabled = false;
          HitData.DamageTypes sh = new HitData.DamageTypes { m_lightning = 20f, m_fire = 20f };
          // Rows are cleared before the baseline casts so the first series uses a single strike.
          Rows();
          yield return W(ArenaBumpsMax);
          // where the troll stands and the floor under it, for the line below
          Vector3 tpos = troll.transform.position, under = Floor.Under(tpos, 6f, 6f);
          Line($"  t1431 troll at {tpos}, dead {troll.IsDead()}, floor under it {under} ({(under - tpos).magnitude:0.00} m from its feet; the smite radius is {2.5f} m)");
          float lostOne = 0f, lostFocused = 0f;
          for (int si = 0; si < 3; si++) {
            // Status effects are stripped and health refilled before each cast, so lingering
            // effects from the previous cast do not add to the loss. Each loss is divided by 3, so
            // the sum is the average of three casts.
            troll.GetSEMan().RemoveAllStatusEffects();
            troll.SetHealth(troll.GetMaxHealth());
            float lo = troll.GetHealth();
            Smite.Cast(p, stf, sh, new List<Character> { troll });
            yield return W(6f);
            lostOne += (lo - troll.GetHealth()) / 3f;
          }
          Rows(new Mod(Stat.ExtraStrikes, 2f) { Form = Form.Flat }, new Mod(Stat.StrikeFocusFire, 1f));
          yield return W(0.4f);
          for (int si = 0; si < 3; si++) {
            troll.GetSEMan().RemoveAllStatusEffects();
            troll.SetHealth(troll.GetMaxHealth());
            float lo = troll.GetHealth();
            Smite.Cast(p, stf, sh, new List<Character> { troll });
            yield return W(6f);
            lostFocused += (lo - troll.GetHealth()) / 3f;
          }
          // Each of the two extra strikes adds the focus-damage tunable to the single-strike loss.
          // A tunable of 0.5 gives want = 2.0 and accepts ratios between 1.5 and 2.7.
          float want = 1f + 2f * Tunables.Of("strike.focus-damage");
          Expect(lostOne > 0f && lostFocused / lostOne > want * 0.75f && lostFocused / lostOne < want * 1.35f, $"t1431 Focused Strikes with a sceptre: troll lost {lostOne:0.#} to one smite, {lostFocused:0.#} with +2 strikes all on it (x{(lostOne > 0f ? lostFocused / lostOne : 0f):0.00}, expected about x{want:0.00}; skill rolls vary)", ref ctx);
        }
        // The troll is removed even when the smite checks were skipped because it did not spawn.
        Gone(trolls);
      }
      Rows(new Mod(Stat.DamagePct, 0.5f) { Overs = new[] { Subject.TwoHanded } }, new Mod(Stat.DamagePct, ArenaBumpsMax) { Overs = new[] { Subject.OneHanded } });
      yield return W(0.4f);
      ctx.s = Progress.Current.Stats;
      float sl = WeaponDamageBonus("SledgeIron", ref ctx), swd = WeaponDamageBonus("SwordIron", ref ctx), bo = WeaponDamageBonus("BowFineWood", ref ctx), cb = WeaponDamageBonus("CrossbowArbalest", ref ctx), fs = WeaponDamageBonus("StaffFireball", ref ctx), sc = WeaponDamageBonus("PT_SceptrePious", ref ctx);
      // Sledge, bow and crossbow must take the two-handed row and the sword the one-handed row,
      // while the fire staff gets neither. The sceptre's bonus is only logged.
      Expect(Mathf.Abs(sl - 0.5f) < 0.01f && Mathf.Abs(swd - ArenaBumpsMax) < 0.01f && Mathf.Abs(bo - 0.5f) < 0.01f && Mathf.Abs(cb - 0.5f) < 0.01f && fs == 0f, $"t1408 two-handed +50% / one-handed +30%: sledge {sl * 100f:0}%, sword {swd * 100f:0}%, bow {bo * 100f:0}%, crossbow {cb * 100f:0}%, fire staff {fs * 100f:0}% (expected 50, 30, 50, 50, 0); sceptre {sc * 100f:0}% (keeps its grip)", ref ctx);
      // air recoil up
      float j = MovementOps.RecoilUp(5f, 100f);
      float k = MovementOps.RecoilUp(5f, 100.1f);
      float l = MovementOps.RecoilUp(5f, 100f);
      float m = MovementOps.RecoilUp(-5f, 100f);
      float nn = MovementOps.RecoilUp(5f, 130f);
      Expect(j == 5f && k == 0f && l == 0f && m == -5f && nn == 5f, $"t1390 air recoil up: first {j}, second {k}, third {l}, downward {m}, next jump {nn} (expected 5, 0, 0, -5, 5)", ref ctx);
      Rows();
      yield return W(ArenaBumpsMax);
      // a FrozenKing_p2 spawn keeps its vanilla max health (combat-1404)
      GameObject fkp = ZNetScene.instance.GetPrefab("FrozenKing_p2");
      if (fkp == null) Line("  t1404: no FrozenKing_p2 prefab in this game version - skipped");
      else {
        // The expected health is read from the prefab's Character before the spawn, so any change
        // applied after spawning shows up as a mismatch.
        float vanHp = fkp.GetComponent<Character>().m_health;
        // The king is spawned 25 m away, and the 3 s wait comes before reading its max health.
        Character kingC = RcSpawn("FrozenKing_p2", p.transform.position + p.transform.forward * 25f, -p.transform.forward);
        yield return W(3f);
        float maxHp = kingC != null ? kingC.GetMaxHealth() : -1f;
        Expect(kingC != null && Mathf.Abs(maxHp - vanHp) < 1f, $"t1404 FrozenKing_p2: max health {maxHp:0} (vanilla {vanHp:0}), fixed-health rule {EnemyDifficulty.FixedHealth(kingC)}", ref ctx);
        if (kingC != null) ZNetScene.instance.Destroy(kingC.gameObject);
      }
      ItemDrop.ItemData fineB = Give(p, "BowFineWood");
      if (fineB != null) {
        // One skill factor is read before any rows change, so all three DrawTime calls differ only
        // in their stat rows.
        float bdSkill = p.GetSkillFactor(Skills.SkillType.Bows);
        Rows();
        yield return W(ArenaBumpsMax);
        float bowDraw = ProjectileMods.DrawTime(fineB, Progress.Current.Stats, bdSkill);
        Rows(new Mod(Stat.DrawSpeedPct, 0.5f) { Overs = new[] { Subject.Bows } });
        yield return W(0.4f);
        float drawBows = ProjectileMods.DrawTime(fineB, Progress.Current.Stats, bdSkill);
        Rows(new Mod(Stat.DrawSpeedPct, 0.5f));
        yield return W(0.4f);
        float drawAll = ProjectileMods.DrawTime(fineB, Progress.Current.Stats, bdSkill);
        // A +50% draw row, whether limited to bows or general, must divide the base time by 1.5,
        // for example 1.5 s to 1.0 s, within LumClipMax.
        Expect(bowDraw > 0f && Mathf.Abs(bowDraw / drawBows - 1.5f) < LumClipMax && Mathf.Abs(bowDraw / drawAll - 1.5f) < LumClipMax, $"t1340 fine bow draw time: {bowDraw:0.00} s, +50% draw with bows {drawBows:0.00} s, +50% draw {drawAll:0.00} s (expected /1.5 each)", ref ctx);
      }
      Clear(p);
      Rows();
      Line("  combat1020: " + (ctx.bad == 0 ? "OK" : ctx.bad + " problem(s)"));
      Line("  errors: " + ErrStop());
    }
  }
}
