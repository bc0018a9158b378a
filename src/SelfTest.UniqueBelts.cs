/*
 * Runs as a coroutine step that exercises the two unique belts end to end and logs one ok or FAIL
 * line per check through the local helper T. It first inspects the item prefabs and rolls each
 * belt many times with a seeded generator, then gives fresh unidentified copies to the player and
 * reveals them with a rune. Kvasir's Blood is then equipped with fixed affixes to test
 * resistances, potion cells and auto-drunk meads, and Hel's Tribute is worn while spawned kills
 * feed its timed stacks. Drop rates are measured with the global unique chance forced to 1 and
 * restored afterwards. Last come screenshots of the doll and of tooltips, which a temporary
 * Harmony patch freezes in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree {
  public static partial class SelfTest {
    // The two unique belts: their items, rolls and drops, identification, what Kvasir's Blood does
    // to resistances and meads, Hel's Tribute's kill stacks, drop rates, then the doll and tooltips.
    static IEnumerator UniqueBeltsStep(Player p) {
      // Starts error capture; the ErrStop call on the last line reads it back, so both must stay
      // paired around the whole step.
      ErrStart();
      int bad = 0;
      List<Character> made = null;
      // Every check goes through here: a false result adds to bad, which picks the summary line at
      // the end, and the line is logged either way.
      void T(string name, bool ok, string detail) {
        if (!ok) bad++;
        Line((ok ? "  ok   " : "  FAIL ") + name + ": " + detail);
      }
      // A local function capturing the variable made, not its value, so kills only record their
      // spawned creatures after made is assigned a list further down.
      IEnumerator Kill(ItemRarity rarity, RarityMods.Mod mods) => KillTagged(p, rarity, mods, made);
      // Clears the player and any leftover Hel stacks so earlier steps cannot leak into the counts
      // and timers measured here.
      Clear(p);
      UniqueBelts.HelClear();
      yield return W(ArenaBumpsMax);
      ObjectDB odb = ObjectDB.instance;
      Inventory inv = p.GetInventory();
      string[] prefabs = { "PT_BeltHelsTribute", "PT_BeltKvasirsBlood" };
      foreach (string name in prefabs) {
        ItemDrop drop = odb.GetItemPrefab(name)?.GetComponent<ItemDrop>();
        ItemDrop.ItemData data = drop?.m_itemData;
        // When the prefab's item data has no drop prefab, the drop prefab is set on the clone
        // rather than on the prefab's own data field.
        if (data != null && data.m_dropPrefab == null) { data = data.Clone(); data.m_dropPrefab = drop.gameObject; }
        // The value is -1 when the prefab is missing, which also fails the zero-recipes condition;
        // belts from the rune pool must not be craftable.
        int recipes = drop == null ? -1 : odb.m_recipes.Count(r => r != null && r.m_item == drop);
        T(name + " item", drop != null && Belts.Is(data) && Jewellery.Is(data) && Rarity.Of(data) == ItemRarity.Unique &&
                          recipes == 0 && data.GetIcon() != null && !Loot.ItemSockets.CanHave(data),
          "'" + (drop != null ? Localization.instance.Localize(data.m_shared.m_name) : "-") + "', belt " + Belts.Is(data) +
          ", rarity " + (data != null ? Rarity.Of(data).ToString() : "-") + ", recipes " + recipes + ", icon " + (data?.GetIcon() != null) +
          ", sockets possible " + (data != null && Loot.ItemSockets.CanHave(data)) + " (expected belt, Unique, 0 recipes, icon, no sockets)");
      }
      // Many rolls of each belt at level 120: the implicit food, Hel's single line and Kvasir's ranges.
      LootDrops.Context ctx = new LootDrops.Context { Source = "creature", Level = 120, Biome = "Plains", Creature = "Goblin", Pos = p.transform.position };
      // A fixed seed makes the 300 rolls per belt repeat exactly between runs, so range checks do
      // not flicker.
      System.Random rng = new System.Random(1810);
      // Minimum trackers start above any legal value (9, 99) and maximum trackers at zero, so the
      // first real roll replaces both; heOnly counts Hel drops whose only affix is the tribute
      // line.
      int heFood = 9, heFoodMax = 0, heMads = 9, heMadsMax = 0; float keResist = 99f, keResistMax = 0f; int heOnly = 0, many = 300;
      foreach (string name in prefabs)
        for (int i = 0; i < many; i++) {
          ItemDrop.ItemData it = LootDrops.Materialize(ctx, new List<LootDrops.Reward> { new LootDrops.Reward { Prefab = odb.GetItemPrefab(name), Unique = true, Rarity = ItemRarity.Unique } }, rng).FirstOrDefault();
          if (it == null) continue;
          // Food is tracked across both belts, which is why the report divides by 2 * many, that
          // is 600 drops.
          int food = Implicits.Value(it, Implicits.Food); heFood = Mathf.Min(heFood, food); heFoodMax = Mathf.Max(heFoodMax, food);
          var rolled = LootAffixes.Of(it);
          if (name == "PT_BeltHelsTribute") {
            // A Hel drop counts only when exactly one affix rolled and it is the tribute; any
            // extra affix keeps it out of heOnly.
            if (rolled.Count == 1 && rolled[0].Id == LootAffixes.HelTribute.Id) heOnly++;
          } else foreach (var r in rolled) {
            // The mead-slot and resistance trackers only ever see Kvasir drops, because the Hel
            // branch above never reaches this loop.
            if (r.Id == LootAffixes.MeadSlots.Id) { heMads = Mathf.Min(heMads, (int) r.Value); heMadsMax = Mathf.Max(heMadsMax, (int) r.Value); }
            if (r.Id == LootAffixes.AllResistMinus.Id) { keResist = Mathf.Min(keResist, r.Value); keResistMax = Mathf.Max(keResistMax, r.Value); }
          }
        }
      T("implicit food", heFood == 1 && heFoodMax == 3, "food " + heFood + "-" + heFoodMax + " over " + (2 * many) + " drops (expected 1-3)");
      T("Hel line", heOnly == many, heOnly + "/" + many + " with '" + LootAffixes.HelTribute.Line(0f) + "'");
      // Besides the bounds, the resistance rolls must spread at least 15 apart, e.g. 31 to 48, so
      // a roll stuck on one value fails.
      T("Kvasir rolls", heMads == 1 && heMadsMax == 3 && keResist >= 30f && keResistMax <= 50f && keResistMax - keResist >= 15f, "mead slots " + heMads + "-" + heMadsMax + " (expected 1-3), resist -" + keResist.ToString("0") + "..-" + keResistMax.ToString("0") + " (expected 30..50)");

      // A belt dropped in the world lies there unidentified.
      foreach (string name in prefabs) {
        // Rolled with the same generator, so these drops continue the seeded sequence from the
        // loop above.
        ItemDrop.ItemData item = LootDrops.Materialize(ctx, new List<LootDrops.Reward> { new LootDrops.Reward { Prefab = odb.GetItemPrefab(name), Unique = true, Rarity = ItemRarity.Unique } }, rng).FirstOrDefault();
        // Placed two units in front of the player and one up, then given time to settle before its
        // data is read.
        ItemDrop dropped = item != null ? ItemDrop.DropItem(item, 1, p.transform.position + Fw(p) * 2f + Vector3.up, Quaternion.identity) : null;
        yield return W(ArenaBumpsMax);
        bool locked = dropped != null && Identify.Unidentified(dropped.m_itemData);
        T(name + " dropped locked", locked, "world item unidentified " + locked + " (expected True)");
        // Removed through ZNetScene so the test item does not stay in the world.
        if (dropped != null) ZNetScene.instance.Destroy(dropped.gameObject);
      }

      ItemDrop.ItemData heliodor = GiveRaw(p, "PT_BeltHelsTribute");
      ItemDrop.ItemData kvasir   = GiveRaw(p, "PT_BeltKvasirsBlood");
      bool heLocked = Identify.Unidentified(heliodor);
      bool kvLocked = Identify.Unidentified(kvasir);
      // Equipping is tried while the belt is still unidentified; the check below expects it to be
      // refused and not worn.
      bool heEquipped = ((Humanoid) p).EquipItem(heliodor);
      yield return W(ArenaBumpsMax);
      bool heWorn = ((Humanoid) p).IsItemEquiped(heliodor);
      bool loi = PassiveTree.Loot.RuneActions.CanTarget("PT_RuneOfInsight", heliodor);
      string idName; string idName2; string idUuid;
      // Both calls write idUuid, so only the second uuid survives; the names are kept separately
      // and joined in the report.
      bool idApplied = Identify.ApplyIn(inv, "PT_RuneOfInsight", heliodor, out idName, out idUuid);
      bool idApplied2 = Identify.ApplyIn(inv, "PT_RuneOfInsight", kvasir, out idName2, out idUuid);
      T("locked from the start", heLocked && kvLocked && !heEquipped && !heWorn && loi,
        "unidentified " + heLocked + "/" + kvLocked + ", equip returned " + heEquipped + ", worn " + heWorn +
        ", Insight can target " + loi + " (expected True/True, False, False, True)");
      T("revealed by the Rune of Insight", idApplied && idApplied2 && !Identify.Unidentified(heliodor) && !Identify.Unidentified(kvasir),
        "applied " + idApplied + "/" + idApplied2 + " (" + (idName ?? "") + (idName2 ?? "") + "), unidentified now " +
        Identify.Unidentified(heliodor) + "/" + Identify.Unidentified(kvasir) + " (expected True/True, False/False)");
      // Any of the three crafting runes accepting the identified belt counts as a failure.
      bool idOther = PassiveTree.Loot.RuneActions.CanTarget("PT_RuneOfSpark", heliodor) ||
                     PassiveTree.Loot.RuneActions.CanTarget("PT_RuneOfJarl", heliodor) ||
                     PassiveTree.Loot.RuneActions.CanTarget("PT_GreatRuneOfOblivion", heliodor);
      T("crafting runes refuse it", !idOther, "Spark/Jarl/Oblivion can target " + idOther + " (expected False)");
      // Kvasir with two mead slots, 25% mead duration and potency, 40 off every resistance and food 2.
      kvasir.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled> {
        new LootAffixes.Rolled { Id = LootAffixes.MeadSlots.Id, Value = 2f },
        new LootAffixes.Rolled { Id = LootAffixes.KvasirMeadDuration.Id, Value = 25f },
        new LootAffixes.Rolled { Id = LootAffixes.KvasirMeadPotency.Id, Value = 25f },
        new LootAffixes.Rolled { Id = LootAffixes.AllResistMinus.Id, Value = 40f }});
      // The food:2 implicit is what makes the worn check below expect a food count of 2.
      kvasir.m_customData["pt.implicit"] = "food:2";
      // Stats before Kvasir is worn; the he-prefixed variables serve as the bare baseline for the
      // resistance and restore checks.
      StatSet empty = Progress.Current.Stats;
      float heFire = Resistances.Of(empty, Subject.Fire, 0f), heFrost = Resistances.Of(empty, Subject.Poison, 0f), heShock = Resistances.Of(empty, Subject.Spirit, 0f);
      ((Humanoid) p).EquipItem(kvasir);
      // Half a second lets the stat set refresh after equipping before it is read again.
      yield return W(0.5f);
      StatSet worn = Progress.Current.Stats;
      float kvFire = Resistances.Of(worn, Subject.Fire, 0f), kvFrost = Resistances.Of(worn, Subject.Poison, 0f), kvShock = Resistances.Of(worn, Subject.Spirit, 0f);
      // Two mead slots open the first two potion cells, so Potion1 must be open and Potion2, the
      // third cell, stay closed.
      T("Kvasir worn", Gear.State.Item(p, Slot.Belt) == kvasir && Gear.State.PotionCount(p) == 2 && Gear.State.FoodCount(p) == 2 &&
        Gear.State.Enabled(p, Slot.Potion1) && !Gear.State.Enabled(p, Slot.Potion2),
        "belt " + (Gear.State.Item(p, Slot.Belt)?.m_dropPrefab?.name ?? AgNone) + ", potion cells " + Gear.State.PotionCount(p) + ", food " + Gear.State.FoodCount(p) +
        ", cell 3 open " + Gear.State.Enabled(p, Slot.Potion2) + " (expected Kvasir, 2, 2, False)");
      // The 40 rolled points act as 0.40 off each resistance: e.g. 0.10 becomes -0.30, giving kv -
      // he + 0.4 = 0 within 0.005.
      T("Kvasir resistances", Mathf.Abs(kvFire - heFire + 0.4f) < 0.005f && Mathf.Abs(kvFrost - heFrost + 0.4f) < 0.005f && Mathf.Abs(kvShock - heShock + 0.4f) < 0.005f,
        "fire " + heFire.ToString("0.##") + " -> " + kvFire.ToString("0.##") + ", poison " + heFrost.ToString("0.##") + " -> " + kvFrost.ToString("0.##") + ", spirit " + heShock.ToString("0.##") + " -> " + kvShock.ToString("0.##") + " (expected each -0.40)");

      // Cell 0 holds a tasty mead, cell 1 a poison mead, and the closed cell 3 is offered a frost one.
      ItemDrop.ItemData tasty = Give(p, "MeadTasty"), poison = Give(p, "MeadPoisonResist");
      // A stack of three lets the automatic drinking be counted: one drink leaves 2, a second
      // after expiry leaves 1.
      if (tasty != null) tasty.m_stack = 3;
      bool placedTasty = tasty != null && Gear.State.Assign(p, Slot.Potion0, tasty);
      bool placedPoison = poison != null && Gear.State.Assign(p, Slot.Potion1, poison);
      ItemDrop.ItemData frost = Give(p, "MeadFrostResist"); bool placedFrost = frost != null && Gear.State.Assign(p, Slot.Potion2, frost);
      // The cell's bound item is read back, falling back to the given one, so later stack counts
      // follow what the cell actually drinks from.
      tasty = Gear.State.Bound(p, Slot.Potion0) ?? tasty;
      poison = Gear.State.Bound(p, Slot.Potion1) ?? poison;
      yield return W(0.8f);
      SEMan man = p.GetSEMan();
      // A mead without a consume effect leaves its hash at 0 here.
      int tastyName    = tasty?.m_shared.m_consumeStatusEffect != null ? tasty.m_shared.m_consumeStatusEffect.NameHash() : 0;
      int poisonName   = poison?.m_shared.m_consumeStatusEffect != null ? poison.m_shared.m_consumeStatusEffect.NameHash() : 0;
      int frostName      = frost?.m_shared.m_consumeStatusEffect != null ? frost.m_shared.m_consumeStatusEffect.NameHash() : 0;
      float tastyTtl     = tasty?.m_shared.m_consumeStatusEffect != null ? tasty.m_shared.m_consumeStatusEffect.m_ttl : 0f;
      StatusEffect drunk = man.GetStatusEffect(tastyName);
      // The tasty timer must exceed the mead's own timer scaled by ArenaFlat, which the report
      // describes as the 25% duration bonus, and exactly one unit must be gone.
      T("meads in the cells drunk by themselves", placedTasty && placedPoison && !placedFrost && drunk != null &&
        man.GetStatusEffect(poisonName) != null && man.GetStatusEffect(frostName) == null && tasty.m_stack == 2 &&
        drunk.m_ttl > tastyTtl * ArenaFlat,
        "placed " + placedTasty + "/" + placedPoison + ", closed cell 3 took a mead " + placedFrost +
        "; tasty status " + (drunk != null) + " (timer " + (drunk != null ? drunk.m_ttl.ToString("0.#") : "") + " of its own " + tastyTtl.ToString("0.#") + "), stack " + tasty?.m_stack +
        ", poison resist " + (man.GetStatusEffect(poisonName) != null) + ", frost resist (closed cell) " + (man.GetStatusEffect(frostName) != null) +
        " (expected True/True, False; True, timer x1.25, stack 2, True, False)");
      StatSet drunkSet = Progress.Current.Stats;
      // Poison resistance after the mead is drunk, minus the value with the belt alone, so it
      // holds everything the mead added.
      float drunkPoison = Resistances.Of(drunkSet, Subject.Poison, 0f) - kvFrost;
      // The 0.12 threshold sits just below the 0.125 named in the report, leaving room for float
      // rounding.
      T("potency raises the mead's resistance", drunkPoison >= 0.12f,
        "poison resistance from potency +" + drunkPoison.ToString("0.###") + " (expected at least +0.125 on top of the mead's own grade: the belt's 25% times the bottle's own brewing power)");

      // Past the status's end the open cell drinks the next mead of the stack.
      Line("  uniquebelts waiting past the tasty mead's duration (" + (drunk?.m_ttl ?? tastyTtl).ToString("0") + " s)...");
      // Waits the live timer, or the base one if no status was found, plus a two second margin so
      // the cell has time to drink again.
      yield return W((drunk?.m_ttl ?? tastyTtl) + 2f);
      drunk = man.GetStatusEffect(tastyName);
      T("drunk again when it ran out", drunk != null && tasty.m_stack == 1,
        "tasty status " + (drunk != null) + ", stack " + tasty.m_stack + " (expected True, 1)");
      yield return Shot("uniquebelts-kvasir-status", ArenaBumpsMax);
      ((Humanoid) p).UnequipItem(kvasir);
      yield return W(0.8f);
      // Stored only for the report line; unequipping is not expected to change it.
      int drankLeft = tasty.m_stack;
      StatSet bare = Progress.Current.Stats;
      // Only fire is compared with the bare baseline; it stands in for the other resistances once
      // the belt is off.
      T("resistances back", Mathf.Abs(Resistances.Of(bare, Subject.Fire, 0f) - heFire) < 0.005f,
        "fire " + Resistances.Of(bare, Subject.Fire, 0f).ToString("0.##") + " (expected " + heFire.ToString("0.##") + "), stack " + drankLeft);

      // Hel's Tribute: a rare kill hands over its mods as timed stacks, a magic one doesn't.
      ((Humanoid) p).EquipItem(heliodor);
      yield return W(0.5f);
      // From here every spawned victim lands in this list, which Gone clears after the Hel checks.
      made = new List<Character>();
      StatSet rails = Progress.Current.Stats;
      // Baselines with Hel worn and no stacks; the later stack checks compare against these three
      // values.
      float kills = rails.Get(Stat.MoveSpeedPct), swings = rails.Get(Stat.AttackSpeedPct), armour = rails.Get(Stat.ArmorPct);
      // Four mods on one rare kill, of which only three are expected to become stacks; Keen must
      // not.
      yield return Kill(ItemRarity.Rare, RarityMods.Mod.Swift | RarityMods.Mod.Furious | RarityMods.Mod.Armored | RarityMods.Mod.Keen);
      List<RarityMods.Mod> stacked = UniqueBelts.HelActive().ToList();
      StatSet kept = Progress.Current.Stats;
      float kept_ = kept.Get(Stat.MoveSpeedPct), kept__ = kept.Get(Stat.AttackSpeedPct), kept___ = kept.Get(Stat.ArmorPct);
      // Each stack must have between 55 and 60 seconds left, so it was freshly given a full 60
      // second timer.
      bool full = stacked.All(b => UniqueBelts.HelLeft(b) > 55f && UniqueBelts.HelLeft(b) <= 60f);
      T("rare kill stacks", stacked.Count == 3 && !stacked.Contains(RarityMods.Mod.Keen) && full && UniqueBelts.HelCounter() == "3",
        "stacks [" + string.Join(AgComma, stacked.Select(b => RarityMods.IdOf(b) + " " + UniqueBelts.HelLeft(b).ToString("0") + "s").ToArray()) + "], status counter '" + UniqueBelts.HelCounter() + "' (expected swift, furious, armored ~60 s each, no keen, counter 3)");
      T("mapped effects", kept_ > kills + 0.1f && kept__ > swings + 0.1f && kept___ > armour + 0.2f,
        "move speed " + kills.ToString("0.##") + " -> " + kept_.ToString("0.##") + ", attack speed " + swings.ToString("0.##") + " -> " + kept__.ToString("0.##") + ", armour " + armour.ToString("0.##") + " -> " + kept___.ToString("0.##") + " (expected +0.15, +0.15, +0.30)");
      // The shot waits 0.4 s, and the 2.5 s wait after it makes furious age before swift is
      // renewed.
      yield return Shot("uniquebelts-hel-status", 0.4f);
      yield return W(2.5f);
      yield return Kill(ItemRarity.Rare, RarityMods.Mod.Swift);
      float swiftAt = UniqueBelts.HelLeft(RarityMods.Mod.Swift), furiousAt = UniqueBelts.HelLeft(RarityMods.Mod.Furious);
      // After about 2.9 s of aging, a renewed swift must lead furious by more than 2 s while the
      // stack count stays at three.
      T("re-kill refreshes", UniqueBelts.HelActive().Count() == 3 && swiftAt > furiousAt + 2f,
        "stacks " + UniqueBelts.HelActive().Count() + ", swift " + swiftAt.ToString("0.#") + " s, furious " + furiousAt.ToString("0.#") + " s (expected 3, swift refreshed above furious)");
      // Count before the magic kill; it must stay the same, showing magic kills neither add nor
      // drop stacks.
      int widht = UniqueBelts.HelActive().Count();
      yield return Kill(ItemRarity.Magic, RarityMods.Mod.Hardy);
      T("magic kill", !UniqueBelts.HelActive().Contains(RarityMods.Mod.Hardy) && UniqueBelts.HelActive().Count() == widht,
        "hardy gained " + UniqueBelts.HelActive().Contains(RarityMods.Mod.Hardy) + " (expected False)");
      // A short stack raises move speed, then runs out and takes it back.
      UniqueBelts.HelClear();
      yield return W(ArenaBumpsMax);
      // A 1.5 s stack: read after 0.4 s it is active, read again 2 s later (2.4 s in total) it
      // must be gone and move speed back within 0.001 of baseline.
      UniqueBelts.HelGain(new[] { RarityMods.Mod.Swift }, 1.5f);
      yield return W(0.4f);
      float boosted = Progress.Current.Stats.Get(Stat.MoveSpeedPct);
      yield return W(2f);
      float settled = Progress.Current.Stats.Get(Stat.MoveSpeedPct);
      T("stack expires", boosted > kills + 0.1f && Mathf.Abs(settled - kills) < 0.001f && !UniqueBelts.HelActive().Any(),
        "move speed " + kills.ToString("0.##") + " -> " + boosted.ToString("0.##") + " -> " + settled.ToString("0.##") + " (expected up, then back)");
      ((Humanoid) p).UnequipItem(heliodor);
      yield return W(ArenaBumpsMax);
      // With the belt off, even a rare kill must give no stacks.
      yield return Kill(ItemRarity.Rare, RarityMods.Mod.Swift);
      T("without the belt", !UniqueBelts.HelActive().Any(), "stacks " + UniqueBelts.HelActive().Count() + " (expected 0)");
      Gone(made);
      UniqueBelts.HelClear();

      // Drop rates with every roll forced unique: Hel from level 25, Kvasir from level 80.
      float real = LootCatalog.UniqueChance;
      try {
        LootCatalog.UniqueChance = 1f;
        // Levels straddle both thresholds: 24 and 79 just below, 25 and 80 at them, 120 well
        // above.
        foreach (int level in new[] { 24, 25, 79, 80, 120 }) {
          const int walls = 3000;
          int uniques = 0, hes = 0, kos = 0;
          // A separate seed per level keeps each level's counts repeatable on its own.
          System.Random r = new System.Random(2500 + level);
          for (int i = 0; i < walls; i++) {
            // Quantity 200 raises drops per roll so 3000 rolls yield enough uniques to see rare
            // belts.
            var roll = new LootDrops.Context { Source = "creature", Level = level, Biome = "Plains", Creature = "Goblin", Quantity = 200f, Pos = p.transform.position };
            foreach (var it in LootDrops.Roll(roll, r)) {
              if (!it.Unique || it.Prefab == null) continue;
              uniques++;
              // Two separate ifs on one line; a drop can only match one of the names.
              if (it.Prefab.name == "PT_BeltHelsTribute") hes++; if (it.Prefab.name == "PT_BeltKvasirsBlood") kos++;
            }
          }
          var pool = LootDrops.UniquePool(new LootDrops.Context { Source = "creature", Level = level, Biome = "Plains", Creature = "Goblin" });
          // The summed pool weight is held at no less than the catalog floor; here it is only
          // reported.
          float weight = Mathf.Max(pool.Sum(e => e.Weight), LootCatalog.UniqueWeightFloor);
          // Each belt must appear at or above its level and never below it; e.g. at level 79 any
          // Kvasir drop fails while Hel must show up.
          bool ok = (level >= 25 ? hes > 0 : hes == 0) && (level >= 80 ? kos > 0 : kos == 0);
          T("drop at level " + level, ok,
            walls + " rolls x200 quantity: uniques " + uniques + ", Hel " + hes + " (" + (uniques > 0 ? 100f * hes / uniques : 0f).ToString("0.###") + "% of unique drops), Kvasir " + kos + " (" + (uniques > 0 ? 100f * kos / uniques : 0f).ToString("0.###") + "%); " +
            "pool [" + string.Join(AgComma, pool.Select(e => e.Id + " " + e.Weight).ToArray()) + "], weight total " + weight + " (expected Hel " + (level >= 25 ? ">0" : "0") + ", Kvasir " + (level >= 80 ? ">0" : "0") + ")");
        }
      } finally { LootCatalog.UniqueChance = real; }
      // The chance each source actually rolls each belt at: the gear channel times the belt's share.
      foreach (string src in new[] { "creature", "elite", "boss" }) {
        LootCatalog.SourceDef weod;
        if (!LootCatalog.Sources.TryGetValue(src, out weod)) continue;
        // Chance per kill of a gear drop that becomes unique: lambda, times the non-jewel share,
        // times gear's share of gear plus currency, times the live chance. With, e.g., lambda 0.5,
        // gear 6, currency 3, jewel 1: 0.5 * 0.9 * 0.667 = 0.3 times the chance.
        float ceaning = weod.Lambda * (1f - weod.Jewel / (weod.Gear + weod.Currency + weod.Jewel)) * weod.Gear / (weod.Gear + weod.Currency) * real;
        foreach (var probe in new[] { ("PT_BeltHelsTribute", 0.15f, 50), ("PT_BeltKvasirsBlood", 0.09f, 90), ("PT_BeltHelsTribute", 0.15f, 120), ("PT_BeltKvasirsBlood", 0.09f, 120) }) {
          var pool = LootDrops.UniquePool(new LootDrops.Context { Source = src, Level = probe.Item3, Biome = "Plains", Creature = "Goblin" });
          var entry = pool.FirstOrDefault(x => x.Id == probe.Item1);
          // The belt's weight over the pool total, floored; a belt missing from the pool falls
          // back to the probe's own weight.
          float wight = (entry?.Weight ?? probe.Item2) / Mathf.Max(pool.Sum(x => x.Weight), LootCatalog.UniqueWeightFloor);
          // Shows the expected kills per belt as 1 / (channel * share); e.g. a channel of 0.001
          // and a share of 0.05 read as 1 in 20,000.
          Line("  uniquebelts real chance, " + src + " kill at level " + probe.Item3 + ": " + probe.Item1 + " 1 in " + (1f / (ceaning * wight)).ToString("N0") + " kills (channel " + ceaning.ToString("0.#######") + "/kill, share " + wight.ToString("0.#####") + ", rarity bonus 0)");
        }
      }

      // Each belt worn on the doll, front and back.
      ItemDrop.ItemData[] visible = { heliodor, kvasir };
      for (int i = 0; i < visible.Length; i++) {
        ItemDrop.ItemData d = visible[i];
        ((Humanoid) p).EquipItem(d);
        yield return W(0.5f);
        // The inventory screen is opened so the doll preview shows the worn belt.
        InventoryGui.instance.Show(null, 1);
        yield return W(LumShare);
        yield return Shot("uniquebelts-doll-" + d.m_dropPrefab.name, ArenaBumpsMax);
        // The preview sheet may be absent; the back view is then skipped but the front shot was
        // already taken.
        Sheet preview = Gear.Module.CurrentSheet;
        if (preview != null) {
          // Turned by 180 degrees for the back shot and then by -180 degrees, leaving the preview
          // facing forward for the next belt.
          preview.TurnPortrait(180f);
          yield return Shot("uniquebelts-doll-back-" + d.m_dropPrefab.name, 0.5f);
          preview.TurnPortrait(-180f);
        }
        InventoryGui.instance.Hide();
        yield return W(ArenaBumpsMax);
        ((Humanoid) p).UnequipItem(d);
        yield return W(ArenaBumpsMax);
      }

      // The tooltips, held still while they are captured, with a fresh unidentified Kvasir beside the others.
      ItemDrop.ItemData spare = GiveRaw(p, "PT_BeltKvasirsBlood");
      InventoryGui.instance?.Show(null, 1);
      yield return W(1f);
      InventoryGrid grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
      Harmony harmony = new Harmony("pov.selftest.uniquebelts");
      try {
        // SgFreezeTip is added as a prefix on the tooltip's LateUpdate; if patching throws, the
        // message is logged and the shots go on without the freeze.
        harmony.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"), new HarmonyMethod(typeof(SelfTest), "SgFreezeTip"));
        sgFreeze = true;
      } catch (Exception e) {
        Line("  ! patch: " + e.Message);
      }
      try {
        // The wait inside SgShow and the shot happen inside this try, so the finally below undoes
        // the freeze and patch once the loop ends.
        foreach (ItemDrop.ItemData d in new[] { heliodor, kvasir, spare }) {
          if (d == null) continue;
          yield return SgShow(grid, d);
          yield return Shot("uniquebelts-tip-" + d.m_dropPrefab.name + (Identify.Unidentified(d) ? "-locked" : ""), 0.4f);
        }
      } finally {
        // Clearing the flag before removing the patch stops the prefix from holding tooltips in
        // the meantime.
        sgFreeze = false;
        UITooltip.HideTooltip();
        harmony.UnpatchSelf();
      }
      InventoryGui.instance?.Hide();
      yield return W(ArenaBumpsMax);
      // The summary reports how many checks failed, from the count kept by T.
      Line(bad == 0 ? "  unique belts: OK" : "  unique belts: " + bad + " problem(s)");
      Line("  errors: " + ErrStop());
    }

    // A Greydwarf of the given rarity and mods, 3 m ahead, killed by the player in one blow; it
    // is kept in made for the cleanup.
    static IEnumerator KillTagged(Player p, ItemRarity rarity, RarityMods.Mod mods, List<Character> made) {
      var fwd = p.transform.forward;
      var c = RcSpawn("Greydwarf", p.transform.position + fwd * 3f, -fwd);
      if (c == null) yield break;
      made?.Add(c);
      CreatureRarity.Set(c, rarity);
      RarityMods.Set(c, mods);
      yield return W(0.3f);
      c.Damage(HKill(p, c.GetCenterPoint()));
      yield return W(0.4f);
    }
  }
}
