/*
 * After any hit on a character, the client that owns it checks whether a summoned minion has
 * dropped to low health. The minion must be expendable, and its keeper must have the
 * MinionInstability stat. If so, a flag is set on the minion's ZDO, fire damage is dealt to
 * enemies around it, and its health is set to zero. The three static collections are scratch space
 * for Explode. They are cleared before and after each explosion, so no state carries from one
 * explosion to the next.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Нестабильные миньоны: призванный, чьё здоровье упало ниже порога,
    /// один раз взрывается огнём по врагам вокруг и погибает.
    /// </summary>
    public static class MinionInstability
    {
        /// <summary>
        /// ZDO key for a one-shot boolean. Once it is true, Check returns early for this minion.
        /// The flag lives on the networked object, so it also holds after ownership moves to
        /// another client.
        /// </summary>
        private static readonly int Latch = "pt.minion.unstable".GetStableHashCode();

        /// <summary>
        /// Blasts.Touching fills near and points in parallel, so points[i] is the contact point for
        /// near[i].
        /// </summary>
        private static readonly List<Character> near = new List<Character>();
        /// <summary>
        /// Makes sure a character that appears more than once in near takes the blast once.
        /// </summary>
        private static readonly HashSet<Character> struck = new HashSet<Character>();
        private static readonly List<Vector3> points = new List<Vector3>();

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class Hurt
        {
            /// <summary>
            /// As a postfix it runs after ApplyDamage, so the health read in Check already includes
            /// this hit. Exceptions go to Guard.Report instead of into the game's damage code.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                try { Check(__instance); }
                catch (Exception e) { Guard.Report("minion instability", e); }
            }
        }

        private static void Check(Character c)
        {
            if (c == null || c.IsPlayer() || c.IsDead() || c.m_nview == null
                || !c.m_nview.IsValid()) return;
            // Only the ZDO owner acts, so the latch, blast and death come from one client rather
            // than from every client that sees the hit.
            if (!c.m_nview.IsOwner()) return;

            float hp = c.GetHealth();
            float max = c.GetMaxHealth();
            // A hit that already brought health to zero or below triggers nothing. Levels.IsLow
            // decides the threshold from current and max health.
            if (hp <= 0f || !Levels.IsLow(hp, max)) return;

            ZDO z = c.m_nview.GetZDO();
            if (z == null || z.GetBool(Latch, false)) return;

            CreatureBonuses.Role r = CreatureBonuses.Of(c);
            // Needs a minion with a keeper, no Bound component (Minions.Expendable), and a
            // positive MinionInstability value on the keeper.
            if (!r.Minion || r.Keeper == null || !Minions.Expendable(c)
                || ElementalBonuses.Read(r.Keeper, Stat.MinionInstability) <= 0f) return;

            // Set before the blast and the kill, so any later call to Check for this minion stops
            // at the latch test above.
            z.Set(Latch, true);

            Explode(c, max);
            c.SetHealth(0f);
        }

        private static void Explode(Character c, float max)
        {
            Vector3 at = c.GetCenterPoint();
            // Damage is a share of the minion's max health. For example, max 200 and a share of
            // 0.5 give 100 fire damage to each target.
            float dmg = max * Tunables.Of("minion.instability-share");
            float rad = Tunables.Of("minion.instability-radius");

            // Визуал не зависит от удачного урона: виден, даже если целей нет.
            WaveFx.Area(WaveFx.Cue.MinionBurst, at, Vector3.up, rad);

            near.Clear();
            struck.Clear();
            points.Clear();
            Blasts.Touching(at, rad, near, points);
            for (int i = 0; i < near.Count; i++)
            {
                Character t = near[i];
                // Skips empty entries, the exploding minion itself and corpses.
                if (t == null || t == c || t.IsDead()) continue;
                // Needs a target hostile to the minion and reachable from the blast centre per
                // AreaReach.
                if (!BaseAI.IsEnemy(c, t) || !AreaReach.Reaches(at, t, null)) continue;
                if (!struck.Add(t)) continue;

                HitData h = new HitData();
                h.m_damage.m_fire = dmg;
                // Uses the contact point found for this same index rather than the target's
                // centre.
                h.m_point = points[i];
                h.m_dir = (t.GetCenterPoint() - at).normalized;
                h.m_dodgeable = true;
                h.m_blockable = true;
                h.m_hitType = HitData.HitType.EnemyHit;
                // The exploding minion is recorded as the attacker.
                h.SetAttacker(c);
                t.Damage(h);
            }
            // Cleared again so the static lists hold no references to characters between
            // explosions.
            near.Clear();
            struck.Clear();
            points.Clear();
        }
    }
}
