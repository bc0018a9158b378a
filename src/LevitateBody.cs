/*
 * Keeps a levitating humanoid player's limbs steady and draws particle clouds and rain around it.
 * The component is added to each player in its Awake and runs every LateUpdate, after animation.
 * Arm rotations are recorded while standing idle on the ground, and leg rotations in free flying
 * frames; the bones are then blended back toward those records with eased weights. The same pass
 * decides whether a cloud under the body and a rain emitter should run and at what radius, and
 * builds each particle system lazily the first time it is wanted. Materials are found once in game
 * prefabs or built in code, cached in static fields shared by all players, and cleared when the
 * network scene is destroyed.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Тело парения: в воздухе руки держат стойку, снятую на земле, ноги — позу,
    // снятую после отрыва; под телом облако, при желании — дождь.
    public sealed class LevitateBody : MonoBehaviour
    {
        /// <summary>
        /// Arm bones whose local rotations are recorded into stance and blended back in flight; the
        /// order must match the bones array filled in Awake.
        /// </summary>
        static readonly HumanBodyBones[] Arms =
        {
            HumanBodyBones.LeftShoulder,   HumanBodyBones.LeftUpperArm,
            HumanBodyBones.LeftLowerArm,   HumanBodyBones.LeftHand,
            HumanBodyBones.RightShoulder,  HumanBodyBones.RightUpperArm,
            HumanBodyBones.RightLowerArm,  HumanBodyBones.RightHand
        };

        // бедро, голень, стопа, пальцы и симметрия; таз не задеваем.
        static readonly HumanBodyBones[] Legs =
        {
            HumanBodyBones.LeftUpperLeg,   HumanBodyBones.LeftLowerLeg,
            HumanBodyBones.LeftFoot,       HumanBodyBones.LeftToes,
            HumanBodyBones.RightUpperLeg,  HumanBodyBones.RightLowerLeg,
            HumanBodyBones.RightFoot,      HumanBodyBones.RightToes
        };

        /// <summary>
        /// Weight change per second toward the target, so a full blend from 0 to 1 takes 1/4 = 0.25
        /// s.
        /// </summary>
        const float Ease = 4f;          // /с, ~0.3 с в одну сторону
        /// <summary>
        /// At 10 per second the leg blend goes from 0 to 1 in 0.1 s.
        /// </summary>
        const float LegEase = 10f;      // ноги быстрее

        /// <summary>
        /// Full-path hash of the idle state on animator layer 1; arms are recorded and held only
        /// while that layer is in this state.
        /// </summary>
        static readonly int UpperIdle = Animator.StringToHash("upperbody.None");
        /// <summary>
        /// Animator integer parameter; Wanted returns zero unless it is above zero.
        /// </summary>
        static readonly int StateI = Animator.StringToHash("statei");

        Player player;
        Animator anim;
        /// <summary>
        /// bones and stance run parallel to Arms, legs and hover to Legs; a bone the animator lacks
        /// stays null and is skipped everywhere.
        /// </summary>
        Transform[] bones, legs;
        Quaternion[] stance, hover;   // поза верха в земле / ног в воздухе
        ParticleSystem cloud, rain;
        /// <summary>
        /// Set true by the first recording and never reset, so blending never uses the
        /// default-filled arrays.
        /// </summary>
        bool captured, hovered;
        /// <summary>
        /// Current blend weights in 0..1; zero leaves the animated pose untouched.
        /// </summary>
        float weight, legWeight;

        /// <summary>
        /// Static caches shared by every player; a Looked flag marks a finished search, so a failed
        /// search isn't repeated each frame until the scene reset clears it.
        /// </summary>
        static Material cloudMaterial;
        static bool cloudLooked;
        static Material rainMaterial;
        static bool rainLooked;

        /// <summary>
        /// Prefab names tried in order; the first one that yields a material wins.
        /// </summary>
        static readonly string[] CloudSources = { "vfx_ocean_clouds", "vfx_swamp_mist", "vfx_mistlands_mist" };
        static readonly string[] RainSources = { "Draugr_Elite", "Skeleton_Poison", "skeleton_mace" };

        /// <summary>
        /// Adds the component only when the player has none, so repeated calls never stack two
        /// copies.
        /// </summary>
        public static void Ensure(Player p)
        {
            if (p != null && p.GetComponent<LevitateBody>() == null)
                p.gameObject.AddComponent<LevitateBody>();
        }

        void Awake()
        {
            player = GetComponent<Player>();
            anim = player != null ? player.m_animator : null;
            // Without a humanoid animator there are no bones to hold, so the component disables
            // itself and LateUpdate never runs.
            if (anim == null || !anim.isHuman) { enabled = false; return; }
            bones = new Transform[Arms.Length];
            stance = new Quaternion[Arms.Length];
            for (int i = 0; i < Arms.Length; i++)
                bones[i] = Utils.GetBoneTransform(anim, Arms[i]);
            legs = new Transform[Legs.Length];
            hover = new Quaternion[Legs.Length];
            for (int i = 0; i < Legs.Length; i++)
                legs[i] = Utils.GetBoneTransform(anim, Legs[i]);
        }

        // В конце кадра: после разбора анимаций.
        void LateUpdate()
        {
            if (player == null || anim == null) return;
            bool on = LevitateAnimation.Declared(player) != LevitateAnimation.Pose.None;
            // Rain amount from another source; positive means rain is wanted, and its sign is
            // reused below as a flag.
            float rain = AirRain.Declared(player);
            bool clouds = on && LevitateAnimation.HasCloud(player);
            // When not levitating, with the rain aura on and ground within 1 unit below, the
            // amount is negated: the emitter then sits 4.2 above the body instead of at the feet,
            // and the rain no longer asks for a cloud.
            if (rain > 0 && !on && AuraLooks.IsOn(player, AuraLooks.Kind.Rain) &&
                Floor.Below(transform.position, 1f, out _))
                rain = -rain;
            bool storm = StormLord.CloudOf(player);
            // A storm forces the StormPuff sentinel radius; otherwise a positive rain amount sizes
            // the cloud, and 0 gives the plain small cloud.
            Cloud(clouds || rain > 0, storm ? StormPuff : rain > 0 ? rain : 0);
            float amount = Mathf.Abs(rain);
            if (this.rain != null)
                this.rain.transform.localPosition = new Vector3(0, rain < 0 ? 4.2f : 0.05f, 0);
            // Sampled once, so the arm and leg decisions in this frame agree.
            bool keep = Busy();

            // Out of levitation the arm stance is refreshed and the blend fades out, letting
            // animation run freely; in the air the blend eases toward Wanted, 0 or 1.
            if (!on) { Remember(); weight = Mathf.MoveTowards(weight, 0, Time.deltaTime * Ease); }
            else weight = Mathf.MoveTowards(weight, Wanted(), Time.deltaTime * Ease);

            // Поза ног снимается в каждом свободном кадре в полёте.
            if (on && !keep) { RememberHover(); legWeight = Mathf.MoveTowards(legWeight, 0, Time.deltaTime * LegEase); }
            else legWeight = Mathf.MoveTowards(legWeight, on && LevitateAnimation.Legs && hovered ? 1 : 0, Time.deltaTime * LegEase);

            // River rain keeps the emitter running with the radius from LevitateStorm; a positive
            // rain amount overrides that radius.
            bool riverRain = on && LevitateAnimation.HasRain(player);
            Rain(riverRain || amount > 0, amount > 0 ? amount : LevitateStorm.Radius(player));

            // Облако и дождь не вращаются вслед телу.
            if (cloud != null) cloud.transform.rotation = Quaternion.identity;
            if (this.rain != null) this.rain.transform.rotation = Quaternion.identity;

            // Slerp from this frame's animated rotation toward the stored stance by weight: at 0.5
            // the bone sits halfway. Because the animator has already written the pose this frame,
            // the result overrides it until the next evaluation.
            if (weight > 0.001f && captured && bones != null)
                for (int i = 0; i < bones.Length; i++)
                {
                    Transform b = bones[i];
                    if (b != null) b.localRotation = Quaternion.Slerp(b.localRotation, stance[i], weight);
                }
            // Legs are held only while an attack, block or bow draw is under way in flight; in
            // free frames the pose is re-recorded and the weight falls, so the hold always uses
            // the last free frame's pose.
            if (legWeight > 0.001f && hovered && legs != null)
                for (int i = 0; i < legs.Length; i++)
                {
                    Transform b = legs[i];
                    if (b != null) b.localRotation = Quaternion.Slerp(b.localRotation, hover[i], legWeight);
                }
        }

        /// <summary>
        /// Attacks, blocks and bow draws need their own animation, so recording and the arm hold
        /// both stop during them.
        /// </summary>
        bool Busy()
        {
            return player.InAttack() || player.IsBlocking() || player.IsDrawingBow();
        }

        /// <summary>
        /// Copies the current leg rotations; called on every free flying frame.
        /// </summary>
        void RememberHover()
        {
            if (legs == null) return;
            for (int i = 0; i < legs.Length; i++)
                if (legs[i] != null) hover[i] = legs[i].localRotation;
            hovered = true;
        }

        /// <summary>
        /// Target arm weight: 1 only when the hands option is set, a ground stance exists, statei
        /// is positive, nothing is busy and the upper layer is idle; any failed check lets the
        /// animation through.
        /// </summary>
        float Wanted()
        {
            if (!LevitateAnimation.Hands || !captured) return 0;
            if (anim.GetInteger(StateI) <= 0) return 0;
            if (Busy()) return 0;
            if (anim.GetCurrentAnimatorStateInfo(1).fullPathHash != UpperIdle) return 0;
            return 1;
        }

        /// <summary>
        /// Records the arm stance only in a clean idle pose on the ground, so a swing or a fall is
        /// never frozen into the flying stance.
        /// </summary>
        void Remember()
        {
            if (bones == null || !player.IsOnGround() || Busy()) return;
            if (anim.GetCurrentAnimatorStateInfo(1).fullPathHash != UpperIdle) return;
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null) stance[i] = bones[i].localRotation;
            captured = true;
        }

        // -------------------------------------------------------------- облако

        static Material CloudMaterial()
        {
            // A missing scene returns before the flag is set, so a later call searches again once
            // the scene exists.
            if (cloudLooked) return cloudMaterial;
            ZNetScene sc = ZNetScene.instance;
            if (sc == null) return null;
            cloudLooked = true;
            foreach (string name in CloudSources)
            {
                GameObject prefab = sc.GetPrefab(name);
                // Includes inactive children; only the first renderer found in each prefab is
                // checked.
                ParticleSystemRenderer r = prefab != null ? prefab.GetComponentInChildren<ParticleSystemRenderer>(true) : null;
                if (r != null && r.sharedMaterial != null)
                {
                    cloudMaterial = r.sharedMaterial;
                    Plugin.Log?.LogInfo("Парение: материал облака взят у " + name +
                        " (" + cloudMaterial.name + ")");
                    break;
                }
            }
            if (cloudMaterial == null)
                Plugin.Log?.LogWarning("Парение: не нашёл материала облака");
            return cloudMaterial;
        }

        /// <summary>
        /// Builds the small default cloud as a child 0.1 above the body's origin; with no material
        /// nothing is built, and Cloud calls this again on each frame the cloud is wanted.
        /// </summary>
        void BuildCloud()
        {
            Material mat = CloudMaterial();
            if (mat == null) return;
            GameObject go = new GameObject("PT_LevitateCloud");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0, 0.1f, 0);
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.duration = 3f;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.Local; // едут с объектом
            main.scalingMode = ParticleSystemScalingMode.Local;
            // At 14 per second with lifetimes of 1.8 to 3 s, about 25 to 42 puffs are alive, under
            // the cap of 64.
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.03f, 0.18f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.9f, 1.7f);
            // Random start angle across a full turn, in radians.
            main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, 0.85f));
            main.gravityModifier = new ParticleSystem.MinMaxCurve(0f); // лёгкий дым — не падает
            main.maxParticles = 64;

            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = true;
            em.rateOverTime = new ParticleSystem.MinMaxCurve(14f);

            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale = new Vector3(1f, 0.1f, 1f);

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient fade = new Gradient();
            // Alpha rises from 0 to 1 over the first quarter of life, holds until 0.6, then falls
            // to 0, so puffs never pop in or out.
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(fade);

            ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
            rot.enabled = true;
            // Slow random spin in either direction.
            rot.z = new ParticleSystem.MinMaxCurve(-0.35f, 0.35f);

            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.sortingFudge = 2f;

            cloud = ps;
            Plugin.Log?.LogInfo("Парение: облако построено");
        }

        static Material RainMaterial()
        {
            // Cached like the cloud material; a missing scene leaves the flag unset so a later
            // call searches again.
            if (rainLooked) return rainMaterial;
            ZNetScene sc = ZNetScene.instance;
            if (sc == null) return null;
            rainLooked = true;
            foreach (string name in RainSources)
            {
                GameObject prefab = sc.GetPrefab(name);
                if (prefab == null) continue;
                foreach (ParticleSystemRenderer r in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    // Берём первый материал, в имени которого есть «rain».
                    if (r.sharedMaterial == null || !r.sharedMaterial.name.Contains("rain")) continue;
                    rainMaterial = r.sharedMaterial;
                    break;
                }
                // Stops at the first prefab that gave a match.
                if (rainMaterial != null) break;
            }
            // Falls back to whatever cloud material is cached, which is still null if the cloud
            // was never searched.
            if (rainMaterial == null) rainMaterial = cloudMaterial;
            return rainMaterial;
        }

        void BuildRain()
        {
            Material mat = RainMaterial();
            if (mat == null) return;
            GameObject go = new GameObject("PT_LevitateRain");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0, 0.05f, 0);
            go.transform.localScale = Vector3.one;

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World; // дождь стоит
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(5f, 9f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.11f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.78f, 0.86f, 1f, 0.65f));
            main.gravityModifier = new ParticleSystem.MinMaxCurve(0.5f);
            main.maxParticles = 700;

            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = true;
            // At 220 per second with lifetimes of 0.7 to 1.4 s, roughly 150 to 310 drops are
            // alive, below the cap of 700.
            em.rateOverTime = new ParticleSystem.MinMaxCurve(220f);

            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Box;
            // Turns the flat box to lie horizontally so it fires drops downward; Rain replaces the
            // 8 by 8 size on its first call.
            sh.rotation = new Vector3(90f, 0, 0);
            sh.scale = new Vector3(8f, 8f, 0.1f);

            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            // Stretched billboards draw each drop as a streak along its velocity.
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.lengthScale = 3.5f;
            r.velocityScale = 0.06f;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;

            rain = ps;
            Plugin.Log?.LogInfo("Парение: дождь построен, капли " + mat.name);
        }

        /// <summary>
        /// Builds the emitter only on the first frame it is wanted. The box is resized whenever the
        /// diameter changes: a radius of 3 gives a 6 by 6 area. Play and Stop run only when the
        /// emitting state must change, and stopping lets drops already falling finish.
        /// </summary>
        void Rain(bool want, float radius)
        {
            if (rain == null)
            {
                if (!want) return;
                BuildRain();
                if (rain == null) return;
            }
            ParticleSystem.ShapeModule sh = rain.shape;
            float diameter = radius * 2f;
            if (!Mathf.Approximately(sh.scale.x, diameter))
                sh.scale = new Vector3(diameter, diameter, 0.1f);
            if (want == rain.isEmitting) return;
            if (want) rain.Play();
            else rain.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        void Cloud(bool want, float radius)
        {
            if (cloud == null)
            {
                if (!want) return;
                BuildCloud();
                if (cloud == null) return;
            }
            // Restyles only when the radius moves by more than 0.01; cloudRadius starts at -1, so
            // the first wanted call with 0 always runs Size.
            if (want && Mathf.Abs(radius - cloudRadius) > 0.01f) Size(radius);
            // Storm clouds and sized hive clouds use the hive material, whose tint follows the
            // sun.
            if (want && (cloudRadius > 0 || cloudRadius == StormPuff)) HiveLight();
            if (want == cloud.isEmitting) return;
            if (want)
            {
                // Clear removes puffs left from the previous run, so a restart doesn't show a
                // stale cloud. Play and Stop include child systems, so the belly starts and stops
                // with the top layer.
                cloud.Clear();
                cloud.Play();
            }
            else cloud.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        /// <summary>
        /// Radius that gives the scale factor k = 1 in Size.
        /// </summary>
        const float BaseHive = 3f;
        /// <summary>
        /// Sentinel radius for the storm cloud, distinct from 0 (plain cloud) and from the starting
        /// -1.
        /// </summary>
        const float StormPuff = -2f;
        /// <summary>
        /// Last radius applied by Size; -1 means none yet.
        /// </summary>
        float cloudRadius = -1f;
        /// <summary>
        /// Darker lower layer, created on demand by Belly as a child of the cloud.
        /// </summary>
        ParticleSystem belly;

        static Material hiveMaterial;
        static bool hiveLooked;
        /// <summary>
        /// Frame of the last HiveLight update, shared by all players so the shared material is
        /// tinted at most once per frame.
        /// </summary>
        static int hiveLitFrame = -1;
        static Texture2D softPuff;

        /// <summary>
        /// Builds once a 64 by 64 soft round puff: alpha falls from the center to zero at the edge,
        /// two Perlin layers roughen that edge, and the same noise sets a grey from 215 to 255.
        /// </summary>
        static Texture2D SoftPuff()
        {
            if (softPuff != null) return softPuff;
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            t.name = "PT_HivePuff";
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // u and v map pixel centers to -1..1, so rd is 0 at the middle and 1 at the edge
                // midpoints.
                float u = (x + 0.5f) / 64f * 2f - 1f, v = (y + 0.5f) / 64f * 2f - 1f;
                float rd = Mathf.Sqrt(u * u + v * v);
                float tex = Mathf.PerlinNoise(x * 0.11f + 3.1f, y * 0.11f + 7.7f) * 0.5f
                          + Mathf.PerlinNoise(x * 0.27f + 11.0f, y * 0.27f + 2.0f) * 0.5f;
                // Noise at 0.5 leaves the radius unchanged; at 1 it moves the edge 0.14 inward, at
                // 0 the same amount outward.
                float wob = rd + (tex - 0.5f) * 0.28f;        // неровный край
                float a = Mathf.Clamp01(1f - wob);
                // For example, a = 0.5 stays 0.5 and a = 0.2 becomes 0.104, which thins the rim.
                a = a * a * (3f - 2f * a);                    // SmoothStep: по краю пуфа
                // For noise in 0..1 the grey spans 215..255, inside the byte range.
                byte v8 = (byte)(215f + 40f * tex);

                px[y * 64 + x] = new Color32(v8, v8, v8, (byte)(a * 255f));
            }
            t.SetPixels32(px);
            // Builds mipmaps and releases the CPU copy, leaving the texture non-readable; it
            // survives scene loads and is reused.
            t.Apply(true, true);
            UnityEngine.Object.DontDestroyOnLoad(t);
            return softPuff = t;
        }

        static Material HiveMaterial()
        {
            if (hiveLooked) return hiveMaterial;
            // Set before the search, so even a failed search is not repeated until the scene reset
            // clears it.
            hiveLooked = true;
            Texture tex = null;
            Material proto = null;
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null) continue;
                // The smoke texture is used only in the log line below.
                if (tex == null && m.name == "smoke" && m.HasProperty("_MainTex")) tex = m.GetTexture("_MainTex");
                if (proto == null && m.name == "rain_fogclouds") proto = m;
            }
            // A new material from the found shader carries the procedural puff in the transparent
            // queue 3000; without a shader the game's rain_fogclouds material, or null, is used.
            Shader shader = GameShaders.Find(new[] { "Legacy Shaders/Particles/Alpha Blended", "Sprites/Default" });
            if (shader != null)
            {
                hiveMaterial = new Material(shader) { name = "PT_HiveCloud", mainTexture = SoftPuff(), renderQueue = 3000 };
                UnityEngine.Object.DontDestroyOnLoad(hiveMaterial);
            }
            else hiveMaterial = proto;
            Plugin.Log?.LogInfo("Туча улья: материал " + (hiveMaterial != null
                ? hiveMaterial.name + " (" + hiveMaterial.shader.name + ", " + (tex != null ? tex.name : "-") + ")"
                : "не найден, облако парения"));
            return hiveMaterial;
        }

        /// <summary>
        /// Perceived brightness with the common 0.299/0.587/0.114 weights.
        /// </summary>
        static float Lum(Color c) => 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;

        // Яркость тучи улья следует за солнцем и не превышает яркости тумана.
        static void HiveLight()
        {
            // Tints only the material built here, and at most once per frame.
            if (hiveMaterial == null || hiveMaterial.name != "PT_HiveCloud" || hiveLitFrame == Time.frameCount) return;
            hiveLitFrame = Time.frameCount;
            Light sun = EnvMan.instance != null && EnvMan.instance.m_dirLight != null
                ? EnvMan.instance.m_dirLight : RenderSettings.sun;
            float lit = sun != null && sun.isActiveAndEnabled ? sun.intensity * Lum(sun.color) : 0;
            // Example: lit of 0.15 or less gives 0.12, lit 1 gives 1, and lit 0.575 gives 0.12 +
            // 0.88 × 0.5 = 0.56.
            float b = 0.12f + 0.88f * Mathf.Clamp01((lit - 0.15f) / 0.85f);
            // Compares fog brightness with the upper tint's, about 0.58: fog at 0.29 caps b near
            // 0.5, so the cloud stays no brighter than the fog.
            float thinn = Lum(RenderSettings.fogColor) / Mathf.Max(0.05f, Lum(HiveTop));
            b = Mathf.Clamp(Mathf.Min(b, Mathf.Max(0.12f, thinn)), 0.12f, 1f);
            HiveBrightness = b;
            Color c = new Color(b, b, b * 1.04f, 1f);
            // The blue channel is raised by 4%; a _TintColor property receives half the color,
            // alpha included.
            if (hiveMaterial.HasProperty("_TintColor")) hiveMaterial.SetColor("_TintColor", c * 0.5f);
            else if (hiveMaterial.HasProperty("_Color")) hiveMaterial.SetColor("_Color", c);
        }

        /// <summary>
        /// Restyles the cloud for a radius: StormPuff gives a small dense puff with a belly, 0 or
        /// less restores the BuildCloud defaults and hides the belly, and a positive radius gives a
        /// wide hive cloud.
        /// </summary>
        void Size(float radius)
        {
            cloudRadius = radius;
            ParticleSystem.MainModule main = cloud.main;
            ParticleSystem.EmissionModule em = cloud.emission;
            ParticleSystem.ShapeModule sh = cloud.shape;
            ParticleSystemRenderer r = cloud.GetComponent<ParticleSystemRenderer>();
            // The hive look uses the hive material, falling back to the cloud material when none
            // exists.
            Material mat = radius > 0 || radius == StormPuff ? HiveMaterial() ?? CloudMaterial() : CloudMaterial();
            if (r != null && mat != null && r.sharedMaterial != mat) r.sharedMaterial = mat;

            if (radius == StormPuff)
            {
                main.startSize = new ParticleSystem.MinMaxCurve(0.8f, 1.4f);
                main.maxParticles = 120;
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(HiveTop.r * 0.9f, HiveTop.g * 0.95f, HiveTop.b, 0.42f),
                    new Color(HiveTop.r, HiveTop.g, HiveTop.b * 1.05f, 0.36f));
                em.rateOverTime = new ParticleSystem.MinMaxCurve(34f);
                sh.scale = new Vector3(2.2f, 0.35f, 2.2f);
                cloud.transform.localPosition = new Vector3(0, -0.1f, 0);
                // The belly is sized with fixed values, then its color and rate are overridden for
                // the storm look.
                Belly(1.1f, 1.8f, 0.7f);
                if (belly != null)
                {
                    ParticleSystem.MainModule bellyMain = belly.main;
                    bellyMain.startColor = new ParticleSystem.MinMaxGradient(new Color(HiveUnder.r, HiveUnder.g, HiveUnder.b, 0.38f));
                    ParticleSystem.EmissionModule bellyEm = belly.emission;
                    bellyEm.rateOverTime = new ParticleSystem.MinMaxCurve(22f);
                }
                return;
            }

            if (radius <= 0)
            {
                main.startSize = new ParticleSystem.MinMaxCurve(0.9f, 1.7f);
                main.maxParticles = 64;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, 0.85f));
                em.rateOverTime = new ParticleSystem.MinMaxCurve(14f);
                sh.scale = new Vector3(1f, 0.1f, 1f);
                cloud.transform.localPosition = new Vector3(0, 0.1f, 0);
                if (belly != null)
                {
                    belly.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    belly.gameObject.SetActive(false);
                }
                return;
            }

            // Example: radius 6 gives side 10.2 and k = 2, so puffs of 2 to 3.6 and a rate of 110
            // × 4 = 440, clamped to 330; radius 1 gives k clamped to 0.6 and a rate of 39.6,
            // raised to 40.
            float side = radius * 1.7f;
            float k = Mathf.Clamp(radius / BaseHive, 0.6f, 3f);
            main.startSize = new ParticleSystem.MinMaxCurve(1f * k, 1.8f * k);
            main.maxParticles = 420;
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(HiveTop.r, HiveTop.g, HiveTop.b, 0.6f),
                new Color(HiveTop.r * 1.08f, HiveTop.g * 1.08f, HiveTop.b * 1.08f, 0.55f));
            Belly(radius, side, k);
            em.rateOverTime = new ParticleSystem.MinMaxCurve(Mathf.Clamp(110f * k * k, 40f, 330f));
            sh.scale = new Vector3(side, 0.6f, side);
            cloud.transform.localPosition = new Vector3(0, -0.15f, 0);
        }

        // Нижний, более тёмный слой тучи — копия облака без детей.
        void Belly(float radius, float side, float k)
        {
            // The first call clones the cloud, with its current settings, as the cloud's own child
            // and deletes the clone's children; later calls reuse that clone.
            if (belly == null)
            {
                GameObject go = Instantiate(cloud.gameObject, cloud.transform);
                go.name = "PT_HiveCloudBelly";
                belly = go.GetComponent<ParticleSystem>();
                foreach (Transform child in go.transform)
                    Destroy(child.gameObject);
            }
            belly.gameObject.SetActive(true);
            // Starts the belly only if the top layer is already emitting; otherwise the next Play
            // on the cloud starts it as a child.
            if (cloud.isEmitting && !belly.isEmitting) belly.Play();
            belly.transform.localPosition = new Vector3(0, -0.35f, 0);
            belly.transform.localRotation = Quaternion.identity;

            ParticleSystem.MainModule main = belly.main;
            ParticleSystem.EmissionModule em = belly.emission;
            ParticleSystem.ShapeModule sh = belly.shape;
            main.startSize = new ParticleSystem.MinMaxCurve(0.9f * k, 1.6f * k);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(HiveUnder.r, HiveUnder.g, HiveUnder.b, 0.6f),
                new Color(HiveUnder.r * 0.92f, HiveUnder.g * 0.92f, HiveUnder.b * 0.92f, 0.62f));
            main.maxParticles = 320;
            // Same k-squared scaling as the top layer: k = 2 gives 320, clamped to 260.
            em.rateOverTime = new ParticleSystem.MinMaxCurve(Mathf.Clamp(80f * k * k, 30f, 260f));
            sh.scale = new Vector3(side * 0.85f, 0.35f, side * 0.85f);

            ParticleSystemRenderer r = belly.GetComponent<ParticleSystemRenderer>();
            ParticleSystemRenderer top = cloud.GetComponent<ParticleSystemRenderer>();
            if (r != null && top != null)
            {
                r.sharedMaterial = top.sharedMaterial;
                // Shares the top layer's material and takes a larger sorting fudge, which Unity
                // uses to sort it behind the top layer.
                r.sortingFudge = top.sortingFudge + 1f;
            }
        }

        /// <summary>
        /// Removes the emitters made here; the belly goes with the cloud as its child.
        /// </summary>
        void OnDestroy()
        {
            if (cloud != null)
            {
                Destroy(cloud.gameObject);
                cloud = null;
            }
            if (rain != null)
            {
                Destroy(rain.gameObject);
                rain = null;
            }
        }

        /// <summary>
        /// Upper and lower cloud tints; the lower one is darker in every channel.
        /// </summary>
        static readonly Color HiveTop = new Color(0.5411765f, 0.5882353f, 0.63529414f);
        static readonly Color HiveUnder = new Color(0.37254903f, 0.41568628f, 0.45882353f);

        /// <summary>
        /// Last brightness set by HiveLight, shared by every player; 1 until the first update.
        /// </summary>
        public static float HiveBrightness { get; private set; } = 1f;

        /// <summary>
        /// One-line status of a player's component, in the same language as the log.
        /// </summary>
        public static string Report(Player p)
        {
            LevitateBody lb = p != null ? p.GetComponent<LevitateBody>() : null;
            if (lb == null) return "тела нет";
            return string.Format("руки: стойка {0}, вес {1:0.00}; ", lb.captured ? "снята" : "ещё не снята", lb.weight) +
                   string.Format("ноги: поза {0}, вес {1:0.00}; ", lb.hovered ? "снята" : "ещё не снята", lb.legWeight) +
                   "облако " + (lb.cloud == null ? "не построено" : lb.cloud.isEmitting ? "идёт" : "погашено") +
                   (lb.cloud != null ? string.Format(", частиц {0}", lb.cloud.particleCount) : "") +
                   ", материал " + (cloudMaterial != null ? cloudMaterial.name : cloudLooked ? "НЕ НАЙДЕН" : "не искали") +
                   ", разрешено " + (LevitateAnimation.ForceCloud ? "командой" : "только узлом") +
                   "; дождь " + (lb.rain == null ? "не построен" : lb.rain.isEmitting ? "идёт" : "погашен");
        }

        /// <summary>
        /// Harmony postfix gives every player the component right after its Awake.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Awake")]
        static class Player_Awake
        {
            static void Postfix(Player __instance)
            {
                Ensure(__instance);
            }
        }

        // Материалы привязаны к сцене: при её уходе искать заново.
        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        static class Scene_End
        {
            /// <summary>
            /// Only the material built here is destroyed; materials taken from prefabs are just
            /// forgotten, and the puff texture is kept for reuse.
            /// </summary>
            static void Postfix()
            {
                cloudMaterial = null;
                cloudLooked = false;
                rainMaterial = null;
                rainLooked = false;
                if (hiveMaterial != null && hiveMaterial.name == "PT_HiveCloud")
                    UnityEngine.Object.Destroy(hiveMaterial);
                hiveMaterial = null;
                hiveLooked = false;
            }
        }
    }
}
