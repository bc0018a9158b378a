/*
 * Keeps a world-wide highest level players have reached in world key "pov_reach". Every 10 s of
 * unscaled time the server raises it to the place level at each peer's reference position and at
 * its own player, and never lowers it.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters
{
    // До какого уровня доходили игроки мира.
    // Считает сервер по игрокам; клиент только читает.
    public static class WorldReach
    {
        const string Key = "pov_reach";

        public static int Level
        {
            // Missing or unparsable key reads as 0.
            get => WorldKeys.Get(Key, out string s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0;
        }

        static int At(Vector3 p)
        {
            // Zero vector and positions above 3000 count as level 0, which cannot raise the
            // maximum.
            if (p == Vector3.zero || p.y > 3000) return 0;
            return EncounterWorld.PlaceLevel(p);
        }

        [HarmonyPatch(typeof(ZNet), "Update")]
        static class Watch
        {
            static void Postfix(ZNet __instance)
            {
                if (__instance == null || !__instance.IsServer() || Time.unscaledTime < next) return;
                next = Time.unscaledTime + 10f;
                try
                {
                    // was keeps the stored value so the key is written only when it grows.
                    int now = Level, was = now;
                    foreach (ZNetPeer pr in __instance.GetPeers()) if (pr != null) now = Mathf.Max(now, At(pr.m_refPos));
                    Player me = Player.m_localPlayer;
                    if (me != null) now = Mathf.Max(now, At(me.transform.position));
                    if (now > was)
                    {
                        WorldKeys.Set(Key + " " + now.ToString(CultureInfo.InvariantCulture));
                        Plugin.Log?.LogInfo("[Мир] игроки дошли до уровня " + now);
                    }
                }
                catch (Exception e) { LogOnce.Say("[Мир]", "уровень похода: " + e.Message, true); }
            }
        }
        /// <summary>
        /// Starts at 0, so the first server update checks immediately.
        /// </summary>
        static float next;
    }
}
