/*
 * Runs a scripted check of how the character sheet shows the sign of stat changes. It opens the
 * equipment window and the stats view, then repeatedly loads a set of mods with Rows, waits,
 * forces a refresh and compares row text, hovers and the game's own staff eitr cost against
 * expected values. The state of each check is carried in one SignState passed by ref. The finally
 * block empties the rows so later tests start without these mods, and the problem count and error
 * capture are reported at the end.
 */
using System.Collections;
using PassiveTree.Gear;
using UnityEngine;

namespace PassiveTree {

  public static partial class SelfTest {

    /// <summary>
    /// Shared state for the checks, passed by ref so each Check and CheckRow call can record
    /// against it.
    /// </summary>
    private struct SignState {
      /// <summary>
      /// Read at the end as the number of problems found; zero prints OK.
      /// </summary>
      public int bad;
      /// <summary>
      /// Expected wording for a lowered value, taken from the format key with an English fallback.
      /// </summary>
      public string reduced;
      public string increased;
      public PassiveTree.UI.CharacterSheet view;
    }

    /// <summary>
    /// Opens the character sheet and checks that lowered and raised stats,
    /// mixed sources and conditional sources are shown with the right signs.
    /// </summary>
    private static IEnumerator SheetSigns(Player p) {
      // Paired with ErrStop at the end, whose result is printed as the error line.
      ErrStart();
      var s = new SignState();
      s.bad = 0;
      // The module must be on before the sheet exists, and the wait gives it a second to come up.
      if (!Module.Enabled.Value) {
        Module.Enabled.Value = true;
        yield return W(1f);
      }
      Clear(p);
      InventoryGui.instance.Show(null, 1);
      yield return W(1.5f);

      Sheet sheet = Module.CurrentSheet;
      Check(sheet != null && sheet.Alive, "equipment window open", ref s);
      if (sheet == null) {
        yield break;
      }
      // The layer button and the third character tab must be opened before StatsSheet is read.
      sheet.LayerButton(true).onClick.Invoke();
      sheet.CharTabButtonOf(2).onClick.Invoke();
      yield return W(0.8f);

      s.view = sheet.StatsSheet;
      // These fragments are the expected words in CheckRow; null is passed instead where the sign
      // is meant to be inside the number itself.
      s.reduced = Fmt("stat.fmt.reduced", "{0} reduced {1}");
      s.increased = Fmt("stat.fmt.increased", "{0} increased {1}");
      // Any yield or failure inside still reaches the finally that clears all rows.
      try {
        Rows(new[] {
          new Mod(Stat.EitrCostPct, -0.26f, false),
          For(Stat.EitrCostPct, -0.1f, new[] { Subject.Staves })
        });
        yield return W(0.5f);
        s.view.SelectTab("Damage");
        s.view.ForceRefresh(p);
        yield return W(0.3f);

        CheckRow("reported row: general eitr cost lowered", "auto:EitrCostPct", s.reduced, "26%", ref s);
        // The staff row adds the general 26% to its own 10%, so 36% is expected.
        CheckRow("reported row: staff eitr cost lowered, general included", "auto:EitrCostPct:Staves", s.reduced, "36%", ref s);
        // The stored value must stay -0.26; only the display turns it into the word reduced.
        StatSet stats = Progress.Current.Stats;
        Check(Mathf.Abs(stats.Get(Stat.EitrCostPct) + 0.26f) < 0.001f,
          $"the stored number is negative: {stats.Get(Stat.EitrCostPct):0.###}", ref s);

        ItemDrop.ItemData staff = Kit(GiveRaw(p, "StaffFireball"));
        if (staff == null) {
          Check(false, "no staff to read the real cost from", ref s);
        } else {
          float lowered = staff.m_shared.m_attack.GetAttackEitr(p, staff);
          // Rows are emptied so the same staff can be measured without the mods.
          Rows(System.Array.Empty<Mod>());
          yield return W(0.5f);
          float plain = staff.m_shared.m_attack.GetAttackEitr(p, staff);
          // The game should scale the cost additively: 1 − 0.26 − 0.10 = 0.64, so a plain cost of
          // 10 should read 6.4.
          Check(plain > 0f && Mathf.Abs(lowered / plain - 0.64f) < 0.01f,
            $"the game applies it as a reduction: staff eitr {plain:0.##} -> {lowered:0.##} (×{lowered / Mathf.Max(0.001f, plain):0.##})", ref s);
          p.GetInventory().RemoveItem(staff);
        }

        Rows(new[] {
          new Mod(Stat.EitrCostPct, -0.26f, false),
          For(Stat.EitrCostPct, -0.1f, new[] { Subject.Staves }),
          new Mod(Stat.CastSpeedPct, 0.1f, false)
        });
        yield return W(0.5f);
        s.view.SelectTab("Damage");
        s.view.ForceRefresh(p);
        yield return W(0.3f);

        Check(s.view.RowShownInView("auto:EitrCostPct"), "the Magic rows are on the open tab", ref s);
        yield return Shot("sheetsigns-magic", 0.4f);

        // Net is −0.46 from Rows plus +0.20 from the equipment-stamped add, giving reduced 26%.
        Rows(new[] { new Mod(Stat.EitrCostPct, -0.46f, false) });
        yield return W(0.5f);
        stats = Progress.Current.Stats;
        stats.Stamp = StatSource.Equipment;
        stats.AddAll(new[] { new Mod(Stat.EitrCostPct, 0.2f, false) });
        // Stamp is put back so adds outside this step are not tagged as equipment.
        stats.Stamp = StatSource.Other;
        s.view.ForceRefresh(p);
        yield return W(0.2f);

        CheckRow("mixed sources +20% -46%", "auto:EitrCostPct", s.reduced, "26%", ref s);
        // The null fallback keeps Contains from throwing; the minus expected is the sign "−", not
        // a hyphen.
        string tip = s.view.RowTip("auto:EitrCostPct") ?? "";
        Check(tip.Contains("+20%") && tip.Contains("−46%"),
          "the hover keeps each source's sign: " + tip.Replace("\n", " | "), ref s);

        Rows(new[] {
          For(Stat.CostPct, -0.1f, new[] { Subject.Run }),
          More(For(Stat.CostPct, -0.2f, new[] { Subject.Swim })),
          For(Stat.CostPct, 0.2f, new[] { Subject.Block }),
          new Mod(Stat.CooldownPct, -0.2f, false),
          new Mod(Stat.ShieldDelayPct, -0.1f, false),
          new Mod(Stat.FallDamagePct, -0.3f, false),
          new Mod(Stat.DamageTakenPct, -0.26f, false),
          new Mod(Stat.KnockbackTakenPct, 0.3f, false),
          new Mod(Stat.StaggerResistPct, 0.2f, false),
          For(Stat.ReservationEfficiencyPct, 0.12f, new[] { Subject.Minion }),
          For(Stat.AilmentDurationPct, -0.1f, new[] { Subject.Chill }),
          new Mod(Stat.DurabilityLossPct, -0.3f, false),
          new Mod(Stat.AttackSpeedPct, -0.2f, false),
          new Mod(Stat.AreaPct, 0.15f, false),
          Flat(new Mod(Stat.DamagePct, 12f, false)),
          new Mod(Stat.DamagePct, -0.1f, false),
          Flat(new Mod(Stat.DelayPct, -0.1f, false))
        });
        yield return W(0.5f);
        s.view.ForceRefresh(p);
        yield return W(0.2f);

        CheckRow("cost of running, lowered", "auto:CostPct:Run", s.reduced, "10%", ref s);
        CheckRow("cost of swimming, a multiplier below one", "auto:CostPct:Swim", s.reduced, "20%", ref s);
        CheckRow("cost of blocking, raised", "auto:CostPct:Block", s.increased, "20%", ref s);
        // A cooldown of −20% is expected under a separate recovery row key, shown as +20% with no
        // word.
        CheckRow("skill cooldown reads as recovery rate (t2316)", "auto:CooldownRecoveryPct:PassiveEffect", null, "+20%", ref s);
        CheckRow("recharge delay, the sign in the number", "auto:ShieldDelayPct", null, "−10%", ref s);
        CheckRow("fall damage, lowered", "auto:FallDamagePct", s.reduced, "30%", ref s);
        CheckRow("knockback resistance, plain", "auto:KnockbackTakenPct", null, "+30%", ref s);
        CheckRow("stagger resistance, plain", "auto:StaggerResistPct", null, "+20%", ref s);
        CheckRow("eitr reservation efficiency, plain", "auto:ReservationEfficiencyPct:Minion", null, "+12%", ref s);
        CheckRow("chill duration, lowered", "auto:AilmentDurationPct:Chill", s.reduced, "10%", ref s);
        CheckRow("durability loss, the sign in the number", "auto:DurabilityLossPct", null, "−30%", ref s);

        string speed = s.view.RowValue("auto:AttackSpeedPct") ?? "";
        string speedTip = s.view.ValueTip("auto:AttackSpeedPct") ?? "";
        // Attack speed is expected as a value with a slash, with the −20% kept only in the hover.
        Check(speed.Contains("/") && speedTip.Contains("−20%"),
          "attack speed, lowered: «" + s.view.RowLabel("auto:AttackSpeedPct") + "» = «" + speed + "», hover has −20%: " + speedTip.Replace("\n", " | "), ref s);
        CheckRow("area of effect, raised", "auto:AreaPct", s.increased, "15%", ref s);

        string damage = s.view.RowValue("auto:DamagePct") ?? "";
        string damageTip = s.view.ValueTip("auto:DamagePct") ?? "";
        // The shown damage must start with a digit, while the hover keeps both the flat 12 and the
        // −10%.
        Check(damage.Length > 0 && char.IsDigit(damage[0]) && damageTip.Contains("12") && damageTip.Contains("−10%"),
          "flat and percent of damage: the blow " + damage + ", the hover keeps 12 and −10%: " + damageTip.Replace("\n", " | "), ref s);

        string taken = s.view.RowValue("defence:taken");
        // Damage taken of −0.26 is shown as the share that gets through: 1 − 0.26 = 74%.
        Check(taken == "74%", "damage taken is the share that gets through: " + taken, ref s);
        tip = s.view.RowTip("auto:CostPct:Run") ?? "";
        Check(tip.Contains("−10%"), "a chip's hover has its source's sign: " + tip.Replace("\n", " | "), ref s);

        // The chest is worn so an equipment source exists while the run move speed row is checked.
        ItemDrop.ItemData chest = Give(p, "ArmorIronChest");
        if (chest != null) {
          p.EquipItem(chest, true);
        }
        Rows(new[] {
          Flat(new Mod(Stat.FallDamagePct, -0.1f, false)),
          For(Stat.MoveSpeedPct, 0.1f, new[] { Subject.Run })
        });
        yield return W(0.5f);
        s.view.ForceRefresh(p);
        yield return W(0.2f);

        CheckRow("fall damage written as points", "auto:FallDamagePct", s.reduced, "10%", ref s);
        tip = s.view.RowTip("auto:FallDamagePct") ?? "";
        Check(tip.Contains("−10%"), "points read as a percentage on the hover: " + tip.Replace("\n", " | "), ref s);
        tip = s.view.RowTip("auto:MoveSpeedPct:Run") ?? "";
        // The run speed row's hover must not contain the text returned for the equipment source
        // key.
        Check(!tip.Contains(L.Id("charsheet.source.equipment", "Equipment")),
          "a chip's line lists only its own rows: " + tip.Replace("\n", " | "), ref s);
        if (chest != null) {
          p.UnequipItem(chest, true);
          p.GetInventory().RemoveItem(chest);
        }

        // The two fall damage mods cancel; eitr cost is −0.26 always and +0.5 only while the crit
        // condition holds.
        Rows(new[] {
          new Mod(Stat.FallDamagePct, 0.2f, false),
          new Mod(Stat.FallDamagePct, -0.2f, false),
          new Mod(Stat.EitrCostPct, -0.26f, false),
          Mod.When(Stat.EitrCostPct, 0.5f, Condition.CritRecent, 0f)
        });
        yield return W(0.5f);
        s.view.SelectTab("Damage");
        s.view.ForceRefresh(p);
        yield return W(0.3f);

        CheckRow("conditional source waiting", "auto:EitrCostPct", s.reduced, "26%", ref s);
        string drawn = s.view.RowDrawn("auto:EitrCostPct") ?? "";
        Check(drawn.ToLowerInvariant().Contains(s.reduced), "drawn before the crit: " + drawn, ref s);
        // Marks a crit so the conditional mod turns on without reopening the sheet.
        Events.Mark(Trigger.Crit);
        yield return W(0.1f);
        s.view.ForceRefresh(p);
        yield return W(0.2f);

        // With the crit, −0.26 + 0.5 = +0.24, so the row flips from reduced 26% to increased 24%.
        CheckRow("conditional source active", "auto:EitrCostPct", s.increased, "24%", ref s);
        drawn = s.view.RowDrawn("auto:EitrCostPct") ?? "";
        Check(drawn.ToLowerInvariant().Contains(s.increased) && drawn.Contains("24%"),
          "drawn after the crit, without reopening: " + drawn, ref s);
      } finally {
        // Runs on normal end and on exceptions, leaving no test mods behind.
        Rows(System.Array.Empty<Mod>());
      }
      Line("  sheetsigns: " + (s.bad == 0 ? "OK" : s.bad.ToString() + " problem(s)"));
      Line("  errors: " + ErrStop());
    }
  }
}
