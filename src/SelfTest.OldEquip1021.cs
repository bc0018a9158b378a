/*
 * Runs an in-game check of death and equipment rules as a coroutine whose steps wait on W or rdq
 * between them. The private state field of blo decides which step runs on each MoveNext. Steps
 * 0–14 switch on a stat, set two global keys and create graves. Steps 15–19 test hammer toggling
 * and harpoon cell rules. Steps 20–24 turn the tool row off through the equipment window and read
 * the config file. Dispose and the final step put back the saved keys and tool-row setting, so a
 * run stopped early still restores them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Gear;
using UnityEngine;

namespace PassiveTree {
	public static partial class SelfTest {
		// equipment checks: hard death penalty with Grave Tether, respawn, grave pickup, tool cells and the tool-row setting
		private sealed partial class blo : IEnumerator<object>, IEnumerator, IDisposable {
			/// <summary>
			/// Called when the coroutine is stopped or a step throws; the current state tells which
			/// settings were changed and are still unrestored.
			/// </summary>
			void IDisposable.Dispose() {
				// States -3 and 1–14 mean the global keys were changed: -3 while a step runs, 1–14
				// while waiting before that step.
				bool restore = wnd == -3 || wnd == 1 || wnd == 2 || wnd == 3 || wnd == 4 || wnd == 5 || wnd == 6 || wnd == 7 || wnd == 8 || wnd == 9 || wnd == 10 || wnd == 11 || wnd == 12 || wnd == 13 || wnd == 14;
				if (restore) {
					try {
					} finally {
						RestoreGlobalKeys();
					}
				}

				// States -4 and 20–24 mean the tool-row setting or the equipment window may be
				// changed.
				restore = wnd == -4 || wnd == 20 || wnd == 21 || wnd == 22 || wnd == 23 || wnd == 24;
				if (restore) {
					try {
					} finally {
						RestoreToolRow();
					}
				}

				// Drops item, grave and list references and marks the coroutine finished with -2.
				wnf = null;
				wni = null;
				wnl = null;
				wnm = null;
				wnn = null;
				wno = null;
				wnp = null;
				wnd = -2;
			}

			/// <summary>
			/// Each call runs one step and returns true with a wait object in wne, or false when
			/// the run is over; num stays false only if a step throws, which sends the finally
			/// block to Dispose.
			/// </summary>
			bool IEnumerator.MoveNext() {
				bool num = false;
				bool result = false;
				try {
					bool finish = false;
					// A case that breaks without setting num falls into the shared block below:
					// after 13 or 14 it moves to the second phase, and with finish set it ends the
					// run.
					switch (wnd) {
						default:
							result = false;
							num = true;
							break;
						case 0:
							wnd = -1;
							wnf = new ajv();
							wnf.p = p;
							ErrStart();
							wnf.bad = 0;
							wnf.inv = wnf.p.GetInventory();
							wnf.zs = ZoneSystem.instance;
							// The two key values read here are what RestoreGlobalKeys writes back
							// later.
							wng = wnf.rdn((GlobalKeys)19);
							wnh = wnf.rdn((GlobalKeys)21);
							// -3 is set before Clear so a throw from here on still restores the
							// keys in Dispose.
							wnd = -3; Clear(wnf.p); Rows(new Mod(Stat.BoundGear, 1f, false));
							wne = W(0.4f);
							wnd = 1;
							result = true;
							num = true;
							break;
						case 1:
							wnd = -3;
							// Keys 19 and 21 are set to false and true for the hard-penalty grave
							// checks; state 8 sets 21 back to false before the purse test.
							wnf.rdo((GlobalKeys)19, false);
							wnf.rdo((GlobalKeys)21, true);
							wne = wnf.rdq();
							wnd = 2;
							result = true;
							num = true;
							break;
						case 2:
							wnd = -3;
							wni = GiveRaw(wnf.p, "Hammer"); State.Assign(wnf.p, Slot.Tool0, wni);
							wne = W(0.3f);
							wnd = 3;
							result = true;
							num = true;
							break;
						case 3:
							wnd = -3;
							// Uses the item actually in the cell if Assign placed a different
							// instance, falling back to the one given.
							wni = EquipRows.At(wnf.p, Slot.Tool0) ?? wni;
							State.UseTool(wnf.p, 0);
							wne = W(1.5f);
							wnd = 4;
							result = true;
							num = true;
							break;
						case 4:
							wnd = -3;
							// Passes only when the helmet cell still holds HelmetBronze but the
							// player no longer wears it.
							wnj = wnf.rdm(Slot.Helmet) == "HelmetBronze" && !wnf.p.IsItemEquiped(EquipRows.At(wnf.p, Slot.Helmet));
							wnk = wni != null && wnf.p.IsItemEquiped(wni);
							// Gravestones that exist before CreateTombStone are listed so frm can
							// be given them after the wait.
							wnl = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList();
							wnf.p.CreateTombStone();
							wne = W(0.8f);
							wnd = 5;
							result = true;
							num = true;
							break;
						case 5:
							wnd = -3;
							wnm = frm(wnl);
							wnn = wnm ? wnm.GetComponent<Container>().GetInventory() : null;
							// Passes when the helmet stayed unworn in its cell and in the
							// inventory, and the hammer stayed in tool cell 1 and worn before and
							// after.
							wnf.rdl(wnj && wnk && wnf.rdp("HelmetBronze") && wnf.rdm(Slot.Tool0) == "Hammer" && wnf.p.IsItemEquiped(wni), $"t1447 hard penalty + Grave Tether: broken helmet unworn in its cell {wnj}, kept {wnf.rdp("HelmetBronze")}; hammer in tool cell 1 {wnf.rdm(Slot.Tool0)}, worn before {wnk}, after {wnf.p.IsItemEquiped(wni)} (expected True, True, Hammer, True, True)");
							if (wnm) {
								ZNetScene.instance.Destroy(wnm.gameObject);
							}

							// Resets the player and rows with no mods, so the next grave is made
							// without BoundGear.
							wnf.p.UnequipAllItems(); Clear(wnf.p); Rows();
							wne = W(0.4f);
							wnd = 6;
							result = true;
							num = true;
							break;
						case 6:
							wnd = -3;
							wne = wnf.rdq();
							wnd = 7;
							result = true;
							num = true;
							break;
						case 7:
							wnd = -3;
							wnl = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList();
							wnf.p.CreateTombStone();
							wne = W(0.8f);
							wnd = 8;
							result = true;
							num = true;
							break;
						case 8: {
							wnd = -3;
							wnm = frm(wnl);
							wnn = wnm ? wnm.GetComponent<Container>().GetInventory() : null;
							// Without BoundGear the unworn helmet from its cell must end up in the
							// grave container.
							bool inGrave = wnn != null && wnn.GetAllItems().Any((ItemDrop.ItemData i) => State.Prefab(i) == "HelmetBronze");
							wnf.rdl(inGrave, $"t1447 hard penalty: broken helmet from its cell in the grave {inGrave} (expected True; before it was deleted as unequipped)");
							if (wnm) {
								ZNetScene.instance.Destroy(wnm.gameObject);
							}

							wnf.rdo((GlobalKeys)21, false);
							// Adds MagicPurse so a wallet cell is available for the coins.
							Clear(wnf.p); Rows(new Mod(Stat.BoundGear, 1f, false), new Mod(Stat.MagicPurse, 1f, false));
							wne = W(0.4f);
							wnd = 9;
							result = true;
							num = true;
							break;
						}
						case 9:
							wnd = -3;
							wno = GiveRaw(wnf.p, "AxeBronze"); State.Assign(wnf.p, Slot.Tool2, wno);
							wnp = GiveRaw(wnf.p, "Coins");
							if (wnp != null) {
								// A stack of 37 is placed in the purse cell; if GiveRaw returned
								// null the purse step is skipped and the later checks fail.
								wnp.m_stack = 37; State.Assign(wnf.p, Slot.Wallet0, wnp);
							}

							wno = EquipRows.At(wnf.p, Slot.Tool2) ?? wno;
							wnp = EquipRows.At(wnf.p, Slot.Wallet0) ?? wnp;
							GiveRaw(wnf.p, "Wood");
							wne = W(0.5f);
							wnd = 10;
							result = true;
							num = true;
							break;
						case 10:
							wnd = -3;
							// Records that both items were placed before the grave is made.
							wnq = wnf.rdm(Slot.Tool2) == "AxeBronze" && wnf.rdm(Slot.Wallet0) == "Coins";
							wnl = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList();
							wnf.p.CreateTombStone();
							wne = W(0.8f);
							wnd = 11;
							result = true;
							num = true;
							break;
						case 11:
							wnd = -3;
							wnm = frm(wnl);
							wnn = wnm ? wnm.GetComponent<Container>().GetInventory() : null;
							wnf.rdr(wno);
							wnf.rdr(wnp);
							wne = W(0.3f);
							wnd = 12;
							result = true;
							num = true;
							break;
						case 12:
							wnd = -3;
							// The axe must have left its cell before the respawn step for the test
							// to prove that the respawn puts it back.
							wnr = wnf.rdm(Slot.Tool2) != "AxeBronze";
							// Calls the Postfix of the nested Respawned type by reflection with
							// the player, as it would run after a respawn.
							AccessTools.Method(AccessTools.TypeByName("PassiveTree.Gear.Death+Respawned"), "Postfix").Invoke(null, new object[1] { wnf.p });
							wne = W(0.5f);
							wnd = 13;
							result = true;
							num = true;
							break;
						case 13:
							wnd = -3;
							wnf.rdl(wnq && wnr && wnf.rdm(Slot.Tool2) == "AxeBronze" && wnf.rdm(Slot.Wallet0) == "Coins", $"t1451 respawn with Grave Tether: placed {wnq}, moved away {wnr}; after the respawn tool cell 3 {wnf.rdm(Slot.Tool2)}, purse {wnf.rdm(Slot.Wallet0)} (expected AxeBronze, Coins)");
							// A null grave inventory breaks into the shared block, which skips the
							// pickup check and goes on to state 15.
							if (wnn == null) {
								wnf.rdl(false, "t1451 no grave made");
								break;
							}

							// The fromGrave static flag is set only for the duration of MoveAll;
							// the finally clears it even if the move throws.
							Traverse traverse = Traverse.Create(AccessTools.TypeByName("PassiveTree.Gear.Death")).Field("fromGrave");
							traverse.SetValue(true);
							try {
								wnf.inv.MoveAll(wnn);
							} finally {
								traverse.SetValue(false);
							}

							wne = W(1f);
							wnd = 14;
							result = true;
							num = true;
							break;
						case 14:
							wnd = -3;
							wnf.rdl(wnf.rdm(Slot.Tool2) == "AxeBronze" && wnf.rdm(Slot.Wallet0) == "Coins" && wnf.rdp("Wood"), $"t1451 grave taken back: tool cell 3 {wnf.rdm(Slot.Tool2)}, purse {wnf.rdm(Slot.Wallet0)}, wood back {wnf.rdp("Wood")} (expected AxeBronze, Coins, True)");
							if (wnm) {
								ZNetScene.instance.Destroy(wnm.gameObject);
							}

							break;
						case 15:
							wnd = -1;
							// Second phase uses -1 while running, so Dispose restores nothing
							// here; the keys were already restored.
							wnp = GiveRaw(wnf.p, "Hammer"); State.Assign(wnf.p, Slot.Tool0, wnp);
							wne = W(0.3f);
							wnd = 16;
							result = true;
							num = true;
							break;
						case 16:
							wnd = -1;
							wnp = EquipRows.At(wnf.p, Slot.Tool0) ?? wnp;
							State.UseTool(wnf.p, 0);
							wne = W(ArenaFlat);
							wnd = 17;
							result = true;
							num = true;
							break;
						case 17:
							wnd = -1;
							// Saves the worn state after the first UseTool and the error count, so
							// state 18 can require a second UseTool to take the hammer off without
							// new errors.
							wnr = wnf.p.IsItemEquiped(wnp); wns = errCount;
							State.UseTool(wnf.p, 0);
							wne = W(ArenaFlat);
							wnd = 18;
							result = true;
							num = true;
							break;
						case 18: {
							wnd = -1;
							bool cameraLoaded = AccessTools.TypeByName("RunicBuildCamera.Integration.BuildCameraRuntime") != null;
							wnf.rdl(wnr && !wnf.p.IsItemEquiped(wnp) && errCount == wns, $"t1453 hammer on from tool cell 1 {wnr}, off again {!wnf.p.IsItemEquiped(wnp)}, new errors {errCount - wns} (RunicBuildCamera loaded {cameraLoaded}; with it the camera stops before the hammer goes)");
							Clear(wnf.p);
							// Cells are counted from one in the messages: Tool3 is cell 4 and
							// Tool4 is cell 5.
							wnp = null; wnp = GiveRaw(wnf.p, "SpearChitin"); wno = GiveRaw(wnf.p, "SpearFlint"); wnr = wnp != null && State.Assign(wnf.p, Slot.Tool3, wnp); wnq = wno != null && State.Assign(wnf.p, Slot.Tool4, wno);
							wne = W(0.3f);
							wnd = 19;
							result = true;
							num = true;
							break;
						}
						case 19:
							wnd = -1;
							// Expects the chitin spear to be accepted in cell 4 and the flint
							// spear refused in cell 5, so cell 5 must stay empty.
							wnf.rdl(wnr && !wnq && wnf.rdm(Slot.Tool3) == "SpearChitin" && EquipRows.At(wnf.p, Slot.Tool4) == null, $"t1449 Abyssal harpoon into tool cell 4 {wnr} ({wnf.rdm(Slot.Tool3)}), flint spear into cell 5 {wnq} (expected True, False); harpoon rule {State.IsHarpoonOrHook(wnp)}, spear {State.IsHarpoonOrHook(wno)}");
							Clear(wnf.p);
							wnp = null; wno = null;
							// wnq is reused to hold the tool-row setting that RestoreToolRow
							// writes back.
							wnq = Module.ToolCellsOn;
							// -4 is set before opening the window so Dispose restores the tool row
							// from here on.
							wnd = -4; InventoryGui.instance.Show((Container)null, 1);
							wne = W(ArenaFlat);
							wnd = 20;
							result = true;
							num = true;
							break;
						case 20: {
							wnd = -4;
							Sheet currentSheet = Module.CurrentSheet;
							// With no sheet the test fails and jumps straight to the final
							// cleanup.
							if (currentSheet == null) {
								wnf.rdl(false, "t1454 no equipment window");
								finish = true;
								break;
							}

							currentSheet.SetToolCells(false);
							wne = W(0.5f);
							wnd = 21;
							result = true;
							num = true;
							break;
						}
						case 21:
							wnd = -4;
							// Closing and reopening checks that the off setting carries over to a
							// new window.
							InventoryGui.instance.Hide();
							wne = W(0.5f);
							wnd = 22;
							result = true;
							num = true;
							break;
						case 22:
							wnd = -4;
							InventoryGui.instance.Show((Container)null, 1);
							wne = W(ArenaFlat);
							wnd = 23;
							result = true;
							num = true;
							break;
						case 23: {
							wnd = -4;
							Sheet sheet = Module.CurrentSheet;
							bool hiddenInNewWindow = sheet != null && !sheet.ToolsShown;
							ConfigFile configFile = Module.ToolCells?.ConfigFile;
							configFile?.Save();
							// Saves the config and searches its text for the tool-row entry set to
							// false; a missing file counts as not written.
							bool writtenToConfig = (configFile != null && File.Exists(configFile.ConfigFilePath) ? File.ReadAllText(configFile.ConfigFilePath) : "").Contains("Equipment tool slots = false");
							wnf.rdl(hiddenInNewWindow && writtenToConfig, $"t1454 tool row off: hidden in a new window {hiddenInNewWindow}, written to the config file {writtenToConfig} (expected True, True)");
							// Turns the cells back on in the open sheet before the setting itself
							// is restored at the end.
							sheet?.SetToolCells(true);
							wne = W(0.4f);
							wnd = 24;
							result = true;
							num = true;
							break;
						}
						case 24:
							wnd = -4;
							finish = true;
							break;
					}

					if (!num) {
						if (!finish) {
							// Reached after the first phase: clears references, restores the keys
							// and resets the player before entering state 15.
							wni = null;
							wnl = null;
							wnm = null;
							wnn = null;
							wno = null;
							wnp = null;
							RestoreGlobalKeys();
							wnf.p.UnequipAllItems(); Clear(wnf.p); Rows();
							wne = W(0.3f);
							wnd = 15;
							result = true;
						} else {
							// Final step: restores the tool row, resets the player, prints the
							// problem count and the errors from ErrStop, and returns false.
							RestoreToolRow();
							Clear(wnf.p); Rows();
							Line("  equip1021: " + (wnf.bad == 0 ? "OK" : wnf.bad.ToString() + " problem(s)"));
							Line("  errors: " + ErrStop());
							result = false;
						}

						num = true;
					}
				} finally {
					// Only a thrown exception leaves num false here.
					if (!num) {
						((IDisposable)this).Dispose();
					}
				}

				return result;
			}

			private void RestoreGlobalKeys() {
				// Setting -1 marks the keys as restored, so a later Dispose does not write them
				// again.
				wnd = -1;
				wnf.rdo((GlobalKeys)19, wng);
				wnf.rdo((GlobalKeys)21, wnh);
			}

			private void RestoreToolRow() {
				wnd = -1;
				if (Module.ToolCells != null) {
					// Writes back the value saved in state 19.
					Module.ToolCells.Value = wnq;
				}

				InventoryGui.instance.Hide();
			}

			object IEnumerator<object>.Current => wne;

			object IEnumerator.Current => wne;

			[DebuggerHidden]
			void IEnumerator.Reset() {
				// The coroutine cannot restart; a new instance is needed.
				throw new NotSupportedException();
			}
		}

		private sealed partial class blp : IEnumerator<object>, IEnumerator, IDisposable {
			/// <summary>
			/// Holds the state of blp, set from the constructor and set to -2 by Dispose.
			/// </summary>
			private int wnw;
			private object wnx;
			public Player p;
			private Inventory wny;
			private ItemDrop.ItemData wnz;
			private ItemDrop.ItemData woa;
			private ItemDrop.ItemData woc;
			private ItemDrop.ItemData wod;
			private ItemDrop.ItemData woe;
			private List<ItemDrop.ItemData> wof;
			private int wog;
			private int woh;
			private string woi;
			private float woj;
			private bool wok;
			private ItemDrop wol;
			private Dictionary<string, int> wom;
			private Inventory woo;
			private Dictionary<string, int> wop;
			private System.Reflection.MethodInfo woq;

			[DebuggerHidden]
			public blp(int state) {
				// The starting state chooses which step the first MoveNext runs.
				wnw = state;
			}

			[DebuggerHidden]
			void IDisposable.Dispose() {
				// Dispose only releases references and marks the enumerator finished with -2; it
				// restores no game settings.
				wny = null;
				wnz = null;
				woa = null;
				woc = null;
				wod = null;
				woe = null;
				wof = null;
				woi = null;
				wol = null;
				wom = null;
				woo = null;
				wop = null;
				woq = null;
				wnw = -2;
			}
		}
	}
}
