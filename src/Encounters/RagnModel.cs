using UnityEngine;

namespace PassiveTree.Encounters
{
    /// <summary>
    /// Рагн's own model for the events npc: the bundled prefab (skinned mesh and animator) takes the place
    /// of the Haldor-based npc's look. The model is turned around 180 degrees at runtime and the Haldor
    /// original underneath is destroyed. No submesh names, bone names or material slots are hard-coded.
    /// </summary>
    public static class RagnModel
    {
        /// <summary>The folder inside the bundle.</summary>
        public const string Dir = "ragn";

        /// <summary>The model's prefab inside the bundle.</summary>
        private const string PrefabPath = "assets/pt/models/ragn/ragn.prefab";

        public const float Scale = 2.3f;

        public const float Height = 2.1f;

        private static Texture2D black;

        /// <summary>
        /// True once the npc has been given Рагн's model. Not set when the parts are missing.
        /// </summary>
        public static bool Dressed { get; private set; }

        /// <summary>
        /// Turns the npc into Рагн: the prefab in the npc's place, with its own LookAt (weights copied from
        /// Haldor's) and the NpcRig that turns him around. Any part missing means Haldor stays. `go` is the
        /// instantiated Haldor-based npc; the Haldor rig underneath is destroyed.
        /// </summary>
        public static void Dress(GameObject go)
        {
            try
            {
            var prefab = Bundles.Prefab(PrefabPath);
            if (prefab == null)
            {
                Plugin.Log?.LogWarning("[Рагн] своей модели в бандле нет - остаётся облик Хальдора");
                return;
            }

            var src = go.GetComponentInChildren<Animator>(true);
            if (src == null || src.runtimeAnimatorController == null)
            {
                Plugin.Log?.LogWarning("[Рагн] у копии Хальдора нет аниматора - облик Хальдора");
                return;
            }

            // the Haldor rig underneath is removed once the replacement is in place
            var oldColor = src.GetComponentInChildren<SkinnedMeshRenderer>(true);
            var lookAt = src.GetComponent<LookAt>();

            var model = Object.Instantiate(prefab, go.transform, false);
            model.name = "RagnModel";
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale = Vector3.one * Scale;
            // like the rest of the npc: the mesh is on the npc's layer
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = src.gameObject.layer;

            // the animator on the prefab itself, driven by Haldor's animator controller
            var an = model.GetComponent<Animator>() ?? model.AddComponent<Animator>();
            if (an.avatar == null || !an.avatar.isHuman)
            {
                Plugin.Log?.LogWarning("[Рагн] у модели нет гуманоидного аватара - облик Хальдора");
                Object.DestroyImmediate(model);
                return;
            }

            an.runtimeAnimatorController = src.runtimeAnimatorController;
            an.applyRootMotion = true;
            an.cullingMode = src.cullingMode;
            an.updateMode = src.updateMode;

            var look = model.AddComponent<LookAt>();
            if (lookAt != null)
            {
                look.m_bodyWeight = lookAt.m_bodyWeight;
                look.m_headWeight = lookAt.m_headWeight;
                look.m_eyesWeight = lookAt.m_eyesWeight;
                look.m_smoothTime = lookAt.m_smoothTime;
            }
            model.AddComponent<NpcRig>().TurnBody = true;

            // every slot of the mesh takes the one body material, with the old renderer's shadow and
            // quality settings
            var mat = ModelSwap.Material(oldColor != null ? oldColor.sharedMaterial : null, Dir, "Рагн");
            Creature(mat);
            ShaderName = mat != null && mat.shader != null ? mat.shader.name : "";
            foreach (var smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var mats = new Material[Mathf.Max(1, smr.sharedMesh != null ? smr.sharedMesh.subMeshCount : 1)];
                for (var i = 0; i < mats.Length; i++) mats[i] = mat;
                smr.sharedMaterials = mats;
                if (oldColor != null)
                {
                    smr.shadowCastingMode = oldColor.shadowCastingMode;
                    smr.receiveShadows = oldColor.receiveShadows;
                    smr.quality = oldColor.quality;
                }
            }

            if (src.gameObject != go)
                Object.DestroyImmediate(src.gameObject);
            else
            {
                Object.DestroyImmediate(lookAt);
                Object.DestroyImmediate(src);
            }

            // the capsule follows the new model's size
            var col = go.GetComponent<CapsuleCollider>();
            if (col != null)
            {
                col.height = 2.15f;
                col.center = new Vector3(0f, 1.0749999f, 0f);
                col.radius = 0.55f;
            }

            var trader = go.GetComponent<Trader>();
            if (trader != null) trader.m_dialogHeight = 1.9319999f;

            Dressed = true;
            Plugin.Log?.LogInfo(string.Format(
                "[Рагн] своя модель: шейдер {0}, масштаб {1}, контроллер {2}, аватар {3}",
                ShaderName, Scale, an.runtimeAnimatorController.name, an.avatar.name));
            }
            catch (System.Exception e) { Plugin.Log?.LogWarning("[Рагн] модель: " + e.Message); }
        }

        /// <summary>
        /// The NPC's body material: metallic, gloss map and emission switched off, a low uniform gloss
        /// and a white base colour.
        /// </summary>
        public static void Creature(Material mat)
        {
            if (mat == null) return;
            if (black == null)
            {
                black = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "PoV_Black" };
                var px = new Color32[16];
                for (var i = 0; i < px.Length; i++) px[i] = new Color32(0, 0, 0, 255);
                black.SetPixels32(px);
                black.Apply(false, true);
            }
            if (mat.HasProperty("_MetallicGlossMap")) mat.SetTexture("_MetallicGlossMap", black);
            if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", black);
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            foreach (var (prop, value) in new (string, float)[] {
                ("_Metallic", 0f), ("_MetalGloss", 0f), ("_UseGlossmap", 0f), ("_Glossiness", 0.12f),
                ("_Hue", 0f), ("_Saturation", 0f), ("_Value", 0f), ("_UseStyles", 0f),
                ("_NoiseGlowEnabled", 0f), ("_AddRain", 0f) })
                if (mat.HasProperty(prop)) mat.SetFloat(prop, value);
            if (mat.HasProperty("_MetalColor")) mat.SetColor("_MetalColor", Color.black);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            foreach (var k in new[] { "_METALLICGLOSSMAP", "_EMISSION", "NOISEGLOW" })
                mat.DisableKeyword(k);
        }

        /// <summary>What is reaching the shader, for troubleshooting.</summary>
        public static string MaterialInfo(Material m)
        {
            string T(string p) => m.HasProperty(p) ? (m.GetTexture(p) != null ? m.GetTexture(p).name : "null") : "-";
            string F(string p) => m.HasProperty(p) ? m.GetFloat(p).ToString("0.##") : "-";
            return m == null ? "no material" :
                $"{m.shader.name} main {T("_MainTex")} bump {T("_BumpMap")} metal {T("_MetallicGlossMap")} glow {T("_EmissionMap")} | metallic {F("_Metallic")} gloss {F("_Glossiness")} value {F("_Value")} cutoff {F("_Cutoff")} | colour {(m.HasProperty("_Color") ? m.GetColor("_Color").ToString() : "-")} | keywords {string.Join(" ", m.shaderKeywords)}";
        }

        /// <summary>The model's state, for troubleshooting.</summary>
        public static string Info(GameObject go)
        {
            var rig = go != null ? go.GetComponentInChildren<NpcRig>() : null;
            return rig == null ? "no Ragn model (Haldor's look)" : rig.Info();
        }

        /// <summary>The body's own rig, if the npc has been dressed.</summary>
        public static NpcRig Rig(GameObject go) => go != null ? go.GetComponentInChildren<NpcRig>() : null;

        public static string ShaderName { get; private set; } = "";
    }

    /// <summary>
    /// On Рагн's body: the turn, the facing check and the record of played states.
    /// </summary>
    public class NpcRig : MonoBehaviour
    {
        /// <summary>Whether the body is turned around 180 degrees (set by Dress).</summary>
        public bool TurnBody;
        /// <summary>Turned already, so it is not done twice.</summary>
        public bool Turned { get; private set; }
        /// <summary>How the body sits against the parent's forward direction, checked 1 s after Start.</summary>
        public float FacingDot { get; private set; } = 2f;
        /// <summary>Animator states that were actually played, for troubleshooting.</summary>
        public readonly System.Collections.Generic.List<string> States = new System.Collections.Generic.List<string>();

        private Animator an;
        private bool faced;
        private int lastState;
        private readonly System.Collections.Generic.Dictionary<int, string> names =
            new System.Collections.Generic.Dictionary<int, string>();

        private void Awake()
        {
            an = GetComponent<Animator>();
            // the hashes of the known state names are computed once here
            foreach (var n in Known) names[Animator.StringToHash(n)] = n;
        }

        private void OnAnimatorMove()
        {
            // root motion is not applied; the npc's own position stays
        }

        private void Start()
        {
            // 180 degree turn around the y axis, once
            if (TurnBody && !Turned)
            {
                transform.localRotation = Quaternion.Euler(0f, 180f, 0f) * transform.localRotation;
                Turned = true;
            }
            started = Time.time;
        }

        private float started;

        private void LateUpdate()
        {
            if (an == null || !an.isInitialized) return;
            // the facing direction is checked once, a second after start: how the body's direction
            // sits against the parent's forward direction
            if (!faced && an.isHuman && Time.time - started > 1f)
            {
                faced = true;
                var f = an.bodyRotation * Vector3.forward;
                f.y = 0f;
                var baseFwd = transform.parent != null ? transform.parent.forward : Vector3.forward;
                baseFwd.y = 0f;
                FacingDot = f.sqrMagnitude > 0.01f ? Vector3.Dot(f.normalized, baseFwd.normalized) : 2f;
            }
            // which state the controller is playing
            var cur = an.GetCurrentAnimatorStateInfo(0);
            if (cur.shortNameHash != lastState)
            {
                lastState = cur.shortNameHash;
                if (States.Count < 200)
                    States.Add((names.TryGetValue(cur.shortNameHash, out var n) ? n : cur.shortNameHash.ToString())
                               + "@" + Time.time.ToString("0.0"));
            }
        }

        /// <summary>The mesh's world bounds via BakeMesh.</summary>
        public Bounds WorldBounds()
        {
            var box = new Bounds(transform.position, Vector3.zero);
            bool first = true;
            foreach (var smr in GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                var baked = new Mesh();
                smr.BakeMesh(baked);
                var wMat = Matrix4x4.TRS(smr.transform.position, smr.transform.rotation, Vector3.one);
                foreach (var v in baked.vertices)
                {
                    var w = wMat.MultiplyPoint3x4(v);
                    if (first) { box = new Bounds(w, Vector3.zero); first = false; }
                    else box.Encapsulate(w);
                }
                UnityEngine.Object.Destroy(baked);
            }
            return box;
        }

        /// <summary>What the animator is playing right now.</summary>
        public string Current()
        {
            if (an == null) return "-";
            var s = an.GetCurrentAnimatorStateInfo(0);
            return (names.TryGetValue(s.shortNameHash, out var n) ? n : s.shortNameHash.ToString())
                   + " t" + s.normalizedTime.ToString("0.00")
                   + (an.IsInTransition(0) ? " (blending)" : "");
        }

        /// <summary>
        /// The current state, the Stand flag, the turn and facing, the bounds' height, the head's height,
        /// the shader and whether the mesh is visible.
        /// </summary>
        public string Info()
        {
            var b = WorldBounds();
            var basePos = transform.parent != null ? transform.parent.position : transform.position;
            var head = an != null ? an.GetBoneTransform(HumanBodyBones.Head) : null;
            var skin = GetComponentInChildren<SkinnedMeshRenderer>();
            return $"state {Current()}"
                   + $", Stand={(an != null && an.GetBool("Stand"))}"
                   + $", turned {Turned}, facing {FacingDot:0.00}"
                   + $", bounds y {b.min.y - basePos.y:0.00}..{b.max.y - basePos.y:0.00} (h {b.size.y:0.00})"
                   + $", head {(head != null ? (head.position.y - basePos.y).ToString("0.00") : "-")}"
                   + $", shader {(skin != null && skin.sharedMaterial != null ? skin.sharedMaterial.shader.name + " supported " + skin.sharedMaterial.shader.isSupported : "-")}"
                   + $", visible {(skin != null && skin.isVisible)}";
        }

        private static readonly string[] Known =
        {
            "HaldorSitIdle", "HaldorStandIdle", "HaldorSitDown", "HaldorStandUp",
            "HaldorGreet", "HaldorSmallTalk", "HaldorTrade", "HaldorBargainDeal",
            "Idle", "Map Idle", "Greet", "SmallTalk", "Buy", "Sell",
        };
    }
}
