/*
 * Runs a coroutine self-test of the Rune of Change that logs one ok/FAIL line per check and counts
 * failures in a local tally. The checks cover registration and recipe, reforging magic gear 1200
 * times per base item, rejecting invalid targets without changing them, drop selection, and
 * spending the rune through the inventory screen for both a bag and a chest. One seeded generator
 * feeds every roll, and each step that touches global state (the affix pool, the currency gate,
 * the open UI, the spawned chest) restores it in a finally block.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator RuneChange1025Step(Player p)
        {
            var bad = 0;
            ErrStart();
            Clear(p); Rows();
            // A fixed seed shared by Give, the reforge loop and the currency draws, so every roll
            // below comes from one sequence.
            var rng = new System.Random(1025);
            // A stack of ten leaves room for the two real spends in the UI section, where each
            // check compares the stack count before and after.
            var ordinary = GiveRaw(p, "PT_RuneOfChange"); ordinary.m_stack = 10;
            Ok(Runes.IsCurrency(ordinary) && RuneActions.Targets("PT_RuneOfChange") && ordinary.GetIcon() != null && Runes.CatOf(ordinary) == Runes.RuneCat.Rune, "ordinary rune registered with provided icon and targeted use");
            Ok(L.Id("item.PT_RuneOfChange.name", "") != "" && Runes.ActionOf(ordinary).Contains("1–2"), "localized name and explicit 1–2 action available");
            var recipe = ObjectDB.instance.m_recipes.SingleOrDefault(r => r != null && r.m_item != null && r.m_item.gameObject.name == "PT_RuneOfChange");
            Ok(recipe != null && recipe.m_craftingStation == RuneCarverTable.StationComponent && recipe.m_resources.Length == 2 && recipe.m_resources.Any(r => r.m_resItem.gameObject.name == "PT_AzuriteDust" && r.GetAmount(1) == 25) && recipe.m_resources.Any(r => r.m_resItem.gameObject.name == "PT_BlankRunestone" && r.GetAmount(1) == 1), "runecarver recipe: blank stone + 25 ordinary dust");

            // Covers weapon, bow, shield and armour bases, plus the first ring and first belt from
            // their catalogs.
            var daughters = new[] { "AxeFlint", "Bow", "ShieldWood", "ArmorLeatherChest" }.Concat(Rings.All.Take(1).Select(k => k.Id)).Concat(Belts.All.Take(1).Select(k => k.Id));
            foreach (var daughter in daughters)
            {
                var item = Give(daughter); var env = GearEnvelope.Of(item); var guid = env.Guid; var level = env.ItemLevel;
                item.m_customData["pt.sockets"] = "rdc"; item.m_customData["povtest.sentinel"] = "preserve"; item.m_quality = 2; item.m_durability = 17f; item.m_crafterName = "RuneTest";
                int seen = 0, two = 0; var signatures = new HashSet<string>(); bool valid = true;
                for (var i = 0; i < 1200; i++)
                {
                    // A refused reforge marks the base invalid and stops early, since later rolls
                    // would only check an unchanged item.
                    if (!LootRoller.ReforgeMagic(item, 0f, rng, out _)) { valid = false; break; }
                    var current = GearEnvelope.Of(item); var tags = ItemTags.Of(item);
                    // A legal magic roll has one or two affixes, with at most one prefix and at
                    // most one suffix.
                    valid &= Rarity.Of(item) == ItemRarity.Magic && current.Affixes.Count >= 1 && current.Affixes.Count <= 2 && current.Count(LootCatalog.Place.Prefix) <= 1 && current.Count(LootCatalog.Place.Suffix) <= 1;
                    valid &= current.Affixes.All(a => a.Definition != null && a.Definition.Fits(tags, level) && a.Definition.Tier(a.Tier).Allows(level));
                    // Affix groups must not repeat; with two affixes, two distinct groups are
                    // required.
                    valid &= current.Affixes.Select(a => a.Definition.Group).Distinct().Count() == current.Affixes.Count;
                    valid &= current.Guid == guid && current.ItemLevel == level && current.Origin == "drop" && item.m_customData["pt.sockets"] == "rdc" && item.m_customData["povtest.sentinel"] == "preserve" && item.m_quality == 2 && item.m_durability == 17f && item.m_crafterName == "RuneTest";
                    if (current.Affixes.Count == 1) seen++; else two++;
                    signatures.Add(string.Join(",", current.Affixes.Select(a => a.Def + ":" + a.Tier)));
                    // Encoding, decoding and encoding again must give the same string, so the save
                    // format loses nothing.
                    valid &= GearEnvelope.Decode(current.Encode()).Encode() == current.Encode();
                }
                // Passing needs both affix counts to occur at least once and more than five
                // distinct def:tier signatures, which rules out a reforge stuck on a few outcomes.
                Ok(valid && seen > 0 && two > 0 && signatures.Count > 5, daughter + ": 1200 legal rolls, both counts, varied pool; identity, sockets, quality and save round-trip preserved (" + seen + "/" + two + ")");
            }

            // Non-magic rarities and protected states are rejected without mutation.
            foreach (var rarity in new[] { ItemRarity.Common, ItemRarity.Rare, ItemRarity.Unique, ItemRarity.Legendary })
            {
                // The item is rolled as magic and then forced to another rarity, so only rarity
                // differs from a valid target.
                var item = Give("AxeFlint"); Rarity.Set(item, rarity);
                var before = item.m_customData["pt.gear"];
                Ok(!RuneActions.Apply("PT_RuneOfChange", item, out _, out _) && item.m_customData["pt.gear"] == before, "rejects " + rarity + " without mutation");
            }
            foreach (var state in new[] { "pt.unid", "pt.corrupt", "pt.sealed" })
            {
                // Each protected flag is set alone on an otherwise valid magic axe.
                var item = Give("AxeFlint"); item.m_customData[state] = "1"; var before = item.m_customData["pt.gear"];
                Ok(!RuneActions.Apply("PT_RuneOfChange", item, out _, out _) && item.m_customData["pt.gear"] == before, "rejects protected state " + state);
            }
            // The affix list is emptied and written back; this case is checked with CanTarget
            // rather than Apply.
            var empty = Give("AxeFlint"); var emptyEnv = GearEnvelope.Of(empty); emptyEnv.Affixes.Clear(); emptyEnv.Write(empty);
            Ok(!RuneActions.CanTarget("PT_RuneOfChange", empty), "rejects magic item with zero affixes");
            // A full copy of the custom data is taken before the global affix pool is emptied.
            var fail = Give("AxeFlint"); var failingSave = new Dictionary<string, string>(fail.m_customData); var savedPool = LootCatalog.Affixes.ToList();
            // Atomic means equal key count plus every original key still holding its old value, so
            // nothing was added, removed or changed, and a non-empty reason is returned.
            try { LootCatalog.Affixes.Clear(); var fails = !RuneActions.Apply("PT_RuneOfChange", fail, out var failReason, out _) && !string.IsNullOrEmpty(failReason) && failingSave.Count == fail.m_customData.Count && failingSave.All(Kept); Ok(fails, "empty eligible pool fails atomically with reason"); }
            finally { LootCatalog.Affixes.AddRange(savedPool); }

            var ordinaryDef = LootCatalog.Currency.SingleOrDefault(c => c.Id == "PT_RuneOfChange");
            Ok(ordinaryDef != null && ordinaryDef.Tier == 3 && ordinaryDef.Weight == 400f && ordinaryDef.Family == "runes" && !ordinaryDef.Corrupted, "middle ordinary currency tier and weight");

            // The currency gate is pinned while the native currency reward is rolled.
            var currencyGate = LootSystem.GateEntry(LootSystem.Group.Currency); var original = currencyGate.Value; var produced = 0;
            var ctx = new LootDrops.Context { Source = "creature", Level = 60, Gate = p, Biome = "Swamp" };
            try
            {
                currencyGate.Value = 3;
                // CurrencyReward is reached through reflection and called as a static method with
                // the context and the shared generator.
                var currencyRoll = AccessTools.Method(typeof(LootDrops), "CurrencyReward");
                for (var i = 0; i < 10000; i++)
                {
                    var reward = (LootDrops.Reward)currencyRoll.Invoke(null, new object[] { ctx, rng });
                    // A null reward counts as no drop; one Rune of Change in 10000 draws is enough
                    // to pass.
                    if (reward?.Prefab.name == "PT_RuneOfChange") produced++;
                }
            }
            finally { currencyGate.Value = original; }
            Ok(produced > 0, "native currency selection produces Rune of Change: " + produced + "/10000");

            // Native consumption from inventory and a real container, using the game's right-click/place path.
            var gui = InventoryGui.instance; GameObject bag = null; var target = Give("AxeFlint"); p.GetInventory().AddItem(target);
            try
            {
                foreach (var inChest in new[] { false, true })
                {
                    var holder = p.GetInventory();
                    if (inChest)
                    {
                        gui.Hide(); bag = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), p.transform.position + Vector3.right * 2f, Quaternion.identity);
                        // The target leaves the player inventory before it enters the chest, so
                        // only one copy exists.
                        var container = bag.GetComponent<Container>(); var chestInv = container.GetInventory(); holder.RemoveItem(target); chestInv.AddItem(target); gui.Show(container, 1);
                    }
                    else gui.Show(null, 1);
                    yield return W(ArenaBumpsMax);
                    // The rune is always taken from the player grid; the target's grid depends on
                    // where it currently is.
                    var grid = inChest ? gui.m_containerGrid : gui.m_playerGrid;
                    var bodyCount = ordinary.m_stack; var before = GearEnvelope.Of(target).Encode();
                    // A right-click on the rune followed by selecting the target is the same input
                    // path a player uses.
                    gui.OnRightClickItem(gui.m_playerGrid, ordinary, ordinary.m_gridPos);
                    gui.OnSelectedItem(grid, target, target.m_gridPos, default);
                    Ok(ordinary.m_stack == bodyCount - 1 && GearEnvelope.Of(target).Encode() != before && Rarity.Of(target) == ItemRarity.Magic, "native " + (inChest ? "chest" : "bag") + " application: one rune spent, fresh affixes saved");
                    yield return Shot("rune-change-" + (inChest ? "chest" : "bag"), ArenaBumpsMax);
                    // Corruption makes the target invalid without changing its gear data, so the
                    // next application must leave both the stack and the gear string as they are.
                    var invalidBefore = target.m_customData["pt.gear"]; target.m_customData["pt.corrupt"] = "1"; var invalidCount = ordinary.m_stack;
                    gui.OnRightClickItem(gui.m_playerGrid, ordinary, ordinary.m_gridPos); gui.OnSelectedItem(grid, target, target.m_gridPos, default);
                    Ok(ordinary.m_stack == invalidCount && target.m_customData["pt.gear"] == invalidBefore, "invalid target in " + (inChest ? "chest" : "bag") + " spends no rune");
                    // The flag is removed so the chest pass starts with a valid target.
                    target.m_customData.Remove("pt.corrupt"); gui.Hide();
                }
            }
            finally
            {
                gui.Hide();
                // The chest is destroyed only if the second pass created it.
                if (bag != null) ZNetScene.instance.Destroy(bag);
                Clear(p); Rows();
            }

            Line("  runechange1025: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());

            // The local helper raises the failure tally that the summary line reports.
            void Ok(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok   " : "  FAIL ") + what);
            }

            // Every item is rolled as magic at level 60 from the shared generator unless a level
            // is given.
            ItemDrop.ItemData Give(string id, int level = 60) => LootRoller.RollItem(id, level, ItemRarity.Magic, rng);

            // Compares against the item's live custom data, so it reflects any change Apply made.
            bool Kept(KeyValuePair<string, string> kv) => fail.m_customData.TryGetValue(kv.Key, out var value) && value == kv.Value;
        }
    }
}
