/*
 * Runs three coroutine self-tests: the coin purse, the fire keystone, and quick-stacking into
 * nearby chests. Each step opens an error capture with ErrStart, sets up rows of mods with Rows,
 * waits game time with W so effects and network updates settle, and records each outcome as one
 * line. It closes with a summary line and ErrStop. The purse step tallies failures in the shared
 * acBad through Ac. The other two steps keep a local count in their own Check. Every step clears
 * its rows or its spawned objects at the end so the next step starts clean.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree {
  public static partial class SelfTest {
    private static IEnumerator Purse1107Step(Player p) {
      ErrStart();
      // acBad is shared with Ac, so it must be reset here or failures from an earlier step would
      // be counted again.
      acBad = 0;
      Clear(p);
      Rows(new Mod(Stat.MagicPurse, 1, false));
      yield return ToArena(p);
      yield return W(0.5f);
      var inv = p.GetInventory();
      var proto = ObjectDB.instance.GetItemPrefab("Coins");
      var data = proto.GetComponent<ItemDrop>().m_itemData;
      string name = data.m_shared.m_name;
      // Removes every coin first, so all later totals start from zero.
      inv.RemoveItem(name, inv.CountItems(name), -1, true);
      // Turning the purse on must leave the shared coin stack size at 999.
      Ac(Wallet.Enabled(p) && data.m_shared.m_maxStackSize == 999
        , $"purse on {Wallet.Enabled(p)}, a coin stack stays the game's: {data.m_shared.m_maxStackSize}");
      var rows = EquipRows.Visible(inv);
      // Clones the prefab's item data so each added stack is its own object with its own count.
      ItemDrop.ItemData Coins(int n) {
        var c = data.Clone();
        c.m_stack = n;
        return c;
      }
      // Counts the wallet slots from Wallet0 to Wallet7 that hold coins, to see how many cells the
      // purse occupies.
      int Cells() {
        int n = 0;
        for (Slot s = Slot.Wallet0; s <= Slot.Wallet7; s++) {
          var at = EquipRows.Pos(inv, s);
          if (inv.GetItemAt(at.x, at.y)?.m_shared.m_name == name) n++;
        }
        return n;
      }
      // Coins the game counts minus coins the purse holds, which leaves the coins outside it.
      int BackpackCoins() => inv.CountItems(name) - Wallet.Total(p);
      // Fills all eight wallet cells with full stacks of 999, as an older purse layout would hold
      // them.
      for (Slot s = Slot.Wallet0; s <= Slot.Wallet7; s++)
      {
        var cell = EquipRows.Pos(inv, s);
        inv.AddItem(Coins(999), 999, cell.x, cell.y, false);
      }
      Wallet.Gather(inv);
      yield return W(0.2f);
      // Gather must merge the eight stacks into one cell: 8 × 999 = 7992.
      Ac(Wallet.Total(p) == 7992 && Cells() == 1
        , $"an old full purse: {Wallet.Total(p)} (7992) in {Cells()} cell (1)");
      inv.AddItem(Coins(5000));
      yield return W(0.2f);
      // 7992 + 5000 = 12992, and none of it may spill into the backpack.
      Ac(Wallet.Total(p) == 12992 && BackpackCoins() == 0 && Cells() == 1
        , $"5000 more go into it: {Wallet.Total(p)} (12992), in the backpack {BackpackCoins()} (0), cells {Cells()}");
      inv.AddItem(Coins(1000000));
      yield return W(0.2f);
      // 12992 + 1,000,000 = 1,012,992, and CountItems must agree with the purse total.
      Ac(Wallet.Total(p) == 1012992 && BackpackCoins() == 0
        && inv.CountItems(name) == 1012992
      , $"a million more: {Wallet.Total(p)}, the game counts {inv.CountItems(name)}");
      Ac(inv.CanAddItem(Coins(500)), "room for coins however many there are");
      var save = new ZPackage();
      inv.Save(save);
      // Rewinds the package so Load reads from the start of what Save wrote.
      save.SetPos(0);
      // A fresh inventory of the same size shows whether the saved data alone keeps the full
      // count.
      var copy = new Inventory("purse1107", null, inv.GetWidth(), inv.GetHeight());
      copy.Load(save);
      int reloaded = copy.CountItems(name);
      Ac(reloaded == 1012992 && data.m_shared.m_maxStackSize == 999
        , $"saved and loaded {reloaded}, the stack size after the load {data.m_shared.m_maxStackSize} (999)");
      inv.RemoveItem(name, 1000500, -1, true);
      yield return W(0.2f);
      // 1,012,992 − 1,000,500 = 12492 remain in the purse.
      Ac(Wallet.Total(p) == 12492, $"spent 1000500: {Wallet.Total(p)} (12492)");
      // Calling Rows with no mods drops the purse row, so the coins must go back into the
      // backpack.
      Rows();
      yield return W(ArenaBumpsMax);
      Wallet.Empty(p);
      yield return W(0.2f);
      // Takes the largest coin stack left, or 0 if there are none. A stack above 999 would mean
      // the purse's count leaked into a normal stack.
      int left = inv.GetAllItems().Where(i => i.m_shared.m_name == name)
        .Select(i => i.m_stack).DefaultIfEmpty(0).Max();
      Ac(BackpackCoins() == 12492 && left <= 999
        , $"purse gone: {BackpackCoins()} coins in the backpack, biggest stack {left} (999 or less)");
      inv.RemoveItem(name, inv.CountItems(name), -1, true);
      Clear(p);
      Rows();
      Line($"  purse1107: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: {ErrStop()}");
    }

    private static IEnumerator PyreStep(Player p) {
      ErrStart();
      int bad = 0;
      void Check(bool ok, string what) {
        if (!ok) bad++;
        Line((ok ? "    ok   " : "    FAIL ") + what);
      }
      // Reset to false before the board check near the end, so that check sees rows that depend on
      // their gem again.
      GemGrants.RowsAlone = true;
      Vector3 fw = p.transform.forward;
      // Flattens the facing so the mob spawns level with the player, 2.5 units ahead.
      fw.y = 0f;
      fw.Normalize();
      var left = new float[2];
      float health = 0f;
      // Pass 0 is the baseline without the keystone. Pass 1 adds always-burning and 4 flat ignite
      // damage per 100 health.
      for (int pass = 0; pass < 2; pass++) {
        var build = new Mod(Stat.AilmentBuildPct, 20, false) {
          Form = Form.Inc, Overs = new[] { Subject.Burning }
        };
        if (pass == 0) {
          Rows(new Mod(Stat.MaxHealthFlat, 900, false) { Form = Form.Flat }, build);
        } else {
          Rows(new Mod(Stat.MaxHealthFlat, 900, false) { Form = Form.Flat },
            build,
            new Mod(Stat.AlwaysBurning, 1, false) { Form = Form.Flat },
            new Mod(Stat.AilmentDamagePct, 4, false) {
              Form = Form.Flat, Overs = new[] { Subject.Burning },
              From = AffixSource.Health, Per = 100
            });
        }
        yield return W(0.6f);
        // Recomputes food before filling health, so max health already includes the flat 900.
        Effects.RecomputeFood(p);
        p.SetHealth(p.GetMaxHealth());
        health = p.GetHealth();
        float bonus = Progress.Current?.Stats?.Flat(Stat.AilmentDamagePct,
          Subjects.Of(new[] { Subject.Burning }).Slotted()) ?? 0f;
        // For example, health 1000 gives Floor(10) × 4 = 40. Without the keystone the bonus must
        // be 0, within 0.5.
        float expected = pass == 1 ? Mathf.Floor(health / 100f) * 4f : 0f;
        Check(Mathf.Abs(bonus - expected) < 0.5f,
          $"{(pass == 0 ? "without" : "with")} the keystone: ignite base bonus {bonus:0.#} (expected {expected:0.#})");
        Character mob = Mob(p, "Greydwarf", p.transform.position + fw * 2.5f);
        // 2000 health keeps the 400 fire hit from killing the mob, so its burning can still be
        // read.
        mob.SetMaxHealth(2000f);
        mob.SetHealth(2000f);
        var hit = new HitData {
          m_hitType = HitData.HitType.PlayerHit, m_skill = global::Skills.SkillType.Swords
        };
        hit.m_damage.m_fire = 400f;
        hit.m_point = mob.GetCenterPoint();
        hit.SetAttacker(p);
        mob.Damage(hit);
        yield return W(0.4f);
        var burning = mob.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
        // A mob that is not burning records 0. That makes the comparison after the loop fall back
        // to the message.
        left[pass] = burning != null ? Ailments.FireLeft(burning) : 0f;
        Line($"    {(pass == 0 ? "without" : "with")} Eternal Burning, health {health:0}: burning left {left[pass]:0.#}");
        if (pass == 1) {
          yield return W(1.5f);
          // With the keystone the player must also be burning from its own ignite.
          bool onSelf = p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) != null;
          Check(onSelf, $"second row: the player is under its own ignite (burning on self {onSelf})");
        }
        ZNetScene.instance.Destroy(mob.gameObject);
        yield return W(ArenaBumpsMax);
      }
      if (left[0] > 0f) {
        // Asks for at least half the expected gain. For example, health 1000 needs the keystone
        // pass to exceed the baseline by more than 20.
        Check(left[1] > left[0] + health * 0.04f * 0.5f,
          $"real fire hit: ignite with the keystone is stronger by about 4% of current health ({health * 0.04f:0}): {left[0]:0.#} -> {left[1]:0.#}");
      } else {
        Line("    (the fire hit did not ignite in this arena - the bonus itself is checked above)");
      }
      Rows(new Mod(Stat.MaxHealthFlat, 900, false) { Form = Form.Flat },
        new Mod(Stat.AlwaysBurning, 1, false) { Form = Form.Flat },
        new Mod(Stat.AilmentDamagePct, 400, false) {
          Form = Form.Inc, Overs = new[] { Subject.Burning }
        });
      yield return W(0.5f);
      // Leaves the player at 3 health and waits 8 × 0.5 = 4 seconds under 400% increased burning.
      // Health must stay at 0.99 or above.
      p.SetHealth(3f);
      for (int i = 0; i < 8; i++) {
        yield return W(0.5f);
      }
      Check(!p.IsDead() && p.GetHealth() >= 0.99f,
        $"the pyre never kills: health 3 -> {p.GetHealth():0.##}, dead {p.IsDead()}");
      p.SetHealth(p.GetMaxHealth());
      var gem = GemCatalog.Find("granted-eternal-pyre");
      var tags = Tag.Area | Tag.Fire | Tag.Periodic | Tag.Aura;
      // Every one of the four tags must be set. The mask compare fails if any is missing.
      Check(gem != null && gem.IsGranted && gem.GrantedBy == Stat.AlwaysBurning && (gem.Tags & tags) == tags,
        "Eternal Pyre grants its gem (" + gem?.Id + ", tags " + (gem != null ? GemCatalog.TagWords(gem.Tags) : "-") + ")");
      GemGrants.RowsAlone = false;
      // With rows no longer standing alone, a board from GbBoard is set. The always-burning row
      // must then stop working.
      GemPlayer.TestSet(GbBoard());
      GemPlayer.Invalidate();
      yield return W(ArenaBumpsMax);
      Check(!GemGrants.Working(Stat.AlwaysBurning), "the row without its gem on the board: the pyre is off");
      Rows();
      Line("  pyre: " + (bad == 0 ? "OK" : bad + " problem(s)"));
      Line("  errors: " + ErrStop());
    }

    private static IEnumerator QStack1021Step(Player p) {
      ErrStart();
      int bad = 0;
      var made = new List<GameObject>();
      void Check(bool ok, string what) {
        if (!ok) bad++;
        Line((ok ? "    ok   " : "    FAIL ") + what);
      }
      Container Chest(Vector3 at) {
        var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), at, Quaternion.identity);
        made.Add(go);
        return go.GetComponent<Container>();
      }
      void Put(Inventory inv, string prefab, int count, Vector2i at) {
        var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = count;
        inv.AddItem(item, count, at.x, at.y, true);
      }
      void Empty(Container c) {
        c.GetInventory().RemoveAll();
      }
      // Reached by reflection. Run takes the player, and RPC_StackResponse lets the test act as
      // the chest owner's reply.
      var run = AccessTools.Method(typeof(QuickStack), "Run");
      var answer = AccessTools.Method(typeof(Container), "RPC_StackResponse");
      var bag = p.GetInventory();
      Vector3 fw = Fw(p);
      try {
        Clear(p);
        Container chest = Chest(p.transform.position + fw * 2f);
        yield return W(0.6f);
        Empty(chest);
        Put(chest.GetInventory(), "Stone", 1, new Vector2i(0, 0));
        Put(bag, "Stone", 40, new Vector2i(0, 1));
        yield return W(ArenaBumpsMax);
        // Totals are taken before each run, so a lost or duplicated stone shows up as a changed
        // sum.
        int total = QsCount(bag, "Stone") + QsCount(chest.GetInventory(), "Stone");
        run.Invoke(null, new object[] { p });
        yield return W(1.5f);
        int inChest = QsCount(chest.GetInventory(), "Stone");
        int saved = QsSaved(chest, "Stone");
        int inBag = QsCount(bag, "Stone");
        // 40 + 1 = 41 must all end in the chest. The count saved on the world object must match
        // what the inventory shows.
        Check(inBag == 0 && inChest == 41 && saved == inChest && inBag + inChest == total,
          $"t1485 own chest: bag 40 -> {inBag}, chest 1 -> {inChest}, saved on the world {saved}, total {total} -> {inBag + inChest} (expected 0, 41, 41, kept)");
        Empty(chest);
        Clear(p);
        Inventory box = chest.GetInventory();
        // Fills every chest cell with Wood except cell (0,0), which holds 49 Stone. The check
        // expects just one stone to move: bag 40 → 39, chest 49 → 50.
        for (int y = 0; y < box.GetHeight(); y++) {
          for (int x = 0; x < box.GetWidth(); x++) {
            if (x == 0 && y == 0) {
              Put(box, "Stone", 49, new Vector2i(0, 0));
            } else {
              Put(box, "Wood", 50, new Vector2i(x, y));
            }
          }
        }
        Put(bag, "Stone", 40, new Vector2i(0, 1));
        yield return W(ArenaBumpsMax);
        total = QsCount(bag, "Stone") + QsCount(box, "Stone");
        run.Invoke(null, new object[] { p });
        yield return W(1.5f);
        inChest = QsCount(box, "Stone");
        saved = QsSaved(chest, "Stone");
        inBag = QsCount(bag, "Stone");
        Check(inBag == 39 && inChest == 50 && saved == inChest && inBag + inChest == total,
          $"t1485 full chest: bag 40 -> {inBag}, chest 49 -> {inChest}, saved {saved}, total {total} -> {inBag + inChest} (expected 39, 50, 50, kept)");
        Empty(chest);
        Clear(p);
        Put(box, "Stone", 1, new Vector2i(0, 0));
        Put(bag, "Stone", 30, new Vector2i(0, 1));
        yield return W(ArenaBumpsMax);
        // Gives the chest's ZDO a different owner id, so quick-stack cannot write to the chest
        // until it gets an answer.
        chest.m_nview.GetZDO().SetOwner(424242424242L);
        yield return W(0.2f);
        total = QsCount(bag, "Stone") + QsCount(box, "Stone");
        run.Invoke(null, new object[] { p });
        yield return W(1f);
        int bagNow = QsCount(bag, "Stone");
        int chestNow = QsCount(box, "Stone");
        // Before any answer, stones may sit in either place, but none may be lost or duplicated.
        Check(bagNow + chestNow == total,
          $"t1485 other owner, first answer: bag {bagNow}, chest {chestNow}, total {total} -> {bagNow + chestNow} (expected kept)");
        // Grants the request as the owner would. The chest must then be owned here and hold all 31
        // stones.
        answer.Invoke(chest, new object[] { ZNet.GetUID(), true });
        yield return W(1f);
        inChest = QsCount(box, "Stone");
        saved = QsSaved(chest, "Stone");
        inBag = QsCount(bag, "Stone");
        Check(chest.m_nview.IsOwner() && inBag == 0 && inChest == 31 && saved == inChest && inBag + inChest == total,
          $"t1485 other owner, grant first: chest owned here {chest.m_nview.IsOwner()}, bag 30 -> {inBag}, chest 1 -> {inChest}, saved on the world {saved}, total {total} -> {inBag + inChest} (expected True, 0, 31, 31, kept)");
        Empty(chest);
        Clear(p);
        Put(box, "Stone", 1, new Vector2i(0, 0));
        int stacks = 0;
        // Puts up to ten stacks of 50 in bag rows 1 and 2, 500 stones when the bag is at least
        // five cells wide.
        for (int y = 1; y < 3 && stacks < 10; y++) {
          for (int x = 0; x < bag.GetWidth() && stacks < 10; x++, stacks++) {
            Put(bag, "Stone", 50, new Vector2i(x, y));
          }
        }
        yield return W(ArenaBumpsMax);
        total = QsCount(bag, "Stone") + QsCount(box, "Stone");
        run.Invoke(null, new object[] { p });
        yield return W(1.5f);
        inChest = QsCount(box, "Stone");
        saved = QsSaved(chest, "Stone");
        inBag = QsCount(bag, "Stone");
        Check(inBag + inChest == total && saved == inChest && inChest > 1,
          $"t1485 many stacks: bag 500 -> {inBag}, chest 1 -> {inChest}, saved {saved}, total {total} -> {inBag + inChest} (expected kept, saved = shown)");
      } finally {
        // Claims ownership before destroying, since a chest may still belong to the other owner id
        // set earlier. The finally runs even if the coroutine is stopped early.
        foreach (GameObject go in made) {
          if (go != null) {
            var view = go.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) {
              view.ClaimOwnership();
              ZNetScene.instance.Destroy(go);
            }
          }
        }
        Clear(p);
      }
      Line("  qstack1021: " + (bad == 0 ? "OK" : bad + " problem(s)"));
      Line("  errors: " + ErrStop());
    }
  }
}
