/*
 * Self-test coroutines that each drive a live player through one feature and print the results.
 * The features are sigil slot lines and their text, sigil-driven stat effects, a trader's bronze
 * offer gated on known materials, a battery of smelter scenarios, and soft-tissue deposits read as
 * ore rocks. Each step brackets its work with ErrStart and ErrStop, resets its own failure counter
 * and prints a one-line summary at the end. Steps that change the player's rows call Clear and
 * Rows with an empty array at both ends so one step's mods cannot leak into the next. The smelt
 * probes are patched in only while Smelt1407Step runs and report through the shared smWatch,
 * smProduct, smMade, smSpawnCalls, smSpawnStack and smMinSec fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Loot;
using UnityEngine;
using Jotunn.Managers;
using HarmonyLib;
using Random = System.Random;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;

namespace PassiveTree {
public static partial class SelfTest {
  // ---- Sigils v2 (Sigils v2.md, section 5) ---------------------------

  // The row semantics of the supports, the condition test, and every Boss Sigil line of the eleven sigils rendered and its text built (no markup left behind)
  private static Mod Sx(Stat st, float v, Form f, params Subject[] o) {
    // An empty subject list is stored as null rather than as an empty array, so a call with no
    // subjects yields a mod with no Overs at all.
    return new Mod(st, v) { Form = f, Overs = o.Length > 0 ? o : null };
  }

  /// <summary>
  /// Part 1 checks how the two test items are classified into slots, part 2 checks which Broken
  /// Chains line each slot gets and what a socketed Misty Hive does, part 3 checks every sigil
  /// line's build, and part 4 checks the burning condition.
  /// </summary>
  private static IEnumerator SigilsV2Step(Player p) {
    ErrStart();
    exBad = 0;
    Clear(p);
    // Starts from no rows so the spell-area reading in part 2 comes only from the socketed sigil.
    Rows(Array.Empty<Mod>());
    // God mode keeps the burning given in part 4 from killing the player mid-test.
    p.SetGodMode(true);
    var staff = Give(p, "StaffFireball");
    var sword = Give(p, "SwordIron");
    // When Give returns null the message uses AgNone instead of calling SlotOf on a null item, so
    // a missing item fails the check without throwing.
    Ex(staff != null && BossSigils.SlotOf(staff) == BossSigils.Slot.MagicWeapon,
      "staff slot: " + (staff == null ? AgNone : BossSigils.SlotOf(staff).ToString()) +
      " (MagicWeapon expected)");
    Ex(sword != null && BossSigils.SlotOf(sword) == BossSigils.Slot.Weapon,
      "sword slot: " + (sword == null ? AgNone : BossSigils.SlotOf(sword).ToString()) +
      " (Weapon expected)");
    // The transfer sigil (Sigils v2 section 6.2): only the one line for the slot
    var brokenMagic = BossSigils.LineFor("PT_SigilBrokenChains", BossSigils.Slot.MagicWeapon);
    // Only the magic-weapon line is asserted; the martial-weapon lookup below is printed for
    // information and never counts as a failure.
    var brokenWeapon = BossSigils.LineFor("PT_SigilBrokenChains", BossSigils.Slot.Weapon);
    Ex(brokenMagic != null && brokenMagic.Id == "broken-chains.weapon",
      "Kall in a magic weapon: " + (brokenMagic != null ? brokenMagic.Id : "none") +
      " (the attack->spell line)");
    Line("    Kall in a martial weapon: " + (brokenWeapon != null ? brokenWeapon.Id : "none (part 2: spell->attack transfer)"));
    if (staff != null) {
      // A socket is added and the sigil inserted at index 0 before the staff is wielded, so the
      // sigil is already in place when the equip recomputes stats.
      ItemSockets.Add(staff, 'r');
      ItemSockets.InsertAt(staff, "PT_SigilMistHive", 0);
      yield return Wield(p, staff, 4f);
      yield return W(0.4f);
      var mag = Subjects.Of(Subject.Spell);
      // The area is read from the global sheet filtered by the spell subject set, so a sigil row
      // scoped to spells shows up here. The check passes within 0.001 of 0.20, so a reading of
      // 0.2004 passes and 0.202 fails.
      var area = Progress.Current.Stats.Get(Stat.AreaPct, mag.Slotted());
      Ex(Mathf.Abs(area - 0.20f) < 0.001f,
        string.Format("Misty Hive in a staff: spell area +{0:P0} (20% expected)", area));
      // Unequipping removes the staff's sigil before the sheet-wide checks that follow.
      p.UnequipItem(staff, true);
      yield return W(0.2f);
    }

    // Part 3: every one of the eleven sigils' lines renders, builds, and the text carries no markup
    int lns = 0; int brk = 0; string bad = "";
    // A line counts as broken when it builds neither global nor local mods, when its plain text is
    // empty, or when a "{" survives in the text as an unfilled placeholder.
    foreach (var ln in BossSigils.Lines) {
      lns++;
      try {
        var rows = BossSigils.ModsOf(ln, 1f);
        var locs = BossSigils.LocalModsOf(ln, 1f);
        var txt = Plain(BossSigils.Text(ln, 1f, false));
        if (rows.Length + locs.Length == 0 || string.IsNullOrEmpty(txt) || txt.Contains("{")) {
          brk++;
          bad += " " + ln.Id;
        }
      } catch (Exception e) {
        brk++;
        bad += " " + ln.Id + "(" + e.Message + ")";
      }
    }
    Ex(brk == 0, string.Format("{0} sigil lines build rows and text; broken:{1}",
      lns, brk == 0 ? " none" : bad));
    var sigils = new[] {
      "PT_SigilFirstStorm", "PT_SigilAncientRoots", "PT_SigilGraveMire", "PT_SigilFrostWing",
      "PT_SigilAshenCrown", "PT_SigilLastFlame", "PT_SigilBrokenChains", "PT_SigilFirstOath",
      "PT_SigilOathDevourer", "PT_SigilCrimsonBrood", "PT_SigilMistHive"
    };
    for (int si = 0; si < sigils.Length; si++) {
      string sig = sigils[si];
      // Lists the slots, in BossSigils.Order, for which LineFor finds a line for this sigil; the
      // counts are only printed and are not asserted.
      var slots = BossSigils.Order.Where(s => BossSigils.LineFor(sig, s) != null).ToArray();
      Line(string.Format("    {0}: {1} slots with a line [{2}]", sig, slots.Length,
        string.Join(AgComma, slots.Select(s => s.ToString()).ToArray())));
    }

    // Part 4: the condition test, reusing the Burning effect
    DamagingAilments.Give(Subject.Burning, p, null, 50f);
    yield return W(0.3f);
    // The burning condition is sampled once while the effect is on and once after it is removed.
    // Both samples are needed: a condition that always reads true or always false fails the pair.
    bool burning = Conditions.Active(Condition.Burning, 0f, Subject.None);
    // The pause after removal gives the status manager time to drop the effect before the second
    // sample.
    p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
    yield return W(0.3f);
    bool off = Conditions.Active(Condition.Burning, 0f, Subject.None);
    Ex(burning && !off,
      string.Format("condition «you are burning»: while burning {0}, after {1} (True, False expected)",
        burning, off));

    Clear(p);
    Rows(Array.Empty<Mod>());
    Line("  sigilsv2: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
  }

  // Sigils v2 (section 4): shield block power, summon health, the source share, parry ailments as gauge level, and a companion's resistances
  private static IEnumerator SigilsV2cStep(Player p) {
    ErrStart();
    exBad = 0;
    Clear(p);
    Rows(Array.Empty<Mod>());
    p.SetGodMode(true);
    yield return ToArena(p);
    // Part 1: shield block power, measured through Preview.ShieldBlock against a wooden shield
    var shield = Give(p, "ShieldWood");
    if (shield != null) {
      float v1, v2;
      {
        // Two fresh sheets that differ only by one multiplicative -10% block-power row. Block
        // power of the same shield is previewed against each, so the ratio isolates that row.
        var none = new StatSet();
        var one = new StatSet();
        one.AddAll(new[] { new Mod(Stat.BlockPowerPct, -0.10f, true) });
        v1 = Preview.ShieldBlock(none, shield, 100f);
        v2 = Preview.ShieldBlock(one, shield, 100f);
      }
      // The ratio v2 / v1 is compared with LumShare, which the message gives as ×0.9. For example,
      // previews of 40 and 36 give 0.9.
      Ex(Mathf.Abs(v2 / v1 - LumShare) < 0.001f,
        string.Format("block power with ×0.9: {0:0.#} against {1:0.#} (×0.9 expected)", v2, v1));
    } else {
      Ex(false, "no wooden shield");
    }

    // Part 2: the summon-health factor against a sheet with minion rows
    {
      var group = new StatSet();
      // An increased +20% row and a multiplicative -10% row, both scoped to minions, should
      // combine as 1.2 × 0.9 = 1.08. The tolerance of 0.002 accepts anything from 1.078 to 1.082.
      group.AddAll(new[] {
        new Mod(Stat.MaxHealthPct, 0.20f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } },
        new Mod(Stat.MaxHealthPct, -0.10f, true) { Overs = new[] { Subject.Minion } }
      });
      float f = CreatureBonuses.MinionHealthFactor(group);
      Ex(Mathf.Abs(f - 1.2f * (1f - 0.1f)) < 0.002f,
        string.Format("summon health with +20% and ×0.9: ×{0:0.###} (1.2 × 0.9 = ×1.08 expected)", f));
    }

    // Part 3: the share of piercing damage that builds bleeding
    Rows(new[] { new Mod(Stat.SourceShare, 0.40f, false) { Overs = new[] { Subject.Piercing, Subject.Bleeding } } });
    // The wait gives the new rows time to reach the place where ElementalBonuses.Read looks them
    // up.
    yield return W(1.2f);
    float share = ElementalBonuses.Read(p, Stat.SourceShare, Subject.Piercing, Subject.Bleeding);
    Ex(Mathf.Abs(share - 0.40f) < 0.001f,
      string.Format("40% of piercing builds bleeding: the share the target's owner reads {0:P0}", share));
    {
      var sheetAll = new StatSet();
      // A 100% share scoped to Spell, FromAllDamage and Bleeding. A spell hit's subject set
      // carries all three and reads 1; a melee hit's set lacks Spell and must read exactly 0.
      sheetAll.AddAll(new[] { new Mod(Stat.SourceShare, 1.0f, false) { Overs = new[] { Subject.Spell, Subject.FromAllDamage, Subject.Bleeding } } });
      // The readings of a spell hit and of a melee hit
      var sp = Subjects.Of(Subject.Spell);
      sp.Add(Subject.FromAllDamage);
      sp.Add(Subject.Bleeding);
      var me = Subjects.Of(Subject.Melee);
      me.Add(Subject.FromAllDamage);
      me.Add(Subject.Bleeding);
      var shareOfSpell = sheetAll.Get(Stat.SourceShare, sp.Slotted().Require(Subject.FromAllDamage, Subject.Bleeding));
      var shareOfMelee = sheetAll.Get(Stat.SourceShare, me.Slotted().Require(Subject.FromAllDamage, Subject.Bleeding));
      Ex(Mathf.Abs(shareOfSpell - 1f) < 0.001f && shareOfMelee == 0f,
        string.Format("the whole spell hit builds bleeding: spell share {0:P0}, melee {1:P0} (100%, 0%)",
          shareOfSpell, shareOfMelee));
    }
    // Clears the share row before spawning creatures so it cannot colour the parry and companion
    // parts.
    Rows(Array.Empty<Mod>());

    // Part 4: a parried blow building chill on a fresh dummy
    var dir = p.transform.forward;
    {
      // The dummy spawns three metres ahead of the player, turned to face them, and is calmed
      // before any blow is applied.
      var dummy = RcSpawn("Greydwarf", p.transform.position + dir * 3f, -dir);
      if (dummy != null) {
        yield return W(0.3f);
        Calm(new List<Character> { dummy });
        var blow = new StatSet();
        blow.AddAll(new[] { new Mod(Stat.FromDamageShare, 0.30f, false) { Overs = new[] { Subject.Chill, Subject.ParryResponse } } });
        float hp = EnemyDifficulty.BaseMaxHealth(dummy);
        // The blow is worth half of a full gauge measured in the dummy's base health, and 30% of
        // it turns to chill, so about 0.5 × 0.3 = 15% of the gauge is expected. The check accepts
        // anything strictly between 10% and 20%, with no freeze yet.
        Combat.Thorns.ParryAilments(dummy, hp * Ailments.Full * 0.5f, blow, p);
        yield return W(0.1f);
        float lv = AilmentGauges.Level(dummy, AilmentGauges.Kind.Chill);
        bool frozen0 = DamageNet.Has(dummy, SEMan.s_statusEffectFrost);
        // A second blow worth four full gauges at the same 30% share should push the gauge past
        // full and apply the frost effect.
        Combat.Thorns.ParryAilments(dummy, hp * Ailments.Full * 4f, blow, p);
        yield return W(0.2f);
        bool frozen1 = DamageNet.Has(dummy, SEMan.s_statusEffectFrost);
        var off = new StatSet();
        Combat.Thorns.ParryAilments(dummy, hp, off, p);
        Ex(lv > 0.10f && lv < 0.20f && !frozen0 && frozen1,
          string.Format("parry chill: 30% of a parried blow worth half a gauge -> {0:P0} of the gauge, chilled {1}; a big parried blow -> chilled {2} (about 15%, False, True)",
            lv, frozen0, frozen1));
        ZNetScene.instance.Destroy(dummy.gameObject);
      } else {
        Ex(false, "no dummy");
      }
    }
    // A 15% resistance row scoped to companions is set before the wolf exists, so it must apply
    // once the wolf becomes a companion.
    Rows(new[] { new Mod(Stat.ResistancePct, 0.15f, false) { Overs = new[] { Subject.Companion } } });
    yield return W(0.3f);
    var wolf = RcSpawn("Wolf", p.transform.position + dir * 3f, -dir);
    if (wolf != null) {
      yield return W(0.4f);
      Companions.MakeCompanion(wolf, "Kit");
      // The long wait gives the companion setup time to complete before its resistance is read.
      yield return W(1.6f);
      float res = CreatureBonuses.CompanionResist(wolf);
      var probe = new HitData { m_point = wolf.GetCenterPoint() };
      probe.m_damage.m_fire = 100f;
      probe.SetAttacker(null);
      // This is a lower bound rather than an equality, since other pet rows may raise the value
      // above 15%.
      Ex(res >= 0.149f,
        string.Format("your companion's resistances: +{0:P0} (15% expected; pet rows would add)", res));
      ZNetScene.instance.Destroy(wolf.gameObject);
    } else {
      Ex(false, "no wolf");
    }

    Clear(p);
    Rows(Array.Empty<Mod>());
    Line("  sigilsv2c: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
  }

  // A trader offers bronze only once a player has known the material
  private static IEnumerator SigridMats1108Step(Player p) {
    ErrStart();
    acBad = 0;
    var bronze = ObjectDB.instance.GetItemPrefab("Bronze").GetComponent<ItemDrop>().m_itemData;
    // The original known state is captured first so the finally block can put it back exactly.
    bool known = p.m_knownMaterial.Contains(bronze.m_shared.m_name);
    try {
      p.m_knownMaterial.Remove(bronze.m_shared.m_name);
      Ac(!OpenGear.KnownMaterial(bronze), "bronze nobody has had: not offered");
      p.m_knownMaterial.Add(bronze.m_shared.m_name);
      Ac(OpenGear.KnownMaterial(bronze), "bronze once a player has had it: offered");
      // Bronze is removed again before the stock rolls, so every visit below runs with bronze
      // unknown.
      p.m_knownMaterial.Remove(bronze.m_shared.m_name);
      // A scratch ZDO placed 500 units above the player holds the rolled stock and is destroyed
      // after the loop.
      var zdo = ZDOMan.instance.CreateNewZDO(p.transform.position + Vector3.up * 500f, 0);
      int stacks = 0;
      // Twenty visits use seeds 0 to 19, so the rolls are repeatable. A single bronze stack on any
      // visit fails the check.
      for (int visit = 0; visit < 20; visit++) {
        Sigrid.RollStock(zdo, zdo.GetPosition(), 40, "sigridmats-" + visit, new Random(visit));
        foreach (var item in Sigrid.ReadStock(zdo)) {
          if (item != null && item.m_shared.m_name == bronze.m_shared.m_name) stacks++;
        }
      }
      Ac(stacks == 0, string.Format("20 visits at Swamp level with no bronze known: bronze stacks {0}", stacks));
      ZDOMan.instance.DestroyZDO(zdo);
    } finally {
      if (known) p.m_knownMaterial.Add(bronze.m_shared.m_name);
      else p.m_knownMaterial.Remove(bronze.m_shared.m_name);
    }
    // The single yield gives the step a frame before its report, as the other coroutine steps do.
    yield return null;
    Line("  sigridmats: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
  }

  // Records what the slam test's target was finally dealt
  private static void Slam533Hit(Character __instance, HitData hit) {
    if (__instance != slam533Target) return;
    slam533Delivery += string.Format(" delivered blunt={0:0.000}, total={1:0.000}, tags={2}, current={3};",
      hit.m_damage.m_blunt, hit.GetTotalDamage(), CriticalHits.TagsOf(hit), HitContext.Current);
  }

  /// <summary>
  /// Patched as a postfix on Smelter.Spawn. It counts spawn calls and sums their stack sizes, but
  /// only for the smelter in smWatch.
  /// </summary>
  private static void SmeltSpawnProbe(Smelter __instance, int stack) {
    if (__instance != null && __instance == smWatch) {
      smSpawnCalls++;
      smSpawnStack += stack;
    }
  }

  /// <summary>
  /// Patched as a postfix on ItemDrop.OnCreateNew; it collects each newly created drop whose prefab
  /// name equals smProduct.
  /// </summary>
  private static void SmeltMadeProbe(ItemDrop item) {
    if (item != null && smProduct != null && Utils.GetPrefabName(item.gameObject) == smProduct) smMade.Add(item);
  }

  /// <summary>
  /// Patched as a prefix on UpdateSmelter at Priority.Last, so it runs after other prefixes and
  /// keeps the lowest seconds-per-product seen on the watched smelter.
  /// </summary>
  private static void SmeltSecProbe(Smelter __instance) {
    if (__instance != null && __instance == smWatch && __instance.m_secPerProduct < smMinSec)
      smMinSec = __instance.m_secPerProduct;
  }

  // Clears every dropped item, station and vacuum chest in range
  private static void SmeltClean(Vector3 at, float r) {
    // Falls back to the "PT_VacuumBox" name when the vacuum chest prefab is not loaded.
    string vacName = VacuumChest.Prefab != null ? VacuumChest.Prefab.name : "PT_VacuumBox";
    foreach (var z in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)) {
      if (z == null || !z.IsValid() || Vector3.Distance(z.transform.position, at) > r) continue;
      string n = z.name;
      // Only vacuum chests, the listed smelt stations (both matched by name prefix) and item drops
      // are removed; other networked objects in range stay.
      bool ours = n.StartsWith(vacName) || SmeltStations.Any(s => n.StartsWith(s)) ||
        z.GetComponent<ItemDrop>() != null;
      if (!ours) continue;
      // Ownership is claimed before the destroy so this client may remove objects another peer
      // owns.
      z.ClaimOwnership();
      ZNetScene.instance.Destroy(z.gameObject);
    }
  }

  // What a container or an inventory holds of a prefab, by the item's own shared name
  private static int SmeltShared(string product, Container c, Inventory inv) {
    var prefab = ObjectDB.instance?.GetItemPrefab(product)?.GetComponent<ItemDrop>()?.m_itemData;
    string sn = prefab?.m_shared?.m_name;
    // When both are given, the inventory wins over the container. An unknown product or a missing
    // inventory returns 0.
    var box = inv ?? c?.GetInventory();
    if (sn == null || box == null) return 0;
    return box.CountItems(sn);
  }

  // The product lying in the world near the stations, held in containers there, and carried by the player
  private static (int alive, int station, int carried) SmeltCount(Player p, string product, Vector3 at) {
    int alive = 0;
    foreach (var d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) {
      if (d == null || d.m_nview == null || !d.m_nview.IsValid()) continue;
      if (Utils.GetPrefabName(d.gameObject) != product) continue;
      // Drops are summed by stack size within 15 units, while containers below are searched within
      // 20, so the two counts use different reaches.
      if (Vector3.Distance(d.transform.position, at) < 15f) alive += d.m_itemData.m_stack;
    }
    int stations = 0;
    foreach (var c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None)) {
      if (c == null) continue;
      if (Vector3.Distance(c.transform.position, at) < 20f) stations += SmeltShared(product, c, null);
    }
    return (alive, stations, SmeltShared(product, null, p.GetInventory()));
  }

  private static IEnumerator Smelt1407Step(Player p) {
    ErrStart();
    int bad = 0; int cases = 0;
    Clear(p);
    Rows(Array.Empty<Mod>());
    p.SetGodMode(true);
    // The patches live under their own Harmony id, so UnpatchSelf in the finally block removes
    // only these three probes.
    var h = new Harmony("pov.selftest.smelt1407");
    h.Patch(AccessTools.Method(typeof(Smelter), "Spawn"), postfix: new HarmonyMethod(typeof(SelfTest), "SmeltSpawnProbe"));
    h.Patch(AccessTools.Method(typeof(ItemDrop), "OnCreateNew", new[] { typeof(ItemDrop), typeof(bool) }),
      postfix: new HarmonyMethod(typeof(SelfTest), "SmeltMadeProbe"));
    h.Patch(AccessTools.Method(typeof(Smelter), "UpdateSmelter"),
      prefix: new HarmonyMethod(typeof(SelfTest), "SmeltSecProbe") { priority = Priority.Last });
    // By hand, owned, and Chest feed from a chest
    var feed = new Mod(Stat.ChestFeed, 1f);
    // Each case is a configured SmeltCase run by SmeltCaseRun. The flags set below select
    // ownership, chest feed, vacuum category, time skipping, queue size, stack output and the
    // expected output factor.
    var cases1407 = new List<SmeltCase> {
      NewCase("smelter, by hand, no owner", "smelter"),
      NewCase("charcoal kiln, by hand, no owner", "charcoal_kiln"),
      NewCase("blast furnace, by hand, no owner", "blastfurnace"),
      NewCase("eitr refinery, by hand, no owner", "eitrrefinery")
    };
    var ownedSmelter = NewCase("smelter, by hand, owned", "smelter");
    ownedSmelter.Owned = true;
    cases1407.Add(ownedSmelter);
    var ownedKiln = NewCase("charcoal kiln, by hand, owned", "charcoal_kiln");
    ownedKiln.Owned = true;
    cases1407.Add(ownedKiln);
    var feedSmelter = NewCase("smelter, Chest feed from a chest", "smelter");
    feedSmelter.Owned = true;
    feedSmelter.Feed = true;
    feedSmelter.Mods = new[] { feed };
    feedSmelter.NFuel = 8;
    feedSmelter.Wait = 30f;
    cases1407.Add(feedSmelter);
    var feedKiln = NewCase("charcoal kiln, Chest feed from a chest", "charcoal_kiln");
    feedKiln.Owned = true;
    feedKiln.Feed = true;
    feedKiln.Mods = new[] { feed };
    feedKiln.Wait = 30f;
    cases1407.Add(feedKiln);
    // Each vacuum category, a full box, and the charcoal kiln's two boxes
    foreach (var cat in new[] { VacuumChest.Category.All, VacuumChest.Category.Bars, VacuumChest.Category.Coal, VacuumChest.Category.Other }) {
      var vacCase = NewCase("smelter + vacuum chest '" + cat + "'", "smelter");
      vacCase.Vac = cat;
      cases1407.Add(vacCase);
    }
    var fullVac = NewCase("smelter + FULL vacuum chest 'All'", "smelter");
    fullVac.Vac = VacuumChest.Category.All;
    fullVac.VacFull = true;
    cases1407.Add(fullVac);
    var kilnCoal = NewCase("charcoal kiln + vacuum chest 'Coal'", "charcoal_kiln");
    kilnCoal.Vac = VacuumChest.Category.Coal;
    cases1407.Add(kilnCoal);
    var kilnBars = NewCase("charcoal kiln + vacuum chest 'Bars' (does not take coal)", "charcoal_kiln");
    kilnBars.Vac = VacuumChest.Category.Bars;
    cases1407.Add(kilnBars);
    // Smelt speed at 0/50/300/2000 percent, with 3600 s skipped
    foreach (float speed in new[] { 0f, 0.50f, 3.00f, 20.00f }) {
      var speedCase = NewCase($"smelter, smelt speed +{speed * 100f:0}%, vanilla time, 3600 s skipped", "smelter");
      speedCase.Owned = true;
      speedCase.Sec = 0;
      speedCase.Skip = true;
      speedCase.Rpc = true;
      speedCase.NOre = 8;
      speedCase.NFuel = 20;
      speedCase.Mods = new[] { SmeltSpeedMod(speed) };
      speedCase.Wait = 8f;
      speedCase.Speed = speed;
      cases1407.Add(speedCase);
    }
    var kilnSpeed = NewCase("charcoal kiln, smelt speed +300%, vanilla time, 3600 s skipped", "charcoal_kiln");
    kilnSpeed.Owned = true;
    kilnSpeed.Sec = 0;
    kilnSpeed.Skip = true;
    kilnSpeed.Rpc = true;
    kilnSpeed.NOre = 4;
    kilnSpeed.Mods = new[] { SmeltSpeedMod(3.00f) };
    kilnSpeed.Wait = 6f;
    cases1407.Add(kilnSpeed);
    // A full queue with no vacuum chest and no Chest feed
    var fullSmelter = NewCase("smelter, full queue, vanilla time, 3600 s skipped, no owner", "smelter");
    fullSmelter.Sec = 0;
    fullSmelter.Skip = true;
    fullSmelter.Rpc = true;
    fullSmelter.NOre = 99;
    fullSmelter.NFuel = 99;
    fullSmelter.Wait = 8f;
    cases1407.Add(fullSmelter);
    var fullKiln = NewCase("charcoal kiln, full queue, vanilla time, 3600 s skipped, no owner", "charcoal_kiln");
    fullKiln.Sec = 0;
    fullKiln.Skip = true;
    fullKiln.Rpc = true;
    fullKiln.NOre = 99;
    fullKiln.Wait = 8f;
    cases1407.Add(fullKiln);
    // Output as one stack
    var stackSmelter = NewCase("smelter, output as one stack (m_spawnStack)", "smelter");
    stackSmelter.Stack = true;
    cases1407.Add(stackSmelter);
    var stackKiln = NewCase("charcoal kiln, stack output, 3600 s skipped", "charcoal_kiln");
    stackKiln.Stack = true;
    stackKiln.Sec = 0;
    stackKiln.Skip = true;
    stackKiln.Rpc = true;
    stackKiln.NOre = 99;
    stackKiln.Wait = 8f;
    cases1407.Add(stackKiln);
    // The extra bar at 100%
    var extraSmelter = NewCase("smelter, extra bar 100%", "smelter");
    extraSmelter.Owned = true;
    extraSmelter.Mods = new[] { ExtraBarMod() };
    // Factor 2 pairs with a 100% extra-bar chance, as each product should arrive doubled.
    extraSmelter.Factor = 2;
    cases1407.Add(extraSmelter);
    var extraKiln = NewCase("charcoal kiln, extra 100%", "charcoal_kiln");
    extraKiln.Owned = true;
    extraKiln.Mods = new[] { ExtraBarMod() };
    extraKiln.Factor = 2;
    cases1407.Add(extraKiln);
    var extraVac = NewCase("smelter + vacuum chest 'All', extra bar 100%", "smelter");
    extraVac.Owned = true;
    extraVac.Mods = new[] { ExtraBarMod() };
    extraVac.Factor = 2;
    extraVac.Vac = VacuumChest.Category.All;
    cases1407.Add(extraVac);
    try {
      foreach (var c in cases1407) {
        cases++;
        bool ok = true;
        string line = null;
        // The callback fills ok and line. A case that ends without calling it keeps ok true and is
        // printed as "no result" without a FAIL mark.
        var run = SmeltCaseRun(p, c, (good, text) => { ok = good; line = text; });
        while (true) {
          object cur;
          // The run is stepped by hand because C# does not allow a yield return inside a try block
          // that has a catch clause. A throwing case is recorded as a failure and the loop moves
          // on to the next case.
          try { if (!run.MoveNext()) break; cur = run.Current; }
          catch (Exception e) { ok = false; line = c.Label + ": threw " + e.GetType().Name + ": " + e.Message; break; }
          yield return cur;
        }
        if (!ok) bad++;
        Line("  " + (line ?? c.Label + ": no result") + (ok ? "" : "  ! FAIL"));
      }
    } finally {
      // The finally block removes the patches, clears the probe state and sweeps the area, even
      // when the step is stopped early.
      h.UnpatchSelf();
      smWatch = null;
      smProduct = null;
      smMade.Clear();
      SmeltClean(p.transform.position, SweepRadius);
      Rows(Array.Empty<Mod>());
      Clear(p);
    }
    Line($"  smelt1407: {cases} scenario(s), {bad} problem(s)");
    Line("  errors: " + ErrStop());
  }

  // The soft-tissue deposits read as ore rocks with an ore table the map sight knows
  private static IEnumerator SoftTissueStep(Player p) {
    ErrStart();
    int bad = 0;
    void Check(bool ok, string text) {
      if (!ok) bad++;
      Line("    " + text + (ok ? "" : "  ! FAIL"));
    }
    foreach (string name in new[] { "giant_brain", "giant_brain_frac" }) {
      var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
      if (prefab == null) {
        Check(false, name + ": no prefab");
      } else {
        var destructible = prefab.GetComponent<Destructible>();
        var rock5 = prefab.GetComponent<MineRock5>();
        var rock = prefab.GetComponent<MineRock>();
        // The drop table comes from a Destructible through WeakSpots.OreTable, otherwise from
        // MineRock5, otherwise from MineRock. A prefab with none of the three gives a null table
        // and fails.
        DropTable table = destructible != null ? WeakSpots.OreTable(destructible)
          : rock5 != null ? rock5.m_dropItems : rock?.m_dropItems;
        // The component passed to DepositOf follows the same order of preference as the table.
        Component comp = (Component)destructible ?? (Component)rock5 ?? rock;
        Subject deposit = RuneVein.DepositOf(comp);
        Check(table != null && MapSight.Sights(table) && deposit == Subject.Ore && Gathering.IsOreRock(name),
          string.Format("{0} ({1}): ore table {2}, map sight {3}, deposit {4}, ore rock {5}",
            name, destructible != null ? "Destructible" : rock5 != null ? "MineRock5" : "MineRock",
            table != null, table != null && MapSight.Sights(table), deposit, Gathering.IsOreRock(name)));
      }
    }
    Line("  softtissue: " + (bad == 0 ? "OK" : bad + " problem(s)"));
    Line("  errors: " + ErrStop());
    // The step waits on nothing; yield break only makes it a coroutine like the other steps.
    yield break;
  }

  internal static Mod SmeltSpeedMod(float v) {
    // The value is a fraction: 3.00 gives +300% work speed, scoped to smelting.
    return new Mod(Stat.WorkSpeedPct, v) { Overs = new[] { Subject.Smelt } };
  }

  internal static Mod ExtraBarMod() {
    // A value of 1 is a 100% chance of an extra product, scoped to bars.
    return new Mod(Stat.ExtraChance, 1f) { Overs = new[] { Subject.Bar } };
  }

  static SmeltCase NewCase(string label, string prefab) {
    // Ore, fuel and product are set only for the four listed prefabs; the charcoal kiln
    // takes no fuel, and any other prefab keeps just the label and prefab.
    var c = new SmeltCase { Label = label, Prefab = prefab };
    switch (prefab) {
      case "smelter":          c.Ore = "CopperOre"; c.Fuel = "Coal";         c.Product = "Copper";     break;
      case "charcoal_kiln":    c.Ore = "Wood";      c.Fuel = null;           c.Product = "Coal";       break;
      case "blastfurnace":     c.Ore = "BlackMetalScrap"; c.Fuel = "Coal";   c.Product = "BlackMetal"; break;
      case "eitrrefinery":     c.Ore = "Sap";       c.Fuel = "Softtissue";   c.Product = "Eitr";       break;
    }
    return c;
  }
}
}
