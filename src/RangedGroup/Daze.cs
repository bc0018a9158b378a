/*
 * Marks networked characters as dazed for a number of seconds and makes monster AI drop its target
 * while a mark lasts. Send packs the ids, duration, stagger share and origin into one routed call,
 * or feeds the package straight into Receive when no router exists. Receive records an expiry per
 * id in a shared dictionary, adds smoke on characters loaded here and, on the instance that owns a
 * non-player character, applies stagger scaled from its threshold. The MonsterAI patch consults Is
 * on every target update, while the Game, Player and ZNet patches reset state or rerun
 * registration as sessions and routers change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Jotunn.Extensions;

namespace PassiveTree.RangedGroup
{
    public static class Daze
    {
        private const string Rpc = "PT_RSDaze";
        /// <summary>
        /// Holds the router the handler was registered on, so Register registers once per router
        /// and again whenever a different router instance appears.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// Counters that are only ever incremented: Received once per handled package, Held once
        /// per skipped target update.
        /// </summary>
        public static int Received, Held;
        private struct Mark { public double Until; }
        private static readonly Dictionary<ZDOID, Mark> marks
            = ZdoSession.Forget(new Dictionary<ZDOID, Mark>());

        private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

        private static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, delegate(long sender, ZPackage pkg)
            {
                try { Receive(pkg); }
                catch (Exception e) { LogOnce.Say("[Daze]", e.Message, true); }
            });
            registered = ZRoutedRpc.instance;
        }

        public static void Send(List<ZDOID> ids, float seconds, float staggerShare, Vector3 from)
        {
            Register();
            ZPackage pkg = new ZPackage();
            pkg.Write(ids.Count);
            foreach (ZDOID id in ids) pkg.Write(id);
            pkg.Write(seconds);
            pkg.Write(staggerShare);
            pkg.Write(from);

            // Target 0L addresses every peer through the router; without a router the package is
            // handled locally instead.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
            else
            {
                // Rewinding to the start lets the local Receive read the package from the count
                // onward, exactly as a peer would.
                pkg.SetPos(0);
                Receive(pkg);
            }
        }

        private static void Receive(ZPackage pkg)
        {
            int count = pkg.ReadInt();
            List<ZDOID> ids = new List<ZDOID>();
            for (int i = 0; i < count; i++) ids.Add(pkg.ReadZDOID());
            // Incoming values are bounded: the duration to 0–15 seconds and the stagger share to
            // 0–2, so a package asking for 30 seconds dazes for 15.
            float seconds = Mathf.Clamp(pkg.ReadSingle(), 0f, 15f);
            float share = Mathf.Clamp(pkg.ReadSingle(), 0f, 2f);
            Vector3 from = pkg.ReadVector3();
            Received++;

            foreach (ZDOID id in ids)
            {
                // A mark is stored even when the character isn't loaded on this peer. A later
                // package for the same id overwrites the expiry rather than extending it.
                marks[id] = new Mark { Until = Now + seconds };
                GameObject go = ZNetScene.instance?.FindInstance(id);
                Character c = go != null ? go.GetComponent<Character>() : null;
                if (c == null) continue;

                if (!Env.Headless)
                {
                    GameObject fx = RangedLook.Attach("vfx_Smoked", c.transform, 0.6f);
                    if (fx != null) { fx.transform.position = c.GetHeadPoint(); UnityEngine.Object.Destroy(fx, seconds); }
                }
                // Only the owning instance applies stagger, so other peers handling the same
                // package add none; players are left out, and so is everything if either reflected
                // method was not found.
                if (share > 0f && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner()
                    && !c.IsPlayer() && stagger != null && threshold != null)
                {
                    // For example, a threshold of 40 and a share of 0.5 give 20 stagger damage,
                    // pushed along the flattened direction from the origin to the character.
                    float nob = (float)threshold.Invoke(c, null);
                    stagger.Invoke(c, new object[] {
                        nob * share, RangedSkills.Flat(c.transform.position - from), null });
                }
            }
        }

        public static bool Is(Character c)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return false;
            if (!marks.TryGetValue(c.m_nview.GetZDO().m_uid, out Mark m)) return false;
            // Expired marks are removed lazily, on the first check after Until has passed.
            if (Now > m.Until) { marks.Remove(c.m_nview.GetZDO().m_uid); return false; }
            return true;
        }

        /// <summary>
        /// Looked up by name through reflection; if a lookup fails the field is null and Receive
        /// skips stagger.
        /// </summary>
        private static readonly MethodInfo stagger = AccessTools.Method(typeof(Character),
            "AddStaggerDamage");
        private static readonly MethodInfo threshold = AccessTools.Method(typeof(Character),
            "GetStaggerTreshold");

        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static class NoTarget
        {
            private static bool Prefix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
            {
                // Returning false skips the game's own target update; the timer is kept at no less
                // than 0.3 seconds.
                if (!Is(__instance.m_character)) return true;
                __instance.m_targetCreature = null;
                __instance.m_targetStatic = null;
                __instance.m_updateTargetTimer = Mathf.Max(__instance.m_updateTargetTimer, 0.3f);
                canHearTarget = false;
                canSeeTarget = false;
                Held++;
                return false;
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class HookGame
        {
            /// <summary>
            /// A new game session drops the old router reference and every mark.
            /// </summary>
            private static void Postfix() { registered = null; marks.Clear(); }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class HookSpawn
        {
            private static void Postfix() => Register();
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class HookNet
        {
            private static void Postfix() => registered = null;
        }
    }
}
