/*
 * Lays a ground patch where the local player's spell area attack lands. Impact builds a HitData
 * from the raw damage, applies the skill roll and status modifiers, splits it into layers, and
 * hands it to GroundEffects.FromSpell with a unique id. It returns null with a reason in Last when
 * there is no CreateGround stat, the damage is harmless, or the weapon is not a spell. The
 * DoAreaAttack postfix computes the point in front of the caster.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Заклинание оставляет землю в точке удара.
    /// </summary>
    public static class SpellGround
    {
        /// <summary>
        /// Per-session counter that makes patch ids unique.
        /// </summary>
        private static long seq;

        /// <summary>Последнее решение, для отладки: почему земли нет или сколько именно легло.</summary>
        public static string Last = "";

        public static GroundPatch Impact(Player p, ItemDrop.ItemData weapon, HitData.DamageTypes raw,
                                         Vector3 at, HitTag tags)
        {
            Last = "";
            if (p == null || p != Player.m_localPlayer || weapon?.m_shared == null) return null;
            var s = Progress.Current?.Stats;
            if (s == null || !s.Mentions(Stat.CreateGround)) { Last = "no CreateGround"; return null; }
            if (Effects.Harmless(raw)) { Last = "no damage"; return null; }

            Skills.SkillType skill = weapon.m_shared.m_skillType;
            // The tags stay pushed for the whole body; the finally block pops them on every path.
            var tag = HitContext.Push(tags);
            try
            {
                var prof = WeaponAffixes.For(weapon, false, false, p);
                if (prof.Combat != CombatCategory.Spell) { Last = "not a spell (" + prof.Combat + ")"; return null; }

                var hit = new HitData
                {
                    m_damage = raw, m_point = at, m_dir = Vector3.down,
                    m_hitType = HitData.HitType.PlayerHit,
                    m_skill = skill, m_skillRaiseAmount = 0f, m_pushForce = 0f,
                };
                // The skill roll and status effects change the damage before Layers splits it, so
                // the patch carries the modified values.
                hit.m_damage.Modify(p.GetRandomSkillFactor(skill));
                hit.SetAttacker(p);
                p.GetSEMan().ModifyAttack(skill, ref hit);
                CriticalHits.Layers(hit, out var layers);

                // Player ID shifted 20 bits, XOR the counter; ID 5 with seq 1 gives 5242881.
                long id = (p.GetPlayerID() << 20) ^ ++seq;
                var g = GroundEffects.FromSpell(
                    p, at, hit.m_damage, layers, prof,
                    Series.CurrentAttack,
                    id, projectile: false, infused: null);
                if (g == null) { Last = GroundEffects.LastImpact; return null; }

                Last = GroundEffects.LastImpact;
                return g;
            }
            catch (Exception e) { Guard.Report("земля", e); return null; }
            finally { HitContext.Pop(tag); }
        }

        /// <summary>
        /// A private method found by reflection; when it is missing, the Area postfix does nothing.
        /// </summary>
        private static readonly MethodInfo origin =
            AccessTools.Method(typeof(Attack), "GetAttackOrigin");

        [HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
        private static class Area
        {
            private static void Postfix(Attack __instance)
            {
                var p = Player.m_localPlayer;
                if (__instance == null || p == null || __instance.m_character != p || __instance.m_weapon == null
                    || origin == null) return;
                try
                {
                    var prof = WeaponAffixes.For(__instance);
                    if (prof.Combat != CombatCategory.Spell) return;
                    var src = origin.Invoke(__instance, null) as Transform;
                    if (src == null) return;
                    var tr = p.transform;
                    // Origin + up × attackHeight + forward × attackRange + right × attackOffset,
                    // with the directions taken from the player's transform.
                    Vector3 where = src.position + Vector3.up * __instance.m_attackHeight
                                    + tr.forward * __instance.m_attackRange + tr.right * __instance.m_attackOffset;
                    Impact(p, __instance.m_weapon, __instance.m_weapon.GetDamage(), where, HitTag.Area);
                }
                catch (Exception e) { Guard.Report("земля", e); }
            }
        }
    }
}
