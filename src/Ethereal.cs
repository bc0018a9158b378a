/*
 * Turns every projectile after the first in the local player's burst into a weaker, translucent
 * "ghost", and fans the ghosts out beside the first one. A prefix on FireProjectileBurst opens a
 * thread-static Burst and decides once whether the effect applies. A Projectile.Setup postfix
 * counts each projectile that burst creates, records the first one's velocity, and passes later
 * ones to Make and Fan. A finalizer restores the previous Burst, even on an exception, so nested
 * bursts keep separate counts. Ghosts are marked both in a weak table and in the projectile's ZDO,
 * so the UpdateVisual postfix can apply the same look to remote copies.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // A volley made of ghosts.
    //
    // Every projectile after the first in a burst the local player fires becomes an ethereal copy at a share
    // of the damage, fanned out to both sides of the first - the bow's own pellets and a skill's volley alike.
    //
    // Because it sits on FireProjectileBurst, it is not the bow's code: anything that fires a burst comes
    // through it. The damage share and the fan's step are Tunables.

    public static class Ethereal
    {
        internal const string Key = "pt.ethereal";

        /// <summary>
        /// Exists only while a burst is firing, and is null outside one or for anyone but the local
        /// player.
        /// </summary>
        [ThreadStatic] static Burst burst;
        sealed class Burst
        {
            public Attack Attack;
            /// <summary>
            /// Counts the projectiles set up in this burst; index 0 is the first, which always
            /// stays real.
            /// </summary>
            public int Index;
            /// <summary>
            /// The first projectile's velocity, used as the axis the ghosts fan around.
            /// </summary>
            public Vector3 First;
            public bool On;
        }

        // Weak: a projectile that is gone leaves the table with it.
        static readonly ConditionalWeakTable<Projectile, object> marked = new();

        // The ghost's share of the damage, and the fan's step in degrees.
        public static float DamageShare => Tunables.Of("ethereal.damage");
        public static float FanStep => Tunables.Of("ethereal.fan");

        /// <summary>
        /// True when marked locally or flagged in the ZDO; the flag is how other machines recognize
        /// a ghost.
        /// </summary>
        public static bool Is(Projectile p)
        {
            return p != null && (marked.TryGetValue(p, out _) || (p.m_nview != null && p.m_nview.IsValid() && p.m_nview.GetZDO().GetBool(Key, false)));
        }

        // Opens a burst while the local player fires one. Someone else's burst leaves the burst at null.
        // It has to open before the burst is fired, so it runs first.
        [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
        static class Volley
        {
            /// <summary>
            /// __state holds any outer burst, and the Finalizer puts it back.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Prefix(Attack __instance, out Burst __state)
            {
                __state = burst;
                burst = __instance.m_character != Player.m_localPlayer
                    ? null
                    : new Burst { Attack = __instance, On = Applies(Progress.Current?.Stats, __instance) };
            }

            static void Finalizer(Burst __state) => burst = __state;
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        static class Mark
        {
            [HarmonyPriority(Priority.High)]
            static void Postfix(Projectile __instance, Character owner, HitData hitData)
            {
                var b = burst;
                // Projectiles that ProjMods calls continuations are skipped and do not advance the
                // count.
                if (b == null || owner != Player.m_localPlayer || ProjMods.IsContinuation(__instance))
                    return;

                // The count advances even when the effect is off, and the first velocity is always
                // recorded.
                var i = b.Index++;
                if (i == 0)
                {
                    b.First = __instance.m_vel;
                    return;
                }
                if (!b.On)
                    return;

                Make(__instance, hitData);
                Fan(__instance, b.First, i);
            }
        }

        // Whether the player's stats turn a burst's extras ethereal. Decided once, where the burst is born.
        public static bool Applies(StatSet s, Attack a)
        {
            if (s == null || a == null)
                return false;
            // The GhostVolley stat is read for the subject of the attack's weapon; any value above
            // zero turns the burst's extras into ghosts.
            var subject = Subjects.Fighting(WeaponAffixes.For(a));
            return s.Get(Stat.GhostVolley, subject) > 0f;
        }

        // Whether a burst is the skill's own extras - multishot's or delayed fire's volley - and so may
        // carry an affix's thread free. The bow's ordinary volley is answered for by Applies instead.
        public static bool ExtrasFree(Attack a)
        {
            return a != null && a.m_character == Player.m_localPlayer && (Applies(Progress.Current?.Stats, a) || SkillVolleys.Is(a));
        }

        // Scales a projectile's damage by the share, once, and marks it - the projectile's own damage and the
        // hit it carries.
        public static bool Make(Projectile p, HitData hit = null)
        {
            if (p == null)
                return false;

            // Suppression comes before the marked check, so it applies even to projectiles that
            // are already ghosts.
            ProjectileAdrenaline.Suppress(p);

            // A projectile is marked once, by whichever hook sees it first.
            if (Is(p))
                return false;

            // A negative share counts as 0. A share of 0.5 halves both the projectile's damage and
            // the hit it carries.
            var share = Mathf.Max(0f, DamageShare);
            p.m_damage.Modify(share);
            hit = hit ?? p.m_originalHitData;
            if (hit != null)
                hit.m_damage.Modify(share);

            // The earlier Is check keeps this Add from running twice, since the weak table throws
            // on a duplicate key.
            marked.Add(p, null);

            // Networked, so other players draw it the same.
            if (p.m_nview != null && p.m_nview.IsValid() && p.m_nview.IsOwner())
                p.m_nview.GetZDO().Set(Key, true);

            Look(p);

            Made++;
            return true;
        }

        // How many ghosts have been made.
        public static int Made;

        static void Fan(Projectile p, Vector3 first, int i)
        {
            // A near-zero first velocity has no direction to fan around, so the ghost keeps its
            // own path.
            if (first.sqrMagnitude < 0.01f)
                return;
            // Both sides, wider with each pellet.
            var angle = FanStep * ((i + 1) / 2) * (i % 2 == 1 ? 1f : -1f);
            var turned = Quaternion.AngleAxis(angle, Vector3.up) * first;
            // Takes the turned direction but keeps the ghost's own speed.
            p.m_vel = turned.normalized * p.m_vel.magnitude;
            p.transform.rotation = Quaternion.LookRotation(p.m_vel);
        }

        // Translucent copies of whatever the projectile draws: its visual object, or else the whole of it.
        static void Look(Projectile p)
        {
            var root = p.m_visual != null ? p.m_visual : p.gameObject;
            var key = p.GetComponent<Looked>();
            // The look is applied once per visual; if the projectile's visual object changes, it
            // is applied again to the new one.
            if (key != null && key.Visual == root)
                return;
            if (key == null)
                key = p.gameObject.AddComponent<Looked>();
            key.Visual = root;
            Apply(root);
        }

        public static void Apply(GameObject root)
        {
            if (root == null)
                return;
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                if (r is MeshRenderer || r is SkinnedMeshRenderer)
                {
                    // Edits a copy of the material array and assigns it back; a material with no
                    // ghost version keeps the original.
                    var mats = r.sharedMaterials;
                    for (var i = 0; i < mats.Length; i++)
                    {
                        var g = PhantomGhosts.GhostMaterial(mats[i], 0.6f);
                        if (g != null)
                            mats[i] = g;
                    }
                    r.sharedMaterials = mats;
                    // Ghosts cast no shadows.
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
        }

        // What the look was built from, so it is applied once per visual.
        sealed class Looked : MonoBehaviour
        {
            public GameObject Visual;
        }

        // Remote copies are marked through the ZDO, so the look is applied where the projectile updates its visual.
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.UpdateVisual))]
        static class Ghostly
        {
            static void Postfix(Projectile __instance)
            {
                if (Is(__instance))
                    Look(__instance);
            }
        }
    }
}
