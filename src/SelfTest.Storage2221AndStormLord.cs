/*
 * Runs three coroutine self-tests against the live player, each bracketed by ErrStart and ErrStop
 * and ending with a one-line summary. The storage test installs a temporary Harmony prefix on
 * Container.Save, raises fakeChestMod, and moves one item out of the anvil storage by Ctrl+click,
 * drag and Take all. It checks that the anvil, its object and the bag together hold exactly one
 * copy, then repeats the check for anvil teardown and for a Runic Chest. The volley test fires
 * staff bursts with stamina and eitr set to afford zero to two extra casts, and compares
 * projectiles fired with resources charged. The Storm Lord test checks the class definition and
 * its subscriber gate, kits the player, pins time and weather, runs each perk part, and then
 * restores every value it saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.RunicCraft;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private static IEnumerator Storage2221Step(Player p)
    {
        ErrStart();
        // acBad is the count reported in the summary at the end, so it is zeroed first and
        // reflects only this step.
        acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);
        // The Harmony instance has its own id, so UnpatchSelf in the finally block removes only
        // this prefix and leaves the mod's own patches in place.
        var fake = new Harmony("prirazo.pathofselnotix.selftest.fakechestmod");
        fake.Patch(AccessTools.Method(typeof(Container), "Save"),
            prefix: new HarmonyMethod(typeof(SelfTest).GetMethod(nameof(FakeSkipEmptySave),
                BindingFlags.Static | BindingFlags.NonPublic)));
        fakeChestMod = true;
        var gui = InventoryGui.instance;
        GameObject go = null;
        // The finally block runs whether the coroutine throws or is stopped. It lowers both flags,
        // unpatches and cleans up the scene.
        try
        {
            yield return PlaceAnvil();
            var anvil = go.GetComponent<Container>();
            Ac(StorageGuard.Ours(anvil) && !anvil.IsInUse(), "the anvil is one of our storages; closed, it is not in use");
            // The first pass runs with the guard off. Its result is only logged on the info line,
            // never counted as a failure.
            StorageGuard.TestOff = true;
            Anvil(anvil);
            yield return Open(anvil);
            gui.OnSelectedItem(gui.m_containerGrid, PassiveTree.RunicCraft.Anvil.Target(anvil), new Vector2i(0, 0),
                InventoryGrid.Modifier.Move);
            yield return W(0.2f);
            FakeRefresh(anvil);
            yield return W(0.2f);
            Line($"  info without the guard, Ctrl+click: anvil {AnvilAt(anvil)}, bag {Supply()} "
                + "(the bug: a copy) ");
            // The guard is back on for every counted check from here to the end.
            StorageGuard.TestOff = false;
            gui.Hide();
            yield return W(ArenaBumpsMax);
            // The list is copied with ToArray before removal, because removing items while
            // enumerating the inventory's own list would change it mid-loop.
            foreach (var s in anvil.GetInventory().GetAllItems().ToArray())
            {
                anvil.GetInventory().RemoveItem(s);
            }
            // The player inventory is also cleared, so "bag 1" below means exactly the moved item
            // and nothing left over.
            SelfTest.Clear(p);
            yield return W(ArenaBumpsMax);
            Anvil(anvil);
            yield return Open(anvil);
            Ac(PassiveTree.RunicCraft.Anvil.Viewing(anvil) && anvil.IsInUse(),
                $"open in this window: viewing {PassiveTree.RunicCraft.Anvil.Viewing(anvil)}, in use {anvil.IsInUse()}");
            gui.OnSelectedItem(gui.m_containerGrid, PassiveTree.RunicCraft.Anvil.Target(anvil), new Vector2i(0, 0),
                InventoryGrid.Modifier.Move);
            yield return W(0.2f);
            FakeRefresh(anvil);
            yield return W(ArenaFlat);
            // Expected 0, 0, 1: the item is gone from the anvil view and from its object, and
            // exactly one sits in the bag. A total of two would mean a copy was made.
            Ac(AnvilAt(anvil) == 0 && AnvilObj(anvil) == 0 && Supply() == 1,
                $"Ctrl+click: anvil {AnvilAt(anvil)} (object {AnvilObj(anvil)}), bag {Supply()} (expected 0, 0, 1)");
            Anvil(anvil);
            yield return W(0.2f);
            // The first Select lifts the item onto the cursor, and the second drops it into the
            // first empty bag slot. That is why the check also needs m_dragItem to be null.
            gui.OnSelectedItem(gui.m_containerGrid, PassiveTree.RunicCraft.Anvil.Target(anvil), new Vector2i(0, 0),
                InventoryGrid.Modifier.Select);
            var viewEmpty = p.GetInventory().FindEmptySlot(true);
            gui.OnSelectedItem(gui.m_playerGrid, null, viewEmpty, InventoryGrid.Modifier.Select);
            yield return W(0.2f);
            FakeRefresh(anvil);
            yield return W(ArenaFlat);
            Ac(AnvilAt(anvil) == 0 && AnvilObj(anvil) == 0 && Supply() == 1 && gui.m_dragItem == null,
                $"drag into the bag: anvil {AnvilAt(anvil)} (object {AnvilObj(anvil)}), bag {Supply()}, "
                + $"on the cursor {gui.m_dragItem != null} (expected 0, 0, 1, False)");
            Anvil(anvil);
            yield return W(0.2f);
            gui.OnTakeAll();
            yield return W(ArenaBumpsMax);
            FakeRefresh(anvil);
            yield return W(ArenaFlat);
            Ac(AnvilAt(anvil) == 0 && AnvilObj(anvil) == 0 && Supply() == 1,
                $"Take all: anvil {AnvilAt(anvil)} (object {AnvilObj(anvil)}), bag {Supply()} (expected 0, 0, 1)");
            // Emptied, the anvil must be removable. It is refilled on the next line, so the later
            // check expects the opposite.
            Ac(anvil.CanBeRemoved(), "emptied, the anvil can be torn down");
            Anvil(anvil);
            gui.Hide();
            yield return W(0.5f);
            Ac(!anvil.IsInUse(), "closed again, not in use");
            Ac(!anvil.CanBeRemoved(), "with the item inside, the hammer does not take the anvil");
            // After the destroy, the loop waits up to 12 × 0.5 s = 6 s for drops to appear. It
            // refreshes only while the anvil's network view is still valid, since the object may
            // already be gone.
            go.GetComponent<WearNTear>().Destroy(null, false);
            for (var i = 0; i < 12; i++)
            {
                yield return W(0.5f);
                if (anvil != null && anvil.m_nview != null && anvil.m_nview.IsValid())
                {
                    FakeRefresh(anvil);
                }
            }
            var field = Swords();
            // Ground swords plus bag swords must total exactly 1, so teardown drops the contents
            // once. The anvil counts as gone if the object is null or its view is invalid.
            Ac(field + Supply() == 1 && (go == null || anvil == null || !anvil.m_nview.IsValid()),
                $"torn down: swords on the ground {field} + in the bag {Supply()}, remains gone "
                + $"{go == null || anvil == null || !anvil.m_nview.IsValid()} (expected 1 in all, True)");
            // Removes every iron sword left on the ground, claiming ownership first so this client
            // owns each drop when it destroys it.
            foreach (var it in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (it != null && it.m_itemData?.m_dropPrefab?.name == "SwordIron"
                    && it.m_nview != null && it.m_nview.IsValid())
                {
                    it.m_nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(it.gameObject);
                }
            }
            // go is cleared so the finally block does not try to empty and destroy the torn-down
            // anvil again.
            go = null;
            // A Runic Chest is spawned two metres in front of the player and faces back toward
            // them. The 1.3 s wait lets it settle before use.
            var restored = UnityEngine.Object.Instantiate(RuneChest.Prefab, p.transform.position + (p.transform.forward * 2f),
                Quaternion.LookRotation(-p.transform.forward));
            yield return W(1.3f);
            var chest = restored.GetComponent<Container>();
            Anvil(chest);
            chest.Interact(p, false, false);
            yield return W(0.6f);
            // Unlike the anvil, which gets its item from Anvil.Target, the chest is Ctrl+clicked
            // on the item at slot 0,0 of its own inventory.
            gui.OnSelectedItem(gui.m_containerGrid, chest.GetInventory().GetItemAt(0, 0), new Vector2i(0, 0),
                InventoryGrid.Modifier.Move);
            yield return W(0.2f);
            FakeRefresh(chest);
            yield return W(ArenaFlat);
            Ac(AnvilAt(chest) == 0 && AnvilObj(chest) == 0 && Supply() == 1,
                $"Runic Chest, Ctrl+click: chest {AnvilAt(chest)} (object {AnvilObj(chest)}), bag {Supply()} "
                + "(expected 0, 0, 1)");
            gui.Hide();
            yield return W(ArenaBumpsMax);
            ZNetScene.instance.Destroy(restored);
            Line($"  saves written by the guard: {StorageGuard.FixedSaves}");
        }
        finally
        {
            fakeChestMod = false;
            StorageGuard.TestOff = false;
            fake.UnpatchSelf();
            if (gui != null && InventoryGui.IsVisible())
            {
                gui.Hide();
            }
            // Any anvil object still present is emptied before it is destroyed, so its contents do
            // not drop into the world.
            if (go != null)
            {
                var c = go.GetComponent<Container>();
                if (c != null)
                {
                    foreach (var s in c.GetInventory().GetAllItems().ToArray())
                    {
                        c.GetInventory().RemoveItem(s);
                    }
                }
                ZNetScene.instance.Destroy(go);
            }
            Clear(p);
            p.SetGodMode(false);
        }
        Line($"  storage2221: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: {ErrStop()}");
    }

    private static IEnumerator StormLordStep(Player p)
    {
        ErrStart();
        bad = 0;
        var glanceWas = (bool?)null;
        var wornOut = new List<ItemDrop.ItemData>();
        var mark = new int[8];
        var mobs = new List<Character>();
        // When no definition is found, the gate falls back to the expected id, so the Allow calls
        // below still have a key.
        var def = Subclasses.Find("asc-storm-lord");
        var gate = def != null ? Subclasses.GateOf(def) : "class.asc-storm-lord";
        var gateWas = Link.Allowed(gate);
        Check(def != null && !def.Released && def.Need == 0 && gate == "class.asc-storm-lord",
            $"class: def {def != null}, released {def?.Released}, need {def?.Need}, gate {gate} "
            + "(expected True, False - subscribers only, 0, class.asc-storm-lord)");
        // The gate is closed and then opened to show that Usable follows it. Its original state is
        // restored near the end.
        Link.Allow(gate, false);
        var closed = !Subclasses.Usable(def);
        Link.Allow(gate, true);
        Check(closed && Subclasses.Usable(def),
            $"gate: closed -> usable {!closed}, opened -> usable {Subclasses.Usable(def)} (expected False, True)");
        var cam0 = GameCamera.instance;
        var dist0 = cam0 != null ? cam0.m_distance : 4f;
        var hud0 = false;
        var face = p.transform.rotation;
        var env = EnvMan.instance;
        var envWas = env != null && env.m_debugTimeOfDay;
        // Time of day, the test chance and the clearance are saved here and written back after the
        // parts have run.
        var envTime = env != null ? env.m_debugTime : 0.5f;
        var chanceWas = StormLord.TestChance;
        var clear0 = StormLord.TestClearance;
        Clear(p);
        Rows();
        StormLord.Reset();
        // Items that come back null are skipped rather than equipped.
        foreach (var k in new[] { "HelmetMage", "ArmorMageChest", "ArmorMageLegs", "CapeFeather" })
        {
            var itm = Kit(GiveRaw(p, k));
            if (itm != null)
            {
                p.EquipItem(itm, true);
            }
        }
        var eyes = Kit(GiveRaw(p, "TrinketBronzeStamina"));
        if (eyes != null)
        {
            p.EquipItem(eyes, true);
        }
        // StaffFireball is used when the StaffLightning grant returns null.
        var staff = Kit(GiveRaw(p, "StaffLightning") ?? GiveRaw(p, "StaffFireball"));
        if (staff != null)
        {
            yield return Wield(p, staff);
        }
        p.AddEitr(999f);
        if (env != null)
        {
            // Noon and clear weather are fixed for every part. When EnvMan is absent this is
            // skipped, and so is the restore at the end.
            env.m_debugTimeOfDay = true;
            env.m_debugTime = 0.5f;
            env.SetForceEnvironment("Clear");
        }
        PinSkillRoll();
        yield return W(2.5f);
        var fwd = Fw(p);
        var right = Rt(p);
        var home = p.transform.position;
        // The saved raw board is parsed back at the end, or replaced by a fresh board if there was
        // none. Each board switch is followed by Invalidate and SchemeChanged.
        var boardWas = GemPlayer.Raw;
        GemPlayer.TestSet(BoardState.Fresh());
        GemPlayer.Invalidate();
        GemRuntime.SchemeChanged();
        // The perk parts run in this fixed order, each passed to Part under its label.
        yield return Part("Ride the Storm", RideTheStorm());
        yield return Part("Open Sky", OpenSky());
        yield return Part("Will of Thunder", WillOfThunder());
        yield return Part("Conductive Flesh", ConductiveFlesh());
        yield return Part("Split the Sky", SplitTheSky());
        yield return Part("Thunder of Victory", ThunderOfVictory());
        yield return Part("Echo of the Storm", EchoOfTheStorm());
        yield return Part("Mantle of Rain", MantleOfRain());
        yield return Part("class tree", ClassTree());
        UnpinSkillRoll();
        StormLord.TestChance = chanceWas;
        StormLord.TestClearance = clear0;
        RcRelease();
        if (env != null)
        {
            env.m_debugTimeOfDay = envWas;
            env.m_debugTime = envTime;
            env.SetForceEnvironment("");
        }
        // Removes any Wet status the parts may have left on the player.
        p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
        Restore();
        Clear(p);
        Rows();
        StormLord.Reset();
        Link.Allow(gate, gateWas);
        GemPlayer.TestSet(boardWas != null ? BoardState.Parse(boardWas) : BoardState.Fresh());
        GemPlayer.Invalidate();
        GemRuntime.SchemeChanged();
        Line($"  stormlord: {(bad == 0 ? "OK" : bad + " problem(s)")}");
        Line($"  errors: {ErrStop()}");
    }
}
