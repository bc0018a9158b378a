/*
 * Shows each player's infusion to every client through a pooled set of lines, particle orbs, a
 * light and two audio sources per player. The owner packs its infusion state into one int on its
 * ZDO. A persistent driver object rescans all players every 0.2 s, unpacks that int into a Rig's
 * targets, and eases orbs, streams, light and loop volume toward those targets every frame.
 * Releases travel separately: Release sends a routed RPC whose handler calls Show, which draws
 * short-lived spark lines and plays a one-shot. Register and Ensure must have run for RPCs to
 * arrive and for ticking to start, and ZNet shutdown returns every rig to the pool and forgets the
 * registration.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Вид насыщения, каким его видят все игроки: шарики и свет у руки, нитки от источника,
    // звук петли при наполнении и вспышка при выпуске.
    public static class InfusionLook
    {
        /// <summary>
        /// Five types at five bits each fill bits 0–24 of the packed int, which leaves bits 25–29
        /// for the mask, bit 30 for "full" and the sign bit for "fading".
        /// </summary>
        const int Types = 5;
        const int MaxStreams = 5;
        /// <summary>
        /// Spark slot 0 is the hand-to-tip discharge, so at most five forward shots fit in slots 1
        /// to 5.
        /// </summary>
        const int MaxSparks = 6;
        /// <summary>
        /// Number of points on each stream curve; the shared points buffer and every stream
        /// LineRenderer are sized to it.
        /// </summary>
        const int Joints = 12;
        const int LoopBudget = 3;      // в стольких руках сразу может звучать петля
        /// <summary>
        /// Seconds between scans of all players; Take also starts Since at this value.
        /// </summary>
        const float Refresh = 0.2f;
        /// <summary>
        /// Unit total at which the effect scales reach their maximum: a total of 5 gives a fraction
        /// of 0.5, and 10 or more gives 1.
        /// </summary>
        const float RefUnits = 10f;
        /// <summary>
        /// Seconds a spark stays visible while it fades linearly to nothing.
        /// </summary>
        const float SparkLife = 0.28f;
        const string Rpc = "PT_InfuseFx2";
        /// <summary>
        /// A stable hash, so every client reads and writes the same ZDO key for the packed state.
        /// </summary>
        static readonly int Key = StringExtensionMethods.GetStableHashCode("PT_InfuseLook");
        /// <summary>
        /// Reused by LocalState so reading the local player's units allocates nothing.
        /// </summary>
        static readonly float[] localUnits = new float[Types];

        /// <summary>
        /// Mixer is taken from the prefab's AudioSource, so the cue plays through the same mixer
        /// group the game uses for that sound.
        /// </summary>
        sealed class Sound { public AudioClip Clip; public UnityEngine.Audio.AudioMixerGroup Mixer; public string Name; }
        /// <summary>
        /// Each name list is tried in order, and the first prefab that yields a usable clip wins.
        /// </summary>
        static readonly string[] loopNames = { "sfx_stafffrostorbs_shield_loop", "sfx_shieldgenerator_powered_loop", "sfx_glowworm_idle_loop", "sfx_frostcore_idle_loop" };
        static Sound loopSound, fullSound;
        static readonly string[] fullNames = { "sfx_Potion_eitr_minor", "sfx_staff_elder_grow", "sfx_weapons_lightning_enable" };
        static Sound releaseSound;
        static readonly string[] releaseNames = { "sfx_stafforbofahri_cast", "sfx_staffspiritcaller_cast", "sfx_staff_elder_cast" };
        /// <summary>
        /// Set on the first lookup made while a scene exists; the lookup is not repeated
        /// afterwards, even if all three sounds came back null.
        /// </summary>
        static bool soundsLooked;

        /// <summary>
        /// The pooled set of objects and eased state for one player. Scan writes Target, Mask, Full
        /// and Fading, and Update moves Shown toward Target each frame.
        /// </summary>
        sealed class Rig
        {
            public Player Player;
            public GameObject Root;
            public readonly LineRenderer[] Streams = new LineRenderer[MaxStreams];
            public int StreamCount;
            public readonly int[] StreamType = new int[MaxStreams];
            /// <summary>
            /// EdgeAngle and EdgeY hold where each stream leaves the patch rim. LockSource sets
            /// them, and DrawStreams reads them every frame.
            /// </summary>
            public readonly float[] EdgeAngle = new float[MaxStreams];
            public readonly float[] EdgeY = new float[MaxStreams];
            public float StreamAlpha;
            public readonly LineRenderer[] Sparks = new LineRenderer[MaxSparks];
            /// <summary>
            /// Time.time at which the spark in that slot ends; 0 means the slot is idle.
            /// </summary>
            public readonly float[] SparkUntil = new float[MaxSparks];
            public readonly float[] SparkAlpha = new float[MaxSparks];
            public readonly Color[] SparkColor = new Color[MaxSparks];
            public readonly ParticleSystem[] Orbs = new ParticleSystem[Types];
            public Light Light;
            public AudioSource Loop, Cue;
            public int Mask;
            /// <summary>
            /// Full is kept so the full sound plays only on the rise from not-full to full.
            /// AllowLoop is granted per scan from the loop budget.
            /// </summary>
            public bool Full, Fading, AllowLoop;
            /// <summary>
            /// A short boost set by Show that enlarges orbs and brightens the light, then decays at
            /// 4 per second in Update.
            /// </summary>
            public float Swell;
            public GroundPatch Source;
            public float Since;
            /// <summary>
            /// TipItem is the item the tip was measured on. A different item triggers a new
            /// measurement, and TipLocal keeps the tip in that item's local space so it follows the
            /// item's animation.
            /// </summary>
            public GameObject TipItem;
            public Vector3 TipLocal;
            public bool HasTip;
            public Vector3 Hand, Tip;
            public readonly float[] Target = new float[Types];
            public readonly float[] Shown = new float[Types];
        }

        /// <summary>
        /// rigs holds the active rigs, and spare holds returned rigs with their Root deactivated
        /// for reuse.
        /// </summary>
        static readonly List<Rig> rigs = new List<Rig>();
        static readonly Stack<Rig> spare = new Stack<Rig>();
        /// <summary>
        /// Countdown to the next Scan, in seconds.
        /// </summary>
        static float scan;

        /// <summary>
        /// Filled by GroundEffects.Near inside LockSource and cleared right after, so no patch
        /// references outlive the call.
        /// </summary>
        static readonly List<GroundPatch> near = new List<GroundPatch>();
        /// <summary>
        /// Shared by Scan and the RPC handler. Show receives it as its units array, so Show must
        /// read it immediately and not keep it.
        /// </summary>
        static readonly float[] scratch = new float[Types];
        static readonly Vector3[] points = new Vector3[Joints];

        static Material glow;
        static Texture2D glowTex;
        static ZRoutedRpc registered;
        static Driver driver;

        /// <summary>
        /// Counts and discharge alpha of the last Show, kept for inspection.
        /// </summary>
        internal static int LastSparks;
        internal static float LastSparkAlpha;

        // Пять сортов по пять бит (шаг 0.5), маска источников, «полный» и «гаснет» — в одном int.
        internal static int Pack(float[] units, int mask, bool full, bool fading)
        {
            // Example: units {3, 0.5, 0, 0, 0}, mask 1, not full and not fading. This gives 6 in
            // bits 0–4, 1 in bits 5–9 and 1 at bit 25, so the state is 6 + 32 + 33554432 =
            // 33554470. A value above 15.5 units saturates at 31.
            int state = 0;
            for (int i = 0; i < Types; i++)
                state |= Mathf.Clamp(Mathf.RoundToInt(units[i] * 2f), 0, 31) << (i * 5);
            state |= (mask & 31) << 25;
            if (full)
                state |= 1 << 30;
            // int.MinValue is exactly the sign bit, so Unpack can read "fading" as state < 0.
            if (fading)
                state |= int.MinValue;
            return state;
        }

        /// <summary>
        /// The inverse of Pack at 0.5-unit resolution: field 6 reads back as 3. A state of 0 means
        /// no units, an empty mask and no flags, which Scan treats as nothing to show.
        /// </summary>
        internal static void Unpack(int state, float[] units, out int mask, out bool full, out bool fading)
        {
            for (int i = 0; i < Types; i++)
                units[i] = ((state >> (i * 5)) & 31) * 0.5f;
            mask = (state >> 25) & 31;
            full = (state & (1 << 30)) != 0;
            fading = state < 0;
        }

        // Сначала ищем подходящий материал частиц в сцене и копируем его.
        public static Material Glow()
        {
            // The material is built once and then reused by every spark line.
            if (glow != null)
                return glow;
            Material copy = null;
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                // These prefabs are searched only for a particle material to copy. Every particle
                // renderer in each one is examined, including inactive children.
                string[] prefabs = { "vfx_HitSparks", "fx_JotunWitch_LightningBolt_Explosion", "vfx_greydwarf_shaman_pray" };
                foreach (string prefabName in prefabs)
                {
                    GameObject prefab = scene.GetPrefab(prefabName);
                    if (prefab == null)
                        continue;
                    foreach (var system in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        if (system.sharedMaterial == null || system.sharedMaterial.shader == null)
                            continue;
                        // The first material with a shader is kept as a fallback in case no
                        // particle shader turns up.
                        if (copy == null)
                            copy = system.sharedMaterial;   // Любой годится только как запасной
                        // The "article" substring matches shader names containing "Particle" in
                        // either case.
                        if (system.sharedMaterial.shader.name.IndexOf("article", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            copy = system.sharedMaterial;
                            break;
                        }
                    }
                    // Stops searching the remaining prefabs once a particle-shader material has
                    // been found.
                    if (copy != null && copy.shader.name.IndexOf("article", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        break;
                }
            }
            // A copy is made so the texture and colour changes below do not alter the prefab's
            // shared material.
            if (copy != null)
                glow = new Material(copy);
            else
            {
                Shader shader = GameShaders.Find("Particles/Standard Unlit", "Legacy Shaders/Particles/Additive", "Sprites/Default");
                // With no shader found, glow stays null, so the next call tries again.
                if (shader == null)
                    return null;
                glow = new Material(shader);
            }
            glow.name = "PT_InfusionGlow";
            Texture2D puff = GlowTexture();

            glow.mainTexture = puff;
            // От шейдера зависит, под какими именами он ждёт текстуру и цвет, — пишется в оба.
            foreach (string textureProperty in new string[] { "_MainTex", "_BaseMap" })
                if (glow.HasProperty(textureProperty))
                    glow.SetTexture(textureProperty, puff);
            foreach (string colourProperty in new string[] { "_Color", "_TintColor", "_BaseColor" })
                if (glow.HasProperty(colourProperty))
                    glow.SetColor(colourProperty, colourProperty == "_TintColor" ? new Color(0.5f, 0.5f, 0.5f, 0.5f) : Color.white);
            // Kept across scene loads, like the rig roots that use it.
            UnityEngine.Object.DontDestroyOnLoad(glow);
            return glow;
        }

        static Texture2D GlowTexture()
        {
            if (glowTex != null)
                return glowTex;
            // A 64×64 white puff with a soft round edge, built once and cached.
            var texture = glowTex = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "PT_InfusionGlow" };
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[64 * 64];
            for (int yy = 0; yy < 64; yy++)
                for (int xx = 0; xx < 64; xx++)
                {
                    // Maps the pixel centre to the range −1..1. For example, xx = 0 gives −0.984
                    // and xx = 63 gives 0.984.
                    float dx = (xx + 0.5f) / 64f * 2f - 1f, dy = (yy + 0.5f) / 64f * 2f - 1f;
                    float radius = Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = Mathf.Clamp01(1f - radius);
                    // Smoothstep of 1 − radius. At radius 0.5, alpha is 0.5, giving a byte of 127;
                    // at radius 1 or more, such as in the corners, alpha is 0.
                    alpha = alpha * alpha * (3f - 2f * alpha);
                    byte value = (byte)(alpha * 255f);
                    pixels[yy * 64 + xx] = new Color32(value, value, value, value);
                }
            glowTex.SetPixels32(pixels);
            // Builds the mipmaps and then drops the CPU-side copy of the pixels, so the texture
            // can no longer be read back.
            glowTex.Apply(true, true);
            UnityEngine.Object.DontDestroyOnLoad(glowTex);
            return glowTex;
        }

        public static void Publish(Player player)
        {
            // Only the owner of the player's network view may write its ZDO. Other clients read
            // the value back in StateOf.
            if (player == null || player.m_nview == null || !player.m_nview.IsValid() || !player.m_nview.IsOwner())
                return;
            player.m_nview.GetZDO().Set(Key, LocalState());
            Ensure();
        }
        /// <summary>
        /// Returns 0 when the player holds no units, which Scan reads as having no rig to create.
        /// Fading is flagged once Infusion.Left drops below 1.5.
        /// </summary>
        static int LocalState() { for (int tt = 0; tt < Types; tt++) localUnits[tt] = Infusion.UnitsOf((GroundType)tt);
            return (Infusion.Units > 0f) ? Pack(localUnits, Infusion.AbsorbingMask, Infusion.Full, Infusion.Left < 1.5f) : 0; }
        /// <summary>
        /// The local player's state is computed fresh from Infusion, not from its ZDO. Remote
        /// players without a valid view count as 0.
        /// </summary>
        static int StateOf(Player player) => player == Player.m_localPlayer ? LocalState() : (player.m_nview != null && player.m_nview.IsValid() ? player.m_nview.GetZDO().GetInt(Key) : 0);

        /// <summary>
        /// Lines are created hidden in world space with Joints points. Sparks later cut their count
        /// to 2.
        /// </summary>
        static LineRenderer Line(GameObject root, string name)
        {
            var gameObject = new GameObject(name);
            gameObject.transform.SetParent(root.transform, false);
            var line = gameObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Stretch;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            line.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            line.positionCount = Joints;
            line.enabled = false;
            return line;
        }

        /// <summary>
        /// Creates a fully 3D source with linear falloff from 2 to 25 metres and no doppler.
        /// Priority 200 is low in Unity's 0-to-256 scale, and Build raises Cue to 160 so one-shots
        /// win over loops.
        /// </summary>
        static AudioSource Src(GameObject root)
        {
            var source = root.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 2f;
            source.maxDistance = 25f;
            source.dopplerLevel = 0f;
            source.priority = 200;
            return source;
        }

        /// <summary>
        /// The package order (ZDOID, direction, count, five unit floats) must match the reads in
        /// the Register handler. units needs at least Types entries.
        /// </summary>
        public static void Release(Player player, Vector3 dir, int count, float[] units)
        {
            if (player == null)
                return;
            // Register first, so this peer has the handler when the routed call comes back around.
            Register();
            Ensure();
            var pkg = new ZPackage();
            pkg.Write(player.GetZDOID());
            pkg.Write(dir);
            pkg.Write(Mathf.Max(1, count));
            for (int i = 0; i < Types; i++)
                pkg.Write(units[i]);
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
            else if (!Env.Headless)
                Show(player, dir, count, units); // без сети — показываем сами
        }

        static void Show(Player player, Vector3 dir, int count, float[] units)
        {
            var camera = GameCamera.instance;
            float audible = Tunables.Of("fx.audible");
            // Releases by players farther than the fx.audible tunable from the camera are not
            // shown. Without a camera, nothing is culled.
            if (camera != null && (player.transform.position - camera.transform.position).sqrMagnitude > audible * audible)
                return;
            Ensure();
            LookSounds();
            // A rig may be created here even for a player with no published state. Update hands it
            // back to the pool once its sparks and cue have ended.
            Rig rig = RigOf(player) ?? Take(player);
            // Hand and Tip must be current before the spark endpoints are taken from them.
            Anchors(rig);

            float total = 0f, best = 0f;
            int leader = 0;
            // The leader is the first type holding the largest share. For example, units {2, 4, 4,
            // 0, 0} give a total of 10 and leader 1.
            for (int i = 0; i < Types; i++)
            {
                total += units[i];
                if (units[i] > best)
                {
                    best = units[i];
                    leader = i;
                }
            }
            if (total <= 0f)
                return;
            count = Mathf.Max(1, count);
            // Example: a total of 5 with a count of 3 gives a fraction of 0.5 and perShot 0.167.
            float fraction = Mathf.Clamp01(total / RefUnits);
            float perShot = fraction / count;
            Color tone = GroundLooks.Of((GroundType)leader).Stream;

            // Swell only rises here. A fraction of 0.5 lifts it to at least 0.7, and Update decays
            // it afterwards.
            rig.Swell = Mathf.Max(rig.Swell, 0.4f + 0.6f * fraction);
            float now = UnityEngine.Time.time;
            int sparks = 0;
            float alpha = 0f;

            // Сначала — разряд от руки к жалу, затем выстрелы от жала вперёд.
            Spark(rig, 0, rig.Hand, rig.Tip, tone, 0.3f + 0.7f * fraction, 0.04f + 0.08f * fraction, 0.02f + 0.03f * fraction, now);
            sparks++;
            alpha = 0.3f + 0.7f * fraction;
            Vector3 forward = dir.sqrMagnitude > 0.0001f ? dir.normalized : player.transform.forward;
            {
                // Shots use slots 1 to wide, so at most five are drawn however large the count is.
                int wide = Mathf.Min(count, MaxSparks - 1);
                for (int i = 0; i < wide; i++)
                {
                    // Shots fan out 7 degrees apart around forward. With wide = 3 the angles are
                    // −7, 0 and 7 degrees.
                    float angle = wide > 1 ? (i - (wide - 1) * 0.5f) * 7f : 0f;
                    Vector3 direction = Quaternion.AngleAxis(angle, Vector3.up) * forward;
                    // Example: perShot 0.167 gives 0.15 + 0.142 = 0.292, which stays within the
                    // clamp of 0.12 to 1.
                    float shotAlpha = Mathf.Clamp(0.15f + 0.85f * perShot, 0.12f, 1f);
                    Spark(rig, 1 + i, rig.Tip, rig.Tip + direction * (1.1f + 0.6f * perShot), tone, shotAlpha, 0.025f + 0.07f * perShot, 0.01f, now);
                    sparks++;
                }
            }
            // LastSparkAlpha records the discharge alpha only, not the alpha of the shots.
            LastSparks = sparks; LastSparkAlpha = alpha;

            Play(rig, releaseSound, 0.45f + 0.55f * fraction);
        }

        /// <summary>
        /// Geometry and width are fixed here. DrawSparks then recolours the line every frame until
        /// SparkUntil, fading it as it goes.
        /// </summary>
        static void Spark(Rig rig, int index, Vector3 from, Vector3 to, Color tone, float alpha, float startWidth, float endWidth, float now)
        {
            var line = rig.Sparks[index];
            line.sharedMaterial = Glow();
            line.SetPosition(0, from);
            line.SetPosition(1, to);
            line.startWidth = startWidth;
            line.endWidth = endWidth;
            rig.SparkColor[index] = tone;
            rig.SparkAlpha[index] = alpha;
            rig.SparkUntil[index] = now + SparkLife;
        }

        internal static string SoundsForTest
        {
            get
            {
                LookSounds();
                return "loop " + (loopSound?.Name ?? "none") + ", full " + (fullSound?.Name ?? "none") + ", release " + (releaseSound?.Name ?? "none");
            }
        }

        /// <summary>
        /// Waits until ZNetScene exists, because sounds are resolved from prefabs. The flag is set
        /// before the lookup, so a failed lookup is not retried.
        /// </summary>
        static void LookSounds()
        {
            if (soundsLooked || ZNetScene.instance == null)
                return;
            soundsLooked = true;
            loopSound = FindSound(loopNames);
            fullSound = FindSound(fullNames);
            releaseSound = FindSound(releaseNames);
            Plugin.Log?.LogInfo("[Насыщение] звук: петля " + loopSound?.Name + ", полный " + fullSound?.Name + ", выпуск " + releaseSound?.Name);
        }

        // Первое имя, у которого нашёлся живой клип — в ZSFX или в AudioSource префаба.
        static Sound FindSound(string[] names)
        {
            foreach (string name in names)
            {
                GameObject prefab = WaveFx.Resolve(name);
                if (prefab == null)
                    continue;
                AudioClip clip = null;
                var zsfx = prefab.GetComponentInChildren<ZSFX>(true);
                if (zsfx != null && zsfx.m_audioClips != null)
                    foreach (var option in zsfx.m_audioClips)
                        if (option != null)
                        {
                            clip = option;
                            break;
                        }
                var source = prefab.GetComponentInChildren<AudioSource>(true);
                if (clip == null && source != null)
                    clip = source.clip;
                if (clip == null)
                    continue;
                return new Sound { Clip = clip, Name = name, Mixer = source != null ? source.outputAudioMixerGroup : null };
            }
            return null;
        }

        sealed class Driver : MonoBehaviour
        {
            /// <summary>
            /// Exceptions from Tick are caught and handed to Guard.Report, so they do not leave
            /// LateUpdate.
            /// </summary>
            void LateUpdate() { try { Tick(); } catch (Exception ex) { Guard.Report("насыщение: вид", ex); } }
        }

        static void Tick()
        {
            // Headless peers draw nothing, though they still receive packed state and RPCs.
            if (Env.Headless)
                return;
            scan -= Time.deltaTime;
            if (scan <= 0f)
            {
                scan = Refresh;
                Scan();
            }
            // Iterates backwards because Return removes the rig from rigs during the loop.
            for (int i = rigs.Count - 1; i >= 0; i--)
                if (!Update(rigs[i]))
                    Return(rigs[i]);
        }

        /// <summary>
        /// Refreshes each rig's targets from the packed state, then grants the loop-sound budget.
        /// New rigs are created only for players within fx.audible of the camera, while existing
        /// rigs keep updating at any distance.
        /// </summary>
        static void Scan()
        {
            LookSounds();
            var players = Player.GetAllPlayers();
            var camera = GameCamera.instance;
            var eye = camera != null ? camera.transform.position : Vector3.zero;
            float cull = Tunables.Of("fx.audible");
            for (int p = 0; p < players.Count; p++)
            {
                var player = players[p];
                if (player == null)
                    continue;
                int state = StateOf(player);
                var rig = RigOf(player);
                if (state == 0 && rig == null)
                    continue;
                // Дальнего игрока не рисуем.
                if (rig == null)
                {
                    if (camera != null && ((player.transform.position - eye).sqrMagnitude) > cull * cull)
                        continue;
                    rig = Take(player);
                }
                Unpack(state, scratch, out int mask, out bool full, out bool fading);
                for (int i = 0; i < Types; i++)
                    rig.Target[i] = scratch[i];
                // The full sound plays only on the rise to full, and only while the player is
                // absorbing from some source.
                if (full && !rig.Full && mask != 0)
                    Play(rig, fullSound, 0.8f);
                rig.Full = full;
                rig.Fading = fading;
                // Streams are reassigned only when the mask changes, so their materials are not
                // reset every scan.
                if (mask != rig.Mask)
                {
                    rig.Mask = mask;
                    AssignStreams(rig);
                }
                // LockSource runs on every scan while absorbing. Because its phase depends on
                // time, the stream rim points step around the patch every 0.2 s.
                if (mask != 0)
                    LockSource(rig);
                else
                    rig.Source = null;
            }
            // Петля звучит у своего игрока и у ближайших, пока хватает мест.
            int slots = LoopBudget;
            Rig mine = RigOf(Player.m_localPlayer);
            for (int i = 0; i < rigs.Count; i++)
                rigs[i].AllowLoop = false;
            if (mine != null && mine.Mask != 0)
            {
                mine.AllowLoop = true;
                slots--;
            }
            while (slots > 0)
            {
                Rig nearest = null;
                float best = float.MaxValue;
                for (int i = 0; i < rigs.Count; i++)
                {
                    Rig rig = rigs[i];
                    if (rig.AllowLoop || rig.Mask == 0 || rig.Player == null)
                        continue;
                    Vector3 offset = rig.Player.transform.position - eye;
                    float distance = offset.sqrMagnitude;
                    if (distance < best)
                    {
                        best = distance;
                        nearest = rig;
                    }
                }
                if (nearest == null) break;
                nearest.AllowLoop = true;
                slots--;
            }
        }

        /// <summary>
        /// At least three streams are drawn even for one kind, and the kinds are repeated in bit
        /// order to fill them. For example, mask 0b00101 gives streams of types 0, 2 and 0, while
        /// five kinds give five streams.
        /// </summary>
        static void AssignStreams(Rig rig)
        {
            int kinds = 0;
            for (int i = 0; i < Types; i++)
                if ((rig.Mask & (1 << i)) != 0)
                    kinds++;
            if (kinds == 0)
            {
                rig.StreamCount = 0;
                return;
            }
            int count = Mathf.Clamp(Mathf.Max(3, kinds), 1, MaxStreams);
            int filled = 0;
            while (filled < count)
            {
                for (int i = 0; i < Types && filled < count; i++)
                {
                    if ((rig.Mask & (1 << i)) == 0)
                        continue;
                    rig.StreamType[filled] = i;
                    rig.Streams[filled].sharedMaterial = GroundLooks.StreamMaterialFor((GroundType)i);
                    filled++;
                }
            }
            rig.StreamCount = count;
        }

        /// <summary>
        /// Picks the nearest valid patch whose type mask overlaps the rig's mask and whose centre
        /// is within its own Radius, measured horizontally only. It then spaces the stream start
        /// points evenly around that patch's shown rim.
        /// </summary>
        static void LockSource(Rig rig)
        {
            var player = rig.Player;
            Vector3 at = player.transform.position;
            GroundEffects.Near(at, near);
            GroundPatch best = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < near.Count; i++)
            {
                GroundPatch patch = near[i];
                if (patch == null || !patch.Valid || (patch.TypeMask & rig.Mask) == 0)
                    continue;
                Vector3 position = patch.transform.position;
                float dx = at.x - position.x;
                float dz = at.z - position.z;
                float distance = dx * dx + dz * dz;
                if (distance > patch.Radius * patch.Radius || distance >= bestDistance)
                    continue;
                best = patch;
                bestDistance = distance;
            }
            near.Clear();
            rig.Source = best;
            if (best == null)
                return;
            Vector3 centre = best.transform.position;
            GroundSurface surface = GroundSurface.At(centre);
            float radius = Radius(best);
            // The low three bits of the instance id offset the phase, so players near the same
            // patch do not get identical stream positions.
            float phase = UnityEngine.Time.time * 0.35f + (player.GetInstanceID() & 7);
            for (int s = 0; s < rig.StreamCount; s++)
            {
                // With three streams, the angles are phase, phase + 2.094 and phase + 4.189
                // radians.
                float angle = phase + s * (Mathf.PI * 2f / rig.StreamCount);
                rig.EdgeAngle[s] = angle;
                Vector3 edge = centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                float height = surface.Height(edge);
                // Where the surface has no height at the rim point, the surface's reference height
                // is used instead.
                rig.EdgeY[s] = float.IsNaN(height) ? surface.Reference : height;
            }
        }

        static Rig RigOf(Player player)
        {
            for (int i = 0; i < rigs.Count; i++)
                if (rigs[i].Player == player)
                    return rigs[i];
            return null;
        }

        /// <summary>
        /// Resets every per-player value, so a reused rig starts with no orbs, streams or sparks
        /// and grows in from zero.
        /// </summary>
        static Rig Take(Player player)
        {
            var rig = spare.Count > 0 ? spare.Pop() : Build();
            rig.Player = player;
            rig.Mask = 0;
            rig.Full = false;
            rig.Fading = false;
            rig.StreamAlpha = 0f;
            rig.Source = null;
            rig.Since = Refresh;
            rig.TipItem = null;
            rig.HasTip = false;
            rig.Swell = 0f;
            rig.StreamCount = 0;
            for (int i = 0; i < Types; i++)
            {
                rig.Target[i] = 0f;
                rig.Shown[i] = 0f;
            }
            for (int i = 0; i < MaxSparks; i++)
                rig.SparkUntil[i] = 0f;
            rig.Root.SetActive(true);
            rigs.Add(rig);
            return rig;
        }

        /// <summary>
        /// Stops the loop and clears the orbs before deactivating, so nothing lingers when the rig
        /// is taken again.
        /// </summary>
        static void Return(Rig rig)
        {
            rigs.Remove(rig);
            rig.Player = null;
            rig.Source = null;
            rig.TipItem = null;
            if (rig.Loop.isPlaying)
                rig.Loop.Stop();
            foreach (var system in rig.Orbs)
                system.Clear();
            rig.Root.SetActive(false);
            spare.Push(rig);
        }

        /// <summary>
        /// Builds one root holding five stream lines, six two-point spark lines, one orb particle
        /// system per type, a point light and two audio sources (Loop and Cue).
        /// </summary>
        static Rig Build()
        {
            var rig = new Rig { Root = new GameObject("PT_InfusionLook") };
            UnityEngine.Object.DontDestroyOnLoad(rig.Root);
            for (int i = 0; i < MaxStreams; i++)
                rig.Streams[i] = Line(rig.Root, "PT_InfusionStream");
            for (int i = 0; i < MaxSparks; i++)
            {
                rig.Sparks[i] = Line(rig.Root, "PT_InfusionSpark");
                rig.Sparks[i].positionCount = 2;
            }
            for (int i = 0; i < Types; i++)
            {
                var orb = new GameObject("PT_InfusionOrb");
                orb.transform.SetParent(rig.Root.transform, false);
                var system = orb.AddComponent<ParticleSystem>();
                // The system is stopped right after being added, because duration can only be
                // changed while a particle system is stopped.
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = system.main;
                main.loop = true;
                main.duration = 1f;
                main.playOnAwake = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.4f);
                main.startSpeed = 0f;
                main.maxParticles = 8;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                var emission = system.emission;
                emission.rateOverTime = 16f;
                var shape = system.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.015f;
                var fade = system.colorOverLifetime;
                fade.enabled = true;
                var gradient = new Gradient();
                // Alpha rises from 0 to 1 by 30% of each particle's life and falls back to 0 at
                // its end, so orbs pulse without hard edges.
                gradient.SetKeys(new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0f, 1f) });
                fade.color = gradient;
                var rend = orb.GetComponent<ParticleSystemRenderer>();
                rend.renderMode = ParticleSystemRenderMode.Billboard;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
                rend.sharedMaterial = GroundLooks.OrbMaterialFor((GroundType)i);
                rig.Orbs[i] = system;
            }
            var lightObject = new GameObject("PT_InfusionLight");
            lightObject.transform.SetParent(rig.Root.transform, false);
            rig.Light = lightObject.AddComponent<Light>();
            rig.Light.type = LightType.Point;
            rig.Light.shadows = LightShadows.None;
            rig.Light.enabled = false;
            rig.Loop = Src(rig.Root);
            rig.Loop.loop = true;
            rig.Cue = Src(rig.Root);
            rig.Cue.priority = 160;
            return rig;
        }

        static void Ensure()
        {
            // Creates the driver only once, and never on a headless peer.
            if (driver != null || Env.Headless)
                return;
            driver = new GameObject("PT_InfusionLookDriver").AddComponent<Driver>();
            UnityEngine.Object.DontDestroyOnLoad(driver.gameObject);
        }

        // Рука — из экипировки, жало — дальний конец самого крупного меша в правой руке.
        static void Anchors(Rig rig)
        {
            var player = rig.Player;
            var equip = player.m_visEquipment;
            Transform hand = equip != null ? equip.m_rightHand : null;
            rig.Hand = hand != null ? hand.position : player.GetCenterPoint() + player.transform.forward * 0.35f + Vector3.up * 0.2f;
            GameObject item = equip != null ? equip.m_rightItemInstance : null;
            if (item != rig.TipItem)
            {
                rig.TipItem = item;
                rig.HasTip = false;
                if (item != null)
                {
                    MeshFilter best = null;
                    float most = 0f;
                    foreach (var filter in item.GetComponentsInChildren<MeshFilter>())
                    {
                        if (filter.sharedMesh == null)
                            continue;
                        var b = filter.sharedMesh.bounds;
                        // Reach is the scaled diagonal of each mesh's bounds, which makes the
                        // largest piece of a weapon the candidate for the tip.
                        float reach = Vector3.Scale(b.size, filter.transform.lossyScale).magnitude;
                        if (reach > most)
                        {
                            most = reach;
                            best = filter;
                        }
                    }
                    if (best != null)
                    {
                        var local = best.sharedMesh.bounds;
                        Vector3 e = local.extents;
                        // Takes the longest local half-axis. For example, extents (0.05, 0.6,
                        // 0.05) give the y axis.
                        Vector3 axis = e.x >= e.y && e.x >= e.z ? new Vector3(e.x, 0f, 0f) : (e.y >= e.z ? new Vector3(0f, e.y, 0f) : new Vector3(0f, 0f, e.z));
                        Vector3 a = best.transform.TransformPoint(local.center + axis);
                        Vector3 b = best.transform.TransformPoint(local.center - axis);
                        // Of the two ends of that axis, the one farther from the hand is the tip.
                        Vector3 tip = (a - rig.Hand).sqrMagnitude >= (b - rig.Hand).sqrMagnitude ? a : b;
                        rig.TipLocal = item.transform.InverseTransformPoint(tip);
                        rig.HasTip = true;
                    }
                }
            }
            // Without a measured tip, the tip sits 0.3 m above the hand.
            rig.Tip = rig.HasTip && item != null ? item.transform.TransformPoint(rig.TipLocal) : rig.Hand + Vector3.up * 0.3f;
        }

        /// <summary>
        /// Returns false when the rig can go back to the pool. A dead, destroyed or inactive player
        /// fades everything toward zero first.
        /// </summary>
        static bool Update(Rig rig)
        {
            var player = rig.Player;
            bool gone = player == null || player.IsDead() || !player.gameObject.activeInHierarchy;
            float dt = UnityEngine.Time.deltaTime;

            float total = 0f;
            if (!gone)
                Anchors(rig);
            for (int i = 0; i < Types; i++)
            {
                float wanted = gone ? 0f : rig.Target[i];
                // Shown falls at 8 units per second and rises at 4. For example, at 60 fps it
                // drops by about 0.133 per frame toward 0.
                rig.Shown[i] = Mathf.MoveTowards(rig.Shown[i], wanted, dt * (wanted < rig.Shown[i] ? 8f : 4f));
                total += rig.Shown[i];
            }
            rig.Swell = Mathf.MoveTowards(rig.Swell, 0f, dt * 4f);
            bool absorbing = !gone && rig.Mask != 0 && rig.Source != null && rig.Source.Valid;
            // Streams fade in at 4 per second and fade out faster, at 7 per second.
            rig.StreamAlpha = Mathf.MoveTowards(rig.StreamAlpha, absorbing ? 1f : 0f, dt * (absorbing ? 4f : 7f));

            if (!gone)
            {
                rig.Root.transform.position = rig.Hand;
                DrawOrbs(rig, total);
                DrawStreams(rig);
            }
            else
            {
                for (int i = 0; i < MaxStreams; i++)
                    rig.Streams[i].enabled = false;
                for (int i = 0; i < Types; i++)
                    if (rig.Orbs[i].isEmitting)
                        rig.Orbs[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
                rig.Light.enabled = false;
            }
            // Both calls always run, so sparks keep fading and the loop volume keeps easing on the
            // same frame.
            bool sparking = DrawSparks(rig), looping = LoopSound(rig, total, absorbing);

            // Once nothing is visible or looping and the player is gone or not absorbing, the rig
            // stays only until its one-shot cue finishes.
            if (total <= 0.01f && rig.StreamAlpha <= 0.01f && !sparking && !looping && (gone || rig.Mask == 0))
                return rig.Cue.isPlaying;
            return true;
        }

        /// <summary>
        /// Arranges up to five orbs in a ring just past the hand toward the tip, and tints the
        /// light with the strongest type.
        /// </summary>
        static void DrawOrbs(Rig rig, float total)
        {
            var camera = GameCamera.instance;
            float distance = camera != null ? (camera.transform.position - rig.Hand).magnitude : 1f;
            // Вплотную к камере шарики прячутся, чтобы не закрывать вид.
            float near = camera != null ? Mathf.Clamp01((distance - 0.4f) / 0.8f) : 1f;
            // While fading, brightness pulses between 0.2 and 1.
            float flutter = rig.Fading ? 0.6f + 0.4f * Mathf.Sin(UnityEngine.Time.time * 6f) : 1f;
            // The focus sits 15% of the way from the hand to the tip.
            Vector3 focus = Vector3.Lerp(rig.Hand, rig.Tip, 0.15f);

            int visible = 0;
            for (int i = 0; i < Types; i++)
                if (rig.Shown[i] > 0.02f)
                    visible++;

            int slot = 0;
            Color lit = Color.white;
            float strongest = 0f;
            for (int i = 0; i < Types; i++)
            {
                var orb = rig.Orbs[i];
                float shown = rig.Shown[i];
                if (shown <= 0.02f)
                {
                    if (orb.isEmitting)
                        orb.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    continue;
                }
                float scale = Mathf.Clamp01(shown / RefUnits);
                var color = GroundLooks.Of((GroundType)i).Stream;
                if (shown > strongest)
                {
                    strongest = shown;
                    lit = color;
                }
                float angle = slot++ * (Mathf.PI * 2f / Mathf.Max(1, visible)) + UnityEngine.Time.time * 1.2f;
                // A single orb sits on the focus itself. Several orbs circle it at 0.07 to 0.1 m.
                float offset = visible > 1 ? 0.07f + 0.03f * scale : 0f;
                orb.transform.position = focus + new Vector3(Mathf.Cos(angle), 0.4f * Mathf.Sin(angle * 0.7f), Mathf.Sin(angle)) * offset;
                var main = orb.main;
                // Example: a scale of 0.5 and no swell give a start size of 0.125. A swell of 1
                // raises that by 60%.
                main.startSize = (0.05f + 0.15f * scale) * (1f + 0.6f * rig.Swell);
                // The near factor is 0 at 0.4 m from the camera and 1 from 1.2 m onward; at 0.8 m
                // it halves the orb alpha.
                color.a = Mathf.Clamp01((0.35f + 0.6f * scale) * flutter * near);
                main.startColor = color;
                if (!orb.isEmitting)
                    orb.Play(true);
            }

            float warm = Mathf.Clamp01(total / RefUnits);
            bool on = total > 0.02f;
            rig.Light.enabled = on;
            if (on)
            {
                rig.Light.transform.position = rig.Tip;
                rig.Light.color = lit;
                // Example: 5 units, no flutter and no swell give an intensity of 0.15 + 0.45 = 0.6
                // and a range of 1.85 m.
                rig.Light.intensity = (0.15f + 0.9f * warm) * flutter * (1f + rig.Swell);
                rig.Light.range = 1.2f + 1.3f * warm;
            }
        }

        /// <summary>
        /// Draws each active stream as a quadratic curve from the patch rim to the hand, with a
        /// sideways ripple. The stream is faint at the rim and bright at the hand.
        /// </summary>
        static void DrawStreams(Rig rig)
        {
            bool feeding = rig.StreamAlpha > 0.01f && rig.Source != null && rig.Source.Valid && rig.StreamCount > 0;
            for (int s = 0; s < MaxStreams; s++)
            {
                var stream = rig.Streams[s];
                if (!feeding || s >= rig.StreamCount)
                {
                    if (stream.enabled)
                        stream.enabled = false;
                    continue;
                }
                var anchor = rig.Source.transform.position;
                float radius = Radius(rig.Source);
                float angle = rig.EdgeAngle[s];
                Vector3 edge = new Vector3(anchor.x + Mathf.Cos(angle) * radius, rig.EdgeY[s] + 0.06f, anchor.z + Mathf.Sin(angle) * radius);
                Vector3 hand = rig.Hand;
                // The control point lies 45% of the way toward the hand, raised by 0.35 m plus
                // 0.15 m per metre of patch radius.
                Vector3 middle = Vector3.Lerp(edge, hand, 0.45f) + Vector3.up * (0.35f + 0.15f * radius);
                Vector3 side = Vector3.Cross(hand - edge, Vector3.up);
                float side_mag = side.magnitude;
                // When the hand is directly above the rim point the cross product is nearly zero,
                // so world right is used instead.
                side = side_mag > 0.001f ? side / side_mag : Vector3.right;
                float t = UnityEngine.Time.time * 9f + s * 1.7f;
                for (int i = 0; i < Joints; i++)
                {
                    float along = i / (float)(Joints - 1);
                    float back = 1f - along;
                    Vector3 p = back * back * edge + 2f * back * along * middle + along * along * hand;
                    // sin(along·π) is zero at both ends, so the ripple never moves the rim point
                    // or the hand.
                    p += side * (0.07f * Mathf.Sin(along * Mathf.PI) * Mathf.Sin(along * 10f - t));
                    points[i] = p;
                }
                stream.SetPositions(points);
                var tone = GroundLooks.Of((GroundType)rig.StreamType[s]).Stream;
                float alpha = rig.StreamAlpha * (0.75f + 0.25f * Mathf.Sin(t * 0.7f));
                stream.startColor = new Color(tone.r, tone.g, tone.b, 0.15f * alpha);
                stream.endColor = new Color(tone.r, tone.g, tone.b, 0.85f * alpha);
                stream.startWidth = 0.11f * (0.6f + 0.4f * alpha);
                stream.endWidth = 0.035f;
                if (!stream.enabled)
                    stream.enabled = true;
            }
        }

        /// <summary>
        /// Returns whether any spark is still alive, which keeps the rig out of the pool.
        /// </summary>
        static bool DrawSparks(Rig rig)
        {
            bool any = false;
            float now = UnityEngine.Time.time;
            for (int i = 0; i < MaxSparks; i++)
            {
                LineRenderer line = rig.Sparks[i];
                if (rig.SparkUntil[i] <= now)
                {
                    if (line.enabled)
                        line.enabled = false;
                    continue;
                }
                any = true;
                // Example: with 0.14 s of a 0.28 s life left, fade is 0.5, and the end colour
                // carries a quarter of that alpha.
                float fade = (rig.SparkUntil[i] - now) / SparkLife;
                float alpha = rig.SparkAlpha[i] * fade;
                Color tone = rig.SparkColor[i];
                line.startColor = new Color(tone.r, tone.g, tone.b, alpha);
                line.endColor = new Color(tone.r, tone.g, tone.b, alpha * 0.25f);
                if (!line.enabled)
                    line.enabled = true;
            }
            return any;
        }

        /// <summary>
        /// Returns whether the loop is still playing. The loop is heard only while absorbing and
        /// inside the budget, at a volume scaled from 60% to 100% by the unit total.
        /// </summary>
        static bool LoopSound(Rig rig, float total, bool absorbing)
        {
            var cue = rig.Loop;
            if (loopSound == null)
                return false;
            float amount = Mathf.Clamp01(total / RefUnits);
            float volume = absorbing && rig.AllowLoop ? Mathf.Max(0f, Tunables.Of("infusion.fx-loop-volume")) * (0.6f + 0.4f * amount) : 0f;
            if (volume > 0f && !cue.isPlaying)
            {
                cue.clip = loopSound.Clip;
                cue.outputAudioMixerGroup = loopSound.Mixer;
                cue.volume = 0f;
                // Starts at a random point in the clip, so loops that begin together are not in
                // step.
                cue.time = UnityEngine.Random.Range(0f, Mathf.Max(0f, loopSound.Clip.length - 0.1f));
                cue.Play();
            }
            if (!cue.isPlaying)
                return false;
            // Volume ramps up at 1 per second and down at 0.7 per second, so starting and stopping
            // never jump.
            cue.volume = Mathf.MoveTowards(cue.volume, volume, UnityEngine.Time.deltaTime * (volume > cue.volume ? 1f : 0.7f));
            // Pitch eases toward 0.85–1.2, a rise that tracks the unit total, at a
            // framerate-independent rate. At 60 fps it covers about 6.4% of the gap each frame.
            cue.pitch = Mathf.Lerp(cue.pitch, 0.85f + 0.35f * amount, 1f - Mathf.Exp(-4f * UnityEngine.Time.deltaTime));
            if (volume <= 0f && cue.volume <= 0.002f)
            {
                cue.Stop();
                return false;
            }
            return true;
        }

        static void Play(Rig rig, Sound sound, float share)
        {
            if (sound == null || rig.Cue == null)
                return;
            rig.Cue.outputAudioMixerGroup = sound.Mixer;
            // The cue-volume tunable times the share clamped to 0..1; PlayOneShot lets cues
            // overlap on the same source.
            rig.Cue.PlayOneShot(sound.Clip, Mathf.Max(0f, Tunables.Of("infusion.fx-cue-volume")) * Mathf.Clamp01(share));
        }

        /// <summary>
        /// The patch's look radius is preferred when it exists, so streams meet the rim that is
        /// actually drawn.
        /// </summary>
        static float Radius(GroundPatch patch) => patch.Look != null ? patch.Look.ShownRadius : patch.Radius;

        static void Register()
        {
            // Registers once per routed-RPC instance. Drop clears registered, so the next world
            // registers again.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance)
                return;
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, (sender, pkg) =>
            {
                if (Env.Headless || pkg == null)
                    return;
                try
                {
                    // Reads in the same order Release writes. A ZDOID that matches no loaded
                    // player is ignored.
                    ZDOID id = pkg.ReadZDOID();
                    Vector3 dir = pkg.ReadVector3();
                    int count = pkg.ReadInt();
                    for (int i = 0; i < Types; i++)
                        scratch[i] = pkg.ReadSingle();
                    var players = Player.GetAllPlayers();
                    for (int i = 0; i < players.Count; i++)
                        if (players[i] != null && players[i].GetZDOID() == id)
                        {
                            Show(players[i], dir, count, scratch);
                            break;
                        }
                }
                catch (Exception ex) { Guard.Report("насыщение: выпуск", ex); }
            });
            registered = ZRoutedRpc.instance;
        }

        internal static string ForTest(Player player, out int streams, out int orbs)
        {
            streams = 0;
            orbs = 0;
            Rig rig = RigOf(player);
            if (rig == null)
                return "no rig";
            for (int i = 0; i < MaxStreams; i++)
                if (rig.Streams[i].enabled)
                    streams++;
            for (int i = 0; i < Types; i++)
                if (rig.Orbs[i].isEmitting)
                    orbs++;
            return string.Format("streams {0} (alpha {1:0.##}, source {2}), orbs {3}, shown {4:0.#}/{5:0.#}/{6:0.#}/{7:0.#}/{8:0.#}, light {9}, loop {10}",
                streams, rig.StreamAlpha, rig.Source != null ? "yes" : "none", orbs,
                rig.Shown[0], rig.Shown[1], rig.Shown[2], rig.Shown[3], rig.Shown[4], rig.Light.enabled ? rig.Light.intensity.ToString("0.##") : "off",
                rig.Loop.isPlaying ? rig.Loop.volume.ToString("0.###") : "off");
        }

        /// <summary>
        /// Returns every rig to the pool without waiting for its cue to end.
        /// </summary>
        static void Drop()
        {
            foreach (var rig in rigs.ToArray())
                Return(rig);
            registered = null;
        }

        /// <summary>
        /// Runs before ZNet.Shutdown. Any exception is swallowed so it cannot disturb the shutdown.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        static class ExitWorld
        {
            static void Prefix()
            {
                try { Drop(); } catch { }
            }
        }

        /// <summary>
        /// Once the local player spawns, the RPC handler is registered and the driver is started.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class Spawned
        {
            static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    Register();
                    Ensure();
                }
            }
        }
    }
}
