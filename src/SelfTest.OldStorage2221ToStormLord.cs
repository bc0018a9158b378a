/*
 * Three coroutine self-tests that share the error log (ErrStart/ErrStop) and each end with one
 * summary line. StorageGuardTest hooks Container.Save with a Harmony prefix and stocks an anvil
 * with one sword. It first logs one unguarded Ctrl+click, then checks Ctrl+click, drag and Take
 * all with the guard on, then a torn-down anvil, then a Runic Chest. StormVolleyTest fires every
 * combination of staff, bonus projectiles and affordable casts and compares projectiles and
 * charged costs with expected numbers. StormLordTest checks the class gate, sets up gear, time and
 * weather, runs the talent beats in a fixed order, then puts the saved values back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Moves a sword out of the anvil and the Runic Chest by Ctrl+click, by
    /// dragging and by Take all, with a fake chest mod that skips empty saves,
    /// and checks that the item is never copied and that a torn-down anvil
    /// leaves exactly one sword behind.
    /// </summary>
    static IEnumerator StorageGuardTest(Player p)
    {
        // The rig carries the player, the GUI and the placed anvil, so the finally block can find
        // and remove whatever was created.
        var rig = new AnvilRig();
        rig.p = p;
        ErrStart();
        // acBad counts failed Ac checks; it is zeroed here so the closing line reports only this
        // run.
        acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);
        // The prefix is named FakeSkipEmptySave. UnpatchSelf in the finally block removes the
        // patches made under this Harmony id.
        var harmony = new Harmony("prirazo.pathofselnotix.selftest.fakechestmod");
        harmony.Patch(AccessTools.Method(typeof(Container), "Save"), new HarmonyMethod(typeof(SelfTest).GetMethod("FakeSkipEmptySave", BindingFlags.Static | BindingFlags.NonPublic)));
        fakeChestMod = true;
        rig.gui = InventoryGui.instance;
        // It stays null until PlaceAnvil sets it, so the finally block destroys an anvil only if
        // one was placed.
        rig.go = null;
        try
        {
            yield return rig.PlaceAnvil();
            var anvil = rig.go.GetComponent<Container>();
            Ac(StorageGuard.Ours(anvil) && !anvil.IsInUse(), "the anvil is one of our storages; closed, it is not in use");
            // With TestOff set, the guard is off for the first pass, and its counts are only
            // logged with Line, not checked with Ac, so they never add to acBad.
            StorageGuard.TestOff = true;
            rig.Stock(anvil);
            yield return rig.Open(anvil);
            // Modifier.Move on the container grid is the Ctrl+click path. The item comes from
            // RunicCraft.Anvil.Target rather than a grid lookup.
            rig.gui.OnSelectedItem(rig.gui.m_containerGrid, RunicCraft.Anvil.Target(anvil), new Vector2i(0, 0), InventoryGrid.Modifier.Move);
            yield return W(0.2f);
            FakeRefresh(anvil);
            yield return W(0.2f);
            Line(string.Format("  info without the guard, Ctrl+click: anvil {0}, bag {1} (the bug: a copy) ", InventoryCount(anvil), rig.BagSwords()));
            StorageGuard.TestOff = false;
            rig.gui.Hide();
            yield return W(0.3f);
            // Empties the anvil and the player so the guarded passes start from nothing.
            foreach (var item in anvil.GetInventory().GetAllItems().ToArray())
                anvil.GetInventory().RemoveItem(item);
            Clear(p);
            yield return W(0.3f);

            // Each guarded pass stocks one sword and expects it to end up only in the bag. A copy
            // shows up as a nonzero anvil or object count while the bag also holds one.
            rig.Stock(anvil);
            yield return rig.Open(anvil);
            // The window stays open from here through the Take all pass. Later passes restock
            // without reopening.
            Ac(RunicCraft.Anvil.Viewing(anvil) && anvil.IsInUse(), string.Format("open in this window: viewing {0}, in use {1}", RunicCraft.Anvil.Viewing(anvil), anvil.IsInUse()));
            rig.gui.OnSelectedItem(rig.gui.m_containerGrid, RunicCraft.Anvil.Target(anvil), new Vector2i(0, 0), InventoryGrid.Modifier.Move);
            yield return W(0.2f);
            FakeRefresh(anvil);
            yield return W(ArenaFlat);
            // InventoryCount reads the live inventory and SavedCount reads the stored object data,
            // so both must drop to 0.
            Ac(InventoryCount(anvil) == 0 && SavedCount(anvil) == 0 && rig.BagSwords() == 1, string.Format("Ctrl+click: anvil {0} (object {1}), bag {2} (expected 0, 0, 1)", InventoryCount(anvil), SavedCount(anvil), rig.BagSwords()));

            rig.Stock(anvil);
            yield return W(0.2f);
            // The drag is two Select clicks: this one puts the sword on the cursor (m_dragItem),
            // and the next drops it into an empty bag slot.
            rig.gui.OnSelectedItem(rig.gui.m_containerGrid, RunicCraft.Anvil.Target(anvil), new Vector2i(0, 0), InventoryGrid.Modifier.Select);
            var slot = p.GetInventory().FindEmptySlot(true);
            rig.gui.OnSelectedItem(rig.gui.m_playerGrid, null, slot, InventoryGrid.Modifier.Select);
            yield return W(0.2f);
            FakeRefresh(anvil);
            yield return W(ArenaFlat);
            // A non-null m_dragItem here means the sword was left hanging on the cursor instead of
            // landing in the bag.
            Ac(InventoryCount(anvil) == 0 && SavedCount(anvil) == 0 && rig.BagSwords() == 1 && rig.gui.m_dragItem == null, string.Format("drag into the bag: anvil {0} (object {1}), bag {2}, on the cursor {3} (expected 0, 0, 1, False)", InventoryCount(anvil), SavedCount(anvil), rig.BagSwords(), rig.gui.m_dragItem != null));

            rig.Stock(anvil);
            yield return W(0.2f);
            rig.gui.OnTakeAll();
            yield return W(0.3f);
            FakeRefresh(anvil);
            yield return W(ArenaFlat);
            Ac(InventoryCount(anvil) == 0 && SavedCount(anvil) == 0 && rig.BagSwords() == 1, string.Format("Take all: anvil {0} (object {1}), bag {2} (expected 0, 0, 1)", InventoryCount(anvil), SavedCount(anvil), rig.BagSwords()));
            // Only after the anvil is emptied is CanBeRemoved expected to be true. The next step
            // checks the reverse with a sword inside.
            Ac(anvil.CanBeRemoved(), "emptied, the anvil can be torn down");

            rig.Stock(anvil);
            rig.gui.Hide();
            yield return W(0.5f);
            Ac(!anvil.IsInUse(), "closed again, not in use");
            Ac(!anvil.CanBeRemoved(), "with the item inside, the hammer does not take the anvil");
            // After the tear-down, the loop waits up to 12 × 0.5 s = 6 s. It refreshes the anvil
            // only while its network view is still valid.
            rig.go.GetComponent<WearNTear>().Destroy(null, false);
            for (int i = 0; i < 12; i++)
            {
                yield return W(0.5f);
                if (anvil != null && anvil.m_nview != null && anvil.m_nview.IsValid())
                    FakeRefresh(anvil);
            }
            int ground = rig.GroundSwords();
            // The checks short-circuit, so anvil.m_nview is read only if rig.go and anvil both
            // test non-null. A destroyed Unity object compares equal to null.
            bool gone = rig.go == null || anvil == null || !anvil.m_nview.IsValid();
            // The sword must end up in exactly one place: 1 on the ground and 0 in the bag, or the
            // other way round.
            Ac(ground + rig.BagSwords() == 1 && gone, string.Format("torn down: swords on the ground {0} + in the bag {1}, remains gone {2} (expected 1 in all, True)", ground, rig.BagSwords(), gone));
            // Removes every valid SwordIron drop in the scene before the chest pass. Ownership of
            // each drop is claimed before it is destroyed.
            foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (drop == null)
                    continue;
                if (drop.m_itemData?.m_dropPrefab?.name == "SwordIron" && drop.m_nview != null && drop.m_nview.IsValid())
                {
                    drop.m_nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(drop.gameObject);
                }
            }
            // Cleared so the finally block does not try to destroy the anvil a second time.
            rig.go = null;

            // Spawns the chest 2 m in front of the player, turned to face back toward them.
            var chestGo = UnityEngine.Object.Instantiate(RuneChest.Prefab, p.transform.position + p.transform.forward * 2f, Quaternion.LookRotation(-p.transform.forward));
            yield return W(1.3f);
            var chest = chestGo.GetComponent<Container>();
            rig.Stock(chest);
            chest.Interact(p, false, false);
            yield return W(0.6f);
            // For the chest, the item is taken straight from grid cell (0, 0), not through the
            // anvil's Target lookup.
            rig.gui.OnSelectedItem(rig.gui.m_containerGrid, chest.GetInventory().GetItemAt(0, 0), new Vector2i(0, 0), InventoryGrid.Modifier.Move);
            yield return W(0.2f);
            FakeRefresh(chest);
            yield return W(ArenaFlat);
            Ac(InventoryCount(chest) == 0 && SavedCount(chest) == 0 && rig.BagSwords() == 1, string.Format("Runic Chest, Ctrl+click: chest {0} (object {1}), bag {2} (expected 0, 0, 1)", InventoryCount(chest), SavedCount(chest), rig.BagSwords()));
            rig.gui.Hide();
            yield return W(0.3f);
            ZNetScene.instance.Destroy(chestGo);
            // FixedSaves is only reported and never checked.
            Line(string.Format("  saves written by the guard: {0}", StorageGuard.FixedSaves));
        }
        finally
        {
            // Resets the flags and removes the Save patch before any other cleanup, so later tests
            // run against the unpatched Save.
            fakeChestMod = false;
            StorageGuard.TestOff = false;
            harmony.UnpatchSelf();
            if (rig.gui != null && InventoryGui.IsVisible())
                rig.gui.Hide();
            if (rig.go != null)
            {
                // If the anvil still exists, its inventory is emptied before the object is
                // destroyed.
                var left = rig.go.GetComponent<Container>();
                if (left != null)
                {
                    foreach (var item in left.GetInventory().GetAllItems().ToArray())
                        left.GetInventory().RemoveItem(item);
                }
                ZNetScene.instance.Destroy(rig.go);
            }
            Clear(rig.p);
            rig.p.SetGodMode(false);
        }
        Line("  storage2221: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    /// <summary>
    /// Fires one volley of each staff with extra projectiles and different
    /// amounts of stamina and eitr at hand, and checks how many projectiles
    /// flew and how many casts were charged.
    /// </summary>
    static IEnumerator StormVolleyTest(Player p)
    {
        // VolleyRun counts failures through Check. Its bad count decides the closing line.
        var run = new VolleyRun();
        run.p = p;
        ErrStart();
        run.bad = 0;
        Clear(p);
        Rows(Array.Empty<Mod>());
        yield return W(0.2f);
        // These four values are changed below and written back in the finally block.
        float stamina = p.m_stamina;
        float eitr = p.m_eitr;
        float staminaRate = Game.m_staminaRate;
        float eitrRate = Game.m_eitrRate;
        try
        {
            // Both rates are set to 1 for the run, and the expected drops below are plain
            // multiples of the computed costs.
            Game.m_staminaRate = 1f;
            Game.m_eitrRate = 1f;
            // 2 staffs × 2 bonus values × 3 affordable counts make 12 volleys.
            foreach (var name in new[] { "PT_StaffStorm", "StaffFireball" })
            {
                var weapon = GiveRaw(p, name);
                foreach (int bonus in new[] { 0, 2 })
                {
                    foreach (int affordable in new[] { 0, 1, 2 })
                    {
                        var shot = new VolleyShot();
                        shot.run = run;
                        // The clone is edited so the weapon's shared attack data keeps its own
                        // projectile count.
                        var attack = weapon.m_shared.m_attack.Clone();
                        int native = attack.m_projectiles;
                        attack.m_character = p;
                        attack.m_weapon = weapon;
                        attack.m_perBurstResourceUsage = false;
                        attack.m_projectiles = native + bonus;
                        float staminaCost = attack.GetAttackStamina();
                        float eitrCost = attack.GetAttackEitr(p, weapon);
                        // Each pool is set to cost × (1 + affordable) plus a little. For example,
                        // a cost of 10 with affordable 2 gives 30.001: the first cast and two
                        // more.
                        p.m_stamina = staminaCost * (1 + affordable) + 0.001f;
                        p.m_eitr = eitrCost * (1 + affordable) + 0.001f;
                        float staminaBefore = p.GetStamina();
                        float eitrBefore = p.GetEitr();
                        // The first cast is paid by hand here. Anything charged during the burst
                        // shows up as extra casts.
                        p.UseStamina(staminaCost);
                        p.UseEitr(eitrCost);
                        // FireProjectileBurst runs between OpenBurst(native, 0) and CloseBurst,
                        // given the native count.
                        ProjectileMods.OpenBurst(native, 0f);
                        // Projectiles that already exist are recorded, so shot.IsNew keeps only
                        // the ones this burst spawned.
                        shot.before = new HashSet<Projectile>(UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None));
                        attack.FireProjectileBurst();
                        ProjectileMods.CloseBurst();
                        var fired = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Where(shot.IsNew).ToArray();
                        bool storm = name == "PT_StaffStorm";
                        // The storm staff fires every bonus projectile for one cast. The other
                        // staff adds one per affordable cast, up to the bonus. For example, with
                        // bonus 2 and affordable 1, it expects native + 1 projectiles and 2 casts,
                        // so stamina should drop by 2 × staminaCost.
                        int extra = storm ? bonus : Mathf.Min(bonus, affordable);
                        int expected = native + extra;
                        int casts = storm ? 1 : 1 + extra;
                        // Costs are compared within 0.01 to allow for float error.
                        run.Check(fired.Length == expected && Mathf.Abs(staminaBefore - p.GetStamina() - staminaCost * casts) < 0.01f && Mathf.Abs(eitrBefore - p.GetEitr() - eitrCost * casts) < 0.01f,
                            string.Format("t1825 actual {0} volley native={1} bonus={2} affordable={3}: fired={4}/{5}, stamina={6:0.00}, eitr={7:0.00}, casts charged={8}",
                                name, native, bonus, affordable, fired.Length, expected, staminaBefore - p.GetStamina(), eitrBefore - p.GetEitr(), casts));
                        // The fired projectiles are destroyed so the next volley's snapshot starts
                        // clean.
                        foreach (var projectile in fired)
                            ZNetScene.instance.Destroy(projectile.gameObject);
                    }
                }
            }
        }
        finally
        {
            // Puts back the rates and pools saved before the try, even if a check throws.
            Game.m_staminaRate = staminaRate;
            Game.m_eitrRate = eitrRate;
            p.m_stamina = stamina;
            p.m_eitr = eitr;
            Clear(p);
            Rows(Array.Empty<Mod>());
        }
        Line("  storm534: " + (run.bad == 0 ? "OK" : run.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    /// <summary>
    /// The storm lord class: its gate, then each of its talents in turn
    /// under a clear midday sky, and the class tree.
    /// </summary>
    static IEnumerator StormLordTest(Player p)
    {
        // StormRun holds the state the beats share and the camera, HUD and facing values that
        // run.Restore puts back.
        var run = new StormRun();
        run.p = p;
        ErrStart();
        run.bad = 0;
        run.glanceWas = null;
        run.wornOut = new List<ItemDrop.ItemData>();
        run.mark = new int[8];
        run.mobs = new List<Character>();
        var def = Subclasses.Find("asc-storm-lord");
        // If the class is missing, the literal gate name is used so that Allow and the final
        // restore still have a key.
        var gate = def != null ? Subclasses.GateOf(def) : "class.asc-storm-lord";
        var wasAllowed = Link.Allowed(gate);
        // The class is expected to be unreleased, with Need 0.
        run.Check(def != null && !def.Released && def.Need == 0 && gate == "class.asc-storm-lord",
            string.Format("class: def {0}, released {1}, need {2}, gate {3} (expected True, False - subscribers only, 0, class.asc-storm-lord)", def != null, def?.Released, def?.Need, gate));
        // The gate is closed, checked as unusable, then opened. Its earlier state is restored at
        // the end from wasAllowed.
        Link.Allow(gate, false);
        bool closedShut = !Subclasses.Usable(def);
        Link.Allow(gate, true);
        run.Check(closedShut && Subclasses.Usable(def), string.Format("gate: closed -> usable {0}, opened -> usable {1} (expected False, True)", !closedShut, Subclasses.Usable(def)));
        run.cam0 = GameCamera.instance;
        // Without a camera, a distance of 4 is stored in its place.
        run.dist0 = run.cam0 != null ? run.cam0.m_distance : 4f;
        run.hud0 = false;
        run.face = p.transform.rotation;
        var env = EnvMan.instance;
        // The time and weather settings are saved with defaults when EnvMan is absent. They are
        // restored after the beats.
        bool debugTimeWas = env != null && env.m_debugTimeOfDay;
        float timeWas = env != null ? env.m_debugTime : 0.5f;
        float chanceWas = StormLord.TestChance;
        run.clear0 = StormLord.TestClearance;
        Clear(p);
        Rows(Array.Empty<Mod>());
        StormLord.Reset();
        foreach (var name in new[] { "HelmetMage", "ArmorMageChest", "ArmorMageLegs", "CapeFeather" })
        {
            // Kit may return null, and only non-null pieces are equipped.
            var piece = Kit(GiveRaw(p, name));
            if (piece != null)
                p.EquipItem(piece, true);
        }
        var trinket = Kit(GiveRaw(p, "TrinketBronzeStamina"));
        if (trinket != null)
            p.EquipItem(trinket, true);
        // Falls back to StaffFireball when StaffLightning yields nothing. The staff is wielded
        // only if one was obtained.
        run.staff = Kit(GiveRaw(p, "StaffLightning") ?? GiveRaw(p, "StaffFireball"));
        if (run.staff != null)
            yield return Wield(p, run.staff, 4f);
        p.AddEitr(999f);
        if (env != null)
        {
            env.m_debugTimeOfDay = true;
            // Sets the debug time to 0.5 with forced Clear weather, the clear midday sky the beats
            // run under.
            env.m_debugTime = 0.5f;
            env.SetForceEnvironment("Clear");
        }
        // Paired with UnpinSkillRoll after the last beat.
        PinSkillRoll();
        yield return W(2.5f);
        // The forward, right and home values are taken once after the 2.5 s settle, so every beat
        // works from the same position and facing.
        run.fwd = Fw(p);
        run.right = Rt(p);
        run.home = p.transform.position;
        // The beats run one after another in this order, each under its label. The class tree
        // comes last.
        yield return run.Beat("Ride the Storm", run.RideTheStorm());
        yield return run.Beat("Open Sky", run.OpenSky());
        yield return run.Beat("Will of Thunder", run.WillOfThunder());
        yield return run.Beat("Conductive Flesh", run.ConductiveFlesh());
        yield return run.Beat("Split the Sky", run.SplitTheSky());
        yield return run.Beat("Thunder of Victory", run.ThunderOfVictory());
        yield return run.Beat("Echo of the Storm", run.EchoOfTheStorm());
        yield return run.Beat("Mantle of Rain", run.MantleOfRain());
        yield return run.Beat("class tree", run.ClassTree());
        UnpinSkillRoll();
        // Puts back the saved chance and clearance, then the time and weather, and finally the
        // gate state from before the test.
        StormLord.TestChance = chanceWas;
        StormLord.TestClearance = run.clear0;
        RcRelease();
        if (env != null)
        {
            env.m_debugTimeOfDay = debugTimeWas;
            env.m_debugTime = timeWas;
            env.SetForceEnvironment("");
        }
        p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
        run.Restore();
        Clear(p);
        Rows(Array.Empty<Mod>());
        StormLord.Reset();
        Link.Allow(gate, wasAllowed);
        Line("  stormlord: " + (run.bad == 0 ? "OK" : run.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
