/*
 * A partial class with two coroutine self-tests that run against a live player and report
 * failures. Each test follows the same pattern: it opens an error capture with ErrStart, counts
 * failed checks in a local counter, and writes a dated SELFTEST-FAIL line for each one into
 * ErrorWatch.Entries. It then writes a one-line summary and closes the capture with ErrStop. The
 * first test changes stat rows through Rows and measures health and durability loss. The second
 * checks the short and grouped number formatters, then spawns enemies with several plugin settings
 * forced on and afterwards restores the saved values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
  public static partial class SelfTest
  {
    private static IEnumerator Endurance1026Step(Player p)
    {
      ErrStart();
      var bad = 0;
      void Ok(bool cond, string what)
      {
        if (!cond) { bad++; errSeen.Add(DateTime.Now.ToString("HH:mm:ss") + "  SELFTEST-FAIL " + what); }
      }
      // Returns the health lost to one hit. A poison tick goes through Character.ApplyDamage by
      // reflection because the method is not called directly. A pierce hit goes through the public
      // Damage path.
      float Loss(bool viaTick, bool belowThreshold, float amount)
      {
        var before = p.GetHealth();
        var hit = new HitData();
        if (viaTick)
        {
          hit.m_damage.m_poison = amount;
          AccessTools.Method(typeof(Character), "ApplyDamage")
            .Invoke(p, new object[] { hit, true, false, HitData.DamageModifier.Normal });
        }
        else
        {
          hit.m_damage.m_pierce = amount;
          p.Damage(hit);
        }
        return before - p.GetHealth();
      }
      // The shield setting is turned off for the whole test and restored in finally, so only
      // endurance and armour change the measured losses.
      var shieldBefore = Plugin.ShieldEnabled.Value;
      Plugin.ShieldEnabled.Value = false;
      var cap = new Mod(Stat.MaxHealthFlat, 1000f) { Form = Form.Flat };
      try
      {
        // Both damage paths run the same three measurements: a baseline, a hit below a 100000
        // threshold so the player is always under it, and a baseline hit pre-scaled by the
        // expected reduction.
        foreach (var viaTick in new[] { true, false })
        {
          Rows(cap);
          yield return W(0.6f);
          // Each measurement starts from full health, so the three losses can be compared.
          p.SetHealth(p.GetMaxHealth());
          yield return W(0.2f);
          var without = Loss(viaTick, false, 40f);
          yield return W(0.4f);
          Rows(cap, new Mod(Stat.SteadfastThresholdFlat, 100000f) { Form = Form.Flat });
          yield return W(0.6f);
          p.SetHealth(p.GetMaxHealth());
          yield return W(0.2f);
          var expected = Endurance.Reduction(Progress.Current.Stats);
          var with = Loss(viaTick, true, 40f);
          yield return W(0.4f);
          Rows(cap);
          yield return W(0.6f);
          p.SetHealth(p.GetMaxHealth());
          yield return W(0.2f);
          // For example, a reduction of 0.25 sends a 30-point hit with no threshold. The hit below
          // the threshold must then match it within max(0.06, 3%), which is 0.9 here.
          var belowThr = Loss(viaTick, false, 40f * (1f - expected));
          yield return W(0.4f);
          Ok(without > 0 && expected > 0
              && Mathf.Abs(with - belowThr) <= Mathf.Max(0.06f, belowThr * 0.03f),
            "endurance on " + (viaTick ? "a poison tick (ApplyDamage)" : "a pierce hit (Damage)")
            + $": lost {without:0.##} without, {with:0.##} below the threshold, reduction {expected:P0}"
            + $" -> expected {belowThr:0.##}");
        }

        // The iron chest gives a piece of armour whose durability loss can be measured. It also
        // supplies the armour used in the order check further down.
        var chest = GiveRaw(p, "ArmorIronChest");
        p.EquipItem(chest, true);
        float Wear()
        {
          var before = chest.m_durability;
          var hit = new HitData();
          hit.m_damage.m_pierce = 40f;
          p.Damage(hit);
          return before - chest.m_durability;
        }
        var thrT = new Mod(Stat.SteadfastThresholdFlat, 100000f) { Form = Form.Flat };
        var gear = new Mod(Stat.SteadfastGear, 1f);
        Rows(thrT);
        yield return W(0.4f);
        var wearWithout = Wear();
        Rows(thrT, gear);
        yield return W(0.4f);
        var reduction = Endurance.Reduction(Progress.Current.Stats);
        var wearWith = Wear();
        // Example: wear 1.0 without the option and a reduction of 0.2 must give wear within 0.05
        // of 0.8.
        Ok(wearWithout > 0f && reduction > 0f
            && Mathf.Abs(wearWith - wearWithout * (1f - reduction)) < 0.05f,
          $"Tempered Gear: armour wear {wearWithout:0.##} without the option, {wearWith:0.##} with it below the threshold (reduction {reduction:P0})");
        // A threshold of 1 puts the player above it, so the gear option must leave wear unchanged.
        Rows(new Mod(Stat.SteadfastThresholdFlat, 1f) { Form = Form.Flat }, gear);
        yield return W(0.4f);
        var wearAbove = Wear();
        Ok(Mathf.Abs(wearAbove - wearWithout) < 0.05f,
          $"Tempered Gear: an item above the threshold wears as usual: {wearAbove:0.##} (without {wearWithout:0.##})");
        Rows(cap);
        yield return W(0.6f);
        p.SetHealth(p.GetMaxHealth());
        yield return W(0.2f);
        var withoutArm = Loss(false, false, 40f);
        yield return W(0.4f);
        // The limit is the midpoint between the armoured loss and the raw 40. For example, an
        // armoured loss of 20 gives a limit of 30, and the threshold is set 30 below maximum
        // health.
        var limit = (withoutArm + 40f) * 0.5f;
        Rows(cap, new Mod(Stat.SteadfastThresholdFlat, p.GetMaxHealth() - limit) { Form = Form.Flat });
        yield return W(0.6f);
        p.SetHealth(p.GetMaxHealth());
        yield return W(0.2f);
        // This is the health left above the threshold. The check needs it to lie strictly between
        // the armoured loss and 40, so that the raw hit crosses the threshold but the armoured
        // loss alone does not.
        var hp = p.GetHealth() - Endurance.Threshold(Progress.Current.Stats);
        var share = Endurance.Reduction(Progress.Current.Stats);
        var capped = Loss(false, true, 40f);
        yield return W(0.4f);
        // The capped loss must fall at least 0.2 below the armoured loss for the order check to
        // pass.
        Ok(withoutArm > 0 && withoutArm < hp && hp < 40f && share > 0
            && capped < withoutArm - 0.2f,
          $"order: endurance before armour ({p.GetBodyArmor():0}): a pierce hit of 40 lost {withoutArm:0.##} without endurance, {capped:0.##} with the threshold {hp:0.#} under full health"
          + $" (reduction {share:P0})");
        p.UnequipItem(chest, true);
        p.GetInventory().RemoveItem(chest);
      }
      finally
      {
        Plugin.ShieldEnabled.Value = shieldBefore;
        // An empty Rows call ends the test with no stat rows set.
        Rows();
        p.SetHealth(p.GetMaxHealth());
      }
      Line("  endurance1026: " + (bad == 0 ? "OK" : bad + " problem(s)"));
      Line("  errors: " + ErrStop());
    }
    #region update1205-next

    private static System.Collections.IEnumerator EnemyHp1205Step(Player p)
    {
      ErrStart();
      var bad = 0;
      void Ok(bool cond, string what)
      {
        if (!cond) { bad++; errSeen.Add(DateTime.Now.ToString("HH:mm:ss") + "  SELFTEST-FAIL " + what); }
      }
      // Same is an exact string comparison that shares Ok's failure counter.
      void Same(string got, string want, string what) => Ok(got == want, what);
      // Waits one second, then checks that the enemy is alive, has the expected boss flag, and has
      // a star count equal to its level minus one.
      IEnumerator Seen(Character c, string what, bool isBoss, int stars)
      {
        yield return W(1f);
        Ok(c != null && !c.IsDead(), what + " is alive");
        Ok(c != null && c.IsBoss() == isBoss && c.GetLevel() - 1 == stars,
          what + " has " + stars + " star(s)");
      }
      Same(ShortEnglish(999d), "999", "999");
      Same(ShortEnglish(1000d), "1k", "1000");
      // Short forms truncate instead of rounding: 1561 gives 1.5k, and 1999 gives 1.9k, not 2k.
      Same(ShortEnglish(1561d), "1.5k", "1561");
      Same(ShortEnglish(12345d), "12.3k", "12345");
      Same(ShortEnglish(1234567d), "1.2M", "1234567");
      Same(ShortEnglish(1999d), "1.9k", "1999 cut down");
      // Values below one still show as 1. Values that round up to 1000 switch to the k form.
      Same(ShortEnglish(0.3), "1", "a sliver of health");
      Same(ShortEnglish(999.6), "1k", "999.6 rounds up to 1000");
      Same(ShortEnglish(2e9), "2B", "2e9");
      // The Russian forms use a decimal comma and Cyrillic suffixes.
      Same(ShortRussian(1561d), "1,5к", "ru 1561");
      Same(ShortRussian(12345d), "12,3к", "ru 12345");
      Same(ShortRussian(1234567d), "1,2М", "ru 1234567");
      Same(ShortRussian(1000d), "1к", "ru 1000");
      var now = PassiveTree.UI.ShortNumber.Of(1561d);
      // Of follows the game's language, so either language's form of 1561 is accepted.
      Ok(now == "1.5k" || now == "1,5к", "the game's language through the keys: «" + now + "»");
      // Whole groups digits in threes using the separator it is given.
      Same(PassiveTree.UI.ShortNumber.Whole(1561d, ","), "1,561", "whole 1561 (en)");
      Same(PassiveTree.UI.ShortNumber.Whole(1561d, "\u00A0"), "1\u00A0561", "whole 1561 (ru)");
      Same(PassiveTree.UI.ShortNumber.Whole(1234567d, "."), "1.234.567", "whole 1234567 (es)");
      Same(PassiveTree.UI.ShortNumber.Whole(999d, ","), "999", "whole 999");
      // The switch is turned off to check that Of falls back to the whole grouped number. It is
      // turned back on straight away.
      var shortBefore = Plugin.ShortNumbers.Value;
      Plugin.ShortNumbers.Value = false;
      var offCase = PassiveTree.UI.ShortNumber.Of(1561d);
      Ok(offCase == "1,561" || offCase == "1\u00A0561", "switch off, the game's language: «" + offCase + "»");
      Plugin.ShortNumbers.Value = true;
      var onCase = PassiveTree.UI.ShortNumber.Of(1561d);
      Ok(onCase == "1.5k" || onCase == "1,5к", "switch on again: «" + onCase + "»");
      // Every setting this test changes is saved first and written back at the end.
      var healthAuto = Plugin.EnemyHealthNumbers.Value;
      var armourShow = Plugin.EnemyArmourNumbers.Value;
      var differenceOn = EnemyDifficulty.SystemEnabled.Value;
      var isolationOn = RarityRoll.Enabled.Value;
      var rarityMode = RarityHud.Mode.Value;
      var markNames = BossStars.ModsOff.Value;
      Plugin.EnemyHealthNumbers.Value = true;
      Plugin.EnemyArmourNumbers.Value = true;
      EnemyDifficulty.SystemEnabled.Value = true;
      RarityRoll.Enabled.Value = true;
      RarityHud.Mode.Value = RarityHud.Show.Icons;
      BossStars.ModsOff.Value = "";
      Clear(p);
      // God mode keeps the player from dying while enemies stand nearby.
      p.SetGodMode(true);
      // The troll is spawned 11 units ahead of the player, facing back toward the player.
      var troll = RcSpawn("Troll", p.transform.position + p.transform.forward * 11f, -p.transform.forward);
      if (troll != null)
      {
        // Level 4 should show as 3 stars, which the Seen call below checks.
        troll.SetLevel(4);
        yield return W(0.6f);
        // Rarity mods are set after the spawn wait and before the one-second check.
        RarityMods.Set(troll, RarityMods.Mod.Burning | RarityMods.Mod.Shocking);
        yield return Seen(troll, "troll", false, 3);
        ZNetScene.instance.Destroy(troll.gameObject);
        yield return W(0.4f);
      }
      else
      {
        Ok(false, "a troll spawned");
      }
      var boss = RcSpawn("Eikthyr", p.transform.position + p.transform.forward * 8f, -p.transform.forward);
      if (boss != null)
      {
        // Level 2 on a boss should show as 1 star with the boss flag set.
        boss.SetLevel(2);
        yield return W(0.6f);
        RarityMods.Set(boss, RarityMods.Mod.Burning | RarityMods.Mod.Shocking);
        yield return Seen(boss, "boss", true, 1);
        ZNetScene.instance.Destroy(boss.gameObject);
      }
      else
      {
        Ok(false, "Eikthyr spawned");
      }
      Plugin.EnemyHealthNumbers.Value = healthAuto;
      Plugin.EnemyArmourNumbers.Value = armourShow;
      Plugin.ShortNumbers.Value = shortBefore;
      EnemyDifficulty.SystemEnabled.Value = differenceOn;
      RarityRoll.Enabled.Value = isolationOn;
      RarityHud.Mode.Value = rarityMode;
      BossStars.ModsOff.Value = markNames;
      p.SetGodMode(false);
      Line("  enemyhp1205: " + (bad == 0 ? "OK" : bad + " problem(s)"));
      Line("  errors: " + ErrStop());
    }
    #endregion
  }
}
