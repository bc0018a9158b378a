/*
 * Sends encounter requests (gift, buy, their acknowledgements, cancel) about one world object to
 * the server over a routed RPC, and hands the answer to a callback matched by a per-request tag.
 * Send writes the request, and the server handler looks up the object and dispatches by prefab to
 * Wanderer.Serve or Sigrid.Serve. It then replies to the sender with tag, code and index, and the
 * answer handler runs and forgets the waiting callback.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree.Encounters
{
    // Запросы встреч к серверу: Странник и Сигрид
    public static class EncounterDesk
    {
        public enum Op { Gift = 1, GiftAck, Buy, BuyAck, BuyCancel }
        /// <summary>
        /// No is the default answer when the object is neither a wanderer nor Sigrid, or when
        /// handling threw.
        /// </summary>
        public enum Code { No = 0, Ok, Taken, Far, Gone, Poor }

        const string Ask = "PoV_EncDesk", Answer = "PoV_EncDeskAnswer";
        // ожидающие ответа - по метке запроса
        static readonly Dictionary<long, Action<Code, int>> waiting = new Dictionary<long, Action<Code, int>>();
        /// <summary>
        /// Pre-incremented in Send, so the first tag is 1 and tag 0 never matches a waiting
        /// callback.
        /// </summary>
        static long next;
        /// <summary>
        /// Handlers are bound to one ZRoutedRpc instance; a new instance gets registered again, and
        /// the same one is never registered twice.
        /// </summary>
        static ZRoutedRpc registered;
        internal static long AsPlayer;   // если задан - запрос идёт от имени этого игрока

        public static void Send(ZDOID zid, Op op, int index, Action<Code, int> done)
        {
            // Without routed RPC the callback fires at once with No and the unchanged index.
            if (ZRoutedRpc.instance == null) { done?.Invoke(Code.No, index); return; }
            Register();
            long tag = ++next;
            if (done != null) waiting[tag] = done;
            // A nonzero AsPlayer wins over the local player; with neither, 0 is sent.
            long player = AsPlayer != 0 ? AsPlayer : (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0);
            ZPackage pkg = new ZPackage();
            // The write order must match the reads in the server handler.
            pkg.Write(zid); pkg.Write((int)op); pkg.Write(index); pkg.Write(tag); pkg.Write(player);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Ask, pkg);
        }

        internal static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZPackage>(Ask, (sender, pkg) =>
            {
                // Defaults let a request that failed to parse still get an answer; tag 0 finds no
                // waiting callback.
                long tag = 0; int index = -1; Code code = Code.No;
                try
                {
                    ZDOID zid = pkg.ReadZDOID(); Op op = (Op)pkg.ReadInt(); index = pkg.ReadInt();
                    tag = pkg.ReadLong(); long player = pkg.ReadLong();
                    ZDO z = ZDOMan.instance?.GetZDO(zid);
                    // A missing or invalid object answers Gone.
                    if (z == null || !z.IsValid()) code = Code.Gone;
                    else if (z.GetPrefab() == Wanderer.Hash) code = Wanderer.Serve(z, op, ref index, player, sender);
                    else if (z.GetPrefab() == Sigrid.Hash) code = Sigrid.Serve(z, op, ref index, player, sender);
                }
                catch (Exception e) { LogOnce.Say("[Встречи]", "стол: " + e.Message, true); }
                ZPackage ans = new ZPackage();
                ans.Write(tag); ans.Write((int)code); ans.Write(index);
                // The reply is sent even after an exception, so the asker's callback is not left
                // waiting.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, Answer, ans);
            });
            ZRoutedRpc.instance.Register<ZPackage>(Answer, (sender, pkg) =>
            {
                long tag = pkg.ReadLong(); Code code = (Code)pkg.ReadInt(); int index = pkg.ReadInt();
                // The entry is removed before invoking, so each callback runs at most once;
                // callback exceptions are only logged.
                if (waiting.TryGetValue(tag, out Action<Code, int> cb)) { waiting.Remove(tag); try { cb?.Invoke(code, index); } catch (Exception e) { LogOnce.Say("[Встречи]", "ответ стола: " + e.Message, true); } }
            });
        }
    }
}
