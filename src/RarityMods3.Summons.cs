using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.UI;
using Mod = PassiveTree.RarityMods.Mod;
using Element = PassiveTree.RarityMods2.Element;

namespace PassiveTree
{
    // The third pack of creature rarity traits: summoners, shells and totems, fading, curses, leaps, magma,
    // allied auras and wards, soul eating, and the projectile traits Volley, Ricochet and Detonating.
    public static partial class RarityMods3
    {

        // ---------- Curser ----------
        // The element the bearer already deals makes curses of that element more likely.


        // A dry, reachable, visible point out along the given heading.
        private static bool TotemSpot(Character c, Vector3 dir, out Vector3 at)
        {
            at = Vector3.zero;
            BaseAI ai = c.GetBaseAI();
            Pathfinding space = Pathfinding.instance;
            ZoneSystem zones = ZoneSystem.instance;
            if (ai == null || space == null || zones == null) return false;

            float far = ModifierTuning.TotemFar.Value;
            // The target distance is tried at full, 80 and 60 percent, and the first fitting point
            // wins.
            foreach (float step in new[] { 1f, 0.8f, 0.6f })
            {
                Vector3 want = c.transform.position + dir * far * step;
                Vector3 found;
                if (space.FindValidPoint(out found, want, 4f, Pathfinding.AgentType.Humanoid)
                    && found.y >= zones.m_waterLevel + 0.1f
                    && Vector3.Distance(c.transform.position, found) >= far * 0.4f
                    && space.HavePath(c.transform.position, found, Pathfinding.AgentType.Humanoid)
                    && InSight(c.GetCenterPoint(), found + Vector3.up))
                {
                    at = found;
                    return true;
                }
            }

            // In the open, ground height alone serves, provided it is dry, no more than 3 metres
            // above the bearer, and in sight.
            Vector3 open = c.transform.position + dir * far;
            float ground;
            if (zones.GetSolidHeight(open, out ground, 1000) && ground > zones.m_waterLevel + 0.1f
                && ground < c.transform.position.y + 3f
                && InSight(c.GetCenterPoint(), new Vector3(open.x, ground + 1f, open.z)))
            {
                open.y = ground;
                at = open;
                return true;
            }
            return false;
        }

        // ---------- Presence ----------
        // The per-creature component that drives and shows every trait of this pack.

        public sealed partial class Presence : MonoBehaviour
        {
        }

        // Follows the bearer, takes up its target, and goes when the bearer has been gone a while or a root's
        // time is up.
        private sealed partial class MinionLife : MonoBehaviour
        {
            private float next;
            private float lost;

            private void Update()
            {
                if (Time.time < next) return;
                next = Time.time + 1f;
                // Only the owner acts; others just see the result through the network.
                if (me == null || me.IsDead() || !RarityMods2.Owner(me)) return;

                ZNetScene scene = ZNetScene.instance;
                if (scene == null) return;

                long until = me.m_nview.GetZDO().GetLong(RootUntil, 0L);
                if (until > 0L && ZNet.instance != null && ZNet.instance.GetTimeSeconds() * 1000d >= until)
                {
                    Dissolve();
                    return;
                }

                ZDOID of = me.m_nview.GetZDO().GetZDOID(MinionOf);
                GameObject found = of != ZDOID.None ? scene.FindInstance(of) : null;
                Character bearer = found != null ? found.GetComponent<Character>() : null;
                if (bearer == null || bearer.IsDead())
                {
                    lost++;
                    // The bearer is checked once a second. With a fear time of 4, the minion
                    // dissolves on the fifth check without it.
                    if (lost >= Mathf.Max(1f, ModifierTuning.LeadFearFor.Value + 1f)) Dissolve();
                    return;
                }
                lost = 0f;

                MonsterAI ai = me.GetBaseAI() as MonsterAI;
                if (ai == null) return;
                // Roots stay where they were raised; other minions follow the bearer.
                if (!IsRoot(me) && ai.GetFollowTarget() != bearer.gameObject) ai.SetFollowTarget(bearer.gameObject);

                MonsterAI bearerAi = bearer.GetBaseAI() as MonsterAI;
                Character fighting = bearerAi != null ? bearerAi.GetTargetCreature() : null;
                // The bearer's target is only taken up when the minion has none and regards it as
                // an enemy.
                if (fighting != null && ai.GetTargetCreature() == null && BaseAI.IsEnemy(me, fighting))
                    ai.m_targetCreature = fighting;
            }

            private void Dissolve()
            {
                RarityMods2.Visual.Cue(CuePuff, me.GetCenterPoint(), 1.2f, 0.6f, RarityMods2.Element.Physical);
                ZNetScene.instance.Destroy(gameObject);
            }
        }

        // ---------- Shells ----------
        // A sphere around a creature, drawn with the runic dome shader or, without it, a tinted stock shield.

        internal sealed partial class Bubble : MonoBehaviour
        {

            // The full-strength settings of each tone, dimmed by the glow below.
            private partial struct Look
            {
                public Color Deep, Fog, Rim, Rune;
                public float Base, Surface, FogS, RimS, RuneS;
            }
        }
    }
}
