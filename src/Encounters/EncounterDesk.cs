/*
 * Passes encounter table requests from a client to the host and carries the host's answer back to
 * the caller. Send packs the record id, the operation, a slot index, a fresh request key and the
 * acting player id, and routes them to the server peer. The host handler reads them back, finds
 * the record and hands it to Wanderer.Serve or Sigrid.Serve by its prefab. It then replies to the
 * sender with the key, a code and the index, which the serve call may have changed. The answer
 * handler finds the callback by its key, forgets it and calls it once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Encounters
{
    /// <summary>
    /// Every dealing at an encounter's table - the wanderer's or Sigrid's - comes to the
    /// world record by way of here. The client sends, the host applies it to the record
    /// and answers with a code; the caller's callback waits under its request key.
    /// </summary>
    public static class EncounterDesk
    {
        private const string Ask = "PoV_EncDesk";
        private const string Answer = "PoV_EncDeskAnswer";

        public enum Op { Gift = 1, GiftAck = 2, Buy = 3, BuyAck = 4, BuyCancel = 5 }
        public enum Code { No = 0, Ok = 1, Taken = 2, Far = 3, Gone = 4, Poor = 5 }

        /// <summary>
        /// Request key counter; each Send takes the next value, so the first key is 1.
        /// </summary>
        private static long next;
        private static ZRoutedRpc registered;
        /// <summary>
        /// When not zero, this id is sent as the acting player in place of the local player's id.
        /// </summary>
        internal static long AsPlayer;
        private static readonly Dictionary<long, Action<Code, int>> waiting = new Dictionary<long, Action<Code, int>>();

        public static void Send(ZDOID zid, Op op, int index, Action<Code, int> done = null)
        {
            // Without a routed RPC system nothing is sent: the callback gets No and the index it
            // was given, at once.
            if (ZRoutedRpc.instance == null)
            {
                if (done != null) { done(Code.No, index); }
                return;
            }
            Register();
            // A Send with no callback still uses up a key; its answer finds nothing waiting and is
            // dropped.
            long key = ++next;
            if (done != null) { waiting[key] = done; }
            // The acting player is AsPlayer if set, else the local player's id, else 0.
            long held = AsPlayer != 0 ? AsPlayer : Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            ZPackage pkg = new ZPackage();
            pkg.Write(zid);
            pkg.Write((int)op);
            pkg.Write(index);
            pkg.Write(key);
            pkg.Write(held);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Ask, new object[] { pkg });
        }

        internal static void Register()
        {
            // registered is the RPC instance the handlers were added to. Calling again on the same
            // instance does nothing, and a new instance gets both handlers again.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) { return; }
            registered = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZPackage>(Ask, (long sender, ZPackage pkg) =>
            {
                // The defaults (key 0, index -1, code No) are what the reply carries when reading
                // or serving throws. Key 0 matches no waiting entry, because keys start at 1.
                long key = 0;
                int index = -1;
                Code code = Code.No;
                try
                {
                    ZDOID zid = pkg.ReadZDOID();
                    Op op = (Op)pkg.ReadInt();
                    index = pkg.ReadInt();
                    key = pkg.ReadLong();
                    long who = pkg.ReadLong();
                    ZDO zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(zid);
                    // A record that is missing or invalid answers Gone. Any other prefab than the
                    // two encounters leaves the code at No.
                    if (zdo == null || !zdo.IsValid()) { code = Code.Gone; }
                    else if (zdo.GetPrefab() == Wanderer.Hash) { code = Wanderer.Serve(zdo, op, ref index, who, sender); }
                    else if (zdo.GetPrefab() == Sigrid.Hash) { code = Sigrid.Serve(zdo, op, ref index, who, sender); }
                }
                catch (Exception e) { LogOnce.Say("[Encounters]", "table: " + e.Message, true); }
                // The reply is sent even after an exception, so the sender always hears back.
                ZPackage back = new ZPackage();
                back.Write(key);
                back.Write((int)code);
                back.Write(index);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, Answer, new object[] { back });
            });
            ZRoutedRpc.instance.Register<ZPackage>(Answer, (long sender, ZPackage pkg) =>
            {
                long key = pkg.ReadLong();
                Code code = (Code)pkg.ReadInt();
                int index = pkg.ReadInt();
                // An unknown key is ignored. The entry is removed before the call, so a callback
                // that throws is still not kept.
                if (waiting.TryGetValue(key, out Action<Code, int> done))
                {
                    waiting.Remove(key);
                    try { if (done != null) { done(code, index); } }
                    catch (Exception e) { LogOnce.Say("[Encounters]", "table response: " + e.Message, true); }
                }
            });
        }
    }
}
