/*
 * Exercises the second version of boss sigils in game. It checks the slot each frame gives a sigil
 * and that a sigil in a staff reaches spells. It then checks that every sigil line builds rows and
 * readable text, and that the burning condition turns on and off. Failed Ex checks are tallied in
 * exBad. Most steps wait a few tenths of a second so the rows can be recomputed before they are
 * read. Clear and Rows at the start and end leave the player and the rows empty for the next step.
 * A second routine covers block power, summon health, ailment source shares, parry chill and
 * companion resistances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
  // Sigils v2 in game: the magic weapon slot, one of each line on a neutral frame, and one
  // condition seen both ways by the measure the gates read.
  private static IEnumerator SigilsV2Step(Player p)
  {
    ErrStart();
    exBad = 0;
    Clear(p);
    Rows();
    // God mode keeps the player alive through the burning ailment given below.
    p.SetGodMode(true);
    var staff = Give(p, "StaffFireball");
    var sword = Give(p, "SwordIron");
    // Where a sigil goes is a property of the frame (PT_SigilBrokenChains tells the two
    // weapon kinds apart): the pair that proves the spell/attack line.
    Ex(staff != null && BossSigils.SlotOf(staff) == BossSigils.Slot.MagicWeapon,
      "staff slot: " + (staff != null ? BossSigils.SlotOf(staff).ToString() : "none")
      + " (MagicWeapon expected)");
    Ex(sword != null && BossSigils.SlotOf(sword) == BossSigils.Slot.Weapon,
      "sword slot: " + (sword != null ? BossSigils.SlotOf(sword).ToString() : "none")
      + " (Weapon expected)");
    // The same sigil asked for in each slot; only the magic-weapon line is checked, and the
    // martial one is just printed.
    var wand = BossSigils.LineFor("PT_SigilBrokenChains", BossSigils.Slot.MagicWeapon);
    var blade = BossSigils.LineFor("PT_SigilBrokenChains", BossSigils.Slot.Weapon);
    Ex(wand != null && wand.Id == "broken-chains.weapon",
      "Kall in a magic weapon: " + (wand != null ? wand.Id : "none") + " (the attack->spell line)");
    Line("    Kall in a martial weapon: " + (blade != null ? blade.Id : "none (part 2: spell->attack transfer)"));

    // In a staff: the sigil reaches a spell cast through it.
    if (staff != null)
    {
      // A socket is added before inserting at index 0, because InsertAt targets an existing
      // socket.
      ItemSockets.Add(staff, 'r');
      ItemSockets.InsertAt(staff, "PT_SigilMistHive", 0);
      yield return Wield(p, staff);
      yield return W(0.4f);
      // Increased area is read for slotted spell subjects; the Misty Hive line is expected to give
      // exactly 0.20, within 0.001.
      var spell = Progress.Current.Stats.Get(Stat.IncreasedArea,
        Subjects.Of([Subject.Spell]).Slotted());
      Ex(Mathf.Abs(spell - 0.20f) < 0.001f,
        $"Misty Hive in a staff: spell area +{spell:P0} (20% expected)");
      // The staff is unequipped so its sigil does not carry into the line checks below.
      p.UnequipItem(staff);
      yield return W(0.2f);
    }

    var lines = 0;
    var broken = 0;
    var brokenIds = "";
    foreach (var line in BossSigils.Lines)
    {
      lines++;
      try
      {
        var main = BossSigils.ModsOf(line);
        var local = BossSigils.LocalModsOf(line);
        var text = Plain(BossSigils.Text(line));
        // A line counts as broken when it has no mods at all, has empty text, or its text still
        // holds a "{" placeholder.
        if (main.Length + local.Length == 0 || string.IsNullOrEmpty(text) || text.Contains("{"))
        {
          broken++;
          brokenIds += " " + line.Id;
        }
      }
      catch (Exception e)
      {
        // An exception marks only that line broken, with its message, so the loop goes on through
        // the rest.
        broken++;
        brokenIds += " " + line.Id + "(" + e.Message + ")";
      }
    }
    Ex(broken == 0, $"{lines} sigil lines build rows and text; broken:{(broken == 0 ? " none" : brokenIds)}");

    // Where each sigil may go: the slots that have a line for it.
    var slots = new[] { "PT_SigilFirstStorm", "PT_SigilAncientRoots", "PT_SigilGraveMire",
      "PT_SigilFrostWing", "PT_SigilAshenCrown", "PT_SigilLastFlame", "PT_SigilBrokenChains",
      "PT_SigilFirstOath", "PT_SigilOathDevourer", "PT_SigilCrimsonBrood", "PT_SigilMistHive" };
    // The slot lists are printed for reading and not checked.
    foreach (var sig in slots)
    {
      var where = BossSigils.Order.Where(sl =>
        BossSigils.LineFor(sig, sl) != null).Select(sl => sl.ToString()).ToArray();
      Line($"    {sig}: {where.Length} slots with a line [{string.Join(", ", where)}]");
    }

    // «You are burning» seen both ways: while burning, and after the effect is removed.
    DamagingAilments.Give(Subject.Burning, p, null, 50f);
    yield return W(0.3f);
    // Read while the 50-point burn is still on.
    var burning = Conditions.Active(Condition.Burning);
    p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
    yield return W(0.3f);
    var after = Conditions.Active(Condition.Burning);
    // Both readings are needed: the condition must be seen on while burning and off once the
    // effect is removed.
    Ex(burning && !after, $"condition «you are burning»: while burning {burning}, after {after}" +
      " (True, False expected)");
    Clear(p);
    Rows();
    Line("  sigilsv2: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
  }

  /// <summary>
  /// Builds a Mod with a form and subjects; an empty subject list becomes null rather than an empty
  /// array. For example, Sx(Stat.MaxHealthPct, 0.2f, Form.Inc, Subject.Minion) is +20% increased
  /// minion health.
  /// </summary>
  private static Mod Sx(Stat st, float v, Form f, params Subject[] o) =>
    new(st, v) { Form = f, Overs = o.Length > 0 ? o : null };

  // Sigils v2 part 2: block power as a multiplier the shield preview prices with, summon
  // health, ailment source shares, a parried blow's chill, and a companion's resistances.
  private static IEnumerator SigilsV2cStep(Player p)
  {
    ErrStart();
    exBad = 0;
    Clear(p);
    Rows();
    p.SetGodMode(true);
    yield return ToArena(p);
    var wood = Give(p, "ShieldWood");
    if (wood != null)
    {
      var flat = new StatSet();
      var down = new StatSet();
      // The check expects a Mod of -0.10 with the flag set to act as a ×0.9 multiplier, so the
      // block priced with it should be 0.9 of the unmodified one.
      down.AddAll([new Mod(Stat.BlockPowerPct, -0.10f, true)]);
      var baseB = Preview.ShieldBlock(flat, wood, 100f);
      var fewer = Preview.ShieldBlock(down, wood, 100f);
      Ex(Mathf.Abs(fewer / baseB - 0.9f) < 0.001f,
        $"block power with ×0.9: {fewer:0.#} against {baseB:0.#} (×0.9 expected)");
    }
    else Ex(false, "no wooden shield");

    var summons = new StatSet();
    // +20% increased combined with ×0.9 multiplies to 1.2 × 0.9 = 1.08. The check allows 0.002 of
    // slack.
    summons.AddAll([Sx(Stat.MaxHealthPct, 0.2f, Form.Inc, Subject.Minion),
      new Mod(Stat.MaxHealthPct, -0.1f, true) { Overs = [Subject.Minion] }]);
    var top = CreatureBonuses.MinionHealthFactor(summons);
    Ex(Mathf.Abs(top - 1.08f) < 0.002f,
      $"summon health with +20% and ×0.9: ×{top:0.###} (1.2 × 0.9 = ×1.08 expected)");

    // 40% of piercing builds bleeding, on the row the target's owner reads.
    Rows([new Mod(Stat.SourceShare, 0.4f) { Overs = [Subject.Piercing, Subject.Bleeding] }]);
    // Waits so the rows just set are applied before they are read back through the player.
    yield return W(1.2f);
    var shared = ElementalBonuses.Read(p, Stat.SourceShare, Subject.Piercing, Subject.Bleeding);
    Ex(Mathf.Abs(shared - 0.4f) < 0.001f,
      $"40% of piercing builds bleeding: the share the target's owner reads {shared:P0}");

    // A whole share of spell damage builds bleeding in full; a whole share of melee, none.
    var pool = new StatSet();
    // One pool holds a full share tagged for spells. It is queried once as a spell hit and once as
    // a melee hit, both requiring FromAllDamage and Bleeding. The spell query should get 1 and the
    // melee query exactly 0.
    pool.AddAll([new Mod(Stat.SourceShare, 1f)
      { Overs = [Subject.Spell, Subject.FromAllDamage, Subject.Bleeding] }]);
    var castToBleed = Subjects.Of([Subject.Spell]);
    castToBleed.Add(Subject.FromAllDamage);
    castToBleed.Add(Subject.Bleeding);
    var bladeToBleed = Subjects.Of([Subject.Melee]);
    bladeToBleed.Add(Subject.FromAllDamage);
    bladeToBleed.Add(Subject.Bleeding);
    var s1 = pool.Get(Stat.SourceShare, castToBleed.Slotted().Require(Subject.FromAllDamage, Subject.Bleeding));
    var s2 = pool.Get(Stat.SourceShare, bladeToBleed.Slotted().Require(Subject.FromAllDamage, Subject.Bleeding));
    Ex(Mathf.Abs(s1 - 1f) < 0.001f && s2 == 0f,
      $"the whole spell hit builds bleeding: spell share {s1:P0}, melee {s2:P0} (100%, 0%)");
    Rows();

    // A parried blow builds chill by the shield's share: 30% of half a gauge, then a big blow
    // that freezes.
    var fwd = p.transform.forward;
    // Greydwarf three metres ahead, facing the player.
    var target = RcSpawn("Greydwarf", p.transform.position + fwd * 3f, -fwd);
    if (target != null)
    {
      yield return W(0.3f);
      Calm([target]);
      var byShield = new StatSet();
      byShield.AddAll([new Mod(Stat.FromDamageShare, 0.3f) { Overs = [Subject.Chill, Subject.ParryResponse] }]);
      var hp = EnemyDifficulty.BaseMaxHealth(target);
      // A blow worth half a full gauge at a 30% share should build 0.5 × 0.3 = 0.15 of the gauge.
      // The check accepts 0.1 to 0.2 and requires no freeze yet.
      Combat.Thorns.ParryAilments(target, hp * Ailments.Full * 0.5f, byShield, p);
      yield return W(0.1f);
      var lv = AilmentGauges.Level(target, AilmentGauges.Kind.Chill);
      var frozen0 = DamageNet.Has(target, SEMan.s_statusEffectFrost);
      // Four gauges at 30% gives 1.2 gauges, more than full, so the target is expected to freeze.
      Combat.Thorns.ParryAilments(target, hp * Ailments.Full * 4f, byShield, p);
      yield return W(0.2f);
      var frozen = DamageNet.Has(target, SEMan.s_statusEffectFrost);
      var none = new StatSet();
      // A final parry with an empty StatSet; its result is not checked.
      Combat.Thorns.ParryAilments(target, hp, none, p);
      Ex(lv > 0.1f && lv < 0.2f && !frozen0 && frozen,
        $"parry chill: 30% of a parried blow worth half a gauge -> {lv:P0} of the gauge, chilled {frozen0}; "
        + $"a big parried blow -> chilled {frozen} (about 15%, False, True)");
      ZNetScene.instance.Destroy(target.gameObject);
    }
    else Ex(false, "no dummy");

    // A companion's resistances come from the companion rows.
    Rows([new Mod(Stat.ResistancePct, 0.15f) { Overs = [Subject.Companion] }]);
    yield return W(0.3f);
    var wolf = RcSpawn("Wolf", p.transform.position + fwd * 3f, -fwd);
    if (wolf != null)
    {
      yield return W(0.4f);
      // The 1.6 s wait lets the companion status and its rows settle before resistance is read.
      Companions.MakeCompanion(wolf, "Kit");
      yield return W(1.6f);
      var res = CreatureBonuses.CompanionResist(wolf);
      // Only a lower bound is checked, because pet rows may add more than the 15%.
      Ex(res >= 0.149f,
        $"your companion's resistances: +{res:P0} (15% expected; pet rows would add)");
      ZNetScene.instance.Destroy(wolf.gameObject);
    }
    else Ex(false, "no wolf");

    Clear(p);
    Rows();
    Line("  sigilsv2c: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
  }
}
