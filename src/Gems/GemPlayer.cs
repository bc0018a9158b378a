/*
 * Keeps the local character's skill-gem board in static memory, loads it lazily from the player's
 * custom data and writes it back with a revision number and a backup copy. Every edit follows the
 * same path: copy the live board, change the copy, check it with Validate against the scheme it
 * would resolve to, then hand it to Adopt, which swaps it in and calls Save. The resolved scheme
 * is cached and rebuilt only after something sets the dirty flag. Ensure must run before the board
 * is used, and Save refuses to write until the character's own record has been read. Harmony
 * patches reset the state when player data loads, on spawn and on shutdown, and every frame they
 * deliver queued items and sync grants and the eitr reservation.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

// Skill gems: the player's per-character board and the gems on it.
namespace PassiveTree.Gems
{
    /// <summary>The character's board: where his gems are.</summary>
    public static class GemPlayer
    {
        /// <summary>The saved key of the board.</summary>
        public const string SaveKey = "pt.gb";
        /// <summary>The version before it, kept aside so that a record that fails to
        /// read is not merely discarded.</summary>
        public const string BackupKey = "pt.gb.bak";
        /// <summary>A record that did not read: kept instead of being written over,
        /// so that whatever was on it can still be found.</summary>
        public const string BrokenKey = "pt.gb.broken";

        /// <summary>Items waiting for room in the bag.</summary>
        public const string QueueKey = "pt.gb.queue";

        /// <summary>The live board, replaced whole at every change.</summary>
        static BoardState state;
        /// <summary>The character the record was read for.</summary>
        static Player owner;
        /// <summary>What the record makes of itself. Recomputed when the board or the
        /// character's eitr changes.</summary>
        static Scheme scheme;
        /// <summary>How many times the scheme was read while a board was being resolved.</summary>
        internal static int ReadInResolve;
        /// <summary>True until the character's own record has been read. Nothing is
        /// written while it is the case, or the board saved a moment before would be
        /// replaced by an empty one.</summary>
        static bool provisional;
        /// <summary>The player whose saved data has been read.</summary>
        static Player readFor;
        /// <summary>
        /// Set once the first refused early write has been logged, so the warning and its stack
        /// trace appear once per data read; DataRead clears it again.
        /// </summary>
        static bool earlyWriteSaid;
        /// <summary>When the delivery queue is tried next.</summary>
        static float nextDeliver;

        /// <summary>While set, gems may leave the board in combat.</summary>
        internal static bool CombatLockOff;
        /// <summary>Saves refused because the saved record held a newer revision.</summary>
        internal static int StaleRefused;
        /// <summary>The reservation last applied to the character.</summary>
        static float applied;

        /// <summary>Bumps whenever the board changes, so that the UI refreshes. Cheap:
        /// the UI tracks one number instead of comparing two serialized strings 60
        /// times a second.</summary>
        public static int Changes { get; private set; }

        /// <summary>Maximum eitr of the character without anything the board holds back.</summary>
        public static float RawMaxEitr { get; private set; }

        /// <summary>The character's full maximum eitr, as last reported.</summary>
        public static float FullMaxEitr { get; private set; }

        /// <summary>The character's board. Never null.</summary>
        public static BoardState State
        {
            // Ensure runs on every read, so a change of local character swaps in that character's
            // board before any caller can see the previous one.
            get { Ensure(); return state; }
        }

        /// <summary>What the board makes of itself right now, recomputed only when
        /// something it depends on has changed.</summary>
        public static Scheme Scheme
        {
            get
            {
                // GemBoard.Resolving is non-null while a board is being resolved. The dirty flag
                // is cleared only after ResolveNow returns, so falling through here would start
                // another resolution from inside the current one.
                var reading = GemBoard.Resolving;
                if (reading != null)
                {
                    // Every such read is counted. The error and its stack trace are logged only on
                    // the first one, and nothing shown resets readInResolveSaid.
                    ReadInResolve++;
                    if (!readInResolveSaid)
                    {
                        readInResolveSaid = true;
                        Plugin.Log?.LogError("Skill board: the scheme was read while a board is being " +
                            "resolved - the scheme being made is used\n" +
                            new System.Diagnostics.StackTrace(1, false));
                    }
                    return reading;
                }
                // With the system off, GemSystem.None is returned and the cache is neither filled
                // nor cleared.
                if (!GemSystem.On) return GemSystem.None;
                // A preview from the lens comes before the cached scheme.
                var preview = SkillLens.Scheme;
                if (preview != null) return preview;
                Ensure();
                // The cache is rebuilt lazily. Invalidate, Ensure and HoldFrom only set dirty, so
                // two saves in one frame followed by one read cost a single ResolveNow.
                if (dirty || scheme == null) { scheme = ResolveNow(state); dirty = false; }
                return scheme;
            }
        }
        static bool readInResolveSaid;

        /// <summary>The eitr the board reserves right now, for the local character only.</summary>
        public static float ReservedNow
        {
            get
            {
                // Reads the cached field, not the Scheme property, so it never starts a
                // resolution. It gives 0 until something has read Scheme, and also while owner is
                // another player or null, as it is on a provisional board.
                if (!GemSystem.On || scheme == null || owner != Player.m_localPlayer) return 0f;
                return scheme.Reserved;
            }
        }

        /// <summary>
        /// Marks the scheme for recomputation and bumps Changes so the UI redraws. Save calls it
        /// after every write.
        /// </summary>
        public static void Invalidate() { dirty = true; Changes++; }

        /// <summary>True when the character's own record has been read, so that a
        /// save written now cannot replace it with an empty board.</summary>
        internal static bool Readable(Player p) =>
            p != null && (p == readFor || (p.m_customData != null && p.m_customData.ContainsKey(SaveKey)));

        /// <summary>
        /// Has three outcomes. It keeps the cached board when the local player is still the owner.
        /// It stands in an empty provisional board when that player's record has not been read yet.
        /// Otherwise it loads the record. For example, after DataRead.Postfix has set readFor to p
        /// and cleared state, the next call reaches Load(p).
        /// </summary>
        static void Ensure()
        {
            var p = Player.m_localPlayer;
            // Fast path. It also matches when there is no player and the board is a fresh one,
            // since owner is null then.
            if (p == owner && state != null) return;
            // Readable is true once DataRead has marked this player, or when the custom data
            // already holds SaveKey. Before that, loading would only ever yield an empty board.
            if (p != null && !Readable(p))
            {
                // Not read for this character yet: an empty, provisional board
                // stands in until it is.
                if (!provisional || state == null)
                {
                    owner = null; state = BoardState.Fresh(); provisional = true;
                    dirty = true; Changes++;
                }
                return;
            }
            provisional = false;
            // With no local player, for example after shutdown, the board is a fresh one that Save
            // never writes, because Save needs a player.
            owner = p; state = p != null ? Load(p) : BoardState.Fresh();
            // A different board must not keep answering from the previous
            // character's scheme.
            dirty = true; Changes++;
        }

        /// <summary>The board's capacity: from the points the character has earned,
        /// plus the board's own flat capacity, through the board capacity stat.</summary>
        public static float Capacity()
        {
            // Starts from GemBoard.CapacityOf with the earned points, or 0 with no progress. Adds
            // the flat capacity of skill-board stats and passes the sum through the
            // SkillBoardCapacity stat. The result is clamped at 0 and floored.
            var p = Progress.Current;
            var ps = p?.Stats;
            var total = GemBoard.CapacityOf(p?.EarnedPoints ?? 0, 0f);
            if (ps == null) return total;
            var flat = ps.Flat(Stat.CapacityFlat, Subjects.Of(Subject.SkillBoard).Require(Subject.SkillBoard, Subject.None));
            // The 0.001 keeps float error from losing a whole point. For example, if Apply returns
            // 7.9996, the floor of 8.0006 is 8, not 7.
            return Mathf.Floor(Mathf.Max(0f, ps.Apply(Stat.SkillBoardCapacity, total + flat)) + 0.001f);
        }

        static float Efficiency()
        {
            var p = Progress.Current;
            // A missing stat counts as 0, and anything above 0.75 is held at 0.75. For example, a
            // stat of 0.9 gives 0.75.
            return Mathf.Clamp(p?.Stats?.Get(Stat.ReservationEfficiencyPct) ?? 0f, 0f, 0.75f);
        }

        /// <summary>The one place the scheme is computed, so that the cache, the UI
        /// preview of a proposed board and the combat read all agree.</summary>
        public static Scheme ResolveNow(BoardState b) =>
            GemBoard.Resolve(b, Capacity(), RawMaxEitr, Efficiency(), FullMaxEitr);

        /// <summary>
        /// A missing or empty record gives a fresh board. A record that parses has its sealed cells
        /// released. A record that does not parse is kept aside, and the board falls back to the
        /// backup or to a fresh one.
        /// </summary>
        static BoardState Load(Player p)
        {
            var cd = p.m_customData;
            if (cd == null || !cd.TryGetValue(SaveKey, out var raw) || string.IsNullOrEmpty(raw))
                return BoardState.Fresh();
            var b = BoardState.Parse(raw);
            if (b != null)
            {
                // When anything was released, the record is rewritten at once with the previous
                // text as backup. The revision is not bumped here.
                if (ReleaseSealed(p, b))
                {
                    // The predecessor is kept too, so that a record released
                    // by mistake survives one step.
                    cd[BackupKey] = raw;
                    cd[SaveKey] = b.Serialize();
                }
                return b;
            }

            // A record that is corrupted must not be written over: the previous
            // version is used when one is readable, and the gems of the broken
            // record go to the delivery queue.
            cd[BrokenKey] = raw;
            // The backup is read before anything replaces it. BrokenKey is overwritten each time a
            // broken record is read, and SaveKey is then rewritten with the board it falls back to,
            // so the same broken text is salvaged only once.
            if (cd.TryGetValue(BackupKey, out var prev) &&
                (b = BoardState.Parse(prev)) != null)
            {
                Plugin.Log?.LogWarning("Skill board: the saved board did not read; the previous version is used, the broken record is kept as " + BrokenKey);
                // Queues only the gems whose instance id the backup board lacks, so a gem on both
                // boards is not handed back twice.
                Salvage(p, raw, b);
                cd[SaveKey] = b.Serialize();
                return b;
            }
            // With no readable backup, every gem found in the broken text goes to the queue.
            b = BoardState.Fresh();
            Salvage(p, raw, b);
            cd[SaveKey] = b.Serialize();
            Plugin.Log?.LogWarning("Skill board: the saved board did not read; its gems go to the delivery queue, the record is kept as " + BrokenKey);
            return b;
        }

        /// <summary>Closes sealed cells: a gem standing in one is taken off the
        /// board - a granted gem back to its home cell, any other to the delivery
        /// queue - and inputs pointing at it are dropped.</summary>
        static bool ReleaseSealed(Player p, BoardState b)
        {
            // freed counts unlocks removed and items counts gems sent to the queue. Both appear
            // only in the log line.
            bool changed = false;
            int freed = 0, items = 0;
            foreach (var c in GemBoard.Cells)
            {
                if (!c.Sealed) continue;
                if (b.Unlocked.Remove(c.Id)) { freed++; changed = true; }
                var g = b.At(c.Id);
                if (g != null)
                {
                    b.Cells.Remove(c.Id);
                    changed = true;
                    // A granted gem is never queued: it is put back on its home cell in the same
                    // board.
                    if (g.Def.IsGranted)
                        b.Cells[GemBoard.HomeOf(g)] = g;    // back to its home cell
                    else
                    {
                        Queue(p, "gem:" + g.Raw);
                        items++;
                    }
                }
                // The non-short-circuit | makes both the Input and the On entry of the cell go,
                // even when the first removal succeeds. The loop below copies the Input keys
                // first, because it removes entries while walking them.
                if (b.Input.Remove(c.Id) | b.On.Remove(c.Id)) changed = true;
                // And inputs that were pointing at it.
                foreach (var key in new List<string>(b.Input.Keys))
                    if (b.Input[key] == c.Id) { b.Input.Remove(key); changed = true; }
            }
            if (changed) Plugin.Log?.LogInfo(string.Format("Skill board: sealed cells closed {0}, gems to the bag {1}", freed, items));
            // True tells Load that the board differs from the saved text and must be rewritten.
            return changed;
        }

        /// <summary>
        /// What a broken record still holds: the gems on it that the board it
        /// degrades to does not. <paramref name="raw"/> is the text exactly as it was read.
        /// </summary>
        static void Salvage(Player p, string raw, BoardState kept)
        {
            // Seeded with the gems the kept board already has. Adding each new match below also
            // drops repeats within the broken text.
            var have = new HashSet<string>();
            foreach (var g in kept.Cells.Values) have.Add(g.Iid);
            // Matches each gem-shaped run of text anywhere in the record: a lowercase id, "~",
            // sixteen hex digits, "~", one digit. This works however the surrounding structure
            // broke.
            foreach (System.Text.RegularExpressions.Match m in
                System.Text.RegularExpressions.Regex.Matches(raw, "([a-z0-9\\.\\-]+)~([0-9a-f]{16})~(\\d)"))
            {
                // A match that GemInstance.Parse rejects is skipped. Each accepted one is queued
                // as "gem:" plus its Raw form, which Deliver understands.
                var g = GemInstance.Parse(m.Value);
                if (g != null && !have.Contains(g.Iid)) { have.Add(g.Iid); Queue(p, "gem:" + g.Raw); }
            }
        }

        /// <summary>
        /// Steps run in this order: the provisional guard, the owner guard, the stale check, the
        /// backup, the revision bump, the write, then the refresh.
        /// </summary>
        static void Save()
        {
            var p = Player.m_localPlayer;
            if (provisional && p != null)
            {
                if (!earlyWriteSaid)
                {
                    earlyWriteSaid = true;
                    Plugin.Log?.LogWarning("Skill board: a write before the character's data was read - skipped\n" +
                        new System.Diagnostics.StackTrace(1, false));
                }
                return;
            }
            // Only the owner's board is written, so a board held for another character never lands
            // on this one.
            if (p == null || p != owner || state == null) return;
            // If the saved record holds a newer revision than the one in
            // memory, the memory is stale: it is read again and nothing is
            // written over.
            if (p.m_customData.TryGetValue(SaveKey, out var disk) && !string.IsNullOrEmpty(disk))
            {
                var onDisk = BoardState.Parse(disk);
                // For example, memory at revision 4 and a record at revision 5 means the in-memory
                // board is discarded and the record is read again.
                if (onDisk != null && onDisk.Revision > state.Revision)
                {
                    StaleRefused++;
                    Plugin.Log?.LogWarning("Skill board: a newer saved board (revision " +
                        onDisk.Revision + ") than the one in memory (" + state.Revision +
                        ") - not written over, read again\n" + new System.Diagnostics.StackTrace(1, false));
                    // The stale board is serialized before it is dropped, so its gems can be
                    // compared with the reloaded board.
                    var mine = state.Serialize();
                    // Clearing both owner and state forces Ensure past its fast path and into Load
                    // for this player.
                    owner = null; state = null; Ensure();
                    // Gems only the stale memory held go to the delivery queue.
                    if (state != null && owner == p)
                        Salvage(p, mine, state);
                    Invalidate();
                    GemRuntime.SchemeChanged();
                    return;
                }
                // The record on file becomes the backup whenever it is not newer, even when it
                // does not parse.
                p.m_customData[BackupKey] = disk;
            }
            // Every write raises the revision by one. Memory at 5 writes 6, so any copy still held
            // at 5 is later refused as stale.
            state.Revision++;
            p.m_customData[SaveKey] = state.Serialize();
            Invalidate();
            GemRuntime.SchemeChanged();
        }

        /// <summary>
        /// Parks an entry until the bag has room for it.
        /// </summary>
        public static void Queue(Player p, string entry)
        {
            // Entries are joined with "|" in arrival order. Null players, missing data and empty
            // entries are ignored, and nothing is de-duplicated.
            if (p?.m_customData == null || string.IsNullOrEmpty(entry)) return;
            p.m_customData.TryGetValue(QueueKey, out var cur);
            p.m_customData[QueueKey] = string.IsNullOrEmpty(cur) ? entry : cur + "|" + entry;
        }

        public static int Queued(Player p)
        {
            if (p?.m_customData == null || !p.m_customData.TryGetValue(QueueKey, out var cur) || string.IsNullOrEmpty(cur)) return 0;
            // Counts by splitting on "|", so "a|b" gives 2.
            return cur.Split('|').Length;
        }

        /// <summary>
        /// Delivers what is waiting in the queue: gems and bag items that had no
        /// place when they were handed back. Waits for real bag room - a full bag
        /// means keep trying, not delete.
        /// </summary>
        static void Deliver(Player p)
        {
            // Runs the queue in order. Entries that fit go into the bag, and entries that do not
            // fit stay, in the same order.
            if (p?.m_customData == null || !p.m_customData.TryGetValue(QueueKey, out var raw) || string.IsNullOrEmpty(raw)) return;
            var inv = p.GetInventory();
            if (inv == null) return;
            var keep = new List<string>();
            int delivered = 0;
            foreach (var e in raw.Split('|'))
            {
                ItemDrop.ItemData it = null;
                // "gem:" entries are rebuilt through GemItems from the gem text after the prefix.
                if (e.StartsWith("gem:"))
                    it = GemItems.ItemOf(GemInstance.Parse(e.Substring(4)));
                else if (e.StartsWith("item:"))
                {
                    // id:stack:quality
                    var f2 = e.Substring(5).Split(':');
                    // The first field is the prefab name. If ObjectDB is not ready or the name is
                    // unknown, no item is made.
                    var prefab = ObjectDB.instance?.GetItemPrefab(f2[0]);
                    var drop = prefab?.GetComponent<ItemDrop>();
                    if (drop != null)
                    {
                        it = drop.m_itemData.Clone();
                        it.m_dropPrefab = prefab;
                        // Back exactly as it was taken.
                        it.m_stack = f2.Length > 1 && int.TryParse(f2[1], out var bS)
                            ? Mathf.Clamp(bS, 1, it.m_shared.m_maxStackSize) : 1;
                        // Stack and quality default to 1 when missing or not numeric, and are
                        // clamped to the item's shared maxima. A stack of 50 with a maximum of 20
                        // comes back as 20.
                        it.m_quality = f2.Length > 2 && int.TryParse(f2[2], out var bQ)
                            ? Mathf.Clamp(bQ, 1, it.m_shared.m_maxQuality) : 1;
                    }
                }
                // Entries that yield no item, and chisels, are neither delivered nor kept, so they
                // leave the queue here.
                if (it == null || GemItems.IsChisel(it)) continue;
                // CanAddItem is asked first, so a full bag keeps the entry for the next try rather
                // than losing it.
                if (inv.CanAddItem(it, it.m_stack) && inv.AddItem(it)) delivered++;
                else keep.Add(e);
            }
            // The key is removed once nothing is left, so Queued then reports 0.
            if (keep.Count == 0) p.m_customData.Remove(QueueKey);
            else p.m_customData[QueueKey] = string.Join("|", keep.ToArray());
            if (delivered > 0)
                p.Message(MessageHud.MessageType.TopLeft, string.Format(L.Id("gem.delivered", "Skill board: {0} items delivered to the bag"), delivered));
        }

        /// <summary>Says WHY something was refused, to the player who asked.</summary>
        static string Refuse(string why)
        {
            // Shows the reason in the middle of the screen and returns the same text, so a caller
            // can notify and return in one step.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, why);
            return why;
        }

        /// <summary>
        /// The whole-board rule: a change that would cost more eitr or capacity than
        /// the board holds, or that makes two gems take the same action, does not
        /// happen at all. Checked against the scheme the proposal actually resolves to.
        /// </summary>
        static string Validate(BoardState now, BoardState next)
        {
            // Both boards are resolved with the same current capacity, eitr and efficiency. A
            // suspended node counts as already suspended only if the same cell held the same gem
            // instance, suspended, before. A suspended gem moved to another cell is therefore
            // refused.
            var after = ResolveNow(next);
            // Over capacity, only a strict drop in usage passes. For example, at 12 of 10 a change
            // to 11 is allowed, but staying at 12 is refused, since 12 > 11.999.
            var before = ResolveNow(now);

            // Refuses only what worsens an already-over board, so that an overfilled
            // board can still be fixed.
            if (after.OverCapacity && after.CapacityUsed > before.CapacityUsed - 0.001f)
                return string.Format(L.Id("gem.refuse.capacity", "Not enough capacity: {0} of {1}"), (int)Mathf.Ceil(after.CapacityUsed), (int)Mathf.Floor(after.Capacity));

            // Only a gem that was not already suspended the same way is refused.
            foreach (var n in after.Nodes.Values)
                if (n.State == NodeState.Suspended &&
                    !(before.Nodes.TryGetValue(n.Cell.Id, out var was) && was.State == NodeState.Suspended && was.Gem.Iid == n.Gem.Iid))
                    return string.Format(L.Id("gem.refuse.eitr", "Not enough maximum eitr for {0}: it reserves {1}"), GemCatalog.Name(n.Def), (int)Mathf.Ceil(n.Reserve));

            // Two gems that would take the same action on the same weapon may not
            // both be standing.
            var grants = new List<Node>();
            // Only nodes whose definition has OnButton are compared for clashes.
            foreach (var n in after.Nodes.Values) if (n.Def.OnButton) grants.Add(n);
            // Sorting by cell id makes the refusal name the gem in the lower cell whatever order
            // Nodes yields.
            grants.Sort((a, b) => string.Compare(a.Cell.Id, b.Cell.Id, StringComparison.Ordinal));
            for (int i = 0; i < grants.Count; i++)
                for (int j = i + 1; j < grants.Count; j++)
                    if (GemGrants.Clash(grants[i].Def, grants[j].Def))
                        return string.Format(L.Id("gem.refuse.clash", "{0} already takes over that action on these weapons"), GemCatalog.Name(grants[i].Def));
            // Null means the proposal is allowed; every caller treats null as success.
            return null;
        }

        /// <summary>True when this request id is already recorded on the board.</summary>
        public static bool Seen(string request) => request != null && State.Receipts.Contains(request);

        /// <summary>Opens a cell on behalf of a task. False when the cell is unknown,
        /// sealed or already open, or the character's record is not read yet.</summary>
        internal static bool OpenByTask(string cellId)
        {
            // While provisional, Save would skip the write and the opening would be lost once the
            // record is read, so nothing is opened.
            if (Player.m_localPlayer == null || provisional) return false;
            var b = State;
            var c = GemBoard.CellOf(cellId);
            if (c == null || c.Sealed || b.IsOpen(cellId)) return false;
            // Unlike the other edits, this changes the live board in place before Save.
            b.Unlocked.Add(cellId);
            Save();
            // Bumped here as well, because Save can return without writing and so without
            // invalidating.
            Changes++;
            return true;
        }

        /// <summary>Takes a gem out of the bag and puts it on the board.</summary>
        public static string Insert(ItemDrop.ItemData item, string cellId)
        {
            // Every check and the validation come before the bag is touched, so a refused insert
            // leaves both the bag and the board unchanged.
            var p = Player.m_localPlayer;
            var before = State;
            // Returns without a message, unlike the refusals below.
            if (p == null || item == null) return "no item";
            if (!GemSystem.On) return Refuse(GemSystem.OffWords);
            var inv = p.GetInventory();
            if (inv == null || !inv.ContainsItem(item)) return Refuse(L.Id("gem.refuse.not-in-bag", "The gem is not in the bag"));
            var g = GemItems.InstanceOf(item);
            if (g == null) return Refuse(L.Id("gem.refuse.not-gem", "Only skill gems go on the board"));
            // A home cell is refused before the lock check, whether or not it is open.
            if (GemBoard.IsHome(cellId)) return Refuse(L.Id("gem.refuse.home", "This cell belongs to a granted gem"));
            if (GemBoard.CellOf(cellId) == null || !before.IsOpen(cellId))
                return Refuse(L.Id("gem.refuse.locked2", "The cell is locked"));
            // The same gem may not exist twice anywhere on the board.
            if (System.Linq.Enumerable.Any(before.Cells.Values, x => x.Iid == g.Iid))
                return Refuse(L.Id("gem.refuse.same", "This gem is already on the board"));

            // Works on a copy so that before stays intact for Validate and for the checks above.
            var next = before.Copy();
            // prev is the gem being displaced, if any; it leaves the board when the copy is
            // adopted.
            var prev = next.At(cellId);
            next.Cells[cellId] = g;
            // Any configuration for the cell belonged to the gem that stood there.
            next.Input.Remove(cellId); next.On.Remove(cellId); next.Off.Remove(cellId);
            string refuse = Validate(before, next);
            if (refuse != null) return Refuse(refuse);

            // The gem leaves the bag only once the new board has passed validation.
            inv.RemoveItem(item);
            if (prev != null)
            {
                // A gem swapped out goes to the bag, or to the delivery queue
                // when the bag cannot take it.
                var parked = GemItems.ItemOf(prev);
                // A displaced gem that cannot be rebuilt or does not fit is parked as "gem:"+Raw
                // for Deliver to retry every few seconds.
                if (parked == null || !inv.AddItem(parked)) Queue(p, "gem:" + prev.Raw);
            }
            Adopt(next);
            JewelSfx.Place();
            return null;
        }

        /// <summary>
        /// Takes the gem out of the cell back into the bag, or back to its home
        /// cell if it was granted.
        /// </summary>
        public static string Remove(string cellId)
        {
            // An empty cell answers "empty" without a message.
            var p = Player.m_localPlayer;
            var b = State;
            var g = b.At(cellId);
            if (p == null || g == null) return "empty";
            // Gems do not leave the board mid-fight, unless CombatLockOff is set.
            if (Spores.InCombat(p) && !CombatLockOff)
                return Refuse(L.Id("gem.refuse.combat", "Gems leave the board only out of combat"));
            if (GemStarter.Pinned(g)) return Refuse(GemStarter.PinnedWhy);
            // A granted gem never goes to the bag. Away from home it is moved back through Move
            // with Move's checks; at home the call does nothing and succeeds.
            if (g.Def.IsGranted)
            {
                var home = GemBoard.HomeOf(g);
                if (cellId != home) return Move(cellId, home);
                return null;
            }
            var item = GemItems.ItemOf(g);
            var inv = p.GetInventory();
            // Room is checked before the board changes. If AddItem still fails below, the board
            // stays as it was.
            if (item == null || inv == null || !inv.CanAddItem(item, 1)) return Refuse(L.Id("gem.refuse.bag-full", "No room in the bag"));
            var commit = b.Copy();
            // All four per-cell sets are cleared, so no switch or input carries over to the next
            // gem placed here.
            commit.Cells.Remove(cellId); commit.Input.Remove(cellId); commit.On.Remove(cellId); commit.Off.Remove(cellId);
            if (!inv.AddItem(item)) return Refuse(L.Id("gem.refuse.bag-full", "No room in the bag"));
            Adopt(commit); JewelSfx.Place();
            return null;
        }

        /// <summary>Takes a gem off the board without handing it anywhere. False for
        /// an empty cell, a granted gem or a pinned one.</summary>
        public static bool Released(string cellId)
        {
            // Unlike Remove, there is no combat check, no bag and no validation: the gem only
            // leaves the board.
            var b = State;
            if (b.At(cellId) == null || b.At(cellId).Def.IsGranted || GemStarter.Pinned(b.At(cellId))) return false;
            var next = b.Copy();
            next.Cells.Remove(cellId); next.Input.Remove(cellId); next.On.Remove(cellId); next.Off.Remove(cellId);
            Adopt(next);
            return true;
        }

        /// <summary>Moves a gem to another cell, swapping with whatever stands there.</summary>
        public static string Move(string from, string to)
        {
            // Moving onto the same cell succeeds without saving.
            var b = State;
            if (from == to) return null;
            // A pinned gem on either side blocks the move, including a swap.
            if (GemStarter.Pinned(b.At(from)) || GemStarter.Pinned(b.At(to))) return Refuse(GemStarter.PinnedWhy);
            // An empty source reports the same locked message as a locked target.
            if (b.At(from) == null || GemBoard.CellOf(to) == null || !b.IsOpen(to))
                return Refuse(L.Id("gem.refuse.locked2", "The cell is locked"));
            var next = b.Copy();
            var moving = next.At(from);
            var there = next.At(to);
            // A home cell takes only its own granted gem.
            if (GemBoard.IsHome(to) && (!moving.Def.IsGranted || to != GemBoard.HomeOf(moving)))
                return Refuse(L.Id("gem.refuse.home", "This cell belongs to a granted gem"));
            // A gem leaving its home cell cannot swap, because the displaced gem would then land
            // in a home cell that takes only its own granted gem.
            if (GemBoard.IsHome(from) && there != null)
                return Refuse(L.Id("gem.refuse.taken", "That cell is taken: free it first"));
            next.Cells[to] = moving;
            if (there != null) next.Cells[from] = there;
            else next.Cells.Remove(from);
            // The on/off switches travel with their gems.
            bool onFrom = next.On.Remove(from), onTo = next.On.Remove(to);
            if (onFrom) next.On.Add(to);
            if (onTo) next.On.Add(from);
            bool offFrom = next.Off.Remove(from), offTo = next.Off.Remove(to);
            if (offFrom) next.Off.Add(to);
            if (offTo) next.Off.Add(from);
            // Chosen inputs are dropped for both cells, since they named neighbours of the old
            // positions.
            next.Input.Remove(from); next.Input.Remove(to);
            string refuse = Validate(b, next);
            if (refuse != null) return Refuse(refuse);
            Adopt(next);
            JewelSfx.Place();
            return null;
        }

        /// <summary>Turns an aura on or off. Turning it on must fit the board.</summary>
        public static string Toggle(string cellId)
        {
            // Turning an aura off is always allowed; only turning it on is validated.
            var b = State;
            var g = b.At(cellId);
            // Returns without a message when the cell holds no aura.
            if (g == null || !g.Def.IsAura) return "not an aura";
            var next = b.Copy();
            if (!next.On.Remove(cellId)) next.On.Add(cellId);
            if (next.On.Contains(cellId))
            {
                string refuse = Validate(b, next);
                if (refuse != null) return Refuse(refuse);
            }
            Adopt(next);
            return null;
        }

        /// <summary>What the cell's switch does: "aura", "meta", "effect", or null when
        /// there is nothing to switch.</summary>
        public static string SwitchKind(string cellId)
        {
            // Home cells have no switch. An effect has one only when at least one neighbour can
            // feed it.
            var g = State.At(cellId);
            if (g?.Def == null || GemBoard.IsHome(cellId)) return null;
            if (g.Def.IsAura) return "aura";
            if (g.Def.Role == Role.Meta) return "meta";
            if (g.Def.Role == Role.Effect && InputCells(cellId).Count > 0) return "effect";
            return null;
        }

        /// <summary>Flips the cell's switch: an aura on or off, a meta gem on or off,
        /// an effect through its inputs and then off.</summary>
        public static string Switch(string cellId)
        {
            // The meta and effect cases are adopted without Validate. An effect cycles off, then
            // its first input, then each next input, then off. With inputs [a,b]: off goes to a, a
            // to b, and b to off.
            switch (SwitchKind(cellId))
            {
                case "aura":
                    return Toggle(cellId);
                case "meta":
                {
                    var next = State.Copy();
                    if (!next.Off.Remove(cellId)) next.Off.Add(cellId);
                    Adopt(next);
                    JewelSfx.Place();
                    return null;
                }
                case "effect":
                {
                    var next = State.Copy();
                    var inputs = InputCells(cellId);
                    if (next.Off.Remove(cellId))
                        next.Input[cellId] = inputs[0];
                    else
                    {
                        // The current input comes from the resolved scheme, so an effect fed by
                        // default still advances. With no resolved input, at is -1 and the effect
                        // turns off.
                        int at = Scheme.Nodes.TryGetValue(cellId, out var n) && n.Input != null ? inputs.IndexOf(n.Input.Cell.Id) : -1;
                        if (at >= 0 && at + 1 < inputs.Count) next.Input[cellId] = inputs[at + 1];
                        else { next.Off.Add(cellId); next.Input.Remove(cellId); }
                    }
                    Adopt(next);
                    JewelSfx.Place();
                    return null;
                }
                default:
                    return "nothing to switch";
            }
        }

        /// <summary>True when the gem in the cell is switched off.</summary>
        public static bool IsOff(string cellId)
        {
            // Auras are off unless listed in On; every other gem is on unless listed in Off.
            var g = State.At(cellId);
            if (g?.Def == null) return false;
            if (!g.Def.IsAura) return State.Off.Contains(cellId);
            return !State.On.Contains(cellId);
        }

        /// <summary>The neighbouring cells that can feed the effect in this cell, in
        /// ordinal order.</summary>
        internal static List<string> InputCells(string effectCell)
        {
            // A neighbour counts only if it is a resolved node. It must be a meta gem that
            // WhyNotFeed accepts for this effect, or a malice or curse-host gem when the effect is
            // a curse.
            var list = new List<string>();
            var s = Scheme;
            var cell = GemBoard.CellOf(effectCell);
            var g = State.At(effectCell);
            if (cell == null || g?.Def == null || g.Def.Role != Role.Effect) return list;
            foreach (var nb in GemBoard.Neighbours(cell))
            {
                if (!s.Nodes.TryGetValue(nb.Id, out var n)) continue;
                if ((n.Def.Role == Role.Meta && GemBoard.WhyNotFeed(n.Def, g.Def) == null) ||
                    ((n.Def.Malice || n.Def.CurseHost) && g.Def.IsCurse))
                    list.Add(nb.Id);
            }
            // Ordinal order, the same order NextInput uses, so list positions mean the same thing
            // in Switch and in NextInput.
            list.Sort(StringComparer.Ordinal);
            return list;
        }

        /// <summary>How many neighbours can feed the effect in this cell.</summary>
        public static int InputOptions(string effectCell)
        {
            // Same rule as InputCells, but the effect itself must also be a resolved node,
            // otherwise the count is 0.
            var s = Scheme;
            if (!s.Nodes.TryGetValue(effectCell, out var node) || node.Def.Role != Role.Effect) return 0;
            int count = 0;
            foreach (var nb in GemBoard.Neighbours(node.Cell))
            {
                if (!s.Nodes.TryGetValue(nb.Id, out var n)) continue;
                if ((n.Def.Role == Role.Meta && GemBoard.WhyNotFeed(n.Def, node.Def) == null) ||
                    ((n.Def.Malice || n.Def.CurseHost) && node.Def.IsCurse))
                    count++;
            }
            return count;
        }

        /// <summary>Points the effect in this cell at its next possible input.</summary>
        public static string NextInput(string effectCell)
        {
            var s = Scheme;
            if (!s.Nodes.TryGetValue(effectCell, out var node) || node.Def.Role != Role.Effect) return "not an effect";
            var inputs = new List<string>();
            foreach (var nb in GemBoard.Neighbours(node.Cell))
            {
                if (!s.Nodes.TryGetValue(nb.Id, out var n)) continue;
                if ((n.Def.Role == Role.Meta && GemBoard.WhyNotFeed(n.Def, node.Def) == null) ||
                    ((n.Def.Malice || n.Def.CurseHost) && node.Def.IsCurse))
                    inputs.Add(nb.Id);
            }
            // With fewer than two options there is nothing to cycle: the board is left as it is,
            // and null reports success.
            if (inputs.Count < 2) return null;
            inputs.Sort(StringComparer.Ordinal);
            int at = node.Input != null ? inputs.IndexOf(node.Input.Cell.Id) : -1;
            var next = State.Copy();
            // Wraps around. With inputs [a,b,c], c (index 2) goes to a. No current input (-1) also
            // gives a. Off is not touched.
            next.Input[effectCell] = inputs[(at + 1) % inputs.Count];
            Adopt(next);
            return null;
        }

        /// <summary>
        /// Every edit ends here. If Save finds a newer record, the board just adopted is thrown
        /// away and its gems that the reloaded board lacks go to the queue.
        /// </summary>
        static void Adopt(BoardState next)
        {
            state = next;
            Save();
        }

        internal static void AdoptGranted(BoardState next)
        {
            // Ensure first, so the owner matches the local player; otherwise Save would skip and a
            // later Ensure would load over the granted board.
            Ensure();
            Adopt(next);
        }

        internal static void TestSet(BoardState b)
        {
            Ensure();
            // A null board becomes a fresh one.
            state = b ?? BoardState.Fresh();
            var saved = BoardState.Parse(Raw);
            // Lifts the revision to the saved one, so Save does not refuse it as stale. Saved 7
            // with a given 0 becomes 7 and is written as 8.
            if (saved != null && state.Revision < saved.Revision) state.Revision = saved.Revision;
            Save();
        }

        internal static void TestForget(bool unread)
        {
            // Clears memory only. With unread set the read marker goes too, so the next Ensure is
            // provisional unless the record key already exists.
            owner = null;
            state = null;
            provisional = false;
            if (unread) readFor = null;
        }

        internal static bool Provisional => provisional;

        internal static void TestDataRead(Player p) => DataRead.Postfix(p);

        internal static void TestStale(BoardState b)
        {
            Ensure();
            // No revision adjustment here, so a board older than the record drives Save into its
            // stale path.
            state = b;
            Save();
        }

        /// <summary>The saved record of the local character, as text.</summary>
        internal static string Raw
        {
            get
            {
                // Null with no local player, no custom data or no saved key.
                if (Player.m_localPlayer?.m_customData == null || !Player.m_localPlayer.m_customData.TryGetValue(SaveKey, out var raw))
                    return null;
                return raw;
            }
        }

        /// <summary>Raises the rank of the gem in the cell by one, or to
        /// <paramref name="to"/> when given, within its ranks.</summary>
        public static void RaiseOnBoard(string cell, int to = 0)
        {
            var next = State.Copy();
            var g = next.At(cell);
            if (g == null) return;
            // For example, rank 3 with TopRank 5 goes to 4 when to is 0, and to 5 when to is 9.
            // Nothing is validated.
            g.Rank = Mathf.Clamp(to > 0 ? to : g.Rank + 1, 1, g.Def.TopRank);
            Adopt(next);
        }

        /// <summary>Puts the gem into the first open, empty cell.</summary>
        public static string QuickPlace(ItemDrop.ItemData item)
        {
            // Only the first open, empty cell in GemBoard.Cells order is tried; whatever Insert
            // answers for it is the result.
            if (!GemSystem.On) return Refuse(GemSystem.OffWords);
            foreach (var c in GemBoard.Cells)
                if (State.IsOpen(c.Id) && State.At(c.Id) == null)
                    return Insert(item, c.Id);
            return Refuse(L.Id("gem.refuse.no-free", "No free open cell on the board"));
        }

        /// <summary>Takes the character's maximum eitr and returns what is left of it
        /// after the board's reservation.</summary>
        internal static float HoldFrom(float full, float left)
        {
            // Changes under 0.01 are ignored, so tiny float drift does not force a resolution
            // every frame.
            if (Mathf.Abs(RawMaxEitr - left) > 0.01f) { RawMaxEitr = left; dirty = true; }
            if (Mathf.Abs(FullMaxEitr - full) > 0.01f) { FullMaxEitr = full; dirty = true; }
            // ReservedNow reads the cache as it stands, so a change flagged here reaches the
            // reservation only after Scheme is read again, which Settle does each tick.
            return Reservation.Left(left, ReservedNow);
        }

        static void Settle(Player p)
        {
            // Reading Scheme recomputes it when dirty. MinionReserve is applied only when the
            // reserved amount really moves.
            if (state == null || owner != p) return;
            float reserved = Scheme.Reserved;
            if (Mathf.Approximately(reserved, applied)) return;
            applied = reserved;
            MinionReserve.Apply(p);
        }

        /// <summary>
        /// Starts dirty, so the first read of Scheme resolves.
        /// </summary>
        static bool dirty = true;

        /// <summary>
        /// After the profile's data is loaded into the player, marks that player as read and drops
        /// the in-memory board, so the next Ensure loads the real record. It also re-arms the
        /// early-write warning.
        /// </summary>
        [HarmonyPatch(typeof(PlayerProfile), "LoadPlayerData")]
        static class DataRead
        {
            internal static void Postfix(Player player)
            {
                if (player == null || player != Player.m_localPlayer) return;
                readFor = player;
                owner = null;
                state = null;
                provisional = false;
                earlyWriteSaid = false;
                SkillButtons.Forget();
                ItemGrants.Forget();
            }
        }

        /// <summary>
        /// Runs every frame for the local player only. The queue is tried every 3 seconds. Settle
        /// comes last, so it sees board changes made by the syncs before it.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        static class Tick
        {
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                try
                {
                    if (Time.time >= nextDeliver)
                    {
                        nextDeliver = Time.time + 3f;
                        Ensure();
                        Deliver(__instance);
                    }
                    GemSystem.Watch();
                    Ensure();
                    GemGrants.Sync(__instance, Progress.Current?.Stats);
                    ItemGrants.Sync(__instance);
                    AutoWeaponGem.Tick(__instance);
                    Settle(__instance);
                }
                catch (Exception e)
                {
                    // Any failure in these steps is reported rather than thrown out of
                    // Player.Update.
                    Guard.Report("gems: delivery", e);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class Spawn
        {
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // Clearing owner forces Ensure to read the board again from the saved record, even
                // for the same player.
                owner = null;
                Ensure();
                SkillButtons.Reload();
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        static class Exit
        {
            /// <summary>
            /// Clears all static board state before the session closes, so the next world or
            /// character starts over. With readFor cleared, that board is provisional until its
            /// data is read.
            /// </summary>
            static void Prefix()
            {
                owner = null;
                state = null;
                readFor = null;
                provisional = false;
                scheme = null;
                RawMaxEitr = 0f;
                FullMaxEitr = 0f;
                applied = 0f;
                GemGrants.Forget();
                ItemGrants.Forget();
                GemSystem.Forget();
            }
        }
    }
}
