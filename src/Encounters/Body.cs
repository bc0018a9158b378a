/*
 * Keeps a shared record of which gear candidates and materials each player can reach, so that loot
 * and material checks follow what at least one player has access to. A postfix on the local
 * player's Update runs at most once every two minutes. On a client that is not the server, it
 * sends the player's known materials and gear-candidate names to the server through two routed
 * RPCs. The server's handlers file each list under the player ID. Keep and KnownMaterial combine
 * the local player's own data with those stored lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters
{
    /// <summary>
    /// Общий учёт доступного снаряжения: каждый клиент раз в две минуты шлёт серверу имена своих
    /// кандидатов в лут и известные материалы; сервер держит список каждого игрока и отсеивает пул до
    /// того, что доступно хоть одному из них.
    /// </summary>
    public static class OpenGear
    {
        private const string Rpc = "PoV_OpenGear";
        private const string MatsRpc = "PoV_OpenMats";
        private const float Every = 120f;
        /// <summary>
        /// Keyed by the player ID carried in the RPC, not by the sending peer. Each new report
        /// replaces that player's previous set.
        /// </summary>
        private static readonly Dictionary<long, HashSet<string>> reports = new Dictionary<long, HashSet<string>>();
        private static readonly Dictionary<long, HashSet<string>> mats = new Dictionary<long, HashSet<string>>();
        private static ZRoutedRpc registered;
        /// <summary>
        /// A value of -1 means nothing has been sent yet. A real count is never negative, so the
        /// first tick always sends.
        /// </summary>
        private static int sent = -1, matsSent = -1;
        private static float next;

        /// <summary>материал, известный хоть одному игроку</summary>
        internal static bool KnownMaterial(ItemDrop.ItemData it)
        {
            if (it?.m_shared == null) return false;
            string name = it.m_shared.m_name;
            bool heard = false;
            Player me = Player.m_localPlayer;
            // The local player counts as a source even on the server, so heard becomes true before
            // any report arrives.
            if (me != null) { heard = true; if (me.IsMaterialKnown(name)) return true; }
            foreach (HashSet<string> set in mats.Values) { heard = true; if (set.Contains(name)) return true; }
            // пока никто не сообщил — не ограничиваем
            return !heard;
        }

        /// <summary>оставляет в пуле только кандидатов, доступных хоть одному игроку</summary>
        internal static List<GameObject> Keep(List<GameObject> pool)
        {
            HashSet<string> open = new HashSet<string>();
            bool heard = false;
            Player me = Player.m_localPlayer;
            if (me != null)
            {
                heard = true;
                // A null result is treated as an empty list, but heard stays true. Because of
                // that, the filtered pool can become empty.
                foreach (GameObject g in LootDrops.GearCandidates(me, false) ?? new List<GameObject>()) open.Add(g.name);
            }
            foreach (HashSet<string> set in reports.Values) { heard = true; open.UnionWith(set); }
            // With no sources at all, the same list instance is returned. Otherwise FindAll builds
            // a new list, matched by GameObject name.
            if (!heard) return pool;
            return pool.FindAll(g => open.Contains(g.name));
        }

        private static void Register()
        {
            // Binds only once per ZRoutedRpc instance. When a new instance appears, the stored
            // reports are cleared and both sent counters are reset, so data from the earlier
            // instance is dropped and the next tick resends.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;
            reports.Clear(); sent = -1;
            mats.Clear(); matsSent = -1;
            ZRoutedRpc.instance.Register<long, ZPackage>(Rpc, OnReport);
            ZRoutedRpc.instance.Register<long, ZPackage>(MatsRpc, OnMats);
        }

        private static void OnReport(long sender, long player, ZPackage pkg)
        {
            // Only the server stores reports. On any other peer the payload is ignored.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            HashSet<string> set = new HashSet<string>();
            // The payload is a count followed by that many strings, in the same layout Tell
            // writes. Duplicate names collapse in the set.
            for (int n = pkg.ReadInt(); n-- > 0;) set.Add(pkg.ReadString());
            reports[player] = set;
        }

        private static void OnMats(long sender, long player, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            HashSet<string> set = new HashSet<string>();
            for (int n = pkg.ReadInt(); n-- > 0;) set.Add(pkg.ReadString());
            mats[player] = set;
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
                // The timer is advanced before the server check, so the server also waits 120
                // seconds between passes.
                if (__instance != Player.m_localPlayer || Time.unscaledTime < next) return;
                next = Time.unscaledTime + Every;
                if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
                // Calling Register again here is harmless, because it returns at once when already
                // bound to the current instance.
                Register();
                HashSet<string> known = __instance.m_knownMaterial;
                if (known != null && known.Count != matsSent)
                {
                    matsSent = known.Count;
                    ZPackage pkgm = new ZPackage();
                    pkgm.Write(known.Count);
                    foreach (string m in known) pkgm.Write(m);
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), MatsRpc,
                        __instance.GetPlayerID(), pkgm);
                }
                List<GameObject> mine = LootDrops.GearCandidates(__instance, false);
                // Sends only when the count differs from the last sent count. For example, if 12
                // names were sent last time and 12 candidates exist now, nothing is sent.
                if (mine == null || mine.Count == sent) return;
                sent = mine.Count;
                ZPackage pkg = new ZPackage();
                pkg.Write(mine.Count);
                foreach (GameObject g in mine) pkg.Write(g.name);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Rpc,
                    __instance.GetPlayerID(), pkg);
            }
        }
    }
}
