/*
 * Adrenaline gain for the local player runs through Add, which scales the amount by passive-tree
 * stats and game curves, fires trinket effects when the bar fills, and keeps the adrenaline status
 * level in step with the new value. Each positive gain that was not itself delivered is sent as a
 * routed RPC to every linked donor that publishes the enabled flag. Received checks that packet
 * and credits a scaled share to the local player. A once-per-second FixedUpdate postfix publishes
 * that flag and prunes stale sequences, and world shutdown resets all of this shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    // Synchronizes adrenaline gain as one originating ally-link action. The per-player sequence and
    // receiver filter protect against forgery, duplication, and rebroadcast. The flag is set only
    // around our own charge, so trinket activation cannot recursively forward, and its amount still
    // passes through the receiver's own adrenaline path.
    public static partial class TrinketAdrenaline
    {
        /// <summary>
        /// The RPC name carries a version, and the ZDO key is the flag donors must publish before
        /// Forward sends them anything.
        /// </summary>
        private const string Rpc = "PT_LinkAdrenalineV1", Enabled = "pt.link.adrenaline";
        /// <summary>
        /// Last accepted sequence number per sending ally.
        /// </summary>
        private static readonly Dictionary<ZDOID, int> seen = ZdoSession.Forget(new Dictionary<ZDOID, int>());
        /// <summary>
        /// Holds the routed-RPC instance the handler was registered on, so a new instance after a
        /// world change registers again.
        /// </summary>
        private static ZRoutedRpc registered;
        private static bool forwarding, activating; internal static int DeliveredDepth;
        /// <summary>
        /// next is the earliest time of the next publish pass.
        /// </summary>
        private static int sequence; private static float next;

        public static void Add(Player p, float v)
        {
            // Adrenaline handled by the Berserker path is never touched or forwarded here.
            if (Berserker.OwnsAdrenaline(p)) return;
            // Blocks positive gains raised while trinket effects are activating or while a
            // delivery is being applied, so neither can feed back into Add.
            if ((activating || DeliveredDepth > 0) && v > 0f) return;
            var stats = Progress.Current?.Stats;
            // The unscaled amount is kept because that is what gets forwarded; each receiver
            // applies its own scaling.
            float raw = v;
            float max = p.GetMaxAdrenaline();
            if (v > 0 && max > 0f)
            {
                v = stats?.Apply(Stat.AdrenalineGainPct, v) ?? v;
                var ratio = p.GetAdrenaline() / max;
                // Refreshes the decay delay from the current fill ratio, plus any extra delay
                // seconds from stats.
                p.m_adrenalineDegenTimer = p.m_adrenalineDegenDelay.Evaluate(ratio)
                    + (stats?.Get(Stat.AdrenalineDecayDelaySeconds) ?? 0f);
                v *= Game.m_adrenalineRate;
                v *= p.m_adrenalineGainMultiplier.Evaluate(ratio);
                p.m_seman.ModifyAdrenaline(v, ref v);
            }

            // Losses always apply, but gains are dropped once the bar is already at max.
            if (v < 0 || (v > 0 && p.m_adrenaline < max))
                p.m_adrenaline += v;

            if (p.m_adrenaline >= max && max > 0f)
            {
                activating = true;
                bool spill;
                try { spill = TrinketEffects.Activate(p, stats); }
                finally { activating = false; }
                // If activation reports a spill the bar empties and the pop effect plays;
                // otherwise it is held at max.
                p.m_adrenaline = spill ? 0f : max;
                if (spill)
                    p.m_adrenalinePopEffects.Create(p.transform.position, Quaternion.identity,
                        null, 1f, -1, default);
            }
            p.m_adrenaline = Math.Max(0f, p.m_adrenaline);

            StatusEffect status = null;
            // Scanning from the last level, picks the first level whose threshold the current
            // adrenaline reaches.
            for (int i = p.m_adrenalineEffects.Count - 1; i >= 0; i--)
                if (p.m_adrenaline >= p.m_adrenalineEffects[i].m_rate)
                {
                    status = p.m_adrenalineEffects[i].m_se;
                    break;
                }
            // Status effects change only when the chosen level is not yet active, or when no level
            // qualifies but one is still active; then every level is removed and only the chosen
            // one is added.
            if (status != null && !p.GetSEMan().HaveStatusEffect(status.NameHash())
                || status == null
                && p.m_adrenalineEffects.Any(level => p.GetSEMan().HaveStatusEffect(level.m_se.NameHash())))
            {
                foreach (var level in p.m_adrenalineEffects)
                    p.GetSEMan().RemoveStatusEffect(level.m_se.NameHash(), false);
                if (status != null) { p.GetSEMan().AddStatusEffect(status.NameHash(), true); Hud.instance?.AdrenalineBarFlash(); }
            }

            // Forwarding needs a real gain both before and after scaling, and is skipped when this
            // gain came from a received delivery.
            if (raw > 0 && v > 0 && !forwarding && DeliveredDepth == 0) Forward(p, raw);
        }

        private static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, (sender, package) => { Received(sender, package); });
            registered = ZRoutedRpc.instance;
        }

        private static void Forward(Player ally, float raw)
        {
            Register();
            // One sequence number is shared by every donor in this gain, so each receiver can
            // reject repeats.
            int sent = ++sequence;
            foreach (var (link, _) in AllyLinks.DonorsOf(ally))
            {
                var nv = link.m_nview;
                if (link.IsDead() || nv == null || !nv.IsValid() || !nv.GetZDO().GetBool(Enabled)) continue;
                var package = new ZPackage();
                package.Write(1); package.Write(ally.GetZDOID());
                package.Write(link.GetZDOID()); package.Write(sent); package.Write(raw);
                // A link that is the local player is handled in place: the package is rewound to
                // its start and read directly instead of being routed.
                if (link == Player.m_localPlayer) { package.SetPos(0); Received(nv.GetZDO().GetOwner(), package); }
                else ZRoutedRpc.instance?.InvokeRoutedRPC(nv.GetZDO().GetOwner(), Rpc, package);
            }
        }

        private static void Received(long sender, ZPackage pkg)
        {
            try
            {
                // Packets without format version 1 are ignored.
                if (pkg.ReadInt() != 1) return;
                var allyId = pkg.ReadZDOID(); var linkId = pkg.ReadZDOID();
                int sent = pkg.ReadInt(); float raw = pkg.ReadSingle();
                var local = Player.m_localPlayer;
                if (local == null || local.IsDead() || local.GetZDOID() != linkId
                    || float.IsNaN(raw) || float.IsInfinity(raw) || raw <= 0f) return;

                // A same-name decoy fails the owner and reverse-link checks on both sides.
                var ally = Player.GetAllPlayers().Find(p => p != null && p.GetZDOID() == allyId);
                // The sender must own the ally's ZDO, and the local player's own link data must
                // name that ally as a target.
                if (ally == null || ally.IsDead() || ally.m_nview == null || !ally.m_nview.IsValid()
                    || ally.m_nview.GetZDO()?.GetOwner() != sender || !AllyLinks.Eligible(local, ally)) return;
                var packet = AllyLinks.Read(local);
                if (packet == null || !packet.Targets.Contains(allyId)) return;
                var stats = Progress.Current?.Stats;
                if (stats == null || !stats.Has(Stat.LinkAdrenaline)) return;

                // With a last sequence of 5 from an ally, a repeated 5 or an older 4 is dropped
                // and 6 is accepted.
                if (seen.TryGetValue(allyId, out var oldSequence) && sent <= oldSequence) return;
                seen[allyId] = sent;
                float amount = stats.Apply(Stat.LinkAdrenaline, raw, Subjects.Of(Subject.LinkedAlly).Slotted());
                // If this call comes back into Add, the flag keeps the credited amount from being
                // forwarded again.
                forwarding = true;
                try { local.AddAdrenaline(amount); }
                finally { forwarding = false; }
            }
            catch (Exception exception) when (exception is IOException || exception is ArgumentException) { }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
        private static class Publish
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Time.time < next) return;
                next = Time.time + 1f; Register();
                // Sequences for players no longer present are dropped.
                foreach (var id in new List<ZDOID>(seen.Keys))
                    if (!Player.GetAllPlayers().Exists(p => p != null && p.GetZDOID() == id))
                        seen.Remove(id);
                ZDO zdo = __instance.m_nview != null && __instance.m_nview.IsOwner() ? __instance.m_nview.GetZDO() : null;
                // Only the owner writes the flag, and it is true only while alive with the link
                // stat.
                zdo?.Set(Enabled, !__instance.IsDead() && Progress.Current?.Stats?.Has(Stat.LinkAdrenaline) == true);
            }
        }

        // Each world has its own sequence space.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class Exit
        {
            /// <summary>
            /// Each world starts a new sequence space, so all counters, flags and the registration
            /// are reset.
            /// </summary>
            private static void Prefix()
            { seen.Clear(); registered = null; sequence = 0; forwarding = activating = false; DeliveredDepth = 0; }
        }
    }
}
