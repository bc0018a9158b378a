/*
 * Carries a player's identity through a tree fall so the work can be credited. Context reads the
 * attacker from RPC_Damage, or a recent chain mark on the tree. Fell credits the fall during
 * SpawnLog and sets logOwner, which Log stamps on each log that wakes during that call. When a
 * stamped log hits a tree, Impact and ChainMark send the feller to that tree's owner along with a
 * timestamp. The static fields are valid only for the call that sets them, and finalizers reset
 * them.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // A felled log carries its feller on its ZDO. When such a log strikes another tree, the feller is passed
    // to that tree's owner, so the fall it causes is credited to the same player as a chain.
    public static class CraftWoodEvents
    {
        /// <summary>
        /// actor and chain live for one RPC_Damage, logOwner for one SpawnLog, impactOwner for one
        /// OnCollisionEnter.
        /// </summary>
        private static Player actor;
        private static long impactOwner, logOwner;
        private static bool chain;

        /// <summary>
        /// Null when the component has no network view or its view is not valid.
        /// </summary>
        private static ZDO Z(Component c)
        {
            ZNetView v = c?.GetComponent<ZNetView>();
            return v != null && v.IsValid() ? v.GetZDO() : null;
        }

        [HarmonyPatch(typeof(TreeBase), "Awake")]
        private static class Listen
        {
            private static void Postfix(TreeBase __instance)
            {
                ZNetView v = __instance.GetComponent<ZNetView>();
                if (v == null || !v.IsValid()) { return; }
                v.Register<long>("PT_WorkChain", (sender, by) =>
                {
                    // Only the tree's owner stores the mark, together with the game time that
                    // Context checks against its 2-second window.
                    if (v.IsOwner()) { v.GetZDO().Set("pt.work.chain", by); v.GetZDO().Set("pt.work.chain.at", (float)ZNet.instance.GetTimeSeconds()); }
                });
            }
        }

        [HarmonyPatch(typeof(ImpactEffect), "OnCollisionEnter")]
        private static class Impact
        {
            private static void Prefix(ImpactEffect __instance)
            {
                // Only objects that carry a TreeLog pass a feller on; all others, and logs without
                // one, give 0.
                impactOwner = __instance.GetComponent<TreeLog>() != null ? Z(__instance)?.GetLong("pt.work.feller", 0) ?? 0L : 0L;
            }

            /// <summary>
            /// Finalizers run even when the original throws, so a stale feller cannot leak into a
            /// later collision.
            /// </summary>
            private static void Finalizer() { impactOwner = 0L; }
        }

        [HarmonyPatch(typeof(TreeBase), "Damage")]
        private static class ChainMark
        {
            private static void Prefix(TreeBase __instance)
            {
                // Only a Damage call made during a stamped log's collision sends the mark.
                if (impactOwner != 0) { __instance.GetComponent<ZNetView>()?.InvokeRPC("PT_WorkChain", impactOwner); }
            }
        }

        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        private static class Context
        {
            private static void Prefix(TreeBase __instance, HitData hit)
            {
                actor = hit?.GetAttacker() as Player;
                chain = false;
                ZDO z = Z(__instance);
                // A chain is credited only for an impact hit with no player attacker, within 2
                // seconds of the mark, and only if the marking player is found among the current
                // players.
                if (actor == null && z != null && hit.m_hitType == HitData.HitType.Impact &&
                    ZNet.instance.GetTimeSeconds() - z.GetFloat("pt.work.chain.at") < 2.0)
                {
                    long by = z.GetLong("pt.work.chain");
                    actor = Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == by);
                    chain = actor != null;
                }
                // The owner clears the chain id after each damage it processes, so one mark is
                // used by one hit.
                if (z != null && z.IsOwner()) { z.Set("pt.work.chain", 0L); }
            }

            private static void Finalizer() { actor = null; chain = false; }
        }

        [HarmonyPatch(typeof(TreeBase), "SpawnLog")]
        private static class Fell
        {
            private static void Prefix(TreeBase __instance)
            {
                // Set before any log spawns so Log.Awake can stamp it; 0 when no player is
                // credited.
                logOwner = actor?.GetPlayerID() ?? 0L;
                if (actor == null) { return; }

                CraftWork w = CraftWorkCredit.Context(actor, "woodcutter", "fell",
                    CraftWorkRuntime.Normalize(Utils.GetPrefabName(__instance.gameObject)), 1, __instance);

                long? p = Z(__instance)?.GetLong("pt.work.planter", 0L);
                // The planted fact is added only when the tree's planter id equals the feller; a
                // missing ZDO gives null and never matches.
                if (p == logOwner && p.HasValue) { w.Facts.Add("planted"); }

                w.Token = "fell:" + w.Object;

                CraftWorkCredit.Give(actor, w);
                // A chained fall earns a second, separate chain-fell work on top of the fell.
                if (chain) { CraftWorkCredit.Give(actor, new CraftWork("woodcutter", "chain-fell") { Token = "chain:" + w.Object }); }
            }

            private static void Finalizer() { logOwner = 0L; }
        }

        [HarmonyPatch(typeof(TreeLog), "Awake")]
        private static class Log
        {
            private static void Postfix(TreeLog __instance)
            {
                ZDO z = Z(__instance);
                // Only logs woken while logOwner is set, and only on their owner, get a feller.
                if (logOwner != 0L && z != null && z.IsOwner()) { z.Set("pt.work.feller", logOwner); }
            }
        }
    }
}
