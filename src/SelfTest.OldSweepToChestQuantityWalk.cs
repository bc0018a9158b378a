/*
 * Self-test coroutines that stage a scene, act on it and log pass or fail lines, plus an
 * enumerator that exposes one test's map pin. Each coroutine starts error capture with ErrStart,
 * zeroes the bad counter in a local struct passed by ref to the check helpers, and yields
 * real-time waits so the game can apply each step. At the end it prints OK or the problem count,
 * then ErrStop's result. Sweep drives an upgrade by writing private InventoryGui fields through
 * Traverse and invoking DoCrafting by reflection; the others check salvage XP, frame times with
 * the hammer and chest quantity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Selnotix.Api;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Upgrade in place (tryout 1279): equip leather gear, a club and a flint axe into their cells, open a workbench
        // on the upgrade tab, and check each item is listed and upgrades by one quality without moving or coming off.
        static IEnumerator<object> Sweep(Player p)
        {
            // s is a struct local whose fields are assigned one by one; it goes by ref into the
            // helpers, so their changes are visible here.
            wd s;
            s.p = p;
            ErrStart();
            s.bad = 0;
            s.inv = s.p.GetInventory();
            (string, string)[] items = {
                ("HelmetLeather", "helmet"), ("ArmorLeatherChest", "chest"),
                ("ArmorLeatherLegs", "legs"), ("CapeDeerHide", "cape"),
                ("Club", null), ("AxeFlint", "tool.0"),
            };
            // AccessTools.Method gives null when no such method exists, which the null-conditional
            // Invoke below relies on.
            var add = AccessTools.Method(typeof(Player), "AddKnownRecipe");
            foreach (var (name, slot) in items)
            {
                ItemDrop.ItemData d = Give(s.p, name);
                if (d == null) continue;
                Recipe r = ObjectDB.instance.GetRecipe(d);
                // Registers the item's recipe through the reflected method; this is skipped when
                // the recipe or the method is missing.
                if (r != null) add?.Invoke(s.p, new object[] { r });
                // A null slot means the item is wielded through EquipItem (the club); any other
                // slot name goes into that equipment cell.
                bool put = slot == null ? s.p.EquipItem(d, true) : Equipment.Put(s.p, slot, d);
                yield return new WaitForSecondsRealtime(0.6f);
                if (slot != null)
                    Line($"  put {name} into {slot}: {put}, cell open {Equipment.IsOpen(s.p, slot)}, accepts {Equipment.Accepts(slot, d)}");
            }
            yield return new WaitForSecondsRealtime(1f);

            var visible = new List<ValueTuple<ItemDrop.ItemData, string, string>>();
            foreach (var (name, slot) in items)
            {
                // Items are looked up again after the settle wait, and only those found are kept
                // in visible for the list and upgrade checks.
                ItemDrop.ItemData it = gid(name, slot, ref s);
                bool cell = it != null && Equipment.IsCellPosition(s.p, it.m_gridPos);
                // A pass needs a matching name, and for slotted items a cell grid position; the
                // hand item only has to exist.
                bool ok = it != null && ItemName1279(it) == name && (slot == null || cell);
                gic(ok, $"t1279 {name} placed ({slot ?? "hand, from the hotbar"}): found {it != null}, in a cell {cell} at {it?.m_gridPos}, worn {it != null && s.p.IsItemEquiped(it)}, quality {it?.m_quality}/{it?.m_shared.m_maxQuality}", ref s);
                if (it != null) visible.Add((it, name, slot));
            }

            // A fresh workbench ahead of the player, set on the ground.
            GameObject prefab = ZNetScene.instance.GetPrefab("piece_workbench");
            Vector3 at = s.p.transform.position + s.p.transform.forward * ArenaFlat;
            // Drops the spawn point onto solid ground when a height is found within the 1000
            // limit; otherwise the player's height stays.
            if (ZoneSystem.instance.GetSolidHeight(at, out float gz, 1000)) at.y = gz;
            // LookRotation of the negated forward turns the bench to face the player; a missing
            // prefab leaves go and sta null.
            GameObject go = prefab != null ? UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-s.p.transform.forward)) : null;
            CraftingStation sta = go != null ? go.GetComponent<CraftingStation>() : null;
            yield return new WaitForSecondsRealtime(1f);

            // Open the crafting window on the upgrade tab and read its recipe list.
            InventoryGui ig = InventoryGui.instance;
            // Clearing the roof and fire requirements keeps crafting from depending on the
            // surroundings.
            if (sta != null) { sta.m_craftRequireRoof = false; sta.m_craftRequireFire = false; s.p.SetCraftingStation(sta); ig.Show(null, 3); }
            yield return new WaitForSecondsRealtime(1f);
            // One retry when the station did not take after the first second.
            if (sta != null && s.p.GetCurrentCraftingStation() == null) { s.p.SetCraftingStation(sta); ig.Show(null, 3); yield return new WaitForSecondsRealtime(0.5f); }
            ig.OnTabUpgradePressed();
            yield return new WaitForSecondsRealtime(1f);
            // Only recipes that carry an ItemData count; these are the concrete items the upgrade
            // tab offers.
            List<ItemDrop.ItemData> listed = ig.m_availableRecipes.Where(r => r.ItemData != null).Select(r => r.ItemData).ToList();
            Line($"  station {s.p.GetCurrentCraftingStation() != null} (distance {(sta != null ? Vector3.Distance(sta.transform.position, s.p.transform.position) : -1f):0.0} m, use {sta?.m_useDistance}), upgrade tab {ig.InUpradeTab()}, listed: [{string.Join(AgComma, listed.Select(i => ItemName1279(i) + "@" + i.m_gridPos))}]");
            // Compares by reference, so any other station, or a null one, fails.
            gic(s.p.GetCurrentCraftingStation() == sta && ig.InUpradeTab(), "t1279 workbench open on the upgrade tab", ref s);
            foreach (var (it, name, slot) in visible)
                gic(listed.Contains(it), $"t1279 {name} ({slot ?? "hand"}) is in the upgrade list: {listed.Contains(it)}", ref s);
            yield return Shot("t1279-upgrade-tab", 0.5f);

            Traverse taAt = Traverse.Create(ig);
            foreach (var (it, name, slot) in visible)
            {
                // Re-fetched each pass, falling back to the earlier reference, so the test acts on
                // whatever object currently holds the item.
                ItemDrop.ItemData same = gid(name, slot, ref s) ?? it;
                // Position, worn state, quality and cell status are taken before crafting so they
                // can be compared afterwards.
                Vector2i pos = same.m_gridPos;
                bool eq = s.p.IsItemEquiped(same);
                int q = same.m_quality;
                bool cell = Equipment.IsCellPosition(s.p, pos);
                Recipe r = ObjectDB.instance.GetRecipe(same);
                if (r == null) { gic(false, "t1279 " + name + ": no recipe", ref s); continue; }
                // These three private fields make DoCrafting treat the step as an upgrade of this
                // exact item, variant 0.
                taAt.Field("m_craftRecipe").SetValue(r);
                taAt.Field("m_craftUpgradeItem").SetValue(same);
                taAt.Field("m_craftVariant").SetValue(0);
                bool was = s.p.m_noPlacementCost;
                s.p.m_noPlacementCost = true;        // craft without materials
                // Reflection wraps a thrown exception in a TargetInvocationException, so the log
                // prefers InnerException's message.
                try { AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(ig, new object[] { s.p }); }
                catch (Exception e) { Line("  crafting threw " + (e.InnerException ?? e).Message); }
                // Sits after the try so the flag is restored whether crafting returned or threw.
                s.p.m_noPlacementCost = was;
                yield return new WaitForSecondsRealtime(1f);
                // Reads the old grid cell first, and searches by name only if that cell is empty
                // or holds something else.
                ItemDrop.ItemData same2 = s.inv.GetItemAt(pos.x, pos.y);
                if (same2 == null || ItemName1279(same2) != name) same2 = gid(name, slot, ref s);
                bool still = same2 != null && same2.m_gridPos == pos;
                // Quality must rise by exactly one (1 becomes 2), and worn state, grid position
                // and cell status must all be unchanged.
                bool ok = same2 != null && ItemName1279(same2) == name && same2.m_quality == q + 1 && s.p.IsItemEquiped(same2) == eq && still && Equipment.IsCellPosition(s.p, same2.m_gridPos) == cell;
                gic(ok, $"t1279 upgraded {name} ({slot ?? "hand"}): quality {q} -> {same2?.m_quality}, position {pos} -> {same2?.m_gridPos} (cell {cell} -> {same2 != null && Equipment.IsCellPosition(s.p, same2.m_gridPos)}), worn {eq} -> {same2 != null && s.p.IsItemEquiped(same2)} (expected +1, same place, worn unchanged)", ref s);
            }
            ig.Hide();
            // A valid network view is destroyed through ZNetView so the removal goes through it;
            // otherwise the object is destroyed locally.
            if (go != null) { ZNetView zv = go.GetComponent<ZNetView>(); if (zv != null && zv.IsValid()) zv.Destroy(); else UnityEngine.Object.Destroy(go); }
            Line("  t1279: " + (s.bad == 0 ? "OK" : s.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // Salvage to crafting XP (tryout 1292): salvaging an iron sword at a forge raises the smith profession XP or the
        // craft tree's total XP.
        static IEnumerator<object> SalvageXpWalk(Player p)
        {
            wf s;
            ErrStart();
            s.bad = 0;
            Clear(p);
            yield return W(0.3f);

            // The forge is placed ArenaFlat ahead of the player and turned to face them.
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("forge"), p.transform.position + Fw(p) * ArenaFlat, Quaternion.LookRotation(-Fw(p)));
            yield return W(0.5f);
            CraftingStation sta = go.GetComponent<CraftingStation>();
            // Roof and fire requirements are cleared as for the workbench, so salvage does not
            // depend on the surroundings.
            if (sta != null) { sta.m_craftRequireRoof = false; sta.m_craftRequireFire = false; p.SetCraftingStation(sta); }
            InventoryGui.instance.Show(null, 3);
            yield return W(0.5f);
            // Re-binds the station if showing the window left a different one, or none, current.
            if (p.GetCurrentCraftingStation() != sta && sta != null) p.SetCraftingStation(sta);

            ItemDrop.ItemData sw = Give(p, "SwordIron");
            CraftProgress t = Progress.Current?.Craft;
            // With no craft progress, every reading is 0, so before and after are equal and the XP
            // condition cannot pass.
            double smithBefore = t?.ProfessionXp("smith") ?? 0, totalBefore = t?.TotalXp ?? 0;
            bool ok = CraftSalvage.Salvage(p, p.GetInventory(), sw);
            yield return W(0.5f);
            double smithAfter = t?.ProfessionXp("smith") ?? 0, totalAfter = t?.TotalXp ?? 0;
            // Either a higher smith profession XP or a higher tree total is enough, and the
            // salvage call must have returned true.
            gie(ok && (smithAfter > smithBefore || totalAfter > totalBefore),
                $"t1292 salvage SwordIron at the forge (station {p.GetCurrentCraftingStation()?.m_name}): salvaged {ok}, smith XP {smithBefore:0.##} -> {smithAfter:0.##}, craft tree XP {totalBefore:0.##} -> {totalAfter:0.##} (expected salvaged, XP up by about a quarter of crafting it)", ref s);

            InventoryGui.instance.Hide();
            if (go != null) ZNetScene.instance.Destroy(go);
            Line("  t1292 salvage XP: " + (s.bad == 0 ? "OK" : s.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // Rune carver table in the hammer (tryout 1358): select the table with the hammer equipped, let frames run for
        // 4 s, and check that a placement ghost shows and no frame takes half a second or more, with or without
        // Station_Radius loaded.
        static IEnumerator<object> BuildTabHandCheck(Player p)
        {
            wh s;
            ErrStart();
            s.bad = 0;
            // Only reported in the message; the pass condition is the same with or without the
            // plugin.
            bool radius = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.frizzqol.stationradius");
            Clear(p);
            yield return W(0.3f);

            ItemDrop.ItemData hammer = Give(p, "Hammer");
            p.EquipItem(hammer, true);
            yield return W(0.6f);

            Piece table = ZNetScene.instance.GetPrefab("PT_RuneCarverTable")?.GetComponent<Piece>();
            // Stays false when the prefab is missing or has no Piece component.
            bool selected = table != null && p.SetSelectedPiece(table);
            var frames = Stopwatch.StartNew();
            float worst = 0f;
            int counted = 0;
            float elapsed = 0f;
            // Each yield null waits one frame. Elapsed sums unscaledDeltaTime so time scale does
            // not stretch the 4 s, and worst keeps the largest frame: one 600 ms frame makes worst
            // 0.6 and fails the 0.5 limit.
            while (elapsed < 4f)
            {
                yield return null;
                counted++;
                worst = Mathf.Max(worst, UnityEngine.Time.unscaledDeltaTime);
                elapsed += UnityEngine.Time.unscaledDeltaTime;
            }
            // Read after the frames have run, so the ghost has had the whole window to appear.
            GameObject ghost = p.m_placementGhost;
            gif(selected && ghost != null && worst < 0.5f, $"t1358 rune carver table in the hammer (Station_Radius loaded {radius}): selected {selected}, ghost {(ghost != null ? ghost.name : AgNone)}, {counted} frames in {frames.Elapsed.TotalSeconds:0.0} s, worst frame {worst * 1000f:0} ms (expected a ghost, no frame over 500 ms)", ref s);
            p.UnequipItem(hammer, true);
            Clear(p);
            Line("  t1358: " + (s.bad == 0 ? "OK" : s.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // Chest item quantity (tryout 1363): with +100% chest quantity, a world chest's stackable resin grows while
        // its single sword is not copied.
        static IEnumerator<object> ChestQuantityWalk(Player p)
        {
            wi s;
            ErrStart();
            s.bad = 0;
            Clear(p);
            // One modifier row of ChestQuantityPct at 1, which the header describes as +100%.
            Rows(new Mod[] { new Mod(Stat.ChestQuantityPct, 1f, false) });
            yield return W(0.4f);

            GameObject chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("TreasureChest_blackforest"), p.transform.position + p.transform.forward * 3f, Quaternion.identity);
            yield return W(0.8f);
            try
            {
                Container c = chest.GetComponent<Container>();
                Inventory inv = c.GetInventory();
                // ToList copies the items first, so removing them does not change the collection
                // being looped over.
                foreach (ItemDrop.ItemData it in inv.GetAllItems().ToList())
                    inv.RemoveItem(it);
                ItemDrop.ItemData sword = inv.AddItem("SwordBronze", 1, 1, 0, 0L, "", false, false);
                // Custom data is set on the sword before ChestMore runs.
                if (sword != null) sword.m_customData["pt.test.rolled"] = "1";
                inv.AddItem("Resin", 10, 1, 0, 0L, "", false, false);
                // The chest holds exactly one sword and 10 resin at this point, so any change
                // comes from this call.
                CraftAttributes.ChestMore(c);
                // Swords are counted by drop prefab name; resin is counted by its shared name
                // token across all stacks.
                int swords = inv.GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "SwordBronze");
                int resin = inv.CountItems("$item_resin", -1, true);
                // Passes only for a world chest with exactly one sword and more than 10 resin; 10
                // stays a failure.
                gig(WorldChests.IsWorld(c) && swords == 1 && resin > 10, $"t1363 world chest {WorldChests.IsWorld(c)}, +100% chest item quantity: swords {swords} (expected 1, no copy), resin 10 -> {resin} (expected more)", ref s);
            }
            finally
            {
                // The finally block removes the chest and clears the modifier rows even when a
                // step above throws.
                ZNetScene.instance.Destroy(chest);
                Rows(Array.Empty<Mod>());
            }
            Line("  t1363: " + (s.bad == 0 ? "OK" : s.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // The test's own map pin (tryout 1657), when one is placed.
        static IEnumerable<KeyValuePair<Minimap.PinData, string>> T1657Pins()
        {
            // Yields nothing until the test's pin exists, and otherwise yields that single pin
            // with its fixed tag.
            if (t1657Pin != null)
                yield return new KeyValuePair<Minimap.PinData, string>(t1657Pin, "t:selftest1657");
        }
    }
}
