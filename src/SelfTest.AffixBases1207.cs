/*
 * Runs one in-game check pass for a given player as an iterator that does all its work on the
 * first step and yields nothing. It builds items, inventories, a smelter copy and creatures, then
 * drives the loot, gem, anvil, smelter and defence code on them and tallies the results. ErrStart
 * and the acBad reset open the pass, and the closing line reports acBad together with ErrStop's
 * result, so every check has to run between those two calls. Several values live in static fields
 * of the partial class rather than in locals: gem, the alloy definitions, furnace and present.
 * Every world object it places is destroyed once it has been checked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Splatform;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator AffixBases1207(Player p)
        {
            // Resetting acBad here matters because the summary line prints "OK" only when it is
            // still zero at the end.
            ErrStart(); acBad = 0;
            var db = ObjectDB.instance;
            // a is the raw value stored in the implicit, b the value expected at item level 19,
            // low the value expected after the Elder brand, and high the value expected at item
            // level 97.
            var cases = new (string prefab, string stat, int a, int b, int low, int high)[]{
                ("KnifeFlint","base-crit-chance",18,14,16,19),("ArmorRagsChest","base-health-regen",12,20,22,27)};
            for (int n = 0; n < cases.Length; n++) {
                var g = cases[n];
                // The prefab name doubles as the envelope Guid, so the brand message identifies
                // which case failed.
                string guid = g.prefab;
                var it = NewItem(g.prefab);
                var e = new PassiveTree.Loot.GearEnvelope{Guid = guid, Origin = "loot", ItemLevel = 18};
                e.Write(it);
                // This stores, for example, "base-crit-chance:18". It is passed by ref to
                // ExpectImplicit, so each later expectation starts from whatever the previous call
                // left in it.
                string stored = g.stat + ":" + g.a;
                it.m_customData["pt.implicit"] = stored;
                // The first expectation is the stored value times the slot multiplier.
                // Mathf.RoundToInt sends halves to the even integer, so a hypothetical 18 × 1.25 =
                // 22.5 would expect 22.
                int implicitValue = Mathf.RoundToInt(g.a * PassiveTree.Loot.LootRoller.SlotMult(PassiveTree.Loot.ItemTags.Of(it)));
                ExpectImplicit(implicitValue, ref stored);
                // Rewriting the same envelope with only the item level changed isolates level
                // scaling from the rest of the stored data.
                e.ItemLevel = 19;
                e.Write(it);
                ExpectImplicit(g.b, ref stored);
                Ac(PassiveTree.Loot.ItemAscension.Apply("PT_BrandElder", it, out var applyWhy), guid + " brand: " + applyWhy);
                ExpectImplicit(g.low, ref stored);
                e.ItemLevel = 97;
                e.Write(it);
                ExpectImplicit(g.high, ref stored);
            }
            // The gem is kept in a static field, and its Def.Takes is reused by the damage filter
            // check below.
            gem = new PassiveTree.Gems.Node{Gem = new PassiveTree.Gems.GemInstance{Def = PassiveTree.Gems.GemCatalog.Find("spell-blade-vortex"), Rank = 1}};
            Ac(gem.Def.IsSpell && PassiveTree.Gems.SkillReach.Ghostly(gem.Def) &&
               PassiveTree.Gems.GemCast.Tags(gem).HasFlag(HitTag.Ethereal) &&
               PassiveTree.Gems.GemCatalog.Value(gem.Def, "share") == 1, "every Blade Vortex hit is an ethereal spell at full weapon share");
            // The expectation is that Keep leaves fire 8 and the GbClear blunt value untouched
            // while the 50 chop is cleared to 0.
            var blades = new HitData.DamageTypes{m_fire = 8f, m_blunt = GbClear, m_chop = 50f};
            PassiveTree.Gems.StaffSpells.Keep(ref blades, gem.Def.Takes);
            Ac(blades.m_fire == 8 && blades.m_blunt == GbClear && blades.m_chop == 0,
               "blades retain elemental and physical weapon damage");
            var legacy = NewItem("PT_StaffBloodSeal");
            // Binding a clone leaves legacy unchanged, and later checks brand and inspect legacy
            // itself.
            var old = legacy.Clone();
            old.m_customData["pt.born"] = "1";
            BloodStaffBases.Bind(old, false);
            Ac(old.m_shared.m_damages.m_blunt == 0 &&
               !Implicits.Ranges(old).ContainsKey("caster-spell-damage") &&
               legacy.m_shared.m_damages.m_blunt > 0,
               "legacy blood staff keeps its own base and implicit");
            // A 4×2 grid holds both staffs. SetPos(0) rewinds the package so Load reads from the
            // start rather than from the end that Save left.
            var oldInv = new Inventory("legacy", null, 4, 2);
            oldInv.AddItem(legacy.Clone()); oldInv.AddItem(old.Clone());
            var savedInventory = new ZPackage(); oldInv.Save(savedInventory); savedInventory.SetPos(0);
            var reloadedInventory = new Inventory("reload", null, 4, 2); reloadedInventory.Load(savedInventory);
            // Exactly one reloaded staff must count as current, with blunt 10, and the other must
            // keep blunt 0. The message lists each one for diagnosis.
            Ac(reloadedInventory.GetAllItems().Count == 2 &&
               reloadedInventory.GetAllItems().All(x => Identify.Current(x)
                   ? x.m_shared.m_damages.m_blunt == 10
                   : x.m_shared.m_damages.m_blunt == 0) &&
               reloadedInventory.GetAllItems().Count(Identify.Current) == 1,
               "new and old versions of the same staff survive an inventory round trip: " +
               string.Join(AgComma, reloadedInventory.GetAllItems().Select(x =>
                   (Identify.Current(x) ? "new " : "old ") +
                   x.m_shared.m_damages.m_blunt)));
            // An envelope at item level 300 with no affixes serves as the base for the forging
            // checks.
            var forged = RcFresh("SwordIron");
            new PassiveTree.Loot.GearEnvelope { Guid = "qa", ItemLevel = 300, Origin = "selftest" }
                .Write(forged);
            var tier = new[] { "PT_GlyphTempering", "PT_GlyphLastHeat" };
            foreach (var glyph in tier) {
                // Each glyph works on its own clone with potential set to 100/100, so forged keeps
                // zero affixes for the conflict check. The fixed seed keeps the rolls repeatable.
                var any = forged.Clone();
                PassiveTree.RunicCraft.Potential.Set(any, 100, 100);
                var o = PassiveTree.RunicCraft.Craft.Apply(
                    PassiveTree.RunicCraft.Craft.Prepare(any, new[]{glyph,"PT_AlloyWarSteel"}, 3, RcPlain),
                    any, RcPlain, new System.Random(72));
                Ac(o.Done && PassiveTree.Loot.GearEnvelope.Of(any).Affixes.Count == 6, glyph + " forges six new affixes: " + o.Why);
            }
            // Both tier glyphs together must fail Prepare, and the failed plan must not apply. The
            // affix count of 0 shows the item was left unchanged.
            var badTier = PassiveTree.RunicCraft.Craft.Prepare(forged, tier, 3, RcPlain);
            Ac(!badTier.Ok && !PassiveTree.RunicCraft.Craft.Apply(badTier, forged, RcPlain, new System.Random(3)).Done &&
               PassiveTree.Loot.GearEnvelope.Of(forged).Affixes.Count == 0,
               "conflicting tier glyphs leave the item intact");
            // Eight active alloys and three retired ones are expected. The retired ones are each
            // checked in the loop further down.
            var stock = PassiveTree.RunicCraft.Defs.ActiveAlloys.ToList();
            var retired = PassiveTree.RunicCraft.Defs.Alloys.Where(a => a.Retired).ToList();
            Ac(stock.Count == 8 && retired.Count == 3, "the anvil has eight active alloys");
            // These static fields are read later by the enchantment theme, smelter and Halls
            // checks.
            elemental = PassiveTree.RunicCraft.Defs.Alloy("PT_AlloyThunderCopper");
            ancestral = PassiveTree.RunicCraft.Defs.Alloy("PT_AlloyAncestral");
            fire = PassiveTree.RunicCraft.Defs.Alloy("PT_AlloyEmberSteel");
            frost = PassiveTree.RunicCraft.Defs.Alloy("PT_AlloyRimeSteel");
            wayfarer = PassiveTree.RunicCraft.Defs.Alloy("PT_AlloyWayfarer");
            Ac(PassiveTree.Loot.LootCatalog.Affixes.All(AlloyUnionCovers) &&
               PassiveTree.RunicCraft.Enchants.ThemeById("fire").Alloy == fire &&
               PassiveTree.RunicCraft.Enchants.ThemeById("travel").Alloy == wayfarer,
               "alloy unions cover all matching affixes and preserve enchantment themes");
            // The smelter component of the prefab supplies the conversion list for the retired-ore
            // check and serves as the template for the world copy below.
            furnace = ZNetScene.instance.GetPrefab("smelter").GetComponent<Smelter>();
            Ac(stock.All(Smeltable), "all eight active alloys are smeltable");
            foreach (var alloy in retired)
            {
                var vein = PassiveTree.RunicCraft.Veins.OfOre(alloy.Ore);
                // Each retired alloy's vein is spawned five units above the player, and the check
                // expects it to come up inactive.
                var source = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(vein.Id),
                    p.transform.position + Vector3.up * 5, Quaternion.identity);
                // Chances(id, 0)?.Any(...) != true treats a null table the same as a table without
                // the retired ore, so either result passes that part.
                Ac(db.GetItemPrefab(alloy.Ore) && db.GetItemPrefab(alloy.Id) &&
                   !source.activeSelf &&
                   !furnace.m_conversion.Any(c => c.m_from.name == alloy.Ore) &&
                   !PassiveTree.RunicCraft.Defs.StockIds.Contains(alloy.Id) &&
                   !PassiveTree.RunicCraft.Defs.Stockable(alloy.Id) &&
                   !PassiveTree.RunicCraft.Craft.Prepare(forged, new[] { alloy.Id }, 1, RcPlain).Ok &&
                   new[]{"CopperOre","IronScrap","TinOre","FlametalOreNew","FlametalOre"}.All(
                       id => PassiveTree.RunicCraft.OreBonus.Chances(id, 0)?.Any(row => row.Ore == alloy.Ore) != true),
                   alloy.Id + " has saved prefabs but no active vein, bonus drop, smelting recipe or anvil slot");
                ZNetScene.instance.Destroy(source);
            }
            // This world copy of the smelter receives queued ore and ZDO state, which mimics a
            // smelter saved before the alloys were retired.
            var residue = UnityEngine.Object.Instantiate(furnace,
                p.transform.position + Vector3.up * 5, Quaternion.identity);
            // The queue order is fire ore, copper, frost ore, so copper sits at index 1.
            residue.QueueOre(fire.Ore, false); residue.QueueOre("CopperOre", false); residue.QueueOre(frost.Ore, false);
            var worked = residue.m_nview.GetZDO();
            // The check later expects 1207 under index 0, meaning copper's entry must move up once
            // the retired ore ahead of it leaves the queue.
            worked.Set("pt.work.queue.1", 1207L);
            // Two units of the wayfarer ore pending for output are expected to come back as
            // exactly two finished bars.
            worked.Set(ZDOVars.s_spawnOre, wayfarer.Ore);
            worked.Set(ZDOVars.s_spawnAmount, 2);
            // Snapshotting every existing ItemDrop lets the spawned list hold only the drops this
            // smelter update produces.
            present = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .ToHashSet();
            // UpdateSmelter runs before SpawnProcessed. Afterwards only copper may remain queued,
            // and one fire ore and one frost ore must be handed back.
            residue.UpdateSmelter(); residue.SpawnProcessed();
            var spawned = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(x => !present.Contains(x)).ToList();
            Ac(residue.GetQueueSize() == 1 && residue.GetQueuedOre() == "CopperOre" &&
               worked.GetLong("pt.work.queue.0", 0) == 1207 &&
               spawned.Sum(ReturnedFireOre) == 1 &&
               spawned.Sum(ReturnedFrostOre) == 1 &&
               spawned.Sum(FinishedBars) == 2,
               "a saved smelter returns retired ore and finished bars and keeps the active queue and credit");
            // The spawned drops and the smelter copy are removed so they do not leak into later
            // checks.
            foreach (var item in spawned) ZNetScene.instance.Destroy(item.gameObject);
            ZNetScene.instance.Destroy(residue.gameObject);
            // At level 320 the Halls pool must contain no retired material. The old frost and
            // wayfarer ids must map to the elemental and ancestral alloys.
            Ac(PassiveTree.Encounters.Halls.HallsBoons.Pool(320)
                   .All(c => !PassiveTree.RunicCraft.Defs.RetiredMaterial(c.Id)) &&
               PassiveTree.Encounters.Halls.HallsBoons.CurrentCurrency(frost.Id) == elemental.Id &&
               PassiveTree.Encounters.Halls.HallsBoons.CurrentCurrency(wayfarer.Id) == ancestral.Id,
               "Halls drop only active alloys and honour old promises with the corresponding alloy");
            var flint = NewItem("KnifeFlint");
            var blackMetal = NewItem("KnifeBlackMetal");
            var plain = NewItem("KnifeSkollAndHati");
            // Refreshing both items before comparing levels means the comparison uses their
            // current computed state.
            Refresh(legacy); Refresh(flint);
            // A null reason is shown as "applied".
            Ac(PassiveTree.Loot.ItemAscension.Apply("PT_BrandModer", legacy, out var plainsWhy), "Plains brand: " + (plainsWhy ?? "applied"));
            Refresh(legacy); Refresh(blackMetal);
            Ac(PassiveTree.Loot.CraftLevel.Of(legacy) == PassiveTree.Loot.CraftLevel.Of(blackMetal),
               "equal Plains level");
            var shield = NewItem("StaffShield");
            Refresh(shield); Refresh(plain);
            Ac(PassiveTree.Loot.CraftLevel.Of(shield) == PassiveTree.Loot.CraftLevel.Of(plain), "equal Mistlands level");
            // This reads the spell of the legacy staff after the Plains brand, and it must be a
            // Ward shape that also counts for primary melee.
            var blood = PassiveTree.Gems.StaffSpells.Of(legacy);
            Ac(blood != null && blood.Shape == PassiveTree.Gems.StaffSpells.Shape.Ward &&
               StaffMelee.Provider.Applies(legacy, null), "Blood Ward gem and primary melee");
            // The count of eight matches the eight ward kinds looped over below.
            Ac(PassiveTree.Loot.LootDrops.GearShared(320, go => MagicShield.IsBase(go.name)).Count == 8,
               "all eight wards appear in ordinary eligible equipment loot");
            var shieldLocal = PassiveTree.Loot.LootCatalog.Find("shield.local-armour-to-rune-shield");
            var shieldMagic = PassiveTree.Loot.LootCatalog.Find("shield.magic-level");
            var mageCast = PassiveTree.Loot.LootCatalog.Find("armour.rune-cast-speed");
            var ironLife = PassiveTree.Loot.LootCatalog.Find("tree.maxhealthpct.a0");
            var mageTags = PassiveTree.Loot.ItemTags.Of(NewItem("ArmorMageChest"));
            var ironTags = PassiveTree.Loot.ItemTags.Of(NewItem("ArmorIronChest"));
            // Each roll must fit its own armour's tags at level 320 and fail on the other armour's
            // tags.
            Ac(mageCast.Fits(mageTags, 320) && !mageCast.Fits(ironTags, 320) &&
               ironLife.Fits(ironTags, 320) && !ironLife.Fits(mageTags, 320),
               "mage and heavy armour have separate caster and durability rolls");
            foreach (var kind in new[]{"Amber","ElderEye","Mire","Crystal","Briar","Seeker","Ember","Norn"}) {
                var item = NewItem("PT_" + kind + "Ward");
                // Only an enabled recipe whose output prefab name matches the ward's drop prefab
                // counts. The ?. calls keep the message printable when no recipe is found.
                var recipe = db.m_recipes.FirstOrDefault(r => item != null && r.m_item &&
                    r.m_item.name == item.m_dropPrefab.name && r.m_enabled);
                Ac(item != null &&
                   EquipmentDefences.ShieldKindOf(item) == PassiveTree.ShieldKind.Magic && recipe != null,
                   "magic shield recipe: " + kind + " " + recipe?.m_craftingStation?.m_name + " " +
                   recipe?.m_minStationLevel + " (" + (recipe == null ? "" : string.Join(AgComma,
                       recipe.m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount))) +
                   ") ilvl " + PassiveTree.Loot.CraftLevel.Of(item));
                if (item == null) continue;
                // A clone marked pt.born stands in for an item made before the rework, and it must
                // not gain the recharge implicit.
                var pre = item.Clone();
                pre.m_customData["pt.born"] = "1";
                Ac(!Implicits.Ranges(pre).ContainsKey(MagicShield.Recharge.Id),
                   kind + " pre-rework item does not gain a new implicit");
                int level = PassiveTree.Loot.CraftLevel.Of(item);
                // The level must be the first one at which Since holds. For example, level 5
                // passes only if Since(5) is true and Since(4) is false, and level 1 needs only
                // Since(1).
                Ac(Since(level) && (level == 1 || !Since(level - 1)), kind + " loot respects its biome ilvl");
                var context = new PassiveTree.Loot.LootDrops.Context{Level = level,
                    Source = "creature"};
                // One rare gear reward is materialized with a fixed seed. Single() throws unless
                // exactly one item comes back.
                var dropped = PassiveTree.Loot.LootDrops.Materialize(context,
                    new List<PassiveTree.Loot.LootDrops.Reward>{new PassiveTree.Loot.LootDrops.Reward{Prefab
                        = item.m_dropPrefab, Gear = true, Rarity = ItemRarity.Rare, Stack
                        = 1}}, new System.Random(1207)).Single();
                var env = PassiveTree.Loot.GearEnvelope.Of(dropped);
                Ac(env != null && env.ItemLevel == level && env.Affixes.Count >= 3 &&
                   Implicits.Value(dropped, MagicShield.Recharge) > 0 &&
                   PassiveTree.Loot.ItemSockets.CanHave(dropped) &&
                   PassiveTree.Loot.ItemQuality.Applies(dropped) &&
                   PassiveTree.RunicCraft.Potential.Eligible(dropped) &&
                   PassiveTree.Loot.BossSigils.SlotOf(dropped) == PassiveTree.Loot.BossSigils.Slot.MagicShield &&
                   PassiveTree.RunicCraft.Enchants.Rows.Any(row => Enchantable(dropped, row)),
                   kind + " rare loot supports implicits, quality, anvil, sigils and enchantments");
                // Norn is skipped because it is the reference that the other wards brand toward,
                // as the UpgradeRef check shows.
                if (kind != "Norn") {
                    float oldBlock = item.GetBaseBlockPower(1);
                    int oldImplicit = Implicits.Value(item, MagicShield.Recharge);
                    // Item2 of the range is the implicit's upper bound. Branding must raise that
                    // bound while the current value must not drop.
                    int maxImplicit = Implicits.Ranges(item)[MagicShield.Recharge.Id].Item2;
                    var oldDef = EquipmentDefences.Own(item, 1, -1f);
                    var okBrand = PassiveTree.Loot.ItemAscension.Apply("PT_BrandFader", item, out var brandWhy);
                    var next = PassiveTree.Loot.ItemAscension.UpgradeRecipe(item);
                    Ac(okBrand && item.GetBaseBlockPower(1) > oldBlock &&
                       EquipmentDefences.Own(item, 1, -1f).RuneShield > oldDef.RuneShield &&
                       Implicits.Value(item, MagicShield.Recharge) >= oldImplicit &&
                       Implicits.Ranges(item)[MagicShield.Recharge.Id].Item2 > maxImplicit &&
                       PassiveTree.Loot.ItemAscension.UpgradeRef(item) == "PT_NornWard" &&
                       next != null && next.m_item.gameObject.name == item.m_dropPrefab.name,
                       kind + " brand uses the magic shield reference and raises block, rune shield and implicit (" + brandWhy + ")");
                }
                var tags = PassiveTree.Loot.ItemTags.Of(item);
                // Exactly two affixes may roll on a ward, and each must have tiers. The
                // spell-level affix opens at level 181 and not at 180.
                var roll = PassiveTree.Loot.LootCatalog.Affixes.Where(a => RollsOn(a, tags)).ToArray();
                Ac(roll.Length == 2 && roll.All(a => HasTiers(a, tags)) &&
                   !shieldMagic.Fits(tags, 180) && shieldMagic.Fits(tags, 181),
                   kind + " two exclusive affixes and spell level gate");
                var defBefore = EquipmentDefences.Own(item, 1, -1f);
                // The envelope holds only the T1 conversion affix, so any defence change can be
                // traced to that one affix.
                new PassiveTree.Loot.GearEnvelope{Guid = kind, Origin = "selftest", ItemLevel = 1,
                    Affixes = {PassiveTree.Loot.LootRoller.Rematerialize(shieldLocal,
                        shieldLocal.Tier("T1"), tags, new System.Random(72))}}.Write(item);
                var defAfter = EquipmentDefences.Own(item, 1, -1f);
                // Armour must fall and rune shield must rise by the same amount, within 0.01. For
                // example, 40/10 becoming 30/20 keeps the total at 50.
                Ac(shieldLocal.Fits(tags, 1) && defAfter.Armour < defBefore.Armour && defAfter.RuneShield > defBefore.RuneShield &&
                   Mathf.Abs((defAfter.Armour + defAfter.RuneShield) - (defBefore.Armour + defBefore.RuneShield)) < 0.01f,
                   kind + " conversion spends local armour for rune shield");
                var tiers = new PassiveTree.Loot.GearEnvelope{Guid = kind, ItemLevel = 1};
                // The conversion affix is the fallback when no roll matched, so the tier check
                // always has an affix to work on.
                tiers.Affixes.Add(PassiveTree.Loot.LootRoller.Rematerialize(roll.FirstOrDefault() ?? shieldLocal,
                    (roll.FirstOrDefault() ?? shieldLocal).Tier("T1"), tags, new System.Random(73)));
                // Called with -1 as the level, the check expects the envelope's saved item level
                // of 1 to stop T1 from tiering up.
                Ac(!PassiveTree.Loot.LootRoller.TierUpAt(tiers, 0, tags, -1, new System.Random(74), false) &&
                   tiers.Affixes[0].Tier == "T1", kind + " tier cap uses saved ilvl");
            }
            foreach (var name in new[]{"Troll","Bonemass"}) {
                // Each foe spawns GbClear units to the player's right, facing back toward the
                // player. A failed spawn is counted as a failure and the loop moves on.
                var foe = TrSpawn(name, p.transform.position + Vector3.right * GbClear, -Vector3.right);
                if (!foe) { Ac(false, "missing " + name); continue; }
                try {
                    float armour = foe.GetBodyArmor();
                    var plainHit = new HitData(); plainHit.m_damage.m_blunt = 50f;
                    var plainTypes = plainHit.m_damage;
                    // The plain hit takes the creature's full body armour.
                    CreatureArmour.Apply(ref plainTypes, armour);
                    var counter = plainHit; HitFlags.Set(counter, 65536);
                    var counterTypes = counter.m_damage;
                    // The flagged copy takes armour scaled by ArmourShare, and more blunt damage
                    // must get through than for the plain hit.
                    CreatureArmour.Apply(ref counterTypes, armour * EnchantZero.ArmourShare(counter));
                    Ac(armour > 0 && counterTypes.m_blunt > plainTypes.m_blunt,
                       $"{name} armour={armour:0.##} plain={plainTypes.m_blunt:0.##} counter={counterTypes.m_blunt:0.##}");
                } finally { ZNetScene.instance.Destroy(foe.gameObject); }
            }
            // Reports the number of failures, or "OK", together with ErrStop's result. ErrStop
            // closes the window that ErrStart opened.
            Line("  " + "affixbases1207"
                + ": " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; " + "errors" + ": " + ErrStop()); yield break;
        }
    }
}
