/*
 * Two coroutine self-tests that drive the live game and report results through Check, Line or a
 * report callback. Slam533Step equips a battleaxe on a god-moded player and spawns a high-health
 * dummy. It then swaps stat rows between simulated hits, comparing each against one baseline slam,
 * and finally performs a real attack while a temporary Harmony hook on Character.Damage is active.
 * SmeltCaseRun builds a smelting station from a SmeltCase, loads it by RPC, by the player's pack
 * or from a feeder chest, and waits for output. It compares that output, fuel burn and time per
 * product with values derived from the case. Both share static watch fields with hooks outside
 * these methods, so those fields are set before the run and cleared after it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
  private static IEnumerator Slam533Step(Player p)
  {
    // ErrStart and ErrStop bracket the whole run, so the final errors line counts everything
    // logged in between, including the cleanup.
    ErrStart();
    int bad = 0;
    Clear(p);
    Rows(Array.Empty<Mod>());
    p.SetGodMode(true);
    yield return ToArena(p);

    ItemDrop.ItemData axe = GiveRaw(p, "Battleaxe");
    p.EquipItem(axe, true);
    yield return W(0.6f);

    // The dummy stands 2 m in front of the player and faces back toward them, so both simulated
    // and real hits line up.
    Character target = RcSpawn("Greydwarf", p.transform.position + p.transform.forward * 2f, -p.transform.forward);
    target.SetMaxHealth(100000f);
    target.SetHealth(100000f);
    Calm(new List<Character> { target });
    try
    {
      // This mod is repeated in every later Rows call, so between comparisons only the added mods
      // change.
      Mod crit = new Mod(Stat.CritNoBonus, 1f, false);
      Rows(new[] { crit });
      yield return W(ArenaBumpsMax);

      HitData plain = SlamHit(false, p, target, axe);
      // This first slam is the baseline that every later slam is compared against.
      HitData slam = SlamHit(true, p, target, axe);
      Check(plain.m_damage.m_slash > 0f && plain.m_damage.m_fire > 0f,
        "t1805 ordinary non-slam mixed hit retains non-blunt damage", ref bad);
      Check(IsSlam(slam) && slam.m_damage.m_blunt > plain.m_damage.m_blunt && slam.m_damage.m_fire > 0f && slam.m_damage.m_spirit > 0f,
        string.Format("t1890 mixed slam: slashing/piercing half into blunt, the rest whole: {0:0.00}, total {1:0.00}", slam.m_damage.m_blunt, slam.GetTotalDamage()), ref bad);

      // Rows replaces the previous set rather than adding to it, and the wait lets the new stats
      // take effect before the next hit is built.
      Rows(new[]
      {
        crit,
        new Mod(Stat.DamagePct, 10f, false) { Form = Form.Flat, Overs = new[] { Subject.Blunt } },
        new Mod(Stat.DamagePct, 7f, false) { Form = Form.Flat, Overs = new[] { Subject.Blunt, Subject.Slam } },
        new Mod(Stat.DamagePct, 11f, false) { Form = Form.Flat, Overs = new[] { Subject.Fire, Subject.Slam } }
      });
      yield return W(ArenaBumpsMax);

      HitData flat = SlamHit(true, p, target, axe);
      Check(IsSlam(flat) && flat.m_damage.m_blunt > slam.m_damage.m_blunt,
        string.Format("t1805 global and slam-specific flat blunt bonuses survive: {0:0.00}->{1:0.00}", slam.m_damage.m_blunt, flat.m_damage.m_blunt), ref bad);

      Rows(new[]
      {
        crit,
        new Mod(Stat.Conversion, 0.5f, false) { Overs = new[] { Subject.Blunt, Subject.Fire } }
      });
      yield return W(ArenaBumpsMax);

      HitData half = SlamHit(true, p, target, axe);
      Check(half.m_damage.m_fire > slam.m_damage.m_fire && half.m_damage.m_slash == 0f && half.m_damage.m_pierce == 0f && half.m_damage.m_blunt < slam.m_damage.m_blunt,
        "t1847 blunt-to-fire conversion survives without raw other damage", ref bad);

      Rows(new[]
      {
        crit,
        new Mod(Stat.Conversion, 1f, false) { Overs = new[] { Subject.Blunt, Subject.Fire } }
      });
      yield return W(ArenaBumpsMax);

      HitData full = SlamHit(true, p, target, axe);
      Check(full.m_damage.m_fire > 0f && full.m_damage.m_blunt == 0f && full.GetTotalDamage() > 0f,
        "t1835 full blunt-to-fire conversion never zeroes slam damage", ref bad);

      Rows(new[]
      {
        crit,
        new Mod(Stat.Conversion, 1f, false) { Overs = new[] { Subject.Slashing, Subject.Blunt } }
      });
      yield return W(ArenaBumpsMax);

      HitData into = SlamHit(true, p, target, axe);
      Check(IsSlam(into) && into.m_damage.m_blunt > slam.m_damage.m_blunt,
        "t1805 conversion into blunt is retained by the slam", ref bad);

      Rows(new[]
      {
        crit,
        new Mod(Stat.MasterySlam1, 1f, false),
        new Mod(Stat.DamagePct, 15f, false) { Form = Form.Flat, Overs = new[] { Subject.Blunt, Subject.Slam } }
      });
      yield return W(0.5f);

      // The preview reads the same Progress stats as the attack, so the blunt-only check matches
      // what the player would see.
      Attack attack = AltAttacks.Effective(axe, Progress.Current.Stats);
      HitData.DamageTypes shown = Preview.Typed(axe, Progress.Current.Stats, attack);
      Check(GroundStrike.Is(attack) && shown.m_blunt > 0f && shown.m_slash == 0f && shown.m_pierce == 0f,
        "t1890 Ground Strike preview shows slam-specific blunt bonus and no slashing or piercing", ref bad);

      // Health is lowered and refilled just before the real swing, so hp0 is a full bar and any
      // hit shows as a drop.
      target.SetMaxHealth(3000f);
      target.SetHealth(3000f);
      float hp0 = target.GetHealth();
      p.AddStamina(999f);
      p.AddEitr(999f);
      // These two statics are shared with the Slam533Hit hook: the target identifies which Damage
      // calls matter, and the delivery text is whatever the hook left there.
      slam533Target = target;
      slam533Delivery = "";
      Harmony harmony = new Harmony("pov.selftest.slam533");
      // Priority.Last makes this prefix run after other prefixes on Character.Damage, so it sees
      // the hit as they leave it.
      harmony.Patch(AccessTools.Method(typeof(Character), "Damage"), new HarmonyMethod(typeof(SelfTest), "Slam533Hit") { priority = Priority.Last });
      bool started = p.StartAttack(null, true);
      yield return W(3f);

      // Unpatching after the 3 s wait limits the hook to the single attack started above.
      harmony.UnpatchSelf();
      slam533Target = null;
      Line("  native slam probe: " + slam533Delivery + " armour=" + target.GetBodyArmor().ToString());
      Check(started && target.GetHealth() < hp0,
        string.Format("t1805 actual battleaxe Ground Strike deals its granted blunt damage: started={0}, HP {1:0.00}->{2:0.00}, position={3}",
          started, hp0, target.GetHealth(), target.transform.position - p.transform.position), ref bad);
      Check(!L.T("@stat.MasterySlam1.fmt").Contains("only blunt") && !L.T("@mastery.affix.MasterySlam1.0").Contains("only blunt"),
        "t1847 mastery no longer incorrectly promises removal of elemental conversion", ref bad);
    }
    finally
    {
      // In an iterator this finally block also runs when the enumerator is disposed early, so the
      // dummy and stat rows are cleared however the run ends.
      if (target != null)
        ZNetScene.instance.Destroy(target.gameObject);
      Clear(p);
      Rows(Array.Empty<Mod>());
    }
    Line("  slam533: " + (bad != 0 ? bad.ToString() + " problem(s)" : "OK"));
    Line("  errors: " + ErrStop());
  }

  // A hit of the weapon's swing on target, built as the player's attack builds it: the ground
  // slam made from the weapon when slam is set, its primary attack otherwise.
  private static HitData SlamHit(bool slam, Player p, Character target, ItemDrop.ItemData weapon)
  {
    ItemDrop.ItemData.SharedData sh = weapon.m_shared;
    Attack a = slam ? Slams.GroundSlam(sh, sh.m_secondaryAttack, b => b.m_attackRange) : sh.m_attack.Clone();
    a.m_character = p;
    a.m_weapon = weapon;
    HitTag tags = slam ? HitTag.Slam : HitTag.None;
    HitData hit = HitBuilder.Make(a, target, target.GetCenterPoint(), target.GetCenterPoint() - p.GetCenterPoint(), 1f, tags);
    CriticalHits.AddTags(hit, tags);
    return hit;
  }

  // Whether the hit carries the slam tag.
  private static bool IsSlam(HitData hit) => (CriticalHits.TagsOf(hit) & HitTag.Slam) != 0;

  private static IEnumerator SmeltCaseRun(Player p, SelfTest.SmeltCase c, Action<bool, string> report)
  {
    // Everything is placed from the player's facing: the station 7 m ahead, the vacuum chest 3 m
    // to one side of it, the feeder 2.5 m to the other.
    Vector3 fw = Fw(p);
    Vector3 side = Vector3.Cross(Vector3.up, fw);
    Vector3 at = Grounded(p.transform.position + fw * 7f);
    Clear(p);
    SmeltClean(p.transform.position, 40f);
    yield return W(0.6f);

    GameObject prefab = ZNetScene.instance.GetPrefab(c.Prefab);
    if (prefab == null)
    {
      // A missing prefab reports true with SKIP, so a game without that station does not count as
      // a failure.
      report(true, c.Label + ": SKIP, no prefab " + c.Prefab + " in this game");
      yield break;
    }
    if (c.Vac.HasValue && VacuumChest.Prefab == null)
    {
      report(true, c.Label + ": SKIP, no vacuum chest prefab");
      yield break;
    }
    Rows(c.Mods);
    yield return W(ArenaBumpsMax);

    // The error baseline is taken before the station is spawned, so errors raised while creating
    // it count against the case.
    int err0 = errCount;
    GameObject station = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-fw));
    yield return W(1f);

    Smelter sm = station.GetComponent<Smelter>();
    ZNetView nview = sm != null ? sm.m_nview : null;
    if (sm == null || nview == null || !nview.IsValid())
    {
      report(false, c.Label + ": the station has no Smelter/ZNetView");
      yield break;
    }
    ZDO zdo = nview.GetZDO();
    if (c.Owned)
      station.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
    // A positive c.Sec overrides the prefab's time per product. Either way, sec is later checked
    // as unchanged after the run.
    float sec = c.Sec > 0f ? c.Sec : sm.m_secPerProduct;
    sm.m_secPerProduct = sec;
    if (c.Stack)
      sm.m_spawnStack = true;
    // The watch fields are reset per case because hooks elsewhere accumulate spawn counts, the
    // fastest observed time and made drops into them.
    smWatch = sm;
    smProduct = c.Product;
    smSpawnCalls = smSpawnStack = 0;
    smMinSec = float.MaxValue;
    smMade.Clear();

    Container vac = null;
    Container feeder = null;
    if (c.Vac.HasValue)
    {
      GameObject vacObject = UnityEngine.Object.Instantiate(VacuumChest.Prefab, Grounded(at + side * 3f), Quaternion.LookRotation(-fw));
      yield return W(0.8f);
      vac = vacObject.GetComponent<Container>();
      VacuumChest.Set(vac, 8f, c.Vac.Value);
      if (c.VacFull)
      {
        Inventory vacInv = vac.GetInventory();
        // The chest is filled one stone stack per empty slot, with 400 iterations as an upper
        // bound, to test the full-chest path.
        for (int i = 0; i < 400 && vacInv.GetEmptySlots() > 0; i++)
          vacInv.AddItem("Stone", 50, 1, 0, 0L, "", false, false);
      }
      yield return W(ArenaBumpsMax);
    }

    if (c.Feed)
    {
      GameObject chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), Grounded(at - side * 2.5f), Quaternion.LookRotation(-fw));
      yield return W(0.8f);
      chest.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
      feeder = chest.GetComponent<Container>();
      feeder.GetInventory().AddItem(c.Ore, c.NOre, 1, 0, 0L, "", false, false);
      if (c.Fuel != null)
        feeder.GetInventory().AddItem(c.Fuel, c.NFuel, 1, 0, 0L, "", false, false);
    }

    (int, int, int) before = SmeltCount(p, c.Product, at);
    // SmeltCount yields ground, chests and pack counts; their sum before feeding is subtracted
    // later, so items already present are not counted as made.
    int out0 = before.Item1 + before.Item2 + before.Item3;

    if (!c.Feed)
    {
      if (c.Rpc)
      {
        // Ore is capped at the station's capacity. The fuel loop re-evaluates its Min on each
        // pass, with the same effect.
        int nOre = Mathf.Min(c.NOre, sm.m_maxOre);
        for (int i = 0; i < nOre; i++)
          nview.InvokeRPC("RPC_AddOre", c.Ore, false);
        if (c.Fuel != null)
        {
          for (int i = 0; i < Mathf.Min(c.NFuel, sm.m_maxFuel); i++)
            nview.InvokeRPC("RPC_AddFuel");
        }
        yield return W(0.4f);
      }
      else
      {
        Inventory pack = p.GetInventory();
        pack.AddItem(c.Ore, c.NOre, 1, 0, 0L, "", false, false);
        if (c.Fuel != null)
          pack.AddItem(c.Fuel, c.NFuel, 1, 0, 0L, "", false, false);
        MethodInfo onAddOre = AccessTools.Method(typeof(Smelter), "OnAddOre");
        MethodInfo onAddFuel = AccessTools.Method(typeof(Smelter), "OnAddFuel");
        for (int i = 0; i < c.NOre; i++)
        {
          // OnAddOre is called through reflection with the player as user, taking one item per
          // call from the pack. The 0.1 s yield lets each call settle before the next.
          onAddOre.Invoke(sm, new object[] { null, p, null });
          yield return W(0.1f);
        }
        if (c.Fuel != null)
        {
          for (int i = 0; i < c.NFuel; i++)
          {
            onAddFuel.Invoke(sm, new object[] { null, p, null });
            yield return W(0.1f);
          }
        }
      }
    }

    int queued = sm.GetQueueSize();
    float fuel0 = zdo.GetFloat(ZDOVars.s_fuel, 0f);
    if (c.Skip)
      zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().AddSeconds(-3600d).Ticks);
    string smeltBonus = Credit.Bonus(nview, "smelt").ToString("0.##");
    string barBonus = Credit.Bonus(nview, "bar").ToString("0.##");

    // With a feeder, the station draws from the chest, so the target is the ore placed there;
    // otherwise it is what actually queued.
    int expected = c.Feed ? c.NOre : queued;
    if (c.Fuel != null && sm.m_fuelPerProduct > 0)
    {
      float fuelIn = c.Feed ? c.NFuel : fuel0;
      // Fuel limits output: 20 fuel at 2 per product gives floor(10.001) = 10. The 0.001 keeps a
      // float quotient such as 9.9999 from flooring to 9.
      expected = Mathf.Min(expected, Mathf.FloorToInt(fuelIn / sm.m_fuelPerProduct + 0.001f));
    }
    expected *= c.Factor;

    float waited = 0f;
    int made = 0;
    (int, int, int) counts = (0, 0, 0);
    // Polls once per second up to c.Wait seconds and stops early once the target is met. An
    // expected of 0 never stops early and later fails the case.
    while (waited < c.Wait)
    {
      yield return W(1f);
      waited++;
      counts = SmeltCount(p, c.Product, at);
      made = counts.Item1 + counts.Item2 + counts.Item3 - out0;
      if (made >= expected && expected > 0)
        break;
    }
    yield return W(0.5f);

    counts = SmeltCount(p, c.Product, at);
    made = counts.Item1 + counts.Item2 + counts.Item3 - out0;
    // Only spawned drops whose network view is still valid count as alive; drops that were picked
    // up or destroyed are excluded.
    int alive = smMade.Count(d => d != null && d.m_nview != null && d.m_nview.IsValid());
    int queueLeft = sm.GetQueueSize();
    float fuel1 = zdo.GetFloat(ZDOVars.s_fuel, 0f);
    int held = zdo.GetInt(ZDOVars.s_spawnAmount, 0);
    float secAfter = sm.m_secPerProduct;
    // -1 marks that no feeder chest exists.
    int oreLeft = feeder != null ? SmeltShared(c.Ore, feeder, null) : -1;
    // The time per product must be unchanged by the run, and any fastest time observed must be
    // positive.
    bool timeOk = Mathf.Abs(secAfter - sec) < 0.001f && (smMinSec == float.MaxValue || smMinSec > 0f);
    int errs = errCount - err0;
    bool vacTakes = !c.Vac.HasValue || VacuumChest.Takes(c.Vac.Value, VacuumChest.Classify(c.Product, sm));
    string where = string.Format("ground {0}, chests {1}, pack {2}", counts.Item1, counts.Item2, counts.Item3);
    string vacText = c.Vac.HasValue
      ? string.Format(", vacuum chest takes it {0}{1}, in it {2}", vacTakes, c.VacFull ? " (full)" : "", SmeltShared(c.Product, vac, null))
      : "";
    string feedText = c.Feed ? string.Format(", ore left in the feeding chest {0} of {1}", oreLeft, c.NOre) : "";
    bool ok = expected > 0 && made >= expected && timeOk && errs == 0;

    string fuelText = "";
    if (c.Speed >= 0f && c.Fuel != null && made > 0 && sm.m_fuelPerProduct > 0)
    {
      // Speed is a fractional bonus: a speed of 0.5 on 30 s expects 20 s per product.
      float secExpected = sec / (1f + c.Speed);
      float fuelPerProduct = (fuel0 - fuel1) / made;
      // The tolerance shrinks as more products are made. Recipe fuel 1, 10 s and 5 made give
      // 1/10/5 + 0.05 = 0.07.
      float slack = sm.m_fuelPerProduct / secExpected / made + 0.05f;
      bool fuelOk = Mathf.Abs(fuelPerProduct - sm.m_fuelPerProduct) <= slack;
      // With no speed bonus, timing is not checked. Otherwise a fastest time must have been
      // observed within 0.01 s of the expected value.
      bool speedOk = c.Speed <= 0f || smMinSec != float.MaxValue && Mathf.Abs(smMinSec - secExpected) < 0.01f;
      ok &= fuelOk & speedOk;
      fuelText = string.Format("; fuel per product {0:0.##} (recipe {1}, allowed ±{2:0.##}) {3}, time per product {4:0.##} s {5}",
        fuelPerProduct, sm.m_fuelPerProduct, slack, fuelOk ? "ok" : "WRONG", secExpected, speedOk ? "ok" : "WRONG");
    }

    report(ok,
      string.Format("{0}: queued {1} {2}{3}, queue left {4}, held for a stack {5}; ",
        c.Label, queued, c.Ore, c.Fuel != null ? string.Format(", fuel {0:0.#} -> {1:0.#} {2}", fuel0, fuel1, c.Fuel) : "", queueLeft, held)
      + string.Format("Spawn x{0} (stack {1}), made {2}, alive {3}; out {4} ({5}){6}{7}, expected {8} after {9:0} s; ",
        smSpawnCalls, smSpawnStack, smMade.Count, alive, made, where, vacText, feedText, expected, waited)
      + string.Format("sec/product {0:0.##} -> fastest {1}, after {2:0.##}; furnace bonus smelt {3}, bar {4}; errors +{5}{6}",
        sec, smMinSec == float.MaxValue ? "-" : smMinSec.ToString("0.###"), secAfter, smeltBonus, barBonus, errs, fuelText));

    // The watch is cleared before cleanup, so removing the station and chests is not recorded
    // against the next case.
    smWatch = null;
    SmeltClean(p.transform.position, 40f);
    yield return W(0.4f);
  }
}
