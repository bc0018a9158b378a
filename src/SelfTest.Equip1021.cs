/*
 * Runs one self-test as a coroutine for the tool and purse equipment rows. It sets world keys and
 * mods, gives the player items, places them in rows, makes graves and reads back where each item
 * ended up. The local Check records every outcome, counting failures in bad and passing each
 * result on to SelfTest.Expect. Each phase yields SelfTest.W delays so the game can apply changes
 * before state is read. The two world keys and the tool-row setting are each restored in a
 * finally, and ErrStart/ErrStop bracket the run so the report gives both failures and errors
 * logged meanwhile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Gear;
using UnityEngine;

namespace PassiveTree {
    public static partial class SelfTest {
        /// <summary>
        /// Nothing runs until the caller drives the enumerator. The local functions capture p, inv,
        /// zs and bad, so Check updates the same counter that the closing report reads.
        /// </summary>
        private static IEnumerator Equip1021Step(Player p) {
            SelfTest.ErrStart();
            int bad = 0;
            Inventory inv = p.GetInventory();
            ZoneSystem zs = ZoneSystem.instance;
            // Both keys are read before the try so the finally can put back their exact state
            // whether the grave phases finish or throw.
            bool keyA = Key((GlobalKeys)19);
            bool keyB = Key((GlobalKeys)21);
            try {
                SelfTest.Clear(p);
                SelfTest.Rows(new Mod[1]
                {
                    new Mod(Stat.BoundGear, 1f, false)
                });
                yield return SelfTest.W(0.4f);
                // The first grave phase runs with key 19 cleared and key 21 set. SyncKeys only
                // waits a fixed 0.4 seconds; it does not confirm that the change arrived.
                SetKey((GlobalKeys)19, false);
                SetKey((GlobalKeys)21, true);
                yield return SyncKeys();
                ItemDrop.ItemData itemData = SelfTest.GiveRaw(p, "Hammer");
                State.Assign(p, Slot.Tool0, itemData);
                yield return SelfTest.W(ArenaBumpsMax);
                // Reads the item back from the row because Assign may hold a different instance
                // than the one given; the original is kept only if the row is empty.
                itemData = EquipRows.At(p, Slot.Tool0) ?? itemData;
                State.UseTool(p, 0);
                yield return SelfTest.W(1.5f);
                // Worn state is captured before the grave is made so the check can compare before
                // and after.
                bool helmetWorn = PrefabAt(Slot.Helmet) == "HelmetBronze" && !p.IsItemEquiped(EquipRows.At(p, Slot.Helmet));
                bool hammerWorn = itemData != null && p.IsItemEquiped(itemData);
                // Lists the graves already in the scene so NewGrave can pick out the one
                // CreateTombStone adds.
                List<TombStone> graves = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList<TombStone>();
                p.CreateTombStone();
                yield return SelfTest.W(0.8f);
                TombStone grave = SelfTest.NewTombStone(graves);
                Inventory gInv = (bool)grave ? grave.GetComponent<Container>().GetInventory() : null;
                Check(helmetWorn && hammerWorn && Has("HelmetBronze") && PrefabAt(Slot.Tool0) == "Hammer" && p.IsItemEquiped(itemData), $"t1447 hard penalty + Grave Tether: broken helmet unworn in its cell {helmetWorn}, kept {Has("HelmetBronze")}; hammer in tool cell 1 {PrefabAt(Slot.Tool0)}, worn before {hammerWorn}, after {p.IsItemEquiped(itemData)} (expected True, True, Hammer, True, True)");
                // Unity's bool conversion is false for a null or destroyed object, so cleanup runs
                // only when a new grave was found.
                if ((bool)grave) {
                    ZNetScene.instance.Destroy(grave.gameObject);
                }
                // Second phase: with no mods, the row helmet is expected to land in the grave.
                p.UnequipAllItems();
                SelfTest.Clear(p);
                SelfTest.Rows(Array.Empty<Mod>());
                yield return SelfTest.W(0.4f);
                yield return SyncKeys();

                List<TombStone> graves2 = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList<TombStone>();
                p.CreateTombStone();
                yield return SelfTest.W(0.8f);
                TombStone grave2 = SelfTest.NewTombStone(graves2);
                Inventory gInv2 = (bool)grave2 ? grave2.GetComponent<Container>().GetInventory() : null;
                // Matches by prefab name, so any bronze helmet in the grave passes, not only the
                // one from the row.
                bool inGrave = gInv2 != null && gInv2.GetAllItems().Any((ItemDrop.ItemData i) => State.Prefab(i) == "HelmetBronze");
                Check(inGrave, $"t1447 hard penalty: broken helmet from its cell in the grave {inGrave} (expected True; before it was deleted as unequipped)");
                if ((bool)grave2) {
                    ZNetScene.instance.Destroy(grave2.gameObject);
                }

                // Third phase clears key 21 while key 19 stays off from the first phase, and
                // grants both the gear and purse mods.
                SetKey((GlobalKeys)21, false);
                SelfTest.Clear(p);
                SelfTest.Rows(new Mod[2]
                {
                    new Mod(Stat.BoundGear, 1f, false),
                    new Mod(Stat.MagicPurse, 1f, false)
                });
                yield return SelfTest.W(0.4f);
                ItemDrop.ItemData itemData2 = SelfTest.GiveRaw(p, "AxeBronze");
                State.Assign(p, Slot.Tool2, itemData2);
                ItemDrop.ItemData itemData3 = SelfTest.GiveRaw(p, "Coins");
                if (itemData3 != null) {
                    // The stack size is set before Assign so the purse row receives the whole
                    // stack; the check below compares only the prefab name.
                    itemData3.m_stack = 37;
                    State.Assign(p, Slot.Wallet0, itemData3);
                }
                itemData2 = EquipRows.At(p, Slot.Tool2) ?? itemData2;
                itemData3 = EquipRows.At(p, Slot.Wallet0) ?? itemData3;
                // Wood goes into the main inventory so the later grave pickup can show that
                // ordinary items come back too.
                SelfTest.GiveRaw(p, "Wood");
                yield return SelfTest.W(0.5f);
                bool placed = PrefabAt(Slot.Tool2) == "AxeBronze" && PrefabAt(Slot.Wallet0) == "Coins";

                List<TombStone> graves3 = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList<TombStone>();
                p.CreateTombStone();
                yield return SelfTest.W(0.8f);
                TombStone grave3 = SelfTest.NewTombStone(graves3);
                Inventory gInv3 = (bool)grave3 ? grave3.GetComponent<Container>().GetInventory() : null;
                // Removes the row items from the inventory directly; tookGear then confirms the
                // tool row is empty before the respawn handler runs.
                Drop(itemData2);
                Drop(itemData3);
                yield return SelfTest.W(ArenaBumpsMax);
                bool tookGear = PrefabAt(Slot.Tool2) != "AxeBronze";
                // Calls the Respawned postfix by reflection with the player as its only argument,
                // without a real death. The check expects it to put the axe and coins back into
                // their rows.
                AccessTools.Method(AccessTools.TypeByName("PassiveTree.Gear.Death+Respawned"), "Postfix", null, null).Invoke(null, new object[1]
                {
                    p
                });
                yield return SelfTest.W(0.5f);
                Check(placed && tookGear && PrefabAt(Slot.Tool2) == "AxeBronze" && PrefabAt(Slot.Wallet0) == "Coins", $"t1451 respawn with Grave Tether: placed {placed}, moved away {tookGear}; after the respawn tool cell 3 {PrefabAt(Slot.Tool2)}, purse {PrefabAt(Slot.Wallet0)} (expected AxeBronze, Coins)");
                if (gInv3 == null) {
                    Check(false, "t1451 no grave made");
                } else {
                    // The static fromGrave flag on Death is true only around MoveAll, so this
                    // pickup counts as coming from a grave. The finally clears it even if MoveAll
                    // throws, so later moves are not treated that way.
                    Traverse fromGrave = Traverse.Create(AccessTools.TypeByName("PassiveTree.Gear.Death")).Field("fromGrave");
                    fromGrave.SetValue(true);
                    try {
                        inv.MoveAll(gInv3);
                    } finally {
                        fromGrave.SetValue(false);
                    }
                    yield return SelfTest.W(1f);
                    Check(PrefabAt(Slot.Tool2) == "AxeBronze" && PrefabAt(Slot.Wallet0) == "Coins" && Has("Wood"), $"t1451 grave taken back: tool cell 3 {PrefabAt(Slot.Tool2)}, purse {PrefabAt(Slot.Wallet0)}, wood back {Has("Wood")} (expected AxeBronze, Coins, True)");
                    if ((bool)grave3) {
                        ZNetScene.instance.Destroy(grave3.gameObject);
                    }
                }
            }
            finally {
                // Runs whether the grave phases finish or throw.
                SetKey((GlobalKeys)19, keyA);
                SetKey((GlobalKeys)21, keyB);
            }

            // Toggle test: the hammer is used from tool cell 1 twice. The first use should equip
            // it and the second should unequip it.
            p.UnequipAllItems();
            SelfTest.Clear(p);
            SelfTest.Rows(Array.Empty<Mod>());
            yield return SelfTest.W(ArenaBumpsMax);
            ItemDrop.ItemData svHammer = SelfTest.GiveRaw(p, "Hammer");
            State.Assign(p, Slot.Tool0, svHammer);
            yield return SelfTest.W(ArenaBumpsMax);
            svHammer = EquipRows.At(p, Slot.Tool0) ?? svHammer;
            State.UseTool(p, 0);
            yield return SelfTest.W(ArenaFlat);
            bool equipedBefore = p.IsItemEquiped(svHammer);
            // errCount is sampled here so only errors logged during the second toggle are counted.
            int errMark = errCount;
            State.UseTool(p, 0);
            yield return SelfTest.W(ArenaFlat);
            // This value appears only in the message; the check's result does not depend on it.
            bool camR = AccessTools.TypeByName("RunicBuildCamera.Integration.BuildCameraRuntime") != null;
            Check(equipedBefore && !p.IsItemEquiped(svHammer) && errCount == errMark, $"t1453 hammer on from tool cell 1 {equipedBefore}, off again {!p.IsItemEquiped(svHammer)}, new errors {errCount - errMark} (RunicBuildCamera loaded {camR}; with it the camera stops before the hammer goes)");

            SelfTest.Clear(p);
            ItemDrop.ItemData itemData4 = SelfTest.GiveRaw(p, "SpearChitin");
            ItemDrop.ItemData itemData5 = SelfTest.GiveRaw(p, "SpearFlint");
            // Assign's bool result is the acceptance answer. The chitin spear must be accepted
            // into Tool3 and the flint spear refused by Tool4, which must also stay empty. A null
            // item counts as refused through the short-circuit.
            bool harp4 = itemData4 != null && State.Assign(p, Slot.Tool3, itemData4);
            bool spear5 = itemData5 != null && State.Assign(p, Slot.Tool4, itemData5);
            yield return SelfTest.W(ArenaBumpsMax);
            Check(harp4 && !spear5 && PrefabAt(Slot.Tool3) == "SpearChitin" && EquipRows.At(p, Slot.Tool4) == null, $"t1449 Abyssal harpoon into tool cell 4 {harp4} ({PrefabAt(Slot.Tool3)}), flint spear into cell 5 {spear5} (expected True, False); harpoon rule {State.IsHarpoonOrHook(itemData4)}, spear {State.IsHarpoonOrHook(itemData5)}");

            // The saved setting is put back on the way out whatever happened in the middle.
            SelfTest.Clear(p);
            // Captured before SetToolCells(false) changes the setting; the finally writes it back
            // through Module.ToolCells.Value.
            bool savedCells = Module.ToolCellsOn;
            try {
                InventoryGui.instance.Show(null, 1);
                yield return SelfTest.W(ArenaFlat);
                Sheet reopened = Module.CurrentSheet;
                if (reopened == null) {
                    Check(false, "t1454 no equipment window");
                } else {
                    // Hiding the row, then closing and reopening the window, tests that the choice
                    // outlives the sheet it was made on.
                    reopened.SetToolCells(false);
                    yield return SelfTest.W(0.5f);
                    InventoryGui.instance.Hide();
                    yield return SelfTest.W(0.5f);
                    InventoryGui.instance.Show(null, 1);
                    yield return SelfTest.W(ArenaFlat);
                    Sheet opened = Module.CurrentSheet;
                    bool hidden = opened != null && !opened.ToolsShown;
                    ConfigFile file = Module.ToolCells?.ConfigFile;
                    file?.Save();
                    // Looks for the exact saved line in the config file text. A missing config or
                    // file gives empty text, so writtenOut is false.
                    bool writtenOut = (file != null && File.Exists(file.ConfigFilePath) ? File.ReadAllText(file.ConfigFilePath) : "").Contains("Equipment tool slots = false");
                    Check(hidden && writtenOut, $"t1454 tool row off: hidden in a new window {hidden}, written to the config file {writtenOut} (expected True, True)");
                    // Turns the row back on in the open window before the finally restores the
                    // earlier value.
                    opened?.SetToolCells(true);
                    yield return SelfTest.W(0.4f);
                }
            }
            finally {
                if (Module.ToolCells != null) {
                    Module.ToolCells.Value = savedCells;
                }
                InventoryGui.instance.Hide();
            }
            SelfTest.Clear(p);
            SelfTest.Rows(Array.Empty<Mod>());
            // bad counts only failed Check calls from this test, not logged errors.
            SelfTest.Line("  equip1021: " + ((bad == 0) ? "OK" : bad.ToString() + " problem(s)"));
            SelfTest.Line("  errors: " + SelfTest.ErrStop());

            void Check(bool ok, string what) {
                if (!ok) {
                    bad++;
                }
                SelfTest.Expect(ok, what);
            }

            string PrefabAt(Slot slot) {
                return State.Prefab(EquipRows.At(p, slot));
            }

            bool Key(GlobalKeys key) {
                return zs.GetGlobalKey(key);
            }

            void SetKey(GlobalKeys key, bool on) {
                if (on) {
                    zs.SetGlobalKey(key);
                } else {
                    zs.RemoveGlobalKey(key);
                }
            }

            bool Has(string name) {
                return inv.HaveItem(name);
            }

            // Returns a plain wait that callers yield like W; it does not inspect the keys.
            object SyncKeys() {
                return SelfTest.W(0.4f);
            }

            // Skips null because GiveRaw may return null when an item could not be given.
            void Drop(ItemDrop.ItemData item) {
                if (item != null) {
                    inv.RemoveItem(item);
                }
            }
        }
    }
}
