/*
 * Two coroutine self-test steps run against a live player. They yield between actions so that
 * equips, settings and modifier changes take effect before each check. DevQuiversStep first checks
 * each quiver kind's recipe. It then equips each quiver in turn and checks the slot, the ammo cell
 * count and the implicit, plain and with a +100% effect row. With the cells module switched off,
 * it checks arrow rotation over the bag's stacks. With the module on, it checks rotation over the
 * cells, then drives two real bow volleys through a temporary Harmony patch on Player.SetControls,
 * switched by the f18Hold flag. DisenchantAllStep sorts every item prefab into stacks, currency,
 * uniques and rarity-capable items, and records each disenchant outcome that breaks the rules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PassiveTree.Gear;
using UnityEngine;
using static System.Globalization.CultureInfo;

namespace PassiveTree
{
  public static partial class SelfTest
  {
    /// <summary>
    /// Every check goes through the local Ac below, so bad counts only this step's failures while
    /// each result still reaches SelfTest.Ac.
    /// </summary>
    private static IEnumerator DevQuiversStep(Player p)
    {
      ErrStart();
      var bad = 0;
      Clear(p);
      Rows();
      p.SetGodMode(true);
      yield return W(ArenaBumpsMax);
      Line("  build: release");

      foreach (var k in Quivers.Kinds)
      {
        var item = ObjectDB.instance.GetItemPrefab(k.Id);
        var rec = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.name == k.Id);
        // Station levels for qualities 1 to 4 are joined with slashes, for example "1/2/3/4", and
        // compared as a string with k.Levels joined the same way; a missing recipe gives "-",
        // which fails that comparison.
        var levels = rec == null ? "-" : string.Join("/", Enumerable.Range(1, 4).Select(q => rec.GetRequiredStationLevel(q).ToString()).ToArray());
        Ac(item != null && rec != null && rec.m_craftingStation != null && rec.m_craftingStation.name.StartsWith(k.Station) && levels == string.Join("/", k.Levels.Select(x => x.ToString()).ToArray()), $"{k.Id}: item {item != null}, recipe at {rec?.m_craftingStation?.name ?? "-"} levels {levels} (expected {k.Station} {string.Join("/", k.Levels.Select(x => x.ToString()).ToArray())})");
      }

      // The setting is remembered here and written back at the end of the cells-off block.
      var onBefore = Gear.Module.Enabled != null && Gear.Module.Enabled.Value;

      // Each quiver on its own: the slot, its ammo cells and the implicit read off the roll.
      foreach (var kind in Quivers.Kinds)
      {
        Clear(p);
        Rows();
        yield return W(0.2f);
        var item = Give(p, kind.Id);
        if (item == null)
        {
          Ac(false, kind.Id + ": not given");
          continue;
        }
        p.EquipItem(item);
        yield return W(0.5f);

        // ImplicitValue reads the quiver's roll, and LastImplicit holds the value last applied;
        // the two must agree within 0.0001.
        var roll = Quivers.ImplicitValue(item);
        var implicitNow = Quivers.LastImplicit;
        // The ammo cell count is checked only when the module is on, because with it off there are
        // no cells to count.
        Ac(QuiverSlot.Get(p) == item && p.IsItemEquiped(item) &&
           (!Gear.Module.On || Gear.State.ArrowCount(p) == kind.Cells) &&
           Mathf.Abs(implicitNow - kind.Grants(roll).Value) < 0.0001f,
          $"{kind.Id}: worn {QuiverSlot.Get(p) == item}, ammo cells {(Gear.Module.On ? Gear.State.ArrowCount(p).ToString() : "off")} (expected {kind.Cells}), implicit {implicitNow:0.###} (roll {roll})");

        // +100% quiver modifier effect doubles the implicit (floored when flat).
        Rows(new Mod(Stat.EquipmentAffixEffectPct, 1f, false) { Form = Form.Inc, Overs = new[] { Subject.EquipQuiver } });
        yield return W(0.4f);
        var scaled = Quivers.Scaled(kind.Grants(roll), 1f).Value;
        // An effect of 1 means +100%, so a flat implicit of 1.7 becomes floor(3.4001) = 3 and a
        // percentage of 2.5 becomes 5; the added 0.0001 keeps a product such as 5.99999 from
        // flooring to 5.
        Ac(Mathf.Abs(Quivers.LastEffect - 1f) < 0.0001f && Mathf.Abs(Quivers.LastImplicit - scaled) < 0.0001f && Mathf.Abs(scaled - (kind.Grants(roll).Form == Form.Flat ? Mathf.Floor(2f * kind.Grants(roll).Value + 0.0001f) : 2f * kind.Grants(roll).Value)) < 0.0001f,
          $"{kind.Id}: +100% quiver modifier effect -> effect {Quivers.LastEffect:0.##}, implicit {implicitNow:0.###} -> {Quivers.LastImplicit:0.###} (expected {scaled:0.###})");
        // Rows is called with no rows before the next kind, so the doubled effect does not reach
        // the next quiver.
        Rows();

        p.UnequipItem(item);
        yield return W(ArenaBumpsMax);
        Ac(QuiverSlot.Get(p) == null, $"{kind.Id}: unequipped, slot empty {(QuiverSlot.Get(p) == null)}");
      }

      // With the cells off the quiver still grants its implicit, and the rotation runs over the bag's stacks.
      if (Gear.Module.Enabled != null)
      {
        Gear.Module.Enabled.Value = false;
        yield return W(0.5f);
        Clear(p);
        var leather = Give(p, "PoV_QuiverLeather");
        p.EquipItem(leather);
        yield return W(0.5f);
        // Kinds[0] is used as the kind for PoV_QuiverLeather, so the first entry of Kinds must be
        // that quiver.
        Ac(QuiverSlot.Get(p) == leather && Mathf.Abs(Quivers.LastImplicit - Quivers.Kinds[0].Grants(Quivers.ImplicitValue(leather)).Value) < 0.0001f,
          $"cells off: quiver worn {QuiverSlot.Get(p) == leather}, implicit in the set {Quivers.LastImplicit:0.###}");
        Rows(new Mod(Stat.CellRotation, 1f, false));
        // ResetOrder makes the rotation start from a known point, so the expected pattern can be
        // checked by position.
        AmmoRotation.ResetOrder();
        var bow = GiveRaw(p, "BowFineWood");
        yield return Wield(p, bow, 4f);
        foreach (var name in new[] { "ArrowWood", "ArrowFire" })
          p.GetInventory().AddItem(name, 20, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
        // A bolt stack is added so the check can show that a bow never picks bolts.
        p.GetInventory().AddItem("BoltBone", 20, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
        var order = new List<string>();
        for (var i = 0; i < 4; i++)
          order.Add(AmmoRotation.Next(p, bow)?.m_dropPrefab?.name ?? "-");
        // With two arrow stacks, four picks must alternate as A, B, A, B, so the check needs pick
        // 1 to differ from pick 2, pick 1 to equal pick 3, and every name to start with "Arrow".
        Ac(order[0] != order[1] && order[0] == order[2] && order.All(x => x.StartsWith("Arrow")), "cells off: rotation over the bag's stacks " + string.Join(" > ", order.ToArray()) + " (two arrow stacks alternate, bolts skipped)");
        Gear.Module.Enabled.Value = onBefore;
        yield return W(0.5f);
      }

      // The rotation over the quiver's cells skips the bolt cell when a bow is held.
      if (Gear.Module.On)
      {
        Clear(p);
        Rows(new Mod(Stat.CellRotation, 1f, false));
        AmmoRotation.ResetOrder();
        var quiver = Give(p, "PoV_QuiverAsh");
        p.EquipItem(quiver);
        yield return W(0.5f);
        var bow = GiveRaw(p, "BowFineWood");
        yield return Wield(p, bow, 4f);
        var fill = new[] { "ArrowWood", "BoltBone", "ArrowFire" };
        foreach (var name in fill)
          p.GetInventory().AddItem(name, 20, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
        // Fill stack i goes into AmmoCell1 + i, for as many cells as the quiver has, up to three.
        // With three cells this gives wood, bolt, fire; with fewer cells the fire stack never
        // enters a cell and the check below fails.
        for (var i = 0; i < Gear.State.ArrowCount(p) && i < fill.Length; i++)
        {
          var stack = p.GetInventory().GetAllItems().FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name == fill[i]);
          if (stack != null)
            Gear.Cells.MoveIn(p, Gear.Slot.Arrow0 + i, stack, 20);
        }
        yield return W(ArenaBumpsMax);
        var names = new List<string>();
        // Five picks are taken but only the first four are checked; LastPick is appended to each
        // name for the message only.
        for (var i = 0; i < 5; i++)
        {
          var d = AmmoRotation.Next(p, bow);
          names.Add((d?.m_dropPrefab?.name ?? "-") + " [" + AmmoRotation.LastPick + "]");
        }
        Ac(names[0].StartsWith("ArrowWood") && names[1].StartsWith("ArrowFire") && names[2].StartsWith("ArrowWood") && names[3].StartsWith("ArrowFire"), "quiver cells, bow: " + string.Join(" > ", names.ToArray()) + " (bolt cell skipped)");
        Rows();
        p.UnequipItem(quiver);
      }

      // Volleys of several arrows take them from the cells in turn.
      if (Gear.Module.On)
      {
        Clear(p);
        AmmoRotation.ResetOrder();
        Rows(new Mod(Stat.CellRotation, 1f, false), new Mod(Stat.ExtraArrows, 3f, false) { Form = Form.Flat });
        var quiver = Give(p, "PoV_QuiverAsh");
        p.EquipItem(quiver);
        yield return W(0.5f);
        var bow = GiveRaw(p, "BowFineWood");
        yield return Wield(p, bow, 4f);
        var fill = new[] { "ArrowWood", "ArrowFire", "ArrowFlint" };
        foreach (var name in fill)
          p.GetInventory().AddItem(name, 20, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
        for (var i = 0; i < Gear.State.ArrowCount(p) && i < fill.Length; i++)
        {
          var stack = p.GetInventory().GetAllItems().FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name == fill[i]);
          if (stack != null)
            Gear.Cells.MoveIn(p, Gear.Slot.Arrow0 + i, stack, 20);
        }
        yield return W(ArenaBumpsMax);

        var harmony = new Harmony("pov.selftest.devquiver");
        // The patch stays in force only until UnpatchSelf after the two volleys, and f18Hold is
        // set and cleared alongside it.
        harmony.Patch(AccessTools.Method(typeof(Player), "SetControls"), new HarmonyMethod(typeof(SelfTest), "F18Ctl") { priority = 0 });
        // m_attackHold is written by reflection on every fixed frame so the bow keeps drawing.
        var attackHold = AccessTools.Field(typeof(Player), "m_attackHold");
        var aim = RcOpen(p, GbClear);
        // The numbers are indexes into fill. One arrow plus three extra makes four per volley:
        // volley 1 is wood, fire, flint, wood, and volley 2 continues from fire.
        var expected = new[] { new[] { 0, 1, 2, 0 }, new[] { 1, 2, 0, 1 } };
        for (var v = 0; v < 2; v++)
        {
          var before = fill.Select(Carried).ToArray();
          p.AddStamina(999f);
          var t = Time.time;
          // The attack is held for at most 8 seconds, leaving the loop early once the draw reaches
          // 0.999.
          while (Time.time - t < 8f)
          {
            p.SetLookDir(aim);
            attackHold.SetValue(p, true);
            f18Hold = true;
            if (p.GetAttackDrawPercentage() >= 0.999f)
              break;
            yield return new WaitForFixedUpdate();
          }
          // Releasing the hold looses the volley; the wait after it lets the arrows leave and the
          // counts settle.
          attackHold.SetValue(p, false);
          f18Hold = false;
          yield return W(ArenaFlat);
          var after = fill.Select(Carried).ToArray();
          var fired = AmmoRotation.LastVolley.ToList();
          var expect = expected[v].Select(c => fill[c]).ToList();
          // Each entry is the prefab name followed by its count change, so two arrows spent shows
          // as "ArrowWood-2".
          var spent = string.Join(AgComma, fill.Select((t2, i) => t2 + (after[i] - before[i])).ToArray());
          Ac(fired.SequenceEqual(expect), $"volley {v + 1}: projectiles {string.Join(" > ", fired.ToArray())} (expected {string.Join(" > ", expect.ToArray())}); spent {spent}");
        }
        harmony.UnpatchSelf();
        // The flag is cleared again after unpatching so no hold carries over.
        f18Hold = false;
        Rows();
        p.UnequipItem(quiver);
      }

      Clear(p);
      Rows();
      Line($"  quivers: {(bad == 0 ? "OK" : $"{bad} problem(s)")}");
      Line($"  errors: {ErrStop()}");

      void Ac(bool ok, string what)
      {
        if (!ok)
          bad++;
        SelfTest.Ac(ok, what);
      }

      // Counts are summed over every inventory stack of the prefab, since one prefab can fill
      // several slots.
      int Carried(string prefab)
      {
        return p.GetInventory().GetAllItems().Where(x => x.m_dropPrefab != null && x.m_dropPrefab.name == prefab).Sum(x => x.m_stack);
      }
    }

    // One rolled copy that must dust; a refusal is listed with its rarity label.
    private static void Check(ItemDrop.ItemData item, string label, Player p, Inventory inv, List<string> fails, ref int tested)
    {
      tested++;
      if (!Loot.Disenchant.Can(item)) fails.Add(item.m_shared.m_name + " [" + label + "]: cannot be dusted");
    }

    // Self-test, disenchant everything: stacks, currency and Normal items must not dust; uniques and
    // Magic and Rare copies of every other item are checked one by one.
    private static IEnumerator DisenchantAllStep(Player p)
    {
      ErrStart();
      // acBad is reset here and read at the end for this step's verdict.
      acBad = 0;
      Clear(p);
      yield return W(0.2f);

      var refs = ObjectDB.instance;
      var fails = new List<string>();
      var tested = 0;
      var piles = 0;
      var currency = 0;
      var useful = 0;
      var inv = p.GetInventory();
      // Each branch ends with continue, so every prefab falls into one class only, tested in the
      // order stack, currency, unique, rarity-capable.
      foreach (var go in refs.m_items)
      {
        if (go == null || go.GetComponent<ItemDrop>() == null)
          continue;
        var name = go.name;
        var item = NewItem(go.name);
        if (item.m_shared.m_maxStackSize > 1)
        {
          // Stackable items are set to Magic anyway, so even a rarity-bearing stack must be
          // refused.
          Rarity.Set(item, ItemRarity.Magic);
          if (Loot.Disenchant.Can(item))
            fails.Add(name + ": a stack can be dusted");
          else
            piles++;
          continue;
        }

        if (Runes.IsCurrency(item))
        {
          if (Loot.Disenchant.Can(item))
            fails.Add(name + ": currency can be dusted");
          else
            currency++;
          continue;
        }

        // A unique is checked on a fresh copy that is rolled and has its "pt.unid" key removed
        // before Check.
        if (IsUnique(name) || Rarity.Fixed(item, out _))
        {
          var unique = NewItem(go.name);
          Rarity.Set(unique, ItemRarity.Unique);
          LootAffixes.EnsureRolled(unique, false);
          unique.m_customData.Remove("pt.unid");
          Check(unique, "Unique", p, inv, fails, ref tested);
          continue;
        }

        // Items that cannot carry rarity are skipped without any count.
        if (!Rarity.CanHave(item))
          continue;
        if (Loot.Disenchant.Can(item))
          fails.Add(name + ": Normal rarity can be dusted");
        else if (!Jewels.Is(item))
          useful++;

        foreach (var r in new[] { ItemRarity.Magic, ItemRarity.Rare })
        {
          var one = NewItem(go.name);
          Rarity.Set(one, r);
          // If Set does not take, Check is skipped for that rarity and the failure is recorded
          // instead.
          if (Rarity.Of(one) != r)
          {
            fails.Add($"{name} [{r}]: rarity does not stick ({Rarity.Of(one)})");
            continue;
          }

          Check(one, r.ToString(), p, inv, fails, ref tested);
        }

        // tested grows only in Check, so while it sits at 0 or another multiple of 40, every
        // prefab that adds nothing also yields a frame.
        if (tested % 40 == 0)
          yield return null;
      }

      Ac(fails.Count == 0, $"disenchant: {tested} instances, {fails.Count} failed; stacks out {piles}, currency out {currency}, Normal items with the message {useful}");
      // Only the first 80 failures are listed and the rest are summed in one line.
      foreach (var f in fails.Take(80))
        Line("    fail " + f);
      if (fails.Count > 80)
        Line($"    … and {fails.Count - 80} more");

      Clear(p);
      Line("  disenchantall: " + (acBad == 0 ? "OK" : $"{acBad} problem(s)") + "; errors: " + ErrStop());
    }
  }
}
