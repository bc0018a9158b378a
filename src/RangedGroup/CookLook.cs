/*
 * Shows a burning-fuse look on a player's right-hand model while they hold a primed bomb. Cook
 * start and end cues from RangedFx reach Begin and End through listeners set in the static
 * constructor, and those keep at most one Fuse component per player id in a shared dictionary.
 * Each Fuse brightens the model's emissive materials, raises the pitch of a looping hiss and
 * strobes red near its cap. It restores the original colours when destroyed and removes itself one
 * second past its cap if no end cue arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Jotunn.Extensions;

namespace PassiveTree.RangedGroup
{
    public static class CookLook
    {
        // who → live fuse. One at a time per wielder.
        private static readonly Dictionary<long, Fuse> live
            = new Dictionary<long, Fuse>();

        /// <summary>
        /// True only while a stored fuse exists and has not been destroyed, since Unity's null
        /// comparison treats destroyed components as null.
        /// </summary>
        public static bool Has(long player) => live.TryGetValue(player, out Fuse f) && f != null;

        static CookLook()
        {
            // The static constructor runs on first access to CookLook, so these listeners exist
            // only after something touches this class.
            RangedFx.Listeners[RangedFx.Cue.CookStart] = (at, dir, size, value, who) => Begin(who, size);
            RangedFx.Listeners[RangedFx.Cue.CookEnd]   = (at, dir, size, value, who) => End(who);
        }

        private static void Begin(long who, float cap)
        {
            if (Env.Headless) return;
            // Ending first means a repeated start cue replaces the old fuse instead of stacking a
            // second one.
            End(who);
            Player p = null;
            foreach (Player q in Player.GetAllPlayers())
                if (q != null && q.GetPlayerID() == who) { p = q; break; }

            GameObject model = RangedSkills.RightHandModel(p);
            if (model == null) return;

            Fuse f = model.AddComponent<Fuse>();
            f.Born = Time.time;
            // Cap is at least half a second, so a cue with size 0 still burns for 0.5 s.
            f.Cap = Mathf.Max(0.5f, cap);
            live[who] = f;
        }

        private static void End(long who)
        {
            if (live.TryGetValue(who, out Fuse f) && f != null) UnityEngine.Object.Destroy(f);
            live.Remove(who);
        }

        private sealed class Fuse : MonoBehaviour
        {
            public float Born, Cap;
            private readonly List<Material> mats = new List<Material>();
            /// <summary>
            /// was[i] holds the emission colour mats[i] had before the fuse; the two lists stay
            /// index-aligned.
            /// </summary>
            private readonly List<Color> was = new List<Color>();
            private GameObject sparks;
            private AudioSource hiss;

            void Start()
            {
                sparks = RangedLook.Attach("vfx_Firework_Sparkler", transform, 0.4f);
                GameObject src = WaveFx.Resolve("sfx_bombdynamite_fuse");
                if (src != null)
                {
                    GameObject f = Fx.Local(src, transform.position, Quaternion.identity, transform);
                    if (f != null) { hiss = f.GetComponentInChildren<AudioSource>(); if (hiss != null) hiss.loop = true; }
                }

                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    // Particle and trail renderers are skipped so only the model's solid surfaces
                    // glow.
                    if (r is ParticleSystemRenderer || r is TrailRenderer) continue;
                    // Reading materials gives this renderer its own material instances, so the
                    // glow doesn't change other objects that share the same material.
                    foreach (Material m in r.materials)
                        if (m.HasProperty("_EmissionColor")) { mats.Add(m); was.Add(m.GetColor("_EmissionColor")); }
                }
            }

            void Update()
            {
                float age = Time.time - Born;
                // Example: a cap of 4 and an age of 1 give t 0.25, an orange glow at 0.1875 of
                // full strength and a hiss pitch of 1.1. In the last half second, flooring age ×
                // 12 switches between red and the normal glow every twelfth of a second.
                float t = Mathf.Clamp01(age / Mathf.Max(0.5f, Cap));
                // The burn climbs; the last half second is a strobe so the release reads.
                Color glow = (Cap - age) < 0.5f && Mathf.FloorToInt(age * 12f) % 2 == 0
                    ? new Color(1f, 0.15f, 0.1f) * 3f
                    : Color.Lerp(Color.black, new Color(1f, 0.55f, 0.2f), t) * 3f * t;
                for (int i = 0; i < mats.Count; i++)
                    if (mats[i] != null) mats[i].SetColor("_EmissionColor", was[i] + glow);
                if (hiss != null) hiss.pitch = Mathf.Lerp(1f, 1.4f, t);

                // Fail-safe: a started cue whose end vanished shouldn't live forever.
                if (age > Cap + 1f) UnityEngine.Object.Destroy(this);
            }

            void OnDestroy()
            {
                for (int i = 0; i < mats.Count; i++)
                    if (mats[i] != null) mats[i].SetColor("_EmissionColor", was[i]);
                // OnDestroy also runs when End destroys the component, so the sparks and hiss
                // objects are removed on every path.
                if (sparks != null) UnityEngine.Object.Destroy(sparks);
                if (hiss != null) UnityEngine.Object.Destroy(hiss.gameObject);
            }
        }
    }
}
