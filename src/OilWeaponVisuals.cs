/*
 * Builds effect templates from the game's enchanted sword prefabs and uses clones of them to dress
 * the player's blade. GetTemplate finds the source prefab, measures its blade with Measure, and
 * copies the glow effect onto an inactive shelf that survives scene loads. It strips the copy's
 * behaviours, audio, physics and meshes, recolours it for the spirit oil, and caches it per damage
 * type. TryDress fits a clone to the target weapon's measured axis and coverage region, while
 * DressWhole overlays every blade mesh for the spirit oil. Created objects reach the caller's worn
 * list only on success, and a world shutdown clears the cache and the shelf.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class OilWeaponVisuals
    {
        /// <summary>
        /// Float shader properties read from the template's materials; PushFit rescales their
        /// captured values on each overlay renderer.
        /// </summary>
        private static readonly string[] pushProps = { "_VertPush", "_CurlStrength" };
        /// <summary>
        /// One template per damage type, filled lazily by GetTemplate and emptied by
        /// ClearTemplates; an entry whose Root has been destroyed is rebuilt on the next lookup.
        /// </summary>
        private static readonly Dictionary<HitData.DamageType, Template> cache = new Dictionary<HitData.DamageType, Template>();
        /// <summary>
        /// Target hue for the spirit oil; Tint keeps only its proportions, normalised so its
        /// strongest channel is 1, and takes the brightness from the colour being tinted.
        /// </summary>
        private static readonly Color SpiritGlow = new Color(0.06f, 1.0f, 0.7f, 1f);
        /// <summary>
        /// Lazily created inactive root that parents every template and every fresh clone until the
        /// clone is reparented onto a weapon.
        /// </summary>
        private static Transform shelf;
        /// <summary>
        /// Diagnostic text that each PushFit call overwrites, so it only ever describes the most
        /// recent renderer fitted.
        /// </summary>
        internal static string LastFit = "";

        // Limits for the spirit oil's recolouring and its particle size.
        private const float SpiritBright = 5f;
        private const float SpiritPuff = 0.08f;
        /// <summary>
        /// Multiplies a colour's strongest channel before the SpiritBright cap, e.g. 0.5 becomes
        /// 1.2 and 3 becomes 7.2, which is capped to 5.
        /// </summary>
        private const float SpiritBoost = 2.4f;

        // Average axis scale of a transform, assuming near-uniform scaling (true for
        // parented VFX).
        private static float Mean(Vector3 v)
        {
            return (Mathf.Abs(v.x) + Mathf.Abs(v.y) + Mathf.Abs(v.z)) / 3f;
        }

        private sealed partial class Template
        {
            /// <summary>
            /// The stripped, inactive copy of the source effect that sits under the shelf; TryDress
            /// clones it rather than using it directly.
            /// </summary>
            public GameObject Root;
            // Bounds centre, axis and longest dimension of the source blade's own visible mesh (not its
            // particles), all in the source attach frame, measured once when the template is first built.
            public Vector3 Centre, Axis;
            /// <summary>
            /// Pose of the source effect relative to the source attach: local position, rotation
            /// (next field), and per-axis scale ratio of lossy scales.
            /// </summary>
            public Vector3 Position, Scale;
            public Quaternion Rotation;
            public float Length;
            // The source effect's own materials, drawn over the target blade when it is dressed.
            // Null for the frost oil.
            public Material[] Materials;
            // The source glow mesh's scale relative to its attach, and the float properties to push
            // when drawing it larger or smaller than that.
            public float RefScale = 1f;
            public readonly Dictionary<string, float> Push = new Dictionary<string, float>();
        }

        // Match an oil type to the vanilla effect it mimics.
        public static string SourcePrefab(HitData.DamageType type)
        {
            // Types without a case yield null, which makes GetTemplate return null before
            // EffectPath is ever consulted for them.
            switch (type)
            {
                case HitData.DamageType.Fire:
                    return "SwordDyrnwyn";
                case HitData.DamageType.Lightning:
                    return "SwordNiedhoggLightning";
                case HitData.DamageType.Poison:
                    return "SwordNiedhoggNature";
                case HitData.DamageType.Frost:
                    return "SwordMistwalker";
                case HitData.DamageType.Spirit:
                    // The lightning blade's own glow, recoloured when the template is built.
                    return "SwordNiedhoggLightning";
                default:
                    return null;
            }
        }

        // The child of attach that carries each blade's tinted glow.
        public static string EffectPath(HitData.DamageType type)
        {
            // A relative path passed to Transform.Find, where a slash descends one child level; it
            // must match the source prefab from SourcePrefab for the same type.
            switch (type)
            {
                case HitData.DamageType.Fire:
                    return "Burny vfx";
                case HitData.DamageType.Lightning:
                case HitData.DamageType.Poison:
                case HitData.DamageType.Spirit:
                    return "default/glow";
                case HitData.DamageType.Frost:
                    return "Mistwalker";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds the shelf once; because the root is inactive, anything instantiated beneath it
        /// stays inactive in the hierarchy, so cloned effects neither play nor run behaviours
        /// there.
        /// </summary>
        private static Transform Shelf()
        {
            if (shelf != null)
                return shelf;
            GameObject root = new GameObject("PT_OilBladeTemplates");
            root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(root);
            return shelf = root.transform;
        }

        // A mesh that is the weapon's own body: visible, has a mesh, and is not one of our
        // additions. The source prefab is cached and shared, so "ours" includes any
        // effect mesh a previous attachment overlaid onto it.
        private static bool OwnMesh(MeshRenderer renderer, Transform model)
        {
            if (renderer == null || !renderer.enabled)
                return false;
            if (renderer.GetComponent<MeshFilter>()?.sharedMesh == null)
                return false;
            // Walks from the renderer up to, but not including, model. A "glow" node matches the
            // leaf of the "default/glow" effect path, so a source effect's own glow is never
            // measured as blade body.
            for (Transform t = renderer.transform; t != null && t != model; t = t.parent)
            {
                if (t.name.StartsWith("PT_Oil")
                    || t.name == "UpgraderGlow"
                    || t.name == "glow")
                    return false;
            }
            return true;
        }

        // True if t is one of our additions or lives under one.
        private static bool Ours(Transform t, Transform model)
        {
            // Uses the same name rules as OwnMesh and must stay in step with it, or DressWhole's
            // skinned pass and the mesh pass would disagree about what counts as an addition.
            for (; t != null && t != model; t = t.parent)
            {
                if (t.name.StartsWith("PT_Oil")
                    || t.name == "UpgraderGlow"
                    || t.name == "glow")
                    return true;
            }
            return false;
        }

        // Bounds of the weapon's own model, in model space. Mesh vertices, not particles:
        // a ring's bounds would blend a circle into the middle of the blade.
        private static bool Measure(Transform model, out Vector3 centre, out Vector3 axis, out float length, out MeshRenderer largest)
        {
            centre = Vector3.zero;
            axis = Vector3.forward;
            length = 0f;
            largest = null;

            Bounds bounds = new Bounds();
            bool any = false;
            // Every visible body mesh contributes to the span, not just the single largest one. Naming the blade with
            // one renderer would measure only the hilt on multi-mesh blades and scale the effect accordingly.
            float bestMeshSize = 0f;
            // Inactive children are included, but OwnMesh then drops disabled renderers and those
            // without a mesh.
            foreach (MeshRenderer renderer in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!OwnMesh(renderer, model))
                    continue;
                Bounds local = renderer.GetComponent<MeshFilter>().sharedMesh.bounds;
                // Maps this renderer's mesh space into model space, so meshes nested under
                // differently scaled or rotated children all land in one frame.
                Matrix4x4 toModel = model.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                // Real vertices, not the local AABB corners transformed: a corner can end up outside a
                // twisted or curved blade's true shape and inflate the measured length.
                Mesh mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
                if (mesh.isReadable)
                {
                    foreach (Vector3 point in mesh.vertices)
                    {
                        Vector3 p = toModel.MultiplyPoint3x4(point);
                        // The first point seeds a zero-size box; seeding with the default Bounds
                        // would wrongly include the model origin.
                        if (!any)
                        {
                            bounds = new Bounds(p, Vector3.zero);
                            any = true;
                        }
                        else
                        {
                            bounds.Encapsulate(p);
                        }
                    }
                }
                else
                {
                    // Some meshes are not readable. Fall back to the corners of the mesh's own bounds.
                    for (int corner = 0; corner < 8; corner++)
                    {
                        // Bits 0, 1 and 2 of corner pick the sign on x, y and z, so 0 to 7 covers
                        // all eight corners; corner 5 (binary 101) is centre plus (+x, -y, +z)
                        // extents.
                        Vector3 p = local.center + Vector3.Scale(local.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                        Vector3 m = toModel.MultiplyPoint3x4(p);
                        if (!any)
                        {
                            bounds = new Bounds(m, Vector3.zero);
                            any = true;
                        }
                        else
                        {
                            bounds.Encapsulate(m);
                        }
                    }
                }
                // Size of this mesh in model space, for telling the biggest one apart.
                float meshSize = toModel.MultiplyVector(local.size).sqrMagnitude;
                if (meshSize > bestMeshSize)
                {
                    bestMeshSize = meshSize;
                    largest = renderer;
                }
            }
            if (!any)
                return false;

            Vector3 size = bounds.size;
            centre = bounds.center;
            // The longest side of the bounds is taken as the blade's axis.
            axis = size.z >= size.x && size.z >= size.y ? Vector3.forward
                : size.y >= size.x ? Vector3.up
                : Vector3.right;
            length = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            // A measured span of 0.05 or less counts as failure, so tiny or degenerate models are
            // never dressed.
            return length > 0.05f;
        }

        private static Template GetTemplate(HitData.DamageType type)
        {
            // The Root check uses Unity's overloaded null test, so a destroyed template object
            // causes a rebuild instead of handing back a dead copy.
            if (cache.TryGetValue(type, out Template cached) && cached.Root != null)
                return cached;
            string prefabName = SourcePrefab(type);
            if (prefabName == null)
                return null;

            // The item database is tried first and the scene's prefab registry only as a fallback;
            // either may be missing early in loading, which makes the whole call return null.
            GameObject source = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (source == null && ZNetScene.instance != null)
                source = ZNetScene.instance.GetPrefab(prefabName);
            Transform attach = source != null ? source.transform.Find("attach") : null;
            Transform effect = attach != null ? attach.Find(EffectPath(type)) : null;
            // The source blade is measured in its attach frame, which is the frame the Template's
            // Centre, Axis and Length are stored in.
            if (effect == null || !Measure(attach, out Vector3 modelCentre, out Vector3 modelAxis, out float modelLength, out MeshRenderer modelMesh))
                return null;

            // Cloned under the inactive shelf so nothing in the copy wakes while it is being
            // stripped.
            GameObject copy = UnityEngine.Object.Instantiate(effect.gameObject, Shelf());
            copy.SetActive(false);
            try
            {
                // The spirit oil swaps the copied particles for the Mistwalker's own.
                if (type == HitData.DamageType.Spirit)
                    SpiritParticles(copy);

                // Scripts, audio, colliders, rigid bodies and force fields are removed so clones
                // on the player's weapon only render and never act.
                foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                    UnityEngine.Object.DestroyImmediate(behaviour);
                foreach (AudioSource audio in copy.GetComponentsInChildren<AudioSource>(true))
                    UnityEngine.Object.DestroyImmediate(audio);
                foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.DestroyImmediate(collider);
                foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true))
                    UnityEngine.Object.DestroyImmediate(body);
                foreach (ParticleSystemForceField field in copy.GetComponentsInChildren<ParticleSystemForceField>(true))
                    UnityEngine.Object.DestroyImmediate(field);

                Material[] materials = null;
                // The scale of the source's own glow mesh relative to the attach, so the captured
                // vertex push properties can be kept in step with the size the glow is drawn at.
                MeshRenderer sourceGlow = effect.GetComponentInChildren<MeshRenderer>(true);
                // Per-axis ratio of the glow mesh's lossy scale to the attach's, averaged;
                // GetComponentInChildren also checks the effect object itself.
                float refScale = sourceGlow != null ? Mean(Divide(sourceGlow.transform.lossyScale, attach.lossyScale)) : 1f;
                foreach (MeshRenderer renderer in copy.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Every oil but frost keeps the first renderer's materials before the meshes
                    // are stripped from the copy.
                    if (materials == null && type != HitData.DamageType.Frost)
                        materials = renderer.sharedMaterials;
                    // Removed immediately, not deferred, so the following MeshFilter pass and
                    // every later clone see a copy without meshes.
                    UnityEngine.Object.DestroyImmediate(renderer);
                }
                foreach (MeshFilter filter in copy.GetComponentsInChildren<MeshFilter>(true))
                    UnityEngine.Object.DestroyImmediate(filter);

                if (type == HitData.DamageType.Spirit)
                    materials = Recolour(copy, materials, SpiritGlow);

                Template template = new Template
                {
                    Root = copy,
                    Centre = modelCentre,
                    Axis = modelAxis,
                    Length = modelLength,
                    Position = attach.InverseTransformPoint(effect.position),
                    Rotation = Quaternion.Inverse(attach.rotation) * effect.rotation,
                    Scale = Divide(effect.lossyScale, attach.lossyScale),
                    Materials = materials,
                    RefScale = Mathf.Max(0.0001f, refScale)
                };
                if (materials != null)
                {
                    foreach (Material material in materials)
                    {
                        foreach (string property in pushProps)
                        {
                            // The first material exposing a property supplies its value; if two
                            // materials carry _VertPush as 0.3 and 0.5, 0.3 is kept.
                            if (material != null && material.HasProperty(property) && !template.Push.ContainsKey(property))
                                template.Push[property] = material.GetFloat(property);
                        }
                    }
                }
                copy.name = "PT_OilBladeTemplate_" + type;
                // The cache is written only after everything succeeded; on an exception the catch
                // destroys the half-built copy and rethrows.
                cache[type] = template;
                return template;
            }
            catch
            {
                UnityEngine.Object.Destroy(copy);
                throw;
            }
        }

        // Replace the copy's materials, particle colours and lights with tinted versions.
        private static Material[] Recolour(GameObject copy, Material[] materials, Color tint)
        {
            // Maps each source material to its tinted copy, so a material shared by several
            // renderers is duplicated once and stays shared among the copies.
            Dictionary<Material, Material> made = new Dictionary<Material, Material>();
            Material R(Material m)
            {
                if (m == null) return null;
                if (made.TryGetValue(m, out Material done)) return done;
                // Copying the material leaves the prefab's original untouched for the vanilla
                // swords that use it.
                Material fresh = new Material(m) { name = m.name + " (PT spirit)" };
                Shader sh = fresh.shader;
                for (int i = 0; i < sh.GetPropertyCount(); i++)
                {
                    // Only colour properties are tinted; textures, floats and vectors keep the
                    // source values.
                    if (sh.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Color) continue;
                    string property = sh.GetPropertyName(i);
                    fresh.SetColor(property, Tint(fresh.GetColor(property), tint));
                }
                made[m] = fresh;
                return fresh;
            }
            Material[] mats = null;
            // The returned array lines up index for index with the input; a null input gives null.
            if (materials != null) { mats = new Material[materials.Length]; for (int i = 0; i < mats.Length; i++) mats[i] = R(materials[i]); }

            foreach (ParticleSystem particles in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particles.main;
                main.startColor = Tint(main.startColor, tint);
                ParticleSystem.ColorOverLifetimeModule over = particles.colorOverLifetime;
                // Colour over lifetime is replaced only when that module is enabled, leaving
                // disabled curves as they were.
                if (over.enabled) over.color = Tint(over.color, tint);
                ParticleSystemRenderer pr = particles.GetComponent<ParticleSystemRenderer>();
                if (pr != null)
                {
                    Material[] sm = pr.sharedMaterials;
                    for (int i = 0; i < sm.Length; i++) sm[i] = R(sm[i]);
                    pr.sharedMaterials = sm;
                }
            }
            foreach (Light light in copy.GetComponentsInChildren<Light>(true))
                light.color = tint;
            return mats;
        }

        // Replace the copy's particles with the Mistwalker's own particle systems, stripped of
        // meshes and behaviours.
        private static void SpiritParticles(GameObject copy)
        {
            // Immediate destruction clears the copied emitters before the Mistwalker's are added,
            // so a later GetComponentsInChildren never finds both.
            foreach (ParticleSystem p in copy.GetComponentsInChildren<ParticleSystem>(true))
                if (p != null)
                    UnityEngine.Object.DestroyImmediate(p.gameObject);
            GameObject src = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("SwordMistwalker") : null;
            // Looked up through the item database only; if it is missing the copy is left with no
            // particles at all.
            Transform att = src != null ? src.transform.Find("attach")?.Find(EffectPath(HitData.DamageType.Frost)) : null;
            if (att == null)
                return;
            foreach (ParticleSystem p in att.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The effect root and its direct children only.
                if (p.transform.parent != att && p.transform != att)
                    continue;
                // worldPositionStays is false, so each emitter keeps its authored local pose, now
                // relative to the copy.
                GameObject g = UnityEngine.Object.Instantiate(p.gameObject, copy.transform, false);
                foreach (MeshRenderer r in g.GetComponentsInChildren<MeshRenderer>(true))
                    UnityEngine.Object.DestroyImmediate(r);
                foreach (MeshFilter f in g.GetComponentsInChildren<MeshFilter>(true))
                    UnityEngine.Object.DestroyImmediate(f);
                foreach (MonoBehaviour b in g.GetComponentsInChildren<MonoBehaviour>(true))
                    UnityEngine.Object.DestroyImmediate(b);
            }
        }

        private static Color Tint(Color c, Color tint)
        {
            // Worked case: colour (0.5, 0.2, 0.1) with SpiritGlow gives brightness 0.5, boosted to
            // 1.2, reference 1, result (0.072, 1.2, 0.84) with the original alpha.
            float brightness = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            float reference = Mathf.Max(0.0001f, Mathf.Max(tint.r, Mathf.Max(tint.g, tint.b)));
            // Black or nearly black colours come back unchanged rather than being lifted into the
            // tint.
            if (brightness <= 0.0001f)
                return c;
            brightness = Mathf.Min(brightness * SpiritBoost, SpiritBright);
            return new Color(tint.r / reference * brightness, tint.g / reference * brightness, tint.b / reference * brightness, c.a);
        }

        private static Gradient Tint(Gradient g, Color tint)
        {
            if (g == null) return null;
            // colorKeys returns a copy of the key array, so editing it leaves the source gradient
            // intact until a new gradient is built from it.
            GradientColorKey[] keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = Tint(keys[i].color, tint);
            Gradient copy = new Gradient { mode = g.mode };
            // Alpha keys and the blend mode are carried over, so only hue and brightness change.
            copy.SetKeys(keys, g.alphaKeys);
            return copy;
        }

        // MinMaxGradient has no writable "gradient" slot, so we rebuild it around an
        // independent, tinted copy of any gradient it holds.
        private static ParticleSystem.MinMaxGradient Tint(ParticleSystem.MinMaxGradient m, Color tint)
        {
            switch (m.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Tint(m.color, tint));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Tint(m.colorMin, tint), Tint(m.colorMax, tint));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Tint(m.gradient, tint));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Tint(m.gradientMin, tint), Tint(m.gradientMax, tint));
                case ParticleSystemGradientMode.RandomColor:
                    // A random-colour gradient is built like a plain gradient and then has its
                    // mode set, since the constructor offers no random-colour form.
                    var rand = new ParticleSystem.MinMaxGradient(Tint(m.gradient, tint));
                    rand.mode = ParticleSystemGradientMode.RandomColor;
                    return rand;
                default:
                    // Modes not listed are returned unchanged.
                    return m;
            }
        }

        private static Vector3 Divide(Vector3 a, Vector3 b)
        {
            // Componentwise; callers use it to turn two lossy scales into the scale of one object
            // relative to another.
            return new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
        }

        // The uniform factor applied on top of the source effect's own authored size to match the
        // weapon it is now over.
        public static float FitScale(float sourceLength, float targetLength)
        {
            // The result multiplies the template's offset, scale and resized emitters' start sizes
            // in TryDress.
            return OilCoverage.ParticleScale(sourceLength, targetLength);
        }

        // Dress a blade with a copy of its oil's effect, fitted to the weapon's own long axis and
        // confined to a coverage region derived from the player's own blade and the weapon class.
        // Mesh-shaped emitters are moved onto the blade, forces, collisions and triggers are cut,
        // and the spirit oil is handed to DressWhole.
        public static bool TryDress(Transform mount, HitData.DamageType type, List<GameObject> worn, WeaponKind weaponKind = WeaponKind.Swords)
        {
            // The spirit oil never reaches the fitting below; it overlays the whole weapon
            // instead.
            if (type == HitData.DamageType.Spirit)
                return DressWhole(mount, type, worn);

            // Measured over all of the attach's own meshes, not from any single renderer.
            if (mount == null
                || !Measure(mount, out Vector3 modelCentre, out Vector3 modelAxis, out float modelLength, out MeshRenderer bodyMesh))
                return false;

            // Widest lateral spread of the weapon's own vertices towards each end, beyond a quarter of
            // its length from the centre; OilCoverage.Select uses these to pick the coverage region.
            float bestNeg = 0f, bestPos = 0f;
            foreach (MeshRenderer renderer in mount.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!OwnMesh(renderer, mount))
                    continue;
                Mesh mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
                // Unreadable meshes add nothing here, so their spread stays 0 towards both ends.
                if (!mesh.isReadable)
                    continue;
                Matrix4x4 toModel = mount.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                foreach (Vector3 vertex in mesh.vertices)
                {
                    Vector3 rel = toModel.MultiplyPoint3x4(vertex) - modelCentre;
                    float axial = Vector3.Dot(rel, modelAxis);
                    // Squared distance of the vertex from the axis line. With length 1.2 the
                    // cut-off is 0.3, so a vertex 0.5 toward the negative end and 0.1 off-axis
                    // raises bestNeg to at least 0.01.
                    float lateralSq = (rel - modelAxis * axial).sqrMagnitude;
                    if (axial < -modelLength * 0.25f) bestNeg = Mathf.Max(bestNeg, lateralSq);
                    if (axial > modelLength * 0.25f) bestPos = Mathf.Max(bestPos, lateralSq);
                }
            }
            OilCoverage.Region region = OilCoverage.Select(weaponKind, modelCentre, modelAxis, modelLength, bestNeg, bestPos);
            // From here on centre, axis and length describe the coverage region, not the whole
            // weapon.
            modelCentre = region.Centre;
            modelAxis = region.Direction;
            modelLength = region.Length;

            // Records every object this call makes, so a failure can destroy them all and success
            // can hand them to worn.
            var created = new List<GameObject>();
            try
            {
                Template template = GetTemplate(type);
                if (template == null)
                    return false;
                GameObject copy = UnityEngine.Object.Instantiate(template.Root, Shelf());
                created.Add(copy);
                // Kept inactive while being fitted; everything in created is switched on together
                // only after the last step succeeds.
                copy.SetActive(false);
                // Holds the meshes made for this blade, so they go together with it.
                OilCoverage.Resources resources = copy.AddComponent<OilCoverage.Resources>();
                copy.name = "PT_OilBlade_" + type;
                // worldPositionStays is false, so the local values set next are taken directly in
                // mount space.
                copy.transform.SetParent(mount, false);

                Quaternion axisTurn = Quaternion.FromToRotation(template.Axis, modelAxis);
                float fit = FitScale(template.Length, modelLength);
                // The effect's offset from the source blade centre is scaled by fit, turned onto
                // the target axis and added to the region centre. Example: offset (0, 0, 0.2), fit
                // 1.5 and a forward-to-up turn give centre plus (0, 0.3, 0).
                copy.transform.localPosition = modelCentre + axisTurn * ((template.Position - template.Centre) * fit);
                copy.transform.localRotation = axisTurn * template.Rotation;
                copy.transform.localScale = template.Scale * fit;

                // bodyMesh is the largest renderer Measure found; the coverage surface and moved
                // emitters are built from it alone.
                Mesh sourceMesh = bodyMesh.GetComponent<MeshFilter>().sharedMesh;
                Mesh limitedMesh = OilCoverage.Surface(sourceMesh,
                    mount.worldToLocalMatrix * bodyMesh.transform.localToWorldMatrix, region);
                // Only a new mesh is recorded for cleanup with this blade; the weapon's own shared
                // mesh must not be.
                if (limitedMesh != null && limitedMesh != sourceMesh)
                    resources.Meshes.Add(limitedMesh);

                // A second renderer on the player's blade, drawing the source's glow materials over
                // the limited coverage surface.
                if (template.Materials != null && template.Materials.Length > 0 && limitedMesh != null)
                {
                    GameObject glow = new GameObject("PT_OilBladeGlow_" + type);
                    created.Add(glow);
                    glow.SetActive(false);
                    // Parented with an identity local pose under the body mesh, so the overlay
                    // follows the blade exactly.
                    glow.transform.SetParent(bodyMesh.transform, false);
                    glow.AddComponent<MeshFilter>().sharedMesh = limitedMesh;
                    MeshRenderer copyRenderer = glow.AddComponent<MeshRenderer>();
                    Material[] gm = new Material[limitedMesh.subMeshCount];
                    for (int i = 0; i < gm.Length; i++)
                        gm[i] = template.Materials[Mathf.Min(i, template.Materials.Length - 1)];
                    copyRenderer.sharedMaterials = gm;
                    copyRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    copyRenderer.receiveShadows = false;
                    // Keep the materials' vertex push in step with the blade mesh's scale.
                    PushFit(copyRenderer, template, Mean(Divide(bodyMesh.transform.lossyScale, mount.lossyScale)));
                }

                foreach (ParticleSystem particles in copy.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.ShapeModule shape = particles.shape;
                    if (shape.enabled && (shape.shapeType == ParticleSystemShapeType.MeshRenderer || shape.shapeType == ParticleSystemShapeType.Mesh))
                    {
                        // Mesh-shaped emitters move onto the player's blade: onto the limited surface
                        // where there is one, otherwise a small box at the region's centre.
                        if (limitedMesh != null)
                        {
                            shape.shapeType = ParticleSystemShapeType.Mesh;
                            shape.meshRenderer = null;
                            shape.mesh = limitedMesh;
                        }
                        else
                        {
                            shape.shapeType = ParticleSystemShapeType.Box;
                            shape.meshRenderer = null;
                            shape.mesh = null;
                        }
                        // The emitter takes the body mesh's world pose, and its local scale is set
                        // so its world scale equals the mesh's, keeping the emission shape aligned
                        // with the blade.
                        particles.transform.position = bodyMesh.transform.position;
                        particles.transform.rotation = bodyMesh.transform.rotation;
                        particles.transform.localScale = Divide(bodyMesh.transform.lossyScale, particles.transform.parent.lossyScale);
                        if (limitedMesh != null)
                        {
                            shape.position = Vector3.zero;
                            shape.rotation = Vector3.zero;
                            shape.scale = Vector3.one;
                        }
                        else
                        {
                            // The region's centre, converted into the blade mesh's own space.
                            shape.position = bodyMesh.transform.InverseTransformPoint(mount.TransformPoint(modelCentre));
                            shape.rotation = Vector3.zero;
                            // Without a surface, emission comes from a 0.04 box at the region
                            // centre instead of the source blade's mesh.
                            shape.scale = Vector3.one * 0.04f;
                        }
                        ParticleSystem.MainModule mainNoMesh = particles.main;
                        // Only emitters that were moved onto the blade are resized by fit here;
                        // the others scale through the fitted parent.
                        mainNoMesh.startSizeMultiplier *= fit;
                    }

                    ParticleSystem.MainModule main = particles.main;
                    // Every emitter loops and starts on activation, so the effect runs for as long
                    // as the blade is dressed.
                    main.loop = true;
                    main.playOnAwake = true;
                    // Hierarchy scaling lets the fitted parent scale size the particles.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    if (type == HitData.DamageType.Spirit)
                    {
                        // Keep spirit particles small relative to the blade.
                        main.startSizeMultiplier = Mathf.Min(main.startSizeMultiplier, Mathf.Max(0.05f, modelLength * SpiritPuff));
                        ParticleSystemRenderer pr = particles.GetComponent<ParticleSystemRenderer>();
                        if (pr != null)
                            pr.maxParticleSize = Mathf.Min(pr.maxParticleSize, 0.035f);
                    }

                    ParticleSystem.ExternalForcesModule forces = particles.externalForces;
                    // External forces, collisions and triggers are cut so held-weapon particles
                    // never interact with the world.
                    forces.enabled = false;
                    ParticleSystem.CollisionModule collision = particles.collision;
                    collision.enabled = false;
                    ParticleSystem.TriggerModule trigger = particles.trigger;
                    trigger.enabled = false;
                }

                foreach (Light light in copy.GetComponentsInChildren<Light>(true))
                {
                    // Each light is moved to the region centre in world space, wherever the source
                    // effect had it.
                    light.transform.position = mount.TransformPoint(modelCentre);
                    light.shadows = LightShadows.None;
                    // Range is capped by blade length: length 0.9 gives 0.72, length 2 gives 1.2,
                    // length 0.2 gives 0.25, and a smaller authored range is kept.
                    light.range = Mathf.Min(light.range, Mathf.Clamp(modelLength * 0.8f, 0.25f, 1.2f));
                    light.intensity = Mathf.Min(light.intensity, 0.6f);
                }

                foreach (GameObject child in created)
                    child.SetActive(true);

                // Started explicitly after activation; without true only active systems are
                // returned, and after the activation above that is all of them.
                foreach (ParticleSystem particles in copy.GetComponentsInChildren<ParticleSystem>())
                    particles.Play(false);

                // The caller's list grows only when the whole dressing succeeded; on failure the
                // catch destroys the partial objects and rethrows.
                worn.AddRange(created);
                return true;
            }
            catch
            {
                foreach (GameObject child in created)
                {
                    if (child != null)
                        UnityEngine.Object.Destroy(child);
                }
                throw;
            }
        }

        // The spirit oil draws its glow materials over every mesh of the blade itself, with one
        // light at the blade's centre.
        private static bool DressWhole(Transform mount, HitData.DamageType type, List<GameObject> worn)
        {
            if (mount == null)
                return false;
            Template template = GetTemplate(type);
            // Spirit templates without captured materials have nothing to draw, so nothing is
            // created.
            if (template?.Materials == null || template.Materials.Length == 0)
                return false;
            List<GameObject> created = new List<GameObject>();
            try
            {
                // Each enabled own mesh gets a copy drawn with the spirit materials; disabled ones
                // are left alone.
                foreach (MeshRenderer renderer in mount.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (!OwnMesh(renderer, mount))
                        continue;
                    Mesh sourceMesh = renderer.GetComponent<MeshFilter>().sharedMesh;
                    GameObject copy = new GameObject("PT_OilBladeGlow_" + type);
                    created.Add(copy);
                    copy.SetActive(false);
                    // Identity local pose under the source renderer, with the same shared mesh, so
                    // the overlay draws exactly over the original.
                    copy.transform.SetParent(renderer.transform, false);
                    copy.AddComponent<MeshFilter>().sharedMesh = sourceMesh;
                    MeshRenderer copyRenderer = copy.AddComponent<MeshRenderer>();
                    // At least one slot, so a mesh reporting no submeshes still gets a material.
                    Material[] gm = new Material[Mathf.Max(1, sourceMesh.subMeshCount)];
                    for (int i = 0; i < gm.Length; i++)
                        gm[i] = template.Materials[Mathf.Min(i, template.Materials.Length - 1)];
                    copyRenderer.sharedMaterials = gm;
                    copyRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    copyRenderer.receiveShadows = false;
                    PushFit(copyRenderer, template, Mean(Divide(renderer.transform.lossyScale, mount.lossyScale)));
                }
                foreach (SkinnedMeshRenderer animated in mount.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Ours, not OwnMesh, is used because OwnMesh only accepts MeshRenderers with a
                    // MeshFilter.
                    if (animated == null || !animated.enabled || animated.sharedMesh == null || Ours(animated.transform, mount))
                        continue;
                    GameObject copy = new GameObject("PT_OilBladeGlow_" + type);
                    created.Add(copy);
                    copy.SetActive(false);
                    // A sibling copying the local pose, with the same bones and root bone, so the
                    // overlay deforms with the original's skeleton.
                    copy.transform.SetParent(animated.transform.parent, false);
                    copy.transform.localPosition = animated.transform.localPosition;
                    copy.transform.localRotation = animated.transform.localRotation;
                    copy.transform.localScale = animated.transform.localScale;
                    SkinnedMeshRenderer copyRenderer = copy.AddComponent<SkinnedMeshRenderer>();
                    copyRenderer.sharedMesh = animated.sharedMesh;
                    copyRenderer.bones = animated.bones;
                    copyRenderer.rootBone = animated.rootBone;
                    copyRenderer.localBounds = animated.localBounds;
                    Material[] gm = new Material[Mathf.Max(1, animated.sharedMesh.subMeshCount)];
                    for (int i = 0; i < gm.Length; i++)
                        gm[i] = template.Materials[Mathf.Min(i, template.Materials.Length - 1)];
                    copyRenderer.sharedMaterials = gm;
                    copyRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    copyRenderer.receiveShadows = false;
                    PushFit(copyRenderer, template, Mean(Divide(animated.transform.lossyScale, mount.lossyScale)));
                }
                if (created.Count == 0)
                    return false;

                Bounds bounds = new Bounds();
                bool have = false;
                foreach (GameObject copy in created)
                {
                    // For mesh overlays the parent is the source renderer; for skinned overlays it
                    // is the original's parent, which is skipped when it has no renderer.
                    Renderer measure = copy.transform.parent.GetComponent<Renderer>();
                    if (measure == null)
                        continue;
                    if (!have)
                    {
                        bounds = measure.bounds;
                        have = true;
                    }
                    else
                    {
                        bounds.Encapsulate(measure.bounds);
                    }
                }

                // One supporting light at the blade's centre.
                GameObject lighted = new GameObject("PT_OilBlade_" + type + "_Light");
                created.Add(lighted);
                lighted.SetActive(false);
                lighted.transform.SetParent(mount, false);
                // Falls back to the mount's position when no overlay parent had a renderer to
                // measure.
                lighted.transform.position = have ? bounds.center : mount.position;
                Light light = lighted.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = Soulrotten.Spirit;
                light.shadows = LightShadows.None;
                // The range grows with the blade's bounds and is clamped to 0.5 to 1.4; extents of
                // magnitude 0.5 give 0.8, as does the no-bounds case.
                light.range = Mathf.Clamp(have ? bounds.extents.magnitude * 1.6f : 0.8f, 0.5f, 1.4f);
                light.intensity = 0.45f;

                foreach (GameObject child in created)
                    child.SetActive(true);
                worn.AddRange(created);
                return true;
            }
            catch
            {
                foreach (GameObject child in created)
                {
                    if (child != null)
                        UnityEngine.Object.Destroy(child);
                }
                throw;
            }
        }

        // Scale the captured vertex push properties by the source glow's scale over the target
        // mesh's, per renderer through a property block. No-op if no properties were captured.
        private static void PushFit(Renderer renderer, Template template, float targetScale)
        {
            if (template.Push.Count == 0)
            {
                LastFit = "no push";
                return;
            }
            // The push shrinks as the target mesh's scale grows relative to the source glow's own.
            float factor = template.RefScale / Mathf.Max(0.0001f, targetScale);
            var block = new MaterialPropertyBlock();
            // The renderer's existing block is read first so that values set elsewhere survive,
            // and the shared materials themselves are never changed.
            renderer.GetPropertyBlock(block);
            foreach (KeyValuePair<string, float> kv in template.Push)
                block.SetFloat(kv.Key, kv.Value * factor);
            renderer.SetPropertyBlock(block);
            LastFit = $"source scale {template.RefScale:0.###}, weapon mesh scale {targetScale:0.###}, push x{factor:0.####}";
        }

        public static void ClearTemplates()
        {
            // Emptying the cache together with destroying the shelf means GetTemplate and Shelf
            // both rebuild from scratch in the next world.
            cache.Clear();
            if (shelf != null)
                UnityEngine.Object.Destroy(shelf.gameObject);
            shelf = null;
        }

        // The next world must not reuse a template shelf that still references the previous one.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class WorldShutdown
        {
            /// <summary>
            /// Harmony runs this before ZNet.Shutdown, clearing the glow state first and then the
            /// templates and shelf.
            /// </summary>
            private static void Prefix()
            {
                Oils.Glow.ClearWorld();
                OilWeaponVisuals.ClearTemplates();
            }
        }
    }
}
