/*
 * Keeps each player's map book for one gate as an encoded session on a persistent world object,
 * with an in-memory index from gate and owner to that object. Handle is the single entry point for
 * client asks. It finds or creates the book, repairs a stale run phase, replays an answered
 * transaction and rejects a stale version. It then dispatches to Place, Take, Pack, Rune, NewBoard
 * or Launch, which change the BuildSession in place before Save writes it back. Launch hands a
 * copy of the map and a nearby party to an external launcher and finishes the phase change in its
 * callback, reloading the book by object id. RunEnded marks the map spent when its run reports
 * back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    /// The authority for maps. Each book session lives on its own persistent ZDO: the board
    /// where the halls are built, the debts owed back, and - once packed - the map it turns into.
    /// Everything that matters lives on that ZDO; the server's memory is an index. A launch
    /// survives restarts because RunId and Phase are saved with it.
    public static class HallMapServer
    {
        /// <summary>
        /// The same string names the session objects for lookup in All and, through its stable
        /// hash, is the prefab of every object Create makes, so both uses must agree.
        /// </summary>
        public const string PrefabId = "PoV_HallMapSession";
        /// <summary>
        /// Besides the encoded session, the gate and owner are stored as plain values so Find can
        /// rebuild its keys without reading the whole session.
        /// </summary>
        private const string KState = "hm.s";
        private const string KGate = "hm.gate";
        private const string KOwner = "hm.owner";
        /// <summary>
        /// A cache only: any miss or dead entry triggers a rescan of the session objects, so losing
        /// it costs a scan and never a book.
        /// </summary>
        static Dictionary<string, ZDOID> index = new Dictionary<string, ZDOID>();

        /// When the host's world was last written or loaded.
        public static double SavedAt;
        /// <summary>
        /// The save patch records only on a server, before the game's own save runs; the load patch
        /// records after a load on any instance with a ZNet.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "SaveWorld")]
        static class OnSave { static void Prefix() { if (ZNet.instance != null && ZNet.instance.IsServer()) SavedAt = ZNet.instance.GetTimeSeconds(); } }
        [HarmonyPatch(typeof(ZNet), "LoadWorld")]
        static class OnLoad { static void Postfix() { if (ZNet.instance != null) SavedAt = ZNet.instance.GetTimeSeconds(); } }
        /// <summary>
        /// SaveNow raises SaveRequests and resets LastSaveMs to 0 only after the save call returned
        /// without throwing; LastSaveMs stays -1 until then.
        /// </summary>
        internal static int SaveRequests;
        internal static float LastSaveMs = -1f;

        /// Ask the host's world to be written, with the player profiles when asked.
        /// Host-only.
        internal static void SaveNow(string why, bool profiles = false)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            // Profiles go through ProfileSave only when asked and only where a local player
            // exists.
            if (profiles && Player.m_localPlayer != null)
            {
                ProfileSave.Now("halls: " + why);
            }
            // A throw is logged and ends the call before the counters move, so SaveRequests counts
            // only calls the world accepted.
            try { ZNet.instance.Save(false, profiles, true); }
            catch (Exception e) { Plugin.Log?.LogWarning("[Halls/maps] world save: " + e.Message); return; }
            LastSaveMs = 0f; SaveRequests++;
            Plugin.Log?.LogInfo("[Halls/maps] world saving after '" + why + "' (next frame)");
        }
        private static List<ZDO> AllWith(string name) { return ZdoRegistry.Of(name, null); }
        // ---- gates: found by key among the gate ZDOs, or taken from the test table

        public static GateInfo Gate(string gate)
        {
            // Test entries take precedence over the world; a null key is looked up as the empty
            // string.
            GateInfo fake;
            if (TestGates.TryGetValue(gate ?? "", out fake)) { return fake; }
            // Linear scan of every gate object; the first one whose key matches is used.
            foreach (var z in AllWith("PoV_HallsGate"))
            {
                if (HallsGate.KeyOf(z) != gate) { continue; }
                // A stored level of 0 or less falls back to the level at the gate's position, and
                // the result is clamped to at least 1: a stored 0 with a position level of 4 gives
                // 4.
                int lvl = z.GetInt("pt.enc.lvl", 0);
                if (lvl <= 0) { lvl = Encounter.LevelAt(z.GetPosition()); }
                return new GateInfo { Found = true, Level = Mathf.Max(1, lvl), Biome = (Theme)z.GetInt("h.gtheme", 0), Pos = z.GetPosition() };
            }
            // No match gives Found false, level 0 and the origin as position, so callers check
            // Found or clamp the level themselves.
            return default(GateInfo);
        }

        /// <summary>
        /// The owner is written in invariant culture so the key is identical on every locale: gate
        /// "g1" and owner 42 give "g1|42".
        /// </summary>
        private static string Key(string gate, long owner) { return gate + "|" + owner.ToString(CultureInfo.InvariantCulture); }

        private static ZDO Find(string gate, long owner)
        {
            ZDOID id;
            // Fast path: a cached id is trusted only while its object still exists and is valid;
            // otherwise the entry is dropped.
            if (index.TryGetValue(Key(gate, owner), out id))
            {
                ZDO z = ZDOMan.instance.GetZDO(id);
                if (z != null && z.IsValid()) { return z; }
                index.Remove(Key(gate, owner));
            }
            // Slow path re-indexes every session object by its stored gate and owner; when two
            // objects share a key, the last one scanned wins.
            foreach (var z in All())
            {
                string k = Key(z.GetString(KGate, ""), z.GetLong(KOwner, 0L));
                index[k] = z.m_uid;
            }
            // Still missing after the rescan means null, which Handle turns into a new book.
            return index.TryGetValue(Key(gate, owner), out id) ? ZDOMan.instance.GetZDO(id) : null;
        }

        private static IEnumerable<ZDO> All() { return AllWith(PrefabId); }

        // ---------------------------------------------------------------- the ZDO

        public static BuildSession Load(ZDO z) { return z == null ? null : BuildSession.Decode(z.GetString(KState, "")); }

        static void Save(ZDO z, BuildSession s)
        {
            // Gate and owner are rewritten on every save, keeping the index keys in step with the
            // session.
            z.Set(KState, s.Encode());
            z.Set(KGate, s.Gate);
            z.Set(KOwner, s.Owner);
        }

        static ZDO Create(string gate, long owner, string name)
        {
            // An unknown gate gives Found false, so the object is placed at the origin and the
            // board gets level 1.
            GateInfo g = Gate(gate);
            int hash = PrefabId.GetStableHashCode();
            ZDO z = ZDOMan.instance.CreateNewZDO(g.Pos, hash);
            // Persistent so the book is kept with the world between sessions.
            z.Persistent = true;
            z.Type = ZDO.ObjectType.Default;
            z.Distant = false;
            // Uses the same PrefabId as the template that RegisterPrefab builds and registers.
            z.SetPrefab(hash);

            var s = new BuildSession { Gate = gate, Owner = owner, OwnerName = name };
            // Mixing in the current ticks gives a recreated book a different board from the one it
            // replaces.
            NewBoardInto(s, g, Seed(gate + ":" + owner + ":" + DateTime.UtcNow.Ticks));
            Save(z, s);
            // Indexed at once so the next Find takes the fast path without a scan.
            index[Key(gate, owner)] = z.m_uid;
            Plugin.Log?.LogInfo($"[Halls/maps] new book session {gate} for {name}: lvl {s.Board.Level} {s.Board.Biome}, board {s.Board.W}x{s.Board.H}{(s.Fallback ? " (fallback mask)" : "")}");
            return z;
        }

        internal static int Seed(string s)
        {
            // Multiply-by-31 string hash starting at 17 with wrapping arithmetic, masked to a
            // non-negative int; it depends only on the characters. For "ab": 17*31+97 = 624, then
            // 624*31+98 = 19442.
            int h = 17;
            foreach (char c in s ?? "") { h = unchecked(h * 31 + c); }
            return h & int.MaxValue;
        }

        static void NewBoardInto(BuildSession s, GateInfo g, int seed)
        {
            bool fallback;
            // Two seeds are passed: the random one given by the caller, and one HallMapSecrets
            // derives from gate, owner and the count of maps made. The out flag becomes
            // s.Fallback, which Create logs as a fallback mask.
            HallMap b = HallMapSecrets.NewBoard(seed, HallMapSecrets.SeedOf(s.Gate, s.Owner, s.Made), Mathf.Max(1, g.Level), out fallback);
            // The boss is cleared here because Pack fills it from the top room.
            b.Gate = s.Gate; b.Level = Mathf.Max(1, g.Level); b.Biome = g.Biome; b.Boss = "";
            s.Board = b; s.Fallback = fallback;
        }

        // ---------------------------------------------------------------- edits

        public struct Ask
        {
            /// <summary>
            /// C and R address a cell. Arg is a room id, a rune or an owed id. Count must be 1 for
            /// Place and Rune. A Version below 0 skips the stale check, and At is the point the
            /// party is gathered around.
            /// </summary>
            public string Gate, Txn, Arg;
            public Op Op; public int Version, C, R, Count;
            public long Pid; public string Name; public Vector3 At;
        }
        public struct Answer
        {
            /// <summary>
            /// Session is left null on the early refusals and on a launch still waiting for its
            /// callback.
            /// </summary>
            public bool Ok; public string Why; public BuildSession Session;
        }

        /// <summary>
        /// Localized text, looked up again on every read.
        /// </summary>
        static string Changed { get { return L.Id("enc.hmap.why.changed", "The book changed meanwhile: reopened"); } }

        /// Apply one ask. Most answers carry the full session. A transaction already answered
        /// gives that answer again instead of applying twice; a stale version says so.
        public static Answer Handle(Ask a, Action<Answer> later = null)
        {
            // Books are keyed by gate and asking player, so each player has a separate book per
            // gate; the first ask with a gate creates it.
            var z = Find(a.Gate, a.Pid);
            if (z == null)
            {
                if (string.IsNullOrEmpty(a.Gate)) { return new Answer { Why = "no gate" }; }
                z = Create(a.Gate, a.Pid, a.Name);
            }
            // If Load gives nothing, a fresh session is built in memory; it reaches the object
            // only when a later step saves.
            BuildSession s = Load(z) ?? new BuildSession { Gate = a.Gate, Owner = a.Pid, OwnerName = a.Name };
            if (s.Owner != a.Pid) { return new Answer { Why = L.Id("enc.hmap.why.not-owner", "This is another player's book") }; }

            // a board read under an older schema loses its boss pick once
            if (s.Phase == MapPhase.Board && s.Board.SchemaRead < 2)
            {
                // Held in memory only: it is written when this ask saves, and until then each ask
                // repeats it.
                s.Board.SchemaRead = 3; s.Board.Boss = "";
            }
            // Self-repair comes first. A Running book whose run is no longer held returns to
            // launchable with RunId cleared, and one whose run has ended is made spent. Both raise
            // the version, so a client quoting the old one is told the book changed.
            if (s.Phase == MapPhase.Running && s.Map != null && !HallMapRun.HoldsMap(s.Map.Id))
            {
                s.Phase = MapPhase.Map; s.Map.State = (byte)MapState.Launchable; s.RunId = ""; s.Version++;
                Save(z, s);
                Plugin.Log?.LogWarning("[Halls/maps] map " + s.Map.Id + ": the run is gone, the map waits for launch again");
            }
            else if (s.Phase == MapPhase.Running && s.Map != null && HallMapRun.EndedMap(s.Map.Id))
            {
                s.Phase = MapPhase.Spent; s.Map.State = (byte)MapState.Spent; s.Version++;
                Save(z, s);
                Plugin.Log?.LogWarning("[Halls/maps] map " + s.Map.Id + ": its run has ended, the book had not heard - spent now");
            }

            // Replay: a logged transaction returns its stored outcome with the current session
            // instead of applying twice. "1" reads as success, and a "0:" prefix carries the
            // refusal reason after it.
            string prior = s.Logged(a.Txn);
            if (prior != null) { return new Answer { Ok = prior == "1", Why = prior.StartsWith("0:", StringComparison.Ordinal) ? prior.Substring(2) : null, Session = s }; }

            // Only the editing ops must quote the current version; Open, Claim and Extract skip
            // this check.
            if ((a.Op == Op.Place || a.Op == Op.Take || a.Op == Op.Pack || a.Op == Op.Rune || a.Op == Op.Launch || a.Op == Op.NewBoard)
                && a.Version >= 0 && a.Version != s.Version)
            {
                // Only Place and Rune log the stale refusal under their transaction, so retrying
                // that same transaction replays the refusal instead of applying to the newer book.
                if (a.Op == Op.Place || a.Op == Op.Rune) { s.Remember(a.Txn, false, Changed); Save(z, s); }
                return new Answer { Why = Changed, Session = s }; // the answer is the fresh book
            }

            string why = null;
            bool ok = false, was = false;
            switch (a.Op)
            {
                case Op.Open: ok = true; break;
                case Op.Place: ok = Place(s, a, out why); s.Remember(a.Txn, ok, why); was = true; break;
                case Op.Take: ok = Take(s, a, out why); s.Remember(a.Txn, ok, why); was = true; break;
                // A successful pack raises the version, saves, asks for a world save and returns
                // early; a failed pack falls through to the common tail so its logged refusal is
                // saved.
                case Op.Pack: ok = Pack(s, out why); s.Remember(a.Txn, ok, why); was = true; if (ok) { s.Version++; Save(z, s); SaveNow("pack"); return new Answer { Ok = true, Session = s }; } break;
                case Op.Rune: ok = Rune(s, a, out why); s.Remember(a.Txn, ok, why); was = true; break;
                case Op.NewBoard: ok = NewBoard(s, a.Txn, out why); s.Remember(a.Txn, ok, why); was = true; break;
                // Removes every owed entry whose id equals Arg and always reports Ok; it saves
                // only when something was removed and raises no version, so a repeat finds nothing
                // and changes nothing.
                case Op.Claim: { int n = s.Owing.RemoveAll(o => o.Id == a.Arg); ok = true; was = n > 0; } break;
                case Op.Extract:
                    // Extract is always refused and nothing is saved.
                    why = L.Id("enc.hmap.why.pinned", "The map stays in its cell: it cannot be taken, moved or given");
                    break;
                case Op.Launch:
                    // Launch makes its own saves and answers.
                    return Launch(z, s, a, later);
            }
            // The version rises only on a successful change; refused edits still save so their
            // transaction log persists.
            if (ok && a.Op != Op.Open && a.Op != Op.Claim) { s.Version++; }
            if (was) { Save(z, s); }
            return new Answer { Ok = ok, Why = why, Session = s };
        }

        static bool Place(BuildSession s, Ask a, out string why)
        {
            why = null;
            HallMap b = s.Board;
            if (s.Phase != MapPhase.Board) { why = L.Id("enc.hmap.why.packed", "The board is packed into a map already"); return false; }
            if (!HallMapDefs.Supported(b.Biome))
            {
                why = L.Id("enc.hmap.why.biome", "These halls have no boss of their own yet: a map cannot be made at this entrance");
                return false;
            }
            // Exactly one room per ask.
            if (a.Count != 1) { why = "count"; return false; }
            var def = HallMapDefs.Get(a.Arg);
            // WhyNotPlace decides legality; any reason it returns ends the ask here.
            why = HallMapBoard.WhyNotPlace(b, a.C, a.R, def);
            if (why != null) { return false; }
            // a room already in the cell goes back on a debt
            string old = b.RoomAt(a.C, a.R);
            if (old != null)
            {
                // The replaced room is owed back under the transaction id plus "-r", the id a
                // later Claim names to settle it.
                b.Cells.RemoveAll(c => c.C == a.C && c.R == a.R);
                s.Owing.Add(new Owed { Id = (string.IsNullOrEmpty(a.Txn) ? "r" + Guid.NewGuid().ToString("N").Substring(0, 10) : a.Txn) + "-r", Room = old, Count = 1 });
            }
            b.Cells.Add(new MapCell { C = a.C, R = a.R, Room = def.Id });
            return true;
        }

        static bool Take(BuildSession s, Ask a, out string why)
        {
            why = null;
            HallMap b = s.Board;
            if (s.Phase != MapPhase.Board) { why = L.Id("enc.hmap.why.packed-rooms", "After packing the rooms cannot be returned"); return false; }
            string old = b.RoomAt(a.C, a.R);
            if (old == null) { why = L.Id("enc.hmap.why.empty", "No room in this cell"); return false; }
            // Secret rooms can never leave the board this way.
            if (HallMapSecrets.Is(old))
            {
                why = L.Id("enc.hmap.why.secret", "A secret room stands here: it cannot be taken off or replaced");
                return false;
            }
            b.Cells.RemoveAll(c => c.C == a.C && c.R == a.R);
            // The debt id is the transaction plus "-t", or a random 10-hex-digit id when the ask
            // carried no transaction.
            s.Owing.Add(new Owed { Id = (string.IsNullOrEmpty(a.Txn) ? "t" + Guid.NewGuid().ToString("N").Substring(0, 10) : a.Txn) + "-t", Room = old, Count = 1 });
            return true;
        }

        static bool NewBoard(BuildSession s, string txn, out string why)
        {
            why = null;
            // Refused while a map exists and is not spent; the phases not listed here, such as
            // Board and Spent, may start over.
            if (s.Phase == MapPhase.Map || s.Phase == MapPhase.Launching || s.Phase == MapPhase.Running) { why = L.Id("enc.hmap.why.packed-rooms", "After packing the rooms cannot be returned"); return false; }
            string t = string.IsNullOrEmpty(txn) ? "n" + Guid.NewGuid().ToString("N").Substring(0, 10) : txn;
            // every room but the secrets goes back on a debt, as with a take
            foreach (var c in s.Board.Cells)
            {
                // Secret rooms are dropped with the old board, not owed.
                if (HallMapSecrets.Is(c.Room)) { continue; }
                // The cell is part of the debt id, so each room from one reset is owed separately:
                // transaction "x" with a room at 2,3 gives "x-n2-3".
                s.Owing.Add(new Owed { Id = t + "-n" + c.C + "-" + c.R, Room = c.Room, Count = 1 });
            }
            GateInfo g = Gate(s.Gate);
            // With the gate gone, the old board's level and biome carry over.
            if (!g.Found) { g = new GateInfo { Level = s.Board.Level, Biome = s.Board.Biome, Pos = Vector3.zero }; }
            // The version is mixed into the seed, so two resets in the same tick still get
            // different boards.
            NewBoardInto(s, g, Seed(s.Gate + ":" + s.Owner + ":" + DateTime.UtcNow.Ticks + ":" + s.Version));
            s.Map = null; s.RunId = ""; s.Phase = MapPhase.Board;
            return true;
        }

        static bool Pack(BuildSession s, out string why)
        {
            why = null;
            if (s.Phase != MapPhase.Board) { why = L.Id("enc.hmap.why.packed", "The board is packed into a map already"); return false; }
            HallMap b = s.Board;
            GateInfo g = Gate(s.Gate);
            // Level and biome are refreshed from the live gate when it still exists.
            if (g.Found) { b.Level = g.Level; b.Biome = g.Biome; }
            // the plan is brought to the current schema before it is checked
            b.SchemaRead = 3;
            // The boss comes from the top room's definition, or is empty when there is none.
            b.Boss = HallMapDefs.Get(b.TopRoom)?.BossKey ?? "";
            var check = HallMapBoard.Validate(b);
            if (!check.Ok) { why = check.Why; return false; }
            // The map is a fresh copy made by an encode and decode round trip, so clearing the
            // board's cells below leaves the map's rooms intact.
            var m = HallMap.Decode(b.Encode());
            m.Id = Guid.NewGuid().ToString("N");
            m.Gate = s.Gate; m.State = (byte)MapState.Launchable; m.Affixes.Clear();
            // Made counts packed maps and feeds the second seed of the next board in NewBoardInto.
            s.Map = m; s.Phase = MapPhase.Map; s.Made++;
            b.Cells.Clear(); // the board was poured into the map: it is spent with it
            Plugin.Log?.LogInfo($"[Halls/maps] map {m.Id} packed at {s.Gate} ({s.OwnerName}): lvl {m.Level} {m.Biome}, boss {m.Boss}, rooms {m.Cells.Count}, path {check.PathRooms}");
            return true;
        }

        static bool Rune(BuildSession s, Ask a, out string why)
        {
            if (s.Map == null) { why = L.Id("enc.hmap.why.no-map", "There is no map in the cell"); return false; }
            // Exactly one rune per ask.
            if (a.Count != 1) { why = "count"; return false; }
            why = HallMapAffixes.WhyNot(a.Arg, s.Map, s.Phase);
            if (why != null) { return false; }
            // The plan fingerprint is taken before the rune so any change to identity, layout or
            // boss is detected afterwards.
            string before = PlanOf(s.Map);
            string kept = s.Map.Encode();
            // Each rune application is seeded from the map id and the transaction.
            bool ok = HallMapAffixes.Apply(a.Arg, s.Map, Seed(s.Map.Id + ":" + a.Txn), out why);
            // a rune must keep the plan
            if (PlanOf(s.Map) != before) { s.Map = HallMap.Decode(kept); Plugin.Log?.LogError("[Halls/maps] a rune changed the map plan - cancelled"); why = "plan"; return false; }
            return ok;
        }

        internal static string PlanOf(HallMap m)
        {
            // Identity and layout fields are joined with ";", and the cells follow as "C,R,Room"
            // joined by "|" in list order; two cells give "0,0,a|1,0,b" at the end. State and
            // affixes are not part of it.
            return m == null ? "" : string.Join(";", new object[] { m.Id, m.Gate, (int)m.Biome, m.Level, m.Seed, m.W, m.H, m.Mask, m.EntryC, m.BossC, m.Boss,
                string.Join("|", m.Cells.Select(x => x.C + "," + x.R + "," + x.Room)) });
        }

        // ---------------------------------------------------------------- the run

        static Answer Launch(ZDO z, BuildSession s, Ask a, Action<Answer> later)
        {
            // Only a packed map, or a book caught in Launching, may launch.
            if (s.Map == null || (s.Phase != MapPhase.Map && s.Phase != MapPhase.Launching))
            {
                return new Answer { Why = s.Phase == MapPhase.Running ? L.Id("enc.hmap.why.running", "These halls are already open") : L.Id("enc.hmap.why.no-map", "There is no map in the cell"), Session = s };
            }
            if (HallMapApi.ServerLaunch == null) { return new Answer { Why = L.Id("enc.hmap.why.no-launch", "Launching the halls is not available yet"), Session = s }; }
            // A Launching book younger than 15 seconds is refused; an older one is taken as
            // stalled and launched again.
            if (s.Phase == MapPhase.Launching && Now() - s.LaunchMs < 15000) { return new Answer { Why = L.Id("enc.hmap.why.launching", "The halls are being raised: wait a moment"), Session = s }; }
            // Launching is saved before the launcher is called, so a restart mid-launch finds both
            // the phase and the start time.
            s.Phase = MapPhase.Launching; s.Map.State = (byte)MapState.Raising; s.LaunchMs = Now(); s.Version++;
            Save(z, s);
            var party = Party(a);
            LastParty = party;
            // The callback keeps only the object id and a copy of the map, and reloads the book,
            // since other asks may have changed it meanwhile.
            var id = z.m_uid;
            var map = HallMap.Decode(s.Map.Encode());
            bool answered = false;
            // the answer is delivered once, whichever way it comes
            try
            {
                HallMapApi.ServerLaunch(map, party, (ok, runOrWhy) =>
                {
                    if (answered) { return; }
                    answered = true;
                    ZDO zz = ZDOMan.instance.GetZDO(id);
                    BuildSession c = Load(zz);
                    // A callback for a map that is no longer in this book, for example after a
                    // reset, is dropped.
                    if (c == null || c.Map == null || c.Map.Id != map.Id) { return; }
                    if (ok) { c.Phase = MapPhase.Running; c.Map.State = (byte)MapState.Running; c.RunId = runOrWhy ?? ""; }
                    else { c.Phase = MapPhase.Map; c.Map.State = (byte)MapState.Launchable; }
                    c.Version++; Save(zz, c);
                    if (ok)
                    {
                        SaveNow("launch");
                    }
                    Plugin.Log?.LogInfo("[Halls/maps] map launch " + map.Id + ": " + (ok ? "run " + runOrWhy : "refused: " + runOrWhy));
                    // The deferred answer goes through later; a refusal without a reason gets the
                    // default text.
                    later?.Invoke(new Answer { Ok = ok, Why = ok ? null : string.IsNullOrEmpty(runOrWhy) ? L.Id("enc.hmap.why.launch-failed", "The halls could not be raised: the map stays in its cell") : runOrWhy, Session = c });
                });
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Halls/maps] launch: " + e);
                // If the launcher threw before its callback ran, the book goes back to launchable
                // and the refusal is returned directly; after the callback, the callback's result
                // stands.
                if (!answered)
                {
                    answered = true;
                    s.Phase = MapPhase.Map; s.Map.State = (byte)MapState.Launchable; s.Version++;
                    Save(z, s);
                    return new Answer { Why = L.Id("enc.hmap.why.launch-failed", "The halls could not be raised: the map stays in its cell"), Session = s };
                }
            }
            // Ok with no session means the launch is pending and the real answer comes through
            // later.
            return new Answer { Ok = true, Session = null }; // the client waits for the answer that will come
        }

        /// <summary>
        /// Milliseconds of network time, or of Unity time when no ZNet exists: 12.5 s gives 12500.
        /// </summary>
        static long Now() { return (long)((ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time) * 1000d); }

        /// The party that may play the halls: whoever asked, and the players close by
        /// (within 30 m).
        static List<long> Party(Ask a)
        {
            // The asker always comes first, whatever their position.
            var ids = new List<long> { a.Pid };
            if (ZNet.instance != null)
            {
                // Peers count by the player id stored on their character object; anyone within 30
                // m of At is added once.
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    ZDO c = ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (c == null) { continue; }
                    long id = c.GetLong(ZDOVars.s_playerID, 0L);
                    if (id != 0 && !ids.Contains(id) && Vector3.Distance(c.GetPosition(), a.At) < 30f) { ids.Add(id); }
                }
            }
            // Players present locally are checked too, so a host's own character joins; ids
            // already listed are skipped.
            foreach (var p in Player.GetAllPlayers())
            {
                if (p != null && !ids.Contains(p.GetPlayerID()) && Vector3.Distance(p.transform.position, a.At) < 30f) { ids.Add(p.GetPlayerID()); }
            }
            return ids;
        }

        /// The run's answer: spent. Found by id in every book; the first match acts.
        public static void RunEnded(string mapId, bool victory)
        {
            // Every book is scanned by map id, not by run id or gate.
            if (string.IsNullOrEmpty(mapId) || ZDOMan.instance == null) { return; }
            foreach (var z in All())
            {
                var s = Load(z);
                if (s == null || s.Map == null || s.Map.Id != mapId) { continue; }
                s.Phase = MapPhase.Spent; s.Map.State = (byte)MapState.Spent;
                s.Version++; Save(z, s);
                Plugin.Log?.LogInfo("[Halls/maps] map " + mapId + " spent (" + (victory ? "victory" : "failure") + ")");
                // After the save, the spent book is pushed out so its owner sees it at once.
                HallMapClient.Push(s);
                return;
            }
        }

        // ---------------------------------------------------------------- test seams

        internal static readonly Dictionary<string, GateInfo> TestGates = new Dictionary<string, GateInfo>();

        /// Put a session straight into RUNNING under a given map id, so a run can be ended
        /// without a real launch.
        internal static void TestRunning(string gate, long owner, HallMap map)
        {
            // The session is written straight to Running, with no version bump and no transaction
            // logged.
            var z = Find(gate, owner) ?? Create(gate, owner, "selftest");
            var s = Load(z) ?? new BuildSession { Gate = gate, Owner = owner };
            map.State = (byte)MapState.Running;
            s.Map = map; s.Phase = MapPhase.Running; s.RunId = "selftest";
            Save(z, s);
        }

        /// Destroy a book's ZDO and drop it from the index (the ZDO owner is taken first,
        /// or the destroy is refused).
        internal static void Forget(string gate, long owner)
        {
            var z = Find(gate, owner);
            if (z != null)
            {
                if (!z.IsOwner()) { z.SetOwner(ZDOMan.GetSessionID()); }
                ZDOMan.instance.DestroyZDO(z);
            }
            // The index entry is removed even when no object was found.
            index.Remove(Key(gate, owner));
        }

        internal static BuildSession Peek(string gate, long owner) { return Load(Find(gate, owner)); }

        /// The session's network prefab: built once under an inactive holder and registered
        /// on every ZNetScene.Awake.
        internal static GameObject prefab;
        internal static Transform shelf;
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class RegisterPrefab
        {
            static void Postfix()
            {
                try
                {
                    // The template is built once: its holder is inactive so the template never
                    // runs, and it is kept across scene loads.
                    if (prefab == null)
                    {
                        if (shelf == null)
                        {
                            var box = new GameObject("PoV_HallMap_Templates");
                            box.SetActive(false);
                            UnityEngine.Object.DontDestroyOnLoad(box);
                            shelf = box.transform;
                        }
                        var go = new GameObject(PrefabId);
                        go.transform.SetParent(shelf, false);
                        var net = go.AddComponent<ZNetView>();
                        // A persistent, default-type view, matching how Create marks each session
                        // object.
                        net.m_persistent = true;
                        net.m_type = ZDO.ObjectType.Default;
                        prefab = go;
                    }
                    Content.Prefab(prefab);
                }
                catch (Exception e) { Plugin.Log?.LogWarning("[Halls/maps] session prefab: " + e.Message); }
            }
        }
        /// <summary>
        /// Replaced by every launch with the party it sent.
        /// </summary>
        internal static List<long> LastParty;

        public struct GateInfo
        {
            /// <summary>
            /// When Found is false, Level is 0 and Pos is the origin.
            /// </summary>
            public bool Found;
            public int Level;
            public Theme Biome;
            public Vector3 Pos;
        }

        public enum Op
        {
            Open, Place, Take, Pack, Rune, Launch, NewBoard, Claim, Extract, Renew
        }
    }
}
