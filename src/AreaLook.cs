/*
 * Gives each known effect a drawn radius, resizes a live effect object to a wanted radius, and
 * measures how far its particles actually spread across the ground. Natural looks up a radius by
 * prefab name, with any "(Clone)" suffix cut off, and falls back to Unknown. Fit takes a natural
 * radius, such as one from Natural, and works out a scale from it. It rescales every particle
 * system through Spread, pushes child transforms outward, widens lights and then restarts the
 * systems. Reach reads the particles alive at that moment and returns the ground distance that
 * holds nine tenths of their summed area.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>How wide an effect looks: the radius each known effect is drawn at, fitting an effect to another radius, and measuring how far its particles spread.</summary>
    public static class AreaLook
    {
        /// <summary>The radius taken for an effect that is not known.</summary>
        public const float Unknown = 3f;

        public static float Natural(GameObject prefab)
        {
            if (prefab != null)
                return Natural(prefab.name);
            return Unknown;
        }

        public static float Natural(string name)
        {
            if (string.IsNullOrEmpty(name))
                return Unknown;
            // Instances carry "(Clone)" after the prefab name, so the text from there on is cut
            // away before the lookup: "fx_land(Clone)" finds "fx_land" and gives 1. A name that
            // starts with the suffix, at index 0, is left whole.
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone > 0)
                name = name.Substring(0, clone);
            if (!natural.TryGetValue(name, out float radius))
                return Unknown;
            return radius;
        }

        /// <summary>
        /// Unlike Natural, this matches the name exactly, so a name still ending in "(Clone)" is
        /// not known.
        /// </summary>
        internal static bool Known(string name) => !string.IsNullOrEmpty(name) && natural.ContainsKey(name);

        /// <summary>Scales an effect drawn at <paramref name="natural"/> to <paramref name="radius"/>; puffs grow no more than <paramref name="puffCap"/> when one is given. Returns the scale used.</summary>
        public static float Fit(GameObject go, float radius, float natural, float puffCap)
        {
            // A missing object is left alone and reports a scale of 1.
            if (go == null)
                return 1f;
            // The natural radius is floored at 0.1 and the ratio is held between 0.1 and 12. A
            // radius of 6 against a natural 3 gives k = 2, while 200 against 3 stops at 12.
            float k = Mathf.Clamp(radius / Mathf.Max(0.1f, natural), 0.1f, 12f);
            // With a cap of 1.5 and k = 2, sizes grow by 1.5 while speeds and shapes still grow by
            // 2. A cap of zero or below means no cap and tells Spread the effect is not dust.
            float puff = puffCap > 0f ? Mathf.Min(k, puffCap) : k;
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                Spread(ps, k, puff, puffCap > 0f);
            // Each descendant's local position is scaled and the root is skipped, so the effect
            // stays where it was placed. Offsets nested under scaled parents also end up k times
            // as far from the root.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t != go.transform)
                    t.localPosition *= k;
            }
            // Light range follows k but never changes by less than 0.3 or more than 3 times.
            foreach (Light light in go.GetComponentsInChildren<Light>(true))
                light.range *= Mathf.Clamp(k, 0.3f, 3f);
            // Particles already emitted keep their old size and speed. All are cleared, and those
            // set to play on awake are started again with the new values.
            ParticleSystem[] systems = go.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem ps in systems)
                ps.Clear(false);
            foreach (ParticleSystem ps in systems)
            {
                if (ps.main.playOnAwake && !ps.isPlaying)
                    ps.Play(false);
            }
            return k;
        }

        /// <summary>Spreads one particle system by <paramref name="k"/>, its puffs by <paramref name="puff"/>; dust also lives shorter as its puffs shrink.</summary>
        static void Spread(ParticleSystem ps, float k, float puff, bool dust)
        {
            // Module structs write through to their system, so changing these local copies changes
            // the particle system itself.
            ParticleSystem.MainModule main = ps.main;
            main.startSpeedMultiplier *= k;
            main.gravityModifierMultiplier *= k;
            if (main.startSize3D)
            {
                main.startSizeXMultiplier *= puff;
                main.startSizeYMultiplier *= puff;
                main.startSizeZMultiplier *= puff;
            }
            else
            {
                main.startSizeMultiplier *= puff;
            }
            if (dust)
                main.startLifetimeMultiplier *= Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(puff));

            ParticleSystem.ShapeModule shape = ps.shape;
            if (shape.enabled)
            {
                shape.radius *= k;
                shape.scale *= k;
                shape.position *= k;
                shape.length *= k;
                shape.donutRadius *= k;
            }

            ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
            if (velocity.enabled)
            {
                velocity.xMultiplier *= k;
                velocity.yMultiplier *= k;
                velocity.zMultiplier *= k;
                velocity.radialMultiplier *= k;
                velocity.orbitalOffsetXMultiplier *= k;
                velocity.orbitalOffsetYMultiplier *= k;
                velocity.orbitalOffsetZMultiplier *= k;
            }

            ParticleSystem.LimitVelocityOverLifetimeModule limit = ps.limitVelocityOverLifetime;
            if (limit.enabled)
            {
                limit.limitMultiplier *= k;
                limit.limitXMultiplier *= k;
                limit.limitYMultiplier *= k;
                limit.limitZMultiplier *= k;
                // When drag grows with particle velocity, it is divided by k instead of
                // multiplied. With k = 2 it halves in that case and doubles otherwise.
                // Size-dependent drag is also divided by puff squared, floored at 0.01, so a puff
                // of 2 divides it by a further 4.
                float drag = limit.multiplyDragByParticleVelocity ? 1f / k : k;
                if (limit.multiplyDragByParticleSize)
                    drag /= Mathf.Max(0.01f, puff * puff);
                limit.dragMultiplier *= drag;
            }

            ParticleSystem.ForceOverLifetimeModule force = ps.forceOverLifetime;
            if (force.enabled)
            {
                force.xMultiplier *= k;
                force.yMultiplier *= k;
                force.zMultiplier *= k;
            }

            ParticleSystem.NoiseModule noise = ps.noise;
            if (noise.enabled)
            {
                if (noise.separateAxes)
                {
                    noise.strengthXMultiplier *= k;
                    noise.strengthYMultiplier *= k;
                    noise.strengthZMultiplier *= k;
                }
                else
                {
                    noise.strengthMultiplier *= k;
                }
            }

            if (dust)
            {
                ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
                if (size.enabled)
                    size.sizeMultiplier = Mathf.Min(size.sizeMultiplier, 1f + puff);
            }
        }

        /// <summary>How far from <paramref name="centre"/> the effect's live particles reach across the ground: the distance that holds nine tenths of their area.</summary>
        public static float Reach(GameObject go, Vector3 centre)
        {
            // A missing object reaches nowhere.
            if (go == null)
                return 0f;
            List<KeyValuePair<float, float>> rings = new List<KeyValuePair<float, float>>();
            float total = 0f;
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
                // A system without an enabled renderer shows nothing and adds no area.
                if (renderer == null || !renderer.enabled)
                    continue;
                int count = ps.particleCount;
                if (count == 0)
                    continue;
                ParticleSystem.Particle[] particles = new ParticleSystem.Particle[count];
                // GetParticles returns how many it copied, which may be fewer than the count read
                // just before.
                count = ps.GetParticles(particles);
                bool local = ps.main.simulationSpace == ParticleSystemSimulationSpace.Local;
                float scale = ps.transform.lossyScale.x;
                for (int i = 0; i < count; i++)
                {
                    Vector3 at = local ? ps.transform.TransformPoint(particles[i].position) : particles[i].position;
                    // Under Hierarchy scaling the size takes the system's world x scale; other
                    // modes use the size as it is.
                    float size = particles[i].GetCurrentSize(ps) * (ps.main.scalingMode == ParticleSystemScalingMode.Hierarchy ? scale : 1f);
                    float area = size * size;
                    // Particles with no size, or lying more than 0.4 below the centre, are left
                    // out.
                    if (area <= 0f || at.y < centre.y - 0.4f)
                        continue;
                    Vector3 flat = at - centre;
                    flat.y = 0f;
                    // Each particle counts as reaching its flat distance plus half its size,
                    // weighted by its size squared. One at 3 m with size 1 gives a ring at 3.5
                    // with weight 1.
                    rings.Add(new KeyValuePair<float, float>(flat.magnitude + size * 0.5f, area));
                    total += area;
                }
            }
            if (rings.Count == 0 || total <= 0f)
                return 0f;
            // Rings are summed outward from the nearest. Areas 1, 1, 1, 7 at 1, 2, 3, 5 give a
            // total of 10, and the running sum first reaches 9 at ring 5.
            rings.Sort((a, b) => a.Key.CompareTo(b.Key));
            float sum = 0f;
            foreach (KeyValuePair<float, float> ring in rings)
            {
                sum += ring.Value;
                if (sum >= total * 0.9f)
                    return ring.Key;
            }
            // Reached only when float rounding keeps the sum under nine tenths, and then the
            // farthest ring is returned.
            return rings[rings.Count - 1].Key;
        }

        /// <summary>The radius each known effect is drawn at.</summary>
        static readonly Dictionary<string, float> natural = new Dictionary<string, float>
        {
            { "fx_dynamite_explosion", 7f },
            { "fx_siegebomb_explosion", 9f },
            { "fx_lavabomb_explosion", 6f },
            { "fx_fireball_staff_explosion", 5f },
            { "vfx_BombBlob_explode_lava", 4f },
            { "vfx_BombBlob_explode_frost", 4f },
            { "vfx_BombBlob_explode_poison", 3.4f },
            { "vfx_BombBlob_explode_poisonelite", 4f },
            { "oozebomb_explosion", 4f },
            { "fx_fenring_icenova", 7.5f },
            { "bomb_lastboss_ice_explosion", 6f },
            { "fx_goblinking_nova", 8f },
            { "vfx_GodExplosion", 10f },
            { "fx_DvergerMage_Nova_ring", 7.5f },
            { "fx_JotunWitch_LightningBolt_Explosion", 4f },
            { "fx_redlightning_burst", 4f },
            { "fx_chainlightning_hit", 1.5f },
            { "vfx_HitSparks", 1f },
            { "vfx_ghost_death", 1.5f },
            { "vfx_spawn_small", 1.5f },
            { "vfx_troll_groundslam", 5f },
            { "vfx_lox_groundslam", 5f },
            { "fx_eikthyr_stomp", 5f },
            { "fx_footstep_stone_land", 1f },
            { "fx_land", 1f },
            { "vfx_ice_destroyed", 3.8f },
            { "fx_clusterbombstaff_splinter_hit", 2f },
            { "vfx_BloodDeath", 3.9f },
            { "vfx_sledge_iron_hit", 6.4f },
            { "vfx_sledge_hit", 6.3f },
            { "fx_Fader_CorpseExplosion", 12.5f },
        };
    }
}
