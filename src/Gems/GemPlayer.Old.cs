/*
 * Keeps the local player's skill board: it loads the board from the player's custom data, resolves
 * it into a Scheme against current capacity and eitr, and applies edits. State is static and tied
 * to one owner. Ensure reloads whenever the local player differs, and the spawn and shutdown
 * patches clear the cached owner to force that. Most edits build a copy, check it with Validate
 * where load can rise, then Adopt makes the copy current and Save writes it, moving the previous
 * text to a backup. A queue string in the same custom data holds items waiting for bag room, and
 * the Update patch drains it every three seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using PassiveTree.Core;
using UnityEngine;

namespace PassiveTree.Gems {
    /// <summary>
    /// The board, its owner, its movement and the bag traffic of it. Each change validates once,
    /// then saves and announces.
    /// </summary>
    public static class GemPlayer {
        /// <summary>
        /// Keys in the player's custom data: the board, its previous text, an unreadable record
        /// kept aside, and the delivery queue.
        /// </summary>
        public const string SaveKey = "pt.gb";
        public const string BackupKey = "pt.gb.bak";
        public const string BrokenKey = "pt.gb.broken";
        public const string QueueKey = "pt.gb.queue";

        static BoardState state;
        static Player owner;
        static Scheme scheme;
        /// <summary>
        /// Starts true, so the first Scheme read resolves the board.
        /// </summary>
        static bool dirty = true;
        /// <summary>
        /// Time.time at which the Update patch next tries the delivery queue.
        /// </summary>
        static float nextDeliver;
        /// <summary>
        /// The last reservation passed to MinionReserve. Settle compares the current reservation
        /// against it.
        /// </summary>
        static float applied;

        /// <summary>The number of changes made since the game started.</summary>
        public static int Changes { get; private set; }

        /// <summary>
        /// A reload happens when the local player changed or no state is held. With no player, a
        /// fresh board is used, but Save will not write it, because Save needs a non-null owner.
        /// Each reload also counts as a change.
        /// </summary>
        static void Ensure() {
            Player p = Player.m_localPlayer;
            if (p == owner && state != null) {
                return;
            }
            owner = p;
            state = p != null ? Load(p) : BoardState.Fresh();
            dirty = true;
            Changes++;
        }

        /// <summary>The capacity of the owner right now: earned points plus the carried bonus.</summary>
        public static float Capacity() {
            // With no current progress, earned points and the flat bonus are both zero before
            // GemBoard.CapacityOf.
            Progress p = Progress.Current;
            StatSet set = p?.Stats;
            var sum = Subjects.Of(Subject.SkillBoard).Require(Subject.SkillBoard);
            float flat = set != null ? set.Flat(Stat.CapacityFlat, sum) : 0f;
            return GemBoard.CapacityOf(p?.EarnedPoints ?? 0, flat);
        }

        static float Efficiency() {
            float v = Progress.Current?.Stats?.Get(Stat.ReservationEfficiencyPct) ?? 0f;
            // Clamped to 0–0.75, so a reading of 0.9 gives 0.75, and missing stats give 0.
            return Mathf.Clamp(v, 0f, 0.75f);
        }

        public static Scheme ResolveNow(BoardState b) {
            // Validate uses this for both the current and the proposed board, so both are judged
            // against the same capacity and eitr figures.
            return GemBoard.Resolve(b, Capacity(), RawMaxEitr, Efficiency(), FullMaxEitr);
        }

        /// <summary>The owner's own reservation for the eitr line; zero without a board.</summary>
        public static float ReservedNow => scheme != null && Player.m_localPlayer == owner ? scheme.Reserved : 0f;

        /// <summary>The reading to use, resolved now when a change just happened.</summary>
        public static Scheme Scheme {
            get {
                // Ensure may have marked the board dirty by reloading it, so it must run before
                // the dirty check.
                Ensure();
                if (dirty || scheme == null) {
                    scheme = ResolveNow(state);
                    dirty = false;
                }
                return scheme;
            }
        }

        public static BoardState State {
            get {
                Ensure();
                return state;
            }
        }

        public static void Invalidate() {
            dirty = true;
            Changes++;
        }

        /// <summary>
        /// There are three outcomes: the saved text parses; it fails but the backup parses; or both
        /// fail and a fresh board is used. In the last two cases, the recoverable gems are queued
        /// for delivery.
        /// </summary>
        static BoardState Load(Player p) {
            Dictionary<string, string> d = p.m_customData;
            if (d == null || !d.TryGetValue(SaveKey, out string raw) || string.IsNullOrEmpty(raw)) {
                return BoardState.Fresh();
            }
            BoardState b = BoardState.Parse(raw);
            if (b != null) {
                return b;
            }
            // The record is kept for inspection; the previous version is used when it reads.
            d[BrokenKey] = raw;
            // The backup becomes the saved text again. Gems in the broken record that the backup
            // lacks are queued.
            if (d.TryGetValue(BackupKey, out string old) && (b = BoardState.Parse(old)) != null) {
                Plugin.Log?.LogWarning("Skill board: the saved board did not read; the previous version is used, the broken record is kept as pt.gb.broken");
                Salvage(p, raw, b);
                d[SaveKey] = old;
                return b;
            }
            // Whatever gems can be recovered from the record go to the delivery queue, once each,
            // skipping those the recovered board already holds.
            b = BoardState.Fresh();
            Salvage(p, raw, b);
            // Removing the key stops the next Save from copying the broken text into the backup
            // slot.
            d.Remove(SaveKey);
            Plugin.Log?.LogWarning("Skill board: the saved board did not read; its gems go to the delivery queue, the record is kept as pt.gb.broken");
            return b;
        }

        static void Salvage(Player p, string raw, BoardState kept) {
            // The seen set starts with the kept board's instance ids. Each id is therefore queued
            // at most once, and never when the board already holds it.
            var seen = new HashSet<string>(kept.Cells.Values.Select(g => g.Iid));
            // The pattern matches tokens of lowercase letters or hyphens, sixteen hex digits and
            // one digit, joined by '~'.
            foreach (Match m in Regex.Matches(raw, "([a-z\\-]+)~([0-9a-f]{16})~(\\d)")) {
                GemInstance g = GemInstance.Parse(m.Value);
                if (g != null && seen.Add(g.Iid)) {
                    Queue(p, "gem:" + g.Raw);
                }
            }
        }

        static void Save() {
            Player p = Player.m_localPlayer;
            // Writes nothing for a player other than the owner, or with no state loaded.
            if (p == null || p != owner || state == null) {
                return;
            }
            state.Revision++;
            // The text being replaced is kept as the backup before the new text is written. This
            // backup is what Load falls back to.
            if (p.m_customData.TryGetValue(SaveKey, out string old) && !string.IsNullOrEmpty(old)) {
                p.m_customData[BackupKey] = old;
            }
            p.m_customData[SaveKey] = state.Serialize();
            Invalidate();
            GemRuntime.SchemeChanged();
        }

        // A delivery queue that empties into the bag when there is room: gem items and catalogue items.
        public static void Queue(Player p, string entry) {
            // The entries are joined by '|'. Deliver reads "gem:" entries and "item:" entries of
            // the form prefab[:stack[:quality]].
            if (p?.m_customData == null || string.IsNullOrEmpty(entry)) {
                return;
            }
            p.m_customData.TryGetValue(QueueKey, out string q);
            p.m_customData[QueueKey] = string.IsNullOrEmpty(q) ? entry : q + "|" + entry;
        }

        public static int Queued(Player p) {
            // The number of '|'-separated entries; zero when the key is missing or empty.
            return p?.m_customData != null && p.m_customData.TryGetValue(QueueKey, out string q) &&
                !string.IsNullOrEmpty(q) ? q.Split('|').Length : 0;
        }

        static void Deliver(Player p) {
            if (p?.m_customData == null || !p.m_customData.TryGetValue(QueueKey, out string q) || string.IsNullOrEmpty(q)) {
                return;
            }
            Inventory inv = p.GetInventory();
            if (inv == null) {
                return;
            }
            var left = new List<string>();
            int got = 0;
            // An entry that yields no item is not added to the list of entries kept for later.
            foreach (string raw in q.Split('|')) {
                ItemDrop.ItemData item = null;
                if (raw.StartsWith("gem:")) {
                    item = GemItems.ItemOf(GemInstance.Parse(raw.Substring(4)));
                } else if (raw.StartsWith("item:")) {
                    string[] p2 = raw.Substring(5).Split(':');
                    var prefab = ObjectDB.instance?.GetItemPrefab(p2[0]);
                    var drop = prefab?.GetComponent<ItemDrop>();
                    if (drop != null) {
                        item = drop.m_itemData.Clone();
                        item.m_dropPrefab = prefab;
                        // The stack is clamped to 1 through the prefab's maximum stack, so
                        // "item:X:50" with a maximum of 20 gives 20. A missing or unreadable
                        // number gives 1. Quality works the same way.
                        item.m_stack = p2.Length > 1 && int.TryParse(p2[1], out int st)
                            ? Mathf.Clamp(st, 1, item.m_shared.m_maxStackSize) : 1;
                        item.m_quality = p2.Length > 2 && int.TryParse(p2[2], out int qu)
                            ? Mathf.Clamp(qu, 1, item.m_shared.m_maxQuality) : 1;
                    }
                }
                if (item == null) {
                    continue;
                }
                // If either the room check or the add fails, the entry stays queued for the next
                // try.
                if (!inv.CanAddItem(item, item.m_stack) || !inv.AddItem(item)) {
                    left.Add(raw);
                } else {
                    got++;
                }
            }
            // An empty remainder removes the key, so Queued reports zero.
            if (left.Count == 0) {
                p.m_customData.Remove(QueueKey);
            } else {
                p.m_customData[QueueKey] = string.Join("|", left.ToArray());
            }
            if (got > 0) {
                p.Message(MessageHud.MessageType.TopLeft, string.Format(L.Id("gem.delivered", "Skill board: {0} items delivered to the bag"), got));
            }
        }

        /// <summary>
        /// Applies the owner's reservation again whenever the reserved amount changes.
        /// </summary>
        static void Settle(Player p) {
            // Acts only for the owner with a loaded board. Reading Scheme here also resolves the
            // board again if it is dirty.
            if (state == null || owner != p) {
                return;
            }
            float r = Scheme.Reserved;
            if (Mathf.Approximately(r, applied)) {
                return;
            }
            applied = r;
            MinionReserve.Apply(p);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        static class Tick {
            /// <summary>
            /// Runs only for the local player. The queue is tried every three seconds, and the
            /// reservation is checked every frame. Exceptions are reported and not rethrown, so a
            /// failure here does not break Player.Update.
            /// </summary>
            static void Postfix(Player __instance) {
                if (__instance != Player.m_localPlayer) {
                    return;
                }
                try {
                    if (Time.time >= nextDeliver) {
                        nextDeliver = Time.time + 3f;
                        Ensure();
                        Deliver(__instance);
                    }
                    Settle(__instance);
                } catch (Exception e) {
                    Guard.Report("gems: delivery", e);
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static class Spawn {
            static void Postfix(Player __instance) {
                if (__instance == Player.m_localPlayer) {
                    // Clearing the owner makes Ensure reload from the player's data, even when the
                    // same Player object spawns again.
                    GemPlayer.owner = null;
                    GemPlayer.Ensure();
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        static class Exit {
            static void Prefix() {
                // Clearing the owner and state makes the next session load its own board. The eitr
                // figures reset to zero until HoldFrom sets them again.
                GemPlayer.owner = null;
                GemPlayer.state = null;
                GemPlayer.scheme = null;
                GemPlayer.RawMaxEitr = 0f;
                GemPlayer.FullMaxEitr = 0f;
                GemPlayer.applied = 0f;
            }
        }

        static string Refuse(string why) {
            // Shows the reason in the centre of the screen and returns it, so callers can return
            // the refusal directly.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, why);
            return why;
        }

        // A change that leaves an area without its capacity, or an effect without the maximum eitr the gem asks for,
        // is refused whole, with the reason. Removing a piece never refuses.
        static string Validate(BoardState now, BoardState next) {
            // Capacity refuses only when the new board is over capacity and its usage has not
            // fallen by more than 0.001. For example, with a capacity of 10, going from 12 used to
            // 11 is allowed, but staying at 12 is refused.
            Scheme after = ResolveNow(next);
            Scheme before = ResolveNow(now);
            if (after.OverCapacity && after.CapacityUsed > before.CapacityUsed - 0.001f) {
                return string.Format(L.Id("gem.refuse.capacity", "Not enough capacity: {0} of {1}"),
                    Mathf.CeilToInt(after.CapacityUsed), Mathf.FloorToInt(after.Capacity));
            }
            foreach (Node n in after.Nodes.Values) {
                if (n.State != NodeState.Suspended) {
                    continue;
                }
                // A suspended node is refused if its cell was not suspended before, or now holds a
                // different gem. A node that was already suspended with the same gem passes.
                if (!before.Nodes.TryGetValue(n.Cell.Id, out Node was) ||
                    was.State != NodeState.Suspended || was.Gem.Iid != n.Gem.Iid) {
                    return string.Format(L.Id("gem.refuse.eitr", "Not enough maximum eitr for {0}: it reserves {1}"),
                        GemCatalog.Name(n.Def), Mathf.CeilToInt(n.Reserve));
                }
            }
            return null;
        }

        public static bool Seen(string request) => request != null && State.Receipts.Contains(request);

        /// <summary>
        /// A request id already recorded in the receipts returns success without charging again.
        /// This step edits the current state in place, without Validate, and then saves.
        /// </summary>
        public static string Unlock(string cellId, string requestId) {
            Player p = Player.m_localPlayer;
            BoardState before = State;
            if (p == null) {
                return "no player";
            }
            if (Seen(requestId)) {
                return null;
            }
            if (GemBoard.CellOf(cellId) == null) {
                return Refuse(L.Id("gem.refuse.no-cell", "No such cell"));
            }
            if (before.IsOpen(cellId)) {
                return Refuse(L.Id("gem.refuse.open", "The cell is already open"));
            }
            Inventory inv = p.GetInventory();
            // One chisel is taken from the first stack found in the bag.
            ItemDrop.ItemData chisel = inv?.GetAllItems().FirstOrDefault(GemItems.IsChisel);
            if (chisel == null) {
                return Refuse(L.Id("gem.refuse.no-chisel", "No Awakening Chisel in the bag"));
            }
            inv.RemoveItem(chisel, 1);
            before.Unlocked.Add(cellId);
            if (requestId != null) {
                before.Receipts.Add(requestId);
            }
            Save();
            UI.JewelSfx.Place();
            return null;
        }

        /// <summary>How many Awakening Chisels the player carries right now.</summary>
        public static int Chisels(Player p) {
            Inventory inv = p?.GetInventory();
            return inv == null ? 0 : inv.GetAllItems().Where(GemItems.IsChisel).Sum(i => i.m_stack);
        }

        /// <summary>
        /// Checks the bag, the gem, the cell and uniqueness. It then validates a copy with the gem
        /// in place and any input choice for the cell cleared.
        /// </summary>
        public static string Insert(ItemDrop.ItemData item, string cellId) {
            Player p = Player.m_localPlayer;
            BoardState before = State;
            if (p == null || item == null) {
                return "no item";
            }
            Inventory inv = p.GetInventory();
            if (inv == null || !inv.ContainsItem(item)) {
                return Refuse(L.Id("gem.refuse.not-in-bag", "The gem is not in the bag"));
            }
            GemInstance put = GemItems.InstanceOf(item);
            if (put == null) {
                return Refuse(L.Id("gem.refuse.not-gem", "Only skill gems go on the board"));
            }
            if (GemBoard.CellOf(cellId) == null || !before.IsOpen(cellId)) {
                return Refuse(L.Id("gem.refuse.locked", "The cell is locked: a Awakening Chisel opens it"));
            }
            // Refused when the same instance id is anywhere on the board, including the target
            // cell.
            if (before.Cells.Values.Any(x => x.Iid == put.Iid)) {
                return Refuse(L.Id("gem.refuse.same", "This gem is already on the board"));
            }
            BoardState next = before.Copy();
            GemInstance was = next.At(cellId);
            next.Cells[cellId] = put;
            next.Input.Remove(cellId);
            string refusal = Validate(before, next);
            if (refusal != null) {
                return Refuse(refusal);
            }
            // The gem leaves the bag only after validation passes. A gem it replaces goes back to
            // the bag, or to the queue if it cannot be added.
            inv.RemoveItem(item);
            if (was != null) {
                ItemDrop.ItemData back = GemItems.ItemOf(was);
                if (back == null || !inv.AddItem(back)) {
                    Queue(p, "gem:" + was.Raw);
                }
            }
            Adopt(next);
            UI.JewelSfx.Place();
            return null;
        }

        public static string Remove(string cellId) {
            Player p = Player.m_localPlayer;
            BoardState before = State;
            GemInstance was = before.At(cellId);
            if (p == null || was == null) {
                return "empty";
            }
            // Spores.InCombat decides the combat check.
            if (Spores.InCombat(p)) {
                return Refuse(L.Id("gem.refuse.combat", "Gems leave the board only out of combat"));
            }
            ItemDrop.ItemData back = GemItems.ItemOf(was);
            Inventory inv = p.GetInventory();
            // Room is checked first. The add is checked again before the board changes, so a
            // failed add leaves the board untouched.
            if (back == null || inv == null || !inv.CanAddItem(back, 1)) {
                return Refuse(L.Id("gem.refuse.bag-full", "No room in the bag"));
            }
            BoardState next = before.Copy();
            next.Cells.Remove(cellId);
            next.Input.Remove(cellId);
            next.On.Remove(cellId);
            if (!inv.AddItem(back)) {
                return Refuse(L.Id("gem.refuse.bag-full", "No room in the bag"));
            }
            Adopt(next);
            UI.JewelSfx.Place();
            return null;
        }

        /// <summary>Clears whatever the cell holds without returning it to the bag.</summary>
        public static bool Released(string cellId) {
            // The cell is cleared without going to the bag, without validation and without a
            // sound.
            BoardState before = State;
            if (before.At(cellId) == null) {
                return false;
            }
            BoardState next = before.Copy();
            next.Cells.Remove(cellId);
            next.Input.Remove(cellId);
            next.On.Remove(cellId);
            Adopt(next);
            return true;
        }

        public static string Move(string from, string to) {
            BoardState before = State;
            // Moving a cell onto itself does nothing and reports success.
            if (from == to) {
                return null;
            }
            // A move is refused if the source is empty or the target is missing or locked.
            if (before.At(from) == null || GemBoard.CellOf(to) == null || !before.IsOpen(to)) {
                return Refuse(L.Id("gem.refuse.locked", "The cell is locked: a Awakening Chisel opens it"));
            }
            BoardState next = before.Copy();
            // Whatever sits on the target swaps into the source; if the target is empty, the
            // source is left empty.
            GemInstance a = next.At(from);
            GemInstance b = next.At(to);
            next.Cells[to] = a;
            if (b != null) {
                next.Cells[from] = b;
            } else {
                next.Cells.Remove(from);
            }
            // The switched-on state travels with the gems it belongs to.
            bool wasOn = next.On.Remove(from);
            bool hadOn = next.On.Remove(to);
            if (wasOn) {
                next.On.Add(to);
            }
            if (hadOn) {
                next.On.Add(from);
            }
            // Both cells lose their chosen input, because the neighbours feeding them change with
            // the move.
            next.Input.Remove(from);
            next.Input.Remove(to);
            string refusal = Validate(before, next);
            if (refusal != null) {
                return Refuse(refusal);
            }
            Adopt(next);
            UI.JewelSfx.Place();
            return null;
        }

        public static string Toggle(string cellId) {
            BoardState before = State;
            GemInstance g = before.At(cellId);
            // Only auras can be switched.
            if (g == null || !g.Def.IsAura) {
                return "not an aura";
            }
            BoardState next = before.Copy();
            if (!next.On.Remove(cellId)) {
                next.On.Add(cellId);
            }
            // Validation runs only when switching on, so switching off is never refused.
            if (next.On.Contains(cellId)) {
                string refusal = Validate(before, next);
                if (refusal != null) {
                    return Refuse(refusal);
                }
            }
            Adopt(next);
            return null;
        }

        /// <summary>How many neighbouring sources can feed an effect.</summary>
        public static int InputOptions(string effectCell) {
            // Counts the neighbouring cells that NextInput would cycle through: gems that
            // GemBoard.WhyNotFeed allows, or malice sources next to a curse.
            Scheme sc = Scheme;
            if (!sc.Nodes.TryGetValue(effectCell, out Node effect) || effect.Def.Role != Role.Effect) {
                return 0;
            }
            int n = 0;
            foreach (Cell c in GemBoard.Neighbours(effect.Cell)) {
                if (sc.Nodes.TryGetValue(c.Id, out Node src) &&
                    ((src.Def.Role == Role.Gem && GemBoard.WhyNotFeed(src.Def, effect.Def) == null) ||
                     (src.Def.Malice && effect.Def.IsCurse))) {
                    n++;
                }
            }
            return n;
        }

        public static string NextInput(string effectCell) {
            Scheme sc = Scheme;
            if (!sc.Nodes.TryGetValue(effectCell, out Node effect) || effect.Def.Role != Role.Effect) {
                return "not an effect";
            }
            var options = new List<string>();
            foreach (Cell c in GemBoard.Neighbours(effect.Cell)) {
                if (sc.Nodes.TryGetValue(c.Id, out Node src) &&
                    ((src.Def.Role == Role.Gem && GemBoard.WhyNotFeed(src.Def, effect.Def) == null) ||
                     (src.Def.Malice && effect.Def.IsCurse))) {
                    options.Add(c.Id);
                }
            }
            // With fewer than two options there is nothing to choose, so nothing changes.
            if (options.Count < 2) {
                return null;
            }
            // Sorting by ordinal gives a stable order. If no input is set, the index is -1, so the
            // first option is taken. For example, with options [a, b, c], b moves to c and c wraps
            // to a.
            options.Sort(StringComparer.Ordinal);
            int at = effect.Input != null ? options.IndexOf(effect.Input.Cell.Id) : -1;
            BoardState next = State.Copy();
            next.Input[effectCell] = options[(at + 1) % options.Count];
            Adopt(next);
            return null;
        }

        static void Adopt(BoardState next) {
            state = next;
            // Every edit that goes through Adopt is saved at once, which also marks the scheme
            // dirty and notifies the runtime.
            Save();
        }

        internal static void TestSet(BoardState b) {
            Ensure();
            // A null board is replaced by a fresh one before saving.
            state = b ?? BoardState.Fresh();
            Save();
        }

        /// <summary>The saved text of the board, straight from the local player's data.</summary>
        internal static string Raw =>
            Player.m_localPlayer?.m_customData != null && Player.m_localPlayer.m_customData.TryGetValue(SaveKey, out string s) ? s : null;

        /// <summary>
        /// Raises the rank of the gem on a cell by one, up to five.
        /// </summary>
        public static void RaiseOnBoard(string cell) {
            // Edits a copy and saves it. The rank is clamped to 1–5, so rank 5 stays 5 but is
            // still saved, and rank 0 becomes 1.
            BoardState next = State.Copy();
            GemInstance g = next.At(cell);
            if (g == null) {
                return;
            }
            g.Rank = Mathf.Clamp(g.Rank + 1, 1, 5);
            Adopt(next);
        }

        /// <summary>Places a gem in the first open free cell, in board order.</summary>
        public static string QuickPlace(ItemDrop.ItemData item) {
            // Takes the first open, empty cell in GemBoard.Cells order. If Insert refuses there,
            // no other cell is tried.
            foreach (Cell c in GemBoard.Cells) {
                if (State.IsOpen(c.Id) && State.At(c.Id) == null) {
                    return Insert(item, c.Id);
                }
            }
            return Refuse(L.Id("gem.refuse.no-free", "No free open cell on the board"));
        }

        // The owner's maximum eitr left before the board's reservation, and the whole of it.
        public static float RawMaxEitr { get; private set; }
        public static float FullMaxEitr { get; private set; }

        /// <summary>
        /// Each figure is stored only when it moved by more than 0.01, and any change marks the
        /// board dirty for the next Scheme read. The return value comes from Reservation.Left,
        /// given the eitr left and the current reservation.
        /// </summary>
        internal static float HoldFrom(float full, float left) {
            if (Mathf.Abs(RawMaxEitr - left) > 0.01f) {
                RawMaxEitr = left;
                dirty = true;
            }
            if (Mathf.Abs(FullMaxEitr - full) > 0.01f) {
                FullMaxEitr = full;
                dirty = true;
            }
            return Reservation.Left(left, ReservedNow);
        }
    }
}
