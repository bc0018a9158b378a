/*
 * Stretches the stagger animation of non-player characters that a player staggers. The
 * AddStaggerDamage postfix queues a Hold when the attacker has a staggering ailment-duration
 * bonus. The local player's Update then runs Tick, which keeps the slowed animation speed while
 * the stagger lasts. World shutdown empties the queue.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class StaggerHold
{
    private sealed class Hold
    {
        public Character C;
        public float Speed;
        public float Since;
        public bool Seen;
    }
    
    private static readonly List<Hold> holds = new();

    public static int Stretched;

    private static void Tick()
    {
        for (int i = holds.Count - 1; i >= 0; i--)
        {
            var h = holds[i];
            var c = h.C;
            // Holds on dead or invalid characters, or on characters this client does not own, are
            // dropped.
            if (c == null || c.IsDead()
                || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner())
            { holds.RemoveAt(i); continue; }
            if (c.IsStaggering())
            {
                h.Seen = true;
                c.m_zanim.SetSpeed(h.Speed);
                continue;
            }
            // Restores normal speed once a stagger that was seen has ended, or after 0.5 s if no
            // stagger ever showed up.
            if (h.Seen || Time.time - h.Since > 0.5f)
            {
                c.m_zanim.SetSpeed(1f);
                holds.RemoveAt(i);
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.AddStaggerDamage))]
    private static class Broke
    {
        private static void Postfix(Character __instance, HitData hit, bool __result)
        {
            if (!__result || hit == null || __instance == null || __instance.IsPlayer()) return;
            if (hit.GetAttacker() is not Player attacker) return;
            float pct = ElementalBonuses.Read(attacker, Stat.AilmentDurationPct, Subject.Staggering);
            if (pct <= 0f) return;
            foreach (var h in holds)
                if (h.C == __instance) return;
            // A speed of 1/(1 + pct) slows the animation, e.g. pct 0.5 gives about 0.67, so the
            // stagger plays 1.5 times as long; the loop above allows only one hold per character.
            holds.Add(new Hold { C = __instance, Speed = 1f / (1f + pct), Since = Time.time });
            Stretched++;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static class Clock
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || holds.Count == 0) return;
            Tick();
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    private static class ExitWorld
    {
        private static void Prefix() => holds.Clear();
    }
}
