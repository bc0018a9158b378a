/*
 * Keeps the world key "pov_reach" as a running maximum of place levels. On the server, a postfix
 * on ZNet.Update runs every ten seconds of unscaled time. It starts from the stored level and
 * raises it with the level at each peer's reference position and at the local player. It writes
 * the key only when the value rose. Level reads the key and gives 0 when it is missing or does not
 * parse.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters
{
    /// <summary>
    /// The highest place level any player has stood on, kept as a world key and shared
    /// by everyone. It only rises; the host checks the players every ten seconds.
    /// </summary>
    public static class WorldReach
    {
        private const string Key = "pov_reach";
        private static float next;

        public static int Level
        {
            get
            {
                if (WorldKeys.Get(Key, out string v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                {
                    return n;
                }
                return 0;
            }
        }

        /// <summary>
        /// A zero position or one higher than 3000 counts as level 0, so it can never raise the
        /// stored value.
        /// </summary>
        private static int At(Vector3 p)
        {
            if (p == Vector3.zero || p.y > 3000f)
            {
                return 0;
            }
            return EncounterWorld.PlaceLevel(p);
        }

        [HarmonyPatch(typeof(ZNet), "Update")]
        private static class Watch
        {
            private static void Postfix(ZNet __instance)
            {
                if (__instance == null || !__instance.IsServer() || Time.unscaledTime < next) { return; }
                next = Time.unscaledTime + 10f;
                try
                {
                    int level = Level;
                    int before = level;
                    foreach (ZNetPeer peer in __instance.GetPeers())
                    {
                        if (peer != null) { level = Mathf.Max(level, At(peer.m_refPos)); }
                    }
                    Player p = Player.m_localPlayer;
                    if (p != null) { level = Mathf.Max(level, At(p.transform.position)); }
                    // Only a rise is written, so the stored level never falls.
                    if (level > before)
                    {
                        WorldKeys.Set(Key + " " + level.ToString(CultureInfo.InvariantCulture));
                        Plugin.Log?.LogInfo(string.Format("[World] players reached level {0}", level));
                    }
                }
                catch (Exception e) { LogOnce.Say("[World]", "expedition level: " + e.Message, true); }
            }
        }
    }
}
