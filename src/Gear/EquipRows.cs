using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gear;

// The gear cells (cape, trinkets, belt, quiver, keys, food, coins) live in their own rows
// directly under the backpack. The game sizes the inventory by rows x width; every grid
// that belongs to the game only sees the backpack rows, the cells are plain items at
// rows >= start.
// Every drop happens at the player's feet and is announced.
internal static class EquipRows {
	public const int Rows = 8;
	public const int RowsBefore = 5;
	static Inventory inventory;
	static int start;              // the first equipment row, directly under the backpack
	const string StartKey = "selnotix.equipment.v1.rowStart";
	const string TalentKey = "selnotix.equipment.v1.talentRows";
	static int talent;             // the bag talent's rows above the base, saved per character
	public static int TalentRows => talent;
	static float readyAt = -1f;    // after this time the world is known to be loaded
	static readonly Dictionary<ItemDrop.ItemData, Slot> lastSlot = [];
	static readonly Slot[] WornCells = [.. Enumerable.Range(0, 10).Select(i => (Slot)i), Slot.Trinket2, Slot.Trinket3, Slot.TrinketHand, Slot.BeltLantern];
	static bool settled;           // the first tick after the world settled has run
	static int lastHeight;         // the height we last assigned, to follow foreign resizes
	static int watched = -1;
	static bool releaseOnSettle;   // equipment cells found while our system is off: release once loaded
	internal static int Dropped;   // items that fell at the player's feet, this session
	static Player pending;         // the player whose Awake ran, attached on its Load
	static Player offLoad;         // the player loaded while our system is off

	/// <summary>
	/// Identity check against the one inventory taken in Attach; any other inventory, including a
	/// grave's or a second player's, is never treated as ours.
	/// </summary>
	public static bool Owns(Inventory inv) => inv != null && inv == inventory;

	/// <summary>
	/// The parameter is not read: the backpack row count is the module-wide start, floored at 1 so
	/// a zero start still leaves one backpack row and cell math never divides into row 0.
	/// </summary>
	public static int Visible(Inventory inv) => Mathf.Max(1, start);
	/// <summary>
	/// Cells run row by row under the backpack: with width 8 and start 4, slot 10 sits at x 2, row
	/// 5.
	/// </summary>
	public static Vector2i Pos(Inventory inv, Slot slot) => new((int)slot % inv.m_width, Visible(inv) + (int)slot / inv.m_width);
	public static bool InRows(Inventory inv, ItemDrop.ItemData item) => item.m_gridPos.y >= Visible(inv);

	public static bool Holds(Player p, ItemDrop.ItemData item) {
		var inv = p?.GetInventory();
		return item != null && Owns(inv) && InRows(inv, item);
	}

	public static bool IsCell(Player p, Vector2i at) {
		var inv = p?.GetInventory();
		return Owns(inv) && at.y >= Visible(inv);
	}

	public static ItemDrop.ItemData At(Player p, Slot slot) {
		var inv = p?.GetInventory();
		if (inv == null || !Owns(inv)) return null;
		var pos = Pos(inv, slot);
		return inv.GetItemAt(pos.x, pos.y);
	}

	public static Slot? SlotAt(Inventory inv, Vector2i pos) {
		if (pos.y < Visible(inv)) return null;
		// Inverse of Pos: width 8, start 4, cell (2,5) gives index 10; anything past the last
		// wallet cell is not a slot.
		int i = (pos.y - Visible(inv)) * inv.m_width + pos.x;
		if (i < 0 || i > (int)Slot.Wallet7) return null;
		return (Slot)i;
	}

	public static void Attach(Player p, int talentRows = 0) {
		var inv = p.GetInventory();
		if (inv == inventory) return;
		inventory = inv;
		lastSlot.Clear();
		settled = false;
		// The game's height at this point is taken as the backpack, so Attach must run before our
		// rows are added or anything else grows the inventory.
		start = inv.m_height;
		// Talent rows are part of the backpack and can never take all of it: with start 4 they are
		// clamped to 0..3.
		talent = Mathf.Clamp(talentRows, 0, Mathf.Max(0, start - 1));
		inv.m_height = start + Rows;
		lastHeight = inv.m_height;
		Module.Log("Equipment rows attached under " + start + " backpack rows");
		// Follow, cell checks and release in Tick wait five seconds, until loading has finished
		// moving items.
		readyAt = Time.time + 5f;
	}

	// Our rows stay directly under the backpack: the saved start wins, else the cells go
	// where the items say (Infer). Empty rows a shrunken bag talent left between the
	// backpack and the cells are removed.
	static void Place(Player p, int backpack) {
		var inv = p.GetInventory();
		// A saved start that is missing or not a number reads as -1 and falls back to Infer.
		int from = p.m_customData != null && p.m_customData.TryGetValue(StartKey, out var s) && int.TryParse(s, out var si) ? si : -1;
		bool keptStart = from >= 0;
		if (from < 0) from = Infer(p, backpack);
		int stored = p.m_customData != null && p.m_customData.TryGetValue(TalentKey, out var t) && int.TryParse(t, out var ti) ? ti : -1;
		int to;
		if (stored >= 0) {
			// our own save: the talent rows count as the writer laid them out
			talent = Mathf.Clamp(stored, 0, Mathf.Max(0, from - 1));
			// The cells never move above the backpack plus its talent rows, and a saved start
			// further down is kept.
			to = Mathf.Max(backpack + talent, from);
		} else {
			// a save without the talent key: take the talent rows from the trade mechanics
			talent = keptStart ? Mathf.Clamp(TradeMechanics.SavedTalentRows(p), 0, Mathf.Max(0, from - backpack)) : 0;
			int cap = backpack + talent;
			if (keptStart && from > cap) {
				// the talent rows shrank: items between the backpack and the cells move up
				foreach (var item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
					if (item.m_gridPos.y >= cap && item.m_gridPos.y < from) {
						// Items are moved only into rows above cap; with no free cell they stay
						// where they are, and the scan for top below accounts for them.
						var free = FreeCellBelow(inv, cap);
						if (free.x >= 0) item.m_gridPos = free;
					}
			}
			// the cells follow the rows that actually hold items
			int top = 0;
			foreach (var it in inv.GetAllItems())
				if (it.m_gridPos.y < from) top = Mathf.Max(top, it.m_gridPos.y + 1);
			// The cells move up to just below the lowest item above them, never above backpack
			// plus talent: backpack 4, talent 1, from 7, items down to row 5 give to 6.
			to = Mathf.Max(backpack + talent, Mathf.Min(from, top));
			if (to < from) Module.Log("Equipment rows: " + (from - to) + " empty rows above them removed (rows grown by the bag talent)");
		}
		Shift(inv, from, to);
		start = to;
		// The lowest occupied row is taken after the shift, which leaves items below our block in
		// place, so the height still reaches them and nothing falls outside the grid.
		int bottom = -1;
		foreach (var it in inv.GetAllItems()) bottom = Mathf.Max(bottom, it.m_gridPos.y);
		inv.m_height = Mathf.Max(start + Rows, bottom + 1);
		lastHeight = inv.m_height;
		Remember(p);
	}

	// No saved position: go where the items say - the row a worn item already occupies,
	// else the coins' row, else right under the backpack.
	static int Infer(Player p, int backpack) {
		var inv = p.GetInventory();
		int cols = Mathf.Max(1, inv.m_width);
		var bodySlots = new[] { ((p.m_helmetItem), Slot.Helmet), ((p.m_chestItem), Slot.Chest), ((p.m_legItem), Slot.Legs), ((p.m_shoulderItem), Slot.Cape), ((p.m_trinketItem), Slot.Trinket) };
		for (int o = 0; o < bodySlots.Length; o++) {
			var (item, slot) = bodySlots[o];
			// A worn item in its own column below the backpack gives the row our block starts in:
			// width 8, cape slot 3 at (3,6) means start 6.
			if (item != null && item.m_gridPos.y >= backpack && item.m_gridPos.x == (int)slot % cols) return item.m_gridPos.y - (int)slot / cols;
		}
		foreach (var item in inv.GetAllItems())
			if (State.Prefab(item) == "Coins" && item.m_gridPos.y >= backpack) return item.m_gridPos.y - (int)Slot.Wallet0 / cols;
		return backpack;
	}

	internal static bool HoldsOurRows(Player p, int backpack) =>
		// our save key, else equipment where its own row would be
		(p.m_customData != null && p.m_customData.ContainsKey(StartKey))
		|| (Module.Foreign == null && !Infer(p, backpack).Equals(backpack));

	static void Remember(Player p) {
		if (p?.m_customData != null) { p.m_customData[StartKey] = start.ToString(); p.m_customData[TalentKey] = talent.ToString(); }
	}

	// The bag talent grows our rows and shrinks them again: rows may only disappear if they
	// are empty - items in them move into the backpack first.
	public static int SetTalentRows(Player p, int rows) {
		var inv = p?.GetInventory();
		if (!Owns(inv)) return rows;
		rows = Mathf.Max(0, rows);
		if (rows == talent) return talent;
		// The base backpack is start minus talent, at least 1; the new start is that base plus the
		// new talent rows.
		int old = start, oldTalent = Mathf.Max(1, start - talent);
		int ns = oldTalent + rows;
		bool changed = false;
		// Shrinking: items in the rows about to vanish go into the smaller backpack first.
		if (ns < old) {
			foreach (var item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
				if (item.m_gridPos.y >= ns && item.m_gridPos.y < old) {
					var to = FreeCellBelow(inv, ns);
					if (to.x >= 0) { item.m_gridPos = to; changed = true; }
				}
			foreach (var item in inv.GetAllItems())   // nothing left behind
				if (item.m_gridPos.y >= ns && item.m_gridPos.y < old) ns = Mathf.Max(ns, item.m_gridPos.y + 1);
		}
		changed |= Shift(inv, old, ns);
		start = ns;
		talent = ns - oldTalent;
		// Items lying below our block keep their offset, so the height moves with the start.
		inv.m_height = Mathf.Max(start + Rows, inv.m_height + (ns - old));
		lastHeight = inv.m_height;
		Remember(p);
		if (changed || ns != old) inv.Changed(false, false);
		if (ns != old) Module.Log("Bag talent rows " + talent + ": equipment rows start at " + start);
		return talent;
	}

	// Moves our block of rows from its old first row to its new one.
	static bool Shift(Inventory inv, int from, int to) {
		if (from == to) return false;
		bool any = false;
		foreach (var item in inv.GetAllItems())
			if (item.m_gridPos.y >= from && item.m_gridPos.y < from + Rows) {
				item.m_gridPos = new Vector2i(item.m_gridPos.x, to + item.m_gridPos.y - from);
				any = true;
			}
		return any;
	}

	// A save of an older build whose cells were moved down by the given rows.
	internal static void SimulateGrownSave(Player p, int rows) {
		var inv = p.GetInventory();
		if (!Owns(inv)) return;
		// Moves the block down and drops the talent key, so the next Place takes the path for
		// saves without it.
		Shift(inv, start, start + rows);
		start += rows;
		inv.m_height += rows;
		lastHeight = inv.m_height;
		Remember(p);
		p.m_customData.Remove(TalentKey);   // like a grown save
	}

	internal static void PlaceForTest(Player p, int backpack) => Place(p, backpack);

	public static void Detach() {
		inventory = null;
		lastSlot.Clear();
		readyAt = -1f;
		releaseOnSettle = false;
	}

	// Our cells go back into the backpack; what does not fit drops at the player's feet
	// unless it is worn, and otherwise stays in place.
	public static void Release(Player p) {
		var inv = p.GetInventory();
		if (!Owns(inv)) return;
		int rows = Visible(inv);
		int inRows = 0, dropped = 0, left = 0, lowest = -1;
		bool host = Module.Foreign != null;
		foreach (var item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
			if (item.m_gridPos.y >= rows && item.m_gridPos.y < rows + Rows) {
				bool equiped = p.IsItemEquiped(item);
				var to = FreeCell(inv);
				if (to.x >= 0) { item.m_gridPos = to; inRows++; }
				else if (!equiped && !host && HasPrefab(item) && p.DropItem(inv, item, item.m_stack)) dropped++;
				else { left++; lowest = Mathf.Max(lowest, item.m_gridPos.y); }  // must stay below the rows
			}
		// Without leftovers the height shrinks to the backpack; otherwise it still reaches the
		// lowest item left behind.
		inv.m_height = Mathf.Max(Mathf.Max(1, start), lowest + 1);
		inventory = null;
		lastSlot.Clear();
		readyAt = -1f;
		releaseOnSettle = false;
		// Both keys go, so a later load sees a save without our rows, unless Infer still finds
		// worn items below the backpack.
		p.m_customData?.Remove(TalentKey);
		p.m_customData?.Remove(StartKey);
		inv.Changed(false, false);
		Module.Log("Equipment cells released: " + inRows + " back in the backpack, " + dropped + " dropped, " + left + " left in place.");
		if (dropped > 0) p.Message(MessageHud.MessageType.Center, Words.Get("droppedOff"));
	}

	// The item the body wears for a cell.
	static ItemDrop.ItemData Wanted(Player p, Slot slot) => slot switch {
		Slot.Helmet => p.m_helmetItem,
		Slot.Chest => p.m_chestItem,
		Slot.Legs => p.m_legItem,
		Slot.Cape => p.m_shoulderItem,
		Slot.Trinket => p.m_trinketItem,
		Slot.Belt => State.IsBelt(p.m_utilityItem) ? p.m_utilityItem : null,
		Slot.Quiver => State.Item(p, Slot.Quiver),
		Slot.Trinket2 or Slot.Trinket3 or Slot.TrinketHand => State.Item(p, slot),
		Slot.BeltLantern => BeltSlot.Get(p),
		_ => null   // the two hands and the storage cells wear nothing
	};

	public static bool IsEquipCell(Slot slot) => !State.IsStorage(slot) && slot != Slot.RightHand && slot != Slot.LeftHand;

	public static void Tick(Player p) {
		var inv = p.GetInventory();
		// track foreign resizes of our inventory
		if (Owns(inv) && inv.m_height != watched) {
			Module.Log("Inventory height " + watched + " -> " + inv.m_height + " at " + Time.time.ToString("0.0") + " s, frame " + Time.frameCount);
			watched = inv.m_height;
		}
		// Nothing below runs until Attach's delay has passed, so items the game is still loading
		// are never moved or dropped.
		if (!Owns(inv) || readyAt < 0f || Time.time < readyAt) return;
		if (!settled) {
			settled = true;
			// The system was off at load: the block is first aligned with the current height, then
			// every cell is given back.
			if (releaseOnSettle) { Follow(p, inv); Release(p); return; }
			Wallet.Gather(inv);
		}
		bool changed = Follow(p, inv);

		// items no longer worn (nor hidden in a hand) are forgotten
		if (lastSlot.Count > 0) {
			foreach (var it in new List<ItemDrop.ItemData>(lastSlot.Keys))
				if (!p.IsItemEquiped(it) && it != p.m_hiddenRightItem && it != p.m_hiddenLeftItem) lastSlot.Remove(it);
		}
		foreach (var slot in WornCells) {
			if (!IsEquipCell(slot)) continue;
			var wanted = Wanted(p, slot);
			var pos = Pos(inv, slot);
			// An item the body wears but the inventory no longer holds gets no cell.
			if (wanted != null && !inv.ContainsItem(wanted)) wanted = null;
			if (wanted != null && wanted.m_gridPos != pos) {
				// Only an item this cell already held that now sits in the backpack is taken off;
				// one moved to another cell of ours is pulled back.
				if (lastSlot.TryGetValue(wanted, out var worn) && worn == slot && !InRows(inv, wanted)) {
					// the player moved a worn item out of its cell: take it off
					lastSlot.Remove(wanted);
					if (wanted == p.m_hiddenRightItem || wanted == p.m_hiddenLeftItem) {
						p.m_hiddenRightItem = wanted == p.m_hiddenRightItem ? null : p.m_hiddenRightItem;
						p.m_hiddenLeftItem = wanted == p.m_hiddenLeftItem ? null : p.m_hiddenLeftItem;
						p.SetupVisEquipment(p.m_visEquipment, false);
					} else p.UnequipItem(wanted, true);
					changed = true;
					continue;
				}
				var displaced = inv.GetItemAt(pos.x, pos.y);
				var from = wanted.m_gridPos;
				if (displaced != null && displaced != wanted) {
					var free = FreeCell(inv);
					// Swap: if the worn item came from our rows or the backpack is full, the
					// displaced item takes its old place; otherwise it goes to a free backpack
					// cell.
					displaced.m_gridPos = InRows(inv, wanted) || free.x < 0 ? from : free;
				}
				wanted.m_gridPos = pos;
				changed = true;
			}
			var stray = inv.GetItemAt(pos.x, pos.y);
			if (stray != null && stray != wanted) {
				// an item of the right kind that is being taken off is released into the
				// backpack; anything else that does not belong is evicted
				bool readopt = wanted == null && State.Accepts(slot, stray) && !p.IsItemEquiped(stray);
				if (readopt && State.TakingOff.Contains(stray)) {
					var free = FreeCell(inv);
					if (free.x >= 0) { stray.m_gridPos = free; changed = true; }
					// It leaves the taking-off set even when no cell was free, so a full backpack
					// leaves it in its cell.
					State.TakingOff.Remove(stray);   // released
				} else if (!readopt && Evict(p, inv, stray)) changed = true;
			}
			if (wanted != null && wanted.m_gridPos == pos) lastSlot[wanted] = slot;
		}
		// storage cells hold only what they accept; wallet cells hold coins only
		for (var slot = Slot.Food0; slot <= Slot.Wallet7; slot++) {
			if (State.IsExtraTrinket(slot)) continue;
			var pos = Pos(inv, slot);
			var item = inv.GetItemAt(pos.x, pos.y);
			if (item != null && (State.IsWallet(slot) ? State.Prefab(item) != "Coins" : !State.Accepts(slot, item))) {
				var free = FreeCell(inv);
				if (free.x >= 0) { item.m_gridPos = free; changed = true; }
			}
		}
		// the hand cells hold nothing
		foreach (var slot in new[] { Slot.RightHand, Slot.LeftHand }) {
			var hp = Pos(inv, slot);
			var stray = inv.GetItemAt(hp.x, hp.y);
			if (stray != null && Evict(p, inv, stray)) changed = true;
		}
		// Caps on the tracking collections; clearing only forgets history, and the next pass
		// rebuilds it.
		if (lastSlot.Count > 64) lastSlot.Clear();
		if (State.TakingOff.Count > 16) State.TakingOff.Clear();
		if (changed) inv.Changed(false, false);
	}

	// Another mod resized the inventory: our rows stay the last rows, under the new backpack.
	static bool Follow(Player p, Inventory inv) {
		if (inv.m_height == lastHeight) return false;
		// A height under start+8 is read as a bare backpack whose new row count is that height;
		// otherwise the last eight rows are ours.
		int backpack = Mathf.Max(1, inv.m_height < start + Rows ? inv.m_height : inv.m_height - Rows);
		if (backpack < start) {
			foreach (var item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
				if (item.m_gridPos.y >= backpack && item.m_gridPos.y < start) {
					var to = FreeCellBelow(inv, backpack);
					if (to.x >= 0) item.m_gridPos = to;
				}
		}
		bool moved = Shift(inv, start, backpack);
		start = backpack;
		inv.m_height = start + Rows;
		lastHeight = inv.m_height;
		// The talent stays below the new backpack, as in Attach.
		talent = Mathf.Min(talent, Mathf.Max(0, start - 1));
		Remember(p);
		Module.Log("Backpack rows changed by another mod: ours now start at row " + start);
		return moved;
	}

	// Moves an item out of our cells into the backpack; if the backpack is full it drops at
	// the player's feet, unless it is worn, held or a quest item.
	public static bool Evict(Player p, Inventory inv, ItemDrop.ItemData item) {
		if (item == null) return false;
		var free = FreeCell(inv);
		if (free.x >= 0) { item.m_gridPos = free; return true; }
		// Unless it found a backpack cell, nothing drops while the player is loading or dead, and
		// nothing worn, hidden or quest-marked ever drops.
		if (p == null || p.m_isLoading || p.IsDead() || p.IsItemEquiped(item)
			|| item == p.m_hiddenRightItem || item == p.m_hiddenLeftItem || item.m_shared.m_questItem) return false;
		if (!HasPrefab(item) || !p.DropItem(inv, item, item.m_stack)) return false;
		Dropped++;
		Module.Log("Backpack full: " + item.m_shared.m_name + " x" + item.m_stack + " taken out of its cell fell at the player's feet.");
		p.Message(MessageHud.MessageType.Center, Words.Get("droppedOff"));
		return true;
	}

	public static bool HasPrefab(ItemDrop.ItemData item) {
		if (item == null) return false;
		if (item.m_dropPrefab) return true;
		var db = ObjectDB.instance;
		if (db != null && item.m_shared != null) {
			// the exact shared data first; an object that merely shares the name is the fallback
			GameObject fuzzy = null;
			foreach (var go in db.m_items) {
				var drop = go ? go.GetComponent<ItemDrop>() : null;
				if (drop == null || drop.m_itemData?.m_shared == null) continue;
				// An exact shared-data match wins at once; a name match is kept only if none is
				// found, and the prefab is stored on the item.
				if (drop.m_itemData.m_shared == item.m_shared) { item.m_dropPrefab = go; return true; }
				if (fuzzy == null && drop.m_itemData.m_shared.m_name == item.m_shared.m_name) fuzzy = go;
			}
			if (fuzzy) { item.m_dropPrefab = fuzzy; return true; }
		}
		Module.Log("Cannot drop " + (item.m_shared?.m_name ?? "an item") + ": no prefab known - it stays in the inventory.");
		return false;
	}

	public static bool SetBackpack(Player p, int rows) {
		var inv = p?.GetInventory();
		if (!Owns(inv)) return false;
		// The new backpack size is held to 1..32 rows.
		rows = Mathf.Clamp(rows, 1, 32);
		if (rows == start) return true;
		if (rows < start) {
			// items in the rows that disappear must fit into the smaller backpack
			var moving = new List<ItemDrop.ItemData>();
			foreach (var item in inv.GetAllItems()) if (item.m_gridPos.y >= rows && item.m_gridPos.y < start) moving.Add(item);
			int room = 0;
			for (int y = 0; y < rows; y++) for (int x = 0; x < inv.m_width; x++) if (inv.GetItemAt(x, y) == null) room++;
			// Nothing changes unless every item in the vanishing rows has a free cell; false tells
			// the caller the size was refused.
			if (room < moving.Count) return false;
			foreach (var item in moving) item.m_gridPos = FreeCellBelow(inv, rows);
		}
		Shift(inv, start, rows);
		start = rows;
		inv.m_height = start + Rows;
		lastHeight = inv.m_height;
		talent = Mathf.Min(talent, Mathf.Max(0, start - 1));
		Remember(p);
		inv.Changed(false, false);
		Module.Log("Backpack rows set to " + rows + " by another mod: equipment rows start at " + start);
		return true;
	}

	static Vector2i FreeCellBelow(Inventory inv, int rows) {
		for (int y = 0; y < rows; y++) for (int x = 0; x < inv.m_width; x++)
			if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
		return new Vector2i(-1, -1);
	}

	// A free cell in the backpack rows, scanning from the first row.
	public static Vector2i FreeCell(Inventory inv) {
		int last = Visible(inv);
		for (int y = 0; y < last; y++) for (int x = 0; x < inv.m_width; x++)
			if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
		return new Vector2i(-1, -1);
	}

	// Items in the backpack rows.
	static int UsedVisible(Inventory inv) {
		int visible = Visible(inv); int used = 0;
		foreach (var item in inv.GetAllItems()) if (item.m_gridPos.y < visible) used++;
		return used;
	}

	// An item in a wallet or key cell.
	static bool Routed(Inventory inv, ItemDrop.ItemData it) {
		var slot = SlotAt(inv, it.m_gridPos);
		return slot.HasValue && (State.IsWallet(slot.Value) || State.IsKey(slot.Value));
	}

	internal static void WearBackForTest() =>
		AccessTools.Method(typeof(GraveWearsBack), "Postfix").Invoke(null, new object[] { true });

	// The game places new items in the backpack rows only; the upgrade cell of the item
	// being crafted is the one exception.
	[HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
	static class FindEmpty { static bool Prefix(Inventory __instance, bool topFirst, ref Vector2i __result) {
			if (!Owns(__instance)) return true;
			// Scans only the backpack rows, top or bottom first as asked, so new items never land
			// in our cells.
			for (int i = 0; i < Visible(__instance); i++) {
				int y = topFirst ? i : Visible(__instance) - 1 - i;
				for (int x = 0; x < __instance.m_width; x++) if (__instance.GetItemAt(x, y) == null) { __result = new Vector2i(x, y); return false; }
			}
			// The one way into our rows: the upgrade cell, and only while it is empty.
			if (UpgradeCell.Pos.x >= 0 && __instance.GetItemAt(UpgradeCell.Pos.x, UpgradeCell.Pos.y) == null) { __result = UpgradeCell.Pos; return false; }
			__result = new Vector2i(-1, -1); return false;
		}
	}

	// The cell of an item being upgraded while it sits in our rows, for the crafting call only.
	[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
	internal static class UpgradeCell
	{
		internal static Vector2i Pos = new(-1, -1);
		static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> upgrade =
			AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

		static void Prefix(InventoryGui __instance, Player player)
		{
			Pos = new Vector2i(-1, -1);
			var upgradeItem = upgrade(__instance);
			if (upgradeItem is null || player == null || player != Player.m_localPlayer
				|| !Owns(player.GetInventory())) return;
			if (upgradeItem.m_gridPos.y >= Visible(player.GetInventory()))
				Pos = upgradeItem.m_gridPos;
		}

		/// <summary>
		/// The finalizer clears the cell even when crafting throws, so it never remains open for
		/// the next pickup.
		/// </summary>
		static void Finalizer() => Pos = new Vector2i(-1, -1);
	}

	// Room counts the backpack rows only; coins always fit while the wallet works, and key
	// items also count the free key cells.
	[HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
	static class CanAdd { static bool fullLogged;
		static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result) {
			if (!Owns(__instance) || item == null) return true;
			if (stack <= 0) stack = item.m_stack;
			// Free cells are counted in the backpack only; items below it use no room.
			int free = Visible(__instance) * __instance.m_width - UsedVisible(__instance);
			if (State.Prefab(item) == "Coins" && Wallet.Enabled(Player.m_localPlayer)) {
				__result = true;
				return false;
			}
			if (Module.On && State.IsKeyItem(item)) {
				for (var slot = Slot.Key0; slot <= Slot.Key7; slot++) {
					var pos = Pos(__instance, slot);
					if (__instance.GetItemAt(pos.x, pos.y) == null) free++;
				}
			}
			__result = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + free * item.m_shared.m_maxStackSize >= stack;
			// Logged once per session, and only when the inventory reads full while it holds fewer
			// than 12 items.
			if (!__result && !fullLogged && __instance.GetAllItems().Count < 12) {
				fullLogged = true;
				Module.Log("Inventory reads full: height " + __instance.m_height + ", backpack rows " + Visible(__instance)
					+ ", start " + EquipRows.start + ", items " + __instance.GetAllItems().Count + ", empty " + free);
			}
			return false;
		}
	}

	// The game's stack search does not stop at the backpack rows: stacks in our cells are skipped
	[HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackItem))]
	static class NoStackIntoCells
	{
		[HarmonyPriority(Priority.Low)]
		static bool Prefix(Inventory __instance, string name, int quality, float worldLevel, ref ItemDrop.ItemData __result) {
			if (!Owns(__instance)) return true;
			__result = null;
			foreach (var item in __instance.m_inventory) {
				// Stacks in our cells are never topped up; only the first backpack stack with room
				// is returned.
				if (item != null && !InRows(__instance, item)
					&& item.m_shared.m_name == name && item.m_quality == quality && item.m_stack < item.m_shared.m_maxStackSize
					&& item.m_worldLevel == worldLevel)
				{ __result = item; break; }
			}
			return false;
		}
	}

	// The same exclusion for the space test: stack room in our cells (bar wallet and key
	// cells) is not room
	[HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackSpace))]
	static class NoSpaceInCells
	{
		[HarmonyPriority(Priority.Last)]
		static void Postfix(Inventory __instance, string name, ref int __result) {
			if (!Owns(__instance) || __result <= 0) return;
			int inCells = 0;
			foreach (var item in __instance.m_inventory)
				if (item != null && InRows(__instance, item) && !Routed(__instance, item)
					&& item.m_shared.m_name == name && item.m_stack < item.m_shared.m_maxStackSize)
					inCells += item.m_shared.m_maxStackSize - item.m_stack;
			// Clamped so the room never goes negative.
			__result = Mathf.Max(0, __result - inCells);
		}
	}

	[HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
	static class EmptySlots
	{
		static bool Prefix(Inventory __instance, ref int __result)
		{
			if (!Owns(__instance)) return true;
			__result = Visible(__instance) * __instance.m_width - UsedVisible(__instance);
			return false;
		}
	}

	[HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
	static class HaveEmpty { static bool Prefix(Inventory __instance, ref bool __result) {
			if (!Owns(__instance)) return true;
			__result = UsedVisible(__instance) < Visible(__instance) * __instance.m_width;
			return false;
		}
	}

	// The player grid shows the backpack rows only: the elements of our rows are hidden and
	// the grid root keeps the backpack's height.
	[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
	static class GridRows
	{
		static void Postfix(InventoryGrid __instance)
		{
			if (!Owns(__instance.m_inventory) || Selnotix.Api.Equipment.HostedBy != null) return;
			int visible = Visible(__instance.m_inventory) * __instance.m_inventory.m_width;
			for (int i = 0; i < __instance.m_elements.Count; i++)
			{
				var element = __instance.m_elements[i];
				var go = element ? element.gameObject : null;
				// The element index runs row by row, so the first backpack rows × width elements
				// are the backpack.
				if (go && go.activeSelf != i < visible) go.SetActive(i < visible);
			}
			var root = __instance.m_gridRoot;
			float height = Visible(__instance.m_inventory) * __instance.m_elementSpace;
			if (root && Mathf.Abs(root.rect.height - height) > 0.5f)
				root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
		}
	}

	// The inventory panel is sized to the backpack rows.
	[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
	static class PanelFits
	{
		static void Postfix(InventoryGrid __instance)
		{
			var gui = InventoryGui.instance;
			var inv = __instance.m_inventory;
			if (!gui || __instance != gui.m_playerGrid || !gui.m_player || gui.m_playerHeight <= 0f || inv == null)
				return;
			if (Player.m_localPlayer == null || inv != Player.m_localPlayer.GetInventory() || Selnotix.Api.Rows.HostedBy != null)
				return;
			int size;
			if (Owns(inv))
			{
				if (Selnotix.Api.Equipment.HostedBy != null) return;
				size = Visible(inv);
			}
			else if (TradeMechanics.OwnShownRows > 0 && Module.Foreign == null) size = inv.m_height;
			else return;
			// The panel grows by one grid row per row past four: the base height covers four rows.
			float want = gui.m_playerHeight + (size - 4) * gui.m_invGridHeight;
			if (Mathf.Abs(gui.m_player.sizeDelta.y - want) > 0.5f)
				gui.SetInventorySize(size);
		}
	}

	// Taking the grave: the gear that lands in its cells is worn again.
	[HarmonyPatch(typeof(Container), nameof(Container.RPC_TakeAllResponse))]
	static class GraveWearsBack
	{
		static void Prefix(Container __instance, bool granted, out bool __state) =>
			__state = granted && __instance.GetComponent<TombStone>() != null;

		static void Postfix(bool __state)
		{
			var p = Player.m_localPlayer;
			if (!__state || p == null || !Module.On) return;
			var inv = p.GetInventory();
			if (!Owns(inv)) return;
			int worn = 0;
			foreach (var slot in WornCells) {
				if (!IsEquipCell(slot) || State.IsExtraTrinket(slot)) continue;
				var pos = Pos(inv, slot);
				var item = inv.GetItemAt(pos.x, pos.y);
				// Only items the cell accepts and that the game manages to put on are recorded as
				// worn.
				if (item != null && !p.IsItemEquiped(item) && State.Accepts(slot, item) && p.EquipItem(item, false)) { lastSlot[item] = slot; worn++; }
			}
			if (worn > 0) Module.Log("Grave taken: " + worn + " item(s) worn again from their cells");
		}
	}

	// A grave holds our rows too: its inventory grows to reach every item.
	[HarmonyPatch(typeof(Container), nameof(Container.Load))]
	static class GraveRows
	{
		static void Postfix(Container __instance)
		{
			if (!__instance.GetComponent<TombStone>()) return;
			var inv = __instance.GetInventory();
			int height = inv.m_height;
			// Items saved below the grave's own height would lie outside its grid, so the height
			// grows to hold them.
			foreach (var item in inv.GetAllItems()) height = Mathf.Max(height, item.m_gridPos.y + 1);
			inv.m_height = height;
		}
	}

	// The player whose Awake ran with its own network view is attached on its Load.
	[HarmonyPatch(typeof(Player), nameof(Player.Awake))]
	static class Attach_
	{
		static void Postfix(Player __instance)
		{
			// Only a player with a live network object; it is attached when it loads.
			if (__instance.m_nview == null || __instance.m_nview.GetZDO() is null) return;
			pending = __instance;
		}
	}

	// The game sets its backpack rows: our rows are placed under them.
	[HarmonyPatch(typeof(Player), nameof(Player.SetInventorySize))]
	static class GameRows
	{
		static bool Prefix(Player __instance, int rows)
		{
			var inv = __instance.GetInventory();
			if (Cells.External) return true;
			// The game may set its rows before Load attached us; attaching here keeps
			// DropInvalidItems from dropping our cells.
			if (!Owns(inv) && Module.On && __instance == Player.m_localPlayer && HoldsOurRows(__instance, Mathf.Clamp(rows, 0, 9))) {
				Attach(__instance);
				Module.Log("Equipment rows were not attached on load - attached on spawn so nothing of ours is dropped");
			}
			if (!Owns(inv)) {
				// Another player, or our system on: the game runs as usual.
				if (__instance != offLoad || Module.On) return true;
				offLoad = null;
				if (!HoldsOurRows(__instance, Mathf.Clamp(rows, 0, 9))) {
					Module.Log("Equipment system off: the save holds no equipment cells - left as it is");
					return true;
				}
				Attach(__instance);
				releaseOnSettle = true;
				Module.Log("Equipment system off: the save still holds equipment cells - they go back to the backpack once loaded");
			}
			// The game's own rows are held to 0..9 before placing our block under them.
			rows = Mathf.Clamp(rows, 0, 9);
			Place(__instance, rows);
			__instance.AddUniqueKeyValue("invrows", rows.ToString());
			InventoryGui.instance?.SetInventorySize(rows);
			// This runs after our rows are in place, so the game's check for items outside the
			// grid finds none of ours.
			__instance.DropInvalidItems();
			Module.Log("Game backpack rows " + rows + "; equipment rows start at " + start);
			return false;
		}
	}

	// Attachment before the saved inventory is read.
	[HarmonyPatch(typeof(Player), nameof(Player.Load))]
	static class AttachOnLoad
	{
		[HarmonyPriority(Priority.First)]
		static void Prefix(Player __instance)
		{
			// Only the pending local player; any other player's load is left alone.
			if (__instance != pending && __instance != Player.m_localPlayer) return;
			Cells.Choose();
			if (Cells.External) return;
			if (!Module.On) {
				offLoad = __instance;
				return;
			}
			Attach(__instance);
		}
	}

	// The saved items are placed into our rows before the game wears them.
	[HarmonyPatch(typeof(Player), nameof(Player.EquipInventoryItems))]
	static class PlaceBeforeWear
	{
		[HarmonyPriority(Priority.First)]
		static void Prefix(Player __instance)
		{
			if (__instance != Player.m_localPlayer || Cells.External || !Owns(__instance.GetInventory())) return;
			// a save the equip rows never touched keeps the vanilla layout untouched
			if (__instance.m_customData is null
				|| !__instance.m_customData.ContainsKey(StartKey)) return;
			// the game's own backpack rows (default 4)
			int rows = __instance.TryGetUniqueKeyValue("invrows", out var r) && int.TryParse(r, out var v)
				? Mathf.Clamp(v, 0, 9) : 4;
			int before = start;
			Place(__instance, rows);
			if (start != before)
				Module.Log("Equipment rows placed on load: start " + before + " -> " + start
					+ " (backpack " + rows + ")");
		}
	}
}
