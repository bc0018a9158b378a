/*
 * Carries hall map requests from the owning player to the server and replies back over two routed
 * RPCs, and keeps the client's record of them in the player's custom data. Spend and Act write a
 * Pending entry to the profile, schedule a batched profile save and call Send, which packs the
 * request with a ticket. On the server, OnAsk resolves the sender's player id and position and
 * passes the request to HallMapShop for Renew or to HallMapServer.Handle for everything else;
 * Reply sends the outcome back. On the client, OnState stores the session (Took then Claim),
 * settles the matching Pending entry and then runs the ticket's callback. A Player.Update patch
 * periodically resends unanswered entries and asks for each remembered gate, and spawning clears
 * Sessions and forces a receipt sweep.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>
    /// Владелец -> сервер -> владелец.
    ///
    /// Грани одни и те же для одиночной и сетевой игры, ответ нужен в обоих.
    /// Отказ закрывает ожидание, а отданная вещь возвращается.
    /// </summary>
    public static class HallMapClient
    {
        /// <summary>
        /// Both names are registered on every peer by Register, so server and client handlers meet
        /// on the same strings.
        /// </summary>
        private const string AskRpc = "PoV_HMapAsk";
        private const string StateRpc = "PoV_HMapState";

        /// <summary>
        /// The values under these three keys live in Player.m_customData and are saved with the
        /// profile; each is a '|'-joined list of records.
        /// </summary>
        public const string KTxn = "pt.hmap.txn";      // вещи на пути к серверу и обратно
        public const string KGot = "pt.hmap.got";      // получения покоев
        public const string KGates = "pt.hmap.gates";  // имена ворот

        /// <summary>
        /// One outstanding action. Applied is 0 until the server accepts it, then the server time
        /// of acceptance; Act entries carry an empty Item and Count 0.
        /// </summary>
        public sealed class Pending { public string Id, Gate, Item; public HallMapServer.Op Op; public int C, R, Count; public double Applied; }

        /// <summary>
        /// The ZRoutedRpc instance the handlers were registered on; a new instance gets its
        /// handlers registered again, the same one is skipped.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// Incremented before use, so Send tickets start at 1 and never equal the 0 that Push
        /// sends.
        /// </summary>
        private static long nextTicket;
        /// <summary>
        /// Callbacks by ticket, removed when a reply with that ticket arrives; a request sent with
        /// a null callback adds nothing here.
        /// </summary>
        private static readonly Dictionary<long, Action<bool, string, BuildSession>> waiting =
            new Dictionary<long, Action<bool, string, BuildSession>>();

        /// <summary>
        /// Only sessions owned by the local player, keyed by gate; filled by Took and emptied on
        /// spawn.
        /// </summary>
        public static readonly Dictionary<string, BuildSession> Sessions = new Dictionary<string, BuildSession>();
        /// <summary>Сколько раз карта меняла свои пометки — служебный счётчик для проверок.</summary>
        public static int Changes;
        /// <summary>Последний отказ словами.</summary>
        public static string LastWhy;

        /// <summary>Сохранение кладёт ВСЕ данные игрока, а не только свои ключи;
        /// тесты его выключают.</summary>
        internal static bool NoSave;
        /// <summary>
        /// Seconds of unscaled time. SaveAtMost is also reused by Tick as its idle interval.
        /// </summary>
        private const float SaveQuiet = 0.5f;
        private const float SaveOpenQuiet = 2f;
        private const float SaveAtMost = 30f;
        /// <summary>Сколько раз профиль записан.</summary>
        internal static int ProfileSaves;
        /// <summary>
        /// Non-null while a SaveAfterBurst coroutine is pending on that Game; later changes then
        /// only move lastChange.
        /// </summary>
        private static Game savingOn;
        private static float firstChange;
        private static float lastChange;
        private static float nextResend;

        internal static void Register()
        {
            // Registering twice on the same instance is avoided; with no RPC system yet nothing is
            // set, and Send will try again.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZPackage>(AskRpc, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(StateRpc, OnState);
            HallMapApi.RunEnded = HallMapServer.RunEnded;
            HallMapApi.OpenBook = HallMapWindow.Open;
        }

        // ---------------- сервер ----------------
        private static long SenderPid(long sender, out string name)
        {
            // A host sending to itself: the local player's name and id answer directly.
            name = "";
            if (sender == ZDOMan.GetSessionID() && Player.m_localPlayer != null)
            { name = Player.m_localPlayer.GetPlayerName(); return Player.m_localPlayer.GetPlayerID(); }
            var p = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            // Unknown peer or character ZDO yields 0, which OnAsk turns into a "no character"
            // refusal.
            if (p == null) return 0;
            var z = ZDOMan.instance.GetZDO(p.m_characterID);
            if (z == null) return 0;
            name = z.GetString(ZDOVars.s_playerName, p.m_playerName ?? "");
            return z.GetLong(ZDOVars.s_playerID, 0L);
        }

        /// <summary>Где владелец сейчас.</summary>
        private static UnityEngine.Vector3 SenderPos(long sender)
        {
            // Host's own position comes from its transform; a remote sender's from the peer
            // reference position, or zero when the peer is unknown.
            if (sender == ZDOMan.GetSessionID() && Player.m_localPlayer != null)
                return Player.m_localPlayer.transform.position;
            var p = ZNet.instance?.GetPeer(sender);
            return p == null ? UnityEngine.Vector3.zero : p.m_refPos;
        }

        private static void OnAsk(long sender, ZPackage pkg)
        {
            // Only the server handles asks; a client receiving one ignores it.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Declared outside the try so the catch can still answer with the ticket and txn that
            // were read.
            long tk = 0; string tx = "";
            try
            {
                // Fields are read in exactly the order Send writes them: gate, op, ticket, txn,
                // version, c, r, arg, count.
                var a = new HallMapServer.Ask
                {
                    Gate = pkg.ReadString(),
                    Op = (HallMapServer.Op)pkg.ReadInt(),
                };
                tk = pkg.ReadLong(); tx = pkg.ReadString();
                a.Txn = tx;
                a.Version = pkg.ReadInt(); a.C = pkg.ReadInt(); a.R = pkg.ReadInt();
                a.Arg = pkg.ReadString();
                a.Count = pkg.ReadInt();
                a.Pid = SenderPid(sender, out a.Name);
                a.At = SenderPos(sender);
                if (a.Pid == 0)
                {
                    Reply(sender, tk, tx, false, "no character", null);
                    return;
                }

                // Renew is handled by HallMapShop and answered at once, without a session.
                if (a.Op == HallMapServer.Op.Renew)
                {
                    bool rok; string rwhy;
                    rok = HallMapShop.ServerRenew(a.Gate, tx, out rwhy);
                    Reply(sender, tk, tx, rok, rwhy, null);
                    return;
                }

                // Copies captured by the deferred callback, which may run after this method
                // returns.
                long ticket = tk;
                string txSnap = tx;
                var ans = HallMapServer.Handle(a, later =>
                    Reply(sender, ticket, txSnap, later.Ok, later.Why, later.Session));
                // An accepted Launch with no session yet is answered later through the callback
                // only; every other outcome is answered immediately.
                if (a.Op == HallMapServer.Op.Launch && ans.Session == null && ans.Ok) return; // ждём записи
                Reply(sender, tk, tx, ans.Ok, ans.Why, ans.Session);
            }
            catch (Exception e) { LogOnce.Say("[Чертоги/карты]", "запрос: " + e.Message, true); Reply(sender, tk, tx, false, "error", null); }
        }
        /// <summary>
        /// Write order is ticket, txn, ok, why, encoded session or "", server time,
        /// HallMapServer.SavedAt; OnState reads the same order.
        /// </summary>
        private static void Reply(long to, long ticket, string txn, bool ok, string why, BuildSession s)
        {
            var pkg = new ZPackage();
            pkg.Write(ticket); pkg.Write(txn ?? ""); pkg.Write(ok); pkg.Write(why ?? "");
            pkg.Write(s != null ? s.Encode() : "");
            pkg.Write(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0);
            pkg.Write(HallMapServer.SavedAt);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, StateRpc, new object[] { pkg });
        }
        /// <summary>Сервер принёс карту, а ждущего уже нет: карта уходит
        /// владельцу напрямую.</summary>
        internal static void Push(BuildSession s)
        {
            // Push finds the owner's peer: the host itself when the local player owns the session,
            // else the peer whose character ZDO carries the owner's id (the last match wins).
            if (s == null || ZNet.instance == null) return;
            long owner = 0;
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == s.Owner)
                owner = ZDOMan.GetSessionID();
            else foreach (var p in ZNet.instance.GetPeers())
            {
                var z = ZDOMan.instance.GetZDO(p.m_characterID);
                if (z != null && z.GetLong(ZDOVars.s_playerID, 0L) == s.Owner) owner = p.m_uid;
            }
            // Ticket 0 and an empty txn: no waiting callback or Pending entry matches, but the
            // client still stores the session and runs its save-time purge.
            if (owner != 0) Reply(owner, 0, "", true, "", s);
        }

        private static void OnState(long sender, ZPackage pkg)
        {
            // Replies are accepted only from the server peer.
            if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) return;
            try
            {
                long ticket = pkg.ReadLong();
                string txn = pkg.ReadString();
                bool ok = pkg.ReadBool();
                string why = pkg.ReadString();
                BuildSession s = BuildSession.Decode(pkg.ReadString());
                double now = 0, savedAt = 0;
                // The two times are read only if bytes remain; otherwise both stay 0, which
                // disables the savedAt purges and makes Settle stamp 0.001.
                if (pkg.GetPos() < pkg.Size()) { now = pkg.ReadDouble(); savedAt = pkg.ReadDouble(); }
                // The session is stored and claimed before the Pending entry is settled and before
                // the callback runs.
                if (s != null) Took(s, now, savedAt);
                Settle(txn, ok, why, now, savedAt);

                Action<bool, string, BuildSession> done;
                // Each callback runs at most once, since its entry is removed before it is called.
                if (waiting.TryGetValue(ticket, out done)) { waiting.Remove(ticket); done(ok, why, s); }
                // Only refusals that carry text overwrite LastWhy.
                if (!ok && why.Length > 0) LastWhy = why;
            }
            catch (Exception e) { LogOnce.Say("[Чертоги/карты]", "ответ: " + e.Message, true); }
        }

        /// <summary>done(ok, why, session): по ответу сервера.</summary>
        public static void Send(string gate, HallMapServer.Op op, string txn, int version,
                                int c, int r, string arg, int count, Action<bool, string, BuildSession> done)
        {
            Register();
            // With no RPC system the callback gets false, "offline" at once; any Pending entry
            // already written stays and is sent again by Resend.
            if (ZRoutedRpc.instance == null) { if (done != null) done(false, "offline", null); return; }
            long ticket = ++nextTicket;
            if (done != null) waiting[ticket] = done;
            var pkg = new ZPackage();
            pkg.Write(gate ?? "");
            pkg.Write((int)op);
            pkg.Write(ticket);
            pkg.Write(txn ?? "");
            pkg.Write(version);
            pkg.Write(c); pkg.Write(r);
            pkg.Write(arg ?? "");
            pkg.Write(count);
            // Always addressed to the server peer, which on a host is the host itself.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), AskRpc, new object[] { pkg });
        }

        // ---------------- клиент ----------------

        /// <summary>Снимок карты с сервера/хранилища.</summary>
        private static void Took(BuildSession s, double now, double savedAt)
        {
            Player me = Player.m_localPlayer;
            // чужая карта не моя память
            if (me == null || s.Owner != me.GetPlayerID()) return;
            Sessions[s.Gate] = s;
            Changes++;
            Claim(s, now, savedAt);
        }

        // ---------------- залог: вещь, отданная серверу ----------------

        private static string Enc(Pending p)
        {
            // Fields are comma-joined: id, op number, item, count, gate, c, r, Applied with up to
            // three decimals, e.g. 1234.5678 becomes 1234.568. Commas and pipes in the gate become
            // '_' so both separators stay unambiguous.
            var d = CultureInfo.InvariantCulture;
            return string.Join(",", new string[] {
                p.Id, ((int)p.Op).ToString(d), p.Item, p.Count.ToString(d), p.Gate.Replace(",", "_").Replace("|", "_"),
                p.C.ToString(d), p.R.ToString(d),
                p.Applied.ToString("0.###", d)
            });
        }

        /// <summary>
        /// Returns a fresh list parsed from the profile; changes only persist through Write.
        /// Records with fewer than seven fields or bad numbers are skipped, and a missing eighth
        /// field means Applied 0.
        /// </summary>
        public static List<Pending> Pendings(Player me)
        {
            var list = new List<Pending>();
            string s;
            if (me == null || !me.m_customData.TryGetValue(KTxn, out s) || String.IsNullOrEmpty(s)) return list;
            var d = CultureInfo.InvariantCulture;
            foreach (string part in s.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = part.Split(new char[] { ',' });
                if (f.Length < 7) continue;
                try
                {
                    list.Add(new Pending {
                        Id = f[0], Op = (HallMapServer.Op)int.Parse(f[1], d), Item = f[2],
                        Count = int.Parse(f[3], d), Gate = f[4], C = int.Parse(f[5], d), R = int.Parse(f[6], d),
                        Applied = f.Length > 7 ? double.Parse(f[7], d) : 0
                    });
                }
                catch { }
            }
            return list;
        }

        private static void Write(Player me, List<Pending> l)
        {
            // An empty list removes the key rather than storing an empty string; me must not be
            // null.
            if (l.Count == 0) me.m_customData.Remove(KTxn);
            else me.m_customData[KTxn] = String.Join("|", l.Select(Enc).ToArray());
        }

        private static void SaveNow()
        {
            // SavePlayerProfile writes the whole profile; a failure is only logged.
            try { if (Game.instance != null) Game.instance.SavePlayerProfile(false, false); }
            catch (Exception e) { LogOnce.Say("[Чертоги/карты]", "сохранение: " + e.Message, true); }
        }

        /// <summary>Запись не сразу: сервер отвечает одним ходом за другим, и
        /// профиль пишется пачкой, только после паузы изменений.</summary>
        private static void Save()
        {
            if (NoSave) return;
            // Every change moves lastChange, even while a save is already waiting, which lengthens
            // the quiet wait.
            lastChange = UnityEngine.Time.unscaledTime;
            if (Game.instance == null) { SaveNow(); return; }
            if (savingOn == Game.instance) return;
            // Only the first change of a burst starts the coroutine and sets firstChange.
            savingOn = Game.instance;
            firstChange = lastChange;
            Game.instance.StartCoroutine(SaveAfterBurst());
        }

        internal static void TestChange() { Save(); }

        /// <summary>Ждёт паузу изменений: окно открыто — паузу и потолок;
        /// без окна — паузу покоя.</summary>
        private static System.Collections.IEnumerator SaveAfterBurst()
        {
            while (true)
            {
                float now = UnityEngine.Time.unscaledTime;
                // Window open: saves once 30 s have passed since the first change and 2 s since
                // the last, e.g. changes every second from 0 to 29 save at 31. Window closed:
                // saves 0.5 s after the last change.
                if (HallMapWindow.IsOpen ? (now - firstChange) >= SaveAtMost && now - lastChange >= SaveOpenQuiet
                    : now - lastChange >= SaveQuiet) break;
                yield return null;
            }
            // Cleared before saving, so a change made after this point schedules a new coroutine.
            savingOn = null;
            ++ProfileSaves;
            SaveNow();
        }

        // -------- отложенное --------

        /// <summary>Вещь уходит залогом: что принято сервером, остаётся;
        /// отказ возвращает вещь.</summary>
        public static bool Spend(Inventory inv, ItemDrop.ItemData item, string gate,
            HallMapServer.Op op, int version, int c, int r, Action<bool, string> done)
        {
            Player me = Player.m_localPlayer;
            // Nothing is taken or recorded when the item is gone from the inventory or has no drop
            // prefab; false tells the caller so.
            if (me == null || inv == null || item == null || item.m_dropPrefab == null
                    || !inv.ContainsItem(item)) return false;
            string prefab = item.m_dropPrefab.name;
            // Id is the first 12 hex digits of a GUID.
            var p = new Pending { Id = Guid.NewGuid().ToString("N").Substring(0, 12),
                Op = op, Item = prefab, Count = 1, Gate = gate, C = c, R = r };
            // One unit is taken before the request is sent; a refusal returns one unit of the same
            // prefab through GiveBack.
            inv.RemoveItem(item, 1);
            var l = Pendings(me);
            l.Add(p);
            Write(me, l);
            Save();
            LastTxn = p.Id;
            // Under TestHold the entry is recorded but not sent, leaving it to Resend.
            if (TestHold) return true;
            // The session argument is dropped; the caller only sees ok and why.
            Send(gate, op, p.Id, version, c, r, prefab, 1, delegate(bool ok, string why, BuildSession s) { if (done != null) done(ok, why); });
            return true;
        }

        internal static bool TestHold;
        /// <summary>Id последней записи — для проверок.</summary>
        internal static string LastTxn;

        internal static void TestAddPending(Pending p)
        {
            Player me = Player.m_localPlayer;
            var l = Pendings(me);
            // An entry with the same id is replaced; nothing is saved here.
            l.RemoveAll(x => x.Id == p.Id);
            l.Add(p);
            Write(me, l);
        }

        /// <summary>Действие без предмета: сервер принял — карта пишется,
        /// отказ — выговором.</summary>
        public static void Act(string gate, HallMapServer.Op op, int version, int c, int r,
                               Action<bool, string> done)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            // Empty item and zero count, so a refusal returns nothing through GiveBack.
            var p = new Pending { Id = Guid.NewGuid().ToString("N").Substring(0, 12),
                Op = op, Item = "", Count = 0, Gate = gate, C = c, R = r };
            var l = Pendings(me);
            l.Add(p);
            Write(me, l);
            Save();
            LastTxn = p.Id;
            Send(gate, op, p.Id, version, c, r, "", 0, delegate(bool ok, string why, BuildSession s) { if (done != null) done(ok, why); });
        }

        /// <summary>
        /// Unapplied counts entries never accepted; Receipts counts accepted ones still waiting for
        /// the server's save time to cover them.
        /// </summary>
        public static int Unapplied(Player me) { return Pendings(me).Count(x => x.Applied <= 0); }
        public static int Receipts(Player me) { return Pendings(me).Count(x => x.Applied > 0); }

        /// <summary>Ответ сервера пришёл: нет — вещь обратно в руки,
        /// да — отметка, когда принято.</summary>
        private static void Settle(string txn, bool ok, string why, double now, double savedAt)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            var l = Pendings(me);
            bool changed = false;
            // принятое и уже записанное сервером больше не ждёт
            if (savedAt > 0) changed |= l.RemoveAll(x => x.Applied > 0 && x.Applied <= savedAt) > 0;
            // Replies with an empty txn (Push, gate refreshes, claims) only run the purge above.
            var p = String.IsNullOrEmpty(txn) ? null : l.FirstOrDefault(x => x.Id == txn);
            if (p != null)
            {
                if (ok)
                {
                    // Only the first acceptance stamps the entry; 0.001 keeps the mark positive
                    // when no server time came, since 0 means unapplied. It is dropped at once if
                    // the server already saved past it.
                    if (p.Applied <= 0) { p.Applied = Math.Max(0.001, now);
                        if (savedAt >= p.Applied) l.Remove(p); }
                }
                else { l.Remove(p); GiveBack(me, p.Item, p.Count); }
                // A repeated acceptance of an already stamped entry still counts as a change and
                // saves again.
                changed = true;
            }
            if (changed) { Write(me, l); Save(); ++Changes; }
        }

        private static void GiveBack(Player me, string prefab, int n)
        {
            GameObject prefabGo = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = prefabGo != null ? prefabGo.GetComponent<ItemDrop>() : null;
            // An unknown prefab returns nothing, though the entry is already removed.
            if (drop == null) return;
            for (int k = 0; k < n; ++k)
            {
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefabGo;
                item.m_stack = 1;
                // Each unit is added separately; one that does not fit is dropped a metre above
                // the player.
                if (!me.GetInventory().AddItem(item)) ItemDrop.DropItem(item, 1, me.transform.position + Vector3.up, Quaternion.identity);
            }
        }

        internal static void TestReceiptsDue() { receiptsDue = true; }

        // -------- повтор при перезагрузке --------

        /// <summary>Повтор неотвеченных действий и запрос открытых ворот.</summary>
        public static void Resend()
        {
            Player me = Player.m_localPlayer;
            if (me == null || ZRoutedRpc.instance == null) return;
            // The sweep flag is consumed here; when set, accepted entries are resent as well as
            // unanswered ones.
            bool sweep = receiptsDue;
            receiptsDue = false;
            foreach (var p in Pendings(me)) if (p.Applied <= 0 || sweep)
                Send(p.Gate, p.Op, p.Id, -1, p.C, p.R, p.Item, p.Count, null);
            foreach (var g in Gates(me))
                Send(g, HallMapServer.Op.Open, "", -1, 0, 0, "", 0, null);
        }

        private static Dictionary<string, double> Got(Player me)
        {
            var d = new Dictionary<string, double>();
            string s;
            if (me.m_customData.TryGetValue(KGot, out s))
                foreach (string k in s.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // запись без метки времени берётся с нулём
                    int at = k.LastIndexOf('@');
                    double t;
                    if (at > 0 && double.TryParse(k.Substring(at+1),
                            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out t))
                        d[k.Substring(0, at)] = t;
                    else d[k] = 0;
                }
            return d;
        }

        private static void SetGot(Player me, Dictionary<string, double> d)
        {
            if (d.Count == 0) me.m_customData.Remove(KGot);
            else me.m_customData[KGot] = String.Join("|", d.Select(kv =>
                kv.Key + "@" + kv.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).ToArray());
        }

        private static List<string> Gates(Player me)
        {
            string s;
            if (me == null || !me.m_customData.TryGetValue(KGates, out s)) return new List<string>();
            return s.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
        private static void SetGates(Player me, List<string> l)
        {
            // Duplicates are removed on write; an empty list removes the key.
            if (l.Count == 0) me.m_customData.Remove(KGates); else me.m_customData[KGates] = String.Join("|", l.Distinct().ToArray());
        }

        /// <summary>Сколько вещей карты ещё не легли в сумку.</summary>
        public static int Waiting(BuildSession s)
        {
            Player me = Player.m_localPlayer;
            if (me == null || s == null) return 0;
            var got = Got(me);
            // Sums counts of owed entries whose gate/id key is not yet in the received map.
            return s.Owing.Where(o => !got.ContainsKey(s.Gate + "/" + o.Id)).Sum(o => o.Count);
        }

        /// <summary>
        /// Last Claim request time per gate/id, kept in memory only.
        /// </summary>
        private static readonly Dictionary<string, float> claimedAt = new Dictionary<string, float>();

        private static void Claim(BuildSession s, double now, double savedAt)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            var got = Got(me);
            bool tookNew = false;
            var owedIds = new HashSet<string>(s.Owing.Select(o => s.Gate + "/" + o.Id));
            // получения, которых в карте больше нет и которые сервер уже записал, забываются
            if (savedAt > 0)
                foreach (string key in got.Keys.Where(k => k.StartsWith(s.Gate + "/", StringComparison.Ordinal)).ToArray())
                {
                    double at;
                    // A receipt is forgotten only when the session no longer owes it and the
                    // server's save time covers its stamp.
                    if (!owedIds.Contains(key) && got.TryGetValue(key, out at) && at <= savedAt)
                    { got.Remove(key); tookNew = true; }
                }
            // с полной сумкой вещь не забирается
            var taken = new List<string>();
            foreach (var o in s.Owing)
            {
                string key = s.Gate + "/" + o.Id;
                // Already received: not given again, but its claim is reported again below.
                if (got.ContainsKey(key)) { taken.Add(o.Id); continue; }
                // o.Room is looked up as an item prefab name; an unknown one is skipped and stays
                // owed.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(o.Room) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = Mathf.Max(1, o.Count);
                // The whole count goes in as one stack, at least 1; if it does not fit it stays
                // owed and is tried again on the next snapshot.
                if (me.GetInventory().CanAddItem(item, -1))
                {
                    me.GetInventory().AddItem(item);
                    // Same rule as Settle: the stamp stays positive even when no server time came.
                    got[key] = Math.Max(0.001, now);
                    taken.Add(o.Id);
                    tookNew = true;
                }
            }
            var gate = Gates(me);
            // ворота помнятся, пока карта что-то должна
            bool active = s.Owing.Count > 0;
            if (active && !gate.Contains(s.Gate)) { gate.Add(s.Gate); SetGates(me, gate); tookNew = true; }
            if (!active && gate.Remove(s.Gate)) { SetGates(me, gate); tookNew = true; }
            // Received map and gates are saved once per snapshot, and only if something changed.
            if (tookNew) { SetGot(me, got); Save(); }
            foreach (string id in taken)
            {
                // просьба не чаще раза в пять секунд на вещь
                float t;
                string jkey = s.Gate + "/" + id;
                // Each taken id is reported with Op.Claim at most once per five seconds, both for
                // new receipts and for ones still listed in Owing.
                if (claimedAt.TryGetValue(jkey, out t) && UnityEngine.Time.unscaledTime - t < 5f) continue;
                claimedAt[jkey] = UnityEngine.Time.unscaledTime;
                Send(s.Gate, HallMapServer.Op.Claim, "", -1, 0, 0, id, 0, null);
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class OnGame { private static void Postfix() { Register(); } }

        /// <summary>Повтор неотвеченных действий и запрос открытых ворот у сервера.</summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Tick
        {
            /// <summary>
            /// Negative until the first local update, which records the start time.
            /// </summary>
            private static float since = -1f;
            // есть что слать — раз в 8 с, иначе проверка раз в 30 с
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || ZNet.instance == null) return;
                try
                {
                    if (since < 0) { since = UnityEngine.Time.time; return; }
                    // Nothing is sent in the first 4 s after the first update, nor before
                    // nextResend.
                    if (UnityEngine.Time.time - since < 4f
                        || UnityEngine.Time.time < nextResend) return;
                    // Receipts count as work only while a sweep is due.
                    bool moreToSend = Unapplied(__instance) > 0 || Gates(__instance).Count > 0
                        || (receiptsDue && Receipts(__instance) > 0);
                    // Work pending: checks again in 8 s; nothing to send: in SaveAtMost, 30 s.
                    nextResend = UnityEngine.Time.time + (moreToSend ? 8f : SaveAtMost);
                    if (moreToSend) Resend();
                }
                catch (Exception e) { LogOnce.Say("[Чертоги/карты]", "повтор: " + e.Message, true); }
            }
        }
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class OnSpawn { private static void Postfix(Player __instance) { if (__instance == Player.m_localPlayer) { HallMapClient.nextResend = UnityEngine.Time.time + 3f; Sessions.Clear(); receiptsDue = true; } } }

        /// <summary>
        /// Starts true, so the first resend after loading also repeats accepted receipts.
        /// </summary>
        private static bool receiptsDue = true;
    }
}
