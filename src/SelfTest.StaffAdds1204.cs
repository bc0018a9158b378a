/*
 * Runs one coroutine check over the staff and cutter weapon lists. For each weapon it gives the
 * item to the player and tests whether the added-slash and added-pierce entries fit its tags. It
 * then rolls 300 rare drops and counts the added-damage affixes, and tries slash and pierce
 * essences, the anvil pool and the enchant rows. Staves must refuse all of these, while other
 * weapons must accept the entry matching their damage tag. For staves, a magic roll with a
 * hand-added T4 slashing row is written back and read again.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree {
  public static partial class SelfTest {
    private static IEnumerator StaffAdds1204Step(Player p) {
      ErrStart();
      // acBad decides OK or FAIL in the closing summary, so it starts from zero for this step.
      acBad = 0;
      Clear(p);
      Rows();
      try {
        var slash = LootCatalog.Find("weapon.added-slash");
        var pierce = LootCatalog.Find("weapon.added-pierce");
        Ac(slash != null && pierce != null, "the catalogue has weapon.added-slash and weapon.added-pierce");
        if (slash == null || pierce == null) {
          Line("  staffadds1204: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
          yield break;
        }

        // A fixed seed makes the 300 drops and the essence attempts repeat the same draws on every
        // run.
        var rnd = new System.Random(1204);
        foreach (var name in AddsStaves.Concat(AddsCutters)) {
          var target = Give(p, name); yield return W(0.1f);
          if (target == null) { Ac(false, name + ": given"); continue; }
          var isStaff = WeaponAffixes.IsStaff(WeaponAffixes.For(target).Kind);
          var tags = ItemTags.Of(target);
          var addsFit = slash.Fits(tags, 150) || pierce.Fits(tags, 150);
          // Picks the entry matching the weapon's own damage tag, with slash taking precedence; a
          // non-staff with neither tag leaves slot null and so fails its check.
          var slot = tags.Has("damage.slash") ? slash : tags.Has("damage.pierce") ? pierce : null;
          var withSummon = tags.Has("summon");
          // Counts how many of the AddsKept entries still fit this item; the outcome text reports
          // it out of 6.
          var kept = AddsKept.Count(id => {
            var e = LootCatalog.Find(id); return e != null && e.Fits(tags, 150);
          });
          var drawn = new Dictionary<string, int>();
          int added = 0, augments = 0;
          for (var i = 0; i < 300; i++) {
            // Clearing "pt.gear" and invalidating before each roll starts every drop from a bare
            // item, so affixes from the previous roll are not counted again.
            target.m_customData.Remove("pt.gear"); ItemAffixes.Invalidate(target);
            if (LootRoller.Generate(target, 150, ItemRarity.Rare, 0f, rnd, "selftest", out _))
              foreach (var affix in GearEnvelope.Of(target)?.Affixes ?? new List<GearEnvelope.Affix>())
                if (affix.Def.StartsWith("weapon.added-", System.StringComparison.Ordinal))
                  drawn[affix.Def] = (drawn.TryGetValue(affix.Def, out var cs) ? cs : 0) + 1;
                else if (affix.Def.EndsWith(".augment", System.StringComparison.Ordinal))
                  augments++;
          }
          // drawn only holds keys starting with "weapon.added-", so added is simply the total
          // count; augments also gains the added entries whose ids end in ".augment".
          added = drawn.Where(kv => kv.Key.StartsWith("weapon.added-", System.StringComparison.Ordinal)).Sum(kv => kv.Value);
          augments += drawn.Where(kv => kv.Key.EndsWith(".augment", System.StringComparison.Ordinal)).Sum(kv => kv.Value);
          target.m_customData.Remove("pt.gear"); ItemAffixes.Invalidate(target);
          // Each essence attempt starts from a cleared item, so a slash row cannot affect the
          // pierce attempt.
          var slashed = LootRoller.AddEssence(target, "slash", 5, rnd, out var slashWhy);
          target.m_customData.Remove("pt.gear"); ItemAffixes.Invalidate(target);
          var pierced = LootRoller.AddEssence(target, "pierce", 5, rnd, out var pierceWhy);
          target.m_customData.Remove("pt.gear"); ItemAffixes.Invalidate(target);
          var pool = LootRoller.ForgePool(target).Any(d => d.Id.StartsWith("weapon.added-", System.StringComparison.Ordinal));
          var slotRow = RunicCraft.Enchants.RowOf(slash.Id);
          var pierceRow = RunicCraft.Enchants.RowOf(pierce.Id);
          var window = RunicCraft.Enchants.Fits(slotRow, target) || RunicCraft.Enchants.Fits(pierceRow, target);
          // Substring(13) strips the 13-character "weapon.added-" prefix, leaving the short affix
          // name and its count.
          var outcome = $"{name} [{(isStaff ? "staff" : "not a staff")}]: slash/pierce fit {addsFit}, the six others fit {kept}/6; 300 drops gave "
            + (drawn.Count == 0 ? "no added damage" : string.Join(AgComma, drawn.OrderBy(kv => kv.Key).Select(kv => kv.Key.Substring(13) + " " + kv.Value)))
            + $"; essence slash {slashed}" + (slashed ? "" : " (" + slashWhy + ")")
            + $", pierce {pierced}" + (pierced ? "" : " (" + pierceWhy + ")")
            + $"; anvil pool {pool}; enchant window {window} (rows {(slotRow != null ? "slash" : "-")}/{(pierceRow != null ? "pierce" : "-")})";
          // A staff passes only if nothing fits, drops, applies, is offered or enchants. If it has
          // the summon tag, none of the six others may fit; otherwise at least 5 must fit and an
          // augment must have dropped.
          if (isStaff)
            Ac(!addsFit && added == 0 && !slashed && !pierced && !pool && !window && (withSummon ? kept == 0 : kept >= 5 && augments > 0), outcome);
          else
            Ac(slot != null && slot.Fits(tags, 150) && drawn.ContainsKey(slot.Id) && (slot == slash ? slashed : pierced)
              && pool && ((slot == slash ? slotRow : pierceRow) == null || RunicCraft.Enchants.Fits(slot == slash ? slotRow : pierceRow, target)), outcome);
          target.m_customData.Remove("pt.gear"); ItemAffixes.Invalidate(target);
          // The magic roll gives a real envelope to append to; if generation fails, the manual-row
          // check is skipped.
          if (isStaff && LootRoller.Generate(target, 150, ItemRarity.Magic, 0f, rnd, "selftest", out _)) {
            var fx = GearEnvelope.Of(target);
            var damage = target.GetDamage().m_slash;
            // A staff with no damage at all is not required to gain slashing, only to keep a row
            // that is not stale.
            var stocked = target.GetDamage().GetTotalDamage() > 0f;
            var manual = LootRoller.Rematerialize(slash, slash.Tier("T4"), tags, rnd);
            fx.Affixes.Add(manual);
            fx.Write(target); ItemAffixes.Invalidate(target);
            var read = GearEnvelope.Of(target)?.Affixes.Find(row => row.Def == slash.Id);
            var after = target.GetDamage().m_slash;
            // The slashing value must rise by more than 0.5, e.g. 12 to 12.4 fails and 12 to 13
            // passes.
            Ac(read != null && !LootRoller.Stale(read) && (!stocked || after > damage + 0.5f),
              $"{name}: a slashing row rolled before stays - kept {read != null}, stale {read != null && LootRoller.Stale(read)}, slashing {damage:0.#} -> {after:0.#}");
            target.m_customData.Remove("pt.gear"); ItemAffixes.Invalidate(target);
          }
        }
      } finally {
        // Runs on normal exit, on the early yield break and when the coroutine is disposed, so the
        // player and rows are always reset.
        Clear(p);
        Rows();
      }
      Line("  staffadds1204: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }
  }
}
