/*
 * Keeps, on the server, one persistent ZDO per pair of gate key and player id. Each ZDO holds an
 * encoded BuildSession that follows a hall map from board building through packing and runes to
 * launch and a spent map. Handle takes each Ask, finds or creates the session ZDO, repairs stale
 * phases, replays remembered answers and rejects stale versions. It then dispatches to one helper
 * per operation and writes the session back. Launch finishes in a callback that reloads the ZDO by
 * id, and RunEnded later marks the matching map spent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    public static class HallMapServer
    {
        // ---------------------------------------------------------------
        // Сессия: один ZDO на (вход, игрок)
        // ---------------------------------------------------------------

        public const string PrefabId = "PoV_HallMapSession";

        /// <summary>
        /// Runs before every world save; only on the server does it record the current game time in
        /// SavedAt.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "SaveWorld")]
        private static class OnSave
        {
            private static void Prefix()
            {
                if (ZNet.instance != null && ZNet.instance.IsServer()) { SavedAt = ZNet.instance.GetTimeSeconds(); }
            }
        }

        [HarmonyPatch(typeof(ZNet), "LoadWorld")]
        private static class OnLoad
        {
            /// <summary>
            /// Runs after a world load on both server and client, so SavedAt starts at the loaded
            /// game time.
            /// </summary>
            private static void Postfix()
            {
                if (ZNet.instance != null) { SavedAt = ZNet.instance.GetTimeSeconds(); }
            }
        }
        /// <summary>
        /// Game time in seconds of the last world save (server only) or world load, as set by the
        /// two patches above.
        /// </summary>
        public static double SavedAt;     // время сохранения (секунды времени игры)
        /// <summary>
        /// Starts at -1 and is set to 0 by SaveNow only after the world save call returned without
        /// throwing.
        /// </summary>
        internal static float LastSaveMs = -1f;
        /// <summary>
        /// Counts the SaveNow calls whose world save did not throw; a failed save leaves it
        /// unchanged.
        /// </summary>
        internal static int SaveRequests;
        /// <summary>
        /// Party list built by the most recent Launch, kept as returned by Party.
        /// </summary>
        internal static List<long> LastParty;

        /// <summary>
        /// Does nothing off the server. With profiles set and a local player present, it saves the
        /// character first; a failure there is only logged and the world save still runs. If the
        /// world save throws, it logs and returns before touching LastSaveMs or SaveRequests.
        /// </summary>
        internal static void SaveNow(string why, bool profiles = false)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
            if (profiles && Player.m_localPlayer != null)
            {
                try { Game.instance?.SavePlayerProfile(false, false); }
                catch (Exception e) { Plugin.Log?.LogWarning("[Чертоги/карты] сохранение персонажа: " + e.Message); }
            }
            try { ZNet.instance.Save(save: false, saveprofiles: profiles, savedb: true); }
            catch (Exception e) { Plugin.Log?.LogWarning("[Чертоги/карты] сохранение мира: " + e.Message); return; }
            LastSaveMs = 0f;
            SaveRequests++;
            Plugin.Log?.LogInfo("[Чертоги/карты] мир сохраняется после «" + why + "» (следующий кадр)");
        }

        private static List<ZDO> AllWith(string name)
        {
            // Session and gate ZDOs are looked up by prefab name through ZdoRegistry.
            return PassiveTree.ZdoRegistry.Of(name);
        }

        // ---------------------------------------------------------------
        // Ворота: где построена карта, с какой глубины и из какого круга
        // ---------------------------------------------------------------

        /// <summary>Сведения о воротах, по которым собирается карта: уровень
        /// и круг на месте входа.</summary>
        public struct GateInfo
        {
            /// <summary>
            /// False in the default value Gate returns when no gate matches, so callers check it
            /// before trusting Level, Biome or Pos.
            /// </summary>
            public bool Found;
            public int Level;
            public Halls.Theme Biome;
            public Vector3 Pos;
        }

        /// <summary>Тестовые ворота: стенд selftest выдаёт уровень напрямую,
        /// не заводя в мир колдаст входа.</summary>
        internal static readonly Dictionary<string, GateInfo> TestGates = new Dictionary<string, GateInfo>();

        /// <summary>Ворота по ключу: сначала тестовые, затем колдаст входа
        /// с этим ключом.</summary>
        public static GateInfo Gate(string gate)
        {
            // A null key is looked up as "", and test gates win over any world gate with the same
            // key.
            if (TestGates.TryGetValue(gate ?? "", out var t)) { return t; }
            foreach (var z in AllWith("PoV_HallsGate"))
            {
                if (Halls.HallsGate.KeyOf(z) != gate) { continue; }
                // A positive stored level is used as is; otherwise the level comes from the gate's
                // position. Either way it is clamped to at least 1, so a stored 0 with a position
                // level of 0 yields level 1.
                int lvl = z.GetInt("pt.enc.lvl", 0);
                if (lvl <= 0) { lvl = Encounter.LevelAt(z.GetPosition()); }
                return new GateInfo
                {
                    Found = true, Level = Mathf.Max(1, lvl),
                    Biome = (Halls.Theme)z.GetInt("h.gtheme", 0),
                    Pos = z.GetPosition(),
                };
            }
            // No gate with this key: Found false, Level 0, Pos at the origin.
            return default;
        }

        /// <summary>
        /// Template object and its inactive parent, built once and kept across scene loads.
        /// </summary>
        static GameObject prefab; static Transform shelf;

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class RegisterPrefab
        {
            /// <summary>
            /// Runs after every ZNetScene Awake. The template is built only once, but it is handed
            /// to Content.Prefab on each Awake.
            /// </summary>
            private static void Postfix()
            {
                try
                {
                    if (prefab == null)
                    {
                        // The parent is inactive and survives scene loads, so the template and its
                        // ZNetView never run as a live scene object.
                        if (shelf == null) {
                            var s = new GameObject("PoV_HallMap_Templates");
                            s.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(s);
                            shelf = s.transform;
                        }
                        var flat = new GameObject(PrefabId);
                        flat.transform.SetParent(shelf, false);
                        var nv = flat.AddComponent<ZNetView>();
                        // Marked persistent like the session ZDOs that Create makes under this
                        // prefab hash.
                        nv.m_persistent = true;
                        nv.m_type = ZDO.ObjectType.Default;
                        prefab = flat;
                    }
                    Content.Prefab(prefab);
                }
                catch (Exception e) { Plugin.Log?.LogWarning("[Чертоги/карты] префаб сессии: " + e.Message); }
            }
        }

        /// <summary>
        /// Cache from Key(gate, owner) to session ZDOID. Entries can go stale and are pruned and
        /// rebuilt by Find.
        /// </summary>
        private static readonly Dictionary<string, ZDOID> index = new Dictionary<string, ZDOID>();

        /// <summary>
        /// For gate "g7" and owner 42 this yields "g7|42"; the invariant culture keeps the digits
        /// the same on every machine.
        /// </summary>
        private static string Key(string gate, long owner) { return gate + "|" + owner.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Tries the cached id first and drops it if its ZDO is gone or invalid. On a miss it
        /// rescans every session ZDO and re-keys them by their stored gate and owner fields. It
        /// returns null when no ZDO matches. If two ZDOs share a key, the last one scanned is kept.
        /// </summary>
        private static ZDO Find(string gate, long owner)
        {
            if (index.TryGetValue(Key(gate, owner), out var uid))
            {
                var z = ZDOMan.instance.GetZDO(uid);
                if (z != null && z.IsValid()) { return z; }
                index.Remove(Key(gate, owner));
            }
            foreach (var z in AllWith(PrefabId))
            {
                var k = Key(z.GetString(KGate, ""), z.GetLong(KOwner, 0));
                index[k] = z.m_uid;
            }
            return index.TryGetValue(Key(gate, owner), out var u) ? ZDOMan.instance.GetZDO(u) : null;
        }

        const string KState = "hm.s", KGate = "hm.gate", KOwner = "hm.owner";

        private static IEnumerable<ZDO> All()
        {
            return AllWith(PrefabId);
        }

        /// <summary>
        /// A null ZDO gives null; otherwise the stored state string, or "" when unset, goes to
        /// BuildSession.Decode.
        /// </summary>
        public static BuildSession Load(ZDO z) { return z == null ? null : BuildSession.Decode(z.GetString(KState, "")); }
        private static void Save(ZDO z, BuildSession s)
        {
            // Gate and owner are stored beside the encoded state so Find can rebuild its cache
            // without decoding whole sessions.
            z.Set(KState, s.Encode()); z.Set(KGate, s.Gate); z.Set(KOwner, s.Owner);
        }

        private static ZDO Create(string gate, long owner, string name)
        {
            // The ZDO is placed at the gate's position, which is the origin when the gate is
            // unknown.
            var g = Gate(gate);
            var hash = StringExtensionMethods.GetStableHashCode(PrefabId);
            var z = ZDOMan.instance.CreateNewZDO(g.Pos, hash);
            z.Persistent = true;
            z.Type = ZDO.ObjectType.Default;
            z.Distant = false;
            z.SetPrefab(hash);
            var s = new BuildSession { Gate = gate, Owner = owner, OwnerName = name };
            // The seed mixes gate, owner and the current UTC ticks, so recreating a session gives
            // a different board.
            NewBoardInto(s, g, Seed(gate + ":" + owner + ":" + DateTime.UtcNow.Ticks));
            Save(z, s); index[Key(gate, owner)] = z.m_uid;
            Plugin.Log?.LogInfo("[Чертоги/карты] новая сессия книги " + gate + " для " + name
                + ": ур." + s.Board.Level + " " + s.Board.Biome + ", доска " + s.Board.W + "x" + s.Board.H
                + (s.Fallback ? " (запасная маска)" : ""));
            return z;
        }

        // Числовой хеш для генератора: своё хеширование, не строки, чтобы разные рантаймы совпадали.
        internal static int Seed(string s) { int h = 17; foreach (char c in s ?? "") { h = h * 31 + c; } return h & 0x7fffffff; }

        private static void NewBoardInto(BuildSession s, GateInfo g, int seed)
        {
            // The level goes to the generator and the board clamped to at least 1. Boss is cleared
            // and the generator's fallback flag is copied onto the session.
            var b = HallMapBoard.NewBoard(seed, Mathf.Max(1, g.Level), out bool fallback);
            b.Gate = s.Gate; b.Level = Mathf.Max(1, g.Level); b.Biome = g.Biome; b.Boss = ""; s.Board = b; s.Fallback = fallback;
        }

        // ---------------------------------------------------------------
        // Запрос и ответ
        // ---------------------------------------------------------------

        public enum Op
        {
            /// <summary>
            /// Only Place, Take, Pack, Rune, Launch and NewBoard are checked against the session
            /// version in Handle; Open, Claim, Extract and Renew are not.
            /// </summary>
            Open = 0,
            Place = 1,
            Take = 2,
            Pack = 3,
            Rune = 4,
            Launch = 5,
            NewBoard = 6,
            Claim = 7,
            Extract = 8,
            Renew = 9,
        }

        public struct Ask
        {
            /// <summary>
            /// Txn identifies a request so a repeat gets the stored answer; Arg carries a room id,
            /// rune id or owed id depending on Op.
            /// </summary>
            public string Gate, Txn, Arg;
            public HallMapServer.Op Op;
            /// <summary>
            /// A negative Version skips the stale check; Count must be 1 for Place and Rune; C and
            /// R name a board cell.
            /// </summary>
            public int Version, C, R, Count;
            public long Pid;
            public string Name;
            /// <summary>
            /// Position of the request, used as the centre of the 30 m party radius.
            /// </summary>
            public Vector3 At;
        }
        public struct Answer { public bool Ok; public string Why; public BuildSession Session; }

        static string Changed => L.Id("enc.hmap.why.changed", "The book changed meanwhile: reopened");

        public static Answer Handle(Ask a, Action<Answer> later = null)
        {
            var found = Find(a.Gate, a.Pid);
            if (found == null)
            {
                // A session is created only for a non-empty gate; without one there is nothing to
                // build at, so the request fails with "no gate".
                if (string.IsNullOrEmpty(a.Gate)) { return new Answer { Why = "no gate" }; }
                found = Create(a.Gate, a.Pid, a.Name);
            }
            var s = Load(found);
            // An undecodable session is replaced in memory only; it reaches the ZDO only if a
            // later step saves.
            if (s == null) { s = new BuildSession { Gate = a.Gate, Owner = a.Pid, OwnerName = a.Name }; }
            // Find matches on the stored owner, so this fires only when the decoded session
            // disagrees with that stored owner field.
            if (s.Owner != a.Pid) { return new Answer { Why = L.Id("enc.hmap.why.not-owner", "This is another player's book") }; }

            // Boards read with schema below 2 are raised to 2 and lose their boss. This is kept in
            // memory and written only if this request saves.
            if (s.Phase == MapPhase.Board && s.Board.SchemaRead < 2)
            {
                s.Board.SchemaRead = 2;
                s.Board.Boss = "";
            }

            // Карта в забеге, которого больше нет (после рестарта), снова
            // ждёт запуска.
            if (s.Phase == MapPhase.Running && s.Map != null && !HallMapRun.HoldsMap(s.Map.Id))
            {
                // The session goes back to Map with the map unlaunched and is saved at once. The
                // version bump turns any client version taken before the restart stale.
                s.Phase = MapPhase.Map; s.Map.State = 0; s.RunId = "";
                s.Version++; Save(found, s);
                Plugin.Log?.LogWarning("[Чертоги/карты] карта " + s.Map.Id + ": забега больше нет, карта снова ждёт запуска");
            }

            // Повтор той же просьбы получает запомненный ответ.
            string prior = s.Logged(a.Txn);
            if (prior != null)
            {
                // A stored "1" replays as success. A stored "0:reason" replays as failure with
                // that reason, so "0:count" gives Ok false and Why "count".
                return new Answer { Ok = prior == "1", Why = prior.StartsWith("0:", StringComparison.Ordinal) ? prior.Substring(2) : null, Session = s };
            }

            // On a stale version, only Place and Rune failures are remembered, so a repeat of the
            // same Txn gets Changed again. The other operations just return the fresh session.
            if ((a.Op == Op.Place || a.Op == Op.Take || a.Op == Op.Pack || a.Op == Op.Rune || a.Op == Op.Launch || a.Op == Op.NewBoard)
                && a.Version >= 0 && a.Version != s.Version)
            {
                if (a.Op == Op.Place || a.Op == Op.Rune) { s.Remember(a.Txn, false, Changed); Save(found, s); }
                return new Answer { Why = Changed, Session = s };
            }

            string why = null; bool ok = false, changed = false;
            switch (a.Op)
            {
                case Op.Open:
                    ok = true; // выдача состояния, она ниже
                    break;
                case Op.Place:
                    ok = Place(s, a, out why);
                    s.Remember(a.Txn, ok, why); changed = true;
                    break;
                case Op.Take:
                    ok = Take(s, a, out why);
                    s.Remember(a.Txn, ok, why); changed = true;
                    break;
                case Op.Pack:
                    ok = Pack(s, out why);
                    s.Remember(a.Txn, ok, why); changed = true;
                    // A successful pack bumps the version, saves and requests a world save here.
                    // It returns early, so the bump at the end of Handle does not run a second
                    // time.
                    if (ok)
                    {
                        s.Version++; Save(found, s); SaveNow("pack"); return new Answer { Ok = true, Session = s };
                    }
                    break;
                case Op.Rune:
                    ok = Rune(s, a, out why);
                    s.Remember(a.Txn, ok, why); changed = true;
                    break;
                case Op.NewBoard:
                    ok = NewBoard(s, a.Txn, out why);
                    s.Remember(a.Txn, ok, why); changed = true;
                    break;
                case Op.Claim:
                    // Removes every owed entry with this id. It reports success even when nothing
                    // matched, and it saves only when something was removed. The version is never
                    // bumped.
                    int n = s.Owing.RemoveAll(o => o.Id == a.Arg);
                    ok = true; changed = n > 0;
                    break;
                case Op.Extract:
                    // Always refused; nothing is remembered or saved.
                    why = L.Id("enc.hmap.why.pinned", "The map stays in its cell: it cannot be taken, moved or given"); break;
                case Op.Launch:
                    // Launch manages the version, saving and reply on its own, including the
                    // delayed reply through later.
                    return Launch(found, s, a, later);
            }
            // Every success except Open and Claim bumps the version. Failed Place, Take, Rune and
            // NewBoard calls are still saved so their remembered answers persist.
            if (ok && a.Op != Op.Open && a.Op != Op.Claim) { s.Version++; }
            if (changed) { Save(found, s); }
            return new Answer { Ok = ok, Why = why, Session = s };
        }

        static bool Place(BuildSession s, Ask a, out string why)
        {
            // Refused once packed, for a biome without its own boss, or for a Count other than 1.
            // Cell checks come from HallMapBoard.WhyNotPlace.
            why = null; var b = s.Board;
            if (s.Phase != MapPhase.Board) { why = L.Id("enc.hmap.why.packed", "The board is packed into a map already"); return false; }
            if (!HallMapDefs.Supported(b.Biome)) { why = L.Id("enc.hmap.why.biome", "These halls have no boss of their own yet: a map cannot be made at this entrance"); return false; }
            if (a.Count != 1) { why = "count"; return false; }
            var def = HallMapDefs.Get(a.Arg);
            why = HallMapBoard.WhyNotPlace(b, a.C, a.R, def);
            if (why != null) { return false; }
            var evicted = b.RoomAt(a.C, a.R);
            // A room already in the cell is replaced and owed back to the player with id Txn plus
            // "-r", so Txn "a1" yields "a1-r".
            if (evicted != null) { b.Cells.RemoveAll(x => x.C == a.C && x.R == a.R); s.Owing.Add(new Owed { Id = a.Txn + "-r", Room = evicted, Count = 1 }); }
            b.Cells.Add(new MapCell { C = a.C, R = a.R, Room = def.Id });
            return true;
        }

        static bool Take(BuildSession s, Ask a, out string why)
        {
            why = null; var b = s.Board;
            if (s.Phase != MapPhase.Board) { why = L.Id("enc.hmap.why.packed-rooms", "After packing the rooms cannot be returned"); return false; }
            var was = b.RoomAt(a.C, a.R);
            if (was == null) { why = L.Id("enc.hmap.why.empty", "No room in this cell"); return false; }
            b.Cells.RemoveAll(x => x.C == a.C && x.R == a.R);
            // The owed id is Txn plus "-t", or a random 10-hex-digit id when Txn is empty, so each
            // taken room can be claimed separately.
            s.Owing.Add(new Owed { Id = (string.IsNullOrEmpty(a.Txn) ? "t" + Guid.NewGuid().ToString("N").Substring(0, 10) : a.Txn) + "-t", Room = was, Count = 1 });
            return true;
        }

        static bool NewBoard(BuildSession s, string txn, out string why)
        {
            why = null;
            // Refused while a map is packed, launching or running; any other phase, Spent
            // included, may start a new board.
            if (s.Phase == MapPhase.Map || s.Phase == MapPhase.Launching || s.Phase == MapPhase.Running) { why = L.Id("enc.hmap.why.packed-rooms", "After packing the rooms cannot be returned"); return false; }

            var t0 = string.IsNullOrEmpty(txn) ? "n" + Guid.NewGuid().ToString("N").Substring(0, 10) : txn;
            foreach (var c in s.Board.Cells)
            {
                // Every room on the old board is owed back under its own id, e.g. "x-n2-3" for Txn
                // "x" and cell column 2, row 3.
                s.Owing.Add(new Owed { Id = t0 + "-n" + c.C + "-" + c.R, Room = c.Room, Count = 1 });
            }
            var g = Gate(s.Gate);
            // When the gate is gone, the old board's level and biome are reused at the origin.
            if (!g.Found) { g = new GateInfo { Level = s.Board.Level, Biome = s.Board.Biome, Pos = Vector3.zero }; }
            // The version in the seed gives two rebuilds within the same tick different boards.
            NewBoardInto(s, g, Seed(s.Gate + ":" + s.Owner + ":" + DateTime.UtcNow.Ticks + ":" + s.Version));
            s.Map = null; s.RunId = ""; s.Phase = MapPhase.Board;
            return true;
        }

        static bool Pack(BuildSession s, out string why)
        {
            why = null;
            if (s.Phase != MapPhase.Board) { why = L.Id("enc.hmap.why.packed", "The board is packed into a map already"); return false; }
            var b = s.Board;
            var g = Gate(s.Gate);
            // Level and biome are refreshed from the gate when it still exists; the boss comes
            // from the top room's definition, or "" if it has none.
            if (g.Found) { b.Level = g.Level; b.Biome = g.Biome; }
            b.SchemaRead = 2;
            b.Boss = HallMapDefs.Get(b.TopRoom)?.BossKey ?? "";
            var c = HallMapBoard.Validate(b);
            if (!c.Ok) { why = c.Why; return false; }
            // The map is built from an encode and decode round trip, so it shares no lists with
            // the board. It then gets a fresh id and starts unlaunched with no affixes.
            var m = HallMap.Decode(b.Encode());
            m.Id = Guid.NewGuid().ToString("N"); m.Gate = s.Gate; m.State = 0; m.Affixes.Clear();
            s.Map = m; s.Phase = MapPhase.Map;
            // The board's rooms are consumed by the map; Take and NewBoard refuse once the phase
            // is Map.
            b.Cells.Clear();
            Plugin.Log?.LogInfo($"[Чертоги/карты] карта {m.Id} упакована у {s.Gate} ({s.OwnerName}): ур.{m.Level} {m.Biome}, босс {m.Boss}, комнат {m.Cells.Count}, путь {c.PathRooms}");
            return true;
        }

        static bool Rune(BuildSession s, Ask a, out string why)
        {
            if (s.Map == null) { why = L.Id("enc.hmap.why.no-map", "There is no map in the cell"); return false; }
            // Count must be 1, and HallMapAffixes.WhyNot decides whether this rune fits the map
            // and phase.
            if (a.Count != 1) { why = "count"; return false; }
            why = HallMapAffixes.WhyNot(a.Arg, s.Map, s.Phase);
            if (why != null) { return false; }
            var plan = PlanOf(s.Map);
            // The seed mixes the map id and Txn, so the same request on the same map always rolls
            // the same result.
            bool ok = HallMapAffixes.Apply(a.Arg, s.Map, Seed(s.Map.Id + ":" + a.Txn), out why);
            // руна не должна менять план карты
            if (PlanOf(s.Map) != plan) { Plugin.Log?.LogError("[Чертоги/карты] руна изменила план карты - отменено"); why = "plan"; return false; }
            return ok;
        }

        /// <summary>
        /// Joins identity and layout fields and every cell as "C,R,Room" with ";" and "|". Affixes
        /// and State are left out, so a rune that changes only those passes the check in Rune.
        /// </summary>
        internal static string PlanOf(HallMap m)
        {
            return m == null ? "" : string.Join(";", new object[] {
                m.Id, m.Gate, (int)m.Biome, m.Level, m.Seed, m.W, m.H, m.Mask, m.EntryC, m.BossC, m.Boss,
                string.Join("|", System.Linq.Enumerable.Select(m.Cells, x => x.C + "," + x.R + "," + x.Room))
            });
        }

        // ---------------------------------------------------------------
        // Запуск
        // ---------------------------------------------------------------

        static Answer Launch(ZDO z, BuildSession s, Ask a, Action<Answer> later)
        {
            // Only a packed map, or one whose launch is still pending, can be launched; a running
            // map gets its own message.
            if (s.Map == null || (s.Phase != MapPhase.Map && s.Phase != MapPhase.Launching))
            {
                return new Answer { Why = s.Phase == MapPhase.Running ? L.Id("enc.hmap.why.running", "These halls are already open") : L.Id("enc.hmap.why.no-map", "There is no map in the cell"), Session = s };
            }
            if (HallMapApi.ServerLaunch == null)
            {
                return new Answer { Why = L.Id("enc.hmap.why.no-launch", "Launching the halls is not available yet"), Session = s };
            }
            // A pending launch younger than 15000 ms of game time is refused; an older one may be
            // retried.
            if (s.Phase == MapPhase.Launching && Now() - s.LaunchMs < 15000)
            {
                return new Answer { Why = L.Id("enc.hmap.why.launching", "The halls are being raised: wait a moment"), Session = s };
            }
            // The Launching phase and start time are saved before calling out, so a lost callback
            // leaves a session that can retry after 15 seconds.
            s.Phase = MapPhase.Launching; s.Map.State = 1; s.LaunchMs = Now(); s.Version++;
            Save(z, s);

            var party = Party(a);
            LastParty = party;

            var fz = z;
            var id = fz.m_uid;
            // The launcher gets a copy of the map, so it cannot alter the session's own map.
            var map = HallMap.Decode(s.Map.Encode());
            // Guards against the callback running twice and against the catch below overwriting a
            // result the callback already gave.
            bool answered = false;
            try
            {
                HallMapApi.ServerLaunch(map, party, (ok, runOrWhy) =>
                {
                    if (answered) { return; }
                    answered = true;

                    // The ZDO is reloaded by id because the session may have changed meanwhile. A
                    // result for a map id no longer in the session is ignored.
                    var fresh = ZDOMan.instance.GetZDO(id);
                    var st = Load(fresh);
                    if (st == null || st.Map == null || st.Map.Id != map.Id) { return; }
                    if (ok) { st.Phase = MapPhase.Running; st.Map.State = 2; st.RunId = runOrWhy ?? ""; }
                    else { st.Phase = MapPhase.Map; st.Map.State = 0; }
                    st.Version++;
                    Save(fresh, st);
                    if (ok) { SaveNow("launch"); }
                    Plugin.Log?.LogInfo("[Чертоги/карты] запуск карты " + map.Id + ": " + (ok ? "забег " + runOrWhy : "отказ: " + runOrWhy));
                    later?.Invoke(new Answer { Ok = ok, Why = ok ? null : (string.IsNullOrEmpty(runOrWhy) ? L.Id("enc.hmap.why.launch-failed", "The halls could not be raised: the map stays in its cell") : runOrWhy), Session = st });
                });
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Чертоги/карты] запуск: " + e);
                if (!answered)
                {
                    answered = true;
                    s.Phase = MapPhase.Map; s.Map.State = 0; s.Version++;
                    Save(z, s);
                    return new Answer { Why = L.Id("enc.hmap.why.launch-failed", "The halls could not be raised: the map stays in its cell"), Session = s };
                }
            }
            // An immediate Ok with no session; the real outcome comes through later. This is also
            // returned when ServerLaunch throws after its callback already ran.
            return new Answer { Ok = true };                       // ответ идёт из обратного зова
        }

        /// <summary>
        /// Game time in milliseconds, falling back to Unity's Time.time when there is no ZNet.
        /// </summary>
        static long Now() { return (long)((ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time) * 1000.0); }

        // Игроки в пределах 30 м от стола; просивший первым.
        static List<long> Party(Ask a)
        {
            // The requester comes first. Then each peer's character ZDO and each loaded player
            // within 30 m of At is added once, and peers with player id 0 are skipped.
            var list = new List<long> { a.Pid };
            if (ZNet.instance != null)
            {
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    var z = ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (z == null) { continue; }
                    long id = z.GetLong(ZDOVars.s_playerID, 0);
                    if (id != 0 && !list.Contains(id) && Vector3.Distance(z.GetPosition(), a.At) < 30f) { list.Add(id); }
                }
            }
            foreach (var pl in Player.GetAllPlayers())
            {
                if (pl == null || list.Contains(pl.GetPlayerID())) { continue; }
                if (Vector3.Distance(pl.transform.position, a.At) < 30f) { list.Add(pl.GetPlayerID()); }
            }
            return list;
        }

        // ---------------------------------------------------------------
        // Конец забега
        // ---------------------------------------------------------------

        public static void RunEnded(string mapId, bool victory)
        {
            // Only the first session holding this map id is marked spent, saved and pushed to its
            // client; the scan then stops.
            if (string.IsNullOrEmpty(mapId) || ZDOMan.instance == null) { return; }
            foreach (var z in All())
            {
                var s = Load(z);
                if (s?.Map == null || s.Map.Id != mapId) { continue; }
                s.Phase = MapPhase.Spent; s.Map.State = 3; s.Version++;
                Save(z, s);
                Plugin.Log?.LogInfo("[Чертоги/карты] карта " + mapId + " израсходована (" + (victory ? "победа" : "неудача") + ")");
                HallMapClient.Push(s);
                return;
            }
        }

        internal static void TestRunning(string gate, long owner, HallMap map)
        {
            // Uses or creates the session and forces it into Running with a "selftest" run id,
            // skipping the launch path.
            var z = Find(gate, owner) ?? Create(gate, owner, "selftest");
            var s = Load(z) ?? new BuildSession { Gate = gate, Owner = owner };
            map.State = 2; s.Map = map; s.Phase = MapPhase.Running; s.RunId = "selftest";
            Save(z, s);
        }

        internal static void Forget(string gate, long owner)
        {
            var z = Find(gate, owner);
            // The session ZDO is taken over by this peer before being destroyed, and the cache
            // entry is dropped whether or not a ZDO was found.
            if (z != null) { if (!z.IsOwner()) { z.SetOwner(ZDOMan.GetSessionID()); } ZDOMan.instance.DestroyZDO(z); }
            index.Remove(Key(gate, owner));
        }

        /// <summary>
        /// Returns the stored session or null, and never creates one.
        /// </summary>
        internal static BuildSession Peek(string gate, long owner) { return Load(Find(gate, owner)); }
    }
}
