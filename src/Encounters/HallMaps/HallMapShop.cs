/*
 * Runs a room merchant at each crossroads, keyed by the crossroads string. The server keeps one
 * persistent ZDO per crossroads that holds the stock, period, level and sold marks. It rebuilds
 * that stock when the period moves on: world time divided by day length and the days knob, plus a
 * renew counter. Clients ask over a routed RPC, the server replies with a snapshot, and the client
 * caches it in Views and fires a one-shot callback. The Rune of Renewed Trade picks a target from
 * the open window, the hovered stall or trader, or the nearest one. The server bumps that target's
 * renew counter once per transaction. ShopRow and ShopSource describe rows and sources for a
 * shared shop window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.Loot;
using PassiveTree.UI;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>
    /// Торговец комнат у распутья: продаёт комнаты, доступные на уровне его подземелья.
    /// Цена зависит от биома комнаты. Запас обновляется раз в несколько дней, свой у каждого распутья.
    /// </summary>
    public static class HallMapShop
    {
        /// <summary>
        /// Used both as the GameObject name and, through its stable hash, as the prefab of every
        /// merchant ZDO, so Find can enumerate them through ZdoRegistry.
        /// </summary>
        public const string PrefabId = "PoV_HallMapShop";
        /// <summary>
        /// RuneIn compares this against the name of each inventory item's drop prefab.
        /// </summary>
        public const string RuneId = "PT_RuneOfRenewedTrade";
        /// <summary>
        /// ZDO key holding the crossroads string; Find rebuilds the index from it.
        /// </summary>
        const string KGate = "hm.gate";

        // ── запрос запаса у сервера ──
        const string AskRpc = "PoV_HMapShopAsk";
        const string ViewRpc = "PoV_HMapShopView";
        /// <summary>
        /// Per-process cache from crossroads to merchant ZDOID; Find drops an entry when its ZDO is
        /// gone or invalid and refills it by a full scan.
        /// </summary>
        static readonly Dictionary<string, ZDOID> index = new Dictionary<string, ZDOID>();
        /// <summary>
        /// Latest snapshot per crossroads, overwritten by each reply; Changes is bumped alongside.
        /// </summary>
        public static readonly Dictionary<string, View> Views = new Dictionary<string, View>();
        /// <summary>
        /// At most one pending callback per crossroads: a second Ask with a callback before the
        /// reply replaces the first, and an Ask without one leaves the existing one in place.
        /// </summary>
        static readonly Dictionary<string, Action<View>> asked = new Dictionary<string, Action<View>>();
        /// <summary>
        /// Reflective accessor to StoreGui's private m_trader, which Target uses to find out which
        /// trader's store window is open.
        /// </summary>
        static readonly AccessTools.FieldRef<StoreGui, Trader> storeTrader = AccessTools.FieldRefAccess<StoreGui, Trader>("m_trader");

        /// <summary>
        /// Client-side copy of one merchant's stock, built only in OnView; Sold runs parallel to
        /// Items.
        /// </summary>
        public sealed class View
        {
            public string Gate = "";
            public ZDOID Shop = ZDOID.None;
            public int Period, Level;
            public readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
            public string[] Sold = new string[0];
            public float DaysLeft;

            /// <summary>
            /// Out-of-range indices count as not sold instead of throwing, and an empty entry means
            /// still for sale.
            /// </summary>
            public bool IsSold(int i) => i >= 0 && i < Sold.Length && Sold[i].Length > 0;
        }

        /// <summary>
        /// Builds the template once per process and hands the same object to Content.Prefab on
        /// every ZNetScene.Awake.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class RegisterPrefab
        {
            static void Postfix()
            {
                try
                {
                    if (prefab == null)
                    {
                        if (shelf == null)
                        {
                            var holder = new GameObject("PoV_HallMapShop_Templates");
                            // An inactive parent keeps the template and its ZNetView from running
                            // as a live scene object, and DontDestroyOnLoad keeps it across scene
                            // loads.
                            holder.SetActive(false);
                            UnityEngine.Object.DontDestroyOnLoad(holder);
                            shelf = holder.transform;
                        }
                        var go = new GameObject(PrefabId);
                        go.transform.SetParent(shelf, false);
                        var znv = go.AddComponent<ZNetView>();
                        // Marks ZDOs of this prefab to be saved with the world, so merchants and
                        // their stock outlive a restart.
                        znv.m_persistent = true;
                        znv.m_type = ZDO.ObjectType.Default;
                        prefab = go;
                    }
                    Content.Prefab(prefab);
                }
                catch (Exception ex) { Plugin.Log?.LogWarning("[Чертоги/карты] префаб торговца: " + ex.Message); }
            }
        }

        static GameObject prefab;
        static Transform shelf;

        /// <summary>
        /// Incremented on every received snapshot, so UI code can compare it with a stored value to
        /// notice new data.
        /// </summary>
        public static int Changes;

        /// <summary>Прилавки лавок на распутьях: их transform и распутье, к которому они относятся.</summary>
        public static readonly Dictionary<Transform, string> Stalls = new Dictionary<Transform, string>();

        [HarmonyPatch(typeof(Game), "Start")]
        static class OnGame
        {
            static void Postfix() => Register();
        }

        /// <summary>
        /// The RPC instance the handlers were registered on: a new instance, for example in a new
        /// session, triggers registration again, while the same one is skipped.
        /// </summary>
        static ZRoutedRpc registered;

        internal static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZPackage>(AskRpc, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(ViewRpc, OnView);
            HallMapApi.OpenMerchant = HallMapShopWindow.Open;
        }

        /// <summary>Спрашиваем у сервера запас торговца этого распутья.</summary>
        public static void Ask(string gate, Action<View> done = null)
        {
            // Registering here as well ensures the reply handler exists even if Ask runs before
            // the Game.Start postfix.
            Register();
            if (ZRoutedRpc.instance == null) return;
            if (done != null) asked[gate] = done;
            var pkg = new ZPackage();
            // A null crossroads is sent as empty, which OnAsk ignores without replying, so any
            // stored callback stays pending.
            pkg.Write(gate ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), AskRpc, pkg);
        }

        // ── сервер ───────────────────────────────────────────────
        static void OnAsk(long sender, ZPackage pkg)
        {
            // Only the server answers, since only it creates and restocks merchant ZDOs.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                string gate = pkg.ReadString();
                if (gate.Length == 0) return;
                // Creates the merchant if missing and rebuilds its stock if the period has
                // changed, so the reply always reflects the current period.
                ZDO shop = Ensure(gate);

                // Field order gate, uid, period, level, items, sold, days left must match the
                // reads in OnView exactly.
                var back = new ZPackage();
                back.Write(gate);
                back.Write(shop.m_uid);
                back.Write(shop.GetInt("pt.finds.period", -1));
                back.Write(shop.GetInt("pt.finds.lvl", 1));
                back.Write(shop.GetString("pt.finds.items", ""));
                back.Write(shop.GetString("pt.finds.sold", ""));
                back.Write(DaysLeft());
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ViewRpc, back);
            }
            catch (Exception ex) { LogOnce.Say("[Чертоги/карты]", "торговец: " + ex.Message, true); }
        }

        static void OnView(long sender, ZPackage pkg)
        {
            try
            {
                // Reads in the order OnAsk writes; a mismatch throws and is only logged.
                var v = new View { Gate = pkg.ReadString(), Shop = pkg.ReadZDOID(), Period = pkg.ReadInt(), Level = pkg.ReadInt() };
                string items = pkg.ReadString();
                string sold = pkg.ReadString();
                v.DaysLeft = pkg.ReadSingle();
                // An empty string is skipped, because Split on "" would yield one empty entry and
                // unpack a phantom item.
                if (items.Length > 0)
                    foreach (string s in items.Split(',')) v.Items.Add(Merchants.Unpack(s));
                // Sold is sized to Items: missing entries become "" (for sale), and surplus ones
                // are dropped. Example: 3 items and sold "" gives Split [""], so all three are
                // unsold.
                string[] parts = sold.Split(',');
                v.Sold = new string[v.Items.Count];
                for (int i = 0; i < v.Sold.Length; i++) v.Sold[i] = i < parts.Length ? parts[i] : "";
                Views[v.Gate] = v;
                Changes++;
                // The callback is removed before it runs, so each one fires at most once.
                if (asked.TryGetValue(v.Gate, out var done)) { asked.Remove(v.Gate); done?.Invoke(v); }
            }
            catch (Exception ex) { LogOnce.Say("[Чертоги/карты]", "запас торговца: " + ex.Message, true); }
        }

        // ── цена: от биома ──────────────────

        /// <summary>Цена комнаты: зависит только от её биома.</summary>
        public static int Price(RoomDef d) =>
            d == null ? 0 : Mathf.Max(1, Mathf.RoundToInt(HallMapKnobs.K("hmap.merchant.price." + d.BiomeKey)));

        // ── запас: один у распутья, от уровня его подземелья ──

        static int Days => Mathf.Max(1, Mathf.RoundToInt(HallMapKnobs.K("hmap.merchant.days")));

        /// <summary>
        /// Without a network instance the time is 0, which puts everything in period 0 plus the
        /// renew count.
        /// </summary>
        static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
        /// <summary>
        /// Falls back to a 1200-second day when the environment manager is absent.
        /// </summary>
        static double DayLength => EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1200.0;

        /// <summary>Период запаса этого распутья: каждая Руна нового торга сдвигает его на один.</summary>
        public static int Period(ZDO z) => (int)(Now / DayLength) / Days + (z != null ? z.GetInt(RenewKey, 0) : 0);

        /// <summary>Сколько дней до смены запаса.</summary>
        public static float DaysLeft()
        {
            // Counts to the next scheduled boundary without the renew counter. Example: day 1200
            // s, Days 3, time 9000 s gives d = 7.5, 7/3 = 2, (2+1)*3 = 9, so 1.5 days are left.
            double d = Now / DayLength;
            return (float)(((int)d / Days + 1) * Days - d);
        }

        /// <summary>
        /// Looks up the index first, then rescans all merchant ZDOs, and only then creates one if
        /// create is set.
        /// </summary>
        static ZDO Find(string gate, bool create)
        {
            if (index.TryGetValue(gate, out var uid))
            {
                ZDO hit = ZDOMan.instance.GetZDO(uid);
                if (hit != null && hit.IsValid()) return hit;
                index.Remove(gate);
            }
            // The rescan refreshes every merchant's entry; a ZDO without a crossroads string is
            // filed under "".
            foreach (ZDO z in ZdoRegistry.Of(PrefabId))
                index[z.GetString(KGate, "")] = z.m_uid;
            if (index.TryGetValue(gate, out uid)) return ZDOMan.instance.GetZDO(uid);
            if (!create) return null;

            HallMapServer.GateInfo g = HallMapServer.Gate(gate);
            int prefabHash = PrefabId.GetStableHashCode();
            // The new merchant is placed at the crossroads position reported by
            // HallMapServer.Gate.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(g.Pos, prefabHash);
            zdo.Persistent = true;
            zdo.Type = ZDO.ObjectType.Default;
            zdo.Distant = false;
            zdo.SetPrefab(prefabHash);
            zdo.Set(KGate, gate);
            // Stores the level at creation, at least 1; Ensure falls back to it once the
            // crossroads is no longer found.
            zdo.Set("pt.enc.lvl", Mathf.Max(1, g.Level));
            index[gate] = zdo.m_uid;
            return zdo;
        }

        /// <summary>Распутье закрыли — убираем торговца рядом с ним.</summary>
        internal static void Forget(string gate)
        {
            ZDO z = Find(gate, false);
            if (z != null)
            {
                // Takes ownership first so the destroy is carried out from this peer.
                if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(z);
            }
            // The entry is cleared even when no ZDO was found, so a later Find rescans.
            index.Remove(gate);
        }

        /// <summary>Какие комнаты торговец может предложить на этом уровне: не уникальные, доступные
        /// по уровню, с ненулевым весом и получаемые.</summary>
        public static List<RoomDef> Offerable(int level) => HallMapDefs.Rooms
            .Where(r =>
            {
                // Rooms without a table row are excluded outright, and both MinLevel and FromLevel
                // must be at or below the dungeon level.
                var row = HallMapDefs.Row(r.Id);
                return row != null
                       && !r.Unique
                       && row.MinLevel <= level && row.FromLevel <= level
                       && row.Weight > 0f
                       && HallMapDefs.Obtainable(r);
            })
            .ToList();

        /// <summary>Вес комнаты в запасе торговца: из таблицы комнат колонка Weight.</summary>
        static float WeightOf(RoomDef d) => HallMapDefs.Row(d.Id)?.Weight ?? 0f;

        /// <summary>Набор покупок лавки на этот период: семя — распутье и период.</summary>
        public static List<RoomDef> Make(string gate, int period, int level)
        {
            // The seed depends only on crossroads and period, so a rebuild within the same period,
            // for example after the ZDO is lost, yields the same picks.
            System.Random rnd = new System.Random(HallMapServer.Seed("hmshop:" + gate + ":" + period));
            var pool = Offerable(level);
            var picks = new List<RoomDef>();
            // The count knob is rounded with a floor of 1.
            int n = Mathf.Max(1, Mathf.RoundToInt(HallMapKnobs.K("hmap.merchant.count")));
            // Picks are not removed from the pool, so a room can appear more than once; an empty
            // pool yields an empty list.
            while (picks.Count < n && pool.Count > 0)
            {
                // Взвешенный бросок: у каждой комнаты свой вес, редкие выпадают редко.
                float total = pool.Sum(r => Mathf.Max(0.01f, WeightOf(r)));
                // Each weight is floored at 0.01 so zero weights still sum to a usable total.
                // Example: weights 3 and 1 give a total of 4; a roll of 2.5 picks the first room
                // (2.5-3 ≤ 0), and a roll of 3.5 picks the second (0.5 then -0.5).
                float roll = (float)rnd.NextDouble() * total;
                // The default of the last room covers float rounding that leaves the roll slightly
                // above zero after the loop.
                RoomDef pick = pool[pool.Count - 1];
                foreach (RoomDef r in pool)
                {
                    roll -= Mathf.Max(0.01f, WeightOf(r));
                    if (roll <= 0f) { pick = r; break; }
                }
                picks.Add(pick);
            }
            return picks;
        }

        /// <summary>Запас лавки на текущий период: если период сменился или запас пуст,
        /// собирается новый.</summary>
        static ZDO Ensure(string gate)
        {
            // Always succeeds in getting a ZDO, because Find creates one when missing.
            ZDO z = Find(gate, true);
            int period = Period(z);
            // Keeps the current stock only if it was built for this exact period and is non-empty;
            // otherwise the stock is rebuilt.
            if (z.GetInt("pt.finds.period", -1) == period && Finds.Items(z).Count > 0) return z;

            // Prefers the live crossroads level and falls back to the level stored at creation,
            // with a minimum of 1.
            int level = Mathf.Max(1, HallMapServer.Gate(gate).Found ? HallMapServer.Gate(gate).Level : z.GetInt("pt.enc.lvl", 1));
            var items = new List<string>();
            foreach (RoomDef d in Make(gate, period, level))
            {
                // Room ids are looked up as item prefabs; rooms without an ItemDrop are skipped,
                // so the stock can be smaller than the picks.
                GameObject prefab = ObjectDB.instance?.GetItemPrefab(d.Id);
                ItemDrop drop = prefab?.GetComponent<ItemDrop>();
                if (drop == null) continue;
                ItemDrop.ItemData data = drop.m_itemData.Clone();
                data.m_dropPrefab = prefab;
                // Each offer is a single item; the template's stack size is overridden.
                data.m_stack = 1;
                items.Add(Merchants.Pack(data));
            }
            z.Set("pt.finds.items", string.Join(",", items));
            // Sold marks are cleared together with the items, so the indices of old sales never
            // apply to new stock.
            z.Set("pt.finds.sold", "");
            z.Set("pt.finds.lvl", level);
            z.Set("pt.finds.period", period);
            Plugin.Log?.LogInfo($"[Чертоги/карты] торговец комнат {gate}: новый запас, период {period}, ур.{level}, предложений {items.Count}");
            return z;
        }

        // ── Руна нового торга ────────────────────────────────────
        // Счётчик — на торговце.
        public const string RenewKey = "pt.merch.renew";
        /// <summary>
        /// Keeps the last 30 rune transaction ids joined by '|', so a resent request is recognised
        /// and not counted twice.
        /// </summary>
        public const string RenewLogKey = "pt.merch.renewlog";

        /// <summary>
        /// Accepts "gate:&lt;crossroads&gt;" or "zdo:&lt;user&gt;:&lt;id&gt;". It returns true when
        /// the renewal is applied or was already applied, and false with a message otherwise.
        /// </summary>
        internal static bool ServerRenew(string target, string txn, out string why)
        {
            why = null;
            ZDO z = null;
            bool gate = false;
            if (target.StartsWith("gate:", StringComparison.Ordinal))
            {
                // A crossroads target creates the merchant if it does not exist yet.
                z = Find(target.Substring(5), true);
                gate = true;
            }
            else if (target.StartsWith("zdo:", StringComparison.Ordinal))
            {
                // Expects exactly three parts parsed with the invariant culture; any parse failure
                // leaves z null.
                string[] q = target.Split(':');
                if (q.Length == 3 && long.TryParse(q[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long u)
                    && uint.TryParse(q[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id))
                    z = ZDOMan.instance.GetZDO(new ZDOID(u, id));
                // Только торговцы с меняющимся запасом.
                if (z != null && !Finds.Prefabs.Contains(z.GetPrefab()) && z.GetPrefab() != Sigrid.Hash)
                {
                    // Only prefabs in Finds.Prefabs or the Sigrid prefab are accepted; any other
                    // existing ZDO is refused.
                    why = NoStock();
                    return false;
                }
            }
            // Reached for an unknown prefix, a malformed id or a ZDO that no longer exists.
            if (z == null)
            {
                why = L.Id("enc.hmap.renew.gone", "That merchant is not here any more");
                return false;
            }

            var log = z.GetString(RenewLogKey, "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // A repeated transaction reports success without bumping the counter again.
            if (log.Contains(txn)) return true;
            // Each bump shifts Period by one for this merchant, which forces a new stock and a new
            // seed.
            z.Set(RenewKey, z.GetInt(RenewKey, 0) + 1);
            log.Add(txn);
            // Only the newest 30 ids are written back.
            z.Set(RenewLogKey, string.Join("|", log.Skip(Math.Max(0, log.Count - 30))));

            // Crossroads merchants are restocked right away, since the changed period fails
            // Ensure's check.
            if (gate) Ensure(z.GetString(KGate, ""));
            if (z.GetPrefab() == Sigrid.Hash) Sigrid.Restock(z);
            Plugin.Log?.LogInfo($"[Чертоги/карты] Руна нового торга: {target} обновлён ({z.GetInt(RenewKey, 0)})");
            return true;
        }

        static string NoStock() => L.Id("enc.hmap.renew.no-stock",
            "This merchant keeps the same wares: the rune renews only merchants with a changing stock");

        /// <summary>
        /// Resolves the rune's target in priority order: the open crossroads window, a hovered
        /// crossroads stall, the open or hovered trader, then the nearest stall or trader within 5
        /// units. It returns null with a reason when none fits.
        /// </summary>
        static string Target(Player p, out string why)
        {
            why = null;
            // 1) открыта лавка распутья — её цель;
            if (HallMapShopWindow.OpenTarget != null) return HallMapShopWindow.OpenTarget;
            // The window is open but has no renew target, so that merchant has no stock to renew.
            if (HallMapShopWindow.IsOpen)
            {
                why = L.Id("enc.hmap.renew.ragn", "Ragn sells by chance: he has no stock to renew");
                return null;
            }

            Trader trader = StoreGui.IsVisible() && StoreGui.instance != null
                ? storeTrader(StoreGui.instance) : null;
            Trader hover = p.m_hovering != null ? p.m_hovering.GetComponentInParent<Trader>() : null;

            // 2) наведены на прилавок лавки распутья.
            foreach (var kv in Stalls)
                if (kv.Key != null && p.m_hovering != null && p.m_hovering.transform.IsChildOf(kv.Key))
                    return "gate:" + kv.Value;

            // Открытое окно торговца — по нему, иначе наведённый торговец.
            Trader near = trader ?? hover;

            // 3) иначе — ближайший прилавок или торговец рядом.
            if (near == null)
            {
                // Stalls and traders compete for the closest spot within 5 units; a closer trader
                // clears any stall chosen so far.
                float best = 5f;
                string spot = null;
                foreach (var kv in Stalls)
                {
                    if (kv.Key == null) continue;
                    float d = Vector3.Distance(kv.Key.position, p.transform.position);
                    if (d < best) { best = d; spot = kv.Value; }
                }
                foreach (var t in UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsSortMode.None))
                {
                    float d = Vector3.Distance(t.transform.position, p.transform.position);
                    if (d < best) { best = d; near = t; spot = null; }
                }
                // A stall won the distance check, so the trader checks below are skipped.
                if (spot != null) return "gate:" + spot;
            }

            if (near == null)
            {
                why = L.Id("enc.hmap.renew.none", "No merchant nearby: use it at a merchant with a stock");
                return null;
            }
            if (near.GetComponent<RagnStall>() != null)
            {
                why = L.Id("enc.hmap.renew.ragn", "Ragn sells by chance: he has no stock to renew");
                return null;
            }

            // 4) Хальдор — по ссылке на его объект.
            if (!Finds.IsHaldor(near))
            {
                // Only Haldor has a renewable stock among ordinary traders.
                why = NoStock();
                return null;
            }
            var nv = near.GetComponent<ZNetView>();
            // Without a valid network view there is no ZDO id to send.
            if (nv == null || !nv.IsValid())
            {
                why = NoStock();
                return null;
            }
            ZDOID uid = nv.GetZDO().m_uid;
            // Builds the same "zdo:user:id" format that ServerRenew parses.
            return "zdo:" + uid.UserID.ToString(CultureInfo.InvariantCulture)
                + ":" + uid.ID.ToString(CultureInfo.InvariantCulture);
        }

        static ItemDrop.ItemData RuneIn(Player p)
            => p == null ? null : p.GetInventory().GetAllItems().FirstOrDefault(i =>
                i.m_dropPrefab != null && i.m_dropPrefab.name == RuneId);

        public static bool HasRune(Player p) => RuneIn(p) != null;

        /// <summary>
        /// Returns a message to show, or null when a request was sent.
        /// </summary>
        public static string UseRenewal(Player p)
        {
            string target = Target(p, out string why);
            if (target == null) return why;
            return RenewNow(p, target);
        }

        /// <summary>
        /// Returns null as soon as the request is sent; the outcome arrives later in the callback.
        /// </summary>
        internal static string RenewNow(Player p, string target)
        {
            ItemDrop.ItemData rune = RuneIn(p);
            if (rune == null) return L.Id("enc.hmap.renew.no-rune", "No Rune of Renewed Trade in the bag");
            // The rune is spent through HallMapClient.Spend with the Renew operation, which
            // carries the target to the server.
            HallMapClient.Spend(p.GetInventory(), rune, target, HallMapServer.Op.Renew, -1, 0, 0, (ok, w) =>
            {
                if (ok)
                {
                    p.Message(MessageHud.MessageType.Center, L.Id("enc.hmap.renew.done", "The merchant lays out new wares"));
                    JewelSfx.Craft();
                    Finds.ForgetOffer();
                    // Crossroads merchants are asked again so the cached view shows the new stock.
                    if (target.StartsWith("gate:", StringComparison.Ordinal)) Ask(target.Substring(5));
                }
                else if (!string.IsNullOrEmpty(w))
                    p.Message(MessageHud.MessageType.Center, w);
            });
            // Runs right after the request is sent, before the server has answered.
            Runes.CurrencyUsed();
            return null;
        }

        /// <summary>[Alt+Use] у Хальдора с Руной в сумке — обновить его запас.</summary>
        [HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
        static class OnHaldor
        {
            /// <summary>
            /// High priority so this prefix can claim Alt+Use before other patches; returning false
            /// skips the original Interact and reports it as handled.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            static bool Prefix(Trader __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                // Only a local player's Alt+Use, not a hold, at Haldor while carrying the rune, is
                // intercepted; everything else goes to the original.
                if (hold || !alt || !(character is Player p) || p != Player.m_localPlayer
                    || !Finds.IsHaldor(__instance) || !HasRune(p)) return true;

                var znv = __instance.GetComponent<ZNetView>();
                if (znv == null || !znv.IsValid()) return true;
                ZDOID uid = znv.GetZDO().m_uid;
                string denied = RenewNow(p, "zdo:" + uid.UserID.ToString(CultureInfo.InvariantCulture)
                                            + ":" + uid.ID.ToString(CultureInfo.InvariantCulture));
                if (denied != null) p.Message(MessageHud.MessageType.Center, denied);
                __result = true;
                return false;
            }
        }

        /// <summary>Подсказка про Руну при наведении на Хальдора.</summary>
        [HarmonyPatch(typeof(Trader), nameof(Trader.GetHoverText))]
        static class HaldorHover
        {
            /// <summary>
            /// Low priority so the hint is appended after other postfixes have changed the text.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Trader __instance, ref string __result)
            {
                Player p = Player.m_localPlayer;
                if (p == null || !Finds.IsHaldor(__instance) || !HasRune(p)) return;
                __result += Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ")
                            + L.Id("enc.hmap.renew.use", "Use the Rune of Renewed Trade");
            }
        }
    }
}

// ── Общая витрина лавок ──────────
namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>
    /// One row of the shared shop window: display data plus the item and cost behind it.
    /// </summary>
    public sealed class ShopRow
    {
        public Sprite Icon;
        public string Name = "";
        public string Tip = "";
        public string Price = "";
        public ItemDrop.ItemData Item;
        public int Cost;
        public bool Sold;
        /// <summary>
        /// Null leaves the row's colour at its default.
        /// </summary>
        public Color? Colour;
        public string Button; // свою надпись на кнопке покупки, иначе общий «Купить»
    }

    /// <summary>Источник товара для общей витрины лавки.</summary>
    public abstract class ShopSource
    {
        public abstract string Title { get; }
        public abstract string Info { get; }
        public abstract long Sig { get; }
        public abstract List<ShopRow> Rows();
        public abstract bool Busy { get; }
        /// <summary>
        /// i indexes into the list returned by Rows; results are reported through the say callback.
        /// </summary>
        public abstract void Buy(int i, Action<string, bool> say);

        /// <summary>
        /// Null by default, meaning the source offers no target for the rune.
        /// </summary>
        public virtual string RenewTarget => null;

        /// <summary>
        /// ZDOID.None by default for sources that don't override it.
        /// </summary>
        public virtual ZDOID PurseZid { get; } = ZDOID.None;
        public virtual void SoldOne() { }

        public virtual bool Here => true;
        public virtual void Closed() { }
    }
}
