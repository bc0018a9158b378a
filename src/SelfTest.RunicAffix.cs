/*
 * Measures the alloy effects in numbers over every eligible, non-unique item. Each item is forged
 * plainly with a per-item seed. Its fitting alloys (those that match any definition in its forge
 * pool) are compared with the plan's Incompatible flag, and every fourth forged item gets each
 * main glyph. Results are grouped by an item-type key, and every alloy must fit at least one key.
 * For sample items, 120 seeds are forged with and without each fitting alloy. The counts of
 * matching properties are printed as shares beside the plan's estimate, and a drop with the alloy
 * counts as a problem. The loops yield so the work spreads over frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// F8 self-test: the alloy effects in actual numbers. Each eligible item is forged
// plainly, its fitting alloys are checked against the forge plan, and main glyphs
// are tried on forged items. For sample items the same seeds are forged with and
// without each alloy; the share of matching properties without and with the alloy
// is shown beside the plan's estimate.
public static partial class SelfTest
{
    private static IEnumerator RunicAffixStep(Player p)
    {
        ErrStart();
        int bad = 0;
        // Each distinct prefab name is rebuilt fresh before the eligibility test, so the checks
        // never touch the database instance.
        var pool = ObjectDB.instance.m_items.Where(x => x != null && x.GetComponent<ItemDrop>() != null).Select(x => x.name).Distinct()
            .Select(n => RcFresh(n)).Where(it => PassiveTree.RunicCraft.Potential.Eligible(it) && !LootAffixes.HasUnique(it.m_dropPrefab.name)).ToList();
        Line("  eligible items: " + pool.Count);

        int failed = 0, withoutOwn = 0;
        var none = new List<string>();
        // Maps each alloy to the type keys whose forge pool it fits.
        var startsByAlloy = PassiveTree.RunicCraft.Defs.Alloys.ToDictionary(a => a.Id, a => new HashSet<string>());
        // Only the first item seen per type key is described.
        var preferencesByItem = new Dictionary<string, List<string>>();
        // A glyph run counts as an error only when its refusal text equals this string.
        string ownRefused = L.Id("runic.why.failed", "The action failed; nothing was spent");
        int fxRuns = 0, fxErrors = 0;
        var fxBad = new List<string>();
        for (int i = 0; i < pool.Count; i++)
        {
            var ex = pool[i];
            // Gives a key such as "Helmet", with "/" and the skill appended only when the skill is
            // not None.
            string bt = ex.m_shared.m_itemType.ToString() + (ex.m_shared.m_skillType != Skills.SkillType.None ? "/" + ex.m_shared.m_skillType : "");
            var defs = PassiveTree.Loot.LootRoller.ForgePool(ex);
            // Plain forging of a copy of this item.
            var own = RcDo(ex.Clone(), 7 + i, RcPlain);
            // Honesty: without its own properties the preflight refuses before anything is asked of the forger.
            if (PassiveTree.RunicCraft.Craft.Prepare(ex, new string[0], 5, RcPlain).Why != null) withoutOwn++;
            else if (!own.Done)
            {
                failed++;
                // Only the first 25 failures are named.
                if (none.Count < 25) none.Add(ex.m_dropPrefab.name + " (" + defs.Count + " defs: " + own.Why + ")");
            }
            var fits = PassiveTree.RunicCraft.Defs.Alloys.Where(a => defs.Any(a.Matches)).Select(a => a.Id).ToList();
            foreach (string id in fits) startsByAlloy[id].Add(bt);
            // The alloys that don't fit are named, followed by "none".
            if (!preferencesByItem.ContainsKey(bt)) preferencesByItem[bt] = new List<string>
                    { ex.m_dropPrefab.name + ": " + defs.Count + " defs, alloys " + fits.Count + "/11 - " + string.Join(AgComma, PassiveTree.RunicCraft.Defs.Alloys.Where(a => !fits.Contains(a.Id)).Select(a => a.Name)) + " none" };
            foreach (var a in PassiveTree.RunicCraft.Defs.Alloys)
            {
                var plan = PassiveTree.RunicCraft.Craft.Prepare(ex, new[] { a.Id }, 5, RcPlain);
                bool has = fits.Contains(a.Id);
                // A problem when the plan calls a fitting alloy incompatible or a non-fitting one
                // compatible.
                if (has == plan.Incompatible) { bad++; Line("  ! " + ex.m_dropPrefab.name + " " + a.Name + ": has " + has + ", plan " + plan.Why); }
            }
            // Runs only on items whose plain forge completed, at i = 0, 4, 8 and so on. Each glyph
            // gets its own clone, forged plainly first.
            if (own.Done && i % 4 == 0) foreach (var g in PassiveTree.RunicCraft.Defs.Glyphs.Where(g => g.Main))
            {
                var x = ex.Clone(); RcDo(x, 9 + i, RcPlain);
                var r = RcDo(x, 99 + i, RcPlain, g.Id);
                fxRuns++; if (r.Why == ownRefused) { fxErrors++; if (fxBad.Count < 10) fxBad.Add(ex.m_dropPrefab.name + " " + g.Id); }
            }
            // Yields after every 25 items.
            if (((i + 1) % 25) == 0) yield return null;
        }
        // Full = pool minus failures minus up-front refusals.
        T(ref bad, failed == 0, "plain forging: " + (pool.Count - failed - withoutOwn) + "/" + pool.Count + " full, " + withoutOwn + " without own properties refused up front"
            + (none.Count > 0 ? " - " + string.Join("; ", none) : ""));
        T(ref bad, fxErrors == 0, "main glyphs on forged items: " + fxRuns + " runs, " + fxErrors + " errors " + string.Join("; ", fxBad));

        foreach (var kv in preferencesByItem.OrderBy(x => x.Key)) Line("  [" + kv.Key + "] " + kv.Value[0]);
        // An alloy that fits no item type counts as a problem.
        foreach (var a in PassiveTree.RunicCraft.Defs.Alloys) T(ref bad, startsByAlloy[a.Id].Count > 0, a.Name + " favours properties on: " + string.Join(AgComma, startsByAlloy[a.Id].OrderBy(x => x)));

        // A sample per weapon and armour branch: share without and with, over the same seeds.
        var sample = new[] { "SwordIron", "BowFineWood", "StaffFireball", "ArmorIronChest", "ShieldBronzeBuckler", "HelmetDrake", "CapeLinen", "KnifeSilver" };
        for (int i = 0; i < sample.Length; i++)
        {
            string bn = sample[i];
            // Missing sample prefabs are skipped.
            if (ObjectDB.instance.GetItemPrefab(bn) == null) continue;
            var lines = new List<string>();
            var ref_ = RcFresh(bn);
            var refDefs = PassiveTree.Loot.LootRoller.ForgePool(ref_);
            foreach (var a in PassiveTree.RunicCraft.Defs.Alloys)
            {
                // Only alloys that fit the sample's forge pool are measured.
                if (!refDefs.Any(a.Matches)) continue;
                int boothWithout = 0, boothWith = 0, rolled = 0;
                // Both copies use seed 5000+k, so any difference comes from the alloy.
                for (int k = 0; k < 120; k++)
                {
                    var b = RcFresh(bn); RcDo(b, 5000 + k, RcPlain, a.Id);
                    var c = RcFresh(bn); RcDo(c, 5000 + k, RcPlain);
                    boothWith += PassiveTree.Loot.GearEnvelope.Of(b)?.Affixes.Count(f => f.Definition != null && a.Matches(f.Definition)) ?? 0;
                    boothWithout += PassiveTree.Loot.GearEnvelope.Of(c)?.Affixes.Count(f => f.Definition != null && a.Matches(f.Definition)) ?? 0;
                    // The total comes from the plain copy only and is the denominator for both
                    // shares. Example: 30 and 50 matches out of 200 rolled print as "15→25%".
                    rolled += PassiveTree.Loot.GearEnvelope.Of(c)?.Affixes.Count ?? 0;
                }
                var share = PassiveTree.RunicCraft.Craft.Prepare(ref_, new[] { a.Id }, 5, RcPlain).Shares.FirstOrDefault();
                lines.Add(a.Name + " " + (100f * boothWithout / Mathf.Max(1, rolled)).ToString("0") + "→" + (100f * boothWith / Mathf.Max(1, rolled)).ToString("0") + "% (plan " + (share.Item2 * 100f).ToString("0") + "→" + (share.Item3 * 100f).ToString("0") + ")");
                // The line is marked and counted when the alloy yields fewer matches.
                if (boothWith < boothWithout) { bad++; lines[lines.Count - 1] += " !"; }
            }
            Line("  " + bn + ": " + string.Join(AgComma, lines));
            // Yields once per sample item.
            yield return null;
        }
        Line("  runicaffix: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop()); yield break;
    }
}
