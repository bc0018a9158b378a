/*
 * Sends and receives three routed RPCs for mead flights, landings and gifts. Register attaches the
 * handlers once per ZRoutedRpc instance and is called lazily by each Send method. The ZNet.Awake
 * and Game.Start hooks clear the remembered instance, so a new session registers again. Flights
 * and landings are broadcast to every peer, and their handlers skip messages from this client's
 * own id. Gifts are routed to the peer owning the target's ZDO, whose handler checks ownership,
 * the giver's life and distance before calling MeadJarlGift.Apply.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Routed RPCs for mead flights and gifts.
    /// A flight is thrown by the thrower's own client and drawn by everyone else; its landing is relayed the same way.
    /// A gift is applied by the target's owner, and only while the giver is alive and within 80 m.
    /// A gift to a character this client owns is applied locally, with no RPC.</summary>
    public static class MeadJarlNet
    {
        /// <summary>
        /// Handler names are matched by string on every peer, so renaming one breaks traffic with
        /// clients using the old name.
        /// </summary>
        private const string Fly = "PT_MeadJarlFly", Land = "PT_MeadJarlLand", GiveRpc = "PT_MeadJarlGive";
        /// <summary>
        /// Registering twice on the same instance is skipped by comparing against this.
        /// </summary>
        private static ZRoutedRpc registered;
        public static int FlightsSent, FlightsReceived, GivesSent, GivesReceived;

        public static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            var rpc = ZRoutedRpc.instance;
            rpc.Register<ZPackage>(Fly, (sender, k) =>
            {
                if (sender == ZRoutedRpc.instance.m_id) return; // our own client already threw it, locally
                try
                {
                    // Fields are read in exactly the order SendFlight writes them: id, position,
                    // velocity, gravity, prefab, family.
                    int id = k.ReadInt();
                    var p = k.ReadVector3();
                    var v = k.ReadVector3();
                    float g = k.ReadSingle();
                    string prefab = k.ReadString();
                    int fam = k.ReadInt();
                    FlightsReceived++;
                    MeadJarl.Remote(id, p, v, g, prefab, fam);
                }
                catch (Exception e) { LogOnce.Say("[MeadJarl]", "flight from another player: " + e.Message, true); }
            });
            // The landing handler ignores the sender's own echo, just as the flight handler does.
            rpc.Register<int>(Land, (sender, id) => { if (sender != ZRoutedRpc.instance.m_id) MeadJarl.RemoteLanded(id); });
            // No sender check here: a gift routed to this client is meant for a character it owns,
            // and the owner is the only one who should apply it.
            rpc.Register<ZPackage>(GiveRpc, (sender, k) =>
            {
                try
                {
                    // Read order mirrors SendGive: target, kind, prefab, multiplier, time, giver.
                    var who = k.ReadZDOID();
                    int kind = k.ReadInt();
                    string prefab = k.ReadString();
                    float mult = k.ReadSingle(), time = k.ReadSingle();
                    var from = k.ReadZDOID();
                    GivesReceived++;
                    var go = ZNetScene.instance?.FindInstance(who);
                    var c = go != null ? go.GetComponent<Character>() : null;

                    // mine to apply, and the giver alive and near
                    if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
                    var fgo = ZNetScene.instance?.FindInstance(from);
                    var giver = fgo != null ? fgo.GetComponent<Player>() : null;
                    // Squared distance is compared with 80 squared (6400), so no square root is
                    // taken.
                    if (giver == null || giver.IsDead() || (giver.transform.position - c.transform.position).sqrMagnitude > 80f * 80f) return;
                    MeadJarlGift.Apply(c, (MeadJarlGift.Kind)kind, prefab, mult, time, from);
                }
                catch (Exception e) { LogOnce.Say("[MeadJarl]", "mead from another player: " + e.Message, true); }
            });
            // The instance is remembered only after all three handlers are attached.
            registered = rpc;
        }

        public static void SendFlight(Player p, MeadJarl.Flight f)
        {
            Register();
            if (ZRoutedRpc.instance == null || f?.B == null) return;
            var k = new ZPackage();
            k.Write(f.Id);
            k.Write(f.Pos);
            k.Write(f.Vel);
            k.Write(f.G);
            k.Write(f.B.Prefab ?? "");
            k.Write((int)f.B.Fam);
            // Target 0 broadcasts the routed call to every peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Fly, k);
            FlightsSent++;
        }

        public static void SendLanded(int id)
        {
            Register();
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Land, id);
        }

        /// <summary>the target's owner applies <see cref="MeadJarlGift.Apply"/></summary>
        public static void SendGive(Character target, MeadJarlGift.Kind kind, string prefab, float mult, float time, Player from)
        {
            // Sending can happen before any hook has run, so registration is ensured here first.
            Register();
            if (ZRoutedRpc.instance == null || target?.m_nview == null || !target.m_nview.IsValid()) return;
            var k = new ZPackage();
            k.Write(target.GetZDOID());
            k.Write((int)kind);
            k.Write(prefab ?? "");
            k.Write(mult);
            k.Write(time);
            k.Write(from != null ? from.GetZDOID() : ZDOID.None);
            // The package goes to the peer that currently owns the target's ZDO, the only one
            // allowed to change its status effects.
            ZRoutedRpc.instance.InvokeRoutedRPC(target.m_nview.GetZDO().GetOwner(), GiveRpc, k);
            GivesSent++;
        }

        /// <summary>a new network instance starts unregistered — Register reattaches lazily</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        private static class HookNet
        {
            private static bool Prepare() => true;

            private static void Postfix() => registered = null;
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class HookGame
        {
            private static bool Prepare() => true;

            /// <summary>
            /// After clearing, registration is attempted at once rather than waiting for the first
            /// send.
            /// </summary>
            private static void Postfix() { registered = null; Register(); }
        }
    }
}
