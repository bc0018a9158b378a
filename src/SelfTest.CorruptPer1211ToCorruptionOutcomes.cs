/*
 * Two in-game self-test coroutines for the loot corruption code, each yielded step by step with
 * waits and bracketed by ErrStart and ErrStop so errors are captured per step. CorruptPer1211Step
 * reads boss sigil lines for current and older tables and checks their numbers, scaling and card
 * text. It then swaps helmet and chest variants on the player and compares stat ratios against a
 * baseline. CorruptionOutcomesStep forces each corruption outcome on fresh items, tallies random
 * outcome shares, and screenshots tooltips under a temporary Harmony patch. It also destroys one
 * item and rolls drops from a corrupted kill.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree {
  public static partial class SelfTest {
    static System.Collections.IEnumerator CorruptPer1211Step(Player p) {
      // acBad is reset here so the summary line at the end counts only this step's failed checks.
      ErrStart(); acBad = 0;
      Clear(p);
      Rows();
      yield return W(0.2f);

      // Called before any BossSigils lookup so every LineFor below reads from the ensured catalog.
      PassiveTree.Loot.LootCatalog.Ensure();
      var H = PassiveTree.Loot.BossSigils.Slot.Helmet;
      var C = PassiveTree.Loot.BossSigils.Slot.Chest;
      // With no table argument the current table is read (table 3 per the message below); the
      // third argument picks an older table, and 0 is the bare root with no table suffix.
      var lH = PassiveTree.Loot.BossSigils.LineFor(
        "PT_SigilOathDevourer", H);
      var lC = PassiveTree.Loot.BossSigils.LineFor(
        "PT_SigilOathDevourer", C);
      var lHx = PassiveTree.Loot.BossSigils.LineFor(
        "PT_SigilOathDevourer", H, 2);
      var lCx = PassiveTree.Loot.BossSigils.LineFor(
        "PT_SigilOathDevourer", C, 1);
      var lHr = PassiveTree.Loot.BossSigils.LineFor(
        "PT_SigilOathDevourer", H, 0);
      // Current table: both slots give 3% on their bonus, while the drawbacks differ by slot, 10
      // on the helmet and 8 on the chest.
      Ac(lH.Power[0] == 3f && lC.Power[0] == 3f
        && lH.Power[1] == 10f && lC.Power[1] == 8f,
        $"table {3}: helmet {lH.Power[0]}% more spirit / " +
        $"{lH.Power[1]}% less shield, chest {lC.Power[0]}% more " +
        $"health / -{lC.Power[1]}% resistances");
      // Tables 2 and 1 must be flagged Legacy and keep the old 10% bonus; the bare root is only
      // checked for the value 10, not the flag.
      Ac(lHx.Legacy && lHx.Power[0] == 10f
        && lCx.Legacy && lCx.Power[0] == 10f && lCx.Power[1] == 8f
        && lHr.Power[0] == 10f,
        $"set before: table 2 helmet {lHx.Power[0]}%, table 1 chest " +
        $"{lCx.Power[0]}% / -{lCx.Power[1]}%, bare root helmet " +
        $"{lHr.Power[0]}% (10 kept)");
      // Each sigil has its own boundary: for fire, table 2 is already current (22, not Legacy) and
      // only table 1 is legacy (6).
      var fe = PassiveTree.Loot.BossSigils.LineFor(
        "PT_SigilOfFire", H, 2);
      var feOld = PassiveTree.Loot.BossSigils.LineFor(
        "PT_SigilOfFire", H, 1);
      Ac(fe.Power[0] == 22f && !fe.Legacy && feOld.Power[0] == 6f
        && feOld.Legacy,
        "an earlier retune keeps its boundary: fire resistance " +
        $"table 2 {fe.Power[0]}% (22), table 1 {feOld.Power[0]}% (6)");
      // With factor 1.5 only the bonus scales, 0.03 × 1.5 = 0.045, while the drawbacks stay at
      // -0.10 and -0.08, i.e. percent divided by 100 with a negative sign.
      var mH = PassiveTree.Loot.BossSigils.ModsOf(lH, 1.5f);
      var mC = PassiveTree.Loot.BossSigils.ModsOf(lC, 1.5f);
      Ac(Mathf.Abs(mH[0].Value - 0.045f) < 0.0001f
        && Mathf.Abs(mC[0].Value - 0.045f) < 0.0001f
        && Mathf.Abs(mH[1].Value + 0.10f) < 0.0001f
        && Mathf.Abs(mC[1].Value + 0.08f) < 0.0001f,
        $"x1.5 (divine): helmet {mH[0].Value * 100f:0.##}% / " +
        $"{mH[1].Value * 100f:0.##}%, chest {mC[0].Value * 100f:0.##}% / " +
        $"{mC[1].Value * 100f:0.##}% (4.5, 4.5; drawbacks steady -10, -8)");
      var desc = PassiveTree.Loot.BossSigils.Describe(
        "PT_SigilOathDevourer_Undying", false, false).Select(
        g => g.Value).ToList();
      // The card must state the bonus per corrupted item; the message lists only lines mentioning
      // "corrupted", flattened with Plain and newlines shown as " / ".
      Ac(desc.Any(t => t.Contains(
          "3% more spirit damage for each corrupted item"))
        && desc.Any(t => t.Contains(
          "3% more maximum health for each corrupted item")),
        "the sigil's card: " + string.Join(" | ", desc.Where(
          t => t.Contains("corrupted")).Select(
          t => Plain(t).Replace("\n", " / "))));

      var legs = abmo("ArmorBronzeLegs");
      var cape = abmo("CapeDeerHide");
      var hO = abmo("HelmetBronze");
      var cO = abmo("ArmorBronzeChest");
      var hN = abmo("HelmetBronze", "new");
      var cN = abmo("ArmorBronzeChest", "new");
      // Socket strings read sigil#variant#table; these two pin table 2, while "new" is checked
      // below to resolve to table 3.
      var hX = abmo("HelmetBronze",
        "PT_SigilOathDevourer#Undying#2");
      var cX = abmo("ArmorBronzeChest",
        "PT_SigilOathDevourer#Undying#2");
      Ac(PassiveTree.Loot.ItemSockets.Contents(hN)[0]
        == "PT_SigilOathDevourer#Undying#3",
        "a new setting carries table 3: "
        + PassiveTree.Loot.ItemSockets.Contents(hN)[0]);
      // Baseline first: the unsocketed helmet and chest give s0 and q0, and later values are
      // divided by them so only the sigil effect remains in the ratio.
      yield return abmp(hO, cO);
      var n0 = AffixSources.CorruptedWorn(p);
      var s0 = iof();
      var q0 = iog();
      yield return abmp(hN, cN);
      var n4 = AffixSources.CorruptedWorn(p);
      var s4 = iof() / s0;
      var q4 = iog() / q0;
      // For n4 = 4, want is 1.12 while 1.03^4 ≈ 1.1255; the 0.0005 tolerance is tight enough to
      // tell additive from compounding.
      var want = 1f + 0.03f * n4;
      // n corrupted items add up to 1 + 0.03 n, not 1.03^n.
      var powd = Mathf.Pow(1.03f, n4);
      // n0 must equal n4, so swapping in the socketed pieces does not change the corrupted count
      // and the ratio measures only the per-item bonus.
      Ac(n0 == 4 && n4 == 4
        && Mathf.Abs(s4 - want) < 0.0005f && Mathf.Abs(q4 - want) < 0.0005f,
        $"{n4} corrupted items worn (Undying, new setting): spirit damage " +
        $"x{s4:0.####}, maximum health x{q4:0.####} (want x{want:0.####} = " +
        $"1 + 0.03 x {n4}; not 1.03^{n4} = {powd:0.####})");
      yield return abmp(hX, cX);
      var s4n = iof() / s0;
      var q4n = iog() / q0;
      // Table 2 keeps 10% per item: with four corrupted items this is x1.40.
      var want10 = 1f + 0.10f * n4;
      Ac(Mathf.Abs(s4n - want10) < 0.0005f
        && Mathf.Abs(q4n - want10) < 0.0005f,
        $"sigils set before (table 2) keep 10%: spirit x{s4n:0.####}, " +
        $"health x{q4n:0.####} (x{want10:0.##})");
      // Everything equipped by this step is taken off before Clear so the next step starts from
      // bare gear.
      foreach (var it in new[] { legs, cape, hX, cX })
        p.UnequipItem(it, true);
      Clear(p);
      Rows();
      yield return W(0.1f);
      Line("  corruptper1211: " + (acBad == 0 ? "OK" : acBad
        + " FAIL(s)") + "; errors: " + ErrStop());
    }

    static System.Collections.IEnumerator CorruptionOutcomesStep(
        Player p) {
      ErrStart(); var bad = 0;
      // A fixed seed makes the belt corruption and the 2000-run shares repeat between runs; both
      // draw from this one generator, so reordering them changes the shares.
      var rng = new System.Random(1351);
      Clear(p);
      yield return W(ArenaBumpsMax);

      // (1) each non-destroy outcome on a common weapon. Destroy is
      // covered where it is reached below.
      var i1 = inp("SwordIron");
      var nm0 = inq(i1);
      inr(i1, ItemCorruption.Outcome.Nothing);
      // Nothing still marks the item corrupted but must leave its affix text identical.
      bad += Ok(ItemCorruption.Is(i1) && inq(i1) == nm0,
        $"nothing: corrupted {ItemCorruption.Is(i1)}, affixes " +
        $"unchanged {inq(i1) == nm0}");
      var i2 = inp("SwordIron");
      var nm1 = inq(i2);
      inr(i2, ItemCorruption.Outcome.Reshape);
      bad += Ok(ItemCorruption.Is(i2) && inq(i2) != nm1,
        "properties change: " + nm1 + "  ->  " + inq(i2));
      var i3 = inp("SwordIron");
      var nm2 = inq(i3);
      // Tiers is only checked for the corrupted mark; the change itself is reported through
      // LastDetail for reading.
      inr(i3, ItemCorruption.Outcome.Tiers);
      bad += Ok(ItemCorruption.Is(i3),
        "tiers " + ItemCorruption.LastDetail + ": " + nm2 +
        "  ->  " + inq(i3));

      // Collects the items with corrupted implicits; their tooltips are screenshotted in this
      // order further down.
      var implicits = new List<ItemDrop.ItemData>();

      {
        var i4 = inp("SwordIron");
        var q0 = PassiveTree.Loot.ItemQuality.Bonus(i4);
        var d0 = i4.GetDamage().GetTotalDamage();
        inr(i4, ItemCorruption.Outcome.Implicit,
          ItemCorruption.Imp.Quality);
        // Quality must rise by exactly one and raise total damage above the value read before
        // corruption.
        bad += Ok(PassiveTree.Loot.ItemQuality.Bonus(i4) == q0 + 1
          && i4.GetDamage().GetTotalDamage() > d0,
          $"implicit quality: bonus {q0} -> " +
          $"{PassiveTree.Loot.ItemQuality.Bonus(i4)}, damage " +
          $"{d0:0.#} -> {i4.GetDamage().GetTotalDamage():0.#}");
        implicits.Add(i4);
      }
      {
        var i5 = inp("SwordIron");
        var s0 = PassiveTree.Loot.ItemSockets.Count(i5);
        inr(i5, ItemCorruption.Outcome.Implicit,
          ItemCorruption.Imp.Socket);
        // One socket is added and the cap becomes 4.
        bad += Ok(PassiveTree.Loot.ItemSockets.Count(i5) == s0 + 1
          && PassiveTree.Loot.ItemSockets.MaxOf(i5) == 4,
          $"implicit socket: sockets {s0} -> " +
          $"{PassiveTree.Loot.ItemSockets.Count(i5)}, max " +
          $"{PassiveTree.Loot.ItemSockets.MaxOf(i5)}");
        implicits.Add(i5);

        // Past the cap nothing goes in.
        while (PassiveTree.Loot.ItemSockets.Add(i5, 'r')) ;
        bad += Ok(PassiveTree.Loot.ItemSockets.Count(i5) == 4,
          $"implicit socket: room for " +
          $"{PassiveTree.Loot.ItemSockets.Count(i5)} sockets " +
          "(expected 4)");
      }
      {
        var i6 = inp("SwordIron");
        var nm3 = inq(i6);
        inr(i6, ItemCorruption.Outcome.Implicit,
          ItemCorruption.Imp.Affixes);
        bad += Ok(inq(i6) != nm3, "implicit affixes +25%: " + nm3 +
          "  ->  " + inq(i6));
        implicits.Add(i6);
      }
      {
        var i7 = inp("SwordIron");
        inr(i7, ItemCorruption.Outcome.Implicit,
          ItemCorruption.Imp.Sigils);
        // The sigil implicit sets a 1.25 multiplier, checked to 0.001.
        bad += Ok(Mathf.Abs(ItemCorruption.SigilMult(i7) - 1.25f) < 0.001f,
          $"implicit sigils: multiplier {ItemCorruption.SigilMult(i7):0.##}");
        implicits.Add(i7);
      }
      {
        // A corrupted implicit replaces the belt's own implicits whole.
        var b = Give(p, Belts.All.First().Id);
        Implicits.Of(b);
        var before = Implicits.Rows(b).Count;
        // The static Forced and ForcedImp fields steer this Corrupt call to the quality implicit,
        // drawing from the shared rng.
        ItemCorruption.Forced = ItemCorruption.Outcome.Implicit;
        ItemCorruption.ForcedImp = ItemCorruption.Imp.Quality;
        ItemCorruption.Corrupt(b, rng, true, false);
        var replaced = ItemCorruption.Overwrites(b);
        // Passes only if Overwrites reports a replacement and both the base's shown rows and
        // stored mods are empty afterwards.
        bad += Ok(replaced && Implicits.Rows(b).Count == 0
          && Implicits.StoredMods(b).Count == 0,
          $"belt: a corrupted implicit replaces the base's own whole " +
          $"(owner 08.12): base implicits {before} -> " +
          $"{Implicits.Rows(b).Count}, replaced {replaced}, corrupted " +
          $"line «{ItemCorruption.ImplicitLine(b)}»");
        implicits.Add(b);
      }

      // Outcome shares over 2000 corruptions.
      var counts = new Dictionary<ItemCorruption.Outcome, int>();
      var ik = inp("SwordIron");
      // Each clone gets its own copy of the template's custom data, so every run corrupts from the
      // same untouched start.
      for (var k = 0; k < 2000; k++) {
        var c = ik.Clone();
        c.m_customData = new Dictionary<string, string>(
          ik.m_customData);
        var o = ItemCorruption.Corrupt(c, rng, true);
        counts[o] = counts.TryGetValue(o, out var t) ? t + 1 : 1;
      }
      // Count / 20 gives a percent of 2000; for example 500 hits print as 25%.
      Line("  outcome shares over 2000: " + string.Join(", ",
        counts.OrderByDescending(kv => kv.Value).Select(
          kv => kv.Key + " " + (kv.Value / 20f).ToString("0.#")
            + "%").ToArray()));
      // The template is removed, then the inventory is opened so the screenshots below have a grid
      // to show.
      p.GetInventory().RemoveItem(ik);
      InventoryGui.instance?.Show(null);
      yield return W(1f);

      // (2)-(3) show a few corrupted items' tooltips, destroy one
      // through the burst.
      var gb = InventoryGui.instance != null
        ? InventoryGui.instance.m_playerGrid : null;
      // The prefix SgFreezeTip is applied while sgFreeze is true; if patching throws, the message
      // is logged and the screenshots still run.
      Harmony sgHarm = new Harmony("pov.selftest.corrupt");
      try {
        sgHarm.Patch(AccessTools.Method(typeof(UITooltip),
          "LateUpdate"), prefix:
          new HarmonyMethod(typeof(SelfTest), nameof(SgFreezeTip)));
        sgFreeze = true;
      } catch (Exception e) { Line("  ! patch: " + e.Message); }
      // The finally clears the flag, hides the tooltip and unpatches, so later steps get normal
      // tooltips even if this block exits early.
      try {
        yield return Shot("corrupt-bag", 0.4f);
        var n = 0;
        foreach (var it in implicits) {
          yield return SgShow(gb, it);
          // Shots are numbered in list order: quality, socket, affixes, sigils, belt.
          yield return Shot("corrupt-tip-" + (n++), 0.4f);
        }
      } finally {
        sgFreeze = false;
        UITooltip.HideTooltip();
        sgHarm.UnpatchSelf();
      }

      var sg = inp("SwordBronze");
      yield return W(0.5f);
      inr(sg, ItemCorruption.Outcome.Destroy);
      // The burst counter is read before Shatter so a rise proves this call played one.
      var bu = PassiveTree.UI.CorruptionFx.Bursts;
      PassiveTree.UI.CorruptionFx.Shatter(gb, sg);
      // Read straight after Shatter, so removal from the inventory is expected to happen at once;
      // the destroyed sword must also not carry the corrupted mark.
      var gone = !p.GetInventory().ContainsItem(sg);
      yield return Shot("corrupt-crack", ArenaBumpsMax);
      yield return Shot("corrupt-burst", 0.45f);
      yield return W(0.6f);
      bad += Ok(gone && PassiveTree.UI.CorruptionFx.Bursts > bu
        && !ItemCorruption.Is(sg),
        $"destroy: removed {gone}, burst played " +
        $"{PassiveTree.UI.CorruptionFx.Bursts > bu}");

      // (4) a corrupted mist kill at x40 quantity: every gear drop
      // comes out corrupted.
      InventoryGui.instance?.Hide();
      yield return W(ArenaBumpsMax);
      // Quantity 40 makes a large drop set so there is gear to test; Corrupted marks the kill
      // whose gear drops must all be corrupted.
      var ctx = new PassiveTree.Loot.LootDrops.Context {
        Source = "creature", EventId = "selftest-mist",
        Pos = p.transform.position, Level = 150, Gate = p,
        Corrupted = true, Quantity = 40f, Rarity = 2f,
        Biome = "Meadows" };
      // Separate seeds for rolling and materializing keep both stages repeatable on their own.
      var rolls = PassiveTree.Loot.LootDrops.Roll(ctx, new System.Random(7));
      var spawned = PassiveTree.Loot.LootDrops.Materialize(
        ctx, rolls, new System.Random(8));
      var gear = spawned.Count(i =>
        PassiveTree.Loot.GearEnvelope.Of(i) != null);
      var cgear = spawned.Count(i =>
        PassiveTree.Loot.GearEnvelope.Of(i) != null
        && ItemCorruption.Is(i));
      // Passes only with at least one gear drop and every gear drop corrupted; items without a
      // GearEnvelope are not counted.
      bad += Ok(gear > 0 && cgear == gear,
        $"mist kill x40 quantity: {spawned.Count} rewards, gear " +
        $"{gear}, corrupted gear {cgear} (expected all gear " +
        "corrupted)");

      // The player is cleared before the summary, leaving a clean state for the next step.
      Clear(p);
      Line("  corrupt: " + (bad == 0 ? "OK" : bad + " problem(s)"));
      Line("  errors: " + ErrStop());
    }
  }
}
