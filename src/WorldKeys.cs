/*
 * Keeps a mod-owned set of world keys (a lower-case name with an optional value) outside the
 * game's global keys, with the server as the only writer. A client applies a change locally and
 * sends it up; the server applies it and broadcasts a delta, and joining or unsynced clients
 * receive the whole set. Names matched by Backed are personal records. They live in the local
 * character's custom data as one comma-joined copy per world plus optional notes, and they never
 * enter the shared store or its packets. Harmony patches on ZoneSystem reset the store per
 * session, register the RPCs, fold the mod's keys into one compressed save line, parse that line
 * back on load, and route the game's set, remove and read of owned keys here. Version and
 * copyStamp are bumped on changes so that Lines, PersonalRead and EarnedAll can cache their
 * results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class WorldKeys
    {
        /// <summary>
        /// Prefix of the single line the whole store is written under in the world save. Owns
        /// excludes it, and LoadLine recognises it when it is followed by a space.
        /// </summary>
        public const string SaveKey = "pov_worldkeys_v1";

        /// <summary>
        /// RPC names; each handler is registered in Register and acts only on the side its IsServer
        /// check allows.
        /// </summary>
        private const string SetRpc = "PoV_WorldKeySet";
        private const string RemoveRpc = "PoV_WorldKeyRemove";
        private const string DeltaRpc = "PoV_WorldKeyDelta";
        private const string AllRpc = "PoV_WorldKeysAll";
        private const string AskRpc = "PoV_WorldKeysAsk";

        /// <summary>
        /// The shared store maps a lower-case name to its value, and an empty value means a bare
        /// key. It is written only by Apply, the load and reset code, Restore and the test helpers.
        /// </summary>
        private static readonly Dictionary<string, string> data = new Dictionary<string, string>();
        /// <summary>
        /// Cached result of Lines, rebuilt when linesFor, linesStamp or linesPlayer no longer match
        /// Version, copyStamp and the local player.
        /// </summary>
        private static List<string> lines = new List<string>();
        private static int linesFor = -1;
        static Player linesPlayer;
        /// <summary>
        /// Bumped on every change to the store or to a personal record that readers need to notice;
        /// caches compare against it instead of re-reading.
        /// </summary>
        public static int Version { get; private set; }
        public static int Count { get { return data.Count; } }

        // ключи мира этой игры уже получены. У хозяина - сразу, это его хранилище;
        // у гостя - когда пришли от хозяина (иначе объекты решают по пустому хранилищу).
        public static bool Synced { get; private set; }
        /// <summary>
        /// Number of loose legacy keys the last world load moved into the store; it is reset per
        /// session and per load.
        /// </summary>
        public static int Migrated { get; private set; }

        /// <summary>
        /// Raised with (name, value, present) after each actual change, both for the store and for
        /// personal records; Fire reports and swallows subscriber exceptions.
        /// </summary>
        public static event Action<string, string, bool> Changed;

        // Имена, которые ведёт мод: pov_*, кроме pov_vcombat* и самого SaveKey.
        public static bool Owns(string name)
        {
            // The comparison ignores case, so "POV_X" is owned, while anything starting with
            // "pov_vcombat" or with SaveKey is left to the game.
            return name != null
                && name.StartsWith("pov_", StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith("pov_vcombat", StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith(SaveKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reduces a line to its lower-case name: the text before the first space, or the whole
        /// string when there is none or it starts with a space. "Pov_A 5" gives "pov_a"; null gives
        /// "".
        /// </summary>
        static string Name(string name)
        {
            if (name == null) return "";
            int sp = name.IndexOf(' ');
            return (sp > 0 ? name.Substring(0, sp) : name).ToLowerInvariant();
        }

        // Кэш ключей персонажа из копии текущего мира.
        static readonly Dictionary<string, string> personal = new Dictionary<string, string>();
        static Player personalFor;
        static string personalRaw;
        static string personalWorld;

        /// <summary>
        /// Parses the local character's copy for the current world into a name-to-value map and
        /// reuses that map until the player, the raw custom-data string or the world id changes.
        /// </summary>
        static Dictionary<string, string> PersonalRead()
        {
            Player p = Player.m_localPlayer;
            string world = WorldId;
            string raw = null;
            if (p != null) p.m_customData.TryGetValue(CopyPrefix + world, out raw);
            // Comparing the raw string also catches edits made by Keep or elsewhere, without
            // needing a separate stamp.
            if (p == personalFor && raw == personalRaw && world == personalWorld) return personal;
            personalFor = p; personalRaw = raw; personalWorld = world;
            personal.Clear();
            if (!string.IsNullOrEmpty(raw))
            {
                // Records are "name value" joined by commas; each is split like a save line, empty
                // records are skipped, and a later duplicate of a name overwrites the earlier one.
                foreach (string one in raw.Split(','))
                {
                    string name, value; Split(one, out name, out value);
                    if (name.Length > 0) personal[name] = value;
                }
            }
            return personal;
        }

        // Читает и хранилище, и личные ключи персонажа.
        public static bool Has(string name) { string v; return Get(name, out v); }
        /// <summary>
        /// Backed names are answered only from the character's copy, even when the store holds the
        /// same name; all other names only from the store. The name is normalized first, so "POV_A
        /// extra" looks up "pov_a".
        /// </summary>
        public static bool Get(string name, out string value)
        {
            name = Name(name);
            if (Backed(name)) return PersonalRead().TryGetValue(name, out value);
            if (data.TryGetValue(name, out value)) return true;
            value = null; return false;
        }

        static int linesStamp = -1;

        /// <summary>
        /// Returns store entries as "name" or "name value", skipping backed names, followed by the
        /// character's copy for this world, so personal records appear in the list without being in
        /// the store.
        /// </summary>
        public static IReadOnlyList<string> Lines()
        {
            // A change to the store, to a copy record, or to which player is local invalidates the
            // cache.
            if (linesFor != Version || linesStamp != copyStamp || linesPlayer != Player.m_localPlayer)
            {
                var list = new List<string>(data.Count);
                foreach (var kv in data)
                {
                    if (Backed(kv.Key)) continue;
                    list.Add(kv.Value.Length > 0 ? kv.Key + " " + kv.Value : kv.Key);
                }
                list.AddRange(Remembered(Player.m_localPlayer));
                // A new list is assigned instead of clearing the old one, so a list returned
                // earlier stays unchanged.
                lines = list; linesFor = Version; linesStamp = copyStamp; linesPlayer = Player.m_localPlayer;
            }
            return lines;
        }

        /// <summary>
        /// Collects names from Lines that start with prefix, compared ordinally; names are
        /// lower-case at this point, so only a lower-case prefix can match.
        /// </summary>
        public static List<string> Names(string prefix)
        {
            var result = new List<string>();
            foreach (string line in Lines())
            {
                string nm = Name(line);
                if (nm.StartsWith(prefix, StringComparison.Ordinal)) result.Add(nm);
            }
            return result;
        }

        /// <summary>
        /// Trims, splits at the first space and lower-cases both halves: "POV_Boss Done" gives name
        /// "pov_boss" and value "done", and a line without a space gives an empty value. An empty
        /// or null line gives an empty name, which callers treat as nothing to do.
        /// </summary>
        static void Split(string line, out string name, out string value)
        {
            line = (line ?? "").Trim();
            int sp = line.IndexOf(' ');
            name = sp > 0 ? line.Substring(0, sp) : line;
            name = name.ToLowerInvariant();
            value = sp > 0 ? line.Substring(sp + 1).ToLowerInvariant() : "";
        }

        /// <summary>
        /// With no ZNet instance (no network session) this side counts as the server and writes
        /// directly.
        /// </summary>
        static bool IsServer
        {
            get { return ZNet.instance == null || ZNet.instance.IsServer(); }
        }

        /// <summary>
        /// Sets a key from "name" or "name value". Backed names go to ProgressAwards.Share first
        /// and are written to the personal copy only when it returns false. On a client the change
        /// is applied locally before the server confirms it; the server's delta then finds the same
        /// value and changes nothing.
        /// </summary>
        public static void Set(string line)
        {
            string name, value; Split(line, out name, out value);
            if (name.Length == 0) return;
            if (Backed(name)) { if (!ProgressAwards.Share(name, value)) Personal(name, value, true); return; }
            if (IsServer) { ServerApply(name, value, true); return; }
            Apply(name, value, true);
            ZRoutedRpc zr = ZRoutedRpc.instance;
            if (zr != null) zr.InvokeRoutedRPC(zr.GetServerPeerID(), SetRpc, name + (value.Length > 0 ? " " + value : ""));
        }

        /// <summary>
        /// Same routing as Set, for removal; backed names are removed from the personal copy only,
        /// without going through ProgressAwards.
        /// </summary>
        public static void Remove(string name)
        {
            name = Name(name); if (name.Length == 0) return;
            if (Backed(name)) { Personal(name, "", false); return; }
            if (IsServer) { ServerApply(name, "", false); return; }
            Apply(name, "", false);
            ZRoutedRpc zr = ZRoutedRpc.instance;
            if (zr != null) zr.InvokeRoutedRPC(zr.GetServerPeerID(), RemoveRpc, name);
        }

        /// <summary>
        /// Lets award code write a personal record directly, skipping the Share step that Set uses.
        /// </summary>
        internal static void ApplyPersonalAward(string name, string value) { Personal(name, value, true); }

        /// <summary>
        /// Writes or removes a personal (backed) record in the character's copy for the current
        /// world.
        /// </summary>
        static void Personal(string name, string value, bool present)
        {
            // До появления самого персонажа запись негде держать.
            if (Player.m_localPlayer == null) return;
            string current;
            // Skips when the copy already matches: for removal the name only has to be absent, for
            // setting the value must match as well.
            if (Get(name, out current) == present && (!present || current == value)) return;
            Mirror(name, value, present);
            Version++;
            Fire(name, value, present);
            // Only additions schedule a save, one second from now; SaveIfDue carries it out.
            if (present) saveAt = Time.unscaledTime + 1f;
        }

        static float saveAt = -1f;

        // Сохранение персонажа с задержкой - когда он жив и не в телепорте.
        static void SaveIfDue()
        {
            // A negative saveAt means no save is pending.
            if (saveAt < 0 || Time.unscaledTime < saveAt) return;
            Player p = Player.m_localPlayer;
            Game g = Game.instance;
            // While the character is missing, teleporting or dead, saving is pushed back two
            // seconds at a time and retried from the OldTick update.
            if (p == null || g == null || p.IsTeleporting() || p.IsDead()) { saveAt = Time.unscaledTime + 2f; return; }
            saveAt = -1f;
            try { g.SavePlayerProfile(false, false); Plugin.Log?.LogInfo("[WorldKeys] новое достижение - персонаж сохранён"); }
            catch (Exception ex) { Guard.Report("ключи мира: сохранение персонажа", ex); }
        }

        // Сервер: изменить и разослать всем (новые получают весь набор при подключении).
        static void ServerApply(string name, string value, bool present)
        {
            // This is the world broadcast path; it sends only real changes.
            if (Backed(name)) return;           // личные записи миру не раздаются
            if (!Apply(name, value, present)) return;          // ничего не изменилось - не шлём
            ZRoutedRpc zr = ZRoutedRpc.instance;
            if (zr == null) return;
            var pkg = new ZPackage();
            pkg.Write(present); pkg.Write(name); pkg.Write(value);
            Sent++;
            // Peer id 0 is the broadcast target; the Delta handler's IsServer check drops the copy
            // that comes back to the server.
            zr.InvokeRoutedRPC(0L, DeltaRpc, pkg);
        }

        /// <summary>
        /// Counts deltas broadcast by ServerApply; Fresh does not reset it.
        /// </summary>
        public static int Sent { get; private set; }

        // Единственная точка записи. Возвращает, изменилось ли хранилище.
        static bool Apply(string name, string value, bool present)
        {
            if (Backed(name)) return false;   // личные записи миру не раздаются
            if (present)
            {
                string cur;
                // Setting the same value again is not a change: no Version bump, no event, no
                // broadcast.
                if (data.TryGetValue(name, out cur) && cur == value) return false;
                data[name] = value;
            }
            else if (!data.Remove(name))
            {
                if (!receiving) { try { ForgetInCopy(name); } catch (Exception ex) { Guard.Report("ключи мира: копия " + name, ex); } }
                return false;
            }
            Version++;
            Fire(name, value, present);
            return true;
        }

        // Исключение подписчика не ломает вызывающий код.
        static void Fire(string name, string value, bool present)
        {
            // The delegate is copied to a local first, so a subscriber removed in the meantime
            // cannot leave a null call.
            var h = Changed;
            if (h == null) return;
            try { h(name, value, present); }
            catch (Exception ex) { Guard.Report("ключи мира: " + name, ex); }
        }

        // Регистрация привязана к объекту ZRoutedRpc -
        // пересоздаётся вместе с сессией.
        static ZRoutedRpc registered;
        /// <summary>
        /// nextAsk is the Time.time of the next client request for the full set; zero means the
        /// first Ask pass has not armed it yet.
        /// </summary>
        static float nextAsk;
        /// <summary>
        /// loading is true between ZoneSystem.Load's prefix and its finalizer (and during
        /// TestLoad); while it is set, the GlobalKeyAdd prefix hands lines to LoadLine.
        /// </summary>
        static bool loading;
        /// <summary>
        /// legacy holds loose pov_ keys found while loading, kept aside so the compact save line
        /// takes precedence over them.
        /// </summary>
        static Dictionary<string, string> legacy;

        /// <summary>
        /// Registers once per ZRoutedRpc instance: a second call with the same instance returns
        /// early, while a new session's instance, or Fresh clearing registered, leads to
        /// registering again.
        /// </summary>
        static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || registered == rpc) return;
            registered = rpc;
            ProgressAwards.Register();
            // Client requests to set or remove arrive here; only the server acts on them and
            // rebroadcasts through ServerApply.
            rpc.Register<string>(SetRpc, delegate(long sender, string line)
            {
                if (!IsServer) return;
                string name, value; Split(line, out name, out value);
                if (name.Length > 0) ServerApply(name, value, true);
            });
            rpc.Register<string>(RemoveRpc, delegate(long sender, string name)
            {
                if (!IsServer) return;
                name = Name(name);
                if (name.Length > 0) ServerApply(name, "", false);
            });
            // Deltas go straight into the store on clients, without being re-sent.
            rpc.Register<ZPackage>(DeltaRpc, delegate(long sender, ZPackage pkg)
            {
                if (IsServer) return; // эхо собственного RPC
                bool present = pkg.ReadBool();
                string name = pkg.ReadString();
                string value = pkg.ReadString();
                Apply(name, value, present);
            });
            rpc.Register<ZPackage>(AllRpc, delegate(long sender, ZPackage pkg)
            {
                if (!IsServer) ReceiveAll(pkg);
            });
            // A client that asks receives the full set, sent to that client only.
            rpc.Register(AskRpc, delegate(long sender)
            {
                if (IsServer) rpc.InvokeRoutedRPC(sender, AllRpc, Pack());
            });
        }

        /// <summary>
        /// Writes an int count followed by key and value strings in pairs. The count is taken in a
        /// separate pass over the same filter so it matches the number of pairs written.
        /// </summary>
        static ZPackage Pack()
        {
            // Личные записи в пакет не идут.
            int n = 0; foreach (var kv in data) if (!Backed(kv.Key)) n++;
            var pkg = new ZPackage();
            pkg.Write(n);
            foreach (var kv in data) { if (Backed(kv.Key)) continue; pkg.Write(kv.Key); pkg.Write(kv.Value); }
            return pkg;
        }

        /// <summary>
        /// Reads the layout written by Pack; a repeated key keeps its last value.
        /// </summary>
        static Dictionary<string, string> Unpack(ZPackage pkg)
        {
            var result = new Dictionary<string, string>();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                string k = pkg.ReadString(), v = pkg.ReadString();
                result[k] = v;
            }
            return result;
        }

        // Набор мира от хозяина ЗАМЕНЯЕТ локальное хранилище целиком.
        static void ReceiveAll(ZPackage pkg)
        {
            Dictionary<string, string> incoming = Unpack(pkg);
            // Записи, которых нет в пришедшем наборе, - их отменил хозяин.
            var stale = new List<string>();
            // Stale keys are collected first because Apply removes from data, and the dictionary
            // cannot change while its keys are being enumerated.
            foreach (string key in data.Keys) { if (!incoming.ContainsKey(key)) stale.Add(key); }
            // While receiving is true, Mirror leaves the character's copy alone.
            receiving = true;
            try
            {
                // Entries go through Apply instead of replacing the dictionary, so Changed fires
                // once for each removed, added or altered key and unchanged keys fire nothing.
                foreach (string key in stale) Apply(key, "", false);
                foreach (KeyValuePair<string, string> kv in incoming) Apply(kv.Key, kv.Value, true);
            }
            finally { receiving = false; }
            // Version is bumped even when nothing changed, so caches rebuild after every full
            // sync.
            Synced = true; Version++;
            Plugin.Log?.LogInfo("[WorldKeys] получено от хозяина мира: " + data.Count);
        }

        // --- сохранение в сейв мира ---------------------------------------

        // Хранилище в строку сейв-файла: имя пакета и его сжатое тело в шестнадцатеричном виде.
        internal static string Encode()
        {
            // Each compressed byte becomes two lower-case hex digits (byte 10 becomes "0a"), so
            // the line is SaveKey, a space, then twice as many characters as there are compressed
            // bytes.
            byte[] z = Pack().GetCompressed();
            var b = new System.Text.StringBuilder(SaveKey.Length + 1 + z.Length * 2).Append(SaveKey).Append(' ');
            foreach (byte v in z) b.Append(v.ToString("x2"));
            return b.ToString();
        }

        /// <summary>
        /// Reverses Encode: takes the hex after the first space, two digits per byte, and a
        /// trailing odd digit is dropped by the integer division. Bad hex or a bad package throws,
        /// and LoadLine catches it.
        /// </summary>
        internal static Dictionary<string, string> Decode(string line)
        {
            int sp = line.IndexOf(' ');
            string hex = sp > 0 ? line.Substring(sp + 1).Trim() : "";
            var raw = new byte[hex.Length / 2];
            for (int i = 0; i < raw.Length; i++) raw[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            var pkg = new ZPackage(raw);
            pkg.Decompress();
            return Unpack(pkg);
        }

        /// <summary>
        /// Returns true when the line is consumed here, so the GlobalKeyAdd prefix stops the game
        /// from adding it as a global key; false leaves the line to the game.
        /// </summary>
        internal static bool LoadLine(string keyStr)
        {
            if (keyStr == null) return false;
            // Lines with this prefix are consumed but not stored.
            if (keyStr.StartsWith("pt_loot_first_", StringComparison.OrdinalIgnoreCase)) return true;
            if (keyStr.StartsWith(SaveKey + " ", StringComparison.OrdinalIgnoreCase))
            {
                try { foreach (KeyValuePair<string, string> kv in Decode(keyStr))
                    {
                        // достижения в сейве лежат отдельно от ключей мира (см. OldPrefix)
                        if (Backed(kv.Key)) data[OldName(kv.Key)] = kv.Value; else data[kv.Key] = kv.Value;
                    } }
                catch (Exception ex) { Plugin.Log?.LogError("[WorldKeys] строка сохранения не читается: " + ex.Message); }
                // The compact line counts as consumed even when decoding fails, so it never
                // becomes a global key.
                return true;
            }
            // For loose owned keys, backed names are renamed with OldPrefix so MigrateOld can
            // credit them per character, and during a load they wait in legacy for the finalizer.
            if (!Owns(keyStr)) return false;
            string name, value; Split(keyStr, out name, out value);
            if (Backed(name)) name = OldName(name);
            if (legacy != null) legacy[name] = value; else Apply(name, value, true);
            return true;
        }

        // Строка в том виде, в котором она лежит в сейв-файле - для тестов.
        internal static string EncodeForTest(Dictionary<string, string> d)
        {
            // Writes every entry of d, backed names included, in the same count-then-pairs layout
            // as Pack.
            var pkg = new ZPackage();
            pkg.Write(d.Count);
            foreach (KeyValuePair<string, string> kv in d) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            byte[] z = pkg.GetCompressed();
            var b = new System.Text.StringBuilder(SaveKey).Append(' ');
            foreach (byte v in z) b.Append(v.ToString("x2"));
            return b.ToString();
        }

        // Прогон строк через GlobalKeyAdd, как при загрузке мира; хранилище потом восстанавливается.
        internal static Dictionary<string, string> TestLoad(ZoneSystem zs, IEnumerable<string> lines)
        {
            // The live store is copied here and put back in finally, with a Version bump, so a
            // test load leaves the store as it was.
            Dictionary<string, string> keep = new Dictionary<string, string>(data);
            try
            {
                loading = true;
                legacy = new Dictionary<string, string>();
                data.Clear();
                foreach (string s in lines) zs.GlobalKeyAdd(s, true);
                // Legacy keys fill only names the compact line did not set, as in the Load
                // finalizer, except that backed names are not skipped here.
                foreach (KeyValuePair<string, string> kv in legacy)
                    if (!data.ContainsKey(kv.Key)) data[kv.Key] = kv.Value;
                return new Dictionary<string, string>(data);
            }
            finally { loading = false; legacy = null; data.Clear(); foreach (var kv in keep) data[kv.Key] = kv.Value; Version++; }
        }

        /// <summary>
        /// Predicates that decide which names are personal; Backup appends more, and a name is
        /// backed if any of them returns true.
        /// </summary>
        static readonly List<Func<string, bool>> backed = new List<Func<string, bool>>
        {
            Dungeons.PaysPoints, Dungeons.KindKey, Runestones.PaysPoints, Monoliths.PaysPoints,
        };

        /// <summary>
        /// Worlds each loaded profile knew at load time; the keys are weak, so the table does not
        /// keep a profile alive.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PlayerProfile, HashSet<long>> worldsAtLoad
            = new System.Runtime.CompilerServices.ConditionalWeakTable<PlayerProfile, HashSet<long>>();

        /// <summary>
        /// oldVersion is the Version seen by the last MigrateOld pass; together with oldFor and
        /// oldWorld it lets MigrateOld skip repeated passes while nothing has changed.
        /// </summary>
        static int oldVersion = -1;

        /// <summary>
        /// Functions that return a note for a backed name; Notes appends more, and NoteOf takes the
        /// first non-empty answer.
        /// </summary>
        static readonly List<Func<string, string>> noters = new List<Func<string, string>>
        {
            Runestones.BiomeNote,
        };

        public static void Backup(Func<string, bool> which)
        {
            if (which != null) backed.Add(which);
        }

        /// <summary>
        /// Two prefixes are personal regardless of the list; otherwise a name is personal when any
        /// registered predicate accepts it.
        /// </summary>
        static bool Backed(string name)
        {
            if (name != null) { if (name.StartsWith("pov_mono_won_", StringComparison.Ordinal) || name.StartsWith("pov_mono_gen_", StringComparison.Ordinal)) return true; }
            foreach (var w in backed) if (w(name)) return true;
            return false;
        }

        // --- прежние записи персонажа ---------------------------------------
        internal static bool IsPersonalRecord(string customKey)
        {
            // True for custom-data keys that hold a world copy or that copy's notes.
            return customKey != null && (customKey.StartsWith(CopyPrefix, StringComparison.Ordinal) || customKey.StartsWith(NotePrefix, StringComparison.Ordinal));
        }

        // Идентификатор мира для ключа в персонаже.
        static string WorldId
        {
            // Invariant culture keeps the UID text independent of the user's locale, so the same
            // world always maps to the same custom-data key.
            get { return ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) : "0"; }
        }

        // Копия каждого мира - отдельная запись custom-data персонажа.
        const string CopyPrefix = "pt.wk.";

        // Подписи к записям копии мира.
        const string NotePrefix = "pt.wkn.";
        static bool receiving;
        /// <summary>
        /// The current world's copy is stored under CopyPrefix plus WorldId as comma-joined "name"
        /// or "name value" records; with no network session that world is "0".
        /// </summary>
        static string BackupKey { get { return CopyPrefix + WorldId; } }

        // Записи копии текущего мира у персонажа.
        internal static HashSet<string> Remembered(Player p)
        {
            // Unlike PersonalRead, this returns whole trimmed records ("name value") as a new set
            // that the caller may edit and pass to Keep.
            var set = new HashSet<string>(StringComparer.Ordinal);
            string raw;
            if (p != null && p.m_customData.TryGetValue(BackupKey, out raw) && !string.IsNullOrEmpty(raw))
                foreach (string v in raw.Split(',')) { string k = v.Trim(); if (k.Length > 0) set.Add(k); }
            return set;
        }

        /// <summary>
        /// Writes the set back as the current world's copy, bumps copyStamp so cached readers
        /// rebuild, and adds missing notes. HashSet order is not defined, so the order of records
        /// in the string can change.
        /// </summary>
        static void Keep(Player p, HashSet<string> set)
        {
            if (p == null) return;
            p.m_customData[BackupKey] = string.Join(",", new List<string>(set).ToArray());
            copyStamp++;
            Annotate(p, set);
        }

        /// <summary>
        /// Replaces the record for name in the character's copy: every record with that name is
        /// removed, and when present is true one new record is added. For example, copy
        /// "pov_mono_won_a 1" set to value "2" becomes "pov_mono_won_a 2".
        /// </summary>
        static void Mirror(string name, string value, bool present)
        {
            Player p = Player.m_localPlayer;
            if (p == null || receiving || backed.Count == 0 || !Backed(name)) return;
            HashSet<string> set = Remembered(p);
            string v = value.Length > 0 ? name + " " + value : name;
            set.RemoveWhere(delegate(string l) { return Name(l) == name; });
            // A record containing a comma would split into two when read back, so it is dropped
            // instead of stored.
            if (present && v.IndexOf(',') < 0) set.Add(v); // запятая - разделитель записей копии
            Keep(p, set);
        }

        // Снятие записи из копии персонажа.
        static void ForgetInCopy(string name)
        {
            Player p = Player.m_localPlayer;
            if (p == null || backed.Count == 0 || !Backed(name)) return;
            HashSet<string> set = Remembered(p);
            if (set.RemoveWhere(delegate(string l) { return Name(l) == name; }) > 0) Keep(p, set);
        }

        // Личные записи из хранилища мира убираются.
        internal static int Restore(Player p)
        {
            // Takes backed names that ended up in the shared store out of it, bumping Version when
            // any were removed.
            var stray = new List<string>();
            foreach (string key in data.Keys) if (Backed(key)) stray.Add(key);
            foreach (string key in stray) data.Remove(key);
            if (stray.Count > 0) Version++;
            return 0;
        }

        /// <summary>
        /// Backed names found in a world save are kept in the store under this prefix, such as
        /// "pov_old|pov_mono_won_a", until MigrateOld credits them.
        /// </summary>
        internal const string OldPrefix = "pov_old|";
        /// <summary>
        /// Per-world custom-data marker; once it is set, MigrateOld does nothing further for that
        /// character and world.
        /// </summary>
        const string OldDonePrefix = "pov.wkold.";

        static string OldName(string name) { return OldPrefix + name; }
        internal static bool IsOld(string name) { return name != null && name.StartsWith(OldPrefix, StringComparison.Ordinal); }

        /// <summary>
        /// State captured at spawn: whether the local character already had a copy or notes for
        /// this world before this session could add any.
        /// </summary>
        static Player copyAtSpawnFor;
        static string copyAtSpawnWorld;
        static bool copyAtSpawn;

        static void NoteCopyAtSpawn(Player p)
        {
            copyAtSpawnFor = p;
            copyAtSpawnWorld = WorldId;
            copyAtSpawn = p?.m_customData != null
                && (p.m_customData.ContainsKey(CopyPrefix + copyAtSpawnWorld)
                    || p.m_customData.ContainsKey(NotePrefix + copyAtSpawnWorld));
        }

        /// <summary>
        /// Test overrides: TestVisited forces the answer of VisitedBefore, and TestPauseOld stops
        /// the periodic MigrateOld.
        /// </summary>
        internal static bool? TestVisited;
        internal static bool TestPauseOld;

        /// <summary>
        /// Decides whether the character was in this world before this session and gives a reason
        /// for the log. The checks run in order: the test override, the record taken at spawn, then
        /// the worlds the profile knew when it was loaded.
        /// </summary>
        static bool VisitedBefore(Player p, string world, out string why)
        {
            why = null;
            if (TestVisited.HasValue) { why = "test"; return TestVisited.Value; }
            if (copyAtSpawnFor == p && copyAtSpawnWorld == world && copyAtSpawn) { why = "character record of this world"; return true; }
            PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            long id;
            HashSet<long> worlds;
            // World ids are numeric UIDs, so the "0" world also parses; a profile with no snapshot
            // answers false.
            if (prof != null && long.TryParse(world, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && worldsAtLoad.TryGetValue(prof, out worlds) && worlds.Contains(id)) { why = "profile world data"; return true; }
            return false;
        }

        /// <summary>
        /// Time.time of the next OldTick call to MigrateOld.
        /// </summary>
        static float oldNext;

        /// <summary>
        /// Credits backed records that the world save held under OldPrefix to the local character's
        /// copy, once per character and world. Returns -1 when it skips, 0 when the character is
        /// new to the world, and otherwise the number of records added.
        /// </summary>
        internal static int MigrateOld(Player p)
        {
            // Waits until the store is synced, so on a client the old entries from the host are
            // already present.
            if (p?.m_customData == null || !Synced) return -1;
            string world = WorldId;
            // Repeated polls with the same player, world and store Version are skipped; any change
            // to the store allows a new check.
            if (p == oldFor && world == oldWorld && oldVersion == Version) return -1;
            oldFor = p; oldWorld = world; oldVersion = Version;
            string done = OldDonePrefix + world;
            if (p.m_customData.ContainsKey(done)) return -1;
            var old = new List<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, string> kv in data) if (IsOld(kv.Key)) old.Add(kv);
            if (old.Count == 0) return -1;
            string why;
            // A character that was never here receives nothing, and the marker "new" stops later
            // passes.
            if (!VisitedBefore(p, world, out why))
            {
                p.m_customData[done] = "new";
                Plugin.Log?.LogInfo("[WorldKeys] старые записи мира (" + old.Count + "): персонаж здесь впервые - не переносятся");
                return 0;
            }
            HashSet<string> copy = Remembered(p);
            var fresh = new HashSet<string>(StringComparer.Ordinal);
            foreach (var kv in old)
            {
                string name = kv.Key.Substring(OldPrefix.Length);
                // Entries whose name is empty or not backed are ignored.
                if (name.Length == 0 || !Backed(name)) continue;
                string v = kv.Value.Length > 0 ? name + " " + kv.Value : name;
                bool have = false;
                foreach (string l in copy) if (Name(l) == name) { have = true; break; }
                // A name already in the copy keeps its current record, and records with commas are
                // skipped as in Mirror. For example, three old entries with one already in the
                // copy give a fresh count of 2 and the marker "credited 2".
                if (v.IndexOf(',') < 0 && !have) { copy.Add(v); fresh.Add(name); }
            }
            if (fresh.Count > 0) Keep(p, copy);
            p.m_customData[done] = "credited " + fresh.Count;
            Plugin.Log?.LogInfo("[WorldKeys] старые записи мира: персонажу перенесено " + fresh.Count + " из " + old.Count + " (" + why + ")");
            // Progress is notified only when something was credited.
            if (fresh.Count > 0) Progress.Current?.AfterChange();
            return fresh.Count;
        }

        /// <summary>
        /// Test helpers that place, drop or reset old entries, copies and the spawn record
        /// directly; those that touch the store or copy bump Version or copyStamp.
        /// </summary>
        internal static void TestPutOld(string name, string value)
        {
            data[OldName(Name(name))] = value ?? ""; Version++;
        }
        internal static void TestDropOld()
        {
            var del = new List<string>();
            foreach (string key in data.Keys) if (IsOld(key)) del.Add(key);
            foreach (string key in del) data.Remove(key);
            Version++;
        }
        internal static void TestForgetMigration() { oldFor = null; oldVersion = -1; }
        internal static string OldDoneKeyForTest { get { return OldDonePrefix + WorldId; } }
        internal static void TestNoteSpawn(Player p) { NoteCopyAtSpawn(p); }

        internal static void TestDropCopy(Player p, string name)
        {
            HashSet<string> rem = Remembered(p);
            rem.RemoveWhere(delegate(string l) { return Name(l) == Name(name); });
            Keep(p, rem);
        }

        internal static void TestForget(string name) { if (data.Remove(Name(name))) Version++; }

        /// <summary>
        /// Simulates a full set from the host without one name, so ReceiveAll's removal of stale
        /// keys can be exercised.
        /// </summary>
        internal static void TestReceiveWithout(string name)
        {
            var pkg = new ZPackage();
            string n = Name(name);
            var keep = new List<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, string> kv in data) if (kv.Key != n) keep.Add(kv);
            pkg.Write(keep.Count);
            foreach (KeyValuePair<string, string> kv in keep) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            // The read position is set back to the start so Unpack reads from the count written
            // above.
            pkg.SetPos(0);
            ReceiveAll(pkg);
        }

        public static void Notes(Func<string, string> noter)
        {
            if (noter != null) noters.Add(noter);
        }

        /// <summary>
        /// A noter that throws is skipped, like one that returns nothing.
        /// </summary>
        static string NoteOf(string name)
        {
            foreach (var ask in noters)
            {
                string note = null;
                try { note = ask(name); } catch { }
                if (!string.IsNullOrEmpty(note)) return note;
            }
            return null;
        }

        // Подписи одного мира - пары name=note через запятую.
        static Dictionary<string, string> ReadNotes(Player p, string world)
        {
            // Each pair is split at its first '=', so a note may contain '='; a pair without '='
            // or with an empty name is dropped.
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            string raw;
            if (p != null && p.m_customData.TryGetValue(NotePrefix + world, out raw) && !string.IsNullOrEmpty(raw))
                foreach (string v in raw.Split(','))
                {
                    int eq = v.IndexOf('=');
                    if (eq > 0) map[v.Substring(0, eq)] = v.Substring(eq + 1);
                }
            return map;
        }

        // Подписи к записям копии, у которых их ещё нет.
        static void Annotate(Player p, HashSet<string> copy)
        {
            // Notes are only added for names that lack one; existing notes are never rewritten.
            if (p == null || noters.Count == 0) return;
            var map = ReadNotes(p, WorldId);
            bool changed = false;
            foreach (string l in copy)
            {
                string name, value; Split(l, out name, out value);
                if (name.Length == 0 || map.ContainsKey(name)) continue;
                string note = NoteOf(name);
                // Notes containing ',' or '=', the separators of the note string, are not stored.
                if (note != null && note.IndexOf(',') < 0 && note.IndexOf('=') < 0) { map[name] = note; changed = true; }
            }
            if (!changed) return;
            var parts = new List<string>(map.Count);
            foreach (KeyValuePair<string, string> kv in map) parts.Add(kv.Key + "=" + kv.Value);
            p.m_customData[NotePrefix + WorldId] = string.Join(",", parts.ToArray());
            // copyStamp is bumped only when the notes actually changed.
            copyStamp++;
        }

        /// <summary>
        /// Cached result of EarnedAll, reused while the player, Version, copyStamp and world match
        /// and less than a second has passed.
        /// </summary>
        static readonly List<Earned> earned = new List<Earned>();
        static int earnedVersion = -1, earnedStamp = -1;
        public static int CopyStamp { get { return copyStamp; } }

        // Все достижения персонажа по копиям всех миров.
        public static IReadOnlyList<Earned> EarnedAll(Player p)
        {
            // Lists every backed record in every world copy of the character, one entry per world
            // and name, with its note and whether that world is the current one.
            string here = WorldId;
            // The one-second expiry also rebuilds the list when custom data changed without a
            // copyStamp bump.
            if (p == earnedFor && earnedVersion == Version && earnedStamp == copyStamp && earnedWorld == here && Time.unscaledTime < earnedAt) return earned;
            earnedFor = p; earnedVersion = Version; earnedStamp = copyStamp; earnedWorld = here; earnedAt = Time.unscaledTime + 1.0f;
            earned.Clear();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            Dictionary<string, string> hereNotes = ReadNotes(p, here);
            if (p?.m_customData == null) return earned;
            foreach (string key in new List<string>(p.m_customData.Keys))
            {
                // Note keys never pass this check, because the sixth character of NotePrefix
                // differs from that of CopyPrefix.
                if (!key.StartsWith(CopyPrefix, StringComparison.Ordinal)) continue;
                string world = key.Substring(CopyPrefix.Length);
                bool isHere = world == here;
                string raw = p.m_customData[key];
                if (string.IsNullOrEmpty(raw)) continue;
                Dictionary<string, string> notes = isHere ? hereNotes : ReadNotes(p, world);
                foreach (string rec in raw.Split(','))
                {
                    string name, value; Split(rec, out name, out value);
                    if (name.Length == 0 || !Backed(name)) continue;
                    // The first record of a name in a world is kept; later duplicates in the same
                    // copy are skipped.
                    if (!seen.Add(world + "|" + name)) continue;
                    string note;
                    earned.Add(new Earned { World = world, Name = name, Value = value, Note = notes.TryGetValue(name, out note) ? note : null, Here = isHere });
                }
            }
            return earned;
        }

        internal static void TestPutCopy(Player p, string world, IEnumerable<string> lines, string notes = null)
        {
            p.m_customData[CopyPrefix + world] = string.Join(",", new List<string>(lines).ToArray());
            if (notes != null) p.m_customData[NotePrefix + world] = notes; else p.m_customData.Remove(NotePrefix + world);
            copyStamp++;
        }
        internal static void TestDropWorld(Player p, string world) { p.m_customData.Remove(CopyPrefix + world); p.m_customData.Remove(NotePrefix + world); copyStamp++; }
        internal static string HereForTest { get { return WorldId; } }

        /// <summary>
        /// One earned record; World is the world id text taken from the custom-data key.
        /// </summary>
        public struct Earned
        {
            public string World, Name, Value, Note;
            public bool Here;
        }

        /// <summary>
        /// Only checks that a player was given.
        /// </summary>
        public static bool Restored(Player p)
        {
            return p != null;
        }

        static Player restoredFor;

        static float restoreAt = -1f;

        // Новая сессия - хранилище с нуля.
        [HarmonyPatch(typeof(ZoneSystem), "Awake")]
        static class Fresh
        {
            /// <summary>
            /// ZoneSystem.Awake starts a new session: the store and sync state are cleared, and
            /// registered is dropped so Register binds to the new ZRoutedRpc.
            /// </summary>
            static void Postfix()
            {
                data.Clear(); Version++;
                Synced = false; Migrated = 0;
                registered = null; nextAsk = 0;
                restoredFor = null; restoreAt = -1f;
                saveAt = -1f;
            }
        }

        // Register вызывается из Start: к этому моменту ZRoutedRpc уже есть.
        [HarmonyPatch(typeof(ZoneSystem), "Start")]
        static class Hook
        {
            static void Postfix()
            {
                Register();
                // The server owns the store, so it counts as synced as soon as its handlers exist.
                if (IsServer) Synced = true;
            }
        }

        // Новому гостю - весь набор.
        [HarmonyPatch(typeof(ZoneSystem), "OnNewPeer")]
        static class NewPeer
        {
            /// <summary>
            /// Register returns early when it has already run for this instance, so calling it
            /// before sending costs nothing.
            /// </summary>
            static void Postfix(long peerID)
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
                Register();
                ZRoutedRpc.instance.InvokeRoutedRPC(peerID, AllRpc, Pack());
            }
        }

        // Гость без набора от хозяина повторяет запрос раз в 10 секунд.
        [HarmonyPatch(typeof(ZoneSystem), "Update")]
        static class Ask
        {
            static void Postfix()
            {
                if (Synced) return;
                if (ZNet.instance == null || ZNet.instance.IsServer()) return;  // мастер решает сам
                if (ZRoutedRpc.instance == null || Player.m_localPlayer == null) return;
                if (Time.time < nextAsk) return;
                // The first pass after the player appears only arms the timer, so the first
                // request goes out ten seconds later.
                if (nextAsk <= 0) { nextAsk = Time.time + 10f; return; }        // первый проход - ждём игру
                nextAsk = Time.time + 10f;
                Register();
                // The server answers AskRpc with AllRpc to this client; ReceiveAll then sets
                // Synced, which stops these requests.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), AskRpc);
                Plugin.Log?.LogInfo("[WorldKeys] ключей мира от хозяина ещё нет - запрос повторён");
            }
        }

        // В сейв мира вместо отдельных ключей мода - одна сжатая строка.
        [HarmonyPatch(typeof(ZoneSystem), "PrepareSave")]
        static class Save
        {
            static void Postfix(ZoneSystem __instance)
            {
                if (__instance.m_tempGlobalKeysSaveClone == null)
                    return;
                // All mod-owned lines, earlier compact lines and pt_loot_first_ lines are removed
                // from the copy the game writes, and the whole store is then added as one Encode
                // line when it is not empty.
                __instance.m_tempGlobalKeysSaveClone.RemoveWhere(delegate(string k)
                {
                    return k != null && (k.StartsWith(SaveKey, StringComparison.OrdinalIgnoreCase) || WorldKeys.Owns(k) || k.StartsWith("pt_loot_first_", StringComparison.OrdinalIgnoreCase));
                });
                if (data.Count > 0)
                    __instance.m_tempGlobalKeysSaveClone.Add(Encode());
            }
        }

        // Загрузка мира: строки мода разбирает LoadLine, после - перенос старых ключей.
        [HarmonyPatch(typeof(ZoneSystem), "Load")]
        static class Load
        {
            static void Prefix()
            {
                // Loading mode starts before the game reads its global keys: the store is emptied
                // and loose keys are collected in legacy.
                loading = true; legacy = new Dictionary<string, string>();
                data.Clear(); Version++; Migrated = 0;
            }
            /// <summary>
            /// A finalizer runs whether Load succeeded or threw; it returns the exception
            /// unchanged, so failures still propagate.
            /// </summary>
            static Exception Finalizer(Exception __exception)
            {
                if (!loading) return __exception;
                loading = false;
                // Legacy keys only fill names the compact line did not set, and backed legacy keys
                // stay out of the store.
                foreach (KeyValuePair<string, string> kv in legacy)
                    if (!data.ContainsKey(kv.Key) && !Backed(kv.Key)) { data[kv.Key] = kv.Value; Migrated++; }
                legacy = null;
                Version++;
                Synced = true;  // мир прочитан - хранилище готово
                Plugin.Log?.LogInfo("[WorldKeys] ключей мира мода: " + data.Count + ", перенесено из глобальных ключей игры: " + Migrated);
                return __exception;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "GlobalKeyAdd")]
        static class LoadKey
        {
            /// <summary>
            /// Returning false skips the game's own GlobalKeyAdd; first priority makes lines reach
            /// this prefix before other patches see them.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static bool Prefix(string keyStr) { return !loading || !LoadLine(keyStr); }
        }

        // Миры профиля на момент загрузки - для VisitedBefore.
        [HarmonyPatch(typeof(PlayerProfile), "Load")]
        static class ProfileWorlds
        {
            static void Postfix(PlayerProfile __instance)
            {
                try
                {
                    // ConditionalWeakTable.Add throws for an existing key, so any earlier snapshot
                    // for this profile is removed first.
                    worldsAtLoad.Remove(__instance);
                    worldsAtLoad.Add(__instance, new HashSet<long>(__instance.m_worldData.Keys));
                }
                catch (Exception ex) { Guard.Report("ключи мира: миры профиля", ex); }
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "Update")]
        static class OldTick
        {
            static void Postfix()
            {
                // SaveIfDue runs every frame, while MigrateOld runs at most every two seconds.
                SaveIfDue();
                Player p = Player.m_localPlayer;
                if (p == null || TestPauseOld || Time.time < oldNext) return;
                oldNext = Time.time + 2f;
                try { MigrateOld(p); }
                catch (Exception ex) { Guard.Report("ключи мира: старые записи", ex); }
            }
        }

        static Player oldFor;
        static string oldWorld;

        static int copyStamp;
        static Player earnedFor;
        static string earnedWorld;
        static float earnedAt;

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class RestoreOnSpawn
        {
            static void Postfix(Player __instance)
            {
                // Only the local player's spawn matters, since copies live on the local character.
                if (__instance != Player.m_localPlayer) return;
                // The spawn record is taken before Restore and before any Mirror in this session
                // can create a copy for the world.
                NoteCopyAtSpawn(__instance);
                Restore(__instance);
                restoredFor = __instance; restoreAt = -1f;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "Update")]
        static class RestoreTick
        {
            static void Postfix()
            {
                Player p = Player.m_localPlayer;
                if (restoreAt < 0 || p == null || restoredFor == p) return;
                if (!Synced && Time.time < restoreAt) return;
                restoreAt = -1f;
                restoredFor = p;
                try { Restore(p); }
                catch (Exception ex) { Guard.Report("ключи мира: копия персонажа", ex); }
            }
        }
        [HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey")]
        static class Divert
        {
            /// <summary>
            /// Owned names set through the game's global-key RPC go into the store and are
            /// broadcast; the game's handler is skipped, so they never become global keys.
            /// </summary>
            static bool Prefix(string name)
            {
                if (!Owns(name)) return true;
                string key, value; Split(name, out key, out value);
                ServerApply(key, value, true);
                return false;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "RPC_RemoveGlobalKey")]
        static class DivertRemove
        {
            static bool Prefix(string name)
            {
                // Removals of owned names are taken over the same way and never reach the game's
                // global keys.
                if (!Owns(name)) return true;
                ServerApply(Name(name), "", false);
                return false;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "GetGlobalKey", new Type[] { typeof(string), typeof(string) }, new[] { ArgumentType.Normal, ArgumentType.Out })]
        static class ReadFallback
        {
            // Backed owned names always answer from the personal copy, overriding the game's
            // result; other owned names use the store only when the game found nothing.
            static void Postfix(string name, ref string value, ref bool __result)
            {
                if (Owns(name) && Backed(Name(name))) { __result = Get(name, out value); return; }
                string v;
                if (!__result && Owns(name) && Get(name, out v)) { value = v; __result = true; }
            }
        }
    }
}
