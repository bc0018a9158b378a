using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Ice crystals. A crystal banks the blunt damage it takes and shatters for frost damage
    /// around it. With the obstacle stat, it also raises a wall that staggers creatures pushed into it.
    /// </summary>
    public static class Crystals
    {
        private const string BluntKey = "pt.ct.blunt";
        private const string WeakKey = "pt.ct.weak";
        private const string WallKey = "pt.ct.wall";

        private static readonly Dictionary<ZDOID, float> grownAt = new Dictionary<ZDOID, float>();

        static Crystals()
        {
            // Growth times are kept per ZDOID and belong to one session, so they are dropped on
            // reset.
            ZdoSession.Reset += grownAt.Clear;
        }

        /// <summary>
        /// A hit on a crystal. Blunt damage is banked in the crystal's ZDO. A pickaxe hit from a
        /// player with the pickaxe mastery marks the crystal weak and breaks it at once.
        /// </summary>
        public static void Struck(CreatedTarget c, HitData hit)
        {
            Player attacker = hit.GetAttacker() as Player;
            if (hit.m_damage.m_blunt > 0f)
            {
                ZDO z = c.View.GetZDO();
                z.Set(BluntKey, z.GetFloat(BluntKey, 0f) + hit.m_damage.m_blunt);
            }
            if (attacker != null && hit.m_skill == Skills.SkillType.Pickaxes && Spores.Has(attacker, Stat.MasteryPickaxes2))
            {
                c.View.GetZDO().Set(WeakKey, true);
                // Adds more blunt than the crystal's health so the pickaxe hit always breaks it.
                // The banked blunt above excludes this extra.
                hit.m_damage.m_blunt += c.Body.m_health + 1000f;
            }
        }

        /// <summary>
        /// Crystal burst: frost damage to hostile creatures within the crystal's radius. The damage
        /// is raised when the crystal was weakened by a pickaxe. With Crystal Impact, the stagger
        /// grows with the blunt damage the crystal banked. Without it, the stagger is 0.3.
        /// </summary>
        public static void Burst(CreatedTarget c, HitData by)
        {
            Player creator = c.Creator;
            Vector3 at = c.transform.position;
            ZDO z = c.View.GetZDO();
            float r = c.Radius;
            // Only a crystal marked weak by a pickaxe mastery hit gets the "crystal.pick-burst"
            // factor.
            float dmg = c.Power * Tunables.Of("crystal.burst") * (z.GetBool(WeakKey, false) ? Tunables.Of("crystal.pick-burst") : 1f);
            bool impact = creator != null && Spores.Has(creator, Stat.CrystalImpact);
            float stagger = z.GetFloat(BluntKey, 0f);
            WaveFx.Area(WaveFx.Cue.CrystalShatter, at + Vector3.up * 0.4f, Vector3.up, r);
            var near = new System.Collections.Generic.List<Character>();
            AreaReach.InRange(at, r, near);
            foreach (Character e in near)
            {
                if (creator != null ? !HitBuilder.Hostile(creator, e) : e.GetBaseAI() == null || e.IsTamed()) continue;
                HitData hit = new HitData { m_point = e.GetCenterPoint(), m_dir = (e.transform.position - at).normalized, m_hitType = HitData.HitType.PlayerHit, m_dodgeable = false, m_blockable = false, m_pushForce = 0f };
                hit.m_damage.m_frost = dmg;
                // Banked blunt is taken relative to burst damage, with a floor of 1. For example,
                // 50 blunt against 100 frost gives a factor of 1.5.
                hit.m_staggerMultiplier = impact ? Tunables.Of("crystal.impact-stagger") * (1f + stagger / Mathf.Max(1f, dmg)) : 0.3f;
                if (creator != null) hit.SetAttacker(creator);
                CriticalHits.NoCrit(hit);
                HitTag was = HitContext.Derive(HitTag.Created); try { e.Damage(hit); } finally { HitContext.Pop(was); }
            }
        }

        /// <summary>
        /// Grows an ice crystal at a struck target. This needs the creator to have the given stat,
        /// and happens at most once per target per interval. Created hits never grow one. Stale
        /// entries are pruned once the table grows large.
        /// </summary>
        public static void Grow(Player creator, Character target, Stat source)
        {
            if (creator == null || target == null || !Spores.Has(creator, source)) return;
            // Created damage never grows crystals, so bursts cannot chain into new crystals.
            if ((HitContext.Current & HitTag.Created) != 0) return;
            ZDOID id = target.GetZDOID();
            if (grownAt.TryGetValue(id, out float last) && Time.time - last < Tunables.Of("crystal.birth-every")) return;
            grownAt[id] = Time.time;
            // Pruning runs only past 256 entries and removes entries older than 30 s. The table
            // can still hold more than 256 if they are all recent.
            if (grownAt.Count > 256)
            {
                var stale = new List<ZDOID>();
                foreach (KeyValuePair<ZDOID, float> entry in grownAt)
                    if (Time.time - entry.Value > 30f) stale.Add(entry.Key);
                foreach (ZDOID key in stale) grownAt.Remove(key);
            }
            Vector3 ground = CreatedTargets.AtHit(target);
            CreatedTarget crystal = CreatedTargets.Create(CreatedKind.IceCrystal, ground, CreatedTargets.BasePower(ground) * Mathf.Max(0f, 1f + Spores.Read(creator, Stat.DamagePct, Subject.Frost)), creator);
            if (crystal != null && Spores.Has(creator, Stat.CrystalObstacle))
            {
                // The flag is written before the wall is built so other clients can rebuild the
                // wall from the ZDO on Awake.
                crystal.View.GetZDO().Set(WallKey, true);
                Wall(crystal);
            }
        }

        /// <summary>
        /// A crystal's wall is a solid collider. Every client builds its own from the crystal's ZDO.
        /// </summary>
        public static void Wall(CreatedTarget c)
        {
            // A child named "wall" marks the crystal as walled. Both the guard here and the
            // pushback check rely on that name.
            if (c == null || c.transform.Find("wall") != null) return;
            GameObject wall = new GameObject("wall");
            wall.transform.SetParent(c.transform, false);
            // On the static_solid layer the wall blocks movement like world geometry.
            wall.layer = LayerMask.NameToLayer("static_solid");
            CapsuleCollider cap = wall.AddComponent<CapsuleCollider>();
            cap.radius = 0.55f; cap.height = 1.8f; cap.center = Vector3.up * 0.9f;
        }

        /// <summary>A crystal that joins the world with its wall flag set builds its wall on every client.</summary>
        [HarmonyPatch(typeof(CreatedTarget), "Awake")]
        private static class Remote { private static void Postfix(CreatedTarget __instance) { if (__instance.Kind == CreatedKind.IceCrystal && __instance.View != null && __instance.View.IsValid() && __instance.View.GetZDO().GetBool(WallKey, false)) Crystals.Wall(__instance); } }

        /// <summary>
        /// A creature pushed into a crystal's wall is staggered. This applies only to non-player
        /// creatures owned by this client, pushed towards a walled crystal within reach.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyPushback), new[] { typeof(Vector3), typeof(float) })]
        private static class Into
        {
            private static void Postfix(Character __instance, Vector3 dir, float pushForce)
            {
                // Only the client that owns the creature staggers it, so one push gives one
                // stagger.
                if (__instance == null || __instance.IsPlayer() || pushForce <= 0f || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.0001f) return;
                dir.Normalize();
                foreach (CreatedTarget c in CreatedTargets.All)
                {
                    if (c == null || c.Kind != CreatedKind.IceCrystal || c.transform.Find("wall") == null) continue;
                    Vector3 to = c.transform.position - __instance.transform.position;
                    to.y = 0f;
                    // Reach is 1.8 m plus the creature's radius. A dot of 0.5 or more means the
                    // push points within 60° of the crystal.
                    if (to.magnitude > 1.8f + __instance.GetRadius() || Vector3.Dot(to.normalized, dir) < 0.5f) continue;
                    __instance.Stagger(dir);
                    WaveFx.Play(WaveFx.Cue.CrystalShatter, c.transform.position + Vector3.up * 0.6f, -dir, 0.5f);
                    // One stagger per push, even when several walls are in reach.
                    return;
                }
            }
        }
    }
}
