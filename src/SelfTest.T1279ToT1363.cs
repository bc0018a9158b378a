/*
 * Four coroutine test steps each drive a live player through one in-game scenario. Each waits
 * real-time seconds between actions so the game can settle, and counts failed checks in a local
 * bad counter through SelfTest.need. Each step brackets its work between ErrStart and ErrStop and
 * removes what it spawned. It ends by printing OK or the problem count, then the ErrStop result.
 * The steps cover upgrading equipped gear at a workbench, salvaging at a forge, timing the
 * hammer's placement ghost, and a chest quantity bonus on a world chest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using Selnotix.Api;

namespace PassiveTree;

/// <summary>Tests that spawn something in play and check what it does.</summary>
public static partial class SelfTest
{
    /// <summary>
    /// Gives and places six items, either into named equipment cells or, for the null cell, worn
    /// from the hand. It then opens a workbench on the upgrade tab and upgrades each item through
    /// the GUI's own crafting method. Each upgrade must raise quality by one without moving or
    /// unequipping the item.
    /// </summary>
    private static IEnumerator T1279Step(Player p)
    {
        SelfTest.ErrStart();
        var bad = 0;
        var inv = p.GetInventory();
        (string Gear, string Acc)[] cases = {
            ("HelmetLeather", "helmet"), ("ArmorLeatherChest", "chest"), ("ArmorLeatherLegs", "legs"),
            ("CapeDeerHide", "cape"), ("Club", null),
            ("AxeFlint", "tool.0") };
        // Looked up by reflection; if the method is absent, the null-conditional call below skips
        // teaching recipes and the test still runs.
        var addRecipe = AccessTools.Method(typeof(Player), "AddKnownRecipe");

        // Prefers a same-named item that sits where its case expects, so a duplicate elsewhere in
        // the inventory is not picked. It falls back to the first same-named item, or null when
        // there is none.
        ItemDrop.ItemData Find(string gear, string acc)
        {
            ItemDrop.ItemData any = null;
            foreach (var it in inv.GetAllItems())
            {
                if (SelfTest.ItemName1279(it) != gear) continue;
                // A null cell name means the item is worn from the hand, so being equipped counts
                // as placed; otherwise its grid position must be an equipment cell.
                if (acc == null ? p.IsItemEquiped(it) : Selnotix.Api.Equipment.IsCellPosition(p, it.m_gridPos)) return it;
                any ??= it;
            }
            return any;
        }

        foreach (var (gear, acc) in cases)
        {
            var item = SelfTest.Give(p, gear);
            // A failed give skips the case here, but the placement check below still runs for it
            // and counts it, because Find then returns null.
            if (item == null) continue;
            Recipe r = ObjectDB.instance.GetRecipe(item);
            if (r != null) addRecipe?.Invoke(p, new object[] { r });
            // The returned flag is only logged for cell cases; the hand case is judged later by
            // the placement check.
            bool worn = acc == null ? p.EquipItem(item, true) : Selnotix.Api.Equipment.Put(p, acc, item);
            yield return new WaitForSecondsRealtime(0.6f);
            if (acc != null) SelfTest.Line(string.Format("  put {0} into {1}: {2}, cell open {3}, accepts {4}", gear, acc, worn, Selnotix.Api.Equipment.IsOpen(p, acc), Selnotix.Api.Equipment.Accepts(acc, item)));
        }
        yield return new WaitForSecondsRealtime(1f);

        // Holds only items actually found, so the upgrade checks below never run on a missing
        // item, which was already counted as bad.
        var done = new List<(ItemDrop.ItemData Item, string Gear, string Acc)>();
        foreach (var (gear, acc) in cases)
        {
            var found = Find(gear, acc);
            bool inCell = found != null && Selnotix.Api.Equipment.IsCellPosition(p, found.m_gridPos);
            bad += SelfTest.Ok(found != null && SelfTest.ItemName1279(found) == gear && (acc == null || inCell),
                string.Format("t1279 {0} placed ({1}): found {2}, in a cell {3} at {4}, worn {5}, quality {6}/{7}",
                    gear, acc ?? "hand, from the hotbar", found != null, inCell, found?.m_gridPos,
                    found != null && p.IsItemEquiped(found), found?.m_quality, found?.m_shared.m_maxQuality));
            if (found != null) done.Add((found, gear, acc));
        }

        var bench = ZNetScene.instance.GetPrefab("piece_workbench");
        var at = p.transform.position + p.transform.forward * ArenaFlat;
        // Snaps the bench onto solid ground if a height is found within the 1000 limit; otherwise
        // it keeps the player's own height.
        if (ZoneSystem.instance.GetSolidHeight(at, out var height, 1000)) at.y = height;
        var station = bench != null ? UnityEngine.Object.Instantiate(bench, at, Quaternion.LookRotation(-p.transform.forward)) : null;
        var cs = station != null ? station.GetComponent<CraftingStation>() : null;
        yield return new WaitForSecondsRealtime(1f);

        var gui = InventoryGui.instance;
        if (cs != null)
        {
            // Without these requirements the bench is usable in the open, with no roof or fire
            // built around the test spot.
            cs.m_craftRequireRoof = false; cs.m_craftRequireFire = false;
            p.SetCraftingStation(cs);
            gui.Show(null, 3);
        }
        yield return new WaitForSecondsRealtime(1f);
        // Retries once when the station was dropped after the first show.
        if (cs != null && p.GetCurrentCraftingStation() == null)
        {
            p.SetCraftingStation(cs);
            gui.Show(null, 3);
            yield return new WaitForSecondsRealtime(0.5f);
        }
        gui.OnTabUpgradePressed();
        yield return new WaitForSecondsRealtime(1f);

        // Upgrade entries carry the ItemData they would upgrade, and Contains below is checked
        // against the exact objects collected in done.
        var listed = gui.m_availableRecipes.Where(r => r.ItemData != null).Select(r => r.ItemData).ToList();
        SelfTest.Line(string.Format("  station {0} (distance {1:0.0} m, use {2}), upgrade tab {3}, listed: [{4}]",
            p.GetCurrentCraftingStation() != null,
            cs != null ? Vector3.Distance(cs.transform.position, p.transform.position) : -1f,
            cs?.m_useDistance, gui.InUpradeTab(),
            string.Join(AgComma, listed.Select(i => SelfTest.ItemName1279(i) + "@" + i.m_gridPos.ToString()))));
        bad += SelfTest.Ok(p.GetCurrentCraftingStation() == cs && gui.InUpradeTab(), "t1279 workbench open on the upgrade tab");
        foreach (var (item, gear, acc) in done)
            bad += SelfTest.Ok(listed.Contains(item), string.Format("t1279 {0} ({1}) is in the upgrade list: {2}", gear, acc ?? "hand", listed.Contains(item)));
        yield return SelfTest.Shot("t1279-upgrade-tab", 0.5f);

        // The GUI's selected recipe, upgrade target and variant are private. Setting them through
        // Traverse makes DoCrafting act as if the player had picked this item's upgrade, variant
        // 0.
        var tr = Traverse.Create(gui);
        foreach (var (was, gear, acc) in done)
        {
            // Searches again because earlier upgrades or GUI refreshes may have moved things; the
            // item saved earlier is used only if nothing is found.
            var item = Find(gear, acc) ?? was;
            var pos = item.m_gridPos;
            bool worn = p.IsItemEquiped(item);
            int quality = item.m_quality;
            bool inCell = Selnotix.Api.Equipment.IsCellPosition(p, pos);
            var recipe = ObjectDB.instance.GetRecipe(item);
            if (recipe == null)
            {
                bad += SelfTest.Ok(false, "t1279 " + gear + ": no recipe");
                continue;
            }
            tr.Field("m_craftRecipe").SetValue(recipe);
            tr.Field("m_craftUpgradeItem").SetValue(item);
            tr.Field("m_craftVariant").SetValue(0);
            // The no-cost flag lets the upgrade proceed without carried materials. The old value
            // is restored right after the call, even when DoCrafting throws, because the catch
            // swallows the exception.
            bool free = p.m_noPlacementCost;
            p.m_noPlacementCost = true;
            try
            {
                AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[] { p });
            }
            catch (Exception e)
            {
                // Reflection wraps a thrown exception, so the inner one carries the real message.
                SelfTest.Line("  crafting threw " + (e.InnerException ?? e).Message);
            }
            p.m_noPlacementCost = free;
            yield return new WaitForSecondsRealtime(1f);

            // Checks the old grid cell first; if another item now sits there, it searches by name
            // so a moved item is still judged.
            var now = inv.GetItemAt(pos.x, pos.y);
            if (now == null || SelfTest.ItemName1279(now) != gear) now = Find(gear, acc);
            bool samePlace = now != null && now.m_gridPos == pos;
            // Passes only if quality rose by exactly one (for example 1 -> 2), the grid position
            // is unchanged, and both worn and cell state match their values before the upgrade.
            bad += SelfTest.Ok(now != null && SelfTest.ItemName1279(now) == gear && now.m_quality == quality + 1 && p.IsItemEquiped(now) == worn && samePlace && Selnotix.Api.Equipment.IsCellPosition(p, now.m_gridPos) == inCell,
                string.Format("t1279 upgraded {0} ({1}): quality {2} -> {3}, position {4} -> {5} (cell {6} -> {7}), worn {8} -> {9} (expected +1, same place, worn unchanged)",
                    gear, acc ?? "hand", quality, now?.m_quality, pos, now?.m_gridPos,
                    inCell, now != null && Selnotix.Api.Equipment.IsCellPosition(p, now.m_gridPos),
                    worn, now != null && p.IsItemEquiped(now)));
        }

        gui.Hide();
        if (station != null)
        {
            // A networked station is removed through its ZNetView so the removal goes through the
            // network; otherwise the object is destroyed directly.
            var view = station.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) view.Destroy();
            else UnityEngine.Object.Destroy(station);
        }
        SelfTest.Line("  t1279: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        SelfTest.Line("  errors: " + SelfTest.ErrStop());
    }

    /// <summary>
    /// Spawns a forge, salvages an iron sword there and checks that crafting XP rose.
    /// </summary>
    private static IEnumerator T1292Step(Player p)
    {
        SelfTest.ErrStart();
        var bad = 0;
        SelfTest.Clear(p);
        yield return SelfTest.W(ArenaBumpsMax);

        var forge = ZNetScene.instance.GetPrefab("forge");
        var station = UnityEngine.Object.Instantiate(forge, p.transform.position + SelfTest.Fw(p) * ArenaFlat, Quaternion.LookRotation(-SelfTest.Fw(p)));
        yield return SelfTest.W(.5f);
        var fs = station.GetComponent<CraftingStation>();
        if (fs != null) { fs.m_craftRequireRoof = false; fs.m_craftRequireFire = false; p.SetCraftingStation(fs); }
        InventoryGui.instance.Show(null, 3);
        yield return SelfTest.W(.5f);
        if (p.GetCurrentCraftingStation() != fs && fs != null) p.SetCraftingStation(fs);   // the tab's own test can lose it

        var steel = SelfTest.Give(p, "SwordIron");
        // With no current progress, before and after both stay 0, so the check below fails instead
        // of throwing.
        var prog = Progress.Current?.Craft;
        var before = prog?.ProfessionXp("smith") ?? 0;
        var totalBefore = prog?.TotalXp ?? 0;
        var done = CraftSalvage.Salvage(p, p.GetInventory(), steel);
        yield return SelfTest.W(.5f);
        var after = prog?.ProfessionXp("smith") ?? 0;
        var totalAfter = prog?.TotalXp ?? 0;
        // Either XP figure rising is enough: smith XP 0 -> 0 with tree XP 12 -> 15 still passes,
        // but the salvage call itself must have returned true.
        bad += SelfTest.Ok(done && (after > before || totalAfter > totalBefore), $"t1292 salvage SwordIron at the forge (station {p.GetCurrentCraftingStation()?.m_name}): salvaged {done}, smith XP {before:0.##} -> {after:0.##}, craft tree XP {totalBefore:0.##} -> {totalAfter:0.##} (expected salvaged, XP up by about a quarter of crafting it)");
        InventoryGui.instance.Hide();
        if (station != null) ZNetScene.instance.Destroy(station);
        SelfTest.Line("  t1292 salvage XP: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        SelfTest.Line("  errors: " + SelfTest.ErrStop());
    }

    /// <summary>Selecting the rune carver table in the hammer gives a placement ghost without long frames.</summary>
    private static IEnumerator T1358Step(Player p)
    {
        SelfTest.ErrStart();
        var bad = 0;
        // Only logged in the result line; whether the plugin key is registered does not change the
        // pass rule.
        var station = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.frizzqol.stationradius");
        SelfTest.Clear(p);
        yield return SelfTest.W(ArenaBumpsMax);
        var ham = SelfTest.Give(p, "Hammer");
        p.EquipItem(ham, true);
        yield return SelfTest.W(.6f);

        var table = ZNetScene.instance.GetPrefab("PT_RuneCarverTable")?.GetComponent<Piece>();
        var made = table != null && p.SetSelectedPiece(table);
        // The stopwatch only reports the elapsed wall time; the verdict rests on the worst single
        // frame.
        var timer = Stopwatch.StartNew();
        float worst = 0f;
        int frames = 0;
        float watched = 0f;
        // Unscaled delta time keeps the 4 second window and the frame measure independent of the
        // game's time scale. A single 0.7 s frame fails the check even if every other frame was
        // fast.
        while (watched < 4f)
        {
            yield return null;
            frames++;
            worst = Mathf.Max(worst, Time.unscaledDeltaTime);
            watched += Time.unscaledDeltaTime;
        }
        // The ghost is read after the 4 second window, so it has time to appear after selection.
        var ghost = p.m_placementGhost;
        bad += SelfTest.Ok(made && ghost != null && worst < .5f, $"t1358 rune carver table in the hammer (Station_Radius loaded {station}): selected {made}, ghost {(ghost != null ? ghost.name : AgNone)}, {frames} frames in {timer.Elapsed.TotalSeconds:0.0} s, worst frame {worst * 1000:0} ms (expected a ghost, no frame over 500 ms)");

        p.UnequipItem(ham, true);
        SelfTest.Clear(p);
        SelfTest.Line("  t1358: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        SelfTest.Line("  errors: " + SelfTest.ErrStop());
    }

    /// <summary>More chest item quantity on a world chest adds to its stock but copies no rolled item.</summary>
    private static IEnumerator T1363Step(Player p)
    {
        SelfTest.ErrStart();
        var bad = 0;
        SelfTest.Clear(p);
        // Passes a ChestQuantityPct modifier of 1, reported below as +100%; the finally block
        // calls Rows with no arguments after the check.
        SelfTest.Rows(new Mod(Stat.ChestQuantityPct, 1f, false));
        yield return SelfTest.W(.4f);

        var obj = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("TreasureChest_blackforest"), p.transform.position + p.transform.forward * 3f, Quaternion.identity);
        yield return SelfTest.W(.8f);
        try
        {
            var container = obj.GetComponent<Container>();
            var inv = container.GetInventory();
            // Copied to a list first, so removing items does not change the collection being
            // enumerated.
            foreach (var it in inv.GetAllItems().ToList()) inv.RemoveItem(it);
            var rolled = inv.AddItem("SwordBronze", 1, 1, 0, 0, "", false, false);
            // Tags the sword as rolled loot, the kind of item the bonus must not copy.
            if (rolled != null) rolled.m_customData["pt.test.rolled"] = "1";
            inv.AddItem("Resin", 10, 1, 0, 0, "", false, false);
            CraftAttributes.ChestMore(container);
            // Exactly one sword means the rolled item was not copied. Resin above 10 means the
            // same ChestMore call did grow plain stock.
            int loot = inv.GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "SwordBronze");
            int resin = inv.CountItems("$item_resin");
            bad += SelfTest.Ok(WorldChests.IsWorld(container) && loot == 1 && resin > 10, $"t1363 world chest {WorldChests.IsWorld(container)}, +100% chest item quantity: swords {loot} (expected 1, no copy), resin 10 -> {resin} (expected more)");
        }
        finally
        {
            // Runs even if a lookup above throws, so the chest and the test modifiers never
            // outlive the step.
            ZNetScene.instance.Destroy(obj);
            SelfTest.Rows();
        }
        SelfTest.Line("  t1363: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        SelfTest.Line("  errors: " + SelfTest.ErrStop());
    }
}
