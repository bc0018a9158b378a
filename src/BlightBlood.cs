/*
 * Recolours the effects of blighted attackers blood-red and turns their landed hits on the local
 * player into Wound gauge. A prefix on Attack.OnAttackTrigger raises the thread-static attacking
 * flag, and any EffectList.Create result made while it is raised goes through Redden. Blighted
 * projectiles and area effects are reddened at Setup, and marked projectiles raise the flag again
 * during their hit. For damage, the RPC_Damage prefix pushes a Landing record, and the ApplyDamage
 * and AddPoisonDamage prefixes fill it in. The RPC_Damage postfix then turns the record into build
 * through BuildOf and Build, and the finalizer pops it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace PassiveTree
{
    public static class BlightBlood
    {
        [ThreadStatic]
        private static Character attacking;

        /// <summary>
        /// Set outside this class; each RPC_Damage prefix reads and zeroes it before any check, so
        /// a value does not carry over to a later hit.
        /// </summary>
        [ThreadStatic]
        internal static float Extra;

        private const float Threshold = 0.18f;
        private const float PhysicalShare = 0.33f;
        /// <summary>
        /// Each second the gauge loses 8% of its full size: 1.44 points at 100 HP, so a full gauge
        /// drains in 12.5 s. Blood reuses this value as the green factor of saturated colours.
        /// </summary>
        private const float Decay = 0.08f;
        private const float MorgrimShare = 0.66f;

        /// <summary>
        /// Shared across threads, unlike the fields above; decay is applied lazily from lastHit on
        /// the next build.
        /// </summary>
        private static float gauge, lastHit;
        private static bool Blighted(Character c) =>
            c != null && BlightMist.IsBlighted(c);

        public static void Redden(GameObject go)
        {
            if (go == null || Env.Headless) return;
            foreach (var p in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Particle modules are structs whose setters write through, so assigning into
                // these local copies changes the particle system itself.
                var main = p.main;
                main.startColor = Tint(main.startColor);
                var col = p.colorOverLifetime;
                if (col.enabled) col.color = Tint(col.color);
                var r = p.GetComponent<ParticleSystemRenderer>();
                if (r != null)
                {
                    var mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++) mats[i] = Mat(mats[i]);
                    r.sharedMaterials = mats;
                }
            }
            foreach (var l in go.GetComponentsInChildren<Light>(true)) l.color = Blood(l.color);
        }

        private static readonly Dictionary<Material, Material> mats = new Dictionary<Material, Material>();
        private static Material Mat(Material m)
        {
            // Prefixed names are copies already, so reddening the same object twice does not stack
            // copies.
            if (m == null || m.name.StartsWith("PT_Blood_", StringComparison.Ordinal)) return m;
            if (mats.TryGetValue(m, out var v)) return v;
            v = new Material(m) { name = "PT_Blood_" + m.name };
            foreach (var prop in new[] { "_Color", "_TintColor", "_EmissionColor" })
                if (v.HasProperty(prop)) v.SetColor(prop, Blood(v.GetColor(prop)));
            return mats[m] = v;
        }
        internal static Color Blood(Color c)
        {
            // m keeps the brightness and the spread m - n picks the hue; near-black stays as it
            // is. Blue (0.2, 0.6, 1) has a spread of 0.8 ≥ 0.12 and becomes (1, 0.08, 0.06); white
            // has a spread of 0 and becomes pale (1, 0.55, 0.5).
            float m = Mathf.Max(c.r, Mathf.Max(c.g, c.b)), n = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
            if (m <= 0.001f) return c;
            if (m - n >= 0.12f * m) return new Color(m, m * Decay, m * 0.06f, c.a);
            return new Color(m, m * 0.55f, m * 0.5f, c.a);
        }

        private static Gradient Tint(Gradient g)
        {
            if (g == null) return null;
            // colorKeys returns a copy, so the recoloured keys go into a new Gradient and the
            // source gradient is left alone.
            var k = g.colorKeys;
            for (int i = 0; i < k.Length; i++) k[i].color = Blood(k[i].color);
            var r = new Gradient { mode = g.mode };
            r.SetKeys(k, g.alphaKeys);
            return r;
        }
        private static ParticleSystem.MinMaxGradient Tint(ParticleSystem.MinMaxGradient g)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Blood(g.color));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Blood(g.colorMin), Blood(g.colorMax));
                case ParticleSystemGradientMode.Gradient: return new ParticleSystem.MinMaxGradient(Tint(g.gradient));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Tint(g.gradientMin), Tint(g.gradientMax));
                default: return g;
            }
        }
        public static float BuildOf(float raw, float landed, float poison, float share, float extra)
        {
            landed = Mathf.Max(0f, landed);
            // k is the share of raw physical damage that landed, clamped to 0..1, and it scales
            // extra; with no raw physical damage, k is 1 if anything landed or poison was caught.
            // Raw 50, landed 25, poison 10, share 0.33, extra 6: k is 0.5 and the build is 10 +
            // 8.25 + 3 = 21.25.
            float k = raw > 0.01f ? Mathf.Clamp01(landed / raw) : (landed > 0f || poison > 0f ? 1f : 0);
            return Mathf.Max(0f, poison) + landed * share + Mathf.Max(0f, extra) * k;
        }
        private static float Physical(HitData.DamageTypes d) =>
            Mathf.Max(0f, d.m_slash) + Mathf.Max(0f, d.m_pierce) + Mathf.Max(0f, d.m_blunt) + Mathf.Max(0f, d.m_damage);

        public static void Build(Player p, float build)
        {
            if (p == null || p != Player.m_localPlayer || build <= 0) return;
            float why = Mathf.Max(1f, p.GetMaxHealth());
            // At 100 HP, a gauge of 10 and a build of 12 two seconds later give 10 - 2.88 + 12 =
            // 19.12. That reaches 18, so a Wound of 19.12 is given and the gauge resets.
            gauge = Mathf.Max(0f, gauge - (Time.time - lastHit) * Decay * why * Threshold) + build;
            lastHit = Time.time;
            if (gauge < why * Threshold) return;
            Combat.GiveWound(p, gauge);
            gauge = 0f;
        }

        private static readonly AccessTools.FieldRef<Attack, Humanoid> attacker =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

        /// <summary>
        /// A stack, so a tracked hit nested inside another keeps its own record; the top entry
        /// belongs to the innermost tracked hit.
        /// </summary>
        private static readonly List<Landing> landing = new List<Landing>();

        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static class Trigger
        {
            private static void Prefix(Attack __instance)
            {
                var a = attacker(__instance);
                attacking = Blighted(a) ? a : null;
            }
            private static void Finalizer() => attacking = null;
        }

        [HarmonyPatch(typeof(EffectList), nameof(EffectList.Create))]
        private static class Effects
        {
            private static void Postfix(GameObject[] __result)
            {
                if (attacking != null && __result != null) foreach (var go in __result) Redden(go);
            }
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static class Shots
        {
            private static void Postfix(Projectile __instance, Character owner)
            {
                if (Blighted(owner)) { Redden(__instance.gameObject); __instance.gameObject.AddComponent<Bloody>(); }
            }
        }

        [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
        private static class Clouds
        {
            private static void Postfix(Aoe __instance, Character owner)
            {
                if (Blighted(owner)) Redden(__instance.gameObject);
            }
        }

        private sealed class Bloody : MonoBehaviour
        {
        }

        // A reddened projectile's impact effects are reddened too.
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        private static class Splash
        {
            private static void Prefix(Projectile __instance)
            {
                // A flag that is already raised is kept; otherwise the local player is stored only
                // to make it non-null, so impact effects are reddened.
                if (__instance.GetComponent<Bloody>() != null) attacking = attacking ?? Player.m_localPlayer;
            }
            private static void Finalizer() => attacking = null;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class Hit
        {
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Character __instance, HitData hit, out float __state)
            {
                __state = 0f;
                float extra = Extra;
                Extra = 0f;
                var p = __instance as Player;
                if (hit == null || p == null || p != Player.m_localPlayer) return;
                if (ShieldOps.IsRam(hit)) return;
                var from = hit.GetAttacker();
                bool morgrim = MonolithBoss.Of(from) == MonolithBoss.Morgrim;
                if (!Blighted(from) && !morgrim) return;
                // Avoided or dropped hits push nothing, so their poison and landed damage are left
                // alone.
                if (IncomingHit.Avoided || Combat.GameWillDrop(p, hit)) return;
                landing.Add(new Landing { Raw = Physical(hit.m_damage), Share = morgrim ? MorgrimShare : PhysicalShare, Extra = extra });
                __state = 1f;
            }
            private static void Postfix(Character __instance, float __state)
            {
                if (__state <= 0f || landing.Count == 0) return;
                var l = landing[landing.Count - 1];
                var p = __instance as Player;
                if (p == null || IncomingHit.Avoided) return;
                Build(p, BuildOf(l.Raw, l.Landed, l.Poison, l.Share, l.Extra));
            }
            private static void Finalizer(float __state)
            {
                // Finalizers run even if the original throws, so the stack stays balanced.
                if (__state > 0f && landing.Count > 0) landing.RemoveAt(landing.Count - 1);
            }
        }

        private sealed class Landing
        {
            public float Raw;
            public float Landed;
            public float Poison;
            public float Share;
            public float Extra;
            public bool Seen;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class Landed
        {
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Character __instance, HitData hit, bool __runOriginal)
            {
                if (landing.Count == 0 || hit == null || __instance != Player.m_localPlayer || Combat.BleedTick) return;
                var l = landing[landing.Count - 1];
                if (l.Seen) return;
                l.Seen = true;
                // __runOriginal is false when an earlier prefix cancelled the call. The record is
                // still marked seen and Landed stays 0, so k becomes 0 and extra is dropped.
                if (__runOriginal) l.Landed = Physical(hit.m_damage);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.AddPoisonDamage))]
        private static class Venom
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance, ref float damage)
            {
                if (landing.Count == 0 || damage <= 0f || __instance != Player.m_localPlayer) return;
                landing[landing.Count - 1].Poison += damage;
                // The poison moves into the record: the call goes on with zero damage, and the
                // full amount feeds the gauge instead.
                damage = 0f;
            }
        }
    }
}
