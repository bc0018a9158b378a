/*
 * Turns an outgoing hit into trigger events: a primary attack hit, or a knockback against an
 * enemy, is marked and fires its gains from the given stats.
 */
using UnityEngine;

namespace PassiveTree
{
    public static class WaveHits
    {
        public static void Outgoing(Character target, HitData hit, StatSet s)
        {
            if (target == null || hit == null || s == null)
                return;
            // Alternative attacks and echo hits are excluded, so only primary hits fire this
            // trigger and spend Glancing.
            if (CriticalHits.SourceOf(hit) == HitSource.Attack && !CriticalHits.IsAlternative(hit) && !Combat.Echo.Is(hit))
            {
                Events.Mark(Trigger.PrimaryAttackHit);
                EventGains.Fire(Trigger.PrimaryAttackHit, s);
                Glancing.Spend(hit);
            }
            // Any positive push force counts, unless the target is already staggering.
            if (hit.m_pushForce > 0 && !target.IsStaggering() && BaseAI.IsEnemy(Player.m_localPlayer, target))
            {
                Events.Mark(Trigger.Knockback);
                EventGains.Fire(Trigger.Knockback, s);
            }
        }
    }
}
