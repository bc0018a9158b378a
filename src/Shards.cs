/*
 * Creates armour shards when a creator with the armour-break mastery breaks a target, placing them
 * at the target's hit point with power scaled by blunt damage percent. When a shard bursts, every
 * hostile character within its radius takes undodgeable blunt damage with push and stagger, and
 * then has its armour broken through Corrosion.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// A shard left behind by an armour break: it detonates with blunt damage and breaks the armour
    /// of the enemies around it.
    /// </summary>
    public static class Shards
    {
        public static void Broke(Player creator, Character target)
        {
            if (creator == null || target == null || !Spores.Has(creator, Stat.MasteryArmourbreak2)) return;
            Vector3 at = CreatedTargets.AtHit(target);
            CreatedTargets.Create(CreatedKind.ArmourShard, at,
                CreatedTargets.BasePower(at) * Mathf.Max(0f, 1f + Spores.Read(creator, Stat.DamagePct, Subject.Blunt)),
                creator);
        }

        public static void Burst(CreatedTarget c, HitData by)
        {
            Player creator = c.Creator;
            Vector3 pos = c.transform.position;
            float radius = c.Radius;

            WaveFx.Area(WaveFx.Cue.ShardBurst, pos + Vector3.up * 0.3f, Vector3.up, radius);

            List<Character> near = new List<Character>();
            AreaReach.InRange(pos, radius, near);
            foreach (Character e in near)
            {
                if (creator != null ? !HitBuilder.Hostile(creator, e) : (e.GetBaseAI() == null || e.IsTamed())) continue;
                HitData hit = new HitData
                {
                    m_point = e.GetCenterPoint(),
                    m_dir = (e.transform.position - pos).normalized,
                    m_hitType = HitData.HitType.PlayerHit,
                    m_dodgeable = false,
                    m_blockable = false,
                    m_pushForce = 5f,
                    m_staggerMultiplier = 0.6f,
                };
                // For example, power 10 and a burst factor of 3 deal 30 blunt.
                hit.m_damage.m_blunt = c.Power * Tunables.Of("shard.burst");
                if (creator != null) hit.SetAttacker(creator);
                CriticalHits.NoCrit(hit);
                // The Created tag marks the damage as coming from a created object while Damage
                // runs; Pop in finally restores the previous tag even if it throws.
                HitTag prev = HitContext.Derive(HitTag.Created);
                try { e.Damage(hit); }
                finally { HitContext.Pop(prev); }
                // The armour break is applied after the damage, to every character that passed the
                // hostility check.
                Corrosion.Break(e, Tunables.Of("shard.armour-break"), 8f);
            }
        }
    }
}
