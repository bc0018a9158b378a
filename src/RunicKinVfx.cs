/*
 * Gives characters that carry a RunicVfxMarker a cyan rune look built from Unity particle systems.
 * Attach tags a root with the marker and its rank and starts a looping aura. Harmony patches on
 * Aoe and Projectile setup, Attack start, damage and death then check the marker and add rune
 * clouds, trails or short self-destroying bursts. Every rune system renders with one shared
 * material, copied on first use from a shaman effect prefab or built from a fallback shader, and
 * textured with a 4×4 rune atlas. Recoloured copies of other effects' materials are cached per
 * source. Reset clears both so they are rebuilt on next use.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    internal static class RunicKinVfx
    {
        static readonly Color Cyan = new Color(0.12f, 0.82f, 1f, 1f);
        static readonly Color Pale = new Color(0.72f, 0.97f, 1f, 1f);
        static readonly Color Deep = new Color(0.025f, 0.31f, 0.58f, 1f);
        static readonly Dictionary<Material, Material> tinted = new Dictionary<Material, Material>();
        static Material runeMaterial;

        public static void Attach(GameObject root, RunicKin.Rank kind)
        {
            var marker = root.GetComponent<RunicVfxMarker>() ?? root.AddComponent<RunicVfxMarker>();
            marker.Kind = kind;
            // These values fill the rate and radius parameters of CreateRunes: Brute gets emission
            // rate 1 with radius 1.2, Shaman rate 0.8 and other ranks 0.42, both with radius 0.82.
            float scale = kind == RunicKin.Rank.Brute ? 1f : kind == RunicKin.Rank.Shaman ? 0.8f : 0.42f;
            float alpha = kind == RunicKin.Rank.Brute ? 1.2f : 0.82f;
            CreateRunes(root.transform, "PT_RunicAura", true, scale, 0, alpha, 0.12f, 0.25f, 2.2f, 4.2f, 0.03f, 0.16f, false);
        }

        public static void Reset() { runeMaterial = null; tinted.Clear(); }

        /// <summary>
        /// Presence of the marker is the whole test; Hit and Death read the marker directly for
        /// rank and timing.
        /// </summary>
        static bool IsRunic(Character character) => character != null && character.GetComponent<RunicVfxMarker>() != null;

        static Material RuneMaterial()
        {
            // Built once and shared until Reset clears it.
            if (runeMaterial != null) return runeMaterial;
            // We reuse Valheim's rune particle renderer rather than inventing a look.
            Material source = null;
            var scene = ZNetScene.instance;
            var shaman = scene != null ? scene.GetPrefab("vfx_greydwarf_shaman_pray") : null;
            if (shaman != null)
                foreach (var renderer in shaman.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    if (renderer.sharedMaterial != null) { source = renderer.sharedMaterial; break; }
            // A copy is made so the edits below leave the prefab's own material untouched.
            if (source != null) runeMaterial = new Material(source);
            else
            {
                // If no listed shader is found this throws, and the exception passes out through
                // CreateRunes to whichever caller asked for runes.
                var shader = GameShaders.Find("Particles/Standard Unlit", "Legacy Shaders/Particles/Additive", "Sprites/Default");
                if (shader == null) throw new System.InvalidOperationException("не найден шейдер частиц для рун");
                runeMaterial = new Material(shader);
            }
            runeMaterial.name = "PT_RunicParticle";
            Texture2D atlas = RunicKin.LoadTexture("rune-atlas");
            runeMaterial.mainTexture = atlas;
            // Each property is set only when the shader has it, so the same calls work on the
            // copied prefab material and on the fallback shader.
            SetTexture(runeMaterial, "_MainTex", atlas);
            SetColor(runeMaterial, "_Color", Color.white);
            SetColor(runeMaterial, "_TintColor", Color.white);
            SetColor(runeMaterial, "_EmissionColor", Cyan * 2.4f);
            SetColor(runeMaterial, "_EmisColor", Cyan * 2.4f);
            RunicKin.Own(runeMaterial);
            return runeMaterial;
        }

        static Material Tinted(Material source)
        {
            if (source == null) return null;
            // A cached copy that Unity has since destroyed compares as null and is rebuilt.
            if (tinted.TryGetValue(source, out var cached) && cached != null) return cached;
            var material = new Material(source) { name = "PT_RunicVfx_" + source.name };
            SetColor(material, "_Color", Cyan);
            SetColor(material, "_TintColor", new Color(0.18f, 0.78f, 1f, 0.72f));
            SetColor(material, "_EmissionColor", Cyan * 2f);
            SetColor(material, "_EmisColor", Cyan * 2f);
            // The keyword is enabled so the emission colours set above take effect in shaders that
            // gate emission on it.
            material.EnableKeyword("_EMISSION");
            tinted[source] = material;
            RunicKin.Own(material);
            return material;
        }

        static void SetColor(Material material, string property, Color color)
        { if (material != null && material.HasProperty(property)) material.SetColor(property, color); }

        static void SetTexture(Material material, string property, Texture texture)
        { if (material != null && material.HasProperty(property)) material.SetTexture(property, texture); }

        static Gradient Fade(Color color, float peak = 0.82f)
        {
            var gradient = new Gradient();
            // Colour runs from pale through cyan at 32% of lifetime to deep blue. Alpha rises from
            // 0 to the peak by 16%, eases to 78% of the peak by 70%, then fades to 0; with the
            // default peak of 0.82 that middle key is about 0.64.
            gradient.SetKeys(
                new[] { new GradientColorKey(Pale, 0f), new GradientColorKey(color, 0.32f), new GradientColorKey(Deep, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(peak, 0.16f), new GradientAlphaKey(peak * 0.78f, 0.7f), new GradientAlphaKey(0f, 1f) });
            return gradient;
        }

        static ParticleSystem CreateRunes(Transform parent, string name, bool loop, float rate, int burst,
            float radius, float sizeMin, float sizeMax, float lifeMin, float lifeMax,
            float speedMin, float speedMax, bool circle)
        {
            var holder = new GameObject(name);
            holder.transform.SetParent(parent, false);
            var particles = holder.AddComponent<ParticleSystem>();
            var main = particles.main;
            main.loop = loop;
            // Duration is at least one second even for short lifetimes.
            main.duration = Mathf.Max(1f, lifeMax);
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startRotation = new ParticleSystem.MinMaxCurve(-Mathf.PI, Mathf.PI);
            main.startColor = new ParticleSystem.MinMaxGradient(Pale, Cyan);
            // One-shot systems size their cap from the burst; e.g. burst 27 allows 54, and any
            // burst up to 12 allows 24.
            main.maxParticles = loop ? 32 : Mathf.Max(24, burst * 2);
            // Looping runes are simulated in world space so they trail behind a moving parent;
            // one-shot systems start local, and Burst switches them to world.
            main.simulationSpace = loop ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            // One-shot systems remove their own holder once all particles are gone.
            if (!loop) main.stopAction = ParticleSystemStopAction.Destroy;
            var emission = particles.emission;
            emission.rateOverTime = loop ? rate : 0f;
            if (burst > 0)
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Max(1, burst - 3), (short)(burst + 3)) });
            var shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = circle ? ParticleSystemShapeType.Circle : ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            // With a circle shape, runes spawn only in an outer band of the rim rather than across
            // the whole disc.
            if (circle) shape.radiusThickness = 0.18f;
            var velocity = particles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            // Every rune drifts upward by a random 0.06 to 0.32 on top of its start speed.
            velocity.y = new ParticleSystem.MinMaxCurve(0.06f, 0.32f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            var rotation = particles.rotationOverLifetime;
            rotation.enabled = true;
            rotation.z = new ParticleSystem.MinMaxCurve(-0.7f, 0.7f);
            var colorOverLifetime = particles.colorOverLifetime;
            colorOverLifetime.enabled = true;
            colorOverLifetime.color = new ParticleSystem.MinMaxGradient(Fade(Cyan));
            var sheet = particles.textureSheetAnimation;
            sheet.enabled = true;
            sheet.mode = ParticleSystemAnimationMode.Grid;
            sheet.animation = ParticleSystemAnimationType.WholeSheet;
            sheet.numTilesX = 4;
            sheet.numTilesY = 4;
            sheet.cycleCount = 1;
            // With frame-over-time at zero the tile never animates, so each particle keeps the
            // random tile it started on.
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, 15f / 16f);
            var renderer = holder.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            // The shared material means every rune system changes together if RuneMaterial's
            // result is edited.
            renderer.sharedMaterial = RuneMaterial();
            particles.Play();
            return particles;
        }

        // Rune ring encircling the dome.
        internal static ParticleSystem DomeRunes(Transform parent, float radius)
        {
            // The ring sits just inside the given radius; e.g. radius 10 places runes at about
            // 9.65.
            var ring = CreateRunes(parent, "PT_DomeRunes", true, 5.5f, 0, radius * 0.965f,
                0.24f, 0.48f, 2.8f, 5.2f, 0.015f, 0.07f, true);
            // Turning the circle 90 degrees about X lays it flat in the parent's horizontal plane.
            ring.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            var shape = ring.shape;
            // This overrides the 0.18 band set in CreateRunes, giving a thinner rim.
            shape.radiusThickness = 0.035f;
            var main = ring.main;
            // Raises the looping cap of 32 so the larger ring can hold more runes.
            main.maxParticles = 48;
            return ring;
        }

        internal static void ColumnBurst(Vector3 position, int count, float radius)
        {
            Burst(position, count, radius, 0.13f, 0.32f, true);
        }

        // Emissive rune material for the dome's surfaces.
        internal static Material DomeSurfaceMaterial(Texture texture, Color tint, int queue)
        {
            // Each call returns a fresh uncached copy with its own texture and render queue.
            var material = new Material(RuneMaterial())
            { name = "PT_DomeSurfaceMaterial", mainTexture = texture };
            SetTexture(material, "_MainTex", texture);
            SetColor(material, "_Color", tint);
            SetColor(material, "_TintColor", tint);
            SetColor(material, "_EmissionColor", tint * 1.7f);
            SetColor(material, "_EmisColor", tint * 1.7f);
            material.renderQueue = queue;
            return material;
        }

        static void TintTree(GameObject root, float alpha)
        {
            foreach (var particles in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The mod's own rune systems, whose names share this prefix, are skipped so their
                // colours stay as built.
                if (particles.gameObject.name.StartsWith("PT_Runic", System.StringComparison.Ordinal)) continue;
                var main = particles.main;
                // Start colours range from a dark blue at 42% of the given alpha to a bright cyan
                // at the full alpha.
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.03f, 0.38f, 0.72f, alpha * 0.42f), new Color(0.34f, 0.94f, 1f, alpha));
                var renderer = particles.GetComponent<ParticleSystemRenderer>();
                if (renderer != null && renderer.sharedMaterial != null)
                    renderer.sharedMaterial = Tinted(renderer.sharedMaterial);
            }
            foreach (var light in root.GetComponentsInChildren<Light>(true))
            {
                light.color = Cyan;
                // Existing lights are recoloured and only brightened, never dimmed, to at least
                // 1.15.
                light.intensity = Mathf.Max(light.intensity, 1.15f);
            }
        }

        [HarmonyPatch(typeof(Aoe), "Setup")]
        static class Aoe_Setup
        {
            static void Postfix(Aoe __instance, Character owner)
            {
                DecorateArea(__instance, owner);
            }
        }

        [HarmonyPatch(typeof(Projectile), "Setup")]
        static class Projectile_Setup
        {
            static void Postfix(Projectile __instance, Character owner)
            {
                DecorateProjectile(__instance, owner);
            }
        }

        [HarmonyPatch(typeof(Attack), "Start")]
        static class Attack_Start
        {
            static void Postfix(Attack __instance, Humanoid character, bool __result)
            {
                // Runs only when the game reports that the attack actually started.
                if (__result) Cast(character, __instance.m_attackAnimation);
            }
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        static class Character_ApplyDamage
        {
            static void Postfix(Character __instance, HitData hit, bool triggerEffects)
            {
                Hit(__instance, hit, triggerEffects);
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        static class Character_OnDeath
        {
            static void Prefix(Character __instance)
            {
                // The exception is caught and reported, so a failing death effect does not
                // propagate out of the patched OnDeath.
                try { Death(__instance); }
                catch (System.Exception e) { Guard.Report("смерть: Character_OnDeath", e); }
            }
        }

        static void DecorateArea(Aoe area, Character owner)
        {
            // Only areas that already show particles of their own are decorated.
            if (!IsRunic(owner) || area == null || area.GetComponentInChildren<ParticleSystem>(true) == null) return;
            // An existing cloud means this area was already decorated, so a repeated Setup adds
            // nothing.
            if (area.transform.Find("PT_RunicCloud") != null) return;
            // Healing areas are recognised by a case-insensitive name match and get a brighter
            // tint, a ring-shaped cloud and a larger burst.
            bool heal = area.gameObject.name.IndexOf("heal", System.StringComparison.OrdinalIgnoreCase) >= 0;
            TintTree(area.gameObject, heal ? 0.72f : 0.58f);
            // E.g. an area radius of 4 gives 2.2, a radius of 8 gives 4.4 and clamps to 3.2, and
            // no radius uses 1.7.
            float radius = Mathf.Clamp(area.m_radius > 0f ? area.m_radius * 0.55f : 1.7f, 1.1f, 3.2f);
            CreateRunes(area.transform, "PT_RunicCloud", true, heal ? 5f : 7.5f, 0, radius,
                heal ? 0.22f : 0.16f, heal ? 0.48f : 0.4f, 0.8f, 2.25f, 0.08f, 0.38f, heal);
            Burst(area.transform.position + Vector3.up * 0.22f, heal ? 11 : 8, heal ? 2.4f : 1.65f, heal ? 0.22f : 0.16f, heal ? 0.52f : 0.38f, true);
        }

        static void DecorateProjectile(Projectile projectile, Character owner)
        {
            // The trail name doubles as the marker that this projectile was already decorated.
            if (!IsRunic(owner) || projectile == null || projectile.transform.Find("PT_RunicTrail") != null) return;
            TintTree(projectile.gameObject, 0.9f);
            // The tiny spawn radius keeps the trail tight around the projectile's path.
            CreateRunes(projectile.transform, "PT_RunicTrail", true, 8f, 0, 0.03f, 0.07f, 0.15f, 0.28f, 0.68f, 0f, 0.025f, false);
        }

        static void Cast(Humanoid caster, string animation)
        {
            if (!IsRunic(caster)) return;
            // A null animation name counts as empty. Heal names take precedence over throw names,
            // and any other animation gets no cast effect.
            bool heal = (animation ?? "").IndexOf("spray", System.StringComparison.OrdinalIgnoreCase) >= 0
                || (animation ?? "").IndexOf("heal", System.StringComparison.OrdinalIgnoreCase) >= 0;
            bool projectile = (animation ?? "").IndexOf("throw", System.StringComparison.OrdinalIgnoreCase) >= 0;
            if (heal)
                Burst(caster.transform.position + Vector3.up * 1.05f, 9, 1.1f, 0.18f, 0.38f, false);
            else if (projectile)
                Burst(caster.transform.position + caster.transform.forward * 0.35f + Vector3.up * 1.15f, 4, 0.42f, 0.1f, 0.2f, false);
        }

        static void Hit(Character character, HitData hit, bool triggerEffects)
        {
            var marker = character != null ? character.GetComponent<RunicVfxMarker>() : null;
            // At most one hit burst per character every 0.12 seconds, and none when effects are
            // suppressed or the character is dead.
            if (marker == null || !triggerEffects || Time.time < marker.NextHitEffect || character.IsDead()) return;
            marker.NextHitEffect = Time.time + 0.12f;
            // A zero hit point counts as missing and falls back to one unit above the character.
            Burst(hit != null && hit.m_point != Vector3.zero ? hit.m_point : character.transform.position + Vector3.up,
                marker.Kind == RunicKin.Rank.Brute ? 6 : 3, 0.46f, 0.08f, 0.18f, false);
        }

        static void Death(Character character)
        {
            var marker = character != null ? character.GetComponent<RunicVfxMarker>() : null;
            // The flag keeps the death burst to one per character even if OnDeath runs again.
            if (marker == null || marker.DeathPlayed) return;
            marker.DeathPlayed = true;
            Burst(character.transform.position + Vector3.up * 0.85f, marker.Kind == RunicKin.Rank.Brute ? 27 : 18,
                marker.Kind == RunicKin.Rank.Brute ? 1.65f : 1.15f, 0.16f, 0.4f, false);
        }

        static void Burst(Vector3 position, int count, float radius, float sizeMin, float sizeMax, bool circle)
        {
            // The root is left unparented, so the burst outlives the character or projectile that
            // spawned it.
            var root = new GameObject("PT_RunicBurstRoot") { transform = { position = position } };
            var particles = CreateRunes(root.transform, "PT_RunicBurst", false, 0f, count, radius,
                sizeMin, sizeMax, 0.45f, 1.2f, 0.25f, 1.1f, circle);
            var main = particles.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var light = root.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Cyan;
            // Light range is 2.2 times the radius, held between 2 and 6; e.g. radius 0.46 gives 2,
            // and radius 2.4 gives 5.28.
            light.range = Mathf.Clamp(radius * 2.2f, 2f, 6f);
            // Bursts of more than 10 requested runes, such as death or healing-area bursts, get
            // the brighter light.
            light.intensity = count > 10 ? 1.75f : 0.8f;
            // The root and its light go away after 1.35 seconds, just past the longest 1.2-second
            // rune lifetime.
            UnityEngine.Object.Destroy(root, 1.35f);
        }
    }
}
