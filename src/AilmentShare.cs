/*
 * Keeps two float values on a networked object's ZDO that the owner and guests can change. One is
 * a pooled value with an expiry time, and the other can be spent down. A caller that owns the view
 * writes directly; any other caller sends an RPC, which only the owner acts on. Store merges
 * writes so that a value still running is never lowered or cut short. Take subtracts and clamps at
 * zero.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class AilmentShare
    {
        private const string Rpc = "PT_AilmentShare";
        private const string SpendRpc = "PT_AilmentShareSpend";

        [HarmonyPatch(typeof(Character), "Awake")]
        private static class Listen
        {
            /// <summary>
            /// Registers both handlers on the view of every character whose view is valid, because
            /// ownership can move and whichever peer owns it must be able to answer.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                ZNetView view = __instance != null ? __instance.m_nview : null;
                if (view == null || !view.IsValid()) return;
                // The payload order after the sender id (key, value, untilKey, until) must match
                // the InvokeRPC call in Write.
                view.Register(Rpc, new RoutedMethod<string, float, string, long>.Method(
                    (sender, key, value, untilKey, until) =>
                    {
                        // The pool is one value the owner and every guest write together;
                        // only the owner decides which writer wins.
                        if (!view.IsOwner() || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(untilKey)) return;
                        Store(view, key, value, untilKey, until);
                    }));
                view.Register(SpendRpc, new Action<long, string, float>((sender, key, amount) =>
                {
                    // Spends from guests are accepted only for amounts in (0, 1]; NaN, zero,
                    // negative or larger amounts are dropped without effect.
                    if (!view.IsOwner() || string.IsNullOrEmpty(key) || float.IsNaN(amount) || amount <= 0f || amount > 1f) return;
                    Take(view, key, amount);
                }));
            }
        }

        public static void Write(ZNetView view, string key, float value, string untilKey, long until)
        {
            if (view == null || !view.IsValid() || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(untilKey)) return;
            // The owner writes at once with no network round trip; only non-owners go through the
            // RPC.
            if (view.IsOwner()) { Store(view, key, value, untilKey, until); return; }
            view.InvokeRPC(Rpc, key, value, untilKey, until);
        }

        public static void Spend(ZNetView view, string key, float amount)
        {
            if (view == null || !view.IsValid() || string.IsNullOrEmpty(key) || amount <= 0f) return;
            if (view.IsOwner()) { Take(view, key, amount); return; }
            view.InvokeRPC(SpendRpc, key, amount);
        }

        private static void Take(ZNetView view, string key, float amount)
        {
            ZDO zdo = view.GetZDO();
            if (zdo == null) return;
            // Clamped at zero: stored 0.3 minus 0.5 leaves 0, never a negative pool.
            zdo.Set(key, Mathf.Max(0f, zdo.GetFloat(key, 0f) - amount));
        }

        private static void Store(ZNetView view, string key, float value, string untilKey, long until)
        {
            ZDO zdo = view.GetZDO();
            if (zdo == null) return;
            // Zero means no expiry is stored, so the incoming write replaces the value outright.
            long current = zdo.GetLong(untilKey, 0L);
            // Network time in milliseconds, the unit until is compared in; with no ZNet, any
            // stored positive expiry counts as still running.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() * 1000d : 0d;
            // Example: stored 0.4 until 5000, now 3000, incoming 0.2 until 4000, so 0.4 is kept
            // until 5000. Once now reaches 5000, the incoming write replaces both.
            if (current > 0L && now < current)
            {
                // The stored value is still running: never shorten it,
                // and never lower the value already there.
                value = Mathf.Max(value, zdo.GetFloat(key, 0f));
                until = Math.Max(until, current);
            }
            zdo.Set(key, value);
            zdo.Set(untilKey, until);
        }
    }
}
