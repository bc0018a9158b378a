/*
 * Runs an end-to-end check of the gathering and durability affixes as one coroutine step. It
 * confirms the catalog rows exist and can roll, checks which fresh items each row fits, and
 * samples rare drops per tool. It then checks bench recipes, table tabs and learned tiers. Next it
 * rolls rows onto a pickaxe and a battleaxe, equips each in turn and compares the gear stats with
 * the rolled values. It ends by checking the maximum-durability arithmetic on three items, then
 * removing the test tools and reporting.
 */
using System;
using System.Collections;

using System.Collections.Generic;


using System.Linq;

using BepInEx;

using HarmonyLib;

using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Yields waits, so it must run as a coroutine; p receives, equips and loses the test
        /// tools, and its enchant learning state is touched.
        /// </summary>
        private static IEnumerator GatherAffixStep(Player p)
        {
            // Pairs with ErrStop on the last line, whose result is printed as the error report for
            // this step.
            ErrStart();
            int bad = 0;
            // Counts failures in bad and prints every result; a failure never stops the step, so
            // later checks still run.
            void Check(bool ok, string what)
            {
                if (!ok)
                {
                    bad++;
                }
                Line((ok ? "  ok   " : "  FAIL ") + what);
            }
            PassiveTree.Loot.LootCatalog.Ensure();
            // Holds the mining, then chopping, then durability ids; the "12" in the message is
            // only text, since the check covers whatever the lists hold.
            string[] all = MineRows.Concat(ChopRows).Concat(DurabilityRows).ToArray();
            // Keeps the order of all, so defs[i] matches all[i] when the message lists the ids
            // that were not found.
            PassiveTree.Loot.LootCatalog.AffixDef[] defs = all.Select(id => PassiveTree.Loot.LootCatalog.Find(id)).ToArray();
            // Only missing ids are named; a row that exists but lacks AutoText, Enchant,
            // Generation or a positive Weight fails unnamed.
            Check(defs.All(d => d != null && d.AutoText && d.Enchant && d.Generation && d.Weight > 0f), "12 rows in the catalog, autoText, enchant, rolling: " + string.Join(AgComma, all.Where((id, i) => defs[i] == null)));
            // Matches problem texts by substring, so any problem mentioning one of these ids fails
            // the check.
            Check(!PassiveTree.Loot.LootCatalog.Problems.Any(x => all.Any(id => x.Contains(id))), "no catalog problems for them");

            ItemDrop.ItemData pick = RcFresh("PickaxeIron");
            ItemDrop.ItemData axe = RcFresh("AxeBronze");
            ItemDrop.ItemData battle = RcFresh("Battleaxe");
            ItemDrop.ItemData sword = RcFresh("SwordIron");
            ItemDrop.ItemData hammer = RcFresh("Hammer");
            ItemDrop.ItemData torch = RcFresh("Torch");
            ItemDrop.ItemData chest = RcFresh("ArmorIronChest");
            ItemDrop.ItemData shield = RcFresh("ShieldBronzeBuckler");
            // Only the positive side is tested: every mining row must give a nonzero Eval on the
            // pickaxe.
            Check(MineRows.All(id => Eval(pick, id) != 0f), "mining rows: pickaxe only");
            // A chop row passes if either the axe or the battleaxe gives a nonzero Eval.
            Check(ChopRows.All(id => Eval(axe, id) != 0f || Eval(battle, id) != 0f), "woodcutting rows: axe and battleaxe only");
            ItemDrop.ItemData[] withDur = new ItemDrop.ItemData[] { pick, axe, sword, hammer, torch, chest, shield };
            Check(DurabilityRows.All(id => withDur.All(it => Eval(it, id) != 0f)), "durability rows: pickaxe, axe, sword, hammer, torch, chest, shield");
            // The messages read each result as a count out of 300 rare drops that carry one of the
            // given rows; all four must be zero.
            int toPick = HeldRate("PickaxeIron", MineRows, 300, 11);
            // Counts chop rows on the pickaxe, which the message reports as the pickaxe's "chop
            // rows" figure.
            int toAxeChop = HeldRate("PickaxeIron", ChopRows, 300, 12);
            int toBattleChop = HeldRate("Battleaxe", ChopRows, 300, 13);
            int toSwordMining = HeldRate("SwordIron", MineRows.Concat(ChopRows).ToArray(), 300, 14);
            Check(toPick == 0 && toAxeChop == 0 && toBattleChop == 0 && toSwordMining == 0, "rare drops with a gathering row: pickaxe " + toPick + "/300 (chop rows " + toAxeChop + "), battleaxe " + toBattleChop + "/300, sword " + toSwordMining + "/300");
            int toDurability = HeldRate("Hammer", DurabilityRows, 300, 15);
            int toTorch = HeldRate("Torch", DurabilityRows, 300, 16);
            // Durability rows must appear more than 20 times in 300 drops on both the hammer and
            // the torch.
            Check(toDurability > 20 && toTorch > 20, "durability rows drop on a hammer " + toDurability + "/300 and a torch " + toTorch + "/300");
            // Each tuple gives a prefab, the work tag it must carry and a tool row that must fit
            // it at level 1.
            foreach ((string effect, string work, string atom) in new[] { ("Hammer", "work.builder", "tool.build-durability"), ("Hoe", "work.soil", "tool.soil-area"), ("Cultivator", "work.plant", "tool.plant-growth"), ("FishingRod", "fishing", "tool.fish-bait"), ("Scythe", "work.reap", "tool.reap-area"), ("PT_MagicChisel", "work.chisel", "tool.divine-vein") })
            {
                ItemDrop.ItemData held = RcFresh(effect);
                PassiveTree.Loot.ItemTags tags = PassiveTree.Loot.ItemTags.Of(held);
                Check(held != null && tags.Has("profession") && tags.Has(work) && Rarity.CanHave(held) && PassiveTree.Loot.LootCatalog.Find(atom).Fits(tags, 1), effect + " uses its profession");
                // Each item level is also the Random seed, so these rolls repeat identically
                // between runs.
                foreach (int itemLevel in new[] { 1, 43, 130, 320 })
                {
                    ItemDrop.ItemData rare = RcFresh(effect);
                    // Passes only if Generate succeeds, the item becomes Rare and an envelope is
                    // attached with at least three affixes, all of them WorkTool rows.
                    Check(PassiveTree.Loot.LootRoller.Generate(rare, itemLevel, ItemRarity.Rare, 0f, new System.Random(itemLevel), "test", out _) && Rarity.Of(rare) == ItemRarity.Rare && PassiveTree.Loot.GearEnvelope.Of(rare) is PassiveTree.Loot.GearEnvelope env && env.Affixes.Count >= 3 && env.Affixes.All(row => row.Definition?.WorkTool == true), effect + " rare at " + itemLevel);
                }
                Check(!AllowsSection("gear.potential", held) && !AllowsSection("tool.carry-weight", held), effect + " excludes character bonuses");
            }
            // A null RowOf means the bench offers no recipe for that id.
            Check(MineRows.Concat(ChopRows).All(id => PassiveTree.RunicCraft.Enchants.RowOf(id) == null), "combat pickaxes and axes have no profession recipes");
            Check(PassiveTree.RunicCraft.Enchants.RowOf("gear.durability-flat") == null, "flat durability is not a bench recipe");
            PassiveTree.RunicCraft.Enchants.Row durability = PassiveTree.RunicCraft.Enchants.RowOf("gear.durability");
            // Owners slots 0 to 4 must all be filled and slot 5 must be enchant.unbreakable, which
            // the message calls T0.
            Check(durability != null && durability.Owners[5]?.Id == "enchant.unbreakable" && Enumerable.Range(0, 5).All(t => durability.Owners[t] != null), "durability keeps its five tiers and T0 Unbreakable");
            Check(PassiveTree.RunicCraft.Enchants.RowOf("enchant.durability") == null, "old durability recipe still excluded");
            Check(PassiveTree.RunicCraft.Enchants.TabOf(pick)?.Id == "pickaxe" && PassiveTree.RunicCraft.Enchants.TabOf(battle)?.Id == "axe" && PassiveTree.RunicCraft.Enchants.TabOf(axe)?.Id == "axe" && PassiveTree.RunicCraft.Enchants.TabOf(hammer)?.Id == "tool", "tools and weapons open their own table tabs");
            PassiveTree.RunicCraft.Enchants.Row build = PassiveTree.RunicCraft.Enchants.RowOf("tool.build-range");
            Check(PassiveTree.RunicCraft.Enchants.Fits(build, hammer) && !PassiveTree.RunicCraft.Enchants.Fits(build, axe), "building reach can be enchanted on a hammer");
            // Forget is called on both sides of the learning check below.
            PassiveTree.RunicCraft.Enchants.Forget(p);
            // When build or its theme is null, the check is skipped and nothing is counted.
            if (build?.Theme != null)
            {
                // Learns with the key "theme:<id>:2"; afterwards tier index 1 must be open and
                // index 2 closed.
                Check(PassiveTree.RunicCraft.EnchantLoot.Learn(p, "theme:" + build.Theme.Id + ":2", out string learned) && PassiveTree.RunicCraft.Enchants.Open(p, build, 1) && !PassiveTree.RunicCraft.Enchants.Open(p, build, 2), "read " + learned + ": T1-T2 open, T3 closed");
            }
            PassiveTree.RunicCraft.Enchants.Forget(p);
            Inventory inv = p.GetInventory();
            // Both tools are made Rare before rolling; each Roll result is kept per id in got for
            // the held-stat comparisons.
            Rarity.Set(pick, ItemRarity.Rare);
            Rarity.Set(battle, ItemRarity.Rare);
            Dictionary<string, float> got = new Dictionary<string, float>();
            foreach (string id in MineRows)
            {
                got[id] = Roll(pick, id);
            }
            foreach (string id in ChopRows)
            {
                got[id] = Roll(battle, id);
            }
            inv.AddItem(pick);
            inv.AddItem(battle);
            // Both tools are in the inventory, but only the pickaxe is equipped for the first
            // reading.
            p.EquipItem(pick, false);
            yield return W(ArenaBumpsMax);
            // A fresh StatSet for each reading keeps totals from an earlier equip state from
            // adding up.
            StatSet s = new StatSet();
            PassiveTree.Loot.GearEvaluator.AddStats(s, p);
            float speed = Gathering.WorkSpeedFor(WeaponKind.Pickaxes, s, true);
            float extra = s.Get(Stat.ExtraChance, Subjects.Of(Subject.Ore).Slotted());
            float damage = s.Get(Stat.DamagePct, Subjects.Of(Subject.VsOre).Slotted());
            float cost = s.Get(Stat.CostPct, Subjects.Of(Subject.Mine));
            float oneHit = s.Get(Stat.OreBlockOneHitChance);
            // Prints each id without its first 10 characters, next to its rolled value.
            Line("  pickaxe rows " + string.Join(AgComma, MineRows.Select(id => id.Substring(10) + "=" + got[id].ToString("0.###"))));
            // Each held value must be nonzero in the expected direction and match its rolled value
            // within 0.001.
            Check(speed > 0f && Mathf.Abs(speed - got["tool.mine-speed"]) < 0.001f, "held pickaxe: mining speed " + speed.ToString("0.###") + " (Gathering.WorkSpeedFor)");
            Check(extra > 0f && Mathf.Abs(extra - got["tool.mine-extra-ore"]) < 0.001f, "extra ore chance " + extra.ToString("0.###") + " (Gathering.Knock)");
            Check(damage > 0f && Mathf.Abs(damage - got["tool.mine-damage"]) < 0.001f, "damage to ore " + damage.ToString("0.###") + " (Effects)");
            // Cost must be below zero, so the mining cost row has to lower stamina cost.
            Check(cost < 0f && Mathf.Abs(cost - got["tool.mine-cost"]) < 0.001f, "mining stamina cost " + cost.ToString("0.###") + " (CombatCategories)");
            Check(oneHit > 0f && Mathf.Abs(oneHit - got["tool.mine-one-hit"]) < 0.001f, "one-hit ore " + oneHit.ToString("0.###") + " (Gathering.TryOneHit)");
            // With only the pickaxe held, axe work speed and extra log chance must be exactly
            // zero.
            Check(Gathering.WorkSpeedFor(WeaponKind.Axes, s, true) == 0f && s.Get(Stat.ExtraChance, Subjects.Of(Subject.Log).Slotted()) == 0f, "the pickaxe gives nothing to woodcutting");
            p.UnequipItem(pick, false);
            p.EquipItem(battle, false);
            yield return W(ArenaBumpsMax);
            s = new StatSet();
            PassiveTree.Loot.GearEvaluator.AddStats(s, p);
            float chop = Gathering.WorkSpeedFor(WeaponKind.Axes, s, true);
            float chopExtra = s.Get(Stat.ExtraChance, Subjects.Of(Subject.Log).Slotted());
            float chopDamage = s.Get(Stat.DamagePct, Subjects.Of(Subject.VsTree).Slotted());
            float chopCost = s.Get(Stat.CostPct, Subjects.Of(Subject.Chop));
            float chopOneHit = s.Get(Stat.TreeOneHitChance);
            // Here only chop speed must be positive; the other four values only have to match
            // their rolls.
            Check(Mathf.Abs(chop - got["tool.chop-speed"]) < 0.001f && Mathf.Abs(chopExtra - got["tool.chop-extra-logs"]) < 0.001f && Mathf.Abs(chopDamage - got["tool.chop-damage"]) < 0.001f && Mathf.Abs(chopCost - got["tool.chop-cost"]) < 0.001f && Mathf.Abs(chopOneHit - got["tool.chop-one-hit"]) < 0.001f && chop > 0f, "held battleaxe: chop speed " + chop.ToString("0.###") + ", extra logs " + chopExtra.ToString("0.###") + ", damage to trees " + chopDamage.ToString("0.###") + ", chop cost " + chopCost.ToString("0.###") + ", one-hit tree " + chopOneHit.ToString("0.###"));
            p.UnequipItem(battle, false);
            yield return W(0.2f);
            s = new StatSet();
            PassiveTree.Loot.GearEvaluator.AddStats(s, p);
            // After the battleaxe is unequipped, both woodcutting totals must be back to zero.
            Check(Gathering.WorkSpeedFor(WeaponKind.Axes, s, true) == 0f && s.Get(Stat.ExtraChance, Subjects.Of(Subject.Log).Slotted()) == 0f, "unequipped: the rows stop");
            foreach (ItemDrop.ItemData piece in new[] { hammer, torch, chest })
            {
                float baseMax = piece.GetMaxDurability();
                // The item's existing percent increase, taken before either roll, is the base for
                // both expectations.
                float increased = DurabilityAffixes.Increased(piece) + Crafting.MakersDurability(piece);
                float flat = Roll(piece, "gear.durability-flat");
                float max = piece.GetMaxDurability();
                float percent = Roll(piece, "gear.durability");
                float afterPercent = piece.GetMaxDurability();
                // Flat gains are scaled by 1 + increased, with a floor of 0.1; for example, base
                // 200, increased 0.5 and flat 40 must give 200 + 40 × 1.5 = 260, within 0.05.
                bool flatOk = flat > 0f && Mathf.Abs(max - baseMax - flat * Mathf.Max(0.1f, 1f + increased)) < 0.05f;
                // The percent roll rescales the flat result; for example, max 260, increased 0.5
                // and percent 0.2 must give 260 × 1.7 / 1.5 ≈ 294.67.
                bool percentOk = percent > 0f && Mathf.Abs(afterPercent - max * (1f + increased + percent) / Mathf.Max(0.1f, 1f + increased)) < 0.05f;
                Check(flatOk && percentOk, piece.m_dropPrefab.name + ": max durability " + baseMax.ToString("0.#") + " -> +" + flat.ToString("0") + " flat " + max.ToString("0.#") + " -> +" + (percent * 100f).ToString("0") + "% " + afterPercent.ToString("0.#"));
            }
            // Only the pickaxe and battleaxe were added, so only they are removed, and only if
            // still present.
            foreach (ItemDrop.ItemData it in new[] { pick, battle })
            {
                if (inv.ContainsItem(it))
                {
                    inv.RemoveItem(it);
                }
            }
            yield return W(0.1f);
            // Any nonzero failure count is printed as a problem count instead of OK.
            Line("  gatheraffix: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
