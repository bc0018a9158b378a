using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree
{
    /// <summary>
    /// Dresses a weapon in the elemental effect of a source sword.
    ///
    /// The weapon model is measured: the direction of its greatest extent and its length. The source effect is
    /// copied once into an inactive template, stripped of behaviour, and then placed, turned and scaled onto the
    /// weapon. Particles emit from the covered part of the weapon's mesh, and a glow mesh carries the source's
    /// materials.
    /// </summary>
    public static class OilWeaponVisuals
    {
        // Shader floats that displace vertices; they are rescaled per weapon in `PushFit`.
        private static readonly string[] pushProps = { "_VertPush", "_CurlStrength" };
        private static readonly Dictionary<HitData.DamageType, Template> cache =
            new Dictionary<HitData.DamageType, Template>();
        private static Transform shelf;

        internal static string LastFit = "";

        private sealed class Template
        {
            public GameObject Root;
            public Vector3 Centre, Axis, Position, Scale;
            public Quaternion Rotation;
            public float Length, RefScale = 1f;
            public Material[] Materials;
            public readonly Dictionary<string, float> Push = new Dictionary<string, float>();
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        static class WorldShutdown
        {
            static void Prefix()
            {
                // Clears effects and templates before the world shuts down, so none outlive it.
                Oils.Glow.ClearWorld();
                ClearTemplates();
            }
        }

        private static float Mean(Vector3 v)
        {
            return (Mathf.Abs(v.x) + Mathf.Abs(v.y) + Mathf.Abs(v.z)) / 3f;
        }

        public static string SourcePrefab(HitData.DamageType type)
        {
            switch (type)
            {
                case HitData.DamageType.Fire: return "SwordDyrnwyn";
                case HitData.DamageType.Lightning: return "SwordNiedhoggLightning";
                case HitData.DamageType.Poison: return "SwordNiedhoggNature";
                case HitData.DamageType.Frost: return "SwordMistwalker";
            }
            return null;
        }

        public static string EffectPath(HitData.DamageType type)
        {
            switch (type)
            {
                case HitData.DamageType.Fire: return "Burny vfx";
                case HitData.DamageType.Lightning: return "default/glow";
                case HitData.DamageType.Poison: return "default/glow";
                case HitData.DamageType.Frost: return "Mistwalker";
            }
            return null;
        }

        /// <summary>
        /// An inactive holder for the templates, kept across scene loads until the templates are cleared.
        /// </summary>
        private static Transform Shelf()
        {
            if (shelf != null) return shelf;
            var holder = new GameObject("PT_OilBladeTemplates");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            return shelf = holder.transform;
        }

        private static bool OwnMesh(MeshRenderer renderer, Transform model)
        {
            if (renderer == null || !renderer.enabled) return false;
            var f = renderer.GetComponent<MeshFilter>();
            if (f == null || f.sharedMesh == null) return false;
            var t = renderer.transform;
            while (t != null && t != model)
            {
                // Skips meshes this add-on or the game has already added as glow, so a dressed
                // weapon measures the same as a bare one.
                if (t.name.StartsWith("PT_Oil") || t.name == "UpgraderGlow" || t.name == "glow") return false;
                t = t.parent;
            }
            return true;
        }

        /// <summary>
        /// Measures in the model's space: the bounding box of every visible mesh under the model,
        /// its longest side as the axis and length, and the renderer whose mesh spans the most as
        /// the one to cover.
        /// </summary>
        private static bool Measure(Transform model, out Vector3 centre, out Vector3 axis, out float length, out MeshRenderer largest)
        {
            centre = Vector3.zero; axis = Vector3.forward; length = 0f; largest = null;
            bool any = false;
            Bounds box = new Bounds();
            var matrixToModel = new List<Matrix4x4>();
            float best = 0f;
            foreach (var renderer in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!OwnMesh(renderer, model)) continue;
                var mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
                // Takes a mesh's points from its own space into the model's space, so meshes on
                // nested, turned or scaled children land in one box.
                Matrix4x4 m = model.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                if (mesh.isReadable)
                {
                    foreach (Vector3 v in mesh.vertices)
                    {
                        Vector3 p = m.MultiplyPoint3x4(v);
                        if (!any) { box = new Bounds(p, Vector3.zero); any = true; } else box.Encapsulate(p);
                    }
                }
                else
                {
                    // A mesh whose vertices cannot be read contributes the eight corners of its
                    // local bounds instead, which can give a looser box.
                    var b = mesh.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = b.center + Vector3.Scale(b.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        Vector3 p = m.MultiplyPoint3x4(corner);
                        if (!any) { box = new Bounds(p, Vector3.zero); any = true; } else box.Encapsulate(p);
                    }
                }
                // Picks the emitting mesh by the squared length of its transformed bounds
                // diagonal, so a small mesh scaled up can outrank a large one.
                float e = m.MultiplyVector(mesh.bounds.size).sqrMagnitude;
                if (e > best) { best = e; largest = renderer; }
            }
            if (!any) return false;
            Vector3 s = box.size;
            centre = box.center;
            // Ties go to z, then y: a cube picks forward, and a box with x equal to y but longer
            // than z picks up.
            axis = s.z >= s.x && s.z >= s.y ? Vector3.forward : (s.y >= s.x ? Vector3.up : Vector3.right);
            length = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
            // A model under 0.05 units long is rejected as too small to fit an effect to.
            return length > 0.05f;
        }

        private static Template GetTemplate(HitData.DamageType type)
        {
            Template cached;
            // A template whose root was destroyed, for instance by `ClearTemplates`, is rebuilt
            // rather than reused.
            if (cache.TryGetValue(type, out cached) && cached.Root != null) return cached;
            string name = SourcePrefab(type);
            if (name == null) return null;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            // Falls back to the scene's prefabs when the item database is not yet up or lacks the
            // sword.
            if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(name);
            var attach = prefab != null ? prefab.transform.Find("attach") : null;
            var source = attach != null ? attach.Find(EffectPath(type)) : null;
            if (source == null) return null;

            Vector3 centre, axis; float length; MeshRenderer largest;
            // Measures the source sword's attach point so the effect's own offset can be mapped
            // onto other weapons.
            if (!Measure(attach, out centre, out axis, out length, out largest)) return null;

            // The copy sits under the inactive shelf and is kept inactive, so its particles and
            // scripts never start in the template.
            GameObject root = Object.Instantiate(source.gameObject, Shelf());
            root.SetActive(false);
            try
            {
                // Strips behaviour, sound, physics and force fields, leaving only the visual parts
                // to be cloned onto weapons.
                foreach (var b in root.GetComponentsInChildren<MonoBehaviour>(true)) Object.Destroy(b);
                foreach (var a in root.GetComponentsInChildren<AudioSource>(true)) Object.Destroy(a);
                foreach (var c in root.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
                foreach (var r in root.GetComponentsInChildren<Rigidbody>(true)) Object.Destroy(r);
                foreach (var f in root.GetComponentsInChildren<ParticleSystemForceField>(true)) Object.Destroy(f);

                Material[] materials = null;
                var sourceRenderer = source.GetComponentInChildren<MeshRenderer>(true);
                // The source mesh's scale relative to the attach point is the reference that
                // `PushFit` compares a weapon's scale against.
                float sourceScale = sourceRenderer != null ? Mean(Divide(sourceRenderer.transform.lossyScale, attach.lossyScale)) : 1f;
                foreach (var r in root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Frost keeps no materials, so it gets particles but no glow mesh.
                    if (materials == null && type != HitData.DamageType.Frost) materials = r.sharedMaterials;
                    Object.Destroy(r);
                }
                foreach (var f in root.GetComponentsInChildren<MeshFilter>(true)) Object.Destroy(f);

                var template = new Template();
                template.Root = root;
                template.Centre = centre;
                template.Axis = axis;
                template.Length = length;
                // Position, rotation and scale are stored relative to the attach point, so they
                // can be reapplied under any mount.
                template.Position = attach.InverseTransformPoint(source.position);
                template.Rotation = Quaternion.Inverse(attach.rotation) * source.rotation;
                template.Scale = Divide(source.lossyScale, attach.lossyScale);
                template.Materials = materials;
                // Floored to keep the push ratio finite.
                template.RefScale = Mathf.Max(0.0001f, sourceScale);
                if (materials != null)
                    foreach (var m in materials)
                        foreach (var prop in pushProps)
                            if (m != null && m.HasProperty(prop) && !template.Push.ContainsKey(prop))
                                template.Push[prop] = m.GetFloat(prop);
                root.name = "PT_OilBladeTemplate_" + type;
                cache[type] = template;
                return template;
            }
            catch
            {
                Object.Destroy(root);
                throw;
            }
        }

        private static Vector3 Divide(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
        }

        /// <summary>
        /// The scale applied to the source effect to fit a weapon of the target length.
        /// </summary>
        public static float FitScale(float sourceLength, float targetLength)
        {
            return OilCoverage.ParticleScale(sourceLength, targetLength);
        }

        public static bool TryDress(Transform mount, HitData.DamageType type, List<GameObject> worn,
            WeaponKind weaponKind = WeaponKind.Swords)
        {
            Vector3 centre, axis; float length; MeshRenderer model;
            if (mount == null || !Measure(mount, out centre, out axis, out length, out model)) return false;

            // The widest cross-section beyond a quarter of the length behind and ahead of the centre.
            float reach = 0f, rear = 0f;
            foreach (var renderer in mount.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!OwnMesh(renderer, mount)) continue;
                Mesh mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
                if (!mesh.isReadable) continue;
                Matrix4x4 toModel = mount.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                foreach (Vector3 vertex in mesh.vertices)
                {
                    Vector3 point = toModel.MultiplyPoint3x4(vertex) - centre;
                    float along = Vector3.Dot(point, axis);
                    Vector3 across = point - axis * along;
                    if (along < -length * 0.25f) reach = Mathf.Max(reach, across.sqrMagnitude);
                    if (along > length * 0.25f)  rear  = Mathf.Max(rear,  across.sqrMagnitude);
                }
            }
            var region = OilCoverage.Select(weaponKind, centre, axis, length, reach, rear);
            // From here on centre, axis and length describe the covered region, not the whole
            // weapon.
            centre = region.Centre; axis = region.Direction; length = region.Length;
            var template = GetTemplate(type);
            if (template == null) return false;

            var made = new List<GameObject>();
            try
            {
                // Built inactive under the shelf and only then moved onto the mount, so nothing
                // plays before it is fitted.
                GameObject flames = Object.Instantiate(template.Root, Shelf());
                made.Add(flames);
                flames.SetActive(false);
                var resources = flames.AddComponent<OilCoverage.Resources>();
                flames.name = "PT_OilBlade_" + type;
                flames.transform.SetParent(mount, false);
                Quaternion turn = Quaternion.FromToRotation(template.Axis, axis);
                float scale = FitScale(template.Length, length);
                // The source's offset from its measured centre is scaled, turned onto the weapon's
                // axis and added to the weapon's centre.
                flames.transform.localPosition = centre + turn * ((template.Position - template.Centre) * scale);
                flames.transform.localRotation = turn * template.Rotation;
                flames.transform.localScale = template.Scale * scale;

                Mesh modelMesh = model.GetComponent<MeshFilter>().sharedMesh;
                Matrix4x4 modelToMount = mount.worldToLocalMatrix * model.transform.localToWorldMatrix;
                Mesh coveredModel = OilCoverage.Surface(modelMesh, modelToMount, region);
                if (coveredModel != null && coveredModel != modelMesh) resources.Meshes.Add(coveredModel);
                if (template.Materials != null && template.Materials.Length > 0 && coveredModel != null)
                {
                    var glowRoot = new GameObject("PT_OilBladeGlow_" + type);
                    made.Add(glowRoot);
                    glowRoot.SetActive(false);
                    glowRoot.transform.SetParent(model.transform, false);
                    glowRoot.AddComponent<MeshFilter>().sharedMesh = coveredModel;
                    var glowRenderer = glowRoot.AddComponent<MeshRenderer>();
                    // One material per submesh; surplus submeshes reuse the last template
                    // material.
                    var materials = new Material[coveredModel.subMeshCount];
                    for (int i = 0; i < materials.Length; i++)
                        materials[i] = template.Materials[Mathf.Min(i, template.Materials.Length - 1)];
                    glowRenderer.sharedMaterials = materials;
                    glowRenderer.shadowCastingMode = ShadowCastingMode.Off;
                    glowRenderer.receiveShadows = false;
                    // The weapon mesh's scale relative to the mount, averaged over the three axes.
                    PushFit(glowRenderer, template, Mean(Divide(model.transform.lossyScale, mount.lossyScale)));
                }

                foreach (var particle in flames.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var shape = particle.shape;
                    if (shape.enabled && (shape.shapeType == ParticleSystemShapeType.MeshRenderer
                        || shape.shapeType == ParticleSystemShapeType.Mesh))
                    {
                        if (coveredModel != null)
                        {
                            shape.shapeType = ParticleSystemShapeType.Mesh;
                            shape.meshRenderer = null;
                            shape.mesh = coveredModel;
                        }
                        else
                        {
                            // Without a covered mesh, emit from a small box at the centre of the covered region.
                            shape.shapeType = ParticleSystemShapeType.Box;
                            shape.meshRenderer = null;
                            shape.mesh = null;
                        }
                        // Emitters are moved onto the model, so the covered mesh, which is in the
                        // model's space, lines up.
                        particle.transform.position = model.transform.position;
                        particle.transform.rotation = model.transform.rotation;
                        particle.transform.localScale = Divide(model.transform.lossyScale, particle.transform.parent.lossyScale);
                        if (coveredModel != null)
                        {
                            shape.position = Vector3.zero;
                            shape.rotation = Vector3.zero;
                            shape.scale = Vector3.one;
                        }
                        else
                        {
                            // The fallback box is placed at the region's centre, taken from mount
                            // space into the model's space.
                            shape.position = model.transform.InverseTransformPoint(mount.TransformPoint(centre));
                            shape.rotation = Vector3.zero;
                            shape.scale = Vector3.one * 0.04f;
                        }
                        var main = particle.main;
                        // Particle size follows the same fit scale as the effect's transform.
                        main.startSizeMultiplier *= scale;
                    }
                    var effectMain = particle.main;
                    effectMain.loop = true; effectMain.playOnAwake = true;
                    // Hierarchy scaling lets the scaled transforms shrink or grow the particles
                    // with the weapon.
                    effectMain.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    // External forces, collisions and triggers are off, so the effect cannot react
                    // to the world.
                    var forces = particle.externalForces; forces.enabled = false;
                    var collision = particle.collision; collision.enabled = false;
                    var trigger = particle.trigger; trigger.enabled = false;
                }
                foreach (var light in flames.GetComponentsInChildren<Light>(true))
                {
                    light.transform.position = mount.TransformPoint(centre);
                    light.shadows = LightShadows.None;
                    // Light reach is 0.8 of the covered length, kept between 0.25 and 1.2, and
                    // never above the source's own range; a covered length of 1 gives 0.8.
                    light.range = Mathf.Min(light.range, Mathf.Clamp(length * 0.8f, 0.25f, 1.2f));
                    light.intensity = Mathf.Min(light.intensity, 0.6f);
                }
                // Activated only once everything is in place.
                foreach (var g in made) g.SetActive(true);
                foreach (var particle in flames.GetComponentsInChildren<ParticleSystem>()) particle.Play(false);
                // Objects are handed to the caller only on success; on failure they are destroyed
                // and the exception goes on.
                worn.AddRange(made);
                return true;
            }
            catch
            {
                foreach (var g in made)
                    if (g != null) Object.Destroy(g);
                throw;
            }
        }

        // Scales the source material's vertex push by the ratio of the source's scale to the weapon mesh's scale.
        private static void PushFit(Renderer renderer, Template template, float targetScale)
        {
            if (template.Push.Count == 0) { LastFit = "no push"; return; }
            // For example a source scale of 1 on a weapon mesh scaled 2 halves the push.
            float ratio = template.RefScale / Mathf.Max(0.0001f, targetScale);
            var block = new MaterialPropertyBlock();
            // Reads the existing block first, so other properties set on this renderer are kept.
            renderer.GetPropertyBlock(block);
            foreach (var kv in template.Push) block.SetFloat(kv.Key, kv.Value * ratio);
            renderer.SetPropertyBlock(block);
            LastFit = string.Format("source scale {0:0.###}, weapon mesh scale {1:0.###}, push x{2:0.####}",
                template.RefScale, targetScale, ratio);
        }

        /// <summary>
        /// Drops the cached templates and their holder; they are rebuilt on next use.
        /// </summary>
        public static void ClearTemplates()
        {
            cache.Clear();
            // Destroying the shelf also destroys every template beneath it.
            if (shelf != null) Object.Destroy(shelf.gameObject);
            shelf = null;
        }
    }
}
