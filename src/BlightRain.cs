/*
 * Once a second, gathers every WearNTear this peer owns that has a creator, stands inside a live
 * zone and is not a ballista, then damages each one by the tuned share of its current health in a
 * second pass. Errors are logged once and never escape the game update.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// Once a second, every player-built piece this peer owns inside a live
// blight zone loses a share of its health.
//
//   blight.rain-share. Share of a piece's health lost per second inside
//                      the zone, clamped to 0.01..1.
//
// Ballista pieces are spared.
public static class BlightRain
{
    private static readonly AccessTools.FieldRef<WearNTear, ZNetView> viewOf =
        AccessTools.FieldRefAccess<WearNTear, ZNetView>("m_nview");

    private static readonly List<WearNTear> all =
        AccessTools.StaticFieldRefAccess<List<WearNTear>>(
            typeof(WearNTear), "s_allInstances");

    private static readonly List<WearNTear> doomed = new List<WearNTear>();
    private static float next;

    [HarmonyPatch(typeof(Game), nameof(Game.Update))]
    private static class Tick
    {
        private static void Postfix()
        {
            if (Time.time < next) return;
            next = Time.time + 1f;
            try { Rain(); }
            catch (Exception e) { LogOnce.Say("blight-rain", "[Blight] rain: " + e.Message, true); }
        }
    }

    // Hit effects shown per tick, at most.
    private const int FxPerTick = 8;

    private static void Rain()
    {
        if (CorruptZones.Live.Count == 0 || all == null) return;

        float share = Mathf.Clamp(Tunables.Of("blight.rain-share"), 0.01f, 1f);

        doomed.Clear();
        foreach (var w in all)
        {
            if (w == null) continue;
            var nview = viewOf(w);
            // Only the owner applies damage, so each piece is hurt once per tick across all peers.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) continue;
            // A creator of zero means no player placed the piece, so it is spared.
            if (nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) == 0) continue;
            if (!CorruptZones.Inside(w.transform.position)) continue;
            if (w.GetComponent<BallistaPiece>() != null) continue;
            doomed.Add(w);
        }

        int fx = 0;
        foreach (var w in doomed)
        {
            if (w == null) continue;
            var at = w.transform.position;
            // Effects are capped at eight per tick and skipped on headless servers, but damage
            // still reaches every piece.
            if (fx < FxPerTick && !Env.Headless)
            {
                fx++;
                var fxs = w.m_hitEffect.Create(at, Quaternion.identity);
                if (fxs != null) foreach (var fxGo in fxs) BlightBlood.Redden(fxGo);
            }
            // Damage follows remaining health: 400 health at share 0.05 loses 20, then 19 on the
            // next tick. At 10 health the 0.5 result is raised to the floor of 1.
            float health = viewOf(w).GetZDO().GetFloat(ZDOVars.s_health, w.m_health);
            w.ApplyDamage(Mathf.Max(1f, health * share), null);
        }
    }
}
