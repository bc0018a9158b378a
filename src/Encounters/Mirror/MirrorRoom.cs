/*
 * Runs one visit to the mirror's far side. Enter builds a MirrorRoom object, sets it as Active and
 * adds a Look effect to the main camera. Each frame, Look mirrors the projection and grades the
 * picture through a shader material fed from the static settings. Meanwhile the room's Update
 * fades the effect in, keeps the player inside the ring and calls Leave when they are dead,
 * teleporting or too far off. Leave only drops want to zero: the room keeps fading, then destroys
 * itself, and OnDestroy restores the camera, lighting and mirror.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror
{
    /// <summary>
    /// One instance exists per visit. Active points to it from Enter until its OnDestroy, so Enter
    /// still refuses while a left room is fading out.
    /// </summary>
    public sealed class MirrorRoom : MonoBehaviour
    {
        public static float Fog = 0.055f;
        public static float Desat = 0.8f;
        public static float Seconds = 0.45f;
        public static float BaseRadius = 24f;
        public static float TotemScale = 2.5f;

        /// <summary>
        /// The ring radius of a totem room; with the defaults this is 24 × 2.5 = 60.
        /// </summary>
        public static float Largest
        {
            get { return BaseRadius * TotemScale; }
        }
        public static float Clear = 8f;
        public static float Contrast = 1.32f;
        public static float Keep = 0.85f;
        public static float Vignette = 0.30f;
        public static float Ground = 0.26f;
        public static float Expose = 0.52f;
        public static float Rim = 0.8f;

        public static Color FogColor = new Color(0.24f, 0.27f, 0.32f);
        public static Color Tint = new Color(0.82f, 0.87f, 0.96f);
        public static Color Wall = new Color(0.012f, 0.012f, 0.016f);
        public static bool Raw;
        public static float Noon = 0.5f;
        public static string Sky = "Clear";

        /// <summary>
        /// Light(true) saves the EnvMan debug fields here, and Light(false) puts them back.
        /// </summary>
        private bool timeWas;
        private float timeWasAt;
        private string envWas;
        private bool lit;

        public static MirrorRoom Active;
        /// <summary>
        /// Records that the main camera's projection is currently mirrored, so Prepare and
        /// OnDestroy know whether a reset is owed.
        /// </summary>
        private static bool flippedCam;
        /// <summary>
        /// Negates x, which mirrors the rendered picture left to right.
        /// </summary>
        private static readonly Matrix4x4 Across = Matrix4x4.Scale(new Vector3(-1f, 1f, 1f));

        /// <summary>
        /// Flips only a matrix whose m00 is still positive. Repeated calls in one frame therefore
        /// leave it mirrored instead of flipping it back.
        /// </summary>
        internal static void Mirror(Camera cam)
        {
            Matrix4x4 p = cam.projectionMatrix;
            if (p.m00 > 0f) cam.projectionMatrix = Across * p;
            Matrix4x4 q = cam.nonJitteredProjectionMatrix;
            if (q.m00 > 0f) cam.nonJitteredProjectionMatrix = Across * q;
        }

        private static bool hooked;
        /// <summary>
        /// The first call registers global render callbacks once. While Flipped, the projection is
        /// rebuilt from the camera settings and mirrored again. After Flipped ends, one reset
        /// restores both matrices and clears flippedCam.
        /// </summary>
        internal static void Prepare(Camera cam)
        {
            if (!hooked)
            {
                hooked = true;
                Camera.onPreRender += delegate(Camera c)
                {
                    if (!flippedCam || c != Utils.GetMainCamera()) return;
                    Mirror(c);
                    // A mirrored projection reverses triangle winding, so culling is inverted for
                    // the main camera's render and turned back on afterwards.
                    GL.invertCulling = true;
                };
                Camera.onPostRender += delegate(Camera c)
                {
                    if (c == Utils.GetMainCamera()) GL.invertCulling = false;
                };
            }
            if (Flipped)
            {
                cam.ResetProjectionMatrix();
                Mirror(cam);
                flippedCam = true;
                return;
            }
            if (flippedCam)
            {
                cam.ResetProjectionMatrix();
                cam.nonJitteredProjectionMatrix = cam.projectionMatrix;
                flippedCam = false;
            }
        }

        /// <summary>
        /// Shown by Report. It is KeyRef / Key clamped between the floor and 1. Example: Key 0.52
        /// gives 0.26 / 0.52 = 0.5, while Key 0.8 gives 0.325, which rises to the 0.45 floor. It
        /// returns 1 until a key has been measured, since Key starts at -1.
        /// </summary>
        public static float Hold
        {
            get
            {
                if (!(KeyRef > 0f) || !(Key > 0f)) return 1f;
                return Mathf.Clamp(KeyRef / Key, Mathf.Clamp01(KeyFloor), 1f);
            }
        }
        public static float KeyRef = 0.26f;
        public static float KeyFloor = 0.45f;
        public static float KeySeconds = 0.6f;
        public static float Bright = 1f;

        /// <summary>
        /// User tunables, looked up by key through Tunables.Of. They cap the palest colour and
        /// scale the fog density and the overall brightness.
        /// </summary>
        internal static readonly Tunables.Knob[] Knobs = new Tunables.Knob[]
        {
            new Tunables.Knob("mirror.room.white", Stat.ItemQuantityPct,
                "Looking-Glass far side: the palest its fog, sky and edge may be (0..1, 1 = white)",
                0.82f, false, ""),
            new Tunables.Knob("mirror.room.bright", Stat.ItemQuantityPct,
                "Looking-Glass far side: the brightness of its whole picture (0.1..1)",
                1f, false, ""),
            new Tunables.Knob("mirror.room.fog", Stat.ItemQuantityPct,
                "Looking-Glass far side: its fog's density, times the look's own (0.2..3)",
                1f, false, "")
        };
        /// <summary>
        /// When false, all three knobs are ignored, Pale returns colours unchanged and Expose is
        /// not capped at 1.
        /// </summary>
        public static bool Caps = true;
        public static float Palest
        {
            get { return Caps ? Mathf.Clamp(Tunables.Of("mirror.room.white"), 0.2f, 1f) : 1f; }
        }
        /// <summary>
        /// Scales r, g and b together so the brightest channel equals top, keeping hue and alpha.
        /// Example: (0.9, 0.6, 0.3) with top 0.6 becomes (0.6, 0.4, 0.2). Colours already at or
        /// below top, including black, are returned as they are.
        /// </summary>
        public static Color Pale(Color c, float top)
        {
            if (!Caps) return c;
            float m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            return m > top && m > 0f ? new Color(c.r * top / m, c.g * top / m, c.b * top / m, c.a) : c;
        }
        public static float InGain = 1f;
        /// <summary>
        /// Key and Seen are written by the GPU readback in Measure, and -1 means not yet measured.
        /// KeyFresh makes the next measurement take the current frame whole instead of easing
        /// toward it.
        /// </summary>
        public static float Key = -1f;
        public static float Seen = -1f;
        public static float KeyRead = -1f;
        public static bool KeyFresh = true;

        /// <summary>
        /// Builds a one-line diagnostic of the measured key, the graphics device, the colour space
        /// and the main camera's settings.
        /// </summary>
        public static string Report()
        {
            Camera cam = Utils.GetMainCamera();
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            b.Append(Active == null ? "not on the far side (the input is measured only there); " : "");
            b.Append(string.Format(
                "input mean off the sky {0}, not sky {1}, hold x{2:0.00} (ref {3:0.00}, floor {4:0.00}), roombright {5:0.00}, look {6}",
                Key >= 0f ? Key.ToString("0.000") : "-",
                Seen >= 0f ? (Seen * 100f).ToString("0") + "%" : "-",
                Hold, KeyRef, KeyFloor, Bright, MirrorLooks.Current));
            b.Append(string.Format("; {0}, {1}, {2}",
                SystemInfo.graphicsDeviceType, QualitySettings.activeColorSpace, Application.platform));
            if (cam != null)
            {
                b.Append(string.Format("; camera hdr {0}, msaa {1}, target {2}, path {3}, pixel lights {4}",
                    cam.allowHDR, cam.allowMSAA,
                    cam.targetTexture == null ? "screen" : cam.targetTexture.format + " "
                        + cam.targetTexture.width + "x" + cam.targetTexture.height,
                    cam.actualRenderingPath, QualitySettings.pixelLightCount));
                System.Text.StringBuilder fx = new System.Text.StringBuilder();
                foreach (MonoBehaviour mb in cam.GetComponents<MonoBehaviour>())
                {
                    // Reflection finds every component on the camera that defines OnRenderImage,
                    // listed in component order, with disabled ones marked.
                    if (mb == null || mb.GetType().GetMethod("OnRenderImage",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) == null)
                        continue;
                    fx.Append(fx.Length > 0 ? ", " : "").Append(mb.GetType().Name).Append(mb.enabled ? "" : " (off)");
                }
                b.Append("; screen effects in order: ").Append(fx);
                var pp = cam.GetComponent<UnityEngine.PostProcessing.PostProcessingBehaviour>();
                if (pp != null && pp.profile != null)
                {
                    b.Append(string.Format("; bloom {0}, grading {1}, eye adaptation {2}, aa {3}",
                        pp.profile.bloom.enabled, pp.profile.colorGrading.enabled,
                        pp.profile.eyeAdaptation.enabled, pp.profile.antialiasing.enabled));
                }
            }
            return b.ToString();
        }

        /// <summary>
        /// The early execution order lets these handlers run before most other scripts. Prepare
        /// runs in both Update and LateUpdate, so the projection is mirrored again after anything
        /// resets it between them.
        /// </summary>
        [DefaultExecutionOrder(-9000)]
        private sealed class Look : MonoBehaviour
        {
            public MirrorRoom Room;

            private void Update()
            {
                Camera c = GetComponent<Camera>();
                if (c != null && (Flipped || flippedCam)) MirrorRoom.Prepare(c);
            }
            private void LateUpdate()
            {
                Camera c = GetComponent<Camera>();
                if (c != null && (Flipped || flippedCam)) MirrorRoom.Prepare(c);
            }

            private static readonly Vector3[] corners = new Vector3[4];

            /// <summary>
            /// Without a material or camera, the image passes through untouched. _Rays holds
            /// world-space directions to the far-plane corners, which Unity returns as bottom-left,
            /// top-left, top-right, bottom-right. When flipped, each left/right pair swaps rows so
            /// the rows follow the mirrored picture.
            /// </summary>
            private void OnRenderImage(RenderTexture src, RenderTexture dst)
            {
                Camera cam = GetComponent<Camera>();
                Material m = Room != null ? Room.mat : null;
                if (m == null || cam == null)
                {
                    Graphics.Blit(src, dst);
                    return;
                }
                cam.CalculateFrustumCorners(new Rect(0f, 0f, 1f, 1f), cam.farClipPlane,
                    Camera.MonoOrStereoscopicEye.Mono, corners);
                Matrix4x4 rays = Matrix4x4.zero;
                Transform tr = cam.transform;
                bool f = MirrorRoom.Flipped;
                rays.SetRow(f ? 1 : 0, tr.TransformVector(corners[0]));
                rays.SetRow(f ? 0 : 1, tr.TransformVector(corners[3]));
                rays.SetRow(f ? 3 : 2, tr.TransformVector(corners[1]));
                rays.SetRow(f ? 2 : 3, tr.TransformVector(corners[2]));
                m.SetMatrix("_Rays", rays);
                m.SetVector("_Eye", tr.position);
                m.SetVector("_Room", new Vector4(Room.centre.x, Room.ground, Room.centre.z, MirrorRoom.Radius));
                // Fog is capped below the wall's cap by FogBank. With a Palest of 0.82, fog may
                // reach 0.82 / 1.15 ≈ 0.71.
                float far = MirrorRoom.Palest;
                float fogCap = MirrorRoom.Caps ? Mathf.Clamp(Tunables.Of("mirror.room.fog"), 0.2f, 3f) : 1f;
                m.SetColor("_FogColor", MirrorRoom.Pale(MirrorRoom.FogColor, far / FogBank));
                m.SetColor("_Tint", MirrorRoom.Pale(MirrorRoom.Tint, 1f));
                m.SetColor("_Wall", MirrorRoom.Pale(MirrorRoom.Wall, far));
                m.SetFloat("_Fog", MirrorRoom.Fog * fogCap);
                m.SetFloat("_Desat", MirrorRoom.Desat);
                m.SetFloat("_Clear", MirrorRoom.Clear);
                m.SetFloat("_Contrast", MirrorRoom.Contrast);
                m.SetFloat("_Keep", MirrorRoom.Keep);
                m.SetFloat("_Vignette", MirrorRoom.Vignette);
                m.SetFloat("_Ground", MirrorRoom.Ground);
                m.SetFloat("_Expose", MirrorRoom.Caps ? Mathf.Min(MirrorRoom.Expose, 1f) : MirrorRoom.Expose);
                m.SetFloat("_Rim", MirrorRoom.Rim);
                // The linear fade amount is eased with SmoothStep; Raw forces zero effect.
                m.SetFloat("_Amount", MirrorRoom.Raw ? 0f : Mathf.SmoothStep(0f, 1f, Room.amount));
                m.SetFloat("_FlipDepth", MirrorRoom.FlipDepth ? 1f : 0f);
                m.SetFloat("_Debug", MirrorRoom.Debug);
                m.SetFloat("_InGain", MirrorRoom.InGain);
                m.SetFloat("_Bright", MirrorRoom.Caps ? Mathf.Clamp(MirrorRoom.Bright * Tunables.Of("mirror.room.bright"), 0.1f, 1f) : MirrorRoom.Bright);
                m.SetFloat("_KeyRef", MirrorRoom.KeyRef > 0f ? MirrorRoom.KeyRef : 1e6f);
                m.SetFloat("_KeyFloor", Mathf.Clamp01(MirrorRoom.KeyFloor));
                // Measure must run before pass 0, because it sets _PoVRoomKey and _PoVKeyPrev on
                // the same material.
                Measure(src, m);
                Graphics.Blit(src, dst, m, 0);

                // The RFloat target from pass 1 is reallocated only when the source size changes.
                // It is then published globally as _PoVSceneDepth.
                if (depth == null || depth.width != src.width || depth.height != src.height)
                {
                    if (depth != null) { depth.Release(); UnityEngine.Object.Destroy(depth); }
                    depth = new RenderTexture(src.width, src.height, 0, RenderTextureFormat.RFloat)
                    {
                        name = "PoV_MirrorSceneDepth",
                        filterMode = FilterMode.Point,
                        wrapMode = TextureWrapMode.Clamp
                    };
                }
                Graphics.Blit(src, depth, m, 1);
                Shader.SetGlobalTexture("_PoVSceneDepth", depth);
            }
            private static RenderTexture depth;

            /// <summary>
            /// keyNow is a mipmapped downsample. keyA and keyB are 1×1 targets that alternate each
            /// frame: one is read as last frame's key while the other is written.
            /// </summary>
            private static RenderTexture keyNow, keyA, keyB;
            private static bool keyTurn;
            private static float nextRead;
            /// <summary>
            /// Uses two-channel RGHalf where supported, otherwise ARGBHalf. The data is linear and
            /// not saved with the scene.
            /// </summary>
            private static RenderTexture Small(int w, int h, bool mips)
            {
                RenderTextureFormat f = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGHalf)
                    ? RenderTextureFormat.RGHalf : RenderTextureFormat.ARGBHalf;
                RenderTexture t = new RenderTexture(w, h, 0, f, RenderTextureReadWrite.Linear)
                {
                    name = "PoV_MirrorRoomKey", useMipMap = mips, autoGenerateMips = mips,
                    filterMode = mips ? FilterMode.Bilinear : FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave
                };
                t.Create();
                return t;
            }
            /// <summary>
            /// Pass 2 draws into keyNow and its mips are generated. Pass 3 reads its top mip, 7 for
            /// 128×64, blended with last frame's value. The ease is 1 − exp(−dt / KeySeconds): at
            /// 60 fps with 0.6 s that is about 0.027 per frame, or exactly 1 when fresh.
            /// </summary>
            private static void Measure(RenderTexture src, Material m)
            {
                if (keyNow == null)
                {
                    keyNow = Small(128, 64, true);
                    keyA = Small(1, 1, false);
                    keyB = Small(1, 1, false);
                    KeyFresh = true;
                }
                Graphics.Blit(src, keyNow, m, 2);
                RenderTexture last = keyTurn ? keyA : keyB;
                RenderTexture w = keyTurn ? keyB : keyA;
                keyTurn = !keyTurn;
                m.SetTexture("_PoVKeyPrev", last);
                m.SetFloat("_KeyMip", keyNow.mipmapCount - 1);
                m.SetFloat("_KeyEase", KeyFresh ? 1f
                    : 1f - Mathf.Exp(-Time.unscaledDeltaTime / Mathf.Max(0.05f, MirrorRoom.KeySeconds)));
                KeyFresh = false;
                Graphics.Blit(keyNow, w, m, 3);
                m.SetTexture("_PoVRoomKey", w);
                // Reads back at most every 0.25 s of unscaled time. Channel 0 becomes Key and
                // channel 1 becomes Seen; `each` is the channel count the buffer must hold.
                if (Time.unscaledTime >= nextRead && SystemInfo.supportsAsyncGPUReadback)
                {
                    nextRead = Time.unscaledTime + 0.25f;
                    int each = w.format == RenderTextureFormat.RGHalf ? 2 : 4;
                    UnityEngine.Rendering.AsyncGPUReadback.Request(w, 0, delegate(UnityEngine.Rendering.AsyncGPUReadbackRequest r)
                    {
                        if (r.hasError) return;
                        Unity.Collections.NativeArray<ushort> data = r.GetData<ushort>();
                        if (data.Length < each) return;
                        MirrorRoom.Key = Mathf.HalfToFloat(data[0]);
                        MirrorRoom.Seen = Mathf.HalfToFloat(data[1]);
                        MirrorRoom.KeyRead = Time.unscaledTime;
                    });
                }
            }

            /// <summary>
            /// The key and depth textures are static, so this frees them and nulls them. The next
            /// Look's Measure then re-creates them and starts fresh.
            /// </summary>
            private void OnDestroy()
            {
                if (depth != null) { depth.Release(); UnityEngine.Object.Destroy(depth); depth = null; }
                foreach (RenderTexture t in new[] { keyNow, keyA, keyB })
                {
                    if (t != null) { t.Release(); UnityEngine.Object.Destroy(t); }
                }
                keyB = keyA = keyNow = null;
            }
        }

        /// <summary>
        /// The active room's size, or BaseRadius when no room is active.
        /// </summary>
        public static float Radius
        {
            get { return Active != null ? Active.size : BaseRadius; }
        }
        private float size = 24f;

        /// <summary>
        /// A totem's room is TotemScale times larger, 60 instead of 24 with the defaults; a null
        /// record gets the base size.
        /// </summary>
        public static float RadiusOf(MirrorEncounter rec)
        {
            return BaseRadius * (rec != null && rec.OfTotem ? TotemScale : 1f);
        }

        /// <summary>
        /// Forces the time of day to Noon and the environment to Sky, saving the previous debug
        /// values first. The lit guard makes repeat calls no-ops, so those saved values are never
        /// overwritten with the forced ones. Without an EnvMan, nothing changes and lit stays as it
        /// was.
        /// </summary>
        private void Light(bool on)
        {
            EnvMan e = EnvMan.instance;
            if (e == null || lit == on) return;
            if (on)
            {
                timeWas = e.m_debugTimeOfDay;
                timeWasAt = e.m_debugTime;
                envWas = e.m_debugEnv;
                e.m_debugTimeOfDay = true;
                e.m_debugTime = Noon;
                e.m_debugEnv = Sky;
            }
            else
            {
                e.m_debugTimeOfDay = timeWas;
                e.m_debugTime = timeWasAt;
                e.m_debugEnv = envWas;
            }
            lit = on;
        }

        /// <summary>
        /// Becomes false as soon as Leave sets want to zero, so the picture stops being mirrored at
        /// once while the grading still fades out.
        /// </summary>
        public static bool Flipped { get { return Active != null && Active.want > 0f; } }

        private MirrorGlass glass;
        private Vector3 centre;
        private float amount;
        private float want;
        private float ground;
        private Material mat;
        private Look look;

        public MirrorGlass Glass { get { return glass; } }
        public bool Leaving { get { return want <= 0f; } }
        public Vector3 Centre { get { return centre; } }

        private const float FogBank = 1.15f;

        public static bool FlipDepth = false;

        public static float Debug = 0f;

        /// <summary>
        /// Every check that can refuse runs before any object is created, so a refusal leaves
        /// nothing behind. The camera is asked for a depth texture, the Look is attached to the
        /// main camera, and Active is set before lighting, fight and side state are switched on.
        /// The returned string is a status message.
        /// </summary>
        public static string Enter(MirrorGlass g)
        {
            if (Active != null) return "already on the far side";
            MirrorLooks.Ensure();
            Camera main = Utils.GetMainCamera();
            if (g == null || main == null) return "no mirror or no camera";
            MirrorEncounter rec = MirrorEncounter.Of(g);
            if (rec != null)
            {
                if (!rec.VariantReady || rec.Closed || rec.Over || rec.Barred(Player.m_localPlayer))
                    return "the mirror is sealed";
            }
            UnityEngine.Shader sh = Bundles.Shader("Assets/PT/Shaders/PoVMirrorWorld.shader", "PoV/MirrorWorld");
            if (sh == null || !sh.isSupported) return "shader PoV/MirrorWorld is not in the bundle";
            GameObject go = new GameObject("PoV_MirrorRoom");
            MirrorRoom room = go.AddComponent<MirrorRoom>();
            room.glass = g;
            room.centre = g.Centre;
            room.want = 1f;
            room.size = MirrorRoom.RadiusOf(MirrorEncounter.Of(g));
            room.ground = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position.y
                : g.Centre.y - 3f;
            room.mat = new Material(sh) { hideFlags = HideFlags.DontSave };
            KeyFresh = true;
            main.depthTextureMode |= DepthTextureMode.Depth;
            room.look = main.gameObject.AddComponent<Look>();
            room.look.Room = room;
            g.ShowInside(true);
            Active = room;
            room.Light(true);
            g.SetInsideLook(true);
            MirrorDwellers dw = g.GetComponent<MirrorDwellers>();
            if (dw != null) dw.SetRing(true, room.centre);
            room.gameObject.AddComponent<MirrorFight>().Room = room;
            MirrorEncounter enc = MirrorEncounter.Of(g);
            if (enc != null)
            {
                enc.MarkSide(true);
                enc.Inside(true);
            }
            MirrorRules.SetSide(Player.m_localPlayer, true);
            MirrorAllies.Stepped();
            return "stepped through the Looking-Glass";
        }

        /// <summary>
        /// Undoes Enter's side state but does not destroy the room. Update then fades amount to
        /// zero and destroys it, and Active stays set until that OnDestroy.
        /// </summary>
        public static string Leave()
        {
            if (Active == null) return "not on the far side";
            MirrorHaze.Release();
            Active.want = 0f;
            Active.Light(false);
            if (Active.glass != null) Active.glass.SetInsideLook(false);
            if (Active.glass != null)
            {
                Active.glass.ShowInside(false);
                MirrorDwellers dw = Active.glass.GetComponent<MirrorDwellers>();
                if (dw != null) dw.SetRing(false, Active.centre);
            }
            MirrorFight fight = Active.GetComponent<MirrorFight>();
            if (fight != null) fight.Left();
            MirrorEncounter enc = MirrorEncounter.Of(Active.glass);
            if (enc != null)
            {
                enc.MarkSide(false);
                enc.Inside(false);
            }
            MirrorRules.SetSide(Player.m_localPlayer, false);
            MirrorRules.Restore();
            MirrorAllies.Stepped();
            return "stepping back out";
        }

        private void Update()
        {
            // Fades at 1 / Seconds per second of unscaled time, about 0.45 s for a full fade with
            // the default. The 0.05 floor keeps a zero Seconds from dividing by zero.
            amount = Mathf.MoveTowards(amount, want, Time.unscaledDeltaTime / Mathf.Max(0.05f, Seconds));
            if (glass == null) { if (want > 0f && Active == this) Leave(); want = 0f; }
            if (want <= 0f && amount <= 0f)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            Player me = Player.m_localPlayer;
            if (want > 0f && Active == this)
            {
                // Ends the visit if the player is missing, dead, teleporting or more than 30 m
                // beyond the ring horizontally, which is 54 m from the centre for a radius of 24.
                string off = me == null ? "the player is gone"
                    : me.IsDead() ? "dead"
                    : me.IsTeleporting() ? "teleporting"
                    : Utils.DistanceXZ(me.transform.position, centre) > Radius + 30f
                        ? "carried " + Utils.DistanceXZ(me.transform.position, centre).ToString("0") + " m off"
                    : null;
                if (off != null) { string left = Leave(); Plugin.Log?.LogInfo("[Mirror] off the far side (" + off + "): " + left); }
            }
            if (want > 0f) MirrorRules.Hide(this);
            if (me != null && want > 0f)
            {
                Vector3 off = me.transform.position - centre;
                off.y = 0f;
                // Holds the player 2.5 m inside the edge. Anyone farther out is moved back along
                // the same direction and lifted to 0.05 m above the ground if below it. Only the
                // outward part of their velocity is removed.
                float lim = Radius - 2.5f;
                if (off.magnitude > lim)
                {
                    Vector3 nrm = off.normalized;
                    Vector3 fixedPos = centre + nrm * lim;
                    fixedPos.y = me.transform.position.y;
                    float g;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(fixedPos, out g)
                        && fixedPos.y < g + 0.05f) fixedPos.y = g + 0.05f;
                    me.transform.position = fixedPos;
                    Rigidbody r = me.GetComponent<Rigidbody>();
                    if (r != null)
                    {
                        r.position = fixedPos;
                        Vector3 v = r.velocity;
                        float away = Vector3.Dot(v, nrm);
                        if (away > 0f) r.velocity = v - nrm * away;
                    }
                    // Pushes the moved transform to physics now, not at the next simulation step.
                    Physics.SyncTransforms();
                }
            }
        }

        private void OnDestroy()
        {
            // Light(false) is a no-op after Leave has already run it. The camera projection is
            // reset only if it was left mirrored, and Active is cleared only if it still points
            // here.
            if (Active == this) MirrorHaze.Release();
            Light(false);
            if (glass != null) glass.SetInsideLook(false);
            MirrorRules.Restore();
            if (look != null) UnityEngine.Object.Destroy(look);
            if (mat != null) UnityEngine.Object.Destroy(mat);
            if (glass != null) glass.ShowInside(false);
            Camera main = Utils.GetMainCamera();
            if (main != null && flippedCam)
            {
                main.ResetProjectionMatrix();
                main.nonJitteredProjectionMatrix = main.projectionMatrix;
                flippedCam = false;
            }
            if (Active == this) Active = null;
        }
    }
}
