/*
 * Coroutine self-tests that drive the game world around a Player and log an ok or FAIL line per
 * check. Each test saves the dev affix rows and god mode, clears the bag, swaps in its own rows
 * with Rows, and restores both at the end. Smelting feeds a smelter and kiln by hand, checks stack
 * cell contents, strikes a copper deposit, disenchants jewels and upgrades an axe through the
 * crafting window. Essence applies essences to upgraded weapons and compares coin weight with and
 * without the purse. HitRock delivers one pickaxe blow for Smelting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // craft1020: smelter and kiln by hand, ore and wood stack cells, chisel against a copper deposit,
        // disenchanting jewels, and the extra level on a smith upgrade.
        internal static IEnumerator Smelting(Player p)
        {
            // ErrStart is paired with ErrStop at the end, whose result is printed as the errors
            // line.
            ErrStart();
            var bad = 0;
            // Local check: a false result adds to bad, which the summary line prints as the
            // failure count.
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok: " : "  FAIL: ") + what);
            }
            // Every object this test instantiates goes here so the final loop can destroy it.
            var spawned = new List<GameObject>();
            // Copied before Rows replaces the dev affixes, and handed back to Rows at the end.
            var kept = new List<Mod>(Progress.DevAffixes);
            var god = p.InGodMode();
            Clear(p);
            Rows(Array.Empty<Mod>());
            p.SetGodMode(true);
            var fwd = Fw(p);
            var side = Vector3.Cross(Vector3.up, fwd);
            var vacuum = VacuumChest.Prefab;
            // Removes kilns, smelters and vacuum chests within 30 m, so product counted near the
            // new stations comes only from them.
            foreach (var nv in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (nv != null && nv.IsValid() && Vector3.Distance(nv.transform.position, p.transform.position) < 30f)
                {
                    if (nv.name.StartsWith("charcoal_kiln") || nv.name.StartsWith("smelter") || vacuum != null && nv.name.StartsWith(vacuum.name))
                    {
                        nv.ClaimOwnership();
                        ZNetScene.instance.Destroy(nv.gameObject);
                    }
                }
            }
            // Drops within 30 m are removed too, so stray copper or coal on the ground cannot
            // inflate the output count.
            foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (drop != null && drop.m_nview != null && drop.m_nview.IsValid() && Vector3.Distance(drop.transform.position, p.transform.position) < 30f)
                {
                    drop.m_nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(drop.gameObject);
                }
            }
            yield return W(0.5f);

            var placed = 0;
            // Each tuple is station prefab, item fed as ore, fuel item (null for the kiln, which
            // takes none) and the product to count.
            var stations = new[] { ("smelter", "CopperOre", "Coal", "Copper"), ("charcoal_kiln", "Wood", (string)null, "Coal") };
            foreach (var (station, ore, fuel, product) in stations)
            {
                // placed++ spreads the stations sideways: the first sits at side * -2.5, the
                // second at side * 2.5, both 6 m ahead, 5 m apart.
                var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(station), Ground(p.transform.position + fwd * 6f + side * (placed++ * 5f - 2.5f)), Quaternion.LookRotation(-fwd));
                spawned.Add(go);
                yield return W(1f);
                var smelter = go.GetComponent<Smelter>();
                // One second per product lets three items finish well inside the 20 s wait below.
                smelter.m_secPerProduct = 1f;
                var inv = p.GetInventory();
                // The inventory needs the ore and fuel before the hand-feed calls below can take
                // them.
                inv.AddItem(ore, 3, 1, 0, 0L, "", false, false);
                if (fuel != null) inv.AddItem(fuel, 6, 1, 0, 0L, "", false, false);
                // The private feed handlers are invoked by reflection with the player as second
                // argument and null for the others.
                var addOre = AccessTools.Method(typeof(Smelter), "OnAddOre");
                var addFuel = AccessTools.Method(typeof(Smelter), "OnAddFuel");
                for (var i = 0; i < 3; i++)
                {
                    addOre.Invoke(smelter, new object[] { null, p, null });
                    yield return W(0.15f);
                }
                if (fuel != null)
                {
                    for (var i = 0; i < 6; i++)
                    {
                        addFuel.Invoke(smelter, new object[] { null, p, null });
                        yield return W(0.15f);
                    }
                }
                // Read after feeding; the check expects exactly 3.
                var queued = smelter.GetQueueSize();
                var waited = 0f;
                var output = 0;
                // Polls once a second for up to 20 s, summing product stacks within 10 m of the
                // station; with nothing queued it never breaks early.
                while (waited < 20f)
                {
                    yield return W(1f);
                    waited++;
                    output = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                        .Where(d => d != null && d.m_itemData.m_dropPrefab != null && d.m_itemData.m_dropPrefab.name == product && Vector3.Distance(d.transform.position, go.transform.position) < 10f)
                        .Sum(d => d.m_itemData.m_stack);
                    if (output >= queued && queued > 0) break;
                }
                // Passes only with 3 queued and at least 3 produced; the queue left is logged but
                // not checked.
                Check(queued == 3 && output >= 3, string.Format("t1407 {0}: queued {1} {2} by hand, {3} out {4} after {5:0} s, queue left {6} (expected 3 in, 3+ out)", station, queued, ore, product, output, waited, smelter.GetQueueSize()));
                yield return Shot("craft1020-" + station, 0.2f);
                Clear(p);
            }

            Check(Logging.IsOre(Template("Grausten")), "t1409 Grausten counts for the ore/bar/stone weight bonus: " + Logging.IsOre(Template("Grausten")));
            // The private FillBrewBoxes is run before the cell lookups below.
            Traverse.Create(typeof(ResourceCells)).Method("FillBrewBoxes").GetValue();
            var stone = ResourceCells.All.Find(b => b.Id == "stone");
            var wood = ResourceCells.All.Find(b => b.Id == "wood");
            Check(stone != null && stone.Items.Contains("Grausten"), "t1409 stone-and-ore stack cells hold Grausten: " + (stone != null && stone.Items.Contains("Grausten")));
            // Lists each required wood absent from the wood cell; if no wood cell exists, all six
            // are listed.
            var missing = new[] { "Wood", "FineWood", "RoundLog", "YggdrasilWood", "Blackwood", "Frostwood" }.Where(w => wood == null || !wood.Items.Contains(w)).ToArray();
            Check(missing.Length == 0, "t1410 wood stack cells hold every wood (Ashlands Blackwood, Deep North Frostwood): missing [" + string.Join(AgComma, missing) + "]");

            var deposit = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("rock4_copper"), Ground(p.transform.position + fwd * 5f - side * 6f), Quaternion.identity);
            spawned.Add(deposit);
            yield return W(1f);
            // Without a MineRock5 under the deposit, the fractured variant is spawned in its
            // place, the whole deposit removed, and the search repeated.
            var rock = deposit.GetComponentInChildren<MineRock5>();
            if (rock == null)
            {
                var fractured = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("rock4_copper_frac"), deposit.transform.position, Quaternion.identity);
                spawned.Add(fractured);
                var depositView = deposit.GetComponent<ZNetView>();
                if (depositView != null && depositView.IsValid())
                {
                    depositView.ClaimOwnership();
                    ZNetScene.instance.Destroy(deposit);
                }
                else
                {
                    UnityEngine.Object.Destroy(deposit);
                }
                yield return W(1f);
                rock = fractured.GetComponentInChildren<MineRock5>();
            }
            if (rock == null)
            {
                Check(false, "t1426 no rock4_copper");
            }
            else
            {
                // HitRock builds the same HitData for both blows, so only the equipped tool
                // differs; the chisel must leave health unchanged and the antler pickaxe must
                // lower it.
                var before = RockHealth(rock);
                yield return HitRock(p, rock, "PT_MagicChisel");
                var chiselled = RockHealth(rock);
                yield return HitRock(p, rock, "PickaxeAntler");
                var after = RockHealth(rock);
                Check(chiselled == before && after < chiselled, string.Format("t1426 copper deposit health {0:0} -> chisel {1:0} -> antler pickaxe {2:0} (expected the chisel to do nothing, the pickaxe to dig)", before, chiselled, after));
            }
            Clear(p);

            var jewel = Give(p, "PT_Jewel_WhisperOfNiflheim");
            if (jewel == null)
            {
                Check(false, "t1430 no unique jewel");
            }
            else
            {
                // Passes only if the jewel can be disenchanted and yields some dust or divine.
                Loot.Disenchant.Returns(jewel, out var dust, out var divine);
                Check(Loot.Disenchant.Can(jewel) && dust + divine > 0, string.Format("t1430 {0}: rarity {1}, can disenchant {2}, returns azurite dust {3}, divine {4}", jewel.m_shared.m_name, Rarity.Of(jewel), Loot.Disenchant.Can(jewel), dust, divine));
                // Uses the first base jewel; passes if it can be disenchanted or is Common, and if
                // Give returns null no check is made.
                var plain = Give(p, Jewels.Bases.Count > 0 ? Jewels.Bases[0].Id : "");
                if (plain != null)
                    Check(Loot.Disenchant.Can(plain) || Rarity.Of(plain) == ItemRarity.Common, string.Format("t1430 base jewel {0} ({1}) still disenchants: {2}", plain.m_shared.m_name, Rarity.Of(plain), Loot.Disenchant.Can(plain)));
            }
            Clear(p);

            // A single flat row of 1 on CraftLevelChance limited to smith equipment, so the chance
            // read below should be full (100%).
            Rows(new[] { new Mod(Stat.CraftLevelChance, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.SmithEquipment } } });
            yield return W(0.5f);
            var axe = Give(p, "AxeBronze");
            var chance = axe != null ? CraftAttributes.ExtraLevelChanceOf(axe.m_shared) : 0f;
            // Logged only; the ExtraLevelChance stat value is not checked.
            Line(string.Format("  t1419 bronze axe counts as smith equipment: {0}, ExtraLevelChance read {1:0.##}", axe != null && CraftEquipment.Has(axe.m_shared, "smith"), Progress.Current.Stats.Get(Stat.ExtraLevelChance)));
            var gui = InventoryGui.instance;
            var recipe = axe != null ? ObjectDB.instance.GetRecipe(axe) : null;
            if (axe == null || gui == null || recipe == null)
            {
                Check(false, "t1419 no bronze axe, recipe or crafting window");
            }
            else
            {
                var player = Traverse.Create(p);
                // The no-cost flag is saved and forced on for the upgrade, then restored after it.
                var noCost = player.Field("m_noPlacementCost").GetValue<bool>();
                player.Field("m_noPlacementCost").SetValue(true);
                // The window's private fields are set as if the axe recipe were chosen as a single
                // upgrade of this axe with variant 0, then DoCrafting runs.
                var window = Traverse.Create(gui);
                window.Field("m_craftRecipe").SetValue(recipe);
                window.Field("m_craftUpgradeItem").SetValue(axe);
                window.Field("m_craftVariant").SetValue(0);
                window.Field("m_multiCrafting").SetValue(false);
                try
                {
                    AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[] { p });
                }
                catch (Exception e)
                {
                    // Reflection wraps thrown exceptions, so the inner exception carries the real
                    // message when present.
                    Line("  upgrading threw " + (e.InnerException ?? e).Message);
                }
                yield return W(0.5f);
                var upgraded = p.GetInventory().GetAllItems().FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name == "AxeBronze");
                // Expects the upgrade step plus the forced extra level to reach quality 3 or more,
                // with the chance at 0.99 or more.
                Check(chance >= 0.99f && upgraded != null && upgraded.m_quality >= 3, string.Format("t1419 extra-quality chance on a smith item {0:0}%: upgrade 1 -> {1} (expected 3+: one extra level on top of the upgrade)", chance * 100f, upgraded != null ? upgraded.m_quality : 0));
                // The upgrade target is cleared so the crafting window does not keep pointing at
                // the axe.
                window.Field("m_craftUpgradeItem").SetValue(null);
                player.Field("m_noPlacementCost").SetValue(noCost);
            }

            Rows(kept.ToArray());
            p.SetGodMode(god);
            Clear(p);
            // Unity's null check skips objects already gone, such as a deposit replaced by its
            // fractured variant.
            foreach (var go in spawned)
            {
                if (go != null)
                {
                    var nv = go.GetComponent<ZNetView>();
                    // Networked objects are destroyed through ZNetScene after claiming ownership;
                    // others by a plain Unity destroy.
                    if (nv != null && nv.IsValid())
                    {
                        nv.ClaimOwnership();
                        ZNetScene.instance.Destroy(go);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(go);
                    }
                }
            }
            Line("  craft1020 failures: " + bad);
            Line("  errors: " + ErrStop());
        }

        // craft1023: essences ascend upgraded weapons without losing damage or durability, and the purse keeps coins weightless.
        internal static IEnumerator Essence(Player p)
        {
            ErrStart();
            var bad = 0;
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok: " : "  FAIL: ") + what);
            }
            var kept = new List<Mod>(Progress.DevAffixes);
            var god = p.InGodMode();
            // Each pair is a weapon and the essence applied to it; every round starts from an
            // empty bag and no rows.
            foreach (var (item, essence) in new[] { ("SwordIron", "PT_BrandModer"), ("StaffFireball", "PT_BrandFader") })
            {
                Clear(p);
                Rows(Array.Empty<Mod>());
                var weapon = Give(p, item);
                if (weapon == null)
                {
                    // A missing weapon is skipped without counting as a failure.
                    Line("  no " + item + ", skipped");
                    continue;
                }
                // Quality 3 at full durability makes the before values those of an upgraded
                // weapon.
                weapon.m_quality = 3;
                weapon.m_durability = weapon.GetMaxDurability();
                Give(p, essence);
                yield return W(0.3f);
                var damage = weapon.GetDamage().GetTotalDamage();
                var durability = weapon.GetMaxDurability();
                // On success note describes the change; otherwise why gives the reason, and the
                // log shows whichever is set.
                var applied = Identify.ApplyIn(p.GetInventory(), essence, weapon, out var note, out var why);
                yield return W(0.3f);
                var damageAfter = weapon.GetDamage().GetTotalDamage();
                var durabilityAfter = weapon.GetMaxDurability();
                Line(string.Format("  {0} q3 + {1}: applied {2} ({3}); quality {4}, damage {5:0.#} -> {6:0.#}, durability {7:0} -> {8:0}", item, essence, applied, note ?? why, weapon.m_quality, damage, damageAfter, durability, durabilityAfter));
                Check(applied, item + ": the essence applies");
                if (applied)
                {
                    // Small margins (0.05 damage, 0.5 durability) absorb rounding; the durability
                    // check is skipped for items that use none.
                    Check(damageAfter + 0.05f >= damage, item + ": damage after ascension not below the upgraded damage before");
                    Check(!weapon.m_shared.m_useDurability || durabilityAfter + 0.5f >= durability, item + ": durability not below");
                }
            }

            Clear(p);
            var purse = new Mod(Stat.MagicPurse, 1f, false);
            Rows(new[] { purse });
            yield return W(1.5f);
            var inv = p.GetInventory();
            var empty = inv.GetTotalWeight();
            inv.AddItem("Coins", 999, 1, 0, 0L, "", false, false);
            yield return W(1.5f);
            var withPurse = inv.GetTotalWeight();
            // The Weightless rule is saved so the finally block restores it even if reading the
            // weight throws.
            var weightless = Gear.Wallet.Weightless;
            float without;
            try
            {
                // With the equipment module on, the rule is replaced by one that weighs every
                // item; otherwise the purse row itself is removed.
                if (Gear.Module.On)
                    Gear.Wallet.Weightless = _ => false;
                else
                    Rows(Array.Empty<Mod>());
                // Forces the bag to recount before the weight is read under the switched rule.
                inv.Changed(false, false);
                without = inv.GetTotalWeight();
            }
            finally
            {
                if (Gear.Module.On)
                    Gear.Wallet.Weightless = weightless;
                else
                    Rows(new[] { purse });
            }
            yield return W(1.5f);
            // Read after the rule comes back with no bag change, so it tests that weightlessness
            // returns without a new item event.
            var back = inv.GetTotalWeight();
            Line(string.Format("  purse ({0}): empty bag {1:0.#}, 999 coins with purse {2:0.#}, counted without {3:0.#}, purse back (no bag change) {4:0.#}", Gear.Module.On ? "equipment window" : "no equipment window", empty, withPurse, without, back));
            // Without must beat withPurse by over 1 to show the coins really weigh; back may
            // exceed withPurse by at most 0.05.
            Check(without > withPurse + 1f, "coins weigh when counted without the purse (the case is real)");
            Check(back <= withPurse + 0.05f, "coins weightless again once the purse is back, with no change in the bag");
            Clear(p);
            Rows(kept.ToArray());
            p.SetGodMode(god);
            yield return W(0.5f);
            Line("  craft1023: " + (bad == 0 ? "OK" : "FAIL (" + bad + ")"));
            Line("  errors: " + ErrStop());
        }

        // One pickaxe blow with the given tool at the first hit area of the rock that still has health.
        private static IEnumerator HitRock(Player p, MineRock5 rock, string tool)
        {
            // The bag is emptied first so the given tool is the one equipped for the blow.
            Clear(p);
            ItemDrop.ItemData item = Give(p, tool);
            if (item != null) p.EquipItem(item, false);
            yield return W(0.3f);
            // Aims at the first hit area that still has health and a collider; with none, the blow
            // lands at the rock's position with no collider.
            MineRock5.HitArea area = rock.m_hitAreas.FirstOrDefault(h => h != null && h.m_health > 0f && h.m_collider != null);
            HitData hit = new HitData
            {
                m_point = area != null ? area.m_collider.bounds.center : rock.transform.position,
                m_dir = p.transform.forward,
                m_toolTier = 0
            };
            // Fixed 60 pickaxe damage at tool tier 0, identical for every tool passed in.
            hit.m_damage.m_pickaxe = 60f;
            hit.m_hitCollider = area != null ? area.m_collider : null;
            hit.SetAttacker(p);
            rock.Damage(hit);
            // Gives the damage time to apply before the caller reads the rock's health.
            yield return W(0.6f);
        }
    }
}
