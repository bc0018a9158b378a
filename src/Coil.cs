/*
 * Adds a dagger technique for knives and for weapons listed for it. Its alternate attack is a copy
 * of the weapon's own attack at damage multiplier 1, with the chain's last attack paced by a
 * tunable. On that finishing attack, the local player gets a poison fang effect and a count in
 * Fangs. Every physics frame, the local player writes to its networked object whether the
 * technique is active. The Drip component on every player reads that flag and attaches a looping
 * poison effect to the right-hand item, so other clients see the coating too.
 */
using System;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static class ViperFang
    {
        public const string Id = "tech-viper-fang";
        internal const string Key = "pt.viper";

        public static int Fangs;

        public static float FinisherPace
        {
            get { return Tunables.Of("viper.finisher-pace"); }
        }

        private static bool Fits(ItemDrop.ItemData it)
        {
            return GemWeapons.Listed(it, Id) || MeleeSkillsA.Kind(it, WeaponKind.Knives);
        }

        private static Attack Make(ItemDrop.ItemData it, Attack own)
        {
            Attack a = own.Clone();
            // The copy hits at base strength, whatever multiplier the source attack carried.
            a.m_damageMultiplier = 1f;
            return a;
        }

        public static bool Is(Attack a)
        {
            // True only for attacks this technique's provider produced.
            return a != null && AltAttacks.MadeBy(a) == Provider;
        }

        /// <summary>
        /// The last lambda gives FinisherPace for the chain's final attack and 1 for the rest.
        /// </summary>
        public static readonly AltAttacks.Provider Provider = MeleeSkillsA.Provider(Id, true, Fits, Make,
            a => ChainFinisher.IsLast(a) ? FinisherPace : 1f);

        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static class Stab
        {
            private static void Prefix(Attack __instance)
            {
                // Only the local player's own technique attacks draw the effect, and only the
                // finishing one.
                if (__instance.m_character != Player.m_localPlayer || !Is(__instance)) return;
                if (!ChainFinisher.IsLast(__instance)) return;
                Humanoid user = __instance.m_character;
                Vector3 dir = MeleeSkillsA.Forward(user);
                Character target = MeleeSkillsA.InCone(user, dir, __instance.m_attackRange,
                    Mathf.Max(30f, __instance.m_attackAngle), 2.5f).FirstOrDefault();
                // Without a target, the effect sits at least 1 m ahead of the chest. The cone is
                // never narrower than 30 degrees.
                Vector3 at = target != null ? MeleeSkillsA.Contact(user, target) : MeleeSkillsA.Chest(user) + dir * Mathf.Max(1f, __instance.m_attackRange);
                SkillArcFx.Fangs(at, dir, 0.6f, SkillArcFx.Poison);
                if (target != null) WaveFx.Play(WaveFx.Cue.FangBite, at, dir, 1f);
                ViperFang.Fangs++;
            }
        }

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static class Coat
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
                bool on = GemTechniques.On(Id) && Fits(__instance.GetCurrentWeapon());
                ZDO d = __instance.m_nview.GetZDO();
                // Writing only on a change keeps the networked object from being rewritten every
                // physics frame.
                if (d.GetBool(Key, false) != on) d.Set(Key, on);
            }
        }

        public sealed class Drip : MonoBehaviour
        {
            private Player p;
            private GameObject fx;
            private Transform on;

            public bool Dripping { get { return fx != null; } }

            /// <summary>
            /// Reads the shared flag rather than local state, so it also works for remote players.
            /// The effect is removed when the flag is off or there is no right-hand item, kept
            /// while the same item is held, and rebuilt when the item changes. A failed lookup
            /// leaves fx null, so the next frame tries again.
            /// </summary>
            private void LateUpdate()
            {
                if (p == null || p.m_nview == null || !p.m_nview.IsValid()) return;
                bool wanted = p.m_nview.GetZDO().GetBool(Key, false);
                VisEquipment eq = GetComponent<VisEquipment>();
                Transform blade = wanted && eq != null && eq.m_rightItemInstance != null ? eq.m_rightItemInstance.transform : null;
                if (blade == null || !wanted)
                {
                    if (fx != null) { UnityEngine.Object.Destroy(fx); fx = null; wanted = false; }
                    return;
                }
                if (fx != null && on == blade) return;
                if (fx != null) UnityEngine.Object.Destroy(fx);
                GameObject pool = WaveFx.Resolve("vfx_Poison");
                if (pool == null) return;
                // The box starts at the blade's position and is replaced by the first renderer's
                // bounds. The effect therefore centres on the visible mesh, or falls back to the
                // transform when there are no renderers.
                Bounds box = new Bounds(blade.position, Vector3.zero);
                bool any = false;
                foreach (Renderer r in blade.GetComponentsInChildren<Renderer>())
                {
                    if (!any) { box = r.bounds; any = true; }
                    else box.Encapsulate(r.bounds);
                }
                fx = Fx.Local(pool, any ? box.center : blade.position, blade.rotation, blade);
                if (fx == null) return;
                // Timers and sound children are stripped so the effect lasts while attached and
                // plays silently. Looping and hierarchy scaling keep the particles running at the
                // 0.3 scale.
                foreach (TimedDestruction td in fx.GetComponentsInChildren<TimedDestruction>(true)) UnityEngine.Object.Destroy(td);
                foreach (ZSFX s in fx.GetComponentsInChildren<ZSFX>(true)) UnityEngine.Object.Destroy(s.gameObject);
                fx.transform.localScale = Vector3.one * 0.3f;
                foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule m = ps.main;
                    m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    m.loop = true;
                }
                on = blade;
            }

            [HarmonyPatch(typeof(Player), "Awake")]
            private static class Add
            {
                private static void Postfix(Player __instance)
                {
                    // Added once per player with p set, since LateUpdate does nothing while p is
                    // null.
                    if (__instance.GetComponent<Drip>() == null) __instance.gameObject.AddComponent<Drip>().p = __instance;
                }
            }
        }
    }

    public sealed class VolleyShot : MonoBehaviour
    {
        public int Volley;
        public int Member;
        public bool Direct;
    }
}
