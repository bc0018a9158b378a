/*
 * Called with each outgoing hit, it marks and fires PrimaryAttackHit and Knockback through Events
 * and EventGains, passing on the attacker's stat set.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Counts the hits of a primary attack and the knockbacks dealt to enemies
    // toward the events they earn.
    public static class WaveHits
    {
        // Credits what an outgoing hit earned. `s` is the attacker's stat set.
        public static void Outgoing(Character target, HitData hit, StatSet s)
        {
            // Any null input credits nothing.
            if (target == null || hit == null || s == null) { return; }

            if (CriticalHits.SourceOf(hit) == HitSource.Attack && !Combat.Echo.Is(hit) && !CriticalHits.IsAlternative(hit))
            {
                Events.Mark(Trigger.PrimaryAttackHit);
                EventGains.Fire(Trigger.PrimaryAttackHit, s);
                // Only a plain attack hit that is neither an echo nor alternative counts,
                // and Glancing is spent on it.
                if (!CriticalHits.IsAlternative(hit)) { Glancing.Spend(hit); }
            }

            // Any non-staggered enemy to which you applied some Knockback.
            if (hit.m_pushForce > 0f && !target.IsStaggering() && BaseAI.IsEnemy(Player.m_localPlayer, target))
            { Events.Mark(Trigger.Knockback); EventGains.Fire(Trigger.Knockback, s); }
        }
    }
}
