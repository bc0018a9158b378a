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
