/*
 * Builds the data for a loot inspection report: for each item class, which affix tiers a rune or
 * essence can put on each base and what values they would carry, plus readouts of sigil stages and
 * boss scroll tooltips. EtBossPools and EtElementPools each pick the fitting affix definitions for
 * every base and hand them to EtPools. EtPools groups one class's bases into columns and writes
 * one row per affix and tier, with one cell per column. Every result is built from nested lists
 * and string-keyed dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.RunicCraft;
using UnityEngine;
using static PassiveTree.L;

namespace PassiveTree {

public static partial class SelfTest {
    /// <summary>
    /// One pool per base that the rune's essence can roll on.
    /// </summary>
    private static List<object> EtBossPools(string rune, Loot.BossEssences.Stage st, List<EtBase> bases) {
      var cells = new List<(EtBase, List<Loot.LootCatalog.AffixDef>)>();
      foreach (var b in bases) {
        // Sets the base's item to magic before asking Why, so the essence check judges it at that
        // rarity.
        Rarity.Set(b.Item, ItemRarity.Magic);
        // A base counts only when Why returns null and also yields a non-empty list of
        // definitions.
        if (Loot.BossEssences.Why(rune, b.Item, out var defs) == null && defs != null && defs.Count > 0) cells.Add((b, defs));
      }
      var allowed = Loot.BossEssences.Tiers(st);
      // The tier filter ignores the definition and lets through any tier the stage allows.
      return EtPools(cells, allowed, (d, t) => Loot.BossEssences.TierOk(t, allowed));
    }

    /// <summary>
    /// Everything a base could get from <paramref name="family"/>, one row each,
    /// with the value it would carry written beside it.
    /// </summary>
    private static List<object> EtElementPools(string rune, string family, Loot.BossEssences.Stage st, List<EtBase> bases) {
      var tiers = Loot.BossEssences.Tiers(st);
      var cells = new List<(EtBase, List<Loot.LootCatalog.AffixDef>)>();
      foreach (var b in bases) {
        // Here the item is set to common for the rune's targeting check, unlike the magic rarity
        // the essence check uses.
        Rarity.Set(b.Item, ItemRarity.Common);
        if (!Loot.RuneActions.CanTarget(rune, b.Item)) continue;
        // A definition fits when it is in the family's element row for these tags, has at least
        // one tier at this stage, and a magic item has room for its place.
        var defs = Loot.LootCatalog.Affixes.Where(d => Loot.LootRoller.ElementRow(d, family, b.Tags)
          && Loot.LootRoller.ElementTiers(d, tiers).Count > 0
          && Loot.LootRoller.Capacity(ItemRarity.Magic, d.Place, b.Tags) > 0).ToList();
        if (defs.Count > 0) cells.Add((b, defs));
      }
      // Special tiers never show, and a tier must be in the stage's list.
      return EtPools(cells, tiers, (d, t) => !t.Special && Array.IndexOf(tiers, t.Id) >= 0);
    }

    /// <summary>
    /// <paramref name="tierOk"/> says whether a tier of a shape shows;
    /// <paramref name="tierOrder"/> is the order the tiers are listed in.
    /// </summary>
    private static List<object> EtPools(List<(EtBase, List<Loot.LootCatalog.AffixDef>)> fits,
        string[] tierOrder, Func<Loot.LootCatalog.AffixDef, Loot.LootCatalog.TierDef, bool> tierOk) {
      // First declared, first shown — the order everything reads in.
      var order = new Dictionary<string, int>();
      // If an id appears twice in the catalog, its later index wins.
      for (int i = 0; i < Loot.LootCatalog.Affixes.Count; i++) order[Loot.LootCatalog.Affixes[i].Id] = i;
      var classes = new List<object>();
      foreach (string cls in EtClasses) {
        // A class with no fitting base gets no entry at all.
        var rows = fits.Where(f => f.Item1.Cls == cls).ToList();
        if (rows.Count == 0) continue;
        // What lands on which columns.
        var groups = rows.GroupBy(f => (f.Item1.Mult, f.Item1.Trinket)).OrderByDescending(g => g.Key.Mult)
          .ThenBy(g => g.Key.Trinket).Select(g => g.ToList()).ToList();
        // A column heading joins the distinct Column names of its bases.
        var cols = groups.Select(c => string.Join(AgComma, c.Select(f => f.Item1.Column).Distinct().ToArray())).ToList();
        // Takes the union of all fitting definitions and sorts it by catalog position; ids missing
        // from the catalog go last.
        var shown = rows.SelectMany(f => f.Item2).Distinct().OrderBy(d => order.TryGetValue(d.Id, out int i) ? i : int.MaxValue).ToList();
        var outRows = new List<object>();
        foreach (Loot.LootCatalog.AffixDef def in shown)
          foreach (string tier in tierOrder) {
            Loot.LootCatalog.TierDef t = def.Tier(tier);
            if (t == null || !tierOk(def, t)) continue;
            // Renders the affix text with "#" where the value goes. The flag is true only for
            // auto-text definitions whose tier maximum is negative.
            string line = EtPlain(Enchants.Line(def, "#", def.AutoText && t.Max < 0));
            // The activation prefix is added only when the definition's own text doesn't already
            // mention activating, in any letter case.
            if (def.Target == Loot.LootCatalog.Target.Activation && (def.Text ?? "").IndexOf("activat", StringComparison.OrdinalIgnoreCase) < 0)
              line = string.Format(L.Id("loot.affix.on-activation", "On activation: {0}"), line);
            var cellsOut = new List<object>();
            foreach (var colRows in groups) {
              var carried = colRows.Where(f => f.Item2.Contains(def)).ToList();
              var cell = new Dictionary<string, object>();
              // A column where no base carries the definition shows a dash and gets no other keys.
              if (carried.Count == 0) { cell["value"] = "—"; cellsOut.Add(cell); continue; }
              Loot.ItemTags tg = carried[0].Item1.Tags;
              // The multiplier comes from the tags of the first base in the column that carries
              // the definition.
              float mult = Loot.LootRoller.MultFor(def, tg);
              float lo = Loot.LootRoller.Final(t.Min, mult, t.Step), hi = Loot.LootRoller.Final(t.Max, mult, t.Step);
              // Auto text shows magnitudes, low to high.
              if (def.AutoText) { lo = Mathf.Abs(lo); hi = Mathf.Abs(hi); if (lo > hi) { float sw = lo; lo = hi; hi = sw; } }
              // For example, lo 3 and hi 3 give "3", while lo 2 and hi 5 give "2–5".
              cell["value"] = Mathf.Approximately(lo, hi) ? EtNum(lo) : EtNum(lo) + "–" + EtNum(hi);
              var allWords = colRows.Select(f => f.Item1.Word).Distinct().ToList();
              var some = carried.Select(f => f.Item1.Word).Distinct().ToList();
              // When only some of the column's words carry the definition, the cell lists those
              // words under "only" and the rest under "except".
              if (some.Count < allWords.Count) {
                // Which words this column carries.
                cell["only"] = string.Join(AgComma, some.ToArray());
                cell["except"] = string.Join(AgComma, allWords.Where(w => !some.Contains(w)).ToArray());
              }
              // The note is the localized trinket text with an empty argument, trimmed.
              if (def.DoublesOnTrinket && carried[0].Item1.Trinket) cell["note"] = string.Format(L.Id("loot.affix.trinket-pulse", "{0} (doubled while active)"), "").Trim();
              cellsOut.Add(cell);
            }
            // Place value 0 is written as "P" and every other value as "S".
            outRows.Add(new Dictionary<string, object> {
              { "def", def.Id }, { "place", (int)def.Place == 0 ? "P" : "S" },
              { "tier", t.Id }, { "line", line }, { "cells", cellsOut }
            });
          }
        // A class is listed only if at least one affix and tier passed the filters.
        if (outRows.Count > 0) classes.Add(new Dictionary<string, object> { { "class", cls }, { "columns", cols.Cast<object>().ToList() }, { "rows", outRows } });
      }
      return classes;
    }

    /// <summary>The sigils of one essence: every stage, read out plain and divine.</summary>
    private static List<object> EtSigils(string essence) {
      var rows = new List<object>();
      foreach (Runes.Kind k in Runes.All) {
        // Only rune kinds tied to the requested essence are read.
        if (Loot.SigilStages.EssenceOf(k.Id) != essence) continue;
        foreach (var st in Loot.SigilStages.Stages(k.Id)) {
          string id = Loot.SigilStages.IdOf(k.Id, st);
          // The divine value is the stage's item value times the multiplier for 'd'.
          float us = Loot.SigilStages.OfItem(id), god = us * Loot.BossSigils.Mult('d');
          var lines = new List<object>();
          foreach (var ln in Loot.BossSigils.LinesOf(k.Id)) lines.Add(new Dictionary<string, object> {
            { "slots", EtPlain(Loot.BossSigils.Label(ln.Slots)) }, { "plain", EtPlain(Loot.BossSigils.Text(ln, us, false)) },
            { "divine", EtPlain(Loot.BossSigils.Text(ln, god, false)) }
          });
          // The sigil lines are wrapped as one pool of class "sigil", so the row has the same
          // shape as the other item rows.
          var row = EtItem(id, st, new List<object> { new Dictionary<string, object> { { "class", "sigil" }, { "rows", lines } } });
          row["root"] = k.Id;
          rows.Add(row);
        }
      }
      return rows;
    }

    /// <summary>The boss scrolls: every stage of one boss's own enchantments.</summary>
    private static List<object> EtScrolls(string boss, List<EtBase> bases) {
      var rows = new List<object>();
      var catalog = Enchants.Rows.Where(r => r.Boss == boss).ToList();
      var min = Enchants.LowestStage(boss);
      var prefab = ObjectDB.instance.GetItemPrefab("PT_EnchantScrollBoss");
      foreach (Loot.BossEssences.Stage st in Loot.BossEssences.All) {
        // Stages below the boss's lowest stage are skipped, and so is any stage whose top index is
        // negative.
        if (st < min) continue;
        int top = Enchants.BossTop(st);
        if (top < 0) continue;
        // For example, boss "x" at a stage whose value is 2 gives "boss:x:2". This string feeds
        // the name, the effect and the tooltip probe.
        string data = "boss:" + boss + ":" + (int)st;
        var tiers = new List<object>();
        foreach (Enchants.Row r in catalog) {
          var ids = new List<object>();
          // Collects tier slots 0 through top inclusive and skips empty slots. A catalog row with
          // no ids is left out.
          for (int i = 0; i <= top; i++) if (r.Tiers[i] != null) ids.Add(r.Tiers[i].Id);
          if (ids.Count > 0) tiers.Add(new Dictionary<string, object> { { "def", r.Id }, { "line", EtPlain(EnchantLoot.RowName(r)) }, { "kinds", EtKinds(r, bases) }, { "tiers", ids } });
        }
        var item = new Dictionary<string, object> {
          { "id", "PT_EnchantScrollBoss_" + st }, { "stage", st.ToString() }, { "data", data },
          { "name", EtPlain(EnchantLoot.Name(data)) }, { "effect", EtPlain(EnchantLoot.Effect(data)) }, { "rows", tiers }
        };
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        // Without the prefab, a failed check is recorded and the item is added without a card.
        if (drop == null) { Ac(false, "no prefab PT_EnchantScrollBoss"); rows.Add(item); continue; }
        var clone = drop.m_itemData.Clone();
        clone.m_dropPrefab = prefab;
        clone.m_stack = 1;
        // The probe item carries the scroll's data string under "pt.scroll" and has a stack of 1.
        clone.m_customData = new Dictionary<string, string> { { "pt.scroll", data } };
        var card = PassiveTree.UI.ItemTooltip.CardProbe(clone);
        var footer = new List<object>();
        // Splits each affix block into lines, trims them and drops the blank ones.
        foreach (string block in card.Affixes) {
          foreach (string line in EtPlain(block).Split('\n')) {
            string x = line.Trim();
            if (x.Length > 0) footer.Add(x);
          }
        }
        // The card reuses the item's name, and line breaks in the lore are flattened to spaces.
        item["card"] = new Dictionary<string, object> {
          { "name", item["name"] }, { "rarity", card.Rare.ToString().ToLowerInvariant() },
          { "typeOnly", card.NoRarity }, { "type", EtPlain(card.TypeWord) },
          { "lore", EtPlain(card.Desc).Replace("\n", " ").Trim() }, { "tooltip", footer }
        };
        rows.Add(item);
      }
      return rows;
    }

    /// <summary>
    /// Which pools a row is part of, from the row itself: the same fit the roll
    /// uses, and for armour the base's own column.
    /// </summary>
    private static string EtKinds(Enchants.Row r, List<EtBase> bases) {
      var kinds = new List<string>();
      foreach (EtBase b in bases) if (r.Def.FitsTags(b.Tags)) {
        // An armour base is named by its own column; any other base by its class title, worked out
        // from that single base. Duplicates are dropped, and names keep the order they were first
        // seen.
        string k = b.Cls == "armour" ? b.Column : EtClassTitle(b.Cls, new List<EtBase> { b });
        if (!kinds.Contains(k)) kinds.Add(k);
      }
      return string.Join(AgComma, kinds.ToArray());
    }
  }
}
