/*
 * Runs an in-game check of the Rune of Change: it verifies registration, the runecarver recipe and
 * catalog data, then rerolls several item kinds many times and checks every result. It also
 * confirms that wrong rarities, protected states, affixless items and an empty affix pool are
 * rejected without changing the item. It samples native currency drops, then applies the rune
 * through the real inventory GUI in the bag and in a spawned chest. Each check goes through one
 * shared tally object whose count decides the final summary line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;
using PassiveTree.Loot;

namespace PassiveTree;

/// <summary>
/// Self-test + screenshot capture.
/// </summary>
public static partial class SelfTest {
    /// <summary>
    /// Per-run state shared by the checks: a failure count, the seeded generator every roll draws
    /// from, and the item that the pool-empty check inspects.
    /// </summary>
    private sealed class om {
        public int bad;
        public System.Random rng;
        public ItemDrop.ItemData fail;
        /// <summary>
        /// Counts a false condition as a problem and logs the description, prefixed "ok" or "FAIL",
        /// so one failure never stops the remaining checks.
        /// </summary>
        public void puz(bool ok, string what) {
            if (!ok) bad++;
            Line((ok ? "  ok   " : "  FAIL ") + what);
        }
        // Every item is a fresh copy rolled as a magic drop at the given level from the shared generator.
        public ItemDrop.ItemData pva(string id, int level) {
            ItemDrop.ItemData item = ItemCopy(id);
            LootRoller.Generate(item, level, ItemRarity.Magic, 0f, rng, "drop", out _);
            return item;
        }
        // Compares against the item's live custom data, so it reflects any change Apply made.
        public bool pvb(KeyValuePair<string, string> kv) => fail.m_customData.TryGetValue(kv.Key, out var value) && value == kv.Value;
    }

    /// <summary>
    /// Coroutine: the GUI steps yield waits and screenshots, so it must be driven by the caller's
    /// enumerator loop.
    /// </summary>
    private static IEnumerator RuneChange1025(Player p) {
        var core = new om();
        ErrStart();
        core.bad = 0;
        Clear(p); Rows();
        // A fixed seed makes every roll, reforge and drop sample below reproducible from run to
        // run.
        core.rng = new System.Random(1025);

        // A stack of 10 is enough for the two GUI passes, which each spend one rune when they
        // succeed.
        ItemDrop.ItemData control = GiveRaw(p, "PT_RuneOfChange");
        control.m_stack = 10;
        core.puz(Runes.IsCurrency(control) && RuneActions.Targets("PT_RuneOfChange") && control.GetIcon() != null && Runes.CatOf(control) == Runes.RuneCat.Rune, "ordinary rune registered with provided icon and targeted use");
        core.puz(L.Id("item.PT_RuneOfChange.name", "") != "" && Runes.ActionOf(control).Contains("1–2"), "localized name and explicit 1–2 action available");

        // SingleOrDefault throws if two recipes produce this rune, so a duplicate fails loudly
        // rather than matching either one.
        Recipe recipe = ObjectDB.instance.m_recipes.SingleOrDefault(r => r != null && r.m_item != null && r.m_item.gameObject.name == "PT_RuneOfChange");
        core.puz(recipe != null && recipe.m_craftingStation == RuneCarverTable.StationComponent && recipe.m_resources.Length == 2
            && recipe.m_resources.Any(r => r.m_resItem.gameObject.name == "PT_AzuriteDust" && r.GetAmount(1) == 25)
            && recipe.m_resources.Any(r => r.m_resItem.gameObject.name == "PT_BlankRunestone" && r.GetAmount(1) == 1),
            "runecarver recipe: blank stone + 25 ordinary dust");

        // Four vanilla items plus the first ring and first belt; if either list is empty, Take(1)
        // adds nothing for it.
        var ids = new[] { "AxeFlint", "Bow", "ShieldWood", "ArmorLeatherChest" }
            .Concat(Rings.All.Take(1).Select(k => k.Id))
            .Concat(Belts.All.Take(1).Select(k => k.Id));
        foreach (string id in ids) {
            ItemDrop.ItemData item = core.pva(id, 60);
            GearEnvelope start = GearEnvelope.Of(item);
            string guid = start.Guid;
            int level = start.ItemLevel;
            // These sentinel values are set before rerolling, so the loop can prove that reforging
            // touches only the affixes.
            item.m_customData["pt.sockets"] = "rdc";
            item.m_customData["povtest.sentinel"] = "preserve";
            item.m_quality = 2;
            item.m_durability = 17f;
            item.m_crafterName = "RuneTest";
            int singles = 0, doubles = 0;
            var seen = new HashSet<string>();
            bool ok = true;
            // With 1200 rerolls per item, a rule broken by a rare roll is likely to show up; a
            // failed reforge stops the loop and fails the item.
            for (int i = 0; i < 1200; i++) {
                if (!LootRoller.ReforgeMagic(item, 0f, core.rng, out string error)) {
                    ok = false;
                    break;
                }
                GearEnvelope env = GearEnvelope.Of(item);
                ItemTags tags = ItemTags.Of(item);
                // A legal magic roll has one or two affixes, with at most one prefix and at most
                // one suffix.
                ok &= Rarity.Of(item) == ItemRarity.Magic && env.Affixes.Count >= 1 && env.Affixes.Count <= 2
                    && env.Count(LootCatalog.Place.Prefix) <= 1 && env.Count(LootCatalog.Place.Suffix) <= 1;
                ok &= env.Affixes.All(a => a.Definition != null && a.Definition.Fits(tags, level) && a.Definition.Tier(a.Tier).Allows(level));
                // Distinct group count equal to affix count means no two affixes share a group.
                ok &= env.Affixes.Select(a => a.Definition.Group).Distinct().Count() == env.Affixes.Count;
                ok &= env.Guid == guid && env.ItemLevel == level && env.Origin == "drop"
                    && item.m_customData["pt.sockets"] == "rdc" && item.m_customData["povtest.sentinel"] == "preserve"
                    && item.m_quality == 2 && item.m_durability == 17f && item.m_crafterName == "RuneTest";
                if (env.Affixes.Count == 1) singles++;
                else doubles++;
                seen.Add(string.Join(",", env.Affixes.Select(a => a.Def + ":" + a.Tier)));
                // Encoding, decoding and encoding again must give identical text, or saved data
                // would drift on reload.
                ok &= GearEnvelope.Decode(env.Encode()).Encode() == env.Encode();
            }
            // Both counts must appear, and there must be more than five distinct affix/tier
            // combinations across the 1200 rolls.
            core.puz(ok && singles > 0 && doubles > 0 && seen.Count > 5, id + ": 1200 legal rolls, both counts, varied pool; identity, sockets, quality and save round-trip preserved (" + singles + "/" + doubles + ")");
        }

        foreach (ItemRarity rarity in new[] { ItemRarity.Common, ItemRarity.Rare, ItemRarity.Unique, ItemRarity.Legendary }) {
            ItemDrop.ItemData item = core.pva("AxeFlint", 60);
            Rarity.Set(item, rarity);
            string before = item.m_customData["pt.gear"];
            // The gear string is compared before and after, so a rejection that still wrote data
            // counts as a failure.
            core.puz(!RuneActions.Apply("PT_RuneOfChange", item, out _, out _, null) && item.m_customData["pt.gear"] == before, "rejects " + rarity + " without mutation");
        }

        foreach (string key in new[] { "pt.unid", "pt.corrupt", "pt.sealed" }) {
            ItemDrop.ItemData item = core.pva("AxeFlint", 60);
            item.m_customData[key] = "1";
            string before = item.m_customData["pt.gear"];
            core.puz(!RuneActions.Apply("PT_RuneOfChange", item, out _, out _, null) && item.m_customData["pt.gear"] == before, "rejects protected state " + key);
        }

        ItemDrop.ItemData bare = core.pva("AxeFlint", 60);
        GearEnvelope bareEnv = GearEnvelope.Of(bare);
        bareEnv.Affixes.Clear();
        bareEnv.Write(bare);
        // The envelope is written back with no affixes, and targeting is checked through CanTarget
        // rather than Apply.
        core.puz(!RuneActions.CanTarget("PT_RuneOfChange", bare), "rejects magic item with zero affixes");

        // Stored on the shared object so pvb, used as a predicate below, can read its live data.
        core.fail = core.pva("AxeFlint", 60);
        var saved = new Dictionary<string, string>(core.fail.m_customData);
        List<LootCatalog.AffixDef> pool = LootCatalog.Affixes.ToList();
        try {
            // The finally block puts the pool back even if Apply throws, so later checks and play
            // still see every affix.
            LootCatalog.Affixes.Clear();
            // Equal counts plus every saved pair still matching means no key was added, removed or
            // changed.
            core.puz(!RuneActions.Apply("PT_RuneOfChange", core.fail, out string reason, out _, null) && !string.IsNullOrEmpty(reason)
                && saved.Count == core.fail.m_customData.Count && saved.All(core.pvb), "empty eligible pool fails atomically with reason");
        } finally {
            LootCatalog.Affixes.AddRange(pool);
        }

        LootCatalog.CurrencyDef currency = LootCatalog.Currency.SingleOrDefault(c => c.Id == "PT_RuneOfChange");
        core.puz(currency != null && currency.Tier == 3 && currency.Weight == 400f && currency.Family == "runes" && !currency.Corrupted, "middle ordinary currency tier and weight");

        ConfigEntry<int> gate = LootSystem.GateEntry(LootSystem.Group.Currency);
        int oldGate = gate.Value;
        int hits = 0;
        var context = new LootDrops.Context { Source = "creature", Level = 60, Gate = p, Biome = "Swamp" };
        try {
            // The currency gate is raised to 3 only for the sampling and restored in finally.
            gate.Value = 3;
            // CurrencyReward is reached by reflection; a null reward counts as a miss through the
            // null-conditional.
            MethodInfo reward = AccessTools.Method(typeof(LootDrops), "CurrencyReward");
            for (int i = 0; i < 10000; i++) {
                if (((LootDrops.Reward)reward.Invoke(null, new object[] { context, core.rng }))?.Prefab.name == "PT_RuneOfChange")
                    hits++;
            }
        } finally {
            gate.Value = oldGate;
        }
        core.puz(hits > 0, "native currency selection produces Rune of Change: " + hits + "/10000");

        InventoryGui gui = InventoryGui.instance;
        GameObject chest = null;
        ItemDrop.ItemData host = core.pva("AxeFlint", 60);
        p.GetInventory().AddItem(host);
        try {
            // The first pass targets the item in the player bag; the second moves the same item
            // into a chest two units to the player's right.
            foreach (bool container in new[] { false, true }) {
                if (container) {
                    gui.Hide();
                    chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), p.transform.position + Vector3.right * 2f, Quaternion.identity);
                    Container box = chest.GetComponent<Container>();
                    Inventory boxInventory = box.GetInventory();
                    p.GetInventory().RemoveItem(host);
                    boxInventory.AddItem(host);
                    gui.Show(box, 1);
                } else {
                    gui.Show(null, 1);
                }
                // Gives the opened GUI time to lay out before the grids are clicked.
                yield return W(0.3f);

                InventoryGrid grid = container ? gui.m_containerGrid : gui.m_playerGrid;
                int stack = control.m_stack;
                string before = GearEnvelope.Of(host).Encode();
                // Right-clicking the rune arms it, and selecting the host then applies it, the
                // same sequence a player uses.
                gui.OnRightClickItem(gui.m_playerGrid, control, control.m_gridPos);
                gui.OnSelectedItem(grid, host, host.m_gridPos, InventoryGrid.Modifier.Select);
                core.puz(control.m_stack == stack - 1 && GearEnvelope.Of(host).Encode() != before && Rarity.Of(host) == ItemRarity.Magic,
                    "native " + (container ? "chest" : "bag") + " application: one rune spent, fresh affixes saved");
                yield return Shot("rune-change-" + (container ? "chest" : "bag"), 0.3f);

                var kept = new Dictionary<string, string>(host.m_customData);
                // Marking the host corrupt makes it an invalid target; the rune stack and the gear
                // data must both stay unchanged.
                host.m_customData["pt.corrupt"] = "1";
                stack = control.m_stack;
                gui.OnRightClickItem(gui.m_playerGrid, control, control.m_gridPos);
                gui.OnSelectedItem(grid, host, host.m_gridPos, InventoryGrid.Modifier.Select);
                core.puz(control.m_stack == stack && host.m_customData["pt.gear"] == kept["pt.gear"], "invalid target in " + (container ? "chest" : "bag") + " spends no rune");
                // The flag is removed so the next pass starts from a valid target.
                host.m_customData.Remove("pt.corrupt");
                gui.Hide();
            }
        } finally {
            // Runs however the coroutine ends, so no GUI, chest or test items are left behind.
            gui.Hide();
            if (chest != null) ZNetScene.instance.Destroy(chest);
            Clear(p); Rows();
        }

        // Reports "OK" only when no check failed, followed by the error count collected since
        // ErrStart.
        Line("  runechange1025: " + (core.bad == 0 ? "OK" : core.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
