/*
 * Runs an in-game self test, as a coroutine, of the gathering and durability affix rows. It checks
 * their catalog entries, which items each row rolls on and how often it drops, and their enchant
 * themes, tabs, tiers and wording. It then applies the rows to a Rare pickaxe and battleaxe,
 * equips each in turn on the player, and compares the gathered stats with the values the rows
 * returned. It also checks that flat and percent durability rows change max durability by the
 * expected amounts. Every check is logged, and failures are counted into a final summary line.
 */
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
        static IEnumerator GatherAffixes(Player p)
        {
            // Paired with ErrStop on the last line, whose result is printed as the error count for
            // this test.
            ErrStart();
            int bad = 0;
            // Logs one ok or FAIL line per check and counts failures in bad, which sets the
            // summary on the last lines.
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok    " : "  FAIL  ") + what);
            }

            LootCatalog.Ensure();
            string[] all = MineRows.Concat(ChopRows).Concat(DurabilityRows).ToArray();
            LootCatalog.AffixDef[] defs = all.Select(id => LootCatalog.Find(id)).ToArray();
            // The message lists only the ids that fail. The Where overload with an index pairs
            // each id with defs[i], so a missing row shows as its id rather than failing on null.
            Check(defs.All(d => d != null && d.AutoText && d.Enchant && d.Generation && d.Weight > 0f),
                "12 rows in the catalog, autoText, enchant, rolling: "
                + string.Join(AgComma, all.Where((id, i) => defs[i] == null || !defs[i].AutoText || !defs[i].Enchant || !defs[i].Generation || defs[i].Weight <= 0f)));
            // Any catalog problem string that mentions one of the tested ids fails this check.
            Check(!LootCatalog.Problems.Any(problem => all.Any(id => problem.Contains(id))), "no catalog problems for them");

            ItemDrop.ItemData pick = RcFresh("PickaxeIron");
            ItemDrop.ItemData axe = RcFresh("AxeBronze");
            ItemDrop.ItemData battle = RcFresh("Battleaxe");
            ItemDrop.ItemData sword = RcFresh("SwordIron");
            ItemDrop.ItemData hammer = RcFresh("Hammer");
            ItemDrop.ItemData torch = RcFresh("Torch");
            ItemDrop.ItemData chest = RcFresh("ArmorIronChest");
            ItemDrop.ItemData shield = RcFresh("ShieldBronzeBuckler");
            // Each mining row must roll on the pickaxe and on none of the other four weapons; one
            // wrong item fails the whole check.
            Check(MineRows.All(id => RollsOn(pick, id) && !RollsOn(axe, id) && !RollsOn(battle, id) && !RollsOn(sword, id) && !RollsOn(hammer, id)),
                "mining rows: pickaxe only");
            Check(ChopRows.All(id => RollsOn(axe, id) && RollsOn(battle, id) && !RollsOn(pick, id) && !RollsOn(sword, id) && !RollsOn(hammer, id)),
                "woodcutting rows: axe and battleaxe only");
            ItemDrop.ItemData[] withDur = { pick, axe, sword, hammer, torch, chest, shield };
            Check(DurabilityRows.All(id => withDur.All(item => RollsOn(item, id))),
                "durability rows: pickaxe, axe, sword, hammer, torch, chest, shield");

            // Each count is out of 300 drops, and the last argument differs per call. A pickaxe
            // must get a mining row more than 30 times (over 10%) but never a chop row, and a
            // sword must never get either kind.
            int pickMine = CountRowDrops("PickaxeIron", MineRows, 300, 11);
            int pickChop = CountRowDrops("PickaxeIron", ChopRows, 300, 12);
            int battleChop = CountRowDrops("Battleaxe", ChopRows, 300, 13);
            int swordAny = CountRowDrops("SwordIron", MineRows.Concat(ChopRows).ToArray(), 300, 14);
            Check(pickMine > 30 && pickChop == 0 && battleChop > 30 && swordAny == 0,
                "rare drops with a gathering row: pickaxe " + pickMine + "/300 (chop rows " + pickChop + "), battleaxe " + battleChop + "/300, sword " + swordAny + "/300");
            // The durability threshold is lower: more than 20 of 300 on both a hammer and a torch.
            int hammerDur = CountRowDrops("Hammer", DurabilityRows, 300, 15);
            int torchDur = CountRowDrops("Torch", DurabilityRows, 300, 16);
            Check(hammerDur > 20 && torchDur > 20, "durability rows drop on a hammer " + hammerDur + "/300 and a torch " + torchDur + "/300");

            // The value is discarded, so this read matters only for what the Rows getter does
            // before ThemeById and RowOf are used.
            _ = Enchants.Rows;
            var gathering = Enchants.ThemeById("gathering");
            var craft = Enchants.ThemeById("craft");
            Check(gathering != null && MineRows.Concat(ChopRows).All(id => Enchants.RowOf(id)?.Theme == gathering),
                "gathering rows are enchantments of the Gathering theme");
            Check(DurabilityRows.All(id => Enchants.RowOf(id)?.Theme == craft), "durability rows are enchantments of the Craft theme");
            // enchant.durability must no longer be a row, and the percent durability row's owner
            // at index 5, one past the five tiers checked below, must be enchant.unbreakable.
            Check(Enchants.RowOf("enchant.durability") == null && Enchants.RowOf("gear.durability")?.Owners[5]?.Id == "enchant.unbreakable",
                "one «% durability» line: gear.durability, ending in T0 Unbreakable (enchant.durability stays on old items only)");
            // Tier indexes 0 to 4 must all be filled for every tested row.
            Check(all.All(id => Enumerable.Range(0, 5).All(i => Enchants.RowOf(id)?.Tiers[i] != null)), "five enchant tiers each");
            foreach (string id in all)
            {
                Enchants.Row row = Enchants.RowOf(id);
                if (row != null) Line("  " + id + ": " + EnchantLoot.RowName(row));
            }
            // A row name passes only if it contains the # placeholder and is longer than six
            // characters.
            Check(all.All(id =>
            {
                Enchants.Row row = Enchants.RowOf(id);
                string name = row != null ? EnchantLoot.RowName(row) : "";
                return name.Contains("#") && name.Length > 6;
            }), "every line is written from its mechanic, with the number in place");

            // Tabs are indexed by Id, so with a duplicate Id the later tab wins.
            var tab = new Dictionary<string, Enchants.Tab>();
            foreach (Enchants.Tab t in Enchants.Tabs) tab[t.Id] = t;
            Check(Enchants.TabOf(pick)?.Id == "pickaxe" && Enchants.TabOf(battle)?.Id == "axe" && Enchants.TabOf(axe)?.Id == "axe" && Enchants.TabOf(hammer)?.Id == "tool",
                "a pickaxe opens Pickaxes, an axe and a battleaxe Axes, a hammer Tools");
            Check(MineRows.All(id => tab["pickaxe"].Rows.Contains(Enchants.RowOf(id)))
                && ChopRows.All(id => tab["axe"].Rows.Contains(Enchants.RowOf(id)))
                && DurabilityRows.All(id => tab["tool"].Rows.Contains(Enchants.RowOf(id)) && tab["chest"].Rows.Contains(Enchants.RowOf(id))),
                "tabs: mining rows on Pickaxes, woodcutting rows on Axes, durability on Tools and Chests");

            // Forgetting first means only the theme learned next can open tiers. Forgetting again
            // afterwards leaves the player without it for later steps.
            Enchants.Forget(p);
            string read;
            // After learning the gathering theme at level 2, Open must pass for tier index 1 and
            // fail for index 2. The message reads these as T4 open and T3 closed.
            Check(EnchantLoot.Learn(p, "theme:gathering:2", out read) && Enchants.Open(p, Enchants.RowOf("tool.mine-speed"), 1) && !Enchants.Open(p, Enchants.RowOf("tool.mine-speed"), 2),
                "read " + read + ": gathering T5-T4 open, T3 closed");
            Enchants.Forget(p);

            Inventory inventory = p.GetInventory();
            // Both items are made Rare before their rows are applied. Each ApplyRow return value
            // is kept in got as the stat value expected once the item is held.
            Rarity.Set(pick, ItemRarity.Rare);
            Rarity.Set(battle, ItemRarity.Rare);
            var got = new Dictionary<string, float>();
            foreach (string id in MineRows) got[id] = ApplyRow(pick, id);
            foreach (string id in ChopRows) got[id] = ApplyRow(battle, id);
            inventory.AddItem(pick);
            inventory.AddItem(battle);
            p.EquipItem(pick, false);
            // Pauses the coroutine between equipping and reading stats. The same pattern follows
            // every equip or unequip below.
            yield return W(0.3f);

            StatSet stats = new StatSet();
            GearEvaluator.AddStats(stats, p);
            float mineSpeed = Gathering.WorkSpeedFor(WeaponKind.Pickaxes, stats, true, 0);
            float extraOre = stats.Get(Stat.ExtraChance, Subjects.Of(new[] { Subject.Ore }).Slotted());
            float oreDamage = stats.Get(Stat.DamagePct, Subjects.Of(new[] { Subject.VsOre }).Slotted());
            float mineCost = stats.Get(Stat.CostPct, Subjects.Of(new[] { Subject.Mine }));
            float oreOneHit = stats.Get(Stat.OreBlockOneHitChance);
            Line("  pickaxe rows " + string.Join(AgComma, MineRows.Select(id => id + " " + got[id].ToString("0.###"))));
            // Each held-pickaxe stat must be non-zero and match its applied row within 0.001.
            // Mining cost must be negative, so that row lowers stamina cost.
            Check(mineSpeed > 0f && Mathf.Abs(mineSpeed - got["tool.mine-speed"]) < 0.001f, "held pickaxe: mining speed " + mineSpeed.ToString("0.###") + " (Gathering.WorkSpeedFor)");
            Check(extraOre > 0f && Mathf.Abs(extraOre - got["tool.mine-extra-ore"]) < 0.001f, "extra ore chance " + extraOre.ToString("0.###") + " (Gathering.Knock)");
            Check(oreDamage > 0f && Mathf.Abs(oreDamage - got["tool.mine-damage"]) < 0.001f, "damage to ore " + oreDamage.ToString("0.###") + " (Effects)");
            Check(mineCost < 0f && Mathf.Abs(mineCost - got["tool.mine-cost"]) < 0.001f, "mining stamina cost " + mineCost.ToString("0.###") + " (CombatCategories)");
            Check(oreOneHit > 0f && Mathf.Abs(oreOneHit - got["tool.mine-one-hit"]) < 0.001f, "one-hit ore " + oreOneHit.ToString("0.###") + " (Gathering.TryOneHit)");
            // With only the pickaxe held, woodcutting speed and extra-log chance must both be
            // exactly zero.
            Check(Gathering.WorkSpeedFor(WeaponKind.Axes, stats, true, 0) == 0f && stats.Get(Stat.ExtraChance, Subjects.Of(new[] { Subject.Log }).Slotted()) == 0f,
                "the pickaxe gives nothing to woodcutting");
            p.UnequipItem(pick, false);
            p.EquipItem(battle, false);
            yield return W(0.3f);

            stats = new StatSet();
            GearEvaluator.AddStats(stats, p);
            float chopSpeed = Gathering.WorkSpeedFor(WeaponKind.Axes, stats, true, 0);
            float extraLogs = stats.Get(Stat.ExtraChance, Subjects.Of(new[] { Subject.Log }).Slotted());
            float treeDamage = stats.Get(Stat.DamagePct, Subjects.Of(new[] { Subject.VsTree }).Slotted());
            float chopCost = stats.Get(Stat.CostPct, Subjects.Of(new[] { Subject.Chop }));
            float treeOneHit = stats.Get(Stat.TreeOneHitChance);
            // Unlike the pickaxe, only chop speed must be positive here; the other four only have
            // to match their rows.
            Check(Mathf.Abs(chopSpeed - got["tool.chop-speed"]) < 0.001f
                && Mathf.Abs(extraLogs - got["tool.chop-extra-logs"]) < 0.001f
                && Mathf.Abs(treeDamage - got["tool.chop-damage"]) < 0.001f
                && Mathf.Abs(chopCost - got["tool.chop-cost"]) < 0.001f
                && Mathf.Abs(treeOneHit - got["tool.chop-one-hit"]) < 0.001f
                && chopSpeed > 0f,
                "held battleaxe: chop speed " + chopSpeed.ToString("0.###") + ", extra logs " + extraLogs.ToString("0.###") + ", damage to trees " + treeDamage.ToString("0.###")
                + ", chop cost " + chopCost.ToString("0.###") + ", one-hit tree " + treeOneHit.ToString("0.###"));
            p.UnequipItem(battle, false);
            yield return W(0.2f);

            stats = new StatSet();
            GearEvaluator.AddStats(stats, p);
            // With the battleaxe unequipped, woodcutting stats must fall back to zero.
            Check(Gathering.WorkSpeedFor(WeaponKind.Axes, stats, true, 0) == 0f && stats.Get(Stat.ExtraChance, Subjects.Of(new[] { Subject.Log }).Slotted()) == 0f,
                "unequipped: the rows stop");
            foreach (ItemDrop.ItemData item in new[] { hammer, torch, chest })
            {
                float before = item.GetMaxDurability();
                // The existing increase is read before either row is applied, so it excludes both
                // new rows.
                float increased = DurabilityAffixes.Increased(item) + Crafting.MakersDurability(item);
                float flat = ApplyRow(item, "gear.durability-flat");
                float afterFlat = item.GetMaxDurability();
                float pct = ApplyRow(item, "gear.durability");
                float afterPct = item.GetMaxDurability();
                // The flat row is scaled by the existing increase, floored at 0.1. For example,
                // flat 50 with increased 0.2 should add 60 within 0.05. The percent row then
                // rescales the flat result: afterFlat 300, increased 0.2 and pct 0.1 give 300 ×
                // 1.3 / 1.2 = 325.
                bool flatOk = flat > 0f && Mathf.Abs(afterFlat - before - flat * Mathf.Max(0.1f, 1f + increased)) < 0.05f;
                bool pctOk = pct > 0f && Mathf.Abs(afterPct - afterFlat * (1f + increased + pct) / Mathf.Max(0.1f, 1f + increased)) < 0.05f;
                Check(flatOk & pctOk, item.m_dropPrefab.name + ": max durability " + before.ToString("0.#") + " -> +" + flat.ToString("0") + " flat " + afterFlat.ToString("0.#")
                    + " -> +" + (pct * 100f).ToString("0") + "% " + afterPct.ToString("0.#"));
            }
            foreach (ItemDrop.ItemData item in new[] { pick, battle })
            {
                // Only the pickaxe and battleaxe were added to the inventory, and each is removed
                // only if it is still there.
                if (inventory.ContainsItem(item)) inventory.RemoveItem(item);
            }
            yield return W(0.1f);

            // OK only when no Check failed; otherwise it prints the count of failed checks.
            Line("  gatheraffix: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
