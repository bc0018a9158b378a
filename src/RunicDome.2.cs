using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Splatform;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree
{
    /// <summary>
    /// Builds a force dome from the game's shield generator effect, adds a mesh collider that
    /// blocks passage, and runs an optional ceremony of clearing, burning, idols and recolouring.
    /// Textures and the found LoadImage method are cached for the whole session.
    /// </summary>
    public static class RunicDome
    {
        private const string RootName = "PT_RunicDomePreview";
        private static Texture2D surfaceTexture;
        private static Texture2D runeTexture;
        private static Texture2D fallbackTexture;
        private static MethodInfo loadImage;
        public const float IdolCeremonySeconds = 4.8f;

        public static string Spawn(float radius)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "нет персонажа";
            GameObject root = SpawnAt(player.transform.position, radius, out string error);
            if (root == null) return error;
            return $"рунный купол создан вокруг игрока: радиус {Mathf.Clamp(radius, 6f, 40f):0.#} м; убрать — pt_dome clear";
        }

        public static GameObject SpawnAt(Vector3 position, float radius, out string error, bool crimson = false)
        {
            error = null;
            // Radius is held to 6..80 m before anything uses it, so meshes, wall, clearing and
            // idols all see the same value.
            radius = Mathf.Clamp(radius, 6f, 80f);
            Vector3 ground = position;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(ground, out float height)) ground.y = height;
            // The root sits below the ground so the dome rises from the terrain like a hump. For
            // example, radius 20 buries it 3.2 m, while radius 6 gives 0.96 m and is lifted to the
            // 1.1 m minimum.
            float buried = Mathf.Max(1.1f, radius * 0.16f);
            ground.y -= buried;

            GameObject root = new GameObject(RootName);
            root.transform.position = ground;
            // This is the true ground point at the dome centre. Everything placed inside the dome
            // is measured from here, not from the buried root.
            Vector3 groundCentre = ground + Vector3.up * buried;

            // Корень всё равно опускается, поэтому купол начинается под поверхностью, как горб.
            Mesh colliderMesh = SphereShell(radius, true, false, false);
            // The crimson area reaches 4 m past the dome, so fires lit just outside the wall,
            // where clearing reaches radius + 2.75 m, are still reddened. The entry is registered
            // before the ceremony steps that call InCrimson.
            if (crimson) Crimson.Add(new KeyValuePair<Vector3, float>(groundCentre, radius + 4f));
            // A crimson dome passes fuel 0 to the shield effect and a blue dome passes 1. If no
            // effect is found, the root and the collider mesh are both destroyed and no dome
            // exists.
            if (!AddVanillaShieldGeneratorDome(root, radius, crimson ? 0f : 1f))
            {
                UnityEngine.Object.Destroy(root);
                UnityEngine.Object.Destroy(colliderMesh);
                error = "не найден штатный ShieldDomeImageEffect генератора щита; купол не создан";
                return null;
            }

            MeshCollider collider = root.AddComponent<MeshCollider>();
            // The collider must be non-convex so that the inside stays walkable while the shell
            // itself blocks passage.
            collider.cookingOptions = MeshColliderCookingOptions.None;
            collider.sharedMesh = colliderMesh;
            collider.convex = false;
            // The wall component is given the ground centre, not the buried root position.
            var wall = root.AddComponent<DomeExit.Wall>();
            wall.Center = groundCentre;
            wall.Radius = radius;

            Mesh runeOuterMesh = null, runeInnerMesh = null;
            Material runeOuter = null, runeInner = null;
            if (AddRunicPaintOverlay(root.transform, radius, out runeOuterMesh,
                out runeInnerMesh, out runeOuter, out runeInner))
                Plugin.Log?.LogInfo("[Купол] поверх штатного щита добавлены плывущие облака и руны");

            // Pulse owns the rune meshes, the collider mesh and the materials, and destroys them
            // when the root goes. The rune arguments stay null if the overlay was skipped.
            root.AddComponent<Pulse>().Set(runeOuterMesh, runeInnerMesh, colliderMesh, runeOuter, runeInner);
            // Logs are primed 3 m past the radius so trunks falling outward from the clearing
            // still burn. The burner comes before the clearing so it already watches the area when
            // trees fall.
            Ritual("сжигание брёвен", () => root.AddComponent<FelledTreeBurner>().Prime(
                groundCentre, radius + 3f));
            Ritual("расчистка", () => ClearArena(groundCentre, radius));
            Ritual("идолы", () => SpawnIdols(root.transform, groundCentre, radius));
            // Recolouring runs after the idols exist, because Redden and Idols only touch
            // renderers that are already under the root.
            if (crimson)
                Ritual("осквернение", () =>
                {
                    Redden(root);
                    Idols(root);
                    root.AddComponent<CrimsonMark>().At = groundCentre;
                });
            // The glare sits 0.35 m above true ground, and its size grows with the radius up to a
            // cap. For example, radius 16 gives 20 and radius 40 gives 26.
            Ritual("вспышка", () => Monoliths.Glare(ground + Vector3.up * (buried + 0.35f),
                Mathf.Min(radius * 1.25f, 26f), 2.2f));
            return root;
        }

        // Церемония необязательна: крах одного шага не отменяет уже прошедший вход и коллайдер.
        private static void Ritual(string what, Action step)
        {
            try { step(); }
            catch (Exception e) { LogOnce.Say("dome-ritual-" + what, $"[Купол] {what} сорвалась: {e}", true); }
        }

        // Тихое снятие (обновление щита на месте): без ритуала обрушения
        public static void Remove(GameObject root)
        {
            if (root == null) return;
            // Unregistering first removes the shield from the shared image effect. Destroy only
            // takes effect at the end of the frame, and OnDestroy unregisters again harmlessly.
            root.GetComponent<VanillaShieldRegistration>()?.Unregister();
            UnityEngine.Object.Destroy(root);
        }

        /// <summary>
        /// Collapses a dome with effects. The root is always destroyed and unregistered, even if
        /// the effects throw.
        /// </summary>
        public static void Retire(GameObject root)
        {
            if (root == null) return;
            // Сначала перекрываем путь: пока рушится строка, внутрь нельзя войти через старый корпус.
            try
            {
                foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
                    collider.enabled = false;
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Купол] коллайдер не выключен: " + e.Message); }
            // Collapse reads idol positions, so it must run before the root is destroyed.
            try { Collapse(root); }
            catch (Exception e) { Plugin.Log?.LogWarning("[Купол] ритуал обрушения сорвался: " + e.Message); }
            finally { try { root.GetComponent<VanillaShieldRegistration>()?.Unregister(); }
                    catch (Exception e) { Plugin.Log?.LogWarning("[Купол] щит не снят с эффекта: " + e.Message); }
                    UnityEngine.Object.Destroy(root); }
        }

        /// <summary>
        /// Checks a flat distance on the XZ plane against each crimson mark's reach, so height does
        /// not matter. An empty list always gives false.
        /// </summary>
        internal static bool InCrimson(Vector3 at)
        {
            foreach (KeyValuePair<Vector3, float> mark in Crimson)
            {
                Vector3 across = mark.Key - at; across.y = 0f;
                // Squared distances avoid a square root. The test is strict, so a point exactly on
                // the edge is outside.
                if (across.sqrMagnitude < mark.Value * mark.Value) return true;
            }
            return false;
        }

        // Keeps the original idol silhouettes and physical assets; only the rune surface becomes crimson.
        // The carved lines remain visible through a pale stone emission, making them “written in blood”.
        static readonly System.Collections.Generic.Dictionary<Material, Material> idolMats
            = new System.Collections.Generic.Dictionary<Material, Material>();
        /// <summary>
        /// Swaps the albedo of Thor/Freya statue materials for the corrupted texture. Headless
        /// servers skip it because nothing is drawn there.
        /// </summary>
        private static void Idols(GameObject root)
        {
            if (Env.Headless) return;
            Texture2D fresh = BlightLook.Load("PassiveTree.corrupted-idols.idol-albedo.png", false, null);
            Texture2D fresh2 = BlightLook.Load("PassiveTree.corrupted-idols.idol-emission.png", false, null);
            // Without the albedo nothing is changed. A missing emission map only drops the glow.
            if (fresh == null) return;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer) continue;
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    if (material == null || !material.HasProperty("_MainTex")) continue;
                    Texture source = material.GetTexture("_MainTex");
                    // Only materials whose main texture name contains StatuesThorFreya are
                    // recoloured, so the rune spheres and effects keep their own look.
                    if (source == null || source.name.IndexOf("StatuesThorFreya",
                        StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // One clone is kept per source material for the whole session, so repeated
                    // crimson domes share it instead of piling up copies. A destroyed clone
                    // compares as null and is rebuilt.
                    if (!idolMats.TryGetValue(material, out Material clone) || clone == null)
                    {
                        clone = new Material(material) { name = "PT_IdolCorrupted_" + material.name };
                        clone.SetTexture("_MainTex", fresh);
                        if (fresh2 != null && clone.HasProperty("_EmissionMap"))
                        {
                            clone.SetTexture("_EmissionMap", fresh2);
                            clone.EnableKeyword("_EMISSION");
                            if (clone.HasProperty("_EmissionColor"))
                                clone.SetColor("_EmissionColor", Color.white * 1.6f);
                            clone.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                        }
                        idolMats[material] = clone;
                    }
                    materials[i] = clone; changed = true;
                }
                // Writing sharedMaterials back is required, because the array returned by the
                // getter is a copy.
                if (changed) renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Reddens the dome's own materials in place and clones any foreign material, so shared
        /// game assets are never tinted.
        /// </summary>
        private static void Redden(GameObject root)
        {
            BlightBlood.Redden(root);
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer) continue;
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material source = materials[i];
                    if (source == null) continue;
                    // Собственные сферы купола: меняется их общий клон, не синий Shield Generator.
                    bool local = source.name.StartsWith("PT_Dome", StringComparison.Ordinal)
                        || source.name.StartsWith("PT_RunicDome", StringComparison.Ordinal);
                    // Foreign materials are cloned under a PT_Dome prefix. Pulse.OnDestroy then
                    // removes them along with the dome's own materials.
                    Material material = local ? source : new Material(source)
                    {
                        name = "PT_DomeCrimson_" + source.name
                    };
                    bool painted = false;
                    foreach (string colour in new[] { "_BaseColor", "_FogColor", "_RimColor",
                        "_RuneColor", "_EmissionColor", "_EmisColor", "_TintColor" })
                    {
                        if (!material.HasProperty(colour)) continue;
                        material.SetColor(colour, BlightBlood.Blood(material.GetColor(colour)));
                        painted = true;
                    }
                    // _Color is only touched on the dome's own materials. Foreign materials may
                    // use it as a plain albedo.
                    if (local && material.HasProperty("_Color"))
                    {
                        material.SetColor("_Color",
                            BlightBlood.Blood(material.GetColor("_Color")));
                        painted = true;
                    }
                    // A clone that received no colour is destroyed at once, and the renderer keeps
                    // the original material.
                    if (painted) materials[i] = material;
                    else if (!local) UnityEngine.Object.Destroy(material);
                }
                renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Registers a disabled ShieldGenerator child as the key under which the camera's shield
        /// effect draws this dome. Returns false when no effect exists, for example in a headless
        /// run.
        /// </summary>
        private static bool AddVanillaShieldGeneratorDome(GameObject root, float radius, float fuel)
        {
            ShieldDomeImageEffect effect = UnityEngine.Object.FindFirstObjectByType<ShieldDomeImageEffect>();
            if (effect == null)
            {
                Plugin.Log?.LogError("[Купол] ShieldDomeImageEffect не найден на игровой камере");
                return false;
            }

            // Регистрируем отдельный внутренний ключ как фиктивный генератор; щит будет зеркалить наш купол.
            var shieldKeyObject = new GameObject("PT_ShieldEffectKey");
            shieldKeyObject.transform.SetParent(root.transform, false);
            var shield = shieldKeyObject.AddComponent<ShieldGenerator>();
            // The generator is disabled so its own Update never runs. It exists only as a
            // dictionary key for the effect.
            shield.enabled = false;
            // The private static effect field on ShieldGenerator is pointed at the found effect.
            // If the field is renamed the lookup yields null and the step is skipped silently.
            typeof(ShieldGenerator)
                .GetField("m_shieldDomeEffect", BindingFlags.Static | BindingFlags.NonPublic)
                ?.SetValue(null, effect);
            // The registration time is 1000 s in the past, and it is always passed as such.
            effect.SetShieldData(shield, root.transform.position, radius, fuel,
                Time.time - 1000f);

            var registration = root.AddComponent<VanillaShieldRegistration>();
            registration.Set(effect, shield, radius, fuel);
            Plugin.Log?.LogInfo("[Купол] зарегистрирован штатный Shield Generator dome: "
                + $"effect={effect.GetType().Name}, shader=Hidden/ShieldDomePass, " +
                $"radius={radius:0.###}");
            return true;
        }

        /// <summary>
        /// Adds two rune spheres slightly outside the collider shell. Returns true only if both
        /// surfaces got a material. The out values stay null when the custom shader is missing.
        /// </summary>
        private static bool AddRunicPaintOverlay(Transform root, float radius,
            out Mesh outerMesh, out Mesh innerMesh, out Material outerMaterial, out Material innerMaterial)
        {
            outerMesh = null; innerMesh = null; outerMaterial = null; innerMaterial = null;
            EnsureTextures();
            // Только свои шейдеры: ванильно-похожего фоллбэка больше нет
            Shader shader = Bundles.Shader("assets/pt/shaders/runicdome.shader", "PoV/RunicDome");
            // Without a supported custom shader the overlay is skipped, and only the shield effect
            // and the collider remain.
            if (shader == null || !shader.isSupported)
            {
                Plugin.Log?.LogWarning("[Купол] слой облаков пропущен: PoV/RunicDome недоступен; штатный щит сохранён");
                return false;
            }

            // The offsets of 1.006 and 1.002, plus the 1.001 child scale, keep the three shells
            // from z-fighting each other and the collider mesh. The inner sphere is reversed so it
            // is seen from inside.
            outerMesh = SphereShell(radius * 1.006f, false, false, false);
            innerMesh = SphereShell(radius * 1.002f, false, false, true);
            MeshRenderer outer = AddShaderSurface(root, outerMesh, "Outer", 0.07f);
            MeshRenderer inner = AddShaderSurface(root, innerMesh, "Inner", 0.53f);
            outerMaterial = outer != null ? outer.sharedMaterial : null;
            innerMaterial = inner != null ? inner.sharedMaterial : null;
            return outerMaterial != null && innerMaterial != null;
        }

        /// <summary>
        /// Destroys the whole hierarchy of every dome found by its Pulse. This is a plain Destroy,
        /// with no unregistration call and no collapse effects.
        /// </summary>
        public static string Clear()
        {
            int removed = 0;
            foreach (Pulse pulse in Resources.FindObjectsOfTypeAll<Pulse>())
                if (pulse != null && pulse.gameObject.scene.name != null)
                {
                    removed++;
                    UnityEngine.Object.Destroy(pulse.transform.root.gameObject);
                }
            if (removed <= 0) return "пробных куполов не найдено";
            return $"убрано куполов: {removed}";
        }

        /// <summary>
        /// Counts only active domes, because FindObjectsByType ignores inactive objects.
        /// </summary>
        internal static int Standing()
        {
            int standing = 0;
            foreach (Pulse pulse in UnityEngine.Object.FindObjectsByType<Pulse>(FindObjectsSortMode.None))
                if (pulse != null) standing++;
            return standing;
        }

        /// <summary>
        /// Builds a UV sphere with 48 stacks and 72 slices. That is 49 × 73 = 3577 vertices,
        /// because the seam and the poles are duplicated so the UVs can wrap. The index count is 48
        /// × 72 × 6 = 20736, doubled to 41472 when double-sided.
        /// </summary>
        private static Mesh SphereShell(float radius, bool doubleSided,
            bool fadePoles = false, bool reverse = false)
        {
            const int stacks = 48, slices = 72;
            Vector3[] vertices = new Vector3[(stacks + 1) * (slices + 1)];
            Vector3[] normals = new Vector3[vertices.Length];
            Vector2[] uvs = new Vector2[vertices.Length];
            Color[] colors = new Color[vertices.Length];

            int vertex = 0;
            for (int stack = 0; stack <= stacks; stack++)
            {
                float v = stack / (float)stacks;
                float latitude = v * Mathf.PI;
                // Latitude 0 is the top pole (+Y) and π is the bottom pole. V is flipped so the
                // texture runs upright from top to bottom.
                float y = Mathf.Cos(latitude) * radius;
                float ringRadius = Mathf.Sin(latitude) * radius;

                for (int slice = 0; slice <= slices; slice++)
                {
                    float u = slice / (float)slices;
                    float longitude = u * Mathf.PI * 2f;
                    Vector3 normal = new Vector3(
                        Mathf.Sin(longitude) * Mathf.Sin(latitude),
                        Mathf.Cos(latitude),
                        Mathf.Cos(longitude) * Mathf.Sin(latitude));
                    vertices[vertex] = new Vector3(Mathf.Sin(longitude) * ringRadius, y,
                        Mathf.Cos(longitude) * ringRadius);
                    normals[vertex] = reverse ? -normal : normal;
                    uvs[vertex] = new Vector2(u, 1f - v);
                    // Alpha fades toward the poles where sin(latitude) is below 0.31, which is
                    // about 18° from a pole. All current callers pass false, so alpha is 1.
                    float centreEdge = fadePoles ? Mathf.SmoothStep(0f, 1f,
                        Mathf.Clamp01(Mathf.Sin(latitude) / 0.31f)) : 1f;
                    colors[vertex] = new Color(1f, 1f, 1f, centreEdge);
                    vertex++;
                }
            }

            int[] triangles = new int[stacks * slices * (doubleSided ? 12 : 6)];
            int index = 0;
            for (int stack = 0; stack < stacks; stack++)
            {
                for (int slice = 0; slice < slices; slice++)
                {
                    // A and b lie on the current ring, and c and d lie on the next ring. The seam
                    // column slices+1 exists so b and d never wrap around.
                    int a = stack * (slices + 1) + slice;
                    int b = a + 1;
                    int c = a + slices + 1;
                    int d = c + 1;
                    if (!reverse)
                    {
                        triangles[index++] = a; triangles[index++] = c; triangles[index++] = b;
                        triangles[index++] = b; triangles[index++] = c; triangles[index++] = d;
                    }
                    else
                    {
                        triangles[index++] = b; triangles[index++] = c; triangles[index++] = a;
                        triangles[index++] = d; triangles[index++] = c; triangles[index++] = b;
                    }
                    // Double-sided meshes add the opposite winding, so the collider blocks from
                    // both inside and outside.
                    if (doubleSided)
                    {
                        if (!reverse)
                        {
                            triangles[index++] = b; triangles[index++] = c; triangles[index++] = a;
                            triangles[index++] = d; triangles[index++] = c; triangles[index++] = b;
                        }
                        else
                        {
                            triangles[index++] = a; triangles[index++] = c; triangles[index++] = b;
                            triangles[index++] = b; triangles[index++] = c; triangles[index++] = d;
                        }
                    }
                }
            }

            Mesh mesh = new Mesh
            {
                name = doubleSided ? "PT_DomeDoubleSidedSphere" :
                    reverse ? "PT_DomeInnerSphere" : "PT_DomeOuterSphere",
                vertices = vertices,
                normals = normals,
                uv = uvs,
                colors = colors,
                triangles = triangles
            };
            // Bounds must be recomputed after assigning vertices, otherwise culling and collider
            // cooking use stale bounds.
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Clones a force-field material found in game locations or in the shield generator,
        /// otherwise builds a plain surface. It then forces a blue tint and turns off culling.
        /// </summary>
        private static Material ForceFieldMaterial()
        {
            Material source = FindForceFieldMaterial();
            Material material;
            if (source != null)
                material = new Material(source)
                {
                    name = "PT_RunicDome_" + source.name
                };
            else
                material = RunicKinVfx.DomeSurfaceMaterial(Texture2D.whiteTexture,
                    new Color(0.055f, 0.5f, 0.72f, 0.3f), 3000);

            Set(material, "_Color", new Color(0.045f, 0.34f, 0.52f, 0.2f));
            Set(material, "_TintColor", new Color(0.06f, 0.48f, 0.72f, 0.22f));
            Set(material, "_EmissionColor", Blue * 0.72f);
            Set(material, "_EmisColor", Blue * 0.72f);
            Set(material, "_Cull", 0f);
            material.EnableKeyword("_EMISSION");
            return material;
        }

        private static Material FindForceFieldMaterial()
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones != null && zones.m_locations != null)
            {
                foreach (ZoneSystem.ZoneLocation location in zones.m_locations)
                {
                    if (location == null) continue;
                    // Only vendor, Hildir and witch locations are searched for a renderer named
                    // ForceField. Errors from loading a location are swallowed so the next
                    // location is tried.
                    if (location.m_prefabName.IndexOf("Vendor",
                        StringComparison.OrdinalIgnoreCase) < 0 &&
                        location.m_prefabName.IndexOf("Hildir",
                            StringComparison.OrdinalIgnoreCase) < 0 &&
                        location.m_prefabName.IndexOf("Witch",
                            StringComparison.OrdinalIgnoreCase) < 0) continue;

                    try
                    {
                        GameObject prefab = GameAssets.Keep<GameObject>(location.m_prefab);
                        if (prefab == null) continue;
                        foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
                            if (renderer.name.IndexOf("ForceField",
                                StringComparison.OrdinalIgnoreCase) >= 0 && renderer.sharedMaterial != null)
                                return renderer.sharedMaterial;
                    }
                    catch { }
                }
            }

            ZNetScene scene = ZNetScene.instance;
            GameObject generator = scene != null
                ? scene.GetPrefab("piece_shieldgenerator")
                : null;
            if (generator != null)
                foreach (MeshRenderer renderer in generator.GetComponentsInChildren<MeshRenderer>(true))
                    if (renderer.name.IndexOf("ForceField",
                        StringComparison.OrdinalIgnoreCase) >= 0 && renderer.sharedMaterial != null)
                        return renderer.sharedMaterial;
            return null;
        }

        /// <summary>
        /// Adds one child renderer for the rune sphere. Phase offsets the animation, so the outer
        /// (0.07) and inner (0.53) shells drift out of step.
        /// </summary>
        private static MeshRenderer AddShaderSurface(Transform parent, Mesh mesh, string side, float phase)
        {
            GameObject surface = new GameObject("PT_DomeShaderSurface" + side);
            surface.transform.SetParent(parent, false);
            surface.transform.localScale = Vector3.one * 1.001f;
            MeshFilter filter = surface.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer renderer = surface.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            Shader shader = Bundles.Shader("assets/pt/shaders/runicdome.shader", "PoV/RunicDome");
            Material material;
            if (shader != null)
            {
                material = new Material(shader) { name = "PT_DomeShaderMaterial",
                    renderQueue = 3012 };
                Set(material, "_SurfaceTex", surfaceTexture);
                Set(material, "_BaseColor", new Color(0.010f, 0.105f, 0.18f, 1f));
                Set(material, "_FogColor", new Color(0.035f, 0.34f, 0.52f, 1f));
                Set(material, "_RimColor", new Color(0.075f, 0.62f, 0.82f, 1f));
                Set(material, "_RuneColor", new Color(0.40f, 0.92f, 1f, 1f));
                Set(material, "_BaseOpacity", 0.008f);
                Set(material, "_SurfaceStrength", 0.105f);
                Set(material, "_FogStrength", 0.032f);
                Set(material, "_RimStrength", 0.075f);
                Set(material, "_RimPower", 2.45f);
                Set(material, "_RuneStrength", 0.92f);
                Set(material, "_Pulse", 0.018f);
                Set(material, "_Phase", phase);
            }
            else
            {
                material = RunicKinVfx.DomeSurfaceMaterial(fallbackTexture,
                    new Color(0.7f, 0.88f, 0.96f, side == "Inner" ? 0.52f : 0.58f), 3012);
                material.name = "PT_DomePaintedFallback" + side;
                material.mainTextureScale = side == "Inner"
                    ? new Vector2(3.75f, 2.35f)
                    : new Vector2(3.45f, 2.18f);
                material.mainTextureOffset = new Vector2(phase, phase * 0.37f);
                Set(material, "_Cull", 0f);
                Set(material, "_ZWrite", 0f);
                Set(material, "_EmissionColor", new Color(0.018f, 0.10f, 0.15f, 1f));
                Set(material, "_EmisColor", new Color(0.018f, 0.10f, 0.15f, 1f));
                // The fallback material cannot show the inner side well, so only the outer shell
                // is drawn.
                if (side == "Inner") renderer.enabled = false;
                Plugin.Log?.LogWarning("[Купол] custom shader недоступен — нарисованная поверхность " +
                    $"работает на ванильном {(material.shader != null ? material.shader.name : "<нет shader>")}");
            }
            renderer.sharedMaterial = material;
            Plugin.Log?.LogInfo("[Купол] " + side + ": " +
                $"shader={(material.shader != null ? material.shader.name : "<null>")}, " +
                $"supported={material.shader != null && material.shader.isSupported}, " +
                $"passes={material.passCount}, " +
                $"texture={(material.HasProperty("_MainTex") && material.mainTexture != null ? material.mainTexture.name : "<none>")}, " +
                $"queue={material.renderQueue}");
            return renderer;
        }

        internal static Texture2D Surface { get { EnsureTextures(); return surfaceTexture; } }

        /// <summary>
        /// Loads the runic fog PNG once. From it, it derives a rune mask and a fallback surface.
        /// All three textures stay cached for the session, and the loading is skipped once all
        /// three exist.
        /// </summary>
        private static void EnsureTextures()
        {
            if (surfaceTexture != null && runeTexture != null && fallbackTexture != null)
                return;

            Texture2D source = null;
            using (Stream stream = typeof(RunicDome).Assembly.GetManifestResourceStream(
                "PassiveTree.dome.runic-fog.png"))
            {
                if (stream != null)
                {
                    byte[] bytes = new byte[stream.Length];
                    int read = 0;
                    // Stream.Read may return fewer bytes than asked for, so reading repeats until
                    // the buffer is full or the stream ends.
                    while (read < bytes.Length)
                    {
                        int count = stream.Read(bytes, read, bytes.Length - read);
                        if (count <= 0) break;
                        read += count;
                    }
                    source = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "PT_DomeSource" };
                    if (!LoadPng(source, bytes))
                    {
                        UnityEngine.Object.DestroyImmediate(source);
                        source = null;
                    }
                }
            }
            // If the resource is missing or unreadable, a 2×2 diagonal pattern keeps the derived
            // textures valid.
            if (source == null)
            {
                source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                source.SetPixels(new[] { Color.clear, new Color(0.1f, 0.7f, 1f, 0.35f),
                    new Color(0.1f, 0.7f, 1f, 0.35f), Color.clear });
                source.Apply();
            }
            source.name = "PT_DomePaintedSurface";
            source.filterMode = FilterMode.Trilinear;
            source.wrapMode = TextureWrapMode.Repeat;
            source.anisoLevel = 2;
            surfaceTexture = source;

            Color32[] pixels = source.GetPixels32();
            Color32[] runePixels = new Color32[pixels.Length];
            Color32[] fallbackPixels = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 pixel = pixels[i];
                float alpha = pixel.a / 255f;
                // Despite its name, "luminance" is the darkest channel and "brightest" is the
                // lightest. Their gap measures saturation, and gray is 1 for neutral pixels and
                // falls to 0 once the gap reaches about 0.22.
                float luminance = Mathf.Min((int)pixel.r, Mathf.Min((int)pixel.g, (int)pixel.b)) / 255f;
                float brightest = Mathf.Max((int)pixel.r, Mathf.Max((int)pixel.g, (int)pixel.b)) / 255f;
                float gray = 1f - Mathf.Clamp01((brightest - luminance) * 4.5f);
                // Runes are taken from near-white, opaque pixels: the darkest channel between 0.84
                // and 0.975, neutral grey, and alpha above zero. Rune alpha is capped at 0.58.
                float rune = Mathf.SmoothStep(0.84f, 0.975f, luminance) * gray * alpha;
                runePixels[i] = new Color(0.18f + luminance * 0.45f, 0.52f + luminance * 0.35f,
                    0.78f + luminance * 0.22f, rune * 0.58f);

                float fogAmount = Mathf.SmoothStep(0.04f, 0.88f, alpha) * (0.66f + brightest * 0.34f);
                Color brightBlue = new Color(0.03f, 0.16f, 0.25f, 1f);
                Color darkBlue = new Color(0.075f, 0.46f, 0.66f, 1f);
                Color color = Color.Lerp(brightBlue, darkBlue, Mathf.Clamp01(fogAmount * 0.88f));
                color = Color.Lerp(color, new Color(0.38f, 0.82f, 0.92f, 1f), rune * 0.58f);
                // Fallback alpha stays between 0.2 and 0.64, so the fallback shell is never fully
                // clear or fully opaque.
                color.a = Mathf.Clamp01(0.2f + fogAmount * 0.28f + rune * 0.16f);
                fallbackPixels[i] = color;
            }
            runeTexture = Derived(source, runePixels, "PT_DomeRuneTexture");
            fallbackTexture = Derived(source, fallbackPixels, "PT_DomeFallbackSurface");
        }

        private static Texture2D Derived(Texture2D source, Color32[] pixels, string name)
        {
            Texture2D texture = new Texture2D(source.width, source.height,
                TextureFormat.RGBA32, true) { name = name };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.anisoLevel = 2;
            texture.SetPixels32(pixels);
            // Apply(true, true) builds mipmaps and then frees the CPU copy, so these textures
            // cannot be read back afterwards.
            texture.Apply(true, true);
            return texture;
        }

        /// <summary>
        /// Finds ImageConversion.LoadImage by reflection in any loaded assembly, and caches it
        /// after the first find. Returns false if it is missing or if decoding fails.
        /// </summary>
        private static bool LoadPng(Texture2D texture, byte[] bytes)
        {
            if (loadImage == null)
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type converter = assembly.GetType("UnityEngine.ImageConversion");
                    MethodInfo method = converter?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
                    if (method != null) { loadImage = method; break; }
                }
            return loadImage != null && (bool)loadImage.Invoke(null, new object[] { texture, bytes });
        }

        /// <summary>
        /// The Set overloads ignore null materials and absent properties, so one setup routine
        /// serves both the custom shader and the fallback.
        /// </summary>
        private static void Set(Material material, string property, Color value)
        {
            if (material != null && material.HasProperty(property)) material.SetColor(property, value);
        }
        private static void Set(Material material, string property, Texture value)
        {
            if (material != null && material.HasProperty(property)) material.SetTexture(property, value);
        }
        private static void Set(Material material, string property, float value)
        {
            if (material != null && material.HasProperty(property)) material.SetFloat(property, value);
        }

        // Расчистка — отдельный шаг ритуала (вызывается из SpawnAt catch'ом)
        private static void ClearArena(Vector3 centre, float radius)
        {
            int cleared = 0, rocks = 0;
            foreach (TreeBase tree in Registry.Near(Registry.Trees, domeTrees,
                         centre, radius + 4f))
            {
                if (tree == null || !Live(tree.m_nview)) continue;
                Vector3 offset = tree.transform.position - centre;
                offset.y = 0f;
                // Candidates come from radius + 4 m but are cut at radius + 2.75 m on the XZ
                // plane. For example, radius 20 clears trees within 22.75 m.
                if (offset.sqrMagnitude > (radius + 2.75f) * (radius + 2.75f)) continue;

                // A tree standing on the centre gets a fixed forward direction, because
                // normalising a near-zero vector is undefined.
                Vector3 dir = offset.sqrMagnitude > 0.01f ? offset.normalized : Vector3.forward;
                HitData hit = new HitData
                {
                    m_point = tree.transform.position + Vector3.up,
                    m_dir = (dir + Vector3.up * 0.08f).normalized,
                    m_toolTier = 100,
                    m_hitCollider = tree.GetComponentInChildren<Collider>()
                };
                // Chop damage is at least 10000, or 50 times the tree's health if that is larger.
                // Tool tier 100 passes any tier requirement.
                hit.m_damage.m_chop = Mathf.Max(10000f, tree.m_health * 50f);
                hit.m_damage.m_damage = 1000f;
                if (Hit(() => tree.Damage(hit))) cleared++;
            }
            foreach (Destructible small in Registry.Near(
                         Registry.Destructibles, domeDestructibles, centre, radius + 3f))
            {
                if (small == null || !Live(small.m_nview)) continue;
                // Skips destructibles that are also trees or building pieces, so only loose stumps
                // and small trees burn here.
                if (small.GetComponent<TreeBase>() != null || small.GetComponent<WearNTear>() != null) continue;
                string prefab = Utils.GetPrefabName(small.gameObject).ToLowerInvariant();
                bool tall = prefab.Contains("tree") || prefab.Contains("beech")
                    || prefab.Contains("birch") || prefab.Contains("fir")
                    || prefab.Contains("pine") || prefab.Contains("oak");
                bool stump = prefab.Contains("stump") || prefab.Contains("stub");
                if (!tall && !stump) continue;
                // Logs are excluded, because the felled-tree burner handles them.
                if (prefab.Contains("log")) continue;
                Vector3 offset = small.transform.position - centre;
                offset.y = 0f;
                if (offset.sqrMagnitude > (radius + 2.75f) * (radius + 2.75f)) continue;

                BlueFireAt(small.transform.position + Vector3.up * 0.65f, null, 2.8f);
                Vector3 dir = offset.sqrMagnitude > 0.01f ? offset.normalized : Vector3.forward;
                HitData hit = new HitData
                {
                    m_point = small.transform.position + Vector3.up * 0.6f,
                    m_dir = (dir + Vector3.up * 0.08f).normalized,
                    m_toolTier = 100,
                    m_hitCollider = small.GetComponentInChildren<Collider>()
                };
                hit.m_damage.m_chop = 10000f;
                hit.m_damage.m_damage = 10000f;
                if (Hit(() => small.Damage(hit))) cleared++;
            }
            foreach (MineRock5 rock in Registry.Near(Registry.Veins, domeVeins, centre, radius + 2f))
            {
                if (rock == null || !Live(rock.m_nview)) continue;
                Collider[] colliders = rock.GetComponentsInChildren<Collider>(true);
                bool broke = false;
                foreach (Collider collider in colliders)
                {
                    // A multi-part rock may become invalid after one hit breaks it, so validity is
                    // checked again before every piece.
                    if (collider == null || !Live(rock.m_nview)) continue;
                    HitData hit = RockHit(collider.bounds.center, collider, rock.m_health);
                    broke |= Hit(() => rock.Damage(hit));
                }
                if (broke) rocks++;
            }
            foreach (MineRock rock in Registry.Near(Registry.Rocks, domeRocks, centre, radius + 2f))
            {
                if (rock == null || !Live(rock.m_nview)) continue;
                // MineRock colliders may sit under the area root rather than on the rock object
                // itself.
                Collider[] colliders = (rock.m_areaRoot != null
                    ? rock.m_areaRoot
                    : rock.gameObject).GetComponentsInChildren<Collider>(true);
                bool broke = false;
                foreach (Collider collider in colliders)
                {
                    if (collider == null || !Live(rock.m_nview)) continue;
                    HitData hit = RockHit(collider.bounds.center, collider, rock.m_health);
                    broke |= Hit(() => rock.Damage(hit));
                }
                if (broke) rocks++;
            }
            Plugin.Log?.LogInfo($"[Купол] арена расчищена: деревьев {cleared}, камней {rocks}");
        }

        private static bool Live(ZNetView view)
        {
            return view != null && view.IsValid();
        }

        /// <summary>
        /// Returns whether the hit completed without throwing, not whether the object actually
        /// broke. The log message is written once under a single key.
        /// </summary>
        private static bool Hit(Action blow)
        {
            try { blow.Invoke(); return true; }
            catch (Exception e)
            {
                LogOnce.Say("dome-clear", "[Купол] расчистка: объект не сломан: " + e.Message, true);
                return false;
            }
        }

        /// <summary>
        /// The hit is aimed straight up at the collider centre. Pickaxe damage is at least 10000,
        /// or 50 times health.
        /// </summary>
        private static HitData RockHit(Vector3 point, Collider collider, float health)
        {
            HitData hit = new HitData
            {
                m_point = point,
                m_dir = Vector3.up,
                m_toolTier = 100,
                m_hitCollider = collider
            };
            hit.m_damage.m_pickaxe = Mathf.Max(10000f, health * 50f);
            hit.m_damage.m_damage = 1000f;
            return hit;
        }

        /// <summary>
        /// Raises statues inside the dome and a ring of statues near the wall. Then it starts a
        /// rumble sound and a camera shake if at least one idol spawned.
        /// </summary>
        private static void SpawnIdols(
            Transform dome, Vector3 centre, float radius)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;

            // The seed mixes the position with TickCount, so the layout changes every time, even
            // on the same spot.
            System.Random random = new System.Random(
                (int)(centre.x * 73856093f) ^ (int)(centre.z * 19349663f) ^ Environment.TickCount);
            // Real stone statues: five to ten large Thor/Freya figures appear,
            // scattered across the inner room rather than packed in one cluster.
            int desiredCount = random.Next(5, 11);
            List<Vector3> grounds = new List<Vector3>(desiredCount);
            int count = 0;
            // For radius 20: inner idols fall between 3.5 m and 15.6 m from the centre, at least
            // 3.6 m apart. The spacing is held between 2.35 and 3.8.
            float maxDistance = radius * 0.78f;
            float minDistance = Mathf.Min(3.5f, radius * 0.22f);
            float spacing = Mathf.Clamp(radius * 0.18f, 2.35f, 3.8f);

            for (int i = 0; i < desiredCount; i++)
            {
                Vector3 ground = centre;
                bool placed = false;
                for (int attempt = 0; attempt < 48; attempt++)
                {
                    float angle = Range(random, 0f, Mathf.PI * 2f);
                    // Taking the square root of a uniform value in r² spreads the idols evenly by
                    // area rather than crowding the centre.
                    float distance = Mathf.Sqrt(Range(random, minDistance * minDistance,
                        maxDistance * maxDistance));
                    Vector3 candidate = centre + new Vector3(Mathf.Sin(angle) * distance,
                        0f, Mathf.Cos(angle) * distance);
                    bool free = true;
                    foreach (Vector3 taken in grounds)
                        if ((new Vector2(taken.x, taken.z) - new Vector2(candidate.x, candidate.z))
                            .sqrMagnitude < spacing * spacing) { free = false; break; }
                    if (!free) continue;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(candidate,
                        out float candidateHeight)) candidate.y = candidateHeight;
                    ground = candidate;
                    placed = true;
                    break;
                }
                // After 48 failed placements this idol is dropped, so fewer than the desired count
                // may appear.
                if (!placed) continue;
                grounds.Add(ground);

                int variant = (i + random.Next(IdolChoices.Length)) % IdolChoices.Length;
                GameObject prefab = FirstPrefab(scene, IdolChoices[variant]);
                if (prefab == null) continue;
                GameObject idol = MakeIdol(prefab, dome, ground, variant, random, 0.68f, 4.44f);
                if (idol == null) continue;

                float delay = i * 0.075f + Range(random, 0f, 0.16f);
                float duration = Range(random, 2.25f, 2.95f);
                idol.GetComponent<IdolRise>().Begin(ground, delay, duration, random.Next());
                count++;
            }

            // The ring holds 10..28 idols. For example, radius 20 gives round(17.6) = 18, and
            // radius 6 gives 5, which is lifted to 10.
            int perimeterCount = Mathf.Clamp(Mathf.RoundToInt(radius * 0.88f), 10, 28);
            float step = Mathf.PI * 2f / perimeterCount;
            float start = Range(random, 0f, Mathf.PI * 2f);
            for (int i = 0; i < perimeterCount; i++)
            {
                // The ring starts at a random angle, and each idol is jittered up to 16% of the
                // angular step, so the ring looks hand-placed.
                float angle = start + i * step + Range(random, -step * 0.16f, step * 0.16f);
                float distance = radius * Range(random, 0.855f, 0.895f);
                Vector3 ground = centre + new Vector3(Mathf.Sin(angle) * distance, 0f,
                    Mathf.Cos(angle) * distance);
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(ground,
                    out float groundHeight)) ground.y = groundHeight;
                int variant = (i + random.Next(IdolChoices.Length)) % IdolChoices.Length;
                GameObject prefab = FirstPrefab(scene, IdolChoices[variant]);
                if (prefab == null) continue;
                GameObject idol = MakeIdol(prefab, dome, ground, variant, random, 0.72f, 3.54f);
                if (idol == null) continue;
                float delay = 0.12f + i * 0.045f + Range(random, 0f, 0.18f);
                idol.GetComponent<IdolRise>().Begin(ground, delay, Range(random, 2.3f, 3f),
                    random.Next());
                count++;
            }
            if (count == 0)
            {
                Plugin.Log?.LogWarning("[Купол] не найдены идолы AncientUpgradeStation");
                return;
            }

            StartIdolRiseSound(dome, centre);

            // The continuous shake, about 4.65 s, roughly spans the rise durations plus their
            // delays, and it reaches 1.9 × radius.
            CamShaker shaker = dome.gameObject.AddComponent<CamShaker>();
            shaker.m_strength = 0.34f;
            shaker.m_range = radius * 1.9f;
            shaker.m_delay = 0.08f;
            shaker.m_continous = true;
            shaker.m_continousDuration = 4.65f;
        }

        private static float Range(System.Random random, float min, float max)
        {
            return min + (float)random.NextDouble() * (max - min);
        }

        private static GameObject FirstPrefab(ZNetScene scene, string[] names)
        {
            foreach (string name in names)
            {
                GameObject prefab = scene.GetPrefab(name);
                if (prefab != null) return prefab;
            }
            return null;
        }

        /// <summary>
        /// Makes a static local copy of a statue. Scripts are removed, the copy is scaled with a
        /// bias toward small sizes, its lowest point is set on the ground, and its colliders are
        /// disabled until it lands.
        /// </summary>
        private static GameObject MakeIdol(GameObject source, Transform dome, Vector3 ground,
            int variant, System.Random random, float minScale = 0.68f, float maxScale = 1.48f)
        {
            GameObject idol;
            try { idol = Fx.Local(source, ground, Quaternion.identity, null); }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Купол] идол не склонировался: " + e.Message);
                return null;
            }
            if (idol == null) return null;

            idol.name = "PT_RunicDomeIdol_" + variant;
            idol.transform.SetParent(dome, true);
            idol.transform.SetPositionAndRotation(ground,
                Quaternion.Euler(Range(random, -6f, 6f), Range(random, 0f, 360f),
                    Range(random, -6f, 6f)));
            idol.transform.localScale = Vector3.one;

            // DestroyImmediate is used so no game script runs on the copy, even for one frame,
            // before it is activated.
            foreach (MonoBehaviour behaviour in idol.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour != null) UnityEngine.Object.DestroyImmediate(behaviour);
            idol.SetActive(true);
            // Transforms are synced before reading bounds, so renderer bounds reflect the new
            // pose.
            Physics.SyncTransforms();
            if (!BoundsOf(idol, out Bounds rendererBounds))
            {
                UnityEngine.Object.Destroy(idol);
                return null;
            }

            // Raising to the power 1.55 favours smaller statues. For example, a draw of 0.5 gives
            // 0.34 of the range.
            float scale = minScale + Mathf.Pow((float)random.NextDouble(), 1.55f)
                * (maxScale - minScale);
            idol.transform.localScale = Vector3.one * scale;
            Physics.SyncTransforms();
            if (!BoundsOf(idol, out rendererBounds))
            {
                UnityEngine.Object.Destroy(idol);
                return null;
            }
            // Lifts the statue so its lowest rendered point sits exactly on the ground height.
            idol.transform.position += Vector3.up * (ground.y - rendererBounds.min.y);

            IdolRise rise = idol.AddComponent<IdolRise>();
            rise.Colliders = idol.GetComponentsInChildren<Collider>(true);
            foreach (Collider collider in rise.Colliders)
                if (collider != null) collider.enabled = false;
            return idol;
        }

        /// <summary>
        /// Combines the bounds of enabled, non-particle renderers. Returns false if none exist, and
        /// then the bounds are a zero box at the root.
        /// </summary>
        private static bool BoundsOf(GameObject root, out Bounds bounds)
        {
            bool found = false;
            bounds = new Bounds(root.transform.position, Vector3.zero);
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(false))
            {
                if (renderer == null || !renderer.enabled || renderer is ParticleSystemRenderer) continue;
                if (!found)
                {
                    bounds = renderer.bounds;
                    found = true;
                }
                else bounds.Encapsulate(renderer.bounds);
            }
            return found;
        }

        /// <summary>
        /// Plays a dust burst at an idol's base, using the first available game effect. A landing
        /// also gets a blue-grey tint, a footstep thud and a larger burst.
        /// </summary>
        private static void IdolEffect(Vector3 at, bool landing)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                foreach (string name in new[] { landing ? "vfx_RockDestroyed_large" : "vfx_Place_digg",
                    "vfx_RockDestroyed" })
                {
                    GameObject prefab = scene.GetPrefab(name);
                    if (prefab == null) continue;
                    // The burst rotation is derived from the position, so it is stable for a spot
                    // but varies between idols.
                    float turn = Mathf.Repeat(at.x * 17.17f + at.z * 31.31f, 360f);
                    GameObject burst = Fx.Local(prefab, at + Vector3.up * 0.08f,
                        Quaternion.Euler(0f, turn, 0f), null);
                    if (burst != null)
                    {
                        burst.name = "PT_ColumnGroundEffect";
                        foreach (ParticleSystem particle in burst.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            ParticleSystem.MainModule main = particle.main;
                            if (landing)
                                main.startColor = new ParticleSystem.MinMaxGradient(
                                    new Color(0.16f, 0.42f, 0.50f, 0.72f),
                                    new Color(0.42f, 0.86f, 1f, 0.92f));
                        }
                        UnityEngine.Object.Destroy(burst, 6f);
                        break;
                    }
                }
                if (landing) SpawnOneShot(scene, "sfx_stonegolem_footstep", at, 3f);
            }
            RunicKinVfx.ColumnBurst(at + Vector3.up * 0.18f, landing ? 16 : 9,
                landing ? 1.7f : 1.05f);
        }

        private static void StartIdolRiseSound(Transform dome, Vector3 centre)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            GameObject prefab = scene.GetPrefab("sfx_stonegolem_wakeup")
                ?? scene.GetPrefab("sfx_rock_wall_crumble");
            if (prefab == null) return;
            GameObject source = Fx.Local(prefab, centre + Vector3.up * 0.25f,
                Quaternion.identity, dome);
            if (source == null) return;
            source.name = "PT_IdolsRisingSound";
            UnityEngine.Object.Destroy(source, 5.2f);
        }

        private static void SpawnOneShot(ZNetScene scene, string name, Vector3 at, float life)
        {
            GameObject prefab = scene != null ? scene.GetPrefab(name) : null;
            if (prefab == null) return;
            GameObject instance = Fx.Local(prefab, at, Quaternion.identity, null);
            if (instance == null) return;
            instance.name = "PT_IdolStoneImpact";
            UnityEngine.Object.Destroy(instance, life);
        }

        // Огонь Valheim НЕ синий: тот же эффект перекрашивается в синий (в алой зоне — в кровь).
        private static void BlueFireAt(Vector3 at, Transform parent, float life)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject fire = scene != null
                ? scene.GetPrefab("fx_CinderFire_Burn")
                : null;
            if (fire == null && scene != null) fire = scene.GetPrefab("burn");
            if (fire == null) { RunicKinVfx.ColumnBurst(at, 12, 1.2f); return; }
            GameObject instance = Fx.Local(fire, at, Quaternion.identity, parent);
            if (instance == null) return;
            instance.name = "PT_BlueTreeFire";
            if (InCrimson(at))
            {
                BlightBlood.Redden(instance);
                UnityEngine.Object.Destroy(instance, life);
                return;
            }
            foreach (ParticleSystem ps in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(0.02f, 0.35f, 1f, 0.82f), new Color(0.2f, 0.92f, 1f, 1f));
            }
            foreach (Light light in instance.GetComponentsInChildren<Light>(true))
            {
                light.color = new Color(0.05f, 0.55f, 1f);
                light.intensity *= 0.8f;
            }
            UnityEngine.Object.Destroy(instance, life);
        }

        /// <summary>
        /// Shows bursts and flashes at every idol and plays a rumble. It does not destroy anything
        /// itself.
        /// </summary>
        public static void Collapse(GameObject root)
        {
            if (root == null) return;
            int n = 0;
            foreach (IdolRise idol in root.GetComponentsInChildren<IdolRise>(true))
            {
                if (idol == null) continue;
                Vector3 at = idol.transform.position + Vector3.up * 0.7f;
                Bounds b;
                if (BoundsOf(idol.gameObject, out b)) at = b.center;
                RunicKinVfx.ColumnBurst(at, 14, 1.45f);
                Monoliths.Flash(at, Quaternion.identity, 0.48f);
                // Only every fourth idol (the 1st, 5th, 9th and so on) adds a glare, to limit the
                // overlapping bright effects.
                if ((n++ & 3) == 0) Monoliths.Glare(at, 7f, 0.55f);
            }
            ZNetScene scene = ZNetScene.instance;
            if (scene != null) SpawnOneShot(scene, "sfx_stonegolem_wakeup",
                root.transform.position, 4f);
        }

        private static readonly Color Blue = new Color(0.055f, 0.67f, 1f, 1f);
        /// <summary>
        /// Each pair is a ground centre and its reach. CrimsonMark removes the pair when its dome
        /// is destroyed.
        /// </summary>
        internal static readonly List<KeyValuePair<Vector3, float>> Crimson
            = new List<KeyValuePair<Vector3, float>>();
        private static readonly string[][] IdolChoices = new string[][]
        {
            new[] { "StatueThor" }, new[] { "StatueFreya" },
            new[] { "StatueThor" }, new[] { "StatueFreya" },
            new[] { "StatueThor" }, new[] { "StatueFreya" }
        };

        /// <summary>
        /// These are reusable result buffers for Registry.Near, shared by all domes and filled
        /// again on every query.
        /// </summary>
        private static readonly List<TreeBase> domeTrees = new List<TreeBase>();
        private static readonly List<TreeLog> domeLogs = new List<TreeLog>();
        private static readonly List<Destructible> domeDestructibles = new List<Destructible>();
        private static readonly List<MineRock5> domeVeins = new List<MineRock5>();
        private static readonly List<MineRock> domeRocks = new List<MineRock>();

        /// <summary>
        /// Owns the generated meshes and the dome-prefixed materials of one dome, and animates the
        /// fallback UVs.
        /// </summary>
        private sealed class Pulse : MonoBehaviour
        {
            private Mesh outerMesh;
            private Mesh innerMesh;
            private Mesh collisionMesh;
            private Material outerMaterial, innerMaterial;
            private bool fallback;
            public void Set(Mesh outer, Mesh inner, Mesh collision, Material outerMat, Material innerMat)
            {
                outerMesh = outer; innerMesh = inner; collisionMesh = collision;
                outerMaterial = outerMat; innerMaterial = innerMat;
                fallback = outerMat != null && outerMat.name.StartsWith("PT_DomePaintedFallback", StringComparison.Ordinal)
                    || innerMat != null && innerMat.name.StartsWith("PT_DomePaintedFallback", StringComparison.Ordinal);
            }

            private void Update()
            {
                // Ванильный fallback shader не читает _SurfaceTex; движение UV остаётся
                // лёгкой заменой его внутреннего волнового рисунка.
                if (!fallback) return;
                float time = Time.time;
                Animate(outerMaterial, new Vector2(time * 0.010f, time * 0.0035f));
                Animate(innerMaterial, new Vector2(0.37f - time * 0.008f, 0.14f + time * 0.0045f));
            }

            private static void Animate(Material material, Vector2 offset)
            {
                if (material == null) return;
                material.mainTextureOffset = offset;
                if (material.HasProperty("_MainTex")) material.SetTextureOffset("_MainTex", offset);
            }

            private void OnDestroy()
            {
                // Only materials named with the PT_Dome or PT_RunicDome prefix are destroyed. Game
                // materials on the same renderers are left alone.
                foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                    foreach (Material material in renderer.sharedMaterials)
                        if (material != null && (material.name.StartsWith("PT_Dome", StringComparison.Ordinal)
                            || material.name.StartsWith("PT_RunicDome", StringComparison.Ordinal)))
                            UnityEngine.Object.Destroy(material);
                if (outerMesh != null) UnityEngine.Object.Destroy(outerMesh);
                if (innerMesh != null) UnityEngine.Object.Destroy(innerMesh);
                if (collisionMesh != null) UnityEngine.Object.Destroy(collisionMesh);
            }
        }

        /// <summary>
        /// Once the scene loads, the effect and statue prefabs used here are prewarmed, so the
        /// first dome does not hitch.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class PrewarmIdols
        {
            private static void Postfix()
            {
                List<string> names = new List<string>
                {
                    "vfx_RockDestroyed_large", "vfx_Place_digg", "vfx_RockDestroyed",
                    "fx_CinderFire_Burn", "burn"
                };
                foreach (string[] choice in IdolChoices) names.AddRange(choice);
                Fx.Prewarm(names.ToArray());
            }
        }

        /// <summary>
        /// Slides a statue up from below ground with a fading tremor. On arrival it snaps into
        /// place, turns its colliders back on and plays the landing burst.
        /// </summary>
        private sealed class IdolRise : MonoBehaviour
        {
            public Collider[] Colliders;
            private Vector3 start, finish;
            private Quaternion finalRotation;
            private float beginAt, duration, phase;
            private bool started, landed;

            public void Begin(Vector3 ground, float delay, float seconds, int seed)
            {
                finish = transform.position;
                finalRotation = transform.rotation;
                float height = 6f;
                if (BoundsOf(gameObject, out Bounds local)) height = Mathf.Max(3f, local.size.y);
                // The start is the statue's height, at least 3 m, plus 0.65 m below its final
                // spot, so it begins fully buried.
                start = finish - Vector3.up * (height + 0.65f);
                transform.position = start;
                beginAt = Time.time + delay;
                duration = seconds;
                // The phase only offsets the sine waves. Masking to 16 bits keeps it between 0 and
                // about 1114.
                phase = (seed & 0xffff) * 0.017f;
            }

            private void Update()
            {
                if (Time.time < beginAt) return;
                if (!started)
                {
                    started = true;
                    IdolEffect(finish, false);
                }

                float raw = Mathf.Clamp01((Time.time - beginAt) / duration);
                // Ease-out: a quarter of the way through the time, the statue has covered about
                // 49% of the height.
                float eased = 1f - Mathf.Pow(1f - raw, 2.35f);
                // The tremor and tilt stay full until 72% of the time, then fade to zero at the
                // end.
                float releasedStrain = Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(0.72f, 1f, raw));
                float magnitude = 0.075f * releasedStrain;
                Vector3 tremor = new Vector3(
                    Mathf.Sin(Time.time * 39f + phase),
                    Mathf.Sin(Time.time * 31f + phase * 1.7f) * 0.22f,
                    Mathf.Cos(Time.time * 43f + phase * 0.7f)) * magnitude;
                transform.position = Vector3.LerpUnclamped(start, finish, eased) + tremor;
                transform.rotation = finalRotation * Quaternion.Euler(
                    Mathf.Sin(Time.time * 35f + phase) * 1.05f * releasedStrain,
                    0f,
                    Mathf.Cos(Time.time * 33f + phase) * 1.05f * releasedStrain);
                // The landing runs exactly once. The component then disables itself, so Update
                // stops.
                if (raw < 1f || landed) return;

                landed = true;
                transform.SetPositionAndRotation(finish, finalRotation);
                foreach (Collider collider in Colliders)
                    if (collider != null) collider.enabled = true;
                Physics.SyncTransforms();
                IdolEffect(finish, true);
                enabled = false;
            }
        }

        // Поджигает упавшие брёвна внутри купола синим огнём; бревно исчезает само.
        private sealed class FelledTreeBurner : MonoBehaviour
        {
            private Vector3 centre;
            private float radius;
            private float until;
            private float next;
            private readonly HashSet<int> burning = new HashSet<int>();

            public void Prime(Vector3 at, float range)
            {
                centre = at;
                radius = range;
                until = Time.time + 8f;
                foreach (TreeLog log in Registry.Near(Registry.TreeLogs, domeLogs, centre, radius))
                    Ignite(log);
            }

            private void Update()
            {
                if (Time.time < next) return;
                next = Time.time + 0.12f;
                foreach (TreeLog log in Registry.Near(Registry.TreeLogs, domeLogs, centre, radius))
                    Ignite(log);
                if (Time.time >= until) enabled = false;
            }

            private void Ignite(TreeLog log)
            {
                // HashSet.Add returns false for an already-seen id, which keeps fires from
                // stacking on one log.
                if (log == null || !burning.Add(log.GetInstanceID())) return;
                BlueFireAt(log.transform.position, log.transform, 3.15f);
                log.gameObject.AddComponent<BlueBurnedLog>().Begin(3.05f);
            }
        }

        /// <summary>
        /// Removes a burning log after a delay. A networked log is claimed first, so ZNetScene
        /// destroys it for everyone.
        /// </summary>
        private sealed class BlueBurnedLog : MonoBehaviour
        {
            private float vanishAt;

            public void Begin(float seconds)
            {
                vanishAt = Time.time + seconds;
            }

            private void Update()
            {
                if (Time.time < vanishAt) return;
                ZNetView view = GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    view.ClaimOwnership();
                    ZNetScene.instance?.Destroy(gameObject);
                }
                else UnityEngine.Object.Destroy(gameObject);
                enabled = false;
            }
        }

        private sealed class CrimsonMark : MonoBehaviour
        {
            public Vector3 At;
            /// <summary>
            /// Removes every crimson entry within 0.1 m of this dome's centre.
            /// </summary>
            private void OnDestroy() => RunicDome.Crimson.RemoveAll(c => (c.Key - At).sqrMagnitude < 0.01f);
        }

        /// <summary>
        /// Keeps the dome's key registered with the shield effect and removes it on Unregister or
        /// on destroy. Unregister runs only once in effect, because the key is then cleared.
        /// </summary>
        private sealed class VanillaShieldRegistration : MonoBehaviour
        {
            private ShieldDomeImageEffect effect;
            private ShieldGenerator key;
            private float radius, fuel = 1f;

            public void Set(ShieldDomeImageEffect imageEffect, ShieldGenerator shieldKey,
                float shieldRadius, float shieldFuel)
            {
                effect = imageEffect;
                key = shieldKey;
                radius = shieldRadius;
                fuel = shieldFuel;
            }

            private void LateUpdate()
            {
                // Если эффект пропал (например, после смены камеры), ключ повторно
                // регистрируется в актуальном ShieldDomeImageEffect.
                if (effect != null || key == null) return;
                effect = UnityEngine.Object.FindFirstObjectByType<ShieldDomeImageEffect>();
                if (effect == null) return;
                typeof(ShieldGenerator).GetField("m_shieldDomeEffect",
                        BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, effect);
                effect.SetShieldData(key, transform.position, radius, fuel, Time.time - 1000f);
            }

            public void Unregister()
            {
                ShieldDomeImageEffect actual = effect != null
                    ? effect : UnityEngine.Object.FindFirstObjectByType<ShieldDomeImageEffect>();
                // Errors from removing the shield are ignored. The key is cleared anyway so a
                // second call does nothing.
                if (actual != null && key != null)
                    try { actual.RemoveShield(key); }
                    catch { }
                key = null;
            }

            private void OnDestroy() => Unregister();
        }
    }
}
