/*
 * Runs an end-to-end self-test of enchanting against a live player as a coroutine. It checks the
 * enchantment row catalogue and its tab and item filters, scroll prefabs and drop rules, affix
 * counts from rolls and forging, learning from scrolls, applying, removing and sealing
 * enchantments and what they cost, the effects of boss rows on worn gear, and the Enchant window
 * at a Runecarver Table. Every assertion goes through the local Check, which writes an OK or FAIL
 * line and counts failures in `bad`. The steps share one player's learned knowledge, inventory and
 * auto-pickup setting, so their order matters: calls to Forget, LearnTheme, LearnAll and LearnBoss
 * set the knowledge each later block expects. The end undoes most of it by forgetting, removing
 * made items and leftover dust, and printing the failure count.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Being an iterator, none of the body runs until the caller starts enumerating it. Each
        /// yield hands control back, so checks placed after a yield read state that built up while
        /// the test was paused: drops, pickups, equipment and the crafting UI.
        /// </summary>
        private static IEnumerator Enchanting(Player p)
        {
            ErrStart();
            // Failed checks add to this counter, and passed ones leave it alone, so zero at the
            // end means every check passed.
            int bad = 0;

            // Writes one indented result line, OK or FAIL followed by the text. A false result
            // also increments `bad`, which the closing summary reports.
            void Check(bool ok, string line)
            {
                Line("  " + (ok ? "OK  " : "FAIL  ") + line);
                if (!ok)
                    bad++;
            }

            // Each row keeps its tiers in Tiers, indexed from the weakest: index 0 is T5, index 4
            // is T1, and index 5 holds T0. For example, index 3 is reported as "T2" further down.
            var rows = PassiveTree.RunicCraft.Enchants.Rows;
            // Needs at least 40 rows in total. The counts in the message are only for reading:
            // boss rows are those with a Boss set, and T0 rows are those whose slot 5 is filled.
            Check(rows.Count >= 40, "enchantment rows: " + rows.Count
                + " (prefix " + rows.Count(r => r.Place == PassiveTree.Loot.LootCatalog.Place.Prefix)
                + ", suffix " + rows.Count(r => r.Place == PassiveTree.Loot.LootCatalog.Place.Suffix)
                + ", boss " + rows.Count(r => r.Boss != null)
                + ", T0 " + rows.Count(r => r.Tiers[5] != null) + ")");
            Line("  themes: " + string.Join(AgComma, PassiveTree.RunicCraft.Enchants.Themes.Select(th => th.Id)));
            // A row passes if its definition has no special tier. If it has one, slot 5 must be
            // filled, which is how a special tier appears as T0.
            Check(rows.All(r => r.Def.Tiers.All(t => !t.Special) || r.Tiers[5] != null), "every special tier shows as T0");
            // Boss rows are exempt here. For the other rows, slots 0 to 4 (T5 to T1) must all be
            // filled.
            Check(rows.All(r => r.Boss != null || Enumerable.Range(0, 5).All(i => r.Tiers[i] != null)), "ordinary rows have all five tiers");
            // Passing a null item to OnTab asks only whether the row belongs to the tab, with no
            // item to filter by.
            foreach (PassiveTree.RunicCraft.Enchants.Tab tab in PassiveTree.RunicCraft.Enchants.Tabs)
                Line("  tab " + tab.Id + ": " + rows.Count(r => PassiveTree.RunicCraft.Enchants.OnTab(r, tab, null)) + " rows");
            Check(PassiveTree.RunicCraft.Enchants.Tabs.All(t => rows.Any(r => PassiveTree.RunicCraft.Enchants.OnTab(r, t, null))), "every item tab has enchantments");

            PassiveTree.RunicCraft.Enchants.Row armourRow = PassiveTree.RunicCraft.Enchants.RowOf("armour.local-armour");
            PassiveTree.RunicCraft.Enchants.Row evasionRow = PassiveTree.RunicCraft.Enchants.RowOf("armour.local-evasion");
            PassiveTree.RunicCraft.Enchants.Row runeShieldRow = PassiveTree.RunicCraft.Enchants.RowOf("armour.local-rune-shield");
            // Tabs are looked up by id from here on. ToDictionary throws if two tabs share an id,
            // and byId["…"] throws for an id that no tab has.
            Dictionary<string, PassiveTree.RunicCraft.Enchants.Tab> byId = PassiveTree.RunicCraft.Enchants.Tabs.ToDictionary(t => t.Id);
            PassiveTree.RunicCraft.Enchants.Row[] trio = { armourRow, evasionRow, runeShieldRow };

            // True when the chest tab, for this item, lists `row` and none other of the three.
            bool OnlyThis(ItemDrop.ItemData item, PassiveTree.RunicCraft.Enchants.Row row)
            {
                // Holds only when, for each of the three rows, "listed on the chest tab for this
                // item" matches "is the given row". For an iron chest and armourRow: armour true
                // == true, evasion false == false, rune shield false == false, so the result is
                // true.
                return trio.All(r => PassiveTree.RunicCraft.Enchants.OnTab(r, byId["chest"], item) == (r == row));
            }

            // The null test comes first, so a row that RowOf did not find fails the check instead
            // of reaching OnTab. With no item given, each of the three rows must appear on the
            // helmet, chest and legs tabs.
            Check(trio.All(r => r != null) && new[] { "helmet", "chest", "legs" }.All(id => trio.All(r => PassiveTree.RunicCraft.Enchants.OnTab(r, byId[id], null))), "armour, evasion and rune shield rows on the helmet, chest and legs tabs");
            // Where(ContainsKey) skips weapon and shield tab ids that do not exist, so only the
            // tabs that exist are required to leave out the three defence rows.
            Check(trio.All(r => new[] { "axe", "bow", "staff", "shield" }.Where(id => byId.ContainsKey(id)).All(id => !PassiveTree.RunicCraft.Enchants.OnTab(r, byId[id], null))), "local defence rows stay off weapons and shields");
            // The same chest tab gives a different result per base item, so the base type alone
            // decides which one of the three local defence rows is offered.
            Check(OnlyThis(RcFresh("ArmorIronChest"), armourRow), "an armour chest lists only item armour");
            Check(OnlyThis(RcFresh("ArmorLeatherChest"), evasionRow), "an evasion chest lists only item evasion");
            Check(OnlyThis(RcFresh("ArmorMageChest"), runeShieldRow), "a rune shield chest lists only item rune shield");
            // Tiers[4] is T1. This only prints the T1 ranges and each row's text, with "#" as the
            // value, for inspection.
            Line("  evasion T1 " + evasionRow.Tiers[4].Min + "-" + evasionRow.Tiers[4].Max
                + ", rune shield T1 " + runeShieldRow.Tiers[4].Min + "-" + runeShieldRow.Tiers[4].Max
                + ": " + PassiveTree.RunicCraft.Enchants.Line(evasionRow.Def, "#", false)
                + " / " + PassiveTree.RunicCraft.Enchants.Line(runeShieldRow.Def, "#", false));
            // The null-conditional chain turns a prefab, component, icon or texture that cannot be
            // found into null, and null == 64 is false. Such a case fails the check instead of
            // throwing.
            Check(PassiveTree.RunicCraft.EnchantLoot.Prefabs.All(id => ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon()?.texture?.width == 64),
                "three scrolls with their own 64 px icons: " + string.Join(AgComma, PassiveTree.RunicCraft.EnchantLoot.Prefabs.Select(id => id + " " + ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon()?.name)));
            // The prefix of the scroll key picks the prefab: "boss:…" gives the boss scroll,
            // "t0:…" the exalted scroll, and "theme:<id>:<level>" the ordinary scroll.
            Check(PassiveTree.RunicCraft.EnchantLoot.PrefabFor("boss:Eikthyr") == "PT_EnchantScrollBoss"
                && PassiveTree.RunicCraft.EnchantLoot.PrefabFor("t0:gear.max-health") == "PT_EnchantScrollExalted"
                && PassiveTree.RunicCraft.EnchantLoot.PrefabFor("theme:fire:2") == "PT_EnchantScroll", "boss, T0 and theme scrolls use their own items");

            PassiveTree.RunicCraft.Enchants.Row durabilityRow = PassiveTree.RunicCraft.Enchants.RowOf("gear.durability");
            // Owners[5] is the definition behind the T0 slot. Unbreakable must sit there, and must
            // not have a row of its own under "enchant.durability".
            Check(durabilityRow != null && durabilityRow.Owners[5]?.Id == "enchant.unbreakable" && PassiveTree.RunicCraft.Enchants.RowOf("enchant.durability") == null, "durability row ends in T0 Unbreakable");
            // Three prefixes plus three suffixes caps an item at six affixes, which the roll
            // histogram and forging checks below depend on.
            Check(PassiveTree.Loot.LootCatalog.MaxPrefixes == 3 && PassiveTree.Loot.LootCatalog.MaxSuffixes == 3, "affix places " + PassiveTree.Loot.LootCatalog.MaxPrefixes + "/" + PassiveTree.Loot.LootCatalog.MaxSuffixes);

            // byCount[n] counts rolls that produced n affixes. Clamp sends any count above 7 to
            // slot 7 instead of indexing out of range. The fixed seed 5 makes the 1500 rolls
            // repeat exactly from run to run.
            int[] byCount = new int[8];
            System.Random rng = new System.Random(5);
            for (int roll = 0; roll < 1500; roll++)
            {
                ItemDrop.ItemData rolled = RcFresh("SwordIron");
                PassiveTree.Loot.LootRoller.Generate(rolled, 100, ItemRarity.Rare, 0f, rng, "creature", out _);
                // An item with no envelope counts as zero affixes and lands in slot 0.
                int count = PassiveTree.Loot.GearEnvelope.Of(rolled)?.Affixes.Count ?? 0;
                byCount[Mathf.Clamp(count, 0, 7)]++;
            }
            // Passes only if rare rolls stay between 3 and 6 affixes and reach both ends. Counts
            // of 4 and 5 are printed but not required.
            Check(byCount[3] > 0 && byCount[6] > 0 && byCount[7] == 0 && byCount[2] == 0, "rare drops by count 3/4/5/6: " + byCount[3] + "/" + byCount[4] + "/" + byCount[5] + "/" + byCount[6]);

            ItemDrop.ItemData forged = RcFresh("SwordIron");
            // Plain anvil forging with no glyphs must fill all six places. In the next call, the
            // three-knots glyph must limit the result to four affixes, two of them prefixes.
            PassiveTree.RunicCraft.Craft.Outcome forging = RcDo(forged, 3, RcPlain, System.Array.Empty<string>());
            Check(forging.Done && PassiveTree.Loot.GearEnvelope.Of(forged).Affixes.Count == 6, "anvil forging gives 6: " + PassiveTree.Loot.GearEnvelope.Of(forged)?.Affixes.Count);
            ItemDrop.ItemData knotted = RcFresh("SwordIron");
            RcDo(knotted, 4, RcPlain, new[] { "PT_GlyphThreeKnots" });
            Check(PassiveTree.Loot.GearEnvelope.Of(knotted)?.Affixes.Count == 4 && PassiveTree.Loot.GearEnvelope.Of(knotted).Count(PassiveTree.Loot.LootCatalog.Place.Prefix) == 2, "three knots gives 2+2");

            // Called before the learning checks so that the theme levels read below come only from
            // the scrolls this block reads.
            PassiveTree.RunicCraft.Enchants.Forget(p);
            PassiveTree.RunicCraft.Enchants.Theme fire = PassiveTree.RunicCraft.Enchants.ThemeById("fire");
            // Reading a level 2 fire scroll returns true and sets the fire level to 2. A level 1
            // scroll read afterwards must return false. The `learned` text is only shown in the
            // message.
            Check(PassiveTree.RunicCraft.EnchantLoot.Learn(p, "theme:fire:2", out string learned) && PassiveTree.RunicCraft.Enchants.Level(p, fire) == 2 && !PassiveTree.RunicCraft.EnchantLoot.Learn(p, "theme:fire:1", out _), "read " + learned + ": fire level 2, a lower scroll adds nothing");
            PassiveTree.RunicCraft.Enchants.Row fireRow = rows.First(r => r.Theme?.Id == fire.Id);
            // At fire level 2, tier indices 0 and 1 (T5, T4) are open, while index 2 (T3) and
            // index 5 (T0) stay closed. First throws if no row has the fire theme.
            Check(PassiveTree.RunicCraft.Enchants.Open(p, fireRow, 0) && PassiveTree.RunicCraft.Enchants.Open(p, fireRow, 1) && !PassiveTree.RunicCraft.Enchants.Open(p, fireRow, 2) && !PassiveTree.RunicCraft.Enchants.Open(p, fireRow, 5), fireRow.Id + ": T5, T4 open; T3, T0 closed");
            // Every theme except "travel" goes to level 5, so travel is the only theme the player
            // has not learned. The drop test below relies on this.
            foreach (PassiveTree.RunicCraft.Enchants.Theme theme in PassiveTree.RunicCraft.Enchants.Themes)
            {
                if (theme.Id != "travel")
                    PassiveTree.RunicCraft.Enchants.LearnTheme(p, theme, 5);
            }

            // Four thousand dungeon-chest rolls at Mistlands level 130, using a fixed seed. A null
            // reward means no scroll. The "pt.scroll" entry holds the scroll key, and reading it
            // throws if a reward lacks that key.
            HashSet<string> dropped = new HashSet<string>();
            int scrolls = 0;
            System.Random rngS = new System.Random(9);
            for (int dungeonChest = 0; dungeonChest < 4000; dungeonChest++)
            {
                PassiveTree.Loot.LootDrops.Reward drop = PassiveTree.RunicCraft.EnchantLoot.Roll(new PassiveTree.Loot.LootDrops.Context { Source = "dungeon-chest", Biome = "Mistlands", Level = 130, Gate = p, Quantity = 1f }, rngS);
                if (drop != null)
                {
                    scrolls++;
                    dropped.Add(drop.Data["pt.scroll"]);
                }
            }
            // SetEquals also fails when no scroll dropped at all, because an empty set is not
            // equal to {"theme:travel:5"}. So this checks both that drops occur and that they are
            // limited to the unlearned theme.
            Check(dropped.SetEquals(new[] { "theme:travel:5" }), "only the missing theme drops: " + scrolls + " scrolls in 4000 dungeon chests, " + string.Join(",", dropped));
            PassiveTree.RunicCraft.Enchants.LearnTheme(p, PassiveTree.RunicCraft.Enchants.ThemeById("travel"), 5);
            // Once travel is learned too, none of 2000 more rolls may give a theme scroll. Rewards
            // of other kinds, such as boss or T0 scrolls, still pass.
            Check(Enumerable.Range(0, 2000).All(attempt =>
            {
                PassiveTree.Loot.LootDrops.Reward got = PassiveTree.RunicCraft.EnchantLoot.Roll(new PassiveTree.Loot.LootDrops.Context { Source = "dungeon-chest", Biome = "Mistlands", Level = 130, Gate = p, Quantity = 1f }, rngS);
                return got == null || !got.Data["pt.scroll"].StartsWith("theme:");
            }), "everything known: no theme scrolls");

            // Quantity is left at its default here, unlike the dungeon context. rngS carries on
            // from the earlier loops, so these results depend on the whole sequence that came
            // before.
            PassiveTree.Loot.LootDrops.Context meadow = new PassiveTree.Loot.LootDrops.Context { Source = "chest", Biome = "Meadows", Level = 5, Gate = p };
            PassiveTree.RunicCraft.Enchants.Forget(p);
            List<string> meadowScrolls = Enumerable.Range(0, 3000)
                .Select(attempt => PassiveTree.RunicCraft.EnchantLoot.Roll(meadow, rngS))
                .Where(x => x != null)
                .Select(x => x.Data["pt.scroll"])
                .ToList();
            // Needs more than 30 scrolls from 3000 Meadows chest rolls after Forget, and each key
            // must end in ":1", meaning level I.
            Check(meadowScrolls.Count > 30 && meadowScrolls.All(x => x.EndsWith(":1")), "Meadows chests give level I scrolls: " + meadowScrolls.Count + "/3000");
            // From here on the test works in the world: scrolls are dropped, picked up and used,
            // and gear is equipped.
            yield return ToArena(p);

            PassiveTree.RunicCraft.Enchants.Forget(p);
            // Auto-pickup is saved and turned off so that dropped scrolls enter the bag only
            // through the explicit Pickup calls. It is restored once the foreign-scroll check is
            // done.
            bool autoPickup = Player.m_enableAutoPickup;
            Player.m_enableAutoPickup = false;
            // The T0 threshold lies between 130 and 131: 19 and 130 return false, while 131 and
            // 181 return true.
            Check(!PassiveTree.RunicCraft.EnchantLoot.PerfectFrom(19) && !PassiveTree.RunicCraft.EnchantLoot.PerfectFrom(130) && PassiveTree.RunicCraft.EnchantLoot.PerfectFrom(131) && PassiveTree.RunicCraft.EnchantLoot.PerfectFrom(181), "the T0 scroll needs a boss above the Mistlands level: 19 no, 130 no, 131 yes, 181 yes");
            // Drops the Eikthyr scrolls two metres in front of the player and returns how many it
            // dropped.
            int bossScrolls = PassiveTree.RunicCraft.EnchantLoot.BossDrop(p.transform.position + p.transform.forward * 2f, "Eikthyr", 77, 19);
            yield return W(1f);

            // Finds every ItemDrop in the scene whose prefab is a scroll. These are the drops the
            // player picks up next.
            List<ItemDrop> drops = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => PassiveTree.RunicCraft.EnchantLoot.IsScroll(Utils.GetPrefabName(d.gameObject))).ToList();
            Check(bossScrolls >= 1 && drops.Count >= 1, "Eikthyr dropped " + bossScrolls + " own scroll(s) at the player");
            yield return Shot("enchant-boss-scroll", 0.3f);

            foreach (ItemDrop scrollDrop in drops)
                p.Pickup(scrollDrop.gameObject, false, false);
            yield return W(ArenaFlat);
            yield return Shot("enchant-read", 0.1f);

            ItemDrop.ItemData carried = p.GetInventory().GetAllItems().FirstOrDefault(x => PassiveTree.RunicCraft.EnchantLoot.IsScroll(x.m_dropPrefab?.name));
            // Picking a scroll up must not teach anything. The boss stays unknown until the scroll
            // is used.
            Check(carried != null && !PassiveTree.RunicCraft.Enchants.KnowsBoss(p, "Eikthyr"), "picked up: the scroll sits in the bag as currency, not learned yet");
            // Using the scroll from the bag must both teach the boss and consume the item, as the
            // check after the pause confirms.
            if (carried != null)
                p.UseItem(p.GetInventory(), carried, true);
            yield return W(0.3f);

            Check(PassiveTree.RunicCraft.Enchants.KnowsBoss(p, "Eikthyr") && !p.GetInventory().GetAllItems().Any(x => PassiveTree.RunicCraft.EnchantLoot.IsScroll(x.m_dropPrefab?.name)), "right-click learns it and spends the scroll");
            // Builds a boss scroll by hand for the boss just learned, with its drop prefab and key
            // set as a real drop would have them. Using it must leave it in the bag.
            ItemDrop.ItemData known = ObjectDB.instance.GetItemPrefab("PT_EnchantScrollBoss").GetComponent<ItemDrop>().m_itemData.Clone();
            known.m_dropPrefab = ObjectDB.instance.GetItemPrefab("PT_EnchantScrollBoss");
            known.m_customData = new Dictionary<string, string> { { "pt.scroll", "boss:Eikthyr" } };
            p.GetInventory().AddItem(known);
            p.UseItem(p.GetInventory(), known, true);
            yield return W(0.2f);

            Check(p.GetInventory().ContainsItem(known), "a scroll already learned stays in the bag");
            // These lines only print the item text of a scroll, an alloy, a glyph and an ore, for
            // reading in the log.
            Line("  scroll lines: " + string.Join(" | ", PassiveTree.RunicCraft.ItemLines.Of(known)));
            Line("  alloy lines: " + string.Join(" | ", PassiveTree.RunicCraft.ItemLines.Of(RcFresh("PT_AlloyEmberSteel")))
                + "; glyph: " + string.Join(" | ", PassiveTree.RunicCraft.ItemLines.Of(RcFresh("PT_GlyphNorns")))
                + "; ore: " + string.Join(" | ", PassiveTree.RunicCraft.ItemLines.Of(RcFresh("PT_OreHotIron"))));
            // The inventory is opened so the scroll's tooltip can be shown from the player grid
            // and captured. The tooltip and the inventory are closed again before the next step.
            InventoryGui.instance.Show(null, 1);
            yield return W(0.6f);
            yield return SgShow(InventoryGui.instance.m_playerGrid, known);
            yield return Shot("enchant-scroll-tooltip", 0.5f);
            UITooltip.HideTooltip();
            InventoryGui.instance.Hide();
            yield return W(0.3f);

            p.GetInventory().RemoveItem(known);
            // This scroll carries a "pt.scroll.for" entry. The check expects Pickup to refuse it
            // and the war theme level to stay at 0.
            ItemDrop.ItemData foreign = ObjectDB.instance.GetItemPrefab("PT_EnchantScroll").GetComponent<ItemDrop>().m_itemData.Clone();
            foreign.m_dropPrefab = ObjectDB.instance.GetItemPrefab("PT_EnchantScroll");
            foreign.m_customData = new Dictionary<string, string> { { "pt.scroll", "theme:war:3" }, { "pt.scroll.for", "12345" } };
            ItemDrop foreignDrop = ItemDrop.DropItem(foreign, 1, p.transform.position + p.transform.forward * 1.5f + Vector3.up, Quaternion.identity);
            yield return W(0.6f);

            Check(foreignDrop != null && !p.Pickup(foreignDrop.gameObject, false, false) && PassiveTree.RunicCraft.Enchants.Level(p, PassiveTree.RunicCraft.Enchants.ThemeById("war")) == 0, "another player's scroll cannot be picked up");
            // The refused scroll is still lying in the world, so it is destroyed through
            // ZNetScene.
            if (foreignDrop != null)
                ZNetScene.instance.Destroy(foreignDrop.gameObject);
            Player.m_enableAutoPickup = autoPickup;
            // Everything is learned, so the Apply calls that follow can only be refused for
            // reasons of the item, tier or cost.
            PassiveTree.RunicCraft.Enchants.LearnAll(p);
            Inventory inv = p.GetInventory();

            // Adds both kinds of dust to the bag. The amounts given just after cover every Apply
            // in this test, and the cleanup takes out whatever is left.
            void GiveDust(int dust, int divine)
            {
                inv.AddItem(ObjectDB.instance.GetItemPrefab("PT_AzuriteDust"), dust);
                inv.AddItem(ObjectDB.instance.GetItemPrefab("PT_DivineAzuriteDust"), divine);
            }

            GiveDust(3000, 600);

            ItemDrop.ItemData halfRare = RcFresh("SwordIron");
            PassiveTree.Loot.LootRoller.Generate(halfRare, 150, ItemRarity.Rare, 0f, new System.Random(2), "creature", out _);
            PassiveTree.Loot.GearEnvelope envelope = PassiveTree.Loot.GearEnvelope.Of(halfRare);
            // Takes prefixes off until at most two remain, which leaves one of the three prefix
            // places free. The edited envelope reaches the item only through Write.
            while (envelope.Count(PassiveTree.Loot.LootCatalog.Place.Prefix) > 2)
                envelope.Affixes.Remove(envelope.Affixes.First(a => a.Place == PassiveTree.Loot.LootCatalog.Place.Prefix));
            envelope.Write(halfRare);
            inv.AddItem(halfRare);
            PassiveTree.RunicCraft.Enchants.Row damageRow = rows.First(r => r.Id == "weapon.local-damage");
            // Bag counts are taken before applying so the exact deduction can be compared with
            // CostOf for the same tier index.
            int dustBefore = PassiveTree.RunicCraft.Anvil.InBag("PT_AzuriteDust");
            int divineBefore = PassiveTree.RunicCraft.Anvil.InBag("PT_DivineAzuriteDust");
            // Tier index 3 is reported by Of as "T2". Item1 is the row id.
            bool applied = PassiveTree.RunicCraft.Enchants.Apply(p, halfRare, damageRow, 3, new System.Random(1), out string applyWhy);
            PassiveTree.RunicCraft.Enchants.CostOf(3, out int dustCost, out int divineCost);
            Check(applied && PassiveTree.RunicCraft.Enchants.Of(halfRare)?.Item1 == "weapon.local-damage" && PassiveTree.RunicCraft.Enchants.Of(halfRare)?.Item2 == "T2", "enchant T2 item damage onto a free prefix (" + applyWhy + ")");
            Check(PassiveTree.RunicCraft.Anvil.InBag("PT_AzuriteDust") == dustBefore - dustCost && PassiveTree.RunicCraft.Anvil.InBag("PT_DivineAzuriteDust") == divineBefore - divineCost, "paid " + dustCost + " dust and " + divineCost + " divine");

            PassiveTree.RunicCraft.Enchants.Row speedRow = rows.First(r => r.Id == "weapon.local-attack-speed");
            // Declared before the Check because Apply sits behind && and may not run. An out
            // variable declared inline there would be unassigned when the message reads it.
            string refusal = null;
            // Why must return a reason for a second enchantment on the same item, and Apply must
            // refuse it.
            Check(PassiveTree.RunicCraft.Enchants.Why(p, halfRare, speedRow, 0) != null && !PassiveTree.RunicCraft.Enchants.Apply(p, halfRare, speedRow, 0, new System.Random(1), out refusal), "a second enchantment is refused: " + refusal);
            // Removing the enchantment must return the prefix count to 2, which shows the
            // enchantment had taken the free prefix place.
            Check(PassiveTree.RunicCraft.Enchants.Remove(p, halfRare, out string removal) && !PassiveTree.RunicCraft.Enchants.Of(halfRare).HasValue && PassiveTree.Loot.GearEnvelope.Of(halfRare).Count(PassiveTree.Loot.LootCatalog.Place.Prefix) == 2, "remove enchantment (" + removal + ")");

            ItemDrop.ItemData fullRare = RcFresh("SwordIron");
            RcDo(fullRare, 8, RcPlain, System.Array.Empty<string>());
            inv.AddItem(fullRare);
            // A fully forged sword has no free prefix place. Either a reason that mentions
            // "prefix" or the exact localized no-prefix text passes.
            Check((PassiveTree.RunicCraft.Enchants.Why(p, fullRare, damageRow, 0)?.Contains("prefix") ?? false) || PassiveTree.RunicCraft.Enchants.Why(p, fullRare, damageRow, 0) == L.Id("enchant.why.no-prefix", "No free prefix place on this item"), "full rare: " + PassiveTree.RunicCraft.Enchants.Why(p, fullRare, damageRow, 0));

            ItemDrop.ItemData plain = RcFresh("SwordIron");
            inv.AddItem(plain);
            // Tier index 4 (T1) on a plain sword must succeed and make the item Magic.
            Check(PassiveTree.RunicCraft.Enchants.Apply(p, plain, speedRow, 4, new System.Random(3), out string plainWhy) && Rarity.Of(plain) == ItemRarity.Magic, "plain low-level sword takes T1 attack speed (no level gate) -> " + Rarity.Of(plain) + " (" + plainWhy + ")");

            ItemDrop.ItemData early = RcFresh("SwordIron");
            inv.AddItem(early);
            Check(PassiveTree.RunicCraft.Enchants.Apply(p, early, damageRow, 0, new System.Random(4), out string earlyWhy), "enchant before forging (" + earlyWhy + ")");
            // Forging after enchanting rebuilds the affixes, and the enchantment must be gone
            // afterwards.
            RcDo(early, 12, RcPlain, System.Array.Empty<string>());
            Check(!PassiveTree.RunicCraft.Enchants.Of(early).HasValue, "forging replaced the enchantment");

            // Each try forges a full sword, removes one non-damage prefix to free a place, and
            // applies the damage enchantment. If that works, it seals the item with a seeded roll.
            // The loop stops as soon as the seal lands on the enchanted property. Every sword is
            // taken back out of the bag.
            bool sealedOn = false;
            for (int tries = 0; tries < 60 && !sealedOn; tries++)
            {
                ItemDrop.ItemData sealedSword = RcFresh("SwordIron");
                RcDo(sealedSword, 100 + tries, RcPlain, System.Array.Empty<string>());
                PassiveTree.Loot.GearEnvelope sealedEnvelope = PassiveTree.Loot.GearEnvelope.Of(sealedSword);
                sealedEnvelope.Affixes.Remove(sealedEnvelope.Affixes.First(a => a.Place == PassiveTree.Loot.LootCatalog.Place.Prefix && a.Def != "weapon.local-damage"));
                sealedEnvelope.Write(sealedSword);
                inv.AddItem(sealedSword);
                if (!PassiveTree.RunicCraft.Enchants.Apply(p, sealedSword, damageRow, 0, new System.Random(tries), out _))
                {
                    inv.RemoveItem(sealedSword);
                }
                else
                {
                    PassiveTree.Loot.ItemSeal.Seal(sealedSword, new System.Random(tries));
                    if (PassiveTree.Loot.ItemSeal.Of(sealedSword) == "weapon.local-damage")
                    {
                        sealedOn = true;
                        // A sealed enchantment no longer counts as one. Of is empty, and Why may
                        // give any reason except "already has an enchantment".
                        Check(!PassiveTree.RunicCraft.Enchants.Of(sealedSword).HasValue && PassiveTree.RunicCraft.Enchants.Why(p, sealedSword, speedRow, 0) != L.Id("enchant.why.one", "The item already has an enchantment; remove it first"), "sealed enchantment became an ordinary property: a new one may go on (" + PassiveTree.RunicCraft.Enchants.Why(p, sealedSword, speedRow, 0) + ")");
                    }
                    inv.RemoveItem(sealedSword);
                }
            }
            Check(sealedOn, "the seal landed on the enchantment within 60 tries");

            ItemDrop.ItemData ironChest = RcFresh("ArmorIronChest");
            inv.AddItem(ironChest);
            // Tier index 5 (T0) of the durability row must make the iron chest Unbreakable.
            Check(PassiveTree.RunicCraft.Enchants.Apply(p, ironChest, durabilityRow, 5, new System.Random(5), out string unbreakableWhy) && DurabilityAffixes.Unbreakable(ironChest), "T0 Unbreakable on an iron chest (" + unbreakableWhy + ")");

            List<PassiveTree.RunicCraft.Enchants.Row> bossRows = rows.Where(r => r.Boss != null).ToList();
            // Each boss tuple uses Item2 as the id that rows are matched on and Item3 as the
            // display name. A boss needs exactly six auto-text rows, and each of them needs T5 to
            // T1 (indices 0 to 4).
            foreach (var boss in PassiveTree.RunicCraft.Enchants.Bosses)
            {
                List<PassiveTree.RunicCraft.Enchants.Row> own = bossRows.Where(r => r.Boss == boss.Item2).ToList();
                Check(PassiveTree.RunicCraft.Enchants.HasBossRows(boss.Item2)
                    && own.Count(r => r.Def.AutoText) == 6
                    && own.Where(r => r.Def.AutoText).All(r => Enumerable.Range(0, 5).All(i => r.Tiers[i] != null)),
                    boss.Item3 + " scroll opens " + own.Count + ": " + string.Join(" | ", own.Select(r => PassiveTree.RunicCraft.EnchantLoot.RowName(r) + " [" + string.Join(",", r.Def.AllowAll) + "]")));
            }
            foreach (var boss in PassiveTree.RunicCraft.Enchants.Bosses)
            {
                foreach (string slot in new[] { "slot.helmet", "slot.legs", "slot.cape", "slot.chest" })
                {
                    // For each boss, exactly one row may allow each armour slot. A "{" left in its
                    // name is treated as a failure.
                    List<PassiveTree.RunicCraft.Enchants.Row> forSlot = bossRows.Where(r => r.Boss == boss.Item2 && System.Array.IndexOf(r.Def.AllowAll, slot) >= 0).ToList();
                    Check(forSlot.Count == 1 && !PassiveTree.RunicCraft.EnchantLoot.RowName(forSlot[0]).Contains("{"),
                        boss.Item3 + " " + slot + ": " + (forSlot.Count != 1 ? forSlot.Count + " rows" : PassiveTree.RunicCraft.EnchantLoot.RowName(forSlot[0])));
                }
            }
            // Boss rows must never appear through generation: generation is off and the weight is
            // at most 0, so they come only from enchanting.
            Check(bossRows.All(r => !r.Def.Generation && r.Def.Weight <= 0f), "boss rows are enchant-only: generation off, weight 0 (" + bossRows.Count + " rows)");

            ItemDrop.ItemData belt = null;
            // Searches the item prefabs for the first one tagged "belt" that can take rarity,
            // skipping entries that are null, have no ItemDrop, or are uniques. If none is found,
            // belt stays null, the check below fails and the Eikthyr block is skipped.
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                if (prefab == null || prefab.GetComponent<ItemDrop>() == null || LootAffixes.HasUnique(prefab.name))
                    continue;
                ItemDrop.ItemData candidate = RcFresh(prefab.name);
                if (PassiveTree.Loot.ItemTags.Of(candidate).Has("belt") && Rarity.CanHave(candidate))
                {
                    belt = candidate;
                    break;
                }
            }
            ItemDrop.ItemData sword = RcFresh("SwordIron");
            ItemDrop.ItemData chest = RcFresh("ArmorIronChest");
            ItemDrop.ItemData helmet = RcFresh("HelmetBronze");
            ItemDrop.ItemData buckler = RcFresh("ShieldBronzeBuckler");
            PassiveTree.RunicCraft.Enchants.Row extraLightning = PassiveTree.RunicCraft.Enchants.RowOf("eikthyr.physical-as-extra-lightning");
            PassiveTree.RunicCraft.Enchants.Row takenAsLightning = PassiveTree.RunicCraft.Enchants.RowOf("eikthyr.physical-taken-as-lightning");
            PassiveTree.RunicCraft.Enchants.Row lightningRecovered = PassiveTree.RunicCraft.Enchants.RowOf("eikthyr.lightning-taken-recovered");
            Check(extraLightning != null && takenAsLightning != null && lightningRecovered != null && belt != null, "Eikthyr's three rows and a belt base (" + belt?.m_dropPrefab?.name + ")");
            if (extraLightning != null && takenAsLightning != null && lightningRecovered != null && belt != null)
            {
                Check(PassiveTree.RunicCraft.Enchants.Fits(extraLightning, sword) && !PassiveTree.RunicCraft.Enchants.Fits(extraLightning, chest) && !PassiveTree.RunicCraft.Enchants.Fits(extraLightning, belt), "weapon row: sword yes, chest and belt no");
                Check(PassiveTree.RunicCraft.Enchants.Fits(takenAsLightning, chest) && !PassiveTree.RunicCraft.Enchants.Fits(takenAsLightning, helmet) && !PassiveTree.RunicCraft.Enchants.Fits(takenAsLightning, sword) && !PassiveTree.RunicCraft.Enchants.Fits(takenAsLightning, buckler) && !PassiveTree.RunicCraft.Enchants.Fits(takenAsLightning, belt), "body armour row: chest yes, helmet, sword, shield and belt no");
                Check(PassiveTree.RunicCraft.Enchants.Fits(lightningRecovered, belt) && !PassiveTree.RunicCraft.Enchants.Fits(lightningRecovered, sword) && !PassiveTree.RunicCraft.Enchants.Fits(lightningRecovered, chest), "jewellery row: belt yes, sword and chest no");
                foreach (ItemDrop.ItemData worn in new[] { sword, chest, belt })
                    inv.AddItem(worn);
                // The non-short-circuit & makes all three Apply calls run and assign their out
                // strings. With && a failed call would skip the rest, and the message could not
                // read their reasons.
                bool allApplied = PassiveTree.RunicCraft.Enchants.Apply(p, sword, extraLightning, 4, new System.Random(7), out string swordWhy)
                    & PassiveTree.RunicCraft.Enchants.Apply(p, chest, takenAsLightning, 4, new System.Random(8), out string chestWhy)
                    & PassiveTree.RunicCraft.Enchants.Apply(p, belt, lightningRecovered, 4, new System.Random(9), out string beltWhy);
                Check(allApplied, "T1 of the three onto sword, chest, belt (" + swordWhy + chestWhy + beltWhy + ")");
                p.EquipItem(sword, false);
                p.EquipItem(chest, false);
                p.EquipItem(belt, false);
                yield return W(0.4f);

                // Stats are gathered from the equipped gear, then synthetic hits are run through
                // them. The expected figures: a 100 slashing hit gains 20 lightning and keeps its
                // 100 slashing; 100 blunt taken becomes 88 blunt plus 12 lightning, while 10 fire
                // passes unchanged; lightning recoup is 0.15.
                StatSet stats = new StatSet();
                PassiveTree.Loot.GearEvaluator.AddStats(stats, p);
                HitData.DamageTypes dealt = new HitData.DamageTypes { m_slash = 100f };
                Conversion.Hit(ref dealt, stats);
                HitData.DamageTypes taken = new HitData.DamageTypes { m_blunt = 100f, m_fire = 10f };
                UniqueOps.ConvertTaken(ref taken, stats);
                float recoup = stats.Get(Stat.Recoup, Subjects.Of(new[] { Subject.Lightning }).Slotted());
                // The same recoup is read from the character's current stats to confirm the worn
                // belt reaches them. With no current progress it reads 0 and the check fails.
                float characterRecoup = Progress.Current?.Stats?.Get(Stat.Recoup, Subjects.Of(new[] { Subject.Lightning }).Slotted()) ?? 0f;
                Check(Mathf.Abs(dealt.m_lightning - 20f) < 0.01f && Mathf.Abs(dealt.m_slash - 100f) < 0.01f, "worn sword: a 100 slashing hit gains " + dealt.m_lightning.ToString("0.##") + " lightning, keeps " + dealt.m_slash.ToString("0.##") + " slashing (expected 20, 100)");
                Check(Mathf.Abs(taken.m_lightning - 12f) < 0.01f && Mathf.Abs(taken.m_blunt - 88f) < 0.01f && Mathf.Abs(taken.m_fire - 10f) < 0.01f, "worn chest: 100 blunt taken -> " + taken.m_blunt.ToString("0.##") + " blunt + " + taken.m_lightning.ToString("0.##") + " lightning, fire stays " + taken.m_fire.ToString("0.##") + " (expected 88 + 12, 10)");
                Check(Mathf.Abs(recoup - 0.15f) < 0.001f && Mathf.Abs(characterRecoup - 0.15f) < 0.001f, "worn belt: lightning recoup " + recoup.ToString("0.###") + ", on the character " + characterRecoup.ToString("0.###") + " (expected 0.15)");
                foreach (ItemDrop.ItemData worn in new[] { sword, chest, belt })
                {
                    p.UnequipItem(worn, false);
                    inv.RemoveItem(worn);
                }

                PassiveTree.RunicCraft.Enchants.Row queenRow = PassiveTree.RunicCraft.Enchants.RowOf("queen.reservation-efficiency");
                Check(queenRow != null && PassiveTree.RunicCraft.Enchants.Fits(queenRow, helmet) && !PassiveTree.RunicCraft.Enchants.Fits(queenRow, chest) && !PassiveTree.RunicCraft.Enchants.Fits(queenRow, sword) && !PassiveTree.RunicCraft.Enchants.Fits(queenRow, belt), "Queen's row: helmet yes, chest, sword and belt no");
                if (queenRow != null)
                {
                    PassiveTree.RunicCraft.Enchants.LearnBoss(p, "SeekerQueen");
                    inv.AddItem(helmet);
                    // The three reservation-efficiency readings (minions, Bell and Construct, and
                    // plain) are taken before the helmet is worn. Each must rise by exactly 0.12
                    // once the T1 Queen helmet is equipped.
                    float minionBefore = Progress.Current.Stats.Get(Stat.ReservationEfficiencyPct, Subjects.Of(new[] { Subject.Minion }));
                    float bellBefore = Progress.Current.Stats.Get(Stat.ReservationEfficiencyPct, Subjects.Of(new[] { Subject.Bell, Subject.Construct }));
                    float auraBefore = Progress.Current.Stats.Get(Stat.ReservationEfficiencyPct);
                    bool queenApplied = PassiveTree.RunicCraft.Enchants.Apply(p, helmet, queenRow, 4, new System.Random(11), out string queenWhy);
                    p.EquipItem(helmet, false);
                    yield return W(0.6f);

                    float minionGain = Progress.Current.Stats.Get(Stat.ReservationEfficiencyPct, Subjects.Of(new[] { Subject.Minion })) - minionBefore;
                    float bellGain = Progress.Current.Stats.Get(Stat.ReservationEfficiencyPct, Subjects.Of(new[] { Subject.Bell, Subject.Construct })) - bellBefore;
                    float auraGain = Progress.Current.Stats.Get(Stat.ReservationEfficiencyPct) - auraBefore;
                    Check(queenApplied && Mathf.Abs(minionGain - 0.12f) < 0.001f && Mathf.Abs(bellGain - 0.12f) < 0.001f && Mathf.Abs(auraGain - 0.12f) < 0.001f,
                        string.Format("Queen's T1 on the worn helmet: +{0:0.###} for auras, +{1:0.###} for minions, +{2:0.###} for the Bell (expected 0.12; {3})", auraGain, minionGain, bellGain, queenWhy));
                    p.UnequipItem(helmet, false);
                    inv.RemoveItem(helmet);

                    PassiveTree.RunicCraft.Enchants.Row elderRow = PassiveTree.RunicCraft.Enchants.RowOf("elder.still-health-regen");
                    ItemDrop.ItemData elderHelmet = RcFresh("HelmetBronze");
                    if (elderRow != null && elderHelmet != null)
                    {
                        // The pause after adding the helmet comes before the baseline regeneration
                        // is read. The reading taken after equipping and waiting must be 0.6
                        // higher.
                        PassiveTree.RunicCraft.Enchants.LearnBoss(p, "gd_king");
                        inv.AddItem(elderHelmet);
                        yield return W(0.8f);

                        float regenBefore = Progress.Current.Stats.Get(Stat.HealthRegenPct);
                        bool elderApplied = PassiveTree.RunicCraft.Enchants.Apply(p, elderHelmet, elderRow, 4, new System.Random(12), out string elderWhy);
                        p.EquipItem(elderHelmet, false);
                        yield return W(ArenaFlat);

                        float regenGain = Progress.Current.Stats.Get(Stat.HealthRegenPct) - regenBefore;
                        Check(elderApplied && Mathf.Abs(regenGain - 0.6f) < 0.01f, string.Format("the Elder's helmet while standing still: health regeneration +{0:0.##} (expected 0.6; {1})", regenGain, elderWhy));
                        p.UnequipItem(elderHelmet, false);
                        inv.RemoveItem(elderHelmet);
                    }
                }
            }

            // The table is placed 1.3 m ahead. Its roof and fire requirements are switched off so
            // that crafting there works in the arena.
            GameObject table = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneCarverTable"), p.transform.position + p.transform.forward * 1.3f, Quaternion.identity);
            yield return W(0.6f);

            CraftingStation station = table.GetComponentInChildren<CraftingStation>();
            station.m_craftRequireRoof = false;
            station.m_craftRequireFire = false;
            p.SetCraftingStation(station);
            InventoryGui.instance.Show(null, 3);
            yield return W(0.7f);

            // If the GUI did not open, or the player is not using this station, the station is set
            // again, the crafting panel is refreshed and the test waits once more. The diagnostic
            // lines after this explain any failure that remains.
            if (!InventoryGui.IsVisible() || p.GetCurrentCraftingStation() != station)
            {
                p.SetCraftingStation(station);
                InventoryGui.instance.Show(null, 3);
                InventoryGui.instance.UpdateCraftingPanel(false);
                yield return W(0.7f);
            }
            Line("  table at " + Vector3.Distance(p.transform.position, station.transform.position).ToString("0.0")
                + " m, in use range " + station.InUseDistance(p)
                + ", teleporting " + p.IsTeleporting()
                + ", dead " + p.IsDead());
            Line("  gui visible " + InventoryGui.IsVisible() + ", station " + (p.GetCurrentCraftingStation() != null ? Utils.GetPrefabName(p.GetCurrentCraftingStation().gameObject) : AgNone));
            Check(PassiveTree.UI.EnchantWindow.TestOpen(), "Enchant tab opens at the Runecarver Table");
            yield return W(0.5f);

            Check(PassiveTree.UI.EnchantWindow.TestRows > 5, "list shows rows: " + PassiveTree.UI.EnchantWindow.TestRows);
            // A null result means the full-line hover on a cut-off property worked. Any other
            // value is the problem text, which is added to the message.
            string cutTip = PassiveTree.UI.EnchantWindow.TestCutTip();
            Check(cutTip == null, "t2115: a property cut with an ellipsis shows its whole line on hover" + (cutTip != null ? " - " + cutTip : ""));
            yield return Shot("enchant-tab-empty", 0.3f);

            ItemDrop.ItemData bow = RcFresh("BowFineWood");
            PassiveTree.Loot.LootRoller.Generate(bow, 80, ItemRarity.Rare, 0f, new System.Random(6), "creature", out _);
            PassiveTree.Loot.GearEnvelope bowEnvelope = PassiveTree.Loot.GearEnvelope.Of(bow);
            // Trims suffixes to at most two so the bow has a free suffix place for the enchantment
            // picked below.
            while (bowEnvelope.Count(PassiveTree.Loot.LootCatalog.Place.Suffix) > 2)
                bowEnvelope.Affixes.Remove(bowEnvelope.Affixes.First(a => a.Place == PassiveTree.Loot.LootCatalog.Place.Suffix));
            bowEnvelope.Write(bow);
            inv.AddItem(bow);
            PassiveTree.UI.EnchantWindow.Place(bow);
            yield return W(0.5f);

            Check(PassiveTree.UI.EnchantWindow.TestShownTab == "bow", "placing a bow opens the Bows tab: " + PassiveTree.UI.EnchantWindow.TestShownTab);
            // Prefers an ordinary suffix row that fits the bow, and falls back to any fitting row.
            // First throws if no row fits.
            PassiveTree.RunicCraft.Enchants.Row bowRow = rows.FirstOrDefault(r => r.Boss == null && r.Place == PassiveTree.Loot.LootCatalog.Place.Suffix && PassiveTree.RunicCraft.Enchants.Fits(r, bow))
                ?? rows.First(r => PassiveTree.RunicCraft.Enchants.Fits(r, bow));
            // Index 2 is T3, so the check after applying compares the bow's enchantment with
            // Owners[2], the definition behind that tier.
            PassiveTree.UI.EnchantWindow.TestPick(bowRow, 2);
            yield return W(0.5f);
            yield return Shot("enchant-tab-picked", 0.3f);

            PassiveTree.UI.EnchantWindow.TestApply();
            yield return W(0.6f);

            Check(PassiveTree.RunicCraft.Enchants.Of(bow)?.Item1 == bowRow.Owners[2].Id, "window Enchant put " + bowRow.Id + " T3 on the bow");
            yield return Shot("enchant-tab-applied", 0.3f);

            // The tooltip is captured only when the inventory is visible, so a closed GUI skips
            // the screenshot instead of failing.
            ItemTooltipShot(bow);
            if (InventoryGui.IsVisible())
            {
                yield return SgShow(InventoryGui.instance.m_playerGrid, bow);
                yield return Shot("enchant-tooltip", 0.6f);
                UITooltip.HideTooltip();
            }
            PassiveTree.UI.EnchantWindow.TestRemove();
            yield return W(0.4f);

            Check(!PassiveTree.RunicCraft.Enchants.Of(bow).HasValue, "window Remove took it off");
            // Closes the window, clears the station and destroys the table before the scroll
            // screenshot.
            InventoryGui.instance.Hide();
            p.SetCraftingStation(null);
            ZNetScene.instance.Destroy(table);
            List<GameObject> shown = new List<GameObject>();
            bool pickupBefore = Player.m_enableAutoPickup;
            Player.m_enableAutoPickup = false;
            Vector3 forward = p.transform.forward;
            Vector3 right = p.transform.right;
            string[] kinds = { "theme:fire:2", "t0:gear.max-health", "boss:Eikthyr" };
            // Lays the three scroll kinds side by side for a screenshot: 1.6 m ahead, 0.3 m up,
            // and (k - 1) * 0.55 m to the side, which gives -0.55, 0 and +0.55. Auto-pickup stays
            // off so they are not collected.
            for (int k = 0; k < 3; k++)
            {
                GameObject scrollPrefab = ObjectDB.instance.GetItemPrefab(PassiveTree.RunicCraft.EnchantLoot.PrefabFor(kinds[k]));
                ItemDrop.ItemData scrollItem = scrollPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                scrollItem.m_dropPrefab = scrollPrefab;
                scrollItem.m_customData = new Dictionary<string, string> { { "pt.scroll", kinds[k] }, { "pt.scroll.for", "12345" } };
                ItemDrop laid = ItemDrop.DropItem(scrollItem, 1, p.transform.position + forward * 1.6f + right * (k - 1) * 0.55f + Vector3.up * 0.3f, Quaternion.Euler(0f, 90f, 0f));
                if (laid != null)
                    shown.Add(laid.gameObject);
            }
            yield return W(1.5f);

            // Tilts the view down toward the scrolls, brings the camera in to 0.4 and hides the
            // player's body for the shot. The earlier camera distance and the body are restored
            // right after.
            Vector3 down = (forward - Vector3.up * 0.75f).normalized;
            p.SetLookDir(down, 0f);
            p.m_lookDir = down;
            float distance = GameCamera.instance != null ? GameCamera.instance.m_distance : 0f;
            if (GameCamera.instance != null)
                GameCamera.instance.m_distance = 0.4f;
            if (p.m_visual != null)
                p.m_visual.SetActive(false);
            yield return Shot("enchant-scrolls", 0.6f);

            if (p.m_visual != null)
                p.m_visual.SetActive(true);
            if (GameCamera.instance != null)
                GameCamera.instance.m_distance = distance;
            foreach (GameObject go in shown)
            {
                // The != null test also skips objects that Unity has already destroyed.
                if (go != null)
                    ZNetScene.instance.Destroy(go);
            }
            Player.m_enableAutoPickup = pickupBefore;
            // Cleanup: forgets learned knowledge and removes each made item only if it is still in
            // the bag, since some were taken out earlier.
            PassiveTree.RunicCraft.Enchants.Forget(p);
            foreach (ItemDrop.ItemData made in new[] { halfRare, fullRare, plain, early, ironChest, bow })
            {
                if (inv.ContainsItem(made))
                    inv.RemoveItem(made);
            }
            // The dust is removed by its localized item name, with 99999 as an upper bound, so
            // whatever GiveDust left behind is taken out.
            inv.RemoveItem(Localization.instance.Localize(ObjectDB.instance.GetItemPrefab("PT_AzuriteDust").GetComponent<ItemDrop>().m_itemData.m_shared.m_name), 99999, -1, true);
            inv.RemoveItem(Localization.instance.Localize(ObjectDB.instance.GetItemPrefab("PT_DivineAzuriteDust").GetComponent<ItemDrop>().m_itemData.m_shared.m_name), 99999, -1, true);
            yield return W(0.1f);

            // The summary reads OK only when `bad` is zero. Otherwise it gives the number of
            // failed checks.
            Line("  enchant: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
