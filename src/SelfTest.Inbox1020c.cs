/*
 * Runs an in-game coroutine self-test of what happens to gear kept in the custom equipment cells
 * when a player dies and respawns. It cycles through four death setups, built from the two world
 * keys and a stat row. Each case equips a belt, a ring and arrows, creates a tombstone and checks
 * where the ring ended up. It then invokes the respawn postfix by reflection, with temporary
 * Harmony prefixes in place, loots the grave and checks that the ring and arrows are back in their
 * cells with nothing on the ground. Afterwards it restores the world keys, removes the patches and
 * checks the optional BetterArchery integration, counting failures in run.bad between ErrStart and
 * ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Gear;
using UnityEngine;

namespace PassiveTree
{

    public static partial class SelfTest
    {
        internal static IEnumerator Inbox1020c(Player p)
        {
            var run = new GraveRun();
            run.p = p;
            SelfTest.ErrStart();
            run.bad = 0;
            run.inv = run.p.GetInventory();
            run.zs = ZoneSystem.instance;
            // The original key values are saved here so the finally block can put the world back
            // as it was, whichever case ran last.
            bool keepEquip = run.HasKey(GlobalKeys.DeathKeepEquip);
            bool deleteUnequipped = run.HasKey(GlobalKeys.DeathDeleteUnequipped);
            // Falls back to the fire ring when the physical ring prefab is not registered, so the
            // test still has a ring to place.
            run.ringId = ObjectDB.instance.GetItemPrefab("PT_Ring_Physical") != null ? "PT_Ring_Physical" : "PT_Ring_Fire";
            Type death = AccessTools.TypeByName("PassiveTree.Gear.Death");
            // The nested Respawned type's Postfix is fetched so it can be called directly with the
            // player, which simulates a respawn without a real death.
            MethodInfo respawned = AccessTools.Method(AccessTools.TypeByName("PassiveTree.Gear.Death+Respawned"), "Postfix");
            // Declared outside the try so the finally block can unpatch it if a case throws, or if
            // the iterator is disposed while the patches are live.
            Harmony trap = null;
            try
            {
                // The tether case sets neither key and instead grants the BoundGear stat through a
                // row.
                foreach (var c in new (string name, bool keep, bool hard, bool tether)[]
                {
                    ("default", false, false, false),
                    ("keep equipment", true, false, false),
                    ("Grave Tether", false, false, true),
                    ("hard penalty", false, true, false)
                })
                {
                    run.SetKey(GlobalKeys.DeathKeepEquip, c.keep);
                    run.SetKey(GlobalKeys.DeathDeleteUnequipped, c.hard);
                    // Every case starts from an empty, unequipped player so leftovers from the
                    // previous case cannot satisfy its checks.
                    run.p.UnequipAllItems();
                    SelfTest.Clear(run.p);
                    if (c.tether)
                        SelfTest.Rows(new[] { new Mod(Stat.BoundGear, 1f, false) });
                    else
                        SelfTest.Rows();
                    yield return SelfTest.W(0.4f);

                    var belt = SelfTest.GiveRaw(run.p, "BeltStrength");
                    run.p.EquipItem(belt);
                    yield return SelfTest.W(0.8f);

                    var ring = SelfTest.GiveRaw(run.p, run.ringId);
                    if (ring != null)
                        State.Assign(run.p, Slot.Ring0, ring);
                    var arrows = SelfTest.GiveRaw(run.p, "ArrowWood");
                    if (arrows != null)
                    {
                        // A known stack size lets the arrow count before death be compared exactly
                        // with the count after the grave is looted.
                        arrows.m_stack = 40;
                        State.Assign(run.p, Slot.Arrow0, arrows);
                    }

                    // Polls in 0.2 s steps for at most 4 s (about 20 waits) until the Ring0 cell
                    // reports the ring, since assignment may not show up at once.
                    for (float waited = 0.0f; waited < 4f && run.CellName(Slot.Ring0) != run.ringId; waited += 0.2f)
                        yield return SelfTest.W(0.2f);

                    // Prefers the item the cell actually holds, and keeps the item that was given
                    // when the cell reads null.
                    ring = EquipRows.At(run.p, Slot.Ring0) ?? ring;
                    arrows = EquipRows.At(run.p, Slot.Arrow0) ?? arrows;
                    if (arrows != null && !run.p.IsItemEquiped(arrows))
                        run.p.EquipItem(arrows);
                    yield return SelfTest.W(0.5f);

                    // Both snapshots are taken before death: placed becomes part of the final
                    // check, and arrowsBefore is the count the arrows must return to.
                    bool placed = run.CellName(Slot.Ring0) == run.ringId && run.CellName(Slot.Arrow0) == "ArrowWood";
                    int arrowsBefore = SelfTest.fwk(run.inv, "ArrowWood");
                    // Tombstones that already exist are listed before CreateTombStone and passed
                    // to fwl once the new grave is made.
                    List<TombStone> graves = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList();
                    run.p.CreateTombStone();
                    yield return SelfTest.W(0.8f);

                    TombStone grave = SelfTest.fwl(graves);
                    Inventory graveInv = grave ? grave.GetComponent<Container>().GetInventory() : null;
                    var bq = SelfTest.fwk(run.inv, run.ringId) == 1;
                    var f   = SelfTest.fwk(graveInv,       run.ringId) == 1;
                    int arrowsOnBody = SelfTest.fwk(run.inv, "ArrowWood");
                    int arrowsInGrave = SelfTest.fwk(graveInv,       "ArrowWood");
                    // With keep-equipment or the tether, the ring must stay on the body and not go
                    // into the grave; otherwise it must move into the grave.
                    if (c.keep || c.tether)
                        run.Check(bq && !f, $"{(c.tether ? "t1484" : "t1439")} {c.name}: ring stays on the body {bq}, in the grave {f} (expected True, False)");
                    else
                        run.Check(!bq && f, $"t1439 {c.name}: ring into the grave {f}, on the body {bq} (expected True, False)");
                    foreach (var it in run.inv.GetAllItems().Where(run.IsLeftover).ToList())
                        run.Discard(it);
                    yield return SelfTest.W(0.2f);

                    var cd = run.inv.GetAllItems().FirstOrDefault(run.IsRing);
                    SelfTest.Line("    before the respawn: ring at " + (cd != null ? cd.m_gridPos.ToString() : "nowhere") + ", cell mark " + ((cd?.m_customData?.ContainsKey("selnotix.equipment.v1.cell") ?? false)));
                    // A fresh Harmony instance is made each case and unpatched at the end of that
                    // case, so only one set of prefixes is ever active.
                    trap = new Harmony("pov.selftest.ringtrap");
                    trap.Patch(AccessTools.Method(typeof(PassiveTree.Gear.Cells), "MoveOut"), prefix: new HarmonyMethod(typeof(SelfTest), nameof(SelfTest.RingTrapMoveOut)));
                    trap.Patch(AccessTools.Method(typeof(PassiveTree.Gear.EquipRows), "FreeCell"), prefix: new HarmonyMethod(typeof(SelfTest), nameof(SelfTest.RingTrapFree)));
                    trap.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UnequipItem)), prefix: new HarmonyMethod(typeof(SelfTest), nameof(SelfTest.RingTrapUnequip)));
                    // Postfix is static, hence the null target; the player is its only argument.
                    respawned.Invoke(null, new object[]
                    {
                        run.p
                    });
                    SelfTest.Line($"    right after the respawn: ring at {run.RingAt()}, Ring0 cell {EquipRows.Pos(run.inv, Slot.Ring0)}");
                    // Waits exactly one frame, so the next line reports the ring's position after
                    // a single update.
                    yield return null;

                    SelfTest.Line("    one frame later: ring at " + run.RingAt());
                    yield return SelfTest.W(0.5f);

                    SelfTest.Line("    0.5 s later: ring at " + run.RingAt());
                    trap.UnpatchSelf();
                    if (graveInv != null && 0 < graveInv.GetAllItems().Count)
                    {
                        // The static Death.fromGrave flag is raised only while the grave is moved
                        // into the inventory, and the finally block lowers it again even if
                        // MoveAll throws.
                        var t = Traverse.Create(death).Field("fromGrave");
                        t.SetValue(true);
                        try
                        {
                            run.inv.MoveAll(graveInv);
                        }
                        finally
                        {
                            t.SetValue(false);
                        }

                        SelfTest.Line("    right after taking the grave: ring at " + run.RingAt());
                        yield return SelfTest.W(1f);

                        SelfTest.Line("    1 s after taking the grave: ring at " + run.RingAt());
                    }

                    // Passes only if the ring is in Ring0 with exactly one copy on the body, and
                    // Arrow0 holds arrows matching arrowsBefore (for example 40 placed means 40
                    // back).
                    var h  = run.CellName(Slot.Ring0) == run.ringId && SelfTest.fwk(run.inv, run.ringId) == 1;
                    var i  = run.CellName(Slot.Arrow0) == "ArrowWood" && SelfTest.fwk(run.inv, "ArrowWood") == arrowsBefore;
                    // Items of either kind left on the ground make the sum nonzero and fail the
                    // case.
                    run.Check(placed && h && i && run.OnGround(run.ringId) + run.OnGround("ArrowWood") == 0,
                        $"t1483 {c.name}: placed {placed}; arrows at death on the body {arrowsOnBody}, in the grave {arrowsInGrave}; after the respawn and the grave: ring cell {run.CellName(Slot.Ring0)}, arrow cell {run.CellName(Slot.Arrow0)} x{SelfTest.fwk(run.inv, "ArrowWood")} of {arrowsBefore}, on the ground {run.OnGround(run.ringId) + run.OnGround("ArrowWood")} (expected the ring and all arrows back in their cells, 0 on the ground)");
                    // The grave is removed through ZNetScene so the next case's tombstone search
                    // starts clean.
                    if (grave)
                        ZNetScene.instance.Destroy(grave.gameObject);
                    yield return SelfTest.W(0.3f);
                }
            }
            finally
            {
                run.SetKey(GlobalKeys.DeathKeepEquip, keepEquip);
                run.SetKey(GlobalKeys.DeathDeleteUnequipped, deleteUnequipped);
                trap?.UnpatchSelf();
            }

            // Cleanup after the loop runs only when every case finishes, unlike the key and patch
            // restore above.
            run.p.UnequipAllItems();
            SelfTest.Clear(run.p);
            SelfTest.Rows();
            yield return SelfTest.W(0.3f);

            // The mod is looked up by name, so without it the check is skipped and only a line is
            // printed.
            var dc = AccessTools.TypeByName("BetterArchery.BetterArchery");
            if (dc == null)
                SelfTest.Line("  t1482 BetterArchery is not installed: the switch stays quiet (expected no errors)");
            else
            {
                var epi     = AccessTools.Field(dc, "epiPresent");
                var quiver  = AccessTools.Field(dc, "QuiverRowIndex");
                var inv     = AccessTools.Property(dc, "isInventoryExpansionModPresent");
                var isOn    = PassiveTree.Gear.Module.On;
                // A missing property counts as BetterArchery not seeing an expansion mod.
                var baSees  = inv != null && (bool)inv.GetValue(null);
                // Fails if epiPresent is missing or if the mod's view differs from Module.On; when
                // ours is on, a quiver row above 0 also fails, for example row 2.
                run.Check(epi != null && baSees == isOn && (!isOn || quiver == null || (int)quiver.GetValue(null) <= 0),
                    $"t1482 BetterArchery sees an inventory-expansion mod {baSees} while our cells run {isOn}, its quiver row {(quiver != null ? quiver.GetValue(null) : "?")} (expected the same as ours, row 0 when ours)");
            }
            SelfTest.Line("  inbox1020c: " + (run.bad == 0 ? "OK" : run.bad + " problem(s)"));
            // ErrStop closes the error capture opened by ErrStart and its result is printed with
            // the summary.
            SelfTest.Line("  errors: " + SelfTest.ErrStop());
        }
    }

}
