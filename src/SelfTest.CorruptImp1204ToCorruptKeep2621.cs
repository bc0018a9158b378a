/*
 * Two coroutine self-test steps that each count failed checks through a local Is helper and end
 * with a summary line and the errors collected since ErrStart. The first forces corruption
 * outcomes on the Renunciation jewels through the static ItemCorruption.Forced and ForcedOption
 * fields. It then sockets a twin copy into a granted node to compare the attribute it grants with
 * its grown rows, and checks item bonus scaling of shown against raw rows across all unique
 * jewels. The second enchants and corrupts gear, then round-trips it through Reload with and
 * without a changed catalogue mark, comparing the numbers Show reports. Both change shared state
 * (allocated nodes, inventory, forced corruption fields) and put it back in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>Corrupts each Renunciation jewel with a forced implicit and a forced twin outcome, sockets the twin copy
        /// and compares the granted attribute with its grown implicits. Then checks that item bonuses on a unique jewel grow
        /// the shown numbers but leave the stored rows alone, and that they are offered to exactly the unique jewels that show numbers.</summary>
        private static IEnumerator CorruptImp1204Step(Player p)
        {
            // Paired with the ErrStop call on the last line, which reports what was caught in
            // between.
            ErrStart();
            int bad = 0;
            // A failed check bumps bad and prints a FAIL line, and a pass prints ok; bad alone
            // decides the closing OK or problem count.
            void Is(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok   " : "  FAIL ") + what);
            }
            // A fixed seed makes the rolls repeat between runs, but one generator serves every
            // corruption below, so each roll depends on all the calls made before it.
            var rnd = new System.Random(1204);
            var prog = Progress.Current;
            // ToList copies the allocated ids so the finally block can restore them after the
            // socket checks add and remove nodes.
            var before = prog.Allocated.ToList();
            Clear(p);
            yield return W(ArenaBumpsMax);
            // The target must be granted and add no mana or health of its own; if no node
            // qualifies, tgt is null and only the socket checks are skipped.
            var tgt = Tree.Nodes.Values.FirstOrDefault(n => p.PtGranted(n.Id) && n.ExtraMana == 0 && !n.ExtraMods.Any(m => m.Stat == Stat.MaxHealthPct || m.Stat == Stat.Health));
            try
            {
                // Maps each jewel id to the attribute stat its rows must grant.
                var numbers = new Dictionary<string, Stat>
                {
                    { "PT_Jewel_RenunciationOfStrength", Stat.AttrStrength },
                    { "PT_Jewel_RenunciationOfDexterity", Stat.AttrDexterity },
                    { "PT_Jewel_RenunciationOfIntellect", Stat.AttrIntelligence },
                };

                foreach (var kv in numbers)
                {
                    var uq = UniqueItems.Find(kv.Key);
                    Is(uq != null && uq.CorruptImplicits.Count == 2, $"{kv.Key}: own corrupted implicits in the catalogue: {uq?.CorruptImplicits.Count}");
                    // Prefers the first line that is not item bonuses and falls back to the first
                    // line; a missing catalogue entry leaves this null.
                    var effectLine = uq?.CorruptImplicits.FirstOrDefault(l => l.Affix != LootAffixes.ItemBonuses.Id) ?? uq?.CorruptImplicits.FirstOrDefault();
                    var chest = Give(p, kv.Key);
                    ItemCorruption.Forced = ItemCorruption.Outcome.Implicit;
#pragma warning disable CS0618
                    ItemCorruption.ForcedOption = effectLine == null ? null : (effectLine.Pool.Count > 0 ? effectLine.Affix + "|" + effectLine.Pool[0].Ref : effectLine.Affix);
#pragma warning restore CS0618
                    var hit = ItemCorruption.Corrupt(chest, rnd, force: true);
                    var imps = ItemCorruption.UniqueImplicits(chest);
                    var one = imps.Count == 1;
                    // A zero MaxHealthFlat mod keeps m usable when there is not exactly one
                    // implicit; every check that reads it also requires one.
                    var m = one ? LootAffixes.ModOf(imps[0]) : new Mod(Stat.MaxHealthFlat, 0f);
                    bool grownFlat = one && m.Form == Form.Flat && m.Value >= 20f && m.Value <= 40f;
                    bool grownInc = one && m.Form == Form.Inc && m.Value >= 0.1f && m.Value <= 0.2f;
                    var is2 = kv.Value == Stat.AttrStrength ? "Strength" : kv.Value == Stat.AttrDexterity ? "Dexterity" : "Intelligence";
                    bool isBonus = imps.Count == 1 && imps[0].Id == LootAffixes.ItemBonuses.Id;
                    // Passes when the item is corrupted with the marker string in its lines and
                    // the single implicit is either item bonuses, or the jewel's own attribute in
                    // a grown range with its name shown.
                    Is(hit == ItemCorruption.Outcome.Implicit && ItemCorruption.Is(chest) && ImpLines(chest).Contains("#EB3B42")
                        && (isBonus || one && m.Key == kv.Value && (grownFlat || grownInc) && ImpLines(chest).Contains(is2)),
                        $"{kv.Key}: implicit outcome -> {ItemCorruption.LastDetail}; implicit lines: {ImpLines(chest)}");

                    // twin: two implicit lines, never the same row twice
                    var twin = Give(p, kv.Key);
                    ItemCorruption.Forced = ItemCorruption.Outcome.Twin;
                    var tOut = ItemCorruption.Corrupt(twin, rnd, force: true);
                    var twins = ItemCorruption.UniqueImplicits(twin).Select(LootAffixes.ModOf).ToList();
                    var impsT = ItemCorruption.UniqueImplicits(twin);
                    // Two rows count as distinct when either Id or Ref differs.
                    Is(tOut == ItemCorruption.Outcome.Twin && impsT.Count == 2
                        && (impsT[0].Id != impsT[1].Id || impsT[0].Ref != impsT[1].Ref),
                        $"{kv.Key}: twin outcome -> {ItemCorruption.LastDetail}; said «{ItemCorruption.Said(tOut)}»");

                    if (tgt != null)      // socketed: the twin copy's grown unique stat rows decide the attribute it grants
                    {
                        // The node is allocated before the gem is placed, and AfterChange then
                        // recomputes with both in effect.
                        prog.Allocated.Add(tgt.Id);
                        Jewels.Place(p, tgt.Id, Jewels.Gem.Of(twin), quiet: false);
                        prog.AfterChange();
                        yield return W(0.2f);
                        var sum = new StatSet();
                        GemEffects.AddStats(sum, prog);
                        // Only UniqueStat rows count: with rows of flat 30 and increase 0.15 the
                        // expected attribute is 30 × 1.15 = 34.5, within 0.05.
                        var grown = impsT.Where(r => r.Id == LootAffixes.UniqueStat.Id).Select(LootAffixes.ModOf).ToList();
                        var f = grown.Where(md => md.Form == Form.Flat).Sum(md => md.Value);
                        var inc = grown.Where(md => md.Form == Form.Inc).Sum(md => md.Value);
                        Is(Mathf.Abs(sum.Flat(kv.Value) - f * (1f + inc)) < 0.05f,
                            $"{kv.Key} socketed: {kv.Value} {sum.Flat(kv.Value):0.##} = {f} x (1 + {inc:0.##})");
                        Line("  twin implicit lines: " + ImpLines(twin));
                        // Takes the jewel back out, drops it and unallocates the node so the next
                        // jewel is measured alone.
                        ItemDrop.ItemData out1 = Jewels.TakeOut(p, tgt.Id);
                        if (out1 != null) p.GetInventory().RemoveItem(out1);
                        prog.Allocated.Remove(tgt.Id);
                        prog.AfterChange();
                    }
                }

                // item bonuses: a 20-35 roll on a unique jewel grows the shown numbers, the stored rows stay as they are
                var jw = Give(p, "PT_Jewel_RenunciationOfStrength");
                ItemCorruption.Forced = ItemCorruption.Outcome.Implicit;
                // A bare affix id forces the item bonuses line itself.
                ItemCorruption.ForcedOption = LootAffixes.ItemBonuses.Id;
                ItemCorruption.Corrupt(jw, rnd, force: true);
                var bonus = ItemCorruption.UniqueImplicits(jw);
                var factor = LootAffixes.BonusFactor(bonus);
                var raw = LootAffixes.Raw(jw);
                var shown = LootAffixes.Of(jw);
                // The roll must lie in 20 to 35, and raw and shown must have as many rows for the
                // pairwise loop.
                var same = bonus.Count == 1 && bonus[0].Id == LootAffixes.ItemBonuses.Id
                    && bonus[0].Value >= 20f && bonus[0].Value <= 35f
                    && raw.Count == shown.Count;
                // The loop stops at the first mismatch; number rows must equal raw × factor, so
                // raw 10 at factor 1.25 must show 12.5, and other rows stay as stored.
                for (int i = 0; same && i < raw.Count; i++)
                    same = LootAffixes.ShowsNumber(raw[i])
                        ? Mathf.Abs(shown[i].Value - raw[i].Value * factor) < 0.001f
                        : Mathf.Approximately(shown[i].Value, raw[i].Value);
                // Requiring both kinds of row proves both branches of the loop were exercised.
                Is(same && raw.Any(r => !LootAffixes.ShowsNumber(r)) && raw.Any(LootAffixes.ShowsNumber),
                    $"item bonuses x{factor:0.##}: rows raw [{string.Join(AgComma, raw.Select(r => r.Value.ToString("0.####")).ToArray())}] shown [{string.Join(AgComma, shown.Select(r => r.Value.ToString("0.####")).ToArray())}] (the renounce row has no number)");
                Line("  item bonuses lines: " + ImpLines(jw) + " || " + string.Join(" || ", PassiveTree.UI.ItemTooltip.EffectProbe(jw)));
                var sockParts = Jewels.Gem.Of(jw).Affixes;
                // Zip stops at the shorter list, so the counts are compared first.
                Is(sockParts.Count == shown.Count
                    && sockParts.Zip(shown, (a, b) => Mathf.Abs(a.Value - b.Value) < 0.001f).All(x => x),
                    "socketed jewel reads the same grown numbers");
                // Reading Raw again after Of and Gem.Of shows that neither wrote scaled values
                // back into storage.
                Is(Mathf.Approximately(LootAffixes.Raw(jw)[0].Value, raw[0].Value), "the stored rows are not changed");

                // every unique jewel: item bonuses are offered exactly when it shows numbers
                var all = new List<string>();
                var none = new List<string>();
                // Only a mismatch calls Is, so passing jewels add no line and appear only in the
                // two lists.
                foreach (var kind in Jewels.All.Where(x => x.Rarity == ItemRarity.Unique))
                {
                    var g = Give(p, kind.Id);
                    if (g == null) continue;
                    (LootAffixes.HasShownNumbers(g) ? all : none).Add(kind.Id.Replace("PT_Jewel_", ""));
                    var offered = ItemCorruption.Options(g).Any(l => l.Affix == LootAffixes.ItemBonuses.Id);
                    if (offered != LootAffixes.HasShownNumbers(g)) Is(false, kind.Id + ": offered " + offered);
                    p.GetInventory().RemoveItem(g);
                }
                Line($"  item bonuses offered to {all.Count}: {string.Join(AgComma, all.ToArray())}");
                Line($"  not offered (no number shown) {none.Count}: {string.Join(AgComma, none.ToArray())}");
                Is(all.Count > 0, "some unique jewels take item bonuses");
            }
            finally
            {
                // Removes a jewel still socketed when the loop ended early, then restores the
                // snapshot and recomputes.
                if (tgt != null && Jewels.GemIn(p, tgt.Id) != null)
                {
                    ItemDrop.ItemData left = Jewels.TakeOut(p, tgt.Id);
                    if (left != null) p.GetInventory().RemoveItem(left);
                }
                prog.Allocated.Clear();
                foreach (var id in before) prog.Allocated.Add(id);
                prog.AfterChange();
                ItemCorruption.Forced = null;
                ItemCorruption.ForcedOption = null;
                Clear(p);
            }
            Line("  corruptimp1204: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>Corrupted and enchanted gear keeps its numbers through save/load and catalogue refreshes, and nothing compounds.</summary>
        private static IEnumerator CorruptKeep2621Step(Player p)
        {
            ErrStart();
            int bad = 0;
            void Is(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok   " : "  FAIL ") + what);
            }
            // Every enchantment is learned before the Apply calls below.
            PassiveTree.RunicCraft.Enchants.LearnAll(p);
            Inventory inv = p.GetInventory();
            // dust for the enchantments
            var dustHad = new[] { "PT_AzuriteDust", "PT_DivineAzuriteDust" }.ToDictionary(d => d, d => inv.CountItems(Localization.instance.Localize(ObjectDB.instance.GetItemPrefab(d).GetComponent<ItemDrop>().m_itemData.m_shared.m_name)));
            foreach (var (enchStone, enchStoneAmt) in new[] { ("PT_AzuriteDust", 3000), ("PT_DivineAzuriteDust", 600) })
                for (int stones = enchStoneAmt; stones > 0; )
            {
                // Adds the dust in stacks capped at the maximum size, so 3000 dust with a stack
                // limit of 500 becomes six stacks.
                var stone = PassiveTree.RunicCraft.Anvil.Sample(enchStone);
                stone.m_stack = Mathf.Min(stones, stone.m_shared.m_maxStackSize);
                stones -= stone.m_stack;
                inv.AddItem(stone);
            }
            // Every item created here is collected so the finally block can remove it.
            var made = new List<ItemDrop.ItemData>();
            try
            {
                // The multiplier the increased-values implicit should apply: a tunable of 0.2
                // gives 1.2.
                float imp = 1f + Tunables.Of("corrupt.imp-affixes");

                // corrupt an enchanted chest: the increased-values implicit amplifies the enchantment's mod, and a save/load keeps it
                var chest = RcFresh("ArmorIronChest");
                inv.AddItem(chest); made.Add(chest);
                // Prefers a row with a level index 4 tier that fits the chest and carries a Recoup
                // mod, else any fitting row with that tier; First throws when neither exists.
                var enc = PassiveTree.RunicCraft.Enchants.Rows.FirstOrDefault(x => x.Tiers[4] != null && PassiveTree.RunicCraft.Enchants.Fits(x, chest) && x.Def.Mods.Exists(m => m.Stat == Stat.Recoup))
                    ?? PassiveTree.RunicCraft.Enchants.Rows.First(x => x.Tiers[4] != null && PassiveTree.RunicCraft.Enchants.Fits(x, chest));
                // Level index 4 is reported as level V; why carries Apply's explanation into the
                // message.
                Is(PassiveTree.RunicCraft.Enchants.Apply(p, chest, enc, 4, new System.Random(2621), out var why), "enchant " + enc.Id + " level V on an iron chest (" + why + ")");
                // The envelope affix whose definition matches the enchantment Enchants.Of finds on
                // the chest.
                var ench = GearEnvelope.Of(chest).Affixes.First(a => a.Def == PassiveTree.RunicCraft.Enchants.Of(chest)?.Item1);
                float before = ench.Mods[0].Value;
                var shownBefore = Show(chest);
                Line("  enchantment " + ench.Def + " " + ench.Tier + " = " + before.ToString("0.####") + ", catalogue mark on the item: «"
                    + GearEnvelope.Of(chest).Extensions[1] + "», today «" + LootCatalog.Stamp + "»");
                ItemCorruption.Forced = ItemCorruption.Outcome.Implicit;
                ItemCorruption.ForcedImp = ItemCorruption.Imp.Affixes;
                var hit = ItemCorruption.Corrupt(chest, new System.Random(1), force: true);
                float[] afterC = Show(chest);
                float after = GearEnvelope.Of(chest).Affixes.First(a => a.Def == ench.Def).Mods[0].Value;
                // The enchantment value must be multiplied exactly once: 10 with a tunable of 0.2
                // must become 12.
                Is(hit == ItemCorruption.Outcome.Implicit && ItemCorruption.ImplicitOf(chest) == ItemCorruption.Imp.Affixes && Mathf.Abs(after - before * imp) < 0.0001f,
                    $"corrupted: «increased values» implicit, enchantment {before:0.####} -> {after:0.####} (x{imp:0.##}); all {Nums(shownBefore)} -> {Nums(afterC)}");
                // The false reload keeps the catalogue mark and the true ones change it so the
                // refresh runs; each must reproduce the numbers seen right after corruption.
                var back = Reload(chest, false);
                Is(back != null && SameNums(Show(back), afterC) && ItemCorruption.ImplicitOf(back) == ItemCorruption.Imp.Affixes, "save/load (relog): " + Nums(back != null ? Show(back) : new float[0]));
                var nudged = Reload(chest, true);
                Is(nudged != null && SameNums(Show(nudged), afterC), "save/load with a changed catalogue mark (refresh runs): " + Nums(nudged != null ? Show(nudged) : new float[0]));
                // Reloading the already refreshed copy again shows that a second refresh does not
                // apply the corruption on top of itself.
                var once = Reload(nudged, true);
                Is(once != null && SameNums(Show(once), afterC), "and once more (nothing compounds): " + Nums(once != null ? Show(once) : new float[0]));

                // an uncorrupted enchanted chest keeps its numbers through a refresh
                var untouched = RcFresh("ArmorIronChest");
                inv.AddItem(untouched); made.Add(untouched);
                PassiveTree.RunicCraft.Enchants.Apply(p, untouched, enc, 4, new System.Random(7), out _);
                var u0 = Show(untouched);
                // Without corruption the refresh must still leave the enchanted numbers unchanged.
                var same = Reload(untouched, true);
                Is(same != null && SameNums(Show(same), u0), "an uncorrupted enchanted chest keeps its numbers: " + Nums(u0) + " -> " + Nums(same != null ? Show(same) : new float[0]));

                // a reshaped rare sword: the swing it rolled and its numbers survive a refresh
                var sword = RcFresh("SwordIron");
                LootRoller.Generate(sword, 150, ItemRarity.Rare, 0f, new System.Random(26), "creature", out _);
                inv.AddItem(sword); made.Add(sword);
                ItemCorruption.Forced = ItemCorruption.Outcome.Reshape;
                ItemCorruption.Corrupt(sword, new System.Random(21), force: true);
                var caught = Show(sword);
                // An empty swing value, meaning the key is absent, fails the check below.
                var ss = sword.m_customData.TryGetValue("pt.corrupt.swing", out var swing) ? swing : "";
                var backs = Reload(sword, true);
                Is(ss.Length > 0 && backs != null && SameNums(Show(backs), caught),
                    "reshape swing «" + ss + "» kept through a refresh: " + Nums(caught) + " -> " + Nums(backs != null ? Show(backs) : new float[0]));
            }
            finally
            {
                // Clears the forced outcome and implicit, removes the created items, and takes
                // back each dust above what was held before, by its localized name.
                ItemCorruption.Forced = null;
                ItemCorruption.ForcedImp = ItemCorruption.Imp.None;
                foreach (var m in made) inv.RemoveItem(m);
                foreach (var s in new[] { "PT_AzuriteDust", "PT_DivineAzuriteDust" })
                {
                    var dn = Localization.instance.Localize(ObjectDB.instance.GetItemPrefab(s).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                    inv.RemoveItem(dn, Math.Max(0, inv.CountItems(dn) - dustHad[s]), -1, true);
                }
            }
            yield return W(0.2f);
            Line("  corruptkeep2621: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
