using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Armour shards. They are left where the creator breaks a target's armour.
    /// </summary>
    public static class Shards
    {
        /// <summary>
        /// Armour break with the mastery: one shard at the target's hit point. Its power scales
        /// with the creator's blunt damage bonus.
        /// </summary>
        public static void Broke(Player creator, Character target)
        {
            if (creator == null || target == null || !Spores.Has(creator, Stat.MasteryArmourbreak2)) return;
            Vector3 ground = CreatedTargets.AtHit(target);
            CreatedTargets.Create(CreatedKind.ArmourShard, ground, CreatedTargets.BasePower(ground) * Mathf.Max(0f, 1f + Spores.Read(creator, Stat.DamagePct, Subject.Blunt)), creator);
        }

        /// <summary>
        /// Shard burst: a blunt hit with a small push to hostile creatures in radius, and an armour
        /// break on each.
        /// </summary>
        public static void Burst(CreatedTarget c, HitData by)
        {
            Player creator = c.Creator;
            Vector3 at = c.transform.position;
            float r = c.Radius;
            WaveFx.Area(WaveFx.Cue.ShardBurst, at + Vector3.up * 0.3f, Vector3.up, r);
            var near = new System.Collections.Generic.List<Character>();
            AreaReach.InRange(at, r, near);
            foreach (Character e in near)
            {
                if (creator != null ? !HitBuilder.Hostile(creator, e) : e.GetBaseAI() == null || e.IsTamed()) continue;
                // Unlike crystals and spores, shards push with force 5.
                HitData hit = new HitData { m_point = e.GetCenterPoint(), m_dir = (e.transform.position - at).normalized, m_hitType = HitData.HitType.PlayerHit, m_dodgeable = false, m_blockable = false, m_pushForce = 5f, m_staggerMultiplier = 0.6f };
                hit.m_damage.m_blunt = c.Power * Tunables.Of("shard.burst");
                if (creator != null) hit.SetAttacker(creator);
                CriticalHits.NoCrit(hit);
                HitTag was = HitContext.Derive(HitTag.Created); try { e.Damage(hit); } finally { HitContext.Pop(was); }
                // Applied after the damage, so the shard's own hit lands before the armour is
                // broken.
                Corrosion.Break(e, Tunables.Of("shard.armour-break"), 8f);
            }
        }
    }
}
