// Shares treasure maps among the players of a world: where each map's paper lies over the large
// map (its view, kept in the world key pov_tmapview_<id>), and which maps each player carries
// (each client reports its maps to the host, which hands the full list back to everyone).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace PassiveTree.Encounters
{
    public static class TreasureMapShare
    {
        private const string ViewPrefix = "pov_tmapview_";
        private const string HeldRpc = "PoV_TMapHeld";
        private const string AllRpc = "PoV_TMapHeldAll";
        private const float Every = 2f;

        /// <summary>
        /// A paper's place over the pin area: centre X and Y as shares of its width and height,
        /// Size as a share of its height, and opacity.
        /// </summary>
        public struct View
        {
            public float X, Y, Size, Alpha;

            /// <summary>The n-th paper opened without a view lies a step right of and below the one before.</summary>
            public static View Default(int fallback)
            {
                float step = 0.05f * (Mathf.Max(0, fallback) % 5);
                return new View { X = 0.5f + step, Y = 0.5f - step, Size = 0.7f, Alpha = 1f };
            }

            public string Write()
            {
                return string.Join(";", new[] { X, Y, Size, Alpha }.Select(f => f.ToString("R", CultureInfo.InvariantCulture)));
            }

            public static bool Read(string s, out View v)
            {
                v = default(View);
                string[] f = (s ?? "").Split(';');
                float[] n = new float[4];
                if (f.Length < 4) return false;
                for (int i = 0; i < 4; i++)
                    if (!float.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i])) return false;
                v = new View { X = n[0], Y = n[1], Size = n[2], Alpha = n[3] };
                return true;
            }
        }

        /// <summary>One map a player carries: who, and the map item as its prefab and custom data.</summary>
        public sealed class Held
        {
            public long Player;
            public string Name;
            public string Prefab;
            public Dictionary<string, string> Data = new Dictionary<string, string>();
            private ItemDrop.ItemData item;

            public string Id { get { string id; return Data != null && Data.TryGetValue(TreasureMaps.IdKey, out id) ? id : null; } }

            /// <summary>The map as an item (null while the prefab is unknown here).</summary>
            public ItemDrop.ItemData Item
            {
                get
                {
                    if (item != null) return item;
                    GameObject model = ObjectDB.instance?.GetItemPrefab(Prefab);
                    ItemDrop drop = model != null ? model.GetComponent<ItemDrop>() : null;
                    if (drop == null) return null;
                    item = drop.m_itemData.Clone();
                    item.m_dropPrefab = model;
                    item.m_stack = 1;
                    item.m_customData = new Dictionary<string, string>(Data);
                    return item;
                }
            }

            internal void Write(ZPackage pkg)
            {
                pkg.Write(Player); pkg.Write(Name ?? ""); pkg.Write(Prefab ?? "");
                pkg.Write(Data.Count);
                foreach (KeyValuePair<string, string> kv in Data) { pkg.Write(kv.Key); pkg.Write(kv.Value ?? ""); }
            }

            internal static Held Read(ZPackage pkg)
            {
                Held h = new Held { Player = pkg.ReadLong(), Name = pkg.ReadString(), Prefab = pkg.ReadString() };
                for (int n = pkg.ReadInt(); n-- > 0;) { string k = pkg.ReadString(); h.Data[k] = pkg.ReadString(); }
                return h;
            }
        }

        /// <summary>Peer ids that count as connected although no such peer is (for the self-test).</summary>
        internal static readonly HashSet<long> TestPeers = new HashSet<long>();

        // host: what each peer reported; everyone: the list the host handed out
        private static readonly Dictionary<long, List<Held>> byPeer = new Dictionary<long, List<Held>>();
        private static List<Held> all = new List<Held>();
        private static ZRoutedRpc registered;
        private static string sentMine;
        private static float next, viewSentAt;
        private static int version;

        /// <summary>Moves whenever the list of carried maps changes.</summary>
        public static int Version { get { return version; } }

        /// <summary>The maps every connected player carries, your own among them.</summary>
        public static IEnumerable<Held> All { get { return all; } }

        public static bool ViewOf(string id, out View v)
        {
            v = default(View);
            string s;
            return !string.IsNullOrEmpty(id) && WorldKeys.Get(ViewPrefix + id, out s) && View.Read(s, out v);
        }

        /// <summary>
        /// Publishes a paper's place. A dragged paper publishes at most ten times a second; the final
        /// place always goes out.
        /// </summary>
        public static void SetView(string id, View v, bool final)
        {
            if (string.IsNullOrEmpty(id)) return;
            if (!final && Time.unscaledTime - viewSentAt < 0.1f) return;
            viewSentAt = Time.unscaledTime;
            WorldKeys.Set(ViewPrefix + id + " " + v.Write());
        }

        /// <summary>A map that is spent: its view goes, and nobody lists it as carried any more.</summary>
        public static void Forget(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            if (WorldKeys.Has(ViewPrefix + id)) WorldKeys.Remove(ViewPrefix + id);
            bool gone = all.RemoveAll(h => h.Id == id) > 0;
            foreach (List<Held> list in byPeer.Values) gone |= list.RemoveAll(h => h.Id == id) > 0;
            if (gone) version++;
        }

        /// <summary>Reports this player's maps again on the next frame, changed or not.</summary>
        public static void Resend() { sentMine = null; next = 0f; }

        /// <summary>Host: what one peer carries now (an empty list drops it).</summary>
        internal static void ServerHeld(long peer, List<Held> held)
        {
            if (held == null || held.Count == 0) byPeer.Remove(peer); else byPeer[peer] = held;
            Publish();
        }

        private static bool IsServer { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }

        private static void Publish()
        {
            all = byPeer.Values.SelectMany(l => l).ToList();
            version++;
            ZRoutedRpc zr = ZRoutedRpc.instance;
            if (zr == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(all.Count);
            foreach (Held h in all) h.Write(pkg);
            zr.InvokeRoutedRPC(ZRoutedRpc.Everybody, AllRpc, pkg);
        }

        private static void Register()
        {
            // A new ZRoutedRpc instance is a new session: what was heard before is dropped.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;
            byPeer.Clear(); all = new List<Held>(); sentMine = null; version++;
            ZRoutedRpc.instance.Register<ZPackage>(HeldRpc, (sender, pkg) =>
            {
                if (!IsServer) return;
                List<Held> held = new List<Held>();
                for (int n = pkg.ReadInt(); n-- > 0;) held.Add(Held.Read(pkg));
                ServerHeld(sender, held);
            });
            ZRoutedRpc.instance.Register<ZPackage>(AllRpc, (sender, pkg) =>
            {
                if (IsServer) return;
                List<Held> got = new List<Held>();
                for (int n = pkg.ReadInt(); n-- > 0;) got.Add(Held.Read(pkg));
                all = got;
                version++;
            });
        }

        private static List<Held> Mine(Player p)
        {
            List<Held> mine = new List<Held>();
            HashSet<string> ids = new HashSet<string>();
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                string id = TreasureMaps.IdOf(it);
                if (!TreasureMaps.IsMap(it) || TreasureMaps.IsRead(it) || id == null || !ids.Add(id)) continue;
                mine.Add(new Held { Player = p.GetPlayerID(), Name = p.GetPlayerName(), Prefab = it.m_dropPrefab.name, Data = new Dictionary<string, string>(it.m_customData) });
            }
            return mine;
        }

        [HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
        private static class OnGame
        {
            private static void Postfix() => Register();
        }

        [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
        private static class Tell
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Time.unscaledTime < next) return;
                next = Time.unscaledTime + Every;
                if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
                Register();
                List<Held> mine = Mine(__instance);
                string sig = string.Join(",", mine.Select(h => h.Id));
                if (IsServer)
                {
                    // The host drops the peers that left and files its own maps directly.
                    HashSet<long> here = new HashSet<long>(ZNet.instance.GetPeers().Select(pr => pr.m_uid));
                    here.Add(ZRoutedRpc.instance.m_id);
                    here.UnionWith(TestPeers);
                    List<long> left = byPeer.Keys.Where(k => !here.Contains(k)).ToList();
                    foreach (long k in left) byPeer.Remove(k);
                    if (sig != sentMine) { sentMine = sig; ServerHeld(ZRoutedRpc.instance.m_id, mine); }
                    else if (left.Count > 0) Publish();
                    return;
                }
                if (sig == sentMine) return;
                sentMine = sig;
                ZPackage pkg = new ZPackage();
                pkg.Write(mine.Count);
                foreach (Held h in mine) h.Write(pkg);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), HeldRpc, pkg);
            }
        }
    }
}
