using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree
{
    /// <summary>
    /// Immense Shield Generator dome, for testing and for the monolith ritual.
    ///
    /// The stock shield effect is registered for the dome, and PoV/RunicDome
    /// paints runic mist and rune bands over it when the shader is available.
    ///
    /// Temporary console only:
    ///   pt_dome [radius]    create a dome around the player
    ///   pt_dome clear       remove test domes
    ///
    /// The creation ritual clears the arena.  Trees and stumps are felled, felled
    /// logs burn with blue fire and vanish, and rocks and ore veins are broken.
    /// </summary>
    public static partial class RunicDome
    {
        /// <summary>
        /// Base blue of the ward; ForceFieldMaterial scales it by 0.72 for its emission colours, so
        /// that glow stays below full strength.
        /// </summary>
        static readonly Color Blue = new Color(0.055f, 0.67f, 1f, 1f);
        /// <summary>
        /// Name given to every dome root; Clear does not search by this name but by the Pulse
        /// component each root carries.
        /// </summary>
        const string RootName = "PT_RunicDomePreview";
        /// <summary>
        /// Textures built once by EnsureTextures and shared by every dome; no dome destroys them,
        /// so later domes reuse the same instances.
        /// </summary>
        static Texture2D surfaceTexture, runeTexture, fallbackTexture;
        /// <summary>
        /// Cached reflection handle for ImageConversion.LoadImage, filled by LoadPng on first
        /// success and reused afterwards.
        /// </summary>
        static MethodInfo loadImage;

        /// <summary>pt_dome [radius] - one dome around the player, for visual inspection.</summary>
        public static string Spawn(float radius)
        {
            // The console command works only with a local character, whose position becomes the
            // dome's centre before SpawnAt moves it to the ground.
            var player = Player.m_localPlayer;
            if (player == null) return "no character";
            string error;
            // SpawnAt reports failure by returning null and filling error, which is passed
            // straight back as the console reply.
            if (SpawnAt(player.transform.position, radius, out error) == null) return error;
            return $"runic dome created around the player: radius {Mathf.Clamp(radius, 6f, 40f):0.#} m; remove with pt_dome clear";
        }

        /// <summary>
        /// Length of the idol ceremony; SpawnIdols runs its continuous camera shake for this long
        /// less 0.15 s, which is 4.65 s.
        /// </summary>
        public const float IdolCeremonySeconds = 4.8f;

        /// <summary>
        /// A dome pitched over an arbitrary spot: the stock shield effect, a
        /// collider shell and the PoV/RunicDome overlay, followed by the ritual.
        /// </summary>
        public static GameObject SpawnAt(Vector3 position, float radius, out string error, bool crimson = false)
        {
            // error stays null on every successful path; only the missing shield effect below sets
            // it.
            error = null;
            // Radius is held to 6–80 m, so a request of 3 m builds a 6 m dome and one of 120 m
            // builds an 80 m dome; every later size derives from the clamped value.
            radius = Mathf.Clamp(radius, 6f, 80f);
            var ground = position;
            // When the zone system knows a ground height for this spot the dome stands on it;
            // otherwise the given height is used unchanged.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(ground, out var height))
                ground.y = height;
            // The dome's foot is buried below the ground, so a steep bank cannot
            // show a gap under the shell.
            var buried = Mathf.Max(1.1f, radius * 0.16f);
            // Worked example: radius 10 gives buried = max(1.1, 1.6) = 1.6 m, radius 6 gives the
            // 1.1 m floor; the root, and with it every shell, sinks by that much.
            ground.y -= buried;

            // The root owns every part of the dome, so destroying it is enough to remove the whole
            // dome and trigger the cleanup components.
            var root = new GameObject(RootName);
            root.transform.position = ground;
            // Adding the buried depth back gives the true ground point; the burner, clearing,
            // idols, wall and crimson range all measure from here rather than from the sunken
            // root.
            var groundCentre = ground + Vector3.up * buried;  // ritual logic and burner at ground level

            // The collider is a generated double-sided shell.
            var collisionShell = SphereShell(radius, true);
            // A crimson dome registers its centre with a range 4 m beyond its radius, so fires
            // just outside the wall still count as inside; CrimsonMark drops the entry when the
            // root is destroyed.
            if (crimson) Crimson.Add(new KeyValuePair<Vector3, float>(groundCentre, radius + 4f));

            // The stock effect is required for any dome; fuel is passed as 0 for a crimson dome
            // and 1 otherwise.
            if (!AddVanillaShieldGeneratorDome(root, radius, crimson ? 0f : 1f))
            {
                // Both the root and the standalone collision mesh are destroyed here, because no
                // component owns that mesh yet to clean it up.
                UnityEngine.Object.Destroy(root);
                UnityEngine.Object.Destroy(collisionShell);
                if (crimson) Crimson.Remove(new KeyValuePair<Vector3, float>(groundCentre, radius + 4f));
                error = "stock shield generator ShieldDomeImageEffect not found; dome not created";
                return null;
            }

            // The collider reuses the double-sided shell, so the wall has faces from inside and
            // outside alike; it stays non-convex because a convex collider would fill the dome
            // solid.
            var collider = root.AddComponent<MeshCollider>();
            collider.cookingOptions = MeshColliderCookingOptions.None;
            collider.sharedMesh = collisionShell;
            collider.convex = false;

            // The wall component receives the ground-level centre and the clamped radius, not the
            // sunken root position.
            var wall = root.AddComponent<DomeExit.Wall>();
            wall.Center = groundCentre;
            wall.Radius = radius;

            // These stay null when the overlay is skipped; Pulse checks every mesh and material it
            // is given for null.
            Mesh paintedOuter = null, paintedInner = null;
            Material outer = null, inner = null;
            if (AddRunicPaintOverlay(root.transform, radius, out paintedOuter, out paintedInner, out outer, out inner))
                Plugin.Log?.LogInfo("[Dome] drifting clouds and runes added over the stock shield");
            // Pulse is added whether or not the overlay succeeded, since it also owns the
            // collision mesh and is the marker Clear and Standing look for.
            var pulse = root.AddComponent<Pulse>();
            pulse.Set(paintedOuter, paintedInner, collisionShell, outer, inner);

            // Each ritual step runs after the wall is up and fails on its own.
            Ritual("log burning", () => root.AddComponent<FelledTreeBurner>().Prime(groundCentre, radius + 3f));
            // The log burner was primed just before this, so logs dropped by felled trees land in
            // a range it already watches; the clearing itself runs as a coroutine and finishes
            // after SpawnAt returns.
            Ritual("clearing", () => ClearArena(groundCentre, radius));
            // Idols are parented to the root, so they go with it and Collapse can find them later
            // by their IdolRise component.
            Ritual("idols", () => SpawnIdols(root.transform, groundCentre, radius));

            // Defilement runs after the idols exist, because it recolours every renderer under the
            // root and swaps the idols' textures.
            if (crimson)
                Ritual("defilement", () =>
                {
                    // Redden runs before Idols, so Idols reads the already reddened copies and its
                    // corrupted materials start from the reddened colours.
                    Redden(root);
                    Idols(root);
                    // The mark carries the same centre that was added to Crimson, so its OnDestroy
                    // can find that entry.
                    root.AddComponent<CrimsonMark>().At = groundCentre;
                });
            // The flash sits 0.35 m above the true ground; its range is radius × 1.25 capped at
            // 26, e.g. 12.5 for radius 10 and 26 for radius 30.
            Ritual("flash", () => Monoliths.Glare(ground + Vector3.up * (buried + 0.35f), Mathf.Min(radius * 1.25f, 26f), 2.2f));
            // The root is returned while the clearing and idol rise are still running over the
            // following frames.
            return root;
        }

        /// <summary>
        /// Wraps one ritual step so an exception is logged under a key built from the step's name
        /// and the remaining steps still run.
        /// </summary>
        static void Ritual(string what, Action step)
        {
            try { step(); } catch (Exception exception) { LogOnce.Say("dome-ritual-" + what, "[Dome] " + what + " failed: " + exception, true); }
        }

        /// <summary>Teardown with no ceremony.</summary>
        public static void Remove(GameObject root)
        {
            // Immediate teardown: the shield is removed from the screen effect explicitly first,
            // since Destroy only takes effect at the end of the frame.
            if (root != null)
            {
                root.GetComponent<VanillaShieldRegistration>()?.Unregister();
                UnityEngine.Object.Destroy(root);
            }
        }

        /// <summary>Teardown with the collapse ceremony.</summary>
        public static void Retire(GameObject root)
        {
            // Retire accepts null and then does nothing.
            if (root == null) return;
            try
            {
                // Colliders go first, so the shell and the risen idols stop blocking at once even
                // if the collapse effects throw.
                foreach (var collider in root.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Dome] collider not disabled: " + e.Message); }
            // Each stage has its own try, so a failing effect never keeps the shield registered or
            // the root alive; the finally block always unregisters and destroys.
            try { Collapse(root); }
            catch (Exception e) { Plugin.Log?.LogWarning("[Dome] collapse ritual failed: " + e.Message); }
            finally
            {
                try { root.GetComponent<VanillaShieldRegistration>()?.Unregister(); }
                catch (Exception e) { Plugin.Log?.LogWarning("[Dome] shield not removed from effect: " + e.Message); }
                UnityEngine.Object.Destroy(root);
            }
        }

        /// <summary>Centres and ranges of the crimson domes still standing.</summary>
        internal static readonly System.Collections.Generic.List<KeyValuePair<Vector3, float>> Crimson = new System.Collections.Generic.List<KeyValuePair<Vector3, float>>();

        /// <summary>Whether a point lies within a crimson dome's range.</summary>
        internal static bool InCrimson(Vector3 at)
        {
            // Crimson holds centre and range pairs added by SpawnAt; the test compares horizontal
            // distance only, so height is ignored and each range acts as an upright cylinder.
            foreach (var c in Crimson)
            {
                var flat = c.Key - at;
                // Example: centre (0, 0, 0), range 14, point (10, 30, 9): the flat offset squared
                // is 100 + 81 = 181, below 196, so the point is inside.
                flat.y = 0f;
                if (flat.sqrMagnitude < c.Value * c.Value) return true;
            }
            return false;
        }

        /// <summary>
        /// Defilement: the statues' materials are swapped for copies with the
        /// embedded corrupted idol textures.  Without those textures nothing changes.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Material, Material> idolMats
            = new System.Collections.Generic.Dictionary<Material, Material>();
        /// <summary>
        /// Swaps every material whose main texture name contains StatuesThorFreya for a corrupted
        /// copy; idolMats maps each source material to its copy so a repeat source reuses it, and a
        /// copy Unity has destroyed reads as null and is rebuilt.  A dome's own reddened copy gets a
        /// dome-owned corrupted copy instead, and the reddened copy it replaces is destroyed.
        /// </summary>
        static void Idols(GameObject root)
        {
            // When Env.Headless is set no textures are loaded and the materials stay as they are.
            if (Env.Headless) return;
            var albedo = BlightLook.Load("PassiveTree.corrupted-idols.idol-albedo.png", false, null);
            var emission = BlightLook.Load("PassiveTree.corrupted-idols.idol-emission.png", false, null);
            // Only the albedo is required; a missing emission texture just leaves the copy without
            // an emission map.
            if (albedo == null) return;
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped, so fire and dust effects parented under the root
                // keep their materials.
                if (renderer is ParticleSystemRenderer) continue;
                var materials = renderer.sharedMaterials;
                var changed = false;
                for (var i = 0; i < materials.Length; i++)
                {
                    var material = materials[i];
                    // Materials without a main texture slot cannot be matched by name and are left
                    // alone.
                    if (material == null || !material.HasProperty("_MainTex")) continue;
                    var texture = material.GetTexture("_MainTex");
                    if (texture == null
                        || texture.name.IndexOf("StatuesThorFreya", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    Material corrupt;
                    var transient = material.name.StartsWith("PT_DomeCrimson_", StringComparison.Ordinal);
                    if (transient || !idolMats.TryGetValue(material, out corrupt) || corrupt == null)
                    {
                        // The copy keeps the source's shader and settings under the
                        // PT_IdolCorrupted_ prefix; only its textures and emission are changed.
                        corrupt = new Material(material) { name = (transient ? "PT_DomeIdolCorrupted_" : "PT_IdolCorrupted_") + material.name };
                        corrupt.SetTexture("_MainTex", albedo);
                        if (emission != null && corrupt.HasProperty("_EmissionMap"))
                        {
                            corrupt.SetTexture("_EmissionMap", emission);
                            // The emission keyword and realtime emissive flag are set only
                            // together with an emission map, so a shader without _EmissionMap
                            // never has emission switched on here.
                            corrupt.EnableKeyword("_EMISSION");
                            // Emission colour is white at 1.6, so the emission map shows brighter
                            // than its stored values.
                            if (corrupt.HasProperty("_EmissionColor")) corrupt.SetColor("_EmissionColor", Color.white * 1.6f);
                            corrupt.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                        }
                        if (!transient) idolMats[material] = corrupt;
                    }
                    materials[i] = corrupt;
                    if (transient) UnityEngine.Object.Destroy(material);
                    changed = true;
                }
                // The array is written back only when a slot changed; sharedMaterials hands out a
                // copy of the array, which has no effect until assigned.
                if (changed) renderer.sharedMaterials = materials;
            }
        }

        /// <summary>Every materialled surface of the dome goes the blood's colour.</summary>
        static void Redden(GameObject root)
        {
            // BlightBlood.Redden is applied to the whole root first; the loop below then recolours
            // the dome's own materials and copies of the others.
            BlightBlood.Redden(root);
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer) continue;
                var materials = renderer.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                {
                    var shared = materials[i];
                    if (shared == null) continue;
                    // Materials with a dome prefix are this dome's own runtime instances and are
                    // edited in place; any other material is copied, so the source material itself
                    // is never edited.
                    var live = shared.name.StartsWith("PT_Dome", StringComparison.Ordinal)
                        || shared.name.StartsWith("PT_RunicDome", StringComparison.Ordinal);
                    var material = live ? shared : new Material(shared);
                    // The PT_DomeCrimson_ name starts with PT_Dome, so Pulse.OnDestroy destroys
                    // the copy together with the dome.
                    if (!live) material.name = "PT_DomeCrimson_" + shared.name;
                    var set = false;
                    // Every listed colour property the shader has is passed through
                    // BlightBlood.Blood; properties the shader lacks are skipped.
                    foreach (var property in new[] { "_BaseColor", "_FogColor", "_RimColor", "_RuneColor", "_EmissionColor", "_EmisColor", "_TintColor" })
                    {
                        if (!material.HasProperty(property)) continue;
                        material.SetColor(property, BlightBlood.Blood(material.GetColor(property)));
                        set = true;
                    }
                    // _Color is changed only on the dome's own materials, so copied statue
                    // materials keep their base colour and change only in tint and emission.
                    if (live && material.HasProperty("_Color"))
                    {
                        material.SetColor("_Color", BlightBlood.Blood(material.GetColor("_Color")));
                        set = true;
                    }
                    // A copy with no matching colour property is destroyed straight away and its
                    // slot keeps the original material.
                    if (set) materials[i] = material;
                    else if (!live) UnityEngine.Object.Destroy(material);
                }
                // Written back every time, since the array came from sharedMaterials as a copy and
                // slots may now hold new materials.
                renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Registers the dome with the game's screen-space shield effect, using a disabled
        /// ShieldGenerator on a child object as the key; fails when no ShieldDomeImageEffect exists
        /// in the scene yet.
        /// </summary>
        static bool AddVanillaShieldGeneratorDome(GameObject root, float radius, float fuel)
        {
            var effect = UnityEngine.Object.FindFirstObjectByType<ShieldDomeImageEffect>();
            if (effect == null)
            {
                Plugin.Log?.LogError("[Dome] ShieldDomeImageEffect not found on the game camera");
                return false;
            }
            var key = new GameObject("PT_ShieldEffectKey");
            // The key object lives under the root, so it is destroyed along with the dome.
            key.transform.SetParent(root.transform, false);
            var generator = key.AddComponent<ShieldGenerator>();
            // Disabled, the generator gets no Update calls of its own; it serves only as the
            // identity handed to SetShieldData and later to RemoveShield.
            generator.enabled = false;
            // The static m_shieldDomeEffect field on ShieldGenerator is set by reflection to the
            // effect found here; if no such field exists, the ?. skips the assignment without
            // error.
            typeof(ShieldGenerator)
                .GetField("m_shieldDomeEffect", BindingFlags.Static | BindingFlags.NonPublic)
                ?.SetValue(null, effect);
            // The dome is registered at the sunken root position with the clamped radius and the
            // chosen fuel.
            effect.SetShieldData(generator, root.transform.position, radius, fuel, Time.time - 1000f);
            // The registration component keeps the same effect, key, radius and fuel, so it can
            // register again if the effect goes away and remove the key when the dome does.
            root.AddComponent<VanillaShieldRegistration>().Set(effect, generator, radius, fuel);
            Plugin.Log?.LogInfo("[Dome] stock Shield Generator dome registered: " +
                $"effect={effect.GetType().Name}, shader=Hidden/ShieldDomePass, radius={radius:0.###}");
            return true;
        }

        /// <summary>
        /// Adds the runic paint without installing another shield shader/material.
        ///
        /// These overlays own PoV/RunicDome material instances, and Pulse destroys
        /// only those owned runtime materials with the dome.
        /// </summary>
        static bool AddRunicPaintOverlay(Transform root, float radius,
            out Mesh outerMesh, out Mesh innerMesh, out Material outerMaterial, out Material innerMaterial)
        {
            // All outputs are cleared first, so every early return hands Pulse null meshes and
            // materials.
            outerMesh = null;
            innerMesh = null;
            outerMaterial = null;
            innerMaterial = null;
            // Textures must exist before AddShaderSurface reads surfaceTexture and
            // fallbackTexture.
            EnsureTextures();

            var runicShader = Bundles.Shader("assets/pt/shaders/runicdome.shader", "PoV/RunicDome");
            // Without a usable PoV/RunicDome shader no overlay is built at all and the stock
            // shield stands alone.
            if (runicShader == null || !runicShader.isSupported)
            {
                Plugin.Log?.LogWarning("[Dome] cloud layer skipped: PoV/RunicDome unavailable; stock shield kept");
                return false;
            }
            // The overlay shells sit just outside the collision shell: for radius 20 the outer is
            // 20.12 m and the inner 20.04 m, each then scaled by 1.001 on its child object.
            outerMesh = SphereShell(radius * 1.006f, false);
            // The inner shell is reversed, so its normals face the interior, and its vertex alpha
            // fades toward the poles.
            innerMesh = SphereShell(radius * 1.002f, false, false, true);
            // Different phase values, 0.07 and 0.53, keep the two layers from animating in step.
            var outer = AddShaderSurface(root, outerMesh, "Outer", 0.07f);
            var inner = AddShaderSurface(root, innerMesh, "Inner", 0.53f);
            outerMaterial = outer != null ? outer.sharedMaterial : null;
            innerMaterial = inner != null ? inner.sharedMaterial : null;
            // Success needs both materials; the return value only decides whether the info line is
            // logged.
            return outerMaterial != null && innerMaterial != null;
        }

        /// <summary>Removes scene test domes without touching prefabs.</summary>
        public static string Clear()
        {
            var removed = 0;
            // FindObjectsOfTypeAll also finds inactive domes, which FindObjectsByType skips.
            // Any of the creator's own components marks one of its roots.
            foreach (var pulse in Resources.FindObjectsOfTypeAll<Pulse>())
            {
                // Objects outside any scene report a null scene name; those are assets or prefabs
                // and are left untouched.
                if (pulse == null || pulse.gameObject.scene.name == null) continue; // asset, not in a scene
                removed++;
                // The topmost object of the hierarchy is destroyed, which takes the dome and fires
                // its cleanup components.
                UnityEngine.Object.Destroy(pulse.transform.root.gameObject);
            }
            return removed > 0 ? $"domes removed: {removed}" : "no test domes found";
        }

        /// <summary>Number of live domes.</summary>
        internal static int Standing()
        {
            // Unlike Clear, this count leaves out inactive domes, because FindObjectsByType skips
            // inactive objects by default.
            var standing = 0;
            foreach (var pulse in UnityEngine.Object.FindObjectsByType<Pulse>(FindObjectsSortMode.None))
                if (pulse != null) standing++;
            return standing;
        }

        /// <summary>
        /// Generated dome shell. reverse gives normals pointing into the interior and
        /// the opposite winding; doubleSided adds the back faces; fadePoles fades the
        /// vertex alpha toward the poles.
        /// </summary>
        static Mesh SphereShell(float radius, bool doubleSided, bool fadePoles = false, bool reverse = false)
        {
            // 48 rings by 72 segments with a duplicated seam column: (48 + 1) × 73 = 3577
            // vertices, so the u coordinate runs from 0 to 1 around the seam without wrapping.
            const int rings = 48, segments = 72, columns = segments + 1;
            var vertices = new Vector3[(rings + 1) * columns];
            var normals = new Vector3[vertices.Length];
            var uv = new Vector2[vertices.Length];
            var colors = new Color[vertices.Length];
            var index = 0;
            for (var ring = 0; ring <= rings; ring++)
            {
                // v runs from 0 at the top pole to 1 at the bottom; phi is the angle from the +Y
                // axis, so y = cos(phi) × radius and the ring radius is sin(phi) × radius.
                var v = ring / (float)rings;
                var phi = v * Mathf.PI;
                var y = Mathf.Cos(phi) * radius;
                var ringRadius = Mathf.Sin(phi) * radius;
                for (var segment = 0; segment <= segments; segment++)
                {
                    var u = segment / (float)segments;
                    var theta = u * Mathf.PI * 2f;
                    var normal = new Vector3(Mathf.Sin(theta) * Mathf.Sin(phi), Mathf.Cos(phi), Mathf.Cos(theta) * Mathf.Sin(phi));
                    // Each vertex is the unit normal times radius, giving a full sphere centred on
                    // the root, so its lower half lies below the root.
                    vertices[index] = new Vector3(Mathf.Sin(theta) * ringRadius, y, Mathf.Cos(theta) * ringRadius);
                    normals[index] = reverse ? -normal : normal;
                    // v is flipped so the texture's top row maps to the top pole.
                    uv[index] = new Vector2(u, 1f - v);
                    // With fadePoles, alpha is 1 wherever sin(phi) ≥ 0.31 and falls smoothly to 0
                    // at the poles; e.g. sin(phi) = 0.155 gives SmoothStep(0, 1, 0.5) = 0.5.
                    float fade = fadePoles ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Sin(phi) / 0.31f)) : 1f;
                    colors[index] = new Color(1f, 1f, 1f, fade);
                    index++;
                }
            }
            // Six indices per quad, twelve when back faces are added: 48 × 72 × 6 = 20736 indices
            // single-sided, 41472 double-sided.
            var triangles = new int[rings * segments * (doubleSided ? 12 : 6)];
            var t = 0;
            for (var ring = 0; ring < rings; ring++)
            {
                for (var segment = 0; segment < segments; segment++)
                {
                    // a and b are neighbours on one ring, c and d the same columns on the next
                    // ring down; together they form one quad.
                    var a = ring * columns + segment;
                    var b = a + 1;
                    var c = a + columns;
                    var d = c + 1;
                    if (!reverse)
                    {
                        // Default winding for outward faces; the reversed branch swaps the order
                        // so faces point into the dome.
                        triangles[t++] = a; triangles[t++] = c; triangles[t++] = b;
                        triangles[t++] = b; triangles[t++] = c; triangles[t++] = d;
                    }
                    else
                    {
                        // Same sphere topology, opposite winding: inherited uv/color data still matches.
                        triangles[t++] = b; triangles[t++] = c; triangles[t++] = a;
                        triangles[t++] = d; triangles[t++] = c; triangles[t++] = b;
                    }
                    // The extra pair repeats the quad with the opposite winding, so the mesh has a
                    // face toward both sides.
                    if (doubleSided)
                    {
                        if (!reverse)
                        {
                            triangles[t++] = b; triangles[t++] = c; triangles[t++] = a;
                            triangles[t++] = d; triangles[t++] = c; triangles[t++] = b;
                        }
                        else
                        {
                            triangles[t++] = a; triangles[t++] = c; triangles[t++] = b;
                            triangles[t++] = b; triangles[t++] = c; triangles[t++] = d;
                        }
                    }
                }
            }
            // 3577 vertices stay under the 65535 limit of the default 16-bit index format, so no
            // index format change is needed.
            var mesh = new Mesh
            {
                name = doubleSided ? "PT_DomeDoubleSidedSphere" : (reverse ? "PT_DomeInnerSphere" : "PT_DomeOuterSphere"),
                vertices = vertices,
                normals = normals,
                uv = uv,
                colors = colors,
                triangles = triangles
            };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// A recoloured copy of a forcefield material found in the world; a plain
        /// dome surface when none is found.  The source material is never changed.
        /// </summary>
        static Material ForceFieldMaterial()
        {
            // Prefers a copy of a forcefield material found in the world; otherwise RunicKinVfx
            // builds a plain surface in render queue 3000 with a translucent blue tint.
            var material = FindForceFieldMaterial();
            Material ward = material != null
                ? new Material(material) { name = "PT_RunicDome_" + material.name }
                : RunicKinVfx.DomeSurfaceMaterial(Texture2D.whiteTexture, new Color(0.055f, 0.50f, 0.72f, 0.30f), 3000);
            // Set skips any property the chosen shader lacks, so the same list works for both the
            // copied material and the plain one.
            Set(ward, "_Color", new Color(0.045f, 0.34f, 0.52f, 0.20f));
            Set(ward, "_TintColor", new Color(0.06f, 0.48f, 0.72f, 0.22f));
            Set(ward, "_EmissionColor", Blue * 0.72f);
            Set(ward, "_EmisColor", Blue * 0.72f);
            // Culling is turned off where the shader supports it, so the surface also renders seen
            // from inside.
            Set(ward, "_Cull", (float)CullMode.Off);
            ward.EnableKeyword("_EMISSION");
            return ward;
        }

        /// <summary>
        /// Finds a forcefield material.
        ///
        /// Primary: the forcefield renderers of vendor locations.  Fallback: the
        /// game's shield generator prefab.
        /// </summary>
        static Material FindForceFieldMaterial()
        {
            // Locations are searched first; one is considered only if its prefab name contains
            // Vendor, Hildir or Witch, ignoring case.
            var zoneSystem = ZoneSystem.instance;
            if (zoneSystem != null && zoneSystem.m_locations != null)
            {
                foreach (var loc in zoneSystem.m_locations)
                {
                    if (loc == null) continue;
                    // Search small vendor/shrine spaces only.
                    if (loc.m_prefabName.IndexOf("Vendor", StringComparison.OrdinalIgnoreCase) < 0 &&
                        loc.m_prefabName.IndexOf("Hildir", StringComparison.OrdinalIgnoreCase) < 0 &&
                        loc.m_prefabName.IndexOf("Witch", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    try
                    {
                        // Any failure reading a location's prefab is swallowed and the search
                        // moves on to the next location.
                        var source = GameAssets.Keep(loc.m_prefab);
                        if (source == null) continue;
                        foreach (var renderer in source.GetComponentsInChildren<MeshRenderer>(true))
                        {
                            // The first mesh renderer whose name contains ForceField and that has
                            // a material wins; the shared material itself is returned, not a copy.
                            if (renderer.name.IndexOf("ForceField", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            if (renderer.sharedMaterial != null) return renderer.sharedMaterial;
                        }
                    }
                    catch { /* inaccessible authored prefab; next location */ }
                }
            }

            var scene = ZNetScene.instance;
            // Fallback: the piece_shieldgenerator prefab from the scene registry, searched the
            // same way; the result is null when neither source has a match.
            var shieldGenerator = scene != null ? scene.GetPrefab("piece_shieldgenerator") : null;
            if (shieldGenerator != null)
            {
                var renderers = shieldGenerator.GetComponentsInChildren<MeshRenderer>(true);
                foreach (var renderer in renderers)
                {
                    if (renderer.name.IndexOf("ForceField", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (renderer.sharedMaterial != null) return renderer.sharedMaterial;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds one painted layer as a child of the root, using the runic shader when Bundles
        /// provides it and a RunicKinVfx surface with the fallback texture otherwise.
        /// </summary>
        static MeshRenderer AddShaderSurface(Transform parent, Mesh mesh, string side, float phase)
        {
            var child = new GameObject("PT_DomeShaderSurface" + side);
            child.transform.SetParent(parent, false);
            // The extra 1.001 scale lifts the layer slightly beyond the radius its mesh was built
            // with.
            child.transform.localScale = Vector3.one * 1.001f;
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = child.AddComponent<MeshRenderer>();
            // Shadows are off both ways, so the translucent shell neither darkens the arena nor
            // picks up shadows.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            var cloudShader = Bundles.Shader("assets/pt/shaders/runicdome.shader", "PoV/RunicDome");
            Material material;
            if (cloudShader != null)
            {
                // Render queue 3012 places the layer after materials at the standard transparent
                // queue of 3000.
                material = new Material(cloudShader)
                { name = "PT_DomeShaderMaterial", renderQueue = 3012 };
                // Values go through Set, so a shader build missing any of these properties still
                // receives the rest.
                Set(material, "_SurfaceTex", surfaceTexture);
                Set(material, "_BaseColor", new Color(0.010f, 0.105f, 0.180f, 1f));
                Set(material, "_FogColor", new Color(0.035f, 0.34f, 0.52f, 1f));
                Set(material, "_RimColor", new Color(0.075f, 0.62f, 0.82f, 1f));
                Set(material, "_RuneColor", new Color(0.40f, 0.92f, 1.0f, 1f));
                Set(material, "_BaseOpacity", 0.008f);
                Set(material, "_SurfaceStrength", 0.105f);
                Set(material, "_FogStrength", 0.032f);
                Set(material, "_RimStrength", 0.075f);
                Set(material, "_RimPower", 2.45f);         // glancing angles only, not every fold
                Set(material, "_RuneStrength", 0.92f);
                Set(material, "_Pulse", 0.018f);
                // In the shader branch, phase is the only value that differs between the two
                // layers.
                Set(material, "_Phase", phase);
            }
            else
            {
                // Fallback: inner alpha 0.52 and outer 0.58, with different tiling per side so the
                // two layers do not line up.
                material = RunicKinVfx.DomeSurfaceMaterial(fallbackTexture,
                    new Color(0.70f, 0.88f, 0.96f, side == "Inner" ? 0.52f : 0.58f), 3012);
                material.name = "PT_DomePaintedFallback" + side;
                material.mainTextureScale = side == "Inner" ? new Vector2(3.75f, 2.35f) : new Vector2(3.45f, 2.18f);
                material.mainTextureOffset = new Vector2(phase, phase * 0.37f);
                // Culling and depth writes are off, so the translucent layer shows from inside
                // without hiding what lies behind it.
                Set(material, "_Cull", (float)CullMode.Off);
                Set(material, "_ZWrite", 0f);
                // A fallback is allowed a gentle visible glow, but not brightness.
                Set(material, "_EmissionColor", new Color(0.018f, 0.100f, 0.150f, 1f));
                Set(material, "_EmisColor", new Color(0.018f, 0.100f, 0.150f, 1f));
                // In the fallback only the outer layer is drawn; the inner renderer exists but
                // stays disabled.
                if (side == "Inner") renderer.enabled = false;
                Plugin.Log?.LogWarning("[Dome] custom shader unavailable - painted surface runs on the vanilla " +
                    (material.shader != null ? material.shader.name : "<no shader>"));
            }
            renderer.sharedMaterial = material;
            // Logs, per side, the shader, its support, pass count, main texture and render queue
            // actually in use.
            Plugin.Log?.LogInfo($"[Dome] {side}: shader=" + (material.shader != null ? material.shader.name : "<null>") +
                $", supported={material.shader != null && material.shader.isSupported}, passes={material.passCount}, " +
                $"texture={(material.HasProperty("_MainTex") && material.mainTexture != null ? material.mainTexture.name : "<none>")}, queue={material.renderQueue}");
            return renderer;
        }

        /// <summary>
        /// Builds the textures on first access, so callers outside the dome get the same surface
        /// texture the dome uses.
        /// </summary>
        internal static Texture2D Surface { get { EnsureTextures(); return surfaceTexture; } }

        static void EnsureTextures()
        {
            // The early return needs all three textures; if any one is missing, all three are
            // built again.
            if (surfaceTexture != null && runeTexture != null && fallbackTexture != null) return;

            // The embedded fog image is the surface; a tiny plain texture stands in
            // when it is missing or cannot be decoded.
            Texture2D source = null;
            // The fog image comes from the assembly's embedded resources; a missing resource gives
            // a null stream and leads to the plain texture below.
            using (var stream = typeof(RunicDome).Assembly.GetManifestResourceStream("PassiveTree.dome.runic-fog.png"))
            {
                if (stream != null)
                {
                    var bytes = new byte[stream.Length];
                    var offset = 0;
                    // Stream.Read may return fewer bytes than asked for, so reading loops until
                    // the buffer is full or the stream ends.
                    while (offset < bytes.Length)
                    {
                        var read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read <= 0) break;
                        offset += read;
                    }
                    // The 2×2 size is only initial: LoadImage resizes the texture to the image's
                    // own dimensions. Mipmaps are requested.
                    source = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "PT_DomeSource" };
                    // A failed decode destroys the texture at once and falls through to the plain
                    // one.
                    if (!LoadPng(source, bytes))
                    {
                        UnityEngine.Object.DestroyImmediate(source);
                        source = null;
                    }
                }
            }
            if (source == null)
            {
                source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // The plain texture is a 2×2 pattern of clear and translucent blue pixels, without
                // mipmaps.
                source.SetPixels(new[] { Color.clear, new Color(.1f, .7f, 1f, .35f), new Color(.1f, .7f, 1f, .35f), Color.clear });
                source.Apply();
            }

            source.name = "PT_DomePaintedSurface";
            // Trilinear filtering and repeat wrapping let the shader tile the surface across the
            // dome.
            source.filterMode = FilterMode.Trilinear;
            source.wrapMode = TextureWrapMode.Repeat;
            source.anisoLevel = 2;
            surfaceTexture = source;

            // The rune bands and the fallback surface are derived from the source.
            var pixels = source.GetPixels32();
            var runes = new Color32[pixels.Length];
            var fallback = new Color32[pixels.Length];
            for (var i = 0; i < pixels.Length; i++)
            {
                var p = pixels[i];
                var alpha = p.a / 255f;
                // Runes come from near-white pixels: the lowest channel measures brightness, and
                // the spread between highest and lowest measures how coloured a pixel is.
                var minimum = Mathf.Min(p.r, Mathf.Min(p.g, p.b)) / 255f;
                var maximum = Mathf.Max(p.r, Mathf.Max(p.g, p.b)) / 255f;
                // colourless is 1 for grey pixels and reaches 0 once the channel spread is about
                // 0.22; e.g. a spread of 0.1 gives 1 − 0.45 = 0.55.
                var colourless = 1f - Mathf.Clamp01((maximum - minimum) * 4.5f);
                // Worked example: an opaque white pixel has minimum 1 and colourless 1, so band is
                // 1 and its rune alpha 0.58; a pure blue pixel has spread 1, so band is 0 and it
                // carries no rune.
                var band = Mathf.SmoothStep(0.84f, 0.975f, minimum) * colourless * alpha;
                runes[i] = new Color(0.18f + minimum * 0.45f, 0.52f + minimum * 0.35f,
                    0.78f + minimum * 0.22f, band * 0.58f);

                // The fallback colour runs from deep blue to mist blue with pixel alpha, then
                // toward pale cyan where a rune band is; the opaque white pixel ends with alpha
                // 0.20 + 0.28 + 0.16 = 0.64.
                var mist = Mathf.SmoothStep(0.04f, 0.88f, alpha) * (0.66f + maximum * 0.34f);
                var deep = new Color(0.030f, 0.160f, 0.250f, 1f);
                var blueMist = new Color(0.075f, 0.460f, 0.660f, 1f);
                var colour = Color.Lerp(deep, blueMist, Mathf.Clamp01(mist * 0.88f));
                colour = Color.Lerp(colour, new Color(0.38f, 0.82f, 0.92f, 1f), band * .58f);
                colour.a = Mathf.Clamp01(0.20f + mist * 0.28f + band * 0.16f);
                fallback[i] = colour;
            }
            // Both derived textures take the source's size, so they tile in step with the surface.
            runeTexture = Derived(source, runes, "PT_DomeRuneTexture");
            fallbackTexture = Derived(source, fallback, "PT_DomeFallbackSurface");
        }

        static Texture2D Derived(Texture2D source, Color32[] pixels, string name)
        {
            var texture = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true)
            { name = name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Repeat, anisoLevel = 2 };
            texture.SetPixels32(pixels);
            // Apply(true, true) builds the mip chain and releases the CPU copy, so these textures
            // cannot be read back or edited afterwards.
            texture.Apply(true, true);
            return texture;
        }

        /// <summary>
        /// ImageConversion.LoadImage is looked up by reflection across all loaded assemblies,
        /// whichever Unity module holds it; the method is cached once found.
        /// </summary>
        static bool LoadPng(Texture2D texture, byte[] bytes)
        {
            if (loadImage == null)
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var type = assembly.GetType("UnityEngine.ImageConversion");
                    var method = type != null ? type.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) }) : null;
                    if (method != null) { loadImage = method; break; }
                }
            }
            // Returns false when the method cannot be found or the decode reports failure;
            // exceptions from Invoke are not caught here.
            return loadImage != null && (bool)loadImage.Invoke(null, new object[] { texture, bytes });
        }

        /// <summary>
        /// The three Set overloads write a property only when the material exists and has it, so
        /// shaders with fewer properties are accepted without error.
        /// </summary>
        static void Set(Material material, string property, Color value)
        {
            if (material != null && material.HasProperty(property)) material.SetColor(property, value);
        }

        static void Set(Material material, string property, Texture value)
        {
            if (material != null && material.HasProperty(property)) material.SetTexture(property, value);
        }

        static void Set(Material material, string property, float value)
        {
            if (material != null && material.HasProperty(property)) material.SetFloat(property, value);
        }

        /// <summary>
        /// Sits on every dome root: it animates fallback layers, owns the dome's meshes and runtime
        /// materials, and its presence is how Clear and Standing recognise a dome.
        /// </summary>
        sealed partial class Pulse : MonoBehaviour
        {
            Mesh outerMesh, innerMesh, collisionMesh;
            Material outerMaterial, innerMaterial;
            bool fallback;
            public void Set(Mesh outer, Mesh inner, Mesh collision, Material outerMat, Material innerMat)
            {
                outerMesh = outer;
                innerMesh = inner;
                collisionMesh = collision;
                outerMaterial = outerMat;
                innerMaterial = innerMat;
                // Animation turns on only when either material came from the fallback path,
                // detected by its PT_DomePaintedFallback name prefix.
                fallback = outerMat != null && outerMat.name.StartsWith("PT_DomePaintedFallback", StringComparison.Ordinal)
                        || innerMat != null && innerMat.name.StartsWith("PT_DomePaintedFallback", StringComparison.Ordinal);
            }
            void Update()
            {
                // Update only moves texture offsets for fallback materials; shader materials are
                // left alone.
                if (!fallback) return;
                var time = Time.time;
                // Offsets grow with time: after 100 s the outer layer is at (1.0, 0.35) and the
                // inner at (−0.43, 0.59); repeat wrapping keeps the drift seamless.
                Animate(outerMaterial, new Vector2(time * 0.010f, time * 0.0035f));
                Animate(innerMaterial, new Vector2(0.37f - time * 0.008f, 0.14f + time * 0.0045f));
            }
            static void Animate(Material material, Vector2 offset)
            {
                if (material == null) return;
                material.mainTextureOffset = offset;
                // The offset is set both through mainTextureOffset and directly on _MainTex when
                // that property exists.
                if (material.HasProperty("_MainTex")) material.SetTextureOffset("_MainTex", offset);
            }
            void OnDestroy()
            {
                // Only destroy runtime surface copies owned by this scene object.
                // Separately created dome meshes are destroyed explicitly so
                // repeated tests do not leak mesh data.
                foreach (var renderer in GetComponentsInChildren<Renderer>(true))
                {
                    // Matching by prefix covers the overlay, fallback, crimson and recoloured
                    // forcefield copies, but not the PT_IdolCorrupted_ copies, which stay in
                    // idolMats for reuse.
                    foreach (var material in renderer.sharedMaterials)
                        if (material != null && (material.name.StartsWith("PT_Dome", StringComparison.Ordinal)
                            || material.name.StartsWith("PT_RunicDome", StringComparison.Ordinal)))
                            UnityEngine.Object.Destroy(material);
                }
                if (outerMesh != null) UnityEngine.Object.Destroy(outerMesh);
                if (innerMesh != null) UnityEngine.Object.Destroy(innerMesh);
                if (collisionMesh != null) UnityEngine.Object.Destroy(collisionMesh);
            }
        }

        /// <summary>Removes this dome's crimson range when the dome goes.</summary>
        sealed class CrimsonMark : MonoBehaviour
        {
            /// <summary>
            /// Set right after the component is added, to the same centre SpawnAt stored in
            /// Crimson.
            /// </summary>
            public Vector3 At;
            void OnDestroy()
            {
                // Every entry whose centre lies within 0.1 m (squared distance below 0.01) is
                // removed, so two crimson domes at one spot leave the list together.
                Crimson.RemoveAll(c => (c.Key - At).sqrMagnitude < 0.01f);
            }
        }

        // Warms the ritual's effects when the scene loads, so the first ritual
        // does not clone a cold effect.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class PrewarmIdols
        {
            /// <summary>
            /// After ZNetScene.Awake, the names of the clearing's rock and fire effects plus every
            /// idol prefab name are passed to Fx.Prewarm.
            /// </summary>
            private static void Postfix()
            {
                var warm = new System.Collections.Generic.List<string>
                {
                    "vfx_RockDestroyed_large", "vfx_Place_digg", "vfx_RockDestroyed",
                    "fx_CinderFire_Burn", "burn"
                };
                foreach (var choice in IdolChoices) warm.AddRange(choice);
                Fx.Prewarm(warm.ToArray());
            }
        }

        // The ritual finds candidates by position (Registry grids), never by a
        // whole-ground scene search, and consents per object (ZNetView).
        static readonly System.Collections.Generic.List<TreeBase> domeTrees = new System.Collections.Generic.List<TreeBase>();
        /// <summary>
        /// Reusable buffers handed to Registry.Near, one per kind of object; they are static, so
        /// every dome shares them.
        /// </summary>
        static readonly System.Collections.Generic.List<TreeLog> domeLogs = new System.Collections.Generic.List<TreeLog>();
        static readonly System.Collections.Generic.List<Destructible> domeDestructibles = new System.Collections.Generic.List<Destructible>();
        static readonly System.Collections.Generic.List<MineRock5> domeVeins = new System.Collections.Generic.List<MineRock5>();
        static readonly System.Collections.Generic.List<MineRock> domeRocks = new System.Collections.Generic.List<MineRock>();
        /// <summary>
        /// Per-frame time budget for the clearing: once 2.5 ms have passed, the coroutine yields
        /// until the next frame and restarts its stopwatch.
        /// </summary>
        const double ClearBudgetMs = 2.5;

        /// <summary>Runs the clearing as a coroutine on the scene, or at once when there is none.</summary>
        static void ClearArena(Vector3 centre, float radius)
        {
            // Without a ZNetScene to host the coroutine, the enumerator is drained on the spot and
            // the whole clearing runs within this frame.
            var steps = ClearArenaSteps(centre, radius);
            var scene = ZNetScene.instance;
            if (scene != null)
            {
                // The coroutine runs on ZNetScene, not on the dome, so it carries on even if the
                // dome is destroyed meanwhile.
                scene.StartCoroutine(steps);
                return;
            }
            while (steps.MoveNext()) { }
        }

        /// <summary>Trees, stumps, rocks and veins out of the interior, each hit consenting on its own.</summary>
        static System.Collections.IEnumerator ClearArenaSteps(Vector3 centre, float radius)
        {
            // The counters only feed the final log line; trees also counts the stumps and standing
            // wood struck below.
            var trees = 0;
            var stones = 0;
            var clock = System.Diagnostics.Stopwatch.StartNew();

            // Tree bodies: through the damage calls the tree was built to
            // answer (lumbered at a stroke), each hit consenting on its own.
            foreach (var tree in new System.Collections.Generic.List<TreeBase>(Registry.Near(Registry.Trees, domeTrees, centre, radius + 4f)))
            {
                // Objects without a valid network view are skipped; the loop walks a copy of the
                // Near result, since it can pause for frames while the shared static buffer is
                // reused.
                if (tree == null || !Live(tree.m_nview)) continue;
                var offset = tree.transform.position - centre;
                offset.y = 0f;
                // The search reaches radius + 4 m, but only trees within radius + 2.75 m
                // horizontally are struck; with radius 10 a tree 13 m out is found but left, one
                // 12.5 m out is felled.
                if (offset.sqrMagnitude > (radius + 2.75f) * (radius + 2.75f)) continue;
                // A tree at the exact centre has no outward direction, so the blow is aimed along
                // +Z.
                var outward = offset.sqrMagnitude > 0.01f ? offset.normalized : Vector3.forward;
                var hit = new HitData
                {
                    m_point = tree.transform.position + Vector3.up,
                    m_dir = (outward + Vector3.up * 0.08f).normalized,
                    m_toolTier = 100,
                    m_hitCollider = tree.GetComponentInChildren<Collider>()
                };
                // Chop damage is at least 10000 and otherwise 50 times the tree's health: health
                // 150 gives 10000, health 400 gives 20000.
                hit.m_damage.m_chop = Mathf.Max(10000f, tree.m_health * 50f);
                hit.m_damage.m_damage = 1000f;
                // Hit counts a tree when the Damage call returns without throwing, not when the
                // tree is known to have fallen.
                if (Hit(() => tree.Damage(hit))) trees++;
                // The budget is checked after each strike, so a frame overruns 2.5 ms by at most
                // one strike.
                if (clock.Elapsed.TotalMilliseconds > ClearBudgetMs) { yield return null; clock.Restart(); }
            }

            // Destructibles within radius + 3 m are the stumps and small wood pieces; the result
            // is copied for the same reason as the trees.
            foreach (var small in new System.Collections.Generic.List<Destructible>(Registry.Near(Registry.Destructibles, domeDestructibles, centre, radius + 3f)))
            {
                if (small == null || !Live(small.m_nview)) continue;
                // Anything that is also a tree body or a building piece is skipped here.
                if (small.GetComponent<TreeBase>() != null || small.GetComponent<WearNTear>() != null) continue;
                // Classification goes by lowercase prefab name: wood if it contains tree, beech,
                // birch, fir, pine or oak, stump if stump or stub; any name containing log is
                // skipped.
                var prefab = Utils.GetPrefabName(small.gameObject).ToLowerInvariant();
                var isWood = prefab.Contains("tree") || prefab.Contains("beech") || prefab.Contains("birch")
                    || prefab.Contains("fir") || prefab.Contains("pine") || prefab.Contains("oak");
                var stump = prefab.Contains("stump") || prefab.Contains("stub");
                // Logs are left to the burner; standing wood and stumps burn blue
                // and are felled.
                if (!(isWood || stump) || prefab.Contains("log")) continue;
                var offset = small.transform.position - centre;
                offset.y = 0f;
                if (offset.sqrMagnitude > (radius + 2.75f) * (radius + 2.75f)) continue;
                var died = small;
                // Blue fire is spawned unparented 0.65 m up and lasts 2.8 s; it is started before
                // the blow and, having no parent, outlives the object.
                BlueFireAt(small.transform.position + Vector3.up * 0.65f, null, 2.8f);
                var torsoOffset = small.transform.position - centre;
                torsoOffset.y = 0f;
                var torsoOutward = torsoOffset.sqrMagnitude > 0.01f ? torsoOffset.normalized : Vector3.forward;
                var torsoHit = new HitData
                {
                    m_point = small.transform.position + Vector3.up * 0.6f,
                    m_dir = (torsoOutward + Vector3.up * 0.08f).normalized,
                    m_toolTier = 100,
                    m_hitCollider = small.GetComponentInChildren<Collider>()
                };
                // Both chop and plain damage are a flat 10000 here, not scaled by health as for
                // trees.
                torsoHit.m_damage.m_chop = 10000f;
                torsoHit.m_damage.m_damage = 10000f;
                if (Hit(() => died.Damage(torsoHit))) trees++;
                if (clock.Elapsed.TotalMilliseconds > ClearBudgetMs) { yield return null; clock.Restart(); }
            }

            // Every registered vein is struck on each of its own colliders,
            // consenting per collider.
            foreach (var rock in new System.Collections.Generic.List<MineRock5>(Registry.Near(Registry.Veins, domeVeins, centre, radius + 2f)))
            {
                if (rock == null || !Live(rock.m_nview)) continue;
                var hitAny = false;
                // Every collider under the vein, active or not, is struck at the centre of its own
                // bounds.
                foreach (var collider in rock.GetComponentsInChildren<Collider>(true))
                {
                    // The view is re-checked per collider, so once the vein's network view stops
                    // being valid the remaining colliders are skipped.
                    if (collider == null || !Live(rock.m_nview)) continue;
                    var hit = RockHit(collider.bounds.center, collider, rock.m_health);
                    hitAny |= Hit(() => rock.Damage(hit));
                    if (clock.Elapsed.TotalMilliseconds > ClearBudgetMs) { yield return null; clock.Restart(); }
                }
                // A vein counts once if any of its strikes ran without throwing.
                if (hitAny) stones++;
            }

            // Treat every child collider in the same MineRock as its own damage
            // target; the root's single bounds point may be the opposite face and
            // miss entirely.
            foreach (var rock in new System.Collections.Generic.List<MineRock>(Registry.Near(Registry.Rocks, domeRocks, centre, radius + 2f)))
            {
                if (rock == null || !Live(rock.m_nview)) continue;
                // Colliders are gathered from m_areaRoot when it is set, otherwise from the rock's
                // own object.
                var root = rock.m_areaRoot != null ? rock.m_areaRoot : rock.gameObject;
                var hitAny = false;
                foreach (var collider in root.GetComponentsInChildren<Collider>(true))
                {
                    if (collider == null || !Live(rock.m_nview)) continue;
                    var hit = RockHit(collider.bounds.center, collider, rock.m_health);
                    hitAny |= Hit(() => rock.Damage(hit));
                    if (clock.Elapsed.TotalMilliseconds > ClearBudgetMs) { yield return null; clock.Restart(); }
                }
                if (hitAny) stones++;
            }

            Plugin.Log?.LogInfo($"[Dome] arena cleared: trees {trees}, rocks {stones}");
        }

        /// <summary>
        /// A network object is treated as usable only when its view exists and reports itself
        /// valid.
        /// </summary>
        static bool Live(ZNetView view) { return view != null && view.IsValid(); }

        /// <summary>
        /// Returns true when the blow ran without exception; every failure is logged under the
        /// single key dome-clear.
        /// </summary>
        static bool Hit(Action blow)
        {
            try { blow(); return true; }
            catch (Exception e) { LogOnce.Say("dome-clear", "[Dome] clearing: object not destroyed: " + e.Message, true); return false; }
        }

        /// <summary>
        /// Rock strikes point straight up at the given spot with tool tier 100 and pickaxe damage
        /// of max(10000, 50 × health); health 300 gives 15000.
        /// </summary>
        static HitData RockHit(Vector3 point, Collider collider, float health)
        {
            var hit = new HitData { m_point = point, m_dir = Vector3.up, m_toolTier = 100, m_hitCollider = collider };
            hit.m_damage.m_pickaxe = Mathf.Max(10000f, health * 50f);
            hit.m_damage.m_damage = 1000f;
            return hit;
        }

        /// <summary>
        /// Six entries alternating Thor and Freya; each entry is a list of prefab names that
        /// FirstPrefab tries in order.
        /// </summary>
        static readonly string[][] IdolChoices = new[]
        {
            new[] { "StatueThor" }, new[] { "StatueFreya" }, new[] { "StatueThor" },
            new[] { "StatueFreya" }, new[] { "StatueThor" }, new[] { "StatueFreya" },
        };

        /// <summary>
        /// Raises idols in two groups, a scattered inner set of 5 to 10 and an evenly spaced ring
        /// near the wall, then starts the rising sound and camera shake.
        /// </summary>
        static void SpawnIdols(Transform dome, Vector3 centre, float radius)
        {
            var scene = ZNetScene.instance;
            // Without a ZNetScene no prefabs can be looked up, so no idols appear.
            if (scene == null) return;
            // The seed mixes the centre with the tick count, so two domes at one spot still get
            // different layouts.
            var random = new System.Random((int)(centre.x * 7.38561e+07f) ^ (int)(centre.z * 1.9349664e+07f) ^ Environment.TickCount);
            // Next(5, 11) excludes 11, giving 5 to 10 inner idols.
            var idolCount = random.Next(5, 11);
            // Spread away from the arena centre.  Rejection sampling keeps each
            // roll unpredictable; an idol that finds no room apart from the others
            // is left out.
            var spots = new System.Collections.Generic.List<Vector3>(idolCount);
            var attempts = 0;
            // Radius 20 gives a ring from min(3.5, 4.4) = 3.5 m to 15.6 m, with idols at least
            // clamp(3.6, 2.35, 3.8) = 3.6 m apart.
            float outerRadius = radius * 0.78f;
            float innerRadius = Mathf.Min(3.5f, radius * 0.22f);
            float minimumSeparation = Mathf.Clamp(radius * 0.18f, 2.35f, 3.8f);
            // Each idol gets up to 48 random tries; the first spot far enough from every idol
            // placed so far is taken.
            for (var n = 0; n < idolCount; n++)
            {
                var placed = centre;
                var placedOK = false;
                for (var attempt = 0; attempt < 48; attempt++)
                {
                    var bearing = Range(random, 0f, Mathf.PI * 2f);
                    // Drawing the squared range uniformly and taking its root spreads spots evenly
                    // by area instead of bunching them toward the centre.
                    var range = Mathf.Sqrt(Range(random, innerRadius * innerRadius, outerRadius * outerRadius));
                    var spot = centre + new Vector3(Mathf.Sin(bearing) * range, 0f, Mathf.Cos(bearing) * range);
                    var clear = true;
                    foreach (var existing in spots)
                        if (new Vector2(existing.x - spot.x, existing.z - spot.z).sqrMagnitude < minimumSeparation * minimumSeparation)
                        { clear = false; break; }
                    if (clear)
                    {
                        float ground;
                        // The spot is moved to ground height when known; the separation test uses
                        // only x and z.
                        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(spot, out ground)) spot.y = ground;
                        placed = spot;
                        placedOK = true;
                        break;
                    }
                }
                // An idol with no clear spot after 48 tries is dropped, so fewer than the rolled
                // count may appear.
                if (!placedOK) continue;
                spots.Add(placed);
                // The variant adds a random step to the index, so neighbouring idols need not
                // alternate.
                var variant = (n + random.Next(IdolChoices.Length)) % IdolChoices.Length;
                var prefab = FirstPrefab(scene, IdolChoices[variant]);
                if (prefab == null) continue;
                var idol = MakeIdol(prefab, dome, placed, variant, random, 0.68f, 4.44f);
                if (idol == null) continue;
                // Inner idols start in order, 0.075 s apart plus up to 0.16 s of jitter, and each
                // rises over 2.25 to 2.95 s.
                var arrivalDelay = n * 0.075f + Range(random, 0f, 0.16f);
                var riseSeconds = Range(random, 2.25f, 2.95f);
                idol.GetComponent<IdolRise>().Begin(placed, arrivalDelay, riseSeconds, random.Next());
                // attempts counts idols actually created across both groups; zero means no prefab
                // or clone worked.
                attempts++;
            }

            // Outer ring: evenly spaced idols near the wall, each slightly jittered.
            var outerCount = Mathf.Clamp(Mathf.RoundToInt(radius * 0.88f), 10, 28);
            // Radius 20 gives round(17.6) = 18 ring idols, 20° apart, each jittered by up to ±3.2°
            // and placed 17.1 to 17.9 m out.
            var outerInterval = (Mathf.PI * 2f) / outerCount;
            // A random starting bearing turns the whole ring, so it does not line up with the
            // world axes.
            var outerOffset = Range(random, 0f, Mathf.PI * 2f);
            for (var n = 0; n < outerCount; n++)
            {
                var bearing = outerOffset + n * outerInterval + Range(random, -outerInterval * 0.16f, outerInterval * 0.16f);
                var range = radius * Range(random, 0.855f, 0.895f);
                var spot = centre + new Vector3(Mathf.Sin(bearing) * range, 0f, Mathf.Cos(bearing) * range);
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(spot, out var ground))
                    spot.y = ground;
                var variant = (n + random.Next(IdolChoices.Length)) % IdolChoices.Length;
                var prefab = FirstPrefab(scene, IdolChoices[variant]);
                if (prefab == null) continue;
                var idol = MakeIdol(prefab, dome, spot, variant, random, 0.72f, 3.54f);
                if (idol == null) continue;
                // Ring idols start 0.12 s in and 0.045 s apart, so with 18 of them the last begins
                // about 0.89 s in, before jitter.
                var arrivalDelay = 0.12f + n * 0.045f + Range(random, 0f, 0.18f);
                idol.GetComponent<IdolRise>().Begin(spot, arrivalDelay, Range(random, 2.3f, 3.0f), random.Next());
                attempts++;
            }

            // When nothing was created, neither the sound nor the shake starts.
            if (attempts == 0) { Plugin.Log?.LogWarning("[Dome] AncientUpgradeStation idols not found"); return; }
            StartIdolRiseSound(dome, centre);
            // The camera shake lives on the dome root, so it stops if the dome is destroyed; its
            // range is radius × 1.9, e.g. 38 m for radius 20.
            var shake = dome.gameObject.AddComponent<CamShaker>();
            shake.m_strength = 0.34f;
            shake.m_range = radius * 1.9f;
            shake.m_delay = 0.08f;
            shake.m_continous = true;
            shake.m_continousDuration = IdolCeremonySeconds - 0.15f;
        }

        /// <summary>
        /// Uniform float in [min, max) from the one System.Random, so a whole layout follows a
        /// single seed.
        /// </summary>
        static float Range(System.Random random, float min, float max)
        {
            return min + (float)random.NextDouble() * (max - min);
        }

        /// <summary>
        /// Returns the first name the scene knows, or null when it knows none.
        /// </summary>
        static GameObject FirstPrefab(ZNetScene scene, string[] names)
        {
            foreach (var name in names)
            {
                var prefab = scene.GetPrefab(name);
                if (prefab != null) return prefab;
            }
            return null;
        }

        /// <summary>
        /// Clones the prefab, strips its behaviours, gives it a random tilt, heading and size,
        /// stands its lowest point on the ground and disables its colliders until IdolRise lands
        /// it.
        /// </summary>
        static GameObject MakeIdol(GameObject source, Transform dome, Vector3 ground, int variant,
            System.Random random, float minScale = 0.68f, float maxScale = 1.48f)
        {
            GameObject clone;
            try
            {
                // A failed clone is logged and returns null, which callers treat as a skipped
                // idol.
                clone = Fx.Local(source, ground, Quaternion.identity);
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning("[Dome] idol failed to clone: " + exception.Message);
                return null;
            }
            if (clone == null) return null;
            clone.name = "PT_RunicDomeIdol_" + variant;
            // Parented with its world position kept, so the idol is destroyed together with the
            // dome.
            clone.transform.SetParent(dome, true);
            clone.transform.SetPositionAndRotation(ground,
                Quaternion.Euler(Range(random, -6f, 6f), Range(random, 0f, 360f), Range(random, -6f, 6f)));
            clone.transform.localScale = Vector3.one;

            // Strip behaviours (anything that might destroy the object), keep the mesh.
            foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour != null) UnityEngine.Object.DestroyImmediate(behaviour);
            // The MonoBehaviours were removed at once rather than at frame end, so none is left
            // when the clone is activated here; components that are not MonoBehaviours, such as
            // renderers and colliders, remain.
            clone.SetActive(true);

            Bounds bounds;
            // A clone with no active, enabled, non-particle renderer has no size to measure and is
            // discarded.
            if (!BoundsOf(clone, out bounds)) { UnityEngine.Object.Destroy(clone); return null; }
            // The power 1.55 biases sizes toward minScale: a roll of 0.5 gives 0.5^1.55 ≈ 0.34, so
            // between 0.68 and 4.44 the scale is about 1.96.
            var scale = minScale + Mathf.Pow((float)random.NextDouble(), 1.55f) * (maxScale - minScale);
            clone.transform.localScale = Vector3.one * scale;
            // Re-measure after scaling, then stand the idol on the ground.
            if (!BoundsOf(clone, out bounds)) { UnityEngine.Object.Destroy(clone); return null; }
            // After scaling, the idol is moved up or down by the gap between its lowest renderer
            // point and the ground height.
            clone.transform.position += Vector3.up * (ground.y - bounds.min.y);

            var rise = clone.AddComponent<IdolRise>();
            // Colliders are stored before being disabled, so IdolRise can turn exactly this set
            // back on at landing.
            rise.Colliders = clone.GetComponentsInChildren<Collider>(true);
            foreach (var collider in rise.Colliders)
                if (collider != null) collider.enabled = false;
            return clone;
        }

        /// <summary>
        /// Joins the world bounds of active, enabled renderers, ignoring particle renderers;
        /// returns false when none count, leaving a zero-size box at the object's position.
        /// </summary>
        static bool BoundsOf(GameObject root, out Bounds bounds)
        {
            var initialised = false;
            bounds = new Bounds(root.transform.position, Vector3.zero);
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(false))
            {
                if (renderer == null || !renderer.enabled || renderer is ParticleSystemRenderer) continue;
                if (!initialised) { bounds = renderer.bounds; initialised = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            return initialised;
        }

        /// <summary>
        /// Ground effect for an idol: the start uses vfx_Place_digg and the landing a tinted
        /// vfx_RockDestroyed_large, each falling back to vfx_RockDestroyed; landing adds a stone
        /// footstep, and RunicKinVfx bursts every time.
        /// </summary>
        static void IdolEffect(Vector3 at, bool landing)
        {
            var scene = ZNetScene.instance;
            if (scene != null)
            {
                foreach (var name in new[] { landing ? "vfx_RockDestroyed_large" : "vfx_Place_digg", "vfx_RockDestroyed" })
                {
                    var prefab = scene.GetPrefab(name);
                    if (prefab == null) continue;
                    // The heading comes from the position, so the same spot always gives the same
                    // rotation, between 0 and 360°.
                    var random = Mathf.Repeat(at.x * 17.17f + at.z * 31.31f, 360f);
                    var effect = Fx.Local(prefab, at + Vector3.up * 0.08f, Quaternion.Euler(0f, random, 0f));
                    if (effect == null) continue;
                    effect.name = "PT_ColumnGroundEffect";
                    foreach (var particles in effect.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var main = particles.main;
                        // Only landing effects are recoloured; the starting effect keeps its own
                        // colours.
                        if (!landing) continue;
                        main.startColor = new ParticleSystem.MinMaxGradient(
                            new Color(0.16f, 0.42f, 0.50f, 0.72f), new Color(0.42f, 0.86f, 1f, 0.92f));
                    }
                    UnityEngine.Object.Destroy(effect, 6f);
                    // break stops after the first prefab that spawned, so the second name is used
                    // only when the first is missing or fails.
                    break;
                }
                if (landing)
                {
                    SpawnOneShot(scene, "sfx_stonegolem_footstep", at, 3f);
                }
            }
            RunicKinVfx.ColumnBurst(at + Vector3.up * 0.18f, landing ? 16 : 9, landing ? 1.7f : 1.05f);
        }

        /// <summary>
        /// The rising sound falls back to sfx_rock_wall_crumble, is parented to the dome and is
        /// destroyed after 5.2 s, or sooner with the dome.
        /// </summary>
        static void StartIdolRiseSound(Transform dome, Vector3 centre)
        {
            var scene = ZNetScene.instance;
            if (scene == null) return;
            var prefab = scene.GetPrefab("sfx_stonegolem_wakeup") ?? scene.GetPrefab("sfx_rock_wall_crumble");
            if (prefab == null) return;
            var effect = Fx.Local(prefab, centre + Vector3.up * 0.25f, Quaternion.identity, dome);
            if (effect == null) return;
            effect.name = "PT_IdolsRisingSound";
            UnityEngine.Object.Destroy(effect, 5.2f);
        }

        /// <summary>Plain one-shot effects, for impacts.</summary>
        static void SpawnOneShot(ZNetScene scene, string name, Vector3 at, float life)
        {
            // Unparented one-shot effect, destroyed after life seconds.
            var prefab = scene != null ? scene.GetPrefab(name) : null;
            if (prefab == null) return;
            var fx = Fx.Local(prefab, at, Quaternion.identity);
            if (fx == null) return;
            fx.name = "PT_IdolStoneImpact";
            UnityEngine.Object.Destroy(fx, life);
        }

        /// <summary>A burning thing is fire: the stock prefabs tinted blue (red inside a crimson dome), a burst when none exists.</summary>
        static void BlueFireAt(Vector3 at, Transform parent, float life)
        {
            // Fire prefab choice: fx_CinderFire_Burn, then burn; with neither, only a RunicKinVfx
            // burst of 12 is shown.
            var scene = ZNetScene.instance;
            var prefab = scene != null ? scene.GetPrefab("fx_CinderFire_Burn") : null;
            if (prefab == null && scene != null) prefab = scene.GetPrefab("burn");
            if (prefab == null) { RunicKinVfx.ColumnBurst(at, 12, 1.2f); return; }
            var fire = Fx.Local(prefab, at, Quaternion.identity, parent);
            if (fire == null) return;
            fire.name = "PT_BlueTreeFire";
            // Inside a crimson range the fire goes to BlightBlood.Redden instead of the blue tint,
            // and still expires after life seconds.
            if (InCrimson(at)) { BlightBlood.Redden(fire); UnityEngine.Object.Destroy(fire, life); return; }
            foreach (var particles in fire.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particles.main;
                // Particles start between deep and bright blue; lights below turn blue at 80% of
                // their intensity.
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(0.02f, 0.35f, 1f, 0.82f),
                    new Color(0.20f, 0.92f, 1f, 1f));
            }
            foreach (var light in fire.GetComponentsInChildren<Light>(true))
            {
                light.color = new Color(0.05f, 0.55f, 1f);
                light.intensity *= 0.8f;
            }
            // A parented fire ends with its parent or after life seconds, whichever comes first.
            UnityEngine.Object.Destroy(fire, life);
        }

        /// <summary>The collapse ceremony: each idol bursts and flashes, then the stone sound plays.</summary>
        public static void Collapse(GameObject root)
        {
            // Bursts and flashes at every idol still under the root, then plays one stone sound at
            // the root; nothing is destroyed here.
            if (root == null) return;
            var count = 0;
            foreach (var idol in root.GetComponentsInChildren<IdolRise>(true))
            {
                if (idol == null) continue;
                var at = idol.transform.position + Vector3.up * 0.7f;
                Bounds bounds;
                // The effects centre on the idol's renderer bounds when it has any, otherwise 0.7
                // m above its pivot.
                if (BoundsOf(idol.gameObject, out bounds)) at = bounds.center;
                RunicKinVfx.ColumnBurst(at, 14, 1.45f);
                Monoliths.Flash(at, Quaternion.identity, 0.48f);
                // Glare is added only for every fourth idol, the first, fifth, ninth and so on,
                // since count & 3 is 0 for 0, 4 and 8.
                if ((count++ & 3) == 0) Monoliths.Glare(at, 7f, 0.55f);
            }
            var scene = ZNetScene.instance;
            if (scene != null) SpawnOneShot(scene, "sfx_stonegolem_wakeup", root.transform.position, 4f);
        }

        /// <summary>Raises an idol from below the ground, shaking, and enables its colliders on landing.</summary>
        sealed class IdolRise : MonoBehaviour
        {
            /// <summary>
            /// Set by MakeIdol; these colliders stay off until the idol lands.
            /// </summary>
            public Collider[] Colliders;
            Vector3 start, finish;
            Quaternion finalRotation;
            float beginAt, duration, phase;
            bool started, landed;

            /// <summary>
            /// Stores the final pose, then sinks the idol below it by its height plus 0.65 m, with
            /// the height at least 3 m, or 6 m when no renderer can be measured.
            /// </summary>
            public void Begin(Vector3 ground, float delay, float seconds, int seed)
            {
                finish = transform.position;
                finalRotation = transform.rotation;
                var height = 6f;
                Bounds bounds;
                if (BoundsOf(gameObject, out bounds)) height = Mathf.Max(3f, bounds.size.y);
                start = finish - Vector3.up * (height + 0.65f);
                transform.position = start;
                beginAt = Time.time + delay;
                duration = seconds;
                // phase comes from the low 16 bits of the seed, so each idol shakes out of step
                // with the others; seed bits of 1000 give 17.
                phase = (seed & 0xFFFF) * 0.017f;
            }

            void Update()
            {
                // Nothing moves before the arrival delay; the idol waits below ground.
                if (Time.time < beginAt) return;
                if (!started)
                {
                    started = true;
                    // The starting dust effect plays once, at the landing spot.
                    IdolEffect(finish, false);
                }
                var progress = Mathf.Clamp01((Time.time - beginAt) / duration);
                // Ease-out: fast at first, slow at the end; halfway through, 1 − 0.5^2.35 ≈ 0.80
                // of the rise is done.
                var eased = 1f - Mathf.Pow(1f - progress, 2.35f);
                // The tremor is full until 72% progress and fades to nothing at the end; at most
                // 0.075 m of shake and 1.05° of wobble.
                var tremor = Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(0.72f, 1f, progress));
                var amplitude = 0.075f * tremor;
                var shake = new Vector3(
                    Mathf.Sin(Time.time * 39f + phase),
                    Mathf.Sin(Time.time * 31f + phase * 1.7f) * 0.22f,
                    Mathf.Cos(Time.time * 43f + phase * 0.7f)) * amplitude;
                transform.position = Vector3.LerpUnclamped(start, finish, eased) + shake;
                transform.rotation = finalRotation * Quaternion.Euler(
                    Mathf.Sin(Time.time * 35f + phase) * 1.05f * tremor, 0f,
                    Mathf.Cos(Time.time * 33f + phase) * 1.05f * tremor);
                // Landing runs once: the exact final pose is set, colliders are enabled, the
                // landing effect plays and the component disables itself.
                if (progress < 1f || landed) return;
                landed = true;
                transform.SetPositionAndRotation(finish, finalRotation);
                foreach (var collider in Colliders)
                    if (collider != null) collider.enabled = true;
                IdolEffect(finish, true);
                enabled = false;
            }
        }

        /// <summary>
        /// Watches a range around the dome for felled logs and lights each one once, for 8 s after
        /// priming.
        /// </summary>
        sealed partial class FelledTreeBurner : MonoBehaviour
        {
            /// <summary>
            /// Instance IDs of logs already lit, so a log found again on a later scan gets no
            /// second fire.
            /// </summary>
            readonly System.Collections.Generic.HashSet<int> burning = new System.Collections.Generic.HashSet<int>();
            Vector3 centre;
            float radius, until, next;
            public void Prime(Vector3 at, float range)
            {
                centre = at;
                radius = range;
                // until marks the end of the watch; next starts at 0, so the first Update scans at
                // once.
                until = Time.time + 8f;
                // Only felled logs (TreeLog), found by position.
                foreach (var log in Registry.Near(Registry.TreeLogs, domeLogs, centre, radius))
                    Ignite(log);
            }
            void Update()
            {
                if (Time.time < next) return;
                // Scans run every 0.12 s rather than every frame.
                next = Time.time + 0.12f;
                foreach (var log in Registry.Near(Registry.TreeLogs, domeLogs, centre, radius))
                    Ignite(log);
                // After a few seconds no new logs are expected from the clearing.
                if (Time.time >= until) enabled = false;
            }
            void Ignite(TreeLog log)
            {
                if (log == null || !burning.Add(log.GetInstanceID())) return;
                // The fire is parented to the log and lasts 3.15 s, slightly longer than the 3.05
                // s before the log is removed.
                BlueFireAt(log.transform.position, log.transform, 3.15f);
                log.gameObject.AddComponent<BlueBurnedLog>().Begin(3.05f);
            }
        }

        /// <summary>
        /// Removes its log once the delay given to Begin has passed.
        /// </summary>
        sealed class BlueBurnedLog : MonoBehaviour
        {
            float vanishAt;
            public void Begin(float seconds) { vanishAt = Time.time + seconds; }
            void Update()
            {
                if (Time.time < vanishAt) return;
                var view = GetComponent<ZNetView>();
                // With a valid network view, ownership is claimed first and ZNetScene destroys the
                // log; a log without one is destroyed locally.
                if (view != null && view.IsValid()) { view.ClaimOwnership(); ZNetScene.instance?.Destroy(gameObject); }
                else UnityEngine.Object.Destroy(gameObject);
                enabled = false;
            }
        }

        /// <summary>
        /// Keeps the game's screen-space shield effect registered for this dome,
        /// re-registering when the effect appears late, and removes it when the
        /// dome is destroyed.
        /// </summary>
        sealed partial class VanillaShieldRegistration : MonoBehaviour
        {
            /// <summary>
            /// Fuel is 1 until Set supplies the dome's value.
            /// </summary>
            float fuel = 1f;
            ShieldDomeImageEffect effect;
            ShieldGenerator key;
            float radius;
            public void Set(ShieldDomeImageEffect imageEffect, ShieldGenerator shieldKey, float shieldRadius, float shieldFuel)
            {
                effect = imageEffect;
                key = shieldKey;
                radius = shieldRadius;
                fuel = shieldFuel;
            }

            void LateUpdate()
            {
                // Acts only when the effect reference is null, which Unity also reports for a
                // destroyed effect, and the key is still set; otherwise it returns at once.
                if (effect != null || key == null) return;
                effect = UnityEngine.Object.FindFirstObjectByType<ShieldDomeImageEffect>();
                if (effect == null) return;
                typeof(ShieldGenerator)
                    .GetField("m_shieldDomeEffect", BindingFlags.Static | BindingFlags.NonPublic)
                    ?.SetValue(null, effect);
                // Registers again with the stored radius and fuel at the root's current position.
                effect.SetShieldData(key, transform.position, radius, fuel, Time.time - 1000f);
            }

            public void Unregister()
            {
                // Falls back to a fresh search when the stored effect is gone.
                var known = effect != null ? effect : UnityEngine.Object.FindFirstObjectByType<ShieldDomeImageEffect>();
                if (known != null && key != null)
                {
                    try { known.RemoveShield(key); }
                    catch { /* effect may already have been torn down */ }
                }
                // Clearing the key makes later calls do nothing, including OnDestroy after Remove
                // or Retire, and stops LateUpdate from registering again.
                key = null;
            }

            /// <summary>
            /// Destroying the root by any route, Clear included, removes the shield from the
            /// effect.
            /// </summary>
            void OnDestroy() { Unregister(); }
        }
    }
}
