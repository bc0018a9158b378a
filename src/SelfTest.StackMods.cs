/*
 * Runs one self-test step as a Unity coroutine: it checks how item stacks treat implicit values
 * and custom data, scans the item database, and then tests two optional mods that it reaches only
 * through reflection. The sections run in order A to D and share the player's inventory, which is
 * cleared before most tests. Section D also shares a spawned chest, and the finally block destroys
 * it. Each check prints a line and adds to a local failure count, and that count becomes the
 * summary line at the end. A mod whose type cannot be found is skipped with a logged line, and the
 * skip does not count as a failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Stack rules and the stack mods: implicits on stacks, the item list, the stack
        // size mod's limits and the quick stack mod's restock, sort and quick stack.
        private static IEnumerator StackModsStep(Player p)
        {
            // Paired with the ErrStop call in the last line, whose result is printed after the
            // summary.
            ErrStart();
            // Counts failed checks across all four sections; the summary prints OK only while it
            // is still zero.
            int bad = 0;

            // Captures bad. Every check prints a line whether it passes or not, so the log lists
            // every check, and only a failure raises the count.
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok   " : "  FAIL ") + what);
            }

            Inventory inv = p.GetInventory();
            // Looked up once so the sort check in D can count arrow stacks by their drop prefab
            // rather than by their name.
            GameObject arrowPrefab = ObjectDB.instance.GetItemPrefab("ArrowWood");
            // Declared outside the try so the finally block can still destroy the chest if section
            // D throws partway through.
            GameObject chest = null;
            try
            {
                Clear(p);

                // A: implicits are read, never stored
                ItemDrop.ItemData fresh = NewItem("ArrowWood", 20, new Vector2i(0, 1));
                Place(inv, fresh);
                // Implicits are read from the item itself; the check needs at least one entry with
                // a positive value.
                var implicits = Implicits.Of(fresh);
                Check(implicits.Count > 0 && implicits[0].Item2 > 0, "A fresh stack reads its implicit: "
                    + (implicits.Count > 0 ? implicits[0].Item1.Id + " = " + implicits[0].Item2 : AgNone));
                Check(!fresh.m_customData.ContainsKey("pt.implicit"),
                    string.Format("A a fresh stack stores no implicit ({0} keys of custom data)", fresh.m_customData.Count));

                ItemDrop.ItemData saved = NewItem("ArrowWood", 5, new Vector2i(1, 1));
                // Writes the implicit's id with a value of 1 under the same key the fresh stack
                // must not carry, which mimics a stack saved with a stored value.
                if (implicits.Count > 0) saved.m_customData["pt.implicit"] = implicits[0].Item1.Id + ":1";
                Place(inv, saved);
                Check(!saved.m_customData.ContainsKey("pt.implicit"), "A a stack saved with a stored implicit loses it on the next inventory change");
                // After the key is stripped, the saved stack must read the same value as the fresh
                // one. For example, if the fresh stack reads 3, the saved stack must also read 3.
                Check(implicits.Count > 0 && implicits[0].Item2 == Implicits.Value(saved, implicits[0].Item1), "A a stack that had a stored value reads the fixed one");

                ItemDrop.ItemData landed = NewItem("Fish1", 1, new Vector2i(2, 1));
                landed.m_customData["pt.fish.caught"] = "1";
                ItemDrop.ItemData plain = NewItem("Fish1", 1, new Vector2i(3, 1));
                // SameData must ignore the caught mark, so a landed fish still merges with
                // ordinary fish.
                Check(StackRules.SameData(landed, plain), "A a landed fish and one without the mark are the same stack");

                // B: the item list as the stack size mod walks it
                int badNames = 0;
                int nullIcons = 0;
                int nullEntries = 0;
                int total = 0;
                var samples = new List<string>();
                // Characters the check treats as unusable in a config key; the key looked up in
                // section C is an item name plus a suffix.
                char[] forbidden = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };
                // total counts null entries as well; objects with no ItemDrop are skipped and not
                // counted as faults.
                foreach (GameObject item in ObjectDB.instance.m_items)
                {
                    total++;
                    if (item == null)
                    {
                        nullEntries++;
                        continue;
                    }
                    ItemDrop drop = item.GetComponent<ItemDrop>();
                    if (drop == null) continue;
                    ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                    // A null icon array is counted on its own. A name is judged only when the item
                    // has icons, a non-null icon and a description. samples holds at most 8
                    // entries across both kinds of fault.
                    if (shared.m_icons == null)
                    {
                        nullIcons++;
                        if (samples.Count < 8) samples.Add(item.name + " (icons null)");
                    }
                    else if (shared.m_icons.Length != 0 && drop.m_itemData.GetIcon() != null && shared.m_description != null
                             && item.name.IndexOfAny(forbidden) >= 0)
                    {
                        badNames++;
                        if (samples.Count < 8) samples.Add(item.name + " (name)");
                    }
                }
                Check(nullEntries == 0 && nullIcons == 0 && badNames == 0,
                    string.Format("B item list of {0}: null entries {1}, null icon arrays {2}, names a config key cannot hold {3} {4}",
                        total, nullEntries, nullIcons, badNames, string.Join(AgComma, samples)));

                // C: the stack size mod
                Type stackMod = AccessTools.TypeByName("ItemStacksRewrite.ItemStacksRewrite");
                // TypeByName gives null when the type is not loaded, so the whole section becomes
                // a logged skip rather than a failure.
                if (stackMod == null)
                {
                    Line("  C the stack size mod is not installed: nothing to check");
                }
                else
                {
                    // The static field is read as a non-generic IDictionary, so its value type
                    // does not need to be known. A missing field, or a value of another type,
                    // leaves sizes null, and the next check then fails.
                    var sizes = AccessTools.Field(stackMod, "ItemStackSizes")?.GetValue(null) as IDictionary;
                    Line("  C the stack size mod knows " + (sizes?.Count.ToString() ?? "?") + " items");
                    Check(sizes != null && sizes.Count > 0, "C it walked the item list (entries exist)");

                    ItemDrop.ItemData wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData;
                    var entry = sizes != null && sizes.Contains("Wood_max_stack") ? sizes["Wood_max_stack"] as ConfigEntry<int> : null;
                    // Falls back to -1 when the entry is missing. No real stack size equals -1, so
                    // the check fails instead of passing by accident.
                    int want = entry?.Value ?? -1;
                    Check(wood.m_shared.m_maxStackSize == want,
                        string.Format("C Wood stack size on the item {0}, in its config {1}", wood.m_shared.m_maxStackSize, want));

                    // The pickup tests need a limit above one, because the later stack starts at
                    // want - 1 and that must be at least 1.
                    if (want > 1)
                    {
                        Clear(p);
                        ItemDrop.ItemData big = NewItem("Wood", want, new Vector2i(0, 1));
                        // Uses AddItem, so the game's own add path applies the mod's limit. With
                        // want = 50, a full stack of 50 plus 3 more must give 53 wood in 2 stacks.
                        inv.AddItem(big);
                        inv.AddItem(NewItem("Wood", 3, new Vector2i(1, 1)));
                        yield return W(0.2f);

                        // Matches on the shared name, so every wood stack is counted.
                        int stackCount = inv.GetAllItems().Count(i => i.m_shared.m_name == big.m_shared.m_name);
                        int woodCount = QsCount(inv, "Wood");
                        Check(woodCount == want + 3 && stackCount == 2,
                            string.Format("C picking up {0}+3 wood at that limit: {1} wood in {2} stacks (expected {3} in 2)",
                                want, woodCount, stackCount, want + 3));
                        // Removes the full stack and the stack of 3, so the next wood can only
                        // go onto the stack placed below.
                        inv.RemoveItem(big);
                        Clear(p);
                        yield return W(0.1f);

                        // With want = 50, this places 49, so before is 49. Adding one wood must
                        // bring the total to 50 and leave some stack at exactly 50.
                        Place(inv, NewItem("Wood", want - 1, new Vector2i(4, 1)));
                        int before = QsCount(inv, "Wood");
                        inv.AddItem(NewItem("Wood", 1, new Vector2i(6, 1)));
                        yield return W(0.1f);
                        Check(QsCount(inv, "Wood") == before + 1 && inv.GetAllItems().Any(i => i.m_stack == want),
                            string.Format("C the last wood goes onto the {0} stack and makes {1}", want - 1, want));
                    }
                }

                // D: the quick stack mod
                Type restockModule = AccessTools.TypeByName("QuickStackStore.RestockModule");
                if (restockModule == null)
                {
                    Line("  D the quick stack mod is not installed: nothing to check");
                }
                else
                {
                    MethodInfo restock = AccessTools.Method(restockModule, "DoRestock");
                    MethodInfo quickStack = AccessTools.Method(AccessTools.TypeByName("QuickStackStore.QuickStackModule"), "DoQuickStack");
                    Type sortModule = AccessTools.TypeByName("QuickStackStore.SortModule");
                    MethodInfo sort = AccessTools.Method(sortModule, "SortPlayerInv");
                    MethodInfo getPlayerConfig = AccessTools.Method(AccessTools.TypeByName("QuickStackStore.UserConfig"), "GetPlayerConfig");
                    // Logged as one check; the calls below use these results directly.
                    Check(restock != null && quickStack != null && sort != null && getPlayerConfig != null, "D its actions were found");
                    // The rest runs only when they were all found, so a missing one still lets the
                    // summary and ErrStop run.
                    if (restock != null && quickStack != null && sort != null && getPlayerConfig != null)
                    {
                    // The player config is fetched for the local player ID and is passed to the
                    // sort call later.
                    object config = getPlayerConfig.Invoke(null, new object[] { p.GetPlayerID() });

                    // Removes empty wooden chests within 15 units, so the chest spawned next is the
                    // only empty one near the player.
                    foreach (Container old in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                    {
                        if (old != null && Utils.GetPrefabName(old.gameObject) == "piece_chest_wood"
                            && Vector3.Distance(old.transform.position, p.transform.position) < 15f
                            && old.GetInventory().GetAllItems().Count == 0)
                            ZNetScene.instance.Destroy(old.gameObject);
                    }
                    yield return W(0.5f);

                    chest = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"),
                        p.transform.position + Fw(p) * 2f, Quaternion.identity);
                    // Sets the player as the chest's creator.
                    chest.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                    Container container = chest.GetComponent<Container>();
                    yield return W(0.6f);

                    Inventory chestInv = container.GetInventory();
                    // Opens the chest in the inventory GUI; the restock and quick stack checks act
                    // on this open chest.
                    InventoryGui.instance.Show(container, 1);
                    yield return W(ArenaFlat);

                    Clear(p);
                    chestInv.RemoveAll();
                    Place(inv, NewItem("ArrowWood", 10, new Vector2i(0, 1)));
                    Place(chestInv, NewItem("ArrowWood", 40, new Vector2i(0, 0)));
                    yield return W(0.2f);

                    // The bag holds 10 and the chest 40, so the bag must end with 50 and the chest
                    // with none.
                    restock.Invoke(null, new object[] { p, true });
                    yield return W(0.6f);
                    Check(QsCount(inv, "ArrowWood") == 50 && QsCount(chestInv, "ArrowWood") == 0,
                        string.Format("D restock from the open chest: bag 10 -> {0}, chest 40 -> {1} (expected 50, 0)",
                            QsCount(inv, "ArrowWood"), QsCount(chestInv, "ArrowWood")));

                    Clear(p);
                    chestInv.RemoveAll();
                    // Two stacks of 30 in separate cells, plus unrelated resin; the sort must
                    // leave exactly one arrow stack holding 60.
                    Place(inv, NewItem("ArrowWood", 30, new Vector2i(0, 2)));
                    Place(inv, NewItem("ArrowWood", 30, new Vector2i(3, 3)));
                    Place(inv, NewItem("Resin", 5, new Vector2i(5, 1)));
                    yield return W(0.2f);

                    sort.Invoke(null, new object[] { inv, config });
                    yield return W(0.4f);
                    int arrowStacks = inv.GetAllItems().Count(i => i.m_dropPrefab == arrowPrefab);
                    Check(arrowStacks == 1 && QsCount(inv, "ArrowWood") == 60,
                        string.Format("D its sort merges two partial stacks of arrows: {0} stack(s), {1} arrows (expected 1, 60)",
                            arrowStacks, QsCount(inv, "ArrowWood")));
                    // After sorting, none of the remaining items may be equipped.
                    Check(inv.GetAllItems().All(i => !p.IsItemEquiped(i)), "D its sort put nothing into the equipment cells");

                    Clear(p);
                    chestInv.RemoveAll();
                    // The chest starts with one wood, so it already holds a matching stack to
                    // quick stack onto.
                    Place(chestInv, NewItem("Wood", 1, new Vector2i(0, 0)));
                    Place(inv, NewItem("Wood", 10, new Vector2i(2, 2)));
                    yield return W(0.2f);

                    // The open container is passed in. 10 wood in the bag plus 1 in the chest must
                    // end as 0 in the bag and 11 in the chest.
                    quickStack.Invoke(null, new object[] { p, true, container });
                    yield return W(0.6f);
                    Check(QsCount(inv, "Wood") == 0 && QsCount(chestInv, "Wood") == 11,
                        string.Format("D quick stack into the open chest: bag 10 -> {0}, chest 1 -> {1} (expected 0, 11)",
                            QsCount(inv, "Wood"), QsCount(chestInv, "Wood")));

                    // Read through reflection; the result is only logged and never counted as a
                    // check.
                    MethodInfo keyTaken = AccessTools.Method(typeof(QuickStack), "KeyTaken");
                    Line("  D our Stack nearby key taken by its hotkey: "
                        + keyTaken?.Invoke(null, new object[] { Plugin.QuickStackKey })?.ToString()
                        + " (true while both are on the same key)");
                    // Hides the GUI before cleanup so the chest is no longer open when it is
                    // destroyed.
                    InventoryGui.instance.Hide();
                    yield return W(0.4f);
                    }
                }
            }
            finally
            {
                if (chest != null)
                {
                    // The empty catch keeps a failed destroy from leaving the finally block early,
                    // so Clear always runs.
                    try { ZNetScene.instance.Destroy(chest); } catch { }
                }
                Clear(p);
            }

            // The summary and the error report are printed only after cleanup has run.
            yield return W(0.2f);
            Line("  stackmods: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // A fresh stack of the item, set to a cell of the grid.
        internal static ItemDrop.ItemData NewItem(string id, int stack, Vector2i at)
        {
            ItemDrop.ItemData item = NewItem(id);
            item.m_stack = stack;
            item.m_gridPos = at;
            return item;
        }

        // The item put straight into its own cell of the inventory, as a load puts it.
        private static void Place(Inventory inv, ItemDrop.ItemData item)
        {
            inv.m_inventory.Add(item);
            inv.Changed();
        }
    }
}
