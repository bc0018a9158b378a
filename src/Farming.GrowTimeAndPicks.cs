/*
 * Shortens the grow time of sown plants by their stamped growth bonus, and shortens the regrowth
 * of wild pickables the local player picks. The regrowth cut is in minutes and is taken off the
 * pickable's picked time in its ZDO; the owner applies it directly, and any other peer sends it by
 * routed RPC. A cut that reaches the owner before the pick is marked is held in early and applied
 * from SetPicked if it is less than ten seconds old. A killing hit on a standing pickable by the
 * local player is turned into a pick, and a pickable left standing at zero health has that health
 * cleared before it takes more damage.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class Farming
{
    // ------------------------------------------------------------------ growth of what was planted
    //
    // Plant.GetGrowTime is shortened by the growth bonus stamped on the plant by whoever sowed it.

    [HarmonyPatch(typeof(Plant), nameof(Plant.GetGrowTime))]
    private static class Plant_GetGrowTime
    {
        private static void Postfix(Plant __instance, ref float __result)
        {
            // Example: a bonus of 0.25 turns a grow time of 100 into 80; no bonus or a negative
            // one leaves the game's time.
            float bonus = Credit.Bonus(__instance.m_nview, Sown);
            if (bonus > 0f)
                __result /= 1f + bonus;
        }
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
    private static class Pickable_Interact_Wild
    {
        private static void Prefix(Pickable __instance, out bool __state)
        {
            // Whether the pickable was standing is read before Interact runs, since the pick
            // changes it; Harvested then confirms the pick went through.
            __state = Gathering.Standing(__instance);
        }

        private static void Postfix(Pickable __instance, Humanoid character, bool __state)
        {
            Player self = Player.m_localPlayer;
            if (!__state || self == null || character != self || !Gathering.Harvested(__instance))
                return;

            StatSet growth = S;
            if (growth == null)
                return;

            // Example: a span of 2 on a 60 minute respawn gives a cut of 30 minutes, so the plant
            // bears again 30 minutes after picking.
            float span = growth.Apply(Stat.PlantWild, 1f);
            if (span <= 1.001f)                                                 // no point taken — the game's own time
                return;
            if (__instance.m_nview == null || !__instance.m_nview.IsValid())
                return;
            if (__instance.m_respawnTimeMinutes <= 0f)                          // never bears again — nothing to shorten
                return;

            double cut = __instance.m_respawnTimeMinutes * (1.0 - 1.0 / span);  // the respawn time divided by span, as minutes taken off
            if (Farming.IsCrop(__instance.gameObject))
                return;                                                     // crops are handled by the growth bonus
            // Pickables that OfferingRegrowth claims are left to it.
            if (OfferingRegrowth.Is(__instance))
                return;

            // Only the owner sets the time, so a harvester that is not the owner sends the change to it.
            ZDO zdo = __instance.m_nview.GetZDO();
            if (__instance.m_nview.IsOwner())
                Regrowth.Apply(zdo, cut);
            else
                Regrowth.Send(zdo, cut);
        } // Postfix
    } // Pickable_Interact_Wild

    /// <summary>Shortens a pickable's regrowth by moving its picked time back. A peer that is not the owner sends the
    /// minutes to the owner by routed RPC.</summary>
    internal static class Regrowth
    {
        private const string Rpc = "PT_Regrow";
        /// <summary>
        /// The ZRoutedRpc instance that already has the handler, so Register adds it only once per
        /// instance.
        /// </summary>
        private static ZRoutedRpc registered;
        private const double FreshSeconds = 60d;

        private static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || registered == rpc)
                return;

            // The handler runs on the receiving peer, and Apply checks ownership there, so a cut
            // that reaches a peer that is not the owner is dropped. Exceptions are logged through
            // LogOnce instead of escaping the RPC.
            rpc.Register<ZDOID, float>(Rpc, (sender, id, cut) =>
            {
                Received++;
                try
                {
                    Apply(ZDOMan.instance?.GetZDO(id), cut);
                }
                catch (Exception e)
                {
                    LogOnce.Say("[Regrowth]", e.Message, true);
                }
            });
            registered = rpc;
        }

        internal static void Send(ZDO zdo, double cut)
        {
            Register();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || zdo == null)
                return;

            // Routed to the ZDO's current owner; the minutes are narrowed to float to match the
            // registered handler.
            rpc.InvokeRoutedRPC(zdo.GetOwner(), Rpc, zdo.m_uid, (float)cut);
            Sent++;
        } // Send

        /// <summary>
        /// Count RPCs sent from and handled on this peer.
        /// </summary>
        internal static int Sent, Received;

        /// <summary>
        /// Text describing how the most recent Apply ended.
        /// </summary>
        internal static string Last = "";

        /// <summary>Moves the picked time back by the given minutes, on the owner only, and only for a fresh pick.</summary>
        internal static void Apply(ZDO zdo, double cut)
        {
            if (zdo == null || !zdo.IsOwner() || cut <= 0d || ZNet.instance == null)
            {
                Last = zdo == null ? "no zdo" : !zdo.IsOwner() ? "not owner" : "no cut";
                return;
            }

            if (!zdo.GetBool(ZDOVars.s_picked, false))                  // not marked picked yet — kept until it is
            {
                Last = "not picked yet";
                // A newer early cut for the same ZDO replaces the one already waiting.
                early[zdo.m_uid] = (cut, Time.time);
                return;
            }

            // Example: a 30 minute cut moves the stamp back by 30 times TicksPerMinute, so the
            // pickable respawns as if it had been picked 30 minutes earlier.
            long now = ZNet.instance.GetTime().Ticks;
            long stamp = zdo.GetLong(ZDOVars.s_pickedTime, 0L);
            if (stamp <= 1L || now - stamp > TimeSpan.TicksPerMinute)       // only a pick from the last minute is moved
            {
                Last = $"stale stamp ({(now - stamp) / TimeSpan.TicksPerSecond} s)";
                return;
            }
            Last = "moved";
            long moved = stamp - (long)(cut * TimeSpan.TicksPerMinute);

            // Clamped at zero so a large cut cannot store a negative time.
            zdo.Set(ZDOVars.s_pickedTime, Math.Max(0L, moved));
        } // Apply

        private static readonly System.Collections.Generic.Dictionary<ZDOID, (double cut, float when)> early = new();

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class Hook
        {
            // A new game brings a new routed RPC instance, so the handler is registered again.
            private static void Postfix()
            {
                // Cleared so Register always adds the handler on a new game, even when it sees the
                // same RPC instance again.
                registered = null;

                Register();
            }
        } // Hook

        /// <summary>Applies a cut that arrived before the pickable was marked picked, if it came within ten seconds.</summary>
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.SetPicked))]
        private static class Picked
        {
            private static void Postfix(Pickable __instance, bool picked)
            {
                if (!picked || early.Count == 0 || __instance.m_nview == null || !__instance.m_nview.IsValid())
                    return;

                ZDO zdo = __instance.m_nview.GetZDO();
                if (!early.TryGetValue(zdo.m_uid, out var pending))
                    return;

                // Removed before the age check, so a stale entry is dropped instead of lingering
                // after its pick.
                early.Remove(zdo.m_uid);
                // The ten-second window is measured in Time.time, the same clock the entry was
                // stored with.
                if (Time.time - pending.when < 10f)
                    Apply(zdo, pending.cut);
            }
        } // Picked
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
    private static class Pickable_Interact_Crop
    {
        private static void Prefix(Pickable __instance, out bool __state)
        {
            __state = Gathering.Standing(__instance);
        }

        private static void Postfix(Pickable __instance, Humanoid character, bool __state)
        {
            Player self = Player.m_localPlayer;
            if (!__state || self == null || character != self || !Gathering.Harvested(__instance))
                return;                                                     // not harvested by the local player

            if (Farming.S == null)
                return;

            Farming.WasSown(__instance);
        }
    } // Pickable_Interact_Crop

    // ------------------------------------------------------------------ breaking, another road to the same harvest
    /// <summary>
    /// A standing crop the local player would destroy with a hit is picked instead. When the pick goes through,
    /// the crop's damage is cleared and the destruction is skipped.
    /// </summary>
    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Destroy))]
    private static class Crop_Struck
    {
        /// <summary>
        /// High priority lets this Prefix run ahead of Destroy prefixes at normal priority.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(Destructible __instance, HitData hit)
        {
            // Only a hit whose attacker is the local player is turned into a pick; all other
            // destruction runs as the game has it.
            if (!(hit?.GetAttacker() is Player self) || self != Player.m_localPlayer
                || __instance == null)
                return true;

            Pickable pick = __instance.GetComponent<Pickable>();
            if (pick == null || !Gathering.Standing(pick))
                return true;
            try
            {
                // Picked as if the local player had used it; if Interact throws, the error is
                // reported and the game's destruction goes ahead.
                pick.Interact(self, false, false);
            }
            catch (Exception e)
            {
                Guard.Report("harvest by hit", e);
                return true;
            }
            // If the pick did not take, returning true lets the destruction go ahead.
            if (!Gathering.Harvested(pick))
                return true;

            // Health is cleared so the crop is not left at zero, and returning false skips the
            // game's Destroy.
            Heal(__instance);
            return false;
        } // Prefix

        internal static void Heal(Destructible d)
        {
            ZNetView nview = d.GetComponent<ZNetView>();
            // Only the owner edits the ZDO; removing the key makes later reads fall back to their
            // default.
            if (nview != null && nview.IsValid() && nview.IsOwner())
                nview.GetZDO().RemoveFloat(ZDOVars.s_health);
        }
    } // Crop_Struck

    [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage))]
    private static class Crop_StuckHeal
    {
        /// <summary>Clears the health of a pickable that is still standing at zero health before it takes more damage.</summary>
        private static void Prefix(Destructible __instance)
        {
            if (__instance == null || __instance.GetComponent<Pickable>() == null)
                return;
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return;
            // An absent health key reads as 1 here, so only a stored value at or below zero
            // triggers the clear.
            if (nview.GetZDO().GetFloat(ZDOVars.s_health, 1f) <= 0f)
                Crop_Struck.Heal(__instance);
        }
    } // Crop_StuckHeal
} // Farming
