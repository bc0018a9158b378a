/*
 * Runs a scripted in-game check of the equipment cells, the appearance tab, the purse and the
 * public API, once per session, when a trigger file sits in the config folder. Tick is polled with
 * the player and a MonoBehaviour host, and once the player has stayed in the world long enough it
 * starts the Run coroutine on that host. Run drives the game step by step and waits real seconds
 * between actions so the UI can settle. Every finding goes through Line into one shared
 * StringBuilder and the log, and screenshots are saved beside it. At the end the report is written
 * to the config folder and the trigger file is deleted.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Selnotix.Api;

namespace PassiveTree.Gear
{
	/// <summary>In-game self check, started by a trigger file in the config folder.</summary>
	internal static class SelfCheck
	{
		/// <summary>
		/// Set just before Run is started. Tick then returns at once for the rest of the process,
		/// so another run needs a new session even if the trigger file is still there.
		/// </summary>
		private static bool started;
		/// <summary>
		/// Throttle for the trigger poll: the file check happens at most once per unscaled second.
		/// The player wait below is also only re-tested on that beat.
		/// </summary>
		private static float triggerAt;

		private static string Trigger => Path.Combine(Paths.ConfigPath, "veq-selftest.txt");
		/// <summary>
		/// A name such as "1-open" becomes veq-shot-1-open.png in the config folder, next to the
		/// report.
		/// </summary>
		private static string Shot(string name) => Path.Combine(Paths.ConfigPath, "veq-shot-" + name + ".png");

		public static void Tick(MonoBehaviour host, Player p)
		{
			// No player, a run already started, or less than a second since the last poll all end
			// the call before the file system is touched.
			if (started || p == null || Time.unscaledTime < triggerAt) return;
			// Moved forward before the file check, so a missing trigger file also waits a full
			// second until the next look.
			triggerAt = Time.unscaledTime + 1f;
			if (!File.Exists(Trigger)) return;
			// The clock starts at the first poll that sees the file with a player. If the trigger
			// is seen at game time 100, the run can start at 112 at the earliest.
			if (inWorld < 0f) inWorld = Time.time;
			// Wait until the player has been in the world for a while and is not teleporting.
			if (Time.time - inWorld < 12f || p.IsTeleporting()) return;
			// Set before StartCoroutine, so later Tick calls in the same frame cannot start a
			// second coroutine.
			started = true;
			host.StartCoroutine(Run(p));
		}

		/// <summary>
		/// Static and never cleared here. It collects every Line for the report file written at the
		/// end of each branch of Run.
		/// </summary>
		private static readonly StringBuilder report = new StringBuilder();
		/// <summary>When the trigger was first seen with a player in the world (game seconds).</summary>
		private static float inWorld = -1f;
		/// <summary>
		/// Each finding goes both into the report and into the mod log with a "[check]" prefix, so
		/// a run that is cut short still leaves its steps in the log.
		/// </summary>
		private static void Line(string s) { report.AppendLine(s); Module.Log("[check] " + s); }
		/// <summary>One announcement on screen and in the report, so the run is followable.</summary>
		private static IEnumerator Say(string caption, float hold = 2.5f)
		{
			// The null-conditional skips the on-screen caption when there is no HUD instance, but
			// the caption is still written to the report.
			MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, caption);
			Line("== " + caption);
			// Real-time wait, so a paused or slowed game clock does not stretch or shrink the
			// hold.
			yield return new WaitForSecondsRealtime(hold);
		}
		private static IEnumerator Snap(string name)
		{
			ScreenCapture.CaptureScreenshot(Shot(name));
			// Short real-time pause after asking Unity for the capture, so the frame is taken
			// before the next step changes the screen.
			yield return new WaitForSecondsRealtime(0.3f);
		}
		/// <summary>Put a vanilla item into the player's backpack; null when it could not be added.</summary>
		private static ItemDrop.ItemData Give(Player p, string prefab, int n = 1)
		{
			// The crafter id and name come from the player. A null result is reported here, so
			// callers only need to null-check where they read fields from the item.
			ItemDrop.ItemData item = p.GetInventory().AddItem(prefab, n, 1, 0, p.GetPlayerID(), p.GetPlayerName());
			if (item == null) Line("  ! could not give " + prefab);
			return item;
		}
		private static string Where(Player p, ItemDrop.ItemData it)
		{
			// A missing item reads as "none" instead of failing, which keeps a failed Give from
			// stopping the run.
			if (it == null) return "none";
			// SlotAt maps a grid position to an equipment cell, or gives no value when the
			// position lies in the backpack rows. The text then reads "cell Helmet" or "backpack
			// (x, y)".
			Slot? s = EquipRows.SlotAt(p.GetInventory(), it.m_gridPos);
			return (s.HasValue ? "cell " + s.Value : "backpack " + it.m_gridPos)
				+ (p.IsItemEquiped(it) ? ", equipped" : ", not equipped");
		}
		/// <summary>Waits until the item's equipped state matches, at most <paramref name="limit"/> seconds.</summary>
		private static IEnumerator WaitEquipped(Player p, ItemDrop.ItemData it, bool on, float limit = 6f)
		{
			// The limit is measured in game time, while the settling pause after the loop is in
			// real time.
			float end = Time.time + limit;
			while (Time.time < end && p.IsItemEquiped(it) != on) yield return null;
			yield return new WaitForSecondsRealtime(0.4f);
		}

		/// <summary>
		/// Steps run in a fixed order, and later steps rely on earlier ones. The helmet, sword,
		/// cape and belt given at the start are reused throughout, and the helmet must be worn
		/// again by step 7. The TalmeVik and external-storage branches each write the report and end
		/// the run early.
		/// </summary>
		private static IEnumerator Run(Player p)
		{
			// God mode for the run.
			bool godWas = p.InGodMode();
			// God mode stays on through the whole run and is set back to the saved value in each
			// of the three endings.
			p.SetGodMode(true);

			InventoryGui gui = InventoryGui.instance;
			Inventory inv = p.GetInventory();
			// The equipment row count in this line is the constant 8, not a value read from the
			// inventory.
			Line("inventory " + inv.m_width + "x" + inv.m_height + ", backpack rows "
				+ EquipRows.Visible(inv) + ", equipment rows " + 8);
			// Stored cell keys from earlier runs go, so the items are not taken for somebody else's.
			foreach (string key in p.m_customData.Keys.Where(k => k.StartsWith("selnotix.equipment.")).ToList())
				p.m_customData.Remove(key);
			// State is emptied and then pointed at this player, so the cells are rebuilt from the
			// cleared custom data rather than from old state.
			State.Forget();
			State.Observe(p);

			// Clean slate: nothing of the player's own is in play.
			p.UnequipAllItems();
			// ToList copies the items first, because RemoveItem changes the inventory while it is
			// being walked.
			foreach (ItemDrop.ItemData old in inv.GetAllItems().ToList()) inv.RemoveItem(old);

			// These items are given once and reused by later steps. The numbered steps expect them
			// to keep their identity, so they are not given again.
			ItemDrop.ItemData helmet = Give(p, "HelmetBronze"), chest = Give(p, "ArmorBronzeChest"),
				legs = Give(p, "ArmorBronzeLegs"), cape = Give(p, "CapeDeerHide");
			ItemDrop.ItemData sword = Give(p, "SwordBronze");
			ItemDrop.ItemData shield = Give(p, "ShieldWood");
			ItemDrop.ItemData belt = Give(p, "BeltStrength");
			ItemDrop.ItemData food = Give(p, "CookedMeat", 5);
			// Plain wood, so the backpack is not empty of ordinary stackables when the steps
			// start.
			Give(p, "Wood", 10);

			// With TalmeVik present only its interface checks run: this branch ends with yield break
			// before the numbered steps.
			if (PassiveTree.Compat.TalmeVik.Installed)
			{
				yield return Say("TalmeVik UI: our cells through its interface", 1f);
				// Equipped directly, without the right-click path used in step 2, because only the
				// interface is under test in this branch.
				p.EquipItem(helmet); p.EquipItem(chest); p.EquipItem(belt);
				yield return new WaitForSecondsRealtime(2f);
				// Goes through the public Equipment API with the cell key "food.0", the same route
				// another mod would use.
				Selnotix.Api.Equipment.Put(p, "food.0", food);
				Give(p, "MeadHealthMinor", 2);
				Give(p, "CryptKey");

				yield return new WaitForSecondsRealtime(1.5f);
				Line("  equipment on " + Module.On + ", hosted by " + (Selnotix.Api.Equipment.HostedBy ?? "-")
					+ ", helmet in cell " + (EquipRows.At(p, Slot.Helmet) == helmet)
					+ ", food.0 holds " + (EquipRows.At(p, Slot.Food0)?.m_shared.m_name ?? "-"));
				// Where TalmeVik reads our cells from, next to where they really are.
				MethodInfo cellOf = AccessTools.Method(AccessTools.TypeByName("SeneaLUI.Mods.PovGear"), "Cell", new[] { typeof(Inventory), typeof(int) });
				// cellOf is null when TalmeVik's type or method is absent, and the comparison is
				// then skipped rather than failing. Invoke returns a boxed Vector2i, so the cast
				// must match its return type exactly.
				if (cellOf != null)
					foreach (Slot s in new[] { Slot.Helmet, Slot.Belt, Slot.Food0, Slot.Tool0, Slot.Wallet0 })
					{
						// The slot's enum value is passed as the int index, so the two sides are
						// compared slot by slot.
						Vector2i sn = (Vector2i)cellOf.Invoke(null, new object[] { inv, (int)s });
						Line("  its cell for " + s + ": " + sn + ", ours " + EquipRows.Pos(inv, s)
							+ (sn == EquipRows.Pos(inv, s) ? "" : "  ! DIFFERENT"));
					}
				// Its registry over our pieces and its linked external slots.
				Type sApi = Type.GetType("TalmeVik.API.HudElements, TalmeVik-API");
				// All TalmeVik members are reached by reflection with null-conditional calls. A
				// missing type or method leaves snap null and just gives an empty list, with no
				// hard dependency.
				Array snap = sApi?.GetMethod("Snapshot")?.Invoke(null, null) as Array;
				List<string> mine = new List<string>();
				// Only records whose Owner property equals this mod's id are kept. Records without
				// Owner or Id properties add nothing or add a null entry.
				if (snap != null) foreach (object sr in snap) if (sr.GetType().GetProperty("Owner")?.GetValue(sr) as string == "prirazo.pathofselnotix")
					mine.Add(sr.GetType().GetProperty("Id")?.GetValue(sr) as string);
				Line("  our HUD pieces registered with it: " + string.Join(", ", mine)
					+ "; claimed by it: " + string.Join(", ", Selnotix.Api.HudPieces.Pieces().Where(pz => pz.ClaimedBy != null).Select(pz => pz.Id)));
				// The lookup asks for the exact (string, string) overload, and a null result just
				// skips the linked-slot line.
				MethodInfo sfGet = Type.GetType("TalmeVik.API.CustomSlots, TalmeVik-API")?.GetMethod("Get", new[] { typeof(string), typeof(string) });
				if (sfGet != null)
					Line("  its linked slots: pov.potion.0 sees " + ((sfGet.Invoke(null, new object[] { "prirazo.pathofselnotix", "pov.potion.0" }) as ItemDrop.ItemData)?.m_shared.m_name ?? "-")
						+ ", pov.key.0 sees " + ((sfGet.Invoke(null, new object[] { "prirazo.pathofselnotix", "pov.key.0" }) as ItemDrop.ItemData)?.m_shared.m_name ?? "-"));
				yield return Snap("talmevik-hud");

				// TalmeVik's own inventory window, reached through its interface.
				gui.Show(null, 1);
				yield return new WaitForSecondsRealtime(2.5f);
				yield return Snap("talmevik-inventory");
				gui.Hide();
				yield return Say("Check finished", 2f);

				p.SetGodMode(godWas);
				File.WriteAllText(Path.Combine(Paths.ConfigPath, "veq-report.txt"), report.ToString());
				// Deleting the trigger keeps the check from starting again in a later session.
				// Failures are ignored, because the report has already been written.
				try { File.Delete(Trigger); } catch { }
				yield break;
			}

			// The cells are kept by another mod: its own check runs instead.
			if (Cells.External && SelfCheckStorage.Provider != null)
			{
				yield return Say("Storage provider: the cells kept by another mod", 1f);
				// The provider check gets Line to write into the same report, and the food given
				// above to place.
				yield return SelfCheckStorage.Run(p, Line, food);
				p.SetGodMode(godWas);
				yield return Say("Check finished", 2f);
				File.WriteAllText(Path.Combine(Paths.ConfigPath, "veq-report.txt"), report.ToString());
				try { File.Delete(Trigger); } catch { }
				yield break;
			}

			yield return Say("1. Tab: equipment on the left, crafting on the right");
			gui.Show(null, 1);
			yield return new WaitForSecondsRealtime(1.5f);
			Sheet sheet = Module.CurrentSheet;
			// Sheet is read after a 1.5 s wait so the window has been built. A null or dead sheet
			// is reported as False, not thrown.
			Line("  sheet open " + (sheet != null && sheet.Alive) + ", crafting shown " + gui.m_crafting.gameObject.activeInHierarchy);
			// Counts only grid elements that exist and are active. With 4 backpack rows and a
			// width of 8, the expected count is 32.
			int shownCells = gui.m_playerGrid.m_elements.Count(e => e && e.gameObject.activeSelf);
			Line("  backpack grid shows " + shownCells + " cells of " + gui.m_playerGrid.m_elements.Count
				+ " (expected " + EquipRows.Visible(inv) * inv.m_width + ")");
			yield return Snap("1-open");

			// The same window at noon and at night.
			EnvMan env = EnvMan.instance;
			// Both debug time fields are saved first and restored after the night snap, so the
			// world clock goes back to how it was.
			bool debugWas = env.m_debugTimeOfDay;
			float timeWas = env.m_debugTime;
			env.m_debugTimeOfDay = true;
			env.m_debugTime = 0.5f;
			yield return new WaitForSecondsRealtime(1.5f);
			yield return Snap("1-noon");
			env.m_debugTime = 0.02f;
			yield return new WaitForSecondsRealtime(1.5f);
			yield return Snap("1-night");
			env.m_debugTimeOfDay = debugWas;
			env.m_debugTime = timeWas;

			yield return Say("2. Right click equips armour into its cell; weapons and shields stay in the hotbar", 1.5f);
			foreach (ItemDrop.ItemData worn in new[] { chest, legs, cape, belt, sword, shield })
			{
				// UseItem is the right-click path. Each item is awaited up to 15 game seconds
				// because equipping can be queued behind an action.
				p.UseItem(inv, worn, true);
				yield return WaitEquipped(p, worn, true, 15f);
				Line("  " + worn.m_shared.m_name + ": " + Where(p, worn));
			}
			yield return Snap("2-equipped");

			yield return Say("3. Helmet on the cursor: only the helmet cell stays lit", 1f);
			// Starts a drag with the helmet on the cursor, so the snap shows the dimmed cells. The
			// drop is then done by State.Assign rather than by a mouse event.
			gui.SetupDragItem(helmet, inv, 1);
			yield return new WaitForSecondsRealtime(2.5f);
			yield return Snap("3-drag-dim");
			Line("  dropped on the helmet cell: assign " + State.Assign(p, Slot.Helmet, helmet));
			// Clears the cursor, so the drag from the step above does not stay open into the later
			// steps.
			gui.SetupDragItem(null, null, 1);
			// Read right after Assign, so it shows whether the equip went into the timed queue
			// rather than happening at once.
			Line("  queued with a progress bar: " + p.IsEquipActionQueued(helmet));
			yield return WaitEquipped(p, helmet, true, 8f);
			Line("  helmet: " + Where(p, helmet));
			yield return Snap("3-helmet-on");

			yield return Say("4. Dragging the helmet back into the backpack takes it off", 1f);
			// Moving the grid position by hand and then calling Changed copies what a drag into
			// the backpack does. The mod is expected to take the helmet off when it sees it
			// outside its cell.
			helmet.m_gridPos = EquipRows.FreeCell(inv);
			inv.Changed(false, false);
			yield return new WaitForSecondsRealtime(1f);
			Line("  helmet: " + Where(p, helmet) + " (expected backpack, not equipped)");
			// Worn again here, because later steps need the helmet worn: the appearance steps and
			// the hidden look both use it.
			p.UseItem(inv, helmet, true);
			yield return WaitEquipped(p, helmet, true, 8f);
			Line("  re-equipped: " + Where(p, helmet));

			yield return Say("5. Food goes into a belt food cell like into any cell", 1f);
			bool foodPut = State.Assign(p, Slot.Food0, food);
			ItemDrop.ItemData inFoodCell = EquipRows.At(p, Slot.Food0);
			Line("  belt food cells " + State.FoodCount(p) + "; assign " + foodPut + "; food cell holds "
				+ (inFoodCell != null ? inFoodCell.m_shared.m_name + " x" + inFoodCell.m_stack : "nothing"));
			yield return Snap("5-food");

			yield return Say("5c. Sorting the backpack keeps the equipment cells (t1183)", 1f);
			// Found by reflection. If the sorter type is missing, sort is null, the Invoke is
			// skipped, and the line reports "sort ran False".
			MethodInfo sort = AccessTools.Method(AccessTools.TypeByName("PassiveTree.QuickStack"), "Sort");
			ItemDrop.ItemData foodBefore = EquipRows.At(p, Slot.Food0);
			// Extra wood and stone give the sort something to move, so a sort that touched the
			// equipment rows would show up as a changed food cell.
			Give(p, "Wood", 7);
			Give(p, "Stone", 9);
			sort?.Invoke(null, new object[] { p });
			yield return new WaitForSecondsRealtime(0.6f);
			ItemDrop.ItemData foodAfter = EquipRows.At(p, Slot.Food0);
			Line("  sort ran " + (sort != null) + ": food cell "
				+ (foodAfter != null ? foodAfter.m_shared.m_name + " x" + foodAfter.m_stack : "empty")
				+ " (before " + (foodBefore != null ? foodBefore.m_shared.m_name : "empty") + "), belt " + Where(p, belt));

			yield return Say("5d. A full backpack says «no room» even with free equipment cells (t1184)", 1f);
			List<ItemDrop.ItemData> fillers = new List<ItemDrop.ItemData>();
			// Only the visible backpack rows are filled. The equipment rows below them stay as
			// they are, which is the point of the check.
			for (int row = 0; row < EquipRows.Visible(inv); row++)
				for (int col = 0; col < inv.m_width; col++)
					if (inv.GetItemAt(col, row) == null)
					{
						ItemDrop.ItemData filler = Give(p, "SwordBronze");
						if (filler != null)
						{
							// Give puts the sword wherever the inventory chooses, and the grid
							// position is then forced onto the empty cell found by the loop.
							filler.m_gridPos = new Vector2i(col, row);
							fillers.Add(filler);
						}
					}
			inv.Changed(false, false);
			yield return new WaitForSecondsRealtime(0.3f);
			// The prefab's item data is used only as a probe for CanAddItem and is never added.
			ItemDrop.ItemData ironSword = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData;
			Line("  backpack full: can add a sword " + inv.CanAddItem(ironSword, -1) + ", empty backpack cells "
				+ inv.GetEmptySlots() + " (expected False, 0)");
			// The fillers are removed again, so later steps start with the same free backpack
			// space.
			foreach (ItemDrop.ItemData filler in fillers) inv.RemoveItem(filler);
			inv.Changed(false, false);

			yield return Say("5f. One arrow cell open without a quiver (t1203)", 1f);
			// The quiver cell is emptied so the arrow cell count measures the no-quiver case.
			if (State.Item(p, Slot.Quiver) != null) State.Clear(p, Slot.Quiver);
			yield return new WaitForSecondsRealtime(0.5f);
			ItemDrop.ItemData arrows = Give(p, "ArrowWood", 20);
			ItemDrop.ItemData bolts = Give(p, "BoltBone", 5);
			yield return new WaitForSecondsRealtime(0.3f);
			bool arrowOpen1 = State.Enabled(p, Slot.Arrow0);
			bool arrowOpen2 = State.Enabled(p, Slot.Arrow1);
			// Bolts are offered to the first arrow cell without a quiver. The expected result in
			// the report line is False.
			bool boltsAccepted = State.Accepts(Slot.Arrow0, bolts);
			if (arrows != null) p.UseItem(inv, arrows, true);
			yield return new WaitForSecondsRealtime(0.8f);
			ItemDrop.ItemData inArrowCell = EquipRows.At(p, Slot.Arrow0);
			// CycleArrows stands in for the next-arrows key. The ammo item is read afterwards and
			// compared with the item in the first arrow cell.
			State.CycleArrows(p);
			yield return new WaitForSecondsRealtime(0.3f);
			Line("  no quiver: arrow cells open " + State.ArrowCount(p) + ", cell 1 open " + arrowOpen1
				+ ", cell 2 open " + arrowOpen2 + ", bolts accepted " + boltsAccepted
				+ ", right click put arrows in cell 1 " + (inArrowCell != null && inArrowCell.m_shared.m_name == "$item_arrow_wood")
				+ ", next-arrows picks them " + (p.GetAmmoItem() != null && p.GetAmmoItem() == inArrowCell)
				+ " (expected 1, True, False, True, True, True)");
			// ContainsItem guards against bolts already moved or removed by earlier steps.
			if (bolts != null && inv.ContainsItem(bolts)) inv.RemoveItem(bolts);

			yield return Say("5e. BetterArchery's leather quiver in the quiver cell (t1179)", 1f);
			// GameObject's bool conversion is false when the prefab is not registered, so the step
			// is skipped without giving a null item.
			if (ObjectDB.instance.GetItemPrefab("LeatherQuiver"))
			{
				ItemDrop.ItemData quiver = Give(p, "LeatherQuiver");
				bool quiverPut = State.Assign(p, Slot.Quiver, quiver);
				// A long wait after the quiver is assigned, before the arrow cell count is read.
				yield return new WaitForSecondsRealtime(6f);
				ItemDrop.ItemData flint = Give(p, "ArrowFlint", 20);
				bool flintPut = State.Assign(p, Slot.Arrow0, flint);
				yield return new WaitForSecondsRealtime(0.6f);
				ItemDrop.ItemData arrowCell = EquipRows.At(p, Slot.Arrow0);
				Line("  quiver assign " + quiverPut + ", quiver " + Where(p, quiver) + ", arrow cells open " + State.ArrowCount(p)
					+ ", arrows into cell 1 " + flintPut + " ("
					+ (arrowCell != null ? arrowCell.m_shared.m_name + " x" + arrowCell.m_stack : "empty") + ")");
				yield return Snap("5e-quiver");
			}
			else
				Line("  BetterArchery is not installed: nothing to check");

			yield return Say("5b. Tool cells: any tool in any cell, a sword refused; Alt+number equips it from the cell", 1f);
			ItemDrop.ItemData axe = Give(p, "AxeBronze");
			ItemDrop.ItemData pickaxe = Give(p, "PickaxeAntler");
			ItemDrop.ItemData hammer = Give(p, "Hammer");
			ItemDrop.ItemData hoe = Give(p, "Hoe");
			ItemDrop.ItemData cultivator = Give(p, "Cultivator");
			// A sword offered to a tool cell should be refused. The other tools then go into fixed
			// cells, skipping Tool2.
			Line("  sword into the pickaxe cell: " + State.Assign(p, Slot.Tool1, sword) + " (expected False)");
			Line("  axe " + State.Assign(p, Slot.Tool0, axe) + ", pickaxe " + State.Assign(p, Slot.Tool1, pickaxe)
				+ ", cultivator " + State.Assign(p, Slot.Tool3, cultivator) + ", hoe " + State.Assign(p, Slot.Tool4, hoe)
				+ ", hammer " + State.Assign(p, Slot.Tool5, hammer));
			yield return new WaitForSecondsRealtime(0.5f);
			Line("  axe " + Where(p, EquipRows.At(p, Slot.Tool0)) + ", hammer " + Where(p, EquipRows.At(p, Slot.Tool5)));
			// Tool index 0 is the first tool cell, the same one that L-Alt + 1 uses.
			State.UseTool(p, 0);
			yield return new WaitForSecondsRealtime(2.5f);
			Line("  after L-Alt + 1: axe " + Where(p, EquipRows.At(p, Slot.Tool0)) + " (expected cell Tool0, equipped)");
			yield return Snap("5b-tools");

			yield return Say("6. Mouse wheel over the portrait turns the character; the frame does not move", 1f);
			Portrait doll = sheet.Doll;
			// The coverage count is printed against a fixed total pixel count for the portrait.
			Line("  coverage " + doll.LastCoverage + " pixels of " + 214800 + " (rest transparent)");
			// Four rounds of five 18° turns are 90° a round and a full 360° over the four
			// screenshots.
			for (int turn = 0; turn < 4; turn++)
			{
				for (int step = 0; step < 5; step++)
				{
					doll.Turn(18f);
					yield return new WaitForSecondsRealtime(0.12f);
				}
				yield return new WaitForSecondsRealtime(0.6f);
				Line("  yaw " + doll.Yaw.ToString("0") + ", coverage " + doll.LastCoverage);
				yield return Snap("6-turn-" + turn);
			}

			yield return Say("6b. Corner switch: the current surroundings behind the character", 1f);
			bool hadBackdrop = doll.ShowBackground;
			// The backdrop is turned on only if it was off, and hadBackdrop decides later whether
			// to turn it off again.
			if (!hadBackdrop) sheet.SetBackground(true);
			yield return new WaitForSecondsRealtime(2f);
			Line("  backdrop on: " + doll.ShowBackground);
			yield return Snap("6b-backdrop");
			doll.Turn(90f);
			yield return new WaitForSecondsRealtime(1f);
			yield return Snap("6b-backdrop-turned");
			// Undoes the 90° turn above, so the next step starts from the same yaw.
			doll.Turn(-90f);

			yield return Say("6c. Walking and turning with the window open: the backdrop follows smoothly", 0.5f);
			// The loop advances by the real frame time for 4 seconds. At 2.5 units and 40° per
			// second, that is about 10 units forward and 160° of turn.
			for (float walked = 0f; walked < 4f; walked += Time.unscaledDeltaTime)
			{
				Vector3 forward = p.transform.forward;
				p.transform.position += forward * 2.5f * Time.unscaledDeltaTime;
				p.transform.rotation = Quaternion.Euler(0f, 40f * Time.unscaledDeltaTime, 0f) * p.transform.rotation;
				// The look direction is set to match the new facing, so the character is not
				// pulled back to the old look direction.
				p.SetLookDir(p.transform.forward, 0f);
				yield return null;
			}
			yield return Snap("6c-walked");
			doll.Turn(-90f);
			// Turned off again only when this run turned it on. A backdrop that was on before
			// stays on.
			if (!hadBackdrop) sheet.ToggleBackground();
			yield return new WaitForSecondsRealtime(1f);
			Line("  backdrop restored to " + doll.ShowBackground + " (expected " + hadBackdrop + "), same sheet "
				+ (Module.CurrentSheet == sheet));

			yield return Say("6d. The settings button opens a small window with both switches", 1f);
			// Toggled once to open and once more after the snap to close, so the settings window
			// does not stay open into step 7.
			sheet.ToggleSettings();
			yield return new WaitForSecondsRealtime(1.2f);
			Line("  settings open " + sheet.SettingsOpen);
			yield return Snap("6d-settings");
			sheet.ToggleSettings();

			yield return Say("7. Appearance tab: a slot is selected by default", 1f);
			// The layout signature is taken before the appearance tab opens. Equal signatures
			// afterwards mean the equipment panel did not move.
			string layout = sheet.LayoutSignature;
			sheet.ShowAppearance(true);
			yield return new WaitForSecondsRealtime(1.5f);
			Line("  selected " + sheet.Selected);
			Line("  equipment panel unchanged: " + (layout == sheet.LayoutSignature) + " (" + layout + " / " + sheet.LayoutSignature + ")");
			Line("  looks shown in place of crafting: " + sheet.CraftingHidden);
			Line("  hotbar shown " + sheet.HotbarShown + ", tool cells shown " + sheet.ToolsShown + " (expected True, False)");
			yield return Snap("7-appearance");
			// Searches the helmet's skins for the troll leather hood, which is looked up by prefab
			// name. It is null if no such skin is listed.
			ItemDrop.ItemData hood = State.Skins(helmet).FirstOrDefault(x => State.Prefab(x) == "HelmetTrollLeather");
			Line("  troll leather hood unlocked before dismantling: " + State.Unlocked(hood));

			yield return Say("8. A locked look: tried on the portrait, transmog refused", 1f);
			// The third argument is the unlocked flag. With a locked look the preview is still
			// shown, but ApplyPicked is expected to refuse.
			sheet.Pick(Slot.Helmet, hood, State.Unlocked(hood));
			yield return new WaitForSecondsRealtime(1.2f);
			Line("  transmog applied: " + sheet.ApplyPicked() + " (expected False, locked)");
			Line("  player helmet look " + (State.Look(p, helmet) == null ? "original" : State.Prefab(State.Look(p, helmet))) + " (expected original)");
			yield return Snap("8-try-on");

			yield return Say("9. Looks for several items at once: one rune each", 1f);
			foreach (string prefab in new[] { "HelmetTrollLeather", "CapeTrollHide", "SwordIron" })
			{
				ItemDrop.ItemData piece = Give(p, prefab);
				// Dismantle.Done is called directly to unlock each item's look. The item is then
				// removed, so only the unlock remains.
				Dismantle.Done(p, piece);
				inv.RemoveItem(piece);
			}
			Line("  unlocked after dismantling: hood " + State.Unlocked(hood));
			ItemDrop.ItemData capeLook = State.Skins(cape).FirstOrDefault(x => State.Prefab(x) == "CapeTrollHide");
			sheet.Pick(Slot.Helmet, hood, true);
			sheet.Pick(Slot.Cape, capeLook, true);
			// Two looks are picked and no runes are held, so the apply is expected to fail.
			Line("  picked " + sheet.PendingCount + " items; without runes: applied " + sheet.ApplyPicked() + " (expected False)");
			Give(p, "PT_RuneOfGuise", 2);
			// The same two looks are picked again before the second apply, now with two runes in
			// the backpack.
			sheet.Pick(Slot.Helmet, hood, true);
			sheet.Pick(Slot.Cape, capeLook, true);
			yield return new WaitForSecondsRealtime(1.2f);
			yield return Snap("9-ready");
			// Each look costs one rune, so two looks with two runes should leave 0.
			Line("  with 2 runes: applied " + sheet.ApplyPicked() + ", runes left " + State.Runes(p) + " (expected True, 0)");
			yield return new WaitForSecondsRealtime(1.2f);
			Line("  helmet look " + State.Prefab(State.Look(p, helmet)) + ", cape look " + State.Prefab(State.Look(p, cape)));
			Line("  transmog mark on the helmet cell: " + TransmogBadge.Transmogged(helmet));
			yield return Snap("9-applied");
			p.UnequipItem(helmet);
			yield return new WaitForSecondsRealtime(0.6f);
			p.EquipItem(helmet);
			yield return new WaitForSecondsRealtime(0.8f);
			// The helmet hash in the network data after taking it off and putting it on shows
			// whether the look stayed with the item.
			Line("  after taking it off and on: shown hash " + p.m_nview.GetZDO().GetInt(ZDOVars.s_helmetItem, 0) + " (the look stays on the item)");

			yield return Say("9b. Weapons from the hotbar: only looks of the same type and grip", 1f);
			List<ItemDrop.ItemData> swordLooks = State.Skins(sword).ToList();
			Line("  sword looks: " + swordLooks.Count + ", all one-handed swords "
				+ swordLooks.All(x => x.m_shared.m_itemType == sword.m_shared.m_itemType && x.m_shared.m_skillType == sword.m_shared.m_skillType));
			ItemDrop.ItemData ironLook = swordLooks.FirstOrDefault(x => State.Prefab(x) == "SwordIron");
			if (!p.IsItemEquiped(sword))
			{
				p.EquipItem(sword);
				yield return new WaitForSecondsRealtime(0.8f);
			}
			// The hotbar column is the sword's grid x position, so the hotbar slot that holds the
			// sword is selected.
			sheet.SelectHotbar(sword.m_gridPos.x);
			sheet.Pick(ironLook, true);
			Give(p, "PT_RuneOfGuise");
			// The right-hand hash in the network data is compared with the iron sword's stable
			// hash. This tells whether the shown weapon changed.
			Line("  sword transmog applied " + sheet.ApplyPicked() + ", shown right hand = SwordIron "
				+ (p.m_nview.GetZDO().GetInt(ZDOVars.s_rightItem, 0) == "SwordIron".GetStableHashCode()));
			yield return new WaitForSecondsRealtime(1f);
			yield return Snap("9b-sword");
			// One more rune, for the hidden look in step 10.
			Give(p, "PT_RuneOfGuise");

			yield return Say("10. «Hidden» via transmog removes the helmet from the character", 1f);
			// State.Hidden is picked like a normal look. Applying it should clear the shown helmet
			// hash to 0 while the helmet stays worn.
			sheet.Pick(Slot.Helmet, State.Hidden, true);
			Line("  applied " + sheet.ApplyPicked() + ", runes left " + State.Runes(p));
			yield return new WaitForSecondsRealtime(1.5f);
			Line("  shown helmet hash " + p.m_nview.GetZDO().GetInt(ZDOVars.s_helmetItem, 0) + " (expected 0), helmet still " + Where(p, helmet));
			yield return Snap("10-hidden");
			p.UnequipItem(helmet);
			yield return new WaitForSecondsRealtime(1f);
			Line("  taken off, the helmet keeps its mark in the backpack: " + Where(p, helmet) + ", transmogged " + TransmogBadge.Transmogged(helmet));
			yield return Snap("10b-backpack-mark");
			p.EquipItem(helmet);
			yield return new WaitForSecondsRealtime(0.8f);
			// The helmet look is reset and the appearance tab is closed, so later steps work with
			// the original helmet.
			State.ResetLook(p, Slot.Helmet);
			sheet.ShowAppearance(false);

			yield return Say("11. Tab closes and opens three times", 1f);
			for (int round = 0; round < 3; round++)
			{
				gui.Hide();
				yield return new WaitForSecondsRealtime(0.8f);
				Line("  closed: crafting shown " + gui.m_crafting.gameObject.activeInHierarchy);
				gui.Show(null, 1);
				yield return new WaitForSecondsRealtime(1f);
				Sheet reopened = Module.CurrentSheet;
				Line("  opened: sheet " + (reopened != null && reopened.Alive) + ", crafting " + gui.m_crafting.gameObject.activeInHierarchy
					+ ", coverage " + (reopened?.Doll.LastCoverage ?? -1));
			}
			yield return Snap("11-reopened");

			yield return Say("12. Inventory closed: holding Alt shows the tool cells under the hotbar", 1f);
			gui.Hide();
			yield return new WaitForSecondsRealtime(1f);
			Line("  without Alt: tool bar shown " + ToolBar.Shown + " (expected False)");
			Line("  food and arrow cells by the health bar shown " + HudCells.Shown + "; food cells open " + State.FoodCount(p)
				+ ", arrow cells open " + State.ArrowCount(p) + " (locked ones hidden)");
			yield return Snap("12-hud-food-arrows");
			// ForceShow stands in for holding Alt, since no key can be held from a coroutine.
			ToolBar.ForceShow = true;
			yield return new WaitForSecondsRealtime(0.6f);
			Line("  with Alt held: tool bar shown " + ToolBar.Shown + " (5 of 8 tool cells are filled: only those are drawn)");
			yield return Snap("12-hud-tools");
			// The HUD tool bar setting is turned off and back on, and ForceShow is cleared, so the
			// HUD is left as it was.
			Module.ToolBarOnHud.Value = false;
			yield return new WaitForSecondsRealtime(0.6f);
			Line("  switch off: tool bar shown " + ToolBar.Shown + " (expected False)");
			Module.ToolBarOnHud.Value = true;
			ToolBar.ForceShow = false;
			yield return new WaitForSecondsRealtime(0.4f);
			gui.Show(null, 1);
			yield return new WaitForSecondsRealtime(1f);

			yield return Say("13. The purse: coins gather on the plate by armour and weight", 1f);
			// The purse gate is saved and replaced with one that always allows coins. It is
			// restored after step 14 and again after step 15.
			Func<Player, bool> gate = Wallet.Gate;
			Wallet.Gate = _ => true;
			yield return new WaitForSecondsRealtime(0.5f);
			Give(p, "Coins", 150);
			yield return new WaitForSecondsRealtime(0.6f);
			// Coins still in the backpack are those in rows above the equipment rows. With 4
			// visible rows, only y 0 to 3 count.
			Line("  purse holds " + Wallet.Total(p) + " coins (expected 150), coins left in the backpack "
				+ inv.GetAllItems().Where(i => State.Prefab(i) == "Coins" && i.m_gridPos.y < EquipRows.Visible(inv)).Sum(i => i.m_stack));
			yield return Snap("13-purse");
			PursePlate plate = Module.CurrentSheet?.Purse;
			plate?.Press();
			yield return new WaitForSecondsRealtime(1f);
			Line("  click: split dialog open " + (plate != null && plate.SplitOpen));
			yield return Snap("13-purse-split");
			gui.HideSplitDialog();
			yield return new WaitForSecondsRealtime(0.4f);

			yield return Say("14. The purse is kept on death: its coins never go into the grave", 1f);
			gui.Hide();
			yield return new WaitForSecondsRealtime(0.6f);
			int coinsBefore = Wallet.Total(p);
			p.CreateTombStone();
			yield return new WaitForSecondsRealtime(1f);
			// The nearest tombstone by squared distance is taken as this player's grave. Without
			// one, the coin count below is -1.
			TombStone grave = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)
				.OrderBy(t => (t.transform.position - p.transform.position).sqrMagnitude).FirstOrDefault();
			int graveCoins = grave
				? grave.GetComponent<Container>().GetInventory().GetAllItems().Where(i => State.Prefab(i) == "Coins").Sum(i => i.m_stack)
				: -1;
			Line("  purse before " + coinsBefore + ", after " + Wallet.Total(p) + ", coins in the grave " + graveCoins
				+ " (expected " + coinsBefore + ", " + coinsBefore + ", 0)");
			// The test grave is destroyed, so no container is left in the world.
			if (grave) ZNetScene.instance.Destroy(grave.gameObject);
			gui.Show(null, 1);
			yield return new WaitForSecondsRealtime(0.6f);
			Wallet.Gate = gate;

			yield return Say("15. The UI setting turns the whole system off: cells go back to the backpack", 1f);
			ItemDrop.ItemData leather = Give(p, "ArmorLeatherChest");
			ItemDrop.ItemData flintAxe = Give(p, "AxeFlint");
			p.EquipItem(leather);
			State.Assign(p, Slot.Tool0, flintAxe);
			Wallet.Gate = _ => true;
			yield return new WaitForSecondsRealtime(6f);
			// The purse plate's top edge is saved. After the system is turned off and on again,
			// the two values should match. NaN stands for no sheet or no purse.
			float plateTop = Module.CurrentSheet?.Purse?.Top ?? float.NaN;
			Line("  before: chest " + Where(p, leather) + ", axe " + Where(p, flintAxe));
			// Items with y at or below the first equipment row are counted as sitting in the
			// cells, before the system is switched off.
			int inCells = inv.GetAllItems().Count(i => i.m_gridPos.y >= EquipRows.Visible(inv));
			gui.Hide();
			yield return new WaitForSecondsRealtime(1f);
			Module.Enabled.Value = false;
			// The inventory is hidden while the setting changes and reopened after it, so the new
			// crafting state is seen on a fresh open.
			yield return new WaitForSecondsRealtime(1.5f);
			gui.Show(null, 1);
			yield return new WaitForSecondsRealtime(1.2f);
			Line("  off, inventory opened again: crafting panel shown " + gui.m_crafting.gameObject.activeInHierarchy + " (expected True)");
			yield return Snap("15-off-crafting");
			// After switch-off, any item at or beyond the inventory height sits outside the grid.
			// The report expects 0.
			int outside = inv.GetAllItems().Count(i => i.m_gridPos.y >= inv.m_height);
			Line("  off: inventory " + inv.m_width + "x" + inv.m_height + ", items that were in cells " + inCells
				+ ", items outside the grid now " + outside + ", chest at " + leather.m_gridPos
				+ (p.IsItemEquiped(leather) ? " equipped" : " not equipped") + ", axe at " + flintAxe.m_gridPos
				+ " (expected 8x4, 0 outside, chest in the backpack and still equipped)");
			yield return Snap("15-off");
			Module.Enabled.Value = true;
			// A long wait after switching back on, before the chest's cell and the inventory size
			// are read.
			yield return new WaitForSecondsRealtime(7f);
			Line("  on again: inventory " + inv.m_width + "x" + inv.m_height + ", chest " + Where(p, leather)
				+ " (expected 8x8, chest back in its cell)");
			float plateTopAfter = Module.CurrentSheet?.Purse?.Top ?? float.NaN;
			Line("  purse plate top before " + plateTop.ToString("0") + ", after " + plateTopAfter.ToString("0")
				+ " (expected the same), coins in the purse " + Wallet.Total(p));
			yield return Snap("15-on");
			Wallet.Gate = gate;

			yield return Say("16. Other mods resizing the backpack: our rows never take its cells (t1209)", 1f);
			ItemDrop.ItemData chestInCell = EquipRows.At(p, Slot.Chest);
			int startRows = EquipRows.Visible(inv);
			// Height is set directly to 6 and then 7, as another mod resizing the backpack would.
			// The visible row count is read after each change.
			inv.m_height = 6;
			yield return new WaitForSecondsRealtime(0.6f);
			int rowsAtSix = EquipRows.Visible(inv);
			inv.m_height++;
			yield return new WaitForSecondsRealtime(0.6f);
			int rowsAdded = EquipRows.Visible(inv);
			// Height is set back to the starting visible row count, and the chest cell is compared
			// with the item read before the resize.
			inv.m_height = startRows;
			yield return new WaitForSecondsRealtime(0.6f);
			Line("  backpack rows: start " + startRows + ", set to 6 -> " + rowsAtSix + ", one added -> " + rowsAdded
				+ ", back -> " + EquipRows.Visible(inv) + "; chest cell still " + (EquipRows.At(p, Slot.Chest) == chestInCell)
				+ " (expected 6, 7, " + startRows + ", True)");

			yield return Say("17. The quiver/utility row and the key row open under the panel; keys go into the key row", 1f);
			Give(p, "CryptKey");
			yield return new WaitForSecondsRealtime(0.3f);
			ItemDrop.ItemData cryptKey = EquipRows.At(p, Slot.Key0);
			Line("  crypt key went to the key row: " + (cryptKey != null && State.Prefab(cryptKey) == "CryptKey"));
			// All three rows are opened only for the screenshot and closed right after it.
			Module.AmmoRowOpen = true;
			Module.UtilityRowOpen = true;
			Module.KeyRowOpen = true;
			yield return new WaitForSecondsRealtime(1f);
			yield return Snap("17-rows-open");
			Module.AmmoRowOpen = false;
			Module.UtilityRowOpen = false;
			Module.KeyRowOpen = false;

			yield return Say("18. Side plates: S/R/Q to the right of the star, Delete right under the weight (t1220)", 1f);
			// The animator's "visible" flag tells whether the inventory is open. It is reopened if
			// an earlier step left it closed.
			if (!gui.m_animator.GetBool("visible")) gui.Show(null, 1);
			yield return new WaitForSecondsRealtime(1.2f);
			RectTransform weightPlate = (RectTransform)gui.m_weight.transform.parent;
			Transform panel = weightPlate.parent;
			Transform trash = panel.Find("Trash");
			RectTransform trashMode = panel.Find("TrashMode") as RectTransform;
			Vector3[] corners = new Vector3[4];
			weightPlate.GetWorldCorners(corners);
			// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 0 is
			// the bottom and index 2 the top.
			float plateBottom = corners[0].y;
			float plateHeight = corners[2].y - corners[0].y;
			// Children of at least 1×1 pixel can push the plate's lowest edge down. Zero-size
			// helpers are skipped.
			foreach (RectTransform part in weightPlate.GetComponentsInChildren<RectTransform>(false))
				if (part.rect.width > 1f && part.rect.height > 1f)
				{
					part.GetWorldCorners(corners);
					plateBottom = Mathf.Min(plateBottom, corners[0].y);
				}
			Line("  Delete drawn behind the inventory panel like the weight plate: "
				+ (trashMode && trashMode.GetSiblingIndex() <= weightPlate.GetSiblingIndex()));
			float deleteTop = float.NaN;
			if (trashMode)
			{
				trashMode.GetWorldCorners(corners);
				deleteTop = corners[2].y;
			}
			Line("  other mod's trash plate shown " + (trash && trash.gameObject.activeInHierarchy)
				+ " (expected False); Delete plate gap under the weight " + ((plateBottom - deleteTop) / plateHeight).ToString("0.00")
				+ " plate heights (expected about 0.1)");
			// The query is lazy and reuses the shared corners array. It runs only inside
			// string.Join on the next line.
			IEnumerable<string> miniButtons = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
				.Select(b => (button: b, label: b.GetComponentInChildren<TMP_Text>()?.text ?? b.GetComponentInChildren<Text>()?.text ?? ""))
				.Where(x => x.label == "S" || x.label == "R" || x.label == "Q" || x.label.Contains("★") || x.label.Contains("☆") || x.label.Contains("*"))
				.Select(x =>
				{
					((RectTransform)x.button.transform).GetWorldCorners(corners);
					// The button centre is the mean of the bottom-left and top-right corners.
					return x.label + " at " + ((corners[0] + corners[2]) * 0.5f).ToString("0");
				});
			Line("  mini buttons: " + string.Join(", ", miniButtons));
			yield return Snap("18-side-plates");

			yield return Say("19. Utility items in their own cells, worn at once with the belt; bolts in the arrow cells", 1f);
			// Both row flags are saved and set back at the end of the step, after being forced
			// open for the utility and ammo checks.
			bool ammoRowWas = Module.AmmoRowOpen;
			bool utilityRowWas = Module.UtilityRowOpen;
			Module.AmmoRowOpen = true;
			Module.UtilityRowOpen = true;
			ItemDrop.ItemData belt2 = Give(p, "BeltStrength");
			ItemDrop.ItemData wishbone = Give(p, "Wishbone");
			ItemDrop.ItemData wisp = Give(p, "Demister");
			yield return new WaitForSecondsRealtime(0.3f);
			p.EquipItem(belt2);
			p.EquipItem(wishbone);
			p.EquipItem(wisp);
			yield return new WaitForSecondsRealtime(1.5f);
			// True only when the item has an equip status effect and the player's effect manager
			// holds it under that effect's name hash.
			bool EffectOn(ItemDrop.ItemData it) =>
				it != null && it.m_shared.m_equipStatusEffect && p.GetSEMan().HaveStatusEffect(it.m_shared.m_equipStatusEffect.NameHash());
			Line("  belt worn " + (p.m_utilityItem == belt2) + ", wishbone in its cell " + (EquipRows.At(p, Slot.UtilityWishbone) == wishbone)
				+ ", wisp in its cell " + (EquipRows.At(p, Slot.UtilityWisp) == wisp) + "; effects: belt " + EffectOn(belt2)
				+ ", wishbone " + EffectOn(wishbone) + ", wisp " + EffectOn(wisp) + " (expected all True)");
			yield return Snap("19-utility");
			// A second EquipItem on the worn wishbone. The report expects it to stay in its cell
			// with its effect off, and the wisp effect on.
			p.EquipItem(wishbone);
			yield return new WaitForSecondsRealtime(1f);
			Line("  wishbone taken off: in its cell " + (EquipRows.At(p, Slot.UtilityWishbone) == wishbone)
				+ ", effect " + EffectOn(wishbone) + ", wisp effect " + EffectOn(wisp) + " (expected False, False, True)");
			ItemDrop.ItemData boneBolts = Give(p, "BoltBone", 20);
			yield return new WaitForSecondsRealtime(0.3f);
			Line("  bolts accepted by an arrow cell: " + State.Accepts(Slot.Arrow0, boneBolts));
			Module.AmmoRowOpen = ammoRowWas;
			Module.UtilityRowOpen = utilityRowWas;

			yield return Say("20. Another equipment mod installed: ours turns itself off, nothing is lost", 1f);
			ItemDrop.ItemData chest2 = Give(p, "ArmorLeatherChest");
			p.EquipItem(chest2);
			yield return new WaitForSecondsRealtime(1.5f);
			int itemsBefore = inv.GetAllItems().Sum(i => i.m_stack);
			// Setting a name in TestForeign makes the mod act as if another equipment mod were
			// installed.
			Module.TestForeign = "ExtraSlots (test)";
			yield return new WaitForSecondsRealtime(2f);
			Line("  on " + Module.On + " (expected False), inventory " + inv.m_width + "x" + inv.m_height + ", chest at " + chest2.m_gridPos
				+ (p.IsItemEquiped(chest2) ? " equipped" : " not equipped") + ", items " + inv.GetAllItems().Sum(i => i.m_stack)
				+ " of " + itemsBefore + " (expected 8x4, chest in the backpack and equipped, all kept)");
			// The row-start marker is taken out for the HoldsOurRows probe and put back afterwards
			// if it existed.
			bool hadMarker = p.m_customData.TryGetValue("selnotix.equipment.v1.rowStart", out string marker);
			p.m_customData.Remove("selnotix.equipment.v1.rowStart");
			Vector2i chestWas = chest2.m_gridPos;
			// With no marker, the worn chest is moved to row 2 (column 1 in any grid at least 2
			// wide). HoldsOurRows is then asked with and without the foreign mod.
			chest2.m_gridPos = new Vector2i(1 % inv.m_width, 2);
			bool oursWithMod = EquipRows.HoldsOurRows(p, 1);
			Module.TestForeign = null;
			bool oursWithoutMod = EquipRows.HoldsOurRows(p, 1);
			Module.TestForeign = "ExtraSlots (test)";
			chest2.m_gridPos = chestWas;
			Line("  t1287: no marker, worn chest in a lower row -> taken for our rows with the other mod " + oursWithMod
				+ ", without it " + oursWithoutMod + " (expected False, True)");
			if (hadMarker) p.m_customData["selnotix.equipment.v1.rowStart"] = marker;
			Module.TestForeign = null;
			// A long wait after the foreign flag is cleared, so the cells are rebuilt before the
			// chest is checked.
			yield return new WaitForSecondsRealtime(7f);
			Line("  mod gone: on " + Module.On + ", chest " + Where(p, chest2) + " (expected True, chest back in its cell)");
			fillers = new List<ItemDrop.ItemData>();
			for (int row = 0; row < EquipRows.Visible(inv); row++)
				for (int col = 0; col < inv.m_width; col++)
					if (inv.GetItemAt(col, row) == null)
					{
						// Wood is placed directly at each empty backpack position without going
						// through Give, so the whole backpack is full when the foreign mod
						// appears.
						ItemDrop.ItemData wood = inv.AddItem("Wood", 1, 1, 0, 0L, "", new Vector2i(col, row), false, false, true);
						if (wood != null) fillers.Add(wood);
					}
			int itemsFull = inv.GetAllItems().Sum(i => i.m_stack);
			Module.TestForeign = "AzuEPI (test)";
			yield return new WaitForSecondsRealtime(2f);
			// Stack totals before and after are compared, so an item dropped or deleted while the
			// rows fold away shows up as a smaller count.
			Line("  t1287: full backpack, other mod on -> items " + inv.GetAllItems().Sum(i => i.m_stack) + " of " + itemsFull
				+ ", chest " + (inv.ContainsItem(chest2) ? "kept" : "LOST")
				+ (p.IsItemEquiped(chest2) ? ", equipped" : ", not equipped") + " (expected all kept, kept, equipped)");
			Module.TestForeign = null;
			foreach (ItemDrop.ItemData filler in fillers) inv.RemoveItem(filler);
			yield return new WaitForSecondsRealtime(7f);

			yield return Say("21. The quick stack mod leaves our cells alone (t1238)", 1f);
			Type quickStack = AccessTools.TypeByName("QuickStackStore.CompatibilitySupport");
			MethodInfo isEquipSlot = quickStack == null ? null : AccessTools.Method(quickStack, "IsEquipOrQuickSlot");
			if (isEquipSlot == null)
				Line("  the quick stack mod is not installed: nothing to check");
			else
			{
				Vector2i foodCell = EquipRows.Pos(inv, Slot.Food0);
				// The reflected method takes height, width, then cell position. The food cell
				// should count as a slot and backpack cell (3, 1) should not.
				bool foodIsSlot = (bool)isEquipSlot.Invoke(null, new object[] { inv.m_height, inv.m_width, foodCell });
				bool backpackIsSlot = (bool)isEquipSlot.Invoke(null, new object[] { inv.m_height, inv.m_width, new Vector2i(3, 1) });
				Line("  food cell counts as an equipment slot for it " + foodIsSlot + ", a backpack cell " + backpackIsSlot + " (expected True, False)");
			}

			yield return Say("22. Upgrading a worn item keeps it worn (t1229)", 1f);
			ItemDrop.ItemData helmet2 = Give(p, "HelmetBronze");
			p.EquipItem(helmet2);
			yield return new WaitForSecondsRealtime(1.5f);
			Recipe recipe = ObjectDB.instance.GetRecipe(helmet2);
			// Traverse writes the private crafting fields, so DoCrafting upgrades this helmet as
			// if the player had chosen it in the crafting panel.
			Traverse craft = Traverse.Create(gui);
			craft.Field("m_craftRecipe").SetValue(recipe);
			craft.Field("m_craftUpgradeItem").SetValue(helmet2);
			craft.Field("m_craftVariant").SetValue(0);
			bool freeWas = p.m_noPlacementCost;
			// Free building is switched on for the craft so it needs no materials, and is set back
			// straight after the attempt.
			p.m_noPlacementCost = true;
			int qualityBefore = helmet2.m_quality;
			try
			{
				AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[] { p });
			}
			catch (Exception ex)
			{
				// A method run through reflection throws its error wrapped, so the inner exception
				// holds the real message.
				Line("  crafting threw " + ex.InnerException?.Message);
			}
			p.m_noPlacementCost = freeWas;
			yield return new WaitForSecondsRealtime(1.5f);
			// The worn helmet is read again after the craft rather than reusing helmet2, so the
			// report shows what is worn now.
			ItemDrop.ItemData wornHelmet = p.m_helmetItem;
			Line("  helmet quality " + qualityBefore + " -> " + (wornHelmet != null ? wornHelmet.m_quality : -1)
				+ ", worn " + (wornHelmet != null && State.Prefab(wornHelmet) == "HelmetBronze")
				+ ", in its cell " + (wornHelmet != null && wornHelmet.m_gridPos == EquipRows.Pos(inv, Slot.Helmet))
				+ " (expected +1, True, True)");

			yield return Say("23. Public API: cells, positions, change events, another mod hosting the window", 1f);
			List<string> changed = new List<string>();
			// The handler collects every area name from change events. They are listed once each
			// with Distinct after the put.
			Action<string[]> onChanged = areas => changed.AddRange(areas);
			Selnotix.Api.Pov.Changed += onChanged;
			ItemDrop.ItemData apiHelmet = Selnotix.Api.Equipment.ItemIn(p, "helmet");
			Vector2i apiFoodPos = Selnotix.Api.Equipment.GridPosition(p, "food.0");
			Line("  version 1.9.0, has equipment.host " + Selnotix.Api.Pov.Has("equipment.host")
				+ ", cells " + Selnotix.Api.Equipment.Cells.Count + ", helmet via API = worn helmet " + (apiHelmet == p.m_helmetItem)
				+ ", food.0 at " + apiFoodPos + " = cell " + (apiFoodPos == EquipRows.Pos(inv, Slot.Food0))
				+ ", food.0 key " + Selnotix.Api.Equipment.KeyLabel("food.0"));
			ItemDrop.ItemData meat = Give(p, "CookedMeat", 3);
			yield return new WaitForSecondsRealtime(0.3f);
			bool meatPut = Selnotix.Api.Equipment.Put(p, "food.0", meat);
			yield return new WaitForSecondsRealtime(0.5f);
			Line("  put meat into food.0 via API " + meatPut + ", change events: " + string.Join(",", changed.Distinct()));
			// Hosting under another id should remove this mod's window. Host(null) releases it,
			// and the sheet should come back.
			Selnotix.Api.Equipment.Host("selftest.host");
			yield return new WaitForSecondsRealtime(1f);
			bool windowGone = Module.CurrentSheet == null;
			bool craftingShown = gui.m_crafting.gameObject.activeInHierarchy;
			Selnotix.Api.Equipment.Host(null);
			yield return new WaitForSecondsRealtime(1.2f);
			Line("  hosted: our window gone " + windowGone + ", crafting shown " + craftingShown
				+ "; released: window back " + (Module.CurrentSheet != null) + " (expected True, True, True)");
			// Unsubscribed, so the test handler does not keep collecting after the step.
			Selnotix.Api.Pov.Changed -= onChanged;

			yield return Say("24. Public API: progress, build, crafting, skills, creatures, difficulty, events", 1f);
			int levelUps = 0;
			int statChanges = 0;
			Action<int> onLevelUp = _ => levelUps++;
			Action onStats = () => statChanges++;
			Selnotix.Api.Events.LevelUp += onLevelUp;
			Selnotix.Api.Events.StatsChanged += onStats;
			int levelBefore = Selnotix.Api.Progression.Level;
			// XP one point above the amount still needed for the next level should give exactly
			// one level-up.
			bool xpGranted = Selnotix.Api.Grant.TreeXp(Selnotix.Api.Progression.XpToNextLevel + 1f, Selnotix.Api.XpKind.Combat, "selftest");
			yield return new WaitForSecondsRealtime(0.5f);
			Line("  tree xp granted " + xpGranted + ": level " + levelBefore + " -> " + Selnotix.Api.Progression.Level
				+ ", LevelUp events " + levelUps + ", StatsChanged " + (statChanges > 0));
			Selnotix.Api.Events.LevelUp -= onLevelUp;
			Selnotix.Api.Events.StatsChanged -= onStats;
			double craftXp = Selnotix.Api.Crafting.TotalXp;
			bool smithGranted = Selnotix.Api.Grant.ProfessionXp("smith", 10d);
			Line("  professions " + Selnotix.Api.Crafting.Professions.Count + ", smith xp granted " + smithGranted
				+ ", craft xp " + craftXp.ToString("0") + " -> " + Selnotix.Api.Crafting.TotalXp.ToString("0")
				+ ", unknown profession refused " + !Selnotix.Api.Grant.ProfessionXp("nobody", 10d));
			Line("  build: path " + (Selnotix.Api.Build.Path ?? "-") + ", class " + (Selnotix.Api.Build.AscendancyClass ?? "-")
				+ ", mastery categories " + Selnotix.Api.Build.Masteries.Count);
			Line("  skills frozen " + Selnotix.Api.SkillFreeze.Frozen
				+ ", vanilla Swords exempt refused " + !Selnotix.Api.SkillFreeze.Exempt(Skills.SkillType.Swords)
				+ ", modded skill 7777 exempt " + Selnotix.Api.SkillFreeze.Exempt((Skills.SkillType)7777));
			Line("  difficulty " + Selnotix.Api.Difficulty.PresetTitle + " (" + Selnotix.Api.Difficulty.Preset
				+ "), vanilla combat " + Selnotix.Api.Difficulty.VanillaCombat
				+ ", modifiers known " + Selnotix.Api.Creatures.Modifiers.Count
				+ ", meadows level " + Selnotix.Api.Creatures.BiomeLevel(Heightmap.Biome.Meadows));
			Character boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"),
				p.transform.position + p.transform.forward * 6f, Quaternion.identity).GetComponent<Character>();
			// Level 3 is the two-star boar in the label. Rarity, stars, modifiers and damage
			// factor are then read through the API.
			boar.SetLevel(3);
			yield return new WaitForSecondsRealtime(1.5f);
			Line("  boar 2 stars: rarity " + Selnotix.Api.Creatures.RarityOf(boar) + ", stars " + Selnotix.Api.Creatures.Stars(boar)
				+ ", modifiers [" + string.Join(",", Selnotix.Api.Creatures.ModifiersOf(boar)) + "], level " + Selnotix.Api.Creatures.Level(boar)
				+ ", damage x" + Selnotix.Api.Creatures.DamageFactor(boar).ToString("0.00"));
			// The wolf is registered to be left alone before it spawns. The report expects Common,
			// no modifiers and a damage factor of 1.00.
			Selnotix.Api.Creatures.LeaveAlone("Wolf", "selftest");
			Character wolf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"),
				p.transform.position + p.transform.forward * 9f, Quaternion.identity).GetComponent<Character>();
			wolf.SetLevel(3);
			yield return new WaitForSecondsRealtime(1.5f);
			Line("  wolf left alone: rarity " + Selnotix.Api.Creatures.RarityOf(wolf) + ", modifiers " + Selnotix.Api.Creatures.ModifiersOf(wolf).Count
				+ ", damage x" + Selnotix.Api.Creatures.DamageFactor(wolf).ToString("0.00") + " (expected Common, 0, x1.00)");
			foreach (Character spawned in new[] { boar, wolf })
				if (spawned) ZNetScene.instance.Destroy(spawned.gameObject);

			ItemDrop.ItemData apiSword = Give(p, "SwordIron");
			if (apiSword != null)
			{
				if (Identify.Unidentified(apiSword)) apiSword.m_customData.Remove("pt.unid");
				// The identify and gear markers are removed so Generate starts from a plain sword.
				apiSword.m_customData.Remove("pt.gear");
				// A fixed seed of 3 gives the same affix rolls on every run, so reports from
				// different runs can be compared.
				PassiveTree.Loot.LootRoller.Generate(apiSword, 80, ItemRarity.Rare, 0f, new System.Random(3), "selftest", out _);
				PassiveTree.Loot.ItemSockets.Add(apiSword, 'r');
				PassiveTree.Loot.ItemSockets.Insert(apiSword, "PT_SigilOfFire");
				ItemCorruption.Set(apiSword);
				IReadOnlyList<Selnotix.Api.AffixInfo> affixes = Selnotix.Api.Items.Affixes(apiSword);
				Line("  apiSword: rarity " + Selnotix.Api.Items.RarityOf(apiSword) + ", level " + Selnotix.Api.Items.ItemLevel(apiSword)
					+ ", identified " + Selnotix.Api.Items.IsIdentified(apiSword) + ", corrupted " + Selnotix.Api.Items.IsCorrupted(apiSword)
					+ ", sockets " + string.Join(",", Selnotix.Api.Items.Sockets(apiSword).Select(x => x.Kind + ":" + (x.Sigil ?? "-")).ToArray()));
				// Each affix is written with its place, tier, value, range and the stats behind
				// it.
				foreach (Selnotix.Api.AffixInfo affix in affixes)
					Line("    " + affix.Place + " " + affix.Id + " " + affix.Tier + ": " + affix.Value + " in " + affix.Min + "-" + affix.Max
						+ (affix.Local ? " (local)" : "") + " = " + affix.Text + " ["
						+ string.Join("; ", affix.Stats.Select(st => st.Stat + " " + st.Form + " " + st.Value
							+ (st.Subjects.Count > 0 ? " " + string.Join("+", st.Subjects.ToArray()) : "")).ToArray())
						+ "]");
			}
			ItemDrop.ItemData plainsBelt = Give(p, "PT_BeltPlains");
			if (plainsBelt != null)
				Line("  belt implicits: " + string.Join(", ", Selnotix.Api.Items.Implicits(plainsBelt)
					.Select(x => x.Id + " " + x.Value + " (" + x.Min + "-" + x.Max + ") " + x.Text).ToArray()));

			yield return Say("Check finished", 2f);
			// The inventory is closed and god mode restored before the report is written and the
			// trigger removed.
			gui.Hide();
			p.SetGodMode(godWas);
			File.WriteAllText(Path.Combine(Paths.ConfigPath, "veq-report.txt"), report.ToString());
			try { File.Delete(Trigger); } catch { }
		}
	}
}
