using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.UI
{
    /// <summary>
    /// In vanilla a player's arrow points the way THE LOCAL PLAYER is facing, which is right on your own map and
    /// wrong on everyone else's. Here each other player's pin is turned to the way that player faces.
    /// </summary>
    public static class MapHeadings
    {
        /// <summary>
        /// The route name must be the same on every client, or headings sent by one are never heard
        /// by another.
        /// </summary>
        private const string Rpc = "PoV_MapHeading";
        private static bool On => Plugin.CustomMapIcons?.Value ?? true;

        /// <summary>
        /// Keyed by the sender's user id, the same id YawOf looks up through the character id's
        /// UserID. Cleared on every new connection.
        /// </summary>
        private static readonly Dictionary<long, float> heard = new Dictionary<long, float>();
        private static void RpcHandler(long sender, float yaw) { heard[sender] = yaw; }
        /// <summary>
        /// nextSend gates how often the local player is checked; lastSentAt forces a resend every
        /// two seconds even when standing still.
        /// </summary>
        private static float nextSend, lastSentAt;
        private static ZRoutedRpc registeredOn;

        private static bool Ready()
        {
            var z = ZRoutedRpc.instance;
            if (z is null) return false;
            if (!ReferenceEquals(registeredOn, z))
            {
                // A new connection is a new ZRoutedRpc that nothing has been registered on. Re-register,
                // or every heading after the first server join arrives addressed to a handler that is not there.
                heard.Clear();
                z.Register<float>(Rpc, RpcHandler);
                registeredOn = z;
            }
            return true;
        }

        /// <summary>The avatar in the world if they are near enough to be streamed in; that is exact.
        /// Otherwise the last heading that came over the mod's own channel.</summary>
        private static bool YawOf(ZNet.PlayerInfo who, out float yaw)
        {
            // A streamed-in avatar wins over a heard heading, since the heard one can be up to two
            // seconds old.
            foreach (var p in Player.GetAllPlayers())
                if (p != null && p != Player.m_localPlayer && p.GetZDOID() == who.m_characterID)
                {
                    yaw = p.transform.eulerAngles.y; return true;
                }
            return heard.TryGetValue(who.m_characterID.UserID, out yaw);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Player_Update
        {
            /// <summary>
            /// Starts far outside any real yaw, so the first check always finds a difference of at
            /// least four degrees and sends.
            /// </summary>
            private static float lastSentYaw = -999f;
            private static void Postfix(Player __instance)
            {
                // Only the local player's own Update sends; every other avatar also runs this
                // postfix.
                if (__instance != Player.m_localPlayer || Time.time < nextSend || ZNet.instance == null || !Ready()) return;
                // The half-second throttle is set before the player count check, so a solo game is
                // also checked only twice a second.
                nextSend = Time.time + 0.5f;
                if (ZNet.instance.GetNrOfPlayers() < 2) return;
                var yaw = __instance.transform.eulerAngles.y;
                // Skipped only when both hold: turned under four degrees and last sent under two
                // seconds ago. Turning 3 degrees at 1.5 seconds sends nothing; at 2.1 seconds it
                // sends.
                if (Mathf.Abs(Mathf.DeltaAngle(yaw, lastSentYaw)) < 4f && Time.time - lastSentAt < 2f) return;
                lastSentYaw = yaw; lastSentAt = Time.time;
                // Target 0 routes to everyone.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, yaw);
            }
        }

        /// <summary>Which player each player pin belongs to, paired by order after every UpdatePlayerPins.</summary>
        private static readonly Dictionary<Minimap.PinData, ZNet.PlayerInfo> pinOf = new Dictionary<Minimap.PinData, ZNet.PlayerInfo>();
        /// <summary>
        /// Reused buffer, so each pin update allocates no new list.
        /// </summary>
        private static readonly List<ZNet.PlayerInfo> players = new List<ZNet.PlayerInfo>();

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePlayerPins))]
        private static class Minimap_UpdatePlayerPins
        {
            private static void Postfix(Minimap __instance)
            {
                // Cleared before the null check, so with no network no pin keeps a stale owner.
                pinOf.Clear();
                if (ZNet.instance == null) return;
                players.Clear();
                ZNet.instance.GetOtherPublicPlayers(players);
                var live = __instance.m_playerPins;
                // Pairs by index and stops at the shorter list; this holds only while pins are
                // laid out in the same order as GetOtherPublicPlayers.
                for (int i = 0; i < live.Count && i < players.Count; i++) pinOf[live[i]] = players[i];
            }
        }

        /// <summary>Turns each other player's pin to the way that player faces.</summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
        private static class Minimap_Update
        {
            private static void Postfix(Minimap __instance)
            {
                if (__instance.m_playerPins == null) return;
                foreach (var pin in __instance.m_playerPins)
                {
                    if (pin?.m_uiElement == null) continue;
                    // Falls back to upright when the setting is off, the pin has no owner this
                    // frame, or no heading is known.
                    if (!On || !pinOf.TryGetValue(pin, out var who) || !YawOf(who, out var yaw))
                    {
                        // No heading known: the pin stands upright as in vanilla.
                        pin.m_uiElement.localRotation = Quaternion.identity;
                        continue;
                    }
                    // World rotation, not local; the map's yaw is set negated about z so the pin
                    // turns the way the player faces.
                    pin.m_uiElement.rotation = Quaternion.Euler(0f, 0f, -yaw);
                }
            }
        }
    }
}
