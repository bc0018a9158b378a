using System.Collections;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // checks on stacking and on the two stack mods, run on a live player: the stack size
        // mod's limit against the item's own, and the quick stack mod's restock, sort and quick
        // stack against a real chest placed next to the player
        private static IEnumerator StackMods(Player p)
        {
            // Every ErrStart must be matched by the ErrStop on the last line, so nothing may
            // return from this method between the two; an early exit would leave error capture
            // running.
            ErrStart();
            int bad = 0;
            // Check counts failures into bad, which the summary line reads; a check reported only
            // with Line does not count toward the problem total.
            void Check(bool ok, string name)
            {
                Line("  " + (ok ? "OK   " : "FAIL ") + name);
                if (!ok) bad++;
            }
            var inv = p.GetInventory();
            var arrowPrefab = ObjectDB.instance.GetItemPrefab("ArrowWood");
            // Declared outside the try so the finally can destroy the chest even when a step
            // throws or the coroutine is stopped part way.
            GameObject chest = null;
            try
            {
                // a prefab item reads its implicit fresh, and a stored one is dropped again
                Clear(p);
                var fresh = ggh("ArrowWood", 20, new Vector2i(0, 1));
                ggi(inv, fresh);
                var def = Implicits.Of(fresh);
                Check(def.Count > 0 && def[0].Item2 > 0, "A fresh stack reads its implicit: " + (def.Count > 0 ? def[0].Item1.Id + " = " + def[0].Item2 : AgNone));
                // and reading changes nothing on the stack: no implicit is written onto it
                Check(!fresh.m_customData.ContainsKey("pt.implicit"), string.Format("A a fresh stack stores no implicit ({0} keys of custom data)", fresh.m_customData.Count));
                var saved = ggh("ArrowWood", 5, new Vector2i(1, 1));
                // The stored value is written on purpose as the implicit id with a value of 1, so
                // the next check can tell the fixed value apart from the stored one.
                if (def.Count > 0) saved.m_customData["pt.implicit"] = def[0].Item1.Id + ":1";
                ggi(inv, saved);
                // This relies on ggi having made an inventory change; the stored key must be gone
                // after it, not merely ignored when read.
                Check(!saved.m_customData.ContainsKey("pt.implicit"), "A a stack saved with a stored implicit loses it on the next inventory change");
                Check(def.Count > 0 && def[0].Item2 == Implicits.Value(saved, def[0].Item1), "A a stack that had a stored value reads the fixed one");
                // a landed fish and one of the same kind without the mark are the same
                // stack: the mark is not a difference between stacks
                var f1 = ggh("Fish1", 1, new Vector2i(2, 1));
                f1.m_customData["pt.fish.caught"] = "1";
                var f2 = ggh("Fish1", 1, new Vector2i(3, 1));
                // Only the caught mark differs between the two fish, so any failure here means the
                // mark alone is splitting stacks.
                Check(StackRules.SameData(f1, f2), "A a landed fish and one without the mark are the same stack");
                // every item has its icons, and its name is something a config key can hold
                int badNames = 0, badIcons = 0, nullItems = 0, listed = 0;
                var many = new System.Collections.Generic.List<string>();
                var bad_chars = new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };
                foreach (GameObject g in ObjectDB.instance.m_items)
                {
                    listed++;
                    if (g == null) { nullItems++; continue; }
                    var id = g.GetComponent<ItemDrop>();
                    if (id == null) continue;
                    var sh = id.m_itemData.m_shared;
                    // The name check only counts items that have icons, an icon and a description,
                    // so a malformed entry is reported once, under icons, and not again under
                    // names.
                    if (sh.m_icons == null) { badIcons++; if (many.Count < 8) many.Add(g.name + " (icons null)"); }
                    else if (sh.m_icons.Length > 0 && id.m_itemData.GetIcon() != null && sh.m_description != null && g.name.IndexOfAny(bad_chars) >= 0) { badNames++; if (many.Count < 8) many.Add(g.name + " (name)"); }
                }
                Check(nullItems == 0 && badIcons == 0 && badNames == 0, string.Format("B item list of {0}: null entries {1}, null icon arrays {2}, names a config key cannot hold {3} {4}", listed, nullItems, badIcons, badNames, string.Join(AgComma, many)));

                // the stack size mod, if it is there: the limit on the item is the one in its
                // config, and picking up at that limit fills the stacks as it should
                var rtype = AccessTools.TypeByName("ItemStacksRewrite.ItemStacksRewrite");
                if (rtype == null) { Line("  C the stack size mod is not installed: nothing to check"); }
                else
                {
                    // The mod's dictionary is static and read through reflection, so a renamed
                    // field gives null, which the next check reports as a failure.
                    var dict = AccessTools.Field(rtype, "ItemStackSizes")?.GetValue(null) as IDictionary;
                    Line("  C the stack size mod knows " + (dict?.Count.ToString() ?? "?") + " items");
                    Check(dict != null && dict.Count > 0, "C it walked the item list (entries exist)");
                    var prefabSh = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData;
                    var cei = dict != null && dict.Contains("Wood_max_stack") ? dict["Wood_max_stack"] as ConfigEntry<int> : null;
                    // -1 stands for no config entry found; it can never equal a real stack size,
                    // so the check below fails rather than passing by chance.
                    int want = cei?.Value ?? -1;
                    Check(prefabSh.m_shared.m_maxStackSize == want, string.Format("C Wood stack size on the item {0}, in its config {1}", prefabSh.m_shared.m_maxStackSize, want));
                    // With a limit of 1 the fill tests mean nothing, and want - 1 would make an
                    // empty stack, so they are skipped.
                    if (want > 1)
                    {
                        Clear(p);
                        // One full stack at the limit plus 3 more must give want + 3 wood in
                        // exactly 2 stacks; with a limit of 50 that is 53 in 2.
                        var big = ggh("Wood", want, new Vector2i(0, 1));
                        inv.AddItem(big);
                        var q = ggh("Wood", 3, new Vector2i(1, 1));
                        inv.AddItem(q);
                        // The waits give the inventory and the patched mods a frame or more to
                        // settle before counts are read.
                        yield return W(0.2f);
                        int stacks = inv.GetAllItems().Count(it => Utils.GetPrefabName(it.m_dropPrefab) == "Wood");
                        int count = QsCount(inv, "Wood");
                        Check(count == want + 3 && stacks == 2, string.Format("C picking up {0}+3 wood at that limit: {1} wood in {2} stacks (expected {3} in 2)", want, count, stacks, want + 3));
                        inv.RemoveItem(big);
                        Clear(p);
                        yield return W(0.1f);
                        // the last wood goes onto the stack one below the limit and fills it
                        var part = ggh("Wood", want - 1, new Vector2i(4, 1));
                        ggi(inv, part);
                        int before = QsCount(inv, "Wood");
                        inv.AddItem(ggh("Wood", 1, new Vector2i(6, 1)));
                        yield return W(0.1f);
                        Check(QsCount(inv, "Wood") == before + 1 && inv.GetAllItems().Any(it => Utils.GetPrefabName(it.m_dropPrefab) == "Wood" && it.m_stack == want), string.Format("C the last wood goes onto the {0} stack and makes {1}", want - 1, want));
                    }
                }

                // the quick stack mod, if it is there: restock, sort and quick stack against a
                // real chest next to the player
                var restockType = AccessTools.TypeByName("QuickStackStore.RestockModule");
                if (restockType == null) { Line("  D the quick stack mod is not installed: nothing to check"); }
                else
                {
                    var doRestock = AccessTools.Method(restockType, "DoRestock");
                    var doQuickStack = AccessTools.Method(AccessTools.TypeByName("QuickStackStore.QuickStackModule"), "DoQuickStack");
                    var sortType = AccessTools.TypeByName("QuickStackStore.SortModule");
                    var sortPlayerInv = AccessTools.Method(sortType, "SortPlayerInv");
                    var getConfig = AccessTools.Method(AccessTools.TypeByName("QuickStackStore.UserConfig"), "GetPlayerConfig");
                    Check(doRestock != null && doQuickStack != null && sortPlayerInv != null && getConfig != null, "D its actions were found");
                    // The rest runs only when the check above passed, so a missing action still
                    // lets the summary and ErrStop run.
                    if (doRestock != null && doQuickStack != null && sortPlayerInv != null && getConfig != null)
                    {
                    var config = getConfig.Invoke(null, new object[] { p.GetPlayerID() });
                    // drop the empty chests an earlier run may have left next to the player
                    foreach (var old in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                    {
                        if (old != null && Utils.GetPrefabName(old.gameObject) == "piece_chest_wood" && Vector3.Distance(old.transform.position, p.transform.position) < 15f && old.GetInventory().GetAllItems().Count == 0)
                            ZNetScene.instance.Destroy(old.gameObject);
                    }
                    yield return W(0.5f);
                    // The chest goes 2 units in front of the player, well inside the 15 unit sweep
                    // above, so the next run will clear it if it is empty.
                    chest = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), p.transform.position + Fw(p) * 2f, Quaternion.identity);
                    // The creator is set to the player so the mod treats the chest as the player's
                    // own when it picks containers.
                    chest.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                    var container = chest.GetComponent<Container>();
                    yield return W(0.6f);
                    var chestInv = container.GetInventory();
                    // Restock and quick stack act on the open chest, so the container must be
                    // shown before they are invoked.
                    InventoryGui.instance.Show(container, 1);
                    yield return W(ArenaFlat);

                    // restock: the arrows in the chest top up the ones in the bag
                    Clear(p);
                    chestInv.RemoveAll();
                    ggi(inv, ggh("ArrowWood", 10, new Vector2i(0, 1)));
                    ggi(chestInv, ggh("ArrowWood", 40, new Vector2i(0, 0)));
                    yield return W(0.2f);
                    // The bag starts with 10 and the chest with 40, so a full restock moves all
                    // 40: 50 in the bag, 0 in the chest.
                    doRestock.Invoke(null, new object[] { p, true });
                    yield return W(0.6f);
                    Check(QsCount(inv, "ArrowWood") == 50 && QsCount(chestInv, "ArrowWood") == 0, string.Format("D restock from the open chest: bag 10 -> {0}, chest 40 -> {1} (expected 50, 0)", QsCount(inv, "ArrowWood"), QsCount(chestInv, "ArrowWood")));

                    // sort: two partial stacks of arrows become one
                    Clear(p);
                    chestInv.RemoveAll();
                    ggi(inv, ggh("ArrowWood", 30, new Vector2i(0, 2)));
                    // The two stacks sit at different cells, so merging them into one stack of 60
                    // shows the sort combined them rather than leaving them in place.
                    ggi(inv, ggh("ArrowWood", 30, new Vector2i(3, 3)));
                    ggi(inv, ggh("Resin", 5, new Vector2i(5, 1)));
                    yield return W(0.2f);
                    sortPlayerInv.Invoke(null, new object[] { inv, config });
                    yield return W(0.4f);
                    int arrowStacks = inv.GetAllItems().Count(it => it.m_dropPrefab == arrowPrefab);
                    Check(arrowStacks == 1 && QsCount(inv, "ArrowWood") == 60, string.Format("D its sort merges two partial stacks of arrows: {0} stack(s), {1} arrows (expected 1, 60)", arrowStacks, QsCount(inv, "ArrowWood")));
                    // Rows 4 and above are taken as the equipment cells; a sort must leave nothing
                    // in them.
                    Check(inv.GetAllItems().All(it => it.m_gridPos.y < 4), "D its sort put nothing into the equipment cells");

                    // quick stack: the wood in the bag goes onto the wood in the chest
                    Clear(p);
                    chestInv.RemoveAll();
                    // The chest must already hold wood, since quick stack only moves items the
                    // chest has; 1 plus 10 gives the expected 11.
                    ggi(chestInv, ggh("Wood", 1, new Vector2i(0, 0)));
                    ggi(inv, ggh("Wood", 10, new Vector2i(2, 2)));
                    yield return W(0.2f);
                    doQuickStack.Invoke(null, new object[] { p, true, container });
                    yield return W(0.6f);
                    Check(QsCount(inv, "Wood") == 0 && QsCount(chestInv, "Wood") == 11, string.Format("D quick stack into the open chest: bag 10 -> {0}, chest 1 -> {1} (expected 0, 11)", QsCount(inv, "Wood"), QsCount(chestInv, "Wood")));
                    var keyTaken = AccessTools.Method(typeof(QuickStack), "KeyTaken");
                    // Only reported, not counted as a failure, since sharing the key is a setting
                    // rather than a fault in stacking.
                    Line("  D our Stack nearby key taken by its hotkey: " + keyTaken?.Invoke(null, new object[] { Plugin.QuickStackKey })?.ToString() + " (true while both are on the same key)");
                    InventoryGui.instance.Hide();
                    yield return W(0.4f);
                    }
                }
            }
            finally
            {
                if (chest != null)
                {
                    // The catch keeps a failed destroy from skipping the Clear below, which must
                    // always run to empty the player's bag.
                    try { ZNetScene.instance.Destroy(chest); }
                    catch { }
                }
                Clear(p);
            }
            yield return W(0.2f);
            Line("  stackmods: " + (bad == 0 ? "OK" : bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
