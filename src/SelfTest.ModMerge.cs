/*
 * Runs one coroutine step of the in-game self-check for enemy modifier fusions. It first checks
 * the recipe table on its own: the count, unique bits, part counts, texts and icons. It then feeds
 * fixed modifier sets to RarityFusion.Plan, and finally spawns a Greydwarf to watch its slots,
 * fusion and reward count as modifiers are given, filled and taken away. Every result goes through
 * Check into one Tally, and ErrStart is paired with ErrStop at the end so the error line covers
 * this step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
  public static partial class SelfTest
  {
    // Checks the modifier fusions in the live game: the recipes and their
    // texts, the icons, what Plan makes of a set, and a spawned Greydwarf
    // that is given Bloodpact, one more modifier, random fills and loses Bound.
    private static IEnumerator ModMergeStep(Player p)
    {
      ErrStart();
      // The tally is passed by ref to every Check, so failures from all sections add up in one bad
      // count.
      Tally tally = default(Tally);
      tally.bad = 0;
      Clear(p);
      // God mode keeps the player alive while a live creature stands nearby during the checks.
      p.SetGodMode(true);
      // Dropping the vertical part and normalizing keeps the spawn point six units ahead and level
      // with the player.
      Vector3 f = p.transform.forward; f.y = 0; f.Normalize();
      var all = Enumerable.ToList(RarityFusion.All());
      Check(all.Count == 38, "38 recipes: " + all.Count, ref tally);
      Check(
        Enumerable.Count(Enumerable.Distinct(Enumerable.Select(all, (Func<RarityFusion.Recipe, long>)(r => r.Bit)))) == all.Count,
        "every recipe has its own bit", ref tally);
      foreach (RarityFusion.Recipe r in all)
      {
        int parts = 0;
        // Counts set bits by clearing the lowest one each pass; for example 0b1010 becomes 0b1000,
        // then 0, giving two parts.
        for (long b = (long)r.Parts; b != 0; b &= b - 1) parts++;
        // A recipe must always have exactly one more part than its Saves value.
        if (parts != r.Saves + 1) Check(false, r.Name + ": parts " + parts + ", saves " + r.Saves, ref tally);
        // Bloodpact is the only recipe allowed to have a hint without the New line.
        if (string.IsNullOrEmpty(r.Shown)
            || (r.Id != RarityFusion.Fuse.Bloodpact && !r.Hint.Contains(L.Id("fuse.new", "New") + ":")))
          Check(false, r.Name + ": no name or no New line", ref tally);
        foreach (RarityMods.Mod m in RarityMods.Each(r.Parts))
          if (!r.Hint.Contains(RarityMods.NameOf(m) + ":"))
            Check(false, r.Name + ": the text does not list " + RarityMods.IdOf(m), ref tally);
      }
      Check(true, "every recipe's text lists each part and what is new", ref tally);
      // Recipe icons are looked up under the enemymod2 prefix with the recipe's Name as the key.
      foreach (RarityFusion.Recipe r in all)
        if (!IconRegistry.Has("enemymod2:" + r.Name))
          Check(false, r.Name + ": no icon of its own (enemymod2)", ref tally);
      foreach (string n in new[] { "tarred", "rimewalker", "shieldwall", "revenant", "huntsman",
                                   "warbanner", "gravitic", "voidcaller" })
        if (!IconRegistry.Has("enemymod2:" + n))
          Check(false, n + ": no icon in the New pack", ref tally);
      Check(true, "the 46 new icons are in the registry (38 recipes, 6 new modifiers, Gravitic, Voidcaller)", ref tally);

      long five = 8796095120401L;
      Check(RarityFusion.Plan((RarityMods.Mod)five, 0, 7) == 0, "five modifiers: nothing fuses", ref tally);
      // The sets five and six differ only in the 2L bit, so only that bit decides whether Plan
      // fuses here.
      long six = five | 2L;
      long made = RarityFusion.Plan((RarityMods.Mod)six, 0, 7);
      Check(made == RarityFusion.Of(RarityFusion.Fuse.Bloodpact).Bit,
        "six with Bound + Deathward: Bloodpact, word " + made, ref tally);
      // Passing the made word back in must keep it, even with a different third argument or the
      // smaller set.
      Check(RarityFusion.Plan((RarityMods.Mod)six, made, 99) == made,
        "a made fusion stays whatever the luck", ref tally);
      Check(RarityFusion.Plan((RarityMods.Mod)five, made, 7) == made,
        "and stays when the set is back to five", ref tally);
      // Clearing a bit from five while passing the made word must give 0, so a fusion does not
      // outlive a lost part.
      Check(RarityFusion.Plan((RarityMods.Mod)(five & ~2097152L), made, 7) == 0,
        "a lost part ends the fusion", ref tally);

      RarityMods.Mod seven = RarityMods.Mod.Swift | RarityMods.Mod.Furious | RarityMods.Mod.Armored
                             | RarityMods.Mod.Hardy | RarityMods.Mod.Keen | RarityMods.Mod.Piercing
                             | RarityMods.Mod.Blink;
      Check(!RarityFusion.Fits(seven, 0, 7) || RarityFusion.Plan(seven, 0, 7) != 0,
        "seven with no ready recipe do not fit", ref tally);

      Character mon = RcSpawn("Greydwarf", p.transform.position + f * 6f, f);
      if (mon == null)
      {
        Check(false, "no Greydwarf", ref tally);
      }
      else
      {
        var bai = mon.GetComponent<BaseAI>();
        // The AI is turned off so the creature stays in place while its modifiers are changed.
        if (bai != null) bai.enabled = false;
        mon.m_nview.GetZDO().Set("pt.crar.manual", true);
        RarityMods.Set(mon, RarityMods.Mod.None);
        // Yields one frame between clearing the modifiers and giving the fusion.
        yield return null;

        Check(RarityFusion.Give(mon, RarityFusion.Fuse.Bloodpact), "Bloodpact given", ref tally);
        RarityMods.Mod on0 = RarityMods.On(mon);
        Check((on0 & (RarityMods.Mod.Bound | RarityMods.Mod.Deathward)) ==
              (RarityMods.Mod.Bound | RarityMods.Mod.Deathward),
          "its parts keep their bits: " + RarityMods.Names(on0), ref tally);
        Check(RarityFusion.Has(mon, RarityFusion.Fuse.Bloodpact), "Has(Bloodpact)", ref tally);
        List<RarityFusion.Slot> row = RarityFusion.Slots(mon);
        Check(row.Count == 1 && row[0].Fused && row[0].Id == "bloodpact",
          "one slot in the row: " + RarityFusion.Names(mon), ref tally);
        // The fusion fills one slot, but its two parts still count as two modifiers for the
        // reward.
        Check(RarityRoll.ModCount(mon) == 2, "the reward still counts two modifiers: " + RarityRoll.ModCount(mon), ref tally);

        RarityMods.Set(mon, on0 | RarityMods.Mod.Swift);
        Check(RarityFusion.Slots(mon).Count == 2 && RarityFusion.Has(mon, RarityFusion.Fuse.Bloodpact),
          "one more modifier: two slots, the fusion holds - " + RarityFusion.Names(mon), ref tally);

        int most = 0, mods = 0;
        // Forty random fills of nine keep only the highest slot and modifier counts, because a
        // single roll could stay under the cap by chance.
        for (int i = 0; i < 40; i++)
        {
          RarityMods.Set(mon, RarityMods.Mod.None);
          RarityMods.Fill(mon, 9);
          most = Mathf.Max(most, RarityFusion.Slots(mon).Count);
          mods = Mathf.Max(mods, RarityRoll.ModCount(mon));
        }
        Check(most <= 5,
          "40 fills of 9: never more than " + 5 + " slots (most " + most + ", modifiers up to " + mods + ")",
          ref tally);

        // This starts from on0, so the Swift bit added above is dropped together with the cleared
        // bit.
        RarityMods.Set(mon, on0 & (RarityMods.Mod)~2097152L);
        Check(!RarityFusion.Has(mon, RarityFusion.Fuse.Bloodpact) && RarityFusion.Slots(mon).Count == 1,
          "Bound taken off: the fusion is gone, Deathward is a slot again", ref tally);
        Gone4(mon);
      }
      Clear(p);
      // The line prints OK only when no Check in this step failed.
      Line("  modmerge: " + (tally.bad == 0 ? "OK" : (tally.bad + " problem(s)")));
      Line("  errors: " + ErrStop());
    }
  }
}
