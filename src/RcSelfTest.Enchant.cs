/*
 * Runs the enchanting self-test as one coroutine, in a fixed order of checks. Every check goes
 * through the local Check, which logs the result and counts failures into bad. The closing lines
 * print that count and the ErrStop report. The steps share the player, the player's bag and the
 * player's learned themes and bosses. Forget, LearnTheme, LearnBoss and LearnAll change that
 * knowledge between steps, so a step depends on what the steps before it left known. Yielded waits
 * give the game frames to apply equipment, open windows and settle dropped items before stats are
 * read or screenshots are taken.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree {
  // Checks for the enchantments: the catalog, the scrolls and their drops, learning,
  // placing, removing and sealing, the costs, the boss rows with their effect on the
  // character, and the enchant window at the Runecarver Table.
  public static partial class SelfTest {
    /// <summary>
    /// Must be driven as a Unity coroutine, since it yields waits, screenshots, ToArena and the
    /// nested BossLadderStep; a plain MoveNext loop without frames in between would read stats and
    /// windows before the game updates them.
    /// </summary>
    static IEnumerator EnchantStep(Player p) {
      // Paired with ErrStop on the last line, which reports what was gathered across the whole
      // step.
      ErrStart();
      int bad = 0;
      // The local function closes over bad. It is also handed to BossLadderStep, so that step's
      // failures count toward the summary line.
      void Check(bool ok, string what) {
        if (!ok) bad++;
        Att(what, ok);
      }
      // Refers to the catalog's own list object, not a copy, so every later query sees the catalog
      // as it stands.
      List<PassiveTree.RunicCraft.Enchants.Row> rows = PassiveTree.RunicCraft.Enchants.Rows;
      {
        // Tier slots 0 to 4 hold T1 to T5 and slot 5 holds T0. Boss rows are marked by a non-null
        // Boss. The breakdown appears only in the message; the pass needs just 40 or more rows.
        Check(rows.Count >= 40, "enchantment rows: " + rows.Count + " (prefix " + rows.Count(r => r.Place == Loot.LootCatalog.Place.Prefix)
          + ", suffix " + rows.Count(r => r.Place == Loot.LootCatalog.Place.Suffix)
          + ", boss " + rows.Count(r => r.Boss != null) + ", T0 " + rows.Count(r => r.Tiers[5] != null) + ")");
        Line("  themes: " + String.Join(AgComma, PassiveTree.RunicCraft.Enchants.Themes.Select(t => t.Id)));
        // The raw enchant JSON may lack excludeT0. A null list becomes empty, and OfType drops any
        // entry that is not a string.
        HashSet<string> noT0 = new HashSet<string>(System.Linq.Enumerable.OfType<string>(MiniJson.List(Loot.LootCatalog.EnchantRaw, "excludeT0") ?? new List<object>()));
        // Boss rows are skipped here because they have no T0 by design. Only ordinary rows without
        // a slot-5 tier that are also missing from the exclusion list are reported.
        List<string> missing = rows.Where(r => r.Boss == null && r.Tiers[5] == null && !noT0.Contains(r.Id)).Select(r => r.Id).ToList();
        Check(missing.Count == 0, "every special tier shows as T0, except the rows enchant.excludeT0 names: "
          + String.Join(AgComma, missing));
        // t1166: no enchantment raises a skill gem's level (owner 05.12.2026).
        Check(rows.All(r => !r.Def.Mods.Exists(m => m.Stat == Stat.GemLevel))
            && Loot.LootCatalog.Affixes.Any(d => d.Mods.Exists(m => m.Stat == Stat.GemLevel)),
          "no enchantment raises the level of skill gems (owner 05.12.2026), though such affixes exist for drops");
        // Boss rows are exempt here. They are checked further down for tiers T1 to T4 only.
        Check(rows.All(r => r.Boss != null || Enumerable.Range(0, 5).All(i => r.Tiers[i] != null)), "ordinary rows have all five tiers");
        // Logged per tab; OnTab alone decides whether a row shows on a tab.
        foreach (PassiveTree.RunicCraft.Enchants.Tab t in PassiveTree.RunicCraft.Enchants.Tabs)
          Line("  tab " + t.Id + ": " + rows.Count(r => PassiveTree.RunicCraft.Enchants.OnTab(r, t)) + " rows");
        // A tab with no row would leave its listing empty in the window.
        Check(PassiveTree.RunicCraft.Enchants.Tabs.All(t =>
          rows.Any(r => PassiveTree.RunicCraft.Enchants.OnTab(r, t))), "every item tab has enchantments");

        // t1955: the local defence rows live on one armour piece only. On an iron
        // chest they read armour and nothing else, on the evasion chest evasion,
        // on the rune shield chest rune shield.
        PassiveTree.RunicCraft.Enchants.Row rowA = PassiveTree.RunicCraft.Enchants.RowOf("armour.local-armour");
        // RowOf can return null; the check below tests the trio for null before using it.
        PassiveTree.RunicCraft.Enchants.Row rowE = PassiveTree.RunicCraft.Enchants.RowOf("armour.local-evasion");
        PassiveTree.RunicCraft.Enchants.Row rowS = PassiveTree.RunicCraft.Enchants.RowOf("armour.local-rune-shield");
        // ToDictionary throws on a duplicate tab id, so tab ids must be unique for this step to
        // run at all.
        Dictionary<string, PassiveTree.RunicCraft.Enchants.Tab> byId =
          PassiveTree.RunicCraft.Enchants.Tabs.ToDictionary(t => t.Id);
        // Read by the tab checks below and captured by StuffedWith.
        PassiveTree.RunicCraft.Enchants.Row[] trio = { rowA, rowE, rowS };
        // The ContainsKey test comes before byId[id] so that && short-circuits past a missing tab
        // instead of throwing. Each row must be a suffix with at least one affected item, and
        // every affected item must name a category of each of the three armour tabs, compared
        // without case.
        Check(trio.All(r => r != null) && new[] { "helmet", "chest", "legs" }.All(id => byId.ContainsKey(id)
            && trio.All(r => r.Place == Loot.LootCatalog.Place.Suffix && r.Def.AffectedItems.Length > 0
              && r.Def.AffectedItems.All(ai => byId[id].Categories.Exists(c => c.Equals(ai, StringComparison.OrdinalIgnoreCase))))),
          "armour, evasion and rune shield rows on the helmet, chest and legs tabs");
        // ... such a row goes on weapons and shields nowhere else either.
        Check(trio.All(r => byId.Values.Where(tab => tab.Id != "helmet" && tab.Id != "chest" && tab.Id != "legs")
            .All(tab => !PassiveTree.RunicCraft.Enchants.OnTab(r, tab))),
          "local defence rows stay off weapons and shields");

        // True only when the given row fits the item and the other two rows do not, and the same
        // holds for the tab TabFor picks for the item. The ContainsKey test guards the two byId
        // lookups that follow.
        bool StuffedWith(ItemDrop.ItemData item, PassiveTree.RunicCraft.Enchants.Row row) {
          PassiveTree.RunicCraft.Enchants.Row[] other = trio.Where(r => r != row).ToArray();
          return PassiveTree.RunicCraft.Enchants.Fits(row, item) && other.All(r => !PassiveTree.RunicCraft.Enchants.Fits(r, item))
            && byId.ContainsKey(PassiveTree.RunicCraft.Enchants.TabFor(item).Id)
            && PassiveTree.RunicCraft.Enchants.OnTab(row, byId[PassiveTree.RunicCraft.Enchants.TabFor(item).Id])
            && other.All(r => !PassiveTree.RunicCraft.Enchants.OnTab(r, byId[PassiveTree.RunicCraft.Enchants.TabFor(item).Id]));
        }
        // Each of the three chests must admit exactly its own defence row, by Fits and by its tab
        // alike.
        Check(StuffedWith(RcFresh("ArmorIronChest"), rowA), "an armour chest lists only item armour");
        Check(StuffedWith(RcFresh("ArmorLeatherChest"), rowE), "an evasion chest lists only item evasion");
        Check(StuffedWith(RcFresh("ArmorMageChest"), rowS), "a rune shield chest lists only item rune shield");

        // Slot 4 is T5. Enchants.Line builds each definition's text with "#" passed in, and the
        // result is only logged. No guard protects rowE and rowS here, so both rows must exist for
        // the step to continue.
        Line("  evasion T5 " + rowE.Tiers[4].Min + "-" + rowE.Tiers[4].Max + ", rune shield T5 "
          + rowS.Tiers[4].Min + "-" + rowS.Tiers[4].Max + ": " + PassiveTree.RunicCraft.Enchants.Line(rowE.Def, "#", false)
          + " / " + PassiveTree.RunicCraft.Enchants.Line(rowS.Def, "#", false));
      }

      // ---- t1592: every enchantment scroll carries its own 64 px icon. ----
      {
        // A prefab that is missing, or lacks an ItemDrop, yields a null sprite and fails the
        // check. The message uses ?. chains so one missing icon leaves a blank name instead of
        // throwing.
        Check(PassiveTree.RunicCraft.EnchantLoot.Prefabs.All(id => {
            GameObject g = ObjectDB.instance.GetItemPrefab(id);
            Sprite s = (g == null) ? null : g.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
            return s != null && s.texture != null && s.texture.width == 64; }),
          "three scrolls with their own 64 px icons: " + String.Join(AgComma,
            PassiveTree.RunicCraft.EnchantLoot.Prefabs.Select(id => id + " "
              + ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon()?.name)));
        // The scroll key's first part picks the item: "boss:", "t0:" and "theme:" each map to a
        // separate prefab. A theme key ends in its level, so "theme:fire:2" is level 2.
        Check(PassiveTree.RunicCraft.EnchantLoot.PrefabFor("boss:Eikthyr") == "PT_EnchantScrollBoss"
          && PassiveTree.RunicCraft.EnchantLoot.PrefabFor("t0:gear.max-health") == "PT_EnchantScrollExalted"
          && PassiveTree.RunicCraft.EnchantLoot.PrefabFor("theme:fire:2") == "PT_EnchantScroll",
          "boss, T0 and theme scrolls use their own items");
      }

      // ---- the durability row, the affix places, forging, and the theme levels ----
      PassiveTree.RunicCraft.Enchants.Row brk;
      {
        // Assigned outside the block so the iron-chest check near the end can reuse it. Owners[5]
        // is the owner of the T0 slot.
        brk = PassiveTree.RunicCraft.Enchants.RowOf("gear.durability");
        Check(brk != null && brk.Owners[5]?.Id == "enchant.unbreakable"
          && PassiveTree.RunicCraft.Enchants.RowOf("enchant.durability") == null, "durability row ends in T0 Unbreakable");

        // owner 20.12.2026: every equipment item may hold three prefixes and
        // three suffixes.
        Check(PassiveTree.Loot.LootCatalog.MaxPrefixes == 3 && PassiveTree.Loot.LootCatalog.MaxSuffixes == 3,
          "affix places " + PassiveTree.Loot.LootCatalog.MaxPrefixes + "/" + PassiveTree.Loot.LootCatalog.MaxSuffixes);

        // Slots 0 to 7 count affixes per rolled item, and the clamp folds eight or more into slot
        // 7. With a fixed seed of 5 the 1500 rolls repeat exactly. The pass needs some items with
        // 3 and some with 6, none with 2 and none with 7 or more. Slots 0 and 1 are not checked.
        int[] byCount = new int[8];
        System.Random cr = new System.Random(5);
        for (int i = 0; i < 1500; i++) {
          ItemDrop.ItemData item = RcFresh("SwordIron");
          // Every roll uses the same arguments, so only the shared generator varies the result. An
          // item without an envelope counts as 0 affixes.
          PassiveTree.Loot.LootRoller.Generate(item, 100, ItemRarity.Rare, 0f, cr, "creature", out string _);
          int cnt = PassiveTree.Loot.GearEnvelope.Of(item)?.Affixes.Count ?? 0;
          byCount[Mathf.Clamp(cnt, 0, 7)]++;
        }
        Check(byCount[3] > 0 && byCount[6] > 0 && byCount[7] == 0 && byCount[2] == 0,
          "rare drops by count 3/4/5/6: " + byCount[3] + "/" + byCount[4] + "/" + byCount[5] + "/" + byCount[6]);

        // Six affixes matches the three-and-three limit checked just above.
        ItemDrop.ItemData anv = RcFresh("SwordIron");
        PassiveTree.RunicCraft.Craft.Outcome anvilOut = RcDo(anv, 3, RcPlain);
        Check(anvilOut.Done && PassiveTree.Loot.GearEnvelope.Of(anv).Affixes.Count == 6,
          "anvil forging gives 6: " + PassiveTree.Loot.GearEnvelope.Of(anv)?.Affixes.Count);
        ItemDrop.ItemData kno = RcFresh("SwordIron");
        // With this glyph the forge must give four affixes, and two of them must be prefixes, so
        // the other two are suffixes.
        RcDo(kno, 4, RcPlain, "PT_GlyphThreeKnots");
        Check(PassiveTree.Loot.GearEnvelope.Of(kno)?.Affixes.Count == 4
          && PassiveTree.Loot.GearEnvelope.Of(kno).Count(PassiveTree.Loot.LootCatalog.Place.Prefix) == 2,
          "three knots gives 2+2");
        // Clears the player's knowledge so the fire read below starts from nothing known. Without
        // it an earlier level could make that first Learn return false.
        PassiveTree.RunicCraft.Enchants.Forget(p);

        // owner 20.12.2026: a level scroll is read like an alloy or a glyph.
        PassiveTree.RunicCraft.Enchants.Theme fire = PassiveTree.RunicCraft.Enchants.ThemeById("fire");
        // Learn returns false when the scroll would not raise the level. After level 2 is read, a
        // level-1 scroll changes nothing and reports false.
        Check(PassiveTree.RunicCraft.EnchantLoot.Learn(p, "theme:fire:2", out string shown)
          && PassiveTree.RunicCraft.Enchants.Level(p, fire) == 2
          && !PassiveTree.RunicCraft.EnchantLoot.Learn(p, "theme:fire:1", out string _),
          "read " + shown + ": fire level 2, a lower scroll adds nothing");

        // Tier indices count from 0 for T1. After the level-2 read the pass needs exactly T1 and
        // T2 open; index 5, the T0 slot, stays shut.
        PassiveTree.RunicCraft.Enchants.Row row2 = rows.First(r => r.Id == "gear.durability");
        Check(PassiveTree.RunicCraft.Enchants.Open(p, row2, 0)
          && PassiveTree.RunicCraft.Enchants.Open(p, row2, 1) && !PassiveTree.RunicCraft.Enchants.Open(p, row2, 2)
          && !PassiveTree.RunicCraft.Enchants.Open(p, row2, 5), row2.Id + ": T1, T2 open; T3, T0 closed");

        // Theme scrolls only round out the missing themes: with all but one
        // known, only that one drops; with everything known, none.
        foreach (PassiveTree.RunicCraft.Enchants.Theme t in PassiveTree.RunicCraft.Enchants.Themes)
          if (t.Id != "travel") PassiveTree.RunicCraft.Enchants.LearnTheme(p, t, 5);

        // Every theme but travel was raised to level 5 just above, so the only key allowed is
        // travel at level 5. SetEquals against a one-element set also fails when nothing dropped
        // at all, so zero drops in 4000 rolls is a failure.
        HashSet<string> seen = new HashSet<string>();
        int dropCount = 0;
        System.Random rngS = new System.Random(9);
        for (int i = 0; i < 4000; i++) {
          Loot.LootDrops.Reward roll = PassiveTree.RunicCraft.EnchantLoot.Roll(
            new Loot.LootDrops.Context { Source = "dungeon-chest", Biome = "Mistlands", Level = 130, Gate = p, Quantity = 1f }, rngS);
          // Counts drops and collects their scroll keys; a null roll means no scroll from that
          // chest.
          if (roll != null) { dropCount++; seen.Add(roll.Data["pt.scroll"]); }
        }
        Check(seen.SetEquals(new[] { "theme:travel:5" }),
          "only the missing theme drops: " + dropCount + " scrolls in 4000 dungeon chests, " + String.Join(",", seen));
        // With travel learned too, every theme is at level 5. The same generator continues from
        // its state after the first loop, so the sequence stays reproducible from seed 9.
        PassiveTree.RunicCraft.Enchants.LearnTheme(p, PassiveTree.RunicCraft.Enchants.ThemeById("travel"), 5);
        Check(Enumerable.Range(0, 2000).All(i =>
          PassiveTree.RunicCraft.EnchantLoot.Roll(new Loot.LootDrops.Context { Source = "dungeon-chest", Biome = "Mistlands", Level = 130, Gate = p }, rngS) == null),
          "everything known: no theme scrolls");

        // Below the Mistlands a missing-theme drop rolls level I only.
        Loot.LootDrops.Context meadow = new Loot.LootDrops.Context { Source = "chest", Biome = "Meadows", Level = 5, Gate = p };
        // Forget makes every theme missing again, so Meadows chests have something to drop.
        PassiveTree.RunicCraft.Enchants.Forget(p);
        List<string> low = Enumerable.Range(0, 3000).Select(_ => PassiveTree.RunicCraft.EnchantLoot.Roll(meadow, rngS))
          .Where(x => x != null).Select(x => x.Data["pt.scroll"]).ToList();
        // Needs more than 30 drops out of 3000 rolls, and every key must end in ":1", for example
        // "theme:fire:1".
        Check(low.Count > 30 && low.All(x => x.EndsWith(":1")), "Meadows chests give level I scrolls: " + low.Count + "/3000");
      }
      // ToArena is yielded before the part that drops items into the world, equips gear and takes
      // screenshots.
      yield return ToArena(p);

      // ---- t389 The boss scroll, 02.12.2026. The scroll comes from the boss
      // itself and opens the boss listing. Picking it up puts it in the bag as
      // currency; the right-click reads it like an alloy and then spends it. ----
      {
        // Nothing may be known beforehand; otherwise the later check that picking up does not
        // learn would prove nothing.
        PassiveTree.RunicCraft.Enchants.Forget(p);
        // With auto pickup off, the dropped scroll stays on the ground for the screenshot and is
        // picked up only through the explicit call. The old value is restored at the end of the
        // block.
        bool pickup = Player.m_enableAutoPickup; Player.m_enableAutoPickup = false;
        // Mistlands is 130, so the T0 scroll needs a boss above it.
        Check(!PassiveTree.RunicCraft.EnchantLoot.PerfectFrom(19) && !PassiveTree.RunicCraft.EnchantLoot.PerfectFrom(130)
          && PassiveTree.RunicCraft.EnchantLoot.PerfectFrom(131) && PassiveTree.RunicCraft.EnchantLoot.PerfectFrom(181),
          "the T0 scroll needs a boss above the Mistlands level: 19 no, 130 no, 131 yes, 181 yes");
        // Drops 2 m ahead of the player. The last argument is a level the check above ruled below
        // the T0 threshold (19), so no T0 scroll is expected. The return value is the drop count,
        // which must be at least 1.
        int boss = PassiveTree.RunicCraft.EnchantLoot.BossDrop(p.transform.position + p.transform.forward * 2f, "Eikthyr", 77, 19);
        // Gives the dropped objects a second to appear in the scene before the search.
        yield return W(1f);
        // Searches the whole scene, so any scroll already lying in the arena is picked up as well.
        List<ItemDrop> scrolls = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => PassiveTree.RunicCraft.EnchantLoot.IsScroll(Utils.GetPrefabName(d.gameObject))).ToList();
        Check(boss >= 1 && scrolls.Count >= 1, "Eikthyr dropped " + boss + " own scroll(s) at the player");
        yield return Shot("enchant-boss-scroll", ArenaBumpsMax);

        // Picking up must only store the scroll; the check after it confirms the boss is still
        // unknown.
        foreach (ItemDrop d in scrolls) p.Pickup(d.gameObject, false, false);
        yield return W(ArenaFlat);
        yield return Shot("enchant-read", 0.1f);

        // m_dropPrefab can be null on some items, and ?. then hands IsScroll a null name.
        ItemDrop.ItemData scroll = p.GetInventory().GetAllItems().FirstOrDefault(x => PassiveTree.RunicCraft.EnchantLoot.IsScroll(x.m_dropPrefab?.name));
        Check(scroll != null && !PassiveTree.RunicCraft.Enchants.KnowsBoss(p, "Eikthyr"),
          "picked up: the scroll sits in the bag as currency, not learned yet");
        // UseItem is the right-click path; reading should learn the boss and spend the scroll.
        if (scroll != null) p.UseItem(p.GetInventory(), scroll, true);
        yield return W(ArenaBumpsMax);
        Check(PassiveTree.RunicCraft.Enchants.KnowsBoss(p, "Eikthyr") && !p.GetInventory().GetAllItems().Any(x => PassiveTree.RunicCraft.EnchantLoot.IsScroll(x.m_dropPrefab?.name)),
          "right-click learns it and spends the scroll");
        // Builds a second Eikthyr scroll by hand: the prefab's item data is cloned, the drop
        // prefab is set so IsScroll recognizes it, and the scroll key goes into custom data.
        ItemDrop.ItemData keep = ObjectDB.instance.GetItemPrefab("PT_EnchantScrollBoss").GetComponent<ItemDrop>().m_itemData.Clone();
        keep.m_dropPrefab = ObjectDB.instance.GetItemPrefab("PT_EnchantScrollBoss");
        keep.m_customData = new Dictionary<string, string> { { "pt.scroll", "boss:Eikthyr" } };
        p.GetInventory().AddItem(keep);
        // The boss is already known, so using the scroll must leave it in the bag.
        p.UseItem(p.GetInventory(), keep, true);
        yield return W(0.2f);
        Check(p.GetInventory().ContainsItem(keep), "a scroll already learned stays in the bag");
        // Logged so the scroll's item lines can be compared with those of an alloy, a glyph and an
        // ore.
        Line("  scroll lines: " + String.Join(" | ", PassiveTree.RunicCraft.ItemLines.Of(keep)));
        Line("  alloy lines: " + String.Join(" | ", PassiveTree.RunicCraft.ItemLines.Of(RcFresh("PT_AlloyEmberSteel")))
          + "; glyph: " + String.Join(" | ", PassiveTree.RunicCraft.ItemLines.Of(RcFresh("PT_GlyphNorns")))
          + "; ore: " + String.Join(" | ", PassiveTree.RunicCraft.ItemLines.Of(RcFresh("PT_OreHotIron"))));

        // The tooltip, once.
        InventoryGui.instance.Show(null, 1);
        // Waits for the inventory to open before SgShow hovers the scroll in the player grid.
        yield return W(0.6f);
        yield return SgShow(InventoryGui.instance.m_playerGrid, keep);
        yield return Shot("enchant-scroll-tooltip", 0.5f);
        UITooltip.HideTooltip();
        InventoryGui.instance.Hide();
        yield return W(ArenaBumpsMax);
        // Removed so later bag checks for scrolls do not find it.
        p.GetInventory().RemoveItem(keep);

        // Ownership: a scroll rolled for another player cannot be picked up.
        ItemDrop.ItemData strayDef = ObjectDB.instance.GetItemPrefab("PT_EnchantScroll").GetComponent<ItemDrop>().m_itemData.Clone();
        // The drop prefab must be set, as with the hand-built scroll above, for the scroll to be
        // recognized.
        strayDef.m_dropPrefab = ObjectDB.instance.GetItemPrefab("PT_EnchantScroll");
        // The owner id is not the test player's, so the pickup must refuse it.
        strayDef.m_customData = new Dictionary<string, string> { { "pt.scroll", "theme:war:3" }, { "pt.scroll.for", "12345" } };
        ItemDrop stray = ItemDrop.DropItem(strayDef, 1, p.transform.position + p.transform.forward * 1.5f + Vector3.up, Quaternion.identity);
        yield return W(0.6f);
        // Both results are needed: Pickup returns false, and war stays at level 0, so the scroll
        // was neither taken nor read.
        Check(stray != null
          && !p.Pickup(stray.gameObject, false, false)
          && PassiveTree.RunicCraft.Enchants.Level(p, PassiveTree.RunicCraft.Enchants.ThemeById("war")) == 0,
          "another player's scroll cannot be picked up");
        // Destroyed through ZNetScene so the networked object is removed along with the local one.
        if (stray != null) ZNetScene.instance.Destroy(stray.gameObject);

        // Restores the flag saved at the top of the block.
        Player.m_enableAutoPickup = pickup;
      }

      // ---- enchanting a free prefix, the costs, the refusals, removing, forging
      // over it and the seal ----
      PassiveTree.RunicCraft.Enchants.LearnAll(p);
      // Every Apply below pays from this bag, and items are added to it before they are enchanted.
      Inventory inv = p.GetInventory();
      // Adds both kinds of dust in one call so a step can top up its budget.
      void Stock(int dustAmount, int divineAmount) {
        inv.AddItem(ObjectDB.instance.GetItemPrefab("PT_AzuriteDust"), dustAmount);
        inv.AddItem(ObjectDB.instance.GetItemPrefab("PT_DivineAzuriteDust"), divineAmount);
      }
      // Stocks one budget for all the enchanting and forging that follows.
      Stock(3000, 600);

      // A level-150 rare with seed 2. The loop trims prefixes to at most two, which leaves one of
      // the three prefix places free for the enchantment.
      ItemDrop.ItemData sword = RcFresh("SwordIron");
      PassiveTree.Loot.LootRoller.Generate(sword, 150, ItemRarity.Rare, 0f, new System.Random(2), "creature", out string _);
      PassiveTree.Loot.GearEnvelope env = PassiveTree.Loot.GearEnvelope.Of(sword);
      while (env.Count(PassiveTree.Loot.LootCatalog.Place.Prefix) > 2)
        env.Affixes.Remove(env.Affixes.First(a => a.Place == PassiveTree.Loot.LootCatalog.Place.Prefix));
      // Write stores the trimmed envelope back on the item before it goes into the bag.
      env.Write(sword); inv.AddItem(sword);
      PassiveTree.RunicCraft.Enchants.Row dmg = rows.First(r => r.Id == "weapon.local-damage");
      // Balances before the Apply, so the payment can be checked as an exact difference.
      int dust = PassiveTree.RunicCraft.Anvil.InBag("PT_AzuriteDust");
      int divine = PassiveTree.RunicCraft.Anvil.InBag("PT_DivineAzuriteDust");
      // Index 3 is T4.
      bool put = PassiveTree.RunicCraft.Enchants.Apply(p, sword, dmg, 3, new System.Random(1), out string putMsg);
      // CostOf gives the price for the same index, which the balance check compares against.
      PassiveTree.RunicCraft.Enchants.CostOf(3, out int costDust, out int costDivine);
      // Of returns a nullable pair of row id and tier name; ?. makes a missing enchantment fail
      // the comparison instead of throwing.
      Check(put && PassiveTree.RunicCraft.Enchants.Of(sword)?.Item1 == "weapon.local-damage"
          && PassiveTree.RunicCraft.Enchants.Of(sword)?.Item2 == "T4",
        "enchant level IV (catalog T4, ladder 08.12.2026) item damage onto a free prefix: " + put + " "
          + PassiveTree.RunicCraft.Enchants.Of(sword)?.Item1 + " " + PassiveTree.RunicCraft.Enchants.Of(sword)?.Item2 + " (" + putMsg + ")");
      // Select with an index pairs slot i with the name "T{i+1}". A null tier gives null and fails
      // that slot.
      Check(new[] { "T1", "T2", "T3", "T4", "T5" }.Select((name, i) => dmg.Tiers[i]?.Id == name).All(x => x),
        "theme scroll levels I-V open catalog T1..T5 one to one: " + String.Join(",", dmg.Tiers.Take(5).Select(t => t?.Id)));
      // Both balances must drop by exactly the quoted cost, no more and no less.
      Check(PassiveTree.RunicCraft.Anvil.InBag("PT_AzuriteDust") == dust - costDust
          && PassiveTree.RunicCraft.Anvil.InBag("PT_DivineAzuriteDust") == divine - costDivine,
        "paid " + costDust + " dust and " + costDivine + " divine");

      // The second row goes on the same sword, which already carries an enchantment.
      PassiveTree.RunicCraft.Enchants.Row speed = rows.First(r => r.Id == "weapon.local-attack-speed");
      string refused = null;
      // Why returns null when the enchantment is allowed, and a reason otherwise. Arguments are
      // evaluated left to right, so the message reads refused after Apply has filled it. If Why
      // had returned null, && would skip Apply and refused would stay null.
      Check(PassiveTree.RunicCraft.Enchants.Why(p, sword, speed, 0) != null
          && !PassiveTree.RunicCraft.Enchants.Apply(p, sword, speed, 0, new System.Random(1), out refused),
        "a second enchantment is refused: " + refused);
      // After the removal the two rolled prefixes must remain; only the enchantment's place is
      // freed.
      Check(PassiveTree.RunicCraft.Enchants.Remove(p, sword, out string removeMsg)
          && !PassiveTree.RunicCraft.Enchants.Of(sword).HasValue
          && PassiveTree.Loot.GearEnvelope.Of(sword).Count(PassiveTree.Loot.LootCatalog.Place.Prefix) == 2,
        "remove enchantment (" + removeMsg + ")");

      // Forging fills all six places, as the anvil check showed, so no prefix place is left.
      ItemDrop.ItemData full = RcFresh("SwordIron");
      RcDo(full, 8, RcPlain);
      inv.AddItem(full);
      // Accepts any reason that mentions "prefix", or the exact localized text for a missing
      // prefix place.
      Check((PassiveTree.RunicCraft.Enchants.Why(p, full, dmg, 0)?.Contains("prefix") ?? false)
          || PassiveTree.RunicCraft.Enchants.Why(p, full, dmg, 0) == L.Id("enchant.why.no-prefix", "No free prefix place on this item"),
        "full rare: " + PassiveTree.RunicCraft.Enchants.Why(p, full, dmg, 0));

      // A sword with no affixes takes the T5 attack-speed row (index 4) with no level requirement,
      // and the enchantment alone must make it Magic.
      ItemDrop.ItemData plainSword = RcFresh("SwordIron");
      inv.AddItem(plainSword);
      Check(PassiveTree.RunicCraft.Enchants.Apply(p, plainSword, speed, 4, new System.Random(3), out string plainMsg)
          && Rarity.Of(plainSword) == ItemRarity.Magic,
        "plain low-level sword takes T5 attack speed (no level gate) -> " + Rarity.Of(plainSword) + " (" + plainMsg + ")");

      // Enchanted at T1 first, then forged over with seed 12; the forge must drop the enchantment.
      ItemDrop.ItemData early = RcFresh("SwordIron");
      inv.AddItem(early);
      Check(PassiveTree.RunicCraft.Enchants.Apply(p, early, dmg, 0, new System.Random(4), out string earlyMsg),
        "enchant before forging (" + earlyMsg + ")");
      RcDo(early, 12, RcPlain);
      Check(!PassiveTree.RunicCraft.Enchants.Of(early).HasValue, "forging replaced the enchantment");

      // Tries up to 60 swords, each forged with seed 100 + i. On each, one prefix that is not item
      // damage is removed to make room, T1 item damage is applied, and the sword is sealed with
      // seed i. The loop stops at the first sword where the seal lands on the enchantment. Swords
      // where Apply fails, or where the seal falls elsewhere, are taken back out of the bag.
      bool sealedOn = false;
      for (int i = 0; i < 60 && !sealedOn; i++) {
        ItemDrop.ItemData s = RcFresh("SwordIron");
        RcDo(s, 100 + i, RcPlain);
        PassiveTree.Loot.GearEnvelope se = PassiveTree.Loot.GearEnvelope.Of(s);
        // First throws if no such prefix exists; a forged sword carries three prefixes, as the
        // anvil check showed.
        se.Affixes.Remove(se.Affixes.First(a => a.Place == PassiveTree.Loot.LootCatalog.Place.Prefix && a.Def != "weapon.local-damage"));
        se.Write(s);
        inv.AddItem(s);
        if (!PassiveTree.RunicCraft.Enchants.Apply(p, s, dmg, 0, new System.Random(i), out string _)) {
          inv.RemoveItem(s);
        } else {
          PassiveTree.Loot.ItemSeal.Seal(s, new System.Random(i));
          // ItemSeal.Of names the sealed affix. Only a seal on the enchantment's own affix tests
          // the rule below.
          if (PassiveTree.Loot.ItemSeal.Of(s) == "weapon.local-damage") {
            sealedOn = true;
            // Once sealed, the enchantment no longer counts as one, so the "already has an
            // enchantment" reason must not come back for a new row.
            Check(!PassiveTree.RunicCraft.Enchants.Of(s).HasValue
                && PassiveTree.RunicCraft.Enchants.Why(p, s, speed, 0) != L.Id("enchant.why.one", "The item already has an enchantment; remove it first"),
              "sealed enchantment became an ordinary property: a new one may go on (" + PassiveTree.RunicCraft.Enchants.Why(p, s, speed, 0) + ")");
          }
          inv.RemoveItem(s);
        }
      }
      // Fails when none of the 60 seeds sealed the enchantment.
      Check(sealedOn, "the seal landed on the enchantment within 60 tries");

      // Reuses the durability row from the block above at index 5, its T0 Unbreakable tier, which
      // LearnAll opened.
      ItemDrop.ItemData ironChest = RcFresh("ArmorIronChest");
      inv.AddItem(ironChest);
      Check(PassiveTree.RunicCraft.Enchants.Apply(p, ironChest, brk, 5, new System.Random(5), out string unbreakableMsg)
          && DurabilityAffixes.Unbreakable(ironChest),
        "T0 Unbreakable on an iron chest (" + unbreakableMsg + ")");

      // ---- t1966 The boss rows: their listings per boss and slot, their item
      // sets, and their effect on the character. ----
      {
        // Boss rows are the only ones with a non-null Boss; everything in this block works on
        // them.
        List<PassiveTree.RunicCraft.Enchants.Row> bossRows = rows.Where(r => r.Boss != null).ToList();
        (string Tok, string Row, string What, string Mode)[] boards = PassiveTree.RunicCraft.Enchants.Bosses;
        // Each entry's second field is the key that boss rows carry in Boss; the third is only
        // used in messages.
        foreach ((string tok, string key, string what, string mode) b in boards) {
          // The full set for one boss; the tests below count it by text, quiver slot and tiers.
          List<PassiveTree.RunicCraft.Enchants.Row> set = bossRows.Where(r => r.Boss == b.key).ToList();
          // Seven rows with their own text, one of them on the quiver, each
          // with the tiers up to T4.
          bool ok = PassiveTree.RunicCraft.Enchants.HasBossRows(b.key)
            && set.Count(r => r.Def.AutoText) == 7
            && set.Count(r => Array.IndexOf(r.Def.AllowAll, "quiver") >= 0) == 1
            && set.Where(r => r.Def.AutoText).All(r => Enumerable.Range(0, 4).All(i => r.Tiers[i] != null));
          // Lists each row's name and allowed slots so a wrong count can be traced in the log.
          Check(ok, b.what + " scroll opens " + set.Count + ": " + String.Join(" | ", set.Select(r => PassiveTree.RunicCraft.EnchantLoot.RowName(r) + " [" + String.Join(",", r.Def.AllowAll) + "]")));
        }

        // Each slot lists one row, and no listing carries a placeholder left in.
        foreach ((string tok, string key, string what, string mode) b in boards) {
          // Each of the four armour slots must name exactly one row for each boss. The on.Count
          // test comes first so on[0] is read only when there is exactly one row.
          string[] piece = { "slot.helmet", "slot.legs", "slot.cape", "slot.chest" };
          for (int si = 0; si < piece.Length; si++) {
            string slot = piece[si];
            List<PassiveTree.RunicCraft.Enchants.Row> on = bossRows.Where(x => x.Boss == b.key && Array.IndexOf(x.Def.AllowAll, slot) >= 0).ToList();
            Check(on.Count == 1 && !PassiveTree.RunicCraft.EnchantLoot.RowName(on[0]).Contains("{"),
              b.what + " " + slot + ": " + (on.Count != 1 ? on.Count + " rows" : PassiveTree.RunicCraft.EnchantLoot.RowName(on[0])));
          }
        }

        // With generation off and a weight of 0 or less, ordinary drops never roll these rows;
        // they can only be placed by enchanting.
        Check(bossRows.All(r => !r.Def.Generation && r.Def.Weight <= 0f),
          "boss rows are enchant-only: generation off, weight 0 (" + bossRows.Count + " rows)");

        ItemDrop.ItemData weapon = RcFresh("SwordIron");
        ItemDrop.ItemData chest = RcFresh("ArmorIronChest");
        ItemDrop.ItemData helmet = RcFresh("HelmetBronze");
        ItemDrop.ItemData shield = RcFresh("ShieldBronzeBuckler");
        // Belt bases are whatever carries the belt tag.
        ItemDrop.ItemData beltBase = null;
        // Walks the item database in order and keeps the first non-unique item tagged belt that
        // can take rarity, so which belt is used depends on that order. Null entries and items
        // without an ItemDrop are skipped.
        foreach (GameObject c in ObjectDB.instance.m_items) {
          if (c == null || c.GetComponent<ItemDrop>() == null || LootAffixes.HasUnique(c.name)) continue;
          ItemDrop.ItemData candidate = RcFresh(c.name);
          if (PassiveTree.Loot.ItemTags.Of(candidate).Has("belt") && Rarity.CanHave(candidate)) { beltBase = candidate; break; }
        }
        // If any of these rows or the belt is missing, only the check below fails and the block
        // that uses them is skipped.
        PassiveTree.RunicCraft.Enchants.Row wRow = PassiveTree.RunicCraft.Enchants.RowOf("eikthyr.physical-as-extra-lightning");
        PassiveTree.RunicCraft.Enchants.Row cRow = PassiveTree.RunicCraft.Enchants.RowOf("eikthyr.physical-taken-as-lightning");
        PassiveTree.RunicCraft.Enchants.Row gRow = PassiveTree.RunicCraft.Enchants.RowOf("eikthyr.lightning-taken-recovered");
        Check(wRow != null && cRow != null && gRow != null && beltBase != null, "Eikthyr's three rows and a belt base (" + beltBase?.m_dropPrefab?.name + ")");
        if (wRow != null && cRow != null && gRow != null && beltBase != null) {
          // Each row must fit exactly its own kind of item and be refused on the others.
          Check(PassiveTree.RunicCraft.Enchants.Fits(wRow, weapon)
            && !PassiveTree.RunicCraft.Enchants.Fits(wRow, chest) && !PassiveTree.RunicCraft.Enchants.Fits(wRow, beltBase),
            "weapon row: sword yes, chest and belt no");
          Check(PassiveTree.RunicCraft.Enchants.Fits(cRow, chest)
            && !PassiveTree.RunicCraft.Enchants.Fits(cRow, helmet) && !PassiveTree.RunicCraft.Enchants.Fits(cRow, weapon)
            && !PassiveTree.RunicCraft.Enchants.Fits(cRow, shield) && !PassiveTree.RunicCraft.Enchants.Fits(cRow, beltBase),
            "body armour row: chest yes, helmet, sword, shield and belt no");
          Check(PassiveTree.RunicCraft.Enchants.Fits(gRow, beltBase)
            && !PassiveTree.RunicCraft.Enchants.Fits(gRow, weapon) && !PassiveTree.RunicCraft.Enchants.Fits(gRow, chest),
            "jewellery row: belt yes, sword and chest no");

          // The three items go into the bag before they are enchanted.
          foreach (ItemDrop.ItemData item in new[] { weapon, chest, beltBase }) inv.AddItem(item);
          // LearnAll opened everything, yet a boss row still stops at index 3 (T4); index 4 (T5)
          // stays closed.
          Check(PassiveTree.RunicCraft.Enchants.Open(p, wRow, 3) && !PassiveTree.RunicCraft.Enchants.Open(p, wRow, 4),
            "an Undying scroll opens boss rows up to T4, never T5");
          // The single & is not short-circuited, so all three Apply calls run even if one fails,
          // and each message is filled for the log.
          bool applied = PassiveTree.RunicCraft.Enchants.Apply(p, weapon, wRow, 3, new System.Random(7), out string w2)
            & PassiveTree.RunicCraft.Enchants.Apply(p, chest, cRow, 3, new System.Random(8), out string c2)
            & PassiveTree.RunicCraft.Enchants.Apply(p, beltBase, gRow, 3, new System.Random(9), out string g2);
          // The windows match the message's sums: 4.8 × 0.7 = 3.36 and 6.4 × 0.7 = 4.48, inside
          // 3.25 to 4.59; 7 × 1.5 = 10.5 within 0.51; 5 × 0.7 = 3.5 and 6 × 0.7 = 4.2, both inside
          // 4.2 ± 1.01.
          float ew = EV(weapon), ec = EV(chest), eg = EV(beltBase);
          Check(applied && PassiveTree.RunicCraft.Enchants.Of(weapon)?.Item2 == "T4"
            && ew >= 3.2500002f && ew <= 4.59f && Mathf.Abs(ec - 10.5f) <= 0.51f && Mathf.Abs(eg - 4.2f) <= 1.01f,
            "T4 of the three onto sword, chest, belt with the slot multipliers: " + ew + " (4.8-6.4 x0.7), " + ec + " (7 x1.5), " + eg + " (5-6 x0.7) (" + w2 + c2 + g2 + ")");

          // And they read on the character.
          foreach (ItemDrop.ItemData item in new[] { weapon, chest, beltBase }) p.EquipItem(item, false);
          // Gives the equipment change time to reach the character's stats.
          yield return W(0.4f);
          // Stats are rebuilt from the worn gear into a new set, so nothing from the character's
          // other sources mixes in.
          StatSet stats = new StatSet();
          PassiveTree.Loot.GearEvaluator.AddStats(stats, p);
          // The lightning is extra damage: a 100 slashing hit must keep its 100 slashing and gain
          // exactly the sword's value as lightning.
          HitData.DamageTypes direct = new HitData.DamageTypes(); direct.m_slash = 100f;
          Conversion.Hit(ref direct, stats);
          // Only blunt is converted. With a chest value of 10.5, 100 blunt becomes 89.5 blunt and
          // 10.5 lightning, and the 10 fire stays as it was.
          HitData.DamageTypes taken = new HitData.DamageTypes(); taken.m_blunt = 100f; taken.m_fire = 10f;
          UniqueOps.ConvertTaken(ref taken, stats);
          // The recoup is stored as a fraction, so a belt value of 4.2 must read 0.042. The
          // character's live stats must agree; without a current progress, 0 is read and the check
          // fails.
          float recouped = stats.Get(Stat.Recoup, Subjects.Of(Subject.Lightning).Slotted());
          float onPlayer = PassiveTree.Progress.Current?.Stats?.Get(Stat.Recoup, Subjects.Of(Subject.Lightning).Slotted()) ?? 0f;
          Check(Mathf.Abs(direct.m_lightning - ew) < 0.01f && Mathf.Abs(direct.m_slash - 100f) < 0.01f,
            "worn sword: a 100 slashing hit gains " + direct.m_lightning.ToString("0.##") + " lightning, keeps " + direct.m_slash.ToString("0.##") + " slashing (expected " + ew + ", 100)");
          Check(Mathf.Abs(taken.m_lightning - ec) < 0.01f && Mathf.Abs(taken.m_blunt - (100f - ec)) < 0.01f && Mathf.Abs(taken.m_fire - 10f) < 0.01f,
            "worn chest: 100 blunt taken -> " + taken.m_blunt.ToString("0.##") + " blunt + " + taken.m_lightning.ToString("0.##") + " lightning, fire stays " + taken.m_fire.ToString("0.##") + " (expected " + (100f - ec) + " + " + ec + ", 10)");
          Check(Mathf.Abs(recouped - eg / 100f) < 0.001f && Mathf.Abs(onPlayer - eg / 100f) < 0.001f,
            "worn belt: lightning recoup " + recouped.ToString("0.###") + ", on the character " + onPlayer.ToString("0.###") + " (expected " + (eg / 100f) + ")");

          // Unequipped before removal so the bag never loses items that are still worn.
          foreach (ItemDrop.ItemData item in new[] { weapon, chest, beltBase }) { p.UnequipItem(item, false); inv.RemoveItem(item); }

          // The Queen's row: helmet only, and it reads for auras, minions and the Bell alike.
          PassiveTree.RunicCraft.Enchants.Row queenRow = PassiveTree.RunicCraft.Enchants.RowOf("queen.reservation-efficiency");
          Check(queenRow != null && PassiveTree.RunicCraft.Enchants.Fits(queenRow, helmet)
            && !PassiveTree.RunicCraft.Enchants.Fits(queenRow, chest) && !PassiveTree.RunicCraft.Enchants.Fits(queenRow, weapon)
            && !PassiveTree.RunicCraft.Enchants.Fits(queenRow, beltBase),
            "Queen's row: helmet yes, chest, sword and belt no");
          if (queenRow != null) {
            // Opens the Queen's rows for the helmet; LearnAll earlier may not cover it.
            PassiveTree.RunicCraft.Enchants.LearnBoss(p, "SeekerQueen", PassiveTree.Loot.BossEssences.Stage.None);
            inv.AddItem(helmet);
            // Baselines are taken before the enchantment so each gain is measured from the helmet
            // alone.
            float baseMinion = Progress.Current.Stats.Get(Stat.ReservationEfficiencyPct, Subjects.Of(Subject.Minion));
            float baseBell = Progress.Current.Stats.Get(Stat.ReservationEfficiencyPct, Subjects.Of(Subject.Bell, Subject.Construct));
            float baseAll = Progress.Current.Stats.Get(Stat.ReservationEfficiencyPct);
            bool queenApplied = PassiveTree.RunicCraft.Enchants.Apply(p, helmet, queenRow, 3, new System.Random(11), out string qMsg);
            // Stored as a fraction, so the T4 roll of 9.5 to 13 reads 0.095 to 0.13.
            float queenValue = EV(helmet) / 100f;
            p.EquipItem(helmet, false);
            // Waits for the worn helmet to reach the character's stats before the gains are read.
            yield return W(0.6f);
            float gainMinion = Progress.Current.Stats.Get(Stat.ReservationEfficiencyPct, Subjects.Of(Subject.Minion)) - baseMinion;
            float gainBell = Progress.Current.Stats.Get(Stat.ReservationEfficiencyPct, Subjects.Of(Subject.Bell, Subject.Construct)) - baseBell;
            float gainAll = Progress.Current.Stats.Get(Stat.ReservationEfficiencyPct) - baseAll;
            // The same value must appear three times: unscoped, for minions, and for the Bell with
            // constructs.
            Check(queenApplied && queenValue >= 0.095f && queenValue <= 0.13f
              && Mathf.Abs(gainMinion - queenValue) < 0.001f && Mathf.Abs(gainBell - queenValue) < 0.001f && Mathf.Abs(gainAll - queenValue) < 0.001f,
              "Queen's T4 on the worn helmet: +" + gainAll.ToString("0.###") + " for auras, +" + gainMinion.ToString("0.###") + " for minions, +" + gainBell.ToString("0.###")
              + " for the Bell (expected " + queenValue.ToString("0.###") + " of 0.095-0.13; " + qMsg + ")");

            // Unequipped and removed so the Elder test starts on a clean helmet slot.
            p.UnequipItem(helmet, false);
            inv.RemoveItem(helmet);

            // The Elder's row on a fresh helmet, read while standing still.
            PassiveTree.RunicCraft.Enchants.Row elderRow = PassiveTree.RunicCraft.Enchants.RowOf("elder.still-health-regen");
            // A fresh helmet, so the Queen's enchantment cannot interfere.
            ItemDrop.ItemData elderHelmet = RcFresh("HelmetBronze");
            if (elderRow != null && elderHelmet != null) {
              // Opens the Elder's rows before Apply.
              PassiveTree.RunicCraft.Enchants.LearnBoss(p, "gd_king", PassiveTree.Loot.BossEssences.Stage.None);
              inv.AddItem(elderHelmet);
              // Lets the character settle so the regeneration baseline is read while standing
              // still.
              yield return W(0.8f);
              float baseRegen = Progress.Current.Stats.Get(Stat.HealthRegenPct);
              bool elderApplied = PassiveTree.RunicCraft.Enchants.Apply(p, elderHelmet, elderRow, 3, new System.Random(12), out string sMsg);
              // As with the Queen, the value is read as a fraction, so the T4 roll of 22 to 30
              // reads 0.22 to 0.30.
              float elderValue = EV(elderHelmet) / 100f;
              p.EquipItem(elderHelmet, false);
              // Waits for the worn helmet to reach the character's stats before the gain is read.
              yield return W(ArenaFlat);
              float gain = Progress.Current.Stats.Get(Stat.HealthRegenPct) - baseRegen;
              Check(elderApplied && elderValue >= 0.22f && elderValue <= ArenaBumpsMax && Mathf.Abs(gain - elderValue) < 0.01f,
                "the Elder's T4 helmet while standing still: health regeneration +" + gain.ToString("0.##") + " (expected " + elderValue.ToString("0.##") + " of 0.22-0.30; " + sMsg + ")");
              p.UnequipItem(elderHelmet, false);
              inv.RemoveItem(elderHelmet);
            }
          }
        }
      }
      // Check is passed in so the ladder step's failures count in this step's summary.
      yield return BossLadderStep(p, Check);

      // ---- the window at the Runecarver Table: the Enchant tab lists rows that
      // fit the placed item, and a pick puts it on ----
      PassiveTree.RunicCraft.Enchants.LearnAll(p);
      // Spawned 1.3 m ahead of the player so the table is within use range.
      GameObject table = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneCarverTable"),
        p.transform.position + p.transform.forward * 1.3f, Quaternion.identity);
      yield return W(0.6f);
      CraftingStation station = table.GetComponentInChildren<CraftingStation>();
      // With the roof and fire requirements off, the table works in the open arena.
      station.m_craftRequireRoof = false;
      station.m_craftRequireFire = false;
      p.SetCraftingStation(station);
      InventoryGui.instance.Show(null, 3);
      yield return W(0.7f);
      // If the first open did not take, the station is set and the window is shown once more
      // before the checks.
      if (!InventoryGui.IsVisible() || p.GetCurrentCraftingStation() != station) {
        p.SetCraftingStation(station);
        InventoryGui.instance.Show(null, 3);
        InventoryGui.instance.UpdateCraftingPanel(false);
        yield return W(0.7f);
      }
      // Distance, use range and player state are logged so a failed open can be traced.
      Line("  table at " + Vector3.Distance(p.transform.position, station.transform.position).ToString("0.0")
        + " m, in use range " + station.InUseDistance(p) + ", teleporting " + p.IsTeleporting() + ", dead " + p.IsDead());
      Line("  gui visible " + InventoryGui.IsVisible() + ", station "
        + (p.GetCurrentCraftingStation() != null ? Utils.GetPrefabName(p.GetCurrentCraftingStation().gameObject) : AgNone));
      // TestOpen reports whether the Enchant tab opened.
      Check(PassiveTree.UI.EnchantWindow.TestOpen(), "Enchant tab opens at the Runecarver Table");
      yield return W(0.5f);

      ItemDrop.ItemData bow;
      {
        // More than five rows counts as a filled list.
        Check(PassiveTree.UI.EnchantWindow.TestRows > 5, "list shows rows: " + PassiveTree.UI.EnchantWindow.TestRows);
        // t2115: a property cut with an ellipsis shows its whole line on hover.
        string cutTip = PassiveTree.UI.EnchantWindow.TestCutTip();
        // TestCutTip returns null when every cut property shows its whole line; otherwise it
        // returns a description for the log.
        Check(cutTip == null, "t2115: a property cut with an ellipsis shows its whole line on hover" + (cutTip != null ? " - " + cutTip : ""));
        yield return Shot("enchant-tab-empty", ArenaBumpsMax);

        // A level-80 rare bow with seed 6. The loop trims suffixes to at most two, which leaves
        // one suffix place free.
        bow = RcFresh("BowFineWood");
        PassiveTree.Loot.LootRoller.Generate(bow, 80, ItemRarity.Rare, 0f, new System.Random(6), "creature", out string _);
        PassiveTree.Loot.GearEnvelope bow2 = PassiveTree.Loot.GearEnvelope.Of(bow);
        while (bow2.Count(PassiveTree.Loot.LootCatalog.Place.Suffix) > 2)
          bow2.Affixes.Remove(bow2.Affixes.First(a => a.Place == PassiveTree.Loot.LootCatalog.Place.Suffix));
        bow2.Write(bow); inv.AddItem(bow);
        PassiveTree.UI.EnchantWindow.Place(bow);
        yield return W(0.5f);
        // Placing the item must switch the window to the tab TabFor gives a bow.
        Check(PassiveTree.UI.EnchantWindow.TestShownTab == "bow",
          "placing a bow opens the Bows tab: " + PassiveTree.UI.EnchantWindow.TestShownTab);

        // Takes the first ordinary row that Why allows at index 2 (T3). If there is none, it falls
        // back to any fitting row; First throws if no row fits the bow.
        PassiveTree.RunicCraft.Enchants.Row bowRow = rows.FirstOrDefault(r => r.Boss == null && PassiveTree.RunicCraft.Enchants.Why(p, bow, r, 2) == null)
          ?? rows.First(r => PassiveTree.RunicCraft.Enchants.Fits(r, bow));
        // Picks the same row and index the check below expects.
        PassiveTree.UI.EnchantWindow.TestPick(bowRow, 2);
        yield return W(0.5f);
        yield return Shot("enchant-tab-picked", ArenaBumpsMax);
        PassiveTree.UI.EnchantWindow.TestApply();
        yield return W(0.6f);
        // Owners[2] is the owner of the T3 slot; its id must be what Of reports after the window's
        // Apply.
        Check(PassiveTree.RunicCraft.Enchants.Of(bow)?.Item1 == bowRow.Owners[2].Id,
          "window Enchant put " + bowRow.Id + " level III on the bow: " + PassiveTree.RunicCraft.Enchants.Of(bow)?.Item1
          + " " + PassiveTree.RunicCraft.Enchants.Of(bow)?.Item2 + " ("
          + PassiveTree.RunicCraft.Enchants.Why(p, bow, bowRow, 2) + ")");
        // Records the window after the Apply.
        yield return Shot("enchant-tab-applied", ArenaBumpsMax);

        // The tooltip, with the character window behind it.
        ItemTooltipShot(bow);
        // The hover is shown only if the window is still open.
        if (InventoryGui.IsVisible()) {
          yield return SgShow(InventoryGui.instance.m_playerGrid, bow);
          yield return Shot("enchant-tooltip", 0.6f);
          UITooltip.HideTooltip();
        }
      }

      // ---- removing through the window, the three scrolls on the ground, and
      // the clean-up ----
      {
        // The removal goes through the window, not through Enchants.Remove directly.
        PassiveTree.UI.EnchantWindow.TestRemove();
        yield return W(0.4f);
        Check(!PassiveTree.RunicCraft.Enchants.Of(bow).HasValue, "window Remove took it off");

        // The station is cleared before the table is destroyed, so the player is not left holding
        // a destroyed station.
        InventoryGui.instance.Hide(); p.SetCraftingStation(null);
        ZNetScene.instance.Destroy(table);

        // Collected so every spawned scroll can be destroyed at the end.
        List<GameObject> spawnedItems = new List<GameObject>();
        // Auto pickup is off so the three scrolls stay on the ground for the screenshot.
        bool autoPickup = Player.m_enableAutoPickup; Player.m_enableAutoPickup = false;
        Vector3 fwd = p.transform.forward, side = p.transform.right;
        // One per scroll item.
        string[] dropped = { "theme:fire:2", "t0:gear.max-health", "boss:Eikthyr" };
        // One scroll of each kind. (i - 1) × 0.55 m spaces them -0.55, 0 and 0.55 m sideways, 1.6
        // m ahead. Each is tagged for another owner, so the player cannot pick them up.
        for (int i = 0; i < dropped.Length; i++) {
          GameObject prefab = ObjectDB.instance.GetItemPrefab(PassiveTree.RunicCraft.EnchantLoot.PrefabFor(dropped[i]));
          ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
          data.m_dropPrefab = prefab; data.m_customData = new Dictionary<string, string> { { "pt.scroll", dropped[i] }, { "pt.scroll.for", "12345" } };
          Vector3 at = p.transform.position + fwd * 1.6f + side * (i - 1) * 0.55f + Vector3.up * ArenaBumpsMax;
          ItemDrop drop = ItemDrop.DropItem(data, 1, at, Quaternion.Euler(0f, 90f, 0f));
          if (drop != null) spawnedItems.Add(drop.gameObject);
        }
        // Gives the drops time to fall and settle before the shot.
        yield return W(1.5f);
        // Look down at the scrolls.
        Vector3 eyeDir = (fwd - Vector3.up * 0.75f).normalized;
        // Both the setter and the field are written so the view points down at the scrolls.
        p.SetLookDir(eyeDir);
        p.m_lookDir = eyeDir;
        // The camera distance is saved here, pulled in close for the shot, and restored
        // afterwards.
        float cameraOut = GameCamera.instance != null ? GameCamera.instance.m_distance : 0f;
        if (GameCamera.instance != null) GameCamera.instance.m_distance = 0.4f;
        // The player model is hidden so it does not cover the scrolls, and shown again straight
        // after the shot.
        if (p.m_visual != null) p.m_visual.SetActive(false);  // t414
        yield return Shot("enchant-scrolls", 0.6f);
        if (p.m_visual != null) p.m_visual.SetActive(true);
        if (GameCamera.instance != null) GameCamera.instance.m_distance = cameraOut;
        // Destroyed through ZNetScene; entries already gone are skipped.
        foreach (GameObject d in spawnedItems) if (d != null) ZNetScene.instance.Destroy(d);
        Player.m_enableAutoPickup = autoPickup;
        // Clears the knowledge LearnAll gave, so later steps start with nothing learned.
        PassiveTree.RunicCraft.Enchants.Forget(p);
        // Removes only the test items still in the bag.
        foreach (ItemDrop.ItemData item in new[] { sword, full, plainSword, early, ironChest, bow }) if (inv.ContainsItem(item)) inv.RemoveItem(item);
        // Removes dust by its localized name, up to 99999, which clears what Stock added along
        // with any dust already in the bag.
        inv.RemoveItem(Localization.instance.Localize(ObjectDB.instance.GetItemPrefab("PT_AzuriteDust").GetComponent<ItemDrop>().m_itemData.m_shared.m_name), 99999, -1, true);
        inv.RemoveItem(Localization.instance.Localize(ObjectDB.instance.GetItemPrefab("PT_DivineAzuriteDust").GetComponent<ItemDrop>().m_itemData.m_shared.m_name), 99999, -1, true);
        yield return W(0.1f);
      }
      // bad holds every failed Check, including those from the ladder step.
      Line("  enchant: " + (bad == 0 ? "OK" : bad + " problem(s)"));
      Line("  errors: " + ErrStop());
    }
  }
}
