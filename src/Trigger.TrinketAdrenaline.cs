/*
 * Handles a player's adrenaline change. Add scales gains by passive stats, discharges the trinket
 * when the bar is full, swaps the tiered adrenaline status effect, then forwards the unscaled gain
 * to linked donors. Forward writes a package per donor and sends it by routed RPC, or for the
 * local donor calls Received directly. Received applies the gain through AddAdrenaline with
 * forwarding set. The activating flag and DeliveredDepth keep nested gains from looping. The
 * Publish patch registers the RPC, prunes seen and publishes the link flag each second, and Exit
 * resets all static state on shutdown.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// Adrenaline gained by a linked ally is forwarded through a
    /// routed RPC to each donor linked to that ally. The receiving
    /// client checks the package again and applies it through the
    /// donor's own AddAdrenaline.
    public static class TrinketAdrenaline
    {
        /// <summary>
        /// Every package also leads with the version int 1, and Received drops any other version.
        /// </summary>
        private const string Rpc = "PT_LinkAdrenalineV1";
        /// <summary>
        /// A ZDO bool that each local player sets in Publish. Forward skips donors whose flag is
        /// false.
        /// </summary>
        private const string Enabled = "pt.link.adrenaline";

        /// <summary>
        /// Keeping the instance it registered with means a new ZRoutedRpc after reconnecting is
        /// registered again, while repeat calls on the same one do nothing.
        /// </summary>
        private static ZRoutedRpc registered;
        // No further forward happens during local delivery: no
        // signal cycle.
        private static bool forwarding;
        // Induction recursion: adrenaline emptied while the trinket
        // trigger is already running must not induct into it again.
        private static bool activating;

        /// <summary>
        /// While this is above zero, positive gains in Add are dropped and nothing is forwarded.
        /// </summary>
        internal static int DeliveredDepth;

        /// <summary>
        /// One id per forwarded gain, shared by all its donors. Receivers drop any id not above the
        /// last one seen from that ally.
        /// </summary>
        private static int sequence;

        private static float next;

        /// Collection is culled to one second by Publish, which
        /// also owns the publication, so this needs no cadence of
        /// its own.
        private static readonly Dictionary<ZDOID, int> seen = ZdoSession.Forget(new Dictionary<ZDOID, int>());

        public static void Add(Player p, float v) {
            if (Berserker.OwnsAdrenaline(p)) {
                return;
            }

            // Negative changes still apply in these states; only gains are dropped.
            if ((activating || DeliveredDepth > 0) && v > 0f) {
                return;
            }

            StatSet stats = Progress.Current?.Stats;

            /// Target gain is widened first, independently of
            /// negative decay, then multiplied by the global vanilla
            /// rate.
            float gain = v;
            float max = p.GetMaxAdrenaline();

            // The max > 0 test keeps the fill ratio from dividing by zero.
            if (v > 0f && max > 0f) {
                v = stats?.Apply(Stat.AdrenalineGainPct, v) ?? v;
                float ratio = p.GetAdrenaline() / max;

                // Each gain resets the decay delay from the curve at the current fill, plus the
                // stat's extra seconds.
                p.m_adrenalineDegenTimer = p.m_adrenalineDegenDelay.Evaluate(ratio)
                    + (stats?.Get(Stat.AdrenalineDecayDelaySeconds) ?? 0f);

                v *= Game.m_adrenalineRate;
                v *= p.m_adrenalineGainMultiplier.Evaluate(ratio);
                // Status effects may alter v through the ref argument before it is added.
                p.m_seman.ModifyAdrenaline(v, ref v);
            }

            // Negative changes always apply, but a gain applies only below max. With max 100, a
            // bar at 95 gaining 20 reaches 115, and the branch below handles the overflow.
            if (v < 0f || (v > 0f && p.m_adrenaline < max)) {
                p.m_adrenaline += v;
            }

            if (p.m_adrenaline >= max && max > 0f) {
                activating = true;
                bool trinket;

                // The finally clears activating even if Activate throws, so later gains are not
                // dropped for good.
                try {
                    trinket = TrinketEffects.Activate(p, stats);
                } finally {
                    activating = false;
                }

                // A discharge empties the bar; otherwise the bar is held at max. In the example
                // above, 115 becomes 0 or 100.
                p.m_adrenaline = trinket ? 0f : max;

                if (trinket) {
                    p.m_adrenalinePopEffects.Create(p.transform.position, Quaternion.identity);
                }
            }

            p.m_adrenaline = Math.Max(0f, p.m_adrenaline);

            StatusEffect next = null;

            // Scanning from the end picks the last tier whose m_rate is reached, which is the
            // highest tier only if tiers are listed by ascending rate. With rates 30, 60 and 90
            // and an adrenaline of 70, it picks 60.
            for (int i = p.m_adrenalineEffects.Count - 1; i >= 0; --i) {
                if (p.m_adrenaline >= p.m_adrenalineEffects[i].m_rate) {
                    next = p.m_adrenalineEffects[i].m_se;
                    break;
                }
            }

            // A change is needed when the chosen tier is not active, or when no tier is reached
            // but the first tier's effect is still on.
            bool change = (next != null && !p.GetSEMan().HaveStatusEffect(next.NameHash()))
                || (next == null && p.m_adrenalineEffects.Count > 0
                    && p.GetSEMan().HaveStatusEffect(p.m_adrenalineEffects[0].m_se.NameHash()));

            if (change) {
                // All tiers are removed before the new one is added, so at most one stays.
                foreach (Player.StatusEffectLevel sl in p.m_adrenalineEffects) {
                    p.GetSEMan().RemoveStatusEffect(sl.m_se.NameHash());
                }

                if (next != null) {
                    p.GetSEMan().AddStatusEffect(next.NameHash(), true);
                    Hud.instance?.AdrenalineBarFlash();
                }
            }

            // gain is the value before stat scaling, and that is what donors receive. Forwarding
            // happens only when a positive gain survived scaling, and never from inside a
            // delivery.
            if (gain > 0f && v > 0f && !forwarding && DeliveredDepth == 0) {
                Forward(p, gain);
            }
        }

        private static void Register() {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) {
                return;
            }

            ZRoutedRpc.instance.Register<ZPackage>(Rpc, (sender, pkg) => Received(sender, pkg));
            registered = ZRoutedRpc.instance;
        }

        private static void Forward(Player ally, float raw) {
            Register();
            int id = ++sequence;

            foreach ((Player donor, AllyLinks.Packet link) in AllyLinks.DonorsOf(ally)) {
                ZNetView view = donor.m_nview;

                // Donors that are dead, have no valid view, or have not published the flag get
                // nothing.
                if (donor.IsDead() || view == null || !view.IsValid()
                    || !view.GetZDO().GetBool(Enabled)) {
                    continue;
                }

                ZPackage pkg = new ZPackage();
                // The layout is version, ally id, donor id, sequence id, raw gain, and Received
                // reads the fields in this same order.
                pkg.Write(1);
                pkg.Write(ally.GetZDOID());
                pkg.Write(donor.GetZDOID());
                pkg.Write(id);
                pkg.Write(raw);

                if (donor == Player.m_localPlayer) {
                    // The local donor skips the network, passing the owner of its own ZDO as the
                    // sender.
                    Received(view.GetZDO().GetOwner(), pkg);
                } else {
                    ZRoutedRpc.instance?.InvokeRoutedRPC(
                        view.GetZDO().GetOwner(), Rpc, pkg);
                }
            }
        }

        /// Every validity check is repeated here: a forged or
        /// stale package has the same effect as a replay and
        /// must be inert by itself.
        private static void Received(long sender, ZPackage pkg) {
            try {
                // A short or malformed package throws while being read, and the catch at the end
                // swallows it.
                if (pkg.ReadInt() != 1) {
                    return;
                }

                ZDOID allyId = pkg.ReadZDOID();
                ZDOID donorId = pkg.ReadZDOID();
                int id = pkg.ReadInt();
                float raw = pkg.ReadSingle();

                Player donor = Player.m_localPlayer;

                // The package must name the local player as donor and carry a finite, positive
                // gain.
                if (donor == null || donor.IsDead() || donor.GetZDOID() != donorId
                    || float.IsNaN(raw) || float.IsInfinity(raw) || raw <= 0f) {
                    return;
                }

                Player ally = Player.GetAllPlayers().Find(
                    p => p != null && p.GetZDOID() == allyId);

                // The sender must own the ally's ZDO, so a package naming an ally counts only when
                // it comes from that ally's owner.
                if (ally == null || ally.IsDead() || ally.m_nview == null
                    || !ally.m_nview.IsValid()
                    || ally.m_nview.GetZDO()?.GetOwner() != sender
                    || !AllyLinks.Eligible(donor, ally)) {
                    return;
                }

                AllyLinks.Packet packet = AllyLinks.Read(donor);

                // The donor's own link data must still target this ally; the sender's claim alone
                // is not enough.
                if (packet == null || !packet.Targets.Contains(allyId)) {
                    return;
                }

                StatSet stats = Progress.Current?.Stats;

                if (stats == null || !stats.Has(Stat.LinkAdrenaline)) {
                    return;
                }

                // Drops any id not above the last one from this ally. With a prior id of 7, ids 5
                // and 7 are dropped and 8 applies.
                if (seen.TryGetValue(allyId, out int prior) && id <= prior) {
                    return;
                }

                seen[allyId] = id;

                // The gain is scaled by the donor's own stats under the LinkedAlly subject.
                float value = stats.Apply(Stat.LinkAdrenaline, raw,
                    Subjects.Of(Subject.LinkedAlly).Slotted());

                // Set so the delivered gain is not forwarded again.
                forwarding = true;

                try {
                    donor.AddAdrenaline(value);
                } finally {
                    forwarding = false;
                }
            } catch (Exception e) when (e is System.IO.IOException
                || e is ArgumentException) {
            }
        }

        /// RPC registration, pruning of departed players and the
        /// publish flag.
        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static class Publish
        {
            private static void Postfix(Player __instance) {
                // Runs only for the local player, and at most once per second.
                if (__instance != Player.m_localPlayer || Time.time < next) {
                    return;
                }

                next = Time.time + 1f;
                Register();

                // Keys are copied first because removing from the dictionary while enumerating it
                // throws. Dropping departed allies also lets an ally who rejoins, whose ids
                // restart from 1, be accepted again.
                foreach (ZDOID id in new List<ZDOID>(seen.Keys)) {
                    if (!Player.GetAllPlayers().Exists(
                        p => p != null && p.GetZDOID() == id)) {
                        seen.Remove(id);
                    }
                }

                // Only the owner writes the flag to the ZDO.
                ZDO zdo = __instance.m_nview != null && __instance.m_nview.IsOwner()
                    ? __instance.m_nview.GetZDO() : null;

                zdo?.Set(Enabled, !__instance.IsDead()
                    && Progress.Current?.Stats?.Has(Stat.LinkAdrenaline) == true);
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class Exit
        {
            /// <summary>
            /// Clears the flags so a session that ended mid-delivery cannot block gains in the next
            /// one, and forces the RPC to be registered again.
            /// </summary>
            private static void Prefix() {
                seen.Clear();
                registered = null;
                sequence = 0;
                forwarding = false;
                activating = false;
                DeliveredDepth = 0;
            }
        }
    }
}
