/*
 * Shows siege-engine cues as pooled prefab effects plus a procedural glint, and keeps a ground
 * ring under each player's marked enemy. Play shows a cue here first, then sends it by routed RPC
 * with cue and element packed into one int. Each peer drops its own echo and sends the rest
 * through Show, which filters by camera distance and a per-cue repeat window. A sweep on the local
 * player every 200 ms reads each player's mark from its ZDO and adds, replaces or fades rings.
 * Harmony hooks reset RPC registration at game start, register and prewarm on local spawn, and
 * clear rings at network shutdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace PassiveTree
{
    public static class SiegeFx
    {
        // Cues for the siege engine. Each one plays locally and is relayed to
        // the other peers, which show it only when it is within range.
        public enum Cue
        {
            /// <summary>
            /// Count must stay last: Shown, lastAt and lastPos are sized by it, and Show rejects
            /// any cue at or past it.
            /// </summary>
            Placed, Assembled, BoltSaved, Mark, Retarget, SalvoCall, SalvoHit,
            Stagger, Braced, Pack, Unpack, RepairRush, RepairRunes, RepairCharge,
            ChargedShot, RunedShot, LimitFull, Dormant, Repair, Count
        }

        public static readonly Color Ratchet = new Color(1f, 0.55f, 0.15f);
        public static readonly Color Charge = new Color(0.35f, 0.62f, 1f);
        public static readonly Color Gold = new Color(1f, 0.84f, 0.5f);
        public static readonly Color MarkTone = new Color(1f, 0.38f, 0.12f);
        public static readonly Color Dim = new Color(0.55f, 0.6f, 0.7f);
        public static readonly Color Wood = new Color(0.78f, 0.56f, 0.32f);
        public static readonly Color[] Rune = { new Color(1f, 0.48f, 0.08f), new Color(0.45f, 0.9f, 1f),
            new Color(0.6f, 0.62f, 1f), new Color(0.55f, 0.95f, 0.3f), new Color(0.95f, 0.9f, 0.8f) };
        /// <summary>
        /// Clamps out-of-range elements to the ends, so -1 gives the first rune colour and 9 gives
        /// the last.
        /// </summary>
        public static Color RuneOf(int element) => Rune[Mathf.Clamp(element, 0, Rune.Length - 1)];

        // One recipe per cue: prefab ladder, volume, scale, glint colour and
        // glint size. A missing prefab is skipped without consequence.
        private sealed class Recipe
        {
            /// <summary>
            /// Each inner array is a list of alternatives: Show spawns the first one that resolves
            /// and spawns, then goes on to the next step. An empty Steps, as for RunedShot and
            /// Repair, gives a glint only.
            /// </summary>
            public string[][] Steps;
            public float Volume = 1f;
            public float Scale = 1f;
            /// <summary>
            /// Show maps the index to a colour: 0 Ratchet, 1 Charge, 2 Gold, 3 the element's rune
            /// colour, 4 MarkTone, 6 Wood, and any other value Dim.
            /// </summary>
            public int Glint = -1;      // glint colour index, -1 for no glint
            public float GlintSize = 0.15f;
            /// <summary>
            /// Number of sparks in the glint's single burst; the spark system allows one more
            /// particle than this.
            /// </summary>
            public int Sparks = 8;
        }

        /// <summary>
        /// LimitFull keeps the default Glint of -1, so it plays sound only and never spawns a
        /// glint.
        /// </summary>
        private static readonly Dictionary<Cue, Recipe> recipes = new Dictionary<Cue, Recipe>
        {
            {Cue.Placed,       new Recipe {Steps = new[]{new[]{"vfx_Place_wood_pole"},new[]{"sfx_build_hammer_wood"}}, Glint=2, GlintSize=0.2f,Sparks=10}},
            {Cue.Assembled,    new Recipe {Steps = new[]{new[]{"fx_turret_reload"}}, Glint=2,GlintSize=0.12f,Sparks=6}},
            {Cue.BoltSaved,    new Recipe {Steps = new[]{new[]{"fx_turret_addammo"}}, Volume=0.6f, Glint=2,GlintSize=0.12f,Sparks=6}},
            {Cue.Mark,         new Recipe {Steps = new[]{new[]{"fx_turret_newtarget"}}, Volume=0.8f, Glint=4,GlintSize=0.18f,Sparks=10}},
            {Cue.Retarget,     new Recipe {Steps = new[]{new[]{"fx_turret_newtarget"}}, Volume=0.5f, Glint=4,GlintSize=0.1f,Sparks=5}},
            {Cue.SalvoCall,    new Recipe {Steps = new[]{new[]{"fx_turret_warmup"}}, Glint=4,GlintSize=0.26f,Sparks=18}},
            {Cue.SalvoHit,     new Recipe
            {Steps = new[]{new[]{"fx_crit"},
                           new[] {"sfx_spear_hit", "sfx_arrow_hit"}},
                Scale = 0.5f, Volume = 0.8f, Glint=4,GlintSize=0.24f,Sparks=14}},
            {Cue.Stagger,      new Recipe {Steps = new[]{new[]{"sfx_wood_destroyed"}}, Volume=0.55f, Glint=6,GlintSize=0.18f,Sparks=14}},
            {Cue.Braced,       new Recipe {Steps = new[]{new[]{"sfx_build_hammer_metal","sfx_build_hammer_default"}}, Volume=0.7f, Glint=2,GlintSize=0.14f,Sparks=8}},
            {Cue.Pack,         new Recipe {Steps = new[]{new[]{"vfx_Place_wood_pole"},new[]{"sfx_build_hammer_wood"}}, Glint=2, GlintSize=0.2f,Sparks=10}},
            {Cue.Unpack,       new Recipe {Steps = new[]{new[]{"vfx_Place_wood_pole"},new[]{"sfx_build_hammer_wood"}}, Glint=2, GlintSize=0.2f,Sparks=10}},
            {Cue.RepairRush,   new Recipe {Steps = new[]{new[]{"fx_forge_hammer","sfx_build_hammer_metal"}}, Volume=0.8f, Glint=0,GlintSize=0.26f,Sparks=18}},
            {Cue.RepairRunes,  new Recipe {Steps = new[]{new[]{"sfx_runestone_activate","sfx_Potion_eitr_minor"}}, Volume=0.7f, Glint=3,GlintSize=0.26f,Sparks=16}},
            {Cue.RepairCharge, new Recipe {Steps = new[]{new[]{"sfx_catapult_charge","sfx_catapult_ammo_load","sfx_build_hammer_metal"}}, Volume=0.7f, Glint=1,GlintSize=0.12f,Sparks=14}},
            {Cue.ChargedShot,  new Recipe {Steps = new[]{new[]{"sfx_catapult_shoot","sfx_arbalest_fire"}}, Volume=0.8f, Glint=1,GlintSize=0.15f,Sparks=16}},
            {Cue.RunedShot,    new Recipe {Steps = new string[0][], Glint = 3, GlintSize = 0.16f, Sparks = 10}},
            {Cue.LimitFull,    new Recipe {Steps = new[]{new[]{"fx_turret_notarget"}}, Volume=0.8f}},
            {Cue.Dormant,      new Recipe {Steps = new[]{new[]{"fx_turret_notarget"}}, Volume=0.6f, Glint=5,GlintSize=0.12f,Sparks=5}},
            {Cue.Repair,       new Recipe {Steps = new string[0][], Glint = 2, GlintSize = 0.12f, Sparks = 6}},
        };

        /// <summary>
        /// Per cue, the names actually spawned here, glints included as PT_SiegeGlint, capped at 64
        /// entries per cue.
        /// </summary>
        public static readonly Dictionary<Cue, List<string>> Seen = new Dictionary<Cue, List<string>>();

        // Debug counters: how many times each cue was shown here, how many
        // glints spawned, and how many cues arrived over the wire.
        public static readonly int[] Shown = new int[(int)Cue.Count];
        /// <summary>
        /// CuesReceived counts remote cues before Show applies its range and repeat filters, so it
        /// can exceed what Shown records.
        /// </summary>
        public static int CuesReceived, Glints;

        private const string Rpc = "PT_SiegeFx";
        private static ZRoutedRpc registered;
        /// <summary>
        /// Last time and position each cue was shown, read by Show's repeat suppression.
        /// </summary>
        private static readonly float[] lastAt = new float[(int)Cue.Count];
        private static readonly Vector3[] lastPos = new Vector3[(int)Cue.Count];

        private static void Register()
        {
            // Registers once per ZRoutedRpc instance; a new instance after a world reload gets the
            // handler again.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<int, Vector3, Vector3, float>(Rpc,
                (sender, packed, at, dir, size) =>
                {
                    if (sender == ZRoutedRpc.instance.m_id) return;    // caster shows its own cue locally
                    CuesReceived++;
                    // Unpacks as Play packed: SalvoHit (6) with element 2 is sent as 6 | 3<<8 =
                    // 774, giving back 774 & 0xff = 6 and (774 >> 8) - 1 = 2. Element -1 is sent
                    // as 0.
                    Show((Cue)(packed & 0xff), at, dir, size, (packed >> 8) - 1);
                });
            registered = ZRoutedRpc.instance;
        }

        // Plays a cue here and on every peer. dir orients the effect, size
        // scales it, element tints it, -1 for none.
        public static void Play(Cue cue, Vector3 at, Vector3 dir = default(Vector3), float size = 1f, int element = -1)
        {
            // Shows locally before touching the network, so the cue still appears with no RPC
            // instance. Target 0L reaches every peer, and the handler drops the caster's copy.
            Show(cue, at, dir, size, element);
            Register();
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, (int)cue | ((element + 1) << 8), at, dir, size);
        }

        private static void Show(Cue cue, Vector3 at, Vector3 dir, float size, int element)
        {
            Recipe r;
            // Unknown cues and headless processes get nothing, so neither counter nor Seen moves.
            if (cue < 0 || cue >= Cue.Count || !recipes.TryGetValue(cue, out r) || Env.Headless) return;
            GameCamera cam = GameCamera.instance;
            float range = Tunables.Of("fx.audible");
            // With no camera the range test is skipped. Comparing squared distances avoids a
            // square root.
            if (cam != null && (cam.transform.position - at).sqrMagnitude > range * range) return;

            int idx = (int)cue;
            // Drops the same cue repeated within fx.repeat seconds and within 1 m of its last
            // spot. A cue elsewhere always passes and restarts the window.
            if (Time.time - lastAt[idx] < Tunables.Of("fx.repeat") && (lastPos[idx] - at).sqrMagnitude < 1f) return;
            lastAt[idx] = Time.time;
            lastPos[idx] = at;
            Shown[idx]++;

            List<string> names;
            if (!Seen.TryGetValue(cue, out names)) Seen[cue] = names = new List<string>();
            // A near-zero direction falls back to identity rather than asking LookRotation for a
            // zero vector.
            Quaternion look = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity;
            foreach (string[] step in r.Steps)
                foreach (string n in step)
                {
                    GameObject src = WaveFx.Resolve(n);
                    if (src == null) continue;
                    GameObject fx = Fx.Local(src, at, look);
                    if (fx == null) break;                          // pool full: skip the step decoration, not the cue
                    // Size is clamped to 0.2–3 and then multiplied by the recipe scale: SalvoHit
                    // with size 4 gives 0.5 × 3 = 1.5.
                    float sized = r.Scale * Mathf.Clamp(size, 0.2f, 3f);
                    if (!Mathf.Approximately(sized, 1f))
                    {
                        fx.transform.localScale *= sized;
                        foreach (ParticleSystem p in fx.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            ParticleSystem.MainModule main = p.main;
                            // Hierarchy scaling makes the particles follow the transform scale set
                            // above; otherwise only the object would grow.
                            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                        }
                    }
                    if (!Mathf.Approximately(r.Volume, 1f))
                        foreach (ZSFX z in fx.GetComponentsInChildren<ZSFX>(true)) z.SetVolumeModifier(r.Volume);
                    if (names.Count < 64) names.Add(n);
                    // Leaves the step after its first successful spawn, so each step yields at
                    // most one prefab.
                    break;
                }

            if (r.Glint >= 0)
            {
                // Glint size is clamped separately to 0.4–2 of size: SalvoCall at size 1 gives a
                // 0.26 radius, a core of 0.78 and a light range of 3.64.
                Color col = r.Glint == 0 ? Ratchet : r.Glint == 1 ? Charge : r.Glint == 2 ? Gold
                    : r.Glint == 3 ? RuneOf(element) : r.Glint == 4 ? MarkTone : r.Glint == 6 ? Wood : Dim;
                Glint(at, col, r.GlintSize * Mathf.Clamp(size, 0.4f, 2f), r.Sparks,
                    dir.sqrMagnitude > 0.0001f ? dir : Vector3.up);
                if (names.Count < 64) names.Add("PT_SiegeGlint");
            }
        }

        /// <summary>
        /// Reused by each ring sweep so the player list is not reallocated every 200 ms; nextRings
        /// is the time of the next sweep.
        /// </summary>
        private static readonly List<Player> everyone = new List<Player>();
        private static float nextRings;

        /// <summary>
        /// Builds a one-shot effect of three parts: a spark burst, a shrinking core point and a
        /// brief point light. It skips everything when headless or when no glow material is
        /// available.
        /// </summary>
        public static void Glint(Vector3 at, Color col, float radius, int sparks, Vector3 aim)
        {
            if (Env.Headless) return;
            Material mat = InfusionLook.Glow();
            if (mat == null) return;
            Glints++;

            GameObject go = new GameObject("PT_SiegeGlint");
            go.transform.position = at;
            go.transform.rotation = Quaternion.LookRotation(aim.sqrMagnitude > 0.0001f ? aim.normalized : Vector3.up);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stops the new system before its main module is set, since Unity does not accept a
            // new duration while a system is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.duration = 0.1f;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.6f, 3.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.08f);
            main.startColor = new Color(col.r, col.g, col.b, 1f);
            main.gravityModifier = 0.4f;
            // One slot more than the burst, so all sparks fit in the pool.
            main.maxParticles = sparks + 1;
            main.simulationSpace = ParticleSystemSimulationSpace.World;     // left behind when the caster moves on
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 0f;
            // At least one spark even when sparks is zero or negative.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Max(1, sparks)) });
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;                  // spread along +Z
            shape.angle = 40f;
            shape.radius = 0.05f;
            // Starts 25% toward white and fully opaque and ends at the base colour with zero
            // alpha. The sparks and the core share it.
            Gradient fade = new Gradient();
            fade.SetKeys(new[] { new GradientColorKey(Color.Lerp(col, Color.white, 0.25f), 0f),
                                 new GradientColorKey(col, 1f) },
                         new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            ParticleSystem.ColorOverLifetimeModule col2 = ps.colorOverLifetime;
            col2.enabled = true;
            col2.color = new ParticleSystem.MinMaxGradient(fade);
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;                 // motion reads as a streak, not a blob
            r.velocityScale = 0.08f;
            r.lengthScale = 2.5f;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.sharedMaterial = mat;
            ps.Play();

            // The core: one large point that shrinks and fades over the sparks.
            GameObject core = new GameObject("PT_SiegeCore");
            // Parented without keeping world position, so it sits at the glint origin and goes
            // when the root is destroyed.
            core.transform.SetParent(go.transform, false);
            ParticleSystem cps = core.AddComponent<ParticleSystem>();
            cps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule cm = cps.main;
            cm.loop = false;
            cm.duration = 0.1f;
            cm.playOnAwake = false;
            cm.startLifetime = 0.3f;
            cm.startSpeed = 0f;
            cm.startSize = radius * 3f;
            cm.maxParticles = 1;
            cm.startColor = new Color(col.r, col.g, col.b, 0.75f);
            cm.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule ce = cps.emission;
            ce.rateOverTime = 0f;
            ce.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)1) });
            ParticleSystem.ShapeModule cs = cps.shape;
            cs.enabled = false;
            ParticleSystem.SizeOverLifetimeModule size = cps.sizeOverLifetime;
            size.enabled = true;
            // The core shrinks linearly to a fifth of its start size over its 0.3 s life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));
            ParticleSystem.ColorOverLifetimeModule ccol = cps.colorOverLifetime;
            ccol.enabled = true;
            ccol.color = new ParticleSystem.MinMaxGradient(fade);
            ParticleSystemRenderer cr = core.GetComponent<ParticleSystemRenderer>();
            cr.renderMode = ParticleSystemRenderMode.Billboard;
            cr.shadowCastingMode = ShadowCastingMode.Off;
            cr.receiveShadows = false;
            cr.sharedMaterial = mat;
            cps.Play();

            // A dynamic light for the first moment only: a flash fades, it never
            // leaves a point light behind.
            GameObject lg = new GameObject("PT_SiegeFlashLight");
            lg.transform.SetParent(go.transform, false);
            Light l = lg.AddComponent<Light>();
            l.type = LightType.Point;
            l.shadows = LightShadows.None;
            l.color = col;
            // A radius of 0.1 would give 1.4 and is raised to 1.5; 0.5 would give 7 and is held at
            // 4.5.
            l.range = Mathf.Clamp(radius * 14f, 1.5f, 4.5f);
            l.intensity = 1.8f;
            // Fade takes the light from 1.8 to zero over 0.35 s.
            lg.AddComponent<Fade>().Set(l, 0.35f);

            // One second outlasts the longest spark life of 0.45 s. Destroying the root also
            // removes the core and the light.
            UnityEngine.Object.Destroy(go, 1f);
        }

        // A point light under parent, created dark and disabled for its owner
        // to drive.
        public static Light StateLight(Transform parent, Vector3 local)
        {
            // Returns null when headless or without a parent, so callers must check before driving
            // it.
            if (Env.Headless || parent == null) return null;
            GameObject go = new GameObject("PT_SiegeStateLight");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            Light l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.shadows = LightShadows.None;
            l.range = 2.6f;
            // Starts at zero intensity and disabled; nothing here turns it on.
            l.intensity = 0f;
            l.enabled = false;
            return l;
        }

        private sealed class Fade : MonoBehaviour
        {
            private Light light;
            private float from, born, life;
            /// <summary>
            /// Records the intensity at the moment of the call as the start value, so the light
            /// must already be set up when Set runs.
            /// </summary>
            public void Set(Light l, float seconds) { light = l; from = l.intensity; born = Time.time; life = seconds; }
            private void Update()
            {
                // Falls linearly to zero and, because of Clamp01, stays at zero after life has
                // passed.
                if (light != null) light.intensity = from * Mathf.Clamp01(1f - (Time.time - born) / life);
            }
        }

        // One ground ring per player's marked enemy, read from that player's
        // mark block in its ZDO.

        public static int RingsShown { get { return rings.Count; } }

        /// <summary>
        /// True when any live ring's telegraph is following this character.
        /// </summary>
        public static bool RingOn(Character c)
        {
            if (c == null) return false;
            foreach (Ring r in rings.Values)
                if (r.View != null && r.View.Follows == c) return true;
            return false;
        }

        /// <summary>
        /// Keyed by player ID, so each player has at most one ring at a time.
        /// </summary>
        private sealed class Ring { public ZDOID Target; public GroundTelegraph View; }
        private static readonly Dictionary<long, Ring> rings = new Dictionary<long, Ring>();
        private static readonly List<long> stale = new List<long>();

        /// <summary>
        /// Marks every current ring as stale, removes from that list each player whose mark is
        /// still valid, then fades the rest.
        /// </summary>
        private static void Tick()
        {
            long now = SiegeMaster.NowMs;
            everyone.Clear();
            everyone.AddRange(Player.GetAllPlayers());
            stale.Clear();
            foreach (long id in rings.Keys) stale.Add(id);

            foreach (Player pl in everyone)
            {
                if (pl == null || pl.m_nview == null || !pl.m_nview.IsValid()) continue;
                ZDO z = pl.m_nview.GetZDO();
                // A mark whose expiry time is not later than SiegeMaster.NowMs counts as no mark.
                if (z.GetLong(SiegeMaster.KMarkUntil, 0L) <= now) continue;
                ZDOID id = z.GetZDOID("pov.siege.mk");
                if (id == ZDOID.None) continue;
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                Character m = go != null ? go.GetComponent<Character>() : null;
                // A target that is not loaded here, or is dead, leaves the player's ring stale, so
                // it fades at the end of the sweep.
                if (m == null || m.IsDead()) continue;
                long pid = pl.GetPlayerID();
                stale.Remove(pid);
                Ring r;
                // Keeps an unchanged ring so the telegraph is not rebuilt every 200 ms.
                if (rings.TryGetValue(pid, out r) && r.Target == id && r.View != null && r.View.Follows == m) continue;
                // A new or changed target fades out the old view before the new one replaces it.
                if (r != null && r.View != null) r.View.FadeOut();
                // Ring radius is the body radius plus 0.45 m within 0.8–3.5: a radius of 0.5 gives
                // 0.95.
                GroundTelegraph gt = GroundTelegraph.Aura(m, Mathf.Clamp(m.GetRadius() + 0.45f, 0.8f, 3.5f),
                    DangerTheme.Fire);
                if (gt != null) gt.Tint(MarkTone);
                // When Aura returns null the ring is still stored, but with no view the keep test
                // fails, so the next sweep tries again.
                rings[pid] = new Ring { Target = id, View = gt };
            }
            foreach (long pid in stale)
            {
                Ring r;
                if (rings.TryGetValue(pid, out r) && r.View != null) r.View.FadeOut();
                rings.Remove(pid);
            }
        }

        // Local session over: any ring still presented here must not outlive
        // the world it belonged to.
        internal static void ClearRings()
        {
            // Fades every view and empties the table; the sweep then builds rings again from
            // scratch.
            foreach (Ring r in rings.Values) if (r.View != null) r.View.FadeOut();
            rings.Clear();
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Hook
        {
            private static bool Prepare() { return true; }
            /// <summary>
            /// Clearing the marker makes the next Register call register the handler again, even on
            /// the same instance.
            /// </summary>
            private static void Postfix() { registered = null; }
        }

        // Prewarm every catalogue prefab at world entry: the hitch lands on the
        // way in, not the first time someone expects an effect.
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Join
        {
            private static bool Prepare() { return true; }
            private static void Postfix(Player __instance)
            {
                // OnSpawned fires for every player; only the local one registers and prewarms.
                if (__instance != Player.m_localPlayer) return;
                // Registers before the headless check, so a headless process still gets the
                // handler even though Show draws nothing there.
                Register();
                if (Env.Headless) return;
                List<GameObject> warm = new List<GameObject>();
                foreach (Recipe r in recipes.Values)
                    foreach (string[] step in r.Steps)
                        foreach (string n in step)
                        {
                            GameObject g = WaveFx.Resolve(n);
                            // Prewarms only the first name in each step that resolves, the same
                            // choice Show usually makes.
                            if (g != null) { warm.Add(g); break; }
                        }
                Fx.Prewarm(warm);
            }
        }

        // One ring sweep on the local player every 200 ms.
        [HarmonyPatch(typeof(Player), "Update")]
        private static class MarkRings
        {
            private static bool Prepare() { return true; }
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Env.Headless || Time.time < nextRings) return;
                // Throttles the sweep to one every 0.2 s of game time.
                nextRings = Time.time + 0.2f;
                // A fault in the sweep is passed to Guard.Report with its label and does not
                // escape into Player.Update.
                try { Tick(); }
                catch (Exception e) { Guard.Report("мастер осады: метки", e); }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class Exit
        {
            private static bool Prepare() { return true; }
            /// <summary>
            /// Runs before shutdown so the rings fade while the scene still exists.
            /// </summary>
            private static void Prefix() { ClearRings(); }
        }
    }

    // Pins a living character to a point every physics step.
    public sealed class SiegeHold : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// World position to hold the character at; the owner sets it.
        /// </summary>
        public UnityEngine.Vector3 At;
        private Character c;
        private void Awake() { c = base.GetComponent<Character>(); }
        /// <summary>
        /// Moving only the transform would let the rigidbody pull the character back, so the body
        /// position is set too, and velocity and push force are zeroed.
        /// </summary>
        private void FixedUpdate()
        {
            // Stops pinning once the character is gone or dead; the component itself stays.
            if ((UnityEngine.Object)c == (UnityEngine.Object)null || c.IsDead()) return;
            ((UnityEngine.Component)c).transform.position = At;
            c.m_pushForce = UnityEngine.Vector3.zero;
            if ((UnityEngine.Object)c.m_body != (UnityEngine.Object)null)
            {
                c.m_body.position = At;
                c.m_body.linearVelocity = UnityEngine.Vector3.zero;
            }
        }
    }

    // Adds the siege line to the helper notes, once.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class SiegeHelperNote
    {
        /// <summary>
        /// Static, so the note is added once per process, not once per world or spawn.
        /// </summary>
        private static bool added;
        private static bool Prepare() { return true; }
        private static void Postfix()
        {
            if (added) return;
            added = true;
            // Gives an empty string until SiegeMaster records a target hit, then the latest target
            // note.
            SelfTest.NetQA.HelperNotes.Add(() =>
                SiegeMaster.TargetHits > 0 ? "siege: " + SiegeMaster.LastTargetNote : "");
        }
    }
}
