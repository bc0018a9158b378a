/*
 * Runs a throw-and-recall channel for the local player only. A Harmony prefix on SetControls
 * swallows block input while one of the player's flights still carries the weapon, and records
 * whether block was held and when. A FixedUpdate postfix then turns that record into a channel
 * each tick. Each tick Run writes the reach into the player's ZDO, starts the recall on every one
 * of the player's flights once the start eitr is affordable, drains eitr per second, and stops the
 * recall when the key comes up or the eitr runs out. The two patches share only the static fields,
 * so a hold counts only if the prefix ran within the last 0.2 seconds.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    public static class RecallThrow
    {
        /// <summary>
        /// Offered only when Applies holds and AltAttacks.OwnPrimary finds a primary;
        /// IsRecallAttack checks against this exact instance.
        /// </summary>
        public static readonly AltAttacks.Provider Provider = new AltAttacks.Provider
        {
            Id = "recall-throw", Primary = true, Driver = Stat.RecallThrow, Name = () => L.Id("stat.RecallThrow.ability", "Recall Throw"),
            Applies = (it, s) => Applies(it, s) && AltAttacks.OwnPrimary(it.m_shared) != null,
            Make = (it, own) => ThrownWeapons.ThrowShape(it, own),
        };
        /// <summary>
        /// Holds every player's flights, and callers filter them by Owner; Run prunes null entries
        /// each tick.
        /// </summary>
        private static readonly List<ThrownFlight> flights = new List<ThrownFlight>();
        /// <summary>
        /// held comes from the prefix, channel is true while the drain runs, and lockout blocks a
        /// restart until the key is released.
        /// </summary>
        private static bool held, channel, lockout;
        /// <summary>
        /// When set, counts as holding whatever the input says.
        /// </summary>
        public static bool TestHold;
        /// <summary>
        /// Starts far in the past so that no hold counts before the first prefix call.
        /// </summary>
        private static float heldAt = -10f;
        public static float Range => Tunables.Of("throw.recall.range");
        public static float EitrPerSecond => Tunables.Of("throw.recall.eitr");
        public static float StartEitr => Tunables.Of("throw.recall.start-eitr");
        public static float Speed => Tunables.Of("throw.recall.speed");
        public static float DamageShare => Tunables.Of("throw.recall.damage");
        public static float Leash => Tunables.Of("throw.recall.leash");
        public static float PickupRange => Tunables.Of("throw.recall.pickup");
        /// <summary>
        /// True only for a weapon that is one-handed by group or by grip, with a positive
        /// RecallThrow stat for its kind.
        /// </summary>
        internal static bool Applies(ItemDrop.ItemData weapon, StatSet s)
        {
            if (s == null || weapon?.m_shared == null) return false;
            WeaponProfile p = WeaponAffixes.For(weapon); // the raw kind, the physically thrown one: an Axe is thrown as an axe
            if ((p.Groups & WeaponGroup.OneHanded) == 0 && !Grips.HeldInOneHand(weapon, s)) return false;
            return s.Get(Stat.RecallThrow, Subjects.Of(Subjects.OfKind(p.Kind)).Slotted()) > 0f;
        }
        public static bool IsRecallAttack(Attack a) => a != null && AltAttacks.MadeBy(a) == Provider;
        internal static void Add(ThrownFlight f) { if (f != null && !flights.Contains(f)) flights.Add(f); }
        internal static void Remove(ThrownFlight f) => flights.Remove(f);
        /// <summary>
        /// Only flights that still carry the item count; emptied flights never make the player
        /// Away.
        /// </summary>
        public static bool Away(Player p) { foreach (ThrownFlight f in flights) if (f != null && f.Owner == p && f.CarriesItem) return true; return false; }
        public static ThrownFlight Main(Player p) { foreach (ThrownFlight f in flights) if (f != null && f.Owner == p && f.CarriesItem) return f; return null; }
        public static IEnumerable<ThrownFlight> Of(Player p) => flights.Where(f => f != null && f.Owner == p);
        public static bool Channeling => channel;
        /// <summary>A tree gem scales the per-second drain through its row exactly as it would a one-off.</summary>
        public static float CostPerSecond(StatSet s) =>
            EitrPerSecond * Gems.GemCost.OfRow(Stat.RecallThrow) * (s == null ? 1f : Mathf.Max(0f, 1f + s.Get(Stat.EitrCostPct, Subjects.Of(Subject.Channeling, Subject.Throwing))));
        /// <summary>
        /// The mask is built on first use and cached; -1 means not built yet.
        /// </summary>
        internal static int Solids
        {
            get
            {
                if (solids < 0) solids = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"); // the breaker's own list: things it ends against, not actors
                return solids;
            }
        }
        private static int solids = -1;
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class BlockIsTheCall
        { // the server never sees a block or a hold; the client is the only thing that can take the key away from everything below it
            [HarmonyPriority(Priority.HigherThanNormal)]
            private static void Prefix(Player __instance, ref bool block, ref bool blockHold)
            {
                // Input is left alone for other players and whenever nothing carrying the item is
                // out.
                if (__instance != Player.m_localPlayer || !Away(__instance)) return;
                held = block || blockHold;
                // Refreshed on every call, so once the prefix stops running the hold lapses inside
                // Run's 0.2 second window.
                heldAt = Time.time;
                block = blockHold = false; // throwing, blocking, parrying, using the main weapon: none of them do anything while the throw is somewhere else
            }
        }
        [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
        private static class Tick
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // Errors are reported here so they never escape Player.FixedUpdate.
                try { Run(__instance, Time.fixedDeltaTime); } catch (System.Exception e) { Guard.Report("recall throw", e); }
            }
        }
        private static void Run(Player me, float dt)
        {
            // Runs before this tick's channel update, so the reach it writes reflects the previous
            // tick's channel.
            try { Reach(me); } catch (System.Exception e) { Guard.Report("recall reach", e); }
            flights.RemoveAll(f => f == null);
            // Example: block seen at 10.00 still counts as a hold at 10.15, but not at 10.25.
            bool hold = TestHold || (held && Time.time - heldAt < 0.2f); // the client's mouse is the only thing that can say "hold" without a server round trip
            if (!hold) lockout = false;
            ThrownFlight main = Main(me);
            // With no carrying flight the channel ends and every remaining flight is sent home;
            // ToList iterates a copy, so changes to flights during the calls don't break the loop.
            if (main == null) { channel = false; foreach (ThrownFlight f in Of(me).ToList()) f.HomeFree(); return; }
            if (channel && !hold)
            { // the key came up: no more drain, no more call
                channel = false; foreach (ThrownFlight f in Of(me).ToList()) f.StopRecall();
            }
            StatSet s = Progress.Current?.Stats;
            if (!channel && hold && !lockout)
            {
                // The 0.01 floor means even a zero start cost needs some eitr; a StartEitr of 5
                // with a gem row of 2 needs 10.
                if (me.HaveEitr(Mathf.Max(0.01f, StartEitr * Gems.GemCost.OfRow(Stat.RecallThrow))))
                {
                    channel = true; foreach (ThrownFlight f in Of(me).ToList()) f.BeginRecall();
                }
                else { lockout = true; NoEitr(me); }
            }
            if (!channel) return;
            // Scaled per tick: 10 per second at a dt of 0.02 costs 0.2.
            float cost = CostPerSecond(s) * dt;
            // Setting lockout keeps a still-held key from restarting the channel on the next tick.
            if (cost > 0f && !me.HaveEitr(cost)) { channel = false; lockout = true; foreach (ThrownFlight f in Of(me).ToList()) f.StopRecall(); NoEitr(me); return; }
            if (cost > 0f) me.UseEitr(cost); // the bar\u2019s own drain, so the regen lockout is the player\u2019s
        }
        public static float ReturnFactor(StatSet s)
        {
            if (s == null) return DamageShare;
            Subjects sub = Subjects.Of(Subject.Channeling).Slotted();
            // Example: a share of 0.5, DamagePct of 0.2 and MulOf of 1.1 give 0.5 × 1.2 × 1.1 =
            // 0.66; a total below zero is clamped to 0.
            return DamageShare * Mathf.Max(0f, 1f + s.Get(Stat.DamagePct, sub)) * s.MulOf(Stat.DamagePct, sub);
        }
        /// <summary>The wielder\u2019s end of the reach: send it only when it changes, never name the weapon \u2014 the server resolves that from the attack\u2019s own weapon, so arming a second weapon mid throw cannot retarget what the first was doing.</summary>
        private static int reachSent;
        private static void Reach(Player me)
        {
            ThrownFlight f = channel ? Main(me) : null;
            // 0 means no recall, 1 the right hand and 2 the left.
            int wanted = f == null ? 0 : (f.LeftHand ? 2 : 1);
            // When the view is invalid, reachSent stays unchanged, so the write is tried again on
            // the next tick.
            if (wanted == reachSent || me.m_nview == null || !me.m_nview.IsValid()) return;
            reachSent = wanted;
            me.m_nview.GetZDO().Set("pt.reach", wanted);
        }
        private static void NoEitr(Player me)
        {
            Hud.instance?.EitrBarEmptyFlash();
            me.Message(MessageHud.MessageType.TopLeft, L.Id("ui.recall.no-eitr", "Not enough eitr to call the weapon back"));
        }
    }
}
